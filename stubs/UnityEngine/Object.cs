// Stand-in of the engine's object model (UnityEngine): objects, game objects, components and
// transforms in a plain in-memory hierarchy. Awake runs when a component is added to an active
// object; everything else the engine would raise by itself (frames, Start, physics) is raised by
// the caller.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        internal bool _destroyed;

        public virtual string name { get; set; } = "";

        public int GetInstanceID() => _id;

        public override string ToString() => name;

        public override bool Equals(object? other) => other is Object o ? this == o : other == null && _destroyed;

        public override int GetHashCode() => _id;

        public static bool operator ==(Object? a, Object? b)
        {
            bool aNull = a is null || a._destroyed;
            bool bNull = b is null || b._destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object? a, Object? b) => !(a == b);

        public static implicit operator bool(Object? o) => o != null;

        /// <summary>
        /// Destruction takes effect at once here, and OnDestroy runs inside this call. Unity defers
        /// it to the end of the frame.
        /// </summary>
        public static void Destroy(Object? obj)
        {
            if (obj is null || obj._destroyed) return;
            switch (obj)
            {
                case GameObject go:
                    foreach (Transform child in go.transform.Children.ToArray()) Destroy(child.gameObject);
                    foreach (Component c in go.Components.ToArray()) Destroy(c);
                    go.transform.SetParent(null);
                    GameObject.All.Remove(go);
                    break;
                // A Transform is only marked destroyed here. Unity refuses to destroy a Transform
                // and logs an error.
                case Component c when c is not Transform:
                    c.gameObject.Components.Remove(c);
                    Engine.Woken.Remove(c);
                    Engine.Invoke(c, "OnDestroy");
                    break;
            }
            obj._destroyed = true;
        }

        /// <summary>
        /// This does nothing here. Unity moves the object into a scene that is kept across loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = (T)Engine.Clone(original, null);
            Transform? t = (clone as GameObject)?.transform ?? (clone as Component)?.transform;
            if (t != null)
            {
                t.position = position;
                t.rotation = rotation;
            }
            return clone;
        }

        public static T[] FindObjectsOfType<T>() where T : Object =>
            GameObject.All.Where(g => g.activeInHierarchy).SelectMany(g => g.Components.OfType<T>()).ToArray();
    }

    public class GameObject : Object
    {
        internal static readonly List<GameObject> All = new();
        internal readonly List<Component> Components = new();
        internal bool _active = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            transform.Attach(this);
            All.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (Type type in components) AddComponent(type);
        }

        public Transform transform { get; }
        public int layer { get; set; }
        public string tag { get; set; } = "Untagged";
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            bool wasActive = activeInHierarchy;
            _active = value;
            if (!wasActive && activeInHierarchy) Engine.WakeHierarchy(this);
        }

        public Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true)!;
            c.Attach(this);
            if (activeInHierarchy) Engine.Wake(c);
            return c;
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public T? GetComponent<T>() => Components.OfType<T>().FirstOrDefault();
        public Component? GetComponent(Type type) => Components.FirstOrDefault(type.IsInstanceOfType);
        public T[] GetComponents<T>() => Components.OfType<T>().ToArray();
        public T? GetComponentInChildren<T>() => transform.GetComponentInChildren<T>();
        public T? GetComponentInChildren<T>(bool includeInactive) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>() => transform.GetComponentsInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => transform.GetComponentsInChildren<T>(includeInactive);
        public T? GetComponentInParent<T>() => transform.GetComponentInParent<T>();
    }

    public class Component : Object
    {
        private GameObject? _gameObject;

        public GameObject gameObject => _gameObject!;
        /// <summary>A component's name is its game object's name.</summary>
        public override string name { get => _gameObject is not null ? _gameObject.name : base.name; set { if (_gameObject is not null) _gameObject.name = value; else base.name = value; } }
        public virtual Transform transform => _gameObject!.transform;

        internal virtual void Attach(GameObject go)
        {
            _gameObject = go;
            name = go.name;
            go.Components.Add(this);
        }

        public T? GetComponent<T>() => gameObject.GetComponent<T>();
        public T? GetComponentInChildren<T>() => GetComponentInChildren<T>(false);
        public T? GetComponentInChildren<T>(bool includeInactive) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        public T[] GetComponentsInChildren<T>() => GetComponentsInChildren<T>(false);

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, found, includeInactive);
            return found.ToArray();
        }

        private static void Collect<T>(Transform t, List<T> found, bool includeInactive)
        {
            if (!includeInactive && !t.gameObject.activeInHierarchy) return;
            found.AddRange(t.gameObject.Components.OfType<T>());
            foreach (Transform child in t.Children) Collect(child, found, includeInactive);
        }

        public T? GetComponentInParent<T>()
        {
            for (Transform? t = transform; t != null; t = t.parent)
            {
                T? c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }

    public class YieldInstruction { }

    public sealed class WaitForSecondsRealtime : YieldInstruction
    {
        public WaitForSecondsRealtime(float seconds) { }
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public class Transform : Component, IEnumerable
    {
        internal readonly List<Transform> Children = new();
        private Transform? _parent;

        public override Transform transform => this;

        internal override void Attach(GameObject go) => base.Attach(go);

        public Transform? parent
        {
            get => _parent;
            set => SetParent(value);
        }

        public Transform root => _parent == null ? this : _parent.root;
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        /// <summary>
        /// Only parent positions are summed, and parent rotation and scale are ignored. Unity
        /// applies both.
        /// </summary>
        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + localPosition;
            set => localPosition = _parent == null ? value : value - _parent.position;
        }

        /// <summary>
        /// The world rotation is the local rotation here. Unity composes it with every parent's
        /// rotation.
        /// </summary>
        public Quaternion rotation
        {
            get => localRotation;
            set => localRotation = value;
        }

        public Vector3 forward => rotation * Vector3.forward;

        public void SetParent(Transform? newParent) => SetParent(newParent, true);

        /// <summary>
        /// worldPositionStays is ignored: the local position is kept, so the world position moves.
        /// In Unity, true keeps the world position.
        /// </summary>
        public void SetParent(Transform? newParent, bool worldPositionStays)
        {
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
        }

        public Transform? Find(string path)
        {
            Transform? t = this;
            foreach (string part in path.Split('/'))
            {
                t = t.Children.FirstOrDefault(c => c.name == part);
                if (t == null) return null;
            }
            return t;
        }

        public IEnumerator GetEnumerator() => Children.ToList().GetEnumerator();
    }

    /// <summary>What the engine does by itself: waking components, and copying objects on Instantiate.</summary>
    public static class Engine
    {
        public static void Invoke(object target, string method)
        {
            for (Type? t = target.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                MethodInfo? m = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (m == null) continue;
                try
                {
                    m.Invoke(target, null);
                }
                catch (TargetInvocationException e) when (e.InnerException != null)
                {
                    System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                }
                return;
            }
        }

        internal static readonly HashSet<Component> Woken = new();

        /// <summary>
        /// Only Awake runs here. Unity also calls OnEnable on an enabled behaviour after Awake.
        /// </summary>
        internal static void Wake(Component c)
        {
            if (c is not MonoBehaviour || !Woken.Add(c)) return;
            Invoke(c, "Awake");
        }

        internal static void WakeHierarchy(GameObject go)
        {
            foreach (Component c in go.Components.ToArray()) Wake(c);
            foreach (Transform child in go.transform.Children.ToArray())
                if (child.gameObject.activeSelf) WakeHierarchy(child.gameObject);
        }

        internal static Object Clone(Object original, Transform? parent)
        {
            GameObject? source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                var copy = (Object)Activator.CreateInstance(original.GetType(), true)!;
                CopyFields(original, copy, new Dictionary<object, object>(new ByReference()));
                copy.name = original.name + "(Clone)";
                return copy;
            }

            var map = new Dictionary<object, object>(new ByReference());
            GameObject clone = CloneTree(source, map);
            clone.name = source.name + "(Clone)";
            foreach (KeyValuePair<object, object> pair in map.ToArray())
                if (pair.Key is Component from && pair.Key is not Transform) CopyFields(from, pair.Value, map);
            // Only local positions are carried over to cloned transforms, so rotation and scale
            // start at identity and one. Unity copies them as well.
            foreach (KeyValuePair<object, object> pair in map)
                if (pair.Key is Transform t) ((Transform)pair.Value).localPosition = t.localPosition;
            clone.transform.SetParent(parent);
            if (clone.activeInHierarchy) WakeHierarchy(clone);
            return original is Component c ? (Object)map[c] : clone;
        }

        private static GameObject CloneTree(GameObject source, Dictionary<object, object> map)
        {
            var go = new GameObject(source.name) { layer = source.layer, tag = source.tag };
            go._active = source.activeSelf;
            map[source] = go;
            map[source.transform] = go.transform;
            foreach (Component c in source.Components)
            {
                if (c is Transform) continue;
                var copy = (Component)Activator.CreateInstance(c.GetType(), true)!;
                copy.Attach(go);
                map[c] = copy;
            }
            foreach (Transform child in source.transform.Children)
                CloneTree(child.gameObject, map).transform.SetParent(go.transform);
            return go;
        }

        private static void CopyFields(object from, object to, Dictionary<object, object> map)
        {
            for (Type? t = from.GetType(); t != null && t != typeof(Object); t = t.BaseType)
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsNotSerialized && IsSerializable(f.FieldType))
                        f.SetValue(to, CopyValue(f.GetValue(from), map));
        }

        private static object? CopyValue(object? value, Dictionary<object, object> map)
        {
            switch (value)
            {
                case null:
                    return null;
                case Object o:
                    return map.TryGetValue(o, out object? mapped) ? mapped : o;
                case Array array:
                    var newArray = Array.CreateInstance(array.GetType().GetElementType()!, array.Length);
                    for (int i = 0; i < array.Length; i++) newArray.SetValue(CopyValue(array.GetValue(i), map), i);
                    return newArray;
                case IList list when value.GetType().IsGenericType:
                    var newList = (IList)Activator.CreateInstance(value.GetType())!;
                    foreach (object? item in list) newList.Add(CopyValue(item, map));
                    return newList;
                case string:
                    return value;
                default:
                    if (value.GetType().IsValueType) return value;
                    if (map.TryGetValue(value, out object? done)) return done;
                    object copy = Activator.CreateInstance(value.GetType(), true)!;
                    map[value] = copy;
                    CopyFields(value, copy, map);
                    return copy;
            }
        }

        // What the engine serializes: objects, plain values, strings, [Serializable] classes of
        // the game's, and arrays and lists of those.
        private static bool IsSerializable(Type t)
        {
            if (t.IsArray) return IsSerializable(t.GetElementType()!);
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>)) return IsSerializable(t.GetGenericArguments()[0]);
            return typeof(Object).IsAssignableFrom(t) || t.IsValueType || t == typeof(string)
                   || (t.IsClass && t.IsSerializable && t.Assembly != typeof(object).Assembly && !typeof(Delegate).IsAssignableFrom(t));
        }

        private sealed class ByReference : IEqualityComparer<object>
        {
            public new bool Equals(object? x, object? y) => ReferenceEquals(x, y);
            public int GetHashCode(object obj) => System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(obj);
        }
    }
}

namespace UnityEngine
{
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject => (T)CreateInstance(typeof(T));
        public static ScriptableObject CreateInstance(Type type) => (ScriptableObject)Activator.CreateInstance(type, true)!;
    }
}
