using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Assets.Scripts;
using Assets.Scripts.Flight.WorldObjects.Vehicles.Land.Trains;
using Assets.Scripts.Flight.WorldObjects.Vehicles.Land.Trains.Spawners;
using BepInEx;
using Dreamteck.Splines;
using Valdaren.Shared;
using HarmonyLib;
using UnityEngine;
using Particle = UnityEngine.ParticleSystem.Particle;

namespace NightTraffic
{
	/// <summary>
	/// Trains at night. For every train in view:
	///   * The real trains' headlights, ditch lights and tail lights are drawn as glows, a pool of light is laid on the
	///     track ahead of a near locomotive, and spotlights follow the nearest locomotives.
	///   * Trains the game's spawners run but haven't loaded near you are drawn as phantoms, with lights and bodies,
	///     from their track positions and speed. Where the spawner can't be read, stand-in trains run on the known lines.
	///   * The train lines seen are remembered between sessions.
	/// </summary>
	internal sealed class TrainLights : IDisposable
	{
		/// <summary>
		/// The game's train spawner, read by name rather than at compile time, so that if one of these members moves,
		/// train lights fall back to stand-in trains and the log line at start-up says so. `_trains`, on a server's
		/// spawner, is the game's own record of the trains it is running: their track positions and when that position
		/// was set, their speed, their train script and the train definition that gives the cars.
		/// </summary>
		static readonly FieldInfo ServerTrains = AccessTools.Field(typeof(TrainSpawnerServerScript), "_trains");
		static readonly FieldInfo ServerLength = AccessTools.Field(typeof(TrainSpawnerServerScript), "_trackLength");
		static readonly FieldInfo ServerPath = AccessTools.Field(typeof(TrainSpawnerServerScript), "_trackPrefabPath");
		static readonly MethodInfo ServerPosition = AccessTools.Method(typeof(TrainSpawnerServerScript), "GetPositionFromTrack", new[] { typeof(double) });
		static readonly FieldInfo ClientPath = AccessTools.Field(typeof(TrainSpawnerClientScript), "_trackPrefabPath");
		/// <summary>
		/// Static fields start in textual order, so this must stay above the Prop calls that read
		/// it. It is the element type of the `_trains` array; if that field is missing or isn't an
		/// array, it is null and so is every property below.
		/// </summary>
		static readonly Type ActiveTrainType = ServerTrains?.FieldType.GetElementType();
		static readonly PropertyInfo AtPosition = Prop("TrackPosition");
		static readonly PropertyInfo AtTime = Prop("TrackPositionUpdateTime");
		static readonly PropertyInfo AtVelocity = Prop("TrackVelocity");
		static readonly PropertyInfo AtScript = Prop("TrainScript");
		static readonly PropertyInfo AtDefinition = Prop("TrainDefinition");
		static readonly PropertyInfo AtPending = Prop("SpawnPending");
		static PropertyInfo Prop(string name) => ActiveTrainType != null ? AccessTools.Property(ActiveTrainType, name) : null;
		/// <summary>
		/// AtDefinition isn't required here: without it, a train is drawn with 10 cars.
		/// </summary>
		static bool CanReadServer => ServerTrains != null && ServerPosition != null && AtPosition != null && AtTime != null
			&& AtVelocity != null && AtScript != null && AtPending != null;

		/// <summary>Measured from the game's own models once (see <see cref="DimsOf"/>); these are the fallbacks.</summary>
		static readonly Dims DefaultLoco = new Dims { Front = 10.2f, Rear = -10.2f, Base = 0f, Height = 4.6f, HalfWidth = 1.55f };
		static readonly Dims DefaultCar = new Dims { Front = 8f, Rear = -8f, Base = 0f, Height = 4.2f, HalfWidth = 1.45f };

		static readonly Color HeadColour = new Color(1f, 0.97f, 0.9f);
		static readonly Color DitchColour = new Color(1f, 0.93f, 0.8f);
		static readonly Color TailColour = new Color(1f, 0.1f, 0.05f);

		/// <summary>Locomotive liveries, and the variety amongst a line's wagons.</summary>
		static readonly Color32[] LocoPaints = {
			new Color32(190, 38, 30, 255),   // red
			new Color32(32, 62, 128, 255),   // blue
			new Color32(225, 175, 30, 255),  // yellow
			new Color32(38, 38, 42, 255),    // black
			new Color32(225, 225, 220, 255), // white
			new Color32(40, 92, 60, 255),    // green
		};
		static readonly Color32[] CarPaints = {
			new Color32(118, 58, 36, 255),   // boxcar red
			new Color32(146, 78, 44, 255),   // boxcar rust
			new Color32(96, 46, 32, 255),    // oxide
			new Color32(58, 76, 58, 255),    // green
			new Color32(124, 124, 128, 255), // grey
			new Color32(42, 42, 44, 255),    // black
			new Color32(80, 94, 112, 255),   // blue grey
			new Color32(160, 150, 130, 255), // flat car
		};

		readonly Dictionary<string, RailLine> _lines = new Dictionary<string, RailLine>();
		readonly List<TrainSpawnerServerScript> _servers = new List<TrainSpawnerServerScript>();
		readonly Dictionary<int, Dims> _dims = new Dictionary<int, Dims>();
		readonly List<Phantom> _phantoms = new List<Phantom>();
		readonly List<Vector3> _realAbs = new List<Vector3>();
		readonly HashSet<string> _sampled = new HashSet<string>();
		// Sizes and spacing of a game train's cars: start from defaults and are corrected as real trains are seen.
		Dims _locoDims = DefaultLoco;
		Dims _carDims = DefaultCar;
		float _firstGap = 18.6f;   // loco centre to the first car centre
		float _carGap = 16.4f;     // centre to centre between cars
		float _speed = 18f;        // a freight train on a long line

		readonly GlowBatch _glows = new GlowBatch("NightTraffic Train Lights", 9, LightTextures.Glow);
		readonly MeshBatch _pools = new MeshBatch("NightTraffic Train Light Pools", Shapes.PoolQuad, true, 3005, Shapes.PoolTexture);
		readonly MeshBatch _locoBodies = new MeshBatch("NightTraffic Phantom Locomotives", Shapes.Locomotive, false, 2450);
		readonly MeshBatch _carBodies = new MeshBatch("NightTraffic Phantom Wagons", Shapes.FreightCar, false, 2450);
		readonly Light[] _spots = new Light[2];
		GameObject _spotRoot;
		float _nextScan;
		float _nextServerSearch;
		int _serverMisses;
		bool _cacheLoaded;
		Task _saving;
		bool _savePending;

		public int RealTrains { get; private set; }
		public int PhantomTrains { get; private set; }
		public int LightsDrawn { get; private set; }
		public int BodiesDrawn { get; private set; }
		public int SpotsOn { get; private set; }

		/// <summary>What one frame's drawing needs.</summary>
		public struct Frame
		{
			public Camera Camera;
			public float Night;            // 0 by day .. 1 at night
			public bool Lights;
			public bool Phantoms;
			public bool Bodies;
			public float Brightness;
			public float LightPixels;
			public float MetresPerPixel;
			public float ConeAngle;        // half angle of the view cone, in radians
			public float MaxDistance;
			public float PoolsDistance;
			public int RealLights;
			public Color BodyTint;
		}

		/// <summary>A train drawn along a rail line.</summary>
		struct Phantom
		{
			public RailLine Line;
			public float S;      // distance along it
			public float Dir;    // +1 along the line, -1 against it
			public int Cars;
			public int Seed;
			public bool StandIn; // made up from the line, not read from the game
		}

		/// <summary>
		/// A train line's sampled path, plus the game's train spawner for that line if one is running in this session.
		/// </summary>
		sealed class RailLine
		{
			public string Key;
			/// <summary>
			/// World positions plus the floating-origin offset at the time of sampling, so they
			/// stay valid after the origin moves; Offset() is subtracted before drawing.
			/// </summary>
			public Vector3[] P;
			public float[] S;        // distance at each point
			public float Length;
			public bool Closed;
			public bool FromGame;
			public TrainSpawnerServerScript Server;
			public bool Duplicate;   // the same track as a line a spawner runs
		}

		struct Dims
		{
			public float Front, Rear, Base, Height, HalfWidth;
		}

		public void Update(in Frame f)
		{
			// Unscaled time, so the scan keeps its schedule while the game is paused or slowed.
			if (Time.unscaledTime >= _nextScan)
			{
				_nextScan = Time.unscaledTime + 3f;
				try { Scan(); }
				catch (Exception e)
				{
					Plugin.LogOnce("train-scan", "Train lights: looking for trains failed: " + e);
				}
			}
			Camera cam = f.Camera;
			Vector3 camPos = cam.transform.position;
			Vector3 camFwd = cam.transform.forward;
			Vector3 off = Offset();
			float coneCos = Mathf.Cos(f.ConeAngle);
			// Kept inside the far clip plane so glows aren't clipped.
			float maxD = Mathf.Min(f.MaxDistance * 1.25f, cam.farClipPlane * 0.98f);
			bool doLights = f.Lights && f.Night > 0.001f && _glows.Ensure();
			int n = 0;
			int pools = 0;
			bool doPools = doLights && f.PoolsDistance > 0f && _pools.Ensure();
			if (doLights) _glows.Reserve(256);
			if (doPools) _pools.Reserve(64);
			var buf = doLights ? _glows.Buffer : null;
			var poolBuf = doPools ? _pools.Buffer : null;

			// The real trains: their lights are drawn as glows.
			_realAbs.Clear();
			int real = 0;
			// Spots only when lights are drawn and the frame asks for real-train lights.
			int spotsTarget = doLights && f.RealLights > 0 ? _spots.Length : 0;
			TrainCarScript nearestLoco = null;
			TrainCarScript secondLoco = null;
			// Only locomotives within 1500 m can get a spot; SetSpot fades it to zero at that same
			// limit.
			float nearestLocoDistance = 1500f;
			float secondLocoDistance = 1500f;
			var manager = TrainManagerScript.Instance;
			if (manager != null && manager.Trains != null)
				foreach (var train in manager.Trains)
				{
					try
					{
						if (train == null) continue;
						var carList = train.TrainCars;
						if (carList == null || carList.Count == 0) continue;
						var loco = carList[0];
						if (loco == null || !loco.gameObject.activeInHierarchy) continue;
						real++;
						Learn(train);
						var locoTr = loco.transform;
						_realAbs.Add(locoTr.position + off);
						if (!doLights) continue;
						var locoDims = DimsOf(loco, true);
						var fwd = locoTr.forward;
						float front = locoDims.Front + 0.05f;
						Vector3 head = locoTr.TransformPoint(new Vector3(0f, locoDims.Base + locoDims.Height * 0.8f, front));
						Vector3 ditchL = locoTr.TransformPoint(new Vector3(-locoDims.HalfWidth * 0.72f, locoDims.Base + Mathf.Min(1.4f, locoDims.Height * 0.3f), front));
						Vector3 ditchR = locoTr.TransformPoint(new Vector3(locoDims.HalfWidth * 0.72f, locoDims.Base + Mathf.Min(1.4f, locoDims.Height * 0.3f), front));
						FrontLights(buf, ref n, head, ditchL, ditchR, fwd, f, camPos, camFwd, coneCos, maxD);
						// With a single car, the last car is the locomotive and is measured as
						// one.
						var last = carList[carList.Count - 1];
						if (last != null && last.gameObject.activeInHierarchy)
						{
							var lastDims = DimsOf(last, last == loco);
							var lastTr = last.transform;
							Vector3 red = lastTr.TransformPoint(new Vector3(0f, lastDims.Base + 1.5f, lastDims.Rear - 0.05f));
							TailLight(buf, ref n, red, -lastTr.forward, train.GetInstanceID(), f, camPos, camFwd, coneCos, maxD);
						}
						// A pool of light on the track ahead of a near locomotive.
						var v = head - camPos;
						float dist = v.magnitude;
						if (doPools && dist < f.PoolsDistance && pools < poolBuf.Length)
						{
							// Full strength up to 70% of PoolsDistance, fading to zero at it: with
							// 1000 m, a train at 850 m gets half.
							float far = Mathf.Clamp01(1f - (dist - f.PoolsDistance * 0.7f) / (f.PoolsDistance * 0.3f));
							poolBuf[pools].position = locoTr.TransformPoint(new Vector3(0f, locoDims.Base + 0.2f, front + 26f));
							poolBuf[pools].rotation3D = Euler(fwd);
							poolBuf[pools].startSize3D = new Vector3(7f, 1f, 46f);
							poolBuf[pools].startColor = Rgb(new Color(1f, 0.95f, 0.85f), far);
							pools++;
						}
						if (spotsTarget > 0)
						{
							// Keeps the two nearest: a new nearest pushes the old one to second.
							if (dist < nearestLocoDistance)
							{
								secondLoco = nearestLoco; secondLocoDistance = nearestLocoDistance;
								nearestLoco = loco; nearestLocoDistance = dist;
							}
							else if (dist < secondLocoDistance)
							{
								secondLoco = loco; secondLocoDistance = dist;
							}
						}
					}
					catch (Exception e) { Plugin.LogOnce("train-real", "Train lights: a train failed: " + e); }
				}
			RealTrains = real;

			// The phantom trains.
			_phantoms.Clear();
			if (f.Phantoms) CollectPhantoms();
			PhantomTrains = 0;

			int bodies = 0;
			bool doBodies = f.Bodies && _locoBodies.Ensure() && _carBodies.Ensure();
			int locoBodies = 0;
			int wagonBodies = 0;
			if (doBodies)
			{
				int trainCount = 0;
				for (int i = 0; i < _phantoms.Count; i++) trainCount += _phantoms[i].Cars;
				// Room for one locomotive per phantom and one wagon per car, with slack.
				_locoBodies.Reserve(_phantoms.Count + 8);
				_carBodies.Reserve(trainCount + 32);
			}
			float bodyDistance = Mathf.Min(8000f, cam.farClipPlane * 0.98f);
			for (int i = 0; i < _phantoms.Count; i++)
			{
				var h = _phantoms[i];
				var line = h.Line;
				Sample(line, h.S, out Vector3 pos, out Vector3 tangent);
				Vector3 p = pos - off;
				float dist = Vector3.Distance(p, camPos);
				float keep = 1f;
				if (h.StandIn)
				{
					// Hidden near the camera, where a real train would be showing, and next to any real train.
					keep = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2000f, 3000f, dist));
					bool beside = false;
					foreach (var abs in _realAbs)
						if ((abs - pos).sqrMagnitude < 1200f * 1200f) { beside = true; break; }
					if (beside) keep = 0f;
				}
				if (keep <= 0.01f) continue;

				PhantomTrains++;
				Vector3 forward = tangent * h.Dir;
				if (doLights)
				{
					Sample(line, h.S + h.Dir * _locoDims.Front, out Vector3 hp, out _);
					Vector3 lp = hp - off;
					Vector3 side = Vector3.Cross(Vector3.up, forward);
					// The cross product with up is zero on a vertical tangent; world right is used
					// then.
					side = side.sqrMagnitude > 1e-6f ? side.normalized : Vector3.right;
					float ditchY = _locoDims.Base + Mathf.Min(1.4f, _locoDims.Height * 0.3f);
					Vector3 head = lp + Vector3.up * (_locoDims.Base + _locoDims.Height * 0.8f);
					Vector3 ditchL = lp - side * (_locoDims.HalfWidth * 0.72f) + Vector3.up * ditchY;
					Vector3 ditchR = lp + side * (_locoDims.HalfWidth * 0.72f) + Vector3.up * ditchY;
					FrontLights(buf, ref n, head, ditchL, ditchR, forward, f, camPos, camFwd, coneCos, maxD, keep);
					// The last car's rear, measured back from the locomotive centre. With 10 cars
					// and the defaults: 18.6 + 9 × 16.4 + 8 + 0.05 = 174.25 m behind.
					float lastZ = h.S - h.Dir * (_firstGap + Mathf.Max(0, h.Cars - 1) * _carGap - _carDims.Rear + 0.05f);
					// With no cars, the tail light sits at the locomotive's own rear.
					if (h.Cars == 0) lastZ = h.S + h.Dir * (_locoDims.Rear - 0.05f);
					Sample(line, lastZ, out Vector3 lastPos, out var lastTan);
					Vector3 red = lastPos - off + Vector3.up * (_carDims.Base + 1.5f);
					TailLight(buf, ref n, red, -lastTan * h.Dir, h.Seed, f, camPos, camFwd, coneCos, maxD, keep);
				}
				if (doBodies && dist < bodyDistance + 400f)
				{
					float fade = keep;
					// Bodies fade from 85% of bodyDistance to nothing at it.
					float startFade = bodyDistance * 0.85f;
					if (dist > startFade) fade *= Mathf.Clamp01((bodyDistance - dist) / (bodyDistance - startFade));
					if (fade > 0.03f)
					{
						Body(_locoBodies.Buffer, ref locoBodies, p + Vector3.up * _locoDims.Base, forward, fade, LocoPaint(h.Seed), camPos);
						// Stops once the wagon buffer is full.
						for (int c = 0; c < h.Cars && wagonBodies < _carBodies.Buffer.Length; c++)
						{
							float z = h.S - h.Dir * (_firstGap + c * _carGap);
							Sample(line, z, out Vector3 carPos, out Vector3 carTangent);
							Vector3 wp = carPos - off + Vector3.up * _carDims.Base;
							Body(_carBodies.Buffer, ref wagonBodies, wp, carTangent * h.Dir, fade, CarPaint(h.Seed * 31 + c), camPos);
						}
					}
				}
			}
			bodies = locoBodies + wagonBodies;
			BodiesDrawn = bodies;
			LightsDrawn = n;

			float brightness = f.Brightness * f.Night;
			if (doLights && n > 0)
			{
				_glows.Submit(n, new Color(brightness, brightness, brightness, 1f));
			}
			else
			{
				_glows.Hide();
			}
			if (doPools && pools > 0)
			{
				float a = 0.35f * brightness;
				_pools.Submit(pools, new Color(a, a, a, 1f));
			}
			else _pools.Hide();
			if (doBodies && locoBodies > 0) _locoBodies.Submit(locoBodies, f.BodyTint); else _locoBodies.Hide();
			if (doBodies && wagonBodies > 0) _carBodies.Submit(wagonBodies, f.BodyTint); else _carBodies.Hide();

			int spotCount = 0;
			if (nearestLoco != null)
			{
				SetSpot(spotCount, nearestLoco, nearestLocoDistance, f);
				spotCount++;
			}
			// The second spot only when both slots are wanted.
			if (secondLoco != null && spotsTarget > 1)
			{
				SetSpot(spotCount, secondLoco, secondLocoDistance, f);
				spotCount++;
			}
			HideSpots(spotCount);
			SpotsOn = spotCount;
		}

		void FrontLights(Particle[] buf, ref int n, Vector3 head, Vector3 ditchL, Vector3 ditchR,
			Vector3 forward, in Frame f, Vector3 cam, Vector3 fwd, float cosCone, float maxD, float k = 1f)
		{
			if (buf == null) return;
			// Where a pixel at this distance covers under 0.6 m, the three lamps are drawn apart.
			// Beyond that, only the headlight is drawn, brighter and larger, standing for all
			// three.
			bool dot = (head - cam).magnitude * f.MetresPerPixel < 0.6f;
			Lamp(buf, ref n, head, forward, 0.05f, HeadColour, k * (dot ? 1f : 1.4f), f.LightPixels * (dot ? 1.7f : 2.2f), 1f, f, cam, fwd, cosCone, maxD);
			if (!dot) return;
			Lamp(buf, ref n, ditchL, forward, 0.04f, DitchColour, k * 0.85f, f.LightPixels * 1.15f, 0.7f, f, cam, fwd, cosCone, maxD);
			Lamp(buf, ref n, ditchR, forward, 0.04f, DitchColour, k * 0.85f, f.LightPixels * 1.15f, 0.7f, f, cam, fwd, cosCone, maxD);
		}

		/// <summary>The red tail light, flashing briefly once a cycle.</summary>
		void TailLight(Particle[] buf, ref int n, Vector3 p, Vector3 backward, int seed,
			in Frame f, Vector3 cam, Vector3 fwd, float cosCone, float maxD, float k = 1f)
		{
			if (buf == null) return;
			// 1.1 cycles a second; the seed's low byte shifts the phase so trains don't flash
			// together.
			float t = Mathf.Repeat(Time.time * 1.1f + ((seed & 255) / 255f), 1f);
			// A half sine over the first 22% of each cycle: about 0.2 s lit in every 0.91 s.
			float flash = t < 0.22f ? Mathf.Sin(t / 0.22f * Mathf.PI) : 0f;
			if (flash <= 0.01f) return;
			// Tail lights stop at 60% of the headlights' range.
			Lamp(buf, ref n, p, backward, 0.2f, TailColour, k * flash, f.LightPixels * 1.1f, 0.6f, f, cam, fwd, cosCone, maxD * 0.6f);
		}

		/// <summary>One lamp as a glow particle: brighter when it faces the camera, at least its given pixel size, and
		/// pulled a little toward the camera.</summary>
		static void Lamp(Particle[] buf, ref int n, Vector3 p, Vector3 axis, float side, Color colour, float k,
			float pixels, float minSize, in Frame f, Vector3 cam, Vector3 fwd, float cosCone, float maxD)
		{
			if (n >= buf.Length) return;
			float vx = cam.x - p.x, vy = cam.y - p.y, vz = cam.z - p.z;
			float d2 = vx * vx + vy * vy + vz * vz;
			// Skipped beyond maxD and within 0.5 m of the camera.
			if (d2 >= maxD * maxD || d2 < 0.25f) return;
			float d = Mathf.Sqrt(d2);
			float inv = 1f / d;
			float ux = vx * inv, uy = vy * inv, uz = vz * inv;
			// The vector runs from the lamp to the camera, so it is negated to compare with the
			// view direction; lamps outside the cone are skipped.
			if (-(ux * fwd.x + uy * fwd.y + uz * fwd.z) < cosCone) return;
			// Facing is 1 once the lamp axis is within about 45° of the camera (cos ≥ 0.7) and 0
			// once it is side-on, then smoothstepped. side is the share still shown from the side
			// or behind, e.g. 5% for a headlight.
			float facing = Mathf.Clamp01((axis.x * ux + axis.y * uy + axis.z * uz + 0.05f) / 0.75f);
			facing = facing * facing * (3f - 2f * facing);
			float alpha = k * (side + (1f - side) * facing);
			float fadeStart = maxD * 0.8f;
			// Linear fade over the last 20% of maxD.
			if (d > fadeStart) alpha *= 1f - (d - fadeStart) / (maxD - fadeStart);
			if (alpha <= 0.01f) return;
			// d × MetresPerPixel × pixels keeps about the same pixel size at any distance;
			// minSize, in metres, is the floor up close.
			float size = Mathf.Max(minSize, d * f.MetresPerPixel * pixels * 1.25f);
			// The glow is moved toward the camera and shrunk by (d - pull) / d, so its size on
			// screen doesn't change. At d = 100 and size 3: pull 2.5, size 2.925.
			float pull = Mathf.Min(1f + size * 0.5f, d * 0.25f);
			size *= (d - pull) * inv;
			buf[n].position = new Vector3(p.x + ux * pull, p.y + uy * pull, p.z + uz * pull);
			buf[n].startSize = size;
			buf[n].startColor = Rgb(colour, alpha);
			n++;
		}

		void SetSpot(int slot, TrainCarScript loco, float d, in Frame f)
		{
			var spot = _spots[slot];
			if (spot == null)
			{
				if (_spotRoot == null)
				{
					_spotRoot = new GameObject("NightTraffic Train Headlights");
					// Survives scene loads; Dispose destroys it with the lights under it.
					UnityEngine.Object.DontDestroyOnLoad(_spotRoot);
				}
				var go = new GameObject("Train Headlight " + slot);
				go.transform.SetParent(_spotRoot.transform, false);
				spot = go.AddComponent<Light>();
				spot.type = LightType.Spot;
				spot.shadows = LightShadows.None;
				spot.renderMode = LightRenderMode.ForcePixel;
				spot.color = HeadColour;
				_spots[slot] = spot;
			}
			var tr = loco.transform;
			var dims = DimsOf(loco, true);
			spot.transform.position = tr.TransformPoint(new Vector3(0f, dims.Base + dims.Height * 0.8f, dims.Front + 0.3f));
			// Tilted slightly down toward the track.
			spot.transform.rotation = Quaternion.LookRotation((tr.forward - tr.up * 0.07f).normalized, tr.up);
			spot.spotAngle = 46f;
			spot.innerSpotAngle = 18f;
			spot.range = 220f;
			// Full intensity up to 1100 m, zero at 1500 m.
			float fade = Mathf.Clamp01(1f - (d - 1100f) / 400f);
			spot.intensity = 1400f * fade * f.Night * f.Brightness;
			if (!spot.enabled) spot.enabled = true;
		}

		void HideSpots(int from)
		{
			for (int i = from; i < _spots.Length; i++)
				if (_spots[i] != null && _spots[i].enabled) _spots[i].enabled = false;
		}

		/// <summary>
		/// Masking the sign bit keeps the index non-negative. The 7 and 3 give a locomotive a
		/// different pick than a wagon with the same seed.
		/// </summary>
		static Color32 LocoPaint(int seed) => LocoPaints[(Hash(seed * 7 + 3) & int.MaxValue) % LocoPaints.Length];
		static Color32 CarPaint(int seed) => CarPaints[(Hash(seed) & int.MaxValue) % CarPaints.Length];

		/// <summary>
		/// One phantom body, pulled a little toward the camera and shrunk to match, so it keeps its size on screen.
		/// </summary>
		static void Body(Particle[] buf, ref int n, Vector3 pos, Vector3 forward, float scale, Color32 paint, Vector3 cam)
		{
			if (n >= buf.Length) return;
			float d = (pos - cam).magnitude;
			const float shift = 0.003f;
			// With shift 0.003, a body at 1000 m moves 3 m toward the camera and scales by 0.997,
			// keeping its size on screen.
			float shrink = d > 1f ? (d - d * shift) / d : 1f;
			buf[n].position = d > 1f ? pos + (cam - pos) / d * (d * shift) : pos;
			buf[n].rotation3D = Euler(forward);
			float s = scale * shrink;
			buf[n].startSize3D = new Vector3(s, s, s);
			buf[n].startColor = paint;
			n++;
		}

		static Vector3 Euler(Vector3 forward)
		{
			if (forward.sqrMagnitude < 1e-8f) return Vector3.zero;
			forward.Normalize();
			float yaw = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
			// Pitch is limited to ±30° (asin 0.5). It is negative because a positive X rotation in
			// Unity tips the nose down. A zero forward gives no rotation.
			return new Vector3(-Mathf.Asin(Mathf.Clamp(forward.y, -0.5f, 0.5f)) * Mathf.Rad2Deg, yaw, 0f);
		}

		/// <summary>
		/// The phantoms on every known line: the game's own trains where its spawner can be read, otherwise stand-ins
		/// (none on a line that is the same track as one a spawner runs).
		/// </summary>
		void CollectPhantoms()
		{
			foreach (var line in _lines.Values)
			{
				if (line.Server != null && CanReadServer)
				{
					try { HostTrains(line); continue; }
					catch (Exception e)
					{
						Plugin.LogOnce("train-host", "Train lights: reading the game's trains failed, using stand-in trains: " + e);
						line.Server = null;
					}
				}
				if (!line.Duplicate) StandIns(line);
			}
		}

		/// <summary>
		/// The game's own trains on a line its spawner runs, from the spawner's records. A train whose locomotive is
		/// loaded is lit as a real train instead.
		/// </summary>
		void HostTrains(RailLine line)
		{
			if (!(ServerTrains.GetValue(line.Server) is Array arr)) return;
			double now = Time.realtimeSinceStartupAsDouble;
			for (int i = 0; i < arr.Length; i++)
			{
				var at = arr.GetValue(i);
				if (at == null || (bool)AtPending.GetValue(at)) continue;            // not out yet
				var script = AtScript.GetValue(at) as TrainScript;
				// remote: the game has a train script but its locomotive isn't active here, so the
				// spawner's position is used as recorded.
				bool remote = script != null && (script.Locomotive == null || !script.Locomotive.gameObject.activeInHierarchy);
				if (script != null && !remote) continue;                             // being lit as a loaded train
				double pos = (double)AtPosition.GetValue(at);
				// Reached with !remote only when there is no train script; then the recorded
				// position is moved on by velocity times the seconds since it was set, in the same
				// 0..1 track units.
				if (!remote) pos += (double)AtVelocity.GetValue(at) * (now - (double)AtTime.GetValue(at)); // forward along the line
				// Wraps into 0..1: 1.03 becomes 0.03 and -0.02 becomes 0.98.
				pos -= Math.Floor(pos);
				int cars = 10;
				// Car counts are limited to 0..60.
				if (AtDefinition?.GetValue(at) is TrainDefinition def && def.TrainCars != null) cars = def.TrainCars.Count;
				// The seed is the line key's hash plus the slot index, so a slot keeps its paint
				// from session to session.
				_phantoms.Add(new Phantom { Line = line, S = DistanceAt(line, pos), Dir = 1f, Cars = Mathf.Clamp(cars, 0, 60), Seed = Hash(line.Key) + i });
			}
		}

		/// <summary>
		/// Stand-in trains on a line: one to three by its length, each from a phase of its own at about the learned
		/// speed. On a loop they run round; on an open line they run back and forth.
		/// </summary>
		void StandIns(RailLine line)
		{
			// One train per 9 km plus one, at most three: 20 km gives round(2.2) + 1 = 3, and 4 km
			// gives 1.
			int trains = Mathf.Clamp(Mathf.RoundToInt(line.Length / 9000f) + 1, 1, 3);
			float now = Time.time;
			for (int t = 0; t < trains; t++)
			{
				int seed = Hash(line.Key) + t * 977;
				// The seed's low 16 bits pick the start point along the line.
				float phase = (seed & 65535) / 65536f;
				// Each train runs at 90% to 110% of the learned speed, from bits 16..23 of its
				// seed.
				float metresPerSecond = _speed * (0.9f + 0.2f * ((seed >> 16) & 255) / 255f);
				float s, dir = 1f;
				if (line.Closed) s = Mathf.Repeat(phase * line.Length + metresPerSecond * now, line.Length);
				else
				{
					// An open line is run as a path of twice its length, out and then back. On a
					// 10 km line, 13 km along that path is 7 km from the start, heading back.
					float span = Mathf.Repeat(phase * 2f * line.Length + metresPerSecond * now, 2f * line.Length);
					if (span <= line.Length) s = span;
					else { s = 2f * line.Length - span; dir = -1f; }
				}
				// 8 to 18 cars, from the seed.
				_phantoms.Add(new Phantom { Line = line, S = s, Dir = dir, Cars = 8 + ((seed >> 8) & 7) + ((seed >> 4) & 3), Seed = seed, StandIn = true });
			}
		}

		/// <summary>Distance along the line for a 0-to-1 percent, the same 0..1 range the game's own track positions use.</summary>
		static float DistanceAt(RailLine line, double percent)
		{
			// Treats the points as evenly spaced in percent, as SampleServer and SampleTrack make
			// them (i / n). With 101 points, percent 0.255 gives segment 25, halfway along;
			// percent 1 is clamped to segment 99 at its end, S[100].
			int segments = line.P.Length - 1;
			double scaled = Math.Max(0d, Math.Min(1d, percent)) * segments;
			int index = Math.Min(segments - 1, (int)scaled);
			float frac = (float)(scaled - index);
			return line.S[index] + (line.S[index + 1] - line.S[index]) * frac;
		}

		/// <summary>A position and the direction of travel at a distance along the line.</summary>
		static void Sample(RailLine line, float s, out Vector3 pos, out Vector3 tangent)
		{
			float[] d = line.S;
			float len = line.Length;
			// A loop wraps the distance; an open line clamps it to its ends.
			s = line.Closed ? Mathf.Repeat(s, len) : Mathf.Clamp(s, 0f, len);
			int lo = 0;
			int hi = d.Length - 1;
			// Binary search for the segment where S[lo] <= s <= S[hi].
			while (hi - lo > 1)
			{
				int mid = (lo + hi) >> 1;
				if (d[mid] <= s) lo = mid; else hi = mid;
			}
			float seg = d[hi] - d[lo];
			// A zero-length segment gives its start point.
			float f = seg > 1e-4f ? (s - d[lo]) / seg : 0f;
			pos = Vector3.LerpUnclamped(line.P[lo], line.P[hi], f);
			tangent = line.P[hi] - line.P[lo];
			tangent = tangent.sqrMagnitude > 1e-8f ? tangent.normalized : Vector3.forward;
		}

		void Learn(TrainScript train)
		{
			var cars = train.TrainCars;
			if (train.TargetSpeed > 2f && train.TargetSpeed < 60f) _speed = Mathf.Lerp(_speed, train.TargetSpeed, 0.02f);
			var loco = cars[0];
			if (loco != null) _locoDims = DimsOf(loco, true);
			for (int i = 1; i < cars.Count; i++)
			{
				var car = cars[i];
				if (car == null) continue;
				float gap = car.DistanceToFrontCar;
				// Gaps outside 5..40 m are ignored. The first gap moves faster, since each train
				// shows it only once.
				if (gap > 5f && gap < 40f)
				{
					if (i == 1) _firstGap = Mathf.Lerp(_firstGap, gap, 0.1f);
					else _carGap = Mathf.Lerp(_carGap, gap, 0.02f);
				}
				// Wagon sizes come from the car right behind the locomotive.
				if (i == 1) _carDims = DimsOf(car, false);
			}
		}

		/// <summary>A train car's body, measured once off its own meshes in the car's own space, cached per car.</summary>
		Dims DimsOf(TrainCarScript car, bool loco)
		{
			int key = car.GetInstanceID();
			if (_dims.TryGetValue(key, out var have)) return have;
			var def = loco ? DefaultLoco : DefaultCar;
			try
			{
				// Each mesh's own bounds, their corners taken into the car's own space.
				var toRoot = car.transform.worldToLocalMatrix;
				Bounds b = default;
				bool any = false;
				foreach (var r in car.GetComponentsInChildren<Renderer>(true))
				{
					Mesh mesh = null;
					if (r is MeshRenderer) { var f = r.GetComponent<MeshFilter>(); mesh = f != null ? f.sharedMesh : null; }
					else if (r is SkinnedMeshRenderer s) mesh = s.sharedMesh;
					if (mesh == null) continue;
					var m = toRoot * r.transform.localToWorldMatrix;
					var mb = mesh.bounds;
					// mesh.bounds is in the mesh's own space; its 8 corners are taken into car
					// space so rotated or scaled children count correctly.
					for (int i = 0; i < 8; i++)
					{
						Vector3 q = m.MultiplyPoint3x4(mb.center + Vector3.Scale(mb.extents,
							new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
						if (!any) { b = new Bounds(q, Vector3.zero); any = true; }
						else b.Encapsulate(q);
					}
				}
				// Sizes outside 4..40 m long, 1.5..8 m high or 1.5..6 m wide fall back to the
				// defaults.
				if (any && b.size.z > 4f && b.size.z < 40f && b.size.y > 1.5f && b.size.y < 8f && b.size.x > 1.5f && b.size.x < 6f)
				{
					def = new Dims { Front = b.max.z, Rear = b.min.z, Base = b.min.y, Height = b.size.y, HalfWidth = b.extents.x };
					// Logged only for the first few cars measured.
					if (_dims.Count < 4) Plugin.Log.LogInfo($"Train lights: {(loco ? "locomotive" : "wagon")} '{car.name}' measured {b.size.x:F1} x {b.size.y:F1} x {b.size.z:F1} m " +
														   $"(front {b.max.z:F1}, rear {b.min.z:F1}, base {b.min.y:F1} m from its origin).");
				}
				else if (_dims.Count < 4)
					Plugin.Log.LogInfo($"Train lights: '{car.name}' couldn't be measured ({(any ? $"{b.size.x:F1} x {b.size.y:F1} x {b.size.z:F1} m" : "no meshes")}); using standard sizes.");
			}
			catch (Exception e) { Plugin.LogOnce("train-measure", "Train lights: measuring a train car failed: " + e); }
			// A failed measurement is cached too, so it isn't retried; the cache is emptied past
			// 512 entries.
			if (_dims.Count > 512) _dims.Clear();
			_dims[key] = def;
			return def;
		}

		void Scan()
		{
			if (!_cacheLoaded)
			{
				_cacheLoaded = true;
				LoadCache();
				// The game's train spawner was renamed or reorganized; stand-in trains will be used instead.
				if (!CanReadServer)
					Plugin.Log.LogWarning("Trains: the game's train spawner can't be read in this version of the game "
						+ "(private members renamed?); phantom trains are drawn as stand-ins on the known tracks "
						+ "instead of the game's own trains.");
			}
			bool learnedSomething = false;
			_servers.RemoveAll(sv => sv == null || !sv.gameObject.activeInHierarchy);
			// While no spawner is known, look again at once, but only for the first few misses.
			if (_servers.Count == 0 && _serverMisses < 3) _nextServerSearch = 0f;
			if (CanReadServer && Time.unscaledTime >= _nextServerSearch)
			{
				_servers.Clear();
				foreach (var sv in UnityEngine.Object.FindObjectsByType<TrainSpawnerServerScript>(FindObjectsSortMode.None))
				{
					if (sv == null || !sv.gameObject.activeInHierarchy) continue;
					_servers.Add(sv);
					// Keyed by track path, so a spawner and the loaded track of the same line
					// share one entry; without a path, by spawner id.
					string key = KeyFromPath((ServerPath?.GetValue(sv) as string)) ?? ("spawner " + sv.SpawnerId);
					// A line is sampled once per key per session. Lines loaded from the cache
					// aren't in _sampled, so the game's own reading replaces them.
					if (!_sampled.Contains(key))
					{
						var line = SampleServer(sv, key);
						if (line != null) { _lines[key] = line; _sampled.Add(key); learnedSomething = true; }
					}
					// Links the spawner even when the line was read earlier or came from the
					// cache.
					if (_lines.TryGetValue(key, out var onIt)) onIt.Server = sv;
				}
				_serverMisses = _servers.Count == 0 ? _serverMisses + 1 : 0;
				// After three misses in a row, look every 12 seconds; with spawners found, every 10.
				_nextServerSearch = _serverMisses >= 3 ? Time.unscaledTime + 12f : (_servers.Count > 0 ? Time.unscaledTime + 10f : 0f);
			}
			foreach (var line in _lines.Values)
				if (line.Server != null && !_servers.Contains(line.Server)) line.Server = null;
			// The tracks loaded around the player, keyed by their spawner's path where it can be read.
			var manager = TrainManagerScript.Instance;
			if (manager != null && manager.Tracks != null)
				foreach (var track in manager.Tracks)
				{
					if (track == null || track.Spline == null) continue;
					string key = null;
					// If the spawner's path can't be read, the track's id is used.
					try { if (track.Spawner != null && ClientPath != null) key = KeyFromPath(ClientPath.GetValue(track.Spawner) as string); } catch (Exception) { }
					// Tracks with neither a path nor an id all share the key "track", so only the
					// first one sampled is kept this session.
					key = key ?? KeyFromPath(track.Id) ?? "track";
					if (_sampled.Contains(key)) continue;
					var line = SampleTrack(track, key);
					if (line == null) continue;
					if (_lines.TryGetValue(key, out var prev)) line.Server = prev.Server; // keep the link to the spawner
					_lines[key] = line; _sampled.Add(key); learnedSomething = true;
				}
			// Saves when a line was learned, or when a save was put off behind a running write
			// that has since finished.
			if (learnedSomething || (_savePending && (_saving == null || _saving.IsCompleted))) { _savePending = false; SaveCache(); }
			// A line without a spawner that is the same track as one with a spawner gets no stand-ins.
			foreach (var a in _lines.Values)
			{
				a.Duplicate = false;
				if (a.Server != null) continue;
				foreach (var b in _lines.Values)
					if (!ReferenceEquals(a, b) && b.Server != null && SameTrack(a, b)) { a.Duplicate = true; break; }
			}
		}

		/// <summary>Whether two sampled lines are the same track: the same length, and a point of one a few metres from a point of the other.</summary>
		static bool SameTrack(RailLine a, RailLine b)
		{
			// Lengths within 5% of the longer one, and the middle point of a within 40 m of some
			// point of b.
			if (Mathf.Abs(a.Length - b.Length) > 0.05f * Mathf.Max(a.Length, b.Length)) return false;
			var pa = a.P[a.P.Length / 2];
			for (int i = 0; i < b.P.Length; i++)
				if ((b.P[i] - pa).sqrMagnitude < 40f * 40f) return true;
			return false;
		}

		/// <summary>The part after the last '/' of a ref path, lower-cased, as the cache and log refer to a line.</summary>
		static string KeyFromPath(string path)
		{
			if (string.IsNullOrEmpty(path)) return null;
			// Both separators are accepted.
			int slash = path.LastIndexOfAny(new[] { '/', '\\' });
			string leaf = slash >= 0 ? path.Substring(slash + 1) : path;
			// Strip characters that would break the cache file format.
			leaf = leaf.Trim().ToLowerInvariant().Replace(";", "").Replace("|", "");
			return leaf.Length > 0 ? leaf : null;
		}

		RailLine SampleServer(TrainSpawnerServerScript server, string key)
		{
			try
			{
				double length = ServerLength != null ? Convert.ToDouble(ServerLength.GetValue(server)) : 0.0;
				// A point about every 8 m, 64 to 8000 segments: a 20 km track gives 2500 segments
				// and 2501 points.
				int n = Mathf.Clamp((int)(length / 8.0), 64, 8000);
				Vector3 off = Offset();
				var pts = new Vector3[n + 1];
				// One argument array, reused for every call.
				var args = new object[1];
				for (int i = 0; i <= n; i++)
				{
					args[0] = i / (double)n;
					pts[i] = (Vector3)ServerPosition.Invoke(server, args) + off;
				}
				return MakeLine(key, pts, true, "the game's train spawner");
			}
			catch (Exception e) { Plugin.LogOnce("train-sample-server", "Train lights: reading the track from the train spawner failed: " + e); return null; }
		}

		RailLine SampleTrack(TrainTrackScript track, string key)
		{
			try
			{
				SplineComputer sp = track.Spline;
				double length = sp.CalculateLength(0.0, 1.0);
				int n = Mathf.Clamp((int)(length / 8.0), 64, 8000);
				Vector3 off = Offset();
				var pts = new Vector3[n + 1];
				for (int i = 0; i <= n; i++) pts[i] = sp.EvaluatePosition(i / (double)n) + off;
				return MakeLine(key, pts, true, "the loaded track");
			}
			catch (Exception e) { Plugin.LogOnce("train-sample-track", "Train lights: reading the loaded train track failed: " + e); return null; }
		}

		static RailLine MakeLine(string key, Vector3[] points, bool fromGame, string source)
		{
			// Fewer than three points yields no line.
			if (points == null || points.Length < 3) return null;
			var dist = new float[points.Length];
			for (int i = 1; i < points.Length; i++)
			{
				var v = points[i];
				// A NaN here would carry into every later distance, so the line is dropped
				// instead.
				if (float.IsNaN(v.x) || float.IsNaN(v.y) || float.IsNaN(v.z) || float.IsInfinity(v.x)) return null;
				dist[i] = dist[i - 1] + (v - points[i - 1]).magnitude;
			}
			float len = dist[dist.Length - 1];
			// Lines under 100 m are dropped.
			if (len < 100f) return null;
			// A line whose ends are within 30 m of each other is treated as a loop.
			bool closed = (points[0] - points[points.Length - 1]).magnitude < 30f;
			var line = new RailLine { Key = key, P = points, S = dist, Length = len, Closed = closed, FromGame = fromGame };
			if (fromGame)
			{
				var st = points[0];
				Plugin.Log.LogInfo($"Train lights: train line '{key}' read from {source}: {len / 1000f:F1} km, " +
								   (closed ? "a loop" : "open ends") + $", starting at ({st.x:F0}, {st.y:F0}, {st.z:F0}).");
			}
			return line;
		}

		/// <summary>Where the sampled train lines are kept between sessions.</summary>
		static string CachePath => Path.Combine(Paths.CachePath, "NightTraffic.rails.txt");

		void LoadCache()
		{
			try
			{
				if (!File.Exists(CachePath)) return;
				int n = 0;
				foreach (string row in File.ReadAllLines(CachePath))
				{
					string[] parts = row.Split(';');
					// One row per line: "key;x,y,z|x,y,z|...". Rows that don't split in two, have
					// no key, or repeat a key already loaded are skipped.
					if (parts.Length != 2 || parts[0].Length == 0 || _lines.ContainsKey(parts[0])) continue;
					string[] pts = parts[1].Split('|');
					var points = new Vector3[pts.Length];
					bool ok = true;
					for (int i = 0; i < pts.Length && ok; i++)
					{
						string[] c = pts[i].Split(',');
						ok = c.Length == 3 && float.TryParse(c[0], NumberStyles.Float, CultureInfo.InvariantCulture, out points[i].x)
							&& float.TryParse(c[1], NumberStyles.Float, CultureInfo.InvariantCulture, out points[i].y)
							&& float.TryParse(c[2], NumberStyles.Float, CultureInfo.InvariantCulture, out points[i].z);
					}
					// A row with any unreadable point is dropped whole.
					if (!ok) continue;
					var line = MakeLine(parts[0], points, false, "cache");
					if (line != null) { _lines[parts[0]] = line; n++; }
				}
				if (n > 0) Plugin.Log.LogInfo($"Train lights: {n} train line(s) remembered from an earlier session.");
			}
			catch (Exception e) { Plugin.LogOnce("train-cache-load", "Train lights: reading " + CachePath + " failed: " + e.Message); }
		}

		void SaveCache()
		{
			try
			{
				// Only one write at a time; a save asked for meanwhile is flagged and started by a
				// later Scan.
				if (_saving != null && !_saving.IsCompleted) { _savePending = true; return; }
				var rows = new List<KeyValuePair<string, Vector3[]>>();
				// The point arrays are shared with the task, not copied. The shown code never
				// edits a line's points after MakeLine; it replaces the whole line.
				foreach (var line in _lines.Values) rows.Add(new KeyValuePair<string, Vector3[]>(line.Key, line.P));
				string path = CachePath;
				// The rows are gathered here (main thread); the file is written off it.
				_saving = Task.Run(() => WriteCache(rows, path));
			}
			catch (Exception e) { Plugin.LogOnce("train-cache-save", "Train lights: writing " + CachePath + " failed: " + e.Message); }
		}

		static void WriteCache(List<KeyValuePair<string, Vector3[]>> rows, string path)
		{
			try
			{
				var sb = new StringBuilder();
				foreach (var row in rows)
				{
					sb.Append(row.Key).Append(';');
					var pts = row.Value;
					for (int i = 0; i < pts.Length; i++)
					{
						var v = pts[i];
						if (i > 0) sb.Append('|');
						// One decimal and the invariant culture, matching the parsing in
						// LoadCache.
						sb.Append(v.x.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
						  .Append(v.y.ToString("F1", CultureInfo.InvariantCulture)).Append(',')
						  .Append(v.z.ToString("F1", CultureInfo.InvariantCulture));
					}
					sb.Append('\n');
				}
				Directory.CreateDirectory(Path.GetDirectoryName(path));
				File.WriteAllText(path, sb.ToString());
			}
			catch (Exception e) { Plugin.LogOnce("train-cache-save", "Train lights: writing " + path + " failed: " + e.Message); }
		}

		static Vector3 Offset()
		{
			GameWorld gw = GameWorld.Instance;
			return gw != null ? gw.FloatingOriginOffset : Vector3.zero;
		}

		/// <summary>
		/// Brightness is carried in the colour channels; alpha is always 255.
		/// </summary>
		static Color32 Rgb(Color c, float k) => new Color32(ToByte(c.r * k), ToByte(c.g * k), ToByte(c.b * k), 255);

		/// <summary>
		/// Clamps to 0..255 and truncates rather than rounds.
		/// </summary>
		static byte ToByte(float v) => v <= 0f ? (byte)0 : (v >= 1f ? (byte)255 : (byte)(v * 255f));

		/// <summary>A stable hash of a line's key, so a train keeps its livery from session to session.</summary>
		static int Hash(string s)
		{
			unchecked
			{
				uint h = 2166136261u;
				s = s ?? "";
				// Computed character by character, so the value doesn't depend on the runtime's
				// string hashing.
				for (int i = 0; i < s.Length; i++) { h ^= s[i]; h *= 16777619u; }
				// The sign bit is cleared, so the result is never negative.
				return (int)(h & 0x7fffffff);
			}
		}

		static int Hash(int x)
		{
			unchecked
			{
				int h = (x * unchecked((int)0x9E3779B1) ^ (int)((uint)(x * unchecked((int)0x9E3779B1)) >> 15)) * unchecked((int)0x85EBCA77);
				return h ^ (int)((uint)h >> 13);
			}
		}

		public IEnumerable<string> Describe()
		{
			if (_lines.Count == 0)
				yield return "no train line known yet (fly near the Bannock train track once)";
			else
				foreach (var line in _lines.Values)
					yield return $"'{line.Key}' {line.Length / 1000f:F1} km ({(line.FromGame ? "read this session" : "remembered")}" +
								 (line.Server != null ? ", the game's trains" : ", stand-in trains") + ")";
		}

		public void Hide()
		{
			_glows.Hide(); _pools.Hide();
			_locoBodies.Hide(); _carBodies.Hide();
			HideSpots(0);
			LightsDrawn = 0; BodiesDrawn = 0; SpotsOn = 0; RealTrains = 0; PhantomTrains = 0;
		}

		public void Clear()
		{
			// A fresh load: the spawners are found again and the car sizes measured again; the known track lines stay.
			_servers.Clear();
			_dims.Clear();
			foreach (var line in _lines.Values) line.Server = null;
			// Forces a scan and a spawner search on the next Update.
			_nextScan = 0f;
			_nextServerSearch = 0f;
			_serverMisses = 0;
			Hide();
		}

		public void Dispose()
		{
			Hide();
			_glows.Dispose(); _pools.Dispose(); _locoBodies.Dispose(); _carBodies.Dispose();
			if (_spotRoot != null) UnityEngine.Object.Destroy(_spotRoot);
			_spotRoot = null;
		}
	}
}
