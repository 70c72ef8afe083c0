/*
 * Runs a cooperative work shift on a Netcode server. The host starts it from the lobby, BuildPlan
 * fills a ShiftPlan with job indices and chaos mods, and each frame Update compares PhaseElapsed
 * with the phase durations to call Dispatch, CompleteIncident, FinishCalls and EndShift in turn.
 * While the shift runs, Update also calls the haul, clipboard, mascot, write-up, supervisor and
 * stray ticks, which feed TotalScore, Stats and the damage Bill that clients read through network
 * variables. On clients, OnStateChangedLocal and the Rpc methods only play sound and effects and
 * show HUD lines. At the end, pay, rating and the crew record are worked out from those variables,
 * and the host stores the record in PlayerPrefs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.SceneManagement;
using Random = UnityEngine.Random;

namespace PelmeTec
{
    /// <summary>
    /// Brain of the shift. The server runs the job plan:
    ///   Starting -> Dispatching -> IncidentActive ->
    ///   IncidentComplete -> ... -> ReturnToYard (while items are
    ///   still out) -> ShiftComplete.
    /// Also keeps the pay, the damage bill, player stats and the
    /// crew records.
    /// </summary>
    public partial class ShiftManager : NetworkBehaviour
    {
        /// <summary>
        /// Set in both Awake and OnNetworkSpawn. OnNetworkDespawn clears it only while it still
        /// points at this object, so a newer manager that has already registered keeps its slot.
        /// </summary>
        public static ShiftManager Instance { get; private set; }

        // Break room props: snacks, and Gary, a traffic cone mascot.
        // Bring Gary home; lose him and the report says near which
        // job he was left.
        public GameObject[] SnackPrefabs;

        /// <summary>
        /// SpawnStreetFood picks one of these at random. When the array is null or empty, neither
        /// the shift-start scatter nor ServerSpillFood spawns anything.
        /// </summary>
        public GameObject[] StreetFoodPrefabs;
        /// <summary>
        /// When this is unset, ServerGaryFate returns at once, so the Gary variable keeps its
        /// default value and ResultsVoice reads that default.
        /// </summary>
        public GameObject GaryPrefab;
        /// <summary>
        /// ServerRestockSnacks fills the bed up to this count, and it also uses the count to centre
        /// the row of slots across the bed.
        /// </summary>
        public const int SnacksInBed = 3;
        /// <summary>
        /// Only ServerBreakRoomSpawn assigns this, on the server. On clients it stays null, so
        /// GaryCone and GaryTick have nothing to act on there.
        /// </summary>
        Grabbable gary;
        public Grabbable GaryCone => gary;
        /// <summary>
        /// ServerGaryFate writes this once, when the shift ends. ResultsVoice and GaryLine read it
        /// to choose the closing line.
        /// </summary>
        public NetworkVariable<GaryFate> Gary = new NetworkVariable<GaryFate>();
        /// <summary>
        /// Index into Incidents of the job waypoint nearest to where Gary was left. It stays -1
        /// until a Lost fate is worked out.
        /// </summary>
        public NetworkVariable<int> GaryLostNear = new NetworkVariable<int>(-1);
        /// <summary>
        /// Tracks both the break-room snacks and the bed snacks, so ServerRestockSnacks can count
        /// how many are already in the bed. Entries for eaten or despawned snacks are pruned before
        /// each count.
        /// </summary>
        readonly System.Collections.Generic.List<Grabbable> snacks = new System.Collections.Generic.List<Grabbable>();

        // Street food: a handful of snacks scattered around town next
        // to food props (carts, stalls, vending machines). Scattered
        // again at each shift start.
        public const int StreetFoodCount = 12;
        /// <summary>
        /// SpawnStreetFood never tracks more than this many pieces. At the limit it despawns the
        /// oldest first, so a spill late in the shift can push out pieces scattered at the start.
        /// </summary>
        public const int StreetFoodCap = 24;
        /// <summary>
        /// The prop kinds that ServerScatterStreetFood treats as food props when it picks spots
        /// around town.
        /// </summary>
        static readonly System.Collections.Generic.HashSet<DamageKind> FoodSpots = new System.Collections.Generic.HashSet<DamageKind>
        {
            DamageKind.FoodCart, DamageKind.Tacos, DamageKind.Noodles, DamageKind.VendingMachine, DamageKind.Cafe, DamageKind.Bistro,
            DamageKind.Candy, DamageKind.Pizza, DamageKind.Diner, DamageKind.Donuts, DamageKind.Juice,
        };

        // Clipboard rule: one crew member (the foreman) holds the job
        // sheet and reads it out. Rotates at each dispatch, and passes
        // on if the holder leaves or stays knocked out.
        public NetworkVariable<bool> ClipboardRule = new NetworkVariable<bool>(true);

        /// <summary>
        /// Client id of the clipboard holder. ulong.MaxValue means nobody holds it: SetState writes
        /// that on Lobby, ReturnToYard and ShiftComplete, and ServerPassClipboard writes it when
        /// the rule is off or the crew has fewer than two members.
        /// </summary>
        public NetworkVariable<ulong> Foreman = new NetworkVariable<ulong>(ulong.MaxValue);
        /// <summary>
        /// Time.time when the foreman was first seen knocked out, or -1 while no knockout is being
        /// timed.
        /// </summary>
        float foremanOutSince = -1f;

        // Points for each job item brought back to the yard once its
        // job is over.
        public const int HaulValue = 50;

        /// <summary>
        /// Counts every item registered as haul this shift, including those already delivered.
        /// Hauled counts the delivered ones, so HaulOutstanding is the difference between the two.
        /// </summary>
        public NetworkVariable<int> HaulTotal = new NetworkVariable<int>();
        public NetworkVariable<int> Hauled = new NetworkVariable<int>();

        // The return has its own clock: the crew gets a few minutes
        // to pack and park. Clocks out six seconds after the truck
        // stops in the yard. ParkedSince is -1 while the truck is
        // not parked.
        public const float ClockOutTime = 6f;

        public const float ReturnTimeLimit = 240f;
        /// <summary>
        /// Shifted forward by ServerHold after a pause, so a pause does not eat into the clock-out
        /// countdown.
        /// </summary>
        public NetworkVariable<double> ParkedSince = new NetworkVariable<double>(-1);
        /// <summary>
        /// Maps each job item to the job it came from. HaulTick scores an item only after that
        /// job's Running flag is false, and a null job does not hold it back.
        /// </summary>
        readonly System.Collections.Generic.Dictionary<Grabbable,IncidentBase> haul = new System.Collections.Generic.Dictionary<Grabbable, IncidentBase>();
        /// <summary>
        /// A reusable snapshot of haul. HaulTick iterates over this copy so it can remove entries
        /// from the dictionary itself inside the loop.
        /// </summary>
        readonly System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Grabbable,IncidentBase>> haulScan = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<Grabbable, IncidentBase>>();

        public IEnumerable<Grabbable> HaulItems => haul.Keys;
        /// <summary>
        /// Clamped at zero. Example: HaulTotal 5 and Hauled 3 give 2 items still out.
        /// </summary>
        public int HaulOutstanding => Mathf.Max(0, HaulTotal.Value - Hauled.Value);
        public bool IsReturning => State.Value == ShiftState.ReturnToYard;

        /// <summary>
        /// Reads the full six seconds while the truck is not parked. Example: parked at server time
        /// 100 and Now 104 leaves 2 seconds. It stops at zero rather than going negative.
        /// </summary>
        public float ClockOutLeft =>
            ParkedSince.Value < 0 ? ClockOutTime : Mathf.Max(0f, ClockOutTime - (float)(Now - ParkedSince.Value));

        /// <summary>
        /// Unregisters an item without scoring it. The total drops only when the item was actually
        /// in haul, so a second call for the same item changes nothing.
        /// </summary>
        public void ServerDropHaul(Grabbable g)
        {
            if (!IsServer || g == null) return;
            if (haul.Remove(g)) HaulTotal.Value = Mathf.Max(0, HaulTotal.Value - 1);
        }

        /// <summary>
        /// Ignores an item that is already registered, so HaulTotal counts each item once however
        /// often it is reported.
        /// </summary>
        public void ServerAddHaul(Grabbable g, IncidentBase job)
        {
            if (!IsServer || g == null || haul.ContainsKey(g)) return;
            haul[g] = job;
            HaulTotal.Value++;
        }

        /// <summary>
        /// Called from StartShiftRpc. It also sets ParkedSince back to -1 so the new shift does not
        /// begin with a parked countdown.
        /// </summary>
        void ResetHaul()
        {
            haul.Clear();
            HaulTotal.Value = 0;
            Hauled.Value = 0;
            ParkedSince.Value = -1;
        }

        /// <summary>
        /// HaulTick runs at most every half second, and this holds the Time.time of the next
        /// allowed run.
        /// </summary>
        float nextHaulTick;
        /// <summary>
        /// Minimum waypoint distance that BuildPlan's Take prefers between a new job and the jobs
        /// already picked.
        /// </summary>
        const float SpreadMin = 55f;

        /// <summary>
        /// Every half second, checks each registered item. Items that no longer exist are dropped.
        /// Items whose job is over and that rest in the yard are scored, counted and despawned.
        /// </summary>
        void HaulTick()
        {
            if (Time.time < nextHaulTick) return;
            nextHaulTick = Time.time + 0.5f;
            WorkTruck truck = WorkTruck.Instance;
            // Speeds below 1.2 count as stopped. The bed check further down uses this, and
            // ReturnTick uses the same threshold for parking.
            bool stopped = truck && truck.Speed < 1.2f;
            haulScan.Clear();
            // Copies the dictionary entries because the loop below removes entries from haul.
            haulScan.AddRange(haul);
            foreach (KeyValuePair<Grabbable, IncidentBase> kv in haulScan)
            {
                Grabbable g = kv.Key;
                if (!g || !g.IsSpawned)
                {
                    haul.Remove(kv.Key);
                    // The total is lowered but never below Hauled, so HaulOutstanding cannot go
                    // negative. Example: HaulTotal 3, Hauled 2, one item vanishes: max(2, 2) keeps
                    // 2, which leaves 0 outstanding.
                    HaulTotal.Value = Mathf.Max(Hauled.Value, HaulTotal.Value - 1);
                    continue;
                }
                // Only once its job is over, on the ground in the yard,
                // and not while riding in a moving truck.
                if (kv.Value && kv.Value.Running.Value) continue;
                // A carried item, or one outside the yard rectangle, keeps waiting and is checked
                // again on the next pass.
                if (g.IsHeld || !InYard(g.transform.position)) continue;
                if (truck && IncidentBase.Inside(truck.BedZone, g.transform.position, 0.3f) && !stopped) continue;
                // Removing the item here, before the delayed despawn, stops it from being scored
                // twice while DespawnHauled waits.
                haul.Remove(g);
                Hauled.Value++;
                // Each item is worth HaulValue points, which is 50 points or $500 at PayPerPoint.
                TotalScore.Value += HaulValue;
                AddStat(StatKind.ItemsLoaded, 1);
                g.Collected = true;
                HaulFxRpc(g.transform.position, HaulValue);
                StartCoroutine(DespawnHauled(g));
            }
        }

        /// <summary>
        /// Waits 0.6 seconds after scoring. It then stops if the item is already gone, and
        /// otherwise releases it from any player holding it before despawning it.
        /// </summary>
        IEnumerator DespawnHauled(Grabbable g)
        {
            yield return new WaitForSeconds(0.6f);
            if (!g || !g.IsSpawned) yield break;
            if (g.IsHeld) g.ServerRelease(Vector3.zero, false);
            g.NetworkObject.Despawn(true);
        }

        /// <summary>
        /// Runs on every peer. The toast shows dollars, not points, so 50 points reads as $500.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void HaulFxRpc(Vector3 pos, int points)
        {
            Fx.Poof(pos + Vector3.up * 0.5f, CS.Go);
            Sfx.PlayAt(SfxId.Pop, pos, 1f, Random.Range(1.05f, 1.2f), 0f);
            if (GameHud.Instance) GameHud.Instance.Toast("HAULED BACK  +" + Money(points * PayPerPoint));
        }

        /// <summary>
        /// Called after the last job's complete phase. With items still out it resets the parked
        /// timer and moves to ReturnToYard. Otherwise it ends the shift at once.
        /// </summary>
        void FinishCalls()
        {
            if (HaulOutstanding > 0)
            {
                ParkedSince.Value = -1;
                SetState(ShiftState.ReturnToYard);
                return;
            }
            EndShift();
        }

        /// <summary>
        /// Also reached from ReturnTick and ServerWriteUp. AddStat works only while OnShift, so the
        /// left-behind count must be added before SetState(ShiftComplete). The fate, rating and
        /// record are also written before the state change so that clients reacting to
        /// ShiftComplete can read them.
        /// </summary>
        void EndShift()
        {
            AddStat(StatKind.LeftBehind, HaulOutstanding);
            ServerGaryFate();
            RatingIndex.Value = PickRating();
            ServerRecordShift();
            SetState(ShiftState.ShiftComplete);
        }

        /// <summary>
        /// The truck counts as parked when it is inside the yard and moving slower than 1.2.
        /// Driving off resets ParkedSince to -1. Example: parked 10 seconds into the phase, the
        /// shift ends at about 16 seconds unless every item arrives sooner.
        /// </summary>
        void ReturnTick()
        {
            WorkTruck truck = WorkTruck.Instance;
            bool parked = truck && InYard(truck.transform.position) && truck.Speed < 1.2f;
            if (!parked)
            {
                if (ParkedSince.Value >= 0) ParkedSince.Value = -1;
            }
            else if (ParkedSince.Value < 0) ParkedSince.Value = Now;
            // Three ways out: nothing left to haul, six seconds parked, or ReturnTimeLimit seconds
            // since SetState entered ReturnToYard.
            if (HaulOutstanding == 0 || (parked && ClockOutLeft <= 0f) || PhaseElapsed > ReturnTimeLimit) EndShift();
        }

        // Score stamped on a job the crew called off.
        public const int CalledOffScore = -1;

        /// <summary>
        /// The server picks an index at random and sends it through CallOffRpc, which clamps it
        /// into range on each client.
        /// </summary>
        static readonly string[] CallOffLines = new string[]
        {
            "Copy. I'll write it up as 'it was like that when we got there.'",
            "Calling it? Bold. Unpaid, but bold.",
            "Fine. Somebody with a manual will take it from here.",
            "Understood. Leave it. Nobody look at it on the way out.",
        };

        /// <summary>
        /// Time.time of the host's call-off, or -1. While it is set, Update waits 0.25 seconds and
        /// then moves to IncidentComplete without running CompleteIncident, so no pay is added.
        /// </summary>
        float calledOffAt = -1f;
        /// <summary>
        /// Holds the caller's name, cut to 60 characters by ServerCallOff before it is stored, for
        /// CalledOffBy on every peer.
        /// </summary>
        readonly NetworkVariable<FixedString64Bytes> calledOffBy = new NetworkVariable<FixedString64Bytes>();

        // Dispatch lines for big hits and damage milestones: voice clip
        // and transcript.
        public static readonly (string, string)[] Callouts = new[]
        {
            ("vo_bill_0", "Was that a traffic light? Those are on a timer, Crew Twelve. Were."), ("vo_bill_1", "Crew Twelve, the town memorial is not a jobsite. It is a memorial. Was."), ("vo_bill_2", "Did you just hit the fire truck? Who do we call now?"), ("vo_bill_3", "Crew Twelve, the police would like a word. Several words."), ("vo_bill_4", "Please do not hit the ambulance. We may need the ambulance."),
            ("vo_bill_5", "The bus company is on line two. They sound upset."), ("vo_bill_6", "That was sanitation's truck. They were having a good day."), ("vo_bill_7", "The children's playground. Really. Okay."), ("vo_bill_8", "Half of Elm Street just lost power. Coincidence, I'm sure."), ("vo_bill_9", "Accounting just felt a disturbance."),
            ("vo_bill_10", "I heard that from here, Crew Twelve."), ("vo_bill_11", "Crew Twelve, the damage report just hit five figures. Please slow down."), ("vo_bill_12", "Twenty-five thousand in damages. The mayor has been informed. The mayor is not laughing."), ("vo_bill_13", "Fifty thousand dollars. I'm going to need you to stop touching things."), ("vo_bill_14", "One hundred thousand. That's a new record. That's not a compliment."),
            ("vo_bill_15", "At this point the town would like to just give you the truck. Please don't come back."),
        };

        static readonly int[] Milestones = { 10000, 25000, 50000, 100000, 250000 };
        const int FirstMilestoneLine = 11;
        /// <summary>
        /// A single hit of at least this cost, counted after any supervisor doubling, earns a line
        /// for its kind when no milestone was crossed.
        /// </summary>
        const int BigHit = 1500;
        /// <summary>
        /// Minimum gap in seconds between dispatch lines. WriteUpTick moves the same nextCallout
        /// forward after a warning.
        /// </summary>
        const float CalloutGap = 6f;
        float nextCallout;

        /// Floating tag for everyone at the spot of the damage.
        [Rpc(SendTo.ClientsAndHost)]
        void DamageTagRpc(Vector3 at, byte kind, int cost) =>
            DamagePopup.Show(at, DamageCatalog.Label((DamageKind)kind).ToUpperInvariant(), cost);

        void ServerCallout(DamageKind kind, int cost, int before, int after)
        {
            if (Time.time < nextCallout || State.Value == ShiftState.Dispatching) return;
            int line = -1;
            for (int m = Milestones.Length - 1; m >= 0 && line < 0; m--)
                if (before < Milestones[m] && after >= Milestones[m]) line = FirstMilestoneLine + m;
            if (line < 0 && cost >= BigHit)
                line = kind switch
                {
                    DamageKind.TrafficLight => 0,
                    DamageKind.Memorial => 1,
                    DamageKind.FireTruck => 2,
                    DamageKind.PoliceCar => 3,
                    DamageKind.Ambulance => 4,
                    DamageKind.Bus => 5,
                    DamageKind.GarbageTruck => 6,
                    DamageKind.Playground => 7,
                    DamageKind.PowerBox => 8,
                    _ => 9 + Random.Range(0, 2),
                };
            if (line < 0) return;
            nextCallout = Time.time + CalloutGap;
            CalloutRpc(line);
            // This diagnostic log appears only when the game was launched with the autotest
            // argument.
            if (CS.HasArg("-cs-autotest"))
                UnityEngine.Debug.Log($"[Damage] dispatch callout {line}: {Callouts[line].Item2} (total ${after:N0})");
        }

        /// <summary>
        /// Each client checks the index against Callouts before playing, so a bad index plays
        /// nothing.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void CalloutRpc(int line)
        {
            if (line < 0 || line >= Callouts.Length) return;
            Radio(Callouts[line].Item1, Callouts[line].Item2, 0.8f);
        }

        /// Time on the current job; frozen once the job is over.
        public float IncidentElapsed => State.Value == ShiftState.IncidentActive ? (float)(Now - IncidentStart.Value) : IncidentFinalTime.Value;

        /// <summary>
        /// Null before the first dispatch, when IncidentIndex is -1, and for any index outside
        /// Incidents.
        /// </summary>
        public IncidentBase Active => IncidentIndex.Value < 0 || IncidentIndex.Value >= Incidents.Length ? null : Incidents[IncidentIndex.Value];
        public bool IsIncidentActive => State.Value == ShiftState.IncidentActive;

        // Every job in town, by index.
        public IncidentBase[] Incidents;

        /// <summary>
        /// Without this prefab SpawnPlayerFor returns before doing anything, so nobody gets an
        /// avatar.
        /// </summary>
        public GameObject PlayerPrefab;
        /// <summary>
        /// Raised on every peer from State.OnValueChanged, after OnStateChangedLocal has run, so
        /// client code can subscribe as well as server code.
        /// </summary>
        public event Action<ShiftState> StateChanged;

        // Phase boundaries as server-clock times, not per-instance
        // float timers.
        public NetworkVariable<ShiftState> State = new NetworkVariable<ShiftState>();
        /// <summary>
        /// Index into Incidents of the current job. PlanPos is the job's position in the plan, and
        /// Dispatch keeps the two in step.
        /// </summary>
        public NetworkVariable<int> IncidentIndex = new NetworkVariable<int>(-1);

        /// <summary>
        /// SetState writes Now here at each change. PhaseElapsed measures from it, and ServerHold
        /// moves it on after a pause.
        /// </summary>
        public NetworkVariable<double> PhaseStart = new NetworkVariable<double>();
        /// <summary>
        /// Written when Dispatching ends, so a job's time does not include the dispatch phase.
        /// </summary>
        public NetworkVariable<double> IncidentStart = new NetworkVariable<double>();
        /// <summary>
        /// Written when a job completes or is called off, and set back to 0 at dispatch.
        /// IncidentElapsed shows it outside the active phase.
        /// </summary>
        public NetworkVariable<float> IncidentFinalTime = new NetworkVariable<float>();

        /// <summary>
        /// Phase lengths in seconds, compared against PhaseElapsed in Update.
        /// </summary>
        public float StartingDuration = 3f;
        public float DispatchDuration = 4.5f;
        public float CompleteDuration = 5.5f;
        /// <summary>
        /// Netcode server time keeps phase clocks the same on every peer. Local time is used only
        /// when no NetworkManager exists.
        /// </summary>
        public double Now => NetworkManager ? NetworkManager.ServerTime.Time : Time.timeAsDouble;
        public float PhaseElapsed => (float)(Now - PhaseStart.Value);

        public NetworkVariable<ShiftStats> Stats = new NetworkVariable<ShiftStats>();
        /// <summary>
        /// Points, not dollars. GrossPay multiplies by PayPerPoint.
        /// </summary>
        public NetworkVariable<int> TotalScore = new NetworkVariable<int>();
        /// <summary>
        /// Gross points of the last finished job, or CalledOffScore when the host called it off.
        /// </summary>
        public NetworkVariable<int> LastScore = new NetworkVariable<int>();
        /// <summary>
        /// Care points lost on the last job. Example: RewardCare 100 with 2 items lost gives 50.
        /// </summary>
        public NetworkVariable<int> LastCareLost = new NetworkVariable<int>();
        /// <summary>
        /// Index into Ratings, chosen by PickRating at the end of the shift. RatingText clamps it.
        /// </summary>
        public NetworkVariable<int> RatingIndex = new NetworkVariable<int>();

        /// <summary>
        /// Per-step job ids, chaos mods and scores. BuildPlan caps the count at 24.
        /// </summary>
        public NetworkVariable<ShiftPlan> Plan = new NetworkVariable<ShiftPlan>();
        /// <summary>
        /// -1 until Dispatch(0). After that it is the index of the current step in Plan.
        /// </summary>
        public NetworkVariable<int> PlanPos = new NetworkVariable<int>(-1);
        /// <summary>
        /// Index into ShiftModes. On the server a change reloads the crew record for that mode's
        /// best.
        /// </summary>
        public NetworkVariable<int> ShiftMode = new NetworkVariable<int>();
        /// <summary>
        /// Host toggle read by PickMods and SupervisorTick. It is locked while DemoLimits is set.
        /// </summary>
        public NetworkVariable<bool> ChaosOn = new NetworkVariable<bool>(false);

        // Demo limits: a demo build, or launched with the explicit
        // -cs-demo arg.
        public NetworkVariable<bool> DemoLimits = new NetworkVariable<bool>(false);

        public NetworkVariable<Holiday> HolidayNow = new NetworkVariable<Holiday>();

        // Pay: every point is worth this many dollars.
        public const int PayPerPoint = 10;

        // Per-player extended stats for the end-of-shift awards.
        // Timed stats accrue server-side in a dictionary and are
        // flushed to the player objects every half second and on
        // each state change.
        readonly System.Collections.Generic.Dictionary<NetworkPlayer, PlayerStats> pendingStats = new System.Collections.Generic.Dictionary<NetworkPlayer, PlayerStats>();

        /// <summary>
        /// These stats count seconds. AddPlayerStat batches them in pendingStats, and
        /// FlushPlayerStats adds only these keys to the players.
        /// </summary>
        static readonly PStat[] TimedStats =
        {
            PStat.DriveTime, PStat.SprayTime, PStat.HeavyCarry, PStat.WorkTime, PStat.AnimalTime, PStat.GaryTime,
        };

        /// <summary>
        /// Ignored for a null player or outside Counting. Timed stats go into pendingStats, where
        /// TryGetValue gives a zeroed struct for a first entry, so per-frame amounts reach the
        /// network variable only when flushed. Other stats are copied out, changed and written back
        /// to the player's variable at once.
        /// </summary>
        public void AddPlayerStat(NetworkPlayer p, PStat k, float v)
        {
            if (!p || !Counting) return;
            if (Timed(k))
            {
                pendingStats.TryGetValue(p, out PlayerStats ps);
                ps[k] += v;
                pendingStats[p] = ps;
            }
            else
            {
                PlayerStats s = p.Stats.Value;
                s[k] += v;
                p.Stats.Value = s;
            }
        }

        /// <summary>
        /// Adds each pending timed amount onto the player's replicated stats. Entries for players
        /// that left or despawned are skipped, and the clear then drops their time.
        /// </summary>
        void FlushPlayerStats()
        {
            if (pendingStats.Count == 0) return;
            foreach (KeyValuePair<NetworkPlayer,PlayerStats> kv in pendingStats)
            {
                if (!kv.Key || !kv.Key.IsSpawned) continue;
                PlayerStats s = kv.Key.Stats.Value;
                foreach (PStat k in TimedStats) s[k] += kv.Value[k];
                kv.Key.Stats.Value = s;
            }
            pendingStats.Clear();
        }

        /// Titles for the awards screen: a player earns an award by
        /// reaching its threshold; the best relative performances win,
        /// one award per player and one player per award. Returned in
        /// colour order.
        public static System.Collections.Generic.List<(NetworkPlayer,string,string)> Titles()
        {
            // Crew comes in colour order, which fixes the order of the returned list.
            System.Collections.Generic.List<NetworkPlayer> crew = NetworkPlayer.CrewByColor();
            (string,string,PStat,float)[] awards =
            {
                ("THE THROWER", "Most objects thrown", PStat.Thrown, 3f),
                ("SAFETY THIRD", "Most cones knocked over", PStat.ConesKnocked, 2f),
                ("TRUCK GUY", "Most time behind the wheel", PStat.DriveTime, 25f),
                ("HORN ENTHUSIAST", "Most honks", PStat.Honks, 6f),
                ("BUTTERFINGERS", "Most tools dropped", PStat.ToolsDropped, 3f),
                ("HYDRATED", "Most time in the spray", PStat.SprayTime, 2f),
                ("STRONG BACK", "Most heavy lifting", PStat.HeavyCarry, 8f),
                ("LOGISTICS EXPERT", "Most stuff loaded", PStat.Loaded, 3f),
                ("ANIMAL WHISPERER", "Most time wrangling livestock", PStat.AnimalTime, 4f),
                ("THE PROFESSIONAL", "Most hands-on work", PStat.WorkTime, 12f),
                ("WRECKING BALL", "Most property destroyed", PStat.Damage, 1500f),
                ("CRASH TEST DUMMY", "Most times knocked out cold", PStat.KnockedOut, 2f),
                ("FIRST RESPONDER", "Most coworkers slapped awake", PStat.Revived, 2f),
                ("BREAK ROOM LEGEND", "Ate the most questionable snacks", PStat.Snacks, 2f),
                ("GARY'S BEST FRIEND", "Carried Gary the longest", PStat.GaryTime, 20f),
                ("CATERING", "Fed coworkers the most mystery food", PStat.Fed, 1f),
            };
            System.Collections.Generic.List<(NetworkPlayer,string,string)> result = new System.Collections.Generic.List<(NetworkPlayer, string, string)>();
            System.Collections.Generic.HashSet<int> used = new System.Collections.Generic.HashSet<int>();
            Dictionary<NetworkPlayer,(string,string)> actual = new System.Collections.Generic.Dictionary<NetworkPlayer, (string, string)>();
            // Each claim pairs a player's stat with an award, scored as stat divided by threshold,
            // so different units compare as multiples of their bar.
            List<(float, int, NetworkPlayer)> claims = new System.Collections.Generic.List<(float, int, NetworkPlayer)>();

            // A player makes a claim only after reaching the award's threshold. Example: 50
            // seconds of DriveTime against 25 scores 2.0, and 9 throws against 3 scores 3.0.
            for (int a = 0; a < awards.Length; a++)
            {
                foreach (NetworkPlayer p in crew)
                {
                    float v = p.Stats.Value[awards[a].Item3];
                    if (v >= awards[a].Item4) claims.Add((v / awards[a].Item4, a, p));
                }
            }
            // Sorted by ratio, highest first. List.Sort is not stable, so ties can come out in
            // either order.
            claims.Sort((x,y) => y.Item1.CompareTo(x.Item1));
            foreach ((float, int a, NetworkPlayer) cl in claims)
            {
                // Greedy pass. Each award goes to its strongest claim whose player has no title
                // yet. In the example above the player gets THE THROWER, and TRUCK GUY is left for
                // someone else's claim.
                if (used.Contains(cl.a) || actual.ContainsKey(cl.Item3)) continue;
                used.Add(cl.a);
                actual[cl.Item3] = (awards[cl.a].Item1, awards[cl.a].Item2);
            }
            // Players without a title get the fallback line, so every crew member appears exactly
            // once.
            foreach (NetworkPlayer p in crew)
                result.Add(actual.TryGetValue(p, out var title) ? (p, title.Item1, title.Item2)
                    : (p, "MANAGEMENT MATERIAL", "Kept an eye on things"));
            return result;
        }

        /// <summary>
        /// Clamps the index, so an out-of-range value shows the first or last grade.
        /// </summary>
        public string RatingText => Ratings[Mathf.Clamp(RatingIndex.Value, 0, Ratings.Length - 1)];

        // Shift grades; PickRating looks them up by text.
        public static readonly string[] Ratings =
        {
            "Technically Acceptable", "We've Seen Worse", "Please Return the Truck", "Good Enough for Government Work", "Minimal Paperwork Required", "Surprisingly Competent"
        };

        /// <summary>
        /// Example: 1200 points make $12,000 gross.
        /// </summary>
        public int GrossPay => TotalScore.Value * PayPerPoint;

        // Take-home, the figure the records grade (may be below zero).
        public int TakeHome => GrossPay - Stats.Value.PropertyDamage;

        /// <summary>
        /// Example: -1500 prints as -$1,500. The N0 format uses the current culture's digit
        /// grouping.
        /// </summary>
        public static string Money(int v) => v >= 0 ? $"${v:N0}" : $"-${-v:N0}";

        /// <summary>
        /// Requires no hits, left-behind items or knockouts, positive pay, and damage of at most 5%
        /// of gross. Example: gross $10,000 with $400 damage keeps $9,600, which clears $9,500.
        /// With $600 damage it does not.
        /// </summary>
        public bool ShiftWasSpotless
        {
            get
            {
                ShiftStats s = Stats.Value;
                return s.PlayersHit + s.CoworkersHitWithObjects + s.LeftBehind + s.KnockOuts == 0 && GrossPay > 0 && TakeHome >= GrossPay * 0.95f;
            }
        }

        /// <summary>
        /// Used by ServerRecordShift. Any knockout, player hit, write-up or negative take-home
        /// resets the clean-shift streak.
        /// </summary>
        bool ShiftHadIncident =>
            Stats.Value.KnockOuts > 0 || Stats.Value.PlayersHit > 0 || WrittenUp.Value != WriteUpReason.None || TakeHome < 0;

        /// <summary>
        /// Checks run from worst to best grade. Example: gross $20,000 with $5,000 damage keeps
        /// 0.75 and rates Good Enough for Government Work. Negative take-home, or three or more
        /// truck resets, go straight to Please Return the Truck.
        /// </summary>
        int PickRating()
        {
            // Looks a grade up by its text. If a Ratings entry is renamed without updating the
            // lookup here, IndexOf returns -1 and the grade falls back to index 0.
            int I(string title) => Mathf.Max(0, Array.IndexOf(Ratings, title));
            ShiftStats st = Stats.Value;
            int gross = GrossPay;
            int takeHome = TakeHome;
            if (takeHome < 0 || st.TruckResets >= 3) return I("Please Return the Truck");
            float kept = gross > 0 ? (float)takeHome / gross : 0f;
            // JobsCompleted grows only in CompleteIncident, so one called-off job keeps allDone
            // false.
            bool allDone = st.JobsCompleted >= Plan.Value.Count;
            bool clean = st.PlayersHit + st.CoworkersHitWithObjects + st.LeftBehind + st.KnockOuts == 0;
            if (kept >= 0.95f && allDone && clean) return I("Surprisingly Competent");
            if (kept >= 0.85f && allDone) return I("Minimal Paperwork Required");
            if (kept >= 0.65f) return I("Good Enough for Government Work");
            if (kept >= 0.4f) return I("Technically Acceptable");
            return I("We've Seen Worse");
        }

        /// <summary>The supervisor is on site for the current job.</summary>
        public bool SupervisorWatching => (CurrentMods & ChaosMod.Supervisor) != 0 && State.Value == ShiftState.IncidentActive;

        // Heads-up time on the radio before a surprise supervisor
        // walks in.
        public const float SupervisorLead = 30f;

        /// <summary>
        /// Server time at which the supervisor arrives, or -1 when no visit is pending. It is
        /// cleared outside IncidentActive.
        /// </summary>
        public NetworkVariable<double> SupervisorDue = new NetworkVariable<double>(-1);
        /// <summary>
        /// Sum of the base costs billed while the supervisor watched. Because those costs are
        /// doubled, this equals the extra charged.
        /// </summary>
        public NetworkVariable<int> SupervisorBilled = new NetworkVariable<int>();
        /// <summary>
        /// -1 while no visit is pending. Otherwise it gives seconds until arrival and stops at
        /// zero.
        /// </summary>
        public float SupervisorIn => SupervisorDue.Value < 0 ? -1 : Mathf.Max(0f, (float)(SupervisorDue.Value - Now));
        /// <summary>
        /// PlanPos of the last surprise roll, so each call rolls once. StartShiftRpc sets it back
        /// to -1.
        /// </summary>
        int surpriseRolledFor = -1;
        /// <summary>
        /// Seconds into the current job at which the heads-up goes out, or -1 for no surprise.
        /// </summary>
        float surpriseAt = -1;

        // Chance per job of a surprise visit (chaos mode only).
        const float SurpriseChance = 0.3f;

        /// <summary>
        /// Three stages per call: roll whether a surprise comes, send the heads-up once
        /// IncidentElapsed passes surpriseAt, and apply the Supervisor mod once Now reaches
        /// SupervisorDue.
        /// </summary>
        void SupervisorTick()
        {
            // Only during a live job.
            if (State.Value != ShiftState.IncidentActive) { if (SupervisorDue.Value >= 0) SupervisorDue.Value = -1; return; }
            // Does nothing while a supervisor is already on site, or when chaos is off and the
            // test argument is absent.
            if (SupervisorWatching || (!ChaosOn.Value && !CS.HasArg("-cs-supersurprise"))) return;
            if (SupervisorDue.Value < 0)
            {
                // Rolled once per call: whether a surprise comes, and
                // how far into the job the heads-up goes out.
                if (surpriseRolledFor != PlanPos.Value)
                {
                    surpriseRolledFor = PlanPos.Value;
                    bool auto = CS.HasArg("-cs-supersurprise");
                    // A surprise can only come on a call that had no mods rolled, with a 30%
                    // chance and a heads-up 25 to 70 seconds in. The test argument forces one at 3
                    // seconds.
                    surpriseAt = auto ? 3f
                        : CurrentMods == ChaosMod.None && Random.value < SurpriseChance ? Random.Range(25f, 70f) : -1;
                }
                if (surpriseAt > 0 && IncidentElapsed > surpriseAt)
                {
                    surpriseAt = -1;
                    // The arrival is set SupervisorLead seconds, 30, after the heads-up, or 4
                    // seconds under the test argument.
                    SupervisorDue.Value = Now + (CS.HasArg("-cs-supersurprise") ? 4f : SupervisorLead);
                    SupervisorRadioRpc(false);
                }
                return;
            }
            if (Now < SupervisorDue.Value) return;
            SupervisorDue.Value = -1;
            // Stamp the mod onto the current call.
            ShiftPlan plan = Plan.Value;
            // Adding the flag to the plan step makes CurrentMods include Supervisor, which
            // switches on SupervisorWatching and the doubled repair costs. The plan struct is
            // copied, changed and assigned back so the network variable replicates the change.
            plan.SetMods(PlanPos.Value, plan.Mods(PlanPos.Value) | (int)ChaosMod.Supervisor);
            Plan.Value = plan;
            if (Chaos.Instance && Active) Chaos.Instance.ServerApply(Active, ChaosMod.Supervisor);
            SupervisorRadioRpc(true);
            if (CS.HasArg("-cs-autotest"))
                UnityEngine.Debug.Log($"[Shift] surprise supervisor arrived on call {PlanPos.Value}");
        }

        /// Repairs cost double while the supervisor is watching, with
        /// the overage tracked for the results report.
        int SupervisorMarkup(int cost)
        {
            // Example: an $800 hit while watched bills $1,600 and adds $800 to SupervisorBilled.
            if (!SupervisorWatching) return cost;
            SupervisorBilled.Value += cost;
            return cost * 2;
        }

        /// <summary>
        /// Runs on every peer. The flag picks between the heads-up line and the arrival line.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void SupervisorRadioRpc(bool arrived) =>
            Radio(arrived ? "vo_super_here" : "vo_super_warn",
                arrived ? "Supervisor's on site. Anything you break now gets written down. Twice."
                    : "Heads up, Crew Twelve. The supervisor is on the way. Thirty seconds. Look busy.");

        /// Property damage that gets the crew written up; grows with
        /// the number of calls.
        public int DamageCap => Mathf.Max(40000, 10000 * Mathf.Max(1, Plan.Value.Count));

        /// <summary>
        /// Quick Calls, mode 2, can never lead to a write-up. In the other modes only the working
        /// phases count, so Starting and the results are exempt. DamageCap here is 40000 up to four
        /// calls and 10000 per call beyond that, so six calls give 60000.
        /// </summary>
        bool WriteUpApplies => ShiftMode.Value != 2 /* not the Quick Calls day job */ && State.Value is ShiftState.Dispatching or ShiftState.IncidentActive or ShiftState.IncidentComplete or ShiftState.ReturnToYard;

        // One heads-up line per limit, at 70% of it.
        bool warnedDamage, warnedFolk;
        /// <summary>
        /// Fraction of each limit at which the warning goes out.
        /// </summary>
        const float WarnAt = 0.7f;

        /// <summary>
        /// Does nothing once written up. Example with a $40,000 cap: the warning goes out at
        /// $28,000 and the write-up at $40,000, while townsfolk warn at 14 and trigger at 20. If
        /// both warnings come due in the same tick, both flags are set but only the damage line is
        /// sent. Moving nextCallout keeps ServerCallout quiet for the next six seconds.
        /// </summary>
        void WriteUpTick()
        {
            if (!WriteUpApplies || WrittenUp.Value != WriteUpReason.None) return;
            int dam = Stats.Value.PropertyDamage;
            int folk = TownMayhem.Instance ? TownMayhem.Instance.CiviliansKnocked : 0;
            if (dam >= DamageCap) { ServerWriteUp(WriteUpReason.Damage); return; }
            if (folk >= TownsfolkCap) { ServerWriteUp(WriteUpReason.Townsfolk); return; }
            bool warnDam = !warnedDamage && dam >= DamageCap * WarnAt;
            bool warnFolk = !warnedFolk && folk >= TownsfolkCap * WarnAt;
            if (!(warnDam || warnFolk)) return;
            warnedDamage |= warnDam; warnedFolk |= warnFolk;
            nextCallout = Time.time + CalloutGap;
            WarningRpc(warnDam ? WriteUpReason.Damage : WriteUpReason.Townsfolk, DamageCap);
        }

        // Townsfolk knocked over before the crew is written up.
        public const int TownsfolkCap = 20;

        /// <summary>
        /// Runs only once per shift and only while on shift. It ends a job that is dispatching or
        /// live, clears chaos, then sets WrittenUp before EndShift, so ServerRecordShift sees the
        /// write-up, withholds NEW BEST and resets the streak.
        /// </summary>
        public void ServerWriteUp(WriteUpReason reason)
        {
            if (WrittenUp.Value != WriteUpReason.None || !OnShift) return;
            IncidentBase job = Active;
            if (job && (State.Value == ShiftState.Dispatching || State.Value == ShiftState.IncidentActive)) job.ServerEnd();
            if (Chaos.Instance) Chaos.Instance.ServerClear();
            WrittenUp.Value = reason;
            if (CS.HasArg("-cs-autotest"))
                UnityEngine.Debug.Log($"[Shift] written up: {reason} (damage ${Stats.Value.PropertyDamage:N0} of ${DamageCap:N0}, townsfolk {(TownMayhem.Instance ? TownMayhem.Instance.CiviliansKnocked : 0)})");
            EndShift();
        }

        /// The notice the results screen prints: the business reason,
        /// the relevant totals, and what they cost.
        public string WriteUpLetter
        {
            // Uses the townsfolk text when that was the reason and the damage text otherwise. If
            // TownMayhem is missing, the townsfolk count shows as the cap.
            get
            {
                string why = WrittenUp.Value == WriteUpReason.Townsfolk
                    ? $"{(TownMayhem.Instance ? TownMayhem.Instance.CiviliansKnocked : TownsfolkCap)} members of the public were bowled over. They have formed a committee."
                    : $"${Stats.Value.PropertyDamage:N0} in property damage{WorstItem()}.";
                return "NOTICE OF DISCIPLINARY ACTION\n\nCrew 12 is relieved of duty, effective immediately.\n\n" + why + "\n\nPlease leave the truck at the yard.";
            }
        }

        /// <summary>
        /// Finds the kind with the highest average cost per hit among kinds after Props. Example: a
        /// line of 3 hits totalling $9,000 averages $3,000. It returns an empty string when no such
        /// line exists.
        /// </summary>
        string WorstItem()
        {
            int worst = 0; DamageKind k = DamageKind.Dents;
            foreach (DamageLine l in Bill)
            {
                int ea = l.Count > 0 ? l.Total / l.Count : 0;
                if (ea > worst && l.Kind > (byte)DamageKind.Props) { worst = ea; k = (DamageKind)l.Kind; }
            }
            return worst > 0 ? ", including one (1) " + DamageCatalog.Label(k).ToLower() : "";
        }
        /// <summary>
        /// Stays None until ServerWriteUp sets a reason. ServerWriteUp and WriteUpTick stop working
        /// once it is set.
        /// </summary>
        public NetworkVariable<WriteUpReason> WrittenUp = new NetworkVariable<WriteUpReason>();

        /// <summary>
        /// Reads the plan step's mods only while dispatching, working or just finished, so
        /// ReturnToYard and the lobby report no mods.
        /// </summary>
        public ChaosMod CurrentMods => PlanPos.Value >= 0 && (State.Value == ShiftState.Dispatching || State.Value == ShiftState.IncidentActive || State.Value == ShiftState.IncidentComplete) ? (ChaosMod)Plan.Value.Mods(PlanPos.Value) : ChaosMod.None;

        public bool OnShift => State.Value != ShiftState.Lobby && State.Value != ShiftState.ShiftComplete;

        /// <summary>
        /// Stats count only on the server between the lobby and the results screen.
        /// </summary>
        bool Counting => IsServer && OnShift;

        /// <summary>
        /// Copies, changes and assigns back the struct so the network variable replicates the
        /// change.
        /// </summary>
        public void AddStat(StatKind k, int v)
        {
            if (!Counting) return;
            ShiftStats s = Stats.Value; s.Add(k, v); Stats.Value = s;
        }

        /// <summary>
        /// Takes the catalog cost for the kind and leaves the spot out, so no floating tag is
        /// shown.
        /// </summary>
        public void AddDamage(DamageKind kind, NetworkPlayer who = null) => AddDamage(kind, DamageCatalog.Cost(kind), who);

        /// <summary>
        /// Same catalog lookup, with a location so everyone sees the tag.
        /// </summary>
        public void AddDamage(DamageKind kind, NetworkPlayer who, Vector3 at) =>
            AddDamage(kind, DamageCatalog.Cost(kind), who, at);

        /// <summary>Bills damage to the shift and to whoever caused it,
        /// tags the spot for everyone when it is known, and adds it to
        /// the itemized bill.</summary>
        public void AddDamage(DamageKind kind, int cost, NetworkPlayer who = null, Vector3? at = null)
        {
            // Costs of zero or less, and any damage outside Counting, are ignored.
            if (!Counting || cost <= 0) return;
            // The floating tag shows the base cost, sent before the supervisor markup is applied.
            if (at.HasValue) DamageTagRpc(at.Value, (byte)kind, cost);
            cost = SupervisorMarkup(cost);
            int before = Stats.Value.PropertyDamage;
            AddStat(StatKind.PropertyDamage, cost);
            AddPlayerStat(who, PStat.Damage, cost);
            // The callout works from the marked-up cost, so doubled damage reaches milestones
            // sooner.
            ServerCallout(kind, cost, before, before + cost);
            // One bill line per kind of damage.
            for (int i = 0; i < Bill.Count; i++)
            {
                DamageLine l = Bill[i];
                if (l.Kind == (byte)kind)
                {
                    l.Count = (ushort)Mathf.Min(l.Count + 1, ushort.MaxValue);
                    l.Total += cost;
                    Bill[i] = l;
                    return;
                }
            }
            Bill.Add(new DamageLine { Kind = (byte)kind, Count = 1, Total = cost });
        }

        /// <summary>
        /// Keeps the longest throw. Unlike AddStat it also records after the shift ends, and only
        /// the lobby is excluded.
        /// </summary>
        public void ReportThrowDistance(float d)
        {
            if (!IsServer || State.Value == ShiftState.Lobby) return;
            ShiftStats s = Stats.Value;
            if (d <= s.LongestThrow) return;
            s.LongestThrow = d;
            Stats.Value = s;
        }

        /// <summary>
        /// Each lost item costs 25 care points when CompleteIncident pays out the job.
        /// </summary>
        public void ServerObjectiveItemLost()
        {
            if (Active) Active.LostItems++;
        }

        // Where the current job's tools are dropped off. False in the
        // lobby or when there is no job.
        public bool TryGetToolDrop(out Vector3 pos)
        {
            IncidentBase job = Active;
            // Needs a job with a ToolDrop transform, and gives no drop point in the lobby.
            if (job && job.ToolDrop && State.Value != ShiftState.Lobby) { pos = job.ToolDrop.position; return true; }
            pos = default; return false;
        }

        /// <summary>
        /// Host-only restart, handed to NetSession when one exists.
        /// </summary>
        public void HostPlayAgain() { if (IsServer && NetSession.Instance) NetSession.Instance.RestartShift(); }

        /// <summary>
        /// Bill is created here so the NetworkList exists before the object spawns on the network.
        /// </summary>
        void Awake()
        {
            Instance = this; Bill = new NetworkList<DamageLine>();
        }

        /// <summary>The itemized damage bill: one line per kind, with
        /// its count and total, in order of first hit.</summary>
        public NetworkList<DamageLine> Bill;

        /// <summary>
        /// The yard fence created on spawn and destroyed on despawn.
        /// </summary>
        LobbyFence fence;
        /// <summary>
        /// Created on spawn like the fence.
        /// </summary>
        DemoFence demoFence;

        /// <summary>
        /// Every peer hooks State, Foreman and holiday changes. The server also hooks three scene
        /// events and spawns avatars for clients already connected, and SpawnPlayerFor returns
        /// early for anyone who already has one, so overlapping calls add no second avatar.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            Instance = this;
            if (!fence) fence = LobbyFence.Create();
            if (!demoFence) demoFence = DemoFence.Create();
            State.OnValueChanged += OnStateValue;
            Foreman.OnValueChanged += OnForemanChanged;
            HolidaySpawn();
            if (IsServer)
            {
                // Demo limits come from the build flag or the command-line argument and are set on
                // the server.
                DemoLimits.Value = Demo.Build || CS.HasArg("-cs-demo");
                NetworkManager.SceneManager.OnSynchronizeComplete += SpawnPlayerFor;
                NetworkManager.SceneManager.OnLoadEventCompleted += OnLoadEventCompleted;
                NetworkManager.SceneManager.OnLoadComplete += OnClientLoaded; // listen-server host runs no event
                NetworkManager.OnClientDisconnectCallback += OnClientLeft;
                foreach (ulong c in NetworkManager.ConnectedClientsIds) SpawnPlayerFor(c);
                ServerBreakRoomSpawn();
                ServerLoadRecord();
                // Mode changes reload the record only on the server, because only the server reads
                // PlayerPrefs here.
                ShiftMode.OnValueChanged += OnShiftModeValue;
            }
        }

        /// <summary>
        /// Releases a solo pause first so Time.timeScale is not left at 0 after the manager goes
        /// away, then removes the handlers added on spawn.
        /// </summary>
        public override void OnNetworkDespawn()
        {
            if (Held) { holdFrom = -1; Time.timeScale = 1f; }
            State.OnValueChanged -= OnStateValue;
            Foreman.OnValueChanged -= OnForemanChanged;
            ShiftMode.OnValueChanged -= OnShiftModeValue;
            HolidayDespawn();
            if (IsServer && NetworkManager)
            {
                if (NetworkManager.SceneManager != null)
                {
                    NetworkManager.SceneManager.OnSynchronizeComplete -= SpawnPlayerFor;
                    NetworkManager.SceneManager.OnLoadEventCompleted -= OnLoadEventCompleted;
                    NetworkManager.SceneManager.OnLoadComplete -= OnClientLoaded;
                }
                NetworkManager.OnClientDisconnectCallback -= OnClientLeft;
            }
            if (Instance == this) Instance = null;
            if (fence) Destroy(fence.gameObject);
        }

        /// <summary>
        /// Local reaction first, then subscribers, on every peer.
        /// </summary>
        void OnStateValue(ShiftState was, ShiftState now)
        {
            OnStateChangedLocal(now);
            StateChanged?.Invoke(now);
        }

        void OnShiftModeValue(int was, int now) => ServerLoadRecord();

        /// <summary>
        /// The server publishes its local holiday. Every peer then raises the change now and again
        /// whenever the value changes.
        /// </summary>
        void HolidaySpawn()
        {
            if (IsServer) HolidayNow.Value = Holidays.Local;
            HolidayNow.OnValueChanged += OnHolidayValue;
            Holidays.RaiseChanged();
        }

        void HolidayDespawn() => HolidayNow.OnValueChanged -= OnHolidayValue;

        void OnHolidayValue(Holiday was, Holiday now) => Holidays.RaiseChanged();

        /// <summary>
        /// Server time when the pause began, or -1 while play runs.
        /// </summary>
        double holdFrom = -1;
        public bool Held => holdFrom >= 0;

        /// <summary>Solo pause: the host freezes time. On resume every
        /// shift clock is moved on by the time held.</summary>
        public void ServerHold(bool on)
        {
            // Ignored on clients and when the requested state is already in effect.
            if (!IsServer || on == Held) return;
            if (on) { holdFrom = Now; Time.timeScale = 0f; }
            else
            {
                // Example: paused at Now 100 and resumed at 130 gives held 30. A PhaseStart of 40
                // moves to 70, so PhaseElapsed reads the same as before the pause.
                double held = Now - holdFrom;
                holdFrom = -1; Time.timeScale = 1f;
                // The server clock ran on during the pause, so phases,
                // the supervisor and the parked timer resume where
                // they stopped.
                PhaseStart.Value += held; IncidentStart.Value += held;
                if (SupervisorDue.Value >= 0) SupervisorDue.Value += held;
                if (ParkedSince.Value >= 0) ParkedSince.Value += held;
                if (CS.HasArg("-cs-autotest")) UnityEngine.Debug.Log($"[Shift] solo pause: clocks moved on {held:0.0} s");
            }
        }

        /// <summary>
        /// Spawns avatars for clients that finished loading. Clients that timed out are skipped.
        /// </summary>
        void OnLoadEventCompleted(string scene, LoadSceneMode mode, List<ulong> done, List<ulong> timedOut)
        {
            foreach (ulong c in done) SpawnPlayerFor(c);
        }

        void OnClientLoaded(ulong clientId, string scene, LoadSceneMode mode) => SpawnPlayerFor(clientId);

        /// <summary>
        /// Frees the driver seat if the leaver was driving, and announces them by live name or by
        /// the cached departed name. Nothing is shown when no name is found.
        /// </summary>
        void OnClientLeft(ulong id)
        {
            WorkTruck w = WorkTruck.Instance;
            if (w && w.DriverClientId.Value == id) w.ServerSetDriver(null);
            string who = NetworkPlayer.ByClient.TryGetValue(id, out NetworkPlayer p) && p ? p.DisplayName : NetworkPlayer.TakeDepartedName(id);
            if (!string.IsNullOrEmpty(who)) CrewNoticeRpc(who.ToUpper() + " CLOCKED OUT");
        }

        /// <summary>
        /// Shows the message as a HUD toast on every peer that has a HUD.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void CrewNoticeRpc(string msg) { if (GameHud.Instance) GameHud.Instance.Toast(msg); }

        /// <summary>
        /// Client 0 is the host in Netcode, so the host is never announced.
        /// </summary>
        IEnumerator AnnounceJoin(ulong clientId, bool midShift)
        {
            yield return new WaitForSeconds(2f); // let the avatar spawn and wear its name
            if (clientId == 0 || !NetworkPlayer.ByClient.TryGetValue(clientId, out NetworkPlayer p) || !p) yield break;
            CrewNoticeRpc(p.DisplayName.ToUpper() + (midShift ? " JOINED MID-SHIFT (BY THE TRUCK)" : " JOINED THE CREW"));
        }

        /// <summary>
        /// Resumes any solo pause first, then returns if the client already has an avatar or player
        /// object.
        /// </summary>
        void SpawnPlayerFor(ulong clientId)
        {
            if (!IsServer || !PlayerPrefab) return;
            ServerHold(false); // someone else is here: play resumes
            if (NetworkPlayer.ByClient.TryGetValue(clientId, out NetworkPlayer existing) && existing) return;
            if (!NetworkManager.ConnectedClients.TryGetValue(clientId, out Unity.Netcode.NetworkClient cc)
                || cc.PlayerObject) return;

            // Colours already held by current players.
            HashSet<int> used = new HashSet<int>();
            foreach (NetworkPlayer p in NetworkPlayer.ByClient.Values)
                if (p) used.Add(p.ColorIndex.Value);
            int color = 0;
            while (used.Contains(color) && color < 3) color++; // first free crew colour

            // Lobby spawn by colour; anyone joining mid-shift lands
            // beside the truck.
            Transform spot = SpawnPoints.Get(color);
            // The spawn point comes from SpawnPoints.Get by colour index.
            Vector3 pos = spot.position;
            Quaternion rot = spot.rotation;
            // Joining while on shift places the avatar beside the truck, facing the truck's
            // heading.
            bool mid = OnShift;
            WorkTruck truckNow = WorkTruck.Instance;
            if (mid && truckNow)
            {
                pos = truckNow.SafeSpotBeside();
                rot = Quaternion.Euler(0f, truckNow.transform.eulerAngles.y, 0f);
            }

            GameObject avatar = Instantiate(PlayerPrefab, pos, rot);
            avatar.GetComponent<NetworkPlayer>().ColorIndex.Value = color;
            avatar.GetComponent<NetworkObject>().SpawnAsPlayerObject(clientId);
            // Players who join mid-shift get a side gig at once, as the crew did at shift start.
            if (mid) NetworkPlayer.ServerDealSideGig(avatar.GetComponent<NetworkPlayer>());
            // Joins within five seconds of the level loading are not announced. The mid-shift
            // wording also needs the truck to exist.
            if (Time.timeSinceLevelLoad > 5f) StartCoroutine(AnnounceJoin(clientId, mid && truckNow));
        }

        /// <summary>Host only, from the lobby: wipes the per-shift
        /// state, scatters street food and strays, builds the work
        /// order and starts the shift.</summary>
        [Rpc(SendTo.Server)]
        public void StartShiftRpc(RpcParams p = default)
        {
            // Only the host's own client may start, and only from the lobby.
            if (p.Receive.SenderClientId != NetworkManager.ServerClientId) return;
            if (State.Value != ShiftState.Lobby) return;
            // Resets stats, score, bill, haul and the pending timed stats before anything for the
            // new shift is counted.
            Stats.Value = new ShiftStats();
            TotalScore.Value = 0;
            Bill.Clear();
            ResetHaul();
            pendingStats.Clear();
            foreach (NetworkPlayer pl in NetworkPlayer.ByClient.Values)
                if (pl) pl.Stats.Value = new PlayerStats();
            NetworkPlayer.ServerDealSideGigs();

            // Street food and strays are placed again from scratch for every shift.
            ServerScatterStreetFood();
            ServerScatterStrays();
            // The plan is built for the mode chosen in the lobby. PlanPos goes to -1 until
            // Dispatch(0).
            Plan.Value = BuildPlan(ShiftMode.Value);
            PlanPos.Value = -1;
            {
                // Clears the last shift's NEW BEST stamp while keeping the other record fields.
                CrewRecord rec = Record.Value;
                rec.NewBest = false;
                Record.Value = rec;
            }
            SupervisorBilled.Value = 0;
            // Lets the first call of the new shift roll for a surprise supervisor.
            surpriseRolledFor = -1;

            // After StartingDuration, Update dispatches plan step 0.
            SetState(ShiftState.Starting);
        }

        // Shift day modes: 0 random shift, 1 classic shift,
        // 2 quick calls, 3 every job.
        public static readonly string[] ShiftModes = { "RANDOM SHIFT", "CLASSIC SHIFT", "QUICK CALLS", "EVERY JOB IN TOWN" };
        /// <summary>
        /// Matches ShiftModes by index.
        /// </summary>
        public static readonly string[] ShiftModeInfo =
        {
            "1 quick call, 2 standard calls, 1 major call.", "Trash Spill, Fallen Tree, Water Leak.", "Three short calls. Home by lunch.", "All 22 calls, back to back. Bring snacks.",
        };

        /// <summary>
        /// In demo mode, the every-job description gives the count of demo jobs.
        /// </summary>
        public string ModeInfo(int mode) =>
            DemoLimits.Value && mode == 3 ? $"All {Demo.Jobs.Length} demo calls, back to back." : ShiftModeInfo[mode];

        /// <summary>
        /// Host-only and lobby-only. Adding ShiftModes.Length before the modulo wraps backwards: a
        /// dir of -1 from mode 0 gives (0 - 1 + 4) % 4 = 3.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void CycleShiftModeRpc(int dir, RpcParams p = default)
        {
            if (p.Receive.SenderClientId != NetworkManager.ServerClientId) return;
            if (State.Value != ShiftState.Lobby) return;
            ShiftMode.Value = (ShiftMode.Value + dir + ShiftModes.Length) % ShiftModes.Length;
        }

        /// <summary>Host toggles chaos mods for the coming shift (not
        /// in the demo).</summary>
        [Rpc(SendTo.Server)]
        public void ToggleChaosRpc(RpcParams p = default)
        {
            // Host-only, and only in the lobby.
            if (p.Receive.SenderClientId != NetworkManager.ServerClientId || State.Value != ShiftState.Lobby) return;
            if (DemoLimits.Value) return;
            ChaosOn.Value = !ChaosOn.Value;
        }

        /// <summary>
        /// Rolled separately for each plan step. The -cs-mods argument takes comma-separated mod
        /// names, ignores case, skips unknown names and gives every step the same mods. Otherwise,
        /// with chaos on, about 40% of steps get one mod, and a fifth of those also get Rain or
        /// Wind. If that weather matches the first pick, the step still has just one mod.
        /// </summary>
        ChaosMod PickMods()
        {
            if (DemoLimits.Value) return ChaosMod.None;
            string forced = CS.ArgValue("-cs-mods", null);
            if (forced != null)
            {
                ChaosMod mods = ChaosMod.None;
                foreach (string s in forced.Split(','))
                    if (Enum.TryParse(s, true, out ChaosMod one)) mods |= one;
                return mods;
            }
            if (!ChaosOn.Value || Random.value > 0.6f) return ChaosMod.None;
            ChaosMod[] pool = { ChaosMod.Rain, ChaosMod.Wind, ChaosMod.TinyZone, ChaosMod.MissingTool, ChaosMod.Supervisor, ChaosMod.Cursed };
            ChaosMod pick = pool[Random.Range(0, pool.Length)];
            // Now and then weather on top.
            if (Random.value < 0.2f) pick |= Random.value < 0.5f ? ChaosMod.Rain : ChaosMod.Wind;
            return pick;
        }

        /// <summary>
        /// Outside demo limits every job is allowed.
        /// </summary>
        bool Allowed(int incident) => !DemoLimits.Value || Demo.Allows(incident);

        /// <summary>
        /// Picks job indices by mode, filters and caps them, then gives each step its own mods.
        /// </summary>
        ShiftPlan BuildPlan(int mode)
        {
            List<int> ids = new List<int>();

            // Jobs of one category that exist and are allowed. Null entries in Incidents are
            // skipped.
            List<int> Pool(JobCategory category)
            {
                List<int> pool = new List<int>();
                for (int i = 0; i < Incidents.Length; i++)
                    if (Incidents[i] && Incidents[i].Def.Category == category && Allowed(i)) pool.Add(i);
                return pool;
            }

            // Distance from a job to the nearest one already picked.
            float Spread(int job)
            {
                // Gives float.MaxValue while nothing is picked, so the first pick always counts as
                // far enough. Entries of -1 from empty pools are skipped.
                float best = float.MaxValue;
                foreach (int other in ids)
                    if (other >= 0) best = Mathf.Min(best, Vector3.Distance(Incidents[job].WaypointPosition, Incidents[other].WaypointPosition));
                return best;
            }

            // A random job far enough from the others, else the most
            // spread out one; -1 when the pool is empty.
            int Take(List<int> pool)
            {
                // Removes the chosen job from the pool so a later Take cannot pick it again.
                if (pool.Count == 0) return -1;
                List<int> far = pool.FindAll(job => Spread(job) >= SpreadMin);
                // When no job meets SpreadMin, the loop below picks the one farthest from all
                // picks so far.
                int pick = far.Count > 0 ? far[Random.Range(0, far.Count)] : pool[0];
                if (far.Count == 0)
                    foreach (int job in pool)
                        if (Spread(job) > Spread(pick)) pick = job;
                pool.Remove(pick);
                return pick;
            }

            // The test argument is either "all" or a comma list of indices. Invalid or
            // out-of-range entries are skipped, and the Allowed filter below still applies.
            string forced = CS.ArgValue("-cs-jobs", null);
            if (forced != null)
            {
                if (forced == "all")
                {
                    for (int i = 0; i < Incidents.Length; i++) ids.Add(i);
                }
                else
                {
                    foreach (string s in forced.Split(','))
                        if (int.TryParse(s, out int n) && n >= 0 && n < Incidents.Length) ids.Add(n);
                }
            }
            else
            {
                List<int> quick = Pool(JobCategory.Quick);
                List<int> standard = Pool(JobCategory.Standard);
                List<int> major = Pool(JobCategory.Major);
                switch (mode)
                {
                    case 1:
                        // The fixed three jobs at indices 0, 1 and 2.
                        ids.AddRange(new[] { 0, 1, 2 });
                        break;
                    case 2:
                        // An empty pool gives -1, which is removed below, so the plan can end up
                        // shorter than three.
                        for (int i = 0; i < 3; i++) ids.Add(Take(quick));
                        break;
                    case 3:
                        for (int i = 0; i < Incidents.Length; i++)
                            if (Allowed(i)) ids.Add(i);
                        break;
                    default:
                        // The major job is picked first so the others spread out from it.
                        // Reversing then puts the quick job first and the major job last.
                        ids.Add(major.Count > 0 ? Take(major) : Take(standard));
                        ids.Add(Take(standard));
                        ids.Add(Take(standard));
                        ids.Add(Take(quick));
                        ids.Reverse();
                        break;
                }
            }
            // Drops -1 entries from empty pools and anything demo limits forbid.
            ids.RemoveAll(job => job < 0 || !Allowed(job));
            // If nothing is left, the plan falls back to jobs 0 to 2. This fallback is added after
            // the Allowed filter, so it is not checked against it.
            if (ids.Count == 0) ids.AddRange(new[] { 0, 1, 2 });

            // At most 24 steps go into the plan. Any ids past that are left out.
            ShiftPlan plan = new ShiftPlan { Count = Mathf.Min(ids.Count, 24) }; // plan capacity
            for (int i = 0; i < plan.Count; i++)
            {
                plan.SetId(i, ids[i]);
                plan.SetMods(i, (int)PickMods());
            }
            // Logs each job's title and waypoint on every build.
            UnityEngine.Debug.Log("[Shift] work order: " + string.Join(", ",
                ids.ConvertAll(job => Incidents[job].Def.Title + " " + Incidents[job].WaypointPosition.ToString("F0"))));
            return plan;
        }

        /// <summary>
        /// Every street food piece currently spawned, oldest first.
        /// </summary>
        readonly System.Collections.Generic.List<Grabbable> streetFood = new System.Collections.Generic.List<Grabbable>();

        /// <summary>
        /// Placed relative to the colour-0 spawn point: Gary 3 ahead and 2.5 to the left, facing
        /// back, and snacks in a row starting 1.8 to the right, 0.8 apart. OnNetworkSpawn calls
        /// this on the server.
        /// </summary>
        void ServerBreakRoomSpawn()
        {
            Transform sp = SpawnPoints.Get(0);
            Vector3 flat = sp.right, fwd = sp.forward;

            // Gary waits in the break room, facing the crew.
            if (GaryPrefab)
            {
                GameObject g = Instantiate(GaryPrefab, sp.position + fwd * 3f - flat * 2.5f + Vector3.up * 0.8f,
                    Quaternion.LookRotation(-fwd));
                g.GetComponent<NetworkObject>().Spawn(true);
                gary = g.GetComponent<Grabbable>();
            }

            for (int i = 0; SnackPrefabs != null && i < SnackPrefabs.Length; i++)
                SpawnSnack(SnackPrefabs[i], sp.position + fwd * 3f + flat * (1.8f + i * 0.8f) + Vector3.up * 0.6f);
        }

        /// <summary>
        /// Skips a missing prefab. Each snack is tracked in snacks for restocking.
        /// </summary>
        void SpawnSnack(GameObject prefab, Vector3 at)
        {
            if (!prefab) return;
            GameObject o = Instantiate(prefab, at, Quaternion.Euler(0, Random.Range(0f, 360f), 0));
            o.GetComponent<NetworkObject>().Spawn(true);
            snacks.Add(o.GetComponent<Grabbable>());
        }

        // Tops the truck bed back up to SnacksInBed snacks at each
        // dispatch.
        void ServerRestockSnacks()
        {
            // Drops eaten or despawned snacks so they do not count as being in the bed.
            snacks.RemoveAll(g => !g || !g.IsSpawned);
            WorkTruck w = WorkTruck.Instance;
            if (!w || SnackPrefabs == null || SnackPrefabs.Length == 0) return;
            BoxCollider bed = w.BedZone;
            int here = 0;
            // Counts snacks already in the bed so the loop only tops up the shortfall.
            foreach (Grabbable g in snacks) if (IncidentBase.Inside(bed, g.transform.position, 0.3f)) here++;
            for (int i = here; i < SnacksInBed; i++)
            {
                // Slot offsets in bed space: with three slots they sit at -0.25, 0 and 0.25 of the
                // bed width, low and toward +z. The loop starts at the count already there, so
                // with one snack present new ones go into slots 1 and 2, which may sit beside it.
                Vector3 box = bed.center + new Vector3((i - (SnacksInBed - 1) * 0.5f) * bed.size.x * 0.25f,
                    -bed.size.y * 0.3f, bed.size.z * 0.3f);
                SpawnSnack(SnackPrefabs[Random.Range(0, SnackPrefabs.Length)],
                    bed.transform.TransformPoint(box) + Vector3.up * 0.3f);
            }
        }

        /// <summary>
        /// Despawns last shift's pieces, collects food props outside the yard (and outside the
        /// northern area during a demo), shuffles them and places up to StreetFoodCount pieces.
        /// </summary>
        void ServerScatterStreetFood()
        {
            foreach (Grabbable g in streetFood)
                if (g && g.IsSpawned)
                {
                    if (g.IsHeld) g.ServerRelease(Vector3.zero, false);
                    g.NetworkObject.Despawn(true);
                }
            streetFood.Clear();
            if (StreetFoodPrefabs == null || StreetFoodPrefabs.Length == 0) return;

            // Only next to food props outside the yard, and in the demo
            // only within its slice of town.
            List<StreetProp> spots = new List<StreetProp>();
            foreach (StreetProp p in StreetProp.All)
                if (p && FoodSpots.Contains(p.Kind) && !InYard(p.Home)
                    && (!DemoLimits.Value || !Demo.North(p.Home)))
                     spots.Add(p);
            // Fisher-Yates shuffle, so each shift uses a different set of spots.
            for (int i = spots.Count - 1; i > 0; i--) { int j = Random.Range(0, i + 1); (spots[i], spots[j]) = (spots[j], spots[i]); }

            int spawned = 0;
            foreach (StreetProp g in spots)
            {
                if (spawned >= StreetFoodCount) break;
                // A horizontal ring around the prop. Example: Radius 1 places the piece 1.9 to 2.5
                // from the prop's home.
                Vector2 ring = Random.insideUnitCircle.normalized * Random.Range(0.9f + g.Radius, 1.5f + g.Radius);
                Vector3 at = g.Home + new Vector3(ring.x, 0f, ring.y) + Vector3.up * 3f;
                // Casts down from 3 above through 6 units. A miss skips the spot, so fewer than
                // StreetFoodCount pieces can appear.
                if (!Physics.Raycast(at, Vector3.down, out RaycastHit hit, 6f, CS.WorldMask, QueryTriggerInteraction.Ignore)) continue;
                // Skips ground more than 0.6 above the prop's home, such as a roof or counter.
                if (hit.point.y > g.Home.y + 0.6f) continue;
                SpawnStreetFood(hit.point + Vector3.up * 0.3f, Vector3.zero);
                spawned++;
            }
            if (CS.HasArg("-cs-autotest"))
                UnityEngine.Debug.Log($"[Food] scattered {spawned} street food around town ({spots.Count} spots)");
        }

        /// <summary>Spills two or three pieces of street food at a
        /// spot, flung along with the truck's velocity, for anyone to
        /// pick up.</summary>
        public void ServerSpillFood(Vector3 at, Vector3 truckVel)
        {
            // Random.Range with integers excludes the upper bound, so n is 2 or 3.
            if (!IsServer || StreetFoodPrefabs == null || StreetFoodPrefabs.Length == 0) return;
            int n = Random.Range(2, 4);
            for (int i = 0; i < n; i++)
            {
                Vector3 v = truckVel * 0.6f + Random.insideUnitSphere * 3f;
                // Always flung upward, at 4 or more, plus 60% of the truck's velocity and some
                // scatter.
                v.y = Mathf.Abs(v.y) + 4f;
                // Each piece starts 0.3 higher than the one before so they do not overlap at
                // spawn.
                SpawnStreetFood(at + Vector3.up * (1f + i * 0.3f) + Random.insideUnitSphere * 0.4f, v);
            }
        }

        /// <summary>
        /// Prunes dead entries, then despawns the oldest until there is room. Example: at the
        /// 24-piece cap a spill of three despawns the three oldest, one per spawn.
        /// </summary>
        void SpawnStreetFood(Vector3 at, Vector3 velocity)
        {
            streetFood.RemoveAll(g => !g || !g.IsSpawned); // eaten or despawned food comes off the count
            while (streetFood.Count >= StreetFoodCap)
            {
                Grabbable old = streetFood[0]; // oldest goes first
                streetFood.RemoveAt(0);
                if (old.IsHeld) old.ServerRelease(Vector3.zero, false);
                old.NetworkObject.Despawn(true);
            }
            GameObject prefab = StreetFoodPrefabs[Random.Range(0, StreetFoodPrefabs.Length)];
            GameObject o = Instantiate(prefab, at, Quaternion.Euler(0, Random.Range(0f, 360f), 0));
            o.GetComponent<NetworkObject>().Spawn(true);
            Grabbable g = o.GetComponent<Grabbable>();
            // Only a nonzero velocity is applied, and only when the item has a body.
            if (velocity != Vector3.zero && g.Body) g.Body.linearVelocity = velocity;
            streetFood.Add(g);
        }

        /// <summary>Server-side: is this point in the crew yard or in
        /// the truck bed?</summary>
        public bool InYardOrTruck(Vector3 p) =>
            InYard(p) || (WorkTruck.Instance && IncidentBase.Inside(WorkTruck.Instance.BedZone, p, 0.5f));

        /// <summary>Street food currently out in the world.</summary>
        public int StreetFoodLive
        {
            // Prunes eaten or despawned food before counting.
            get
            {
                streetFood.RemoveAll(g => !g || !g.IsSpawned);
                return streetFood.Count;
            }
        }

        /// <summary>Time spent carrying Gary counts toward his award.</summary>
        void GaryTick()
        {
            // Adds each frame's time to the holder's pending timed stats while Gary is spawned and
            // carried.
            if (gary && gary.IsSpawned && gary.IsHeld && gary.Holder)
                AddPlayerStat(gary.Holder, PStat.GaryTime, Time.deltaTime);
        }

        /// <summary>
        /// Runs at shift end. A missing or despawned Gary counts as Sawn. Being in the yard, in the
        /// bed or in someone's hands counts as Home. Otherwise the fate is Lost, and the nearest
        /// job waypoint is recorded for the report.
        /// </summary>
        void ServerGaryFate()
        {
            if (!GaryPrefab) return;
            if (!gary || !gary.IsSpawned) { Gary.Value = GaryFate.Sawn; return; }
            WorkTruck truck = WorkTruck.Instance;
            Vector3 p = gary.transform.position;
            bool home = InYard(p) || (truck && IncidentBase.Inside(truck.BedZone, p, 0.3f)) || gary.IsHeld && gary.Holder;
            Gary.Value = home ? GaryFate.Home : GaryFate.Lost;
            if (home) return;
            int best = -1;
            float bestD = float.MaxValue;
            for (int i = 0; i < Incidents.Length; i++)
            {
                if (!Incidents[i]) continue;
                float d = Vector3.Distance(Incidents[i].WaypointPosition, p);
                if (d < bestD) { bestD = d; best = i; }
            }
            GaryLostNear.Value = best;
        }

        /// <summary>
        /// A Lost index that is out of range or points at a null job reads as THE ROAD. Any fate
        /// not listed gives an empty line.
        /// </summary>
        public string GaryLine => Gary.Value switch
        {
            GaryFate.Home => "GARY: MADE IT HOME",
            GaryFate.Sawn => "GARY: CHAINSAWED. RIP.",
            GaryFate.Lost => "GARY: LEFT ON " + (GaryLostNear.Value >= 0 && GaryLostNear.Value < Incidents.Length && Incidents[GaryLostNear.Value] ? Incidents[GaryLostNear.Value].Def.Street.ToUpper() : "THE ROAD"),
            _ => "",
        };

        /// <summary>
        /// Host-only, and only in the lobby.
        /// </summary>
        [Rpc(SendTo.Server)]
        public void ToggleClipboardRpc(RpcParams p = default)
        {
            if (p.Receive.SenderClientId != NetworkManager.ServerClientId || State.Value != ShiftState.Lobby) return;
            ClipboardRule.Value = !ClipboardRule.Value;
        }

        /// <summary>
        /// Incremented each time the clipboard passes, so holders rotate in colour order. Example
        /// with three crew: turns 0, 1, 2, 3 go to crew 0, 1, 2, 0. A change in crew size shifts
        /// the rotation.
        /// </summary>
        int foremanTurn;

        /// <summary>
        /// Called from Dispatch and ClipboardTick. With the rule off, or fewer than two crew,
        /// nobody holds it.
        /// </summary>
        void ServerPassClipboard()
        {
            List<NetworkPlayer> crew = NetworkPlayer.CrewByColor();
            Foreman.Value = ClipboardRule.Value && crew.Count >= 2
                ? crew[foremanTurn++ % crew.Count].OwnerClientId : ulong.MaxValue;
        }

        /// <summary>
        /// A holder who left loses the clipboard at once. A knocked-out holder keeps it until the
        /// knockout has lasted 15 seconds.
        /// </summary>
        void ClipboardTick()
        {
            if (Foreman.Value == ulong.MaxValue) { foremanOutSince = -1; return; }
            if (!NetworkPlayer.ByClient.TryGetValue(Foreman.Value, out NetworkPlayer p) || !p)
            { ServerPassClipboard(); foremanOutSince = -1; return; }
            // Knocked out for more than 15 seconds: the clipboard
            // passes on.
            if (!p.KnockedOut) { foremanOutSince = -1; return; }
            // First tick of a knockout only starts the timer.
            if (foremanOutSince < 0f) { foremanOutSince = Time.time; return; }
            if (Time.time - foremanOutSince > 15f) { ServerPassClipboard(); foremanOutSince = -1; }
        }

        /// <summary>
        /// Runs on every peer. No toast is shown when nobody holds the clipboard.
        /// </summary>
        void OnForemanChanged(ulong was, ulong now)
        {
            GameHud h = GameHud.Instance;
            NetworkPlayer holder = ClipboardHolder;
            if (h && holder) h.Toast(holder.IsOwner ? "YOU HAVE THE CLIPBOARD. READ IT OUT TO THE CREW." : holder.DisplayName.ToUpper() + " HAS THE CLIPBOARD. ASK THEM WHAT'S NEXT.");
        }

        /// <summary>Nobody holds it when the rule is off, or when the
        /// foreman is gone.</summary>
        public NetworkPlayer ClipboardHolder =>
            ClipboardRule.Value && Foreman.Value != ulong.MaxValue
            && NetworkPlayer.ByClient.TryGetValue(Foreman.Value, out NetworkPlayer p) && p
                ? p : null;

        /// <summary>
        /// With no holder everyone can read. Otherwise only the holder can.
        /// </summary>
        public bool CanRead(NetworkPlayer p) => ClipboardHolder is not NetworkPlayer h || h == p;

        /// <summary>
        /// The clipboard is released when entering the lobby, the return or the results. Flushing
        /// timed stats here puts them on the players before Titles or the results read them.
        /// PhaseStart is written before State.
        /// </summary>
        void SetState(ShiftState s)
        {
            if (s == ShiftState.Lobby || s == ShiftState.ReturnToYard || s == ShiftState.ShiftComplete)
                Foreman.Value = ulong.MaxValue;
            FlushPlayerStats();
            PhaseStart.Value = Now;
            State.Value = s;
        }

        /// <summary>
        /// Only the spawned server instance runs the shift. Clients follow through network
        /// variables.
        /// </summary>
        void Update()
        {
            if (!IsServer || !IsSpawned) return;
            if (OnShift)
            {
                HaulTick();
                ClipboardTick();
                GaryTick();
                WriteUpTick();
                SupervisorTick();
                StrayTick();
            }
            // Timed stats are flushed every half second in any state, including the lobby.
            if (Time.time >= nextStatFlush) { nextStatFlush = Time.time + 0.5f; FlushPlayerStats(); }
            switch (State.Value)
            {
                case ShiftState.Starting:
                    // Every shift starts with plan step 0.
                    if (PhaseElapsed > StartingDuration) Dispatch(0);
                    break;
                case ShiftState.Dispatching:
                    if (PhaseElapsed > DispatchDuration)
                    {
                        // The job clock starts when Dispatching ends.
                        IncidentStart.Value = Now;
                        SetState(ShiftState.IncidentActive);
                    }
                    break;
                case ShiftState.IncidentActive:
                    // While a call-off is pending, completion checks are skipped, so the
                    // called-off job cannot also be paid.
                    if (calledOffAt >= 0f)
                    {
                        // Give the call-off line a moment before the
                        // job closes.
                        if (Time.time - calledOffAt > 0.25f) { calledOffAt = -1f; SetState(ShiftState.IncidentComplete); }
                        break;
                    }
                    // Paid completion happens only when the job reports it is complete on the
                    // server.
                    if (Active && Active.ServerIsComplete) CompleteIncident();
                    break;
                case ShiftState.IncidentComplete:
                    if (PhaseElapsed > CompleteDuration)
                    {
                        // Dispatches the next step, or after the last one hands over to
                        // FinishCalls.
                        if (PlanPos.Value + 1 < Plan.Value.Count)
                        {
                            Dispatch(PlanPos.Value + 1);
                            break;
                        }
                        FinishCalls();
                    }
                    break;
                case ShiftState.ReturnToYard:
                    ReturnTick();
                    break;
            }
        }

        /// <summary>
        /// Clears any call-off, points PlanPos and IncidentIndex at the step's job, starts the job
        /// for the connected crew count (at least 1), passes the clipboard and restocks snacks.
        /// Chaos mods are applied after the state change.
        /// </summary>
        void Dispatch(int planPos)
        {
            calledOffAt = -1f;
            PlanPos.Value = planPos;
            int id = Plan.Value.Id(planPos);
            IncidentIndex.Value = id;
            IncidentFinalTime.Value = 0f;
            int crew = Mathf.Max(1, NetworkManager.ConnectedClientsIds.Count);
            Incidents[id].ServerBegin(crew);
            ServerPassClipboard();
            ServerRestockSnacks();
            SetState(ShiftState.Dispatching);
            if (Chaos.Instance) Chaos.Instance.ServerApply(Incidents[id], (ChaosMod)Plan.Value.Mods(planPos));
        }

        /// <summary>
        /// Time bonus example: TargetTime 120, RewardTime 200, finished at 150 pays 200 × (1 −
        /// 30/120) = 150. At 240 seconds or later it pays 0.
        /// </summary>
        void CompleteIncident()
        {
            IncidentBase job = Active;
            float t = (float)(Now - IncidentStart.Value);
            IncidentFinalTime.Value = t;
            IncidentDefinition def = job.Def;
            float target = def.TargetTime;
            int timeBonus = t <= target ? def.RewardTime : Mathf.RoundToInt(def.RewardTime * Mathf.Clamp01(1f - (t - target) / target));
            // Care bonus loses 25 points per item of property that went
            // missing (never below zero).
            int care = Mathf.Max(0, def.RewardCare - 25 * job.LostItems);
            // Example: RewardCare 100 with 5 lost items gives care 0, so LastCareLost is 100.
            LastCareLost.Value = def.RewardCare - care;
            // The job's own BonusPoints are added on top of completion, time and care.
            int gross = def.RewardCompletion + timeBonus + care + job.BonusPoints;
            job.ServerEnd();
            if (Chaos.Instance) Chaos.Instance.ServerClear();
            // Only completed jobs count here, and PickRating uses this count to decide allDone.
            ShiftStats s = Stats.Value; s.JobsCompleted++; Stats.Value = s;
            {
                // Score stamped onto the plan step.
                ShiftPlan plan = Plan.Value;
                plan.SetScore(PlanPos.Value, gross);
                Plan.Value = plan;
            }
            // TotalScore takes the gross in points. GrossPay turns it into dollars later.
            LastScore.Value = gross;
            TotalScore.Value += gross;

            CelebrateRpc(job.WaypointPosition);
            SetState(ShiftState.IncidentComplete);
        }

        [Rpc(SendTo.ClientsAndHost)]
        void CelebrateRpc(Vector3 pos)
        {
            Fx.Confetti(pos + Vector3.up * 2f);
        }

        /// <summary>
        /// True when the last job's score is the call-off marker.
        /// </summary>
        public bool LastCalledOff => LastScore.Value == CalledOffScore;
        /// <summary>
        /// Empty until a call-off stores a name.
        /// </summary>
        public string CalledOffBy => calledOffBy.Value.ToString();

        /// <summary>The host calls off the current job: it ends
        /// unpaid, and dispatch answers with a line on the radio.</summary>
        public void ServerCallOff(NetworkPlayer who)
        {
            // Works once per job, only while a job is live and exists.
            if (State.Value != ShiftState.IncidentActive || calledOffAt >= 0f || !Active) return;
            // A null caller passes this check and is shown as THE CREW. A named caller must be the
            // host.
            if (who && who.OwnerClientId != 0) return; // host only
            IncidentFinalTime.Value = (float)(Now - IncidentStart.Value);
            Active.ServerEnd();
            if (Chaos.Instance) Chaos.Instance.ServerClear();
            ShiftPlan plan = Plan.Value;
            plan.SetScore(PlanPos.Value, CalledOffScore);
            Plan.Value = plan;
            LastScore.Value = CalledOffScore;
            string who2 = who ? who.DisplayName.ToUpper() : "THE CREW";
            // Stored cut to 60 characters. The RPC below is sent the full name.
            calledOffBy.Value = who2.Length > 60 ? who2.Substring(0, 60) : who2;
            CallOffRpc(who2, Random.Range(0, CallOffLines.Length));
            // Update moves to IncidentComplete 0.25 seconds after this time, with the step's score
            // set to CalledOffScore.
            calledOffAt = Time.time;
            UnityEngine.Debug.Log($"[Shift] job {IncidentIndex.Value} called off by {(who ? who.DisplayName : "?")}");
        }

        /// <summary>
        /// Each client plays a radio line from the index, clamped into range.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void CallOffRpc(string who, int line)
        {
            Radio(null, CallOffLines[Mathf.Clamp(line, 0, CallOffLines.Length - 1)]);
        }

        /// <summary>
        /// Plays the chirp, then the voice clip when one is given, and shows the text on the HUD
        /// when there is one. A null clip gives a text-only line.
        /// </summary>
        static void Radio(string clip, string text, float chirp = 0.9f)
        {
            Sfx.Play(SfxId.RadioChirp, chirp, 1f);
            if (clip != null) Sfx.Voice(clip, 0.25f);
            if (GameHud.Instance) GameHud.Instance.RadioLine(text);
        }

        /// <summary>
        /// Realtime waits keep working while Time.timeScale is 0. The clip name comes from the
        /// current incident index.
        /// </summary>
        IEnumerator DispatchVoice()
        {
            yield return new WaitForSecondsRealtime(0.4f);
            Sfx.Voice("vo_dispatch_" + IncidentIndex.Value);
        }

        IEnumerator ResultsVoice()
        {
            yield return new WaitForSecondsRealtime(1.8f);
            Sfx.Voice(WrittenUp.Value != WriteUpReason.None ? "vo_writeup" : "vo_shift_end");
            yield return new WaitForSecondsRealtime(5.5f);
            if (Gary.Value != GaryFate.WithCrew) Sfx.Voice(Gary.Value == GaryFate.Home ? "vo_gary_home" : Gary.Value == GaryFate.Sawn ? "vo_gary_sawn" : "vo_gary_lost");
        }

        /// <summary>
        /// Waits one frame, then stops for a called-off job or if the state has moved on. When the
        /// Resources Audio folder has no clip for this job, it falls back to vo_done_0 to
        /// vo_done_5.
        /// </summary>
        IEnumerator CompleteAudio()
        {
            yield return null;
            if (LastCalledOff || State.Value != ShiftState.IncidentComplete) yield break;
            Sfx.Play(SfxId.Complete, 0.9f, 1f);
            Sfx.Voice(Resources.Load<AudioClip>("Audio/vo_complete_" + IncidentIndex.Value) ? "vo_complete_" + IncidentIndex.Value : "vo_done_" + Random.Range(0, 6), 1.2f);
            yield return new WaitForSecondsRealtime(0.3f);
            Sfx.Play(SfxId.Cheer, 0.55f, 1f);
            NetworkPlayer local = NetworkPlayer.Local;
            // The local player emotes only when not driving, limp, held, hoisting, hoisted or
            // moving.
            if (local && !local.Driving.Value && !local.Limp && !local.Held && !local.Hoisting && !local.Hoisted
                && local.Motor.PlanarSpeed < 0.5f) local.TriggerEmote(Random.value < 0.5f ? 0 : 1);
            if (local && !local.Driving.Value) Fx.Confetti(local.transform.position + Vector3.up * 2.6f);
            IncidentBase done = Active;
            // Snaps a photo at the local player with the job title and a random caption.
            if (local && done && done.Def)
                IncidentPhotos.Snap(local.transform.position + Vector3.up, done.Def.Title.ToUpper() + ": " + JobDoneCaptions[Random.Range(0, JobDoneCaptions.Length)], 300);
        }

        /// <summary>
        /// Captions for the job-done photo, picked at random.
        /// </summary>
        static readonly string[] JobDoneCaptions = { "DONE", "TECHNICALLY DONE", "CLOSED", "FIXED, MOSTLY", "SIGNED OFF" };

        /// <summary>
        /// Runs on every peer, for sound and effects only. Lobby, Returning and other states play
        /// nothing here.
        /// </summary>
        void OnStateChangedLocal(ShiftState s)
        {
            switch (s)
            {
                case ShiftState.Starting:
                    Sfx.Play(SfxId.RadioChirp, 0.9f, 1f);
                    Sfx.Voice("vo_shift_start", 0.3f);
                    break;
                case ShiftState.Dispatching:
                    Sfx.Play(SfxId.RadioChirp, 0.9f, 1f);
                    StartCoroutine(DispatchVoice());
                    break;
                case ShiftState.IncidentActive:
                    Sfx.Play(SfxId.Accepted, 0.7f, 1f);
                    break;
                case ShiftState.IncidentComplete:
                    StartCoroutine(CompleteAudio());
                    break;
                case ShiftState.ShiftComplete:
                    if (!Music.PlaySting()) Sfx.Play(SfxId.ShiftSting, 0.9f, 1f);
                    StartCoroutine(ResultsVoice());
                    break;
            }
        }

        // Crew records, kept in the host's PlayerPrefs: shifts worked,
        // the clean-shift streak and the best take-home per shift
        // mode. NEW BEST is stamped at the end of the shift.
        public NetworkVariable<CrewRecord> Record = new NetworkVariable<CrewRecord>();

        /// <summary>
        /// Mode whose best was last loaded, so the in-memory path reloads only when the mode
        /// changes.
        /// </summary>
        int recordMode = -1;
        /// <summary>
        /// Best take-home per mode for autotest runs, kept only while the game runs.
        /// </summary>
        readonly Dictionary<int, int> memBest = new Dictionary<int, int>();

        /// <summary>
        /// Called on spawn and whenever the mode changes. Normal runs read shifts, streaks and the
        /// best for the current mode from PlayerPrefs.
        /// </summary>
        void ServerLoadRecord()
        {
            if (!IsServer) return;
            int mode = ShiftMode.Value;
            CrewRecord rec = Record.Value;
            if (!RecordEphemeral)
            {
                rec.Shifts = PlayerPrefs.GetInt("cs_rec_shifts", 0);
                rec.Streak = PlayerPrefs.GetInt("cs_rec_streak", 0);
                rec.BestStreak = PlayerPrefs.GetInt("cs_rec_beststreak", 0);
                rec.HasBest = PlayerPrefs.HasKey(BestKey(mode));
                rec.Best = PlayerPrefs.GetInt(BestKey(mode), 0);
            }
            // Autotest keeps its fake records in memory so repeated runs
            // don't stack up NEW BESTs in the host's save folder.
            else if (recordMode != mode) rec.HasBest = memBest.TryGetValue(mode, out rec.Best);
            // Recorded so the in-memory path can tell when the mode changed.
            recordMode = mode;
            // In the lobby the NEW BEST stamp is cleared so it does not carry into the next
            // shift's screen.
            if (State.Value == ShiftState.Lobby) rec.NewBest = false;
            Record.Value = rec;
        }

        /// <summary>
        /// Read once when the class is first used, from the autotest argument.
        /// </summary>
        static readonly bool RecordEphemeral = CS.HasArg("-cs-autotest");
        /// <summary>
        /// One key per mode index. Example: mode 2 uses cs_rec_best_2.
        /// </summary>
        static string BestKey(int mode) => "cs_rec_best_" + mode;

        /// <summary>
        /// A new best needs no write-up, at least one completed job, and either no earlier best or
        /// a higher take-home. Example: best $8,000 and take-home $9,500 sets a new best. With no
        /// earlier best, even a negative take-home becomes the first best.
        /// </summary>
        void ServerRecordShift()
        {
            CrewRecord rec = Record.Value;
            int mine = TakeHome;
            rec.Shifts++;
            rec.PrevBest = rec.Best;
            rec.HadBest = rec.HasBest;
            rec.NewBest = WrittenUp.Value == WriteUpReason.None && Stats.Value.JobsCompleted > 0 && (!rec.HasBest || mine > rec.Best);
            if (rec.NewBest) { rec.Best = mine; rec.HasBest = true; }
            // ShiftHadIncident resets the streak to zero, and otherwise the streak grows by one.
            bool incident = ShiftHadIncident;
            rec.Streak = incident ? 0 : rec.Streak + 1;
            rec.BestStreak = Mathf.Max(rec.BestStreak, rec.Streak);
            Record.Value = rec;
            // Autotest keeps the best in memory and writes nothing to PlayerPrefs.
            if (RecordEphemeral)
            {
                if (rec.HasBest) memBest[ShiftMode.Value] = rec.Best;
                return;
            }
            PlayerPrefs.SetInt("cs_rec_shifts", rec.Shifts);
            PlayerPrefs.SetInt("cs_rec_streak", rec.Streak);
            PlayerPrefs.SetInt("cs_rec_beststreak", rec.BestStreak);
            // The best is written under the current mode's key only once a best exists.
            if (rec.HasBest) PlayerPrefs.SetInt(BestKey(ShiftMode.Value), rec.Best);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Set once all strays are home and the bonus is paid. It is reset by ServerScatterStrays.
        /// </summary>
        public NetworkVariable<bool> StraysRescued = new NetworkVariable<bool>(false);

        /// <summary>Strays: three cats and three dogs scattered around
        /// town at each shift start, away from the yard and the
        /// jobsites. Bring all six to the yard for the shelter
        /// bonus.</summary>
        public GameObject[] CatPrefabs;
        /// <summary>
        /// At least StrayDogs prefabs are needed, and likewise StrayCats cats. Otherwise no strays
        /// spawn.
        /// </summary>
        public GameObject[] DogPrefabs;
        public const int StrayCats = 3;
        public const int StrayDogs = 3;
        public const int StrayCount = StrayCats + StrayDogs;
        /// <summary>
        /// Points, so 1000 pays $10,000.
        /// </summary>
        public const int StrayBonus = 1000;
        /// <summary>
        /// Minimum distance from the yard rectangle for a stray's prop.
        /// </summary>
        const float StrayYardClearance = 30f;
        readonly System.Collections.Generic.List<Stray> strays = new System.Collections.Generic.List<Stray>();
        public IReadOnlyList<Stray> Strays => strays;
        /// <summary>
        /// Starting minimum gap between strays, relaxed pass by pass in ServerScatterStrays.
        /// </summary>
        const float StraySpacing = 32f;
        /// <summary>
        /// Minimum distance from every job waypoint for a stray's prop.
        /// </summary>
        const float StrayJobClearance = 18f;

        // Dispatch's line once every stray is home.
        public const string StrayBonusLine =
            "Crew twelve, the animal shelter just called. Somebody dropped six strays off at our yard. They're sending a thank-you. It's a check. Don't tell the cats.";

        /// <summary>
        /// Counts spawned strays whose own IsHome reports true.
        /// </summary>
        public int StraysHome
        {
            get
            {
                int n = 0;
                foreach (Stray s in strays) if (s && s.IsSpawned && s.IsHome) n++;
                return n;
            }
        }

        /// <summary>Is this point inside the crew yard (the lobby fence's rectangle)?</summary>
        public static bool InYard(Vector3 p) => LobbyFence.YardRect.Contains(new Vector2(p.x, p.z));

        /// <summary>The middle of the crew yard, at ground level: where the crew drives home to.</summary>
        public static Vector3 YardCenter => new Vector3(LobbyFence.YardRect.center.x, 0f, LobbyFence.YardRect.center.y);

        /// Dispatch relays the supervisor's heads-up at 70% of a write-up limit.
        [Rpc(SendTo.ClientsAndHost)]
        void WarningRpc(WriteUpReason reason, int cap) =>
            Radio(reason == WriteUpReason.Damage ? "vo_warn_damage" : "vo_warn_folk",
                reason == WriteUpReason.Damage
                    ? $"Crew Twelve, the supervisor is reading your damage report. At {Money(cap)} it's a write-up. Ease off."
                    : $"Crew Twelve, the supervisor is taking calls from the public. {TownsfolkCap} knocked over and it's a write-up. Stop bowling people.");

        /// <summary>
        /// Zero inside the yard. Outside it is the distance to the nearest edge. Example: 3 past
        /// the right edge and 4 past the top gives 5.
        /// </summary>
        static float YardDistance(Vector3 p)
        {
            Rect r = LobbyFence.YardRect;
            float dx = Mathf.Max(r.xMin - p.x, 0f, p.x - r.xMax), dz = Mathf.Max(r.yMin - p.z, 0f, p.z - r.yMax);
            return Mathf.Sqrt(dx * dx + dz * dz);
        }

        /// <summary>
        /// Despawns last shift's strays and clears the bonus flag before checking the prefab
        /// arrays.
        /// </summary>
        void ServerScatterStrays()
        {
            foreach (Stray s in strays)
                if (s && s.IsSpawned)
                {
                    if (s.Grab.IsHeld) s.Grab.ServerRelease(Vector3.zero, false);
                    s.NetworkObject.Despawn(true);
                }
            strays.Clear();
            StraysRescued.Value = false;
            if (CatPrefabs == null || DogPrefabs == null || CatPrefabs.Length < StrayCats || DogPrefabs.Length < StrayDogs) return;

            // Waypoints of every existing job, used for the clearance test.
            List<Vector3> sites = Incidents.Where(i => i).Select(i => i.WaypointPosition).ToList();
            // Props far from the yard and from every jobsite, and outside the northern area during
            // a demo.
            List<StreetProp> spots = StreetProp.All.Where(p => p && YardDistance(p.Home) > StrayYardClearance
                && (!DemoLimits.Value || !Demo.North(p.Home))
                && sites.All(q => Vector3.Distance(q, p.Home) > StrayJobClearance)).ToList();
            // Fisher-Yates shuffle, so each shift uses different spots.
            for (int i = spots.Count - 1; i > 0; i--) { int j = Random.Range(0, i + 1); (spots[i], spots[j]) = (spots[j], spots[i]); }
            // Three distinct cats, then three distinct dogs, each in random order.
            List<GameObject> pick = CatPrefabs.OrderBy(_ => Random.value).Take(StrayCats)
                .Concat(DogPrefabs.OrderBy(_ => Random.value).Take(StrayDogs)).ToList();
            // Spacing passes run at 32, 19.2 and 11.52. The next value, 6.9, is below 8 and ends
            // the loop, so fewer than six spots may be found.
            List<Vector3> stood = new List<Vector3>();
            // Spread out first; if the passes run thin, relax the spacing.
            for (float spacing = StraySpacing; spacing >= 8f && stood.Count < pick.Count; spacing *= 0.6f)
                foreach (StreetProp p in spots)
                {
                    if (stood.Count >= pick.Count) break;
                    // Example: Radius 1 places the stray 2.2 to 3.2 from the prop's home.
                    Vector2 ring = Random.insideUnitCircle.normalized * Random.Range(1.2f + p.Radius, 2.2f + p.Radius);
                    Vector3 at = p.Home + new Vector3(ring.x, 0f, ring.y);
                    if (stood.Any(q => Vector3.Distance(q, at) < spacing)) continue;
                    if (!Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out RaycastHit hit, 6f, CS.WorldMask, QueryTriggerInteraction.Ignore)) continue;
                    // Ground must sit within 0.6 above and 0.5 below the prop's home.
                    if (hit.point.y > p.Home.y + 0.6f || hit.point.y < p.Home.y - 0.5f) continue;
                    // The water test runs only when any water volume exists.
                    bool underwater = WaterVolume.All.Count > 0 && WaterVolume.At(hit.point + Vector3.up * 0.3f);
                    bool crowded = Physics.CheckSphere(hit.point + Vector3.up * 0.6f, 0.45f,
                        CS.WorldMask, QueryTriggerInteraction.Ignore); // no cats in the wheel wells
                    if (!underwater && !crowded) stood.Add(hit.point);
                }
            // Spots pair with prefabs in order, cats first, so a short list leaves out dogs before
            // cats.
            for (int i = 0; i < stood.Count; i++)
            {
                GameObject o = Instantiate(pick[i], stood[i] + Vector3.up * 0.6f,
                    Quaternion.Euler(0, Random.Range(0f, 360f), 0)); // lifted above the road
                o.GetComponent<NetworkObject>().Spawn(true);
                strays.Add(o.GetComponent<Stray>());
            }
            if (CS.HasArg("-cs-autotest"))
                UnityEngine.Debug.Log($"[Strays] {strays.Count} strays around town: {string.Join(", ", strays.Select(s => $"{s.name.Replace("(Clone)", "")} {s.transform.position:F0}"))}");
        }

        void StrayTick()
        {
            // Only a full set of six spawned strays can earn the bonus, and it pays once. The
            // check runs every half second.
            if (StraysRescued.Value || strays.Count < StrayCount || Time.time < nextStrayTick) return;
            nextStrayTick = Time.time + 0.5f;
            if (StraysHome < StrayCount) return;
            StraysRescued.Value = true;
            TotalScore.Value += StrayBonus;
            StrayBonusRpc();
            if (CS.HasArg("-cs-autotest"))
                UnityEngine.Debug.Log($"[Strays] all {StrayCount} home: shelter bonus {Money(StrayBonus * PayPerPoint)}");
        }

        float nextStrayTick;

        /// <summary>
        /// Runs on every peer: confetti on each stray, sounds, the voice line and, when there is a
        /// HUD, the radio line and a dollar toast.
        /// </summary>
        [Rpc(SendTo.ClientsAndHost)]
        void StrayBonusRpc()
        {
            foreach (Stray s in Stray.All) if (s) Fx.Confetti(s.transform.position + Vector3.up);
            Sfx.Play(SfxId.Complete, 0.9f, 1f); Sfx.Play(SfxId.RadioChirp, 0.8f, 1f);
            Sfx.Voice("vo_strays_home", 0.6f);
            if (!GameHud.Instance) return;
            GameHud.Instance.RadioLine(StrayBonusLine);
            GameHud.Instance.Toast("ANIMAL SHELTER BONUS  +" + Money(StrayBonus * PayPerPoint));
        }

        /// <summary>
        /// Time.time of the next regular stat flush in Update.
        /// </summary>
        float nextStatFlush;

        // Stats that count in real seconds; batched until the next flush.
        static bool Timed(PStat k)
        {
            // Linear search over the six timed stats.
            return System.Array.IndexOf(TimedStats, k) >= 0;
        }
    }
}
