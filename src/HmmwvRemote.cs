/*
 * Declares three enums for the vehicle code: a byte-sized set of vehicle event codes, a set of
 * gunner shot kinds and a set of gun round size classes.
 */
namespace HmmwvMod
{
    /// <summary>
    /// Every value is explicit and fits in one byte, from 0 to 19.
    /// </summary>
    internal enum HumveeNetEvent : byte
    {
        Horn = 0,
        ParkingOn = 1,
        ParkingOff = 2,
        Door = 3,
        LightsOn = 4,
        LightsOff = 5,
        GearForward = 6,
        GearBack = 7,
        BrakePull = 8,
        EngineStop = 9,
        EngineStall = 10,
        EngineStart = 11,
        SwimOn = 12,
        SwimOff = 13,
        ExtraWheelsOn = 14,
        ExtraWheelsOff = 15,
        HatchesOpen = 16,
        HatchesClose = 17,
        DoorOpen = 18,
        DoorClose = 19
    }

    internal enum GunnerShot
    {
        Bradley25 = 0,
        Lav25 = 1,
        LavSecond = 2,
        Abrams120 = 3,
        M2 = 4,
        Mg = 5,
        ShellDrop = 6
    }

    internal enum GunRoundSize
    {
        Mg,
        Hmg,
        Cannon25,
        CannonM256
    }

}
