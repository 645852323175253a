using System;
using System.Collections.Generic;
using Player;
using RP.Glue;
using RP.Weapons;
using UnityEngine;
using static Saving.Content;

namespace Modes.Brawl
{
    /// <summary>
    /// The hilt parts of a sword: which it may wear, their names and levels,
    /// and how a sword wearing them looks and is put on a body.
    /// </summary>
    public static class Hilts
    {
        static PartsBook Book
        {
            get
            {
                // A failure to load the parts is logged and read as no book, so callers see a
                // sword with no stock frame instead of an exception.
                try { return WeaponLooks.Book; }
                catch (Exception e)
                {
                    Debug.LogWarning("[Hilts] the weapon parts do not load: " + e.Message);
                    return null;
                }
            }
        }

        /// <summary>The frame a stock sword is built from, or null.</summary>
        public static BladeFrame FrameOf(int weapon)
        {
            // Off and the index are checked before Book, so while Off is set or the index is out
            // of range the parts are never loaded and no stock frame is found.
            PartsBook book = Off || weapon < 0 || weapon >= BrawlKit.Weapons.Length ? null : Book;
            if (book == null) return null;
            // The first frame whose prefab is this sword's wins.
            foreach (BladeFrame frame in book.Frames.Values)
                if (frame.Prefab == BrawlKit.Weapons[weapon]) return frame;
            return null;
        }

        public static bool Has(int weapon) { return FrameOf(weapon) != null || Fittings.Has(weapon); }

        /// <summary>True when a kit builds this sword, not a stock frame.</summary>
        static bool Fitted(int weapon) { return FrameOf(weapon) == null && Fittings.Has(weapon); }

        /// <summary>The three slots a stock sword's hilt has, in workshop order.</summary>
        public static readonly PartSlot[] Slots = { PartSlot.Guard, PartSlot.Grip, PartSlot.Pommel };
        /// <summary>
        /// Matches Slots by index.
        /// </summary>
        public static readonly string[] SlotNames = { "Guard", "Grip", "Pommel" };

        public static string SlotName(int weapon, int slot)
        {
            // The slot is not range-checked here, so it must be below the sword's slot count.
            return Fitted(weapon) ? Fittings.SlotNames[slot] : SlotNames[slot];
        }

        /// <summary>How many slots a sword's hilt has.</summary>
        public static int SlotCount(int weapon)
        {
            // A kit sets its own slot count, which may differ from the three stock slots.
            if (Fitted(weapon)) return Fittings.SlotsOf(weapon);
            return FrameOf(weapon) == null ? 0 : Slots.Length;
        }

        /// <summary>
        /// Every part a sword's shop may carry, its own part first, then by level.
        /// Empty for a sword with no hilt.
        /// </summary>
        public static List<string> Choices(int weapon, int slot)
        {
            var list = new List<string>();
            if (Fitted(weapon)) return Fittings.ChoicesOf(weapon, slot);
            var frame = FrameOf(weapon);
            if (frame == null || slot < 0 || slot >= Slots.Length) return list;
            string own = frame.Default[slot];
            // A null default is left out, so the list may start with another part.
            if (own != null) list.Add(own);
            // The own part is skipped here so it is listed only once.
            foreach (string part in frame.Allowed(Slots[slot]).Keys) if (part != own) list.Add(part);
            // The own part always sorts first. The rest go by Level, e.g. levels 16, 6, 32 end up
            // as 6, 16, 32.
            list.Sort((a, b) => a == own ? -1 : b == own ? 1 : Level(a).CompareTo(Level(b)));
            return list;
        }

        /// <summary>What a sword wears for a slot — a part it has a hole for, else its own.</summary>
        public static string Part(int weapon, string[] hilt, int slot)
        {
            if (Fitted(weapon))
            {
                // A null hilt or one too short for the slot counts as no choice.
                string kitted = hilt != null && slot < hilt.Length ? hilt[slot] : null;
                return Fittings.Takes(weapon, slot, kitted) ? kitted : Fittings.Own(slot);
            }
            var frame = FrameOf(weapon);
            if (frame == null) return null;
            string chosen = hilt != null && slot < hilt.Length ? hilt[slot] : null;
            // A choice the frame has no hole for in this slot falls back to the frame's default,
            // which may be null.
            return chosen != null && frame.Allowed(Slots[slot]).ContainsKey(chosen) ? chosen : frame.Default[slot];
        }

        /// <summary>The rank a part is shopped at, 0 for the whole game off.</summary>
        public static int Level(string part)
        {
            // Off is readonly and true, so every part is level 0.
            if (Off) return 0;
            // Parts not in Levels, and null, take the kit's level.
            if (part == null || !Levels.TryGetValue(part, out int stocked)) return Fittings.Level(part);
            return stocked;
        }

        /// <summary>A part's name in the shop — this class's, else the kit's, else its id spaced out.</summary>
        public static string Name(string part)
        {
            // Null names as an empty string.
            if (part == null) return "";
            if (Called.TryGetValue(part, out string name)) return name;
            string kitted = Fittings.Name(part);
            return string.IsNullOrEmpty(kitted) ? BrawlKit.Spaced(part) : kitted;
        }

        /// <summary>True when every part given has a hole on this sword.</summary>
        public static bool Fits(int weapon, string[] hilt)
        {
            // While Off is set, any hilt fits.
            if (hilt == null || Off) return true;
            if (Fitted(weapon))
            {
                for (int i = 0; i < hilt.Length; i++)
                    if (hilt[i] != null && !Fittings.Takes(weapon, i, hilt[i])) return false;
                return true;
            }
            var frame = FrameOf(weapon);
            for (int i = 0; i < hilt.Length; i++)
            {
                if (hilt[i] == null) continue;
                // Empty entries always fit. A set entry fails on a sword with no frame or past the
                // three stock slots, e.g. a fourth entry in a Size-length hilt.
                if (frame == null || i >= Slots.Length || !frame.Allowed(Slots[i]).ContainsKey(hilt[i])) return false;
            }
            return true;
        }

        /// <summary>The part levels, off for the whole game.</summary>
        public static readonly bool Off = true;

        /// <summary>The level each part is shopped at.</summary>
        static readonly Dictionary<string, int> Levels = new Dictionary<string, int>
        {
            { "GuardCurved", 6 },
            { "GuardS", 16 },
            { "GuardRing", 32 },
            { "GripCord", 4 },
            { "GripWire", 22 },
            { "PommelPear", 8 },
            { "PommelScentStopper", 26 },
            { "PommelFishtail", 45 },
            { "MesserScalesHorn", 12 },
            { "MesserScalesBone", 24 },
        };

        /// <summary>The shop's names for the parts.</summary>
        static readonly Dictionary<string, string> Called = new Dictionary<string, string>
        {
            { "GuardStraight", "Straight cross" }, { "GuardCurved", "Curved cross" },
            { "GuardS", "S-shaped cross" }, { "GuardRing", "Cross with a ring" },
            { "GripLeather", "Leather" }, { "GripCord", "Cord" }, { "GripWire", "Wire" },
            { "PommelWheel", "Wheel" }, { "PommelScentStopper", "Scent stopper" },
            { "PommelPear", "Pear" }, { "PommelFishtail", "Fishtail" },
            { "MesserCross", "Cross" },
            { "MesserScalesWood", "Wood scales" }, { "MesserScalesHorn", "Horn scales" },
            { "MesserScalesBone", "Bone scales" }, { "MesserCap", "Cap" },
        };

        /// <summary>
        /// A sword's parts as build text, with what <see cref="Part"/> chose.
        /// Null for a sword with no stock frame.
        /// </summary>
        public static string BuildText(int weapon, string[] hilt)
        {
            var frame = FrameOf(weapon);
            // Only the first three slots go into the build, and the fourth reference is left
            // default.
            return frame == null ? null : WeaponBuild.Sword(frame.Id,
                Part(weapon, hilt, 0), Part(weapon, hilt, 1), Part(weapon, hilt, 2), default(PartRef)).ToText();
        }

        /// <summary>What the shop shows for a sword wearing them.</summary>
        public static Sprite Look(int weapon, string[] hilt)
        {
            if (Fitted(weapon)) return Fittings.Look(weapon, hilt);
            string text = BuildText(weapon, hilt);
            // A build that does not parse, or an icon that throws, shows nothing.
            if (text == null || !WeaponBuild.TryParse(text, out var looks, out string why)) return null;
            try { return WeaponLooks.Icon(looks); }
            catch (Exception) { return null; }
        }

        /// <summary>Puts a sword's hilt on what a body holds, leaving every other hand alone.</summary>
        public static void Put(GameObject body, int weapon, string[] hilt)
        {
            // Kit swords leave here before the null-body and text checks, which apply only to
            // stock swords.
            if (Fitted(weapon)) { Fittings.Put(body, weapon, hilt); return; }
            string text = BuildText(weapon, hilt);
            if (body == null || text == null) return;
            string id = BrawlKit.WeaponId(weapon);
            foreach (var pw in body.GetComponentsInChildren<ProceduralWeapon>(true))
            {
                var pickup = pw.GetComponentInParent<WeaponPickup>(true);
                // The cast to object gives a plain reference test, not Unity's overloaded null
                // check.
                var holder = (object)pickup != null ? pickup.gameObject : pw.gameObject;
                // Only holders of this sword's id that Claim accepts for this body are changed.
                if (ThingId(holder) != id || !PaintedFor.Claim(holder, body)) continue;
                var composed = ComposedWeapon.Ensure(holder);
                // A holder already carrying this text is left as it is, so repeat calls redo
                // nothing.
                if (composed.SavedText != text) composed.Apply(text);
            }
        }
        public static string Text(string[] hilt)
        {
            // Nulls become empty entries, e.g. {"GuardS", null, "PommelPear"} gives
            // "GuardS||PommelPear". A part containing '|' would not read back as one part.
            return hilt == null ? "" : string.Join("|", Array.ConvertAll(hilt, h => h ?? ""));
        }
        /// <summary>Reads a hilt back from its text, dropping empty and overlong parts.</summary>
        public static string[] Read(string text)
        {
            // Always Size entries long. Missing items stay null and extra items are dropped, e.g.
            // "a|b|c|d|e" loses "e".
            var parts = new string[Size];
            if (string.IsNullOrEmpty(text)) return parts;
            string[] items = text.Split('|');
            for (int i = 0; i < parts.Length && i < items.Length; i++)
                parts[i] = string.IsNullOrEmpty(items[i]) || items[i].Length > 40 ? null : items[i];
            return parts;
        }

        /// <summary>
        /// Read returns this many entries, while a stock sword uses only the first three.
        /// </summary>
        public const int Size = 4;
    }
}
