/*
 * Declares the nested types the NPC brain partial class works with, plus a standalone WallRules
 * helper. Cover caches how much of each kind of wound gets through the armour on each body region
 * of one character. Chat pairs two brains and tracks whose turn it is, and DrillOrders carries
 * sparring settings. Fits tests whether a weapon has room to strike. The enums name states, steps
 * and answers that are switched on elsewhere.
 */
using UnityEngine;

namespace Player
{
    public partial class NpcBrain : Character, ISimLodBody, INpcMind
    {
    	/// <summary>
    	/// Puts `at` at the larger of Closest and just past the weapon's inner reach. It succeeds
    	/// only if that spot is at least 0.05 inside `edge` and within the used share of reach.
    	/// Example: Reach 2, InnerReach 0.5, body 0.4, Closest 1 gives at = max(1, 1.5) = 1.5. With
    	/// edge 2 and reachUsed 0.8 the limits are 1.95 and 2.0, so the weapon fits.
    	/// </summary>
    	private bool Fits(ProceduralWeapon w, out float at, float edge, float body)
    	{
    		at = Mathf.Max(Closest, w.Reach * w.InnerReach + body + 0.1f);
    		return at <= edge - 0.05f && at <= w.Reach * reachUsed + body;
    	}

    	public sealed class DrillOrders
    	{
    		public Character Partner;
    		public int? Guard;
    		public bool Strikes;
    		public int? Lane;
    		public bool Feints;
    		public float Distance = 2.2f;
    		public float Windup = 1.6f;
    		public float Pause = 1.4f;
    	}

    	private sealed class Cover
    	{
    		private Character _of;
    		private Outfit _outfit;
    		private const float Every = 4f;

    		/// <summary>
    		/// A 4×4 table holding one row per region and one column per wound kind, read at region
    		/// * 4 + kind.
    		/// </summary>
    		public readonly float[] through = new float[4 * 4];
    		private bool _stale = true;
    		private float _lookedAt = float.NegativeInfinity;

    		public float At(Hurtbox.Region region, WoundKind kind)
    		{
    			// Pain and any later kind always get fully through; the table is never read for
    			// them.
    			if (kind >= WoundKind.Pain) return 1f;
    			return through[(int)region * 4 + (int)kind];
    		}

    		public void Of(Character who)
    		{
    			// Switching to a new character moves the Changed subscription to the new outfit,
    			// so the old outfit no longer marks this cache stale, and forces a refresh.
    			if (who != _of)
    			{
    				if (_outfit != null) _outfit.Changed -= Stale;
    				_of = who;
    				_outfit = who != null ? who.GetComponent<Outfit>() : null;
    				if (_outfit != null) _outfit.Changed += Stale;
    				_stale = true;
    			}
    			// Refills the table only when the outfit has changed or when 4 seconds have passed
    			// since the last refill.
    			if (!_stale && Time.time - _lookedAt < Every) return;
    			ArmorPiece.Coverage(who, through);
    			_stale = false;
    			_lookedAt = Time.time;
    		}

    		private void Stale() => _stale = true;
    	}

    	private class Chat
    	{
    		public NpcBrain A;
    		public NpcBrain B;
    		public NpcBrain Speaker;
    		public float Until;
    		public float TurnUntil;
    		public float WaitUntil;
    		public bool Started;
    		public int Frame = -1;
    		public float LaughAt = -10f;

    		/// <summary>
    		/// Any brain other than A gets A back, so this assumes `who` is one of the pair.
    		/// </summary>
    		public NpcBrain Other(NpcBrain who) => who == A ? B : A;
    	}

    	public enum Answer
    	{
    		None,
    		Crumble,
    		Trade,
    		Guard
    	}
    	private enum CareStep { Withdraw, Self, GoTo, Drag, Tend, Hold }
    	[System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    	private struct FoeStance { public NpcBrain foe; public float body; public float edge; }
    	private enum GunStep { Move, Down, Out, Aim }
    	/// <summary>
    	/// The gestures raised to others through Gestured, numbered as Net.Npcs.GestureKind reads
    	/// them: a wave greets, a nod is the quiet greeting, a point shows an ally the threat.
    	/// </summary>
    	private static class Gesture { public const int Wave = 1, Nod = 2, Point = 3; }
    	private enum Defence { None, Guard, Parry, StepOut, Dodge }
    	private enum Falter { None, Freeze, Glance, Flinch, Circle }
    	private enum Way { Yes, No, Unknown }
    	public enum Intention
    	{
    		Hold,
    		Press,
    		Give,
    		Follow,
    	}
    	private struct Notice
    	{
    		public float due;
    		public NoticeKind kind;
    		public Vector2 at;
    		public Character about;
    		public float bad;
    	}
    	private enum NoticeKind { Called, Search }
    	public enum State
    	{
    		Idle,
    		Patrol,
    		Regroup,
    		Startled,
    		Retreat,
    		Flee,
    		SeekWeapon,
    		Investigate,
    		Chase,
    		Circle,
    		Attack,
    		BackOff,
    		Care,
    		Confront,
    	}
    }

    public static class WallRules
    {
    	/// <summary>
    	/// `outWay` is not normalised, so the 0.2 threshold scales with its length; a zero-length
    	/// direction never counts as outside.
    	/// </summary>
    	public static bool Outside(Vector2 them, Vector2 over, Vector2 outWay) =>
    		outWay.sqrMagnitude > Vector2.kEpsilon && Vector2.Dot(them - over, outWay) > 0.2f;

    	public static bool Stones(float off, float reach, float drop, float below) =>
    		off <= reach && drop >= below;
    }
}
