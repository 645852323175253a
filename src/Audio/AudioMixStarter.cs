using UnityEngine;
using UnityEngine.SceneManagement;

namespace Audio
{
    /// <summary>
    /// Created at startup so the saved mix is applied without any scene carrying
    /// this component, and applied again on every scene load.
    /// </summary>
    internal sealed class AudioMixStarter : MonoBehaviour
    {
        /// <summary>
        /// Runs after the first scene has loaded. The handler added below covers every later load.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Appear()
        {
            if (Core.Headless.Active) return;

            // Kept across scene loads, so no world has to carry one.
            var go = new GameObject("Audio Mix");
            DontDestroyOnLoad(go);
            go.AddComponent<AudioMixStarter>();

            // Re-applied on every scene load.
            SceneManager.sceneLoaded += (_, _) => AudioMix.Apply();
        }

        /// <summary>
        /// Covers the first scene, which loaded before the handler existed.
        /// </summary>
        private void Start() => AudioMix.Apply();
    }
}
