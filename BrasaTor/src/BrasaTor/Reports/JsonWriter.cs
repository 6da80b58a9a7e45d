using System.Globalization;
using System.Text;

namespace BrasaTor.Reports
{
    /// <summary>
    /// Writes JSON in order: Begin/End an object or array, Prop a key, Item before each array entry,
    /// then a value. A null value writes null.
    /// </summary>
    internal sealed class JsonWriter
    {
        private readonly StringBuilder _sb = new StringBuilder();
        // Whether the open object or array already holds an entry, so the next one needs a comma.
        private bool _hasEntry;

        public JsonWriter Begin(char bracket)
        {
            _sb.Append(bracket);
            _hasEntry = false;
            return this;
        }

        public void End(char bracket)
        {
            _sb.Append(bracket);
            _hasEntry = true;
        }

        public JsonWriter Prop(string name)
        {
            Item();
            Quote(name);
            _sb.Append(':');
            return this;
        }

        public JsonWriter Item()
        {
            if (_hasEntry)
                _sb.Append(',');
            _hasEntry = true;
            return this;
        }

        public void Str(string value)
        {
            if (value == null) _sb.Append("null");
            else Quote(value);
        }

        public void Num(int? value) => _sb.Append(value.HasValue ? value.Value.ToString(CultureInfo.InvariantCulture) : "null");

        public void Bool(bool? value) => _sb.Append(value.HasValue ? (value.Value ? "true" : "false") : "null");

        public override string ToString() => _sb.ToString();

        private void Quote(string s)
        {
            _sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"': _sb.Append("\\\""); break;
                    case '\\': _sb.Append("\\\\"); break;
                    case '\n': _sb.Append("\\n"); break;
                    case '\r': _sb.Append("\\r"); break;
                    case '\t': _sb.Append("\\t"); break;
                    default:
                        if (c < ' ') _sb.Append("\\u").Append(((int)c).ToString("x4"));
                        else _sb.Append(c);
                        break;
                }
            }
            _sb.Append('"');
        }
    }
}
