using System;
using System.Collections.Generic;
using static Core.Enums;
using UnityEngine;

namespace Player
{
    /// <summary>
    ///     A shield's front, back and side as textures of their own, built from the prefab's sprites and redrawn
    ///     from the wear of its face (wood or steel) whenever a strike, a break or a new emblem changed it.
    /// </summary>
    public sealed class ShieldWear
    {
        /// <summary>
        /// Shared by all shields and keyed by source sprite and edge. It holds at most 32 drawings
        /// before being emptied.
        /// </summary>
        private static readonly Dictionary<(Sprite, ShieldEdge), Sprite> Faces =
            new Dictionary<(Sprite, ShieldEdge), Sprite>();

        /// <summary>The wear of the shield's face.</summary>
        public readonly IShieldFace Face;

        /// <summary>The back sprite the wear was built from (the front when there was none).</summary>
        public readonly Sprite BackWas;

        /// <summary>The side sprite the wear was built from (or null).</summary>
        public readonly Sprite SideWas;

        private readonly Texture2D _frontTexture;
        private readonly Texture2D _backTexture;
        private readonly Texture2D _sideTexture;

        // The pixels drawn into each texture.
        private readonly Color32[] _frontShown;
        private readonly Color32[] _backShown;
        private readonly Color32[] _sideShown;
        private bool _dirty;

        /// <summary>The front sprite the wear is drawn over.</summary>
        public Sprite FrontWas { get; private set; }

        /// <summary>The worn front.</summary>
        public Sprite Front { get; }

        /// <summary>The worn back.</summary>
        public Sprite Back { get; }

        /// <summary>The worn side (or null).</summary>
        public Sprite Side { get; }

        public int Width => Face.Width;
        public int Height => Face.Height;
        public int Planks => Face.Planks;

        /// <summary>
        ///     What is left of the face (always whole for steel).
        /// </summary>
        public float Left => Face.Left;

        public Vector2 Pivot => FrontWas.pivot;
        public float PixelsPerUnit => FrontWas.pixelsPerUnit;

        public ShieldWear(Sprite front, Sprite back, Sprite side, bool steel, ShieldEdge edge, Sprite made = null)
        {
            FrontWas = front;
            // A shield without a back sprite uses its front for the back as well.
            BackWas = back != null ? back : front;
            SideWas = side;
            Color32[] frontPixels = Environment.WoodChunk.ReadRaw(FrontWas, out int w, out int h);
            Color32[] backPixels = Environment.WoodChunk.ReadRaw(BackWas, out int bw, out int bh);
            // The front the shield was made with, when it differs from the one carried now.
            Color32[] fromBefore = made != null && made != front
                ? Environment.WoodChunk.ReadRaw(made, out int fbw, out int fbh)
                : null;
            int sw = 1, sh = 1;
            // Without a side, a 1×1 buffer keeps the face and texture sizes valid. Side stays null
            // and Apply skips it.
            Color32[] sidePixels = SideWas != null ? Environment.WoodChunk.ReadRaw(SideWas, out sw, out sh) : new Color32[1];
            Face = steel
                ? (IShieldFace)new ShieldMetal(frontPixels, w, h, backPixels, bw, bh, sidePixels, sw, sh, () => UnityEngine.Random.value)
                : new ShieldWood(frontPixels, w, h, backPixels, bw, bh, sidePixels, sw, sh, () => UnityEngine.Random.value,
                    edge, fromBefore);
            // Each shown buffer is sized like the drawing it fills.
            _frontShown = new Color32[w * h];
            _backShown = new Color32[bw * bh];
            _sideShown = new Color32[sw * sh];
            _frontTexture = Make(w, h, frontPixels);
            _backTexture = Make(bw, bh, backPixels);
            _sideTexture = Make(sw, sh, sidePixels);
            Front = Copy(_frontTexture, FrontWas);
            Back = Copy(_backTexture, BackWas);
            Side = SideWas != null ? Copy(_sideTexture, SideWas) : null;
            // Set so the first Apply draws the face even before any strike.
            _dirty = true;
        }

        /// <summary>A sprite over the whole texture with the pivot and scale of the sprite it replaces.</summary>
        private static Sprite Copy(Texture2D texture, Sprite was)
        {
            // Sprite.pivot is in pixels but Sprite.Create expects 0..1. A 32×48 rect pivoted at
            // (16, 0) gives (0.5, 0).
            Vector2 pivot = new Vector2(was.pivot.x / was.rect.width, was.pivot.y / was.rect.height);
            Sprite sprite =
                Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), pivot, was.pixelsPerUnit, 0,
                    SpriteMeshType.FullRect);
            sprite.name = was.name + " (worn)";
            return sprite;
        }

        /// <summary>A point-filtered, clamped texture holding the given pixels.</summary>
        private static Texture2D Make(int width, int height, Color32[] pixels)
        {
            // No mipmaps and point filtering keep single worn pixels sharp.
            Texture2D texture = new Texture2D(width, height, TextureFormat.RGBA32, false);
            texture.filterMode = FilterMode.Point;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.name = "Shield Wear";
            texture.SetPixels32(pixels);
            texture.Apply(false);
            return texture;
        }

        public void Destroy()
        {
            // Only the sprites and textures made here are destroyed. The sprites the wear was
            // built from are left alone.
            UnityEngine.Object.Destroy(Front);
            UnityEngine.Object.Destroy(Back);
            UnityEngine.Object.Destroy(Side);
            UnityEngine.Object.Destroy(_frontTexture);
            UnityEngine.Object.Destroy(_backTexture);
            UnityEngine.Object.Destroy(_sideTexture);
        }

        public void Struck(Vector2 at, Vector2 way, WoundKind kind, float strength, float share)
        {
            Face.Struck(at, way, kind, strength, share);
            // Only marks the wear for redrawing, so several strikes before the next Apply are
            // drawn once.
            _dirty = true;
        }

        /// <summary>The whole breaks.</summary>
        public void Shatter()
        {
            Face.Shatter();
            _dirty = true;
        }

        /// <summary>
        ///     A new emblem under the wear: the worn face keeps its damage and draws it over the new pixels. A drawing
        ///     of another size is ignored.
        /// </summary>
        public void Reface(Sprite painted)
        {
            if (painted == null || painted == FrontWas) return;
            Color32[] pixels = Environment.WoodChunk.ReadRaw(painted, out int w, out int h);
            // The face's arrays are sized to the old front, so a drawing of another size cannot be
            // laid under them.
            if (w != Width || h != Height) return;
            Face.Repaint(pixels);
            // Pivot and PixelsPerUnit read from the new sprite from here on, while Front keeps the
            // pivot it was created with.
            FrontWas = painted;
            _dirty = true;
        }

        public void Apply()
        {
            if (!_dirty) return;
            // Cleared before drawing.
            _dirty = false;
            Face.DrawFront(_frontShown);
            Face.DrawBack(_backShown);
            _frontTexture.SetPixels32(_frontShown);
            _frontTexture.Apply(false);
            _backTexture.SetPixels32(_backShown);
            _backTexture.Apply(false);
            if (Side != null)
            {
                Face.DrawSide(_sideShown);
                _sideTexture.SetPixels32(_sideShown);
                _sideTexture.Apply(false);
            }
        }

        /// <summary>
        ///     A wooden shield's face drawn once through the wood's edge rule, unworn, and cached per sprite and edge.
        ///     Anything else, or a headless run, gets the face back as it is.
        /// </summary>
        public static Sprite Faced(Shield shield, Sprite face, ShieldEdge edge)
        {
            if (shield == null || face == null || shield.material != HitMaterial.Wood || Core.Headless.Active) return face;
            // A destroyed cached sprite compares equal to null, so it is drawn again.
            if (Faces.TryGetValue((face, edge), out Sprite was) && was != null) return was;
            // The cache is emptied whole once it holds too many drawings.
            if (Faces.Count >= 32)
            {
                // This destroys every cached drawing, including ones already handed out.
                foreach (Sprite drawn in Faces.Values)
                {
                    if (drawn == null) continue;
                    UnityEngine.Object.Destroy(drawn.texture);
                    UnityEngine.Object.Destroy(drawn);
                }

                Faces.Clear();
            }

            Color32[] frontPixels = Environment.WoodChunk.ReadRaw(face, out int w, out int h);
            Color32[] backPixels =
                Environment.WoodChunk.ReadRaw(shield.back != null ? shield.back : face, out int bw, out int bh);
            int sw = 1, sh = 1;
            Color32[] side = shield.side != null ? Environment.WoodChunk.ReadRaw(shield.side, out sw, out sh) : new Color32[1];

            ShieldWood wood = new ShieldWood(frontPixels, w, h, backPixels,
                bw, bh,
                side, sw, sh, () => 0.5f, edge,
                shield.front != null && shield.front != face
                    ? Environment.WoodChunk.ReadRaw(shield.front, out _, out _)
                    : null);
            Color32[] onto = new Color32[w * h];
            wood.DrawFront(onto);
            // The new texture belongs to the cached sprite and is destroyed with it when the cache
            // is emptied.
            Sprite sprite = Copy(Make(w, h, onto), face);
            Faces[(face, edge)] = sprite;
            return sprite;
        }

        /// <summary>
        ///     A picture for a shard cut loose off this shield, at the shield's scale.
        /// </summary>
        public Sprite Picture(RectInt box, Color32[] pixels, Vector2 pivot)
        {
            // Each shard picture gets a texture of its own, at the pixels per unit of the current
            // front.
            return Sprite.Create(Make(box.width, box.height, pixels), new Rect(0, 0, box.width, box.height), pivot,
                PixelsPerUnit, 0, SpriteMeshType.FullRect);
        }
    }
}
