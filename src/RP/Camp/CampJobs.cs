/*
 * Keeps a record of camp chores that have been started, one per worker, so the host can check a
 * finish against the time the chore should take. Begin checks the fire, the distance and the
 * worker's inventory, builds the offers for that fire, and issues a ticket and a duration when the
 * matching offer is ready. Finish accepts only that ticket, and only after enough real time has
 * passed. It then checks the fire and distance again and hands the work to CampOffers.Do. Both
 * return null on success or a reason key that CampCodes can encode.
 */
using System.Collections.Generic;
using Player;
using UnityEngine;
using Work;

namespace RP.Camp
{
    /// <summary>
    /// The books of work begun at a fire: who began which chore, and when, so
    /// that a finish can be checked against the time the work should take.
    /// </summary>
    public static class CampJobs
    {
        private sealed class Job
        {
            public uint Ticket;
            public uint Fire;
            public ChoreKind Kind;
            public string Item;
            public float Began;
            public float Seconds;
        }
        /// <summary>
        /// Keyed by worker, so a second Begin replaces the first job and its ticket.
        /// </summary>
        private static readonly Dictionary<Character, Job> Working = new Dictionary<Character, Job>();
        private static uint _next = 1;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            Working.Clear();
            _next = 1;
        }

        /// <summary>
        /// A scratch list reused by every Begin call and refilled by CampOffers.For each time.
        /// </summary>
        private static readonly List<ChoreOffer> Offers = new List<ChoreOffer>();
        public const string TooFar = "too_far";

        public static string Begin(Character worker, uint fire, ChoreKind kind, string item,
                                   out uint ticket, out float seconds)
        {
            ticket = 0;
            seconds = 0;
            // Looks for a fire by id in the book first, then for a hearth at the worker's
            // position.
            CampfireState f = Campfires.Book.Get(fire) ?? (worker != null
                ? Campfires.HearthFor(fire, worker.transform.position) : null);
            if (worker == null || !worker.IsAlive || f == null || !Campfires.Active) return "nothing";
            if (Vector2.Distance(worker.transform.position, new Vector2(f.X, f.Y)) > 3.35f) return TooFar;
            var inv = worker.GetComponentInChildren<CharacterInventory>();
            if (inv == null) return "unknown";
            CampOffers.For(f, new CampBag(inv), Work.Glue.Dressing.ActorOf(worker),
                           Campfires.Now, Campfires.Rain, Offers);
            ChoreOffer o = ChoreFan.Match(new ChoreOffer { Kind = kind, Item = item }, Offers);
            if (o == null) return "nothing";
            // The offer exists but something is lacking; its Missing reason is passed back as the
            // refusal.
            if (!o.Ready) return o.Missing;
            ticket = _next++;
            seconds = o.Seconds;
            Working[worker] = new Job { Ticket = ticket, Fire = fire, Kind = kind, Item = item,
                                        Began = Time.realtimeSinceStartup, Seconds = seconds };
            return null;
        }

        public static string Finish(Character worker, uint ticket, out string said)
        {
            said = null;
            Job j;
            if (worker == null || !Working.TryGetValue(worker, out j) || j.Ticket != ticket) return "bad_ticket";
            // An early finish never had the work.
            if (Time.realtimeSinceStartup - j.Began < j.Seconds * 0.85f - 0.25f) return "too_fast";
            // Removed before the remaining checks, so any refusal after this point uses up the
            // ticket.
            Working.Remove(worker);
            CampfireState f = Campfires.Book.Get(j.Fire) ?? Campfires.HearthFor(j.Fire, worker.transform.position);
            if (f == null || !worker.IsAlive) return "nothing";
            // A little more slack than the 3.35 allowed at Begin, so a worker who drifts slightly
            // while working can still finish.
            if (Vector2.Distance(worker.transform.position, new Vector2(f.X, f.Y)) > 3.6f) return TooFar;
            return CampOffers.Do(worker, f, j.Kind, j.Item, out said);
        }

        public static void Cancel(Character worker)
        {
            if (worker != null) Working.Remove(worker);
        }
    }
}
