// Stand-in for Unity's object model (UnityEngine.Object, GameObject, Component, MonoBehaviour,
// ScriptableObject, Resources): GameObject trees holding components, destroyed objects that compare
// equal to null, and Instantiate copying a whole tree. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;

namespace UnityEngine
{
    /// <summary>
    /// Keeps every live object in a set and makes destroyed objects compare equal to null through
    /// the overloaded operators. It builds GameObject trees whose first component is the Transform.
    /// Awake runs through Awaken when a behaviour first becomes active in the hierarchy, whether by
    /// AddComponent, SetActive, SetParent or Instantiate. The same step enlists behaviours that
    /// have a Start or Update for the frame loop.
    /// </summary>
    public class Object
    {
        // Every object not yet destroyed, for Resources.FindObjectsOfTypeAll.
        internal static readonly HashSet<Object> s_live = new HashSet<Object>();
        internal bool m_destroyed;
        private string m_name = "";

        public Object() { s_live.Add(this); }

        public virtual string name { get => m_name; set => m_name = value ?? ""; }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = (object)a == null || a.m_destroyed;
            bool bNull = (object)b == null || b.m_destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();
        public override string ToString() => name;

        public static T Instantiate<T>(T original) where T : Object => Instantiate(original, null);

        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            if (original is GameObject go) return (T)(Object)Copy(go, parent);
            if (original is Component component)
            {
                GameObject copy = Copy(component.gameObject, parent);
                return (T)(Object)copy.m_components[component.gameObject.m_components.IndexOf(component)];
            }
            Object clone = (Object)original.MemberwiseClone();
            s_live.Add(clone);
            clone.name = original.name + "(Clone)";
            return (T)clone;
        }

        // Copies the tree and points references inside the copy at the copy's own parts.
        private static GameObject Copy(GameObject original, Transform parent)
        {
            var map = new Dictionary<Object, Object>();
            GameObject root = CopyTree(original, map);
            root.name = original.name + "(Clone)";
            foreach (Object made in map.Values)
            {
                if (!(made is Component component)) continue;
                for (Type type = component.GetType(); type != typeof(Component) && type != null; type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value = field.GetValue(component);
                        if (value is Object o && map.TryGetValue(o, out Object mapped)) field.SetValue(component, mapped);
                        // Listeners added at run time stay with the original, as in Unity.
                        else if (value is UnityEventBase) field.SetValue(component, Activator.CreateInstance(value.GetType()));
                    }
                }
            }
            if (parent != null) root.transform.SetParent(parent, false);
            if (root.activeInHierarchy) root.Awaken();
            return root;
        }

        private static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map)
        {
            var go = new GameObject(original.name, false) { m_activeSelf = original.m_activeSelf };
            map[original] = go;
            foreach (Component component in original.m_components)
            {
                // MemberwiseClone copies every field, private and unserialized ones too, unlike
                // Unity's Instantiate, which copies only serialized fields and leaves the rest at
                // their defaults.
                var clone = (Component)component.MemberwiseClone();
                s_live.Add(clone);
                clone.m_gameObject = go;
                if (clone is MonoBehaviour behaviour) behaviour.Fresh();
                if (clone is Transform t) t.Fresh();
                go.m_components.Add(clone);
                map[component] = clone;
            }
            foreach (Transform child in original.transform.m_children)
            {
                GameObject copy = CopyTree(child.gameObject, map);
                copy.transform.m_parent = go.transform;
                go.transform.m_children.Add(copy.transform);
            }
            return go;
        }

        /// <summary>
        /// Destruction happens at once here, unlike Unity's Destroy, which waits until the end of
        /// the current frame.
        /// </summary>
        public static void Destroy(Object o) => DestroyImmediate(o);

        public static void DestroyImmediate(Object o)
        {
            if (o == null) return;
            if (o is GameObject go)
            {
                go.transform.SetParent(null);
                go.Dispose();
            }
            else if (o is Component component)
            {
                component.gameObject.m_components.Remove(component);
                component.Dispose();
            }
            else o.Dispose();
        }

        internal virtual void Dispose()
        {
            m_destroyed = true;
            s_live.Remove(this);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> m_components = new List<Component>();
        internal bool m_activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name, params Type[] components) : this(name, false)
        {
            Attach(Array.IndexOf(components, typeof(RectTransform)) >= 0 ? new RectTransform() : new Transform());
            foreach (Type type in components)
                if (!typeof(Transform).IsAssignableFrom(type)) AddComponent(type);
        }

        internal GameObject(string name, bool unused) { this.name = name; }

        public Transform transform => (Transform)m_components[0];
        public GameObject gameObject => this;
        public bool activeSelf => m_activeSelf;
        public bool activeInHierarchy => m_activeSelf && (transform.m_parent == null || transform.m_parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only Awake is ever called on activation here; Unity also calls OnEnable and OnDisable as
        /// an object's active state changes.
        /// </summary>
        public void SetActive(bool value)
        {
            if (m_activeSelf == value) return;
            m_activeSelf = value;
            if (activeInHierarchy) Awaken();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            Attach(component);
            if (activeInHierarchy && component is MonoBehaviour behaviour) behaviour.Awaken();
            return component;
        }

        private void Attach(Component component)
        {
            component.m_gameObject = this;
            m_components.Add(component);
        }

        // Awake for every behaviour of this tree that is active and hasn't had it yet.
        internal void Awaken()
        {
            foreach (Component c in m_components.ToList())
                if (c is MonoBehaviour b && !c.m_destroyed) b.Awaken();
            foreach (Transform child in transform.m_children.ToList())
                if (child.gameObject.m_activeSelf) child.gameObject.Awaken();
        }

        internal override void Dispose()
        {
            foreach (Transform child in transform.m_children.ToList()) child.gameObject.Dispose();
            foreach (Component c in m_components.ToList()) c.Dispose();
            base.Dispose();
        }

        public T GetComponent<T>() => (T)(object)m_components.FirstOrDefault(c => c is T && !c.m_destroyed);
        public T[] GetComponents<T>() => m_components.Where(c => !c.m_destroyed).OfType<T>().ToArray();

        public T GetComponentInChildren<T>(bool includeInactive = false) => GetComponentsInChildren<T>(includeInactive).FirstOrDefault();

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return found.ToArray();
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go.GetComponents<T>());
            foreach (Transform child in go.transform.m_children) Collect(child.gameObject, includeInactive, found);
        }

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; t != null; t = t.m_parent)
            {
                T found = t.gameObject.GetComponent<T>();
                if (found != null) return found;
            }
            return default;
        }
    }

    public class Component : Object
    {
        internal GameObject m_gameObject;

        public GameObject gameObject => m_gameObject;
        public Transform transform => m_gameObject.transform;
        public override string name { get => m_gameObject != null ? m_gameObject.name : base.name; set { if (m_gameObject != null) m_gameObject.name = value; else base.name = value; } }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponents<T>() => gameObject.GetComponents<T>();
        public T GetComponentInChildren<T>(bool includeInactive = false) => gameObject.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
        public bool isActiveAndEnabled => enabled && gameObject.activeInHierarchy;
    }

    public class MonoBehaviour : Behaviour
    {
        // Behaviours with an Update or Start of their own, which the frame loop runs.
        internal static readonly List<MonoBehaviour> s_running = new List<MonoBehaviour>();
        private static readonly Dictionary<string, MethodInfo> s_methods = new Dictionary<string, MethodInfo>();
        internal bool m_awoken, m_started;

        internal void Fresh() { m_awoken = false; m_started = false; }

        internal void Awaken()
        {
            if (m_awoken) return;
            m_awoken = true;
            if (Method("Update") != null || Method("Start") != null) s_running.Add(this);
            Call("Awake");
        }

        internal void Call(string method) => Method(method)?.Invoke(this, null);

        private MethodInfo Method(string method)
        {
            string key = GetType().FullName + "." + method;
            if (!s_methods.TryGetValue(key, out MethodInfo info))
            {
                for (Type type = GetType(); info == null && type != typeof(MonoBehaviour); type = type.BaseType)
                    info = type.GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                s_methods[key] = info;
            }
            return info;
        }

        internal override void Dispose()
        {
            if (m_destroyed) return;
            base.Dispose();
            s_running.Remove(this);
            if (m_awoken) Call("OnDestroy");
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable runs on the new instance, unlike Unity's CreateInstance.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public static class Resources
    {
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.s_live.OfType<T>().ToArray();
    }

    public class Sprite : Object { }
    public class Material : Object { }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Camera : Behaviour
    {
        /// <summary>
        /// Returns the point unchanged, unlike Unity, which projects it through the camera onto the
        /// screen.
        /// </summary>
        public Vector3 WorldToScreenPoint(Vector3 position) => position;
    }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode = RenderMode.ScreenSpaceOverlay;
        public Camera worldCamera;

        public Canvas rootCanvas
        {
            get
            {
                Canvas root = this;
                for (Transform t = transform.parent; t != null; t = t.parent)
                    root = t.GetComponent<Canvas>() ?? root;
                return root;
            }
        }
    }
}
