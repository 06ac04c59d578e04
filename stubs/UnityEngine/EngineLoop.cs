// Stand-in for Unity's player loop (not the real engine): the host drives it one frame at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// The frame loop the real engine runs: Start, FixedUpdate (and WaitForFixedUpdate), Update, coroutines,
    /// LateUpdate, OnGUI once per input event and once for Repaint, then the frame's pending Destroy calls.
    /// Only the host calls it.
    /// </summary>
    public static class EngineLoop
    {
        private static readonly List<GameObject> s_objects = new List<GameObject>();
        private static readonly List<MonoBehaviour> s_behaviours = new List<MonoBehaviour>();
        private static readonly List<Coroutine> s_coroutines = new List<Coroutine>();
        private static readonly List<(Object obj, float at)> s_destroy = new List<(Object, float)>();
        private static readonly Dictionary<(Type, string), MethodInfo> s_methods = new Dictionary<(Type, string), MethodInfo>();
        private static float s_fixedAccumulator;

        /// <summary>Exceptions thrown by scripts (the engine logs them and goes on).</summary>
        public static readonly List<Exception> Exceptions = new List<Exception>();

        /// <summary>Where the engine's log lines go (the console by default).</summary>
        public static Action<string> Log = Console.WriteLine;

        /// <summary>
        /// Every frame advances the clock by exactly this step, so deltaTime is fixed at 1/60 s
        /// outside fixed steps, unlike Unity, where it follows real elapsed time.
        /// </summary>
        public const float FrameTime = 1f / 60f;

        internal static void Register(GameObject go) => s_objects.Add(go);
        internal static void Unregister(GameObject go) => s_objects.Remove(go);
        internal static void Track(MonoBehaviour b) => s_behaviours.Add(b);

        internal static IEnumerable<GameObject> AllGameObjects() => s_objects.Where(g => !g.m_Destroyed).ToList();

        /// <summary>The scene's root objects, in creation order.</summary>
        public static IReadOnlyList<GameObject> RootObjects => s_objects.Where(g => g.transform.parent == null && !g.m_Destroyed).ToList();

        /// <summary>Every live object in the scene whose name is <paramref name="name"/>.</summary>
        public static IReadOnlyList<GameObject> FindAll(string name) => s_objects.Where(g => !g.m_Destroyed && g.name == name).ToList();

        public static void Frame()
        {
            Time.Advance(FrameTime);
            Input.BeginFrame();
            Broadcast(null);
            s_fixedAccumulator += FrameTime;
            while (s_fixedAccumulator >= Time.fixedDeltaTime - 1e-6f)
            {
                s_fixedAccumulator -= Time.fixedDeltaTime;
                Time.InFixedStep = true;
                Broadcast("FixedUpdate");
                ResumeCoroutines(true);
                Time.InFixedStep = false;
            }
            Broadcast("Update");
            ResumeCoroutines(false);
            Broadcast("LateUpdate");
            // OnGUI runs once per queued input event and once more for Repaint. Unlike Unity, no
            // Layout event is sent before each of these.
            foreach (Event e in Input.FrameEvents().Concat(new[] { new Event { type = EventType.Repaint } }))
            {
                GUI.BeginEvent(e);
                foreach (MonoBehaviour b in Live())
                {
                    if (Find(b.GetType(), "OnGUI") == null) continue;
                    GUI.BeginCall();
                    Send(b, "OnGUI");
                }
            }
            GUI.EndFrame();
            ProcessDestroys(false);
            Input.EndFrame();
        }

        /// <summary>Quitting the application: OnApplicationQuit on every script, then every object is destroyed.</summary>
        public static void Quit()
        {
            foreach (MonoBehaviour b in Live()) Send(b, "OnApplicationQuit");
            foreach (GameObject g in RootObjects) g.DestroyNow();
            ProcessDestroys(true);
        }

        /// <summary>An empty scene (between two runs of the host in one process; the clock goes on, as a game's does).</summary>
        public static void Reset()
        {
            foreach (GameObject g in RootObjects) g.DestroyNow();
            s_objects.Clear();
            s_behaviours.Clear();
            s_coroutines.Clear();
            s_destroy.Clear();
            Exceptions.Clear();
            s_fixedAccumulator = 0f;
            Input.Reset();
            GUI.Reset();
        }

        private static List<MonoBehaviour> Live()
        {
            s_behaviours.RemoveAll(b => b.m_Destroyed);
            return s_behaviours.Where(b => b.gameObject != null && b.isActiveAndEnabled).ToList();
        }

        /// <summary>Calls <paramref name="message"/> on each live script, Start first where it has not run.</summary>
        private static void Broadcast(string message)
        {
            foreach (MonoBehaviour b in Live())
            {
                if (!b.isActiveAndEnabled) continue;
                if (!b.m_Started)
                {
                    b.m_Started = true;
                    object r = Send(b, "Start");
                    if (r is IEnumerator routine) b.StartCoroutine(routine);
                }
                if (message != null && b.isActiveAndEnabled) Send(b, message);
            }
        }

        private static MethodInfo Find(Type type, string message)
        {
            if (s_methods.TryGetValue((type, message), out MethodInfo m)) return m;
            for (Type t = type; t != null && m == null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly,
                    null, Type.EmptyTypes, null);
            return s_methods[(type, message)] = m;
        }

        /// <summary>Runs one of a script's engine messages, logging what it throws as the engine does.</summary>
        internal static object Send(Behaviour b, string message)
        {
            MethodInfo m = Find(b.GetType(), message);
            if (m == null) return null;
            try
            {
                return m.Invoke(b, null);
            }
            catch (TargetInvocationException ex)
            {
                Report(ex.InnerException, $"{b.GetType().Name}.{message}");
                return null;
            }
        }

        private static void Report(Exception ex, string where)
        {
            Exceptions.Add(ex);
            Log($"[Exception] {where}: {ex}");
        }

        // ---- coroutines ----

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            var c = new Coroutine { Owner = owner, Routine = routine };
            s_coroutines.Add(c);
            Step(c);
            return c;
        }

        internal static void StopCoroutine(Coroutine c)
        {
            if (c == null) return;
            c.Done = true;
            s_coroutines.Remove(c);
        }

        internal static void StopCoroutinesOf(GameObject go)
        {
            foreach (Coroutine c in s_coroutines.Where(c => c.Owner.gameObject == go).ToList()) StopCoroutine(c);
        }

        private static void ResumeCoroutines(bool fixedStep)
        {
            foreach (Coroutine c in s_coroutines.ToList())
            {
                if (c.Done || c.WaitsForFixed != fixedStep || !c.Owner || c.Ready != null && !c.Ready()) continue;
                Step(c);
            }
        }

        /// <summary>Runs a routine to its next yield and reads what it waits for.</summary>
        private static void Step(Coroutine c)
        {
            bool more;
            try
            {
                more = c.Routine.MoveNext();
            }
            catch (Exception ex)
            {
                Report(ex, $"coroutine of {c.Owner?.GetType().Name}");
                more = false;
            }
            if (!more || c.Done)
            {
                StopCoroutine(c);
                return;
            }
            c.WaitsForFixed = false;
            c.Ready = null;
            switch (c.Routine.Current)
            {
                case WaitForSeconds w:
                    float at = Time.time + w.Seconds;
                    c.Ready = () => Time.time >= at;
                    break;
                case WaitForFixedUpdate _:
                    c.WaitsForFixed = true;
                    break;
                case IEnumerator nested:
                    Coroutine child = StartCoroutine(c.Owner, nested);
                    c.Ready = () => child.Done;
                    break;
                case Coroutine other:
                    c.Ready = () => other.Done;
                    break;
                case AsyncOperation op:
                    c.Ready = () => op.isDone;
                    break;
            }
        }

        // ---- Destroy ----

        internal static void ScheduleDestroy(Object obj, float delay) => s_destroy.Add((obj, Time.time + delay));

        /// <summary>True when obj's own Destroy falls due at this frame's end.</summary>
        internal static bool DestroyDue(Object obj) => s_destroy.Exists(d => ReferenceEquals(d.obj, obj) && d.at <= Time.time + 1e-4f);

        private static void ProcessDestroys(bool all)
        {
            foreach (var d in s_destroy.ToList())
            {
                if (!all && d.at > Time.time + 1e-4f) continue;
                s_destroy.Remove(d);
                if (d.obj) d.obj.DestroyNow();
            }
        }
    }

    public static class Time
    {
        private static float s_deltaTime = EngineLoop.FrameTime;
        private static double s_clock;
        internal static bool InFixedStep;

        public static float time => (float)s_clock;
        /// <summary>
        /// The stub has no time scale, so unscaled time is always the same as scaled time, unlike
        /// Unity, where Time.timeScale can make them differ.
        /// </summary>
        public static float unscaledTime => time;
        public static float deltaTime => InFixedStep ? fixedDeltaTime : s_deltaTime;
        public static float unscaledDeltaTime => s_deltaTime;
        public static float fixedDeltaTime { get; set; } = 0.02f;

        internal static void Advance(float dt)
        {
            s_deltaTime = dt;
            s_clock += dt;
        }
    }
}
