// Stand-in for UnityEngine.Shader and Material: shaders are known by name; a material keeps its shader, colours,
// floats, textures and keywords for callers to read back. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed partial class Shader : Object
    {
        static readonly Dictionary<string, Shader> Known = new Dictionary<string, Shader>();

        /// <summary>
        /// An unknown name yields a new shader of that name, never null; Unity's Find returns null
        /// when no shader matches.
        /// </summary>
        public static Shader Find(string name)
        {
            if (Known.TryGetValue(name, out Shader s) && s != null) return s;
            return Known[name] = new Shader { name = name };
        }

        /// <summary>
        /// Different names can share an id here, since string hashes may collide; Unity gives each
        /// name its own id.
        /// </summary>
        public static int PropertyToID(string name) => name.GetHashCode();
    }

    public partial class Material : Object
    {
        Dictionary<string, object> _values = new Dictionary<string, object>();
        HashSet<string> _keywords = new HashSet<string>();

        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        public Shader shader { get; set; }
        public int renderQueue { get; set; } = -1;
        public Color color { get { return GetColor("_Color"); } set { SetColor("_Color", value); SetColor("_BaseColor", value); } }

        public bool HasProperty(string name) => _values.ContainsKey(name) || (shader != null && shader.Declares(name));
        public void SetColor(string name, Color value) { _values[name] = value; }
        public Color GetColor(string name) => _values.TryGetValue(name, out object v) && v is Color c ? c : Color.white;
        public void SetFloat(string name, float value) { _values[name] = value; }
        public float GetFloat(string name) => _values.TryGetValue(name, out object v) && v is float f ? f : 0f;
        public void EnableKeyword(string keyword) { _keywords.Add(keyword); }
        public void DisableKeyword(string keyword) { _keywords.Remove(keyword); }
        public bool IsKeywordEnabled(string keyword) => _keywords.Contains(keyword);

        internal override Object CloneObject()
        {
            var copy = (Material)base.CloneObject();
            copy._values = new Dictionary<string, object>(_values);
            copy._keywords = new HashSet<string>(_keywords);
            return copy;
        }
    }
}
