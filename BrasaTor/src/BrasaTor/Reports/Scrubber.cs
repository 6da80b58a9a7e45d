using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace BrasaTor.Reports
{
    // Strips personal data from report text: Steam ids, e-mails, home folders, name fields,
    // known names and IP addresses. Placeholders already in the text are left alone, so
    // scrubbing twice changes nothing.

    internal sealed class Scrubber
    {
        // Too short to match reliably without taking ordinary words ("me", "sas") with them.
        private const int MinNameLength = 3;

        /// <summary>
        /// Names in this set are never registered; replacing them would rewrite ordinary words.
        /// </summary>
        private static readonly HashSet<string> GenericNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "user", "users", "admin", "administrator", "owner", "public", "default",
            "guest", "steamuser", "root", "player", "pc", "me", "home", "desktop",
            "shared", "all users", "localhost", "wine", "proton", "deck", "steam", "unknown"
        };

        // A folder name followed by a separator may hold spaces; a name ending the path stops at
        // whitespace or punctuation.
        private static readonly Regex UserFolder = new Regex(
            @"(?<prefix>(?:\b[A-Za-z]:[\\/]+(?:Users|home|Documents and Settings)[\\/]+)" +
            @"|(?:(?<![\w.])[\\/]+(?:home|Users)[\\/]+))" +
            @"(?<name>[^\\/\r\n""'<>|:*?]{1,64}?(?=[\\/])|[^\\/\s""'<>|:*?,;)\]]{1,64})",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // Wine's fixed account name; any other home folder is the player's own name.
        private static readonly HashSet<string> KeptFolderNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "steamuser" };

        // A quoted name field: UserName: 'name'.
        private static readonly Regex UserNameField = new Regex(@"(?<=\bUserName: ')[^'\r\n]{1,64}(?=')", RegexOptions.Compiled);

        // Game log lines such as "Local Player 'name' (ID: 0)"; the name is learned for the whole
        // text, not just its own line.
        private static readonly Regex PlayerLine = new Regex(
            @"\b(?<who>Local|Remote) Player '(?<name>[^'\r\n]{1,64})' \(ID: \d+\)",
            RegexOptions.Compiled);

        /// <summary>
        /// 17 digits starting 7656119, not part of a longer digit run.
        /// </summary>
        private static readonly Regex SteamId = new Regex(@"(?<!\d)7656119\d{10}(?!\d)", RegexOptions.Compiled);
        private static readonly Regex Email = new Regex(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9\-]+(?:\.[A-Za-z0-9\-]+)*\.[A-Za-z]{2,}", RegexOptions.Compiled);

        // Dotted quads; IsAddress decides which of them are addresses.
        private static readonly Regex Ipv4 = new Regex(
            @"(?<![\w.])(\d{1,3})\.(\d{1,3})\.(\d{1,3})\.(\d{1,3})(?![\w]|\.\d)",
            RegexOptions.Compiled);

        // A label with optional separator before a 4-part number keeps its dotted version.
        private static readonly Regex VersionContext = new Regex(
            @"(?:\b(?:ver|version|versions|bepinex|unity|build|runtime|mono|harmony|game|clr|framework|assembly|sdk|driver)\s*[:=]?\s*|(?<![A-Za-z])[vV])$",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        // BepInEx's own log lines, whose dotted numbers are versions.
        private static readonly Regex BepInExLine = new Regex(@"^\[\w+\s*:\s*BepInEx\]", RegexOptions.Compiled);

        // Full eight-group addresses and ones shortened with "::".
        private static readonly Regex Ipv6 = new Regex(
            @"(?<![\w:.])(?:(?:[0-9A-Fa-f]{1,4}:){7}[0-9A-Fa-f]{1,4}|(?:[0-9A-Fa-f]{1,4}:){1,6}:(?:[0-9A-Fa-f]{1,4}:){0,5}[0-9A-Fa-f]{1,4})(?:%\w+)?(?![\w:])",
            RegexOptions.Compiled);

        /// <summary>
        /// Insertion order; a name keeps the first placeholder it was added with.
        /// </summary>
        private readonly List<(string, string)> _names = new List<(string, string)>();
        private Regex _namePattern;
        private Dictionary<string, string> _placeholderByName;

        // Each known name with the placeholder it's replaced by.
        public Scrubber(IEnumerable<string> userNames, IEnumerable<string> myNames, IEnumerable<string> otherPlayers, string machineName)
        {
            // Order matters: a name found in several sources keeps the placeholder of the first,
            // so <user> beats <me>, which beats <player>.
            foreach (string name in userNames ?? Enumerable.Empty<string>()) AddName(name, "<user>");
            foreach (string name in myNames ?? Enumerable.Empty<string>()) AddName(name, "<me>");
            foreach (string name in otherPlayers ?? Enumerable.Empty<string>()) AddName(name, "<player>");
            AddName(machineName, "<pc>");
        }

        public IEnumerable<(string, string)> Names { get { return _names; } }

        private void AddName(string name, string placeholder)
        {
            name = name?.Trim();
            if (string.IsNullOrEmpty(name) || name.Length < MinNameLength || GenericNames.Contains(name)) return;
            if (_names.Any(n => string.Equals(n.Item1, name, StringComparison.OrdinalIgnoreCase))) return;
            _names.Add((name, placeholder));
            // A new name discards the cached pattern, so the next scrub rebuilds it.
            _namePattern = null;
        }

        // Learns the names in home-folder paths and UserName fields.
        public void LearnUserFolders(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            foreach (Match m in UserFolder.Matches(text))
                AddName(m.Groups["name"].Value, "<user>");
            foreach (Match m in UserNameField.Matches(text))
                AddName(m.Value, "<user>");
        }

        public void LearnPlayers(string text)
        {
            if (string.IsNullOrEmpty(text)) return;
            foreach (Match m in PlayerLine.Matches(text))
                AddName(m.Groups["name"].Value, m.Groups["who"].Value == "Local" ? "<me>" : "<player>");
        }

        // Identifying tokens first, then home folders and name fields, then each known name as a
        // whole word, then IP addresses.
        public string Scrub(string text)
        {
            // Null gives an empty string.
            if (string.IsNullOrEmpty(text)) return text ?? "";
            text = SteamId.Replace(text, "<steamid>");
            text = Email.Replace(text, "<email>");
            // A home folder's name is the player's own unless it's a fixed account or an earlier
            // pass's placeholder.
            text = UserFolder.Replace(text, m =>
            {
                string name = m.Groups["name"].Value;
                return name.StartsWith("<", StringComparison.Ordinal) || KeptFolderNames.Contains(name) ? m.Value : m.Groups["prefix"].Value + "<user>";
            });
            text = UserNameField.Replace(text, m =>
                KeptFolderNames.Contains(m.Value) || m.Value.StartsWith("<", StringComparison.Ordinal) ? m.Value : "<user>");
            text = ReplaceNames(text);
            // Full eight-group forms are always replaced. A "::" form is replaced only with three
            // or more colons or a hex letter: "12::34" stays, "fe80::1" goes.
            text = Ipv6.Replace(text, m => !m.Value.Contains("::") || m.Value.Count(c => c == ':') >= 3 || m.Value.Any(char.IsLetter) ? "<ip>" : m.Value);
            // The lambda sees the text as it was before this Replace, so match indexes line up
            // with it.
            text = Ipv4.Replace(text, m => IsAddress(text, m) ? "<ip>" : m.Value);
            return text;
        }

        private string ReplaceNames(string text)
        {
            if (_names.Count == 0) return text;
            if (_namePattern == null)
            {
                // Longest first, so a name containing a shorter one is replaced whole.
                IEnumerable<string> alternation = _names.OrderByDescending(n => n.Item1.Length).Select(n => Regex.Escape(n.Item1));
                _namePattern = new Regex(
                    @"(?<![\p{L}\p{N}_])(?:" + string.Join("|", alternation) + @")(?![\p{L}\p{N}_])(?!\.sp2\.)",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
                _placeholderByName = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                foreach ((string, string) name in _names) _placeholderByName[name.Item1] = name.Item2;
            }
            // The matched text may differ in case; the case-insensitive lookup still finds its
            // placeholder.
            return _namePattern.Replace(text, m => _placeholderByName.TryGetValue(m.Value, out string placeholder) ? placeholder : "<user>");
        }

        private static bool IsAddress(string text, Match m)
        {
            for (int i = 1; i <= 4; i++)
            {
                if (!int.TryParse(m.Groups[i].Value, NumberStyles.None, CultureInfo.InvariantCulture, out int octet) || octet > 255) return false;
            }
            // 0.x is never a host's address, so it stays.
            if (m.Groups[1].Value == "0") return false;

            int start = Math.Max(0, m.Index - 24);
            if (VersionContext.IsMatch(text.Substring(start, m.Index - start))) return false;

            // A BepInEx log line's dotted numbers are versions.
            int lineStart = m.Index == 0 ? 0 : text.LastIndexOf('\n', m.Index - 1) + 1;
            string line = text.Substring(lineStart, m.Index - lineStart);
            if (BepInExLine.IsMatch(line)) return false;
            // A number closing a bracket opened earlier on its line, like [1.3.9.3], is a version.
            int end = m.Index + m.Length;
            if (line.LastIndexOf('[') > line.LastIndexOf(']') && end < text.Length && text[end] == ']') return false;
            return true;
        }
    }
}
