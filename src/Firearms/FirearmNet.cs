using System.Collections.Generic;
using static Core.Enums;
using Net;
using Net.Replication;
using Net.Wire;
using Net.Bodies;
using Net.Combat;
using NetEvents = Net.NetEvents;
using Net.Npcs;
using Player;
using UnityEngine;
using NetId = Net.Wire.NetId;

namespace Firearms
{
    /// <summary>
    /// Replicates firearm state, shots, hand gestures and impacts to nearby clients, and sends the owner's
    /// predicted gun actions to the server in batches.
    /// </summary>
    public static class FirearmNet
    {
        /// <summary>
        /// The tag a firearm message opens with where a sound's set name would stand: empty, which
        /// is how the sound handler tells a firearm message from a sound.
        /// </summary>
        private const string FirearmTag = "";

        /// <summary>True while a reported hit is being resolved.</summary>
        public static bool Resolving { get; private set; }

        /// <summary>True while a combat effect received from the server is being played.</summary>
        public static bool Applying { get; private set; }

        public static int ShotsSent { get; private set; }
        public static int ShotsHeard { get; private set; }
        public static int ImpactsHeard { get; private set; }
        public static int DamageEventsHeard { get; private set; }

        /// <summary>Rounds the element applied and rounds it refused, since the proof of a shot is the round.</summary>
        public static int RoundsTaken { get; private set; }
        public static int RoundsRefused { get; internal set; }

        private static readonly Dictionary<ulong, Cached> States = new Dictionary<ulong, Cached>();
        private static readonly Dictionary<ulong, Flight> Flights = new Dictionary<ulong, Flight>();
        private static readonly Dictionary<ulong, Own> Mine = new Dictionary<ulong, Own>();
        private static readonly Dictionary<ulong, HandLog> Logs = new Dictionary<ulong, HandLog>();
        private static readonly Dictionary<Character, double> ViewLags = new Dictionary<Character, double>();
        private static readonly List<ulong> Gone = new List<ulong>();
        private static readonly List<uint> Forget = new List<uint>();
        private static readonly RoundsWord Inbound = new RoundsWord();
        private static readonly BitWriter Out = new BitWriter(1200);
        private static uint _token;
        private static uint _revision;

        /// <summary>
        /// Records the server's handled count for a gun and drops the placeholders it has answered.
        /// </summary>
        internal static void Answered(Firearm gun, uint handled)
        {
            Own own = Existing(gun);
            if (own == null) return;

            own.Book.Answered(handled);

            // A shot proven by the element no longer needs to wait for a tick that may never describe it.
            if (own.Rounds.Count == 0) return;

            // Keys are gathered into a list first because a dictionary cannot be changed while it
            // is enumerated.
            Forget.Clear();
            foreach (uint round in own.Rounds.Keys)
                if (!RoundBook.Newer(round, own.Book.Handled)) Forget.Add(round);
            foreach (uint round in Forget) own.Rounds.Remove(round);
        }

        /// <summary>True once the last action of this gun no longer waits for the element.</summary>
        internal static bool Settled(Firearm gun, double patience)
        {
            Own own = Existing(gun);
            return own == null || own.Book.Settled(Time.unscaledTimeAsDouble, patience);
        }

        /// <summary>True once the element has answered an action, so a confirmed state need not repeat it.</summary>
        internal static bool Confirmed(Firearm gun, uint round)
        {
            Own own = Existing(gun);
            return own != null && own.Book.Confirmed(round);
        }

        /// <summary>True once a reload this gun performed has been answered.</summary>
        internal static bool ReloadedSince(Firearm gun, uint action)
        {
            Own own = Existing(gun);
            return own != null && own.Book.ReloadedSince(action);
        }

        /// <summary>Takes the placeholder this machine already played for a round the element accepted.</summary>
        private static Flight TakeOwn(Firearm gun, uint round)
        {
            Own own = Existing(gun);
            // The placeholder is removed when taken, so a round is matched to at most one
            // confirmation.
            if (own == null || !own.Rounds.TryGetValue(round, out Flight flight)) return null;
            own.Rounds.Remove(round);
            return flight;
        }

        public static uint Token()
        {
            // Prefix increment, so the first token after Clear is 1.
            return ++_token;
        }

        private static ulong Slot(uint body, bool off)
        {
            // Body in the upper bits, hand in the lowest bit: body 5 gives 10 for the main hand
            // and 11 for the off hand.
            return ((ulong)body << 1) | (off ? 1UL : 0UL);
        }

        private static ulong Round(uint token, uint seq)
        {
            // Token in the high 32 bits, sequence in the low 32 bits: token 2, sequence 7 gives
            // 0x0000000200000007.
            return ((ulong)token << 32) | seq;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Removing before adding keeps a repeated Boot from registering each handler twice.
            ReplicationRuntime.Stopped -= Clear;
            ReplicationRuntime.Stopped += Clear;
            FollowDriver.Guarded -= OnGuarded;
            FollowDriver.Guarded += OnGuarded;
            Net.Requests.Handle(104, OnRounds);
            Clear();
        }

        private static void Clear()
        {
            States.Clear();
            Flights.Clear();
            Mine.Clear();
            Logs.Clear();
            ViewLags.Clear();
            _token = _revision = 0;

            RoundsRefused = RoundsTaken = DamageEventsHeard = ImpactsHeard = ShotsHeard = ShotsSent = 0;
            Applying = Resolving = false;
        }

        /// <summary>
        /// Runs a block with <see cref="Resolving"/> set, restoring the previous value afterwards.
        /// </summary>
        public static void Resolve(System.Action action)
        {
            // The previous value is restored rather than cleared, so a nested Resolve leaves the
            // outer one still resolving.
            bool was = Resolving;
            Resolving = true;
            try
            {
                action();
            }
            finally
            {
                Resolving = was;
            }
        }

        private static BitWriter Begin(Message kind)
        {
            // Every message is the firearm tag, then the kind byte, then its payload; Read
            // switches on that kind byte.
            BitWriter w = BitWriter.Rent();
            w.Str8(FirearmTag, 120);
            w.U8((byte)kind);
            return w;
        }

        private static void Send(GunState state, BitWriter w)
        {
            // A state with no body goes to nobody, but the writer is still returned.
            if (state.Body != 0) NetEvents.ToInterest(new NetId(state.Body), 77, w);
            w.Return();
        }
        public static void Sync(Firearm gun)
        {
            if (!Authority.Online || !Authority.Decides) return;

            GunState state = gun.Capture();
            BitWriter w = Begin(Message.State);
            state.Write(w);
            Send(state, w);
        }

        public static void Shot(Firearm gun, Bullet bullet)
        {
            if (!Authority.Online || !Authority.Decides || bullet == null) return;

            GunState state = gun.Capture();
            // The bullet takes the same token and sequence that clients use as the Flights key for
            // this shot.
            bullet.NetworkIdentity(state.Body, state.Token, state.Sequence);

            BitWriter w = Begin(Message.Shot);
            state.Write(w);
            bullet.Flight.Write(w);
            Send(state, w);
            ShotsSent++;
        }

        public static void Hand(Firearm gun, string piece)
        {
            if (!Authority.Online || !Authority.Decides) return;

            GunState state = gun.Capture();
            BitWriter w = Begin(Message.Hand);
            state.Write(w);
            w.Str8(piece, 32);
            Send(state, w);
        }

        public static void Impact(uint body, GunImpact hit)
        {
            if (!Authority.Online || !Authority.Decides || body == 0) return;

            BitWriter w = Begin(Message.Impact);
            hit.Write(w);
            NetEvents.ToInterest(new NetId(body), 77, w);
            w.Return();
        }

        /// <summary>Wherever this effect belongs, every machine near enough may have its own local copy of it.</summary>
        public static void Effect(byte kind, uint subject, BitWriter payload)
        {
            BitWriter w = Begin(Message.Combat);
            w.U8(kind);
            // Only the payload's bytes are copied; the payload writer stays with the caller.
            w.Bytes(payload.Buffer, 0, payload.ByteLength);
            NetEvents.ToInterest(new NetId(subject), 77, w);
            w.Return();
        }

        public static void Apply(Firearm gun, uint body, bool off, ref uint revision)
        {
            if (!States.TryGetValue(Slot(body, off), out Cached cached)) return;
            // Each Cache call makes a new global revision, so an equal revision means this caller
            // already applied this state.
            if (revision == cached.Revision) return;

            revision = cached.Revision;
            gun.Apply(cached.State);
        }

        private static Firearm Gun(GunState s)
        {
            Character body = NpcNet.CharacterOf(s.Body);
            return HandGun(body, s.Off);
        }

        private static Firearm HandGun(Character body, bool off)
        {
            if (body == null) return null;

            CharacterInventory inventory = CharacterInventory.Of(body);
            // ?? binds tighter than ?:, so the fallback to the wielded weapon applies only to the
            // main hand.
            ProceduralWeapon held = off ? inventory?.OffHandHeld?.Weapon : inventory?.CurrentWeaponHeld?.Weapon ?? ProceduralWeapon.Wielded(body);
            return held as Firearm;
        }


        private static uint Cache(GunState s)
        {
            // Past 256 slots every cached state is dropped, not just the oldest; Apply then does
            // nothing until a new state arrives.
            if (States.Count > 256) States.Clear();
            uint revision = ++_revision;
            States[Slot(s.Body, s.Off)] = new Cached { State = s, Revision = revision };
            return revision;
        }

        public static void Read(uint tick, ref BitReader r)
        {
            if (!Authority.IsClient) return;

            Message kind = (Message)r.U8();

            if (kind == Message.Combat)
            {
                byte effect = r.U8();
                // Saved and restored so nested playback keeps the outer flag, and the flag is
                // reset even if playback throws.
                bool was = Applying;
                Applying = true;
                try
                {
                    CombatRuntime.PlayCanonical(effect, tick, ref r);
                    if (effect == 65) DamageEventsHeard++;
                }
                finally
                {
                    Applying = was;
                }
                return;
            }

            if (kind == Message.Impact)
            {
                GunImpact hit = GunImpact.Read(ref r);
                ImpactsHeard++;
                ulong key = Round(hit.Token, hit.Sequence);

                // A shot whose flight was played here waits for its own landing rather than appearing twice.
                if (Flights.TryGetValue(key, out Flight pending))
                {
                    Flights.Remove(key);
                    pending.Land(hit);
                }
                else Struck(hit, true);
                return;
            }

            if (kind != Message.State && kind != Message.Shot && kind != Message.Hand) throw new WireException("Unknown firearm message");

            GunState state = GunState.Read(ref r);
            // The state is cached before the gun is looked up, so a gun found later can still pick
            // it up through Apply.
            uint revision = Cache(state);
            Firearm gun = Gun(state);

            if (kind == Message.State)
            {
                if (gun != null)
                {
                    gun.Apply(state);
                    gun.MarkApplied(revision);
                }
                return;
            }

            if (kind == Message.Hand)
            {
                string piece = r.Str8(32);
                if (gun != null)
                {
                    gun.Apply(state);
                    gun.MarkApplied(revision);
                    if (!Authority.IsOwner(gun.Holder)) gun.PlayNetworkHand(piece);
                    // The server's jam breaks the round it hit on. Only the owner held the prediction the
                    // miss replaces, and nobody else ever played the toss it is anchored to.
                    else if (piece == "Jam") gun.Jammed(state.Handled);
                }
                return;
            }

            // The flight is read before the null check, so the reader passes the whole message
            // either way.
            GunFlight flight = GunFlight.Read(ref r);
            if (gun == null) return;

            // Age in seconds behind the server, never negative: 30 ticks behind at 60 Hz is 0.5.
            double age = System.Math.Max(0d, (ReplicationRuntime.ServerTickNow - tick) / System.Math.Max(1, ReplicationRuntime.TickHz));

            // The owner predicted this very round, so it plays the placeholder it set up instead of a second one.
            Flight own = Authority.IsOwner(gun.Holder) ? TakeOwn(gun, state.Handled) : null;

            // The element may refuse the round; then the owner's placeholder stays unconfirmed and no second
            // one is played in its place.
            bool confirmed = gun.Confirm(state, age <= 1f, out bool tracerPlayed);

            // The revision is marked applied whether or not the round was confirmed.
            gun.MarkApplied(revision);
            if (!confirmed) return;

            ShotsHeard++;
            // Past 256 pending flights all are dropped; their impacts then play through Struck
            // without a tracer.
            if (Flights.Count > 256) Flights.Clear();
            ulong sequence = Round(state.Token, state.Sequence);

            // The tracer was already played, so only a placeholder still in flight waits for its landing.
            if (tracerPlayed)
            {
                if (own != null) Flights[sequence] = own;
                return;
            }

            // No replay for a missing or dead holder, or for a message that arrived too late.
            if (gun.Holder == null || !gun.Holder.IsAlive || age > 0.5f) return;

            Vector2 muzzle = gun.MuzzleFor(flight);
            Flights[sequence] = new Flight { Tracer = Bullet.Replay(muzzle, flight, gun.Holder, gun.RoundSettings) };
            ArmGuns.Fired(gun.Holder);
        }

        private static void Struck(GunImpact hit, bool heard)
        {
            // Effects face back along the bullet's travel; the heard sound comes from Height below
            // the hit point.
            Vector2 direction = -hit.Travel;
            Vector2 source = hit.Point - Vector2.up * hit.Height;
            HitMaterial material = (HitMaterial)hit.Material;

            // Ground always uses stone and its own sound; Body draws flesh only when the material
            // sent is flesh; an unknown kind plays nothing.
            switch (hit.Kind)
            {
                case ImpactKind.Ground:
                    ImpactEffects.Hit(HitMaterial.Stone, hit.Point, direction, 0.25f, hit.Height);
                    if (heard) GunSounds.HeardGround(source);
                    return;
                case ImpactKind.Wall:
                    ImpactEffects.Hit(material, hit.Point, direction, 0.5f, hit.Height);
                    break;
                case ImpactKind.Spark:
                    ImpactEffects.Hit(HitMaterial.Metal, hit.Point, direction, 0.7f, hit.Height);
                    break;
                case ImpactKind.Guard:
                    ImpactEffects.Hit(HitMaterial.Metal, hit.Point, direction, 1f, hit.Height);
                    break;
                case ImpactKind.Shield:
                    ImpactEffects.Hit(material, hit.Point, direction, 0.7f, hit.Height);
                    break;
                case ImpactKind.Body:
                    if (material == HitMaterial.Flesh) ImpactEffects.Hit(HitMaterial.Flesh, hit.Point, hit.Travel, 0.8f, hit.Height);
                    break;
                default: return;
            }

            // A sound value of 255 means no impact sound.
            if (heard && hit.Sound != 255) GunSounds.Heard(source, (HitMaterial)hit.Sound);
        }

        private static Own OwnOf(Firearm gun)
        {
            uint body = NpcNet.IdOfAny(gun.Holder);
            ulong key = Slot(body, gun.InOffHand);

            if (Mine.TryGetValue(key, out Own own)) return own;

            // A new body drops the books of every other body; both hands of one body are kept side
            // by side.
            Gone.Clear();
            foreach (KeyValuePair<ulong, Own> old in Mine)
                if (old.Value.Word.Body != body) Gone.Add(old.Key);
            foreach (ulong old in Gone) Mine.Remove(old);

            own = new Own();
            own.Word.Body = body;
            own.Word.Off = gun.InOffHand;
            // A fresh random epoch lets the server's log tell a new numbering apart from numbers
            // it already took; zero is never used.
            uint epoch = (uint)System.Guid.NewGuid().GetHashCode();
            own.Word.Epoch = epoch != 0 ? epoch : 1;
            Mine[key] = own;
            return own;
        }

        /// <summary>The owner's gesture book if its gun exists, without creating one out of thin air.</summary>
        private static Own Existing(Firearm gun)
        {
            if (Mine.Count == 0 || !Mine.TryGetValue(Slot(NpcNet.IdOfAny(gun.Holder), gun.InOffHand), out Own own))
                return null;
            return own;
        }

        /// <summary>Remembers a shot's placeholder until the element decides what it did with the round.</summary>
        public static uint Fired(Firearm gun, Bullet shown)
        {
            // 0 means no action was recorded.
            if (!gun.Predicting) return 0;

            Own own = OwnOf(gun);
            double now = Time.unscaledTimeAsDouble;
            uint n = own.Book.Next(now);
            own.Book.Round(n, now);

            // The lag between the server tick and the tick this machine is displaying goes with the shot.
            double server = ReplicationRuntime.ServerTickNow;
            // With no render tick, the shown tick is the server tick and the lag is 0.
            double shown_tick = NetEntities.Impl != null && NetEntities.Impl.RenderTick > 0 ? NetEntities.Impl.RenderTick : server;

            Queue(gun, own, n, new GunAction
            {
                Kind = GunDid.Round,
                Tick = server,
                Lag = (float)System.Math.Max(0d, System.Math.Min(255d, server - shown_tick)),
                Flight = shown != null ? shown.Flight : default,
            });

            if (shown != null)
            {
                // Past 128 unanswered placeholders all are dropped, so their rounds later play as
                // fresh replays.
                if (own.Rounds.Count > 128) own.Rounds.Clear();
                own.Rounds[n] = new Flight { Tracer = shown, Note = shown.Note };
            }
            return n;
        }

        private static void Queue(Firearm gun, Own own, uint n, GunAction action)
        {
            // The server numbers action i as First + i, so actions must be queued in the same
            // consecutive order Book.Next hands out.
            if (own.Word.Actions.Count == 0) own.Word.First = n;
            own.Word.Actions.Add(action);
            // The whole batch goes out under the most recent gun token.
            own.Word.Token = gun.ServerToken;
            // A full batch of 16 goes out at once; smaller ones wait for Flush.
            if (own.Word.Actions.Count >= 16) Send(own);
        }

        public static uint Did(Firearm gun, GunAction action)
        {
            if (!gun.Predicting) return 0;

            Own own = OwnOf(gun);
            uint n = own.Book.Next(Time.unscaledTimeAsDouble);
            if (action.Kind == GunDid.Reload) own.Book.Reload(n);
            action.Tick = ReplicationRuntime.ServerTickNow;

            Queue(gun, own, n, action);
            return n;
        }

        public static uint Did(Firearm gun, GunDid kind)
        {
            return Did(gun, new GunAction { Kind = kind });
        }

        public static void Flush(Firearm gun)
        {
            if (Mine.Count == 0 || gun == null || !gun.Predicting) return;

            Own own = Existing(gun);
            if (own == null) return;

            // Book entries are expired against a 4-second window before the batch goes out.
            own.Book.Expire(Time.unscaledTimeAsDouble, 4d);
            if (own.Word.Actions.Count > 0) Send(own);
        }

        private static void Send(Own own)
        {
            if (own.Word.Body != 0)
            {
                // One shared writer is reused for every batch, so each send must finish writing
                // before the next begins.
                Out.Reset();
                own.Word.Write(Out);
                Requests.Send(104, Out);
            }
            // Actions are cleared even when nothing was sent, so a batch with no body is dropped.
            own.Word.Actions.Clear();
        }

        /// <summary>Server side: takes the gun actions an owner queued, each one only once.</summary>
        private static Net.Deny OnRounds(PlayerSlot who, ref BitReader args, BitWriter reply)
        {
            RoundsWord.Read(ref args, Inbound);
            Character body = who?.Body;
            // A batch naming a body other than the sender's own is ignored.
            if (body == null || NpcNet.IdOfAny(body) != Inbound.Body) return Deny.None;

            ulong key = Slot(Inbound.Body, Inbound.Off);
            if (!Logs.TryGetValue(key, out HandLog log))
            {
                // Past 256 logs all are dropped, and a later batch starts a new log for its slot.
                if (Logs.Count > 256) Logs.Clear();
                Logs[key] = log = new HandLog();
            }
            Firearm gun = HandGun(body, Inbound.Off);
            double now = Time.unscaledTimeAsDouble;

            bool any = false;
            for (int i = 0; i < Inbound.Actions.Count; i++)
            {
                // Take skips numbers already taken under this epoch, so a repeated batch applies
                // each action once.
                if (!log.Take(Inbound.Epoch, Inbound.First + (uint)i)) continue;
                any = true;

                GunAction action = Inbound.Actions[i];
                if (action.Kind == GunDid.Round) RoundsTaken++;

                if (gun != null) gun.Took(in action, log.Handled, Inbound.Token, who, now);
                else if (action.Kind == GunDid.Round) RoundsRefused++;
            }

            // One sync per batch, and only when it took something new.
            if (any && gun != null) Sync(gun);
            return Deny.None;
        }

        public static uint HandledFor(uint body, bool off)
        {
            return Logs.TryGetValue(Slot(body, off), out HandLog log) ? log.Handled : 0;
        }

        private static void OnGuarded(Character body, double renderTick, GuardSample _)
        {
            if (body == null || ReplicationRuntime.Server == null) return;

            double view = ReplicationRuntime.ServerTickNow - renderTick;
            // This form also rejects NaN.
            if (!(view >= 0d)) return;
            if (ViewLags.Count > 256) ViewLags.Clear();

            // Moves 10% toward each new sample: 4 ticks then a sample of 14 gives 5.
            ViewLags[body] = ViewLags.TryGetValue(body, out double then) ? then + (view - then) * 0.1 : view;
        }

        /// <summary>The smoothed view lag recorded for this body, in ticks, capped at a quarter second.</summary>
        public static double MostViewLag(Character body, float hz)
        {
            // At 60 Hz the cap is 15 ticks and the margin 3 ticks; a body with no sample gets the
            // cap.
            double cap = 0.25f * hz;
            return body != null && ViewLags.TryGetValue(body, out double lag) ? System.Math.Min(cap, lag + 0.05 * hz) : cap;
        }
        private struct Cached
        {
            public GunState State;
            public uint Revision;
        }

        private enum Message : byte
        {
            State = 0,
            Shot,
            Impact,
            Hand,
            Combat,
        }

        /// <summary>The player's own round gestures for one gun, answered by the element's count.</summary>
        private sealed class Own
        {
            public readonly RoundsWord Word = new RoundsWord();
            public readonly RoundBook Book = new RoundBook();
            public readonly Dictionary<uint, Flight> Rounds = new Dictionary<uint, Flight>();
        }

        /// <summary>One round known to be in the air, owned by whoever decides its form.</summary>
        private sealed class Flight
        {
            public Bullet Tracer;
            public TracerNote Note;

            public void Land(GunImpact hit)
            {
                // While its tracer is still flying, the impact waits until the tracer reaches the
                // hit point.
                if (Tracer != null && Tracer.Flying)
                {
                    Tracer.StopWhenAt(hit.Point, () => Show(hit));
                    return;
                }
                Show(hit);
            }

            private void Show(GunImpact hit)
            {
                bool small = Note != null && Note.Same(hit);

                // Ground and wall marks this machine already drew are not drawn again; other landings it
                // already noted are drawn without sound.
                if (small)
                {
                    if (hit.Kind == ImpactKind.Ground || hit.Kind == ImpactKind.Wall) return;
                }
                Struck(hit, !small);
            }
        }
    }
}
