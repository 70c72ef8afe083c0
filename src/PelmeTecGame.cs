/*
 * Keeps a pool of spawn positions and defines four value structs that travel over Netcode for
 * GameObjects. Every enabled SpawnPoints component adds its Transforms to one static list, and the
 * static Get picks a spawn from it by index. CrewRecord, ShiftStats, PlayerStats and ShiftPlan
 * each write and read their fields in one fixed order through NetworkSerialize, and each compares
 * every field in Equals. ShiftStats and PlayerStats also let callers reach a field by enum key.
 * ShiftPlan packs 24 byte-sized ids and 24 byte-sized mods into three ulongs each, beside 24
 * separate score ints.
 */
using System.Collections.Generic;
using System.Linq;
using Steamworks;
using TMPro;
using Unity.Collections;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using Unity.Services.Authentication;
using Unity.Services.Core;
using Unity.Services.Multiplayer;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PelmeTec
{
    /// <summary>
    /// Adds the Transforms set in the Inspector to a pool that all instances share while the
    /// component is enabled, so spawn lookups need no reference to any one instance.
    /// </summary>
    public class SpawnPoints : MonoBehaviour
    {
        public Transform[] Points;
        /// <summary>
        /// Static, so it belongs to the type rather than to any scene object and outlives the
        /// objects that filled it. Destroyed Transforms can stay in it until Get prunes them.
        /// </summary>
        static readonly List<Transform> points = new List<Transform>();
        /// <summary>
        /// Skips null or destroyed entries, and skips Transforms already pooled, so re-enabling a
        /// component or listing a point twice never gives that point two slots.
        /// </summary>
        void OnEnable() { foreach (var t in Points) if (t && !points.Contains(t)) points.Add(t); }
        /// <summary>
        /// Removes one entry per Transform. Because OnEnable never adds a duplicate, this takes the
        /// point out of the pool completely.
        /// </summary>
        void OnDisable() { foreach (var t in Points) points.Remove(t); }
        /// <summary>
        /// Returns a spawn Transform for any int index by wrapping it onto the pool. The result is
        /// never null, because an empty pool gets a fallback first.
        /// </summary>
        public static Transform Get(int index)
        {
            // Unity's overloaded bool is false for destroyed objects, so this drops points whose
            // scene has unloaded before the count is used for the modulo below.
            points.RemoveAll(t => !t);
            // With nothing registered, the modulo below would divide by zero. A fallback point is
            // created so callers always get a position.
            if (points.Count == 0)
            {
                // The fallback object belongs to no SpawnPoints component, so no OnDisable removes
                // it. It stays pooled and is reused until it is destroyed, and then the next empty
                // call creates a new one.
                var fallback = new GameObject("FallbackSpawn");
                fallback.transform.position = Vector3.up * 2f;
                points.Add(fallback.transform);
            }
            // Takes the absolute value before the modulo so negative indexes still land in range.
            // For example, index -5 with three points gives 5 % 3 = 2, the third point.
            return points[Mathf.Abs(index) % points.Count];
        }
    }

    /// <summary>
    /// Crew-level record exchanged over the network. Its field order in NetworkSerialize is the
    /// wire format.
    /// </summary>
    public struct CrewRecord : INetworkSerializable, System.IEquatable<CrewRecord>
    {
        public int   Shifts;
        public int   Best;
        public bool  HasBest;
        public int   Streak;
        public int   BestStreak;
        public bool  NewBest;
        public int   PrevBest;
        public bool  HadBest;
        /// <summary>
        /// Reading and writing both run through this method, so both sides must use the same field
        /// order. Inserting or reordering a field changes the layout for every peer.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            s.SerializeValue(ref Shifts);
            s.SerializeValue(ref Best);
            s.SerializeValue(ref HasBest);
            s.SerializeValue(ref Streak);
            s.SerializeValue(ref BestStreak);
            s.SerializeValue(ref NewBest);
            s.SerializeValue(ref PrevBest);
            s.SerializeValue(ref HadBest);
        }
        /// <summary>
        /// Compares all eight fields exactly. A change to any flag or counter makes two records
        /// unequal.
        /// </summary>
        public bool Equals(CrewRecord o) => Shifts == o.Shifts && Best == o.Best && HasBest == o.HasBest
            && Streak == o.Streak && BestStreak == o.BestStreak && NewBest == o.NewBest
            && PrevBest == o.PrevBest && HadBest == o.HadBest;
    }

    /// <summary>
    /// Per-shift counters, with 39 int kinds reachable by StatKind, plus JobsCompleted and
    /// LongestThrow, which are reached only as fields.
    /// </summary>
    public struct ShiftStats : INetworkSerializable, System.IEquatable<ShiftStats>
    {
        public int  ObjectsThrown;
        public int  BagsMissed;
        public int  TruckResets;
        public int  PlayersHit;
        public int  ConesMoved;
        public int  ToolsDropped;
        public int  PropertyDamage;
        public int  ConesKnocked;
        public int  CoworkersHitWithObjects;
        public int  LongThrows;
        public int  SprayEntries;
        public int  LogsRolledBack;
        public int  Footprints;
        public int  WrongItemsLoaded;
        public int  HornHonks;
        public int  SignsQuestionable;
        public int  ObjectsDropped;
        public int  CoworkersSprayed;
        public int  RimShots;
        public int  LidSlams;
        public int  ItemsLoaded;
        public int  LeftBehind;
        public int  HoseKicks;
        public int  WheelbarrowTips;
        public int  FallenIn;
        public int  ThingsFallenIn;
        public int  AnimalsEscaped;
        public int  AnimalsCarried;
        public int  SupervisorVisits;
        public int  PaintFootprints;
        public int  KnockOuts;
        public int  Revives;
        public int  SnacksEaten;
        public int  Shocked;
        public int  Buried;
        public int  ShutIn;
        public int  LoadsLost;
        public int  WaterHammers;
        public int  PipeBlasts;
        public int  JobsCompleted;
        public float LongestThrow;

        /// <summary>
        /// Matches the 39 int fields that the indexer below maps, from ObjectsThrown through
        /// PipeBlasts. JobsCompleted and LongestThrow are not part of this count.
        /// </summary>
        public const int Count = 39;
        public int this[StatKind k]
        {
            // Maps each StatKind to its field by a chain of comparisons and returns 0 for any kind
            // not listed. Reading JobsCompleted or LongestThrow this way is not possible.
            get => k == StatKind.ObjectsThrown ? ObjectsThrown : k == StatKind.BagsMissed ? BagsMissed : k == StatKind.TruckResets ? TruckResets : k == StatKind.PlayersHit ? PlayersHit : k == StatKind.ConesMoved ? ConesMoved : k == StatKind.ToolsDropped ? ToolsDropped : k == StatKind.PropertyDamage ? PropertyDamage : k == StatKind.ConesKnocked ? ConesKnocked : k == StatKind.CoworkersHitWithObjects ? CoworkersHitWithObjects : k == StatKind.LongThrows ? LongThrows : k == StatKind.SprayEntries ? SprayEntries : k == StatKind.LogsRolledBack ? LogsRolledBack : k == StatKind.Footprints ? Footprints : k == StatKind.WrongItemsLoaded ? WrongItemsLoaded : k == StatKind.HornHonks ? HornHonks : k == StatKind.SignsQuestionable ? SignsQuestionable : k == StatKind.ObjectsDropped ? ObjectsDropped : k == StatKind.CoworkersSprayed ? CoworkersSprayed : k == StatKind.RimShots ? RimShots : k == StatKind.LidSlams ? LidSlams : k == StatKind.ItemsLoaded ? ItemsLoaded : k == StatKind.LeftBehind ? LeftBehind : k == StatKind.HoseKicks ? HoseKicks : k == StatKind.WheelbarrowTips ? WheelbarrowTips : k == StatKind.FallenIn ? FallenIn : k == StatKind.ThingsFallenIn ? ThingsFallenIn : k == StatKind.AnimalsEscaped ? AnimalsEscaped : k == StatKind.AnimalsCarried ? AnimalsCarried : k == StatKind.SupervisorVisits ? SupervisorVisits : k == StatKind.PaintFootprints ? PaintFootprints : k == StatKind.KnockOuts ? KnockOuts : k == StatKind.Revives ? Revives : k == StatKind.SnacksEaten ? SnacksEaten : k == StatKind.Shocked ? Shocked : k == StatKind.Buried ? Buried : k == StatKind.ShutIn ? ShutIn : k == StatKind.LoadsLost ? LoadsLost : k == StatKind.WaterHammers ? WaterHammers : k == StatKind.PipeBlasts ? PipeBlasts : 0;
            set
            {
                // Writes the field matching the kind. An unlisted kind falls through with no
                // effect, so the write is silently dropped.
                switch (k)
                {
                    case StatKind.ObjectsThrown: ObjectsThrown = value; break;
                    case StatKind.BagsMissed: BagsMissed = value; break;
                    case StatKind.TruckResets: TruckResets = value; break;
                    case StatKind.PlayersHit: PlayersHit = value; break;
                    case StatKind.ConesMoved: ConesMoved = value; break;
                    case StatKind.ToolsDropped: ToolsDropped = value; break;
                    case StatKind.PropertyDamage: PropertyDamage = value; break;
                    case StatKind.ConesKnocked: ConesKnocked = value; break;
                    case StatKind.CoworkersHitWithObjects: CoworkersHitWithObjects = value; break;
                    case StatKind.LongThrows: LongThrows = value; break;
                    case StatKind.SprayEntries: SprayEntries = value; break;
                    case StatKind.LogsRolledBack: LogsRolledBack = value; break;
                    case StatKind.Footprints: Footprints = value; break;
                    case StatKind.WrongItemsLoaded: WrongItemsLoaded = value; break;
                    case StatKind.HornHonks: HornHonks = value; break;
                    case StatKind.SignsQuestionable: SignsQuestionable = value; break;
                    case StatKind.ObjectsDropped: ObjectsDropped = value; break;
                    case StatKind.CoworkersSprayed: CoworkersSprayed = value; break;
                    case StatKind.RimShots: RimShots = value; break;
                    case StatKind.LidSlams: LidSlams = value; break;
                    case StatKind.ItemsLoaded: ItemsLoaded = value; break;
                    case StatKind.LeftBehind: LeftBehind = value; break;
                    case StatKind.HoseKicks: HoseKicks = value; break;
                    case StatKind.WheelbarrowTips: WheelbarrowTips = value; break;
                    case StatKind.FallenIn: FallenIn = value; break;
                    case StatKind.ThingsFallenIn: ThingsFallenIn = value; break;
                    case StatKind.AnimalsEscaped: AnimalsEscaped = value; break;
                    case StatKind.AnimalsCarried: AnimalsCarried = value; break;
                    case StatKind.SupervisorVisits: SupervisorVisits = value; break;
                    case StatKind.PaintFootprints: PaintFootprints = value; break;
                    case StatKind.KnockOuts: KnockOuts = value; break;
                    case StatKind.Revives: Revives = value; break;
                    case StatKind.SnacksEaten: SnacksEaten = value; break;
                    case StatKind.Shocked: Shocked = value; break;
                    case StatKind.Buried: Buried = value; break;
                    case StatKind.ShutIn: ShutIn = value; break;
                    case StatKind.LoadsLost: LoadsLost = value; break;
                    case StatKind.WaterHammers: WaterHammers = value; break;
                    case StatKind.PipeBlasts: PipeBlasts = value; break;
                }
            }
        }
        /// <summary>
        /// Reads through the getter and writes back through the setter. Adding 3 to a kind at 4
        /// stores 7, and a kind outside the indexer stays unchanged, because its read gives 0 and
        /// its write is discarded.
        /// </summary>
        public void Add(StatKind k, int v) => this[k] += v;

        /// <summary>
        /// Fixed field order defines the wire layout. JobsCompleted and LongestThrow go last, after
        /// the 39 indexed counters.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            s.SerializeValue(ref ObjectsThrown);
            s.SerializeValue(ref BagsMissed);
            s.SerializeValue(ref TruckResets);
            s.SerializeValue(ref PlayersHit);
            s.SerializeValue(ref ConesMoved);
            s.SerializeValue(ref ToolsDropped);
            s.SerializeValue(ref PropertyDamage);
            s.SerializeValue(ref ConesKnocked);
            s.SerializeValue(ref CoworkersHitWithObjects);
            s.SerializeValue(ref LongThrows);
            s.SerializeValue(ref SprayEntries);
            s.SerializeValue(ref LogsRolledBack);
            s.SerializeValue(ref Footprints);
            s.SerializeValue(ref WrongItemsLoaded);
            s.SerializeValue(ref HornHonks);
            s.SerializeValue(ref SignsQuestionable);
            s.SerializeValue(ref ObjectsDropped);
            s.SerializeValue(ref CoworkersSprayed);
            s.SerializeValue(ref RimShots);
            s.SerializeValue(ref LidSlams);
            s.SerializeValue(ref ItemsLoaded);
            s.SerializeValue(ref LeftBehind);
            s.SerializeValue(ref HoseKicks);
            s.SerializeValue(ref WheelbarrowTips);
            s.SerializeValue(ref FallenIn);
            s.SerializeValue(ref ThingsFallenIn);
            s.SerializeValue(ref AnimalsEscaped);
            s.SerializeValue(ref AnimalsCarried);
            s.SerializeValue(ref SupervisorVisits);
            s.SerializeValue(ref PaintFootprints);
            s.SerializeValue(ref KnockOuts);
            s.SerializeValue(ref Revives);
            s.SerializeValue(ref SnacksEaten);
            s.SerializeValue(ref Shocked);
            s.SerializeValue(ref Buried);
            s.SerializeValue(ref ShutIn);
            s.SerializeValue(ref LoadsLost);
            s.SerializeValue(ref WaterHammers);
            s.SerializeValue(ref PipeBlasts);
            s.SerializeValue(ref JobsCompleted);
            s.SerializeValue(ref LongestThrow);
        }
        /// <summary>
        /// Checks every field, including the two that the indexer does not reach. LongestThrow is
        /// compared with exact float equality.
        /// </summary>
        public bool Equals(ShiftStats o) => ObjectsThrown == o.ObjectsThrown && BagsMissed == o.BagsMissed && TruckResets == o.TruckResets && PlayersHit == o.PlayersHit && ConesMoved == o.ConesMoved && ToolsDropped == o.ToolsDropped && PropertyDamage == o.PropertyDamage && ConesKnocked == o.ConesKnocked && CoworkersHitWithObjects == o.CoworkersHitWithObjects && LongThrows == o.LongThrows && SprayEntries == o.SprayEntries && LogsRolledBack == o.LogsRolledBack && Footprints == o.Footprints && WrongItemsLoaded == o.WrongItemsLoaded && HornHonks == o.HornHonks && SignsQuestionable == o.SignsQuestionable && ObjectsDropped == o.ObjectsDropped && CoworkersSprayed == o.CoworkersSprayed && RimShots == o.RimShots && LidSlams == o.LidSlams && ItemsLoaded == o.ItemsLoaded && LeftBehind == o.LeftBehind && HoseKicks == o.HoseKicks && WheelbarrowTips == o.WheelbarrowTips && FallenIn == o.FallenIn && ThingsFallenIn == o.ThingsFallenIn && AnimalsEscaped == o.AnimalsEscaped && AnimalsCarried == o.AnimalsCarried && SupervisorVisits == o.SupervisorVisits && PaintFootprints == o.PaintFootprints && KnockOuts == o.KnockOuts && Revives == o.Revives && SnacksEaten == o.SnacksEaten && Shocked == o.Shocked && Buried == o.Buried && ShutIn == o.ShutIn && LoadsLost == o.LoadsLost && WaterHammers == o.WaterHammers && PipeBlasts == o.PipeBlasts && JobsCompleted == o.JobsCompleted && LongestThrow == o.LongestThrow;
    }

    /// <summary>
    /// Per-player figures, all floats, so counters and durations share one type. Every field is
    /// reachable through PStat.
    /// </summary>
    public struct PlayerStats : INetworkSerializable, System.IEquatable<PlayerStats>
    {
        public float Thrown;
        public float ConesKnocked;
        public float DriveTime;
        public float Honks;
        public float ToolsDropped;
        public float SprayTime;
        public float HeavyCarry;
        public float Loaded;
        public float WorkTime;
        public float AnimalTime;
        public float Damage;
        public float KnockedOut;
        public float Revived;
        public float Snacks;
        public float GaryTime;
        public float Fed;
        public float this[PStat k]
        {
            // Maps each PStat to its field and returns 0f for a key with no matching branch.
            get => k == PStat.Thrown ? Thrown : k == PStat.ConesKnocked ? ConesKnocked : k == PStat.DriveTime ? DriveTime : k == PStat.Honks ? Honks : k == PStat.ToolsDropped ? ToolsDropped : k == PStat.SprayTime ? SprayTime : k == PStat.HeavyCarry ? HeavyCarry : k == PStat.Loaded ? Loaded : k == PStat.WorkTime ? WorkTime : k == PStat.AnimalTime ? AnimalTime : k == PStat.Damage ? Damage : k == PStat.KnockedOut ? KnockedOut : k == PStat.Revived ? Revived : k == PStat.Snacks ? Snacks : k == PStat.GaryTime ? GaryTime : k == PStat.Fed ? Fed : 0f;
            set
            {
                // A key with no case is ignored, so an unknown stat never throws and is never
                // stored.
                switch (k)
                {
                    case PStat.Thrown: Thrown = value; break;
                    case PStat.ConesKnocked: ConesKnocked = value; break;
                    case PStat.DriveTime: DriveTime = value; break;
                    case PStat.Honks: Honks = value; break;
                    case PStat.ToolsDropped: ToolsDropped = value; break;
                    case PStat.SprayTime: SprayTime = value; break;
                    case PStat.HeavyCarry: HeavyCarry = value; break;
                    case PStat.Loaded: Loaded = value; break;
                    case PStat.WorkTime: WorkTime = value; break;
                    case PStat.AnimalTime: AnimalTime = value; break;
                    case PStat.Damage: Damage = value; break;
                    case PStat.KnockedOut: KnockedOut = value; break;
                    case PStat.Revived: Revived = value; break;
                    case PStat.Snacks: Snacks = value; break;
                    case PStat.GaryTime: GaryTime = value; break;
                    case PStat.Fed: Fed = value; break;
                }
            }
        }
        /// <summary>
        /// Writes or reads all sixteen floats in declaration order. Both peers must agree on this
        /// sequence.
        /// </summary>
        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            s.SerializeValue(ref Thrown);
            s.SerializeValue(ref ConesKnocked);
            s.SerializeValue(ref DriveTime);
            s.SerializeValue(ref Honks);
            s.SerializeValue(ref ToolsDropped);
            s.SerializeValue(ref SprayTime);
            s.SerializeValue(ref HeavyCarry);
            s.SerializeValue(ref Loaded);
            s.SerializeValue(ref WorkTime);
            s.SerializeValue(ref AnimalTime);
            s.SerializeValue(ref Damage);
            s.SerializeValue(ref KnockedOut);
            s.SerializeValue(ref Revived);
            s.SerializeValue(ref Snacks);
            s.SerializeValue(ref GaryTime);
            s.SerializeValue(ref Fed);
        }
        /// <summary>
        /// Exact float comparison, so even a tiny drift in a timer makes the structs unequal.
        /// </summary>
        public bool Equals(PlayerStats o) => Thrown == o.Thrown && ConesKnocked == o.ConesKnocked && DriveTime == o.DriveTime && Honks == o.Honks && ToolsDropped == o.ToolsDropped && SprayTime == o.SprayTime && HeavyCarry == o.HeavyCarry && Loaded == o.Loaded && WorkTime == o.WorkTime && AnimalTime == o.AnimalTime && Damage == o.Damage && KnockedOut == o.KnockedOut && Revived == o.Revived && Snacks == o.Snacks && GaryTime == o.GaryTime && Fed == o.Fed;
    }

    /// <summary>
    /// Holds up to Max slots, each with a byte-wide id, a byte-wide mod value and an int score.
    /// Count is carried with the slots, but none of the accessors here read it or check bounds
    /// against it.
    /// </summary>
    public struct ShiftPlan : INetworkSerializable, System.IEquatable<ShiftPlan>
    {
        public const int Max = 24;
        public int Count;
        /// <summary>
        /// Each ulong holds eight one-byte slots: Ids0 holds slots 0 to 7, Ids1 holds 8 to 15 and
        /// Ids2 holds 16 to 23. Mods0 to Mods2 use the same layout.
        /// </summary>
        public ulong Ids0, Ids1, Ids2;
        public ulong Mods0, Mods1, Mods2;
        public int S0,S1,S2,S3,S4,S5,S6,S7,S8,S9,S10,S11,S12,S13,S14,S15,S16,S17,S18,S19,S20,S21,S22,S23;
        /// <summary>
        /// Picks the word by slot range, then shifts that slot's byte down and masks it. For
        /// example, slot 10 reads Ids1 shifted right by 16 bits, so bits 16 to 23. A slot of 24 or
        /// more falls into the third word at i % 8, so slot 25 reads the same byte as slot 17.
        /// </summary>
        static int Get(ulong a, ulong b, ulong c, int i) => (int)(((i < 8 ? a : i < 16 ? b : c) >> (i % 8 * 8)) & 0xffUL);
        static void Put(ref ulong a, ref ulong b, ref ulong c, int i, int v)
        {
            // Bit offset of the slot's byte inside its word. Slot 10 gives (10 % 8) * 8 = 16.
            int sh = (i % 8) * 8;
            // The mask clears only the target byte, and the value is cut to its low eight bits. So
            // 300 is stored as 44, and -1 is stored and read back as 255.
            ulong mask = ~(0xffUL << sh), val = ((ulong)v & 0xffUL) << sh;
            // Replaces the slot's byte in the chosen word and leaves the other seven slots in that
            // word unchanged.
            if (i < 8) a = (a & mask) | val; else if (i < 16) b = (b & mask) | val; else c = (c & mask) | val;
        }
        /// <summary>
        /// Ids and mods are unsigned bytes on read, so only values from 0 to 255 come back
        /// unchanged.
        /// </summary>
        public int Id(int i) => Get(Ids0, Ids1, Ids2, i);
        public void SetId(int i, int id) => Put(ref Ids0, ref Ids1, ref Ids2, i, id);
        public int Mods(int i) => Get(Mods0, Mods1, Mods2, i);
        public void SetMods(int i, int m) => Put(ref Mods0, ref Mods1, ref Mods2, i, m);
        /// <summary>
        /// Scores are full ints in separate fields, not packed, so they keep their sign and range.
        /// An index outside 0 to 23 returns 0.
        /// </summary>
        public int Score(int i)
        {
            switch (i) { case 0: return S0; case 1: return S1; case 2: return S2; case 3: return S3; case 4: return S4; case 5: return S5; case 6: return S6; case 7: return S7; case 8: return S8; case 9: return S9; case 10: return S10; case 11: return S11; case 12: return S12; case 13: return S13; case 14: return S14; case 15: return S15; case 16: return S16; case 17: return S17; case 18: return S18; case 19: return S19; case 20: return S20; case 21: return S21; case 22: return S22; case 23: return S23; }
            return 0;
        }
        public void SetScore(int i, int v)
        {
            // An index outside 0 to 23 matches no case, and the write is dropped.
            switch (i) { case 0: S0 = v; break; case 1: S1 = v; break; case 2: S2 = v; break; case 3: S3 = v; break; case 4: S4 = v; break; case 5: S5 = v; break; case 6: S6 = v; break; case 7: S7 = v; break; case 8: S8 = v; break; case 9: S9 = v; break; case 10: S10 = v; break; case 11: S11 = v; break; case 12: S12 = v; break; case 13: S13 = v; break; case 14: S14 = v; break; case 15: S15 = v; break; case 16: S16 = v; break; case 17: S17 = v; break; case 18: S18 = v; break; case 19: S19 = v; break; case 20: S20 = v; break; case 21: S21 = v; break; case 22: S22 = v; break; case 23: S23 = v; break; }
        }
        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            // Count goes first, then the three id words, the three mod words and the 24 scores.
            // This order is the wire layout, and reader and writer must keep it the same.
            s.SerializeValue(ref Count);
            s.SerializeValue(ref Ids0); s.SerializeValue(ref Ids1); s.SerializeValue(ref Ids2);
            s.SerializeValue(ref Mods0); s.SerializeValue(ref Mods1); s.SerializeValue(ref Mods2);
            s.SerializeValue(ref S0); s.SerializeValue(ref S1); s.SerializeValue(ref S2); s.SerializeValue(ref S3); s.SerializeValue(ref S4); s.SerializeValue(ref S5); s.SerializeValue(ref S6); s.SerializeValue(ref S7); s.SerializeValue(ref S8); s.SerializeValue(ref S9); s.SerializeValue(ref S10); s.SerializeValue(ref S11); s.SerializeValue(ref S12); s.SerializeValue(ref S13); s.SerializeValue(ref S14); s.SerializeValue(ref S15); s.SerializeValue(ref S16); s.SerializeValue(ref S17); s.SerializeValue(ref S18); s.SerializeValue(ref S19); s.SerializeValue(ref S20); s.SerializeValue(ref S21); s.SerializeValue(ref S22); s.SerializeValue(ref S23);
        }
        /// <summary>
        /// Compares Count, the packed words and every score, so changing a single packed byte makes
        /// two plans unequal.
        /// </summary>
        public bool Equals(ShiftPlan o) => Count == o.Count && Ids0 == o.Ids0 && Ids1 == o.Ids1 && Ids2 == o.Ids2 && Mods0 == o.Mods0 && Mods1 == o.Mods1 && Mods2 == o.Mods2 && S0 == o.S0 && S1 == o.S1 && S2 == o.S2 && S3 == o.S3 && S4 == o.S4 && S5 == o.S5 && S6 == o.S6 && S7 == o.S7 && S8 == o.S8 && S9 == o.S9 && S10 == o.S10 && S11 == o.S11 && S12 == o.S12 && S13 == o.S13 && S14 == o.S14 && S15 == o.S15 && S16 == o.S16 && S17 == o.S17 && S18 == o.S18 && S19 == o.S19 && S20 == o.S20 && S21 == o.S21 && S22 == o.S22 && S23 == o.S23;
    }
}
