namespace Modes.Rp
{
    /// <summary>
    /// The one object that drives the faction life, once a frame.
    /// </summary>
    public sealed class FactionRunner : UnityEngine.MonoBehaviour
    {
        private void Update()
        {
            // The order runs every frame: the claim, then the world tick, then the painter, so
            // painting reads the world as it was ticked this frame.
            FactionNet.Claim();
            FactionWorld.Tick();
            FactionPainter.Tick();
        }
    }

    /// <summary>
    /// What a board job is called, what is asked of you and what becomes
    /// of it, for anyone who reads it back. A giver is the role the post
    /// keeps, not a name, because the posts change hands.
    ///
    /// The dialogue sentences pass through the language under Core.Loc.T,
    /// in full or inside a line. A job that carries its own tale is worded
    /// from that tale instead.
    /// </summary>
    public static class JobWords
    {
        public static System.Func<string, string> Names;
        public static System.Func<RP.Jobs.JobTales> TalesFrom;
        public static System.Func<string, System.Nullable<System.ValueTuple<float, float, float, float>>> HouseOf;
        public static System.Func<int> Today;

        /// <summary>
        /// The language is read on every call, so a switch takes effect on the next sentence.
        /// </summary>
        private static bool En
        {
            get { return Core.Loc.IsEnglish; }
        }

        private static readonly System.Collections.Generic.Dictionary<string, (string En, string SkNom, string SkAcc)> Roles =
            new System.Collections.Generic.Dictionary<string, (string, string, string)>
        {
            ["Smith"] = ("the smith", "kováčovi", "kováča"),
            ["Innkeeper"] = ("the innkeeper", "krčmárovi", "krčmára"),
            ["Craftsman"] = ("the craftsman", "remeselníkovi", "remeselníka"),
            ["Farmer"] = ("the farmer", "sedliakovi", "sedliaka"),
            ["Cottar"] = ("the cottar", "želiarovi", "želiara"),
            ["Steward"] = ("the castle steward", "hradnému šafárovi", "hradného šafára"),
            ["Guard"] = ("the castle's men", "hradným", "hradných"),
        };

        private static readonly System.Collections.Generic.Dictionary<string, (string EnIn, string EnTo, string SkIn, string SkTo)>
            Places = new System.Collections.Generic.Dictionary<string, (string, string, string, string)>
        {
            ["sasovpodhradie"] = ("in Šášov Podhradie", "to Šášov Podhradie", "v Šášovskom Podhradí", "do Šášovského Podhradia"),
            ["ladomer"] = ("in Ladomerská Vieska", "to Ladomerská Vieska", "v Ladomerskej Vieske", "do Ladomerskej Viesky"),
            ["sasovcastle"] = ("at Šášov castle", "to Šášov castle", "na Šášovskom hrade", "na Šášovský hrad"),
        };

        // Compass words for pointing the way to somebody's house, eight
        // of them counted round from east.
        private static readonly string[] Ways =
        {
            "east", "north-east", "north", "north-west",
            "west", "south-west", "south", "south-east",
        };

        private static string Role(string role, int form)
        {
            // An unknown or null role reads as "somebody" rather than failing. Keys are matched
            // case-sensitively.
            if (!Roles.TryGetValue(role ?? "", out var r))
                r = ("somebody", "jednému človeku", "jedného človeka");
            // Slovak picks SkNom for form 0 and SkAcc for any other form. English ignores the form
            // entirely.
            if (!En) return form == 0 ? r.SkNom : r.SkAcc;
            return r.En;
        }

        // A role without its English article, for a line that sets its
        // own words around it.
        private static string Bare(string role)
        {
            string r = Role(role, 0);
            // Only the English form carries an article to strip. The four characters are "the "
            // with its space.
            return En && r.StartsWith("the ", System.StringComparison.Ordinal) ? r.Substring(4) : r;
        }

        private static string Place(string id, int form)
        {
            if (Places.TryGetValue(id ?? "", out var p))
            {
                if (!En) return form == 0 ? p.SkIn : p.SkTo;
                return form == 0 ? p.EnIn : p.EnTo;
            }
            // An id already in folded form is matched back to a village area's shown name. Any
            // other id is shown as given.
            string shown = Interaction.MerchantBook.Fold(id) == id ? Shown(id) : id;
            return En ? (form == 0 ? "in " : "to ") + shown
                      : (form == 0 ? "v obci " : "do obce ") + shown;
        }

        // As Place, without the English preposition, for a line that has
        // already said which one it is.
        private static string Name(string id)
        {
            string p = Place(id, 0);
            // Only the form 0 prefixes "in " and "at " can occur here. Slovak keeps its
            // preposition.
            if (En && p.StartsWith("in ", System.StringComparison.Ordinal)) return p.Substring(3);
            if (En && p.StartsWith("at ", System.StringComparison.Ordinal)) return p.Substring(3);
            return p;
        }

        private static string Shown(string id)
        {
            // The first area whose folded name matches wins, and null entries are skipped. With no
            // match the id itself is returned.
            foreach (var a in Environment.VillageArea.All)
                if (a != null && Interaction.MerchantBook.Fold(a.name) == id) return a.name;
            return id;
        }

        private static string Post(RP.Jobs.Job j)
        {
            // The castle's post is the gate and every other place's post is the well.
            return j.GiverPlace == "sasovcastle" ? Core.Loc.T("the gate") : Core.Loc.T("the well");
        }

        private static string Coin(int d)
        {
            return Games.Money.Short(d);
        }

        // The two watches, told apart by the hour they run at rather than
        // by a flag the jobs file never had to carry.
        private static bool DayWatch(RP.Jobs.Job j)
        {
            // This folds From into a 0..1439 minute of the day, even when From is negative or past
            // a day. For example, -660 and 2220 both come out at 780, which is 13 × 60. That is
            // the hour the day-watch objective gives as "from one until five".
            return j.Kind == RP.Jobs.JobKind.Watch && ((j.From % 1440) + 1440) % 1440 == 780;
        }

        /// <summary>
        /// The name of an item in the player's language.
        /// </summary>
        public static string Item(string id)
        {
            // The Names hook takes precedence over the content lookup, and both results still go
            // through Loc.T.
            if (Names != null) return Core.Loc.T(Names.Invoke(id));
            var it = Saving.Content.Item("item/" + id);
            // An item missing from content shows its raw id.
            return it != null ? Core.Loc.T(it.ItemName) : id;
        }

        // A name set in the middle of a sentence: its first letter is
        // lowered, unless the name is an acronym of more than one letter.
        private static string Mid(string name)
        {
            // "Iron nails" becomes "iron nails" and "X" becomes "x", but "TNT" stays as it is
            // because its second letter is upper case.
            return !string.IsNullOrEmpty(name) && (name.Length <= 1 || !char.IsUpper(name[1]))
                ? char.ToLowerInvariant(name[0]) + name.Substring(1)
                : name;
        }

        private static string Cap(string s)
        {
            // Null or empty text is returned as it is.
            return string.IsNullOrEmpty(s) ? s : char.ToUpperInvariant(s[0]) + s.Substring(1);
        }

        // The tale's own wording, looked up at the moment asked.
        private static RP.Jobs.JobTale TaleOf(RP.Jobs.Job j)
        {
            if (j == null || string.IsNullOrEmpty(j.Tale)) return null;
            // The TalesFrom hook takes precedence over JobsNet.Tales. A null from either leaves no
            // tale, so the plain wording is used.
            var tales = TalesFrom != null ? TalesFrom() : JobsNet.Tales;
            return tales != null ? tales.Get(j.Tale) : null;
        }

        // Round places named out, one name to a comma and an "and".
        private static string Rounds(RP.Jobs.Job j)
        {
            // The foreach needs a non-null array. An empty one yields "", one place yields the
            // bare name, and three yield "A, B and C" with no comma before the "and".
            System.Collections.Generic.List<string> names = new System.Collections.Generic.List<string>();
            foreach (string p in j.RoundPlaces) names.Add(Name(p));
            if (names.Count <= 1) return names.Count == 1 ? names[0] : "";
            return string.Join(", ", names.GetRange(0, names.Count - 1)) + Core.Loc.T(" and ") + names[names.Count - 1];
        }

        // The blanks a tale is written in: who is owed, where they are,
        // where the giver is, what the item is called, how many, the pay,
        // the post and the rounds.
        private static string Fill(string text, RP.Jobs.Job j)
        {
            if (string.IsNullOrEmpty(text)) return "";
            // A job with no item skips the item lookup and fills "{item}" with "".
            string it = string.IsNullOrEmpty(j.Item) ? "" : Mid(Item(j.Item));
            System.Text.StringBuilder t = new System.Text.StringBuilder(text);
            // Every placeholder is worked out whether the text holds it or not. So Rounds runs on
            // every tale, and RoundPlaces must not be null for any job that has one.
            t.Replace("{to}", Bare(j.ToRole)).Replace("{toplace}", Place(j.ToPlace, 0))
             .Replace("{here}", Place(j.GiverPlace, 0)).Replace("{Item}", Cap(it))
             .Replace("{item}", it).Replace("{count}", j.Count.ToString())
             .Replace("{pay}", Coin(j.Pay)).Replace("{post}", Post(j))
             .Replace("{rounds}", Rounds(j));
            return t.ToString();
        }

        public static string Offer(RP.Jobs.Job j)
        {
            RP.Jobs.JobTale tale = TaleOf(j);
            // A tale's text fields are read with Length, so they must be non-null. An empty one
            // falls back to the plain wording.
            if (tale != null && tale.Offer.Length > 0) return Fill(tale.Offer, j);
            switch (j.Kind)
            {
                case RP.Jobs.JobKind.Letter:
                    return Core.Loc.F("Would you take this sealed letter to {0} {1}? If it's there within two days, I'll give you {2} for the walk.",
                        Role(j.ToRole, 0), Place(j.ToPlace, 0), Coin(j.Pay));
                case RP.Jobs.JobKind.Parcel:
                    return Core.Loc.F("Would you carry this sack to {0} {1}? It's tied and sealed, and if it's there within two days you'll have {2}.",
                        Role(j.ToRole, 0), Place(j.ToPlace, 0), Coin(j.Pay));
                case RP.Jobs.JobKind.Collect:
                    return Core.Loc.F("{0} {1} has something for me, so go and ask him for it and bring it back sealed as it is, and there's {2} for both ways.",
                        Cap(Role(j.ToRole, 0)), Place(j.ToPlace, 0), Coin(j.Pay));
                case RP.Jobs.JobKind.Fetch:
                    // The format reads {1} before {0}, so the item comes first and the count
                    // second.
                    return Core.Loc.F("I need {1}, {0} of them, and if you bring them within two days I'll pay you {2}, your trouble included.",
                        j.Count, Mid(Item(j.Item)), Coin(j.Pay));
                case RP.Jobs.JobKind.Wood:
                    return Core.Loc.F("We're short of firewood, so if you fell a tree and bring me {0} logs within two days, you'll have {1}.",
                        j.Count, Coin(j.Pay));
                case RP.Jobs.JobKind.Watch:
                    if (DayWatch(j))
                        return Core.Loc.F("Stand at {0} through the afternoon and watch who comes over the bridge, and there's {1} in it for you.",
                            Post(j), Coin(j.Pay));
                    return Core.Loc.F("We need a man on the watch tonight, so stand by {0} from nine until one with your eyes open and there's {1} in it for you.",
                        Post(j), Coin(j.Pay));
                case RP.Jobs.JobKind.Patrol:
                    return Core.Loc.F("Go round the villages for us, by the well in {0}, and come back and tell us what you saw. There's {1} in it.",
                        Rounds(j), Coin(j.Pay));
                default:
                    return "";
            }
        }

        public static string Agreed(RP.Jobs.Job j)
        {
            switch (j.Kind)
            {
                case RP.Jobs.JobKind.Letter:
                case RP.Jobs.JobKind.Parcel:
                    return Core.Loc.T("Here it is, then, and mind you don't lose it on the way.");
                case RP.Jobs.JobKind.Watch:
                    return Core.Loc.T("Good. Don't be late for it, and don't fall asleep.");
                case RP.Jobs.JobKind.Patrol:
                    return Core.Loc.T("Good. Come back and tell us when you've been round.");
                default:
                    return Core.Loc.T("Good, then I'll be expecting you.");
            }
        }

        public static string TurnedDown()
        {
            return Core.Loc.T("As you like, there's others who'll want it.");
        }

        public static string Stale()
        {
            return Core.Loc.T("That was a while ago, ask me again and we'll see what there is.");
        }

        public static string Handover(RP.Jobs.Job j)
        {
            RP.Jobs.JobTale tale = TaleOf(j);
            return tale != null && tale.Handover.Length > 0 ? Fill(tale.Handover, j) : Core.Loc.T("Here, take it to him, it's all there.");
        }

        // The word returned with the pay when a job is done.
        public static string Thanks(RP.Jobs.Job j)
        {
            RP.Jobs.JobTale tale = TaleOf(j);
            if (tale != null && tale.Thanks.Length > 0) return Fill(tale.Thanks, j);
            if (j.Kind == RP.Jobs.JobKind.Letter) return Core.Loc.T("A letter for me? Then I thank you kindly, you've honestly earned what they promised you.");
            if (j.Kind == RP.Jobs.JobKind.Parcel) return Core.Loc.T("For me? Then put it down here, and thank you, you've earned what they promised you.");
            return Core.Loc.T("That's all of it, just as I asked, so here's what I promised you.");
        }

        /// <summary>
        /// castle changes only the "given" reply. Unknown reasons get the general refusal.
        /// </summary>
        public static string No(string why, bool castle = false)
        {
            switch (why)
            {
                case "already": return Core.Loc.T("You've still got my work to do, and I'm waiting on it.");
                case "busy": return Core.Loc.T("You've two jobs on your hands already, so finish one of them and then come back.");
                case "tired": return Core.Loc.T("You've taken three jobs today already and that's enough for anybody, so come back tomorrow.");
                case "given": return castle
                    ? Core.Loc.T("I've taken on eight hands for the castle today and we need no more, so come back tomorrow.")
                    : Core.Loc.T("I give out one job a day and today's has gone to somebody else, so come back tomorrow.");
                case "later": return Core.Loc.T("I've all the hands I need for now, but there'll be more work later in the day, so come back then.");
                case "no_coin": return Core.Loc.T("I've no coin to pay anybody with today.");
                case "no_room": return Core.Loc.T("You've no room left to carry it.");
                default: return Core.Loc.T("I've nothing for you, I'm afraid.");
            }
        }

        public static string Title(RP.Jobs.Job j)
        {
            RP.Jobs.JobTale tale = TaleOf(j);
            if (tale != null && tale.Title.Length > 0) return Fill(tale.Title, j);
            switch (j.Kind)
            {
                case RP.Jobs.JobKind.Letter: return Core.Loc.F("A letter {0}", Place(j.ToPlace, 1));
                case RP.Jobs.JobKind.Parcel: return Core.Loc.F("A sack {0}", Place(j.ToPlace, 1));
                case RP.Jobs.JobKind.Collect: return Core.Loc.F("Something to collect {0}", Place(j.ToPlace, 0));
                // Only English lowers the item's first letter here. Slovak keeps the item as Item
                // returns it.
                case RP.Jobs.JobKind.Fetch: return Core.Loc.F("Fetching {0} for {1}", En ? Mid(Item(j.Item)) : Item(j.Item), Role(j.GiverRole, 1));
                case RP.Jobs.JobKind.Wood: return Core.Loc.F("Logs for {0}", Role(j.GiverRole, 1));
                case RP.Jobs.JobKind.Watch: return DayWatch(j) ? Core.Loc.T("The afternoon at the gate") : Core.Loc.T("The night watch");
                case RP.Jobs.JobKind.Patrol: return Core.Loc.T("The rounds of the villages");
                default: return "";
            }
        }

        // Where a finished run leads, named for what the giver is now, so
        // it reads right whoever holds the post.
        private static string BackTo(RP.Jobs.Job j)
        {
            // A guard role or a castle giver both send you to the castle's men, whoever that is at
            // the moment.
            bool steward = j.GiverRole == "Guard" || j.GiverPlace == "sasovcastle";
            return steward ? Core.Loc.T("any of the castle's men") : Role(j.GiverRole, 0) + " " + Place(j.GiverPlace, 0);
        }

        // Who it is handed to: at the castle, whichever of the castle's
        // men is standing there, elsewhere the role it was sent to.
        private static string ToWhom(RP.Jobs.Job j)
        {
            return j.ToPlace == "sasovcastle" ? Core.Loc.T("any of the castle's men") : Role(j.ToRole, 0);
        }

        public static string Objective(RP.Jobs.Job j)
        {
            switch (j.Kind)
            {
                case RP.Jobs.JobKind.Letter:
                    return Core.Loc.F("Hand the letter to {0} {1}", ToWhom(j), Place(j.ToPlace, 0));
                case RP.Jobs.JobKind.Parcel:
                    return Core.Loc.F("Hand the sack to {0} {1}", ToWhom(j), Place(j.ToPlace, 0));
                case RP.Jobs.JobKind.Collect:
                    // Leg 0 is the outward ask. Any other leg reads as the way back.
                    return j.Leg == 0
                        ? Core.Loc.F("Ask {0} {1} for it", ToWhom(j), Place(j.ToPlace, 0))
                        : Core.Loc.F("Bring it back to {0}", BackTo(j));
                case RP.Jobs.JobKind.Fetch:
                    return Core.Loc.F("Bring {0} to {1}", Mid(Item(j.Item)), BackTo(j));
                case RP.Jobs.JobKind.Wood:
                    return Core.Loc.F("Bring logs to {0}", BackTo(j));
                case RP.Jobs.JobKind.Watch:
                    return DayWatch(j) ? Core.Loc.F("Stand at {0} from one until five", Post(j)) : Core.Loc.F("Stand watch by {0} from nine until one", Post(j));
                case RP.Jobs.JobKind.Patrol:
                    return j.RoundsDone ? Core.Loc.F("Go back to {0}", BackTo(j)) : Core.Loc.F("Go by the well in {0}", Rounds(j));
                default:
                    return "";
            }
        }

        public static string From(RP.Jobs.Job j)
        {
            return Core.Loc.F("From {0} {1}, for {2}.",
                Role(j.GiverRole, 1), Place(j.GiverPlace, 0), Coin(j.Pay));
        }

        public static string About(RP.Jobs.Job j)
        {
            string s;
            RP.Jobs.JobTale tale = TaleOf(j);
            // A tale's About comes before the From line rather than replacing it.
            s = tale != null && tale.About.Length > 0 ? Fill(tale.About, j) + " " + From(j) : From(j);
            // The way, when the place is on the ground, and how long is
            // left, both in the language as they are read.
            string w = Where(j);
            if (w.Length > 0) s += " " + w;
            string d = Due(j);
            return d.Length > 0 ? s + " " + d : s;
        }

        /// <summary>
        /// The way one point lies from another, written as direction and
        /// band: the direction one of eight counted round from east, the
        /// band 0 when nearer than near, 1 when nearer than far and 2
        /// beyond.
        /// </summary>
        public static string Way(float fromX, float fromY, float toX, float toY,
            float near = 6f, float far = 35f)
        {
            double dx = toX - fromX, dy = toY - fromY;
            double length = System.Math.Sqrt(dx * dx + dy * dy);
            // Atan2 gives -π to π, so this lands in -4..4 before the remainder. Math.Round rounds
            // a midpoint to the even sector, so 22.5° falls to east (0). The remainder keeps the
            // sign of the dividend, so straight south (dx 0, dy -5) gives -2 here.
            int h = (int)System.Math.Round(System.Math.Atan2(dy, dx) / (System.Math.PI / 4)) % 8;
            // This turns a negative sector into the Ways index, so -2 becomes 6, "south". Both -4
            // and 4 end as 4, "west".
            if (h < 0) h += 8;
            // A length exactly at near falls in band 1, and one exactly at far falls in band 2.
            int band = length < near ? 0 : length < far ? 1 : 2;
            return h + ":" + band;
        }

        // The way in words, with the band it was written with, or a band
        // of -1 and no words when it cannot be read.
        private static string Toward(string way, out int band)
        {
            band = 1;
            int h = 0;
            var parts = (way ?? "").Split(':');
            // band is set before the parse because an out parameter must be assigned on every
            // path. Only h is range-checked, since it indexes the eight Ways.
            if (parts.Length != 2 || !int.TryParse(parts[0], out h)
                || !int.TryParse(parts[1], out band) || h < 0 || h > 7)
            {
                band = -1;
                return "";
            }
            // The whole phrase goes through Loc.T, so each of the 16 band and direction pairs
            // needs its own entry.
            return Core.Loc.T((band >= 2 ? "a good way " : "a little way ") + Ways[h]);
        }

        // What it is told to somebody who came asking for the exact job
        // and was pointed instead at the holder of the post it belongs
        // with, and the way to them when it could be worked out.
        public static string Pointed(RP.Jobs.Job j, string way)
        {
            // Slovak uses the SkAcc form after "it's", while English has just one form.
            string who = En ? Role(j.ToRole, 0) : Role(j.ToRole, 1);
            string toward = Toward(way, out int band);
            // A band of 0 leaves the direction unsaid. Any negative band reads as no way known.
            return band < 0 ? Core.Loc.F("It's not me you want, it's {0}.", who)
                : band == 0 ? Core.Loc.F("It's not me you want, it's {0}, and his is the very next house.", who)
                : Core.Loc.F("It's not me you want, it's {0}, and his house is {1} from here.", who, toward);
        }

        // Where the house of the one it is handed to stands from the well,
        // while the job still has somewhere left to go. Nothing when the
        // house is not known.
        private static string Where(RP.Jobs.Job j)
        {
            // Only open jobs are given a way, and only when the HouseOf hook is set.
            if (HouseOf == null || j == null || j.State != RP.Jobs.JobState.Open) return "";
            // Only a letter, a parcel or a collect still on its first leg has a house to point to.
            // Every other job shows no way.
            var there = j.Kind == RP.Jobs.JobKind.Letter || j.Kind == RP.Jobs.JobKind.Parcel
                     ? HouseOf(j.To)
                     : j.Kind == RP.Jobs.JobKind.Collect && j.Leg == 0 ? HouseOf(j.To) : null;
            if (there == null) return "";
            var p = there.Value;
            // English capitalises the role to open the sentence, while Slovak takes the SkAcc
            // form.
            string who = En ? Cap(Role(j.ToRole, 0)) : Role(j.ToRole, 1);
            // The tuple's third and fourth values are the point measured from, and the first two
            // are the house. The bands are widened to 10 and 40 from the defaults of 6 and 35.
            string toward = Toward(Way(p.Item3, p.Item4, p.Item1, p.Item2, 10f, 40f), out int band);
            // A near house is said to stand by the well.
            return band == 0
                ? Core.Loc.F("{0}'s house stands by the well.", who)
                : Core.Loc.F("{0}'s house stands {1} of the well.", who, toward);
        }

        // How long is left on what is still going, in the day at the
        // moment asked rather than the one it is read from, and what is
        // over is left out rather than read as a day now.
        public static string Due(RP.Jobs.Job j)
        {
            if (j == null || j.State != RP.Jobs.JobState.Open
                || j.Kind == RP.Jobs.JobKind.Watch) return "";
            // The Today hook wins, then the world clock. With neither, the job's own Day is used,
            // so left is Until minus Day.
            int now = Today != null ? Today() : World.WorldClock.Instance != null ? World.WorldClock.Instance.Day : j.Day;
            // For example, with Until 12, day 10 gives "within 2 days" and day 11 gives
            // "tomorrow". Day 12, or any later day, gives "Today is the last day".
            int left = j.Until - now;
            return left > 0
                ? (left == 1
                    ? Core.Loc.T("It must be done by tomorrow.")
                    : Core.Loc.F("It must be done within {0} days.", left))
                : Core.Loc.T("Today is the last day for it.");
        }

        public static string Ended(RP.Jobs.Job j)
        {
            switch (j.State)
            {
                case RP.Jobs.JobState.Done: return Core.Loc.F("Paid {0}", Coin(j.Pay));
                case RP.Jobs.JobState.Expired: return Core.Loc.T("Too late");
                // This default covers Failed and anything else that is not Done or Expired. A
                // watch alone words it as leaving the post.
                default: return j.Kind == RP.Jobs.JobKind.Watch ? Core.Loc.T("You left your post") : Core.Loc.T("Given up");
            }
        }

        /// <summary>
        /// Adds the board to a journal list: what is still going first,
        /// then what is over, each with the things to do counted. Passed a
        /// way of counting what is carried, so the board reads it back
        /// without owning it.
        /// </summary>
        public static void AddTo(System.Collections.Generic.List<UI.Pixel.QuestView> into,
            System.Collections.Generic.IReadOnlyList<RP.Jobs.Job> jobs,
            System.Func<string, int> held)
        {
            if (into == null || jobs == null) return;
            // Pass 0 takes only open jobs and pass 1 everything else, so open ones are always
            // listed first. Within a pass, the list is read from its last entry back.
            for (int pass = 0; pass < 2; pass++)
                for (int k = jobs.Count - 1; k >= 0; k--)
                {
                    var j = jobs[k];
                    if ((j.State == RP.Jobs.JobState.Open) != (pass == 0)) continue;
                    var q = new UI.Pixel.QuestView
                    {
                        Key = "job:" + j.Id,
                        Title = Title(j),
                        Description = About(j),
                        Finished = j.State == RP.Jobs.JobState.Done,
                        Failed = j.State == RP.Jobs.JobState.Failed || j.State == RP.Jobs.JobState.Expired,
                    };
                    // What it takes and how much is done of it. A watch
                    // counts its minutes stood in hours, four of them; a
                    // finished job shows every line full.
                    int needed = j.Kind == RP.Jobs.JobKind.Watch ? 4
                        : j.Kind == RP.Jobs.JobKind.Patrol ? j.RoundPlaces.Length
                        : j.Kind == RP.Jobs.JobKind.Letter || j.Kind == RP.Jobs.JobKind.Parcel || j.Kind == RP.Jobs.JobKind.Collect ? 1 : j.Count;
                    // A watch counts whole hours, so 179 minutes stood shows 2 of 4. A round
                    // counts the bits set in Leg, so Leg 0b101 shows 2 places. A collect shows its
                    // leg number as done.
                    int did = j.State == RP.Jobs.JobState.Done ? needed
                        : j.Kind == RP.Jobs.JobKind.Watch ? j.Stood / 60
                        // A round is kept as the places already come to, a
                        // bit for each.
                        : j.Kind == RP.Jobs.JobKind.Patrol ? Bits(j.Leg)
                        : j.Kind == RP.Jobs.JobKind.Collect ? j.Leg
                        : j.Kind == RP.Jobs.JobKind.Wood ? Logs(held)
                        : j.Kind == RP.Jobs.JobKind.Fetch ? held != null ? held(j.Item) : 0 : 0;
                    q.Objectives.Add(new UI.Pixel.ObjectiveView
                    {
                        Text = Objective(j),
                        Needed = needed,
                        Done = System.Math.Min(needed, did),
                    });
                    into.Add(q);
                }
        }

        // How many bits are set in a mask.
        private static int Bits(int v)
        {
            int n = 0;
            // Each pass clears the lowest set bit, so 0b1011 takes three passes. A negative mask
            // also ends, after 32 passes at most.
            while (v != 0) { n++; v &= v - 1; }
            return n;
        }

        private static int Logs(System.Func<string, int> held)
        {
            int did = 0;
            // Every kind of log in JobRules.Logs is added up. With no counter passed in, the total
            // is 0.
            foreach (string log in RP.Jobs.JobRules.Logs)
                did += held != null ? held(log) : 0;
            return did;
        }
    }
}
