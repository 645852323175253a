using System.Collections.Generic;
using Core;
using UnityEngine;
using Time = UnityEngine.Time;

namespace Player
{
    //who's in the way, steering around it, and fleeing without running into everyone else doing the same
    public class NpcSteering
    {
        readonly NavPath _route = new();

        public Vector2 Along(Vector2 from, Vector2 to) => _route.Direction(from, to);
        public List<int> Keys { set => _route.Keys = value; }
        public void Clear() => _route.Clear();
        public bool Answered(out Vector2 end) => _route.Answered(out end);
        public void Draw(Vector2 from, Color route, Color fallback) => _route.Draw(from, route, fallback);

        //the fallback direction is used when there's no threat, and a random one when the threat is standing on top of them exactly
        public static Vector2 AwayFrom(Vector2 here, Character threat, Vector2 fallback)
        {
            var away = threat != null ? here - (Vector2)threat.transform.position : fallback;
            // Also used when there is no threat and the fallback is zero.
            return away.sqrMagnitude > 0.0001f ? away.normalized : Random.insideUnitCircle.normalized;
        }

        //straight away, or as close to it as the mesh allows
        static readonly float[] FleeAngles = { 0f, 35f, -35f, 70f, -70f };
        //wider than the original five for one reason only: a whole squad fleeing at once is how that fan fills up
        static readonly float[] WideFleeAngles = { 0, 30, -30, 60, -60, 90, -90, 120, -120, 150, -150 };

        public static Vector2 FleeSpot(Vector2 here, Vector2 away, float distance)
        {
            foreach (var a in FleeAngles)
            {
                var dir = Quaternion.Euler(0, 0, a) * away;
                if (NavPath.TryPlaceOnMesh(here + (Vector2)dir * distance, out var onMesh, 1.5f)) return onMesh;
            }
            // When no angle lands on the mesh, the straight-away point is returned unplaced.
            return here + away * distance;
        }

        //scored on ground, so when the direct way is partly cut off it goes round the long way instead of straight over the top
        //falls back to the old single direction when everything's cut off, so a genuinely trapped body still gets some answer rather than an error
        public static Vector2 FleeSpot(Character self, Vector2 threat, float distance, Vector2 home)
        {
            var here  = (Vector2)self.transform.position;
            var away  = here - threat;
            away = away.sqrMagnitude > 0.0001f ? away.normalized : Random.insideUnitCircle.normalized;
            var outer = here + away * distance;

            // Counted once, before the loop.
            int     n = Character.All.Count;
            float best    = float.NegativeInfinity;
            var     dir     = outer;
            bool best_seen = false;
            foreach (var a in WideFleeAngles)
            {
                var step = Quaternion.Euler(0, 0, a) * away;
                //score only what the mesh reached
                if (!NavPath.TryPlaceOnMesh(here + (Vector2)step * distance, out var alt, 1f)) continue;
                // Spots under 1 unit off are dropped, as are spots within 70 degrees of the
                // threat's side. With away exactly opposite, ±120 and ±150 land at 60 and 30
                // degrees and are dropped unless placement shifted them.
                if ((alt - here).sqrMagnitude < 1f || Vector2.Angle(alt - here, threat - here) < 70f) continue;
                //as far from the threat as possible, allies nearby count for it and enemies nearby against it
                var open = Vector2.Distance(alt, threat) - Mathf.Abs(a) * 0.01f;
                for (int i = 0; i < n; i++)
                {
                    var c = Character.All[i];
                    if (c == null || c == self || !c.IsAlive) continue;
                    var gap = Vector2.Distance((Vector2)c.transform.position, alt);
                    if (gap > 5f) continue;
                    // A flat bonus for any ally within 5 units, however close: 2 if armed, 0.5
                    // otherwise.
                    if (Factions.AreAllies(self, c)) open += c is NpcBrain mate && mate.IsArmed ? 2f : 0.5f;
                    else if (Factions.CanHarm(c, self)) open -= 4f * (1f - gap / 5f);
                }
                // 0.05 a unit from home, so 20 units out costs 1.
                open -= Vector2.Distance(alt, home) * 0.05f;
                if (open > best) { best = open; dir = alt; best_seen = true; }
            }

            return best_seen ? dir : FleeSpot(here, away, distance);
        }

        //pushes a body away from everyone standing inside its personal space
        public static Vector2 GiveWay(Character self, Vector2 move, float personalSpace, float strength, float shuffle)
        {
            if (self == null || strength <= 0f || personalSpace <= 0f) return move;
            var push = Vector2.zero;

            SimLod lod = Core.Relevance.Enabled && self is NpcBrain brain ? brain.Lod : null;
            // Near-tier bodies reuse the last shove for a quarter second instead of rescanning the
            // crowd.
            if (lod != null && lod.Tier == SimTier.Near && Time.time < lod.PushUntil) return Shoved(move, lod.Push, strength, shuffle);

            var here = (Vector2)self.transform.position;
            var crowd = Character.All;
            // Crowding is one shared static list, refilled by every call that takes this path.
            if (Crowd.InUse)
            {
                Crowd.Near(here, LodRules.GiveWayReach(personalSpace, Crowd.MaxRadius), Crowding);
                crowd = Crowding;
            }
            for (int i = 0; i < crowd.Count; i++)
            {
                var c = crowd[i];
                if (c == null || c == self || !c.IsAlive) continue;
                var away = here - (Vector2)c.transform.position;
                var room = LodRules.GiveWayRoom(personalSpace, c.Radius);
                if (away.sqrMagnitude >= room * room) continue;
                float d = away.magnitude;
                if (d < 0.0001f)
                {
                    // Bodies stacked exactly on each other get a random shove, so they come apart
                    // instead of staying locked.
                    push += Random.insideUnitCircle.normalized;
                    continue;
                }
                //full strength at point-blank, zero at the edge
                push += (away / d) * (1f - d / room);
            }

            // Only bodies with a Lod cache the result. Others rescan every call.
            if (lod != null) { lod.Push = push; lod.PushUntil = Time.time + 0.25f; }
            return Shoved(move, push, strength, shuffle);
        }
        //the squeeze's shove onto whatever they were going to do anyway
        static Vector2 Shoved(Vector2 move, Vector2 push, float strength, float shuffle)
        {
            // A negligible push returns move unchanged and unclamped.
            if (push.sqrMagnitude < 0.0001f) return move;
            // Never faster than the larger of the intended speed and shuffle, so a body standing
            // still is nudged at most at shuffle speed.
            var limit = Mathf.Max(move.magnitude, shuffle);
            return Vector2.ClampMagnitude(move + push * strength, limit);
        }
        static readonly List<Character> Crowding = new List<Character>(16);
    }
}
