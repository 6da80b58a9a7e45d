/*
 * Plain data holders: a spinning part's path, rate, base rotation and axis (identity and forward
 * by default), and a material with its colors.
 */
using UnityEngine;

namespace AirTraffic;

internal sealed class SpinnerInfo
{
    public string Path;
    public float DegreesPerSecond;
    public Quaternion Base = Quaternion.identity;
    public Vector3 Axis = Vector3.forward;
}

internal sealed class PaintInfo
{
    public Material Material;
    public Color[] Colors;
}
