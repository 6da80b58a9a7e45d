// Stand-in for the game's settings controls (Assets.Scripts.UI.Controls): each wraps a row built from one of the
// control templates (label, value text, toggle, slider, spinner, text box, button) and passes the player's changes on.
using System;
using System.Collections.Generic;
using Jundroo.Juicy.Widgets;

namespace Assets.Scripts.UI.Controls
{
    public abstract class ControlBase
    {
        protected ControlBase(Widget widget) { Widget = widget; }

        public Widget Widget { get; }

        public string LabelText
        {
            get { return Widget.FindWidget<TextWidget>("label").Text; }
            set { Widget.FindWidget<TextWidget>("label").Text = value; }
        }
    }

    public class TextControl : ControlBase
    {
        public TextControl(Widget widget) : base(widget) { }
        public TextWidget ValueText => Widget.FindWidget<TextWidget>("value");
    }

    public class ToggleControl : ControlBase
    {
        public ToggleControl(Widget widget) : base(widget) { Toggle.ValueChanged += v => ValueChanged?.Invoke(v); }
        public ToggleWidget Toggle => Widget.FindWidget<ToggleWidget>("toggle");
        public event Action<bool> ValueChanged;
    }

    public class SliderControl : ControlBase
    {
        Func<float, string> _formatter;

        public SliderControl(Widget widget) : base(widget)
        {
            Slider.ValueChanged += v => ShowValue();
            Slider.Released += v => OnRelease?.Invoke(this, v);
        }

        public SliderWidget Slider => Widget.FindWidget<SliderWidget>("slider");
        public TextWidget ValueText => Widget.FindWidget<TextWidget>("value");
        public event Action<SliderControl, float> OnRelease;

        public Func<float, string> ValueFormatter
        {
            get { return _formatter; }
            set { _formatter = value; ShowValue(); }
        }

        // steps: the number of positions on the slider (0: any value in the range).
        public void SetRange(float min, float max, int steps)
        {
            Slider.Slider.minValue = min;
            Slider.Slider.maxValue = max;
            Slider.Steps = steps;
            Slider.Slider.value = Slider.Slider.value;
            ShowValue();
        }

        public void SetValue(float value)
        {
            Slider.Slider.value = value;
            ShowValue();
        }

        void ShowValue()
        {
            float v = Slider.Slider.value;
            ValueText.Text = _formatter != null ? _formatter(v) : v.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }

    public class SpinnerControl : ControlBase
    {
        public SpinnerControl(Widget widget) : base(widget) { Spinner.ValueChanged += v => OnValueChanged?.Invoke(this, v); }
        SpinnerWidget Spinner => Widget.FindWidget<SpinnerWidget>("spinner");
        public List<string> Values => Spinner.Values;
        public string Value { get { return Spinner.Value; } set { Spinner.Value = value; } }
        public event Action<SpinnerControl, string> OnValueChanged;
    }

    public class TextInputControl : ControlBase
    {
        public TextInputControl(Widget widget) : base(widget) { Input.EndEdit += v => OnValueChanged?.Invoke(v); }
        TextInputWidget Input => Widget.FindWidget<TextInputWidget>("input");
        public string Value { get { return Input.Text; } set { Input.Text = value; } }
        public event Action<string> OnValueChanged;
    }

    public class ButtonControl : ControlBase
    {
        public ButtonControl(Widget widget) : base(widget) { }
        public ButtonWidget Button => Widget.FindWidget<ButtonWidget>("button");
        public TextWidget ValueText => Widget.FindWidget<TextWidget>("value");
    }
}
