/*
 * Bridges NPC game objects and the replication layer. On the sending side, Capture packs an
 * NpcBrain and its optional NpcTrack into a pose, flag bits and quantized vitals, and WriteSpawn
 * writes the appearance into a spawn blob. On the receiving side, Spawn either adopts an existing
 * scene NPC by its world key or builds a puppet body from a prefab index, and ApplyBlob reapplies
 * appearance later. Adopted scene objects are kept in a static set so that Despawn can hand them
 * back to the scene.
 */
using System.Collections.Generic;
using Dialogue;
using Net.Bodies;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Net.Npcs
{
    public sealed class NpcAdapter : IEntityAdapter
    {
        public const float CorpseFade = 2f;
        /// <summary>
        /// Bow string amounts sent while an arrow is nocked or a draw has just begun, so a visible
        /// line is held before the real draw value grows; Pose uses them for bows and crossbows.
        /// </summary>
        public const float Nocked = 0.06666667f;
        public const float Drawing = 0.13333334f;

        /// <summary>
        /// One shared instance: the adapter keeps no per-entity fields, only statics.
        /// </summary>
        public static readonly NpcAdapter Instance = new NpcAdapter();

        /// <summary>
        /// Scratch data reused by every WriteSpawn call, which fills it and writes it out
        /// immediately, so it only ever holds the last spawn written.
        /// </summary>
        private static readonly AppearanceData Looks = new AppearanceData();

        public EntityKind Kind => EntityKind.Npc;

        /// <summary>
        /// Leaves s untouched when the object is missing or has no NpcBrain; the track may be null,
        /// and Pose and Flags fall back to reading the brain directly.
        /// </summary>
        public void Capture(GameObject go, ref EntityState s)
        {
            NpcBrain brain = go != null ? go.GetComponent<NpcBrain>() : null;
            if (brain == null) return;
            NpcTrack track = NpcNet.TrackOf(go);
            NpcPose pose = Pose(brain, track);
            NpcStates.Write(in pose, ref s);
            Vitals(ref s, brain);
        }

        internal static NpcPose Pose(NpcBrain brain, NpcTrack t)
        {
            Rigidbody2D rb = brain.rb;
            // Position comes from the rigidbody when there is one, else the transform; velocity is
            // zeroed when the body is out of the simulation, so an occupied NPC does not report
            // drift.
            Vector2 at = rb != null ? rb.position : (Vector2)brain.transform.position;
            Vector2 vel = rb != null && rb.simulated ? rb.linearVelocity : Vector2.zero;
            var pose = new NpcPose
            {
                Position = at,
                Velocity = vel,
                Move = brain.MoveInput,
                AimPoint = brain.AimPoint,
                Look = brain.LookDirection,
                Lane = brain.Stance,
                Flags = Flags(brain, t),
                Mind = new NpcMind
                {
                    State = (int)brain.Current,
                    Rung = (byte)brain.ConfrontRung,
                    Edgy = brain.Edgy,
                    Talking = TalkNet.Talking(t != null ? t.Id : NetId.None),
                },

                // One id for whoever they are dealing with: the one they are
                // after, or the one they are confronting.
                Target = NpcNet.IdOfAny(brain.Target != null ? brain.Target : brain.Confronting),

                Spot = SpotOf(brain, t),
                StandingHeight = brain.standingHeight,

                Vaulting = brain.IsVaulting,
                VaultWay = brain.IsVaulting ? brain.Vault.Way : Vector2.zero,
                Carried = brain.Carrying != null ? brain.Carrying.LoadId : (byte)0,
            };

            // The weapon held right now, and how far along its attack is.
            ProceduralWeapon held = t != null ? t.Wielded() : ProceduralWeapon.Wielded(brain);
            // The attack counter is masked to 7 bits, so it wraps (130 is sent as 2); the track's
            // blow count is preferred over the weapon's own id.
            int seq = t != null ? t.CountBlows(held) : (held != null ? held.AttackId : 0);
            var weapon = new NpcWeapon { AttackSeq = seq & 127 };
            if (held != null)
            {
                weapon.Windup = held.Windup;
                weapon.Drawn = !held.IsSheathed;
                weapon.SidePositive = held.Side > 0;
                // Melee weapons send strike, lane and grip, with the grip copied onto the pose
                // too; bows send at least Drawing while pulling back (a draw of 0.05 is sent as
                // Drawing) or Nocked with arrows ready; crossbows send 1 while aiming and Nocked
                // while reloading.
                if (held is MeleeWeapon melee)
                {
                    weapon.Strike = (int)melee.Current;
                    weapon.Lane = melee.NetLane;
                    weapon.Grip = melee.GripIndex;
                    pose.Grip = melee.GripIndex;
                }
                else if (held is BowWeapon bow)
                {
                    // Hold a line on the string while drawing or nocked.
                    weapon.Bow = bow.IsPullingBack ? Mathf.Max(Drawing, bow.Drawn)
                               : bow.NockedArrows > 0 ? Nocked : 0f;
                }
                else if (held is CrossbowWeapon xb)
                    weapon.Bow = xb.IsAiming ? 1f : xb.IsReloading ? Nocked : 0f;
            }
            pose.Weapon = weapon;
            return pose;
        }

        /// <summary>
        /// Bit layout: 1 sprint, 2 crouch, 4 block, 8 down, 16 dead, 32 downed, 64 burning, 128
        /// occupied, 256 asleep, 512 visor closed, 1024 on spot, 2048 bandaging, 4096 dragging,
        /// 16384 fighting; the visor, bandage and drag bits stay clear when there is no track.
        /// </summary>
        private static ushort Flags(NpcBrain brain, NpcTrack t)
        {
            ushort f = 0;
            if (brain.IsSprinting) f |= 1;
            if (brain.IsCrouching) f |= 2;
            if (brain.BlockHeld) f |= 4;
            if (brain.IsDown) f |= 8;
            if (!brain.IsAlive) f |= 16;
            if (brain.Downed) f |= 32;
            if (Player.Burning.IsBurning(brain)) f |= 64;
            if (brain.Asleep) f |= 256;
            if (brain.OnSpot) f |= 1024;
            if (brain.IsFighting) f |= 16384;
            // Occupied with the body taken out of the simulation.
            Rigidbody2D rb = brain.rb;
            if (brain.IsAlive && brain.Occupied && rb != null && !rb.simulated) f |= 128;
            if (t != null)
            {
                if (t.Visor != null && t.Visor.closed) f |= 512;
                if (t.Bandaging != null && t.Bandaging.Active) f |= 2048;
                if (t.Dragging != null && t.Dragging.Active) f |= 4096;
            }
            return f;
        }

        // The key for the station this one is at; the track caches it when there is one.
        private static uint SpotOf(NpcBrain brain, NpcTrack t)
        {
            // 0 stands for no station, both when not on a spot and when no Spot is found.
            if (!brain.OnSpot) return 0;
            SpotUser user = t != null ? t.Spot : null;
            // The SpotUser component is looked up only on a cache miss and then stored on the
            // track for later captures.
            if (user == null && brain.TryGetComponent(out user) && t != null) t.Spot = user;
            Spot spot = user != null ? user.Spot : null;
            if (spot == null) return 0;
            // Without a track, the key is derived from the spot id and its world x, y.
            if (t != null) return t.SpotKey(spot);
            Vector3 p = spot.transform.position;
            return SpotKeys.Of(spot.id, p.x, p.y);
        }

        private static void Vitals(ref EntityState s, Character body)
        {
            Damagable h = body.Health;
            // 255 is sent when there is no health component or its maximum is not positive;
            // stamina below follows the same rule.
            s.Health = h != null && h.MaxHealth > 0f ? Quant.Unit(h.Health / h.MaxHealth) : (byte)255;
            if (s.Health == 0 && body.IsAlive) s.Health = 1;   // alive but dying is a thing

            Stamina st = body.Stamina;
            s.Stamina = st != null && st.Max > 0f ? Quant.Unit(st.Current / st.Max) : (byte)255;
        }

        public void WriteSpawn(GameObject go, BitWriter blob)
        {
            NpcBrain brain = go != null ? go.GetComponent<NpcBrain>() : null;
            if (brain == null) return;
            var speaker = brain.GetComponentInChildren<DialogueSpeaker>(true);
            // Speaker is sent as an empty string when no DialogueSpeaker exists, including
            // inactive children.
            Appearance.Capture(brain, brain.name, Looks);
            Looks.IsNpc = true;
            Looks.RosterId = RosterSpawner.RosterIdOf(brain);
            Looks.Speaker = speaker != null ? speaker.Id : "";
            AppearanceCodec.Write(blob, Looks);
        }

        // Scene NPCs adopted here, so a despawn can hand them back to the scene.
        private static readonly HashSet<GameObject> Adopted = new HashSet<GameObject>();

        public GameObject Spawn(in Binding binding, ref BitReader blob, in EntityState s)
        {
            var look = new AppearanceData();
            // The appearance is read only when at least a byte remains; otherwise look keeps its
            // defaults.
            if (blob.BitsLeft >= 8) AppearanceCodec.Read(ref blob, look);
            NpcPose pose = NpcStates.Read(in s);
            // A look vector shorter than 0.1 (squared length up to 0.01) is treated as no
            // direction, and the NPC faces down.
            Vector2 facing = pose.Look.sqrMagnitude > 0.01f ? pose.Look : Vector2.down;

            // A scene NPC already stands in the world: adopt the one at this
            // address. Anyone else is spawned from its prefab.
            if (binding.Kind == BindingKind.Scene)
            {
                GameObject adopted = SceneEntities.Adopt(
                    new WorldKey(binding.Key), NetId.None, new NpcPuppetDriver(default));
                // Adoption can fail, and the spawn then yields no object.
                if (adopted == null) return null;
                Character adoptedBody = adopted.GetComponent<Character>();
                Adopted.Add(adopted);

                if (adoptedBody != null)
                {
                    GameObject corpse = NpcNet.CorpseOf(adoptedBody);
                    // Reactivates the corpse object that a release in Despawn deactivated.
                    if (corpse != null) corpse.SetActive(true);
                    Place(adoptedBody, s.Position);
                    // Appearance is applied only when the blob carried worn or held items, so an
                    // empty blob keeps the scene NPC's own look.
                    if (look.Worn.Count > 0 || !look.Held[0].IsNone) Appearance.Apply(adoptedBody, look);
                }
                return adopted;
            }

            // Any binding other than Scene or Body spawns nothing.
            if (binding.Kind != BindingKind.Body) return null;
            string prefab = PrefabTable.IdAt(binding.Index);
            var spec = new NpcSpec
            {
                Prefab = prefab, Mode = BodyMode.Puppet,
                At = s.Position, Facing = facing,
                Appearance = AppearanceCodec.ToBytes(look),
                Driver = new NpcPuppetDriver(default)
            };
            Character body = BodySpawner.SpawnNpc(in spec);
            if (body == null) return null;
            // Keeps the prefab's name when the appearance carries none.
            body.name = string.IsNullOrEmpty(look.Name) ? body.name : look.Name;
            RosterSpawner.Speak(body, look.Speaker);
            return body.gameObject;
        }

        private static void Place(Character body, Vector2 at)
        {
            // Sets both the rigidbody and the transform, keeping the transform's z.
            if (body.rb != null) body.rb.position = at;
            Transform t = body.transform;
            t.position = new Vector3(at.x, at.y, t.position.z);
        }

        public void ApplyBlob(GameObject go, ref BitReader blob)
        {
            Character body = go != null ? go.GetComponent<Character>() : null;
            if (body == null) return;
            var look = new AppearanceData();
            AppearanceCodec.Read(ref blob, look);
            Appearance.Apply(body, look);
            // The puppet driver is told to rearm after the appearance, and so possibly the held
            // weapons, has changed.
            if (body.Driver is NpcPuppetDriver p) p.Rearmed();
        }

        public void Apply(GameObject go, in InterpSample s) { }

        public void Despawn(GameObject go, byte reason)
        {
            // Removed from the set on every path, so a later despawn never sees the object as
            // adopted.
            bool adopted = go != null && Adopted.Remove(go);
            Character body = go != null ? go.GetComponent<Character>() : null;
            if (body == null)
            {
                if (go != null) Object.Destroy(go);
                return;
            }
            // Only the low 7 bits carry the reason: 1 is a release and 3 is a death.
            byte r = (byte)(reason & 127);
            GameObject corpse = NpcNet.CorpseOf(body);

            if (r == 1 && adopted)
            {
                // Released: hand an adopted scene NPC back to the scene.
                if (body.Driver is NpcPuppetDriver pd) pd.Let(body);
                body.Driver = null;
                // If the scene does not take the object back, control falls through to the death
                // or removal handling below.
                if (SceneEntities.HoldAgain(SceneEntities.KeyOf(go), go))
                {
                    if (corpse != null) corpse.SetActive(false);
                    return;
                }
            }

            // A dead body lies and fades whatever reason was given.
            if (r == 3 || !body.IsAlive)
            {
                // Died: leave the body to lie and fade out.
                Net.Bodies.BodySpawner.Leave(body, 2f);
                if (corpse != null) Player.DespawnFade.Schedule(corpse, 2f, 2f);
                return;
            }

            // Otherwise the corpse and the body are removed at once.
            if (corpse != null) Object.Destroy(corpse);
            Net.Bodies.BodySpawner.Remove(body);
        }

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Runs at subsystem registration, so objects adopted in a previous play session are
            // not carried over.
            Adopted.Clear();
        }
    }
}
