using System;
using Assets.Scripts;
using Assets.Scripts.Flight;
using UnityEngine;

namespace AirTraffic;

/// <summary>
/// One airliner standing at the gate, shown in the colours picked for it.
///
/// With a tile it follows that tile. Without one it keeps its absolute place as the floating origin moves.
/// Outside single player its collider box is hidden.
/// </summary>
internal sealed class ParkedPlane : MonoBehaviour
{
    private Transform? _anchor;                                 // null: kept at an absolute place
    private Vector3 _local;                                     // position and rotation in the tile's frame
    private Quaternion _localRotation;
    private Vector3 _anchorPosition;
    private Quaternion _anchorRotation;
    private int _mask;
    private GameObject? _box;                                   // parking box, hidden outside single player

    public string Model { get; private set; } = "";
    public string Airport { get; private set; } = "";
    public float Heading => transform.eulerAngles.y;
    public Vector3 Absolute => GameWorld.Instance == null ? transform.position : transform.position + GameWorld.Instance.FloatingOriginOffset;

    /// <summary>
    /// Stands the airframe on the gear at <paramref name="ground"/> (the airport's altitude), pointing along
    /// <paramref name="heading"/>. A tile when it must follow the floating origin, null to stay absolute.
    /// </summary>
    public static ParkedPlane? Create(AirlinerTemplate t, Vector3 ground, float heading, Transform? anchor, bool colliders, int seed, int lights, string airport)
    {
        var world = GameWorld.Instance;
        if (t?.Prefab == null || world == null)
        {
            return null;
        }
        var root = new GameObject("AirTraffic Parked " + Models.DisplayName(t.Craft));
        // Example: ground (500, 100, 2000), GearHeight 3, origin offset (0, 0, 1500) gives (500,
        // 103, 500).
        var pos = ground + (Vector3.up * t.GearHeight) - world.FloatingOriginOffset;   // gear down, in origin terms
        root.transform.SetPositionAndRotation(pos, Quaternion.Euler(0f, heading, 0f));
        var model = UnityEngine.Object.Instantiate(t.Prefab, root.transform, false);
        model.name = "Model";
        WorldModels.ApplyPaint(model, t, seed);
        Transform? box = model.transform.Find("Colliders");
        if (box != null)
        {
            box.gameObject.SetActive(colliders);
        }
        var parked = root.AddComponent<ParkedPlane>();
        parked._box = box != null ? box.gameObject : null;
        parked.Model = t.Craft;
        parked.Airport = airport;
        parked._mask = lights;
        // Must follow positioning: SetAnchor stores the current pose in the tile's frame.
        parked.SetAnchor(anchor);
        if (lights != 0)
        {
            // The lights read _mask on each call, so changing it later changes them.
            AirLights.Add(parked, root.transform, t.Layout, () => false, () => parked._mask);
        }
        return parked;
    }

    private void SetAnchor(Transform? anchor)
    {
        _anchor = anchor;
        if (anchor == null)
        {
            return;
        }
        _local = anchor.InverseTransformPoint(transform.position);
        _localRotation = Quaternion.Inverse(anchor.rotation) * transform.rotation;
        _anchorPosition = anchor.position;
        _anchorRotation = anchor.rotation;
    }

    // Without a tile, listen for floating-origin moves so the airframe can keep its absolute place.
    private void Start()
    {
        // Tied airframes skip this: their tile carries them through origin moves.
        if (_anchor == null && FloatingOriginScript.Instance != null)
        {
            FloatingOriginScript.Instance.Repositioned += OnRepositioned;
        }
    }

    private Vector3 _absoluteAtStart;
    private bool _absoluteKnown;

    // Put the airframe back at its absolute place after the origin moved.
    private void OnRepositioned(object? sender, FloatingOriginUpdatedEventArgs e)
    {
        // Unity's == reports a destroyed component as null, so an origin move reaching a destroyed
        // airframe does nothing.
        if (this == null || GameWorld.Instance == null || !_absoluteKnown)
        {
            return;    // before it knew its absolute place, or with no game to ask
        }
        transform.position = _absoluteAtStart - GameWorld.Instance.FloatingOriginOffset;
    }

    private void LateUpdate()
    {
        // Checked every frame, so the box is hidden even if the game leaves single player after
        // creation.
        if (_box != null && _box.activeSelf && !Plugin.IsSinglePlayer)
        {
            _box.SetActive(false);
        }
        if (_anchor == null)
        {
            // The absolute place is recorded on the first LateUpdate with a game; origin moves
            // before that are ignored.
            if (!_absoluteKnown && GameWorld.Instance != null)
            {
                _absoluteKnown = true;
                _absoluteAtStart = Absolute;
            }
            return;
        }
        // A destroyed or inactive tile takes the airframe with it.
        if (!_anchor || !_anchor.gameObject.activeInHierarchy)
        {
            UnityEngine.Object.Destroy(gameObject);
            return;
        }
        // Recompute only when the tile moved or turned, including its shift with the floating
        // origin.
        if (_anchor.position != _anchorPosition || _anchor.rotation != _anchorRotation)
        {
            _anchorPosition = _anchor.position;
            _anchorRotation = _anchor.rotation;
            transform.SetPositionAndRotation(_anchor.TransformPoint(_local), _anchor.rotation * _localRotation);
        }
    }

    private void OnDestroy()
    {
        AirLights.Remove(this);
        if (FloatingOriginScript.Instance != null)
        {
            FloatingOriginScript.Instance.Repositioned -= OnRepositioned;
        }
    }
}
