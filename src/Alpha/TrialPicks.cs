using System.Collections.Generic;

namespace Alpha
{
    /// <summary>
    /// How the several requests for one field are filled in together: what each
    /// chosen kind may contribute, and how many there may be in all. Pure - no
    /// engine types - so the rule can be proven in a test.
    /// </summary>
    public static class TrialPicks
    {
        /// <summary>The field's most foes altogether.</summary>
        public const int MostFoes = 16;

        /// <summary>One request filled: which it was, and how many it brought.</summary>
        public struct Pick
        {
            /// <summary>The request's place in the chosen list.</summary>
            public int Kind;

            /// <summary>How many it brought, never more than the budget allows.</summary>
            public int Count;
        }

        /// <summary>
        /// Fills <paramref name="into"/> with who stands, in the order the
        /// requests were made, and answers how many stand altogether.
        ///
        /// <paramref name="chosen"/> names one kind per request.
        /// <paramref name="countOf"/> says how many of each kind a request
        /// brings. At most <paramref name="most"/> stand in all: a request goes
        /// out whole if the field can still hold all of it, and only the
        /// request that crosses the line comes back short. Requests naming an
        /// unknown kind are skipped.
        ///
        /// <paramref name="into"/> is cleared first and reused.
        /// </summary>
        public static int Plan(IReadOnlyList<int> chosen, IReadOnlyList<int> countOf,
            List<Pick> into, int most = MostFoes)
        {
            // Cleared even when the inputs are null, so stale picks never survive.
            into.Clear();
            if (chosen == null || countOf == null) return 0;

            var total = 0;
            // Stops as soon as the cap is reached; later requests are not looked at.
            for (int slot = 0; slot < chosen.Count && total < most; slot++)
            {
                var kind = chosen[slot];
                // An unknown kind is skipped and uses none of the cap.
                if (kind < 0 || kind >= countOf.Count) continue;

                // The requests before it count against the cap.
                var brought = System.Math.Min(countOf[kind], most - total);
                // A kind with zero or a negative count adds no pick.
                if (brought <= 0) continue;

                // Kind records the slot in chosen, not the kind's number.
                into.Add(new Pick { Kind = slot, Count = brought });
                total += brought;
            }

            return total;
        }
    }
}
