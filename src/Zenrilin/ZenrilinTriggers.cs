/*
 * Static helpers for placed triggers, each a circle or a box with a single action. Inside tests a
 * point against the shape and Counts filters by faction; together they answer the "anyone who
 * counts is in it" question that Step takes each tick. Step changes the trigger's Occupied, DueAt
 * and Done fields, so a trigger's firing state lives on the trigger itself and carries between
 * ticks. Check vets a trigger before it is set, Describe gives a one-line label, and Write/Read
 * with WriteAll/ReadAll turn the list into JSON and back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Zenrilin
{
	// Orders that come to pass on their own — on the clock, or when someone
    // walks into the square they've chosen. What they ask for is one of what
    // a mission's timeline knows how to do.
    public static class ZenrilinTriggers
    {
        // The most sixty-four. Each is a circle or a box, and what happens
        // there is one thing: a group, a word, an hour, a sky or an order.
        public const int Most       = 64;
        public const int MostText   = 200;
        // The presets offered for size and delay.
        public static readonly float[] Sizes  = { 3f, 5f, 8f, 12f, 20f, 30f };
        public static readonly float[] Delays = { 0f, 5f, 10f, 30f, 60f, 300f };
        public const float LeastSize = 1f;
        public const float MostSize  = 60f;
        public const float MostDelay = 600f;   // ten minutes

        /// <summary>
        /// For a box, Size holds half-widths, so a box of Size (5,3) spans 10 by 6. For a circle,
        /// only Size.x is used, as the radius. It is compared squared: at centre (0,0) with radius
        /// 5, point (3,4) gives 25 &lt;= 25, which is inside.
        /// </summary>
        public static bool Inside(ZenrilinTrigger t, Vector2 p)
        {
            if (t.Box) return Mathf.Abs(p.x - t.At.x) <= t.Size.x
                           && Mathf.Abs(p.y - t.At.y) <= t.Size.y;
            return (p - t.At).sqrMagnitude <= t.Size.x * t.Size.x;
        }

        /// <summary>
        /// A null or empty Faction lets every faction count.
        /// </summary>
        public static bool Counts(ZenrilinTrigger t, string faction)
            => string.IsNullOrEmpty(t.Faction) || t.Faction == faction;

        // One tick's worth — whether this one has come due. `anyoneIn` is
        // whether anyone who counts is in it now. A square someone walks
        // into fires on the way in, and again once it's been clear.
        public static bool Step(ZenrilinTrigger t, bool anyoneIn, double now)
        {
            // A spent one-shot never fires again.
            if (t.Done) return false;
            if (anyoneIn && !t.Occupied)
            {
                t.Occupied = true;
                // DueAt below zero means no countdown is running. Entering while one is running
                // does not restart it. With Delay 10 and entry at now=100, DueAt becomes 110.
                if (t.DueAt < 0) t.DueAt = now + Mathf.Clamp(t.Delay, 0f, MostDelay);
            }
            else if (!anyoneIn) t.Occupied = false;

            // Leaving does not cancel a running countdown, so it still fires later even if the
            // area is empty by then.
            if (t.DueAt < 0 || now < t.DueAt) return false;

            // Once it fires, a repeating trigger stays quiet while anyone is still inside.
            // Occupied stays true, so the next countdown starts only after the area clears and
            // someone enters again.
            t.DueAt = -1;
            if (!t.Repeat) t.Done = true;
            return true;
        }

        // Why a square can't be set, or null if it can.
        public static string Check(ZenrilinTrigger t, int count, Rect world)
        {
            if (t == null) return "Nothing asked.";
            // The first failed check wins. `count` is how many triggers already exist, so the 65th
            // is refused.
            if (count >= Most) return $"There are {Most} triggers already.";
			// A world rect of zero or negative width skips the bounds test. NaN and infinity are
			// still refused.
			if (float.IsNaN(t.At.x) || float.IsNaN(t.At.y)
				|| float.IsInfinity(t.At.x) || float.IsInfinity(t.At.y)
				|| (world.width > 0 && !world.Contains(t.At)))
				return "Outside the world.";
            // Size.y only matters for boxes; a circle's height is never checked.
            if (t.Size.x < LeastSize || t.Size.x > MostSize
                || (t.Box && (t.Size.y < LeastSize || t.Size.y > MostSize))) return "Between 1 and 60 across.";
            if (t.Delay < 0 || t.Delay > MostDelay) return "A delay of up to ten minutes.";
            switch (t.Do)
            {
                case ZenrilinDo.Group:
                    return t.Group != null && t.Group.Pieces.Count > 0 ? null : "No group to put down.";
                case ZenrilinDo.Announce:
                    if (string.IsNullOrWhiteSpace(t.Text)) return "Nothing to say.";
                    return t.Text.Length <= MostText ? null : "Too long to say.";
                case ZenrilinDo.Hour:
                    return t.Hour >= 0 && t.Hour <= 23 ? null : "No such hour.";
                case ZenrilinDo.Weather:
                    return !string.IsNullOrEmpty(t.Weather) ? null : "No sky named.";
                case ZenrilinDo.Order:
                    if (t.Units.Count == 0) return "Nobody picked to order.";
                    return t.Units.Count <= Most ? null : "Too many picked.";
            }
            // Reached only for a Do value none of the cases above handle.
            return "Nothing to do.";
        }

        // What it is, in a line.
        public static string Describe(ZenrilinTrigger t)
        {
            // Announce text longer than 18 characters is cut to its first 18, followed by "..".
            string what = t.Do == ZenrilinDo.Group ? (t.Group?.Name ?? "")
                        : t.Do == ZenrilinDo.Announce ? "\"" + (t.Text.Length > 18 ? t.Text.Substring(0, 18) + ".." : t.Text) + "\""
                        : t.Do == ZenrilinDo.Hour ? ZenrilinWords.Hour(t.Hour)
                        : t.Do == ZenrilinDo.Weather ? t.Weather
                        : (ZenrilinWords.OrderName(t.Order) + " x" + t.Units.Count);
            string when = (t.Repeat ? "again" : "once")
                        + (t.Delay > 0 ? ", " + t.Delay.ToString("0", CultureInfo.InvariantCulture) + " s" : "");
            return what + ", " + when;
        }

        public static JObject Write(ZenrilinTrigger t)
        {
            // R rounds to two decimals, away from zero, so 0.125 is written as 0.13.
            var o = new JObject
            {
                ["id"] = t.Id,
                ["x"] = R(t.At.x),
                ["y"] = R(t.At.y),
                ["box"] = t.Box,
                ["w"] = R(t.Size.x),
                ["h"] = R(t.Size.y),
                ["faction"] = t.Faction ?? "",
                ["do"] = t.Do.ToString(),
                ["repeat"] = t.Repeat,
                ["delay"] = R(t.Delay),
            };
            // Only the fields for the chosen action are written. Turn goes out only with Group.
            switch (t.Do)
            {
                case ZenrilinDo.Group:
                    if (t.Group != null) o["group"] = ZenrilinCompose.Write(t.Group);
                    o["turn"] = R(t.Turn);
                    break;
                case ZenrilinDo.Announce:     o["text"] = t.Text ?? ""; break;
                case ZenrilinDo.Hour:         o["hour"] = t.Hour; break;
                case ZenrilinDo.Weather:      o["weather"] = t.Weather ?? ""; break;
                case ZenrilinDo.Order:
                    o["order"] = t.Order.ToString();
                    o["units"] = new JArray(t.Units);
                    break;
            }
            // Done is written only when true. A missing key reads back as false.
            if (t.Done) o["done"] = true;
            return o;
        }

        public static ZenrilinTrigger Read(JToken data)
        {
            // A token that is not an object, or an unknown "do", yields null. ReadAll skips such
            // entries. The name is matched without regard to case.
            if (!(data is JObject o)) return null;
            if (!Enum.TryParse((string)o["do"] ?? "", true, out ZenrilinDo how)) return null;
            // Missing or wrongly typed fields fall back to defaults: id 0, floats 0, flags false,
            // hour 12, strings "". Negative ids become 0. Strings are cut to 40 or 200 characters.
            // Ranges are not checked here.
            var t = new ZenrilinTrigger
            {
                Id = o["id"]?.Type == JTokenType.Integer ? (uint)Math.Max(0, (long)o["id"]) : 0u,
                At = new Vector2(F(o["x"]), F(o["y"])),
                Box = o["box"]?.Type == JTokenType.Boolean && (bool)o["box"],
                Size = new Vector2(F(o["w"]), F(o["h"])),
                Faction = Cut((string)o["faction"], 40),
                Do = how,
                Repeat = o["repeat"]?.Type == JTokenType.Boolean && (bool)o["repeat"],
                Delay = F(o["delay"]),
                Done = o["done"]?.Type == JTokenType.Boolean && (bool)o["done"],
                Group = how == ZenrilinDo.Group ? ZenrilinCompose.Read(o["group"]) : null,
                Turn = F(o["turn"]),
                Text = Cut((string)o["text"], MostText),
                Hour = o["hour"]?.Type == JTokenType.Integer ? (int)o["hour"] : 12,
                Weather = Cut((string)o["weather"], 40),
            };
            // If "order" is missing or unrecognised, Order keeps the default of a new trigger.
            if (Enum.TryParse((string)o["order"] ?? "", true, out ZenrilinOrder order)) t.Order = order;
            if (o["units"] is JArray us)
                foreach (var u in us)
                    if (u.Type == JTokenType.Integer && t.Units.Count < Most) t.Units.Add((uint)Math.Max(0L, (long)u));
            return t;
        }

        /// <summary>
        /// Display labels for the actions; Weather is shown as "Sky".
        /// </summary>
        public static readonly string[] DoNames = { "Group", "Announce", "Hour", "Sky", "Order" };

        public static JArray WriteAll(IReadOnlyList<ZenrilinTrigger> all)
        {
            var a = new JArray();
            // One JSON object per trigger, in list order.
            foreach (var t in all) a.Add(Write(t));
            return a;
        }

        public static void ReadAll(JToken data, List<ZenrilinTrigger> into)
        {
            // The list is cleared first, so data that is not an array leaves it empty.
            into.Clear();
            if (!(data is JArray a)) return;
            foreach (var j in a)
            {
                // The cap counts only triggers that were accepted, so skipped entries do not use
                // up any of the 64.
                if (into.Count >= Most) break;
                var t = Read(j);
                if (t != null) into.Add(t);
            }
        }

        /// <summary>
        /// Only numeric tokens are read. A quoted "5" reads as 0.
        /// </summary>
        static float F(JToken t) => t != null && (t.Type == JTokenType.Float || t.Type == JTokenType.Integer) ? (float)t : 0f;
        static float R(float v) => (float)Math.Round(v, 2, MidpointRounding.AwayFromZero);
        /// <summary>
        /// Null becomes "", and a longer string keeps its first `most` characters.
        /// </summary>
        static string Cut(string s, int most) => s == null ? "" : (s.Length > most ? s.Substring(0, most) : s);
    }
}
