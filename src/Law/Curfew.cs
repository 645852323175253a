using System.Collections.Generic;
using Environment;
using UnityEngine;

namespace Law
{
    /// <summary>The registry of curfewed places: which town keeps a point, and whether its curfew is in force at an
    /// hour. It can also place curfews on gates that stand in a palisade.</summary>
    public static class Curfew
    {
        private static readonly List<GateCurfew> Gates = new();
        private static readonly Dictionary<FenceGate, int> Looked = new();
        private static readonly List<FenceGate> LookedSweep = new();

        /// <summary>When on, <see cref="Tick"/> puts a curfew on each gate that stands in a palisade and has none
        /// yet.</summary>
        public static bool AutoPlace;

        /// <summary>The defaults a placed curfew takes: the town radius, the hour it bars at, the hour it opens at,
        /// and whether the gate itself is barred.</summary>
        public static float AutoTownRadius = 40f;
        public static float AutoBarredAt = 21f;
        public static float AutoOpenedAt = 5.5f;
        public static bool AutoBarGates = true;

        private static float _nextPlace;

        /// <summary>
        /// Clears the registry before scenes load, so entries from an earlier play session do not
        /// carry over when the domain is not reloaded.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Gates.Clear();
            Looked.Clear();
            _nextPlace = 0f;
        }
        /// <summary>Adds <paramref name="gate"/> to the curfewed places, once.</summary>
        public static void Register(GateCurfew gate)
        {
            // Null and duplicate registrations are ignored.
            if (gate != null && !Gates.Contains(gate)) Gates.Add(gate);
        }
        public static void Unregister(GateCurfew gate)
        {
            Gates.Remove(gate);
        }
        /// <summary>The first registered curfewed place that keeps <paramref name="at"/>, or null on the open
        /// countryside.</summary>
        public static GateCurfew TownAt(Vector2 at)
        {
            for (var i = 0; i < Gates.Count; i++)
            {
                var place = Gates[i];
                // The first match wins, so where zones overlap, registration order decides the
                // town.
                if (place != null && place.Keeps(at)) return place;
            }
            return null;
        }
        /// <summary>Whether a curfew is in force at <paramref name="at"/> at <paramref name="hour"/>: false on the
        /// open countryside.</summary>
        public static bool InForce(Vector2 at, float hour)
        {
            var town = TownAt(at);
            return town != null && town.Shut(hour);
        }

        /// <summary>Puts a curfew on <paramref name="gate"/>, reusing its <see cref="GateCurfew"/> if it has one.
        /// Every parameter left out takes its Auto default. Returns the curfew, null on a gate that is not
        /// there.</summary>
        public static GateCurfew Place(FenceGate gate, float? townRadius = null, float? barredAt = null,
                                       float? openedAt = null, bool? barGate = null)
        {
            if (gate == null) return null;
            var curfew = gate.GetComponent<GateCurfew>();
            if (curfew == null) curfew = gate.gameObject.AddComponent<GateCurfew>();
            // Parameters left out overwrite an existing curfew's values with the current defaults.
            curfew.townRadius = townRadius ?? AutoTownRadius;
            curfew.barredAt = barredAt ?? AutoBarredAt;
            curfew.openedAt = openedAt ?? AutoOpenedAt;
            curfew.barGate = barGate ?? AutoBarGates;
            return curfew;
        }

        /// <summary>Runs at most every five seconds when <see cref="AutoPlace"/> is on. Each active gate is looked at
        /// up to three times; a gate that already has a curfew, or that stands in a palisade and gets one, is not
        /// looked at again. Destroyed gates are swept from the record once it grows past 512.</summary>
        internal static void Tick(float now)
        {
            if (!AutoPlace || now < _nextPlace) return;
            // The next run falls five seconds after this one, however long the gap since the last
            // call.
            _nextPlace = now + 5f;
            var gates = FenceGate.All;
            if (Looked.Count > 512)
            {
                LookedSweep.Clear();
                // Destroyed gates compare equal to null. They are gathered first and removed
                // after, since the dictionary cannot change while it is enumerated.
                foreach (var entry in Looked) if (entry.Key == null) LookedSweep.Add(entry.Key);
                foreach (var gate in LookedSweep) Looked.Remove(gate);
                LookedSweep.Clear();
            }
            for (var i = 0; i < gates.Count; i++)
            {
                var gate = gates[i];
                if (gate == null || !gate.isActiveAndEnabled) continue;
                Looked.TryGetValue(gate, out var passes);
                // A missing entry reads as zero passes; -1 marks a gate that is finished, and
                // three passes without a palisade stops further looks.
                if (passes < 0 || passes >= 3) continue;
                // A gate that already has a curfew is left as it is and marked finished.
                if (gate.GetComponent<GateCurfew>() != null) { Looked[gate] = -1; continue; }
                if (OnPalisade(gate))
                {
                    Place(gate);
                    Looked[gate] = -1;
                    continue;
                }
                // Counts one more failed pass, e.g. 0 becomes 1, up to 3.
                Looked[gate] = passes + 1;
            }
        }

        /// <summary>Whether the gate lies within one unit of a spline of a palisade fence.</summary>
        public static bool OnPalisade(FenceGate gate)
        {
            var at = (Vector2)gate.transform.position;
            var fences = Fence.All;
            for (var i = 0; i < fences.Count; i++)
            {
                var fence = fences[i];
                if (fence == null || fence.style != Fence.Style.Palisade) continue;
                var container = fence.GetComponent<UnityEngine.Splines.SplineContainer>();
                if (container == null) continue;
                // Splines are measured in the container's local space, so the one-unit reach
                // scales with the container's transform. The position's z was dropped above.
                var local = (Unity.Mathematics.float3)container.transform.InverseTransformPoint(at);
                // Splines with fewer than two knots are skipped.
                foreach (var spline in container.Splines)
                    if (spline != null && spline.Count >= 2 &&
                        UnityEngine.Splines.SplineUtility.GetNearestPoint(spline, local, out _, out _) <= 1f)
                        return true;
            }
            return false;
        }
    }
}
