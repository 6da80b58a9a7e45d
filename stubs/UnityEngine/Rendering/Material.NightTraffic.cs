// Stand-in for UnityEngine.Material (continued): textures by property, override tags and the instancing switch, kept
// for callers; a pass is found by name in the material's shader.
using System.Collections.Generic;

namespace UnityEngine
{
    public partial class Material
    {
        readonly Dictionary<string, string> _tags = new Dictionary<string, string>();

        public bool enableInstancing { get; set; }
        public void SetTexture(string name, Texture value) { _values[name] = value; }
        public void SetOverrideTag(string tag, string value) { _tags[tag] = value; }
        public int FindPass(string passName) => shader != null ? shader.PassIndex(passName) : -1;
    }
}
