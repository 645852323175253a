using Player;
using Story;
using UnityEngine.SceneManagement;

namespace Modes.Profiles
{
    /// <summary>
    /// Where a fresh run's scene is to begin, said before it loads.
    /// </summary>
    /// <para>
    /// The spot is a remembered arrival: the scene's next local body is
    /// placed there when it appears, once.
    /// </para>
    public static class StartSpot
    {
        /// <summary>
        /// _scene is set only while armed. The _last fields survive Disarm, for Rearm and Last.
        /// </summary>
        private static string _scene;
        private static float _spotX, _spotY;
        private static bool _placed;

        private static string _lastScene;
        private static float _lastX, _lastY;

        public static void Arm(string scene, UnityEngine.Vector2 spot)
        {
            // Unsubscribing first keeps the handlers from being added twice when Arm runs again
            // before the scene loads.
            Disarm();
            _scene = _lastScene = scene;
            _spotX = _lastX = spot.x;
            _spotY = _lastY = spot.y;
            _placed = false;

            PlayerBodies.LocalChanged += OnLocal;
            SceneManager.sceneLoaded += OnLoaded;
        }

        /// <summary>
        /// Arms the last spot again, when the scene is the one it was last armed for.
        /// </summary>
        public static bool Rearm(string scene)
        {
            if (_lastScene is null || scene != _lastScene)
                return false;
            Arm(scene, new UnityEngine.Vector2(_lastX, _lastY));
            return true;
        }

        /// <summary>Where the scene's start was last armed.</summary>
        public static bool Last(string scene, out UnityEngine.Vector2 spot)
        {
            // The spot is filled even when false is returned, and means something only on true.
            spot = new UnityEngine.Vector2(_lastX, _lastY);
            return _lastScene is not null && scene == _lastScene;
        }

        /// <summary>
        /// Disarms and drops the remembered spot.
        /// </summary>
        public static void Forget()
        {
            Disarm();
            _lastScene = null;
        }

        private static void OnLocal(PlayerMovement body)
        {
            // Only the first local body whose own scene is the armed one is moved.
            if (_scene is null || _placed || body == null || body.gameObject.scene.name != _scene)
                return;

            Teleport.Place(body.transform, new UnityEngine.Vector2(_spotX, _spotY));
            _placed = true;
            UnityEngine.Debug.Log($"[Profile] the new game starts at {_spotX:0.##}, {_spotY:0.##} on {_scene}");
        }

        private static void OnLoaded(Scene scene, LoadSceneMode mode)
        {
            if (_scene is null || scene.name != _scene)
                return;

            // Once the player stands at the spot, the camera cuts to it.
            if (_placed && Camera.CameraMovement.Active != null)
                Camera.CameraMovement.Active.Snap();

            if (!_placed)
                UnityEngine.Debug.LogWarning($"[Profile] {_scene} has no Player of its own to start at {new UnityEngine.Vector2(_spotX, _spotY)}");
            Disarm();
        }

        private static void Disarm()
        {
            _scene = null;
            PlayerBodies.LocalChanged -= OnLocal;
            SceneManager.sceneLoaded -= OnLoaded;
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Forget also clears the last spot, so Rearm and Last fail after a reload.
            Forget();
        }
    }
}
