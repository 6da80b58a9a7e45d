// 009 BrasaTor's reports against the stand-in server (stubs/Server): Report a problem, the retry queue, the debug report
// file, the crash offer, the update check and the bug-button notice; then the manifest rules and the update decision
// directly on UpdateCore, with a key made here (the built-in key has none).
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Json;
using Assets.Scripts.UI;
using BepInEx.Bootstrap;
using Jundroo.Juicy.Widgets;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using StandIn.Server;
using Xunit;

namespace Tests.BrasaTor
{
    public class BrasaTorReportsTests
    {
        /// <summary>
        /// The plugin's BepInEx GUID: it finds the loaded instance in Chainloader.PluginInfos,
        /// names the plugin in the config commands and names its .cfg file.
        /// </summary>
        const string Guid = "jalteria.sp2.brasator";
        /// <summary>
        /// Long enough to pass the 10-to-4000-character check, and it holds an email address, so
        /// the send tests can see the address replaced by &lt;email&gt; in what reaches the server.
        /// </summary>
        const string Good = "The sonic boom plays twice over Daland; write to ann@example.com";

        /// <summary>
        /// The tests fetch the plugin's internal types from this assembly by name and drive them by
        /// reflection, so renaming one of those types or members breaks these tests only at run
        /// time.
        /// </summary>
        static Assembly Menu => Chainloader.PluginInfos[Guid].Instance.GetType().Assembly;

        // A game in the fixed folder with the server started; before: files to put in the game folder first.
        static TestGame Start(Action<string> before = null, bool updates = false)
        {
            // before runs on the game folder before the game starts; CrashedLog uses it to put a
            // crashed log in place for the start-up crash check.
            var game = new TestGame(before, "brasator");
            // Runs before the server starts and before any step, because the menu's statics
            // otherwise carry over from the previous test's game in the same process.
            ForgetSession();
            game.Do("server start");
            // With updates false the update check is switched off, so only the update test's
            // manifest requests reach the server's request log, which that test compares entry by
            // entry.
            if (!updates) game.Do("config " + Guid + " Updates CheckForUpdates false");
            return game;
        }

        // The menu's per-session memory (the crash notice's answer, the bug notice's "continue"), which a real restart
        // forgets; the tests' games share one process. The crash check started at this start stays.
        static void ForgetSession()
        {
            // For both types, every static field that can be written goes back to its type's
            // default (zero for value types, null otherwise). Readonly and const fields are left
            // alone, and _check is skipped so the crash check begun at this start keeps running.
            foreach (string name in new[] { "BrasaTor.Reports.CrashOffer", "BrasaTor.Reports.BugButtonNotice" })
                foreach (FieldInfo f in Menu.GetType(name).GetFields(BindingFlags.NonPublic | BindingFlags.Static))
                    if (!f.IsInitOnly && !f.IsLiteral && f.Name != "_check") f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
        }

        static void End(TestGame game)
        {
            // The server is disposed before the game; each test calls End from finally, so a
            // failed assertion still frees both.
            game.Host.Server?.Dispose();
            game.Dispose();
        }

        /// <summary>
        /// Single throws unless exactly one report window is open, so every Status call also checks
        /// that.
        /// </summary>
        static string Status() => TestGame.All<TextWidget>().Single(t => t.Id == "report-status").Text;

        /// <summary>
        /// Builds a path under &lt;game root&gt;/BepInEx/cache/BrasaTor: for example, Cache(game,
        /// "crash", "crash.txt") gives &lt;root&gt;/BepInEx/cache/BrasaTor/crash/crash.txt. The
        /// queued reports live in the reports subfolder.
        /// </summary>
        static string Cache(TestGame game, params string[] path)
            => Path.Combine(new[] { game.Host.GameRoot, "BepInEx", "cache", "BrasaTor" }.Concat(path).ToArray());

        /// <summary>
        /// The report window is reached from the flight scene's pause menu. The short run after
        /// each click lets the next window be built before it is clicked.
        /// </summary>
        static void OpenReport(TestGame game)
            => game.Do("scene flight", "key Escape", "run 0.1", "click valdaren-mod-menu-button", "run 0.1", "click valdaren-report-button", "run 0.1");

        // A crashed session's player log, which the game turns into Player-prev.log when it starts.
        static void CrashedLog(string root)
        {
            Directory.CreateDirectory(Path.Combine(root, "UserData"));
            // Written before the game starts, so after the start-up rename the previous log holds
            // these crash lines; the crash-notice tests see the notice offered from it.
            File.WriteAllText(Path.Combine(root, "UserData", "Player.log"),
                "[Message:   BepInEx] BepInEx 5.4.23 - game\n[Info   :Sound Barrier] Loaded.\nCrash!!!\n"
                + "0x00007FF6 (UnityPlayer) (function-name not available)\n========== END OF STACKTRACE ===========\n");
        }

        [Fact]
        public void Report_a_problem_refuses_a_short_description_and_sends_a_good_one_scrubbed()
        {
            var game = Start();
            try
            {
                OpenReport(game);
                // The page line shows that the preview of what will be sent opened together with
                // the window.
                Assert.StartsWith("What will be sent: page 1 of", TestGame.All<TextWidget>().Single(t => t.Id == "report-page").Text);
                // The first send goes with an empty box and the second with Too short (9
                // characters). Both are refused with the same message, and the server gets
                // nothing.
                game.Do("click report-send", "type \"What happened\" \"Too short\"", "click report-send");
                Assert.Equal("Please say what happened, in 10 to 4000 characters.", Status());
                Assert.Empty(game.Host.Server.Reports);
                game.Do("type \"What happened\" \"" + Good + "\"", "click report-send", "run 0.1");
                // r-1 is the id the server hands out for the first report it takes in this game.
                Assert.Equal("Sent, thank you. The report's id is r-1; mention it if you write to us about this.", Status());
                using JsonDocument report = JsonDocument.Parse(game.Host.Server.Reports.Single());
                // The description reaches the server with the email address replaced by <email>.
                Assert.Equal("The sonic boom plays twice over Daland; write to <email>", report.RootElement.GetProperty("description").GetString());
                // The mods list holds an entry for each plugin loaded with the game, by guid, so
                // the sound plugin's guid must be among them.
                Assert.Contains(report.RootElement.GetProperty("mods").EnumerateArray(), m => m.GetProperty("guid").GetString() == "jalteria.sp2.soundbarrier");
                // The context records the scene the report was opened from, which is Flight here.
                Assert.Equal("Flight", report.RootElement.GetProperty("context").GetProperty("scene").GetString());
            }
            finally { End(game); }
        }

        [Fact]
        public void A_report_the_server_fails_is_kept_and_sent_at_the_next_start()
        {
            var game = Start();
            try
            {
                // From here on every request gets a 500, so the send fails and the report is
                // written gzipped into the cache's reports folder.
                game.Do("server answer 500");
                OpenReport(game);
                game.Do("type \"What happened\" \"" + Good + "\"", "click report-send", "run 0.1");
                Assert.StartsWith("Couldn't reach the server (the server answered 500).", Status());
                Assert.Single(Directory.GetFiles(Cache(game, "reports"), "report-*.json.gz"));
                // Still failing at the next start: it stays; then the server is back.
                game.Do("restart", "run 0.1");
                // This start retries the queued report while the server still answers 500, and
                // exactly one file remains afterwards.
                Assert.Single(Directory.GetFiles(Cache(game, "reports")));
                // Once the server answers again, the next start sends the queued file, logs its id
                // and empties the folder.
                game.Do("server answer ok", "restart", "run 0.1");
                Assert.Contains(game.Log, l => l.Contains("Queued report sent (id r-1)."));
                Assert.Empty(Directory.GetFiles(Cache(game, "reports")));
                // The queued file already holds the scrubbed description, so a report sent from
                // the queue matches a direct send.
                Assert.Contains(Good.Replace("ann@example.com", "<email>"), game.Host.Server.Reports.Single());
            }
            finally { End(game); }
        }

        [Fact]
        public void Rate_limited_and_rejected_reports_are_not_kept_and_no_server_keeps_it()
        {
            var game = Start();
            try
            {
                OpenReport(game);
                // A 429 (too many requests) and then a 413 (too big) are both answers from the
                // server, so the report is not queued.
                game.Do("type \"What happened\" \"" + Good + "\"", "server answer 429", "click report-send", "run 0.1");
                Assert.Equal("The server is taking too many reports just now (too many reports, try later). Please try again in a while.", Status());
                game.Do("server answer 413", "click report-send", "run 0.1");
                Assert.Equal("The server didn't take the report: too big.", Status());
                // Neither refusal created the reports folder at all.
                Assert.False(Directory.Exists(Cache(game, "reports")));
                // No server at all: kept for the next start.
                game.Host.Server.Dispose();
                // With the server gone, the same send gets no answer, and unlike the 429 and 413
                // cases the report is kept in the queue.
                game.Do("click report-send", "run 0.1");
                Assert.StartsWith("Couldn't reach the server (no answer).", Status());
                Assert.Single(Directory.GetFiles(Cache(game, "reports")));
            }
            finally { End(game); }
        }

        [Fact]
        public void Debug_report_file_is_written_a_minute_after_start()
        {
            var game = Start();
            try
            {
                // The debug setting is switched on, then run 59 stops one second short of the
                // minute, so no file exists yet.
                game.Do("config " + Guid + " Reports DebugWriteReportOnStart true", "run 59");
                string root = Path.Combine(game.Host.GameRoot, "BepInEx");
                Assert.Empty(Directory.GetFiles(root, "ValdarenReport-debug-*"));
                // run 2 takes the game past the minute.
                game.Do("run 2");
                string json = File.ReadAllText(Directory.GetFiles(root, "ValdarenReport-debug-*.json").Single());
                // The debug report is written both as .json and as .txt in the BepInEx folder,
                // marked as not sent, and the server gets nothing.
                Assert.Equal("(debug report, not sent)", JsonDocument.Parse(json).RootElement.GetProperty("description").GetString());
                Assert.Single(Directory.GetFiles(root, "ValdarenReport-debug-*.txt"));
                Assert.Empty(game.Host.Server.Reports);
            }
            finally { End(game); }
        }

        [Fact]
        public void A_crash_of_the_last_session_is_offered_once_and_sent_once()
        {
            var game = Start();
            try
            {
                // The debug crash, 20 s after start in the menu, goes into the player log; the next start finds it.
                game.Do("config " + Guid + " Reports DebugCrashAfterStart true", "run 21", "restart", "run 2");
                Assert.Contains(game.Log, l => l.Contains("The game crashed last time ("));
                Assert.DoesNotContain(TestGame.All<Widget>(), w => w.Id == "valdaren-crash-notice");
                // Two more seconds, four in all since the restart: the notice is up, and crash.txt
                // records offered=true.
                game.Do("run 2");
                Assert.Contains(TestGame.All<Widget>(), w => w.Id == "valdaren-crash-notice");
                Assert.Contains("offered=true", File.ReadAllText(Cache(game, "crash", "crash.txt")));
                // Review opens the report window for the crash, and a description long enough to
                // pass the check is sent.
                game.Do("click crash-notice-review", "run 0.1", "type \"What happened\" \"It crashed in the main menu.\"", "click report-send", "run 0.1");
                using JsonDocument report = JsonDocument.Parse(game.Host.Server.Reports.Single());
                // The report is marked as a crash and carries the crashed log's lines in its
                // errors.
                Assert.True(report.RootElement.GetProperty("context").GetProperty("crash").GetBoolean());
                Assert.Contains("Crash!!!", report.RootElement.GetProperty("log").GetProperty("errors").GetString());
                // After the send, crash.txt records sent=true and crash.log no longer exists.
                Assert.Contains("sent=true", File.ReadAllText(Cache(game, "crash", "crash.txt")));
                Assert.False(File.Exists(Cache(game, "crash", "crash.log")));
                // before marks where the coming restart's log lines begin, so the checks below
                // look only at that start.
                int before = game.Log.Count;
                // Without this, the session memory from the earlier start could hide the notice by
                // itself, and the test couldn't tell that apart from the sent=true record holding
                // it back.
                ForgetSession();
                game.Do("restart", "run 5");
                Assert.DoesNotContain(game.Log.Skip(before), l => l.Contains("The game crashed last time"));
                Assert.DoesNotContain(TestGame.All<Widget>(), w => w.Id == "valdaren-crash-notice");
            }
            finally { End(game); }
        }

        [Fact]
        public void Crash_notice_not_now_keeps_the_crash_and_dont_ask_again_turns_it_off()
        {
            // CrashedLog puts the crashed log in place before the first start, so this test needs
            // no debug crash.
            var game = Start(CrashedLog);
            try
            {
                // Not now closes the notice and opens no report window.
                game.Do("run 5", "click crash-notice-later", "run 0.1");
                Assert.DoesNotContain(TestGame.All<Widget>(), w => w.Id == "valdaren-crash-notice" || w.Id == "valdaren-report");
                // Still pending: Report a problem offers it.
                OpenReport(game);
                // The crash is still pending, so the report window starts with the crash's
                // heading.
                Assert.Contains(TestGame.All<TextWidget>(), t => t.Text.StartsWith("About the crash of "));
            }
            finally { End(game); }
            // A second game starts from the same crashed log to try the other answer.
            game = Start(CrashedLog);
            try
            {
                game.Do("run 5", "click crash-notice-never", "run 0.1");
                Assert.Contains(game.Log, l => l.Contains("Crash notice turned off"));
                // Don't ask again writes OfferCrashReports = false into the plugin's config file
                // and opens no report window.
                Assert.Contains("OfferCrashReports = false", File.ReadAllText(Path.Combine(game.Host.GameRoot, "BepInEx", "config", Guid + ".cfg")));
                Assert.DoesNotContain(TestGame.All<Widget>(), w => w.Id == "valdaren-report");
            }
            finally { End(game); }
        }

        [Fact]
        public void Update_check_fetches_the_manifest_and_refuses_its_signature()
        {
            // Only this test leaves CheckForUpdates on.
            var game = Start(updates: true);
            try
            {
                // The check keeps its folder for the process; a state left there by another game would postpone it.
                string folder = (string)Menu.GetType("BrasaTor.Updates.UpdateChecker").GetField("Folder", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
                if (Directory.Exists(folder)) Directory.Delete(folder, true);
                // run 7 gives the check time to fetch both files. The server log must show exactly
                // the manifest and then its signature, each answered 200 and each with the
                // plugin's user agent.
                game.Do("run 7");
                Assert.Equal(new[] { "GET /updates/manifest.json 200 (BrasaTor/0.3.1)", "GET /updates/manifest.json.sig 200 (BrasaTor/0.3.1)" }, game.Host.Server.Log);
                // The served signature doesn't verify, so the check refuses the manifest and logs
                // the reason.
                Assert.Contains(game.Log, l => l.EndsWith("Update check: couldn't check (the signature doesn't match (not signed by Valdaren Mods, or changed on the way))."));
                // lastOk=0 means no check has succeeded, and the refused manifest is not saved in
                // the folder.
                Assert.Contains("lastOk=0", File.ReadAllText(Path.Combine(folder, "state.txt")));
                Assert.False(File.Exists(Path.Combine(folder, "manifest.json")));
                game.Do("scene flight", "key Escape", "run 0.1", "click valdaren-mod-menu-button", "run 0.1");
                // The mod menu's update line reports the failed check.
                Assert.Equal("Valdaren Mods: couldn't check for updates", TestGame.All<TextWidget>().Single(t => t.Id == "valdaren-update-text").Text);
                // A missing file is named.
                Directory.Delete(folder, true);
                // The state folder is wiped again first. ManifestUrl then points at a file the
                // server lacks, and the 404 is logged with that file's name.
                game.Do("config " + Guid + " Updates ManifestUrl " + game.Host.Server.BaseUrl + "updates/missing.json", "restart", "run 7");
                Assert.Contains(game.Log, l => l.EndsWith("Update check: couldn't check (HTTP 404 for missing.json)."));
            }
            finally { End(game); }
        }

        [Fact]
        public void Bug_button_shows_the_notice_first_with_both_answers()
        {
            var game = Start();
            try
            {
                // BugReportsOpened is a static count that carries over between games in this
                // process, so the test works with changes from its value at this point.
                int opened = PlaytestPanelScript.BugReportsOpened;
                // The game's bug button shows the plugin's notice before any report opens.
                game.Do("scene flight", "key Escape", "run 0.1", "click menu-bug-report");
                Assert.Contains(TestGame.All<Widget>(), w => w.Id == "valdaren-bug-notice");
                // Choosing the plugin's report opens its window and leaves the game's count
                // unchanged.
                game.Do("click bug-notice-valdaren", "run 0.1");
                Assert.Contains(TestGame.All<Widget>(), w => w.Id == "valdaren-report");
                Assert.Equal(opened, PlaytestPanelScript.BugReportsOpened);
                // After cancelling, the button still shows the notice; choosing the game's report
                // raises the count by one.
                game.Do("click report-cancel", "click menu-bug-report", "click bug-notice-game");
                Assert.Equal(opened + 1, PlaytestPanelScript.BugReportsOpened);
                // For the rest of the session the button goes straight to the game's report.
                game.Do("click menu-bug-report", "run 0.1");
                Assert.Equal(opened + 2, PlaytestPanelScript.BugReportsOpened);
                Assert.DoesNotContain(TestGame.All<Widget>(), w => w.Id == "valdaren-bug-notice");
            }
            finally { End(game); }
        }

        // ---- UpdateCore, with a key made here ----

        static readonly Ed25519PrivateKeyParameters Key = new Ed25519PrivateKeyParameters(new SecureRandom());
        /// <summary>
        /// A fixed UTC instant handed to Open as the current time, so the expiry rule gives the
        /// same answer on any day. The default expires falls after it, and the expiry test's date
        /// falls before it.
        /// </summary>
        static readonly DateTime Now = new DateTime(2026, 6, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// UpdateCore is reached by name from the plugin's assembly, and its static methods are
        /// invoked by reflection.
        /// </summary>
        static Type Core => Menu.GetType("BrasaTor.Updates.UpdateCore");

        /// <summary>
        /// A format-1 manifest string with the pack and one mod entry, or the mod JSON given in
        /// place of that entry. Each rule test changes one field with Replace and checks the
        /// refusal message.
        /// </summary>
        static string Manifest(string mod = null, string expires = "2026-12-31T00:00:00Z")
            => "{\"format\":1,\"released\":\"r\",\"signed\":\"2026-01-01T00:00:00Z\",\"expires\":\"" + expires + "\","
               + "\"pack\":{\"version\":\"7\",\"page\":\"https://calvanor.com/pack\"},\"mods\":[" + (mod ??
               "{\"id\":\"boom\",\"name\":\"Sound Barrier\",\"version\":\"2.0.3\",\"zip\":\"z\",\"sha256\":\"s\",\"page\":\"https://calvanor.com/boom\","
               + "\"minGame\":\"1.2.0\",\"guids\":[\"jalteria.sp2.soundbarrier\"]}") + "]}";

        // UpdateCore.Open on these bytes, signed by the test key (or a signature given); the reason when refused.
        static (object Manifest, string Error) Open(string json, string signature = null)
        {
            // The signature covers exactly these UTF-8 bytes, the same bytes Open receives, so any
            // change after signing makes verification fail.
            byte[] bytes = Encoding.UTF8.GetBytes(json);
            if (signature == null)
            {
                // Init(true, ...) puts the BouncyCastle Ed25519 signer in signing mode with the
                // test's private key. The whole byte array is fed in, and the 64-byte signature is
                // base64-encoded as Open expects.
                var signer = new Ed25519Signer();
                signer.Init(true, Key);
                signer.BlockUpdate(bytes, 0, bytes.Length);
                signature = Convert.ToBase64String(signer.GenerateSignature());
            }
            // Open takes the bytes, the base64 signature, the raw 32-byte public key of the test
            // key pair, the current time and an out parameter. The null in slot 4 is that out
            // parameter.
            var args = new object[] { bytes, signature, Key.GeneratePublicKey().GetEncoded(), Now, null };
            // Invoke writes Open's out value back into args, so the refusal reason is read from
            // args[4] after the call.
            return (Core.GetMethod("Open").Invoke(null, args), (string)args[4]);
        }

        [Fact]
        public void Manifest_rules_signature_expiry_versions_guids_and_pages()
        {
            var game = Start();
            try
            {
                // The untouched manifest, signed by the test key, opens with no error.
                Assert.Null(Open(Manifest()).Error);
                // A signature of Ed25519's 64-byte length that the test key never produced, so it
                // can't verify.
                string signed = Convert.ToBase64String(new byte[64]);
                Assert.Equal("the signature doesn't match (not signed by Valdaren Mods, or changed on the way)", Open(Manifest(), signed).Error);
                // An expiry earlier than Now is refused, and the message gives the expiry date.
                Assert.Equal("the manifest expired on 2026-05-01", Open(Manifest(expires: "2026-05-01T00:00:00Z")).Error);
                // A version needs three parts: 2.0 is refused, and the message carries the mod's
                // id.
                Assert.Equal("the manifest isn't valid: boom: bad version '2.0'", Open(Manifest().Replace("2.0.3", "2.0")).Error);
                // Swapping the mod's guid for a different one is refused as a bad guid.
                Assert.Equal("the manifest isn't valid: boom: bad guid", Open(Manifest().Replace("jalteria.sp2.soundbarrier", "other.soundbarrier")).Error);
                // A host that only begins with the allowed domain is refused, so the page check
                // compares the whole host rather than its start.
                Assert.Equal("the manifest isn't valid: page 'https://calvanor.com.evil/boom' isn't on calvanor.com",
                    Open(Manifest().Replace("https://calvanor.com/boom", "https://calvanor.com.evil/boom")).Error);
                // Only format 1 is accepted.
                Assert.Equal("the manifest isn't valid: unknown manifest format", Open(Manifest().Replace("\"format\":1", "\"format\":2")).Error);
                // TrimEnd removes just the outer object's closing brace, because the mods array's
                // ] comes before it. The parser's own wording follows the prefix, so only the
                // prefix is checked.
                Assert.StartsWith("the manifest isn't valid: ", Open(Manifest().TrimEnd('}')).Error);
            }
            finally { End(game); }
        }

        [Fact]
        public void Update_decision_takes_the_lowest_copy_notes_the_game_version_and_skips()
        {
            var game = Start();
            try
            {
                object manifest = Open(Manifest()).Manifest;
                // InstalledMod has public Guid and Version fields, set below by reflection.
                Type installed = Menu.GetType("BrasaTor.Updates.InstalledMod");
                // Builds a List<InstalledMod> with one entry per version, all with the sound
                // plugin's guid, so Compare sees several installed copies of one mod.
                IList Mods(params string[] versions)
                {
                    var list = (IList)Activator.CreateInstance(typeof(System.Collections.Generic.List<>).MakeGenericType(installed));
                    foreach (string v in versions)
                    {
                        object m = Activator.CreateInstance(installed);
                        installed.GetField("Guid").SetValue(m, "jalteria.sp2.soundbarrier");
                        installed.GetField("Version").SetValue(m, v);
                        list.Add(m);
                    }
                    return list;
                }
                // Compare takes the manifest, the installed list and the game version, and returns
                // the updates it would offer.
                IList Compare(IList mods, string gameVersion) => (IList)Core.GetMethod("Compare").Invoke(null, new[] { manifest, mods, gameVersion });
                string Label(object item) => (string)item.GetType().GetProperty("Label").GetValue(item);

                // The installed version equals the manifest's 2.0.3 and the game meets minGame
                // 1.2.0, so nothing is offered.
                Assert.Empty(Compare(Mods("2.0.3"), "1.2.0"));
                // With copies 2.0.10 and 2.0.2, the lowest copy is compared, so 2.0.3 is offered
                // even though another copy is newer. Game 1.0 is below minGame 1.2.0, so the label
                // names the required game version.
                IList found = Compare(Mods("2.0.10", "2.0.2"), "1.0");
                Assert.Equal("Sound Barrier 2.0.3 (needs SimplePlanes 2 1.2.0)", Label(found[0]));
                // The result records the installed version it was compared with: here 2.0.2.
                Assert.Equal("2.0.2", found[0].GetType().GetField("Installed").GetValue(found[0]));
                // A skipped version stays quiet; a newer one wouldn't.
                object state = Activator.CreateInstance(Menu.GetType("BrasaTor.Updates.UpdateState"));
                var skipped = (System.Collections.Generic.Dictionary<string, string>)state.GetType().GetField("Skipped").GetValue(state);
                skipped["boom"] = "2.0.3";
                // Skipping exactly the offered 2.0.3 hides the offer.
                Assert.Empty((IList)Core.GetMethod("NotSkipped").Invoke(null, new[] { found, state }));
                skipped["boom"] = "2.0.2";
                // A skip recorded for an older version leaves the newer offer in place.
                Assert.Single((IList)Core.GetMethod("NotSkipped").Invoke(null, new[] { found, state }));
            }
            finally { End(game); }
        }
    }
}
