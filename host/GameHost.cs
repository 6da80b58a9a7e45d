// The host: the game with BepInEx installed. It lays out a game folder, starts the stand-in game and the stand-in
// chainloader over BepInEx/plugins, and plays scenario commands as the player would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jundroo.Juicy.Widgets;
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Host
{
    public partial class GameHost
    {
        public string GameRoot { get; }

        /// <summary>
        /// The path is made absolute once, here, so Layout's delete and copies and
        /// Paths.SetGameRoot in Start all act on the same folder, whatever the current directory is
        /// later.
        /// </summary>
        public GameHost(string gameRoot) { GameRoot = Path.GetFullPath(gameRoot); }

        // The repository root: where Directory.Build.props is, above the host's own folder.
        public static string RepoRoot
        {
            get
            {
                // Walks up one parent at a time from the host's build output. At the filesystem
                // root Parent is null, the loop ends, and the exception below is thrown.
                for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                    if (File.Exists(Path.Combine(dir.FullName, "Directory.Build.props"))) return dir.FullName;
                throw new DirectoryNotFoundException("repository root not found above " + AppContext.BaseDirectory);
            }
        }

        // A fresh game folder with every built part in BepInEx/plugins/<part>/ (the DLL and its data/), or only the
        // parts named, as a player who installed only those.
        public void Layout(params string[] only)
        {
            // The whole previous folder goes, including BepInEx/config and UserData. Every run
            // therefore starts with default settings and no saved player data.
            if (Directory.Exists(GameRoot)) Directory.Delete(GameRoot, true);
            // Each subfolder of artifacts/plugins is one part, and its folder name is the part's
            // name. That name is matched case-sensitively against the names given in only, and is
            // reused as the folder under BepInEx/plugins.
            string built = Path.Combine(RepoRoot, "artifacts", "plugins");
            string plugins = Path.Combine(GameRoot, "BepInEx", "plugins");
            // With no arguments, only is empty and every part is copied.
            foreach (string part in Directory.GetDirectories(built))
                if (only.Length == 0 || Array.IndexOf(only, Path.GetFileName(part)) >= 0)
                foreach (string file in Directory.GetFiles(part, "*", SearchOption.AllDirectories))
                {
                    // For the part folder plugins/Foo and the file plugins/Foo/data/map.json, rel
                    // is data/map.json. The file then lands at BepInEx/plugins/Foo/data/map.json.
                    string rel = Path.GetRelativePath(part, file);
                    // The part's DLL, the libraries it ships beside it, and its data.
                    if (!rel.StartsWith("data") && Path.GetExtension(file) != ".dll") continue;
                    string to = Path.Combine(plugins, Path.GetFileName(part), rel);
                    // File.Copy creates no folders, so each target's folder is made first. Without
                    // the overwrite flag, Copy would throw on an existing file, and the delete
                    // above leaves none.
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(file, to);
                }
            // These folders are made even when no part was copied, so the BepInEx folder tree
            // always exists beside plugins.
            Directory.CreateDirectory(Path.Combine(GameRoot, "BepInEx", "config"));
            Directory.CreateDirectory(Path.Combine(GameRoot, "BepInEx", "cache"));
        }

        // Starts the game and BepInEx's chainloader, then shows the menu.
        public void Start()
        {
            // Order matters. Both resets come first, so a restart begins with an empty engine and
            // no PluginInfos. The paths are set before Chainloader.Start, which searches
            // Paths.PluginPath. The menu scene loads last, after the plug-in components exist.
            Engine.Reset();
            Chainloader.Reset();
            // Player data lives inside the game folder, so Layout's delete also clears it.
            Application.persistentDataPath = Path.Combine(GameRoot, "UserData");
            Application.consoleLogPath = PlayerLog.Start(Application.persistentDataPath);
            Paths.SetGameRoot(GameRoot);
            FlightWorld.Boot();
            Chainloader.Start();
            Engine.LoadScene(FlightWorld.MenuScene);
        }

        public void Play(IEnumerable<string> lines)
        {
            // Any exception stops the remaining lines here. Program.Main instead catches per line
            // and goes on.
            foreach (string line in lines) Execute(line);
        }

        public void Execute(string line)
        {
            List<string> words = Split(line);
            // Blank lines and lines whose first word starts with # do nothing and are not echoed.
            // Each case below indexes args directly, so a missing argument ends in
            // IndexOutOfRangeException.
            if (words.Count == 0 || words[0].StartsWith("#")) return;
            Console.WriteLine("> " + line.Trim());
            string[] args = words.Skip(1).ToArray();
            switch (words[0])
            {
                // config <guid> <section> <key> <value words>: words from the fourth on are joined
                // with single spaces. A value that needs other spacing must be quoted as one word.
                case "config": Config(args[0], args[1], args[2], string.Join(" ", args.Skip(3))); break;
                case "scene":
                    if (args[0] == "menu") Engine.LoadScene(FlightWorld.MenuScene);
                    else if (args[0] == "flight") FlightWorld.LoadFlight(args.Length > 1 ? args[1] : null);
                    else throw new ArgumentException("unknown scene " + args[0]);
                    break;
                case "craft":
                    // craft <name> [remote] [at x y z] [heading h] [speed s] [turn r]: the name
                    // must come first, but the keywords may come in any order. Vector and Number
                    // search for them and give null when absent. For example, craft Jet at 0 100 0
                    // speed 50 gives position (0,100,0), heading null and speed 50.
                    var craft = args.Contains("remote")
                        ? FlightWorld.RemoteCraft(args[0], Vector(args, "at"), Number(args, "heading"), Number(args, "speed"))
                        : FlightWorld.SeatPlayer(args[0], Vector(args, "at"), Number(args, "heading"), Number(args, "speed"));
                    // The pattern match on float? skips null, so the turn rate is set only when
                    // turn was given.
                    if (Number(args, "turn") is float turn) FlightWorld.SetTurnRate(craft, turn);
                    break;
                case "onfoot":
                    // With remote, the word after it names the character, and a missing at means
                    // the origin. Without remote, the player goes on foot at the position given,
                    // or null when at is absent.
                    if (args.Contains("remote")) FlightWorld.MoveRemoteCharacter(args[Array.IndexOf(args, "remote") + 1], Vector(args, "at") ?? Vector3.zero);
                    else FlightWorld.PlayerOnFoot(Vector(args, "at"));
                    break;
                // rpc <player> <type> <hex>: the type is a decimal byte, so anything above 255
                // throws OverflowException. The remaining words are concatenated before decoding,
                // so rpc Bob 7 0a ff 10 sends the bytes 0A FF 10.
                case "rpc": FlightWorld.ReceiveRpc(args[0], byte.Parse(args[1], CultureInfo.InvariantCulture), Hex(string.Concat(args.Skip(2)))); break;
                case "camera": FlightWorld.SelectCamera(args[0]); break;
                case "join":
                    // Words before at form the player's name, so join Ann Lee at 10 0 5 adds "Ann
                    // Lee" with a craft at (10,0,5). Without at, every word is the name and no
                    // craft is given.
                    int at = Array.IndexOf(args, "at");
                    var joined = FlightWorld.AddRemotePlayer(string.Join(" ", at < 0 ? args : args.Take(at)));
                    if (at >= 0) FlightWorld.GiveRemoteCraft(joined, Vector(args, "at").Value);
                    break;
                case "leave": FlightWorld.RemoveRemotePlayer(string.Join(" ", args)); break;
                case "time":
                    // The time is parsed as H:mm, so 18:30 becomes 18.5 hours. Forms such as 18:5
                    // or 25:00 fail to parse and throw.
                    TimeSpan t = TimeSpan.ParseExact(args[0], "h\\:mm", CultureInfo.InvariantCulture);
                    FlightWorld.SetTime((float)t.TotalHours);
                    break;
                case "weather": FlightWorld.SetWeather(string.Join(" ", args)); break;
                case "explode": FlightWorld.Explode(Vector(args, "at") ?? Vector3.zero); break;
                // shoot <rounds> <target words>: the count comes first, then the target's name.
                // The printed number is what Shoot returns.
                case "shoot": Console.WriteLine("  hit " + FlightWorld.Shoot(string.Join(" ", args.Skip(1)), int.Parse(args[0], CultureInfo.InvariantCulture)) + " rounds"); break;
                // origin needs by x y z. Without by, Vector gives null and Value throws
                // InvalidOperationException.
                case "origin": FlightWorld.ShiftOrigin(Vector(args, "by").Value); break;
                // The key name is matched against the Input System's Key enum ignoring case, so
                // key space is Key.Space. One engine frame runs before the next command.
                case "key": StandIn.Input.Press((Key)Enum.Parse(typeof(Key), args[0], true)); Engine.Frame(); break;
                case "click": Click(string.Join(" ", args)); break;
                case "type": Type(args[0], string.Join(" ", args.Skip(1))); break;
                // UnpatchAll with no id removes every Harmony patch from every owner, not only
                // patches made under "host". The plug-ins that Start loads again therefore patch a
                // clean game. The game folder and its config files stay as they were.
                case "restart": new HarmonyLib.Harmony("host").UnpatchAll(); Start(); break;
                case "server": ServerCommand(args); break;
                case "run": Engine.Run(float.Parse(args[0], CultureInfo.InvariantCulture)); break;
                case "dump": Console.Write(Dump(args.Length > 0 ? string.Join(" ", args) : null)); break;
                // In Program.Main this counts as a failed line, and the scenario goes on.
                default: throw new ArgumentException("unknown command " + words[0]);
            }
        }

        // As the .cfg file or the mod menu would: the entry's value from its text form.
        public static void Config(string guid, string section, string key, string value)
        {
            // A plug-in counts as present only if the chainloader loaded it and its component was
            // created. A plug-in whose constructor threw has a null Instance and is reported as
            // missing.
            if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info.Instance == null)
                throw new ArgumentException("no plug-in " + guid);
            var config = info.Instance.Config;
            var def = new ConfigDefinition(section, key);
            // The entry must already be bound by the plug-in. An unknown section or key gets a
            // message naming the plug-in, and no new setting is created.
            if (!config.ContainsKey(def)) throw new ArgumentException("no setting [" + section + "] " + key + " in " + guid);
            // The text is converted by the entry's own type converter, the same way a line of the
            // .cfg file would be read.
            config[def].SetSerializedValue(value);
        }

        // A click in the game's UI: a shown widget by its id or text; failing that, an action that a part publishes for
        // the mod menu (its BrasaTorActions), by its text.
        public static void Click(string text)
        {
            // A shown widget wins over a published action. Actions are matched by name ignoring
            // case, and only the first match runs.
            if (UiInput.Click(text)) return;
            foreach (var (_, name, action) in Actions())
                if (string.Equals(name, text, StringComparison.OrdinalIgnoreCase)) { action(); return; }
            throw new ArgumentException("nothing to click called " + text);
        }

        // Typing into a shown text box, slider or spinner of the game's UI, found by its id or its row's label.
        public static void Type(string target, string text)
        {
            // Returns normally only when UiInput.Type reports a target. Otherwise the line fails
            // with the target's name.
            if (!UiInput.Type(target, text)) throw new ArgumentException("nothing to type into called " + target);
        }

        static IEnumerable<(PluginInfo, string, Action)> Actions()
        {
            // Each plug-in may publish a public static BrasaTorActions property or field holding
            // rows. A row is a value tuple whose Item2 is the name and Item3 the Action; Item1 is
            // not read. A row of other types throws InvalidCastException.
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                if (Published(info, "BrasaTorActions") is IEnumerable actions)
                    foreach (object row in actions)
                        yield return (info, (string)Item(row, 1), (Action)Item(row, 2));
        }

        public static IEnumerable<(string Name, string Value)> Status(PluginInfo info)
        {
            // BrasaTorStatus may be the rows themselves or a parameterless delegate. The delegate
            // is called on each dump, so its rows are current. Rows are value tuples with the name
            // in Item2 and the text in Item3. Anything else yields no rows.
            object status = Published(info, "BrasaTorStatus");
            if (status is Delegate d) status = d.DynamicInvoke();
            if (status is IEnumerable rows)
                foreach (object row in rows) yield return ((string)Item(row, 1), (string)Item(row, 2));
        }

        static object Published(PluginInfo info, string name)
        {
            // A plug-in with no instance gives null for both lookups. A property wins over a field
            // of the same name, and a property whose value is null falls through to the field.
            Type type = info.Instance?.GetType();
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
            return type?.GetProperty(name, flags)?.GetValue(null) ?? type?.GetField(name, flags)?.GetValue(null);
        }

        /// <summary>
        /// Reads ValueTuple's public ItemN fields, with n counted from 1. System.Tuple exposes
        /// properties, not fields, so its rows are not read here.
        /// </summary>
        static object Item(object tuple, int n) => tuple.GetType().GetField("Item" + n).GetValue(tuple);

        // The scene as text: objects and poses with what their components hold, then each part's status rows.
        public static string Dump(string filter)
        {
            var sb = new StringBuilder();
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            // The time of day is split into hours and minutes: 18.75 gives hours 18 by Math.Floor
            // and minutes 0.75 × 60 = 45, printed 18:45.
            sb.AppendFormat(CultureInfo.InvariantCulture, "== scene {0} at {1:0.00} s (frame {2}); map {3}, time of day {4:00}:{5:00}, weather {6}, paused {7}\n",
                scene.name, Time.time, Time.frameCount, FlightWorld.Map, Math.Floor(FlightWorld.TimeOfDay),
                FlightWorld.TimeOfDay % 1f * 60f, FlightWorld.Weather, Assets.Scripts.Flight.PauseManager.Paused ? "yes" : "no");
            var urp = UnityEngine.Rendering.Universal.UniversalRenderPipeline.asset;
            // This line appears only when a URP asset is active. The physics rate is 1 /
            // fixedDeltaTime, so 0.02 s shows as 50 Hz.
            if (urp != null)
                sb.AppendFormat(CultureInfo.InvariantCulture, "render: shadows {0:0} m, {1} cascade(s), sun map {2}; scale {3:0.00} ({4}); mip limit {5}, LOD bias {6:0.0#}, " +
                    "aniso {7}; physics {8:0} Hz, catch-up max {9:0.00} s\n", urp.shadowDistance, urp.shadowCascadeCount, urp.mainLightShadowmapResolution,
                    urp.renderScale, urp.upscalingFilter, QualitySettings.globalTextureMipmapLimit, QualitySettings.lodBias, QualitySettings.anisotropicFiltering,
                    1f / Time.fixedDeltaTime, Time.maximumDeltaTime);
            // Only root objects are taken here, and DumpObject walks each one's children. Roots
            // that are widgets are skipped and printed below as UI trees instead.
            foreach (GameObject root in Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                         .Where(g => g.transform.parent == null && g.GetComponent<Widget>() == null))
                DumpObject(sb, root.transform, "", filter);
            // A window is a widget with no parent widget. Its whole tree is built first, so the
            // filter shows it when any line in it matches, or when the filter is part of "ui".
            foreach (Widget window in Object.FindObjectsByType<Widget>(FindObjectsInactive.Include, FindObjectsSortMode.None).Where(w => w.Parent == null))
            {
                var lines = new StringBuilder();
                DumpWidget(lines, window, "");
                if (filter == null || Matches("ui", filter) || Matches(lines.ToString(), filter)) sb.Append("ui ").Append(lines);
            }
            // The meshes drawn directly (Graphics.RenderMesh) in the last frame, by mesh name.
            foreach (var drawn in StandIn.RenderWorld.Draws.GroupBy(d => d.Mesh != null ? d.Mesh.name : "-"))
                if (filter == null || Matches(drawn.Key, filter))
                    sb.AppendFormat("drawn {0}: {1} ({2} casting shadows, {3} only shadows)\n", drawn.Key, drawn.Count(),
                        drawn.Count(d => d.Shadows != UnityEngine.Rendering.ShadowCastingMode.Off),
                        drawn.Count(d => d.Shadows == UnityEngine.Rendering.ShadowCastingMode.ShadowsOnly));
            // The filter is matched against a part's name or GUID. The part's actions are picked
            // out of Actions by reference equality on its PluginInfo.
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (filter != null && !Matches(info.Metadata.Name, filter) && !Matches(info.Metadata.GUID, filter)) continue;
                sb.AppendFormat("part {0} {1} ({2})\n", info.Metadata.Name, info.Metadata.Version, info.Metadata.GUID);
                foreach (var (name, value) in Status(info)) sb.AppendFormat("    {0}: {1}\n", name, value);
                foreach (var (owner, name, _) in Actions()) if (owner == info) sb.AppendFormat("    [action] {0}\n", name);
            }
            return sb.ToString();
        }

        /// <summary>
        /// A case-insensitive substring test. Callers check for a null filter themselves, and an
        /// empty filter matches everything.
        /// </summary>
        static bool Matches(string text, string filter) => text.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

        static void DumpObject(StringBuilder sb, Transform t, string path, string filter)
        {
            // The path is the slash-joined chain of names from the root, such as Craft/Body/Seat.
            // Children are visited even when their parent does not match, so a filter of Seat
            // still finds a nested seat. Objects in the DontDestroyOnLoad scene, such as the
            // chainloader's BepInEx_Manager, are marked [kept].
            path = path.Length == 0 ? t.name : path + "/" + t.name;
            if (filter == null || Matches(path, filter))
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0}{1}{2} pos {3:F1} rot {4:F0}\n", path,
                    t.gameObject.activeInHierarchy ? "" : " (inactive)", t.gameObject.scene.name == "DontDestroyOnLoad" ? " [kept]" : "",
                    t.position, t.eulerAngles);
                // Components that Describe returns null for, such as Transform, add no line.
                foreach (Component c in t.GetComponents<Component>())
                {
                    string text = Describe(c);
                    if (text != null) sb.Append("    ").Append(text).Append('\n');
                }
            }
            foreach (Transform child in t) DumpObject(sb, child, path, filter);
        }

        // A window of the game's UI as an indented tree; hidden widgets are marked.
        static void DumpWidget(StringBuilder sb, Widget w, string indent)
        {
            // Indentation grows by four spaces per level. The (hidden) mark follows activeSelf, so
            // a child under a hidden parent is not marked unless it is inactive itself.
            sb.Append(indent).Append(w.Describe()).Append(w.gameObject.activeSelf ? "" : " (hidden)").Append('\n');
            foreach (Widget child in w.Widgets) DumpWidget(sb, child, indent + "    ");
        }

        static string Describe(Component c)
        {
            var ic = CultureInfo.InvariantCulture;
            // C# takes the first case that matches, so specific types must stay above their base
            // types. ParticleSystemRenderer and MeshRenderer come before Renderer, and every
            // script comes before the MonoBehaviour catch-all. A component that matches no case
            // gives null and is left out of the dump.
            switch (c)
            {
                case AudioSource a:
                    return string.Format(ic, "AudioSource {0} clip={1} t={2:0.00}/{3:0.00} volume={4:0.00} blend={5:0.00} at {6:F1}",
                        a.isPlaying ? "playing" : "idle", a.clip != null ? a.clip.name : "-", a.time, a.clip != null ? a.clip.length : 0f,
                        a.volume, a.spatialBlend, a.transform.position);
                case AudioLowPassFilter f:
                    return string.Format(ic, "LowPass {0} {1:0} Hz", f.enabled ? "on" : "off", f.cutoffFrequency);
                case ParticleSystem p:
                    return string.Format(ic, "ParticleSystem particles={0} {1} rate={2:0}", p.particleCount,
                        p.isEmitting ? "emitting" : "not emitting", p.emission.rateOverTime.constantMax);
                case Rigidbody r:
                    return string.Format(ic, "Rigidbody velocity {0:F1} ({1:0} m/s), solver {2}", r.linearVelocity, r.linearVelocity.magnitude, r.solverIterations);
                // A Terrain without data is not shown by this case and falls through to the later
                // cases.
                case Terrain t when t.terrainData != null:
                    TerrainData td = t.terrainData;
                    return string.Format(ic, "Terrain '{0}' layers {1}; blend map {2}; trees {3} of {4} types; pixel error {5:0.#}", td.name,
                        string.Join(",", td.terrainLayers.Select(l => l.name)), td.alphamapResolution, td.treeInstanceCount, td.treePrototypes.Length,
                        t.heightmapPixelError);
                // Both references are read field by field below, so the case matches only when
                // both are set.
                case Assets.Scripts.Rendering.PostProcessingSettingsScript p when p.Beautify != null && p.AmbientOcclusion != null:
                    var b = p.Beautify;
                    var ao = p.AmbientOcclusion;
                    return string.Format(ic, "Beautify disabled {0} turbo {1} quick bloom {2}, sun flares {3:0.##}, lens dirt {4:0.##}, anamorphic {5:0.##}, " +
                        "chromatic {6:0.###}, DoF {7}; HBAO intensity {8:0.##} {9} {10} normals {11} blur {12}", b.disabled.value, b.turboMode.value,
                        b.bloomQuickerBlur.value, b.sunFlaresIntensity.value, b.lensDirtIntensity.value, b.anamorphicFlaresIntensity.value,
                        b.chromaticAberrationIntensity.value, b.depthOfField.value, ao.intensity.value, ao.quality.value, ao.resolution.value,
                        ao.perPixelNormals.value, ao.blurType.value);
                case WaveHarmonic.Crest.WaterRenderer w:
                    return string.Format(ic, "Water resolution {0}, LOD levels {1}, shadows {2}, dynamic waves {3} Hz, foam {4} Hz", w.LodResolution,
                        w.LodLevels, w.ShadowLod.Enabled, w.DynamicWavesLod.SimulationFrequency, w.FoamLod.SimulationFrequency);
                case Assets.Scripts.Environment.Roads.CarSpawnerScript spawner:
                    return string.Format(ic, "CarSpawner max cars {0}, {1} car(s)", Assets.Scripts.Environment.Roads.CarSpawnerScript.MaxCars, spawner.transform.childCount);
                case Assets.Scripts.Flight.ParticleHandler h:
                    return "ParticleHandler rain/snow amount " + h.Amount;
                case Camera cam:
                    // The controller's name is shown only for the camera manager's main camera.
                    // With no manager, ?. gives null, and null never equals a live camera.
                    string controller = Assets.Scripts.Flight.Cameras.CameraManagerScript.Instance?.MainCamera == cam
                        ? " " + Assets.Scripts.Flight.Cameras.CameraManagerScript.Instance.Controller.Name : "";
                    return "Camera" + controller + (Camera.main == cam ? " (main)" : "") + string.Format(ic, " near {0:0.###}", cam.nearClipPlane);
                case UnityEngine.Rendering.Universal.UniversalAdditionalCameraData d:
                    // TAA shows its own quality setting. Every other mode shows the general
                    // antialiasing quality.
                    return string.Format("URP camera {0} {1}{2}{3}, overlays {4}", d.renderType, d.antialiasing, d.antialiasing ==
                        UnityEngine.Rendering.Universal.AntialiasingMode.TemporalAntiAliasing ? " " + d.taaSettings.quality : " " + d.antialiasingQuality,
                        d.renderPostProcessing ? ", post-processing" : "", d.cameraStack.Count);
                case UnityEngine.Rendering.Volume v when v.profile != null:
                    // Each effect with the parameters its profile overrides.
                    return "Volume " + string.Join("; ", v.profile.components.Select(e => e.GetType().Name + (e.active ? "" : " (inactive)") + " " +
                        string.Join(" ", e.GetType().GetFields().Where(f => f.GetValue(e) is UnityEngine.Rendering.VolumeParameter p && p.overrideState)
                            .Select(f => f.Name + "=" + Convert.ToString(f.FieldType.GetProperty("value").GetValue(f.GetValue(e)), ic)))));
                case Light l:
                    // Directional lights leave out range and colour.
                    return string.Format(ic, "Light {0} intensity {1:0.###}", l.type, l.intensity)
                        + (l.type == LightType.Directional ? "" : string.Format(ic, " range {0:0.#} colour {1:F2}", l.range, l.color))
                        + (l.enabled ? "" : " (off)");
                case ParticleSystemRenderer pr:
                    return string.Format(ic, "ParticleSystemRenderer {0} {1} tint {2:F2}", pr.enabled ? "on" : "off", pr.renderMode,
                        pr.sharedMaterial != null ? pr.sharedMaterial.GetColor("_BaseColor") : Color.clear);
                case MeshRenderer r:
                    return "MeshRenderer motion vectors " + r.motionVectorGenerationMode + (r.enabled ? "" : " (hidden)");
                case Renderer r:
                    return r.GetType().Name + (r.enabled ? "" : " (hidden)");
                case Enviro.EnviroManager e:
                    var preset = e.Quality.Settings.defaultQuality;
                    var clouds = preset != null ? preset.volumetricCloudsOverride : null;
                    // The preset details are added only when a default quality preset is set.
                    return string.Format(ic, "Enviro sky {0:F3} stars {1:0.00}", e.Sky.skyColor, e.Sky.starsIntensity) + (preset == null ? "" : string.Format(ic,
                        "; preset '{0}': volumetric {1} steps {2}/{3} lod {4:0.##} downsampling {5} dual {6}, flat {7}, aurora {8}, " +
                        "volumetric fog {9}; cloud shadows {10}; reflections on move {11}", preset.name, clouds.volumetricClouds, clouds.stepsLayer1,
                        clouds.stepsLayer2, clouds.lodDistance, clouds.downsampling, clouds.dualLayer, preset.flatCloudsOverride.flatClouds,
                        preset.auroraOverride.aurora, preset.fogOverride.volumetrics, e.VolumetricClouds.settingsGlobal.cloudShadows,
                        e.Reflections.Settings.globalReflectionsUpdateOnPosition));
                case Assets.Scripts.Flight.UI.FlightUIScript ui:
                    return "FlightUI message " + (ui.Message != null ? "\"" + ui.Message + "\"" : "-");
                case Lightbug.CharacterControllerPro.Core.CharacterActor actor:
                    return string.Format(ic, "CharacterActor grounded={0} stable={1} ground={2} velocity {3:F1} canPush={4} applyWeight={5}",
                        actor.IsGrounded, actor.IsStable, actor.GroundObject != null ? actor.GroundObject.name : "none", actor.Velocity,
                        actor.canPushDynamicRigidbodies, actor.applyWeightToGround);
                case Assets.Scripts.Craft.BodyScript body:
                    return string.Format(ic, "BodyScript collisions={0} damage={1:0.0}{2}", body.Collisions, body.CollisionDamage,
                        body.SyncData != null ? string.Format(ic, " sync velocity {0:F1}", body.SyncData.Velocity) : "");
                case Assets.Scripts.Character.CharacterRagdoll ragdoll:
                    return "CharacterRagdoll " + (ragdoll.IsKnockedDown ? "knocked down" : "standing");
                case Jundroo.Juicy.Widgets.Widget w:
                    return w.Describe();
                case Animator animator:
                    return "Animator " + (animator.runtimeAnimatorController != null ? animator.runtimeAnimatorController.name : "-") + " update " + animator.updateMode;
                case Assets.Scripts.Multiplayer.FlightSceneNetworkScript net:
                    // Shows how many messages were recorded. The last one is shown by numeric
                    // type, player id and payload as dashed hex from BitConverter, such as
                    // 0A-FF-10.
                    return "FlightSceneNetworkScript " + net.Delivered.Count + " message(s) to other players" + (net.Delivered.Count == 0 ? "" :
                        ", the last of type " + (byte)net.Delivered.Last().Type + " to player " + net.Delivered.Last().PlayerId + ": " + BitConverter.ToString(net.Delivered.Last().Data));
                case Assets.Scripts.Craft.Parts.Modifiers.SeatScript seat:
                    // (pilot) marks a seat whose part is its aircraft's main seat. A part with no
                    // aircraft gives null there, which never equals the part.
                    return "SeatScript part " + seat.PartScript.Part.Id + (seat.PartScript == seat.PartScript.Aircraft?.MainSeat ? " (pilot)" : "") + (seat.enabled ? "" : " (off)");
                case Assets.Scripts.Craft.Parts.Modifiers.Character.IKSeatScript ik:
                    return "IKSeatScript " + (ik.Posed != null ? "posing " + ik.Posed.name : "idle");
                case MonoBehaviour mb:
                    return mb.GetType().FullName + (mb.enabled ? "" : " (disabled)");
                default:
                    return null;
            }
        }

        static Vector3? Vector(string[] args, string word)
        {
            // Only the first occurrence of the word counts. The three words after it are x, y and
            // z, so at 1.5 -2 0 gives (1.5, -2, 0). Fewer than three following words throw
            // IndexOutOfRangeException.
            int i = Array.IndexOf(args, word);
            if (i < 0) return null;
            return new Vector3(Parse(args[i + 1]), Parse(args[i + 2]), Parse(args[i + 3]));
        }

        static float? Number(string[] args, string word)
        {
            // A keyword with no word after it throws IndexOutOfRangeException.
            int i = Array.IndexOf(args, word);
            return i < 0 ? (float?)null : Parse(args[i + 1]);
        }

        /// <summary>
        /// Two hex digits make one byte, in either case. An odd last digit is dropped because
        /// Length / 2 rounds down, so "abc" gives {0xAB}, and an empty string gives an empty array.
        /// </summary>
        static byte[] Hex(string hex) => Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(i * 2, 2), 16)).ToArray();

        /// <summary>
        /// Invariant culture means "1.5" is one and a half on any system locale, and a comma is
        /// never a decimal mark.
        /// </summary>
        static float Parse(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // Words split at spaces; "double quotes" keep a word with spaces together.
        static List<string> Split(string line)
        {
            // Only spaces split words, not tabs. Quote marks toggle quoting and are not kept, even
            // in the middle of a word: a"b c"d is the single word "ab cd". Runs of spaces make no
            // empty words. Because any is set by a quote, "" alone gives one empty word.
            var words = new List<string>();
            var word = new StringBuilder();
            bool quoted = false, any = false;
            foreach (char ch in line.Trim())
            {
                if (ch == '"') { quoted = !quoted; any = true; }
                else if (ch == ' ' && !quoted) { if (any) words.Add(word.ToString()); word.Clear(); any = false; }
                else { word.Append(ch); any = true; }
            }
            if (any) words.Add(word.ToString());
            return words;
        }
    }
}
