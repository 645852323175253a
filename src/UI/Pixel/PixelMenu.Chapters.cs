using System;
using System.Collections.Generic;
using UnityEngine;
using Core;

namespace UI.Pixel
{
    /// A heading and the stats listed under it.
    public sealed class StatGroup
    {
        public readonly string Heading;
        public readonly List<StatView> Stats = new List<StatView>();

        public StatGroup(string heading) { Heading = heading; }

        /// <summary>
        /// Returns the row so the caller can adjust it after adding. A fill of -1 is the default, a
        /// null colour falls back to PixelUI.Ink, and a positive or negative sign tints the number
        /// moss or blood when the card is drawn.
        /// </summary>
        public StatView Add(string name, string value, float fill = -1, Color32? colour = null, int sign = 0)
        {
            var row = new StatView { Name = name, Value = value, Fill = fill, Colour = colour ?? PixelUI.Ink, Sign = sign };
            Stats.Add(row);
            return row;
        }
    }

    /// One choice at the foot of a card. The chapter decides what it means.
    public sealed class Deed
    {
        public string Label;
        public Action Do;
        public bool Enabled = true;
    }

    /// What a card says about the thing itself: words, groups of numbers,
    /// and whatever deeds it offers. `ItemCard.Draw` lays it out.
    public class CardView
    {
        public string Name;
        public string Description;
        public PixelPaint Icon;
        public float Turn;
        public readonly List<string> Badges = new List<string>();
        public readonly List<StatGroup> Groups = new List<StatGroup>();
        /// Combos this piece is part of, already said in words.
        public readonly List<string> Combos = new List<string>();
        public readonly List<string> Notes = new List<string>();
        public readonly List<Deed> Deeds = new List<Deed>();
    }

    public sealed class ItemView : CardView
    {
        public string Kind;
        public int Count;
        public bool Ghost;
        public bool Dimmed;
        /// 1 Consumables, 2 Quest, 3 Other.
        public int Group;
    }

    public sealed class GearView : CardView
    {
        public EquipmentChapter.Place Place;
        public string Layer;
        public string Key;
        public bool InHand;
        public string Tally;
    }

    public sealed class QuiverView
    {
        public int Slot;
        public string Name;
        public PixelPaint Icon;
        public float Turn;
        public int Count;
        public int Capacity;
        public readonly List<KindView> Kinds = new List<KindView>();
    }

    public sealed class KindView
    {
        public string Name;
        public PixelPaint Icon;
        public int Count;
    }

    /// A goal as the sheet shows it, already in words.
    public sealed class ObjectiveView
    {
        public string Text;
        public int Done;
        public int Needed;
        public bool Optional;
    }

    /// A quest already said in words for the reader.
    public sealed class QuestView
    {
        public string Title;
        public string Description;
        public string Stage;
        public string StageText;
        public string Key;
        public bool Finished;
        public bool Failed;
        public readonly List<ObjectiveView> Objectives = new List<ObjectiveView>();
        public int Colour = -1;
        public readonly List<string> Behind = new List<string>();

        /// The line to read next: the first goal left open, required ones
        /// ahead of the rest, and failing that the stage itself.
        public string Next
        {
            get
            {
                // A goal counts as open only while Done is below Needed, so 3 of 3 or 4 of 3 is
                // closed. With no goals at all, or none open, Stage is returned.
                var next = Objectives.Find(o => o.Done < o.Needed && !o.Optional) ?? Objectives.Find(o => o.Done < o.Needed);
                return next?.Text ?? Stage;
            }
        }
    }

    /// One page of the menu: a tab, a left pane and a right pane.
    public abstract partial class Chapter
    {
        public static bool Pointing;
        /// <summary>
        /// Equal to int.MinValue + 1. As a drop target it falls below the quiver band but fails its
        /// range test. -1000 minus this is 2147482647, which fits in an int and is never below a
        /// quiver count.
        /// </summary>
        public const int Off = -2147483647;

        public abstract string Name { get; }
        public abstract RectInt Tab { get; }
        public abstract void Left(Pen pen);
        public abstract void Right(Pen pen);
        public virtual void Gather() { }
        public virtual bool Listen() { return false; }
        public virtual bool Back() { return false; }
        public virtual void Opened() { }
        public virtual int PadPage => -1;
        public virtual void Dropped(int from, int to) { }
    }
}
