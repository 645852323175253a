/*
 * Toggles a far-view mode. Far flips a shared flag mirrored into Detail.Far, activates a lazily
 * created BareGround object and stops the weather particle systems, recording them so that leaving
 * far mode can replay and forget them. While far mode stays on, repeated calls stop the weather
 * again every 30th frame, catching systems that restarted. Statics reset at subsystem
 * registration, so no state carries between play sessions.
 */
using System.Collections.Generic;
using UnityEngine;
using Core;
using Environment;
using World;

namespace Zenrilin
{
    // Far view: shows a bare stand-in ground and pauses the weather particles while it lasts.
    public static class ZenrilinLook
    {
        public static bool IsFar => _far;
        private static bool _far;
        private static GameObject _bare;
        private static readonly List<ParticleSystem> Stopped = new();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _bare = null;
            _far = false;
            Detail.Far = false;
            Stopped.Clear();
        }

        public static void Far(bool far)
        {
            if (far == _far)
            {
                if (far && Time.frameCount % 30 == 0) StopWeather();
                return;
            }
            _far = far;
            Detail.Far = far;

            if (far)
            {
                if (_bare == null)
                {
                    _bare = new GameObject("Zenrilin Far");
                    // Kept across scene loads, so one object is reused for every far period.
                    Object.DontDestroyOnLoad(_bare);
                    // Created inactive, so BareGround is enabled only by the activation below.
                    _bare.SetActive(false);
                    _bare.AddComponent<BareGround>();
                }
                _bare.SetActive(true);
                StopWeather();
                return;
            }

            if (_bare != null) _bare.SetActive(false);
            foreach (var p in Stopped)
                if (p != null) p.Play(true);
            Stopped.Clear();
        }

        // Stops every playing weather system whose parent is not itself a particle system, and
        // remembers only the ones this call stopped.
        private static void StopWeather()
        {
            var w = WeatherSystem.Instance;
            if (w == null) return;
            var all = w.GetComponentsInChildren<ParticleSystem>();
            for (var i = 0; i < all.Length; i++)
            {
                var p = all[i];
                if (p == null || !p.isPlaying) continue;
                // Children are skipped because stopping their parent with true already stops and
                // clears them.
                if (p.transform.parent != null && p.transform.parent.GetComponent<ParticleSystem>() != null) continue;
                p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                if (!Stopped.Contains(p)) Stopped.Add(p);
            }
        }
    }
}
