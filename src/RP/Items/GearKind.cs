namespace RP.Items
{
  /// What a piece of gear is: a weapon, or something worn on the body.
  public enum GearKind : byte
  {
    Body,
    Weapon,
  }
}
