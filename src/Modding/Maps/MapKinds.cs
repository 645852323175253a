/*
 * Holds the fixed catalogue of map piece kinds and the ways to look them up, plus an asset that
 * maps names to prefabs. MapKinds.All is the one source list. Find turns an id into its entry
 * through a case-insensitive dictionary built on first use. Of filters the list by group name, and
 * Near suggests the closest known id for a misspelt one, using the edit distance from Distance.
 * MapKit is a ScriptableObject fetched once through ModResources.Load, and its Find pairs the
 * parallel names and prefabs arrays into a dictionary on first call. Both caches fill themselves
 * lazily, so no setup call is needed before use.
 */
using UnityEngine;
using UnityEngine.Splines;


namespace Modding.Maps
{
 public static class MapKinds
 {
  /// <summary>
  /// Display names of the groups. Every entry in All uses one of these strings as its group, and
  /// each string here is used by at least one entry. Of compares these strings exactly, so renaming
  /// a group means changing it here and in every matching entry.
  /// </summary>
  public static readonly string[] Groups = { "Roads", "Water", "Ground", "Rock", "Woods", "Fields", "Grass and bushes", "Trees", "Castle walls", "Fences", "Buildings", "Places", "Wildlife" };

  /// <summary>
  /// Each entry gives an id (a lower-case prefix and name joined by a slash), a label, a group from
  /// Groups, a path, a second name and a MapLines value, then optionally a bool, a MapKnotMode,
  /// data and two further strings. Ids are lower case because Near lowercases its input and then
  /// compares exactly. Only the two Places entries pass a null path and the two extra strings, and
  /// only marsh, pond and river pass MapKind.WaterData. Order matters: Of returns kinds in this
  /// order, and Near keeps the earlier kind on a tie.
  /// </summary>
  public static readonly MapKind[] All = {
   new MapKind("building/brick-house", "Brick house", "Buildings", "Buildings/Brick House", "Building", MapLines.Footprint),
   new MapKind("wall/castle-area", "Castle area", "Castle walls", "Buildings/Castle Area", "CastleArea", MapLines.Spline, true),
   new MapKind("wall/castle-wall", "Castle wall", "Castle walls", "Buildings/Castle Wall", "CastleWall", MapLines.Spline, false, MapKnotMode.Line),
   new MapKind("building/log-cabin", "Log cabin", "Buildings", "Buildings/Log Cabin", "Building", MapLines.Footprint),
   new MapKind("building/plank-shed", "Plank shed", "Buildings", "Buildings/Plank Shed", "Building", MapLines.Footprint),
   new MapKind("wall/roof-wall", "Roof wall", "Castle walls", "Buildings/Roof Wall", "RoofWall", MapLines.None),
   new MapKind("building/round-tower-roofed", "Round tower roofed", "Buildings", "Buildings/Round Tower Roofed", "Building", MapLines.Footprint),
   new MapKind("building/round-tower", "Round tower", "Buildings", "Buildings/Round Tower", "Building", MapLines.Footprint),
   new MapKind("building/stone-gate-tower", "Stone gate tower", "Buildings", "Buildings/Stone Gate Tower", "Building", MapLines.Footprint),
   new MapKind("building/stone-house", "Stone house", "Buildings", "Buildings/Stone House", "Building", MapLines.Footprint),
   new MapKind("building/stone-keep", "Stone keep", "Buildings", "Buildings/Stone Keep", "Building", MapLines.Footprint),
   new MapKind("building/stone-pile", "Stone pile", "Buildings", "Buildings/Stone Pile", "HeavyPile", MapLines.None),
   new MapKind("building/stone-tower", "Stone tower", "Buildings", "Buildings/Stone Tower", "Building", MapLines.Footprint),
   new MapKind("building/stone-wall", "Stone wall", "Buildings", "Buildings/Stone Wall", "Building", MapLines.Footprint),
   new MapKind("building/timber-house", "Timber house", "Buildings", "Buildings/Timber House", "Building", MapLines.Footprint),
   new MapKind("wall/wall-gate", "Wall gate", "Castle walls", "Buildings/Wall Gate", "WallGate", MapLines.None),
   new MapKind("wall/wall-shed", "Wall shed", "Castle walls", "Buildings/Wall Shed", "WallShed", MapLines.None),
   new MapKind("wall/wall-stairs", "Wall stairs", "Castle walls", "Buildings/Wall Stairs", "WallStairs", MapLines.None),
   new MapKind("building/adit-drainage", "Adit drainage", "Buildings", "Buildings/Countryside/Adit Drainage", "Building", MapLines.None),
   new MapKind("building/adit-old", "Adit old", "Buildings", "Buildings/Countryside/Adit Old", "Building", MapLines.None),
   new MapKind("building/adit-working", "Adit working", "Buildings", "Buildings/Countryside/Adit Working", "Building", MapLines.None),
   new MapKind("building/burnt-barn", "Burnt barn", "Buildings", "Buildings/Countryside/Burnt Barn", "Building", MapLines.Footprint),
   new MapKind("building/burnt-farmhouse", "Burnt farmhouse", "Buildings", "Buildings/Countryside/Burnt Farmhouse", "Building", MapLines.Footprint),
   new MapKind("building/charcoal-burners-hut", "Charcoal burners hut", "Buildings", "Buildings/Countryside/Charcoal Burners Hut", "Building", MapLines.Footprint),
   new MapKind("building/farm-barn", "Farm barn", "Buildings", "Buildings/Countryside/Farm Barn", "Building", MapLines.Footprint),
   new MapKind("building/farm-cart-shed", "Farm cart shed", "Buildings", "Buildings/Countryside/Farm Cart Shed", "Building", MapLines.Footprint),
   new MapKind("building/farm-cow-shed", "Farm cow shed", "Buildings", "Buildings/Countryside/Farm Cow Shed", "Building", MapLines.Footprint),
   new MapKind("building/farmhouse", "Farmhouse", "Buildings", "Buildings/Countryside/Farmhouse", "Building", MapLines.Footprint),
   new MapKind("building/field-hut", "Field hut", "Buildings", "Buildings/Countryside/Field Hut", "Building", MapLines.Footprint),
   new MapKind("building/ford-smithy", "Ford smithy", "Buildings", "Buildings/Countryside/Ford Smithy", "Building", MapLines.Footprint),
   new MapKind("building/hay-barrack", "Hay barrack", "Buildings", "Buildings/Countryside/Hay Barrack", "Building", MapLines.Footprint),
   new MapKind("building/hay-shelter", "Hay shelter", "Buildings", "Buildings/Countryside/Hay Shelter", "Building", MapLines.Footprint),
   new MapKind("building/hermit-cell", "Hermit cell", "Buildings", "Buildings/Countryside/Hermit Cell", "Building", MapLines.Footprint),
   new MapKind("building/hip-roofed-barn", "Hip-Roofed barn", "Buildings", "Buildings/Countryside/Hip-Roofed Barn", "Building", MapLines.Footprint),
   new MapKind("building/hip-roofed-cottage", "Hip-Roofed cottage", "Buildings", "Buildings/Countryside/Hip-Roofed Cottage", "Building", MapLines.Footprint),
   new MapKind("building/hitching-rail", "Hitching rail", "Buildings", "Buildings/Countryside/Hitching Rail", "Fence", MapLines.Spline, false, MapKnotMode.Line),
   new MapKind("building/lime-kiln", "Lime kiln", "Buildings", "Buildings/Countryside/Lime Kiln", "Building", MapLines.Footprint),
   new MapKind("building/mine-shaft-house", "Mine shaft house", "Buildings", "Buildings/Countryside/Mine Shaft House", "Building", MapLines.None),
   new MapKind("building/open-shed-on-posts", "Open shed on posts", "Buildings", "Buildings/Countryside/Open Shed On Posts", "Building", MapLines.Footprint),
   new MapKind("building/pinga-collar", "Pinga collar", "Buildings", "Buildings/Countryside/Pinga Collar", "Pinga", MapLines.None),
   new MapKind("building/pinga-line", "Pinga line", "Buildings", "Buildings/Countryside/Pinga Line", "Pinga", MapLines.None),
   new MapKind("building/pinga-post", "Pinga post", "Buildings", "Buildings/Countryside/Pinga Post", "Pinga", MapLines.None),
   new MapKind("building/pinga", "Pinga", "Buildings", "Buildings/Countryside/Pinga", "Pinga", MapLines.None),
   new MapKind("building/roadside-tavern", "Roadside tavern", "Buildings", "Buildings/Countryside/Roadside Tavern", "Building", MapLines.Footprint),
   new MapKind("building/shepherds-hut", "Shepherds hut", "Buildings", "Buildings/Countryside/Shepherds Hut", "Building", MapLines.Footprint),
   new MapKind("building/smallholding-barn", "Smallholding barn", "Buildings", "Buildings/Countryside/Smallholding Barn", "Building", MapLines.Footprint),
   new MapKind("building/smallholding-cottage", "Smallholding cottage", "Buildings", "Buildings/Countryside/Smallholding Cottage", "Building", MapLines.Footprint),
   new MapKind("building/smallholding-pigsty", "Smallholding pigsty", "Buildings", "Buildings/Countryside/Smallholding Pigsty", "Building", MapLines.Footprint),
   new MapKind("building/stamp-mill", "Stamp mill", "Buildings", "Buildings/Countryside/Stamp Mill", "Building", MapLines.None),
   new MapKind("building/tavern-stable", "Tavern stable", "Buildings", "Buildings/Countryside/Tavern Stable", "Building", MapLines.Footprint),
   new MapKind("building/toll-bar", "Toll bar", "Buildings", "Buildings/Countryside/Toll Bar", "Fence", MapLines.Spline, false, MapKnotMode.Line),
   new MapKind("building/toll-house", "Toll house", "Buildings", "Buildings/Countryside/Toll House", "Building", MapLines.Footprint),
   new MapKind("building/watermill-overshot", "Watermill overshot", "Buildings", "Buildings/Countryside/Watermill Overshot", "Building", MapLines.None),
   new MapKind("building/watermill-undershot", "Watermill undershot", "Buildings", "Buildings/Countryside/Watermill Undershot", "Building", MapLines.None),
   new MapKind("building/watermill-with-house", "Watermill with house", "Buildings", "Buildings/Countryside/Watermill With House", "Building", MapLines.None),
   new MapKind("building/wayside-chapel", "Wayside chapel", "Buildings", "Buildings/Countryside/Wayside Chapel", "Building", MapLines.Footprint),
   new MapKind("building/woodcutters-lean-to", "Woodcutters lean-to", "Buildings", "Buildings/Countryside/Woodcutters Lean-To", "Building", MapLines.Footprint),
   new MapKind("fence/bar-log-drop", "Bar log drop", "Fences", "Fences/Bar Log Drop", "BarLogDrop", MapLines.None),
   new MapKind("fence/bar-log", "Bar log", "Fences", "Fences/Bar Log", "GateLog", MapLines.None),
   new MapKind("fence/fence-gate", "Fence gate", "Fences", "Fences/Fence Gate", "FenceGate", MapLines.None),
   new MapKind("fence/palisade-gate", "Palisade gate", "Fences", "Fences/Palisade Gate", "FenceGate", MapLines.None),
   new MapKind("fence/palisade-loophole", "Palisade loophole", "Fences", "Fences/Palisade Loophole", "FenceCut", MapLines.None),
   new MapKind("fence/palisade-walkway", "Palisade walkway", "Fences", "Fences/Palisade Walkway", "Walkway", MapLines.Spline, false, MapKnotMode.Line),
   new MapKind("fence/palisade-window", "Palisade window", "Fences", "Fences/Palisade Window", "FenceCut", MapLines.None),
   new MapKind("fence/palisade", "Palisade", "Fences", "Fences/Palisade", "Fence", MapLines.Spline, false, MapKnotMode.Line),
   new MapKind("fence/post-and-rail-fence", "Post and rail fence", "Fences", "Fences/Post And Rail Fence", "Fence", MapLines.Spline, false, MapKnotMode.Line),
   new MapKind("fence/posts", "Posts", "Fences", "Fences/Posts", "Fence", MapLines.Spline, false, MapKnotMode.Line),
   new MapKind("fence/walkway-ladder", "Walkway ladder", "Fences", "Fences/Walkway Ladder", "WalkwayAccess", MapLines.None),
   new MapKind("fence/walkway-stairs", "Walkway stairs", "Fences", "Fences/Walkway Stairs", "WalkwayAccess", MapLines.None),
   new MapKind("field/barley-field", "Barley field", "Fields", "Fields/Barley Field", "FoliageArea", MapLines.Spline, true),
   new MapKind("field/flax-field", "Flax field", "Fields", "Fields/Flax Field", "FoliageArea", MapLines.Spline, true),
   new MapKind("field/ploughed-field", "Ploughed field", "Fields", "Fields/Ploughed Field", "FoliageArea", MapLines.Spline, true),
   new MapKind("field/sown-field", "Sown field", "Fields", "Fields/Sown Field", "FoliageArea", MapLines.Spline, true),
   new MapKind("field/stubble-field", "Stubble field", "Fields", "Fields/Stubble Field", "FoliageArea", MapLines.Spline, true),
   new MapKind("field/wheat-field", "Wheat field", "Fields", "Fields/Wheat Field", "FoliageArea", MapLines.Spline, true),
   new MapKind("wood/autumn-wood", "Autumn wood", "Woods", "Forests/Autumn Wood", "ForestArea", MapLines.Spline, true),
   new MapKind("wood/dead-wood", "Dead wood", "Woods", "Forests/Dead Wood", "ForestArea", MapLines.Spline, true),
   new MapKind("wood/fir-forest", "Fir forest", "Woods", "Forests/Fir Forest", "ForestArea", MapLines.Spline, true),
   new MapKind("wood/forest", "Forest", "Woods", "Forests/Forest", "ForestArea", MapLines.Spline, true),
   new MapKind("wood/mixed-forest", "Mixed forest", "Woods", "Forests/Mixed Forest", "ForestArea", MapLines.Spline, true),
   new MapKind("wood/open-woodland", "Open woodland", "Woods", "Forests/Open Woodland", "ForestArea", MapLines.Spline, true),
   new MapKind("wood/riverside-wood", "Riverside wood", "Woods", "Forests/Riverside Wood", "ForestArea", MapLines.Spline, true),
   new MapKind("wood/thick-forest", "Thick forest", "Woods", "Forests/Thick Forest", "ForestArea", MapLines.Spline, true),
   new MapKind("grass/bramble-thicket", "Bramble thicket", "Grass and bushes", "Grass & Bushes/Bramble Thicket", "FoliageArea", MapLines.Spline, true),
   new MapKind("grass/bush-thicket", "Bush thicket", "Grass and bushes", "Grass & Bushes/Bush Thicket", "FoliageArea", MapLines.Spline, true),
   new MapKind("grass/flower-meadow", "Flower meadow", "Grass and bushes", "Grass & Bushes/Flower Meadow", "FoliageArea", MapLines.Spline, true),
   new MapKind("grass/grass-area", "Grass area", "Grass and bushes", "Grass & Bushes/Grass Area", "FoliageArea", MapLines.Spline, true),
   new MapKind("grass/lawn-area", "Lawn area", "Grass and bushes", "Grass & Bushes/Lawn Area", "FoliageArea", MapLines.Spline, true),
   new MapKind("grass/long-grass-area", "Long grass area", "Grass and bushes", "Grass & Bushes/Long Grass Area", "FoliageArea", MapLines.Spline, true),
   new MapKind("grass/no-bushes-area", "No bushes area", "Grass and bushes", "Grass & Bushes/No Bushes Area", "FoliageArea", MapLines.Spline, true),
   new MapKind("grass/no-grass-area", "No grass area", "Grass and bushes", "Grass & Bushes/No Grass Area", "FoliageArea", MapLines.Spline, true),
   new MapKind("grass/overgrown-area", "Overgrown area", "Grass and bushes", "Grass & Bushes/Overgrown Area", "FoliageArea", MapLines.Spline, true),
   new MapKind("grass/scattered-bushes", "Scattered bushes", "Grass and bushes", "Grass & Bushes/Scattered Bushes", "FoliageArea", MapLines.Spline, true),
   new MapKind("ground/dirt-area", "Dirt area", "Ground", "Ground/Dirt Area", "DirtArea", MapLines.Spline, true),
   new MapKind("ground/ditch", "Ditch", "Ground", "Ground/Ditch", "Ditch", MapLines.Spline),
   new MapKind("ground/farmyard", "Farmyard", "Ground", "Ground/Farmyard", "GroundArea", MapLines.None),
   new MapKind("ground/forest-floor", "Forest floor", "Ground", "Ground/Forest Floor", "GroundArea", MapLines.None),
   new MapKind("ground/gravel-area", "Gravel area", "Ground", "Ground/Gravel Area", "DirtArea", MapLines.Spline, true),
   new MapKind("ground/hill", "Hill", "Ground", "Ground/Hill", "Hill", MapLines.Outline),
   new MapKind("ground/loose-stone", "Loose stone", "Ground", "Ground/Loose Stone", "GroundArea", MapLines.None),
   new MapKind("ground/midden", "Midden", "Ground", "Ground/Midden", "GroundArea", MapLines.None),
   new MapKind("ground/mud-area", "Mud area", "Ground", "Ground/Mud Area", "DirtArea", MapLines.Spline, true),
   new MapKind("ground/overgrowth", "Overgrowth", "Ground", "Ground/Overgrowth", "Overgrowth", MapLines.None),
   new MapKind("ground/well-mud", "Well mud", "Ground", "Ground/Well Mud", "GroundArea", MapLines.None),
   new MapKind("ground/wood-yard", "Wood yard", "Ground", "Ground/Wood Yard", "GroundArea", MapLines.None),
   new MapKind("road/dirt-track", "Dirt track", "Roads", "Roads & Paths/Dirt Track", "Road", MapLines.Spline),
   new MapKind("road/gravel-road", "Gravel road", "Roads", "Roads & Paths/Gravel Road", "Road", MapLines.Spline),
   new MapKind("road/mud-track", "Mud track", "Roads", "Roads & Paths/Mud Track", "Road", MapLines.Spline),
   new MapKind("road/stone-road", "Stone road", "Roads", "Roads & Paths/Stone Road", "Road", MapLines.Spline),
   new MapKind("road/worn-path", "Worn path", "Roads", "Roads & Paths/Worn Path", "WornPath", MapLines.Spline),
   new MapKind("rock/cliff-face", "Cliff face", "Rock", "Rocks/Cliff Face", "Cliff", MapLines.Spline),
   new MapKind("rock/cliff-height", "Cliff height", "Rock", "Rocks/Cliff Height", "CliffHeight", MapLines.None),
   new MapKind("rock/earth-mesa", "Earth mesa", "Rock", "Rocks/Earth Mesa", "Cliff", MapLines.Spline, true),
   new MapKind("rock/granite-tor", "Granite tor", "Rock", "Rocks/Granite Tor", "Cliff", MapLines.Spline, true),
   new MapKind("rock/hillside-ledge", "Hillside ledge", "Rock", "Rocks/Hillside Ledge", "Cliff", MapLines.Spline),
   new MapKind("rock/limestone-crag", "Limestone crag", "Rock", "Rocks/Limestone Crag", "Cliff", MapLines.Spline, true),
   new MapKind("rock/low-shelf", "Low shelf", "Rock", "Rocks/Low Shelf", "Cliff", MapLines.Spline, true),
   new MapKind("rock/rock-face", "Rock face", "Rock", "Rocks/Rock Face", "Cliff", MapLines.Spline),
   new MapKind("rock/rock-outcrop", "Rock outcrop", "Rock", "Rocks/Rock Outcrop", "Cliff", MapLines.Spline, true),
   new MapKind("rock/rock-tor", "Rock tor", "Rock", "Rocks/Rock Tor", "Cliff", MapLines.Spline, true),
   new MapKind("rock/sandstone-rocks", "Sandstone rocks", "Rock", "Rocks/Sandstone Rocks", "Cliff", MapLines.Spline, true),
   new MapKind("rock/cave-crag-deep", "Cave crag deep", "Rock", "Rocks/Caves/Cave Crag Deep", "Cliff", MapLines.Spline),
   new MapKind("rock/cave-crag-shelter", "Cave crag shelter", "Rock", "Rocks/Caves/Cave Crag Shelter", "Cliff", MapLines.Spline),
   new MapKind("rock/cave-deep", "Cave deep", "Rock", "Rocks/Caves/Cave Deep", "CaveMouth", MapLines.None),
   new MapKind("rock/cave-overhang", "Cave overhang", "Rock", "Rocks/Caves/Cave Overhang", "CaveMouth", MapLines.None),
   new MapKind("rock/cave-shelter", "Cave shelter", "Rock", "Rocks/Caves/Cave Shelter", "CaveMouth", MapLines.None),
   new MapKind("tree/any-tree", "Any tree", "Trees", "Trees/Any Tree", "ProceduralTree", MapLines.None),
   new MapKind("tree/autumn-tree", "Autumn tree", "Trees", "Trees/Autumn Tree", "ProceduralTree", MapLines.None),
   new MapKind("tree/bare-tree", "Bare tree", "Trees", "Trees/Bare Tree", "ProceduralTree", MapLines.None),
   new MapKind("tree/fir", "Fir", "Trees", "Trees/Fir", "ProceduralTree", MapLines.None),
   new MapKind("tree/olive-tree", "Olive tree", "Trees", "Trees/Olive Tree", "ProceduralTree", MapLines.None),
   new MapKind("tree/sparse-tree", "Sparse tree", "Trees", "Trees/Sparse Tree", "ProceduralTree", MapLines.None),
   new MapKind("tree/tree", "Tree", "Trees", "Trees/Tree", "ProceduralTree", MapLines.None),
   new MapKind("water/ford", "Ford", "Water", "Water/Ford", "WaterCrossing", MapLines.Spline, false, MapKnotMode.Line),
   new MapKind("water/marsh", "Marsh", "Water", "Water/Marsh", "WaterArea", MapLines.Spline, true, MapKnotMode.Auto, MapKind.WaterData),
   new MapKind("water/pond", "Pond", "Water", "Water/Pond", "WaterArea", MapLines.Spline, true, MapKnotMode.Auto, MapKind.WaterData),
   new MapKind("water/river", "River", "Water", "Water/River", "WaterArea", MapLines.Spline, false, MapKnotMode.Auto, MapKind.WaterData),
   new MapKind("water/stepping-stones", "Stepping stones", "Water", "Water/Stepping Stones", "WaterCrossing", MapLines.Spline, false, MapKnotMode.Line),
   new MapKind("water/stone-bridge", "Stone bridge", "Water", "Water/Stone Bridge", "Bridge", MapLines.Spline, false, MapKnotMode.Line),
   new MapKind("water/wooden-bridge", "Wooden bridge", "Water", "Water/Wooden Bridge", "Bridge", MapLines.Spline, false, MapKnotMode.Line),
   new MapKind("wildlife/crows-on-roofs", "Crows on roofs", "Wildlife", "Wildlife/Crows On Roofs", "BirdFlock", MapLines.None),
   new MapKind("wildlife/crows", "Crows", "Wildlife", "Wildlife/Crows", "BirdFlock", MapLines.None),
   new MapKind("wildlife/fly-swarm", "Fly swarm", "Wildlife", "Wildlife/Fly Swarm", "FlySwarm", MapLines.None),
   new MapKind("wildlife/larks", "Larks", "Wildlife", "Wildlife/Larks", "BirdFlock", MapLines.None),
   new MapKind("wildlife/sparrows", "Sparrows", "Wildlife", "Wildlife/Sparrows", "BirdFlock", MapLines.None),
   new MapKind("place/private", "Private ground", "Places", null, "PrivateArea", MapLines.Spline, true, MapKnotMode.Line, null,
    "UnityEngine.Splines.SplineContainer", "Environment.PrivateArea"),
   new MapKind("place/map-area", "Map area", "Places", null, "MapArea", MapLines.Spline, true, MapKnotMode.Auto, null,
    "UnityEngine.Splines.SplineContainer", "World.MapArea")};

  /// <summary>
  /// Id-to-kind cache. It stays null until the first Find call fills it.
  /// </summary>
  static System.Collections.Generic.Dictionary<string, MapKind> _by;
  public static MapKind Find(string id)
  {
   // A null id returns null before the dictionary is touched, because a Dictionary lookup throws
   // on a null key.
   if (id == null) return null;
   // The map is built in a local and assigned to _by only when it is complete, so a later call
   // never sees a half-filled map. OrdinalIgnoreCase lets "Water/Pond" find "water/pond".
   if (_by == null) { var by = new System.Collections.Generic.Dictionary<string, MapKind>(System.StringComparer.OrdinalIgnoreCase);
    // Assigning through the indexer instead of calling Add means a repeated id would keep the
    // later entry rather than throw.
    foreach (MapKind k in All) by[k.Id] = k; _by = by; }
   // Unknown ids give null, so callers must check the result.
   MapKind r; return _by.TryGetValue(id, out r) ? r : null;
  }

  /// <summary>
  /// Walks All in its own order and keeps the kinds whose group equals the argument by ordinal,
  /// case-sensitive ==. An unknown or null group gives an empty list, never null, and each call
  /// returns a fresh list that the caller may change.
  /// </summary>
  public static System.Collections.Generic.List<MapKind> Of(string group)
  {
   var r = new System.Collections.Generic.List<MapKind>();
   foreach (MapKind k in All) if (k.Group == group) r.Add(k);
   return r;
  }

  // the nearest map id to a misspelt one
  public static string Near(string id)
  {
   // Null or empty input gives no suggestion, rather than suggesting the shortest id.
   if (string.IsNullOrEmpty(id)) return null;
   // best and d track the lowest distance seen so far. d starts at int.MaxValue, so the first kind
   // always replaces it.
   string best = null; int d = int.MaxValue;
   // The input is lowercased to match the all-lowercase ids, since Distance compares characters
   // exactly.
   foreach (MapKind k in All) { int x = Distance(id.ToLowerInvariant(), k.Id);
    // Strict < means that on a tie the kind earlier in All is kept.
    if (x < d) { d = x; best = k.Id; } }
   // A match is accepted only within max(2, length / 3) edits, measured by the input's length. For
   // example, "road/stone-raod" has 15 characters, so the limit is 5. Its distance to
   // "road/stone-road" is 2, because the swapped letters cost two substitutions, so that id is
   // returned. Any input under 9 characters gets a limit of 2.
   return d <= System.Math.Max(2, id.Length / 3) ? best : null;
  }

  /// <summary>
  /// Levenshtein edit distance: the fewest single-character insertions, deletions and substitutions
  /// that turn a into b, compared ordinally and case-sensitively. Only one row of the usual table
  /// is kept, so memory is b.Length + 1 ints. For example, Distance("fir", "fur") is 1 and
  /// Distance("", "pond") is 4.
  /// </summary>
  public static int Distance(string a, string b)
  {
   int[] row = new int[b.Length + 1];
   // This is the row for the empty prefix of a: reaching the first j characters of b takes j
   // insertions.
   for (int j = 0; j <= b.Length; j++) row[j] = j;
   // Each pass turns row into the costs for the first i characters of a. prev keeps the old row[0]
   // as the diagonal for j = 1, and row[0] becomes i, since matching against empty b takes i
   // deletions. If a is empty the loop is skipped and b.Length is returned.
   for (int i = 1; i <= a.Length; i++)
   { int prev = row[0]; row[0] = i;
    // cur saves the old row[j] before it is overwritten, because that old value is the diagonal
    // for the next j.
    for (int j = 1; j <= b.Length; j++)
    { int cur = row[j];
     // Takes the minimum of three moves: deletion (old row[j] + 1, the cell above), insertion
     // (row[j - 1] + 1, already updated this pass) and substitution or match (the diagonal prev,
     // plus 1 only when the characters differ).
     row[j] = System.Math.Min(System.Math.Min(row[j] + 1, row[j - 1] + 1),
      prev + (a[i - 1] == b[j - 1] ? 0 : 1));
     // Moving the saved old value into prev is what lets one row act as two. Reading prev from
     // row[j] after the update would use the new cell as the diagonal and give wrong distances.
     prev = cur; }
   }
   // The last cell holds the distance between the two full strings.
   return row[b.Length];
  }
 }

 /// <summary>
 /// Asset that lists prefabs by name. The static Loaded property gives the shared instance.
 /// </summary>
 public sealed class MapKit : ScriptableObject
 {
  public const string ResourcePath = "ModMaps/MapKit"; // Resources/ModMaps/MapKit.asset
  /// <summary>
  /// _looked records that a load was already tried, so a missing asset is looked for, and warned
  /// about, once per session rather than on every access.
  /// </summary>
  static MapKit _loaded; static bool _looked;
  /// <summary>
  /// Loads on first read and afterwards returns the cached result. That result stays null if the
  /// asset was not found, so callers must check for null.
  /// </summary>
  public static MapKit Loaded { get { if (!_looked) { _looked = true; _loaded = ModResources.Load<MapKit>(ResourcePath);
   if (_loaded == null) Debug.LogWarning("[Maps] Resources/ModMaps/MapKit is missing: map pieces can't be made"); } return _loaded; } }

  /// <summary>
  /// Runs at SubsystemRegistration, before the first scene loads. It clears the cache so each play
  /// session looks for the asset again, even when Unity keeps static fields between sessions, as it
  /// does with domain reload turned off in the editor.
  /// </summary>
  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
  static void ResetStatics() { _loaded = null; _looked = false; }

  /// <summary>
  /// names[i] is the lookup key for prefabs[i]. The arrays start empty rather than null, so Find's
  /// loop runs on a freshly created asset without null checks.
  /// </summary>
  public string[] names = new string[0];
  public GameObject[] prefabs = new GameObject[0];

  /// <summary>
  /// Name-to-prefab cache built on the first Find. As a private Dictionary it is not serialized, so
  /// it is rebuilt whenever the asset is loaded. Changes to names or prefabs after the first Find
  /// are not seen.
  /// </summary>
  System.Collections.Generic.Dictionary<string, GameObject> _by;
  public GameObject Find(string name)
  {
   // Entries are paired only up to the shorter of the two arrays. Null or missing prefabs are
   // skipped, and a repeated name keeps the later prefab. The default comparer makes keys
   // case-sensitive, unlike MapKinds.Find.
   if (_by == null) { _by = new System.Collections.Generic.Dictionary<string, GameObject>();
    for (int i = 0; i < names.Length && i < prefabs.Length; i++) if (prefabs[i] != null) _by[names[i]] = prefabs[i]; }
   // A null name returns null before TryGetValue, which would throw on a null key. Unknown names
   // also return null.
   GameObject p; return name != null && _by.TryGetValue(name, out p) ? p : null;
  }
 }
}
