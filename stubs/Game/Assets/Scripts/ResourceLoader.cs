// Stand-in for the game's resource loader (Assets.Scripts.ResourceLoader): the text resources the game ships and its XML
// layouts, by path, and the scripts the layouts name, looked up in the game's own assembly.
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Assets.Scripts
{
    public partial class ResourceLoader
    {
        // A missing resource throws when asked to, else reads as null.
        public string LoadText(string path, bool throwIfMissing)
        {
            if (StandIn.MapContent.Texts.TryGetValue(path, out string text)) return text;
            if (throwIfMissing) throw new FileNotFoundException("no resource " + path, path);
            return null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Type GetScriptType(string scriptTypeName) => typeof(ResourceLoader).Assembly.GetType(scriptTypeName);

        // Null when the game has no such layout.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public XElement LoadXml(string path)
            => StandIn.UiLayouts.All.TryGetValue(path, out string xml) ? XElement.Parse(xml) : null;
    }
}
