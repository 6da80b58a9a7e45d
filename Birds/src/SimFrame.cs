using UnityEngine;

namespace Birds
{
    /// <summary>
    /// Everything the simulation needs to know about one frame, gathered by the plug-in. Positions
    /// ending in Abs and the birds' own are absolute (floating origin added back); CameraPos and the
    /// frustum are in scene space.
    /// </summary>
    internal struct SimFrame
    {
        public float Dt, Time;
        public Camera Camera;
        public Vector3 CameraAbs, CameraPos, CameraVel, CameraForward;
        public float ViewHalfAngle;         // horizontal, degrees
        public Vector3 Offset;              // the floating origin: absolute = scene + Offset
        public Vector3 Wind;
        public float Sea, CameraGround;
        public float Activity, Density;
        public float SpawnRadius, MinPixels, SizeScale;
        public float MetresPerPixel;        // per metre of distance
        public float ThermalTilt;
        public bool Replace, Scatter, Filling;
        public StrikeMode StrikeMode;
        public float DamageScale;
        public Plane[] Frustum;
    }

    /// <summary>Something birds flee from: an aircraft or the camera, in absolute space.</summary>
    internal struct Threat
    {
        public Vector3 Position, Velocity;
        public float Radius;
        public bool IsLocalAircraft, IsCamera;
    }
}
