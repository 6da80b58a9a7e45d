// Stand-in for the game's water height queries (WaterQueryManager): a query is answered on the next frame with the
// water surface's height above sea level at the point (the stand-in sea, Crest's WaterRenderer, is flat).
using System;
using System.Collections.Generic;
using UnityEngine;
using WaveHarmonic.Crest;

namespace Assets.Scripts.Environment.Water
{
    public class WaterQueryManager : MonoBehaviour
    {
        readonly List<(Vector3 At, Action<float> Done)> _pending = new List<(Vector3, Action<float>)>();

        public void QueryHeightDisplacement(Vector3 position, Action<float> done) { _pending.Add((position, done)); }

        private void Update()
        {
            var answered = _pending.ToArray();
            _pending.Clear();
            float sea = GameWorld.Instance?.SeaLevel ?? 0f;
            float surface = WaterRenderer.Instance != null ? WaterRenderer.Instance.transform.position.y : sea;
            foreach (var (_, done) in answered) done(surface - sea);
        }
    }
}
