/*
 * Runs an ambient bird population around a moving camera. Each Step reads one SimFrame and updates
 * threats and the travel direction, then sets a population target. On their own timers it spawns
 * flocks weighted by habitat score, keeps flocks over thermal sites and culls or recycles flocks.
 * It then steers every due flock's birds with neighbour flocking, anchor goals, height keeping and
 * threat flight. Draw reads the same Flocks list, sets each flock's Visible flag and sends
 * surviving birds to one of two drawers; Cull and the departure checks read that flag, so they act
 * on the most recent Draw. Flocks emptied by culling or by deaths are removed at the end of each
 * Step.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Birds
{
    // The AI. Step decides population, flocks obey Reynolds steering plus anchor
    // attraction and threat avoidance; Draw sends each bird to the right drawer.
    // Knows nothing about patches: everything per frame arrives in the SimFrame.
    internal sealed class BirdSim
    {
        /// <summary>
        /// Shared by stepping, culling, probing and drawing. A flock whose Birds list becomes empty
        /// stays here until the RemoveAll at the end of Step.
        /// </summary>
        public readonly List<Flock> Flocks = new List<Flock>();

        /// <summary>
        /// Recounted from the flocks only on Step frames with positive Dt. Between recounts each
        /// spawn path adds its birds, but culls do not subtract, so the value can briefly run high
        /// after a cull.
        /// </summary>
        public int BirdCount { get; private set; }
        /// <summary>
        /// Written only by Draw: the number of birds sent to a drawer in the last Draw.
        /// </summary>
        public int VisibleCount { get; private set; }
        // Drawn birds at least PopPixels across.
        public int BigCount { get; private set; }
        /// <summary>
        /// Recomputed every Step from density, activity and the smoothed habitat score, and never
        /// above MaxBirds.
        /// </summary>
        public float Target { get; private set; }
        public int StrikeCount => _strikes.Count;
        public string LastStrike => _strikes.Last;
        /// <summary>
        /// Starts at the midpoint. NoteProbe nudges it 15% toward each probe's score, and every
        /// spawn candidate nudges it 8%, rejected candidates included.
        /// </summary>
        public float LocalScore { get; private set; } = 0.5f;
        /// <summary>
        /// Only Clear writes this in the code here.
        /// </summary>
        public string HabitatHere { get; private set; } = "-";
        public int ThreatCount => _threats.List.Count;
        public Vector3 Travel => _travel;

        // Spawner counters.
        public int SpawnTries { get; private set; }
        /// <summary>
        /// Counts accepted candidates that lost the weighted draw in TrySpawn, not candidates
        /// turned down for poor habitat.
        /// </summary>
        public int RejectedHabitat { get; private set; }
        public int RejectedInView { get; private set; }
        public int FlocksSpawned { get; private set; }
        public int FlocksRecycled { get; private set; }

        /// <summary>
        /// Only one dev-panel flock exists at a time. Step drops this reference once the flock has
        /// no birds.
        /// </summary>
        public Flock TestFlock { get; private set; }

        /// <summary>
        /// Population at density 1, activity 1 and habitat score 1: 300 × 1 × 1 × (0.3 + 0.7) =
        /// 300.
        /// </summary>
        private const float BaseBirds = 300f;
        /// <summary>
        /// The regular spawner stops at 50 flocks. Thermal flocks may push the total up to 58.
        /// </summary>
        private const int MaxFlocks = 50;
        private const int MaxBirds = 1000;
        /// <summary>
        /// Probe handles up to six birds a frame and examines at most three times that many slots.
        /// </summary>
        private const int ProbesPerFrame = 6;
        private const int Candidates = 3;
        /// <summary>
        /// Apparent size in pixels that separates "big" birds in Draw and sets the pop-in distance
        /// in PopDistance.
        /// </summary>
        private const float PopPixels = 4f;

        /// <summary>
        /// Maps each occupied thermal site to the flock circling it. An entry is removed when its
        /// flock departs.
        /// </summary>
        private readonly Dictionary<GameBirds.ThermalSite, Flock> _thermalFlocks =
            new Dictionary<GameBirds.ThermalSite, Flock>();
        /// <summary>
        /// Reused buffer that GameBirds.ThermalsNear fills once a second.
        /// </summary>
        private readonly List<GameBirds.ThermalSite> _sites = new List<GameBirds.ThermalSite>();
        /// <summary>
        /// Scratch list that holds sites to remove, because entries cannot be removed from the
        /// dictionary while it is being enumerated.
        /// </summary>
        private readonly List<GameBirds.ThermalSite> _goneSites = new List<GameBirds.ThermalSite>();

        private readonly Threats _threats = new Threats();
        private readonly Strikes _strikes = new Strikes();

        /// <summary>
        /// Absolute f.Time deadlines. All three start at zero, so the first Step runs the thermal,
        /// spawn and cull work at once.
        /// </summary>
        private float _nextSpawn, _nextThermals, _nextCull;
        /// <summary>
        /// Offsets which distant flocks tick on a given frame and rotates which neighbours each
        /// bird samples.
        /// </summary>
        private int _frame;
        /// <summary>
        /// Index of the next bird to probe, counted across all flocks laid end to end. Probe turns
        /// it back into a flock and an offset every frame.
        /// </summary>
        private int _probeCursor;
        /// <summary>
        /// Gives each new flock its Serial, which staggers distant flocks' ticks.
        /// </summary>
        private int _serial;

        private Vector3 _travel; // unit, flat
        private bool _moving;

        /// <summary>
        /// Resets flocks and counters but leaves the strike records, the thermal and cull timers,
        /// the frame and serial counters and the travel state as they are.
        /// </summary>
        public void Clear()
        {
            Flocks.Clear();
            _thermalFlocks.Clear();
            _threats.Clear();
            BirdCount = 0;
            VisibleCount = BigCount = 0;
            _nextSpawn = 0f;
            FlocksSpawned = FlocksRecycled = 0;
            SpawnTries = RejectedHabitat = RejectedInView = 0;
            TestFlock = null;
            LocalScore = 0.5f;
            HabitatHere = "-";
        }

        /// <summary>
        /// Only the strike state is told about the shift; no bird or flock position is changed
        /// here.
        /// </summary>
        public void OnOriginShift() => _strikes.OnOriginShift();

        // Smoothed, so one unlucky sample does not swing the spawn weighting or the
        // population cap.
        public void NoteProbe(HabitatInfo info)
        {
            // Example: with LocalScore 0.5 and a probe scoring 1.0, the result is 0.5 + 0.15 × 0.5
            // = 0.575.
            LocalScore = Mathf.Lerp(LocalScore, info.Score, 0.15f);
        }

        public void Dispose() => _strikes.Dispose();

        // ------------------------------------------------------------------
        // Simulation (runs every frame; cheap work only).
        // ------------------------------------------------------------------

        public void Step(ref SimFrame f)
        {
            // Incremented first, so the tick stagger and the neighbour sampling below see this
            // frame's value.
            _frame++;
            // Threats update before anything else, so the travel direction, culling and steering
            // all see this frame's threats.
            _threats.Update(f.Dt, f.CameraAbs, f.Offset, f.Scatter, Flocks);

            UpdateTravel(ref f);

            float camAgl = f.CameraAbs.y - f.CameraGround;
            // Example: Density 1, Activity 1 and LocalScore 0.5 give 300 × (0.3 + 0.35) = 195
            // birds; Density 3 with score 1 gives 900. The result is capped at MaxBirds.
            Target = Mathf.Min(MaxBirds,
                BaseBirds * f.Density * f.Activity * (0.3f + 0.7f * Mathf.Clamp01(LocalScore)));
            // With a zero target, existing flocks count as surplus and Cull removes them one per
            // tick.
            if (camAgl > 1500f)
            {
                Target = 0f; // high mountains and orbit cameras stay empty
            }

            if (f.Time >= _nextThermals)
            {
                // Thermal sites are re-read once a second, not every frame.
                _nextThermals = f.Time + 1f;
                UpdateThermals(ref f);
            }

            // Fill faster after a jump or while well below the target.
            if (f.Time >= _nextSpawn)
            {
                // The next attempt comes after 0.12 s while filling, after 0.3 s while below 70%
                // of the target, and otherwise after 0.7 s. Example: Target 200 and BirdCount 130
                // gives 130 < 140, so 0.3 s. The timer advances even when no attempt is made.
                _nextSpawn = f.Time + (f.Filling
                    ? 0.12f
                    : (BirdCount < Target * 0.7f ? 0.3f : 0.7f));
                // At most one spawn attempt, and so at most one new flock, per interval.
                if (BirdCount < Target && Flocks.Count < MaxFlocks)
                {
                    TrySpawn(ref f);
                }
            }

            if (f.Time >= _nextCull)
            {
                // The 0.5 s interval matches the fixed 0.5 that Cull adds to each flock's Age.
                _nextCull = f.Time + 0.5f;
                Cull(ref f);
            }

            // While the game is paused there is nothing to simulate.
            if (f.Dt > 0f)
            {
                Probe(ref f);
                int n = 0;
                bool hasLocal = _threats.HasLocal;
                // Read even when no local threat exists, but only used when hasLocal is true.
                Vector3 local = _threats.LocalThreat.Position;
                for (int i = 0; i < Flocks.Count; i++)
                {
                    Flock fl = Flocks[i];
                    // Flock-level culling: nearby flocks tick every frame, distant ones every
                    // 2nd or 3rd with an accumulated dt, instead of one global rate.
                    float distSqr = FlatDistanceSq(fl.Centre, f.CameraAbs);
                    if (hasLocal)
                    {
                        distSqr = Mathf.Min(distSqr, FlatDistanceSq(fl.Centre, local));
                    }
                    // Beyond 1000 m a flock ticks every third frame, beyond 500 m every second
                    // frame, and otherwise every frame. Example: a flock 700 m away with Serial 5
                    // ticks when (_frame + 5) is even.
                    int every = distSqr > 1000f * 1000f ? 3 : (distSqr > 500f * 500f ? 2 : 1);
                    // Skipped frames accumulate their time, so slow-ticking flocks still cover the
                    // same distance overall.
                    fl.PendingDt += f.Dt;
                    if (every == 1 || (_frame + fl.Serial) % every == 0)
                    {
                        // Caps one step at 0.25 s, so a long gap loses time rather than producing
                        // one large integration step.
                        float simDt = Mathf.Min(fl.PendingDt, 0.25f);
                        fl.PendingDt = 0f;
                        StepFlock(fl, ref f, simDt);
                    }
                    // Counts every flock's birds, including flocks not stepped this frame.
                    n += fl.Birds.Count;
                }
                BirdCount = n;
            }

            // This is the only place flocks leave the list. Cull empties flocks with Birds.Clear,
            // and StepFlock drops dead birds, so both end up here.
            Flocks.RemoveAll(fl => fl.Birds.Count == 0);
            // Once emptied, the test flock is forgotten, and the dev panel can spawn a new one.
            if (TestFlock != null && TestFlock.Birds.Count == 0)
            {
                TestFlock = null;
            }
        }

        // Flat distance, regardless of height.
        private static float FlatDistanceSq(Vector3 a, Vector3 b)
        {
            float dx = a.x - b.x, dz = a.z - b.z;
            return dx * dx + dz * dz;
        }

        // ------------------------------------------------------------------
        // Travel direction (flat, unit), used to spawn ahead and cull behind.
        // ------------------------------------------------------------------

        private void UpdateTravel(ref SimFrame f)
        {
            // The travel direction normally follows the camera's velocity.
            Vector3 v = f.CameraVel;
            // Within 400 m of the local threat, its velocity is used instead of the camera's.
            if (_threats.HasLocal && FlatDistanceSq(_threats.LocalThreat.Position, f.CameraAbs) < 400f * 400f)
            {
                v = _threats.LocalThreat.Velocity; // riding along with the local threat
            }
            v.y = 0f;
            // Flat speed above 10 m/s counts as moving. The squared comparison avoids a square
            // root.
            _moving = v.sqrMagnitude > 10f * 10f;
            if (_moving)
            {
                _travel = v.normalized;
                return;
            }
            // When not moving, the flat camera forward is used. If the camera looks almost
            // straight up or down (flat length under 0.2, and 0.04 is 0.2 squared), travel becomes
            // zero and spawning falls back to random bearings.
            Vector3 fwd = f.CameraForward;
            fwd.y = 0f;
            _travel = fwd.sqrMagnitude > 0.04f ? fwd.normalized : Vector3.zero;
        }

        // ------------------------------------------------------------------
        // Population: habitat-aware spawning and despawning.
        // ------------------------------------------------------------------

        // Distance at which a 1.4 m span is PopPixels across, clamped to at least 250 m.
        private static float PopDistance(ref SimFrame f, float radius)
        {
            // MetresPerPixel is metres per pixel per metre of distance, as Draw uses it. Example:
            // SizeScale 1 and MetresPerPixel 0.001 give 1.4 / (4 × 0.001) = 350 m, then clamped
            // between 250 m and three quarters of the radius. The 1e-5 floor keeps the division
            // finite.
            return Mathf.Clamp(1.4f * f.SizeScale /
                               (PopPixels * Mathf.Max(f.MetresPerPixel, 1e-5f)), 250f, radius * 0.75f);
        }

        private void TrySpawn(ref SimFrame f)
        {
            float radius = f.SpawnRadius;
            float camAgl = f.CameraAbs.y - f.CameraGround;
            float pop = PopDistance(ref f, radius);
            // The chance of a high flock is 10% at or below 120 m above ground and rises to 60% at
            // 600 m. Example: at 360 m the InverseLerp is 0.5, so the chance is 35%.
            bool high = Random.value < 0.1f + 0.5f * Mathf.InverseLerp(120f, 600f, camAgl);
            // Height above ground used to place candidates. High flocks use 60% of the camera's
            // height clamped to 120–350 m (a camera at 400 m gives 240 m); other flocks use 50 m.
            float aglMax = high ? Mathf.Clamp(camAgl * 0.6f, 120f, 350f) : 50f;

            // Chance that a candidate is placed ahead: 0 with no travel direction, 0.8 when
            // moving, and 0.6 when only the camera's facing is known.
            float ahead = _travel == Vector3.zero ? 0f : (_moving ? 0.8f : 0.6f);
            // Half-width of the sector used for ahead candidates. Example: a 30° view half-angle
            // gives 40°, and the result is always within 35–70°.
            float fovSector = Mathf.Clamp(f.ViewHalfAngle + 10f, 35f, 70f);

            SpawnTries++;
            // Three candidates; pick one at random, weighted by habitat score.
            Vector3 best = Vector3.zero;
            HabitatInfo bestInfo = default;
            float bestWeight = 0f;
            int accepted = 0;
            for (int c = 0; c < Candidates; c++)
            {
                Vector3 dir;
                float dist;
                if (Random.value < ahead)
                {
                    // Ahead of travel, within the view sector.
                    dir = Quaternion.Euler(0f, Random.Range(-fovSector, fovSector), 0f) * _travel;
                    // Ahead candidates start 60 m out while filling, and otherwise at the pop
                    // distance or 60% of the radius, whichever is smaller. They always stay inside
                    // 95% of the radius.
                    dist = Random.Range(f.Filling ? 60f : Mathf.Min(pop, radius * 0.6f), radius * 0.95f);
                }
                else
                {
                    float a = Random.Range(0f, Mathf.PI * 2f);
                    dir = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                    // Candidates on random bearings keep at least 150 m away unless the area is
                    // being filled.
                    dist = f.Filling ? Random.Range(60f, radius * 0.9f) : Random.Range(150f, radius * 0.95f);
                }
                // The candidate is built flat. Its height is set below, once the habitat probe has
                // given the ground level.
                Vector3 candidate = new Vector3(f.CameraAbs.x + dir.x * dist, 0f, f.CameraAbs.z + dir.z * dist);
                HabitatInfo info = Habitat.Probe(candidate);
                // Every probed candidate feeds the smoothed score, including candidates later
                // rejected for being in view.
                LocalScore = Mathf.Lerp(LocalScore, info.Score, 0.08f);
                candidate.y = info.Ground + aglMax; // initial height above the ground

                // Never pop into existence close by where the player is looking.
                if (!f.Filling && (candidate - f.CameraAbs).sqrMagnitude < pop * pop && Visible(ref f, candidate - f.Offset, 150f))
                {
                    RejectedInView++;
                    continue;
                }

                accepted++;
                // Scores are floored at 0.05, so even a zero-score habitat can win now and then.
                float w = Mathf.Max(info.Score, 0.05f);
                bestWeight += w;
                if (Random.value * bestWeight < w)
                {
                    best = candidate;
                    bestInfo = info;
                }
            }
            // If all candidates were rejected, nothing spawns, but SpawnTries has already counted
            // the attempt.
            if (accepted == 0)
            {
                return;
            }
            RejectedHabitat += accepted - 1; // the losing accepted candidates
            Spawn(ref f, best, bestInfo, high, camAgl);
        }

        private void Spawn(ref SimFrame f, Vector3 spot, HabitatInfo info, bool high, float cameraAgl)
        {
            // Any habitat other than Inland gets gulls. Inland habitat gets crows for high flocks,
            // a 55/45 pigeon/starling mix in cities, and otherwise starlings.
            Species sp;
            if (info.Kind != HabitatKind.Inland)
            {
                sp = Species.Get(SpeciesId.Gull);
            }
            else if (high)
            {
                sp = Species.Get(SpeciesId.Crow);
            }
            else if (info.City)
            {
                sp = Species.Get(Random.value < 0.55f ? SpeciesId.Pigeon : SpeciesId.Starling);
            }
            else
            {
                sp = Species.Get(SpeciesId.Starling);
            }

            var flock = new Flock
            {
                Species = sp,
                Habitat = info,
                Anchor = new Vector3(spot.x, info.Ground, spot.z),
                Centre = spot,
                // High-altitude flocks are fenced well above the ground, and they stay.
                High = high,
                AglMin = sp.AglMin,
                AglMax = sp.AglMax,
                Serial = _serial++
            };
            // High flocks replace the species height band with one from 90 m up to 75% of the
            // camera's height, clamped to 160–450 m.
            if (high)
            {
                flock.AglMin = 90f;
                flock.AglMax = Mathf.Clamp(cameraAgl * 0.75f, 160f, 450f);
            }

            // How the flock moves.
            float pTransit = high ? 0.6f
                : sp.Id == SpeciesId.Gull ? 0.3f
                : sp.Id == SpeciesId.Crow ? 0.5f
                : sp.Id == SpeciesId.Starling ? 0.15f
                : 0.25f;
            // The chance of a Transit flock is 0.6 for high flocks, then 0.3 for gulls, 0.5 for
            // crows, 0.15 for starlings and 0.25 for other species.
            flock.Mode = Random.value < pTransit ? FlockMode.Transit : FlockMode.Orbit;
            if (flock.Mode == FlockMode.Transit)
            {
                Vector3 h;
                // Near land, the heading is perpendicular to LandDirection, so the flock travels
                // along it, with a random sign choosing the way.
                if (info.LandDirection != Vector3.zero)
                {
                    h = Vector3.Cross(Vector3.up, info.LandDirection) * (Random.value < 0.5f ? 1f : -1f);
                }
                else if (Random.value < 0.5f)
                {
                    // Otherwise, half the time the flock heads roughly toward the camera, within
                    // ±50° of the direct bearing.
                    Vector3 fromPlayer = f.CameraAbs - spot;
                    fromPlayer.y = 0f;
                    h = Quaternion.Euler(0f, Random.Range(-50f, 50f), 0f) *
                        (fromPlayer.normalized);
                }
                else
                {
                    float a = Random.Range(0f, Mathf.PI * 2f);
                    h = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
                }
                // Falls back to world forward when the heading is near zero length, for example
                // when spawned right under the camera.
                flock.Heading = h.sqrMagnitude > 0.01f ? h.normalized : Vector3.forward;
            }
            // The starting orbit radius depends on species, with gulls widest at 45–150 m.
            flock.OrbitBase = sp.Id switch
            {
                SpeciesId.Gull => Random.Range(45f, 150f),
                SpeciesId.Crow => Random.Range(40f, 110f),
                SpeciesId.Starling => Random.Range(35f, 80f),
                _ => Random.Range(30f, 75f)
            };
            // First orbit "change of mind" after 6–14 s. StepFlock resets the timer after that.
            flock.ModeTimer = Random.Range(6f, 14f);

            // Random.Range with ints excludes its upper bound, hence the +1 that lets FlockMax
            // occur.
            int wanted = Random.Range(sp.FlockMin, sp.FlockMax + 1);
            // The size grows with density: ×1 at density 1 or less, ×1.5 at density 3 or more.
            // Example: 20 birds at density 2 become 25.
            wanted = Mathf.RoundToInt(wanted * Mathf.Lerp(1f, 1.5f, Mathf.InverseLerp(1f, 3f, f.Density)));
            // Capped by the remaining deficit (plus one minimum flock) and the bird budget.
            int want = Mathf.Max(sp.FlockMin, Mathf.RoundToInt(Target - BirdCount) + sp.FlockMin);
            // The final size also fits within the remaining global budget of MaxBirds.
            wanted = Mathf.Clamp(wanted, 1, Mathf.Min(want, MaxBirds - BirdCount));
            // Handles a clamp that leaves no room, so no empty flock is created.
            if (wanted <= 0)
            {
                return;
            }

            float turn = Random.value < 0.5f ? 1f : -1f;
            // The scatter disc grows with the square root of the bird count. Example: 16 birds
            // with a separation of 2 m give 4 × 2 × 1.6 = 12.8 m.
            float spread = Mathf.Sqrt(wanted) * sp.Separation * 1.6f;

            // How high the flock wants to fly above the ground.
            float target = high
                ? Random.Range(flock.AglMin + 20f, flock.AglMax)
                : Random.Range(sp.AglMin, Mathf.Lerp(sp.AglMin, sp.AglMax, 0.6f));
            // Low gulls at cliffs start 20 m higher.
            if (info.Cliff && sp.Id == SpeciesId.Gull && !high)
            {
                target += 20f;
            }
            for (int i = 0; i < wanted; i++)
            {
                Vector2 off = Random.insideUnitCircle * spread;
                var bird = NewBird(sp, f.Filling);
                // About 20% of gulls circle against the rest of their flock. All other species
                // share one turn direction.
                bird.Dir = sp.Id == SpeciesId.Gull && Random.value < 0.2f ? -turn : turn;
                // Each bird's orbit radius is its own multiple (0.65–1.35) of the flock's base
                // radius.
                bird.OrbitK = Random.Range(0.65f, 1.35f);
                bird.OrbitR = flock.OrbitBase * bird.OrbitK;
                // Preferred height jitters ±10 m around the flock target and stays inside the
                // flock's band.
                bird.PrefAgl = Mathf.Clamp(target + Random.Range(-10f, 10f), flock.AglMin, flock.AglMax);
                // An orbiting flock spawns on its own ring rather than in a disc around
                // the anchor.
                Vector3 startPos = flock.Anchor + new Vector3(off.x, 0f, off.y);
                // Gulls start on their own radius and others on the flock's base radius, each with
                // half the disc offset as scatter.
                if (flock.Mode == FlockMode.Orbit)
                {
                    float ang = Random.Range(0f, Mathf.PI * 2f);
                    float r = sp.Id == SpeciesId.Gull ? bird.OrbitR : flock.OrbitBase;
                    startPos = flock.Anchor + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r
                                            + new Vector3(off.x, 0f, off.y) * 0.5f;
                }
                // Start height is set from the probed ground, not from the candidate's y, with ±4
                // m jitter.
                startPos.y = info.Ground + bird.PrefAgl + Random.Range(-4f, 4f);
                bird.Pos = startPos;
                // Transit birds fly the same way from the first frame.
                Vector3 from = startPos - flock.Anchor;
                from.y = 0f;
                // Orbiting birds start moving along their circle's tangent in their own turn
                // direction. A bird within 1 m of the anchor has no usable tangent and uses world
                // forward.
                Vector3 heading = flock.Mode == FlockMode.Transit
                    ? flock.Heading
                    : from.sqrMagnitude > 1f
                        ? Vector3.Cross(Vector3.up, from.normalized) * bird.Dir
                        : Vector3.forward;
                // Speed starts at the bird's cruise speed, so there is no acceleration phase after
                // spawning.
                bird.Vel = heading.normalized * bird.Cruise;
                flock.Birds.Add(bird);
            }

            Flocks.Add(flock);
            // Added here so later spawns this frame see the new total before Step recounts.
            BirdCount += wanted;
            FlocksSpawned++;
        }

        // Dev-panel spawn: ignores habitat, pins the flock near the camera.
        public int SpawnTest(ref SimFrame f, Vector3 cameraForward)
        {
            // Any previous test flock is emptied and removed at once, so only one exists.
            if (TestFlock != null)
            {
                TestFlock.Birds.Clear();
                Flocks.Remove(TestFlock);
                TestFlock = null;
            }
            Vector3 dir = cameraForward.sqrMagnitude > 0.01f ? cameraForward.normalized : Vector3.forward;
            // The flock is placed 110 m along the given forward direction from the camera.
            Vector3 p = f.CameraAbs + dir * 110f;
            float ground = Habitat.Ground(p, 400f, 5000f, out bool water, out _);
            // Keeps the flock at least 15 m above the ground found there. The water flag picks the
            // habitat kind below.
            p.y = Mathf.Max(p.y, ground + 15f);
            Species sp = Species.Get(SpeciesId.Gull);
            var info = new HabitatInfo { Kind = water ? HabitatKind.OpenWater : HabitatKind.Inland, Ground = ground, Score = 1f };
            // The huge ModeTimer stops orbit changes. PinnedUntil keeps Cull from choosing or
            // grounding the flock for 120 s and freezes preferred-height drift. CalmUntil makes
            // the birds ignore threats for the first 20 s.
            var flock = new Flock
            {
                Species = sp, Habitat = info, Mode = FlockMode.Orbit,
                Anchor = new Vector3(p.x, ground, p.z), Centre = p, OrbitBase = 26f,
                ModeTimer = 1e9f, IsTest = true, PinnedUntil = f.Time + 120f,
                CalmUntil = f.Time + 20f, AglMin = sp.AglMin, AglMax = sp.AglMax,
                Serial = _serial++
            };
            float turn = Random.value < 0.5f ? 1f : -1f;
            float aglT = p.y - ground;
            // Twelve birds are created with instant visibility, all on one ring turning the same
            // way, and each bird's Ground is preset.
            for (int i = 0; i < 12; i++)
            {
                Bird bird = NewBird(sp, true);
                bird.Dir = turn;
                bird.OrbitK = Random.Range(0.7f, 1.3f);
                bird.OrbitR = flock.OrbitBase * bird.OrbitK;
                bird.PrefAgl = aglT + Random.Range(-4f, 4f);
                bird.Ground = ground;
                float ang = Random.Range(0f, Mathf.PI * 2f);
                bird.Pos = new Vector3(p.x + Mathf.Cos(ang) * bird.OrbitR, p.y + Random.Range(-3f, 3f),
                                       p.z + Mathf.Sin(ang) * bird.OrbitR);
                // Velocity is tangent to the ring at the bird's angle, so the orbit is under way
                // from the first frame.
                bird.Vel = Vector3.Cross(Vector3.up, new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang))) * turn * bird.Cruise;
                flock.Birds.Add(bird);
            }
            Flocks.Add(flock);
            BirdCount += 12;
            TestFlock = flock;
            // Returns the number of birds added, always 12.
            return 12;
        }

        /// <summary>
        /// When instant is false, Show starts at 0 and StepFlock fades the bird in over 2.5 s. The
        /// initial Flapping state copies the first bout's choice.
        /// </summary>
        private static Bird NewBird(Species sp, bool instant)
        {
            var bird = new Bird
            {
                Span = Random.Range(sp.SpanMin, sp.SpanMax),
                Cruise = sp.Cruise * Random.Range(0.92f, 1.08f),
                FlapHz = sp.FlapHz * Random.Range(0.9f, 1.1f),
                Phase = Random.value,
                ReactRate = Random.Range(0.8f, 3f),
                Seed = Random.Range(0f, 1000f),
                Show = instant ? 1f : 0f,
                PrefTimer = Random.Range(5f, 15f),
                BoutTimer = Random.Range(0.5f, 4f),
                BoutFlap = Random.value < sp.FlapShare
            };
            bird.Flapping = bird.BoutFlap;
            return bird;
        }

        // Thermal sites: anchored flocks circling above the game's thermal spots.
        private void UpdateThermals(ref SimFrame f)
        {
            // Without Replace, every thermal flock departs and the map is emptied; no sites are
            // read.
            if (!f.Replace)
            {
                foreach (var kv in _thermalFlocks)
                {
                    Depart(kv.Value, f.CameraAbs);
                }
                _thermalFlocks.Clear();
                return;
            }
            GameBirds.ThermalsNear(f.CameraAbs, f.SpawnRadius, _sites);

            // Sites that vanished, faded or lost their flock depart.
            List<GameBirds.ThermalSite> gone = _goneSites;
            gone.Clear();
            foreach (var kv in _thermalFlocks)
            {
                GameBirds.ThermalSite site = kv.Key;
                // A flock departs if its site is no longer listed, has faded to 5% or less,
                // activity is below 0.3, or the flock has already been removed from Flocks
                // (emptied).
                if (!_sites.Contains(site) || site.Fraction <= 0.05f || f.Activity < 0.3f ||
                    !Flocks.Contains(kv.Value))
                {
                    Depart(kv.Value, f.CameraAbs);
                    gone.Add(site);
                }
            }
            // Removal happens after the loop because a Dictionary cannot be changed while it is
            // being enumerated.
            foreach (var site in gone)
            {
                _thermalFlocks.Remove(site);
            }
            gone.Clear();

            foreach (GameBirds.ThermalSite site in _sites)
            {
                // Sites already occupied, faded sites, low activity and zero density get no new
                // flock.
                if (_thermalFlocks.ContainsKey(site) || site.Fraction <= 0.05f || f.Activity < 0.3f || f.Density <= 0f)
                {
                    continue;
                }
                // Both caps end the pass, not just the current site. Thermal flocks may exceed
                // MaxFlocks by up to 8.
                if (BirdCount >= MaxBirds)
                {
                    break;
                }
                if (Flocks.Count >= MaxFlocks + 8)
                {
                    break;
                }
                HabitatInfo info = Habitat.Probe(site.Anchor);
                // Inland sites get raptors; any other habitat gets gulls.
                Species sp = Species.Get(info.Kind == HabitatKind.Inland
                    ? SpeciesId.Raptor : SpeciesId.Gull);
                // Example: Count 10, Fraction 0.5 and Density 1 give 5 gulls, or round(2.0) = 2
                // raptors. There is always at least one bird, and density counts at most ×2.
                int wanted = Mathf.Max(1, Mathf.RoundToInt(
                    site.Count * site.Fraction * Mathf.Min(f.Density, 2f) *
                    (sp.Id == SpeciesId.Raptor ? 0.4f : 1f)));
                // The huge ModeTimer keeps orbit changes from ever firing. The centre starts at
                // the bottom of the thermal column.
                var flock = new Flock
                {
                    Species = sp, Mode = FlockMode.Thermal, Thermal = site, Habitat = info,
                    Anchor = site.Anchor, OrbitBase = site.Radius, ModeTimer = 1e9f,
                    Centre = site.Anchor + Vector3.up * site.Bottom,
                    AglMin = sp.AglMin, AglMax = sp.AglMax, Serial = _serial++
                };
                float turn = Random.value < 0.5f ? 1f : -1f;
                for (int i = 0; i < wanted; i++)
                {
                    Bird bird = NewBird(sp, f.Filling);
                    bird.Dir = turn;
                    // Birds are spread through the column from Bottom to Top on radii within ±20%
                    // of the site radius, all gliding and turning the same way.
                    bird.OrbitR = site.Radius * Random.Range(0.8f, 1.2f);
                    bird.Flapping = false;
                    float ang = Random.Range(0f, Mathf.PI * 2f);
                    float up = Random.Range(site.Bottom, site.Top);
                    bird.Pos = site.Anchor + new Vector3(Mathf.Cos(ang) * bird.OrbitR, up,
                                                         Mathf.Sin(ang) * bird.OrbitR);
                    bird.Vel = Vector3.Cross(Vector3.up,
                        new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang))) * turn * bird.Cruise;
                    flock.Birds.Add(bird);
                }
                Flocks.Add(flock);
                _thermalFlocks[site] = flock;
                BirdCount += wanted;
            }
        }

        // Send a flock on its way: it stays visible and flies off, away from the
        // camera, as a transit flock.
        private static void Depart(Flock flock, Vector3 cameraAbs)
        {
            // Departing twice is a no-op, so the heading picked first is kept.
            if (flock.Departing)
            {
                return;
            }
            flock.Departing = true;
            // The flock heads directly away from the camera on the flat.
            Vector3 away = flock.Centre - cameraAbs;
            away.y = 0f;
            // If the camera sits within 1 m of the centre, a random bearing is used.
            if (away.sqrMagnitude < 1f)
            {
                float a = Random.Range(0f, Mathf.PI * 2f);
                away = new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a));
            }
            flock.Heading = away.normalized;
            // The anchor restarts at the current centre, so the transit pull in StepFlock begins
            // from where the birds are.
            flock.Anchor = flock.Centre;
            flock.Mode = FlockMode.Transit;
            // Clearing Thermal turns off the thermal branches in StepFlock for this flock.
            flock.Thermal = null;
        }

        private void Cull(ref SimFrame f)
        {
            // Flocks whose whole extent lies beyond 1.3 times the spawn radius are emptied at
            // once, pinned or not and seen or not.
            float fence = f.SpawnRadius * 1.3f;
            // Example: Target 200 and BirdCount 280 give 280 − 260 = 20 over. The 25% and 10-bird
            // margin keeps spawning and culling from fighting over the target.
            int over = Mathf.RoundToInt(BirdCount - (Target * 1.25f + 10f));

            Flock candidate = null;
            float bestWeight = float.MinValue;
            float candidateDistAbs = 0f;
            float candidateDot = 0f;
            foreach (Flock fl in Flocks)
            {
                // Assumes the 0.5 s call interval that Step keeps.
                fl.Age += 0.5f;
                Vector3 d = fl.Centre - f.CameraAbs;
                d.y = 0f;
                float dist = d.magnitude;
                if (dist > fence + fl.Extent)
                {
                    fl.Birds.Clear();
                    continue;
                }
                bool pinned = f.Time < fl.PinnedUntil;
                // Thermal, pinned, leaving and departing flocks are never cull candidates.
                if (fl.Mode != FlockMode.Thermal && !pinned && !fl.Leaving && !fl.Departing)
                {
                    float dot = _travel != Vector3.zero && dist > 1f
                        ? Vector3.Dot(d / dist, _travel) : 0f;
                    // While moving, flocks behind score higher. Example: with a 1000 m radius, a
                    // flock 400 m directly behind scores 400 + 800 = 1200, and one 600 m directly
                    // ahead scores 600 − 800 = −200.
                    float weight = dist - (_moving ? dot * f.SpawnRadius * 0.8f : 0f);
                    if (weight > bestWeight)
                    {
                        candidate = fl;
                        bestWeight = weight;
                        candidateDistAbs = dist;
                        candidateDot = dot;
                    }
                }

                // Leaving or departing flocks are emptied once the last Draw found none of their
                // birds visible.
                if ((fl.Leaving || fl.Departing) && !fl.Visible)
                {
                    fl.Birds.Clear();
                }
            }

            // Removes at most one flock per tick. It vanishes if unseen; otherwise it departs so
            // the player sees it fly off.
            if (over > 0 && candidate != null)
            {
                if (!candidate.Visible)
                {
                    candidate.Birds.Clear();
                }
                else
                {
                    Depart(candidate, f.CameraAbs);
                }
            }
            else if (_moving && candidate != null && !candidate.Visible && candidateDot < -0.3f &&
                     candidateDistAbs > 350f && BirdCount > Target * 0.75f)
            {
                // Behind the direction of travel, far off and out of view: recycle it so
                // the spawner can bring a fresh one ahead.
                candidate.Birds.Clear();
                FlocksRecycled++;
            }

            // Nothing to show: every unpinned flock lands and leaves.
            if (f.Activity <= 0.01f || f.Density <= 0f)
            {
                foreach (Flock fl in Flocks)
                {
                    if (f.Time >= fl.PinnedUntil)
                    {
                        fl.Leaving = true;
                    }
                }
            }
        }

        // ------------------------------------------------------------------
        // Environment probes, amortised: a few birds per frame.
        // ------------------------------------------------------------------

        private void Probe(ref SimFrame f)
        {
            if (BirdCount == 0)
            {
                return;
            }
            int done = 0;
            int seen = 0;
            int n = 0;
            int cursor = _probeCursor;
            // Walks past whole flocks to turn the global cursor into a flock index n and a bird
            // offset within it.
            while (n < Flocks.Count && cursor >= Flocks[n].Birds.Count)
            {
                cursor -= Flocks[n].Birds.Count;
                n++;
            }
            // A cursor past the last bird wraps to the start of the first flock.
            if (n >= Flocks.Count)
            {
                _probeCursor = 0;
                n = 0;
                cursor = 0;
            }
            // Stops after six probes or eighteen slots, whichever comes first. Hopping over an
            // exhausted flock uses a slot but not a probe.
            while (done < ProbesPerFrame && seen++ < ProbesPerFrame * 3 && Flocks.Count > 0)
            {
                if (n >= Flocks.Count)
                {
                    n = 0;
                    cursor = 0;
                    _probeCursor = 0;
                }
                Flock fl = Flocks[n];
                if (cursor >= fl.Birds.Count)
                {
                    n++;
                    cursor = 0;
                    continue;
                }
                Bird b = fl.Birds[cursor];
                // Refreshes the bird's own ground height, which StepFlock prefers over the flock's
                // habitat ground.
                b.Ground = Habitat.Ground(b.Pos, 300f, 1500f, out _, out _);
                // Ahead collision check: three seconds of flight, at least 30 m.
                float speed = b.Vel.magnitude;
                // Birds slower than 0.5 m/s get no look-ahead.
                if (speed > 0.5f)
                {
                    Vector3 fwd = b.Vel / speed;
                    float dist = Mathf.Max(30f, speed * 3f);
                    // The raycast runs in floating coordinates, hence the Offset subtraction, and
                    // ignores triggers.
                    if (Physics.Raycast(b.Pos - f.Offset, fwd, out RaycastHit hit, dist, Habitat.GroundMask,
                            QueryTriggerInteraction.Ignore))
                    {
                        Vector3 normal = hit.normal;
                        // Surfaces facing down add no downward push, and the added 0.8 always
                        // biases the push upward.
                        normal.y = Mathf.Max(normal.y, 0f) + 0.8f;
                        // Strength falls from 1.3 at contact to 0.3 at the ray's end. Example: a
                        // 30 m ray hitting at 15 m gives 0.8.
                        b.Avoid = normal.normalized * (1.3f - hit.distance / dist);
                        b.AvoidTimer = 1.2f;
                    }
                }
                done++;
                cursor++;
                // The global cursor advances only with actual probes, so the next frame resumes at
                // the following bird.
                _probeCursor++;
            }
        }

        // ------------------------------------------------------------------
        // Steering.
        // ------------------------------------------------------------------

        private void StepFlock(Flock flock, ref SimFrame f, float dt)
        {
            // Steers one flock through one tick of dt, possibly several frames' worth. Flock-level
            // timers update first, then each live bird gets flocking, goal, height, avoidance and
            // threat steering, is integrated, and updates its bank, wingbeat, fade and strike
            // state. The centre and extent are rebuilt from the survivors.
            Species sp = flock.Species;
            List<Bird> birds = flock.Birds;
            int n = birds.Count;
            if (n == 0)
            {
                return;
            }

            flock.ModeTimer -= dt;
            if (flock.Mode == FlockMode.Transit)
            {
                // The transit anchor moves at 92% of the species cruise speed along the heading.
                // Birds follow it through the pull in the transit branch.
                flock.Anchor += flock.Heading * (sp.Cruise * 0.92f * dt);
            }
            else if (flock.Mode == FlockMode.Orbit && flock.ModeTimer <= 0f)
            {
                // The flock changes its mind now and then: spin direction, radius and spot.
                flock.ModeTimer = sp.Id == SpeciesId.Starling
                    ? Random.Range(5f, 11f)
                    : Random.Range(12f, 30f);
                // Starlings, crows and other non-gull species always reverse their turn direction;
                // gulls do so only 30% of the time.
                if (sp.Id != SpeciesId.Gull || Random.value < 0.3f)
                {
                    foreach (Bird b in birds)
                    {
                        b.Dir = -b.Dir;
                    }
                }
                // The orbit radius changes by ×0.8–1.25, stays within 30–170 m, and the anchor
                // shifts up to 80 m.
                flock.OrbitBase *= Random.Range(0.8f, 1.25f);
                flock.OrbitBase = Mathf.Clamp(flock.OrbitBase, 30f, 170f);
                Vector2 away = Random.insideUnitCircle * 80f;
                flock.Anchor += new Vector3(away.x, 0f, away.y);
            }
            if (flock.Alarm > 0f)
            {
                flock.Alarm -= dt;
                // When an alarm expires, an orbiting flock resettles 220 m along the direction it
                // was last chased.
                if (flock.Alarm <= 0f && flock.Mode == FlockMode.Orbit)
                {
                    flock.Anchor += flock.AlarmAway * 220f; // settle somewhere away from the threat
                }
            }

            // --- Flock-level reads (outside the bird loop) -------------------
            bool bolting = flock.Alarm > 0f; // alarmed: faster and looser
            float neighbourSqr = sp.NeighbourRadius * sp.NeighbourRadius;
            float sepR = sp.Separation;
            // At most seven neighbour samples per bird. A lone bird gets none, which also avoids
            // the modulo by n − 1 = 0 below.
            int neighbourTries = Mathf.Min(n - 1, 7);
            // Soaring species drift 50% with the wind, others 30%.
            float windIn = sp.Soars ? 0.5f : 0.3f;

            List<Threat> threats = _threats.List;
            // Strikes need a strike mode and a local threat.
            bool strikesOn = f.StrikeMode != StrikeMode.Off && _threats.HasLocal;
            Threat hunter = _threats.LocalThreat;
            Vector3 sum = Vector3.zero;
            float maxDistSqr = 0f;
            // Cliff flocks get some updraft while gliding low.
            float cliffLift = flock.Habitat.Cliff ? 1.2f : 0f;
            GameBirds.ThermalSite thermal = flock.Thermal;
            for (int i = 0; i < n; i++)
            {
                Bird b = birds[i];
                if (b.Dead)
                {
                    continue;
                }

                // --- Reynolds over a few neighbours, with wrap-around --------
                Vector3 sep = Vector3.zero, alignSum = Vector3.zero, cohereSum = Vector3.zero;
                int cnt = 0;
                for (int t = 0; t < neighbourTries; t++)
                {
                    // The offset before the final modulo is 1 to n − 1, so j is never i. Example:
                    // n = 10, i = 3, t = 1 and _frame = 0 give (13 + 1) % 9 = 5, so j = 9. Offsets
                    // may repeat, and a neighbour can then be counted twice.
                    int j = (i + 1 + (t * 13 + _frame * 7 + t * t) % (n - 1)) % n;
                    Bird o = birds[j];
                    if (o.Dead)
                    {
                        continue;
                    }
                    Vector3 delta = o.Pos - b.Pos;
                    float d2 = delta.sqrMagnitude;
                    if (d2 > neighbourSqr)
                    {
                        continue;
                    }
                    cnt++;
                    alignSum += o.Vel;
                    cohereSum += o.Pos;
                    if (d2 < sepR * sepR && d2 > 0.0001f)
                    {
                        float d = Mathf.Sqrt(d2);
                        // The push away from a neighbour grows linearly as it nears: 0 at the
                        // separation radius and 0.5 at half of it.
                        sep -= (delta / d) * (1f - d / sepR);
                    }
                }

                Vector3 steer = sep * (sp.SeparationWeight * sp.MaxAccel);
                if (cnt > 0)
                {
                    // Alignment steers toward the average neighbour velocity. Cohesion steers
                    // toward their average position, three times weaker when bolting.
                    steer += (alignSum / cnt - b.Vel) * (sp.AlignmentWeight * 0.5f);
                    steer += (cohereSum / cnt - b.Pos) * (sp.CohesionWeight * (bolting ? 0.02f : 0.06f));
                }

                // Alarmed flocks aim for 25% above cruise speed.
                float want = b.Cruise * (bolting ? 1.25f : 1f);
                // A bird not probed yet uses the flock's habitat ground.
                float ground = float.IsNaN(b.Ground) ? flock.Habitat.Ground : b.Ground;
                float agl = b.Pos.y - ground;

                // --- Preferred height drifts on the bird's own clock, within the band.
                b.PrefTimer -= dt;
                // Every 6–18 s the preferred height drifts ±15 m within the flock band, except in
                // a test flock while it is pinned.
                if (b.PrefTimer <= 0f && !(flock.IsTest && f.Time < flock.PinnedUntil))
                {
                    b.PrefTimer = Random.Range(6f, 18f);
                    b.PrefAgl = Mathf.Clamp(b.PrefAgl + Random.Range(-15f, 15f), flock.AglMin, flock.AglMax);
                }

                // --- Goal ---------------------------------------------------
                Vector3 goalAnchor = flock.Anchor;
                if (flock.Mode == FlockMode.Thermal && thermal != null)
                {
                    // The thermal leans downwind with height.
                    goalAnchor += new Vector3(f.Wind.x, 0f, f.Wind.z) *
                                  (Mathf.Max(0f, b.Pos.y - (thermal.Anchor.y + thermal.Bottom)) * f.ThermalTilt);
                }

                Vector3 targetVel;
                float wantUp;
                if (flock.Mode == FlockMode.Transit && !flock.Leaving)
                {
                    Vector3 onto = flock.Anchor - b.Pos;
                    onto.y = 0f;
                    // Example: a bird 50 m beside the anchor gets a 2 m/s pull back, never more
                    // than half its wanted speed.
                    targetVel = flock.Heading * want + Vector3.ClampMagnitude(onto * 0.04f, want * 0.5f);
                    // Climb or sink at 0.25 m/s per metre of height error, limited to −2.5..2 m/s.
                    // Example: 10 m too low gives 2.5, so 2.
                    wantUp = Mathf.Clamp((ground + b.PrefAgl - b.Pos.y) * 0.25f, -2.5f, 2f);
                }
                else if (flock.Mode == FlockMode.Thermal && thermal != null && b.ThermalState == 1)
                {
                    // Gliding out from the top of the thermal, sinking until low enough to
                    // circle up again.
                    b.StateTime += dt;
                    targetVel = b.GlideDir * want;
                    wantUp = -1.4f;
                    // Gliding out ends 5 m above the thermal's bottom or after 35 s, whichever
                    // comes first.
                    if (b.Pos.y < thermal.Anchor.y + thermal.Bottom + 5f || b.StateTime > 35f)
                    {
                        b.ThermalState = 0;
                        b.StateTime = 0f;
                    }
                }
                else
                {
                    // Circle the anchor at the bird's own radius.
                    Vector3 offC = b.Pos - goalAnchor;
                    offC.y = 0f;
                    float rC = offC.magnitude;
                    // A bird at the centre uses its Seed as an angle, so each bird picks a
                    // consistent outward direction.
                    Vector3 dirC = rC > 0.5f ? offC / rC : new Vector3(Mathf.Cos(b.Seed), 0f, Mathf.Sin(b.Seed));
                    Vector3 tangent = Vector3.Cross(Vector3.up, dirC) * b.Dir;
                    float target = b.OrbitR;
                    if (flock.Mode == FlockMode.Orbit)
                    {
                        // An orbiting bird's radius breathes ±25% on a slow sine offset by its own
                        // seed.
                        target = flock.OrbitBase * b.OrbitK *
                                 (1f + 0.25f * Mathf.Sin(f.Time * 0.21f + b.Seed));
                    }
                    // Radial correction is relative to the target radius. Example: target 60 m and
                    // actual 90 m give −0.5, so an inward term of 0.6 is added to the tangent
                    // before normalising.
                    float radial = Mathf.Clamp((target - rC) / Mathf.Max(target, 1f), -1.5f, 1.5f);
                    targetVel = (tangent + dirC * (radial * 1.2f)).normalized * want;
                    if (flock.Mode == FlockMode.Thermal && thermal != null)
                    {
                        // Climb rate scales from half of Ascent for a faded site to all of Ascent
                        // at full fraction.
                        wantUp = thermal.Ascent * (0.5f + 0.5f * thermal.Fraction);
                        // Above the column top, the bird switches to gliding out along the tangent
                        // with some outward lean.
                        if (b.Pos.y > thermal.Anchor.y + thermal.Top)
                        {
                            b.ThermalState = 1;
                            b.StateTime = 0f;
                            Vector3 glide = tangent + dirC * 0.6f;
                            b.GlideDir = glide.sqrMagnitude > 0.01f ? glide.normalized : tangent;
                        }
                    }
                    else
                    {
                        wantUp = Mathf.Clamp((ground + b.PrefAgl - b.Pos.y) * 0.25f, -2.5f, 2f);
                        if (flock.Mode == FlockMode.Orbit && sp.Id == SpeciesId.Starling)
                        {
                            // Orbiting starlings get a vertical wave of ±2.5 m/s, phased by x
                            // position, that ripples through the flock.
                            wantUp += 2.5f * Mathf.Sin(f.Time * 0.5f + b.Pos.x * 0.01f);
                        }
                    }
                }

                if (flock.Leaving)
                {
                    wantUp = -2.5f;
                    // Birds of a leaving flock descend at 2.5 m/s. A bird below 4 m starts fading
                    // out.
                    if (agl < 4f)
                    {
                        b.Leaving = true;
                    }
                }
                // Gliding birds sink, except in the updraft low along a cliff.
                if (!b.Flapping && flock.Mode != FlockMode.Thermal)
                {
                    float lift = cliffLift > 0f && agl < 140f ? cliffLift : 0f;
                    wantUp = Mathf.Min(wantUp, -0.6f + lift);
                }
                // Below 6 m every non-leaving bird climbs at least 2.5 m/s, overriding the glide
                // sink above.
                if (agl < 6f && !flock.Leaving)
                {
                    wantUp = Mathf.Max(wantUp, 2.5f);
                }
                Vector3 desired = new Vector3(targetVel.x, wantUp, targetVel.z);
                // Steering pulls velocity 80% of the way toward the desired velocity per second
                // before the acceleration clamp.
                steer += (desired - b.Vel) * 0.8f;

                if (b.AvoidTimer > 0f)
                {
                    b.AvoidTimer -= dt;
                    // Terrain avoidance from Probe pushes at twice the species acceleration for
                    // 1.2 s.
                    steer += b.Avoid * (sp.MaxAccel * 2f);
                }

                // --- Threats --------------------------------------------------
                float worst = 0f;
                Vector3 flee = Vector3.zero;
                // During a flock's calm period all threats are ignored.
                int threatCount = f.Time < flock.CalmUntil ? 0 : threats.Count;
                for (int t = 0; t < threatCount; t++)
                {
                    Threat th = threats[t];
                    Vector3 fromThreat = b.Pos - th.Position;
                    // The camera gets a 15 m margin and other threats 35 m.
                    float reach = th.Radius + (th.IsCamera ? 15f : 35f);
                    float distSqr = fromThreat.sqrMagnitude;
                    // Cheap reject. Anything farther than the reach plus 2.5 s of the threat's
                    // travel plus 30 m is skipped.
                    float outer = reach + th.Velocity.magnitude * 2.5f + 30f;
                    if (distSqr > outer * outer)
                    {
                        continue;
                    }
                    // Closest approach along the threat's path over the next 2.5 s.
                    float speedSqr = th.Velocity.sqrMagnitude;
                    // Time of closest approach along the threat's straight path, limited to the
                    // next 2.5 s. A threat slower than 1 m/s is treated as fixed in place.
                    float ahead = speedSqr > 1f
                        ? Mathf.Clamp(Vector3.Dot(fromThreat, th.Velocity) / speedSqr, 0f, 2.5f)
                        : 0f;
                    Vector3 miss = fromThreat - th.Velocity * ahead;
                    float missDist = miss.magnitude;
                    if (missDist > reach * 1.5f)
                    {
                        continue;
                    }
                    // Example: reach 50 m sets a 75 m limit; a 30 m miss gives 1 − 30/75 = 0.6.
                    // Urgency never drops below 0.3.
                    float urgency = Mathf.Clamp(1f - missDist / (reach * 1.5f), 0.3f, 1f);
                    Vector3 fleeDir = missDist > 0.1f
                        ? miss / missDist
                        : Vector3.Cross(th.Velocity.normalized, Vector3.up);
                    // Flight is biased downward.
                    fleeDir += Vector3.down * 0.35f;
                    flee += fleeDir.normalized * urgency;
                    if (urgency > worst)
                    {
                        worst = urgency;
                        // A new alarm starts only when less than 4 s remain, so a refresh sets 8 s
                        // and records the direction away from this threat.
                        if (flock.Alarm < 4f)
                        {
                            flock.Alarm = 8f;
                            Vector3 flat = fromThreat;
                            flat.y = 0f;
                            flock.AlarmAway = flat.sqrMagnitude > 0.01f ? flat.normalized : Vector3.forward;
                        }
                    }
                }
                // Fear rises at the bird's own ReactRate (0.8–3 per second) and decays at 0.3 per
                // second, so full fear takes about 3.3 s to fade.
                b.Fear = Mathf.MoveTowards(b.Fear, worst > 0f ? 1f : 0f, dt * (worst > 0f ? b.ReactRate : 0.3f));

                float accel = sp.MaxAccel;
                if (b.Fear > 0.01f && flee.sqrMagnitude > 0.0001f)
                {
                    // Flight steering can reach 2.2 times the species acceleration, and the
                    // acceleration limit grows up to 2.5 times at full fear.
                    steer += flee.normalized * (sp.MaxAccel * 2.2f * b.Fear);
                    accel *= 1f + 1.5f * b.Fear;
                }
                if (b.AvoidTimer > 0f)
                {
                    accel *= 2f;
                }
                // All steering terms are summed first and then clamped once, so strong flight or
                // avoidance can crowd out flocking.
                steer = Vector3.ClampMagnitude(steer, accel);

                // --- Integrate ------------------------------------------------
                Vector3 oldVel = b.Vel;
                b.Vel += steer * dt;
                // A frightened bird may reach its burst speed, and a bolting flock 15% above max
                // speed.
                float top = b.Fear > 0.2f ? sp.Burst : sp.MaxSpeed * (bolting ? 1.15f : 1f);
                float speed = b.Vel.magnitude;
                if (speed > top)
                {
                    b.Vel *= top / speed;
                }
                else if (speed < sp.MinSpeed)
                {
                    // Speed is raised to the species minimum, keeping direction; a stopped bird
                    // points forward.
                    b.Vel = (speed > 0.01f ? b.Vel / speed : Vector3.forward) * sp.MinSpeed;
                }
                // Vertical speed stays within −7..5 m/s, or −12..5 m/s while frightened.
                b.Vel.y = Mathf.Clamp(b.Vel.y, b.Fear > 0.2f ? -12f : -7f, 5f);
                // Wind moves the position but is not added to velocity, so it never feeds steering
                // or the speed limits. It is capped at 12 m/s before scaling.
                b.Pos += (b.Vel + Vector3.ClampMagnitude(f.Wind, 12f) * windIn) * dt;
                // The bird is kept 1.5 m above the ground, and downward speed is zeroed there.
                float floor = ground + 1.5f;
                if (b.Pos.y < floor)
                {
                    b.Pos.y = floor;
                    if (b.Vel.y < 0f)
                    {
                        b.Vel.y = 0f;
                    }
                }

                // Bank into the turn from the smoothed lateral acceleration.
                b.Accel = Vector3.Lerp(b.Accel, (b.Vel - oldVel) / dt, 1f - Mathf.Exp(-dt * 5f));
                Vector3 fwd = b.Vel.normalized;
                Vector3 side = Vector3.Cross(Vector3.up, fwd);
                // Bank is the coordinated-turn angle from lateral acceleration over gravity, up to
                // ±60°. Example: a lateral 9.81 m/s² gives 45°, negated.
                float bank = side.sqrMagnitude > 0.0001f
                    ? Mathf.Clamp(-Mathf.Atan2(Vector3.Dot(b.Accel, side.normalized), 9.81f) * Mathf.Rad2Deg, -60f, 60f)
                    : 0f;
                b.Bank = Mathf.Lerp(b.Bank, bank, 1f - Mathf.Exp(-dt * 4f));

                // --- Flapping and gliding bouts -----------------------------------
                b.BoutTimer -= dt;
                // A new bout begins when the timer runs out. Flapping bouts last 1.2–4 s; glide
                // bouts last 2–8 s, ×1.5 for soaring species and ×0.6 for others.
                if (b.BoutTimer <= 0f)
                {
                    b.BoutFlap = Random.value < sp.FlapShare;
                    b.BoutTimer = b.BoutFlap
                        ? Random.Range(1.2f, 4f)
                        : Random.Range(2f, 8f) * (sp.Soars ? 1.5f : 0.6f);
                }
                bool circling = flock.Mode == FlockMode.Thermal && b.ThermalState == 0 && !flock.Leaving;
                // Flapping is forced by fear, an alarm, speed under 80% of cruise, being more than
                // 15 m under the preferred height, or a climb above 0.8 m/s that cliff lift does
                // not cover. Circling thermal birds are exempt from the height and climb rules.
                bool mustFlap = b.Fear > 0.2f || bolting || speed < b.Cruise * 0.8f ||
                                (!circling && !flock.Leaving && agl < b.PrefAgl - 15f) ||
                                (!circling && b.Vel.y > 0.8f && !(cliffLift > 0f && b.Vel.y < cliffLift + 0.3f));
                if (mustFlap || (b.BoutFlap && !circling))
                {
                    b.Flapping = true;
                    b.WantGlide = false;
                }
                else if (b.Flapping)
                {
                    b.WantGlide = true;
                }
                if (b.Flapping)
                {
                    b.Phase += b.FlapHz * (b.Fear > 0.3f ? 1.3f : 1f) * dt;
                    // A switch to gliding waits for the wingbeat phase to wrap past 1.
                    if (b.Phase >= 1f)
                    {
                        b.Phase -= Mathf.Floor(b.Phase);
                        // Switch to gliding only at the end of a wingbeat.
                        if (b.WantGlide)
                        {
                            b.Flapping = false;
                            b.WantGlide = false;
                            b.GlideTime = 0f;
                        }
                    }
                }
                else
                {
                    // Glide time is passed to the drawer, which receives it along with phase and
                    // flapping state.
                    b.GlideTime += dt;
                }

                // Birds fade in over 2.5 s and out over 1.5 s. A fully faded leaving bird is
                // marked dead and removed below.
                b.Show = Mathf.MoveTowards(b.Show, b.Leaving ? 0f : 1f, dt / (b.Leaving ? 1.5f : 2.5f));
                if (b.Leaving && b.Show <= 0f)
                {
                    b.Dead = true;
                }

                if (strikesOn && !b.Dead)
                {
                    Vector3 rel = b.Pos - hunter.Position;
                    float closing = (hunter.Velocity - b.Vel).magnitude;
                    // A broad hit radius comes first: threat radius, the closing distance this
                    // tick, wingspan and 1 m. Only inside it does the strike logic decide.
                    float hitR = hunter.Radius + closing * dt + b.Span + 1f;
                    if (rel.sqrMagnitude < hitR * hitR &&
                        _strikes.Check(b, sp, in hunter, _threats.Local, f.StrikeMode, f.DamageScale, dt, f.Offset))
                    {
                        b.Dead = true;
                    }
                }
                if (!b.Dead)
                {
                    sum += b.Pos;
                }
            }

            // If every bird died, the centre and extent keep their last values until Step removes
            // the flock.
            birds.RemoveAll(x => x.Dead);
            if (birds.Count > 0)
            {
                sum /= birds.Count;
                foreach (Bird b in birds)
                {
                    maxDistSqr = Mathf.Max(maxDistSqr, (b.Pos - sum).sqrMagnitude);
                }
                flock.Centre = sum;
                flock.Extent = Mathf.Sqrt(maxDistSqr);
            }
        }

        // ------------------------------------------------------------------
        // Drawing.
        // ------------------------------------------------------------------

        public void Draw(ref SimFrame f, IBirdDrawer model, IBirdDrawer simple, Color light)
        {
            int visible = 0;
            int big = 0;
            // Either drawer may be null. Birds whose species the model drawer cannot render go to
            // the simple drawer, and they are skipped when that drawer is null.
            if (model != null)
            {
                model.Begin();
            }
            if (simple != null)
            {
                simple.Begin();
            }
            // Birds fade out between the spawn radius and a quarter beyond it.
            float fadeEnd = f.SpawnRadius * 1.25f;
            float fadeStart = f.SpawnRadius;
            float fadeEndSqr = fadeEnd * fadeEnd;
            foreach (Flock flock in Flocks)
            {
                // Cleared for every flock, including ones with no drawer, so Cull treats those as
                // unseen.
                flock.Visible = false;
                Species sp = flock.Species;
                IBirdDrawer drawer = model != null && model.Supports(sp) ? model : simple;
                if (drawer == null)
                {
                    continue;
                }
                foreach (Bird b in flock.Birds)
                {
                    Vector3 pos = b.Pos - f.Offset;
                    Vector3 rel = pos - f.CameraPos;
                    float flatSqr = rel.x * rel.x + rel.z * rel.z;
                    // Birds beyond the fade end are skipped on flat distance alone.
                    if (flatSqr > fadeEndSqr)
                    {
                        continue;
                    }
                    float size = b.Span * f.SizeScale;
                    // The frustum test uses the scaled span plus 1 m as its margin.
                    if (!InFrustum(f.Frustum, pos, size + 1f))
                    {
                        continue;
                    }
                    // Metres covered by one pixel at this bird's distance.
                    float pixel = Mathf.Max(rel.magnitude * f.MetresPerPixel, 1e-5f);
                    // Bigness is judged before the MinPixels enlargement, so BigCount counts only
                    // birds truly at least PopPixels across.
                    bool isBig = size >= PopPixels * pixel;
                    if (f.MinPixels > 0f && size < f.MinPixels * pixel)
                    {
                        size = f.MinPixels * pixel;
                    }
                    // The size fades smoothly from 1 at the spawn radius to 0 at 1.25 times it.
                    float edge = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(fadeStart, fadeEnd, Mathf.Sqrt(flatSqr)));
                    size *= edge * b.Show;
                    // Birds smaller than 2 cm or half a pixel after fading are skipped and do not
                    // make their flock visible.
                    if (size < 0.02f || size < pixel * 0.5f)
                    {
                        continue;
                    }
                    if (isBig)
                    {
                        big++;
                    }
                    // The bird's nose follows its velocity and its roll follows its bank angle.
                    Quaternion rot = Quaternion.LookRotation(
                                         b.Vel.sqrMagnitude > 0.01f ? b.Vel.normalized : Vector3.forward, Vector3.up) *
                                     Quaternion.AngleAxis(b.Bank, Vector3.forward);
                    drawer.Add(sp, pos, rot, size, b.Flapping, b.Phase, b.GlideTime, light);
                    flock.Visible = true;
                    visible++;
                }
            }
            if (model != null)
            {
                model.End();
            }
            if (simple != null)
            {
                simple.End();
            }
            VisibleCount = visible;
            BigCount = big;
        }

        /// <summary>
        /// Expects a point in floating coordinates, which is why TrySpawn subtracts Offset first.
        /// </summary>
        private static bool Visible(ref SimFrame f, Vector3 floating, float radius)
        {
            return InFrustum(f.Frustum, floating, radius);
        }

        private static bool InFrustum(Plane[] planes, Vector3 p, float radius)
        {
            // Without frustum planes everything counts as visible.
            if (planes == null)
            {
                return true;
            }
            for (int i = 0; i < planes.Length; i++)
            {
                // A sphere test: a point is outside when it lies more than radius behind any one
                // plane.
                if (planes[i].GetDistanceToPoint(p) < -radius)
                {
                    return false;
                }
            }
            return true;
        }
    }
}
