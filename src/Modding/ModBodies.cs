namespace Modding;

using System;
using System.Collections.Generic;
using Core;
using static Core.Enums;
using static Modding.Mods;
using Net.Bodies;
using Newtonsoft.Json.Linq;
using Player;
using UnityEngine;

/// <summary>Bodies a mod offers beside our skins: a picture laid out like ManBody (or 2, 3 or 4
/// times that, drawn finer), cut into our own sprites by <see cref="Swap"/>.
/// 
/// *__antenna__* draws a stalk on top, attached to the head (or the body): each of the head's
/// four orientations can carry it at its own pixel.
/// 
/// *__roll__* gives the people a <i>second form</i>: the whole body becomes a wheel, laid out as a
/// row of cells (the wheel from its side, then frames of it edge on):
/// 
///     "roll": { "picture": "wheel.png", "cell": 18, "speed": 1.7, "unfold": 11 }
/// 
/// *__shield__* gives the body a bubble of its own, with its own sounds going up and coming down.
/// 
/// *__walk__* has the people <i>walk</i> rather than slide: a grid of frames - a row for each way
/// of facing (down, right, left, up):
/// 
///     "walk": { "picture": "walk.png", "cell": 32, "stride": 0.16 }
/// 
/// *__voice__* makes it speak (spot someone, get hurt, die), and *__paints__* lists colours of
/// its own.
/// </summary>
public static class ModBodies
{
    public sealed class Body
    {
        public string Id;
        public string Title;
        /// <summary>The mod's sheet, laid out like ManBody at <see cref="Scale"/>.</summary>
        public Texture2D Sheet;
        public bool Bald;
        /// <summary>The sheet's middle colour (<see cref="Middle"/>).</summary>
        public Color32 Swatch;
        public bool Blood = true;
        public bool Voiced => Spot.Length + Hurt.Length + Death.Length > 0;
        public AudioClip[] Spot = Array.Empty<AudioClip>(), Hurt = Array.Empty<AudioClip>(), Death = Array.Empty<AudioClip>();
        /// <summary>How far a stride carries the feet, and the frames themselves, one row per
        /// facing, indexed by <see cref="Dir"/> (null where the body brings none).</summary>
        public float Stride = 0.16f;
        public Sprite[][] Walk;
        public readonly List<(string Name, Color Tint)> Paints = new();
        public Stalk Antenna;
        public Wheel Roll;
        public Bubble Shield;
        public Arms Guns;
        /// <summary>How many times the picture is bigger than our sheet, in pixels.</summary>
        public int Scale = 1;
        /// <summary>They are drawn bigger or smaller than us (0.6 to 1.5).</summary>
        public float Size = 1;

        /// <summary>Our sprites, recut from <see cref="Sheet"/> at <see cref="Scale"/>, keyed by ours.</summary>
        internal readonly Dictionary<Sprite, Sprite> Cut = new();
    }

    /// <summary>A stalk drawn on the head (or the body), rooted at a pixel for each of the four
    /// ways it faces, and drawn behind it where marked.</summary>
    public sealed class Stalk
    {
        public Sprite Sprite;
        public bool   OnBody;
        public readonly Vector2Int[] Root = new Vector2Int[4];
        public readonly bool[] Behind = new bool[4];
    }

    /// <summary>The second form: one whole-body picture from the side, and one for every edge
    /// view after it.</summary>
    public sealed class Wheel
    {
        public Sprite   Side;
        public Sprite[] Edge = Array.Empty<Sprite>();
        public float    Speed   = 1.7f;
        public float    Unfold  = 11f;
        public float    Radius  = 0.36f;
        public float    Walk    = 1f;
    }

    /// <summary>Guns held out on their arms: how far apart, how far out, how high, how much they
    /// kick, how long they are, their barrels and, where given, a picture of their own.</summary>
    public sealed class Arms
    {
        public Sprite Picture;
        public float Spread = 0.25f;
        public float Reach  = 0.5f;
        public float Raise  = 0.55f;
        public float Kick   = 0.14f;
        public float Length = 0.3f;
        public float BarrelGap = 0.1f;
        public int   Barrels   = 1;
        public bool  Hands  = true;
    }

    /// <summary>Protection of their own: a radius, the height it sits up to, its pool, how fast
    /// it remakes, its generator as a spot on the body, its colour and its sounds.</summary>
    public sealed class Bubble
    {
        public float Radius   = 1.1f;
        public float Height   = 0.55f;
        public float Strength = 250f;
        public float Recharge = 6f;
        public Vector2 Generator = new Vector2(0f, 0.45f);
        public Color Colour = new Color(0.42f, 0.72f, 1f, 1f);
        public AudioClip Up, Down;
    }

    public const int Most = 32;

    /// <summary>
    /// This order is the index into Stalk.Root and Stalk.Behind.
    /// </summary>
    private static readonly string[] Ways = { "up", "down", "left", "right" };
    public static int Count => All.Count;
    private static readonly List<Body> All = new();
    private static Texture2D _ours;

    /// <summary>The body at <paramref name="i"/>, or <c>null</c> where there is none.</summary>
    public static Body At(int i) => i < 0 || i >= All.Count ? null : All[i];

    private static AudioClip[] Clips(Mod mod, JObject voice, string key)
    {
        var list = new List<AudioClip>();
        if (voice[key] is JArray array)
            foreach (var t in array)
                if (t.Type is JTokenType.String && mod.Sound((string)t) is {} clip) list.Add(clip);
                else if (!Headless.Active) mod.Problems.Add($"voice \"{key}\": no sound \"{t}\"");
        return list.ToArray();
    }

    /// <summary>
    /// This must clear everything Load fills, for the same four kinds.
    /// </summary>
    public static void Forget()
    {
        All.Clear();
        ModSets.Forget();
        ModSieges.Forget();
        ModCommands.Forget();
    }

    public static void Load(Mod mod, JObject manifest)
    {
        ModSets.Load(mod, manifest);
        LoadBodies(mod, manifest);
        ModSieges.Load(mod, manifest);
        ModCommands.Load(mod, manifest);
    }

    private static void LoadBodies(Mod mod, JObject manifest)
    {
        // A missing or null "bodies" means the mod offers none, with no problem reported.
        if (manifest?["bodies"] is not {} token || token.Type is JTokenType.Null) return;
        if (token is not JArray array) { mod.Problems.Add("\"bodies\" must be a list [ ... ]"); return; }
        foreach (var b in array)
        {
            if (b is not JObject entry) { mod.Problems.Add("every entry of \"bodies\" must be { ... }"); continue; }
            var shown = ModRead.Text(entry, "name") ?? "(no name)";
            try
            {
                // The cap counts bodies from every mod, since All is shared between them.
                if (All.Count >= Most) throw new ModProblem($"only {Most} bodies can be offered beside our skins in all");
                var name  = ModRead.Name(entry);
                var file  = ModRead.Text(entry, "picture") ?? throw new ModProblem("needs a \"picture\": a sheet laid out like ManBody");
                var sheet = mod.Picture(file);
                var ours  = OurSheet();
                var scale = ours != null ? sheet.width / ours.width : 1;
                // Integer division, so the sheet must be an exact multiple of ours: for a 64x96
                // sheet of ours, 128x192 gives scale 2 and 130x192 still gives 2 but fails the
                // size check. Where our sheet cannot be found, the scale is 1 and any size passes.
                if (ours != null && (scale < 1 || scale > 4 || sheet.width != ours.width * scale || sheet.height != ours.height * scale))
                    throw new ModProblem($"\"{file}\" is {sheet.width}x{sheet.height}; a body sheet is {ours.width}x{ours.height} laid out like "
                                         + $"ManBody, or 2, 3 or 4 times that drawn finer ({ours.width * 2}x{ours.height * 2}, ...)");
                var id   = mod.Id + "." + name;
                var body = new Body
                {
                    Id      = id,
                    Title   = ModRead.Text(entry, "title") ?? ModRead.Spaced(name),
                    Sheet   = sheet,
                    Bald    = ModRead.Flag(entry, "bald") ?? false,
                    Blood   = ModRead.Flag(entry, "blood") ?? true,
                    Swatch  = Middle(sheet),
                    Scale   = Mathf.Max(1, scale),
                    Size    = ModRead.Number(entry, "size", 0.6f, 1.5f) ?? 1,
                    Antenna = Antenna(mod, entry, id, Mathf.Max(1, scale)),
                };
                body.Roll   = Roll(mod, entry, body.Id);
                body.Shield = Shield(entry);
                // Sounds are read here because Shield does not take the mod. A missing "up" or
                // "down" leaves that sound null.
                if (body.Shield != null && entry["shield"] is JObject sounds)     // { "up": "raise.wav" }
                {
                    body.Shield.Up   = ModRead.Text(sounds, "up")   is { } up ? mod.Sound(up) : null;
                    body.Shield.Down = ModRead.Text(sounds, "down") is { } down ? mod.Sound(down) : null;
                }
                body.Guns = ArmGuns(mod, entry, body.Id);
                Walk(mod, entry, body);
                if (entry["voice"] is JObject voice)
                {
                    body.Spot  = Clips(mod, voice, "spot");
                    body.Hurt  = Clips(mod, voice, "hurt");
                    body.Death = Clips(mod, voice, "death");
                }
                if (entry["paints"] is JArray paints)
                    foreach (var p in paints)
                    {
                        if (p is not JObject paint) continue;
                        // Entries that are not objects are skipped silently and do not count
                        // toward the limit.
                        if (body.Paints.Count >= BodyLook.Eyes.Length)
                            throw new ModProblem($"at most {BodyLook.Eyes.Length} \"paints\" (the eye row's places)");
                        // Unnamed paints are numbered by position among the kept ones: the second
                        // becomes "Paint 2".
                        body.Paints.Add((ModRead.Text(paint, "name") ?? "Paint " + (body.Paints.Count + 1),
                                         ModRead.Colour(paint, "colour") ?? Color.white));
                    }
                // A body is added only after every part reads without a ModProblem; any later
                // problem drops the whole entry and names it.
                All.Add(body);
            }
            catch (ModProblem bad) { mod.Problems.Add($"{shown}: {bad.Message}"); }
        }
    }

    /// <summary>*__roll__*'s picture becomes the people's wheel: laid side on, one frame
    /// edge on per cell of the picture after it, or <c>null</c> where there is none.</summary>
    private static Wheel Roll(Mod mod, JObject entry, string id)
    {
        if (entry["roll"] is not { } token || token.Type == JTokenType.Null) return null;
        if (token is not JObject spec) throw new ModProblem("\"roll\" is { \"picture\": \"wheel.png\", \"cell\": 18, \"speed\": 1.7, \"unfold\": 11 }");
        var file = ModRead.Text(spec, "picture") ?? throw new ModProblem("\"roll\" needs a \"picture\": the wheel from its side, then frames of it edge on");
        var sheet = mod.Picture(file);
        // Without a "cell", the whole height is one cell.
        var cell  = Mathf.RoundToInt(ModRead.Number(spec, "cell", 4, 256) ?? sheet.height);
        if (cell <= 0 || sheet.height < cell || sheet.width < cell)
            throw new ModProblem($"\"roll\": \"{file}\" is {sheet.width}x{sheet.height}, too small for cells of {cell}");
        var count = sheet.width / cell;
        var wheel = new Wheel
        {
            Speed  = ModRead.Number(spec, "speed",  1, 4)    ?? 1.7f,
            Unfold = ModRead.Number(spec, "unfold", 1, 60)   ?? 11,
            Walk   = ModRead.Number(spec, "walk",   0.1f, 2) ?? 1,
            Radius = ModRead.Number(spec, "radius", 0.05f, 3) ?? cell / 48f,
            Edge   = new Sprite[Mathf.Max(0, count - 1)],
        };
        for (var i = 0; i < count; i++)
        {
            // Only the top strip is cut. A partial cell at the right end is dropped, and with a
            // single cell Edge stays empty.
            var sprite = Sprite.Create(sheet, new Rect(i * cell, sheet.height - cell, cell, cell), new Vector2(0.5f, 0.5f), 24f);
            sprite.name = $"{id} wheel {i}";
            if (i == 0) wheel.Side = sprite; else wheel.Edge[i - 1] = sprite;
        }
        return wheel;
    }

    /// <summary>*__armGuns__*: the spread between their arms, how far out and how high the guns
    /// are held, their kick and length, whether hands are drawn, how many barrels and how far
    /// apart, and a picture of their own where given.</summary>
    private static Arms ArmGuns(Mod mod, JObject entry, string id)
    {
        if (entry["armGuns"] is not {} token || token.Type == JTokenType.Null) return null;
        if (token is not JObject spec) throw new ModProblem("\"armGuns\" is { \"spread\": 0.25, \"reach\": 0.5, \"raise\": 0.55, \"kick\": 0.14, \"hands\": true }");
        var arms = new Arms();
        arms.Spread  = ModRead.Number(spec, "spread",  0f, 3f) ?? arms.Spread;
        arms.Reach   = ModRead.Number(spec, "reach",   0f, 4f) ?? arms.Reach;
        arms.Raise   = ModRead.Number(spec, "raise",   0f, 4f) ?? arms.Raise;
        arms.Kick    = ModRead.Number(spec, "kick",    0f, 1f) ?? arms.Kick;
        arms.Length  = ModRead.Number(spec, "length",  0f, 3f) ?? arms.Length;
        arms.Hands   = ModRead.Flag(spec, "hands") ?? true;
        // Barrels are rounded to a whole count.
        arms.Barrels = Mathf.RoundToInt(ModRead.Number(spec, "barrels", 1, 4) ?? 1);
        arms.BarrelGap = ModRead.Number(spec, "barrelGap", 0f, 1f) ?? arms.BarrelGap;
        if (ModRead.Text(spec, "picture") is {} file)
        {
            var sheet = mod.Picture(file);
            // The arm picture is centred and drawn at 24 pixels per unit whatever the body's
            // scale.
            arms.Picture = ModPictures.Whole(sheet, new Vector2(sheet.width * 0.5f, sheet.height * 0.5f), 24f, $"{id} arm");
        }
        return arms;
    }

    /// <summary>Their feet: a grid of four rows, each way (down, right, left, up) of facing, as
    /// many frames wide as its cells ("cell") fit.</summary>
    private static void Walk(Mod mod, JObject entry, Body body)
    {
        if (entry["walk"] is not {} token || token.Type == JTokenType.Null) return;
        if (token is not JObject spec) throw new ModProblem("\"walk\" is { \"picture\": \"walk.png\", \"cell\": 32, \"stride\": 0.16 }");
        var file  = ModRead.Text(spec, "picture") ?? throw new ModProblem("\"walk\" needs a \"picture\": a row of frames for each facing (down, right, left, up)");
        var sheet = mod.Picture(file);
        var cell  = Mathf.RoundToInt(ModRead.Number(spec, "cell", 8, 256) ?? 32);
        if (sheet.height < cell * 4 || sheet.width < cell)
            throw new ModProblem($"\"walk\": \"{file}\" is {sheet.width}x{sheet.height}; it needs four rows of {cell}x{cell} cells (down, right, left, up)");
        var count = sheet.width / cell;
        body.Stride = ModRead.Number(spec, "stride", 0.02f, 2) ?? 0.16f;
        body.Walk   = new Sprite[4][];
        // The pivot sits half a pixel left of the cell's middle and 12.5 pixels up from its
        // bottom. For a 32 cell that is (0.484, 0.391).
        var pivot = new Vector2(0.5f - 0.5f / cell, 12.5f / cell);
        var rows  = new[] { Dir.Down, Dir.Right, Dir.Left, Dir.Up };
        for (var row = 0; row < 4; row++)
        {
            var frames = new Sprite[count];
            for (var i = 0; i < count; i++)
            {
                // Texture rows count from the bottom, so row 0 is the top strip. Width past a
                // whole cell and height below four rows are ignored.
                frames[i] = Sprite.Create(sheet, new Rect(i * cell, sheet.height - (row + 1) * cell, cell, cell), pivot, 24f);
                frames[i].name = $"{body.Id} walk {rows[row]} {i}";
            }
            // Rows are stored by Dir's value, not by their order on the sheet.
            body.Walk[(int)rows[row]] = frames;
        }
    }

    /// <summary>*__shield__* gives them one of their own: how far it reaches out, how high, its
    /// pool, how fast it recharges, its colour and where its generator sits.</summary>
    private static Bubble Shield(JObject entry)
    {
        if (entry["shield"] is not {} token || token.Type == JTokenType.Null) return null;
        if (token is not JObject spec) throw new ModProblem("\"shield\" is { \"radius\": 1.1, \"height\": 0.55, \"strength\": 250, \"recharge\": 6 }");
        var bubble = new Bubble();
        bubble.Radius   = ModRead.Number(spec, "radius", 0.3f, 8)       ?? bubble.Radius;
        bubble.Height   = ModRead.Number(spec, "height", 0, 4)          ?? bubble.Height;
        bubble.Strength = ModRead.Number(spec, "strength", 1, 100_000)  ?? bubble.Strength;
        bubble.Recharge = ModRead.Number(spec, "recharge", 0, 600)      ?? bubble.Recharge;
        bubble.Colour   = ModRead.Colour(spec, "colour") ?? bubble.Colour;
        // The generator is taken only from a list of exactly two numbers; otherwise the default is
        // kept.
        if (spec["generator"] is JArray spot && spot.Count == 2) bubble.Generator = new Vector2((float)spot[0], (float)spot[1]);
        return bubble;
    }

    /// <summary>Puts the body's own parts (wheel, arm guns, walk, shield) on a person's body, and
    /// takes off those it does not bring.</summary>
    public static void Equip(GameObject body, Body modBody)
    {
        // Each part is added or updated when the body brings it and destroyed when it does not, so
        // changing bodies leaves nothing stale. A null modBody strips all four.
        if (body == null) return;
        body.TryGetComponent(out WheelForm wheel);
        if (modBody?.Roll is not {} roll) { if (wheel != null) UnityEngine.Object.Destroy(wheel); }
        else
        {
            if (wheel == null) wheel = body.AddComponent<WheelForm>();
            wheel.side = roll.Side; wheel.edge = roll.Edge; wheel.speed = roll.Speed;
            wheel.unfold = roll.Unfold; wheel.radius = roll.Radius; wheel.walk = roll.Walk;
        }
        body.TryGetComponent(out ArmGuns arms);
        if (modBody?.Guns is not {} guns) { if (arms != null) UnityEngine.Object.Destroy(arms); }
        else
        {
            if (arms == null) arms = body.AddComponent<ArmGuns>();
            arms.spread = guns.Spread; arms.reach = guns.Reach; arms.raise = guns.Raise;
            arms.kick = guns.Kick;     arms.length = guns.Length;
            arms.barrels = guns.Barrels; arms.barrelGap = guns.BarrelGap;
            arms.picture = guns.Picture; arms.hands = guns.Hands;
        }
        body.TryGetComponent(out FigureWalk figure);
        if (modBody?.Walk is not {} walk) { if (figure != null) UnityEngine.Object.Destroy(figure); }
        else
        {
            if (figure == null) figure = body.AddComponent<FigureWalk>();
            // The frames array is handed over as is, not copied, so every wearer shares it.
            figure.frames = walk; figure.stride = modBody.Stride;
        }
        body.TryGetComponent(out BodyShield shield);
        // The shield is last, so this early return skips nothing.
        if (modBody?.Shield is not {} bubble) { if (shield != null) UnityEngine.Object.Destroy(shield); return; }
        if (shield == null) shield = body.AddComponent<BodyShield>();
        shield.radius    = bubble.Radius;
        shield.height    = bubble.Height;
        shield.strength  = bubble.Strength;
        shield.recharge  = bubble.Recharge;
        shield.generator = bubble.Generator;
        shield.colour    = bubble.Colour;
        shield.upSound   = bubble.Up;
        shield.downSound = bubble.Down;
    }

    /// <summary>*__antenna__*: the stalk's picture, whether it sits on the body rather than the
    /// head ("on"), where it grows from in each of the four ways the head faces ("root"), and the
    /// ways it is drawn behind the head ("behind").</summary>
    private static Stalk Antenna(Mod mod, JObject entry, string id, int scale)
    {
        if (entry["antenna"] is not {} token || token.Type == JTokenType.Null) return null;
        if (token is not JObject spec) throw new ModProblem("\"antenna\" is { \"picture\": \"antenna.png\", \"root\": { \"down\": [x, y], ... } }");
        var file  = ModRead.Text(spec, "picture") ?? throw new ModProblem("\"antenna\" needs a \"picture\": the stalk standing up");
        var sheet = mod.Picture(file);
        // Pixels per unit follow the sheet's scale so the stalk matches a finer head; the pivot is
        // the picture's bottom middle.
        var stalk = new Stalk { Sprite = ModPictures.Whole(sheet, new Vector2(sheet.width * 0.5f, 0), 24f * scale, $"{id} antenna") };
        stalk.OnBody = string.Equals(ModRead.Text(spec, "on"), "body", StringComparison.OrdinalIgnoreCase);
        if (spec["root"] is not JObject roots)
            throw new ModProblem("\"antenna\" needs \"root\": { \"down\": [x, y], \"up\": [x, y], \"left\": [x, y], \"right\": [x, y] }");
        for (var way = 0; way < Ways.Length; way++)
            stalk.Root[way] = ModRead.Pixel(roots, Ways[way])
                           ?? throw new ModProblem($"\"antenna\" \"root\" needs \"{Ways[way]}\": [x, y] in the head's cell");
        if (spec["behind"] is JArray behind)
            foreach (var way in behind)
            {
                // Ways match regardless of case, and naming a way twice changes nothing.
                var index = way.Type is JTokenType.String ? Array.IndexOf(Ways, ((string)way).ToLowerInvariant()) : -1;
                if (index < 0)
                    throw new ModProblem("\"antenna\" \"behind\" lists ways it is drawn behind the head: \"down\", \"up\", \"left\", \"right\"");
                stalk.Behind[index] = true;
            }
        return stalk;
    }

    public static void Fit(GameObject body, Body modBody)
    {
        if (body == null) return;
        var stalks = body.GetComponentInChildren<Player.Antenna>(true);
        var rider  = modBody?.Antenna is {} stalk
                         ? BodyKit.Find(body.transform, stalk.OnBody ? "Body" : "Head") : null;
        // A stalk is kept only while it still hangs on the part this body wants; otherwise it is
        // removed, including when the new body has no antenna.
        if (stalks != null && (rider == null || stalks.transform.parent != rider.transform))
        {
            UnityEngine.Object.Destroy(stalks.gameObject);
            stalks = null;
        }
        // When headless, an old stalk is still removed, but no new one is made.
        if (modBody?.Antenna is not {} chosen || rider == null || Headless.Active) return;
        var flipper = rider.GetComponent<DirectionFlipper>();
        var face    = rider.GetComponent<SpriteRenderer>();
        var head = new Sprite[4];
        var roots = new Vector3[4];
        var behind = new bool[4];
        // Root and Behind are filled in Ways' order (up, down, left, right) and read here through
        // (Dir)way, so the two orders must agree.
        for (var way = 0; way < 4; way++)
        {
            // Without a DirectionFlipper, all four ways use the renderer's current sprite.
            head[way]   = flipper == null ? (face != null ? face.sprite : null) : ((Dir)way switch
            {
                Dir.Up    => flipper.up,
                Dir.Down  => flipper.down,
                Dir.Left  => flipper.left,
                _         => flipper.right,
            });
            roots[way]  = RootOf(head[way], chosen.Root[way]);
            behind[way] = chosen.Behind[way];
        }
        if (stalks == null) stalks = Player.Antenna.Make(rider);
        stalks.Set(chosen.Sprite, roots, behind);
    }

    /// <summary>Where a stalk's lower end sits on the head sprite, in local units from the
    /// sprite's pivot, with the root's pixel counted down from the top.</summary>
    private static Vector3 RootOf(Sprite head, Vector2Int root)
    {
        if (head == null) return Vector3.zero;
        // The root's x is moved half a pixel to the pixel's centre. Its y counts down from the
        // top, so it is turned into the pixel's lower edge counted up from the bottom. For a
        // 16-high head with pivot (8, 0), root (8, 3) gives (0.5, 12) pixels, or about (0.02, 0.5)
        // at 24 pixels per unit.
        var dx = root.x + 0.5f - head.pivot.x;
        var dy = head.rect.height - root.y - 1 - head.pivot.y;
        return new Vector3(dx / head.pixelsPerUnit, dy / head.pixelsPerUnit, 0);
    }

    /// <summary>Our sprite recut from the body's sheet, made once and kept.</summary>
    public static Sprite Swap(Body body, Sprite ours)
    {
        if (body == null || ours == null) return ours;
        // Each of our sprites is cut only once per body; later calls return the kept one.
        if (body.Cut.TryGetValue(ours, out var cut)) return cut;
        var scale = body.Scale;
        var r     = ours.rect;
        // The rect grows by the scale while the pixels per unit grow by the same factor, so the
        // cut sprite stays the same world size as ours. A 16x16 rect at (32, 0) with 24 pixels per
        // unit becomes 32x32 at (64, 0) with 48 pixels per unit.
        cut = Sprite.Create(body.Sheet, new Rect(r.x * scale, r.y * scale, r.width * scale, r.height * scale),
                            new Vector2(ours.pivot.x / r.width, ours.pivot.y / r.height),
                            ours.pixelsPerUnit * scale);
        cut.name                           = $"{body.Id} {ours.name}";
        return body.Cut[ours]              = cut;
    }

    /// <summary>Our body's sheet, fetched once from the player prefab's head.</summary>
    private static Texture2D OurSheet()
    {
        // A failed lookup is not kept, so the next call tries again.
        if (_ours != null) return _ours;
        var man = PrefabTable.Get("body/Player");
        var head = man != null ? BodyKit.Find(man.transform, "Head") : null;
        var sprite = head != null && head.TryGetComponent(out DirectionFlipper flipper) ? flipper.down : null;
        return _ours = sprite != null ? sprite.texture : null;
    }

    /// <summary>The middle colour, by brightness, of the sheet's opaque pixels that are not too
    /// dark, or grey where there are none.</summary>
    private static Color32 Middle(Texture2D sheet)
    {
        var pixels = sheet.GetPixels32();
        var strokes = new List<Color32>();
        foreach (var p in pixels)
            if (p.a > 200 && p.r + p.g + p.b > 90) strokes.Add(p);
        if (strokes.Count == 0) return new Color32(128, 128, 128, 255);
        strokes.Sort((a, b) => (a.r + a.g + a.b).CompareTo(b.r + b.g + b.b));
        // This is the median by r+g+b; with an even count it takes the upper of the two middle
        // pixels. For sums 100, 200, 300, 400 it picks 300.
        return strokes[strokes.Count / 2];
    }
}
