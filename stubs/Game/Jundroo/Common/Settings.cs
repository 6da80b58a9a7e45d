// Stand-in for the game's settings model (Jundroo.Common.Settings, Jundroo.Common.DataTypes): settings in categories,
// each with its state, apply type, display text and its XML form (an attribute named after the setting; a missing
// attribute gives the default). CommitChanges applies the value set.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Jundroo.Common.DataTypes;

namespace Jundroo.Common.DataTypes
{
    public struct StringValueTypeWrapper
    {
        readonly string _value;
        StringValueTypeWrapper(string value) { _value = value; }
        public static explicit operator string(StringValueTypeWrapper w) => w._value ?? "";
        public static explicit operator StringValueTypeWrapper(string s) => new StringValueTypeWrapper(s);
        public override string ToString() => _value ?? "";
    }
}

namespace Jundroo.Common.Settings
{
    public enum SettingState { Disabled, Invisible, Hidden, Visible }
    public enum SettingApplyType { Immediate, FlightDesignerReset, RequiresRestart }

    public abstract class Setting
    {
        protected Setting(string xmlName, string displayName, SettingState state, SettingApplyType applyType)
        {
            XmlName = xmlName;
            DisplayName = displayName;
            State = state;
            ApplyType = applyType;
        }

        public string XmlName { get; }
        public string DisplayName { get; }
        public string Description { get; set; }
        public SettingState State { get; set; }
        public SettingApplyType ApplyType { get; }

        // The value in force: what the game runs with, set by CommitChanges.
        public string AppliedText { get; protected set; }

        public void SaveToXml(XElement element) { element.SetAttributeValue(XmlName, Text); }

        public void RestoreFromXml(XElement element)
        {
            string text = (string)element.Attribute(XmlName);
            if (text == null) ResetToDefault(); else Text = text;
        }

        public void CommitChanges() { AppliedText = Text; }

        // The value in its XML form.
        internal abstract string Text { get; set; }
        internal abstract void ResetToDefault();
    }

    public abstract class Setting<T> : Setting
    {
        readonly T _default;
        T _value;

        protected Setting(string xmlName, string displayName, T defaultValue, SettingState state, SettingApplyType applyType)
            : base(xmlName, displayName, state, applyType)
        {
            _default = _value = defaultValue;
            AppliedText = Text;
        }

        // Raised when the value changes.
        public event Action Changed;

        public T Value
        {
            get { return _value; }
            set
            {
                T old = _value;
                _value = Limit(value);
                if (!Equals(old, _value)) Changed?.Invoke();
            }
        }

        protected virtual T Limit(T value) => value;
        internal override void ResetToDefault() { Value = _default; }
    }

    public class NumericSetting<T> : Setting<T> where T : struct, IComparable<T>, IConvertible
    {
        readonly Func<T, string> _display;

        public NumericSetting(string xmlName, string displayName, T defaultValue, T min, T max, T step, Func<T, string> display,
            SettingState state, SettingApplyType applyType = SettingApplyType.Immediate)
            : base(xmlName, displayName, defaultValue, state, applyType)
        {
            Min = min;
            Max = max;
            Step = step;
            _display = display;
        }

        public T Min { get; }
        public T Max { get; }
        public T Step { get; }
        public bool UseSpinnerUI { get; set; }

        public string GetDisplayValue(T value) => _display(value);
        public string DisplayValue => GetDisplayValue(Value);

        protected override T Limit(T value) => value.CompareTo(Min) < 0 ? Min : value.CompareTo(Max) > 0 ? Max : value;

        internal override string Text
        {
            get { return Convert.ToString(Value, CultureInfo.InvariantCulture); }
            set { Value = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture); }
        }
    }

    public class BoolSetting : Setting<bool>
    {
        public BoolSetting(string xmlName, string displayName, bool defaultValue, SettingState state,
            SettingApplyType applyType = SettingApplyType.Immediate)
            : base(xmlName, displayName, defaultValue, state, applyType) { }

        internal override string Text
        {
            get { return Value ? "true" : "false"; }
            set { Value = bool.Parse(value); }
        }
    }

    public class StringSetting : Setting<StringValueTypeWrapper>
    {
        public StringSetting(string xmlName, string displayName, string defaultValue, SettingState state,
            SettingApplyType applyType = SettingApplyType.Immediate)
            : base(xmlName, displayName, (StringValueTypeWrapper)defaultValue, state, applyType) { }

        internal override string Text
        {
            get { return (string)Value; }
            set { Value = (StringValueTypeWrapper)value; }
        }
    }

    public interface IEnumSetting
    {
        IReadOnlyList<string> AvailableStringValues { get; }
        string DisplayValue { get; }
        string GetDisplayValue(string value);
        void SetInternalValueFromDisplayValue(string displayValue);
    }

    // Internal values are the enum's names; the display text puts spaces between the words.
    public class EnumSetting<TEnum> : Setting<TEnum>, IEnumSetting where TEnum : struct
    {
        public EnumSetting(string xmlName, string displayName, TEnum defaultValue, SettingState state,
            SettingApplyType applyType = SettingApplyType.Immediate)
            : base(xmlName, displayName, defaultValue, state, applyType) { }

        public IReadOnlyList<string> AvailableStringValues => Enum.GetNames(typeof(TEnum));
        public string DisplayValue => GetDisplayValue(Text);

        public string GetDisplayValue(string value)
            => string.Concat(value.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));

        public void SetInternalValueFromDisplayValue(string displayValue)
            => Text = AvailableStringValues.First(v => GetDisplayValue(v) == displayValue);

        internal override string Text
        {
            get { return Value.ToString(); }
            set { Value = (TEnum)Enum.Parse(typeof(TEnum), value); }
        }
    }

    public class SettingsCategory
    {
        public SettingsCategory(string xmlName, string name, SettingState state, params Setting[] settings)
        {
            CategoryXmlName = xmlName;
            CategoryName = name;
            State = state;
            Settings = settings;
        }

        public string CategoryXmlName { get; }
        public string CategoryName { get; }
        public SettingState State { get; set; }
        public IReadOnlyList<Setting> Settings { get; }
    }
}
