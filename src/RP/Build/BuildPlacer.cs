using System;
using System.Collections.Generic;
using Core;
using Player;
using RP.Camp;
using UI.Pixel;
using UnityEngine;
using UnityEngine.UI;
using Work.Glue;

namespace RP.Build
{
    using Camera = UnityEngine.Camera;
    /// Aiming and putting down a structure: the build key opens it, Q/E or the wheel pick the
    /// kind, R turns one that joins, and a click puts it down where it is aimed.
    public sealed class BuildPlacer : MonoBehaviour
    {
        /// <summary>
        /// How far the aim point may sit from the player, in world units.
        /// </summary>
        public const float Reach = 3.5f;

        /// The order Q and E walk them.
        static readonly BuildKind[] Order = { BuildKind.LeanTo, BuildKind.Tent, BuildKind.Bedroll,
            BuildKind.Fence, BuildKind.Gate, BuildKind.DryingRack, BuildKind.ChoppingBlock,
            BuildKind.Workbench, BuildKind.Shed, BuildKind.SmokingRack, BuildKind.RenderingKettle,
            BuildKind.LimePit, BuildKind.FleshingBeam, BuildKind.TanningVat, BuildKind.TawingTub,
            BuildKind.GardenBed, BuildKind.ClayOven, BuildKind.BrewingVat, BuildKind.Quern };

        static BuildPlacer _placer;

        SpriteRenderer _ghost;
        int _pick;
        bool _on;
        bool _turned;
        string _why;
        float _checkIn;
        Vector2 _at;

        /// Whether placing is open.
        public static bool Placing { get { return _placer != null && _placer._on; } }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics() { _placer = null; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            // Nothing is placed without a view, so a headless run gets no placer.
            if (_placer != null || Headless.Active) return;
            GameObject go = new GameObject("Build Placer");
            DontDestroyOnLoad(go);
            _placer = go.AddComponent<BuildPlacer>();
        }

        /// <summary>
        /// _pick can go negative through Q. The double modulo keeps the index in range: with -1 and
        /// 19 kinds it gives (-1 + 19) % 19 = 18.
        /// </summary>
        BuildKind Kind { get { return Order[(_pick % Order.Length + Order.Length) % Order.Length]; } }

        void Update()
        {
            PlayerMovement me = Net.Roster.Local?.Body;
            if (!Builds.Active || me == null || !me.IsAlive) { Off(); return; }

            if (!_on)
            {
                if (Controls.Down(Control.Build)) On();
                return;
            }

            // The build key both opens and closes placing. Escape, right click and the pad's east
            // button also close it.
            if (Pointer.KeyDown(Controls.Key(Control.Build)) || Pointer.KeyDown(KeyCode.Escape)
                || Pointer.Down(1) || Pad.Down(Controls.PadKey(Control.Build)) || Pad.Down(PadButton.East))
            { Off(); return; }
            float wheel = Input.mouseScrollDelta.y;
            if (wheel < -0.1f || Pointer.KeyDown(KeyCode.E) || Pad.Down(PadButton.Right)) Step(1);
            else if (wheel > 0.1f || Pointer.KeyDown(KeyCode.Q) || Pad.Down(PadButton.Left)) Step(-1);
            /// R turns the kinds that join.
            if (Pointer.KeyDown(KeyCode.R) || Pad.Down(PadButton.North))
                if (BuildSpecs.Of(Kind).Joins) _turned = !_turned;

            Aim(me);
            // The placement check runs at most every 0.12 s of unscaled time. Step sets the timer
            // to zero so a new kind is checked on the next frame.
            if ((_checkIn -= Time.unscaledDeltaTime) <= 0f)
            {
                _checkIn = 0.12f;
                _why = Builds.CannotPlace(me, Kind, _at, _turned);
            }
            Tint();
            BuildMenu.Show(Kind, _why, me);

            /// A click over the list picks the line the cursor is on; anywhere else it puts
            /// the thing down.
            if (Pointer.Down(0) && BuildMenu.Over)
            {
                if (BuildMenu.Hovered(out BuildKind k))
                {
                    // A kind listed in the menu but absent from Order gives -1, and the click is
                    // ignored. Returning keeps the same click from also placing.
                    int at = Array.IndexOf(Order, k);
                    if (at >= 0) { _pick = at; Step(0); return; }
                }
            }
            else if (Pointer.Down(0) || Pad.Down(PadButton.South)) Put(me);
        }

        void On()
        {
            _on = true;
            Controls.Hush(this, true);
            if (_ghost == null)
            {
                GameObject go = new GameObject("Plan");
                go.transform.SetParent(transform, false);
                _ghost = go.AddComponent<SpriteRenderer>();
                _ghost.sortingLayerName = "Effects";
            }
            _ghost.enabled = true;
            Step(0);
        }

        void Off()
        {
            // Update calls Off every frame while building is unavailable. Without this guard Hush
            // and Hide would repeat every frame.
            if (!_on) return;
            _on = false;
            Controls.Hush(this, false);
            BuildMenu.Hide();
            if (_ghost != null) _ghost.enabled = false;
        }

        void OnDisable() { Off(); }

        void Step(int by)
        {
            _pick += by;
            BuildSpec s = BuildSpecs.Of(Kind);
            // The turn is dropped when the new kind does not join.
            _turned &= s.Joins;
            // Fences and gates have their own plan sprite. Every other kind shows its ordinary
            // sprite.
            Sprite pic = BuildArt.Of((Kind == BuildKind.Fence || Kind == BuildKind.Gate)
                ? "Plan" + Kind.ToString() : Kind.ToString());
            _ghost.sprite = pic;
            _checkIn = 0f;
        }

        /// What one of these costs, in words.
        public static string Costs(BuildSpec s)
        {
            List<string> parts = new List<string>();
            foreach ((string id, int n) in s.Cost) parts.Add(n + " " + CampOffers.NameOf(id).ToLowerInvariant());
            return string.Join(", ", parts);
        }

        void Aim(PlayerMovement me)
        {
            Camera cam = Camera.main;
            if (cam == null) return;
            Vector2 from = me.transform.position;
            /// The point is held within reach of where you stand. On the pad the stick drifts
            /// it and it is kept between frames; on the mouse it is the cursor.
            Vector2 off = MenuInput.Pad
                ? (_padOff = Vector2.ClampMagnitude(_padOff + Pad.Look * (4.2000003f * Time.unscaledDeltaTime),
                                                     Reach))
                : Vector2.ClampMagnitude((Vector2)cam.ScreenToWorldPoint(Pointer.At) - from, Reach);
            /// Snapped to a grid: a quarter for kinds that join, an eighth for the rest.
            float gridStep = BuildSpecs.Of(Kind).Joins ? 0.25f : 0.125f;
            // Rounded to the grid: x = 1.37 becomes 1.25 on the quarter grid and 1.375 on the
            // eighth grid.
            Vector2 raw = from + off;
            _at = new Vector2(Mathf.Round(raw.x / gridStep) * gridStep,
                              Mathf.Round(raw.y / gridStep) * gridStep);
            _ghost.transform.position = new Vector3(_at.x, _at.y, 0f);
            // Turned means rotated 90 degrees about the view axis.
            _ghost.transform.localRotation = _turned ? Quaternion.Euler(0f, 0f, 90f) : Quaternion.identity;
        }

        void Tint()
        {
            // Green when the last check allowed the spot, red when it refused it.
            _ghost.color = _why == null
                ? new Color(0.55f, 1f, 0.55f, 0.6f)
                : new Color(1f, 0.45f, 0.4f, 0.55f);
        }

        void Put(PlayerMovement me)
        {
            // This uses the last preview result, which can be up to 0.12 s old.
            if (_why != null) { ChoreTarget.Say(me, CampCodes.Words(_why)); return; }
            /// A guest asks the host to place it.
            if (Net.Authority.IsClient) Net.Items.BuildNet.AskPlace(Kind, _at, _turned);
            else
            {
                /// Refused on the final check, for a reason the last preview did not have.
                if (!Builds.Place(me, Kind, _at, _turned, out string why))
                    ChoreTarget.Say(me, CampCodes.Words(why));
            }
            // Placing closes after any attempt, including one refused on the final check.
            Off();
        }

        /// The pad's aim offset, kept between frames.
        Vector2 _padOff = new Vector2(0f, -1.5f);
    }
}
