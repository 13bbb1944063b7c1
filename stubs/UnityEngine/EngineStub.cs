// Stand-in for the Unity engine's player loop (plain stand-in, no rendering): EngineStub is the stand-in-only
// frame step and main-thread queue; Time, Screen, SystemInfo and Resources answer from it.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class EngineStub
    {
        private static readonly ConcurrentQueue<Action> _mainThreadQueue = new ConcurrentQueue<Action>();
        private static readonly List<GameObject> _gameObjects = new List<GameObject>();
        private static readonly List<Object> _pendingDestroy = new List<Object>();
        private static readonly ConcurrentDictionary<(Type, string), MethodInfo> _messages = new ConcurrentDictionary<(Type, string), MethodInfo>();
        private static int _mainThreadId;

        /// <summary>True on the thread that last ran a frame (or, before any frame, created the first object).</summary>
        public static bool IsMainThread => _mainThreadId == Environment.CurrentManagedThreadId;

        internal static void ClaimMainThread(bool force)
        {
            if (force)
            {
                _mainThreadId = Environment.CurrentManagedThreadId;
            }
            else
            {
                Interlocked.CompareExchange(ref _mainThreadId, Environment.CurrentManagedThreadId, 0);
            }
        }

        /// <summary>Queues an action for the next RunFrame on the main thread (thread-safe).</summary>
        public static void PostToMainThread(Action action) => _mainThreadQueue.Enqueue(action);

        /// <summary>
        /// One engine frame: advances Time.frameCount, runs the main-thread actions queued before it, sends Start
        /// then Update to active enabled MonoBehaviours, destroys objects passed to Destroy, raises
        /// Canvas.willRenderCanvases.
        /// </summary>
        public static void RunFrame()
        {
            ClaimMainThread(true);
            // As on Unity's main thread, an await started in a frame resumes in a later frame.
            SynchronizationContext previous = SynchronizationContext.Current;
            SynchronizationContext.SetSynchronizationContext(FrameContext);
            try
            {
                Frame();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        private static void Frame()
        {
            Time.frameCount++;
            // Only what was queued before this frame runs now; what it queues runs in the next frame.
            for (int queued = _mainThreadQueue.Count; queued > 0 && _mainThreadQueue.TryDequeue(out Action action); queued--)
            {
                Guard(action);
            }
            MonoBehaviour[] live = LiveObjects(false).OfType<MonoBehaviour>().ToArray();
            foreach (MonoBehaviour b in live.Where(b => !b._started && b.isActiveAndEnabled))
            {
                b._started = true;
                Send(b, "Start");
            }
            // Only Start and Update are sent each frame; unlike Unity's player loop, this frame
            // sends no FixedUpdate or LateUpdate.
            foreach (MonoBehaviour b in live.Where(b => b._started && b.isActiveAndEnabled))
            {
                Send(b, "Update");
            }
            FlushDestroyed();
            Guard(Canvas.SendWillRenderCanvases);
            FlushDestroyed();
        }

        private static readonly SynchronizationContext FrameContext = new MainThreadContext();

        private sealed class MainThreadContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback callback, object state) => PostToMainThread(() => callback(state));
        }

        private static void Guard(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex);
            }
        }

        internal static void Register(GameObject go)
        {
            lock (_gameObjects)
            {
                _gameObjects.Add(go);
            }
        }

        internal static IEnumerable<Object> LiveObjects(bool includeInactive)
        {
            GameObject[] all;
            lock (_gameObjects)
            {
                all = _gameObjects.Where(g => includeInactive || g.activeInHierarchy).ToArray();
            }
            return all.SelectMany(g => g._components.Where(Object.IsAlive).Prepend<Object>(g));
        }

        internal static void Send(Behaviour target, string message)
        {
            if (!(target is MonoBehaviour))
            {
                return;
            }
            MethodInfo method = _messages.GetOrAdd((target.GetType(), message), key => FindMessage(key.Item1, key.Item2));
            try
            {
                // A Start that returns IEnumerator is invoked here, but its result is dropped;
                // Unity runs such a Start as a coroutine.
                method?.Invoke(target, null);
            }
            catch (TargetInvocationException ex)
            {
                Console.Error.WriteLine(ex.InnerException);
            }
        }

        private static MethodInfo FindMessage(Type type, string name)
        {
            for (; type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo m = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m != null)
                {
                    return m;
                }
            }
            return null;
        }

        internal static void Awaken(Component component)
        {
            if (component is Behaviour b && !b._awoken)
            {
                b._awoken = true;
                Send(b, "Awake");
                SetEnabled(b, true);
            }
        }

        /// <summary>Sends OnEnable/OnDisable when the behaviour's enabled-and-active state really changes.</summary>
        internal static void SetEnabled(Behaviour b, bool on)
        {
            if (b._enableSent != on && (!on || b._awoken && b.isActiveAndEnabled))
            {
                b._enableSent = on;
                Send(b, on ? "OnEnable" : "OnDisable");
            }
        }

        /// <summary>Sends OnEnable/OnDisable (and a first Awake) after a change of activeInHierarchy.</summary>
        internal static void ActivityChanged(GameObject go, bool wasActive)
        {
            if (wasActive != go.activeInHierarchy)
            {
                Walk(go, !wasActive);
            }
        }

        private static void Walk(GameObject go, bool enable)
        {
            foreach (Behaviour b in go._components.OfType<Behaviour>().Where(Object.IsAlive).ToArray())
            {
                if (enable && !b._awoken)
                {
                    Awaken(b);
                }
                else
                {
                    SetEnabled(b, enable);
                }
            }
            foreach (Transform child in go.transform._children.ToArray())
            {
                if (child.gameObject.activeSelf)
                {
                    Walk(child.gameObject, enable);
                }
            }
        }

        internal static void QueueDestroy(Object obj)
        {
            lock (_pendingDestroy)
            {
                _pendingDestroy.Add(obj);
            }
        }

        private static void FlushDestroyed()
        {
            Object[] pending;
            lock (_pendingDestroy)
            {
                pending = _pendingDestroy.ToArray();
                _pendingDestroy.Clear();
            }
            Array.ForEach(pending, DestroyNow);
        }

        internal static void DestroyNow(Object obj)
        {
            if (!Object.IsAlive(obj))
            {
                return;
            }
            // A Transform passed here destroys its whole GameObject; Unity instead refuses to
            // destroy a Transform component and logs an error.
            if (obj is Transform t)
            {
                obj = t.gameObject;
            }
            if (obj is GameObject go)
            {
                Walk(go, false);
                go.transform._parent?._children.Remove(go.transform);
                go.transform._parent = null;
                DestroyTree(go);
            }
            else if (obj is Component c)
            {
                if (c is Behaviour b && b._awoken)
                {
                    SetEnabled(b, false);
                    Send(b, "OnDestroy");
                }
                c.gameObject?._components.Remove(c);
                c._destroyed = true;
            }
            else
            {
                obj._destroyed = true;
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Behaviour b in go._components.OfType<Behaviour>().Where(b => b._awoken && Object.IsAlive(b)).ToArray())
            {
                Send(b, "OnDestroy");
            }
            foreach (Transform child in go.transform._children.ToArray())
            {
                DestroyTree(child.gameObject);
            }
            go._components.ForEach(c => c._destroyed = true);
            go._destroyed = true;
            lock (_gameObjects)
            {
                _gameObjects.Remove(go);
            }
        }

        /// <summary>
        /// Object.Instantiate: clones the GameObject hierarchy with all its components, remaps references to
        /// objects inside the hierarchy to their clones, gives fresh UnityEvents (runtime listeners are not copied)
        /// and drops delegates, as Unity's serialization copy does.
        /// </summary>
        internal static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                Object copy = original.CloneShallow();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            Dictionary<Object, Object> map = new Dictionary<Object, Object>(ReferenceEqualityComparer.Instance);
            CloneTree(source, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Value is GameObject go)
                {
                    go._components = ((GameObject)pair.Key)._components.Select(c => (Component)map[c]).ToList();
                    Register(go);
                }
                else if (pair.Value is Component c)
                {
                    if (c is Transform t)
                    {
                        t._children = ((Transform)pair.Key)._children.Select(x => (Transform)map[x]).ToList();
                        t._parent = t._parent == null ? null : (Transform)map[t._parent];
                    }
                    if (c is Behaviour b)
                    {
                        b._awoken = b._started = b._enableSent = false;
                    }
                    Remap(c, map);
                }
            }
            GameObject root = (GameObject)map[source];
            root.name = source.name + "(Clone)";
            Transform rt = root.transform, st = source.transform;
            if (parent != null && !worldPositionStays)
            {
                rt._parent = parent;
                parent._children.Add(rt);
            }
            else
            {
                rt.position = st.position;
                rt.rotation = st.rotation;
                rt.localScale = st.lossyScale;
                rt.SetParent(parent, true);
            }
            if (root.activeInHierarchy)
            {
                Walk(root, true);
            }
            return map[original];
        }

        private static void CloneTree(GameObject go, Dictionary<Object, Object> map)
        {
            map[go] = go.CloneShallow();
            foreach (Component c in go._components)
            {
                Component copy = (Component)c.CloneShallow();
                copy._gameObject = (GameObject)map[go];
                map[c] = copy;
            }
            Transform t = go.transform;
            ((Transform)map[t])._parent = null;
            foreach (Transform child in t._children)
            {
                CloneTree(child.gameObject, map);
                ((Transform)map[child])._parent = t;
            }
        }

        private static void Remap(object target, Dictionary<Object, Object> map)
        {
            for (Type type = target.GetType(); type != null && type != typeof(Object); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.IsDefined(typeof(NonSerializedAttribute)) || field.FieldType.IsValueType || !(field.GetValue(target) is object value))
                    {
                        continue;
                    }
                    if (value is Object o)
                    {
                        field.SetValue(target, map.TryGetValue(o, out Object mapped) ? mapped : o);
                    }
                    else if (value is Events.UnityEvent)
                    {
                        // A new empty event drops persistent listeners as well as runtime ones;
                        // Unity's Instantiate keeps an event's persistent listeners and drops only
                        // the runtime ones.
                        field.SetValue(target, Activator.CreateInstance(value.GetType(), true));
                    }
                    else if (value is Delegate)
                    {
                        field.SetValue(target, null);
                    }
                    else if (value is Array array)
                    {
                        Array copy = (Array)array.Clone();
                        for (int i = 0; i < copy.Length; i++)
                        {
                            if (copy.GetValue(i) is Object e && map.TryGetValue(e, out Object me))
                            {
                                copy.SetValue(me, i);
                            }
                        }
                        field.SetValue(target, copy);
                    }
                    else if (value is IList list && value.GetType().IsGenericType && value.GetType().GetGenericTypeDefinition() == typeof(List<>))
                    {
                        IList copy = (IList)Activator.CreateInstance(value.GetType());
                        foreach (object e in list)
                        {
                            copy.Add(e is Object eo && map.TryGetValue(eo, out Object me) ? me : e);
                        }
                        field.SetValue(target, copy);
                    }
                }
            }
        }
    }

    public static class Time
    {
        private static readonly Stopwatch _clock = Stopwatch.StartNew();

        public static int frameCount { get; internal set; }

        public static float realtimeSinceStartup => (float)_clock.Elapsed.TotalSeconds;
    }

    public static class Screen
    {
        /// <summary>
        /// Settable, with a fixed 1920 by 1080 default, in this stub; in Unity Screen.width and
        /// Screen.height are read-only and report the real window size.
        /// </summary>
        public static int width { get; set; } = 1920;

        public static int height { get; set; } = 1080;
    }

    public static class SystemInfo
    {
        /// <summary>
        /// Fixed at 16384 in this stub; Unity reports the limit of the graphics device in use.
        /// </summary>
        public static int maxTextureSize => 16384;

        /// <summary>
        /// Always true in this stub, whatever the format; Unity answers for the graphics device in
        /// use.
        /// </summary>
        public static bool SupportsRenderTextureFormat(RenderTextureFormat format) => true;
    }

    public static class Resources
    {
        /// <summary>
        /// Returns only registered GameObjects and their live components, inactive ones included;
        /// Unity's FindObjectsOfTypeAll also returns loaded assets such as textures and meshes.
        /// </summary>
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => EngineStub.LiveObjects(true).OfType<T>().ToArray();
    }
}
