using System;
using System.Collections.Generic;
using UnityEngine;

namespace RP.Weapons
{
    /// <summary>Composes a sword's picture out of its parts' sprites, back to front.</summary>
    public static class WeaponComposer {
        /// <summary>The keys a composite's colours are written with in <see cref="EdgeOf"/>, one per
        /// palette entry in order of first appearance; a clear pixel is '.'.</summary>
        public const string Keys = "abcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789#$%&*+-=?@^~";

        /// <summary>The sprites a sword's build is drawn from, in draw order, each once; empty for a
        /// hafted weapon or an unknown blade.</summary>
        public static List<string> SpritesFor(PartsBook book, WeaponBuild b, bool sheathed = false) {
            var sprites = new List<string>();
            // Only a sword with a known blade has a frame; anything else gives an empty list.
            BladeFrame f = b != null && b.Kind == BuildKind.Sword ? book.Frame(b.Blade.Id) : null;
            if (f == null) return sprites;
            foreach (string layer in sheathed ? book.DrawOrderSheathed : book.DrawOrder) {
                Placement p = Place(f, b, layer);
                // A sprite placed by two layers is listed once, at its first place.
                if (p.IsSet && !sprites.Contains(p.Sprite)) sprites.Add(p.Sprite);
            }
            return sprites;
        }

        /// <summary>Where a layer's sprite sits in the blade's frame; an empty placement for an
        /// unknown layer or a part the frame has no place for.</summary>
        public static Placement Place(BladeFrame f, WeaponBuild b, string layer) {
            switch (layer) {
                case "blade": return f.Blade;
                case "scabbard": return f.Scabbard;
                // A null id is looked up as "" because TryGetValue throws on a null key.
                case "guard": return f.Guards.TryGetValue(b.Guard.Id ?? "", out Placement guard) ? guard : default;
                case "grip": return f.Grips.TryGetValue(b.Grip.Id ?? "", out Placement grip) ? grip : default;
                case "pommel": return f.Pommels.TryGetValue(b.Pommel.Id ?? "", out Placement pommel) ? pommel : default;
                default: return default;
            }
        }

        /// <summary>A sword's picture, its parts pasted back to front over a clear frame.</summary>
        /// <exception cref="ArgumentException">Not a sword, not a fit, or a part with no picture.</exception>
        public static Pixels Compose(PartsBook book, WeaponBuild b, Func<string, Pixels> part, bool sheathed = false) {
            if (b == null || b.Kind != BuildKind.Sword)
                throw new ArgumentException("only a sword is composed (a hafted weapon is its prefab)");
            // Only a build that fits is drawn, and the reason it does not fit goes into the
            // message in words.
            string why = WeaponRules.Check(book, b);
            if (why != null)
                throw new ArgumentException(b + ": " + FitReason.Words(why));
            if (sheathed && !b.HasScabbard)
                throw new ArgumentException(b + ": no scabbard to sheathe it in");
            BladeFrame f = book.Frame(b.Blade.Id);
            var into = new Pixels(f.W, f.H);
            foreach (string layer in sheathed ? book.DrawOrderSheathed : book.DrawOrder) {
                Placement p = Place(f, b, layer);
                // Every layer in the draw order must place a sprite. An unplaced layer stops the
                // picture instead of leaving a gap.
                if (!p.IsSet)
                    throw new ArgumentException(b + ": nothing to draw as its " + layer);
                // Each layer pastes over those before it, so the draw order runs back to front.
                Paste(into, Load(book, part, p.Sprite), p.X, p.Y);
            }
            return into;
        }

        /// <summary>A blade's scabbard on its own, in the blade's frame width.</summary>
        public static Pixels ScabbardAlone(PartsBook book, string blade, Func<string, Pixels> part) {
            BladeFrame f = book.Frame(blade) ?? throw new ArgumentException("no blade " + blade);
            Pixels s = Load(book, part, f.Scabbard.Sprite);
            // The frame is made tall enough to hold the scabbard below its offset. Y 10 and a
            // 40-row sprite give 50 rows, the top 10 of them clear.
            var into = new Pixels(f.W, f.Scabbard.Y + s.H);
            Paste(into, s, f.Scabbard.X, f.Scabbard.Y);
            return into;
        }

        /// <summary>A sprite source reading each sprite's mask from the book: '#' is an opaque white
        /// pixel, anything else clear. Null for a sprite with no mask of its full height; each mask
        /// is made once.</summary>
        public static Func<string, Pixels> Masks(PartsBook book) {
            var made = new Dictionary<string, Pixels>(StringComparer.Ordinal);
            return sprite => {
                if (sprite == null) return null;
                // Masks are kept per returned source. A sprite that gave null is looked up again
                // every time.
                if (made.TryGetValue(sprite, out Pixels m)) return m;
                PartSprite ps = book.Sprite(sprite);
                // A mask must have exactly H rows. A short row leaves its remaining pixels clear,
                // and a long one is cut at W.
                if (ps?.Mask == null || ps.Mask.Length != ps.H) return null;
                m = new Pixels(ps.W, ps.H);
                var white = new Color32(255, 255, 255, 255);
                for (int y = 0; y < ps.H; y++) {
                    string row = ps.Mask[y] ?? "";
                    for (int x = 0; x < ps.W && x < row.Length; x++)
                        if (row[x] == '#') m.Px[y * ps.W + x] = white;
                }
                made[sprite] = m;
                return m;
            };
        }

        static Pixels Load(PartsBook book, Func<string, Pixels> part, string sprite) {
            Pixels p = part(sprite) ?? throw new ArgumentException("no picture for part sprite " + sprite);
            PartSprite ps = book.Sprite(sprite);
            // A sprite the book does not list passes with whatever size it has.
            if (ps != null && (ps.W != p.W || ps.H != p.H))
                throw new ArgumentException(string.Format("part sprite {0} is {1}x{2}, weaponparts.json says {3}x{4}",
                    sprite, p.W, p.H, ps.W, ps.H));
            return p;
        }

        /// <summary>Paste <paramref name="src"/> over <paramref name="into"/> at (x, y): a clear source
        /// pixel leaves what is under it, an opaque one replaces it, any other is blended over it.</summary>
        public static void Paste(Pixels into, Pixels src, int x, int y) {
            for (int sy = 0; sy < src.H; sy++) {
                int dy = y + sy;
                // Pixels that fall outside are skipped, so negative or overhanging offsets clip
                // instead of throwing.
                if (dy < 0 || dy >= into.H) continue;
                for (int sx = 0; sx < src.W; sx++) {
                    int dx = x + sx;
                    if (dx < 0 || dx >= into.W) continue;
                    var s = src.Px[sy * src.W + sx];
                    if (s.a == 0) continue;
                    int k = dy * into.W + dx;
                    // Opaque pixels are copied as they are; only partly clear ones go through the
                    // blend.
                    into.Px[k] = s.a == 255 ? s : Over(s, into.Px[k]);
                }
            }
        }

        static Color32 Over(Color32 s, Color32 d) {
            // This is straight-alpha "over": the destination counts only through the share the
            // source leaves uncovered, and oa / 2 rounds to nearest. Half-clear red (255, alpha
            // 128) over opaque black gives da = 127, oa = 255 and red = (255*128 + 127) / 255 =
            // 128.
            int sa = s.a, da = d.a * (255 - sa) / 255, oa = sa + da;
            byte Ch(int sc, int dc) => (byte)((sc * sa + dc * da + oa / 2) / oa);
            // Ch is only called after this test, so it never divides by zero.
            if (oa == 0) return default;
            return new Color32(Ch(s.r, d.r), Ch(s.g, d.g), Ch(s.b, d.b), (byte)oa);
        }

        /// <summary>A composite as a keyed blade: its palette, its rows written in <see cref="Keys"/>
        /// ('.' for a clear pixel) and its edge.</summary>
        /// <exception cref="ArgumentException">More colours than there are keys.</exception>
        public static Games.WeaponEdges.Blade EdgeOf(string name, string sprite, Pixels composite, sbyte[] edge) {
            var palette = new List<uint>();
            var index = new Dictionary<uint, int>();
            var rows = new string[composite.H];
            // One buffer serves every row. new string copies it, so each row keeps its own text.
            var row = new char[composite.W];
            for (int y = 0; y < composite.H; y++) {
                for (int x = 0; x < composite.W; x++) {
                    Color32 c = composite.Px[y * composite.W + x];
                    if (c.a == 0) { row[x] = '.'; continue; }
                    // Red sits in the top byte and alpha in the lowest, so colours that differ
                    // only in alpha get separate keys.
                    uint rgba = (uint)c.r << 24 | (uint)c.g << 16 | (uint)c.b << 8 | c.a;
                    // Keys are given out in order of first appearance, reading rows from the top,
                    // left to right.
                    if (!index.TryGetValue(rgba, out int i)) {
                        i = palette.Count;
                        if (i >= Keys.Length)
                            throw new ArgumentException(string.Format("{0}: more than {1} colours", sprite, Keys.Length));
                        index[rgba] = i;
                        palette.Add(rgba);
                    }
                    row[x] = Keys[i];
                }
                rows[y] = new string(row);
            }
            // A null edge is passed on as an empty one.
            return new Games.WeaponEdges.Blade(name, sprite, palette.ToArray(), edge ?? Array.Empty<sbyte>(), rows);
        }

        /// <summary>The name a build's composite bears - its look key, marked when sheathed.</summary>
        /// <param name="scabbardOnly">The blade's own scabbard alone.</param>
        public static string SpriteName(WeaponBuild b, bool sheathed = false, bool scabbardOnly = false)
            => "composed:" + (scabbardOnly ? b.Blade.Id + ".Scabbard" : b.LookKey + (sheathed ? ":sheathed" : ""));
    }
}
