// Stand-in engine loop: the control surface that drives the Unity stand-in (frames, time, pressed
// keys) plus its object registry, coroutines, Invoke timers, deferred destroys and prefab cloning.
// It is not Unity API: tests and the example host call it in place of the engine's player loop.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public static partial class StandInEngine
    {
        private static readonly List<GameObject> _gameObjects = new List<GameObject>();
        private static readonly List<Component> _components = new List<Component>();
        private static readonly List<WeakReference<Object>> _assets = new List<WeakReference<Object>>();
        private static readonly List<Coroutine> _coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> _destroyQueue = new List<(Object, float)>();
        private static readonly List<InvokeTimer> _invokes = new List<InvokeTimer>();
        private static readonly Dictionary<(Type, string), MethodInfo> _methods = new Dictionary<(Type, string), MethodInfo>();
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> Down = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pendingDown = new HashSet<KeyCode>();
        private static readonly HashSet<KeyCode> _pendingUp = new HashSet<KeyCode>();

        private class InvokeTimer { public MonoBehaviour Owner; public string Method; public float At; public float Repeat; }

        /// <summary>Whether a gamepad is connected: UnityEngine.InputSystem.Gamepad.current is null while false.</summary>
        public static bool GamepadConnected;
        /// <summary>The gamepad's stick deflections (-1..1 on each axis), read by Gamepad.leftStick/rightStick.</summary>
        public static Vector2 GamepadLeftStick, GamepadRightStick;

        /// <summary>Raised at the start of each frame, before the behaviours' Update.</summary>
        public static event Action FrameStarted;

        /// <summary>Advances time by <paramref name="step"/> seconds and runs one frame.</summary>
        public static void RunFrame(float step = 0.02f)
        {
            Time.frameCount++;
            Time.unscaledDeltaTime = step;
            // Unity caps deltaTime at Time.maximumDeltaTime, but here the whole step is used, so
            // RunFrame(1f) at timeScale 1 moves Time.time forward by a full second.
            Time.deltaTime = step * Time.timeScale;
            Time.time += Time.deltaTime;
            Time.unscaledTime += step;
            Time.realtimeSinceStartup += step;
            Down.Clear();
            foreach (var k in _pendingDown) { Down.Add(k); Held.Add(k); }
            foreach (var k in _pendingUp) Held.Remove(k);
            _pendingDown.Clear(); _pendingUp.Clear();
            FrameStarted?.Invoke();

            // Unlike Unity's player loop, this frame never sends FixedUpdate; only Start, Update
            // and LateUpdate are called on behaviours.
            foreach (var b in Live().Where(b => !b._started)) { b._started = true; Send(b, "Start"); }
            foreach (var b in Live()) Send(b, "Update");
            RunInvokes();
            RunCoroutines(endOfFrame: false);
            foreach (var b in Live()) Send(b, "LateUpdate");
            RunCoroutines(endOfFrame: true);
            RunDestroys();
        }

        /// <summary>Runs frames until <paramref name="seconds"/> of game time have passed.</summary>
        public static void RunSeconds(float seconds, float step = 0.1f)
        {
            for (float t = 0; t < seconds - 1e-4f; t += step) RunFrame(step);
        }

        /// <summary>Presses a key: held from the next frame on, and "down" on that frame only.</summary>
        public static void PressKey(KeyCode key) => _pendingDown.Add(key);
        public static void ReleaseKey(KeyCode key) => _pendingUp.Add(key);

        private static IEnumerable<MonoBehaviour> Live() =>
            _components.OfType<MonoBehaviour>().ToArray().Where(b => b.isActiveAndEnabled && b._awoken);

        internal static void Register(GameObject go) => _gameObjects.Add(go);
        internal static void Register(Component c) => _components.Add(c);
        internal static void Unregister(GameObject go) => _gameObjects.Remove(go);
        internal static void Unregister(Component c)
        {
            _components.Remove(c);
            if (c is MonoBehaviour mb) { StopAllCoroutines(mb); CancelInvoke(mb, null); }
        }
        internal static void RegisterAsset(Object asset)
        {
            if (_assets.Count > 256 && _assets.Count % 256 == 0) _assets.RemoveAll(w => !w.TryGetTarget(out var o) || o._destroyed);
            _assets.Add(new WeakReference<Object>(asset));
        }
        internal static IEnumerable<GameObject> AllGameObjects() => _gameObjects.ToArray();

        internal static T[] FindAll<T>(bool includeInactive) where T : Object
        {
            if (typeof(GameObject).IsAssignableFrom(typeof(T)))
                return _gameObjects.Where(g => includeInactive || g.activeInHierarchy).Cast<T>().ToArray();
            if (typeof(T) != typeof(Object) && !typeof(Component).IsAssignableFrom(typeof(T)))
                return _assets.Select(w => w.TryGetTarget(out var o) ? o : null).Where(o => o is T && !o._destroyed).Cast<T>().ToArray();
            return _gameObjects.Where(g => includeInactive || g.activeInHierarchy)
                .SelectMany(g => g._components).Where(c => !c._destroyed && c is T
                    && (includeInactive || !(c is Behaviour b) || b.enabled)).Cast<T>().ToArray();
        }

        internal static IEnumerable<GameObject> Descendants(GameObject root, bool includeInactive)
        {
            if (!includeInactive && !root.activeInHierarchy) yield break;
            yield return root;
            foreach (var child in root.transform._children.ToArray())
                foreach (var g in Descendants(child.gameObject, includeInactive)) yield return g;
        }

        /// <summary>Calls a message method (Awake, Update, OnDestroy...) declared on the object's type, if any.</summary>
        internal static void Send(Component target, string method, object arg = null)
        {
            var m = FindMethod(target.GetType(), method);
            if (m == null) return;
            try
            {
                var ps = m.GetParameters();
                var result = m.Invoke(target, ps.Length == 0 ? null : new[] { arg });
                // Any message method that returns an IEnumerator is started as a coroutine here.
                // Unity does this only for some messages, such as Start, and reports an error for
                // a coroutine Update.
                if (result is IEnumerator e && target is MonoBehaviour mb) StartCoroutine(mb, e);
            }
            catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
        }

        private static MethodInfo FindMethod(Type type, string name)
        {
            if (_methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Component); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1 && !x.IsAbstract);
                if (m != null) break;
            }
            return _methods[(type, name)] = m;
        }

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var co = new Coroutine { Owner = owner, Root = routine };
            co.Stack.Push(routine);
            Step(co);
            if (!co.Done) _coroutines.Add(co);
            return co;
        }
        internal static void StopCoroutine(Coroutine co) { if (co == null) return; co.Done = true; _coroutines.Remove(co); }
        internal static void StopCoroutine(MonoBehaviour owner, IEnumerator routine) =>
            _coroutines.Where(c => c.Owner == (object)owner && c.Root == routine).ToList().ForEach(StopCoroutine);
        internal static void StopAllCoroutines(MonoBehaviour owner) =>
            _coroutines.Where(c => ReferenceEquals(c.Owner, owner)).ToList().ForEach(StopCoroutine);

        private static void RunCoroutines(bool endOfFrame)
        {
            foreach (var co in _coroutines.ToArray())
            {
                if (co.Done) continue;
                if (!co.Owner || !co.Owner.gameObject.activeInHierarchy) { StopCoroutine(co); continue; }
                if ((co.Waiting is WaitForEndOfFrame) != endOfFrame) continue;
                if (!endOfFrame && co.StepFrame == Time.frameCount) continue;
                if (!Ready(co)) continue;
                Step(co);
                if (co.Done) _coroutines.Remove(co);
            }
        }

        private static bool Ready(Coroutine co) => co.Waiting switch
        {
            null => true,
            WaitForSeconds _ => Time.time >= co.WaitUntilTime - 1e-5f,
            Coroutine other => other.Done,
            IEnumerator nested => false,
            _ => true,
        };

        private static void Step(Coroutine co)
        {
            co.StepFrame = Time.frameCount;
            while (co.Stack.Count > 0)
            {
                var top = co.Stack.Peek();
                bool more;
                try { more = top.MoveNext(); }
                catch (Exception ex) { Debug.LogException(ex); co.Done = true; return; }
                if (co.Done) return;
                if (!more) { co.Stack.Pop(); co.Waiting = null; continue; }
                var y = top.Current;
                co.Waiting = y;
                if (y is WaitForSeconds w) co.WaitUntilTime = Time.time + w.Seconds;
                else if (y is IEnumerator nested) { co.Stack.Push(nested); co.Waiting = null; continue; }
                return;
            }
            co.Done = true;
        }

        internal static void Invoke(MonoBehaviour owner, string method, float delay, float repeat) =>
            _invokes.Add(new InvokeTimer { Owner = owner, Method = method, At = Time.time + delay, Repeat = repeat });
        internal static void CancelInvoke(MonoBehaviour owner, string method) =>
            _invokes.RemoveAll(i => ReferenceEquals(i.Owner, owner) && (method == null || i.Method == method));
        internal static bool IsInvoking(MonoBehaviour owner, string method) =>
            _invokes.Any(i => ReferenceEquals(i.Owner, owner) && i.Method == method);

        private static void RunInvokes()
        {
            foreach (var inv in _invokes.ToArray())
            {
                if (!inv.Owner) { _invokes.Remove(inv); continue; }
                if (Time.time < inv.At - 1e-5f || !inv.Owner.isActiveAndEnabled) continue;
                if (inv.Repeat > 0) inv.At += inv.Repeat; else _invokes.Remove(inv);
                var m = inv.Owner.GetType().GetMethod(inv.Method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                try { m?.Invoke(inv.Owner, null); }
                catch (TargetInvocationException ex) { Debug.LogException(ex.InnerException ?? ex); }
            }
        }

        internal static void QueueDestroy(Object obj, float at) => _destroyQueue.Add((obj, at));

        private static void RunDestroys()
        {
            foreach (var d in _destroyQueue.ToArray())
            {
                if (Time.time < d.at - 1e-5f) continue;
                _destroyQueue.Remove(d);
                d.obj.DestroyNow();
            }
        }

        /// <summary>Copies a GameObject hierarchy the way Instantiate does: serialized fields are copied,
        /// references into the copied hierarchy point at the copies, then Awake runs on the active clone.</summary>
        internal static GameObject Clone(GameObject original, Transform parent, Vector3? position, Quaternion? rotation)
        {
            var map = new Dictionary<Object, Object>();
            var clone = CloneTree(original, map, parent);
            foreach (var pair in map)
                if (pair.Value is Component c) CopyFields(pair.Key, c, map);
            if (position.HasValue) clone.transform.position = position.Value;
            if (rotation.HasValue) clone.transform.rotation = rotation.Value;
            foreach (var b in clone.CollectBehaviours().ToArray())
                if (b.gameObject.activeInHierarchy) b.Activate();
            return clone;
        }

        private static GameObject CloneTree(GameObject original, Dictionary<Object, Object> map, Transform parent)
        {
            var copy = new GameObject(map.Count == 0 ? original.name + "(Clone)" : original.name);
            copy.SetActiveSilently(original.activeSelf);
            copy.layer = original.layer; copy.tag = original.tag;
            map[original] = copy;
            var ot = original.transform;
            if (ot.GetType() != typeof(Transform)) copy.AttachComponent((Transform)Activator.CreateInstance(ot.GetType(), true));
            map[ot] = copy.transform;
            copy.transform.SetParent(parent, false);
            foreach (var c in original._components.Skip(1))
            {
                var nc = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.AttachComponent(nc);
                Register(nc);
                if (nc is Behaviour nb && c is Behaviour ob) nb.SetEnabledSilently(ob.enabled);
                map[c] = nc;
            }
            foreach (var child in ot._children.ToArray()) CloneTree(child.gameObject, map, copy.transform);
            return copy;
        }

        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (var t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsInitOnly || f.IsNotSerialized || (!f.IsPublic && f.GetCustomAttribute<SerializeField>() == null)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map, 0));
                }
        }

        /// <summary>A [Serializable] class or struct of the game or its mods (not an enum, a delegate or a .NET
        /// library type), which Unity serializes by value.</summary>
        internal static bool IsSerializedByValue(Type t) =>
            (t.Attributes & TypeAttributes.Serializable) != 0 && !t.IsEnum && !typeof(Delegate).IsAssignableFrom(t)
            && !typeof(Object).IsAssignableFrom(t) && !(t.Namespace ?? "").StartsWith("System");

        /// <summary>A serialized value as the clone gets it: references into the copied hierarchy point at the
        /// copies; arrays, lists and [Serializable] classes and structs are copied (runtime UnityEvent
        /// listeners are not, as in Unity); any other object is shared.</summary>
        private static object Remap(object value, Dictionary<Object, Object> map, int depth)
        {
            if (value is Object o) return map.TryGetValue(o, out var m) ? m : o;
            if (value == null || value is string || depth > 10) return value;
            if (value is Array arr)
            {
                var copy = (Array)arr.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map, depth + 1), i);
                return copy;
            }
            var type = value.GetType();
            if (value is IList list && type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>))
            {
                var copy = (IList)Activator.CreateInstance(type);
                foreach (var item in list) copy.Add(Remap(item, map, depth + 1));
                return copy;
            }
            // Unity does not serialize a value of any other type, such as a Dictionary, so its
            // clone keeps what its own constructor set. Here the clone's field points at the
            // original's object instead.
            if (!IsSerializedByValue(type)) return value;
            // A boxed struct read by FieldInfo.GetValue is already a copy; a class gets a fresh instance.
            var target = type.IsValueType ? value : type.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null) != null
                ? Activator.CreateInstance(type, true) : System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(type);
            for (var t = type; t != null && t != typeof(object); t = t.BaseType)
                foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (!f.IsInitOnly && !f.IsNotSerialized && (f.IsPublic || f.GetCustomAttribute<SerializeField>() != null))
                        f.SetValue(target, Remap(f.GetValue(value), map, depth + 1));
            return target;
        }
    }
}
