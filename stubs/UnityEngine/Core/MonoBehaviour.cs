// Stand-in for Unity's runtime (headless): MonoBehaviour (coroutines, useGUILayout; its messages are
// called by Engine) and ScriptableObject.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class MonoBehaviour : Behaviour
    {
        // Engine state, reset on Instantiate's copy.
        internal Engine.BehaviourInfo m_Info;
        internal bool m_Awoken;
        // OnEnable ran and OnDisable has not: enabled, awake and active in the hierarchy.
        internal bool m_IsActiveEnabled;
        internal bool m_Started;
        internal bool m_StartQueued;
        internal List<Coroutine> m_Coroutines;
        bool m_UseGUILayout = true;

        public bool useGUILayout
        {
            get { return m_UseGUILayout; }
            set { m_UseGUILayout = value; }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new ArgumentNullException("routine");
            if ((object)m_GameObject == null || Internal_Destroyed || !m_GameObject.activeInHierarchy)
            {
                Engine.LogError("Coroutine couldn't be started because the the game object '" + name + "' is inactive!");
                return null;
            }
            return Engine.StartCoroutine(this, routine);
        }
    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            return (T)Activator.CreateInstance(typeof(T), true);
        }
    }
}
