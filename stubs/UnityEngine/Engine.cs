// Stand-in for the Unity engine's player loop. Engine is not Unity API: the host program and tests
// drive frames through it. Each frame runs, in Unity's order: time, actions posted from other
// threads, Start, Update, coroutines, then the destruction of objects passed to Destroy.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;

namespace UnityEngine
{
    public static class Engine
    {
        const float MaximumDeltaTime = 1f / 3f;

        static readonly object postLock = new object();
        static List<Action> posted = new List<Action>();

        internal static readonly List<GameObject> objects = new List<GameObject>();
        static readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
        static readonly List<Coroutine> coroutines = new List<Coroutine>();
        static List<Object> pendingDestroy = new List<Object>();

        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        static double lastFrameSeconds;
        static int frameCount;
        static volatile bool hasQuit;
        static volatile int scene;

        public static bool HasQuit { get { return hasQuit; } }

        internal static int Scene { get { return scene; } }

        internal static float Realtime { get { return (float)clock.Elapsed.TotalSeconds; } }

        public static void Frame()
        {
            double now = clock.Elapsed.TotalSeconds;
            float delta = Math.Min((float)(now - lastFrameSeconds), MaximumDeltaTime);
            lastFrameSeconds = now;
            frameCount++;
            Time.deltaTime = delta;
            Time.time += delta;

            List<Action> actions;
            lock (postLock)
            {
                actions = posted;
                posted = new List<Action>();
            }
            foreach (Action action in actions)
                Call(action);

            // Indexed, so behaviours added by a Start are started in this frame too.
            for (int i = 0; i < behaviours.Count; i++)
            {
                MonoBehaviour behaviour = behaviours[i];
                if (!behaviour.started && IsLive(behaviour))
                {
                    behaviour.started = true;
                    Call(behaviour.start);
                }
            }
            foreach (MonoBehaviour behaviour in behaviours.ToArray())
            {
                if (behaviour.started && IsLive(behaviour))
                    Call(behaviour.update);
            }

            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (!coroutine.finished && IsWaitOver(coroutine))
                    Step(coroutine);
            }

            DestroyPending();
        }

        public static void Post(Action action)
        {
            lock (postLock)
                posted.Add(action);
        }

        public static void Run()
        {
            var pace = System.Diagnostics.Stopwatch.StartNew();
            while (!hasQuit)
            {
                Frame();
                if (!hasQuit)
                    Pace(pace);
            }
        }

        public static bool RunUntil(Func<bool> condition, float timeoutSeconds)
        {
            var total = System.Diagnostics.Stopwatch.StartNew();
            var pace = System.Diagnostics.Stopwatch.StartNew();
            while (true)
            {
                bool met = condition();
                if (met || hasQuit)
                    return met;
                if (total.Elapsed.TotalSeconds >= timeoutSeconds)
                    return false;
                Frame();
                Pace(pace);
            }
        }

        public static void Reset()
        {
            lock (postLock)
                posted = new List<Action>();
            // Like a scene unload: references kept elsewhere now compare equal to null.
            foreach (GameObject gameObject in objects)
            {
                gameObject.destroyed = true;
                foreach (Component component in gameObject.components)
                    component.destroyed = true;
            }
            objects.Clear();
            behaviours.Clear();
            foreach (Coroutine coroutine in coroutines)
                coroutine.finished = true;
            coroutines.Clear();
            pendingDestroy = new List<Object>();
            EventSystems.EventSystem.current = null;
            Application.ForgetQuitHandlers();
            hasQuit = false;
            Time.time = 0f;
            Time.deltaTime = 0f;
            frameCount = 0;
            clock.Restart();
            lastFrameSeconds = 0;
            scene++;
        }

        internal static void Quit()
        {
            hasQuit = true;
        }

        static void Pace(System.Diagnostics.Stopwatch pace)
        {
            // A targetFrameRate of zero or less paces frames at 60 a second, whereas Unity's
            // desktop player then runs as fast as it can unless vSync limits it.
            int rate = Application.targetFrameRate > 0 ? Application.targetFrameRate : 60;
            double wait = 1000.0 / rate - pace.Elapsed.TotalMilliseconds;
            if (wait > 0)
                Thread.Sleep((int)Math.Ceiling(wait));
            pace.Restart();
        }

        static void Call(Action action)
        {
            if (action == null)
                return;
            try
            {
                action();
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
            }
        }

        static bool IsLive(MonoBehaviour behaviour)
        {
            return !behaviour.destroyed && behaviour.enabled && behaviour.gameObject.activeInHierarchy;
        }

        // MARK: - Components

        internal static void AddBehaviour(MonoBehaviour behaviour)
        {
            behaviour.start = Message(behaviour, "Start");
            behaviour.update = Message(behaviour, "Update");
            behaviour.onEnable = Message(behaviour, "OnEnable");
            behaviours.Add(behaviour);
            // Only Start, Update and OnEnable are bound, so unlike Unity this stub never calls
            // Awake, LateUpdate, OnDisable or OnDestroy. OnEnable runs at once on an active
            // object, as Unity's AddComponent does after Awake.
            if (behaviour.gameObject.activeInHierarchy)
                Call(behaviour.onEnable);
        }

        /// <summary>
        /// Unity's message methods: a parameterless void method of that name, public or not, declared
        /// by the script's class or a base class below MonoBehaviour.
        /// </summary>
        static Action Message(MonoBehaviour behaviour, string name)
        {
            for (Type type = behaviour.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                // A Start or Update returning IEnumerator is not bound, since only void methods
                // qualify, whereas Unity runs an IEnumerator Start as a coroutine.
                if (method != null && method.ReturnType == typeof(void))
                    return (Action)Delegate.CreateDelegate(typeof(Action), behaviour, method);
            }
            return null;
        }

        internal static void BehaviourEnabled(Behaviour behaviour)
        {
            var script = behaviour as MonoBehaviour;
            if (script != null && !script.destroyed && script.gameObject.activeInHierarchy)
                Call(script.onEnable);
        }

        /// <summary>
        /// Called after activeSelf or the parent of a GameObject changed: becoming active calls OnEnable
        /// below it, becoming inactive stops the coroutines of its scripts.
        /// </summary>
        internal static void ActiveChanged(GameObject gameObject, bool wasActiveInHierarchy)
        {
            bool active = gameObject.activeInHierarchy;
            if (active == wasActiveInHierarchy)
                return;
            if (active)
                EnableTree(gameObject);
            else
                StopCoroutines(c => !c.owner.gameObject.activeInHierarchy);
        }

        static void EnableTree(GameObject gameObject)
        {
            if (!gameObject.activeSelf)
                return;
            foreach (Component component in gameObject.components.ToArray())
            {
                var script = component as MonoBehaviour;
                if (script != null && script.enabled && !script.destroyed)
                    Call(script.onEnable);
            }
            foreach (Transform child in gameObject.transform.children.ToArray())
                EnableTree(child.gameObject);
        }

        internal static void Destroy(Object obj)
        {
            if ((object)obj != null && !obj.destroyed && !pendingDestroy.Contains(obj))
                pendingDestroy.Add(obj);
        }

        static void DestroyPending()
        {
            if (pendingDestroy.Count == 0)
                return;
            List<Object> list = pendingDestroy;
            pendingDestroy = new List<Object>();
            foreach (Object obj in list)
            {
                // A Transform given to Destroy is skipped without a message, whereas Unity logs an
                // error that a Transform can't be destroyed.
                var gameObject = obj as GameObject;
                if (gameObject != null)
                {
                    Transform parent = gameObject.transform.parent;
                    if ((object)parent != null)
                        parent.children.Remove(gameObject.transform);
                    DestroyTree(gameObject);
                }
                else if (!(obj is Transform) && !obj.destroyed)
                {
                    var component = (Component)obj;
                    component.gameObject.components.Remove(component);
                    DestroyComponent(component);
                }
            }
            StopCoroutines(c => c.owner.destroyed);
        }

        static void DestroyTree(GameObject gameObject)
        {
            foreach (Transform child in gameObject.transform.children)
                DestroyTree(child.gameObject);
            foreach (Component component in gameObject.components)
                DestroyComponent(component);
            objects.Remove(gameObject);
            gameObject.destroyed = true;
        }

        static void DestroyComponent(Component component)
        {
            component.destroyed = true;
            var script = component as MonoBehaviour;
            if (script != null)
                behaviours.Remove(script);
        }

        // MARK: - Coroutines

        internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            if (!owner.gameObject.activeInHierarchy)
            {
                Debug.LogError(string.Format("Coroutine couldn't be started because the the game object '{0}' is inactive!", owner.name));
                return null;
            }
            var coroutine = new Coroutine(owner, routine);
            coroutines.Add(coroutine);
            Step(coroutine);
            return coroutine;
        }

        internal static void StopCoroutine(MonoBehaviour owner, Coroutine coroutine)
        {
            if ((object)coroutine != null && ReferenceEquals(coroutine.owner, owner) && !coroutine.finished)
                Finish(coroutine);
        }

        static void StopCoroutines(Predicate<Coroutine> match)
        {
            foreach (Coroutine coroutine in coroutines.ToArray())
            {
                if (match(coroutine))
                    Finish(coroutine);
            }
        }

        static void Finish(Coroutine coroutine)
        {
            coroutine.finished = true;
            coroutines.Remove(coroutine);
        }

        /// <summary>
        /// A coroutine that runs to its end resumes the one waiting for it at once, as in Unity.
        /// </summary>
        static void Complete(Coroutine coroutine)
        {
            Finish(coroutine);
            Coroutine waiter = coroutine.waiter;
            if (waiter != null && !waiter.finished && ReferenceEquals(waiter.wait, coroutine))
                Step(waiter);
        }

        /// <summary>
        /// Runs the routine up to its next yield and records what it waits for; a yielded IEnumerator
        /// starts at once as a child coroutine that the parent waits for.
        /// </summary>
        static void Step(Coroutine coroutine)
        {
            bool more;
            try
            {
                more = coroutine.routine.MoveNext();
            }
            catch (Exception e)
            {
                Debug.LogError(e.ToString());
                more = false;
            }
            // Stopped from inside (StopCoroutine, SetActive(false)): what it yielded is ignored.
            if (coroutine.finished)
                return;
            if (!more)
            {
                Complete(coroutine);
                return;
            }
            object instruction = coroutine.routine.Current;
            var nested = instruction as IEnumerator;
            if (nested != null)
                instruction = StartCoroutine(coroutine.owner, nested);
            var child = instruction as Coroutine;
            if (child != null && !child.finished)
                child.waiter = coroutine;
            coroutine.wait = instruction;
            coroutine.yieldFrame = frameCount;
            var seconds = instruction as WaitForSeconds;
            if (seconds != null)
                coroutine.resumeTime = Time.time + seconds.seconds;
        }

        static bool IsWaitOver(Coroutine coroutine)
        {
            // Nothing resumes in the frame it yielded in.
            if (frameCount <= coroutine.yieldFrame)
                return false;
            object wait = coroutine.wait;
            if (wait is WaitForSeconds)
                return Time.time >= coroutine.resumeTime;
            var child = wait as Coroutine;
            if (child != null)
                return child.finished;
            var operation = wait as AsyncOperation;
            if (operation != null)
                return operation.isDone;
            return true;
        }
    }
}
