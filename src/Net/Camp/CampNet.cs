using MyBox;
using Net.Replication;
using Net.Wire;
using Newtonsoft.Json.Linq;
using RP.Camp;
using Saving;
using UnityEngine;
using Work;
using Work.Glue;

namespace Net.Camp {
    /// <summary>
    /// campfires over the wire. the host's fire state, settled at the time of sending, goes
    /// to everyone whenever a fire changes or is removed, and as a whole in the join snapshot
    /// and the saved game.
    ///
    /// the host decides. a client's work at a fire reaches the host as a request (start,
    /// finish, cancel) and the host's answer comes back in the reply.
    /// </summary>
    public static class CampNet {
        /// <summary>
        /// One key names both the join snapshot section and the saved store, so both are filed
        /// under "campfires".
        /// </summary>
        const string Section = "campfires";

        internal const int TaskMsg = 208;
        const int FireMsg = 208;
        const int GoneMsg = 209;
        const int ToldMsg = 210;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot() {
            Requests.Handle(TaskMsg, OnWork);
            NetEvents.On(FireMsg, OnState, false);
            NetEvents.On(GoneMsg, OnGone, false);
            NetEvents.On(ToldMsg, OnTold, false);

            JoinState.Write(Section, WriteJoin);
            JoinState.Read(Section, ReadJoin);
            Stores.Register(new Store());

            // Unsubscribing first means a second Boot, as when domain reload is off, still leaves
            // exactly one handler on each event.
            Campfires.Changed -= Changed; Campfires.Changed += Changed;
            Campfires.Removed -= Removed; Campfires.Removed += Removed;
            Authority.Changed -= RoleChanged; Authority.Changed += RoleChanged;
        }

        static void RoleChanged(Role role) {
            Campfires.ForgetAll();              // whatever we believed belonged to the old owner of the keys
            if (Authority.Decides) Campfires.ShowAll();
        }

        // ---- outbound ---------------------------------------------------

        static void Changed(CampfireState f) {
            // Only the online host broadcasts fire state; a client never sends it, it only hears
            // it.
            if (!Authority.Online || !Authority.Decides) return;
            BitWriter w = BitWriter.Rent();
            // The fire is written against Campfires.Now, so receivers get its state as of sending,
            // not as of its last change.
            CampWire.WriteFire(w, f, Campfires.Now);
            NetEvents.ToAll(FireMsg, w);
            w.Return();
        }

        static void Removed(uint id) {
            if (!Authority.Online || !Authority.Decides) return;
            BitWriter w = BitWriter.Rent();
            w.VarU(id);
            NetEvents.ToAll(GoneMsg, w);
            w.Return();
        }

        // a refusal to whoever took it: we do not have their screen, and saying it into the
        // air would put the words over everyone near the host's camp.
        public static void Tell(Player.Character who, string why) {
            if (why == null || who == null) return;
            // Offline, or when who is not a puppet, the words are said here. Otherwise only the
            // code travels, to that body's owner.
            if (!Authority.Online || !Authority.IsPuppet(who)) { ChoreTarget.Say(who, CampCodes.Words(why)); return; }
            var slot = Roster.ByBody(who);
            if (slot == null) return;
            BitWriter w = BitWriter.Rent();
            w.U8(CampCodes.Code(why));
            NetEvents.ToOwner(slot, ToldMsg, w);
            w.Return();
        }

        // ---- inbound ----------------------------------------------------

        static bool WriteJoin(PlayerSlot who, BitWriter w) {
            // One now for the whole snapshot, so every fire is written against the same instant.
            double now = Campfires.Now;
            // The count goes first and ReadJoin reads exactly that many fires, so the count and
            // the loop must cover the same collection.
            w.VarU((uint)Campfires.Book.Fires.Count);
            foreach (var f in Campfires.Book.Fires.Values) CampWire.WriteFire(w, f, now);
            return true;
        }

        // client→host: start, finish, cancel, the three things a body does at a camp.
        static Deny OnWork(PlayerSlot who, ref BitReader args, BitWriter reply) {
            // A missing slot or a slot without a body is refused before any argument is read.
            Player.Character body = who != null ? who.Body : null;
            if (body == null) return Deny.Invalid;
            CampWire.Op op = (CampWire.Op)args.U8();
            switch (op) {
                case CampWire.Op.Begin: {
                    uint fire = args.VarU();
                    ChoreKind kind = (ChoreKind)args.U8();
                    string item = args.Str8(255);
                    // An empty item string on the wire stands for no item, and Begin receives
                    // null.
                    string why = CampJobs.Begin(body, fire, kind, item.Length > 0 ? item : null,
                        out uint ticket, out float seconds);
                    // The code byte is always written. The ticket and time follow only when why is
                    // null, and NetCampLink.Begin reads them only then.
                    reply.U8(CampCodes.Code(why));
                    if (why == null) {
                        reply.VarU(ticket);
                        // Time travels in tenths of a second: 2.34 s goes out as 23 and reads back
                        // as 2.3.
                        reply.VarU((uint)Mathf.RoundToInt(seconds * 10f));
                    }
                    // This is Deny.None even when Begin refused, because the refusal rides in the
                    // reply code, not in the request result.
                    return Deny.None;
                }
                case CampWire.Op.Finish: {
                    uint ticket = args.VarU();
                    string why = CampJobs.Finish(body, ticket, out string prompt);
                    reply.U8(CampCodes.Code(why));
                    // The prompt byte is always written after the code, which is what the client's
                    // BitsLeft check relies on.
                    reply.U8(CampCodes.Code(prompt));
                    return Deny.None;
                }
                case CampWire.Op.Cancel:
                    // Cancel writes nothing into the reply, and the client sends it with no
                    // callback.
                    CampJobs.Cancel(body);
                    return Deny.None;
                // An unknown op is refused without reading any further bytes.
                default:
                    return Deny.Invalid;
            }
        }

        static void OnState(uint tick, ref BitReader r) {
            if (Authority.Decides) return;                      // host-side copy of its own send
            Campfires.Heard(CampWire.ReadFire(ref r, Campfires.Now));
        }

        static void OnGone(uint tick, ref BitReader r) {
            // The host ignores the echo of its own removal broadcast, as in OnState.
            if (Authority.Decides) return;
            Campfires.HeardGone(r.VarU());
        }

        // the host's refusal arrives as a code and is said over the local player's own body.
        static void OnTold(uint tick, ref BitReader r) {
            string what = CampCodes.Why(r.U8());
            // A code with no known reason has nothing to say and is dropped.
            if (what is null) return;
            Player.Character me = Roster.Local?.Body;
            if (me is null) return;
            ChoreTarget.Say(me, CampCodes.Words(what));
        }

        static void ReadJoin(ref BitReader r) {
            Campfires.ForgetAll();              // the arriving snapshot is the truth; an old fire with a recycled id is not
            uint n = r.VarU();
            double now = Campfires.Now;
            // Every fire in the snapshot is read against the same now.
            for (int i = 0; i < n; i++) Campfires.Heard(CampWire.ReadFire(ref r, now));
        }

        // ---- host snapshot ----------------------------------------------

        sealed class Store : IStoreSection {
            public string Key => Section;

            public JToken Capture() {
                // Only the host's fires are captured; a client returns null.
                if (!Authority.Decides) return null;
                var arr = new JArray();
                // settle a copy of each fire at the current time and pack it.
                foreach (var f in Campfires.Book.Fires.Values) {
                    // A copy is settled so that saving never advances the live fire.
                    var copy = f.Copy();
                    copy.Settle(Campfires.Now);
                    arr.Add(copy.ToJson());
                }
                return arr;
            }

            public void Restore(JToken data, int phase) {
                // Only phase 0 restores; other phases and data that is not an array are ignored.
                if (phase != 0 || data is not JArray arr) return;
                var kept = new System.Collections.Generic.List<CampfireState>();
                foreach (JToken entry in arr) {
                    CampfireState s = CampfireState.FromJson(entry);
                    // Entries FromJson cannot read are skipped, and the rest still restore.
                    if (s != null) kept.Add(s);
                }
                Campfires.Restore(kept);
            }
        }
    }

    /// <summary>the network side of a worker's bodywork at a fire: start and finish travel
    /// to the host as requests and answer with the host's decision. start comes back with the
    /// ticket and the time; a finish the host thinks came too early comes back 'too_fast'.</summary>
    public sealed class NetCampLink : IChoreLink {
        readonly uint _fire;
        readonly Player.Character _worker;
        readonly System.Collections.Generic.List<ChoreOffer> _offers = new System.Collections.Generic.List<ChoreOffer>();

        public NetCampLink(Player.Character worker, uint fire) {
            _worker = worker;
            _fire = fire;
            Refresh();
        }

        public System.Collections.Generic.IReadOnlyList<ChoreOffer> Offers => _offers;
        public string Looked => CampOffers.Looked(Campfires.Get(_fire), Campfires.Now);
        public bool Exists => Campfires.Get(_fire) != null;

        public void Refresh() {
            CampfireState f = Campfires.Get(_fire);
            var inv = _worker != null ? _worker.GetComponentInChildren<Player.CharacterInventory>() : null;
            if (f == null || inv == null) { _offers.Clear(); return; }
            CampOffers.For(f, new CampBag(inv), Dressing.ActorOf(_worker), Campfires.Now, Campfires.Rain, _offers);
        }

        // the refusal carried in the reply, or "unknown" when the request failed without one.
        static string Code(Deny result, ref BitReader payload) {
            // Fewer than 8 bits left means no code was written: a plain success then means no
            // refusal, and any other result becomes "unknown".
            if (payload.BitsLeft < 8) return result == Deny.None ? null : "unknown";
            return CampCodes.Why(payload.U8());
        }

        public void Begin(ChoreOffer offer, System.Action<uint, float, string> done) {
            var w = new BitWriter(48);
            w.U8((byte)CampWire.Op.Begin);
            w.VarU(_fire);
            w.U8((byte)offer.Kind);
            w.Str8(offer.Item ?? "", 255);
            Player.Character worker = _worker;
            Requests.Send(CampNet.TaskMsg, w, null, (Deny result, ref BitReader payload) => {
                string why = Code(result, ref payload);
                // The worker hears the refusal here, and the caller gets "broken" with a zero
                // ticket and zero time.
                if (why != null) { ChoreTarget.Say(worker, CampCodes.Words(why)); done?.Invoke(0, 0, "broken"); return; }
                uint ticket = payload.VarU();
                float seconds = payload.VarU() / 10f;
                done?.Invoke(ticket, seconds, null);
            });
        }

        public void Finish(uint ticket, float elapsed, System.Action<string, string> done) {
            var w = new BitWriter(16);
            w.U8((byte)CampWire.Op.Finish);
            w.VarU(ticket);
            Player.Character worker = _worker;
            Requests.Send(CampNet.TaskMsg, w, null, (Deny result, ref BitReader payload) => {
                string why = Code(result, ref payload);
                // This is read after the code because the host writes the code, then the prompt.
                string prompt = payload.BitsLeft >= 8 ? CampCodes.Why(payload.U8()) : null;
                // the host refused on the clock: by its schedule the task has not elapsed yet
                if (why == "too_fast") { done?.Invoke(why, null); return; }
                if (why != null) { ChoreTarget.Say(worker, CampCodes.Words(why)); done?.Invoke("broken", null); return; }
                done?.Invoke(null, prompt != null ? CampCodes.Words(prompt) : null);
            });
        }

        public void Cancel() {
            var w = new BitWriter(4);
            w.U8((byte)CampWire.Op.Cancel);
            Requests.Send(CampNet.TaskMsg, w, null, null);
        }
    }
}
