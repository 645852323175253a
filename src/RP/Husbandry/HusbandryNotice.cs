using Net.Crafting;

namespace RP.Husbandry
{
    /// <summary>
    /// What a client should tell its own player about an event concerning one of his beasts: a litter was born, one
    /// died, one is starving or hurt somebody, a carcass rotted away, eggs were laid.
    /// </summary>
    public struct HusbandryNotice
    {
        public HusbandryEventKind Kind;
        public string             What;     // the beast's kind
        public int                Count;
        public int                Value;    // the death's kind

        /// <summary>Whether the event is worth telling the beast's owner, and the notice for it.</summary>
        public static bool Of(HusbandryEvent e, out HusbandryNotice n)
        {
            n = default;
            // With no owner there is nobody to tell.
            if (e == null || e.Owner == 0) return false;
            switch (e.Kind)
            {
                case HusbandryEventKind.Born:
                    // Litters of zero are not announced.
                    if (e.Count <= 0) return false;
                    n = new HusbandryNotice { Kind = e.Kind, What = e.Item, Count = e.Count };
                    return true;
                case HusbandryEventKind.Died:
                    if (e.Actor != 0 && e.Actor == e.Owner) return false;        // you killed it yourself
                    // A death of value 1 with no actor is not told.
                    if (e.Value == 1 && e.Actor == 0) return false;
                    // Value is narrowed from long to int. Text reads it as the kind of death.
                    n = new HusbandryNotice { Kind = e.Kind, What = e.Item, Value = (int)e.Value }; return true;
                case HusbandryEventKind.Harmed:
                case HusbandryEventKind.Starving:
                    n = new HusbandryNotice { Kind = e.Kind, What = e.Item }; return true;
                case HusbandryEventKind.Gone:
                    // Of all removals, only rotting is told.
                    if (e.Reason != "rotted") return false;
                    n = new HusbandryNotice { Kind = e.Kind, What = e.Item }; return true;
                case HusbandryEventKind.Laid:
                    // A missing or zero count is told as one egg.
                    n = new HusbandryNotice { Kind = e.Kind, Count = e.Count > 0 ? e.Count : 1 }; return true;
                default: return false;
            }
        }

        static string Beast(string kind) => Core.Loc.T(CareWords.Spaced(kind)).ToLowerInvariant();

        public static string Text(HusbandryNotice n) => n.Kind switch
        {
            HusbandryEventKind.Born     => Core.Loc.F("Born in your herd: {0} x{1}.", Beast(n.What), n.Count),
            HusbandryEventKind.Died     => n.Value == 3 ? Core.Loc.F("Your beast has died of hunger and thirst: {0}.", Beast(n.What))
                                                        : Core.Loc.F("Somebody has killed your beast: {0}.", Beast(n.What)),
            HusbandryEventKind.Starving => Core.Loc.F("Your beast is starving: {0} - fill the feeder and the trough.", Beast(n.What)),
            HusbandryEventKind.Harmed   => Core.Loc.F("Your beast has hurt somebody: {0}.", Beast(n.What)),
            HusbandryEventKind.Gone     => Core.Loc.F("A carcass of yours has rotted away: {0}.", Beast(n.What)),
            HusbandryEventKind.Laid     => Core.Loc.F("Eggs laid in your nest box: {0}.", n.Count),
            _ => null,
        };
    }
}
