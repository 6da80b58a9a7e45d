// Stand-in for Unity.Profiling's ProfilerRecorder: the stand-in engine keeps no profiler counters, so a recorder for any
// counter is invalid and holds no samples, as Unity's is for a counter it doesn't have.
namespace Unity.Profiling
{
    public enum ProfilerCategory { Render, Scripts, Internal, Memory }

    public struct ProfilerRecorder : System.IDisposable
    {
        public static ProfilerRecorder StartNew(ProfilerCategory category, string statName, int capacity = 1)
            => new ProfilerRecorder { Name = statName, Category = category };

        public string Name { get; private set; }
        public ProfilerCategory Category { get; private set; }
        public bool Valid => false;
        public int Count => 0;
        public long LastValue => 0;

        public void Dispose() { }
    }
}
