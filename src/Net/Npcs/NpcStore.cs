namespace Net.Npcs
{
    using System;
    using System.Collections.Generic;
    using Combat;
    using Newtonsoft.Json.Linq;
    using Player;
    using Saving;
    using UnityEngine;
    using Wire;

    /// <summary>Saves tracked NPCs whole with the run, part by part, and puts a kept copy back onto an NPC with the same key when it appears.</summary>
    /// <remarks>
    /// Only the known parts are saved and restored; the NPC keeps the rest of how it was made. A part that fails to save or load is skipped with a warning.
    /// </remarks>
    public static class NpcStore
    {
        /// <summary>The store section holding the NPCs kept with the run.</summary>
        public const string NpcsKey = "npcs";

        /// <summary>The store section holding the herds kept with the run.</summary>
        public const string HerdsKey = "herds";

        /// <summary>Wall-clock time in Unix seconds.</summary>
        public static double Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() / 1000.0;

        /// <summary>The books are per session, so a run in the same process as another never restores the other's NPCs.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Both books are static, so they are emptied per session.
            Book.Clear();
            Herds.Clear();
        }

        /// <summary>Registers the sections once per program, before the first scene loads.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            Stores.Register(new NpcsSection());
            Stores.Register(new HerdsSection());
        }

        /// <summary>Puts a kept copy back onto a fresh NPC, once, by its key. An NPC with no kept copy is left as it is.</summary>
        internal static void Claim(NpcTrack track)
        {
            if (track == null || track.Brain == null) { return; }
            NpcRecord kept = Book.Take(track.Key);
            // No kept copy, or one without parts, leaves the NPC as it was made.
            if (kept?.Parts == null) { return; }
            Put(track.Brain, kept.Parts);
        }

        /// <summary>Each part back, one phase at a time, running the phase's held work after it. A part that fails to load loses what it saved rather than the NPC.</summary>
        private static void Put(NpcBrain brain, JObject parts)
        {
            // One map collects held work through every phase. Parts load from Early to Late, so a
            // part of a later phase finds those of earlier phases loaded, and work held during a
            // phase runs before the next phase starts.
            var holds = new Dictionary<SavePhase, List<Action>>();
            for (SavePhase phase = SavePhase.Early; phase <= SavePhase.Late; phase++)
            {
                using (SaveWorld.Hold(holds))
                {
                    foreach (var part in parts)
                    {
                        ISaved target = Find(brain, part.Key);
                        // Keys with no matching component, or of another phase, are passed over. A
                        // kept part with no component left to take it is dropped without a
                        // warning.
                        if (target == null || target.Phase != phase) { continue; }
                        try { target.Load(part.Value); }
                        catch (Exception e) { Debug.LogWarning($"[net] NPC {brain.name}: its saved {part.Key} did not go back ({e.Message})"); }
                    }
                }
                SaveWorld.RunHeld(holds, phase);
            }
        }

        /// <summary>The part kept under a key: the component type's name, suffixed with the count earlier parts of the same type already used.</summary>
        private static ISaved Find(NpcBrain brain, string key)
        {
            string type = key;
            int skip = 0;
            int at = key.LastIndexOf('~');
            // at > 0 keeps a key starting with '~' whole, and a suffix that is not a number leaves
            // the whole key as the type. "Outfit~1" finds the second Outfit, and "Outfit" finds
            // the first.
            if (at > 0 && int.TryParse(key.Substring(at + 1), out int n))
            {
                skip = n;
                type = key.Substring(0, at);
            }
            // Components are counted in the order GetComponents returns them, which has to be the
            // order RecordOf numbered them in.
            foreach (MonoBehaviour mb in brain.GetComponents<MonoBehaviour>())
            {
                if (mb == null) { continue; }
                if (!(mb is ISaved found)) { continue; }
                if (!Wanted(mb) || PartName(mb) != type) { continue; }
                // With the post-decrement, the component met while skip is zero is the match.
                if (skip-- == 0) { return found; }
            }
            return null;
        }

        /// <summary>Characters of any subclass are keyed as Character; other parts by their type's name.</summary>
        private static string PartName(MonoBehaviour mb) => mb is Character ? nameof(Character) : mb.GetType().Name;

        private static bool Wanted(MonoBehaviour mb)
        {
            // IsInstanceOfType counts subclasses too.
            foreach (Type type in Parts) { if (type.IsInstanceOfType(mb)) { return true; } }
            return false;
        }

        internal static NpcRecord RecordOf(NpcTrack t)
        {
            NpcBrain brain = t.Brain;
            Vector2 at = brain.transform.position;
            var parts = new JObject();
            var seen = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (MonoBehaviour mb in brain.GetComponents<MonoBehaviour>())
            {
                if (mb == null || !(mb is ISaved part) || !Wanted(mb)) { continue; }
                string type = PartName(mb);
                // The first part of a type gets no suffix and later ones get ~1, ~2, as Find
                // expects.
                seen.TryGetValue(type, out int index);
                // The index is taken before saving, so a part that fails to save leaves a gap and
                // later parts keep the numbers Find counts them by.
                seen[type] = index + 1;
                JToken json;
                try { json = part.Save(); }
                catch (Exception e) { Debug.LogWarning($"[net] NPC {brain.name}: its {type} could not be saved ({e.Message})"); continue; }
                // A part that saves nothing is left out, and on load it keeps what the NPC was
                // made with.
                if (json == null || json.Type == JTokenType.Null) { continue; }
                parts[index == 0 ? type : type + "~" + index] = json;
            }
            // Position and liveness are stored beside the parts.
            return new NpcRecord { Key = t.Key, Alive = brain.IsAlive, X = at.x, Y = at.y, Parts = parts };
        }

        /// <summary>The kept NPC records of the run.</summary>
        public static readonly NpcBook Book = new NpcBook();

        /// <summary>The kept herds of the run.</summary>
        public static readonly HerdBook Herds = new HerdBook();

        /// <summary>The components an NPC is saved by.</summary>
        private static readonly Type[] Parts =
        {
            typeof(Character),
            typeof(CharacterStats),
            typeof(CharacterInventory),
            typeof(Outfit),
            typeof(Damagable),
        };

        /// <summary>One store section over the book: records every live tracked NPC with a key while content references are resolved.</summary>
        private sealed class NpcsSection : IStoreSection
        {
            public string Key => NpcsKey;

            public JToken Capture()
            {
                var records = new List<NpcRecord>();
                // Content references are resolved in this scope while the parts save.
                using (SaveWorld.ContentRefs())
                {
                    foreach (NpcTrack track in NpcNet.Tracked)
                    {
                        // Destroyed, keyless and dead NPCs are not kept, so no dead NPC is written
                        // by this section.
                        if (track.Brain == null || string.IsNullOrEmpty(track.Key) || !track.Brain.IsAlive) { continue; }
                        records.Add(RecordOf(track));
                    }
                }
                return NpcStore.Book.Capture(records);
            }

            public void Restore(JToken data, int phase)
            {
                // Records are read only in phase 0, and later phases do nothing.
                if (phase != 0) { return; }
                int restored = NpcStore.Book.Restore(data, out int skip);
                if (skip > 0) { Debug.LogWarning($"[net] npcs: {skip} saved NPC(s) did not read - left out"); }
                // NpcNet is told only when at least one record was read.
                if (restored > 0) { NpcNet.Restored(); }
            }
        }

        /// <summary>The herds section: written only while there are herds, restored in the first phase.</summary>
        private sealed class HerdsSection : IStoreSection
        {
            public string Key => HerdsKey;

            /// <summary>
            /// An empty herd book writes null.
            /// </summary>
            public JToken Capture() => NpcStore.Herds.Count > 0 ? NpcStore.Herds.Capture() : null;

            public void Restore(JToken data, int phase)
            {
                if (phase == 0) { NpcStore.Herds.Restore(data); }
            }
        }
    }

    /// <summary>What the NPC network code keeps per tracked NPC: its parts and what it last saw of them.</summary>
    internal sealed class NpcTrack
    {
        public NpcBrain Brain;
        public NetId Id;
        public string Key;

        /// <summary>Whether this NPC is in the roster.</summary>
        public bool Roster;
        public Visor Visor;
        public Bandaging Bandaging;
        public Dragging Dragging;
        public SpotUser Spot;
        public FallOver Fall;
        public CharacterInventory Inventory;
        public Rigidbody2D Body;

        /// <summary>A signature of what the NPC last held.</summary>
        public int HeldSignature;
        public bool HeldKnown;
        public Character BandagingWho;
        public Bandaging.Tool BandagingTool;
        public bool WasBandaging;
        public UnityEngine.Object DraggingWhat;
        public bool WasDragging;
        public bool DeathTold;
        public bool CorpseAnyway;
        private ProceduralWeapon _weapon;
        private float _weaponCheck;
        private ProceduralWeapon _blowWeapon;
        private int _blowWeaponId;
        public int Blows;
        private Spot _spotKeyOf;
        private uint _spotKey;

        /// <summary><see cref="Time.time"/> the death is seen from, or -1 while it has not been.</summary>
        public float DeadSince = -1f;

        /// <summary>The time of the sample that first showed it dead, or -1.</summary>
        public float SeenDeadAt = -1f;

        /// <summary>How long the corpse has remained on this peer, or -1 while it has not.</summary>
        public float CorpseFor = -1f;

        public NpcTrack(NpcBrain brain)
        {
            Brain = brain;
            Visor = Visor.Movable(brain, true);
            Bandaging = brain.GetComponentInChildren<Bandaging>(true);
            Dragging = brain.GetComponentInChildren<Dragging>(true);
            Spot = brain.GetComponent<SpotUser>();
            Fall = brain.GetComponentInChildren<FallOver>(true);
            Inventory = CharacterInventory.Of(brain);
            Body = brain.rb;
        }

        /// <summary>Whether the brain has not been destroyed.</summary>
        public bool Alive => Brain != null;

        /// <summary>The outfit changed: the held weapon is looked up again on the next call.</summary>
        public void Rearmed() => _weaponCheck = 0f;

        /// <summary>The held weapon, looked up at most every half second unless the cached one is gone, disabled or stowed.</summary>
        public ProceduralWeapon Wielded()
        {
            float now = Time.time;
            // A destroyed weapon still holds a reference but compares equal to null, so it is
            // looked up again at once.
            if (!ReferenceEquals(_weapon, null) && (_weapon == null || !_weapon.enabled || _weapon.Stowed) || now >= _weaponCheck)
            {
                _weaponCheck = now + 0.5f;
                // Without a brain, nothing is looked up and the weapon is null.
                _weapon = Brain != null ? ProceduralWeapon.Wielded(Brain) : null;
            }
            return _weapon;
        }

        /// <summary>Counts swings by the weapon's own attack counter, measured from the value first read on each weapon, so a swapped weapon starts over.</summary>
        public int CountBlows(ProceduralWeapon weapon)
        {
            // No weapon drops the baseline, so taking the same weapon up again starts over from
            // its counter.
            if (weapon == null) { _blowWeapon = null; return Blows; }
            int id = weapon.AttackId;
            // A new weapon's first value is only a baseline and is not counted.
            if (!ReferenceEquals(weapon, _blowWeapon)) { _blowWeapon = weapon; _blowWeaponId = id; return Blows; }
            // Only rises count, so 5 then 8 adds 3. A counter that falls becomes the new baseline
            // without subtracting.
            if (id > _blowWeaponId) { Blows += id - _blowWeaponId; }
            _blowWeaponId = id;
            return Blows;
        }

        /// <summary>A seat's network key, computed again only when the seat changes.</summary>
        public uint SpotKey(Spot spot)
        {
            if (spot == null) { return 0; }
            // The key is cached by reference, so a seat moved after its key was taken keeps the
            // old key until another seat is asked for. FindSpot computes keys the same way.
            if (!ReferenceEquals(spot, _spotKeyOf))
            {
                Vector3 at = spot.transform.position;
                _spotKeyOf = spot;
                _spotKey = SpotKeys.Of(spot.id, at.x, at.y);
            }
            return _spotKey;
        }
    }

    /// <summary>One line an NPC said: who, which line, whether it is urgent and whom it is for.</summary>
    public struct BarkSaid
    {
        public uint Npc;
        public BarkRef Line;

        /// <summary>Whether the line is urgent.</summary>
        public bool Urgent;

        /// <summary>Who the line is for, or zero.</summary>
        public uint Addressee;

        public void Write(BitWriter w)
        {
            // The field order here must match Read.
            w.VarU(Npc);
            Line.Write(w);
            // Urgent goes as a whole byte, and Read looks only at bit 0.
            w.U8((byte)(Urgent ? 1 : 0));
            w.VarU(Addressee);
        }

        public static BarkSaid Read(ref BitReader r)
        {
            return new BarkSaid { Npc = r.VarU(), Line = BarkRef.Read(ref r), Urgent = (r.U8() & 1) != 0, Addressee = r.VarU() };
        }
    }
}
