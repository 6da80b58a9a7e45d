using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BrasaTor.Reports
{
    // Everything that turns local files into the report document and its readable copy. It cannot do
    // anything to the game, so it compiles and tests on its own.
    internal static class ReportBuilder
    {
        public const string Unsure = "unsure";           // what "Which mod" says when nobody knows
        public const int MinDescription = 10, MaxDescription = 4000, TailLines = 3000;

        // ---------------------------------------------------------------- sizing --

        // How much of the log goes in. The file is read line by line and only its last lines are kept,
        // so it never needs loading whole.
        private const int MaxLineChars = 2000;          // one log line can be any length; keep it sane
        private const int MaxTailChars = 1500000;       // the log end, before it has to drop lines
        private const int MaxErrorChars = 1000000;      // the distinct error blocks, before the rest are counted
        private const int MaxBlockLines = 80;           // one never-ending exception is capped here
        private const int MaxUniqueBlocks = 300;        // distinct error blocks kept
        private const int MaxCrashLines = 400;          // a crash stack, once it has started

        // the largest compressed report
        public const int MaxCompressedBytes = 1500000;

        // ---------------------------------------------------------------- the log --

        // [Error  :  Some.Mod] ... and the BepInEx header that names the BepInEx version
        private static readonly Regex EntryStart = new Regex(
            @"^\[(?<level>Fatal|Error|Warning|Message|Info|Debug)\s*:\s*(?<source>[^\]]*)\]",
            RegexOptions.Compiled);
        /// <summary>
        /// Matches a word ending in "Exception" followed by a colon, " at" or the line end, or a
        /// line that starts with whitespace and "at ". Multiline makes ^ and $ work per line inside
        /// a many-line entry.
        /// </summary>
        private static readonly Regex ExceptionText = new Regex(
            @"\b[\w.]*Exception\b(?::|\s+at\b|$)|^\s+at\s+\S+", RegexOptions.Multiline | RegexOptions.Compiled);
        private static readonly Regex Digits = new Regex(@"\d+", RegexOptions.Compiled);
        private static readonly Regex BepInExHeader = new Regex(
            @"^\[Message:\s*BepInEx\]\s*BepInEx\s+(?<v>\d+(?:\.\d+){1,3})", RegexOptions.Compiled);

        // ---------------------------------------------------------------- a crash --

        // Unity's crash handler writes the stack into Player.log between two markers. Only the Unity
        // log is searched for them; in BepInEx's LogOutput.log a stack line stays in the tail like any
        // other line.
        public const string CrashStart = "Crash!!!";
        // "========== END OF STACKTRACE =========", trailing dashes vary
        public const string CrashEnd = "========== END OF STACKTRACE";
        public const string CrashIntercepted = "A crash has been intercepted by the crash handler";
        public const string CrashHeader =
            "[Valdaren report] The game crashed. Unity's crash stack (unnamed native frames folded, modules by name only):";

        // A stack line: "0x00000000000ed080 (UnityPlayer) Browser_SetPendingURL + 0x000000".
        // The module is always in parentheses; "(function-name not available)" appears for most of
        // Unity's own code and says nothing.
        private static readonly Regex CrashFrame = new Regex(
            @"^0x[0-9A-Fa-f]+ \((?<module>[^)]*)\) (?<rest>.*)$", RegexOptions.Compiled);

        // The end of the stack has the module list: every DLL loaded when the game crashed.
        private static readonly Regex CrashModule = new Regex(
            @"^.*?:(?<name>[^:\\/()]+?) \([0-9A-Fa-f]{8,}\), size: \d+", RegexOptions.Compiled);

        // Reads the log files. The tail is the last lines, everything else is distilled down to the
        // distinct error blocks, so the local copy keeps the whole story of what went wrong even when
        // the game logged a mod's exception thousands of times. unityLog reads Unity's Player.log
        // instead of BepInEx's LogOutput.log: that behaves the same, but each line is plain text
        // rather than prefixed with level and source, because Unity has no way to say where a
        // message came from. An entry there goes on with its continuation lines until the next blank
        // line. Source is still looked for in the text, which is what "which mod" guessing rests on.
        private struct LogState
        {
            public StringBuilder entry;
            public string level;
            public Dictionary<string, LogBlock> byKey;
            public int entryLine;
            public List<LogBlock> blocks;
            public int errorChars;
            public int maxErrorChars;
            public int leftOut;
            public string source;
            public int entryLines;
            public LogExtract result;
            public bool entryCut;
            public bool entryUnity;
            public int foldCount;
            public List<string> crash;
            public string foldModule;
            public List<string> modules;
            public bool inCrash;
            public Queue<string> tail;
            public int tailLines;
        }

        public static LogExtract ReadLog(string path, int tailLines = TailLines, int maxErrorChars = MaxErrorChars,
            int maxTailChars = MaxTailChars, bool unityLog = false)
        {
            // LogState is a struct, and every helper takes it by ref. Passed by value, a helper
            // would update a copy and the change would be lost.
            LogState c = default(LogState);
            c.maxErrorChars = maxErrorChars;
            c.tailLines = tailLines;
            c.result = new LogExtract();
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                c.result.Errors = "";
                c.result.Tail = "(no log file found)";
                return c.result;
            }
            // One more than tailLines because a line is enqueued before the oldest is dequeued.
            c.tail = new Queue<string>(c.tailLines + 1);
            c.blocks = new List<LogBlock>();
            c.byKey = new Dictionary<string, LogBlock>();

            // Opened so the game can keep writing to it while it is being read.
            using (FileStream fs = new FileStream(path, FileMode.Open, FileAccess.Read,
                       FileShare.ReadWrite | FileShare.Delete))
            using (StreamReader reader = new StreamReader(fs, Encoding.UTF8, true))
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    c.result.TotalLines++;
                    // The cut comes first, so the tail, the crash stack and the block keys all see
                    // the shortened line. A 5,000-character line becomes 2,000 characters plus "
                    // [...]".
                    if (line.Length > MaxLineChars)
                    {
                        line = line.Substring(0, MaxLineChars) + " [...]";
                    }
                    // Inside a crash every line goes to CrashLine and skips the tail, the header
                    // check and the entries, so the stack shows up once, at the top of the errors.
                    if (c.inCrash)
                    {
                        CrashLine(line, ref c);
                        continue;
                    }
                    string t = line.Trim();
                    // The crash is taken from the Unity log only, and only the first one: once
                    // CrashBlock is set, a later "Crash!!!" line is an ordinary line. The marker
                    // line stays out of the tail; EndCrash leaves a pointer line there instead.
                    if (unityLog && c.result.CrashBlock == null && t == CrashStart)
                    {
                        CloseEntry(ref c);
                        c.inCrash = true;
                        c.result.CrashLine = c.result.TotalLines;
                        c.crash = new List<string> { CrashStart };
                        c.modules = new List<string>();
                        continue;
                    }
                    c.tail.Enqueue(line);
                    if (c.tail.Count > c.tailLines)
                    {
                        c.tail.Dequeue();
                    }
                    // Only the first 5 lines of LogOutput.log, or the first 200 of Player.log, are
                    // checked, and the first match wins.
                    if (c.result.BepInExVersion == null && c.result.TotalLines <= (unityLog ? 200 : 5))
                    {
                        Match header = BepInExHeader.Match(line);
                        if (header.Success)
                        {
                            c.result.BepInExVersion = header.Groups["v"].Value;
                        }
                    }

                    Match m = EntryStart.Match(line);
                    if (m.Success)
                    {
                        StartEntry(m.Groups["level"].Value, m.Groups["source"].Value.Trim(), line, false, ref c);
                    }
                    else if (unityLog)
                    {
                        // no prefix on anything: a blank line closes the entry, the lines after a Unity
                        // entry (or continuation lines) join it, and anything else starts a block of its own
                        if (line.Trim().Length == 0)
                        {
                            CloseEntry(ref c);
                        }
                        else if (c.entry != null && (c.entryUnity || IsContinuation(line)))
                        {
                            AddLine(line, ref c);
                        }
                        else
                        {
                            // Level is empty, so such a block becomes an error only if its text
                            // reads as an exception.
                            StartEntry("", "Unity", line, true, ref c);
                        }
                    }
                    else if (c.entry != null)
                    {
                        AddLine(line, ref c);
                    }
                    else
                    {
                        StartEntry("", "", line, false, ref c);
                    }
                }
                // a log that ends mid-crash (no ===== marker, e.g. taken before the game finished) still says what the crash was
                if (c.inCrash)
                {
                    // Passing null means no end marker is added to the stack.
                    EndCrash(null, ref c);
                }
                CloseEntry(ref c);
            }

            // the crash stack and the distinct error blocks become the errors
            StringBuilder errors = new StringBuilder();
            // The crash stack goes first so it survives when Pack halves the errors from the end.
            if (c.result.CrashBlock != null)
            {
                errors.Append(CrashHeader).Append('\n').Append(c.result.CrashBlock).Append('\n');
            }
            foreach (LogBlock b in c.blocks)
            {
                errors.Append(b.Text).Append('\n');
                if (b.Repeats > 0)
                {
                    errors.Append("[Valdaren report] The block above came ").Append(b.Repeats)
                        .Append(" more time").Append(b.Repeats == 1 ? "" : "s").Append(" (numbers may differ).\n");
                }
            }
            if (c.leftOut > 0)
            {
                errors.Append("[Valdaren report] ").Append(c.leftOut)
                    .Append(" more error block").Append(c.leftOut == 1 ? "" : "s")
                    .Append(" left out (too much to send).\n");
                c.result.Truncated = true;
            }
            c.result.Errors = errors.ToString();
            c.result.Blocks = c.blocks;
            c.result.ErrorBlocks = c.blocks.Count;

            List<string> tail = c.tail.ToList();
            // Each line counts its length plus one for the "\n" it is joined with. Dropping starts
            // with the oldest lines and may empty the tail entirely.
            int size = tail.Sum(l => l.Length + 1);
            int drop = 0;
            while (size > maxTailChars && drop < tail.Count)
            {
                size -= tail[drop].Length + 1;
                drop++;
            }
            if (drop > 0)
            {
                tail.RemoveRange(0, drop);
                c.result.Truncated = true;
            }
            c.result.Tail = string.Join("\n", tail);
            return c.result;
        }

        // One line of Unity's crash stack: the end marker closes it, the debugger's own noise and
        // blank lines are dropped, the module list is collected by name, and frames without a
        // function name are folded by module.
        private static void CrashLine(string line, ref LogState c)
        {
            string t = line.Trim();
            if (t.StartsWith(CrashEnd, StringComparison.Ordinal))
            {
                EndCrash(t, ref c);
                return;
            }
            if (t.Length == 0 || t.StartsWith("ERROR: SymGetSymFromAddr64", StringComparison.Ordinal)
                || t.StartsWith("SymInit:", StringComparison.Ordinal))
            {
                return;
            }
            Match module = CrashModule.Match(t);
            if (module.Success)
            {
                // The module list has its own cap of MaxCrashLines names; names past it are
                // dropped without a count.
                if (c.modules.Count < MaxCrashLines)
                {
                    c.modules.Add(module.Groups["name"].Value.Trim());
                }
                return;
            }
            Match frame = CrashFrame.Match(t);
            // Only frames whose rest is exactly "(function-name not available)" fold. A run in one
            // module is counted, and a change of module writes the run out. Five such UnityPlayer
            // frames become "    (UnityPlayer) 5 native frames without a name".
            if (frame.Success && frame.Groups["rest"].Value.Trim() == "(function-name not available)")
            {
                string name = frame.Groups["module"].Value;
                if (c.foldModule != name)
                {
                    FlushFold(ref c);
                }
                c.foldModule = name;
                c.foldCount++;
                return;
            }
            FlushFold(ref c);
            // Stack lines past MaxCrashLines are dropped without a count; FlushFold keeps to the
            // same cap.
            if (c.crash.Count < MaxCrashLines)
            {
                c.crash.Add(t);
            }
        }

        // A line that continues the entry before it: indented, "Stack trace:", "Rethrow as X:", a
        // "---" line, or anything that reads as an exception. Always run after EntryStart has missed.
        private static bool IsContinuation(string line)
        {
            // The line is never empty here, because the caller has already closed the entry on a
            // blank line. That keeps line[0] in range.
            return char.IsWhiteSpace(line[0]) || line.StartsWith("Stack trace:", StringComparison.Ordinal)
                || line.StartsWith("Rethrow as ", StringComparison.Ordinal)
                || line.StartsWith("---", StringComparison.Ordinal) || ExceptionText.IsMatch(line);
        }

        // Puts the block on the list of error blocks if it is one (an Error or Fatal, or anything that
        // reads as an exception) and closes it off. A block that differs from an earlier one only in
        // its numbers is folded into it and counted.
        private static void CloseEntry(ref LogState c)
        {
            if (c.entry == null)
            {
                return;
            }
            string text = c.entry.ToString();
            bool isErrorLevel = c.level == "Error" || c.level == "Fatal";
            // Error and Fatal entries always qualify, and any other level qualifies only if it
            // reads as an exception. Everything else is dropped here and appears only in the tail.
            if (isErrorLevel || ExceptionText.IsMatch(text))
            {
                // Every run of digits becomes "#", so "timeout after 250 ms" and "timeout after 31
                // ms" share the key "timeout after # ms" and count as one block. The lookup comes
                // before the limits, so repeats of a kept block are still counted once the limits
                // are reached.
                string key = Digits.Replace(text, "#");
                LogBlock existing;
                if (c.byKey.TryGetValue(key, out existing))
                {
                    existing.Repeats++;
                    // LastLine follows the latest repeat, so GuessCrashMod treats a block as
                    // recent if it came again near the crash.
                    existing.LastLine = c.entryLine;
                }
                else if (c.blocks.Count >= MaxUniqueBlocks || c.errorChars + text.Length > c.maxErrorChars)
                {
                    c.leftOut++;
                }
                else
                {
                    LogBlock b = new LogBlock { Level = c.level, Source = c.source, Text = text, Line = c.entryLine, LastLine = c.entryLine };
                    c.byKey[key] = b;
                    c.blocks.Add(b);
                    c.errorChars += text.Length + 1;
                }
            }
            c.entry = null;
        }

        // Starts a new entry and closes the one in the making.
        private static void StartEntry(string newLevel, string newSource, string line, bool unity, ref LogState c)
        {
            CloseEntry(ref c);
            c.level = newLevel;
            c.source = newSource;
            c.entry = new StringBuilder(line);
            c.entryLines = 1;
            c.entryLine = c.result.TotalLines;
            c.entryCut = false;
            c.entryUnity = unity;
        }

        // Adds a continuation line to the entry in the making, or leaves a marker once it is long enough.
        private static void AddLine(string line, ref LogState c)
        {
            if (c.entryLines < MaxBlockLines)
            {
                c.entry.Append('\n').Append(line);
                c.entryLines++;
            }
            else if (!c.entryCut)
            {
                c.entry.Append("\n[...]");
                c.entryCut = true;
            }
        }

        // Writes the run of unnamed native frames as one line, if there was a run.
        private static void FlushFold(ref LogState c)
        {
            if (c.foldCount > 0 && c.crash.Count < MaxCrashLines)
            {
                c.crash.Add("    (" + c.foldModule + ") " + c.foldCount + " native frame"
                           + (c.foldCount == 1 ? "" : "s") + " without a name");
            }
            c.foldModule = null;
            c.foldCount = 0;
        }

        // Closes off the crash stack. It goes at the top of the errors, and a line in the tail marks
        // where it was in the log.
        private static void EndCrash(string endLine, ref LogState c)
        {
            FlushFold(ref c);
            if (c.modules.Count > 0)
            {
                c.crash.Add("[Valdaren report] Loaded modules (" + c.modules.Count + "): "
                           + string.Join(", ", c.modules));
            }
            if (endLine != null)
            {
                c.crash.Add(endLine);
            }
            c.result.CrashBlock = string.Join("\n", c.crash);
            c.inCrash = false;
            // The pointer line counts toward tailLines like any other, so the tail still holds at
            // most tailLines lines.
            c.tail.Enqueue("[Valdaren report] Unity's crash stack was here (" + c.crash.Count
                          + " lines); it's at the top of the errors.");
            if (c.tail.Count > c.tailLines)
            {
                c.tail.Dequeue();
            }
        }

        // ---------------------------------------------------------------- mod guesser --

        // Reads the error blocks from the last one back, looking for the mod that threw: first by the
        // block's source, then by the mod key that appears earliest in its text.
        public static string GuessMod(IList<LogBlock> blocks, IList<PluginEntry> mods)
        {
            if (blocks == null || mods == null)
            {
                return null;
            }
            // The last block is tried first, so the latest error decides. Within a block, a
            // case-insensitive match of its source to a mod name beats any key found in the text.
            for (int i = blocks.Count - 1; i >= 0; i--)
            {
                LogBlock block = blocks[i];
                PluginEntry named = mods.FirstOrDefault(m =>
                    string.Equals(m.Name, block.Source, StringComparison.OrdinalIgnoreCase));
                if (named != null)
                {
                    return named.Folder;
                }
                PluginEntry byKey = null;
                int best = int.MaxValue;
                foreach (PluginEntry mod in mods)
                {
                    foreach (string key in mod.MatchKeys)
                    {
                        if (string.IsNullOrEmpty(key))
                        {
                            continue;
                        }
                        // A key counts only when a "." follows it, as in a namespace or type: key
                        // "Foo" hits "Foo.Bar.Run" but not "FooBar". The earliest position across
                        // all mods wins, and on a tie the first mod listed keeps it.
                        int at = block.Text.IndexOf(key + ".", StringComparison.Ordinal);
                        if (at >= 0 && at < best)
                        {
                            byKey = mod;
                            best = at;
                        }
                    }
                }
                if (byKey != null)
                {
                    return byKey.Folder;
                }
            }
            return null;
        }

        // The crash's stack is looked at first; otherwise the error blocks from shortly before the
        // crash (or the end of the log).
        public static string GuessCrashMod(LogExtract log, IList<PluginEntry> mods)
        {
            if (log == null)
            {
                return null;
            }
            if (log.CrashBlock != null)
            {
                // Source is empty here, so in practice the stack is matched by the keys in its
                // text.
                string s = GuessMod(new List<LogBlock> { new LogBlock { Source = "", Text = log.CrashBlock } }, mods);
                if (s != null)
                {
                    return s;
                }
            }
            // The window is the 300 lines before the crash line, or before the end of the log,
            // with no upper bound. Sorting by LastLine ascending makes GuessMod try the block
            // nearest the end first.
            int from = log.CrashLine > 0 ? log.CrashLine - 300 : log.TotalLines - 300;
            return GuessMod(log.Blocks.Where(b => b.LastLine >= from).OrderBy(b => b.LastLine).ToList(), mods);
        }

        // ---------------------------------------------------------------- scrubbing & document --

        // Teaches the scrubber the user folders and player names in the log and the settings, then
        // scrubs the log, the settings, the system, the location and the other plugins, so no login
        // name or player name is in the report.
        public static void ScrubData(ReportData data, Scrubber scrubber)
        {
            // Names are learned from every source before anything is scrubbed, so a name seen only
            // in the tail is also removed from the errors. Setting values teach user folders only,
            // not player names.
            scrubber.LearnUserFolders(data.Errors);
            scrubber.LearnUserFolders(data.Tail);
            scrubber.LearnPlayers(data.Errors);
            scrubber.LearnPlayers(data.Tail);
            foreach (string contents in data.Settings.Values)
            {
                scrubber.LearnUserFolders(contents);
            }
            data.Errors = scrubber.Scrub(data.Errors);
            data.Tail = scrubber.Scrub(data.Tail);
            // A copy of the keys, so reassigning values does not disturb the enumeration.
            foreach (string name in data.Settings.Keys.ToList())
            {
                data.Settings[name] = scrubber.Scrub(data.Settings[name]);
            }
            if (data.Os != null)
            {
                data.Os = scrubber.Scrub(data.Os);
            }
            if (data.Location != null)
            {
                data.Location = scrubber.Scrub(data.Location);
            }
            foreach (PluginEntry other in data.OtherPlugins)
            {
                other.Name = scrubber.Scrub(other.Name);
                other.Guid = scrubber.Scrub(other.Guid);
            }
        }

        // The description box, 4,000 characters, scrubbed, trimmed.
        public static string CleanDescription(string text, Scrubber scrubber)
        {
            // Null counts as empty. The text is cut before scrubbing and again after, because a
            // replacement may be longer than the name it replaces.
            text = (text ?? "").Trim();
            if (text.Length > MaxDescription)
            {
                text = text.Substring(0, MaxDescription);
            }
            if (scrubber != null)
            {
                text = scrubber.Scrub(text).Trim();
            }
            return text.Length <= MaxDescription ? text : text.Substring(0, MaxDescription);
        }

        public static bool DescriptionValid(string text)
        {
            // The length is counted after trimming; null or blank text is never valid.
            int n = (text ?? "").Trim().Length;
            return n >= MinDescription && n <= MaxDescription;
        }

        // Builds the report document.
        public static string ToJson(ReportData d, ReportForm form)
        {
            JsonWriter j = new JsonWriter();
            j.Begin('{');
            // Format 1, the same number ToText prints. Optional fields below are left out when
            // null rather than written as null.
            j.Prop("v").Num(ReportData.ProtocolVersion);
            j.Prop("source").Str("game");
            j.Prop("client").Str(d.Client ?? "BrasaTor");
            j.Prop("description").Str(form.Description);
            j.Prop("mod").Str(string.IsNullOrEmpty(form.Mod) ? Unsure : form.Mod);
            j.Prop("mods"); Plugins(j, d.Mods);
            j.Prop("otherPlugins"); Plugins(j, d.OtherPlugins);

            j.Prop("game").Begin('{');
            if (d.GameVersion != null)    j.Prop("version").Str(d.GameVersion);
            if (d.BepInExVersion != null) j.Prop("bepinex").Str(d.BepInExVersion);
            if (d.UnityVersion != null)   j.Prop("unity").Str(d.UnityVersion);
            if (d.Os != null)             j.Prop("os").Str(d.Os);
            if (d.Proton.HasValue)        j.Prop("proton").Bool(d.Proton);
            if (d.Wine != null)           j.Prop("wine").Str(d.Wine);
            j.End('}');

            j.Prop("context").Begin('{');
            if (d.Multiplayer.HasValue) j.Prop("multiplayer").Bool(d.Multiplayer);
            if (d.Host.HasValue)        j.Prop("host").Bool(d.Host);
            if (d.Humans.HasValue)      j.Prop("humans").Num(d.Humans);
            if (d.Scene != null)        j.Prop("scene").Str(d.Scene);
            if (d.Location != null)     j.Prop("location").Str(d.Location);
            if (d.CraftParts.HasValue)  j.Prop("craftParts").Num(d.CraftParts);
            if (d.Crash)                j.Prop("crash").Bool(true);
            if (d.Crash && d.CrashTime != null) j.Prop("crashTime").Str(d.CrashTime);
            j.End('}');

            j.Prop("settings").Begin('{');
            foreach (KeyValuePair<string, string> kv in d.Settings)
            {
                j.Prop(kv.Key).Str(kv.Value);
            }
            j.End('}');

            j.Prop("log").Begin('{');
            j.Prop("errors").Str(d.Errors);
            j.Prop("tail").Str(d.Tail);
            j.Prop("totalLines").Num(d.TotalLines);
            j.Prop("truncated").Bool(d.Truncated);
            j.End('}');

            j.End('}');
            return j.ToString();
        }

        private static void Plugins(JsonWriter j, IEnumerable<PluginEntry> plugins)
        {
            j.Begin('[');
            foreach (PluginEntry p in plugins)
            {
                j.Item().Begin('{');
                j.Prop("guid").Str(p.Guid ?? "");
                j.Prop("name").Str(p.Name ?? "");
                j.Prop("version").Str(p.Version ?? "");
                j.End('}');
            }
            j.End(']');
        }

        // What leaves the game as gzip
        public static byte[] Gzip(string json)
        {
            // No byte order mark in front of the JSON.
            byte[] raw = new UTF8Encoding(false).GetBytes(json);
            using (MemoryStream output = new MemoryStream())
            {
                // leaveOpen keeps output usable after the gzip stream is disposed. ToArray runs
                // after that disposal, so the gzip trailer is included.
                using (GZipStream gz = new GZipStream(output, CompressionLevel.Optimal, true))
                {
                    gz.Write(raw, 0, raw.Length);
                }
                return output.ToArray();
            }
        }

        // The compressed document, shortened until it fits maxBytes (the log end first, then the
        // errors, then the settings); after twelve rounds it is taken as it is.
        public static byte[] Pack(ReportData d, ReportForm form, int maxBytes = MaxCompressedBytes)
        {
            for (int round = 0; ; round++)
            {
                byte[] packed = Gzip(ToJson(d, form));
                if (packed.Length <= maxBytes || round >= 12)
                {
                    return packed;
                }
                d.Truncated = true;
                if (d.Tail.Length > MaxLineChars)
                {
                    // The newest half of the tail is kept; a tail of 2,000 characters or fewer is
                    // left alone.
                    d.Tail = KeepEnd(d.Tail, d.Tail.Length / 2);
                }
                else if (d.Errors.Length > MaxLineChars)
                {
                    // The front half of the errors is kept, which holds the crash stack and the
                    // earliest blocks.
                    d.Errors = d.Errors.Substring(0, d.Errors.Length / 2)
                        + "\n[Valdaren report] The rest of the errors were left out (too much to send).\n";
                }
                else
                {
                    d.Settings.Clear();
                }
            }
        }

        // The end of the text, starting at a line break, so nothing starts mid-line.
        private static string KeepEnd(string text, int chars)
        {
            // With a 10-character text and chars 5, the cut starts at the first line break at or
            // after index 5. If there is none, the cut falls mid-line at index 5.
            int start = text.Length - chars;
            int nl = text.IndexOf('\n', start);
            return nl >= 0 ? text.Substring(nl + 1) : text.Substring(start);
        }

        // The text copy, the same information as the document, one readable page.
        public static string ToText(ReportData d, ReportForm form)
        {
            StringBuilder s = new StringBuilder();
            s.Append("Valdaren Mods problem report (").Append(d.Client).Append(", report format ").Append(ReportData.ProtocolVersion).Append(")\n\n");
            s.Append("What happened:\n").Append(form.Description).Append("\n\n");
            s.Append("Which mod: ").Append(string.IsNullOrEmpty(form.Mod) ? Unsure : form.Mod).Append("\n\n");

            s.Append("Game: SimplePlanes 2 ").Append(d.GameVersion ?? "?")
             .Append(", BepInEx ").Append(d.BepInExVersion ?? "?")
             .Append(", Unity ").Append(d.UnityVersion ?? "?").Append('\n');
            s.Append("System: ").Append(d.Os ?? "?");
            if (d.Proton == true)
            {
                s.Append(", Proton/Wine").Append(d.Wine != null ? " " + d.Wine : "");
            }
            s.Append('\n');
            if (d.Crash)
            {
                s.Append("Crash: the game crashed")
                 .Append(d.CrashTime != null ? " at " + d.CrashTime.Replace('T', ' ').TrimEnd('Z') + " UTC" : "")
                 .Append(". The log below is from the session that crashed.\n\n");
            }
            else
            {
                s.Append("Session: ")
                 .Append(d.Multiplayer == null ? "?" : (d.Multiplayer == true ? "multiplayer" : "single player"))
                 .Append(d.Host == null ? "" : (d.Host == true ? ", host" : ", joined"))
                 .Append(d.Humans == null ? "" : (", " + d.Humans + " " + (d.Humans == 1 ? "person" : "people")))
                 .Append(d.Scene == null ? "" : ", scene " + d.Scene)
                 .Append(d.Location == null ? "" : ", near " + d.Location)
                 .Append(d.CraftParts == null ? "" : ", craft with " + d.CraftParts + " parts")
                 .Append("\n\n");
            }

            s.Append("Valdaren mods (").Append(d.Mods.Count).Append("):\n");
            foreach (PluginEntry m in d.Mods)
            {
                s.Append("  ").Append(m.Name).Append(' ').Append(m.Version).Append("  (").Append(m.Guid).Append(")\n");
            }
            s.Append("Other BepInEx plugins (").Append(d.OtherPlugins.Count).Append("):\n");
            foreach (PluginEntry m in d.OtherPlugins)
            {
                s.Append("  ").Append(m.Name).Append(' ').Append(m.Version).Append("  (").Append(m.Guid).Append(")\n");
            }
            if (d.OtherPlugins.Count == 0)
            {
                s.Append("  none\n");
            }
            s.Append('\n');

            foreach (KeyValuePair<string, string> kv in d.Settings)
            {
                s.Append("===== Settings: ").Append(kv.Key).Append(" =====\n")
                 .Append(kv.Value.TrimEnd()).Append("\n\n");
            }
            s.Append(d.Crash ? "===== Errors in the crashed session's log (" : "===== Errors in this session's log (")
             .Append(d.ErrorBlocks).Append(d.Crash && d.Errors.StartsWith(CrashHeader, StringComparison.Ordinal) ? ", plus the crash" : "").Append(") =====\n");
            s.Append(string.IsNullOrEmpty(d.Errors) ? "none\n" : d.Errors.TrimEnd() + "\n");
            s.Append('\n');

            // The tail's line count is its newlines plus one; an empty tail counts as zero.
            int shown = string.IsNullOrEmpty(d.Tail) ? 0 : d.Tail.Count(c => c == '\n') + 1;
            s.Append("===== Log: last ").Append(shown).Append(" of ").Append(d.TotalLines)
             .Append(" lines").Append(d.Truncated ? " (shortened to fit)" : "").Append(" =====\n");
            s.Append(d.Tail).Append('\n');
            return s.ToString();
        }

        // The text copy split into pages of at most maxChars characters and maxLines lines; a line
        // longer than a page is cut into pages of its own.
        public static List<string> Pages(string text, int maxChars = 6000, int maxLines = 120)
        {
            List<string> pages = new List<string>();
            StringBuilder cur = new StringBuilder();
            int lines = 0;
            foreach (string part in (text ?? "").Split('\n'))
            {
                string rest = part;
                // A line longer than maxChars is cut into full pages of its own. For a
                // 13,000-character line with maxChars 6,000, two pages are written and the last
                // 1,000 characters join the running page.
                while (rest.Length > maxChars)  // a single enormous line (a huge stack trace)
                {
                    if (cur.Length > 0)
                    {
                        pages.Add(cur.ToString());
                        cur.Clear();
                        lines = 0;
                    }
                    pages.Add(rest.Substring(0, maxChars));
                    rest = rest.Substring(maxChars);
                }
                // A page is closed when the line and its newline would pass maxChars, or when it
                // already holds maxLines lines.
                if (cur.Length + rest.Length + 1 > maxChars || lines >= maxLines)
                {
                    pages.Add(cur.ToString());
                    cur.Clear();
                    lines = 0;
                }
                cur.Append(rest).Append('\n');
                lines++;
            }
            if (cur.Length > 0)
            {
                pages.Add(cur.ToString());
            }
            return pages;
        }

        // ---------------------------------------------------------------- receipt --

        public enum Outcome { Sent, RateLimited, Rejected, Retry }

        // 200 with an id → sent, 429 → rate limited, other 4xx → rejected with the reason,
        // anything else → try again
        public static (Outcome, string) Interpret(long status, string body)
        {
            string id = JsonString(body, "id");
            string e  = JsonString(body, "error");
            // A 200 without an id falls through and is retried. Status 0, meaning no answer, is
            // retried with no reason.
            if (status == 200 && !string.IsNullOrEmpty(id))
            {
                return (Outcome.Sent, id);
            }
            if (status == 429)
            {
                return (Outcome.RateLimited, e);
            }
            if (status == 400 || status == 413)
            {
                return (Outcome.Rejected, string.IsNullOrEmpty(e) ? (status == 413 ? "too big" : "the report was rejected") : e);
            }
            return (status >= 400 && status < 500)
                       ? (Outcome.Rejected, string.IsNullOrEmpty(e) ? ("the server answered " + status) : e)
                       : (Outcome.Retry, status != 0 ? "the server answered " + status : null);
        }

        // Reads one string value out of a small JSON object.
        private static string JsonString(string json, string key)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            // This finds the first "key": "…" pair anywhere in the body, skipping escaped quotes.
            // A number or null under the key gives null.
            Match m = Regex.Match(json, "\"" + Regex.Escape(key) + "\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            return m.Success ? Regex.Unescape(m.Groups[1].Value) : null;
        }
    }
}
