using System;
using Net;

namespace Modes
{
    /// <summary>
    /// The modeless side's answers about a mode - whether a run is saved, what a rest becomes,
    /// how long a body a player left behind stays standing and whether a server's mode can be
    /// joined.
    ///
    /// These are questions, with the active mode as the answer - never a call into it.
    /// </summary>
    public static class ModeRules
    {
        /// <summary>
        /// The reason shown whenever LocalSaves is off, whatever the mode itself would say.
        /// </summary>
        public const string NoLocalSaves = "Not in this mode.";

        /// <summary>
        /// How long a body a player left behind stays standing when it was not fighting.
        /// </summary>
        public const float LingerQuiet = 10f;

        /// <summary>How long it stays standing when it was in a fight.</summary>
        public const float LingerFighting = 30f;

        /// <summary>
        /// A mode's own linger for a slot, or null for the default times.
        /// </summary>
        public static Func<Net.PlayerSlot, bool, float> LingerHook = null;

        /// <summary>
        /// How many seconds after a fight a body still counts as having fought.
        /// </summary>
        public const float FightMemory = 10f;

        /// <summary>
        /// Why there is no local save for this mode right now, or null if there is one to
        /// make - the menus show this rather than nothing, so a row that cannot be used says
        /// what it wants.
        /// </summary>
        public static string WhyNoLocalSave()
        {
            return WhyNoLocalSave(GameModes.Current, GameModes.Features);
        }

        /// <summary>
        /// The answer for a mode - kept separate so a scene that has not applied its mode yet
        /// can still be asked.
        /// </summary>
        public static string WhyNoLocalSave(GameMode mode, Feature features)
        {
            // Features are checked before the mode, so with LocalSaves off the mode's WhyNoSave is
            // never asked. With saves on and no mode, the answer is null, meaning a save can be
            // made.
            if ((features & Feature.LocalSaves) == 0)
            {
                return NoLocalSaves;
            }
            return mode == null ? null : mode.WhyNoSave();
        }

        /// <summary>
        /// What resting here may mean - without TimeSkip a skip settles for the heal.
        /// </summary>
        public static RestOutcome Rest(RestOutcome asked, Feature features)
        {
            // Only Skip is ever downgraded. Every other outcome passes through as asked.
            if (asked == RestOutcome.SkipClockAndSave && (features & Feature.TimeSkip) == 0)
            {
                return RestOutcome.HealOnly;
            }
            return asked;
        }

        /// <summary>
        /// Whether a rest goes to disk - only a skip, and only where local saves are on.
        /// </summary>
        public static bool RestSaves(RestOutcome rest, Feature features)
        {
            // A heal-only rest never saves, even with LocalSaves on. So a skip reaches disk only
            // if Rest kept it a skip.
            return rest == RestOutcome.SkipClockAndSave && (features & Feature.LocalSaves) != 0;
        }

        /// <summary>
        /// A linger at the default world's times.
        /// </summary>
        public static float Linger(bool fighting)
        {
            return fighting ? LingerFighting : LingerQuiet;
        }

        /// <summary>
        /// Where a mode supplies its own, asked at the moment the player leaves.
        /// </summary>
        public static float Linger(Net.PlayerSlot slot, bool fighting)
        {
            // A set hook replaces both default times for every slot. Its answer is taken as it is.
            return LingerHook != null ? LingerHook(slot, fighting) : Linger(fighting);
        }

        /// <summary>Whether a fight the body was in or had been in is recent enough to count.</summary>
        public static bool FoughtLately(float at, float now)
        {
            // The comparison is strict: a fight at 5 counts while now is below 15, and at exactly
            // 15 it no longer does.
            return now - at < FightMemory;
        }

        /// <summary>
        /// Checks a server's welcome against the modes this game has: why it cannot be joined,
        /// or null with the mode and the scene to load.
        /// </summary>
        public static string Welcome(in Net.Wire.WelcomeInfo welcome, Func<string, GameMode> find, out GameMode mode, out string scene)
        {
            // An empty id never reaches find, so the reason below then quotes an empty mode name.
            mode = string.IsNullOrEmpty(welcome.ModeId) ? null : find(welcome.ModeId);
            scene = null;
            if (mode == null)
            {
                return "The server plays \"" + welcome.ModeId + "\", which this game does not have - is it the same version?";
            }
            // A mode offering neither listen nor dedicated hosting cannot be joined.
            if ((mode.Info.Hosting & (Hosting.Listen | Hosting.Dedicated)) == 0)
            {
                var title = mode.Info.Title;
                // Cleared so that mode is always null whenever a reason is returned.
                mode = null;
                return title + " is not played with others.";
            }
            if (welcome.ModeProtocol != mode.Info.Protocol)
            {
                var title = mode.Info.Title;
                mode = null;
                return "The server's " + title + " is a different version from this game's.";
            }
            // The server's scene wins, and an empty one falls back to the mode's own scene.
            scene = string.IsNullOrEmpty(welcome.Scene) ? mode.Info.Scene : welcome.Scene;
            return null;
        }
    }
}
