// Stand-in for BepInEx's config entries (a bound setting and its value), written from the parts' calls.
using System;
using System.Collections.Generic;
using System.Text;

namespace BepInEx.Configuration
{
    public sealed class SettingChangedEventArgs : EventArgs
    {
        public SettingChangedEventArgs(ConfigEntryBase changedSetting)
        {
            ChangedSetting = changedSetting;
        }

        public ConfigEntryBase ChangedSetting { get; }
    }

    public abstract class ConfigEntryBase
    {
        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType, object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            DefaultValue = defaultValue;
            Description = configDescription ?? ConfigDescription.Empty;
            var accept = Description.AcceptableValues;
            if (accept != null && !settingType.IsAssignableFrom(accept.ValueType))
                throw new ArgumentException("The acceptable values of " + definition + " are of type " + accept.ValueType.Name + ", the setting is " + settingType.Name + ".");
        }

        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Sets the value from its .cfg text; text that doesn't parse is logged and the value is kept.</summary>
        public void SetSerializedValue(string value) => SetSerializedValue(value, true);

        internal void SetSerializedValue(string value, bool notify)
        {
            object parsed;
            try
            {
                parsed = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                Logging.Logger.Loader.LogWarning("Config value of setting \"" + Definition + "\" could not be parsed and is ignored (" + e.Message + "): " + value);
                return;
            }
            SetValue(parsed, notify);
        }

        internal abstract void SetValue(object value, bool notify);

        internal void WriteDescription(StringBuilder sb)
        {
            if (Description.Description.Length > 0)
                foreach (var line in Description.Description.Replace("\r", "").Split('\n'))
                    sb.AppendLine("## " + line);
            sb.AppendLine("# Setting type: " + SettingType.Name);
            sb.AppendLine("# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType));
            if (Description.AcceptableValues != null)
            {
                sb.AppendLine(Description.AcceptableValues.ToDescriptionString());
            }
            else if (SettingType.IsEnum)
            {
                sb.AppendLine("# Acceptable values: " + string.Join(", ", Enum.GetNames(SettingType)));
                if (SettingType.IsDefined(typeof(FlagsAttribute), false))
                    sb.AppendLine("# Several values can be set at once, separated by \", \".");
            }
        }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _value = Clamp(defaultValue);
        }

        /// <summary>Raised when Value changes (after the clamp), before the file's SettingChanged.</summary>
        public event EventHandler SettingChanged;

        public T Value
        {
            get => _value;
            set => Set(value, true);
        }

        public override object BoxedValue
        {
            get => _value;
            set => Set((T)value, true);
        }

        internal override void SetValue(object value, bool notify) => Set((T)value, notify);

        private void Set(T value, bool notify)
        {
            value = Clamp(value);
            if (EqualityComparer<T>.Default.Equals(_value, value))
                return;
            _value = value;
            if (!notify)
                return;
            // The entry's own handlers run here, with the entry as sender and EventArgs.Empty. In
            // BepInEx the entry relays the file's SettingChanged instead, so its handlers run
            // after the file's and get the file as sender and a SettingChangedEventArgs.
            SettingChanged?.Invoke(this, EventArgs.Empty);
            ConfigFile.OnSettingChanged(this);
        }

        private T Clamp(T value)
            => Description.AcceptableValues == null ? value : (T)Description.AcceptableValues.Clamp(value);
    }
}
