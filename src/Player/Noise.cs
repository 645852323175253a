using System;
using System.Collections.Generic;
using UnityEngine;

namespace Player
{
    public static class Noise
    {
        // Past this share of its range, a noise is lost behind shelter.
        const float Muffled = 0.45f;

        static readonly List<(NpcBrain brain, float hear)> Hearing = new List<(NpcBrain, float)>();
        static readonly List<(NpcBrain brain, Vector2 at, float hears, bool walled)> InRange = new List<(NpcBrain, Vector2, float, bool)>();
        static readonly List<Vector2> Walled = new List<Vector2>();
        static readonly List<Character> Round = new List<Character>(32);

        public static void Make(Vector2 at, float range, NoiseKind kind, Character source = null)
        {
            // A zero or negative range does nothing, not even the Made event.
            if (range <= 0f) return;
            Made?.Invoke(at, range, kind);
            // A scream marks its place as dangerous for a while.
            if (kind == NoiseKind.Scream) Core.NavGrid.Danger(at, 4f, 0.5f, 120f);
            // Made and the scream's danger happen on every machine. Only where authority decides
            // do listeners hear.
            if (!Net.Authority.Decides) return;

            // The listeners: every character, or only those the crowd finds near when it
            // is in use; dormant ones are skipped where relevance thins the world.
            bool thinned = Core.Relevance.Enabled;
            var all = (IReadOnlyList<Character>)Character.All;
            // Round is refilled from the crowd and reused by the next Make.
            if (Core.Crowd.InUse) { Core.Crowd.Near(at, Core.LodRules.NoiseReach(range), Round); all = Round; }

            // Ask the grid the cheap question first: where a straight line carries the
            // sound, its length is the distance heard; only listeners with a wall
            // between are left for one flood below.
            InRange.Clear(); Walled.Clear();
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                // The source never hears itself, and only living NpcBrain listeners count.
                if (c == null || c == source || !c.IsAlive || !(c is NpcBrain b)) continue;
                if (thinned && b.Lod != null && b.Lod.Dormant) continue;
                var p = (Vector2)c.transform.position;
                float geom = Vector2.Distance(at, p);
                if (geom > range) continue;
                // Listeners within 1.5 units, noises under 2.5, and calls outside play mode all
                // use the straight distance.
                if (Application.isPlaying && geom > 1.5f && range >= 2.5f)
                {
                    // With no open line, the listener is held with 0 as a placeholder until the
                    // flood sets its distance.
                    if (!Core.NavGrid.SoundLine(at, p, out float line)) { InRange.Add((b, p, 0f, true)); Walled.Add(p); continue; }
                    if (line > range) continue;
                    geom = line;
                }
                // Where there is no grid to ask, the cheaper shelter check stands in.
                else if (geom > range * Muffled && geom > 1.5f && NpcTactics.Sheltered(at, p)) continue;
                InRange.Add((b, p, geom, false));
            }
            // One flood over the walls, and every hard case reads it instead of asking the map again.
            var flow = Walled.Count > 0 ? Core.NavGrid.Spread(at, range, true, Walled) : null;
            Hearing.Clear();
            for (int i = 0; i < InRange.Count; i++)
            {
                var (b, p, got, walled) = InRange[i];
                // flow is never null here, because walled entries exist only when Walled is
                // non-empty. The flood's distance replaces the placeholder; an unreachable or
                // too-distant listener hears nothing.
                if (walled && (!flow.To(p, out got) || got > range)) continue;
                // Volume falls off linearly: 5 units into a range of 20 gives 0.75, and the edge
                // gives 0.
                Hearing.Add((b, 1f - got / range));
            }
            for (int i = 0; i < Hearing.Count; i++)
            {
                var (b, volume) = Hearing[i];
                b.Hear(at, kind, source, volume);
            }
        }

        // Each missile's pass is heard at most once by each character. Keyed by the
        // missile: the entry ends when it lands, and its set is pooled.
        static readonly Dictionary<UnityEngine.Object, HashSet<Character>> Passed = new Dictionary<UnityEngine.Object, HashSet<Character>>();
        static readonly Stack<HashSet<Character>> Spare = new Stack<HashSet<Character>>();

        // The missile whose pass is being heard, while its whizz is handed out.
        public static UnityEngine.Object Passing { get; private set; }

        public static void Flying(UnityEngine.Object missile, Vector2 at, float within, Character shooter)
        {
            var all = (IReadOnlyList<Character>)Character.All;
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                if (c == null || c == shooter || !c.IsAlive) continue;
                float d = ((Vector2)c.transform.position - at).magnitude;
                if (d > within) continue;
                if (!Passed.TryGetValue(missile, out var done))
                    Passed[missile] = done = Spare.Count > 0 ? Spare.Pop() : new HashSet<Character>();
                // The set is taken only once someone is in reach. Later passes of the same missile
                // find that character in it and skip.
                if (!done.Add(c)) continue;
                // The body is where the attacks are read: its object holds the
                // component, not always the same object as its brain.
                if (c.GetComponentInChildren<BodyLanguage>() is { } reader)
                    reader.Duck(at, 1f - d / Mathf.Max(0.01f, within) * 0.6f, shooter);
                // Ducking happens on every machine, from 1 close by down to 0.4 at the edge of
                // reach. The whizz is heard only where authority decides.
                if (c is NpcBrain brain && Net.Authority.Decides)
                {
                    // Saved and restored, so a pass heard inside another's Hear leaves the outer
                    // missile in place.
                    var was = Passing;
                    Passing = missile;
                    brain.Hear(at, NoiseKind.Whizz, shooter, 1f);
                    Passing = was;
                }
            }
        }

        /// <summary>
        /// A missile that came near no one has no entry and nothing to return.
        /// </summary>
        public static void Landed(UnityEngine.Object missile)
        {
            // Its set goes back to the pool.
            if (!Passed.Remove(missile, out var set)) return;
            // Cleared before pooling, so the next missile starts with no listeners.
            set.Clear();
            Spare.Push(set);
        }

        public static event Action<Vector2, float, NoiseKind> Made;

        /// <summary>
        /// Subscribed once, when Noise is first used. The dead's owner is the source, so that owner
        /// does not hear the death.
        /// </summary>
        static Noise() => Damagable.AnyDied += dead =>
        {
            if (dead == null) return;
            Make(dead.transform.position, 9f, NoiseKind.Death, dead.Owner);
            // Where a body fell the living give way for a while.
            Core.NavGrid.Danger(dead.transform.position, 6f, 1f, 600f);
        };
    }
}
