// Stand-in for UnityEngine.Material: textures by property, override tags and the instancing switch, kept for callers.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material
    {
        readonly Dictionary<string, string> _tags = new Dictionary<string, string>();

        public bool enableInstancing { get; set; }
        public void SetTexture(string name, Texture value) { _values[name] = value; }
        public Texture GetTexture(string name) => _values.TryGetValue(name, out object v) ? v as Texture : null;
        public void SetOverrideTag(string tag, string value) { _tags[tag] = value; }
        public string GetTag(string tag, bool searchFallbacks) => _tags.TryGetValue(tag, out string v) ? v : "";
    }
}
