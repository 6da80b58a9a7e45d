using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace AirTraffic
{
    /// <summary>
    /// The crafts that ship inside the plugin, for services that have no craft of their own
    /// — each loads a file from the plugin's <c>data\crafts\</c> folder instead. The ids
    /// are <c>bundled:</c> + the file name.
    /// </summary>
    internal static class Bundled
    {
        /// <summary>
        /// Ids are matched against this prefix ignoring case, so "Bundled:x.xml" counts as bundled
        /// too.
        /// </summary>
        public const string Prefix = "bundled:";

        public static bool Is(string id) => id != null
            && id.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase);

        /// <summary>The folder the plugin ships its crafts in.</summary>
        public static string Folder
        {
            // An empty assembly location, or any failure reading it, gives null. Every caller
            // below treats null as "no bundled crafts".
            get
            {
                try
                {
                    string asm = typeof(Plugin).Assembly.Location;
                    return string.IsNullOrEmpty(asm) ? null
                        : Path.Combine(Path.GetDirectoryName(asm) ?? string.Empty, "data", "crafts");
                }
                catch
                {
                    return null;
                }
            }
        }

        public static string FileOf(string id)
        {
            string folder = Folder;
            if (folder == null || !Is(id))
            {
                return null;
            }
            // Only the file-name part of the id is kept, so any folder part in it is dropped and
            // the path lands in the crafts folder. A bare prefix leaves an empty name and returns
            // null.
            string name = Path.GetFileName(id.Substring(Prefix.Length).Trim());
            if (string.IsNullOrEmpty(name))
            {
                return null;
            }
            string path = Path.Combine(folder, name);
            // An id saved under an old file name still loads, as long as no file carries
            // the old name any more.
            if (Renamed.TryGetValue(name, out var renamedTo) && !File.Exists(path))
            {
                path = Path.Combine(folder, renamedTo);
            }
            return path;
        }

        private static List<string> _ids;

        /// <summary>Every bundled craft, as ids.</summary>
        public static List<string> All()
        {
            // The list is built once and the same instance is handed to every caller. Files added
            // later are not seen, and a listing that failed stays empty.
            if (_ids != null)
            {
                return _ids;
            }
            _ids = new List<string>();
            try
            {
                string folder = Folder;
                if (folder != null && Directory.Exists(folder))
                {
                    var files = Directory.GetFiles(folder, "*.xml")
                        .Select(Path.GetFileName).ToList();
                    // A file present under both names is the migrated one — never offer two
                    // rows for what is one aeroplane.
                    _ids = files.Where(f => !Renamed.TryGetValue(f, out var to)
                            || !files.Contains(to, StringComparer.OrdinalIgnoreCase))
                        .OrderBy(f => f, StringComparer.OrdinalIgnoreCase)
                        .Select(f => Prefix + f).ToList();
                }
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("bundled-list", "Couldn't list the bundled crafts: " + ex.Message);
            }
            return _ids;
        }

        public static bool Exists(string id)
        {
            // Any failure resolving or probing the file reads as "not there".
            try
            {
                string file = FileOf(id);
                return file != null && File.Exists(file);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>Parse an id's craft file and return its root element.</summary>
        public static XElement Load(string id)
        {
            string file = FileOf(id);
            if (file == null || !File.Exists(file))
            {
                // A parse error in the file propagates from XDocument.Load unchanged.
                throw new FileNotFoundException("the bundled craft file is missing", file);
            }
            return XDocument.Load(file).Root;
        }

        /// <summary>The craft's own name — its <c>name</c> attribute, else the file name. Read off the file's root element (memoised).</summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Expects a bundled id: a null id, or one shorter than the prefix, throws before the try.
        /// Ids that differ only in case share one cached name.
        /// </summary>
        public static string DisplayName(string id)
        {
            if (Names.TryGetValue(id, out string cached))
            {
                return cached;
            }
            string name = Path.GetFileNameWithoutExtension(id.Substring(Prefix.Length));
            try
            {
                string file = FileOf(id);
                if (file != null && File.Exists(file))
                {
                    // First element only.
                    string f = file;
                    // Comments and any DTD are skipped, and only the root element's attributes are
                    // read rather than the whole document.
                    var s = new XmlReaderSettings { IgnoreComments = true, DtdProcessing = DtdProcessing.Ignore };
                    using (var r = XmlReader.Create(f, s))
                    {
                        if (r.MoveToContent() == XmlNodeType.Element)
                        {
                            string n = r.GetAttribute("name");
                            if (!string.IsNullOrWhiteSpace(n))
                            {
                                name = n.Trim();
                            }
                        }
                    }
                }
            }
            catch
            {
                // An unreadable file keeps the file name.
            }
            // The fallback is memoised as well, so a file that fails once keeps its file name for
            // the session.
            Names[id] = name;
            return name;
        }

        /// <summary>Bundled file names that changed under a new name — a saved id still points at them.</summary>
        private static readonly Dictionary<string, string> Renamed =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
            {
                { "ValdarenAirliner737.xml", "Boeing737.xml" },
            };
    }
}
