// Stand-in for BepInEx 5's ConfigEntryBase and ConfigEntry<T>: one bound setting of a ConfigFile, its value
// kept within its acceptable values, its change announced on the entry and on the file.
using System;
using System.Collections.Generic;
using System.IO;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? new ConfigDescription("");
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values' type differs from the setting's type.", nameof(configDescription));
            DefaultValue = defaultValue;
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Sets the value from its text in the file; text that isn't a value of the type is reported and ignored.</summary>
        public void SetSerializedValue(string value)
        {
            object parsed;
            try
            {
                parsed = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e) when (e is FormatException or ArgumentException or OverflowException)
            {
                ConfigFile.ReportBadValue(Definition, value, e);
                return;
            }
            BoxedValue = parsed;
        }

        /// <summary>The comment lines above the setting's "Key = value" line.</summary>
        internal void WriteDescription(TextWriter writer)
        {
            if (!string.IsNullOrEmpty(Description.Description))
                foreach (string line in Description.Description.Replace("\r\n", "\n").Split('\n'))
                    writer.WriteLine("## " + line);

            writer.WriteLine("# Setting type: " + SettingType.Name);
            writer.WriteLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));

            if (Description.AcceptableValues != null)
            {
                writer.WriteLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                writer.WriteLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    writer.WriteLine("# Multiple values can be set at the same time by separating them with , (e.g. Debug, Warning)");
            }
        }

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        /// <summary>Saves the file if it saves on every set, then raises the file's SettingChanged.</summary>
        protected void OnSettingChanged(object sender) => ConfigFile.OnSettingChanged(sender, this);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = (T)ClampValue(defaultValue);
        }

        public event EventHandler SettingChanged;

        public T Value
        {
            get => _typedValue;
            set
            {
                value = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                OnSettingChanged(this);
                var handler = SettingChanged;
                if (handler == null) return;
                try { handler(this, EventArgs.Empty); }
                catch (Exception e) { ConfigFile.ReportHandlerError(Definition, e); }
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }

        /// <summary>Bind's value from the file: no events, no save.</summary>
        internal void SetSilently(T value) => _typedValue = (T)ClampValue(value);
    }
}
