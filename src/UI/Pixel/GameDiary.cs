using System;
using System.Collections.Generic;
using System.Globalization;
using Saving;
using UnityEngine;

namespace UI.Pixel
{
    // The diary, over the saves: each page a save, a picture of where you stood, the hour it
    // happened at and how long you'd been playing. Reading one on takes you back to it; what was
    // done since then goes, which is the whole cost.
    sealed class GameDiary : DiaryChapter
    {
        readonly List<SaveInfo> _saves = new List<SaveInfo>();
        string _chosenSlot;                                   // found again after the listing is redone
        readonly Dictionary<string, (Color32[] px, int w, int h)> _pictures = new Dictionary<string, (Color32[] px, int w, int h)>();
        /// <summary>
        /// Negative means the listing is stale, and Gather will redo it. The time Gather stamps is
        /// only tested for its sign.
        /// </summary>
        float _listedAt = -10f;

        public GameDiary()
        {
            Choose = i => { Chosen = i; _chosenSlot = i >= 0 && i < _saves.Count ? _saves[i].Slot : null; AskingLoad = AskingTear = false; };
            Write = () => { var s = Saves.Write(null, out var why); Said = s != null ? "Written." : why; _chosenSlot = s?.Slot; AskingLoad = AskingTear = false; _listedAt = -10f; };
            // When no one is in the world, nothing is lost, so one press loads. Otherwise the
            // first press only asks and the second loads.
            Load = i => { AskingTear = false; if (Reading) AskingLoad = true; if (!AskingLoad) { AskingLoad = true; return; } AskingLoad = false;
                if (i < 0 || i >= _saves.Count || !Saves.Load(_saves[i])) Said = "That entry could not be read."; };
            // Tearing always takes two presses.
            Tear = i => { AskingLoad = false; if (!AskingTear) { AskingTear = true; return; } AskingTear = false;
                // Clearing the slot lets Gather fall back to the first entry.
                if (i < 0 || i >= _saves.Count) return; Saves.Delete(_saves[i]); Said = "Torn out."; _chosenSlot = null; _listedAt = -10f; };
        }

        public override void Opened() { base.Opened(); _listedAt = -10f; }

        public override void Gather()
        {
            Reading = JournalGame.Player == null;
            WriteWhy = Saves.WhyNotWrite();
            // Ink only counts where an item with that name exists
            Ink = Content.Item("item/Ink") != null ? Saves.Ink : -1;
            if (_listedAt >= 0) return;
            _listedAt = Time.unscaledTime;
            _saves.Clear();
            _saves.AddRange(Saves.List());
            Entries.Clear();
            foreach (var save in _saves) Entries.Add(ViewOf(save));
            // Indices shift when saves come and go, so the choice is found again by slot. If the
            // slot is gone, the first entry is chosen.
            Chosen = _chosenSlot != null ? _saves.FindIndex(s => s.Slot == _chosenSlot) : -1;
            if (Chosen < 0 && Entries.Count > 0) { Chosen = 0; _chosenSlot = _saves[0].Slot; }
        }

        DiaryEntryView ViewOf(SaveInfo save)
        {
            // Keyed by folder and save time, so a save written again into the same folder gets its
            // new picture, not the old one.
            var key = save.Folder + save.SavedAt.Ticks;
            if (!_pictures.TryGetValue(key, out var pic))
            {
                var px = SavePicture.Read(save, out var w, out var h);
                _pictures[key] = pic = (px, w, h);
            }
            var played = TimeSpan.FromSeconds(save.PlayTime);
            return new DiaryEntryView
            {
                Title = save.Clock != null ? string.Format("Day {0}, {1}", save.Day + 1, save.Clock) : save.Slot,
                Entry = save.Entry ?? save.Place,
                Written = save.SavedAt.ToString("d MMMM yyyy, HH:mm", CultureInfo.InvariantCulture)
                        + string.Format("  -  played {0}:{1:00}", (int)played.TotalHours, played.Minutes),
                Tag = save.Rest ? "Slept" : save.Auto ? "Remembered" : null,
                Px = pic.px, PxW = pic.w, PxH = pic.h,
            };
        }
    }
}
