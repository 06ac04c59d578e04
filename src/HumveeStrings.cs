/*
 * Holds the mod's fixed prompt and message text as compile-time constants, grouped by spawning,
 * engine state, seat prompts, the C-130 aircraft, trunk and seat rules, and debris cleanup. Key
 * hints appear in square brackets. Entries containing {0}, {1} or {2} are composite format
 * strings, so a caller must pass enough arguments for the highest placeholder through
 * string.Format or an equivalent. Because they are const, each value is copied into its callers at
 * compile time, and a change needs those callers rebuilt.
 */
namespace HmmwvMod
{
    internal static class HumveeStrings
    {
        internal const string ModCredit = "mod by Cyretia";

        internal const string SpawnedHud           = "Vehicle spawned — [E] Enter, [J] Engine, [H] Horn, WASD drive, rear [E] Trunk";
        /// <summary>
        /// Needs one argument for {0}. Unlike SpawnedHud, this variant lists only the entry, garage
        /// and trunk keys.
        /// </summary>
        internal const string SpawnedTypedHud      = "{0} spawned — [E] Enter, F1 garage, rear [E] Trunk";
        internal const string AlreadySpawnedHud    = "{0} already spawned — DESPAWN first";
        /// <summary>
        /// Differs from its neighbours in language and uses {0} twice, so the single argument
        /// appears in both places.
        /// </summary>
        internal const string MissingPackHud       = "Нет пака {0} — скопируй Carvehiclemod/{0} с хоста";
        internal const string DespawnedHud         = "{0} despawned";
        internal const string EngineStarted        = "Engine ON — WASD drive, [J] Stop, [H] Horn";
        /// <summary>
        /// A separate variant of EngineStarted that gives its own key list instead of the WASD
        /// line.
        /// </summary>
        internal const string C130EngineStarted    = "Engines ON — [H] T/O/MAX, hold W to speed up, Shift = climb, Ctrl = descend";
        internal const string EngineStopped        = "Engine off — [J] Start";
        /// <summary>
        /// EngineFlooded ends with the [J] instruction, while EngineFloodedStart only states that
        /// starting is refused; keep the two distinct when editing.
        /// </summary>
        internal const string EngineFlooded        = "Engine flooded — roof under water. Clear the roof, then [J]";
        internal const string EngineFloodedStart   = "Engine flooded — cannot start until the roof is above water";

        internal const string HammerDismantle      = "Hammer — [E] Dismantle";
        internal const string TrunkOpen            = "[E] Trunk";
        internal const string DriverExit           = "Driver — WASD drive, [J] Engine, [E] Exit";
        /// <summary>
        /// The LavAd variants add the [Z] swim key to the plain seat texts, and the gunner variant
        /// also adds a [J] Smoke key.
        /// </summary>
        internal const string LavAdDriverExit     = "Driver — WASD, [J] Engine, [Z] Swim in water, [E] Exit";
        internal const string LavAdSwimOn         = "Swim ON — waterjets, WASD paddle, [Z] off";
        internal const string LavAdSwimOff        = "Swim OFF";
        internal const string LavAdSwimNeedWater  = "Swim — only in water";
        internal const string PassengerExit        = "Passenger — [E] Exit";
        internal const string GunnerExit           = "Gunner — mouse aim, LMB fire, [Z] Scope, [C] Weapon, [E] Exit";
        internal const string LavAdGunnerExit     = "Gunner — mouse aim, LMB fire, [Z] Scope, [C] Weapon, [J] Smoke, [E] Exit";
        internal const string TankDriverExit       = "Driver — WASD tracks, [J] Engine, [E] Exit";
        internal const string CommanderExit        = "Commander — mouse look, [Z] Scope, [C] Weapon, [E] Exit";
        internal const string LavAdCommanderExit = "Commander — mouse aim, LMB fire, [Z] Scope, [C] Weapon, [E] Exit";
        internal const string SitDrive             = "[E] Driver";
        internal const string SitGunner            = "[E] Gunner";
        internal const string SitCommander         = "[E] Commander";
        internal const string SitPilot             = "[E] Pilot";
        internal const string SitCopilot           = "[E] Copilot";
        internal const string Passenger            = "[E] Passenger";

        // C-130
        internal const string C130PilotExit        = "Pilot — W/S speed, Shift/Ctrl climb, A/D bank, F/R turn, [Y] gear, [K] ramp, [E] Exit";
        internal const string C130CopilotExit      = "Copilot — [Y] gear, [K] ramp, [L] lights, [E] Exit";
        internal const string C130RotateCue        = "Shift — climb";
        /// <summary>Idle on the runway — full takeoff recipe on one line.</summary>
        internal const string C130FlyHintGround    = "TAKEOFF: [J] [H] T/O  hold W  then Shift   [Y] gear   [K] ramp   [U] AP";
        /// <summary>In the air without AP — plain speed + climb controls.</summary>
        internal const string C130FlyHintAir       = "FLY: W/S speed   Shift/Ctrl climb   A/D bank   F/R turn   [Y] gear   [K] ramp   [U] AP";
        internal const string C130GearUp           = "GEAR UP";
        internal const string C130GearDown         = "GEAR DOWN";
        /// <summary>
        /// {0} takes any value and {1:0} rounds a number to no decimals, so 87.6 shows as props
        /// 88%.
        /// </summary>
        internal const string C130PowerFmt         = "POWER {0} — props {1:0}%";
        internal const string C130RampOpen         = "Ramp OPEN — cargo bay";
        internal const string C130RampClosed       = "Ramp CLOSED";
        internal const string C130ApOn             = "AUTOPILOT ON — hold HDG/ALT/SPD   [U] off";
        internal const string C130ApOff            = "AUTOPILOT OFF";
        internal const string C130ApDenied         = "AP denied — need air + AGL";
        internal const string C130EnterCargo       = "[E] Cargo bay";
        internal const string C130CargoHint        = "Cargo — WASD walk, Shift run, [E] at ramp to exit";

        internal const string TrunkTitle           = "Vehicle Trunk";
        internal const string SeatOccupied         = "Seat occupied";
        /// <summary>
        /// CannotSpawnWhileSeated ends with the [E] exit hint, unlike the other refusal texts.
        /// </summary>
        internal const string OnlyOwnerDrives      = "Only the player who spawned this vehicle can drive";
        internal const string CannotSpawnWhileSeated = "Cannot spawn while seated — exit the vehicle first [E].";

        /// <summary>
        /// Takes one argument, placed after 'removed'. CleanupDoneDetailed needs three, with {1}
        /// and {2} on either side of the arrow.
        /// </summary>
        internal const string CleanupDone          = "F3 CLEAN: removed {0} — press again if still laggy";
        internal const string CleanupDoneDetailed  = "F3 CLEAN: removed {0} | ZDO {1} → {2} — wood/stone/berries/mutant only";
        internal const string CleanupNothing       = "F3 CLEAN: nothing matching nearby";
        /// <summary>
        /// CleanupNothingDetailed takes one argument while CleanupNothing takes none, so arguments
        /// passed to the plain one are never shown.
        /// </summary>
        internal const string CleanupNothingDetailed = "F3 CLEAN: nothing matching (ZDO={0}) — only wood/stone/berries/mutant loot";
        internal const string CleanupStarted       = "F3 CLEAN: clearing wood/stone/berries/mutant loot…";
        internal const string CleanupBusy          = "F3 CLEAN: still running — wait a moment";
        internal const string CleanupNeedWorld     = "Enter the world first";
        /// <summary>
        /// The cleanup strings cover the start, busy, done, nothing-found, not-in-world and
        /// host-only outcomes; the caller chooses which one to show.
        /// </summary>
        internal const string CleanupHostOnly      = "Only host can clean debris in multiplayer [F3]";
    }
}
