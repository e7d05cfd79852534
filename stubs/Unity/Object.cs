// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component, Transform,
// Behaviour, MonoBehaviour): a plain managed hierarchy that runs the message methods the way the
// engine does, so the plugin's code can run outside the game. Not the real engine.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum FindObjectsInactive { Exclude, Include }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    [AttributeUsage(AttributeTargets.Field)] public partial class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public partial class RequireComponent : Attribute
    {
        public Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }

    public partial class Object
    {
        private static int _nextId;
        internal bool _destroyed;
        private readonly int _id = ++_nextId;
        private string _name = "";

        /// <summary>Assets (objects that are neither GameObjects nor components) are tracked so the
        /// FindObjectsOfType family finds them, as Unity finds loaded assets.</summary>
        public Object() { if (!(this is GameObject) && !(this is Component)) StandInEngine.RegisterAsset(this); }

        public virtual string name { get => _name; set => _name = value ?? ""; }
        public int GetInstanceID() => _id;
        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a._destroyed, bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !(o is null) && !o._destroyed;
        public override bool Equals(object other) => other is Object o ? this == o : other is null && !this;
        public override int GetHashCode() => _id;

        /// <summary>Deferred to the end of the current frame, or after <paramref name="t"/> seconds.</summary>
        public static void Destroy(Object obj, float t = 0f)
        {
            if (!obj) return;
            StandInEngine.QueueDestroy(obj, Time.time + t);
        }
        public static void DestroyImmediate(Object obj, bool allowDestroyingAssets = false)
        {
            if (!obj) return;
            obj.DestroyNow();
        }
        /// <summary>
        /// DontDestroyOnLoad does nothing in this stub, unlike Unity, where the target is kept
        /// alive when a new scene is loaded.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        internal virtual void DestroyNow() { _destroyed = true; }

        public static T Instantiate<T>(T original) where T : Object => (T)Instantiate((Object)original, null, false);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Instantiate(original, parent, false);
        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object => (T)Instantiate((Object)original, parent, worldPositionStays);
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            var clone = Instantiate<T>(original, position, rotation, null);
            return clone;
        }
        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation, Transform parent) where T : Object
        {
            var go = original is Component c ? c.gameObject : original as GameObject;
            if (go == null) return (T)Instantiate((Object)original, parent, false);
            var clone = StandInEngine.Clone(go, parent, position, rotation);
            return original is Component oc ? (T)(Object)clone.GetComponent(oc.GetType()) : (T)(Object)clone;
        }
        public static Object Instantiate(Object original, Transform parent, bool worldPositionStays)
        {
            var src = original is Component c ? c.gameObject : original as GameObject;
            if (src != null)
            {
                var clone = worldPositionStays ? StandInEngine.Clone(src, parent, src.transform.position, src.transform.rotation) : StandInEngine.Clone(src, parent, null, null);
                return original is Component oc ? clone.GetComponent(oc.GetType()) : clone;
            }
            // A non-GameObject original is copied with MemberwiseClone in this stub, so its
            // reference-type fields are shared with the original and its name stays the same.
            // Unity instead copies the serialized data and adds "(Clone)" to the name.
            var copy = (Object)original.MemberwiseClone();
            typeof(Object).GetField("_id", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(copy, ++_nextId);
            StandInEngine.RegisterAsset(copy);
            return copy;
        }

        public static T FindObjectOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault();
        public static T FindFirstObjectByType<T>() where T : Object => FindObjectOfType<T>();
        public static T[] FindObjectsOfType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.None);
        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object => StandInEngine.FindAll<T>(includeInactive);
        /// <summary>
        /// The sort mode is ignored in this stub, so InstanceID gives no ordering. Unity sorts the
        /// results by instance ID when that mode is asked for.
        /// </summary>
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object => StandInEngine.FindAll<T>(false);
        public static T[] FindObjectsByType<T>(FindObjectsInactive inactive, FindObjectsSortMode sortMode) where T : Object => StandInEngine.FindAll<T>(inactive == FindObjectsInactive.Include);
    }

    public partial class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true);
    }

    public sealed partial class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;
        public int layer;
        public string tag = "Untagged";

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, Array.Empty<Type>()) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components.Any(t => typeof(RectTransform).IsAssignableFrom(t));
            AttachComponent(rect ? new RectTransform() : new Transform());
            StandInEngine.Register(this);
            foreach (var t in components)
                if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform => (Transform)_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => _activeSelf;
        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public bool CompareTag(string t) => tag == t;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            var before = CollectBehaviours().Where(b => b.isActiveAndEnabled).ToList();
            _activeSelf = value;
            var after = CollectBehaviours().Where(b => b.isActiveAndEnabled).ToList();
            foreach (var b in before.Except(after)) StandInEngine.Send(b, "OnDisable");
            foreach (var b in after.Except(before)) b.Activate();
        }

        internal void SetActiveSilently(bool value) => _activeSelf = value;

        internal IEnumerable<Behaviour> CollectBehaviours()
        {
            foreach (var c in _components.ToArray())
                if (c is Behaviour b) yield return b;
            foreach (var child in transform._children.ToArray())
                foreach (var b in child.gameObject.CollectBehaviours()) yield return b;
        }

        internal void AttachComponent(Component c)
        {
            c._gameObject = this;
            c.name = name;
            if (c is Transform && _components.Count > 0)
            {
                var old = (Transform)_components[0];
                ((Transform)c).CopyFrom(old);
                _components[0] = c;
            }
            else _components.Add(c);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            if (typeof(Transform).IsAssignableFrom(type))
            {
                if (type.IsInstanceOfType(transform)) return transform;
                var t = (Transform)Activator.CreateInstance(type, true);
                AttachComponent(t);
                return t;
            }
            foreach (RequireComponent r in type.GetCustomAttributes(typeof(RequireComponent), true))
                if (GetComponent(r.m_Type0) == null) AddComponent(r.m_Type0);
            var c = (Component)Activator.CreateInstance(type, true);
            AttachComponent(c);
            StandInEngine.Register(c);
            if (c is Behaviour b && activeInHierarchy) b.Activate();
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type) => _components.FirstOrDefault(c => !c._destroyed && type.IsInstanceOfType(c));
        public Component GetComponent(string type) => _components.FirstOrDefault(c => !c._destroyed && c.GetType().Name == type);
        public bool TryGetComponent<T>(out T component) { component = GetComponent<T>(); return component != null; }
        public T[] GetComponents<T>() => _components.Where(c => !c._destroyed && c is T).Cast<T>().ToArray();
        public void GetComponents<T>(List<T> results) { results.Clear(); results.AddRange(GetComponents<T>()); }
        public T GetComponentInChildren<T>(bool includeInactive = false) => (T)(object)GetComponentInChildren(typeof(T), includeInactive);
        public Component GetComponentInChildren(Type type, bool includeInactive = false) =>
            (Component)StandInEngine.Descendants(this, includeInactive).SelectMany(g => g._components).FirstOrDefault(c => !c._destroyed && type.IsInstanceOfType(c));
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) =>
            StandInEngine.Descendants(this, includeInactive).SelectMany(g => g._components).Where(c => !c._destroyed && c is T).Cast<T>().ToArray();
        public void GetComponentsInChildren<T>(List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>()); }
        public void GetComponentsInChildren<T>(bool includeInactive, List<T> results) { results.Clear(); results.AddRange(GetComponentsInChildren<T>(includeInactive)); }
        public T GetComponentInParent<T>(bool includeInactive = false) => (T)(object)GetComponentInParent(typeof(T), includeInactive);
        public Component GetComponentInParent(Type type, bool includeInactive = false)
        {
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy)
                {
                    var c = t.gameObject.GetComponent(type);
                    if (c != null) return c;
                }
            return null;
        }
        public T[] GetComponentsInParent<T>(bool includeInactive = false)
        {
            var list = new List<T>();
            for (var t = transform; t != null; t = t.parent)
                if (includeInactive || t.gameObject.activeInHierarchy) list.AddRange(t.gameObject.GetComponents<T>());
            return list.ToArray();
        }

        public void SendMessage(string methodName, object value = null)
        {
            foreach (var c in _components.ToArray()) StandInEngine.Send(c, methodName, value);
        }

        /// <summary>
        /// The stub only matches the whole name, so a path such as "Parent/Child" finds nothing.
        /// Unity's GameObject.Find also accepts a hierarchy path with '/' separators.
        /// </summary>
        public static GameObject Find(string name) => StandInEngine.AllGameObjects().FirstOrDefault(g => g.activeInHierarchy && g.name == name);
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString(), typeof(MeshFilter), typeof(MeshRenderer));
            // In this stub, Cylinder, Plane and Quad all get a BoxCollider. Unity gives a Cylinder
            // a CapsuleCollider and gives a Plane or Quad a MeshCollider.
            go.AddComponent(type == PrimitiveType.Sphere ? typeof(SphereCollider) : type == PrimitiveType.Capsule ? typeof(CapsuleCollider) : typeof(BoxCollider));
            return go;
        }

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            foreach (var child in transform._children.ToArray()) child.gameObject.DestroyNow();
            foreach (var c in _components.Skip(1).Reverse().ToArray()) c.DestroyNow();
            var t = transform;
            t.SetParent(null);
            t._destroyed = true;
            base.DestroyNow();
            StandInEngine.Unregister(this);
        }
    }

    public partial class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; else base.name = value; } }
        public string tag { get => _gameObject.tag; set => _gameObject.tag = value; }
        public bool CompareTag(string t) => _gameObject.CompareTag(t);

        public T GetComponent<T>() => _gameObject.GetComponent<T>();
        public Component GetComponent(Type type) => _gameObject.GetComponent(type);
        public bool TryGetComponent<T>(out T component) => _gameObject.TryGetComponent(out component);
        public T[] GetComponents<T>() => _gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => _gameObject.GetComponentsInChildren<T>(includeInactive);
        public void GetComponentsInChildren<T>(List<T> results) => _gameObject.GetComponentsInChildren(results);
        public T GetComponentInParent<T>(bool includeInactive = false) => _gameObject.GetComponentInParent<T>(includeInactive);
        public T[] GetComponentsInParent<T>(bool includeInactive = false) => _gameObject.GetComponentsInParent<T>(includeInactive);
        public void SendMessage(string methodName, object value = null) => _gameObject.SendMessage(methodName, value);

        internal override void DestroyNow()
        {
            if (_destroyed) return;
            if (this is Behaviour b && b._awoken)
            {
                if (b.isActiveAndEnabled) StandInEngine.Send(this, "OnDisable");
                StandInEngine.Send(this, "OnDestroy");
            }
            base.DestroyNow();
            _gameObject?._components.Remove(this);
            StandInEngine.Unregister(this);
        }
    }

    public partial class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool _awoken, _started;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                bool was = isActiveAndEnabled;
                _enabled = value;
                if (was && !isActiveAndEnabled) StandInEngine.Send(this, "OnDisable");
                else if (!was && isActiveAndEnabled) Activate();
            }
        }
        internal void SetEnabledSilently(bool value) => _enabled = value;
        public bool isActiveAndEnabled => !_destroyed && _enabled && gameObject != null && gameObject.activeInHierarchy;

        internal void Activate()
        {
            if (!_awoken)
            {
                _awoken = true;
                StandInEngine.Send(this, "Awake");
                if (_destroyed) return;
            }
            if (isActiveAndEnabled) StandInEngine.Send(this, "OnEnable");
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) => StandInEngine.StartCoroutine(this, routine);
        public Coroutine StartCoroutine(string methodName)
        {
            var m = GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return StartCoroutine((IEnumerator)m.Invoke(this, null));
        }
        public void StopCoroutine(Coroutine routine) => StandInEngine.StopCoroutine(routine);
        public void StopCoroutine(IEnumerator routine) => StandInEngine.StopCoroutine(this, routine);
        public void StopAllCoroutines() => StandInEngine.StopAllCoroutines(this);
        public void Invoke(string methodName, float time) => StandInEngine.Invoke(this, methodName, time, -1f);
        public void CancelInvoke() => StandInEngine.CancelInvoke(this, null);
        public void CancelInvoke(string methodName) => StandInEngine.CancelInvoke(this, methodName);
        public bool IsInvoking(string methodName) => StandInEngine.IsInvoking(this, methodName);
        public static void print(object message) => Debug.Log(message);
    }

    public partial class YieldInstruction { }
    public sealed partial class Coroutine : YieldInstruction
    {
        internal MonoBehaviour Owner;
        internal Stack<IEnumerator> Stack = new Stack<IEnumerator>();
        internal IEnumerator Root;
        internal bool Done;
        internal object Waiting;
        internal float WaitUntilTime;
        internal int StepFrame;
    }
    public sealed partial class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float seconds) { Seconds = seconds; } }
    public sealed partial class WaitForSecondsRealtime : CustomYieldInstruction
    {
        private readonly float _until;
        public WaitForSecondsRealtime(float time) { _until = Time.realtimeSinceStartup + time; }
        public override bool keepWaiting => Time.realtimeSinceStartup < _until;
    }
    public sealed partial class WaitForEndOfFrame : YieldInstruction { }
    public abstract partial class CustomYieldInstruction : IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public void Reset() { }
    }
    public sealed partial class WaitUntil : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitUntil(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => !_predicate();
    }
    public sealed partial class WaitWhile : CustomYieldInstruction
    {
        private readonly Func<bool> _predicate;
        public WaitWhile(Func<bool> predicate) { _predicate = predicate; }
        public override bool keepWaiting => _predicate();
    }
}
