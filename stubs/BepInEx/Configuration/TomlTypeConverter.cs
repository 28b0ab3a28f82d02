// Stand-in for BepInEx 5's TomlTypeConverter: a setting's value to and from its text in the .cfg,
// for the types the plugin binds (string, bool, int, float, enums including [Flags]).
using System;
using System.Globalization;
using System.Text;

namespace BepInEx.Configuration
{
    internal static class TomlTypeConverter
    {
        internal static bool CanConvert(Type type) =>
            type == typeof(string) || type == typeof(bool) || type == typeof(int) || type == typeof(float) || type.IsEnum;

        internal static string ConvertToString(object value, Type type)
        {
            if (type == typeof(string)) return Escape((string)value ?? "");
            if (type == typeof(bool)) return (bool)value ? "true" : "false";
            if (type == typeof(int)) return ((int)value).ToString(CultureInfo.InvariantCulture);
            if (type == typeof(float)) return ((float)value).ToString(CultureInfo.InvariantCulture);
            if (type.IsEnum) return value.ToString();
            throw new InvalidOperationException($"Type {type.FullName} is not supported by the config system.");
        }

        /// <summary>Throws FormatException (or ArgumentException, OverflowException) on text that isn't a value of the type.</summary>
        internal static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(string)) return Unescape(text);
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            if (type.IsEnum) return Enum.Parse(type, text, true);
            throw new InvalidOperationException($"Type {type.FullName} is not supported by the config system.");
        }

        /// <summary>Backslashes and control characters are written as escapes, so a value stays on its one line.</summary>
        private static string Escape(string text)
        {
            var sb = new StringBuilder(text.Length);
            foreach (char c in text)
            {
                switch (c)
                {
                    case '\\': sb.Append(@"\\"); break;
                    case '\n': sb.Append(@"\n"); break;
                    case '\r': sb.Append(@"\r"); break;
                    case '\t': sb.Append(@"\t"); break;
                    case '\0': sb.Append(@"\0"); break;
                    case '\a': sb.Append(@"\a"); break;
                    case '\b': sb.Append(@"\b"); break;
                    case '\f': sb.Append(@"\f"); break;
                    case '\v': sb.Append(@"\v"); break;
                    case '"': sb.Append("\\\""); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        private static string Unescape(string text)
        {
            if (text.IndexOf('\\') < 0) return text;
            var sb = new StringBuilder(text.Length);
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c != '\\' || i + 1 == text.Length)
                {
                    sb.Append(c);
                    continue;
                }
                char n = text[++i];
                switch (n)
                {
                    case '\\': sb.Append('\\'); break;
                    case 'n': sb.Append('\n'); break;
                    case 'r': sb.Append('\r'); break;
                    case 't': sb.Append('\t'); break;
                    case '0': sb.Append('\0'); break;
                    case 'a': sb.Append('\a'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'v': sb.Append('\v'); break;
                    case '"': sb.Append('"'); break;
                    case '\'': sb.Append('\''); break;
                    default: sb.Append('\\').Append(n); break;
                }
            }
            return sb.ToString();
        }
    }
}
