// Stand-in for Unity's runtime (headless): InputControl<TValue>, a control whose value the input
// host sets each frame.
namespace UnityEngine.InputSystem
{
    public abstract class InputControl<TValue> where TValue : struct
    {
        internal TValue m_Value;

        internal InputControl()
        {
        }

        public TValue ReadValue()
        {
            return m_Value;
        }
    }
}
