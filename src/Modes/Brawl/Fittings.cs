/*
 * Turns a brawl weapon's chosen fittings into stat changes and a repainted sprite, reading one
 * option id per slot in the order head, langets, haft, tassel. ModsOf folds the ids into a Mods
 * set, multiplying the scaling stats and adding hand guard and pierce. Put applies that set once
 * to each matching ProceduralWeapon under a body, tracked in Fitted. Paint finds the wooden haft
 * on the unpainted sprite with Find, swaps a vendor head onto it with PutHead, then draws haft,
 * langet and tassel pixels and builds a new sprite through MakeSprite. Painted sprites are cached
 * by source sprite and fitting ids, with Origin leading each back to its source so repainting
 * starts from the unpainted art; ResetStatics empties these caches.
 */
using System.Collections.Generic;
using UnityEngine;
using Core;
using Modding;
using Saving;
using Player;

namespace Modes.Brawl
{
    public static class Fittings
    {
        // The bonus stats a fitting set gives. Each fitting states its own; a weapon carrying several combines them.
        public struct Mods
        {
            /// <summary>
            /// Windup, Stamina, Poise and Damage act as multipliers, and HandGuard and Pierce as
            /// amounts added, which is why None sets the first four to 1 and leaves the last two at
            /// 0.
            /// </summary>
            public float Windup, Stamina, Poise, Damage, HandGuard, Pierce;
            /// <summary>
            /// A fresh value on each access, so a caller can change its copy freely.
            /// </summary>
            public static Mods None => new() { Windup = 1f, Stamina = 1f, Poise = 1f, Damage = 1f };
        }

        /// <summary>
        /// Matches the number of rows in Choices and names in SlotNames; a fit array is read by the
        /// same index: 0 head, 1 langets, 2 haft, 3 tassel.
        /// </summary>
        public const int SlotCount = 4;

        /// <summary>
        /// Each row's first entry is the slot's default, returned by Own; the head row holds only
        /// that default, and ChoicesOf appends the weapon's own heads to it.
        /// </summary>
        static readonly string[][] Choices = new[]
        {
            new[] { "HeadOwn" },
            new[] { "LangetsNone", "LangetsShort", "LangetsLong" },// hand guards, ascending size
            new[] { "HaftPlain", "HaftWrapped", "HaftShod", "HaftPainted" },
            new[] { "TasselNone", "TasselRed", "TasselBlack" },
        };

        public static readonly string[] SlotNames = { "Head", "Langets", "Haft", "Tassel" };

        // Card wording for the options, by id.
        static readonly Dictionary<string, string> Called = new()
        {
            ["HeadOwn"] = "Its own",
            ["LangetsNone"] = "None",
            ["LangetsShort"] = "Short",
            ["LangetsLong"] = "Long",
            ["HaftPlain"] = "Plain",
            ["HaftWrapped"] = "Leather wrap",
            ["HaftShod"] = "Iron-shod",
            ["HaftPainted"] = "Painted",
            ["TasselNone"] = "None",
            ["TasselRed"] = "Red",
            ["TasselBlack"] = "Black",
        };

        // Levels for the earned fittings. Anything unlisted that is not a head needs level 1.
        static readonly Dictionary<string, int> Levels = new()
        {
            ["LangetsShort"] = 3,
            ["LangetsLong"] = 14,
            ["HaftWrapped"] = 2,
            ["HaftShod"] = 8,
            ["HaftPainted"] = 20,
            ["TasselRed"] = 6,
            ["TasselBlack"] = 16,
        };

        // Which weapons are hafted, and so take every fitting.
        static readonly HashSet<string> Hafted = new()
        {
            "Spear", "Noblespear", "BoarSpear", "Halberd", "Bill", "Billhook", "Glaive", "Bardiche",
            "Poleaxe", "Noblepoleaxe", "Polehammer", "Quarterstaff", "Pitchfork", "Scythe", "Hoe",
            "Shovel", "Pickaxe", "Longaxe",
        };

        // The one-piece weapons whose head can be swapped; they take the head slot alone.
        static readonly HashSet<string> HeadOnly = new()
        {
            "Handaxe", "Hatchet", "BeardedAxe", "Mace", "Noblemace", "Morningstar", "Warhammer", "WarPick",
        };

        // A head the vendors sell as a fitting, with its art and its stat changes.
        sealed class Head
        {
            public string Id, Name, Art;    // Art: Arena/Heads/<this>
            /// <summary>
            /// Gates the head as the Levels table gates the other fittings; Level returns it.
            /// </summary>
            public int Level;
            // Multipliers on the blank's stats; Pierce is added.
            public float Damage = 1f, Poise = 1f, Windup = 1f, Pierce;
            public float Centre = 9.5f;     // the head art's centre column
        }

        /// <summary>
        /// Searched linearly by HeadById, which returns the first entry whose Id matches.
        /// </summary>
        static readonly Head[] Heads = new[]
        {
            new Head { Id = "HeadHalberdBohemian", Name = "Bohemian halberd", Art = "HalberdBohemian", Level = 8, Damage = 1.04f, Pierce = -0.02f },
            new Head { Id = "HeadHalberdSwiss", Name = "Swiss halberd", Art = "HalberdSwiss", Level = 18, Damage = 1.05f, Pierce = 0.02f, Windup = 1.02f },
            new Head { Id = "HeadSpearSudlice", Name = "Sudlice", Art = "SpearSudlice", Level = 6, Damage = 1.04f, Pierce = -0.03f },
            new Head { Id = "HeadSpearEared", Name = "Eared sudlice", Art = "SpearEared", Level = 14, Poise = 1.07f, Damage = 0.98f },
            new Head { Id = "HeadSpearMaster", Name = "Master's spear", Art = "SpearMaster", Level = 48, Damage = 1.04f, Pierce = 0.04f },
            new Head { Id = "HeadBillRoncone", Name = "Roncone", Art = "BillRoncone", Level = 12, Poise = 1.05f, Pierce = 0.03f },
            new Head { Id = "HeadBillCrescent", Name = "Crescent bill", Art = "BillCrescent", Level = 20, Poise = 1.06f, Damage = 1.02f },
            new Head { Id = "HeadBillMaster", Name = "Master's bill", Art = "BillMaster", Level = 52, Poise = 1.05f, Damage = 1.03f, Pierce = 0.04f },
            new Head { Id = "HeadBillhookLong", Name = "Long hook", Art = "BillhookLong", Level = 3, Poise = 1.04f },
            new Head { Id = "HeadBillhookNotched", Name = "Spurred hook", Art = "BillhookNotched", Level = 7, Damage = 1.03f, Pierce = 0.02f },
            new Head { Id = "HeadHalberdMaster", Name = "Master's halberd", Art = "HalberdMaster", Level = 55, Damage = 1.05f, Poise = 1.03f, Pierce = 0.03f },
            new Head { Id = "HeadGlaiveFluked", Name = "Fluked glaive", Art = "GlaiveFluked", Level = 10, Poise = 1.04f, Damage = 1.02f },
            new Head { Id = "HeadGlaiveBurgundian", Name = "Burgundian glaive", Art = "GlaiveBurgundian", Level = 22, Damage = 1.04f, Poise = 1.03f, Pierce = 0.02f },
            new Head { Id = "HeadGlaiveMaster", Name = "Master's glaive", Art = "GlaiveMaster", Level = 50, Damage = 1.05f, Pierce = 0.03f },
            new Head { Id = "HeadBardicheMaster", Name = "Master's bardiche", Art = "BardicheMaster", Level = 50, Damage = 1.05f, Pierce = 0.02f },
            new Head { Id = "HeadPoleaxeCrescent", Name = "Crescent poleaxe", Art = "PoleaxeCrescent", Level = 16, Damage = 1.05f, Windup = 1.02f },
            new Head { Id = "HeadPoleaxeMaster", Name = "Master's poleaxe", Art = "PoleaxeMaster", Level = 60, Damage = 1.04f, Poise = 1.04f, Pierce = 0.04f },
            new Head { Id = "HeadPolehammerPronged", Name = "Pronged polehammer", Art = "PolehammerPronged", Level = 20, Poise = 1.08f, Pierce = 0.05f, Damage = 0.96f },
            new Head { Id = "HeadPolehammerBeaked", Name = "Beaked polehammer", Art = "PolehammerBeaked", Level = 26, Pierce = 0.08f, Damage = 0.97f },
            new Head { Id = "HeadPolehammerMaster", Name = "Master's polehammer", Art = "PolehammerMaster", Level = 58, Poise = 1.10f, Pierce = 0.06f, Damage = 0.97f },
            new Head { Id = "HeadHandaxeBroad", Name = "Broad hand axe", Art = "HandaxeBroad", Level = 5, Damage = 1.03f, Windup = 1.02f, Centre = 3.5f },
            new Head { Id = "HeadHandaxeHammer", Name = "Hammer-poll axe", Art = "HandaxeHammer", Level = 12, Poise = 1.06f, Windup = 1.03f, Centre = 7.5f },
            new Head { Id = "HeadHandaxeMaster", Name = "Master's hand axe", Art = "HandaxeMaster", Level = 45, Damage = 1.05f, Poise = 1.03f, Windup = 1.02f, Centre = 3.5f },
            new Head { Id = "HeadBeardedAxeLong", Name = "Long-bearded axe", Art = "BeardedAxeLong", Level = 8, Damage = 1.03f, Windup = 1.02f, Centre = 3.5f },
            new Head { Id = "HeadBeardedAxeSpiked", Name = "Spiked bearded axe", Art = "BeardedAxeSpiked", Level = 18, Pierce = 0.04f, Windup = 1.03f, Centre = 7.5f },
            new Head { Id = "HeadBeardedAxeMaster", Name = "Master's bearded axe", Art = "BeardedAxeMaster", Level = 50, Damage = 1.05f, Poise = 1.04f, Windup = 1.03f, Centre = 3.5f },
            new Head { Id = "HeadLongaxeBroad", Name = "Broad axe", Art = "LongaxeBroad", Level = 10, Damage = 1.04f, Windup = 1.03f, Centre = 4.5f },
            new Head { Id = "HeadLongaxeMaster", Name = "Master's long axe", Art = "LongaxeMaster", Level = 52, Damage = 1.05f, Poise = 1.04f, Windup = 1.03f, Centre = 4.5f },
            new Head { Id = "HeadMaceFlanged", Name = "Flanged mace", Art = "MaceFlanged", Level = 6, Poise = 1.04f, Pierce = 0.02f, Centre = 5.5f },
            new Head { Id = "HeadMacePernach", Name = "Pernach", Art = "MacePernach", Level = 16, Poise = 1.06f, Damage = 1.02f, Windup = 1.02f, Centre = 5.5f },
            new Head { Id = "HeadMaceMaster", Name = "Master's mace", Art = "MaceMaster", Level = 50, Poise = 1.08f, Damage = 1.03f, Windup = 1.02f, Centre = 5.5f },
            new Head { Id = "HeadMorningstarLong", Name = "Long-spiked morningstar", Art = "MorningstarLong", Level = 8, Pierce = 0.04f, Damage = 1.02f, Centre = 7.5f },
            new Head { Id = "HeadMorningstarCrowned", Name = "Crowned morningstar", Art = "MorningstarCrowned", Level = 20, Damage = 1.03f, Poise = 1.04f, Windup = 1.03f, Centre = 7.5f },
            new Head { Id = "HeadMorningstarMaster", Name = "Master's morningstar", Art = "MorningstarMaster", Level = 50, Damage = 1.04f, Poise = 1.05f, Pierce = 0.03f, Windup = 1.03f, Centre = 7.5f },
            new Head { Id = "HeadWarhammerCrowned", Name = "Crowned hammer", Art = "WarhammerCrowned", Level = 10, Poise = 1.04f, Pierce = 0.02f, Centre = 8.5f },
            new Head { Id = "HeadWarhammerBeaked", Name = "Falcon's beak", Art = "WarhammerBeaked", Level = 20, Pierce = 0.06f, Damage = 0.98f, Windup = 1.02f, Centre = 10.5f },
            new Head { Id = "HeadWarhammerMaster", Name = "Master's hammer", Art = "WarhammerMaster", Level = 50, Poise = 1.06f, Pierce = 0.05f, Windup = 1.02f, Centre = 8.5f },
            new Head { Id = "HeadWarPickCrow", Name = "Crow's beak", Art = "WarPickCrow", Level = 12, Pierce = 0.05f, Damage = 0.98f, Centre = 14.5f },
            new Head { Id = "HeadWarPickHorseman", Name = "Horseman's pick", Art = "WarPickHorseman", Level = 22, Poise = 1.05f, Pierce = 0.03f, Windup = 1.02f, Centre = 11.5f },
            new Head { Id = "HeadWarPickMaster", Name = "Master's pick", Art = "WarPickMaster", Level = 50, Pierce = 0.06f, Poise = 1.03f, Windup = 1.02f, Centre = 11.5f },
        };

        /// <summary>
        /// Maps a weapon name to the head ids its head slot offers; several weapons share one list,
        /// and hafted weapons with no entry, such as the Quarterstaff, offer only the default head.
        /// </summary>
        static readonly Dictionary<string, string[]> HeadsOf = new()
        {
            ["Halberd"] = new[] { "HeadHalberdBohemian", "HeadHalberdSwiss", "HeadHalberdMaster" },
            ["Spear"] = new[] { "HeadSpearSudlice", "HeadSpearEared", "HeadSpearMaster" },
            ["Noblespear"] = new[] { "HeadSpearSudlice", "HeadSpearEared", "HeadSpearMaster" },
            ["BoarSpear"] = new[] { "HeadSpearSudlice", "HeadSpearEared", "HeadSpearMaster" },
            ["Bill"] = new[] { "HeadBillRoncone", "HeadBillCrescent", "HeadBillMaster" },
            ["Billhook"] = new[] { "HeadBillhookLong", "HeadBillhookNotched" },
            ["Glaive"] = new[] { "HeadGlaiveFluked", "HeadGlaiveBurgundian", "HeadGlaiveMaster" },
            ["Bardiche"] = new[] { "HeadBardicheMaster" },
            ["Poleaxe"] = new[] { "HeadPoleaxeCrescent", "HeadPoleaxeMaster" },
            ["Noblepoleaxe"] = new[] { "HeadPoleaxeCrescent", "HeadPoleaxeMaster" },
            ["Polehammer"] = new[] { "HeadPolehammerPronged", "HeadPolehammerBeaked", "HeadPolehammerMaster" },
            ["Handaxe"] = new[] { "HeadHandaxeBroad", "HeadHandaxeHammer", "HeadHandaxeMaster" },
            ["Hatchet"] = new[] { "HeadHandaxeBroad", "HeadHandaxeHammer", "HeadHandaxeMaster" },
            ["BeardedAxe"] = new[] { "HeadBeardedAxeLong", "HeadBeardedAxeSpiked", "HeadBeardedAxeMaster" },
            ["Longaxe"] = new[] { "HeadLongaxeBroad", "HeadLongaxeMaster" },
            ["Mace"] = new[] { "HeadMaceFlanged", "HeadMacePernach", "HeadMaceMaster" },
            ["Noblemace"] = new[] { "HeadMaceFlanged", "HeadMacePernach", "HeadMaceMaster" },
            ["Morningstar"] = new[] { "HeadMorningstarLong", "HeadMorningstarCrowned", "HeadMorningstarMaster" },
            ["Warhammer"] = new[] { "HeadWarhammerCrowned", "HeadWarhammerBeaked", "HeadWarhammerMaster" },
            ["WarPick"] = new[] { "HeadWarPickCrow", "HeadWarPickHorseman", "HeadWarPickMaster" },
        };

        /// <summary>
        /// Starts from Mods.None and folds in each id, and the result does not depend on order.
        /// Example: Master's bill, long langets and an iron-shod haft give Damage 1.03, Poise 1.05
        /// × 1.05 = 1.1025, Windup 1.04 × 1.02 = 1.0608, Pierce 0.04 and HandGuard 0.10, with
        /// Stamina left at 1.
        /// </summary>
        public static Mods ModsOf(string[] fit)
        {
            var mods = Mods.None;
            // A null set yields the neutral mods.
            if (fit == null) return mods;
            foreach (var id in fit)
            {
                // A head carries its own stats.
                if (HeadById(id) is { } head)
                {
                    mods.Damage *= head.Damage;
                    mods.Poise *= head.Poise;
                    mods.Windup *= head.Windup;
                    mods.Pierce += head.Pierce;
                    continue;
                }
                // Null ids and ids without stats, such as the plain or painted haft or any tassel,
                // match neither the head lookup nor a case and leave the mods unchanged.
                switch (id)
                {
                    case "LangetsShort": mods.HandGuard += 0.05f; mods.Windup *= 1.02f; break;
                    case "LangetsLong": mods.HandGuard += 0.10f; mods.Windup *= 1.04f; break;
                    case "HaftWrapped": mods.Stamina *= 0.92f; break;
                    case "HaftShod": mods.Poise *= 1.05f; mods.Windup *= 1.02f; break;
                }
            }
            return mods;
        }

        /// <summary>
        /// True only for an index inside BrawlKit.Weapons whose name is hafted or head-only, and
        /// only while Hilts.Off is false.
        /// </summary>
        public static bool Has(int weapon) => !Hilts.Off &&
            weapon >= 0 && weapon < BrawlKit.Weapons.Length &&
            (Hafted.Contains(BrawlKit.Weapons[weapon]) || HeadOnly.Contains(BrawlKit.Weapons[weapon]));

        // How many fittings the weapon carries: every fitting of a hafted weapon, the head alone of
        // a one-piece weapon.
        public static int SlotsOf(int weapon) =>
            weapon >= 0 && weapon < BrawlKit.Weapons.Length && HeadOnly.Contains(BrawlKit.Weapons[weapon])
                ? 1 : SlotCount;

        // The slot's options, plus the weapon's own heads for the head slot.
        public static List<string> ChoicesOf(int weapon, int slot)
        {
            // An out-of-range slot gives an empty list rather than throwing.
            if (slot < 0 || slot >= Choices.Length) return new List<string>();
            var list = new List<string>(Choices[slot]);
            // Example: for a Bill the head slot lists HeadOwn, then Roncone, Crescent bill and
            // Master's bill; other slots add nothing. A new list is built on each call, so callers
            // may change it.
            if (slot == 0 && weapon >= 0 && weapon < BrawlKit.Weapons.Length &&
                HeadsOf.TryGetValue(BrawlKit.Weapons[weapon], out var own)) list.AddRange(own);
            return list;
        }

        /// <summary>
        /// The slot's default option, the first entry of its row; for example, Own(1) is
        /// LangetsNone.
        /// </summary>
        public static string Own(int slot) => Choices[slot][0];

        /// <summary>
        /// Tests membership in the same list ChoicesOf builds; a null part is never taken.
        /// </summary>
        public static bool Takes(int weapon, int slot, string part) =>
            part != null && ChoicesOf(weapon, slot).Contains(part);

        /// <summary>
        /// Checks the Levels table, then the heads, then falls back to 1. Example: HaftShod gives 8
        /// and HeadSpearMaster gives 48, while HaftPlain, HeadOwn or null give 1.
        /// </summary>
        public static int Level(string part) =>
            part != null && Levels.TryGetValue(part, out var L)
                ? L : (HeadById(part)?.Level ?? 1);

        /// <summary>
        /// Card wording first, then a head's Name; an id found in neither, or null, gives an empty
        /// string.
        /// </summary>
        public static string Name(string part) =>
            part != null && Called.TryGetValue(part, out var n)
                ? n : (HeadById(part)?.Name ?? "");

        static Head HeadById(string id)
        {
            // Compares by string equality, so a null id matches no head and returns null.
            foreach (var h in Heads) if (h.Id == id) return h;
            return null;
        }

        // The head's art pixels and its centre column; null when the art is not there.
        static UnityEngine.Color32[] HeadArt(Head head, out int w, out int h, out float centre)
        {
            // The sizes are zeroed and the centre set before loading, so the out values are
            // defined even when the art is missing.
            w = h = 0;
            centre = head.Centre;
            var tex = head.Art != null ? ModResources.Load<Sprite>("Arena/Heads/" + head.Art) : null;
            if (tex == null) return null;
            // Heraldry.SpritePixels supplies the pixels together with the art's width and height.
            return Heraldry.SpritePixels(tex, out w, out h);
        }

        // The haft found on each plain sprite.
        static readonly Dictionary<Sprite, Shape> Shapes = new();

        // Painted sprites by the plain sprite's id and the fitting ids.
        static readonly Dictionary<string, Sprite> Painted = new();
        // Each painted sprite's untouched original, so a sprite already run
        // through paint can be run through again.
        static readonly Dictionary<Sprite, Sprite> Origin = new();

        /// <summary>
        /// Palette for the haft, langet and tassel drawing in Paint.
        /// </summary>
        static readonly Color32 IronDark = new(0x4C, 0x50, 0x5A, 0xFF);
        static readonly Color32 Iron = new(0x9A, 0xA0, 0xAA, 0xFF);
        static readonly Color32 IronLight = new(0xD2, 0xD6, 0xDC, 0xFF);
        static readonly Color32 LeatherDark = new(0x3A, 0x24, 0x18, 0xFF);
        static readonly Color32 Leather = new(0x5C, 0x3A, 0x26, 0xFF);
        static readonly Color32 Red = new(0x9C, 0x2A, 0x2A, 0xFF);
        static readonly Color32 RedDark = new(0x62, 0x18, 0x1A, 0xFF);
        static readonly Color32 Cream = new(0xE6, 0xD6, 0xAE, 0xFF);
        static readonly Color32 Black = new(0x2A, 0x26, 0x28, 0xFF);
        static readonly Color32 BlackLight = new(0x4A, 0x44, 0x46, 0xFF);

        // Weapons whose stats the fittings have already changed.
        static readonly HashSet<ProceduralWeapon> Fitted = new();

        // The unpainted art: the original a fitted sprite was painted from, or the sprite itself.
        public static Sprite PlainOf(Sprite s) => s != null && Origin.TryGetValue(s, out var o) ? o : s;

        // The original art with a fitting set painted onto it, the result cached by
        // the original and the fitting ids. When every fitting is blank, or no haft
        // is found on the art, the original comes back untouched.
        public static Sprite Paint(Sprite plain, string[] fit)
        {
            // While Headless.Active, nothing is painted and the sprite comes back as given.
            if (plain == null || fit == null || Headless.Active) return plain;
            // Painting always starts from the unpainted original, so a painted sprite passed in is
            // not painted over a second time.
            plain = PlainOf(plain);
            var any = false;
            // Only null counts as blank here: option ids such as LangetsNone or HaftPlain still go
            // on to a new cached copy, even though they draw nothing.
            foreach (var f in fit) any |= f != null;
            if (!any) return plain;

            // Null ids join as empty text, so the key keeps each slot's position: HeadOwn,
            // LangetsShort, null, TasselRed gives id|HeadOwn.LangetsShort..TasselRed.
            var key = plain.GetEntityId() + "|" + string.Join(".", fit);
            // The null check is Unity's, so a destroyed cached sprite is rebuilt instead of
            // returned.
            if (Painted.TryGetValue(key, out var cached) && cached != null) return cached;

            var src = Heraldry.SpritePixels(plain, out int w, out int h);
            // The haft is found once per plain sprite; Shape is a struct, so PutHead's changes
            // below touch only this local copy, not the cached one.
            if (!Shapes.TryGetValue(plain, out var shape)) Shapes[plain] = shape = Find(src, w, h);
            if (!shape.Found) return plain;
            // Drawing goes into a copy, leaving src with the bare pixels.
            var px = (Color32[])src.Clone();

            // The head goes on first, and the other fittings on top of it.
            var padLeft = 0;
            // Only the first id is tried as a head, and HeadOwn is no head, so the art keeps its
            // own. PutHead may widen or heighten the image and shift the haft, updating w, h and
            // shape.
            if (fit.Length > 0 && HeadById(fit[0]) is { } head)
                px = PutHead(src, ref w, ref h, ref shape, head, out padLeft);

            // Writes outside the image are dropped, so the tassel columns beside the haft cannot
            // spill past the edge.
            void Set(int x, int y, Color32 c) { if (x >= 0 && y >= 0 && x < w && y < h) px[y * w + x] = c; }

            // Wood as it stands once the head is on.
            bool IsWood(int x, int y) => x >= 0 && y >= 0 && x < w && y < h && Wood(src[y * w + x]);
            // From here the wood test reads the image as it stands once the head is on, while Set
            // keeps writing px, so earlier paint never changes what counts as wood.
            src = (Color32[])px.Clone();
            // Haft fitting: paints the wood below the head.
            var headRows = shape.HeadBottom - shape.Bottom;
            // A short fit array leaves the later slots empty.
            var slot = fit.Length > 2 ? fit[2] : null;
            switch (slot)
            {
                case "HaftWrapped":
                    // Example: a haft from row 2 to a head at row 50 gives headRows 48, so the
                    // wrap starts at row 8 and ends below min(46, 8 + 12) = 20, covering rows 8 to
                    // 19. The minimum of 10 rows serves short hafts, and the wrap stops at least 4
                    // rows under the head.
                    for (var y = shape.Bottom + headRows / 8; y < Mathf.Min(shape.HeadBottom - 4, shape.Bottom + headRows / 8 + Mathf.Max(10, headRows / 4)); y++)
                        for (var x = shape.Left; x <= shape.Right; x++) if (IsWood(x, y)) Set(x, y, (y + x) % 3 == 0 ? LeatherDark : Leather);
                    break;
                case "HaftPainted":
                    // Diagonal bands, three steps of x + y wide, alternate red and cream along the
                    // whole haft.
                    for (var y = shape.Bottom; y < shape.HeadBottom; y++)
                        for (var x = shape.Left; x <= shape.Right; x++) if (IsWood(x, y)) Set(x, y, (y + x) / 3 % 2 == 0 ? Red : Cream);
                    break;
                case "HaftShod":
                    // Only the first five rows get the iron shoe: light on the left edge, dark on
                    // row Bottom + 4, plain iron between.
                    for (var y = shape.Bottom; y < shape.Bottom + 5; y++)
                        for (var x = shape.Left; x <= shape.Right; x++) if (IsWood(x, y)) Set(x, y, x == shape.Left ? IronLight : y == shape.Bottom + 4 ? IronDark : Iron);
                    break;
            }
            // Langets: iron strips down both edges of the haft just under the head.
            var jut = fit.Length > 1 ? fit[1] switch
            {
                "LangetsShort" => Mathf.Min(8, headRows / 3),
                "LangetsLong" => Mathf.Min(18, headRows / 2),
                _ => 0,
            } : 0;
            // Example with headRows 48: short langets run min(8, 16) = 8 rows and long ones
            // min(18, 24) = 18. k counts rows down from the head, and rows 3, 9 and 15 get a light
            // stud on the haft's middle column.
            for (var k = 1; k <= jut; k++)
            {
                var by = shape.HeadBottom - k;
                Set(shape.Left, by, Iron);
                Set(shape.Right, by, IronDark);
                if (k % 6 == 3) Set((shape.Left + shape.Right) / 2, by, IronLight);
            }
            // Tassel: a two-colour cord either side of the haft under the head.
            var thong = fit.Length > 3 ? fit[3] switch { "TasselRed" => Red, "TasselBlack" => Black, _ => (Color32?)null } : null;
            if (thong is { } cord)
            {
                // The second colour is paired with the cord: dark red for red, light black for
                // black.
                var twin = cord.Equals(Red) ? RedDark : BlackLight;
                // Seven rows under the head alternate the two colours one pixel outside each edge;
                // from the fourth row down, a second, outer column in the paired colour widens the
                // tassel.
                for (var k = 1; k <= 7; k++)
                {
                    var y = shape.HeadBottom - k;
                    var c = k % 2 == 0 ? twin : cord;
                    Set(shape.Left - 1, y, c);
                    Set(shape.Right + 1, y, c);
                    if (k >= 4) { Set(shape.Left - 2, y, twin); Set(shape.Right + 2, y, twin); }
                }
            }

            // padLeft moves the pivot, so the haft stays in place despite pixels added on the
            // left.
            var sprite = MakeSprite(plain, px, w, h, padLeft);
            // Stored even when the fit held only defaults, so the same key returns this sprite
            // next time.
            Painted[key] = sprite;
            Origin[sprite] = plain; // painting from a painted item starts from the original
            return sprite;
        }

        // Replaces everything above the haft with the head's art, centred on the haft and
        // standing on it, stretching the haft up to the head where needed. The art grows
        // wider or taller when the head does not fit.
        static Color32[] PutHead(Color32[] src, ref int w, ref int h, ref Shape shape, Head head, out int padLeft)
        {
            padLeft = 0;
            // With no art for the head, the image comes back untouched and w, h and shape stay as
            // they were.
            var art = HeadArt(head, out var artW, out var artH, out var centre);
            if (art == null) return src;

            var top = shape.HeadBottom;
            // Finds the highest row at or above the haft's top with any visible pixel, which is
            // the top of the weapon's own head; with none, top stays at HeadBottom.
            for (var y = h - 1; y >= shape.HeadBottom; y--)
            {
                var drawn = false;
                for (var x = 0; x < w && !drawn; x++) drawn = src[y * w + x].a >= 8;
                if (drawn) { top = y; break; }
            }

            // The new head's top lines up with that old top, but its foot never sinks below the
            // haft's top; a head taller than the old one raises the image height instead.
            var headY = Mathf.Max(shape.HeadBottom, top - artH + 1);
            var newH = Mathf.Max(h, headY + artH);
            // Aligns the art's centre column with the haft's centre, rounded to the nearest pixel.
            // Example: haft columns 8 to 11 give 9.5, so a head Centre of 9.5 gives headX 0, while
            // one of 14.5 gives floor(-4.5) = -5 and so padLeft 5.
            var headX = Mathf.FloorToInt((shape.Left + shape.Right) / 2f - centre + 0.5f);
            padLeft = Mathf.Max(0, -headX);
            // Columns needed on the right when the art overruns the old width.
            var padRight = Mathf.Max(0, headX + artW - w);
            var newW = w + padLeft + padRight;
            var px = new Color32[newW * newH];

            // Everything below the head is copied unchanged, shifted right by padLeft; the old
            // head above it is dropped.
            for (var y = 0; y < shape.HeadBottom; y++)
                for (var x = 0; x < w; x++)
                    px[y * newW + x + padLeft] = src[y * w + x];

            // When the head sits above the old top, the gap is filled by repeating the haft's
            // topmost row, one column wider on each side, so the haft reaches the head.
            var stock = shape.HeadBottom - 1;
            for (var y = shape.HeadBottom; y < headY; y++)
                for (var x = Mathf.Max(0, shape.Left - 1); x <= Mathf.Min(w - 1, shape.Right + 1); x++)
                    px[y * newW + x + padLeft] = src[stock * w + x];

            for (var y = 0; y < artH; y++)
                for (var x = 0; x < artW; x++)
                {
                    var c = art[y * artW + x];
                    // Near-transparent art pixels are skipped, so the stretched haft shows through
                    // them.
                    if (c.a < 8) continue;
                    var tx = headX + x + padLeft;
                    var ty = headY + y;
                    if (tx >= 0 && tx < newW && ty >= 0 && ty < newH) px[ty * newW + tx] = c;
                }

            // The caller's size and haft are moved to match the new image, and HeadBottom becomes
            // the head's foot, so langets and tassel hang just under the new head.
            w = newW;
            h = newH;
            shape.Left += padLeft;
            shape.Right += padLeft;
            shape.HeadBottom = headY;
            return px;
        }

        // The haft found on the bare art: its first row, the row above its last,
        // and the median edges of its wood.
        struct Shape
        {
            /// <summary>
            /// When false, every other field stays zero; Paint and Measure check it before use.
            /// </summary>
            public bool Found;
            public int Bottom, HeadBottom, Left, Right;
        }

        // What wood can look like: opaque, a warm hue, and enough saturation and brightness.
        static bool Wood(Color32 c)
        {
            // Near-transparent pixels are never wood.
            if (c.a < 8) return false;
            Color.RGBToHSV(c, out var hue, out var sat, out var val);
            // The hue bounds are fractions of the full colour wheel, as Color.RGBToHSV returns
            // them.
            return val >= 0.2f && sat > 0.25f && hue > 0.02f && hue < 0.14f;
        }

        /// <summary>
        /// Scans rows from index 0 upward for a narrow stretch of rows holding wood, allowing up to
        /// two stray rows inside it, and reports nothing when the stretch is short or starts too
        /// high.
        /// </summary>
        static Shape Find(Color32[] px, int w, int h)
        {
            var sh = default(Shape);
            int bottom = -1, end = -1, gap = 0;
            var los = new List<int>();
            var his = new List<int>();
            for (int y = 0; y < h; y++)
            {
                // ashy counts wood pixels in the row, and ashFirst and ashLast bound them, while
                // first and last bound every visible pixel.
                int first = w, last = -1, ashy = 0;
                int ashFirst = w, ashLast = -1;
                for (int x = 0; x < w; x++)
                {
                    var c = px[y * w + x];
                    if (c.a < 8) continue;
                    first = Mathf.Min(first, x);
                    last = Mathf.Max(last, x);
                    if (Wood(c)) { ashy++; ashFirst = Mathf.Min(ashFirst, x); ashLast = Mathf.Max(ashLast, x); }
                }
                // A haft row spans at most six pixels from its first to its last visible pixel and
                // holds some wood; a wide guard or head row fails this.
                var run = last >= 0 && last - first <= 5 && ashy > 0;
                if (bottom < 0)
                {
                    // The first haft row fixes the bottom but is not added to the edge lists.
                    if (run) bottom = y;
                    else if (y > h / 4) return sh; // too deep and still no wood: not a hafted weapon
                }
                else if (run)
                {
                    // Each later haft row extends the stretch and adds its wood edges, and the gap
                    // count resets.
                    end = y; gap = 0; los.Add(ashFirst); his.Add(ashLast);
                }
                else if (++gap > 2) break;
            }
            // A third non-haft row in a row ends the scan. The stretch must then reach at least 12
            // rows past the bottom; fewer, including a bottom with no later rows, gives no haft.
            if (bottom < 0 || end - bottom < 12) return sh;
            los.Sort(); his.Sort();
            sh.Found = true;
            sh.Bottom = bottom;
            sh.HeadBottom = end + 1;
            // Medians resist stray wood pixels: with left edges 7, 8, 8, 8, 9 the middle entry, 8,
            // is taken.
            sh.Left = los[los.Count / 2];
            sh.Right = his[his.Count / 2];
            return sh;
        }

        // The bare art's size and the haft found on it, as text.
        public static string Measure(Sprite s)
        {
            // Reads the unpainted art, so a painted sprite measures like its original: six
            // space-separated numbers, or the size followed by no haft.
            if (s == null) return "none";
            var px = Heraldry.SpritePixels(PlainOf(s), out int w, out int h);
            var sh = Find(px, w, h);
            return sh.Found ? $"{w} {h} {sh.Bottom} {sh.HeadBottom} {sh.Left} {sh.Right}" : $"{w} {h} no haft";
        }

        static Sprite MakeSprite(Sprite plain, Color32[] px, int w, int h, int padLeft)
        {
            // Point filtering and clamping keep the pixel art sharp-edged, and no mipmaps are
            // made.
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp,
                name = plain.name + " fitted",
            };
            tex.SetPixels32(px);
            // The second argument false leaves the texture readable on the CPU side.
            tex.Apply(false, false);
            // The pivot is given as a fraction of the new size, and adding padLeft keeps it on the
            // same pixel of the original art; pixels per unit come from the original, so the scale
            // is kept.
            var s = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2((plain.pivot.x + padLeft) / w, plain.pivot.y / h), plain.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            // The sprite keeps the original's name, while its texture carries the fitted suffix.
            s.name = plain.name;
            return s;
        }

        // The weapon prefab's art with the fittings painted on it.
        public static Sprite Look(int weapon, string[] fit)
        {
            var prefab = Content.Prefab(BrawlKit.WeaponId(weapon));
            var arm = prefab ? prefab.GetComponentInChildren<ProceduralWeapon>(true) : null;
            // Gives null when the prefab, its weapon component or its sprite is missing; Unity's
            // boolean checks also count destroyed objects as missing.
            var plain = arm && arm.weaponSprite ? arm.weaponSprite.sprite : null;
            return plain != null ? Paint(plain, fit) : null;
        }

        // Fits the weapons of this id under the body: their stats change once per weapon,
        // and their look is painted with the fittings.
        public static void Put(GameObject body, int weapon, string[] fit)
        {
            // A null fit leaves the weapons as they are.
            if (body == null || fit == null) return;
            var id = BrawlKit.WeaponId(weapon);
            // Drops destroyed weapons, which Unity's null check reports as null, before new ones
            // are added.
            Fitted.RemoveWhere(f => f == null);
            foreach (var arm in body.GetComponentsInChildren<ProceduralWeapon>(true))
            {
                var pickup = arm.GetComponentInParent<WeaponPickup>(true);
                var thing = pickup is not null ? pickup.gameObject : arm.gameObject;
                // Only objects whose content id matches the weapon and that PaintedFor.Claim
                // accepts for this body are fitted; an unknown weapon id skips them all.
                if (id == null || Content.ThingId(thing) != id || !PaintedFor.Claim(thing, body)) continue;

                // Add is false for a weapon already fitted, so a second call never compounds the
                // stats; the look is still repainted with the fit given.
                if (Fitted.Add(arm))
                {
                    var mods = ModsOf(fit);
                    // Hand guard and pierce stay within 0 to 1: a hand guard of 0.95 plus long
                    // langets' 0.10 becomes 1, and a head's negative pierce cannot take armour
                    // pierce below 0.
                    arm.handGuard = Mathf.Clamp01(arm.handGuard + mods.HandGuard);
                    arm.armorPierce = Mathf.Clamp01(arm.armorPierce + mods.Pierce);
                    arm.staminaCost *= mods.Stamina;
                    // Only melee weapons have a windup; other kinds keep theirs.
                    if (arm is MeleeWeapon melee) melee.windupTime *= mods.Windup;
                    foreach (var hit in arm.GetComponentsInChildren<WeaponDamage>(true))
                    {
                        // Every damage component under the weapon is scaled, inactive ones
                        // included.
                        hit.poiseDamage = hit.poiseDamage * mods.Poise;
                        hit.damage = hit.damage * mods.Damage;
                    }
                }

                if (!Headless.Active && arm.Icon != null)
                {
                    // Starting from the unpainted icon means a new fit repaints rather than
                    // layering; an all-null fit gives back the plain icon, which then replaces a
                    // painted one.
                    var look = Paint(PlainOf(arm.Icon), fit);
                    // SetLook is called only when the sprite changes, and the other looks are
                    // passed back as they are.
                    if (arm.Icon != look) arm.SetLook(look, arm.sheathedSprite, arm.scabbardSprite, arm.Blade);
                }
            }
        }

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads, so no sprite, shape or
        /// fitted weapon from an earlier play session survives when statics are kept between
        /// sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Shapes.Clear();
            Painted.Clear();
            Origin.Clear();
            Fitted.Clear();
        }
    }
}
