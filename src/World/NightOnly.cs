using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace World
{
    //Lights and objects that belong to the night: lights fade in with the world clock's darkness, objects switch between their night and day sets.
    public class NightOnly : MonoBehaviour
    {
        [Tooltip("Faded in with the night. Their intensity when fully dark is what they have now.")]
        public Light2D[] lights = new Light2D[0];
        [Tooltip("Switched on for the night, off for the day.")]
        public GameObject[] objects = new GameObject[0];
        [Tooltip("Switched on for the day, off for the night - the unlit window, say.")]
        public GameObject[] dayObjects = new GameObject[0];
        private float[] _full;   // each light's own intensity when fully dark

        private void Awake()
        {
            _full = new float[lights.Length];
            // Each light's intensity at Awake is taken as its fully dark value; a missing light
            // gets 0.
            for (int i = 0; i < lights.Length; i++) _full[i] = lights[i] != null ? lights[i].intensity : 0;
        }

        private void LateUpdate()
        {
            // Without a world clock it is treated as full day.
            float night = WorldClock.Instance != null ? WorldClock.Instance.Night01 : 0f;
            for (int i = 0; i < lights.Length; i++)
            {
                if (lights[i] == null) continue;
                lights[i].intensity = _full[i] * night;
                // Below 0.001 the light is switched off, not left rendering at near zero.
                lights[i].enabled = night > 0.001f;
            }
            // Night and day objects swap at half darkness.
            bool lit = night >= 0.5f;
            // SetActive is called only on a change, not every frame.
            foreach (GameObject o in objects) if (o != null && o.activeSelf != lit) o.SetActive(lit);
            foreach (GameObject o in dayObjects) if (o != null && o.activeSelf == lit) o.SetActive(!lit);
        }
    }
}
