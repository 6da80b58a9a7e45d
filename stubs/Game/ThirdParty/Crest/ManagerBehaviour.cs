// Stand-in for the Crest water asset's singleton base: the one live instance of a manager type.
using UnityEngine;

namespace WaveHarmonic.Crest.Internal
{
    public abstract class ManagerBehaviour<T> : MonoBehaviour where T : ManagerBehaviour<T>
    {
        public static T Instance { get; private set; }

        protected virtual void Awake() { Instance = (T)this; }

        protected virtual void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }
    }
}
