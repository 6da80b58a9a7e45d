// Stand-in for UnityEngine.Cursor and CursorLockMode, written from the parts' calls: the mouse cursor's lock and
// visibility as the game last set them.
namespace UnityEngine
{
    public enum CursorLockMode { None, Locked, Confined }

    public static class Cursor
    {
        public static CursorLockMode lockState { get; set; }
        public static bool visible { get; set; } = true;
    }
}
