using Player;
using UnityEngine;

namespace Showcase
{
    /// <summary>
    /// Kit laid on the ground in rows, for the scene it was built for. The pieces are real armour items, laid as
    /// they stand, and do not move: they are for somebody to pick up and wear later, or to walk past.
    /// </summary>
    public class GearLaidOut : MonoBehaviour
    {
        [Tooltip("The pieces in the order they lie along the rows - inside out reads best: cap and padding, then mail, then plate.")]
        public GameObject[] pieces = new GameObject[0];

        [Tooltip("How far apart they lie along a row, and the rows from each other, world units.")]
        public Vector2 spacing = new Vector2(0.9f, 1f);

        [Min(1)] public int perRow = 6;

        [Tooltip("How far each one lies turned from straight, at most, degrees - laid down by hand, not lined up by rule.")]
        [Range(0f, 30f)] public float untidy = 8f;

        private void Start()
        {
            // The index counts empty entries too, so an empty entry leaves a gap in its row.
            for (int i = 0; i < pieces.Length; i++)
            {
                if (pieces[i] == null) { continue; }
                Vector2 spot = Spot(i);
                var made = Instantiate(pieces[i], spot, Quaternion.identity);
                made.name = pieces[i].name;
                var piece = made.GetComponentInChildren<ArmorPiece>(true);
                if (piece == null)
                {
                    // Not armour: nothing to lay out.
                    Debug.LogWarning($"[Gear] {pieces[i].name} is no armour piece.", this);
                    Destroy(made);
                    continue;
                }
                // Made loose the same way as a piece that has come off a fighter, then stopped and set in its place, turned a little.
                LooseArmor.Drop(piece, spot.y, Vector2.zero, 0f);
                FlyingPart.Halt(piece.transform);
                // A fresh random turn every play, between minus and plus untidy degrees.
                piece.transform.SetPositionAndRotation(spot, Quaternion.Euler(0f, 0f, Random.Range(-untidy, untidy)));
            }
        }

        /// <summary>
        /// Rows run downward. With six to a row and spacing (0.9, 1), piece 7 lies at column 1, row
        /// 1: (0.9, -1) from here.
        /// </summary>
        private Vector2 Spot(int i)
            => (Vector2)transform.position + new Vector2(i % perRow * spacing.x, -(i / perRow) * spacing.y);

        private void OnDrawGizmos()
        {
            Gizmos.color = new Color(0.8f, 0.7f, 0.4f);
            for (int i = 0; i < pieces.Length; i++) { Gizmos.DrawWireCube(Spot(i), new Vector3(spacing.x * 0.8f, spacing.y * 0.6f, 0f)); }
        }
    }
}
