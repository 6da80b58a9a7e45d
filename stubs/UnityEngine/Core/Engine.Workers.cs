// The stand-in engine's frame and the game's worker threads: a frame starts once the tasks the game's main thread
// handed to worker threads (Task.Run) are done, as if worker threads were fast next to a frame, so what a part polls
// for is ready at the same frame on every run. The tasks are seen through the runtime's task events. Host-facing, not
// a Unity type.
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using System.Threading;

namespace StandIn
{
    public static partial class Engine
    {
        static readonly TaskWatch Tasks = new TaskWatch();

        static void AwaitWorkers()
        {
            Tasks.MainThread = Environment.CurrentManagedThreadId;
            DateTime until = DateTime.UtcNow.AddSeconds(10);
            while (Tasks.Running && DateTime.UtcNow < until) Thread.Sleep(1);
        }

        sealed class TaskWatch : EventListener
        {
            readonly HashSet<int> _running = new HashSet<int>();
            public volatile int MainThread = -1;

            public bool Running { get { lock (_running) return _running.Count > 0; } }

            protected override void OnEventSourceCreated(EventSource source)
            {
                if (source.Name == "System.Threading.Tasks.TplEventSource") EnableEvents(source, EventLevel.Informational, EventKeywords.All);
            }

            protected override void OnEventWritten(EventWrittenEventArgs e)
            {
                int id = e.PayloadNames == null ? -1 : e.PayloadNames.IndexOf("TaskID");
                if (id < 0) return;
                int task = (int)e.Payload[id];
                lock (_running)
                {
                    if (e.EventName == "TaskScheduled" && Environment.CurrentManagedThreadId == MainThread) _running.Add(task);
                    else if (e.EventName == "TaskCompleted") _running.Remove(task);
                }
            }
        }
    }
}
