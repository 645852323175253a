using System.Collections.Generic;
using Player;

namespace Modding
{
    /// <summary>
    /// Which harness a mod's armor piece can be shown over, and what to put on with it.
    /// </summary>
    public static class ModOutfit
    {
        /// <summary>How many harnesses there are.</summary>
        public static int Harnesses
        {
            get => Modes.Brawl.BrawlKit.HarnessesFor(false);
        }

        /// <summary>The harness's name - "Bare" for none.</summary>
        public static string Name(int outfit)
        {
            // Harness numbers start at 1 because 0 is bare. A number past the last harness is
            // shown as the last one.
            if (outfit <= 0) return "Bare";
            return Modes.Brawl.BrawlKit.Harnesses[UnityEngine.Mathf.Min(outfit, Harnesses) - 1].Name;
        }

        /// <summary>The prefabs of the harness's pieces - none for bare.</summary>
        public static IEnumerable<UnityEngine.GameObject> Pieces(int outfit)
        {
            // Pieces whose prefab isn't found are skipped, so a harness can yield fewer pieces.
            if (outfit <= 0) yield break;
            foreach (var n in Modes.Brawl.BrawlKit.PiecesOf(outfit - 1))
            {
                var p = Saving.Content.Prefab(Modes.Brawl.BrawlKit.PieceId(n));
                if (p is not null) yield return p;
            }
        }

        /// <summary>The harness's pieces that go with <paramref name="mine"/>. A piece is left out when it is on
        /// mine's layer, or on the same spot and drawn over it.</summary>
        public static List<UnityEngine.GameObject> Under(ArmorPiece mine, int outfit)
        {
            var put = new List<UnityEngine.GameObject>();
            foreach (var go in Pieces(outfit))
            {
                var piece = go.GetComponentInChildren<ArmorPiece>(true);
                // A prefab with no ArmorPiece is always kept.
                var same = piece != null && (piece.layer == mine.layer || Outfit.Order(piece.layer) > Outfit.Order(mine.layer)
                    && Outfit.SpotOf(piece.layer) == Outfit.SpotOf(mine.layer));
                if (!same) put.Add(go);
            }
            return put;
        }

        public static bool Fits(ArmorPiece mine, IEnumerable<UnityEngine.GameObject> outfit)
        {
            var all = new List<ArmorPiece>();
            foreach (var go in outfit)
            {
                var piece = go.GetComponentInChildren<ArmorPiece>(true);
                // Outfit pieces on mine's layer are dropped because mine takes their place.
                if (piece is not null && piece.layer != mine.layer) all.Add(piece);
            }
            all.Add(mine);
            // Pieces are sorted by layer order, so each one is checked against only those beneath
            // it.
            all.Sort((a, b) => Outfit.Order(a.layer).CompareTo(Outfit.Order(b.layer)));
            for (var i = 0; i < all.Count; i++)
                if (!Outfit.Allows(all[i], all.GetRange(0, i), out _)) return false;
            return true;
        }

        /// <summary>The harness <paramref name="mine"/> is shown over: <paramref name="wanted"/> when it fits,
        /// else the first harness that does, or -1 when none fits.</summary>
        public static int Taking(ArmorPiece mine, int wanted)
        {
            if (Fits(mine, Under(mine, wanted))) return wanted;
            // else the first harness that fits
            for (var harness = 1; harness <= Harnesses; harness++)
                if (Fits(mine, Under(mine, harness))) return harness;
            return -1;
        }

        /// <summary>What to put on to show <paramref name="piece"/>: the pieces of the harness it fits over, then
        /// the piece itself. Empty when the piece has no armor on it.</summary>
        public static List<UnityEngine.GameObject> Dressed(UnityEngine.GameObject piece, int wanted = 2)
        {
            var mine = piece != null ? piece.GetComponentInChildren<ArmorPiece>(true) : null;
            if (mine == null) return new List<UnityEngine.GameObject>();

            var dress = Taking(mine, wanted);
            // When no harness fits, only the piece itself is returned. The piece is always last,
            // after what goes under it.
            var under = dress >= 0 ? Under(mine, dress) : new List<UnityEngine.GameObject>();
            under.Add(piece);
            return under;
        }
    }
}
