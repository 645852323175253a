using System;
using System.Collections.Generic;
using Core;
using static Core.Enums;
using NpcBrain = Player.NpcBrain;
using Newtonsoft.Json.Linq;
using Interaction;
using Net;
using Net.Items;
using Net.Npcs;
using Net.Wire;
using Player;
using RP.Build;
using RP.Camp;
using Saving;
using UnityEngine;
using World;

namespace RP.Events
{
    /// <summary>
    /// What happens in the valley when nobody is there to watch. Every few
    /// seconds the host looks at the valley and rolls what the world thinks
    /// of: a raid on a tended fire or shelter, a thief for a shed, the
    /// highway for a peddler on an errand, a poacher in the preserve and
    /// the gamekeeper after him.
    /// </summary>
    public sealed class ValleyEvents : MonoBehaviour
    {
        #region Boot

        /// <summary>Switches the valley's happenings on or off.</summary>
        public static bool On = true;

        /// <summary>The event that carries words told to one player, beside the gamekeepers' 144 and 147.</summary>
        private const int ValleyToldWords = 145;

        /// <summary>
        /// Runs first on each start, so the runner and the book's state from a previous play
        /// session are not carried over when statics survive. The book is restored from no data.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            _runner = null;
            Book.Restore(null);
        }

        /// <summary>
        /// Unsubscribing before subscribing keeps Died from being attached twice if this boot runs
        /// again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void BootNet()
        {
            NetEvents.On(ValleyToldWords, OnTold, false);
            Damagable.AnyDied -= Died;
            Damagable.AnyDied += Died;
            Stores.Register(new Store());
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Boot()
        {
            // Only one runner ever exists. It is kept across scene loads.
            if (_runner != null) return;
            var go = new GameObject("Valley Events");
            DontDestroyOnLoad(go);
            _runner = go.AddComponent<ValleyEvents>();
        }

        #endregion

        /// <summary>
        /// Seconds of unscaled time between beats, so a paused or slowed game still beats.
        /// </summary>
        private const float Every = 5f;
        /// <summary>
        /// High bits of every spawned man's id. The low 20 bits come from a counter, so id 3 is
        /// 0x7ED00003, and the counter wraps after 1,048,576 men.
        /// </summary>
        private const uint Ids = 0x7ED00000u;
        private const string Section = "valleyevents";
        private static ValleyEvents _runner;
        private static uint _nextId;

        private readonly List<Under> _under = new List<Under>();
        private readonly List<NpcBrain> _peddlers = new List<NpcBrain>();
        private readonly List<Vector2> _round = new List<Vector2>();
        private readonly Dictionary<uint, int> _fireIndex = new Dictionary<uint, int>();
        private readonly System.Random _roll = new System.Random();
        private readonly List<Under> _done = new List<Under>();
        private float _next;
        /// <summary>
        /// NaN means there was no previous beat, so the next beat measures no time and rolls
        /// nothing.
        /// </summary>
        private double _last = double.NaN;
        private bool _swept;

        public static readonly EventBook Book = new EventBook();

        #region Ticking

        private static double Now => WorldClock.Instance != null
            ? WorldClock.Instance.TotalMinutes : 0d;

        private void Update()
        {
            if (Time.unscaledTime < _next) return;
            _next = Time.unscaledTime + Every;
            if (!Wanted)
            {
                // When the room stops running happenings, all of them end at once. The gap is
                // forgotten so that it does not count later.
                if (_under.Count > 0) EndAll();
                _last = double.NaN;
                return;
            }
            var clock = WorldClock.Instance;
            if (clock == null) return;
            double now = Now;
            // Game minutes since the last beat, held to 0..60. A clock that went back gives 0, and
            // a gap of 200 minutes counts as 60, so chances do not pile up after a stall.
            double dt = double.IsNaN(_last) ? 0d : Math.Max(0d, Math.Min(60d, now - _last));
            _last = now;
            float hour = clock.Hours;
            using (Environment.BuildTimes.Time("Valley events"))
            {
                // Poacher bounties left over from before are cleared once, before anything new can
                // post one.
                if (!_swept) Sweep();
                // Order matters. Players are marked seen and handed their kept words first.
                // Finished happenings are then ended before new ones are rolled against each
                // kind's limit.
                Present(now);
                Tend(now, hour);
                // The first beat after a start or a pause rolls nothing.
                if (dt > 0d)
                {
                    Raids(now, hour, dt);
                    Sheds(now, hour, dt);
                    Ambushes(now, hour, dt);
                    Poachers(now, hour, dt);
                }
            }
        }

        /// <summary>Whether this room runs the happenings: switched on,
        /// threats allowed, deciding and not a client, men served when
        /// online, and somebody in the valley.</summary>
        private static bool Wanted => On && Player.Threats.On
                                     && Authority.Decides && !Authority.IsClient
                                     && Modes.GameModes.Allows(Modes.Feature.Threats)
                                     && (!Authority.Online || NpcNet.Serving)
                                     && PlayerBodies.All.Count > 0;

        #endregion

        #region Places

        /// <summary>Living players within a range, but the one left out.</summary>
        private static int PlayersNear(Vector2 at, float within, Character but = null)
        {
            // Distances are compared squared and strictly, so a player exactly at the range is not
            // counted.
            int n = 0;
            foreach (var p in PlayerBodies.All)
                if (p != null && p.IsAlive && p != but
                    && ((Vector2)p.transform.position - at).sqrMagnitude < within * within) n++;
            return n;
        }

        private static bool WatchNear(Vector2 at, float within)
        {
            foreach (var c in Character.All)
                if (c is NpcBrain b && b.IsLawman && b.IsAlive
                    && ((Vector2)b.transform.position - at).sqrMagnitude < within * within) return true;
            return false;
        }

        /// <summary>A place to come from: up to six tries on a ring a length
        /// away, known to the grid, open, and no player in sight.</summary>
        private bool Approach(Vector2 to, float far, out Vector2 at)
        {
            // On failure the target itself is handed back, but callers check the result.
            at = to;
            for (int i = 0; i < 6; i++)
            {
                float a = (float)(_roll.NextDouble() * Math.PI * 2.0);
                var want = to + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * far;
                var box = new Rect(want - Vector2.one * 6f, Vector2.one * 12f);
                // The box is asked for first. A try whose box is not yet known is skipped, not
                // waited for.
                NavGrid.Want(box);
                if (!NavGrid.Known(box) || !NavGrid.Place(want, 4f, out var place)) continue;
                // A place to come from must be at least 35 from every living player.
                if (PlayersNear(place, 35f) > 0) continue;
                at = place;
                return true;
            }
            return false;
        }

        private NpcBrain Man(Vector2 at, string name, string kit, bool torch)
        {
            var go = Life.Lives.Body(at, name, null, Ids | ((_nextId++) & 0xFFFFFu), out bool moved,
                kit, Faction.Bandit, true);
            // A man who could not be made is null, and every caller skips him.
            if (go == null) return null;
            var brain = go.GetComponent<NpcBrain>();
            if (torch)
            {
                brain.torchFactions = new[] { brain.faction };
                brain.torchChance = 1f;
            }
            if (moved) BodyKit.Wake(go);
            // Held awake while his happening runs, so he walks to it out of every player's sight.
            if (brain.Lod != null) brain.Lod.Hold();
            return brain;
        }

        /// <summary>Holds a man to a place: a post with its range, and his
        /// home moved to it.</summary>
        private static void Post(NpcBrain man, Vector2 at, float range)
        {
            if (man == null) return;
            // A man posted again keeps one post with new values, not a second one.
            var post = man.GetComponent<HomePost>() ?? man.gameObject.AddComponent<HomePost>();
            post.At = at;
            post.Range = range;
            man.SetHome(at);
        }

        #endregion

        #region Raids

        /// <summary>Raids, at their hour and while there is room for one:
        /// first a burning standing fire with its owner beside it, then a
        /// finished shelter with its owner at it.</summary>
        private void Raids(double now, float hour, double dt)
        {
            if (!EventRules.AtItsHour(EventKind.Raid, hour)) return;
            if (Book.RunningOf(EventKind.Raid) >= EventRules.MostOf(EventKind.Raid)) return;
            // A standing fire, burning, its owner by it; each fire counts
            // once toward its account's fires.
            foreach (var f in Campfires.Book.Fires.Values)
            {
                // Only standing fires that are burning and have an owner can draw a raid.
                if (f.Kind != CampKind.Fire || f.Owner == 0 || !f.Burning(now)) continue;
                var at = new Vector2(f.X, f.Y);
                var owner = CampOffers.BodyOf(f.Owner);
                string who = Law.Reputation.AccountOf(owner);
                // The owner must be alive, have an account, and stand within 12 of the fire (144
                // is 12 squared).
                if (owner == null || !owner.IsAlive || who == null
                    || ((Vector2)owner.transform.position - at).sqrMagnitude > 144f) continue;
                // The first time a fire is seen, the count of the account's fires so far becomes
                // its number, and the account's count goes up. The same fire keeps its number on
                // later beats. The map is cleared past 512 entries to bound its size; a fire seen
                // after that is numbered anew.
                if (!_fireIndex.TryGetValue(f.Id, out int fires))
                {
                    _fireIndex[f.Id] = fires = Book.FiresOf(who);
                    Book.Fired(who);
                    if (_fireIndex.Count > 512) _fireIndex.Clear();
                }
                // At most one raid is set per beat.
                if (Raid(owner, who, at, fires, now, dt)) return;
            }
            // Then a finished shelter with its owner standing at it.
            foreach (var b in Builds.Book.Builds.Values)
            {
                if (!b.Done || b.Spec == null || !b.Spec.Shelter) continue;
                var owner = CampOffers.BodyOf(b.Owner);
                string who = Law.Reputation.AccountOf(owner);
                var at = new Vector2(b.X, b.Y);
                // A shelter's owner must be within 3 of it (9 is 3 squared). A shelter always
                // counts as number 2.
                if (owner == null || !owner.IsAlive || who == null
                    || ((Vector2)owner.transform.position - at).sqrMagnitude > 9f) continue;
                if (Raid(owner, who, at, 2, now, dt)) return;
            }
        }

        /// <summary>Whether a raid was set on a camp: the roll, the account
        /// not spared, the place free, the owner alone there, and a place
        /// to come from. Two or three highwaymen with torches.</summary>
        private bool Raid(Character owner, string account, Vector2 at, int before, double now, double dt)
        {
            var cell = EventRules.CellOf(at);
            // The roll comes first, once per candidate per beat, scaled by the minutes since the
            // last beat.
            if (_roll.NextDouble() >= EventRules.ChanceOver(EventKind.Raid, dt)) return false;
            if (EventRules.Spared(Book.CameAt(account, now), now, before)) return false;
            if (!Book.May(EventKind.Raid, cell, now)) return false;
            // Lone needs three things: the other players within 25 (the owner excluded), whether a
            // village lies within 10, and whether a living lawman is within 40.
            if (!EventRules.Lone(PlayersNear(at, 25f, owner), Law.Reputation.VillageAt(at, 10f) >= 0,
                    WatchNear(at, 40f))) return false;
            if (!Approach(at, 55f, out var leader)) return false;
            var u = new Under { Kind = EventKind.Raid, At = at, Target = owner, Began = now };
            // Two men, with a 40% chance of a third.
            int count = 2 + (_roll.NextDouble() < 0.4 ? 1 : 0);
            for (int i = 0; i < count; i++)
            {
                // Each man starts a step off the last, so the third is at +1.8, -1.2 from the
                // leader. Only the leader carries the plain kit.
                var man = Man(leader + new Vector2(i * 0.9f, -i * 0.6f),
                    "Highwayman", i == 0 ? "highwayman" : "highwayman_bow", true);
                if (man == null) continue;
                Post(man, at, 45f);
                man.Travel(at, 0.7f);
                u.Men.Add(man);
            }
            // If no man could be made, nothing is recorded and the place stays free.
            if (u.Men.Count == 0) return false;
            Book.Started(EventKind.Raid, cell, now);
            _under.Add(u);
            Debug.Log($"[events] raid of {u.Men.Count} on a fire at {at}");
            return true;
        }

        #endregion

        #region Shed thief

        /// <summary>A thief for a finished building that stores things, with
        /// nobody near it and its owner not spared.</summary>
        private void Sheds(double now, float hour, double dt)
        {
            if (!EventRules.AtItsHour(EventKind.ShedThief, hour)) return;
            if (Book.RunningOf(EventKind.ShedThief) >= EventRules.MostOf(EventKind.ShedThief)) return;
            foreach (var b in Builds.Book.Builds.Values)
            {
                if (!b.Done || b.Spec == null || b.Spec.Store <= 0) continue;
                // Rolled per building per beat, before the cheaper checks.
                if (_roll.NextDouble() >= EventRules.ChanceOver(EventKind.ShedThief, dt)) continue;
                // The thief's spot is 0.6 below the lower edge of the building's footprint.
                var at = new Vector2(b.X, b.Y - b.Footprint.HalfY - 0.6f);
                var cell = EventRules.CellOf(at);
                // Uses the same "a:" form as the actor key in Present, where kept words are taken.
                string owner = "a:" + b.Owner;
                if (PlayersNear(at, 30f) > 0) continue;
                if (EventRules.Spared(Book.CameAt(owner, now), now, 2)) continue;
                if (!Book.May(EventKind.ShedThief, cell, now)) continue;
                if (!Approach(at, 40f, out var from)) continue;
                var man = Man(from, "Thief", "highwayman", false);
                // A thief who could not be made ends this beat's search.
                if (man == null) return;
                Post(man, at, 30f);
                man.Travel(at, 0.45f);
                var u = new Under { Kind = EventKind.ShedThief, At = at, Shed = b.Id,
                    Owner = owner, Began = now };
                u.Men.Add(man);
                Book.Started(EventKind.ShedThief, cell, now);
                _under.Add(u);
                Debug.Log($"[events] a thief for shed {b.Id}");
                return;
            }
        }

        /// <summary>The thief at work: a player who walks up catches him and
        /// he leaves; otherwise at the shed he works a while, then tries the
        /// lock, robs what he can, the theft is reported and the owner told,
        /// and he leaves.</summary>
        private void TendThief(Under u)
        {
            var man = u.Men.Count > 0 ? u.Men[0] : null;
            // A thief is dealt with once. After Picked is set, only Tend decides when he is gone.
            if (man == null || !man.IsAlive || u.Picked) return;
            // A living player within 10 catches him. He leaves and nothing is taken or told.
            if (PlayersNear(man.transform.position, 10f) > 0)
            {
                u.Picked = true;
                Player.BarkCaller.Remark(man, "thief_caught", true);
                Leave(man, u.At);
                return;
            }
            // A WorkUntil of -1 means he has not reached the spot. Within 1.8 he starts 25 seconds
            // of game time at the lock.
            if (u.WorkUntil < 0f)
            {
                if (((Vector2)man.transform.position - u.At).sqrMagnitude <= 1.8f * 1.8f)
                    u.WorkUntil = Time.time + 25f;
                return;
            }
            if (Time.time < u.WorkUntil) return;
            u.Picked = true;
            // The shed's store is looked up by the 64-bit FNV hash of "build/" and the build id.
            // Its key must be made the same way.
            var chest = Chest.Find(new WorldKey(Fnv.Hash64("build/" + u.Shed)));
            var build = Builds.Book.Get(u.Shed);
            var owner = build != null ? CampOffers.BodyOf(build.Owner) : null;
            if (chest == null) { Leave(man, u.At); return; }
            // With no lock part, the skill counts as 1.
            int skill = chest.LockPart != null ? (int)chest.LockPart.kind : 1;
            int tool;
            // A lock that does not hold opens without a pick roll.
            bool open = !chest.Model.Lock.Holds || EventRules.Pick(skill, 3, _roll, out tool);
            if (open)
            {
                int taken = Rob(chest, man);
                // The theft is reported even when no stack was taken. With no owner present, the
                // words are kept.
                Law.Justice.Report(Law.Offence.Theft, man, owner, u.At, 0, null);
                Tell(owner, u.Owner, taken > 0
                    ? "Somebody broke into your shed in the night and carried things off."
                    : "Somebody broke into your shed in the night.");
            }
            else Tell(owner, u.Owner, "Somebody tried the lock of your shed in the night; it held.");
            Leave(man, u.At);
        }

        /// <summary>Takes up to three stacks out of the store and gives them
        /// to the man; what he cannot carry drops at his feet. Returns how
        /// many stacks.</summary>
        private static int Rob(Chest store, NpcBrain thief)
        {
            var inv = CharacterInventory.Of(thief);
            var model = store.Model;
            int taken = 0;
            // At most three stacks, whatever their size.
            for (int i = 0; i < model.Count && taken < 3; i++)
            {
                var s = model[i];
                var def = s.Count > 0 && !string.IsNullOrEmpty(s.Id) ? Content.Item("item/" + s.Id) : null;
                // Empty or unknown slots are skipped. Without an inventory on the thief, nothing
                // is taken.
                if (def == null || inv == null) continue;
                if (model.Take(i, s.Count, null, out int _))
                {
                    // The whole stack is taken. What does not fit lands at his feet, and it still
                    // counts as taken.
                    if (!inv.AddItem(def, s.Tag, (uint)s.Count).Item1)
                        WorldItems.Spawn(def, s.Count, thief.transform.position,
                            default, Instances.Of(def, s.Tag));
                    taken++;
                }
            }
            return taken;
        }

        /// <summary>Sends a man off, away from the spot, and posts him
        /// there.</summary>
        private static void Leave(NpcBrain man, Vector2 from)
        {
            if (man == null || !man.IsAlive) return;
            var away = (Vector2)man.transform.position - from;
            // He walks 45 straight away from the spot. If he stands within 0.1 of it, he goes
            // left.
            var to = (Vector2)man.transform.position
                     + (away.sqrMagnitude > 0.01f ? away.normalized : Vector2.left) * 45f;
            Post(man, to, 30f);
            man.Travel(to, 0.8f);
        }

        #endregion

        #region Ambushes

        /// <summary>Highwaymen for a peddler on an errand, away from the
        /// villages, with a player somewhere near, waiting a way toward the
        /// peddler's home.</summary>
        private void Ambushes(double now, float hour, double dt)
        {
            if (!EventRules.AtItsHour(EventKind.Ambush, hour)) return;
            if (Book.RunningOf(EventKind.Ambush) >= EventRules.MostOf(EventKind.Ambush)) return;
            Life.Lives.Peddlers(_peddlers);
            foreach (var man in _peddlers)
            {
                var at = (Vector2)man.transform.position;
                var cell = EventRules.CellOf(at);
                // Rolled per peddler per beat, before the other checks.
                if (_roll.NextDouble() >= EventRules.ChanceOver(EventKind.Ambush, dt)) continue;
                if (!man.OnErrand) continue;
                if (Law.Reputation.VillageAt(at, 15f) >= 0) continue; // the gates watch
                // Only with a player within 90 to come upon it.
                if (PlayersNear(at, 90f) == 0) continue;
                if (!Book.May(EventKind.Ambush, cell, now)) continue;
                var homeward = man.Home - at;
                // The robbers wait 22 toward the peddler's home, on open ground within 5. A
                // peddler already home makes them wait to his right.
                if (!NavGrid.Place(at + (homeward.sqrMagnitude > 0.01f ? homeward.normalized : Vector2.right) * 22f,
                        5f, out var place)) continue;
                if (PlayersNear(place, 16f) > 0) continue; // already on top of us
                var u = new Under { Kind = EventKind.Ambush, At = at, Peddler = man, Began = now };
                for (int i = 0; i < 2; i++)
                {
                    var robber = Man(place + new Vector2(i * 1.1f, i * 0.4f),
                        "Highwayman", "highwayman", false);
                    if (robber == null) continue;
                    Post(robber, place, 35f);
                    // The robbers attack at once rather than waiting to be found.
                    robber.Attack(man);
                    u.Men.Add(robber);
                }
                // No robber made means no ambush, and the search ends for this beat.
                if (u.Men.Count == 0) return;
                BarkCaller.Remark(man, "ambush_cry", true);
                Life.Lives.RobbedAt = now;
                Book.Started(EventKind.Ambush, cell, now);
                _under.Add(u);
                Debug.Log($"[events] highwaymen on a peddler at {at}");
                return;
            }
        }

        #endregion

        #region Poachers

        /// <summary>A poacher in the preserve: a spot on the gamekeeper's
        /// round with a player within earshot, a place deep in the forest
        /// away from players, and a bounty from whoever holds the castle
        /// for the player who kills him.</summary>
        private void Poachers(double now, float hour, double dt)
        {
            if (!RP.Hunt.Preserve.On) return;
            if (!EventRules.AtItsHour(EventKind.Poacher, hour)) return;
            if (Book.RunningOf(EventKind.Poacher) >= EventRules.MostOf(EventKind.Poacher)) return;
            // The keeper's round fills _round. With no keeper or an empty round, there is no
            // poacher.
            if (!RP.Hunt.Gamekeepers.Any(out var keeper, _round) || _round.Count == 0) return;
            var spot = _round[_roll.Next(_round.Count)];
            var cell = EventRules.CellOf(spot);
            if (PlayersNear(spot,  150f) == 0) return; // nobody close to hear it
            if (!Book.May(EventKind.Poacher, cell, now)) return;
            if (_roll.NextDouble() >= EventRules.ChanceOver(EventKind.Poacher, dt)) return;
            var place = spot;
            bool found = false;
            // Ten tries on a ring 40 to 80 from the spot, deep enough in the forest (over 0.3) and
            // with no player within 35.
            for (int i = 0; i < 10 && !found; i++)
            {
                float a = (float)(_roll.NextDouble() * Math.PI * 2.0);
                place = spot + new Vector2(Mathf.Cos(a), Mathf.Sin(a))
                        * (40f + (float)_roll.NextDouble() * 40f);
                found = Environment.ForestArea.Depth(place,  out _) > 0.3f && PlayersNear(place,  35f) == 0;
            }
            if (!found) return;
            // He comes from within 8 of the place, still out of every player's sight.
            if (!Approach(place, 8f, out var at)) return;
            var man = Man(at, "Poacher", "hunter", false);
            if (man == null) return;
            Post(man, place, 25f);
            // Whoever holds the castle posts the bounty; with nobody
            // holding it the poacher comes without one.
            string lord = Holdings.Of("SasovCastle");
            var u = new Under { Kind = EventKind.Poacher, At = place, Began = now,
                Lord = lord, Bounty = "npc:poacher:" + man.GetHashCode() };
            u.Men.Add(man);
            // A bounty of 10, only when someone holds the castle. A failed posting leaves no
            // bounty to pay or clear.
            if (lord == null || !BountyNet.PostFor(lord, u.Bounty, "Poacher", 10)) u.Bounty = null;
            Book.Started(EventKind.Poacher, cell, now);
            _under.Add(u);
            Debug.Log($"[events] a poacher in the woods at {place}");
        }

        /// <summary>Once a run: clears the poacher bounties still open from
        /// before.</summary>
        private void Sweep()
        {
            _swept = true;
            // Walked over a copy, since clearing may change the list.
            foreach (var b in new List<Bounty>(Bounties.All))
                if (b.Target != null && b.Target.StartsWith("npc:poacher:"))
                    BountyNet.Clear(b.Target, null, out _, out _);
        }

        #endregion

        #region Witnessing

        /// <summary>Each beat: the dead are dropped from each happening, its
        /// men bark and arrive, and whatever is over is ended.</summary>
        private void Tend(double now, float hour)
        {
            // Ended happenings are gathered and ended after the loop, because End removes from
            // _under.
            _done.Clear();
            foreach (var u in _under)
            {
                // The dead are dropped first, so every check below sees only living men.
                u.Men.RemoveAll(m => m == null || !m.IsAlive);
                switch (u.Kind)
                {
                    case EventKind.Raid:
                        foreach (var m in u.Men)
                        {
                            // Warned once, by the first man within 22.
                            if (!u.Warned && ((Vector2)m.transform.position - u.At).sqrMagnitude < 22f * 22f)
                            {
                                u.Warned = true; // the first of them to come near
                                BarkCaller.Remark(m, "raid_near", true);
                            }
                            // Arrival is set once, when a man comes within 4 (16 is 4 squared).
                            if (u.Arrived < 0 && ((Vector2)m.transform.position - u.At).sqrMagnitude < 16f)
                                u.Arrived = now;
                        }
                        // Times are game minutes. A raid ends 15 after arrival with no player
                        // within 30 of the camp, or 180 after it began.
                        if (u.Men.Count == 0 || !EventRules.AtItsHour(EventKind.Raid, hour)
                            || (u.Arrived >= 0 && now - u.Arrived > 15d
                                && PlayersNear(u.At,  30f) == 0) || now - u.Began > 180d) _done.Add(u);
                        break;
                    case EventKind.ShedThief:
                        TendThief(u);
                        // The && binds first. A thief ends when he is gone, when he has finished
                        // and no player is within 40 of him, or 120 minutes after he came.
                        if (u.Men.Count == 0 || u.Picked && PlayersNear(u.Men[0].transform.position,  40f) == 0
                            || now - u.Began > 120d) _done.Add(u);
                        break;
                    case EventKind.Ambush:
                        bool peddlerDead = u.Peddler == null || !u.Peddler.IsAlive;
                        // The peddler thanks only when every robber is dead and he is alive.
                        if (u.Men.Count == 0 && !peddlerDead) BarkCaller.Remark(u.Peddler, "ambush_thanks", true);
                        if (u.Men.Count == 0 || peddlerDead || now - u.Began > 20d) _done.Add(u);
                        break;
                    case EventKind.Poacher:
                        // A player near the poacher catches him at it; now
                        // and then a free keeper goes after him.
                        if (u.Men.Count > 0 && !u.Warned
                            && PlayersNear(u.Men[0].transform.position, 12f) > 0)
                        {
                            u.Warned = true;
                            BarkCaller.Remark(u.Men[0], "poacher_caught", true);
                        }
                        // Each beat, a keeper who is not engaged has a 10% chance to head for the
                        // poacher. He barks only the first time.
                        if (u.Men.Count > 0 && RP.Hunt.Gamekeepers.Any(out var keeper, null)
                            && !keeper.Engaged && _roll.NextDouble() < 0.1)
                        {
                            keeper.Travel(u.Men[0].transform.position, 0.6f);
                            if (!u.Chased) { u.Chased = true; BarkCaller.Remark(keeper, "keeper_chase", true); }
                        }
                        if (u.Men.Count == 0 || !EventRules.AtItsHour(EventKind.Poacher, hour)
                            || PlayersNear(u.At,  220f) == 0) _done.Add(u);
                        break;
                }
            }
            foreach (var u in _done) End(u);
        }

        #endregion

        #region Ending

        /// <summary>Ends a happening: a bounty still on its man's head is
        /// taken back, and its living men are let go.</summary>
        private void End(Under u)
        {
            _under.Remove(u);
            Book.Ended(u.Kind);
            // A bounty already paid is null or off his head. Only one still standing is taken
            // back.
            if (u.Bounty != null && u.Lord != null && Bounties.OnHead(u.Bounty) > 0)
                BountyNet.Clear(u.Bounty, u.Lord, out _, out _);
            foreach (var man in u.Men)
            {
                if (man != null && man.Lod != null) man.Lod.Release();
                if (man != null && man.IsAlive) Life.Lives.LetGo(man.gameObject);
            }
        }

        /// <summary>Ends every happening at once.</summary>
        private void EndAll()
        {
            // Walked over a copy, since End removes from _under.
            foreach (var u in new List<Under>(_under)) End(u);
        }

        /// <summary>A poacher dying on the host: a player who hit him in the
        /// last fifteen seconds is paid the bounty on him.</summary>
        private static void Died(Damagable dead)
        {
            // Only the deciding side pays.
            if (_runner == null || dead == null || !(dead.Owner is NpcBrain brain) || !Authority.Decides)
                return;
            foreach (var u in _runner._under)
            {
                if (u.Kind != EventKind.Poacher || u.Bounty == null || !u.Men.Contains(brain)) continue;
                // A hit older than 15 seconds of game time earns nothing.
                var killer = Time.time - dead.LastAttackerAt <= 15f ? dead.LastAttacker : null;
                // A paid bounty is dropped, so End does not try to take it back.
                if (killer is PlayerMovement && BountyNet.PayOut(u.Bounty, killer) > 0) u.Bounty = null;
                // Once his happening is found, no other is looked at, whether or not anyone was
                // paid.
                return;
            }
        }

        #endregion

        #region In the morning

        /// <summary>Tells the owner now if they are here, or keeps the words
        /// for when they are.</summary>
        private static void Tell(Character owner, string key, string words)
        {
            var slot = Roster.ByBody(owner);
            // With no slot or no body, the words wait under the key until Present hands them out.
            if (slot == null || owner == null) { Book.Keep(key, words); return; }
            Say(slot, words);
        }

        private static void Say(PlayerSlot slot, string words)
        {
            // Offline or for the local player, the words are said at once. Otherwise they go to
            // the owning client, cut to 120 as OnTold reads them.
            if (!Authority.Online || slot.IsLocal)
                Work.Glue.ChoreTarget.Say(slot.Body, Loc.T(words));
            else
            {
                var w = BitWriter.Rent();
                w.Str8(words, 120);
                NetEvents.ToOwner(slot, ValleyToldWords, w);
                w.Return();
            }
        }

        /// <summary>Marks every living player as seen, under their actor and
        /// their account, and tells them what was kept for them.</summary>
        private static void Present(double now)
        {
            foreach (var slot in Roster.All)
            {
                if (slot?.Body == null || !slot.Body.IsAlive) continue;
                // Kept words are taken under the actor key. Both the actor and the account are
                // marked seen.
                string actor = "a:" + Work.Glue.Dressing.ActorOf(slot.Body);
                Book.CameAt(actor, now);
                Book.CameAt(Law.Reputation.AccountOf(slot.Body), now);
                var told = Book.TakeWaiting(actor);
                if (told != null) foreach (var line in told) Say(slot, line);
            }
        }

        private static void OnTold(uint tick, ref BitReader r)
        {
            string words = r.Str8(120);
            var mine = Roster.Local?.Body;
            if (mine != null && !string.IsNullOrEmpty(words))
                Work.Glue.ChoreTarget.Say(mine, Loc.T(words));
        }

        #endregion

        #region The night, as it is kept

        /// <summary>One happening under way, and the men on it.</summary>
        private sealed class Under
        {
            public EventKind Kind;
            public Vector2 At;
            public Character Target;
            public NpcBrain Peddler;
            public uint Shed;
            public string Owner;
            public string Bounty;
            public string Lord;
            public double Began;
            public bool Warned;
            public bool Picked;
            public bool Chased;
            public readonly List<NpcBrain> Men = new List<NpcBrain>();
            /// <summary>
            /// -1 means not yet arrived.
            /// </summary>
            public double Arrived = -1d;
            /// <summary>
            /// -1 means not yet at work.
            /// </summary>
            public float WorkUntil = -1f;
        }

        private sealed class Store : IStoreSection
        {
            public string Key => Section;
            /// <summary>
            /// Only the deciding side writes this section.
            /// </summary>
            public JToken Capture() => Authority.Decides ? Book.Capture() : null;
            /// <summary>
            /// Only the first restore phase is read.
            /// </summary>
            public void Restore(JToken data, int phase) { if (phase == 0) Book.Restore(data); }
        }

        #endregion
    }
}
