using System.Collections.Generic;
using static Core.Enums;
using Interaction;
using MyBox;
using Net.Bodies;
using Net.Replication;
using Net.Wire;
using Player;
using Testing;
using UnityEngine;

namespace Net.Npcs
{
    /// <summary>Authority side: bring the roster up, and keep it up.</summary>
    public static class RosterSpawner
    {
        /// <summary>
        /// Minimum gap between this authority's looks around for a roster NPC that is missing.
        /// </summary>
        public const float ReturnLookEvery = 60f;
        /// <summary>
        /// Starts at 0, so the first server frame after a boot or a stop looks for missing NPCs at
        /// once.
        /// </summary>
        private static float _nextReturn;

        /// <summary>
        /// Runs before any scene loads, so static state does not carry over from one play session
        /// to the next when Unity skips its domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Clear();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Removed before it is added, so booting twice never leaves Clear subscribed twice.
            ReplicationRuntime.Stopped -= Clear;
            ReplicationRuntime.Stopped += Clear;
        }

        internal static void Clear()
        {
            Made.Clear();
            ById.Clear();
            Starting.Clear();
            Started.Clear();
            Roster.Clear();
            InRoster.Clear();
            Unmakeable.Clear();
            _nextReturn = 0f;
        }

        /// <summary>
        /// Make whatever of this roster is needed, and remember it. A later call with more entries
        /// adds to the ones already remembered. Returns how many were made.
        /// </summary>
        public static int SpawnAll(IEnumerable<RosterEntry> roster)
        {
            int dealt = 0;
            if (roster == null)
            {
                return 0;
            }
            foreach (RosterEntry entry in roster)
            {
                // Only the first entry with a given Id is remembered. A repeat is still passed to
                // Spawn, where Has keeps it from being made twice.
                if (entry != null && InRoster.Add(entry.Id))
                {
                    Roster.Add(entry);
                }
                // A null entry reaches Spawn too, which returns null for it, so it is not counted.
                if (Spawn(entry) != null)
                {
                    dealt++;
                }
            }
            return dealt;
        }

        /// <summary>
        /// Put this entry's NPC on the row's place: clothed as the cast member, and armed unless
        /// its kit is still to come. Null when nothing is made, including when it is dead or
        /// already here.
        /// </summary>
        public static NpcBrain Spawn(RosterEntry entry)
        {
            // Nothing is marked unmakeable on this path, so Return retries the entry once this
            // machine decides and NPCs are served.
            if (entry == null || !Authority.Decides || !NpcNet.Serving)
            {
                return null;
            }

            // A dead one is not brought back, and one already here is not made twice.
            if (NpcStore.Book.IsDead(entry.Key, NpcStore.Now, true) || Has(entry.Id))
            {
                return null;
            }
            // IndexOf returns ushort.MaxValue when the prefab is not in the table. Return never
            // retries such an entry, though a later SpawnAll still can.
            if (PrefabTable.IndexOf(entry.Prefab) == ushort.MaxValue)
            {
                Debug.LogWarning(string.Format(
                    "[net] roster NPC {0}: no body \"{1}\" in the prefab table", entry.Id, entry.Prefab));
                Unmakeable.Add(entry.Id);
                return null;
            }

            // Read before the body exists. With a saved inventory still pending, the body gets no
            // starting kit and no held items, so the saved kit is not doubled.
            bool kitFirst = NpcStore.Book.HasPending(entry.Key, "CharacterInventory");
            // Facing is in degrees, counted from +x: 90 gives (0, 1) and 180 gives (-1, 0).
            float rad = entry.Facing * Mathf.Deg2Rad;
            NpcSpec spec = new NpcSpec
            {
                Prefab = entry.Prefab,
                Mode = BodyMode.Local,
                At = entry.At,
                Facing = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad)),
                Appearance = Clothes(entry),
            };
            Character body = BodySpawner.SpawnNpc(in spec);
            // Whatever came out that is not an NpcBrain is removed at once, so no stray body is
            // left in the scene.
            if (body is not NpcBrain brain)
            {
                if (body != null)
                {
                    BodySpawner.Remove(body);
                }
                Debug.LogWarning(string.Format(
                    "[net] roster NPC {0}: \"{1}\" is no NPC", entry.Id, entry.Prefab));
                Unmakeable.Add(entry.Id);
                return null;
            }
            if (kitFirst)
            {
                NetBody net = NetBody.Of(brain);
                if (net != null)
                {
                    net.StartingKit = false;
                }
            }
            Shape(brain, entry, armed: !kitFirst);

            if (!string.IsNullOrEmpty(entry.Kit))
            {
                // Seeded with the entry's Look, so the same entry gets the same colours every time
                // it is made.
                Outfitter.Colour(brain.gameObject, NpcKit.Find(entry.Kit),
                    new System.Random(entry.Look), entry.Arms, false);
            }

            // Recorded only once the body is good. Starting holds the frame it was made on, and
            // Replicate waits on that frame.
            Made[brain] = entry;
            ById[entry.Id] = brain;
            Starting[brain] = Time.frameCount;
            return brain;
        }

        /// <summary>Whether this Id is already among the NPCs here.</summary>
        private static bool Has(uint id)
        {
            // Unity's == counts a destroyed brain as null, so a destroyed NPC no longer counts as
            // here and can be made again.
            return ById.TryGetValue(id, out NpcBrain have) && have != null;
        }

        /// <summary>The entry's clothes as an appearance, if it has any.</summary>
        private static byte[] Clothes(RosterEntry entry)
        {
            // Clothes must not be null. An empty list leaves the prefab's own look.
            if (entry.Clothes.Count == 0)
            {
                return null;
            }
            AppearanceData look = new AppearanceData
            {
                IsNpc = true,
                Name = entry.Name,
                RosterId = entry.Id,
                Speaker = entry.Speaker,
            };
            foreach (string path in entry.Clothes)
            {
                ContentId content = NetContent.Of(path);
                if (content.IsNone)
                {
                    Debug.LogWarning(string.Format(
                        "[net] roster NPC {0}: no clothing \"{1}\" in the content index", entry.Id, path));
                    // An unknown piece is skipped. If every piece is skipped, no appearance is
                    // sent at all.
                    continue;
                }
                look.Worn.Add(new WornPiece { Content = content });
            }
            return look.Worn.Count > 0 ? AppearanceCodec.ToBytes(look) : null;
        }

        /// <summary>
        /// What a man is, when he is put down: his name, faction, side, home, bark role, speaker,
        /// what he is holding if he is armed here, and his schedule.
        /// </summary>
        private static void Shape(NpcBrain brain, RosterEntry entry, bool armed)
        {
            if (!string.IsNullOrEmpty(entry.Name))
            {
                brain.name = entry.Name;
            }
            // A faction name that does not parse leaves the prefab's faction as it was.
            if (System.Enum.TryParse(entry.Faction, out Faction faction))
            {
                brain.faction = faction;
            }
            brain.sideId = entry.Side ?? "";
            brain.wanderRadius = entry.Wander;
            brain.SetHome(entry.At);
            if (!string.IsNullOrEmpty(entry.BarkRole))
            {
                brain.barkRole = entry.BarkRole;
            }
            Speak(brain, entry.Speaker);

            // Held items only when armed here; otherwise the kit comes later.
            GameObject weapon = armed ? Prefab(entry.Weapon, entry.Id) : null;
            GameObject off = armed ? Prefab(entry.OffHand, entry.Id) : null;
            List<GameObject> carried = new List<GameObject>();
            if (armed)
            {
                foreach (string path in entry.Carried)
                {
                    GameObject held = Prefab(path, entry.Id);
                    if (held != null)
                    {
                        carried.Add(held);
                    }
                }
            }
            // StartArmed is added only when at least one item resolved. It starts with the items
            // not in hand.
            if (weapon != null || off != null || carried.Count > 0)
            {
                StartArmed arms = brain.gameObject.AddComponent<StartArmed>();
                arms.weapon = weapon;
                arms.offHand = off;
                arms.carried = carried.ToArray();
                arms.inHand = false;
            }

            // An empty schedule leaves whatever schedule the prefab came with.
            if (entry.Schedule.Count > 0)
            {
                Day(brain, entry);
            }
        }

        /// <summary>One of an entry's items, as the prefab it is. Null and a word if it is not there.</summary>
        private static GameObject Prefab(string id, uint who)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            GameObject item = NetContent.Prefab(NetContent.Of(id));
            if (item == null)
            {
                Debug.LogWarning(string.Format(
                    "[net] roster NPC {0}: no prefab \"{1}\" in the content index", who, id));
            }
            return item;
        }

        /// <summary>Give an entry's day to its NPC, replacing whatever it had.</summary>
        private static void Day(NpcBrain brain, RosterEntry entry)
        {
            if (!brain.TryGetComponent(out NpcSchedule day))
            {
                day = brain.gameObject.AddComponent<NpcSchedule>();
            }
            // Replaces, not appends. Blocks of an unknown type are dropped.
            day.blocks.Clear();
            foreach (RosterBlock block in entry.Schedule)
            {
                ScheduleActivity activity = Activity(block);
                if (activity == null)
                {
                    continue;
                }
                day.blocks.Add(new NpcSchedule.Block
                {
                    name = block.Type,
                    start = block.Start,
                    activity = activity,
                });
            }
        }

        /// <summary>One block as its activity. Null when it is not one it knows.</summary>
        private static ScheduleActivity Activity(RosterBlock b)
        {
            // When the name does not parse, facing is left at default(Dir).
            System.Enum.TryParse(b.Facing, out Dir facing);
            switch (b.Type)
            {
                case "stand":
                    return new StandActivity { place = b.At, facing = facing };
                case "guard":
                    return new GuardActivity { place = b.At, facing = facing };
                case "wander":
                    return new WanderActivity { place = b.At, radius = b.Radius };
                case "patrol":
                    PatrolActivity patrol = new PatrolActivity();
                    patrol.points.AddRange(b.Points);
                    return patrol;
                case "inside":
                    return new InsideActivity { door = b.At };
                case "free":
                    return new FreeActivity { atPlace = true, place = b.At };
                case "spot":
                    Spot spot = SpotById(b.Spot);
                    // A spot id that matches no loaded spot falls back to standing at the block's
                    // place.
                    return spot != null
                        ? new UseSpotActivity { spot = spot }
                        : new StandActivity { place = b.At, facing = facing };
            }
            return null;
        }

        /// <summary>The loaded spot with this id. Null when there is none.</summary>
        private static Spot SpotById(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            // A linear walk. When ids repeat, the first spot in Spot.All wins.
            foreach (Spot spot in Spot.All)
            {
                if (spot != null && spot.id == id)
                {
                    return spot;
                }
            }
            return null;
        }

        /// <summary>
        /// Give a body a dialogue speaker under this name, adding one if it has none.
        /// </summary>
        public static void Speak(Character body, string speaker)
        {
            if (body == null || string.IsNullOrEmpty(speaker))
            {
                return;
            }
            // Inactive children count too, so an existing speaker is reused instead of a second
            // one being added.
            Dialogue.DialogueSpeaker sp = body.GetComponentInChildren<Dialogue.DialogueSpeaker>(true);
            if (sp == null)
            {
                sp = body.gameObject.AddComponent<Dialogue.DialogueSpeaker>();
            }
            sp.speakerName = speaker;
        }

        /// <summary>
        /// The roster Id of this NPC, when it is one the authority made. 0 for any other.
        /// </summary>
        public static uint RosterIdOf(NpcBrain brain)
        {
            return brain != null && Made.TryGetValue(brain, out RosterEntry entry) ? entry.Id : 0;
        }

        /// <summary>
        /// Whether this NPC is one this authority made from the roster.
        /// </summary>
        public static bool Spawning(NpcBrain brain)
        {
            return brain != null && Made.ContainsKey(brain);
        }

        /// <summary>The NPCs this authority has put down, and the entry each came from.</summary>
        private static readonly Dictionary<NpcBrain, RosterEntry> Made = new Dictionary<NpcBrain, RosterEntry>();

        /// <summary>
        /// The same, by Id. Cheaper than walking <c>Made</c> when asked after one. Entries are
        /// pruned with Made.
        /// </summary>
        private static readonly Dictionary<uint, NpcBrain> ById = new Dictionary<uint, NpcBrain>();

        /// <summary>
        /// NPCs put down here, with the frame they were made on, waiting to be handed to
        /// replication a few frames later.
        /// </summary>
        private static readonly Dictionary<NpcBrain, int> Starting = new Dictionary<NpcBrain, int>();
        private static readonly List<NpcBrain> Started = new List<NpcBrain>();

        /// <summary>Every roster entry of the scene, in the order they were handed in.</summary>
        private static readonly List<RosterEntry> Roster = new List<RosterEntry>();

        /// <summary>Their Ids, so a later call can add to the roster without duplicating it.</summary>
        private static readonly HashSet<uint> InRoster = new HashSet<uint>();

        /// <summary>
        /// Entries that could not be made, and are not retried.
        /// </summary>
        private static readonly HashSet<uint> Unmakeable = new HashSet<uint>();

        /// <summary>NPCs that are gone, collected while iterating <c>Made</c>, for the prune below.</summary>
        private static readonly List<NpcBrain> Gone = new List<NpcBrain>();
        private static readonly List<uint> GoneIds = new List<uint>();

        /// <summary>Called from the server frame: bring the roster up, and keep it up.</summary>
        internal static void ServerFrame()
        {
            // Runs every frame, ahead of the once-a-minute gate below.
            if (Starting.Count > 0)
            {
                Replicate();
            }

            // Gated on unscaled time, so the pace does not follow the time scale.
            float now = Time.unscaledTime;
            if (now < _nextReturn)
            {
                return;
            }
            // The next look is scheduled before pruning and respawning, so a slow or failing
            // Return does not make it run again on the next frame.
            _nextReturn = now + ReturnLookEvery;
            Prune();
            if (Roster.Count > 0 && NpcNet.Serving)
            {
                Return();
            }
        }

        /// <summary>
        /// Hand the NPCs made at least two frames ago to replication, with a binding to their body
        /// and roster Id, and their key.
        /// </summary>
        private static void Replicate()
        {
            Started.Clear();
            int frame = Time.frameCount;
            foreach (KeyValuePair<NpcBrain, int> pair in Starting)
            {
                NpcBrain brain = pair.Key;
                if (brain == null)
                {
                    // A destroyed brain is dropped from Starting without ever being tracked.
                    Started.Add(brain);
                    continue;
                }
                // Give the new body a couple of frames, and wait until it is active.
                if (frame >= pair.Value + 2 && brain.isActiveAndEnabled && Made.TryGetValue(brain, out RosterEntry entry))
                {
                    Started.Add(brain);
                    ushort body = PrefabTable.IndexOf(entry.Prefab);
                    NpcNet.Track(brain, Binding.Body(body, entry.Id), entry.Key);
                }
            }
            // Removed after the walk, because a Dictionary cannot change while it is being
            // enumerated.
            foreach (NpcBrain brain in Started)
            {
                Starting.Remove(brain);
            }
        }

        /// <summary>
        /// Put down again every roster NPC that is not here, skipping the ones that cannot be made.
        /// </summary>
        private static void Return()
        {
            // Spawn never adds to Roster, so the list cannot grow during this loop. Dead entries
            // are skipped inside Spawn.
            for (int i = 0; i < Roster.Count; i++)
            {
                RosterEntry entry = Roster[i];
                if (Unmakeable.Contains(entry.Id) || Has(entry.Id))
                {
                    continue;
                }
                Spawn(entry);
            }
        }

        /// <summary>Drop NPCs destroyed by someone else's hand, so the map does not grow for ever.</summary>
        private static void Prune()
        {
            Gone.Clear();
            GoneIds.Clear();
            // Destroyed brains are collected first and removed afterwards, because Made cannot
            // change during enumeration.
            foreach (NpcBrain brain in Made.Keys)
            {
                if (brain == null)
                {
                    Gone.Add(brain);
                }
            }
            foreach (NpcBrain brain in Gone)
            {
                Made.Remove(brain);
            }
            foreach (KeyValuePair<uint, NpcBrain> pair in ById)
            {
                if (pair.Value == null)
                {
                    GoneIds.Add(pair.Key);
                }
            }
            foreach (uint id in GoneIds)
            {
                ById.Remove(id);
            }
        }
    }
}
