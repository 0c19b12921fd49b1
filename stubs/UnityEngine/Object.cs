// Stand-in for the Unity engine (UnityEngine.dll): objects, game objects, components, transforms and
// the frame loop, only as far as OblaRix, the other stand-ins and the example call them. It renders
// nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        static readonly List<Object> live = new List<Object>();
        static int nextId;
        int id;
        bool destroyed;

        public Object() { Register(); }

        public virtual string name { get; set; }

        public int GetInstanceID() => id;

        void Register() { id = ++nextId; live.Add(this); }

        /// <summary>
        /// As in the engine, a destroyed object compares equal to null.
        /// </summary>
        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object value && this == value;
        public override int GetHashCode() => id;
        static bool IsNull(Object value) => ReferenceEquals(value, null) || value.destroyed;

        /// <summary>
        /// Destroys at once rather than at the end of the frame. A GameObject takes its components
        /// and children with it.
        /// </summary>
        public static void Destroy(Object value)
        {
            // A Transform is skipped silently; the engine also refuses to destroy one, but it logs
            // an error.
            if (IsNull(value) || value is Transform) return;
            if (value is GameObject gameObject)
            {
                foreach (var child in gameObject.transform.children.ToArray()) Destroy(child.gameObject);
                gameObject.transform.SetParent(null, false);
                foreach (var component in gameObject.components) Forget(component);
                gameObject.components.Clear();
            }
            else if (value is Component component) component.gameObject.components.Remove(component);
            // No OnDestroy message is sent to the destroyed components, unlike in the engine.
            Forget(value);
        }

        static void Forget(Object value) { value.destroyed = true; live.Remove(value); }

        /// <summary>
        /// There are no scenes to unload, so every object already survives.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        public static T[] FindObjectsOfType<T>(bool includeInactive) where T : Object =>
            live.OfType<T>().Where(value => includeInactive || !(value is Component component) || component.gameObject.activeInHierarchy).ToArray();

        /// <summary>
        /// Copies the GameObject with its children and components. Fields of the copied components
        /// that point into the original tree point at the copies.
        /// </summary>
        public static GameObject Instantiate(GameObject original)
        {
            // No Awake runs on the copied components, while the engine runs it for those on active
            // objects.
            var copies = new Dictionary<Object, Object>();
            // The copy keeps the original's name, where the engine adds (Clone) to it.
            var copy = Copy(original.transform, null, copies).gameObject;
            foreach (var value in copies.Values)
                if (value is Component component && !(component is Transform)) Remap(component, copies);
            return copy;
        }

        static Transform Copy(Transform source, Transform parent, Dictionary<Object, Object> copies)
        {
            var gameObject = new GameObject(source.name);
            gameObject.SetActive(source.gameObject.activeSelf);
            copies[source.gameObject] = gameObject;
            copies[source] = gameObject.transform;
            gameObject.transform.SetParent(parent, false);
            gameObject.transform.localPosition = source.localPosition;
            gameObject.transform.localRotation = source.localRotation;
            gameObject.transform.localScale = source.localScale;
            foreach (var component in source.gameObject.components)
            {
                if (component is Transform) continue;
                // Every field, private or not serialized, is copied as it is, while the engine
                // copies only serialized fields and leaves the others at their initial values.
                var clone = (Component)component.MemberwiseClone();
                clone.Register();
                gameObject.components.Add(clone);
                copies[component] = clone;
            }
            foreach (var child in source.children) Copy(child, gameObject.transform, copies);
            return gameObject.transform;
        }

        static void Remap(Component component, Dictionary<Object, Object> copies)
        {
            for (var type = component.GetType(); type != typeof(Object); type = type.BaseType)
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(component);
                    // Lists of objects are not remapped, though the engine remaps the references
                    // in serialized lists too.
                    if (value is Object single && copies.TryGetValue(single, out var copy)) field.SetValue(component, copy);
                    else if (value is Object[] array)
                    {
                        array = (Object[])array.Clone();
                        for (int i = 0; i < array.Length; i++)
                            if (!ReferenceEquals(array[i], null) && copies.TryGetValue(array[i], out copy)) array[i] = copy;
                        field.SetValue(component, array);
                    }
                }
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        bool active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            components.Add(transform);
        }

        public Transform transform { get; }
        public bool activeSelf => active;
        public bool activeInHierarchy => active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>
        /// Runs the new component's Awake at once, as the engine does.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            // Awake runs even on an inactive GameObject here, where the engine waits until the
            // object becomes active.
            component.Send("Awake");
            return component;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(transform, includeInactive, found);
            return found.ToArray();
        }

        static void Collect<T>(Transform node, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !node.gameObject.activeSelf) return;
            found.AddRange(node.gameObject.components.OfType<T>());
            foreach (var child in node.children) Collect(child, includeInactive, found);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);

        /// <summary>
        /// Calls the engine message through reflection, so Harmony patches on it take effect. An
        /// exception is logged and does not reach the caller.
        /// </summary>
        internal void Send(string message)
        {
            for (var type = GetType(); type != null; type = type.BaseType)
            {
                var method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method == null) continue;
                try { method.Invoke(this, null); }
                catch (TargetInvocationException error) { Debug.LogError(error.InnerException); }
                return;
            }
        }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    public sealed class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }
        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parent == null ? local : parent.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parent == null ? localPosition : parent.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parent == null ? value : parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }

        public Quaternion rotation
        {
            get => parent == null ? localRotation : parent.rotation * localRotation;
            set => localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value;
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            var position = this.position;
            var rotation = this.rotation;
            if (!ReferenceEquals(this.parent, null)) this.parent.children.Remove(this);
            this.parent = parent;
            if (!ReferenceEquals(parent, null)) parent.children.Add(this);
            // Only position and rotation are kept, while the engine also adjusts the local scale
            // so that the world scale stays the same.
            if (worldPositionStays) SetPositionAndRotation(position, rotation);
        }
    }

    public static class Time
    {
        public static float unscaledTime { get; private set; }

        /// <summary>
        /// The host's frame: moves unscaled time on, then calls LateUpdate on each enabled
        /// MonoBehaviour of an active GameObject.
        /// </summary>
        public static void RunFrame(float unscaledDeltaTime)
        {
            unscaledTime += unscaledDeltaTime;
            // Only LateUpdate is sent, and the engine's Start and Update are never called here.
            foreach (var behaviour in Object.FindObjectsOfType<MonoBehaviour>(false))
                if (behaviour != null && behaviour.enabled) behaviour.Send("LateUpdate");
        }
    }

    public static class Debug
    {
        public static void LogError(object message) { Console.WriteLine("[Error  : Unity Log] " + message); }
    }
}
