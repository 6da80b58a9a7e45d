// Stand-in for FishNet's NetworkBehaviour: a script of a networked object, owned by this machine or another.
using UnityEngine;

namespace FishNet.Object
{
    public abstract partial class NetworkBehaviour : MonoBehaviour
    {
        public bool IsOwner { get; internal set; }
    }
}
