using Core;
using UnityEngine;

namespace Zenrilin
{
    /// <summary>
    /// The game master's seat on this machine: whether it may be taken here (`Mine`), whether it is held
    /// now (`Active`, as the server last said), and the key that asks for it and gives it back. While held,
    /// where the camera looks is told to the server, so the world round it stays alive.
    /// </summary>
    public static class ZenrilinMode
    {
        /// <summary> Seconds between the looks told to the server. </summary>
        const float LookEvery = 0.25f;

        /// <summary> Whether the chair may be asked for from this machine: the one account's own, or the editor, or already granted. </summary>
        public static bool Mine
        {
            get
            {
                if (ZenrilinNet.Granted) return true;
                ulong local = Core.Steam.Ready ? Steamworks.SteamUser.GetSteamID().m_SteamID : 0UL;
                return ZenrilinGate.Offline(Application.isEditor, local);
            }
        }

        /// <summary> Whether the chair is held here now. </summary>
        public static bool Active => ZenrilinNet.Granted;

        /// <summary> Where the game master is looking. </summary>
        public static Vector2 Look { get; private set; }

        /// <summary>
        /// The map closed on a point: the game master's camera goes there. `binding` is whether the point
        /// was picked with the pointer rather than the middle of the map.
        /// </summary>
        public static void FromMap(Vector2 at, bool binding)
        {
            if (!Active) return;
            Look = at;
            ZenrilinNet.AskLook(at);

            UnityEngine.Camera camera = UnityEngine.Camera.main;
            if (camera != null) camera.transform.position = new Vector3(at.x, at.y, camera.transform.position.z);
        }

        /// <summary> Ask for the chair, or give it back. </summary>
        public static void Toggle()
        {
            if (Active) ZenrilinNet.AskLeave();
            else if (Mine) ZenrilinNet.AskEnter();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Begin()
        {
            if (Headless.Active || _runner != null) return;
            GameObject holder = new GameObject("Zenrilin Mode") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(holder);
            _runner = holder.AddComponent<Runner>();
            holder.AddComponent<ZenrilinDesk>();
        }

        static Runner _runner;

        sealed class Runner : MonoBehaviour
        {
            float _lookAt;

            void Update()
            {
                if (!Net.Authority.Online) return;

                if (!UI.Pixel.MenuInput.Typing && (Pointer.KeyDown(Controls.Key(Control.Zenrilin)) ||
                    (Pad.Connected && Pad.Down(Controls.PadKey(Control.Zenrilin)))))
                    Toggle();

                if (!Active || Time.unscaledTime < _lookAt) return;
                _lookAt = Time.unscaledTime + LookEvery;

                UnityEngine.Camera camera = UnityEngine.Camera.main;
                if (camera == null) return;
                Look = camera.transform.position;
                ZenrilinNet.AskLook(Look);
            }
        }
    }
}
