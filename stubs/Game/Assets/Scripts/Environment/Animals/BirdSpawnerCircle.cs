// Stand-in for the game's thermal birds (Assets.Scripts.Environment.Animals.BirdSpawnerCircle): a few birds circling
// and climbing in a thermal while its rising air (the WindZoneVolume beside it) is strong enough.
using Assets.Scripts.Environment.Wind;
using UnityEngine;

namespace Assets.Scripts.Environment.Animals
{
    public class BirdSpawnerCircle : MonoBehaviour
    {
        internal Transform _birdContainer;
        internal GameObject _birdObject;
        internal float _currentWindFraction;
        internal Vector3 _anchorPosition;
        internal float _flightRadius = 60f, _heightBottom = 50f, _heightTop = 250f, _flightSpeed = 12f, _ascentRate = 1.5f;
        internal int _spawnCount = 6;
        internal bool _alwaysActive;
        internal float _verticalWindFractionMin = 0.2f, _verticalWindFractionMax = 0.8f;
        float[] _angles, _heights;

        private void Start()
        {
            _birdContainer = new GameObject(name + " birds").transform;
            _angles = new float[_spawnCount];
            _heights = new float[_spawnCount];
            for (int i = 0; i < _spawnCount; i++)
            {
                _angles[i] = i * Mathf.PI * 2f / _spawnCount;
                _heights[i] = Mathf.Lerp(_heightBottom, _heightTop, (float)i / _spawnCount);
                if (_birdObject != null) Instantiate(_birdObject, _birdContainer).SetActive(true);
            }
        }

        private void Update()
        {
            var volume = GetComponent<WindZoneVolume>();
            _currentWindFraction = _alwaysActive ? 1f
                : volume != null ? Mathf.InverseLerp(_verticalWindFractionMin, _verticalWindFractionMax, volume.GetStrength()) : 0f;
            _birdContainer.gameObject.SetActive(_currentWindFraction > 0f);
            if (_currentWindFraction <= 0f) return;
            float dt = Time.deltaTime;
            for (int i = 0; i < _birdContainer.childCount && i < _spawnCount; i++)
            {
                _angles[i] += _flightSpeed / Mathf.Max(_flightRadius, 1f) * dt;
                _heights[i] += _ascentRate * _currentWindFraction * dt;
                if (_heights[i] > _heightTop) _heights[i] = _heightBottom;
                var outward = new Vector3(Mathf.Cos(_angles[i]), 0f, Mathf.Sin(_angles[i]));
                _birdContainer.GetChild(i).SetPositionAndRotation(_anchorPosition + outward * _flightRadius + Vector3.up * _heights[i],
                    Quaternion.LookRotation(Vector3.Cross(outward, Vector3.up)));
            }
        }

        private void OnDestroy()
        {
            if (_birdContainer != null) Destroy(_birdContainer.gameObject);
        }
    }
}
