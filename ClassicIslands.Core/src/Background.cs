using System;
using System.Collections;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;

namespace ClassicIslands.Core
{
    /// <summary>Work on a worker thread, waited for by a job without blocking the frame.</summary>
    internal static class Background
    {
        /// <summary>Yielded by a job step: nothing more this frame.</summary>
        public static readonly object Wait = new object();

        /// <summary>
        /// Runs work on a worker; the returned step waits for it (through what is left of each frame's slice, as the
        /// job may spend that time anyway), then reports the worker's milliseconds.
        /// </summary>
        public static IEnumerator Run(Action work, Action<double> ms)
        {
            var clock = new Stopwatch();
            Task task = Task.Run(() =>
            {
                clock.Start();
                try { work(); }
                finally { clock.Stop(); }
            });
            return Waiting(task, clock, ms);
        }

        private static IEnumerator Waiting(Task task, Stopwatch clock, Action<double> ms)
        {
            while (!WaitFor(task)) yield return Wait;
            if (task.IsFaulted) throw task.Exception.InnerException;
            ms?.Invoke(clock.Elapsed.TotalMilliseconds);
        }

        private static bool WaitFor(Task task)
        {
            double left = Slice.LeftMs;
            try { return double.IsInfinity(left) ? task.Wait(Timeout.Infinite) || true : task.Wait(TimeSpan.FromMilliseconds(left)); }
            catch (AggregateException) { return true; }
        }

        /// <summary>Runs work on a worker with nobody waiting; a failure is logged as a warning.</summary>
        public static void Detach(Action work, ManualLogSource log, string what)
        {
            Task.Run(() =>
            {
                try { work(); }
                catch (Exception e) { log?.LogWarning($"{what} failed: {e.Message}"); }
            });
        }
    }
}
