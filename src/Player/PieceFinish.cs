namespace Player {
using UnityEngine;

  /// <summary>A dev override per piece: which finish each of its called-out parts reads as.
  /// Absent or zero on a part the piece's own setting stands.</summary>
  [DisallowMultipleComponent]
  public sealed class PieceFinish : MonoBehaviour {
    public const int FirstPart = 100;

    /// <summary>
    /// Set later overwrites this array in place, keeping its length.
    /// </summary>
    public byte[] tints = new byte[Modes.Brawl.Finish.Names.Length]; // the rest stay zero, which is "its own setting"

    void Start() {
      // The finish is applied once if any tint is set. An all-zero array leaves the piece as it
      // is.
      foreach (byte value in tints) if (value != 0) { Modes.Brawl.Finish.OnPiece(GetComponent<ArmorPiece>(), tints); return; }
    }

    /// <summary>Attaches an override where there is none and overwrites the one there is, then puts
    /// it on the piece.</summary>
    public static void Set(ArmorPiece piece, byte[] tints) {
      if (piece == null || tints == null) return;
      if (!piece.TryGetComponent(out PieceFinish host)) host = piece.gameObject.AddComponent<PieceFinish>();
      // Values are copied rather than kept, so later changes to the caller's array don't reach the
      // piece. Extra values are dropped and missing ones become zero.
      for (int i = 0; i < host.tints.Length; i++) host.tints[i] = i < tints.Length ? tints[i] : (byte)0;
      Modes.Brawl.Finish.OnPiece(piece, host.tints);
    }
  }
}
