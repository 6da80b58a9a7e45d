// Stand-in for UnityEngine.Material's remaining property kinds (vectors, integers, matrices, arrays, texture scale and
// offset), keywords as a list, GI flags, tags and shader passes, and Shader's property listing: all kept for callers to
// read back; a shader lists the properties it declares, textures being those named like _...Tex or _...Map.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [System.Flags]
    public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public partial class Material
    {
        readonly HashSet<string> _disabledPasses = new HashSet<string>();

        public Texture mainTexture { get { return GetTexture("_MainTex"); } set { SetTexture("_MainTex", value); } }
        public string[] shaderKeywords { get { return _keywords.ToArray(); } set { _keywords = new HashSet<string>(value ?? new string[0]); } }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; } = MaterialGlobalIlluminationFlags.EmissiveIsBlack;
        public bool doubleSidedGI { get; set; }

        T Get<T>(string name, T fallback) => _values.TryGetValue(name, out object v) && v is T t ? t : fallback;

        public void SetVector(string name, Vector4 value) { _values[name] = value; }
        public Vector4 GetVector(string name) => Get(name, new Vector4(0f, 0f, 0f, 0f));
        public void SetInteger(string name, int value) { _values[name] = value; }
        public int GetInteger(string name) => Get(name, 0);
        public void SetMatrix(string name, Matrix4x4 value) { _values[name] = value; }
        public Matrix4x4 GetMatrix(string name) => Get(name, Matrix4x4.identity);
        /// <summary>
        /// Every call stores a copy of any length; Unity caps a later, longer array at the length
        /// first set for that property.
        /// </summary>
        public void SetFloatArray(string name, float[] values) { _values[name] = values.ToArray(); }
        public float[] GetFloatArray(string name) => Get<float[]>(name, null);
        public void SetVectorArray(string name, Vector4[] values) { _values[name] = values.ToArray(); }
        public Vector4[] GetVectorArray(string name) => Get<Vector4[]>(name, null);
        public void SetMatrixArray(string name, Matrix4x4[] values) { _values[name] = values.ToArray(); }
        public Matrix4x4[] GetMatrixArray(string name) => Get<Matrix4x4[]>(name, null);
        /// <summary>
        /// Scale and offset sit under their own keys, so GetVector(name + "_ST") does not see them;
        /// Unity packs both into that one vector.
        /// </summary>
        public void SetTextureScale(string name, Vector2 value) { _values[name + "_ST.scale"] = value; }
        public Vector2 GetTextureScale(string name) => Get(name + "_ST.scale", Vector2.one);
        public void SetTextureOffset(string name, Vector2 value) { _values[name + "_ST.offset"] = value; }
        public Vector2 GetTextureOffset(string name) => Get(name + "_ST.offset", Vector2.zero);

        public string GetTag(string tag, bool searchFallbacks, string defaultValue)
        {
            string v = GetTag(tag, searchFallbacks);
            return string.IsNullOrEmpty(v) ? defaultValue : v;
        }

        public void SetShaderPassEnabled(string passName, bool enabled)
        {
            if (enabled) _disabledPasses.Remove(passName);
            else _disabledPasses.Add(passName);
        }

        public bool GetShaderPassEnabled(string passName) => !_disabledPasses.Contains(passName);

        public void CopyPropertiesFromMaterial(Material source)
        {
            _values = new Dictionary<string, object>(source._values);
            _keywords = new HashSet<string>(source._keywords);
        }

        // The properties set on this material or declared by its shader, of the given kind.
        public string[] GetPropertyNames(MaterialPropertyType type)
        {
            IEnumerable<string> names = _values.Keys.Where(k => !k.Contains("_ST."));
            if (shader != null) names = names.Concat(Enumerable.Range(0, shader.GetPropertyCount()).Select(shader.GetPropertyName));
            return names.Distinct().Where(n => KindOf(n) == type).ToArray();
        }

        MaterialPropertyType KindOf(string name)
        {
            if (_values.TryGetValue(name, out object v))
                return v is Texture ? MaterialPropertyType.Texture : v is int ? MaterialPropertyType.Int
                    : v is Matrix4x4 || v is Matrix4x4[] ? MaterialPropertyType.Matrix : v is Color || v is Vector4 || v is Vector4[] ? MaterialPropertyType.Vector
                    : MaterialPropertyType.Float;
            return Shader.IsTextureName(name) ? MaterialPropertyType.Texture : name.Contains("Color") ? MaterialPropertyType.Vector : MaterialPropertyType.Float;
        }
    }

    public sealed partial class Shader
    {
        static readonly string[] NoProperties = new string[0];

        string[] Properties => Declared.TryGetValue(name, out var d) ? d.Properties : NoProperties;

        internal static bool IsTextureName(string property) => property.EndsWith("Tex") || property.EndsWith("Map");

        public int GetPropertyCount() => Properties.Length;
        public string GetPropertyName(int index) => Properties[index];
        /// <summary>
        /// The type is guessed from the name, so Vector, Range and Int never come back; Unity
        /// returns the type the shader declares.
        /// </summary>
        public ShaderPropertyType GetPropertyType(int index)
        {
            string p = Properties[index];
            return IsTextureName(p) ? ShaderPropertyType.Texture : p.Contains("Color") ? ShaderPropertyType.Color : ShaderPropertyType.Float;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShaderPropertyType { Color, Vector, Float, Range, Texture, Int }
}
