using System;
using Net;
using RP.Camp;
using UnityEngine;

namespace RP.Skills.Glue
{
    // Ties woodcutting and cooking to the skill set: felling and cooking raise their skills,
    // and the levels feed back into those trades.
    public static class SkillCrafts
    {
        // Hands the woodcutting and camp code their callbacks.
        internal static void Hook()
        {
            // These are plain assignments, so a second Hook replaces the callbacks rather than
            // adding to them.
            RP.Woodcutting.Woodcutting.XpGained = Felled;
            RP.Woodcutting.Woodcutting.SkillOf = Feller;
            CampBook.Watch = Watch;
        }

        // Offline the only feller is the local slot (actor 1); online, the slot whose
        // woodcutting actor id matches.
        static PlayerSlot WoodsSlot(ulong actor)
        {
            if (!Authority.Online) return actor == 1UL ? Roster.Local : null;
            var all = Roster.All;
            for (int i = 0; i < all.Count; i++) if (all[i] != null && RP.Woodcutting.Woodcutting.ActorOf(all[i]) == actor) return all[i];
            return null;
        }

        static void Felled(ulong actor, string action, int xp)
        {
            if (!SkillWorld.On || xp <= 0 || !Authority.Decides) return;
            // A slot that cannot be found gets nothing, because the null-conditional call is
            // skipped.
            SkillWorld.Of(WoodsSlot(actor))?.Add(SkillId.Woodcutting, xp);
        }

        // The feller's woodcutting level, 0 while the skill set is off.
        static int Feller(ulong actor)
        {
            if (!SkillWorld.On) return 0;
            // An unknown feller reads as level 0.
            return SkillWorld.Of(WoodsSlot(actor))?.Level(SkillId.Woodcutting) ?? 0;
        }

        // The cook's watch over the fire, 1 when the cook is unknown.
        static float Watch(ulong actor) => SkillWorld.On && actor != 0 && SkillWorld.Book.Has(actor) ? (float)SkillEffects.CookWatch(SkillWorld.Book.Of(actor).Level(SkillId.Cooking)) : 1f;

        // Food crossing a doneness stage teaches cooking: done pays more for more pieces, up
        // to double; burnt pays its own rate; the first stage pays nothing.
        public static void Cooked(ulong cook, Doneness stage, int count)
        {
            if (!SkillWorld.On || cook == 0 || !Authority.Decides || stage == Doneness.Underdone) return;
            var s = SlotOf(cook);
            if (s == null) return;
            // The done multiplier is 1 + 0.25 per extra piece, capped at 2: 1 piece gives 1, 3
            // pieces give 1.5, and 5 or more give 2.
            double amount = stage == Doneness.Done ? SkillWorld.Base("cookDone") * Math.Min(2.0, 1 + 0.25 * (count - 1)) : SkillWorld.Base("cookBurnt");
            SkillWorld.Practise(s, SkillId.Cooking, amount);
        }

        public static PlayerSlot SlotOf(ulong actor)
        {
            var all = Roster.All;
            for (int i = 0; i < all.Count; i++) if (all[i] != null && SkillWorld.ActorOf(all[i]) == actor) return all[i];
            // Online, an actor with no matching slot gets null; the local fallback applies only
            // offline.
            return Authority.Online || Roster.Local == null || actor != Stations.ActorIds.Of(Roster.Local.Account) ? null : Roster.Local;   // offline: the local slot by its account's actor id
        }
    }
}
