// Stand-in for the Unity engine's object model: Object (with Unity's null comparison for destroyed
// objects), GameObject, Component, Behaviour, MonoBehaviour, Transform and RectTransform. Objects
// live in Engine's scene; the hierarchy is used from the main thread only.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        /// <summary>
        /// The object is destroyed at the end of the current frame; a GameObject takes its components
        /// and children with it.
        /// </summary>
        public static void Destroy(Object obj)
        {
            Engine.Destroy(obj);
        }

        public static implicit operator bool(Object exists)
        {
            return !CompareBaseObjects(exists, null);
        }

        public static bool operator ==(Object x, Object y)
        {
            return CompareBaseObjects(x, y);
        }

        public static bool operator !=(Object x, Object y)
        {
            return !CompareBaseObjects(x, y);
        }

        public override bool Equals(object other)
        {
            var obj = other as Object;
            if ((object)obj == null && other != null)
                return false;
            return CompareBaseObjects(this, obj);
        }

        public override int GetHashCode()
        {
            return base.GetHashCode();
        }

        // A destroyed object equals null, as in Unity.
        static bool CompareBaseObjects(Object x, Object y)
        {
            bool xNull = (object)x == null;
            bool yNull = (object)y == null;
            if (xNull && yNull)
                return true;
            if (yNull)
                return x.destroyed;
            if (xNull)
                return y.destroyed;
            return ReferenceEquals(x, y);
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        Transform m_Transform;
        bool m_ActiveSelf = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name)
        {
            this.name = name;
            m_Transform = new Transform();
            m_Transform.m_GameObject = this;
            components.Add(m_Transform);
            Engine.objects.Add(this);
        }

        public Transform transform { get { return m_Transform; } }

        public bool activeSelf { get { return m_ActiveSelf; } }

        public bool activeInHierarchy
        {
            get
            {
                Transform parent = m_Transform.parent;
                return m_ActiveSelf && ((object)parent == null || parent.gameObject.activeInHierarchy);
            }
        }

        public void SetActive(bool value)
        {
            if (value == m_ActiveSelf)
                return;
            bool wasActive = activeInHierarchy;
            m_ActiveSelf = value;
            Engine.ActiveChanged(this, wasActive);
        }

        /// <summary>
        /// A script gets OnEnable at once when the object is active. Adding a RectTransform replaces
        /// the object's Transform, keeping its place in the hierarchy.
        /// </summary>
        public T AddComponent<T>() where T : Component
        {
            if (typeof(Transform).IsAssignableFrom(typeof(T)))
            {
                if (m_Transform is T)
                    return (T)(Component)m_Transform;
                var replacement = (Transform)Activator.CreateInstance(typeof(T), true);
                replacement.m_GameObject = this;
                replacement.TakePlaceOf(m_Transform);
                components[components.IndexOf(m_Transform)] = replacement;
                m_Transform.destroyed = true;
                m_Transform = replacement;
                return (T)(Component)replacement;
            }
            var component = (T)Activator.CreateInstance(typeof(T), true);
            component.m_GameObject = this;
            components.Add(component);
            var script = component as MonoBehaviour;
            if (script != null)
                Engine.AddBehaviour(script);
            return component;
        }

        public T GetComponent<T>()
        {
            foreach (Component component in components)
            {
                if (component is T)
                    return (T)(object)component;
            }
            return default(T);
        }

        /// <summary>
        /// The first active GameObject with that name.
        /// </summary>
        public static GameObject Find(string name)
        {
            foreach (GameObject gameObject in Engine.objects)
            {
                if (gameObject.name == name && gameObject.activeInHierarchy)
                    return gameObject;
            }
            return null;
        }
    }

    public class Component : Object
    {
        internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }

        public Transform transform { get { return m_GameObject.transform; } }

        public override string name
        {
            get { return m_GameObject.name; }
            set { m_GameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return m_GameObject.GetComponent<T>();
        }

        /// <summary>
        /// Components on this object and its descendants, depth first; inactive objects are skipped.
        /// </summary>
        public T[] GetComponentsInChildren<T>()
        {
            var found = new List<T>();
            Collect(m_GameObject, found);
            return found.ToArray();
        }

        static void Collect<T>(GameObject gameObject, List<T> found)
        {
            if (!gameObject.activeInHierarchy)
                return;
            foreach (Component component in gameObject.components)
            {
                if (component is T)
                    found.Add((T)(object)component);
            }
            foreach (Transform child in gameObject.transform.children)
                Collect(child.gameObject, found);
        }
    }

    public class Behaviour : Component
    {
        bool m_Enabled = true;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (value == m_Enabled)
                    return;
                m_Enabled = value;
                if (value)
                    Engine.BehaviourEnabled(this);
            }
        }
    }

    /// <summary>
    /// Scripts' Start, Update and OnEnable are found by name, as Unity's messages are.
    /// </summary>
    public class MonoBehaviour : Behaviour
    {
        internal bool started;
        internal Action start;
        internal Action update;
        internal Action onEnable;

        /// <summary>
        /// Runs the routine up to its first yield before returning.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            return Engine.StartCoroutine(this, routine);
        }

        public void StopCoroutine(Coroutine routine)
        {
            Engine.StopCoroutine(this, routine);
        }
    }

    public class Transform : Component
    {
        Transform m_Parent;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform()
        {
            localRotation = Quaternion.identity;
            localScale = Vector3.one;
        }

        public Quaternion localRotation { get; set; }

        public Vector3 localScale { get; set; }

        public Transform parent { get { return m_Parent; } }

        public void SetParent(Transform parent)
        {
            if (ReferenceEquals(parent, m_Parent))
                return;
            bool wasActive = gameObject.activeInHierarchy;
            if ((object)m_Parent != null)
                m_Parent.children.Remove(this);
            m_Parent = parent;
            if ((object)parent != null)
                parent.children.Add(this);
            Engine.ActiveChanged(gameObject, wasActive);
        }

        /// <summary>
        /// The direct child with that name, active or not.
        /// </summary>
        public Transform Find(string name)
        {
            foreach (Transform child in children)
            {
                if (child.name == name)
                    return child;
            }
            return null;
        }

        internal void TakePlaceOf(Transform old)
        {
            localRotation = old.localRotation;
            localScale = old.localScale;
            m_Parent = old.m_Parent;
            if ((object)m_Parent != null)
                m_Parent.children[m_Parent.children.IndexOf(old)] = this;
            children.AddRange(old.children);
            foreach (Transform child in children)
                child.m_Parent = this;
        }
    }

    public sealed class RectTransform : Transform
    {
        public Vector2 sizeDelta { get; set; }

        /// <summary>
        /// With the anchors together and the pivot in the middle, the rectangle is sizeDelta around
        /// the pivot.
        /// </summary>
        public Rect rect
        {
            get { return new Rect(-sizeDelta.x * 0.5f, -sizeDelta.y * 0.5f, sizeDelta.x, sizeDelta.y); }
        }
    }
}
