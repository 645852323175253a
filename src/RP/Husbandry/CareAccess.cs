using Core;

namespace RP.Husbandry
{
    /// <summary>
    /// Access checks and wordings for tending a beast: which end an interaction runs on, whether it may be tended now,
    /// and the one way to name an animal in a prompt.
    /// </summary>
    public static class CareAccess
    {
        /// <summary>
        /// Whoever runs the book handles the beast locally even if it is also a client.
        /// </summary>
        public static CareRoute Route(bool runsBook, bool asClient)
            => runsBook ? CareRoute.Local : (asClient ? CareRoute.Net : CareRoute.None);

        // Never while a board is open; locally only when the book knows the beast, over the network always.
        public static bool CanTend(CareRoute route, bool bookKnows, bool boardOpen)
            => !boardOpen && (route == CareRoute.Local ? bookKnows : route == CareRoute.Net);

        /// <summary>
        /// A condition below 0 (the default) leaves the condition out. A dead beast is always
        /// "Carcass", whatever its kind.
        /// </summary>
        public static string TendText(string kind, bool alive, int condition = -1)
        {
            if (!alive) return Loc.T("Carcass");
            string name = string.IsNullOrEmpty(kind) ? Loc.T("Beast") : Loc.T(CareWords.Spaced(kind));
            return condition >= 0 ? name + " - " + Loc.T(CareView.ConditionWord(condition)) : name;
        }
    }
}
