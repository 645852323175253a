/*
 * Sends the client's item requests to the host through Requests.Send. Most requests carry a
 * Prediction that shows the local effect at once. BagLeaves takes the amount out of the shown bag
 * overlay under its own token and settles that token in Revert or Observed, and it destroys a
 * shown object on Revert. Shown only runs its effect and keeps it. Written text is cached per
 * instance for KeepRead seconds, and callers asking at the same time share one FetchInstance
 * request.
 */
using System;
using System.Collections.Generic;
using Core;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Items
{
    /// <summary>
    /// Client side of the bag requests. Each request predicts its local effect, shows it, and
    /// is sent to the host; a refused or lapsed request reverts the prediction.
    /// </summary>
    public static class ItemsClient
    {
        /// <summary>
        /// Last token handed out by NextToken.
        /// </summary>
        private static ushort _token;
        /// <summary>
        /// Seconds of unscaled time a fetched text stays usable from the cache.
        /// </summary>
        public const float KeepRead = 60f;

        /// <summary>
        /// Fetched texts, keyed by instance value.
        /// </summary>
        private static readonly Dictionary<uint, WrittenText> Read = new Dictionary<uint, WrittenText>();
        /// <summary>
        /// When each cached text was stored, in unscaled time.
        /// </summary>
        private static readonly Dictionary<uint, float> ReadAt = new Dictionary<uint, float>();
        /// <summary>
        /// A key here means a fetch is in flight. Its list holds the callbacks to run when the
        /// answer arrives.
        /// </summary>
        private static readonly Dictionary<uint, List<Action<WrittenText>>> Waiting =
            new Dictionary<uint, List<Action<WrittenText>>>();

        /// <summary>The next non-zero token.</summary>
        internal static ushort NextToken()
        {
            // After 65535 the increment wraps to 0, so the second increment returns 1 and zero is
            // never handed out.
            if (++_token != 0) return _token;
            return ++_token;
        }

        public static bool Drop(CharacterInventory inv, StackKey key, uint amount)
        {
            if (inv == null || key.IsNone || amount == 0) return false;

            var wire = ItemKeys.Of(key);
            // The overlay's shown amount already has pending predicted removals applied.
            var shown = BagNet.Overlay.Shown(wire, inv.AmountOf(key));
            if (wire.IsNone || shown == 0) return false;

            // Asking for 10 with 3 shown sends 3.
            amount = Math.Min(amount, shown);
            var toward = inv.DropDirection();
            var w = BitWriter.Rent();
            var args = default(DropArgs);
            args.Key = wire;
            args.Count = amount;
            args.Toward = toward;
            args.Write(w);
            // There is no answer handler, so the prediction alone decides what stays on screen.
            Requests.Send(Act.Drop, w, new BagLeaves(inv, key, wire, amount, () => inv.ShowDrop(key, amount, toward)), null);
            w.Return();
            return true;
        }

        public static bool Use(CharacterInventory inv, StackKey key)
        {
            if (inv == null || key.IsNone) return false;

            var wire = ItemKeys.Of(key);
            if (wire.IsNone || BagNet.Overlay.Shown(wire, inv.AmountOf(key)) == 0) return false;

            // Items used on the spot skip the host and are shown straight away, and ShowUse's
            // result is returned.
            if (inv.UsesHere(key)) return inv.ShowUse(key, null);

            var patient = inv.PatientFor(key);
            // 0 stands for no patient.
            uint patientId = patient != null ? Npcs.NpcNet.IdOfAny(patient) : 0u;
            var w = BitWriter.Rent();
            var args = default(UseArgs);
            args.Key = wire;
            args.Patient = patientId;
            args.Write(w);
            // A use that costs nothing predicts an amount of 0, so Apply leaves the overlay alone.
            Requests.Send(Act.Use, w, new BagLeaves(inv, key, wire, inv.UseCosts(key) ? 1u : 0u, () => inv.ShowUse(key, patient)), null);
            w.Return();
            return true;
        }

        public static void Throw(WeaponPickup thrown, uint body, ushort number, Vector2 from, Vector2 velocity)
        {
            if (thrown == null) return;

            var content = CharacterInventory.ContentOf(thrown);
            var shown = thrown.gameObject;
            StandIn.Make(shown, content, StandIn.Life, true, body, number);
            if (body == 0 || content.IsNone || number == 0) return;

            var now = ReplicationRuntime.ServerTickNow;
            // Without a render tick, lag comes out as 0. For example, now 100 and render 97.5 give
            // a lag of 2.5, and a negative lag is clamped to 0.
            var render = NetEntities.Impl != null && NetEntities.Impl.RenderTick > 0d ? NetEntities.Impl.RenderTick : now;
            var w = BitWriter.Rent();
            var args = default(ThrowArgs);
            args.Body = body;
            args.Content = content;
            args.Throw = number;
            args.Tick = now;
            args.Lag = (float)Math.Max(0d, now - render);
            args.From = from;
            args.Velocity = velocity;
            args.Write(w);
            Requests.Send(Act.Throw, w, null, (Deny result, ref BitReader payload) =>
            {
                // Any denial destroys the shown object. This request has no prediction to revert.
                if (result != default(Deny) && shown != null) UnityEngine.Object.Destroy(shown);
            });
            w.Return();
        }

        public static void LetGo(CharacterInventory inv, HeldSpot spot)
        {
            if (inv == null) return;

            var toward = inv.DropDirection();
            var w = BitWriter.Rent();
            var args = default(LetGoArgs);
            args.Spot = spot;
            args.Toward = toward;
            args.Write(w);
            Requests.Send(Act.LetGo, w, new Shown(() =>
            {
                var dropped = inv.LetGoNow(spot, toward);
                if (dropped != null)
                    StandIn.Make(Saving.Things.Root(dropped) ?? dropped.gameObject,
                        CharacterInventory.ContentOf(dropped), StandIn.Life, false, 0, 0);
            }), null);
            w.Return();
        }

        public static void Plant(CharacterInventory inv)
        {
            if (inv == null) return;

            var toward = inv.PlantDirection();
            var w = BitWriter.Rent();
            var args = default(PlantArgs);
            args.Toward = toward;
            args.Write(w);
            Requests.Send(Act.Plant, w, new Shown(() =>
            {
                var planted = inv.PlantNow(toward);
                if (planted != null)
                    StandIn.Make(planted.gameObject, CharacterInventory.ContentOf(planted), StandIn.Life, false, 0, 0);
            }), null);
            w.Return();
        }

        public static void Board(Shield board, Vector2 at, float damage, WoundKind kind, bool knock)
        {
            // An id of 0, including a null board, sends nothing.
            uint id = board != null ? NetEntities.IdOf(board.gameObject).Value : 0u;
            if (id == 0) return;

            var w = BitWriter.Rent();
            var args = default(BoardArgs);
            args.Board = id;
            args.At = at;
            args.Damage = damage;
            args.Kind = (int)kind;
            args.Knock = knock;
            args.Write(w);
            Requests.Send(Act.Board, w, null, null);
            w.Return();
        }

        public static bool TakeOff(CharacterInventory inv, ArmorPiece piece)
        {
            var content = CharacterInventory.ContentOf(piece);
            if (inv == null || content.IsNone) return false;

            var w = BitWriter.Rent();
            var args = default(TakeOffArgs);
            args.Piece = content;
            args.Write(w);
            // The piece is shed for show whatever the host answers.
            Requests.Send(Act.LayDownArmour, w, new Shown(() => inv.ShedForShow(piece)), null);
            w.Return();
            return true;
        }

        /// <summary>
        /// The text written on an instance: a fresh cached copy at once, otherwise one request
        /// shared by every caller waiting for the same instance.
        /// </summary>
        public static void ReadText(InstanceId inst, Action<WrittenText> done)
        {
            // An empty instance answers null at once without a request.
            if (inst.IsNone)
            {
                done?.Invoke(null);
                return;
            }

            // A cache hit needs a stored text, a matching version and an age under KeepRead
            // seconds.
            if (Read.TryGetValue(inst.Value, out var text) && Fresh(inst, text) &&
                ReadAt.TryGetValue(inst.Value, out var at) && Time.unscaledTime - at < KeepRead)
            {
                done?.Invoke(text);
                return;
            }

            // A fetch is already in flight, so join it. A null callback adds nothing.
            if (Waiting.TryGetValue(inst.Value, out var waiting))
            {
                if (done != null) waiting.Add(done);
                return;
            }

            // The list is registered before sending so that later callers join this request.
            Waiting[inst.Value] = waiting = new List<Action<WrittenText>>();
            if (done != null) waiting.Add(done);

            var w = BitWriter.Rent();
            w.VarU(inst.Value);
            Requests.Send(Act.FetchInstance, w, null, (Deny result, ref BitReader payload) =>
            {
                WrittenText got = null;
                // Only an accepted answer is parsed, and a malformed payload counts as no text.
                if (result == default(Deny))
                {
                    try
                    {
                        got = TextWire.Read(ref payload);
                    }
                    catch (WireException)
                    {
                        got = null;
                    }
                }

                // Failures are not cached, so the next call fetches again.
                if (got != null)
                {
                    Read[inst.Value] = got;
                    ReadAt[inst.Value] = Time.unscaledTime;
                }

                if (Waiting.TryGetValue(inst.Value, out var callbacks))
                {
                    // The entry is removed before the callbacks run, so a callback that calls
                    // ReadText starts a new request instead of adding to this list.
                    Waiting.Remove(inst.Value);
                    foreach (var callback in callbacks) callback(got);
                }
            });
            w.Return();
        }

        /// <summary>
        /// The cache is stale only when the local instance data is Text with a different version.
        /// An unknown instance or another kind counts as fresh.
        /// </summary>
        private static bool Fresh(InstanceId inst, WrittenText cached) =>
            !Instances.TryGet(inst, out var data) || data.Kind != InstanceKind.Text || data.Version == cached.Version;

        public static WrittenText Known(StackKey key)
        {
            if (key.IsNone || key.IsPlain || !ItemRules.Readable(key)) return null;
            // A non-client reads the text directly. A client sees only what it has already
            // fetched.
            if (!Authority.IsClient) return InstancesNet.TextOf(key.Inst);
            return Read.TryGetValue(key.Inst.Value, out var text) ? text : null;
        }

        public static void Prefetch(StackKey key)
        {
            if (!Authority.IsClient || key.IsPlain || !ItemRules.Readable(key)) return;
            // A null callback only fills the cache.
            ReadText(key.Inst, null);
        }

        public static string Words(Deny why)
        {
            switch (why)
            {
                case Deny.TooFar: return "Too far.";
                case Deny.Gone: return "It is gone.";
                case Deny.Busy: return "Not now.";
                case Deny.NotYours: return "Not yours.";
                case Deny.Locked: return "Locked.";
                case Deny.NoRoom: return "No room for it.";
                case Deny.NotAllowed: return "Not allowed here.";
                case Deny.TooSoon: return "Not so fast.";
                case Deny.NoMoney: return "Not enough money.";
                case Deny.Timeout: return "No answer.";
                case Deny.NotMigrated: return "Not here.";
                // Any other reason reads the same as Busy.
                default: return "Not now.";
            }
        }

        public static void Toast(Deny why) => UI.Pixel.LoadingScreen.Notice(Loc.T(Words(why)));

        /// <summary>
        /// True for request code 1 and for 16 through 20 inclusive, because &amp;&amp; binds
        /// tighter than ||.
        /// </summary>
        public static bool Mine(byte req) => req == 1 || req >= 16 && req <= 20;

        internal static void OnReverted(byte req, ushort seq, Deny why)
        {
            // Only those request codes show a notice.
            if (Mine(req)) Toast(why);
        }

        internal static void ResetClient()
        {
            Read.Clear();
            ReadAt.Clear();
            Waiting.Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            ResetClient();
            // Tokens restart from zero along with the caches.
            _token = 0;
        }

        /// <summary>Takes an amount out of the shown bag until the host answers, and shows its effect.</summary>
        private sealed class BagLeaves : Prediction
        {
            private readonly ItemKey _wire;
            private readonly uint _amount;
            private readonly Func<object> _show;
            /// <summary>
            /// One token per prediction ties its overlay change to Settle.
            /// </summary>
            private readonly ushort _token;
            /// <summary>
            /// Whatever the show callback returned, kept so that Revert can destroy it.
            /// </summary>
            private object _shown;

            public BagLeaves(CharacterInventory inv, StackKey key, ItemKey wire, uint amount, Func<object> show)
            {
                _wire = wire;
                _amount = amount;
                _show = show;
                _token = NextToken();
            }

            public override void Apply()
            {
                // A zero amount leaves the overlay untouched.
                if (_amount > 0) BagNet.Overlay.Predict(_token, _wire, -(int)_amount);
                _shown = _show?.Invoke();
            }

            public override void Revert()
            {
                BagNet.Overlay.Settle(_token);
                // go != null uses Unity's check, so an object already destroyed is skipped.
                if (_shown is GameObject go && go != null) UnityEngine.Object.Destroy(go);
            }

            public override bool Observed()
            {
                // Once the host's result is seen, the overlay adjustment is dropped.
                BagNet.Overlay.Settle(_token);
                return true;
            }
        }

        /// <summary>Shows a local effect and keeps it whatever the answer.</summary>
        private sealed class Shown : Prediction
        {
            private readonly Action _show;

            public Shown(Action show = null)
            {
                _show = show;
            }

            public override void Apply() => _show?.Invoke();

            /// <summary>
            /// Nothing to undo, because the shown effect is kept.
            /// </summary>
            public override void Revert()
            {
            }
        }
    }
}
