using Games;
using UI.Pixel;
using UnityEngine;

namespace RP.Forging
{
    public sealed partial class ForgeBoard
    {
        /// <summary>
        /// The player's hands, once a frame: the aim, the held blow, the bellows, the fire, the
        /// quench, the plunge and the two holds. A pointer on a footer chip does what the chip says.
        /// </summary>
        private void Hands(in GameInput input)
        {
            _mouse = input.Mouse;
            _hints.Mouse = input.Mouse;
            // Moving the mouse hands the aim to it; a steer or one of the forge's keys hands it back
            // to the keys, from the column the mouse left it on.
            if (!Caps.Pad && input.Mouse.x >= 0 && input.MouseMoved) _mouseMode = true;
            if (_mouseMode && (Mathf.Abs(input.Steer) > 0.3f || input.Pressed(KeyKeys) && !input.MouseHeld))
            {
                _mouseMode = false;
                _keyColumn = _column;
            }
            bool inScene = input.Mouse.x >= 0 && input.Mouse.y < 180;
            string word = inScene ? null : _hints.At(input.Mouse);
            if (_leave.Step(input.Held(GameKey.Escape) || input.MouseHeld && word == AsideWord, _dt)) { Abort(); return; }

            if (!_mouseMode) Steer(in input);
            else if (inScene) _column = ForgeArt.ColumnUnder(_sim, input.Mouse.x);

            bool shaping = _sim.Stage == ForgeStage.Shaping, quench = _sim.Stage == ForgeStage.Quench;
            bool onHearth = inScene && input.Mouse.x < ForgeArt.Water.x && ForgeArt.Hearth.Contains(input.Mouse);
            if ((shaping || quench) && (input.Pressed(GameKey.F | GameKey.UseItem)
                                        || input.Click && (onHearth || word == FireWord || word == OutWord)))
            {
                _charge = -1f;
                Send(ForgeCommand.Fire(!_sim.InFire));
            }
            // The bellows blow while held, and the change is all that is sent.
            bool blow = (shaping || quench) && (input.Held(GameKey.MouseRight | GameKey.Shift) || input.MouseHeld && word == BellowsWord);
            if (blow != _bellowsSent)
            {
                _bellowsSent = blow;
                Send(ForgeCommand.Bellows(blow));
            }

            // The blow charges while held and falls when let go. A press still down from before
            // the board opened, or from a blow the arm gave out on, must be let go first.
            bool hammer = shaping && (input.Holding || input.MouseHeld && inScene && !onHearth);
            if (!hammer)
            {
                if (_charge >= 0f) Release();
                _armed = true;
            }
            else if (_armed && !_sim.InFire)
            {
                _charge = _charge < 0f ? 0f : _charge + _dt;
                if (ChargeMs >= _sim.Config.MaxChargeMs) { Release(); _armed = false; }
            }
            if (_finish.Step(shaping && (input.Held(GameKey.Enter | GameKey.PadNorth) || input.MouseHeld && word == DoneWord), _dt))
            {
                _charge = -1f;
                Send(ForgeCommand.Finish());
            }

            if (quench)
            {
                bool oil = input.Pressed(GameKey.Two) || input.Click && (word == OilWord || _sim.HasOil && ForgeArt.Oil.Contains(input.Mouse));
                if (oil || input.Pressed(GameKey.One) || input.Click && (word == WaterWord || ForgeArt.Water.Contains(input.Mouse)))
                    Send(ForgeCommand.Quench(oil));
            }
            else if (_sim.Stage == ForgeStage.Temper
                     && (input.Pressed(GameKey.Space | GameKey.PadSouth) || input.Click && (inScene || word == PlungeWord)))
                Send(ForgeCommand.Plunge());
        }

        /// <summary>
        /// Turns what the sim did since the last frame into sounds, flashes, sparks, steam and the
        /// hammer's rebound, then clears the events.
        /// </summary>
        private void Heard()
        {
            foreach (ForgeEvent e in _sim.Events)
            {
                switch (e.Kind)
                {
                    case ForgeEventKind.InFire:
                        Cues.Add("World/Drop/Metal", 0.3f, 0.8f);
                        break;
                    case ForgeEventKind.OutOfFire:
                        Cues.Add("World/Drop/Metal", 0.35f, 0.95f);
                        break;
                    case ForgeEventKind.Colour:
                        // A tone on each change of band, higher the hotter.
                        Cues.Add("World/Coins/Clink", 0.18f, 0.7f + 0.12f * e.A);
                        break;
                    case ForgeEventKind.Strike:
                        Struck(in e);
                        break;
                    case ForgeEventKind.Wild:
                        _impactTilt = e.B;
                        Flash("Wild - it landed off the mark");
                        Shake(0.15f, 2f);
                        break;
                    case ForgeEventKind.TooCold:
                        Flash("Too cold to move - back into the fire");
                        Cues.Add("World/Drop/Metal", 0.4f, 0.6f);
                        break;
                    case ForgeEventKind.Crack:
                        Flash("It cracked!", 2.5f);
                        Cues.Add("World/Wood/Crack", 0.7f, 1.6f);
                        Shake(0.25f, 2f);
                        break;
                    case ForgeEventKind.ThinSpot:
                        Flash(_sim.IsDish ? "Raised too far there" : "Too thin there");
                        break;
                    case ForgeEventKind.WorkHardened:
                        Flash("Work-hardened - heat it to anneal", 3f);
                        break;
                    case ForgeEventKind.Annealed:
                        Flash("Annealed - soft again");
                        Cues.Add("World/Coins/Clink", 0.25f, 1.2f);
                        break;
                    case ForgeEventKind.Burn:
                        Flash("Burning! Take it out", 2.5f);
                        Cues.Add("World/Torch/Out", 0.5f, 1.4f);
                        break;
                    case ForgeEventKind.Quenched:
                        Steam();
                        Cues.Add("World/Torch/Out", 0.9f, 0.8f);
                        Shake(0.2f, 1f);
                        Flash(e.A == 1 ? "Too cold for the quench - it stays soft"
                            : e.A == 2 ? "It cracked in the quench!"
                            : e.B == 1 ? "Hardened - but too hot, the grain is coarse" : "Hardened - now draw the temper", 3f);
                        break;
                    case ForgeEventKind.TemperColour:
                        Cues.Add("World/Coins/Clink", 0.15f, 1f + 0.08f * e.A);
                        break;
                    case ForgeEventKind.Plunged:
                        Steam();
                        Cues.Add("World/Torch/Out", 0.6f, 1.2f);
                        break;
                    case ForgeEventKind.Denied:
                        // Only the quench is refused for a reason the player can act on.
                        if (e.A == (int)ForgeCommandKind.Quench) Flash("There is no oil here");
                        break;
                    case ForgeEventKind.Done:
                        Cues.Add(e.A > 0 ? "World/Weapon/Draw" : "World/Drop/Metal", 0.6f, 1f);
                        break;
                }
            }
            _sim.Events.Clear();
        }

        // A blow landed: the head drops on its column, the face flashes, sparks and scale fly.
        private void Struck(in ForgeEvent e)
        {
            float force = e.B / 1000f;
            _impactFrom = _theta;
            _impactT = 0f; _impactCol = e.Column; _impactForce = force; _impactTilt = 0;
            _contactT = 0f; _contactForce = force;
            _contactX = ForgeArt.ColumnX(_sim, e.Column);
            _contactHalf = ForgeTools.Hammer.FaceHalf;
            Burst(Mathf.RoundToInt(_contactX), ForgeArt.SurfaceAt(_sim, e.Column), _contactHalf, e.A, force);
            Cues.Add("World/Work/Anvil", 0.3f + 0.45f * Mathf.Min(1f, force), e.A > 900 ? 0.85f : 1.1f);
            if (force >= 0.95f) Shake(0.08f, 1.5f);
        }

        // Steam rises over the vessel the last quench went into.
        private void Steam()
        {
            bool oil = false;
            for (int i = _sim.Log.Count - 1; i >= 0; i--)
                if (_sim.Log[i].Kind == ForgeCommandKind.Quench) { oil = _sim.Log[i].A != 0; break; }
            RectInt v = oil ? ForgeArt.OilPot : ForgeArt.WaterTub;
            _steamAt = new Vector2Int(v.x + v.width / 2, v.y);
            _steamT = 0f;
        }

        /// <summary>
        /// At the quench the water tub and the oil pot carry their keys, and a ring that blinks
        /// while the heat is right for them, held steady under the pointer.
        /// </summary>
        private void Vessels(PixelPaint p)
        {
            if (_sim.Stage != ForgeStage.Quench) return;
            Vessel(p, ForgeArt.Water, ForgeArt.WaterTub, Caps.Water, WaterWord);
            if (_sim.HasOil) Vessel(p, ForgeArt.Oil, ForgeArt.OilPot, Caps.Oil, OilWord);
        }

        private void Vessel(PixelPaint p, RectInt area, RectInt body, string cap, string word)
        {
            double lo, hi;
            _sim.Config.QuenchRange(_sim.Skill, out lo, out hi);
            bool hover = area.Contains(_mouse);
            if (hover || _sim.Heat >= lo && _sim.Heat <= hi && ((int)(_t * 4f) & 1) == 0)
                p.Frame(body.x - 2, body.y - 2, body.width + 4, body.height + 3, hover ? ForgeArt.Brass : ForgeArt.Good);
            Tag(p, cap, word, area.x + area.width / 2, area.y + 4);
        }
    }
}
