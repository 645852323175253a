using System.Collections.Generic;
using Core;
using Interaction;
using Modes.Rp;
using Net.Npcs;
using Net.Wire;
using Player;
using UnityEngine;
using World;

namespace Life
{
    /// <summary>Beggars: who is begging and where, the giving of coin to them, and their asking of
    /// passers-by. The authority keeps the seats and tells clients; clients place the begging spots they
    /// were told of and dress the beggar bodies they can see.</summary>
    public static class Alms
    {
        /// <summary>
        /// Farthest distance between giver and beggar at which giving is offered.
        /// </summary>
        public const float Reach = 1.8f;
        /// <summary>
        /// Upper limit on a single gift. Give clamps every amount into 1..Most.
        /// </summary>
        public const int Most = 20;

        /// <summary>Whether <see cref="Told"/> changed since the client last dressed the beggars.</summary>
        private static bool _dirty;

        /// <summary>Statics outlive a Play-mode exit, so they are emptied before each session.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _kept.Clear();
            Told.Clear();
            ClientPlaces.Clear();
            Asked.Clear();
            _dirty = false;
        }

        public static bool Begs(NpcBrain who) => who != null && _kept.ContainsKey(who);

        public static int Count => _kept.Count;

        /// <summary>Seat a beggar at a begging place. Authority only.</summary>
        public static void Take(NpcBrain beggar, in Seat seat)
        {
            if (beggar == null) return;
            // Seating an already seated beggar replaces its seat. The whole table is resent on
            // every change.
            _kept[beggar] = seat;
            Offer(beggar);
            TellClients();
        }

        public static void Unseat(NpcBrain beggar)
        {
            if (beggar != null && _kept.Remove(beggar)) TellClients();
        }

        private static void TellClients()
        {
            _toTell.Clear();
            // Destroyed beggars compare equal to null in Unity, so they are left out of what
            // clients are told.
            foreach (var (brain, seat) in _kept) if (brain != null) _toTell.Add((brain, seat));
            LifeNet.TellBeggars(_toTell);
        }

        /// <summary>Give a beggar something to offer: an <see cref="AlmsTalk"/> child on its object.</summary>
        private static void Offer(NpcBrain beggar)
        {
            // No giving option is built when headless, and never a second one on the same beggar.
            if (Headless.Active || beggar == null || beggar.GetComponentInChildren<AlmsTalk>(true) != null) return;
            // DontSave keeps the child out of saved scenes.
            var talk = new GameObject("Alms") { layer = beggar.gameObject.layer, hideFlags = HideFlags.DontSave };
            // Parented without keeping world position, so it sits at the beggar.
            talk.transform.SetParent(beggar.transform, false);
            talk.AddComponent<AlmsTalk>();
        }

        /// <summary>A giving: the giver's coin moves to the beggar's purse. Authority only.</summary>
        public static bool Give(NpcBrain beggar, Player.Character giver, int denars)
        {
            if (beggar == null || giver == null || !beggar.IsAlive || !giver.IsAlive
                || !Begs(beggar)) return false;
            // For example, 0 becomes 1 and 50 becomes 20.
            denars = Mathf.Clamp(denars, 1, Most);
            var have = CharacterInventory.Of(giver);
            var purse = CharacterInventory.Of(beggar);
            // Nothing is recorded or thanked unless the payment went through.
            if (have == null || !Games.Money.CanAfford(denars, have) || !Games.Money.Pay(denars, have, purse))
                return false;
            CoinBook.Gone("alms", denars, giver);
            // After a gift, the beggar will not ask this giver again for 600 seconds of game time.
            Asked[(beggar, giver)] = Time.time + 600f;
            Acquaintance.Gave(beggar, giver, denars);   // the beggar remembers who gave him money
            // A gift of 4 or more gets the warmer thanks, which the second option always meets.
            Player.BarkCaller.Remark(beggar, denars >= 4 ? "alms_thanks_much" : "alms_thanks", true);
            return true;
        }

        /// <summary>A beggar asking the nearest player for coin, by name if that player has given before.
        /// Authority only; not while engaged, not at night, and not the same player again too soon.</summary>
        public static void Beg(NpcBrain beggar)
        {
            if (beggar == null || !beggar.IsAlive || beggar.Engaged) return;
            var world = WorldClock.Instance;
            // Not at night: nobody is out to be asked.
            if (world == null || world.Night01 > 0.5f) return;
            var near = PlayerBodies.Nearest(beggar.transform.position, out var gap);
            // The asking range of 3.2 is wider than Reach, so the asked player may still need to
            // step closer to give.
            if (near == null || !near.IsAlive || gap > 3.2f) return;
            var now = Time.time;
            if (Asked.TryGetValue((beggar, (Player.Character)near), out var until) && now < until) return;
            // Bounds the table. Clearing it drops every pending wait, including those set by
            // gifts.
            if (Asked.Count > 256) Asked.Clear();
            // The same beggar waits 45 to 90 seconds before asking the same player again.
            Asked[(beggar, (Player.Character)near)] = now + Random.Range(45f, 90f);
            // Goes by what the beggar itself remembers of that player's giving, not by village
            // word.
            var says = Acquaintance.Book.Of(Acquaintance.PersonOf(beggar), Law.Reputation.AccountOf(near), Acquaintance.Now).Gave > 0.2f
                ? Acquaintance.NameFor(beggar, near) : null;
            // Falls back to the plain request when there is no name or the named line could not be
            // spoken.
            if (says == null || !BarkCaller.RemarkNamed(beggar, "beg_known", says, near, false))
                BarkCaller.Remark(beggar, "beg_alms", false);
        }

        /// <summary>Drop beggars whose objects have been destroyed, and tell clients if any went.</summary>
        public static void Prune()
        {
            Gone.Clear();
            // Keys are gathered first because the dictionary cannot change while it is enumerated.
            foreach (var k in _kept.Keys) if (k == null) Gone.Add(k);
            foreach (var b in Gone) _kept.Remove(b);
            if (Gone.Count > 0) TellClients();
            Gone.Clear();
        }

        /// <summary>Install the table of beggars a client was sent.</summary>
        public static void ClientSet(Dictionary<uint, Seat> beggars)
        {
            Told.Clear();
            foreach (var (id, seat) in beggars) Told[id] = seat;
            // Marks the table as changed, so ClientTick runs at least once even when the new table
            // is empty.
            _dirty = true;
        }

        public static bool ToldOf(uint id) => Told.ContainsKey(id);

        /// <summary>Place the begging spots a client was told of and dress the beggar bodies it can find.
        /// Runs only while there are beggars or the table has changed.</summary>
        public static void ClientTick()
        {
            // Keeps running while any beggar is known, so bodies that appear later are still
            // dressed. Offer does nothing for a body already dressed.
            if (!Net.Authority.IsClient || Told.Count == 0 && !_dirty) return;
            _dirty = false;
            foreach (var (id, seat) in Told)
            {
                // Each seat id is placed only once. A seat without an id gets no place.
                if (!string.IsNullOrEmpty(seat.Id) && !ClientPlaces.ContainsKey(seat.Id))
                    ClientPlaces[seat.Id] = Place(seat, null);
                var body = Net.Replication.NetEntities.Find(new NetId(id));
                if (body != null && body.TryGetComponent<NpcBrain>(out var brain)) Offer(brain);
            }
        }

        /// <summary>The place a beggar sits at, built from the seat so it is the same on every machine.</summary>
        public static Spot Place(in Seat seat, NpcBrain owner)
        {
            var go = new GameObject("Begging Place");
            // Built inactive so Spot's Awake and OnEnable wait until every field below is set.
            go.SetActive(false);
            go.transform.position = new Vector3(seat.At.x, seat.At.y, 0f);
            var spot = go.AddComponent<Spot>();
            spot.id = seat.Id;
            spot.use = Spot.Use.Sit;
            spot.posture = Spot.Posture.Sit;
            spot.height = 0.08f;
            spot.facing = seat.Facing;
            spot.forIdlers = false;
            spot.owner = owner;
            spot.stayFor = new Vector2(3600f, 7200f);
            go.SetActive(true);
            return spot;
        }

        /// <summary>Every beggar the server has seated, and the spot they begged from.</summary>
        private static readonly Dictionary<NpcBrain, Seat> _kept = new();
        private static readonly List<NpcBrain> Gone = new();
        /// <summary>What a client knows of the world's beggars, by net id.</summary>
        private static readonly Dictionary<uint, Seat> Told = new();
        private static readonly Dictionary<string, Spot> ClientPlaces = new();
        /// <summary>When each player may next be asked by each beggar.</summary>
        private static readonly Dictionary<(NpcBrain, Player.Character), float> Asked = new();
        private static readonly List<(NpcBrain, Seat)> _toTell = new();

        public struct Seat
        {
            public string Id;
            public Vector2 At;
            public float Facing;
        }
    }

    /// <summary>The giving options on a beggar: one per amount in <see cref="Gifts"/>, sent to the
    /// authority as an alms request.</summary>
    [DisallowMultipleComponent]
    public sealed class AlmsTalk : MonoBehaviour, IInteractable, IRequestsItself
    {
        private NpcBrain _beggar;
        private ExtraInteractions _fan;

        private void Awake()
        {
            _beggar = GetComponentInParent<NpcBrain>();
            // The trigger gives the beggar an area of 0.55 to be picked by.
            var trigger = gameObject.AddComponent<CircleCollider2D>();
            trigger.isTrigger = true;
            trigger.radius = 0.55f;
            _fan = gameObject.AddComponent<ExtraInteractions>();
            for (var i = 0; i < Gifts.Length; i++)
            {
                // The index is copied so each listener keeps its own value, not the shared loop
                // variable.
                var index = i;
                // Labels follow the order of Gifts: the first option is a denar, every later one a
                // groschen.
                var option = new InteractionOption { Name = i == 0 ? "Give a denar" : "Give a groschen" };
                option.OnInteract.AddListener(() => _picked = index);
                _fan.Options.Add(option);
            }
        }

        private static Player.Character Me() => Net.Roster.Local?.Body;

        public bool Interactable
        {
            // On the host, an engaged beggar takes no alms. Clients skip that check. Both also
            // require LifeNet to list the NPC as a beggar.
            get => _enabled && isActiveAndEnabled && _beggar != null && _beggar.IsAlive && !UI.Pixel.PixelGameHost.IsOpen
                   && (Net.Authority.IsClient || !_beggar.Engaged) && LifeNet.IsBeggar(_beggar);
            set => _enabled = value;
        }

        public string InteractionText => "Give alms";

        public Vector3? PromptAt => transform.position + Vector3.up * 1.4f;

        public void OnInteractionBegin() { }

        public void OnInteractionEnd() { }

        /// <summary>Gives the option picked off the fan, or the first one when none was picked.</summary>
        public void OnInteracted()
        {
            var picked = _picked;
            // Reset before use so a pick never carries over to the next interaction.
            _picked = -1;
            Interact(Me(), picked < 0 ? 0 : picked);
        }

        public bool CanInteract(Player.Character actor)
            => Interactable && actor != null
               && Vector2.Distance(actor.transform.position, _beggar.transform.position) <= Alms.Reach;

        public void Interact(Player.Character actor, int option)
        {
            // Interactable is checked again here because Interact can be called without
            // CanInteract.
            if (actor == null || option < 0 || option >= Gifts.Length || !Interactable) return;
            // Nothing moves here; only a request for the chosen amount is sent.
            LifeNet.SendAlms(_beggar, actor, Gifts[option]);
        }

        /// <summary>Which option the player picked off the fan, consumed by <see cref="OnInteracted"/>.</summary>
        private int _picked = -1;
        private bool _enabled = true;

        /// <summary>
        /// Order must match the labels built in Awake.
        /// </summary>
        private static readonly int[] Gifts = { 1, 4 };
    }
}
