/*
 * Connects player bodies to entity replication. When sending, Capture builds a body's EntityState
 * from one of three sources, in order of preference: the newest owner state held by a
 * FollowDriver, then the state of an OwnerUplink, then a pose read directly from the body. It then
 * overlays the world flags and lets Vitals fill in health, stamina and the weapon words. When
 * receiving, Spawn creates a puppet body from the appearance blob, ApplyBlob restyles a living
 * body, and Despawn either leaves a corpse or removes the body. Weapon words carry swing timing
 * through SwingWord, which lets a receiving SwingClock place each swing on the server tick.
 * Instance registers itself with NetEntities during subsystem registration.
 */
using System.Collections;
using Net.Combat;
using Net.Npcs;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Bodies
{
    public sealed class PlayerAdapter : IEntityAdapter
    {
        public static readonly PlayerAdapter Instance = new PlayerAdapter();

        public const float CorpseSeconds = 60f;

        /// <summary>
        /// Scratch appearance shared by every WriteSpawn call; it is filled and written straight
        /// out, so it holds nothing between calls.
        /// </summary>
        private static readonly AppearanceData Looks = new AppearanceData();

        public EntityKind Kind => EntityKind.Player;

        public void Capture(GameObject go, ref EntityState s)
        {
            PlayerMovement body = go != null ? go.GetComponentInParent<PlayerMovement>() : null;
            if (body == null) return;

            ushort flags = WorldFlags(body);
            if (body.Driver is FollowDriver follow && follow.HasNewest)
            {
                EntityState own = follow.Newest;
                PlayerStates.MergeWorld(ref own, flags);
                // SampleDt is the age of the relayed state, measured from the tick it was received
                // at to the current server tick, floored.
                own.SampleDt = OwnerStateCodec.SampleDt(follow.NewestServerTick, (uint)System.Math.Floor(BodyNet.ServerTickNow), ReplicationRuntime.TickHz);
                s = Vitals(own, body);
                return;
            }

            OwnerUplink uplink = go.GetComponentInParent<OwnerUplink>();
            // An uplink's state is used as it stands, and only a body without an uplink has its
            // pose read and written into a default state.
            EntityState state = uplink != null ? uplink.State : default;
            if (uplink == null)
            {
                PlayerPose pose = BodyRead.Pose(body, 0);
                PlayerStates.Write(in pose, ref state);
            }
            PlayerStates.MergeWorld(ref state, flags);
            // Zero marks a state sampled this tick.
            state.SampleDt = 0;
            s = Vitals(state, body);
        }

        public void WriteSpawn(GameObject go, BitWriter blob)
        {
            PlayerMovement body = go != null ? go.GetComponentInParent<PlayerMovement>() : null;
            PlayerSlot slot = Roster.ByBody(body);
            Appearance.Capture(body, slot != null ? CharacterName.Of(slot) : NetBody.Of(body)?.PlayerName, Looks);
            AppearanceCodec.Write(blob, Looks);
        }

        public GameObject Spawn(in Binding binding, ref BitReader blob, in EntityState s)
        {
            // A binding of kind zero spawns nothing.
            if (binding.Kind == 0) return null;

            AppearanceData looks = new AppearanceData();
            // A blob shorter than eight bits leaves the default appearance in place.
            if (blob.BitsLeft >= 8)
                AppearanceCodec.Read(ref blob, looks);
            PlayerMovement body = BodySpawner.SpawnPlayer(new BodySpec
            {
                Mode = BodyMode.Puppet,
                At = s.Position,
                Facing = Vector2.down,
                Appearance = AppearanceCodec.ToBytes(looks),
                Name = looks.Name,
            });
            // Bit 9 is the dead flag set by WorldFlags, so a body that arrives dead is made to lie
            // dead.
            if (body != null && (s.Flags & (1 << 9)) != 0)
                body.StartCoroutine(LieDead(body));
            return body != null ? body.gameObject : null;
        }

        private static IEnumerator LieDead(PlayerMovement body)
        {
            // The kill waits one frame, then checks again that the body still exists, is alive and
            // has health.
            yield return null;
            if (body != null && body.IsAlive && body.Health != null)
                CombatNet.Replay(() => body.Health.KillFrom(Vector2.down, false));
        }

        public void ApplyBlob(GameObject go, ref BitReader blob)
        {
            Character body = go != null ? go.GetComponentInParent<Character>() : null;
            // Dead bodies keep their look, and the blob is not read for them.
            if (body == null || !body.IsAlive) return;
            AppearanceData looks = new AppearanceData();
            AppearanceCodec.Read(ref blob, looks);
            Appearance.Apply(body, looks);
        }

        public void Apply(GameObject go, in InterpSample s)
        {
            // The pose reaches the body from the stream, not from this pass.
        }

        public void Despawn(GameObject go, byte reason)
        {
            Character body = go != null ? go.GetComponentInParent<Character>() : null;
            if (body == null)
            {
                // Without a Character, only the bare object is destroyed.
                if (go != null) Object.Destroy(go);
                return;
            }

            // Reason 3 is handled as a death: under server-judged combat a still-living body is
            // killed, falling away from the way it faces.
            if (reason == 3 && body.IsAlive && CombatNet.ServerJudged && body.Health != null)
                CombatNet.Replay(() => body.Health.KillFrom(-body.FacingVector, false));

            if (reason == 3 && !body.IsAlive)
            {
                bool keep = Modes.GameModes.Current != null && Modes.GameModes.Current.KeepsTheDead;
                if (keep) Interaction.Remains.Keep(body.gameObject);
                // The corpse stays for 600 seconds when the current mode keeps the dead, and for
                // CorpseSeconds otherwise.
                BodySpawner.Leave(body, keep ? 600f : CorpseSeconds);
            }
            else
                BodySpawner.Remove(body);
        }

        /// <summary>
        /// These bits match Down, Dead and Mounted in PlayerStates.FlagsOf, and MergeWorld lets
        /// them override the owner's flags.
        /// </summary>
        private static ushort WorldFlags(PlayerMovement body)
        {
            ushort w = 0;
            if (body.IsDown) w |= 1 << 8;
            if (!body.IsAlive) w |= 1 << 9;
            if (body.Mounted) w |= 1 << 10;
            return w;
        }

        private static EntityState Vitals(EntityState s, Character body)
        {
            // Weapon words are written only when the server judges combat.
            if (CombatNet.ServerJudged)
            {
                CharacterInventory kit = CharacterInventory.Of(body);
                ProceduralWeapon main = kit?.CurrentWeaponHeld?.Weapon ?? ProceduralWeapon.Wielded(body);
                ProceduralWeapon off = kit?.OffHandHeld?.Weapon;
                // When one weapon is in both hands, it is reported only as the off-hand weapon.
                if (ReferenceEquals(off, main)) main = null;
                NetBody net = NetBody.Of(body);
                PlayerSlot slot = Roster.ByBody(body);
                // Half the round trip, converted from milliseconds to seconds; for example, an RTT
                // of 120 ms gives 0.06 s to HoldSeconds. Local or unmeasured slots get no hold.
                float hold = slot != null && !slot.IsLocal && slot.RttMs > 0f
                    ? CompetitiveTiming.HoldSeconds(slot.RttMs / 2000f) : 0f;
                s.Weapon = WeaponState(main, net != null ? net.CountBlows(main) : 0, hold);
                PlayerStates.WriteOffWeapon(ref s, WeaponState(off, net != null ? net.CountOffBlows(off) : 0, hold));
            }
            Damagable health = body.Health;
            s.Health = health != null && health.MaxHealth > 0f ? Quant.Unit(health.Health / health.MaxHealth) : (byte)255;
            // A living body never reports 0 health, because the puppet driver treats 0 as no life
            // and skips its stamina sync.
            if (s.Health == 0 && body.IsAlive) s.Health = 1;
            Stamina stamina = body.Stamina;
            // 255 stands in for both health and stamina when the component is missing or its
            // maximum is not positive.
            s.Stamina = stamina != null && stamina.Max > 0f ? Quant.Unit(stamina.Current / stamina.Max) : (byte)255;
            return s;
        }

        /// <summary>
        /// A non-melee weapon carries only its attack sequence. A melee word also gets the Active
        /// bit and a timing code.
        /// </summary>
        private static uint WeaponState(ProceduralWeapon weapon, int sequence, float hold = 0f)
        {
            NpcWeapon w = new NpcWeapon { AttackSeq = sequence };
            if (weapon is MeleeWeapon melee)
            {
                w.Strike = (int)melee.Current;
                w.Lane = melee.NetLane;
                w.Grip = melee.GripIndex;
                w.Windup = melee.Windup;
                w.Drawn = !melee.IsSheathed;
                w.SidePositive = CombatNet.ServerJudged ? melee.NetSideRelative : melee.Side > 0;
                uint word = w.Pack() | (melee.IsAttacking ? PlayerSwingReplay.Active : 0u);
                double now = BodyNet.ServerTickNow;
                float tickHz = ReplicationRuntime.TickHz;
                if (melee.IsAttacking)
                    return SwingWord.WithTiming(word, now - (melee.NetSwingElapsed - hold) * tickHz);
                if (melee.IsWindingUp)
                    return SwingWord.WithTiming(word | SwingWord.Winding,
                        now + (melee.NetWindupLeft + hold) * tickHz);
                return word;
            }
            return w.Pack();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Register() => NetEntities.RegisterAdapter(Instance);
    }
}
