// Stand-in for UnityEngine.LowLevel.PlayerLoop and PlayerLoopSystem: the frame's steps as a tree of systems that
// StandIn.Engine runs in order each frame (the FixedUpdate phase once per due fixed step); a replaced loop runs as given.
using System;

namespace UnityEngine.LowLevel
{
    public struct PlayerLoopSystem
    {
        public delegate void UpdateFunction();

        public Type type;
        public PlayerLoopSystem[] subSystemList;
        public UpdateFunction updateDelegate;
    }

    public static class PlayerLoop
    {
        static PlayerLoopSystem? _current;

        public static PlayerLoopSystem GetDefaultPlayerLoop() => StandIn.Engine.DefaultPlayerLoop();
        public static PlayerLoopSystem GetCurrentPlayerLoop() => _current ?? (_current = GetDefaultPlayerLoop()).Value;
        public static void SetPlayerLoop(PlayerLoopSystem loop) { _current = loop; }

        internal static void Reset() { _current = null; }
    }
}

// The phases and steps of the stand-in's default loop, as types that name them.
namespace UnityEngine.PlayerLoop
{
    public struct Initialization { public struct TimeUpdate { } }
    public struct EarlyUpdate { public struct ScriptRunDelayedStartupFrame { } }
    public struct FixedUpdate
    {
        public struct ScriptRunBehaviourFixedUpdate { }
        public struct PhysicsFixedUpdate { }
        public struct ScriptRunDelayedFixedFrameRate { }
    }
    public struct PreUpdate { public struct NewInputUpdate { } }
    public struct Update
    {
        public struct ScriptRunBehaviourUpdate { }
        public struct ScriptRunDelayedDynamicFrameRate { }
    }
    public struct PreLateUpdate { public struct ScriptRunBehaviourLateUpdate { } }
    public struct PostLateUpdate
    {
        public struct FinishFrameRendering { }
        public struct UpdateAudio { }
        public struct ParticleSystemEndUpdateAll { }
        public struct ScriptRunDelayedEndOfFrame { }
        public struct ProcessDestroysAndLoads { }
    }
}
