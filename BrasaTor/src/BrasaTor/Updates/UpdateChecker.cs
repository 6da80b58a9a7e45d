// The daily update check.
//
// Once a session, after the menu is up and SimplePlanes has settled at its
// menu; then at most once a day (kept across restarts); then a quiet note
// if a Valdaren mod has a newer release on calvanor.com. Two HTTPS
// requests: one small file and its signature. The answer is
// Ed25519-signed (UpdateKey; UpdateCore checks it), and the signed expiry
// is enforced against the real clock before anything is shown. Any
// failure fails safe: nothing loaded, nothing installed, just "couldn't
// check". Nothing auto-installs anything.
namespace BrasaTor.Updates
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.IO;
    using System.Reflection;
    using System.Text;
    using System.Threading.Tasks;
    using System.Xml.Linq;
    using Assets.Scripts;
    using Assets.Scripts.Flight;
    using Assets.Scripts.Scenes;
    using Assets.Scripts.UI;
    using BepInEx;
    using BepInEx.Bootstrap;
    using BrasaTor.Reports;
    using Jundroo.Juicy.Widgets;
    using UnityEngine;
    using UnityEngine.Networking;

    internal static class UpdateChecker
    {
        public const string DefaultManifestUrl =
            "https://api.calvanor.com/updates/manifest.json";

        /// <summary>
        /// Applies to each of the two requests separately, so one full check can wait up to about
        /// twenty seconds before it fails.
        /// </summary>
        private const int TimeoutSeconds = 10;
        /// <summary>
        /// A check is due once this many seconds (one day) have passed since LastAttempt, whether
        /// or not that attempt worked.
        /// </summary>
        private const long CheckEverySeconds = 24 * 60 * 60;
        /// <summary>
        /// Only on a session's first pass, a failed last check is retried after one hour instead of
        /// a day; e.g. a failure followed by a restart 90 minutes later gives overdue 5400 ≥ 3600,
        /// so it checks at once.
        /// </summary>
        private const long RetryFailedAtStartAfterSeconds = 60 * 60;
        /// <summary>
        /// RemindLater moves RemindAfter this far ahead; since the notice shows at most once per
        /// session, "later" in practice means a later session at least a day on.
        /// </summary>
        private const long RemindLaterSeconds = 24 * 60 * 60;

        /// <summary>
        /// Holds the saved state and the last verified manifest with its signature, under the
        /// BepInEx cache folder.
        /// </summary>
        private static readonly string Folder = Path.Combine(Paths.CachePath, "BrasaTor", "updates");

        /// <summary>
        /// Loaded once by Run after the menu wait; Save and the notice actions dereference it, so
        /// they rely on Run having loaded it first.
        /// </summary>
        private static UpdateState _state;
        /// <summary>
        /// The last accepted manifest, kept only so OpenDownloadPage can reach the pack page; Fail
        /// clears it.
        /// </summary>
        private static Manifest _manifest;
        /// <summary>
        /// The open notice dialog, or null; its Closed handler resets it so a later ShowNotice can
        /// build a new one.
        /// </summary>
        private static UpdateNoticeScript _notice;
        /// <summary>
        /// Set when the waiting coroutine starts, not when the dialog appears, so Run never starts
        /// a second waiter in the same session.
        /// </summary>
        private static bool _noticeShownThisSession;
        /// <summary>
        /// Limits warnings about unsaved state to one per session, since Save can fail on every
        /// pass.
        /// </summary>
        private static bool _saveWarned;

        /// <summary>
        /// Status and Updates change together in Evaluate, Fail and Run's off branch; Updates gets
        /// a new list each time rather than being cleared.
        /// </summary>
        public static UpdateStatus Status { get; private set; } = UpdateStatus.NotChecked;
        public static List<UpdateItem> Updates { get; private set; } = new List<UpdateItem>();

        private static string StatePath => Path.Combine(Folder, "state.txt");
        private static string CachedManifest => Path.Combine(Folder, "manifest.json");
        private static string CachedSignature => Path.Combine(Folder, "manifest.json.sig");

        // The one-line status of the check.
        public static string StatusLine
        {
            get
            {
                switch (Status)
                {
                    case UpdateStatus.Checking: return "Valdaren Mods: checking for updates…";
                    case UpdateStatus.UpToDate: return "Valdaren Mods: up to date";
                    case UpdateStatus.UpdateAvailable:
                        return "Valdaren Mods: update available (" + UpdateCore.Describe(Updates) + ")";
                    case UpdateStatus.CouldNotCheck: return "Valdaren Mods: couldn't check for updates";
                    case UpdateStatus.Off: return "Valdaren Mods: update check is off";
                    default: return "Valdaren Mods: not checked for updates yet";
                }
            }
        }

        // The Valdaren Pack release this DLL came from (a build stamp), or
        // null for a lone plugin.
        public static string PackVersion
        {
            get
            {
                // Null when the assembly has no "ValdarenPack" metadata; UserAgent then leaves the
                // pack part out.
                return typeof(Plugin).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>()
                                     .FirstOrDefault(a => a.Key == "ValdarenPack")?.Value;
            }
        }

        /// <summary>
        /// Unix seconds, the same unit as the saved LastAttempt, RemindAfter and LastSigned.
        /// </summary>
        private static long Now => UpdateState.ToUnix(DateTime.UtcNow);

        /// <summary>
        /// The check's main loop: wait for a settled menu, load saved state, then every ten minutes
        /// (every minute while switched off) decide between a network fetch, the cached answer or
        /// nothing, and start the notice when it's due.
        /// </summary>
        public static IEnumerator Run()
        {
            yield return WaitForMainMenu();
            _state = UpdateState.Load(StatePath);

            // True only for the first pass after the wait; it enables the one-hour retry and
            // showing the cached answer at startup.
            bool atStart = true;
            while (true)
            {
                // While the setting is off, the result is cleared and the setting is polled each
                // minute; when it comes back on, Status is still Off, so the cached answer is
                // loaded if no fetch is due.
                if (!Plugin.CheckForUpdates)
                {
                    Status = UpdateStatus.Off;
                    Updates = new List<UpdateItem>();
                    atStart = false;
                    yield return new WaitForSecondsRealtime(60);
                    continue;
                }

                // E.g. a last attempt 30 hours ago gives 108000 ≥ 86400, so a fetch runs; a saved
                // time in the future makes overdue negative, which also forces one.
                long overdue = Now - _state.LastAttempt;
                bool check = overdue >= CheckEverySeconds   // due (also: clock went back)
                             || overdue < 0
                             || (atStart && !_state.LastOk && overdue >= RetryFailedAtStartAfterSeconds);

                // When no fetch is due, the cache is read only at startup or after being off or
                // unchecked; between checks the answer already in memory stands.
                if (check)
                    yield return Fetch();
                else if (atStart || Status == UpdateStatus.Off || Status == UpdateStatus.NotChecked)
                    LoadCached();            // show the last answer without asking again

                atStart = false;

                // All four must hold: an update found, no notice yet this session, the remind time
                // passed, and at least one item not skipped by the player.
                if (Status == UpdateStatus.UpdateAvailable && !_noticeShownThisSession
                    && Now >= _state.RemindAfter
                    && UpdateCore.NotSkipped(Updates, _state).Count > 0)
                {
                    // Runs as its own coroutine so Run keeps its ten-minute rhythm while the
                    // notice waits for a quiet moment.
                    Plugin.Instance.StartCoroutine(ShowNoticeWhenReady());
                }

                // Because the due test is re-run on every pass, a day-old attempt is noticed
                // within ten minutes.
                yield return new WaitForSecondsRealtime(10 * 60);
            }
        }

        // Resolves when the session has been at rest in the menu (or in
        // flight) for a few seconds, so a fresh scene has time to settle.
        private static IEnumerator WaitForMainMenu()
        {
            // -1 means "not settled"; any poll that finds no menu resets it, so the five seconds
            // must be continuous, polled every half second.
            float since = -1f;
            while (true)
            {
                bool atTheMenu = false;
                try
                {
                    // Any exception while probing the game counts as not at the menu, so the wait
                    // simply continues.
                    Game game = Game.Instance;
                    SceneManager sm = game?.SceneManager;
                    atTheMenu = sm != null && game.UserInterface != null
                        && !sm.SceneTransitionInProgress
                        && (sm.InMenuScene || sm.InFlightScene);
                }
                catch (Exception) { }

                if (!atTheMenu)
                    since = -1f;
                else if (since < 0f)
                    since = Time.unscaledTime;
                else if (Time.unscaledTime - since >= 5f)
                    yield break;

                yield return new WaitForSecondsRealtime(0.5f);
            }
        }

        // Downloads the manifest and its signature, verifies, and updates
        // status, caches and logs.
        private static IEnumerator Fetch()
        {
            // Order matters: the attempt is stamped and saved before any network work, then
            // manifest, then signature, then verification off-thread, then the rollback test, and
            // only then the cache and state are written.
            Status = UpdateStatus.Checking;
            _state.LastAttempt = Now;          // retried within the day even if this fails
            Save();

            string url = Plugin.ManifestUrl;
            string agent = UpdateCore.UserAgent(Plugin.VersionText, PackVersion);

            byte[] manifest = null;
            string signature = null;
            string error = null;

            // Get calls its callback on every path exactly once, so after this yield either
            // manifest or error is set.
            yield return Get(url, agent,
                (bytes, err) => { manifest = bytes; error = err; });
            if (error == null)
            {
                // The signature lives at the manifest URL plus ".sig"; it is only requested if the
                // manifest came back.
                yield return Get(url + ".sig", agent,
                    (bytes, err) =>
                    {
                        error = err;
                        // A body over 1024 bytes is treated as no signature and reported as a bad
                        // signature file.
                        signature = bytes != null && bytes.Length <= 1024
                            ? Encoding.ASCII.GetString(bytes) : null;
                        if (error == null && signature == null) error = "bad signature file";
                    });
            }
            if (error != null) { Fail(error); yield break; }

            // Crypto and JSON handling off the main thread, the thread gets Unity's attention.
            byte[] key = UpdateKey.PublicKey;
            DateTime now = DateTime.UtcNow;
            // The key and the current time are read on the main thread before the task starts; the
            // worker only runs Open on the captured values.
            Task<(Manifest data, string problem)> job = Task.Run(() =>
            {
                Manifest m = UpdateCore.Open(manifest, signature, key, now, out string why);
                return (m, why);
            });
            while (!job.IsCompleted) yield return null;

            // A faulted or cancelled task reports its innermost exception message, or a generic
            // reason if there is none.
            if (job.Status != TaskStatus.RanToCompletion)
            {
                Fail(job.Exception?.GetBaseException().Message ?? "verification failed");
                yield break;
            }

            (Manifest data, string problem) = job.Result;
            // Open returns null with its reason for a bad size, signature, format or an expired
            // manifest.
            if (data == null) { Fail(problem); yield break; }

            // Refuses a manifest signed earlier than the last one accepted; an equal time passes,
            // so fetching the same file again still works. E.g. LastSigned 1000 and a new one
            // signed at 900 fail.
            long signed = UpdateState.ToUnix(data.SignedUtc);
            if (signed < _state.LastSigned)
            {
                Fail("the server sent an older manifest than one already seen");
                yield break;
            }

            // Keep the good copy so later sessions can show it without asking again.
            try
            {
                // Written only after verification; a failed write is logged and the fresh answer
                // is still used.
                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(CachedManifest, manifest);
                File.WriteAllText(CachedSignature, signature);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Update check: couldn't keep a copy of the manifest: " + e.Message);
            }

            // LastOk and LastSigned are saved only after every test has passed.
            _state.LastOk = true;
            _state.LastSigned = signed;
            Save();

            Evaluate(data, fresh: true);
        }

        // One GET: body on success, otherwise the reason.
        private static IEnumerator Get(string url, string agent, Action<byte[], string> done)
        {
            // Building the request is guarded; if that throws, the partial request is disposed and
            // the reason is passed to done.
            UnityWebRequest request = null;
            try
            {
                request = UnityWebRequest.Get(url);
                request.timeout = TimeoutSeconds;
                request.redirectLimit = 0;     // the manifest never redirects
                request.SetRequestHeader("User-Agent", agent);
            }
            catch (Exception e)
            {
                request?.Dispose();
                done(null, "couldn't start the request: " + e.Message);
                yield break;
            }

            using (request)
            {
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success)
                {
                    // A server error names the code and file, e.g. "HTTP 404 for
                    // manifest.json.sig"; a connection failure carries Unity's error text.
                    done(null, request.result == UnityWebRequest.Result.ProtocolError
                        ? $"HTTP {request.responseCode} for {Path.GetFileName(new Uri(url).AbsolutePath)}"
                        : "no answer (" + request.error + ")");
                    yield break;
                }

                byte[] body;
                // Reading the body is guarded as well, so every failure ends in done with a
                // reason.
                try { body = request.downloadHandler.data; }
                catch (Exception e) { done(null, e.Message); yield break; }
                done(body, null);
            }
        }

        // Show the last good answer instead of no answer.
        private static void LoadCached()
        {
            // After a failed check no cached copy is used; only the status changes, and the saved
            // state is left alone.
            if (!_state.LastOk) { Status = UpdateStatus.CouldNotCheck; Plugin.Log.LogInfo("Update check: the last check didn't work; trying again later."); return; }

            Manifest cached = null;
            string problem;
            try
            {
                // The cached copy is verified again against the current time, so one that has
                // expired since is refused; missing files throw and end up as the reason.
                cached = UpdateCore.Open(File.ReadAllBytes(CachedManifest), File.ReadAllText(CachedSignature),
                                         UpdateKey.PublicKey, DateTime.UtcNow, out problem);
            }
            catch (Exception e) { problem = e.Message; }

            // Fail marks LastOk false, so later passes skip the unusable copy instead of
            // re-reading it.
            if (cached == null) { Fail("the saved copy can't be used (" + problem + ")"); return; }
            Evaluate(cached, fresh: false);
        }

        private static void Fail(string why)
        {
            // LastAttempt is not touched here, so the timing of the next fetch stays as Fetch set
            // it.
            _state.LastOk = false;
            Save();
            _manifest = null;
            Updates = new List<UpdateItem>();
            Status = UpdateStatus.CouldNotCheck;
            Plugin.Log.LogInfo($"Update check: couldn't check ({why}).");
        }

        /// <summary>
        /// Matches the manifest against installed plugins and the running game, then sets Updates
        /// and Status and logs the outcome.
        /// </summary>
        private static void Evaluate(Manifest manifest, bool fresh)
        {
            _manifest = manifest;
            List<InstalledMod> mine = InstalledMods();
            string gameVersion = null;
            // If the game version can't be read it stays null, and Compare then leaves
            // NeedsNewerGame false.
            try { gameVersion = Game.Version.ToString(); } catch (Exception) { }

            Updates = UpdateCore.Compare(manifest, mine, gameVersion);
            Status = Updates.Count > 0 ? UpdateStatus.UpdateAvailable : UpdateStatus.UpToDate;

            // Marks log lines that came from the cached copy rather than a fresh fetch.
            string how = fresh ? "" : " (from today's check)";
            Plugin.Log.LogInfo(Updates.Count > 0
                ? $"Update check{how}: newer versions on calvanor.com: "
                  + string.Join(", ", Updates.Select(u => u.Label + " (you have " + u.Installed + ")")) + "."
                : $"Update check{how}: up to date (pack {manifest.PackVersion}, {mine.Count} Valdaren mods installed).");
        }

        // The manifest only speaks for Valdaren mods (own guids), so plugins
        // by other authors are skipped.
        private static List<InstalledMod> InstalledMods()
        {
            // Only plugins whose guid has the shared prefix are listed; the version prefers the
            // assembly's, falling back to the plugin metadata; a plugin that throws while being
            // read is left out.
            List<InstalledMod> mods = new List<InstalledMod>();
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                try
                {
                    if (!info.Metadata.GUID.StartsWith(UpdateCore.ValdarenGuidPrefix, StringComparison.Ordinal)) continue;
                    // The assembly is null when the plugin has no instance.
                    Assembly a = info.Instance != null ? info.Instance.GetType().Assembly : null;
                    mods.Add(new InstalledMod
                    {
                        Guid = info.Metadata.GUID,
                        Name = info.Metadata.Name,
                        Version = ReportCollector.AssemblyVersion(a) ?? info.Metadata.Version?.ToString(),
                    });
                }
                catch (Exception) { }
            }
            return mods;
        }

        private static void Save()
        {
            // A failed save is warned about once; the in-memory state keeps working for the rest
            // of the session.
            try { _state.Save(StatePath); }
            catch (Exception e) { WarnOnce("Update check: couldn't save its state: " + e.Message); }
        }

        private static void WarnOnce(string message)
        {
            if (_saveWarned) return;
            _saveWarned = true;
            Plugin.Log.LogWarning(message);
        }

        // Waits until a notice can be shown and has stayed so for a few
        // seconds, then shows it; at most once per session.
        private static IEnumerator ShowNoticeWhenReady()
        {
            // Set first, so this coroutine is the only waiter for the session even if it ends
            // without showing anything.
            _noticeShownThisSession = true;
            float readySince = -1f;
            // Stops once a notice exists or Status changes (e.g. a later fetch failed); otherwise
            // it needs three seconds of continuous readiness, checked every half second.
            while (_notice == null && Status == UpdateStatus.UpdateAvailable)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                if (!ReadyForNotice()) { readySince = -1f; continue; }
                if (readySince < 0f)
                    readySince = Time.unscaledTime;
                else if (Time.unscaledTime - readySince >= 3f)
                {
                    ShowNotice();
                    break;
                }
            }
        }

        // True only while a dialog creation would stick: in the menu or in
        // flight (not the designer), not in transition, no dialog open.
        private static bool ReadyForNotice()
        {
            try
            {
                Game game = Game.Instance;
                SceneManager sm = game?.SceneManager;
                if (sm == null || sm.SceneTransitionInProgress || game.UserInterface == null) return false;
                // Flight counts only with a live flight scene and outside the flight designer.
                bool atFlight = sm.InFlightScene && FlightSceneScript.Instance != null && !sm.InFlightDesigner;
                if (!sm.InMenuScene && !atFlight) return false;
                return !game.UserInterface.AnyDialogsOpen;
            }
            catch (Exception) { return false; }
        }

        // Creates the notice as its own (non-modal) dialog.
        internal static void ShowNotice()
        {
            // Returns if a notice is already up, or if there is nothing left to announce.
            if (_notice != null && !_notice.IsClosed) return;            // already up
            if (Status != UpdateStatus.UpdateAvailable || Updates.Count == 0) return;

            try
            {
                // The dialog's OnWidgetInitialized reads NoticeText and NoticeDetails at this
                // point, so the text reflects Updates as they are now.
                _notice = Game.Instance.UserInterface.CreateDialog<UpdateNoticeScript>(UpdateNoticeScript.LayoutPath);
                // Clearing _notice on close lets ShowNotice build a new dialog later.
                _notice.Closed += _ => _notice = null;
            }
            catch (Exception e)
            {
                Plugin.Log.LogError($"Couldn't show the update notice: {e}");
                _notice = null;
            }
        }

        // The notice's text and its Open / remind-me-later / skip-this-version actions.

        internal static string NoticeText => "Valdaren Mods update available: " + UpdateCore.Describe(Updates);

        /// <summary>
        /// Release notes come first, then the installed versions; e.g. "A: Faster loading. You have
        /// A 2.0.2." Without any notes it ends with a pointer to the site instead.
        /// </summary>
        internal static string NoticeDetails
        {
            get
            {
                string have = "You have " + string.Join(", ", Updates.Select(u => u.Mod.Name + " " + u.Installed)) + ".";
                List<string> notes = Updates.Where(u => !string.IsNullOrWhiteSpace(u.Mod.WhatsNew))
                                            .Select(u => u.Mod.Name + ": " + u.Mod.WhatsNew.Trim()).ToList();
                return notes.Count > 0
                    ? string.Join(" ", notes) + " " + have
                    : have + " Get it from calvanor.com.";
            }
        }

        internal static void OpenDownloadPage()
        {
            // One item opens that mod's page and several open the pack page; with no manifest the
            // page is null and the check below refuses it.
            string page = Updates.Count == 1 ? Updates[0].Mod.Page
                                             : _manifest?.PackPage;
            if (!UpdateCore.IsAllowedPage(page))
            {
                Plugin.Log.LogWarning("Update check: refused to open '" + page + "' (not a calvanor.com page).");
                return;
            }
            Plugin.Log.LogInfo("Update check: opening " + page);
            Application.OpenURL(page);
            RemindLater();               // no auto-installer, so the prompt comes back after a day
        }

        internal static void RemindLater()
        {
            // Pushes the notice past Now plus one day; Run compares against it before starting a
            // notice.
            _state.RemindAfter = Now + RemindLaterSeconds;
            Save();
        }

        internal static void SkipThisVersion()
        {
            // Records the offered version per mod id; NotSkipped hides an item until the manifest
            // offers a newer one, e.g. skipping 2.0.3 still lets 2.0.4 through.
            foreach (UpdateItem u in Updates) _state.Skipped[u.Mod.Id] = u.Mod.Version;
            Save();
            Plugin.Log.LogInfo("Update check: skipping " + UpdateCore.Describe(Updates) + "; the notice comes back for anything newer.");
        }
    }

    // The notice itself: a small non-modal dialog in the top right corner.
    public class UpdateNoticeScript : PanelDialogScript
    {
        public const string LayoutPath = "Mods/BrasaTor/UpdateNotice";

        // A titled dialog with a close box, the headline, a line of detail
        // (what's new, what you have) and three buttons; no backer, no
        // button row. The width of 640 comes from its own style.
        private const string Layout =
            "<Xml>\n" +
            "   <Stylesheets>\n" +
            "      <Stylesheet path=\"Xml/Styles\" />\n" +
            "      <Stylesheet>\n" +
            "         <Styles>\n" +
            "            <Style class=\"valdaren-update-notice\" width=\"640\" />\n" +
            "         </Styles>\n" +
            "      </Stylesheet>\n" +
            "   </Stylesheets>\n" +
            "   <Widgets>\n" +
            "      <Instance id=\"valdaren-update-notice\" templateId=\"dialog\"\n" +
            "                class=\"valdaren-update-notice\" contentPadding=\"20 20 20 20\"\n" +
            "                anchor=\"TopRight\" position=\"-25 -25\"\n" +
            "                script=\"BrasaTor.Updates.UpdateNoticeScript\"\n" +
            "                title=\"Valdaren Mod Menu\" backerVisible=\"false\"\n" +
            "                buttonRowVisible=\"false\" spacerVisible=\"false\">\n" +
            "         <Section sectionId=\"title-buttons\">\n" +
            "            <Button id=\"update-notice-close\" class=\"btn btn-danger\"\n" +
            "                    width=\"35\" height=\"35\" anchor=\"MiddleRight\">\n" +
            "               <Image sprite=\"Sprites/Common/IconButtonClose\" />\n" +
            "            </Button>\n" +
            "         </Section>\n" +
            "         <Section sectionId=\"content\">\n" +
            "            <Empty height=\"64\" minHeight=\"64\">\n" +
            "               <Text id=\"update-notice-text\" class=\"label-text\" alignment=\"TopLeft\"\n" +
            "                     wordWrapping=\"true\" autoSize=\"true\"\n" +
            "                     fontSizeMin=\"14\" fontSizeMax=\"22\" />\n" +
            "            </Empty>\n" +
            "            <Empty height=\"56\" minHeight=\"56\">\n" +
            "               <Text id=\"update-notice-details\" class=\"label-text\" alignment=\"TopLeft\"\n" +
            "                     wordWrapping=\"true\" autoSize=\"true\"\n" +
            "                     fontSizeMin=\"12\" fontSizeMax=\"17\" />\n" +
            "            </Empty>\n" +
            "            <Row height=\"48\" minHeight=\"48\" spacing=\"12\">\n" +
            "               <Button id=\"update-notice-open\" class=\"btn btn-primary\" colSpan=\"5\">\n" +
            "                  <Text text=\"Open download page\" />\n" +
            "               </Button>\n" +
            "               <Button id=\"update-notice-later\" class=\"btn btn-default\" colSpan=\"4\">\n" +
            "                  <Text text=\"Remind me later\" />\n" +
            "               </Button>\n" +
            "               <Button id=\"update-notice-skip\" class=\"btn btn-default\" colSpan=\"3\">\n" +
            "                  <Text text=\"Skip this version\" />\n" +
            "               </Button>\n" +
            "            </Row>\n" +
            "         </Section>\n" +
            "      </Instance>\n" +
            "   </Widgets>\n" +
            "</Xml>";

        // A choice has been made (button or close box); later presses and any second clicked event do nothing.
        private bool _answered;

        // False so the notice doesn't block the menu behind it.
        public override bool IsModal => false;

        // The layout above, parsed.
        internal static XElement BuildLayout() => XElement.Parse(Layout);

        /// <summary>
        /// Fills the two texts and wires the buttons; the close box behaves like "Remind me later".
        /// </summary>
        public override void OnWidgetInitialized(Widget widget)
        {
            base.OnWidgetInitialized(widget);
            widget.FindWidget<TextWidget>("update-notice-text").Text = UpdateChecker.NoticeText;
            widget.FindWidget<TextWidget>("update-notice-details").Text = UpdateChecker.NoticeDetails;
            widget.FindWidget<ButtonWidget>("update-notice-close").Clicked += _ => Answer(UpdateChecker.RemindLater);
            widget.FindWidget<ButtonWidget>("update-notice-open").Clicked += _ => Answer(UpdateChecker.OpenDownloadPage);
            widget.FindWidget<ButtonWidget>("update-notice-later").Clicked += _ => Answer(UpdateChecker.RemindLater);
            widget.FindWidget<ButtonWidget>("update-notice-skip").Clicked += _ => Answer(UpdateChecker.SkipThisVersion);
        }

        private void Answer(Action then)
        {
            // The flag guards against double clicks; the dialog closes before the action runs.
            if (_answered) return;
            _answered = true;
            Close();
            then();
        }
    }
}
