using System;
using System.Collections;
using System.Collections.Generic;
using Animals;
using static Core.Enums;
using Newtonsoft.Json.Linq;
using Net;
using Net.Bodies;
using Net.Items;
using Net.Npcs;
using Net.Replication;
using Net.Sync;
using Net.Wire;
using RP.Build;
using RP.Camp;
using UnityEngine;
using Player;
using Saving;
using World;

namespace Zenrilin
{
    /// <summary>
    /// The world's bookkeeping for its own game. Everything Zenrilin made is kept,
    /// so the book can be saved; everything else is found again through the
    /// same replicated identity the rest of multiplayer uses, or, with nobody
    /// hosting, through an identity of its own.
    /// </summary>
    public sealed class ZenrilinWorld : MonoBehaviour
    {
        /// <summary>The catalogue being laid out, built once.</summary>
        public static readonly ZenrilinPalette Palette = new ZenrilinPalette();

        /// <summary>
        /// Destroyed units compare null under Unity's ==, and Update drops them each frame.
        /// </summary>
        private static readonly List<ZenrilinUnit> Made = new List<ZenrilinUnit>();
        /// <summary>
        /// Beasts, items and things with the record to make them again; checked by Still every 120
        /// frames.
        /// </summary>
        private static readonly List<(ZenrilinSpawn what, GameObject body)> MadeThings =
            new List<(ZenrilinSpawn, GameObject)>();
        /// <summary>
        /// Records read from the book and not yet made again.
        /// </summary>
        private static readonly List<ZenrilinSpawn> Waiting = new List<ZenrilinSpawn>();
        private static uint _nextSerial = 1;
        /// <summary>
        /// Online ids for people made here, one per person, counting up from FirstId.
        /// </summary>
        private static uint _nextId = FirstId;
        private static ZenrilinWorld _runner;
        private static bool _thingsListed;
        /// <summary>
        /// The first id handed out online; it is reset only with the other statics.
        /// </summary>
        private const uint FirstId = 2_063_597_568u;
        /// <summary>
        /// How near a thing or fire must lie to a person taken to go with them; compared squared in
        /// Among, so within 9.
        /// </summary>
        private const float AmongReach = 3f;

        // With nobody hosting there is no protocol to give these ids, so the
        // game keeps its own, well clear of those ever asked for online.
        private static readonly Dictionary<uint, GameObject> OfflineIds = new Dictionary<uint, GameObject>();
        /// <summary>
        /// Kept in step with OfflineIds; Tidy and Delete remove from both.
        /// </summary>
        private static readonly Dictionary<GameObject, uint> OfflineOf = new Dictionary<GameObject, uint>();
        /// <summary>
        /// Starts at 1 so that 0 stays free: IdOf gives 0 for nothing and Find gives nothing for 0.
        /// </summary>
        private static uint _nextOffline = 1;

        /// <summary>
        /// Who drives each person taken over through Pilot.
        /// </summary>
        private static readonly Dictionary<Character, ICharacterDriver> Piloted =
            new Dictionary<Character, ICharacterDriver>();

        /// <summary>
        /// SubsystemRegistration runs at the start of every play session, before any scene loads,
        /// so with domain reload off nothing carries over from the last one.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Made.Clear();
            MadeThings.Clear();
            Waiting.Clear();
            OfflineIds.Clear();
            OfflineOf.Clear();
            _nextOffline = 1;
            _nextSerial = 1;
            _nextId = FirstId;
            _runner = null;
            _thingsListed = false;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Registered before any scene loads, so the section is there when a world is restored.
            Stores.Register(new Section());
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Run()
        {
            // Only one runner is made; it outlives scene loads.
            if (_runner != null) return;
            var go = new GameObject("Zenrilin World");
            UnityEngine.Object.DontDestroyOnLoad(go);
            _runner = go.AddComponent<ZenrilinWorld>();
        }

        /// <summary>
        /// Whether this machine decides what happens in the world: always
        /// with nobody hosting, otherwise only where the authority sits.
        /// </summary>
        public static bool Decides =>
            !Authority.Online || Authority.Decides;

        private void Update()
        {
            // The net frame runs on every machine; what follows only where this one decides.
            ZenrilinNet.ServerFrame();
            if (!Decides) return;

            ZenrilinTriggerWorld.Tick();

            // With nobody hosting there are no Spawned callbacks telling
            // anything lost to the world, so do that here.
            if (!Authority.Online && Time.frameCount % 600 == 0 && OfflineIds.Count > 0)
                Tidy();

            // What the book held is put back one at a time, once the people
            // are being served and the level has had time to settle.
            if (Waiting.Count > 0
                && (!Authority.Online || NpcNet.Serving)
                && Time.timeSinceLevelLoad > 8f)
            {
                // One record per frame, taken from the end; records come back in the reverse of
                // the order the book read them.
                var again = Waiting[Waiting.Count - 1];
                Waiting.RemoveAt(Waiting.Count - 1);
                MakeAgain(again);
            }

            // What Zenrilin made that has since gone is dropped from the book.
            for (int i = Made.Count - 1; i >= 0; i--)
            {
                if (Made[i] == null) Made.RemoveAt(i);
            }

            // And the same for things set down that no longer lie about.
            if (Time.frameCount % 120 == 0)
            {
                for (int i = MadeThings.Count - 1; i >= 0; i--)
                {
                    if (!Still(MadeThings[i].body)) MadeThings.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// The definitions that may be set down in a world, put in the place
        /// anything of their kind is put. Only in play, and only once; and a
        /// catalogue that does not load loses nothing already there.
        /// </summary>
        public static void ListThings()
        {
            // The flag is set before loading, so a missing catalogue is not tried again.
            if (_thingsListed) return;
            _thingsListed = true;

            var catalog = Resources.Load<ContentCatalog>("ContentCatalog");
            if (catalog == null) return;

            foreach (var entry in catalog.entries)
            {
                // Entries without an asset or an id are passed over.
                if (entry.asset == null || string.IsNullOrEmpty(entry.id)) continue;
                if (entry.asset is ItemData item)
                    Palette.AddThing(ZenrilinPalette.Kind.Item, entry.id, item.name);
                else if (entry.asset is GameObject body && entry.id.StartsWith("thing/", StringComparison.Ordinal))
                {
                    // Of the things, only weapons and armour are listed.
                    if (body.GetComponentInChildren<WeaponPickup>(true) != null
                        || body.GetComponentInChildren<ProceduralWeapon>(true) != null)
                        Palette.AddThing(ZenrilinPalette.Kind.Weapon, entry.id, body.name);
                    else if (body.GetComponentInChildren<ArmorPiece>(true) != null)
                        Palette.AddThing(ZenrilinPalette.Kind.Armour, entry.id, body.name);
                }
            }
        }

        /// <summary>How many people Zenrilin made are still kept.</summary>
        public static int Count => Made.Count;

        /// <summary>The identity the rest of multiplayer knows this one by.</summary>
        public static uint IdOf(Component c)
        {
            // Nothing has id 0, which Find turns back into nothing.
            if (c == null) return 0;

            if (Authority.Online)
            {
                // People and horses have their own identities; everything
                // else already travels under a replicated one.
                switch (c)
                {
                    case Character ch: return NpcNet.IdOfAny(ch);
                    case Horse horse: return HorseNet.IdOf(horse).Value;
                    default: return NetEntities.IdOf(c.gameObject).Value;
                }
            }

            var go = c.gameObject;
            // Offline the same object always gets the same id; a new one takes the next number.
            if (OfflineOf.TryGetValue(go, out var id)) return id;
            id = _nextOffline++;
            OfflineOf[go] = id;
            OfflineIds[id] = go;
            return id;
        }

        // What left the game is dropped from the offline books, so neither
        // grows without end.
        private static void Tidy()
        {
            var dead = new List<uint>();
            // Dead ids are gathered first and removed after, since a Dictionary cannot be changed
            // while it is enumerated.
            foreach (var pair in OfflineIds)
            {
                if (pair.Value == null) dead.Add(pair.Key);
            }
            foreach (var id in dead) OfflineIds.Remove(id);

            var gone = new List<GameObject>();
            foreach (var go in OfflineOf.Keys)
            {
                // A destroyed GameObject compares equal to null through Unity's own ==, yet it
                // still serves as its key, so it can be removed by it.
                if (go == null) gone.Add(go);
            }
            foreach (var go in gone) OfflineOf.Remove(go);
        }

        /// <summary>What an identity names here, body or thing.</summary>
        public static GameObject Find(uint id)
        {
            if (id == 0) return null;
            if (Authority.Online) return NetEntities.Find(new NetId(id));
            // An id whose object has been destroyed finds nothing.
            return OfflineIds.TryGetValue(id, out var go) && go != null ? go : null;
        }

        /// <summary>A person named by identity, if it still stands.</summary>
        public static Character CharacterOf(uint id)
        {
            var go = Find(id);
            return go != null ? go.GetComponentInChildren<Character>() : null;
        }

        /// <summary>Set one thing down; the reason why, if it could not be.</summary>
        public static string Spawn(in ZenrilinSpawnAsk a, List<uint> made)
        {
            ListThings();
            var entry = Palette.Find(a.Entry);
            // Past this check entry is used with no null test, so a nonnull entry comes with a
            // null reason.
            var given = ZenrilinCheck.Spawn(in a, Made.Count + MadeThings.Count, Bounds, entry);
            if (given != null) return given;

            switch (entry.Kind)
            {
                case ZenrilinPalette.Kind.Person:
                {
                    var facing = Facing(a.Facing);
                    // Holds only the people actually made.
                    var mine = new List<uint>(a.Count);
                    for (int i = 0; i < a.Count; i++)
                    {
                        // Body by body, each on its own spot in the file and
                        // with a look of its own.
                        var at = Placed(a.At + ZenrilinOrders.Offset(i, a.Count, facing), 1.5f);
                        var brain = Make(new ZenrilinSpawn
                        {
                            Serial = _nextSerial++,
                            Entry = entry.Id,
                            Name = entry.Label,
                            Kit = ZenrilinPalette.KitOf(a.Kit) ?? entry.Kit,
                            Side = ZenrilinPalette.SideOf(a.Side) ?? entry.Side,
                            Faction = Faction(a.Faction),
                            Arms = Arms(a.Arms, a.Faction),
                            Tier = a.Tier,
                            Look = UnityEngine.Random.Range(1, int.MaxValue),
                            At = at,
                            Facing = a.Facing,
                        });
                        if (brain != null) mine.Add(IdOf(brain));
                    }
                    // The caller may pass null and get no ids back.
                    made?.AddRange(mine);

                    // Told what to do at once, unless the order wants somebody
                    // to go for, which a fresh spawn has none of.
                    if (a.Order != ZenrilinOrder.None
                        && a.Order != ZenrilinOrder.Attack
                        && a.Order != ZenrilinOrder.Follow && mine.Count > 0)
                    {
                        // The order goes through Order, so its own checks still apply.
                        Order(a.Order, mine, a.OrderAt, 0, facing);
                    }
                    return null;
                }

                case ZenrilinPalette.Kind.Fire:
                    return MakeFire(a.At);

                case ZenrilinPalette.Kind.Beast:
                {
                    // Horses come one by one; a herd already holds several
                    // heads, so fewer of those are made.
                    int heads = Mathf.Min((int)a.Count, entry.Beast == "horse" ? 12 : 3);
                    for (int i = 0; i < heads; i++)
                    {
                        var rec = new ZenrilinSpawn
                        {
                            Serial = _nextSerial++,
                            Kind = "beast",
                            Entry = entry.Beast,
                            Name = entry.Label,
                            Look = UnityEngine.Random.Range(1, int.MaxValue),
                            // Several of a kind are spaced the way a keeper
                            // would put them, not stacked where it stood.
                            At = Placed(a.At + ZenrilinOrders.Offset(i, a.Count, Vector2.down) * 3f, 2f),
                        };
                        var go = MakeBeast(rec.Entry, rec.At, rec.Look);
                        if (go != null)
                        {
                            // Kept with its record so the beast is saved and made again.
                            MadeThings.Add((rec, go.gameObject));
                            // A horse is the one beast with an identity to
                            // return, so the caller can keep it close.
                            if (entry.Beast == "horse") made?.Add(IdOf(go));
                        }
                    }
                    return null;
                }

                case ZenrilinPalette.Kind.Item:
                    // One stack of Count, not Count stacks; MakeThing lifts a zero or negative
                    // Count to 1.
                    return MakeThing(new ZenrilinSpawn
                    {
                        Serial = _nextSerial++,
                        Kind = "item",
                        Content = entry.Content,
                        Name = entry.Label,
                        Count = a.Count,
                        At = a.At,
                    }) != null ? null : "It could not be made.";

                default:
                {
                    // Anything else is a thing of the game, each set a little
                    // apart from the rest.
                    if (Content.Prefab(entry.Content) == null) return "No such thing.";
                    for (int i = 0; i < a.Count; i++)
                    {
                        MakeThing(new ZenrilinSpawn
                        {
                            Serial = _nextSerial++,
                            Kind = "thing",
                            Content = entry.Content,
                            Name = entry.Label,
                            At = a.At + ZenrilinOrders.Offset(i, a.Count, Vector2.down) * 0.6f,
                        });
                    }
                    return null;
                }
            }
        }

        /// <summary>
        /// What of Zenrilin's making goes with the named, written as records so it
        /// can be set down again: the named people, what lies among them, and
        /// the fires burning close by.
        /// </summary>
        public static void Compose(IReadOnlyList<uint> ids, List<ZenrilinSpawn> into)
        {
            // The list is emptied first; with no ids it stays empty.
            into.Clear();
            if (ids == null) return;

            var picked = new HashSet<uint>(ids);
            var spots = new List<Vector2>();

            foreach (var zu in Made)
            {
                if (zu == null || zu.Record == null) continue;
                // Only living people who were named are taken.
                if (zu.Body is NpcBrain brain && brain.IsAlive && picked.Contains(IdOf(brain)))
                {
                    var rec = zu.Capture();
                    into.Add(rec);
                    spots.Add(rec.At);
                }
            }

            // Each thing taken adds its own spot, so a thing beside one already taken comes along
            // too, but only if it lies later in the list.
            foreach (var (what, body) in MadeThings)
            {
                // The limit of 48 holds for things and fires only; the people named are all taken
                // before it.
                if (into.Count >= 48 || !Still(body)) continue;
                var at = Where(body);
                var horse = body.GetComponent<Horse>();
                if ((horse != null && picked.Contains(IdOf(horse))) || Among(spots, at))
                {
                    var copy = what.Copy();
                    copy.At = at;
                    into.Add(copy);
                    spots.Add(at);
                }
            }

            // With nobody taken, or no camp, no fires are sought.
            if (spots.Count == 0 || !Campfires.Active) return;

            // Centre and reach of the group: spots at (0,0) and (4,0) give centre (2,0) and reach
            // 2, so fires are sought within 2 + 3 = 5.
            var centre = Vector2.zero;
            foreach (var spot in spots) centre += spot;
            centre /= spots.Count;

            float reach = 0f;
            foreach (var spot in spots) reach = Mathf.Max(reach, Vector2.Distance(spot, centre));

            var fires = new List<CampfireState>();
            Campfires.LitNear(centre, reach + AmongReach, fires);
            foreach (var fire in fires)
            {
                // Hearths are never taken; a fire's record holds only its entry and spot.
                if (fire != null && into.Count < 48 && !CampBook.IsHearthId(fire.Id))
                    into.Add(new ZenrilinSpawn { Entry = "fire", At = new Vector2(fire.X, fire.Y) });
            }
        }

        private static bool Among(List<Vector2> spots, Vector2 at)
        {
            foreach (var spot in spots)
            {
                if ((spot - at).sqrMagnitude <= AmongReach * AmongReach) return true;
            }
            return false;
        }

        // ---------------------------------------------------------------
        // Fires, factions and arms
        // ---------------------------------------------------------------

        private static string MakeFire(Vector2 at)
        {
            if (!Campfires.Active) return "Fires are laid only where the camp is on.";
            var body = new FireBag();
            var when = Campfires.Now;
            // The FireBag supplies the firewood, so nobody's stores are touched.
            var hearth = Campfires.Book.Lay(body, 0, "Firewood", at.x, at.y, when,
                new WorldGround(null), out var reason,
                Builds.ForFires());
            if (hearth == null) return reason ?? "No fire could be laid there.";
            // Lit at the same moment it was laid.
            Campfires.Book.Light(hearth, body, when, 0f);
            Campfires.Tell(hearth);
            return null;
        }

        private static string Faction(string id)
        {
            // An empty string stands for no faction, also when the faction is unknown or factions
            // are off.
            if (string.IsNullOrEmpty(id) || !Modes.Rp.FactionWorld.Active) return "";
            return Modes.Rp.FactionWorld.Book.Get(id) == null ? "" : id;
        }

        private static string Arms(string arms, string faction)
        {
            // Its own choice is taken first, as it is for any other body;
            // otherwise the faction's own, where there is such a faction.
            if (!string.IsNullOrEmpty(arms) && HeraldryCatalog.Of(arms) != null) return arms;
            // A faction's arms are used only when Faction finds that faction.
            return string.IsNullOrEmpty(Faction(faction)) ? "" : Threats.ArmsOf(faction) ?? "";
        }

        // ---------------------------------------------------------------
        // Where things go
        // ---------------------------------------------------------------

        private static Vector2 Facing(float degrees)
        {
            float rad = degrees * Mathf.Deg2Rad;
            var f = new Vector2(Mathf.Cos(rad), Mathf.Sin(rad));
            // Cos and sin of any finite angle give a vector of length 1 (90° gives (0, 1)), so
            // this test only fails for a NaN or infinite angle, which then faces down.
            return f.sqrMagnitude > 0.01f ? f : Vector2.down;
        }

        private static Vector2 Placed(Vector2 want, float radius)
        {
            // Where no spot can be found, the wanted one is used as it is.
            return Core.NavGrid.Place(want, radius, out var spot) ? spot : want;
        }

        /// <summary>The ground Zenrilin may put things down and step them back onto.</summary>
        public static Rect Bounds => Modes.GameModes.Current?.SimBounds ?? default;

        // ---------------------------------------------------------------
        // People
        // ---------------------------------------------------------------

        /// <summary>Stand one person up from the record the book keeps.</summary>
        private static NpcBrain Make(ZenrilinSpawn rec)
        {
            var kit = NpcKit.Find(rec.Kit);
            // An unknown kit makes nobody.
            if (kit == null) return null;

            // Any side other than Bandit or Civilian is Soldier.
            var side = rec.Side switch
            {
                "Bandit" => Core.Enums.Faction.Bandit,
                "Civilian" => Core.Enums.Faction.Civilian,
                _ => Core.Enums.Faction.Soldier,
            };

            // Tier is clamped to the table: with four tiers, 9 picks the last.
            var tier = ZenrilinPalette.Tiers[Mathf.Clamp((int)rec.Tier, 0, ZenrilinPalette.Tiers.Length - 1)];
            var facing = Facing(rec.Facing);
            // An empty arms string becomes null, meaning none.
            var arms = string.IsNullOrEmpty(rec.Arms) ? null : rec.Arms;

            NpcBrain brain;
            if (Authority.Online)
            {
                var order = new NpcMaker.Order
                {
                    Name = rec.Name,
                    Kit = rec.Kit,
                    Arms = arms,
                    Side = side,
                    Id = _nextId++,
                    Look = rec.Look,
                    Born = b => Shape(b, tier),
                };
                brain = NpcMaker.Make(in order, rec.At, facing);
                if (brain == null) return null;

                // Only a kit that shows its own bearing is dressed in the
                // arms here; one a faction keeps is dressed by the faction.
                if (arms != null && kit.bearsArms && string.IsNullOrEmpty(rec.Faction))
                {
                    Liveried.Bear(brain, arms, true, false);
                    // And told again a moment on, or the dress only reaches a
                    // body copied since it was added.
                    _runner?.StartCoroutine(TellAgain(brain));
                }
            }
            else
            {
                var prefab = PrefabTable.Get("body/NPC");
                if (prefab == null) return null;

                var house = BodyKit.Make(prefab, rec.At);
                brain = house.GetComponent<NpcBrain>();
                if (brain == null)
                {
                    // The parent is destroyed where there is one, so no empty shell is left.
                    UnityEngine.Object.Destroy(house.transform.parent != null
                        ? house.transform.parent.gameObject : house);
                    return null;
                }

                brain.faction = side;
                // Cleared here; a faction sets it again below.
                brain.sideId = "";
                Shape(brain, tier);
                Outfitter.Dress(brain, kit, arms, rec.Look, false);
                // Shaped and dressed before it wakes.
                BodyKit.Wake(house);
                brain.SetFacingOverride(facing);
            }

            brain.name = rec.Name;
            brain.SetHome(rec.At);

            // With a faction to its name, the faction enlists it and keeps it.
            if (!string.IsNullOrEmpty(rec.Faction))
            {
                brain.sideId = rec.Faction;
                Modes.Rp.FactionWorld.Enlist(brain, rec.Faction);
            }

            // Kept within 18 of where it was made.
            var post = brain.gameObject.AddComponent<HomePost>();
            post.At = rec.At;
            post.Range = 18f;

            var zu = ZenrilinUnit.On(brain);
            // Only units with a record are saved, composed or marked as made.
            zu.Record = rec;
            Made.Add(zu);
            return brain;
        }

        private static IEnumerator TellAgain(NpcBrain brain)
        {
            // A moment later, so the dress reaches everyone who has the body.
            yield return new WaitForSeconds(1.5f);
            if (brain != null)
            {
                var id = NpcNet.IdOf(brain);
                // A body with no net id is not touched.
                if (!id.IsNone) NetEntities.Touch(id);
            }
        }

        private static void Shape(NpcBrain brain, ZenrilinPalette.Tier t)
        {
            brain.setSkill = true; brain.skillLevel = t.Skill;
            brain.setCourage = true; brain.courageLevel = t.Courage;
            brain.aggression = t.Aggression;
            brain.discipline = t.Discipline;
            brain.awareness = t.Awareness;
            brain.loyalty = t.Loyalty;
            brain.chivalry = t.Chivalry;
            brain.variety = t.Variety;
        }

        // ---------------------------------------------------------------
        // Things
        // ---------------------------------------------------------------

        /// <summary>Put one item or thing down; null where there is no such.</summary>
        private static GameObject MakeThing(ZenrilinSpawn rec)
        {
            GameObject go;
            if (rec.Kind == "item")
            {
                var def = Content.Item(rec.Content);
                go = def != null
                    ? WorldItems.Spawn(def, Mathf.Max(1, rec.Count), rec.At, default, default)
                    : null;
            }
            else
            {
                var prefab = Content.Prefab(rec.Content);
                go = prefab != null ? WorldItems.SpawnThing(prefab, rec.At, default, null) : null;
            }
            if (go != null) MadeThings.Add((rec, go));
            return go;
        }

        /// <summary>Something set down is still lying about as it was put.</summary>
        private static bool Still(GameObject go)
        {
            // Something inactive counts as gone.
            if (go == null || !go.activeInHierarchy) return false;
            if (go.TryGetComponent<SwineHerd>(out var pigs))
                return pigs.members.Exists(m => m != null);
            if (go.TryGetComponent<GrazerFlock>(out var grazers))
                return grazers.members.Exists(m => m != null);
            if (go.TryGetComponent<FowlFlock>(out var fowl))
                return fowl.members.Exists(m => m != null);
            // A pickup taken up is the game's doing and no longer Zenrilin's; one
            // merely standing on the ground still is.
            return !go.TryGetComponent<WeaponPickup>(out var p) || !p.IsEquipped;
        }

        /// <summary>Put something set down back where it was left.</summary>
        private static void MakeAgain(ZenrilinSpawn rec)
        {
            if (rec.Kind == "beast")
            {
                var again = MakeBeast(rec.Entry, rec.At, rec.Look);
                if (again != null) MadeThings.Add((rec, again.gameObject));
                return;
            }
            if (rec.Kind == "item" || rec.Kind == "thing") { MakeThing(rec); return; }

            // Records with no beast, item or thing kind are people.
            var brain = Make(rec);
            // A person comes back with the order he was last given, unless
            // he was given none or only his routine.
            if (brain == null || rec.Order == ZenrilinOrder.None || rec.Order == ZenrilinOrder.Routine) return;

            // The one who gave the order is looked up by account, where
            // there was one.
            Character leader = null;
            if (!string.IsNullOrEmpty(rec.OrderOf))
            {
                // The leader is whoever now holds that account's body.
                var slot = Net.Roster.ByAccount(rec.OrderOf);
                leader = slot?.Body;
            }

            // A man set on another, no longer on the ground, calls it off.
            var order = rec.Order;
            // Follow and Attack need somebody; without one they become Hold.
            if ((order == ZenrilinOrder.Follow || order == ZenrilinOrder.Attack) && leader == null)
                order = ZenrilinOrder.Hold;
            // Planned as a lone body, first of one, with nobody to go for, from where it was made.
            var plan = ZenrilinOrders.Plan(order, rec.OrderAt, 0,
                0, 1, rec.At, Facing(rec.Facing));
            ZenrilinUnit.On(brain).Apply(order, in plan, leader, rec.OrderAt, 0, 1);
        }

        /// <summary>Stand one beast up from the record the book keeps of it.</summary>
        private static Component MakeBeast(string beast, Vector2 at, int seed)
        {
            // Zero means no look was kept, so a fresh nonzero one is rolled; the same nonzero seed
            // always gives the same horse and the same herd seed.
            seed = seed != 0 ? seed : UnityEngine.Random.Range(1, int.MaxValue);
            switch (beast)
            {
                case "horse":
                {
                    // Laid the same way the herd is, and carried to all who come -
                    // with or without a host, since the same record serves both.
                    var look = new HorseLook();
                    // A System.Random seeded from the record gives the same horse every time the
                    // same look comes back.
                    Alpha.HorseDice.Roll(look, new System.Random(seed));
                    Alpha.RandomHorse.ToSheets(look);
                    if (Authority.Online)
                        return HorseNet.Spawn(at, look, UnityEngine.Random.Range(0f, 360f), 0.6f, 0);
                    return Alpha.RandomHorse.Make(PrefabTable.Get("horse/Horse"), at, 0.6f, null);
                }

                case "boar":
                case "pigs":
                {
                    var go = Herd("Zenrilin " + beast, at);
                    var herd = go.AddComponent<SwineHerd>();
                    // Only boars are wild; pigs always come three sows strong.
                    herd.wild = beast == "boar";
                    herd.boars = 1;
                    // Range with ints leaves out its top, so a wild boar brings 1 to 3 sows and
                    // every herd 1 or 2 young.
                    herd.sows = beast == "boar" ? UnityEngine.Random.Range(1, 4) : 3;
                    herd.young = UnityEngine.Random.Range(1, 3);
                    herd.roam = beast == "boar" ? 14f : 8f;
                    herd.seed = seed;
                    go.SetActive(true);
                    return herd;
                }

                case "sheep":
                case "goats":
                case "cattle":
                case "greycattle":
                {
                    var go = Herd("Zenrilin " + beast, at);
                    var herd = go.AddComponent<GrazerFlock>();
                    herd.goats = beast == "goats";
                    herd.cattle = beast == "cattle" ? GrazerFlock.Herd.Village
                        : beast == "greycattle" ? GrazerFlock.Herd.Grey : GrazerFlock.Herd.None;
                    // Cattle come with 4 cows, sheep and goats with 8 ewes or does.
                    herd.females = beast == "cattle" || beast == "greycattle" ? 4 : 8;
                    herd.males = 1;
                    herd.young = 1;
                    herd.roam = 12f;
                    herd.seed = seed;
                    go.SetActive(true);
                    return herd;
                }

                case "geese":
                case "ducks":
                case "chickens":
                {
                    var go = Herd("Zenrilin " + beast, at);
                    var herd = go.AddComponent<FowlFlock>();
                    herd.birds = beast == "ducks" ? FowlFlock.Birds.Ducks
                        : beast == "geese" ? FowlFlock.Birds.Geese : FowlFlock.Birds.Chickens;
                    herd.females = 6;
                    herd.males = 1;
                    herd.roam = 5f;
                    herd.seed = seed;
                    go.SetActive(true);
                    return herd;
                }

                default:
                    return null;
            }
        }

        /// <summary>A herd always stood up dormant, so it is filled in before it wakes.</summary>
        private static GameObject Herd(string name, Vector2 at)
        {
            var go = new GameObject(name);
            // The body is made inactive first, so Unity holds off Awake and OnEnable of what is
            // added until go.SetActive(true); each herd's counts and seed are therefore set before
            // it first runs.
            go.SetActive(false);
            go.transform.position = at;
            return go;
        }

        // ---------------------------------------------------------------
        // Changing and letting go
        // ---------------------------------------------------------------

        /// <summary>Take the named things away; the reason why, if one could not be.</summary>
        public static string Delete(IReadOnlyList<uint> ids)
        {
            string given = ZenrilinCheck.Picked(ids);
            if (given != null) return given;
            int taken = 0;

            foreach (var id in ids)
            {
                var go = Find(id);
                // Players are never taken away.
                if (go == null || go.GetComponentInChildren<PlayerMovement>() != null) continue;

                var brain = go.GetComponentInChildren<NpcBrain>();
                if (brain != null)
                {
                    // Whoever drives it lets go; where the people are served,
                    // the net takes it away so everyone sees it go.
                    Release(brain);
                    if (Authority.Online && NpcNet.Serving) NpcNet.Drop(brain);
                    else UnityEngine.Object.Destroy(brain.gameObject);
                }
                else
                {
                    // Anything else is taken out of replication first, then
                    // destroyed.
                    if (Authority.Online)
                    {
                        var atlas = NetEntities.IdOf(go);
                        if (!atlas.IsNone)
                        {
                            NetEntities.Remove(atlas, DespawnReason.Removed);
                        }
                    }
                    UnityEngine.Object.Destroy(go);
                }
                // Dropped from both offline maps, even when online.
                OfflineIds.Remove(id);
                OfflineOf.Remove(go);
                taken++;
            }
            return taken > 0 ? null : "Nothing there to take away.";
        }

        /// <summary>Shift the named things by the same distance; as above.</summary>
        public static string Move(IReadOnlyList<uint> ids, Vector2 by)
        {
            string given = ZenrilinCheck.Picked(ids);
            if (given != null) return given;
            // A shift wider than any world is refused whole; a body that
            // would end up outside the world is left where it is.
            if (!ZenrilinCheck.Finite(by) || by.sqrMagnitude > 4000f * 4000f)
                return "Too far.";

            foreach (var id in ids)
            {
                var go = Find(id);
                if (go == null) continue;
                var ch = go.GetComponentInChildren<Character>();
                if (ch is PlayerMovement) continue;   // nobody is shifted under them

                var t = ch != null ? ch.transform : go.transform;
                var at = (Vector2)t.position + by;
                // The spot is checked before Placed moves it.
                if (!ZenrilinCheck.Inside(Bounds, at)) continue;
                at = Placed(at, 1.5f);
                // Rigidbody and transform are both set so the body does not spring back.
                if (ch != null && ch.rb != null) ch.rb.position = at;
                // Depth is kept.
                t.position = new Vector3(at.x, at.y, t.position.z);
                if (ch is NpcBrain moved)
                {
                    moved.SetHome(at);                // where it stands then is a home now
                    var mine = moved.GetComponent<ZenrilinUnit>();
                    if (mine != null) mine.Moved(at); // and how he is to do anything is re-laid
                }
            }
            return null;
        }

        // ---------------------------------------------------------------
        // Orders
        // ---------------------------------------------------------------

        /// <summary>
        /// Tell the named to do something where they stand; the reason why,
        /// if the order is wrong in itself.
        /// </summary>
        public static string Order(ZenrilinOrder order, IReadOnlyList<uint> ids, Vector2 at, uint target, Vector2 facing)
        {
            string given = ZenrilinCheck.Order(order, ids, at, target, Bounds);
            if (given != null) return given;
            // An order to go for somebody needs that somebody standing.
            Character leader = target != 0 ? CharacterOf(target) : null;
            if (order == ZenrilinOrder.Attack || order == ZenrilinOrder.Follow)
            {
                if (leader == null || !leader.IsAlive) return "Nobody to go for.";
            }

            // Counts only bodies actually told, so each one's place in the order skips the dead
            // and missing, while the total stays ids.Count.
            int made = 0;
            for (int i = 0; i < ids.Count; i++)
            {
                var brain = CharacterOf(ids[i]) as NpcBrain;
                if (brain == null || !brain.IsAlive) continue;

                // Where this body's own work sits within his order; see
                // ZenrilinOrders for what that spreads and how far.
                var plan = ZenrilinOrders.Plan(order, at, target, made, ids.Count, (Vector2)brain.transform.position, facing);
                ZenrilinUnit.On(brain).Apply(order, in plan, leader, at, made, ids.Count);
                made++;
            }
            // Every one of them was dead or gone.
            return made > 0 ? null : "None of them can be told.";
        }

        // ---------------------------------------------------------------
        // Taking somebody over
        // ---------------------------------------------------------------

        /// <summary>Any standing person of the world, but not a player's.</summary>
        public static string MayPilot(Character body)
        {
            // Players and the dead cannot be taken; nor anyone already taken.
            if (!(body is NpcBrain)) return "Only a person of the world can be taken over.";
            if (!body.IsAlive) return "They are dead.";
            if (Piloted.ContainsKey(body)) return "Somebody has them already.";
            return null;
        }

        public static void Pilot(Character body, ICharacterDriver driver)
        {
            if (body == null) return;
            // Anyone already held is replaced; MayPilot is what refuses them.
            Piloted[body] = driver;
            body.Driver = driver;
        }

        public static void Release(Character body)
        {
            if (body == null || !Piloted.TryGetValue(body, out var driver)) return;
            Piloted.Remove(body);
            // The driver is cleared only if it is still the one given here; one set since is left
            // alone.
            if (body.Driver == driver) body.Driver = null;
            // Where Zenrilin left them standing is where they stand now, rather
            // than back at wherever they were first made.
            if (body is NpcBrain cast && cast.IsAlive)
                cast.SetHome(cast.transform.position);
        }

        // ---------------------------------------------------------------
        // The world's own settings
        // ---------------------------------------------------------------

        /// <summary>Turn the world on to the hour; the reason why, if it would not go there.</summary>
        public static string Hour(int hour)
        {
            if (!ZenrilinCheck.Hour(hour)) return "No such hour.";
            var hand = ClockNet.Hand;
            if (hand == null || !hand.Ready) return "No world clock is running.";

            // Until gives how far forward the wanted hour lies; zero or less means nothing to do.
            double to = SyncCommands.Until(hand.Minutes, hour, 0);
            if (to <= 0) return null;                 // already there is no going
            return hand.Jump(to) ? null : "The clock refused.";
        }

        /// <summary>Take the world to a kind of weather, or to its own choosing.</summary>
        public static string Weather(string name)
        {
            var hand = WeatherNet.Hand;
            if (hand == null || !hand.Ready) return "No weather system is running.";

            var given = ZenrilinCheck.Weather(name, hand.Names);
            // Null means no such weather; "release" hands the choice back to the system.
            if (given == null) return "No such weather.";
            if (given == "release")
            {
                return hand.Release() ? null : "The weather refused.";
            }
            return hand.Set(given, true) ? null : "The weather refused.";
        }

        /// <summary>The weathers asked for, clear and the rest; none where there is no system.</summary>
        public static IReadOnlyList<string> Weathers => WeatherNet.Hand?.Names;

        // ---------------------------------------------------------------
        // Lightning
        // ---------------------------------------------------------------

        /// <summary>Lay a stroke where it is asked; the reason why, if it could not be.</summary>
        public static string Bolt(Vector2 at)
        {
            if (!float.IsFinite(at.x) || !float.IsFinite(at.y)) return "Not there.";
            // One seed for the stroke, told to everybody else too, so that
            // every body watching it sees the same one.
            int seed = UnityEngine.Random.Range(1, int.MaxValue);
            Thunderbolt.Strike(at, seed);
            ZenrilinNet.TellBolt(at, seed);
            return null;
        }

        // ---------------------------------------------------------------
        // What is in the world
        // ---------------------------------------------------------------

        /// <summary>
        /// Everything standing in the world, as the screen shows it to
        /// whoever is driving.
        /// </summary>
        public static void Roll(PlayerSlot master, List<ZenrilinMark> into)
        {
            into.Clear();
            var owns = master != null ? master.Body : null;
            var all = Character.All;
            // At most 700 marks, horses included.
            for (int i = 0; i < all.Count && into.Count < 700; i++)
            {
                var body = all[i];
                if (body == null) continue;
                bool player = body is PlayerMovement;
                var mark = new ZenrilinMark
                {
                    Id = IdOf(body),
                    Is = body == owns ? ZenrilinMark.What.OwnBody
                        : player ? ZenrilinMark.What.Player : ZenrilinMark.What.Npc,
                    Side = (byte)Mathf.Clamp((int)body.faction, 0, 7),
                    Dead = !body.IsAlive,
                    At = body.transform.position,
                };
                if (player) mark.Name = NameOf((PlayerMovement)body);
                else if (body.TryGetComponent<ZenrilinUnit>(out var mine) && mine.Record != null)
                    mark.Made = true;
                into.Add(mark);
            }
            foreach (var horse in Horse.All)
            {
                if (horse == null) continue;
                if (into.Count >= 700) break;
                into.Add(new ZenrilinMark
                {
                    Id = IdOf(horse),
                    Is = ZenrilinMark.What.Beast,
                    At = horse.transform.position,
                });
            }
        }

        private static string NameOf(PlayerMovement body)
        {
            var all = Net.Roster.All;
            for (int i = 0; i < all.Count; i++)
            {
                // A player with no name shows as "?".
                if (all[i] != null && all[i].Body == body)
                    return string.IsNullOrEmpty(all[i].Name) ? "?" : all[i].Name;
            }
            var net = NetBody.Of(body);
            return net != null && !string.IsNullOrEmpty(net.PlayerName) ? net.PlayerName : "?";
        }

        // Where a herd stands as a whole: the middle of its heads.
        private static Vector2 Where(GameObject go)
        {
            Vector2 sum = Vector2.zero;
            int n = 0;
            if (go.TryGetComponent<SwineHerd>(out var pigs))
                pigs.members.ForEach(delegate (Swine c) { if (c != null) { sum += (Vector2)c.transform.position; n++; } });
            else if (go.TryGetComponent<GrazerFlock>(out var grazers))
                grazers.members.ForEach(delegate (Grazer c) { if (c != null) { sum += (Vector2)c.transform.position; n++; } });
            else if (go.TryGetComponent<FowlFlock>(out var fowl))
                fowl.members.ForEach(delegate (Fowl c) { if (c != null) { sum += (Vector2)c.transform.position; n++; } });
            // Example: heads at (0,0) and (2,2) give (1,1); a body with no heads left gives its
            // own spot.
            return n > 0 ? sum / n : (Vector2)go.transform.position;
        }

        // ---------------------------------------------------------------
        // A fire's own wood
        // ---------------------------------------------------------------

        // A fire Zenrilin lays needs nobody's wood: whatever it asks for is there,
        // and nothing is taken.
        private sealed class FireBag : RP.Items.IItemStore
        {
            /// <summary>
            /// Every ask is met and nothing is given or taken.
            /// </summary>
            public int Count(string id) => 1;

            public int Count(string id, RP.Items.ItemTag tag) => 1;

            public bool HasTool(string id) => true;

            public List<RP.Items.ItemStack> Take(string id, int count, RP.Items.ItemTag? only = null)
                => new List<RP.Items.ItemStack>();

            public int Give(string id, int count, RP.Items.ItemTag tag = default) => 0;
        }

        // ---------------------------------------------------------------
        // What is saved
        // ---------------------------------------------------------------

        private sealed class Section : IStoreSection
        {
            /// <summary>
            /// The key the book is saved under.
            /// </summary>
            public string Key => "zenrilin";

            public JToken Capture()
            {
                // Only a world being played has anything of Zenrilin's to keep.
                if (!(Modes.GameModes.Current is Modes.Rp.RpMode)) return null;

                var recs = new List<ZenrilinSpawn>();
                foreach (var zu in Made)
                {
                    if (zu == null || zu.Record == null) continue;
                    var brain = zu.Body as NpcBrain;
                    // The dead are not written, so they do not come back.
                    if (brain != null && brain.IsAlive) recs.Add(zu.Capture());
                }
                // Things with their body still lying about are taken back
                // where they lie; a pickup taken up is not.
                foreach (var (what, body) in MadeThings)
                {
                    if (!Still(body)) continue;
                    var now = what.Copy();
                    now.At = Where(body);
                    recs.Add(now);
                }
                // Those still waiting to be put back keep their place in
                // the queue.
                recs.AddRange(Waiting);

                var data = ZenrilinBook.Write(recs, _nextSerial);
                if (data is JObject zo && ZenrilinTriggerWorld.All.Count > 0)
                    zo["triggers"] = ZenrilinTriggerWorld.Write();
                return data;
            }

            public void Restore(JToken data, int phase)
            {
                // Everything is read in the first phase; later phases are ignored.
                if (phase != 0) return;
                // Waiting is replaced by the book; Made and MadeThings are not touched here.
                Waiting.Clear();
                Waiting.AddRange(ZenrilinBook.Read(data, out var next));
                ZenrilinTriggerWorld.Read((data as JObject)?["triggers"]);
                // Serials go on counting from wherever the book had reached.
                _nextSerial = Math.Max(_nextSerial, next);
            }
        }
    }
}
