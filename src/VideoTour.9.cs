using UnityEngine;

namespace MecaBestias
{
    public partial class VideoTour : MonoBehaviour
    {
    }
}
