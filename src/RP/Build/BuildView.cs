/*
 * Turns a build's state into a world object and works out the chores it offers. Make creates the
 * object with a trigger and, unless headless, its sprite parts. Each later state arrives through
 * Shown, which redraws the parts and, the first time the build is done, raises the walls, fence,
 * shed, yard or station it adds. BuildOffers.For lists the chores from the spec, the state and the
 * worker's bag, with Offer composing each label. Do carries a chore out through the build book or
 * the garden, reports theft where it takes from another, and then tells the watchers.
 */
using System.Collections.Generic;
using Core;
using Environment;
using Interaction;
using Net.Items;
using Net.Wire;
using Player;
using RP.Camp;
using RP.Glue;
using Storage;
using Unity.Mathematics;
using UnityEngine;
using UnityEngine.Splines;
using Work;
using Work.Glue;
using Random = UnityEngine.Random;

namespace RP.Build
{
    /// <summary>
    /// A build in the world as a chore target. <see cref="BuildOffers.For"/> lists what can be done at it;
    /// this draws it and, once it is done, raises what it adds: walls that block the way, a fence line, a
    /// locked shed door with a yard around it, or a crafting station.
    /// </summary>
    public sealed class BuildView : ChoreTarget
    {
        /// <summary>
        /// Set once in Make. The chore links use it to name the build.
        /// </summary>
        uint _id;
        public uint Id => _id;

        public static BuildView Make(BuildState b)
        {
            var go = new GameObject("Build " + b.Kind + " " + b.Id)
            {
                layer = 2, transform = { position = new Vector3(b.X, b.Y, 0) }
            };
            var fp = b.Footprint;
            // Generous: the trigger reaches a little past the footprint so a worker beside it counts as at it.
            var reach = go.AddComponent<BoxCollider2D>();
            reach.isTrigger = true;
            // The trigger is 0.2 larger on every side: a footprint with half sizes 1 × 0.5 gets a
            // 2.4 × 1.4 box.
            reach.size = new Vector2(fp.HalfX * 2 + 0.4f, fp.HalfY * 2 + 0.4f);
            var c = go.AddComponent<BuildView>();
            c._id = b.Id;
            // _state stays null until the first Shown, so nothing is drawn before then.
            c.Build(b);
            return c;
        }

        SpriteRenderer _look, _pile;
        /// <summary>
        /// Only created for specs that dry things; otherwise null, which Draw checks.
        /// </summary>
        SpriteRenderer[] _hung;
        /// <summary>
        /// Only created for garden beds.
        /// </summary>
        SpriteRenderer _crop, _weeds;
        /// <summary>
        /// Handle from NavGrid.AddBox. 0 means no box was added.
        /// </summary>
        int _navBox;
        /// <summary>
        /// Makes Raise run once per view, however often Shown reports the build as done.
        /// </summary>
        bool _raised;
        BuildState _state;

        // what a finished build adds beyond its picture: walls, a fence line, a shed door, a station and a yard.
        GameObject _solid, _fence, _store, _station, _yard;
        PrivateArea _area;
        /// <summary>
        /// Seconds left until Update next checks the yard's owner.
        /// </summary>
        float _ownerIn;

        // nothing is drawn on a headless server.
        static bool Draws => !Core.Headless.Active;

        SpriteRenderer Part(string name, string layer, Vector2 at, int order = 0)
        {
            var go = new GameObject(name);
            // worldPositionStays is false, so the position given is relative to the build.
            go.transform.SetParent(transform, false);
            go.transform.localPosition = at;
            var r = go.AddComponent<SpriteRenderer>();
            r.sortingLayerName = layer;
            r.sortingOrder = order;
            return r;
        }

        void Build(BuildState b)
        {
            // On a headless server no renderers exist, so Draw must also return early there.
            if (!Draws) return;
            _look = Part(LookWord, "Default", Vector2.zero);
            // The pile sits just below the footprint's bottom edge, right of centre.
            _pile = Part("Brought", "Default", new Vector2(b.Footprint.HalfX * 0.6f, -b.Footprint.HalfY - 0.1f));
            _pile.sprite = BuildArt.Of("Pile");
            if (b.Spec.Dries)
            {
                _hung = new SpriteRenderer[4];
                for (var i = 0; i < _hung.Length; i++)
                {
                    // Four items hang in a row at x −0.5, −0.17, 0.16 and 0.49, drawn above the
                    // main picture.
                    var s = Part("Hung " + i, "Default", new Vector2(-0.5f + i * 0.33f, 0.55f), 1);
                    s.transform.localScale = Vector3.one * 0.45f;
                    _hung[i] = s;
                }
            }
            if (b.Kind == BuildKind.GardenBed)
            {
                _crop = Part("Crop", "Default", Vector2.zero, 1);
                _weeds = Part("Weeds", "Default", Vector2.zero, 2);
                _weeds.sprite = BuildArt.Of("Weeds");
            }
        }

        public void Shown(BuildState b)
        {
            _state = b;
            if (b.Done && !_raised) Raise(b);
            Draw();
        }

        void Draw()
        {
            var b = _state;
            if (!Draws || b == null) return;
            // A finished fence or gate is drawn by its wattle, so the picture is hidden.
            var standing = b.Done && (b.Kind == BuildKind.Fence || b.Kind == BuildKind.Gate);
            _look.enabled = !standing;
            _look.sprite = !b.Done && (b.Kind == BuildKind.Fence || b.Kind == BuildKind.Gate) ? BuildArt.Of("Stakes") : BuildArt.Of(b.Kind);
            _look.flipX = false;
            _look.transform.localRotation = Quaternion.identity;
            // Unfinished builds fade in with work. With Work 20 and Worked 10, alpha is 0.3 + 0.5
            // × 0.5 = 0.55. Max(1) keeps a zero Work from dividing by zero.
            var grown = b.Done ? 1f : 0.3f + 0.5f * Mathf.Clamp01(b.Worked / Mathf.Max(1f, b.Spec.Work));
            var tint = b.Ruined(Builds.Now) ? new Color(0.72f, 0.68f, 0.62f) : Color.white;
            _look.color = new Color(tint.r, tint.g, tint.b, b.Done ? 1f : grown);

            _pile.enabled = !b.Done && b.Brought.Count > 0;
            if (_hung != null)
            {
                var item = b.Rack != null ? RpItemRegistry.Item(b.Rack.Item) : null;
                var tintRack = b.Rack != null ? Color.Lerp(Color.white, new Color(0.7f, 0.55f, 0.4f), b.Rack.Done) : Color.white;
                for (var i = 0; i < _hung.Length; i++)
                {
                    // One sprite shows per two items, rounded up: a count of 5 shows 3, and 8
                    // fills all 4.
                    _hung[i].enabled = item != null && i < Mathf.Min(_hung.Length, (b.Rack.Count + 1) / 2);
                    _hung[i].sprite = item != null ? item.GroundSprite : null;
                    _hung[i].color = tintRack;
                }
            }
            if (_crop != null)
            {
                // The crop is only shown on a finished bed.
                var plot = b.Done ? b.Plot : null;
                _crop.enabled = plot != null;
                _weeds.enabled = plot != null && plot.Weeds >= 0.5f;
                if (plot != null)
                {
                    // The sprite name joins the crop and the stage number. If the seed has no
                    // known crop, that part of the name is empty.
                    _crop.sprite = BuildArt.Of("Crop_" + Garden.Of(plot.Seed)?.Crop + "_" + (int)Garden.Stage(plot, Builds.Now));
                    // A wet bed darkens.
                    _look.color = Color.Lerp(_look.color, new Color(0.7f, 0.64f, 0.6f, _look.color.a), plot.Wet * 0.6f);
                }
            }
        }

        public override string InteractionText => _state != null ? Core.Loc.T(_state.Spec.Name) : null;
        public override Vector2 WorkPoint => transform.position;

        /// <summary>Hanging and taking down are worked higher up; everything else lower.</summary>
        protected override float WorkHeight(ChoreOffer offer) =>
            offer.Kind switch { ChoreKind.Hang or ChoreKind.TakeDown => 0.5f, _ => 0.3f };

        /// <summary>The point on the footprint nearest the worker, a step out along the way they came, so
        /// they stand in front of the facing side rather than at the middle of the build.</summary>
        public override Vector2 ApproachFor(Vector2 from, ChoreOffer offer, bool atFrame)
        {
            // Before any state arrives, the base approach point is used.
            if (_state == null) return base.ApproachFor(from, offer, atFrame);
            var fp = _state.Footprint;
            var c = (Vector2)transform.position;
            var inward = from - c;
            // Clamping the worker's position to the footprint rectangle gives the nearest point on
            // it.
            var nx = Mathf.Clamp(from.x, c.x - fp.HalfX, c.x + fp.HalfX);
            var ny = Mathf.Clamp(from.y, c.y - fp.HalfY, c.y + fp.HalfY);
            // A worker standing exactly at the centre is sent below. Example: centre (0,0), half
            // sizes 1 × 0.5, worker at (3,0) gives (1,0) + (0.45,0) = (1.45,0).
            var outward = inward.sqrMagnitude > 0.0001f ? inward.normalized : Vector2.down;
            return new Vector2(nx, ny) + outward * 0.45f;
        }

        /// <summary>
        /// Raises what a finished build adds: a fence line for fences and gates, otherwise blocking walls,
        /// a locked shed door with its yard, and a crafting station, as the spec calls for.
        /// </summary>
        void Raise(BuildState b)
        {
            // Set first so that Raise never runs twice for one view.
            _raised = true;
            var spec = b.Spec;
            var fp = b.Footprint;
            // Fences and gates get only the wattle, never walls, a shed or a station.
            if (b.Kind == BuildKind.Fence || b.Kind == BuildKind.Gate)
            {
                Wattle(b);
                return;
            }
            if (spec.Blocks)
            {
                // World coordinates, because the nav grid is global. The colliders below are local
                // to the build.
                var corners = new[]
                {
                    new Vector2(fp.X - fp.HalfX, fp.Y - fp.HalfY), new Vector2(fp.X + fp.HalfX, fp.Y - fp.HalfY),
                    new Vector2(fp.X + fp.HalfX, fp.Y + fp.HalfY), new Vector2(fp.X - fp.HalfX, fp.Y + fp.HalfY)
                };
                // The whole footprint is closed to pathing.
                _navBox = NavGrid.AddBox(corners, 4);
                _solid = new GameObject("Solid");
                _solid.transform.SetParent(transform, false);
                var hard = _solid.AddComponent<BoxCollider2D>();
                // With HalfY 1 the box is 1.4 high, centred 0.25 down, so it spans −0.95 to 0.45
                // and leaves the upper part of the footprint passable.
                hard.size = new Vector2(fp.HalfX * 2, fp.HalfY * 1.4f);
                hard.offset = new Vector2(0, -fp.HalfY * 0.25f);
            }
            if (spec.Store > 0)
            {
                _store = new GameObject("Shed Door") { layer = 2 };
                _store.transform.SetParent(transform, false);
                _store.transform.localPosition = new Vector3(0, -fp.HalfY - 0.15f, 0);
                var at = _store.AddComponent<CircleCollider2D>();
                at.isTrigger = true;
                at.radius = 0.5f;
                var shut = _store.AddComponent<Chest>();
                // The chest's name is hashed from the build id, so the same build always has the
                // same container key.
                shut.NameAs(new WorldKey(Fnv.Hash64("build/" + b.Id)));
                shut.kind = ContainerKind.Wooden;
                shut.title = Core.Loc.T(spec.Name);
                shut.slots = spec.Store;
                shut.hasLock = true;
                // The shed starts locked to the build's key.
                shut.locked = true;
                shut.keyId = b.KeyId;
                shut.keyLabel = Core.Loc.T("the log shed");
                Yard(b);
            }
            if (spec.Station != null)
            {
                _station = new GameObject("Station") { layer = 2 };
                _station.transform.SetParent(transform, false);
                _station.transform.localPosition = new Vector3(0, -fp.HalfY - 0.2f, 0);
                var at = _station.AddComponent<CircleCollider2D>();
                at.isTrigger = true;
                at.radius = 0.5f;
                var it = _station.AddComponent<CraftStation>();
                it.stationType = spec.Station;
                // The plan id ties the station to this build.
                it.planId = "build:" + b.Id;
                // Open to anyone.
                it.ownerAccount = "";
            }
        }

        /// <summary>A closed private area a step out around the footprint, keyed to the build's key.</summary>
        void Yard(BuildState b)
        {
            var fp = b.Footprint;
            // The yard reaches 0.8 beyond the footprint on every side.
            var x = fp.HalfX + 0.8f;
            var y = fp.HalfY + 0.8f;
            _yard = new GameObject("Yard");
            // Kept inactive while it is set up, so the area's enable-time code only runs once its
            // spline and key are in place.
            _yard.SetActive(false);
            _yard.transform.SetParent(transform, false);
            // A closed four-knot spline forms the yard's rectangle.
            _yard.AddComponent<SplineContainer>().Spline = new Spline(new[]
            {
                new BezierKnot(new float3(-x, -y, 0)), new BezierKnot(new float3(x, -y, 0)),
                new BezierKnot(new float3(x, y, 0)), new BezierKnot(new float3(-x, y, 0)),
            }, true);
            _area = _yard.AddComponent<PrivateArea>();
            _area.key = b.KeyId;
            _area.homesInside = false;
            _yard.SetActive(true);
        }

        protected override void Update()
        {
            base.Update();
            // every couple of seconds, hand the yard to the build's owner if they are about.
            if (_area == null || _state == null || (_ownerIn -= Time.deltaTime) > 0) return;
            _ownerIn = 2f;
            var owner = CampOffers.BodyOf(_state.Owner);
            // Give is only called when the owner's body is found and does not already own the
            // area.
            if (owner != null && !_area.Owns(owner)) _area.Give(owner);
        }

        /// <summary>
        /// A wattle fence along the footprint's long side, with a gate leaf for a gate.
        /// </summary>
        void Wattle(BuildState b)
        {
            var fp = b.Footprint;
            _fence = new GameObject("Wattle");
            _fence.SetActive(false);
            _fence.transform.SetParent(transform, false);
            // A turned footprint runs along y, otherwise along x.
            var spline = _fence.AddComponent<SplineContainer>();
            // Example: an unturned footprint with HalfX 2 runs from (−2,0) to (2,0).
            var end = fp.Turned ? new Vector3(0, fp.HalfY, 0) : new Vector3(fp.HalfX, 0, 0);
            spline.Spline = new Spline
            {
                new BezierKnot(-end), new BezierKnot(end)
            };
            var wattle = _fence.AddComponent<Fence>();
            wattle.style = Fence.Style.Wattle;
            wattle.spacing = 0.45f;
            wattle.uneven = 0.1f;
            wattle.height = new Vector2Int(20, 23);
            wattle.missing = 0;
            wattle.broken = 0;
            wattle.breakable = false;
            wattle.blocksWay = true;
            wattle.moss = 0;
            // Seeding from the id makes the fence look the same each time it is raised.
            wattle.seed = (int)b.Id;
            if (b.Kind == BuildKind.Gate)
            {
                // The gate leaf is a child of the fence line.
                var leaf = new GameObject("Gate");
                leaf.transform.SetParent(_fence.transform, false);
                var shut = leaf.AddComponent<FenceGate>();
                shut.width = 1.1f;
                shut.swingsShut = 0.5f;
            }
            _fence.SetActive(true);
        }

        void OnDestroy()
        {
            // Clears the grid box added by Raise, so a destroyed build leaves no blocked ground.
            if (_navBox != 0) NavGrid.RemoveBox(_navBox);
            _navBox = 0;
        }

        /// <summary>
        /// Clients work through the network link; otherwise the chore is ruled on locally.
        /// </summary>
        protected override IChoreLink MakeLink(Character worker) =>
            Net.Authority.IsClient ? new NetBuildLink(worker, _id) : (IChoreLink)new LocalBuildLink(worker, _id);

        /// <summary>Offered only while builds are active and this one's state is known.</summary>
        protected override bool Usable => Builds.Active && _state != null;
    }

    /// <summary>
    /// What there is to do about a build, worked out from its spec, its state and what the character is
    /// carrying right now; what it says when looked at; and carrying out a chore once it is done.
    /// </summary>
    public static class BuildOffers
    {
        /// <summary>
        /// Also the reach the server checks in BuildJobs.
        /// </summary>
        public const float Reach = 3f;
        /// <summary>
        /// The most seconds a single Raise chore can add.
        /// </summary>
        public const float Stretch = 10f;
        /// <summary>
        /// Damage per break, and the upper clamp on the owner's take-down time.
        /// </summary>
        public const float BreakDamage = 30f;
        public const float BreakSeconds = 6f;

        /// <summary>
        /// Null or empty text is returned unchanged.
        /// </summary>
        static string Lower(string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);

        public static void For(BuildState b, IFoodBag bag, ulong actor, List<ChoreOffer> into)
        {
            // The list is cleared even when nothing can be offered.
            into.Clear();
            var spec = b?.Spec;
            if (spec == null || bag == null) return;
            // Actor 0 never counts as the owner.
            var owner = b.Owner == actor && actor != 0;
            if (!b.Done)
            {
                foreach (var (item, _) in spec.Cost)
                {
                    var wants = b.Wants(item);
                    // Items are brought one per chore, with the number still wanted shown.
                    if (wants > 0 && bag.Count(item) > 0)
                        into.Add(Offer(ChoreKind.Bring, item, 1, "Bring {0} ({1} more)", wants));
                }
                if (b.Supplied)
                {
                    var missing = BuildBook.MissingTools(spec, bag);
                    var needed = string.Join("|", Tools(spec));
                    // Each chore covers what remains, capped at Stretch: Work 25 with Worked 20
                    // gives a 5 s offer. Without the tools the offer is still listed, but carries
                    // the refusal.
                    into.Add(Offer(ChoreKind.Raise, null, Mathf.Min(Stretch, spec.Work - b.Worked), "Work on it", null,
                        missing != null ? "You need the right tools." : null,
                        needed.Length > 0 ? needed : null));
                }
                // The owner may give up a site that is not finished.
                if (owner) into.Add(Offer(ChoreKind.Dismantle, null, 2, "Give up the site"));
                return;
            }
            // Each fuel in the bag gets its own stoke offer.
            if (spec.Smokes && b.Fuel < 719)
                foreach (var fuel in new[] { "Firewood", "Brushwood", "Log", "OakLog", "FirLog" })
                    if (bag.Count(fuel) > 0) into.Add(Offer(ChoreKind.Stoke, fuel, 1.5f, "Put {0} on the smoke fire"));
            if (spec.Dries || spec.Smokes)
            {
                // Taking down a rack hung by someone else is marked as theft.
                if (b.Rack != null) into.Add(Offer(ChoreKind.TakeDown, b.Rack.Item, 1.5f, "Take down the {0}", null, null, null, b.Rack.Owner != 0 && b.Rack.Owner != actor));
                // A rack holds one kind of food, up to 8 of it.
                if (b.Rack == null || b.Rack.Count < 8)
                    foreach (var e in FoodBook.All)
                    {
                        var fits = spec.Dries ? BuildBook.Dryable(e) : BuildBook.Smokable(e);
                        if (fits && (b.Rack == null || b.Rack.Item == e.Id))
                        {
                            // Raw foods are counted through the camp book rather than by plain
                            // item count.
                            var has = e.Raw ? CampBook.RawCount(bag, e.Id) : bag.Count(e.Id);
                            if (has > 0) into.Add(Offer(ChoreKind.Hang, e.Id, 2, spec.Dries ? "Hang {0} up to dry" : "Hang {0} in the smoke"));
                        }
                    }
            }
            if (b.Kind == BuildKind.GardenBed) GardenOffers(b, bag, actor, into);
            // The owner takes its own build down; anybody else can only break it, which counts as theft.
            if (owner) into.Add(Offer(ChoreKind.Dismantle, null, Mathf.Clamp(spec.Work * 0.3f, 3, BreakDamage), "Take it down"));
            else into.Add(Offer(ChoreKind.Break, null, BreakSeconds, "Break it down", null, null, string.Join("|", BuildSpecs.Axe), true));
        }

        static void GardenOffers(BuildState b, IFoodBag bag, ulong actor, List<ChoreOffer> into)
        {
            var plot = b.Plot;
            // An empty bed only offers sowing, for each crop whose full seed count is carried.
            if (plot == null)
            {
                foreach (var c in Garden.Crops)
                    if (bag.Count(c.Seed) >= c.Sown)
                        into.Add(Offer(ChoreKind.Sow, c.Seed, 4, "Sow {0}"));
                return;
            }
            if (plot.Wet < 0.75f)
                into.Add(Offer(ChoreKind.Watering, null, 3, "Water the bed", null, Garden.HasWater(bag) ? null : "You need water in a bucket or a waterskin."));
            // Weeds are offered from 0.25, though they are only drawn from 0.5.
            if (plot.Weeds >= 0.25f) into.Add(Offer(ChoreKind.Weed, null, 5, "Pull the weeds"));
            if (Garden.Ready(plot, Builds.Now)) into.Add(Offer(ChoreKind.Harvest, Garden.Of(plot.Seed)?.Crop, 4, "Harvest the {0}", null, null, null, plot.Owner != 0 && plot.Owner != actor));
        }

        static string GardenLooked(BuildState b, double now)
        {
            var plot = b.Plot;
            if (plot == null) return Core.Loc.F("{0}: dug and bare.", Core.Loc.T(b.Spec.Name));
            string stage;
            switch (Garden.Stage(plot, now))
            {
                case GardenStage.Sown: stage = "just sown"; break;
                case GardenStage.Young: stage = "coming up"; break;
                case GardenStage.Grown: stage = "growing"; break;
                case GardenStage.Ripe: stage = "ripe"; break;
                default: stage = "gone to seed"; break;
            }
            var detail = new List<string> { Core.Loc.T(stage) };
            // Only a bed with no wetness left is called dry.
            if (plot.Wet <= 0) detail.Add(Core.Loc.T("dry"));
            if (plot.Weeds >= 0.5f) detail.Add(Core.Loc.T("weedy"));
            return Core.Loc.F("{0}: {1}, {2}.", Core.Loc.T(b.Spec.Name),
                Lower(CampOffers.NameOf(Garden.Of(plot.Seed)?.Crop ?? plot.Seed)), string.Join(", ", detail));
        }

        // the first of each set of tools the work accepts.
        static IEnumerable<string> Tools(BuildSpec s)
        {
            // Empty tool sets are skipped.
            foreach (var tool in s.Tools) if (tool.Length > 0) yield return tool[0];
        }

        static ChoreOffer Offer(ChoreKind kind, string item, float seconds, string label, object arg = null, string missing = null, string tool = null, bool theft = false)
        {
            var text = Core.Loc.T(label);
            // {0} becomes the item's name with a lowercase first letter, or nothing when there is
            // no item; {1} is arg.
            if (text.Contains("{0}")) text = string.Format(text, item != null ? Lower(CampOffers.NameOf(item)) : "", arg);
            // The refusal is appended without its final period: "Work on it - you need the right
            // tools", where the translation leaves the text unchanged.
            if (missing != null) text = text + " - " + Lower(Core.Loc.T(missing)).TrimEnd('.');
            return new ChoreOffer { Kind = kind, Item = item, Seconds = seconds, Missing = missing, Label = text, Tool = tool, Theft = theft };
        }

        /// <summary>What a character looking at it is told - how far along, what it wants, and whether
        /// it is falling into ruin.</summary>
        public static string Looked(BuildState b, double now)
        {
            var spec = b?.Spec;
            if (spec == null) return null;
            if (!b.Done)
            {
                var want = new List<string>();
                foreach (var (item, _) in spec.Cost) if (b.Wants(item) > 0) want.Add(b.Wants(item) + " " + Lower(CampOffers.NameOf(item)));
                return want.Count > 0
                    ? Core.Loc.F("{0}: still wants {1}.", Core.Loc.T(spec.Name), string.Join(", ", want))
                    : Core.Loc.F("{0}: {1}% built.", Core.Loc.T(spec.Name), Mathf.RoundToInt(100f * b.Worked / Mathf.Max(1f, spec.Work)));
            }
            // A bed that stands is described by what grows in it.
            if (b.Kind == BuildKind.GardenBed && !b.Ruined(now)) return GardenLooked(b, now);
            return b.Ruined(now) ? Core.Loc.F("{0}, falling into ruin.", Core.Loc.T(spec.Name)) : Core.Loc.T(spec.Name);
        }

        /// <summary>Carries out a chore on a build.</summary>
        /// <returns>The refusal, or null when it worked; <paramref name="said"/> is an extra remark, if any.</returns>
        public static string Do(Character worker, BuildState b, ChoreKind kind, string item, float seconds, out string said)
        {
            said = null;
            var inv = worker != null ? worker.GetComponentInChildren<CharacterInventory>() : null;
            // A worker without an inventory gets the same refusal as a missing build.
            if (inv == null || b == null) return "There is no such thing to build.";
            var bag = new CampBag(inv);
            var book = Builds.Book;
            var who = Dressing.ActorOf(worker);
            var now = Builds.Now;
            string refused = null;
            switch (kind)
            {
                case ChoreKind.Bring:
                    // Bring refuses when the book took nothing.
                    refused = book.Bring(b, bag, item) > 0 ? null : "It needs none of that.";
                    break;
                case ChoreKind.Raise:
                    // The raised notice only goes out when the work succeeds.
                    if (book.Work(b, bag, seconds, out refused)) Builds.Raised(b, worker);
                    break;
                case ChoreKind.Dismantle:
                    refused = book.TakeDown(b, bag, who, now);
                    // A build that is taken down is forgotten and no change is told.
                    if (refused == null) { Builds.Forget(b.Id); return null; }
                    break;
                case ChoreKind.Break:
                    var gone = book.Strike(b, BreakDamage);
                    // Every strike is reported as theft, whether or not the build falls.
                    Law.Justice.Report(Law.Offence.Theft, worker, CampOffers.BodyOf(b.Owner),
                        new Vector2(b.X, b.Y), 2);
                    if (gone) { Builds.Forget(b.Id); return null; }
                    break;
                case ChoreKind.Hang:
                    refused = book.Hang(b, bag, who, item, now);
                    break;
                case ChoreKind.Stoke:
                    refused = book.Feed(b, bag, item);
                    break;
                case ChoreKind.Sow:
                    refused = Garden.Sow(b, bag, who, item);
                    break;
                case ChoreKind.Watering:
                    refused = Garden.Water(b, bag);
                    break;
                case ChoreKind.Weed:
                    refused = Garden.Weed(b);
                    break;
                case ChoreKind.Harvest:
                    // Read before the harvest, so the owner reported is the one the plot had when
                    // the chore began.
                    var tenant = b.Plot?.Owner ?? 0;
                    refused = Garden.Harvest(b, bag, now, out var given);
                    if (refused == null && tenant != 0 && tenant != who)
                        Law.Justice.Report(Law.Offence.Theft, worker, CampOffers.BodyOf(tenant),
                            new Vector2(b.X, b.Y), 2);
                    break;
                case ChoreKind.TakeDown:
                    var owner = b.Rack?.Owner ?? 0;
                    refused = book.TakeDownRack(b, bag, now, out var dry);
                    // A rack taken down before it has dried still succeeds, but adds a remark.
                    said = refused == null && !dry ? "It has not dried yet." : null;
                    if (refused == null && owner != 0 && owner != who)
                        Law.Justice.Report(Law.Offence.Theft, worker, CampOffers.BodyOf(owner),
                            new Vector2(b.X, b.Y), 2);
                    break;
                // Unknown kinds change nothing and tell no one.
                default: return "There is no such thing to build.";
            }
            // Raise is the only chore that tells the watchers even when refused, and then returns
            // its refusal.
            if (refused != null && kind != ChoreKind.Raise) return refused;
            // Tell the watchers what the chore changed.
            Builds.Tell(b);
            return refused;
        }
    }
}
