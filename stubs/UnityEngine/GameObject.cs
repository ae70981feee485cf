// Stand-in for UnityEngine.GameObject: name, active flag, layer, components and transform.
// AddComponent runs Awake at once on an active object, and on activation otherwise.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class GameObject : Object
    {
        /// <summary>Every object not yet destroyed, in creation order (the scene).</summary>
        internal static readonly List<GameObject> All = new List<GameObject>();

        internal readonly List<Component> components = new List<Component>();
        private bool active = true;

        public GameObject() : this("New Game Object")
        {
        }

        public GameObject(string name) : this(name, false)
        {
        }

        internal GameObject(string name, bool inactiveStart)
        {
            this.name = name;
            active = !inactiveStart;
            transform = new Transform();
            transform.Attach(this);
            components.Add(transform);
            All.Add(this);
        }

        public Transform transform { get; }

        public int layer { get; set; }

        public GameObject gameObject => this;

        public bool activeSelf
        {
            get => active;
            internal set => active = value;
        }

        public bool activeInHierarchy =>
            active && !destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool value)
        {
            active = value;
            if (value) ActivateTree();
        }

        /// <summary>Runs Awake on every behaviour of this tree that is now active and has not woken.</summary>
        internal void ActivateTree()
        {
            if (!activeInHierarchy) return;
            foreach (Component c in components.ToArray())
            {
                if (c is Behaviour b) EngineLoop.Wake(b);
            }
            foreach (Transform child in transform.Children()) child.gameObject.ActivateTree();
        }

        public T AddComponent<T>() where T : Component => (T)AttachComponent(typeof(T), runAwake: true);

        public Component AddComponent(Type type) => AttachComponent(type, runAwake: true);

        internal Component AttachComponent(Type type, bool runAwake)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.Attach(this);
            components.Add(c);
            if (runAwake && c is Behaviour b && activeInHierarchy) EngineLoop.Wake(b);
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed) return t;
            }
            return default;
        }

        public T[] GetComponents<T>()
        {
            List<T> found = new List<T>();
            foreach (Component c in components)
            {
                if (c is T t && !c.destroyed) found.Add(t);
            }
            return found.ToArray();
        }

        /// <summary>
        /// This searches every child whatever its active state. Unity's GetComponentInChildren
        /// without includeInactive returns a component only from an active GameObject, so a
        /// component on an inactive child can come back here but not in Unity.
        /// </summary>
        public T GetComponentInChildren<T>()
        {
            T own = GetComponent<T>();
            if (own != null) return own;
            foreach (Transform child in transform.Children())
            {
                T found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }
            return default;
        }
    }
}
