using System;
using System.Collections.Generic;
using UnityEngine;

namespace AirTraffic;

/*
    Points where a craft's aircraft lights belong, derived from its shape and from the craft's
    own emitter lights where it has them. Nav lights, strobes, tail lights and beacons come from
    the emitters when present and from the shape's extremes otherwise; landing lights, cockpit
    windows and cabin windows are placed from the shape.
*/
internal enum GlowKind
{
    /// <summary>
    /// Each value is a bit position in GlowMask. Reordering or inserting a kind changes every mask,
    /// and there must be fewer than 32 kinds.
    /// </summary>
    NavRed,      // left wingtip
    NavGreen,    // right wingtip
    Strobe,      // wingtip strobes
    TailStrobe,  // white strobe at the tail
    TailNav,     // white tail nav
    BeaconTop,   // red anti-collision, top
    BeaconBottom,// red anti-collision, under
    Landing,     // landing lights
    Burner,      // burner flame
    Cabin,       // cabin window row
    Cockpit,     // cockpit windows
    BalloonGlow, // a hot air balloon's glow
    Envelope,    // a lit blimp envelope
}

internal static class GlowMask
{
    /// <summary>
    /// -1 has every bit set.
    /// </summary>
    public const int All = -1;

    public static int Of(params GlowKind[] kinds)
    {
        var mask = 0;
        // C# masks an int shift count to five bits, so a kind numbered 32 would reuse bit 0.
        foreach (var kind in kinds) mask |= 1 << (int)kind;
        return mask;
    }

    /// <summary>
    /// This is every kind except the burner flame and the balloon glow.
    /// </summary>
    public static readonly int Flying = ~Of(GlowKind.Burner, GlowKind.BalloonGlow);
    public static readonly int Windows = Of(GlowKind.Cabin, GlowKind.Cockpit);
    public static readonly int Beacons = Of(GlowKind.BeaconTop, GlowKind.BeaconBottom);
}

/*
    Extents of a craft's shape, queried like a height map: "how wide is the shape at this
    fore/aft station, and between what heights".
*/
internal sealed class ShapeExtents
{
    /// <summary>
    /// The extremes start at opposite sentinels so the first Add replaces them. Any says whether
    /// they hold real points.
    /// </summary>
    public Vector3 MinX = new(float.MaxValue, 0, 0), MaxX = new(float.MinValue, 0, 0);
    public Vector3 MinZ = new(0, 0, float.MaxValue), MaxZ = new(0, 0, float.MinValue);
    public bool Any;

    private const float Cell = 0.5f; // fore/aft stations every 50cm
    private const float SideCell = 0.25f; // height rows every 25cm

    /// <summary>
    /// Each 0.5 m cell stores the highest y in .x and the lowest y in .y.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<long, Vector2> _cells = new(); // (z,x) -> (maxY, minY)

    public void Add(Vector3 p)
    {
        Any = true;
        if (p.x < MinX.x) MinX = p;
        if (p.x > MaxX.x) MaxX = p;
        if (p.z < MinZ.z) MinZ = p;
        if (p.z > MaxZ.z) MaxZ = p;
        // Flooring puts negative coordinates in their own cell, so z = -0.2 goes to station -1,
        // not 0.
        var key = Key(Mathf.FloorToInt(p.z / Cell), Mathf.FloorToInt(p.x / Cell));
        if (_cells.TryGetValue(key, out var yy))
        {
            if (p.y > yy.x) yy.x = p.y;
            if (p.y < yy.y) yy.y = p.y;
            _cells[key] = yy;
        }
        else _cells[key] = new Vector2(p.y, p.y);

        // Lateral extent per fore/aft station and height row - the hull's side, top to bottom.
        var sideKey = Key(Mathf.FloorToInt(p.z / Cell), Mathf.FloorToInt(p.y / SideCell));
        if (_sides.TryGetValue(sideKey, out var xx))
        {
            if (p.x < xx.x) xx.x = p.x;
            if (p.x > xx.y) xx.y = p.x;
            _sides[sideKey] = xx;
        }
        else _sides[sideKey] = new Vector2(p.x, p.x);
    }

    private readonly System.Collections.Generic.Dictionary<long, Vector2> _sides = new(); // (z,y) -> (minX, maxX)

    // The side of the hull at height y, around fore/aft z, searching up to four height rows
    // either way until something is found.
    public bool SideAt(float z, float y, out float minX, out float maxX)
    {
        minX = float.MaxValue;
        maxX = float.MinValue;
        var rowZ = Mathf.FloorToInt(z / Cell);
        var rowY = Mathf.FloorToInt(y / SideCell);
        // Ring 0 checks the point's own height row, and each later ring checks rows ±ring, over
        // stations ±1. The first ring that hits stops the search, so the nearest height wins, up
        // to 1 m away.
        for (var ring = 0; ring <= 4 && minX == float.MaxValue; ring++)
        {
            for (var dz = -1; dz <= 1; dz++)
            foreach (var dy in ring == 0 ? new[] { rowY } : new[] { rowY - ring, rowY + ring })
            {
                if (_sides.TryGetValue(Key(rowZ + dz, dy), out var xx))
                {
                    if (xx.x < minX) minX = xx.x;
                    if (xx.y > maxX) maxX = xx.y;
                }
            }
        }
        // When this returns false, minX and maxX are left at their sentinels.
        return minX != float.MaxValue;
    }

    // Add a mesh's *vertices* (transformed), or its bounds' corners when the mesh isn't readable.
    public void AddMesh(Mesh mesh, Matrix4x4 m, Vector3[] vertices = null)
    {
        if (mesh == null) return;
        // Only readable meshes give vertices. Reading them from a GPU-only mesh fails in Unity.
        if (vertices == null && mesh.isReadable) vertices = mesh.vertices;
        if (vertices != null && vertices.Length > 0)
        {
            // Strided sampling - at most about 4000 vertices per mesh.
            var step = Mathf.Max(1, vertices.Length / 4000);
            // The stride uses integer division, so 7999 vertices are all taken, and 10000 give a
            // step of 2 and 5000 samples.
            for (var i = 0; i < vertices.Length; i += step) Add(m.MultiplyPoint3x4(vertices[i]));
        }
        else
        {
            // Unreadable (GPU-only) mesh: fall back to all 8 AABB corners, which bounds it.
            var b = mesh.bounds;
            // Bits 0, 1 and 2 of i pick the sign on x, y and z, covering all eight corners.
            for (var i = 0; i < 8; i++)
                Add(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents,
                    new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
        }
    }

    /// <summary>
    /// z fills the high 32 bits. x goes in as uint so a negative column doesn't sign-extend over z,
    /// for example x = -1 gives 0xFFFFFFFF in the low half.
    /// </summary>
    private static long Key(int z, int x) => ((long)z << 32) ^ (uint)x;

    // Half-width of the shape at fore/aft station z, looking no further than limit either side of cx.
    public float HalfWidth(float z, float cx, float limit)
    {
        // This checks stations ±1 and the columns within limit, measuring to each column's centre.
        // Occupied column 2 with cx = 0 gives 1.25. Nothing found gives 0.
        var row = Mathf.FloorToInt(z / Cell);
        var best = 0f;
        for (var dz = -1; dz <= 1; dz++)
        for (var x = Mathf.FloorToInt((cx - limit) / Cell); x <= Mathf.FloorToInt((cx + limit) / Cell); x++)
            if (_cells.ContainsKey(Key(row + dz, x))) best = Mathf.Max(best, Mathf.Abs((x + 0.5f) * Cell - cx));
        return best;
    }

    // Vertical extent of the shape near the centreline at fore/aft station z. The fore/aft search
    // widens until something is hit, up to ±64 stations. Returns the top and bottom of the hull.
    public bool Spine(float z, float cx, out float top, out float bottom)
    {
        top = float.MinValue; bottom = float.MaxValue;
        // Reach doubles 2, 4 … 64 stations, which is 1 m to 32 m either way, across columns within
        // ±1.25 m of cx.
        for (var reach = 2; reach <= 64 && top == float.MinValue; reach *= 2)
        {
            var row = Mathf.FloorToInt(z / Cell);
            for (var dz = -reach; dz <= reach; dz++)
            for (var x = Mathf.FloorToInt((cx - 1.25f) / Cell); x <= Mathf.FloorToInt((cx + 1.25f) / Cell); x++)
                if (_cells.TryGetValue(Key(row + dz, x), out var yy))
                {
                    if (yy.x > top) top = yy.x;
                    if (yy.y < bottom) bottom = yy.y;
                }
        }
        return top != float.MinValue;
    }
}

internal sealed class LightLayout
{
    public readonly List<GlowPoint> Points = new();
    public readonly List<UnityEngine.Object> Owned = new();    // objects created for this layout - destroyed by DestroyOwned
    public int FromCraft;
    public bool HasBurner;
    public int Windows;
    private const int MaxWindows = 320;
    public CabinPanes Panes;           // the cabin-panes composite behind the windows

    public string Describe() => $"{Points.Count - Windows} external lights ({FromCraft} on the craft's own light parts), " +
                                (Windows > 0 ? $"{Windows} cabin windows" : "no cabin windows found") +
                                (Panes != null ? $" ({Panes.Describe()})" : "");

    /*
        Destroy the objects built for this craft's lights.
    */
    public void DestroyOwned()
    {
        // Objects already destroyed compare equal to null in Unity and are skipped.
        foreach (var o in Owned) if (o != null) UnityEngine.Object.Destroy(o);
        Owned.Clear();
        Panes = null;
    }

    // craftLights: the craft's own emitter positions and colours.
    // windows: cabin window positions; each is turned to face outward from the hull.
    public static LightLayout Build(ShapeExtents shape, Vector3 centre, Vector3 origin,
        List<(Vector3 position, Color colour)> craftLights, List<CabinWindow> windows = null)
    {
        LightLayout l = new();
        // A null or empty shape gives a layout with no points at all.
        if (shape == null || !shape.Any) return l;
        var L = shape.MinX.x; var R = shape.MaxX.x;
        var cx = (L + R) * 0.5f;
        var halfSpan = Mathf.Max(1f, (R - L) * 0.5f);
        // The full fore/aft length, floored at 2 m. The fractions below
        // are taken of it.
        var length = Mathf.Max(2f, shape.MaxZ.z - shape.MinZ.z);
        // Spine interval at the centre station; a fixed 1.5m either way when there's none.
        if (!shape.Spine(centre.z, cx, out var spineTop, out var spineBottom))
        { spineTop = centre.y + 1.5f; spineBottom = centre.y - 1.5f; }

        // Tips, tail and beacons from the craft's own emitter lights first, with the shape's
        // extremes standing in where no emitter covers the spot.
        var navRed = shape.MinX; var navGreen = shape.MaxX; var tail = shape.MinZ;
        // By default the strobes sit 5 cm inboard and 0.3 m aft of each shape tip.
        var strobePort = navRed + new Vector3(0.05f, 0, -0.3f);
        var strobeStbd = navGreen + new Vector3(-0.05f, 0, -0.3f);
        var hasNavRed = false; var hasNavGreen = false; var hasStrobePort = false; var hasStrobeStbd = false; var hasTail = false;
        var beaconTop = new Vector3(cx, spineTop + 0.15f, centre.z);
        var beaconBottom = new Vector3(cx, spineBottom - 0.15f, centre.z);
        var hasBeaconTop = false; var hasBeaconBottom = false;
        // Nav lights must lie more than 30% of the half-span out, and strobes more than 60%. A
        // further-out candidate replaces the current one.
        var neg = 0.3f; var pos = 0.3f; var tNeg = 0.6f; var tPos = 0.6f; var tailMin = float.MaxValue;
        if (craftLights != null)
        foreach (var (p, c) in craftLights)
        {
            // The fraction runs from -1 at the left tip to +1 at the right. With L = -10, R = 10
            // and x = -8, it is -0.8.
            var frac = (p.x - cx) / halfSpan;
            var peak = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            if (peak < 0.05f) continue; // dark emitters
            // Classified by colour.
            var red = c.r > 0.4f && c.g < 0.5f * c.r && c.b < 0.5f * c.r;
            var green = c.g > 0.3f && c.g > 1.3f * c.r;
            // White means the weakest channel is above 60% of the strongest. (1, 0.8, 0.7) is
            // white, and (1, 0.5, 0.5) isn't.
            var white = Mathf.Min(c.r, Mathf.Min(c.g, c.b)) > 0.6f * peak;

            // Order matters because a pale green can pass both the green and white tests, and it
            // becomes a nav light first. A tail emitter must be within 15% of the centreline and
            // in the rearmost 20% of length, and the rearmost one wins.
            if (red && -frac > neg) { neg = -frac; navRed = p; hasNavRed = true; }
            else if (green && frac > pos) { pos = frac; navGreen = p; hasNavGreen = true; }
            else if (white && -frac > tNeg) { tNeg = -frac; strobePort = p; hasStrobePort = true; }
            else if (white && frac > tPos) { tPos = frac; strobeStbd = p; hasStrobeStbd = true; }
            else if (white && Mathf.Abs(frac) < 0.15f && p.z < shape.MinZ.z + 0.2f * length && p.z < tailMin)
            { tailMin = p.z; tail = p; hasTail = true; }
            else if (red && Mathf.Abs(frac) < 0.15f && p.z > shape.MinZ.z + 0.15f * length)
            {
                // Red points near the centreline - top and bottom anti-collision beacons, split by
                // height against the centre, the one nearest the centre station winning.
                if (p.y > centre.y)
                {
                    // On a tie the earlier emitter stays.
                    if (!hasBeaconTop || Mathf.Abs(p.z - centre.z) < Mathf.Abs(beaconTop.z - centre.z)) { beaconTop = p; hasBeaconTop = true; }
                }
                // An emitter exactly at centre height goes to the bottom beacon.
                if (p.y <= centre.y)
                {
                    if (!hasBeaconBottom || Mathf.Abs(p.z - centre.z) < Mathf.Abs(beaconBottom.z - centre.z)) { beaconBottom = p; hasBeaconBottom = true; }
                }
            }
        }
        // No strobe found near a wing end -> mirror that side's nav.
        if (!hasStrobePort && hasNavRed) strobePort = navRed + new Vector3(0.05f, 0, -0.4f);
        // This runs only when the nav light came from an emitter. Otherwise the 0.3 m default
        // above stays.
        if (!hasStrobeStbd && hasNavGreen) strobeStbd = navGreen + new Vector3(-0.05f, 0, -0.4f);

        // All eight external points are always added. The flag only marks which ones came from
        // emitters and counts them in FromCraft.
        Add(navRed, GlowKind.NavRed, hasNavRed);
        Add(navGreen, GlowKind.NavGreen, hasNavGreen);
        Add(strobePort, GlowKind.Strobe, hasStrobePort);
        Add(strobeStbd, GlowKind.Strobe, hasStrobeStbd);
        Add(tail, GlowKind.TailStrobe, hasTail);
        Add(tail + new Vector3(0, 0.25f, 0), GlowKind.TailNav, hasTail);
        // Anti-collision beacons, top + bottom of the spine. Model points used when present.
        Add(beaconTop, GlowKind.BeaconTop, hasBeaconTop);
        Add(beaconBottom, GlowKind.BeaconBottom, hasBeaconBottom);

        // Landing lights: low on the hull ahead of the centre, to either side of the centreline.
        var noseZ = Mathf.Min(centre.z + 0.08f * length, shape.MaxZ.z - 1f);
        // The landing lights go 35% of the way up from the spine bottom to the centre. With a
        // bottom of -2 and a centre of 0, that gives -1.3.
        var llY = Mathf.Lerp(spineBottom, centre.y, 0.35f);
        // A half-span of 10 gives 1.8 m. The 3.5 m cap applies once the half-span passes about
        // 19.4.
        var llSpread = Mathf.Min(0.18f * halfSpan, 3.5f);
        Add(new Vector3(cx - llSpread, llY, noseZ), GlowKind.Landing);
        Add(new Vector3(cx + llSpread, llY, noseZ), GlowKind.Landing);

        // Cockpit windows: a pair of lit panes just behind the hull's front edge, either side of
        // the spine.
        var cokZ = shape.MaxZ.z - Mathf.Clamp(0.1f * length, 1.5f, 5f);
        // The cockpit station is 10% of the length back from the front, clamped to 1.5–5 m. A 40 m
        // hull gives 4 m.
        if (shape.Spine(cokZ, cx, out var cokTop, out var cokBottom))
        {
            var cokHalf = shape.HalfWidth(cokZ, cx, Mathf.Clamp(0.12f * halfSpan, 1f, 3.5f));
            // Narrower than 0.2 m, no cockpit panes are placed.
            if (cokHalf > 0.2f)
            {
                var cokY = Mathf.Lerp(cokBottom, cokTop, 0.68f); // windscreen line sits above the hull's mid-height
                // Cockpit points face mostly forward and aren't counted in Windows, so Describe
                // counts them as external lights.
                foreach (var side in new[] { -1f, 1f })
                    l.Points.Add(new GlowPoint
                    {
                        Local = new Vector3(cx + side * cokHalf * 0.75f, cokY, cokZ) - origin,
                        Kind = GlowKind.Cockpit,
                        Normal = new Vector3(side, 0.3f, 0.9f).normalized,
                        Size = Mathf.Clamp(cokHalf * 0.45f, 0.25f, 0.8f),
                    });
            }
        }

        // Cabin windows along the hull.
        if (windows != null && windows.Count > 0)
        {
            // This list is index-aligned with windows. A zero vector marks a window with no usable
            // normal.
            var normals = new List<Vector3>(windows.Count);
            for (var i = 0; i < windows.Count; i++)
            {
                var w = windows[i];
                // Outward from the lengthwise axis at the window's own station, in X and Y.
                var axis = new Vector3(cx, centre.y, w.Position.z);
                // The axis height is the spine's mid-height at this station, or centre.y if
                // there's no spine.
                if (shape.Spine(w.Position.z, cx, out var axTop, out var axBottom))
                    axis.y = (axTop + axBottom) * 0.5f;
                var n = w.Position - axis;
                // Dropping z makes the direction radial around the lengthwise axis.
                n.z = 0f;
                var outward = w.Normal;
                // Within 0.1 m of the axis the radial direction is unreliable, so the given normal
                // is kept as is.
                if (n.sqrMagnitude > 0.01f)
                {
                    n.Normalize();
                    // A near-zero given normal is replaced by the radial one. Otherwise it is
                    // flipped if it points inward.
                    if (outward.sqrMagnitude < 0.5f) outward = n;
                    else if (Vector3.Dot(outward, n) < 0f) outward = -outward;
                }
                // Side-facing windows not from a label are pulled onto the hull's actual side at
                // their own height, when that side is close by.
                if (!w.FromLabel && Mathf.Abs(outward.x) > 0.7f &&
                    shape.SideAt(w.Position.z, w.Position.y, out var siL, out var siR))
                {
                    // The window is placed 2 cm outside the hull side.
                    var x = outward.x > 0 ? siR + 0.02f : siL - 0.02f;
                    // The move happens only within 0.5 m. It is stored back into the caller's
                    // list, so the panes and the point lights both see it.
                    if (Mathf.Abs(x - w.Position.x) < 0.5f) { w.Position.x = x; windows[i] = w; }
                }
                normals.Add(outward.sqrMagnitude < 0.5f ? Vector3.zero : outward);
            }

            // If the panes fail, this is logged once and the cabin point lights are still built.
            try { l.Panes = CabinPanes.Build(windows, normals, origin, l.Owned); }
            catch (Exception e)
            {
                Plugin.LogOnce("cabin-panes", $"Couldn't build lit cabin window panes: {e.Message}");
                l.Panes = null;
            }

            // Keep at most MaxWindows evenly strided point lights across all windows.
            var stride = Mathf.Max(1, Mathf.CeilToInt(windows.Count / (float)MaxWindows));
            // 1000 windows give a stride of 4 and 250 points. Windows skipped for lacking a normal
            // aren't replaced, so the count can fall below MaxWindows.
            for (var i = 0; i < windows.Count; i += stride)
            {
                var w = windows[i];
                var n = normals[i];
                // Windows without an outward normal are skipped.
                if (n.sqrMagnitude < 0.5f) continue;
                // Sizes grow where points are thinned, within a fixed cap.
                l.Points.Add(new GlowPoint
                {
                    Local = w.Position - origin,
                    Kind = GlowKind.Cabin,
                    Normal = n,
                    Size = Mathf.Clamp(w.Size * stride, 0.08f, 1.2f),
                });
                // This counts only the cabin points actually added.
                ++l.Windows;
            }
        }

        return l;

        // Positions are stored relative to origin.
        void Add(Vector3 p, GlowKind kind, bool craft = false)
        {
            l.Points.Add(new GlowPoint { Local = p - origin, Kind = kind, FromCraft = craft });
            if (craft) ++l.FromCraft;
        }
    }
}
