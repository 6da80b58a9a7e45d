// Stand-in for TextMeshPro's text (TMPro.TMP_Text) and font asset: the laid-out characters are the text's own, one
// per character; a font keeps its atlas textures.
using UnityEngine;

namespace TMPro
{
    public struct TMP_CharacterInfo
    {
        public char character;
    }

    public class TMP_TextInfo
    {
        public TMP_CharacterInfo[] characterInfo = new TMP_CharacterInfo[0];
        public int characterCount;
    }

    public class TMP_Text : MonoBehaviour
    {
        private string _text = "";
        private TMP_TextInfo _info;

        public string text
        {
            get { return _text; }
            set { _text = value ?? ""; _info = null; }
        }

        public TMP_TextInfo textInfo
        {
            get
            {
                if (_info != null) return _info;
                _info = new TMP_TextInfo { characterCount = _text.Length, characterInfo = new TMP_CharacterInfo[_text.Length] };
                for (int i = 0; i < _text.Length; i++) _info.characterInfo[i].character = _text[i];
                return _info;
            }
        }
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Texture2D[] atlasTextures = new Texture2D[0];
    }
}
