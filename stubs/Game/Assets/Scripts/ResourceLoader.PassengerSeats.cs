// Stand-in for the game's resource loader (Assets.Scripts.ResourceLoader), the assets 005 Passenger Seats loads: the
// character's animator controllers, by path.
using System.Collections.Generic;
using System.IO;
using Jundroo.Common.Resource;
using UnityEngine;

namespace Assets.Scripts
{
    public partial class ResourceLoader : IResourceLoaderBase
    {
        public const string StandingAnimation = "Characters/Animations/Standing", SeatedAnimation = "Characters/Animations/Seated";

        readonly Dictionary<string, RuntimeAnimatorController> _controllers = new Dictionary<string, RuntimeAnimatorController>
        {
            [StandingAnimation] = new RuntimeAnimatorController { name = StandingAnimation },
            [SeatedAnimation] = new RuntimeAnimatorController { name = SeatedAnimation },
        };

        // A missing asset, or one of another type, throws when asked to, else reads as null.
        public T Load<T>(string path, bool throwIfMissing) where T : class
        {
            if (path != null && _controllers.TryGetValue(path, out RuntimeAnimatorController controller) && controller is T asset) return asset;
            if (throwIfMissing) throw new FileNotFoundException("no " + typeof(T).Name + " resource " + path, path);
            return null;
        }
    }
}
