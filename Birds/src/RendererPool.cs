using System;
using System.Collections.Generic;
using UnityEngine;

namespace Birds;

/// <summary>
/// The part both bird drawers have in common: a pool of plain MeshRenderers under one
/// root object, one renderer per bird. A slot that isn't used in a frame is hidden by
/// disabling its renderer; slots are reused from frame to frame.
///</summary>
internal sealed class RendererPool : IDisposable
{
    /// <summary>
    /// Birds past 900 in one frame are dropped, not queued.
    /// </summary>
    private const int MaxSlots = 900;

    private readonly string _name;
    private readonly int _layer;
    private readonly bool _lit;
    private readonly Vector3 _meshPosition;
    private readonly Vector3 _meshScale;
    private readonly Quaternion _meshRotation;
    private readonly List<Slot> _slots = new List<Slot>();

    private GameObject _root;
    private int _used;
    /// <summary>
    /// The number of leading slots left enabled by the last End. Begin and End walk only that
    /// prefix.
    /// </summary>
    private int _shown;

    // Growing the pool is spread out over frames: new slots per frame are capped, so
    // birds just take a little longer to all appear.
    private const int MaxNewSlotsPerFrame = 16;
    /// <summary>
    /// Reset in Begin. A flock of 160 starlings arriving at an empty pool takes ten frames at 16
    /// new slots per frame to show in full.
    /// </summary>
    private int _created;

    public bool Valid
    {
        get { return _root != null; }
    }

    public int Submitted { get; private set; }
    public int OnScreen { get; private set; }
    public bool SeenEver { get; private set; }

    public RendererPool(string name, int layer, Matrix4x4 meshOffset, bool lit)
    {
        _name = name;
        _layer = layer;
        _lit = lit;
        // The offset is split into position, rotation and scale for the child transform. A matrix
        // that isn't a valid TRS contributes no rotation.
        _meshPosition = meshOffset.GetColumn(3);
        _meshRotation = meshOffset.ValidTRS() ? meshOffset.rotation : Quaternion.identity;
        _meshScale = meshOffset.lossyScale;

        _root = new GameObject(name);
        // The root survives scene loads, so only Dispose removes it.
        UnityEngine.Object.DontDestroyOnLoad(_root);

        // The root stays at the origin, so each bird's world position is its own.
        _root.transform.SetPositionAndRotation(Vector3.zero, Quaternion.identity);
    }

    /// <summary>Call once per frame before Add: counts what was actually visible last time.</summary>
    public void Begin()
    {
        int onScreen = 0;

        // isVisible reflects the last rendered frame, so this counts what last frame's birds
        // achieved.
        for (int i = 0; i < _shown && i < _slots.Count; i++)
        {
            MeshRenderer r = _slots[i].Renderer;

            if (r != null && r.enabled && r.isVisible)
            {
                onScreen++;
            }
        }

        OnScreen = onScreen;

        if (onScreen > 0)
        {
            SeenEver = true;
        }

        // Slots are refilled from index 0 each frame.
        _used = 0;
        _created = 0;
    }

    public void Add(Mesh mesh, Material[] materials, Vector3 position, Quaternion rotation, float scale)
    {
        if (_root == null || mesh == null || _used >= MaxSlots)
        {
            return;
        }

        // A bird that can't be placed sanely is simply not drawn.
        if (!Sane(position.x) || !Sane(position.y) || !Sane(position.z) ||
            !Sane(rotation.x) || !Sane(rotation.y) || !Sane(rotation.z) || !Sane(rotation.w) ||
            !(scale > 0f) || scale >= 1000f)
        {
            return;
        }

        // A new slot is made only once every existing slot is taken.
        if (_used == _slots.Count)
        {
            if (_created >= MaxNewSlotsPerFrame)
            {
                return;
            }

            _created++;
            _slots.Add(CreateSlot(_slots.Count));
        }

        Slot slot = _slots[_used];

        // A slot whose objects were destroyed from outside is not counted as used.
        if (slot.Bird == null)
        {
            return;
        }

        _used++;

        slot.Bird.SetPositionAndRotation(position, rotation);
        slot.Bird.localScale = new Vector3(scale, scale, scale);

        // Mesh and materials are compared by reference, so unchanged slots skip the renderer
        // setters.
        if (slot.Mesh != mesh)
        {
            slot.Filter.sharedMesh = mesh;
            slot.Mesh = mesh;
        }

        if (slot.Materials != materials)
        {
            slot.Renderer.sharedMaterials = materials;
            slot.Materials = materials;
        }

        if (!slot.Renderer.enabled)
        {
            slot.Renderer.enabled = true;
        }
    }

    private static bool Sane(float v)
    {
        return !float.IsNaN(v) && !float.IsInfinity(v) && v > -1e7f && v < 1e7f;
    }

    /// <summary>Hides the slots this frame didn't use, with no renderer enable/disable churn beyond them.</summary>
    public void End()
    {
        // Slots from _used up to last frame's count lose their renderer. Slots beyond that were
        // already off.
        for (int i = _used; i < _shown && i < _slots.Count; i++)
        {
            MeshRenderer r = _slots[i].Renderer;

            if (r != null)
            {
                r.enabled = false;
            }
        }

        _shown = _used;
        Submitted = _used;
    }

    public void Hide()
    {
        // With nothing used, End turns off every slot that was showing.
        _used = 0;
        End();
        OnScreen = 0;
    }

    private Slot CreateSlot(int index)
    {
        var bird = new GameObject("Bird " + index) { layer = _layer };
        bird.transform.SetParent(_root.transform, false);
        var mesh = new GameObject("Mesh") { layer = _layer };
        Transform mt = mesh.transform;
        mt.SetParent(bird.transform, false);
        // The pivot offset lives on the child, leaving the bird transform with only position,
        // rotation and span.
        mt.localPosition = _meshPosition;
        mt.localRotation = _meshRotation;
        mt.localScale = _meshScale;
        MeshFilter filter = mesh.AddComponent<MeshFilter>();
        MeshRenderer renderer = mesh.AddComponent<MeshRenderer>();
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = _lit;
        renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
        renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
        renderer.motionVectorGenerationMode = MotionVectorGenerationMode.Object;
        // Occlusion culling never hides these moving renderers.
        renderer.allowOcclusionWhenDynamic = false;
        // Off until Add first places the slot.
        renderer.enabled = false;

        return new Slot { Bird = bird.transform, Filter = filter, Renderer = renderer };
    }

    public void Dispose()
    {
        if (_root != null)
        {
            UnityEngine.Object.Destroy(_root);
        }

        // After this Valid is false and Add does nothing.
        _root = null;
        _slots.Clear();
        _used = _shown = 0;
        Submitted = OnScreen = 0;
    }

    public override string ToString()
    {
        return _name;
    }

    private sealed class Slot
    {
        public Transform Bird;
        public MeshFilter Filter;
        public MeshRenderer Renderer;
        public Mesh Mesh;
        public Material[] Materials;
    }
}
