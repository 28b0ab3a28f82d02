// Stand-in for BepInEx 5's ConfigEntryBase and ConfigEntry<T>: one bound setting of a ConfigFile, its value
// kept within its acceptable values, its change announced on the entry and on the file.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        private protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition)
        {
            ConfigFile = configFile;
            Definition = definition;
        }

        private protected ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }

        internal abstract string GetSerializedValue();

        /// <summary>Sets the value from its text in the file, as a change; text that isn't a value of the type is reported and ignored.</summary>
        internal abstract void SetSerializedValue(string value);

        /// <summary>The comment lines above the setting's "Key = value" line.</summary>
        internal abstract void WriteDescription(TextWriter writer);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private readonly T _defaultValue;
        private readonly ConfigDescription _description;
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition)
        {
            _defaultValue = defaultValue;
            _description = configDescription;
            _typedValue = Clamp(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = Clamp(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                ConfigFile.OnSettingChanged(this);
                var handler = SettingChanged;
                if (handler == null) return;
                try { handler(this, EventArgs.Empty); }
                catch (Exception e) { ConfigFile.ReportHandlerError(Definition, e); }
            }
        }

        internal override string GetSerializedValue() => TomlTypeConverter.ConvertToString(_typedValue, typeof(T));

        internal override void SetSerializedValue(string value)
        {
            if (TryRead(value, out T read)) Value = read;
        }

        /// <summary>Bind's value from the file: no events, no save.</summary>
        internal void SetSilently(string value)
        {
            if (TryRead(value, out T read)) _typedValue = Clamp(read);
        }

        internal override void WriteDescription(TextWriter writer)
        {
            writer.WriteLine("## " + _description.Description);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(_defaultValue, typeof(T)));
            if (_description.AcceptableValues != null)
                writer.WriteLine(_description.AcceptableValues.ToDescriptionString());
            else if (typeof(T).IsEnum)
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(typeof(T))));
        }

        private bool TryRead(string text, out T value)
        {
            try
            {
                value = (T)TomlTypeConverter.ConvertToValue(text, typeof(T));
                return true;
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
            {
                ConfigFile.ReportBadValue(Definition, text, e);
                value = default;
                return false;
            }
        }

        private T Clamp(T value) => _description.AcceptableValues != null ? (T)_description.AcceptableValues.Clamp(value) : value;
    }
}
