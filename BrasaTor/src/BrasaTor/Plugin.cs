/*
 * Bootstraps the mod menu plugin. Awake binds the hidden config entries, starts the crash check
 * and applies the Harmony patches, and Start launches the report, crash and update coroutines plus
 * two optional debug ones. The static fields _panel, _reportDialog and _menuButton are state
 * shared with the patches and UI callbacks. Each holds at most one live instance and returns to
 * null when it closes. The config entries stay null until Awake binds them, so the static
 * accessors fall back to defaults before then. The nested patches add the menu button, resolve
 * this assembly's script types and serve layouts built in code.
 */
using System;
using System.Collections;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Valdaren.Shared;
using HarmonyLib;
using Jundroo.Juicy;
using Jundroo.Juicy.Widgets;
using UnityEngine;
using UnityEngine.Diagnostics;
using Assets.Scripts;
using Assets.Scripts.Flight.UI.Panels;
using Assets.Scripts.Scenes;
using Assets.Scripts.UI;

namespace BrasaTor
{
    [BepInPlugin(Guid, "Valdaren Mod Menu", "0.3.1")]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id in Awake, so every patch from this assembly is
        /// registered under the plugin's identity.
        /// </summary>
        public const string Guid = "jalteria.sp2.brasator";
        // The version shown is the plugin's own assembly version.
        internal static string VersionText
            => BrasaTor.Reports.ReportCollector.AssemblyVersion(typeof(Plugin).Assembly) ?? "?";
        /// <summary>
        /// Not read from disk: LayoutPatch intercepts this exact path and returns the panel layout
        /// built by ValdarenPanelScript.
        /// </summary>
        public const string PanelXmlPath = "Mods/BrasaTor/Panel";
        /// <summary>
        /// Passed to FlightMenu.AddButton, which returns null when a button already exists, so a
        /// rebuilt menu gets only one.
        /// </summary>
        public const string ButtonId = "valdaren-mod-menu-button";

        /// <summary>
        /// Idle and panel-open colours for the menu button, chosen by UpdateMenuButton from
        /// PanelOpen.
        /// </summary>
        public const string Lavender = "#9C86D9";
        public const string LavenderActive = "#7A5CD6";

        /// <summary>
        /// Assigned first thing in Awake; other classes log through it, so it is null until then.
        /// </summary>
        internal static ManualLogSource Log;
        internal static Plugin Instance;
        /// <summary>
        /// The one open panel or report dialog, or null; the Closed handlers reset these so a new
        /// one can be created.
        /// </summary>
        private static ValdarenPanelScript _panel;
        private static BrasaTor.Reports.ReportDialogScript _reportDialog;
        /// <summary>
        /// Null until MenuButtonPatch adds the button, and UpdateMenuButton does nothing until
        /// then.
        /// </summary>
        private static Jundroo.Juicy.Widgets.ButtonWidget _menuButton;

        // The report, crash-report and update settings are tagged "valdaren:hidden", so the menu
        // leaves them out; they are edited in the BepInEx config file.
        private static ConfigEntry<string> _reportUrl;
        private static ConfigEntry<bool> _debugReportOnStart;
        private static ConfigEntry<bool> _offerCrashReports;
        private static ConfigEntry<string> _debugCrashLog;
        private static ConfigEntry<bool> _debugCrashAfterStart;
        private static ConfigEntry<bool> _bugButtonNotice;
        private static ConfigEntry<bool> _checkForUpdates;
        private static ConfigEntry<string> _manifestUrl;

        /// <summary>
        /// Blank, whitespace-only or unbound values fall back to the default; otherwise the value
        /// is trimmed, so " x " becomes "x".
        /// </summary>
        internal static string ReportUrl => string.IsNullOrWhiteSpace(_reportUrl?.Value)
            ? "https://api.modmenu.example/report"
            : _reportUrl.Value.Trim();

        internal static bool OfferCrashReports
        {
            // Reads as true before Awake binds the entry, so crash reports are offered by default.
            get => _offerCrashReports == null || _offerCrashReports.Value;
            // Writes made before binding are dropped rather than throwing.
            set { if (_offerCrashReports != null) _offerCrashReports.Value = value; }
        }

        // config entries are null until Awake binds them, so guard them everywhere
        internal static bool CheckForUpdates => _checkForUpdates == null || _checkForUpdates.Value;

        /// <summary>
        /// Same fallback and trimming rule as ReportUrl.
        /// </summary>
        internal static string ManifestUrl => string.IsNullOrWhiteSpace(_manifestUrl?.Value)
            ? "https://api.modmenu.example/updates/manifest.json"
            : _manifestUrl.Value.Trim();

        /// <summary>
        /// True while unbound, so the notice is shown by default.
        /// </summary>
        internal static bool BugButtonNotice
            => _bugButtonNotice == null || _bugButtonNotice.Value;

        /// <summary>
        /// The order matters: Log must exist before anything logs, entries must be bound before
        /// StartCheck reads DebugCrashLog, and patches go on last.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            Instance = this;
            Valdaren.Shared.SharedLog.Source = Log;
            // Set up before the patches; Update ticks it every frame and DebugCrash asks it
            // whether the game may be online.
            SinglePlayerGuard.Init(Config);

            _reportUrl = Config.Bind("Reports", "ServerUrl", "https://api.modmenu.example/report",
                new ConfigDescription("Where \"Report a problem\" sends reports (for testing).",
                    null, "valdaren:hidden"));
            _debugReportOnStart = Config.Bind("Reports", "DebugWriteReportOnStart", false,
                new ConfigDescription(
                    "Testing: a minute after the game starts, write the report that would be sent "
                    + "to BepInEx/ValdarenReport-debug-*.txt and .json (nothing is sent).",
                    null, "valdaren:hidden"));
            _offerCrashReports = Config.Bind("Reports", "OfferCrashReports", true,
                new ConfigDescription(
                    "After the game crashes, offer (once per crash) to send the crash to Valdaren Mods. "
                    + "Nothing is sent unless you press Send. \"Don't ask again\" sets this to false.",
                    null, "valdaren:hidden"));
            _debugCrashLog = Config.Bind("Reports", "DebugCrashLog", "",
                new ConfigDescription(
                    "Testing: treat this Player.log as the last session's log when checking for a "
                    + "crash (relative to the game folder; empty: the game's own Player-prev.log).",
                    null, "valdaren:hidden"));
            _debugCrashAfterStart = Config.Bind("Reports", "DebugCrashAfterStart", false,
                new ConfigDescription(
                    "Testing: crash the game on purpose in the main menu about 20 seconds after it "
                    + "starts (never while online). Turns itself off first, so it happens once.", null, "valdaren:hidden"));
            _bugButtonNotice = Config.Bind("Reports", "BugButtonNotice", true,
                new ConfigDescription(
                    "Before the game's own Submit Bug Report (which goes to the game's developers), "
                    + "say that problems that might come from a mod belong in Report a problem. "
                    + "Continue opens the game's report unchanged.",
                    null, "valdaren:hidden"));
            _checkForUpdates = Config.Bind("Updates", "CheckForUpdates", true, new ConfigDescription(
                "Once a day, ask modmenu.example whether newer versions of your Valdaren mods are "
                + "out, and say so in the menu. It sends only the Valdaren Mod Menu and pack version "
                + "(no IDs, no names) and never downloads or installs anything.", null, "valdaren:hidden"));
            _manifestUrl = Config.Bind("Updates", "ManifestUrl",
                "https://api.modmenu.example/updates/manifest.json",
                new ConfigDescription(
                    "Where the update check gets the signed list of versions (for testing; only a "
                    + "list signed by Valdaren Mods is believed).", null, "valdaren:hidden"));

            // Begins the crash check at load time with the configured log path (empty means the
            // game's own previous log); CrashOffer.Run in Start acts on the result.
            BrasaTor.Reports.CrashOffer.StartCheck(_debugCrashLog.Value);

            var harmony = new Harmony(Guid);
            // Applies the patches in this assembly, including the nested MenuButtonPatch,
            // ScriptTypePatch and LayoutPatch classes.
            Patching.PatchAll(harmony, typeof(Plugin).Assembly);

            Log.LogInfo($"Valdaren Mod Menu {VersionText} loaded.");
        }

        /// <summary>
        /// Coroutines run on this MonoBehaviour, so they start here, after Awake has bound the
        /// config they read.
        /// </summary>
        private void Start()
        {
            StartCoroutine(BrasaTor.Reports.ReportSender.RetryQueued());
            StartCoroutine(BrasaTor.Reports.CrashOffer.Run());
            StartCoroutine(BrasaTor.Updates.UpdateChecker.Run());
            if (_debugReportOnStart.Value)
                StartCoroutine(DebugWriteReport());
            if (_debugCrashAfterStart.Value)
            {
                _debugCrashAfterStart.Value = false; // turns itself off first, so it happens once
                // The entry is cleared before the coroutine starts, so the setting is already off
                // by the time the crash happens.
                StartCoroutine(DebugCrash());
            }
        }

        /// <summary>
        /// Waits 20 real-time seconds, unaffected by time scale, then checks once a second until
        /// the menu scene is loaded, no transition is running and the game isn't possibly online,
        /// and only then forces an access-violation crash.
        /// </summary>
        private IEnumerator DebugCrash()
        {
            yield return new WaitForSecondsRealtime(20f);
            while (true)
            {
                bool ready = false;
                try
                {
                    // Game.Instance may not exist yet; any exception while reading scene state
                    // just counts as not ready.
                    var sm = Game.Instance?.SceneManager;
                    ready = sm != null && sm.InMenuScene && !sm.SceneTransitionInProgress;
                }
                catch (Exception) { }
                if (ready && !SinglePlayerGuard.PossiblyOnline())
                    break;
                yield return new WaitForSecondsRealtime(1f);
            }

            Log.LogWarning("Reports.DebugCrashAfterStart: crashing the game on purpose to test the crash report.");
            UnityEngine.Diagnostics.Utils.ForceCrash(ForcedCrashCategory.AccessViolation);
        }

        /// <summary>
        /// Only one report dialog at a time: a call while one is open does nothing.
        /// </summary>
        internal static void OpenReportDialog(bool fromCrash = false)
        {
            if (_reportDialog != null && !_reportDialog.IsClosed)
                return;
            try
            {
                // A static flag rather than an argument, so it must be set before CreateDialog
                // builds the script that reads it.
                BrasaTor.Reports.ReportDialogScript.OpenAsCrash = fromCrash;
                _reportDialog = Game.Instance.UserInterface
                    .CreateDialog<BrasaTor.Reports.ReportDialogScript>(BrasaTor.Reports.ReportDialogScript.LayoutPath);
                // Clearing the field on close lets the next call open a fresh dialog.
                _reportDialog.Closed += d => _reportDialog = null;
            }
            catch (Exception ex)
            {
                Log.LogError($"Couldn't open the Report a problem window: {ex}");
                _reportDialog = null;
            }
        }

        /// <summary>
        /// Writes the report that would be sent to two files and logs a summary; nothing is sent.
        /// </summary>
        private IEnumerator DebugWriteReport()
        {
            yield return new WaitForSecondsRealtime(60f); // let the mods finish loading
            BrasaTor.Reports.ReportCollector.Collection collection;
            try
            {
                collection = BrasaTor.Reports.ReportCollector.Start(null);
            }
            catch (Exception ex)
            {
                Log.LogError($"Debug report: {ex}");
                yield break;
            }
            // Yields one frame at a time until collection finishes, so Result below doesn't block
            // the main thread; a faulted task throws there and is caught.
            while (!collection.Task.IsCompleted)
                yield return null;

            try
            {
                var data = collection.Task.Result;
                var form = new BrasaTor.Reports.ReportForm
                {
                    Description = "(debug report, not sent)", Mod = data.SuspectedMod ?? BrasaTor.Reports.ReportBuilder.Unsure
                };
                // The packed bytes are only measured for the log line, showing how large the sent
                // report would be.
                var packed = BrasaTor.Reports.ReportBuilder.Pack(data, form, BrasaTor.Reports.ReportBuilder.MaxCompressedBytes);
                var path = System.IO.Path.Combine(
                    BepInEx.Paths.BepInExRootPath, $"ValdarenReport-debug-{DateTime.Now:yyyyMMdd-HHmm}");
                System.IO.File.WriteAllText(path + ".txt",
                    BrasaTor.Reports.ReportBuilder.ToText(data, form));
                System.IO.File.WriteAllText(path + ".json",
                    BrasaTor.Reports.ReportBuilder.ToJson(data, form));
                Log.LogInfo($"Debug report written to {System.IO.Path.GetFileName(path)}.txt/.json "
                    + $"({packed.Length} bytes gzipped, "
                    + $"{data.Mods.Count} Valdaren mods, {data.ErrorBlocks} error blocks, "
                    + $"suspected mod: {data.SuspectedMod ?? "none"}).");
            }
            catch (Exception ex)
            {
                Log.LogError($"Debug report failed: {ex}");
            }
        }

        private void Update()
        {
            // Advances the single-player guard every frame.
            SinglePlayerGuard.Tick();
        }

        /// <summary>
        /// True only while a panel exists that hasn't closed.
        /// </summary>
        internal static bool PanelOpen => _panel != null && !_panel.IsClosed;

        /// <summary>
        /// Closes an open panel; otherwise creates one. On the close path the Closed handler
        /// recolours the button.
        /// </summary>
        internal static void TogglePanel()
        {
            if (PanelOpen)
            {
                _panel.Close();
                return;
            }

            try
            {
                _panel = Game.Instance.UserInterface.CreateDialog<ValdarenPanelScript>(PanelXmlPath);
                // Clears the field and restores the idle colour whenever the panel closes, however
                // it was closed.
                _panel.Closed += d => { _panel = null; UpdateMenuButton(); };
            }
            catch (Exception ex)
            {
                Log.LogError($"Couldn't open the Valdaren Mod Menu: {ex}");
                _panel = null;
            }
            // Recolours after an open or a failed open; after a failure _panel is null, so the
            // idle colour returns.
            UpdateMenuButton();
        }

        private static void UpdateMenuButton()
        {
            if (_menuButton != null)
                _menuButton.SetStyle("color", PanelOpen ? LavenderActive : Lavender);
        }

        /// <summary>
        /// Runs after each MenuPanelScript widget initialisation, so the button is added again
        /// whenever the game rebuilds that menu.
        /// </summary>
        [HarmonyPatch(typeof(MenuPanelScript), "OnWidgetInitialized")]
        private static class MenuButtonPatch
        {
            private static void Postfix(Widget widget)
            {
                try
                {
                    var button = FlightMenu.AddButton(
                        widget, ButtonId, "Valdaren Mod Menu",
                        "Mod settings, extra game settings and more.",
                        TogglePanel, Lavender);
                    if (button == null)
                        return; // the button is already there
                    _menuButton = button;
                    // a freshly built menu starts with the panel closed
                    _panel = null;
                    UpdateMenuButton();
                }
                catch (Exception ex)
                {
                    Log.LogError($"Couldn't add the Valdaren Mod Menu button: {ex}");
                }
            }
        }

        // The layouts name their scripts by full type name (BrasaTor.*), which the game's
        // own lookup doesn't find, so resolve those from this assembly.
        [HarmonyPatch(typeof(ResourceLoader), "GetScriptType")]
        private static class ScriptTypePatch
        {
            /// <summary>
            /// Only fills in a type the game's lookup missed and only for names starting with
            /// "BrasaTor."; every other result is left as the game found it.
            /// </summary>
            private static void Postfix(string scriptTypeName, ref Type __result)
            {
                if (__result == null && scriptTypeName != null
                    && scriptTypeName.StartsWith("BrasaTor."))
                    __result = typeof(Plugin).Assembly.GetType(scriptTypeName);
            }
        }

        // The layouts are built in code rather than loaded from files, so there's nothing to
        // ship in the mod folder.
        [HarmonyPatch(typeof(ResourceLoader), "LoadXml")]
        private static class LayoutPatch
        {
            /// <summary>
            /// Returning false skips the game's LoadXml and uses __result; returning true lets the
            /// game load unknown paths itself.
            /// </summary>
            private static bool Prefix(string path, ref System.Xml.Linq.XElement __result)
            {
                // When the path is PanelXmlPath the whole else-if chain is skipped and control
                // reaches the panel layout below; each other known path returns its own dialog's
                // built layout.
                if (path != PanelXmlPath)
                    if (path == BrasaTor.Reports.ReportDialogScript.LayoutPath) { __result = BrasaTor.Reports.ReportDialogScript.BuildLayout(); return false; }
                    else if (path == BrasaTor.Reports.CrashNoticeScript.LayoutPath) { __result = BrasaTor.Reports.CrashNoticeScript.BuildLayout(); return false; }
                    else if (path == BrasaTor.Updates.UpdateNoticeScript.LayoutPath) { __result = BrasaTor.Updates.UpdateNoticeScript.BuildLayout(); return false; }
                    else if (path == BrasaTor.Reports.BugReportNoticeScript.LayoutPath) { __result = BrasaTor.Reports.BugReportNoticeScript.BuildLayout(); return false; }
                    else return true;
                __result = ValdarenPanelScript.BuildLayout();
                return false;
            }
        }
    }
}
