using System;
using System.Collections;
using System.Collections.Generic;
using Modes.ArenaAlpha;
using Player;
using Testing;
using UI.Pixel;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Alpha {
    /// The ALPHA MODE ARENA's referee: the roll is read off the lectern in the holding room, the player is moved into the arena
    /// behind a loading screen, the foes come in at their gates, and the fight runs until one side is down. There is no
    /// game-over screen: win or fall, the scene reloads, and the gear the player had goes back on them (AlphaMemory).
    public class ArenaTrial : MonoBehaviour {
        [Tooltip("The scene's player.")]
        public PlayerMovement player;
        [Tooltip("The closed arena's own: the kinds of foe, their gates.")]
        public Arena arena;
        [Tooltip("Where the player comes into the arena.")]
        public Transform entry;
        [Tooltip("Seconds the screen stays black over the move, so the arena is built round the player before anyone comes in.")]
        public float settle = 0.6f;

        /// <summary>
        /// World units; the dummy is placed only offline.
        /// </summary>
        private static readonly Vector2 DummyAt = new(-4f, -3.5f);

        private readonly TrialMachine _machine = new();
        private readonly List<TrialPicks.Pick> _picks = new();
        // _entered is the kit the player went in with; _keep is what goes back on after the reset (set on a fall, or on a win in
        // StartOver).
        private LoadoutRecord _keep, _entered;
        private readonly List<GameObject> _enteredWorn = new();
        /// <summary>
        /// Keeps StartOver from running twice before the reload takes effect.
        /// </summary>
        private bool _resetting;

        /// The trial scene has one referee (the prefab), found through Instance.
        public static ArenaTrial Instance { get; private set; }
        public TrialStage Stage => _machine.Stage;

        private void Awake() {
            Instance = this;
            // The gear the last trial left in AlphaMemory goes back on the player. Marked in Awake, before the inventory's own
            // Start, so it does not kit the player with the prefab's own gear as on a first visit.
            if (AlphaMemory.Kept != null && player != null) {
                // Only whether Kept is set is looked at here; Start takes and decodes it.
                CharacterInventory kit = CharacterInventory.Of(player);
                if (kit != null) { kit.KeptGearComing = true; }
            }
        }

        private void OnDestroy() { if (Instance == this) { Instance = null; } }

        private IEnumerator Start() {
            if (arena != null && !Net.Authority.Online) { TrainingDummy.At(DummyAt, arena.npcPrefab); }   // a training dummy to try things on
            // The gear the last trial kept goes back on: two frames' wait so the scene has set itself up first.
            LoadoutRecord kept = AlphaMemory.TakeKept();
            if (kept == null || player == null) { yield break; }
            yield return null;
            yield return null;
            // Looked at again after the two frames: the player may be gone or down by now.
            if (player != null && player.IsAlive) {
                LoadoutKeeper.Apply(player, kept);
                Debug.Log("[Alpha] gear put back: " + kept.Encode());
            }
        }

        /// The roll's counts, picked on the lectern's menu: plans the foes, starts the trial and the move in. Returns null, or why
        /// the trial did not go.
        public string Begin(int[] counts, float skill) {
            if (arena == null || entry == null || player == null) { return "The arena is not ready."; }
            if (!player.IsAlive) { return "You are down."; }
            int total = TrialPicks.Plan(counts, WaveMenu.CountOf, _picks, TrialPicks.MostFoes);
            if (total == 0) { return "Nobody is set to go in."; }
            // Refused unless the machine can begin, so a second pick never runs Enter twice.
            if (!_machine.Begin(total)) { return "A fight is already on."; }
            _enteredWorn.Clear();
            // Captured before the move; _enteredWorn is what WithLost measures losses against on a
            // win.
            _entered = LoadoutKeeper.Capture(player, _enteredWorn);   // what went in with the player
            StartCoroutine(Enter(skill));
            return null;
        }

        /// The move behind a loading screen: the player off any horse and onto the entry, the camera snapped, a moment's wait, then
        /// the foes sent in at their gates and the screen lifted.
        private IEnumerator Enter(float skill) {
            LoadingScreen.Show(new LoadingCard { Plain = true, Above = TestText.T("The arena") });
            // Real time, so a stopped timeScale cannot hold the screen; after two seconds it goes
            // on whether the screen is down or not.
            float until = Time.realtimeSinceStartup + 2f;
            while (!LoadingScreen.IsDown && Time.realtimeSinceStartup < until) { yield return null; }
            // A failed move is logged and the trial goes on, so the foes are still sent and the
            // screen still lifted.
            try {
                if (player != null && player.IsAlive) {
                    if (player.Riding != null && player.Riding.Busy) { player.Riding.OffNow(); }
                    if (player.Leading != null) { player.Leading.Release(); }
                    Story.Teleport.Place(player.transform, entry.position);
                    if (Camera.CameraMovement.Active != null) { Camera.CameraMovement.Active.Snap(); }
                }
            } catch (Exception e) { Debug.LogException(e); }
            yield return new WaitForSecondsRealtime(settle);                       // the screen stays black a moment
            foreach (TrialPicks.Pick p in _picks) {
                // A pick whose kind is past the arena's list is skipped.
                if (p.Kind < arena.kinds.Length) { arena.Send(arena.kinds[p.Kind], p.Count, Arena.Side.Foes, skill); }
            }
            // The machine leaves Entering only now, with the foes sent; Update does not step it
            // before then.
            _machine.Arrived();
            LoadingScreen.Hide();
            Debug.Log("[Alpha] into the arena against " + _machine.Sent);
        }

        private void Update() {
            TrialStage stage = _machine.Stage;
            // These stages have no clock to run.
            if (stage == TrialStage.Idle || stage == TrialStage.Entering || stage == TrialStage.Resetting) { return; }
            // A pause holds the clock except after a fall, so the reset still comes; unscaled time
            // keeps slow motion from slowing it.
            if (Time.timeScale <= 0f && stage != TrialStage.Lost) { return; }     // a pause under way: the clock waits
            TrialStage now = _machine.Step(Time.unscaledDeltaTime, arena != null ? arena.Standing : 0);
            if (now == stage) { return; }
            if (now == TrialStage.Won) {
                Popups.QuestCard(PopupArt.Card.Completed, TestText.T("Victory"), TestText.T("Every one of them is down."));
                Audio.GameSounds.UI("UI/Paper/Lift", 0.8f);
                // No reset yet: it comes when a later Step turns the machine to Resetting.
                return;
            }
            if (now == TrialStage.Resetting) { StartOver(); }
        }

        /// A body ran out of health (ArenaMode.Fell). The machine decides whether this was the trial's player falling; if so, the
        /// kit that went in is what goes back on after the reset.
        public void Fell(PlayerMovement body) {
            // False when this is not the trial's player falling during the fight.
            if (!_machine.PlayerDied()) { return; }
            // The kit that went in; captured now only if there was none.
            _keep = _entered ?? LoadoutKeeper.Capture(body != null ? body : player);
            Popups.QuestCard(PopupArt.Card.Failed, TestText.T("You fell"), null);
        }

        /// The scene reloads, and the gear to keep is left in AlphaMemory for the next roll. On a win the kit the player has now is
        /// kept, with what was lost taken into account (LoadoutKeeper.WithLost).
        private void StartOver() {
            // Never reloads online.
            if (_resetting || Net.Authority.Online) { return; }
            _resetting = true;
            if (_machine.Outcome == TrialOutcome.Victory && player != null && player.IsAlive) {
                // On a win: the kit worn now, with what was lost in the fight taken off.
                _keep = LoadoutKeeper.WithLost(LoadoutKeeper.Capture(player), _entered, _enteredWorn);
            }
            // No fall and no win to keep from: the kit that went in.
            LoadoutRecord keep = _keep ?? _entered;
            if (keep != null) { AlphaMemory.Kept = keep.Encode(); Debug.Log("[Alpha] gear kept over the reset: " + AlphaMemory.Kept); }
            LoadingCard card = LoadingScreen.Starting();
            card.Above = TestText.T(_machine.Outcome == TrialOutcome.Victory ? "Victory" : _machine.Outcome == TrialOutcome.Defeat ? "You fell" : "The arena");
            LoadingScreen.Load(SceneManager.GetActiveScene().name, card);   // reload this scene
        }

        /// Hooks the arena mode up before the first scene loads: whether the arena scene is in the build, and who hears of a fall.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Hook() {
            // Looked up once, before the first scene loads.
            ArenaMode.SceneInBuild = Application.CanStreamedLevelBeLoaded("ArenaAlpha");
            ArenaMode.Fell = Died;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() { AlphaMemory.Forget(); Instance = null; }

        private static void Died(PlayerMovement body) {
            if (Instance != null) { Instance.Fell(body); return; }
            // With no referee in the scene, a fall goes to the campaign's restart.
            Modes.CampaignFlow.Restart(body);
        }
    }
}
