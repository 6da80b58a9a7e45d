// The stand-in engine's player loop: what the engine does between the host's frames. It sends the MonoBehaviour
// messages, steps coroutines, physics and audio, applies Destroy and scene loads. Host-facing, not a Unity type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

[assembly: InternalsVisibleTo("BepInEx")]
[assembly: InternalsVisibleTo("Game")]
[assembly: InternalsVisibleTo("host")]
[assembly: InternalsVisibleTo("Tests")]

namespace StandIn
{
    public static partial class Engine
    {
        public const int FramesPerSecond = 60;

        // Scene name -> what the game builds when that scene loads.
        public static readonly Dictionary<string, Action> SceneBuilders = new Dictionary<string, Action>();

        static readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        static readonly List<MonoBehaviour> ToStart = new List<MonoBehaviour>();
        static readonly List<(Object obj, float at)> ToDestroy = new List<(Object, float)>();

        // Back to an empty engine: every object destroyed, time at zero, no scene.
        public static void Reset()
        {
            foreach (Object o in Object.Live.ToArray())
                if (!o.Destroyed && (o is GameObject g ? g.transform.parent == null : !(o is Component))) DestroyNow(o);
            Object.Live.Clear();
            Behaviours.Clear();
            ToStart.Clear();
            ToDestroy.Clear();
            SceneBuilders.Clear();
            PhysicsWorld.Reset();
            AudioWorld.Sources.Clear();
            ParticleWorld.Systems.Clear();
            Time.FrameTime = Time.FrameDelta = Time.FixedTimeValue = Time.Unscaled = Time.UnscaledDelta = 0f;
            Time.frameCount = 0;
            UnityEngine.Random.InitState(UnityEngine.Random.DefaultSeed);
            Time.timeScale = 1f;
            Time.fixedDeltaTime = 0.02f;
            Time.maximumDeltaTime = 0.3333333f;
            PlayerLoop.Reset();
            RenderPipelineManager.Reset();
            SceneManager.Reset();
            Application.LogHandlers = null;
        }

        public static void LoadScene(string name)
        {
            SceneManager.LoadScene(name);
            SceneManager.ApplyPending();
        }

        public static void Run(float seconds)
        {
            int frames = Mathf.RoundToInt(seconds * FramesPerSecond);
            for (int i = 0; i < frames; i++) Frame();
        }

        // One frame: the current player loop's systems in order, the FixedUpdate phase once per due fixed step.
        public static void Frame()
        {
            AwaitWorkers();
            foreach (PlayerLoopSystem phase in PlayerLoop.GetCurrentPlayerLoop().subSystemList ?? new PlayerLoopSystem[0])
            {
                if (phase.type != typeof(UnityEngine.PlayerLoop.FixedUpdate)) { RunSystem(phase); continue; }
                while (Time.timeScale > 0f && Time.FixedTimeValue + Time.fixedDeltaTime <= Time.FrameTime + 1e-5f)
                {
                    Time.FixedTimeValue += Time.fixedDeltaTime;
                    Time.InFixedStep = true;
                    try { RunSystem(phase); }
                    finally { Time.InFixedStep = false; }
                }
            }
        }

        static void RunSystem(PlayerLoopSystem system)
        {
            system.updateDelegate?.Invoke();
            foreach (PlayerLoopSystem sub in system.subSystemList ?? new PlayerLoopSystem[0]) RunSystem(sub);
        }

        static PlayerLoopSystem Step<T>(PlayerLoopSystem.UpdateFunction run) => new PlayerLoopSystem { type = typeof(T), updateDelegate = run };
        static PlayerLoopSystem Phase<T>(params PlayerLoopSystem[] steps) => new PlayerLoopSystem { type = typeof(T), subSystemList = steps };

        // The engine's own frame as a player loop.
        internal static PlayerLoopSystem DefaultPlayerLoop() => new PlayerLoopSystem
        {
            subSystemList = new[]
            {
                Phase<Initialization>(Step<Initialization.TimeUpdate>(AdvanceTime)),
                Phase<EarlyUpdate>(Step<EarlyUpdate.ScriptRunDelayedStartupFrame>(RunStarts)),
                Phase<UnityEngine.PlayerLoop.FixedUpdate>(
                    Step<UnityEngine.PlayerLoop.FixedUpdate.ScriptRunBehaviourFixedUpdate>(() => Send("FixedUpdate")),
                    Step<UnityEngine.PlayerLoop.FixedUpdate.PhysicsFixedUpdate>(() => PhysicsWorld.Step(Time.fixedDeltaTime)),
                    Step<UnityEngine.PlayerLoop.FixedUpdate.ScriptRunDelayedFixedFrameRate>(() => StepCoroutines(Coroutine.Phase.FixedUpdate))),
                Phase<PreUpdate>(Step<PreUpdate.NewInputUpdate>(StandIn.Input.BeginFrame)),
                Phase<UnityEngine.PlayerLoop.Update>(
                    Step<UnityEngine.PlayerLoop.Update.ScriptRunBehaviourUpdate>(() => Send("Update")),
                    Step<UnityEngine.PlayerLoop.Update.ScriptRunDelayedDynamicFrameRate>(() => StepCoroutines(Coroutine.Phase.Update))),
                Phase<PreLateUpdate>(Step<PreLateUpdate.ScriptRunBehaviourLateUpdate>(() => Send("LateUpdate"))),
                Phase<PostLateUpdate>(
                    Step<PostLateUpdate.FinishFrameRendering>(RenderPipelineManager.RenderFrame),
                    Step<PostLateUpdate.UpdateAudio>(() => AudioWorld.Tick(1f / FramesPerSecond)),
                    Step<PostLateUpdate.ParticleSystemEndUpdateAll>(() => ParticleWorld.Tick(Time.deltaTime)),
                    Step<PostLateUpdate.ScriptRunDelayedEndOfFrame>(() => StepCoroutines(Coroutine.Phase.EndOfFrame)),
                    Step<PostLateUpdate.ProcessDestroysAndLoads>(() => { ApplyDestroys(); SceneManager.ApplyPending(); })),
            }
        };

        /// <summary>
        /// Every frame advances exactly 1/60 s however long it really took, where Unity measures
        /// the real frame time; with timeScale 0.5, deltaTime is 1/60 × 0.5 ≈ 0.0083 s, and
        /// maximumDeltaTime clamps only if it is set below 1/60.
        /// </summary>
        static void AdvanceTime()
        {
            float dt = 1f / FramesPerSecond;
            Time.frameCount++;
            Time.UnscaledDelta = dt;
            Time.Unscaled += dt;
            Time.FrameDelta = Mathf.Min(dt, Time.maximumDeltaTime) * Time.timeScale;
            Time.FrameTime += Time.FrameDelta;
        }

        static IEnumerable<MonoBehaviour> Running()
            => Behaviours.ToArray().Where(b => b.Started && !b.Destroyed && b.isActiveAndEnabled);

        static void Send(string message)
        {
            foreach (MonoBehaviour b in Running())
                if (b.isActiveAndEnabled) Messages.Send(b, message, null);
        }

        static void RunStarts()
        {
            while (ToStart.Count > 0)
            {
                MonoBehaviour[] batch = ToStart.ToArray();
                ToStart.Clear();
                foreach (MonoBehaviour b in batch)
                {
                    if (b.Destroyed || b.Started || !b.isActiveAndEnabled) continue;
                    b.Started = true;
                    Messages.Send(b, "Start", null);
                }
            }
        }

        static void StepCoroutines(Coroutine.Phase phase)
        {
            foreach (MonoBehaviour b in Behaviours.ToArray())
            {
                if (b.Destroyed || b.Routines.Count == 0) continue;
                foreach (Coroutine c in b.Routines.ToArray())
                    if (c.Ready(phase)) c.Step();
            }
        }

        // --- object lifecycle, called by the engine types ---

        internal static void ComponentAdded(Component c)
        {
            if (!(c is MonoBehaviour mb)) return;
            int order = Order(mb);
            int at = Behaviours.FindIndex(b => Order(b) > order);
            if (at < 0) Behaviours.Add(mb); else Behaviours.Insert(at, mb);
            if (c.gameObject.activeInHierarchy) Wake(mb);
        }

        static int Order(MonoBehaviour b)
            => b.GetType().GetCustomAttributes(typeof(DefaultExecutionOrder), true).FirstOrDefault() is DefaultExecutionOrder o ? o.order : 0;

        static void Wake(MonoBehaviour mb)
        {
            if (!mb.Awoken)
            {
                mb.Awoken = true;
                Messages.Send(mb, "Awake", null);
            }
            if (mb.isActiveAndEnabled)
            {
                Messages.Send(mb, "OnEnable", null);
                if (!mb.Started) ToStart.Add(mb);
            }
        }

        internal static void ActiveChanged(GameObject go, bool active)
        {
            foreach (MonoBehaviour mb in go.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (mb.Destroyed || mb.gameObject.activeInHierarchy != active) continue;
                if (active) Wake(mb);
                else if (mb.Awoken && mb.enabled)
                {
                    mb.StopAllCoroutines();
                    Messages.Send(mb, "OnDisable", null);
                }
            }
        }

        internal static void EnabledChanged(Behaviour b, bool enabled)
        {
            if (!(b is MonoBehaviour mb)) return;
            Messages.Send(mb, enabled ? "OnEnable" : "OnDisable", null);
            if (enabled && !mb.Started) ToStart.Add(mb);
        }

        internal static void QueueDestroy(Object obj, float delay)
        {
            obj.DestroyQueued = delay <= 0f;
            ToDestroy.Add((obj, Time.time + delay));
        }

        static void ApplyDestroys()
        {
            foreach (var (obj, at) in ToDestroy.ToArray())
            {
                if (at > Time.time) continue;
                ToDestroy.Remove((obj, at));
                if (!obj.Destroyed) DestroyNow(obj);
            }
        }

        internal static void DestroyNow(Object obj)
        {
            if (obj.Destroyed) return;
            if (obj is GameObject go)
            {
                foreach (Transform child in go.transform.Children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in Enumerable.Reverse(go.Components.ToArray())) DestroyComponent(c);
                go.transform.SetParent(null, false);
                go.transform.Destroyed = true;
                Object.Live.Remove(go.transform);
            }
            else if (obj is Transform t)
            {
                // Destroying a Transform destroys its whole GameObject here, where Unity refuses
                // and logs an error telling the caller to destroy the GameObject instead.
                DestroyNow(t.gameObject);
                return;
            }
            else if (obj is Component c)
            {
                DestroyComponent(c);
                c.gameObject.Components.Remove(c);
                return;
            }
            obj.Destroyed = true;
            Object.Live.Remove(obj);
            obj.OnDestroyed();
        }

        static void DestroyComponent(Component c)
        {
            if (c.Destroyed || c is Transform) return;
            if (c is MonoBehaviour mb)
            {
                mb.StopAllCoroutines();
                if (mb.Awoken && mb.isActiveAndEnabled) Messages.Send(mb, "OnDisable", null);
                if (mb.Awoken) Messages.Send(mb, "OnDestroy", null);
                Behaviours.Remove(mb);
            }
            c.Destroyed = true;
            Object.Live.Remove(c);
            c.OnDestroyed();
        }
    }
}
