/*
 * Runs only on the owning client and, every frame, works out what the local character can act on,
 * shows one prompt for it, and turns button presses into RPCs on the NetworkPlayer. Update first
 * clears the prompt, then checks the character's states in order (driving, knocked out, stuck,
 * hoisted, hoisting); each of these sets its own prompt and returns early. Otherwise it chooses a
 * tool target, a grab target, a coworker or townsperson, and a saw target, builds the prompt from
 * them, and then handles interact, revive, eat, throw charging, tool use, truck entry, ping and
 * truck reset. The candidate searches share one collider buffer and a ToolTarget list that is
 * refreshed at most every two seconds. Highlighter keeps the emission tint on the single outlined
 * object.
 */
using System;
using UnityEngine;
using Unity.Netcode;

namespace PelmeTec
{
    // Owner-only: finds what's in front of the character, shows the prompt, and drives the
    // interact/use/throw buttons.
    public class PlayerInteractor : NetworkBehaviour
    {
        private const int PickupLayer = CS.LayerInteractable;
        /// <summary>
        /// Bit mask holding only the pickup layer. Overlap searches use it directly, and the floor
        /// raycast in Ping removes it so that it hits the ground and not the object.
        /// </summary>
        private const int PickupMask = 1 << PickupLayer;

        /// <summary>
        /// Set only by the owning instance when it spawns, and cleared on despawn if it still
        /// points here.
        /// </summary>
        public static PlayerInteractor Local { get; private set; }

        private NetworkPlayer player;
        /// <summary>
        /// The three prompt values are cleared at the start of each owner Update and rebuilt that
        /// frame. PromptHold is a fill amount taken from hold progress, target progress or throw
        /// power.
        /// </summary>
        public string PromptKey { get; private set; }
        public string PromptText { get; private set; }
        public float PromptHold { get; private set; }
        /// <summary>
        /// Set only when the hands are empty, and cleared again when a coworker or townsperson wins
        /// the score comparison.
        /// </summary>
        public Grabbable Focus { get; private set; }
        public ToolTarget UseTarget { get; private set; }

        // The plank the held saw could cut, and its outline.
        public Grabbable SawTarget { get; private set; }
        /// <summary>
        /// Seconds the throw button has been held. It is reset to -1 by a UI block, driving,
        /// ClearFocus, CancelWindUp, or a change of the held item.
        /// </summary>
        private float throwCharge = -1f;   // -1 = not charging
        /// <summary>
        /// Shared by FindGrabbable and FindSawTarget. OverlapSphereNonAlloc fills at most 32
        /// entries, so any colliders beyond that are not seen.
        /// </summary>
        private readonly Collider[] buffer = new Collider[32];
        public NetworkPlayer FocusPlayer { get; private set; }     // coworker you can pick up
        public Civilian FocusCiv { get; private set; }             // townsperson you can carry away
        /// <summary>
        /// Indexed by the current wriggle count. Counts past the end stay on the last line.
        /// </summary>
        private static readonly string[] WriggleLines =
        {
            "WRIGGLE FREE", "FLAIL WILDLY", "KICK YOUR LEGS", "FILE A GRIEVANCE", "ALMOST... ALMOST...",
        };

        /// <summary>
        /// Filled by ToolTargets. targetCacheTime records when the list was last fetched.
        /// </summary>
        private ToolTarget[] targetCache;
        private float targetCacheTime;

        // A coworker (a free one, or a knocked-out one to drag away) that is in front and close.
        // `bestScore` comes back comparable with grab candidates so the closest thing wins.
        private NetworkPlayer FindCoworker(ref float bestScore)
        {
            // The incoming bestScore is the best grab score, so a coworker wins only with a
            // strictly lower score. Lowering it here makes FindTownsperson beat both. Coworkers
            // who are spawned-out, driving, carried or hoisting someone are skipped.
            NetworkPlayer best = null;
            foreach (var other in NetworkPlayer.ByClient.Values)
            {
                if (!other || other == player || !other.IsSpawned) continue;
                if (other.Driving.Value || other.IsCarried || other.Hoisting) continue;
                if (!HoistScore(other.transform.position, out float score)) continue;
                if (score < bestScore) { bestScore = score; best = other; }
            }
            return best;
        }

        // A townsperson you can scoop up and carry.
        private Civilian FindTownsperson(float scoreToBeat)
        {
            // Without TownMayhem this returns null. A townsperson must also be listed in
            // mayhem.Civilians, because GrabCivRpc addresses it by its index in that array.
            var mayhem = TownMayhem.Instance;
            if (!mayhem) return null;
            Civilian best = null;
            float bestScore = scoreToBeat;
            foreach (var c in Civilian.All)
            {
                if (!c || !c.CanCarry) continue;
                if (!HoistScore(c.transform.position, out float score)) continue;
                if (score < bestScore && Array.IndexOf(mayhem.Civilians, c) >= 0) { bestScore = score; best = c; }
            }
            return best;
        }

        // How good a grab target this is: a little in FRONT beats a little closer to the side.
        // Only nearby, roughly-level things in front count as a hoist. Lower is better.
        private bool HoistScore(Vector3 pos, out float score)
        {
            Vector3 to = pos - transform.position; to.y = 0f;
            float dist = to.magnitude;
            // The guard avoids dividing by zero when the target stands on the same spot. ahead is
            // then 0, which fails the ahead >= 0.2 test.
            float ahead = dist > 0.0001f ? Vector3.Dot(to / dist, transform.forward) : 0f;
            // Example: a target 2 m straight ahead scores 2 - 1.2 = 0.8, while one 1.5 m away at
            // 60° (ahead 0.5) scores 1.5 - 0.6 = 0.9, so the one in front wins.
            score = dist - ahead * 1.2f;
            // Accepted only within 2.4 m on the flat, within 1.5 m in height, and with ahead >=
            // 0.2 (about 78° either side of facing).
            return dist <= 2.4f && Mathf.Abs(pos.y - transform.position.y) <= 1.5f && ahead >= 0.2f;
        }
        /// <summary>
        /// Seconds of held Use not yet sent. It is flushed every 0.1 s (0.2 s for free tool use),
        /// and the amount is passed to the RPC.
        /// </summary>
        private float useTick;
        /// <summary>
        /// useAddrFor, useAddrObj and useAddrIndex cache how the current UseTarget is addressed
        /// over the network: its parent NetworkObject and its index among that object's
        /// ToolTargets. They are recomputed only when the target changes.
        /// </summary>
        private ToolTarget useAddrFor;
        private NetworkObject useAddrObj;
        private int useAddrIndex;
        private float resetHold;   // hold the reset key a beat to flip the truck back
        private float reviveHold;  // hold USE next to a knockout to slap them awake
        private bool throwBySecondary;
        private Grabbable chargeFor;
        private Highlighter highlight;
        /// <summary>
        /// unstickHold fills from 0 to 1 over 3 s. unstickReady is the Time.time before which
        /// Unstick refuses to start.
        /// </summary>
        private float unstickHold;
        private float unstickReady;

        /// <summary>
        /// Every action goes through this NetworkPlayer's RPCs.
        /// </summary>
        private void Awake() { player = GetComponent<NetworkPlayer>(); }

        /// <summary>
        /// Only the owner gets Local and a Highlighter. On other instances highlight stays null,
        /// and Update returns before it is used.
        /// </summary>
        public override void OnNetworkSpawn()
        {
            if (IsOwner)
            {
                Local = this;
                highlight = new Highlighter();
            }
        }

        public override void OnNetworkDespawn()
        {
            if (Local == this) { Local = null; }
            // The null check is needed because non-owners never create a highlighter.
            highlight?.Clear();
        }

        private void Update()
        {
            if (!IsSpawned || !IsOwner) return;

            var input = PlayerInputReader.Instance;
            // Cleared before the input check, so a missing input reader leaves no leftover prompt.
            PromptKey = PromptText = null;
            PromptHold = 0f;
            SawTarget = null;
            if (input == null) return;

            bool blocking = PlayerInputReader.UiBlocking;
            // A charge started before a menu opened is dropped rather than carried on afterwards.
            if (blocking) { throwCharge = -1f; }
            var truck = WorkTruck.Instance;

            // Driving hides all focus. The vehicle button exits, and horn or Use honks.
            // HandleReset may claim the prompt, which is why EXIT TRUCK is written only if the
            // prompt is still empty.
            if (player.Driving.Value)
            {
                Focus = null; UseTarget = null;
                highlight.Set(null);
                throwCharge = -1f;
                if (blocking) return;
                if (input.VehiclePressed)
                {
                    player.ExitTruckRpc();
                    return;
                }
                else
                {
                    if (input.HornPressed || input.UsePressedNotTrigger)
                        player.HornRpc();
                    HandleReset(input, truck, driving: true);
                }
                if (PromptText == null)
                {
                    PromptKey = input.Key(Act.Vehicle);
                    PromptText = "EXIT TRUCK";
                }
                return;
            }

            // Knocked out, stuck, hoisted and hoisting are checked in that order. Each clears
            // focus and returns, so nothing below runs.
            if (player.KnockedOut)
            {
                ClearFocus();
                PromptKey = input.MashKey;
                PromptText = "MASH TO COME TO";
                PromptHold = player.KoProgress;
                if (!blocking && input.MashPressed)
                    player.MashRpc();
                return;
            }
            if (player.Stuck)
            {
                ClearFocus();
                PromptKey = input.MashKey;
                PromptText = player.StuckAs.Value == StuckKind.Buried ? "MASH TO DIG OUT" : "MASH TO GET OUT";
                PromptHold = player.StuckFreed;
                if (!blocking && input.MashPressed)
                    player.StuckMashRpc();
                return;
            }
            if (player.Hoisted)
            {
                ClearFocus();
                PromptKey = input.MashKey;
                // Example: with 2 of 5 wriggles the prompt reads "KICK YOUR LEGS  2/5" and the
                // hold bar is 0.4.
                PromptText = $"{WriggleLines[Mathf.Min(player.Wriggles, WriggleLines.Length - 1)]}  " +
                             $"{player.Wriggles}/{player.WrigglesNeeded}";
                PromptHold = (float)player.Wriggles / player.WrigglesNeeded;
                if (!blocking && input.MashPressed) player.Wriggle();
                return;
            }
            if (player.Hoisting)
            {
                ClearFocus();
                var carried = player.Carrying;
                var carriedCiv = player.CarriedCiv;
                PromptKey = input.Key(Act.Use);
                PromptText = "THROW " + (carried ? carried.DisplayName.ToUpper() : carriedCiv ? carriedCiv.DisplayName : "THEM");
                if (!blocking)
                {
                    // While carrying someone, interact puts them down, and Use or secondary throws
                    // at full power 1 with no charge-up.
                    if (input.InteractPressed) player.DropRpc();
                    else if (input.UsePressed || input.SecondaryPressed)
                        player.ThrowRpc(AimDirection(), 1f);
                    if (input.PingPressed) Ping();
                }
                return;
            }

            var held = player.Held;
            var tool = held ? held.GetComponent<Tool>() : null;
            // A tool looks for targets needing that tool. A heavy item gets none. Otherwise hands
            // targets are searched, and holding a light item turns on `carrying`, which keeps only
            // WhileHolding targets.
            UseTarget = tool
                ? FindToolTarget(tool.Type)
                : (held && held.Heavy ? null : FindToolTarget(ToolType.Hands, held));
            float score = float.MaxValue;
            // Grab candidates are searched only with empty hands. score gets the best grab score
            // (MaxValue if none) and is handed to the coworker and townsperson searches.
            Focus = !held ? FindGrabbable(out score) : null;
            // A grab candidate within 1.5 m on the flat stops any search for coworkers or
            // townsfolk.
            bool adjacent = Focus && Vector3.ProjectOnPlane(Focus.transform.position - transform.position, Vector3.up).magnitude < 1.5f;
            FocusPlayer = (held || adjacent) ? null : FindCoworker(ref score);
            FocusCiv = (held || adjacent) ? null : FindTownsperson(score);
            // FindTownsperson was given the score already lowered by FindCoworker, so a found
            // townsperson scored better and the coworker is dropped. Either one hides the object
            // focus.
            if (FocusCiv) FocusPlayer = null;
            if (FocusPlayer || FocusCiv) Focus = null;
            // A saw target is looked for only with a chainsaw that has no tool target.
            SawTarget = tool && tool.Type == ToolType.Chainsaw && !UseTarget ? FindSawTarget(held) : null;

            // Highlight whatever interact would grab (or Use would saw).
            highlight.Set(Focus ? Focus.gameObject
                        : SawTarget ? SawTarget.gameObject
                        : null);

            // The first matching branch writes the prompt. An unpowered tool outranks everything
            // else.
            if (tool && !tool.Powered)
            {
                PromptKey = "!";
                PromptText = "HOSE WON'T REACH — BRING THE MOTOR";
            }
            else if (UseTarget && UseTarget.Blocked)
            {
                PromptKey = "!";
                PromptText = UseTarget.BlockText.Value.ToString();
                PromptHold = UseTarget.Progress.Value;
            }
            else if (UseTarget && !tool)
            {
                // a job you work with bare hands — hold Use, nothing held
                PromptKey = input.Key(Act.Use);
                PromptText = "HOLD  " + UseTarget.Verb.ToUpper() + " " + UseTarget.Noun.ToUpper()
                           + (Focus ? "   " + input.Key(Act.Interact) + "  PICK UP " + Focus.DisplayName.ToUpper() : "");
                PromptHold = UseTarget.Progress.Value;
            }
            else if (tool)
            {
                if (UseTarget)
                {
                    PromptKey = input.Key(Act.Use);
                    PromptText = "HOLD  " + UseTarget.Verb.ToUpper() + " " + UseTarget.Noun.ToUpper();
                    PromptHold = UseTarget.Progress.Value;
                }
                else if (SawTarget)
                {
                    PromptKey = input.Key(Act.Use);
                    PromptText = "HOLD  SAW " + SawTarget.DisplayName.ToUpper() + " IN HALF";
                    // Saw progress shows only if the tool is already sawing this prop; otherwise
                    // the bar is empty.
                    PromptHold = tool.SawTargetId.Value == SawTarget.NetworkObjectId ? tool.SawProgress.Value : 0f;
                }
                else
                {
                    // FindAnyToolTarget returns the first in-reach target needing a real tool, not
                    // the nearest. A hands job that needs the item dropped is looked for only when
                    // there is no such target.
                    ToolTarget blocked = FindAnyToolTarget();
                    ToolTarget carryOk = blocked ? null : FindToolTarget(ToolType.Hands);
                    if (blocked && blocked.RequiredTool != tool.Type)
                    {
                        PromptKey = "!";
                        PromptText = "NEEDS " + Tool.Name(blocked.RequiredTool);
                    }
                    else if (carryOk)
                    {
                        PromptKey = input.Key(Act.Interact);
                        PromptText = "DROP THE " + held.DisplayName.ToUpper() + " TO " + carryOk.Verb.ToUpper() + " " + carryOk.Noun.ToUpper();
                    }
                    else
                    {
                        PromptKey = input.Key(Act.Interact);
                        PromptText = "DROP " + held.DisplayName.ToUpper();
                    }
                }
            }
            else if (held && held.Heavy)
            {
                // With a helper the prompt reads "LET GO OF"; alone it reads "DROP" plus a call
                // for help.
                PromptKey = input.Key(Act.Interact); PromptText = (held.HasHelper ? "LET GO OF " : "DROP ") + held.DisplayName.ToUpper() + (held.HasHelper ? "" : "  (GET HELP!)");
            }
            else if (held && held.CarryContents)
            {
                PromptKey = input.Key(Act.Use); PromptText = "TIP OUT " + held.DisplayName.ToUpper();
            }
            else if (held && held.GetComponent<Snack>())
            {
                PromptKey = input.Key(Act.Use); PromptText = "EAT THE " + held.DisplayName.ToUpper();
            }
            else if (held)
            {
                PromptKey = input.Key(Act.Use); PromptText = "THROW " + held.DisplayName.ToUpper() + "  (HOLD: FARTHER)";
            }
            else
            {
                // Empty hands: coworkers and town folk first, then objects, then the truck.
                if (FocusPlayer != null && FocusPlayer.KnockedOut)
                { PromptKey = input.Key(Act.Use); PromptText = $"HOLD  SLAP {FocusPlayer.DisplayName.ToUpper()} AWAKE   {input.Key(Act.Interact)}  CARRY"; PromptHold = reviveHold; }
                else if (FocusPlayer != null) { PromptKey = input.Key(Act.Interact); PromptText = $"PICK UP {FocusPlayer.DisplayName.ToUpper()}"; }
                else if (FocusCiv != null) { PromptKey = input.Key(Act.Interact); PromptText = $"PICK UP {FocusCiv.DisplayName}"; }
                else if (Focus != null) { PromptKey = input.Key(Act.Interact); PromptText = (Focus.IsHeld ? "HELP CARRY " : Focus.Heavy ? "DRAG " : "PICK UP ") + Focus.DisplayName.ToUpper(); }
                else if (truck && !truck.HasDriver && Vector3.Distance(truck.transform.position, transform.position) < 6.5f) { PromptKey = input.Key(Act.Vehicle); PromptText = "DRIVE WORK TRUCK"; }
                else if (!held)
                {
                    // Nothing else is in reach: name the tool that a nearby target needs.
                    ToolTarget lt = FindAnyToolTarget();
                    if (lt) { PromptKey = "!"; PromptText = "NEEDS " + Tool.Name(lt.RequiredTool); }
                }
            }

            // While a throw is charging, the prompt shows how far it will go.
            if (throwCharge >= 0f && held)
                PromptHold = ThrowPower(throwCharge);
            // Everything after this acts on input, so while UI blocks, prompts still show but no
            // action or reset happens.
            if (blocking) return;
            // Interact order: drop the held item, then grab a coworker, a townsperson (by array
            // index), or an object.
            if (input.InteractPressed)
            {
                if (held) player.DropRpc();
                else if (FocusPlayer) player.GrabPlayerRpc(FocusPlayer.NetworkObject);
                else if (FocusCiv && TownMayhem.Instance) player.GrabCivRpc(Array.IndexOf(TownMayhem.Instance.Civilians, FocusCiv));
                else if (Focus) player.GrabRpc(Focus.NetworkObject);
            }
            // Slapping: hold USE a beat next to someone out cold, and they come round.
            if (FocusPlayer && FocusPlayer.KnockedOut && input.UseHeld)
            {
                // Fills in one second. Any gap in the conditions restarts it from zero.
                reviveHold += Time.deltaTime / 1.0f;
                if (reviveHold >= 1f) { reviveHold = 0f; player.ReviveRpc(FocusPlayer.NetworkObject); }
            }
            else reviveHold = 0f;

            // USE on a snack you're holding eats it.
            bool holdingSnack = held && held.GetComponent<Snack>();
            // Eating needs no UseTarget, so a hands job open to a held snack takes Use first.
            if (holdingSnack && input.UsePressed && !UseTarget)
                player.EatRpc();

            // USE (or the secondary button) starts charging a throw of a small thing you're holding;
            // Heavy boxes stay put to be dragged. Hold longer to throw farther.
            bool grabForSelf = held && !tool && !holdingSnack && input.UsePressed && !UseTarget;
            // Use starts a charge only for a light item that is not a tool or snack and has no
            // UseTarget; secondary starts one for any light item. throwBySecondary records which
            // button has to stay held, and chargeFor pins the item being charged.
            if (held && !held.Heavy && throwCharge < 0f)
            {
                if (grabForSelf || input.SecondaryPressed)
                {
                    throwCharge = 0f;
                    throwBySecondary = !grabForSelf;
                    chargeFor = held;
                }
            }
            if (throwCharge >= 0f)
            {
                bool sameThrow = throwBySecondary ? input.SecondaryHeld : input.UseHeld;
                // Losing, swapping, or holding a heavy item cancels the charge without throwing.
                if (held == null || held.Heavy || held != chargeFor) throwCharge = -1f;
                else if (sameThrow) throwCharge += Time.deltaTime;
                else
                {
                    if (!tool || throwCharge >= 0.3f)  // a tap with a tool does nothing
                    {
                        // Example: held 0.29 s gives ThrowPower (0.29 - 0.08) / 0.42 = 0.5, so
                        // power is 0.675. Under 0.08 s it is 0.35; 0.5 s or more gives 1.
                        float power = Mathf.Lerp(0.35f, 1f, ThrowPower(throwCharge));
                        player.ThrowRpc(AimDirection(), power);
                    }
                    throwCharge = -1f;
                }
            }

            // Heavy boxes: the secondary button throws them right where you're pointed.
            if (held && held.Heavy && input.SecondaryPressed)
            {
                player.ThrowRpc(AimDirection(), 1f);
            }

            // Mark the held tool as in use for a moment.
            if (tool && input.UseHeld) tool.LocalUseUntil = Time.time + 0.15f;

            // Hold Use to do the job: any held tool does its own; empty hands use your hands.
            if (input.UseHeld && UseTarget && (tool != null || UseTarget.RequiredTool == ToolType.Hands))
            {
                // This runs when a held tool matched a target of its type, or when empty or light
                // hands face a hands job.
                useTick += Time.deltaTime;
                if (useTick >= 0.1f)
                {
                    // Children are counted with inactive ones included, so a sibling target being
                    // disabled does not shift the index.
                    if (useAddrFor != UseTarget)
                    {
                        useAddrFor = UseTarget;
                        useAddrObj = UseTarget.GetComponentInParent<NetworkObject>();
                        useAddrIndex = Array.IndexOf(
                            useAddrObj.GetComponentsInChildren<ToolTarget>(true), UseTarget);
                    }
                    player.UseToolRpc(useAddrObj, useAddrIndex, useTick);
                    useTick = 0f;
                }
            }
            else if (tool && input.UseHeld && SawTarget)
            {
                // Hold Use over a plank to saw it in half.
                useTick += Time.deltaTime;
                if (useTick >= 0.1f)
                {
                    // Saw ticks are sent with the plank's NetworkObject rather than a target
                    // index.
                    player.SawPropRpc(SawTarget.NetworkObject, useTick);
                    useTick = 0f;
                }
            }
            else if (tool && input.UseHeld)
            {
                // Using a tool with nothing to work on.
                useTick += Time.deltaTime;
                if (useTick >= 0.2f)
                {
                    player.UseToolFreeRpc();
                    useTick = 0f;
                }
            }
            else useTick = 0f;

            // Climbing into the truck.
            if (input.VehiclePressed && truck && !truck.HasDriver
                && Vector3.Distance(truck.transform.position, transform.position) < 6.5f)
            {
                // Same distance and no-driver rule as the DRIVE WORK TRUCK prompt.
                player.EnterTruckRpc();
            }

            // Ping what you're looking at.
            if (input.PingPressed) Ping();

            // Runs last. On foot it takes the prompt only if nothing else has, or if a hold is
            // already under way.
            HandleReset(input, truck, driving: false);
        }

        // Hold the reset key ~1.2s to flip the truck upright (on foot next to a flipped truck, or
        // while driving one that is flipped or stuck).
        private void HandleReset(PlayerInputReader input, WorkTruck truck, bool driving)
        {
            if (!truck) return;
            // While driving, a hold already in progress keeps this true, so it can finish after
            // the truck stops counting as stuck. On foot, only a flipped truck within 12 m counts.
            bool canUprightNow = driving
                ? truck.IsFlipped || truck.StuckTime > 2f || resetHold > 0f
                : truck.IsFlipped && Vector3.Distance(truck.transform.position, transform.position) < 12f;
            if (!canUprightNow)
            {
                resetHold = 0f;
                // On foot with no flipped truck nearby, the same key is used to unstick the
                // character instead.
                if (!driving) Unstick(input, truck);
                return;
            }

            // Driving, with only an earlier hold keeping this alive and the key now released: stop
            // without showing a prompt.
            if (driving && !truck.IsFlipped && truck.StuckTime <= 2f && !input.ResetHeld)
            {
                resetHold = 0f; return;
            }

            if (driving || PromptText == null || resetHold > 0f)
            {
                PromptKey = input.Key(Act.Reset);
                PromptText = truck.IsFlipped ? "HOLD TO FLIP THE TRUCK BACK" : "STUCK? HOLD TO RESET THE TRUCK";
            }
            if (input.ResetHeld && !PlayerInputReader.UiBlocking)
            {
                // Takes 1.2 s to fill. On reaching 1 it sends the reset and starts over.
                resetHold += Time.deltaTime / 1.2f;
                if (resetHold >= 1f)
                    { resetHold = 0f; player.ResetTruckRpc(); }
            }
            else resetHold = 0f;
            PromptHold = resetHold;
        }

        // Stuck on foot: hold the reset key ~3s to be put back beside the truck.
        private void Unstick(PlayerInputReader input, WorkTruck truck)
        {
            // Refused while UI blocks, while knocked out, stuck, carried or hoisted, or during the
            // cooldown. Any refusal drops the progress.
            if (!input.ResetHeld || PlayerInputReader.UiBlocking || player.KnockedOut || player.Stuck
                || player.IsCarried || player.Hoisted || Time.time < unstickReady)
            { unstickHold = 0f; return; }
            unstickHold += Time.deltaTime / 3f;
            PromptKey = input.Key(Act.Reset);
            PromptText = "STUCK? KEEP HOLDING: BACK TO THE TRUCK";
            PromptHold = unstickHold;
            if (unstickHold < 1f) return;
            unstickHold = 0f;
            unstickReady = Time.time + 20f;   // a cooldown before you can do it again
            // Keeps the current facing yaw when the character is placed beside the truck.
            player.Motor.Teleport(truck.SafeSpotBeside(), transform.eulerAngles.y);
        }

        /// <summary>
        /// InverseLerp clamps, so holds under 0.08 s give 0 and holds over 0.5 s give 1.
        /// </summary>
        private static float ThrowPower(float held) => Mathf.InverseLerp(0.08f, 0.5f, held); // where in the charge curve

        private Vector3 AimDirection()
        {
            // Uses the camera's forward when a rig exists, otherwise the body's.
            Vector3 dir = (PlayerCameraRig.Current ? PlayerCameraRig.Current.transform : transform).forward;
            // Example: looking straight down (y = -1) becomes -0.1 + 0.05 = -0.05 before
            // normalizing; a level look gets +0.05.
            dir.y = Mathf.Max(dir.y, -0.1f) + 0.05f; // a touch of arc so it doesn't hit the floor
            return dir.normalized;
        }

        private void Ping()
        {
            var cam = PlayerCameraRig.Current ? PlayerCameraRig.Current.Cam : null;
            if (!cam) return;
            // A 120 m ray against CS.WorldMask plus the pickup layer, ignoring triggers. No hit
            // means no ping.
            if (!Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, 120f, CS.WorldMask | PickupMask,
                QueryTriggerInteraction.Ignore)) return;

            Vector3 point = hit.point;
            Vector3 normal = hit.normal;
            var mark = PingMarker.Mark.X;
            float size = 2f;

            // Things get circled on the floor where they sit; otherwise the mark
            // goes on the spot you hit.
            var grab = hit.collider.GetComponentInParent<Grabbable>();
            // For a grab object, the bounds grow to cover all its solid colliders. The ray down
            // from their center reaches 6 m below the bottom. If it finds no floor, the X stays at
            // the hit point.
            if (grab || hit.collider.gameObject.layer == PickupLayer)
            {
                Bounds b = hit.collider.bounds;
                if (grab) foreach (var c in grab.GetComponentsInChildren<Collider>())
                        if (!c.isTrigger) b.Encapsulate(c.bounds);
                if (Physics.Raycast(b.center, Vector3.down, out var floor,
                    b.extents.y + 6f, CS.WorldMask & ~PickupMask, QueryTriggerInteraction.Ignore))
                {
                    point = floor.point;
                    normal = floor.normal;
                    mark = PingMarker.Mark.Circle;
                    // Example: extents x 0.5 and z 0.3 give 0.5 * 2 + 0.8 = 1.8. Small objects
                    // clamp to 1.2 and large ones to 4.
                    size = Mathf.Clamp(Mathf.Max(b.extents.x, b.extents.z) * 2f + 0.8f, 1.2f, 4f);
                }
            }
            else if (hit.normal.y < 0.6f)
            {
                // A normal.y under 0.6 means the surface is tilted more than about 53° from level.
                // Flatter ground keeps the 2 m X.
                mark = PingMarker.Mark.Circle;     // a wall, a hull: circle the spot
                size = 1.5f;
            }
            player.PingRpc(point, normal, mark, size);
        }

        /// <summary>
        /// Lets other code drop a throw that is charging.
        /// </summary>
        public void CancelWindUp() { throwCharge = -1f; }

        /// <summary>
        /// Used by the incapacitated states. SawTarget is already cleared at the top of Update.
        /// </summary>
        private void ClearFocus()
        {
            throwCharge = -1f;
            Focus = null;
            UseTarget = null;
            FocusPlayer = null;
            FocusCiv = null;
            highlight.Set(null);
        }

        private Grabbable FindGrabbable(out float bestScore)
        {
            // Searches a 1.7 m sphere centered 1.1 m ahead and 0.9 m up. Hits are mapped to the
            // Grabbable on their rigidbody, so one object with several colliders scores the same
            // each time.
            int count = Physics.OverlapSphereNonAlloc(
                transform.position + transform.forward * 1.1f + Vector3.up * 0.9f, 1.7f, buffer, PickupMask,
                QueryTriggerInteraction.Ignore);
            Grabbable best = null;
            bestScore = float.MaxValue;

            // Score against where you're actually looking, not just where you're standing.
            Vector3 aim = (PlayerCameraRig.Current
                ? PlayerCameraRig.Current.transform.forward : transform.forward);

            // Things the running incident wants right now rank higher.
            var active = ShiftManager.Instance != null ? ShiftManager.Instance.Active as JobIncident : null;
            if (active != null && !active.Running.Value) active = null;

            for (int i = 0; i < count; i++)
            {
                var rb = buffer[i].attachedRigidbody;
                if (!rb || !rb.TryGetComponent<Grabbable>(out var g)) continue;
                if (!g.IsSpawned) continue;   // unspawned physics props still carry the layer
                if (g.Collected || g.Locked.Value) continue;
                // Held items count only when they accept a helper and this client is not already
                // one of the holders.
                if (g.IsHeld && !(g.CanHelp && !g.IsHeldBy(OwnerClientId))) continue;
                Vector3 to = g.transform.position - transform.position;
                to.y = 0f;
                // Closer is better, and so is being in front of you and where you're looking.
                float score = to.magnitude - Vector3.Dot(to.normalized, transform.forward) * 1.2f
                            - Vector3.Dot(to.normalized, new Vector3(aim.x, 0f, aim.z).normalized) * 0.5f;
                // An item the running incident wants gets 0.6 taken off its score.
                if (active != null && active.WantsNow(g)) score -= 0.6f;
                if (score < bestScore) { bestScore = score; best = g; }
            }
            return best;
        }

        // Something in front of you that the held saw can cut in half.
        private Grabbable FindSawTarget(Grabbable held)
        {
            // A smaller sphere than the grab search: 1.2 m, centered 1.3 m ahead and 0.8 m up. The
            // held item itself is skipped.
            int count = Physics.OverlapSphereNonAlloc(
                transform.position + transform.forward * 1.3f + Vector3.up * 0.8f, 1.2f, buffer, PickupMask,
                QueryTriggerInteraction.Ignore);
            Grabbable best = null;
            float bestScore = float.MaxValue;
            for (int i = 0; i < count; i++)
            {
                var rb = buffer[i].attachedRigidbody;
                if (!rb || !rb.TryGetComponent<Grabbable>(out var g) || g == held) continue;
                if (!CutPiece.CanCut(g)) continue;
                Vector3 to = g.transform.position - transform.position;
                to.y = 0f;
                if (to.magnitude > 2.6f) continue;
                // Pieces within 0.2 m on the flat skip the facing test. Others must be within
                // about 73° of forward.
                if (to.sqrMagnitude > 0.04f && Vector3.Dot(to.normalized, transform.forward) < 0.3f) continue;
                float score = to.magnitude - Vector3.Dot(to.normalized, transform.forward);
                if (score < bestScore) { bestScore = score; best = g; }
            }
            return best;
        }

        /// <summary>
        /// Returns the nearest by 3D distance among active, unfinished, in-reach targets needing
        /// this tool type. With `carrying`, only WhileHolding targets count.
        /// </summary>
        private ToolTarget FindToolTarget(ToolType type, bool carrying = false)
        {
            ToolTarget best = null;
            float bestDist = float.MaxValue;
            foreach (var t in ToolTargets())
            {
                if (!t.Active.Value || t.Done || t.RequiredTool != type) continue;
                if (carrying && !t.WhileHolding) continue;
                if (!t.InReach(transform)) continue;
                float d = Vector3.Distance(t.transform.position, transform.position);
                if (d < bestDist) { bestDist = d; best = t; }
            }
            return best;
        }

        /// <summary>
        /// Returns the first in-reach target needing a real tool, in unsorted cache order.
        /// </summary>
        private ToolTarget FindAnyToolTarget()
        {
            foreach (var t in ToolTargets())
            {
                if (!t.Active.Value || t.Done || t.RequiredTool == ToolType.Hands) continue;
                if (t.InReach(transform)) return t;
            }
            return null;
        }

        private ToolTarget[] ToolTargets()
        {
            // Refreshed when empty or older than 2 s, so a target spawned since the last fetch is
            // not seen until the next one.
            if (targetCache == null || Time.time - targetCacheTime > 2f)
            {
                targetCache = UnityEngine.Object.FindObjectsByType<ToolTarget>(FindObjectsSortMode.None);
                targetCacheTime = Time.time;
            }
            return targetCache;
        }
    }

    // A glowing outline on the thing you're about to grab or cut. A material property block
    // keeps it from touching the shared materials.
    public class Highlighter
    {
        /// <summary>
        /// Shader property ID of the emission color that gets tinted.
        /// </summary>
        private static readonly int Emission = Shader.PropertyToID("_EmissionColor");
        private static readonly Color Glow = new Color(1f, 0.85f, 0.3f);
        /// <summary>
        /// One block is reused for every renderer. Reading each renderer's block first keeps its
        /// other properties.
        /// </summary>
        private readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
        private GameObject current;
        private Renderer[] rends;

        /// <summary>
        /// The same object only pulses. A new one (or null) first sets the old renderers back to
        /// black, then collects the new renderers and tints them at 0.3 glow.
        /// </summary>
        public void Set(GameObject go)
        {
            if (go == current) { Pulse(); return; }
            Tint(Color.black);
            current = go;
            rends = go ? go.GetComponentsInChildren<Renderer>() : null;
            Tint(Glow * 0.3f);
        }

        public void Clear()
        {
            Tint(Color.black);
            current = null;
            rends = null;
        }

        private void Pulse()
        {
            // Swings between 0.15 and 0.35 of Glow at 6 rad/s, about once a second.
            if (current) Tint(Glow * (0.25f + Mathf.Sin(Time.time * 6f) * 0.1f));
        }

        private void Tint(Color c)
        {
            // rends is null when nothing is highlighted.
            if (rends == null) return;
            foreach (var r in rends)
            {
                // Skips renderers that have since been destroyed.
                if (!r) continue;
                r.GetPropertyBlock(block);
                block.SetColor(Emission, c);
                r.SetPropertyBlock(block);
            }
        }
    }
}
