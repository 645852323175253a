using Core;
using Interaction;
using Net;
using Net.Fixtures;
using Player;
using UnityEngine;
using UnityEngine.UI;
using Lock = Interaction.Lock;

namespace UI.Pixel
{
    /// <summary>The lockpicking minigame. A locked door opens a view of the 276x162 board drawn by LockArt.
    ///  A needle sweeps round the cylinder towards a gate; pressing Interact while it is inside the gate sets
    ///  a pin, and a press close to the gate's start sets it cleanly. Skill slows the needle, a stronger lock
    ///  narrows the gate and a case of picks widens it. A mistimed press or a missed gate drops a pin, makes
    ///  a noise and costs one try; with none left the pick snaps. Setting every pin turns the cylinder and
    ///  unlocks the door. Being seen, being hurt, walking away or pressing back leaves the view.
    /// </summary>
    public class Lockpicking : MonoBehaviour
    {
        public const int Picks = 3;

        /// <summary>
        /// This is false during the Leaving fall, because _lock is already cleared. Begin can
        /// therefore reopen while the old view is still fading.
        /// </summary>
        public static bool IsOpen => _instance != null && _instance._lock != null;
        static Lockpicking _instance;

        enum Phase { Coming, Picking, Turning, Snapped, Leaving }

        // A damped spring, stepped in four substeps a frame.
        struct Spring
        {
            public float X, V;
            public void Step(float to, float stiff, float damp, float dt)
            {
                // Each frame is split into four quarter steps, so stiff springs move in smaller
                // increments.
                const int phys = 4;
                for (int i = 0; i < phys; i++)
                {
                    var h = dt / phys;
                    V += (stiff * (to - X) - damp * V) * h;
                    X += V * h;
                }
            }
        }

        const float Settle = 0.45f;     // the view coming in before picking starts
        const float Fall = 0.25f;       // the view leaving
        const float HoldOpen = 0.8f;    // the opened lock, held a moment before the view goes
        const float SnapHold = 1f;      // the snapped pick, held before the view goes

        PixelCanvas _canvas;
        Image _dim;
        RawImage _board;
        Material _grid;
        Texture2D _texture;
        Color32[] _flipped;              // the rows the board reads in, turned while uploading

        Lock _lock;
        Transform _player;
        Character _picker;
        ItemData _set;
        Damagable _hurt;
        float _skill;

        LockArt.View _view;
        Phase _phase;
        float _phaseT;
        float _ahead, _shake, _t;       // the gate's lead; the impact shake; the board clock
        int _dir, _rush, _picks = 3, _startedFrame;
        Spring _rise, _turn, _insert;
        bool _clicked;
        float _nextSeenLook;

        /// <summary>
        /// With domain reload turned off, a static would otherwise keep a destroyed instance
        /// between play sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() => _instance = null;

        public static void Begin(Lock target)
        {
            if (target == null || !target.locked || IsOpen || Journal.IsOpen || SettingsMenu.IsOpen) return;
            var mover = PlayerMovement.Find();
            var set = Interaction.Picklocks.Best(mover != null ? CharacterInventory.Of(mover) : null, out _);
            if (set == null) { if (mover != null) DialogueView.Say(mover, Loc.T("I have nothing to pick it with."), 0f); return; }
            if (_instance == null)
            {
                // One instance is made on first use and reused afterwards; it outlives scene
                // loads.
                var go = new GameObject("Lockpicking"); DontDestroyOnLoad(go);
                _instance = go.AddComponent<Lockpicking>();
            }
            _instance.Open(target, mover);
        }

        void Awake()
        {
            _canvas = PixelCanvas.Make("Lockpicking Canvas", 40, true);
            _canvas.transform.SetParent(transform, false);

            // The scene dims while the view is in place. Raycast-free.
            var dim = PixelUI.Child("Dim", _canvas.transform);
            dim.anchorMin = Vector2.zero; dim.anchorMax = Vector2.one;
            dim.offsetMin = dim.offsetMax = Vector2.zero;
            dim.SetAsFirstSibling();
            _dim = dim.gameObject.AddComponent<Image>();
            _dim.raycastTarget = false;
            _dim.color = Color.clear;

            _board = PixelUI.Picture("Board", _canvas.Content);
            _grid = PixelGameHost.Grid(_board);

            _canvas.gameObject.SetActive(false);
        }

        void OnDestroy()
        {
            // Only the current instance clears the static.
            if (_instance == this) _instance = null;
            if (_texture != null) Destroy(_texture);
            if (_grid != null) Destroy(_grid);
        }

        void Open(Lock target, PlayerMovement mover)
        {
            _lock = target;
            if (Net.Authority.IsClient) LockNet.PickStarted(target);
            Audio.GameSounds.UI("World/Lock/Insert");  // the pick going in
            _player = mover != null ? mover.transform : null;
            _picker = mover != null ? mover.GetComponent<Character>() : null;
            var stats = mover != null ? mover.GetComponent<CharacterStats>() : null;
            // A picker without stats picks at skill 10.
            _skill = stats != null ? stats.Lockpicking : 10f;

            _hurt = mover != null ? mover.GetComponent<Damagable>() : null;
            if (_hurt != null) _hurt.onDamaged.AddListener(Hurt);
            Controls.Block(this, true);   // the hero stands by

            // The best picks carried, and how many tries they give.
            _set = Interaction.Picklocks.Best(mover != null ? CharacterInventory.Of(mover) : null, out _picks);
            // How wide the gate is: narrower on a stronger lock, wider with a case of picks.
            float gate = Mathf.Lerp(50f, 10f, target.strength) * (Interaction.Picklocks.IsCase(_set) ? 1.2f : 1f);
            // At strength 0.5 the gate is Lerp(50,10,0.5) = 30 degrees, or 36 with a case. Clean
            // is 22% of that, but never under 4 degrees.
            _view = new LockArt.View
            {
                Kind = target.kind, Seed = target.Seed, Pins = Mathf.Clamp(target.pins, 1, 8),
                Needle = UnityEngine.Random.Range(0f, 360f), GateWide = gate,
                Clean = Mathf.Max(4f, gate * 0.22f),
                Picks = _picks, PicksLeft = _picks, Waiting = true,
                SetKey = MenuInput.Pad ? Pad.Cap(PadButton.South) : JournalGame.KeyName(Controls.Key(Control.Interact)),
                LeaveKey = Controls.BackCap
            };
            _dir = 1; _rush = 0; _shake = 0f; _clicked = false;
            // The board starts 30 board pixels off its rest place and springs back as _rise.X
            // falls to 0.
            _rise = new Spring { X = 1f };
            _turn = new Spring();
            _insert = new Spring();
            _view.Shine = -1f;          // no shine until the lock opens
            _startedFrame = Time.frameCount;
            NextGate();
            To(Phase.Coming);

            _canvas.gameObject.SetActive(true);
            Paint();
            Place();
        }

        void To(Phase phase) { _phase = phase; _phaseT = 0f; }

        void NextGate()
        {
            // The gate lies 120 to 250 degrees ahead. At 230 degrees a second that is about half a
            // second to a little over a second.
            _ahead = UnityEngine.Random.Range(120f, 250f);
            float a = _view.Needle + _dir * _ahead;
            // Going backwards, the needle meets the gate's high edge first, so GateAt is moved
            // down by the width. With needle 350, _dir -1, _ahead 200 and width 30, a is 150 and
            // the gate spans 120 to 150.
            _view.GateAt = Mathf.Repeat(_dir > 0 ? a : a - _view.GateWide, 360f);
            _view.Backwards = _dir < 0;
            _view.GateShown = true;
        }

        // The needle runs slower with more skill and faster after each rough set (the rush).
        float Speed => Mathf.Lerp(320f, 140f, _skill / 100f) * (1f + 0.06f * _rush);
        static bool Pressed(KeyCode key) => Input.GetKeyDown(key);

        void Update()
        {
            // A lock destroyed during the attempt reads as null here, which forces the fall. Once
            // closed, the canvas is inactive and nothing runs.
            if (_lock == null && _phase != Phase.Leaving)
            {
                if (_canvas.gameObject.activeSelf) To(Phase.Leaving);
                else return;
            }

            // The view runs on the unscaled clock.
            float dt = Time.unscaledDeltaTime;
            _t += dt; _phaseT += dt;
            _view.Slip = Mathf.MoveTowards(_view.Slip, 0f, dt * 2.2f);   // the cylinder sprung back to rest, ~0.45 s
            _view.Glint = Mathf.MoveTowards(_view.Glint, 0f, dt * 3f);
            _view.Bounce = Mathf.MoveTowards(_view.Bounce, 0f, dt * 4f); // the bump of the set
            _shake = Mathf.MoveTowards(_shake, 0f, dt * 3.5f);
            _rise.Step(0f, 260f, 17f, dt);                   // the board settling into place, every phase
            // The pick slides in once the view is nearly in place.
            if ((_phase == Phase.Coming && _phaseT > 0.15f) || _insert.X > 0f) _insert.Step(1f, 300f, 19f, dt);
            // The spring overshoots, and the pick is allowed only a little past fully in.
            _view.Insert = Mathf.Min(_insert.X, 1.08f);
            // Each set pin turns the cylinder 0.12 / Pins of the way, so 3 of 4 pins gives 0.09.
            // Opening drives it all the way to 1.
            float shown = _view.Opened ? 1f : 0.12f * _view.Set / Mathf.Max(1, _view.Pins);
            _turn.Step(shown, _view.Opened ? 160f : 220f, _view.Opened ? 10f : 15f, dt);
            _view.Turn = _turn.X;                           // the cylinder turning with the set pins
            if (_view.Shine >= 0f) _view.Shine += dt / Settle;

            switch (_phase)
            {
                case Phase.Coming:
                    if (_phaseT >= Settle) To(Phase.Picking);
                    break;
                case Phase.Picking:
                    Picking(dt);
                    // Picking may have called Leave and cleared _lock this frame, so it is checked
                    // again.
                    if (_lock != null && Time.time >= _nextSeenLook)
                    {
                        // Once a second: is anyone watching the pick?
                        _nextSeenLook = Time.time + 1f;
                        if (Authority.IsClient) LockNet.PickLook(_lock, false, Seen);
                        else if (LockNet.Watched(_lock, _picker)) Leave();
                    }
                    break;
                case Phase.Turning:
                    // The spring never quite reaches 1, so the click fires at 0.97.
                    if (!_clicked && _turn.X > 0.97f)     // the cylinder reaches its stop
                    {
                        _clicked = true;
                        Audio.GameSounds.UI("World/Lock/Open");   // the lock opening
                        _rise.V += 1.4f;                         // the click kicks the board up
                        _view.Shine = 0f;                        // and the shine starts
                        _view.Unlocked = true;
                        _phaseT = 0f;
                    }
                    // Release clears _lock, so the lock is kept in a local before Leave and
                    // unlocked afterwards.
                    if (_clicked && _phaseT >= HoldOpen) { var it = _lock; Leave(); it.Unlock(); if (Authority.IsClient) LockNet.PickDone(it); Achievements.Unlock("LOCK_PICKED"); }
                    break;
                case Phase.Snapped:
                    _view.SnapT += dt;                          // unscaled, like every beat of this view
                    if (_phaseT >= SnapHold) Leave();
                    break;
                case Phase.Leaving:
                    // Painting is skipped once the view is hidden.
                    if (_phaseT >= Fall) { Close(); return; }
                    break;
            }
            Paint();
            Place();
        }

        void Picking(float dt)
        {
            // Esc, right click or the pad's back button walks away, as does a lock that is gone or left behind.
            if (Pressed(KeyCode.Escape) || Pressed(KeyCode.Mouse1) || Pad.Down(PadButton.East)
                || !_lock.locked || !_lock.isActiveAndEnabled
                || (_player != null && Vector2.Distance(_player.position, _lock.transform.position) > 3f))
            {
                Leave();
                return;
            }
            bool fire = Time.frameCount != _startedFrame && (Pressed(Controls.Key(Control.Interact)) || Pressed(KeyCode.Space) || Pressed(KeyCode.Mouse0) || Pad.Down(PadButton.South) || Pad.Down(PadButton.RightTrigger));   // Interact, Space, left click or the pad: the set; not on the frame the view opened

            // The needle stands still until the first press. That press only starts the sweep and
            // is never judged as a set.
            if (_view.Waiting) { _view.Waiting = !fire; return; }   // one press to begin

            // With skill 50 the needle runs Lerp(320,140,0.5) = 230 degrees a second. After two
            // rough sets it runs 230 × 1.12 = 257.6. Lerp clamps, so skill above 100 still gives
            // 140.
            float move = Speed * dt;
            _view.Needle = Mathf.Repeat(_view.Needle + _dir * move, 360f);
            _ahead -= move;
            // Lift grows over the last 70 degrees before the gate. At _ahead 35 it is 0.5² × 0.7 =
            // 0.175. It reaches 1 once the gate is reached.
            _view.Lift = _ahead > 0f ? Mathf.Pow(Mathf.Clamp01(1f - _ahead / 70f), 2f) * 0.7f : 1f;   // the pin lifts as the gate comes near

            if (fire)
            {
                // The needle is inside the gate while _ahead runs from 0 down to -GateWide. A set
                // is clean within Clean degrees of the gate's start. For example, a gate of 30 has
                // Clean 6.6, so a press at _ahead -5 is clean and one at -20 is rough.
                if (_ahead <= 0f && _ahead >= -_view.GateWide) { SetPin(-_ahead <= _view.Clean); return; }
                Slip();
            }
            else if (_ahead < -_view.GateWide) Slip();
        }

        void SetPin(bool clean)
        {
            Audio.GameSounds.UI(clean ? "World/Lock/Pin" : "World/Lock/Rough"); // a clean set, or a rough one
            _view.Set++;
            _view.Glint = 1f;                                    // the white flash in the cylinder as it lands
            _view.Bounce = 1f;                                   // the bump from the set
            _turn.V += 0.9f;                                     // the cylinder kicks round
            if (!clean) _rush++;
            if (_view.Set >= _view.Pins)
            {
                _view.GateShown = false;
                _view.Opened = true;
                To(Phase.Turning);
                return;
            }
            if (_lock.Reverses) _dir = -_dir;                    // the next pin runs the other way
            NextGate();
        }

        // A mistimed set or a missed gate: a pin drops, the lock makes a noise, and one try is gone.
        void Slip()
        {
            Audio.GameSounds.UI("World/Lock/Snap");   // the slip
            _view.Slip = 1f;
            _shake = 1f;                                         // the board shakes
            _turn.V -= 1.6f;
            // A slip with no pins set leaves Set at 0 but still costs a try.
            _view.Set = Mathf.Max(0, _view.Set - 1);            // one set pin drops
            _view.PicksLeft--;
            // On a client the authority decides who heard the slip. Elsewhere the noise is made
            // directly at the lock.
            if (Authority.IsClient) LockNet.PickLook(_lock, true, Seen);
            else Noise.Make(_lock.transform.position, _lock.noise, NoiseKind.Impact, _picker);
            if (_view.PicksLeft <= 0)
            {
                // Picks are spent only when every try is gone, and only where the game is not a
                // client.
                if (!Authority.IsClient && _picker != null) Interaction.Picklocks.Spend(CharacterInventory.Of(_picker), _set);
                _view.GateShown = false;
                _view.Snapped = true;
                _view.SnapT = 0f;
                _shake = 1.4f;
                To(Phase.Snapped);
                return;
            }
            NextGate();
        }

        /// <summary>
        /// Once Turning or Snapped has begun, being seen or hurt no longer cuts the attempt short.
        /// </summary>
        void Seen(bool seen) { if (seen && (_phase == Phase.Picking || _phase == Phase.Coming)) Leave(); }
        void Hurt() { if (_phase == Phase.Picking || _phase == Phase.Coming) Leave(); }

        void Leave()
        {
            // Leave can be reached from several paths in one frame; only the first one starts the
            // fall.
            if (_phase == Phase.Leaving) return;
            Release();
            To(Phase.Leaving);
        }

        void Release()
        {
            if (_hurt != null) _hurt.onDamaged.RemoveListener(Hurt);
            _hurt = null;
            Controls.Block(this, false);
            _lock = null;
        }

        // The view leaves with a fall before it goes (Fall).
        void Close()
        {
            // Release runs again here. It does nothing more the second time, because _hurt and
            // _lock are already cleared.
            Release();
            _canvas.gameObject.SetActive(false);
        }

        // Smoothstep of the open and close curves.
        static float Ease(float t) { t = Mathf.Clamp01(t); return t * t * (3f - 2f * t); }

        float Shown => _phase switch
        {
            Phase.Coming => Ease(_phaseT / 0.15f),
            Phase.Leaving => 1f - Ease(_phaseT / Fall),
            _ => 1f
        };

        void Place()
        {
            float shown = Shown;
            float zoom = PixelGameHost.Zoom(276, 162);
            float drop = _phase == Phase.Leaving ? Ease(_phaseT / Fall) * 18f : 0f;
            // The shake is rounded to whole board pixels, at most 3, or about 4 after a snap.
            float x = (Screen.width - 276f * zoom) / 2f + Mathf.RoundToInt(Mathf.Sin(_t * 70f) * _shake * 3f) * zoom;
            float y = (Screen.height - 162f * zoom) / 2f + Mathf.RoundToInt(_rise.X * 30f + drop) * zoom;
            PixelGameHost.Lay(_board, _grid, zoom, x, y, 276, 162);
            // The board never goes fully transparent, even at the start of Coming or the end of
            // the fall.
            _board.color = new Color(1, 1, 1, Mathf.Clamp(shown, 0.02f, 1f));
            _dim.color = new Color(0, 0, 0, 0.78f * shown);
        }

        void Paint()
        {
            _view.SetKey = MenuInput.Pad ? Pad.Cap(PadButton.South) : JournalGame.KeyName(Controls.Key(Control.Interact));
            _view.LeaveKey = Controls.BackCap;
            var paint = LockArt.Paint(_view);
            // The texture and its flip buffer are rebuilt whenever the painted size changes, and
            // are kept otherwise.
            if (_texture == null || _texture.width != paint.W || _texture.height != paint.H)
            {
                if (_texture != null) Destroy(_texture);
                _texture = new Texture2D(paint.W, paint.H, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
                _flipped = new Color32[paint.Px.Length];
                _board.texture = _texture;
            }
            PixelPaint.Upload(paint, _texture, _flipped);
        }
    }
}
