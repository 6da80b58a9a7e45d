using System;
using System.Collections;
using System.IO;
using System.Threading.Tasks;
using Assets.Scripts;
using Assets.Scripts.Flight;
using UnityEngine;

namespace BrasaTor.Reports
{
    // The "last session crashed" offer: detect the crash once in the background (log + folder
    // scan), remember it on disk, and show a calm, non-modal notice once, at a moment when no
    // scene change or dialog is in progress. Paths: Player-prev.log beside the game's current
    // log; the crash folders under the temp folder's <company>/<product>/Crashes.
    internal static class CrashOffer
    {
        private static Task<CrashInfo> _check;
        private static CrashNoticeScript _notice;
        private static bool _answered;

        public static CrashInfo Pending { get; private set; }

        /// <summary>
        /// A new store on each use. It holds only the folder path, so nothing is shared between
        /// uses.
        /// </summary>
        private static CrashStore Store => new CrashStore(Path.Combine(BepInEx.Paths.CachePath, "BrasaTor", "crash"));

        // Starts the check on a background thread. A non-empty debugLog names a file in the game
        // folder to test with instead of the previous session's log.
        public static void StartCheck(string debugLog)
        {
            string prevLog;
            string crashesDir;
            // Unity's Application properties are read here on the calling thread. Only the file
            // work runs in the task.
            try
            {
                string logDir = null;
                try { logDir = Path.GetDirectoryName(Application.consoleLogPath ?? ""); }
                catch (Exception) { }
                // Falls back when Unity reports no console log path.
                if (string.IsNullOrEmpty(logDir)) logDir = Application.persistentDataPath;
                // A debugLog value is trimmed and taken relative to the game root.
                prevLog = string.IsNullOrWhiteSpace(debugLog) ? Path.Combine(logDir, "Player-prev.log")
                    : Path.Combine(BepInEx.Paths.GameRootPath, debugLog.Trim());
                if (!string.IsNullOrWhiteSpace(debugLog))
                    Plugin.Log.LogInfo($"Crash check: testing with {Path.GetFileName(prevLog)} (Reports.DebugCrashLog).");
                crashesDir = Path.Combine(Path.GetTempPath(), Application.companyName, Application.productName, "Crashes");
            }
            catch (Exception ex) { Plugin.Log.LogWarning($"Crash check: couldn't find the logs: {ex.Message}"); return; }
            var store = Store;
            // Both UtcNow calls run inside the task, at the time of the check.
            _check = Task.Run(() => store.Record(CrashDetector.Detect(prevLog, crashesDir, DateTime.UtcNow), DateTime.UtcNow));
        }

        // The menu coroutine: waits for the background check, logs it, then shows the notice at the
        // first calm moment (scene transition done, dialogs closed) until it has been answered.
        public static IEnumerator Run()
        {
            while (_check != null && !_check.IsCompleted) yield return null;
            // StartCheck never started a task, so there is nothing to show.
            if (_check == null) yield break;
            if (_check.Status != TaskStatus.RanToCompletion)
            {
                Plugin.Log.LogWarning($"Crash check failed: {_check.Exception?.GetBaseException().Message}");
                yield break;
            }
            Pending = _check.Result;
            if (Pending == null) yield break;
            Plugin.Log.LogInfo($"The game crashed last time ({Pending.TimeText}). The crash can be sent from the Valdaren Mod Menu (Report a problem) until it's sent or a week old.");
            // Offered is kept on disk, so a notice shown in an earlier session is not shown again.
            if (Pending.Offered || !Plugin.OfferCrashReports) yield break;

            float readySince = -1f;
            while (Pending != null && !_answered && Plugin.OfferCrashReports)
            {
                // Realtime waits and unscaledTime keep this ticking even when the game's time
                // scale is 0.
                yield return new WaitForSecondsRealtime(0.5f);
                if (_notice != null && !_notice.IsClosed) continue;   // already showing
                // Any moment that isn't ready restarts the 3-second wait, so the calm must hold
                // unbroken.
                if (!ReadyForNotice()) { readySince = -1f; continue; }
                if (readySince < 0f) readySince = Time.unscaledTime;
                if (Time.unscaledTime - readySince < 3f) continue;    // let the scene settle first
                ShowNotice();
                readySince = -1f;
            }
        }

        // A calm moment: in the menu, or in a loaded flight outside the designer, with no scene
        // change in progress and no dialogs open.
        private static bool ReadyForNotice()
        {
            // Any exception counts as not ready.
            try
            {
                var game = Game.Instance;
                var sm = game?.SceneManager;
                if (sm == null || sm.SceneTransitionInProgress || game.UserInterface == null) return false;
                if (!sm.InMenuScene && !(sm.InFlightScene && FlightSceneScript.Instance != null && !sm.InFlightDesigner))
                    return false;
                return !game.UserInterface.AnyDialogsOpen;
            }
            catch (Exception) { return false; }
        }

        private static void ShowNotice()
        {
            try
            {
                _notice = Game.Instance.UserInterface.CreateDialog<CrashNoticeScript>(CrashNoticeScript.LayoutPath);
                _notice.Closed += _ => _notice = null;
                // Marked as soon as it shows, before any answer, so quitting with the notice still
                // open won't bring it back next launch.
                if (!Pending.Offered) { Pending.Offered = true; Store.MarkOffered(Pending.Id); }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError($"Couldn't show the crash notice: {ex}");
                _notice = null;
                _answered = true;   // don't loop retrying every half second
            }
        }

        /// <summary>
        /// Every answer, "Not now" included, ends the Run loop for this session.
        /// </summary>
        internal static void Answer(bool review, bool never)
        {
            _answered = true;
            if (never)
            {
                // Also stops the Run loop, whose condition reads this setting.
                Plugin.OfferCrashReports = false;
                Plugin.Log.LogInfo("Crash notice turned off (Reports.OfferCrashReports in jalteria.sp2.brasator.cfg turns it back on).");
            }
            if (review) Plugin.OpenReportDialog(fromCrash: true);
        }

        internal static void MarkSent(string id)
        {
            try { Store.MarkSent(id); }
            catch (Exception ex) { Plugin.Log.LogWarning($"Couldn't update the crash record: {ex.Message}"); }
            // Clears Pending only when it is the crash just sent.
            if (Pending != null && Pending.Id == id) Pending = null;
        }
    }
}
