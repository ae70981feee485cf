// Stand-in for UnityEngine.Component and Behaviour: parts of a GameObject; a Behaviour can be
// switched off.
namespace UnityEngine
{
    public class Component : Object
    {
        public GameObject gameObject { get; private set; }

        public Transform transform => gameObject.transform;

        internal void Attach(GameObject owner)
        {
            gameObject = owner;
        }

        public new string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Behaviour : Component
    {
        internal bool enabledFlag = true;
        internal bool awoken, started;

        public bool enabled
        {
            get => enabledFlag;
            set => enabledFlag = value;
        }

        public bool isActiveAndEnabled => enabledFlag && gameObject.activeInHierarchy;
    }

    /// <summary>Base of scripts: Awake, Start, Update, LateUpdate and OnDestroy run from EngineLoop.</summary>
    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>A data object outside the scene.</summary>
    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject, new() => new T();
    }
}
