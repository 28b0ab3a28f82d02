// Stand-in for BepInEx 5's TomlTypeConverter: a setting's value to and from its text in the .cfg, for the
// types the plugin binds (string, bool, int, float, enums). A string is written as it is: the one string
// setting holds a filter name, which has no line breaks or other control characters to escape.
using System;
using System.Globalization;

namespace BepInEx.Configuration
{
    internal static class TomlTypeConverter
    {
        internal static string ConvertToString(object value, Type type) =>
            type == typeof(bool) ? ((bool)value ? "true" : "false") : Convert.ToString(value, CultureInfo.InvariantCulture);

        /// <summary>Throws FormatException (or ArgumentException, OverflowException) on text that isn't a value of the type.</summary>
        internal static object ConvertToValue(string text, Type type)
        {
            if (type == typeof(string)) return text;
            if (type == typeof(bool)) return bool.Parse(text);
            if (type == typeof(int)) return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
            if (type == typeof(float)) return float.Parse(text, NumberStyles.Float, CultureInfo.InvariantCulture);
            return Enum.Parse(type, text, true);
        }
    }
}
