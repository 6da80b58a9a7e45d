// Stand-in for UnityEngine.Animator, RuntimeAnimatorController and AnimatorUpdateMode, written from the parts' calls: an
// animator keeps the controller it plays and when it updates; nothing is animated.
namespace UnityEngine
{
    public enum AnimatorUpdateMode { Normal, Fixed, UnscaledTime }

    public class RuntimeAnimatorController : Object { }

    public class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
    }
}
