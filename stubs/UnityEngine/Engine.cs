// Stand-in for the game engine (UnityEngine): game objects, components, one frame step, coroutines,
// the immediate GUI as console lines and the application's quit. Only what the plug-in and the
// example host call.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// The first component of the type on any live game object, or null.
        /// </summary>
        public static Object FindObjectOfType(Type type)
        {
            foreach (GameObject gameObject in GameObject.Live)
            {
                Component component = gameObject.GetComponent(type);
                if (component != null)
                {
                    return component;
                }
            }

            return null;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Component GetComponent(Type type)
        {
            return gameObject.GetComponent(type);
        }
    }

    public class MonoBehaviour : Component
    {
        private readonly List<IEnumerator> _coroutines = new List<IEnumerator>();
        internal bool Started;

        /// <summary>
        /// As in the engine, the routine runs at once up to its first yield and then once a frame.
        /// </summary>
        public void StartCoroutine(IEnumerator routine)
        {
            if (routine.MoveNext())
            {
                _coroutines.Add(routine);
            }
        }

        internal void StepCoroutines()
        {
            foreach (IEnumerator routine in _coroutines.ToArray())
            {
                if (!routine.MoveNext())
                {
                    _coroutines.Remove(routine);
                }
            }
        }

        /// <summary>
        /// Calls a message method such as Awake or Start when the component declares one. An
        /// exception is printed and the frame goes on, as the engine logs it.
        /// </summary>
        internal void Send(string message)
        {
            MethodInfo method = GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException exception)
            {
                Console.WriteLine(exception.InnerException);
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            Live.Add(this);
        }

        /// <summary>
        /// Adding a behaviour runs its Awake before this returns.
        /// </summary>
        public Component AddComponent(Type type)
        {
            var component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            component.name = name;
            _components.Add(component);
            (component as MonoBehaviour)?.Send("Awake");
            return component;
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        public Component GetComponent(Type type)
        {
            return _components.Find(type.IsInstanceOfType);
        }

        internal MonoBehaviour[] Behaviours()
        {
            return _components.FindAll(component => component is MonoBehaviour).ConvertAll(component => (MonoBehaviour)component).ToArray();
        }
    }

    /// <summary>
    /// Not an engine API: the stand-in's way for the host to run one frame. Start runs once before
    /// a behaviour's first frame, then coroutines step, then OnGUI draws.
    /// </summary>
    public static class EngineLoop
    {
        public static void Step()
        {
            var behaviours = new List<MonoBehaviour>();
            foreach (GameObject gameObject in GameObject.Live.ToArray())
            {
                behaviours.AddRange(gameObject.Behaviours());
            }

            foreach (MonoBehaviour behaviour in behaviours)
            {
                if (!behaviour.Started)
                {
                    behaviour.Started = true;
                    behaviour.Send("Start");
                }
            }

            behaviours.ForEach(behaviour => behaviour.StepCoroutines());
            behaviours.ForEach(behaviour => behaviour.Send("OnGUI"));
        }
    }

    public static class Application
    {
        /// <summary>
        /// The game's data folder. The host sets it before the plug-in loads.
        /// </summary>
        public static string dataPath { get; set; }

        public static event Action quitting;

        public static void Quit()
        {
            quitting?.Invoke();
        }
    }

    public struct Rect
    {
        public float x;
        public float y;
        public float width;
        public float height;

        public Rect(float x, float y, float width, float height)
        {
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }
    }

    /// <summary>
    /// The stand-in's screen is the console: a label is printed when its text differs from the
    /// last one drawn.
    /// </summary>
    public static class GUI
    {
        private static string _shown;

        public static void Label(Rect position, string text)
        {
            if (text != _shown)
            {
                _shown = text;
                Console.WriteLine("[screen] " + text);
            }
        }
    }
}
