// Stand-in for Unity's runtime (headless): the Input System's ReadOnlyArray<TValue>, a read-only
// slice of an array, enumerated with foreach.
namespace UnityEngine.InputSystem.Utilities
{
    /// <summary>
    /// Only foreach enumeration is given here. Unity's ReadOnlyArray also has Count and an indexer,
    /// and implements IReadOnlyList&lt;TValue&gt;.
    /// </summary>
    public struct ReadOnlyArray<TValue>
    {
        readonly TValue[] m_Array;
        readonly int m_Start;
        readonly int m_Length;

        internal ReadOnlyArray(TValue[] array)
        {
            m_Array = array;
            m_Start = 0;
            m_Length = array != null ? array.Length : 0;
        }

        public Enumerator GetEnumerator()
        {
            return new Enumerator(m_Array, m_Start, m_Length);
        }

        public struct Enumerator
        {
            readonly TValue[] m_Array;
            readonly int m_End;
            int m_Index;

            internal Enumerator(TValue[] array, int start, int length)
            {
                m_Array = array;
                m_End = start + length;
                m_Index = start - 1;
            }

            public bool MoveNext()
            {
                if (m_Index >= m_End) return false;
                m_Index++;
                return m_Index < m_End;
            }

            public TValue Current
            {
                get { return m_Array[m_Index]; }
            }
        }
    }
}
