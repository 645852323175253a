using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace WorldLight
{
    public partial class WorldLighting : MonoBehaviour
    {
        /// <summary>The low bits of a volume's flags: its index plus one, 0 for none. Trait bits lie above.</summary>
        public const int IndexMask = (1 << 24) - 1;

        /// <summary>The flags of a plain self-shadowing volume that keeps nothing of its own: bit 24, which no
        /// index and no trait uses.</summary>
        private const uint KeepsNothing = 1u << 24;

        /// <summary>How often the scene is looked over again for swaying sprites, in seconds.</summary>
        private const float SwayScanEvery = 2f;

        /// <summary>
        /// Sorts the scene's sprites into cells of SpriteCell, a slice of them a frame within SpriteSlice
        /// seconds; a finished pass takes the place of the last one, so Nearby always answers from a
        /// whole pass. A sprite larger than a cell is kept apart in the big list.
        /// </summary>
        void SpritePass()
        {
            if (_passSprites == null || _passAt < 0)
            {
                _passSprites = FindObjectsByType<SpriteRenderer>(FindObjectsSortMode.None);
                _passAt = 0;
                foreach (var list in _cellsNext.Values) { list.Clear(); _spareCells.Push(list); }
                _cellsNext.Clear();
                _bigNext.Clear();
                _kindsNext.Clear();
            }

            var clock = System.Diagnostics.Stopwatch.StartNew();
            while (_passAt < _passSprites.Length)
            {
                SpriteRenderer sprite = _passSprites[_passAt++];
                if (sprite == null || sprite.sprite == null) continue;
                int kind = KindOf(sprite);
                _kindsNext[sprite] = kind;
                var seen = new Seen { sprite = sprite, kind = kind };
                Bounds b = sprite.bounds;
                if (b.size.x > SpriteCell || b.size.y > SpriteCell) _bigNext.Add(seen);
                else
                {
                    var cell = new Vector2Int(Mathf.FloorToInt(b.center.x / SpriteCell), Mathf.FloorToInt(b.center.y / SpriteCell));
                    if (!_cellsNext.TryGetValue(cell, out var list))
                        _cellsNext[cell] = list = _spareCells.Count > 0 ? _spareCells.Pop() : new List<Seen>();
                    list.Add(seen);
                }
                if (clock.Elapsed.TotalSeconds > SpriteSlice) return;
            }

            // The pass is whole: it is swapped in, and the next frame starts another.
            (_spriteCells, _cellsNext) = (_cellsNext, _spriteCells);
            (_bigSprites, _bigNext) = (_bigNext, _bigSprites);
            (_spriteKinds, _kindsNext) = (_kindsNext, _spriteKinds);
            _passSprites = null;
            _passAt = -1;

            if (Time.unscaledTime >= _nextSwayScan)
            {
                _nextSwayScan = Time.unscaledTime + SwayScanEvery;
                _swaying.Clear();
                _swayKinds.Clear();
                foreach (var pair in _spriteKinds)
                    if (pair.Key != null && pair.Value >= 0)
                    {
                        _swaying.Add(pair.Key);
                        _swayKinds.Add(pair.Value);
                    }
            }
        }

        /// <summary>What a sprite is to the light: below -1 a painted shadow, which nothing draws; -1 a plain
        /// sprite; 0 and up the kind of sway its shader gives it, numbered as the shaders are first met.</summary>
        int KindOf(SpriteRenderer sprite)
        {
            Texture2D texture = sprite.sprite.texture;
            if (texture != null)
            {
                if (!_paintedShadow.TryGetValue(texture, out bool painted))
                    _paintedShadow[texture] = painted = texture.name.IndexOf("Shadow", System.StringComparison.OrdinalIgnoreCase) >= 0;
                if (painted) return -2;
            }
            Material material = sprite.sharedMaterial;
            Shader shader = material != null ? material.shader : null;
            if (shader == null) return -1;
            if (!_swayKindOf.TryGetValue(shader, out int kind))
            {
                string name = shader.name ?? "";
                bool sways = name.IndexOf("Sway", System.StringComparison.OrdinalIgnoreCase) >= 0
                             || name.IndexOf("Tree", System.StringComparison.OrdinalIgnoreCase) >= 0
                             || name.IndexOf("Vine", System.StringComparison.OrdinalIgnoreCase) >= 0;
                kind = sways ? _swayKindOf.Count : -1;
                _swayKindOf[shader] = kind;
            }
            return kind;
        }

        /// <summary>The sprites of the last whole pass within a rectangle, each once; they are also marked in
        /// _once, so a later pass over the movers can skip them.</summary>
        List<Seen> Nearby(Rect view)
        {
            _nearSprites.Clear();
            _once.Clear();
            int x0 = Mathf.FloorToInt((view.xMin - SpriteCell * 0.5f) / SpriteCell), x1 = Mathf.FloorToInt((view.xMax + SpriteCell * 0.5f) / SpriteCell);
            int y0 = Mathf.FloorToInt((view.yMin - SpriteCell * 0.5f) / SpriteCell), y1 = Mathf.FloorToInt((view.yMax + SpriteCell * 0.5f) / SpriteCell);
            for (int y = y0; y <= y1; y++)
                for (int x = x0; x <= x1; x++)
                {
                    if (!_spriteCells.TryGetValue(new Vector2Int(x, y), out var list)) continue;
                    foreach (Seen s in list)
                        if (s.sprite != null && s.kind >= -1 && _once.Add(s.sprite)) _nearSprites.Add(s);
                }
            foreach (Seen s in _bigSprites)
            {
                if (s.sprite == null || s.kind < -1) continue;
                Bounds b = s.sprite.bounds;
                if (view.Overlaps(new Rect(b.min, b.size)) && _once.Add(s.sprite)) _nearSprites.Add(s);
            }
            return _nearSprites;
        }

        /// <summary>The place of a sorting layer in the order, kept once found.</summary>
        int LayerValue(int layerId)
        {
            if (!_layerValues.TryGetValue(layerId, out int value))
                _layerValues[layerId] = value = SortingLayer.GetLayerValueFromID(layerId);
            return value;
        }

        /// <summary>The sorting group a renderer is drawn within, or null; kept once found.</summary>
        SortingGroup GroupOf(Renderer drawn)
        {
            if (!_groupOf.TryGetValue(drawn, out SortingGroup group))
                _groupOf[drawn] = group = drawn.GetComponentInParent<SortingGroup>();
            return group;
        }

        /// <summary>How far over its foot a drawn volume's sprites reach, worked out once a gathering;
        /// a volume whose art does not move keeps what was found.</summary>
        float ArtTop(int index, HeightVolume volume)
        {
            if (_artTop.Length <= index)
            {
                System.Array.Resize(ref _artTop, Mathf.NextPowerOfTwo(index + 1));
                System.Array.Resize(ref _artGathered, _artTop.Length);
            }
            if (_artGathered[index] == _gathered) return _artTop[index];
            bool still = !volume.mover;
            if (_artGathered[index] != 0 && still && _artStill.TryGetValue(volume, out bool was) && was)
            {
                _artGathered[index] = _gathered;
                return _artTop[index];
            }
            float top = 0f;
            float foot = volume.StoodAt.y;
            foreach (SpriteRenderer sprite in volume.SeenSprites())
                if (sprite != null) top = Mathf.Max(top, sprite.bounds.max.y - foot);
            _artTop[index] = top;
            _artGathered[index] = _gathered;
            _artStill[volume] = still;
            return top;
        }

        /// <summary>Draws what covers a volume into a mask, as the id given.</summary>
        void Covers(CommandBuffer into, Renderer covers, float id)
        {
            if (covers == null || !covers.enabled || !covers.gameObject.activeInHierarchy || _maskMaterial == null) return;
            into.SetGlobalFloat(MaskId, id);
            into.DrawRenderer(covers, _maskMaterial);
        }

        /// <summary>Makes the mask and sway materials once.</summary>
        void MaskMaterials()
        {
            if (_maskMaterial == null)
            {
                var shader = Shader.Find("Hidden/WorldLight/SpriteMask");
                if (shader != null)
                {
                    _maskMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                    _maskHoledMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
                    _maskHoledMaterial.EnableKeyword("HOLED");
                }
            }
            if (_swayMaterial == null)
            {
                var shader = Shader.Find("Hidden/WorldLight/Sway");
                if (shader != null) _swayMaterial = new Material(shader) { hideFlags = HideFlags.HideAndDontSave };
            }
        }

        /// <summary>A light-map target of a size, grown in steps of 64 and never shrunk.</summary>
        static void Fit(ref RenderTexture texture, string label, Vector2Int size, RenderTextureFormat format)
        {
            if (texture != null && texture.width >= size.x && texture.height >= size.y) return;
            KillTexture(ref texture);
            texture = new RenderTexture(Mathf.CeilToInt(size.x / 64f) * 64, Mathf.CeilToInt(size.y / 64f) * 64, 0, format)
            {
                name = label, filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave
            };
            texture.Create();
        }

        /// <summary>
        /// Draws the sprites that are the drawn volumes into the sprite mask, each as its volume's light
        /// id, and the other sprites near the light as 0, in the order they are drawn on screen, so the
        /// light sees which volume shows at each texel.
        /// </summary>
        void DrawSpriteMask(Vector2 lightMin, Vector2 lightExtent, Vector2Int lightSize)
        {
            MaskMaterials();
            Fit(ref _mask, "World Light Sprite Mask", lightSize, RenderTextureFormat.RFloat);
            if (_maskCommands == null) _maskCommands = new CommandBuffer { name = "World Light Sprite Mask" };
            _maskCommands.Clear();
            _maskCommands.SetRenderTarget(_mask);
            _maskCommands.ClearRenderTarget(false, true, Color.clear);
            _maskCommands.SetViewport(new Rect(0, 0, lightSize.x, lightSize.y));
            _maskCommands.SetViewProjectionMatrices(Matrix4x4.Scale(new Vector3(1, 1, -1)),
                Matrix4x4.Ortho(lightMin.x, lightMin.x + lightExtent.x, lightMin.y, lightMin.y + lightExtent.y, -1000, 1000));

            _maskDraws.Clear();
            _maskAt.Clear();
            if (_maskMaterial != null)
            {
                var view = new Rect(lightMin, lightExtent);
                int seq = 0;
                // The volumes' own sprites first, highest on screen first, each marked with its id.
                foreach (int v in _maskOrder)
                {
                    if (v >= _drawn.Count || v >= _lightIds.Count) continue;
                    HeightVolume volume = _drawn[v];
                    if (volume == null || volume.seenAs != HeightVolume.SeenAs.Sprites) continue;
                    foreach (SpriteRenderer sprite in volume.SeenSprites())
                    {
                        if (!Showing(sprite) || _maskAt.ContainsKey(sprite)) continue;
                        Bounds b = sprite.bounds;
                        if (!view.Overlaps(new Rect(b.min, b.size))) continue;
                        _maskAt[sprite] = _maskDraws.Count;
                        _maskDraws.Add(MaskDraw.Of(sprite, Holed(sprite) ? _maskHoledMaterial : _maskMaterial, 0, _lightIds[v] + 1, seq++, this));
                    }
                }
                // Every other sprite in front hides what is behind it from the light's view.
                foreach (Seen s in Nearby(view))
                {
                    SpriteRenderer sprite = s.sprite;
                    if (!Showing(sprite) || _maskAt.ContainsKey(sprite)) continue;
                    _maskAt[sprite] = _maskDraws.Count;
                    _maskDraws.Add(MaskDraw.Of(sprite, Holed(sprite) ? _maskHoledMaterial : _maskMaterial, 0, 0f, seq++, this));
                }
                _maskDraws.Sort(MaskDraw.Order);
                foreach (MaskDraw draw in _maskDraws)
                {
                    if (draw.drawn == null || draw.material == null) continue;
                    _maskCommands.SetGlobalFloat(MaskId, draw.id);
                    _maskCommands.DrawRenderer(draw.drawn, draw.material, 0, draw.pass);
                }
            }
            Graphics.ExecuteCommandBuffer(_maskCommands);
            foreach (int id in _spriteKernels) compute.SetTexture(id, SpriteMaskId, _mask);
        }

        /// <summary>Whether a sprite's material cuts holes in what it draws (it has see-through parts the
        /// light should pass).</summary>
        bool Holed(SpriteRenderer sprite)
        {
            Material material = sprite.sharedMaterial;
            if (material == null) return false;
            if (!_holedOf.TryGetValue(material, out bool holed))
                _holedOf[material] = holed = material.shader != null && material.shader == _seeThroughShader;
            return holed;
        }

        /// <summary>
        /// Draws the swaying sprites near the light into the sway texture, each marked with its kind of
        /// sway, and notes which cells of the light map hold any, so the light moves with the leaves.
        /// </summary>
        void DrawSway(Vector2 lightMin, Vector2 lightExtent, Vector2Int lightSize)
        {
            MaskMaterials();
            Fit(ref _sway, "World Light Sway", lightSize, RenderTextureFormat.RFloat);
            if (_swayCommands == null) _swayCommands = new CommandBuffer { name = "World Light Sway" };
            _swayCommands.Clear();
            _swayCommands.SetRenderTarget(_sway);
            _swayCommands.ClearRenderTarget(false, true, Color.clear);
            _swayCommands.SetViewport(new Rect(0, 0, lightSize.x, lightSize.y));
            _swayCommands.SetViewProjectionMatrices(Matrix4x4.Scale(new Vector3(1, 1, -1)),
                Matrix4x4.Ortho(lightMin.x, lightMin.x + lightExtent.x, lightMin.y, lightMin.y + lightExtent.y, -1000, 1000));

            // A cell of the light map is SpriteCell wide; each one that holds a swaying sprite is marked.
            _swayCellsMin = lightMin;
            _swayCellsX = Mathf.Max(1, Mathf.CeilToInt(lightExtent.x / SpriteCell));
            _swayCellsY = Mathf.Max(1, Mathf.CeilToInt(lightExtent.y / SpriteCell));
            if (_swayCells.Length < _swayCellsX * _swayCellsY) _swayCells = new bool[_swayCellsX * _swayCellsY];
            System.Array.Clear(_swayCells, 0, _swayCells.Length);
            _swayScale = lightExtent;

            _swayDraws.Clear();
            if (_swayMaterial != null)
            {
                var view = new Rect(lightMin, lightExtent);
                for (int i = 0; i < _swaying.Count; i++)
                {
                    SpriteRenderer sprite = _swaying[i];
                    if (!Showing(sprite)) continue;
                    Bounds b = sprite.bounds;
                    if (!view.Overlaps(new Rect(b.min, b.size))) continue;
                    var draw = MaskDraw.Of(sprite, _swayMaterial, 0, i, i, this);
                    draw.sway = _swayKinds[i];
                    _swayDraws.Add(draw);
                    int cx = Mathf.Clamp(Mathf.FloorToInt((b.center.x - lightMin.x) / SpriteCell), 0, _swayCellsX - 1);
                    int cy = Mathf.Clamp(Mathf.FloorToInt((b.center.y - lightMin.y) / SpriteCell), 0, _swayCellsY - 1);
                    _swayCells[cy * _swayCellsX + cx] = true;
                }
                _swayDraws.Sort(MaskDraw.Order);
                foreach (MaskDraw draw in _swayDraws)
                {
                    // The kind is written one up, so 0 stays no sway.
                    _swayCommands.SetGlobalFloat(MaskId, draw.sway + 1);
                    _swayCommands.DrawRenderer(draw.drawn, draw.material, 0, draw.pass);
                }
            }
            Graphics.ExecuteCommandBuffer(_swayCommands);
            foreach (int id in _spriteKernels) compute.SetTexture(id, SwayTexId, _sway);
        }
    }
}
