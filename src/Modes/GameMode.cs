using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Core;
using Interaction;
using Law;
using Net;
using Net.Wire;
using Player;
using Story;
using UI.Pixel;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Modes
{
    /// <summary>A mode is one scene plus the rules around it. The campaign is a mode with one
    /// player; everything else is several.
    /// <para>
    /// Friendly fire, Zenrilin's powers, what may be interacted with and who is on the same side
    /// are rules a mode states by overriding the members here.
    /// </para></summary>
    public abstract class GameMode
    {
        /// <summary>The static facts about this mode.</summary>
        public abstract ModeInfo Info { get; }

        /// <summary>The playable area. Null where the whole map is one playing field.</summary>
        public virtual Rect? SimBounds => null;
        /// <summary>
        /// A null SimBounds fails the pattern, so every point counts as in the world.
        /// </summary>
        public virtual bool InWorld(Vector2 at) => SimBounds is not Rect here || here.Contains(at);

        /// <summary>Called with the arguments the mode was started with.</summary>
        public virtual void Configure(ModeArgs args) { }

        /// <summary>The main scene has loaded.</summary>
        public virtual void OnSceneLoaded() { }

        /// <summary>
        /// Coroutine run once per process, before the listener starts and before any body spawns:
        /// whatever the mode wants set up on its level.
        /// </summary>
        public virtual IEnumerator Prepare()
        {
            // With nothing yielded, a walk over this finishes on its first step.
            yield break;
        }

        /// <summary>
        /// The listener is bound (server) or the connection is up (client).
        /// </summary>
        public virtual void OnSessionStarted() { }

        /// <summary>One update while the mode is selected.</summary>
        public virtual void Tick(float dt) { }

        /// <summary>The sentencing rules this mode installs, or null for none.</summary>
        public virtual ISentencing Sentencing => null;

        /// <summary>
        /// Tear down this mode's services before the next scene or exit.
        /// </summary>
        public virtual void OnShutdown() { }

        /// <summary>
        /// Subscribe to the net messages only this mode sends and handles. Called when this mode is
        /// selected.
        /// </summary>
        public virtual void RegisterNet() { }

        /// <summary>The server admits or refuses a joiner, and says why. Null is an admission.</summary>
        public virtual string Admit(in JoinInfo join) => null;

        /// <summary>A player joined (server), before the body is spawned.</summary>
        public virtual void OnPlayerJoined(PlayerSlot p) { }

        /// <summary>Where the body goes (server). The default plan uses the level's spawn point.</summary>
        public virtual SpawnPlan PlanSpawn(PlayerSlot p, SpawnCause why) => default;

        /// <summary>The body was made (server).</summary>
        public virtual void OnPlayerSpawned(PlayerSlot p, PlayerMovement body) { }

        /// <summary>Somebody left the session, and why.</summary>
        public virtual void OnPlayerLeft(PlayerSlot p, LeaveReason why) { }

        /// <summary>May <paramref name="attacker"/> harm <paramref name="victim"/>. Two different
        /// player bodies may harm each other where the mode has player-versus-player; otherwise
        /// the factions decide.</summary>
        public virtual bool CanHarm(Character attacker, Character victim) =>
            attacker is PlayerMovement && victim is PlayerMovement
            && attacker != victim
            && (Info.Features & Feature.PlayerVsPlayer) != 0
            || Factions.CanHarmByFaction(attacker, victim);

        /// <summary>May <paramref name="actor"/> use <paramref name="target"/>. Always, by default.</summary>
        public virtual bool CanInteract(Character actor, IInteractable target) => true;

        /// <summary>The combat rules this mode plays by.</summary>
        public virtual Net.Combat.ICombatPolicy Combat => Net.Combat.CombatPolicy.Standard;

        /// <summary>Whether two characters are on the same side, or null where the mode has no say.</summary>
        public virtual bool? SameSide(Character a, Character b) => null;

        /// <summary>Whether the local player sits this mode out.</summary>
        public virtual bool LocalSitsOut => false;

        /// <summary>A character has died, in any mode.</summary>
        public virtual void OnCharacterDied(Character dead, Character killer) { }

        /// <summary>A player has died.</summary>
        public virtual void OnPlayerDied(PlayerSlot p, PlayerMovement body, Character killer) { }

        /// <summary>Whether the bodies of dead players are kept.</summary>
        public virtual bool KeepsTheDead => false;

        /// <summary>Whether other players are shown on the map.</summary>
        public virtual bool ShowsOthersOnMap => true;

        /// <summary>Whether <paramref name="who"/> may use Zenrilin's powers.</summary>
        public virtual bool AllowsZenrilin(PlayerSlot who) => true;

        /// <summary>Whether Zenrilin may only watch.</summary>
        public virtual bool ZenrilinWatchOnly => false;

        /// <summary>What resting in a bed does. By default the clock skips and the game saves.</summary>
        public virtual RestOutcome OnRest(Character who, Bed bed) =>
            RestOutcome.SkipClockAndSave;

        /// <summary>Why the local player cannot save right now, or null if they can.</summary>
        public virtual string WhyNoSave() => null;

        /// <summary>Record the current state.</summary>
        public virtual void Save(SaveReason why) { }

        /// <summary>The options the mode asks about before hosting, or null for none.</summary>
        public virtual IReadOnlyList<HostChoice> HostChoices() => null;

        /// <summary>Entries this mode wants on the title menu. Fills rather than returns, so
        /// the caller keeps the list.</summary>
        public virtual void AddMenuEntries(List<MenuEntry> into) { }

        /// <summary>Entries for the pause screen, filled the same way as
        /// <see cref="AddMenuEntries"/>.</summary>
        public virtual void AddPauseEntries(List<MenuEntry> into) { }

        /// <summary>The local player's body has changed — including to none.</summary>
        public virtual void OnLocalBodyChanged(PlayerMovement body) { }

        /// <summary>The local player's body died.</summary>
        public virtual void OnLocalDied(PlayerMovement body) { }

        /// <summary>
        /// Info is abstract and may come back null; the type name stands in for the id.
        /// </summary>
        public override string ToString() => Info == null ? GetType().Name : Info.Id;
    }

    /// <summary>Every mode the game knows, and which one the process is playing.</summary>
    public static class GameModes
    {
        /// <summary>
        /// Null means nothing is selected yet, and Current falls back to the campaign.
        /// </summary>
        private static GameMode _current;

        /// <summary>Every mode, in registration order.</summary>
        public static IReadOnlyList<GameMode> All => Registry;

        /// <summary>The mode the process is playing. The campaign until something is selected.</summary>
        public static GameMode Current => _current ?? Registry[0];

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // Selected is set to null, dropping every subscriber. The registry's mode objects are
            // not rebuilt and keep their state.
            _current = null;
            Features = Registry[0].Info.Features;
            Selected = null;
        }

        // The modes, in the order they are introduced to players: the campaign first.
        private static readonly GameMode[] Registry =
        {
            new CampaignMode(),
            new Rp.RpMode(),
            new ArenaAlpha.ArenaMode(),
            new Brawl.BrawlMode(),
            new Battle.BattleMode(),
            new Modding.Bench.MapEdit.MapEditMode(),
            new Bare.BareMode(),
        };

        /// <summary>The features of the selected mode; the campaign's until something is selected.</summary>
        public static Feature Features { get; private set; } = Registry[0].Info.Features;

        /// <summary>
        /// All of f's bits must be allowed, so a combined flag needs every part.
        /// </summary>
        public static bool Allows(Feature f) => (Features & f) == f;

        /// <summary>By id, ignoring case. Null when nothing matches.</summary>
        public static GameMode Find(string id)
        {
            if (string.IsNullOrEmpty(id))
            {
                return null;
            }
            foreach (var m in Registry)
            {
                // "Brawl" finds the mode whose id is "brawl".
                if (string.Equals(m.Info.Id, id, StringComparison.OrdinalIgnoreCase))
                {
                    return m;
                }
            }
            return null;
        }

        /// <summary>Raised when a mode is selected.</summary>
        public static event Action<GameMode> Selected;

        /// <summary>Select a mode — the campaign when none is given: install its features and
        /// sentencing, raise <see cref="Selected"/>, then register the mode's net handlers.</summary>
        public static void Select(GameMode mode)
        {
            if (mode == null)
            {
                mode = Registry[0];
            }
            // The mode, its features and its sentencing are in place before Selected is raised, so
            // handlers see the new mode's state. Sentencing may be null.
            _current = mode;
            Features = mode.Info.Features;
            Law.Justice.Sentencing = mode.Sentencing;
            SafeEvent.Raise(Selected, mode);
            // RegisterNet runs after the event. A throw is logged, and the selection stands.
            try { mode.RegisterNet(); }
            catch (Exception ex) { Debug.LogException(ex); }
        }

        /// <summary>The flattened menu: every mode that offers entries, in order.</summary>
        public static IEnumerable<MenuEntry> MenuEntries() =>
            MenuEntriesOf(Registry);

        /// <summary>The same walk over a list the caller built, so there is one place that
        /// says what "offering entries" and "in what order" mean.</summary>
        public static List<MenuEntry> MenuEntriesOf(IEnumerable<GameMode> modes)
        {
            var all   = new List<MenuEntry>();
            // One batch is reused for every mode; only its entries reach the result.
            var batch = new List<MenuEntry>();
            // Modes with a negative MenuOrder offer nothing here. The rest go by MenuOrder, ties
            // in the order given.
            foreach (var mode in modes
                         .Where(m => m != null && m.Info.MenuOrder >= 0)
                         .OrderBy(m => m.Info.MenuOrder))
            {
                batch.Clear();
                // Whatever a throwing mode added before it threw is thrown away with the batch.
                try { mode.AddMenuEntries(batch); }
                catch (Exception ex)
                {
                    // A mode that cannot be asked takes only its own buttons
                    // down with it, none of the rest.
                    Debug.LogException(ex);
                    continue;
                }
                // Order only sorts within one mode; the mode's MenuOrder places the group.
                foreach (var e in batch.Where(e => e != null).OrderBy(e => e.Order))
                {
                    // A Mode the entry set itself is kept.
                    e.Mode ??= mode;
                    all.Add(e);
                }
            }
            return all;
        }
    }
}
