using System;
using Core;
using Net;
using Net.Chat;
using Net.Session;
using Net.Wire;
using UI.Pixel;
using UnityEngine;

namespace UI.Pixel
{
    // The in-game link status pip at the top right. Hovering it shows the link's words or, for the host, how many
    // are playing; when nothing has been heard for a while a bar below the HUD says the server is not answering.
    public sealed class NetPip : MonoBehaviour
    {
        private const int Order = 21;
        private readonly NetQuality _quality = new NetQuality();

        private PixelSurface _surface;

        private void Awake()
        {
            _surface = new PixelSurface("Net Pip", Order, transform);
        }

        private void OnDestroy() => _surface?.Destroy();

        private void Update()
        {
            INetHub hub = NetHub.Impl;
            // Hidden unless a hub exists, chat is live, the HUD is shown and the pause menu is
            // closed.
            if (hub == null || !ChatNet.Live || !NetScreens.HudShown || PauseMenu.IsOpen)
            {
                _surface.Hide();
                return;
            }

            bool host = hub.IsServer;
            NetQuality.Grade grade;
            if (host)
            {
                // The host has no link of its own to rate.
                grade = NetQuality.Grade.Good;
            }
            else
            {
                SessionClient client = NetSession.Runner?.Client;
                // With no client, MessagesIn stays 0; the count never changes, so after
                // SilentAfter the grade turns Silent. Real time keeps the silence clock running
                // when the time scale changes.
                grade = _quality.Step(hub.RttMs(0), client?.Stats.MessagesIn ?? 0,
                    Time.realtimeSinceStartupAsDouble);
            }

            Vector2Int size = _surface.Size;
            // 24 rows under the HUD's top fit the silence bar (from hudTop + 4, 15 high).
            PixelPaint p = _surface.Begin(size.x, Hud.TopTaken + 24);
            Paint(p, size.x, Hud.TopTaken, grade, host,
                host ? Roster.All.Count : 0, _quality.RttMs, _quality.Silence,
                _surface.Mouse);
            _surface.Show(p);
        }

        // The pip, the hover's words, and the silence bar below the HUD's top.
        public static void Paint(PixelPaint p, int screenW, int hudTop, NetQuality.Grade grade, bool host, int playing, int rttMs, double silence, Vector2Int mouse)
        {
            int x = screenW - 112 - 12;
            const int y = 5;
            NetArt.Pip(p, x, y, grade);

            // The hover area reaches 3 px around the 5x5 pip.
            var pip = new RectInt(x - 3, y - 3, 11, 11);
            if (!MenuInput.Pad && pip.Contains(mouse))
            {
                string words = host ? Loc.F("Hosting - {0} playing", playing)
                    : Loc.T(NetQuality.Words(grade)) + (rttMs > 0 ? " - " + rttMs + " ms" : "");
                int w = PixelText.Width(words, PixelArt.Body) + 8;
                // The words sit 4 px left of the pip, kept at least 2 px from the screen's left
                // edge.
                int wordsX = Mathf.Max(2, x - w - 4);
                p.Slab(wordsX, y - 3, w, 13, NetArt.Night);
                PixelText.Draw(p, words, PixelArt.Body, wordsX + 4, y - 1, PixelUI.PaperLight);
            }

            if (grade == NetQuality.Grade.Silent)
            {
                // Seconds are floored: 2.9 s of silence reads "2 s".
                string line = Loc.F("The server is not answering ({0} s)...", Mathf.FloorToInt((float)silence));
                int w = PixelText.Width(line, PixelArt.Body) + 16;
                int lineY = hudTop + 4;
                p.Slab((screenW - w) / 2, lineY, w, 15, NetArt.Night);
                PixelText.Draw(p, line, PixelArt.Body, (screenW - w) / 2 + 8, lineY + 3, PixelUI.BloodLight);
            }
        }
    }
}
