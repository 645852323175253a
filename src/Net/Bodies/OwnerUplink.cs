/*
 * On a client, samples the local player's pose, guard and button presses each frame and sends them
 * to the server as unreliable owner-state packets whenever the shared clock says one is due. Only
 * the enabled instance with Sends set becomes the sending body; other instances still sample state
 * and count presses. Each packet also carries acknowledgements, timing stamps, up to four queued
 * rider requests, and anything AlsoSend adds. Sent positions go into a ring together with the
 * running correction total, so a server Correction can be measured against what was sent rather
 * than where the body is now.
 */
using System.Collections.Generic;
using Core;
using Player;
using UnityEngine;
using Net.Replication;
using Net.Wire;
namespace Net.Bodies
{
    /// <summary>
    /// Runs before NetBody, whose order is 32000.
    /// </summary>
    [DefaultExecutionOrder(31000)]
    [DisallowMultipleComponent]
    public sealed class OwnerUplink : MonoBehaviour
    {
        private static OwnerUplink _sending;

        public bool Sends;
        private PlayerMovement _body;
        private CharacterInventory _inventory;
        private NetBody _net;
        private EntityState _state;
        private EntityState _sent;
        private GuardSample _guard;
        private bool _rolled;
        private static readonly UplinkClock Clock = new UplinkClock();
        private static readonly CorrectionFilter Corrections = new CorrectionFilter();
        private static readonly OwnerStatePacket Packet = new OwnerStatePacket();
        private static readonly BitWriter Writer = new BitWriter(256);
        /// <summary>
        /// A queued request payload, dropped once Pump's time reaches Until; a later Ride with the
        /// same Key replaces it.
        /// </summary>
        private struct Rider { public ulong Key; public double Until; public byte[] Bytes; public int Length; }
        private static readonly List<Rider> Riders = new List<Rider>();
        private const int SentRing = 128;
        private struct Sent { public ushort Seq; public Vector2 At; public Vector2 Shift; public bool Has; }
        /// <summary>
        /// Indexed by Seq modulo 128. A slot only counts when its stored Seq matches, so sends
        /// older than 128 packets are lost.
        /// </summary>
        private static readonly Sent[] Recent = new Sent[SentRing];
        /// <summary>
        /// The cap in seconds on how far a position or send tick is carried ahead.
        /// </summary>
        private const double MostCarry = 0.05;
        // Sum of the corrections applied so far; a sent pose is read against those it had not yet seen.
        private static Vector2 _shift;
        /// <summary>
        /// -1 means no melee grip has been seen.
        /// </summary>
        private int _grip = -1;
        /// <summary>
        /// Sequence of the last applied correction, echoed to the server as CorrectionAck.
        /// </summary>
        private static ushort _taken;

        public EntityState State => _state;
        public GuardSample Guard => _guard;
        public uint Presses => Clock.Presses;
        public static bool CheatSpeed { get; private set; }
        public static bool BodySending => _sending != null && _sending.isActiveAndEnabled && _sending._body != null;
        public static CorrectionFilter CorrectionsSeen => Corrections;
        public static ushort CorrectionTaken => _taken;

        private void Awake()
        {
            // Without a PlayerMovement the component disables itself. Otherwise it counts presses
            // after the body's input and notes rolls.
            _body = GetComponent<PlayerMovement>();
            if (_body == null)
            {
                enabled = false;
                return;
            }
            _body.AfterInput = CountPresses;
            _body.RollStarted += OnRoll;
        }

        private void OnEnable() { if (Sends) _sending = this; }
        private void OnDisable() { if (ReferenceEquals(_sending, this)) _sending = null; }

        private void OnDestroy()
        {
            if (_body == null) return;
            // Clears AfterInput only while it still points at this instance's handler, so a
            // handler set by something else is kept.
            if (_body.AfterInput == (System.Action<Character>)CountPresses) _body.AfterInput = null;
            _body.RollStarted -= OnRoll;
        }

        private void OnRoll() { _rolled = true; }

        private void CountPresses(Character c)
        {
            PlayerMovement body = _body;
            ProceduralWeapon weapon = ProceduralWeapon.Wielded(body);
            int grip = weapon is MeleeWeapon melee ? melee.Grip : -1;
            // A regrip needs a melee grip both before and now that differ. Switching to a
            // non-melee weapon resets the grip without counting.
            bool regripped = _grip >= 0 && grip >= 0 && grip != _grip;
            _grip = grip;
            // Only the sending body on an active arena starts a new attack for contact tracking.
            if (Sends && Combat.ArenaRuntime.Active
                && (body.AttackPressed || body.OffAttackPressed || body.FeintPressed || body.SecondaryPressed))
                Combat.ArenaRuntime.Contacts.NewAttack();
            bool windup = body.SecondaryPressed && (weapon is BowWeapon || weapon is CrossbowWeapon);
            // Bodies that do not send pass NaN instead of a server tick.
            Clock.Count(body.AttackPressed, body.AttackReleased, body.OffAttackPressed,
                windup, body.SpecialKeyPressed, body.FeintPressed, _rolled, regripped,
                Sends ? BodyNet.ServerTickNow : double.NaN);
            _rolled = false;
        }

        private void CountThrow()
        {
            if (_inventory == null) _inventory = CharacterInventory.Of(_body);
            // A throw counts as a windup press only in the frame it started.
            if (_inventory == null || _inventory.ThrowStartedFrame != Time.frameCount) return;
            Clock.Count(false, false, false, true, false, false, false, false,
                Sends ? BodyNet.ServerTickNow : double.NaN);
        }

        private void LateUpdate()
        {
            if (_body == null) return;
            // The throw is counted before the pose is read, because the pose takes Clock.Presses
            // and would otherwise miss it this frame.
            CountThrow();
            PlayerPose pose = BodyRead.Pose(_body, Clock.Presses);
            PlayerStates.Write(in pose, ref _state);
            _guard = BodyRead.Guard(_body);
            Clock.Retune(ReplicationRuntime.TickHz);
            Clock.Observe(in _state, in _guard, Sends ? BodyNet.ServerTickNow : double.NaN);
            if (Sends)
            {
                // The sent copy differs from the sampled state only in its position, which is
                // carried forward.
                _sent = _state;
                _sent.Position = Carried(pose.Position, pose.Velocity);
                Pump(Time.unscaledTimeAsDouble);
            }
        }

        // Carried forward by the time since the last fixed step, at most MostCarry.
        private static Vector2 Carried(Vector2 at, Vector2 velocity)
        {
            // Lag is the time since the last fixed step, capped at one fixed step, plus the time
            // already spent in this frame, all capped at MostCarry. For example, 0.01 s plus 0.004
            // s gives 0.014 s, so a velocity of (5,0) moves the position 0.07.
            double lag = System.Math.Max(0d, System.Math.Min(
                (double)Time.fixedDeltaTime, Time.unscaledTimeAsDouble - Time.fixedUnscaledTimeAsDouble))
                + System.Math.Max(0d, Time.realtimeSinceStartupAsDouble - Time.unscaledTimeAsDouble);
            lag = System.Math.Min(MostCarry, lag);
            return at + velocity * (float)lag;
        }

        public static void Pump(double now)
        {
            INetHub hub = NetHub.Impl;
            // Servers never send, and nothing goes out until the clock is due. A packet is still
            // sent without a body, carrying acks and riders.
            if (hub == null || hub.IsServer || !Clock.Due(now)) return;
            OwnerUplink body = BodySending ? _sending : null;
            NetId id = NetId.None;
            if (body != null)
            {
                if (body._net == null) body._net = NetBody.Of(body._body);
                if (body._net != null) id = body._net.Id;
            }
            IBodyNet body_net = BodyNet.Impl;
            Packet.Clear();
            Packet.Seq = Clock.Send(now);
            Packet.SnapAck = body_net != null ? body_net.SnapAck : (ushort)0;
            Packet.AckBits = body_net != null ? body_net.AckBits : 0;
            Packet.ClientTimeMs = BodyNet.Stamp(now);
            Packet.RenderTick = NetEntities.Impl != null ? NetEntities.Impl.RenderTick : 0;
            Packet.NowTick = SendTick();
            Packet.CorrectionAck = _taken;
            // Riders are attached before the body is added.
            Carry(now);
            if (!id.IsNone)
            {
                ref OwnerBody source = ref Packet.Add(id, in body._sent, in body._guard);
                Clock.Stamp(ref source, Packet.NowTick);
                // Records the position actually sent and the correction total at that moment, for
                // Correct to look up by sequence.
                Recent[Packet.Seq % SentRing] = new Sent { Seq = Packet.Seq, At = body._sent.Position, Shift = _shift, Has = true };
            }
            AlsoSend?.Invoke(Packet);
            Writer.Reset();
            OwnerStateCodec.Write(Writer, Packet);
            hub.SendToServer(Channel.Unreliable, Writer);
        }

        public static System.Action<OwnerStatePacket> AlsoSend;

        /// <summary>
        /// Payloads of 1 to 96 bytes are copied and queued, and any other payload is ignored. Urge
        /// asks the clock to send soon.
        /// </summary>
        public static void Ride(ulong key, BitWriter payload, double until)
        {
            int length = payload != null ? payload.ByteLength : 0;
            if (length <= 0 || length > 96) return;
            Unride(key);
            byte[] bytes = new byte[length];
            System.Buffer.BlockCopy(payload.Buffer, 0, bytes, 0, length);
            Riders.Add(new Rider { Key = key, Until = until, Bytes = bytes, Length = length });
            Clock.Urge();
        }

        public static void Unride(ulong key)
        {
            for (int i = Riders.Count - 1; i >= 0; i--)
                if (Riders[i].Key == key) Riders.RemoveAt(i);
        }

        /// <summary>
        /// Drops expired riders first, then attaches at most four, starting from the most recently
        /// queued.
        /// </summary>
        private static void Carry(double now)
        {
            for (int i = Riders.Count - 1; i >= 0; i--)
                if (now >= Riders[i].Until) Riders.RemoveAt(i);
            for (int i = Riders.Count - 1; i >= 0 && Packet.RiderCount < 4; i--)
            {
                Rider rider = Riders[i];
                Packet.Ride(rider.Bytes, rider.Length);
            }
        }

        private static double SendTick()
        {
            // Returns 0 while the server tick is unknown (NaN also fails the test). Otherwise it
            // adds the time elapsed in this frame, converted to ticks; at 30 Hz, 0.02 s adds 0.6
            // of a tick.
            if (!(BodyNet.ServerTickNow > 0)) return 0;
            double lag = System.Math.Max(0d, System.Math.Min(
                MostCarry, Time.realtimeSinceStartupAsDouble - Time.unscaledTimeAsDouble));
            return BodyNet.ServerTickNow + lag * ReplicationRuntime.TickHz;
        }

        public static void Correct(in Correction c)
        {
            OwnerUplink body = _sending;
            if (body == null || body._body == null || body._body.rb == null) return;
            // Corrections the filter rejects are ignored.
            if (!Corrections.Take(in c, Time.unscaledTimeAsDouble)) return;
            Vector2 at = new Vector2(Quant.Pos(c.X), Quant.Pos(c.Y));
            Rigidbody2D rb = body._body.rb;
            Vector2 gone;
            // For Speed or Bounds corrections whose send is still in the ring, the offset is the
            // server position minus the sent position, adjusted by corrections applied since then.
            // For example, sent at (10,0), then a (1,0) correction, then the server says (10.5,0):
            // the offset is -0.5. Otherwise the body jumps to the server position.
            if (Reconciles(c.Reason) && SentAt(c.AfterOwnerSeq, out Sent sent)) gone = at - (sent.At + (_shift - sent.Shift));
            else gone = at - rb.position;
            if (c.AfterOwnerSeq != 0) _taken = c.AfterOwnerSeq;
            rb.position += gone;
            // The transform moves with the rigidbody, so the render matches before the next
            // physics step.
            body._body.transform.position += new Vector3(gone.x, gone.y, 0f);
            // Keeps the running total that later corrections compare against each send's recorded
            // total.
            _shift += gone;
        }

        public static bool Reconciles(CorrectionReason r)
        { return r == CorrectionReason.Speed || r == CorrectionReason.Bounds; }

        private static bool SentAt(ushort seq, out Sent sent)
        {
            sent = Recent[seq % SentRing];
            // Sequence 0 never matches, so an empty slot cannot pass.
            return seq != 0 && sent.Has && sent.Seq == seq;
        }

        private void FixedUpdate()
        {
            Rigidbody2D rb = _body != null ? _body.rb : null;
            if (rb == null) return;
            if (CheatSpeed && Sends && Authority.IsClient && _body.IsAlive)
                rb.position += SpeedCheat.Step(_body.MoveInput, Time.fixedDeltaTime);
        }

        /// <summary>
        /// Clears timing, correction state and the sent ring. Queued riders stay.
        /// </summary>
        public static void ResetClock()
        {
            Clock.Reset();
            Corrections.Reset();
            ForgetSends();
            CheatSpeed = false;
        }

        private static void ForgetSends()
        {
            System.Array.Clear(Recent, 0, Recent.Length);
            _shift = Vector2.zero;
            _taken = 0;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Listen()
        {
            // Removing the handler before adding it keeps a single subscription; every role change
            // resets the clock.
            Authority.Changed -= OnRole;
            Authority.Changed += OnRole;
        }

        private static void OnRole(Role role)
        {
            ResetClock();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Clock.Reset();
            Corrections.Reset();
            ForgetSends();
            _sending = null;
            CheatSpeed = false;
            AlsoSend = null;
            Riders.Clear();
        }
    }
}
