/*
 * Maps an attacker, a victim and this peer's role to a Route. Three shared policies are offered.
 * Standard and VictimDecides differ only in whether a player-versus-player hit is claimed by the
 * attacker or reported by the victim. ServerDecides uses DecideServer and a tighter claim age and
 * rewind cap. Offline always resolves here.
 */
using Player;
using Modes;

namespace Net.Combat
{
    public static class CombatPolicy
    {
        public static readonly ICombatPolicy Standard       = new Policy(pvpByVictim: false);
        public static readonly ICombatPolicy VictimDecides  = new Policy(pvpByVictim: true);
        public static readonly ICombatPolicy ServerDecides  = new ServerPolicy();

        sealed class ServerPolicy : ICombatPolicy
        {
            public float MaxClaimAge => 0.25f;
            public float RewindCap => 0.25f;

            /// <summary>
            /// Missiles reuse this rule.
            /// </summary>
            public Route Melee(Character attacker, Character victim)
                => DecideServer(Authority.Role, Authority.IsOwner(attacker), victim is PlayerMovement);

            public Route Missile(Character attacker, Character victim) => Melee(attacker, victim);
        }

        sealed class Policy : ICombatPolicy
        {
            readonly bool _pvpByVictim;
            public Policy(bool pvpByVictim) => _pvpByVictim = pvpByVictim;

            public float MaxClaimAge => 0.4f;
            public float RewindCap => 0.3f;

            public Route Melee(Character attacker, Character victim) => Pick(attacker, victim);
            public Route Missile(Character shooter, Character victim) => Pick(shooter, victim);

            Route Pick(Character attacker, Character victim)
            {
                Role role = Authority.Role;
                if (role == Role.Offline) return Route.Here;

                return Decide(
                    attacker is PlayerMovement, ModeOf(attacker),
                    victim is PlayerMovement,   ModeOf(victim),
                    role, _pvpByVictim);
            }

            /// <summary>
            /// A null character counts as Local.
            /// </summary>
            static BodyMode ModeOf(Character c) => c == null ? BodyMode.Local : c.NetMode;
        }

        public static Route DecideServer(Role role, bool ownAttack, bool playerVictim)
        {
            if (role == Role.Offline) return Route.Here;

            // A client claims only its own attacks and drops all others.
            if (role == Role.Client) return ownAttack ? Route.Claim : Route.Ignore;

            // The host or server claims hits on player characters and resolves all others
            // directly.
            return playerVictim ? Route.Claim : Route.Here;
        }

        public static Route Decide(bool attackerIsPlayer, BodyMode attackerMode, bool victimIsPlayer, BodyMode victimMode,
                                   Role role, bool pvpByVictim)
        {
            if (role == Role.Offline) return Route.Here;

            // Any role other than Client, including server, counts as host here.
            bool playerHost = role != Role.Client;

            // The attacker claims when it is a player, unless the victim is a player too and
            // victims decide. A player victim reports otherwise.
            bool claim = attackerIsPlayer && !(victimIsPlayer && pvpByVictim);
            bool report = !claim && victimIsPlayer;

            // When neither side is a player, the host resolves the hit and a client drops it.
            if (!claim && !report) return playerHost ? Route.Here : Route.Ignore;

            BodyMode mode = claim ? attackerMode : victimMode;

            // The deciding side's owner claims or reports. For example, a VictimDecides hit
            // between two players routes to Report on the victim's owner.
            if (mode == BodyMode.Owner) return claim ? Route.Claim : Route.Report;
            if (mode == BodyMode.Local && playerHost) return Route.Here;
            return Route.Ignore;
        }
    }
}
