/*
 * Runs a structure's chores on this machine when offline. It builds chore offers from the
 * structure's current state, looked up by id through Builds.Get, and from the worker's inventory.
 * Begin starts a job through BuildJobs and passes the callback a ticket and a duration; Finish
 * completes that ticket and refreshes the offers. Refusals are spoken to the worker and reported
 * as "broken".
 */
using System;
using System.Collections.Generic;
using RP.Build;
using RP.Camp;
using Net.Wire;
using Player;
using Work;
using Work.Glue;
using UnityEngine;

namespace RP.Build
{
    /// <summary>Offline, a structure's ground is this machine: one rule, lived where it can do the lifting.</summary>
    public sealed class LocalBuildLink : IChoreLink
    {
        public LocalBuildLink(Player.Character worker, uint build)
        {
            _worker = worker;
            _build = build;
            // Offers are filled here so the list is ready before the first call.
            Refresh();
        }

        public IReadOnlyList<ChoreOffer> Offers => _offers;
        public string Looked { get { return BuildOffers.Looked(Builds.Get(_build), Builds.Now); } }
        public bool Exists { get { return Builds.Get(_build) != null; } }

        public void Refresh()
        {
            var state = Builds.Get(_build);
            Player.CharacterInventory inv = _worker != null
                ? _worker.GetComponentInChildren<Player.CharacterInventory>() : null;
            // If the structure is gone or the worker has no inventory, the list is emptied rather
            // than left stale.
            if (state == null || inv == null)
            {
                _offers.Clear();
                return;
            }
            BuildOffers.For(state, new CampBag(inv), Dressing.ActorOf(_worker), _offers);
        }

        public void Begin(ChoreOffer offer, Action<uint, float, string> done)
        {
            uint ticket;
            float seconds;
            var failed = BuildJobs.Begin(_worker, _build, offer.Kind, offer.Item, out ticket, out seconds);
            if (failed != null)
            {
                ChoreTarget.Say(_worker, CampCodes.Words(failed));
                // On a refusal the callback gets ticket 0, no seconds and "broken".
                if (done != null) done(0, 0f, "broken");
                return;
            }
            if (done != null) done(ticket, seconds, null);
        }

        public void Finish(uint ticket, float elapsed, Action<string, string> done)
        {
            string err, info;
            err = BuildJobs.Finish(_worker, ticket, out info);
            // Refresh runs before the result is checked, so the offers follow the structure even
            // after a failed finish.
            Refresh();
            // "too_fast" is passed back as it is, with no spoken message, unlike the other errors.
            if (err == "too_fast")
            {
                if (done != null) done(err, null);
                return;
            }
            if (err != null)
            {
                ChoreTarget.Say(_worker, CampCodes.Words(err));
                if (done != null) done("broken", null);
                return;
            }
            if (done != null) done(null, info != null ? CampCodes.Words(info) : null);
        }

        public void Cancel() { BuildJobs.Cancel(_worker); }

        private readonly uint _build;
        private readonly Player.Character _worker;
        private readonly List<ChoreOffer> _offers = new List<ChoreOffer>();
    }
}
