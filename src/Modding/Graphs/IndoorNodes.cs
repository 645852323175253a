/*
 * Registers graph nodes that tell whether a person, thing or position is under a rain-keeping
 * interior zone, which building shelters it, and which room and floor it is in, plus two local
 * events for this machine's own player going in and out. The pure nodes turn their input into a 2D
 * point with Where. ShelterAt then picks the zone and its building, and Room with FloorOf reads
 * that building's room layout. The events are watched lazily: Hook adds Watch to the look update
 * once, and Watch compares the current zone with the state kept in _inside and _was. Forget clears
 * that state when runtime subsystems are registered.
 */
using static Modding.Mods;
using UnityEngine;
using static Modding.Graphs.GraphNodes;

namespace Modding.Graphs
{
    /// <summary>
    /// "Is indoors" et al. — whether somebody or something is under a roof that keeps the rain off, which
    /// building it is under, which room of it. Read by the game's own interior zones against the position.
    /// </summary>
    public static class IndoorNodes
    {
        private const string PlacesCat = "World";

        public static void Hand(NodeKit kit)
        {
            kit.Add(Pure("get/Game.IsIndoors", "Is indoors", PlacesCat, true,
                "Whether somebody, something or a spot is under a roof that keeps the rain off - the game's own rule "
                    + "for rain, wet and fire - and the building and room",
                OfPin(), Out("indoors", PinKind.Bool), Out("building", PinKind.Object, "UnityEngine.GameObject",
                    "The building (or the tent, the shelter); nothing outdoors"),
                Out("room", PinKind.Text, null, "The room's name, where the building has rooms; empty otherwise")),
                s =>
                {
                    // Where also gives back the character when the input is an object that is one,
                    // so Room can find the floor from the platform they stand on; for a bare
                    // position who is null and the floor is 0.
                    Vector2 at = Where(s.In(0), out Player.Character who);
                    GameObject shelter = ShelterAt(at);
                    s.Out(0, Value.Of(Audio.InteriorZone.Covers(at)));
                    s.Out(1, Value.Obj(shelter));
                    // The room number and floor are dropped here; the name is empty outdoors,
                    // under a shelter that is not a building, or where no room covers the point.
                    s.Out(2, Value.Of(Room(shelter, at, who, out _, out _)));
                    return -1;
                });

            kit.Add(Pure("get/Game.BuildingOf", "Building of", PlacesCat, true,
                "The building somebody or something is in, or nothing outdoors",
                OfPin(), Out("building", PinKind.Object, "UnityEngine.GameObject")),
                s =>
                {
                    s.Out(0, Value.Obj(ShelterAt(Where(s.In(0), out _))));
                    return -1;
                });

            kit.Add(Pure("get/Game.RoomOf", "Room of", PlacesCat, false,
                "The room of a building somebody or something is in: its name, its number (-1 when none), and the "
                    + "floor (0 the ground)",
                OfPin(), Out("room", PinKind.Text), Out("number", PinKind.Int),
                Out("floor", PinKind.Int)),
                s =>
                {
                    Vector2 at = Where(s.In(0), out Player.Character who);
                    // A shelter that is only a zone has no Building component, so it gives room
                    // -1, floor 0 and an empty name.
                    string room = Room(ShelterAt(at), at, who, out int number, out int floor);
                    s.Out(0, Value.Of(room));
                    s.Out(1, Value.Of(number));
                    s.Out(2, Value.Of(floor));
                    return -1;
                });

            kit.Add(Event("event/Game.WentIndoors", "Went indoors", PlacesCat, NodeSide.Local, true,
                "The player stepped in under a roof. This machine's own player only: the game tracks no one else "
                    + "going in, so for a person of the world wait on \"Is indoors\" instead.",
                new[] { Out("who", PinKind.Object, "Player.PlayerMovement"), Out("building", PinKind.Object, "UnityEngine.GameObject") }),
                WentIn);
            kit.Add(Event("event/Game.WentOutdoors", "Went outdoors", PlacesCat, NodeSide.Local, true,
                "The player stepped out from under a roof. This machine's own player only: the game tracks no one "
                    + "else going in, so for a person of the world wait on \"Is indoors\" instead.",
                new[] { Out("who", PinKind.Object, "Player.PlayerMovement"), Out("building", PinKind.Object, "UnityEngine.GameObject") }),
                WentOut);
        }

        /// <summary>
        /// A vector value gives its x and y and drops z; any other value is taken as an object and
        /// placed by Objects.Position. who is set only when the value holds an object that converts
        /// to Player.Character.
        /// </summary>
        private static Vector2 Where(in Value v, out Player.Character who)
        {
            who = v.Held == Held.Object ? Objects.As<Player.Character>(v.Object) : null;

            return v.Held == Held.Vector ? (Vector2)v.Vector3 : (Vector2)Objects.Position(v.Object);
        }

        /// <summary>
        /// The shelter over a spot, by the game's own rule: the building its zone belongs to, else the zone
        /// itself, or nothing outdoors.
        /// </summary>
        public static GameObject ShelterAt(Vector2 at)
        {
            // When no interior zone covers the point, it is outdoors and no search is made.
            if (!Audio.InteriorZone.Covers(at)) return null;
            // A zone that keeps no rain off gives way to one over the same point that does.
            Audio.InteriorZone zone = Audio.InteriorZone.At(at);
            // If the zone At reports is missing or lets rain through, the first zone that hides
            // rain and whose Collider2D contains the point replaces it. Zones without a Collider2D
            // are skipped. If none matches, the zone from At stays, even one that lets rain
            // through.
            if (zone == null || !zone.hideRain)
                foreach (Audio.InteriorZone z in Audio.InteriorZone.All)
                    if (z.hideRain && z.TryGetComponent<Collider2D>(out Collider2D box) && box.OverlapPoint(at))
                    {
                        zone = z;
                        break;
                    }
            // Null only when At found no zone and no rain-keeping zone overlaps the point.
            if (zone == null) return null;
            Environment.Building building = zone.GetComponentInParent<Environment.Building>();

            // A parent Building wins; a tent or shelter with no Building above it is reported as
            // its zone's own object.
            return building != null ? building.gameObject : zone.gameObject;
        }

        private static string Room(GameObject shelter, Vector2 at, Player.Character who, out int room, out int floor)
        {
            room = -1;
            floor = 0;
            // ShelterAt returns the building's own object when there is one, so GetComponent on
            // the shelter finds it; a zone-only shelter fails here and keeps room -1 and floor 0.
            Environment.Building building = shelter != null ? shelter.GetComponent<Environment.Building>() : null;
            if (building == null) return "";
            floor = FloorOf(building, who);
            room = building.RoomAt(floor, at);
            // A negative RoomAt result means no room; the number keeps that value and the name is
            // empty.
            if (room < 0) return "";
            Environment.Building.RoomLook look = building.LookOf(floor, room);

            // With no look for the room, the name is empty while the number and floor are still
            // set.
            return look != null ? look.name : "";
        }

        /// <summary>
        /// Which floor of this building a person is on: the level whose height best fits the platform they
        /// stand on, 0 the ground (also when they stand on none of this building's).
        /// </summary>
        private static int FloorOf(Environment.Building b, Player.Character who)
        {
            // A person on no platform, or on a platform of another building, counts as the ground
            // floor.
            Environment.Platform level = who != null ? Environment.Levels.On(who) : null;
            if (level == null || level.GetComponentInParent<Environment.Building>() != b) return 0;
            int floor = 0;
            float f = b.FloorHeight(0);
            float best = float.MaxValue;
            for (int i = 1; i <= b.levels.Count; i++)
            {
                // Each level's height above the ground floor is matched against the platform's
                // height. For example, with FloorHeight 0, 3 and 6 for floors 0 to 2 and a
                // platform height of 6, the gaps are 3 and 0, so the floor is 2. Strict less-than
                // sends ties to the lower floor; with no levels the loop is skipped and the result
                // is 0.
                float gap = Mathf.Abs(b.FloorHeight(i) - f - level.height);
                if (gap < best)
                {
                    best = gap;
                    floor = i;
                }
            }

            return floor;
        }

        /// <summary>
        /// Both events share Hook, so whichever is switched on first installs the single watcher.
        /// </summary>
        private static readonly GraphEvent WentIn = new GraphEvent("event/Game.WentIndoors", NodeSide.Local, Hook);
        private static readonly GraphEvent WentOut = new GraphEvent("event/Game.WentOutdoors", NodeSide.Local, Hook);
        /// <summary>
        /// _hooked stops Watch being added twice. _inside is the last state seen. _was is the
        /// building entered, so that WentOutdoors can report which one was left.
        /// </summary>
        private static bool _hooked;
        private static bool _inside;
        private static GameObject _was;

        private static void Hook(bool on)
        {
            // Hook acts only when switching on, only once, and only in play mode; nothing here
            // removes Watch again.
            if (!on || _hooked || !Application.isPlaying) return;
            _hooked = true;
            Environment.LookOver.Add(Watch);
        }

        /// <summary>
        /// Runs with the look's update: fires "went indoors" or "went outdoors" when this machine's own player
        /// steps under or out from a roof, while anything listens.
        /// </summary>
        private static void Watch()
        {
            // While no graph listens, the state is not updated either. The first check after a
            // listener appears can therefore fire for a change that happened earlier.
            if (!WentIn.Heard && !WentOut.Heard) return;
            Player.Character mine = Net.Roster.Local?.Body;
            if (mine == null) return;
            // Uses the zone the game holds as current rather than ShelterAt's point test; a
            // current zone that lets rain through counts as outdoors.
            Audio.InteriorZone zone = Audio.InteriorZone.Current;
            bool inside = zone != null && zone.hideRain;
            // Only a change fires. Walking from one rain-keeping zone into another fires nothing,
            // and _was keeps the first building.
            if (inside == _inside) return;
            _inside = inside;
            GameObject shelter = inside
                ? zone.GetComponentInParent<Environment.Building>() is Environment.Building b
                    ? b.gameObject
                    : zone.gameObject
                : _was;
            // Cleared on leaving, so a later exit never reports an older building.
            _was = inside ? shelter : null;
            GraphEvent ev = inside ? WentIn : WentOut;
            Value[] args = ev.Open();
            // _inside and _was are already updated when Open gives nothing, so a change dropped
            // here is not fired later.
            if (args == null) return;
            args[0] = Value.Obj(mine);
            args[1] = Value.Obj(shelter);
            ev.Fire(args);
        }

        /// <summary>
        /// Runs at SubsystemRegistration, before scenes load, so static state from an earlier play
        /// session in the same domain does not carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Forget()
        {
            _hooked = _inside = false;
            _was = null;
        }

        /// <summary>
        /// The pin takes any kind; Where reads it as a vector or as an object.
        /// </summary>
        internal static PinDef OfPin() => In("of", PinKind.Any, null, null, "A person, a thing or a position");
    }
}
