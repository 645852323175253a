/*
 * Registers the graph nodes through which a mod reads and drives an NPC's mind, each keyed by an
 * id under "brain/". Hand is the one entry point. It maps the enum types used on pins to their
 * names, then calls each builder in turn, and each builder adds node definitions with their run
 * delegates to the NodeKit. Most delegates first resolve the mind through M, from the wired first
 * pin or else the brain function's own first input. When no mind is found they answer with a fixed
 * value (false, 0, -1, "-" or an empty value). Helpers such as Yes, Number and Do build the common
 * node shapes over one INpcMind member, while the part nodes go through Runs to NpcMinds.
 */
using System;
using System.Collections.Generic;
using Modding;
using Modding.Graphs;
using Player;
using UnityEngine;

namespace Modding.Brains
{
    /// <summary>
    /// Graph nodes that let a mod read and drive an NPC's mind: what it is doing, what it knows of those about it,
    /// its weapons and wounds, its kind's settings, the orders it gives itself, the activity decider and the brain
    /// parts. Leave "who" unwired and the node works on the NPC the brain function thinks for.
    /// </summary>
    public static class BrainNodes
    {
        /// <summary>
        /// Every node id here starts with this. Yes(kit, "Clutching", ...) registers
        /// "brain/Clutching", and the day nodes add a further step of their own, as in
        /// "brain/day/HeldBlock".
        /// </summary>
        public const string Prefix = "brain/";
        // Node id prefixes: the brain parts (brain/part/...), the game's own versions of them (brain/ours/...)
        // and the activity decider (brain/decide/...).
        public const string PartPrefix = Prefix + "part/";
        public const string OursPrefix = Prefix + "ours/";
        /// <summary>
        /// DecidePrefix + "Count" gives "brain/decide/Count". All of the decider's nodes are keyed
        /// this way, in place of the plain Prefix.
        /// </summary>
        public const string DecidePrefix = Prefix + "decide/";
        /// <summary>
        /// nameof yields only "NpcBrain", so this reads "Player.NpcBrain". It is the type name set
        /// on each "who" pin that WhoIn makes.
        /// </summary>
        public const string WhoType = "Player." + nameof(Player.NpcBrain);
        // The node categories.
        public const string Doing = "Brain/What it is doing";
        public const string Itself = "Brain/Itself";
        public const string About = "Brain/Who is about";
        public const string Arms = "Brain/Weapons";
        public const string Care = "Brain/Wounds and care";
        public const string Kind = "Brain/Its kind's settings";
        public const string SetsGoing = "Brain/What it sets going";
        public const string Deciding = "Brain/Deciding";
        public const string Parts = "Brain/Parts";
        public const string Ours = "Brain/The game's own";
        /// <summary>
        /// The category for the two host nodes, which are also flagged Advanced when they are made.
        /// </summary>
        public const string Hosts = "Game code (advanced)/Brain";
        /// <summary>
        /// Shorthands for the side a node is built for. Auth is passed to each action node in this
        /// class; Every is passed only to the two host nodes.
        /// </summary>
        private const NodeSide Every = NodeSide.Everywhere;
        private const NodeSide Auth = NodeSide.Authority;
        // The categories the nodes' own parts are filed under.
        public const string Whom = "Brain/Whom it deals with";
        public const string Fight = "Brain/How it fights";
        public const string DayCat = "Brain/Its day";

        /// <summary>
        /// Each node that takes a "who" puts this pin first. That is why M and DayOf read input 0
        /// and why the other inputs of those nodes are read from index 1 on. The object type on the
        /// pin is WhoType.
        /// </summary>
        public static PinDef WhoIn()
        {
            return GraphNodes.In("who", PinKind.Object, null, WhoType,
                "The NPC whose mind it is - left unwired, the one the brain function thinks for", "NPC");
        }

        /// <summary>
        /// Resolves the mind from the wired "who" pin when there is a wire, else from the brain
        /// function's first input. Callers treat a null result as no mind and answer with a fixed
        /// default instead of calling into it.
        /// </summary>
        private static INpcMind M(Step s)
        {
            return s.Wired(0) ? s.Obj<INpcMind>(0) : s.FunctionInput(0).As<INpcMind>();
        }

        /// <summary>
        /// The enum types are mapped by name first, under the same strings the enum and choice pins
        /// below carry as their Type, such as "Player.NpcCare" on the care-step pins. The builders
        /// then run in the order written, and the nodes from BrainOneNodes are added last.
        /// </summary>
        public static void Hand(NodeKit kit)
        {
            // The enum types the nodes' pins carry.
            GraphTypes.Add("Player.NpcCare", typeof(Player.NpcCare));
            GraphTypes.Add("Player.NpcCareChoice", typeof(Player.NpcCareChoice));
            GraphTypes.Add("Player.NpcBrain.State", typeof(Player.NpcBrain.State));
            GraphTypes.Add("Player.NpcDefence", typeof(Player.NpcDefence));
            // Each builder only adds nodes to kit, so the order here decides the order of
            // registration and nothing else these methods read.
            States(kit);
            Self(kit);
            Others(kit);
            Weapons(kit);
            Wounds(kit);
            Settings(kit);
            Doings(kit);
            Choices(kit);
            World(kit);
            Decider(kit);
            PartNodes(kit);
            HostNodes(kit);
            BrainOneNodes.Hand(kit);
        }

        // A yes or no its mind answers.
        private static void Yes(NodeKit kit, string name, string title, string cat, string tip, Func<INpcMind, bool> read)
        {
            // The answer is false both when there is no mind and when the mind says no, so this
            // node alone can't tell the two apart. The && short-circuits, so read is never called
            // with null.
            kit.Add(
                GraphNodes.Pure(Prefix + name, title, cat, false, tip, WhoIn(),
                    GraphNodes.Out("yes", PinKind.Bool)),
                s =>
                {
                    var m = M(s);
                    s.Out(0, Value.Of(m != null && read(m)));
                    return Next.Back;
                });
        }

        // ... and the same with a number along (a distance, for instance).
        private static void YesAt(NodeKit kit, string name, string title, string cat, string tip,
            string pin, float given, Func<INpcMind, float, bool> read)
        {
            // Input 1 is the number pin and defaults to given. ThreatWithin passes 2 and
            // EnemyAbout passes 4, so an unwired pin asks about 2 or 4 metres.
            kit.Add(
                GraphNodes.Pure(Prefix + name, title, cat, false, tip, WhoIn(),
                    GraphNodes.In(pin, PinKind.Float, given), GraphNodes.Out("yes", PinKind.Bool)),
                s =>
                {
                    var m = M(s);
                    // Output indices count outputs only. Here the number is input 1, but the
                    // answer is written to output 0.
                    s.Out(0, Value.Of(m != null && read(m, s.Float(1))));
                    return Next.Back;
                });
        }

        /// <summary>
        /// A float its mind reads, or 0 with no mind. In that case read is not called.
        /// </summary>
        private static void Number(NodeKit kit, string name, string title, string cat, string tip, Func<INpcMind, float> read)
        {
            kit.Add(
                GraphNodes.Pure(Prefix + name, title, cat, false, tip, WhoIn(), GraphNodes.Out("value", PinKind.Float)),
                s => { var m = M(s); s.Out(0, m != null ? Value.Of(read(m)) : Value.Of(0f)); return Next.Back; });
        }

        // A whole number it reads.
        private static void Whole(NodeKit kit, string name, string title, string cat, string tip, Func<INpcMind, int> read)
        {
            // Like Number, but for an int pin; with no mind the value is 0.
            kit.Add(
                GraphNodes.Pure(Prefix + name, title, cat, false, tip, WhoIn(), GraphNodes.Out("value", PinKind.Int)),
                s => { var m = M(s); s.Out(0, m != null ? Value.Of(read(m)) : Value.Of(0)); return Next.Back; });
        }

        // A value between two given ones, by one of its traits.
        private static void By(NodeKit kit, string name, string title, string low, string high, string tip, Func<INpcMind, float, float, float> read)
        {
            // Filed under Itself only. Inputs 1 and 2 are the two ends, 0 and 1 unless wired, and
            // they are handed to read along with the mind. With no mind the value is 0 whatever
            // the ends are.
            kit.Add(
                GraphNodes.Pure(Prefix + name, title, Itself, false, tip, WhoIn(),
                    GraphNodes.In(low, PinKind.Float, 0f), GraphNodes.In(high, PinKind.Float, 1f),
                    GraphNodes.Out("value", PinKind.Float)),
                s => { var m = M(s); s.Out(0, m != null ? Value.Of(read(m, s.Float(1), s.Float(2))) : Value.Of(0f)); return Next.Back; });
        }

        // An order it gives itself.
        private static void Do(NodeKit kit, string name, string title, string tip, Action<INpcMind> act)
        {
            // An action node with the who pin alone. With no mind it reports a problem built from
            // the node's own title; for Flee, titled "Run", that reads "\"Run\" is done by a
            // person of the world".
            kit.Add(
                GraphNodes.Act(Prefix + name, title, SetsGoing, Auth, false, tip, WhoIn()),
                s =>
                {
                    var m = M(s);
                    if (m != null) act(m);
                    else s.Problem("\"" + s.Def.Title + "\" is done by a person of the world");
                    // Next.Continue lets the flow carry on past the node whether or not the order
                    // was given. The pure readers above return Next.Back instead.
                    return Next.Continue;
                });
        }

        // ... the same thing with a number along.
        private static void DoFor(NodeKit kit, string name, string title, string tip,
            string pin, float given, Action<INpcMind, float> act)
        {
            // Like Do, with a float read from input 1: PatchUpIn defaults to 4 seconds and
            // LookForCareIn to 2. With no mind it passes on without reporting a problem.
            kit.Add(
                GraphNodes.Act(Prefix + name, title, SetsGoing, Auth, false, tip, WhoIn(), GraphNodes.In(pin, PinKind.Float, given)),
                s => { var m = M(s); if (m != null) act(m, s.Float(1)); return Next.Continue; });
        }

        // A thing it asks of itself, having looked; whether it has an answer out.
        private static void DoYes(NodeKit kit, string name, string title, string cat, string tip, Func<INpcMind, bool> act,
            params PinDef[] more)
        {
            // The pins go in this order: who, then any extra inputs, then "yes". Out(0) is still
            // "yes" however many inputs come before it, because outputs are counted apart from
            // inputs.
            var pins = new List<PinDef> { WhoIn() };
            pins.AddRange(more);
            pins.Add(GraphNodes.Out("yes", PinKind.Bool));
            // An action rather than a reader. Each act handed in here is a look that finds
            // something and, by its tip, keeps it for a later order, so it sits in the flow and
            // continues. It is false with no mind.
            kit.Add(
                GraphNodes.Act(Prefix + name, title, cat, Auth, false, tip, pins.ToArray()),
                s => { var m = M(s); s.Out(0, Value.Of(m != null && act(m))); return Next.Continue; });
        }

        // What it is doing now - its state, by Player.NpcBrain.State's own names.
        private static readonly string[] StateNames = Enum.GetNames(typeof(NpcBrain.State));

        /// <summary>
        /// The doing and care-step readers, their "is it this one" tests, five yes-or-no states,
        /// and the float rounding node.
        /// </summary>
        private static void States(NodeKit kit)
        {
            // Current is written through GraphEnum, so the pin carries a value of the enum whose
            // names fill the pin's Choices. With no mind the output is Value.Nothing rather than
            // any state.
            kit.Add(
                GraphNodes.Pure(Prefix + "Current", "What it is doing now", Doing, false,
                    "Its state: standing about, walking, startled, running, chasing, circling, striking, seeing to a wound, dealing with somebody for the law...",
                    WhoIn(),
                    new PinDef { Name = "value", Kind = PinKind.Enum, Type = "Player.NpcBrain.State", Choices = StateNames, Out = true }),
                s => { var m = M(s); s.Out(0, m != null ? GraphEnum<NpcBrain.State>.Write(m.Current) : Value.Nothing); return Next.Back; });
            // Its step in care - where it is with a wound, its own or a friend's.
            kit.Add(
                GraphNodes.Pure(Prefix + "CareStep", "Its step in care", Doing, false,
                    "Where it is with a wound, its own or a friend's: backing out, binding itself, going to them, dragging them clear, tending them, holding a wound shut.",
                    WhoIn(),
                    new PinDef { Name = "value", Kind = PinKind.Enum, Type = "Player.NpcCare", Choices = CareSteps, Out = true }),
                s => { var m = M(s); s.Out(0, m != null ? GraphEnum<NpcCare>.Write(m.CareStep) : Value.Nothing); return Next.Back; });
            // ... and whether its state or its step is a given one.
            kit.Add(
                GraphNodes.Pure(Prefix + "Is", "It is doing", Doing, true, "Whether what it is doing now is this.", WhoIn(),
                    GraphNodes.Choice("state", StateNames, nameof(NpcBrain.State.Idle), "Player.NpcBrain.State", "What it might be doing"),
                    GraphNodes.Out("yes", PinKind.Bool)),
                s => { var m = M(s); s.Out(0, Value.Of(m != null && m.Current == GraphEnum<NpcBrain.State>.Read(s.In(1)))); return Next.Back; });
            // The chosen step is read from input 1 through GraphEnum and defaults to Self; it is
            // compared with the mind's CareStep. With no mind the answer is false, even if the pin
            // was left at its default.
            kit.Add(
                GraphNodes.Pure(Prefix + "CareIs", "Its step in care is", Doing, false,
                    "Whether where it is with a wound is this.", WhoIn(),
                    GraphNodes.Choice("step", CareSteps, nameof(NpcCare.Self), "Player.NpcCare", "A step in care"),
                    GraphNodes.Out("yes", PinKind.Bool)),
                s => { var m = M(s); s.Out(0, Value.Of(m != null && m.CareStep == GraphEnum<NpcCare>.Read(s.In(1)))); return Next.Back; });
            // What it is doing - yes or no.
            Yes(kit, "Clutching", "Holding a wound shut", Doing, "Holding a wound shut, nothing else.", m => m.Clutching);
            Yes(kit, "Downed", "On the floor", Doing, "On the floor, crawling.", m => m.Downed);
            Yes(kit, "Frightened", "Frightened", Doing, "Startled, backing off or running.", m => m.Frightened);
            Yes(kit, "Fighting", "Fighting", Doing, "Chasing, circling, striking or stepping back from a blow.", m => m.Fighting);
            Yes(kit, "Busy", "Busy", Doing, "Fighting, frightened or going for a weapon.", m => m.Busy);
            // As the game counts - a number rounded to the game's own float precision, so a worked-out
            // one compares exactly as the game's would.
            kit.Add(
                GraphNodes.Pure(Prefix + "Counted", "As the game counts", Kind, false,
                    "A number as the game's own code holds it, to about seven figures. Compare a worked-out number through this to get exactly the game's answer at the very edge.",
                    GraphNodes.In("value", PinKind.Float, 0f), GraphNodes.Out("result", PinKind.Float)),
                s => { s.Out(0, Value.Of((float)s.In(0).Double)); return Next.Back; });
        }

        // Itself - how it is at arms, and where it stands. The game's own numbers.
        private static void Self(NodeKit kit)
        {
            // Four yes-or-no readings of its readiness, then the clock, its nerve and the three
            // trait blends, all read straight from the mind.
            Yes(kit, "IsArmed", "Armed", Itself, "Something to fight with in its hands.", m => m.IsArmed);
            Yes(kit, "WillFight", "Will fight", Itself, "Armed, on its feet, with the nerve to fight whoever it is after.", m => m.WillFight);
            Yes(kit, "WillArm", "Will arm itself", Itself, "The nerve to go and get something to fight with.", m => m.WillArm);
            Yes(kit, "Committed", "Committed", Itself, "In a blow or a charge too far gone to break off.", m => m.Committed);
            Number(kit, "Now", "The clock", Itself, "The game's clock, in seconds.", m => m.Now);
            Number(kit, "Courage", "Its nerve", Itself,
                "Its nerve now, 0 to 1: what it was born with, less what it has just watched happen, more with its own about.",
                m => m.Courage);
            // The pin names give the ends their meaning. The low end is for a wary, rabble or cold
            // mind, the high end for an eager, drilled or devoted one. Each node passes both ends
            // straight to the mind's own method.
            By(kit, "ByAggression", "By its aggression", "wary", "eager", "From one value (the wary) to the other (the eager), by how aggressive it is.",
                (m, a, b) => m.ByAggression(a, b));
            By(kit, "ByDiscipline", "By its discipline", "rabble", "drilled", "From one value (rabble) to the other (drilled), by its discipline.",
                (m, a, b) => m.ByDiscipline(a, b));
            By(kit, "ByLoyalty", "By its loyalty", "cold", "devoted", "From one value (cold) to the other (devoted), by its loyalty.",
                (m, a, b) => m.ByLoyalty(a, b));
        }

        // The ones the mind is about - whether there is one to see, how far off, how many of them.
        private static void Others(NodeKit kit)
        {
            // Most of these readers go through Yes, Number or Whole, so the null-mind default is
            // the same as theirs: false, 0 or 0.
            Yes(kit, "HasTarget", "Has somebody to deal with", About, "Somebody it is after or running from.", m => m.HasTarget);
            Number(kit, "DistanceToTarget", "How far off they are", About,
                "How far off the one it is after is, in metres - 4 more with one of them up on a wall and the other not. Endless with nobody.",
                m => m.DistanceToTarget);
            Whole(kit, "Pack", "Its own with it", About,
                "How many of its own are with it, itself counted.", m => m.Pack);
            // ThreatWithin asks within 2 metres unless wired, and EnemyAbout within 4. The
            // distance is handed to the mind as input 1.
            YesAt(kit, "ThreatWithin", "Threat within", About,
                "Somebody out to hurt it within so many metres.", "metres", 2f, (m, d) => m.ThreatWithin(d));
            YesAt(kit, "EnemyAbout", "Enemy about", About,
                "An enemy of its about, within so many metres.", "metres", 4f, (m, d) => m.EnemyAbout(d));
            // Written out in full rather than through Yes, but it answers the same way: false with
            // no mind, and otherwise the mind's Cornered().
            kit.Add(
                GraphNodes.Pure(Prefix + "Cornered", "Cornered", About, false,
                    "Nowhere left to run - its back to a wall with them close - or they are already on top of it.",
                    WhoIn(), GraphNodes.Out("yes", PinKind.Bool)),
                s => { var m = M(s); s.Out(0, Value.Of(m != null && m.Cornered())); return Next.Back; });
            Yes(kit, "FetchTooLate", "Too late to fetch a weapon", About,
                "Too late to go for something to fight with: they are armed and in reach.", m => m.FetchTooLate);
            Yes(kit, "Dreading", "Dreading", About, "Knows of a danger it can't see.", m => m.Dreading);
            Number(kit, "SinceDread", "Since the dread began", About, "Seconds since it last came to dread something it can't see.", m => m.SinceDread);
            Whole(kit, "FriendsOnTarget", "Friends at its enemy", About,
                "How many of its side are at the one it is fighting.", m => m.FriendsOnTarget);
            Yes(kit, "TargetOpen", "Enemy open", About,
                "The one it fights is open to a blow now.", m => m.TargetOpen());
            Yes(kit, "TargetLooksTired", "Enemy looks spent", About,
                "The one it fights looks spent.", m => m.TargetLooksTired);
            Yes(kit, "FightOnTopOfIt", "Fight on top of it", About,
                "Somebody right on top of it.", m => m.FightOnTopOfIt());
            Yes(kit, "HasAttackSlot", "Its turn at them", About,
                "Its turn at the one it fights: a place among those at them.", m => m.HasAttackSlot());
            Yes(kit, "AnyoneDown", "A friend down", About, "A friend on the floor it can see, near enough to go to.", m => m.AnyoneDown());
            Yes(kit, "BandAtWork", "Its band at work", About, "Its band is advancing, engaging or shooting.", m => m.BandAtWork);
            Yes(kit, "Called", "Called over", About, "A friend called it over to help, a moment ago.", m => m.Called);
            Yes(kit, "HasSuspect", "Somebody for the law", About,
                "Somebody it is dealing with for the law.", m => m.HasSuspect);
        }

        // Weapons - what it is going for, what it has in its hands, the one among them it would fight with on those it fights.
        private static void Weapons(NodeKit kit)
        {
            // Readers for the weapon it went for, a better one close by, and whether this fright
            // is for arming.
            Yes(kit, "WantedLying", "Weapon still lying", Arms, "The weapon it went for still lies where it was.", m => m.WantedLying);
            Yes(kit, "HasUpgrade", "Better weapon close", Arms, "Something better than what it holds lies close enough to go and get.", m => m.HasUpgrade);
            Yes(kit, "Arming", "Arming itself", Arms, "This fright started empty-handed, to put something in its hands.", m => m.Arming);
            Whole(kit, "BestCarried", "Best weapon carried", Arms,
                "The best weapon it carries for how far off they are, by its place in its bag; -1 for none.", m => m.BestCarried());
            // Input 1 is a bag place in the form BestCarried gives it, and -1, meaning nothing
            // carried, is its default. BestCarried's value can be wired straight into it. With no
            // mind the answer is false.
            kit.Add(
                GraphNodes.Pure(Prefix + "RatherFetchLoose", "Rather fetch it", Arms, false,
                    "Whether the weapon lying in sight is worth fetching rather than drawing the one carried (its place in the bag, -1 none).",
                    WhoIn(), GraphNodes.In("carried", PinKind.Int, -1), GraphNodes.Out("yes", PinKind.Bool)),
                s => { var m = M(s); s.Out(0, Value.Of(m != null && m.RatherFetchLoose(s.Int(1)))); return Next.Back; });
            // An action, not a reader. By the tips, what it finds is kept on the mind for
            // FetchLoose to go for, so in a flow this look comes before that order.
            DoYes(kit, "LooseWeaponInSight", "Look for a weapon lying", Arms,
                "A weapon lying where it can see and get it: found and kept for fetching.", m => m.LooseWeaponInSight());
            // Sets the flag Arming reads. Input 1 defaults to true, so an unwired node marks the
            // fright as arming. With no mind the node passes on in silence.
            kit.Add(
                GraphNodes.Act(Prefix + "SetArming", "Set arming itself", Arms, Auth, false,
                    "Whether this fright is to put something in its hands.", WhoIn(), GraphNodes.In("yes", PinKind.Bool, true)),
                s => { var m = M(s); if (m != null) m.Arming = s.Bool(1); return Next.Continue; });
        }

        // Wounds and care - what it has, what it does about them, and asking for help.
        private static void Wounds(NodeKit kit)
        {
            // The wound readers. Like the other readers made through Yes and Number, these give
            // false or 0 with no mind.
            Yes(kit, "Gushing", "Wound pouring", Care, "Something open that pours, that nobody is binding yet.", m => m.Gushing);
            Yes(kit, "FightsOnBleeding", "Fights on bleeding", Care, "Hard enough to keep its blade up with something pouring.", m => m.FightsOnBleeding);
            Yes(kit, "HasWounds", "Can be wounded", Care, "It has wounds to speak of.", m => m.HasWounds);
            Yes(kit, "NeedsDressing", "Wound wants binding", Care, "A wound that wants binding.", m => m.NeedsDressing);
            Number(kit, "Bleeding", "Bleeding", Care, "Health it loses to bleeding a second.", m => m.Bleeding);
            Number(kit, "BloodLost", "Blood lost", Care, "How much blood it has lost, 0 to 1.", m => m.BloodLost);
            Number(kit, "Health", "Its health", Care, "Its health (100 when it has none to speak of).", m => m.Health);
            Yes(kit, "HasBandage", "Has a bandage", Care, "Something to bind a wound with.", m => m.HasBandage);
            Yes(kit, "PatchedLately", "Patched up lately", Care, "Bound itself, or pulled back to, a moment ago.", m => m.PatchedLately);
            Yes(kit, "CareLookWait", "Looked lately", Care, "Looked about for wounds to see to a moment ago.", m => m.CareLookWait);
            // The care it chose - what weighing care found worth most, kept until care begins
            // (Player.NpcCareChoice's own names).
            kit.Add(
                GraphNodes.Pure(Prefix + "CareChoice", "Care it chose", Care, false,
                    "What weighing care found worth most, kept until care begins.", WhoIn(),
                    new PinDef { Name = "value", Kind = PinKind.Enum, Type = "Player.NpcCareChoice", Choices = CareChoices, Out = true }),
                s => { var m = M(s); s.Out(0, m != null ? GraphEnum<NpcCareChoice>.Write(m.CareChoice) : Value.Nothing); return Next.Back; });
            // Writes the value that CareChoice reads back. The choice pin defaults to None, so an
            // unwired node sets the kept choice back to None.
            kit.Add(
                GraphNodes.Act(Prefix + "SetCareChoice", "Note care chosen", Care, Auth, false,
                    "What weighing care found worth most, kept until care begins.", WhoIn(),
                    GraphNodes.Choice("choice", CareChoices, nameof(NpcCareChoice.None), "Player.NpcCareChoice")),
                s => { var m = M(s); if (m != null) m.CareChoice = GraphEnum<NpcCareChoice>.Read(s.In(1)); return Next.Continue; });
            // When input 1 is true, the search is narrowed to urgent cases; it is false unless
            // wired. The answer says whether a friend was found, and by GoHelp's tip that friend
            // is the one GoHelp goes to.
            kit.Add(
                GraphNodes.Act(Prefix + "FindCare", "Find a friend to see to", Care, Auth, false,
                    "A friend to go to (only the worst, if urgent only): found and kept for the help to go to.", WhoIn(),
                    GraphNodes.In("urgentOnly", PinKind.Bool, false, null, null, "Urgent only"), GraphNodes.Out("yes", PinKind.Bool)),
                s => { var m = M(s); s.Out(0, Value.Of(m != null && m.FindCare(s.Bool(1)))); return Next.Continue; });
        }

        // An order to itself, filed under the given category.
        private static void DoIn(NodeKit kit, string name, string title, string cat, string tip, Action<INpcMind> act)
        {
            // Like Do, but filed under a category of the caller's choosing and without the problem
            // report: with no mind it passes on in silence.
            kit.Add(
                GraphNodes.Act(Prefix + name, title, cat, Auth, false, tip, WhoIn()),
                s => { var m = M(s); if (m != null) act(m); return Next.Continue; });
        }

        // Whom it deals with, and how it fights.
        private static void Choices(NodeKit kit)
        {
            // Choosing whom to deal with: somebody hostile, a grudge, or whoever comes at it.
            DoYes(kit, "HostileToTake", "Look for somebody hostile", Whom,
                "Somebody it would fall on at sight, with a reason to: found and kept for taking.",
                m => m.HostileToTake());
            // Pairs with HostileToTake above. The look finds and keeps the hostile one, and this
            // order acts on what was kept.
            DoIn(kit, "TakeHostile", "Take the hostile one", Whom,
                "Goes for the hostile one found, shouting to its own and pointing them out.",
                m => m.TakeHostile());
            Yes(kit, "GrudgeInSight", "Grudge in sight", Whom,
                "Somebody it holds a grudge against, back in sight.", m => m.GrudgeInSight);
            Yes(kit, "LetsGrudgeBe", "Lets the grudge be", Whom,
                "It gave up on the one it holds a grudge against, while they keep off its ground.",
                m => m.LetsGrudgeBe);
            DoIn(kit, "TakeGrudge", "Take up the grudge", Whom,
                "Goes for the one it holds a grudge against, taking up the fight with a shout.",
                m => m.TakeGrudge());
            // Another look that finds and keeps; TakeAttacker below goes for the one kept here.
            DoYes(kit, "AttackerInSight", "Look for whoever comes at it", Whom,
                "Somebody fighting with it for their target, close and in sight: found and kept.",
                m => m.AttackerInSight());
            Yes(kit, "LetsAttackerBe", "Lets them be", Whom,
                "It gave up on the one found coming at it, while they keep off its ground.",
                m => m.LetsAttackerBe);
            Yes(kit, "Pressed", "Struck a moment ago", Whom,
                "Struck a moment ago: it fights back past its ground.", m => m.Pressed);
            // Acts on the one AttackerInSight kept.
            DoIn(kit, "TakeAttacker", "Take whoever comes at it", Whom,
                "Goes for the one found coming at it.", m => m.TakeAttacker());
            DoIn(kit, "LookAgain", "Look for someone better", Whom,
                "Having picked a fight, looks again now and then for someone nearer or more worth it - or the one its band gives it.",
                m => m.LookAgain());
            // A threat it knows of.
            Yes(kit, "KnowsThreat", "Knows of a threat", Whom,
                "Somebody it knows for a threat about, alive.", m => m.KnowsThreat);
            Yes(kit, "ThreatWorthIt", "Threat worth it", Whom,
                "The known threat is worth reacting to on sight alone: known for violence, not only heard of.", m => m.ThreatWorthIt);
            Yes(kit, "BandLetsThreat", "Its band lets it", Whom,
                "Its band lets it go for the known threat.", m => m.BandLetsThreat);
            Yes(kit, "LetsThreatBe", "Lets the threat be", Whom,
                "It gave up on the known threat, while they keep off its ground.", m => m.LetsThreatBe);
            // ... and those it deals with for the law.
            Yes(kit, "IsLawman", "Keeps the law", Whom,
                "A soldier keeping the law.", m => m.IsLawman);
            Yes(kit, "ThreatForTheLaw", "The law's business", Whom,
                "The known threat is the law's business: somebody the law deals with, not an enemy its kind fights.",
                m => m.ThreatForTheLaw);
            // Confronting for the law and simply taking the threat are separate orders. By
            // ThreatForTheLaw's tip, that reader is the one that tells which case applies.
            DoIn(kit, "ConfrontThreat", "Take them for the law", Whom,
                "Goes to take the known threat for the law, steel out.", m => m.ConfrontThreat());
            DoIn(kit, "TakeThreat", "Take the threat", Whom,
                "Takes the known threat as the one it deals with.", m => m.TakeThreat());
            // ... and dealing with - shouting to its own, or getting out of the way of drawn steel.
            DoIn(kit, "Shout", "Shout to its own", Whom,
                "Shouts to its own: anybody near enough hears, walls muffling it.", m => m.Shout());
            // Harmless folk: steel out near it is reason to step away.
            Yes(kit, "ScaredByWeapons", "Harmless", Whom,
                "Its kind is harmless: steel out near it is reason to step away.", m => m.ScaredByWeapons);
            // Pairs with ScaredByWeapons above, which by its tip marks the harmless kinds for whom
            // drawn steel is a reason to move away.
            DoIn(kit, "MindDrawnSteel", "Mind the steel drawn", Whom,
                "Steel out near it, in the hands of somebody who would use it: it gets away, or steps back.", m => m.MindDrawnSteel());
            // How it fights.
            Yes(kit, "Ranged", "Fights from afar", Fight, "Fights with a bow, a crossbow or a gun.", m => m.Ranged);
            Yes(kit, "RegroupLookWait", "Weighed falling back lately", Fight, "Weighed falling back a moment ago.", m => m.RegroupLookWait);
            // Sets the wait that RegroupLookWait reads, 1 second unless wired. With no mind
            // nothing is set.
            kit.Add(
                GraphNodes.Act(Prefix + "RegroupLookIn", "Weigh falling back again in", Fight, Auth, false,
                    "Won't weigh falling back again for so many seconds.", WhoIn(), GraphNodes.In("seconds", PinKind.Float, 1f)),
                s => { var m = M(s); if (m != null) m.RegroupLookIn(s.Float(1)); return Next.Continue; });
            // Counts armed enemies within input 1 metres, 3.5 unless wired. The count is 0 with no
            // mind.
            kit.Add(
                GraphNodes.Pure(Prefix + "EnemiesNear", "Enemies on it", Fight, false,
                    "Armed enemies right on it, within so many metres.", WhoIn(), GraphNodes.In("metres", PinKind.Float, 3.5f),
                    GraphNodes.Out("count", PinKind.Int)),
                s => { var m = M(s); s.Out(0, Value.Of(m != null ? m.EnemiesNear(s.Float(1)) : 0)); return Next.Back; });
            Yes(kit, "HurtBadly", "Badly hurt", Fight, "Under half its health.", m => m.HurtBadly);
            // Finds and keeps the friend that Regroup, further down, backs toward.
            DoYes(kit, "FindFriendToFallBackOn", "Look for a friend to fall back on", Fight,
                "Somebody of its own on their feet and armed, not too far and not past the enemy: found and kept.", m => m.FindFriendToFallBackOn());
            // The numbers it fights by - born with, and read now - for the graph to read.
            Number(kit, "BornCourage", "Nerve it was born with", Fight, "The nerve it was born with, 0 to 1.", m => m.BornCourage);
            Number(kit, "Skill", "Its craft", Fight, "Its skill at arms, 0 to 1.", m => m.Skill);
            Number(kit, "Steel", "Trusts its harness", Fight,
                "How little the blows of the one in front of it tell through its harness, 0 to 1.", m => m.Steel);
            Number(kit, "WadingIn", "Wades in", Fight,
                "How hard it wades in, 0 to 1 (a knight in plate among rabble).", m => m.WadingIn);
            DoIn(kit, "Regroup", "Fall back on the friend", Fight,
                "Backs toward the friend found, facing the enemy, calling them in.", m => m.Regroup());
            // Not a fixed trait: each run of the node calls Random() again, so two runs give two
            // draws.
            Number(kit, "Random", "Its dice", Fight,
                "A number from 0 to 1, from the brain's own dice: a new one every time it is asked.", m => m.Random());
            // Filed under Kind with the other NpcTuning values, though it is set among the
            // fighting nodes.
            Number(kit, "ComboChance", "Strings blows", Kind,
                "Chance of a follow-up blow, for a master (NpcTuning combo chance).", m => m.ComboChance);
            Number(kit, "ArcherPress", "Presses a bowman", Kind,
                "More follow-ups against somebody who shoots (NpcTuning archer press).", m => m.ArcherPress);
            Number(kit, "PressTired", "Presses the spent", Kind,
                "More follow-ups against somebody spent (NpcTuning press tired).", m => m.PressTired);
            Whole(kit, "MaxCombo", "Longest string", Kind,
                "The most blows in one string (NpcTuning max combo).", m => m.MaxCombo);
            Yes(kit, "PreyIsArcher", "Fights a bowman", Fight,
                "The one it fights shoots: it presses them.", m => m.PreyIsArcher);
            Number(kit, "ComboBonus", "Read of their fight", Fight,
                "What reading their fight gives its strings: more trading blows, more pressing a weakness.", m => m.ComboBonus);
            Whole(kit, "ComboLeft", "Blows left in the string", Fight,
                "Follow-up blows left in the string it is throwing.", m => m.ComboLeft);
            Yes(kit, "CanAffordSwing", "Breath for a blow", Fight,
                "Breath enough for another blow and a guard after it.", m => m.CanAffordSwing());
            Yes(kit, "Sparing", "Gives quarter", Fight,
                "Giving quarter to a foe who is down.", m => m.Sparing);
            DoIn(kit, "EndString", "End the string", Fight, "The string of blows ends here.", m => m.EndString());
            // A blow - the next one of its string, and stepping back from theirs.
            DoIn(kit, "NextBlow", "Next blow", Fight,
                "The next blow of the string: its lane and blow chosen, a feint perhaps.", m => m.NextBlow());
            DoIn(kit, "BackOff", "Step back", Fight,
                "Steps back from the blow.", m => m.BackOff());
            Number(kit, "Release", "Their blow lands at", Fight,
                "When the blow coming lands, by the clock.", m => m.Release);
            Yes(kit, "ArmedToGuard", "Something to guard with", Fight,
                "Something in its hands to guard with.", m => m.ArmedToGuard);
            Yes(kit, "Perfect", "Perfect", Fight,
                "Every blow read and met perfectly (a test's or a boss's).", m => m.Perfect);
            Number(kit, "TimingError", "Its timing's error", Fight,
                "How far off its timing is, by its skill.", m => m.TimingError);
            Number(kit, "Dazed", "Dazed", Fight,
                "How dazed it is: 1 clear-headed, more with a blow to the head.", m => m.Dazed);
            Yes(kit, "GuardUp", "Guard up", Fight, "Its guard is up already.", m => m.GuardUp);
            Number(kit, "DodgeChance", "Dodges", Fight,
                "The chance it dodges, by its craft and how its fight is going.", m => m.DodgeChance);
            Number(kit, "BlockChance", "Guards", Fight,
                "The chance it gets its guard up, by its craft and how its fight is going.", m => m.BlockChance);
            Number(kit, "ParryChance", "Parries", Fight, "The chance a guard is a parry, by its craft.", m => m.ParryChance);
            Number(kit, "ReadRhythm", "Reads their rhythm", Fight,
                "The longer their string goes on, the better it reads it.", m => m.ReadRhythm);
            Yes(kit, "TheirsIsHook", "Their blow a hook", Fight,
                "The blow coming is a hook.", m => m.TheirsIsHook);
            Yes(kit, "HasShield", "Has a shield", Fight, "A shield on its arm.", m => m.HasShield);
            Yes(kit, "ShieldParries", "Can parry", Fight,
                "Its shield, or its weapon, can parry.", m => m.ShieldParries);
            Yes(kit, "CanStepClear", "A step clears it", Fight,
                "A step can clear the blow coming.", m => m.CanStepClear());
            // Input 1 says whether it is to be counted as armed; it is true unless wired and is
            // passed on to the mind's ParriesAll. A graph can wire false to ask the question for
            // the empty-handed case.
            kit.Add(
                GraphNodes.Pure(Prefix + "ParriesAll", "Parries everything", Fight, false,
                    "Meets every blow with a parry: perfect, armed, and both its hands can.", WhoIn(),
                    GraphNodes.In("armed", PinKind.Bool, true),
                    GraphNodes.Out("yes", PinKind.Bool)),
                s => { var m = M(s); s.Out(0, Value.Of(m != null && m.ParriesAll(s.Bool(1)))); return Next.Back; });
            Yes(kit, "TrustsHarness", "Its harness takes it", Fight,
                "The blow coming lands where its harness turns it.", m => m.TrustsHarness());
            DoIn(kit, "StrikeAsItLands", "Strike as it lands", Fight,
                "Takes the blow on its harness and strikes as it lands.", m => m.StrikeAsItLands());
            Number(kit, "MinWindup", "Its quickest windup", Fight,
                "Its windup at its shortest, in seconds.", m => m.MinWindup);
            Number(kit, "TradeEdge", "Trades well", Fight,
                "How much more its blows tell on them than theirs on it.", m => m.TradeEdge);
            // A look and an order in one. It answers whether it traded, so a graph can branch on
            // whether the blow was answered.
            DoYes(kit, "TradeBack", "Trade the blow", Fight,
                "Answers the blow with its own, when that is the better trade; whether it did.", m => m.TradeBack());
            Number(kit, "StepOutChance", "Steps out", Fight,
                "The chance it steps out of reach of the blow coming.", m => m.StepOutChance());
            Yes(kit, "BeatenToIt", "Beaten to it", Fight, "Their blow lands before its own.", m => m.BeatenToIt());
            Number(kit, "UnderFire", "Under their string", Fight,
                "More guard the longer their string goes on.", m => m.UnderFire);
            Yes(kit, "ComesAtAGap", "Comes at a gap", Fight,
                "The blow coming finds a gap in what it wears.", m => m.ComesAtAGap());
            Number(kit, "LaneRead", "Reads the side", Fight,
                "How surely it reads which side a blow comes from.", m => m.LaneRead);
            // Input 1 is how to meet the blow, taken from NpcDefence's names and set to Guard by
            // default. Input 2 is the clock time it means to meet it at, 0 unless wired. Both are
            // read only when there is a mind.
            kit.Add(
                GraphNodes.Act(Prefix + "MeetBlow", "Meet the blow", Fight, Auth, false,
                    "Means to meet the blow so, at that moment: the guard, a parry, a step out, a dodge.",
                    WhoIn(),
                    GraphNodes.Choice("how", Defences, nameof(NpcDefence.Guard), "Player.NpcDefence"),
                    GraphNodes.In("at", PinKind.Float, 0f, null, "When, by the clock", null)),
                s => { var m = M(s); if (m != null) m.MeetBlow(GraphEnum<NpcDefence>.Read(s.In(1)), s.Float(2)); return Next.Continue; });
        }

        // Its day and the world about it.
        private static void World(NodeKit kit)
        {
            // Its day: the blocks of its schedule.
            kit.Add(
                GraphNodes.Pure(Prefix + "day/HeldBlock", "Block it is held to", DayCat, false,
                    "The block a story holds it to, by its place in its schedule; -1 for none.",
                    WhoIn(), GraphNodes.Out("block", PinKind.Int)),
                s => { var d = DayOf(s); s.Out(0, Value.Of(d?.HeldBlock ?? -1)); return Next.Back; });
            // The day nodes read the schedule through DayOf, not through the mind. With none, the
            // null-conditional falls through to -1, so a missing schedule and "no block" read the
            // same.
            kit.Add(
                GraphNodes.Pure(Prefix + "day/BlockAt", "Block at the hour", DayCat, false,
                    "The block running at this hour: the latest started whose condition holds and that hasn't ended; -1 for none.",
                    WhoIn(), GraphNodes.In("hour", PinKind.Float, 8f), GraphNodes.Out("block", PinKind.Int)),
                s => { var d = DayOf(s); s.Out(0, Value.Of(d?.BlockAt(s.Float(1)) ?? -1)); return Next.Back; });
            kit.Add(
                GraphNodes.Pure(Prefix + "day/BlockAfter", "Next block after the hour", DayCat, false,
                    "The next block to start after this hour whose condition holds; -1 for none.",
                    WhoIn(), GraphNodes.In("hour", PinKind.Float, 8f), GraphNodes.Out("block", PinKind.Int)),
                s => { var d = DayOf(s); s.Out(0, Value.Of(d?.BlockAfter(s.Float(1)) ?? -1)); return Next.Back; });
            // False with no schedule, through the same null-conditional fallback as the block
            // readers.
            kit.Add(
                GraphNodes.Pure(Prefix + "day/LeaveEarly", "Leaves early", DayCat, false,
                    "It sets off for the next block early enough to be there when it starts.",
                    WhoIn(), GraphNodes.Out("yes", PinKind.Bool)),
                s => { var d = DayOf(s); s.Out(0, Value.Of(d?.LeaveEarly ?? false)); return Next.Back; });
            kit.Add(
                GraphNodes.Pure(Prefix + "day/CurrentBlock", "Block it is in", DayCat, false,
                    "The block it is in now, or on its way to, by its place; -1 for none.",
                    WhoIn(), GraphNodes.Out("block", PinKind.Int)),
                s => { var d = DayOf(s); s.Out(0, Value.Of(d?.CurrentBlock ?? -1)); return Next.Back; });
            // Input 1 is the block's place and input 2 the hour, 8 unless wired. With no schedule
            // the answer is 0 hours.
            kit.Add(
                GraphNodes.Pure(Prefix + "day/HoursUntil", "Hours until it starts", DayCat, false,
                    "Hours from this hour until a block starts, round the clock.",
                    WhoIn(), GraphNodes.In("block", PinKind.Int, 0), GraphNodes.In("hour", PinKind.Float, 8f),
                    GraphNodes.Out("hours", PinKind.Float)),
                s => { var d = DayOf(s); s.Out(0, Value.Of(d?.HoursUntil(s.Int(1), s.Float(2)) ?? 0f)); return Next.Back; });
            // Takes only the block's place; 0 minutes with no schedule.
            kit.Add(
                GraphNodes.Pure(Prefix + "day/TravelMinutes", "Minutes to walk there", DayCat, false,
                    "Game minutes the walk to a block's place takes from here, near enough.",
                    WhoIn(), GraphNodes.In("block", PinKind.Int, 0),
                    GraphNodes.Out("minutes", PinKind.Float)),
                s => { var d = DayOf(s); s.Out(0, Value.Of(d?.TravelMinutes(s.Int(1)) ?? 0f)); return Next.Back; });
            // Reads the mind, not the schedule, so the answer is 0 with no mind.
            kit.Add(
                GraphNodes.Pure(Prefix + "Hour", "The hour", DayCat, false,
                    "The hour of the day, 0 to 24: 6 is Prime, 12 noon, 18 Vespers (12 with no clock).", WhoIn(), GraphNodes.Out("value", PinKind.Float)),
                s => { var m = M(s); s.Out(0, Value.Of(m != null ? m.Hour : 0f)); return Next.Back; });
            Number(kit, "SinceDoing", "Doing it for", Doing,
                "Seconds since it took up the activity it is doing.", m => m.SinceDoing);
            // Searches within input 1 metres, 8 unless wired. The body found is kept for GoToBody,
            // which by its tip walks to it and won't go to that one again.
            kit.Add(
                GraphNodes.Act(Prefix + "BodyNear", "Look for a body", About, Auth, false,
                    "A body lying within so many metres that it can see and hasn't gone to yet: found and kept for going to.",
                    WhoIn(), GraphNodes.In("metres", PinKind.Float, 8f), GraphNodes.Out("yes", PinKind.Bool)),
                s => { var m = M(s); s.Out(0, Value.Of(m != null && m.BodyNear(s.Float(1)))); return Next.Continue; });
            // GoToBody and StandStill go through Do, so with no mind each reports a problem.
            Do(kit, "GoToBody", "Go to the body", "Walks to the body found; it won't go to that one again.", m => m.GoToBody());
            Yes(kit, "OnErrand", "On its way", Doing, "On its way somewhere it was sent.", m => m.OnErrand);
            Do(kit, "StandStill", "Stand still", "Stops where it is and stands, as it does with nothing to do.", m => m.StandStill());
        }

        // Its kind's settings - the ranges and times its kind is built with.
        private static void Settings(NodeKit kit)
        {
            // Plain readers of the kind's tuning values, each 0 with no mind.
            Number(kit, "CorneredDistance", "Cornered within", Kind,
                "This close and there is no running - it fights, or it is caught (NpcTuning cornered distance).", m => m.CorneredDistance);
            Number(kit, "CareBreaksAt", "Care breaks at", Kind,
                "Somebody this close stops any binding (NpcTuning care breaks at).", m => m.CareBreaksAt);
            Number(kit, "DangerRange", "Danger range", Kind,
                "How far off a threat still counts while seeing to wounds (NpcTuning danger range).", m => m.DangerRange);
            Number(kit, "PatchUpBleeding", "Bleeding worth binding", Kind,
                "Bleeding a second worth pulling out of a fight for (NpcTuning patch up bleeding).", m => m.PatchUpBleeding);
            Number(kit, "HelpCourage", "Nerve to help", Kind,
                "The nerve it takes to go to a friend with a threat about - less for the loyal (NpcTuning help courage).", m => m.HelpCourage);
        }

        // What it does - wounds, care, running, fighting.
        private static void Doings(NodeKit kit)
        {
            // Wounds - hold one shut, let go, or put the cloth away.
            Do(kit, "HoldWound", "Hold the wound", "Stops whatever it was doing and holds the wound shut.", m => m.HoldWound());
            // HoldWound, LetGoOfWound and CleanupCare all go through Do, so with no mind each one
            // reports a problem before the flow continues.
            Do(kit, "LetGoOfWound", "Let go of the wound", "Lets go of the wound, and puts any cloth away.", m => m.LetGoOfWound());
            Do(kit, "CleanupCare", "Put the cloth away", "The hands let go and the cloth put away.", m => m.CleanupCare());
            // Seeing to its own wounds.
            DoFor(kit, "PatchUpIn", "Patch up again in", "Won't pull back to bind itself again for so many seconds.",
                "seconds", 4f, (m, t) => m.PatchUpIn(t));
            Do(kit, "StartWithdraw", "Back out to bind itself", "Backs out behind its friends to bind itself.", m => m.StartWithdraw());
            // Filed with the orders under SetsGoing. False means it could not start now, but the
            // flow goes on either way. CareForSelf's tip wants the bandage out first, so this
            // answer is the one to branch on.
            DoYes(kit, "BeginBandaging", "Take out a bandage", SetsGoing, "Starts binding its own wound; no when it can't now.", m => m.BeginBandaging());
            Do(kit, "CareForSelf", "See to itself", "Sees to its own wound (after the bandage is out).", m => m.CareForSelf());
            // Seeing to friends - looking again in so many seconds, forgetting who called, going to them.
            DoFor(kit, "LookForCareIn", "Look for wounds again in", "Looks for wounds to see to again in so many seconds.",
                "seconds", 2f, (m, t) => m.LookForCareIn(t));
            Do(kit, "ForgetCall", "Forget who called", "Forgets the friend who called it over.", m => m.ForgetCall());
            Do(kit, "GoHelp", "Go to the friend", "Goes to the friend care found.", m => m.GoHelp());
            // Dropping the blow it had going.
            Do(kit, "DropBlow", "Let the blow go", "The blow it had going let go of, and any string after it.", m => m.DropBlow());
            // Running from what it fears, going for a weapon, backing away, startled, committing to a charge.
            Do(kit, "Flee", "Run", "Runs from whatever it fears.", m => m.Flee());
            Do(kit, "SeekUpgrade", "Go for the better weapon", "Goes for the better weapon lying close.", m => m.SeekUpgrade());
            Do(kit, "FetchLoose", "Go for the weapon lying", "Goes for the weapon found lying in sight.", m => m.FetchLoose());
            Do(kit, "BackAway", "Back away", "Backs out of reach, still watching.", m => m.BackAway());
            Do(kit, "Startle", "Start", "Stands frozen a moment, staring at what startled it.", m => m.Startle());
            Do(kit, "Commit", "Commit", "Goes in, too far to break off.", m => m.Commit());
            // Going at it, or letting it go.
            Do(kit, "Chase", "Go after them", "Goes after whoever it is after.", m => m.Chase());
            // By its tip, this lets go of more than the blow DropBlow drops: the string, the wait
            // for a swing and the cover it kept to.
            Do(kit, "LeaveFight", "Leave the fight",
                "Lets go of the fight: the string of blows, the wait for a swing, the cover it kept to.", m => m.LeaveFight());
            Do(kit, "TakeUpCase", "Deal with them for the law", "Goes to deal with somebody for the law.", m => m.TakeUpCase());
            Do(kit, "StopFacing", "Look where it likes", "Looks wherever it likes again.", m => m.StopFacing());
            Do(kit, "BackToDay", "Back to its day", "Nobody left to deal with: searches, stands down, or goes back to its place.", m => m.BackToDay());
        }

        // The activity decider: the activities its kind knows, how much it wants each, and the one it has taken up.
        // An activity is passed by its place in its kind's list; -1 for none.
        private static PinDef ActivityIn(string name = "activity")
        {
            // Activity pins carry an int, a place in the kind's list. The default, -1, names none,
            // and Begin and End below skip any negative place.
            return GraphNodes.In(name, PinKind.Int, -1, null,
                "An activity by its place in its kind's list (-1 none)", "Activity");
        }

        /// <summary>
        /// The same convention as ActivityIn on the output side: -1 stands for none.
        /// </summary>
        private static PinDef ActivityOut(string name = "activity")
        {
            return GraphNodes.Out(name, PinKind.Int, null,
                "An activity by its place in its kind's list (-1 none)", "Activity");
        }

        /// <summary>
        /// Reads and drives the activity decider. The kind's list is reached through NpcMinds, and
        /// the chosen place is read from or written to the mind's Doing.
        /// </summary>
        private static void Decider(NodeKit kit)
        {
            // 0 with no mind, so a loop over places from 0 to Count runs no times.
            kit.Add(
                GraphNodes.Pure(DecidePrefix + "Count", "Activities", Deciding, false,
                    "How many activities its kind weighs.", WhoIn(), GraphNodes.Out("count", PinKind.Int)),
                s => { var m = M(s); s.Out(0, Value.Of(m != null ? NpcMinds.Count(m) : 0)); return Next.Back; });
            // Returns "-" with no mind; otherwise the name comes from NpcMinds.Name for the place
            // on input 1.
            kit.Add(
                GraphNodes.Pure(DecidePrefix + "Name", "Activity's name", Deciding, false,
                    "An activity's name (\"-\" for none).", WhoIn(), ActivityIn(), GraphNodes.Out("name", PinKind.Text)),
                s => { var m = M(s); s.Out(0, Value.Of(m != null ? NpcMinds.Name(m, s.Int(1)) : "-")); return Next.Back; });
            // Looks up a name, "Routine" unless wired, in this mind's kind. It gives -1 with no
            // mind or when there is no such name, and the activity pins take that -1 as none.
            kit.Add(
                GraphNodes.Pure(DecidePrefix + "Find", "Activity named", Deciding, false,
                    "An activity of its kind by its name (Fright, Engage, a mod's own...); -1 when its kind has none of that name.",
                    WhoIn(), GraphNodes.In("name", PinKind.Text, "Routine"), ActivityOut()),
                s => { var m = M(s); s.Out(0, Value.Of(m != null ? NpcMinds.Find(m, s.Text(1)) : -1)); return Next.Back; });
            // Gives -1 with no mind; otherwise NpcMinds picks the activity by asking the kind's
            // activities whether they are under way.
            kit.Add(
                GraphNodes.Pure(DecidePrefix + "Running", "Activity under way", Deciding, false,
                    "The activity it is doing now by what it is doing: the first that says it is under way (a mod's own asked first while it is the one). -1 for none.",
                    WhoIn(), ActivityOut()),
                s => { var m = M(s); s.Out(0, Value.Of(m != null ? NpcMinds.RunningActivity(m) : -1)); return Next.Back; });
            kit.Add(
                GraphNodes.Pure(DecidePrefix + "IsRunning", "Is under way", Deciding, false,
                    "Whether an activity says it is under way.", WhoIn(), ActivityIn(),
                    GraphNodes.Out("yes", PinKind.Bool)),
                s => { var m = M(s); s.Out(0, Value.Of(m != null && NpcMinds.Running(m, s.Int(1)))); return Next.Back; });
            // Reads the mind's kept Doing directly, which is -1 with no mind. SetDoing below is
            // the only node here that writes it.
            kit.Add(
                GraphNodes.Pure(DecidePrefix + "Doing", "Activity it is doing", Deciding, false,
                    "The activity it last took up (-1 none).", WhoIn(), ActivityOut()),
                s => { var m = M(s); s.Out(0, Value.Of(m != null ? m.Doing : -1)); return Next.Back; });
            // Stores the wired place as it is. With no mind nothing is stored.
            kit.Add(
                GraphNodes.Act(DecidePrefix + "SetDoing", "Set activity it is doing", Deciding, Auth, false,
                    "Takes an activity as the one it is doing - without beginning it or ending the one before.",
                    WhoIn(), ActivityIn()),
                s => { var m = M(s); if (m != null) m.Doing = s.Int(1); return Next.Continue; });
            // An action rather than a reader, so it runs in the flow. Input 2 asks for the score
            // of keeping on with an activity already under way. The score is 0 with no mind.
            kit.Add(
                GraphNodes.Act(DecidePrefix + "Score", "Weigh activity", Deciding, Auth, false,
                    "How much it wants an activity now, 0 not at all to 1 nothing matters more: its kind's Score for it, a mod's graph or ours.",
                    WhoIn(), ActivityIn(), GraphNodes.In("running", PinKind.Bool, false, null, "Weighed as the one under way: how much it wants to go on with it", "Under way"),
                    GraphNodes.Out("score", PinKind.Float)),
                s => { var m = M(s); s.Out(0, Value.Of(m != null ? NpcMinds.Score(m, s.Int(1), s.Bool(2)) : 0f)); return Next.Continue; });
            // Hands the place and score to the mind's Scored. Nothing is written to any output.
            kit.Add(
                GraphNodes.Act(DecidePrefix + "Scored", "Note what it is worth", Deciding, Auth, false,
                    "Keeps what an activity was weighed at, for the debug view and the brain debugger.", WhoIn(), ActivityIn(), GraphNodes.In("score", PinKind.Float, 0f)),
                s => { var m = M(s); if (m != null) m.Scored(s.Int(1), s.Float(2)); return Next.Continue; });
            // Does nothing when there is no mind or the place is negative, so the -1 "none" from
            // Find or Running can be wired in as it is.
            kit.Add(
                GraphNodes.Act(DecidePrefix + "Begin", "Begin activity", Deciding, Auth, false,
                    "Starts an activity: its kind's Begin for it, a mod's graph or ours.",
                    WhoIn(), ActivityIn()),
                s => { var m = M(s); if (m != null && s.Int(1) >= 0) NpcMinds.Begin(m, s.Int(1)); return Next.Continue; });
            // Guarded the same way as Begin: no mind or a negative place does nothing.
            kit.Add(
                GraphNodes.Act(DecidePrefix + "End", "End activity", Deciding, Auth, false,
                    "Lets an activity go: its kind's End for it, a mod's graph or ours.",
                    WhoIn(), ActivityIn()),
                s => { var m = M(s); if (m != null && s.Int(1) >= 0) NpcMinds.End(m, s.Int(1)); return Next.Continue; });
            // m?.Plan covers both a missing mind and a kind without a Plan, and both give 0.2.
            kit.Add(
                GraphNodes.Pure(DecidePrefix + "Every", "Thinks every", Deciding, false,
                    "Seconds between one weighing up and the next for its kind (0.2 unless a mod says).",
                    WhoIn(), GraphNodes.Out("seconds", PinKind.Float)),
                s => { var m = M(s); s.Out(0, Value.Of(m?.Plan != null ? m.Plan.Every : 0.2f)); return Next.Back; });
            // Guarded like Every; both gaps give 0.05.
            kit.Add(
                GraphNodes.Pure(DecidePrefix + "Stickiness", "Stickiness", Deciding, false,
                    "How much an activity under way has to be beaten by before it is dropped, for its kind (0.05 unless a mod says).",
                    WhoIn(), GraphNodes.Out("value", PinKind.Float)),
                s => { var m = M(s); s.Out(0, Value.Of(m?.Plan != null ? m.Plan.Stickiness : 0.05f)); return Next.Back; });
            // This node has no who pin, so keep is input 0 and stickiness input 1. With keep 0.6
            // and stickiness 0.05 the float sum gives a bar of 0.65. With keep 0, or any negative
            // value, the bar is 0.
            kit.Add(
                // The bar to beat: the worth of the one under way plus the stickiness, worked out in float as
                // the game does - nothing when nothing is under way.
                GraphNodes.Pure(DecidePrefix + "Bar", "Bar to beat", Deciding, false,
                    "What another activity must be worth to take over: the one under way's worth and the stickiness - nothing when nothing is under way. Worked out as the game does, in its own numbers.",
                    GraphNodes.In("keep", PinKind.Float, 0f, null, "What the activity under way is worth", "Under way's worth"),
                    GraphNodes.In("stickiness", PinKind.Float, 0.05f), GraphNodes.Out("bar", PinKind.Float)),
                s => { float keep = s.Float(0); s.Out(0, Value.Of(keep > 0f ? keep + s.Float(1) : 0f)); return Next.Back; });
            // The wait defaults to 0.2 seconds, the same value Every falls back to. With no mind
            // nothing is set.
            kit.Add(
                GraphNodes.Act(DecidePrefix + "DecideIn", "Think again in", Deciding, Auth, false,
                    "Weighs up again no sooner than this many seconds from now - at once all the same when something happens.",
                    WhoIn(), GraphNodes.In("seconds", PinKind.Float, 0.2f)),
                s => { var m = M(s); if (m != null) m.DecideIn(s.Float(1)); return Next.Continue; });
        }

        // The part nodes - one per brain part, and one more for the game's own version of it.
        private static void PartNodes(NodeKit kit)
        {
            // Each BrainPart in BrainParts.All yields two nodes with the same pins. The NodeId
            // node runs whatever the kind has, and the OursId node, filed under Ours, runs the
            // game's own code.
            foreach (var part in BrainParts.All)
            {
                // Built fresh for each part, so one part's extra pins never carry over to the
                // next.
                var pins = new List<PinDef> { WhoIn() };
                // A part takes at most one extra input, at index 1: either the running flag or a
                // second value. The second value defaults to 8 for a float pin and to empty text
                // otherwise. Runs reads it as s.Bool(1), s.Float(1) or s.Text(1), depending on the
                // part.
                if (part.TakesRunning) pins.Add(GraphNodes.In("running", PinKind.Bool, false, null, "Weighed as the one under way: how much it wants to go on with it", "Under way"));
                else if (part.TakesSecond) pins.Add(GraphNodes.In(part.Second, part.SecondKind, part.SecondKind == PinKind.Float ? (object)8f : "", null, null, part.SecondTitle));
                // The default kind means the part gives nothing back, so no output pin is made for it.
                if (part.Gives != default(PinKind)) pins.Add(GraphNodes.Out(part.Output, part.Gives));
                // The node that runs whichever version the kind has. Its tip says as much, after
                // the part's own tip.
                kit.Add(
                    GraphNodes.Act(part.NodeId, part.Title, Parts, Auth, false,
                        part.Tip + " Whichever its kind has: a mod's graph, or the game's own.", pins.ToArray()),
                    Runs(part, false));
                // Its twin, titled with "(the game's)" added. Runs with ours set to true reaches
                // the game's code even when a mod stands in.
                kit.Add(
                    GraphNodes.Act(part.OursId, part.Title + " (the game's)", Ours, Auth, false, part.Tip + " The game's own code for it, whatever a mod stands in.", pins.ToArray()),
                    Runs(part, true));
            }
        }

        /// <summary>
        /// Builds the run delegate for one part node. p.Of picks which brain function is called,
        /// and ours picks between the game's own version and the one the kind has. An Of value not
        /// listed below does nothing and continues.
        /// </summary>
        private static NodeRun Runs(BrainPart p, bool ours)
        {
            // -1 when the part has no activity or NpcMinds.Ours doesn't list it. It is worked out
            // outside the lambda, so it is found once per node rather than on each run.
            var at = p.Activity != null ? Array.IndexOf(NpcMinds.Ours, p.Activity) : -1;
            return s =>
            {
                var m = M(s);
                // With no mind, a problem is reported, and if the part has an output it is given
                // an empty value of that kind, so the output is set even then.
                if (m == null)
                {
                    s.Problem("\"" + s.Def.Title + "\" is a person of the world's mind");
                    if (p.Gives != default(PinKind)) s.Out(0, Value.Empty(p.Gives));
                    return Next.Continue;
                }
                // Only a part that takes the running flag reads input 1 as a bool. For other parts
                // input 1 may be a float or text, or may not exist.
                var running = p.TakesRunning && s.Bool(1);
                switch (p.Of)
                {
                    // Decide and the other calls without an output just call through to NpcMinds.
                    case "Decide":
                        // Take up whatever its brain wants now.
                        if (ours) NpcMinds.OursDecide(m);
                        else NpcMinds.Decide(m);
                        break;
                    case "Score":
                        // A mod's version is looked up by activity name in this mind's kind on
                        // each run. If the kind lacks that activity, Find gives -1 and the score
                        // is 0. For example, a part whose activity the kind doesn't list scores 0
                        // and reports not running.
                        var index = ours ? at : NpcMinds.Find(m, p.Activity);
                        s.Out(0, Value.Of(ours ? NpcMinds.OursScore(m, at, running) : index >= 0 ? NpcMinds.Score(m, index, running) : 0f));
                        break;
                    case "Running":
                        var i2 = ours ? at : NpcMinds.Find(m, p.Activity);
                        s.Out(0, Value.Of(ours ? NpcMinds.OursRunning(m, at) : i2 >= 0 && NpcMinds.Running(m, i2)));
                        break;
                    case "Begin":
                        // Begin and End skip the kind's version when its activity isn't found,
                        // just as Score and Running fall back to 0 and false. The game's version
                        // is handed at either way.
                        var b = NpcMinds.Find(m, p.Activity);
                        if (ours) NpcMinds.OursBegin(m, at);
                        else if (b >= 0) NpcMinds.Begin(m, b);
                        break;
                    case "End":
                        var e = NpcMinds.Find(m, p.Activity);
                        if (ours) NpcMinds.OursEnd(m, at);
                        else if (e >= 0) NpcMinds.End(m, e);
                        break;
                    case "Withdraw":
                        s.Out(0, Value.Of(ours ? NpcMinds.OursWithdraw(m) : NpcMinds.Withdraw(m)));
                        break;
                    case "Self":
                        s.Out(0, Value.Of(ours ? NpcMinds.OursSelf(m) : NpcMinds.Self(m)));
                        break;
                    case "Help":
                        s.Out(0, Value.Of(ours ? NpcMinds.OursHelp(m) : NpcMinds.Help(m)));
                        break;
                    case "Whom":
                        if (ours) NpcMinds.OursWhom(m);
                        else NpcMinds.Whom(m);
                        break;
                    case "FallBack":
                        s.Out(0, Value.Of(ours ? NpcMinds.OursFallBack(m) : NpcMinds.FallBack(m)));
                        break;
                    case "Blows":
                        s.Out(0, Value.Of(ours ? NpcMinds.OursBlows(m) : NpcMinds.Blows(m)));
                        break;
                    case "AfterBlow":
                        if (ours) NpcMinds.OursAfterBlow(m);
                        else NpcMinds.AfterBlow(m);
                        break;
                    case "Guard":
                        if (ours) NpcMinds.OursGuard(m);
                        else NpcMinds.Guard(m);
                        break;
                    case "Day":
                        // The Day part reads its first input as the NPC's day, not as the mind,
                        // and input 1 as the hour. With no day the answer is -1. The game's
                        // OursDay works from the day alone, without the mind.
                        var n = s.Wired(0) ? s.Obj<INpcDay>(0) : s.FunctionInput(0).As<INpcDay>();
                        var by = s.Float(1);
                        s.Out(0, Value.Of(n == null ? -1 : ours ? NpcMinds.OursDay(n, by) : NpcMinds.Day(m, n, by)));
                        break;
                    case "Bark":
                        // Bark: the game's own version hands the text from input 1 back unchanged,
                        // while the other passes it through NpcMinds.Bark along with the mind.
                        s.Out(0, Value.Of(ours ? s.Text(1) : NpcMinds.Bark(m, s.Text(1))));
                        break;
                }
                return Next.Continue;
            };
        }

        // Where the game's code calls one of its own brain functions: what the call gives, and the results it reads back.
        private static void HostNodes(NodeKit kit)
        {
            // Go gets the exec "then" and four values a0 to a3 of any kind. Done gets the exec
            // "in" and four values r0 to r3.
            List<PinDef> outs = new List<PinDef> { GraphNodes.ExecOut("then") }, ins = new List<PinDef> { GraphNodes.ExecIn("in") };
            for (var i = 0; i < 4; i++)
            {
                outs.Add(GraphNodes.Out("a" + i, PinKind.Any));
                ins.Add(GraphNodes.In("r" + i, PinKind.Any));
            }
            // A flow node marking where the game's call enters. Advanced is set on the definition
            // before it is added.
            var go = GraphNodes.Def(Prefix + "host/Go", "Brain call", Hosts, NodeRole.Flow, Every, false,
                "Where the game's code calls a brain function: what it gives.", outs.ToArray());
            go.Advanced = true;
            // Its run only continues; a0 to a3 are not written here.
            kit.Add(go, s => Next.Continue);
            var done = GraphNodes.Def(Prefix + "host/Done", "Brain call done", Hosts, NodeRole.Action, Every, false,
                "Where a brain function called by the game's code gives back.", ins.ToArray());
            done.Advanced = true;
            // The action node that ends a call made by the game's code. Advanced is set on it as
            // on Go.
            kit.Add(done, s =>
            {
                // Copies input values by index into BrainCall.Results, never more than four and no
                // more than s.Inputs. Entries the loop doesn't reach keep what they held.
                for (var i = 0; i < s.Inputs && i < 4; i++) BrainCall.Results[i] = s.In(i);
                // Raised only after the copy, and Next.Back then ends this node's run.
                BrainCall.Finished = true;
                return Next.Back;
            });
        }

        // Enum names for the choice pins.
        private static readonly string[] CareSteps = Enum.GetNames(typeof(NpcCare));
        /// <summary>
        /// Like StateNames, these are filled by static field initialisers before any of them is
        /// read, so the builders above can use them even though they are declared further down.
        /// </summary>
        private static readonly string[] CareChoices = Enum.GetNames(typeof(NpcCareChoice));
        private static readonly string[] Defences = Enum.GetNames(typeof(NpcDefence));

        /// <summary>
        /// The same lookup as M, but for the schedule: the "who" pin, or else the function's first
        /// input, gives the INpcDay. It is internal, so other code in the assembly can call it too.
        /// </summary>
        internal static INpcDay DayOf(Step s) { return s.Wired(0) ? s.Obj<INpcDay>(0) : s.FunctionInput(0).As<INpcDay>(); }
    }
}
