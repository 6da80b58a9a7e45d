using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;

namespace ClassicIslands.Core
{
    /// <summary>
    /// A piece of loading work (one terrain tile), run a slice at a time by a <see cref="JobRunner"/>. Its steps are
    /// nested enumerators: yielding null or <see cref="Background.Wait"/> ends the job's turn for this frame, yielding
    /// an enumerator runs it as a sub-step.
    /// </summary>
    internal sealed class Job
    {
        public readonly string Name;
        public readonly Func<float> Priority;
        public readonly Func<bool> Alive;
        public Func<bool> Near = () => false;
        public string Phase = "waiting";
        public readonly List<string> Notes = new List<string>();
        public double BackgroundMs;

        private readonly Stack<IEnumerator> _steps = new Stack<IEnumerator>();
        private ManualLogSource _log;
        private readonly Stopwatch _wall = new Stopwatch();
        private int _frames;

        public Job(string name, Func<float> priority, Func<bool> alive)
        {
            Name = name;
            Priority = priority;
            Alive = alive;
        }

        public bool Done => _steps.Count == 0;

        public void Start(IEnumerator work, ManualLogSource log)
        {
            _steps.Clear();
            _steps.Push(work);
            _log = log;
        }

        /// <summary>Runs until the job yields for the frame, the slice is over, or it ends. True while work remains.</summary>
        public bool Step()
        {
            _wall.Start();
            _frames++;
            try
            {
                while (_steps.Count > 0)
                {
                    IEnumerator top = _steps.Peek();
                    bool more;
                    try { more = top.MoveNext(); }
                    catch (Exception e)
                    {
                        if (!Unwind(e)) return false;
                        continue;
                    }
                    if (!more) { _steps.Pop(); continue; }
                    object yielded = top.Current;
                    if (yielded is IEnumerator inner) { _steps.Push(inner); continue; }
                    if (yielded == null || yielded == Background.Wait || Slice.Over) return true;
                }
                _log?.LogInfo($"{Name}: done in {_frames} frames ({_wall.Elapsed.TotalMilliseconds:F0} ms wall, " +
                              $"{BackgroundMs:F0} ms on workers){(Notes.Count > 0 ? "; " + string.Join("; ", Notes) : "")}.");
                return false;
            }
            finally { _wall.Stop(); }
        }

        /// <summary>Ends the job's steps early, running their finally blocks.</summary>
        public void Abandon()
        {
            while (_steps.Count > 0) (_steps.Pop() as IDisposable)?.Dispose();
        }

        /// <summary>An error goes to the nearest <see cref="Steps.Guard"/> around the failing step, else ends the job.</summary>
        private bool Unwind(Exception e)
        {
            while (_steps.Count > 0)
            {
                IEnumerator frame = _steps.Pop();
                if (frame is Steps.Guarded guard)
                {
                    guard.OnError(e);
                    return true;
                }
                (frame as IDisposable)?.Dispose();
            }
            _log?.LogError($"{Name} failed in phase '{Phase}': {e}");
            return false;
        }
    }

    /// <summary>Runs jobs within a per-frame budget, one at a time, nearest first.</summary>
    internal sealed class JobRunner
    {
        private readonly ManualLogSource _log;
        private readonly List<Job> _queue = new List<Job>();
        private Job _current;

        public JobRunner(ManualLogSource log) { _log = log; }

        public bool Idle => _current == null && _queue.Count == 0;

        public void Add(Job job) => _queue.Add(job);

        public void Clear()
        {
            _current?.Abandon();
            _queue.Clear();
            _current = null;
        }

        /// <summary>Gives the jobs up to budget milliseconds of this frame.</summary>
        public void Tick(double budget)
        {
            double start = Slice.NowMs;
            Slice.Begin(budget);
            try
            {
                do
                {
                    if (_current == null)
                    {
                        _queue.RemoveAll(j => !j.Alive());
                        if (_queue.Count == 0) break;
                        // A job once started runs to its end: steps of two jobs never interleave.
                        _current = _queue.OrderBy(j => j.Priority()).First();
                        _queue.Remove(_current);
                    }
                    if (!_current.Alive())
                    {
                        _log.LogInfo($"{_current.Name}: dropped (unloaded) in phase '{_current.Phase}'.");
                        _current.Abandon();
                        _current = null;
                        continue;
                    }
                    if (_current.Step()) break;
                    _current = null;
                }
                while (!Slice.Over);
            }
            finally
            {
                FrameBudget.Spend(Slice.NowMs - start);
            }
        }
    }

    internal static class Steps
    {
        /// <summary>Runs a step; an exception inside it (or its sub-steps) goes to onError and ends only that step.</summary>
        public static IEnumerator Guard(IEnumerator step, Action<Exception> onError) => new Guarded(step, onError);

        internal sealed class Guarded : IEnumerator, IDisposable
        {
            private readonly IEnumerator _step;
            public readonly Action<Exception> OnError;

            public Guarded(IEnumerator step, Action<Exception> onError)
            {
                _step = step;
                OnError = onError;
            }

            public object Current => _step.Current;
            public bool MoveNext() => _step.MoveNext();
            public void Reset() => _step.Reset();
            public void Dispose() => (_step as IDisposable)?.Dispose();
        }
    }

    /// <summary>The time slice of the running job: <see cref="Over"/> once this frame's budget is spent.</summary>
    internal static class Slice
    {
        private static readonly Stopwatch Clock = Stopwatch.StartNew();
        private static double _deadline = double.MaxValue;

        public static double NowMs => Clock.Elapsed.TotalMilliseconds;

        /// <summary>Work near the viewer sets this to finish without slicing.</summary>
        public static bool Unlimited { get; set; }

        public static bool Over => !Unlimited && NowMs > _deadline;

        /// <summary>Milliseconds left of this frame's slice (all the time it takes when unlimited).</summary>
        public static double LeftMs => Unlimited ? double.PositiveInfinity : Math.Max(0, _deadline - NowMs);

        internal static void Begin(double budgetMs) { _deadline = NowMs + budgetMs; }
    }

    /// <summary>One per-frame budget shared by every island plug-in loaded.</summary>
    internal static class FrameBudget
    {
        private static readonly Dictionary<string, (float budget, float nearby)> Islands = new Dictionary<string, (float, float)>();
        private static int _frame = -1;
        private static double _used;

        /// <summary>Milliseconds of island work spent in this frame so far.</summary>
        public static double Used
        {
            get
            {
                if (_frame != UnityEngine.Time.frameCount)
                {
                    _frame = UnityEngine.Time.frameCount;
                    _used = 0;
                }
                return _used;
            }
        }

        /// <summary>What is left of this frame's budget: the largest any island set, the nearby one when near.</summary>
        public static double SharedBudget(string island, float budget, float nearby, bool isNearby)
        {
            Islands[island] = (budget, nearby);
            double total = isNearby ? Islands.Values.Max(b => b.nearby) : Islands.Values.Max(b => b.budget);
            return Math.Max(0, total - Used);
        }

        internal static void Spend(double ms) { _used = Used + ms; }
    }
}
