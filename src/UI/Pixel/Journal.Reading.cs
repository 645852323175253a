using UnityEngine;

namespace UI.Pixel
{
    public partial class Journal
    {
        /// <summary>
        /// The book open in front of you, each frame: its key or Back shuts it (unless the
        /// chapter takes Back for itself), a page on its way over keeps turning, something picked
        /// up is carried, a bookmark or the chapter keys turn to another chapter, a click on a
        /// page does what was clicked and pressing on something that can be picked up starts
        /// carrying it. The pages are repainted when the cursor moves, and a few times a second.
        /// </summary>
        private void Reading (float dt)
        {
            Vector2Int mouse = Mouse;
            bool moved = mouse != _mouseWas;
            _mouseWas = mouse;
            Chapter chapter = _chapters[_chapter];

            if (_layerFrom >= 0) TakeBack();
            if (Pressed() || MenuInput.Back && !chapter.Back())
            {
                Close();
                return;
            }
            if (_turning)
            {
                Turning(mouse, dt);
                return;
            }
            if (Carrying(mouse, moved, dt)) return;

            int asked = Asked(mouse);
            if (asked >= 0)
            {
                TurnTo(asked);
                return;
            }

            bool repaint = chapter.Listen();
            Sheet on = mouse.x <= 330 ? _shownLeft : _shownRight;
            Vector2Int onPaper = mouse - new Vector2Int(on.Left ? 7 : 331, 0);
            if (Core.Pointer.Down(0))
            {
                // Something that can be picked up is only carried once it moves; let go where it
                // was, it is a click (Carrying hands the release back).
                foreach (Grip grip in on.Grips)
                {
                    if (!grip.Rect.Contains(onPaper)) continue;
                    _dragFrom = grip.Id;
                    _dragStart = mouse;
                    _dragging = false;
                    _dragIcon = grip.Icon;
                    _dragTurn = grip.Turn;
                    break;
                }
                if (_dragFrom == int.MinValue && Click(on, onPaper)) repaint = true;
            }
            else if (Core.Pointer.Up(0) && _dragFrom == int.MinValue && on.Grips.Exists(g => g.Rect.Contains(onPaper)))
            {
                // A press on something that can be picked up, let go without carrying it.
                if (Click(on, onPaper)) repaint = true;
            }

            _repaintAt -= dt;
            if (repaint || moved || _repaintAt <= 0f)
            {
                bool periodic = _repaintAt <= 0f || repaint;
                _repaintAt = 0.25f;
                Paint(_chapter, _shownLeft, _shownRight, mouse, periodic);
                Tabs(mouse);
            }
            if (OverTabs(mouse) || on.Hits.Exists(h => h.Rect.Contains(onPaper))) Cursors.Want(CursorArt.Kind.Hand);
            else if (on.Grips.Exists(g => g.Rect.Contains(onPaper))) Cursors.Want(CursorArt.Kind.Grab);
        }

        /// <summary>Does the topmost thing clicked at on the sheet; true when there was one.</summary>
        private static bool Click (Sheet sheet, Vector2Int at)
        {
            for (int i = sheet.Hits.Count - 1; i >= 0; i--)
            {
                Hit hit = sheet.Hits[i];
                if (!hit.Rect.Contains(at) || hit.Click == null) continue;
                hit.Click();
                Audio.GameSounds.UI("UI/Paper/Write", 0.3f);
                return true;
            }
            return false;
        }
    }
}
