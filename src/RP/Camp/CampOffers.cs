/*
 * Works out which chores a fire, candle or hearth offers to one actor, runs the chore they pick,
 * and describes the fire when looked at. For fills a caller-supplied list from the fire's fuel,
 * burning state, spit, pot and rack and from what the actor's bag holds. Each offer carries a
 * localised label, a duration and the reason it cannot yet be done. Do wraps the worker's
 * inventory in a CampBag and hands the chore to the shared Campfires.Book, reading the current
 * time and rain from Campfires. After the chore it broadcasts the fire, credits the cook for food
 * taken off it, and reports theft when the food belonged to another body.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using RP.Camp;
using RP.Glue;
using RP.Items;
using RP.Skills.Glue;
using Law;
using Net;
using Player;
using Work;
using Work.Glue;

namespace RP.Camp
{
    // What one fire offers anyone walking to it, and what doing one does.
    // Food that another body put over the coals can be taken, but taking
    // it is theft.
    public static class CampOffers
    {
        // How close a body has to stand to use the fire.
        public const float Reach = 2.6f;

        /// <summary>
        /// Looks the id up in the item registry and returns its localised name; an unknown id comes
        /// back unchanged, so a label still shows something.
        /// </summary>
        public static string NameOf(string id)
        {
            var d = RpItemRegistry.Item(id);
            return d != null ? Core.Loc.T(d.ItemName) : id;
        }

        /// <summary>
        /// Lowercases only the first character so a name fits mid-sentence, for example "Firewood"
        /// becomes "firewood"; null or empty input is returned unchanged.
        /// </summary>
        static string Lower(string s)
            => string.IsNullOrEmpty(s) ? s : char.ToLowerInvariant(s[0]) + s.Substring(1);

        // One line of the fire's menu, localised, with what is missing
        // appended.
        static ChoreOffer Offer(ChoreKind kind, string item, float seconds,
                                string label, string missing = null,
                                bool theft = false)
        {
            // The label is localised before the item name goes in, so the translated text supplies
            // the "{0}" slot.
            string txt = Core.Loc.T(label);
            // Fills the slot only when an item is given and the slot is present, so "Put {0} on
            // the fire" with "Firewood" gives "Put firewood on the fire".
            if (item != null && txt.Contains("{0}"))
                txt = string.Format(txt, Lower(NameOf(item)));
            // Appends the missing reason after " - " with its first letter lowered and trailing
            // full stops trimmed, for example "Put beef in the pot - you need a pot".
            if (missing != null) txt = txt + " - " + Lower(Core.Loc.T(missing)).TrimEnd('.');
            // Label holds the display text, and Missing keeps the untranslated key that the caller
            // can test for null.
            return new ChoreOffer
            {
                Kind = kind, Item = item, Seconds = seconds,
                Missing = missing, Label = txt, Theft = theft,
            };
        }

        /// <summary>
        /// Clears the list first so the caller can reuse it, and leaves it empty when there is no
        /// fire or no bag. The order of the Add calls below is the order of the menu.
        /// </summary>
        public static void For(CampfireState f, IFoodBag bag, ulong actor,
                               double now, float rain, List<ChoreOffer> into)
        {
            into.Clear();
            if (f == null || bag == null) return;
            // Fuel and the burning state are read once at 'now', and every choice below uses these
            // two values.
            double fuel = f.FuelAt(now);
            bool lit = f.Burning(now);

            // A candle is lit, snuffed or taken; nothing else is done with it.
            if (f.IsCandle)
            {
                // A lit candle can only be snuffed. An unlit candle can be lit only while it still
                // has fuel, and the return below keeps any cooking offer away from a candle.
                if (lit)
                    into.Add(Offer(ChoreKind.Douse, null, 0.8f, "Snuff it"));
                else if (fuel > 0d)
                {
                    // LightKit returns what the bag lacks for lighting and gives back the prop
                    // whose key sets the time. A reason from the fire itself takes priority over
                    // the kit reason because of the ??.
                    string lack = CampBook.LightKit(bag, out string prop, out _);
                    into.Add(Offer(ChoreKind.Light, null,
                                   CampBook.LightSeconds(prop), "Light the candle",
                                   f.CannotLight(now, rain) ?? lack));
                }
                // Taking the candle is offered whether or not it is lit.
                into.Add(Offer(ChoreKind.KickOut, null, 0.8f, "Take the candle"));
                return;
            }

            // A hearth is the wall's to light and feed.
            if (!f.IsHearth)
            {
                // Hearths skip lighting, stoking and ringing here, and also skip the douse and
                // kick offers at the end.
                if (!lit && fuel > 0d)
                {
                    string lack = CampBook.LightKit(bag, out string propKey, out _);
                    into.Add(Offer(ChoreKind.Light, null,
                                   CampBook.LightSeconds(propKey), "Light the fire",
                                   f.CannotLight(now, rain) ?? lack));
                }
                // Stoking is offered only below 599 fuel, once for each kind of wood in the bag,
                // in the order of Woods.
                if (fuel < 599d)
                    foreach (string wood in Woods)
                        if (((IItemStore)bag).Count(wood) > 0)
                            into.Add(Offer(ChoreKind.Stoke, wood, 1.5f,
                                           "Put {0} on the fire"));
                // The ring offer stays on the menu with fewer than six stones and carries a
                // missing reason; it disappears once the fire has a ring.
                if (!f.Ring)
                    into.Add(Offer(ChoreKind.RingStones, null, 6f,
                                   "Ring it with stones",
                                   ((IItemStore)bag).Count("Stone") >= 6
                                       ? null : "You need six stones for a ring."));
            }

            // What is over the coals is offered before anything is put on;
            // taking what another body put there is theft.
            if (f.Spit != null)
                into.Add(Offer(ChoreKind.TakeOff, f.Spit.Item, 1.2f,
                               "Take the roast off", theft: Theirs(f.Spit, actor)));
            else if (lit)
            {
                // The spit tool is checked once for every food. Without a willow rod or gridiron,
                // each roastable raw food is still listed but flagged.
                bool spit = bag.HasTool("WillowWithies") || bag.HasTool("Gridiron");
                foreach (var fd in FoodBook.All)
                    if (fd.Roasts && CampBook.RawCount(bag, fd.Id) > 0)
                        into.Add(Offer(ChoreKind.Roast, fd.Id, 2f, "Roast {0}",
                                       spit ? null : "You need a willow rod or a gridiron for a spit."));
            }

            // Ladling is offered whenever the pot holds anything, even on a cold fire, and is
            // marked as theft when another body filled it.
            if (f.Pot != null && f.Pot.In.Count > 0)
                into.Add(Offer(ChoreKind.Ladle, f.Pot.Item, 2f,
                               "Ladle out the pottage", theft: Theirs(f.Pot, actor)));

            // The pot takes food while the fire burns and it is not full.
            if (lit && (f.Pot == null || Held(f.Pot) < 6))
            {
                // The reason is picked in order: with a pot already on the fire nothing is
                // missing, otherwise a pot, then water. Both count as present if held as items or
                // as tools.
                string missing = f.Pot != null ? null
                    : !Any(bag, CampBook.Pots) ? "You need a pot."
                    : !Any(bag, CampBook.Water) ? "You need water for the pot."
                    : null;
                // Only foods with portions qualify, so the rye, wheat and flour entries in
                // FoodBook never appear. A raw food also needs a raw piece in the bag.
                foreach (var fd in FoodBook.All)
                    if (fd.Portions > 0 && ((IItemStore)bag).Count(fd.Id) > 0 &&
                        (!fd.Raw || CampBook.RawCount(bag, fd.Id) > 0))
                        into.Add(Offer(ChoreKind.Pot, fd.Id, 1.5f,
                                       "Put {0} in the pot", missing));
            }

            // Taking down from the rack works like the spit and pot: it is offered whenever the
            // rack holds something, with the theft flag for another body's food.
            if (f.Rack != null)
                into.Add(Offer(ChoreKind.TakeDown, f.Rack.Item, 1.5f,
                               "Take it down from the smoke", theft: Theirs(f.Rack, actor)));
            // Hanging needs a lit fire and a rack under six. A rack that already holds a food only
            // takes more of that same food.
            if (lit && (f.Rack == null || f.Rack.Count < 6))
                foreach (var fd in FoodBook.All)
                    if ((fd.Raw || fd.SmokesInto != null) &&
                        (f.Rack == null || f.Rack.Item == fd.Id) &&
                        CampBook.RawCount(bag, fd.Id) > 0)
                        into.Add(Offer(ChoreKind.Hang, fd.Id, 2f, "Hang {0} in the smoke"));

            // Non-hearth fires that are lit or still have fuel can be doused or kicked out.
            // Dousing shows the pot's water message when no water is held.
            if (!f.IsHearth && (lit || fuel > 0d))
            {
                into.Add(Offer(ChoreKind.Douse, null, 2.5f, "Douse it",
                               Any(bag, CampBook.Water) ? null : "You need water for the pot."));
                into.Add(Offer(ChoreKind.KickOut, null, 2f, "Kick it out"));
            }
        }

        /// <summary>
        /// Food with no owner (0), or an actor of 0, is never counted as theft here; the owner and
        /// actor must both be set and differ.
        /// </summary>
        static bool Theirs(CampCooking c, ulong actor)
            => c != null && c.Owner != 0 && actor != 0 && c.Owner != actor;

        /// <summary>
        /// Sums the counts of every entry, so fullness is total portions, not kinds: entries of 2
        /// and 3 give 5, which is still under 6.
        /// </summary>
        static int Held(CampCooking pot)
        {
            int n = 0;
            foreach (var x in pot.In) n += x.Count;
            return n;
        }

        /// <summary>
        /// True as soon as any listed id is held either as a counted item or as a tool.
        /// </summary>
        static bool Any(IFoodBag bag, string[] ids)
        {
            foreach (string id in ids)
                if (((IItemStore)bag).Count(id) > 0 || bag.HasTool(id)) return true;
            return false;
        }

        // What a look at the fire says.
        public static string Looked(CampfireState f, double now)
        {
            // Fuel divided by BurnRate and then by 60 gives the hours shown, rounded. For example,
            // fuel 300 at rate 1 gives 5 hours; anything that rounds to 0 reads "Burning low.".
            if (f == null) return null;
            double fuel = f.FuelAt(now);
            if (f.Burning(now))
            {
                int hours = (int)System.Math.Round(fuel / f.BurnRate / 60d);
                return hours > 0
                    ? hours == 1
                        ? Core.Loc.T("Burning - wood for about an hour.")
                        : Core.Loc.F("Burning - wood for about {0} hours.", hours)
                    : Core.Loc.T("Burning low.");
            }
            // An unlit fire with fuel reads as wet once Wet passes 0.5; without fuel it is ashes.
            return fuel > 0d
                ? Core.Loc.T(f.Wet > 0.5f ? "Laid, and wet through." : "Laid, not lit.")
                : Core.Loc.T("Ashes.");
        }

        // Doing it. Returns why it could not be done, or null; what is said
        // of a portion taken off the fire comes back in 'said'.
        public static string Do(Character worker, CampfireState f, ChoreKind kind,
                                string item, out string said)
        {
            // Cleared first so every early return leaves 'said' null.
            said = null;
            var inv = worker != null ? worker.GetComponentInChildren<CharacterInventory>() : null;
            // Without an inventory or a fire the chore fails at once with this reason.
            if (inv == null || f == null) return "Something is already on it.";
            var bag = new CampBag(inv);
            var book = Campfires.Book;
            // Actor, time and rain are read once, so every step of this chore uses the same
            // values.
            ulong actor = Dressing.ActorOf(worker);
            double now = Campfires.Now;
            float rain = Campfires.Rain;

            // Holds the rack, pot or spit reference from before the chore runs; the skill credit
            // and theft report below use it.
            var contents = kind == ChoreKind.TakeDown ? f.Rack
                         : kind == ChoreKind.Ladle ? f.Pot
                         : kind == ChoreKind.TakeOff ? f.Spit : null;
            string reason;
            switch (kind)
            {
                case ChoreKind.Light: reason = book.Light(f, bag, now, rain); break;
                case ChoreKind.Stoke: reason = book.Feed(f, bag, item, now, rain); break;
                case ChoreKind.RingStones: reason = book.Ring(f, bag, now); break;
                case ChoreKind.Douse:
                    // A candle is only snuffed.
                    if (f.IsCandle)
                    {
                        // Settle runs before the lit flag drops, so it works with the candle as
                        // still lit up to 'now'.
                        f.Settle(now);
                        f.Lit = false;
                        f.OutAt = now;
                        reason = null;
                        break;
                    }
                    reason = book.Douse(f, bag, now);
                    break;
                case ChoreKind.KickOut:
                    if (f.IsCandle)
                    {
                        // When the candle is taken, the fire is forgotten and the method returns
                        // at once, skipping the broadcast, skill and theft steps.
                        reason = book.TakeCandle(f, bag, now);
                        if (reason != null) break;
                        Campfires.Forget(f.Id);
                        return null;
                    }
                    reason = book.Kick(f, now);
                    break;
                case ChoreKind.Roast:
                    // Roasting, potting and hanging check the fire again, since the menu may have
                    // been built while it was still burning.
                    reason = f.Burning(now) ? book.PutOnSpit(f, bag, actor, item, now) : "The fire is not lit.";
                    break;
                case ChoreKind.Pot:
                    reason = f.Burning(now) ? book.PutInPot(f, bag, actor, item, now) : "The fire is not lit.";
                    break;
                case ChoreKind.Hang:
                    reason = f.Burning(now) ? book.Hang(f, bag, actor, item, now) : "The fire is not lit.";
                    break;
                case ChoreKind.TakeOff:
                    reason = book.TakeOffSpit(f, bag, now, out var doneFood);
                    // Something is said only on success, and Stage gives nothing for food that is
                    // done right.
                    said = reason == null ? Stage(doneFood) : null;
                    break;
                case ChoreKind.Ladle:
                    reason = book.LadleOut(f, bag, now, out var doneSoup, out _, out _);
                    said = reason == null ? Stage(doneSoup) : null;
                    break;
                case ChoreKind.TakeDown:
                    reason = book.TakeDown(f, bag, now, out bool smoked);
                    // A rack item taken before its smoking finished still comes down, with this
                    // remark.
                    said = reason == null && !smoked ? "It has not had its time in the smoke." : null;
                    break;
                default: reason = "Something is already on it."; break;
            }
            // The fire is broadcast after any success, and after taking off or ladling even when
            // they fail.
            bool post = reason == null || kind == ChoreKind.TakeOff || kind == ChoreKind.Ladle;
            if (post) Campfires.Tell(f);
            // Food taken off the fire counts to its cook.
            if (reason == null && contents != null &&
                (kind == ChoreKind.TakeOff || kind == ChoreKind.Ladle))
                SkillCrafts.Cooked(contents.Owner, Cookery.Stage(contents.Done), contents.Count);
            // Applies to any chore that held contents, rack included. Unlike Theirs, an actor of 0
            // still reports theft when the food has an owner.
            if (reason == null && contents != null && contents.Owner != 0 && contents.Owner != actor)
                Justice.Report(Offence.Theft, worker, BodyOf(contents.Owner),
                    new Vector2(f.X, f.Y), 4, null);
            return reason;
        }

        // The body that wears this actor id, among the roster's players and
        // the local one.
        public static Character BodyOf(ulong actor)
        {
            // Owner 0 means no body. The roster is searched before the local player.
            if (actor == 0) return null;
            foreach (var p in Roster.All)
                if (p?.Body != null && Dressing.ActorOf(p.Body) == actor) return p.Body;
            var me = Roster.Local?.Body;
            return me != null && Dressing.ActorOf(me) == actor ? me : null;
        }

        // What is said of a portion taken off the fire; nothing when it is
        // done right.
        static string Stage(Doneness d)
        {
            // Underdone, burnt and raw get a remark; every other doneness returns null.
            switch (d)
            {
                case Doneness.Underdone: return "It is still half raw.";
                case Doneness.Burnt: return "It is burnt.";
                case Doneness.Raw: return "It had hardly been over the fire.";
                default: return null;
            }
        }

        /// <summary>
        /// Fuel ids that can be stoked, in the order their offers appear.
        /// </summary>
        static readonly string[] Woods = { "Firewood", "Brushwood", "Log", "OakLog", "FirLog", "Charcoal" };
    }
}
