using UnityEngine;

namespace SeaTraffic;

/// <summary>A sail rig's two sails and the angles they are currently swung to.</summary>
internal class SailRig : MonoBehaviour
{
    private Transform _main, _jib;
    private float _mainAngle, _jibAngle;

    public void Init(Transform main, Transform jib)
    {
        _main = main;
        _jib = jib;
    }

    /// <summary>Swings both sails towards the given angles, smoothly.</summary>
    public void Trim(float main, float jib, float dt)
    {
        // Each frame closes a dt-scaled share of the gap. At 60 fps that is 0.025, or 2.5%. A
        // frame of 0.67 s or longer snaps straight to the target.
        float blend = Mathf.Clamp01(dt * 1.5f);
        _mainAngle = Mathf.Lerp(_mainAngle, main, blend);
        _jibAngle = Mathf.Lerp(_jibAngle, jib, blend);
        // Either sail may be absent; its angle is still tracked.
        if (_main != null) _main.localRotation = Quaternion.Euler(0f, _mainAngle, 0f);
        if (_jib != null) _jib.localRotation = Quaternion.Euler(0f, _jibAngle, 0f);
    }
}
