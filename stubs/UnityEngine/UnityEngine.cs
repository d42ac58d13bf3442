// Stand-in for the Unity engine: only the members that the project's code calls, and the frame
// loop that a scene load and the player loop would run (Awake, Start, Update, coroutines,
// LateUpdate) with a fixed frame time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text.Json;

namespace UnityEngine
{
    //-------------------------------------------------
    public class Object
    {
        public string name;

        public static implicit operator bool(Object theObject)
            {
            // This is only a null check; in Unity, a destroyed object also counts as false.
            return theObject != null;
            }
    }

    //-------------------------------------------------
    public class GameObject : Object
    {
        internal static List<GameObject> AllGameObjects = new List<GameObject>();
        List<Component> Components = new List<Component>();

        public bool activeSelf = true;
        /// <summary>
        /// This is the same as activeSelf because the stub has no parents; Unity's version also
        /// counts inactive parents.
        /// </summary>
        public bool activeInHierarchy { get { return activeSelf; } }
        public GameObject gameObject { get { return this; } }

        public GameObject(string theName)
            {
            name = theName;
            AllGameObjects.Add(this);
            }

        public void SetActive(bool value)
            {
            activeSelf = value;
            }

        public Component AddComponent(Type componentType)
            {
            Component component = (Component)Activator.CreateInstance(componentType);
            component.gameObject = this;
            Components.Add(component);
            if(component is MonoBehaviour behaviour)
                {
                // Unity calls Awake as soon as AddComponent runs, and Start before the object's
                // next Update. Here both run only in frame 0, so a behaviour added after the first
                // frame never gets either.
                FrameLoop.Add(behaviour);
                }
            return component;
            }

        public T AddComponent<T>() where T : Component
            {
            return (T)AddComponent(typeof(T));
            }

        public T GetComponent<T>() where T : Component
            {
            return Components.Find(c => c is T) as T;
            }

        // An active object by name, else null.
        public static GameObject Find(string theName)
            {
            return AllGameObjects.Find(g => g.activeSelf && g.name == theName);
            }
    }

    //-------------------------------------------------
    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
    }

    //-------------------------------------------------
    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine)
            {
            FrameLoop.Step(routine);
            }
    }

    //-------------------------------------------------
    public class WaitForSeconds
    {
        public float Seconds;

        public WaitForSeconds(float seconds)
            {
            Seconds = seconds;
            }
    }

    //-------------------------------------------------
    // The frame loop: the first frame calls Awake on every component, then Start on every
    // component; every frame calls Update, resumes the coroutines that are due, then LateUpdate.
    public static class FrameLoop
    {
        // Each behaviour's Awake, Start, Update and LateUpdate, looked up once when it is added.
        static Dictionary<string, List<Action>> Methods = new Dictionary<string, List<Action>>
            {
            { "Awake", new List<Action>() },
            { "Start", new List<Action>() },
            { "Update", new List<Action>() },
            { "LateUpdate", new List<Action>() },
            };
        static List<(IEnumerator routine, int frame, double time)> Coroutines = new List<(IEnumerator, int, double)>();
        static int Frame = 0;
        internal static double GameTime = 0;

        //-------------------------------------
        public static void Clear()
            {
            GameObject.AllGameObjects.Clear();
            foreach(List<Action> methods in Methods.Values)
                {
                methods.Clear();
                }
            Coroutines.Clear();
            Frame = 0;
            GameTime = 0;
            }

        internal static void Add(MonoBehaviour behaviour)
            {
            foreach(KeyValuePair<string, List<Action>> methods in Methods)
                {
                MethodInfo method = behaviour.GetType().GetMethod(methods.Key, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, Type.EmptyTypes);
                if(method != null)
                    {
                    methods.Value.Add((Action)Delegate.CreateDelegate(typeof(Action), behaviour, method));
                    }
                }
            }

        //-------------------------------------
        public static void RunFrame()
            {
            GameTime = Frame * (double)Time.deltaTime;
            if(Frame == 0)
                {
                Call("Awake");
                Call("Start");
                }
            // Update runs for every added behaviour even when its object is inactive; Unity skips
            // the components of inactive objects.
            Call("Update");

            foreach(var coroutine in Coroutines.ToArray())
                {
                if(coroutine.frame < Frame && coroutine.time <= GameTime + 1e-9)
                    {
                    Coroutines.Remove(coroutine);
                    Step(coroutine.routine);
                    }
                }

            Call("LateUpdate");
            Frame++;
            }

        //-------------------------------------
        // Runs a coroutine up to its next yield: a WaitForSeconds waits game time, anything else
        // waits a frame.
        internal static void Step(IEnumerator routine)
            {
            if(routine.MoveNext())
                {
                WaitForSeconds wait = routine.Current as WaitForSeconds;
                Coroutines.Add((routine, Frame, GameTime + (wait == null ? 0 : wait.Seconds)));
                }
            }

        static void Call(string methodName)
            {
            foreach(Action method in Methods[methodName].ToArray())
                {
                method();
                }
            }
    }

    //-------------------------------------------------
    public static class Time
    {
        /// <summary>
        /// This is fixed at 1/60 second; in Unity it is the measured length of the last frame.
        /// </summary>
        public static float deltaTime { get { return 1f / 60f; } }
        public static float time { get { return (float)FrameLoop.GameTime; } }
    }

    //-------------------------------------------------
    public static class Debug
    {
        public static void Log(object message)
            {
            Console.Error.WriteLine(message);
            }
    }

    //-------------------------------------------------
    public static class Application
    {
        // Set by the host.
        public static string persistentDataPath = "";
    }

    //-------------------------------------------------
    public static class JsonUtility
    {
        public static string ToJson(object theObject)
            {
            return JsonSerializer.Serialize(theObject, theObject.GetType(), new JsonSerializerOptions { IncludeFields = true });
            }
    }

    //-------------------------------------------------
    public struct Color
    {
        public float r, g, b, a;

        public Color(float r, float g, float b, float a = 1f)
            {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
            }

        public static Color black { get { return new Color(0f, 0f, 0f); } }
        public static Color blue { get { return new Color(0f, 0f, 1f); } }
    }

    //-------------------------------------------------
    public struct Color32
    {
        public byte r, g, b, a;

        public Color32(byte r, byte g, byte b, byte a)
            {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
            }

        public static implicit operator Color(Color32 c)
            {
            return new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
            }
    }

    //-------------------------------------------------
    public class Texture
    {
    }

    //-------------------------------------------------
    public class Texture2D : Texture
    {
        public byte[] bytes;

        public Texture2D(int width, int height)
            {
            }

        // Keeps the loaded file's bytes; nothing is decoded.
        public bool LoadImage(byte[] data)
            {
            // Returns true for any bytes; Unity's LoadImage returns false when the bytes are not a
            // PNG or JPG.
            bytes = data;
            return true;
            }
    }
}

namespace UnityEngine.SceneManagement
{
    // Only here so that the script's using directive finds the namespace.
    public static class SceneManager
    {
    }
}
