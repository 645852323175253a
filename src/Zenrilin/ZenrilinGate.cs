using System;
using System.Collections.Generic;
using Net;
using Net.Zenrilin;
using UnityEngine;

namespace Zenrilin
{
    /// Who may sit in Zenrilin's chair.
    public static class ZenrilinGate
    {
        /// The grant and the one steam account that may hold Zenrilin.
        public const string Grant = "zenrilin";
        /// <summary>
        /// SteamId and SteamText must name the same account. Proved checks the text and Offline the
        /// number.
        /// </summary>
        public const ulong SteamId = 76561190000000001UL;
        public const string SteamText = "76561190000000001";
        /// <summary>
        /// This is compared ordinally, so case and the "steam:" prefix must match exactly.
        /// </summary>
        public const string Account = "steam:" + SteamText;

        /// Only that account, proved, holding a 'zenrilin' or 'dev' grant, and only where the mode allows it.
        public static bool Allowed(string account, ICollection<string> grants, bool proved, bool modeAllows) =>
            modeAllows && proved && string.Equals(account, Account, StringComparison.Ordinal)
                && grants != null && (grants.Contains(Grant) || grants.Contains("dev"));

        /// Listed with his steam attestation, vouched for with his steam id, or the local steam being his.
        public static bool Proved(bool listedWithKey, string vouchedSteam, bool localSteamIsTheirs) =>
            listedWithKey || vouchedSteam == SteamText || localSteamIsTheirs;

        /// Offline, the editor or his own steam account is him.
        public static bool Offline(bool editor, ulong localSteam) => editor || localSteam == SteamId;
    }

    // ==== What he may do, as law =========================================
    //
    // The checks the host runs before it changes the world, worded the way the man is told.

    /// Twelve orders a second, twenty-four banked; pilot and look words draw from their own pool.
    public sealed class ZenrilinBudget
    {
        public const float PerSecond = 12f;
        public const float Most = 24f;

        /// Pilot and look words: forty a second, sixty banked, since a held stick speaks every step.
        public const float PilotPerSecond = 40f;
        public const float PilotMost = 60f;

        private float _left = Most;
        private float _pilotLeft = PilotMost;
        /// <summary>
        /// NaN marks a budget never drawn on. The first Take starts from full pools with no refill.
        /// </summary>
        private double _at = double.NaN;

        public bool Take(ZenrilinAsk ask, double now)
        {
            if (!double.IsNaN(_at))
            {
                // A clock that steps back refills nothing rather than draining.
                var dt = (float)Math.Max(0.0, now - _at);
                // An empty pool refills to six orders after half a second, up to the bank of 24.
                _left = Math.Min(Most, _left + dt * PerSecond);
                _pilotLeft = Math.Min(PilotMost, _pilotLeft + dt * PilotPerSecond);
            }
            _at = now;

            // Pilot and look words draw from their own pool, so a held stick cannot starve real
            // orders.
            if (ask == ZenrilinAsk.Pilot || ask == ZenrilinAsk.Look)
            {
                // A refused word spends nothing.
                if (_pilotLeft < 1f) return false;
                _pilotLeft -= 1f;
                return true;
            }

            if (_left < 1f) return false;
            _left -= 1f;
            return true;
        }
    }

    public static class ZenrilinCheck
    {
        public const int MostAtOnce = 12;
        public const int MostSelected = 64;
        public const int MostAlive = 300;
        public const int MostName = 40;

        /// What a spawn can go wrong as, in the words the block speaks.
        public static string Spawn(in ZenrilinSpawnAsk ask, int alive, Rect world, ZenrilinPalette.Entry entry)
        {
            if (entry == null) return "Nothing of that kind.";
            if (ask.Count < 1 || ask.Count > MostAtOnce) return "Between 1 and 12 at once.";
            // The whole batch is refused rather than trimmed to fit.
            if (alive + ask.Count > MostAlive) return "Too many made by Zenrilin are up already.";
            if (!Finite(ask.At) || !Inside(world, ask.At)) return "Outside the world.";
            if (ask.Tier >= ZenrilinPalette.Tiers.Length) return "No such skill.";
            // A null string is not too long.
            if (Long(ask.Side) || Long(ask.Faction) || Long(ask.Arms) || Long(ask.Kit) || Long(ask.Entry))
                return "Too long.";
            // An empty side says the host chooses, which is always allowed; a named one has to be one the
            // world knows.
            if (entry.Kind == default && !string.IsNullOrEmpty(ask.Side) && ZenrilinPalette.SideOf(ask.Side) == null)
                return "No such side.";
            // Null means the spawn may go ahead.
            return null;
        }

        public static string Picked(IReadOnlyList<uint> ids)
        {
            if (ids == null || ids.Count == 0) return "Nothing picked.";
            // This cap also bounds the duplicate scan below: 64 ids means at most 2016
            // comparisons.
            if (ids.Count > MostSelected) return "Too many picked.";
            for (var i = 0; i < ids.Count; i++)
            {
                // Id zero names nobody.
                if (ids[i] == 0u) return "Nothing picked.";
                for (var j = 0; j < i; j++) if (ids[j] == ids[i]) return "Picked twice.";
            }
            return null;
        }

        public static string Order(ZenrilinOrder order, IReadOnlyList<uint> ids, Vector2 at, uint target, Rect world)
        {
            var picked = Picked(ids);
            if (picked != null) return picked;
            switch (order)
            {
                case ZenrilinOrder.Move:
                case ZenrilinOrder.Guard:
                    // Move and Guard need a point. Attack and Follow need a target instead.
                    return (Finite(at) && Inside(world, at)) ? null : "Outside the world.";
                case ZenrilinOrder.Attack:
                case ZenrilinOrder.Follow:
                    if (target == 0u) return "Nobody to go for.";
                    // The whole order is refused if any picked man is the target.
                    for (var i = 0; i < ids.Count; i++) if (ids[i] == target) return "Not at themselves.";
                    return null;
                case ZenrilinOrder.Hold:
                case ZenrilinOrder.Routine:
                    return null;
                default:
                    return "No such order.";
            }
        }

        /// The hour as a whole hour, 0 to 23.
        public static bool Hour(int hour) => hour >= 0 && hour <= 23;

        /// A weather's name is looked up among the known ones rather than believed. Release is not a
        /// weather and is said on its own.
        public static string Weather(string name, IReadOnlyList<string> known)
        {
            // Null means no such weather, and a name over the limit counts as unknown.
            if (string.IsNullOrEmpty(name) || name.Length > MostName) return null;
            // Release is matched before the list, so it works even with no known weathers.
            if (string.Equals(name, "release", StringComparison.OrdinalIgnoreCase))
                return "release";
            if (known == null) return null;
            foreach (var k in known)
                if (string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) return k;
            return null;
        }

        public static bool Finite(Vector2 v) => !float.IsNaN(v.x) && !float.IsNaN(v.y)
            && !float.IsInfinity(v.x) && !float.IsInfinity(v.y);

        /// <summary>
        /// A world with no width or height has no bounds. Otherwise Rect.Contains leaves out the
        /// far edges.
        /// </summary>
        public static bool Inside(Rect world, Vector2 at) =>
            world.width <= 0f || world.height <= 0f || world.Contains(at);

        private static bool Long(string s) => s != null && s.Length > MostName;
    }

    /// What a standing order makes a body do.
    public static class ZenrilinOrders
    {
        /// How far apart his men stand: close enough to read as one knot, far back enough that they are
        /// not standing on one another.
        public const float Spacing = 1.3f;

        public const float FollowNear = 2.2f, FollowFar = 5f;
        public const float HoldLeash = 6f;
        public const float GuardLeash = 18f;
        public const float MoveLeash = 14f;

        /// The plan one man takes for an order, at his place in the formation.
        public static ZenrilinPlan Plan(ZenrilinOrder order, Vector2 at, uint target, int index, int count,
                                    Vector2 standingAt, Vector2 facing)
        {
            // The spot is worked out for every order, though Hold, Attack, Follow and Routine do
            // not use it.
            var spot = at + Offset(index, count, facing);
            var plan = new ZenrilinPlan { Facing = facing };
            switch (order)
            {
                case ZenrilinOrder.Move:
                    plan.Walk = true; plan.To = spot; plan.Speed = 0.6f; plan.Ground = true;
                    plan.Home = spot; plan.Leash = MoveLeash; plan.Wander = 1.5f; plan.StopsDay = true;
                    break;
                case ZenrilinOrder.Guard:
                    plan.Walk = true; plan.To = spot; plan.Speed = 0.6f; plan.Ground = true;
                    plan.Home = spot; plan.Leash = GuardLeash; plan.Wander = 0.5f; plan.StopsDay = true;
                    break;
                case ZenrilinOrder.Hold:
                    // Hold anchors where the man stands now, not at the ordered point.
                    plan.Ground = true; plan.Home = standingAt; plan.Leash = HoldLeash; plan.Wander = 0f; plan.StopsDay = true;
                    break;
                case ZenrilinOrder.Attack:
                    plan.Target = target; plan.Attack = true; plan.StopsDay = true;
                    break;
                case ZenrilinOrder.Follow:
                    plan.Target = target; plan.Follow = true; plan.Speed = 0.7f; plan.Ground = true;
                    plan.Leash = GuardLeash; plan.Wander = 0.5f; plan.StopsDay = true;
                    break;
                case ZenrilinOrder.Routine:
                    // 'Routine' hands the body back to its own day.
                    plan.Restore = true;
                    break;
            }
            return plan;
        }

        /// The offset a man stands at: the centre for one, then formation lines behind it, facing where
        /// he is going rather than tiling an absolute grid.
        public static Vector2 Offset(int index, int count, Vector2 facing)
        {
            // One man, or the first, stands on the point itself.
            if (count <= 1 || index <= 0) return Vector2.zero;
            // A zero facing falls back to down.
            var fwd = facing.sqrMagnitude > 0.0001f ? facing.normalized : Vector2.down;
            // Side is forward turned a quarter to the left.
            var side = new Vector2(-fwd.y, fwd.x);
            // Rows are one wider than the square root, rounded up: nine men stand four to a row.
            var width = Math.Max(1, (int)Math.Ceiling(Math.Sqrt(count)) + 1);
            var row = index / width;
            var col = index % width;
            // Columns fan out from the middle: 0 gives 0, 1 gives +1, 2 gives -1, 3 gives +2, 4
            // gives -2.
            var across = ((col + 1) / 2) * (col % 2 == 0 ? -1 : 1);
            // Each row steps back against the facing.
            return side * (across * Spacing) - fwd * (row * Spacing);
        }

        /// Whether he is far enough off behind to be caught up with: more than FollowFar from the leader.
        public static bool FollowOn(Vector2 him, Vector2 leader) => (leader - him).sqrMagnitude > FollowFar * FollowFar;

        /// Where to walk to: behind the leader against where he has come from, and out in a file by
        /// which man this is. Chasing the leader's nearest point would sort the men by who happened to
        /// be closest, so two of them would trade places while they ran.
        public static Vector2 FollowSpot(Vector2 leader, Vector2 him, int index, int count)
        {
            var dir = him - leader;
            // A man standing on his leader takes down as his way out.
            dir = dir.sqrMagnitude > 1e-4f ? dir.normalized : Vector2.down;
            // Index and count are shifted by one so that no follower takes the zero centre slot.
            // Facing -dir makes rows run outward: the first of one stands one step aside.
            return leader + dir * FollowNear + Offset(index + 1, count + 1, -dir);
        }
    }
}
