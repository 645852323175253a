using UnityEngine;

namespace Net.Persist
{
    /// <summary>The store's object in the scene: it drives the autosaves and backups each frame and runs the character restores as coroutines.</summary>
    public sealed class StoreRunner : MonoBehaviour
    {
        private static StoreRunner _instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _instance = null;

        /// <summary>The one runner, made when first asked for; it outlives scene loads.</summary>
        public static StoreRunner Ensure()
        {
            if (_instance != null) return _instance;
            var go = new GameObject("World store");
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<StoreRunner>();
            return _instance;
        }

        private void Update() => WorldStore.Tick(Time.realtimeSinceStartupAsDouble);

        private void OnDestroy()
        {
            if (_instance == this) _instance = null;
        }
    }
}
