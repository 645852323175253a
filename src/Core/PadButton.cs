/*
 * Seventeen gamepad buttons. None is zero, then 1 to 16: the face buttons by compass side,
 * bumpers, triggers, stick clicks, four directions, Start and Select.
 */
namespace Core
{
    public enum PadButton
    {
        None = 0,
        South = 1,
        East = 2,
        West = 3,
        North = 4,
        LeftBumper = 5,
        RightBumper = 6,
        LeftTrigger = 7,
        RightTrigger = 8,
        LeftStick = 9,
        RightStick = 10,
        Up = 11,
        Down = 12,
        Left = 13,
        Right = 14,
        Start = 15,
        Select = 16,
    }
}
