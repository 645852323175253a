using System;
using System.Collections.Generic;
using UnityEngine;

namespace Environment
{
    /// <summary>
    /// What a thing on the town map IS, in town terms - a household's spot,
    /// a tether, the ground - and whose it is. The tag a generator puts on
    /// the pieces it lays so the rest can find them. Bare, like
    /// <see cref="ActivationArea"/> - the inspector owns its meaning.
    /// </summary>
    [DisallowMultipleComponent]
    public class PlaceId : MonoBehaviour
    {
        public string id = "";
        [Tooltip("What it is: ground, household, tether, owner.")] public string kind = "";
        [Tooltip("The household or owner it belongs to, by key - filled in later. Empty: nobody yet.")] public string household = "";

        void OnDrawGizmos()
        {
            // Any kind other than household or tether, including one left unset, draws grey.
            Gizmos.color = kind switch
            {
                "household" => new Color(1f, 0.8f, 0.3f, 0.9f),
                "tether" => new Color(0.7f, 0.5f, 0.3f, 0.9f),
                _ => new Color(0.8f, 0.8f, 0.8f, 0.6f)
            };
            // Households draw a larger sphere than every other kind, so they stand out among the
            // smaller markers.
            Gizmos.DrawWireSphere(transform.position, kind == "household" ? 0.3f : 0.18f);
        }
    }

    /// <summary>
    /// The helpers every plan meets: lay a plan once, by its seed, and hand
    /// it to a generator.
    /// </summary>
    public static class Places
    {
        /// <summary>
        /// One plan, laid once. <paramref name="planner"/> is whatever
        /// function lays the layer this place is.
        /// </summary>
        public static GenPlan Lay(Action<GenPlan, GenRoll> planner, int seed, float turn = 0f)
        {
            GenPlan plan = new GenPlan();
            // Each plan gets a fresh roll, so its draws depend only on its seed and planner, not
            // on plans laid before it.
            planner(plan, new GenRoll(seed));
            // The plan is turned before it is measured, so Measure sees the turned layout.
            plan.Turn(turn);
            plan.Measure();
            return plan;
        }

        /// <summary>Lay a camp.</summary>
        public static GenPlan Camp(CampSettings s, int seed, float turn = 0f)
            => Lay((p, r) => CampPlan.Lay(p, s, r), seed, turn);

        /// <summary>Lay a stack.</summary>
        public static GenPlan Stack(StackSettings s, int seed, float turn = 0f)
            => Lay((p, r) => StackPlan.Lay(p, s, r, Vector2.zero, 0f, "Stack"), seed, turn);

        /// <summary>Lay the workyard.</summary>
        public static GenPlan Workyard(WorkyardSettings s, int seed, float turn = 0f)
            => Lay((p, r) => WorkyardPlan.Lay(p, s, r), seed, turn);

        /// <summary>Lay the market square.</summary>
        public static GenPlan Market(MarketSettings s, int seed, float turn = 0f)
            => Lay((p, r) => MarketPlan.Square(p, s, r), seed, turn);

        /// <summary>Lay the bone-yard.</summary>
        public static GenPlan Churchyard(ChurchyardSettings s, int seed, float turn = 0f)
            => Lay((p, r) => ChurchyardPlan.Lay(p, s, r), seed, turn);

        /// <summary>Lay a wayside.</summary>
        public static GenPlan Wayside(WaysideSettings s, int seed, float turn = 0f)
            => Lay((p, r) => WaysidePlan.Lay(p, s, r), seed, turn);

        /// <summary>Lay a ruin on the given footprint.</summary>
        public static GenPlan Ruin(RuinSettings s, List<Vector2> footprint, int seed)
            => Lay((p, r) => RuinPlan.Lay(p, s, r, footprint), seed);

        /// <summary>
        /// A generator of the given type: the object it gets, placed where
        /// it stands, and handed its plan already laid.
        /// </summary>
        public static T Make<T>(Transform parent, Vector2 at, GenPlan plan,
                                string place, string site, int seed, bool ownGround = true, string household = "") where T : PlaceGenerator
        {
            // DontSave keeps the object out of the saved scene, so the caller owns its lifetime.
            GameObject go = new GameObject(site) { hideFlags = HideFlags.DontSave };
            go.SetActive(false);   // so its Awake is the one that runs, not AddComponent's
            if (parent != null) go.transform.SetParent(parent, false);
            // The position is set in world space after parenting, so a parent's placement does not
            // shift where it stands.
            go.transform.position = new Vector3(at.x, at.y, 0f);
            T gen = go.AddComponent<T>();
            gen.seed = seed;
            gen.placeKey = place;
            gen.siteKey = site;
            gen.ownGround = ownGround;
            // A null household is stored as empty, the same as nobody yet.
            gen.household = household ?? "";
            gen.Adopt(plan, false);
            // It is activated only after the seed, keys and plan are set, so Awake and OnEnable
            // already see them.
            go.SetActive(true);
            return gen;
        }
    }
}
