// Stand-in for Unity's player loop (UnityEngine core), written here from the game's callers; not the maker's code.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    /// <summary>The frame loop that host/ and tests drive: boot, frames on simulated time, reset.</summary>
    public static class EngineLoop
    {
        /// <summary>Each frame, after Time advanced, before FixedUpdate.</summary>
        public static event Action FrameStarted;
        /// <summary>After each FixedUpdate pass, before WaitForFixedUpdate resumes.</summary>
        public static event Action FixedStepped;
        /// <summary>After LateUpdate, end-of-frame coroutines and deferred destroys.</summary>
        public static event Action FrameEnded;
        /// <summary>Raised by Reset after every object is gone: stub folders clear their statics.</summary>
        public static event Action Resetting;

        /// <summary>Set by Application.Quit once no wantsToQuit handler refused.</summary>
        public static bool QuitRequested { get; internal set; }

        // Every live GameObject and component, in creation order (Find* walk these).
        internal static readonly List<GameObject> Objects = new List<GameObject>();
        internal static readonly List<Component> Live = new List<Component>();
        // MonoBehaviours that receive frame messages, sorted by [DefaultExecutionOrder] then creation.
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> pendingStarts = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        static readonly List<Object> destroyQueue = new List<Object>();
        static readonly List<KeyValuePair<Object, double>> delayedDestroys = new List<KeyValuePair<Object, double>>();
        static readonly Dictionary<(Type, string), (MethodInfo m, bool arg)> methods = new Dictionary<(Type, string), (MethodInfo, bool)>();
        static readonly Dictionary<Type, int> orders = new Dictionary<Type, int>();
        static long nextSeq;

        /// <summary>Runs the game assembly's [RuntimeInitializeOnLoadMethod] hooks around loading the first scene.</summary>
        public static void Boot(Assembly game, string firstScene)
        {
            SynchronizationContext.SetSynchronizationContext(context);
            var hooks = game.GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                .Select(m => (m, a: m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>()))
                .Where(x => x.a != null)
                .ToList();
            void Run(RuntimeInitializeLoadType when)
            {
                foreach (var h in hooks.Where(x => x.a.loadType == when)) Call(null, h.m, null);
            }
            Run(RuntimeInitializeLoadType.SubsystemRegistration);
            Run(RuntimeInitializeLoadType.AfterAssembliesLoaded);
            // Objects made by BeforeSceneLoad hooks belong to the first scene, as in Unity.
            SceneManager.Open(firstScene);
            Run(RuntimeInitializeLoadType.BeforeSceneLoad);
            SceneManager.Load(firstScene, true);
            Run(RuntimeInitializeLoadType.AfterSceneLoad);
        }

        /// <summary>One frame on simulated time: Time advances by dt*timeScale (unscaled by dt).</summary>
        static readonly MainThreadContext context = new MainThreadContext();

        public static void Frame(float dt)
        {
            SceneManager.LoadPending();
            Time.Advance(dt);
            FrameStarted?.Invoke();
            RunStarts();
            while (Time.fixedTimeD + Time.fixedDeltaTime <= Time.timeD + 1e-7)
            {
                Time.fixedTimeD += Time.fixedDeltaTime;
                RunStarts();
                Time.inFixedStep = true;
                foreach (var b in behaviours.ToArray()) if (b.Ticks) Send(b, "FixedUpdate");
                FixedStepped?.Invoke();
                Resume(Coroutine.Wait.FixedUpdate);
                Time.inFixedStep = false;
            }
            RunStarts();
            foreach (var b in behaviours.ToArray()) if (b.Ticks) Send(b, "Update");
            Resume(Coroutine.Wait.Frame);
            context.Drain();
            foreach (var b in behaviours.ToArray()) if (b.Ticks) Send(b, "LateUpdate");
            RunDestroys();
            Resume(Coroutine.Wait.EndOfFrame);
            RunDestroys();
            FrameEnded?.Invoke();
        }

        /// <summary>Tests: destroys every object (DontDestroyOnLoad too) and clears scenes, time and the game-facing
        /// events (sceneLoaded, activeSceneChanged, wantsToQuit), as a fresh run would have them. Registered scenes stay.</summary>
        public static void Reset()
        {
            foreach (var go in Objects.Where(g => g.transform.parent == null).ToArray()) Object.DestroyImmediate(go);
            Objects.Clear();
            Live.Clear();
            behaviours.Clear();
            pendingStarts.Clear();
            Coroutines.Clear();
            destroyQueue.Clear();
            delayedDestroys.Clear();
            SceneManager.ResetState();
            Application.ResetState();
            Time.ResetState();
            PlayerPrefs.ResetState();
            Screen.ResetState();
            Resources.ResetState();
            Object.ResetState();
            QuitRequested = false;
            context.Clear();
            Resetting?.Invoke();
        }

        /// <summary>GameObject.SendMessage as physics needs it: calls the named method (with arg, or none)
        /// on every MonoBehaviour of an active GameObject, disabled ones included.</summary>
        internal static void SendMessageTo(GameObject go, string message, object arg)
        {
            if (!go || !go.activeInHierarchy) return;
            foreach (var c in go.components.ToArray())
                if (c is MonoBehaviour mb && mb) Send(mb, message, arg);
        }

        // ---- behaviours and messages ----

        internal static long NextSeq() => ++nextSeq;

        internal static void AddBehaviour(MonoBehaviour b)
        {
            int order = OrderOf(b.GetType());
            b.order = order;
            // Equal orders keep creation order here; Unity guarantees no order among them.
            int i = behaviours.Count;
            while (i > 0 && behaviours[i - 1].order > order) i--;
            behaviours.Insert(i, b);
        }

        internal static void RemoveBehaviour(MonoBehaviour b)
        {
            behaviours.Remove(b);
            pendingStarts.Remove(b);
        }

        internal static void QueueStart(MonoBehaviour b)
        {
            if (!pendingStarts.Contains(b)) pendingStarts.Add(b);
        }

        static int OrderOf(Type t)
        {
            if (!orders.TryGetValue(t, out int o))
                orders[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(true)?.order ?? 0;
            return o;
        }

        static void RunStarts()
        {
            while (pendingStarts.Count > 0)
            {
                var batch = pendingStarts.OrderBy(b => b.order).ThenBy(b => b.seq).ToArray();
                pendingStarts.Clear();
                foreach (var b in batch)
                {
                    // A behaviour disabled before its Start gets it when enabled again.
                    if (b.started || !b || !b.isActiveAndEnabled) continue;
                    b.started = true;
                    if (Send(b, "Start") is System.Collections.IEnumerator e) b.StartCoroutine(e);
                }
            }
        }

        /// <summary>Calls a message (found by reflection, most-derived, public or private) if the behaviour has it.</summary>
        internal static object Send(MonoBehaviour b, string name, object arg = null)
        {
            var (m, takesArg) = Find(b.GetType(), name);
            if (m == null) return null;
            return Call(b, m, takesArg ? new[] { arg } : null);
        }

        static (MethodInfo, bool) Find(Type type, string name)
        {
            if (methods.TryGetValue((type, name), out var found)) return found;
            MethodInfo m = null;
            for (var t = type; m == null && t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= 1);
            return methods[(type, name)] = (m, m != null && m.GetParameters().Length == 1);
        }

        static object Call(object target, MethodInfo m, object[] args)
        {
            try
            {
                return m.Invoke(target, args);
            }
            catch (TargetInvocationException e)
            {
                // As in Unity: an exception in a message is logged and the loop goes on.
                Debug.LogException(e.InnerException ?? e);
            }
            catch (ArgumentException e)
            {
                Debug.LogException(e);
            }
            return null;
        }

        // ---- coroutines ----

        static void Resume(Coroutine.Wait kind)
        {
            foreach (var c in Coroutines.ToArray())
                if (c.wait == kind && c.Ready()) c.Step();
            Coroutines.RemoveAll(c => c.done);
        }

        // ---- destroy ----

        internal static void QueueDestroy(Object o, float delay)
        {
            if (delay > 0f) delayedDestroys.Add(new KeyValuePair<Object, double>(o, Time.timeD + delay));
            else if (!destroyQueue.Contains(o)) destroyQueue.Add(o);
        }

        static void RunDestroys()
        {
            for (int i = delayedDestroys.Count - 1; i >= 0; i--)
            {
                if (delayedDestroys[i].Value > Time.timeD) continue;
                if (!destroyQueue.Contains(delayedDestroys[i].Key)) destroyQueue.Add(delayedDestroys[i].Key);
                delayedDestroys.RemoveAt(i);
            }
            while (destroyQueue.Count > 0)
            {
                var batch = destroyQueue.ToArray();
                destroyQueue.Clear();
                foreach (var o in batch) if (o) Object.DestroyImmediate(o);
            }
        }
    }
}
