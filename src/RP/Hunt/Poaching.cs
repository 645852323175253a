using Animals;
using static Animals.Drops;
using Player;
using UnityEngine;

namespace RP.Hunt
{
    /// <summary>
    ///     A wild boar killed by a player on a lord's land without leave is
    ///     reported as poaching.
    /// </summary>
    public static class Poaching
    {
        /// <summary>What a grown wild boar is worth for the charge; a young one counts 20.</summary>
        public const int BoarWorth = 60;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Boot()
        {
            // Unhooking first keeps a repeated boot from reporting each boar twice.
            Carcasses.Laid -= OnLaid;
            Carcasses.Laid += OnLaid;
        }

        static void OnLaid(Component body, Body drop)
        {
            // Only the deciding side reports, and only while the preserve rules are on.
            if (!Preserve.On || Net.Authority.IsClient) return;
            // Only boars from a wild herd count. Other beasts are never reported here.
            if (body is not Swine p || p.herd == null || !p.herd.wild) return;
            var brk = body.GetComponent<Environment.Breakable>();
            // The charge goes to whoever last broke the body, and only when that was a player.
            if (brk == null || brk.LastBy is not PlayerMovement who) return;
            Vector2 at = body.transform.position;
            // Off a lord's land, or with his faction or a licence, no charge is made.
            if (Preserve.MayTake(who, at, Quarry.BigGame, out _)) return;
            Preserve.Poached(who, at, drop.young ? 20 : BoarWorth);
        }
    }

    /// <summary>
    ///     A lord's game preserve: on the land of the castle's holder, taking game
    ///     needs the lord's own faction or a written licence from him. Outside it
    ///     there is no lord and no licence - the land is free to work.
    /// </summary>
    public static class Preserve
    {
        public const string Castle = "SasovCastle";
        public const string LetterItem = "item/WrittenCharter";

        /// <summary>Only in game modes with the hunger feature.</summary>
        public static bool On => Modes.GameModes.Allows(Modes.Feature.Hunger);

        /// <summary>The lord OF THIS SPOT, or null: open land, or the preserve is off.</summary>
        public static string LordAt(Vector2 at)
        {
            // The lord is whoever holds the castle. Outside the mode's world, or with the feature
            // off, the land is open.
            return On && Modes.GameModes.Current.InWorld(at) ? Player.Holdings.Of(Castle) : null;
        }

        /// <summary>Does this character's faction stand with that lord (its own faction included)?</summary>
        public static bool LordsOwn(Player.Character who, string lord)
        {
            // A null character has no faction, so it is never the lord's own.
            string faction = who != null ? Modes.Rp.FactionQuery.FactionOf(who) : null;
            return faction != null && lord != null && Modes.Rp.FactionQuery.Allied(faction, lord);
        }

        /// <summary>
        ///     Does the character carry a written licence that covers this
        ///     account, this lord and this quarry now?
        /// </summary>
        public static bool HasLeave(Player.Character who, string lord, Quarry quarry)
        {
            var pack = Player.CharacterInventory.Of(who);
            string account = Law.Reputation.AccountOf(who);
            // Without an account to match against, no licence can count.
            if (pack == null || account == null || lord == null) return false;
            double now = Now;
            // Only unique letters of the charter type carrying data are read. Their data is parsed
            // as UTF-8 text.
            foreach (var row in pack.Rows)
                if (row.IsUnique
                    && Net.Items.Instances.TryGet(row.Inst, out var inst)
                    && inst.Type == LetterItem && inst.Data != null
                    && GameRights.Covers(GameRights.Parse(System.Text.Encoding.UTF8.GetString(inst.Data)),
                        account, lord, quarry, now))
                    return true;
            return false;
        }

        /// <summary>
        ///     May this character take this quarry here? Off a lord's land: ALWAYS.
        ///     On it, the lord's own faction and licences decide (GameRights), and
        ///     the lord is handed out.
        /// </summary>
        public static bool MayTake(Player.Character who, Vector2 at, Quarry quarry, out string lord)
        {
            // No lord means open land, where anything may be taken.
            lord = LordAt(at);
            if (lord == null) return true;
            // Licences are only looked up for outsiders. Both the fish and the small-game answers
            // go to GameRights, whatever the quarry asked about.
            bool own = LordsOwn(who, lord);
            return GameRights.Allowed(quarry, true, own,
                !own && HasLeave(who, lord, Quarry.Fish),
                !own && HasLeave(who, lord, Quarry.SmallGame));
        }

        /// <summary>
        ///     Mark a taken item as stolen today, with the nearest village's mark
        ///     and the lord's own.
        /// </summary>
        public static RP.Items.ItemTag Marked(RP.Items.ItemTag tag, string lord, Vector2 at)
        {
            // The village mark comes from the nearest village within 2000 units.
            int v = Law.Reputation.NearestVillage(at, 2000f);
            return tag.WithStolen(Interaction.StolenGoods.Today,
                Interaction.StolenGoods.VillageMark(v), LordMark(lord));
        }

        /// <summary>A lord's mark, from his owner string.</summary>
        public static uint LordMark(string lord) => Storage.StorageLaw.NameHash(GameRights.LordOwner(lord));

        /// <summary>
        ///     Does this character CARRY game taken from THIS lord's land (an item
        ///     marked stolen from that lord)?
        /// </summary>
        public static bool CarriesPoached(Player.Character who, string lord)
        {
            var pack = Player.CharacterInventory.Of(who);
            if (pack == null || lord == null) return false;
            uint myLord = LordMark(lord);
            int today = Interaction.StolenGoods.Today;
            foreach (var row in pack.Rows)
            {
                // Plain rows never carry a stolen mark, so their tag lookup is skipped.
                if (row.IsPlain) continue; // never marked = clean
                var tag = Net.Items.Instances.TagOf(row.Inst);
                // Whether the mark still counts for this lord today is left to GameRights.
                if (GameRights.Poached(tag.IsStolen, tag.StolenFrom, tag.StolenDay, myLord, today))
                    return true;
            }
            return false;
        }

        /// <summary>
        ///     Report a lord's game taken without leave as theft of this worth,
        ///     with the witness who saw it, if any.
        /// </summary>
        public static bool Poached(Player.Character who, Vector2 at, int worth, Player.NpcBrain seenBy = null)
        {
            // A negative worth is reported as zero.
            return Law.Justice.Report(Law.Offence.Theft, who, null, at, Mathf.Max(0, worth), seenBy);
        }

        /// <summary>
        /// With no world clock, time reads as 0.
        /// </summary>
        public static double Now => World.WorldClock.Instance != null
            ? World.WorldClock.Instance.TotalMinutes
            : 0.0;
    }
}
