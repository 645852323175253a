using System;
using System.Collections.Generic;
using Audio;
using static Core.Enums;
using Player;
using UI.Pixel;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// One tree, falling.
    ///
    /// Everything solid in the world was a bitmap before this, and it is still a bitmap -- the
    /// difference is that this one turns and comes down. A tree has no centre: it is a grain
    /// with a hinge at the bottom, and what it does depends on how far along it is.
    ///
    ///   Standing  -- the hinge is the whole mass. This is a flat shape with a collider on it,
    ///                the same as every other piece of wood in the game, so cutting a sliver off
    ///                the leaning side degrades it like the rest of them do; only the fibres left
    ///                <see cref="Bent"/>, and only then does a strike become a fall.
    ///   Hinged    -- it has committed. It still has <see cref="_hold"/> -- the wood it has not
    ///                yet given away -- and while that lasts it swings slowly and changes body.
    ///   Falling   -- the hinge is gone and what is falling is a lever: the part above the
    ///                hinge, torquing on a point in the fibres.
    ///   Landing   -- it is down; the part that has gone on down is falling the last of its way.
    ///   Lying     -- it is a log. <see cref="Down"/> is the boundary, because it has to be: once
    ///                the mass has been put somewhere it is a different length and a different
    ///                shape, and that is a fresh picture of the log lying there, not the same one
    ///                turned.
    ///
    /// So while it is standing nothing moves at all and the tree is byte-identical to what it
    /// has always been. Nothing here is animation over a finished tree; a tree, a fence, a gate
    /// and a signpost are all the same <see cref="WoodPicture"/>, and the only one that ever
    /// turns is a tree.
    ///
    /// The grain is a direction in the world and everything else is projected from it. The
    /// picture's own rows stay pixel rows: the hinge is the wood at the base, and from there up
    /// is where the break can come.
    /// </summary>
    public class WoodChunk : MonoBehaviour
    {
        public enum State { Standing, Hinged, Falling, Landing, Lying }

        /// <summary>Raised every time this one breaks into pieces -- the pipe count, for the tests.</summary>
        public event Action<WoodChunk, WoodChunk, Vector2> Snapped;

        public State Now { get; private set; }

        /// <summary>How hard the wood is to break: every blow's damage is divided by it. 1 for a tree.</summary>
        public float toughness = 1f;

        /// <summary>
        /// Rows from the hinge to the top inclusive: hinge 0 and top 40 is 41 px, 1.28 m.
        /// </summary>
        public float Height => _picture == null
            ? _tall
            : Mathf.Max(0f, (Top() - _hinge.y + 1) * Pixel);

        /// <summary>The <see cref="Breakable"/> it stands on -- so the AI can be told a holder has
        ///    fallen, rather than having to find it again.</summary>
        public Breakable Breaks => _breaks;

        const float Pixel = 1f / 32f;

        /// <summary>How much a tilted pixel keeps its full height. The angle the camera looks at
        ///    the ground at is 1 over this, so a plank stays a plank rather than collapsing into
        ///    a surface. Used by the standing drawing and by falling, for the same reason:
        ///    both are placing a vertical surface somewhere and have to foreshorten it the same
        ///    way.</summary>
        const float Depth = 0.6f;

        // The falling body. A pixel above the ground is a point mass on an arm, so the torque
        // out is the torque that was put in and nothing adds or is lost along the way.
        const float Gravity = 9f;

        SpriteRenderer _drawn;
        WorldLight.HeightVolume _volume;
        Breakable _breaks;
        BoxCollider2D _body;

        /// <summary>Not a member object: a brief is getting serialised into the save.</summary>
        [NonSerialized] WoodPicture _picture;
        System.Random _roll;
        float _tall;

        /// <summary>No chips and no impact effect while this is set.</summary>
        bool _quiet;

        /// <summary>This fall was forced by <see cref="Fell"/>: it goes over whatever the lean says.</summary>
        bool _forced;

        /// <summary>No break sound while this is set -- a fall laid down in one frame.</summary>
        bool _silent;

        // WHERE the hinge is -- in grid coordinates of the picture, so the coordinates this keeps
        // will always agree with what is on screen. Bottom row of the sprite the cell was
        // authored from, the row the wood is anchored to: everything above is standing on
        // nothing, which is what gives a cut bottom row something to be the hinge.
        Vector2Int _hinge;

        // What is drawn -- kept so a break does not move the wood on screen. The object is
        // re-anchored to its lowest remaining pixel whenever the sprite changes (because every
        // other standing thing -- the actors, their lamps, the TBN -- keys its height off that), and
        // cutting free from the foot would otherwise make the tree below stand up straight, shifted.
        Vector3 _at;                        // true world point of the hinge
        Vector3 _axis;                      // horizontal, across the grain
        Vector3 _grain = Vector3.forward;   // what the board stands along; rotated by the fall

        // the fall
        float _angle;               // tilt from vertical, towards the picture's +u
        float _spin;                // angular speed about the hinge
        float _hold;                // hp in the hinge
        float _drop;                // metres fallen since it left the hinge
        float _set;                 // the same lag as in the shader: it leans before it goes

        bool _settledWay;           // fell towards what was hit, or towards the lean?
        float _falling;             // seconds in the air, held against never landing
        bool _bounced;              // hit the ground once already, and gone back up once

        // The laid drawing keeps the whole picture's position: the part that lies is the part
        // that was separated, left where it stood rather than packed against the hinge.
        Vector2 _drawnAt;           // the hinge's drawn point, minus the object's
        Vector2 _perU, _perV;       // the picture pixels, projected -- rows are up-picture, always

        Texture2D _texture;
        Sprite _sprite;

        /// <summary>Tear debris, formed this frame and then thrown by <see cref="Throw"/> --
        ///    kept as a field so a long fall's two new pieces add to it rather than replace it.</summary>
        readonly List<Color32> _chips = new List<Color32>();

        /// <summary>An <see cref="Object.Destroy"/> that works in the editor too -- the toppling of a
        ///    projected tree runs there, and in a test, whenever the plumbing opens a tree loaded.</summary>
        static void Kill(UnityEngine.Object thing)
        {
            if (thing == null) return;
            // Destroy is deferred and allowed only in play mode; elsewhere the object goes at
            // once.
            if (Application.isPlaying) Destroy(thing);
            else DestroyImmediate(thing);
        }

        /// <summary>Stands a drawn wood prop up: adds this component beside the drawn sprite,
        ///    hooks it to the prop's <see cref="Breakable"/>, and takes the prop's trigger
        ///    BoxCollider2D as its body. The object's own transform is left alone.</summary>
        public static WoodChunk Stand(SpriteRenderer drawn, WorldLight.HeightVolume volume, Breakable breaks)
        {
            var me = drawn.gameObject.AddComponent<WoodChunk>();
            me._drawn = drawn;
            me._volume = volume;
            me._breaks = breaks;
            me._tall = breaks != null ? breaks.tall : 1f;
            // Seeded from the position, so a prop at the same spot cracks and sheds chips the same
            // way every run. For example, (2.5, 1.0) gives 2492.5 + 131, which rounds to 2624.
            me._roll = new System.Random(Mathf.RoundToInt(
                drawn.transform.position.x * 997f + drawn.transform.position.y * 131f));

            // The Breakable is now where the health is. Here the wood is knocked down instead of
            // ticking down, and the damage is a property of the wood rather than of the object
            // the tree happened to be authored on this time.
            if (breaks != null)
            {
                breaks.health = float.MaxValue;
                breaks.Struck += me.Struck;
            }

            me._body = FindBody(drawn.gameObject);
            return me;
        }

        static BoxCollider2D FindBody(GameObject on)
        {
            // Only a trigger box is taken as the body; solid ones are left to their owners.
            foreach (var c in on.GetComponents<BoxCollider2D>())
                if (c.isTrigger) return c;
            return null;
        }

        // ------------------------------------------------------------------
        // the picture, taken off the drawn sprite the first time it is hit

        void Take()
        {
            if (_picture != null) return;
            var sprite = _drawn.sprite;
            int sw, sh;
            var image = Read(sprite, out sw, out sh);
            if (_drawn.flipX) Flip(image, sw, sh);

            // Scales the pivot to 32 pixels per unit, the same scale Read uses; a 16-ppu pivot of
            // (8, 0) becomes (16, 0).
            var pivot = sprite.pivot * (32f / sprite.pixelsPerUnit);
            // Mirrors the pivot with the image: a width of 40 and a pivot x of 12 becomes 28.
            int ax = Mathf.RoundToInt(_drawn.flipX ? sw - pivot.x : pivot.x);
            int ay = Mathf.RoundToInt(pivot.y);

            // Whatever of this same prop drawn itself on top of the trunk -- the crown of a
            // spruce, a pine or a cedar. It is the same object: left drawn over a hollow it
            // stops where the trunk stopped and does not come down with it. Drawn by its own
            // renderer, so its own frame and flip, from corner to corner of the picture.
            foreach (var other in GetComponentsInChildren<SpriteRenderer>())
            {
                if (other == _drawn || other.sprite == null) continue;
                if (!other.enabled) continue;
                int ow, oh;
                var oimage = Read(other.sprite, out ow, out oh);
                if (other.flipX) Flip(oimage, ow, oh);
                var opivot = other.sprite.pivot * (32f / other.sprite.pixelsPerUnit);

                // Whole pixels, because only whole pixels can be lined up with anything: the
                // trunk's are worked out the same way, above, and a half-pixel placed here would
                // be a crown that is real and a crown that has half a pixel of stem in it.
                var off = (Vector2)((other.transform.position - transform.position) * 32f);
                int at = Mathf.RoundToInt(off.x + ax -
                                          (other.flipX ? ow - opivot.x : opivot.x));
                int zt = Mathf.RoundToInt(off.y + ay - opivot.y);
                for (int v = 0; v < oh; v++)
                    for (int u = 0; u < ow; u++)
                    {
                        var colour = oimage[v * ow + u];
                        if (colour.a == 0) continue;
                        int x = at + u, y = zt + v;
                        if (x < 0 || y < 0 || x >= sw || y >= sh) continue;
                        // Crown pixels over wood the trunk picture already has are blended onto
                        // it; those over its empty pixels are taken as they are.
                        if (image[y * sw + x].a == 0) { image[y * sw + x] = colour; continue; }

                        // A leaf is semi-transparent and part of the canopy, and the picture
                        // is binary: ATop it onto what is there and the green stays green and
                        // the pixel is solid, where overwriting by an alpha of 230 would have
                        // made an absent leaf on top of the tree and a hole under every one.
                        image[y * sw + x] = colour.a >= 250 ? colour :
                            (Color32)Color.Lerp(image[y * sw + x], colour, colour.a / 255f);
                    }

                // Its pixels are now in the picture, so its own renderer is turned off or it would
                // be drawn twice.
                other.enabled = false;
            }

            _picture = new WoodPicture(sw, sh, image);
            _hinge = new Vector2Int(ax, ay);
            _at = True(transform.position);

            // The image was already flipped above; leaving the flag set would flip the drawing a
            // second time.
            _drawn.flipX = false;
            Draw();
        }

        public static Color32[] Read(Sprite sprite, out int w, out int h)
        {
            var image = ReadRaw(sprite, out int sw, out int sh);
            float k = 32f / sprite.pixelsPerUnit;
            if (Mathf.Approximately(k, 1f)) { w = sw; h = sh; return image; }

            // Scenes are authored with whatever pixelsPerUnit a prop was brought in at, and
            // every other use of one -- the drawn ones included -- scales it. The picture is
            // cut in world pixels, so it is read at world scale here too; the hinge, which is
            // authored against the SPRITE's pivot, is converted the same way at the call.
            w = Mathf.Max(1, Mathf.RoundToInt(sw * k));
            h = Mathf.Max(1, Mathf.RoundToInt(sh * k));
            var big = new Color32[w * h];
            for (int v = 0; v < h; v++)
                for (int u = 0; u < w; u++)
                    big[v * w + u] = image[Mathf.Min(sh - 1, (int)(v / k)) * sw + Mathf.Min(sw - 1, (int)(u / k))];
            return big;
        }

        /// <summary>
        ///    The authored sprite at its own scale. A texture that is not CPU-readable -- which
        ///    is what Unity makes of anything imported as a Sprite with <i>Read/Write off</i> --
        ///    has to be read off the GPU, with the RenderTexture set and put back.
        /// </summary>
        public static Color32[] ReadRaw(Sprite sprite, out int sw, out int sh)
        {
            var rect = sprite.textureRect;
            sw = Mathf.RoundToInt(rect.width);
            sh = Mathf.RoundToInt(rect.height);
            var tex = sprite.texture;

            if (tex.isReadable)
            {
                var whole = tex.GetPixels(Mathf.RoundToInt(rect.x), Mathf.RoundToInt(rect.y), sw, sh);
                var image = new Color32[whole.Length];
                for (int i = 0; i < whole.Length; i++) image[i] = whole[i];
                return image;
            }

            // A picture written down earlier saves a CPU copy of a sprite sheet per tree.
            if (UI.Pixel.PixelUI.Raw(sprite, out int rw, out int rh) is {} kept &&
                rw == sw && rh == sh)
                return kept;

            // The cache turned off, or the picture is not in it (loaded after the cache was last
            // built, or a texture the import rewrote between the two): the same blit as before.
            using (BuildTimes.Time("sprite read off the GPU"))
            {
                var on = RenderTexture.GetTemporary(tex.width, tex.height, 0, RenderTextureFormat.ARGB32);
                var prior = RenderTexture.active;
                Graphics.Blit(tex, on);
                RenderTexture.active = on;
                var copy = new Texture2D(sw, sh, TextureFormat.RGBA32, false);
                copy.ReadPixels(new Rect(rect.x, rect.y, sw, sh), 0, 0);
                copy.Apply(false);
                // The previous render target is restored before the temporary one is released, so
                // active never points at a released texture.
                RenderTexture.active = prior;
                RenderTexture.ReleaseTemporary(on);
                var image = copy.GetPixels32();
                // The pixel array already holds the data, so the scratch texture can go at once.
                Kill(copy);
                return image;
            }
        }

        static void Flip(Color32[] image, int w, int h)
        {
            for (int v = 0; v < h; v++)
                for (int u = 0; u < w / 2; u++)
                    (image[v * w + u], image[v * w + (w - 1) - u]) = (image[v * w + (w - 1) - u], image[v * w + u]);
        }

        /// <summary>Weathers the wood from the given roll: cracks and notches in proportion to
        ///    <paramref name="amount"/>, and, when <paramref name="down"/> is set, a break whose
        ///    upper part is either gone or already lying on the ground.</summary>
        public void Ruin(System.Random roll, float amount, bool down)
        {
            if (amount <= 0f || _drawn == null || _drawn.sprite == null) return;

            Take();
            _roll = roll;
            // Weathering sheds no chips and no impact effect; Tear below runs under the same flag.
            _quiet = true;
            var picture = _picture;
            int top = Top();

            // The upper bound is exclusive: an amount of 0.5 allows 0 to 3 cracks.
            int cracks = roll.Next(0, 2 + Mathf.RoundToInt(amount * 4f));
            for (int i = 0; i < cracks; i++)
            {
                // The Max keeps the range non-empty when the top row is at or below the hinge.
                int v = roll.Next(_hinge.y, Mathf.Max(_hinge.y + 1, top));
                int left = picture.left[v];
                int right = picture.right[v];
                // At least two interior columns are needed for Next to have a choice.
                if (left >= 0 && right > left + 2)
                    picture.Crack(roll.Next(left + 1, right), v, 3 + roll.Next(0, 10),
                        roll.NextDouble() < 0.5 ? 1 : -1, roll);
            }

            int notches = roll.NextDouble() < amount ? roll.Next(1, 3) : 0;
            for (int i = 0; i < notches; i++)
                picture.Notch(roll.Next(_hinge.y + 4, Mathf.Max(_hinge.y + 5, top - 4)),
                    roll.NextDouble() < 0.5 ? 1 : -1, 0.8f + (float)roll.NextDouble() * 2.5f, null, roll);

            if (!down)
            {
                _quiet = false;
                Draw();
                return;
            }

            // The power skews breaks towards low rows: a roll of 0.5 becomes about 0.33.
            float low = Mathf.Pow((float)roll.NextDouble(), 1.6f);
            // With hinge 0 and top 60, a low of 0.33 gives 3 + round(11.9) = row 15, clamped to
            // between one row above the hinge and two below the top.
            int row = Mathf.Clamp(_hinge.y + 3 + Mathf.RoundToInt(low * (top - _hinge.y) * Depth), _hinge.y + 1, top - 2);
            int side = roll.NextDouble() < 0.5 ? 1 : -1;
            float turn = (float)(roll.NextDouble() * Mathf.PI * 2d);
            // The screen direction is squashed and pushed downward before normalising.
            var way = new Vector2(Mathf.Cos(turn), Mathf.Sin(turn) * 0.4f - 0.3f).normalized;
            var fell = Tear(row, side, way, 0f);
            _quiet = false;
            if (fell == null) return;

            // In about a third of cases the upper part is removed rather than laid down.
            if (roll.NextDouble() < 0.35)
            {
                Kill(fell.gameObject);
                return;
            }

            var grain = Ground(way);
            fell._grain = grain;
            // Laid 0.1 along the ground and raised to its own radius, the height it rests at once
            // down.
            fell._at = new Vector3(fell._at.x + grain.x * 0.1f, fell._at.y + grain.y * 0.1f, fell.Radius());
            fell.Down();
        }

        // ------------------------------------------------------------------
        // hits

        void Struck(Breakable hit, float damage, Vector2 way)
        {
            if (this == null || !isActiveAndEnabled) return;     // ended already, or a stale call
            Take();

            var at = Local(hit.LastPoint);
            int cu = Mathf.Clamp(Mathf.RoundToInt(at.x), 0, _picture.w - 1);
            int cv = Mathf.Clamp(Mathf.RoundToInt(at.y), 0, _picture.h - 1);
            var swing = hit.LastFrom - hit.LastPoint;

            // Which side was struck, from the swing rather than the contact point: a hit near
            // the middle would read as whichever of 1 and -1 it lands nearest.
            int side = Now == State.Lying
                ? (_perU.y >= 0f ? 1 : -1)
                : (Vector2.Dot(swing, _perU) >= 0f ? 1 : -1);

            _chips.Clear();
            float load;         // how far this blow bends the wood, by the kind of blow
            switch (hit.LastKind)
            {
                case WoundKind.Cut:
                    // A blow of 20 at toughness 1 notches 2.4 deep and loads 5; a stab loads 3 and
                    // a crush 9. The notch's returned row replaces the struck row.
                    cv = _picture.Notch(cv, side, Mathf.Clamp(damage * 0.12f / toughness, 0.12f, 6f), _chips, _roll);
                    load = damage * 0.25f / toughness;
                    break;
                case WoundKind.Stab:
                case WoundKind.Arrow:
                    _picture.Stab(cu, cv, damage / 12f / toughness, _roll);
                    load = damage * 0.15f / toughness;
                    break;
                default:
                    _picture.Crush(cv, side, damage / 12f / toughness, _chips, _roll);
                    load = damage * 0.45f / toughness;
                    break;
            }

            // Must run before the state switch: Bent can reach Tear, which clears _chips, and the
            // blow's own chips would be lost.
            Throw(_chips, cv, side, way);

            switch (Now)
            {
                case State.Standing:
                    Bent(cv, load, way);
                    break;
                case State.Hinged:
                case State.Falling:
                    // Off-centre and into the hinge: it comes around faster and can lose the grip.
                    _hold -= damage * 0.015f / toughness;
                    // Rotating the grain about the axis moves its top towards Cross(_axis,
                    // _grain), so a blow pushing that way speeds the swing and one pushing against
                    // it slows or reverses it. A blow of 20 changes spin by 0.24.
                    _spin += Mathf.Sign(Vector3.Dot(Ground(way), Vector3.Cross(_axis, _grain))) * damage * 0.012f;
                    break;
                case State.Lying:
                    Parted(cv, side);
                    break;
            }

            // A blow that emptied the picture removes the object instead of drawing nothing.
            if (_picture != null && _picture.Empty)
            {
                Kill(gameObject);
                return;
            }
            Draw();
        }

        /// <summary>Breaking across the grain, exactly where it is when the fibres come apart,
        ///    into two pieces. <see cref="WoodPicture.Tear"/> draws the seam through cells that
        ///    are still whole and thins the two sides the crack crossed, so the edge it leaves is
        ///    the thing that was being loaded. The piece that has NOT fallen is handed to a new
        ///    <see cref="WoodChunk"/> whose foot is its own lowest wood: while the hinged one
        ///    kept that, the stump sat on the ground and the timber floated where it had been
        ///    cut -- the same specimen the <see cref="Breakable"/> makes with its snap.</summary>
        void Bent(int v, float load, Vector2 way)
        {
            // Breaks where it is held LEAST, allowed to be narrower than the wood that is
            // there: the break is sought in the part above the hinge, and under the hinge is
            // not really wood for the purpose (a tree that starts at its hinge still has to
            // be able to fall).
            float weak = _picture.Weakest(_hinge.y, v, load, out int broke);

            // What is left thin enough that it visibly flexed is felled there too, even when
            // nothing cracked yet: the higher the row and the thinner its fibres, the more it gives.
            int topCrack = Top();
            for (int vv = Mathf.Max(0, _hinge.y); vv < topCrack; vv++)
            {
                if (_picture.whole[vv] == 0) continue;
                float holding = _picture.Holding(vv);
                // The factor grows with the distance from the top row and with thinner fibres. A
                // holding under 0.5 counts as 0.5, since the divisor is floored at 0.25. For
                // example, 50 rows below the top with holding 2 gives 50*0.06/4 = 0.75.
                float f = (topCrack - vv) * 0.06f / Mathf.Max(0.25f, holding * holding);
                if (f > weak) { weak = f; broke = vv; }
            }
            // A break below the hinge row does not count.
            if (broke < 0 || broke <= _hinge.y - 1) return;
            if (weak < 0.65f) return;

            // It breaks towards the nearest notch when there is one, otherwise away from the blow.
            int side = _picture.notches.Count > 0 ? Nearest(broke).Item2
                : (Vector2.Dot(-way, _perU) >= 0f ? 1 : -1);

            // The hold left in the hinge: weak 0.8 gives 0.4 and a slow hinged swing; weak 0.65
            // gives 0.55. Weak 1 or more gives 0, and the piece starts already falling.
            Tear(broke, side, way, weak < 1f ? Mathf.Clamp01(1.2f - weak) : 0f);
        }

        // The notch nearest to this row.
        (int, int, float) Nearest(int row)
        {
            var best = _picture.notches[0];        // notches is non-empty here: the caller just checked.
            foreach (var n in _picture.notches)
                if (Mathf.Abs(n.Item1 - row) < Mathf.Abs(best.Item1 - row)) best = n;
            return best;
        }

        /// <summary>Breaks the wood in two at this seam, keeps the picture below (and the hinge),
        ///    and hands the rest to a new <see cref="WoodChunk"/> -- which goes down at once when
        ///    <paramref name="hold"/> is zero. Returns that chunk, or null if nothing came off.</summary>
        WoodChunk Tear(int row, int side, Vector2 way, float hold)
        {
            if (!_silent) GameSounds.At("World/Wood/Break", Drawn(_picture.w * 0.5f, row), 1f, 18f, AudioBus.World);

            // Clears whatever the blow left, so the blow's chips must already have been thrown.
            _chips.Clear();
            _picture.Tear(row, side, _roll, _chips, out var lower, out var lowerAt, out var upper,
                out var upperHinge, out var hingeAt);

            // The grain fibres that give and curl when a split opens -- a few lighter pixels thrown
            // over with the rest.
            for (int i = 0; i < 5; i++)
                _chips.Add(new Color32(226, 196, 144, 255));
            // The seam's chips go out on the opposite side to the tear.
            Throw(_chips, row, -side, way);

            if (!_quiet)
                ImpactEffects.Hit(Core.Enums.HitMaterial.Wood, Drawn(hingeAt.x, row), -way, 1f,
                    (row - _hinge.y) * Pixel);

            WoodChunk fell = null;
            // An upper part under 3 rows gets no body and is not drawn again.
            if (upper != null && upper.h >= 3)
            {
                // A fresh body -- hideFlags, so a save never catches it.
                var obj = new GameObject(gameObject.name + " Piece") { hideFlags = HideFlags.DontSave };
                obj.transform.SetParent(transform.parent, true);
                obj.layer = gameObject.layer;

                fell = obj.AddComponent<WoodChunk>();
                fell._drawn = obj.AddComponent<SpriteRenderer>();
                fell._drawn.sortingLayerName = _drawn.sortingLayerName;
                fell._drawn.sortingOrder = _drawn.sortingOrder;
                fell._drawn.spriteSortPoint = SpriteSortPoint.Pivot;
                fell._picture = upper;
                // Seeded from this roll, so a piece's randomness follows on from its parent's.
                fell._roll = new System.Random(_roll.Next());

                // The new hinge is at its own lowest wood (upperHinge), so the offset back to the
                // tree's own frame is its position minus that -- and the whole picture is where
                // the tree was going, so the hinged part's foot is not floating where the cut was.
                fell._hinge = hingeAt - upperHinge;
                // Places that hinge on the tree: across by the column offset and up the grain by
                // the row, so 20 rows above the hinge is 0.625 m along the grain.
                fell._at = _at + Across() * ((hingeAt.x - _hinge.x) * Pixel)
                              + _grain * ((row - _hinge.y) * Pixel);
                fell._grain = _grain;

                // It turns about the ground line across the grain and the way it was struck.
                var ground = Ground(way);
                fell._axis = Vector3.Cross(_grain, ground).normalized;
                // A grain parallel to the ground direction gives a zero cross product; world right
                // is crossed instead so there is always an axis.
                if (fell._axis.sqrMagnitude < 0.5f) fell._axis = Vector3.Cross(_grain, Vector3.right).normalized;
                fell._hold = hold;
                // 0.4 for a piece still held by its hinge, 0.9 for one that falls free at once.
                fell._spin = hold > 0f ? 0.4f : 0.9f;
                fell.Now = hold > 0f ? State.Hinged : State.Falling;

                // Breakable wood, like the prop it came off, so it can still be hit and taken.
                fell._breaks = obj.AddComponent<Breakable>();
                fell._breaks.material = HitMaterial.Wood;
                fell._breaks.health = float.MaxValue;
                fell._breaks.Struck += fell.Struck;

                // A trigger, like the prop it came off.
                fell._body = obj.AddComponent<BoxCollider2D>();
                fell._body.isTrigger = true;

                fell.Draw();
            }

            // Nothing left below the seam: this object goes, and Snapped still names it as the
            // piece that stayed.
            if (lower == null)
            {
                Snapped?.Invoke(this, fell, way);
                Kill(gameObject);
                return fell;
            }

            _picture = lower;
            // Re-expresses the hinge in the lower picture's coordinates.
            _hinge -= lowerAt;
            Draw();

            // The occluder follows the stump rather than the length the wood was made with,
            // or a standing tree would draw the shadow of one it no longer is.
            if (_volume != null)
            {
                _volume.height = Mathf.Max(Pixel, (Top() - _hinge.y) * Pixel);
                _volume.MarkChanged();
            }

            Snapped?.Invoke(this, fell, way);
            return fell;
        }

        /// <summary>A lying log parts at this row once what holds there is down to 0.2 or less:
        ///    each of the two pieces becomes a log of its own, laid down where it is.</summary>
        void Parted(int v, int side)
        {
            // The log holds at this row until its hinge value is down to 0.2.
            if (_picture.Hinge(v) > 0.2f) return;
            _chips.Clear();
            _picture.Tear(v, side, _roll, _chips, out var lower, out var lowerAt, out var upper,
                out var upperAt, out _);
            Throw(_chips, v, side, Vector2.up * 0.3f);
            foreach (var (piece, hinge) in new[] { (lower, lowerAt), (upper, upperAt) })
            {
                // Pieces under 2 rows are not kept.
                if (piece != null && piece.h >= 2)
                {
                    var obj = new GameObject(gameObject.name) { hideFlags = HideFlags.DontSave };
                    obj.transform.SetParent(transform.parent, true);
                    obj.layer = gameObject.layer;
                    var felled = obj.AddComponent<WoodChunk>();
                    felled._drawn = obj.AddComponent<SpriteRenderer>();
                    felled._drawn.sortingLayerName = "Default";
                    felled._drawn.spriteSortPoint = SpriteSortPoint.Pivot;
                    felled._picture = piece;
                    felled._roll = new System.Random(_roll.Next());
                    felled._hinge = _hinge - hinge;
                    felled._at = _at;
                    felled._grain = _grain;
                    felled._breaks = obj.AddComponent<Breakable>();
                    felled._breaks.material = HitMaterial.Wood;
                    felled._breaks.health = float.MaxValue;
                    felled._breaks.Struck += felled.Struck;
                    felled._body = obj.AddComponent<BoxCollider2D>();
                    felled._body.isTrigger = true;
                    felled.Draw();
                    felled.Down();
                }
            }
            // Destroy is deferred to the end of the frame in play mode, so the picture is cleared
            // here; the empty check and Draw back in Struck then see nothing to draw.
            _picture = null;
            Kill(gameObject);
        }

        /// <summary>Starts it toppling the way it is about to go anyway -- the one entry point, so
        ///    the player's stab and the catapult cut in the exact same way.
        ///
        ///    overriding <paramref name="spin"/> lets the catapult's ball heave a tree over the way a
        ///    strong drive always did, and <paramref name="instantly"/> lays it down in this one
        ///    frame, silently and without debris.</summary>
        public WoodChunk Fell(float height, int side, Vector2 way, float spin = 0.9f, bool instantly = false)
        {
            if (_picture == null)
            {
                if (_drawn == null || _drawn.sprite == null) return null;
            }

            Take();
            int top = Top();
            // Converts metres to rows: 0.5 m is 16 rows above the hinge. The Max keeps the clamp
            // range valid on short wood.
            int tearRow = Mathf.Clamp(_hinge.y + Mathf.RoundToInt(height / Pixel), _hinge.y + 1, Mathf.Max(_hinge.y + 1, top - 2));
            _quiet = _silent = instantly;
            var fell = Tear(tearRow, side >= 0 ? 1 : -1, way, 0f);
            _quiet = _silent = false;
            if (fell == null) return null;

            fell._forced = true;
            fell._settledWay = true;
            // The floor keeps a forced fall moving even at a requested spin of zero.
            fell._spin = Mathf.Max(0.05f, spin);

            if (!instantly) return fell;

            var grain = Ground(way);
            fell._quiet = true;
            fell._grain = grain;
            fell._at = new Vector3(fell._at.x + grain.x * 0.1f, fell._at.y + grain.y * 0.1f, fell.Radius());
            fell.Down();
            fell._quiet = false;
            return fell;
        }

        /// <summary>Removes it from <see cref="Struck"/>'s subscribers without destroying it.</summary>
        public void Inert()
        {
            // Blows then still reach the Breakable but no longer change this wood.
            if (_breaks != null) _breaks.Struck -= Struck;
        }

        // ------------------------------------------------------------------
        // falling: a lever

        void Update()
        {
            // A lying log is moved by its rigidbody, so the Breakable's ground is kept on it every
            // frame.
            if (Now == State.Lying && _breaks != null) _breaks.ground = transform.position;

            if (_picture == null) return;
            if (Now == State.Standing || Now == State.Lying) return;

            // Capped so a long frame cannot carry the angle past the landing and bounce checks in
            // one step; a 0.2 s hitch integrates as 0.05 s.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);

            // The placed centre of mass, about the hinge. The grain points from the ground up,
            // so gravity turned into a torque about <i>that</i> is +Gravity*arm*sin(angle) --
            // <i>the same sign as the lean</i>, which is what makes a tree felled over start to
            // go faster the instant it starts going at all.
            float far = Mathf.Max(0.1f, Far() * Pixel);
            var mid = Across() * ((_picture.w * 0.5f - _hinge.x) * Pixel)
                    + _grain * ((_picture.h * 0.5f - _hinge.y) * Pixel);
            // Turns the lever into an angular acceleration: torque per unit mass is mid x gravity,
            // and a uniform rod about one end has I = m*far^2/3, hence the 3/(far*far). With far 2
            // m and mid 1 m out level, pull is 9*1*3/4 = 6.75 rad/s^2.
            float pull = Vector3.Dot(_axis, Vector3.Cross(mid, Vector3.back * Gravity)) * 3f / (far * far);

            // A forced fall always pulls over, and at least this hard, so it cannot swing back up.
            if (_forced)
                pull = Mathf.Max(Mathf.Abs(pull), Gravity * 1.5f / far * Mathf.Max(0.12f, Mathf.Sin(Mathf.Abs(_angle))));

            // Runs once per fall: the axis is flipped so the first pull is positive and the fall
            // goes whichever way gravity already leans it. A forced fall arrives with this already
            // set, so its axis is kept.
            if (!_settledWay)
            {
                _settledWay = true;
                if (pull < 0f) { _axis = -_axis; pull = -pull; }
            }

            if (Now == State.Hinged)
            {
                // The wood holding still: it lags and relaxes (spring is the derivative of hold),
                // so while the grip lasts nothing but the hit is moving it.
                float matter = _hold * 60f / far;
                // The rest angle chases the real one at 0.35*(1.2 - hold) rad/s, so a weaker grip
                // relaxes faster and springs back less.
                _set = Mathf.MoveTowards(_set, _angle, dt * 0.35f * (1.2f - _hold));
                _spin += (pull - matter * (_angle - _set) - _spin * 3f) * dt;
                // The grip wears faster the further it has turned: at 0.5 rad it goes at four
                // times the upright rate of 0.04 per second.
                _hold -= dt * 0.04f * (1f + _angle * 6f);
                // It lets go on any of three conditions: the grip is spent, the tilt passes 0.5
                // rad, or gravity beats the spring by enough.
                if (_hold <= 0.02f || Mathf.Abs(_angle) > 0.5f || pull > matter * Mathf.Max(0.05f, _angle) * 1.4f + 2f)
                {
                    Now = State.Falling;
                    Crackle();
                }
            }
            else if (Now == State.Falling)
            {
                _spin += pull * dt;
                _falling += dt;
            }

            if (Now == State.Hinged || Now == State.Falling)
            {
                float step = _spin * dt;
                _angle += step;
                _grain = (Quaternion.AngleAxis(step * Mathf.Rad2Deg, _axis) * _grain).normalized;

                // 1.45 rad is just short of level; the 3 s limit ends a fall that never meets the
                // ground.
                if (Now == State.Falling && (Mathf.Abs(_angle) > 1.45f || _falling > 3f)) { Now = State.Landing; _drop = 0f; }
                else if (Now == State.Falling && EndHeight() <= Radius())
                {
                    // One bounce, no longer: a second bounce is four more coincident frames of
                    // sound for an effect nobody asked for.
                    if (!_bounced && _spin > 2.5f)
                    {
                        _bounced = true;
                        // Rebounds at 18% of its speed, reversed: a spin of 4 comes back as -0.72.
                        // Only a spin above 2.5 bounces at all.
                        _spin = -_spin * 0.18f;
                        Thud(0.8f);
                    }
                    else
                    {
                        Now = State.Landing; _drop = 0f;
                        Thud(1f);
                    }
                }
            }
            else if (Now == State.Landing)
            {
                // It drops the last of the way and tilts the rest of the way flat while it does.
                _drop += Gravity * dt;
                // _drop is a speed here, growing by Gravity each second; the height never goes
                // below the section's radius, which is where the log rests.
                _at.z = Mathf.Max(Radius(), _at.z - _drop * dt);
                var flat = new Vector3(_grain.x, _grain.y, 0f);
                if (flat.sqrMagnitude > 0.0001f)
                    _grain = Vector3.Slerp(_grain, flat.normalized, Mathf.Clamp01(dt * 8f)).normalized;

                if (_at.z <= Radius() + 0.001f)
                {
                    // A grain with no horizontal part lies along world right.
                    _grain = flat.sqrMagnitude > 0.0001f ? flat.normalized : Vector3.right;
                    Thud(0.5f);
                    Down();
                }
            }

            Draw();
        }

        /// <summary>On the ground: a log. Every other state in this component is a picture of a
        ///    tree standing up, and lying it down changes the length and the shape of the mass --
        ///    so it has to become a fresh one, the way <see cref="WoodPicture.Tear"/> owns it.
        ///    From here it is an ordinary loose thing with a body and a collider of its own.</summary>
        void Down()
        {
            Now = State.Lying;
            Draw();
            if (_picture == null) return;

            var body = gameObject.AddComponent<Rigidbody2D>();
            body.gravityScale = 0f;     // a log on level ground: nothing pulls it anywhere
            body.linearDamping = 7f;
            body.angularDamping = 7f;
            body.constraints = RigidbodyConstraints2D.FreezeRotation;
            // A 20x60 picture gives 12, held to the cap of 6.
            body.mass = Mathf.Clamp(_picture.w * _picture.h * 0.01f, 0.3f, 6f);

            var along = Drawn(_picture.w * 0.5f, 0f) - (Vector2)transform.position;
            var across = Drawn(_picture.w * 0.5f, _picture.h) - (Vector2)transform.position;
            var side = across - along;
            // The box's half-width across the log is max(1.5, w*0.3) pixels: w = 10 gives 3
            // pixels.
            var tilt = side.sqrMagnitude > 0.0001f ? new Vector2(-side.y, side.x).normalized * (Mathf.Max(1.5f, _picture.w * 0.3f) * Pixel) : Vector2.up * Pixel;
            var collider = gameObject.AddComponent<PolygonCollider2D>();
            collider.pathCount = 1;
            collider.SetPath(0, new[] { along - tilt, across - tilt, across + tilt, along + tilt });

            var pass = LayerMask.NameToLayer("ArrowPassable");
            if (pass >= 0) gameObject.layer = pass;

            gameObject.AddComponent<LooseWood>();
            Landed?.Invoke(this);
        }

        /// <summary>Raised when the wood lies -- what the tests need to see that the fall was a
        ///    TOPPLE and not a step.</summary>
        public event Action<WoodChunk> Landed;

        // ------------------------------------------------------------------
        // the grain, in world space

        /// <summary>Which way is across, on the SCREEN -- the one fact both the standing drawing
        ///    and the falling one need to agree on, or a tree falls under a sky it was never lit
        ///    from. The screen direction is across * Depth + the height, so screen-west is the
        ///    lighter side exactly when across.z is positive.</summary>
        Vector3 Across()
        {
            // Across is perpendicular to both the grain and the view direction (0, 1, -Depth).
            var across = Vector3.Cross(_grain, new Vector3(0f, 1f, -Depth).normalized);
            if (across.sqrMagnitude < 0.0001f) across = Vector3.right;
            across = across.normalized;

            var east = Screen(across);
            // Keeps across pointing screen-east, or screen-up when it is vertical on screen, so
            // perU never changes sign between frames and the picture is never mirrored mid-fall.
            if (east.x < -0.0001f || (Mathf.Abs(east.x) <= 0.0001f && east.y < 0f)) across = -across;
            return across;
        }

        /// <summary>
        /// Height adds straight onto screen y; depth is foreshortened: world (0, 1, 0.5) is (0,
        /// 1.1).
        /// </summary>
        static Vector2 Screen(Vector3 world) => new Vector2(world.x, world.y * Depth + world.z);

        /// <summary>
        /// The inverse of Screen only for points on the ground (z = 0).
        /// </summary>
        static Vector3 True(Vector2 onScreen) => new Vector3(onScreen.x, onScreen.y / Depth, 0f);

        /// <summary>The world's ground, from the screen's down. Foreshortened Depth the way
        ///    Drawn foreshortens gravity, so a break where the bark really runs comes off
        ///    along the ground as it is now drawn rather than along a truer gravity that
        ///    nothing ever shows the player.</summary>
        static Vector3 Ground(Vector2 way)
        {
            // Undoes the foreshortening: screen (0, 1) stays (0, 1), and screen (1, 1) becomes (1,
            // 1.67) before normalising. A zero direction becomes world right.
            var ground = new Vector3(way.x, way.y / Depth, 0f);
            return ground.sqrMagnitude > 0.0001f ? ground.normalized : Vector3.right;
        }

        /// <summary>Where a picture pixel is, on screen -- straight from the drawing, so a hinge
        ///    is found by projecting, never by watching where things go.</summary>
        Vector2 Drawn(float u, float v) => (Vector2)transform.position + _drawnAt + _perU * (u - _hinge.x) + _perV * (v - _hinge.y);

        /// <summary>A point on screen, back to picture coordinates -- for reading a hit's
        ///    LastPoint against the seams, which are in picture coordinates and are not what
        ///    is drawn any more once the tree has turned.</summary>
        Vector2 Local(Vector2 point)
        {
            var d = point - (Vector2)transform.position - _drawnAt;
            float det = _perU.x * _perV.y - _perU.y * _perV.x;
            // A degenerate projection has no inverse; the hinge is returned instead.
            if (Mathf.Abs(det) < 1e-9f) return new Vector2(_hinge.x, _hinge.y);
            float u = (d.x * _perV.y - d.y * _perV.x) / det;
            float v = (_perU.x * d.y - _perU.y * d.x) / det;
            return new Vector2(u + _hinge.x, v + _hinge.y);
        }

        // ------------------------------------------------------------------
        // the picture, baked

        void Draw()
        {
            if (_picture == null) return;
            var p = _picture;
            var across = Across();
            var axis = _grain;

            // What one picture pixel covers, projected -- in picture pixels.
            var perU = Screen(across) * Pixel;
            var perV = Screen(axis) * Pixel;

            float det = perU.x * perV.y - perU.y * perV.x;
            if (Mathf.Abs(det) < 1e-9f) return;

            // Where the hinge stands after the turn: the foot of the tree's column, since the cell
            // the tear cut through is hanging off it. Projecting a different pixel of the same
            // column -- the middle of the tree, say, to stop the drawing moving at all -- left the
            // hinge standing half a cell up on the stump, and a cell on screen is a pixel
            // and a half of the next tree along.
            var foot = _at + across * ((p.w * 0.5f - _hinge.x) * Pixel) + _grain * ((p.h * 0.5f - _hinge.y) * Pixel);

            // Standing, its hinge is this object's own foot, so the picture stays exactly where it
            // was drawn -- the tree under a scripted cut does not move to meet a different bottom
            // pixel the way an ordinary prop's is kept beside its collider (Sit.Settle). Once it has
            // turned, the hinge stands on the ground under the now-turned tree, and the whole
            // picture is laid out from it.
            var hinge = Now == State.Standing ? _at : new Vector3(foot.x, foot.y, 0f);

            var low = Screen(new Vector3(hinge.x, hinge.y, 0f));
            var pivot = Screen(_at);

            Color32[] image;
            int w, h, ax, ay;

            if (Now == State.Standing)
            {
                // The unbroken tree, exactly as it always was.
                image = p.pixels; w = p.w; h = p.h;
                // Standing, the picture is offset so its hinge pixel sits exactly on the object's
                // pixel.
                ax = Mathf.RoundToInt(pivot.x * 32f) - _hinge.x;
                ay = Mathf.RoundToInt(pivot.y * 32f) - _hinge.y;
            }
            else
            {
                float lox = float.MaxValue, loy = float.MaxValue, hix = float.MinValue, hiy = float.MinValue;

                for (int corner = 0; corner < 4; corner++)
                {
                    var o = pivot + perU * ((corner & 1) * p.w - _hinge.x) + perV * ((corner >> 1) * p.h - _hinge.y);
                    lox = Mathf.Min(lox, o.x);
                    loy = Mathf.Min(loy, o.y);
                    hix = Mathf.Max(hix, o.x);
                    hiy = Mathf.Max(hiy, o.y);
                }

                // The bounds of the four turned corners, in whole 32-ppu pixels.
                ax = Mathf.FloorToInt(lox * 32f);
                ay = Mathf.FloorToInt(loy * 32f);
                w = Mathf.Max(1, Mathf.CeilToInt(hix * 32f) - ax);
                h = Mathf.Max(1, Mathf.CeilToInt(hiy * 32f) - ay);
                image = new Color32[w * h];

                // Maps backwards: each output pixel centre goes through the inverse projection to
                // one picture pixel, so a turned picture has no holes the way a forward scatter of
                // source pixels would.
                for (int v = 0; v < h; v++)
                    for (int u = 0; u < w; u++)
                    {
                        var c = new Vector2((ax + u + 0.5f) / 32f, (ay + v + 0.5f) / 32f) - pivot;
                        int pu = Mathf.FloorToInt((c.x * perV.y - c.y * perV.x) / det + _hinge.x);
                        int pv = Mathf.FloorToInt((perU.x * c.y - perU.y * c.x) / det + _hinge.y);
                        if (pu < 0 || pv < 0 || pu >= p.w || pv >= p.h) continue;
                        image[v * w + u] = p.pixels[pv * p.w + pu];
                    }
            }

            if (_texture == null || _texture.width != w || _texture.height != h)
            {
                if (_texture != null) Kill(_texture);
                _texture = new Texture2D(w, h, TextureFormat.RGBA32, false) { name = "Wood" };
                _texture.filterMode = FilterMode.Point;
                _texture.wrapMode = TextureWrapMode.Clamp;
                _texture.hideFlags = HideFlags.DontSave;
            }

            _texture.SetPixels32(image);
            _texture.Apply(false);

            if (_sprite != null) Kill(_sprite);
            // The hinge's screen point as a fraction of the texture, so the sprite's pivot is the
            // hinge.
            var pivotOnSprite = new Vector2((low.x * 32f - ax) / w, (low.y * 32f - ay) / h);
            _sprite = Sprite.Create(_texture, new Rect(0, 0, w, h), pivotOnSprite, 32f, 0, SpriteMeshType.FullRect);
            _sprite.hideFlags = HideFlags.DontSave;

            // Standing, the tree stays exactly where its object is: moving it to stand on its
            // lowest remaining pixel sank the pivot into a tree whose canopy hangs below it,
            // so every scripted cut made the tree step. Once it has turned, the object follows
            // its hinge like every other WoodChunk.
            transform.position = new Vector3(low.x, low.y, transform.position.z);
            // The turn is baked into the pixels, so the object itself is never rotated.
            if (Now != State.Standing) transform.rotation = Quaternion.identity;

            _drawn.sprite = _sprite;

            _drawnAt = pivot - low;
            _perU = perU; _perV = perV;

            if (_body != null)
            {
                _body.size = new Vector2(w, h) * Pixel;
                _body.offset = new Vector2(ax + w * 0.5f, ay + h * 0.5f) / 32f - low;
            }

            // What remains stays takeable after the drop; what fell has its own.
            if (_breaks != null)
            {
                _breaks.ground = low;
                // At least two pixels tall.
                _breaks.tall = Mathf.Max(0.0625f, (ay + h) / 32f - low.y);
            }
        }

        /// <summary>Topmost row with anything in it.</summary>
        int Top()
        {
            for (int v = _picture.h - 1; v >= 0; v--)
                for (int u = 0; u < _picture.w; u++)
                    if (_picture.pixels[v * _picture.w + u].a > 0) return v;
            // An empty picture reads as 0, the same as one pixel in the bottom row.
            return 0;
        }

        /// <summary>How far the content reaches from the hinge, whichever way up -- the torque
        ///    arm while the grain points straight up, both ways because the wood can be the wrong
        ///    way up.</summary>
        float Far() => Mathf.Max(Mathf.Abs(_picture.h - _hinge.y), Mathf.Abs(_hinge.y));

        /// <summary>The farther end of the content, in world height above the ground, given
        ///    the grain it has now -- what picks when the fall ends: the end that has come
        ///    over is the one that gets there.</summary>
        float EndHeight()
        {
            // Takes whichever end lies farther from the hinge, the lower one when the hinge sits
            // in the top half.
            float far = _picture.h - _hinge.y >= _hinge.y ? _picture.h - _hinge.y : -_hinge.y;
            return (_at + _grain * (far * Pixel) + Across() * ((_picture.w * 0.5f - _hinge.x) * Pixel)).z;
        }

        /// <summary>How big the section is, in world space.</summary>
        float Radius() => Mathf.Max(1f, _picture.w * 0.35f) * Pixel;

        // ------------------------------------------------------------------
        // debris and sound

        /// <summary>Breaking the wood throws the new surface's colour, and the top of the
        ///    break throws up -- the board breaks backwards, its grain behind it, no matter
        ///    which side the strike came from.</summary>
        void Throw(List<Color32> chips, int v, int side, Vector2 way)
        {
            if (chips.Count == 0 || _quiet) return;

            // The section, where the break is: this row, at the swung-at side.
            var section = Drawn(side > 0 ? _picture.w - 1 : 0, v);
            var ground = (Vector2)transform.position;

            // How high the section stands now, so the chips arrive on the right plane.
            float height = Mathf.Max(0.02f, section.y - ground.y);

            // The board breaks over backwards: its push goes up and away from the way it was
            // struck.
            var outwards = _perU.normalized * side;

            // At most 14 chips per break, colours drawn at random with repeats; about 30% are size
            // 2.
            int m = Mathf.Min(chips.Count, 14);
            for (int q = 0; q < m; q++)
            {
                var colour = chips[_roll.Next(0, chips.Count)];
                var take  = (outwards * Depth + way * 0.8f) * (float)(0.6 + _roll.NextDouble() * 1.4)
                          + UnityEngine.Random.insideUnitCircle * 0.5f;
                Debris.Throw(new Vector2(section.x, ground.y), height,
                    new Vector3(take.x, take.y, (float)(1.0 + _roll.NextDouble() * 1.8)),
                    colour, _roll.NextDouble() < 0.3 ? 2 : 1);
            }
        }

        void Crackle()
        {
            var at = Drawn(_hinge.x, _hinge.y);
            ImpactEffects.Hit(Core.Enums.HitMaterial.Wood, at, Vector2.up, Depth, Mathf.Max(0f, _at.z));
            GameSounds.At("World/Wood/Crack", at, 0.8f, 14f, AudioBus.World);
        }

        void Thud(float hard)
        {
            var at = Drawn(_picture.w * 0.5f, _picture.h * 0.5f);
            ImpactEffects.Hit(Core.Enums.HitMaterial.Wood, at, Vector2.up, hard, 0.02f);
            // A hard 1 plays at full volume, a hard 0.5 at 0.8.
            GameSounds.At("World/Wood/Fall", at, Mathf.Clamp01(0.3f + hard), 16f, AudioBus.World);
        }

        void OnDestroy()
        {
            // The baked texture and sprite are made here and marked DontSave, so this is where
            // they are freed.
            if (_texture != null) Kill(_texture);
            if (_sprite != null) Kill(_sprite);
        }
    }
}
