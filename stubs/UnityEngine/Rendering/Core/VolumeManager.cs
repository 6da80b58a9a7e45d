// Stand-in for the SRP volume framework's VolumeManager: one stack, rebuilt from the scene's active volumes when a
// camera updates it (every volume is global; they are applied in the order they were made).
using System.Linq;

namespace UnityEngine.Rendering
{
    public sealed class VolumeManager
    {
        static VolumeManager _instance;
        public static VolumeManager instance => _instance ?? (_instance = new VolumeManager());

        public VolumeStack stack { get; } = new VolumeStack();

        internal void Update()
        {
            stack.ResetToDefaults();
            foreach (Volume volume in Object.AllLive<Volume>(false).Where(v => v.profile != null))
                foreach (VolumeComponent source in volume.profile.components.Where(c => c != null && c.active))
                {
                    VolumeComponent target = stack.GetComponent(source.GetType());
                    foreach (var (from, to) in source.Parameters.Zip(target.Parameters, (f, t) => (f, t)))
                        if (from.overrideState) to.SetValueFrom(from);
                }
        }
    }
}
