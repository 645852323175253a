/*
 * Computes and carries the alert level shown on the HUD. The host calls Judge to find the worst
 * alert nearby NPCs hold against a body; a client stores each received AlertSeen through Take and
 * reads it back through Replicated. Clear drops the stored reading, and it also runs at subsystem
 * registration.
 */
using System.Collections.Generic;
using Player;
using UI.Pixel;
using UnityEngine;

namespace Net.Npcs
{
    // The alert HUD's reading, judged on the host and handed to the clients,
    // whose NPCs are puppets with no senses of their own.
    public static class NpcAlerts
    {
        /// <summary>
        /// Tells "nothing received yet" apart from a received None.
        /// </summary>
        private static bool _has;
        private static AlertEmblem.Alert _worst;
        private static float _noticed;

        // What to paint, and whether this session is the one that should be
        // painting it. False when this session is not a client.
        public static bool Replicated(out AlertEmblem.Alert worst, out float noticed)
        {
            // Any session that is not a client gets false and neutral values, so the caller judges
            // alerts locally.
            if (!Authority.IsClient)
            {
                worst = AlertEmblem.Alert.None;
                noticed = 0f;
                return false;
            }
            worst = _has ? _worst : AlertEmblem.Alert.None;
            noticed = _has ? _noticed : 0f;
            return true;
        }

        public static void Take(in AlertSeen seen)
        {
            _has = true;
            // Levels above 8 become None, and the notice amount is clamped to 0..1.
            _worst = seen.Level <= 8 ? (AlertEmblem.Alert)seen.Level : AlertEmblem.Alert.None;
            _noticed = Mathf.Clamp01(seen.Noticed);
        }

        public static void Clear()
        {
            _has = false;
            _worst = AlertEmblem.Alert.None;
            _noticed = 0f;
        }

        // The worst alert any nearby person holds against this body.
        public static AlertEmblem.Alert Judge(Character body, List<NpcBrain> people, out float noticed)
        {
            // Severity is the enum's numeric order, taken through Worse; noticed is the largest
            // notice amount among the people who produce a Noticed alert.
            AlertEmblem.Alert a = AlertEmblem.Alert.None;
            noticed = 0f;
            if (body == null || people == null) return a;
            foreach (NpcBrain brain in people)
            {
                if (brain == null) continue;
                // Near means alive, not downed and within 25 units (a squared distance under 625).
                bool near = brain.IsAlive && !brain.Downed
                         && ((Vector2)brain.transform.position - (Vector2)body.transform.position).sqrMagnitude < 625f;
                if (near && brain.Confronting == body && brain.ConfrontRung < Law.Rung.Comply)
                {
                    a = Worse(a, brain.ConfrontRung == Law.Rung.Arrest ? AlertEmblem.Alert.Arrest
                        : brain.ConfrontRung == Law.Rung.Threaten ? AlertEmblem.Alert.Threatened
                        : brain.ConfrontRung >= Law.Rung.Order ? AlertEmblem.Alert.Warned
                        : AlertEmblem.Alert.Noticed);
                    // A confronter below Comply is judged only by its rung and skips the hunting
                    // checks.
                    continue;
                }
                // Allies and people out of range add nothing.
                if (!near || Core.Factions.AreAllies(brain, body)) continue;

                Player.NpcBrain.State s = brain.Current;
                bool hunting = brain.Target == body;
                bool cares = Core.Factions.StartsFightsWith(brain, body)
                    || brain.faction == Core.Enums.Faction.Soldier || brain.Edgy || brain.Grudge == body;
                if (hunting && (s == Player.NpcBrain.State.Attack || s == Player.NpcBrain.State.Circle || s == Player.NpcBrain.State.BackOff)) { a = Worse(a, AlertEmblem.Alert.Fighting); continue; }
                if (hunting && s == Player.NpcBrain.State.Chase) { a = Worse(a, AlertEmblem.Alert.Pursued); continue; }
                if (s == Player.NpcBrain.State.Investigate && (brain.HeardLast == body || brain.Grudge == body)) { a = Worse(a, AlertEmblem.Alert.Searching); continue; }
                if (!cares || brain.Senses == null) continue;
                float n = brain.Senses.NoticeOf(body);
                // Partial notice (above 0.03 and below 1) counts, while full notice counts only
                // against a crouching body; n = 0.5 raises Noticed with noticed 0.5, and n = 1
                // against a standing body adds nothing.
                if ((n > 0.03f && n < 1f) || (n >= 1f && body.IsCrouching))
                {
                    noticed = Mathf.Max(noticed, n);
                    a = Worse(a, AlertEmblem.Alert.Noticed);
                }
            }
            return a;
        }

        private static AlertEmblem.Alert Worse(AlertEmblem.Alert a, AlertEmblem.Alert b)
            => (int)b > (int)a ? b : a;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            Clear();
        }
    }
}
