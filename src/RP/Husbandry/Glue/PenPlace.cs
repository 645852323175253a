/*
 * Puts a pen's troughs, straw bed and nests into the world as chore targets. Make builds each spot
 * with a trigger collider shaped for its kind and, outside headless runs, a sprite renderer. Show
 * then picks a sprite for the spot's current state, painting each one once and caching it in a
 * dictionary shared by every place. Working a spot goes through the husbandry care link for its
 * pen, wrapped as a herd chore link. The overrides decide when the spot can be tended, what it is
 * called and where a worker stands.
 */
using System.Collections.Generic;
using Interaction;
using UI.Pixel;
using UnityEngine;
using Work;
using Work.Glue;

namespace RP.Husbandry.Glue
{
    /// <summary>A pen's work spot in the world: a feed or water trough, a bed of straw or
    /// a nest, worked as a chore target.</summary>
    public class PenPlace : ChoreTarget, IRequestsItself
    {
        /// <summary>
        /// Sprites are kept by state key, shared across all places and cleared when subsystems
        /// register. Their textures and sprites are made DontSave so they are never written into a
        /// scene.
        /// </summary>
        static readonly Dictionary<int, Sprite> Sprites = new Dictionary<int, Sprite>();
        SpriteRenderer _renderer;
        /// <summary>
        /// Key of the sprite shown last; -1 matches no key, so the first Show always sets a sprite.
        /// </summary>
        int _shown = -1;

        [UnityEngine.RuntimeInitializeOnLoadMethodAttribute(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Sprites.Clear();
        }

        /// <summary>Makes a pen's work spot under the given parent: a trigger collider sized
        /// to the spot and, when graphics run, its sprite.</summary>
        public static PenPlace Make(Transform under, uint pen, WorkSpot spot, Vector3 at, bool rack = false, string egg = null)
        {
            // Nests are named Egg, and every other spot takes its enum name.
            var go = new GameObject(spot == WorkSpot.Nest ? "Egg" : spot.ToString()) { hideFlags = HideFlags.DontSave };
            go.transform.SetParent(under, true);
            go.transform.position = at;
            var col = go.AddComponent<BoxCollider2D>();
            col.isTrigger = true;
            switch (spot)
            {
                case WorkSpot.FeedTrough:
                    // A hay rack's box is larger and set higher than a grain trough's, in line
                    // with its higher work height of 0.4 against 0.16.
                    col.size = rack ? new Vector2(1.05f, 0.8f) : new Vector2(0.95f, 0.4f);
                    col.offset = new Vector2(0, rack ? 0.35f : 0.18f);
                    break;
                case WorkSpot.WaterTrough: col.size = new Vector2(1.2f, 0.4f); col.offset = new Vector2(0, 0.18f); break;
                case WorkSpot.Bed:         col.size = new Vector2(1.25f, 0.55f); col.offset = new Vector2(0, 0.28f); break;
                default:                   col.size = new Vector2(0.3f, 0.25f); col.offset = new Vector2(0, 0.08f); break;
            }
            var place = go.AddComponent<PenPlace>();
            place.Pen = pen;
            place.Spot = spot;
            place.Rack = rack;
            place.Egg = egg;
            // Headless runs get no renderer, so Show returns at once for them.
            if (!Core.Headless.Active)
            {
                place._renderer = go.AddComponent<SpriteRenderer>();
                // The straw bed draws below the other sprites at order -2, and the rest draw at 1.
                // A bed starts at state 2, and every other spot starts at 3.
                place._renderer.sortingOrder = spot == WorkSpot.Bed ? -2 : 1;
                place.Show(spot == WorkSpot.Bed ? 2 : 3, 0);
            }
            return place;
        }

        public uint Pen { get; private set; }
        public WorkSpot Spot { get; private set; }
        public string Egg { get; private set; }
        public bool Rack { get; private set; }

        public void Show(int a, int b = 0)
        {
            if (_renderer == null) return;
            // Nest keys depend only on the egg: 9000 for none or any other egg, 9001 for a duck
            // egg and 9002 for a goose egg. Other keys pack the spot times 1000, plus 500 for a
            // rack, plus both clamped states as digits. For example, a rack at states 3 and 0 gets
            // its spot value times 1000 plus 530.
            int key = Spot == WorkSpot.Nest
                    ? 9000 + (Egg == "GooseEgg" ? 2 : Egg == "DuckEgg" ? 1 : 0)
                    : ((int)Spot * 1000 + (Rack ? 500 : 0) + Mathf.Clamp(a, 0, 9) * 10 + Mathf.Clamp(b, 0, 9));
            // When the key has not changed, the renderer is left alone.
            if (key == _shown) return;
            _shown = key;
            // A cached sprite that has been destroyed compares equal to null in Unity, so it is
            // painted again.
            if (!Sprites.TryGetValue(key, out var sprite) || sprite == null)
            {
                PixelPaint p;
                switch (Spot)
                {
                    case WorkSpot.FeedTrough: p = Rack ? PenArt.Rack(a) : PenArt.GrainTrough(a); break;
                    case WorkSpot.WaterTrough: p = PenArt.WaterTrough(a); break;
                    case WorkSpot.Bed:         p = PenArt.Bed(a, b); break;
                    default:                   p = PenArt.Egg(Egg); break;
                }
                var t = p.Make();
                t.filterMode = FilterMode.Point;
                t.hideFlags = HideFlags.DontSave;
                sprite = Sprite.Create(t, new Rect(0, 0, t.width, t.height),
                                       new Vector2(0.5f, Spot == WorkSpot.Bed ? 0.5f : 0.1f), 32);
                sprite.hideFlags = HideFlags.DontSave;
                Sprites[key] = sprite;
            }
            _renderer.sprite = sprite;
        }

        /// <summary>
        /// Tending needs the husbandry route to allow it, with the sim active and this pen known to
        /// it. Whether a pixel game is open is also taken into account.
        /// </summary>
        protected override bool Usable => CareAccess.CanTend(Husbandry.Route, Husbandry.Active && Husbandry.Sim.Pen(Pen) != null, PixelGameHost.IsOpen);
        public override string InteractionText => Core.Loc.T(Spot switch
        {
            WorkSpot.FeedTrough => Rack ? "Hay rack" : "Feed trough",
            WorkSpot.WaterTrough => "Water trough",
            WorkSpot.Bed => "Bed of straw",
            _ => Husbandry.ItemName(Egg),
        });

        /// <summary>
        /// Nests offer no look option.
        /// </summary>
        protected override bool OffersLook => Spot != WorkSpot.Nest;

        protected override IChoreLink MakeLink(Player.Character worker)
        {
            var care = Husbandry.CareLink(worker, CareTarget.PenOf(Pen));
            // A worker with no care link gets no chore link, so the spot offers him nothing to do.
            return care == null ? null : new HerdChoreLink(care, Spot, Husbandry.Config, Husbandry.ItemName, Egg);
        }
        // How high the work is done at this spot.
        protected override float WorkHeight(ChoreOffer offer)
        {
            switch (Spot)
            {
                case WorkSpot.FeedTrough: return Rack ? 0.4f : 0.16f;
                case WorkSpot.WaterTrough: return 0.18f;
                default:                   return 0.02f;
            }
        }

        public override Vector2 ApproachFor(Vector2 from, ChoreOffer offer, bool atFrame)
        {
            var point = WorkPoint;
            switch (Spot)
            {
                // At a rack, stand beside it on the side he comes from.
                case WorkSpot.FeedTrough when Rack:
                    // Take a rack whose point is at x 5 and a worker coming from x 7: he stands at
                    // x 5.75, slightly above the point.
                    return point + new Vector2(from.x >= point.x ? 0.75f : -0.75f, 0.05f);
                // At a trough, stand before or behind it, within its width.
                case WorkSpot.FeedTrough:
                case WorkSpot.WaterTrough:
                    // Take a trough whose point is at x 5 and a worker coming from x 6: he stands
                    // at x 5.35. He stands 0.3 below the point when he comes from below, and 0.42
                    // above it otherwise.
                    return point + new Vector2(Mathf.Clamp(from.x - point.x, -0.35f, 0.35f), from.y < point.y ? -0.3f : 0.42f);
                default: return base.ApproachFor(from, offer, atFrame);
            }
        }
    }
}
