using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;
using Assets.Scripts;
using Assets.Scripts.Flight;
using Assets.Scripts.Settings;
using BepInEx.Configuration;
using Jundroo.Common.Settings;
using Valdaren.Shared;

namespace BrasaTor
{
    /// <summary>
    /// Keeps the game's single-player-only settings out of multiplayer. Those are the hidden gameplay
    /// settings: the game keeps them out of its own dialogs, and changed they'd be an advantage online.
    /// When the game may be online, each one the player changed is held at its default and the
    /// player's value is kept in this mod's config, so it survives a crash or a quit while online; back
    /// in single-player flight the player's values are put back.
    /// </summary>
    internal static class SinglePlayerGuard
    {
        // The player's values while they're held, "Category/Setting=value;..." (escaped), so
        // they outlast the session.
        private static ConfigEntry<string> _held;
        // Whether the settings are held now; null until the first Tick has looked.
        private static bool? _holding;

        public static void Init(ConfigFile config)
        {
            _holding = null;
            _held = config.Bind("Extra Settings", "HeldForMultiplayer", "",
                new ConfigDescription(
                    "Your values of the single-player-only game settings while they're held at their defaults "
                    + "in multiplayer (filled and emptied by the menu).", null, "valdaren:hidden"));
        }

        /// <summary>
        /// Called every frame: holds the settings when the game may be online, and gives the
        /// player's values back in single-player flight.
        /// </summary>
        public static void Tick()
        {
            if (_held == null)
                return;
            try
            {
                if (PossiblyOnline())
                {
                    if (_holding != true)
                        Hold();
                    _holding = true;
                }
                else if (InSinglePlayerFlight())
                {
                    if (_holding != false && Load().Count > 0)
                        Release();
                    _holding = false;
                }
            }
            catch (Exception e)
            {
                SharedLog.Once(SharedLog.KeyFor("guard-tick", e), "Single-player guard: " + e.Message);
            }
        }

        /// <summary>
        /// True while connected to someone else's game, or hosting with another person present.
        /// Errs towards true when the network state can't be read.
        /// </summary>
        public static bool PossiblyOnline()
        {
            try
            {
                var network = Game.Instance?.NetworkGameManager?.NetworkManager;
                // Without a running network there is no one to be online with.
                if (network == null || (!network.IsServerStarted && !network.IsClientStarted))
                    return false;
                // A client of another player's server, or a host with others present.
                return !network.IsServerStarted || Session.OthersPresent;
            }
            catch (Exception)
            {
                return true;
            }
        }

        public static bool InSinglePlayerFlight()
        {
            try
            {
                var scenes = Game.Instance?.SceneManager;
                return scenes != null && scenes.InFlightScene && FlightSceneScript.Instance != null && !PossiblyOnline();
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static bool IsSinglePlayerOnly(Setting setting)
            => setting != null && setting.State == SettingState.Hidden && Key(setting) != null;

        /// <summary>The value shown while the setting is locked: the one it's held at.</summary>
        public static string LockedValue(Setting setting) => Display(setting, Serialize(setting));

        /// <summary>The player's own value while it's held, or null when none is.</summary>
        public static string SavedValue(Setting setting)
        {
            var key = Key(setting);
            return key != null && Load().TryGetValue(key, out var value) ? Display(setting, value) : null;
        }

        /// <summary>
        /// After the menu changed a setting. In single player the new value is the player's own, so
        /// an older held value for it is dropped; a change that slipped through while online is
        /// held again.
        /// </summary>
        public static void OnChangedInSinglePlayer(Setting setting)
        {
            if (!IsSinglePlayerOnly(setting) || _held == null)
                return;
            if (PossiblyOnline())
            {
                Hold();
                return;
            }
            var saved = Load();
            if (saved.Remove(Key(setting)))
                Store(saved);
        }

        // The single-player-only settings with their keys.
        private static IEnumerable<(string Key, Setting Setting)> Guarded()
        {
            foreach (var category in Game.Instance.Settings.Gameplay.DefinedCategories)
                foreach (var setting in category.Settings)
                    if (setting.State == SettingState.Hidden)
                        yield return (category.CategoryXmlName + "/" + setting.XmlName, setting);
        }

        // Null for a setting outside the gameplay group.
        private static string Key(Setting setting)
        {
            try { return Guarded().Where(g => ReferenceEquals(g.Setting, setting)).Select(g => g.Key).FirstOrDefault(); }
            catch (Exception) { return null; }
        }

        // Every changed setting goes to its default; the player's value is kept unless one is
        // kept already (the held default isn't the player's choice).
        private static void Hold()
        {
            var saved = Load();
            var held = 0;
            foreach (var (key, setting) in Guarded())
            {
                var value = Serialize(setting);
                setting.RestoreFromXml(new XElement("Setting"));
                if (Serialize(setting) == value)
                    continue;
                if (!saved.ContainsKey(key))
                    saved[key] = value;
                setting.CommitChanges();
                held++;
            }
            if (held == 0)
                return;
            Store(saved);
            SettingsManager.Instance.SaveGameplaySettings();
            Plugin.Log.LogInfo($"Multiplayer: {held} single-player-only setting(s) held at their defaults; your values come back in single player.");
        }

        private static void Release()
        {
            var saved = Load();
            var restored = 0;
            foreach (var (key, setting) in Guarded())
            {
                if (!saved.TryGetValue(key, out var value))
                    continue;
                setting.RestoreFromXml(new XElement("Setting", new XAttribute(setting.XmlName, value)));
                setting.CommitChanges();
                restored++;
            }
            Store(new Dictionary<string, string>());
            SettingsManager.Instance.SaveGameplaySettings();
            Plugin.Log.LogInfo($"Single player: {restored} single-player-only setting(s) back to your values.");
        }

        private static string Serialize(Setting setting)
        {
            var xml = new XElement("Setting");
            setting.SaveToXml(xml);
            return xml.Attribute(setting.XmlName)?.Value;
        }

        // A value in its saved form, as the setting shows it.
        private static string Display(Setting setting, string value)
        {
            if (value == null)
                return "";
            switch (setting)
            {
                case IEnumSetting e: return e.GetDisplayValue(value);
                case NumericSetting<float> f: return f.GetDisplayValue(float.Parse(value, CultureInfo.InvariantCulture));
                case NumericSetting<int> i: return i.GetDisplayValue(int.Parse(value, CultureInfo.InvariantCulture));
                case BoolSetting _: return value == "true" ? "On" : "Off";
                default: return value;
            }
        }

        private static Dictionary<string, string> Load()
        {
            var values = new Dictionary<string, string>();
            foreach (var pair in (_held?.Value ?? "").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var eq = pair.IndexOf('=');
                if (eq > 0)
                    values[Uri.UnescapeDataString(pair.Substring(0, eq))] = Uri.UnescapeDataString(pair.Substring(eq + 1));
            }
            return values;
        }

        private static void Store(Dictionary<string, string> values)
        {
            _held.Value = string.Join(";", values.OrderBy(kv => kv.Key)
                .Select(kv => Uri.EscapeDataString(kv.Key) + "=" + Uri.EscapeDataString(kv.Value)));
        }
    }
}
