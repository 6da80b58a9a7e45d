// Stand-in for BepInEx's conversion of setting values to and from .cfg text, written from the types the parts bind.
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    public static class TomlTypeConverter
    {
        /// <summary>
        /// Only these seven kinds pass here. BepInEx also converts the other number types, such as
        /// byte, uint and decimal, and Unity types such as Color and Vector3.
        /// </summary>
        public static bool CanConvert(Type type)
            => type.IsEnum || type == typeof(string) || type == typeof(bool) || type == typeof(int)
               || type == typeof(long) || type == typeof(float) || type == typeof(double);

        public static string ConvertToString(object value, Type valueType)
        {
            if (valueType == typeof(string))
                return Escape((string)value ?? "");
            if (valueType == typeof(bool))
                return (bool)value ? "true" : "false";
            if (valueType.IsEnum)
                return value.ToString();   // a [Flags] value comes out as "A, B"
            if (valueType == typeof(float) || valueType == typeof(double))
                return ((IFormattable)value).ToString("R", CultureInfo.InvariantCulture);
            if (valueType == typeof(int) || valueType == typeof(long))
                return ((IFormattable)value).ToString(null, CultureInfo.InvariantCulture);
            throw new NotSupportedException("Type " + valueType.Name + " is not supported by the config system.");
        }

        public static object ConvertToValue(string value, Type valueType)
        {
            if (valueType == typeof(string))
                return Unescape(value);
            value = value.Trim();
            if (valueType == typeof(bool))
                return bool.Parse(value);
            if (valueType.IsEnum)
                return Enum.Parse(valueType, value, true);
            if (valueType == typeof(int))
                return int.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(long))
                return long.Parse(value, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (valueType == typeof(float))
                return float.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (valueType == typeof(double))
                return double.Parse(value, NumberStyles.Float, CultureInfo.InvariantCulture);
            throw new NotSupportedException("Type " + valueType.Name + " is not supported by the config system.");
        }

        // Backslashes, line breaks and tabs are escaped so a string stays on its one line.
        private static string Escape(string s)
            => s.Replace("\\", "\\\\").Replace("\n", "\\n").Replace("\r", "\\r").Replace("\t", "\\t");

        /// <summary>
        /// Only \n, \r, \t and the backslash are handled here and in Escape; BepInEx's string
        /// escaping also covers quotes and the other control characters.
        /// </summary>
        private static string Unescape(string s)
        {
            var sb = new StringBuilder(s.Length);
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                if (c == '\\' && i + 1 < s.Length)
                {
                    char n = s[i + 1];
                    string mapped = n == 'n' ? "\n" : n == 'r' ? "\r" : n == 't' ? "\t" : n == '\\' ? "\\" : null;
                    if (mapped != null)
                    {
                        sb.Append(mapped);
                        i++;
                        continue;
                    }
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
