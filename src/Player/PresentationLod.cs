using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    /// <summary>
    /// Everything a body shows to someone standing near it.
    ///
    /// While a body is off-screen its cosmetic behaviours are switched off and its pose
    /// can be held still; everything else keeps running.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class PresentationLod : MonoBehaviour
    {
        /// <summary>How often each body checks. Five times a second.</summary>
        public const float Every = 0.2f;

        /// <summary>How often a hidden body gathers its cosmetic behaviours again.</summary>
        private const float Regather = 2f;

        /// <summary>How often a body no-one is near checks whether it is armed.</summary>
        private const float ArmsEvery = 0.5f;

        private Character _body;
        private bool _found;
        private ProceduralLegs _legs;
        private ProceduralHands _hands;
        private BodyLanguage _language;

        /// <summary>Every body in the scene that can be shown or not, whoever owns it.</summary>
        public static IReadOnlyList<PresentationLod> All => Live;

        private static readonly List<PresentationLod> Live = new List<PresentationLod>();

        /// <summary>
        /// Live holds only enabled components.
        /// </summary>
        private void OnEnable() => Live.Add(this);

        private void OnDisable() => Live.Remove(this);

        /// <summary>Shown.</summary>
        public bool Presenting { get; private set; } = true;

        /// <summary>Whether the body's limbs, hands, body language and sways are posed.</summary>
        public bool Posing { get; private set; } = true;

        private BodyPartSway[] _sways = System.Array.Empty<BodyPartSway>();
        private readonly List<Behaviour> _off = new List<Behaviour>();
        private static readonly List<Behaviour> Found = new List<Behaviour>();

        public static void Drop(Character body)
        {
            // Restores before destroying so no behaviour is left switched off or pose left frozen
            // once the component is gone.
            if (body == null || !body.TryGetComponent(out PresentationLod own)) return;

            own.Restore();
            Destroy(own);
        }

        /// <param name="view">Where the screen is, in the world.</param>
        public void Check(bool headless, bool worldProcess, bool hasView, Rect view)
        {
            // Runs once, on the first check. With no Character, _found still stays set, so every
            // later check returns at once.
            if (!_found) Find();
            if (_body == null) return;

            // A dead body leaves the reckoning: it is posed, shown and given back its behaviours
            // on every check while dead.
            if (!_body.IsAlive)
            {
                Let();
                return;
            }

            var at = (Vector2)_body.transform.position;
            var self = _body == PlayerMovement.Local;
            var now = Core.LodRules.Presents(headless, self, hasView, view, at, Presenting);

            // A body not on screen decides its pose from whether it is armed, fighting,
            // and how near the nearest other player is.
            var posed = now;
            // Posing is only worked out apart from showing on a world process. Elsewhere a hidden
            // body is never posed.
            if (!now && worldProcess)
            {
                // The armed check runs at most every half second. _armsAt starts at zero, so the
                // first hidden check always runs it.
                if (Time.time >= _armsAt)
                {
                    _armsAt = Time.time + ArmsEvery;
                    _armed = _body is NpcBrain held ? held.IsArmed
                                                    : ProceduralWeapon.Wielded(_body) != null;
                }

                var fighting = _body is NpcBrain brain
                    ? brain.IsFighting
                    : _body is PlayerMovement player && player.InCombatMode;
                posed = Core.LodRules.Poses(headless: false, worldProcess, _armed, fighting, NearestPlayer(at));
            }
            if (posed != Posing)
            {
                Posing = posed;
                Pose(posed);
            }

            // Behaviours are taken away only when showing changes, or when the regather time comes
            // while hidden.
            if (now != Presenting)
            {
                Presenting = now;
                Show(now);
                if (now) GiveBack(); else TakeAway();
            }
            // A body that stays hidden gathers its cosmetic behaviours again now and then.
            else if (!now && Time.time >= _gatherAt)
            {
                // Each pass resets _gatherAt, so behaviours added under a hidden body are switched
                // off within about two seconds.
                TakeAway();
            }
        }


        private static readonly List<Vector2> Players = new List<Vector2>(32);
        private float _gatherAt, _armsAt;
        private bool _armed;

        /// <summary>Distance to the nearest OTHER player's body.</summary>
        private float NearestPlayer(Vector2 at)
        {
            var all = PlayerBodies.All;
            Players.Clear();
            // Stays -1 when this body is not among the players.
            var self = -1; // Which entry is this one's own, left out of LodRules' reckoning.
            for (var i = 0; i < all.Count; i++)
            {
                var player = all[i];
                if (player == null) continue;
                // Taken before the Add, so the index matches this body's entry even when null
                // entries were skipped.
                if (player == _body) self = Players.Count;
                Players.Add(player.transform.position);
            }
            return Core.LodRules.NearestOther(Players, at, self);
        }

        private void Find()
        {
            _found = true;
            _body = GetComponent<Character>();
            if (_body == null) return;

            _legs = GetComponentInChildren<ProceduralLegs>(true);
            _hands = GetComponentInChildren<ProceduralHands>(true);
            _language = GetComponentInChildren<BodyLanguage>(true);
            _sways = GetComponentsInChildren<BodyPartSway>(true);
        }

        private void Pose(bool on)
        {
            if (_legs != null) _legs.Posed = on;
            if (_hands != null) _hands.Posed = on;
            if (_language != null) _language.Posed = on;

            foreach (var sway in _sways)
                if (sway != null) sway.Posed = on;
        }

        private void Show(bool on)
        {
            if (_legs != null) _legs.Shows = on;
        }

        /// <remarks>Cosmetic behaviours are switched off and remembered, and given back
        /// when the body is shown again.</remarks>
        private void TakeAway()
        {
            _gatherAt = Time.time + Regather;
            // Behaviours that no longer sit under this body are given back right away.
            for (var i = _off.Count - 1; i >= 0; i--)
            {
                var off = _off[i];
                if (off == null) { _off.RemoveAt(i); continue; }

                // Behaviours still under the body stay off.
                if (off.transform.IsChildOf(_body.transform)) continue;

                off.enabled = true;
                _off.RemoveAt(i);
            }

            var visor = Net.Authority.IsClient && Net.Authority.IsPuppet(_body);
            // Found is shared by every body and is cleared after use, so it never holds components
            // between calls.
            _body.GetComponentsInChildren(true, Found);
            foreach (var behaviour in Found)
            {
                // Only enabled behaviours are taken, so ones already off are not switched on
                // later. Contains keeps each behaviour in _off once.
                if (behaviour == null || !behaviour.enabled || !ForShow(behaviour, visor)
                    || _off.Contains(behaviour))
                    continue;

                behaviour.enabled = false;
                _off.Add(behaviour);
            }
            Found.Clear();
        }

        /// <remarks>The visor only counts on a client, for a puppet body.</remarks>
        private static bool ForShow(Behaviour behaviour, bool visor)
            => behaviour is Marks or Grime or DrawnTurn or ClothPhysics or WeaponSmear or BloodyBlade
               || (visor && behaviour is Visor);

        private void GiveBack()
        {
            foreach (var behaviour in _off)
                if (behaviour != null) behaviour.enabled = true;

            _off.Clear();
        }

        private void Let()
        {
            if (!Posing) { Posing = true; Pose(true); }
            Presenting = true;
            Show(true);
            if (_off.Count == 0 || Core.Headless.Active) return;

            // Must come before GiveBack, or a dead body's DrawnTurn would be switched back on.
            Unturned();
            GiveBack();
        }

        private void Unturned()
        {
            // A dead body's DrawnTurn stays off.
            for (var i = _off.Count - 1; i >= 0; i--)
                if (_off[i] is DrawnTurn) _off.RemoveAt(i);
        }

        private void Restore()
        {
            if (!_found) return; // Nothing ever done: nothing to hand back.

            if (!Posing) { Posing = true; Pose(true); }
            if (_body != null && !_body.IsAlive) Unturned();

            GiveBack();
            Presenting = true;
            Show(true);
        }

        /// <summary>
        /// Clears the statics at startup, so they do not carry over between play sessions when the
        /// domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Live.Clear();
            Found.Clear();
            Players.Clear();
        }
    }
}
