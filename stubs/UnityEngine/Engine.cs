// Stand-in of the Unity engine: only the members that the SkaffaCity scripts call, so that they build and run
// outside Unity. PlayerLoop is not Unity's: it is the host's part, one frame a Tick() and Clear() as leaving play mode.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;
        public string name { get; set; }

        // Unity's null rule: a destroyed object equals null
        public static bool operator ==(Object a, Object b) => IsNull(a) || IsNull(b) ? IsNull(a) && IsNull(b) : ReferenceEquals(a, b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => other is Object o && this == o;
        public override int GetHashCode() => base.GetHashCode();
        private static bool IsNull(Object o) => ReferenceEquals(o, null) || o.destroyed;

        /// <summary>
        /// Unlike Unity, which applies the given rotation, this ignores the rotation argument and
        /// copies the original's eulerAngles.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            var copy = new GameObject(original.name + "(Clone)");
            copy.transform.position = position;
            copy.transform.eulerAngles = original.transform.eulerAngles;
            foreach (var component in original.components.Where(c => c is not Transform).ToList())
            {
                copy.Attach((Component)component.MemberwiseClone());
            }
            return copy;
        }

        /// <summary>
        /// Destruction happens at once here, with OnDestroy called immediately, whereas Unity
        /// defers Destroy to the end of the current frame.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null) return;
            if (obj is GameObject gameObject)
            {
                foreach (var component in gameObject.components.ToList()) Destroy(component);
                PlayerLoop.objects.Remove(gameObject);
            }
            else if (obj is Component component)
            {
                if (component is MonoBehaviour behaviour)
                {
                    behaviour.Send("OnDestroy");
                    foreach (var routine in PlayerLoop.routines.Where(r => r.owner == behaviour)) routine.done = true;
                }
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }

        public static void DestroyImmediate(Object obj) => Destroy(obj);

        // one scene that is never unloaded
        public static void DontDestroyOnLoad(Object target) { }

        public static T FindObjectOfType<T>() where T : Object =>
            PlayerLoop.objects.SelectMany(o => o.components).OfType<T>().FirstOrDefault();
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component
    {
        public Vector3 position { get; set; }
        public Vector3 eulerAngles { get; set; }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        public Transform transform { get; }
        public bool activeInHierarchy => !destroyed;

        public GameObject(string name)
        {
            this.name = name;
            transform = Attach(new Transform());
            PlayerLoop.objects.Add(this);
        }

        public T AddComponent<T>() where T : Component, new() => Attach(new T());

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        internal T Attach<T>(T component) where T : Component
        {
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                behaviour.started = false;
                behaviour.Send("Awake");
            }
            return component;
        }
    }

    public class MonoBehaviour : Component
    {
        internal bool started;

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            var coroutine = new Coroutine(this, routine);
            PlayerLoop.routines.Add(coroutine);
            coroutine.Resume();
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine) => routine.done = true;

        // Awake, Start, Update and OnDestroy are private methods, found as Unity finds them
        internal void Send(string message)
        {
            try
            {
                GetType().GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogError(e.InnerException);
            }
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        private readonly IEnumerator routine;
        private Func<bool> ready = () => true;
        internal bool done;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }

        internal void Resume()
        {
            try
            {
                while (!done && ready())
                {
                    if (routine.MoveNext()) ready = Wait(routine.Current);
                    else done = true;
                }
            }
            catch (Exception e)
            {
                done = true;
                Debug.LogError(e);
            }
        }

        private Func<bool> Wait(object instruction)
        {
            switch (instruction)
            {
                case WaitForSeconds wait:
                    // The wait runs on a real-time stopwatch and so ignores any time scale, unlike
                    // Unity's WaitForSeconds, which uses scaled game time.
                    double until = PlayerLoop.time + wait.seconds;
                    return () => PlayerLoop.time >= until;
                case Coroutine other:
                    return () => other.done;
                case IEnumerator nested:
                    var started = owner.StartCoroutine(nested);
                    return () => started.done;
                case AsyncOperation operation:
                    return () => operation.task.IsCompleted;
                default:
                    int frame = PlayerLoop.frameCount;
                    return () => PlayerLoop.frameCount > frame;
            }
        }
    }

    public class AsyncOperation
    {
        internal Task task;
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;
        public WaitForSeconds(float seconds) => this.seconds = seconds;
    }

    /// <summary>The host's part: runs the frames of the one scene there is.</summary>
    public static class PlayerLoop
    {
        internal static readonly List<GameObject> objects = new List<GameObject>();
        internal static readonly List<Coroutine> routines = new List<Coroutine>();
        internal static int frameCount;
        private static readonly Stopwatch clock = Stopwatch.StartNew();
        internal static double time => clock.Elapsed.TotalSeconds;

        /// <summary>Runs one frame: Start where it has not run yet, Update, then the waiting coroutines.</summary>
        public static void Tick()
        {
            frameCount++;
            var behaviours = objects.SelectMany(o => o.components).OfType<MonoBehaviour>().ToList();
            foreach (var behaviour in behaviours.Where(b => !b.started && b != null))
            {
                behaviour.started = true;
                behaviour.Send("Start");
            }
            foreach (var behaviour in behaviours.Where(b => b != null)) behaviour.Send("Update");
            foreach (var routine in routines.ToList()) routine.Resume();
            routines.RemoveAll(r => r.done);
        }

        /// <summary>Destroys every object, as leaving play mode does.</summary>
        public static void Clear()
        {
            foreach (var gameObject in objects.ToList()) Object.Destroy(gameObject);
            routines.Clear();
        }
    }

    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 zero => new Vector3(0, 0, 0);
    }

    public struct Quaternion
    {
        /// <summary>
        /// A default Quaternion has no fields here, while Unity's identity is (0, 0, 0, 1).
        /// </summary>
        public static Quaternion identity => new Quaternion();
    }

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

        public static Color red => new Color(1f, 0f, 0f);
        public static Color yellow => new Color(1f, 0.92f, 0.016f);
        public static Color green => new Color(0f, 1f, 0f);
        public static Color gray => new Color(0.5f, 0.5f, 0.5f);
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogError(object message) => Console.Error.WriteLine(message);
    }

    public static class Mathf
    {
        public static int RoundToInt(float f) => (int)Math.Round(f);
    }

    public static class Random
    {
        public static int Range(int minInclusive, int maxExclusive) => System.Random.Shared.Next(minInclusive, maxExclusive);
    }

    public static class SystemInfo
    {
        /// <summary>
        /// A fresh GUID for each process run, whereas Unity gives a value that stays the same on a
        /// device.
        /// </summary>
        public static string deviceUniqueIdentifier { get; } = Guid.NewGuid().ToString("N");
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class HeaderAttribute : Attribute
    {
        public HeaderAttribute(string header) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class TooltipAttribute : Attribute
    {
        public TooltipAttribute(string tooltip) { }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
