using System;
using UnityEngine;

namespace RP
{
  // A deterministic PRNG for the mining and forging rolls: SplitMix64,
  // integer-only, so the same seed gives the same rolls on every platform.
  public struct Rng
  {
    /// <summary>
    /// A copy of the struct copies the stream, and both copies then yield the same numbers.
    /// </summary>
    public ulong State;

    public Rng(ulong seed) => State = seed;

    public ulong NextU64()
    {
      // SplitMix64.
      ulong z = State += 0x9E3779B97F4A7C15UL;
      z = (z ^ (z >> 30)) * 0xBF58476D1CE4E5B9UL;
      z = (z ^ (z >> 27)) * 0x94D049BB133111EBUL;
      return z ^ (z >> 31);
    }

    // In [0, max), by modulo.
    public int Next(int max)
    {
      // max of 0 or less gives 0 and leaves State untouched.
      return max > 0 ? (int)(((NextU64() >> 1) % (ulong)max)) : 0;
    }

    // In [min, maxExclusive).
    public int Range(int min, int maxExclusive)
    {
      // An empty or inverted range gives min without a roll.
      return maxExclusive > min ? min + Next(maxExclusive - min) : min;
    }

    // True at `permille` per thousand (exact integers - no float rounding).
    public bool Chance(int permille)
    {
      // 0 or less is false and 1000 or more is true, neither consuming a roll. 250 is true on
      // Next(1000) below 250, a 25% chance.
      return permille > 0 && (permille >= 1000 || Next(1000) < permille);
    }

    // True with probability p in [0,1].
    public bool Chance(double p)
    {
      return p > 0 && (p >= 1 || NextDouble() < p);
    }

    // In [0,1), 53-bit so the rounding stays platform-stable.
    public double NextDouble()
    {
      // The top 53 bits times 2^-53; the largest result is (2^53-1)/2^53, below 1.
      return (NextU64() >> 11) * (1.0 / (1UL << 53));
    }

    // Mix two seeds into one.
    public static ulong Mix(ulong a, ulong b)
    {
      var rng = new Rng(a ^ (b * 15111065706836454659UL + 10140184033053478359UL));
      return rng.NextU64();
    }

    // FNV-1a over a string's UTF-16 bytes, widened to u64.
    public static ulong Hash(string text)
    {
      ulong h = 0xCBF29CE484222325UL;
      if (text != null)
      {
        foreach (char c in text)
        {
          // Low byte then high byte of each char.
          h = (h ^ (byte)c) * 0x100000001B3UL;
          h = (h ^ (byte)(c >> 8)) * 0x100000001B3UL;
        }
      }
      return h;
    }
  }

  // The mining and forging configs, parsed once from Resources (RP/mine,
  // RP/forge). A missing file hands null to the parser.
  public static class RpData
  {
    static Mining.MineConfig _mine;
    static Forging.ForgeConfig _forge;

    // Clear the parsed configs so the next read re-runs the JSON parse.
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
    static void ResetStatics()
    {
      _mine = null;
      _forge = null;
    }

    public static void Forget() => ResetStatics();

    /// <summary>
    /// If FromJson gives null, nothing is cached and every read parses again.
    /// </summary>
    public static Mining.MineConfig Mine =>
      _mine ?? (_mine = Mining.MineConfig.FromJson(Text("RP/mine")));

    public static Forging.ForgeConfig Forge =>
      _forge ?? (_forge = Forging.ForgeConfig.FromJson(Text("RP/forge")));

    static string Text(string path)
    {
      var asset = Resources.Load<TextAsset>(path);
      if (asset == null)
      {
        Debug.LogWarning($"[RP] {path}.json not found - using the built-in numbers");
        return null;
      }

      // Mods may patch the text, keyed by the file name.
      return Modding.ModPatches.RpText(path.Substring(path.LastIndexOf('/') + 1), asset.text);
    }
  }
}
