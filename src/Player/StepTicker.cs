using UnityEngine;
using Core;

namespace Player
{
    /// Sounds a body's footfalls: ticks once per step, from the same cycle `ProceduralLegs` paces by.
    [DisallowMultipleComponent]
    public sealed class StepTicker : MonoBehaviour
    {
        Character _body;
        ProceduralLegs _legs;
        StepClock _clock;
        bool _found;

        void Update()
        {
            if (!Relevance.Enabled) return;

            // Looked up once. _found is set first, so a body without a Character is not searched
            // every frame, and legs added later are not picked up.
            if (!_found)
            { _found = true; _body = GetComponent<Character>(); _legs = _body != null ? _body.GetComponentInChildren<ProceduralLegs>(true) : null; }
            if (_body == null || _body.rb == null || !_body.IsAlive) return;
            // No steps while rolling, climbing, mounted, not simulated, or with the legs off (down, without legs);
            // the clock is reset so the next step starts fresh.
            if (_body.IsRolling || _body.Rungs > 0f || _body.Mounted || !_body.rb.simulated
                || (_legs != null ? !_legs.isActiveAndEnabled : _body.IsDown)) { _clock.Due = 0f; return; }

            // A legless body paces as if its legs were 0.4 long with a decay of 3.
            var legLength = _legs != null ? _legs.legLength : 0.4f;
            var decay = _legs != null ? _legs.momentumDecay : 3f;
            // The incline's share of a step.
            var share = _body.Incline != null ? _body.Incline.StepShare : 1f;
            // Tick returns true only when a step falls due, and hands back its due value for the
            // sound.
            if (!_clock.Tick(_body.rb.linearVelocity.magnitude, _body.maxSpeed, legLength, share, decay,
                             Time.deltaTime, out var due)) return;

            // The step is heard at the legs' rest point, or at the body when it has no legs.
            var underFeet = (Vector2)_body.transform.position;
            if (_legs != null)
            {
                var anchored = (Vector2)_legs.transform.position;
                // The sound sits at the legs' rest height, not at the legs' transform.
                underFeet = new Vector2(anchored.x, anchored.y + _legs.restYOffset);
                _legs.StepHeard(underFeet, due);
            }
            else ProceduralLegs.StepHeardBy(_body, underFeet, due);
        }
    }
}
