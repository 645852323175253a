/*
 * Keeps arena scores per account in a case-insensitive dictionary of ArenaScore values. Each
 * mutator copies the struct out, changes it and writes it back, so an account must have joined
 * before any damage, kill or death counts for it. Each damage event is capped at one million. A
 * death counts once per nonzero body id and an NPC kill once per npc object, tracked by two sets
 * that nothing here clears.
 */
using System;
using System.Collections.Generic;

namespace Net.Combat
{
    /// <summary>Ranking owned by the arena; account memory supplies no parallel stats. Deaths are claimed once by body; NPC felled once by identity.</summary>
    public sealed class ArenaScoreBook
    {
        private readonly Dictionary<string, ArenaScore> _scores = new Dictionary<string, ArenaScore>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<uint> _dead = new HashSet<uint>();
        private readonly HashSet<object> _felled = new HashSet<object>();

        public void Join(string account, ulong peer, string name, float ping)
        {
            if (string.IsNullOrEmpty(account)) return;
            // When the account is absent, TryGetValue leaves score at default, so a new player
            // starts with zeroed counters; a rejoin keeps its counters and refreshes only peer,
            // name and ping.
            _scores.TryGetValue(account, out ArenaScore score);
            score.Peer = peer; score.Name = name; score.Ping = ping; _scores[account] = score;
        }
        public ArenaScore Get(string account) { return account != null && _scores.TryGetValue(account, out ArenaScore score) ? score : default; }
        public void Damage(string attacker, string victim, float amount)
        {
            // The !(amount > 0f) form also rejects NaN; self-damage and attackers who never joined
            // are dropped, while the victim need not have joined.
            if (!(amount > 0f) || float.IsInfinity(amount) || string.Equals(attacker, victim, StringComparison.OrdinalIgnoreCase) || attacker == null || !_scores.TryGetValue(attacker, out ArenaScore score)) return;
            score.Damage += Math.Min(amount, 1000000f); _scores[attacker] = score;
        }
        public void NpcHurt(string attacker, float amount)
        {
            if (!(amount > 0f) || float.IsInfinity(amount) || attacker == null || !_scores.TryGetValue(attacker, out ArenaScore score)) return;
            amount = Math.Min(amount, 1000000f);
            score.Damage += amount; score.NpcDamage += amount; _scores[attacker] = score;
        }
        public void NpcFelled(object npc, string killer)
        {
            if (killer == null || !_scores.TryGetValue(killer, out ArenaScore score) || !_felled.Add(npc)) return;
            score.Kills++; score.NpcKills++; _scores[killer] = score;
        }
        public bool Die(uint body, string victim, string killer)
        {
            // The victim lookup runs before _dead.Add, so an unknown victim does not use up the
            // body id; a second call for the same body returns false and changes nothing, whoever
            // the killer is.
            if (body == 0 || victim == null || !_scores.TryGetValue(victim, out ArenaScore score) || !_dead.Add(body)) return false;
            score.Deaths++; score.Streak = 0; _scores[victim] = score;
            // A suicide or unknown killer still counts the death and zeroes the victim's streak
            // but credits no kill.
            if (killer != null && !string.Equals(killer, victim, StringComparison.OrdinalIgnoreCase) && _scores.TryGetValue(killer, out ArenaScore killerScore))
            {
                killerScore.Kills++; killerScore.Streak++; killerScore.BestStreak = Math.Max(killerScore.BestStreak, killerScore.Streak);
                _scores[killer] = killerScore;
            }
            return true;
        }
    }
}
