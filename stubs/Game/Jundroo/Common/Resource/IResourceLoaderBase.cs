// Stand-in for the game's resource loader interface (Jundroo.Common.Resource.IResourceLoaderBase), written from the
// parts' calls: an asset by its path.
namespace Jundroo.Common.Resource
{
    public interface IResourceLoaderBase
    {
        T Load<T>(string path, bool throwIfMissing) where T : class;
    }
}
