/*
 * Draws the match kill feed in the top-right corner and, toggled by F6, a panel of network and
 * hit-claim figures. Update hides both surfaces outside an active arena, while the HUD is hidden
 * or while the pause menu is open. Otherwise it repaints at most 30 times a second, beginning each
 * surface, painting into it and showing it at a computed position. PaintFeed walks the runtime
 * feed newest first and hands each live entry to FeedRowAt. WeaponIcon resolves weapon names to
 * icons through the brawl kit and caches the answers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Firearms;
using Modes.Brawl;
using Net;
using Net.Combat;
using Net.Replication;
using Net.Wire;
using UnityEngine;
using Ray = UnityEngine.Ray;
using Weapon = Firearms.Firearm;

namespace UI.Pixel
{
    /// <summary>Match-only client overlay: the kill feed and, on F6, combat network diagnostics.</summary>
    public sealed class ArenaOverlay : MonoBehaviour
    {
        private PixelSurface _feed;
        private PixelSurface _diagnostics;
        private bool _open;
        private int _preset;
        private float _restoreAt;
        private float _paintAt;
        private string _test = "Unchanged network";

        private void Awake()
        {
            _feed = new PixelSurface("Arena kill feed", 22, transform);
            _diagnostics = new PixelSurface("Combat diagnostics", 23, transform);
        }

        private void OnDestroy()
        {
            _feed?.Destroy();
            _diagnostics?.Destroy();
        }


        private void Update()
        {
            if (!ArenaRuntime.Active || !NetScreens.HudShown || PauseMenu.IsOpen)
            {
                _feed.Hide();
                _diagnostics.Hide();
                return;
            }
            // Zeroing _paintAt forces a repaint this frame, so the panel opens or closes without
            // waiting for the throttle.
            if (NetScreens.WorldFree && NetScreens.Pressed(KeyCode.F6))
            {
                _open = !_open;
                _paintAt = 0f;
            }

            if (Time.unscaledTime >= _paintAt)
            {
                // Throttles repainting to one pass every 1/30 s.
                _paintAt = Time.unscaledTime + 1f / 30f;
                // The feed is at most 280 wide, and the x of Size.x - w - 8 keeps its right edge 8
                // pixels in from the surface edge.
                int w = Mathf.Min(280, _feed.Size.x - 16);
                var p = _feed.Begin(w, 90);
                PaintFeed(p, Time.unscaledTimeAsDouble);
                // Converts the clock's bottom from HUD units to this surface's units; the .01
                // floor keeps the division finite. The feed starts 6 below whichever is lower,
                // this row or the HUD's taken top.
                int row = Mathf.CeilToInt(Hud.ClockBottom * PixelUI.Scale / Mathf.Max(.01f, _feed.Scale));
                _feed.Show(p, _feed.Size.x - w - 8, Mathf.Max(Hud.TopTaken, row) + 6);

                if (_open)
                {
                    var client = ReplicationRuntime.Client;
                    int dw = Mathf.Min(330, _diagnostics.Size.x - 16);
                    var d = _diagnostics.Begin(dw, 192);
                    d.Slab(0, 0, dw, d.H, NetArt.Night, 1);
                    int y = 6;
                    Line(d, ref y, "COMBAT NETWORK  /  F6");
                    var clock = client?.Session.Clock;
                    Line(d, ref y, clock != null ? $"RTT {clock.RttMs:0} ms    Jitter {clock.JitterMs:0} ms" : "Local server");
                    Line(d, ref y, $"Server {ReplicationRuntime.TickHz} Hz   Frames {ArenaRuntime.ServerFps:0}/s");
                    Line(d, ref y, $"Server frame interval max {ArenaRuntime.ServerFrameMaxMs:0.0} ms");
                    Line(d, ref y,
                        ArenaRuntime.ServerWorkP95Ms > 0f
                            ? $"Server work avg/p95 {ArenaRuntime.ServerWorkAvgMs:0.0}/{ArenaRuntime.ServerWorkP95Ms:0.0} ms"
                            : "Server work avg/p95: --");
                    var h = ArenaRuntime.Contacts;
                    if (client != null)
                    {
                        var core = client.Core;
                        // Age is the tick gap in milliseconds: server tick 130 against header tick
                        // 127 at 30 Hz gives 3 * 1000 / 30 = 100 ms; the gap is floored at zero,
                        // and with no snapshot yet the age is 0.
                        double age = core.HasSnapshot
                            ? Math.Max(0, (ReplicationRuntime.ServerTickNow - core.LastHeader.ServerTick)
                                         * 1000.0 / ReplicationRuntime.TickHz)
                            : 0;
                        Line(d, ref y, $"Snapshot age {age:0} ms   Gaps {core.Delivery.GapPercent:0.0}%");
                        Line(d, ref y, $"Interpolation {core.DelayMs:0} ms  (buffer {core.BufferMs:0})");
                    }
                    else
                    {
                        Line(d, ref y, "Snapshot age --   Gaps --");
                        Line(d, ref y, "Interpolation --");
                    }
                    // The last refusal reason is appended only when at least one claim was
                    // refused.
                    Line(d, ref y, h.Sent == 0
                        ? "Claims: --"
                        : $"Claims {h.Sent}   Met {h.Judged}   Refused {h.Refused}"
                          + (h.Refused > 0 ? $" ({h.LastRefusal})" : ""));
                    var c = h.Last;
                    Line(d, ref y, !c.Answered
                        ? "Last claim: --"
                        : $"Last {Verdict(in c)}   word {c.VerdictMs:0} ms   wait {c.WaitedMs:0} ms");
                    Line(d, ref y, !c.Answered
                        ? "Contact age --   View age --"
                        : $"Contact age {c.ContactAgeMs:0} ms   View age {c.ViewAgeMs:0} ms");
                    // A negative average is read as no samples yet, and dashes are shown.
                    Line(d, ref y, h.AverageVerdictMs < 0f
                        ? "Avg word --"
                        : $"Avg word {h.AverageVerdictMs:0}  contact {h.AverageContactAgeMs:0}"
                          + $"  view {h.AverageViewAgeMs:0}  wait {h.AverageWaitedMs:0} ms");
                    Line(d, ref y, h.LastMs < 0f
                        ? "Contact -> confirmed hit: --"
                        : $"Contact -> hit est. {h.LastMs:0} ms   Avg {h.AverageMs:0}");
                    Line(d, ref y, "Gaps = missing snapshots; hit timing is sampled");
                    // The panel sits 8 from the left with its bottom 35 above the surface bottom,
                    // but never above y 8.
                    _diagnostics.Show(d, 8, Mathf.Max(8, _diagnostics.Size.y - d.H - 35));
                }
                else
                {
                    _diagnostics.Hide();
                }
            }
        }

        /// <summary>
        /// The same code is read through the refusal enum or the met enum, depending on the claim's
        /// outcome.
        /// </summary>
        private static string Verdict(in ContactBook.Claim c) =>
            c.Refused ? ((ContactRefusal)c.Code).ToString() : ((ContactMet)c.Code).ToString();

        /// <summary>
        /// Each line is trimmed to fit inside 6-pixel side margins, and y advances one 12-pixel
        /// row.
        /// </summary>
        private static void Line(PixelPaint p, ref int y, string text)
        {
            TypedText.DrawLine(p, TypedText.Fit(text, PixelArt.Body, p.W - 12), PixelArt.Body,
                6, y, PixelUI.PaperLight);
            y += 12;
        }

        private const int FeedWidth = 280;
        private const int FeedRow = 18;
        private const int FeedRows = 5;
        /// <summary>
        /// Seconds: a row lives 7 s, slides in over the first .18 s and fades over the last .6 s.
        /// </summary>
        private const double FeedFor = 7, FeedIn = .18, FeedOut = .6;

        public static void PaintFeed(PixelPaint p, double now)
        {
            string me = Roster.Local?.Name;
            // Newest first; expired entries are skipped without using a row, and rows stop when
            // the next 18 would pass the height. With height 90, rows fall at 0, 18, 36, 54 and
            // 72, which is five.
            for (int row = 0, i = ArenaRuntime.Feed.Count - 1;
                 i >= 0 && row + FeedRow <= p.H; i--)
            {
                var kill = ArenaRuntime.Feed[i];
                double age = now - kill.At;
                if (age > FeedFor) continue;
                // At age .09 the slide is .5, which pushes the row half its width plus 4 to the
                // right.
                float come = age < FeedIn ? 1f - (float)(age / FeedIn) : 0f;
                float go = age > FeedFor - FeedOut ? (float)((FeedFor - age) / FeedOut) : 1f;
                // An empty local name never highlights a row.
                bool byMe = !string.IsNullOrEmpty(me) && kill.Killer == me;
                bool mine = !string.IsNullOrEmpty(me) && kill.Victim == me;
                FeedRowAt(p, kill, row, come, go, byMe, mine);
                row += FeedRow;
            }
        }

        /// <summary>"Killer  icon  Victim". Environment deaths, and weapons the replicated
        /// name doesn't resolve, fall back to the plain pixel skull.</summary>
        private static void FeedRowAt(PixelPaint p, ArenaRuntime.Kill kill, int y,
                                      float slide, float fade, bool byMe, bool mine)
        {
            const int icon = 22, gap = 5, pad = 6, name = 10;
            // Each name gets half of what remains after the padding, the icon and the 10-pixel
            // reserve: width 280 gives (280-12-22-10)/2 = 118.
            int lane = (p.W - 2 * pad - icon - name) / 2;
            bool env = string.IsNullOrEmpty(kill.Killer);
            string a = env ? "" : TypedText.Fit(kill.Killer, PixelArt.Body, lane);
            string b = TypedText.Fit(kill.Victim, PixelArt.Body, lane);
            int wa = env ? 0 : PixelText.Width(a, PixelArt.Body), wb = PixelText.Width(b, PixelArt.Body);
            int width = pad + (env ? 0 : wa + gap) + icon + gap + wb + pad;
            // Rows are right-aligned; a slide of 1 shifts the row width+8 to the right, past the
            // right edge.
            int x = p.W - width + Mathf.RoundToInt(slide * (width + 8));
            var fill = Faded(new Color32(20, 14, 13, 220), fade);
            // A kill by the local player takes the gilt ring, the local player's death takes the
            // rubric ring, and other rows take the muted brown.
            var ring = Faded(byMe ? PopupArt.Gilt : mine
                ? PopupArt.Rubric
                : new Color32(90, 74, 64, 200), fade);
            p.Slab(x, y, width, 16, fill, 1);
            p.Frame(x, y, width, 16, ring, 1);
            // Rows that involve the local player get a one-pixel stripe inside the right edge.
            if (byMe || mine) p.Fill(x + width - 2, y + 2, 1, 12, ring);

            int tx = x + pad, ty = y + 4;
            if (!env)
            {
                TypedText.DrawLine(p, a, PixelArt.Body, tx, ty,
                    Faded(byMe ? PopupArt.GiltLight : PixelUI.PaperLight, fade));
                tx += wa + gap;
            }
            // Used for the skull path; WeaponIcon overwrites it whenever it is called.
            float tilt = -45f;
            var weapon = env ? null : WeaponIcon(kill.Weapon, out tilt);
            if (weapon != null)
                PixelDraw.Icon(p, weapon, tx, y + 1, icon, 14, fade < .5f, tilt);
            else
                Skull(p, tx + icon / 2 - 3, y + 4, Faded(env ? PixelUI.PaperLight : new Color32(200, 188, 168, 255), fade));
            tx += icon + gap;
            TypedText.DrawLine(p, b, PixelArt.Body, tx, ty,
                Faded(mine ? PopupArt.RubricLight : new Color32(216, 176, 160, 255), fade));
        }

        /// <summary>
        /// Only alpha is scaled, with fade clamped to [0,1].
        /// </summary>
        private static Color32 Faded(Color32 c, float fade) =>
            new Color32(c.r, c.g, c.b, (byte)(c.a * Mathf.Clamp01(fade)));

        /// <summary>
        /// Each '#' marks one blended pixel of a 7 by 8 mask.
        /// </summary>
        private static readonly string[] SkullArt =
        {
            ".#####.",
            "#######",
            "#.###.#",
            "#..#..#",
            "#######",
            ".##.##.",
            "..###..",
            "..#.#..",
        };

        private static void Skull(PixelPaint p, int x, int y, Color32 c)
        {
            for (int r = 0; r < SkullArt.Length; r++)
                for (int i = 0; i < SkullArt[r].Length; i++)
                    if (SkullArt[r][i] == '#') p.Blend(x + i, y + r, c);
        }

        /// <summary>
        /// Keyed by display name; failed lookups are cached as null, so unknown names are not
        /// searched again.
        /// </summary>
        private static readonly Dictionary<string, (PixelPaint Art, float Turn)> Icons = new();

        private static PixelPaint WeaponIcon(string name, out float turn)
        {
            turn = -45f;
            if (string.IsNullOrEmpty(name)) return null;
            if (Icons.TryGetValue(name, out var cached)) { turn = cached.Turn; return cached.Art; }

            PixelPaint art = default;
            // The search stops at the first pickup whose display name matches and yields a sprite.
            for (int i = 0; i < BrawlKit.Weapons.Length && art == null; i++)
            {
                var pickup = BrawlKit.PickupOf(i);
                if (pickup == null || pickup.DisplayName != name) continue;
                var sprite = BrawlKit.IconOf(i, out turn);
                art = sprite != null ? PixelUI.Pixels(sprite) : null;
            }
            Icons[name] = (art, turn);
            return art;
        }
    }
}
