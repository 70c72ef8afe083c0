/*
 * Defines the named value sets the game's code shares, including input actions, tools, grab and
 * sound kinds, shift states, chaos modifiers, and damage and stat categories. Nearly all are plain
 * positional enums, so each member's number is its place counting from zero, and inserting or
 * reordering a member renumbers every member after it. ChaosMod alone is a bit-flag set meant to
 * be combined. DamageKind uses its Props member as a divider between general damage kinds and
 * named items.
 */
using System;

namespace PelmeTec
{
    public enum VoiceMode : int
    {
        OpenMic,
        PushToTalk,
        Off,
        /// <summary>
        /// Activate shares the value 0 with OpenMic, so a check against either name matches the
        /// same setting; it is not a fourth mode.
        /// </summary>
        Activate = OpenMic   // the voice-activated mic, as the settings checks name it
    }

    public enum Act : int
    {
        /// <summary>
        /// Numbered 0 for Move through 14 for Screenshot, giving fifteen actions in this order.
        /// </summary>
        Move,
        Jump,
        Sprint,
        Interact,
        Use,
        Secondary,
        Vehicle,
        Horn,
        Reset,
        Emote,
        Ping,
        Talk,
        Radio,
        Pause,
        Screenshot
    }

    public enum ToolType : int
    {
        Chainsaw, Wrench, Broom, Tamper, Shovel, Washer, Hook, Hands, Roller
    }

    public enum GrabKind : int
    {
        Prop, Trash, Log, Tool, Cone, Heavy, Box
    }

    public enum ImpactSound : int
    {
        Soft,
        Plastic,
        Wood,
        Metal,
        Heavy,
    }

    public enum TaskKind : int
    {
        Targets,
        Deliver,
        Clear,
        Place,
        Upright
    }

    public enum JobCategory : int
    {
        Quick,
        Standard,
        Major
    }

    /// <summary>
    /// Byte-backed with states 0 to 6 in the order listed, so any ordered comparison between states
    /// follows this listing.
    /// </summary>
    public enum ShiftState : byte
    {
        Lobby,
        Starting,
        Dispatching,
        IncidentActive,
        IncidentComplete,
        ShiftComplete,
        ReturnToYard
    }

    /// <summary>A red-tag the boss writes up at sign-off: the worst damage, or getting folks riled.</summary>
    public enum WriteUpReason : byte
    {
        /// <summary>
        /// None is 0, which is also the default for a field of this type that was never set.
        /// </summary>
        None,
        Damage,
        Townsfolk
    }

    /// <summary>A surprise the crew walks into while the boss radios in.</summary>
    [Flags]
    public enum ChaosMod : int
    {
        /// <summary>
        /// None is the empty set; with [Flags], HasFlag(None) is true for any value, so test for no
        /// modifiers by equality with None.
        /// </summary>
        None        = 0,
        /// <summary>
        /// Each modifier has its own bit, so several can stack: Rain | Wind is 3, and all six
        /// together make 63.
        /// </summary>
        Rain        = 1 << 0,
        Wind        = 1 << 1,
        TinyZone    = 1 << 2,
        MissingTool = 1 << 3,
        Supervisor  = 1 << 4,
        Cursed      = 1 << 5
    }

    public enum Holiday : byte
    {
        None, ChineseNewYear, Valentines, StPatricks, Easter, CincoDeMayo, July4,
        Birthday, Halloween, DayOfTheDead, Christmas
    }

    /// <summary>Gary's standing at shift end.</summary>
    public enum GaryFate : byte
    {
        WithCrew, Home, Lost, Sawn
    }

    public enum SfxId : int
    {
        /// <summary>
        /// Numbered 0 for Click through 33 for Cash; the trailing comma after Cash lets a new sound
        /// be appended without editing the line above it.
        /// </summary>
        Click,
        RadioChirp,
        Accepted,
        Complete,
        Pickup,
        Drop,
        Thunk,
        Pop,
        Chainsaw,
        Water,
        Wrench,
        Engine,
        Horn,
        ShiftSting,
        Whoosh,
        Ratchet,     // chainsaw pull-start
        Splash,
        Countdown,
        Sweep,       // broom
        ImpactLight,
        ImpactMetal,
        PoleCrash,    // big tall prop gives way
        Bonk,
        EngineRev,    // hard acceleration / redline
        Shovel,       // scoop + dump
        WasherMotor,  // powerwash build-up hum
        Zap,
        StepHard,
        StepGrass,
        StepMetal,
        StepWater,
        Cheer,        // crowd reaction when an incident wraps
        Stamp,        // boss signs off / writes you up
        Cash,
    }

    public enum StuckKind : byte
    {
        None, Buried, ShutIn
    }

    public enum Curse : byte
    {
        None, Haunted, Slippery, Party
    }

    public enum SnackEffect : byte
    {
        None, Zoomies, Bobblehead, MoonLegs, Burps, FoodComa, Hiccups, Blurry, Backwards, Butterfingers, Dizzy
    }

    public enum KoCause : byte
    {
        Truck, Fall, Bonk, Test, Nap, Shock
    }

    public enum PStat : int
    {
        /// <summary>
        /// Sixteen int-backed stats, numbered 0 for Thrown through 15 for Fed.
        /// </summary>
        Thrown, ConesKnocked, DriveTime, Honks, ToolsDropped, SprayTime, HeavyCarry, Loaded,
        WorkTime, AnimalTime, Damage, KnockedOut, Revived, Snacks, GaryTime, Fed
    }

    /// <summary>The shop's collateral tally, broken out by what got hit.</summary>
    public enum DamageKind : byte
    {
        Dents, ThrownObjects, SawCuts, FenderBenders, Flames, Misc,
        /// <summary>
        /// Props is 6, and any kind greater than Props is a named item, so new general kinds go
        /// before it and new items after it.
        /// </summary>
        Props, // kinds past this one are named items
        Streetlight, TrafficLight, ParkLight,
        StreetSign, Tree, Fence, Hedge, Flagpole, Billboard, Umbrella, Memorial, Hydrant,
        TrashCan, WheelieBin, Dumpster, Bench, Planter, TirePile, Pallet, Boxes, PowerBox,
        PortableToilet, Shed, BeachChair, ParkedCar, ParkedVan, Pickup, Taxi, PoliceCar, Ambulance,
        FireTruck, GarbageTruck, Bus, Playground, Fountain, Mailbox, ParkingMeter, NewspaperBox,
        PhoneBooth, BusShelter, VendingMachine, FoodCart, RecyclingBin, SandwichBoard,
        Tacos, Noodles, Cafe, Bistro, Candy, Pizza, Diner, Donuts, Juice, PorchLight
    }

    public enum StatKind
    {
        /// <summary>
        /// No underlying type is given, so members are int-backed and numbered from 0 in the order
        /// listed.
        /// </summary>
        ObjectsThrown, BagsMissed, TruckResets, PlayersHit, ConesMoved, ToolsDropped,
        PropertyDamage, ConesKnocked,
        CoworkersHitWithObjects, LongThrows, SprayEntries, LogsRolledBack, Footprints,
        WrongItemsLoaded, HornHonks, SignsQuestionable, ObjectsDropped, CoworkersSprayed,
        RimShots, LidSlams, ItemsLoaded, LeftBehind, HoseKicks, WheelbarrowTips, FallenIn,
        ThingsFallenIn, AnimalsEscaped, AnimalsCarried, SupervisorVisits, PaintFootprints,
        KnockOuts, Revives, SnacksEaten, Shocked, Buried, ShutIn, LoadsLost,
        WaterHammers, PipeBlasts
    }
}
