using System;
using Net;
using Net.Admin;
using Net.Wire;
using Player;

namespace Modes.Rp
{
    /// <summary>Who may use the GM and faction commands this mode adds.</summary>
    public static class RpCommands
    {
        /// <summary>The line a faction-only command says to anyone who may not rank people up.</summary>
        public const string NotYours = "Only the faction's leader or a GM may do that.";

        /// <summary>The roster slot behind a console line or a player's own line.</summary>
        /// <remarks>Null when the call did not come from a connected player.</remarks>
        public static PlayerSlot Caller(in CommandContext ctx)
        {
            // Console lines and blank issuers have no slot. Rules then refuses anyone who is not a
            // GM.
            if (ctx.Console || string.IsNullOrEmpty(ctx.Issuer)) { return null; }
            PlayerSlot by = Roster.ByAccount(ctx.Issuer);
            if (by != null) { return by; }
            // The issuer may be a display name instead of an account. The name match is exact,
            // and the first match in Roster.All wins.
            foreach (PlayerSlot slot in Roster.All)
            {
                if (slot != null && string.Equals(slot.Name, ctx.Issuer, StringComparison.Ordinal)) { return slot; }
            }
            return null;
        }

        /// <summary>Whether this caller is staff.</summary>
        public static bool Gm(in CommandContext ctx)
        {
            // Any one of the three roles is enough. The console always counts as staff.
            return ctx.Console || (ctx.Roles & (PlayerRoles.Gm | PlayerRoles.Admin | PlayerRoles.Dev)) != 0;
        }

        /// <summary>Whether this caller is allowed to act for the named faction.</summary>
        /// <remarks>
        /// A GM acts for any faction. Anyone else must carry the named faction's
        /// <see cref="FactionRank.Leader"/>.
        /// </remarks>
        public static bool Rules(in CommandContext ctx, string faction)
        {
            if (Gm(ctx)) { return true; }
            Character body = Caller(ctx)?.Body;
            // A non-GM without a connected body is refused.
            return body != null && FactionQuery.AtLeast(body, faction, FactionRank.Leader);
        }
    }
}
