using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Assets.Scripts.UI.Controls;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jundroo.Juicy.Widgets;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BrasaTor;

/// <summary>A tab that gets its layout from a plugin's own <see cref="ConfigFile"/> - each
/// <see cref="ConfigEntryBase"/> already carries the type, range, descriptions and the values IT
/// declared in <c>Bind(...)</c>. <c>Description.Tags</c> hold optional <c>valdaren:</c> display hints:
/// <c>valdaren:hidden</c>, <c>valdaren:label=...</c>,
/// <c>valdaren:section=...</c>, <c>valdaren:step=...</c>, a range's <c>valdaren:unit=...</c> suffix, or
/// <c>valdaren:percent</c> for a fraction shown as a percentage.</summary>
/// <remarks>
/// Per mod, found by convention: each plugin may declare
///
///     public static System.Func&lt;IEnumerable&lt;(string, string)&gt;&gt; BrasaTorStatus;
///     public static IEnumerable&lt;(string, System.Action)&gt; BrasaTorActions;
///
/// Status rows are shown as label/value text rows, actions as buttons.
/// </remarks>
internal class ConfigTab : MenuTab
{
    private readonly List<BaseUnityPlugin> _plugins;
    private readonly string _name;
    private readonly Func<IEnumerable<(string, string)>> _status;
    private readonly IEnumerable<(string, Action)> _actions;
    private readonly List<TextControl> _statusRows = new();
    private Widget _statusGroup;
    private MenuBuilder _builder;

    public ConfigTab(List<BaseUnityPlugin> plugins, string name)
    {
        _plugins = plugins;
        _name = name;
        // Members are read once here, so reassigning a plugin's static field later does not reach
        // this tab.
        var statuses = plugins.Select(p => Member<Func<IEnumerable<(string, string)>>>(p.GetType(), "BrasaTorStatus")).Where(s => s != null).ToList();
        var actions = plugins.Select(p => Member<IEnumerable<(string, Action)>>(p.GetType(), "BrasaTorActions")).Where(a => a != null).ToList();
        // One source is used as is; with several, a source returning null counts as empty.
        _status = statuses.Count == 0 ? null : statuses.Count == 1 ? statuses[0]
            : () => statuses.SelectMany(s => s() ?? Enumerable.Empty<(string, string)>());
        _actions = actions.Count == 0 ? null : actions.Count == 1 ? actions[0]
            : actions.SelectMany(a => a);
    }

    public override string Name => _name;

    /// <summary>The value of a public static field or property, or null.</summary>
    private static T Member<T>(Type type, string name) where T : class
    {
        // Non-public and instance members are searched too, so a wrongly declared member is warned
        // about instead of silently missed.
        const BindingFlags flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        try
        {
            var f = type.GetField(name, flags);
            var prop = f == null ? type.GetProperty(name, flags) : null;
            if (f == null && prop == null) return null;
            var getter = prop != null ? prop.GetGetMethod(true) : null;
            if (!(f != null ? f.IsPublic && f.IsStatic : getter != null && getter.IsPublic && getter.IsStatic))
            {
                Plugin.Log.LogWarning($"{type.FullName}.{name} is ignored: it must be public static.");
                return null;
            }
            var value = f != null ? f.GetValue(null) : prop.GetValue(null);
            // A declared member holding null is ignored without a warning.
            if (value == null || value is T) return (T)value;
            Plugin.Log.LogWarning($"{type.FullName}.{name} is ignored: it's a {value.GetType().Name}, expected {Describe(typeof(T))}.");
        }
        catch (Exception e) { Plugin.Log.LogWarning($"Couldn't read {type.FullName}.{name}: {e.GetBaseException().Message}"); }
        return null;
    }

    private static string Describe(Type type)
    {
        if (type == typeof(Func<IEnumerable<(string, string)>>)) return "Func<IEnumerable<(string, string)>>";
        if (type == typeof(IEnumerable<(string, Action)>)) return "IEnumerable<(string, Action)>";
        return type.Name;
    }

    public override void Build(MenuBuilder builder, ValdarenPanelScript panel)
    {
        _builder = builder;
        _statusRows.Clear();
        _statusGroup = null;
        var root = builder.Parent;
        if (_status != null || _actions != null)
        {
            builder.Header("Status", false);
            if (_status != null) _statusGroup = builder.Group();
            var buttons = _actions?.ToList();
            if (buttons != null && buttons.Count > 0)
            {
                // At most three buttons to a row, spread evenly over the rows.
                var rows = (buttons.Count + 2) / 3;       // rows needed
                // Rows are filled first, then spread: 4 buttons give 2 rows of 2, and 7 give rows
                // of 3, 3 and 1.
                var cols = (buttons.Count + rows - 1) / rows;
                for (int i = 0; i < buttons.Count; i += cols)
                    builder.Buttons(buttons.Skip(i).Take(cols).ToList(), "btn-default");
            }
        }
        // Entries from all plugins are pooled, so equal section names merge into one group, in
        // order of first appearance.
        var groups = _plugins
            .SelectMany(p => p.Config.Select(kv => kv.Value))
            .Where(e => !Tags(e).Contains("valdaren:hidden"))
            .GroupBy(e => Tag(Tags(e), "section") ?? Words(e.Definition.Section));
        bool first = true;
        foreach (var group in groups)
        {
            // Each section starts back at the tab's root, whatever parent earlier steps left set.
            builder.Parent = root;
            builder.Header(group.Key, !first);
            first = false;
            foreach (var entry in group)
            {
                // A setting that fails to show is logged and the rest still appear.
                try { AddEntry(builder, entry); }
                catch (Exception e) { Plugin.Log.LogWarning(string.Format("Couldn't show setting {0}: {1}", entry.Definition, e.Message)); }
            }
        }
        builder.Parent = root;
    }

    /// <summary>Writes the current status rows into this tab's text rows, adding or removing
    /// rows to match their count.</summary>
    public override void Refresh()
    {
        // Does nothing until Build has created the status group.
        if (_status == null || _statusGroup == null) return;
        var rows = _status()?.ToList() ?? new List<(string, string)>();
        while (_statusRows.Count > rows.Count)
        {
            _statusRows[_statusRows.Count - 1].Widget.Destroy();
            _statusRows.RemoveAt(_statusRows.Count - 1);
        }
        var previous = _builder.Parent;
        // New rows must be created inside the status group; the previous parent is restored
        // afterwards.
        _builder.Parent = _statusGroup;
        while (_statusRows.Count < rows.Count)
            _statusRows.Add(_builder.Text("", ""));
        _builder.Parent = previous;
        // Only write what changed.
        for (int i = 0; i < rows.Count; i++)
        {
            if (_statusRows[i].LabelText != rows[i].Item1) _statusRows[i].LabelText = rows[i].Item1;
            if (_statusRows[i].ValueText.Text != rows[i].Item2) _statusRows[i].ValueText.Text = rows[i].Item2;
        }
    }

    public override void Closed()
    {
        // Saving on close also writes changes made while saving was suppressed.
        foreach (var plugin in _plugins) plugin.Config.Save();
    }

    private static List<string> Tags(ConfigEntryBase entry)
        => (entry.Description?.Tags ?? Array.Empty<object>()).OfType<string>().ToList();

    private static string Tag(List<string> tags, string key)
        => tags.Where(t => t.StartsWith("valdaren:" + key + "=")).Select(t => t.Substring(key.Length + 10)).FirstOrDefault();

    /// <summary>Splits a PascalCase key into "Pascal Case" for display (keeps runs of caps whole).</summary>
    private static string Words(string key)
        => Regex.Replace(key, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");

    private void AddEntry(MenuBuilder builder, ConfigEntryBase entry)
    {
        var tags = Tags(entry);
        // A key such as "MaxHUDScale" shows as "Max HUD Scale".
        var label = Tag(tags, "label") ?? Words(entry.Definition.Key);
        var description = entry.Description?.Description ?? "";
        var unit = Tag(tags, "unit") ?? "";
        var percent = tags.Contains("valdaren:percent");
        var type = entry.SettingType;
        var accept = entry.Description?.AcceptableValues;
        var acceptType = accept?.GetType();
        if (type == typeof(bool))
        {
            builder.Toggle(label, description, (bool)entry.BoxedValue, v => Set(entry, v, true));
            return;
        }
        // Only int or float entries with a range become sliders; other numbers fall through to
        // text input.
        if ((type == typeof(float) || type == typeof(int)) && acceptType != null && acceptType.IsGenericType
            && acceptType.GetGenericTypeDefinition() == typeof(AcceptableValueRange<>))
        {
            float min = Convert.ToSingle(acceptType.GetProperty("MinValue").GetValue(accept));
            float max = Convert.ToSingle(acceptType.GetProperty("MaxValue").GetValue(accept));
            // The step tag must parse in the invariant culture and be positive, otherwise the
            // default step applies.
            bool declared = float.TryParse(Tag(tags, "step"), NumberStyles.Float, CultureInfo.InvariantCulture, out var stepTag) && stepTag > 0f;
            // Int steps round to at least 1. Floats default to a nice 1% of the range: 0..250
            // gives raw 2.5, step 2, so 126 positions.
            float step = type == typeof(int) ? (declared ? Mathf.Max(1f, Mathf.Round(stepTag)) : 1f)
                                             : (declared ? stepTag : NiceStep((max - min) / 100f));
            int steps = Mathf.RoundToInt((max - min) / step) + 1;
            // Percentage sliders show a whole-number percent, the others the value
            // to the step's precision plus the unit.
            Func<float, string> display = x => percent ? string.Format("{0:P0}", x) : Format(x, step) + unit;
            builder.Slider(label, description, min, max, steps <= 1000 ? steps : 0,
                Convert.ToSingle(entry.BoxedValue), display,
                x =>
                {
                    // Snaps to multiples of step counted from zero, then clamps into the range;
                    // ints round again when stored.
                    x = Mathf.Clamp(Mathf.Round(x / step) * step, min, max);
                    // Not saved while dragging; the release handler writes the file once.
                    Set(entry, type == typeof(int) ? (object)Mathf.RoundToInt(x) : (object)x, false);
                },
                _ => entry.ConfigFile.Save());   // commit on release only: no file write per drag of the knob
            return;
        }
        // Checked before the general enum case, since Key is itself an enum and would otherwise
        // become a spinner of every key name.
        if (type == typeof(Key))
        {
            builder.KeyBinding(label, description, (Key)entry.BoxedValue, k => Set(entry, k, true), k => DescribeKey(k, entry));
            return;
        }
        if (type.IsEnum)
        {
            builder.Spinner(label, description, Enum.GetNames(type), entry.BoxedValue.ToString(),
                v => Set(entry, Enum.Parse(type, v), true));
            return;
        }
        if (type == typeof(string) && accept is AcceptableValueList<string> list)
        {
            builder.Spinner(label, description, list.AcceptableValues, (string)entry.BoxedValue, v => Set(entry, v, true));
            return;
        }
        // Anything else BepInEx can hold: edited as its configured text, committed on change.
        builder.TextInput(label, description, entry.GetSerializedValue(), x =>
        {
            // On invalid text the entry keeps its old value, and the field is reset to the text
            // actually held.
            try { entry.SetSerializedValue(x); }
            catch (Exception e) { Plugin.Log.LogWarning(string.Format("Invalid value '{0}' for {1}: {2}", x, entry.Definition, e.Message)); }
            return entry.GetSerializedValue();
        });
    }

    /// <summary>Keys the game's own controls use; a binding to one of them gets a note.</summary>
    private static readonly HashSet<Key> GameKeys = new HashSet<Key> {
        Key.R, Key.F, Key.W, Key.A, Key.S, Key.D, Key.G,
        Key.LeftCtrl, Key.LeftShift, Key.LeftAlt, Key.CapsLock, Key.Delete, Key.Backspace,
        Key.LeftArrow, Key.RightArrow, Key.UpArrow, Key.DownArrow };

    /// <summary>The key's name, with a note when it clashes with the game's own controls or
    /// with another plugin's setting.</summary>
    private static string DescribeKey(Key key, ConfigEntryBase self)
    {
        if (key == Key.None) return "None";
        // A game key gets that note only, without the check against other plugins.
        if (GameKeys.Contains(key)) return key + " (the game uses it too)";
        var users = new List<string>();
        try
        {
            foreach (var other in Chainloader.PluginInfos.Values)
            {
                var file = other.Instance?.Config;
                if (file == null) continue;
                // The setting being shown is skipped, and each plugin is named once however many
                // of its entries use the key.
                foreach (var e in file.Select(kv => kv.Value))
                    if (e != self && e.SettingType == typeof(Key) && e.BoxedValue is Key k && k == key)
                    { users.Add(other.Metadata.Name); break; }
            }
        }
        catch (Exception e) { Plugin.Log.LogWarning("Couldn't check hotkey clashes: " + e.Message); }
        return users.Count > 0 ? key + " (also " + string.Join(", ", users) + ")" : key.ToString();
    }

    /// <summary>Sets an entry's value. With <paramref name="save"/> false the file isn't written
    /// for this change (a slider saves on release instead).</summary>
    private void Set(ConfigEntryBase entry, object value, bool save)
    {
        var file = entry.ConfigFile;
        var was = file.SaveOnConfigSet;
        // Saves only when both the caller and the file allow it; the file's own setting comes back
        // even if the setter throws.
        file.SaveOnConfigSet = save && was;
        try { entry.BoxedValue = value; }
        finally { file.SaveOnConfigSet = was; }
    }

    /// <summary>Turns a raw slider step into a "nice" number: something like 0.5, 5 or 20.</summary>
    private static float NiceStep(float raw)
    {
        if (raw <= 0f) return 1f;
        // Example: raw 0.37 gives magnitude 0.1 and basis 3.7, which rounds up to 5, so the step
        // is 0.5.
        var magnitude = Mathf.Pow(10f, Mathf.Floor(Mathf.Log10(raw)));
        var basis = raw / magnitude;
        return (basis < 1.5f ? 1f : basis < 3.5f ? 2f : basis < 7.5f ? 5f : 10f) * magnitude;
    }

    /// <summary>Formats a number with just enough decimals for its step (12.5, not 12.4999).</summary>
    /// <remarks>Uses the invariant culture, so the decimal separator is always a point.</remarks>
    private static string Format(float value, float step)
    {
        // Step 0.05 gives 2 decimals, step 0.1 gives 1; the -0.001 stops float error in Log10
        // adding a digit at exact powers of ten. Capped at 4.
        var digits = step >= 1f ? 0 : Mathf.Clamp(Mathf.CeilToInt(-Mathf.Log10(step) - 0.001f), 0, 4);
        // "N" also inserts group separators, so 1234 shows as "1,234".
        return value.ToString("N" + digits, CultureInfo.InvariantCulture);
    }
}
