// Stand-in for Unity's runtime (headless): Engine, the internal host. It keeps the scene's objects,
// runs the frame loop and the MonoBehaviour messages, coroutines, destruction and Instantiate.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class Engine
    {
        // Where Debug.Log, Application.OpenURL etc. print.
        internal static Action<string> Output = s => Console.Out.WriteLine(s);

        internal static bool QuitRequested { get; set; }

        internal static readonly ObjectRegistry Registry = new ObjectRegistry();

        // Behaviours in creation order; Update and LateUpdate by [DefaultExecutionOrder], then
        // creation order. Destroyed ones are dropped at the end of the frame.
        static readonly List<MonoBehaviour> s_All = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_Update = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_LateUpdate = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_OnGUI = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_StartPending = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> s_GUIFrame = new List<MonoBehaviour>();
        static bool s_ListsDirty;
        static MonoBehaviour[] s_BehaviourBuffer = new MonoBehaviour[256];

        static readonly List<Coroutine> s_Coroutines = new List<Coroutine>();
        static Coroutine[] s_CoroutineBuffer = new Coroutine[64];

        static readonly List<Object> s_PendingDestroy = new List<Object>();
        static readonly List<KeyValuePair<Object, double>> s_DelayedDestroy = new List<KeyValuePair<Object, double>>();

        static readonly Action<MonoBehaviour> s_CallOnGUI = CallOnGUI;

        // ---- Host -------------------------------------------------------------------------

        internal static void Reset()
        {
            foreach (Object o in Registry.All())
            {
                var c = o as Component;
                if ((object)c != null && !(c is Transform))
                {
                    try { c.Internal_OnRemoved(); }
                    catch (Exception e) { LogException(e); }
                }
                o.Internal_Destroyed = true;
                o.m_RegIndex = -1;
            }
            Registry.Clear();
            foreach (Coroutine co in s_Coroutines) Terminate(co);
            s_Coroutines.Clear();
            s_All.Clear();
            s_Update.Clear();
            s_LateUpdate.Clear();
            s_OnGUI.Clear();
            s_StartPending.Clear();
            s_GUIFrame.Clear();
            s_PendingDestroy.Clear();
            s_DelayedDestroy.Clear();
            s_ListsDirty = false;

            Time.Internal_Reset();
            QuitRequested = false;
            PlayerPrefs.Internal_Reset();
            UnityEngine.Random.InitState(0);
            Screen.Internal_Reset();
            Cursor.Internal_Reset();
            QualitySettings.Internal_Reset();
            Application.Internal_Reset();
            Resources.Internal_Reset();

            Physics.Internal_Reset();
            global::UnityEngine.InputSystem.InputHost.Reset();
            GUIHost.Reset();
            AudioSource.Internal_Reset();
            Animation.Internal_Reset();
            global::UnityEngine.Networking.UnityWebRequest.Internal_Reset();
        }

        internal static void RunFrame()
        {
            Time.Internal_Advance();
            try { global::UnityEngine.Networking.UnityWebRequest.Internal_Pump(); }
            catch (Exception e) { LogException(e); }
            try { global::UnityEngine.InputSystem.InputHost.BeginFrame(); }
            catch (Exception e) { LogException(e); }

            RunStarts();

            // Physics advances once per frame by Time.deltaTime, and FixedUpdate is never looked
            // up or called. Unity steps physics zero or more times per frame at
            // Time.fixedDeltaTime and calls FixedUpdate before each step.
            try { Physics.Internal_Step(Time.deltaTime); }
            catch (Exception e) { LogException(e); }

            RunUpdates(s_Update, false);
            RunCoroutines(false);

            try { Animation.Internal_UpdateAll(Time.deltaTime); }
            catch (Exception e) { LogException(e); }
            try { AudioSource.Internal_UpdateAll(Time.deltaTime); }
            catch (Exception e) { LogException(e); }

            RunUpdates(s_LateUpdate, true);

            s_GUIFrame.Clear();
            for (int i = 0; i < s_OnGUI.Count; i++)
            {
                MonoBehaviour b = s_OnGUI[i];
                if (b.m_IsActiveEnabled && !b.Internal_Destroyed) s_GUIFrame.Add(b);
            }
            try { GUIHost.RunFrame(s_GUIFrame, s_CallOnGUI); }
            catch (Exception e) { LogException(e); }

            RunCoroutines(true);
            // Destroy requests take effect here, after OnGUI and the WaitForEndOfFrame coroutines.
            // Unity completes them after the Update loop and before rendering, so objects
            // destroyed this frame stay alive here for phases in which Unity already treats them
            // as gone.
            ProcessDestroys();

            try { global::UnityEngine.InputSystem.InputHost.EndFrame(); }
            catch (Exception e) { LogException(e); }
        }

        /// <summary>
        /// Only OnApplicationQuit runs and PlayerPrefs are saved. Unity also tears the scene down
        /// on quit, calling OnDisable and OnDestroy, which this stub never does.
        /// </summary>
        internal static void Quit()
        {
            MonoBehaviour[] all = s_All.ToArray();
            foreach (MonoBehaviour b in all)
            {
                if (!b.Internal_Destroyed && b.m_Info.OnApplicationQuit != null) Call(b.m_Info.OnApplicationQuit, b);
            }
            PlayerPrefs.Save();
        }

        // ---- Logging ----------------------------------------------------------------------

        internal static void LogException(Exception e)
        {
            string condition = e.GetType().Name + ": " + e.Message;
            string stack = e.StackTrace ?? "";
            Print(stack.Length > 0 ? "Exception: " + condition + "\n" + stack : "Exception: " + condition);
            Application.Internal_Log(condition, stack, LogType.Exception);
        }

        internal static void LogError(string message)
        {
            Print("[Error] " + message);
            Application.Internal_Log(message, "", LogType.Error);
        }

        internal static void Print(string line)
        {
            Action<string> output = Output;
            if (output != null) output(line);
        }

        internal static void Call(Action<MonoBehaviour> method, MonoBehaviour target)
        {
            try { method(target); }
            catch (Exception e) { LogException(e); }
        }

        internal static void Call(Action<AsyncOperation> handler, AsyncOperation operation)
        {
            if (handler == null) return;
            try { handler(operation); }
            catch (Exception e) { LogException(e); }
        }

        static void CallOnGUI(MonoBehaviour b)
        {
            if (b.Internal_Destroyed || !b.m_IsActiveEnabled) return;
            try { b.m_Info.OnGUI(b); }
            catch (Exception e) { LogException(e); }
        }

        // ---- Messages ---------------------------------------------------------------------

        internal sealed class BehaviourInfo
        {
            internal Action<MonoBehaviour> Awake, OnEnable, Start, Update, LateUpdate, OnGUI, OnDisable, OnDestroy, OnApplicationQuit;
            internal Func<MonoBehaviour, IEnumerator> StartRoutine;
            internal int Order;
        }

        static readonly Dictionary<Type, BehaviourInfo> s_Infos = new Dictionary<Type, BehaviourInfo>();
        static readonly MethodInfo s_MakeAction = typeof(Engine).GetMethod(nameof(MakeAction), BindingFlags.NonPublic | BindingFlags.Static);
        static readonly MethodInfo s_MakeRoutine = typeof(Engine).GetMethod(nameof(MakeRoutine), BindingFlags.NonPublic | BindingFlags.Static);

        internal static BehaviourInfo GetInfo(Type type)
        {
            BehaviourInfo info;
            if (s_Infos.TryGetValue(type, out info)) return info;
            info = new BehaviourInfo();
            info.Awake = FindAction(type, "Awake");
            info.OnEnable = FindAction(type, "OnEnable");
            info.Update = FindAction(type, "Update");
            info.LateUpdate = FindAction(type, "LateUpdate");
            info.OnGUI = FindAction(type, "OnGUI");
            info.OnDisable = FindAction(type, "OnDisable");
            info.OnDestroy = FindAction(type, "OnDestroy");
            info.OnApplicationQuit = FindAction(type, "OnApplicationQuit");
            MethodInfo start = FindMethod(type, "Start");
            if (start != null)
            {
                if (start.ReturnType == typeof(IEnumerator))
                    info.StartRoutine = (Func<MonoBehaviour, IEnumerator>)s_MakeRoutine.MakeGenericMethod(start.DeclaringType).Invoke(null, new object[] { start });
                else if (start.ReturnType == typeof(void))
                    info.Start = (Action<MonoBehaviour>)s_MakeAction.MakeGenericMethod(start.DeclaringType).Invoke(null, new object[] { start });
            }
            var order = (DefaultExecutionOrderAttribute)Attribute.GetCustomAttribute(type, typeof(DefaultExecutionOrderAttribute), true);
            info.Order = order != null ? order.order : 0;
            s_Infos[type] = info;
            return info;
        }

        // The message as Unity finds it: the most derived parameterless method of that name,
        // private ones and those of base classes included.
        static MethodInfo FindMethod(Type type, string name)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                MethodInfo m = t.GetMethod(name, flags, null, Type.EmptyTypes, null);
                if (m != null && !m.IsGenericMethodDefinition) return m;
            }
            return null;
        }

        static Action<MonoBehaviour> FindAction(Type type, string name)
        {
            MethodInfo m = FindMethod(type, name);
            if (m == null || m.ReturnType != typeof(void)) return null;
            return (Action<MonoBehaviour>)s_MakeAction.MakeGenericMethod(m.DeclaringType).Invoke(null, new object[] { m });
        }

        static Action<MonoBehaviour> MakeAction<T>(MethodInfo method) where T : MonoBehaviour
        {
            var d = (Action<T>)method.CreateDelegate(typeof(Action<T>));
            return b => d((T)b);
        }

        static Func<MonoBehaviour, IEnumerator> MakeRoutine<T>(MethodInfo method) where T : MonoBehaviour
        {
            var d = (Func<T, IEnumerator>)method.CreateDelegate(typeof(Func<T, IEnumerator>));
            return b => d((T)b);
        }

        static void RegisterBehaviour(MonoBehaviour b)
        {
            BehaviourInfo info = b.m_Info;
            s_All.Add(b);
            if (info.Update != null) InsertByOrder(s_Update, b);
            if (info.LateUpdate != null) InsertByOrder(s_LateUpdate, b);
            if (info.OnGUI != null) s_OnGUI.Add(b);
        }

        static void InsertByOrder(List<MonoBehaviour> list, MonoBehaviour b)
        {
            int order = b.m_Info.Order;
            int lo = 0, hi = list.Count;
            // The first element that goes after b: a higher order, or the same order and a later id.
            while (lo < hi)
            {
                int mid = (lo + hi) >> 1;
                MonoBehaviour m = list[mid];
                if (m.m_Info.Order < order || (m.m_Info.Order == order && m.m_Id < b.m_Id)) lo = mid + 1;
                else hi = mid;
            }
            list.Insert(lo, b);
        }

        static void AwakeAndEnable(MonoBehaviour b)
        {
            if (!b.m_Awoken)
            {
                b.m_Awoken = true;
                if (b.m_Info.Awake != null) Call(b.m_Info.Awake, b);
            }
            if (!b.Internal_Destroyed && !b.m_Destroying && b.m_Enabled && !b.m_IsActiveEnabled && b.m_GameObject.activeInHierarchy)
                Enable(b);
        }

        static void Enable(MonoBehaviour b)
        {
            b.m_IsActiveEnabled = true;
            if (!b.m_Started && !b.m_StartQueued)
            {
                b.m_StartQueued = true;
                s_StartPending.Add(b);
            }
            if (b.m_Info.OnEnable != null) Call(b.m_Info.OnEnable, b);
        }

        static void Disable(MonoBehaviour b)
        {
            b.m_IsActiveEnabled = false;
            if (b.m_Info.OnDisable != null) Call(b.m_Info.OnDisable, b);
        }

        // Behaviour.enabled changed.
        internal static void OnEnabledChanged(MonoBehaviour b)
        {
            if (b.m_Enabled)
            {
                if (b.m_Awoken && !b.m_IsActiveEnabled && !b.Internal_Destroyed && !b.m_Destroying
                    && (object)b.m_GameObject != null && b.m_GameObject.activeInHierarchy)
                    Enable(b);
            }
            else if (b.m_IsActiveEnabled)
            {
                Disable(b);
            }
        }

        // A GameObject became active or inactive in the hierarchy (SetActive or a new parent).
        internal static void OnHierarchyActiveChanged(GameObject go, bool active)
        {
            if (active) Activate(go);
            else Deactivate(go);
        }

        static void Activate(GameObject go)
        {
            if (go.Internal_Destroyed) return;
            Component[] components = go.m_Components.ToArray();
            foreach (Component c in components)
            {
                var b = c as MonoBehaviour;
                if ((object)b == null || b.Internal_Destroyed || !ReferenceEquals(b.m_GameObject, go)) continue;
                if (!go.activeInHierarchy) return;
                AwakeAndEnable(b);
            }
            Transform[] children = go.m_Transform.m_Children.ToArray();
            foreach (Transform child in children)
            {
                GameObject cg = child.m_GameObject;
                if (ReferenceEquals(child.m_Parent, go.m_Transform) && cg.m_ActiveSelf && cg.activeInHierarchy) Activate(cg);
            }
        }

        static void Deactivate(GameObject go)
        {
            Component[] components = go.m_Components.ToArray();
            foreach (Component c in components)
            {
                var b = c as MonoBehaviour;
                if ((object)b == null || b.Internal_Destroyed) continue;
                if (b.m_IsActiveEnabled) Disable(b);
                StopAllCoroutines(b);
            }
            Transform[] children = go.m_Transform.m_Children.ToArray();
            foreach (Transform child in children)
            {
                if (child.m_GameObject.m_ActiveSelf) Deactivate(child.m_GameObject);
            }
        }

        // ---- Frame phases -----------------------------------------------------------------

        static void RunStarts()
        {
            while (s_StartPending.Count > 0)
            {
                MonoBehaviour[] batch = s_StartPending.ToArray();
                s_StartPending.Clear();
                // Start runs in creation order only, by id. Unity also applies
                // [DefaultExecutionOrder] to Start.
                Array.Sort(batch, (a, b) => a.m_Id.CompareTo(b.m_Id));
                foreach (MonoBehaviour b in batch)
                {
                    b.m_StartQueued = false;
                    if (b.m_Started || b.Internal_Destroyed || !b.m_IsActiveEnabled) continue;
                    b.m_Started = true;
                    BehaviourInfo info = b.m_Info;
                    if (info.Start != null) Call(info.Start, b);
                    else if (info.StartRoutine != null)
                    {
                        IEnumerator routine = null;
                        try { routine = info.StartRoutine(b); }
                        catch (Exception e) { LogException(e); }
                        if (routine != null && !b.Internal_Destroyed && b.m_GameObject.activeInHierarchy) StartCoroutine(b, routine);
                    }
                }
            }
        }

        static void RunUpdates(List<MonoBehaviour> list, bool late)
        {
            int n = list.Count;
            if (s_BehaviourBuffer.Length < n) s_BehaviourBuffer = new MonoBehaviour[Math.Max(n, s_BehaviourBuffer.Length * 2)];
            MonoBehaviour[] buffer = s_BehaviourBuffer;
            list.CopyTo(buffer);
            for (int i = 0; i < n; i++)
            {
                MonoBehaviour b = buffer[i];
                buffer[i] = null;
                if (!b.m_IsActiveEnabled || !b.m_Started || b.Internal_Destroyed) continue;
                try
                {
                    if (late) b.m_Info.LateUpdate(b);
                    else b.m_Info.Update(b);
                }
                catch (Exception e) { LogException(e); }
            }
        }

        static void ProcessDestroys()
        {
            if (s_DelayedDestroy.Count > 0)
            {
                double now = Time.s_Time;
                for (int i = 0; i < s_DelayedDestroy.Count; i++)
                {
                    if (now >= s_DelayedDestroy[i].Value)
                    {
                        DestroyAtEndOfFrame(s_DelayedDestroy[i].Key);
                        s_DelayedDestroy.RemoveAt(i);
                        i--;
                    }
                }
            }
            for (int i = 0; i < s_PendingDestroy.Count; i++) DestroyNow(s_PendingDestroy[i]);
            s_PendingDestroy.Clear();
            if (s_ListsDirty)
            {
                s_ListsDirty = false;
                Predicate<MonoBehaviour> gone = b => b.Internal_Destroyed;
                s_All.RemoveAll(gone);
                s_Update.RemoveAll(gone);
                s_LateUpdate.RemoveAll(gone);
                s_OnGUI.RemoveAll(gone);
            }
        }

        // ---- Components -------------------------------------------------------------------

        static readonly Dictionary<Type, Type[]> s_Required = new Dictionary<Type, Type[]>();

        internal static Component AddComponent(GameObject go, Type type)
        {
            if (type == null) throw new ArgumentNullException("componentType");
            if (!typeof(Component).IsAssignableFrom(type) || type.IsAbstract || type == typeof(Transform))
            {
                LogError("AddComponent asking for invalid type '" + type.Name + "'");
                return null;
            }
            foreach (Type required in RequiredComponents(type))
            {
                if (go.GetComponent(required) == null && !required.IsAbstract) AddComponent(go, required);
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = go;
            go.m_Components.Add(c);
            Registry.Add(c);
            try { c.Internal_OnAdded(); }
            catch (Exception e) { LogException(e); }
            var b = c as MonoBehaviour;
            if ((object)b != null)
            {
                b.m_Info = GetInfo(type);
                RegisterBehaviour(b);
                if (go.activeInHierarchy) AwakeAndEnable(b);
            }
            return c;
        }

        static Type[] RequiredComponents(Type type)
        {
            Type[] required;
            if (s_Required.TryGetValue(type, out required)) return required;
            var list = new List<Type>();
            // Only m_Type0 of each attribute is read, while Unity's RequireComponent can name up
            // to three types and adds each of them.
            foreach (RequireComponent attr in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (attr.m_Type0 != null && !list.Contains(attr.m_Type0)) list.Add(attr.m_Type0);
            }
            required = list.ToArray();
            s_Required[type] = required;
            return required;
        }

        internal static bool IsActiveSceneObject(Object o)
        {
            var go = o as GameObject;
            if ((object)go != null) return go.activeInHierarchy;
            var c = o as Component;
            if ((object)c != null) return (object)c.m_GameObject != null && c.m_GameObject.activeInHierarchy;
            return true;
        }

        // ---- Destruction ------------------------------------------------------------------

        internal static void DestroyAtEndOfFrame(Object obj)
        {
            if (obj.Internal_Destroyed || obj.m_PendingDestroy || obj.m_Destroying) return;
            obj.m_PendingDestroy = true;
            s_PendingDestroy.Add(obj);
        }

        internal static void DestroyDelayed(Object obj, float t)
        {
            s_DelayedDestroy.Add(new KeyValuePair<Object, double>(obj, Time.s_Time + t));
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.Internal_Destroyed || obj.m_Destroying) return;
            var go = obj as GameObject;
            if ((object)go != null) { DestroyGameObject(go); return; }
            // Unity logs an error when asked to destroy a Transform; here the call returns with no
            // message.
            if (obj is Transform) return;   // Unity destroys a Transform only with its GameObject
            var c = obj as Component;
            if ((object)c != null) { DestroyComponent(c); return; }
            obj.m_Destroying = true;
            obj.Internal_Destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            c.m_Destroying = true;
            var b = c as MonoBehaviour;
            if ((object)b != null)
            {
                if (b.m_IsActiveEnabled) Disable(b);
                StopAllCoroutines(b);
                if (b.m_Awoken && b.m_Info.OnDestroy != null) Call(b.m_Info.OnDestroy, b);
                s_ListsDirty = true;
            }
            try { c.Internal_OnRemoved(); }
            catch (Exception e) { LogException(e); }
            if ((object)c.m_GameObject != null) c.m_GameObject.m_Components.Remove(c);
            c.Internal_Destroyed = true;
            Registry.Remove(c);
        }

        static void DestroyGameObject(GameObject root)
        {
            var gos = new List<GameObject>();
            CollectHierarchy(root, gos);
            foreach (GameObject g in gos)
            {
                g.m_Destroying = true;
                foreach (Component c in g.m_Components) c.m_Destroying = true;
            }
            // OnDisable everywhere first, then OnDestroy, then the objects go.
            foreach (GameObject g in gos)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    var b = c as MonoBehaviour;
                    if ((object)b == null || b.Internal_Destroyed) continue;
                    if (b.m_IsActiveEnabled) Disable(b);
                    StopAllCoroutines(b);
                }
            }
            foreach (GameObject g in gos)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    var b = c as MonoBehaviour;
                    if ((object)b != null && !b.Internal_Destroyed && b.m_Awoken && b.m_Info.OnDestroy != null) Call(b.m_Info.OnDestroy, b);
                }
            }
            foreach (GameObject g in gos)
            {
                foreach (Component c in g.m_Components.ToArray())
                {
                    if (c.Internal_Destroyed) continue;
                    if (!(c is Transform))
                    {
                        try { c.Internal_OnRemoved(); }
                        catch (Exception e) { LogException(e); }
                    }
                    if (c is MonoBehaviour) s_ListsDirty = true;
                    c.Internal_Destroyed = true;
                    Registry.Remove(c);
                }
                g.Internal_Destroyed = true;
                Registry.Remove(g);
            }
            Transform t = root.m_Transform;
            if ((object)t.m_Parent != null)
            {
                t.m_Parent.m_Children.Remove(t);
                t.m_Parent = null;
                GameObject.Internal_HierarchyChanged();
            }
        }

        static void CollectHierarchy(GameObject go, List<GameObject> into)
        {
            into.Add(go);
            var children = go.m_Transform.m_Children;
            for (int i = 0; i < children.Count; i++) CollectHierarchy(children[i].m_GameObject, into);
        }

        // ---- Coroutines -------------------------------------------------------------------

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine(owner, routine);
            if (owner.m_Coroutines == null) owner.m_Coroutines = new List<Coroutine>();
            owner.m_Coroutines.Add(co);
            s_Coroutines.Add(co);
            Step(co);
            return co;
        }

        internal static void StopAllCoroutines(MonoBehaviour owner)
        {
            List<Coroutine> list = owner.m_Coroutines;
            if (list == null || list.Count == 0) return;
            Coroutine[] all = list.ToArray();
            list.Clear();
            foreach (Coroutine co in all) Terminate(co);
        }

        static void Terminate(Coroutine co)
        {
            co.m_Done = true;
            co.m_Stack.Clear();
            co.m_WaitOperation = null;
            co.m_Waiters = null;
        }

        // The coroutine ran to its end (or threw): coroutines waiting for it go on at once.
        static void Finish(Coroutine co)
        {
            List<Coroutine> waiters = co.m_Waiters;
            Terminate(co);
            if (co.m_Owner.m_Coroutines != null) co.m_Owner.m_Coroutines.Remove(co);
            if (waiters == null) return;
            foreach (Coroutine w in waiters)
            {
                if (!w.m_Done) Step(w);
            }
        }

        // Runs the coroutine up to its next yield and records what it waits for.
        static void Step(Coroutine co)
        {
            while (!co.m_Done)
            {
                IEnumerator top = co.m_Stack[co.m_Stack.Count - 1];
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e)
                {
                    LogException(e);
                    if (!co.m_Done) Finish(co);
                    return;
                }
                if (co.m_Done) return;
                if (!moved)
                {
                    co.m_Stack.RemoveAt(co.m_Stack.Count - 1);
                    if (co.m_Stack.Count == 0) { Finish(co); return; }
                    continue;
                }
                object y = top.Current;
                var nested = y as IEnumerator;
                if (nested != null) { co.m_Stack.Add(nested); continue; }
                co.m_WaitFrame = Time.s_FrameCount;
                co.m_WaitOperation = null;
                if (y == null) co.m_Wait = Coroutine.Wait.NextFrame;
                else if (y is WaitForSeconds) { co.m_Wait = Coroutine.Wait.ScaledTime; co.m_WaitUntil = Time.s_Time + ((WaitForSeconds)y).m_Seconds; }
                else if (y is WaitForSecondsRealtime) { co.m_Wait = Coroutine.Wait.RealTime; co.m_WaitUntil = Time.s_UnscaledTime + ((WaitForSecondsRealtime)y).m_Seconds; }
                else if (y is WaitForEndOfFrame) co.m_Wait = Coroutine.Wait.EndOfFrame;
                else if (y is AsyncOperation) { co.m_Wait = Coroutine.Wait.Operation; co.m_WaitOperation = (AsyncOperation)y; }
                else if (y is Coroutine)
                {
                    var other = (Coroutine)y;
                    if (other.m_Done || ReferenceEquals(other, co)) co.m_Wait = Coroutine.Wait.NextFrame;
                    else
                    {
                        co.m_Wait = Coroutine.Wait.Other;
                        if (other.m_Waiters == null) other.m_Waiters = new List<Coroutine>();
                        other.m_Waiters.Add(co);
                    }
                }
                else co.m_Wait = Coroutine.Wait.NextFrame;
                return;
            }
        }

        static bool Ready(Coroutine co, bool endOfFrame)
        {
            if (endOfFrame) return co.m_Wait == Coroutine.Wait.EndOfFrame;
            if (co.m_WaitFrame >= Time.s_FrameCount) return false;
            switch (co.m_Wait)
            {
                case Coroutine.Wait.NextFrame: return true;
                case Coroutine.Wait.ScaledTime: return Time.s_Time >= co.m_WaitUntil;
                case Coroutine.Wait.RealTime: return Time.s_UnscaledTime >= co.m_WaitUntil;
                case Coroutine.Wait.Operation: return co.m_WaitOperation == null || co.m_WaitOperation.isDone;
                default: return false;
            }
        }

        static void RunCoroutines(bool endOfFrame)
        {
            int n = s_Coroutines.Count;
            if (n == 0) return;
            if (s_CoroutineBuffer.Length < n) s_CoroutineBuffer = new Coroutine[Math.Max(n, s_CoroutineBuffer.Length * 2)];
            Coroutine[] buffer = s_CoroutineBuffer;
            s_Coroutines.CopyTo(buffer);
            for (int i = 0; i < n; i++)
            {
                Coroutine co = buffer[i];
                buffer[i] = null;
                if (co.m_Done) continue;
                if (co.m_Owner.Internal_Destroyed) { Terminate(co); continue; }
                if (Ready(co, endOfFrame)) Step(co);
            }
            s_Coroutines.RemoveAll(c => c.m_Done);
        }

        // ---- Instantiate ------------------------------------------------------------------

        internal enum InstantiatePose
        {
            KeepLocal,
            KeepWorld,
            Given
        }

        internal static Object Instantiate(Object original, Transform parent, InstantiatePose pose, Vector3 position, Quaternion rotation)
        {
            if ((object)original == null || original.Internal_Destroyed)
                throw new ArgumentException("The Object you want to instantiate is null.");
            if ((object)parent != null && parent.Internal_Destroyed) parent = null;
            var source = original as GameObject;
            if ((object)source == null && original is Component) source = ((Component)original).m_GameObject;
            if ((object)source == null) return CloneAsset(original);

            var map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            var cloned = new List<Component>();
            GameObject copy = CloneHierarchy(source, null, map, cloned);
            copy.m_Name = source.m_Name + "(Clone)";
            foreach (Component c in cloned) Remap(c, map);
            foreach (Component c in cloned)
            {
                try { c.Internal_OnAdded(); }
                catch (Exception e) { LogException(e); }
            }

            Transform t = copy.m_Transform;
            Transform st = source.m_Transform;
            switch (pose)
            {
                case InstantiatePose.KeepLocal:
                    t.Internal_Link(parent);
                    break;
                case InstantiatePose.KeepWorld:
                    t.Internal_Link(parent);
                    t.Internal_SetWorld(st.position, st.rotation, st.localToWorldMatrix);
                    break;
                default:
                    t.Internal_Link(parent);
                    t.SetPositionAndRotation(position, rotation);
                    break;
            }

            foreach (Component c in cloned)
            {
                var b = c as MonoBehaviour;
                if ((object)b != null) RegisterBehaviour(b);
            }
            if (copy.activeInHierarchy) Activate(copy);
            return original is GameObject ? copy : map[original];
        }

        static GameObject CloneHierarchy(GameObject source, Transform parentCopy, Dictionary<Object, Object> map, List<Component> cloned)
        {
            var go = new GameObject(source.m_Name, false);
            go.m_ActiveSelf = source.m_ActiveSelf;
            GameObject.Internal_HierarchyChanged();
            go.tag = source.tag;
            go.layer = source.layer;
            go.hideFlags = source.hideFlags;
            Transform t = go.m_Transform;
            t.Internal_CopyLocal(source.m_Transform);
            if ((object)parentCopy != null) t.Internal_Link(parentCopy);
            map[source] = go;
            map[source.m_Transform] = t;
            Registry.Add(go);
            Registry.Add(t);
            foreach (Component c in source.m_Components.ToArray())
            {
                if (c is Transform || c.Internal_Destroyed) continue;
                // Every field is copied, private and non-serialized ones included. Unity's
                // Instantiate copies only serialized fields and leaves the others at their initial
                // values.
                var cc = (Component)c.Internal_MemberwiseClone();
                cc.m_GameObject = go;
                var b = cc as MonoBehaviour;
                if ((object)b != null)
                {
                    b.m_Awoken = false;
                    b.m_IsActiveEnabled = false;
                    b.m_Started = false;
                    b.m_StartQueued = false;
                    b.m_Coroutines = null;
                }
                try { cc.Internal_OnCloned(c); }
                catch (Exception e) { LogException(e); }
                go.m_Components.Add(cc);
                Registry.Add(cc);
                map[c] = cc;
                cloned.Add(cc);
            }
            foreach (Transform child in source.m_Transform.m_Children.ToArray())
            {
                if (!child.Internal_Destroyed) CloneHierarchy(child.m_GameObject, t, map, cloned);
            }
            return go;
        }

        static readonly Dictionary<Type, FieldInfo[]> s_RemapFields = new Dictionary<Type, FieldInfo[]>();

        // Instance fields, below the engine's own base classes, that may hold references.
        static FieldInfo[] RemapFields(Type type)
        {
            FieldInfo[] fields;
            if (s_RemapFields.TryGetValue(type, out fields)) return fields;
            var list = new List<FieldInfo>();
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour)
                && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    Type ft = f.FieldType;
                    if (ft.IsValueType || ft == typeof(string) || typeof(Delegate).IsAssignableFrom(ft)) continue;
                    list.Add(f);
                }
            }
            fields = list.ToArray();
            s_RemapFields[type] = fields;
            return fields;
        }

        // Points references into the copied hierarchy at their copies; arrays and lists are copied.
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            foreach (FieldInfo f in RemapFields(c.GetType()))
            {
                object value = f.GetValue(c);
                if (value == null) continue;
                object mapped = RemapValue(value, map);
                if (!ReferenceEquals(mapped, value)) f.SetValue(c, mapped);
            }
        }

        static object RemapValue(object value, Dictionary<Object, Object> map)
        {
            var o = value as Object;
            if ((object)o != null)
            {
                Object copy;
                return map.TryGetValue(o, out copy) ? copy : value;
            }
            var array = value as Array;
            if (array != null)
            {
                var clone = (Array)array.Clone();
                if (clone.Rank == 1 && !clone.GetType().GetElementType().IsValueType)
                {
                    for (int i = 0; i < clone.Length; i++)
                    {
                        var e = clone.GetValue(i) as Object;
                        Object copy;
                        if ((object)e != null && map.TryGetValue(e, out copy)) clone.SetValue(copy, i);
                    }
                }
                return clone;
            }
            // Instances of plain classes, dictionaries and other collections are returned
            // unchanged, so the original and the copy share them. Unity gives the copy its own
            // instances of serializable class fields.
            Type type = value.GetType();
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(type, value);
                if (!type.GetGenericArguments()[0].IsValueType)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        var e = list[i] as Object;
                        Object copy;
                        if ((object)e != null && map.TryGetValue(e, out copy)) list[i] = copy;
                    }
                }
                return list;
            }
            return value;
        }

        // Instantiate of an asset (Mesh, Material, Texture...): a copy with its own arrays and
        // collections.
        static Object CloneAsset(Object original)
        {
            Object copy = original.Internal_MemberwiseClone();
            copy.m_Name = original.m_Name + "(Clone)";
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            for (Type t = copy.GetType(); t != null && t != typeof(Object); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(flags))
                {
                    object value = f.GetValue(copy);
                    if (value == null || value is string || value is Object || value is Delegate) continue;
                    object dup = CopyCollection(value);
                    if (!ReferenceEquals(dup, value)) f.SetValue(copy, dup);
                }
            }
            return copy;
        }

        static object CopyCollection(object value)
        {
            var array = value as Array;
            if (array != null) return array.Clone();
            Type type = value.GetType();
            if (!type.IsGenericType) return value;
            Type def = type.GetGenericTypeDefinition();
            if (def == typeof(List<>) || def == typeof(Dictionary<,>) || def == typeof(HashSet<>))
                return Activator.CreateInstance(type, value);
            return value;
        }
    }

    // The scene's objects (GameObjects and components) by exact type, each list in creation order.
    internal sealed class ObjectRegistry
    {
        sealed class Bucket
        {
            internal readonly List<Object> Items = new List<Object>();
            internal int Holes;
        }

        readonly Dictionary<Type, Bucket> m_Buckets = new Dictionary<Type, Bucket>();
        readonly Dictionary<Type, Bucket[]> m_Queries = new Dictionary<Type, Bucket[]>();

        internal void Add(Object o)
        {
            Type type = o.GetType();
            Bucket bucket;
            if (!m_Buckets.TryGetValue(type, out bucket))
            {
                bucket = new Bucket();
                m_Buckets[type] = bucket;
                m_Queries.Clear();
            }
            o.m_RegIndex = bucket.Items.Count;
            bucket.Items.Add(o);
        }

        internal void Remove(Object o)
        {
            int index = o.m_RegIndex;
            if (index < 0) return;
            Bucket bucket;
            if (!m_Buckets.TryGetValue(o.GetType(), out bucket) || index >= bucket.Items.Count || !ReferenceEquals(bucket.Items[index], o)) return;
            bucket.Items[index] = null;
            o.m_RegIndex = -1;
            bucket.Holes++;
            if (bucket.Holes > 32 && bucket.Holes * 2 > bucket.Items.Count) Compact(bucket);
        }

        static void Compact(Bucket bucket)
        {
            List<Object> items = bucket.Items;
            int w = 0;
            for (int r = 0; r < items.Count; r++)
            {
                Object o = items[r];
                if ((object)o == null) continue;
                o.m_RegIndex = w;
                items[w++] = o;
            }
            items.RemoveRange(w, items.Count - w);
            bucket.Holes = 0;
        }

        // Live objects whose type is assignable to type.
        internal IEnumerable<Object> Of(Type type)
        {
            Bucket[] buckets;
            if (!m_Queries.TryGetValue(type, out buckets))
            {
                var list = new List<Bucket>();
                foreach (KeyValuePair<Type, Bucket> kv in m_Buckets)
                {
                    if (type.IsAssignableFrom(kv.Key)) list.Add(kv.Value);
                }
                buckets = list.ToArray();
                m_Queries[type] = buckets;
            }
            foreach (Bucket bucket in buckets)
            {
                List<Object> items = bucket.Items;
                for (int i = 0; i < items.Count; i++)
                {
                    Object o = items[i];
                    if ((object)o != null && !o.Internal_Destroyed) yield return o;
                }
            }
        }

        internal List<Object> All()
        {
            var all = new List<Object>();
            foreach (Bucket bucket in m_Buckets.Values)
            {
                foreach (Object o in bucket.Items)
                {
                    if ((object)o != null) all.Add(o);
                }
            }
            return all;
        }

        internal void Clear()
        {
            m_Buckets.Clear();
            m_Queries.Clear();
        }
    }
}
