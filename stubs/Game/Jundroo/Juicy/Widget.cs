// Stand-in for the game's UI widgets (Jundroo.Juicy.Widgets): each widget is a GameObject with its id, classes,
// attributes and children, built from XML layouts by WidgetContext. Nothing is drawn; the widgets hold what callers
// set and read, and the host's click and type commands act on them as the player would (Click, Type).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace Jundroo.Juicy.Widgets
{
    public class Widget : MonoBehaviour
    {
        public string Id { get; internal set; }
        public HashSet<string> Classes { get; } = new HashSet<string>();
        public Dictionary<string, string> Attributes { get; } = new Dictionary<string, string>();
        public Dictionary<string, string> Styles { get; } = new Dictionary<string, string>();
        public WidgetContext Context { get; internal set; }
        public Stylesheet Stylesheet { get; internal set; }

        public event Action<Widget> Clicked;

        public Widget Parent => transform.parent != null ? transform.parent.GetComponent<Widget>() : null;

        public IReadOnlyList<Widget> Widgets
            => transform.Children.Select(t => t.GetComponent<Widget>()).Where(w => w != null).ToList();

        public int Index => Parent != null ? Parent.Widgets.ToList().IndexOf(this) : 0;

        public void SetIndex(int index)
        {
            var siblings = transform.parent.Children;
            siblings.Remove(transform);
            siblings.Insert(Mathf.Clamp(index, 0, siblings.Count), transform);
        }

        public bool Visible
        {
            get { return gameObject.activeSelf; }
            set { gameObject.SetActive(value); }
        }

        public Widget FindWidget(string id) => FindWidget<Widget>(id);

        public T FindWidget<T>(string id) where T : Widget
            => GetComponentsInChildren<Widget>(true).Where(w => w.Id == id).OfType<T>().FirstOrDefault();

        public void Destroy()
        {
            transform.SetParent(null, false);
            DestroyImmediate(gameObject);
        }

        public void EnableClass(string className, bool enable)
        {
            if (enable) Classes.Add(className); else Classes.Remove(className);
        }

        // The player clicks this widget.
        public virtual void Click() { Clicked?.Invoke(this); }

        // The player types into this widget; false when it takes no typing.
        public virtual bool Type(string text) => false;

        // One line for the host's dump.
        public virtual string Describe()
        {
            // A text of several lines shows its first, and how many more it has.
            string[] lines = this is TextWidget t ? t.Text.TrimEnd('\n').Split('\n') : null;
            string text = lines == null ? "" : " \"" + lines[0] + "\"" + (lines.Length > 1 ? " (+" + (lines.Length - 1) + " lines)" : "");
            return GetType().Name + (Id != null ? " #" + Id : "") + (Classes.Count > 0 ? " ." + string.Join(".", Classes) : "") + text
                + string.Concat(Styles.Select(s => " " + s.Key + "=" + s.Value));
        }
    }

    public class ButtonWidget : Widget
    {
        public void SetStyle(string name, string value) { Styles[name] = value; }
    }

    public class TextWidget : Widget
    {
        public string Text { get; set; } = "";
    }

    public class ToggleWidget : Widget
    {
        public bool IsOn { get; set; }
        public event Action<bool> ValueChanged;

        public override void Click()
        {
            IsOn = !IsOn;
            ValueChanged?.Invoke(IsOn);
            base.Click();
        }

        public override string Describe() => base.Describe() + (IsOn ? " on" : " off");
    }

    public class SliderWidget : Widget
    {
        public event Action<float> ValueChanged;
        internal event Action<float> Released;
        internal int Steps;

        public UnityEngine.UI.Slider Slider => GetComponent<UnityEngine.UI.Slider>();

        // The player drags the knob to a value and lets go: the knob snaps to the slider's steps.
        public override bool Type(string text)
        {
            float v = Slider.Clamp(float.Parse(text, CultureInfo.InvariantCulture));
            if (Steps > 1 && Slider.maxValue > Slider.minValue)
            {
                float unit = (Slider.maxValue - Slider.minValue) / (Steps - 1);
                v = Slider.minValue + Mathf.Round((v - Slider.minValue) / unit) * unit;
            }
            Slider.value = v;
            ValueChanged?.Invoke(Slider.value);
            Released?.Invoke(Slider.value);
            return true;
        }

        public override string Describe()
            => base.Describe() + string.Format(CultureInfo.InvariantCulture, " {0} in {1}..{2}", Slider.value, Slider.minValue, Slider.maxValue);
    }

    // A value picked from a list: a click goes to the next one, typing picks one by its text.
    public class SpinnerWidget : Widget
    {
        public List<string> Values { get; } = new List<string>();
        public string Value { get; set; }
        public event Action<string> ValueChanged;

        public override void Click()
        {
            if (Values.Count == 0) return;
            Pick(Values[(Values.IndexOf(Value) + 1) % Values.Count]);
        }

        public override bool Type(string text)
        {
            string match = Values.FirstOrDefault(v => string.Equals(v, text, StringComparison.OrdinalIgnoreCase));
            if (match == null) throw new ArgumentException("'" + text + "' is not one of " + string.Join(", ", Values));
            Pick(match);
            return true;
        }

        void Pick(string value)
        {
            Value = value;
            ValueChanged?.Invoke(value);
        }

        public override string Describe() => base.Describe() + " [" + Value + "] of " + Values.Count;
    }

    // A text box: typing ends with the edit committed.
    public class TextInputWidget : Widget
    {
        public string Text { get; set; } = "";
        public event Action<string> EndEdit;

        public override bool Type(string text)
        {
            Text = text;
            EndEdit?.Invoke(text);
            return true;
        }

        public override string Describe() => base.Describe() + " [" + Text + "]";
    }
}
