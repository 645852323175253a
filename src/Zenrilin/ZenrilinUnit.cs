using UnityEngine;
using Player;

namespace Zenrilin
{
	// One body under a Zenrilin order — where it lives and what it does, held
	// until it's let go. What it had before the first order is kept, so
	// letting it go puts it back in its own place and routine.
	[DisallowMultipleComponent]
	public sealed class ZenrilinUnit : MonoBehaviour
	{
		/// <summary>
		/// Capture copies this, so it must be set before Capture is called.
		/// </summary>
		public ZenrilinSpawn Record;            // set before Apply — where the order is written down

		public ZenrilinOrder Order { get; private set; }
		public Vector2 OrderAt { get; private set; }
		public Character Target { get; private set; }
		public Character Body => _brain;

		NpcBrain _brain;
		int _index, _count = 1;             // its place among those given the same order
		float _nextLook;
		bool _kept;                         // whether its own state has been kept
		Vector2 _home;                      // its own place, before the first order
		float _wander;
		bool _hadPost; Vector2 _postAt; float _postRange;   // its own guard post, if it had one
		bool _scheduleOn;                   // whether the day's schedule was driving it

		public static ZenrilinUnit On(NpcBrain brain)
		{
			// Adds one only when there is none. Either way the same component comes back.
			if (!brain.TryGetComponent(out ZenrilinUnit u)) { u = brain.gameObject.AddComponent<ZenrilinUnit>(); u._brain = brain; }
			return u;
		}

		void Awake()
		{
			_brain = GetComponent<NpcBrain>();
		}

		// Give the body an order. `plan` is where it stands and how it looks;
		// `index` and `count` are its place among those given the same order.
		public void Apply(ZenrilinOrder order, in ZenrilinPlan plan, Character target, Vector2 at, int index = 0, int count = 1)
		{
			// Apply can come before Awake has found the brain.
			if (_brain == null) _brain = GetComponent<NpcBrain>();
			if (_brain == null || !_brain.IsAlive) return;
			if (plan.Restore) { Restore(); return; }

			// Kept before anything changes. Only the first order's state is kept, so a chain of
			// orders still restores to the body's own.
			Keep();
			Order = order; OrderAt = at; Target = target; _index = index; _count = Mathf.Max(1, count); _nextLook = 0f;
			// Otherwise the day's schedule would drag the body off its order.
			if (plan.StopsDay) Day(false);

			var post = Post();
			if (plan.Ground)
			{
				// A follower is grounded on the one it follows, not on plan.Home.
				Vector2 px = plan.Follow && target != null ? (Vector2)target.transform.position : plan.Home;
				_brain.SetHome(px);
				_brain.wanderRadius = plan.Wander;
				post.At = px;
				post.Range = plan.Leash;
			}
			_brain.SetPatrol((Transform[])null);
			if (plan.Facing.sqrMagnitude > 0.01f) _brain.SetIdleFacing(plan.Facing);
			if (order == ZenrilinOrder.Move) _brain.Calm();
			if (plan.Walk) _brain.Travel(plan.To, plan.Speed);
			else _brain.CancelTravel();
			if (plan.Attack && target != null) _brain.Attack(target);

			// The record carries the order so a saved body comes back under it. OrderOf is empty
			// unless the target is a player.
			if (Record != null)
			{
				Record.Order = order; Record.OrderAt = at;
				Record.OrderOf = AccountOf(target);
			}
		}

		// The spot under this body's order was moved.
		public void Moved(Vector2 to)
		{
			// Only orders tied to a spot move with it. A freed body with a record has its own post
			// moved instead.
			if (Order == ZenrilinOrder.Hold || Order == ZenrilinOrder.Guard || Order == ZenrilinOrder.Move)
			{
				OrderAt = to;
				if (Record != null) Record.OrderAt = to;
				Post().At = to;
				_brain.CancelTravel();
			}
			else if (Record != null && Order == ZenrilinOrder.None && TryGetComponent(out HomePost hp))
			{
				hp.At = to;
			}
		}

		public void Restore()
		{
			Order = ZenrilinOrder.None; Target = null;
			if (Record != null) { Record.Order = ZenrilinOrder.None; Record.OrderOf = ""; }
			// Nothing was ever kept, so there is nothing to put back, only the order to clear.
			if (!_kept || _brain == null) return;
			_kept = false;
			_brain.CancelTravel();
			_brain.SetHome(_home);
			_brain.wanderRadius = _wander;
			if (TryGetComponent(out HomePost post))
			{
				if (_hadPost) { post.At = _postAt; post.Range = _postRange; }
				else Destroy(post);
			}
			Day(_scheduleOn);
		}

		public ZenrilinSpawn Capture()
		{
			var r = Record.Copy();
			if (_brain != null)
			{
				r.At = _brain.transform.position;
				Vector2 l = _brain.LookDirection;
				// Degrees from the x axis: looking along (0, 1) gives 90.
				r.Facing = Mathf.Atan2(l.y, l.x) * Mathf.Rad2Deg;
			}
			return r;
		}

		void Update()
		{
			if (Order == ZenrilinOrder.None || _brain == null || Time.time < _nextLook) return;
			// Looked at twice a second, not every frame.
			_nextLook = Time.time + 0.5f;
			// A dead body drops its order without being restored.
			if (!_brain.IsAlive) { Order = ZenrilinOrder.None; return; }
			switch (Order)
			{
				case ZenrilinOrder.Attack:
					// With its target gone it holds where it stands.
					if (Target == null || !Target.IsAlive) { Apply(ZenrilinOrder.Hold, ZenrilinOrders.Plan(ZenrilinOrder.Hold, transform.position, 0, 0, 1, transform.position, _brain.LookDirection), null, transform.position); break; }
					if (_brain.Target != Target) _brain.Attack(Target);
					break;
				case ZenrilinOrder.Follow:
					if (Target == null || !Target.IsAlive) { Apply(ZenrilinOrder.Hold, ZenrilinOrders.Plan(ZenrilinOrder.Hold, transform.position, 0, 0, 1, transform.position, _brain.LookDirection), null, transform.position); break; }
					var to = (Vector2)Target.transform.position;
					Post().At = to;
					_brain.SetHome(to);
					// It moves only when FollowOn says it has fallen far enough behind, to its own
					// spot among the followers.
					if (ZenrilinOrders.FollowOn(transform.position, to))
						_brain.Travel(ZenrilinOrders.FollowSpot(to, transform.position, _index, _count), 0.75f);
					break;
			}
		}

		void Keep()
		{
			if (_kept) return;
			_kept = true;
			_home = _brain.Home;
			_wander = _brain.wanderRadius;
			_hadPost = TryGetComponent(out HomePost post);
			if (_hadPost) { _postAt = post.At; _postRange = post.Range; }
			_scheduleOn = TryGetComponent(out NpcSchedule sched) && sched.enabled;
		}

		HomePost Post()
			=> TryGetComponent(out HomePost post) ? post : gameObject.AddComponent<HomePost>();

		void Day(bool on)
		{
			if (TryGetComponent(out NpcSchedule sched)) sched.enabled = on;
		}

		static string AccountOf(Character who)
		{
			// Only a player has an account, found by matching its body on the roster.
			if (!(who is PlayerMovement pm)) return "";
			foreach (var s in Net.Roster.All) if (s != null && s.Body == pm) return s.Account ?? "";
			return "";
		}
	}
}
