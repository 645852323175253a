namespace RP.Camp
{
    /// <summary>
    /// How a piece of food was put by, packed into bits 2-3 of its fare (see <see cref="Fare"/>), so
    /// 0 to 3. Fresh and Raw are None: not put by at all.
    /// </summary>
    public enum Kept : byte
    {
        None = 0,
        Salted = 1,
        Smoked = 2,
        Dried = 3,
        Fresh = None,
        Raw = None,
    }
}
