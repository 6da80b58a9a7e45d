using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Assets.Scripts.UI;
using Assets.Scripts.UI.Controls;
using Jundroo.Juicy;
using Jundroo.Juicy.Widgets;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;

namespace BrasaTor
{
    /// <summary>
    /// Builds widgets from the game's own templates and controls, so they look and behave
    /// like the game's own settings selectors.
    /// </summary>
    internal class MenuBuilder
    {
        // Header collapsed/expanded states, keyed by scope + title and remembered across
        // rebuilds. They survive until the game restarts. Shared by every scoped builder.
        private static readonly Dictionary<string, bool> CollapsedSections
            = new Dictionary<string, bool>();

        /// <summary>Key prefix for header states: the tab, or the tab + subtab.</summary>
        public string Scope { get; set; } = "";

        public MenuBuilder(Widget parent)
        {
            Parent = parent;
        }

        /// <summary>
        /// Every widget below is created under Parent, with its context and stylesheet, so
        /// reassigning it sends later rows elsewhere.
        /// </summary>
        public Widget Parent { get; set; }

        private Widget Template(string templateId, string label = null, string tooltip = null)
        {
            var parameters = new List<XAttribute>();
            // An empty label is still passed on, but an empty tooltip is dropped, so the template
            // never gets a blank tooltip attribute.
            if (label != null)
                parameters.Add(new XAttribute("label", label));
            if (!string.IsNullOrEmpty(tooltip))
                parameters.Add(new XAttribute("tooltip", tooltip));

            return Parent.Context.CreateWidgetFromTemplate(templateId, Parent, parameters);
        }

        /// <summary>
        /// A section header with a disclosure arrow, like the game's own foldable settings
        /// sections. Its collapsed state is remembered per scope and title.
        /// </summary>
        public HeaderScript Header(string title, bool collapsed = false)
        {
            var widget = Template("control-header");
            var script = widget.GetComponentInChildren<HeaderScript>();
            script.LabelText = title;

            // For example, scope "Audio" and title "Volume" give "Audio/Volume". Two headers with
            // the same title in one scope share one remembered state.
            var key = Scope + "/" + title;
            // A remembered state wins over the collapsed argument, which only applies to a header
            // never toggled since the game started.
            script.StartCollapsed = CollapsedSections.TryGetValue(key, out var remembered)
                ? remembered : collapsed;
            script.CollapsedStateChanged += (sender, e) => CollapsedSections[key] = e.IsCollapsed;

            return script;
        }

        /// <summary>
        /// A vertical stack for a header's rows to live in, so collapsing hides them as a
        /// unit.
        /// </summary>
        public Widget Group()
        {
            var xml = new XElement("VerticalLayout",
                new XAttribute("class", "vertical-layout"),
                new XAttribute("padding", "0"),
                new XAttribute("spacing", "4"));
            return Parent.Context.CreateWidget(xml, Parent, Parent.Stylesheet);
        }

        /// <summary>
        /// Read-only text with a label, for status rows and notes.
        /// </summary>
        public TextControl Text(string label, string value)
        {
            var control = new TextControl(Template("control-text"));
            control.LabelText = label;
            control.ValueText.Text = value;
            return control;
        }

        /// <summary>
        /// A row of buttons in the game's own look. Returns the created widgets, one per
        /// action in order, so a caller can refresh their labels.
        /// </summary>
        public List<ButtonWidget> Buttons(
            IList<(string Text, Action Action)> buttons, string buttonClass = "btn-default")
        {
            // A single 12-column row; each button takes an equal share.
            var xml = new XElement("Row",
                new XAttribute("height", "48"),
                new XAttribute("spacing", "16"));
            // Twelve columns split evenly: 3 buttons get 4 each, 5 get 2 each (10 of 12 used), and
            // more than 12 still get 1.
            int span = Math.Max(1, 12 / Math.Max(1, buttons.Count));
            foreach (var (text, _) in buttons)
            {
                xml.Add(new XElement("Button",
                    new XAttribute("class", "btn " + buttonClass),
                    new XAttribute("colSpan", span),
                    new XElement("Text",
                        new XAttribute("text", text))));
            }

            var row = Parent.Context.CreateWidget(xml, Parent, Parent.Stylesheet);
            // Buttons are matched to actions by position. The loop is bounded by both counts, so a
            // count mismatch never indexes past either list.
            var widgets = row.Widgets.OfType<ButtonWidget>().ToList();
            for (int i = 0; i < widgets.Count && i < buttons.Count; i++)
            {
                // Copied into a per-iteration local, because a lambda capturing the shared loop
                // variable would see its final value.
                var action = buttons[i].Action;
                widgets[i].Clicked += w => Run(action);
            }
            return widgets;
        }

        public ToggleControl Toggle(string label, string tooltip, bool value, Action<bool> changed)
        {
            var control = new ToggleControl(Template("control-toggle", label, tooltip));
            control.LabelText = label;
            control.Toggle.IsOn = value;
            // Subscribed after the initial value is set, so setting it doesn't reach the callback.
            // Run logs a throwing callback instead of letting it escape into the UI event.
            control.ValueChanged += x => Run(() => changed(x));
            return control;
        }

        /// <summary>
        /// A slider with the game's own tooltip button. <paramref name="released"/> fires
        /// once when the drag ends, for sliders that should commit/persist then rather than on
        /// every change.
        /// </summary>
        public SliderControl Slider(
            string label, string tooltip,
            float min, float max, int steps, float value,
            Func<float, string> format, Action<float> changed, Action<float> released = null)
        {
            var control = new SliderControl(Template("control-slider", label, tooltip));
            control.LabelText = label;
            control.SetRange(min, max, steps);
            control.ValueFormatter = format;
            // The value is set last, after the range and formatter it is shown against.
            control.SetValue(value);
            control.Slider.ValueChanged += x => Run(() => changed(x));
            if (released != null)
                control.OnRelease += (_, x) => Run(() => released(x));
            return control;
        }

        public SpinnerControl Spinner(
            string label, string tooltip,
            IEnumerable<string> values, string value, Action<string> changed)
        {
            var control = new SpinnerControl(Template("control-spinner-button", label, tooltip));
            control.LabelText = label;
            control.Values.AddRange(values);
            control.Value = value;
            control.OnValueChanged += (_, x) => Run(() => changed(x));
            return control;
        }

        /// <summary>
        /// A label row the player types into (the "control-text-input-label" layout).
        /// <paramref name="changed"/> gets the new value and gives back what's finally stored.
        /// </summary>
        public TextInputControl TextInput(
            string label, string tooltip, string value, Func<string, string> changed)
        {
            var control = new TextInputControl(Template("control-text-input-label", label, tooltip));
            control.LabelText = label;
            control.Value = value;
            // What changed returns is written back, so a callback that trims " 5 " leaves "5" in
            // the field. If the callback throws, the typed text stays.
            control.OnValueChanged += x => Run(() => control.Value = changed(x));
            return control;
        }

        // Rebinding state (one row at a time): while waiting, the next key pressed becomes
        // its new value. Esc cancels; Backspace unbinds.
        private ButtonControl _rebinding;
        private Key _rebindingOldKey;
        private Action<Key> _rebindingDone;
        private Func<Key, string> _rebindingDescribe;
        private Key? _captured;
        private bool _listening;

        // The input event hook, cached so the same delegate instance is removed as was added.
        private Action<InputEventPtr, InputDevice> _listener;

        public ButtonControl KeyBinding(
            string label, string tooltip, Key value,
            Action<Key> changed, Func<Key, string> describe = null)
        {
            describe ??= k => k == Key.None ? "None" : k.ToString();

            var control = new ButtonControl(Template("control-button-label", label, tooltip));
            control.LabelText = label;
            control.ValueText.Text = describe(value);
            control.Button.Clicked += w =>
            {
                // Any other row still waiting is restored first, so only one row is ever
                // rebinding.
                CancelRebind();
                _rebinding = control;
                _rebindingOldKey = value;
                _rebindingDescribe = describe;
                // Updating the captured value means a later rebind or cancel on this row starts
                // from the latest key, not the one it was built with.
                _rebindingDone = key => { value = key; changed(key); };
                control.ValueText.Text = "Press a key... (Esc cancels, Backspace = none)";
                StartListening();
            };
            return control;
        }

        /// <summary>
        /// Must be called every frame by the owner. With no rebind pending, it also makes sure the
        /// hook is removed.
        /// </summary>
        public void Update()
        {
            if (_rebinding == null)
            {
                StopListening();
                return;
            }

            Key? pressed = null;
            if (_listening)
            {
                // Take what the hook captured, and clear it.
                pressed = _captured;
                // Cleared once read, so one press is used only once.
                _captured = null;
            }
            else
            {
                // Fallback when the capture hook couldn't be installed: poll the whole keyboard.
                var keyboard = Keyboard.current;
                if (keyboard != null)
                    foreach (var control in keyboard.allKeys)
                        if (control != null && control.wasPressedThisFrame)
                        {
                            // Polled presses are not marked handled, so the game also sees them.
                            // If several keys go down in one frame, the first in allKeys order
                            // wins.
                            pressed = control.keyCode;
                            break;
                        }
            }

            if (pressed == null)
                return;
            if (pressed.Value == Key.Escape)
            {
                // Esc restores the old text and never calls the change callback.
                CancelRebind();
                return;
            }

            Key chosen = pressed.Value == Key.Backspace ? Key.None : pressed.Value;
            // State is copied and cleared before the callback runs, so a callback that starts
            // another rebind or throws finds this row already finished.
            var row = _rebinding;
            var done = _rebindingDone;
            var describe = _rebindingDescribe;
            _rebinding = null;
            StopListening();
            Run(() => done(chosen));
            // Shown even if the callback threw, because Run swallows the exception.
            row.ValueText.Text = describe != null ? describe(chosen) : chosen.ToString();
        }

        public void CancelRebind()
        {
            if (_rebinding != null)
            {
                _rebinding.ValueText.Text = _rebindingDescribe != null
                    ? _rebindingDescribe(_rebindingOldKey) : _rebindingOldKey.ToString();
                _rebinding = null;
            }
            StopListening();
        }

        private void StartListening()
        {
            // Cleared even when already listening, so a key captured for a previous row isn't
            // applied to the new one.
            _captured = null;
            if (_listening)
                return;
            try
            {
                _listener ??= OnInputEvent; // cached: removal must see the same instance
                InputSystem.onEvent += _listener;
                // Set only after subscribing succeeded. Otherwise it stays false and Update polls.
                _listening = true;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Key capture hook unavailable, falling back to polling: "
                    + ex.Message);
            }
        }

        private void StopListening()
        {
            if (!_listening)
                return;
            // Cleared before removal, so a failed removal isn't retried on every Update.
            _listening = false;
            try
            {
                // Must match the delegate instance subscribed in StartListening.
                InputSystem.onEvent -= _listener;
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Couldn't remove the key capture hook: " + ex.Message);
            }
        }

        // While rebinding, captures the first fresh key-down of a keyboard state event and
        // marks the event handled, so the game doesn't act on that press. It runs inside the
        // input system's event dispatch, so it never throws.
        private void OnInputEvent(InputEventPtr eventPtr, InputDevice device)
        {
            try
            {
                if (_rebinding == null || !(device is Keyboard keyboard))
                    return;
                if (!eventPtr.IsA<StateEvent>()
                    && !eventPtr.IsA<DeltaStateEvent>())
                    return;
                foreach (var control in keyboard.allKeys)
                {
                    // Keys already held before this event are skipped, so only a fresh key-down
                    // above half travel counts.
                    if (control == null || control.isPressed
                        || !control.ReadValueFromEvent(eventPtr, out float press)
                        || press < 0.5f)
                        continue;
                    // keep the first key seen
                    _captured ??= control.keyCode;
                    // Later presses before the next Update are swallowed too, but the first one is
                    // kept.
                    eventPtr.handled = true;
                    return;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Logs the exception and never rethrows.
        /// </summary>
        private static void Run(Action action)
        {
            try
            {
                action();
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError(ex);
            }
        }
    }
}
