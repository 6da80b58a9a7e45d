// Stand-in for UnityEngine.Scripting.GarbageCollector: the engine's GC settings (the runtime's own GC does the work).
namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode { Disabled, Enabled, Manual }

        public static bool isIncremental { get; internal set; } = true;
        public static ulong incrementalTimeSliceNanoseconds { get; set; } = 3000000;
        public static Mode GCMode { get; set; } = Mode.Enabled;
    }
}
