/*
 * Holds the single set of string codes that say why a combination of parts will not be worked,
 * plus Words, which turns a code into an English sentence. Any code it does not know comes back
 * unchanged. WeaponRules.Check and Fit return these codes, and null means the parts fit.
 */
namespace RP.Weapons
{
    /// <summary>The one vocabulary of why an anvil's combination will not be worked - the codes
    /// <c>WeaponRules.Check</c> and <c>WeaponRules.Fit</c> answer with.</summary>
    public static class FitReason
    {
        /// <summary>
        /// Returned for a sword with no blade, and by Fit when a "composed" recipe is given a
        /// hafted build.
        /// </summary>
        public const string NoBlade = "no_blade";
        public const string NoHead = "no_head";
        /// <summary>
        /// Returned for a null build, a sword lacking a guard, grip or pommel, a head with no haft,
        /// and parts with neither or both of a blade and a head.
        /// </summary>
        public const string Missing = "missing_part";
        public const string Unknown = "unknown_part";
        public const string WrongSlot = "wrong_slot";
        /// <summary>
        /// When a hilt part's tang differs from the blade frame's, a frame tang of "flat" gives
        /// FlatTang and any other gives NarrowTang.
        /// </summary>
        public const string FlatTang = "flat_tang";
        public const string NarrowTang = "narrow_tang";
        public const string GuardFit = "guard_fit";
        public const string GripFit = "grip_fit";
        public const string PommelBalance = "pommel_balance";
        /// <summary>
        /// HaftingRule checks the head's socket, then its langets, then the haft's kind, then
        /// length, and returns the first code that applies.
        /// </summary>
        public const string SpearSocket = "spear_socket";
        public const string ShaftTooSlender = "shaft_too_slender";
        public const string NeedsLangets = "needs_langets";
        public const string LangetsForWarHeads = "langets_for_war_heads";
        public const string TooLight = "too_light_for_long_haft";
        public const string PickNeedsLong = "pick_needs_long_haft";
        /// <summary>
        /// Returned only when HaftingRule allows the pair but the book holds no hafting for it.
        /// </summary>
        public const string NoPattern = "no_such_weapon";

        /// <summary>The English words of a code. An unknown code reads as itself.</summary>
        public static string Words(string code) => code switch
        {
            NoBlade => "There is no blade to hilt.",
            NoHead => "There is no head to haft.",
            Missing => "A part is missing.",
            Unknown => "That is no weapon part.",
            WrongSlot => "That part does not go there.",
            FlatTang => "A messer's flat tang takes riveted scales, its cross with the nagel and a cap - nothing made for a sword.",
            NarrowTang => "Scales, a nagel cross and a cap are riveted to a messer's flat tang; this blade has a narrow tang.",
            GuardFit => "No guard of that kind is made to this blade's shoulders.",
            GripFit => "That grip is not made for this blade.",
            PommelBalance => "That pommel would not balance this blade.",
            SpearSocket => "A spear head's socket is made for a spear shaft.",
            ShaftTooSlender => "A spear shaft is too slender for the eye of a head.",
            NeedsLangets => "A war head needs the iron-strapped haft: a plain one splits at the first blow.",
            LangetsForWarHeads => "The iron straps of that haft are set for a war head, not this one.",
            TooLight => "A hatchet head is too light for a long haft.",
            PickNeedsLong => "A pick head needs a long haft to swing.",
            NoPattern => "Nobody makes a weapon of those two.",
            _ => code,
        };
    }
}
