// Stand-in for Unity's runtime (headless): UnityEngine.UIElements.StyleSheet, an asset type the game
// only declares fields of (UI Toolkit is not used).
namespace UnityEngine.UIElements
{
    public class StyleSheet : ScriptableObject
    {
    }
}
