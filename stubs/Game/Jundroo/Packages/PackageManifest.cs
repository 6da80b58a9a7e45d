// Stand-in for the game's Jundroo.Packages namespace, which 010's FrameProfiler imports without using anything
// from it; nothing else of it is needed.
namespace Jundroo.Packages
{
    internal static class PackageManifest { }
}
