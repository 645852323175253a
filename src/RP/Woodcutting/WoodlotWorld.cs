using System;
using System.Collections.Generic;
using static Core.Enums;
using Environment;
using Net.Items;
using Net.Wire;
using Player;
using Saving;
using UI.Pixel;
using UnityEngine;

namespace RP.Woodcutting
{
	/// <summary>The tree rule against the world.</summary>
	public sealed class WoodlotWorld : IWoodlotHost
	{
		/// <summary>A tree, from its key (<see cref="Woodcutting.TreeAt"/>).
		/// False where there is none.</summary>
		public bool Tree(TreeKey key, out TreeInfo tree)
		{
			var t = Woodcutting.TreeAt(key);
			// A negative Kind counts as no tree, the same as a missing one.
			if (t == null || t.Kind < 0) { tree = default; return false; }
			tree = new TreeInfo(key, t.Kind, t.GrownTall, Protected(t, key));
			return true;
		}

		/// <summary>Standing in the village stays the law's (<see cref="TreesConfig.ProtectedInVillageAreas"/>).</summary>
		static bool Protected(ProceduralTree tree, TreeKey key)
		{
			// A tree that takes no cuts, or was not planted, is always protected, whatever the
			// config says.
			if (!tree.takesCuts || !tree.Planted) return true;
			var cfg = Woodcutting.Config;
			// Without a config, or with the village flag off, a planted cuttable tree is never
			// protected.
			if (cfg == null || !cfg.ProtectedInVillageAreas) return false;
			return VillageArea.Covers(new Vector2(key.FootX, key.FootY), VillageArea.Round(null), 0.5f);
		}

		/// <summary>The actor as a chopper; false where there is no living body.</summary>
		public bool Actor(ulong actor, out Chopper me)
		{
			var body = Woodcutting.BodyOf(actor);
			if (body == null || !body.IsAlive) { me = default; return false; }
			var bag = body.GetComponent<CharacterInventory>();
			var at = body.transform.position;
			// Skill is held to 0..100, and is 0 when no SkillOf hook is set.
			me = new Chopper
			{
				X = at.x, Y = at.y,
				Tool = ToolInHand(bag),
				Woodcutting = Woodcutting.SkillOf != null ? Mathf.Clamp(Woodcutting.SkillOf(actor), 0, 100) : 0,
			};
			return true;
		}

		/// <summary>The tool in hand: an axe the config knows, else a sword.</summary>
		public static string ToolInHand(CharacterInventory bag)
		{
			var held = bag != null ? bag.CurrentWeaponHeld : null;
			if (held == null) return null;

			var id = Content.ThingId(held.gameObject);
			// Only ids with the "thing/" prefix are matched against AxeFactor, and by the part
			// after the prefix.
			var item = id != null && id.StartsWith("thing/", StringComparison.Ordinal)
				? id.Substring("thing/".Length) : null;
			var cfg = Woodcutting.Config;
			if (item != null && cfg != null && cfg.AxeFactor.ContainsKey(item)) return item;

			// An item the config does not list counts only as a sword, else as no tool (null).
			var procedural = held.GetComponentInChildren<ProceduralWeapon>(true);
			return procedural != null && procedural.WoundType == WeaponType.Sword ? "sword" : null;
		}

		/// <summary>What a cut left lying: the wood into the actor's bag, what does not fit on the
		/// ground at their feet - popups and bag sync kept quiet meanwhile.</summary>
		public void Give(ulong actor, TreeKey key, IReadOnlyList<KeyValuePair<string, int>> wood)
		{
			var body = Woodcutting.BodyOf(actor);
			var bag = CharacterInventory.Of(body);
			var foot = new Vector2(key.FootX, key.FootY - 0.35f);
			// _taken is reused across calls, so it is emptied first to keep the last cut's wood
			// out of this report.
			_taken.Clear();
			Popups.Quietly(() => BagNet.Quietly(() =>
			{
				foreach (var w in wood)
				{
					var item = Glue.RpItemRegistry.Item(w.Key);
					// An unknown item or a count of zero or less is neither given nor dropped,
					// only logged.
					if (item == null || w.Value <= 0) { Debug.LogWarning($"[RP woodcutting] no item '{w.Key}' - {w.Value} not given"); continue; }
					// When the bag does not take the whole lot, all of it goes to the ground
					// instead.
					if (bag != null && bag.AddItem(item, (uint)w.Value).Item1) { _taken.Add(w); continue; }
					Drop(actor, w.Key, w.Value, foot.x, foot.y);
				}
			}));

			// With nothing taken into the bag, no gain is credited or sent.
			if (_taken.Count == 0) return;
			// The local player's own body is credited here; any other actor's gain is sent on.
			if ((object)body is PlayerMovement mine && PlayerMovement.Mine(mine)) Woodcutting.Gained(key, _taken);
			else Woodcutting.SendGained(actor, key, _taken);
			Debug.Log($"[RP woodcutting] actor {actor} took up {string.Join(", ", _taken.ConvertAll(t => t.Value + " " + t.Key))} from {key}");
		}

		/// <summary>The wood onto the ground at the feet, nothing to carry: split into lots each no
		/// more than a stack, a little apart.</summary>
		public void Drop(ulong actor, string item, int count, float x, float y)
		{
			var def = Glue.RpItemRegistry.Item(item);
			if (def == null) { Debug.LogWarning($"[RP woodcutting] no item '{item}' - {count} not left on the ground"); return; }
			// Non-stackable items drop one per lot, and the Max guards against a stack size of 0.
			// Example: 25 wood with a stack of 10 gives lots of 10, 10 and 5.
			var per = Mathf.Max(1, def.Stackable ? (int)def.StackSize : 1);
			int left = count, lot = 0;
			while (left > 0)
			{
				int n = Mathf.Min(left, per);
				left -= n;
				// Each lot moves 0.3 right and 0.1 down, so the 25-wood example lands at x, x+0.3,
				// x+0.6.
				WorldItems.Spawn(def, n, new Vector2(x + lot * 0.3f, y - lot * 0.1f));
				lot++;
			}
		}

		/// <summary>The fell landing: everyone alive inside the zone is hurt, knocked down and
		/// injured for a while.</summary>
		public void Hurt(TreeKey key, FellZone zone, int damage, sbyte dir)
		{
			var cfg = Woodcutting.Config;
			var shove = new Vector2(dir, 0);
			// Near is static and shared, and is refilled here before anyone is hurt.
			Near.Clear();
			foreach (var ch in Character.All)
				if (ch != null && ch.IsAlive) { var p = ch.transform.position; if (zone.Contains(p.x, p.y)) Near.Add(ch); }

			foreach (var ch in Near)
			{
				var hp = ch.Health;
				// Anyone dead since the gathering is skipped.
				if (hp == null || hp.IsDead) continue;
				var took = Accident.Hurt(hp.Health, damage, cfg != null ? cfg.AccidentMinHp : 1);
				if (took > 0 && Woodcutting.AccidentHurt != null) Woodcutting.AccidentHurt(ch, took, shove);
				else if (took > 0) hp.Damage(took, shove, DamageType.True, 0f);
				// The knockdown and the injury apply even when no damage was taken.
				if (ch.TryGetComponent(out FallOver fall))
					fall.Fall(shove, cfg != null ? (float)cfg.KnockdownSeconds : 3f, -1f);
				var injured = Woodcutting.RealSeconds(cfg != null ? cfg.InjuredGameMinutes : 120.0);
				if (Woodcutting.Injured != null) Woodcutting.Injured(ch, injured);
				else if (ch.TryGetComponent(out CharacterStats stats) && cfg != null)
					stats.AddEffect(EffectType.MovementSpeedMultiplier, (float)((cfg.InjuredSpeedMul - 1.0) * 100.0), injured, 0f);
				Debug.Log($"[RP woodcutting] {ch.name} was under the tree: {took:0} hurt, knocked down, injured {injured:0} s");
			}
		}

		/// <summary>The warning shout, from the actor's body.</summary>
		public void Shout(ulong actor, TreeKey key) => Woodcutting.Shout(Woodcutting.BodyOf(actor), key);

		/// <summary>The skill XP - through <see cref="Woodcutting.XpGained"/>, which the gamemode
		/// hangs its skills on; only the log when nothing does.</summary>
		public void Xp(ulong actor, string action, int xp)
		{
			if (Woodcutting.XpGained != null) Woodcutting.XpGained(actor, action, xp);
			else Debug.Log($"[RP woodcutting] {action}: {xp} Woodcutting XP for actor {actor} (the gamemode's skills credit it)");
		}

		/// <summary>Blade wear, <see cref="Woodcutting.ToolWorn">through the actions</see>.</summary>
		public void Wear(ulong actor, string tool, int hundredths)
			=> Woodcutting.ToolWorn?.Invoke(actor, tool, hundredths);

		/// <summary>The published picture, to those with the trees in play and anyone joining later.</summary>
		public void Publish(TreeKey key, TreeView view)
		{
			FelledTrees.Set(key, view);
			Woodcutting.Serve(key, view);
		}

		/// <summary>Only the fall itself is sent on to the world.</summary>
		public void Cue(in FellEvent e)
		{
			// Other event kinds go nowhere, and a nonzero A is sent as true.
			if (e.Kind == FellEventKind.Fall)
				Woodcutting.SendFall(e.Key, e.Side, e.A != 0, e.Actor);
		}

		/// <summary>Told to the body that asked, where it still exists.</summary>
		public void Refused(ulong actor, TreeKey key, FellDeny why)
		{
			var body = Woodcutting.BodyOf(actor);
			if (body != null) Woodcutting.Say(body, why);
		}

		readonly List<KeyValuePair<string, int>> _taken = new List<KeyValuePair<string, int>>();
		static readonly List<Character> Near = new List<Character>();

		void IWoodlotHost.Cue(in FellEvent e) => Cue(in e);
	}
}
