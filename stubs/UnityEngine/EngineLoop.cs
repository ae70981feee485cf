// The engine's frame loop, driven by the host (example or tests) in place of Unity's player loop:
// Awake when a behaviour wakes, Start before its first Update, then Update and LateUpdate on
// enabled behaviours of active objects, then the destroys that have come due.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public static class EngineLoop
    {
        private static readonly List<(Object Target, float Due)> pendingDestroys = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> methods = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>Runs one frame of deltaTime seconds.</summary>
        public static void Step(float deltaTime)
        {
            Time.deltaTime = deltaTime;
            Time.time += deltaTime;
            List<Behaviour> live = LiveBehaviours();
            foreach (Behaviour b in live)
            {
                if (b.started || !b.isActiveAndEnabled || b.destroyed) continue;
                b.started = true;
                Send(b, "Start");
            }
            foreach (Behaviour b in live)
            {
                if (b.started && b.isActiveAndEnabled && !b.destroyed) Send(b, "Update");
            }
            foreach (Behaviour b in LiveBehaviours())
            {
                if (b.started && b.isActiveAndEnabled && !b.destroyed) Send(b, "LateUpdate");
            }
            RunDestroys();
        }

        /// <summary>Runs frames of a fixed step until the given seconds have passed.</summary>
        public static void Run(float seconds, float step = 0.02f)
        {
            int frames = Math.Max(1, (int)Math.Round(seconds / step));
            for (int i = 0; i < frames; i++) Step(step);
        }

        /// <summary>Unloads the scene: destroys every object but those kept with DontDestroyOnLoad.</summary>
        public static void UnloadScene()
        {
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (go.transform.parent == null && !go.keptOnLoad) go.DestroyNow();
            }
            pendingDestroys.RemoveAll(d => d.Target == null);
        }

        internal static void ScheduleDestroy(Object target, float due) => pendingDestroys.Add((target, due));

        private static void RunDestroys()
        {
            List<(Object Target, float Due)> due = pendingDestroys.FindAll(d => d.Due <= Time.time);
            pendingDestroys.RemoveAll(d => d.Due <= Time.time);
            foreach ((Object target, float _) in due) target.DestroyNow();
        }

        private static List<Behaviour> LiveBehaviours()
        {
            List<Behaviour> live = new List<Behaviour>();
            foreach (GameObject go in GameObject.All.ToArray())
            {
                if (!go.activeInHierarchy) continue;
                foreach (Component c in go.components)
                {
                    if (c is Behaviour b && b.awoken) live.Add(b);
                }
            }
            return live;
        }

        internal static void Wake(Behaviour b)
        {
            if (b.awoken) return;
            b.awoken = true;
            Send(b, "Awake");
        }

        /// <summary>Calls a message method (public or not, declared anywhere up the class chain); an
        /// exception is logged and the loop goes on, as in Unity.</summary>
        internal static void Send(Behaviour target, string message)
        {
            Type type = target.GetType();
            if (!methods.TryGetValue((type, message), out MethodInfo method))
            {
                for (Type t = type; t != null && method == null; t = t.BaseType)
                {
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                        null, Type.EmptyTypes, null);
                }
                methods[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(target, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }
}
