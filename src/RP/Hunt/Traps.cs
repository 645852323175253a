using System;
using System.Collections.Generic;
using Core;
using Environment;
using Interaction;
using Law;
using Net;
using Net.Wire;
using Newtonsoft.Json.Linq;
using Player;
using UI.Pixel;
using UnityEngine;
using Random = System.Random;

namespace RP.Hunt
{
    /// <summary>
    /// The spot the player sets a trap at: while the local player carries the gear, it follows
    /// them to where a trap of its kind could be set, and interacting there asks to set it. Made when the
    /// scene loads; the host decides what each request means.
    /// </summary>
    public sealed class TrapSpot : MonoBehaviour, IInteractable, IRequestsItself
    {
        /// <summary>
        /// One spot per trap kind, shared for the whole session; Boot makes both together.
        /// </summary>
        private static TrapSpot _snare, _basket;

        private TrapKind _kind;
        private Vector2 _at;
        private bool _on;
        private float _next;
        private CircleCollider2D _reach;

        /// <summary>Drop the statics as play starts — Unity keeps them in the editor between runs.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() => _snare = _basket = null;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // A headless process has no local player for a spot to follow. The null check stops a
            // later scene load from making a second pair, since the first pair outlives loads.
            if (Headless.Active || _snare != null) return;
            _snare = Make(TrapKind.Snare);
            _basket = Make(TrapKind.FishTrap);
        }

        private static TrapSpot Make(TrapKind kind)
        {
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            var go = new GameObject(kind == TrapKind.Snare ? "Snare Spot" : "Fish Trap Spot") { layer = 2 };
            DontDestroyOnLoad(go);
            var spot = go.AddComponent<TrapSpot>();
            spot._kind = kind;
            return spot;
        }

        private void Awake()
        {
            _reach = gameObject.AddComponent<CircleCollider2D>();
            _reach.isTrigger = true;
            _reach.radius = 0.45f;
            // The trigger stays off until Update finds both the gear and a place, so the prompt
            // cannot be reached before then.
            _reach.enabled = false;
        }

        private void Update()
        {
            // Checked every 0.35 s of real time, so a time scale of zero does not stop it.
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + 0.35f;

            var me = Net.Roster.Local?.Body;
            var item = Fishing.Item(TrapRules.ItemOf(_kind));
            var inv = me != null ? CharacterInventory.Of(me) : null;
            // Find runs last and only when the rest holds. When it does not run, _at keeps its
            // last value, which Interact cannot use because _on is then false.
            bool ready = me != null && me.IsAlive && Preserve.On && item != null && inv != null && inv.AmountOf(item) > 0
                         && Find(me, out _at);
            if (ready) transform.position = new Vector3(_at.x, _at.y, 0f);
            // The trigger is switched only when readiness changes.
            if (ready != _on)
            {
                _on = ready;
                _reach.enabled = ready;
            }
        }

        /// <summary>Where the trap would be set: a snare just ahead, on dry ground off the road and
        /// outside any village; a fish trap in water of wading depth within a short reach.</summary>
        private bool Find(Character me, out Vector2 at)
        {
            var from = (Vector2)me.transform.position;
            // A failed search leaves at on the player.
            at = from;
            if (_kind == TrapKind.Snare)
            {
                // The snare spot is 0.7 m ahead in the facing direction. Dry means a depth under
                // 0.01, and a negative road kind or village index means there is none.
                var spot = from + me.FacingVector * 0.7f;
                if (WaterArea.DepthAt(spot) < 0.01f && Road.KindAt(spot) < 0 && Reputation.VillageAt(spot) < 0) { at = spot; return true; }
                return false;
            }

            // Rings run from 0.8 m outward in 0.4 m steps, with twelve bearings 30° apart on each,
            // starting at +x and turning counter-clockwise. The first fit on the nearest ring
            // wins.
            for (float r = 0.8f; r <= 2.4f; r += 0.4f)
            for (int i = 0; i < 12; i++)
            {
                float a = i * Mathf.PI * 2f / 12f;
                var spot = from + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * r;
                float depth = WaterArea.DepthAt(spot);
                // Wading depth is 0.25 to 1.6, both ends included.
                if (depth >= 0.25f && depth <= 1.6f) { at = spot; return true; }
            }
            return false;
        }

        /// <summary>
        /// Setting this false turns the spot off regardless of readiness; an open pixel game also
        /// hides it.
        /// </summary>
        public bool Interactable { get => _enabled && _on && !PixelGameHost.IsOpen; set => _enabled = value; }
        private bool _enabled = true;
        public string InteractionText => _kind == TrapKind.Snare ? "Set a snare" : "Set the fish trap";
        public Vector3? PromptAt => transform.position + Vector3.up * 0.5f;
        public void OnInteractionBegin() { }
        public void OnInteractionEnd() { }
        public void OnInteracted() => Interact(Roster.Local?.Body, -1);

        public bool CanInteract(Character actor) => Interactable && actor != null;

        public void Interact(Character actor, int option)
        {
            if (actor == null || !Interactable) return;
            // This is only a request, sent with the spot Update last found; the host decides
            // whether a trap is set.
            Snaring.AskSet(actor, _kind, _at);
        }
    }


    /// <summary>
    /// One set trap. The owner is the account that set it; <see cref="Lord"/> is whom it was set for,
    /// when the spot is someone else's ground — what makes setting it poaching.
    /// </summary>
    public sealed class Trap
    {
        /// <summary>
        /// Ids start at 1; TrapBook.Put ignores 0.
        /// </summary>
        public uint Id;
        public string Owner = "";
        public TrapKind Kind;
        public float X, Y;
        /// <summary>
        /// Null when the ground is no one else's; it is saved as "" and read back as null.
        /// </summary>
        public string Lord;
        public bool Poaching;
        /// <summary>
        /// In session minutes, the clock TrapRules.Chance counts from.
        /// </summary>
        public double SetAt;
        /// <summary>
        /// Seeds the whole roll in TrapRules.Check, so a trap read twice at the same moment gives
        /// the same result.
        /// </summary>
        public int Seed;
    }

    /// <summary>The trap rules — kept apart from the book so a test checks a trap without one.</summary>
    public static class TrapRules
    {
        /// <summary>Most a man has out at once.</summary>
        public const int MostPerOwner = 6;

        /// <summary>No trap may be set this close to another (m).</summary>
        public const float Apart = 2f;

        /// <summary>Most hours a trap counts unread.</summary>
        public const double MostHours = 72;

        /// <summary>
        /// These two maps must stay inverse. Any other kind has no item, and an unknown item maps
        /// to None.
        /// </summary>
        public static string ItemOf(TrapKind k) => k switch { TrapKind.FishTrap => "WillowFishTrap", TrapKind.Snare => "HareSnare", _ => null };
        public static TrapKind KindOf(string item) => item == "HareSnare" ? TrapKind.Snare : item == "WillowFishTrap" ? TrapKind.FishTrap : TrapKind.None;

        /// <summary>What each trap lives on (worklog 138).</summary>
        public static Quarry QuarryOf(TrapKind k) => k == TrapKind.FishTrap ? Quarry.Fish : Quarry.SmallGame;

        // A trap takes the hour: night is its hour, dusk and dawn next, and the middle of the day barely.
        private static bool Night(float hour) => hour >= 19f || hour < 6f;
        /// <summary>
        /// &amp;&amp; binds before ||, giving 17:00–19:00 or 6:00–8:00. Rate tests Night first, so
        /// night wins any overlap.
        /// </summary>
        private static bool Twilight(float hour) => hour >= 17f && hour < 19f || hour >= 6f && hour < 8f;

        /// <summary>A trap's rate per hour at that hour: a snare's is highest at night and least by day;
        /// a fish trap's is higher at night.</summary>
        public static double Rate(TrapKind k, float hour)
            => k == TrapKind.Snare ? (Night(hour) ? 0.06 : Twilight(hour) ? 0.05 : 0.015)
                                   : (Night(hour) ? 0.08 : 0.04);

        /// <summary>
        /// The chance a trap left from <paramref name="from"/> to <paramref name="to"/> (session minutes) is
        /// sprung by then, and how much of it fell into the night — accumulated hour by hour, and counted
        /// from the session's clock (hour 0 is the start).
        /// </summary>
        public static double Chance(TrapKind k, double from, double to, out double nightShare)
        {
            // Despite its name, mins holds hours: session minutes over 60, clamped to 0–72. A trap
            // read before it was set gives zero hours and zero chance.
            double mins = Math.Max(0, Math.Min(MostHours, (to - from) / 60));
            double rate = 0, night = 0;
            // One step per hour, with the last step partial: 2.5 hours make steps of 1, 1 and 0.5.
            for (double m = 0; m < mins; m++)
            {
                double part = Math.Min(1, mins - m);
                // The hour of day at the start of each step. The double modulo keeps a negative
                // start within 0–24. A step that crosses into another band is rated by its
                // starting hour.
                float hour = (float)((((from / 60) + m) % 24 + 24) % 24);
                rate += Rate(k, hour) * part;
                if (Night(hour)) night += part;
            }
            // Zero when the trap was not left at all.
            nightShare = mins > 0 ? night / mins : 0;
            // The summed rate is an expected count. Ten night hours on a snare sum to 0.6, giving
            // a chance of 1 − e^−0.6 ≈ 0.45.
            return 1 - Math.Exp(-rate);
        }

        /// <summary>
        /// What a trap holds when the roll goes its way: a snare yields a hare or a smaller bird
        /// (149) — or is found robbed if it was left over a day and a half — and may be lost; a fish trap
        /// yields fish or crayfish, the catch depending on how much of the wait was night.
        /// </summary>
        public static TrapCheck Check(Trap t, double now)
        {
            // Seeded by the trap alone: the same trap read at the same moment always comes out the
            // same.
            var rng = new Random(t.Seed);

            // The chance is settled first — the draw sequence below must not move.
            double chance = Chance(t.Kind, t.SetAt, now, out double night);
            // These are hours too, and not capped at 72, so the 36-hour robbed test sees the full
            // wait.
            double mins = (now - t.SetAt) / 60;
            // The knot is drawn even when the trap stays empty. The catch draw therefore always
            // comes second, and saved seeds keep their outcomes.
            double knot = rng.NextDouble();
            // When empty, a fish trap is always kept, and a snare is lost when the knot is 0.98 or
            // above.
            var res = new TrapCheck { Kept = t.Kind == TrapKind.FishTrap || knot < 0.98 };

            if (rng.NextDouble() >= chance) return res;              // the trap stayed empty

            if (t.Kind == TrapKind.Snare)
            {
                // Once sprung, the same knot loses the snare at 0.9 or above, so a snare that
                // would be lost empty is lost sprung too.
                res.Kept = knot < 0.9;
                // A snare left too long: the night-hunters get there first, and it is found robbed.
                if (mins > 36 && rng.NextDouble() < 0.35) { res.Robbed = true; return res; }
                double roll = rng.NextDouble();                      // a hare mostly; the birds (149)
                // 80% hare, 12% grouse, 8% partridge.
                res.Item = roll < 0.8 ? "HareCarcass" : roll < 0.92 ? "HazelGrouse" : "PartridgeBrace";
            }
            else
            {
                double roll = rng.NextDouble();                      // the catch follows how much of the wait was night
                // Half the wait at night or more counts as dark.
                bool dark = night >= 0.5;
                // Dark: 45% burbot, 30% roach, 25% crayfish. Otherwise: 55% roach, 20% barbel, 25%
                // crayfish.
                res.Item = dark ? (roll < 0.45 ? "Burbot" : roll < 0.75 ? "RoachOnWithy" : "CrayfishBasket")
                                : (roll < 0.55 ? "RoachOnWithy" : roll < 0.75 ? "Barbel" : "CrayfishBasket");
            }
            return res;
        }
    }

    /// <summary>
    /// The traps by id. Ids count up from 1 and are not reused until Clear.
    /// </summary>
    public sealed class TrapBook
    {
        /// <summary>Why the set did not come off — the host's word, and the bundled reader's (never an English
        /// sentence of its own).</summary>
        public const string TooMany = "too_many";
        /// <summary>
        /// Codes, not text.
        /// </summary>
        public const string TooClose = "too_close";

        private readonly Dictionary<uint, Trap> _traps = new Dictionary<uint, Trap>();
        private uint _next = 1;

        public IReadOnlyDictionary<uint, Trap> All => _traps;
        public Trap Get(uint id) => _traps.TryGetValue(id, out var t) ? t : null;

        /// <summary>
        /// Clear starts ids again at 1; Restore relies on this before Put raises the counter.
        /// </summary>
        public void Clear() { _traps.Clear(); _next = 1; }

        public int CountOf(string owner)
        {
            int n = 0;
            // Case-insensitive, matching the lowercasing in TrapWire.OwnerHash.
            foreach (var t in _traps.Values) if (string.Equals(t.Owner, owner, StringComparison.OrdinalIgnoreCase)) n++;
            return n;
        }

        /// <summary>Why a set would not come off, or null — there is room, and the spot is clear of other traps.</summary>
        public string Why(string owner, float x, float y)
        {
            // The count is tested before distance, so an owner at the limit gets TooMany even
            // where the spot is also too close.
            if (CountOf(owner) >= TrapRules.MostPerOwner) return TrapBook.TooMany;
            foreach (var t in _traps.Values)
            {
                float dx = t.X - x, dy = t.Y - y;
                // Squared distance against 2² = 4 avoids a root. Traps of every owner and kind
                // count, and exactly 2 m apart passes.
                if (dx * dx + dy * dy < TrapRules.Apart * TrapRules.Apart) return TrapBook.TooClose;
            }
            return null;
        }

        public Trap Set(TrapKind kind, string owner, float x, float y, double now, int seed, string lord, bool poaching)
        {
            // Set takes the place as given, since Why is a separate test. A null owner is stored
            // as "".
            var t = new Trap { Id = _next++, Kind = kind, Owner = owner ?? "", X = x, Y = y, SetAt = now, Seed = seed, Lord = lord, Poaching = poaching };
            _traps[t.Id] = t;
            return t;
        }

        public bool Take(uint id) => _traps.Remove(id);

        public void Put(Trap t)
        {
            // Id 0 marks an entry that did not read. An existing id is replaced, and the counter
            // moves past it: restoring ids 3 and 7 makes the next Set id 8.
            if (t == null || t.Id == 0) return;
            _traps[t.Id] = t;
            _next = Math.Max(_next, t.Id + 1);
        }

        public JToken Capture()
        {
            // An empty book saves as null, and restoring null leaves the book empty.
            if (_traps.Count == 0) return null;
            // Positions are rounded to 0.01 and the set time to 0.1 minute; owner, seed and flags
            // are kept as they are.
            var arr = new JArray();
            foreach (var t in _traps.Values)
                arr.Add(new JObject
                {
                    ["i"] = t.Id, ["k"] = (int)(byte)t.Kind,
                    ["x"] = Math.Round(t.X, 2), ["y"] = Math.Round(t.Y, 2),
                    ["o"] = t.Owner, ["l"] = t.Lord ?? "", ["p"] = t.Poaching,
                    ["t"] = Math.Round(t.SetAt, 1), ["s"] = t.Seed,
                });
            return arr;
        }

        public void Restore(JToken data)
        {
            // Cleared first so the load replaces the book; anything but an array leaves it empty.
            Clear();
            if (data is not JArray arr) return;
            foreach (var item in arr)
            {
                if (item is not JObject j) continue;
                var lord = (string)j["l"];
                var t = new Trap
                {
                    Id = (uint?)j["i"] ?? 0, Kind = (TrapKind)(byte)((int?)j["k"] ?? 0),
                    X = (float?)j["x"] ?? 0, Y = (float?)j["y"] ?? 0,
                    Owner = (string)j["o"] ?? "", Lord = string.IsNullOrEmpty(lord) ? null : lord,
                    Poaching = (bool?)j["p"] ?? false,
                    SetAt = (double?)j["t"] ?? 0, Seed = (int?)j["s"] ?? 0,
                };
                // Entries of kind None are dropped, and Put drops id 0.
                if (t.Kind != TrapKind.None) Put(t);
            }
        }
    }

    public static class TrapWire
    {
        /// <summary>
        /// Lowercased so names differing only in case hash alike; null or empty gives 0. Only this
        /// hash travels, never the name.
        /// </summary>
        public static uint OwnerHash(string account)
            => string.IsNullOrEmpty(account) ? 0 : Fnv.Hash32(account.ToLowerInvariant());

        public static void Write(BitWriter w, Trap t)
        {
            // The field order is the wire format; Read takes the fields back in this order.
            w.VarU(t.Id); w.U8((byte)t.Kind); w.F32(t.X); w.F32(t.Y); w.U32(OwnerHash(t.Owner));
        }

        public static (uint id, TrapKind kind, float x, float y, uint ownerHash) Read(ref BitReader r)
        {
            uint id = r.VarU(); byte k = r.U8(); float x = r.F32(), y = r.F32(); uint o = r.U32();
            // A kind byte above 2 reads as 0.
            return (id, (TrapKind)(k <= 2 ? k : 0), x, y, o);
        }
    }
}
