// The stand-in flight scene's pieces for 011 Sea Traffic: the wind heightmap over the map, the floating origin, and
// the game's sea assets in Resources: the navy's ship prefabs (a carrier with its wake: particle trails and a Crest
// wave; destroyers with a water trail; a patrol boat, a yacht, a submarine, the old destroyer at New Yoke) and the
// anti-aircraft missile, each the plainest hull that works: a box of the ship's size with a collider; the player's
// guns against a combat target.
using Assets.Scripts;
using System.Linq;
using Assets.Scripts.Environment.Wind;
using Assets.Scripts.Flight;
using Assets.Scripts.Flight.Combat;
using Assets.Scripts.Flight.Damage;
using Assets.Scripts.Flight.WorldObjects.Combat;
using Assets.Scripts.Flight.WorldObjects.Vehicles.Sea;
using FishNet.Object;
using UnityEngine;
using WaveHarmonic.Crest;

namespace StandIn
{
    public static partial class FlightWorld
    {
        const string SeaFolder = "Flight/WorldObjects/Vehicles/Sea/";

        static void BuildSea()
        {
            new GameObject("WindHeightmap").AddComponent<WindHeightmapSource>();
            new GameObject("FloatingOrigin").AddComponent<FloatingOriginScript>();
            Resources.Provide(SeaFolder + "CarrierLarge", () => Carrier("CarrierLarge"));
            Resources.Provide(SeaFolder + "CarrierLarge 1", () => Carrier("CarrierLarge 1"));
            foreach (var (name, length, beam) in new[] { ("Destroyer", 150f, 18f), ("DestroyerZumwalt", 180f, 24f), ("DestroyerWW2", 115f, 12f) })
                Resources.Provide(SeaFolder + name, () => Destroyer(name, length, beam));
            Resources.Provide("Flight/Locations/SPN/NewYoke/Old Destroyer", () => Destroyer("Old Destroyer", 100f, 11f));
            Resources.Provide(SeaFolder + "PatrolBoat", () => Hull("PatrolBoat", 30f, 6f));
            Resources.Provide(SeaFolder + "Yacht", () => Hull("Yacht", 35f, 8f));
            Resources.Provide(SeaFolder + "NuclearSub", () => Hull("NuclearSub", 110f, 12f));
            Resources.Provide("Flight/Combat/AntiAircraftMissile", () =>
            {
                var missile = new GameObject("AntiAircraftMissile");
                missile.AddComponent<AntiAircraftMissileScript>();
                missile.AddComponent<NetworkObject>();
                return missile;
            });
        }

        // Moves the floating origin (host-facing, as the game does when the player flies far from it).
        public static void ShiftOrigin(Vector3 by) { FloatingOriginScript.Instance?.Move(by); }

        // The player's guns, locked on the nearest live combat target of that name: each round hits, as a standard
        // bullet of RoundDamage, the damageable object that the target follows. Returns the rounds fired.
        public static int Shoot(string targetName, int rounds)
        {
            var scene = FlightSceneScript.Instance ?? throw new System.InvalidOperationException("no flight scene loaded");
            Vector3 from = scene.LocalPlayer != null ? (Vector3)scene.LocalPlayer.GlobalPosition : Vector3.zero;
            Target target = scene.TargetRegistry.Targets.Where(t => t.Name == targetName && !t.IsDead)
                .OrderBy(t => (t.Position - from).sqrMagnitude).FirstOrDefault();
            if (target == null) return 0;
            var hit = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None).OfType<IDamageableObject>()
                .OrderBy(d => (((MonoBehaviour)d).transform.position - target.Position).sqrMagnitude).First();
            int fired = 0;
            for (; fired < rounds && !target.IsDead; fired++)
                hit.OnStandardBulletHit(RoundDamage, null, target.Position, (from - target.Position).normalized);
            return fired;
        }

        const float RoundDamage = 100f;

        static GameObject Hull(string name, float length, float beam)
        {
            var hull = new GameObject(name);
            var model = GameObject.CreatePrimitive(PrimitiveType.Cube);
            model.name = "Hull";
            model.transform.SetParent(hull.transform, false);
            model.transform.localScale = new Vector3(beam, beam * 0.6f, length);
            model.transform.localPosition = new Vector3(0f, beam * 0.1f, 0f);
            return hull;
        }

        static GameObject Carrier(string name)
        {
            GameObject hull = Hull(name, 330f, 40f);
            var wake = new GameObject("Wake");
            wake.transform.SetParent(hull.transform, false);
            wake.transform.localPosition = new Vector3(0f, 0f, -165f);
            var trails = new[] { Trail(wake.transform, "Trail Port", -12f), Trail(wake.transform, "Trail Starboard", 12f) };
            var waveObject = new GameObject("Wave");
            waveObject.transform.SetParent(wake.transform, false);
            waveObject.AddComponent<MeshRenderer>();
            var wave = waveObject.AddComponent<AnimatedWavesLodInput>();
            wave.MaximumDisplacementVertical = 1.5f;
            hull.AddComponent<AircraftCarrierScript>().SetWake(trails, new[] { 40f, 40f }, wave, 12f);
            return hull;
        }

        static GameObject Destroyer(string name, float length, float beam)
        {
            GameObject hull = Hull(name, length, beam);
            hull.AddComponent<DestroyerScript>().SetWake(Trail(hull.transform, "Water Trail", 0f), 16f);
            return hull;
        }

        static ParticleSystem Trail(Transform parent, string name, float x)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = new Vector3(x, 0f, 0f);
            go.AddComponent<ParticleSystemRenderer>();
            var ps = go.AddComponent<ParticleSystem>();
            var emission = ps.emission;
            emission.rateOverTime = 40f;
            return ps;
        }
    }
}
