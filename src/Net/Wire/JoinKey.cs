using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;

namespace Net.Wire
{
	/// <summary>
	/// The secret an invite carries - and the only thing that admits you.
	///
	/// The join key is compared in constant time and never stored: a host that keeps the code for
	/// rejoining keeps <see cref="Hash(byte[])"/>, which tells nobody how to get in.
	///
	/// <para>
	/// The same sixteen bytes read two ways. As bytes they are the join payload: fourteen random bytes, a
	/// check byte and a format byte, so a key you typed wrong is refused at the door instead of spending a
	/// round trip on it. As text they are <see cref="Format"/>'s twenty-four characters in six groups of
	/// four - Crockford base 32, each char carrying five bits.
	/// </para>
	///
	/// <para>
	/// A code that is not twenty-four of those characters is not a key, it is a name: it is hashed into the
	/// same sixteen bytes and joins that.
	/// </para>
	/// </summary>
	public static class JoinKey
	{
		public const int Length = 16;
		/// <summary>What is random. The byte after it carries the check.</summary>
		public const int RandomBytes = 14;
		/// <summary>A formatted key's text - twenty-four Crockford characters in six groups, twenty-nine with dashes.</summary>
		public const int TextLength = 24;
		/// <summary>What the payload's last byte is.</summary>
		public const byte FormatByte = 1;

		/// <summary>
		/// A character's index in this string is its five-bit value. Format and Value both read it,
		/// so reordering it changes every key's text.
		/// </summary>
		const string Alphabet = "0123456789ABCDEFGHJKMNPQRSTVWXYZ"; // Crockford: no I, L, O or U, so nothing misreads

		public static byte[] Empty() { return new byte[Length]; }

		/// <summary>
		/// Fresh keys. The check is the first byte of SHA-256 over the random part. Passing a
		/// <paramref name="random"/> is for tests, which need a key that does not move between runs.
		/// </summary>
		public static byte[] New(Func<int, byte[]> random = null)
		{
			// Only the first fourteen bytes from a supplied source are used. Fewer than that is
			// refused below.
			byte[] r = random != null ? random(RandomBytes) : Secure(RandomBytes);
			if (r == null || r.Length < RandomBytes)
				throw new ArgumentException($"{RandomBytes} random bytes wanted");
			var key = new byte[Length];
			Buffer.BlockCopy(r, 0, key, 0, RandomBytes);
			// The check byte goes at index 14 and the format byte at 15. IsFormatted and TryParse
			// read them from those same places.
			key[RandomBytes] = Check(key);
			key[15] = FormatByte;
			return key;
		}

		static byte[] Secure(int count)
		{
			var b = new byte[count];
			using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(b);
			return b;
		}

		/// <summary>The first byte of SHA-256 over the random part.</summary>
		static byte Check(byte[] key)
		{
			using (var sha = SHA256.Create())
			{
				byte[] h = sha.ComputeHash(key, 0, RandomBytes);
				return h[0];
			}
		}

		public static bool IsFormatted(byte[] key)
		{
			// Both trailing bytes must agree, so sixteen arbitrary bytes pass by chance about once
			// in 256 × 256 = 65,536.
			return key != null && key.Length == Length && key[15] == FormatByte && key[RandomBytes] == Check(key);
		}

		/// <summary>Six groups of four Crockford base-32 characters: the random part and its check. Null unless formatted.</summary>
		public static string Format(byte[] key)
		{
			if (!IsFormatted(key)) return null;
			// Fifteen bytes are 120 bits, exactly twenty-four characters with no padding. The
			// capacity adds room for the five dashes.
			var sb = new StringBuilder(TextLength + TextLength / 4 - 1);
			int acc = 0, bits = 0;
			for (int i = 0; i < RandomBytes + 1; i++)
			{
				acc = (acc << 8) | key[i];
				bits += 8;
				while (bits >= 5)
				{
					bits -= 5;
					int v = (acc >> bits) & 31;
					// Only the bits not yet emitted are kept, so acc never holds more than twelve
					// bits.
					acc &= (1 << bits) - 1;
					// A dash goes in whenever the next position is a multiple of five less one,
					// giving XXXX-XXXX-… with no trailing dash, because the loop stops at the
					// twenty-fourth character.
					if (sb.Length > 0 && (sb.Length + 1) % 5 == 0) sb.Append('-');
					sb.Append(Alphabet[v]);
				}
			}
			return sb.ToString();
		}

		/// <summary>
		/// Either spelling, back into the sixteen bytes - the formatted key, or a free-form code, which is
		/// hashed into one (see <see cref="Derived"/>). Text that reads as a formatted key but fails its
		/// check is refused as a typo. Case, dividers and the ambiguous characters are forgiven: lobby codes
		/// are read out loud off a screen.
		/// </summary>
		public static bool TryParse(string text, out byte[] key, out string error)
		{
			key = null; error = null;
			if (string.IsNullOrWhiteSpace(text)) { error = "No join key"; return false; }
			string s = text.Trim();
			var bytes = new byte[RandomBytes + 1];
			if (TryDecode(s, bytes, out bool looksLikeKey))
			{
				var decoded = new byte[Length];
				Buffer.BlockCopy(bytes, 0, decoded, 0, bytes.Length);
				decoded[15] = FormatByte;
				// The check is one byte, so a mistyped key that still decodes slips through about
				// once in 256.
				if (decoded[RandomBytes] == Check(decoded))
				{
					key = decoded;
					return true;
				}
			}
			// Text shaped like a key never falls through to Derived. A typo is reported instead of
			// quietly becoming a different derived key.
			if (looksLikeKey) { error = "That join key has a typo"; return false; }
			// This is the trimmed text as typed, so case and inner spacing change a derived key,
			// unlike on the formatted path.
			key = Derived(s);
			return true;
		}

		/// <summary>
		/// The formatted spelling: exactly twenty-four alphabet characters, dividers aside. Any other text
		/// is a free-form code.
		/// </summary>
		static bool TryDecode(string s, byte[] into, out bool looksLikeKey)
		{
			looksLikeKey = false;
			int n = 0;
			foreach (char c in s)
			{
				// Dividers are skipped wherever they stand, so the grouping need not match
				// Format's.
				if (c == '-' || c == ' ' || c == '_') continue;
				int v = Value(c);
				// Any character outside the alphabet makes the text a free-form code. That
				// includes U, which Value does not map.
				if (v < 0) return false;
				n++;
			}
			if (n != TextLength) return false;
			looksLikeKey = true;
			int acc = 0, bits = 0, at = 0;
			foreach (char c in s)
			{
				int v = Value(c);
				if (v < 0) continue;
				acc = (acc << 5) | v;
				bits += 5;
				if (bits >= 8)
				{
					bits -= 8;
					into[at++] = (byte)(acc >> bits);
					acc &= (1 << bits) - 1;
				}
			}
			// 24 × 5 = 120 bits fill exactly fifteen bytes, so this holds whenever the count above
			// matched.
			return at == into.Length;
		}

		static int Value(char c)
		{
			c = char.ToUpperInvariant(c);
			// Crockford: O reads as 0, I and L as 1. A lobby code written on a label is read back by hand.
			if (c == 'O') return 0;
			if (c == 'I' || c == 'L') return 1;
			return Alphabet.IndexOf(c);
		}

		/// <summary>
		/// A code that is plainly not a key is taken as words, and becomes the key every join under that code
		/// agrees on - so they all find the same host, the way they would by tapping an invite.
		/// </summary>
		public static byte[] Derived(string text)
		{
			byte[] h;
			// The fixed prefix is hashed with the text, so changing it moves every derived key.
			// Null hashes as the prefix alone.
			using (var sha = SHA256.Create()) h = sha.ComputeHash(Encoding.UTF8.GetBytes("RenleLor join key\n" + (text ?? string.Empty)));
			var key = new byte[Length];
			// Only the first sixteen of SHA-256's thirty-two bytes are kept.
			Buffer.BlockCopy(h, 0, key, 0, Length);
			return key;
		}

		public static string Hash(byte[] key)
		{
			if (key == null || key.Length != Length) throw new ArgumentException($"A join key is {Length} bytes");
			byte[] h;
			using (var sha = SHA256.Create()) h = sha.ComputeHash(key, 0, Length);
			var sb = new StringBuilder(64);
			foreach (byte b in h) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
			return sb.ToString();
		}

		public static bool Matches(string hashHex, byte[] key)
		{
			if (string.IsNullOrEmpty(hashHex) || hashHex.Length != 64 || key == null || key.Length != Length) return false;
			string mine = Hash(key);
			int diff = 0;
			// Every character is compared with no early exit, so the time taken does not depend on
			// where the first difference lies. Lowercasing lets an upper-case stored hash match
			// Hash's lower-case output.
			for (int i = 0; i < 64; i++) diff |= mine[i] ^ char.ToLowerInvariant(hashHex[i]);
			return diff == 0;
		}

		/// <summary>Is this string plainly a 64-hex Hash, not a formatted key or a code? Formatted keys contain dashes.</summary>
		public static bool IsHash(string hex)
		{
			if (hex == null || hex.Length != 64) return false;
			foreach (char c in hex)
				if ((c < '0' || c > '9') && (c < 'a' || c > 'f') && (c < 'A' || c > 'F'))
					return false;
			return true;
		}
	}
}
