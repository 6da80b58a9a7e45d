using System.Collections.Generic;
using Assets.Scripts;
using Assets.Scripts.Craft;
using UnityEngine;

namespace Birds;

/// <summary>
/// What birds scatter from: your own craft, the camera while it's away from your craft,
/// and the bodies of other aircraft near the flocks.
///
/// Two caches:
///  * your own craft's shape (centre and size), re-measured every few seconds or when the
///    craft changes;
///  * which rigidbodies found near the flocks belong to your own craft, so the scan, run
///    every half second, only keeps the others.
/// </summary>
internal sealed class Threats
{
    private readonly List<Threat> _list = new List<Threat>();
    private readonly List<Rigidbody> _others = new List<Rigidbody>();
    /// <summary>
    /// Keyed by rigidbody instance id. Filled lazily and emptied only by Clear.
    /// </summary>
    private readonly Dictionary<int, bool> _isLocal = new Dictionary<int, bool>();
    /// <summary>
    /// The layers whose colliders the sphere scan considers.
    /// </summary>
    private const int AircraftMask = (1 << 21) | (1 << 24) | (1 << 26);
    /// <summary>
    /// At most 64 colliders per flock per scan; any beyond that go unseen.
    /// </summary>
    private readonly Collider[] _overlap = new Collider[64];

    // Your own craft's shape, measured: the cockpit isn't the middle of the craft.
    private AircraftScript _boundsFor;
    private Vector3 _localCentre;
    /// <summary>
    /// 10 m is the fallback size until a measurement succeeds.
    /// </summary>
    private float _localRadius = 10f;
    private float _nextBounds;

    private float _nextScan;
    private Vector3 _lastCamera;
    private bool _hasLastCamera;

    public List<Threat> List
    {
        get { return _list; }
    }

    public AircraftScript Local { get; private set; }

    /// <summary>Your own craft as a repellor: the centre of its bounds, its size and its velocity.</summary>
    public Threat LocalThreat { get; private set; }

    public bool HasLocal { get; private set; }

    public void Clear()
    {
        _list.Clear();
        _others.Clear();
        _isLocal.Clear();
        _boundsFor = null;
        _hasLastCamera = false;
        HasLocal = false;
        Local = null;
    }

    /// <summary>
    /// The player's own aircraft, or null when there is none: no craft, a remote one, one
    /// without a main cockpit, or the scene being torn down.
    /// </summary>
    public static AircraftScript LocalAircraft()
    {
        try
        {
            AircraftScript craft = Game.Instance?.NetworkGameManager?.LocalPlayer?.FlightScenePlayer?.Aircraft;

            if (craft == null || craft.RemoteAircraft || craft.MainCockpit == null)
            {
                return null;
            }

            return craft;
        }
        catch
        {
            return null; // mid teardown — the scene's going
        }
    }

    /// <summary>Threat positions are world positions plus <paramref name="offset"/>, in the same space as the camera.</summary>
    public void Update(float dt, Vector3 cameraAbs, Vector3 offset, bool scatter, List<Flock> flocks)
    {
        _list.Clear();
        HasLocal = false;

        Local = LocalAircraft();

        if (Local != null)
        {
            try
            {
                Transform cockpit = Local.MainCockpit.transform;

                // A different craft, or every three seconds: re-measure its shape.
                if (Local != _boundsFor || Time.time >= _nextBounds)
                {
                    _boundsFor = Local;
                    _nextBounds = Time.time + 3f;

                    try
                    {
                        Bounds b = Local.CalculateBounds(false);
                        // Stored in cockpit space, so the centre follows the craft between
                        // measurements.
                        _localCentre = cockpit.InverseTransformPoint(b.center);
                        // Extents magnitude is the bounds box's half-diagonal. A 20 × 6 × 10 m box
                        // gives about 11.6 m, held within 2 to 90 m.
                        _localRadius = Mathf.Clamp(b.extents.magnitude, 2f, 90f);

                        // An implausibly distant centre falls back to the cockpit.
                        if (_localCentre.magnitude > 200f)
                        {
                            _localCentre = Vector3.zero;
                        }
                    }
                    catch
                    {
                        _localCentre = Vector3.zero;
                        _localRadius = 10f;
                    }
                }

                // LocalThreat and HasLocal are set whenever the craft can be read, scatter or not.
                // Only the list entry depends on scatter.
                LocalThreat = new Threat
                {
                    Position = cockpit.TransformPoint(_localCentre) + offset,
                    Velocity = Local.Velocity,
                    Radius = _localRadius,
                    IsLocalAircraft = true,
                };

                HasLocal = true;

                if (scatter)
                {
                    _list.Add(LocalThreat);
                }
            }
            catch (System.Exception e)
            {
                Plugin.LogOnce("local-threat", "Couldn't read your craft's position: " + e.Message);
            }
        }

        if (!scatter)
        {
            return; // nothing downstream needs the camera or the other aircraft
        }

        // The camera's frame to frame velocity in m/s. A snap (looking away and back)
        // would be an instant terror flight through the birds, so implausible values read
        // as stationary for that frame.
        Vector3 cameraVelocity = _hasLastCamera && dt > 0f
            ? (cameraAbs - _lastCamera) / dt
            : Vector3.zero;

        // A 400 m/s cap: a 10 m jump in a 1/60 s frame reads 600 m/s and counts as zero for that
        // frame.
        if (cameraVelocity.sqrMagnitude > 400f * 400f)
        {
            cameraVelocity = Vector3.zero;
        }

        // Stored on every scattering frame, so the next velocity is measured from here.
        _lastCamera = cameraAbs;
        _hasLastCamera = true;

        // The camera is a repellor only while it's away from your craft.
        if (!HasLocal || (cameraAbs - LocalThreat.Position).sqrMagnitude > (LocalThreat.Radius + 30f) * (LocalThreat.Radius + 30f))
        {
            _list.Add(new Threat
            {
                Position = cameraAbs,
                Velocity = cameraVelocity,
                Radius = 2f,
                IsCamera = true,
            });
        }

        // Runs at most twice a second, and _others is rebuilt only here.
        if (Time.time >= _nextScan)
        {
            _nextScan = Time.time + 0.5f;
            _others.Clear();

            // One non-allocating sphere query per flock, reaching 300 m past its extent.
            foreach (Flock flock in flocks)
            {
                if (flock.Birds.Count == 0)
                {
                    continue;
                }

                // The query runs in physics space, so the offset comes back off. Threats are
                // stored with it added.
                int hits = Physics.OverlapSphereNonAlloc(
                    flock.Centre - offset, flock.Extent + 300f, _overlap, AircraftMask, QueryTriggerInteraction.Ignore);

                for (int h = 0; h < hits; h++)
                {
                    Rigidbody body = _overlap[h] != null ? _overlap[h].attachedRigidbody : null;

                    // A craft with many colliders on one rigidbody is listed once.
                    if (body == null || _others.Contains(body))
                    {
                        continue;
                    }

                    int key = body.GetInstanceID();

                    if (!_isLocal.TryGetValue(key, out bool isLocal))
                    {
                        AircraftScript parent = body.GetComponentInParent<AircraftScript>();
                        // Bodies of your own craft are cached as local and never become threats.
                        isLocal = parent != null && parent == Local;
                        _isLocal[key] = isLocal;
                    }

                    if (!isLocal)
                    {
                        _others.Add(body);
                    }
                }
            }
        }

        // Between scans the same bodies are re-read every frame, so their positions stay current.
        // Walking backwards lets destroyed bodies be removed without skipping any.
        for (int i = _others.Count - 1; i >= 0; i--)
        {
            Rigidbody body = _others[i];

            if (body == null)
            {
                _others.RemoveAt(i);
                continue;
            }

            _list.Add(new Threat
            {
                Position = body.worldCenterOfMass + offset,
                Velocity = body.linearVelocity,
                Radius = 12f,
            });
        }
    }
}
