/*
 * Caches each baked craft model as one binary file, so later flights can rebuild it without
 * baking. Lookup builds a key from the craft's source file, the format, game and Unity versions,
 * the reflection quality and the craft name. On a worker task it names the file from that key and
 * parses it with ModelFile.Read into plain ModelData, which Instantiate later turns into Unity
 * objects through ModelFile.Build. After a bake, Save serialises the template with ModelFile.Write
 * and writes the bytes in the background, removing older files of the same craft. BeginCapture and
 * EndCapture bracket a bake so that Seal leaves meshes readable for Write, and worker tasks queue
 * their log lines for FlushLog.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;

namespace AirTraffic;

/// <summary>
/// Keeps a baked copy of each craft model in the BepInEx cache folder, keyed by the craft file's
/// contents, this mod's file format, the game and Unity versions and the reflection-quality
/// setting, so the next flight builds the model from that file instead of baking it again.
/// The file holds the textures, the materials, the meshes, the object tree, the layout of the
/// cabin lights with its window panes, and the engines.
/// </summary>
internal static class ModelCache
{
    /// <summary>
    /// Written after the magic number and checked by Read, and also part of every cache key, so
    /// raising it both rejects old files and gives new ones different names. Any change to the
    /// order or types of the fields Write emits has to be mirrored in Read, or an existing file
    /// would be parsed with the wrong layout.
    /// </summary>
    public const int FormatVersion = 2;
    /// <summary>
    /// Written as the first and the last int of every file. Read checks the first to reject other
    /// files and the last to detect a file cut short.
    /// </summary>
    const int Magic = 0x434D_5441;          // 'ATMC'
    const string Extension = ".atmodel";

    /// <summary>Embedded texture bytes beyond this aren't written into one file - a sanity cap on the file.</summary>
    const long MaxEmbeddedBytes = 48L << 20;

    // Running numbers for the log and the BepInEx configuration manager.
    static int _loaded, _written, _baked;
    /// <summary>
    /// The reason the last write, save or rebuild failed, as shown by Status; the background write
    /// tasks set it too.
    /// </summary>
    static string _lastProblem;

    /// <summary>
    /// Non-null only between BeginCapture and EndCapture. While it is set, Seal adds meshes here
    /// instead of making them unreadable. It is one static field shared by every caller.
    /// </summary>
    static List<Mesh> _deferred;

    /// <summary>
    /// Shader pass names whose enabled state is saved. WriteMaterial records the ones a material
    /// has turned off, and Build turns them off again on the rebuilt material.
    /// </summary>
    static readonly string[] KnownPasses =
    {
        "ShadowCaster", "DepthOnly", "DepthNormals", "DepthNormalsOnly", "MotionVectors",
        "SRPDefaultUnlit", "UniversalForward", "UniversalGBuffer", "Meta",
    };
    /// <summary>
    /// Material arrays that WriteMaterial checks by name even when the material doesn't list them
    /// as properties; each is kept only when it holds more than one element.
    /// </summary>
    static readonly string[] KnownArrays = { "_MaterialData", "_MaterialTextureMatrixData" };
    /// <summary>
    /// Texture properties added to a material's texture list when they hold a texture, even if
    /// neither the shader nor the material reports them.
    /// </summary>
    static readonly string[] KnownTextures = { "_SinglePlaneTextureColorMask", "_TriPlaneTextureColorMask" };
    /// <summary>
    /// Floats written for every material whether or not they were found among its properties, with
    /// 0 when reading one throws.
    /// </summary>
    static readonly string[] KnownFloats = { "_UseBakedPositionsAndNormals", "_UseSimpleLightingEnabled", "_EmissiveOverride", "_EmissiveOverrideNight" };

    /// <summary>
    /// Log lines from worker tasks, held until FlushLog writes them. The queue is concurrent, so
    /// Lookup and Save tasks can add to it while the caller drains it.
    /// </summary>
    static readonly ConcurrentQueue<(LogLevel Level, string Text)> Pending = new ConcurrentQueue<(LogLevel Level, string Text)>();

    /// <summary>
    /// On unless the configuration entry exists and is switched off; a missing entry (null) counts
    /// as on.
    /// </summary>
    public static bool Enabled => Plugin.ModelCacheEnabled == null || Plugin.ModelCacheEnabled.Value;

    /// <summary>
    /// One-line summary for the configuration manager, such as "3 loaded, 1 baked, 1 written", with
    /// the last problem appended when one was recorded.
    /// </summary>
    public static string Status
    {
        get
        {
            if (!Enabled) return "off";
            return $"{_loaded} loaded, {_baked} baked, {_written} written"
                + (_lastProblem != null ? "; last problem: " + _lastProblem : "");
        }
    }

    /// <summary>
    /// The AirTraffic folder inside BepInEx's cache path. It is null when that path is empty or
    /// can't be read, and then Lookup does nothing.
    /// </summary>
    public static string Folder
    {
        get
        {
            try
            {
                var root = BepInEx.Paths.CachePath;
                return string.IsNullOrEmpty(root) ? null : Path.Combine(root, "AirTraffic");
            }
            catch { return null; }
        }
    }

    /// <summary>
    /// Drains the queue into the plugin log, warnings as warnings and everything else as info; with
    /// no log the lines are dropped.
    /// </summary>
    public static void FlushLog()
    {
        while (Pending.TryDequeue(out var line))
        {
            if (line.Level == LogLevel.Warning) Plugin.Log?.LogWarning(line.Text);
            else Plugin.Log?.LogInfo(line.Text);
        }
    }

    /// <summary>
    /// Used from worker tasks instead of logging directly; the text only appears when FlushLog is
    /// next called.
    /// </summary>
    static void Later(LogLevel level, string text) => Pending.Enqueue((level, text));

    /// <summary>
    /// Deletes every .atmodel file in the folder and returns a sentence for the user; other files
    /// in the folder are left alone. A failure part way stops the loop and is logged once under the
    /// "cache-clear" key, so some files may already be gone when the failure message comes back.
    /// </summary>
    public static string Clear()
    {
        try
        {
            var folder = Folder;
            if (folder == null || !Directory.Exists(folder)) return "The model cache is empty.";
            int n = 0;
            foreach (var file in Directory.GetFiles(folder, "*" + Extension))
            {
                File.Delete(file);
                n++;
            }
            Plugin.Log.LogInfo($"Air Traffic: cleared the model cache ({n} files). Models are baked again from their crafts next flight.");
            return $"Model cache cleared ({n} models); they're baked again next flight.";
        }
        catch (Exception ex)
        {
            Plugin.LogOnce("cache-clear", "Couldn't clear the model cache: " + ex.Message);
            return "Couldn't clear the model cache (see the log).";
        }
    }

    /// <summary>
    /// The file a craft name loads from: the <i>.xml</i> on disk, or the resource bundled with the
    /// mod. Null for a part of the world or a craft whose file isn't known.
    /// </summary>
    static string SourceFile(string craft)
    {
        try
        {
            if (WorldModels.Is(craft)) return null;   // part of the world, not a file to copy
            if (Bundled.Is(craft)) return Bundled.FileOf(craft);
            // Anything else is looked up in the game's craft database and keyed on its file path.
            // A craft not in the database, or no running game instance, gives null.
            var db = Assets.Scripts.Game.Instance?.CraftDatabase;
            return db != null && db.TryGetCraft(craft, out var info) ? info?.FullFilePath : null;
        }
        catch { return null; }
    }

    /// <summary>The reflection-quality setting, by its enum name.</summary>
    static string QualityKey()
    {
        // Part of the key, so changing the reflection quality names a different file. Any failure
        // reading the setting gives "?", which keys a separate file of its own.
        try
        {
            return Assets.Scripts.Game.Instance.Settings.Quality.Craft.Reflections.Value.ToString();
        }
        catch { return "?"; }
    }

    /// <summary>The craft file's (or bundled model's) name, made safe to spell in a file name.</summary>
    static string PrefixOf(string craft)
    {
        // Bundled names lose the bundled prefix first, so only the model's own name goes into the
        // file name.
        var name = (Bundled.Is(craft) ? craft.Substring(Bundled.Prefix.Length) : craft);
        if (name.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        // Every character other than letters, digits, space, dot, underscore, parentheses and
        // hyphen becomes an underscore, then the name is trimmed. For example "Jet/Mk 2?.xml"
        // loses ".xml", becomes "Jet_Mk 2_" and ends as "c-Jet_Mk 2_".
        name = Regex.Replace(name, @"[^A-Za-z0-9 ._()\-]", "_").Trim();
        if (name.Length > 60) name = name[..60];
        // The c- and b- tags keep a craft and a bundled model of the same name from sharing a
        // prefix. This matters because Save deletes old files by prefix.
        return Bundled.Is(craft) ? "b-" + name : "c-" + name;   // a bundled model isn't a craft file
    }

    /// <summary>
    /// Lowercase hex, two digits per byte, so a 32-byte SHA-256 hash gives 64 characters. Save's
    /// stale-file pattern expects these lowercase digits.
    /// </summary>
    static string Hex(byte[] bytes)
    {
        var s = new StringBuilder(bytes.Length * 2);
        foreach (var b in bytes) s.Append(b.ToString("x2"));
        return s.ToString();
    }

    /// <summary>
    /// Looks for the cached copy of a craft's model. The key (the versions below plus the SHA-256
    /// of the craft file), the file name and the reading of the file all happen in <c>Task.Run</c>.
    /// Null when the cache is off or the craft has no file to key on.
    /// </summary>
    public static Task<Entry> Lookup(string craft)
    {
        // Returns a null Task, not a finished one, so callers must check for null before awaiting
        // it. Nothing is looked up when the cache is off or the name is empty.
        if (!Enabled || string.IsNullOrEmpty(craft)) return null;
        var source = SourceFile(craft);
        var folder = Folder;
        // Without a source file (world models, unknown crafts) or a cache folder there is nothing
        // to key on.
        if (source == null || folder == null) return null;
        // Everything the baked copy depends on but the craft file itself: the file format, the
        // game and Unity versions, and the reflection-quality setting. A change in any of them
        // writes a new file instead of reusing this one.
        var versions = $"{FormatVersion}|{Application.version}|{Application.unityVersion}|{QualityKey()}|{craft}";
        // The versions string and the prefix are computed here on the calling thread, so the task
        // itself only reads files and hashes bytes.
        var prefix = PrefixOf(craft);
        return Task.Run(() =>
        {
            // The entry always comes back, filled as far as the lookup got. With Key null, Save
            // and BeginCapture skip it. With Key set and Data null there is nothing to build from,
            // but Save has a key and path to write to. With Data set, Instantiate can build from
            // it.
            var e = new Entry { Craft = craft, Prefix = prefix };
            try
            {
                // A source file that has vanished by now leaves Key null, so this craft is neither
                // loaded nor saved.
                if (!File.Exists(source)) return e;
                using (var sha = System.Security.Cryptography.SHA256.Create())
                {
                    // The key ends with the hex SHA-256 of the whole craft file, so any edit to
                    // the craft changes it.
                    e.Key = versions + "|" + Hex(sha.ComputeHash(File.ReadAllBytes(source)));
                    // The file name is the prefix, a hyphen, the first 16 hex digits of the hash
                    // of the key itself, and the extension. Two keys sharing those 16 digits would
                    // share a file, but Read compares the full key stored inside and rejects a
                    // mismatch.
                    e.File = Path.Combine(folder, prefix + "-" + Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(e.Key))).Substring(0, 16) + Extension);
                }
                // No file yet: Key and File stay set and Data stays null, which leaves Save free
                // to write the file after the bake.
                if (!File.Exists(e.File)) { Later(LogLevel.Info, $"Air Traffic: no cached model of '{craft}' for this craft file and game version yet; baking it once."); return e; }
                // Read throws on a wrong magic number, format version or key, and on a truncated
                // or malformed file. Any of these deletes the file but keeps the key, so the bake
                // that follows can write a fresh one.
                try { e.Data = ModelFile.Read(File.ReadAllBytes(e.File), e.Key); }
                catch (Exception ex)
                {
                    e.Data = null;
                    Later(LogLevel.Warning, $"Air Traffic: the cached model of '{craft}' couldn't be read ({ex.Message}); deleting it and baking again.");
                    try { File.Delete(e.File); } catch { }
                }
            }
            catch (Exception ex)
            {
                Later(LogLevel.Warning, $"Air Traffic: couldn't look in the model cache for '{craft}' ({ex.Message}); baking it.");
                // Clearing the key makes Save and BeginCapture treat this craft as uncached for
                // this flight.
                e.Key = null;
            }
            return e;
        });
    }

    /// <summary>Writes this craft's model for the next flight to pick up instead of baking it. Never
    /// throws; the file itself is written in the background.</summary>
    public static void Save(Entry entry, AirlinerTemplate t)
    {
        // Counts every call, including those that return early below without writing.
        _baked++;
        // Nothing is written without a key and file name from Lookup, or without a prefab.
        if (entry?.Key == null || entry.File == null || t?.Prefab == null || !Enabled) return;
        // An existing file for this exact key is kept as it is. If the existence check throws,
        // Save goes on to write anyway.
        try { if (File.Exists(entry.File)) { Plugin.Log.LogInfo($"Air Traffic: the model of '{entry.Craft}' is already in the model cache; not written again."); return; } }
        catch { }
        byte[] bytes;
        try
        {
            // Serialising happens here on the caller's thread because it reads Unity meshes,
            // materials and textures; only the finished bytes go to the background task. A null
            // result with a reason means the model holds something the format can't reproduce.
            bytes = ModelFile.Write(t, entry.Key, out var why);
            if (bytes == null) { _lastProblem = why; Plugin.Log.LogInfo($"Air Traffic: the model of '{entry.Craft}' isn't kept in the model cache ({why}); it's baked each flight."); return; }
        }
        catch (Exception ex)
        {
            _lastProblem = ex.Message;
            Plugin.Log.LogWarning($"Air Traffic: couldn't save the model of '{entry.Craft}' to the model cache ({ex.Message}); it's baked each flight.");
            return;
        }
        // The background task captures these locals rather than the entry itself.
        var file = entry.File;
        var folder = Path.GetDirectoryName(file);
        var prefix = entry.Prefix;
        var craft = entry.Craft;
        Task.Run(() =>
        {
            try
            {
                Directory.CreateDirectory(folder);
                // Writing to a .tmp file and then moving it into place means a half-written file
                // is never found under the real name. A failure during the write leaves only the
                // .tmp behind.
                var tmp = file + ".tmp";
                File.WriteAllBytes(tmp, bytes);
                // File.Move won't overwrite, so any file that appeared under this name since
                // Save's earlier check is deleted first.
                if (File.Exists(file)) File.Delete(file);
                File.Move(tmp, file);
                // Older copies of this craft sitting next to it (another format, game version,
                // craft file or reflection quality) would never be read again, so they don't
                // stack up. Only files carrying this craft's own prefix and a 16-hex-digit key
                // (see PrefixOf) are removed.
                var stale = new Regex("^" + Regex.Escape(prefix) + "-[0-9a-f]{16}" + Regex.Escape(Extension) + "$");
                // The wildcard can also catch other crafts whose prefix begins with this one, such
                // as c-Jet-2 files for the prefix c-Jet. The regex then requires exactly 16 hex
                // digits straight after this prefix and its hyphen, so those files survive.
                foreach (var other in Directory.GetFiles(folder, prefix + "-*" + Extension))
                    if (!string.Equals(other, file, StringComparison.OrdinalIgnoreCase) && stale.IsMatch(Path.GetFileName(other))) File.Delete(other);
                Interlocked.Increment(ref _written);
                Later(LogLevel.Info, $"Air Traffic: saved the model of '{craft}' to the model cache ({bytes.Length / 1048576f:F1} MB); " +
                    "from the next flight on it loads without the craft.");
            }
            catch (Exception ex)
            {
                _lastProblem = ex.Message;
                Later(LogLevel.Warning, $"Air Traffic: couldn't write the model of '{craft}' to the model cache ({ex.Message}).");
            }
        });
    }

    // ---- holding meshes readable while a model is captured -------------------------------------
    //
    // A sealed mesh keeps no readable copy, so the writer couldn't read it back. While a model is
    // captured for the cache, Seal only collects its meshes, and EndCapture seals them afterwards.

    /// <summary>Makes a mesh no longer readable - or, during a capture, keeps it for
    /// <see cref="EndCapture"/>.</summary>
    public static void Seal(Mesh mesh)
    {
        // A null mesh is ignored. Outside a capture the mesh's CPU copy is released at once, so it
        // can no longer be read back or embedded in the cache.
        if (mesh == null) return;
        if (_deferred != null) { _deferred.Add(mesh); return; }
        mesh.UploadMeshData(true);
    }

    /// <summary>Redirects <see cref="Seal"/> at a list until <see cref="EndCapture"/>. Only while
    /// the cache is on and the entry has a key - otherwise Seal does its normal job straight away.</summary>
    public static void BeginCapture(Entry entry)
        => _deferred = entry?.Key != null && Enabled ? new List<Mesh>() : null;

    /// <summary>Ends the capture and seals the meshes that were held while it was on.</summary>
    public static void EndCapture()
    {
        // Takes the list and clears the field before sealing, so Seal goes back to sealing at
        // once. Call it after Save, because Write embeds only meshes that are still readable and
        // writes the rest as references by name.
        var held = _deferred;
        _deferred = null;
        if (held == null) return;
        // Each mesh is sealed on its own: a destroyed mesh is skipped, and a failure on one
        // doesn't stop the rest.
        foreach (var m in held) try { if (m != null) m.UploadMeshData(true); } catch { }
    }

    /// <summary>Builds the template from a cached model; null (with everything it made destroyed)
    /// when that fails, so the craft is baked instead.</summary>
    public static AirlinerTemplate Instantiate(Entry entry, Transform staging)
    {
        // Collects every texture, material, mesh and root object that Build makes, so a failure
        // anywhere destroys them all and the craft can be baked instead.
        var made = new List<UnityEngine.Object>();
        try
        {
            // A null entry.Data makes Build throw, which lands in the catch below.
            var t = ModelFile.Build(entry.Data, entry.Craft, staging, made);
            t.FromCache = true;
            // On success the made objects are handed to the template's Owned list.
            t.Owned.AddRange(made);
            _loaded++;
            return t;
        }
        catch (Exception ex)
        {
            // Destroying the root object also takes its children, which is why Build adds only the
            // root to the list.
            foreach (var o in made) try { if (o != null) UnityEngine.Object.Destroy(o); } catch { }
            _lastProblem = ex.Message;
            Plugin.Log.LogInfo($"Air Traffic: the cached model of '{entry.Craft}' can't be used right now ({ex.Message}); baking it from the craft instead.");
            return null;
        }
    }

    /// <summary>
    /// What Lookup found for one craft: the name, the full key, the cache file's path, the
    /// file-name prefix and the parsed model. Key, File and Data are left null when the lookup
    /// stopped before reaching them.
    /// </summary>
    internal sealed class Entry
    {
        public string Craft;
        public string Key;
        public string File;
        public string Prefix;
        public ModelData Data;
    }

    /// <summary>A cached model as read from its file, before any Unity object is made from it.</summary>
    internal sealed class ModelData
    {
        /// <summary>
        /// Sizes and counts copied straight onto the rebuilt AirlinerTemplate. They are read in the
        /// same order Write emits them.
        /// </summary>
        public float GearHeight, Length, Span, Height;
        public bool HasGear;
        public int SourceRenderers, Renderers, GearRenderers, Materials, Vertices, Unmerged, Skipped, Lights, Boxes, TextMaterials;
        public string WindowSource;
        public readonly List<LightGroupInfo> Groups = new List<LightGroupInfo>();

        public LayoutRec Layout;
        public EngineLayout Engines;
        public readonly List<TextureRec> Textures = new List<TextureRec>();
        public readonly List<MaterialRec> MaterialList = new List<MaterialRec>();
        public readonly List<MeshRec> Meshes = new List<MeshRec>();
        public readonly List<NodeRec> Nodes = new List<NodeRec>();
    }

    /// <summary>Three kinds of texture reference - the same three <see cref="ModelFile.Build"/>
    /// resolves: pixels in the file, a texture looked up by name, or a paint texture array.</summary>
    internal sealed class TextureRec
    {
        /// <summary>
        /// Kind is written first in each texture record and decides which fields follow; Read
        /// throws on any other value.
        /// </summary>
        public const int Embedded = 0, ByName = 1, Paint = 2;
        public int Kind;
        public string Name, Type;
        /// <summary>
        /// Format, Filter and the wrap modes are Unity enum values stored as ints. Style is the
        /// paint style and is used only by Paint records.
        /// </summary>
        public int Width, Height, Format, Mips, Filter, WrapU, WrapV, WrapW, Aniso, Style;
        public bool Linear;
        public byte[] Data;
    }

    /// <summary>
    /// One material's shader name, render state and every property value Write could read, grouped
    /// by type in the order they are written.
    /// </summary>
    internal sealed class MaterialRec
    {
        public string Name, Shader, RenderType;
        public int Queue, GiFlags;
        public bool Instancing, DoubleSidedGI;
        public string[] Keywords, DisabledPasses;
        public readonly List<(string Name, float Value)> Floats = new List<(string, float)>();
        public readonly List<(string Name, int Value)> Ints = new List<(string, int)>();
        public readonly List<(string Name, Color Value)> Colors = new List<(string, Color)>();
        public readonly List<(string Name, Vector4 Value)> Vectors = new List<(string, Vector4)>();
        public readonly List<(string Name, Matrix4x4 Value)> Matrices = new List<(string, Matrix4x4)>();
        /// <summary>A texture reference is an index into the cache's texture list.</summary>
        public readonly List<(string Name, int Texture, Vector2 Scale, Vector2 Offset)> Textures = new List<(string, int, Vector2, Vector2)>();
        public readonly List<(string Name, float[] Value)> FloatArrays = new List<(string, float[])>();
        public readonly List<(string Name, Vector4[] Value)> VectorArrays = new List<(string, Vector4[])>();
        public readonly List<(string Name, Matrix4x4[] Value)> MatrixArrays = new List<(string, Matrix4x4[])>();
    }

    /// <summary>
    /// A mesh stored either as raw buffers (External false) or as a name plus vertex and submesh
    /// counts (External true), which Build uses to find a loaded mesh.
    /// </summary>
    internal sealed class MeshRec
    {
        public string Name;
        public bool External;                 // couldn't be read back - looked up by name
        /// <summary>
        /// IndexFormat is Unity's IndexFormat as an int. Indices holds the raw index buffer, so its
        /// length is the index count times 2 or 4.
        /// </summary>
        public int VertexCount, IndexFormat, SubMeshCount;
        public VertexAttributeDescriptor[] Attributes;
        public byte[][] Streams;              // the vertex buffer, one array of bytes per stream
        public byte[] Indices;
        public SubMeshDescriptor[] SubMeshes;
        /// <summary>
        /// Stored in the file as centre and extents, and rebuilt here as centre and size.
        /// </summary>
        public Bounds Bounds;
    }

    /// <summary>
    /// One transform of the model, in depth-first order with the root first.
    /// </summary>
    internal sealed class NodeRec
    {
        /// <summary>
        /// Shadows, LightProbes and ReflectionProbes hold the renderer's enum values as ints. Mesh
        /// and Materials are indexes into the model's mesh and material lists, with -1 for none.
        /// </summary>
        public int Layer, Shadows, LightProbes, ReflectionProbes;
        public string Name;
        public bool Active, HasRenderer, RendererEnabled, Receive;
        public Vector3 Position, Scale;
        public Quaternion Rotation;
        public readonly List<(Vector3 Center, Vector3 Size, bool Active, bool Trigger)> Boxes = new List<(Vector3, Vector3, bool, bool)>();
        /// <summary>The parent's index - always an EARLIER node, so a tree can be built in one pass.</summary>
        public int Parent = -1, Mesh = -1;
        public int[] Materials;
    }

    /// <summary>The cabin lights and the window panes.</summary>
    internal sealed class LayoutRec
    {
        /// <summary>
        /// FromCraft and Windows are copied unchanged from the baked layout, and HasPanes records
        /// whether the pane block was written. Panes index into the same mesh and material lists as
        /// the nodes.
        /// </summary>
        public int FromCraft, Windows;
        public bool HasBurner, HasPanes;
        public float WindowSize;
        public int Glyphs, Quads;
        public readonly List<GlowPoint> Points = new List<GlowPoint>();
        public readonly List<(int Mesh, int Material, bool Glyph, Vector3 Centre, Vector3 Normal)> Panes = new List<(int, int, bool, Vector3, Vector3)>();
    }

    /// <summary>
    /// Serialises a baked template to bytes and back. Write and Read walk the same fields in the
    /// same order. Read only parses, and Build alone makes Unity objects, so the parsing can run on
    /// a worker task.
    /// </summary>
    static class ModelFile
    {
        // ---- writing ----

        /// <summary>
        /// The whole model as the bytes of one file. Null (with the reason in <paramref name="why"/>)
        /// when the model holds something that can't be written back exactly: a component other
        /// than a mesh filter, mesh renderer or box collider, or a texture or mesh that can be
        /// neither embedded nor found again by name.
        /// </summary>
        public static byte[] Write(AirlinerTemplate t, string key, out string why)
        {
            why = null;
            var nodes = new List<Transform>();
            // Depth-first with parents before children, so the root is node 0 and every parent
            // index written later is smaller than its child's.
            Collect(t.Prefab.transform, nodes);
            var meshes = new List<Mesh>();
            var meshIndex = new Dictionary<Mesh, int>();
            var materials = new List<Material>();
            var materialIndex = new Dictionary<Material, int>();

            // Gives each distinct mesh an index the first time it is seen, so a mesh shared by
            // several nodes is written once. For example, meshes A, B, A get 0, 1, 0; null gives
            // -1.
            int MeshId(Mesh of)
            {
                if (of == null) return -1;
                if (!meshIndex.TryGetValue(of, out var id))
                {
                    id = meshIndex[of] = meshes.Count;
                    meshes.Add(of);
                }
                return id;
            }

            // Same scheme for materials: a shared material is written once and referenced by
            // index.
            int MaterialId(Material of)
            {
                if (of == null) return -1;
                if (!materialIndex.TryGetValue(of, out var id))
                {
                    id = materialIndex[of] = materials.Count;
                    materials.Add(of);
                }
                return id;
            }

            var nodeMesh = new int[nodes.Count];
            var nodeMaterials = new int[nodes.Count][];
            for (int n = 0; n < nodes.Count; n++)
            {
                nodeMesh[n] = -1;
                // Any component other than these four types makes the whole model uncacheable,
                // since Build only recreates these. A null component, as Unity reports for a
                // missing script, is skipped.
                foreach (var c in nodes[n].GetComponents<Component>())
                    if (c != null && !(c is Transform) && !(c is MeshFilter) && !(c is MeshRenderer) && !(c is BoxCollider))
                    {
                        why = $"'{nodes[n].name}' has a {c.GetType().Name}";
                        return null;
                    }
                var filter = nodes[n].GetComponent<MeshFilter>();
                var renderer = nodes[n].GetComponent<MeshRenderer>();
                // A filter with no mesh records -1.
                if (filter != null) nodeMesh[n] = MeshId(filter.sharedMesh);
                if (renderer != null)
                {
                    var shared = renderer.sharedMaterials;
                    nodeMaterials[n] = new int[shared.Length];
                    // Each renderer slot keeps its position; an empty material slot becomes -1.
                    for (int i = 0; i < shared.Length; i++) nodeMaterials[n][i] = MaterialId(shared[i]);
                }
            }

            // Pane meshes and materials join the same indexed lists as the tree's, so they are
            // written even when no node uses them.
            var panes = t.Layout?.Panes;
            var paneIds = new List<(int Mesh, int Material)>();
            if (panes != null)
                foreach (var p in panes.Meshes) paneIds.Add((MeshId(p.Mesh), MaterialId(p.Material)));

            var textures = new List<Texture>();
            var textureIndex = new Dictionary<Texture, int>();
            var materialTextures = new List<List<(string, int, Vector2, Vector2)>>();
            foreach (var mat in materials)
            {
                var list = new List<(string, int, Vector2, Vector2)>();
                // For each texture property, the texture and its tiling are read. A read that
                // throws leaves a null texture with scale 1 and offset 0.
                foreach (var name in TextureNames(mat))
                {
                    Texture tex = null;
                    var scale = Vector2.one;
                    var offset = Vector2.zero;
                    try
                    {
                        tex = mat.GetTexture(name);
                        if (mat.HasProperty(name))
                        {
                            scale = mat.GetTextureScale(name);
                            offset = mat.GetTextureOffset(name);
                        }
                    }
                    catch { }
                    // Textures get indexes the same way as meshes; a property with no texture
                    // records -1, and Build then clears it.
                    int index = -1;
                    if (tex != null && !textureIndex.TryGetValue(tex, out index))
                    {
                        index = textureIndex[tex] = textures.Count;
                        textures.Add(tex);
                    }
                    list.Add((name, index, scale, offset));
                }
                materialTextures.Add(list);
            }

            // Starts with a 1 MB buffer, which grows as textures and meshes are added.
            using var ms = new MemoryStream(1 << 20);
            using var w = new BinaryWriter(ms, Encoding.UTF8);
            // Header: magic, format version and the full key. Read compares these exactly before
            // it reads anything else.
            w.Write(Magic);
            w.Write(FormatVersion);
            w.Write(key);
            w.Write(t.GearHeight);
            w.Write(t.Length);
            w.Write(t.Span);
            w.Write(t.Height);
            w.Write(t.HasGear);
            w.Write(t.SourceRenderers);
            w.Write(t.Renderers);
            w.Write(t.GearRenderers);
            w.Write(t.Materials);
            w.Write(t.Vertices);
            w.Write(t.Unmerged);
            w.Write(t.Skipped);
            w.Write(t.Lights);
            w.Write(t.Boxes);
            w.Write(t.TextMaterials);
            Str(w, t.WindowSource);
            // Each light group is written as gear flag, colour, count and blink array, with -1 as
            // the length when Blink is null.
            w.Write(t.LightGroups.Count);
            foreach (var g in t.LightGroups)
            {
                w.Write(g.Gear);
                Col(w, g.Color);
                w.Write(g.Count);
                Floats(w, g.Blink);
            }

            // ---- textures ----
            long embedded = 0;
            // Paint arrays are matched by reference and written as their style number only, since
            // Build fetches them from the game again.
            var paint = PaintArrays();
            w.Write(textures.Count);
            // The first texture that can be neither embedded nor named aborts the whole file, with
            // the reason already set in why.
            foreach (var tex in textures)
                if (!WriteTexture(w, tex, paint, ref embedded, out why)) return null;

            // ---- materials ----
            w.Write(materials.Count);
            // materialTextures is in the same order as materials, so index m pairs each material
            // with its own texture list.
            for (int m = 0; m < materials.Count; m++)
                WriteMaterial(w, materials[m], materialTextures[m]);

            // ---- meshes ----
            w.Write(meshes.Count);
            // Likewise, an unreadable mesh without a name aborts the file.
            foreach (var mesh in meshes)
                if (!WriteMesh(w, mesh, out why)) return null;

            // ---- tree ----
            var nodeIndex = new Dictionary<Transform, int>();
            for (int n = 0; n < nodes.Count; n++) nodeIndex[nodes[n]] = n;
            w.Write(nodes.Count);
            for (int n = 0; n < nodes.Count; n++)
            {
                var node = nodes[n];
                // Node 0 is always written with parent -1, even if the prefab root has a parent of
                // its own. Every other node's parent is in the list, since Collect only walks
                // downward.
                w.Write(n == 0 || node.parent == null || !nodeIndex.TryGetValue(node.parent, out var parent) ? -1 : parent);
                Str(w, node.name);
                w.Write(node.gameObject.layer);
                w.Write(node.gameObject.activeSelf);
                V3(w, node.localPosition);
                Quat(w, node.localRotation);
                V3(w, node.localScale);
                w.Write(nodeMesh[n]);
                var renderer = node.GetComponent<MeshRenderer>();
                w.Write(renderer != null);
                if (renderer != null)
                {
                    w.Write(renderer.enabled);
                    w.Write((int)renderer.shadowCastingMode);
                    w.Write(renderer.receiveShadows);
                    w.Write((int)renderer.lightProbeUsage);
                    w.Write((int)renderer.reflectionProbeUsage);
                    var ids = nodeMaterials[n] ?? Array.Empty<int>();
                    w.Write(ids.Length);
                    foreach (var id in ids) w.Write(id);
                }
                // All box colliders on the node are kept, together with their enabled and trigger
                // flags.
                var boxes = node.GetComponents<BoxCollider>();
                w.Write(boxes.Length);
                foreach (var box in boxes)
                {
                    V3(w, box.center);
                    V3(w, box.size);
                    w.Write(box.enabled);
                    w.Write(box.isTrigger);
                }
            }

            // ---- cabin lights and windows ----
            var lay = t.Layout;
            // A bool before each optional block (layout, panes, engines) tells Read whether that
            // block follows.
            w.Write(lay != null);
            if (lay != null)
            {
                w.Write(lay.Points.Count);
                // Each glow point is written as local position, kind as an int, craft flag, normal
                // and size.
                foreach (var p in lay.Points) { V3(w, p.Local); w.Write((int)p.Kind); w.Write(p.FromCraft); V3(w, p.Normal); w.Write(p.Size); }
                w.Write(lay.FromCraft);
                w.Write(lay.HasBurner);
                w.Write(lay.Windows);
                w.Write(panes != null);
                if (panes != null)
                {
                    w.Write(panes.WindowSize);
                    w.Write(panes.Glyphs);
                    w.Write(panes.Quads);
                    w.Write(panes.Meshes.Count);
                    for (int i = 0; i < panes.Meshes.Count; i++)
                    {
                        var pane = panes.Meshes[i];
                        w.Write(paneIds[i].Mesh);
                        w.Write(paneIds[i].Material);
                        w.Write(pane.Glyph);
                        V3(w, pane.Centre);
                        V3(w, pane.Normal);
                    }
                }
            }

            // ---- engines ----
            var e = t.Engines;
            w.Write(e != null);
            if (e != null)
            {
                V3(w, e.Centre);
                Floats(w, e.Offsets);
                // Secondary is written as a count and one bool per element. A null array is
                // written as zero, so Read gives back an empty one.
                w.Write(e.Secondary?.Length ?? 0);
                if (e.Secondary != null) foreach (var s in e.Secondary) w.Write(s);
                w.Write(e.VortexHalf);
                w.Write(e.HalfSpan);
                Str(w, e.Source);
            }
            // The closing magic lets Read tell a complete file from one that was cut short.
            w.Write(Magic);
            w.Flush();
            return ms.ToArray();
        }

        static void Collect(Transform node, List<Transform> into)
        {
            into.Add(node);
            for (int i = 0; i < node.childCount; i++) Collect(node.GetChild(i), into);
        }

        /// <summary>The game's paint texture arrays, each with its paint style.</summary>
        static Dictionary<Texture, int> PaintArrays()
        {
            // Maps each paint texture array the game has to its style by trying every PaintStyle
            // value. A style whose array is missing or throws is skipped. With no manager the map
            // stays empty, and then no texture is treated as paint.
            var arrays = new Dictionary<Texture, int>();
            try
            {
                var manager = Assets.Scripts.Game.Instance?.PaintTextureManager;
                if (manager == null) return arrays;
                foreach (Assets.Scripts.Craft.Paint.PaintStyle style in Enum.GetValues(typeof(Assets.Scripts.Craft.Paint.PaintStyle)))
                {
                    try
                    {
                        var array = manager.GetTextureArray(style);
                        if (array != null && !arrays.ContainsKey(array)) arrays[array] = (int)style;
                    }
                    catch { }
                }
            }
            catch { }
            return arrays;
        }

        /// <summary>
        /// A texture counts as a font atlas when its name contains "Atlas" in any case, or when any
        /// loaded TextMeshPro font asset lists it. Any exception counts as not an atlas.
        /// </summary>
        static bool IsFontAtlas(Texture tex)
        {
            try
            {
                if (tex.name != null && tex.name.IndexOf("Atlas", StringComparison.OrdinalIgnoreCase) >= 0) return true;
                foreach (var font in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (font == null || font.atlasTextures == null) continue;
                    foreach (var atlas in font.atlasTextures)
                        if (atlas == tex) return true;
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// The pixels of a texture that isn't readable, drawn into a render texture and read back.
        /// Single-channel formats keep just their channel; only the top level is copied.
        /// </summary>
        static byte[] GpuCopy(Texture2D tex, out int format, out bool linear, out int mips, out string why)
        {
            // The defaults describe the copy: RGBA32, one mip level, and linear unless the source
            // holds sRGB data.
            format = (int)TextureFormat.RGBA32;
            linear = !tex.isDataSRGB;
            mips = 1;
            why = null;
            int width = tex.width, height = tex.height;
            // A side outside 1 to 4096 isn't copied, and the texture falls back to being
            // referenced by name.
            if (width <= 0 || height <= 0 || width > 4096 || height > 4096)
            {
                why = $"{width}x{height} is too big";
                return null;
            }
            // Without a graphics device there is nothing to draw into.
            if (SystemInfo.graphicsDeviceType == GraphicsDeviceType.Null)
            {
                why = "no graphics device";
                return null;
            }
            // The temporary target's read/write mode follows the source's colour space.
            var target = RenderTexture.GetTemporary(width, height, 0, RenderTextureFormat.ARGB32,
                tex.isDataSRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
            // The active render texture is restored in finally, because ReadPixels reads from
            // whichever target is active.
            var previous = RenderTexture.active;
            Texture2D copy = null;
            try
            {
                Graphics.Blit(tex, target);
                RenderTexture.active = target;
                copy = new Texture2D(width, height, TextureFormat.RGBA32, false, !tex.isDataSRGB);
                // ReadPixels copies the active target into the readable texture. Its raw data is
                // then 4 bytes per pixel, for example 262,144 bytes for 256 by 256.
                copy.ReadPixels(new Rect(0f, 0f, width, height), 0, 0, false);
                var pixels = copy.GetRawTextureData<byte>().ToArray();
                var source = tex.format;
                if (tex.mipmapCount > 1)
                    Later(LogLevel.Info, $"Air Traffic: the texture '{tex.name}' has {tex.mipmapCount} mip levels; its copy keeps the first.");
                // Single-channel sources keep one byte per pixel: Alpha8 keeps the fourth byte of
                // each pixel and R8 the first. A 256 by 256 R8 atlas thus shrinks from 262,144 to
                // 65,536 bytes.
                if (source == TextureFormat.Alpha8 || source == TextureFormat.R8)
                {
                    int channel = source == TextureFormat.Alpha8 ? 3 : 0;
                    var single = new byte[width * height];
                    for (int i = 0; i < single.Length; i++) single[i] = pixels[i * 4 + channel];
                    bool any = false;
                    // A channel that is zero everywhere is treated as a failed copy and isn't
                    // saved.
                    for (int i = 0; i < single.Length && !any; i++) any = single[i] != 0;
                    if (!any)
                    {
                        why = "the copy came back blank";
                        return null;
                    }
                    format = (int)source;
                    return single;
                }
                return pixels;
            }
            catch (Exception ex)
            {
                why = ex.Message;
                return null;
            }
            finally
            {
                // Runs on every path, including the early returns inside try, so the temporary
                // target and the copy are always released.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(target);
                if (copy != null) UnityEngine.Object.Destroy(copy);
            }
        }

        static bool WriteTexture(BinaryWriter w, Texture tex, Dictionary<Texture, int> paint, ref long embedded, out string why)
        {
            why = null;
            // Paint arrays are checked first and are referenced by style even when they are
            // readable.
            if (paint.TryGetValue(tex, out var style))
            {
                w.Write(TextureRec.Paint);
                w.Write(style);
                return true;
            }
            var tex2D = tex as Texture2D;
            byte[] data = null;
            int format = tex2D != null ? (int)tex2D.format : 0;
            int mips = tex2D != null ? tex2D.mipmapCount : 1;
            bool linear = tex2D != null && !tex2D.isDataSRGB;
            // A readable 2D texture embeds its raw data as it is, with all mip levels. If that
            // would push the running total over MaxEmbeddedBytes (48 MiB), the texture isn't
            // embedded: with 40 MiB already embedded, a 16 MiB texture would reach 56 MiB and
            // falls through.
            if (tex2D != null && tex2D.isReadable)
            {
                try { data = tex2D.GetRawTextureData<byte>().ToArray(); }
                catch { data = null; }
                if (data != null && embedded + data.Length > MaxEmbeddedBytes) data = null;
            }
            // Only font atlases get the GPU read-back; other unembedded textures go straight to
            // the by-name path.
            if (data == null && tex2D != null && IsFontAtlas(tex2D))
            {
                data = GpuCopy(tex2D, out format, out linear, out mips, out var problem);
                // The GPU copy counts against the same cap.
                if (data != null && embedded + data.Length > MaxEmbeddedBytes)
                {
                    problem = "too big";
                    data = null;
                }
                if (data == null)
                    Later(LogLevel.Info, $"Air Traffic: couldn't copy the font atlas '{tex.name}' off the GPU ({problem}); it's looked up by name instead.");
            }
            // Only embedded data adds to the running total; paint and by-name records cost nothing
            // against the cap.
            if (data != null)
            {
                embedded += data.Length;
                w.Write(TextureRec.Embedded);
                Str(w, tex.name);
                w.Write(tex2D.width);
                w.Write(tex2D.height);
                w.Write(format);
                w.Write(mips);
                w.Write(linear);
                w.Write((int)tex2D.filterMode);
                w.Write((int)tex2D.wrapModeU);
                w.Write((int)tex2D.wrapModeV);
                w.Write((int)tex2D.wrapModeW);
                w.Write(tex2D.anisoLevel);
                w.Write(data.Length);
                w.Write(data);
                return true;
            }
            // A by-name record needs a name to find the texture again, so an unnamed texture
            // aborts the file.
            if (string.IsNullOrEmpty(tex.name))
            {
                why = $"a {tex.GetType().Name} without a name can't be found again";
                return false;
            }
            // By-name records also keep the type name and size, so Build can pick the right
            // texture among same-named ones.
            w.Write(TextureRec.ByName);
            Str(w, tex.name);
            Str(w, tex.GetType().Name);
            w.Write(tex.width);
            w.Write(tex.height);
            return true;
        }

        /// <summary>The texture properties of a material: the shader's, the material's own, and the
        /// known extra ones that hold a texture.</summary>
        static IEnumerable<string> TextureNames(Material m)
        {
            // Names keep their first-seen order and appear only once. If reading the shader's or
            // the material's list throws, that source adds nothing.
            var names = new List<string>();
            try
            {
                var shader = m.shader;
                for (int i = 0; i < shader.GetPropertyCount(); i++)
                    if (shader.GetPropertyType(i) == ShaderPropertyType.Texture) names.Add(shader.GetPropertyName(i));
            }
            catch { }
            try
            {
                foreach (var name in m.GetPropertyNames(MaterialPropertyType.Texture))
                    if (!names.Contains(name)) names.Add(name);
            }
            catch { }
            // Known extras are added only when the material actually returns a texture for them.
            foreach (var name in KnownTextures)
                if (!names.Contains(name) && Safe(() => m.GetTexture(name)) != null) names.Add(name);
            return names;
        }

        static void WriteMaterial(BinaryWriter w, Material m, List<(string Name, int Texture, Vector2 Scale, Vector2 Offset)> textures)
        {
            // Writes the header fields and then the value lists in a fixed order: floats, ints,
            // colours, vectors, matrices, textures, float arrays, vector arrays, matrix arrays.
            // ReadMaterial reads them back in the same order.
            var shader = m.shader;
            Str(w, m.name);
            Str(w, shader != null ? shader.name : "");
            w.Write(m.renderQueue);
            Strs(w, m.shaderKeywords);
            w.Write(m.enableInstancing);
            w.Write((int)m.globalIlluminationFlags);
            w.Write(m.doubleSidedGI);
            // The RenderType tag is stored so Build can set it as an override. A failed read gives
            // null, which Str writes as empty, and Build skips an empty tag.
            Str(w, Safe(() => m.GetTag("RenderType", false, "")));
            // Only passes reported as disabled are listed; a pass whose query throws counts as
            // enabled and is left out.
            Strs(w, KnownPasses.Where(p => !Safe(() => m.GetShaderPassEnabled(p), true)).ToArray());

            var floats = new List<(string, float)>();
            var ints = new List<(string, int)>();
            var colors = new List<(string, Color)>();
            var vectors = new List<(string, Vector4)>();
            var matrices = new List<(string, Matrix4x4)>();
            // taken ensures each property name is written only once, in the first list that claims
            // it: shader-declared typed values first, then arrays, then the material's own floats,
            // ints, vectors and matrices, and finally KnownFloats.
            var taken = new HashSet<string>();
            // declared holds every shader property name, so the array search below only looks at
            // the known arrays and at names the shader doesn't declare.
            var declared = new HashSet<string>();
            if (shader != null)
            {
                for (int i = 0; i < shader.GetPropertyCount(); i++)
                {
                    var name = shader.GetPropertyName(i);
                    declared.Add(name);
                    // Texture-typed shader properties are marked as taken here as well, but they
                    // are written only through the texture list.
                    if (!taken.Add(name)) continue;
                    switch (shader.GetPropertyType(i))
                    {
                        case ShaderPropertyType.Color: colors.Add((name, m.GetColor(name))); break;
                        case ShaderPropertyType.Vector: vectors.Add((name, m.GetVector(name))); break;
                        case ShaderPropertyType.Float:
                        case ShaderPropertyType.Range: floats.Add((name, m.GetFloat(name))); break;
                        case ShaderPropertyType.Int: ints.Add((name, m.GetInteger(name))); break;
                    }
                }
            }

            // Arrays: the known ones, and any float, vector or matrix the shader doesn't declare.
            var undeclaredFloats = Names(m, MaterialPropertyType.Float).Where(n => !declared.Contains(n)).ToList();
            var undeclaredVectors = Names(m, MaterialPropertyType.Vector).Where(n => !declared.Contains(n)).ToList();
            var undeclaredMatrices = Names(m, MaterialPropertyType.Matrix).Where(n => !declared.Contains(n)).ToList();
            var floatArrays = new List<(string, float[])>();
            var vectorArrays = new List<(string, Vector4[])>();
            var matrixArrays = new List<(string, Matrix4x4[])>();
            foreach (var name in KnownArrays.Concat(undeclaredFloats).Concat(undeclaredVectors).Concat(undeclaredMatrices).Distinct())
            {
                bool isArray = false;
                var floatArray = Safe(() => m.GetFloatArray(name));
                // A value counts as an array only with more than one element. A one-element or
                // missing array leaves the name free for the scalar lists below.
                if (floatArray != null && floatArray.Length > 1) { floatArrays.Add((name, floatArray)); isArray = true; }
                var vectorArray = Safe(() => m.GetVectorArray(name));
                if (vectorArray != null && vectorArray.Length > 1) { vectorArrays.Add((name, vectorArray)); isArray = true; }
                var matrixArray = Safe(() => m.GetMatrixArray(name));
                if (matrixArray != null && matrixArray.Length > 1) { matrixArrays.Add((name, matrixArray)); isArray = true; }
                if (isArray) taken.Add(name);
            }

            // These pick up material values that the shader doesn't declare and that aren't
            // arrays.
            foreach (var name in Names(m, MaterialPropertyType.Float))
                if (taken.Add(name)) floats.Add((name, m.GetFloat(name)));
            foreach (var name in Names(m, MaterialPropertyType.Int))
                if (taken.Add(name)) ints.Add((name, m.GetInteger(name)));
            foreach (var name in Names(m, MaterialPropertyType.Vector))
                if (taken.Add(name)) vectors.Add((name, m.GetVector(name)));
            foreach (var name in Names(m, MaterialPropertyType.Matrix))
                if (taken.Add(name)) matrices.Add((name, m.GetMatrix(name)));
            // KnownFloats are always written unless already taken, with 0 when the read throws.
            foreach (var name in KnownFloats)
                if (taken.Add(name)) floats.Add((name, Safe(() => m.GetFloat(name), 0f)));

            w.Write(floats.Count);
            foreach (var (n, v) in floats) { Str(w, n); w.Write(v); }
            w.Write(ints.Count);
            foreach (var (n, v) in ints) { Str(w, n); w.Write(v); }
            w.Write(colors.Count);
            foreach (var (n, v) in colors) { Str(w, n); Col(w, v); }
            w.Write(vectors.Count);
            foreach (var (n, v) in vectors) { Str(w, n); V4(w, v); }
            w.Write(matrices.Count);
            foreach (var (n, v) in matrices) { Str(w, n); Mat(w, v); }
            w.Write(textures.Count);
            foreach (var (n, texture, scale, offset) in textures) { Str(w, n); w.Write(texture); V2(w, scale); V2(w, offset); }
            w.Write(floatArrays.Count);
            foreach (var (n, arr) in floatArrays) { Str(w, n); Floats(w, arr); }
            w.Write(vectorArrays.Count);
            foreach (var (n, arr) in vectorArrays)
            {
                Str(w, n);
                w.Write(arr.Length);
                foreach (var v in arr) V4(w, v);
            }
            w.Write(matrixArrays.Count);
            foreach (var (n, arr) in matrixArrays)
            {
                Str(w, n);
                w.Write(arr.Length);
                foreach (var v in arr) Mat(w, v);
            }
        }

        /// <summary>
        /// Gives an empty array instead of null or an exception, so callers can enumerate it
        /// directly.
        /// </summary>
        static string[] Names(Material m, MaterialPropertyType type)
        {
            try { return m.GetPropertyNames(type) ?? Array.Empty<string>(); }
            catch { return Array.Empty<string>(); }
        }

        static bool WriteMesh(BinaryWriter w, Mesh mesh, out string why)
        {
            why = null;
            // The name is written for both kinds, before the flag that says which kind follows.
            Str(w, mesh.name);
            // An unreadable mesh, for example one sealed by Seal outside a capture, can't have its
            // buffers read. Only its name and counts are kept, so Build can find it again among
            // the loaded meshes.
            if (!mesh.isReadable)
            {
                if (string.IsNullOrEmpty(mesh.name))
                {
                    why = "an unreadable mesh without a name can't be found again";
                    return false;
                }
                w.Write(true);
                w.Write(mesh.vertexCount);
                w.Write(mesh.subMeshCount);
                return true;
            }
            w.Write(false);
            var attributes = mesh.GetVertexAttributes();
            // The read-only snapshot is disposed when the block ends, and the vertex and index
            // buffers are copied out as bytes before then.
            using (var array = Mesh.AcquireReadOnlyMeshData(mesh))
            {
                var data = array[0];
                w.Write(data.vertexCount);
                w.Write(attributes.Length);
                // The stream count is one past the highest stream any attribute uses. Attributes
                // on streams 0 and 2 give 3 streams, and stream 1, with stride 0, is written as an
                // empty array.
                int streams = 0;
                foreach (var a in attributes)
                {
                    w.Write((int)a.attribute);
                    w.Write((int)a.format);
                    w.Write(a.dimension);
                    w.Write(a.stream);
                    streams = Mathf.Max(streams, a.stream + 1);
                }
                w.Write(streams);
                for (int s = 0; s < streams; s++)
                {
                    var bytes = data.GetVertexBufferStride(s) > 0 ? data.GetVertexData<byte>(s).ToArray() : Array.Empty<byte>();
                    w.Write(bytes.Length);
                    w.Write(bytes);
                }
                w.Write((int)data.indexFormat);
                // Indices are copied as raw bytes in the mesh's own index format, 2 or 4 bytes
                // each.
                var indices = data.GetIndexData<byte>().ToArray();
                w.Write(indices.Length);
                w.Write(indices);
                w.Write(data.subMeshCount);
                for (int i = 0; i < data.subMeshCount; i++)
                {
                    var sm = data.GetSubMesh(i);
                    w.Write(sm.indexStart);
                    w.Write(sm.indexCount);
                    w.Write((int)sm.topology);
                    w.Write(sm.baseVertex);
                    w.Write(sm.firstVertex);
                    w.Write(sm.vertexCount);
                    // Submesh and mesh bounds are written as centre and extents; ReadMesh doubles
                    // the extents back into a size.
                    V3(w, sm.bounds.center);
                    V3(w, sm.bounds.extents);
                }
            }
            V3(w, mesh.bounds.center);
            V3(w, mesh.bounds.extents);
            return true;
        }

        // ---- reading ----

        /// <summary>
        /// Reads a cached model's file into plain data, without making any Unity object - so it
        /// can run off the main thread. Throws when the file isn't one of these, was written for
        /// another key, or is cut off.
        /// </summary>
        public static ModelData Read(byte[] bytes, string key)
        {
            // Runs on Lookup's worker task, so it makes no Unity objects and fills in only plain
            // data.
            using var ms = new MemoryStream(bytes, false);
            using var r = new BinaryReader(ms, Encoding.UTF8);
            // Magic, version and key are checked in that order before anything else is parsed.
            // Each mismatch throws with its own message, which Lookup logs.
            if (r.ReadInt32() != Magic) throw new InvalidDataException("not a model file");
            if (r.ReadInt32() != FormatVersion) throw new InvalidDataException("another format version");
            if (r.ReadString() != key) throw new InvalidDataException("made for another craft file or game version");
            var d = new ModelData
            {
                GearHeight = r.ReadSingle(), Length = r.ReadSingle(), Span = r.ReadSingle(), Height = r.ReadSingle(),
                HasGear = r.ReadBoolean(), SourceRenderers = r.ReadInt32(), Renderers = r.ReadInt32(),
                GearRenderers = r.ReadInt32(), Materials = r.ReadInt32(), Vertices = r.ReadInt32(),
                Unmerged = r.ReadInt32(), Skipped = r.ReadInt32(), Lights = r.ReadInt32(), Boxes = r.ReadInt32(),
                TextMaterials = r.ReadInt32(),
            };
            d.WindowSource = ReadStr(r);
            // Count rejects negatives and anything over 2^28, so a corrupt length fails fast
            // instead of looping or allocating huge arrays.
            int lights = Count(r);
            for (int i = 0; i < lights; i++)
                d.Groups.Add(new LightGroupInfo { Gear = r.ReadBoolean(), Color = ReadCol(r), Count = r.ReadInt32(), Blink = ReadFloats(r) });

            // ---- textures ----
            int nTex = Count(r);
            for (int t = 0; t < nTex; t++)
            {
                // The kind decides which fields follow, mirroring WriteTexture's three branches.
                var tr = new TextureRec { Kind = r.ReadInt32() };
                if (tr.Kind == TextureRec.Paint)
                {
                    tr.Style = r.ReadInt32();
                }
                else if (tr.Kind == TextureRec.Embedded)
                {
                    tr.Name = ReadStr(r); tr.Width = r.ReadInt32(); tr.Height = r.ReadInt32();
                    tr.Format = r.ReadInt32(); tr.Mips = r.ReadInt32(); tr.Linear = r.ReadBoolean();
                    tr.Filter = r.ReadInt32(); tr.WrapU = r.ReadInt32(); tr.WrapV = r.ReadInt32(); tr.WrapW = r.ReadInt32();
                    tr.Aniso = r.ReadInt32();
                    tr.Data = ReadBytes(r);
                }
                else if (tr.Kind == TextureRec.ByName)
                {
                    tr.Name = ReadStr(r); tr.Type = ReadStr(r); tr.Width = r.ReadInt32(); tr.Height = r.ReadInt32();
                }
                else throw new InvalidDataException("unknown texture kind");
                d.Textures.Add(tr);
            }

            // ---- materials ----
            int nMat = Count(r);
            for (int m = 0; m < nMat; m++)
                d.MaterialList.Add(ReadMaterial(r));

            // ---- meshes ----
            int nMesh = Count(r);
            for (int m = 0; m < nMesh; m++)
                d.Meshes.Add(ReadMesh(r));

            // ---- tree ----
            int nNodes = Count(r);
            for (int n = 0; n < nNodes; n++)
            {
                var node = new NodeRec { Parent = r.ReadInt32(), Name = ReadStr(r), Layer = r.ReadInt32(),
                    Active = r.ReadBoolean(), Position = ReadV3(r), Rotation = ReadQuat(r), Scale = ReadV3(r),
                    Mesh = r.ReadInt32() };
                // Enforces the rule NodeRec states. Node 0 may have any negative parent, and every
                // later node needs a parent between 0 and n-1. For example, node 3 with parent 3
                // or -1 is rejected; with parent 2 it is accepted.
                if (node.Parent >= n || (n > 0 && node.Parent < 0)) throw new InvalidDataException("bad object tree");
                node.HasRenderer = r.ReadBoolean();
                if (node.HasRenderer)
                {
                    node.RendererEnabled = r.ReadBoolean();
                    node.Shadows = r.ReadInt32();
                    node.Receive = r.ReadBoolean();
                    node.LightProbes = r.ReadInt32();
                    node.ReflectionProbes = r.ReadInt32();
                    node.Materials = new int[Count(r)];
                    for (int i = 0; i < node.Materials.Length; i++) node.Materials[i] = r.ReadInt32();
                }
                int boxes = Count(r);
                for (int b = 0; b < boxes; b++)
                    node.Boxes.Add((ReadV3(r), ReadV3(r), r.ReadBoolean(), r.ReadBoolean()));
                d.Nodes.Add(node);
            }
            // An empty tree is rejected, since Build takes node 0 as the prefab root.
            if (d.Nodes.Count == 0) throw new InvalidDataException("no objects");
            bool hasLayout = r.ReadBoolean();
            if (hasLayout)
            {
                var lay = new LayoutRec();
                int points = Count(r);
                for (int p = 0; p < points; p++) lay.Points.Add(new GlowPoint { Local = ReadV3(r), Kind = (GlowKind)r.ReadInt32(), FromCraft = r.ReadBoolean(), Normal = ReadV3(r), Size = r.ReadSingle() });
                lay.FromCraft = r.ReadInt32();
                lay.HasBurner = r.ReadBoolean();
                lay.Windows = r.ReadInt32();
                lay.HasPanes = r.ReadBoolean();
                if (lay.HasPanes)
                {
                    lay.WindowSize = r.ReadSingle();
                    lay.Glyphs = r.ReadInt32();
                    lay.Quads = r.ReadInt32();
                    int n = Count(r);
                    for (int i = 0; i < n; i++) lay.Panes.Add((r.ReadInt32(), r.ReadInt32(), r.ReadBoolean(), ReadV3(r), ReadV3(r)));
                }
                d.Layout = lay;
            }
            // The engine block follows the layout block, matching Write's order.
            if (r.ReadBoolean())
            {
                // A null offsets array, written as -1, becomes an empty one here.
                var e = new EngineLayout { Centre = ReadV3(r), Offsets = ReadFloats(r) ?? Array.Empty<float>() };
                e.Secondary = new bool[Count(r)];
                for (int i = 0; i < e.Secondary.Length; i++) e.Secondary[i] = r.ReadBoolean();
                e.VortexHalf = r.ReadSingle();
                e.HalfSpan = r.ReadSingle();
                e.Source = ReadStr(r);
                d.Engines = e;
            }
            // The trailing magic must come next; a missing or different value means the file was
            // cut short or misparsed.
            if (r.ReadInt32() != Magic) throw new InvalidDataException("cut off");
            return d;
        }

        /// <summary>
        /// Reads the fields WriteMaterial wrote, list by list in the same order; each list starts
        /// with its count.
        /// </summary>
        static MaterialRec ReadMaterial(BinaryReader r)
        {
            var m = new MaterialRec
            {
                Name = ReadStr(r), Shader = ReadStr(r), Queue = r.ReadInt32(), Keywords = ReadStrs(r),
                Instancing = r.ReadBoolean(), GiFlags = r.ReadInt32(), DoubleSidedGI = r.ReadBoolean(),
                RenderType = ReadStr(r), DisabledPasses = ReadStrs(r),
            };
            int n = Count(r);
            for (int i = 0; i < n; i++) m.Floats.Add((ReadStr(r), r.ReadSingle()));
            n = Count(r);
            for (int i = 0; i < n; i++) m.Ints.Add((ReadStr(r), r.ReadInt32()));
            n = Count(r);
            for (int i = 0; i < n; i++) m.Colors.Add((ReadStr(r), ReadCol(r)));
            n = Count(r);
            for (int i = 0; i < n; i++) m.Vectors.Add((ReadStr(r), ReadV4(r)));
            n = Count(r);
            for (int i = 0; i < n; i++) m.Matrices.Add((ReadStr(r), ReadMat(r)));
            n = Count(r);
            for (int i = 0; i < n; i++) m.Textures.Add((ReadStr(r), r.ReadInt32(), ReadV2(r), ReadV2(r)));
            n = Count(r);
            for (int i = 0; i < n; i++) m.FloatArrays.Add((ReadStr(r), ReadFloats(r)));
            n = Count(r);
            for (int i = 0; i < n; i++)
            {
                var name = ReadStr(r); var value = new Vector4[Count(r)];
                for (int j = 0; j < value.Length; j++) value[j] = ReadV4(r);
                m.VectorArrays.Add((name, value));
            }
            n = Count(r);
            for (int i = 0; i < n; i++)
            {
                var name = ReadStr(r); var value = new Matrix4x4[Count(r)];
                for (int j = 0; j < value.Length; j++) value[j] = ReadMat(r);
                m.MatrixArrays.Add((name, value));
            }
            return m;
        }

        static MeshRec ReadMesh(BinaryReader r)
        {
            // External tells whether only the counts or the full buffers follow.
            var rec = new MeshRec { Name = ReadStr(r), External = r.ReadBoolean() };
            if (rec.External)
            {
                // Counted so a same-named mesh of another shape isn't taken for it (the lookup
                // itself happens in Build).
                rec.VertexCount = r.ReadInt32();
                rec.SubMeshCount = r.ReadInt32();
                return rec;
            }
            // Each attribute is rebuilt from its four ints: attribute, format, dimension and
            // stream.
            rec.VertexCount = r.ReadInt32();
            rec.Attributes = new VertexAttributeDescriptor[Count(r)];
            for (int i = 0; i < rec.Attributes.Length; i++)
                rec.Attributes[i] = new VertexAttributeDescriptor((VertexAttribute)r.ReadInt32(), (VertexAttributeFormat)r.ReadInt32(), r.ReadInt32(), r.ReadInt32());
            // One byte array per stream, empty for streams no attribute fills.
            rec.Streams = new byte[Count(r)][];
            for (int i = 0; i < rec.Streams.Length; i++) rec.Streams[i] = ReadBytes(r);
            rec.IndexFormat = r.ReadInt32();
            rec.Indices = ReadBytes(r);
            rec.SubMeshCount = Count(r);
            rec.SubMeshes = new SubMeshDescriptor[rec.SubMeshCount];
            for (int i = 0; i < rec.SubMeshCount; i++)
            {
                // Bounds are written as centre and extents.
                var sm = new SubMeshDescriptor(r.ReadInt32(), r.ReadInt32(), (MeshTopology)r.ReadInt32())
                {
                    baseVertex = r.ReadInt32(), firstVertex = r.ReadInt32(), vertexCount = r.ReadInt32(),
                };
                // C# evaluates the arguments left to right, so the first vector is the centre and
                // the second the extents, doubled into the size that Bounds expects.
                sm.bounds = new Bounds(ReadV3(r), ReadV3(r) * 2f);
                rec.SubMeshes[i] = sm;
            }
            // Mesh bounds follow the last submesh and use the same centre-and-extents form.
            rec.Bounds = new Bounds(ReadV3(r), ReadV3(r) * 2f);
            return rec;
        }

        /// <summary>
        /// Turns a read-back model into the template an instance is cut from. Everything it makes
        /// is added to <paramref name="made"/>, so a failure part way can be cleaned up.
        /// </summary>
        public static AirlinerTemplate Build(ModelData d, string craft, Transform staging, List<UnityEngine.Object> made)
        {
            // Builds in dependency order: textures, then the materials that point at them, then
            // meshes, then the tree that uses both. Each texture, material and mesh it creates,
            // and the root object, is added to made as soon as it exists.
            var asm = new Asm();
            if (d == null) throw new InvalidOperationException("no model data");
            if (staging == null) throw new InvalidOperationException("nowhere to put the model");

            // ---- textures ----
            var textures = new Texture[d.Textures.Count];
            // The by-name table is built once, on the first by-name texture, from every named
            // Texture object Unity holds, and is reused for the rest.
            Dictionary<string, List<Texture>> byName = null;
            for (int t = 0; t < textures.Length; t++)
            {
                var rec = d.Textures[t];
                // Paint arrays are fetched from the game by style; a missing one throws and fails
                // the whole build.
                if (rec.Kind == TextureRec.Paint)
                {
                    textures[t] = Assets.Scripts.Game.Instance.PaintTextureManager.GetTextureArray((Assets.Scripts.Craft.Paint.PaintStyle)rec.Style);
                    if (textures[t] == null) throw new Exception($"the paint texture array {(Assets.Scripts.Craft.Paint.PaintStyle)rec.Style} isn't there");
                    continue;
                }
                if (rec.Kind == TextureRec.Embedded)
                {
                    // The texture is created with the stored size, format, mip count and colour
                    // space, so LoadRawTextureData receives data laid out as it was read; Unity
                    // throws when the data is too short for that layout.
                    var tex = new Texture2D(rec.Width, rec.Height, (TextureFormat)rec.Format, rec.Mips, rec.Linear) { name = rec.Name };
                    tex.filterMode = (FilterMode)rec.Filter;
                    tex.anisoLevel = rec.Aniso;
                    tex.wrapModeU = (TextureWrapMode)rec.WrapU;
                    tex.wrapModeV = (TextureWrapMode)rec.WrapV;
                    tex.wrapModeW = (TextureWrapMode)rec.WrapW;
                    made.Add(tex);
                    tex.LoadRawTextureData(rec.Data);
                    // Applies without recalculating mips and releases the CPU copy, so the texture
                    // is no longer readable after upload.
                    tex.Apply(false, true);
                    textures[t] = tex;
                    continue;
                }
                // Named rather than embedded: a texture this mod doesn't own, found among the
                // loaded ones by name, type and size.
                if (byName == null)
                {
                    byName = new Dictionary<string, List<Texture>>();
                    foreach (var tex in Resources.FindObjectsOfTypeAll<Texture>())
                    {
                        if (tex == null) continue;
                        var key = tex.name;
                        if (string.IsNullOrEmpty(key)) continue;
                        if (!byName.TryGetValue(key, out var list)) byName[key] = list = new List<Texture>();
                        list.Add(tex);
                    }
                }
                // Of the textures with the stored name, the first whose type name, width and
                // height all match is used; if none matches, the build throws.
                textures[t] = byName.TryGetValue(rec.Name, out var candidates)
                    ? candidates.FirstOrDefault(c => c.GetType().Name == rec.Type && c.width == rec.Width && c.height == rec.Height)
                    : null;
                if (textures[t] == null) throw new Exception($"texture '{rec.Name}' isn't loaded");
            }

            // ---- materials ----
            asm.materials = new Material[d.MaterialList.Count];
            var shaders = new Dictionary<string, Shader>();
            for (int m = 0; m < asm.materials.Length; m++)
            {
                var rec = d.MaterialList[m];
                // Shaders are looked up once per name per build. A failed lookup is cached as null
                // and throws for each material that needs that shader.
                if (!shaders.TryGetValue(rec.Shader, out var shader))
                {
                    // Tries Shader.Find first, then searches every loaded shader for the exact
                    // name.
                    shader = Shader.Find(rec.Shader) ?? Resources.FindObjectsOfTypeAll<Shader>().FirstOrDefault(s => s != null && s.name == rec.Shader);
                    shaders[rec.Shader] = shader;
                }
                if (shader == null) throw new Exception($"shader '{rec.Shader}' isn't loaded");
                var mat = new Material(shader) { name = rec.Name };
                made.Add(mat);
                // Arrays are set before scalar values. WriteMaterial puts each property name in
                // only one list, so neither overwrites the other.
                if (!string.IsNullOrEmpty(rec.RenderType)) mat.SetOverrideTag("RenderType", rec.RenderType);
                foreach (var (n, arr) in rec.FloatArrays) mat.SetFloatArray(n, arr);
                foreach (var (n, arr) in rec.VectorArrays) mat.SetVectorArray(n, arr);
                foreach (var (n, arr) in rec.MatrixArrays) mat.SetMatrixArray(n, arr);
                foreach (var (n, v) in rec.Floats) mat.SetFloat(n, v);
                foreach (var (n, v) in rec.Ints) mat.SetInteger(n, v);
                foreach (var (n, v) in rec.Colors) mat.SetColor(n, v);
                foreach (var (n, v) in rec.Vectors) mat.SetVector(n, v);
                foreach (var (n, v) in rec.Matrices) mat.SetMatrix(n, v);
                foreach (var (n, texture, scale, offset) in rec.Textures)
                {
                    // A texture index past the table throws, and -1 clears the slot.
                    if (texture >= textures.Length) throw new InvalidDataException("bad texture index");
                    mat.SetTexture(n, texture >= 0 ? textures[texture] : null);
                    // Tiling is set only when the shader has the property and the tiling differs
                    // from scale 1 and offset 0.
                    if (mat.HasProperty(n) && (scale != Vector2.one || offset != Vector2.zero)) { mat.SetTextureScale(n, scale); mat.SetTextureOffset(n, offset); }
                }
                // The stored keywords replace whatever the new material had. Passes that were
                // disabled at write time are disabled again.
                mat.shaderKeywords = rec.Keywords ?? Array.Empty<string>();
                mat.enableInstancing = rec.Instancing;
                mat.globalIlluminationFlags = (MaterialGlobalIlluminationFlags)rec.GiFlags;
                mat.doubleSidedGI = rec.DoubleSidedGI;
                if (rec.DisabledPasses != null) foreach (var p in rec.DisabledPasses) mat.SetShaderPassEnabled(p, false);
                // Before the queue, so the queue written last is the one that's kept.
                if (rec.Name != null && rec.Name.EndsWith(" (AirTraffic lit windows)"))
                    CabinPanes.DepthTestLikeTheWorld(mat);
                mat.renderQueue = rec.Queue;
                asm.materials[m] = mat;
            }

            // ---- meshes ----
            asm.meshes = new Mesh[d.Meshes.Count];
            Mesh[] loaded = null;
            for (int m = 0; m < asm.meshes.Length; m++)
            {
                var rec = d.Meshes[m];
                if (rec.External)
                {
                    // Loaded meshes are listed once, on the first external mesh.
                    loaded ??= Resources.FindObjectsOfTypeAll<Mesh>();
                    // An external mesh must match the stored name, vertex count and submesh count,
                    // or the build fails.
                    asm.meshes[m] = loaded.FirstOrDefault(x => x != null && x.name == rec.Name && x.vertexCount == rec.VertexCount && x.subMeshCount == rec.SubMeshCount) ?? throw new Exception($"mesh '{rec.Name}' isn't loaded");
                }
                else asm.meshes[m] = MakeMesh(rec, made);
            }

            // ---- tree ----
            asm.nodes = new Transform[d.Nodes.Count];
            for (int n = 0; n < asm.nodes.Length; n++)
            {
                var rec = d.Nodes[n];
                var go = new GameObject(rec.Name) { layer = rec.Layer };
                if (n == 0) made.Add(go);                                       // children follow by hierarchy
                var tr = go.transform;
                // Read guarantees that rec.Parent is an earlier node, so its transform already
                // exists. Passing false keeps the stored values local to the parent.
                tr.SetParent(n == 0 ? staging : asm.nodes[rec.Parent], false);
                tr.localPosition = rec.Position;
                tr.localRotation = rec.Rotation;
                tr.localScale = rec.Scale;
                asm.nodes[n] = tr;
                // A mesh index of -1 means the node had no filter.
                if (rec.Mesh >= 0) go.AddComponent<MeshFilter>().sharedMesh = asm.mesh(rec.Mesh);
                if (rec.HasRenderer)
                {
                    var mr = go.AddComponent<MeshRenderer>();
                    // A material index of -1 becomes an empty slot, so every slot keeps its
                    // position.
                    mr.sharedMaterials = rec.Materials.Select(asm.material).ToArray();
                    mr.shadowCastingMode = (ShadowCastingMode)rec.Shadows;
                    mr.receiveShadows = rec.Receive;
                    mr.lightProbeUsage = (LightProbeUsage)rec.LightProbes;
                    mr.reflectionProbeUsage = (ReflectionProbeUsage)rec.ReflectionProbes;
                    mr.enabled = rec.RendererEnabled;
                }
                foreach (var (center, size, active, trigger) in rec.Boxes)
                {
                    var bc = go.AddComponent<BoxCollider>();
                    bc.center = center; bc.size = size; bc.isTrigger = trigger; bc.enabled = active;
                }
            }
            // Active states are applied in a second pass, after every node and component exists.
            for (int n = 0; n < asm.nodes.Length; n++) asm.nodes[n].gameObject.SetActive(d.Nodes[n].Active);

            // Source is left null; the counts, sizes, window source and engine layout are copied
            // from the file.
            var template = new AirlinerTemplate
            {
                Craft = craft, Prefab = asm.nodes[0].gameObject, Source = null,
                GearHeight = d.GearHeight, Length = d.Length, Span = d.Span, Height = d.Height,
                HasGear = d.HasGear,
                SourceRenderers = d.SourceRenderers, Renderers = d.Renderers, GearRenderers = d.GearRenderers,
                Materials = d.Materials, Vertices = d.Vertices, Unmerged = d.Unmerged, Skipped = d.Skipped,
                Lights = d.Lights, Boxes = d.Boxes, TextMaterials = d.TextMaterials, WindowSource = d.WindowSource,
                Engines = d.Engines,
            };
            template.LightGroups.AddRange(d.Groups);
            // The template always gets a layout, empty when the file had none. Panes stays null
            // unless the file holds at least one pane mesh.
            template.Layout = new LightLayout();
            if (d.Layout != null)
            {
                template.Layout.Points.AddRange(d.Layout.Points);
                template.Layout.FromCraft = d.Layout.FromCraft;
                template.Layout.HasBurner = d.Layout.HasBurner;
                template.Layout.Windows = d.Layout.Windows;
                if (d.Layout.HasPanes)
                {
                    var panes = new CabinPanes { WindowSize = d.Layout.WindowSize, Glyphs = d.Layout.Glyphs, Quads = d.Layout.Quads };
                    foreach (var (mesh, material, glyph, centre, normal) in d.Layout.Panes)
                        panes.Meshes.Add(new PaneMesh { Mesh = asm.mesh(mesh), Material = asm.material(material), Glyph = glyph, Centre = centre, Normal = normal });
                    template.Layout.Panes = panes.Meshes.Count > 0 ? panes : null;
                }
            }
            return template;
        }

        static Mesh MakeMesh(MeshRec rec, List<UnityEngine.Object> made)
        {
            var mesh = new Mesh { name = rec.Name };
            made.Add(mesh);
            // One writable mesh-data block. It is applied to the mesh on success and disposed in
            // finally on failure, so the native buffer is freed either way.
            var data = Mesh.AllocateWritableMeshData(1);
            bool done = false;
            const MeshUpdateFlags flags = MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontRecalculateBounds;
            try
            {
                var d = data[0];
                // The vertex layout from the file sets each stream's size, and a stored stream
                // whose length differs from that size is rejected. Empty streams are left
                // untouched.
                d.SetVertexBufferParams(rec.VertexCount, rec.Attributes);
                for (int i = 0; i < rec.Streams.Length; i++)
                    if (rec.Streams[i].Length != 0)
                    {
                        var buffer = d.GetVertexData<byte>(i);
                        if (buffer.Length != rec.Streams[i].Length) throw new InvalidDataException("vertex data doesn't fit its layout");
                        buffer.CopyFrom(rec.Streams[i]);
                    }
                var indexFormat = (IndexFormat)rec.IndexFormat;
                int indexSize = indexFormat == IndexFormat.UInt32 ? 4 : 2;
                // The index count comes from the byte length: 600 bytes give 300 indices in UInt16
                // and 150 in UInt32.
                d.SetIndexBufferParams(rec.Indices.Length / indexSize, indexFormat);
                var indices = d.GetIndexData<byte>();
                if (indices.Length != rec.Indices.Length) throw new InvalidDataException("index data doesn't fit");
                indices.CopyFrom(rec.Indices);
                d.subMeshCount = rec.SubMeshCount;
                // The flags skip index validation, the mesh-user notification and bounds
                // recalculation; the stored bounds are set afterwards instead.
                for (int i = 0; i < rec.SubMeshCount; i++) d.SetSubMesh(i, rec.SubMeshes[i], flags);
                Mesh.ApplyAndDisposeWritableMeshData(data, mesh, flags);
                done = true;
            }
            finally { if (!done) data.Dispose(); }
            // The written bounds stand in for recalculated ones.
            mesh.bounds = rec.Bounds;
            // Uploads the mesh and releases its CPU copy, so rebuilt meshes are unreadable like
            // sealed ones.
            mesh.UploadMeshData(true);
            return mesh;
        }

        /// <summary>
        /// Runs f and returns its value, or fallback when it throws.
        /// </summary>
        static T Safe<T>(Func<T> f, T fallback = default) { try { return f(); } catch { return fallback; } }

        // ---- small helpers ----

        static void Str(BinaryWriter w, string s) => w.Write(s ?? "");
        /// <summary>
        /// Strings are length-prefixed UTF-8 through BinaryWriter. Str writes null as empty, so a
        /// null comes back as "".
        /// </summary>
        static string ReadStr(BinaryReader r) => r.ReadString();

        /// <summary>
        /// A null array is written as zero strings and reads back as an empty array.
        /// </summary>
        static void Strs(BinaryWriter w, string[] s)
        {
            s ??= Array.Empty<string>();
            w.Write(s.Length);
            foreach (var v in s) Str(w, v);
        }

        static string[] ReadStrs(BinaryReader r)
        {
            var s = new string[Count(r)];
            for (int i = 0; i < s.Length; i++) s[i] = r.ReadString();
            return s;
        }

        static void Floats(BinaryWriter w, float[] f)
        {
            // -1 marks an absent array.
            w.Write(f == null ? -1 : f.Length);
            if (f != null) foreach (var v in f) w.Write(v);
        }

        static float[] ReadFloats(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 0) return null;                                  // absent, not empty
            // A float array longer than 2^24 elements is rejected as corrupt.
            if (n > 1 << 24) throw new InvalidDataException("bad length");
            var f = new float[n];
            for (int i = 0; i < n; i++) f[i] = r.ReadSingle();
            return f;
        }

        /// <summary>
        /// A short read means the file ended inside the array.
        /// </summary>
        static byte[] ReadBytes(BinaryReader r)
        {
            int n = Count(r);
            var bytes = r.ReadBytes(n);
            if (bytes.Length != n) throw new InvalidDataException("cut off");
            return bytes;
        }

        /// <summary>
        /// List and array lengths are read through here, allowing 0 to 2^28; float arrays have
        /// their own check.
        /// </summary>
        static int Count(BinaryReader r)
        {
            int n = r.ReadInt32();
            if (n < 0 || n > 1 << 28) throw new InvalidDataException("bad length");
            return n;
        }

        static void V2(BinaryWriter w, Vector2 v) { w.Write(v.x); w.Write(v.y); }
        static void V3(BinaryWriter w, Vector3 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); }
        static void V4(BinaryWriter w, Vector4 v) { w.Write(v.x); w.Write(v.y); w.Write(v.z); w.Write(v.w); }
        static void Col(BinaryWriter w, Color c) { w.Write(c.r); w.Write(c.g); w.Write(c.b); w.Write(c.a); }
        static void Quat(BinaryWriter w, Quaternion q) { w.Write(q.x); w.Write(q.y); w.Write(q.z); w.Write(q.w); }
        /// <summary>
        /// All 16 elements in the indexer's order; ReadMat fills them back in the same order.
        /// </summary>
        static void Mat(BinaryWriter w, Matrix4x4 m)
        {
            for (int i = 0; i < 16; i++) w.Write(m[i]);
        }
        static Vector2 ReadV2(BinaryReader r) => new Vector2(r.ReadSingle(), r.ReadSingle());
        static Vector3 ReadV3(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        static Vector4 ReadV4(BinaryReader r) => new Vector4(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        static Color ReadCol(BinaryReader r) => new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        static Quaternion ReadQuat(BinaryReader r) => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        static Matrix4x4 ReadMat(BinaryReader r)
        {
            var m = new Matrix4x4();
            for (int i = 0; i < 16; i++) m[i] = r.ReadSingle();
            return m;
        }

        /// <summary>The materials and meshes made by <see cref="Build"/>, looked up by their index
        /// in the file (-1 is none).</summary>
        sealed class Asm
        {
            /// <summary>
            /// Filled by Build section by section: materials and meshes before any node needs them,
            /// then the nodes.
            /// </summary>
            public Material[] materials;
            public Mesh[] meshes;
            public Transform[] nodes;

            /// <summary>
            /// A negative id means none and gives null; an id past the end is treated as a corrupt
            /// file and throws.
            /// </summary>
            internal Material material(int id)
            {
                if (id < 0) return null;
                if (id >= materials.Length) throw new InvalidDataException("bad material index");
                return materials[id];
            }

            internal Mesh mesh(int id)
            {
                if (id < 0) return null;
                if (id >= meshes.Length) throw new InvalidDataException("bad mesh index");
                return meshes[id];
            }
        }
    }
}
