// The update check's description, arithmetic and proof.
//
// One small signed file on calvanor.com lists the newest version of
// each Valdaren mod; the plugin reads your installed versions from BepInEx
// and reports what's newer. Nothing is downloaded or installed.
//
// The manifest is shown only once it passes these checks:
//   * Signed. Ed25519 over the file's raw bytes, checked against a key
//     built into the DLL (.sig fetched alongside it). No valid
//     signature, no manifest.
//   * Expiry. Every manifest carries its signing time and an expiry;
//     an expired one is refused.
//   * The URLs inside the manifest are clickable links; only
//     https://calvanor.com/ pages ever get through.
//
// Kept apart from the plumbing (downloader, notice, saved state) so it
// needs no running SimplePlanes.
namespace BrasaTor.Updates
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Text;
    using System.Text.RegularExpressions;

    // One entry of the manifest's "mods" list
    internal sealed class ManifestMod
    {
        public string Id;            // stable public slug, not a plugin guid
        public string Name;          // what the notice calls it
        public string Version;       // newest release, e.g. "2.0.3"
        public string Zip;           // where its zip lives
        public string Sha256;        // for the zip that Zip names
        public string Page;          // https:// page on calvanor.com
        public string MinGame;       // e.g. "1.0.3"
        public string WhatsNew;      // one line for the notice, or null
        public List<string> Guids = new List<string>();   // the guids it's known as
    }

    internal sealed class Manifest
    {
        public string PackVersion;   // shown in the log
        public string PackPage;      // opened when several mods have updates
        public string Released;      // read, but no decision rests on it
        public DateTime SignedUtc;
        public DateTime ExpiresUtc;
        public List<ManifestMod> Mods = new List<ManifestMod>();
    }

    // A mod as it's installed, facts from BepInEx and its assembly.
    internal sealed class InstalledMod
    {
        public string Guid;
        public string Name;
        public string Version;       // assembly version if it has one, else the plugin's own
    }

    // One thing the notice has to say
    internal sealed class UpdateItem
    {
        public ManifestMod Mod;
        public string Installed;     // the lowest installed version
        public bool NeedsNewerGame;  // the release needs a newer SimplePlanes than the one running

        // What the notice and the log call it.
        public string Label => Mod.Name + " " + Mod.Version + (NeedsNewerGame ? " (needs SimplePlanes 2 " + Mod.MinGame + ")" : "");
    }

    internal static class UpdateCore
    {
        /// <summary>
        /// JSON numbers arrive as double; only exactly 1 is accepted.
        /// </summary>
        public const int Format = 1;                 // the only manifest format this DLL understands
        public const string ValdarenGuidPrefix = "jalteria.sp2.";

        /// <summary>
        /// Exactly three numeric parts: "2.0.3" passes, while "2.0" or "2.0.3-beta" rejects the
        /// whole manifest.
        /// </summary>
        private static readonly Regex ModVersion = new Regex(@"^\d+\.\d+\.\d+$");
        /// <summary>
        /// Matches the characters to strip.
        /// </summary>
        private static readonly Regex SafeToken = new Regex(@"[^A-Za-z0-9._-]");    // the only characters allowed into names we use as tokens

        // --- reading a manifest ---

        // Full judgement of a fetched file: size, signature, format and
        // expiry. Null, with the reason in error, if any of them fails.
        public static Manifest Open(byte[] manifestBytes, string signatureText, byte[] publicKey,
                                    DateTime nowUtc, out string error)
        {
            error = null;
            // 512 * 1024 = 524288 bytes. Size is checked before any crypto or parsing.
            if (manifestBytes == null || manifestBytes.Length == 0 || manifestBytes.Length > 512 * 1024)
            {
                error = "the manifest is empty or too big";
                return null;
            }

            byte[] signature;
            // Surrounding whitespace, such as a trailing newline in the .sig file, is trimmed
            // before decoding.
            try { signature = Convert.FromBase64String((signatureText ?? "").Trim()); }
            catch (FormatException) { error = "the signature file isn't valid"; return null; }

            // Verified over the raw bytes as downloaded, before any decoding, so changing any
            // byte, whitespace included, breaks it.
            if (!Ed25519.Verify(publicKey, manifestBytes, signature))
            {
                error = "the signature doesn't match (not signed by Valdaren Mods, or changed on the way)";
                return null;
            }

            // Verified: now it's read.
            try
            {
                // Strict UTF-8 throws on invalid bytes; that exception is an ArgumentException and
                // is caught below.
                Manifest manifest = Read(MiniJson.Parse(new UTF8Encoding(false, true).GetString(manifestBytes)));
                // An expiry equal to now already counts as expired.
                if (manifest.ExpiresUtc <= nowUtc)
                {
                    error = $"the manifest expired on {manifest.ExpiresUtc:yyyy-MM-dd}";
                    return null;
                }
                return manifest;
            }
            catch (Exception e) when (e is FormatException || e is InvalidCastException || e is ArgumentException)
            {
                error = "the manifest isn't valid: " + e.Message;
                return null;
            }
        }

        private static Manifest Read(object json)
        {
            Dictionary<string, object> root = Obj(json, "manifest");
            // "format" must be present; a missing or different value rejects the manifest before
            // anything else is read.
            if (!(root.TryGetValue("format", out object format) && format is double f && f == Format))
                throw new FormatException("unknown manifest format");

            Dictionary<string, object> pack = Obj(Get(root, "pack"), "pack");
            var manifest = new Manifest
            {
                PackVersion = Str(pack, "version"),
                PackPage = Page(Str(pack, "page")),
                Released = Str(root, "released"),
                SignedUtc = Time(Str(root, "signed")),
                ExpiresUtc = Time(Str(root, "expires")),
            };

            if (!(Get(root, "mods") is List<object> mods)) throw new FormatException("mods isn't a list");
            foreach (object item in mods)
            {
                Dictionary<string, object> m = Obj(item, "mod");
                var mod = new ManifestMod
                {
                    Id = Str(m, "id"),
                    Name = Str(m, "name"),
                    Version = Str(m, "version"),
                    Zip = Str(m, "zip"),
                    Sha256 = Str(m, "sha256"),
                    Page = Page(Str(m, "page")),
                    MinGame = m.TryGetValue("minGame", out object g) ? g as string : null,
                    WhatsNew = m.TryGetValue("whatsNew", out object w) ? w as string : null,
                };
                // One bad entry rejects the whole manifest, not just that mod.
                if (!ModVersion.IsMatch(mod.Version)) throw new FormatException($"{mod.Id}: bad version '{mod.Version}'");
                if (!(Get(m, "guids") is List<object> guids) || guids.Count == 0) throw new FormatException($"{mod.Id}: no guids");
                foreach (object entry in guids)
                {
                    // Every guid must carry the prefix, so a manifest can only speak for these
                    // mods.
                    if (!(entry is string guid) || !guid.StartsWith(ValdarenGuidPrefix, StringComparison.Ordinal))
                        throw new FormatException($"{mod.Id}: bad guid");
                    mod.Guids.Add(guid);
                }
                manifest.Mods.Add(mod);
            }
            return manifest;
        }

        private static object Get(Dictionary<string, object> o, string key)
            => o.TryGetValue(key, out object v) ? v : throw new FormatException($"'{key}' is missing");

        private static Dictionary<string, object> Obj(object v, string what)
            => v as Dictionary<string, object> ?? throw new FormatException($"{what} isn't an object");

        /// <summary>
        /// A missing key and a non-text value (including JSON null) both throw FormatException.
        /// </summary>
        private static string Str(Dictionary<string, object> o, string key)
            => Get(o, key) as string ?? throw new FormatException($"'{key}' isn't text");

        // Exact shape only; DateTime.Parse would also accept far looser text.
        private static DateTime Time(string s)
            => DateTime.ParseExact(s, "yyyy-MM-dd'T'HH:mm:ss'Z'", CultureInfo.InvariantCulture,
                                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);

        // A link is shown verbatim and may be handed to Application.OpenURL,
        // so nothing but an exact https://calvanor.com page gets through.
        private static string Page(string url)
        {
            if (!IsAllowedPage(url)) throw new FormatException($"page '{url}' isn't on calvanor.com");
            return url;
        }

        public static bool IsAllowedPage(string url)
        {
            // Over 300 characters, relative, or unparsable: refused.
            if (string.IsNullOrEmpty(url) || url.Length > 300 || !Uri.TryCreate(url, UriKind.Absolute, out Uri u)) return false;
            // The raw text must begin literally with scheme, host and "/". Forms Uri would
            // normalise, such as an uppercase host, are refused.
            return u.Scheme == Uri.UriSchemeHttps && u.IsDefaultPort && string.IsNullOrEmpty(u.UserInfo) &&   // https only, default port, no user info
                   (u.Host == "calvanor.com" || u.Host == "www.calvanor.com") &&
                   url.StartsWith("https://" + u.Host + "/", StringComparison.Ordinal);
        }

        // --- deciding ---

        // Valdaren mods in the manifest with a newer release than the installed copy (lowest version if a mod appears more than once).
        public static List<UpdateItem> Compare(Manifest manifest, IEnumerable<InstalledMod> installed, string gameVersion)
        {
            var found = new List<UpdateItem>();
            List<InstalledMod> mine = installed.ToList();

            foreach (ManifestMod mod in manifest.Mods)
            {
                // The lowest version over every installed copy matching any of the mod's guids, so
                // one outdated copy is enough to report.
                string lowest = null;
                foreach (InstalledMod m in mine)
                    if (m.Version != null && mod.Guids.Contains(m.Guid) && (lowest == null || CompareVersions(m.Version, lowest) < 0))
                        lowest = m.Version;
                // No versioned copy installed, or one at least as new: nothing to report.
                if (lowest == null || CompareVersions(mod.Version, lowest) <= 0) continue;

                found.Add(new UpdateItem
                {
                    Mod = mod,
                    Installed = lowest,
                    NeedsNewerGame = !string.IsNullOrEmpty(mod.MinGame) && !string.IsNullOrEmpty(gameVersion)
                                     && CompareVersions(mod.MinGame, gameVersion) > 0,
                });
            }
            return found;
        }

        // Dotted numeric versions; a number ranks above text, and text against text falls back to ordinal order.
        public static int CompareVersions(string a, string b)
        {
            // "1.2.0-beta" splits into 1, 2, 0, beta. A missing part counts as "0", so "1.2"
            // equals "1.2.0".
            string[] parts(string v) => (v ?? "").Split('.', '-', '+');
            string[] x = parts(a), y = parts(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                string xi = i < x.Length ? x[i] : "0", yi = i < y.Length ? y[i] : "0";
                // NumberStyles.None allows no sign or spaces; digits beyond the range of long
                // count as text. A number beats text, so "1.2.0" ranks above "1.2.0-beta".
                int c = long.TryParse(xi, NumberStyles.None, CultureInfo.InvariantCulture, out long xn) &&
                        long.TryParse(yi, NumberStyles.None, CultureInfo.InvariantCulture, out long yn)
                        ? xn.CompareTo(yn) : (long.TryParse(xi, NumberStyles.None, CultureInfo.InvariantCulture, out _) ? 1
                        : (long.TryParse(yi, NumberStyles.None, CultureInfo.InvariantCulture, out _) ? -1 : string.CompareOrdinal(xi, yi)));
                if (c != 0) return Math.Sign(c);
            }
            return 0;
        }

        // The User-Agent we announce on each check: plugin version plus the
        // Valdaren Pack release. Only safe-token characters survive.
        public static string UserAgent(string menuVersion, string packVersion)
        {
            string token(string s, string fallback)
            {
                s = SafeToken.Replace(s ?? "", "");
                // Disallowed characters are dropped, then the result is cut to 32. "1.4 beta"
                // becomes "1.4beta"; nothing left becomes the fallback.
                return s.Length == 0 ? fallback : (s.Length > 32 ? s.Substring(0, 32) : s);
            }
            string agent = $"BrasaTor/{token(menuVersion, "unknown")}";
            return string.IsNullOrEmpty(packVersion) ? agent : $"{agent} (pack {token(packVersion, "unknown")})";
        }

        // e.g. "Wingpad 4.1.1, Lost In The Planet 2.0.2"
        public static string Describe(IEnumerable<UpdateItem> items)
            => string.Join(", ", items.Select(i => i.Label));

        // The items minus any version the player waved away.
        public static List<UpdateItem> NotSkipped(IEnumerable<UpdateItem> items, UpdateState state)
            => items.Where(i => !(state.Skipped.TryGetValue(i.Mod.Id, out string skipped)
                                  && CompareVersions(i.Mod.Version, skipped) <= 0)).ToList();
    }
}
