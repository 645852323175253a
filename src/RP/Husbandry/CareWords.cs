using System; using Work;

namespace RP.Husbandry
{
    /// The care sheet's words - what an action says when done, and why a
    /// refused row is refused.
    public static class CareWords
    {
        /// "ryegrass-seed" as the keeper's head says it: "Ryegrass seed".
        public static string Spaced(string id) => CarcassBook.Spaced(id);

        /// One per action, not one general "done".
        public static string DoneWord(CareAction a) => a switch
        {
            CareAction.Milk => "Milked.",
            CareAction.Shear => "Shorn.",
            CareAction.Pluck => "Plucked.",
            CareAction.Slaughter => "It is dead.",
            CareAction.Skin => "Skinned.",
            CareAction.Butcher => "Butchered.",
            CareAction.Feed => "The trough is filled.",
            CareAction.Water => "Water poured.",
            CareAction.Bedding => "Straw spread.",
            CareAction.CollectEggs => "Eggs gathered.",
            CareAction.TakeEgg => "Egg taken.",
            CareAction.Lead => "It follows you on the rope.",
            CareAction.LetGo => "You let it go.",
            CareAction.MuckOut => "Mucked out.",
            CareAction.Stock => "Put by for the farmhand.",
            CareAction.Unstock => "Taken from the store.",
            _ => "Done.",
        };

        /// Why this row is refused, said for the board. A row
        /// not ready yet says when; one missing a tool or item says which;
        /// everything else is the Deny word.
        public static string Refusal(CareOption o, Func<string, string> itemName)
        {
            // A "not_ready" row with no minutes, such as a product whose wait is infinite, falls
            // through to the Deny word.
            if (o.Reason == "not_ready" && o.ReadyInMinutes > 0)
                return Core.Loc.F("Not yet - in {0}.", CareArt.Span(o.ReadyInMinutes));
            if (o.Reason == "needs_item" || o.Reason == "needs_tool")
                if (!string.IsNullOrEmpty(o.Needs)) return CareView.NeedsWords(o.Needs, itemName);
            return Core.Loc.T(HusbandryDeny.Words(o.Reason));
        }
    }
}
