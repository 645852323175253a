using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Animals;
using Environment;
using Net.Bodies;
using Net.Replication;
using Net.Wire;
using RP.Husbandry.Glue;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Net.Npcs
{
    /// <summary>
    /// Wild and working animals become entities too: pigs, grazers and fowl. The server tracks
    /// every live animal and tells clients when one is struck or killed; a client turns off its
    /// own herd logic and lets puppets move the animals. A herd animal is named by its herd's
    /// scene key and its index in the herd, a recorded animal by its record.
    /// </summary>
    public static class AnimalNet
    {
        /// <summary>How often the server looks at the animals again, to notice new ones.</summary>
        public const float LookEvery = 0.5f;

        /// <summary>
        /// Two maps point at the same track: by the animal's component, and by its GameObject for
        /// lookups that only have the object.
        /// </summary>
        static readonly Dictionary<Component, AnimalTrack> Tracks = new Dictionary<Component, AnimalTrack>();
        static readonly Dictionary<GameObject, AnimalTrack> ByObject = new Dictionary<GameObject, AnimalTrack>();
        static readonly List<Component> Gone = new List<Component>();
        static readonly BitWriter Scratch = new BitWriter(8);

        /// <summary>
        /// Unlike the other maps, this one is not emptied by Clear, so herds found at scene load
        /// still resolve after replication stops and starts again.
        /// </summary>
        static readonly Dictionary<ulong, Component> SceneHerds = new Dictionary<ulong, Component>();
        static readonly Dictionary<AnimalSpecies, Component> OwnHerds = new Dictionary<AnimalSpecies, Component>();

        // ===== client half ===================================================
        static readonly Dictionary<GameObject, AnimalPuppet> Puppets = new Dictionary<GameObject, AnimalPuppet>();

        static readonly List<Swine> Pigs = new List<Swine>();
        static readonly List<Grazer> Beasts = new List<Grazer>();
        static readonly List<Fowl> Birds = new List<Fowl>();

        static float _nextLook;

        public static int Count => Tracks.Count;
        public static int Copies => Puppets.Count;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { Clear(); SceneHerds.Clear(); }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            NetEntities.RegisterAdapter(AnimalAdapter.Instance);
            // Removing before adding keeps a second Boot from subscribing twice.
            ReplicationRuntime.Stopped -= Clear; ReplicationRuntime.Stopped += Clear;
            SceneManager.sceneLoaded -= OnSceneLoaded; SceneManager.sceneLoaded += OnSceneLoaded;
            // Event 131 is the one Clip sends with; the two must stay the same number.
            NetEvents.On(131, OnClip, true);
        }

        static void Clear()
        {
            Tracks.Clear(); ByObject.Clear(); Gone.Clear();
            Puppets.Clear(); OwnHerds.Clear();
            _nextLook = 0f;
        }

        /// <summary>This object's animal track, or null.</summary>
        internal static AnimalTrack TrackOf(GameObject go) =>
            go != null && ByObject.TryGetValue(go, out var t) ? t : null;

        // =====================================================================
        // server half
        // =====================================================================

        internal static void ServerFrame(float now)
        {
            // Clear sets _nextLook back to zero, so the first frame after a restart looks at once.
            if (now < _nextLook) return;
            _nextLook = now + LookEvery;

            // Copies of the live lists are walked, so the loops are unaffected if Track changes
            // those lists.
            Pigs.Clear(); Pigs.AddRange(Swine.Live);
            Beasts.Clear(); Beasts.AddRange(Grazer.Live);
            Birds.Clear(); Birds.AddRange(Fowl.Live);

            // Puppets are client copies and are never tracked; an animal with no herd passes
            // member -1.
            foreach (var s in Pigs)
                if (s != null && !s.IsPuppet && !Tracks.ContainsKey(s))
                    Track(s, AnimalSpecies.Swine, s.herd, s.herd != null ? s.herd.members.IndexOf(s) : -1,
                        s.breed != null ? (byte)s.breed.kind : (byte)0, s.look);
            foreach (var g in Beasts)
                if (g != null && !g.IsPuppet && !Tracks.ContainsKey(g))
                    Track(g, AnimalSpecies.Grazer, g.flock, g.flock != null ? g.flock.members.IndexOf(g) : -1,
                        g.breed != null ? (byte)g.breed.kind : (byte)0, g.look);
            foreach (var f in Birds)
                if (f != null && !f.IsPuppet && !Tracks.ContainsKey(f))
                    Track(f, AnimalSpecies.Fowl, f.flock, f.flock != null ? f.flock.members.IndexOf(f) : -1,
                        f.breed != null ? (byte)f.breed.kind : (byte)0, f.look);

            // forget the animals whose objects were destroyed
            Gone.Clear();
            // A destroyed object compares equal to null while the dictionary still holds it; keys
            // are gathered first because the dictionary cannot change while it is enumerated.
            foreach (var kv in Tracks)
                if (kv.Key == null) Gone.Add(kv.Key);
            foreach (var body in Gone)
                if (Tracks.TryGetValue(body, out var t)) Forget(t);
        }

        static void Track(Component body, AnimalSpecies species, Component herd, int member, byte kind, string look)
        {
            // A record-bearing animal is named by its record; a herd animal by its herd
            // and number.
            uint rec = HusbandryWorld.IdOf(body);
            // Zero means no herd key; an animal with a record never gets one.
            ulong herdKey = 0;
            if (rec == 0 && herd != null)
            {
                var scene = herd.gameObject.scene;
                // A herd outside a valid scene has no scene key, so its animals are named by seed
                // alone.
                if (scene.IsValid()) herdKey = SceneEntities.KeyOf(herd.gameObject).Value;
            }
            // Member -1 (no herd) clamps to 0, so the member >= 0 test below, not mem, tells the
            // cases apart.
            ushort mem = (ushort)Mathf.Clamp(member, 0, ushort.MaxValue);
            // a dead herd animal is staying dead
            if (herdKey != 0 && member >= 0 && NpcStore.Herds.IsDead(herdKey, mem))
            { UnityEngine.Object.Destroy(body.gameObject); return; }

            string recordKind = rec != 0 && body.TryGetComponent<AnimalTag>(out var tag) ? tag.Kind : null;
            int seed = SeedOf(herdKey, member, rec, body);

            var t = new AnimalTrack
            {
                Body = body,
                Recipe = new AnimalRecipe
                {
                    Species = species, Kind = kind, Look = look ?? "", Seed = seed,
                    Record = rec, RecordKind = recordKind ?? "",
                    Herd = herdKey, Member = mem,
                },
            };
            // The track is in both maps before its entity is added.
            Tracks[body] = t;
            ByObject[body.gameObject] = t;

            // The binding keeps only one byte of member, so members 255 and up all show 255 there;
            // the seed still tells them apart.
            t.Id = NetEntities.Add(body.gameObject, EntityKind.Animal, Binding.Herd(herdKey, (byte)Mathf.Min(mem, 255), (uint)seed), 0ul);

            // Being hit and being broken are the two things that arrive as
            // events, not as state a tick would catch in passing.
            if (body.TryGetComponent<Breakable>(out var brk))
            {
                // The handlers capture the track, so they use whatever Id it holds when the event
                // fires.
                brk.Struck += (_, __, way) => Clip(t, AnimalClipKind.Struck, way);
                brk.Broke += (_, way) => Killed(t, way);
            }
        }

        /// <summary>Enough to tell two animals of one herd apart and to bring either one back.</summary>
        internal static int SeedOf(ulong herdKey, int member, uint record, Component body)
        {
            // Herd and member come first, then record, then object identity. Herd key 0x1A and
            // member 3 hash "000000000000001a:3". The identity case changes from run to run, so it
            // cannot be rebuilt elsewhere.
            uint v = herdKey != 0 ? Fnv.Hash32(herdKey.ToString("x16") + ":" + member)
                   : record != 0 ? Fnv.Hash32("rec:" + record)
                   : (uint)(RuntimeHelpers.GetHashCode(body) * unchecked((int)0x9E3779B1));
            // Zero is mapped to 1, so a seed is never zero.
            return unchecked((int)(v == 0 ? 1u : v));
        }

        static void Forget(AnimalTrack t)
        {
            Tracks.Remove(t.Body);
            GameObject key = null;
            // The body may already be destroyed, so its gameObject cannot be used; the track is
            // found by scanning for it instead.
            foreach (var kv in ByObject) if (ReferenceEquals(kv.Value, t)) { key = kv.Key; break; }
            if (key != null) ByObject.Remove(key);
        }

        static void Clip(AnimalTrack t, AnimalClipKind kind, Vector2 way)
        {
            // Only the server sends, and only for an animal that has an entity.
            if (t.Id.IsNone || ReplicationRuntime.Server == null) return;
            Scratch.Reset();
            // The direction travels as a single byte of angle.
            new AnimalClip { Animal = t.Id.Value, Kind = kind, Way = Quant.Angle8(way) }.Write(Scratch);
            // everywhere this animal is, not everyone
            NetEvents.ToInterest(t.Id, 131, Scratch);
        }

        static void Killed(AnimalTrack t, Vector2 way)
        {
            // A second Broke for the same track sends no second Killed and records no second
            // death.
            if (t.DeathTold) return;
            t.DeathTold = true;
            Clip(t, AnimalClipKind.Killed, way);
            // the herd remembers the death, so the animal does not come back
            if (t.Recipe.Herd != 0) NpcStore.Herds.Died(t.Recipe.Herd, t.Recipe.Member);
            // a dead fowl's entity goes with it
            if (t.Recipe.Species == AnimalSpecies.Fowl && !t.Id.IsNone && ReplicationRuntime.Server != null)
                NetEntities.Remove(t.Id, (byte)AnimalSpecies.Fowl);
        }

        static void OnSceneLoaded(Scene scene, LoadSceneMode how)
        {
            // Only clients hand their herds over to puppets.
            if (!Authority.IsClient || !scene.IsValid()) return;
            foreach (var root in scene.GetRootGameObjects())
            {
                foreach (var h in root.GetComponentsInChildren<SwineHerd>(true)) HoldHerd(h);
                foreach (var h in root.GetComponentsInChildren<GrazerFlock>(true)) HoldHerd(h);
                foreach (var h in root.GetComponentsInChildren<FowlFlock>(true)) HoldHerd(h);
            }
        }

        /// <summary>
        /// A herd that ran its own AI on this client would be walking a flock the server is
        /// walking too. Turn the logic off; the puppets take it from here.
        /// </summary>
        static void HoldHerd(MonoBehaviour herd)
        {
            if (herd == null) return;
            // The herd is switched off even when it has no scene key and cannot be found by one.
            herd.enabled = false;
            var key = SceneEntities.KeyOf(herd.gameObject);
            if (!key.IsNone) SceneHerds[key.Value] = herd;
        }

        internal static Component HerdFor(AnimalSpecies species, ulong herdKey)
        {
            // A scene herd is used first, then one shared herd per species, and only then is one
            // created. The null tests also catch destroyed herds.
            if (herdKey != 0 && SceneHerds.TryGetValue(herdKey, out var c) && c != null) return c;
            if (OwnHerds.TryGetValue(species, out var own) && own != null) return own;

            var go = new GameObject("Net herd (" + species + ")");
            Component herd = species switch
            {
                AnimalSpecies.Swine => go.AddComponent<SwineHerd>(),
                AnimalSpecies.Grazer => go.AddComponent<GrazerFlock>(),
                AnimalSpecies.Fowl => go.AddComponent<FowlFlock>(),
                _ => null,
            };
            // A herd made here is switched off too, so it never runs its own logic.
            if (herd is MonoBehaviour m) m.enabled = false;
            OwnHerds[species] = herd;
            return herd;
        }

        internal static void Made(GameObject go, AnimalPuppet puppet)
        { if (go != null) Puppets[go] = puppet; }

        /// <summary>
        /// ReferenceEquals instead of Unity's == lets a destroyed object, which compares equal to
        /// null, still be removed.
        /// </summary>
        internal static void Unmade(GameObject go)
        { if (!ReferenceEquals(go, null)) Puppets.Remove(go); }

        /// <summary>This animal's puppet, or null for every animal that still has its brain.</summary>
        internal static AnimalPuppet PuppetOf(GameObject go) =>
            go != null && Puppets.TryGetValue(go, out var p) ? p : null;

        /// <summary>Now and then drops the puppets whose objects were destroyed.</summary>
        internal static void ClientFrame()
        {
            if (Puppets.Count == 0) return;
            // The sweep runs only once every 120 frames.
            if (Time.frameCount % 120 != 0) return;
            List<GameObject> dead = null;
            foreach (var go in Puppets.Keys) if (go == null) (dead ??= new List<GameObject>()).Add(go);
            if (dead != null) foreach (var go in dead) Puppets.Remove(go);
        }

        static void OnClip(uint tick, ref BitReader r)
        {
            var c = AnimalClip.Read(ref r);
            var go = NetEntities.Find(new NetId(c.Animal));
            if (go == null) return;
            var way = Quant.Angle8(c.Way);
            // The first matching component wins, tried in the order pig, grazer, fowl.
            if (go.TryGetComponent<Swine>(out var pig)) { if (c.Kind == AnimalClipKind.Killed) pig.NetKilled(way); else if (c.Kind == AnimalClipKind.Struck) pig.NetStruck(); return; }
            if (go.TryGetComponent<Grazer>(out var beast)) { if (c.Kind == AnimalClipKind.Killed) beast.NetKilled(way); else if (c.Kind == AnimalClipKind.Struck) beast.NetStruck(); return; }
            if (go.TryGetComponent<Fowl>(out var bird))
            {
                // A killed fowl loses its puppet here, as its entity is removed on the server.
                if (c.Kind == AnimalClipKind.Killed) { Puppets.Remove(go); bird.NetKilled(way); }
                else if (c.Kind == AnimalClipKind.Struck) bird.NetStruck();
            }
        }
    }

    /// <summary>What the wire says about one animal's pose.</summary>
    public struct AnimalPose
    {
        public Vector2 Position, Velocity;
        public float Yaw, Health;
        public byte Doing;
        public ushort Flags;

        public bool Has(ushort flag) => (Flags & flag) != 0;
    }

    /// <summary>Writes an animal's pose into an entity state and reads it back.</summary>
    public static class AnimalStates
    {
        public static void Write(in AnimalPose p, ref EntityState s)
        {
            s.Position = Finite(p.Position);
            s.Velocity = Finite(p.Velocity);
            s.Look = YawByte(p.Yaw);
            s.Aux = p.Doing;
            // Bit 0x8000 of the existing flags is kept and only the pose's low four bits are
            // written: 0x8003 with pose flags 0x12 gives 0x8002.
            s.Flags = (ushort)((s.Flags & 0x8000) | (p.Flags & 0xF));
            s.Health = Quant.Unit(p.Health);
            // Health that quantizes to zero is raised to 1 unless flag 1 is set.
            if (s.Health == 0 && !p.Has(1)) s.Health = 1;
            // Animals carry no stamina; it is always sent as zero.
            s.Stamina = 0;
        }

        public static AnimalPose Read(in EntityState s) => new AnimalPose
        {
            Position = s.Position, Velocity = s.Velocity,
            Yaw = YawOf(s.Look), Doing = (byte)(s.Aux & 0xFF),
            Flags = (ushort)(s.Flags & 0xF),
            Health = Quant.Unit(s.Health),
        };

        /// <summary>Radians to a byte of turn.</summary>
        public static byte YawByte(float yaw)
        {
            if (float.IsNaN(yaw) || float.IsInfinity(yaw)) return 0;
            // t is a fraction of a full turn, wrapped into [0, 1): yaw -π/2 gives -0.25, which
            // wraps to 0.75, which rounds to 192.
            double t = yaw / (2.0 * Math.PI);
            t -= Math.Floor(t);
            // Values just under a full turn round to 256, and the mask wraps that to 0.
            return (byte)((int)Math.Floor(t * 256.0 + 0.5) & 0xFF);
        }
        /// <summary>
        /// Bytes past half a turn come back negative: 192 gives about -1.571.
        /// </summary>
        public static float YawOf(byte b) { float r = b * (float)(2.0 * Math.PI / 256.0); return r > Math.PI ? r - Mathf.PI * 2f : r; }

        static Vector2 Finite(Vector2 v) => new Vector2(Finite(v.x), Finite(v.y));
        /// <summary>
        /// NaN and infinity are written as zero.
        /// </summary>
        static float Finite(float v) => float.IsNaN(v) || float.IsInfinity(v) ? 0f : v;
    }

    /// <summary>
    /// What a client needs to rebuild an animal: its species, kind, look and seed, and either
    /// its record or its herd and index in the herd.
    /// </summary>
    public struct AnimalRecipe
    {
        public AnimalSpecies Species;
        /// <summary>Breed kind within the species.</summary>
        public byte Kind;
        /// <summary>Seed of the animal.</summary>
        public int Seed;
        /// <summary>The animal's own record, and the mother it came from.</summary>
        public uint Record, Mother;
        /// <summary>Scene key of the animal's herd, or zero.</summary>
        public ulong Herd;
        /// <summary>Animal index within that herd.</summary>
        public ushort Member;
        /// <summary>Look key.</summary>
        public string Look;
        /// <summary>The record's own kind.</summary>
        public string RecordKind;

        public void Write(BitWriter w)
        {
            // Fields are written in exactly the order Read takes them; the string caps of 64 and
            // 32 must match on both sides.
            w.U8((byte)Species);
            w.U8(Kind);
            w.Str8(Look ?? "", 64);
            w.U32((uint)Seed);
            w.VarU(Record); w.Str8(RecordKind ?? "", 32); w.VarU(Mother);
            w.U64(Herd); w.U16(Member);
        }
        public static AnimalRecipe Read(ref BitReader r)
        {
            var a = new AnimalRecipe
            {
                Species = (AnimalSpecies)r.U8(), Kind = r.U8(), Look = r.Str8(64), Seed = (int)r.U32(),
                Record = r.VarU(), RecordKind = r.Str8(32), Mother = r.VarU(),
                Herd = r.U64(), Member = r.U16(),
            };
            // A species byte above 3 is rejected as a bad message rather than used.
            if ((byte)a.Species > 3) throw new WireException("Animal species " + (byte)a.Species);
            return a;
        }
    }
}
