/*
 * Lists the game's gameplay and graphics settings that its own dialogs hide, and adds a control
 * for each one according to its type. The first value seen for each setting is written to an XML
 * file in the BepInEx config folder, and Restore Original Values reads that file back to return
 * them. Each change commits the setting, saves the group it belongs to, and notifies
 * SinglePlayerGuard. Settings marked single-player-only appear as locked text unless the tab was
 * built during single-player flight, and Refresh asks the panel to rebuild when that mode changes.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Assets.Scripts;
using Assets.Scripts.Settings;
using Jundroo.Common.DataTypes;
using Jundroo.Common.Settings;
using UnityEngine;

namespace BrasaTor
{
    /// <summary>
    /// Exposes the settings the game keeps out of its own dialogs.
    ///
    /// Every setting is identified by its category's saved name plus its own.
    /// </summary>
    internal class HiddenSettingsTab : MenuTab
    {
        /// <summary>
        /// The panel uses this as the tab button's text and keeps it to select this tab again when
        /// the panel reopens.
        /// </summary>
        public override string Name => "Extra Settings";

        /// <summary>
        /// Set by Build and used by Refresh and RestoreOriginals to rebuild the tab; it is null
        /// until the first Build, hence the null-conditional calls.
        /// </summary>
        ValdarenPanelScript _panel;

        // Whether the flight scene was loaded when the widgets were built. A
        // single-player-only setting would come out with the wrong value and state
        // if the game joined or left a server while this tab was open, so a change
        // rebuilds it.
        bool _builtInSinglePlayer;

        /// <summary>
        /// Added to the description of a single-player-only setting only when the setting is shown
        /// as a working control.
        /// </summary>
        const string SinglePlayerOnlyNote =
            "Single player only: it would be an advantage online, so it's held at its " +
            "default in multiplayer and your value comes back in single player.";

        /// <summary>
        /// A single file shared by every instance and session, so a setting recorded once keeps
        /// that first value for later sessions too.
        /// </summary>
        static readonly string OriginalsPath = System.IO.Path.Combine(BepInEx.Paths.ConfigPath,
                                                                      "BrasaTor.OriginalSettings.xml");

        /// <summary>
        /// Pairs categories with the action that saves them, so a change to any setting in a
        /// category saves that category's whole group.
        /// </summary>
        class Group
        {
            public string Name;
            public IReadOnlyList<SettingsCategory> Categories;
            public System.Action Save;
        }

        // The settings groups and how each is saved.
        static IEnumerable<Group> Groups()
        {
            // Groups is lazy, so each enumeration builds new Group objects and reads
            // DefinedCategories again.
            var sm = SettingsManager.Instance;
            yield return new Group
            {
                Name = "Gameplay",
                Categories = Game.Instance.Settings.Gameplay.DefinedCategories,
                Save = sm.SaveGameplaySettings,
            };
            yield return new Group
            {
                Name = "Graphics",
                Categories = Game.Instance.Settings.Graphics.DefinedCategories,
                Save = sm.SaveGraphicsSettings,
            };
        }

        // The usable settings of a category the game doesn't show as usual, and
        // only the hidden ones of a category it does.
        static IEnumerable<Setting> HiddenSettings(SettingsCategory category)
        {
            // A disabled category yields nothing, not even its hidden settings.
            if (category.State == SettingState.Disabled)
            {
                yield break;
            }

            foreach (var setting in category.Settings)
            {
                // Disabled and invisible settings are skipped in every category.
                if (setting.State == SettingState.Disabled || setting.State == SettingState.Invisible)
                {
                    continue;
                }

                // In a visible category only Hidden settings pass, and in any other non-disabled
                // category every remaining setting passes. For example, a Visible setting in a
                // Hidden category is listed, but the same setting in a Visible category is not.
                if (setting.State != SettingState.Hidden && category.State == SettingState.Visible)
                {
                    continue;
                }
                yield return setting;
            }
        }

        // A setting's key: its category's saved name plus its own.
        static string Key(SettingsCategory category, Setting setting)
        {
            // Build and RestoreOriginals both use this key and it is written to the file, so
            // changing its form orphans every recorded value.
            return category.CategoryXmlName + "/" + setting.XmlName;
        }

        public override void Build(MenuBuilder builder, ValdarenPanelScript panel)
        {
            _panel = panel;
            // A snapshot that Refresh compares against the live mode.
            _builtInSinglePlayer = SinglePlayerGuard.InSinglePlayerFlight();
            // Restored before each category header and at the end, so each header starts at the
            // tab's top level and not inside the previous category's rows.
            var parent = builder.Parent;

            // Empty when the file is missing or unreadable, and then every shown setting is
            // recorded afresh.
            var originals = LoadOriginals();
            // Set only when a key is added, so the file is rewritten only when it gains entries.
            var recorded = false;

            builder.Header("About", false);
            builder.Text("Extra game settings.", "");
            builder.Text("Some are experimental, so use them with care.", "");
            builder.Text("* = takes effect after a reload or restart.", "");
            builder.Text("Settings that would be an advantage online only apply in single player.", "");

            // Puts back the values the settings had when this tab first showed them.
            builder.Buttons(new List<(string, System.Action)>
            {
                ("Restore Original Values", RestoreOriginals),
            }, "btn-default");

            foreach (var group in Groups())
            {
                foreach (var category in group.Categories)
                {
                    // Materialized so an empty category can be skipped before its header is added.
                    var hidden = HiddenSettings(category).ToList();
                    if (hidden.Count == 0)
                    {
                        continue;
                    }

                    builder.Parent = parent;
                    builder.Header($"{group.Name}: {category.CategoryName}", true);

                    foreach (var setting in hidden)
                    {
                        var key = Key(category, setting);

                        // The first value seen is recorded as the original, whatever
                        // kind of setting it is.
                        if (!originals.ContainsKey(key) && TrySerialize(setting, out var value))
                        {
                            originals[key] = value;
                            recorded = true;
                        }

                        // A widget that fails is logged and skipped, and the other settings still
                        // show. Its original value has already been recorded above.
                        try
                        {
                            // Outside single player an advantage is shown locked.
                            if (SinglePlayerGuard.IsSinglePlayerOnly(setting) && !_builtInSinglePlayer)
                            {
                                AddLockedSetting(builder, setting);
                            }
                            else
                            {
                                AddSetting(builder, setting, group.Save);
                            }
                        }
                        catch (System.Exception e)
                        {
                            Plugin.Log.LogWarning($"Couldn't show hidden setting {key}: {e.Message}");
                        }
                    }
                }
            }

            builder.Parent = parent;
            if (recorded)
            {
                SaveOriginals(originals);
            }
        }

        /// <summary>
        /// Writes the setting onto a throwaway element and reads back the attribute named by its
        /// XmlName. This is the same shape RestoreOriginals builds for RestoreFromXml. It returns
        /// false when no such attribute was written.
        /// </summary>
        static bool TrySerialize(Setting setting, out string value)
        {
            var xml = new XElement("Setting");
            setting.SaveToXml(xml);
            value = xml.Attribute(setting.XmlName)?.Value;
            return value != null;
        }

        public override void Refresh()
        {
            // The panel calls this about twice a second. A mode change rebuilds the tab so that
            // locked and unlocked rows match the new mode.
            if (SinglePlayerGuard.InSinglePlayerFlight() != _builtInSinglePlayer)
            {
                _panel?.Rebuild();
            }
        }

        // Shows the held value, and the player's own if there is one, in place
        // of a control.
        static void AddLockedSetting(MenuBuilder builder, Setting setting)
        {
            // When this is null, only the held value is shown.
            var saved = SinglePlayerGuard.SavedValue(setting);
            builder.Text($"{setting.DisplayName} (single player only)",
                         SinglePlayerGuard.LockedValue(setting) +
                         (saved != null ? $" (yours: {saved})" : ""));
        }

        static void AddSetting(MenuBuilder builder, Setting setting, System.Action save)
        {
            // Every apply type other than Immediate gets the star, matching the legend in the
            // About section.
            bool appliesLater = setting.ApplyType != SettingApplyType.Immediate;
            bool singlePlayerOnly = SinglePlayerGuard.IsSinglePlayerOnly(setting);

            var name = setting.DisplayName + (singlePlayerOnly ? " (single player only)" : "") +
                       (appliesLater ? " *" : "");

            // Each note is appended after a blank line only if something comes before it. For
            // example, a null description with RequiresRestart becomes just "Takes effect after
            // restarting the game."
            var description = setting.Description ?? "";
            if (setting.ApplyType == SettingApplyType.FlightDesignerReset)
            {
                description += (description.Length > 0 ? "\n\n" : "") +
                               "Takes effect next time the flight or designer loads.";
            }
            else if (setting.ApplyType == SettingApplyType.RequiresRestart)
            {
                description += (description.Length > 0 ? "\n\n" : "") +
                               "Takes effect after restarting the game.";
            }

            // The single-player note and the convoy note exclude each other. The ground-traffic
            // note appears only if that setting isn't single-player-only.
            if (singlePlayerOnly)
            {
                description += (description.Length > 0 ? "\n\n" : "") + SinglePlayerOnlyNote;
            }
            else if (ReferenceEquals(setting, Game.Instance.Settings.Gameplay.Flight.GroundTrafficEnabled))
            {
                description += (description.Length > 0 ? "\n\n" : "") +
                               "Online, the convoys exist only on your screen.";
            }

            // Order matters: the spinner int case has to come before the plain int case, which
            // catches every other int setting. A setting of an unmatched type gets no control,
            // though its original is still recorded.
            switch (setting)
            {
                case IEnumSetting enumSetting:
                    // The spinner deals in display strings, and its callback converts the chosen
                    // string back to an internal value.
                    var values = enumSetting.AvailableStringValues.Select(v => enumSetting.GetDisplayValue(v)).ToList();
                    builder.Spinner(name, description, values,
                        enumSetting.DisplayValue,
                        x =>
                        {
                            enumSetting.SetInternalValueFromDisplayValue(x);
                            setting.CommitChanges();
                            save();
                            SinglePlayerGuard.OnChangedInSinglePlayer(setting);
                        });
                    break;

                case NumericSetting<float> floatSetting:
                    // A step of zero or less leaves the slider continuous.
                    var step = floatSetting.Step > 0 ? floatSetting.Step : 0f;
                    builder.Slider(name, description,
                        floatSetting.Min, floatSetting.Max, 0, floatSetting.Value,
                        x => floatSetting.GetDisplayValue(x),
                        x =>
                        {
                            // Checked at the time of the change and not against the build
                            // snapshot, so a drag after leaving single-player flight, before
                            // Refresh rebuilds the tab, doesn't set the value.
                            if (singlePlayerOnly && !SinglePlayerGuard.InSinglePlayerFlight())
                            {
                                return;
                            }

                            // Snaps the value to the nearest step. For example, with a step of
                            // 0.25 and x = 1.1: 1.1 / 0.25 = 4.4, which rounds to 4 and gives 1.0.
                            floatSetting.Value = step > 0 ? Mathf.Round(x / step) * step : x;
                        },
                        x =>
                        {
                            // Committing and saving happen in this last callback, not on each
                            // value change above.
                            setting.CommitChanges();
                            save();
                            SinglePlayerGuard.OnChangedInSinglePlayer(setting);
                        });
                    break;

                case NumericSetting<int> intSetting when intSetting.UseSpinnerUI:
                    var stepValues = new List<string>();
                    // The step is at least 1 so the loop always advances. For example, Min 0, Max
                    // 10 and Step 3 give 0, 3, 6 and 9, and 10 is never reached.
                    for (var v = intSetting.Min; v <= intSetting.Max; v += System.Math.Max(1, intSetting.Step))
                    {
                        stepValues.Add(intSetting.GetDisplayValue(v));
                    }
                    builder.Spinner(name, description, stepValues, intSetting.DisplayValue,
                        x =>
                        {
                            // Index i maps back to Min + i × step, so choosing "6" in the example
                            // above (index 2) gives 0 + 2 × 3 = 6. A string not in the list is
                            // ignored.
                            var index = stepValues.IndexOf(x);
                            if (index >= 0)
                            {
                                intSetting.Value = intSetting.Min + index * System.Math.Max(1, intSetting.Step);
                                setting.CommitChanges();
                                save();
                                SinglePlayerGuard.OnChangedInSinglePlayer(setting);
                            }
                        });
                    break;

                case NumericSetting<int> intSetting:
                    // The value is rounded both for display and when set, and the underlying
                    // Slider is limited to whole numbers.
                    builder.Slider(name, description,
                        intSetting.Min, intSetting.Max, 0, intSetting.Value,
                        x => intSetting.GetDisplayValue(Mathf.RoundToInt(x)),
                        x => { intSetting.Value = Mathf.RoundToInt(x); },
                        x =>
                        {
                            setting.CommitChanges();
                            save();
                            SinglePlayerGuard.OnChangedInSinglePlayer(setting);
                        }).Slider.Slider.wholeNumbers = true;
                    break;

                case BoolSetting boolSetting:
                    builder.Toggle(name, description, boolSetting.Value,
                        x =>
                        {
                            boolSetting.Value = x;
                            setting.CommitChanges();
                            save();
                            SinglePlayerGuard.OnChangedInSinglePlayer(setting);
                        });
                    break;

                case StringSetting stringSetting:
                    builder.TextInput(name, description,
                        (string)stringSetting.Value,
                        x =>
                        {
                            // The box shows the value the setting kept.
                            stringSetting.Value = (StringValueTypeWrapper)x;
                            setting.CommitChanges();
                            save();
                            SinglePlayerGuard.OnChangedInSinglePlayer(setting);
                            return (string)stringSetting.Value;
                        });
                    break;
            }
        }

        // The values recorded when this tab first showed each setting, by key.
        static Dictionary<string, string> LoadOriginals()
        {
            // Any read or parse error is logged, and whatever entries were read before it are
            // returned. A repeated key keeps its last value.
            var originals = new Dictionary<string, string>();
            try
            {
                if (System.IO.File.Exists(OriginalsPath))
                {
                    foreach (var element in XDocument.Load(OriginalsPath).Root.Elements("Setting"))
                    {
                        originals[(string)element.Attribute("key")] = (string)element.Attribute("value");
                    }
                }
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't read {OriginalsPath}: {e.Message}");
            }
            return originals;
        }

        static void SaveOriginals(Dictionary<string, string> originals)
        {
            try
            {
                // Entries are sorted by key so that the file's order is stable from one write to
                // the next.
                var document = new XDocument(
                    new XElement("OriginalSettings",
                        new XComment(" Values the extra game settings had before the " +
                                     "Valdaren Mod Menu first showed them. "),
                        originals.OrderBy(kv => kv.Key).Select(kv =>
                            new XElement("Setting",
                                new XAttribute("key", kv.Key),
                                new XAttribute("value", kv.Value)))));
                // Replaces the whole file with the full dictionary, which includes the entries
                // that were loaded from it.
                document.Save(OriginalsPath);
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning($"Couldn't write {OriginalsPath}: {e.Message}");
            }
        }

        /// <summary>
        /// Hands back the values the settings had when this tab first showed them,
        /// saving each group that changed.
        /// </summary>
        void RestoreOriginals()
        {
            // Read from the file again, because it is the only record of the originals.
            var originals = LoadOriginals();

            var restored = 0;
            foreach (var group in Groups())
            {
                // Tracked per group so only groups with a restored setting are saved.
                var changed = false;
                foreach (var category in group.Categories)
                {
                    foreach (var setting in HiddenSettings(category))
                    {
                        // Checked against the live mode, the same way the slider callback checks
                        // it.
                        if (SinglePlayerGuard.IsSinglePlayerOnly(setting) &&
                            !SinglePlayerGuard.InSinglePlayerFlight())
                        {
                            // Held at its default outside single player.
                            continue;
                        }

                        if (!originals.TryGetValue(Key(category, setting), out var value))
                        {
                            continue;
                        }

                        // A setting already at its recorded value is skipped. If its current value
                        // can't be serialized, it is restored anyway.
                        if (TrySerialize(setting, out var current) && current == value)
                        {
                            continue;
                        }

                        // Rebuilds the element shape that TrySerialize reads, with the attribute
                        // named by the setting's XmlName.
                        var wrapper = new XElement("Setting", new XAttribute(setting.XmlName, value));
                        setting.RestoreFromXml(wrapper);
                        // Committed after restoring, in the same order as the widget callbacks.
                        setting.CommitChanges();
                        SinglePlayerGuard.OnChangedInSinglePlayer(setting);
                        changed = true;
                        restored++;
                    }
                }
                if (changed)
                {
                    // Saved once per group, after all of its settings are restored.
                    group.Save();
                }
            }

            Plugin.Log.LogInfo($"Restored {restored} hidden setting(s) to their original values.");
            // Rebuilds the tab so its controls show the restored values.
            _panel?.Rebuild();
        }
    }
}
