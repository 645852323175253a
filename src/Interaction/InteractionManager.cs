#nullable disable
using System;
using System.Collections.Generic;
using UI.Pixel;
using UnityEngine;

namespace Interaction
{
    public class InteractionManager : MonoBehaviour
    {
        // The active manager - one per camera in couch co-op (see ClaimsKey).
        private static InteractionManager _active;

        // Something owned elsewhere takes over (a cutscene, a book being
        // turned, the race minigame). While it says so, nothing is chosen,
        // nothing is typed and the prompt stays put - otherwise walking up
        // beside an interactable turns its wall jump into a prompt choice.
        public static Func<bool> Suspended;

        // Rules layered on top of the game's own ("he can see you but he
        // will not try"): an answer the rules forbid never reaches the
        // object's response, and the prompt can go with it. Null when
        // nothing is layered on.
        public static Func<IInteractable, int, bool> ActsFor;

        /// <summary>Whose prompt this is - the driver a scene's base contributes,
        /// so a run where you bring everyone has one prompt to a camera, not one
        /// per body.</summary>
        public static bool ClaimsKey(KeyCode key)
        {
            // True only when the cycle key really cycles here: more than one candidate, and no
            // option prompt open to take the key.
            return _active != null && _active.isActiveAndEnabled
                && key == Core.Controls.Key(Core.Control.CycleInteraction)
                && _active._candidates.Count > 1 && !_active._currentExtended;
        }

        /// <summary>The live manager, for anything that asks "am I being offered
        /// to" rather than letting us assume.</summary>
        public static InteractionManager Active
        {
            get { return _active != null && _active.isActiveAndEnabled ? _active : null; }
        }

        public int InReach { get { return _candidates.Count; } }

        public static bool PickingOption
        {
            get { return _active != null && _active.isActiveAndEnabled && _active._currentExtended; }
        }

        /// <summary>
        /// This runs before the first scene loads, also when the editor enters play mode without a
        /// domain reload.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // A cutscene above a play scene must not still hold the prompt for the
            // play scene that comes next.
            Suspended = null;
        }

        /// <summary>
        /// `&amp;&amp;` binds tighter than `||`, so this is true when the UIManager is open or when
        /// any one of the other screens is.
        /// </summary>
        private bool _uiBusy { get { return _uiManager != null && _uiManager.IsOpen || SettingsMenu.IsOpen || Journal.IsOpen || Lockpicking.IsOpen || PixelGameHost.IsOpen; } }

        [Header("Prompt")]
        [Tooltip("The old world-space prompt, if the scene still has one - hidden at start; the prompt and its choices are drawn on the pixel UI now.")]
        public GameObject interactionCanvas;

        public IInteractable Current { get { return _current; } }
        public ExtraInteractions ExtraInteractions { get { return _currentOptions; } }
        public bool BusyWithOptions { get { return _currentExtended; } }
        /// <summary>
        /// A plain character bound through BindBody takes precedence over the mover.
        /// </summary>
        public Player.Character Body { get { return _playerChar != null ? _playerChar : (Player.Character)_playerMover; } }
        private static bool OnlineFlow { get { return Net.Authority.Online || Player.PlayerMovement.RetireScenePlayers; } }

        [Header("Detection")]
        [Tooltip("How close the player has to be to an interactable.")]
        public float interactRange = 1.5f;
        public LayerMask interactableLayers = ~0;
        [Tooltip("Things behind something solid the player cannot walk through - a wall, a fence - cannot be interacted with.")]
        public bool needsClearPath = true;
        private Transform _player;
        private Player.PlayerMovement _playerMover;
        private Player.Character _playerChar;
        private Damagable _playerHealth;
        private Camera.CameraMovement _cam;
        private ContactFilter2D _filter;

        /// <summary>
        /// Shared by every manager. The overlap refills it, and it is read right away in the same
        /// call.
        /// </summary>
        private static readonly List<Collider2D> Hits = new List<Collider2D>();

        //The nearest candidate wins; hitting the key again cycles to the next one up the line.
        private readonly List<IInteractable> _candidates = new List<IInteractable>();
        private readonly List<Transform> _candidateTransforms = new List<Transform>();
        private readonly List<float> _candidateDistances = new List<float>();
        private IInteractable _picked;
        // How long a hidden loose item's prompt stays shown once asked for.
        private const float ShownFor = 3f;
        private float _shownUntil = float.NegativeInfinity;
        private IInteractable _current;
        private IInteractable _holding;
        private float _heldFor;
        private SpriteRenderer _holdRing;

        private ExtraInteractions _currentOptions;
        private bool _currentExtended;
        private int _chosen = -1;
        private Transform _currentTransform;
        private Player.Character _currentChar;
        private Player.NpcBrain _currentBrain;
        private float _currentShowDirection;

        [Header("Multiple option prompts - Camera")]
        [Tooltip("How strongly the camera looks at the interacted object.")]
        [Range(0f, 1f)]
        public float optionCameraInfluence = 0.6f;
        [Tooltip("How much the camera zooms in during interactions.")]
        [Range(0.2f, 1.2f)]
        public float optionCameraFOVScale = 0.6f;
        private UIManager _uiManager;

        private int _localSeen;

        private void Awake()
        {
            Player.PlayerMovement body = LocalBody();
            _player = body != null ? body.transform : null;
            _playerMover = body;
            _uiManager = FindAnyObjectByType<UIManager>();
            //Online, the scene may not be dealt a body at all - nil is a state a
            //hotseat scene is not allowed to be in.
            if (_player == null && !OnlineFlow)
            {
                GameObject tagged = GameObject.FindGameObjectWithTag("Player");
                _player = tagged != null ? tagged.transform : null;
            }

            if (_player == null && !OnlineFlow)
            {
                Debug.LogError("InteractionManager: no PlayerMovement and nothing tagged 'Player' in the scene.", this);
                enabled = false;
                return;
            }

            if (interactionCanvas != null)
                interactionCanvas.SetActive(false);

            // Built once: a change to interactableLayers after Awake does not reach the overlap.
            // Triggers are included, since interaction zones are usually triggers.
            _filter = new ContactFilter2D { useLayerMask = true, layerMask = interactableLayers, useTriggers = true };
        }

        private void OnEnable()
        {
            // The manager enabled last becomes the active one. One that is disabled clears it only
            // while it still holds it, so disabling an older manager leaves a newer one in place.
            _active = this;
        }

        private void OnDisable()
        {
            if (_active == this)
                _active = null;
        }

        private void Start()
        {
            UnityEngine.Camera cam = UnityEngine.Camera.main;
            _cam = cam != null ? cam.GetComponent<Camera.CameraMovement>() : null;
        }

        /// <summary>Online: the local player's body arrived after Awake - the
        /// scene's one InteractionManager reads that body's prompts from now
        /// on. On the host each body carries its own manager; a client's
        /// single one follows the one its body is dealt.</summary>
        public void Bind(Player.PlayerMovement player)
        {
            // Binding the same body again does nothing. Binding null always runs, which clears
            // everything.
            if (player != null && player == _playerMover) return;

            // The prompt was for the old body's surroundings - the new body
            // may stand somewhere else entirely.
            _current?.OnInteractionEnd();
            CancelOptions();
            _current = null;
            _currentOptions = null;
            _currentTransform = null;
            _picked = null;
            _player = player != null ? player.transform : null;
            _playerMover = player;
            _playerChar = null;
            _playerHealth = null;
            if (Camera.CameraMovement.Active != null)
                _cam = Camera.CameraMovement.Active;
        }

        public void BindBody(Player.Character body)
        {
            Player.PlayerMovement mover = body as Player.PlayerMovement;
            // Clearing _playerMover first stops Bind from treating this as the same body, so the
            // rebind always runs.
            if (mover != null) { _playerMover = null; Bind(mover); return; }
            if (body != null && body == _playerChar && _playerMover == null) return;
            // Like Bind above: the binding swaps, so nothing stays typed against
            // the old body.
            Bind((Player.PlayerMovement)null);
            // Bind(null) has already dropped the old body's prompt and options. Only the plain
            // character is set afterwards.
            _player = body != null ? body.transform : null;
            _playerChar = body;
        }

        private void Update()
        {
            if (Net.Bodies.LocalBinding.Changed(ref _localSeen) && OnlineFlow)
                Bind(LocalBody());
            if (_player == null)
            {
                InteractPrompt.Hide();
                return;
            }

            // While suspended, nothing is gathered and UpdatePrompt is not reached, so the prompt
            // keeps whatever it last showed.
            if (Suspended != null && Suspended())
            {
                // A prompt can have opened the moment before something else
                // (a cutscene, a book) takes over - close it properly.
                if (_currentExtended)
                    CancelOptions();
                return;
            }

            //The thing it was open for is leaving the list - the prompt goes with
            //it. A dealt prompt aimed at nothing is asking to be typed into: the
            //next thing to cross the range inherits keys the word was drawn for.
            if (_current != null && !IsAlive(_current))
            {
                _current = null;
                _currentOptions = null;
                _currentTransform = null;
                CancelOptions();
            }

            Transform chosenTransform;
            IInteractable chosen = Choose(out chosenTransform);
            // Begin and end stay paired: the old object gets OnInteractionEnd before the new one
            // gets OnInteractionBegin, and any open options are closed for the switch.
            if (chosen != _current)
            {
                if (_current != null) _current.OnInteractionEnd();
                _current = chosen;
                _currentTransform = chosenTransform;
                _currentOptions = _currentTransform ? _currentTransform.gameObject.GetComponent<ExtraInteractions>() : null;
                if (_current != null) _current.OnInteractionBegin();
                CancelOptions();
                //A client rents this thing's bookkeeping lazily on first aim; the
                //rent arriving isn't a register and doesn't bump the catalogue, so
                //the aimed question - and the prompt's catch - would be baked from
                //a still-empty book and frozen there. Ask for it now; the version
                //bump on arrival is welcome, and the catalogue settles after.
                if (_current != null && Net.Authority.IsClient)
                    Prefetch(_current);
            }

            Hold();

            if (_current != null && !_uiBusy)
            {
                bool pad = _currentExtended && MenuInput.Pad;
                bool interact = pad ? Core.Pad.Down(Core.PadButton.East) : Core.Controls.Down(Core.Control.Interact);
                //A prompt that has been hidden shows on the first press and takes
                //none of it - you cannot take what you cannot see. The path is not
                //re-checked after the reveal: the presser is standing there by then.
                if (interact && !_currentExtended && Hidden)
                    _shownUntil = Time.unscaledTime + ShownFor;
                else if (interact && !(_playerChar?.IsRolling == true) && !(_playerChar?.IsScripted == true))
                {
                    //Taken: the prompt is gone before the interaction runs - every
                    //path below answers this press.
                    InteractPrompt.Pressed();
                    // The pad press is swallowed so nothing else reads the same East press this
                    // frame.
                    if (pad)
                        Core.Pad.Swallow(Core.PadButton.East);
                    if (_currentOptions && _currentOptions.Fans && !_currentExtended)
                    {
                        BeginOptions();
                        // Never the same press that opens the dial - its E is still
                        // down this frame and would answer "Leave" instantly.
                    }
                    // A held interaction waits `HoldFor` seconds with the key
                    // down before it runs; letting go cancels it. The ring
                    // below shows the wait.
                    else if (!_currentExtended && _current.HoldFor > 0)
                    {
                        _holding = _current;
                        _heldFor = 0f;
                    }
                    else if (!_currentExtended)
                        Commit(-1);
                    else
                        CancelOptions();
                }
                else if (_currentExtended)
                {
                    int clicked = InteractPrompt.TakeClick();
                    // A number puts a full choice in the listed order.
                    for (int i = 0; i < _currentOptions.Options.Count && clicked < 0; i++)
                        if (i < 9 && Input.GetKeyDown(KeyCode.Alpha1 + i))
                            clicked = i;
                    // TakeClick returning a negative value means no click. An index past the
                    // option list is ignored.
                    if (clicked >= 0 && clicked < _currentOptions.Options.Count)
                    {
                        Pick(clicked);
                        UpdatePrompt();
                        return;
                    }

                    Vector2 toPrompt = (_currentTransform.position - _player.position).normalized;
                    _playerChar?.SetFacingOverride(toPrompt);
                    _currentChar?.SetFacingOverride(-toPrompt);
                    _currentBrain?.SetFacingOverride(-toPrompt);
                }
            }

            UpdatePrompt();
        }

        private void Pick(int index)
        {
            InteractionOption option = _currentOptions.Options[index];
            _chosen = index;
            // A rule that blocks it never reaches the object's response - and
            // the prompt goes with it, since the seeker never said no. Rule
            // first: "stops short of the iron door, prompt and all" is the
            // same bug as a choice being granted.
            if (ActsFor == null || _current == null || !ActsFor(_current, index))
            {
                // Online, the register is the only writer: a client's pick goes
                // up and the prompt's answer comes back over it - running the
                // option locally would answer it twice.
                if (!SentOnline(index))
                {
                    option.OnInteract?.Invoke();
                    _current?.OnInteracted();
                }
            }
            CancelOptions();
        }

        // A single-option answer: the interaction's own. Held when one was begun.
        private void Commit(int option)
        {
            // Option -1 means the interaction itself rather than one of the listed options.
            if (ActsFor != null && ActsFor(_current, option)) return;
            if (!SentOnline(option)) _current.OnInteracted();
        }

        private void Hold()
        {
            if (_holding == null)
            {
                if (_holdRing != null) _holdRing.enabled = false;
                return;
            }

            // Letting go before it landed takes nothing. Rolling counts: a roll
            // is a punch through intent.
            if (_holding != _current || _currentTransform == null || _uiBusy || !Core.Controls.Held(Core.Control.Interact) || _playerChar?.IsRolling == true || _playerChar?.IsScripted == true)
            {
                _holding = null;
                // Calling Hold again with _holding cleared only hides the ring. The recursion goes
                // one level deep.
                Hold();
                return;
            }

            // A hold time is never shorter than 0.05 s, so a HoldFor of 0.01 still takes 0.05 s.
            // With HoldFor 1, half a second held gives progress 0.5.
            float total = Mathf.Max(0.05f, _holding.HoldFor);
            // Scaled time is used, so with Time.timeScale at 0 the hold makes no progress.
            _heldFor += Time.deltaTime;
            float progress = Mathf.Clamp01(_heldFor / total);

            if (_holdRing == null)
            {
                GameObject dot = new GameObject("Hold Ring");
                // Created once, on first use, under this manager. DontSave keeps it out of the
                // saved scene.
                dot.hideFlags = HideFlags.DontSave;
                dot.transform.SetParent(transform, false);
                _holdRing = dot.AddComponent<SpriteRenderer>();
                _holdRing.sortingLayerName = "Effects";
                _holdRing.sortingOrder = 5;
            }
            _holdRing.enabled = true;
            // The ring sits 0.7 units above the object being held.
            _holdRing.transform.position = _currentTransform.position + new Vector3(0, 0.7f, 0);
            _holdRing.sprite = Work.Glue.WorkRunner.Ring(Work.WorkRingArt.Step(progress), 2);

            if (progress < 1f)
                return;

            // The hold is cleared and its ring hidden before the interaction runs.
            _holding = null;
            Hold();
            Commit(-1);
        }

        //Online, the picked option goes up the Interact register and the prompt's
        //answer comes back over it; the commit that runs elsewhere is for pressing
        //the interaction a second time, which a cooldown already treats as nothing.
        private bool SentOnline(int option)
        {
            // Only a client sends. A false return means nothing went up, and the caller runs the
            // interaction locally.
            return Net.Authority.IsClient && _current != null && Net.Items.InteractNet.Use(_current, option, _playerMover);
        }

        /// <summary>Ask the holder of a register's bookkeeping to start keeping it
        /// - the one thing a client's aim needs in advance of the press.</summary>
        private static void Prefetch(IInteractable target)
        {
            Net.Wire.TargetRef tref = Net.Items.InteractNet.TargetOf(target);
            // A target with no wire tag has nothing to ask for.
            if (tref.Tag != Net.Wire.RefTag.None)
                Net.Requests.Peek(tref);
        }

        private IInteractable Choose(out Transform chosenTransform)
        {
            Gather();

            //Nothing chosen by hand is looked for per-frame, so staying with what
            //the player pointed at survives them standing still.
            int index = _current != null && _currentExtended ? _candidates.IndexOf(_current) : -1;
            if (index < 0)
            {
                index = _picked != null ? _candidates.IndexOf(_picked) : -1;
                // A hand-picked candidate that has left the list is forgotten, and the choice
                // falls back to the nearest one.
                if (index < 0) { _picked = null; index = 0; }
                bool cutscene = _playerChar != null && _playerChar.IsScripted;
                //The loose steel is steered away from before the fight - see
                //Hiding - and asked for by name: hit the cycle key again
                //(`CycleInteraction`, cycling the rest of the time) while it hides.
                if (Core.Controls.Down(Core.Control.CycleInteraction) && _candidates.Count > 1 && !_currentExtended && !cutscene && Hidden)
                    _shownUntil = Time.unscaledTime + ShownFor;
                else if (Core.Controls.Down(Core.Control.CycleInteraction) && _candidates.Count > 1 && !_currentExtended && !cutscene)
                {
                    // Cycling wraps around. With three candidates, pressing the key on the last
                    // one (index 2) goes back to index 0.
                    index = (index + 1) % _candidates.Count;
                    _picked = _candidates[index];
                    if (InCombat) _shownUntil = Time.unscaledTime + ShownFor;
                }
            }

            if (_candidates.Count == 0)
            {
                chosenTransform = null;
                return null;
            }

            //Loose steel is steered away from before the fight, so standing next
            //to a dropped weapon never starts it. `Hiding` stops being true the
            //instant the pick runs, and the same sideways step does it - the
            //pointed-at ring goes with the prompt, which cannot be taken while
            //it stays dealt.
            if (_picked == null && !_currentExtended && Loose(_candidates[index]) && Hiding)
            {
                for (int i = 0; i < _candidates.Count; i++)
                    if (!Loose(_candidates[i]))
                    {
                        index = i;
                        break;
                    }
            }

            chosenTransform = _candidateTransforms[index];
            return _candidates[index];
        }

        private void Gather()
        {
            _candidates.Clear();
            _candidateTransforms.Clear();
            _candidateDistances.Clear();

            //Carried is out of the lock's hand. Cut off directly rather than waiting
            //for the carried's OnSit to reach this manager: a body dealt late, or
            //riding while this manager still holds an older one, would otherwise
            //gather and interact with nothing driven.
            Player.Character bodyNow = Body;
            // While riding something busy, nothing is gathered, so no prompt is shown and nothing
            // can be used.
            if (bodyNow != null && bodyNow.Riding != null && bodyNow.Riding.Busy)
                return;
            //The tank's crew has nothing to touch but the hatches - the same line
            //Carrying draws around the Interact it may do.
            if (World.Tank.Aboard(bodyNow) != null)
                return;
            // The overlap resizes Hits as needed and returns how many it holds.
            int hitCount = Physics2D.OverlapCircle(_player.position, interactRange, _filter, Hits);
            for (int hit = 0; hit < hitCount; hit++)
            {
                IInteractable interactable = Usable(Hits[hit]);
                if (interactable == null || !IsAlive(interactable) || !interactable.Interactable
                    || _candidates.Contains(interactable) || !Net.Items.NetInteractables.Usable(interactable))
                    continue;

                //The body asking - the local player, or an NPC free-roaming on the
                //same trigger pass. An NPC with no key must not see the hero's prompt.
                Player.Character body = Body;
                if (!interactable.CanInteract(body))
                    continue;

                //A level's word for what the rules allow - the editor's
                //availability is pocket measurements, not reach.
                if (!Modes.GameModes.Current.CanInteract(body, interactable))
                    continue;

                //A thing on the floor below is only as close as the floor it stands
                //on, however close the trigger says it is - see Environment.Levels.
                if (!AtHisHeight(_player, interactable as Component))
                    continue;
                if (!Reachable(Hits[hit], interactable as Component))
                    continue;

                Transform candidateTransform = (interactable as Component).transform;
                // Candidates are ranked by squared distance plus ReachBehind, so the two terms mix
                // units. An object 1 unit away with ReachBehind 0.5 ranks at 1.5, behind one 1.2
                // units away, which ranks at 1.44.
                float distance = ((Vector2)candidateTransform.position - (Vector2)_player.position).sqrMagnitude + interactable.ReachBehind;
                int insertAt = 0;
                // The list stays sorted nearest first. The `<=` places a new candidate after any
                // with an equal rank, so on a tie the one the overlap returned first stays ahead.
                while (insertAt < _candidateDistances.Count && _candidateDistances[insertAt] <= distance)
                    insertAt++;

                _candidates.Insert(insertAt, interactable);
                _candidateTransforms.Insert(insertAt, candidateTransform);
                _candidateDistances.Insert(insertAt, distance);
            }
        }

        private void StartleByRoll()
        {
            CancelOptions();
        }

        private void BeginOptions()
        {
            //The key that opened the prompt stays down - the first thing the
            //prompt does is read its Submit, which is that very key.
            Core.Pad.Swallow(Core.Controls.PadKey(Core.Control.Interact).Button);
            if (!_playerChar)
            {
                _playerChar = _player.GetComponent<Player.Character>();
                _playerHealth = _player.GetComponent<Damagable>();
            }
            if (_playerChar)
            {
                _playerChar.RollStarted += StartleByRoll;
                _playerHealth?.onDamaged.AddListener(CancelOptions);
            }
            // Set for the object whose options are opening. CancelOptions clears them again, so
            // they never outlive the prompt.
            _currentChar = _currentTransform.gameObject.GetComponent<Player.Character>();
            _currentBrain = _currentChar ? _currentChar.GetComponent<Player.NpcBrain>() : null;
            if (_currentBrain != null)
                _currentBrain.StateChanged.AddListener(OnCurrentBrainChanged);
            _currentBrain?.Occupy();
            _currentBrain?.Welcome(_playerChar);

            if (_cam) _cam.SetSecondaryTarget(_currentTransform, optionCameraInfluence);
            if (_cam) _cam.SetFOVMultiplier(optionCameraFOVScale);

            // +1 when the player stands left of the object, -1 when level with it or to its right.
            _currentShowDirection = _player.position.x - _currentTransform.position.x < 0 ? +1f : -1f;

            _currentExtended = true;

            List<string> labels = new List<string>();
            foreach (InteractionOption option in _currentOptions.Options)
                labels.Add(option.Name);
            InteractPrompt.Deal(labels, _currentShowDirection, _currentTransform);
        }

        private void OnCurrentBrainChanged()
        {
            // Any of these states closes the options, because the NPC has stopped talking.
            if (_currentBrain && (_currentBrain.Current == Player.NpcBrain.State.Attack || _currentBrain.Current == Player.NpcBrain.State.BackOff || _currentBrain.Current == Player.NpcBrain.State.Chase || _currentBrain.Current == Player.NpcBrain.State.Flee || _currentBrain.Current == Player.NpcBrain.State.Investigate || _currentBrain.Current == Player.NpcBrain.State.Startled))
                CancelOptions();
        }

        public void CancelOptions()
        {
            _playerChar?.ClearFacingOverride();
            _currentChar?.ClearFacingOverride();
            // Undoes BeginOptions' subscriptions. Removing a handler that was never added does
            // nothing, so cancelling twice is harmless.
            if (_playerChar)
            {
                _playerChar.RollStarted -= StartleByRoll;
                _playerHealth?.onDamaged.RemoveListener(CancelOptions);
            }
            _currentBrain?.Deoccupy();
            if (_currentBrain != null)
                _currentBrain.StateChanged.RemoveListener(OnCurrentBrainChanged);
            _currentChar = null;
            _currentBrain = null;

            if (_cam) _cam.ClearSecondaryTarget();
            if (_cam) _cam.ClearFOVMultiplier();

            //Only a prompt that is dealt is closed - re-closing a hidden one
            //(cancelled because its object went away) would play the close
            //sound again through the sweep.
            if (_currentExtended) InteractPrompt.Close(_chosen);
            // _chosen goes back to -1, so a later close without a pick reports no choice.
            _chosen = -1;
            _currentExtended = false;
        }

        //"In a fight" means this body has the steel out and someone to use it on
        //- a couch somebody else carries for their own reasons is not one. The
        //nearby-enemies half is read once per frame, not per candidate.
        private bool InCombat { get { return _playerMover != null && _playerMover.InCombatMode && EnemiesNear(); } }
        private const float EnemyNear = 10f;
        private float _nextEnemyLook;
        private bool _enemyNear;

        private bool EnemiesNear()
        {
            // The scan of every character runs at most every 0.25 s of unscaled time. In between,
            // the last answer is returned.
            if (Time.unscaledTime < _nextEnemyLook) return _enemyNear;
            _nextEnemyLook = Time.unscaledTime + 0.25f;

            _enemyNear = false;
            Vector2 at = _playerMover.transform.position;
            foreach (Player.Character actor in Player.Character.All)
                if (actor != null && actor != _playerMover && actor.IsAlive
                    && ((Vector2)actor.transform.position - at).sqrMagnitude <= EnemyNear * EnemyNear
                    && (actor is Player.NpcBrain brain
                        ? brain.IsFighting && Player.PlayerMovement.Lockable(brain) && Core.Factions.CanHarm(brain, _playerMover)
                        : actor is Player.PlayerMovement pv && pv.InCombatMode && !actor.IsDown && Modes.GameModes.Allows(Modes.Feature.PlayerVsPlayer) && Core.Factions.CanHarm(actor, _playerMover)))
                {
                    _enemyNear = true;
                    break;
                }

            return _enemyNear;
        }

        private static bool Loose(IInteractable it)
        {
            return it is Player.WeaponPickup || it is Player.Shield || it is Player.ItemPickup || it is Player.LooseArmor || it is Player.ArrowPickup;
        }

        /// <summary>
        /// In a fight, loose items hide unless they were revealed within the last ShownFor seconds.
        /// </summary>
        private bool Hiding { get { return InCombat && Time.unscaledTime > _shownUntil; } }

        // Whether the dealt prompt - and the pick keys under it - belongs only to
        // them. Otherwise `Pressed` eats any press while the prompt is dealt: the
        // player who is running takes the items' word for stand still.
        private bool Hidden { get { return _current != null && !_currentExtended && Loose(_current) && Hiding; } }

        private void UpdatePrompt()
        {
            if (_current == null || _currentTransform == null || _uiBusy || Hidden)
            {
                InteractPrompt.Hide();
                return;
            }

            //The prompt reports on an object that is not the stand-in it holds on
            //to - a station asks about the chair at its place. Ending the
            //interaction stays right where a press actually happens, on the
            //stand-in.
            Vector3 place = _current.PromptAt ?? _currentTransform.position;
            // While the options are open, the main prompt only offers to leave them.
            string text = _currentExtended ? "Leave" : (_current.HoldFor > 0 ? "Hold: " : "") + _current.InteractionText;
            // How many there are and which one this is - so the number marked can
            // name its own row.
            int options = _currentExtended ? 1 : _candidates.Count;
            //The labels belong to whoever is asking - while a menu has the pad its
            //button is East, not a keyboard key, and the prompt says so.
            string cap = _currentExtended && MenuInput.Pad ? Core.Pad.Cap(Core.PadButton.East) : Core.Controls.Cap(Core.Control.Interact);
            InteractPrompt.Show(place, cap, text, _candidates.IndexOf(_current), options, Core.Controls.Shown(Core.Control.CycleInteraction));
        }

        private static IInteractable Usable(Collider2D hit)
        {
            //A door-body is only as open as its lock - read it there, not off
            //whatever else happens to stand on the same scene object.
            Lock held = hit.GetComponentInParent<Lock>();
            // A Lock anywhere up the hierarchy takes precedence over every other interactable
            // there, but only while it is interactable itself.
            if (held != null && held.Interactable) return held;

            //And the same for the pockets its doors carry - the body itself
            //presents no Pocket, so prompts and picks see only what stands open.
            Pocket pocket = hit.GetComponentInParent<Pocket>();
            if (pocket != null && pocket.Interactable) return pocket;

            IInteractable got = hit.GetComponentInParent<IInteractable>();
            // Null, or the first interactable found when it accepts interaction, goes straight
            // back to Gather.
            if (got == null || got.Interactable)
                return got;

            //The nearest one understands nothing right now - but one standing on
            //the same thing may, and must not be hidden behind it: a closed door
            //body's own no reaches no lockable pocket, so what the player can
            //interact with - and the prompt offers - is the key standing open on
            //the same chair.
            (got as Component).GetComponents(Found);
            foreach (IInteractable option in Found)
                if (option.Interactable) return option;
            // Nothing on it accepts interaction, so the first one is returned and Gather rejects
            // it for not being Interactable.
            return got;
        }

        private static readonly List<IInteractable> Found = new List<IInteractable>();

        // Up onto a sill or a balcony is allowed - up is not the way in - so an
        // object more than a step taller than its standing characters is out of
        // reach no matter how close it is. What the player saw of it is what gets to
        // listen: a lock cut off by the roofline is not theirs to pick.
        private static readonly RaycastHit2D[] LineHits = new RaycastHit2D[8];

        private const float HandReach = 1f;

        // The whole test the raycast below gets - one place, so the Tab soft lock
        // cannot have other reach rules than the prompt does.
        public static bool AtHisHeight(Transform who, Component target)
        {
            // One foot joint on every body now - a pixel standing two pixels up is
            // no longer in reach of what is at the ground.
            Player.Character character = who != null ? who.GetComponent<Player.Character>() : null;
            // With no character asking, or nothing to measure, height never blocks.
            if (character == null || target == null) return true;

            float targetHeight;
            Player.Character other = target.GetComponentInParent<Player.Character>();
            if (other != null)
                targetHeight = other.standingHeight;
            // Things set on the ground carry it where they stand rather than
            // keeping a joint of their own - a rooftop's steel is as high as its
            // building - but only because something is underneath it: a pickup an
            // arrow left outside is still the ground.
            else if (target is Player.WeaponPickup || target is Player.ItemPickup
                || target is Player.Shield || target is Player.LooseArmor)
            {
                Vector2 at = target.transform.position;
                float height = 0f;
                // With no cliffs and no building floors, ground items count as height 0. Where
                // both exist, the higher of the two wins.
                if (Environment.Cliff.All.Count > 0)
                    height = Environment.Cliff.HeightAt(at);
                if (Environment.Building.Floors.Count > 0)
                    height = Mathf.Max(height, Environment.Building.FloorAt(at));
                targetHeight = height;
            }
            else
            {
                Environment.LockedDoor door = target.GetComponent<Environment.LockedDoor>();
                // A target that is neither a character, a ground item nor a LockedDoor passes the
                // height test.
                if (door != null) targetHeight = door.StandsAt;
                else return true;
            }

            // With HandReach 1, a body standing at height 0 reaches targets at heights from -1 to
            // 1, but not one at 1.5.
            return Mathf.Abs(character.standingHeight - targetHeight) <= HandReach;
        }

        private bool Reachable(Collider2D collider, Component target)
        {
            if (!needsClearPath || target == null) return true;
            return ClearPath(_player, collider, target);
        }

        /// <summary>The same wall test that withholds a prompt from the far side
        /// of one - exposed for the things that must agree with it and chose
        /// their own way of reading it: the Tab cycle (a soft lock on a mech
        /// parked behind a wall is a mech under a wall) and the full-screen pick
        /// menu (an exit behind the fence is not somewhere to be hurried to).</summary>
        public static bool ClearPath(Transform who, Collider2D collider, Component target)
        {
            if (who == null || collider == null || target == null) return true;
            if (!AtHisHeight(who, target)) return false;

            Vector2 from = who.position;
            Vector2 to = collider.ClosestPoint(from);
            Vector2 delta = to - from;
            // When the player stands on or inside the collider, its closest point is the player's
            // own position, and the path counts as clear.
            if (delta.sqrMagnitude < 0.0001f) return true;

            ContactFilter2D filter = new ContactFilter2D { useTriggers = false };
            // Only layers the player's own layer collides with are tested, so only something that
            // would stop the body can block the line. Triggers never block.
            filter.SetLayerMask(Physics2D.GetLayerCollisionMask(who.gameObject.layer));

            // At most eight hits fit in LineHits. A wall beyond the eighth hit along the line is
            // not seen.
            int hits = Physics2D.Linecast(from, to, filter, LineHits);
            Player.Character character = hits > 0 ? who.GetComponent<Player.Character>() : null;
            Environment.Platform level = character != null ? Environment.Levels.LevelOf(character) : null;
            for (int i = 0; i < hits; i++)
            {
                Collider2D wall = LineHits[i].collider;

                // Up onto a sill or a balcony is allowed - up is not the way in,
                // and the height test above already refuses what is too high.
                if (level != null && level.blocks.Contains(wall)) continue;

                // A hit at distance zero starts where the player stands (the body's own overlap),
                // not between them and the object.
                if (wall == null || LineHits[i].distance <= 0.0001f) continue;

                //Its own carrier isn't a wall for it, and whatever it is on top
                //of isn't the thing that is between it and the object - see the
                //matching tests in Soldier.Sees; a body carrying a door blocks
                //out of all proportion to its size.
                Transform t = wall.transform;
                // Things that never count as walls: the player's own children, the target's
                // children and parents, any character, and any loose weapon or item.
                if (t.IsChildOf(who) || t.IsChildOf(target.transform) || target.transform.IsChildOf(t) || wall.GetComponentInParent<Player.Character>() != null || wall.GetComponentInParent<Player.WeaponPickup>() != null || wall.GetComponentInParent<Player.ItemPickup>() != null) continue;
                return false;
            }

            return true;
        }

        private static Player.PlayerMovement LocalBody()
        {
            return Player.PlayerMovement.Find();
        }

        // Something switched off or destroyed is not there to interact with;
        // anything that is not a Behaviour always counts as there.
        private static bool IsAlive(IInteractable interactable)
        {
            Behaviour behaviour = interactable as Behaviour;
            // `is null` tests the plain reference, while `!=` uses Unity's own null test, which
            // also treats a destroyed object as null. An interactable that is not a Behaviour
            // always counts as alive.
            return behaviour is null || behaviour != null && behaviour.isActiveAndEnabled;
        }
    }
}
