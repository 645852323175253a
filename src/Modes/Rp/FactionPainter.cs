/*
 * Once a second, on a machine with a local player that is not headless, puts faction arms on every
 * living player body and every living villager the host listed. Player factions come from
 * FactionView's peer map and villager factions from its Men map. FactionView.Get then turns each
 * faction into arms.
 */
using System.Collections.Generic;
using Modes.Brawl;
using Net;
using Net.Replication;
using Net.Wire;
using Player;
using UnityEngine;

namespace Modes.Rp
{
    public static class FactionPainter
    {
        const float Every = 1f;
        static float _next;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _next = 0f;

        internal static void Tick()
        {
            // Using unscaled time keeps painting going even when the game's time scale changes.
            if (Time.unscaledTime < _next || !FactionWorld.Active || !Authority.HasLocalPlayer
                || Core.Headless.Active) return;
            _next = Time.unscaledTime + Every;
            foreach (var slot in Roster.All)
                if (slot?.Body != null && slot.Body.IsAlive) Paint(slot.Body, FactionView.OfPeer(slot.Peer));
            if (FactionView.Men.Count == 0) return;
            // Loops over a reused copy of the keys rather than over Men itself.
            Ids.Clear(); Ids.AddRange(FactionView.Men.Keys);
            foreach (var id in Ids)
            {
                var go = NetEntities.Find(new NetId(id));
                var who = go != null ? go.GetComponentInParent<Character>() : null;
                if (who != null && who.IsAlive) Paint(who, FactionView.Men[id]);
            }
        }

        static readonly List<uint> Ids = new();

        static void Paint(Character body, string faction)
        {
            // A body with no faction, or a faction without arms, is left unchanged.
            var arms = faction != null ? FactionView.Get(faction)?.Look : null;
            if (arms != null) Heraldry.Bear(body, arms);
        }
    }
}
