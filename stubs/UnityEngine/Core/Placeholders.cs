// Stand-in for Unity's runtime (headless): namespaces that the game's scripts import but use
// nothing from; each needs one type to exist.
namespace UnityEngine.EventSystems
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace UnityEngine.InputSystem.UI
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace UnityEngine.SceneManagement
{
    internal static class NamespacePlaceholder
    {
    }
}

namespace UnityEngine.UI
{
    internal static class NamespacePlaceholder
    {
    }
}
