/*
 * Connects a worker's chores at one camp spot straight to CampJobs, for single player and the
 * host. Offers are built from the worker's inventory when the link is made, and again after every
 * finish. Begin and Finish pass their results to callbacks. On failure the worker is told the
 * reason in local words, and the callback gets "broken". The exception is a too-early finish,
 * which passes back "too_fast" with no message.
 */
using System;
using System.Collections.Generic;
using Player;
using Work;
using Work.Glue;

namespace RP.Camp
{
    /// <summary>
    /// Single player and host. The host authors stock and food no matter whose
    /// inventory it lands in.
    /// </summary>
    public sealed class LocalCampLink : IChoreLink
    {
        private readonly uint _fire;
        private readonly Character _worker;
        private readonly List<ChoreOffer> _offers = new List<ChoreOffer>();

        public LocalCampLink(Character worker, uint fire) { _worker = worker; _fire = fire; Refresh(); }
        public IReadOnlyList<ChoreOffer> Offers { get { return _offers; } }
        public string Looked { get { return CampOffers.Looked(Campfires.Get(_fire), Campfires.Now); } }
        public bool Exists { get { return Campfires.Get(_fire) != null; } }

        public void Refresh()
        {
            var f = Campfires.Get(_fire);
            var inv = _worker != null ? _worker.GetComponentInChildren<CharacterInventory>() : null;
            // With no fire or no inventory the offer list is emptied rather than left out of date.
            if (f == null || inv == null) { _offers.Clear(); return; }
            CampOffers.For(f, new CampBag(inv), Dressing.ActorOf(_worker),
                           Campfires.Now, Campfires.Rain, _offers);
        }

        public void Begin(ChoreOffer offer, Action<uint, float, string> done)
        {
            uint ticket; float seconds;
            string why = CampJobs.Begin(_worker, _fire, offer.Kind, offer.Item, out ticket, out seconds);
            // The callback gets a zero ticket and "broken"; the worker is told the real reason.
            if (why != null) { ChoreTarget.Say(_worker, CampCodes.Words(why)); if (done != null) done(0, 0, "broken"); return; }
            if (done != null) done(ticket, seconds, null);
        }

        public void Finish(uint ticket, float elapsed, Action<string, string> done)
        {
            string said;
            string why = CampJobs.Finish(_worker, ticket, out said);
            Refresh();
            // Not said aloud and not reported as broken; the job stays on record under the same
            // ticket.
            if (why == "too_fast") { if (done != null) done(why, null); return; }
            if (why != null) { ChoreTarget.Say(_worker, CampCodes.Words(why)); if (done != null) done("broken", null); return; }
            // On success the message from the chore, if there is one, is translated for the
            // worker.
            if (done != null) done(null, said != null ? CampCodes.Words(said) : null);
        }

        public void Cancel() { CampJobs.Cancel(_worker); }
    }
}
