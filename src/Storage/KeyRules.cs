using RP.Items;

namespace Storage
{
  /// <summary>The keys' own few rules, worked out from names alone - kept in one place so everything
  /// that asks means the same thing by them.</summary>
  public static class KeyRules
  {
    /// <summary>Longest a key id is kept after folding.</summary>
    public const int MaxId = 48;

    /// <summary>9pm, when night starts.</summary>
    public const float NightFrom = 21f;

    /// <summary>6am, when night ends.</summary>
    public const float NightTo = 6f;

    /// <summary>The id folded: trimmed, lower case, at most MaxId characters, with a-z, 0-9, '.', '_',
    /// '-' and ':' kept and everything else dashed. Empty for a blank id.</summary>
    public static string Normalize(string keyId)
    {
      if (string.IsNullOrWhiteSpace(keyId)) return "";

      string trimmed = keyId.Trim().ToLowerInvariant();
      var folded = new System.Text.StringBuilder(System.Math.Min(trimmed.Length, MaxId));
      foreach (char letter in trimmed)
      {
        // The limit counts folded characters taken after trimming.
        if (folded.Length >= MaxId) break;
        // Only ASCII is kept, so "Café" folds to "caf-", and "a b" and "a!b" both fold to "a-b"
        // and share a cut.
        bool ascii = letter >= 'a' && letter <= 'z'
                     || letter >= '0' && letter <= '9'
                     || letter == '.' || letter == '_' || letter == '-' || letter == ':';
        folded.Append(ascii ? letter : '-');
      }
      return folded.ToString();
    }

    /// <summary>The cut of a key id: the id folded by Normalize and hashed with FNV-1a, so every
    /// spelling of the same id gives the same cut. 0 is no key and no cut, an empty name's too.</summary>
    public static uint Cut(string keyId)
    {
      string name = Normalize(keyId);
      if (name.Length == 0) return 0;

      // FNV-1a 32-bit offset basis and prime; relies on uint multiplication wrapping outside a
      // checked context.
      uint hash = 2166136261u;
      foreach (char letter in name)
      {
        // After folding every character is ASCII, so hashing chars equals hashing bytes.
        hash = (hash ^ letter) * 16777619u;
      }

      // A real hash of 0 becomes 1 so that 0 keeps meaning no key; ids hashing to 0 and to 1 share
      // cut 1.
      return hash == 0 ? 1u : hash;
    }

    /// <summary>Whether a stack of this tag opens something cut this way.</summary>
    public static bool Opens(ItemTag key, uint cut) { return cut != 0 && key.IsKey && key.KeyCut == cut; }

    /// <summary>The first row of a side holding a key of this cut, -1 if none.</summary>
    public static int FindKey(IStoreSide side, uint cut)
    {
      if (side == null || cut == 0) return -1;
      for (int index = 0; index < side.Count; index++)
      {
        ItemStack held = side[index];
        if (held.Count > 0 && Opens(held.Tag, cut)) return index;
      }
      return -1;
    }

    /// <summary>At or after 9pm and before 6am, for any hour wrapped into a day.</summary>
    public static bool Night(float hour)
    {
      // Wraps into 0..24 for negatives too: -3 becomes 21 (night), 30 becomes 6 (day).
      hour = (hour % 24f + 24f) % 24f;
      // Or, not and, because night runs across midnight.
      return hour >= NightFrom || hour < NightTo;
    }
  }
}
