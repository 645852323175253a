/*
 * Shows a modal HSV colour picker inside a UI Toolkit root, anchored at another element's top-left
 * corner, and keeps a session-wide list of recent colours. Show builds a full-cover veil holding a
 * box with a saturation/value square, a hue strip, a swatch with a hex field, and a row of recent
 * swatches; all the local functions and callbacks share the captured h, s and v. Dragging,
 * committing hex text or clicking a recent swatch changes h/s/v, and Moved then pushes the colour
 * to the swatch, the hex text and the pick callback. Removing the veil destroys the textures,
 * remembers the final colour and fires closed.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace Modding.Bench
{
    /// <summary>
    /// HSV picker for tints. Recent is per session.
    /// </summary>
    public static class BenchColour
    {
        /// <summary>
        /// Most recent first, shared by every picker opened in the session and capped at MostRecent
        /// entries.
        /// </summary>
        private static readonly List<Color32> Recent = new List<Color32>();
        private const int MostRecent = 16;

        /// <summary>
        /// Forces full alpha, drops any entry with the same RGB (alpha is ignored) so a colour is
        /// listed once, and puts it at the front; a colour already third moves to the front without
        /// the list growing.
        /// </summary>
        public static void Remember(Color32 c)
        {
            c.a = 255;
            Recent.RemoveAll(r => r.r == c.r && r.g == c.g && r.b == c.b);
            Recent.Insert(0, c);
            // At most one entry is added per call and the list never exceeds the cap, so removing
            // a single oldest entry is enough.
            if (Recent.Count > MostRecent)
            {
                Recent.RemoveAt(Recent.Count - 1);
            }
        }

        public static void Show(VisualElement root, VisualElement under, Color32 start, Action<Color32> pick, Action closed = null)
        {
            float h;
            float s;
            float v;
            // h, s and v start from the given colour and from then on are the state every closure
            // below reads and writes.
            Color.RGBToHSV(start, out h, out s, out v);

            VisualElement veil = new VisualElement();
            veil.AddToClassList("b-pop");
            veil.style.position = Position.Absolute;
            veil.style.left = veil.style.top = veil.style.right = veil.style.bottom = 0f;

            VisualElement box = BenchLook.Box("b-modal", "b-colourbox");
            box.style.position = Position.Absolute;
            box.style.minWidth = 0f;
            // Converts the anchor's world corner into the root's local space so the box's absolute
            // left/top line up with it.
            Vector2 p = root.WorldToLocal(under.worldBound.min);
            box.style.left = p.x;
            box.style.top = p.y;

            VisualElement plane = BenchLook.Box("row");
            plane.style.alignItems = Align.FlexStart;
            // Only 32x32; Redraw refills it on each hue change and bilinear filtering stretches it
            // to the 168 px square.
            Texture2D shadesTex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            Texture2D huesTex = new Texture2D(1, 64, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            // Row i gets hue i/63, and texture row 0 is the bottom, so hue rises upward, matching
            // the marker and drag mapping of (1 - h) from the top.
            for (int i = 0; i < 64; i++)
            {
                huesTex.SetPixel(0, i, Color.HSVToRGB(i / 63f, 1f, 1f));
            }
            huesTex.Apply(false);

            VisualElement shades = BenchLook.Box("b-shades");
            shades.style.width = 168f;
            shades.style.height = 168f;
            shades.style.backgroundImage = Background.FromTexture2D(shadesTex);
            VisualElement hues = BenchLook.Box("b-hues");
            hues.style.width = 16f;
            hues.style.height = 168f;
            hues.style.marginLeft = 8f;
            hues.style.backgroundImage = Background.FromTexture2D(huesTex);
            plane.Add(shades);
            plane.Add(hues);
            box.Add(plane);

            VisualElement readout = BenchLook.Box("row");
            readout.style.marginTop = 8f;
            VisualElement now = BenchLook.Box("b-swatch", "big");
            readout.Add(now);
            // Built with a do-nothing change callback; the real handling is registered further
            // down once the field is delayed.
            TextField hex = BenchLook.Field("", _ => { }, false, true);
            hex.AddToClassList("b-hex");
            readout.Add(hex);
            box.Add(readout);

            VisualElement recent = BenchLook.Box("b-presets");
            recent.style.flexWrap = Wrap.Wrap;
            recent.style.width = 192f;
            box.Add(recent);

            void Redraw()
            {
                Color32[] px = new Color32[32 * 32];
                for (int y = 0; y < 32; y++)
                {
                    for (int x = 0; x < 32; x++)
                    {
                        // x gives saturation and y gives value, with y 0 at the bottom, so (31,
                        // 31) is full saturation and value at the top right, matching the marker
                        // at (1 - v) of the height.
                        px[y * 32 + x] = Color.HSVToRGB(h, x / 31f, y / 31f);
                    }
                }
                shadesTex.SetPixels32(px);
                shadesTex.Apply(false);
                shades.MarkDirtyRepaint();
            }

            Color32 Current()
            {
                Color c = Color.HSVToRGB(h, s, v);
                // Rounds each channel to a byte; alpha is always 255.
                return new Color32((byte)Mathf.RoundToInt(c.r * 255f), (byte)Mathf.RoundToInt(c.g * 255f), (byte)Mathf.RoundToInt(c.b * 255f), 255);
            }

            // Drags pass false because the colour is remembered once on pointer release rather
            // than on every move.
            void Moved(bool remember)
            {
                Color32 c = Current();
                now.style.backgroundColor = (Color)c;
                hex.SetValueWithoutNotify(ColorUtility.ToHtmlStringRGB(c));
                shades.MarkDirtyRepaint();
                hues.MarkDirtyRepaint();
                pick(c);
                if (remember)
                {
                    Remember(c);
                }
            }

            shades.generateVisualContent += mgc =>
            {
                Painter2D p2 = mgc.painter2D;
                Rect b = shades.contentRect;
                Vector2 at = new Vector2(s * b.width, (1f - v) * b.height);
                p2.lineWidth = 2f;
                // Dark ring over bright shades and white over dark ones so the marker stays
                // visible.
                p2.strokeColor = v > 0.55f ? new Color(0.08f, 0.09f, 0.10f) : Color.white;
                p2.BeginPath();
                p2.Arc(at, 5f, 0f, 360f);
                p2.Stroke();
            };

            hues.generateVisualContent += mgc =>
            {
                Painter2D p2 = mgc.painter2D;
                Rect b = hues.contentRect;
                float at = (1f - h) * b.height;
                p2.lineWidth = 2f;
                p2.strokeColor = Color.white;
                p2.BeginPath();
                p2.MoveTo(new Vector2(-1f, at));
                p2.LineTo(new Vector2(b.width + 1f, at));
                p2.Stroke();
            };

            // Tracks one pointer id, with -1 meaning no drag; capturing it keeps move and up
            // events coming when the pointer leaves the element. Release remembers the colour and
            // rebuilds the recent row.
            void Drag(VisualElement on, Action<Vector2> moved)
            {
                int pointer = -1;
                on.RegisterCallback<PointerDownEvent>(e =>
                {
                    pointer = e.pointerId;
                    on.CapturePointer(pointer);
                    moved(e.localPosition);
                    e.StopPropagation();
                });
                on.RegisterCallback<PointerMoveEvent>(e =>
                {
                    if (pointer == e.pointerId)
                    {
                        moved(e.localPosition);
                    }
                });
                on.RegisterCallback<PointerUpEvent>(e =>
                {
                    if (pointer != e.pointerId)
                    {
                        return;
                    }
                    on.ReleasePointer(pointer);
                    pointer = -1;
                    Remember(Current());
                    RebuildPresets();
                });
            }

            Drag(shades, p3 =>
            {
                Rect b = shades.contentRect;
                // Max(1, size) avoids dividing by zero before layout; with width 168, x 84 gives s
                // 0.5 and y 42 gives v 0.75.
                s = Mathf.Clamp01(p3.x / Mathf.Max(1f, b.width));
                v = Mathf.Clamp01(1f - p3.y / Mathf.Max(1f, b.height));
                Moved(false);
            });
            Drag(hues, p4 =>
            {
                Rect b = hues.contentRect;
                h = Mathf.Clamp01(1f - p4.y / Mathf.Max(1f, b.height));
                // A hue change alters the whole square, so the texture is refilled before the
                // colour is reported.
                Redraw();
                Moved(false);
            });
            // Delayed, so the value changes only when the text is committed, not on each
            // keystroke.
            hex.isDelayed = true;
            hex.RegisterValueChangedCallback(e =>
            {
                string t = e.newValue.Trim();
                // Accepts text with or without a leading '#'; text that does not parse is ignored
                // and left in the field as typed.
                if (ColorUtility.TryParseHtmlString(t.StartsWith("#") ? t : "#" + t, out Color parsed))
                {
                    Color.RGBToHSV(parsed, out h, out s, out v);
                    Redraw();
                    Moved(true);
                    RebuildPresets();
                }
            });

            void RebuildPresets()
            {
                recent.Clear();
                foreach (Color32 one in Recent)
                {
                    VisualElement sw = BenchLook.Box("b-swatch");
                    sw.style.backgroundColor = (Color)one;
                    sw.tooltip = "#" + ColorUtility.ToHtmlStringRGB(one).ToLowerInvariant();
                    // Restores the preset without remembering it, so the recent order is unchanged
                    // until a later release, hex commit or close.
                    sw.RegisterCallback<ClickEvent>(_ =>
                    {
                        Color.RGBToHSV(one, out h, out s, out v);
                        Redraw();
                        Moved(false);
                    });
                    recent.Add(sw);
                }
            }

            void Close()
            {
                veil.RemoveFromHierarchy();
            }

            // Runs however the veil leaves its panel, not only through Close, so the textures are
            // destroyed and the last colour remembered in every case.
            veil.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                UnityEngine.Object.Destroy(shadesTex);
                UnityEngine.Object.Destroy(huesTex);
                Remember(Current());
                closed?.Invoke();
            });
            veil.RegisterCallback<PointerDownEvent>(e =>
            {
                // Only presses on the veil itself close the picker; presses inside the box have it
                // as target instead.
                if (e.target == veil)
                {
                    Close();
                }
            });
            box.RegisterCallback<KeyDownEvent>(e =>
            {
                // Enter closes the picker except when it comes from the hex field, where it
                // commits the typed value.
                if ((e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) && !(e.target is VisualElement ta && (ta == hex || hex.Contains(ta))))
                {
                    Close();
                }
            });
            // After each layout, pulls the box back inside the root with a 4 px margin; Max(4)
            // keeps its top-left visible when it is larger than the root.
            box.RegisterCallback<GeometryChangedEvent>(_ =>
            {
                Rect l = box.layout;
                Rect c = root.contentRect;
                if (l.yMax > c.height - 4f)
                {
                    box.style.top = Mathf.Max(4f, c.height - 4f - l.height);
                }
                if (l.xMax > c.width - 4f)
                {
                    box.style.left = Mathf.Max(4f, c.width - 4f - l.width);
                }
            });

            // Initial paint; the hex text is set without notifying so opening the picker does not
            // call pick.
            Redraw();
            now.style.backgroundColor = (Color)start;
            hex.SetValueWithoutNotify(ColorUtility.ToHtmlStringRGB(start));
            RebuildPresets();

            veil.Add(box);
            root.Add(veil);
        }
    }
}
