/*
 * Turns a food entry and its fare byte, which packs a cook state and a keeping state, into menu
 * text, badges, a freshness stat, tinted icons and ground sprites. The two-argument Dress looks up
 * the entry and tag for a bag stack and hands them to the four-argument Dress, which draws on
 * Named, Described, BandWord and Keeps for its text and on Browned for its icon. GroundLook picks
 * a RoastLook stage for a piece on the ground and leaves the sprite to RoastLook.Of. Browned keeps
 * its results in the shared Tinted cache.
 */
using System.Collections.Generic;
using Core;
using Modes.Rp;
using RP.Glue;
using RP.Items;
using UI.Pixel;
using UnityEngine;

namespace RP.Camp
{
    /// <summary>The cookable, preservable goods: names, cards, wares sprites.</summary>
    public static class FoodCard
    {
        /// <summary>A kept piece is named for its keeping; a fresh one lays the cook in front of it.</summary>
        public static string Named(FoodEntry e, byte fare)
        {
            // Null means the view keeps its own name: the entry is not raw, or its id has no noun
            // in Nouns.
            if (e == null || !e.Raw || !Nouns.TryGetValue(e.Id, out string what)) return null;
            bool fish = e.Kind == FoodKind.Fish;
            // Keeping is checked before cooking, so a salted roast is named for the salt.
            switch (Fare.KeptOf(fare))
            {
                case Kept.Salted:  return (fish ? "Salted " : "Salt ") + what;
                case Kept.Smoked:  return "Smoked " + what;
                case Kept.Dried:   return "Dried " + what;
            }
            // Any cook other than Raw, underdone and burnt included, gets the Roast name; the
            // badges set in Dress tell those cooks apart.
            return Fare.CookOf(fare) == Cook.Raw ? null : (fish ? "Roasted " : "Roast ") + what;
        }

        /// <summary>
        /// Keeping wins over cooking here too, and Raw and Done both fall to the spit line. Dress
        /// only asks for this when Named gave a name, which rules out a raw piece that was never
        /// kept.
        /// </summary>
        public static string Described(byte fare)
        {
            return Fare.KeptOf(fare) switch
            {
                Kept.Salted => "Rubbed with salt and packed down, it keeps for weeks.",
                Kept.Smoked => "Hung in the smoke until it was dark and dry.",
                Kept.Dried => "Cut thin and dried hard.",
                _ => Fare.CookOf(fare) switch
                {
                    Cook.Underdone => "Taken off the spit too soon: still red inside.",
                    Cook.Burnt => "Left too long over the fire: black on the outside.",
                    _ => "Roasted on a spit over an open fire.",
                },
            };
        }

        public static string BandWord(FreshBand band, FoodKind kind)
        {
            // Every band past GoingOff reads as Spoiled, and only bread says Stale for the ageing
            // band.
            return band switch
            {
                FreshBand.Fresh => "Fresh",
                FreshBand.Ageing => kind == FoodKind.Bread ? "Stale" : "Not so fresh",
                FreshBand.GoingOff => "Going off",
                _ => "Spoiled",
            };
        }

        /// <summary>How long it will go on, said in hours, days or weeks.</summary>
        public static string Keeps(double minutes)
        {
            // The bands run 120 minutes, 20 hours, 36 hours, 21 days and 120 days. For example,
            // 5000 minutes is 3.47 days, which rounds to "about 3 days", and 40000 minutes is 3.97
            // weeks, which rounds to "about 4 weeks".
            if (minutes <= 0) return Loc.T("Spoiled");
            if (minutes < 120) return Loc.T("an hour or so");
            if (minutes < 1200) return Loc.F("about {0} hours", Mathf.RoundToInt((float)(minutes / 60.0)));
            if (minutes < 2160) return Loc.T("about a day");
            if (minutes < 30240) return Loc.F("about {0} days", Mathf.RoundToInt((float)(minutes / (24 * 60.0))));
            if (minutes < 172800) return Loc.F("about {0} weeks", Mathf.RoundToInt((float)(minutes / (7 * 24 * 60.0))));
            return Loc.T("months");
        }

        /// <summary>Dresses a menu view with the named cook, its state and its freshness.</summary>
        public static void Dress(ItemView view, Player.StackKey key)
        {
            if (view == null || key.IsNone || !Food.Active) return;
            string id = Food.IdOf(key.Item);
            // This group is set before the FoodBook lookup, so it holds even for ids with no food
            // entry.
            if (CampfireState.Lays(id) || id == "Salt" || id == "TallowCandle") view.Group = 1;
            var e = FoodBook.Of(id);
            // An id with no entry leaves the view untouched apart from the group.
            if (e != null) Dress(view, e, Food.TagOf(key), Campfires.Now);
        }

        public static void Dress(ItemView view, FoodEntry e, ItemTag tag, double now)
        {
            // A tag that is not food is read as fare 0.
            byte fare = tag.IsFood ? tag.Fare : (byte)0;
            string made = Named(e, fare);
            if (made != null)
            {
                view.Name = Loc.T(made);
                view.Description = Loc.T(Described(fare));
            }
            Cook cook = Fare.CookOf(fare);
            if (cook == Cook.Underdone) view.Badges.Add(Loc.T(Cook.Underdone.ToString()));
            else if (cook == Cook.Burnt) view.Badges.Add(Loc.T(Cook.Burnt.ToString()));
            // A piece without a food tag counts as fully fresh.
            float freshness = tag.IsFood ? Freshness.At(e, fare, tag.MadeAt, now) : 1f;
            FreshBand band = Freshness.Band(freshness);
            view.Badges.Add(Loc.T(BandWord(band, e.Kind)));
            var group = new StatGroup(Loc.T("Freshness"));
            // The remaining time is the full keeping span scaled by freshness. For example, a
            // 1440-minute span at 0.5 freshness leaves 720 minutes, shown as "about 12 hours".
            double left = tag.IsFood ? Freshness.Minutes(e, fare) * freshness : Freshness.Minutes(e, fare);
            // The last argument is 1 for Fresh, 0 for Ageing and -1 for every later band.
            group.Add(Loc.T("Keeps"), Keeps(left), freshness, null, band == FreshBand.Fresh ? 1 : band == FreshBand.Ageing ? 0 : -1);
            view.Groups.Add(group);
            // Fish is left out of this note, as is anything already cooked or kept.
            if (e.Raw && cook == Cook.Raw && Fare.KeptOf(fare) == Kept.Raw && e.Kind != FoodKind.Fish)
                view.Notes.Add(Loc.T("Roast it over a fire before it is eaten."));
            if (e.Raw && Cookery.Edible(e, fare)) view.Group = 1;
            // A cooked icon is browned by its cook even when it is spoiled; only an uncooked piece
            // takes the spoiled tint.
            if (e.Raw && cook != Cook.Raw) view.Icon = Browned(view.Icon, cook);
            else if (band == FreshBand.Spoiled) view.Icon = Browned(view.Icon, Cook.Spoiled);
        }

        /// <summary>
        /// Only the ids listed here get a cooked or kept name from Named.
        /// </summary>
        static readonly Dictionary<string, string> Nouns = new()
        {
            { "Beef", "beef" }, { "Pork", "pork" }, { "Mutton", "mutton" },
            { "GoatMeat", "goat" }, { "VenisonHaunch", "haunch of venison" }, { "RawBoarHam", "boar ham" },
            { "HareCarcass", "hare" }, { "DeadHen", "hen" }, { "DeadDuck", "duck" }, { "DeadGoose", "goose" },
            { "HazelGrouse", "hazel grouse" }, { "PartridgeBrace", "partridges" },
            { "FreshFish", "trout" }, { "Grayling", "grayling" }, { "Barbel", "barbel" },
            { "Burbot", "burbot" }, { "Pike", "pike" }, { "PondCarp", "carp" },
            { "CatfishCut", "catfish steak" }, { "RoachOnWithy", "roach" },
        };

        // The menu keeps the recipe's pixel art and lays the state over it: the cook is read from
        // what it carries rather than from a second drawing.
        static readonly Dictionary<(PixelPaint, Cook), PixelPaint> Tinted
            = new Dictionary<(PixelPaint, Cook), PixelPaint>();

        /// <summary>What the piece laid on the ground looks like: underdone, roasted, burnt,
        /// smoked or spoiled. Null when there is nothing to change.</summary>
        public static Sprite GroundLook(Player.ItemData item, Net.Wire.InstanceId inst)
        {
            FoodEntry e = Food.EntryOf(item);
            if (e == null || inst.IsNone || item == null) return null;
            RP.Items.ItemTag tag = Net.Items.Instances.TagOf(inst);
            if (!tag.IsFood) return null;
            // A spoiled piece, judged at freshness 0 or below, shows as spoiled whatever its cook,
            // even when it is not raw. A non-raw piece that has not spoiled keeps its own sprite.
            RoastLook.Stage? stage = Freshness.At(e, tag.Fare, tag.MadeAt, Campfires.Now) <= 0
                                     ? RoastLook.Stage.Spoiled
                 : !e.Raw ? (RoastLook.Stage?)null
                 : Fare.CookOf(tag.Fare) switch
                 {
                     Cook.Underdone => (RoastLook.Stage?)RoastLook.Stage.Underdone,
                     Cook.Done      => (RoastLook.Stage?)RoastLook.Stage.Done,
                     Cook.Burnt     => (RoastLook.Stage?)RoastLook.Stage.Burnt,
                     // Not roasted, but a smoked piece lies there looking smoked.
                     _ => Fare.KeptOf(tag.Fare) == Kept.Smoked ? (RoastLook.Stage?)RoastLook.Stage.Smoked : null,
                 };
            // A null stage means nothing changes, and the caller gets null.
            return stage == null ? null : RoastLook.Of(item.GroundSprite, stage.Value);
        }

        /// <summary>The same picture browned by the cook, so raw meat and a steak on the grill
        /// read as the same kind of food rather than as two objects.</summary>
        static PixelPaint Browned(PixelPaint icon, Cook cook)
        {
            if (icon == null) return null;
            // Results are cached per icon and cook, so redrawing a menu reuses the painted copy.
            if (Tinted.TryGetValue((icon, cook), out var done)) return done;
            // The whole cache is dropped once it holds more than 256 entries, which keeps it from
            // growing without end.
            if (Tinted.Count > 256) Tinted.Clear();
            Color tint = cook switch
            {
                Cook.Underdone => new Color(0.86f, 0.62f, 0.52f),
                Cook.Burnt => new Color(0.30f, 0.22f, 0.17f),
                Cook.Spoiled => new Color(0.55f, 0.6f, 0.42f),
                _ => new Color(0.74f, 0.50f, 0.30f),
            };
            var painted = new PixelPaint(icon.W, icon.H);
            for (int i = 0; i < icon.Px.Length; i++)
            {
                Color32 c = icon.Px[i];
                // Transparent pixels are skipped and left as the new paint holds them.
                if (c.a == 0) continue;
                // Raw and Done both map to the Done stage.
                var stage = cook switch
                {
                    Cook.Underdone => RoastLook.Stage.Underdone,
                    Cook.Burnt => RoastLook.Stage.Burnt,
                    Cook.Spoiled => RoastLook.Stage.Spoiled,
                    _ => RoastLook.Stage.Done,
                };
                // RoastLook.Recolour keeps each pixel's alpha and its light and shade.
                painted.Px[i] = RoastLook.Recolour(c, stage);
            }
            Tinted[(icon, cook)] = painted;
            return painted;
        }
    }
}
