using System;
using System.Collections.Generic;
using Modding.Graphs;

namespace Modding.Brains
{
    /// <summary>
    /// A part of a thinker's brain, and where it stands.
    /// </summary>
    public sealed class BrainPart
    {
        /// <summary>Its id: the part's node ("brain/part/&lt;Id&gt;") and the node a thinker
        /// has built it as ("brain/ours/&lt;Id&gt;").</summary>
        public string Id;
        /// <summary>Its title in the ribbon and the Brain tool's catalogue.</summary>
        public string Title;
        /// <summary>What it does, for the catalogue.</summary>
        public string Tip;
        /// <summary>The activity it is a part of, if any.</summary>
        public string Activity;
        /// <summary>What it is a part of: Score, Running, Begin, End, or the name of
        /// the decision it makes.</summary>
        public string Of;
        /// <summary>The name of the stock function that stands in for the part when a
        /// thinker has not built its own.</summary>
        public string Stock;
        /// <summary>A value the choice takes from outside, by its pin's name.</summary>
        public string Second;
        /// <summary>Its title on its pin.</summary>
        public string SecondTitle;
        /// <summary>What Second is.</summary>
        public PinKind SecondKind;
        /// <summary>The activity it sits under, if any.</summary>
        public string Under;
        /// <summary>What it gives.</summary>
        public PinKind Gives;
        /// <summary>The pin its answer comes out of.</summary>
        public string Output;
        /// <summary>
        /// Set only on the parts added after the activities' four parts each; Decide and the
        /// activity parts leave it false.
        /// </summary>
        public bool Below;

        /// <summary>Whether it takes "running" (under way) as its second value.</summary>
        public bool TakesRunning
        {
            // Only a second value named exactly "running" counts, so Day and Bark read false here
            // while TakesSecond reads true.
            get { return Second == "running"; }
            // Setting false clears Second, SecondTitle and SecondKind whatever they held. Setting
            // true overwrites them. In an initializer, any later Second assignment would replace
            // what this set.
            set
            {
                Second = value ? "running" : null;
                SecondTitle = value ? "Under way" : null;
                SecondKind = value ? PinKind.Bool : default(PinKind);
            }
        }

        /// <summary>Whether it takes a second value at all.</summary>
        public bool TakesSecond { get { return Second != null; } }

        /// <summary>The id of its stock function.</summary>
        public string StockId { get { return NodeCatalog.FunctionId(BrainStock.Mod, Stock); } }

        /// <summary>The part's node.</summary>
        public string NodeId { get { return "brain/part/" + Id; } }

        /// <summary>The node a thinker has built it as.</summary>
        public string OursId { get { return "brain/ours/" + Id; } }
    }

    /// <summary>
    /// Every part of a thinker's brain.
    /// </summary>
    public static class BrainParts
    {
        /// <summary>The id of the part that weighs up what to do.</summary>
        public const string Decide = "Decide";

        /// <summary>
        /// Add fills both together. List keeps ribbon order and ById looks up ignoring case, so
        /// "decide" finds Decide.
        /// </summary>
        private static readonly List<BrainPart> List = new List<BrainPart>();
        private static readonly Dictionary<string, BrainPart> ById =
            new Dictionary<string, BrainPart>(StringComparer.OrdinalIgnoreCase);

        /// <summary>Each activity a thinker does: its name, its title and its tip.</summary>
        private static readonly (string Name, string Title, string Tip)[] Activities =
        {
            ("Clutch", "Clutch the wound", "Something pouring: nothing else matters"),
            ("Care", "See to wounds",
             "Pulling back out of a fight its friends are holding to bind itself, binding itself with nobody about, going to a friend who is down or bleeding"),
            ("Fright", "Fright",
             "Somebody to be afraid of, and not the nerve or the weapon to face them - or a danger it cannot see, only knows of"),
            ("Law", "The law", "Somebody to deal with for the law: telling them, ordering them off, steel out, coming to take them"),
            ("Engage", "Fight", "Somebody to fight, and the nerve and the weapon to do it"),
            ("Routine", "Its day",
             "Its ordinary day - standing about, walking, going to look at something - and what it does once it has lost somebody")
        };

        /// <summary>Every part of a thinker's brain, in ribbon order.</summary>
        public static IReadOnlyList<BrainPart> All { get { Fill(); return List; } }

        /// <summary>The part with this id, or null.</summary>
        public static BrainPart Find(string id)
        {
            Fill();
            // The null check comes first because a Dictionary lookup on a null key throws.
            return id != null && ById.TryGetValue(id, out BrainPart p) ? p : null;
        }

        /// <summary>The title and the tip of an activity, by its name, or null for one
        /// that is not listed.</summary>
        public static (string Title, string Tip)? Activity(string name)
        {
            // A plain scan, ignoring case. A null or unlisted name matches nothing and gets null.
            foreach (var (activity, title, tip) in Activities)
            {
                if (!string.Equals(activity, name, StringComparison.OrdinalIgnoreCase))
                    continue;
                return (title, tip);
            }
            return null;
        }

        private static void Fill()
        {
            // Filled once, on the first use of All or Find; a non-empty list means it is done.
            if (List.Count > 0)
                return;

            // Decide goes in first, so it heads the ribbon.
            Add(new BrainPart
            {
                Id = Decide, Title = Decide, Of = Decide, Stock = Decide,
                Tip = "Weighs up what to do: whatever wants it most - one already under way gets a little credit (its stickiness), so it is not dropped for something barely better. Every so often, or at once when something has just happened.",
            });
            // Each activity gives four parts in this order: Score, Running, Begin, End. Six
            // activities make 24, plus Decide makes 25, and the ten parts below bring it to 35.
            foreach (var (activity, title, intent) in Activities)
            {
                // For example, "Clutch" gives Id "Clutch.Score" and Stock "ClutchScore".
                // TakesRunning gives it a Bool second pin named "running".
                Add(new BrainPart
                {
                    Id = activity + ".Score", Activity = activity, Of = "Score",
                    Stock = activity + "Score", TakesRunning = true, Gives = PinKind.Float, Output = "score",
                    Title = title + ": how much it wants it",
                    Tip = intent + ". How much it wants this, 0 not at all to 1 nothing matters more; under way, how much it wants to go on with it.",
                });
                Add(new BrainPart
                {
                    Id = activity + ".Running", Activity = activity, Of = "Running",
                    Stock = activity + "Running", Gives = PinKind.Bool, Output = "yes",
                    Title = title + ": under way", Tip = "Whether this is what it is doing now, by what it is doing.",
                });
                Add(new BrainPart
                {
                    Id = activity + ".Begin", Activity = activity, Of = "Begin",
                    Stock = activity + "Begin", Title = title + ": begin", Tip = "Picked: how it goes about it.",
                });
                Add(new BrainPart
                {
                    Id = activity + ".End", Activity = activity, Of = "End",
                    Stock = activity + "End", Title = title + ": end",
                    Tip = "Given up for something else. Only lets go of things - what comes next sets what it does.",
                });
            }
            // Whom has no Activity and sets no Gives, so it gives the default PinKind.
            Add(new BrainPart
            {
                Id = "Whom", Of = "Whom", Stock = "Whom",
                Below = true,
                Title = "Whom it deals with",
                Tip = "Who it is dealing with, when it has nobody: somebody hostile in sight, the one it holds a grudge against, somebody coming at it, somebody known for violence - in that order; having somebody, it looks again now and then for someone better; and the harmless step away from steel drawn near them.",
            });
            Add(new BrainPart
            {
                Id = "Care.Withdraw", Activity = "Care", Of = "Withdraw", Stock = "CareWithdraw",
                Gives = PinKind.Float, Output = "score", Below = true, Under = "Care",
                Title = "Care: back out to bind itself",
                Tip = "Bleeding in a fight its friends are keeping up: back out and bind it - only when it would otherwise bleed out, and never when there is an opening it should be taking instead.",
            });
            Add(new BrainPart
            {
                Id = "Care.Self", Activity = "Care", Of = "Self", Stock = "CareSelf",
                Gives = PinKind.Float, Output = "score", Below = true, Under = "Care",
                Title = "Care: bind itself", Tip = "Its own wound, with nobody about to stop it.",
            });
            Add(new BrainPart
            {
                Id = "FallBack", Of = "FallBack", Stock = "FallBack",
                Gives = PinKind.Bool, Output = "went", Below = true, Under = "Engage",
                Title = "Fall back on its friends",
                Tip = "On its own against more than it can take, or badly hurt with nobody beside it: back to a friend, and bring them. Weighed now and then while it closes or circles; whether it went.",
            });
            Add(new BrainPart
            {
                Id = "Blows", Of = "Blows", Stock = "Blows",
                Gives = PinKind.Int, Output = "blows", Below = true, Under = "Engage",
                Title = "Blows in a string",
                Tip = "How many follow-up blows a string gets, as it starts a blow: more for the skilled, the eager, against a bowman or somebody spent.",
            });
            Add(new BrainPart
            {
                Id = "AfterBlow", Of = "AfterBlow", Stock = "AfterBlow", Below = true, Under = "Engage",
                Title = "Press on or back off",
                Tip = "A blow thrown: the next of the string - unless it has no breath for it, or gives quarter - or a step back.",
            });
            Add(new BrainPart
            {
                Id = "Guard", Of = "Guard", Stock = "Guard", Below = true, Under = "Engage",
                Title = "Meet the blow",
                Tip = "How it means to meet a blow coming, decided once as it sees the windup: out of the way, the guard, a parry, a trade of blows, or its harness and a blow as theirs lands.",
            });
            // Second is set directly, not through TakesRunning, so the pin is a Float named
            // "hour".
            Add(new BrainPart
            {
                Id = "Day", Of = "Day", Stock = "Day", Second = "hour", SecondTitle = "Hour", SecondKind = PinKind.Float,
                Gives = PinKind.Int, Output = "block", Below = true, Under = "Routine",
                Title = "Which part of its day",
                Tip = "The block of its day it wants at this hour, by its place in its schedule: the block it is held to, else the one running at this hour - or, leaving early, the next one when the walk there takes as long as is left before it starts.",
            });
            Add(new BrainPart
            {
                Id = "Bark", Of = "Bark", Stock = "Bark",
                Second = "situation", SecondTitle = "Situation", SecondKind = PinKind.Text,
                Gives = PinKind.Text, Output = "situation", Below = true,
                Title = "What it says",
                Tip = "What it says for a situation - a bark's set: startled, found_body, greet_plain, chat... The situation as it is, or another; empty says nothing.",
            });
            // Added last, after the other Care parts, so it is last in ribbon order too.
            Add(new BrainPart
            {
                Id = "Care.Help", Activity = "Care", Of = "Help", Stock = "CareHelp",
                Gives = PinKind.Float, Output = "score", Below = true, Under = "Care",
                Title = "Care: help a friend",
                Tip = "A friend down, bleeding, or lying still - from the edge of a fight only while waiting a turn, and only for the worst.",
            });
        }

        /// <summary>
        /// A repeated id stays twice in List, while ById keeps only the later part.
        /// </summary>
        private static void Add(BrainPart part)
        {
            List.Add(part);
            ById[part.Id] = part;
        }
    }
}
