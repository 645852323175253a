#nullable enable
using System;
using System.Collections.Generic;

namespace Modding.Graphs;

/// <summary>
/// A map from value to value: a Value key can be an object and not only a name, which is why a
/// graph's values live in this rather than a plain dictionary. Kept as parallel lists, because the
/// two things that must be quick — looking up and setting — are quick, and because the order things
/// were set in is the order they are given back in, which makes a drawing of one the same every time.
/// </summary>
public sealed class GraphMap
{
	public const int Most = 100_000;

	readonly List<Value> _keys = new ();

	readonly List<Value> _values = new ();

	readonly Dictionary<MapKey, int> _at = new ();

	public int Count => _keys.Count;

	public IReadOnlyList<Value> Keys => _keys;

	public IReadOnlyList<Value> Values => _values;

	/// <summary>False for a key never set, which is not the same as one set to nothing.</summary>
	public bool TryGet(in Value key, out Value value)
	{
		if (_at.TryGetValue(MapKey.Of(in key), out var i))
		{
			value = _values[i];
			return true;
		}

		value = Value.Nothing;
		return false;
	}

	public bool Has(in Value key) => _at.ContainsKey(MapKey.Of(in key));

	/// <summary>False when the map is full and the key is new.</summary>
	public bool Set(in Value key, in Value value)
	{
		var k = MapKey.Of(key);

		if (_at.TryGetValue(k, out var i))
		{
			_values[i] = value;
			return true;
		}

		// The cap counts distinct keys. Replacing the value of a key already present still works
		// when the map is full.
		if (_keys.Count >= Most) return false;

		_at[k] = _keys.Count;
		_keys.Add(key);
		_values.Add(value);
		return true;
	}

	public bool Remove(in Value key)
	{
		var k = MapKey.Of(key);

		if (!_at.TryGetValue(k, out var i)) return false;

		_at.Remove(k);
		_keys.RemoveAt(i);
		_values.RemoveAt(i);

		// Every entry after the removed one shifts down by one, so its index in _at is rewritten.
		// Removing from 5 entries at index 2 moves the old 3 and 4 to 2 and 3. This makes removal
		// linear, while look-up and set stay hashed.
		for (var j = i; j < _keys.Count; j++) _at[MapKey.Of(_keys[j])] = j;

		return true;
	}

	public void Clear()
	{
		_keys.Clear();
		_values.Clear();
		_at.Clear();
	}

	public GraphMap Copy()
	{
		var m = new GraphMap();

		// Setting the entries in order keeps the copy's order the same as this map's.
		for (var i = 0; i < _keys.Count; i++) m.Set(_keys[i], _values[i]);

		return m;
	}

	// What an object is judged by is the thing it is, not the Address asked about it — a name written out and
	// the same actor found another way are one thing to a map.
	readonly struct MapKey : IEquatable<MapKey>
	{
		readonly byte _kind;

		readonly double _n;

		readonly object? _r;

		MapKey(byte kind, double n, object? r)
		{
			_kind = kind;
			_n    = n;
			_r    = r;
		}

		/// <summary>
		/// Each kind gets its own tag, so the text "1" and true are not the number 1.
		/// </summary>
		public static MapKey Of(in Value v) =>
			v.Held switch
			{
				// A number is one key whether it is whole or not, so 1 and 1.0 are one key.
				Held.Int or Held.Float => new MapKey(1, v.Number, null),
				Held.Bool              => new MapKey(2, v.Number, null),
				Held.Text              => new MapKey(3, 0, v.Ref),
				// Differently written names of one actor are one key — an Address not yet resolved judges by its text.
				Held.Object => new MapKey(4, 0, v.Ref is Address a ? (a.Resolved && a.Target != null ? a.Target : a.Text) : v.Ref),
				// What is written out decides whether two come apart, not what is found.
				Held.Vector or Held.Colour => new MapKey(5, 0, v.Text),
				// Anything else is one key.
				_ => new MapKey(0, 0, null),
			};

		/// <summary>
		/// double.Equals holds two NaNs equal, unlike ==, so a NaN key can be found again.
		/// </summary>
		public bool Equals(MapKey o) => _kind == o._kind && _n.Equals(o._n) && Equals(_r, o._r);

		public override bool Equals(object? o) => o is MapKey k && Equals(k);

		/// <summary>
		/// Built only from the fields Equals compares, so equal keys always hash alike.
		/// </summary>
		public override int GetHashCode() => _kind * 397 ^ _n.GetHashCode() ^ (_r != null ? _r.GetHashCode() : 0);
	}
}
