// Stand-in for Unity.Jobs.LowLevel.Unsafe.JobsUtility: the job system's worker count (one per spare core).
namespace Unity.Jobs.LowLevel.Unsafe
{
    public static class JobsUtility
    {
        public static int JobWorkerCount { get; } = System.Math.Max(1, System.Environment.ProcessorCount - 1);
    }
}
