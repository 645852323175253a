using System.Collections.Generic;
using UnityEngine;

namespace Work
{
    /// <summary>
    ///     Why a piece of work cannot be done - one word, the same word at both ends.
    /// </summary>
    public static class WorkDeny
    {
        // The word is the contract: these strings travel as they are, and Words turns them into a sentence.
        public const string Unknown = "unknown";   // No such thing: it was taken, or never was
        public const string NotYours = "not_yours"; // Someone else's animal
        public const string NeedsTool = "needs_tool"; // Right thing, wrong hands
        public const string Nothing = "nothing";   // Asked to do work that needs no work
        public const string SkinFirst = "skin_first"; // Butchered before it was skinned
        public const string Busy = "busy";       // Someone else got there first
        public const string TooFast = "too_fast";  // The clock says it was not done
        public const string BadTicket = "bad_ticket"; // Not yours to finish

        /// <summary>
        ///     The sentence for a refusal word.
        /// </summary>
        public static string Words(string reason)
        {
            // Unknown has no case of its own; like null, the "refused" word from WorkJob.Refused,
            // or any unlisted word, it falls to the default sentence.
            switch (reason)
            {
                case NotYours:
                    return "That is not yours.";
                case NeedsTool:
                    return "You need the right tool.";
                case Nothing:
                    return "There is nothing to take.";
                case SkinFirst:
                    return "Skin it first.";
                case Busy:
                    return "Somebody is already at it.";
                case TooFast:
                    return "That was too quick.";
                case BadTicket:
                    return "That work was not yours to finish.";
                // The words a job ends with (WorkJob.LetGo / Broken).
                case "let_go":
                    return "You let go.";
                case "broken":
                    return "You broke off.";
                default:
                    return "That cannot be done.";
            }
        }

        /// <summary>
        ///     The line that tells a player what they still need for a thing. Null when nothing is missing.
        /// </summary>
        /// <remarks>
        ///     Two tools may be named as one, "First|Last"; that reads as "first or last". With more than
        ///     two, only the first and the last are named.
        /// </remarks>
        public static string Needs(string missing, System.Func<string, string> itemName = null)
        {
            // Every name passed through here is an item id; it is spaced (or named by the caller) and localised.
            string Name(string id)
            {
                // The caller's name is localised just like the spaced id, and the result is
                // lower-cased so it reads mid-sentence after "Needs:".
                return Core.Loc.T(itemName != null ? itemName(id) : CarcassBook.Spaced(id)).ToLowerInvariant();
            }
            if (string.IsNullOrEmpty(missing))
                return null;
            // Example: "Skinningknife|Knife" gives the two localised names joined by a localised
            // "or"; a string with no "|" is a single part and is named alone.
            var parts = missing.Split('|');
            string named = parts.Length == 1
                ? Name(parts[0])
                : Name(parts[0]) + " " + Core.Loc.T("or") + " " + Name(parts[parts.Length - 1]);
            return Core.Loc.F("Needs: {0}", named);
        }
    }

    /// <summary>
    ///     A dead animal, until someone is done with it. Plain data, identified by an id.
    /// </summary>
    public sealed class CarcassRecord
    {
        /// <summary>The only handle a player ever names. Never 0.</summary>
        public uint Id;
        /// <summary>The animal's kind.</summary>
        public string Kind;
        public bool Female;
        public bool Male;
        public bool Young;
        /// <summary>Whole hide still on.</summary>
        public bool HasHide;
        /// <summary>Anything to take.</summary>
        public bool HasMeat;
        /// <summary>Where it is in being dressed.</summary>
        public CarcassStage Stage;
        /// <summary>0 while it is anyone's.</summary>
        public ulong Owner;

        /// <summary>A copy that cannot be changed out from under whoever is reading it.</summary>
        public CarcassRecord Clone()
        {
            // Every field is a value type or a string, so this shallow copy shares nothing that
            // can later change under the reader.
            return (CarcassRecord)MemberwiseClone();
        }
    }

    /// <summary>
    ///     What it takes, and how long.
    /// </summary>
    public sealed class DressingRules
    {
        /// <summary>
        ///     Any one of these skins.
        /// </summary>
        public readonly List<string> SkinTools = new List<string> { "Skinningknife", "Nobleskinningknife", "Knife" };

        /// <summary>
        ///     Any one of these butchers.
        /// </summary>
        public readonly List<string> ButcherTools = new List<string> { "Cleaver", "Knife" };

        /// <summary>
        /// Skinning takes the same time anywhere; only butchering depends on being at a frame.
        /// </summary>
        public double SkinSeconds = 6.0;
        /// <summary>At a frame. Away from one the time is divided by <see cref="GroundSpeed"/>.</summary>
        public double ButcherSeconds = 10.0;
        /// <summary>The speed multiplier that makes on-ground butchering twice as slow.</summary>
        public double GroundSpeed = 0.5;
    }

    /// <summary>
    ///     The result of finishing a piece of dressing work.
    ///     <para>
    ///     <see cref="Gone"/> is true when the carcass was removed from the book.
    ///     </para>
    /// </summary>
    public sealed class CarcassDone
    {
        public string Why;        // Null on success - the WorkDeny reasons otherwise
        public ChoreKind Kind;
        public CarcassRecord Carcass;
        /// <summary>The carcass is gone now, not just changed.</summary>
        public bool Gone;

        // Derived, never assigned - so a result that nobody filled in cannot read as a success.
        public bool Ok => Why == null;
    }

    /// <summary>
    ///     Every carcass there is and every job in flight on one - skinning and butchering in one book.
    ///     <para>
    ///     It decides what it permits; the host carries out what follows.
    ///     </para>
    /// </summary>
    public sealed class CarcassBook
    {
        public readonly DressingRules Rules;

        /// <summary>An extra say-so for dressing someone else's carcass. Null allows only the owner.</summary>
        public System.Func<CarcassRecord, ulong, bool> MayDress;

        /// <summary>Seconds past twice a job's length before it counts as stale.</summary>
        public const double StaleSlack = 5.0;

        /// <summary>
        /// Add never hands out 0 as an Id, so Get(0) always returns null.
        /// </summary>
        private readonly Dictionary<uint, CarcassRecord> _carcasses = new Dictionary<uint, CarcassRecord>();
        /// <summary>
        /// Keyed by actor, not by ticket: an actor has at most one job, and a new Begin replaces
        /// the old one, even on another carcass.
        /// </summary>
        private readonly Dictionary<ulong, Job> _jobs = new Dictionary<ulong, Job>();
        private uint _nextId = 1;
        private uint _nextTicket = 1;
        /// <summary>
        /// Keys are collected first because a Dictionary cannot be changed while it is being
        /// enumerated; Expire and DropJobsAt never run inside each other.
        /// </summary>
        private readonly List<ulong> _gone = new List<ulong>();   // Expire's scratch

        public CarcassBook(DressingRules rules = null) { Rules = rules ?? new DressingRules(); }

        public int Count => _carcasses.Count;

        public CarcassRecord Get(uint id)
        {
            return _carcasses.TryGetValue(id, out CarcassRecord c) ? c : null;
        }
        /// <returns>
        ///     The record, or null for a carcass with neither hide nor meat - nothing worth recording.
        /// </returns>
        public CarcassRecord Add(string kind, bool female, bool male, bool young, bool hasHide, bool hasMeat, ulong owner = 0)
        {
            // Such a carcass would be refused with Nothing for both skinning and butchering, so it
            // is not kept.
            if (!hasHide && !hasMeat) return null;
            var c = new CarcassRecord
            {
                Id = _nextId++,
                Kind = kind, Female = female, Male = male, Young = young,
                HasHide = hasHide, HasMeat = hasMeat, Owner = owner,
            };
            if (_nextId == 0) _nextId = 1;   // 0 means "no such carcass" - see Id above
            _carcasses[c.Id] = c;
            return c;
        }
        public bool Remove(uint id)
        {
            if (!_carcasses.Remove(id)) return false;
            // Without this, jobs aimed at the removed carcass would linger until Expire dropped
            // them.
            DropJobsAt(id);
            return true;
        }
        /// <summary>
        ///     Drops every job aimed at a carcass that is no longer there.
        /// </summary>
        private void DropJobsAt(uint id)
        {
            _gone.Clear();
            foreach (var j in _jobs.Values) if (j.Carcass == id) _gone.Add(j.Actor);
            foreach (var a in _gone) _jobs.Remove(a);
        }

        /// <summary>
        ///     May this one dress it - the owner, anyone when nobody owns it, or anyone <see cref="MayDress"/> allows.
        /// </summary>
        private bool May(CarcassRecord c, ulong actor)
        {
            // Owner 0 is open to everyone; MayDress is only asked when the actor is not the owner.
            return c.Owner == 0 || c.Owner == actor
                || (MayDress != null && MayDress(c, actor));
        }

        /// <summary>True if the bag holds one of these tools.</summary>
        private static bool HasAny(RP.Items.IItemStore bag, List<string> tools)
        {
            // A null bag counts as holding no tools, so Check answers NeedsTool.
            if (bag == null) return false;
            foreach (var t in tools) if (bag.HasTool(t)) return true;
            return false;
        }

        /// <summary>
        ///     Whether some OTHER actor is currently working this carcass. A job is stale past
        ///     <c>Seconds * 2 + 5</c>, so one that was walked away from does not block the carcass forever.
        /// </summary>
        private bool BusyBy(uint id, ulong actor, double clock)
        {
            // The window is inclusive: a job at exactly Seconds * 2 + 5 still counts as busy, and
            // Expire's strict > drops it only after that. Example: a 6 second skin blocks others
            // for 17 seconds, and a 20 second ground butcher blocks them for 45.
            foreach (var j in _jobs.Values)
                if (j.Actor != actor && j.Carcass == id && clock - j.StartedAt <= j.Seconds * 2.0 + 5.0)
                    return true;
            return false;
        }

        /// <param name="actor">Who is asking.</param>
        /// <param name="bag">The tools they have.</param>
        /// <param name="atFrame">Butchering away from a frame takes longer (<see cref="DressingRules.GroundSpeed"/>).</param>
        /// <param name="clock">When given, other actors' running jobs are checked too.</param>
        /// <param name="seconds">How long the work takes.</param>
        /// <returns>A <see cref="WorkDeny"/> reason, or null to allow it.</returns>
        public string Check(ulong actor, uint id, ChoreKind kind, RP.Items.IItemStore bag, bool atFrame,
                            out double seconds, double clock = double.NegativeInfinity)
        {
            seconds = 0;
            var c = Get(id);
            if (c == null) return WorkDeny.Unknown;

            // Refusals come in a fixed order: Nothing or SkinFirst, then NotYours, then NeedsTool,
            // then Busy. Offer relies on NeedsTool being reached only after the earlier checks
            // have passed.
            switch (kind)
            {
                case ChoreKind.Skin:
                    // The time is set before any refusal, so an offer listed for a missing tool
                    // still shows how long it takes.
                    seconds = Rules.SkinSeconds;
                    // A skinned carcass keeps HasHide set, so Stage is what stops it from being
                    // skinned twice.
                    if (!c.HasHide || c.Stage != CarcassStage.Whole) return WorkDeny.Nothing;
                    if (!May(c, actor)) return WorkDeny.NotYours;
                    if (!HasAny(bag, Rules.SkinTools)) return WorkDeny.NeedsTool;
                    break;
                // With the default rules, butchering takes 10 seconds at a frame and 10 / 0.5 = 20
                // on the ground. The 0.05 floor keeps a zero or negative GroundSpeed out of the
                // division and caps the time at twenty times ButcherSeconds.
                case ChoreKind.Butcher:
                    // At a frame the full rate; elsewhere slowed by the ground speed.
                    seconds = atFrame ? Rules.ButcherSeconds : Rules.ButcherSeconds / System.Math.Max(0.05, Rules.GroundSpeed);
                    // A carcass that never had a hide can be butchered while still Whole, because
                    // the SkinFirst check below needs HasHide.
                    if (!c.HasMeat) return WorkDeny.Nothing;
                    // A carcass with its hide still on must be skinned first.
                    if (c.HasHide && c.Stage == CarcassStage.Whole) return WorkDeny.SkinFirst;
                    if (!May(c, actor)) return WorkDeny.NotYours;
                    if (!HasAny(bag, Rules.ButcherTools)) return WorkDeny.NeedsTool;
                    break;
                default:
                    return WorkDeny.Unknown;
            }

            // Last, and only when a clock is given: someone else already at it.
            if (double.IsNegativeInfinity(clock) || !BusyBy(id, actor, clock)) return null;
            return WorkDeny.Busy;
        }

        /// <summary>
        ///     Everything that can be done to a dead animal by this actor.
        ///     <para>
        ///     An offer is listed even when a tool is missing, and says so with
        ///     <see cref="ChoreOffer.Missing"/>; any other refusal leaves it out.
        ///     </para>
        /// </summary>
        public void Offers(ulong actor, uint id, RP.Items.IItemStore bag, bool atFrame, List<ChoreOffer> into)
        {
            // No clock is passed here, so another actor's running job never hides an offer; Busy
            // can only come from Begin.
            Offer(actor, id, ChoreKind.Skin, bag, atFrame, Rules.SkinTools, into);
            Offer(actor, id, ChoreKind.Butcher, bag, atFrame, Rules.ButcherTools, into);
        }

        /// <summary>One kind, only when it is not refused for anything but a missing tool.</summary>
        private void Offer(ulong actor, uint id, ChoreKind kind, RP.Items.IItemStore bag, bool atFrame,
                           List<string> tools, List<ChoreOffer> into)
        {
            double seconds;
            string why = Check(actor, id, kind, bag, atFrame, out seconds);
            // Only a missing tool still lists the offer, with what is missing named.
            if (why != null && why != WorkDeny.NeedsTool) return;

            // Tool names every tool that would do, while Missing names only the first and last,
            // which is all Needs can say. Label is the plain English word, and CarcassLink.Refresh
            // localises it.
            into.Add(new ChoreOffer
            {
                Kind = kind,
                Seconds = (float)seconds,
                Tool = string.Join("|", tools),
                Missing = why == null ? null : FirstAndLast(tools),
                Label = kind == ChoreKind.Skin ? "Skin" : "Butcher",
            });
        }

        /// <summary>
        ///     The first and the last tool of a list, joined with "|"; a one-tool list names itself.
        ///     Null for an empty list.
        /// </summary>
        private static string FirstAndLast(List<string> ids)
        {
            if (ids.Count == 0) return null;
            return ids.Count == 1 ? ids[0] : ids[0] + "|" + ids[ids.Count - 1];
        }

        /// <summary>The result of having started. Ticket 0 is a refusal - never issued to anyone.</summary>
        public (uint ticket, double seconds, string why) Begin(ulong actor, uint id, ChoreKind kind,
                                                              RP.Items.IItemStore bag, double clock, bool atFrame = false)
        {
            // Every Begin first clears jobs that have gone stale.
            Expire(clock);
            double seconds;
            string why = Check(actor, id, kind, bag, atFrame, out seconds, clock);
            if (why != null) return (0, 0, why);

            var j = new Job
            {
                Ticket = _nextTicket++, Carcass = id, Actor = actor, Kind = kind,
                Seconds = seconds, StartedAt = clock, AtFrame = atFrame,
            };
            if (_nextTicket == 0) _nextTicket = 1;   // 0 means "refused" - see Ticket above
            // Any earlier job of this actor is overwritten without being cancelled, and Finish
            // stops accepting its ticket.
            _jobs[actor] = j;
            return (j.Ticket, seconds, null);
        }

        /// <summary>
        ///     Finish a job: check the ticket and the clock, check the work again, write the carcass's new
        ///     state and end the work.
        /// </summary>
        /// <param name="bag">The tools of whoever is doing the work, checked again here.</param>
        /// <param name="rttSeconds">The round trip, subtracted from the time required.</param>
        public CarcassDone Finish(ulong actor, uint ticket, RP.Items.IItemStore bag, double clock, double rttSeconds = 0)
        {
            var done = new CarcassDone();
            // Only the actor's current job counts, so a ticket from a replaced or expired job is
            // BadTicket.
            if (ticket == 0 || !_jobs.TryGetValue(actor, out Job j) || j.Ticket != ticket)
            { done.Why = WorkDeny.BadTicket; return done; }

            // Nine tenths of the time, less the round trip - which is never taken as negative.
            if (clock - j.StartedAt < 0.9 * j.Seconds - System.Math.Max(0.0, rttSeconds)) { done.Why = WorkDeny.TooFast; return done; }
            // This is reached only once the time is met; a TooFast refusal leaves the job and
            // ticket in place so the same finish can be asked again. From here on the job is gone
            // whatever Check says. Example for the time check: a 10 second butcher with a 0.3
            // second round trip needs 0.9 * 10 - 0.3 = 8.7 seconds since Begin.
            _jobs.Remove(actor);
            done.Kind = j.Kind;   // What it actually did, to whoever reads it back

            // Checked again with the frame the job was opened with.
            done.Why = Check(actor, j.Carcass, j.Kind, bag, j.AtFrame, out _);
            // This check runs without a clock, so Busy is never the answer at finish. Tools,
            // ownership and stage can all have changed since Begin.
            if (done.Why != null) return done;
            // Never null here, because Check answers Unknown for a carcass that is not in the
            // book.
            var c = Get(j.Carcass);

            if (j.Kind == ChoreKind.Skin)
            {
                c.Stage = CarcassStage.Skinned;   // The hide is off; the meat is not
                // A skinned carcass with meat stays for butchering; one without meat has nothing
                // left and goes.
                done.Gone = !c.HasMeat;
            }
            else done.Gone = true;   // Butchered: nothing left worth carrying

            // The copy is taken before Remove, so the result carries the final state of a carcass
            // that is no longer in the book.
            done.Carcass = c.Clone();
            // Remove also drops any other actor's job on this carcass.
            if (done.Gone) Remove(c.Id);
            return done;
        }

        /// <summary>The work stopped before it was finished.</summary>
        public bool Cancel(ulong actor)
        {
            // Returns false when the actor had no job. The carcass is untouched either way, since
            // nothing is written until Finish.
            return _jobs.Remove(actor);
        }

        /// <summary>
        ///     Drop every job that has overrun the clock by double and then some.
        /// </summary>
        public int Expire(double clock)
        {
            _gone.Clear();
            // A job goes once it is strictly past Seconds * 2 + 5, the last moment BusyBy still
            // treats it as busy.
            foreach (var kv in _jobs)
                if (clock - kv.Value.StartedAt > kv.Value.Seconds * 2.0 + 5.0) _gone.Add(kv.Key);
            foreach (var a in _gone) _jobs.Remove(a);
            return _gone.Count;
        }

        /// <summary>What is written on a carcass when you look at it - null when there is no carcass.</summary>
        public static string Look(CarcassRecord c, System.Func<string, string> kindName = null)
        {
            if (c == null) return null;
            // Once skinned, the kind is no longer named.
            if (c.Stage == CarcassStage.Skinned) return Core.Loc.T(c.HasMeat ? "A skinned carcass - to be butchered." : "A skinned carcass.");
            // The caller's name for the kind when given, the spaced id otherwise.
            string kind = (kindName != null ? kindName(c.Kind) : Core.Loc.T(Spaced(c.Kind))).ToLowerInvariant();
            // A hide still on means skinning comes first, whether or not there is meat.
            if (c.HasHide) return Core.Loc.F("A dead {0} - skin it first.", kind);
            return Core.Loc.F(c.HasMeat ? "A dead {0} - to be butchered." : "A dead {0}.", kind);
        }

        // Items whose names are compounds. Spacing only splits at camelCase boundaries, so these are named here.
        private static readonly Dictionary<string, string> Compounds = new Dictionary<string, string>
        {
            { "Skinningknife", "Skinning Knife" },
            { "Nobleskinningknife", "Noble Skinning Knife" }
        };

        /// <example>CarcassBook.Titled("Nobleskinningknife") == "Noble Skinning Knife"</example>
        public static string Titled(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            if (Compounds.TryGetValue(id, out string made)) return made;
            var sb = new System.Text.StringBuilder(id.Length + 4);
            for (int i = 0; i < id.Length; i++)
            {
                // A space goes in only where a capital follows a non-capital, so a run of capitals
                // stays together: "ABc" stays "ABc".
                if (i > 0 && char.IsUpper(id[i]) && !char.IsUpper(id[i - 1])) sb.Append(' ');
                sb.Append(id[i]);
            }
            return sb.ToString();
        }

        public static string Spaced(string id)
        {
            if (string.IsNullOrEmpty(id)) return "";
            // A compound keeps its capitals; Needs and Look lower-case the result anyway.
            if (Compounds.TryGetValue(id, out string made)) return made;
            var sb = new System.Text.StringBuilder(id.Length + 4);
            for (int i = 0; i < id.Length; i++)
            {
                char c = id[i];
                // Only capitals after the first letter are lowered: Spaced("RedDeer") is "Red
                // deer", where Titled gives "Red Deer".
                if (i > 0 && char.IsUpper(c) && !char.IsUpper(id[i - 1])) { sb.Append(' '); sb.Append(char.ToLowerInvariant(c)); }
                else sb.Append(c);
            }
            return sb.ToString();
        }

        /// <summary>One job in flight, keyed by its actor.</summary>
        private sealed class Job
        {
            public uint Ticket;
            public uint Carcass;
            public ulong Actor;
            public ChoreKind Kind;
            public double Seconds;
            public double StartedAt;
            public bool AtFrame;
        }
    }

    /// <summary>An open connection to one carcass in a <see cref="CarcassBook"/>, for one actor.</summary>
    public sealed class CarcassLink : IChoreLink
    {
        private readonly CarcassBook _book;
        private readonly ulong _actor;
        private readonly uint _carcass;
        private readonly RP.Items.IItemStore _bag;
        private readonly System.Func<double> _clock;
        private readonly System.Func<bool> _atFrame;   // Null is "not at a frame"
        private readonly System.Action<CarcassDone> _apply;
        private readonly System.Func<string, string> _kindName;
        private readonly System.Func<string, string> _itemName;   // An item's own name, else id-spaced
        private readonly List<ChoreOffer> _offers = new List<ChoreOffer>();

        /// <summary>apply is called with every successful result.</summary>
        public CarcassLink(CarcassBook book, ulong actor, uint carcass, RP.Items.IItemStore bag,
                           System.Func<double> clock, System.Func<bool> atFrame = null,
                           System.Action<CarcassDone> apply = null, System.Func<string, string> kindName = null,
                           System.Func<string, string> itemName = null)
        {
            _book = book; _actor = actor; _carcass = carcass; _bag = bag; _clock = clock;
            _atFrame = atFrame; _apply = apply; _kindName = kindName; _itemName = itemName;
            // Offers and Looked are filled before anyone can read them.
            Refresh();
        }

        public IReadOnlyList<ChoreOffer> Offers => _offers;
        public string Looked { get; private set; }

        /// <summary>The carcass is still in the book - Skin/Butcher may have removed it.</summary>
        public bool Exists => _book.Get(_carcass) != null;

        private bool AtFrame => _atFrame != null && _atFrame();

        /// <summary>Rebuilds the offers, their localised labels and the look line.</summary>
        public void Refresh()
        {
            _offers.Clear();
            _book.Offers(_actor, _carcass, _bag, AtFrame, _offers);
            foreach (var o in _offers)
            {
                o.Label = Core.Loc.T(o.Label);
                // Needs is never null here, because Missing is only set from a non-empty tool
                // list. The whole line, "Needs:" included, is lower-cased to follow the label
                // after a dash.
                if (o.Missing != null) o.Label += " - " + WorkDeny.Needs(o.Missing, _itemName).ToLowerInvariant();
            }
            // Null once the carcass has left the book.
            Looked = CarcassBook.Look(_book.Get(_carcass), _kindName);
        }

        public void Begin(ChoreOffer offer, System.Action<uint, float, string> done)
        {
            var b = _book.Begin(_actor, _carcass, offer.Kind, _bag, _clock(), AtFrame);
            done?.Invoke(b.ticket, (float)b.seconds, b.why);
        }

        public void Finish(uint ticket, float elapsed, System.Action<string, string> done)
        {
            // The book's own clock, not the holder's count, decides whether enough time has
            // passed.
            var r = _book.Finish(_actor, ticket, _bag, _clock());
            if (r.Ok) _apply?.Invoke(r);
            // Refresh runs after apply, and on refusals too, so the rebuilt offers and look line
            // show the new stage or the carcass gone.
            Refresh();
            // With this link, done runs before Finish returns, so a WorkDriver gets the answer
            // within the same Step.
            done?.Invoke(r.Why, r.Ok ? Core.Loc.T(r.Kind == ChoreKind.Skin ? "Skinned." : "Butchered.") : null);
        }

        public void Cancel() { _book.Cancel(_actor); }
    }

    /// <summary>
    ///     How a body holds while working - stance, hands, distance from the work, and what it shows in hand.
    /// </summary>
    public struct ChoreLook
    {
        public WorkPose Pose;
        public WorkHands Hands;
        /// <summary>
        ///     How far from the work the body stands.
        /// </summary>
        public float StandOff;
        /// <summary>What to put in the hands, or null for none.</summary>
        public string Shows;

        public ChoreLook(WorkPose pose, WorkHands hands, float standOff, string shows = null)
        { Pose = pose; Hands = hands; StandOff = standOff; Shows = shows; }

        /// <summary>What a kind of work does with its hands and how it stands - decided once, for everyone.</summary>
        public static ChoreLook For(ChoreKind kind, bool atFrame = false)
        {
            switch (kind)
            {
                case ChoreKind.Milk:     return new ChoreLook(WorkPose.Kneel, WorkHands.Milk, 0.5f);
                case ChoreKind.Shear:    return new ChoreLook(WorkPose.Kneel, WorkHands.Cut, 0.5f);
                case ChoreKind.Pluck:    return new ChoreLook(WorkPose.Kneel, WorkHands.Gather, 0.4f);
                case ChoreKind.Lead:
                case ChoreKind.LetGo:    return new ChoreLook(WorkPose.Stand, WorkHands.Hold, 0.65f);
                case ChoreKind.Slaughter:return new ChoreLook(WorkPose.Kneel, WorkHands.Cut, 0.5f);
                case ChoreKind.Skin:     return new ChoreLook(WorkPose.Kneel, WorkHands.Cut, 0.5f);
                // Butchering is the only kind whose stance depends on the frame: standing at one,
                // kneeling on the ground.
                case ChoreKind.Butcher:  return new ChoreLook(atFrame ? WorkPose.Stand : WorkPose.Kneel, WorkHands.Chop, 0.6f);
                case ChoreKind.FillFeed:  return new ChoreLook(WorkPose.Stand, WorkHands.Pour, 0.55f);
                case ChoreKind.FillWater: return new ChoreLook(WorkPose.Stand, WorkHands.Pour, 0.55f);
                case ChoreKind.MuckOut:   return new ChoreLook(WorkPose.Stand, WorkHands.Fork, 0.6f);
                case ChoreKind.Bedding:   return new ChoreLook(WorkPose.Bend, WorkHands.Gather, 0.5f);
                case ChoreKind.Stock:       return new ChoreLook(WorkPose.Stand, WorkHands.Pour, 0.55f);
                case ChoreKind.TakeEgg:     return new ChoreLook(WorkPose.Bend, WorkHands.Gather, 0.3f);
                case ChoreKind.CollectEggs: return new ChoreLook(WorkPose.Bend, WorkHands.Gather, 0.35f);
                case ChoreKind.Unstock:     return new ChoreLook(WorkPose.Bend, WorkHands.Gather, 0.5f);
                case ChoreKind.Light:       return new ChoreLook(WorkPose.Kneel, WorkHands.Cut, 0.55f);
                case ChoreKind.RingStones:  return new ChoreLook(WorkPose.Kneel, WorkHands.Gather, 0.65f);
                case ChoreKind.Stoke:       return new ChoreLook(WorkPose.Bend, WorkHands.Gather, 0.6f);
                case ChoreKind.Roast:       return new ChoreLook(WorkPose.Bend, WorkHands.Gather, 0.6f);
                case ChoreKind.TakeOff:     return new ChoreLook(WorkPose.Bend, WorkHands.Gather, 0.6f);
                case ChoreKind.Pot:         return new ChoreLook(WorkPose.Bend, WorkHands.Gather, 0.6f);
                case ChoreKind.Ladle:       return new ChoreLook(WorkPose.Bend, WorkHands.Gather, 0.6f);
                case ChoreKind.Hang:        return new ChoreLook(WorkPose.Bend, WorkHands.Gather, 0.6f);
                case ChoreKind.TakeDown:    return new ChoreLook(WorkPose.Bend, WorkHands.Gather, 0.6f);
                case ChoreKind.Douse:       return new ChoreLook(WorkPose.Stand, WorkHands.Pour, 0.65f);
                case ChoreKind.KickOut:     return new ChoreLook(WorkPose.Stand, WorkHands.Hold, 0.55f);
                case ChoreKind.Bring:       return new ChoreLook(WorkPose.Bend, WorkHands.Pour, 0.6f);
                case ChoreKind.Raise:       return new ChoreLook(WorkPose.Stand, WorkHands.Chop, 0.7f);
                case ChoreKind.Dismantle:   return new ChoreLook(WorkPose.Stand, WorkHands.Gather, 0.7f);
                case ChoreKind.Break:       return new ChoreLook(WorkPose.Stand, WorkHands.Chop, 0.7f);
                case ChoreKind.Sow:         return new ChoreLook(WorkPose.Bend, WorkHands.Gather, 0.6f);
                case ChoreKind.Watering:    return new ChoreLook(WorkPose.Stand, WorkHands.Pour, 0.65f);
                case ChoreKind.Weed:        return new ChoreLook(WorkPose.Kneel, WorkHands.Gather, 0.6f);
                case ChoreKind.Harvest:     return new ChoreLook(WorkPose.Bend, WorkHands.Gather, 0.6f);
                default:                 return new ChoreLook(WorkPose.Stand, WorkHands.None, 0.6f);
            }
        }
    }

    /// <summary>One thing a holder can ask of something, as currently offered.</summary>
    public sealed class ChoreOffer
    {
        public ChoreKind Kind;
        public string Item;
        public int Have;
        public float Seconds;
        /// <summary>What is missing to do it, or null when nothing is.</summary>
        public string Missing;
        public string Tool;
        public bool Theft;
        public bool Final;
        public string Label;

        /// <summary>Which thing, within the offer's scope, this was asked of.</summary>
        public uint Into;

        public bool Ready => Missing == null;

        /// <summary>Same kind of work, same item, same target.</summary>
        public bool SameAs(ChoreOffer o)
        {
            // Seconds, Missing and Label are left out, so an offer whose time or tool status
            // changed still matches the one that was dealt.
            return o != null && o.Kind == Kind && o.Item == Item && o.Into == Into;
        }

        public override string ToString()
        {
            return Kind + (Item != null ? " " + Item : "")
                + (Missing != null ? " (needs " + Missing + ")" : "") + (Theft ? " theft" : "");
        }
    }

    /// <summary>
    ///     Offers dealt to the ring's lines, kept whole so a picked line carries back the offer itself.
    /// </summary>
    public sealed class ChoreFan
    {
        /// <summary>The line for an offer that is no longer there.</summary>
        public const string GoneWord = "That cannot be done now.";

        /// <summary>The lines as dealt, in the ring's order.</summary>
        public IReadOnlyList<string> Names => _names;

        public int Count => _dealt.Count;

        /// <summary>The offer a line was dealt - null for the look line.</summary>
        public ChoreOffer Dealt(int line)
        {
            return line < 0 || line >= _dealt.Count ? null : _dealt[line];
        }

        /// <param name="offers">The offers to deal.</param>
        /// <param name="look">Whether a look line comes first.</param>
        /// <param name="nameOf">The label a line is shown with.</param>
        /// <returns>True when a label changed.</returns>
        public bool Deal(IReadOnlyList<ChoreOffer> offers, bool look, System.Func<ChoreOffer, string> nameOf)
        {
            int count = (look ? 1 : 0) + (offers?.Count ?? 0);
            bool same = _names.Count == count;
            // nameOf is called with null for the look line, so it must handle null.
            for (int i = 0; same && i < count; i++) same = _names[i] == nameOf(At(offers, look, i));

            // The dealt offers are replaced even when the labels match, so a later Pick sees the
            // newest offer objects. A false return only means the shown lines need no redraw.
            _dealt.Clear();
            for (int i = 0; i < count; i++) _dealt.Add(At(offers, look, i));
            if (same) return false;

            _names.Clear();
            for (int i = 0; i < count; i++) _names.Add(nameOf(_dealt[i]));
            return true;
        }

        private static ChoreOffer At(IReadOnlyList<ChoreOffer> offers, bool look, int i)
        {
            if (!look) return offers[i];
            return i == 0 ? (ChoreOffer)null : offers[i - 1];
        }

        /// <summary>What a picked line means, against the offers as they are now.</summary>
        /// <remarks>
        ///     A negative line picks the only line when there is exactly one.
        /// </remarks>
        public ChorePick Pick(int line, IReadOnlyList<ChoreOffer> now, out ChoreOffer offer)
        {
            offer = null;
            // With more than one line, a negative pick ends as Nothing.
            if (line < 0) line = _dealt.Count == 1 ? 0 : -1;
            if (line < 0 || line >= _dealt.Count) return ChorePick.Nothing;
            var dealt = _dealt[line];
            if (dealt == null) return ChorePick.Look;
            // The match is against the current offers, so Start or Lacks reflects the tools as
            // they are now.
            offer = Match(dealt, now);
            if (offer == null) return ChorePick.Gone;
            return offer.Ready ? ChorePick.Start : ChorePick.Lacks;
        }

        /// <summary>
        ///     The current offer that is the same as the dealt one, or null when there is none.
        /// </summary>
        public static ChoreOffer Match(ChoreOffer dealt, IReadOnlyList<ChoreOffer> now)
        {
            if (dealt == null || now == null) return null;
            // The first match wins.
            for (int i = 0; i < now.Count; i++) if (dealt.SameAs(now[i])) return now[i];
            return null;
        }

        private readonly List<ChoreOffer> _dealt = new List<ChoreOffer>();
        private readonly List<string> _names = new List<string>();
    }

    /// <summary>
    ///     One connection to whatever answers the work.
    /// </summary>
    public interface IChoreLink
    {
        IReadOnlyList<ChoreOffer> Offers { get; }
        /// <summary>What is said when the thing is looked at.</summary>
        string Looked { get; }
        /// <summary>Ask to begin the offer; the answer comes back as a call.</summary>
        /// <param name="done">Called with the ticket (0 when refused), the seconds and the refusal word.</param>
        void Begin(ChoreOffer offer, System.Action<uint, float, string> done);
        /// <summary>Ask for the result. <paramref name="done"/>'s reason is null on success, else a
        /// <see cref="WorkDeny"/> word; the second value is the line to say.</summary>
        void Finish(uint ticket, float elapsed, System.Action<string, string> done);
        void Cancel();
        /// <summary>Read what can be done there again.</summary>
        void Refresh();
    }

    /// <summary>What one step of a job decided.</summary>
    public enum WorkStep
    {
        None,
        Finish,   // Ask for the result
        Cancel    // Let go: they stopped, or broke off
    }

    /// <summary>
    ///     Drives one <see cref="WorkJob"/> over an <see cref="IChoreLink"/>.
    /// </summary>
    public sealed class WorkDriver
    {
        public readonly IChoreLink Link;
        public readonly WorkJob Job;
        /// <summary>Called once the offer has been granted.</summary>
        public System.Action Granted;
        /// <summary>Once, when this stops being in charge - finished, refused or cancelled.</summary>
        public System.Action<WorkJob> Ended;

        private bool _ended;
        private bool _started;

        /// <param name="offer">The thing asked for.</param>
        /// <param name="actor">Who is doing it.</param>
        public WorkDriver(IChoreLink link, ChoreOffer offer, ulong actor = 0)
        {
            Link = link ?? throw new System.ArgumentNullException(nameof(link));
            Job = new WorkJob(offer, actor);
        }

        public bool Running => Job.Running;

        /// <summary>Asks to begin - once.</summary>
        public void Start()
        {
            if (_started) return;
            _started = true;
            Link.Begin(Job.Offer, (ticket, seconds, why) =>
            {
                // An answer arriving after the job was stopped or broken off is ignored.
                if (!Job.Running) return;
                if (why != null) { Job.Refused(why); End(); return; }
                Job.Granted(ticket, seconds);
                Granted?.Invoke();
            });
        }

        /// <summary>One frame of the clock.</summary>
        public WorkStep Step(float dt, bool held, bool broken)
        {
            if (!Job.Running) { End(); return WorkStep.None; }
            var step = Job.Step(dt, held, broken);
            // The link is cancelled before Ended fires, so listeners see it already released.
            if (step == WorkStep.Cancel) { Link.Cancel(); End(); }
            else if (step == WorkStep.Finish)
                Link.Finish(Job.Ticket, Job.Worked, (why, said) =>
                {
                    // A too-early finish goes back to work and is asked again.
                    Job.Finished(why, said, why == WorkDeny.TooFast);
                    // A too-early answer leaves the job Running, so the driver stays in charge and
                    // Step asks again after the back-off.
                    if (!Job.Running) End();
                });
            return step;
        }

        public void Stop()
        {
            // The job is cancelled and marked Broken only while running; a job that is already
            // done or dropped keeps its own Why.
            if (Job.Running) { Link.Cancel(); Job.Refused(WorkJob.Broken); }
            End();
        }

        private void End()
        {
            // Ended fires once, whichever of Start, Step or Stop gets here first.
            if (_ended) return;
            _ended = true;
            Ended?.Invoke(Job);
        }
    }

    /// <summary>
    ///     A timed hold-to-work job: asked, granted, worked while held, then finished or dropped.
    /// </summary>
    /// <remarks>
    ///     Letting go for <see cref="LetGoAfter"/> seconds drops it; before the first hold the wait is
    ///     <see cref="FirstHoldGrace"/>.
    /// </remarks>
    public sealed class WorkJob
    {
        /// <summary>Seconds released before the job is dropped.</summary>
        public const float LetGoAfter = 1.25f;
        /// <summary>How long to wait for the first hold.</summary>
        public const float FirstHoldGrace = 3f;

        /// <summary>How long a too-early finish waits before it is asked again.</summary>
        public const float RetryAfter = 0.5f;

        /// <summary>The word a job ends in when it was let go too long.</summary>
        public const string LetGo = "let_go";

        /// <summary>The word a job ends in when it was broken off.</summary>
        public const string Broken = "broken";

        public readonly ChoreOffer Offer;
        public readonly ulong Actor;

        public uint Ticket { get; private set; }
        public float Seconds { get; private set; }
        public float Worked { get; private set; }
        private float _retryIn;   // The back-off before asking again

        /// <summary>How long the job has not been held.</summary>
        public float Unheld { get; private set; }
        public WorkState State { get; private set; }
        public bool Held { get; private set; }
        public bool EverHeld { get; private set; }
        /// <summary>The word the job was refused or dropped with - null while it is not.</summary>
        public string Why { get; private set; }
        public string Said { get; private set; }

        /// <exception cref="System.ArgumentNullException">
        ///     <paramref name="offer"/> is null.
        /// </exception>
        public WorkJob(ChoreOffer offer, ulong actor = 0)
        {
            Offer = offer ?? throw new System.ArgumentNullException(nameof(offer));
            Actor = actor;
            // The offer's time is a first guess; Granted replaces it with the answer's.
            Seconds = System.Math.Max(0f, offer.Seconds);
            State = WorkState.Asking;
        }

        public float Fraction
        {
            get
            {
                if (State == WorkState.Done) return 1f;
                // With no time to work, progress jumps from empty to full once the finish is out.
                // The negated test also catches NaN.
                if (!(Seconds > 0f)) return State >= WorkState.Full ? 1f : 0f;
                return System.Math.Min(1f, Worked / Seconds);
            }
        }

        public bool Running => State == WorkState.Asking || State == WorkState.Working || State == WorkState.Full;

        public void Granted(uint ticket, float seconds)
        {
            // A grant that comes after a refusal or a let-go is ignored.
            if (State != WorkState.Asking) return;
            Ticket = ticket;
            Seconds = System.Math.Max(0f, seconds);
            State = WorkState.Working;
        }

        public void Refused(string why)
        {
            if (State == WorkState.Done || State == WorkState.Dropped) return;   // An answer already passed
            // Null becomes "refused", which Words turns into the default sentence.
            Why = why ?? "refused";
            State = WorkState.Dropped;
        }

        /// <summary>
        ///     The answer to a finish: done, back to work after a too-early finish, or refused.
        /// </summary>
        public void Finished(string why, string said = null, bool tooQuick = false)
        {
            // Only a job waiting on its finish takes an answer; late or repeated answers are
            // dropped.
            if (State != WorkState.Full) return;
            if (why == null) { State = WorkState.Done; Said = said; return; }
            // Worked already equals Seconds, so the next Step asks again once RetryAfter has been
            // counted down while held.
            if (tooQuick) { State = WorkState.Working; _retryIn = RetryAfter; return; }
            Refused(why);
        }

        /// <summary>One frame. Returns Finish once the worked time reaches the job's seconds, and stays in
        /// Full until the answer comes back.</summary>
        public WorkStep Step(float dt, bool held, bool broken)
        {
            if (!Running) return WorkStep.None;
            // Breaking off wins over everything, even while the job is still Asking.
            if (broken) { Why = Broken; State = WorkState.Dropped; return WorkStep.Cancel; }
            // A negative step would wind both the work and the let-go timer backwards.
            if (dt < 0f) dt = 0f;

            Held = held;
            if (!held)
            {
                Unheld += dt;
                // Example: a job never held waits 3 seconds; once it has been held, 1.25 seconds
                // of letting go drops it. Holding again resets the count.
                if (Unheld >= (EverHeld ? LetGoAfter : FirstHoldGrace)) { Why = LetGo; State = WorkState.Dropped; return WorkStep.Cancel; }
                return WorkStep.None;
            }

            Unheld = 0f;
            EverHeld = true;
            // Time held while still Asking counts too, capped at the offer's seconds. Nothing is
            // added while the finish is out.
            if (State != WorkState.Full) Worked = System.Math.Min(Seconds > 0f ? Seconds : 0f, Worked + dt);
            // The back-off only runs down while the job is held.
            if (_retryIn > 0f) { _retryIn -= dt; return WorkStep.None; }
            // Finish is returned once per trip into Full; after that Step returns None until
            // Finished answers.
            if (State == WorkState.Working && Worked >= Seconds) { State = WorkState.Full; return WorkStep.Finish; }
            return WorkStep.None;
        }
    }

    /// <summary>Where a job stands.</summary>
    public enum WorkState
    {
        /// <summary>Asked, no answer yet.</summary>
        Asking,
        /// <summary>Granted and being worked.</summary>
        Working,
        /// <summary>Worked all the way through; the finish is out.</summary>
        Full,
        Done,
        Dropped,
    }

    /// <summary>
    ///     The progress ring's pixel art.
    /// </summary>
    public static class WorkRingArt
    {
        public const int Size = 15;
        public const int Steps = 24;

        private static readonly Color32 Rim = new Color32(36, 26, 18, 235);
        private static readonly Color32 Track = new Color32(74, 58, 42, 200);
        private static readonly Color32 Fill = new Color32(217, 181, 99, 255);
        private static readonly Color32 FillHi = new Color32(242, 216, 146, 255);
        private static readonly Color32 Waiting = new Color32(154, 132, 88, 255);
        private static readonly Color32 Steal = new Color32(168, 50, 38, 255);
        private static readonly Color32 StealHi = new Color32(208, 88, 68, 255);
        private static readonly Color32 Done = new Color32(232, 224, 192, 255);

        /// <summary>Which of the <see cref="Steps"/> steps a fraction shows.</summary>
        public static int Step(float fraction)
        {
            // The result runs from 0 to Steps inclusive, 25 values: 0.5 gives 12, and 0.98 gives
            // 24.
            return (int)System.Math.Round(Mathf.Clamp01(fraction) * Steps);
        }

        /// <summary>The ring at a fraction - filled while held, dimmed while waiting, red for theft.</summary>
        public static UI.Pixel.PixelPaint Paint(float fraction, bool held = true, bool theft = false)
        {
            fraction = Mathf.Clamp01(fraction);
            var paint = new UI.Pixel.PixelPaint(Size, Size);
            Color32 fill = theft ? Steal : held ? Fill : Waiting;
            Color32 hi = theft ? StealHi : held ? FillHi : Waiting;
            for (int y = 0; y < Size; y++)
            {
                for (int x = 0; x < Size; x++)
                {
                    // The centre of the 15 pixel grid is (7, 7).
                    float dx = x - 7f;
                    float dy = y - 7f;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Pixels outside 7.2 or inside 3.4 stay unpainted. The band from 4.4 to 6.2 is
                    // the fill, with a pixel of rim on each side.
                    if (r > 7.2f || r < 3.4f) continue;
                    if (r > 6.2f || r < 4.4f) { paint.Set(x, y, Rim); continue; }
                    // The turn is zero where dx is 0 and dy is negative, and grows toward +x.
                    float turn = Mathf.Atan2(dx, -dy) / (2f * Mathf.PI);
                    // Atan2 gives -0.5 to 0.5 of a turn; this moves the range to 0 to 1.
                    if (turn < 0f) turn++;
                    // At full, every band pixel takes Done. Otherwise the highlight sits where dx
                    // + dy < -2, toward low x and low y.
                    if (fraction < 1f && turn >= fraction) paint.Set(x, y, Track);
                    else paint.Set(x, y, fraction >= 1f ? Done : dx + dy < -2f ? hi : fill);
                }
            }
            return paint;
        }

        /// <summary>Every look on one sheet: rows held, waiting and theft, nine fractions each.</summary>
        public static UI.Pixel.PixelPaint Sheet()
        {
            // 165 by 57: nine 15 pixel rings placed 18 apart from an offset of 3 end at 162, and
            // three rows end at 54, leaving a 3 pixel margin.
            var sheet = new UI.Pixel.PixelPaint(165, 57);
            for (int row = 0; row < 3; row++)
            {
                for (int col = 0; col < 9; col++)
                {
                    // Row 0 is held, row 1 waiting and row 2 theft, whose colours override held.
                    // col / 8 gives the fractions 0, 0.125 and so on up to 1.
                    var ring = Paint(col / 8f, row != 1, row == 2);
                    sheet.Paste(ring, 3 + col * 18, 3 + row * 18);
                }
            }
            return sheet;
        }
    }
}
