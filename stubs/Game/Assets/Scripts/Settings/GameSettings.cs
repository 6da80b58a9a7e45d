// Stand-in for the game's settings (Assets.Scripts.Settings: the gameplay and graphics groups with their categories,
// the app settings, and SettingsManager, which saves a group to the player's data folder, where the game reads it
// back at start), and the cloud settings' start locations registered per map. The stand-in game defines a few plain
// settings of each kind and state.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Assets.Scripts.Flight.StartLocations;
using Jundroo.Common.Settings;
using UnityEngine;

namespace Assets.Scripts.Settings
{
    public enum FlightAssistMode { Off, Stability, FullAssist }

    public class SettingsGroup
    {
        internal SettingsGroup(string fileName, params SettingsCategory[] categories)
        {
            FileName = fileName;
            DefinedCategories = categories;
        }

        internal string FileName { get; }
        public IReadOnlyList<SettingsCategory> DefinedCategories { get; }

        internal string FilePath => Path.Combine(Application.persistentDataPath, FileName);

        internal void Save()
        {
            var root = new XElement("Settings");
            foreach (SettingsCategory category in DefinedCategories)
            {
                var element = new XElement(category.CategoryXmlName);
                foreach (Setting setting in category.Settings) setting.SaveToXml(element);
                root.Add(element);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(FilePath)));
            root.Save(FilePath);
        }

        internal void Load()
        {
            if (!File.Exists(FilePath)) return;
            XElement root = XElement.Load(FilePath);
            foreach (SettingsCategory category in DefinedCategories)
            {
                XElement element = root.Element(category.CategoryXmlName) ?? new XElement(category.CategoryXmlName);
                foreach (Setting setting in category.Settings)
                {
                    setting.RestoreFromXml(element);
                    setting.CommitChanges();
                }
            }
        }
    }

    public class FlightSettings : SettingsCategory
    {
        public FlightSettings(BoolSetting groundTraffic, params Setting[] others)
            : base("Flight", "Flight", SettingState.Hidden, new Setting[] { groundTraffic }.Concat(others).ToArray())
        {
            GroundTrafficEnabled = groundTraffic;
        }

        public BoolSetting GroundTrafficEnabled { get; }
    }

    public class GameplaySettings : SettingsGroup
    {
        internal GameplaySettings(FlightSettings flight, params SettingsCategory[] others)
            : base("GameplaySettings.xml", new SettingsCategory[] { flight }.Concat(others).ToArray())
        {
            Flight = flight;
        }

        public FlightSettings Flight { get; }
    }

    public class AppSettings
    {
        public string UserName { get; set; } = "Player";
    }

    public partial class GameSettings
    {
        public GameplaySettings Gameplay { get; } = new GameplaySettings(
            new FlightSettings(
                new BoolSetting("GroundTrafficEnabled", "Ground Traffic", true, SettingState.Visible, SettingApplyType.FlightDesignerReset),
                new NumericSetting<float>("FuelUse", "Fuel Use", 1f, 0f, 2f, 0.25f, v => v.ToString("0.##") + "x", SettingState.Hidden)
                    { Description = "How fast engines burn fuel." },
                new EnumSetting<FlightAssistMode>("AssistMode", "Flight Assists", FlightAssistMode.Stability, SettingState.Hidden)),
            new SettingsCategory("Camera", "Camera", SettingState.Visible,
                new NumericSetting<int>("FieldOfView", "Field of View", 70, 50, 110, 1, v => v + "°", SettingState.Visible),
                new NumericSetting<int>("ShakeIntensity", "Camera Shake", 3, 0, 5, 1, v => v == 0 ? "Off" : v.ToString(), SettingState.Hidden)
                    { UseSpinnerUI = true }),
            new SettingsCategory("Developer", "Developer", SettingState.Disabled,
                new BoolSetting("DebugOverlay", "Debug Overlay", false, SettingState.Hidden)));

        public SettingsGroup Graphics { get; } = new SettingsGroup("GraphicsSettings.xml",
            new SettingsCategory("Display", "Display", SettingState.Visible,
                new BoolSetting("VSync", "V-Sync", true, SettingState.Visible),
                new NumericSetting<int>("FrameRateLimit", "Frame Rate Limit", 60, 30, 240, 10, v => v + " fps", SettingState.Hidden,
                    SettingApplyType.RequiresRestart),
                new StringSetting("ScreenshotFolder", "Screenshot Folder", "Screenshots", SettingState.Hidden),
                new BoolSetting("LegacyShaders", "Legacy Shaders", false, SettingState.Invisible)));

        public AppSettings App { get; } = new AppSettings();
        public CloudSettings Cloud { get; } = new CloudSettings();

        internal static GameSettings Load()
        {
            var settings = new GameSettings();
            settings.Gameplay.Load();
            settings.Graphics.Load();
            return settings;
        }
    }

    public class SettingsManager
    {
        readonly GameSettings _settings;

        internal SettingsManager(GameSettings settings) { _settings = settings; }

        public static SettingsManager Instance => Game.Instance?.SettingsManager;

        public void SaveGameplaySettings() { _settings.Gameplay.Save(); }
        public void SaveGraphicsSettings() { _settings.Graphics.Save(); }
    }

    public class CloudSettings
    {
        public LocationSettings Locations { get; } = new LocationSettings();
    }

    // The start locations added per map at run time, kept for the game's lifetime.
    public class LocationSettings
    {
        readonly Dictionary<string, MapStartingLocations> _maps = new Dictionary<string, MapStartingLocations>();

        // The map's registered locations, or null when none were registered.
        public MapStartingLocations GetAvailableLocations(string mapId)
            => _maps.TryGetValue(mapId, out MapStartingLocations map) ? map : null;

        public void RegisterDefaultLocation(string mapId, StartLocationData location)
        {
            if (!_maps.TryGetValue(mapId, out MapStartingLocations map)) _maps[mapId] = map = new MapStartingLocations(mapId);
            map.StartingLocations.Add(location);
        }
    }
}
