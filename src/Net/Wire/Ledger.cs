using System;
using System.Collections.Generic;
using UnityEngine;

namespace Net.Wire
{
	/// <summary>
	/// One client's pending world requests - any flow that can say no rides here. Predict at send, so the
	/// hand fills on the same frame; settle on the reply.
	///
	/// <para>
	/// A denial reverts. A grant is kept until its <b>observation</b> holds - a check that the world now
	/// shows what the prediction claimed - or until its give-up time passes, and then it settles without
	/// a revert. A request with no reply by its give-up time reverts, as if denied. A dead connection
	/// reverts everything through <see cref="Abandon"/>.
	/// </para>
	///
	/// <para>
	/// A denial reverts only its own entry. A prediction that throws is left in place anyway and resolves
	/// like any other.
	/// </para>
	/// </summary>
	public sealed class Ledger
	{
		public enum State : byte { Waiting, Granted }

		/// <summary>A prediction was undone - the host said no, its give-up ran out, or the host was lost.</summary>
		public event Action<byte, ushort, Deny> Reverted;
		/// <summary>
		/// An entry left the window - each entry exactly once, whether it was reverted, granted and
		/// observed, or granted and out of time.
		/// </summary>
		public event Action<byte, ushort> Settled;

		readonly List<Entry> _entries = new List<Entry>(16);
		readonly Stack<Entry> _pool = new Stack<Entry>();
		ushort _seq;
		double _now;
		bool _hasNow;

		public int Pending { get { return _entries.Count; } }

		/// <summary>
		/// Entries still waiting on a reply - the subset whose state is still <see cref="State.Waiting"/>.
		/// A granted entry stays only until its observation is seen.
		/// </summary>
		public int Waiting
		{
			get
			{
				int n = 0;
				foreach (var e in _entries) if (e.State == State.Waiting) n++;
				return n;
			}
		}

		public double Now => _now;

		/// <summary>
		/// Start tracking one request - and predict it. Seqs count up per ledger and skip zero.
		/// <para>
		/// <paramref name="now"/> advances this connection's clock; <c>NaN</c> leaves it where it is. An entry
		/// sent before any clock arrived is timed from the first one that does.
		/// </para>
		/// </summary>
		public ushort Send(byte req, Prediction p, double now)
		{
			// The clock only moves forward. An earlier now is ignored.
			if (!double.IsNaN(now) && (!_hasNow || now > _now)) { _now = now; _hasNow = true; }
			return Book(req, p, Stamp());
		}

		public ushort Send(byte req, Prediction p) => Book(req, p, Stamp());

		// NaN is "no clock yet": the entry is pumped the first time one arrives, with that time as its base.
		double Stamp() => _hasNow ? _now : double.NaN;

		ushort Book(byte req, Prediction p, double sentAt)
		{
			_seq++;
			// Seqs wrap from 65535 to 1, so zero is never handed out.
			if (_seq == 0) _seq = 1;
			var e = _pool.Count > 0 ? _pool.Pop() : new Entry();
			// A pooled entry keeps its old values, so every field is reset here.
			e.Seq = _seq; e.Req = req; e.Prediction = p; e.SentAt = sentAt; e.GrantedAt = 0; e.State = State.Waiting;
			_entries.Add(e);
			if (p != null)
			{
				try { p.Apply(); }
				catch (Exception x) { Debug.LogError($"Prediction for request {req} failed to apply: {x}"); }
			}
			return _seq;
		}

		/// <summary>
		/// The host's answer. A grant confirms, and stays until its own observation is seen; a denial
		/// reverts that entry. Unknown, stale and repeated replies are ignored: sequence space is finite and
		/// replies can arrive twice.
		/// </summary>
		public bool OnReply(ushort seq, Deny d)
		{
			int i = IndexOf(seq);
			if (i < 0) return false;
			var e = _entries[i];
			if (e.State != State.Waiting) return false;
			if (d != Deny.None) { Revert(i, d); return true; }
			e.State = State.Granted;
			// This is NaN while no clock has arrived. Update fills it with the first clock it
			// gets.
			e.GrantedAt = Stamp();
			if (Observed(e)) Drop(i);
			return true;
		}

		/// <summary>
		/// Advance this connection's clock and check every held entry: settle what is observed, or give up
		/// on what is not. NaN leaves the clock where it is and only checks the entries.
		/// </summary>
		public void Update(double now)
		{
			if (!double.IsNaN(now) && (!_hasNow || now > _now)) { _now = now; _hasNow = true; }
			if (!_hasNow) return;
			for (int i = 0; i < _entries.Count; i++)
			{
				var e = _entries[i];
				// An entry without a prediction gives up after 3.0 clock units. For example, one
				// sent at 10.0 goes on the first Update at 13.0 or later.
				double expires = e.Prediction != null ? e.Prediction.Expires : 3.0;
				// An entry stamped before any clock arrived is timed from now.
				if (double.IsNaN(e.SentAt)) e.SentAt = _now;
				if (double.IsNaN(e.GrantedAt)) e.GrantedAt = _now;
				if (e.State == State.Granted)
				{
					// Drop and Revert remove at i and shift later entries down, so i steps back to
					// visit the entry that moved into its place.
					if (Observed(e) || _now - e.GrantedAt >= expires) { Drop(i--); }
				}
				else if (_now - e.SentAt >= expires)
				{
					// No reply in time: a late one would find nothing here to settle.
					Revert(i--, Deny.Timeout);
				}
			}
		}

		/// <summary>
		/// Whether a tracked request is still outstanding, and what is known of it. False for a seq that
		/// never was, one that already settled, and anything past its give-up.
		/// </summary>
		public bool TryGet(ushort seq, out State state)
		{
			int i = IndexOf(seq);
			// On false, state is only a default. Read it only when this returns true.
			state = i >= 0 ? _entries[i].State : State.Waiting;
			return i >= 0;
		}

		/// <summary>
		/// Drop everything still outstanding, reverting in reverse order so each prediction unwinds onto a
		/// clean restore. For when the connection dies.
		/// </summary>
		public void Abandon()
		{
			while (_entries.Count > 0) Revert(_entries.Count - 1, Deny.Timeout);
		}

		static bool Observed(Entry e)
		{
			if (e.Prediction == null) return true;
			try { return e.Prediction.Observed(); }
			catch (Exception x)
			{
				Debug.LogError($"Prediction for request {e.Req} failed its check: {x}");
				// A check that throws settles, rather than holding the entry for a check that never stops throwing.
				return true;
			}
		}

		int IndexOf(ushort seq)
		{
			for (int i = 0; i < _entries.Count; i++) if (_entries[i].Seq == seq) return i;
			return -1;
		}

		void Revert(int i, Deny why)
		{
			var e = _entries[i];
			// The entry is removed before its prediction reverts or any handler runs, so Pending
			// and TryGet already show it gone.
			_entries.RemoveAt(i);
			try { e.Prediction?.Revert(); }
			catch (Exception x) { Debug.LogError($"Prediction for request {e.Req} failed to revert: {x}"); }
			finally
			{
				// These run even after a revert that threw, so each entry still settles once and
				// returns to the pool.
				Reverted?.Invoke(e.Req, e.Seq, why);
				Settled?.Invoke(e.Req, e.Seq);
				Recycle(e);
			}
		}

		void Drop(int i)
		{
			var e = _entries[i];
			_entries.RemoveAt(i);
			Settled?.Invoke(e.Req, e.Seq);
			Recycle(e);
		}

		void Recycle(Entry e)
		{
			e.Prediction = null; // the pool keeps the Entry, not the prediction
			_pool.Push(e);
		}

		sealed class Entry
		{
			public ushort Seq;
			public byte Req;
			public Prediction Prediction;
			public double SentAt;
			public double GrantedAt;
			public State State;
		}
	}
}
