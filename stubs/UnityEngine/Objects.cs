// Stand-in for the Unity engine's object model (UnityEngine): objects that compare == null once
// destroyed, game objects with components and a transform hierarchy, and the frame loop that
// calls Awake / Update / OnDestroy by name as Unity does, on simulated time.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.Injection;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }

    public class Object : Il2CppSystem.Object
    {
        private static int _nextId = 1;
        private readonly int _id = _nextId++;
        private string _name = string.Empty;
        internal bool Destroyed;

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() => _id;

        private static bool IsNull(Object o) => o is null || o.Destroyed;
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => _id;
        public override string ToString() => name;

        public static void Destroy(Object obj) => Engine.Destroy(obj);
        /// <summary>
        /// A component passed here is ignored, unlike Unity, which keeps the component's game
        /// object and its hierarchy.
        /// </summary>
        public static void DontDestroyOnLoad(Object obj) { if (obj is GameObject go) go.KeepOnLoad = true; }

        public static T FindObjectOfType<T>() where T : Object =>
            Engine.Scene.SelectMany(g => g.Components).OfType<T>().FirstOrDefault(c => c != null);

        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = original.Clone(null);
            copy.transform.position = position;
            copy.transform.rotation = rotation;
            return copy;
        }
    }

    public class ScriptableObject : Object { }

    public class GameObject : Object
    {
        internal readonly List<Component> Components = new();
        internal bool KeepOnLoad;
        public int layer { get; set; }
        public Transform transform { get; }

        public GameObject() : this("GameObject") { }
        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            if (inScene) Engine.Scene.Add(this);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            bool injected = type.Assembly != typeof(GameObject).Assembly && typeof(MonoBehaviour).IsAssignableFrom(type);
            if (injected && !ClassInjector.IsTypeRegisteredInIl2Cpp(type))
                throw new InvalidOperationException($"AddComponent: {type.FullName} is not registered in IL2CPP (ClassInjector.RegisterTypeInIl2Cpp).");
            var ctor = type.GetConstructor(new[] { typeof(IntPtr) });
            var component = (Component)(ctor != null ? ctor.Invoke(new object[] { IntPtr.Zero }) : Activator.CreateInstance(type, true));
            component.gameObject = this;
            Components.Add(component);
            if (Engine.Scene.Contains(this)) Engine.Call(component, "Awake");
            return component;
        }

        public T GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault(c => !((Component)(object)c).Destroyed);
        public T GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>(true).FirstOrDefault();
        /// <summary>
        /// includeInactive has no effect, since objects in this stub have no active state.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class =>
            transform.SelfAndDescendants().SelectMany(t => t.gameObject.Components).OfType<T>()
                .Where(c => !((Component)(object)c).Destroyed).ToArray();

        internal GameObject Clone(Transform parent)
        {
            // Every object cloned from this method, children included, gets "(Clone)" added to its
            // name; Unity adds it only to the root of an instantiated hierarchy.
            var copy = new GameObject(name + "(Clone)", true) { layer = layer };
            copy.transform.localScale = transform.localScale;
            copy.transform.SetParent(parent);
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            foreach (var c in Components.Where(c => c is not Transform && !c.Destroyed))
            {
                var cloned = c.CloneFor(copy);
                copy.Components.Add(cloned);
                Engine.Call(cloned, "Awake");
            }
            foreach (var child in transform.Children.ToList()) child.gameObject.Clone(copy.transform);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }
        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() where T : class => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) where T : class => gameObject.GetComponentsInChildren<T>(includeInactive);

        internal Component CloneFor(GameObject owner)
        {
            var copy = (Component)MemberwiseClone();
            copy.gameObject = owner;
            return copy;
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        public MonoBehaviour() { }
        public MonoBehaviour(IntPtr pointer) { }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new();
        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.TransformPoint(localPosition);
            set => localPosition = parent == null ? value : parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public Vector3 lossyScale => parent == null ? localScale : Vector3.Scale(parent.lossyScale, localScale);
        public Vector3 right => rotation * Vector3.right;

        public Vector3 TransformPoint(Vector3 p) => position + rotation * Vector3.Scale(lossyScale, p);

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            Vector3 local = Quaternion.Inverse(rotation) * (p - position);
            Vector3 s = lossyScale;
            return new Vector3(local.x / s.x, local.y / s.y, local.z / s.z);
        }

        /// <summary>
        /// The local position, rotation and scale are kept, so the world position moves with the
        /// new parent. In Unity, SetParent with one argument keeps the world position instead.
        /// Clone relies on this by setting localPosition after parenting.
        /// </summary>
        public void SetParent(Transform newParent)
        {
            parent?.Children.Remove(this);
            parent = newParent;
            newParent?.Children.Add(this);
        }

        internal IEnumerable<Transform> SelfAndDescendants() =>
            new[] { this }.Concat(Children.SelectMany(c => c.SelfAndDescendants()));
    }

    /// <summary>
    /// The engine's side of the stand-in: the scene's game objects and the frame loop. The host
    /// (MelonLoader's stand-in) drives it; Update and OnDestroy are called by name, as in Unity.
    /// </summary>
    public static class Engine
    {
        internal static readonly List<GameObject> Scene = new();
        private static readonly List<Object> PendingDestroy = new();
        private static readonly Dictionary<(Type, string), MethodInfo> Methods = new();

        /// <summary>Advances simulated time by one frame, updates every live behaviour, then destroys what was destroyed.</summary>
        public static void Frame(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            Time.unscaledTime += deltaTime;
            foreach (var component in Scene.ToList().SelectMany(g => g.Components.ToList()))
            {
                if (component.Destroyed || (component is Behaviour b && !b.enabled)) continue;
                // Each frame calls only Update; Start, LateUpdate and FixedUpdate, which Unity
                // also calls by name, never run in this stub.
                Call(component, "Update");
            }
            FlushDestroyed();
        }

        /// <summary>Unloads the scene: destroys every object not kept with DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (var go in Scene.Where(g => !g.KeepOnLoad && g.transform.parent == null).ToList()) Destroy(go);
            FlushDestroyed();
        }

        internal static void Destroy(Object obj)
        {
            if (obj is not null && !obj.Destroyed && !PendingDestroy.Contains(obj)) PendingDestroy.Add(obj);
        }

        private static void FlushDestroyed()
        {
            while (PendingDestroy.Count > 0)
            {
                var obj = PendingDestroy[0];
                PendingDestroy.RemoveAt(0);
                if (obj.Destroyed) continue;
                if (obj is GameObject go)
                {
                    foreach (var t in go.transform.SelfAndDescendants().Reverse().ToList())
                    {
                        foreach (var c in t.gameObject.Components.ToList()) Kill(c);
                        t.gameObject.Destroyed = true;
                        Scene.Remove(t.gameObject);
                    }
                    go.transform.SetParent(null);
                }
                else if (obj is Component c) Kill(c);
                else obj.Destroyed = true;
            }
        }

        private static void Kill(Component c)
        {
            if (c.Destroyed) return;
            Call(c, "OnDestroy");
            c.Destroyed = true;
            c.gameObject.Components.Remove(c);
        }

        internal static void Call(Component component, string method)
        {
            var type = component.GetType();
            if (!Methods.TryGetValue((type, method), out var info))
            {
                for (var t = type; t != null && info == null; t = t.BaseType)
                    info = t.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Methods[(type, method)] = info;
            }
            try { info?.Invoke(component, null); }
            catch (TargetInvocationException e) { Console.WriteLine($"[Engine] {type.Name}.{method} threw: {e.InnerException}"); }
        }
    }
}
