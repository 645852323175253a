using System.Collections;
using UI.Pixel;
using UnityEngine;
using UnityEngine.UI;

namespace Story
{
    /// <summary>
    /// <para>
    ///     The screen's fade and letterbox bars: one coroutine, a duration, done.
    /// </para>
    /// <para>
    ///     Both draw on their own canvas above everything else. The overlay sits below the
    ///     loading screen while that is up. Unscaled time: an open pause menu holds a fade or
    ///     the bars where they are.
    /// </para>
    /// <para>
    ///     Reach the one overlay as <c>ScreenOverlay.Instance</c>:
    /// </para>
    /// <para>
    ///     <c>ScreenOverlay.Instance.Fade(Color.black, 1, 0.5f);</c><br/>
    ///     <c>ScreenOverlay.Instance.Letterbox(0.12f, 0.5f);</c>
    /// </para>
    /// </summary>
    public class ScreenOverlay : MonoBehaviour
    {
        static ScreenOverlay _instance;

        /// <summary>
        /// Order keeps the overlay above ordinary canvases; UnderLoading is the order used while
        /// the loading screen is up, so that screen stays on top. BarsOrder is how far above Order
        /// the nested bars canvas sorts.
        /// </summary>
        const int Order = 30000, UnderLoading = 499, BarsOrder = 10;

        Canvas _canvas, _barsCanvas;
        Image _fade;
        RectTransform _top, _bottom;
        Coroutine _fading, _bars;
        float _barSize, _barsTo;

        /// <summary>
        ///     The overlay - created on first use.
        /// </summary>
        public static ScreenOverlay Instance
        {
            get
            {
                // Unity's null check also catches a destroyed overlay (the built object is not
                // kept across scene loads here), so the next use builds a fresh one.
                if (_instance == null)
                    _instance = Build();

                return _instance;
            }
        }

        /// <summary>
        ///     How dark the screen is right now - 0 clear, 1 black.
        /// </summary>
        public float FadeAlpha => _fade.color.a;

        /// <summary>
        ///     Whether the screen is letterboxed right now, or letterboxing.
        /// </summary>
        public static bool Barred => _instance != null && _instance._barsTo > 0;

        /// <summary>
        ///     Set the fade to a colour and alpha with no road to it, cancelling a fade in flight.
        /// </summary>
        public void SetNow(Color color, float alpha)
        {
            // A fade still in flight would otherwise overwrite this colour on its next frame.
            if (_fading != null) StopCoroutine(_fading);

            _fading = null;

            color.a = alpha;

            _fade.color = color;
            _fade.enabled = alpha > 0;
        }

        /// <summary>
        /// Zero while the pause menu is open, so a fade or the bars make no progress. Unscaled, so
        /// a time scale of 0 does not freeze them.
        /// </summary>
        static float Step => PauseMenu.IsOpen ? 0 : Time.unscaledDeltaTime;

        void Update()
        {
            // Behind the loading screen while it is up.
            _canvas.sortingOrder = LoadingScreen.IsUp ? UnderLoading : Order;
            _barsCanvas.sortingOrder = LoadingScreen.IsUp ? UnderLoading : Order + BarsOrder;
        }

        /// <summary>
        ///     Fade to a colour and alpha over a duration, starting from wherever it is now.
        /// </summary>
        public Coroutine Fade(Color color, float alpha, float duration)
        {
            if (_fading != null) StopCoroutine(_fading);

            return _fading = StartCoroutine(FadeRoutine(color, alpha, duration));
        }

        /// <summary>
        ///     Letterbox to a size - the share of the screen each bar takes, 0 to 0.5 - over a
        ///     duration. 0 uncovers it.
        /// </summary>
        public Coroutine Letterbox(float size, float duration)
        {
            if (_bars != null) StopCoroutine(_bars);

            // Stored before the routine starts, so Barred reads true for the whole slide-in and
            // false as soon as an uncover starts. The clamp keeps the two bars from crossing the
            // middle.
            _barsTo = Mathf.Clamp(size, 0, 0.5f);

            return _bars = StartCoroutine(BarsRoutine(_barsTo, duration));
        }

        IEnumerator FadeRoutine(Color color, float alpha, float duration)
        {
            float from = _fade.color.a;

            // The new colour takes the current alpha, so the hue changes at once and only the
            // alpha ramps.
            color.a = from;

            _fade.color = color;
            // Enabled first, so a fade up from a disabled, clear image is visible.
            _fade.enabled = true;

            // A duration of 0 or less skips the loop and snaps to the target. For example, fading
            // from 0 to 1 over 0.5 s gives alpha 0.5 at t = 0.25.
            for (float t = 0; t < duration; t += Step)
            {
                color.a = Mathf.Lerp(from, alpha, t / duration);

                _fade.color = color;

                yield return null;
            }

            color.a = alpha;

            _fade.color = color;
            // Fully clear means disabled, so a clear image is not drawn at all.
            _fade.enabled = alpha > 0;

            _fading = null;
        }

        IEnumerator BarsRoutine(float size, float duration)
        {
            // Starts from the current size, so a letterbox that interrupts another goes on from
            // wherever the bars are.
            float from = _barSize;

            for (float t = 0; t < duration; t += Step)
            {
                // SmoothStep eases in and out. From 0 to 0.12, the halfway point is still 0.06.
                SetBars(Mathf.SmoothStep(from, size, t / duration));

                yield return null;
            }

            SetBars(size);

            _bars = null;
        }

        void SetBars(float size)
        {
            _barSize = size;

            // Each bar spans from its screen edge inward. Size 0.12 puts the top bar from 0.88 to
            // 1 and the bottom bar from 0 to 0.12.
            _top.anchorMin = new(0, 1 - size);
            _bottom.anchorMax = new(1, size);

            _top.gameObject.SetActive(size > 0);
            _bottom.gameObject.SetActive(size > 0);
        }

        // -----------------------------------------------------------------------------------------

        static ScreenOverlay Build()
        {
            GameObject gameObject = new("Story Screen Overlay");

            // Its own canvas over everything; the bars get a nested canvas sorted a step higher.
            Canvas canvas = gameObject.AddComponent<Canvas>();

            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = LoadingScreen.IsUp ? UnderLoading : Order;

            ScreenOverlay overlay = gameObject.AddComponent<ScreenOverlay>();

            overlay._canvas = canvas;

            GameObject barsGameObject = new("Bars", typeof(RectTransform));

            barsGameObject.transform.SetParent(gameObject.transform, false);

            RectTransform barsRect = (RectTransform)barsGameObject.transform;

            barsRect.anchorMin = Vector2.zero;
            barsRect.anchorMax = Vector2.one;
            barsRect.offsetMin = barsRect.offsetMax = Vector2.zero;

            Canvas barsCanvas = barsGameObject.AddComponent<Canvas>();

            barsCanvas.overrideSorting = true;
            barsCanvas.sortingOrder = LoadingScreen.IsUp ? UnderLoading : Order + BarsOrder;

            overlay._barsCanvas = barsCanvas;

            overlay._top = Panel(barsGameObject.transform, "Top Bar", new(0, 1), Vector2.one);
            overlay._bottom = Panel(barsGameObject.transform, "Bottom Bar", Vector2.zero, new(1, 0));

            overlay._fade = Panel(gameObject.transform, "Fade", Vector2.zero, Vector2.one).GetComponent<Image>();

            overlay._fade.color = new(0, 0, 0, 0);
            overlay._fade.enabled = false;

            // Sets the starting size to 0 and hides both bars.
            overlay.SetBars(0);

            return overlay;
        }

        static RectTransform Panel(Transform parent, string name, Vector2 min, Vector2 max)
        {
            GameObject gameObject = new(name, typeof(RectTransform), typeof(Image));

            gameObject.transform.SetParent(parent, false);

            RectTransform rect = (RectTransform)gameObject.transform;

            rect.anchorMin = min;
            rect.anchorMax = max;
            rect.offsetMin = rect.offsetMax = Vector2.zero;

            Image image = gameObject.GetComponent<Image>();

            image.color = Color.black;
            // Not a raycast target, so even a black screen does not swallow clicks meant for the
            // UI beneath it.
            image.raycastTarget = false;

            return rect;
        }
    }
}
