using System;
using Audio;
using Player;
using UI.Pixel;
using UnityEngine;
using UnityEngine.Events;

namespace Interaction
{
    /// <summary>
    /// A lock: shut until it is picked open or turned with its key.
    /// </summary>
    [DisallowMultipleComponent]
    public class Lock : MonoBehaviour, IInteractable, IRequestsItself, Net.Fixtures.INetFixture
    {
        /// <summary>Fires when the lock is opened.</summary>
        public event Action<Lock> Unlocked;

        /// <summary>Fires when something shuts it again.</summary>
        public event Action<Lock> Relocked;

        Net.Wire.WorldKey _netKey;

        public Net.Wire.WorldKey NetKey
        {
            get
            {
                if (!_netKey.IsNone)
                {
                    return _netKey;
                }
                // Worked out from the scene placement once, then cached. Setting NetKey overrides
                // it.
                return _netKey = Net.Replication.WorldKeys.Scene(gameObject);
            }
            set => _netKey = value;
        }

        Net.Wire.WorldKey Net.Fixtures.INetFixture.Key => NetKey;
        Net.Fixtures.FixtureKind Net.Fixtures.INetFixture.Kind => Net.Fixtures.FixtureKind.Lock;

        /// <summary>Locked|Keyed on the wire; a remote lock applies without replaying the sound.</summary>
        ushort Net.Fixtures.INetFixture.Capture() => (ushort)((locked ? Net.Fixtures.FixtureFlags.Locked : 0)
                                                              | (keyed ? Net.Fixtures.FixtureFlags.Held : 0));

        void Net.Fixtures.INetFixture.Apply(ushort flags, byte extra)
        {
            var value = (Net.Fixtures.FixtureFlags)flags;
            bool shut = (value & Net.Fixtures.FixtureFlags.Locked) != 0;
            // Only a change of state fires events. Unlock and Relock play no sound, unlike the
            // WithKey calls.
            if (shut && !locked)
            {
                Relock();
            }
            else if (!shut && locked)
            {
                Unlock(byKey: (value & Net.Fixtures.FixtureFlags.Held) != 0);
            }
            else
            {
                // State already agrees: only keyed is brought in line, and a shut lock is never
                // keyed.
                keyed = !shut && (value & Net.Fixtures.FixtureFlags.Held) != 0;
            }
        }

        /// <summary>Says what just happened here to the other machines (the owner's call; no-op offline).</summary>
        void Told()
        {
            if (Net.Authority.Online && Net.Authority.Decides)
            {
                Net.Fixtures.Fixtures.Changed(this);
            }
        }

        void OnEnable()
        {
            // The first enable comes before Start, which rolls the lock and registers its key
            // label before registering it. Later enables register here.
            if (_started)
            {
                Net.Fixtures.Fixtures.Register(this);
            }
        }

        void OnDisable()
        {
            Net.Fixtures.Fixtures.Unregister(this);
        }

        /// <summary>Fires when the lock is opened.</summary>
        public UnityEvent onUnlocked;

        /// <summary>Whether a key opened it, rather than picks.</summary>
        public bool keyed;

        [Tooltip("Shut. Picking it, or Unlock(), opens it.")]
        public bool locked = true;

        [Tooltip("How well it is made - sets its pins and how fine its gates are, and how it looks.")]
        public LockKind kind = LockKind.Simple;

        [Tooltip("Pins and strength are rolled from the kind, a little different for each lock. Off, they are as set below.")]
        public bool fromKind = true;

        [Tooltip("How many pins there are to set.")]
        [Range(1, 8)] public int pins = 3;

        [Tooltip("How fine the gates are: 0 wide and easy to hit, 1 a hair's breadth.")]
        [Range(0f, 1f)] public float strength = 0.3f;

        [Tooltip("How far a slipped pick is heard, in units.")]
        public float noise = 4f;

        [Tooltip("The key id its key is cut for: locks with the same id are keyed alike - a house's doors and its chest. Whoever carries that key unlocks it (and locks it again) without picking. Empty: no key opens it.")]
        public string keyId = "";

        [Tooltip("What it locks, for the key's name: \"the miller's chest\" makes \"Key to the miller's chest\". Empty: as the plan or kit names it.")]
        public string keyLabel = "";

        /// <summary>Whose this lock is to a given character, set where it is placed. Null: nobody's.</summary>
        public Func<Character, Storage.Ownership> WhoseTo;

        /// <summary>Whether <paramref name="who"/> owns this lock.</summary>
        public bool IsOwnedBy(Character who)
        {
            return who != null && WhoseTo != null && WhoseTo(who) == Storage.Ownership.Mine;
        }

        /// <summary>Whether this lock is another's to <paramref name="who"/>; <c>null</c> when there is nobody to ask or nothing to ask.</summary>
        public bool? TheirsTo(Character who)
        {
            return who != null && WhoseTo != null ? (bool?)(WhoseTo(who) == Storage.Ownership.Theirs) : null;
        }

        bool _rolled;

        /// <summary>Whether the lock can be used now: not while the picking screen is open, and once open only by
        /// someone who can turn it. Setting it does nothing.</summary>
        public bool Interactable
        {
            // A shut lock can always be tried; an open one only by someone who can turn it shut
            // again.
            get => isActiveAndEnabled && !Lockpicking.IsOpen && (locked || Turns(Viewer()));
            set { }
        }

        public bool CanInteract(Character actor) => isActiveAndEnabled && actor != null && (locked || Turns(actor));

        /// <summary>The body this machine lives by - whose keys count here.</summary>
        static Character Viewer() => Net.Roster.Local?.Body;

        uint _cut;
        string _cutOf;

        /// <summary>The key id's cut, shared with the key items - the tag a key item carries. 0: no key.</summary>
        public uint Cut
        {
            get
            {
                // A reference check, so the cut is worked out again only when keyId is given a
                // different string.
                if (!ReferenceEquals(_cutOf, keyId))
                {
                    _cutOf = keyId;
                    _cut = Storage.KeyRules.Cut(keyId);
                }
                return _cut;
            }
        }

        /// <summary>Whether a key opens it – by cut, never by name. Not ownership: lending the key lends the right.</summary>
        public bool HasKey(Character who)
        {
            return Cut != 0 && KeyItems.Carries(CharacterInventory.Of(who), Cut);
        }

        /// <summary>Whether <paramref name="who"/> may turn this lock without picking: one who carries a key of its cut, or one <see cref="byHand"/> names.</summary>
        public bool Turns(Character who)
        {
            // && binds tighter than ||, so byHand is asked only when it is set.
            return who != null && (HasKey(who) || byHand != null && byHand(who));
        }

        /// <summary>A further test for who may turn it without a key in the bag. Null: none.</summary>
        [System.NonSerialized] public System.Func<Player.Character, bool> byHand;

        public string InteractionText
        {
            get
            {
                if (!locked)
                {
                    return "Lock";
                }
                if (!Turns(Viewer()))
                {
                    return "Pick Lock";
                }
                return "Unlock";
            }
        }

        /// <summary>Whether <paramref name="thing"/> stands on a lock no key has opened.</summary>
        public static bool Holds(Component thing)
        {
            // Looks on the thing and its parents; an open or disabled lock holds nothing.
            return thing != null && thing.GetComponentInParent<Lock>() is { locked: true } shut && shut.isActiveAndEnabled;
        }

        /// <summary>The pins a kind is made of, inclusive.</summary>
        public static Vector2Int PinsOf(LockKind kind)
        {
            switch (kind)
            {
                case LockKind.Crude: return new Vector2Int(1, 2);
                case LockKind.Simple: return new Vector2Int(2, 3);
                case LockKind.Sturdy: return new Vector2Int(3, 5);
                case LockKind.Fine: return new Vector2Int(4, 6);
                // Every kind above Fine falls here.
                default: return new Vector2Int(6, 8);
            }
        }

        /// <summary>The gate width a kind is made with, inclusive.</summary>
        public static Vector2 StrengthOf(LockKind kind)
        {
            switch (kind)
            {
                case LockKind.Crude: return new Vector2(0f, 0.2f);
                case LockKind.Simple: return new Vector2(0.15f, 0.4f);
                case LockKind.Sturdy: return new Vector2(0.35f, 0.6f);
                case LockKind.Fine: return new Vector2(0.55f, 0.8f);
                default: return new Vector2(0.75f, 1f);
            }
        }

        /// <summary>Whether the lock is of the finer kinds.</summary>
        public bool Reverses => kind >= LockKind.Fine;

        /// <summary>Makes the lock as <paramref name="made"/> and rolls its pins and strength from <paramref name="seed"/>.</summary>
        public void Roll(LockKind made, int seed)
        {
            kind = made;
            fromKind = true;
            Roll(seed);
        }

        /// <summary>Sets pins and strength from the kind - a seed, so the same lock is always made the same.</summary>
        void Roll(int seed)
        {
            var rnd = new System.Random(seed);
            Vector2Int pinsRange = PinsOf(kind);
            Vector2 strengthRange = StrengthOf(kind);
            // Next's upper bound is exclusive, hence +1. Simple: Next(2, 4) gives 2 or 3.
            pins = rnd.Next(pinsRange.x, pinsRange.y + 1);
            // Simple with a draw of 0.5: 0.15 + 0.5 × 0.25 = 0.275.
            strength = Mathf.Lerp(strengthRange.x, strengthRange.y, (float)rnd.NextDouble());
            // Keeps Start from rolling again over a Roll(made, seed) done before it.
            _rolled = true;
        }

        /// <summary>The roll seed: the lock's place in the world, so placing it again changes nothing.</summary>
        public int Seed
        {
            get
            {
                Vector3 at = transform.position;
                // Position in 1/32-unit steps, z ignored; the products may wrap. * binds before ^.
                // x = 0.5 gives 16 × 73856093 = 1181697488.
                return Mathf.RoundToInt(at.x * 32f) * 73856093 ^ Mathf.RoundToInt(at.y * 32f) * 19349663
                    ^ (int)kind * 83492791;
            }
        }

        void Start()
        {
            if (fromKind && !_rolled)
            {
                Roll(Seed);
            }
            if (!string.IsNullOrEmpty(keyId))
            {
                // Records the label so its key items are named after this lock.
                Storage.KeyNames.Shared.Register(keyId, keyLabel);
            }
            _started = true;
            Net.Fixtures.Fixtures.Register(this);
        }

        bool _started;

        public void OnInteractionBegin()
        {
        }

        public void OnInteractionEnd()
        {
        }

        /// <summary>Interacts for this machine's own body.</summary>
        public void OnInteracted()
        {
            Interact(Viewer(), -1);
        }

        /// <summary>A holder of a key turns the lock (through the host when this is a client); anyone else opens the picking screen on a shut lock.</summary>
        public void Interact(Player.Character actor, int option)
        {
            if (actor == null || !isActiveAndEnabled)
            {
                return;
            }
            if (Turns(actor))
            {
                // A client does not change the lock itself; the host turns it.
                if (Net.Authority.IsClient)
                {
                    Net.Fixtures.LockNet.Turn(this);
                }
                else if (locked)
                {
                    UnlockWithKey();
                }
                else
                {
                    LockWithKey();
                }
            }
            else if (locked && !Lockpicking.IsOpen)
            {
                Lockpicking.Begin(this);
            }
        }

        /// <summary>Opens the lock with a key, with its sound.</summary>
        public void UnlockWithKey()
        {
            if (!locked)
            {
                return;
            }
            GameSounds.At("World/Lock/Open", transform.position, 0.7f, 6f, AudioBus.World);
            Net.Fixtures.LockNet.Heard(this, true);
            Unlock(byKey: true);
        }

        /// <summary>Shuts the lock with a key, with its sound.</summary>
        public void LockWithKey()
        {
            if (locked)
            {
                return;
            }
            GameSounds.At("World/Lock/Snap", transform.position, 0.7f, 6f, AudioBus.World);
            Net.Fixtures.LockNet.Heard(this, false);
            Relock();
        }

        /// <summary>Opens the lock and fires <see cref="onUnlocked"/>; does nothing if it already is.</summary>
        public void Unlock()
        {
            Unlock(byKey: false);
        }

        /// <summary>Opens it, remembering whether a key did it.</summary>
        public void Unlock(bool byKey)
        {
            if (!locked)
            {
                return;
            }
            locked = false;
            // State is set before the events, so handlers already see it open; the other machines
            // are told last.
            keyed = byKey;
            Unlocked?.Invoke(this);
            onUnlocked?.Invoke();
            Told();
        }

        /// <summary>Shuts it again. Does nothing if it is already shut.</summary>
        public void Relock()
        {
            // Always clears keyed, but fires the event and tells the network only when it was
            // open.
            bool was = locked;
            locked = true;
            keyed = false;
            if (!was)
            {
                Relocked?.Invoke(this);
                Told();
            }
        }
    }
}
