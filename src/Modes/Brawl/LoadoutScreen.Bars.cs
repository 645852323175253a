/*
 * Draws the loadout screen's comparison bars and declares the small records and enums the screen
 * uses for figures, places and palette settings. Each helper takes a row record holding the
 * painter, left x, current y, width and a compare flag. It works out the bar's fill, the mark for
 * the old value and a signed difference, then hands them to a Bar drawing overload. It writes the
 * y that call returns back into the row, so the next figure drawn with the same row goes below it.
 */
using System;
using System.Runtime.InteropServices;
using static Core.Enums;
using Games;
using MyBox;
using UI.Pixel;
using UnityEngine;

namespace Modes.Brawl
{
	public sealed partial class LoadoutScreen : IPixelGame, IPixelFullScreen
	{
		/// <summary>
		/// These four row records have the same fields: painter p, left x, current y, width w, and
		/// cmp, which turns on the old-value mark and the difference text.
		/// </summary>
		private struct FigureRow
		{
			public bool       cmp;
			public int        y;
			public PixelPaint p;
			public int        x;
			public int        w;
		}

		private struct SpanRow
		{
			public bool       cmp;
			public int        y;
			public PixelPaint p;
			public int        x;
			public int        w;
		}

		private struct CompareRow
		{
			public int        y;
			public PixelPaint p;
			public int        x;
			public int        w;
			public bool       cmp;
		}

		private struct PercentRow
		{
			public int        y;
			public PixelPaint p;
			public int        x;
			public int        w;
			public bool       cmp;
		}

		private struct ArmourFigures
		{
			public float Head, Body, Arms, Legs, Arrows, Weight;
		}

		private struct Attack
		{
			public bool Known, None, Unblockable;
			public float Damage, Stagger, Pierce, Windup, Stamina;
			public Player.DamageMix Mix;
			public WeaponType Wound;
		}

		private enum Kind
		{
			Weapon, Shield, Carried,
			Build, Layer, Eyes, Skin, Hair, Beard, HairColour, Banner
		}

		private struct Place
		{
			public Kind Kind;
			public Player.ArmorLayer Layer;
			public int Index;
		}


		// Which dial a click on the palette turns.
		//
		// Field, Tincture, Emblem and EmblemDye are the banner's --
		// the four things a shield on a pole takes. Hilt and
		// WeaponTint are the sword's; ShieldTint is the shield's.

		private enum SetKind
		{
			Dye, Field, Tincture, Emblem, EmblemDye, Hilt, WeaponTint,
			Skin, Make, ShowGrip, ShowBlow, Edge, Worked, ShieldTint
		}

		private struct Setting
		{
			public SetKind Kind;
			public int Index;
			public DyePart Part;
		}

		private struct WeaponFigures
		{
			public bool   Known;
			public float  Damage, Stagger, Windup, Stamina, Pierce, Reach, Weight;
			public bool   OneHanded;
		}

		private static int FigureBar (
			string name, float now, float was, string value, float scale,
			string format, Color32 colour,
			[Optional,DefaultParameterValue(false)] bool lessIsBetter,
			ref   FigureRow a
		)
		{
			string  delta;

			// Delta is given now minus was, so its sign follows the raw change, not whether the
			// change is better.
			delta = a.cmp
				? Delta(now - was, format)
				: null;

			// Ties count as better: when now equals was, the flag is true whichever way
			// lessIsBetter points.
			return a.y = Bar(
				a.p, a.x, a.y, a.w, name, value,
				now / scale, colour,
				a.cmp ? (was / scale) : (float?)null,
				delta,
				lessIsBetter ? (now <= was) : (now >= was)
			);
		}

		private static int SpanBar (
			string name, float now, float was, string value, float scale,
			string format, Color32 colour,
			[Optional,DefaultParameterValue(false)] bool lessIsBetter,
			[Optional,DefaultParameterValue(0f)] float span,
			ref   SpanRow a
		)
		{
			float   bar, end;
			string  delta;

			// With a span, the bar runs backwards from 0.25 to span: now 1 with span 2 gives 1 -
			// 0.75/1.75, about 0.57. Anything at or under 0.25 fills the bar and anything at or
			// over span empties it; without a span the fill is now / scale.
			bar   = (span > 0f) ? (1f - Mathf.InverseLerp(0.25f, span, now)) : (now / scale);
			end   = (span > 0f) ? (1f - Mathf.InverseLerp(0.25f, span, was)) : (was / scale);
			delta = a.cmp ? Delta(now - was, format) : null;

			return a.y = Bar(
				a.p, a.x, a.y, a.w, name,
				value,
				bar, colour,
				(a.cmp ? end : (float?)null),
				delta,
				lessIsBetter ? (now <= was) : (now >= was)
			);
		}

		private static int CompareBar (
			string name, float now, float was, string value, float scale,
			string format, Color32 colour,
			[Optional,DefaultParameterValue(false)] bool lessIsBetter,
			ref   CompareRow a
		)
		{
			return a.y = Bar(
				a.p, a.x, a.y, a.w, name, value,
				now / scale, colour,
				(a.cmp ? (was / scale) : (float?)null),
				a.cmp ? Delta(now - was, format) : null,
				lessIsBetter ? (now <= was) : (now >= was)
			);
		}

		/// <summary>
		/// A figure held against another's: filled to now / scale, marked at was / scale, with the
		/// difference beside the value. farIsGood where the figure is better the lower it is.
		/// </summary>
		private static int Bar (
			PixelPaint p, int x, int y, int w,
			string name, float now, float was, string value, float scale,
			string format, Color32 colour,
			bool farIsGood = false
		)
		{
			// cmp is forced on, and the row is local, so the y that CompareBar writes back reaches
			// the caller only as the return value.
			CompareRow a = new CompareRow { p = p, x = x, y = y, w = w, cmp = true };
			return CompareBar(name, now, was, value, scale, format, colour, farIsGood, ref a);
		}

		private static int PercentBar (
			string name, float now, float old, Color32 colour, ref PercentRow a
		)
		{
			// now is already a fraction, so it fills the bar directly and the difference is in
			// points: 0.60 against 0.45 shows as 15.
			return a.y = Bar(
				a.p, a.x, a.y, a.w, name, Percent(now), now, colour,
				a.cmp ? old : (float?)null,
				a.cmp ? Delta((now - old) * 100f, "0") : null,
				now >= old
			);
		}
	}
}
