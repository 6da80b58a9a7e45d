/*
 * Stores and loads per-island results as gzip-compressed binary files, so a known island can be
 * restored without recomputing it. Each file starts with a header holding a tag, a format number
 * and the full key string, and readers return null instead of throwing when the header or key
 * differs. FileName builds each path from a sanitized name plus a shortened hash of the key. Every
 * write goes through a temporary file, and Prune then removes older files that have the same name
 * but a different hash.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using UnityEngine;

namespace ClassicIslands.Core
{
    /// <summary>One known island's accepted result, ready to apply with no inference.</summary>
    internal static class RestyleCache
    {
        /// <summary>
        /// Both are written at the start of every file and checked on read; a file with a different
        /// tag or format number is treated as absent.
        /// </summary>
        const string Magic = "CIRC";
        const int Format = 1;

        /// <summary>Identifies this build's exact code, resources and level reference.</summary>
        public static string BuildId =>
            typeof(RestyleCache).Assembly.ManifestModule.ModuleVersionId.ToString("N");

        /// <summary>
        /// Keeps the first 10 bytes of the SHA-1 digest of the UTF-8 key as lowercase hex, so the
        /// result is always 20 characters; Prune relies on this fixed length when it compares file
        /// names.
        /// </summary>
        public static string Hash(string key)
        {
            using (var sha1 = SHA1.Create())
                return string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(key))
                    .Take(10).Select(b => b.ToString("x2")));
        }

        /// <summary>A full file path for a named file with a hashed name, unique per canon.</summary>
        public static string FileName(string dir, string name, string key)
        {
            // The sanitized name stays the same for every key, while the hash changes with the
            // key, which lets Prune find older files for the same name by their prefix.
            return Path.Combine(dir, Sanitize(name) + "_" + Hash(key) + ".bin");
        }

        /// <summary>
        /// Replaces every character other than a letter, digit, underscore or hyphen with an
        /// underscore, so "Isle 2.b" becomes "Isle_2_b".
        /// </summary>
        static string Sanitize(string name) =>
            new string(name.Select(c => char.IsLetterOrDigit(c) || c == '_' || c == '-' ? c : '_').ToArray());

        /// <summary>
        /// Res and Slots are stored as two ints and Textures as length-prefixed byte arrays; Trees
        /// may be null, which is written as a count of -1.
        /// </summary>
        public sealed class Entry
        {
            public int Res, Slots;
            public byte[][] Textures;
            public List<TreeInstance> Trees;
        }

        /// <summary>The entry, or <c>null</c> if no usable cache file exists.</summary>
        public static Entry Read(string path, string key)
        {
            // Each failure path returns null: a missing file, a wrong header, a different key, or
            // any exception while reading, which is also logged.
            if (!File.Exists(path)) return null;
            try
            {
                using (var file = File.OpenRead(path))
                using (var zip = new GZipStream(file, CompressionMode.Decompress))
                using (var reader = new BinaryReader(new BufferedStream(zip, 1 << 16)))
                {
                    if (new string(reader.ReadChars(4)) != Magic || reader.ReadInt32() != Format) return null;
                    // The full key is stored inside the file, so a clash between shortened hashes
                    // in the file name still cannot return another key's data.
                    if (reader.ReadString() != key) return null;

                    var entry = new Entry { Res = reader.ReadInt32(), Slots = reader.ReadInt32() };
                    int count = reader.ReadInt32();
                    entry.Textures = new byte[count][];
                    for (int i = 0; i < count; i++)
                    {
                        int length = reader.ReadInt32();
                        entry.Textures[i] = ReadExactly(reader, length);
                    }
                    int treeCount = reader.ReadInt32();
                    // A count of -1 is how Write records a null tree list, so Trees stays null in
                    // that case, while a count of zero gives an empty list.
                    if (treeCount >= 0)
                    {
                        entry.Trees = new List<TreeInstance>(treeCount);
                        for (int i = 0; i < treeCount; i++)
                        {
                            // Colours are not stored in the file, so every tree comes back with
                            // white colour and lightmap colour.
                            entry.Trees.Add(new TreeInstance
                            {
                                prototypeIndex = reader.ReadInt32(),
                                position = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle()),
                                widthScale = reader.ReadSingle(), heightScale = reader.ReadSingle(),
                                rotation = reader.ReadSingle(),
                                color = (Color32)Color.white, lightmapColor = (Color32)Color.white,
                            });
                        }
                    }
                    return entry;
                }
            }
            catch (Exception e)
            {
                IslandPlugin.Log?.LogWarning("Ignoring unreadable cache file '" + Path.GetFileName(path) + "': " + e.Message);
                return null;
            }
        }

        static byte[] ReadExactly(BinaryReader reader, int length)
        {
            var data = new byte[length];
            int done = 0;
            while (done < length)
            {
                // Read on a decompressing stream may return fewer bytes than asked for, so this
                // loops until the whole length is filled; a zero return means the file ended
                // early, and the exception is caught by Read or ReadBlob.
                int n = reader.Read(data, done, length - done);
                if (n <= 0) throw new EndOfStreamException();
                done += n;
            }
            return data;
        }

        public static void Write(string path, string key, Entry entry)
        {
            // Fields are written in exactly the order Read takes them back; if one side changes
            // without the other, files come back as null or fail and are logged.
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + ".tmp";
            // The target is replaced only after the using block has closed the streams and
            // finished the gzip output in the .tmp file.
            using (var file = File.Create(tmp))
            using (var zip = new GZipStream(file, CompressionLevel.Fastest))
            using (var writer = new BinaryWriter(new BufferedStream(zip, 1 << 16)))
            {
                writer.Write(Magic.ToCharArray());
                writer.Write(Format);
                writer.Write(key);
                writer.Write(entry.Res);
                writer.Write(entry.Slots);
                writer.Write(entry.Textures.Length);
                foreach (var bytes in entry.Textures) { writer.Write(bytes.Length); writer.Write(bytes); }
                writer.Write(entry.Trees?.Count ?? -1);
                if (entry.Trees != null)
                    foreach (var t in entry.Trees)
                    {
                        writer.Write(t.prototypeIndex);
                        writer.Write(t.position.x); writer.Write(t.position.y); writer.Write(t.position.z);
                        writer.Write(t.widthScale); writer.Write(t.heightScale); writer.Write(t.rotation);
                    }
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            // Runs after the new file is in place, so the file just written is the one Prune
            // keeps.
            Prune(path);
        }

        /// <summary>One file per recipe per canon. Each build and style gets a fresh name, so remove siblings only.</summary>
        static void Prune(string path)
        {
            try
            {
                string dir = Path.GetDirectoryName(path);
                string name = Path.GetFileName(path);
                // The prefix runs up to the last underscore, which is the one FileName placed
                // before the hash, since hex digits contain none. A matching file of the same
                // length then differs only in its hash, for example the file for another key with
                // the same name.
                string prefix = name.Substring(0, name.LastIndexOf('_') + 1);
                foreach (var other in Directory.GetFiles(dir, prefix + "*.bin"))
                    if (!string.Equals(Path.GetFileName(other), name, StringComparison.OrdinalIgnoreCase)
                        && Path.GetFileName(other).Length == name.Length)
                        TryDelete(other);

                // Abandoned temporary files from a crash during an old write.
                foreach (var temp in Directory.GetFiles(dir, "*.tmp"))
                    if (DateTime.UtcNow - File.GetLastWriteTimeUtc(temp) > TimeSpan.FromMinutes(10))
                        TryDelete(temp);
            }
            catch (Exception e) { IslandPlugin.Log?.LogDebug("Cache clean-up skipped: " + e.Message); }
        }

        /// <summary>
        /// Errors are ignored, so a locked or already removed file is left for a later pass.
        /// </summary>
        static void TryDelete(string file) { try { File.Delete(file); } catch { } }

        /// <summary>an opaque blob (the mesh), framed and compressed like the rest</summary>
        public static byte[] ReadBlob(string path, string key)
        {
            // Uses the same framing and the same null-on-failure rules as Read, but the body is a
            // single length-prefixed byte array.
            if (!File.Exists(path)) return null;
            try
            {
                using (var file = File.OpenRead(path))
                using (var zip = new GZipStream(file, CompressionMode.Decompress))
                using (var reader = new BinaryReader(zip))
                {
                    if (new string(reader.ReadChars(4)) != Magic || reader.ReadInt32() != Format) return null;
                    if (reader.ReadString() != key) return null;
                    return ReadExactly(reader, reader.ReadInt32());
                }
            }
            catch (Exception e) { IslandPlugin.Log?.LogWarning("Ignoring unreadable cache file '" + Path.GetFileName(path) + "': " + e.Message); return null; }
        }

        /// <summary>
        /// Mirrors Write for a single byte array, with the same temp-file replace and pruning.
        /// </summary>
        public static void WriteBlob(string path, string key, byte[] data)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            var tmp = path + ".tmp";
            using (var file = File.Create(tmp))
            using (var zip = new GZipStream(file, CompressionLevel.Optimal))
            using (var writer = new BinaryWriter(zip))
            {
                writer.Write(Magic.ToCharArray());
                writer.Write(Format);
                writer.Write(key);
                writer.Write(data.Length);
                writer.Write(data);
            }
            if (File.Exists(path)) File.Delete(path);
            File.Move(tmp, path);
            Prune(path);
        }
    }
}
