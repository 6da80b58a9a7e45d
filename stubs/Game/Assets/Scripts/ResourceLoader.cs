// Stand-in for the game's resource loader (Assets.Scripts.ResourceLoader): the game's XML layouts by path and the
// scripts they name, looked up in the game's own assembly.
using System;
using System.Runtime.CompilerServices;
using System.Xml.Linq;

namespace Assets.Scripts
{
    public partial class ResourceLoader
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Type GetScriptType(string scriptTypeName) => typeof(ResourceLoader).Assembly.GetType(scriptTypeName);

        // Null when the game has no such layout.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public XElement LoadXml(string path)
            => StandIn.UiLayouts.All.TryGetValue(path, out string xml) ? XElement.Parse(xml) : null;
    }
}
