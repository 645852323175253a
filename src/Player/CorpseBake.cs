using System;
using System.Collections.Generic;
using Core;
using Net;
using Net.Replication;
using Net.Wire;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace Player
{
    /// <summary>
    /// What has fallen during battle is removed from the world, not from sight. Every ended body is stamped
    /// once, on every machine, into textures that hang where it lies: <see cref="CorpseWatch"/> bakes it once it
    /// has settled, and the stamp keeps only its pixels. Nothing is undone, since nothing was left in
    /// the world doing anything.
    /// </summary>
    public static class CorpseBake
    {
        /// <summary>
        /// A tile is 8 world units a side, drawn at 32 pixels per unit. TilePixels must stay 8 × 32
        /// = 256 for a stamp to cover exactly its own tile, so change these three together.
        /// </summary>
        private const float TileSize = 8f;
        private const float WorldPixels = 32f;
        private const int TilePixels = 256;
        /// <summary>
        /// Stamps draw on this sorting layer at this order, so whatever sorts above it is drawn
        /// over the flattened bodies.
        /// </summary>
        private const string Layer = "GroundClutter";
        private const int Order = 6;

        private sealed class Tile
        {
            public RenderTexture Drawn;
            public Texture2D Shown;
            public GameObject Holder;
        }

        private sealed class Sweeper : MonoBehaviour
        {
            private void Update() => Sweep();
        }

        /// <summary>
        /// One entry per 8-unit square that has been stamped, keyed by tile coordinates from
        /// TileOf.
        /// </summary>
        private static readonly Dictionary<Vector2Int, Tile> Tiles = new();
        /// <summary>
        /// Scratch lists shared by every bake, so only one bake may be gathering at a time.
        /// </summary>
        private static readonly List<SpriteRenderer> Found = new();
        private static readonly List<SpriteRenderer> Drawn = new();

        /// <summary>Net ids of the bodies baked since the scene was last emptied. A dead character whose id is here
        /// is put away as well; the set is emptied together with the tiles.</summary>
        public static readonly HashSet<uint> BakedIds = new();

        /// <summary>
        /// Runs before Hook, since SubsystemRegistration comes ahead of BeforeSceneLoad. With
        /// domain reload off, the statics start empty and Hook, seeing _hooked false, sets
        /// everything up again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Tiles.Clear();
            _commands = null;
            _shown = null;
            _hooked = false;
        }

        /// <summary>Hooked once, before anything spawns, so every death on every machine is caught from the start.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Hook()
        {
            // Guards against a second subscription and a second sweeper object.
            if (_hooked)
            {
                return;
            }

            _hooked = true;
            Damagable.AnyDied += Died;

            // The sweeper lives on a hidden object that outlasts scene loads, so sweeping goes on
            // in every scene.
            var watcher = new GameObject("Corpse Sweep");
            UnityEngine.Object.DontDestroyOnLoad(watcher);
            watcher.hideFlags = HideFlags.HideInHierarchy;
            watcher.AddComponent<Sweeper>();

            // Subscribed once and never removed; it fires for every scene that unloads.
            SceneManager.sceneUnloaded += _ => Forget();
        }

        private static readonly List<Character> Looked = new();
        private static readonly Dictionary<uint, float> AliveSince = new();
        private static float _nextLook;

        /// <summary>
        /// Puts away every dead character that has no watch yet or whose id has already been baked. Only while
        /// online, and not on a dedicated server. Five times a second is plenty, since a corpse not yet put away is
        /// one body on the ground for a moment.
        /// </summary>
        private static void Sweep()
        {
            // Unscaled time, so sweeping keeps its pace while the game is slowed or paused.
            if (Time.unscaledTime < _nextLook || !Authority.Online || Authority.Dedicated)
            {
                return;
            }

            _nextLook = Time.unscaledTime + 0.2f;

            // A copy is walked, so changes to Character.All while bodies are put away cannot
            // disturb the loop.
            Looked.Clear();
            Looked.AddRange(Character.All);
            for (var i = 0; i < Looked.Count; i++)
            {
                var body = Looked[i];
                if (body == null)
                {
                    continue;
                }

                if (!body.IsAlive && !body.TryGetComponent<CorpseWatch>(out _))
                {
                    // A death the watch never saw: put away at once, so every corpse ends up on the floor.
                    body.gameObject.AddComponent<CorpseWatch>().HideBaked();
                    continue;
                }

                var id = NetEntities.IdOf(body.gameObject);
                // Once a body is watched, only a baked id gets it put away here; a body with no
                // net id is left to its own watch.
                if (id.IsNone || !BakedIds.Contains(id.Value))
                {
                    continue;
                }

                if (body.IsAlive)
                {
                    // The first sighting alive under a baked id starts a clock. The id is given up
                    // only after 1.5 s of life, which with sweeps 0.2 s apart happens up to about
                    // 1.7 s after that sighting.
                    if (!AliveSince.TryGetValue(id.Value, out var since))
                    {
                        AliveSince[id.Value] = Time.unscaledTime;
                    }
                    else if (Time.unscaledTime - since > 1.5f)
                    {
                        // Alive for a while under a baked id: a fresh spawn reusing the id.
                        BakedIds.Remove(id.Value);
                        AliveSince.Remove(id.Value);
                    }

                    continue;
                }

                // Dead again, so an earlier stretch of life under this id no longer counts toward
                // a reuse.
                AliveSince.Remove(id.Value);

                // A corpse baked elsewhere is put away here too rather than left lying where it was.
                var watch = body.GetComponent<CorpseWatch>() ?? body.gameObject.AddComponent<CorpseWatch>();
                watch.HideBaked();
            }
        }

        private static void Died(Damagable health)
        {
            // The death may be reported from any part of a character. The body is its Character
            // parent, and a null health is ignored.
            var body = health != null ? health.GetComponentInParent<Character>() : null;
            if (body != null && body.GetComponent<CorpseWatch>() == null)
            {
                // Caught at the death itself, so the body is watched from the moment it stops counting.
                body.gameObject.AddComponent<CorpseWatch>();
            }
        }

        /// <summary>Puts away every stamp, and the textures they are made of, leaving the area to fill again.</summary>
        public static void Clear()
        {
            BakedIds.Clear();
            foreach (var tile in Tiles.Values)
            {
                if (tile.Holder != null) UnityEngine.Object.Destroy(tile.Holder);
                if (tile.Drawn != null) tile.Drawn.Release();
                if (tile.Shown != null) UnityEngine.Object.Destroy(tile.Shown);
            }
            Tiles.Clear();
        }

        /// <summary>
        /// Lets go of the textures when the scene goes, together with the baked ids: left standing, a fresh body
        /// reusing one of them would be swept away for a corpse that is no longer there.
        /// </summary>
        private static void Forget()
        {
            BakedIds.Clear();
            foreach (var tile in Tiles.Values)
            {
                if (tile.Drawn != null) tile.Drawn.Release();
                if (tile.Shown != null) UnityEngine.Object.Destroy(tile.Shown);
            }
            Tiles.Clear();
        }

        // Made by whoever is looking: every machine bakes what it sees, so nothing has to be sent.
        private static CommandBuffer _commands;
        private static Material _shown;
        private static bool _hooked;

        /// <summary>
        /// Returns false when nothing was stamped (headless, no body, or no visible sprite); the
        /// caller then leaves the body as it lies instead of hiding it. Must run before the body's
        /// sprites are disabled, since only enabled ones are gathered.
        /// </summary>
        public static bool Bake(GameObject body, Transform loose)
        {
            if (Headless.Active || body == null)
            {
                return false;
            }

            Drawn.Clear();
            Gather(body.transform);
            if (loose != null)
            {
                Gather(loose);
            }

            if (Drawn.Count == 0)
            {
                return false;
            }

            // Drawn in the order the screen draws them: sorting layer, then order, then the higher
            // sprite first, so a lower one at the same order lands on top.
            Drawn.Sort((a, b) =>
            {
                var al = SortingLayer.GetLayerValueFromID(a.sortingLayerID);
                var bl = SortingLayer.GetLayerValueFromID(b.sortingLayerID);
                if (al != bl)
                {
                    return al.CompareTo(bl);
                }
                if (a.sortingOrder != b.sortingOrder)
                {
                    return a.sortingOrder.CompareTo(b.sortingOrder);
                }
                return b.bounds.center.y.CompareTo(a.bounds.center.y);
            });

            // The stamp spans every tile the union of the sprites touches. Each of those tiles
            // redraws all of them, and its projection crops them to its square.
            var bounds = Drawn[0].bounds;
            for (var i = 1; i < Drawn.Count; i++)
            {
                bounds.Encapsulate(Drawn[i].bounds);
            }

            // Example: bounds from (7.5, -0.5) to (8.5, 1) give tiles (0, -1) to (1, 0), four
            // stamps.
            var low = TileOf(bounds.min);
            var high = TileOf(bounds.max);

            // Created once and cleared before each stamp.
            _commands ??= new CommandBuffer { name = "Corpse bake" };

            for (var y = low.y; y <= high.y; y++)
            {
                for (var x = low.x; x <= high.x; x++)
                {
                    Stamp(new Vector2Int(x, y));
                }
            }

            return true;
        }

        private static void Gather(Transform root)
        {
            Found.Clear();
            root.GetComponentsInChildren(false, Found);
            foreach (var sprite in Found)
            {
                // Only what is on screen now: enabled, with a sprite, not faded below alpha 0.01,
                // and with a material for DrawRenderer.
                if (sprite.enabled && sprite.sprite != null && sprite.color.a > 0.01f
                    && sprite.sharedMaterial != null)
                {
                    Drawn.Add(sprite);
                }
            }
        }

        /// <summary>
        /// Floors, so negative positions land in negative tiles: (12, -3) is tile (1, -1).
        /// </summary>
        private static Vector2Int TileOf(Vector2 at) => new(
            Mathf.FloorToInt(at.x / TileSize),
            Mathf.FloorToInt(at.y / TileSize));

        private static void Stamp(Vector2Int key)
        {
            var tile = Get(key);
            var corner = new Vector2(key.x, key.y) * TileSize;
            // Z is flipped as in a camera's view space. The ortho box maps the tile's 8 × 8 units
            // onto the whole 256-pixel target, and the ±1000 depth keeps every sprite's z inside
            // it.
            var view = Matrix4x4.Scale(new Vector3(1f, 1f, -1f));
            var project = Matrix4x4.Ortho(
                corner.x, corner.x + TileSize,
                corner.y, corner.y + TileSize,
                -1000f, 1000f);

            _commands.Clear();
            // The target is not cleared here, so each stamp is drawn over the bodies already in
            // the tile.
            _commands.SetRenderTarget(tile.Drawn);
            _commands.SetViewProjectionMatrices(view, project);

            foreach (var sprite in Drawn)
            {
                var material = sprite.sharedMaterial;
                // Submesh 0, drawn with the forward pass found by Unlit.
                _commands.DrawRenderer(sprite, material, 0, Unlit(material.shader));
            }

            // Executed at once, so the copy that follows sees this stamp.
            Graphics.ExecuteCommandBuffer(_commands);

            Show(tile);
        }

        private static readonly Dictionary<Shader, int> UnlitPass = new();
        private static readonly ShaderTagId LightMode = new("LightMode");
        private static readonly ShaderTagId Forward = new("UniversalForward");

        /// <summary>
        /// Cached per shader: the first pass tagged UniversalForward, or pass 0 when none is. A
        /// null shader gets pass 0 and is not cached.
        /// </summary>
        private static int Unlit(Shader shader)
        {
            if (shader == null)
            {
                return 0;
            }

            if (UnlitPass.TryGetValue(shader, out var found))
            {
                return found;
            }

            // The pass renders the sprite as its art, without asking the lights, since the pixels are the result
            // and relighting them every frame would only undo the promise that they stay put.
            found = 0;
            for (var pass = 0; pass < shader.passCount; pass++)
            {
                if (shader.FindPassTagValue(pass, LightMode) == Forward)
                {
                    found = pass;
                    break;
                }
            }

            UnlitPass[shader] = found;
            return found;
        }

        /// <summary>
        /// Drawn is what gets painted into and Shown is what the holder's sprite displays, so Shown
        /// is refreshed after every stamp.
        /// </summary>
        private static void Show(Tile tile)
        {
            // Copied on the GPU where the platform allows it, read back through the CPU otherwise.
            if ((SystemInfo.copyTextureSupport & CopyTextureSupport.RTToTexture) != 0)
            {
                Graphics.CopyTexture(tile.Drawn, tile.Shown);
                return;
            }

            // ReadPixels reads from the active target, so it is switched for the read and put
            // back.
            var wasActive = RenderTexture.active;
            RenderTexture.active = tile.Drawn;
            tile.Shown.ReadPixels(new Rect(0f, 0f, TilePixels, TilePixels), 0, 0, false);
            // Uploaded without mipmaps and kept readable.
            tile.Shown.Apply(false, false);
            RenderTexture.active = wasActive;
        }

        private static Tile Get(Vector2Int key)
        {
            // A tile whose holder has been destroyed is built anew rather than reused.
            if (Tiles.TryGetValue(key, out var tile) && tile.Holder != null)
            {
                return tile;
            }

            tile = new Tile
            {
                Drawn = new RenderTexture(TilePixels, TilePixels, 0, RenderTextureFormat.ARGB32)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    name = $"Corpses {key}",
                },
                Shown = new Texture2D(TilePixels, TilePixels, TextureFormat.RGBA32, false)
                {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                    name = $"Corpses {key}",
                },
            };
            // Created before the clear. Clearing to transparent lets unstamped pixels show the
            // floor beneath.
            tile.Drawn.Create();

            var wasActive = RenderTexture.active;
            RenderTexture.active = tile.Drawn;
            GL.Clear(false, true, Color.clear);
            RenderTexture.active = wasActive;

            tile.Holder = new GameObject($"Corpses {key}");
            // With the pivot at the lower left and 256 px at 32 per unit, the sprite covers
            // exactly 8 × 8 units starting at this corner.
            tile.Holder.transform.position = new Vector3(key.x * TileSize, key.y * TileSize, 0f);

            var stamp = tile.Holder.AddComponent<SpriteRenderer>();
            stamp.sprite = Sprite.Create(
                tile.Shown,
                new Rect(0f, 0f, TilePixels, TilePixels),
                Vector2.zero,
                WorldPixels,
                0,
                SpriteMeshType.FullRect);
            stamp.sortingLayerID = SortingLayer.NameToID(Layer);
            stamp.sortingOrder = Order;
            // Lit like the rest of the floor, so the stamp agrees with whatever still lies in the open.
            _shown = _shown != null ? _shown : Shader.Find("Universal Render Pipeline/2D/Sprite-Lit-Default") is { } lit
                ? new Material(lit) { name = "Corpses" }
                : null;
            // Without the shader, the stamp keeps the renderer's default material. When found, the
            // one material is shared by every stamp.
            if (_shown != null)
            {
                stamp.sharedMaterial = _shown;
            }

            Tiles[key] = tile;
            return tile;
        }
    }
}
