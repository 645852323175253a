/*
 * Opens the sharpening minigame for a weapon and writes the result back when it ends. It runs
 * either as a whetstone session or at a bench. Begin builds a SharpeningGame from the weapon's
 * current edge state, wires sound and a completion handler, and hands the game to PixelGameHost.
 * The completion handler copies keenness, burn, metal and sharpness back, and for a whetstone
 * rolls whether the stone is used up. LiveCaps supplies control prompts and caches them until the
 * input device, pad kind or use-item key changes. WhetCaps holds the prompt text per device.
 */
using System;
using Games;
using Player;
using UI.Pixel;
using static UI.Pixel.MenuInput;
using Core;
using UnityEngine;
using RP.Boards;

namespace RP.Sharpening
{
    using Environment = System.Environment;
    public static class Honing
    {
        /// <summary>
        /// Chance, per finished whetstone session, that the callback reports the stone as used up.
        /// </summary>
        public const float StoneUseChance = 0.10f;

        public static bool Open(ProceduralWeapon weapon, Action<bool> stoneUsedUp = null)
        {
            return Begin(weapon, WhetMode.Whetstone, stoneUsedUp);
        }

        public static bool Grind(ProceduralWeapon weapon)
        {
            // Only the bench route also requires weapon.CanSharpen.
            return weapon != null && weapon.CanSharpen && Begin(weapon, WhetMode.Bench, null);
        }

        private static bool Begin(ProceduralWeapon weapon, WhetMode mode, Action<bool> stoneUsedUp)
        {
            // Refuses while any pixel game is already shown, so only one session runs at a time.
            if (weapon == null || !weapon.sharpenable || weapon.Blade == null || PixelGameHost.IsOpen)
            {
                return false;
            }

            // The seed is reused in the finish handler, so the stone roll belongs to this session.
            int seed = Environment.TickCount;
            var pickup = weapon.GetComponentInParent<Player.WeaponPickup>();
            // CapsFrom hands the game the method so it can refresh prompts when input changes;
            // Caps gives the starting set.
            SharpeningGame game =
                new(weapon.Blade, weapon.sharpness, weapon.edgeKeenness, weapon.edgeBurnt, seed, weapon.edgeQuality, 0, weapon.edgeMetal, mode,
                    pickup != null ? pickup.DisplayName : null) { Latency = Boards.Rhythm.Seconds, CapsFrom = LiveCaps, Caps = LiveCaps() };
            game.Cues.Play = (set, volume, pitch) => Audio.GameSounds.UI(set, volume, pitch);
            game.Finished += done =>
            {
                // A session that didn't work leaves the weapon untouched and skips the stone roll.
                if (!done.Sim.Worked)
                {
                    return;
                }

                // The weapon can be destroyed while the game is open; Unity's null comparison
                // catches that.
                if (weapon != null)
                {
                    weapon.edgeKeenness = done.Keen;
                    weapon.edgeBurnt = done.Burnt;
                    weapon.edgeMetal = done.Metal;
                    weapon.sharpness = done.Overall;
                }

                if (mode == WhetMode.Whetstone)
                {
                    Rng rng = new((ulong)seed ^ 356526UL);
                    // Always invoked for a whetstone session, with true or false, so the caller
                    // learns both outcomes.
                    stoneUsedUp?.Invoke(rng.Chance(StoneUseChance));
                }
            };
            PixelGameHost.Show(game);
            // Reports whether the host actually opened the game.
            return PixelGameHost.IsOpen;
        }

        /// <summary>
        /// Inputs and result of the last LiveCaps call, used to skip rebuilding prompts.
        /// </summary>
        private static WhetCaps _caps;
        private static Device _device;
        private static PadKind _kind;
        private static KeyCode _useItem;

        public static WhetCaps LiveCaps()
        {
            Device device = MenuInput.Last;
            PadKind kind = MenuInput.Kind;
            KeyCode useItem = Controls.Key(Control.UseItem);
            if (_caps != null && device == _device && kind == _kind && useItem == _useItem)
            {
                return _caps;
            }

            _device = device;
            _kind = kind;
            _useItem = useItem;
            _caps = WhetCaps.For(device, kind, Controls.KeyCap(useItem));
            return _caps;
        }
    }

    public sealed class WhetCaps
    {
        public string Stroke = "Space";
        public string Tilt = "W/S";
        public string Flip = "Q";
        public string Back = "Esc";
        public bool MouseTilt;
        public Device Device;

        public static WhetCaps Keyboard => new();

        /// <summary>
        /// The mouse tilts by movement and shows no tilt text; a pad uses glyphs for its kind. Any
        /// other device keeps the keyboard defaults except Flip, which shows the use-item key,
        /// falling back to Q when that is empty.
        /// </summary>
        public static WhetCaps For(Device device, PadKind kind = PadKind.Xbox, string useItem = "Q")
        {
            return device switch
            {
                Device.Mouse => new()
                {
                    Device = device,
                    Stroke = ButtonCap.Mouse(ButtonCap.MouseButton.Left),
                    Tilt = "",
                    MouseTilt = true,
                    Flip = ButtonCap.Mouse(ButtonCap.MouseButton.Right),
                    Back = "Esc",
                },

                Device.Pad => new()
                {
                    Device = device,
                    Stroke = ButtonCap.Of(PauseArt.Glyph.South, false, false, kind),
                    Tilt = ButtonCap.Of(PauseArt.Glyph.LeftStick, false, false, kind, ButtonCap.Mark.Move),
                    Flip = ButtonCap.Of(PauseArt.Glyph.West, false, false, kind),
                    Back = ButtonCap.Of(PauseArt.Glyph.East, false, false, kind),
                },

                _ => new()
                {
                    Device = device,
                    Flip = string.IsNullOrEmpty(useItem) ? "Q" : useItem
                }
            };
        }
    }

    public sealed class WhetSegment
    {
        public int Index;
        public int Turn;
        public int[] Pixels;
        public float U0;
        public float U1;
        public float U;
        public float V;
        public float CoarseAngle;
        public float FineAngle;
        public float Finish = 1f;
        public int Scratches;
        public int Honed;
    }
}
