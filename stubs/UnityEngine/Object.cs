// Stand-in for UnityEngine.Object: Unity's null rule (a destroyed object equals null),
// Instantiate (clones a GameObject tree), Destroy (at the end of the frame, or after a delay)
// and FindObjectsOfType.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;
        internal bool keptOnLoad;

        public string name
        {
            get => objectName;
            set => objectName = value ?? "";
        }

        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.destroyed;
            bool bNull = b is null || b.destroyed;
            if (aNull || bNull) return aNull && bNull;
            return ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && destroyed;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;

        public static void Destroy(Object obj, float t = 0f)
        {
            if (obj == null) return;
            EngineLoop.ScheduleDestroy(obj, Time.time + Mathf.Max(0f, t));
        }

        /// <summary>The object (a GameObject's whole tree) survives the unloading of the scene.</summary>
        public static void DontDestroyOnLoad(Object target)
        {
            GameObject go = target is GameObject g ? g : ((Component)target).gameObject;
            // Whatever object is passed, its root is kept here. Unity applies DontDestroyOnLoad
            // only to a root GameObject or a component on one, and for a child it only logs a
            // warning.
            go.transform.root.gameObject.keptOnLoad = true;
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Clone(original);

        public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object
        {
            T clone = (T)Clone(original);
            Transform t = clone is GameObject go ? go.transform : ((Component)(Object)clone).transform;
            t.position = position;
            t.rotation = rotation;
            return clone;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            List<T> found = new List<T>();
            foreach (GameObject go in GameObject.All)
            {
                if (!go.activeInHierarchy) continue;
                if (go is T g) found.Add(g);
                foreach (Component c in go.components)
                {
                    if (c is T tc && (!(c is Behaviour b) || b.enabled)) found.Add(tc);
                }
            }
            return found.ToArray();
        }

        /// <summary>Destroys at once: OnDestroy runs on the object's behaviours, children go too.</summary>
        internal void DestroyNow()
        {
            if (destroyed) return;
            // Destroying a Transform here destroys its whole GameObject. Unity refuses to destroy
            // a Transform component, logs an error and leaves the object as it was.
            if (this is Transform tr)
            {
                tr.gameObject.DestroyNow();
                return;
            }
            if (this is Component single)
            {
                if (single is Behaviour b && b.awoken) EngineLoop.Send(b, "OnDestroy");
                single.gameObject.components.Remove(single);
                destroyed = true;
                return;
            }
            GameObject go = (GameObject)this;
            destroyed = true;
            foreach (Transform child in go.transform.Children()) child.gameObject.DestroyNow();
            foreach (Component c in go.components.ToArray())
            {
                if (c is Behaviour b && b.awoken) EngineLoop.Send(b, "OnDestroy");
                c.destroyed = true;
            }
            go.transform.SetParent(null, false);
            GameObject.All.Remove(go);
        }

        // ---- Instantiate ----

        private static Object Clone(Object original)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject source = original is GameObject g ? g : ((Component)original).gameObject;
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(source, null, map);
            foreach (KeyValuePair<Object, Object> pair in map)
            {
                if (pair.Key is Component from && !(from is Transform)) CopyFields(from, (Component)pair.Value, map);
            }
            // Awake runs on the clone's behaviours now if the copy is active, as in Unity.
            copy.ActivateTree();
            return map[original];
        }

        private static GameObject CloneTree(GameObject source, Transform parent, Dictionary<Object, Object> map)
        {
            GameObject copy = new GameObject(parent == null ? source.name + "(Clone)" : source.name, inactiveStart: true);
            copy.layer = source.layer;
            copy.activeSelf = source.activeSelf;
            map[source] = copy;
            map[source.transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = source.transform.localPosition;
            copy.transform.localRotation = source.transform.localRotation;
            copy.transform.localScale = source.transform.localScale;
            foreach (Component c in source.components)
            {
                if (c is Transform) continue;
                Component made = copy.AttachComponent(c.GetType(), runAwake: false);
                map[c] = made;
            }
            foreach (Transform child in source.transform.Children()) CloneTree(child.gameObject, copy.transform, map);
            return copy;
        }

        /// <summary>
        /// Copies what Unity would serialize: every field of the engine's own components, and the
        /// public or [SerializeField] fields of others. References to parts of the original tree
        /// point at the clone's own parts.
        /// </summary>
        private static void CopyFields(Component from, Component to, Dictionary<Object, Object> map)
        {
            Assembly engine = typeof(Object).Assembly;
            for (Type t = from.GetType(); t != null && t != typeof(Component) && t != typeof(Behaviour) && t != typeof(MonoBehaviour); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    bool serialized = t.Assembly == engine || f.IsPublic || f.IsDefined(typeof(SerializeField), false);
                    if (!serialized || f.IsInitOnly || f.IsDefined(typeof(NonSerializedAttribute), false)) continue;
                    f.SetValue(to, Remap(f.GetValue(from), map));
                }
            }
            if (from is Behaviour fromBehaviour) ((Behaviour)to).enabledFlag = fromBehaviour.enabledFlag;
        }

        private static object Remap(object value, Dictionary<Object, Object> map)
        {
            if (value is Object o && !(o is null) && map.TryGetValue(o, out Object mapped)) return mapped;
            if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
            {
                Array copy = (Array)array.Clone();
                for (int i = 0; i < copy.Length; i++) copy.SetValue(Remap(copy.GetValue(i), map), i);
                return copy;
            }
            // Any other value is passed over as it is, so a List, an array of non-Object elements
            // or an instance of a serializable class ends up shared by the original and the clone.
            // Unity's Instantiate gives the clone its own copy of such serialized data.
            return value;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }
}
