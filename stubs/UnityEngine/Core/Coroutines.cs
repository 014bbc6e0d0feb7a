// Stand-in for Unity's runtime (headless): the things a coroutine yields (YieldInstruction,
// Coroutine, WaitForSeconds, WaitForSecondsRealtime, WaitForEndOfFrame, AsyncOperation).
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class YieldInstruction
    {
        internal YieldInstruction()
        {
        }
    }

    public sealed class WaitForSeconds : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSeconds(float seconds)
        {
            m_Seconds = seconds;
        }
    }

    /// <summary>
    /// Unity's WaitForSecondsRealtime derives from CustomYieldInstruction and exposes a settable
    /// waitTime and keepWaiting; this stub derives from YieldInstruction and keeps the time only in
    /// an internal field.
    /// </summary>
    public class WaitForSecondsRealtime : YieldInstruction
    {
        internal readonly float m_Seconds;

        public WaitForSecondsRealtime(float time)
        {
            m_Seconds = time;
        }
    }

    public sealed class WaitForEndOfFrame : YieldInstruction
    {
        public WaitForEndOfFrame()
        {
        }
    }

    public sealed class Coroutine : YieldInstruction
    {
        internal enum Wait
        {
            None,
            NextFrame,
            ScaledTime,
            RealTime,
            EndOfFrame,
            Operation,
            Other
        }

        internal MonoBehaviour m_Owner;
        internal IEnumerator m_Routine;
        // Nested IEnumerators run inside the same coroutine, the innermost last.
        internal readonly List<IEnumerator> m_Stack = new List<IEnumerator>(2);
        internal bool m_Done;
        internal Wait m_Wait;
        internal int m_WaitFrame;
        internal double m_WaitUntil;
        internal AsyncOperation m_WaitOperation;
        // Coroutines waiting for this one to end.
        internal List<Coroutine> m_Waiters;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            m_Owner = owner;
            m_Routine = routine;
            m_Stack.Add(routine);
        }
    }

    /// <summary>
    /// Unity's AsyncOperation also has progress, priority and allowSceneActivation; this stub
    /// offers only isDone and completed.
    /// </summary>
    public class AsyncOperation : YieldInstruction
    {
        // May be set from another thread so that isDone reads true.
        internal volatile bool Internal_Done;
        bool m_CompletedFired;
        Action<AsyncOperation> m_Completed;

        internal AsyncOperation()
        {
        }

        public bool isDone
        {
            get { return Internal_Done; }
        }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (m_CompletedFired) Engine.Call(value, this);
                else m_Completed += value;
            }
            remove
            {
                m_Completed -= value;
            }
        }

        // Main thread: marks the operation done and fires completed once.
        internal void Internal_Complete()
        {
            Internal_Done = true;
            if (m_CompletedFired) return;
            m_CompletedFired = true;
            Action<AsyncOperation> handlers = m_Completed;
            m_Completed = null;
            if (handlers == null) return;
            foreach (Action<AsyncOperation> h in handlers.GetInvocationList()) Engine.Call(h, this);
        }
    }
}
