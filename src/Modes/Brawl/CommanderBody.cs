using Player;
using UnityEngine;

namespace Modes.Brawl
{
    public sealed class CommanderBody : MonoBehaviour
    {
        bool _on, _kept, _endless;
        float _health, _poise, _regen;
        Vector3 _scale;

        public void Set(bool on)
        {
            var body = GetComponent<Character>();
            var health = body ? body.Health : null;
            // Set is a no-op when the state is unchanged, so calling Set(true) twice never doubles
            // the boost.
            if (on == _on || health == null) return;
            var stats = health.stats;

            if (!_kept)
            {
                // The numbers he was built with, so coming off drops all of it - and going
                // on again puts the same heart back rather than building it up a second time.
                _kept = true;
                _health = stats != null ? stats.baseMaxHealth : 0f;
                _poise = health.maxPoise;
                _regen = health.poiseRegen;
                _scale = transform.localScale;
                _endless = body.Stamina != null && body.Stamina.infinite;
            }

            _on = on;
            var before = stats != null ? stats.MaxHealth : 0f;
            // Going on raises current health by the gain: base 100 at 60 health becomes max 200 at
            // 160. Coming off only clamps, so 160 falls to 100. Health is not halved.
            if (stats != null)
            {
                stats.baseMaxHealth = _health * (on ? 2f : 1f);
                var after = stats.MaxHealth;
                stats.SetHealth(on ? stats.health + (after - before) : Mathf.Min(stats.health, after), false);
            }
            health.maxPoise = _poise * (on ? 2.5f : 1f);
            health.poiseRegen = _regen * (on ? 1.5f : 1f);
            transform.localScale = _scale * (on ? 1.2f : 1f);
            // Stamina stays infinite afterwards if it was infinite before the boost.
            if (body.Stamina != null) body.Stamina.infinite = on || _endless;
        }
    }
}
