using Core;
using UnityEngine;
using UnityEngine.Rendering.Universal;
using WorldLight;

namespace Player {
    /// <summary>
    /// A heavy thing landing: a warm light blinks where it touched down and dies away in
    /// a tenth of a second. Pooled - six lights under one holder, built once a scene has
    /// loaded and rebuilt when the scene took them - and silent when running headless.
    /// </summary>
    public class ImpactFlash : MonoBehaviour {
        /// <summary>
        /// Six lights at most, so a seventh landing within one flash's life relights the oldest
        /// one.
        /// </summary>
        private const int PoolSize = 6;
        // How long one flash lasts, world s.
        private const float Duration = 0.1f;
        private static readonly Color Warm = new Color(1f, 0.82f, 0.45f);
        private const float Intensity = 1.4f;
        private const float Radius = 1.1f;
        private static ImpactFlash[] _pool;
        private Light2D _light;
        private LightHeight _height;
        private float _peak;
        /// <summary>
        /// Starts past any duration, so a light that was never lit reads as long finished.
        /// </summary>
        private float _age = float.MaxValue;
        // When the last flash was lit, world s.
        private static float _last = float.NegativeInfinity;
        // No two landings light at once even where nothing throttles them on their own:
        // close enough is read as one.
        private const float Gap = 0.05f;

        public static void At(Vector2 point, float height, float strength = 1f) {
            // Landings under 0.05 s after the last lit one are dropped, and headless runs never
            // build or light anything.
            if (Headless.Active || Time.time - _last < Gap) return;
            _last = Time.time;
            ImpactFlash flash = Free();
            if (flash == null) return;
            flash.transform.position = point;
            // Never lower than 0.05, whatever height is passed.
            flash._height.height = Mathf.Max(Gap, height);
            // Strength is clamped to 0..1, so the peak never passes 1.4; a strength of 0.5 peaks
            // at 0.7.
            flash._peak = Intensity * Mathf.Clamp01(strength);
            flash._age = 0f;
            flash._light.intensity = flash._peak;
            flash._light.enabled = true;
        }

        // Built as soon as a scene has loaded, so the first landing does not pay for it.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Prepare() {
            if (Headless.Active) return;
            // The holder is not kept across scene loads, so its lights read as null once a scene
            // unloads them, and the pool is rebuilt.
            if (_pool == null || _pool[0] == null) Make();
        }

        private static ImpactFlash Free() {
            if (_pool == null || _pool[0] == null) Make();
            ImpactFlash best = null;
            foreach (ImpactFlash f in _pool) {
                // A dark light is taken first; when all six are lit, the one lit longest is taken.
                if (!f._light.enabled) return f;
                if (best == null || f._age > best._age) best = f;
            }
            return best; // six of these in a tenth of a second: retire the oldest
        }

        private static void Make() {
            // Belongs to the loaded scene, which is why the pool can vanish and be remade.
            GameObject holder = new GameObject("Impact Flashes");
            _pool = new ImpactFlash[PoolSize];
            for (int i = 0; i < PoolSize; i++) {
                GameObject go = new GameObject("Flash " + i);
                go.transform.SetParent(holder.transform, false);
                Light2D light = go.AddComponent<Light2D>();
                light.lightType = Light2D.LightType.Point;
                light.color = Warm;
                light.pointLightOuterRadius = Radius;
                light.pointLightInnerRadius = Radius * 0.15f;
                light.falloffIntensity = 0.7f;
                light.shadowsEnabled = false; // it is at ground contact: nothing to catch, and it would cost
                light.intensity = 0f;
                light.enabled = false;
                LightHeight lh = go.AddComponent<LightHeight>();
                lh.castShadows = false;
                lh.size = Duration;
                ImpactFlash f = go.AddComponent<ImpactFlash>();
                f._light = light;
                f._height = lh;
                _pool[i] = f;
            }
        }

        private void Update() {
            if (!_light.enabled) return;
            _age += Time.deltaTime;
            // Once the tenth of a second is up, the light goes dark, which is what frees it for
            // the next landing.
            if (_age >= Duration) {
                _light.intensity = 0f;
                _light.enabled = false;
                return;
            }
            // Fades with the square of the time left: halfway through, at 0.05 s, it is at a
            // quarter of its peak.
            float f = 1f - _age / Duration;
            _light.intensity = _peak * f * f;
        }
    }
}
