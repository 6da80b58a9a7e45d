// Stand-in for the game's streamed object (ProximityLoadedObject): loads its content (a Resources prefab) at its position
// when the viewer comes within the load distances (at once within the sync distance, a couple of frames later within the
// async one) and unloads it beyond the unload distance.
using UnityEngine;

namespace Assets.Scripts.Flight.Proximity
{
    public class ProximityLoadedObject : MonoBehaviour
    {
        const int AsyncFrames = 2;

        private float _syncLoadDistance;
        private float _asyncLoadDistance;
        private float _unloadDistance;
        private string _resourcePath;
        private GameObject _loaded;
        private int _waited;

        public Vector3 Position => transform.position;

        internal void Setup(string resourcePath, float sync, float async, float unload)
        {
            _resourcePath = resourcePath;
            _syncLoadDistance = sync;
            _asyncLoadDistance = async;
            _unloadDistance = unload;
        }

        private void Update()
        {
            Camera viewer = Camera.main;
            if (viewer == null) return;
            float distance = Vector3.Distance(viewer.transform.position, Position);
            if (_loaded != null)
            {
                if (distance > _unloadDistance)
                {
                    Destroy(_loaded);
                    _loaded = null;
                }
                return;
            }
            if (distance < _syncLoadDistance || (distance < _asyncLoadDistance && ++_waited >= AsyncFrames)) Load();
            else if (distance >= _asyncLoadDistance) _waited = 0;
        }

        private void Load()
        {
            _waited = 0;
            GameObject prefab = Resources.Load<GameObject>(_resourcePath);
            if (prefab == null)
            {
                Debug.LogWarning("ProximityLoader: nothing to load at '" + _resourcePath + "' for " + name);
                enabled = false;
                return;
            }
            _loaded = Instantiate(prefab, transform);
            _loaded.name = prefab.name;
            ProximityLoader.Instance?.Loaded(_loaded);
        }
    }
}
