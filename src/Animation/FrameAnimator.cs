using System.Collections;
using System.Collections.Generic;
using static Core.Enums;
using MyBox;
using UnityEngine;
using UnityEngine.UI;

namespace Animation
{
    /// <summary>
    /// The general sprite-sheet animator.
    ///
    /// Plays the frames of a <see cref="SpriteAnimation"/> per state. Works with a
    /// SpriteRenderer (world) or a UI Image (menus) through the same interface -
    /// either is found on the GameObject when left unassigned.
    ///
    /// Broadcasts start/end to every listener, and ticks in real or scaled time.
    /// </summary>
    [DisallowMultipleComponent]
    public class FrameAnimator : MonoBehaviour
    {
        /// <summary>
        /// Auto keeps whichever renderers GetComponent finds, possibly both. The named kinds clear
        /// the other field in ResolveTarget, so only that one is drawn to.
        /// </summary>
        public enum TargetKind
        {
            Auto = 0,
            SpriteRenderer,
            Image
        }

        /// <summary>
        /// Listeners are gathered once, in Awake, so a listener created later is not told unless
        /// the scope is collected again.
        /// </summary>
        public enum ListenerScope
        {
            SelfOnly = 0,
            SelfAndChildren,
            Scene
        }

        /// <summary>
        /// This is the literal text "null", not a null reference, so compare tags against this
        /// constant.
        /// </summary>
        public const string NoTag = "null";

        #region Setup

        [SeparatorAttribute("Target", false)]
        [Tooltip("Auto picks whichever renderer is on this GameObject.")]
        public TargetKind target = TargetKind.Auto;

        public SpriteRenderer spriteRenderer;
        public Image image;

        [SeparatorAttribute("Animations", false)]
        public SpriteAnimation[] animations;

        /// <summary>
        /// If this is out of range when play starts, DelayedStart plays animation 0 instead. The
        /// finish fallback uses this value as it stands.
        /// </summary>
        [Tooltip("Played on start, and returned to whenever a non-looping animation finishes.")]
        public int defaultAnimationID;

        public bool playOnStart = true;

        /// <summary>
        /// This chooses the clock for both the frame timer and the random start delay.
        /// </summary>
        [Tooltip("UI usually wants unscaled time so menus keep animating while the game is paused.")]
        public bool useUnscaledTime;

        [SeparatorAttribute("Listeners", false)]
        public ListenerScope listenerScope = ListenerScope.SelfAndChildren;

        [Tooltip("Extra listeners outside the scope above. Must implement IAnimationListener.")]
        public MonoBehaviour[] extraListeners;

        [SeparatorAttribute("Randomization", false)]
        [Tooltip("Start on a random frame so copies of the same prefab do not animate in lockstep.")]
        public bool randomizeStartFrame;

        [Tooltip("Also delay the first frame by a random amount.")]
        [ConditionalField(nameof(randomizeStartFrame))]
        public bool randomizeFrameOffset;

        /// <summary>
        /// This is only read when both randomizeStartFrame and randomizeFrameOffset are set.
        /// </summary>
        [Tooltip("Maximum random delay in seconds.")]
        [ConditionalField(nameof(randomizeFrameOffset))]
        [Range(0f, 1f)]
        public float maxRandomDelay = 0.5f;

        [SeparatorAttribute]
        public bool debug;

        #endregion

        #region Runtime state

        /// <summary>The frame index most recently shown.</summary>
        private int _currentFrame;

        /// <summary>Seconds accumulated towards the next frame.</summary>
        private float _frameTimer;

        /// <summary>
        /// This is set only in DelayedStart. A play that comes before it, or in place of it, seeds
        /// the random start frame from 0 plus the animation ID.
        /// </summary>
        private int _randomSeed;
        private bool _isPlaying;

        /// <summary>Set from the current frame's tag, so scripts can sync to the pose.</summary>
        [HideInInspector]
        public string currentFrameTag = NoTag;

        private readonly List<IAnimationListener> _listeners = new();
        /// <summary>
        /// -1 means nothing has been played yet. Start only auto-plays while it is still -1, so a
        /// PlayAnimation made earlier is not overridden.
        /// </summary>
        private int _currentAnimID = -1;
        /// <summary>
        /// Any value of 0 or below means the animation's own frame rate is used.
        /// </summary>
        private float _frameRateOverride = -1f;

        #endregion

        #region Public properties

        public bool IsPlaying => _isPlaying;

        public int CurrentAnimID => _currentAnimID;

        public int CurrentFrame => _currentFrame;

        public string CurrentAnimName
            => IsValidID(_currentAnimID) ? animations[_currentAnimID].animationName : string.Empty;

        #endregion

        #region Unity

        private void Awake()
        {
            ResolveTarget();
            CollectListeners();
        }

        private void Start()
        {
            if (!playOnStart || animations == null || animations.Length == 0)
                return;

            if (_currentAnimID == -1)
                StartCoroutine(DelayedStart());
        }

        private void Update()
        {
            if (!_isPlaying || !IsValidID(_currentAnimID))
                return;

            Animate();
        }

        /// <summary>
        /// Picks the renderer to draw to from the Inspector fields, and from whatever
        /// the GameObject actually carries.
        /// </summary>
        private void ResolveTarget()
        {
            // An empty field is only filled from the GameObject when the chosen kind allows that
            // renderer.
            if (target != TargetKind.Image && spriteRenderer == null)
                spriteRenderer = GetComponent<SpriteRenderer>();

            if (target != TargetKind.SpriteRenderer && image == null)
                image = GetComponent<Image>();

            // With an explicit kind the other renderer is dropped, so ApplySprite never writes to
            // it. Under Auto both can be set and both get every frame.
            switch (target)
            {
                case TargetKind.SpriteRenderer:
                    image = null;
                    break;
                case TargetKind.Image:
                    spriteRenderer = null;
                    break;
            }

            if (spriteRenderer == null && image == null)
                Debug.LogError(
                    $"[{name}] FrameAnimator has no SpriteRenderer or Image to draw to.", this);
        }

        private void CollectListeners()
        {
            _listeners.Clear();

            switch (listenerScope)
            {
                case ListenerScope.SelfOnly:
                    _listeners.AddRange(GetComponents<IAnimationListener>());
                    break;

                case ListenerScope.SelfAndChildren:
                    // Passing true includes inactive children, so a disabled listener is still
                    // told.
                    _listeners.AddRange(GetComponentsInChildren<IAnimationListener>(true));
                    break;

                case ListenerScope.Scene:
                    // This scans every MonoBehaviour in the scene, inactive ones included, once
                    // for each animator set to this scope.
                    foreach (MonoBehaviour behaviour in FindObjectsByType<MonoBehaviour>(FindObjectsInactive.Include))
                    {
                        if (behaviour is IAnimationListener listener)
                            _listeners.Add(listener);
                    }
                    break;
            }

            if (extraListeners == null)
                return;

            foreach (MonoBehaviour behaviour in extraListeners)
            {
                if (behaviour == null)
                    continue;

                if (behaviour is IAnimationListener listener)
                {
                    // Extras that the scope already found are skipped, so no listener is told
                    // twice because of the extra list.
                    if (!_listeners.Contains(listener))
                        _listeners.Add(listener);
                }
                else
                {
                    Debug.LogWarning(
                        $"[{name}] '{behaviour.GetType().Name}' is not an IAnimationListener.", this);
                }
            }
        }

        #endregion

        #region Playback

        /// <summary>Plays after an optional random delay, to desync identical props.</summary>
        private IEnumerator DelayedStart()
        {
            int startID = IsValidID(defaultAnimationID) ? defaultAnimationID : 0;

            // Position counts in thousandths, truncated. For example, x = 1.2345 adds 1234, so
            // copies at different spots roll differently.
            _randomSeed = GetEntityId().GetHashCode()
                          + (int)(transform.position.x * 1000)
                          + (int)(transform.position.y * 1000);

            // The start delay only happens when both randomize flags are set. A random start frame
            // alone starts at once.
            if (randomizeStartFrame && randomizeFrameOffset)
            {
                // Seed from identity + position, but put Unity's generator back
                // afterwards so the caller's next rolls are not the animator's.
                Random.State rollState = Random.state;
                Random.InitState(_randomSeed);
                float delay = Random.Range(0f, maxRandomDelay);
                Random.state = rollState;

                if (debug)
                    Debug.Log($"[{name}] Random start delay: {delay:F3}s", this);

                yield return useUnscaledTime
                    ? new WaitForSecondsRealtime(delay)
                    : new WaitForSeconds(delay);
            }

            // A play requested while the delay was pending wins, so the default is skipped.
            if (_currentAnimID != -1)
                yield break;

            PlayAnimation(startID, AnimationPlayForce.Hard);
        }

        /// <summary>
        /// Advances the current animation by any elapsed time.
        /// </summary>
        private void Animate()
        {
            SpriteAnimation animation = animations[_currentAnimID];

            if (animation.frames == null || animation.frames.Length == 0)
                return;

            // An override only applies when it is positive.
            float frameRate = _frameRateOverride > 0f ? _frameRateOverride : animation.frameRate;

            if (frameRate <= 0f)
            {
                if (debug)
                    Debug.LogWarning($"[{name}] '{animation.animationName}' has a frame rate of 0.", this);
                return;
            }

            // For example, 12 fps gives a frame time of about 0.083 s.
            float frameTime = 1f / frameRate;
            _frameTimer += useUnscaledTime ? Time.unscaledDeltaTime : Time.deltaTime;

            if (_frameTimer < frameTime)
                return;

            // Worked example at 10 fps (0.1 s per frame): a 0.35 s hitch leaves 0.25 after one
            // frame is subtracted. That is reset to 0, so the sheet still moves on by just one
            // frame.
            _frameTimer -= frameTime;

            // Keep a hitch from skipping several frames of the sheet.
            if (_frameTimer > frameTime)
                _frameTimer = 0f;

            // A non-looping animation ends once and falls back to the default one.
            if (_currentFrame >= animation.frames.Length - 1 && !animation.loop)
            {
                if (debug)
                    Debug.Log($"[{name}] '{animation.animationName}' finished.", this);

                // A listener may start another animation inside OnAnimationEnd. The default
                // animation is only played if none did.
                int finishedID = _currentAnimID;
                NotifyAnimationEnd(animation.animationName);

                // A frame rate override never carries over past the end of a non-looping
                // animation.
                _frameRateOverride = -1f;

                if (_currentAnimID == finishedID)
                    PlayAnimation(defaultAnimationID, AnimationPlayForce.Hard);

                return;
            }

            // The modulo wraps a looping animation back to frame 0.
            _currentFrame = (_currentFrame + 1) % animation.frames.Length;
            ApplySprite(animation.frames[_currentFrame]);
            UpdateFrameTag();

            if (debug)
                Debug.Log($"[{name}] {animation.animationName} frame {_currentFrame}/{animation.frames.Length} " +
                          $"tag:{currentFrameTag}", this);
        }

        #endregion

        #region Public API

        /// <summary>
        /// Plays an animation by ID.
        /// </summary>
        /// <param name="animationID">Index into the animations array.</param>
        /// <param name="force">
        /// None respects an unstoppable animation; Soft restarts the current one;
        /// Hard restarts and ignores unstoppable.
        /// </param>
        public void PlayAnimation(int animationID, AnimationPlayForce force = AnimationPlayForce.None)
        {
            if (!IsValidID(animationID))
            {
                Debug.LogError($"[{name}] Invalid animation ID: {animationID}", this);
                return;
            }

            if (IsBlockedByUnstoppable(force))
                return;

            if (_currentAnimID == animationID && _isPlaying && force == AnimationPlayForce.None)
                return;

            _currentAnimID = animationID;
            _isPlaying = true;

            SpriteAnimation animation = animations[_currentAnimID];
            int frameCount = animation.frames?.Length ?? 0;

            // The seed is the entity plus the animation, so the same entity always starts a given
            // animation on the same frame.
            if (randomizeStartFrame && frameCount > 1)
            {
                // Seeded per entity and animation. Put the generator back afterwards
                // so the caller's rolls don't replay ours.
                Random.State rollState = Random.state;
                Random.InitState(_randomSeed + animationID);
                _currentFrame = Random.Range(0, frameCount);
                Random.state = rollState;
            }
            else
            {
                _currentFrame = 0;
            }

            _frameTimer = 0f;

            // An animation with no frames still becomes current and announces its start, but the
            // previous sprite stays on screen.
            if (frameCount > 0)
                ApplySprite(animation.frames[_currentFrame]);

            UpdateFrameTag();
            // The start is announced after the first sprite and tag are applied, so a listener
            // reads the new frame's tag.
            NotifyAnimationStart(animation.animationName);

            if (debug)
                Debug.Log($"[{name}] Playing '{animation.animationName}' (ID {animationID}) " +
                          $"from frame {_currentFrame}", this);
        }

        /// <summary>Plays an animation by name, or logs an error if there is none.</summary>
        public void PlayAnimation(string animationName, AnimationPlayForce force = AnimationPlayForce.None)
        {
            // This is checked before the lookup, so a blocked request for a missing name logs no
            // error.
            if (IsBlockedByUnstoppable(force))
                return;

            int id = IndexOf(animationName);

            if (id == -1)
            {
                Debug.LogError($"[{name}] Animation '{animationName}' not found.", this);
                return;
            }

            PlayAnimation(id, force);
        }

        /// <summary>Restarts the named animation even if it is unstoppable or already playing.</summary>
        public void HardPlayAnimation(string animationName) => PlayAnimation(animationName, AnimationPlayForce.Hard);

        public void StopAnimation()
        {
            // _currentAnimID is kept, so CurrentAnimName still answers after a stop. Replaying the
            // same ID restarts it, because _isPlaying is now false.
            _isPlaying = false;
            _currentFrame = 0;
            _frameTimer = 0f;
            _frameRateOverride = -1f;
            currentFrameTag = NoTag;

            // A null sprite blanks the SpriteRenderer and disables the Image.
            ApplySprite(null);

            if (debug)
                Debug.Log($"[{name}] Animation stopped.", this);
        }

        /// <summary>Overrides the animation's own frame rate.</summary>
        public void SetFrameRate(float frameRate) => _frameRateOverride = frameRate;

        /// <summary>Puts the animation's own frame rate back.</summary>
        public void ClearFrameRateOverride() => _frameRateOverride = -1f;

        public string GetCurrentAnimName() => CurrentAnimName;

        /// <summary>The index of the current animation, or -1.</summary>
        public int GetCurrentAnimIndex() => _currentAnimID;

        /// <summary>The named animation, or a zeroed one when it is not there.</summary>
        public SpriteAnimation GetAnimation(string animationName)
        {
            int index = IndexOf(animationName);
            return index < 0 ? default : animations[index];
        }

        /// <summary>The index of a named animation, or -1.</summary>
        public int IndexOf(string animationName)
        {
            if (animations == null)
                return -1;

            for (int i = 0; i < animations.Length; i++)
            {
                // Names are compared case-sensitively, and the first match wins.
                if (animations[i].animationName == animationName)
                    return i;
            }

            return -1;
        }

        private bool IsValidID(int id) => animations != null && id >= 0 && id < animations.Length;

        /// <summary>An unstoppable animation cannot be talked over unless the play is forced.</summary>
        private bool IsBlockedByUnstoppable(AnimationPlayForce force)
        {
            if (force != AnimationPlayForce.None || !IsValidID(_currentAnimID))
                return false;

            // An unstoppable animation only blocks while it is playing. After StopAnimation
            // anything may play.
            if (!animations[_currentAnimID].unstoppable || !_isPlaying)
                return false;

            if (debug)
                Debug.Log($"[{name}] '{CurrentAnimName}' is unstoppable - ignoring play request.", this);

            return true;
        }

        #endregion

        #region Private helpers

        private void ApplySprite(Sprite sprite)
        {
            if (spriteRenderer != null)
                spriteRenderer.sprite = sprite;

            if (image == null)
                return;

            image.sprite = sprite;
            // A UI Image with no sprite would draw as a plain rectangle, so it is hidden instead.
            image.enabled = sprite != null;
        }

        /// <summary>Sets currentFrameTag to any tag placed on the frame just shown.</summary>
        private void UpdateFrameTag()
        {
            currentFrameTag = NoTag;

            if (!IsValidID(_currentAnimID))
                return;

            FrameTag[] tags = animations[_currentAnimID].frameTags;

            if (tags == null || tags.Length <= 0)
                return;

            // If several tags share an index, the first one listed wins.
            foreach (FrameTag frameTag in tags)
            {
                if (frameTag.index != _currentFrame)
                    continue;

                currentFrameTag = frameTag.tag;
                return;
            }
        }

        private void NotifyAnimationStart(string animationName)
        {
            foreach (IAnimationListener listener in _listeners)
                listener?.OnAnimationStart(animationName);
        }

        private void NotifyAnimationEnd(string animationName)
        {
            foreach (IAnimationListener listener in _listeners)
                listener?.OnAnimationEnd(animationName);
        }

        #endregion
    }
}
