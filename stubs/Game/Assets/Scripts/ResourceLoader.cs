// Stand-in for the game's resource loader (Assets.Scripts.ResourceLoader): the text resources the game ships, by path.
using System.IO;

namespace Assets.Scripts
{
    public class ResourceLoader
    {
        // A missing resource throws when asked to, else reads as null.
        public string LoadText(string path, bool throwIfMissing)
        {
            if (StandIn.MapContent.Texts.TryGetValue(path, out string text)) return text;
            if (throwIfMissing) throw new FileNotFoundException("no resource " + path, path);
            return null;
        }
    }
}
