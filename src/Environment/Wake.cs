/*
 * Records the moving things in each frame and works out how they stir the air at any point. Make
 * stores a stir for the current frame, clearing the last frame's on its first call, and sends fast
 * ones to Grass.Blow. All exposes the list only up to the frame after it was made. Air adds up
 * each stir's push inside a widening wake and then bends it with noise. Behind picks a random
 * point inside a wake.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Environment {

/// <summary>
/// Air moved by things passing: each frame's stirs push the air around and
/// behind them, and fast ones blow a channel through the grass.
/// </summary>
public static class Wake {
	/// <summary>
	/// Speeds below this are not recorded, and Behind reports false at or below it.
	/// </summary>
	private const float Still = 1.5f;

	private static readonly List<Stir> Made = new List<Stir>();
	private static readonly List<Stir> None = new List<Stir>();
	private static int _frame = -1;

	/// <summary>
	/// Clears the statics when the runtime reloads, so old stirs cannot carry over.
	/// </summary>
	[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
	private static void ResetStatics()
	{
		Made.Clear();
		_frame = -1;
	}

	public static IReadOnlyList<Stir> All
	{
		get
		{
			// Stirs older than the previous frame are hidden. Before any Make in a frame, readers
			// still see last frame's stirs.
			if (_frame < Time.frameCount - 1)
				return None;
			return Made;
		}
	}

	public static void Make(Vector2 at, Vector2 velocity, float size)
	{
		float speed = velocity.magnitude;
		if (speed < Still || !Application.isPlaying)
			return;
		if (_frame != Time.frameCount)
		{
			_frame = Time.frameCount;
			Made.Clear();
		}
		Vector2 way = velocity / speed;
		Made.Add(new Stir { at = at, way = way, speed = speed, size = size });
		if (speed > 2.5f)
		{
			float length = Length(size, speed);
			// Strength ramps from speed 2.5 up to full at 9.5, scaled by size times 1.4 up to 1.
			// Speed 6 with size 0.5 gives 0.35. The blown patch is centred 35% of the wake length
			// behind.
			float strength = Mathf.Clamp01((speed - 2.5f) / 7f) * Mathf.Min(1f, size * 1.4f);
			Grass.Blow(at - way * length * 0.35f, size * 0.9f + length * 0.12f, length * 0.35f, way, strength);
		}
	}

	/// <summary>
	/// This is the wake length; size 0.5 at speed 6 gives 2.3.
	/// </summary>
	private static float Length(float size, float speed)
	{
		return size * (1.6f + speed * 0.5f);
	}

	public static Vector2 Air(Vector2 p, out float lift)
	{
		lift = 0f;
		Vector2 push = Vector2.zero;
		IReadOnlyList<Stir> stirs = All;
		if (stirs.Count == 0)
			return push;
		float time = Time.time;
		float swirl = (Mathf.PerlinNoise(p.x * 1.1f + time * 3.4f, p.y * 1.1f - time * 2.6f) - 0.5f) * 4.4f;
		float gust = 0.3f + Mathf.PerlinNoise(p.x * 1.6f - time * 4.2f, p.y * 1.6f + 7.3f) * 1.6f;
		for (int i = 0; i < stirs.Count; i++)
		{
			Stir stir = stirs[i];
			Vector2 off = p - stir.at;
			float ahead = Vector2.Dot(off, stir.way);
			float length = Length(stir.size, stir.speed);
			// Only points from 0.7 size ahead to a full length behind, and within 1.4 widths to
			// the side, are affected. The width grows behind the body.
			if (ahead > stir.size * 0.7f || ahead < -length)
				continue;
			Vector2 side = new Vector2(-stir.way.y, stir.way.x);
			float sideways = Vector2.Dot(off, side);
			float apart = Mathf.Abs(sideways);
			float behind = Mathf.Max(0f, -ahead);
			float width = stir.size * 0.55f + behind * 0.3f;
			if (apart > width * 1.4f)
				continue;
			float falloff = Mathf.Exp(-behind / (length * 0.45f)) * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(width * 0.6f, width * 1.4f, apart)));
			float force = stir.speed * falloff;
			float sign = sideways >= 0f ? 1f : -1f;
			push += stir.way * (force * 0.6f);
			// Near the body, air is pushed out to the sides. Further back it is drawn inward, more
			// so toward the wake's edge.
			if (ahead > -stir.size * 0.6f)
				push += side * (sign * force * 0.45f);
			else
				push -= side * (sign * force * 0.4f * Mathf.Clamp01(apart / width));
			lift += force * 0.38f * Mathf.Min(1f, stir.size);
		}
		lift *= gust;
		float cos = Mathf.Cos(swirl);
		float sin = Mathf.Sin(swirl);
		// The total push is turned by the swirl noise, up to 2.2 radians either way, and scaled
		// with lift by a gust of 0.3–1.9.
		return new Vector2(push.x * cos - push.y * sin, push.x * sin + push.y * cos) * gust;
	}

	/// <summary>
	/// Picks a point from 0.4 size ahead to 70% of the length behind, spread across the wake's
	/// width there.
	/// </summary>
	public static bool Behind(Stir stir, out Vector2 spot)
	{
		float length = Length(stir.size, stir.speed);
		float back = Random.Range(-stir.size * 0.4f, length * 0.7f);
		float width = stir.size * 0.55f + Mathf.Max(0f, back) * 0.3f;
		Vector2 side = new Vector2(-stir.way.y, stir.way.x);
		spot = stir.at - stir.way * back + side * Random.Range(-width, width);
		return stir.speed > Still;
	}

	public struct Stir
	{
		public Vector2 at;
		public Vector2 way;
		public float speed;
		public float size;
	}
}
}
