/*
 * Forty-nine player actions, numbered zero to 48 with no gaps. Movement, sprint, roll and crouch
 * come first, then fighting, items, five weapon slots, riding, voice chat and other commands.
 * Because there are no gaps, a table of 49 entries holds exactly one slot per action, indexed by
 * its value. A new action added at the end keeps every earlier number unchanged.
 */
namespace Core
{
    public enum Control
    {
        MoveUp = 0,
        MoveDown = 1,
        MoveLeft = 2,
        MoveRight = 3,
        Sprint = 4,
        Roll = 5,
        Crouch = 6,
        Attack = 7,
        Guard = 8,
        CombatMode = 9,
        Special = 10,
        Visor = 11,
        Interact = 12,
        CycleInteraction = 13,
        UseItem = 14,
        PreviousItem = 15,
        NextItem = 16,
        DropItem = 17,
        DropWeapon = 18,
        Journal = 19,
        AltAttack = 20,
        Weapon1 = 21,
        Weapon2 = 22,
        Weapon3 = 23,
        Weapon4 = 24,
        Weapon5 = 25,
        RideSlower = 26,
        Map = 27,
        NextWeapon = 28,
        PreviousWeapon = 29,
        Holster = 30,
        GetOff = 31,
        Report = 32,
        Yield = 33,
        SwitchTarget = 34,
        OffHand = 35,
        Respawn = 36,
        Emote = 37,
        Talk = 38,
        VoiceLevel = 39,
        Plant = 40,
        MuteMic = 41,
        RideFaster = 42,
        Whistle = 43,
        Zenrilin = 44,
        Build = 45,
        Vote = 46,
        GraphDebugger = 47,
        Language = 48,
    }
}
