using System.Collections.Generic;
using Alpha;
using Modding.Brains;
using Modes;
using Modes.Brawl;
using Player;
using UI.Pixel;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Modding.Bench
{
    /// <summary>Tries a mod's weapon or piece on the Test Map: the mod is
    /// switched on, the gear is built from the first saved loadout and the
    /// map is started offline once the menu has faded. If the field did not
    /// take the kept gear, it is put on by hand; when the game is back at
    /// the title, the workbench opens again.</summary>
    public sealed class BenchTry : MonoBehaviour
    {
        string _kept;
        LoadoutRecord _gear;
        float _inField = -1f, _began = -1f;

        /// <summary>Starts the Test Map with the given weapon or piece on;
        /// null when it started, else the reason it could not.</summary>
        public static string Run(string mod, string weapon, string piece)
        {
            if (!string.IsNullOrEmpty(mod)) Mods.Switch(mod, true, false);
            // Reloading before the lookups lets the kit lists hold the mod's items.
            Mods.Reload();

            var arena = GameModes.Find("arena");
            if (arena == null) return "The Test Map is not in this build";
            int w = -1, p = -1;
            // w and p stay -1 for a null name, which Gear reads as "not given".
            if (weapon != null && (w = Find(BrawlKit.Weapons, weapon)) < 0) return Missing(mod, weapon);
            if (piece != null && (p = Find(BrawlKit.Pieces, piece)) < 0) return Missing(mod, piece);
            var gear = Gear(w, p);
            Debug.Log("[Bench] trying " + (weapon ?? piece ?? mod)
                + " in the Test Map: " + (gear?.Encode() ?? "own gear"));

            var host = new GameObject("Bench try");
            DontDestroyOnLoad(host);
            var t = host.AddComponent<BenchTry>();
            t._gear = gear;
            ModBench.Leave();
            MainMenu.FadeOut(() =>
            {
                // Stays -1 until the fade ends, so Update cannot reopen the workbench while the
                // menu is still fading.
                t._began = Time.unscaledTime;
                ModeFlow.BeginOffline(arena);
                // The gear is kept for the field to put on when it starts.
                if (gear != null) AlphaMemory.Kept = t._kept = gear.Encode();
            });
            return null;
        }

        static string Missing(string mod, string name)
        {
            foreach (var m in Mods.Loaded)
                if (m.Id == mod)
                    foreach (var was in m.Problems)
                        if (was.StartsWith(Bare(name), System.StringComparison.OrdinalIgnoreCase))
                            return "It could not be made: " + was;
            return Bare(name) + " was not made - is the mod switched on, and saved?";
        }

        /// <summary>
        /// Everything after the last dot: "a.b.Sword" gives "Sword".
        /// </summary>
        static string Bare(string name) =>
            name.Contains(".") ? name.Substring(name.LastIndexOf('.') + 1) : name;

        static int Find(string[] list, string name)
        {
            // Matches in order: exact, then ignoring case, then by the bare name after a dot. The
            // first hit wins, so of two mods with the same bare name the earlier entry is taken.
            int i = System.Array.IndexOf(list, name);
            if (i >= 0) return i;
            for (int k = 0; k < list.Length; k++)
                if (string.Equals(list[k], name, System.StringComparison.OrdinalIgnoreCase)) return k;
            var tail = "." + Bare(name);
            for (int k = 0; k < list.Length; k++)
                if (list[k].EndsWith(tail, System.StringComparison.OrdinalIgnoreCase)) return k;
            return -1;
        }

        /// <summary>The first saved loadout with the given weapon or piece
        /// on; null when neither is given.</summary>
        static LoadoutRecord Gear(int weapon, int piece)
        {
            if (weapon < 0 && piece < 0) return null;
            // With no saved loadout, a fresh one stands in.
            var loadout = Loadouts.Saved.Count > 0 ? Loadouts.Saved[0] : Loadouts.Fresh(0);
            var pieces = new List<int>(loadout.Pieces);
            if (piece >= 0)
            {
                pieces.Add(piece);
                BrawlKit.Settle(pieces, piece);
            }
            // With no weapon given, the loadout's own is kept if valid, else the fallback.
            if (weapon < 0) weapon = BrawlKit.Valid(loadout.Weapon) ? loadout.Weapon : BrawlKit.Fallback;
            // The shield is carried over only with a one-handed weapon.
            int shield = BrawlKit.OneHanded(weapon) ? loadout.Shield : -1;
            return BrawlKit.Record(weapon, pieces, shield, loadout.Carried);
        }

        void Update()
        {
            if (SceneManager.GetActiveScene().name == "ArenaAlpha")
            {
                // Two seconds after the player is alive in the field: if the
                // kept gear is still unclaimed, it is put on by hand.
                var you = PlayerMovement.Local;
                // Stamped once, the first frame the local player is alive.
                if (_inField < 0f && you != null && you.IsAlive) _inField = Time.unscaledTime;
                if (_inField >= 0f && _gear != null && Time.unscaledTime - _inField > 2f)
                {
                    // The kept code is still ours, so the field never claimed it. It is cleared so
                    // it is not applied twice.
                    if (_kept != null && AlphaMemory.Kept == _kept && you != null)
                    {
                        AlphaMemory.Kept = null;
                        BrawlKit.Put(you, _gear);
                        Debug.Log("[Bench] the field kept nothing: the gear was put on by hand");
                    }
                    // Cleared either way, so the check runs once per try.
                    _gear = null;
                }
                return;
            }
            // Back at the title with no mode running: the workbench opens
            // again, once.
            if (_began >= 0f && Time.unscaledTime - _began > 1f && MainMenu.IsUp && !ModeFlow.Running)
            {
                ModBench.Open();
                // The host is destroyed, so the workbench opens only once.
                Destroy(gameObject);
            }
        }
    }
}
