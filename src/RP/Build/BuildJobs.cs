/*
 * Rules on build chores on the server by recomputing the offer list from the worker's own
 * inventory and position. Begin records one timed job per character under a fresh ticket. Finish
 * accepts only that ticket after enough server time has passed, and then hands the work to
 * BuildOffers.Do. BuildCodes turns the string refusals both methods return into single bytes and
 * back.
 */
using Player;
using RP.Camp;
using UnityEngine;
using Work;
using Work.Glue;
using Random = UnityEngine.Random;

namespace RP.Build
{
    /// <summary>
    /// Server-side ruling on build chore work: re-checks the offers (range, and the character's own
    /// inventory) instead of trusting the client, hands out a ticket, and on finishing checks the time
    /// taken and the range again before doing the work.
    /// </summary>
    public static class BuildJobs
    {
        /// <summary>
        /// One open chore per worker, holding everything Finish needs to redo the work without
        /// asking the client again.
        /// </summary>
        sealed class Job
        {
            public uint Ticket, Build;
            public ChoreKind Kind;
            public string Item;
            public float Began, Seconds;
        }

        /// <summary>Cleared between domain-reloaded play sessions so a ticket never names a job no longer there.</summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Working.Clear();
            _next = 1;
        }

        /// <summary>
        /// At most one job per character; a second Begin replaces the first, so the older ticket
        /// then fails as bad_ticket.
        /// </summary>
        static readonly System.Collections.Generic.Dictionary<Character, Job> Working =
            new System.Collections.Generic.Dictionary<Character, Job>();

        /// <summary>
        /// Shared scratch list, refilled by BuildOffers.For on every Begin.
        /// </summary>
        static readonly System.Collections.Generic.List<ChoreOffer> Offers = new System.Collections.Generic.List<ChoreOffer>();
        /// <summary>
        /// Starts at 1 so the ticket 0 left in the out value by a refused Begin never matches a
        /// job.
        /// </summary>
        static uint _next = 1;

        /// <summary>Server call: re-validates an offer from the server's own inventory, starts the work.</summary>
        /// <returns>`null` on success or an error code, with seconds and ticket set.</returns>
        public static string Begin(Character worker, uint build, ChoreKind kind, string item,
            out uint ticket, out float seconds)
        {
            ticket = 0;
            seconds = 0;
            var b = Builds.Book.Get(build);
            if (worker == null || !worker.IsAlive || b == null || !Builds.Active) return "nothing";
            // Within reach of the footprint's edge.
            var fp = b.Footprint;
            var at = (Vector2)worker.transform.position;
            // The check is against the footprint's box grown by Reach. With HalfX 1, a worker up
            // to 4 units from the centre along x is accepted.
            if (Mathf.Abs(at.x - fp.X) > fp.HalfX + BuildOffers.Reach ||
                Mathf.Abs(at.y - fp.Y) > fp.HalfY + BuildOffers.Reach) return "too_far";
            var inv = worker.GetComponentInChildren<CharacterInventory>();
            if (inv == null) return "unknown";
            BuildOffers.For(b, new CampBag(inv), Dressing.ActorOf(worker), Offers);
            // The offer is matched against the server's own list rather than trusted from the request.
            var offer = ChoreFan.Match(new ChoreOffer { Kind = kind, Item = item }, Offers);
            if (offer == null) return "nothing";
            // A listed offer that is not ready refuses with its own Missing text, which must be
            // one of BuildCodes' lines to survive the wire.
            if (!offer.Ready) return offer.Missing;
            ticket = _next++;
            seconds = offer.Seconds;
            Working[worker] = new Job
            {
                Ticket = ticket, Build = build, Kind = kind, Item = item,
                Began = Time.realtimeSinceStartup, Seconds = seconds
            };
            return null;
        }

        /// <summary>Server call: ends the wait by the server's own clock.</summary>
        public static string Finish(Character worker, uint ticket, out string said)
        {
            said = null;
            // A refusal here leaves any stored job untouched.
            if (worker == null || !Working.TryGetValue(worker, out var job) || job.Ticket != ticket)
                return "bad_ticket";
            // Generous: the client clock and the server's differ by the round trip.
            if (Time.realtimeSinceStartup - job.Began < job.Seconds * 0.85f - 0.25f) return "too_fast";
            // The job is dropped before the remaining checks, so a too_far or failed Do still uses
            // up the ticket. A too_fast refusal keeps it.
            Working.Remove(worker);
            var b = Builds.Book.Get(job.Build);
            if (b == null || !worker.IsAlive) return "nothing";
            var fp = b.Footprint;
            var at = (Vector2)worker.transform.position;
            // One unit more slack than Begin, since the worker may shift a little while working.
            if (Mathf.Abs(at.x - fp.X) > fp.HalfX + BuildOffers.Reach + 1 ||
                Mathf.Abs(at.y - fp.Y) > fp.HalfY + BuildOffers.Reach + 1) return "too_far";
            return BuildOffers.Do(worker, b, job.Kind, job.Item, job.Seconds, out said);
        }

        /// <summary>Drops the worker's job if their wait ends without `Finish`.</summary>
        public static void Cancel(Character worker)
        {
            if (worker != null) Working.Remove(worker);
        }
    }

    /// <summary>
    /// The rulings' refusals as the one-byte codes sent over the wire, and back.
    /// </summary>
    public static class BuildCodes
    {
        /// <summary>
        /// The index is the wire code, and 0 (null) means success. Entries may only be appended, or
        /// codes already in use would change meaning. Refusals are matched by exact text.
        /// </summary>
        static readonly string[] Lines =
        {
            null,
            "unknown",
            "nothing",
            "busy",
            "too_fast",
            "bad_ticket",
            "too_far",
            "You have put up as much as you may.",
            "Your people have put up as much as they may.",
            "That is not yours to take down.",
            "It needs none of that.",
            "It still wants materials brought.",
            "You need the right tools.",
            "It is already standing.",
            "It is not finished.",
            "There is no such thing to build.",
            "Nobody goes out that far.",
            "Not under a roof - use the hearth.", "No fires within the castle walls.", "Not on the road.",
            "The ground is too wet here.", "There is no room for a fire here.",
            "This is somebody else's ground.", "There is a fire close by already.",
            "Something is already on it.", "It has not dried yet.",
            "Not by the village - it stinks.",
            "There is no wood on it.",
            "It will take no more wood."
        };

        public static byte Code(string why)
        {
            if (why == null) return 0;
            for (var i = 1; i < Lines.Length; i++)
                if (Lines[i] == why) return (byte)i;
            // Any text not listed travels as "unknown".
            return 1; // unknown
        }

        /// <summary>
        /// Codes past the end of the table read back as "unknown".
        /// </summary>
        public static string Why(byte code) => code < Lines.Length ? Lines[code] : "unknown";
    }

}
