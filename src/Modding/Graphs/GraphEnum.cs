/*
 * Converts between graph values and members of the enum E. The members, names and numbers are
 * cached once for each closed E on first use. Read matches text by name or a number by value, and
 * Write gives a member's declared name.
 */
using System;
using System.Collections.Generic;

namespace Modding.Graphs
{
    /// <summary>Reads and writes an enum value on a pin set to that enum's type.</summary>
    public static class GraphEnum<E> where E : struct, Enum
    {
        private static string[] _names;
        private static E[] _values;
        private static long[] _numbers;

        private static void Ensure()
        {
            // A set _names marks the cache as filled, so later calls return here at once.
            if (_names != null) return;
            _values = (E[])Enum.GetValues(typeof(E));
            _numbers = new long[_values.Length];
            _names = new string[_values.Length];
            for (int i = 0; i < _values.Length; i++)
            {
                // Convert.ToInt64 widens each member from its underlying type, so numbers compare
                // as longs.
                _numbers[i] = Convert.ToInt64(_values[i]);
                _names[i] = Enum.GetName(typeof(E), _values[i]);
            }
        }

        /// <summary>A member by name, ignoring case, or by its number; the enum's default otherwise.</summary>
        public static E Read(in Value v)
        {
            Ensure();
            if (v.Held == Held.Text)
            {
                string t = (string)v.Ref;
                for (int i = 0; i < _names.Length; i++)
                    if (string.Equals(_names[i], t, StringComparison.OrdinalIgnoreCase)) return _values[i];
                return default;
            }
            if (v.Held is Held.Int or Held.Float or Held.Bool)
            {
                // The number is truncated toward zero, so 2.9 finds the member numbered 2.
                long n = (long)v.Double;
                for (int i = 0; i < _numbers.Length; i++)
                    if (_numbers[i] == n) return _values[i];
            }
            return default;
        }

        public static Value Write(E e)
        {
            Ensure();
            var comparer = EqualityComparer<E>.Default;
            for (int i = 0; i < _values.Length; i++)
                if (comparer.Equals(_values[i], e)) return Value.Of(_names[i]);
            // A value matching no declared member, such as combined flags, is written as its
            // ToString text.
            return Value.Of(e.ToString());
        }
    }
}
