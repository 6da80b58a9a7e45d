// Stand-in for the game's line birds (Assets.Scripts.Environment.Animals.BirdSpawnerLines): a few birds flying abreast
// along the spawner's forward over a stretch they loop on, while the camera is within range.
using UnityEngine;

namespace Assets.Scripts.Environment.Animals
{
    public class BirdSpawnerLines : MonoBehaviour
    {
        internal Transform _birdContainer;
        internal GameObject _birdObject;
        internal bool _active;
        internal int _spawnCount = 5;
        internal float _range = 3000f, _length = 800f, _flightSpeed = 12f, _spacing = 15f;
        float _travelled;

        private void Start()
        {
            _birdContainer = new GameObject(name + " birds").transform;
            for (int i = 0; i < _spawnCount; i++)
                if (_birdObject != null) Instantiate(_birdObject, _birdContainer).SetActive(true);
        }

        private void Update()
        {
            Camera camera = Camera.main;
            _active = camera != null && (camera.transform.position - transform.position).magnitude < _range;
            _birdContainer.gameObject.SetActive(_active);
            if (!_active) return;
            _travelled = Mathf.Repeat(_travelled + _flightSpeed * Time.deltaTime, _length);
            Vector3 start = transform.position - transform.forward * (_length * 0.5f);
            for (int i = 0; i < _birdContainer.childCount; i++)
                _birdContainer.GetChild(i).SetPositionAndRotation(
                    start + transform.forward * _travelled + transform.right * ((i - (_spawnCount - 1) * 0.5f) * _spacing),
                    transform.rotation);
        }

        private void OnDestroy()
        {
            if (_birdContainer != null) Destroy(_birdContainer.gameObject);
        }
    }
}
