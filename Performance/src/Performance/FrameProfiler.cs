/*
 * Times Unity's frame by inserting marker systems into the player loop: a marker before each step
 * and one closing each phase. Each marker charges the time since the previous marker to the step
 * that was open. The first marker of the loop marks a frame boundary and folds that frame into
 * per-window totals. Tick starts or stops everything when the Enabled setting changes, and calls
 * Report once the interval has passed. Report logs step, phase, memory and GC figures, plus camera
 * and optional script timings gathered by the nested classes, then ResetWindow clears all shared
 * static counters for the next window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using BepInEx.Configuration;
using HarmonyLib;
using Jundroo.Packages;
using Unity.Jobs.LowLevel.Unsafe;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.Scripting;
using Object = UnityEngine.Object;

namespace Performance {
// Measurement only: where does the remaining frame time go? Instruments Unity's player loop (each step's time every frame,
// allocations, GCs, summarised on an interval) and each camera's render (which ones, and what one capture costs); the census side
// describes the scene and the settings in effect. Everything goes to the log. Off by default; turning it off removes the player-loop
// markers and the camera hooks.
internal static class FrameProfiler {
    /// <summary>
    /// Assigned only in Bind; Tick reads them, so Bind has to run before the first Tick or Enabled
    /// is still null.
    /// </summary>
    internal static ConfigEntry<bool> Enabled, TimeScripts;
    internal static ConfigEntry<int> IntervalSeconds;

    public static void Bind(ConfigFile config) {
        Enabled = config.Bind("Diagnostics", "FrameProfiler", false,
            "Measurement only: every interval, write to the BepInEx log where each frame's time goes (each step of Unity's frame, each camera, memory allocations, " +
            "the settings in effect and what is in the scene). Changes nothing in the game. Turn it on, fly for a few minutes, then send BepInEx/LogOutput.log.");
        TimeScripts = config.Bind("Diagnostics", "FrameProfilerScripts", false,
            "With the profiler on, also time the game's own per-frame scripts by type (adds a little overhead of its own, shown in the log). " +
            "Takes a few seconds to set up the first time.");
        IntervalSeconds = config.Bind("Diagnostics", "FrameProfilerInterval", 60, new ConfigDescription("Seconds between summaries.",
            new AcceptableValueRange<int>(10, 600), "valdaren:unit= s"));
    }

    /// <summary>
    /// Acts on a change of Enabled rather than its level: _wasEnabled starts false, so the first
    /// Tick that sees true calls Start, and a later false calls Stop. Report uses unscaled time, so
    /// a time scale of 0 or a slowed game does not stretch the interval.
    /// </summary>
    public static void Tick() {
        var on = Enabled.Value;
        if (on != _wasEnabled) {
            _wasEnabled = on;
            if (on) Start(); else Stop();
        }
        if (!on) return;
        // Started stays true once set, so script patching is set up only once per session.
        // Clearing FrameProfilerScripts afterwards stops nothing.
        if (TimeScripts.Value && !ScriptTimers.Started) ScriptTimers.Start();
        if (Time.unscaledTime >= _nextReport) Report();
    }

    #region Frame timing
    /// <summary>
    /// Converts Stopwatch ticks to milliseconds. With a Frequency of 10,000,000, one tick is 0.0001
    /// ms, so 16,700 ticks is 1.67 ms.
    /// </summary>
    static readonly double TickMs = 1000.0 / Stopwatch.Frequency;
    /// <summary>
    /// Steps past this count stay in the loop but get no marker, so their time is added to
    /// whichever step's marker ran last before them.
    /// </summary>
    private const int MaxSystems = 256;
    static readonly string[] Names = new string[MaxSystems];       // "PhaseName.SystemName", filled as the markers go in
    /// <summary>
    /// All indexed by step id. FrameTicks and FrameCalls hold the frame in progress, WindowTicks
    /// and WindowCalls the sums over the window, and MaxTicks and MaxCalls the worst single frame
    /// in the window.
    /// </summary>
    static readonly long[] FrameTicks = new long[MaxSystems], WindowTicks = new long[MaxSystems], MaxTicks = new long[MaxSystems];
    static readonly int[] WindowCalls = new int[MaxSystems], FrameCalls = new int[MaxSystems], MaxCalls = new int[MaxSystems];
    /// <summary>
    /// _systems is the number of ids handed out by the last Install. _open is the step whose
    /// interval is running, or -1 between a phase's closing marker and the next step marker, when
    /// time is charged to nobody.
    /// </summary>
    static int _systems, _open = -1;
    static long _openT;
    static bool _installed;

    // The type every inserted marker carries, so the markers can be told apart and removed again.
    struct PerfMark { }

    static int _frames;
    static long _frameStartT, _windowFrameTicks, _worstFrameTicks;
    static float _windowStart, _nextReport;
    static int _reports;
    static long _lastMem, _allocated;
    static int _lastCollections, _collections;
    static long _gcFrameTicks, _gcFrameMax;
    static int _gcFrames;
    static bool _environmentLogged;
    static bool _wasEnabled;

    /// <summary>
    /// Rebuilds every phase's step list as marker, step, marker, step, and so on, followed by one
    /// closing marker (id -1). Because PlayerLoopSystem is a struct, each edited phase has to be
    /// written back into the array and the whole loop handed to SetPlayerLoop. Ids restart at 0 on
    /// every install, so Names is rewritten and all counters index by the new ids.
    /// </summary>
    static void Install() {
        var loop = PlayerLoop.GetCurrentPlayerLoop();
        var phases = loop.subSystemList;
        if (phases == null) return;
        _systems = 0;
        for (var p = 0; p < phases.Length; p++) {
            var phase = phases[p];
            // A phase with no type still gets a name, because Report splits step names at the
            // first dot to group them by phase.
            var phaseName = phase.type?.Name ?? ("phase" + p);
            var list = new List<PlayerLoopSystem>();
            foreach (var sys in phase.subSystemList ?? Array.Empty<PlayerLoopSystem>()) {
                // Dropping old markers here lets Install run again (after a toggle or from Report)
                // without stacking a second set of markers.
                if (sys.type == typeof(PerfMark)) continue;     // remove a previous install (toggled off and on)
                if (_systems < MaxSystems) {
                    // id is declared inside the loop body, so each lambda captures its own copy
                    // rather than the final count.
                    var id = _systems++;
                    Names[id] = phaseName + "." + (sys.type?.Name ?? "?");
                    list.Add(new PlayerLoopSystem { type = typeof(PerfMark), updateDelegate = () => Hit(id) });
                }
                list.Add(sys);
            }
            // Added even to a phase with no steps, so the last step of every phase is closed at
            // the phase's end.
            list.Add(new PlayerLoopSystem { type = typeof(PerfMark), updateDelegate = () => Hit(-1) });
            phase.subSystemList = list.ToArray();
            phases[p] = phase;
        }
        loop.subSystemList = phases;
        PlayerLoop.SetPlayerLoop(loop);
        _installed = true;
        // Clearing the open interval and the frame start means the first marker after install only
        // records a start time, instead of a frame spanning the time the loop was uninstrumented.
        _open = -1;
        _frameStartT = 0;
    }

    /// <summary>
    /// Removes every PerfMark entry from every phase. The counters are left as they are, and Start
    /// clears them through ResetWindow the next time.
    /// </summary>
    static void Uninstall() {
        if (!_installed) return;
        _installed = false;
        var loop = PlayerLoop.GetCurrentPlayerLoop();
        var phases = loop.subSystemList;
        if (phases == null) return;
        for (var p = 0; p < phases.Length; p++) {
            var phase = phases[p];
            if (phase.subSystemList != null) phase.subSystemList = phase.subSystemList.Where(s => s.type != typeof(PerfMark)).ToArray();
            phases[p] = phase;
        }
        loop.subSystemList = phases;
        PlayerLoop.SetPlayerLoop(loop);
    }

    /// <summary>
    /// Every marker calls this. If step 3's marker fires at timestamp 1000 and step 4's at 1060,
    /// FrameTicks[3] gains 60 ticks. A closing marker (-1) ends the open interval without starting
    /// one or counting a call.
    /// </summary>
    static void Hit(int id) {
        var t = Stopwatch.GetTimestamp();
        if (_open >= 0) FrameTicks[_open] += t - _openT;
        if (id == 0) EndFrame(t);       // the main thread's first step of a frame: that frame's work is done
        _open = id;
        _openT = t;
        if (id >= 0) { WindowCalls[id]++; FrameCalls[id]++; }
    }

    // Per-camera timing: the URP runs BeginCameraRendering/EndCameraRendering around each capture; a camera rendered from
    // inside another's render nests in it, so a stack pairs them and names the outer camera.
    static class Cameras {
        /// <summary>
        /// Parent is set only when a camera is first seen in a window, from whatever camera was
        /// open at that moment.
        /// </summary>
        class Stat {
            public string Name;
            public long Ticks;
            public int Count;
            public string Parent;
        }

        /// <summary>
        /// Keyed by camera instance id. Open holds cameras whose begin event has fired but whose
        /// end has not, with their start timestamps.
        /// </summary>
        static readonly Dictionary<int, Stat> Stats = new Dictionary<int, Stat>();
        static readonly Stack<(int Id, long T0)> Open = new Stack<(int, long)>();
        static long _contextTicks, _contextT0;
        static int _contexts;
        static bool _hooked;

        /// <summary>
        /// Does nothing when already in the requested state, so the handlers are never added twice
        /// or removed when not added.
        /// </summary>
        public static void Hook(bool on) {
            if (on == _hooked) return;
            _hooked = on;
            if (on) {
                RenderPipelineManager.beginCameraRendering += Begin;
                RenderPipelineManager.endCameraRendering += End;
                RenderPipelineManager.beginContextRendering += BeginContext;
                RenderPipelineManager.endContextRendering += EndContext;
            } else {
                RenderPipelineManager.beginCameraRendering -= Begin;
                RenderPipelineManager.endCameraRendering -= End;
                RenderPipelineManager.beginContextRendering -= BeginContext;
                RenderPipelineManager.endContextRendering -= EndContext;
            }
        }

        public static void Reset() {
            Stats.Clear();
            Open.Clear();
            _contextTicks = 0;
            _contexts = 0;
        }

        /// <summary>
        /// Context time spans the whole URP render of a frame's camera list. An end without a
        /// recorded begin is ignored, and _contextT0 is cleared so the next end needs a new begin.
        /// </summary>
        static void BeginContext(ScriptableRenderContext ctx, List<Camera> cams) { _contextT0 = Stopwatch.GetTimestamp(); }
        static void EndContext(ScriptableRenderContext ctx, List<Camera> cams) {
            if (_contextT0 != 0) { _contextTicks += Stopwatch.GetTimestamp() - _contextT0; _contexts++; }
            _contextT0 = 0;
        }

        /// <summary>
        /// Null cameras are ignored here and in End, so they never get a stack entry.
        /// </summary>
        static void Begin(ScriptableRenderContext ctx, Camera cam) {
            if (cam == null) return;
            var id = cam.GetInstanceID();
            if (!Stats.TryGetValue(id, out var s)) {
                s = new Stat { Name = cam.name };
                if (Open.Count > 0 && Stats.TryGetValue(Open.Peek().Id, out var outer)) s.Parent = outer.Name;
                Stats[id] = s;
            }
            Open.Push((id, Stopwatch.GetTimestamp()));
        }

        /// <summary>
        /// Pops entries that are not this camera and discards them uncharged. If the camera is not
        /// on the stack at all, the stack ends up empty and nothing is charged. The time recorded
        /// includes any cameras rendered inside this one.
        /// </summary>
        static void End(ScriptableRenderContext ctx, Camera cam) {
            if (cam == null || Open.Count == 0) return;
            var id = cam.GetInstanceID();
            while (Open.Count > 0) {
                var (cid, t0) = Open.Pop();             // pop until ours (a match is always on top, but don't trust it)
                if (cid != id) continue;
                if (Stats.TryGetValue(cid, out var s)) { s.Ticks += Stopwatch.GetTimestamp() - t0; s.Count++; }
                return;
            }
        }

        /// <summary>
        /// Returns null when there is nothing to report, which Report treats as "skip this line".
        /// At 10,000,000 ticks/s, a camera with 45,000,000 ticks and 3,000 renders over 1,500
        /// frames shows 3.00 ms x2/frame.
        /// </summary>
        public static string Describe(int frames) {
            if (frames == 0 || Stats.Count == 0) return null;
            var parts = Stats.Values.OrderByDescending(s => s.Ticks).Select(s => $"{s.Name} {s.Ticks * TickMs / frames:F2} ms x{(float)s.Count / frames:0.##}/frame" +
                (s.Parent != null ? " (inside " + s.Parent + ")" : ""));
            return $"Frame profile, cameras (main-thread render time incl. cameras rendered inside them): URP total {_contextTicks * TickMs / frames:F2} ms/frame " +
                   $"x{(float)_contexts / frames:0.##}; {string.Join(", ", parts)}.";
        }
    }

    // ===== game scripts: a prefix/postfix Harmony patch on every game MonoBehaviour's Update/LateUpdate/FixedUpdate/OnGUI =====
    // For finding which script holds a per-frame cost the player loop can't see. Timed on the main thread only, nested calls count
    // toward the outermost one; every timed call pays two clock reads and a dictionary lookup, shown in the log as the cost of the
    // measurement itself.
    static class ScriptTimers {
        /// <summary>
        /// Maps each patched method to an index shared by Labels, _ticks and _calls. Labels use the
        /// short type name, so two types with the same name get the same label, and Describe merges
        /// them.
        /// </summary>
        static readonly Dictionary<MethodBase, int> Ids = new Dictionary<MethodBase, int>();
        static readonly List<string> Labels = new List<string>();
        static long[] _ticks = Array.Empty<long>();
        static int[] _calls = Array.Empty<int>();
        /// <summary>
        /// Only calls on the thread that ran Start are timed.
        /// </summary>
        static int _main = -1;
        static int _depth;
        static long _totalCalls;

        public static bool Started { get; private set; }

        /// <summary>
        /// Patching runs as a coroutine on the plugin instance, so the work is spread across frames
        /// and results appear only once Install has finished.
        /// </summary>
        public static void Start() {
            if (Started) return;
            Started = true;
            _main = Thread.CurrentThread.ManagedThreadId;
            Plugin.Instance.StartCoroutine(Install());     // Harmony from a coroutine, spread over frames
        }

        /// <summary>
        /// Called from EndFrame at every frame boundary. This stops a call that threw before its
        /// postfix from leaving the depth high and blocking all later timing.
        /// </summary>
        public static void FrameStart() { _depth = 0; }   // a method that threw may not have decremented

        /// <summary>
        /// Clears the counters but keeps the arrays, ids and patches, so timing carries on into the
        /// next window.
        /// </summary>
        public static void Reset() {
            Array.Clear(_ticks, 0, _ticks.Length);
            Array.Clear(_calls, 0, _calls.Length);
            _totalCalls = 0;
        }

        /// <summary>
        /// An assembly is scanned only if its name equals one of these or starts with one, compared
        /// ordinally. For example, "NWH." matches any assembly whose name begins with that prefix.
        /// </summary>
        static readonly string[] Prefixes = { "Game", "Jundroo.", "ThirdParty", "WaveHarmonic.Crest", "Enviro3", "GPUInstancerPro", "HBAO", "FishNet.Runtime",
            "DOTween", "Dreamteck", "EasyRoads3D", "NWH.", "Assembly-CSharp-firstpass", "ShapesRuntime", "AmplifyImpostors", "com.lightbug", "UnityEngine.UI",
            "Unity.RenderPipelines.Universal.Runtime", "Unity.RenderPipelines.Core.Runtime", "JBooth.", "space.chikalin" };

        /// <summary>
        /// Skips the assemblies of loaded BepInEx plugins and dynamic assemblies. It collects the
        /// declared, parameterless Update, LateUpdate, FixedUpdate and OnGUI methods of non-generic
        /// MonoBehaviour types, assigns their ids, and then patches them. Patching stops after 8 ms
        /// of work and resumes next frame.
        /// </summary>
        static System.Collections.IEnumerator Install() {
            var own = new HashSet<Assembly>(BepInEx.Bootstrap.Chainloader.PluginInfos.Values.Where(i => i?.Instance != null).Select(i => i.Instance.GetType().Assembly));
            var methods = new List<(MethodBase M, string Name)>();
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies()) {
                string n;
                // An assembly whose name cannot be read is skipped rather than ending the scan.
                try { n = asm.GetName().Name; } catch (Exception) { continue; }
                if (own.Contains(asm) || asm.IsDynamic || !Prefixes.Any(p => n == p || n.StartsWith(p, StringComparison.Ordinal))) continue;
                Type[] types;
                try { types = asm.GetTypes(); }
                catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                catch (Exception) { continue; }
                foreach (var t in types) {
                    try {
                        // Any failure while inspecting a single type is swallowed, and only that
                        // type is skipped.
                        if (t.IsGenericTypeDefinition || t.ContainsGenericParameters || !typeof(MonoBehaviour).IsAssignableFrom(t)) continue;
                        foreach (var name in new[] { "Update", "LateUpdate", "FixedUpdate", "OnGUI" }) {
                            // DeclaredOnly means an inherited method is found only on the type
                            // that declares it, so each method body is patched once.
                            var m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                            // Methods with no body, such as abstract or extern ones, are left out.
                            if (m != null && !m.IsAbstract && m.GetMethodBody() != null) methods.Add((m, t.Name + "." + name));
                        }
                    } catch (Exception) { }
                }
            }
            Labels.Clear();
            foreach (var (m, name) in methods) { Ids[m] = Labels.Count; Labels.Add(name); }
            // New arrays sized to the label count replace the old ones before any patch goes in,
            // so every id a postfix can look up is in range.
            _ticks = new long[Labels.Count];
            _calls = new int[Labels.Count];

            var harmony = new Harmony("jalteria.sp2.performance.profiler");
            var pre = new HarmonyMethod(AccessTools.Method(typeof(ScriptTimers), nameof(Prefix)));
            var post = new HarmonyMethod(AccessTools.Method(typeof(ScriptTimers), nameof(Postfix)));
            var done = 0; var failed = 0;
            var watch = Stopwatch.StartNew();
            foreach (var (m, _) in methods) {
                try { harmony.Patch(m, prefix: pre, postfix: post); done++; } catch (Exception) { failed++; }
                // Yields a frame whenever more than 8 ms of patching has piled up, then restarts
                // the budget.
                if (watch.ElapsedMilliseconds > 8) { yield return null; watch.Restart(); }
            }
            Plugin.Log.LogInfo($"Frame profiler: timing {done} game script methods (Update/LateUpdate/FixedUpdate/OnGUI){(failed > 0 ? $", {failed} couldn't be patched" : "")}.");
        }

        /// <summary>
        /// _depth is raised on every call. Only the outermost call on the main thread gets a start
        /// timestamp, and a __state of 0 tells Postfix the call is not timed. Time spent in nested
        /// calls therefore counts toward the outer method.
        /// </summary>
        static void Prefix(out long __state) {
            if (_depth++ != 0 || Thread.CurrentThread.ManagedThreadId != _main) { __state = 0; return; }
            __state = Stopwatch.GetTimestamp();
        }

        static void Postfix(MethodBase __originalMethod, long __state) {
            // Depth never drops below zero, even when FrameStart has already reset it during a
            // call.
            if (_depth > 0) _depth--;
            if (__state == 0) return;
            var t = Stopwatch.GetTimestamp() - __state;
            _totalCalls++;
            // Calls that are timed but unmatched still count toward _totalCalls, and so toward the
            // overhead estimate, without being charged to any method.
            if (__originalMethod != null && Ids.TryGetValue(__originalMethod, out var id) && id < _ticks.Length) { _ticks[id] += t; _calls[id]++; }
        }

        /// <summary>
        /// Sums time and calls per label, reports the total across all labels, and lists the 40
        /// largest. The overhead figure assumes 0.0003 ms per timed call: 2,000 timed calls per
        /// frame shows about 0.60 ms.
        /// </summary>
        public static string Describe(int frames) {
            if (!Started || frames == 0 || Labels.Count == 0) return null;
            var byLabel = new Dictionary<string, (long T, int C)>();
            for (var i = 0; i < _ticks.Length; i++) {
                if (_calls[i] == 0) continue;
                byLabel.TryGetValue(Labels[i], out var p);
                byLabel[Labels[i]] = (p.T + _ticks[i], p.C + _calls[i]);
            }
            var total = byLabel.Values.Sum(v => v.T) * TickMs / frames;
            var top = byLabel.OrderByDescending(p => p.Value.T).Take(40)
                .Select(p => $"{p.Key} {p.Value.T * TickMs / frames:F3} (x{(float)p.Value.C / frames:0.#})");
            return $"Frame profile, game scripts (ms/frame, calls/frame; {total:F2} ms in all, ~{(float)_totalCalls / frames:F0} timed calls/frame " +
                   $"add ~{_totalCalls * 0.0003 / frames:F2} ms of timing overhead): {string.Join(", ", top)}.";
        }
    }

    /// <summary>
    /// Clears only window totals. FrameTicks and FrameCalls belong to the frame in progress and are
    /// cleared by EndFrame. Memory and GC-count baselines are sampled again so that the next
    /// window's deltas start from now.
    /// </summary>
    static void ResetWindow() {
        Array.Clear(WindowTicks, 0, MaxSystems);
        Array.Clear(MaxTicks, 0, MaxSystems);
        Array.Clear(WindowCalls, 0, MaxSystems);
        Array.Clear(MaxCalls, 0, MaxSystems);
        _gcFrames = 0; _gcFrameTicks = _gcFrameMax = 0;
        _frames = 0;
        _windowFrameTicks = _worstFrameTicks = 0;
        _allocated = 0;
        _collections = 0;
        _lastMem = GC.GetTotalMemory(false);
        _lastCollections = GC.CollectionCount(0);
        _windowStart = Time.unscaledTime;
        Cameras.Reset();
        ScriptTimers.Reset();
    }

    /// <summary>
    /// Runs at the first marker of each frame, with t being both this frame's end and the next
    /// frame's start. The first call after install only stores t.
    /// </summary>
    static void EndFrame(long t) {
        ScriptTimers.FrameStart();
        if (_frameStartT != 0) {
            var frame = t - _frameStartT;
            _windowFrameTicks += frame;
            if (frame > _worstFrameTicks) _worstFrameTicks = frame;
            _frames++;
            for (var i = 0; i < _systems; i++) {
                // Calls are cleared for every step, including steps that took no time this frame,
                // so the per-frame peak never carries over.
                if (FrameCalls[i] > MaxCalls[i]) MaxCalls[i] = FrameCalls[i];
                FrameCalls[i] = 0;
                var ticks = FrameTicks[i];                      // this system's work in the frame that just ended
                if (ticks == 0) continue;                       // steps that only run some frames (rendering, GUI, coroutines) add nothing here
                WindowTicks[i] += ticks;
                if (ticks > MaxTicks[i]) MaxTicks[i] = ticks;
                FrameTicks[i] = 0;
            }
            var mem = GC.GetTotalMemory(false);
            // Only growth counts, so allocation figures are a lower bound. Going from 100 MB to
            // 103 MB adds 3 MB. Dropping to 60 MB after a collection adds nothing and makes 60 MB
            // the new baseline.
            if (mem > _lastMem) _allocated += mem - _lastMem;
            _lastMem = mem;
            var collections = GC.CollectionCount(0);
            // A frame in which the gen-0 collection count changed is counted once as a GC frame,
            // however many collections happened in it, and its length goes into the GC-frame
            // average and worst.
            if (collections != _lastCollections) { _gcFrames++; _gcFrameTicks += frame; if (frame > _gcFrameMax) _gcFrameMax = frame; }
            _collections += collections - _lastCollections;
            _lastCollections = collections;
        }
        _frameStartT = t;
    }

    /// <summary>
    /// Markers go in first and hooks second, and then ResetWindow starts a clean window, so the
    /// first report covers only time after this point. Settings are logged once per session,
    /// however many times the profiler is toggled.
    /// </summary>
    static void Start() {
        try {
            Install();
            Cameras.Hook(true);
            ResetWindow();
            _nextReport = Time.unscaledTime + IntervalSeconds.Value;
            Plugin.Log.LogInfo($"Frame profiler on (measurement only): {_systems} player-loop steps timed, summary every {IntervalSeconds.Value} s.");
            if (!_environmentLogged) { _environmentLogged = true; Plugin.Run("Profiler.Environment", LogEnvironment); }
        } catch (Exception e) { Plugin.Fail("Profiler", e); }
    }

    static void Stop() {
        try {
            Uninstall();
            Cameras.Hook(false);
            Plugin.Log.LogInfo("Frame profiler off.");
        } catch (Exception e) { Plugin.Fail("Profiler", e); }
    }

    static void Report() {
        // The next report is scheduled before anything can throw, so a failing report runs once
        // per interval instead of on every Tick.
        _nextReport = Time.unscaledTime + IntervalSeconds.Value;
        try {
            // No frames means no marker has run since the window began. Install drops any
            // remaining markers first, so it can be called here without doubling them.
            if (_frames == 0) { Plugin.Log.LogInfo("Frame profiler: no frames timed in this window (player loop replaced?); re-installing."); Install(); ResetWindow(); return; }
            var window = Time.unscaledTime - _windowStart;
            // For example, 3,600 frames totalling 60,120 ms average 16.7 ms, which shows as 59.9
            // fps.
            var avgFrame = _windowFrameTicks * TickMs / _frames;
            var sb = new StringBuilder(4096);
            sb.Append($"Frame profile: {window:F0} s, {_frames} frames, {1000.0 / avgFrame:F1} fps avg ({avgFrame:F1} ms), worst {_worstFrameTicks * TickMs:F0} ms. ");
            // by phase (the word left of the dot), then the biggest steps
            var phases = new Dictionary<string, double>();
            for (var i = 0; i < _systems; i++) {
                // A name with no dot would give IndexOf -1; Math.Max turns that into an empty
                // phase name instead of an exception.
                var phase = Names[i].Substring(0, Math.Max(0, Names[i].IndexOf('.')));
                phases.TryGetValue(phase, out var v);
                phases[phase] = v + WindowTicks[i] * TickMs / _frames;
            }
            // Phases under 0.05 ms/frame are left out.
            sb.Append("Phases (ms/frame): ").Append(string.Join(", ", phases.Where(p => p.Value >= 0.05).Select(p => $"{p.Key} {p.Value:F2}"))).Append(". ");
            // Steps under 0.03 ms/frame are dropped and the rest sorted, keeping at most 30. A
            // call count is added only when a step averages more than 1.5 calls per frame.
            var steps = Enumerable.Range(0, _systems).Select(i => (i, ms: WindowTicks[i] * TickMs / _frames)).Where(x => x.ms >= 0.03).OrderByDescending(x => x.ms).Take(30)
                .Select(x => $"{Names[x.i]} {x.ms:F2} (max {MaxTicks[x.i] * TickMs:F1}" + (WindowCalls[x.i] > _frames * 1.5f ? $", x{(float)WindowCalls[x.i] / _frames:F1}/frame, most {MaxCalls[x.i]}" : "") + ")");
            sb.Append("Steps (ms/frame, worst frame): ").Append(string.Join(", ", steps)).Append(". ");
            // The window length is floored at 0.001 s so the per-second rate cannot divide by
            // zero.
            sb.Append($"Managed allocations at least {_allocated / 1048576.0 / Math.Max(window, 0.001):F1} MB/s ({_allocated / 1024.0 / _frames:F0} KB/frame), " +
                      $"{_collections} collection(s){(_gcFrames > 0 ? $" (frames with one: {_gcFrameTicks * TickMs / _gcFrames:F0} ms avg, worst {_gcFrameMax * TickMs:F0} ms)" : "")}, heap {GC.GetTotalMemory(false) / 1048576} MB.");
            Plugin.Log.LogInfo(sb.ToString());
            var cams = Cameras.Describe(_frames);
            if (cams != null) Plugin.Log.LogInfo(cams);
            var scripts = ScriptTimers.Describe(_frames);
            if (scripts != null) Plugin.Log.LogInfo(scripts);
            // _reports is incremented after the test, so the census runs on the first report and
            // on every fifth report after it.
            if (_reports++ % 5 == 0) Plugin.Run("Profiler.Census", LogCensus);
            Plugin.Ok("Profiler.Report");
        } catch (Exception e) { Plugin.Fail("Profiler.Report", e); }
        // Runs even when the report failed, so a bad window is never carried into the next one.
        ResetWindow();
    }
    #endregion

    #region What's configured
    // The settings in effect, logged once: URP asset values, SRP batcher, physics, audio, GC, vSync and target rate etc.
    // Everything a cost above might be downstream of.
    static void LogEnvironment() {
        // Read-only queries of the graphics, quality, physics, audio and GC settings, joined into
        // one log line.
        var sb = new StringBuilder(2048);
        sb.Append("Frame profiler, settings in effect: ");
        sb.Append($"graphics {SystemInfo.graphicsDeviceType} ({SystemInfo.graphicsDeviceVersion}), threading {SystemInfo.renderingThreadingMode}, " +
                  $"{SystemInfo.processorCount} CPU threads, job workers {JobsUtility.JobWorkerCount}; ");
        sb.Append($"vSync {QualitySettings.vSyncCount}, targetFrameRate {Application.targetFrameRate}, maxQueuedFrames {QualitySettings.maxQueuedFrames}, " +
                  $"lodBias {QualitySettings.lodBias}, maxLOD {QualitySettings.maximumLODLevel}, mip limit {QualitySettings.globalTextureMipmapLimit}, " +
                  $"aniso {QualitySettings.anisotropicFiltering}, particleRaycastBudget {QualitySettings.particleRaycastBudget}, " +
                  $"asyncUpload {QualitySettings.asyncUploadTimeSlice} ms/{QualitySettings.asyncUploadBufferSize} MB; ");
        sb.Append($"SRP batcher {GraphicsSettings.useScriptableRenderPipelineBatching}; ");
        // Null when no scriptable pipeline asset is assigned, and then the URP part of the line is
        // skipped.
        var asset = GraphicsSettings.currentRenderPipeline;
        if (asset != null) {
            sb.Append($"URP asset '{asset.name}': ");
            sb.Append(DumpProperties(asset, "renderScale", "upscalingFilter", "msaaSampleCount", "supportsHDR", "hdrColorBufferPrecision", "supportsCameraDepthTexture",
                "supportsCameraOpaqueTexture", "shadowDistance", "shadowCascadeCount", "mainLightShadowmapResolution", "supportsSoftShadows",
                "additionalLightsRenderingMode", "maxAdditionalLightsCount", "supportsAdditionalLightShadows", "useSRPBatcher", "supportsDynamicBatching",
                "gpuResidentDrawerMode", "colorGradingMode", "storeActionsOptimization", "reflectionProbeBlending", "intermediateTextureMode"));
            sb.Append("; renderers: ").Append(DescribeRenderers(asset)).Append("; ");
        }
        sb.Append($"physics: fixedDeltaTime {Time.fixedDeltaTime:0.####}, maximumDeltaTime {Time.maximumDeltaTime:0.###}, " +
                  $"simulationMode {Physics.simulationMode}, autoSyncTransforms {Physics.autoSyncTransforms}, reuseCollisionCallbacks {Physics.reuseCollisionCallbacks}, " +
                  $"solver {Physics.defaultSolverIterations}/{Physics.defaultSolverVelocityIterations}, sleepThreshold {Physics.sleepThreshold}, " +
                  $"contactOffset {Physics.defaultContactOffset}, maxDepenetration {Physics.defaultMaxDepenetrationVelocity}, " +
                  $"bounceThreshold {Physics.bounceThreshold}, improvedPatchFriction {Physics.improvedPatchFriction}; ");
        var audio = AudioSettings.GetConfiguration();
        sb.Append($"audio: {audio.sampleRate} Hz, DSP buffer {audio.dspBufferSize}, voices {audio.numRealVoices} real / {audio.numVirtualVoices} virtual; ");
        sb.Append($"ambient mode {RenderSettings.ambientMode}; ");
        sb.Append($"GC: incremental {GarbageCollector.isIncremental}, slice {GarbageCollector.incrementalTimeSliceNanoseconds / 1e6:0.##} ms, " +
                  $"mode {GarbageCollector.GCMode}.");
        Plugin.Log.LogInfo(sb.ToString());
    }

    // A few properties by name, for any asset type, without binding to the package's assembly.
    static string DumpProperties(object o, params string[] names) {
        // Looks up public instance properties by name on the object's runtime type. A name that
        // does not exist is skipped, and a getter that throws is ignored, so the result lists only
        // the properties it could read.
        var parts = new List<string>();
        var t = o.GetType();
        foreach (var n in names) {
            try {
                var p = t.GetProperty(n, BindingFlags.Public | BindingFlags.Instance);
                if (p != null) parts.Add($"{n} {p.GetValue(o)}");
            } catch (Exception) { }
        }
        return string.Join(", ", parts);
    }

    // The URP asset's scriptable renderers and their feature chains (order, active state): for "what extra work does this camera do" questions.
    static string DescribeRenderers(object asset) {
        // Reads a non-public field by name. If the field is missing or not a
        // ScriptableRendererData array, the renderers show as "?".
        var arr = AccessTools.Field(asset.GetType(), "m_RendererDataList")?.GetValue(asset) as ScriptableRendererData[];
        if (arr == null) return "?";
        var parts = new List<string>();
        foreach (var rd in arr) {
            if (rd == null) continue;
            var mode = "";
            try {
                // The rendering mode is read by reflection because not every renderer data type
                // has it; when absent, the entry simply has no mode.
                var pi = rd.GetType().GetProperty("renderingMode", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                if (pi != null) mode = " " + pi.GetValue(rd);
            } catch (Exception) { }
            // Each feature shows as name(type), with " off" appended when it is not active.
            var feats = rd.rendererFeatures?.Where(f => f != null).Select(f => f.name + "(" + f.GetType().Name + ")" + (f.isActive ? "" : " off")) ?? Enumerable.Empty<string>();
            parts.Add(rd.name + mode + " [" + string.Join(", ", feats) + "]");
        }
        return string.Join("; ", parts);
    }
    #endregion

    #region Census
    // What's in the scene and how much of it is active: cameras (and their render targets), canvases, lights, reflection probes,
    // audio sources, particle systems, physics bodies, renderers, terrains. One pass, on the first report and every 5th after.
    static void LogCensus() {
        // The census is timed and its own cost logged, because a pass over every scene object can
        // itself be a visible hitch.
        var sw = Stopwatch.StartNew();
        var sb = new StringBuilder(2048);
        sb.Append("Frame profiler, scene census: ");
        // FindObjectsOfTypeAll also returns inactive objects and cameras in assets or prefabs; the
        // valid-scene filter keeps only cameras that live in a loaded scene, disabled ones
        // included.
        var cams = Resources.FindObjectsOfTypeAll<Camera>().Where(c => c != null && c.gameObject.scene.IsValid()).ToList();
        // The culling mask is printed in hexadecimal, with one bit per layer.
        sb.Append($"{cams.Count} scene camera(s) [{string.Join(", ", cams.Select(c => $"{c.name}{(c.isActiveAndEnabled ? "" : " (disabled)")} {c.cameraType} far {c.farClipPlane:F0}" + (c.targetTexture != null ? $" -> RT {c.targetTexture.width}x{c.targetTexture.height}" : "") + $" mask 0x{c.cullingMask:X}"))}]; ");
        // FindObjectsByType with no inactive flag returns only objects on active GameObjects, so
        // these counts cover the active scene contents.
        var canvases = Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None);
        var rootCanvases = canvases.Count(c => c.isActiveAndEnabled && c.isRootCanvas);
        sb.Append($"canvases {canvases.Count(c => c.isActiveAndEnabled)} enabled ({rootCanvases} root, {canvases.Length} in all); ");
        var raycasters = Object.FindObjectsByType<UnityEngine.EventSystems.BaseRaycaster>(FindObjectsSortMode.None);
        sb.Append($"UI raycasters {raycasters.Count(r => r.isActiveAndEnabled)} enabled; ");
        var lights = Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Where(l => l.isActiveAndEnabled).ToList();
        sb.Append($"lights {lights.Count} enabled ({lights.Count(l => l.type == LightType.Directional)} directional, " +
                  $"{lights.Count(l => l.shadows != LightShadows.None)} with shadows); ");
        var probes = Object.FindObjectsByType<ReflectionProbe>(FindObjectsSortMode.None).Where(p => p.isActiveAndEnabled).ToList();
        // A realtime probe that refreshes every frame re-renders its view each frame, so those
        // probes get their own count.
        sb.Append($"reflection probes {probes.Count} enabled ({probes.Count(p => p.mode == ReflectionProbeMode.Realtime)} realtime, " +
                  $"{probes.Count(p => p.mode == ReflectionProbeMode.Realtime && p.refreshMode == ReflectionProbeRefreshMode.EveryFrame)} every frame); ");
        var audio = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
        sb.Append($"audio sources {audio.Length} ({audio.Count(a => a.isPlaying)} playing); ");
        var ps = Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None);
        sb.Append($"particle systems {ps.Length} ({ps.Count(p => p.isPlaying)} playing, {ps.Sum(p => p.particleCount)} particles); ");
        var rbs = Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None);
        // Awake dynamic bodies are non-kinematic ones that are not sleeping. CCD counts any
        // detection mode other than Discrete.
        sb.Append($"rigidbodies {rbs.Length} ({rbs.Count(b => !b.isKinematic && !b.IsSleeping())} awake dynamic, {rbs.Count(b => b.isKinematic)} kinematic, " +
                  $"{rbs.Count(b => b.interpolation != RigidbodyInterpolation.None)} interpolated, {rbs.Count(b => b.collisionDetectionMode != CollisionDetectionMode.Discrete)} CCD); ");
        var joints = Object.FindObjectsByType<Joint>(FindObjectsSortMode.None);
        sb.Append($"joints {joints.Length}; ");
        var trails = Object.FindObjectsByType<TrailRenderer>(FindObjectsSortMode.None);
        sb.Append($"trail renderers {trails.Count(t => t.isVisible)} visible of {trails.Length}; ");
        var skinned = Object.FindObjectsByType<SkinnedMeshRenderer>(FindObjectsSortMode.None);
        sb.Append($"skinned meshes {skinned.Count(s => s.isVisible)} visible of {skinned.Length}; ");
        var anims = Object.FindObjectsByType<Animator>(FindObjectsSortMode.None);
        sb.Append($"animators {anims.Count(a => a.isActiveAndEnabled)} enabled; ");
        var lods = Object.FindObjectsByType<LODGroup>(FindObjectsSortMode.None);
        sb.Append($"LOD groups {lods.Length}; ");
        var terrains = Terrain.activeTerrains;
        sb.Append($"terrains {terrains.Length} active");
        // Only the first active terrain's settings are shown.
        if (terrains.Length > 0) {
            var first = terrains[0];
            sb.Append($" (first: pixelError {first.heightmapPixelError}, basemap {first.basemapDistance:F0} m, instanced {first.drawInstanced}, shadows {first.shadowCastingMode}, " +
                      $"trees {first.drawTreesAndFoliage}/{first.treeDistance:F0} m, detail {first.detailObjectDistance:F0} m)");
        }
        sb.Append($". Census took {sw.Elapsed.TotalMilliseconds:F0} ms.");
        Plugin.Log.LogInfo(sb.ToString());
    }
    #endregion
}
}
