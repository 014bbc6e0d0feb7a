// Stand-in for Unity's runtime (headless): GUIUtility (keyboard focus and the clipboard, kept in
// memory).
namespace UnityEngine
{
    public static class GUIUtility
    {
        static string s_CopyBuffer = "";

        // Id of the text field with keyboard focus; 0 when none has it.
        public static int keyboardControl { get; set; }

        public static string systemCopyBuffer
        {
            get { return s_CopyBuffer; }
            set { s_CopyBuffer = value ?? ""; }
        }

        internal static void Internal_Reset()
        {
            s_CopyBuffer = "";
            keyboardControl = 0;
        }
    }
}
