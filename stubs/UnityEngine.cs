// Stand-in for the Unity engine: it draws nothing. It holds what src/ calls, what a start needs to
// build a scene, and a player loop run a frame at a time.
using System.Collections;
using System.Collections.Concurrent;
using System.Reflection;

namespace UnityEngine
{
    public class Object { public string name; }

    public class GameObject : Object
    {
        readonly List<Component> components = new();
        public Transform transform;
        public bool activeSelf { get; private set; } = true;
        public GameObject(string name) { this.name = name; transform = AddComponent<Transform>(); }
        /// <summary>
        /// Only the flag changes here; in Unity, deactivating an object also stops its scripts'
        /// updates and coroutines.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;
        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T { gameObject = this };
            components.Add(component);
            if (component is MonoBehaviour behaviour) PlayerLoop.fresh.Add(behaviour);
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public T GetComponent<T>() => gameObject.GetComponent<T>();
    }

    public class Transform : Component { public Quaternion rotation; }
    public class Camera : Component { public Color backgroundColor; public CameraClearFlags clearFlags; }
    public class Renderer : Component { public Material material = new(); }
    public class Material : Object { public Color color; }
    public enum CameraClearFlags { Skybox = 1 }
    public static class RenderSettings { public static Material skybox; }
    public static class Debug { public static void LogWarning(object message) => Console.WriteLine(message); }
    public record WaitForSeconds(float seconds);
    public class WaitForEndOfFrame { }

    public record struct Color(float r, float g, float b, float a)
    {
        public static Color white => new(1, 1, 1, 1);
        public static Color black => new(0, 0, 0, 1);
        public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
    }

    public record struct Vector3(float x, float y, float z) { public override string ToString() => $"({x}, {y}, {z})"; }

    /// <summary>
    /// Stores the Euler angles as given, so (-5, 0, 0) reads back unchanged; Unity stores a
    /// rotation and reports eulerAngles in 0 to 360, as (355, 0, 0).
    /// </summary>
    public record struct Quaternion(Vector3 eulerAngles)
    {
        public static Quaternion Euler(float x, float y, float z) => new(new(x, y, z));
    }

    public class MonoBehaviour : Component
    {
        public void StartCoroutine(IEnumerator routine) => PlayerLoop.Step(routine);
    }

    /// <summary>Awaits in scripts resume on the thread that runs the frames.</summary>
    public class PlayerLoop : SynchronizationContext
    {
        internal static readonly List<MonoBehaviour> fresh = new();
        static readonly List<(IEnumerator routine, Func<bool> ready)> waiting = new();
        static List<IEnumerator> endOfFrame = new();
        static readonly ConcurrentQueue<(SendOrPostCallback callback, object state)> posted = new();
        static readonly PlayerLoop context = new();
        static int frame;
        static float time;

        public override void Post(SendOrPostCallback callback, object state) => posted.Enqueue((callback, state));

        /// <summary>Runs one frame that lasts the given seconds.</summary>
        public static void RunFrame(float seconds)
        {
            SetSynchronizationContext(context);
            frame++;
            time += seconds;
            // Start is found by reflection and runs on the first frame after AddComponent; Awake
            // and OnEnable, which Unity calls inside AddComponent, are never called here.
            foreach (var behaviour in fresh.ToArray().Where(fresh.Remove))
                Run(() => behaviour.GetType().GetMethod("Start", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.Invoke(behaviour, null));
            foreach (var entry in waiting.ToArray())
                if (entry.ready()) { waiting.Remove(entry); Step(entry.routine); }
            for (int n = posted.Count; n-- > 0 && posted.TryDequeue(out var post);) Run(() => post.callback(post.state));
            var ending = endOfFrame;
            endOfFrame = new();
            ending.ForEach(Step);
        }

        internal static void Step(IEnumerator routine) => Run(() =>
        {
            if (!routine.MoveNext()) return;
            if (routine.Current is WaitForEndOfFrame) { endOfFrame.Add(routine); return; }
            int started = frame;
            float due = time + ((routine.Current as WaitForSeconds)?.seconds ?? 0);
            waiting.Add((routine, () => frame > started && time >= due));
        });

        static void Run(Action action)
        {
            try { action(); }
            catch (Exception e) { Console.WriteLine(e is TargetInvocationException ? e.InnerException : e); }
        }
    }
}
