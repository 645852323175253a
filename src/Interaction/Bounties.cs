using System;
using System.Collections.Generic;
using Net.Wire;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace Interaction
{
    // A notice posted on a board. A faction holds at most one against a person at a time - a repeat
    // post raises it.
    public sealed class Bounty
    {
        /// <summary>
        /// Taken from _next, so no two posts in a session share one.
        /// </summary>
        public int Id;

        /// <summary>The account offered up - the name every client holds them by.</summary>
        public string Target;
        /// <summary>Their display name, for the message the kill announces.</summary>
        public string TargetName;
        /// <summary>The faction that posted it, and will pay it.</summary>
        public string Faction;
        public string By;
        public int Denars;
        /// <summary>
        /// In minutes, on the same clock as Until.
        /// </summary>
        public double Posted;
        /// <summary>The time it runs out, in minutes.</summary>
        public double Until;
    }

    public static class Bounties
    {
        // One week for a posted thing to be claimed, and at most this much tacked on a person.
        public const int LastsDays = 7;
        public const int Least = 40, Most = 10000;
        public const int MostPosted = 40;
        /// <summary>
        /// All times here are in minutes.
        /// </summary>
        const double MinutesPerDay = 1440;

        public static readonly List<Bounty> All = new List<Bounty>();
        /// <summary>
        /// The next Id to hand out; starts again at 1 only on Clear.
        /// </summary>
        static int _next = 1;

        /// <summary>Bumped on every change, so the board's open page can be redrawn from the list instead of re-asked every frame.</summary>
        public static int Version { get; private set; }

        /// <summary>
        /// Resets the statics on play start, so a board never carries over from a previous play
        /// session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => Clear();

        public static void Clear()
        {
            All.Clear();
            _next = 1;
            Version++;
        }

        public static Bounty Find(int id)
        {
            foreach (Bounty b in All)
                if (b.Id == id) return b;
            return null;
        }

        /// <summary>Everything currently on offer against this account, in denars.</summary>
        public static int OnHead(string account)
        {
            int total = 0;
            foreach (Bounty b in All)
                if (Same(b.Target, account)) total += b.Denars;
            return total;
        }

        /// <summary>
        /// Case-insensitive, and a null never matches anything, not even another null.
        /// </summary>
        public static bool Same(string a, string b)
            => a != null && b != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Rounded up and never below 1, e.g. 2.1 days left shows 3, and a lapsed post still shows
        /// 1.
        /// </summary>
        public static int DaysLeft(Bounty b, double now)
            => Math.Max(1, (int)Math.Ceiling((b.Until - now) / MinutesPerDay));

        /// <summary>
        /// Put a notice up, adding to the reward if that faction already posted this person. The
        /// reward is clamped at Most, and the week starts again from now.
        /// </summary>
        public static Bounty Post(string faction, string by, string target, string targetName,
            int denars, double now)
        {
            // Faction is compared exactly, the target without regard to case.
            foreach (Bounty b in All)
                if (b.Faction == faction && Same(b.Target, target))
                {
                    // Capped, e.g. 9000 already posted plus 2000 gives 10000.
                    b.Denars = Math.Min(Most, b.Denars + denars);
                    b.TargetName = targetName;
                    b.Posted = now;
                    // A week from now, e.g. now 100 gives 100 + 10080 = 10180.
                    b.Until = now + LastsDays * MinutesPerDay;
                    Version++;
                    return b;
                }

            Bounty fresh = new Bounty
            {
                Id = _next++, Target = target, TargetName = targetName, Faction = faction,
                By = by, Denars = denars, Posted = now, Until = now + LastsDays * MinutesPerDay,
            };
            All.Add(fresh);
            Version++;
            return fresh;
        }

        /// <summary>The board holds at most MostPosted notices in all.</summary>
        public static bool HasRoom(string faction, string target)
        {
            // Below the limit anything may be posted.
            if (All.Count < MostPosted) return true;
            // A full list still admits another rider to an existing one.
            foreach (Bounty b in All)
                if (b.Faction == faction && Same(b.Target, target)) return true;
            return false;
        }

        public static void Remove(Bounty b)
        {
            if (All.Remove(b)) Version++;
        }

        /// <summary>
        /// Take every bounty against this account out of the list, and hand them back - for paying
        /// out when they fall.
        /// </summary>
        public static List<Bounty> TakeOn(string account)
        {
            List<Bounty> taken = new List<Bounty>();
            // Walks backwards so RemoveAt does not skip the entry after a removed one.
            for (int i = All.Count - 1; i >= 0; i--)
                if (Same(All[i].Target, account)) { taken.Add(All[i]); All.RemoveAt(i); }
            if (taken.Count > 0) Version++;
            return taken;
        }

        /// <summary>Take away those that have run their week, for the board's tidying.</summary>
        public static List<Bounty> TakeLapsed(double now)
        {
            // Stays null when nothing lapsed, so callers get null, not an empty list. A post
            // lapses once Until reaches now.
            List<Bounty> lapsed = null;
            for (int i = All.Count - 1; i >= 0; i--)
                if (All[i].Until <= now)
                {
                    (lapsed ?? (lapsed = new List<Bounty>())).Add(All[i]);
                    All.RemoveAt(i);
                }
            if (lapsed != null) Version++;
            return lapsed;
        }

        // ------------------------------------------------------------------ sending it out

        /// <summary>
        /// The board for the wire. Time left is sent relative to now, in tenths of a day, at most
        /// a week.
        /// </summary>
        public static void Write(BitWriter w, double now)
        {
            // At most MostPosted go out, the first in list order.
            int n = Math.Min(All.Count, MostPosted);
            w.VarU((uint)n);
            for (int i = 0; i < n; i++)
            {
                Bounty b = All[i];
                w.VarU((uint)b.Id);
                w.Str8(b.Target, 64);
                w.Str8(b.TargetName, 64);
                w.Str8(b.Faction, 32);
                w.Str8(b.By, 64);
                w.VarU((uint)Math.Max(0, b.Denars));
                // Tenths of a day, truncated and held to 0..70, e.g. 2.55 days left sends 25.
                w.VarU((uint)Math.Max(0, Math.Min(10 * 7, (b.Until - now) / MinutesPerDay * 10)));
            }
        }

        /// <summary>Takes the board as the host has it. Replaces this machine's.</summary>
        public static void Read(ref BitReader r, double now)
        {
            uint count = r.VarU();
            // An oversized count is rejected before clearing, so the board already held stays.
            if (count > MostPosted) return;
            All.Clear();
            for (int i = 0; i < count; i++)
            {
                Bounty b = new Bounty
                {
                    Id = (int)r.VarU(),
                    Target = r.Str8(64),
                    TargetName = r.Str8(64),
                    Faction = r.Str8(32),
                    By = r.Str8(64),
                    Denars = (int)r.VarU(),
                };
                // e.g. 25 becomes 2.5 days, now + 3600 minutes.
                b.Until = now + r.VarU() / 10.0 * MinutesPerDay;
                // Posted is not sent; it is taken as a week before Until, so it is only as close
                // as the truncated tenths.
                b.Posted = b.Until - LastsDays * MinutesPerDay;
                All.Add(b);
            }
            Version++;
        }

        // ------------------------------------------------------------------ the save

        public static JToken Capture()
        {
            JArray posts = new JArray();
            foreach (Bounty b in All)
                posts.Add(new JObject
                {
                    ["id"] = b.Id, ["on"] = b.Target, ["name"] = b.TargetName,
                    ["faction"] = b.Faction, ["by"] = b.By, ["d"] = b.Denars,
                    ["posted"] = b.Posted, ["until"] = b.Until,
                });
            // next is saved so Ids carry on past the restored ones.
            return new JObject { ["next"] = _next, ["posts"] = posts };
        }

        public static void Restore(JToken data)
        {
            All.Clear();
            if (data is JObject root)
            {
                _next = Math.Max(1, root.Value<int?>("next") ?? 1);
                if (root["posts"] is JArray posts)
                    foreach (JToken p in posts)
                    {
                        string on = p.Value<string>("on"), faction = p.Value<string>("faction");
                        int reward = p.Value<int?>("d") ?? 0;
                        // Posts without a target, a faction or a positive reward are dropped.
                        if (string.IsNullOrEmpty(on) || string.IsNullOrEmpty(faction) || reward <= 0)
                            continue;
                        Bounty b = new Bounty
                        {
                            Id = p.Value<int?>("id") ?? _next++,
                            Target = on,
                            TargetName = p.Value<string>("name") ?? "",
                            Faction = faction,
                            By = p.Value<string>("by") ?? "",
                            Denars = reward,
                            Posted = p.Value<double?>("posted") ?? 0,
                            Until = p.Value<double?>("until") ?? 0,
                        };
                        // Keeps _next above every restored Id, so later posts never reuse one.
                        _next = Math.Max(_next, b.Id + 1);
                        All.Add(b);
                    }
            }
            Version++;
        }
    }
}
