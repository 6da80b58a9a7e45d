// 009 BrasaTor, the Valdaren Mod Menu: one test a job (the button and panel, a mod's tab, Extra Settings, the
// single-player guard), then the rules they rest on. The game folder is fixed: the menu keeps the path of its
// originals file for the life of the process.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Assets.Scripts;
using Assets.Scripts.Flight;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jundroo.Juicy.Widgets;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace Tests.BrasaTor
{
    // A mod in the tests' own assembly, put in BepInEx/plugins by the tests that need its kinds of settings.
    [BepInPlugin("tests.brasator.testmod", "Test Mod", "1.0.0")]
    public class TestModPlugin : BaseUnityPlugin
    {
        public const string BrasaTorTab = "Test Mod";
        public enum Mode { Calm, Busy }
        internal static ConfigEntry<Key> Hotkey;
        internal static ConfigEntry<Mode> Traffic;
        internal static ConfigEntry<string> Callsign;
        // Declared wrongly: not static, so the menu ignores it with a warning.
        public System.Func<IEnumerable<(string, string)>> BrasaTorStatus => () => new[] { ("Wrong", "member") };

        void Awake()
        {
            Hotkey = Config.Bind("Keys", "ToggleKey", Key.F7, new ConfigDescription("A key.", null, "valdaren:label=Toggle Key"));
            Traffic = Config.Bind("Keys", "TrafficMode", Mode.Calm, "A mode.");
            Callsign = Config.Bind("Keys", "Callsign", "ABC", "Any text.");
            Config.Bind("Keys", "Secret", "x", new ConfigDescription("Not shown.", null, "valdaren:hidden", "valdaren:label=Secret Row"));
        }
    }

    public class BrasaTorTests
    {
        const string Guid = "jalteria.sp2.brasator";

        static TestGame Start(bool testMod = false)
        {
            var game = new TestGame(root =>
            {
                if (!testMod) return;
                string to = Path.Combine(root, "BepInEx", "plugins", "TestMod", "Tests.dll");
                Directory.CreateDirectory(Path.GetDirectoryName(to));
                File.Copy(typeof(TestModPlugin).Assembly.Location, to);
            }, "brasator");
            // The menu remembers its last tab and its folded sections for the process; each test starts afresh.
            Assembly menu = Chainloader.PluginInfos[Guid].Instance.GetType().Assembly;
            menu.GetType("BrasaTor.ValdarenPanelScript").GetField("_lastTab", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            ((IDictionary<string, bool>)menu.GetType("BrasaTor.MenuBuilder").GetField("CollapsedSections", BindingFlags.NonPublic | BindingFlags.Static)
                .GetValue(null)).Clear();
            game.Do("config " + Guid + " Updates CheckForUpdates false");
            return game;
        }

        static void OpenMenu(TestGame game) => game.Do("scene flight", "key Escape", "run 0.1", "click valdaren-mod-menu-button", "run 0.1");

        static Widget Panel() => TestGame.All<Widget>().FirstOrDefault(w => w.Id == "valdaren-dialog");

        // The shown value of the control row with that label.
        static string Value(string label)
        {
            Widget row = TestGame.All<TextWidget>().First(t => t.Id == "label" && t.Text == label).Parent;
            Widget value = row.FindWidget("value") ?? row.FindWidget("spinner") ?? row.FindWidget("toggle") ?? row.FindWidget("input");
            return value switch
            {
                SpinnerWidget s => s.Value,
                ToggleWidget t => t.IsOn ? "on" : "off",
                TextInputWidget i => i.Text,
                _ => ((TextWidget)value).Text,
            };
        }

        static bool Shown(string label) => TestGame.All<TextWidget>().Any(t => t.Text == label);

        static string Cfg(TestGame game, string guid) => File.ReadAllText(Path.Combine(game.Host.GameRoot, "BepInEx", "config", guid + ".cfg"));

        [Fact]
        public void Menu_button_opens_and_closes_the_panel()
        {
            using var game = Start();
            OpenMenu(game);
            var button = TestGame.All<ButtonWidget>().Single(b => b.Id == "valdaren-mod-menu-button");
            Assert.NotNull(Panel());
            Assert.Equal("#7A5CD6", button.Styles["color"]);
            game.Do("click valdaren-mod-menu-button", "run 0.1");
            Assert.Null(Panel());
            Assert.Equal("#9C86D9", button.Styles["color"]);
            // Its close button and the designer opening close it too.
            game.Do("click valdaren-mod-menu-button", "click valdaren-close-button", "run 0.1");
            Assert.Null(Panel());
            game.Do("click valdaren-mod-menu-button", "run 0.1");
            StandIn.FlightWorld.SetDesignerOpen(true);
            game.Do("run 0.1");
            Assert.Null(Panel());
        }

        [Fact]
        public void A_mods_tab_shows_its_sections_labels_units_and_steps_and_runs_its_actions()
        {
            using var game = Start();
            OpenMenu(game);
            // A tab for each part that declares one (more as parts join the build), Extra Settings last.
            string[] tabs = TestGame.All<ButtonWidget>().Where(b => b.Id != null && b.Id.StartsWith("valdaren-tab-")).OrderBy(b => int.Parse(b.Id.Substring("valdaren-tab-".Length)))
                .Select(b => b.GetComponentInChildren<TextWidget>().Text).ToArray();
            Assert.Contains("Sound Barrier", tabs);
            Assert.Equal("Extra Settings", tabs.Last());
            game.Do("click \"Sound Barrier\"", "run 0.1");
            Assert.Equal("100 %", Value("Vapor Intensity"));
            Assert.Equal("0.0 m", Value("Cone Forward/Back"));
            // The first section is open, the others folded until clicked.
            Assert.True(Shown("Vapor Intensity"));
            Assert.False(Shown("Boom Volume"));
            // The step tag (0.05) snaps the slider; the value reaches the part and, on release, its file.
            game.Do("type \"Vapor Intensity\" 1.37");
            Assert.Equal("135 %", Value("Vapor Intensity"));
            Assert.Contains("Intensity = 1.35", Cfg(game, "jalteria.sp2.soundbarrier"));
            game.Do("click \"Sonic Boom\"", "click \"Muffled in Cockpit\"");
            Assert.Contains("CockpitThump = false", Cfg(game, "jalteria.sp2.soundbarrier"));
            // Status rows follow the part; the action button plays its boom.
            game.Do("click Resume", "craft Jet at 0 1000 0 speed 250", "run 1");
            Assert.Equal("0.74", Value("Mach"));
            game.Do("click Test Boom", "run 0.1");
            Assert.Contains(TestGame.All<AudioSource>(), a => a.name.StartsWith("SonicBoomVoice") && a.isPlaying);
        }

        [Fact]
        public void Keys_enums_and_text_entries_and_what_the_menu_leaves_out()
        {
            using var game = Start(testMod: true);
            OpenMenu(game);
            game.Do("click Test Mod");
            Assert.Contains(game.Log, l => l.Contains("TestModPlugin.BrasaTorStatus is ignored: it must be public static."));
            Assert.False(Shown("Secret Row"));
            Assert.Equal("Calm", Value("Traffic Mode"));
            game.Do("click \"Traffic Mode\"", "type Callsign \"XY 1\"");
            Assert.Equal(TestModPlugin.Mode.Busy, TestModPlugin.Traffic.Value);
            Assert.Equal("XY 1", TestModPlugin.Callsign.Value);
            // A key binding takes the next key; the key doesn't reach the game (Escape would pause it).
            game.Do("click \"Toggle Key\"", "key F9", "run 0.1");
            Assert.Equal(Key.F9, TestModPlugin.Hotkey.Value);
            Assert.Contains("ToggleKey = F9", Cfg(game, "tests.brasator.testmod"));
            game.Do("click \"Toggle Key\"", "key R", "run 0.1");
            Assert.Equal("R (the game uses it too)", Value("Toggle Key"));
            game.Do("click \"Toggle Key\"", "key Escape", "run 0.1");
            Assert.Equal(Key.R, TestModPlugin.Hotkey.Value);
            Assert.True(PauseManager.Paused);
            game.Do("click \"Toggle Key\"", "key Backspace", "run 0.1");
            Assert.Equal(Key.None, TestModPlugin.Hotkey.Value);
        }

        [Fact]
        public void Extra_settings_are_listed_changed_saved_and_restored()
        {
            using var game = Start();
            OpenMenu(game);
            game.Do("click Extra Settings", "click \"Gameplay: Flight\"", "click \"Graphics: Display\"");
            // Hidden settings, and every usable one of a category the game doesn't show; never disabled or invisible.
            Assert.True(Shown("Ground Traffic *"));
            Assert.True(Shown("Frame Rate Limit *"));
            Assert.False(Shown("Field of View") || Shown("V-Sync") || Shown("Debug Overlay") || Shown("Legacy Shaders"));
            game.Do("type \"Flight Assists (single player only)\" Off", "type \"Screenshot Folder\" Shots");
            var gameplay = Game.Instance.Settings.Gameplay.Flight;
            Assert.Equal("Off", gameplay.Settings.OfType<Jundroo.Common.Settings.IEnumSetting>().Single().DisplayValue);
            string data = Path.Combine(game.Host.GameRoot, "UserData");
            Assert.Contains("AssistMode=\"Off\"", File.ReadAllText(Path.Combine(data, "GameplaySettings.xml")));
            Assert.Contains("ScreenshotFolder=\"Shots\"", File.ReadAllText(Path.Combine(data, "GraphicsSettings.xml")));
            XElement originals = XElement.Load(Path.Combine(game.Host.GameRoot, "BepInEx", "config", "BrasaTor.OriginalSettings.xml"));
            Assert.Equal("Stability", originals.Elements("Setting").Single(e => (string)e.Attribute("key") == "Flight/AssistMode").Attribute("value").Value);
            game.Do("click Restore Original Values");
            Assert.Contains(game.Log, l => l.Contains("Restored 2 hidden setting(s) to their original values."));
            Assert.Contains("AssistMode=\"Stability\"", File.ReadAllText(Path.Combine(data, "GameplaySettings.xml")));
        }

        [Fact]
        public void Single_player_only_settings_are_held_online_and_come_back()
        {
            using var game = Start();
            OpenMenu(game);
            game.Do("click Extra Settings", "click \"Gameplay: Flight\"", "type \"Fuel Use (single player only)\" 1.5");
            game.Do("join Ann", "run 0.6");
            Assert.Equal("1x (yours: 1.5x)", Value("Fuel Use (single player only)"));
            Assert.Equal(1f, ((Jundroo.Common.Settings.NumericSetting<float>)Game.Instance.Settings.Gameplay.Flight.Settings[1]).Value);
            Assert.Contains("HeldForMultiplayer = Flight%2FFuelUse=1.5", Cfg(game, Guid));
            // Restoring the originals leaves a held setting alone.
            game.Do("click Restore Original Values");
            Assert.Contains(game.Log, l => l.Contains("Restored 0 hidden setting(s)"));
            game.Do("leave Ann", "run 0.6");
            Assert.Equal("1.5x", Value("Fuel Use (single player only)"));
            Assert.Contains("HeldForMultiplayer = \n", Cfg(game, Guid).Replace("\r", ""));
        }

        [Fact]
        public void Guard_gives_back_values_held_when_the_game_ended_online()
        {
            // The last session quit while online: the held value waits in the config, the game file has the default.
            using var game = new TestGame(root => File.WriteAllText(Path.Combine(root, "BepInEx", "config", Guid + ".cfg"),
                "[Extra Settings]\nHeldForMultiplayer = Flight%2FAssistMode=FullAssist\n"), "brasator");
            game.Do("run 1");
            Assert.Equal("Stability", Game.Instance.Settings.Gameplay.Flight.Settings.OfType<Jundroo.Common.Settings.IEnumSetting>().Single().DisplayValue);
            game.Do("scene flight", "run 0.1");
            Assert.Equal("Full Assist", Game.Instance.Settings.Gameplay.Flight.Settings.OfType<Jundroo.Common.Settings.IEnumSetting>().Single().DisplayValue);
            Assert.Contains(game.Log, l => l.Contains("Single player: 1 single-player-only setting(s) back to your values."));
        }

        [Fact]
        public void Panel_hides_with_the_flight_ui()
        {
            using var game = Start();
            OpenMenu(game);
            FlightSceneScript.Instance.FlightUI.Visible = false;
            game.Do("run 0.1");
            Assert.Equal(0f, Panel().GetComponent<CanvasGroup>().alpha);
            Assert.False(Panel().GetComponent<CanvasGroup>().blocksRaycasts);
            FlightSceneScript.Instance.FlightUI.Visible = true;
            game.Do("run 0.1");
            Assert.Equal(1f, Panel().GetComponent<CanvasGroup>().alpha);
        }
    }
}
