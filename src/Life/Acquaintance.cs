/*
 * Records how each NPC person knows each player account, in one shared AcquaintanceBook. It
 * answers standing, goodwill, name and wronged queries from that book. Dealings come from direct
 * calls such as Met, Traded and Gave, and from two events hooked at boot. A crime against a living
 * NPC is noted as a wrong; against a dead NPC it is noted for the victim's kin. A player hitting
 * an NPC's target counts as help to that NPC and to nearby witnesses if the target falls. Every
 * path does nothing unless the reputation system is on. The book is saved through a store section
 * and pruned at most every 120 seconds.
 */
using System;
using System.Collections.Generic;
using Law;
using Net.Npcs;
using Player;
using UnityEngine;

namespace Life
{
    public static class Acquaintance
    {
        public static readonly AcquaintanceBook Book = new AcquaintanceBook();

        public static bool On => Law.Reputation.On;

        /// <summary>
        /// Time of the last help note per helper and player, used to throttle repeated hits.
        /// </summary>
        private static readonly Dictionary<(Character helper, Character wronged), float> LastHelp =
            new Dictionary<(Character, Character), float>();

        /// <summary>
        /// Cache of tell minutes per village name; it also caches the default for names that match
        /// no village.
        /// </summary>
        private static readonly Dictionary<string, double> TellOf = new Dictionary<string, double>();
        /// <summary>
        /// Reused scratch lists, cleared after each use.
        /// </summary>
        private static readonly List<Character> Near = new List<Character>();
        private static readonly List<string> Kin = new List<string>();
        private static float _nextPrune;

        /// <summary>
        /// Runtime persons, with the "rt:" key prefix, mapped to their NPC so Pruning can forget
        /// those whose object has become null.
        /// </summary>
        private static readonly Dictionary<string, NpcBrain> Living = new Dictionary<string, NpcBrain>();
        private static readonly List<string> Dead = new List<string>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Book.Clear();
            LastHelp.Clear();
            TellOf.Clear();
            Living.Clear();
            _nextPrune = 0f;
            _names = new string[0];
            _namesVersion = -1;
        }

        private sealed class Section : Saving.IStoreSection
        {
            public string Key => "acquaintance";

            public Newtonsoft.Json.Linq.JToken Capture()
            {
                if (!On) return null;
                // Persons with the "rt:" prefix are left out of saved data.
                return Book.Capture(Now, person => !person.StartsWith("rt:"));
            }

            public void Restore(Newtonsoft.Json.Linq.JToken data, int phase)
            {
                // Only restore phase 0 is used; other phases are ignored.
                if (phase == 0) Book.Restore(data);
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Boot()
        {
            // Unsubscribing first keeps a repeated Boot from attaching the handlers twice.
            Justice.Reported -= OnReported;
            Justice.Reported += OnReported;
            Damagable.AnyDamaged -= OnDamaged;
            Damagable.AnyDamaged += OnDamaged;

            Saving.Stores.Register(new Section());
        }

        /// <summary>
        /// The unit is world-clock minutes when a clock exists, and Time.time seconds otherwise.
        /// </summary>
        public static double Now => World.WorldClock.Instance != null
            ? World.WorldClock.Instance.TotalMinutes
            : Time.time;

        public static string PersonOf(NpcBrain npc) { return npc != null ? npc.LifeKey : null; }

        private static string[] _names = new string[0];
        private static int _namesVersion = -1;

        /// <summary>
        /// Maps the NPC's HearsFrom slot to a village name. The name cache is rebuilt when
        /// PlacesVersion changes or the slot is past its end, by asking VillageName for indexes 0,
        /// 1, 2 and so on until it returns null. For example, slot 2 with two names triggers a
        /// rebuild and returns null if there are still only two.
        /// </summary>
        public static string VillageOf(NpcBrain npc)
        {
            int slot = npc != null ? npc.HearsFrom : -1;
            if (slot < 0) return null;

            if (_namesVersion != Law.Reputation.PlacesVersion || slot >= _names.Length)
            {
                _namesVersion = Law.Reputation.PlacesVersion;

                var listed = new List<string>();
                for (int i = 0; ; i++)
                {
                    string name = Law.Reputation.VillageName(i);
                    if (name == null) break;
                    listed.Add(name);
                }

                _names = listed.ToArray();
                _namesVersion = Law.Reputation.PlacesVersion;
            }

            return slot < _names.Length ? _names[slot] : null;
        }

        private static string NameOf(Character player)
        {
            if (!(player is PlayerMovement)) return null;

            // A name is claimed only when online; offline this always returns null.
            string claimed = Net.Authority.Online ? Net.CharacterName.OfBody(player) : null;
            if (!string.IsNullOrWhiteSpace(claimed)) return claimed.Trim();

            return null;
        }

        /// <summary>
        /// Returns the first word of a trimmed name, so " Red Hood " gives "Red". A name with no
        /// space comes back whole.
        /// </summary>
        public static string Called(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return null;
            name = name.Trim();

            int cut = name.IndexOf(' ');
            return cut > 0 ? name.Substring(0, cut) : name;
        }

        public static void Note(NpcBrain npc, Character player, Dealing deed, float amount = 1)
        {
            // Dead NPCs, non-player characters and players without an account are skipped.
            if (!On || npc == null || !(player is PlayerMovement) || !npc.IsAlive) return;

            string account = Law.Reputation.AccountOf(player);
            if (account == null) return;

            string village = VillageOf(npc);
            string person = PersonOf(npc);
            // Runtime persons are remembered here so Pruning can drop them once their NPC is gone.
            if (person.StartsWith("rt:", StringComparison.Ordinal)) Living[person] = npc;

            // The village's tell minutes go along with each note.
            Book.Note(person, village, account, NameOf(player), deed, Now, amount, TellMinutes(village));
            // Pruning runs at most once per 120 seconds of unscaled time.
            Pruning();
        }

        public static void Met(NpcBrain npc, Character player) { Note(npc, player, Dealing.Met); }
        /// <summary>
        /// Trade and alms weights come from LifeRules based on the amount of denars.
        /// </summary>
        public static void Traded(NpcBrain npc, Character player, int denars) { Note(npc, player, Dealing.Traded, LifeRules.TradeWeight(denars)); }
        public static void Gave(NpcBrain npc, Character player, int denars) { Note(npc, player, Dealing.Gave, LifeRules.AlmsWeight(denars)); }

        /// <summary>
        /// Every query returns its empty answer: Stranger, 0, null or false when the reputation
        /// system is off, the character isn't a player, or no account exists.
        /// </summary>
        public static Standing StandingOf(NpcBrain npc, Character player)
        {
            if (!Asked(npc, player, out string account)) return Standing.Stranger;
            return Book.StandingOf(PersonOf(npc), VillageOf(npc), account, Now);
        }

        public static float Goodwill(NpcBrain npc, Character player)
        {
            if (!Asked(npc, player, out string account)) return 0f;
            return Book.Goodwill(PersonOf(npc), VillageOf(npc), account, Now);
        }

        public static string NameFor(NpcBrain npc, Character player)
        {
            if (!Asked(npc, player, out string account)) return null;
            return Called(Book.NameFor(PersonOf(npc), VillageOf(npc), account, Now));
        }

        public static bool Wronged(NpcBrain npc, Character player)
        {
            if (!Asked(npc, player, out string account)) return false;
            // A wronged tally of 0.35 or more counts as wronged.
            return Book.Of(PersonOf(npc), account, Now).Wronged >= 0.35f;
        }

        private static bool Asked(NpcBrain npc, Character player, out string account)
        {
            account = null;
            // Unlike Note, queries don't require the NPC to be alive.
            if (!On || npc == null || !(player is PlayerMovement)) return false;

            account = Law.Reputation.AccountOf(player);
            return account != null;
        }

        private static void OnReported(Justice.Crime crime)
        {
            if (!On || !(crime.offender is PlayerMovement) || !(crime.victim is NpcBrain npc)) return;

            // Offences with a weight of zero or less are ignored.
            float weight = LifeRules.WrongOf(crime.offence);
            if (weight <= 0f) return;

            if (npc.IsAlive)
            {
                Note(npc, crime.offender, Dealing.Wronged, weight);
                return;
            }

            string account = Law.Reputation.AccountOf(crime.offender);
            if (account == null) return;

            // For a dead victim, each kin person gets a fixed wrong of 1.5 with no village and 120
            // tell minutes.
            LifeRules.KinOf(NpcNet.KeyOf(npc), Kin, 2);
            foreach (string person in Kin)
                Book.Note(person, null, account, NameOf(crime.offender), Dealing.Wronged, Now, 1.5f, 120d);
            Kin.Clear();
        }

        private static void OnDamaged(Damagable hurt, Character attacker, float damage)
        {
            if (!On || damage <= 0f) return;
            if (!(attacker is PlayerMovement player) || hurt == null) return;
            if (!(hurt.Owner is NpcBrain victim)) return;
            // The helper is the NPC the victim was targeting; the player helped it by hitting its
            // foe.
            if (!(victim.Target is NpcBrain helper) || helper == victim || !helper.IsAlive) return;
            // No help is credited when the victim is a lawman, the helper is already targeting the
            // player, or the helper is a bandit.
            if (victim.IsLawman || helper.Target == player || helper.faction == Core.Enums.Faction.Bandit) return;
            if (Core.Factions.StartsFightsWith(helper, player)) return;

            float now = Time.time;
            // The victim counts as fallen if it's dead or its health is at or below 0.
            bool fell = !victim.IsAlive || (victim.Health != null && victim.Health.Health <= 0f);

            // Non-fatal hits are noted at most once per helper and player every 2 seconds; a fatal
            // hit always counts.
            if (!fell && LastHelp.TryGetValue((helper, player), out float last) && now - last < 2f) return;
            // Clearing the whole map past 256 entries keeps it bounded and loses only throttle
            // timestamps.
            if (LastHelp.Count > 256) LastHelp.Clear();
            LastHelp[(helper, player)] = now;

            // A kill is worth 1 and each other hit 0.3.
            Note(helper, player, Dealing.Helped, fell ? 1f : 0.3f);

            if (!fell) return;

            Near.Clear();
            Vector2 at = (Vector2)helper.transform.position;
            foreach (Character other in Character.All)
            {
                if (!(other is NpcBrain kin) || kin == helper || kin == victim) continue;
                if (!kin.IsAlive || kin.faction == Core.Enums.Faction.Bandit) continue;
                // 144 is 12 squared, so only NPCs within 12 units of the helper qualify as
                // witnesses.
                if (((Vector2)kin.transform.position - at).sqrMagnitude > 144f) continue;
                if (kin.Sees(victim)) Near.Add(kin);
            }

            foreach (Character kin in Near)
                Note((NpcBrain)kin, player, Dealing.Helped, 0.35f);

            Near.Clear();
        }

        /// <summary>
        /// Null or unmatched villages get 120 minutes. A found village uses its household count, or
        /// 8 if it has no book, and whether it has a tavern.
        /// </summary>
        private static double TellMinutes(string village)
        {
            if (village == null) return 120d;
            if (TellOf.TryGetValue(village, out var cached)) return cached;

            cached = 120d;
            foreach (var area in Environment.VillageArea.All)
            {
                if (area == null || area.name != village) continue;

                var book = VillageBook.Of(area);
                cached = AcquaintanceBook.TellMinutes(book != null ? book.Households.Count : 8, area.tavern || book?.Tavern != null);
                break;
            }

            TellOf[village] = cached;
            return cached;
        }

        /// <summary>
        /// Prunes the book, then forgets runtime persons whose NPC object has become null.
        /// </summary>
        private static void Pruning()
        {
            if (Time.unscaledTime < _nextPrune) return;
            _nextPrune = Time.unscaledTime + 120f;

            Book.Prune(Now);

            Dead.Clear();
            foreach (var pair in Living)
                if (pair.Value == null) Dead.Add(pair.Key);

            foreach (string person in Dead)
            {
                Living.Remove(person);
                Book.Forget(person);
            }

            Dead.Clear();
        }
    }
}
