// Stand-in for the Unity engine (UnityEngine): only the engine types the Runic Bow and the game stand-in call.
// Time.StepFrame is the host's frame: it moves time on, starts new behaviours, steps the coroutines and
// frees what Destroy marked, as Unity does at the end of a frame.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> ToDestroy = new List<Object>();
        private string m_name;
        internal bool destroyed;

        public virtual string name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public static implicit operator bool(Object obj)
        {
            return !ReferenceEquals(obj, null) && !obj.destroyed;
        }

        // Copies a GameObject, or the GameObject of a component, with all its components.
        public static T Instantiate<T>(T original) where T : Object
        {
            // Clones here only queue their Start for the next frame and never get Awake, whereas
            // Unity calls Awake on the components of an active clone inside Instantiate.
            GameObject source = original as GameObject ?? ((Component)(Object)original).gameObject;
            var copy = new GameObject(source.name + "(Clone)");
            copy.components.Clear();
            copy.SetActive(source.activeSelf);
            foreach (Component component in source.components)
            {
                var clone = (Component)component.MemberwiseClone();
                clone.gameObject = copy;
                for (Type type = clone.GetType(); type != typeof(Object); type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (field.GetValue(clone) is IList list && !(list is Array))
                        {
                            field.SetValue(clone, Activator.CreateInstance(list.GetType(), list));
                        }
                    }
                }
                copy.components.Add(clone);
                MonoBehaviour.Unstarted.Add(clone);
            }
            return original is GameObject ? (T)(Object)copy : (T)(Object)copy.components[source.components.IndexOf((Component)(Object)original)];
        }

        /// <summary>
        /// Does nothing in this stub, while Unity marks the object to survive scene loads; the stub
        /// has no scene loading, so nothing is lost.
        /// </summary>
        public static void DontDestroyOnLoad(Object target)
        {
        }

        public static void Destroy(Object obj)
        {
            ToDestroy.Add(obj);
        }

        internal static void FreeDestroyed()
        {
            foreach (Object obj in ToDestroy)
            {
                obj.destroyed = true;
                if (obj is GameObject gameObject)
                {
                    gameObject.components.ForEach(c => c.destroyed = true);
                }
                else
                {
                    ((Component)obj).gameObject.components.Remove((Component)obj);
                }
            }
            ToDestroy.Clear();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            AddComponent(typeof(Transform));
        }

        public bool activeSelf { get; private set; } = true;

        public bool activeInHierarchy => activeSelf;

        public Transform transform => GetComponent<Transform>();

        public void SetActive(bool value)
        {
            activeSelf = value;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        // Attaches a new component and calls its Awake, as Unity does.
        public Component AddComponent(Type componentType)
        {
            var component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            components.Add(component);
            MonoBehaviour.Unstarted.Add(component);
            AccessTools.Method(componentType, "Awake")?.Invoke(component, null);
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public override string name
        {
            get { return gameObject.name; }
            set { gameObject.name = value; }
        }

        public T GetComponent<T>()
        {
            return gameObject.GetComponent<T>();
        }

        // The stand-in has no hierarchy: an object's children are its own components.
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            // includeInactive is ignored, and an inactive object's own component is still
            // returned, while Unity with includeInactive false skips inactive objects and also
            // searches child objects.
            return gameObject.GetComponent<T>();
        }
    }

    public class Transform : Component
    {
    }

    public class Behaviour : Component
    {
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<Component> Unstarted = new List<Component>();
        private static readonly List<KeyValuePair<IEnumerator, float>> Routines = new List<KeyValuePair<IEnumerator, float>>();

        // Runs to the first yield now, the rest in later frames.
        public void StartCoroutine(IEnumerator routine)
        {
            Resume(routine);
        }

        /// <summary>
        /// Routines sit in one static list and are not tied to their behaviour, so they keep
        /// running after it is destroyed or its object deactivated, where Unity stops them;
        /// StartCoroutine also returns nothing, unlike Unity's Coroutine handle.
        /// </summary>
        private static void Resume(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                float resumeAt = routine.Current is WaitForSeconds wait ? Time.time + wait.seconds : Time.time;
                Routines.Add(new KeyValuePair<IEnumerator, float>(routine, resumeAt));
            }
        }

        internal static void StepFrame()
        {
            foreach (Component component in Unstarted.Where(c => !c || c.gameObject.activeSelf).ToList())
            {
                Unstarted.Remove(component);
                if (component)
                {
                    AccessTools.Method(component.GetType(), "Start")?.Invoke(component, null);
                }
            }
            List<KeyValuePair<IEnumerator, float>> waiting = Routines.ToList();
            Routines.Clear();
            foreach (KeyValuePair<IEnumerator, float> routine in waiting)
            {
                if (Time.time >= routine.Value)
                {
                    Resume(routine.Key);
                }
                else
                {
                    Routines.Add(routine);
                }
            }
        }
    }

    public class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public static class Time
    {
        public static float time { get; private set; }

        public static float deltaTime { get; private set; } = 0.02f;

        // The host's frame.
        public static void StepFrame(float seconds = 0.02f)
        {
            deltaTime = seconds;
            time += seconds;
            MonoBehaviour.StepFrame();
            Object.FreeDestroyed();
        }
    }

    public static class Debug
    {
        public static void Log(object message)
        {
            Console.WriteLine("[Log] " + message);
        }

        public static void LogWarning(object message)
        {
            Console.WriteLine("[Warning] " + message);
        }

        public static void LogError(object message)
        {
            Console.WriteLine("[Error] " + message);
        }
    }

    public class Sprite : Object
    {
    }

    public class Renderer : Component
    {
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public enum ParticleSystemShapeType
    {
        Sphere,
        MeshRenderer,
        SkinnedMeshRenderer
    }

    public class ParticleSystem : Component
    {
        private ParticleSystemShapeType m_shapeType;
        private MeshRenderer m_meshRenderer;
        private SkinnedMeshRenderer m_skinnedMeshRenderer;

        public bool isPlaying { get; private set; }

        public ShapeModule shape => new ShapeModule(this);

        public void Play()
        {
            isPlaying = true;
        }

        // Like Unity's module: a handle whose setters write through to its system.
        public struct ShapeModule
        {
            private readonly ParticleSystem system;

            internal ShapeModule(ParticleSystem system)
            {
                this.system = system;
            }

            public ParticleSystemShapeType shapeType
            {
                get { return system.m_shapeType; }
                set { system.m_shapeType = value; }
            }

            public MeshRenderer meshRenderer
            {
                get { return system.m_meshRenderer; }
                set { system.m_meshRenderer = value; }
            }

            public SkinnedMeshRenderer skinnedMeshRenderer
            {
                get { return system.m_skinnedMeshRenderer; }
                set { system.m_skinnedMeshRenderer = value; }
            }
        }
    }
}
