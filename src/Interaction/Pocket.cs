using System.Collections.Generic;
using Games;
using Net;
using Net.Npcs;
using Player;
using Newtonsoft.Json.Linq;
using Saving;
using UI.Pixel;
using UnityEngine;
using UnityEngine.Events;

namespace Interaction
{
    /// <summary>
    /// A purse worn by a person. It can be picked while the thief is crouched and the wearer is not looking,
    /// through the pickpocket game: draw, read, put back. Getting caught reports the crime.
    /// </summary>
    [DisallowMultipleComponent]
    public class Pocket : MonoBehaviour, Saving.ISaved, IInteractable, IRequestsItself
    {
        [Min(0)]
        [Tooltip("Coin in it besides, in denars - four to the groschen, a hundred to the florin. It lies in " +
            "the purse as the fewest coins.")]
        public int denars;

        [Min(0)]
        [Tooltip("How long its owner stays as they are for the thief, in seconds. 0: as long as is usual for " +
            "what they are doing - standing 20, walking 12, asleep 35 to 60 by how deeply they sleep.")]
        public float time;

        public UnityEvent onPicked;
        public UnityEvent onCaught;

        [System.Serializable]
        public struct Loot
        {
            [Tooltip("What taking it gives.")]
            public ItemData item;

            [Min(1)]
            public uint amount;

            [Tooltip("How it is drawn in the purse.")]
            public Trinket look;
        }

        [Tooltip("What kind of purse it is - how narrow its neck is, what it holds and how it looks.")]
        public PurseKind kind = PurseKind.Girdle;

        [Tooltip("What is in it is rolled from the kind - coin and the odd trinket, the same for the same " +
            "purse each time. Off, only what is set below. Rolled trinkets are fenced on the spot for what " +
            "they are worth.")]
        public bool fromKind = true;

        [Tooltip("Things of the game's own in it.")]
        public Loot[] loot = System.Array.Empty<Loot>();

        [Tooltip("Dice carried in it, by name from the world's dice - \"Fulham\", \"Tavern bone\".")]
        public string[] dice = System.Array.Empty<string>();

        [Range(0f, 1f)]
        [Tooltip("How deeply its owner sleeps, 0 light - a brush or two wakes them - to 1 dead to the world.")]
        public float sleep = 0.5f;

        [Tooltip("How far a thief caught at it is heard shouted about, in units.")]
        public float noise = 8f;

        List<PurseThing> _things, _rolled;
        NpcBrain _owner;
        NpcSenses _senses;
        bool _busy, _looked;
        PlayerMovement _thief;
        int? _seed;

        SavePhase ISaved.Phase => SavePhase.Early;

        JToken ISaved.Save()
        {
            // A purse whose count matches a fresh roll has had nothing taken, so it saves nothing
            // and rolls anew on load.
            if (_things == null || _things.Count == Fill().Count) return null;
            var data = new JArray();
            foreach (var thing in _things) data.Add(KeyOf(thing));
            // The seed goes with the keys, so a bandit's random roll comes back as it was.
            return new JObject { ["seed"] = Seed, ["things"] = data };
        }

        void ISaved.Load(JToken data)
        {
            // A save from before the seed was kept is the bare list of keys.
            if (data is JObject saved)
            {
                _seed = (int?)saved["seed"];
                data = saved["things"];
            }
            if (data is not JArray arr) return;
            var keys = new List<string>();
            foreach (var token in arr) keys.Add((string)token);
            _things = new List<PurseThing>();
            // Load rolls the purse again and keeps each rolled thing whose key was saved. Remove
            // drops one matching key per thing, so two identical heaps need two saved keys, and
            // saved keys no roll produces are ignored.
            foreach (var thing in Fill()) if (keys.Remove(KeyOf(thing))) _things.Add(thing);
        }

        /// <summary>What identifies a thing in the purse - its look, its name, its worth, its seed and its
        /// count, all as rolled.</summary>
        static string KeyOf(PurseThing thing)
            => $"{thing.Look}|{thing.Name}|{thing.Worth}|{thing.Seed}|{thing.Amount}";

        // The mover is found from the world each time it is needed.
        static PlayerMovement Here() => PlayerMovement.Find();

        public bool Interactable
        {
            get
            {
                // No purse answers while its own game is out or any pixel game is open.
                if (!isActiveAndEnabled || _busy || UI.Pixel.PixelGameHost.IsOpen) return false;
                // A client only checks that the mover crouches by a living wearer - the server decides the rest.
                if (Authority.IsClient) return ClientMay();
                // The server also requires something left to take.
                return Things.Count > 0 && Unwatched(Here(), out _);
            }
            // Writes are ignored; the value is always computed.
            set { }
        }
        public string InteractionText => "Pick Pocket";

        /// <summary>What it holds, as rolled - the reader names each by what it is.</summary>
        public IReadOnlyList<PurseThing> Contents => Things;

        /// <summary>The NPC that owns this purse, if any - looked up when the purse is pressed.</summary>
        public NpcBrain Owner { get { Find(); return _owner; } }

        /// <summary>True: an answer - or a game - is out, do not press E again until it ends.</summary>
        public bool Busy { get => _busy; set => _busy = value; }

        /// <summary>The client's "may I": a purse shows only to a player crouching by a living wearer.</summary>
        bool ClientMay()
        {
            var mover = Here();
            var self = GetComponentInParent<Player.Character>();
            return mover != null && mover.IsCrouching && self != null && self.IsAlive;
        }

        /// <summary>
        /// True if the owning NPC cannot see the thief. Without an owner, a purse on a dead character is
        /// not unseen.
        /// </summary>
        /// <param name="thief">The pickpocket.</param>
        public bool UnseenBy(Character thief, out Wearer mark)
        {
            mark = Wearer.Standing;
            Find();
            if (thief == null || !thief.IsCrouching) return false;
            if (_owner == null)
            {
                var character = GetComponentInParent<Player.Character>();
                // With no owner, only a dead character makes the purse seen. A purse with neither
                // owner nor character counts as unseen.
                if (character is not null && !character.IsAlive) return false;
            }

            if (_owner != null)
            {
                if (!_owner.IsAlive || _owner.Target != null) return false;
                // A sleeping owner's sight is not checked.
                if (!_owner.Asleep && _senses != null && _senses.Sees(thief)) return false;
                // 0.01 on the squared length means a move input longer than 0.1 counts as walking.
                mark = _owner.Asleep ? Wearer.Asleep : _owner.MoveInput.sqrMagnitude > 0.01f ? Wearer.Walking : Wearer.Standing;
            }

            return true;
        }

        /// <summary>Coins in it.</summary>
        public int Pieces
        {
            get
            {
                int n = 0;
                foreach (var thing in Things)
                    if (thing.Look == Trinket.Coin) n += thing.Pieces;
                return n;
            }
        }

        /// <summary>
        /// What is in it, rolled once per purse and kept until things are taken from it.
        /// </summary>
        List<PurseThing> Things => _things ?? (_things = Fill());

        /// <summary>What the purse holds rolls from its kind and this seed, the same for the same purse.</summary>
        int Seed
        {
            // Multiplication binds before ^, so this is (kind * 83492791) ^ OwnSeed(). The result
            // is cached and saved with the purse, so a bandit's random seed stays the same for this
            // purse and save and load see the same roll.
            get => _seed ?? (_seed = (int)kind * 83492791 ^ OwnSeed()).Value;
        }

        /// <summary>The purse's own seed: by its owner's purse key, random for a bandit, else by the object's
        /// name.</summary>
        int OwnSeed()
        {
            var owner = GetComponentInParent<Character>();
            var key = Modes.Rp.CoinBook.PurseKeyOf(owner);
            if (key != null) return Belongings.Seed(key);
            // Random.Range excludes its upper bound, so this never returns int.MaxValue.
            if (owner != null && owner.faction == Core.Enums.Faction.Bandit) return Random.Range(int.MinValue, int.MaxValue);
            return Belongings.Seed(gameObject.name);
        }

        List<PurseThing> Fill()
        {
            var rolled = fromKind ? PickpocketGame.Fill(kind, Seed) : new List<PurseThing>();
            (int florins, int groschen, int denars) = Money.Split(this.denars);
            // Each coin tier gets its own seed offset (+2, +1, +0), so the three heaps never share
            // one.
            if (florins > 0) rolled.Add(PickpocketGame.Heap(2, florins, Seed + 2));
            if (groschen > 0) rolled.Add(PickpocketGame.Heap(1, groschen, Seed + 1));
            if (denars > 0) rolled.Add(PickpocketGame.Heap(0, denars,  Seed    ));
            foreach (var item in loot)
            {
                if (item.item == null) continue;
                rolled.Add(new PurseThing
                {
                    Look = item.look,
                    Item = item.item,
                    Amount = (uint)Mathf.Max(1, (int)item.amount),
                    Name = item.item.ItemName,
                    Seed = item.item.name.Length * 7919 + (int)item.look,
                });
            }
            foreach (var name in dice)
            {
                var die = string.IsNullOrEmpty(name) ? null : Die.Named(name);
                if (die != null) rolled.Add(new PurseThing { Look = Trinket.Die, Die = die, Name = die.Name, Seed = name.Length });
            }
            // The full roll is kept before taken things are filtered out, because Took stores
            // indices into this list. Changing the order of the steps above moves every stored
            // index.
            _rolled = new List<PurseThing>(rolled);
            // Only the deciding side consults the purse book; any other side sees the whole roll.
            if (!Authority.Decides) return rolled;
            // What has been taken from this purse before is left out.
            var key = Modes.Rp.CoinBook.PurseKeyOf(GetComponentInParent<Player.Character>());
            return RP.Economy.PurseBook.Shared.Left(key, rolled);
        }

        /// <summary>
        /// Finds the owning NPC and its senses once - a purse is asked about every frame.
        /// </summary>
        void Find()
        {
            // The lookup runs once even if it finds nothing. An owner or senses added later are
            // not seen.
            if (_looked) return;
            _looked = true;
            _owner = GetComponentInParent<NpcBrain>();
            // With no owner, the purse's own children are searched for senses.
            _senses = _owner != null ? _owner.GetComponentInChildren<NpcSenses>() : GetComponentInChildren<NpcSenses>();
        }
        bool Unwatched(PlayerMovement mover, out Character player)
        {
            player = mover != null ? mover.GetComponent<Character>() : null;
            if (player == null || !player.IsCrouching) return false;
            Find();
            if (_owner == null) return true;
            if (!_owner.IsAlive || _owner.Target != null) return false;
            // Unlike UnseenBy, a missing owner is enough here, without looking at a dead
            // character.
            return _owner.Asleep || _senses == null || !_senses.Sees(player);
        }

        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }

        public void OnInteracted() => Interact(PlayerMovement.Find(), -1);

        /// <summary>The world's question, answered here: the thief named, and whether they may.</summary>
        public void Interact(Character actor, int option)
        {
            var mover = actor as PlayerMovement;
            if (Authority.IsClient)
            {
                if (Interactable && mover != null) PocketNet.Ask(this, mover);
                return;
            }

            // The server checks again for itself, whatever the client saw.
            if (!isActiveAndEnabled || _busy || PixelGameHost.IsOpen || Things.Count == 0 || !Unwatched(mover, out var player)) return;
            _thief = mover;
            // Unwatched has already run Find, so _owner is current. This reads the wearer the same
            // way UnseenBy does.
            var mark = _owner == null ? Wearer.Standing : _owner.Asleep ? Wearer.Asleep : _owner.MoveInput.sqrMagnitude > 0.01f ? Wearer.Walking : Wearer.Standing;
            var stats = player.GetComponent<CharacterStats>();
            // A skill of 45 plays at 0.45; without stats the thief plays at 0.1.
            float level = stats != null ? stats.Pickpocketing / 100f : 0.1f;
            // frameCount varies each attempt while the contents stay seeded.
            var game = new PickpocketGame(kind, mark, Things, level, Seed ^ Time.frameCount, sleep, time);
            game.Finished += Done;
            PixelGameHost.Show(game);
            // No game opened: nothing to mark the wearer busy for.
            if (!PixelGameHost.IsOpen) return;
            _busy = true;
            // A sleeping wearer is not occupied.
            if (_owner != null && mark != Wearer.Asleep) _owner.Occupy();
        }

        void Done(PickpocketGame game)
        {
            // The thief is cleared before resolving, so a new game can start cleanly.
            var mover = _thief;
            _thief = null;
            Resolve(mover, game.Mark, game.Caught, game.TimedOut, game.Taken);
        }

        /// <param name="mover">Who takes from the purse.</param>
        /// <param name="mark">How the wearer stands, as the game read them.</param>
        /// <param name="caught">True: the thief was caught - nothing is taken.</param>
        /// <param name="timedOut">True: the time is up - an asleep wearer leaves their spot.</param>
        /// <param name="taken">What the game let go of; only what is still in the purse is given.</param>
        public void Resolve(PlayerMovement mover, Wearer mark, bool caught, bool timedOut, IList<PurseThing> taken)
        {
            _busy = false;
            var character = mover != null ? mover.GetComponent<Character>() : null;
            Find();
            // This mirrors the Occupy call, which also skips a sleeping wearer.
            if (_owner != null && mark != Wearer.Asleep) _owner.Deoccupy();
            if (!caught)
            {
                foreach (var thing in taken)
                {
                    // Only what is still in the purse is given, so the same thing is never handed
                    // over twice.
                    if (!Things.Contains(thing)) continue;
                    Took(thing);
                    Things.Remove(thing);
                    Give(thing, mover, _owner, transform.position);
                }
            }

            if (caught)
            {
                if (_owner != null)
                {
                    // A sleeping wearer wakes up, and the crime is reported by the wearer.
                    if (_owner.Asleep) _owner.LeaveSpot(true);
                    Law.Justice.Report(Law.Offence.Pickpocket, character, _owner, _owner.transform.position);
                }
                else
                {
                    // Without an owner the theft is heard by whoever is near.
                    Player.Noise.Make(transform.position, noise, NoiseKind.Shout, character);
                    Law.Justice.Report(Law.Offence.Pickpocket, character, null, transform.position);
                }

                onCaught?.Invoke();
            }
            else
            {
                // The time is up without the thief caught: an asleep wearer leaves their spot.
                if (timedOut && _owner != null && mark == Wearer.Asleep) _owner.LeaveSpot(false);
                if (taken.Count > 0)
                {
                    onPicked?.Invoke();
                    Core.Achievements.Unlock("LIGHT_FINGERS");
                }
            }
        }

        /// <summary>
        /// An item goes into the mover's inventory as stolen goods, a die to their dice, anything else as
        /// money, which is also counted.
        /// </summary>
        static void Give(PurseThing thing, PlayerMovement mover, Character owner, Vector2 at)
        {
            var carried = mover != null ? mover.GetComponent<CharacterInventory>() : null;
            if (thing.Item is ItemData item)
            {
                if (carried != null)
                    carried.AddItem(item, StolenGoods.Pocketed(owner, at), thing.Amount);
                return;
            }
            if (thing.Die != null)
            {
                Games.DiceItems.Give(thing.Die, carried);
                return;
            }
            if (thing.Look == Trinket.Coin && thing.Pieces > 0)
                Games.Money.Give(2 - Mathf.Clamp(thing.Tier, 0, 2), thing.Pieces, carried);
            else Games.Money.Give(thing.Worth, carried);
            // Only coin and fenced trinkets reach here, because items and dice returned above.
            Modes.Rp.CoinBook.Made("pocket", thing.Worth, mover);
        }

        /// <summary>A thing taken leaves the purse for good - the persistent fill forgets it.</summary>
        void Took(PurseThing thing)
        {
            if (!Authority.Decides || _rolled == null) return;
            RP.Economy.PurseBook.Shared.Took(Modes.Rp.CoinBook.PurseKeyOf(GetComponentInParent<Player.Character>()), _rolled.IndexOf(thing));
        }

        /// <summary>How many things were in it when it was last filled, before anything was taken.</summary>
        public int Rolled
        {
            // Reading Things forces a roll, so _rolled exists before it is counted.
            get { _ = Things; return _rolled?.Count ?? 0; }
        }
    }

    /// <summary>
    /// What a body's sack cannot take is left beside it.
    /// </summary>
    public static class DeathLoot
    {
        /// <summary>What of carried is left behind: the part that did not go into the body's things.</summary>
        public static int Overflow(int carried, int put) => System.Math.Max(0, carried - System.Math.Max(0, put));
    }
}
