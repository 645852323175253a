/*
 * Reads a village layout into households, church places, the well, the green and the woodpiles,
 * for villagers to use. Of keeps one book per layout and rebuilds it when the layout's version
 * changes. The constructor sorts each piece by group and name, then reads its spots, either from
 * saved parts (Bare) or from a prefab's spots with the layout's overrides applied (Kitted). Both
 * feed Filed, which puts each place into a household list by its kind. Settle then picks each
 * household's door, middle and trade, and only lived households are kept, sorted by key.
 */
using System.Collections.Generic;
using UnityEngine;
using Environment;

namespace Player
{
    /// <summary>What a village layout holds for its villagers - the households with their places, the church, the well and the green.</summary>
    public sealed class VillageBook
    {
        public Place Altar;
        public Household Tavern;
        public Vector2? Well;
        public Vector2? Green;

        public readonly List<Household> Households = new List<Household>();
        public readonly List<Place> Pews = new List<Place>();

        /// <summary>
        /// Each layout maps to the book built from it and the layout version it was read at, so a
        /// version bump makes Of rebuild it.
        /// </summary>
        private static readonly Dictionary<VillageLayout, (int version, VillageBook book)> Read = new Dictionary<VillageLayout, (int version, VillageBook book)>();
        /// <summary>
        /// Each prefab maps to its spots, found once; nothing but ResetStatics clears this, so
        /// changes to a prefab are not seen afterwards.
        /// </summary>
        private static readonly Dictionary<GameObject, List<(Spot spot, Transform[] chain, string[] paths, int component)>> Kits = new Dictionary<GameObject, List<(Spot spot, Transform[] chain, string[] paths, int component)>>();
        /// <summary>
        /// A scratch list that KitSpots refills with GetComponents for every spot.
        /// </summary>
        private static readonly List<Component> Components = new List<Component>();

        /// <summary>
        /// Runs at subsystem registration, so the caches do not carry over between play sessions
        /// when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Read.Clear();
            Kits.Clear();
        }

        /// <summary>The book for an area's layout, read once per layout version - null when it has no households.</summary>
        public static VillageBook Of(VillageArea area)
        {
            VillageLayout layout = area != null ? area.layout : null;
            // A layout with no pieces returns null before anything is cached.
            if (layout == null || layout.pieces == null || layout.pieces.Length == 0) return null;
            if (!Read.TryGetValue(layout, out var read) || read.version != layout.version)
            {
                using (BuildTimes.Time("Village book"))
                {
                    read = (layout.version, new VillageBook(layout));
                }
                Read[layout] = read;
            }
            // A book with no lived households is still cached, so later calls for the same version
            // return null without reading the layout again.
            if (read.book.Households.Count <= 0) return null;
            return read.book;
        }

        private VillageBook(VillageLayout layout)
        {
            var homes = new Dictionary<string, Household>();
            var woodpiles = new Dictionary<int, Vector2>();
            // A null groups array, or a group index outside it, gives the group "".
            string[] groups = layout.groups ?? new string[0];
            for (int i = 0; i < layout.pieces.Length; i++)
            {
                VillageLayout.Piece piece = layout.pieces[i];
                if (piece == null) continue;
                string group = piece.group >= 0 && piece.group < groups.Length ? groups[piece.group] : "";
                string name = piece.name ?? "";
                Rect bounds = piece.bounds;
                // Uses the bounds centre when the bounds have any width or height, and otherwise
                // the piece's position; zero-size bounds fall back to the position.
                Vector2 middle = bounds.width > 0f || bounds.height > 0f ? bounds.center : (Vector2)piece.position;
                if (group == "Private")
                {
                    int slash = name.LastIndexOf('/');
                    // The household key is the name up to its last slash, so "Row/plot3/yard"
                    // files under "Row/plot3"; a name with no slash, or only a leading one, is
                    // used whole.
                    Household home = Home(homes, slash > 0 ? name.Substring(0, slash) : name);
                    home.Ground = name;
                    home.Box = bounds;
                    // A box needs both sides positive; otherwise Settle recomputes Middle from the
                    // places.
                    home.HasBox = bounds.width > 0f && bounds.height > 0f;
                    home.Middle = middle;
                }
                else if (name == "Village well" || name == "Town well")
                {
                    // The well takes the piece position, not the bounds centre.
                    Well = (Vector2)piece.position;
                }
                else if (name == "The green")
                {
                    Green = middle;
                }
                else if (name.StartsWith("Woodpile ") && int.TryParse(name.Substring(9), out int number))
                {
                    woodpiles[number] = middle;
                }

                // Every piece has its spots read, whatever branch matched above.
                if (piece.prefab == null) Bare(layout, piece, homes);
                else Kitted(layout, piece, homes);
            }

            foreach (Household home in homes.Values)
            {
                // Settle must run before Lived is checked, because Lived reads the Door that
                // Settle picks.
                Settle(home);
                if (!home.Lived) continue;
                int plot = home.Key.LastIndexOf("/plot", System.StringComparison.Ordinal);
                // "Row/plot12" finds "/plot" and parses the five characters after it, "12", to
                // link woodpile 12.
                if (plot >= 0 && int.TryParse(home.Key.Substring(plot + 5), out int number) && woodpiles.TryGetValue(number, out Vector2 pile))
                    home.Woodpile = pile;
                Households.Add(home);
                // The first innkeeper met while walking the dictionary becomes the tavern, before
                // the sort below.
                if (home.Trade == Trade.Innkeeper && Tavern == null) Tavern = home;
            }
            // Sorting by ordinal key gives one fixed household order for a given layout.
            Households.Sort((a, b) => string.CompareOrdinal(a.Key, b.Key));
        }

        private static Household Home(Dictionary<string, Household> homes, string key)
        {
            if (!homes.TryGetValue(key, out Household home))
            {
                // Any key seen for the first time gets a new household, whether it came from a
                // piece or from a spot's household field.
                home = new Household { Key = key };
                homes[key] = home;
            }
            return home;
        }

        /// <summary>Picks the door nearest the beds, the middle when there is no box, and the trade from what the household works at.</summary>
        private static void Settle(Household home)
        {
            Vector2 beds = Vector2.zero;
            int bedCount = 0;
            foreach (Place bed in home.Beds)
            {
                beds += bed.Ground;
                bedCount++;
            }
            float nearest = float.MaxValue;
            foreach (Place door in home.Doors)
            {
                // Each door is measured against the average of the beds. With no beds every
                // distance is 0, and since 0 < 0 is false after the first, the first door wins.
                float distance = bedCount > 0 ? (door.Ground - beds / bedCount).sqrMagnitude : 0f;
                if (distance < nearest)
                {
                    nearest = distance;
                    home.Door = door;
                }
            }

            if (!home.HasBox)
            {
                Vector2 sum = Vector2.zero;
                int count = 0;
                foreach (List<Place> list in new[] { home.Doors, home.Beds, home.Seats, home.Warm, home.Cook })
                {
                    foreach (Place place in list)
                    {
                        sum += place.Ground;
                        count++;
                    }
                }
                // With no places at all, Middle keeps the piece's value, or zero if no piece set
                // it.
                home.Middle = count > 0 ? sum / count : home.Middle;
            }

            bool smithy = false;
            bool craft = false;
            foreach (Place work in home.Work)
            {
                smithy |= work.Kind == "anvil" || work.Kind == "forge";
                craft |= work.Kind == "workbench" || work.Kind == "desk";
            }
            bool tap = home.Sell.Exists(p => p.Kind == "tap");
            // Checks go in order: a tap makes an innkeeper even with an anvil; an anvil beats
            // threshing; an anvil plus a stall makes a smith; a stall alone makes a craftsman.
            home.Trade = tap ? Trade.Innkeeper
                : smithy ? Trade.Smith
                : home.Thresh.Count > 0 || home.Tend.Count > 0 ? Trade.Farmer
                : craft || home.Sell.Count > 0 ? Trade.Craftsman
                : Trade.Cottar;
        }

        /// <summary>Spots placed straight into the layout, read from their saved fields.</summary>
        private void Bare(VillageLayout layout, VillageLayout.Piece piece, Dictionary<string, Household> homes)
        {
            // Parts from..from+count belong to this piece; the range is cut off at the end of the
            // parts array.
            for (int i = piece.from; i < piece.from + piece.count && i < layout.parts.Length; i++)
            {
                VillageLayout.Part part = layout.parts[i];
                // Only enabled Spot components on the piece's own root object are read; the type
                // name is matched by its prefix.
                if (part.path.Length == 0 && part.component >= 0 && part.type.StartsWith("Player.Spot,", System.StringComparison.Ordinal) && part.on)
                {
                    var facts = new Facts();
                    // Fields missing from the JSON keep the defaults in Facts.
                    JsonUtility.FromJsonOverwrite(part.json, facts);
                    Filed(facts, (Vector2)piece.position, piece.name, true, homes);
                }
            }
        }

        /// <summary>Spots inside a placed prefab, with the layout's overrides of their transforms, activity and fields.</summary>
        private void Kitted(VillageLayout layout, VillageLayout.Piece piece, Dictionary<string, Household> homes)
        {
            var kit = KitSpots(piece.prefab);
            if (kit.Count == 0) return;
            foreach (var (spot, chain, paths, component) in kit)
            {
                // The piece's transform starts the matrix, and each link's local transform is
                // multiplied in from the top of the chain down to the spot.
                Matrix4x4 matrix = Matrix4x4.TRS(piece.position, piece.rotation, piece.scale);
                bool active = true;
                for (int i = 0; i < chain.Length; i++)
                {
                    Transform link = chain[i];
                    Vector3 position = link.localPosition;
                    Vector3 scale = link.localScale;
                    Quaternion rotation = link.localRotation;
                    bool on = link.gameObject.activeSelf;
                    for (int p = piece.from; p < piece.from + piece.count && p < layout.parts.Length; p++)
                    {
                        VillageLayout.Part part = layout.parts[p];
                        // Transform and activity overrides have an empty type. Component -1 sets
                        // active, and component 0 is the Transform's saved Local. A later matching
                        // part overrides an earlier one.
                        if (part.path != paths[i] || part.type.Length > 0) continue;
                        if (part.component < 0)
                        {
                            on = part.on;
                        }
                        else if (part.component == 0)
                        {
                            var local = JsonUtility.FromJson<VillageLayout.Local>(part.json);
                            position = local.p;
                            rotation = local.r;
                            scale = local.s;
                        }
                    }
                    // If any link in the chain is inactive, the spot is skipped.
                    active &= on;
                    matrix *= Matrix4x4.TRS(position, rotation, scale);
                }
                if (!active) continue;

                var facts = new Facts();
                // A JSON round trip copies the spot's own serialized fields into Facts, and the
                // layout's component overrides are written over them.
                JsonUtility.FromJsonOverwrite(JsonUtility.ToJson(spot), facts);
                bool enabled = spot.enabled;
                string last = paths[paths.Length - 1];
                for (int p = piece.from; p < piece.from + piece.count && p < layout.parts.Length; p++)
                {
                    VillageLayout.Part part = layout.parts[p];
                    // Component overrides must match the spot's last path, its component index,
                    // and have a non-empty type.
                    if (part.path != last || part.component != component || part.type.Length == 0) continue;
                    enabled = part.on;
                    if (part.json.Length > 0) JsonUtility.FromJsonOverwrite(part.json, facts);
                }
                if (enabled)
                    Filed(facts, (Vector2)matrix.MultiplyPoint3x4(Vector3.zero), spot.name.StartsWith("Spot ") ? spot.name.Substring(5) : spot.name, false, homes);
            }
        }

        /// <summary>The spots below a prefab's root, with their transform chain, paths and component index - read once per prefab.</summary>
        private static List<(Spot spot, Transform[] chain, string[] paths, int component)> KitSpots(GameObject prefab)
        {
            if (Kits.TryGetValue(prefab, out var kit)) return kit;
            kit = new List<(Spot spot, Transform[] chain, string[] paths, int component)>();
            // The list is stored before it is filled, so it stays cached even when it ends up
            // empty.
            Kits[prefab] = kit;
            Transform root = prefab.transform;
            foreach (Spot spot in prefab.GetComponentsInChildren<Spot>(true))
            {
                // A spot on the prefab root has no path and is never filed from a kit.
                if (spot.transform == root) continue;
                var chain = new List<Transform>();
                // The chain runs from just below the root down to the spot. Paths build as "A",
                // "A/B", matching the part paths.
                for (Transform t = spot.transform; t != null && t != root; t = t.parent) chain.Insert(0, t);
                var paths = new string[chain.Count];
                string path = "";
                for (int i = 0; i < chain.Count; i++)
                {
                    path = i == 0 ? chain[i].name : path + "/" + chain[i].name;
                    paths[i] = path;
                }
                spot.GetComponents(Components);
                // The index among the object's components is what a part's component number refers
                // to.
                kit.Add((spot, chain.ToArray(), paths, Components.IndexOf(spot)));
            }
            return kit;
        }

        /// <summary>Files one spot under its household by its kind, or under the church when it belongs to none.</summary>
        private void Filed(Facts facts, Vector2 ground, string fallback, bool bare, Dictionary<string, Household> homes)
        {
            string kind = KindOf(facts.id, fallback);
            var place = new Place
            {
                Id = facts.id ?? "",
                Kind = kind,
                Household = facts.household ?? "",
                Use = facts.use,
                Posture = facts.posture,
                Task = facts.task,
                When = facts.when,
                Ground = ground,
                Approach = ground + facts.approach,
                Facing = facts.facing,
                Upstairs = bare && facts.posture == Spot.Posture.Lie
            };
            // A place with no household counts only if its id contains "church". Pray spots become
            // pews, the last altar found wins, and the rest are dropped.
            if (place.Household.Length == 0)
            {
                if (place.Id.IndexOf("church", System.StringComparison.Ordinal) < 0) return;
                if (kind == "pray") { Pews.Add(place); return; }
                if (kind == "altar") Altar = place;
                return;
            }
            Household home = Home(homes, place.Household);
            switch (kind)
            {
                case "door": home.Doors.Add(place); break;
                case "sleep": home.Beds.Add(place); break;
                case "table":
                    // A table used for drinking goes to Drink rather than Seats.
                    if (place.Task == Spot.Task.Drink) home.Drink.Add(place);
                    else home.Seats.Add(place);
                    break;
                case "oven":
                case "fire": home.Warm.Add(place); break;
                case "hearth":
                case "cheese": home.Cook.Add(place); break;
                case "desk":
                case "anvil":
                case "forge":
                case "workbench":
                case "millstones": home.Work.Add(place); break;
                case "thresh": home.Thresh.Add(place); break;
                case "tend": home.Tend.Add(place); break;
                case "stall":
                case "counter":
                case "tap": home.Sell.Add(place); break;
                // Kinds not listed here are ignored.
                case "drink": home.Drink.Add(place); break;
            }
        }

        /// <summary>The last part of the id (or the fallback), without a trailing "-number", in lower case.</summary>
        private static string KindOf(string id, string fallback)
        {
            // The kind is the id after its last slash. "inn/tap-2" gives "tap", while "-3" stays
            // whole because the dash must come after the first character.
            string kind = !string.IsNullOrEmpty(id) ? id.Substring(id.LastIndexOf('/') + 1) : fallback ?? "";
            int dash = kind.LastIndexOf('-');
            if (dash > 0 && int.TryParse(kind.Substring(dash + 1), out _)) kind = kind.Substring(0, dash);
            return kind.ToLowerInvariant();
        }

        /// <summary>One placed spot as the village knows it.</summary>
        public sealed class Place
        {
            public Spot.Use Use;
            public Spot.Posture Posture;
            public Spot.Task Task;
            public Spot.When When;
            public Vector2 Ground;
            public Vector2 Approach;
            public float Facing;
            public bool Upstairs;
            public string Id = "";
            public string Kind = "";
            public string Household = "";

            /// <summary>
            /// A unit vector from Facing in degrees; the default 270 points down, at about (0, -1).
            /// </summary>
            public Vector2 Faces => new Vector2(Mathf.Cos(Facing * Mathf.Deg2Rad), Mathf.Sin(Facing * Mathf.Deg2Rad));
        }

        /// <summary>One household and the places it has.</summary>
        public sealed class Household
        {
            public Vector2 Middle;
            public Rect Box;
            public bool HasBox;
            public Place Door;
            public VillageBook.Trade Trade;
            public Vector2? Woodpile;
            public string Key = "";
            public string Ground = "";
            public readonly List<Place> Doors = new List<Place>();
            public readonly List<Place> Beds = new List<Place>();
            public readonly List<Place> Seats = new List<Place>();
            public readonly List<Place> Warm = new List<Place>();
            public readonly List<Place> Cook = new List<Place>();
            public readonly List<Place> Work = new List<Place>();
            public readonly List<Place> Thresh = new List<Place>();
            public readonly List<Place> Tend = new List<Place>();
            public readonly List<Place> Sell = new List<Place>();
            public readonly List<Place> Drink = new List<Place>();

            /// <summary>
            /// A household without a door is reached at its middle.
            /// </summary>
            public Vector2 Front => Door == null ? Middle : Door.Ground;
            /// <summary>
            /// A household counts as lived if it has a door or at least one bed; the others are
            /// dropped from the book.
            /// </summary>
            public bool Lived => Door != null || Beds.Count > 0;
        }

        /// <summary>The saved fields of a Spot that the book reads.</summary>
        [System.Serializable]
        private class Facts
        {
            /// <summary>
            /// The field names match Spot's serialized names so JsonUtility can fill them; each
            /// default stands when the JSON leaves that field out.
            /// </summary>
            public Spot.Use use;
            public Vector2 approach;
            public Spot.Task task;
            public Spot.When when;
            public string id = "";
            public string household = "";
            public Spot.Posture posture = Spot.Posture.Sit;
            public float facing = 270f;
            public float height = 0.22f;
            public Vector2 workPoint = new Vector2(0f, -0.25f);
        }

        /// <summary>
        /// The values are given explicitly, so reordering the names does not change them.
        /// </summary>
        public enum Trade
        {
            Farmer = 0,
            Cottar = 1,
            Smith = 2,
            Innkeeper = 3,
            Craftsman = 4,
        }
    }
}
