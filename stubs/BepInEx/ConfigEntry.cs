// Stand-in for BepInEx's configuration entries (not BepInEx's code): a setting's key, its
// description and acceptable range, and its typed value, written from the mod's callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Logging;

namespace BepInEx.Configuration
{
    /// <summary>Section and key of a setting; two with the same pair are the same setting.</summary>
    public class ConfigDefinition : IEquatable<ConfigDefinition>
    {
        public string Section { get; }
        public string Key { get; }

        public ConfigDefinition(string section, string key)
        {
            // This stub checks only for null; BepInEx's ConfigDefinition also throws on section or
            // key names that start or end with whitespace or contain characters such as '=', '[',
            // ']' or a newline, so names this stub accepts can still fail under BepInEx.
            Section = section ?? throw new ArgumentNullException(nameof(section));
            Key = key ?? throw new ArgumentNullException(nameof(key));
        }

        public bool Equals(ConfigDefinition other) =>
            other != null && string.Equals(Section, other.Section) && string.Equals(Key, other.Key);
        public override bool Equals(object obj) => Equals(obj as ConfigDefinition);
        public override int GetHashCode() => HashCode.Combine(Section, Key);
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        public object[] Tags { get; }

        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description ?? throw new ArgumentNullException(nameof(description));
            AcceptableValues = acceptableValues;
            Tags = tags ?? Array.Empty<object>();
        }
    }

    /// <summary>Limits on a setting's value; a value outside them is clamped when set.</summary>
    public abstract class AcceptableValueBase
    {
        public Type ValueType { get; }

        protected AcceptableValueBase(Type valueType)
        {
            ValueType = valueType;
        }

        public abstract object Clamp(object value);
        public abstract bool IsValid(object value);
        /// <summary>The comment line written above the setting in the file.</summary>
        public abstract string ToDescriptionString();
    }

    public class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }

        public AcceptableValueRange(T minValue, T maxValue) : base(typeof(T))
        {
            if (maxValue.CompareTo(minValue) < 0)
                throw new ArgumentException("maxValue has to be bigger than minValue");
            MinValue = minValue;
            MaxValue = maxValue;
        }

        // NaN compares below every number, so it clamps to MinValue.
        public override object Clamp(object value)
        {
            if (MinValue.CompareTo(value) > 0) return MinValue;
            if (MaxValue.CompareTo(value) < 0) return MaxValue;
            return value;
        }

        public override bool IsValid(object value) =>
            MinValue.CompareTo(value) <= 0 && MaxValue.CompareTo(value) >= 0;

        public override string ToDescriptionString() =>
            "# Acceptable value range: From " + Convert.ToString(MinValue, CultureInfo.InvariantCulture)
            + " to " + Convert.ToString(MaxValue, CultureInfo.InvariantCulture);
    }

    /// <summary>One setting of a ConfigFile, untyped.</summary>
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }
        public abstract object BoxedValue { get; set; }

        protected ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription configDescription)
        {
            ConfigFile = configFile ?? throw new ArgumentNullException(nameof(configFile));
            Definition = definition ?? throw new ArgumentNullException(nameof(definition));
            SettingType = settingType ?? throw new ArgumentNullException(nameof(settingType));
            Description = configDescription ?? new ConfigDescription(string.Empty);
            if (Description.AcceptableValues != null && !SettingType.IsAssignableFrom(Description.AcceptableValues.ValueType))
                throw new ArgumentException("The acceptable values are for " + Description.AcceptableValues.ValueType.Name
                    + ", the setting is " + SettingType.Name);
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() => TomlTypeConverter.ConvertToString(BoxedValue, SettingType);

        /// <summary>Sets the value from its text in the file; text that does not parse is ignored.</summary>
        public void SetSerializedValue(string value)
        {
            try
            {
                BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType);
            }
            catch (Exception e)
            {
                new ManualLogSource("BepInEx").LogWarning($"Config value of setting \"{Definition}\" could not be parsed and will be ignored. Reason: {e.Message}; Value: {value}");
            }
        }

        protected object ClampValue(object value) =>
            Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;

        /// <summary>The comment lines written above the setting in the file.</summary>
        internal IEnumerable<string> DescriptionLines()
        {
            if (!string.IsNullOrEmpty(Description.Description))
                yield return "## " + Description.Description.Replace("\r", "").Replace("\n", "\n## ");
            yield return "# Setting type: " + SettingType.Name;
            yield return "# Default value: " + TomlTypeConverter.ConvertToString(DefaultValue, SettingType);
            if (Description.AcceptableValues != null)
                yield return Description.AcceptableValues.ToDescriptionString();
        }
    }

    /// <summary>A typed setting. Setting Value raises SettingChanged and saves the file.</summary>
    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        public event EventHandler SettingChanged;

        private T _typedValue;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription configDescription)
            : base(configFile, definition, typeof(T), defaultValue, configDescription)
        {
            _typedValue = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get => _typedValue;
            set
            {
                value = (T)ClampValue(value);
                if (EqualityComparer<T>.Default.Equals(_typedValue, value)) return;
                _typedValue = value;
                SettingChanged?.Invoke(this, EventArgs.Empty);
                if (ConfigFile.SaveOnConfigSet) ConfigFile.Save();
            }
        }

        public override object BoxedValue
        {
            get => Value;
            set => Value = (T)value;
        }
    }
}
