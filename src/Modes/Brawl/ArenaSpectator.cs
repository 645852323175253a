/*
 * After the local player's body dies, a single spectator object follows living characters with the
 * arena camera and draws two pixel labels: the respawn prompt and the name of who is watched.
 * Begin builds the instance and End tears it down, and every static member reads that one
 * instance. Each frame, Update gathers the watchable characters in an order shared across
 * machines. Once the grace period after death has passed, Update picks one to follow, lets Attack
 * and Guard step through the rest, and hands the choice to Look. LateUpdate then feeds both
 * KeyPrompts, and Show uploads a label's texture again only when its pixels may have changed.
 */
using System.Collections.Generic;
using Camera;
using Net.Bodies;
using Net.Npcs;
using Player;
using UI.Pixel;
using UnityEngine;

namespace Modes.Brawl {

    public sealed class ArenaSpectator : MonoBehaviour {
        /// <summary>
        /// Seconds after death during which the camera stays on the body and neither label shows;
        /// Update and LateUpdate both measure against _diedAt.
        /// </summary>
        private const float OnTheBody = 1.5f;
        /// <summary>
        /// A label counts as settled after its painted pixels hash the same this many times in a
        /// row.
        /// </summary>
        private const int SettledAfter = 12;
        /// <summary>
        /// A settled label is painted only when this many frames have passed since its last paint.
        /// For example, after a paint at frame f, frames f+1 to f+3 only place and fade it.
        /// </summary>
        private const int SettledEvery = 4;
        private static ArenaSpectator _instance;
        private readonly List<Player.Character> _living = new List<Player.Character>();
        // The set the first rule chooses among, rebuilt each frame it is needed at all.
        private readonly List<Player.Character> _all = new List<Player.Character>();
        /// <summary>
        /// Null when the player had no body; a viewer at the arena's centre stands in for it.
        /// </summary>
        private PlayerMovement _dead;
        private float _diedAt;
        private bool _asked;
        private Player.Character _watched;
        private CameraMovement _camera;
        /// <summary>
        /// The last target given to the camera, so Look only calls SetFocus or ClearFocus when the
        /// target changes.
        /// </summary>
        private Transform _focused;
        private bool _focusing;
        private PixelCanvas _canvas;

        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() {
            _instance = null;
        }

        /// <summary>Looking at another character rather than at the arena.</summary>
        public static bool Watching => _instance != null;

        /// <summary>A return going to the host, so the panel says so rather than prompting again.</summary>
        public static bool Asked => _instance != null && _instance._asked;

        /// <summary>Begun with the character's body, taken to pieces with the round being taken down.</summary>
        public static void Begin(PlayerMovement dead) {
            // Ends any earlier spectator first, so a second death never leaves two instances.
            End();
            var go = new GameObject("Arena Spectator");
            _instance = go.AddComponent<ArenaSpectator>();
            _instance._dead = dead;
            _instance._diedAt = Time.time;
            if (dead == null) {
                // No body of its own: a viewer at the arena's centre
                BodySpawner.EnsureViewer(ArenaMap.Current != null ? ArenaMap.Current.Centre : Vector2.zero);
            }

            _instance._camera = CameraMovement.Active;
        }

        public static void End() {
            if (_instance == null) {
                return;
            }

            // Clears the camera focus before the object goes, so the camera returns to the arena.
            _instance.Look(null);
            Object.Destroy(_instance.gameObject);
            _instance = null;
        }

        /// <summary>
        /// Asks the round to bring this player back: a return already asked is not asked again.
        /// </summary>
        public static void Ask() {
            // Kept in a local so the callback can tell whether the spectator it asked for is still
            // the live one. A reply arriving after End or a new Begin leaves the newer instance
            // alone.
            ArenaSpectator me = _instance;
            if (me == null || me._asked) {
                return;
            }

            // Set before asking, so presses while the answer is pending do nothing; it is cleared
            // only when the return is refused.
            me._asked = true;
            me._back.Press();
            BrawlMode.ComeBack(took => {
                if (!took && me != null && _instance == me) {
                    me._asked = false;
                }
            });
        }

        private void Awake() {
            _canvas = PixelCanvas.Make("Arena Spectator Canvas", 24, false);
            // Parented to this object, so destroying the spectator also removes the canvas.
            _canvas.transform.SetParent(transform, false);

            _watchPart = new Part { Image = PixelUI.Picture("Watching", _canvas.Content) };
            _backPart = new Part { Image = PixelUI.Picture("Respawn", _canvas.Content) };
            _watchPart.Image.enabled = _backPart.Image.enabled = false;
        }

        private void OnDestroy() {
            // The textures belong to no GameObject, so they are destroyed here by hand.
            if (_backPart?.Texture != null) Destroy(_backPart.Texture);
            if (_watchPart?.Texture != null) Destroy(_watchPart.Texture);
        }

        private void Update() {
            // The camera can disappear, for example with a scene change. It is fetched again and
            // the focus memory is reset, so Look focuses the new camera afresh.
            if (_camera == null) {
                // No body of its own: a viewer at the arena's centre
                if (_dead == null)
                    BodySpawner.EnsureViewer(ArenaMap.Current != null ? ArenaMap.Current.Centre : Vector2.zero);

                _camera = CameraMovement.Active;
                _focused = null;
                _focusing = false;
            }

            if (Core.Controls.Down(Core.Control.Respawn) && Skirmish.MayComeBack && !Skirmish.OnlyWatching) {
                Ask();
            }

            Gather();
            // During the grace period nothing is chosen and the camera is left on the body.
            if (Time.time - _diedAt < OnTheBody) {
                return;
            }

            // Chooses again when the followed character died or is no longer among the watchable
            // ones.
            if (_watched == null || !_watched.IsAlive || !_living.Contains(_watched)) {
                _watched = First();
            }

            // Stepping only makes sense with at least two to choose between.
            if (_living.Count > 1 && _watched != null) {
                if (Core.Controls.Down(Core.Control.Attack)) {
                    Step(1);
                }
                else if (Core.Controls.Down(Core.Control.Guard)) {
                    Step(-1);
                }
            }

            Look(_watched != null ? _watched.transform : null);
        }

        /// <summary>
        /// The living characters other than the dead one, those the skirmish lets be watched, in an
        /// order every machine shares.
        /// </summary>
        private void Gather() {
            _living.Clear();
            var all = Player.Character.All;
            foreach (var character in all) {
                if (character is PlayerMovement who && who != _dead && who.IsAlive) {
                    _living.Add(who);
                }
            }

            // Against the same read of every body again, never the filtered list back in itself
            // while it is being removed from.
            if (Skirmish.Active) {
                // Copies the unfiltered set, so Watchable judges each character against every
                // living body, not against a list that shrinks as it runs.
                _all.Clear();
                _all.AddRange(_living);
                _living.RemoveAll(c => !Skirmish.Watchable(c, _all));
            }

            // By a key every machine has, so each steps through the same order.
            _living.Sort((a, b) => NpcNet.IdOfAny(a).CompareTo(NpcNet.IdOfAny(b)));
        }

        /// <summary>Who is being followed when there is nothing more to choose by.</summary>
        private Player.Character First() {
            // The killer is preferred when it is still watchable; otherwise the living character
            // nearest the body, or nearest the origin when there is no body.
            var killer = _dead != null && _dead.Health != null ? _dead.Health.LastAttacker : null;
            if (killer != null && _living.Contains(killer)) {
                return killer;
            }

            var spot = _dead != null ? (Vector2)_dead.transform.position : Vector2.zero;
            Player.Character nearest = null;
            var best = float.PositiveInfinity;
            foreach (var character in _living) {
                var d = ((Vector2)character.transform.position - spot).sqrMagnitude;
                if (d < best) {
                    best = d;
                    nearest = character;
                }
            }

            return nearest;
        }

        /// <summary>Round the bodies, which are numbered by their place in the round.</summary>
        private void Step(int way) {
            var at = _living.IndexOf(_watched);
            var n = _living.Count;
            // Wraps around both ends: with n = 3, stepping back from index 0 gives (0 - 1 + 3) % 3
            // = 2. A watched character missing from the list counts as index 0.
            _watched = _living[((at < 0 ? 0 : at) + way + n) % n];
        }

        /// <summary>null resumes the arena's own.</summary>
        private void Look(Transform at) {
            // Nothing is done when the camera is gone or the target is unchanged. The second check
            // also treats a null target as already handled once focus was cleared.
            if (_camera == null || (at == _focused && _focusing == (at != null))) {
                return;
            }

            _focused = at;
            _focusing = at != null;
            if (at != null) {
                _camera.SetFocus(at);
            }
            else {
                _camera.ClearFocus();
            }
        }
        
        private readonly KeyPrompt _back = new KeyPrompt();
        private readonly KeyPrompt _watch = new KeyPrompt();
        private Part _backPart, _watchPart;

        /// <summary>One of the two labels in its own texture, so the other is not repainted with it.</summary>
        private sealed class Part {
            /// <summary>
            /// Same counts repeated identical hashes, PaintedAt is the frame of the last paint, and
            /// Flipped is a reusable buffer for the upload.
            /// </summary>
            public UnityEngine.UI.RawImage Image;
            public Texture2D Texture;
            public Color32[] Flipped;
            public int Same;
            public int PaintedAt;
            public int W;
            public int H;
            public ulong Last;
        }

        private void LateUpdate() {
            if (_canvas == null) {
                return;
            }

            // Both labels hide while any full-screen menu is open and during the grace period
            // after death.
            var shown = !(PauseMenu.IsOpen || Journal.IsOpen || SettingsMenu.IsOpen || MapScreen.IsOpen ||
                          LoadoutScreen.IsOpen || PlayerList.IsOpen || PhotoMode.IsOpen) &&
                        (Time.time - _diedAt) >= OnTheBody;
            var dt = Time.unscaledDeltaTime;
            _back.Step(dt, new KeyPrompt.Reading {
                Visible = shown && Skirmish.MayComeBack && !Skirmish.OnlyWatching,
                Key = Core.Controls.Cap(Core.Control.Respawn),
                Text = _asked ? "Respawning" : "Respawn",
            });
            _watch.Step(dt, new KeyPrompt.Reading {
                Visible = shown && _watched != null,
                Key = Core.Controls.Cap(Core.Control.Attack),
                Text = _watched != null ? BodyNet.NameOf(_watched) : "",
                Index = Mathf.Max(0, _living.IndexOf(_watched)),
                Count = _living.Count,
                CycleKey = "",
            });

            var size = _canvas.Size;
            // Both labels share a left edge 40 pixels left of the canvas centre and sit at
            // different heights.
            int x = size.x / 2 - 40;
            Show(_backPart, _back, x, size.y - 46 - 2);
            Show(_watchPart, _watch, x, size.y - 92 + 10);
        }

        private void Show(Part part, KeyPrompt prompt, int x, int y) {
            var shown = prompt.Shown;
            // A nearly faded label is hidden, and its count is reset so it repaints at once when
            // it shows again.
            if (shown <= 0.01f) {
                part.Image.enabled = false;
                part.Same = 0;
                return;
            }

            // A settled label painted within the last few frames keeps its texture; only its place
            // and fade are updated.
            if (part.Same >= SettledAfter && part.Image.enabled && Time.frameCount - part.PaintedAt < SettledEvery) {
                PixelUI.Place(part.Image.rectTransform, x, y, part.W, part.H);
                part.Image.color = new Color(1f, 1f, 1f, shown);
                return;
            }

            var pixels = prompt.Paint();
            var hash = PixelPaint.HashOf(pixels.Px);
            // The settled count grows only while each new paint hashes the same as the one before.
            part.Same = hash == part.Last ? part.Same + 1 : 0;
            part.Last = hash;
            part.PaintedAt = Time.frameCount;
            // The texture and its upload buffer are rebuilt only when the painted size changes.
            if (part.Texture == null || part.Texture.width != pixels.W || part.Texture.height != pixels.H) {
                if (part.Texture != null) Destroy(part.Texture);
                part.Texture = new Texture2D(pixels.W, pixels.H, TextureFormat.RGBA32, false) {
                    filterMode = FilterMode.Point,
                    wrapMode = TextureWrapMode.Clamp,
                };
                part.W = pixels.W;
                part.H = pixels.H;
                part.Flipped = new Color32[pixels.Px.Length];
                part.Image.texture = part.Texture;
            }

            PixelPaint.Upload(pixels, part.Texture, part.Flipped);
            PixelUI.Place(part.Image.rectTransform, x, y, pixels.W, pixels.H);
            part.Image.color = new Color(1f, 1f, 1f, shown);
            part.Image.enabled = true;
        }
    }
}
