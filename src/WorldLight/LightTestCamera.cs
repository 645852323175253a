using System.Text;
using Environment;
using UnityEngine;
using UnityEngine.InputSystem;
using World;

namespace WorldLight
{
    using Camera = UnityEngine.Camera;
    /// <summary>
    /// Tools for looking at lighting from further out than the player
    /// allows - a zoom wheel and an h:m clock, in the world.
    ///
    /// Add to the main camera.
    /// </summary>
    [RequireComponent(typeof(Camera))]
    public class LightTestCamera : MonoBehaviour
    {
        [Tooltip("Units per second at size 1 - it pans faster the further out it is.")]
        [Min(0.1f)] public float panSpeed = 1.2f;
        [Min(0.5f)] public float minSize = 2f;
        [Min(0.5f)] public float maxSize = 20f;
        [Tooltip("Each notch of the wheel changes the size by this share.")]
        [Range(0.02f, 0.5f)] public float zoomStep = 0.15f;
        [Tooltip("How quickly the size catches up with the wheel.")]
        [Min(1f)] public float zoomSmoothing = 12f;
        public bool showHelp = true;

        Camera _camera;
        float _targetSize;
        WorldLighting _lighting;

        WorldLighting Lighting
        {
            get
            {
                // Unity's null test also catches a destroyed object, so a lost lighting is looked
                // up again. While none exists the scene search repeats on every access, which is
                // every frame from ViewKeys.
                if (_lighting == null)
                    _lighting = WorldLighting.Instance != null ? WorldLighting.Instance
                                                               : FindAnyObjectByType<WorldLighting>();
                return _lighting;
            }
        }

        void Awake()
        {
            _camera = GetComponent<Camera>();
            // The upper bound never drops below minSize, so the clamp has a valid range even if
            // maxSize is set lower. For example, min 5 and max 3 pins the size at 5.
            _targetSize = Mathf.Clamp(_camera.orthographicSize, minSize, Mathf.Max(minSize, maxSize));
        }

        void LateUpdate()
        {
            SeeIntoHouses();
        }

        // ------------------------------------------------------------------

        // Stand the camera in a house and see into it.
        // Each volume's own fade watches its player using the same contains
        // test - this writes the same request while the player is elsewhere,
        // so the walls around it open onto the room either way.
        readonly System.Collections.Generic.HashSet<PlayerOpacity> _revealed = new();

        void SeeIntoHouses()
        {
            Vector2 point = transform.position;
            foreach (HeightVolume volume in HeightVolume.All)
            {
                if (volume == null) continue;
                // A volume's own revealedWhenHidden target takes precedence over its roof fade.
                var fade = volume.revealedWhenHidden != null ? volume.revealedWhenHidden.GetComponent<PlayerOpacity>()
                                                             : volume.RoofFade();
                if (fade == null) continue;

                bool want = volume.Contains(point);
                // Calls go out only when the state changes, so Reveal and ReleaseForce are sent
                // once per entry and exit. Only fades this camera revealed are ever released.
                if (want == _revealed.Contains(fade)) continue;
                if (want) { fade.Reveal();       _revealed.Add(fade); }
                else      { fade.ReleaseForce(); _revealed.Remove(fade); }
            }
        }

        // ------------------------------------------------------------------

        void Update()
        {
            Keyboard keyboard = Keyboard.current;
            Mouse mouse = Mouse.current;

            if (keyboard != null)
            {
                // Unscaled time keeps panning working when Time.timeScale is changed or zero.
                Pan(keyboard, Time.unscaledDeltaTime);
                TimeKeys(keyboard);
                ViewKeys(keyboard);
            }

            if (mouse != null)
                MouseInput(mouse);

            // Frame-rate independent ease.
            float t = 1f - Mathf.Exp(-zoomSmoothing * Time.unscaledDeltaTime);
            // With zoomSmoothing 12 at 60 fps, t is 1 - e^-0.2, about 0.18. Each frame closes
            // about 18% of the remaining gap, at any frame rate.
            _camera.orthographicSize = Mathf.Lerp(_camera.orthographicSize, _targetSize, t);
        }

        /// <summary>WASD / arrows pan.</summary>
        void Pan(Keyboard keyboard, float deltaTime)
        {
            Vector2 axis = Vector2.zero;
            if (keyboard.aKey.isPressed || keyboard.leftArrowKey.isPressed) axis.x -= 1f;
            if (keyboard.dKey.isPressed || keyboard.rightArrowKey.isPressed) axis.x += 1f;
            if (keyboard.sKey.isPressed || keyboard.downArrowKey.isPressed) axis.y -= 1f;
            if (keyboard.wKey.isPressed || keyboard.upArrowKey.isPressed) axis.y += 1f;
            // Returning early keeps a zero vector from being normalised. Normalising makes
            // diagonals no faster than straight moves.
            if (axis == Vector2.zero) return;

            // Faster when further out, so the same key keeps crossing the same ground.
            float speed = panSpeed * _camera.orthographicSize;
            // With panSpeed 1.2 at size 5 this gives 6 units a second, or 18 with Shift at the
            // default 3.
            if (keyboard.leftShiftKey.isPressed || keyboard.rightShiftKey.isPressed) speed *= fastMultiplier;
            transform.position += (Vector3)(axis.normalized * (speed * deltaTime));
        }

        [Tooltip("With Shift held.")] [Min(1f)] public float fastMultiplier = 3f;

        void MouseInput(Mouse mouse)
        {
            float scroll = mouse.scroll.ReadValue().y;
            if (scroll != 0f)
            {
                // One notch is a step relative to the current size, so the wheel
                // feels the same at every distance.
                float factor = scroll > 0f ? 1f - zoomStep : 1f + zoomStep;
                // Only the sign of the scroll counts, so a frame that scrolls makes one step. At
                // 0.15 from size 10, in gives 8.5 and out gives 11.5, so the two are not exact
                // inverses.
                _targetSize = Mathf.Clamp(_targetSize * factor, minSize, Mathf.Max(minSize, maxSize));
            }

            // Middle or right button pulls the view around.
            if (mouse.rightButton.isPressed || mouse.middleButton.isPressed)
            {
                Vector2 delta = mouse.delta.ReadValue();
                // The orthographic size is half the view height, so size 5 on 1080 pixels is about
                // 0.0093 units per pixel. Max(1, ...) avoids dividing by zero. Subtracting the
                // delta keeps the ground under the cursor.
                float unitsPerPixel = _camera.orthographicSize * 2f / Mathf.Max(1, _camera.pixelHeight);
                transform.position -= (Vector3)(delta * unitsPerPixel);
            }
        }

        /// <summary>
        /// The clock's keys. [ and ] move the hour; P pauses; - and = change
        /// how fast. With a clock in the scene they drive WorldClock; without one
        /// [ and ] drive WorldLighting's own preview, so the lighting
        /// asset is demonstrable on its own before it is wired into anything.
        /// </summary>
        void TimeKeys(Keyboard keyboard)
        {
            WorldClock clock = WorldClock.Instance;

            // The hour keys come before the clock check so they still drive the preview when there
            // is no clock.
            if (keyboard.rightBracketKey.wasPressedThisFrame) ShiftHour(clock, forward: true);
            if (keyboard.leftBracketKey.wasPressedThisFrame) ShiftHour(clock, forward: false);

            // Speed and pause belong to the clock, and only exist to be looked
            // at - without one there is nothing for them to change.
            if (clock == null) return;

            if (keyboard.pKey.wasPressedThisFrame)
            {
                if (clock.IsPaused) clock.Resume(); else clock.Pause();
            }
            if (keyboard.minusKey.wasPressedThisFrame || keyboard.numpadMinusKey.wasPressedThisFrame)
                clock.SpeedMultiplier = Mathf.Clamp(clock.SpeedMultiplier * 0.5f, MinSpeed, MaxSpeed);
            if (keyboard.equalsKey.wasPressedThisFrame || keyboard.numpadPlusKey.wasPressedThisFrame)
                clock.SpeedMultiplier = Mathf.Clamp(clock.SpeedMultiplier * 2f, MinSpeed, MaxSpeed);
        }

        void ShiftHour(WorldClock clock, bool forward)
        {
            if (clock != null)
            {
                // One keypress moves the world, so day and night follow the
                // moon and the weather - not the lighting setting in isolation.
                clock.Advance(forward ? 60d : 1380d);
                return;
            }

            WorldLighting lighting = Lighting;
            if (lighting != null)
                lighting.previewHour = Mathf.Repeat(lighting.previewHour + (forward ? 1f : -1f), 24f);
        }

        void ViewKeys(Keyboard keyboard)
        {
            // H is read before the lighting check so help can be hidden without any lighting.
            if (keyboard.hKey.wasPressedThisFrame) showHelp = !showHelp;

            WorldLighting lighting = Lighting;
            if (lighting == null) return;

            if (keyboard.digit1Key.wasPressedThisFrame || keyboard.numpad1Key.wasPressedThisFrame)
                lighting.debugView = WorldLighting.DebugView.None;
            if (keyboard.digit2Key.wasPressedThisFrame || keyboard.numpad2Key.wasPressedThisFrame)
                lighting.debugView = WorldLighting.DebugView.Heights;
            if (keyboard.digit3Key.wasPressedThisFrame || keyboard.numpad3Key.wasPressedThisFrame)
                lighting.debugView = WorldLighting.DebugView.ShadowsOnly;

            // Everything off, or back on.
            if (keyboard.lKey.wasPressedThisFrame) lighting.enabled = !lighting.enabled;
        }

        // ------------------------------------------------------------------

        void OnGUI()
        {
            if (!showHelp) return;

            // GUI.skin is only available inside OnGUI, so the style is built here on first use.
            if (_style == null)
            {
                _style = new GUIStyle(GUI.skin.label) { fontSize = 12, richText = true, wordWrap = false };
                _style.normal.textColor = new Color(0.92f, 0.92f, 0.88f);
            }
            GUIContent content = new(HelpText());
            Vector2 size = _style.CalcSize(content);
            Rect box = new(10f, 10f, size.x + 16f, size.y + 10f);

            // The colour is restored so the label is not tinted by the translucent black backdrop.
            Color was = GUI.color;
            GUI.color = new Color(0f, 0f, 0f, 0.55f);
            GUI.DrawTexture(box, Texture2D.whiteTexture);
            GUI.color = was;
            GUI.Label(new Rect(box.x + 8f, box.y + 5f, size.x, size.y), content, _style);
        }

        /// <summary>
        /// OnGUI can run several times a frame, and one reused builder avoids a new buffer each
        /// time.
        /// </summary>
        readonly StringBuilder _text = new();
        GUIStyle _style;

        string HelpText()
        {
            WorldClock clock = WorldClock.Instance;
            WorldLighting lighting = Lighting;

            float hour = CurrentHour(clock, lighting);
            _text.Clear();
            _text.Append("<b>").Append(Clock(hour)).Append("</b>");
            if (clock != null)
            {
                _text.Append("   speed x").Append(clock.SpeedMultiplier.ToString("0.##"));
                if (clock.IsPaused) _text.Append("   <b>paused</b>");
            }
            else
            {
                _text.Append("   no clock");
            }

            _text.Append('\n');

            if (lighting == null)
                _text.Append("no World Lighting");
            else
                _text.Append("light ").Append(lighting.enabled ? "on" : "off")
                     .Append("   view ").Append(lighting.debugView);

            _text.Append("\n\nWASD / arrows - pan (Shift faster)");
            _text.Append("\nwheel - zoom      right / middle drag - pan");
            _text.Append("\n[ ]  - hour back / on      P - pause");
            _text.Append("\n- =  - slower / faster");
            _text.Append("\n1 2 3 - normal / heights / shadows");
            _text.Append("\nL - lighting on / off      H - hide this");
            return _text.ToString();
        }

        static float CurrentHour(WorldClock clock, WorldLighting lighting)
        {
            // The lighting's own hour comes first because it is what is being drawn. The clock
            // comes next, then the preview, and 0 when there is neither.
            if (lighting != null && lighting.isActiveAndEnabled) return lighting.Hour;
            if (clock != null) return clock.Hours;
            return lighting != null ? lighting.previewHour : 0f;
        }

        static string Clock(float hour)
        {
            // 25.5 gives 01:30 and -0.25 gives 23:45. The % 1440 catches a value just under 24
            // that rounds up to 1440 minutes.
            int total = Mathf.FloorToInt(Mathf.Repeat(hour, 24f) * 60f) % 1440;
            return $"{total / 60:00}:{total % 60:00}";
        }

        const float MinSpeed = 0.25f;
        const float MaxSpeed = 64f;
    }
}
