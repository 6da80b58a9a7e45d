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
using StandIn;
using UnityEngine;
using UnityEngine.InputSystem;
using Object = UnityEngine.Object;

namespace Host
{
    public class GameHost
    {
        public string GameRoot { get; }

        public GameHost(string gameRoot) { GameRoot = Path.GetFullPath(gameRoot); }

        // The repository root: where Directory.Build.props is, above the host's own folder.
        public static string RepoRoot
        {
            get
            {
                for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
                    if (File.Exists(Path.Combine(dir.FullName, "Directory.Build.props"))) return dir.FullName;
                throw new DirectoryNotFoundException("repository root not found above " + AppContext.BaseDirectory);
            }
        }

        // A fresh game folder with every built part in BepInEx/plugins/<part>/ (the DLL and its data/).
        public void Layout()
        {
            if (Directory.Exists(GameRoot)) Directory.Delete(GameRoot, true);
            string built = Path.Combine(RepoRoot, "artifacts", "plugins");
            string plugins = Path.Combine(GameRoot, "BepInEx", "plugins");
            foreach (string part in Directory.GetDirectories(built))
                foreach (string file in Directory.GetFiles(part, "*", SearchOption.AllDirectories))
                {
                    string rel = Path.GetRelativePath(part, file);
                    if (!rel.StartsWith("data") && Path.GetFileNameWithoutExtension(file) != Path.GetFileName(part)) continue;
                    string to = Path.Combine(plugins, Path.GetFileName(part), rel);
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                    File.Copy(file, to);
                }
            Directory.CreateDirectory(Path.Combine(GameRoot, "BepInEx", "config"));
            Directory.CreateDirectory(Path.Combine(GameRoot, "BepInEx", "cache"));
        }

        // Starts the game and BepInEx's chainloader, then shows the menu.
        public void Start()
        {
            Engine.Reset();
            Chainloader.Reset();
            Paths.SetGameRoot(GameRoot);
            FlightWorld.Boot();
            Chainloader.Start();
            Engine.LoadScene(FlightWorld.MenuScene);
        }

        public void Play(IEnumerable<string> lines)
        {
            foreach (string line in lines) Execute(line);
        }

        public void Execute(string line)
        {
            List<string> words = Split(line);
            if (words.Count == 0 || words[0].StartsWith("#")) return;
            Console.WriteLine("> " + line.Trim());
            string[] args = words.Skip(1).ToArray();
            switch (words[0])
            {
                case "config": Config(args[0], args[1], args[2], string.Join(" ", args.Skip(3))); break;
                case "scene":
                    if (args[0] == "menu") Engine.LoadScene(FlightWorld.MenuScene);
                    else if (args[0] == "flight") FlightWorld.LoadFlight(args.Length > 1 ? args[1] : null);
                    else throw new ArgumentException("unknown scene " + args[0]);
                    break;
                case "craft":
                    FlightWorld.SeatPlayer(args[0], Vector(args, "at"), Number(args, "heading"), Number(args, "speed"));
                    break;
                case "onfoot": FlightWorld.PlayerOnFoot(Vector(args, "at")); break;
                case "join": FlightWorld.JoinPlayer(args[0], Vector(args, "at")); break;
                case "leave": FlightWorld.LeavePlayer(args[0]); break;
                case "camera": FlightWorld.SelectCamera(args[0]); break;
                case "time":
                    TimeSpan t = TimeSpan.ParseExact(args[0], "h\\:mm", CultureInfo.InvariantCulture);
                    FlightWorld.SetTime((float)t.TotalHours);
                    break;
                case "weather": FlightWorld.SetWeather(string.Join(" ", args)); break;
                case "key": StandIn.Input.Press((Key)Enum.Parse(typeof(Key), args[0], true)); Engine.Frame(); break;
                case "click": Click(string.Join(" ", args)); break;
                case "run": Engine.Run(float.Parse(args[0], CultureInfo.InvariantCulture)); break;
                case "dump": Console.Write(Dump(args.Length > 0 ? string.Join(" ", args) : null)); break;
                default: throw new ArgumentException("unknown command " + words[0]);
            }
        }

        // As the .cfg file or the mod menu would: the entry's value from its text form.
        public static void Config(string guid, string section, string key, string value)
        {
            if (!Chainloader.PluginInfos.TryGetValue(guid, out PluginInfo info) || info.Instance == null)
                throw new ArgumentException("no plug-in " + guid);
            var config = info.Instance.Config;
            var def = new ConfigDefinition(section, key);
            if (!config.ContainsKey(def)) throw new ArgumentException("no setting [" + section + "] " + key + " in " + guid);
            config[def].SetSerializedValue(value);
        }

        // A click in the game's UI. The stand-in game has no widgets of its own yet, so a click reaches the actions that
        // the parts publish for the mod menu (their BrasaTorActions), by their text.
        public static void Click(string text)
        {
            foreach (var (_, name, action) in Actions())
                if (string.Equals(name, text, StringComparison.OrdinalIgnoreCase)) { action(); return; }
            throw new ArgumentException("nothing to click called " + text);
        }

        static IEnumerable<(PluginInfo, string, Action)> Actions()
        {
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
                if (Published(info, "BrasaTorActions") is IEnumerable actions)
                    foreach (object row in actions)
                        yield return (info, (string)Item(row, 1), (Action)Item(row, 2));
        }

        public static IEnumerable<(string Name, string Value)> Status(PluginInfo info)
        {
            object status = Published(info, "BrasaTorStatus");
            if (status is Delegate d) status = d.DynamicInvoke();
            if (status is IEnumerable rows)
                foreach (object row in rows) yield return ((string)Item(row, 1), (string)Item(row, 2));
        }

        static object Published(PluginInfo info, string name)
        {
            Type type = info.Instance?.GetType();
            const BindingFlags flags = BindingFlags.Public | BindingFlags.Static;
            return type?.GetProperty(name, flags)?.GetValue(null) ?? type?.GetField(name, flags)?.GetValue(null);
        }

        static object Item(object tuple, int n) => tuple.GetType().GetField("Item" + n).GetValue(tuple);

        // The scene as text: objects and poses with what their components hold, then each part's status rows.
        public static string Dump(string filter)
        {
            var sb = new StringBuilder();
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            sb.AppendFormat(CultureInfo.InvariantCulture, "== scene {0} at {1:0.00} s (frame {2}); map {3}, time of day {4:00}:{5:00}, weather {6}, paused {7}\n",
                scene.name, Time.time, Time.frameCount, FlightWorld.Map, Math.Floor(FlightWorld.TimeOfDay),
                FlightWorld.TimeOfDay % 1f * 60f, FlightWorld.Weather, Assets.Scripts.Flight.PauseManager.Paused ? "yes" : "no");
            var urp = UnityEngine.Rendering.Universal.UniversalRenderPipeline.asset;
            if (urp != null)
                sb.AppendFormat(CultureInfo.InvariantCulture, "render: shadows {0:0} m, {1} cascade(s), sun map {2}; scale {3:0.00} ({4}); mip limit {5}, LOD bias {6:0.0#}, " +
                    "aniso {7}; physics {8:0} Hz, catch-up max {9:0.00} s\n", urp.shadowDistance, urp.shadowCascadeCount, urp.mainLightShadowmapResolution,
                    urp.renderScale, urp.upscalingFilter, QualitySettings.globalTextureMipmapLimit, QualitySettings.lodBias, QualitySettings.anisotropicFiltering,
                    1f / Time.fixedDeltaTime, Time.maximumDeltaTime);
            foreach (GameObject root in Object.FindObjectsByType<GameObject>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                         .Where(g => g.transform.parent == null))
                DumpObject(sb, root.transform, "", filter);
            foreach (PluginInfo info in Chainloader.PluginInfos.Values)
            {
                if (filter != null && !Matches(info.Metadata.Name, filter) && !Matches(info.Metadata.GUID, filter)) continue;
                sb.AppendFormat("part {0} {1} ({2})\n", info.Metadata.Name, info.Metadata.Version, info.Metadata.GUID);
                foreach (var (name, value) in Status(info)) sb.AppendFormat("    {0}: {1}\n", name, value);
                foreach (var (owner, name, _) in Actions()) if (owner == info) sb.AppendFormat("    [action] {0}\n", name);
            }
            return sb.ToString();
        }

        static bool Matches(string text, string filter) => text.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0;

        static void DumpObject(StringBuilder sb, Transform t, string path, string filter)
        {
            path = path.Length == 0 ? t.name : path + "/" + t.name;
            if (filter == null || Matches(path, filter))
            {
                sb.AppendFormat(CultureInfo.InvariantCulture, "{0}{1}{2} pos {3:F1} rot {4:F0}\n", path,
                    t.gameObject.activeInHierarchy ? "" : " (inactive)", t.gameObject.scene.name == "DontDestroyOnLoad" ? " [kept]" : "",
                    t.position, t.eulerAngles);
                foreach (Component c in t.GetComponents<Component>())
                {
                    string text = Describe(c);
                    if (text != null) sb.Append("    ").Append(text).Append('\n');
                }
            }
            foreach (Transform child in t) DumpObject(sb, child, path, filter);
        }

        static string Describe(Component c)
        {
            var ic = CultureInfo.InvariantCulture;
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
                case Renderer r:
                    return r.GetType().Name + (r.enabled ? "" : " (hidden)");
                case Terrain t:
                    return string.Format(ic, "Terrain pixel error {0:0.#}", t.heightmapPixelError);
                case Enviro.EnviroManager e:
                    var sky = e.Quality.Settings.defaultQuality;
                    var clouds = sky.volumetricCloudsOverride;
                    return string.Format(ic, "Enviro sky '{0}': volumetric {1} steps {2}/{3} lod {4:0.##} downsampling {5} dual {6}, flat {7}, aurora {8}, " +
                        "volumetric fog {9}; cloud shadows {10}; reflections on move {11}", sky.name, clouds.volumetricClouds, clouds.stepsLayer1,
                        clouds.stepsLayer2, clouds.lodDistance, clouds.downsampling, clouds.dualLayer, sky.flatCloudsOverride.flatClouds,
                        sky.auroraOverride.aurora, sky.fogOverride.volumetrics, e.VolumetricClouds.settingsGlobal.cloudShadows,
                        e.Reflections.Settings.globalReflectionsUpdateOnPosition);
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
                    string controller = Assets.Scripts.Flight.Cameras.CameraManagerScript.Instance?.MainCamera == cam
                        ? " " + Assets.Scripts.Flight.Cameras.CameraManagerScript.Instance.Controller.Name : "";
                    return "Camera" + controller + (Camera.main == cam ? " (main)" : "");
                case MonoBehaviour mb:
                    return mb.GetType().FullName + (mb.enabled ? "" : " (disabled)");
                default:
                    return null;
            }
        }

        static Vector3? Vector(string[] args, string word)
        {
            int i = Array.IndexOf(args, word);
            if (i < 0) return null;
            return new Vector3(Parse(args[i + 1]), Parse(args[i + 2]), Parse(args[i + 3]));
        }

        static float? Number(string[] args, string word)
        {
            int i = Array.IndexOf(args, word);
            return i < 0 ? (float?)null : Parse(args[i + 1]);
        }

        static float Parse(string s) => float.Parse(s, CultureInfo.InvariantCulture);

        // Words split at spaces; "double quotes" keep a word with spaces together.
        static List<string> Split(string line)
        {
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
