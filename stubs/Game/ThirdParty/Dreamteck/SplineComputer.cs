// Stand-in for Dreamteck Splines' SplineComputer: a line through its points (straight between them), evaluated by
// the share of its length (0..1).
using UnityEngine;

namespace Dreamteck.Splines
{
    public class SplineComputer : MonoBehaviour
    {
        public Vector3[] Points { get; set; } = new Vector3[0];

        public double CalculateLength(double from, double to)
        {
            double total = 0;
            for (int i = 1; i < Points.Length; i++) total += Vector3.Distance(Points[i - 1], Points[i]);
            return total * System.Math.Max(0.0, to - from);
        }

        public Vector3 EvaluatePosition(double percent)
        {
            if (Points.Length == 0) return transform.position;
            double want = CalculateLength(0.0, 1.0) * Mathf.Clamp01((float)percent);
            for (int i = 1; i < Points.Length; i++)
            {
                float span = Vector3.Distance(Points[i - 1], Points[i]);
                if (want <= span && span > 0f) return transform.TransformPoint(Vector3.Lerp(Points[i - 1], Points[i], (float)(want / span)));
                want -= span;
            }
            return transform.TransformPoint(Points[Points.Length - 1]);
        }
    }
}
