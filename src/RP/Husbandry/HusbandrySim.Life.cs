/*
 * Moves the herds and pens through game time and settles everything that happens to a beast. Step
 * wears bedding in each pen. It then walks a copy of the animal list to add muck and settle needs,
 * which covers eating, drinking, comfort, health and fattening. Next it runs Dawn once for each
 * day boundary crossed, where eggs are laid and conception is rolled. Last come births and growing
 * up. Random outcomes come from Roll, seeded by world seed, animal id, day and a purpose number,
 * so results depend only on the clock and seeds. Death, rotting, kill and harm outcomes, product
 * timing and experience grants are kept here as well.
 */
using System.Collections.Generic;
using RP.Items;
using RP.Skills;
using RP.Util;

namespace RP.Husbandry
{
    public sealed partial class HusbandrySim
    {
        private void Step(double t0, double t1, HusbandryEnv env)
        {
            // Converts the span from minutes to hours for the per-hour rates; a full 15-minute
            // step gives 0.25.
            double h = (t1 - t0) / 60.0;
            // Night and rain are sampled once, at the middle of the span, and hold for the whole
            // step.
            double mid = (t0 + t1) * 0.5;
            bool night = env.IsNight != null ? env.IsNight(mid) : HusbandryEnv.DefaultNight(mid);
            bool rain = env.IsRaining != null && env.IsRaining(mid);

            // straw is worked off whether anyone is there to see it
            for (int i = 0; i < _penList.Count; i++) UseBedding(_penList[i], t1 - t0);

            // The walk runs over a copy because Die inside Needs can Drop a beast from _list while
            // the loop is running.
            _scratch.Clear();
            _scratch.AddRange(_list);
            for (int i = 0; i < _scratch.Count; i++)
            {
                AnimalRecord a = _scratch[i];
                if (!a.Alive) continue;
                // Pen may be null for an unknown pen id; Foul and Needs both allow for that.
                PenRecord p = Pen(a.Pen);
                // every living beast fouls its pen a little
                Foul(p, h);
                Needs(a, p, h, night, rain, AnyOwnerOnline(a, env.IsOnline), t1);
            }

            // once per game-day, at the configured minute of the day, for every day boundary the
            // span crosses. A span that stays inside one day never reaches this at all, which is
            // what keeps stepping in pieces the same as stepping at once, and what makes the
            // laying depend on the clock and the seeds and nothing else.
            double roll = Config.RollAtMinuteOfDay;
            // Day indexes are counted from the roll minute. Example: roll 360, t0 1400, t1 1800
            // gives firstDay floor(1040/1440)=0 and lastDay floor(1440/1440)=1, so Dawn(1, 1800)
            // runs. A boundary landing exactly on t1 runs in this span, and the next span starting
            // at 1800 begins at day 2, so it never runs twice.
            long firstDay = (long)System.Math.Floor((t0 - roll) / 1440.0);
            long lastDay = (long)System.Math.Floor((t1 - roll) / 1440.0);
            for (long d = firstDay + 1; d <= lastDay; d++) Dawn((int)d, d * 1440.0 + roll);

            // birth and growing up come after the day's rolls
            _scratch.Clear();
            _scratch.AddRange(_list);
            for (int i = 0; i < _scratch.Count; i++)
            {
                AnimalRecord a = _scratch[i];
                if (!a.Alive) continue;
                // Newborns made by Birth join _list but not this copy, so they are not looked at
                // again until the next step.
                if (a.Carrying && a.DueAt <= t1) Birth(a, t1);

                // growing up only where the environment allows it
                KindDef k = Config.Kind(a.Kind);
                // Age is measured in minutes since BornAt against AdultAfterDays; growing also
                // needs the environment's Grows flag.
                if (env != null && env.Grows && k != null && k.Young && t1 - a.BornAt >= Config.AdultAfterDays * 1440.0) Grow(a, k);
            }
        }

        // ---- bedding -------------------------------------------------------

        void UseBedding(PenRecord p, double minutes)
        {
            // A pen with no unit in use and none in stock has nothing to wear.
            if (p.Bedding <= 0 && p.BeddingLeft <= 0) return;
            // Time comes off the unit in use, and spent units are replaced from stock. Example: 10
            // minutes left, 2 in stock, a 15-minute span, 100 minutes per unit gives -5, then 1 in
            // stock and 95 left.
            p.BeddingLeft -= minutes;
            while (p.BeddingLeft <= 0 && p.Bedding > 0)
            {
                p.Bedding--;
                p.BeddingLeft += Config.BeddingMinutesPerUnit;
            }
            // Changed is raised only when the bedding runs out completely, not each time a unit is
            // drawn.
            if (p.BeddingLeft < 0)
            {
                p.BeddingLeft = 0;
                Changed(CareTarget.PenOf(p.Id));
            }
        }

        /// <summary>
        /// Counts as bedded while a unit is in use or any remain in stock.
        /// </summary>
        bool Bedded(PenRecord p) => p != null && (p.Bedding > 0 || p.BeddingLeft > 0);

        // ---- muck ----------------------------------------------------------

        void Foul(PenRecord p, double hours)
        {
            // Muck stops at 100, and a zero or negative rate leaves the pen untouched.
            if (p == null || p.Muck >= 100.0 || Config.MuckPerBeastHour <= 0) return;
            // Muck is grouped in buckets of ten. Example: 19.5 plus 1 becomes 20.5, the bucket
            // moves from 1 to 2, and Changed fires.
            int old = (int)(p.Muck / 10.0);
            p.Muck = System.Math.Min(100.0, p.Muck + Config.MuckPerBeastHour * hours);

            // one Changed per ten units of muck, not one for every small rise
            if ((int)(p.Muck / 10.0) != old) Changed(CareTarget.PenOf(p.Id));
        }

        /// <summary>
        /// Hunger, thirst and comfort each run from 0 to 100. Eating and drinking raise them and 0
        /// means starving. The per-hour rates are added as configured, so their signs decide which
        /// way a meter drifts.
        /// </summary>
        void Needs(AnimalRecord a, PenRecord pen, double hours, bool night, bool rain, bool ownersOnline, double now)
        {
            SpeciesDef sp = SpeciesOf(a);
            if (sp == null) return;

            // Keeps the starting values for the offline floor and for the whole-point change test
            // at the end.
            double hungerBefore = a.Hunger, thirstBefore = a.Thirst, comfortBefore = a.Comfort;
            a.Hunger += sp.HungerPerHour * hours;
            // Grazing on a pasture pen in daylight adds GrazeDay on top of the species rate.
            if (pen != null && pen.Pasture && sp.Grazes && !night) a.Hunger += Config.GrazeDay * hours;
            a.Thirst += Config.Thirst * hours;

            // at night a pen under a roof is far better than standing out in the dark, and a
            // bedded one is better again
            bool roof = pen != null && pen.Shelter;
            // At night a roofed pen gives ShelterComfort, plus BeddingComfort while bedded. An
            // open pen gives NightOutsideComfort instead.
            if (night) a.Comfort += (roof ? Config.ShelterComfort + (Bedded(pen) ? Config.BeddingComfort : 0.0) : Config.NightOutsideComfort) * hours;
            if (rain && !roof) a.Comfort += Config.RainComfort * hours;
            if (pen != null && pen.Muck >= Config.MuckComfortAbove) a.Comfort += Config.MuckComfort * hours;

            if (pen != null)
            {
                // eat up to three times while hungry, or until nothing is left
                for (int i = 0; i < 3 && a.Hunger < Config.EatBelow; i++)
                {
                    if (!Eat(a, pen, sp)) break;
                }

                // At most one drink per step, taking one unit of the pen's water.
                if (a.Thirst < Config.DrinkBelow && pen.Water > 0)
                {
                    pen.Water--;
                    a.Thirst += Config.DrinkRestores;
                    Emit(new HusbandryEvent { Kind = HusbandryEventKind.Drank, Animal = a.Id, Pen = pen.Id, Owner = a.Owner });
                    Changed(CareTarget.PenOf(pen.Id));
                }
            }

            // Clamping comes before the offline floor, so the floor is applied to values already
            // in the 0..100 range.
            a.Hunger = Clamp(a.Hunger);
            a.Thirst = Clamp(a.Thirst);
            a.Comfort = Clamp(a.Comfort);

            // With no owner online, a falling meter is held at the lower of its previous value and
            // OfflineFloor. Rises are unaffected.
            if (!ownersOnline)
            {
                a.Hunger = Floor(a.Hunger, hungerBefore);
                a.Thirst = Floor(a.Thirst, thirstBefore);
                a.Comfort = Floor(a.Comfort, comfortBefore);
            }

            // Starvation harms health only while an owner is online; AnyOwnerOnline also counts as
            // online when there is no presence callback.
            if (ownersOnline && (a.Hunger <= 0 || a.Thirst <= 0))
            {
                // The Starving event fires once, and Warned stays set until both meters climb back
                // above WarnAgainAbove.
                if (!a.Warned) { a.Warned = true; Emit(new HusbandryEvent { Kind = HusbandryEventKind.Starving, Animal = a.Id, Pen = a.Pen, Owner = a.Owner, Item = a.Kind }); }
                a.Health -= Config.StarvePerHour * hours;
                // The early return skips Fatten and the change check; Die raises its own events.
                if (a.Health <= 0) { a.Health = 0; Die(a, DeathCause.Starved, 0, now, null); return; }
            }
            else if (a.Condition >= Config.HealAbove && a.Health < 100)
            {
                // Healing happens only when the beast is not starving with an owner online and its
                // condition reaches HealAbove.
                a.Health = System.Math.Min(100, a.Health + Config.HealPerHour * hours);
            }
            if (a.Warned && a.Hunger > WarnAgainAbove && a.Thirst > WarnAgainAbove) a.Warned = false;

            Fatten(a, hours, ownersOnline);

            // Only whole-point crossings count: 50.9 to 51.1 raises Changed, while 50.1 to 50.9
            // does not.
            if ((int)hungerBefore != (int)a.Hunger || (int)thirstBefore != (int)a.Thirst || (int)comfortBefore != (int)a.Comfort)
                Changed(CareTarget.Animal(a.Id));
        }

        /// <summary>
        /// Example: before 50, now 30, OfflineFloor 40 gives 40. Before 35, now 20 gives 35, so a
        /// meter already under the floor cannot fall at all.
        /// </summary>
        double Floor(double now, double before) => now < before ? System.Math.Max(now, System.Math.Min(before, Config.OfflineFloor)) : now;

        static double Clamp(double v) => v < 0 ? 0 : (v > 100.0 ? 100.0 : v);

        /// feeds one beast once: points already opened for its species come first; otherwise
        /// one bundle comes off the pen's feed, and whatever of its points the beast does not
        /// want stays open for the species.
        bool Eat(AnimalRecord a, PenRecord pen, SpeciesDef sp)
        {
            // Wanted points are rounded up to whole points; a hunger of 97.2 wants 3.
            int want = (int)System.Math.Ceiling(100.0 - a.Hunger);
            if (want <= 0) return false;

            // Open keys read "item|species". The length check and the in-place ordinal compare
            // match the species part, and FeedKey confirms the item still feeds this species. The
            // first match in the dictionary's order is used.
            string openKey = null, openItem = null;
            int openLeft = 0;
            if (pen.Open.Count > 0)
            {
                foreach (System.Collections.Generic.KeyValuePair<string, int> kv in pen.Open)
                {
                    int cut = kv.Key.IndexOf('|');
                    if (kv.Value <= 0 || cut < 0 || kv.Key.Length - cut - 1 != sp.Id.Length) continue;
                    if (string.CompareOrdinal(kv.Key, cut + 1, sp.Id, 0, sp.Id.Length) != 0) continue;
                    string item = kv.Key.Substring(0, cut);
                    if (Config.FeedKey(item, sp.Id, Settings.IsFoodOrDrink) == null) continue;
                    openKey = kv.Key; openItem = item; openLeft = kv.Value;
                    break;
                }
            }

            if (openKey != null)
            {
                // Eats only what it wants from the open share, and the key goes once it is used
                // up.
                int now = System.Math.Min(openLeft, want);
                if (openLeft - now > 0) pen.Open[openKey] = openLeft - now;
                else pen.Open.Remove(openKey);
                Ate(a, pen, openItem, now);
                return true;
            }

            // Otherwise the first stocked feed that FeedKey maps for this species is chosen;
            // takeKey is the config key its points are looked up under.
            string take = null, takeKey = null;
            if (pen.Feed.Count > 0)
            {
                foreach (System.Collections.Generic.KeyValuePair<string, int> kv in pen.Feed)
                    if (kv.Value > 0 && (takeKey = Config.FeedKey(kv.Key, sp.Id, Settings.IsFoodOrDrink)) != null) { take = kv.Key; break; }
            }
            if (take == null) return false;

            // One bundle comes off, and an entry that reaches zero is removed.
            int left = pen.Feed[take] - 1;
            if (left > 0) pen.Feed[take] = left;
            else pen.Feed.Remove(take);

            // Example: 20 points a bundle times 3 shares is 60. A beast wanting 25 eats 25, and 35
            // go to the open "item|species" entry, added to any already there.
            int points = (int)System.Math.Round(Config.FeedPoints(takeKey, sp.Id) * Config.FeedShares(takeKey, sp.Id));
            int now2 = System.Math.Min(points, want);
            if (points - now2 > 0)
            {
                string o = take + "|" + sp.Id;
                pen.Open[o] = (pen.Open.TryGetValue(o, out int cur) ? cur : 0) + points - now2;
            }
            Ate(a, pen, take, now2);
            return true;
        }

        void Ate(AnimalRecord a, PenRecord pen, string item, double points)
        {
            // Hunger is not clamped here; Needs clamps it after eating.
            a.Hunger += points;
            Emit(new HusbandryEvent { Kind = HusbandryEventKind.Ate, Animal = a.Id, Pen = pen.Id, Owner = a.Owner, Item = item, Count = (int)System.Math.Round(points) });
            Changed(CareTarget.PenOf(pen.Id));
        }

        // ---- slow growth -----------------------------------------------------

        void Fatten(AnimalRecord a, double hours, bool ownersOnline)
        {
            // Only kinds with a fattening product and a positive ExtraPer, which is the minutes
            // per unit of extra meat, are fattened.
            ProductDef f = Config.FattenOf(KindOf(a));
            if (f == null || f.ExtraPer <= 0) return;
            double minutes = hours * 60;

            if (a.Condition < Config.ProductsNeedCondition)
            {
                // below condition the extra meat wastes away, but only while an owner is online
                if (!ownersOnline) return;
                // Below condition, fed time drains, and each time it goes negative one unit of
                // meat is lost and ExtraPer minutes are added back. Example: 10 fed, 15 elapsed,
                // ExtraPer 120 gives -5, then one less meat and 115.
                a.FedMinutes -= minutes;
                while (a.FedMinutes < 0 && a.ExtraMeat > 0) { a.ExtraMeat--; a.FedMinutes += f.ExtraPer; }
                if (a.FedMinutes < 0) a.FedMinutes = 0;
                return;
            }
            // Fattening needs the beast to be fed at least to EatBelow and still under the
            // product's maximum.
            if (a.Hunger < Config.EatBelow || a.ExtraMeat >= f.Max) return;

            a.FedMinutes += minutes;
            // Every ExtraPer fed minutes turns into one unit of meat, up to Max.
            while (a.FedMinutes >= f.ExtraPer && a.ExtraMeat < f.Max) { a.FedMinutes -= f.ExtraPer; a.ExtraMeat++; Changed(CareTarget.Animal(a.Id)); }
        }

        RpRandom Roll(AnimalRecord a, long day, int purpose)
        {
            // Each draw is fixed by animal, day and purpose: 1 is laying, 2 conception, 3 the
            // litter, 4 shearing and 5 plucking. Multiplying the day by 16 keeps purposes below 16
            // apart, and unchecked lets negative days wrap.
            return new RpRandom(RpRandom.Mix(RpRandom.Mix(Settings.WorldSeed ^ 0x4855_5342UL, a.Id), unchecked((ulong)(day * 16 + purpose))));
        }

        /// a carer's yield multiplier for their husbandry level
        public double Yield(ulong actor)
        {
            return SkillRules.HusbandryYieldMul(SkillOf(actor));
        }

        /// the actor's husbandry level, or 0 when no skills are tracked for them
        public int SkillOf(ulong actor)
        {
            // Gives 0 for actor 0, for no skill store, or for an actor the store does not know.
            return Settings.Skills == null || actor == 0 || !Settings.Skills.Has(actor)
                   ? 0 : Settings.Skills.Of(actor).Level(SkillId.Husbandry);
        }

        // ---- egg-laying ----------------------------------------------------

        void Dawn(int day, double at)
        {
            // Reuses _scratch; Step's first walk over it has finished by the time Dawn runs.
            _scratch.Clear();
            _scratch.AddRange(_list);
            for (int i = 0; i < _scratch.Count; i++)
            {
                AnimalRecord a = _scratch[i];
                if (!a.Alive) continue;
                KindDef k = KindOf(a);
                if (k == null) continue;

                PenRecord p = Pen(a.Pen);
                // Laying needs a known pen, but conception does not.
                if (p != null) LayEgg(a, k, p, day);
                Conceive(a, k, day, at);
            }
        }

        void LayEgg(AnimalRecord a, KindDef k, PenRecord pen, int day)
        {
            // Only egg products are rolled. A full nest, counted over all egg kinds together, or a
            // beast below ProductsNeedCondition lays nothing.
            ProductDef[] prods = Config.ProductArray(k);
            for (int i = 0; i < prods.Length; i++)
            {
                ProductDef p = prods[i];
                if (!p.IsEgg) continue;
                if (a.Condition < Config.ProductsNeedCondition) continue;

                // hunger never blocks laying; condition and a full nest do
                if (pen.Eggs >= Config.NestMost) continue;
                // Example: PerDayChance 0.8, condition 75 and an owner yield of 1.0 gives 0.6.
                double chance = p.PerDayChance * a.Condition / 100.0 * Yield(a.Owner);
                if (!Roll(a, day, 1).Chance(chance)) continue;

                pen.Nest[p.Gives] = (pen.Nest.TryGetValue(p.Gives, out int n) ? n : 0) + 1;
                Emit(new HusbandryEvent { Kind = HusbandryEventKind.Laid, Animal = a.Id, Pen = pen.Id, Owner = a.Owner, Item = p.Gives, Count = 1 });
                Changed(CareTarget.PenOf(pen.Id));
            }
        }

        // ---- breeding ------------------------------------------------------

        /// the first grown breeding male of the same species in a breeding female's pen, both in
        /// good enough condition; null when she cannot breed or there is none
        public AnimalRecord MateFor(AnimalRecord a)
        {
            // Returns the first match in id order, or null if the female cannot breed.
            KindDef k = KindOf(a);
            SpeciesDef sp = SpeciesOf(a);
            // She must be alive, adult, female, of a breeding kind, not already carrying, with a
            // young kind and a gestation set, and in breeding condition.
            if (k == null || sp == null || !a.Alive || k.Young || !a.Female || !k.Breeds || a.Carrying
                || string.IsNullOrEmpty(k.YoungKind) || sp.GestationDays <= 0 || a.Condition < Config.BreedMinCondition)
                return null;

            for (int i = 0; i < _list.Count; i++)
            {
                AnimalRecord b = _list[i];
                KindDef bk = KindOf(b);
                // The mate must be alive, in the same pen, male, adult, of a breeding kind and the
                // same species, and also in breeding condition.
                if (!b.Alive || b.Pen != a.Pen || b.Female || bk == null || bk.Young
                    || !bk.Breeds || bk.Species != k.Species || b.Condition < Config.BreedMinCondition)
                    continue;
                return b;
            }
            return null;
        }

        void Conceive(AnimalRecord a, KindDef k, int day, double at)
        {
            AnimalRecord bull = MateFor(a);
            if (bull == null) return;

            // room: carried young already count towards the caps, so two litters cannot land
            // together and put the pen over
            if (Room(a.Pen, a.Owner) <= 0) return;
            if (!Roll(a, day, 2).Chance(Config.ChancePerDay)) return;

            SpeciesDef sp = SpeciesOf(a);
            a.Carrying = true;
            a.Sire = bull.Id;
            // Due time counts from the dawn moment rather than the step end, so it is the same
            // however the clock was sliced. Example: at 1800 with 3 gestation days gives 6120.
            a.DueAt = at + sp.GestationDays * 1440.0;
            Emit(new HusbandryEvent { Kind = HusbandryEventKind.Conceived, Animal = a.Id, Pen = a.Pen, Owner = a.Owner, Value = (long)a.DueAt });
            Changed(CareTarget.Animal(a.Id));
        }

        void Birth(AnimalRecord mother, double now)
        {
            // Clearing Carrying first means Room counts the mother as one beast, not as her
            // reserved litter.
            mother.Carrying = false;
            KindDef k = KindOf(mother);
            SpeciesDef sp = SpeciesOf(mother);
            // The litter is rolled on the due day, not on the day the birth is handled.
            long day = (long)System.Math.Floor(mother.DueAt / 1440.0);
            RpRandom r = Roll(mother, day, 3);

            // Litter size is capped by the room left now; zero room gives no young, though Born is
            // still emitted.
            int n = System.Math.Min(r.Range(sp.LitterMin, sp.LitterMax + 1), Room(mother.Pen, mother.Owner));
            int lived = 0;
            for (int i = 0; i < n; i++)
            {
                bool female = r.Chance(0.5);
                string look = r.Chance(0.7) ? mother.Look : null;
                // Make skips the caps check; the cap was applied just above.
                AnimalRecord baby = Make(k.YoungKind, mother.Owner, mother.Pen, look, mother.Id, female);
                baby.BornAt = now;
                // Newborns start with needs no lower than their mother's or StartNeeds.
                baby.Hunger = System.Math.Max(mother.Hunger, Config.StartNeeds);
                baby.Thirst = System.Math.Max(mother.Thirst, Config.StartNeeds);
                baby.Comfort = System.Math.Max(mother.Comfort, Config.StartNeeds);
                lived++;
            }

            Emit(new HusbandryEvent { Kind = HusbandryEventKind.Born, Animal = mother.Id, Pen = mother.Pen, Owner = mother.Owner, Item = k.YoungKind, Count = lived });
            // Only the mother's owner gets experience, and only when at least one young was born.
            if (lived > 0) GiveXp(null, mother.Owner, "birth");
            Changed(CareTarget.Animal(mother.Id));
        }

        void Grow(AnimalRecord a, KindDef young)
        {
            // The adult kind depends on sex. If it is empty or unknown, the beast stays young and
            // is tried again each step.
            string adult = a.Female ? young.GrowsFemale : young.GrowsMale;
            if (string.IsNullOrEmpty(adult) || Config.Kind(adult) == null) return;
            a.Kind = adult;
            Emit(new HusbandryEvent { Kind = HusbandryEventKind.Grew, Animal = a.Id, Pen = a.Pen, Owner = a.Owner, Item = adult });
            Changed(CareTarget.Animal(a.Id));
        }

        // ---- death and butchery -----------------------------------------

        public bool LeavesCarcass(AnimalRecord a)
        {
            // a carcass stays while there is any dressing left to do
            return HasStage(a, DropStage.Skinned) || HasStage(a, DropStage.Butchered);
        }

        /// whether a beast can be dressed at a stage: the host's drop rules when there are any,
        /// otherwise fowl have no stages and pigs are not skinned.
        public bool HasStage(AnimalRecord a, DropStage stage)
        {
            // Without a kind there are no stages at all.
            KindDef k = KindOf(a);
            if (k == null) return false;
            if (Settings.Drops != null)
                return Settings.Drops.Has(a.Kind, a.Female && !k.Young, !a.Female && !k.Young, k.Young, stage);
            // Without host rules, fowl have no dressing stages and pigs are butchered but not
            // skinned.
            if (k.Body == "fowl") return false;
            return stage != DropStage.Skinned || k.Species != "pig";
        }

        void Die(AnimalRecord a, DeathCause cause, ulong by, double now, HusbandryOutcome o)
        {
            // Cancelling jobs on the beast means a pending Finish for it is turned away with
            // bad_ticket.
            CancelJobsAt(CareTarget.Animal(a.Id));
            a.Carrying = false;
            a.LedBy = 0;
            a.Cause = cause;
            a.DiedAt = now;
            a.KilledBy = by;
            a.Stage = AnimalStage.Carcass;
            // The cause goes into Value as its byte code.
            Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Died, Animal = a.Id, Pen = a.Pen, Owner = a.Owner, Actor = by, Value = (byte)cause, Item = a.Kind });

            // a beast with no dressing to give leaves nothing behind; otherwise the carcass
            // stays for somebody to dress
            if (!LeavesCarcass(a))
            {
                // With nothing to dress, Gone is emitted and the record is dropped at once; jobs
                // were already cancelled above.
                Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Gone, Animal = a.Id, Pen = a.Pen, Owner = a.Owner, Item = a.Kind });
                Drop(a.Id);
            }
            else Changed(CareTarget.Animal(a.Id));
        }

        void Rot(double now)
        {
            // Carcasses older than CarcassMinutes are collected first and removed after, because
            // Remove changes _list.
            _scratch.Clear();
            for (int i = 0; i < _list.Count; i++)
                if (!_list[i].Alive && now - _list[i].DiedAt >= Config.CarcassMinutes) _scratch.Add(_list[i]);

            for (int i = 0; i < _scratch.Count; i++)
            {
                AnimalRecord a = _scratch[i];
                Emit(new HusbandryEvent { Kind = HusbandryEventKind.Gone, Animal = a.Id, Pen = a.Pen, Owner = a.Owner, Item = a.Kind, Reason = "rotted" });
                Remove(a.Id);
            }
        }

        public HusbandryOutcome Killed(uint animal, ulong by)
        {
            var o = new HusbandryOutcome();
            AnimalRecord a = Animal(animal);
            if (a == null) return o.Deny("unknown", by, animal, 0U);
            if (!a.Alive) return o.Deny("dead", by, animal, 0U);

            // An unstarted clock counts as minute 0 for DiedAt.
            double now = double.IsNaN(_now) ? 0 : _now;
            ulong owner = a.Owner;
            // The kind's price becomes the Theft event's value.
            int price = KindOf(a)?.Price ?? 0;
            Die(a, DeathCause.Killed, by, now, o);
            // Killing counts as theft when the killer is known, does not keep the beast and is not
            // its owner.
            if (by != 0 && !Keeps(a, by) && owner != by)
                Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Theft, Animal = animal, Actor = by, Owner = owner, Value = price, Item = a.Kind });
            return o.Done();
        }

        public HusbandryOutcome Harmed(uint animal, ulong victim, int damage)
        {
            var o = new HusbandryOutcome();
            AnimalRecord a = Animal(animal);
            if (a == null) return o.Deny("unknown", victim, animal, 0U);
            // Harm is only reported; health is not changed here, and dead beasts are accepted too.
            Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Harmed, Animal = animal, Actor = victim, Owner = a.Owner, Value = damage, Item = a.Kind });
            return o.Done();
        }

        // ---- products ------------------------------------------------------

        public double Interval(ProductDef p, AnimalRecord a)
        {
            // t runs from 0 at ProductsNeedCondition to 1 at full condition, so the interval
            // shrinks from 2×Every to Every. Example: threshold 50 and condition 75 gives t 0.5
            // and Every/0.75.
            double t = System.Math.Max(0, System.Math.Min(1, (a.Condition - Config.ProductsNeedCondition) / (100.0 - Config.ProductsNeedCondition)));
            return p.Every / (0.5 + 0.5 * t);
        }

        public double LastOf(AnimalRecord a, ProductDef p)
        {
            // Any other product id gives NaN, which ReadyIn treats as ready at once.
            switch (p.Id)
            {
                case "fleece": return a.LastFleece;
                case "milk":   return a.LastMilk;
                case "feathers": return a.LastFeathers;
                default: return double.NaN;
            }
        }

        public double ReadyIn(AnimalRecord a, ProductDef p, double now)
        {
            // Dead beasts, products without a period and beasts below condition never become
            // ready.
            if (a == null || p == null || !a.Alive || p.Every <= 0) return double.PositiveInfinity;
            if (a.Condition < Config.ProductsNeedCondition) return double.PositiveInfinity;

            double last = LastOf(a, p);
            // A product never taken is ready now.
            if (double.IsNaN(last)) return 0;
            return System.Math.Max(0, last + Interval(p, a) - now);
        }

        public ProductDef Product(AnimalRecord a, string id)
        {
            // Matches the product by id among the beast's kind's products; null when there is
            // none.
            ProductDef[] prods = Config.ProductArray(KindOf(a));
            for (int i = 0; i < prods.Length; i++) if (prods[i].Id == id) return prods[i];
            return null;
        }

        public double SizeOf(KindDef k)
        {
            // The kind's price as a share of XpFullPrice, clamped to 0..1; with no kind or a
            // non-positive full price the share is 1.
            return k == null || Config.XpFullPrice <= 0 ? 1 : System.Math.Min(1, System.Math.Max(0, k.Price / Config.XpFullPrice));
        }

        void GiveXp(HusbandryOutcome o, ulong actor, string careAction, double times = 1, bool atLeastOne = false)
        {
            // Actor 0 earns nothing.
            if (actor == 0) return;

            // the config may name a job's experience row differently from the job itself
            string row = Config.Xp.TryGetValue(careAction, out string named) ? named : careAction;
            int amount = Settings.SkillRules?.XpFor(row) ?? 0;
            // times scales the base amount. Example: base 10 times 0.04 rounds to 0, and
            // atLeastOne lifts it to 1.
            int n = (int)System.Math.Round(amount * times);
            if (n <= 0 && atLeastOne && amount > 0) n = 1;
            if (n <= 0) return;
            // With no skill store nothing is added, but the Xp event is still emitted.
            Settings.Skills?.Of(actor).Add(SkillId.Husbandry, n);
            Emit(o, new HusbandryEvent { Kind = HusbandryEventKind.Xp, Actor = actor, Item = row, Count = n });
        }
    }
}
