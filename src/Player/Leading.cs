using UnityEngine;

namespace Player
{
    /// Leads one horse for the player. Taking the reins puts the horse's mouth in one of
    /// the character's hands, and the horse is led from wherever that hand is.
    /// <c>stretches</c> is how far the reins run, as a share of their length, before they
    /// are pulled out of the hand.
    public class Leading : MonoBehaviour
    {
        [Tooltip("How far the reins stretch, as a share of their length, before they are pulled out of the hand.")]
        public float stretches = 3.2f;

        private Character _self;
        private ProceduralHands _hands;
        private Animals.Horse _led;

        public bool Active => _led != null;
        public Animals.Horse Led => _led;

        void Awake() { _self = GetComponent<Character>(); }
        void Start() { _hands = GetComponentInChildren<ProceduralHands>(true); }
        void OnDisable() { Release(); }

        /// Take the reins of one horse, if it can be led and a hand is free to hold its mouth.
        /// <paramref name="inHand"/> is passed on to the horse when it is first led.
        public bool Take(Animals.Horse horse, bool inHand = false)
        {
            // Must come first: CanTake refuses while Active, and a failed take still drops the
            // horse already led.
            Release();
            if (!CanTake(horse)) return false;
            var hand = _hands.Hold(horse.Mouth);
            if (hand == null) return false;
            _led = horse;
            horse.Lead(transform, hand, inHand);
            return true;
        }

        public void Release()
        {
            // Cleared before the horse hears of it, so a second call does nothing.
            var led = _led; _led = null;
            // Only a horse still led from here is let go, so one taken by another leader is left
            // alone.
            if (led != null && led.LedBy == transform) led.Release(transform.position);
        }

        void Update()
        {
            // A horse destroyed while led still leaves a reference behind; releasing clears it.
            if (_led == null)
            {
                if (!ReferenceEquals(_led, null)) Release();
                return;
            }
            if (!Keeps()) { Release(); return; }
            // Asked again every frame so the horse follows whichever hand holds its mouth now.
            var hand = _hands.Hold(_led.Mouth);
            if (hand == null) { Release(); return; }
            _led.Lead(transform, hand);
        }

        public bool CanTake(Animals.Horse horse) =>
            !Active && Able() && Leadable(horse) && _hands != null && _hands.CanHold;

        /// <summary>
        /// ReinPull is a share of rein length; with the default 3.2 the reins may run 3.2 lengths.
        /// </summary>
        bool Keeps() => Able() && Leadable(_led) && _led.LedBy == transform
            && _hands != null && _led.ReinPull(transform.position) <= stretches;

        bool Able()
        {
            if (!_self.IsAlive || _self.IsDown || _self.IsStaggered || _self.IsRolling
                || _self.IsScripted || _self.Panic.HasValue) return false;
            if (_self.standingHeight > 0.05f || Environment.Levels.On(_self) != null
                || Environment.Levels.StepsOf(_self) != null) return false;
            if (_self.Riding != null && _self.Riding.Busy) return false;
            if (_self.Dragging != null && _self.Dragging.Active) return false;
            // Offline anyone able may lead; online only where MountNet says it leads.
            return !Net.Authority.Online || Net.Npcs.MountNet.LeadsHere(_self);
        }

        static bool Leadable(Animals.Horse horse) => horse != null && horse.isActiveAndEnabled
            && horse.Reined && !horse.IsDown && horse.Rider == null;
    }
}
