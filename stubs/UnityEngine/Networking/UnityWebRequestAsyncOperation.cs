// Stand-in for Unity's runtime (headless): UnityWebRequestAsyncOperation, what SendWebRequest returns.
namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        internal UnityWebRequestAsyncOperation()
        {
        }
    }
}
