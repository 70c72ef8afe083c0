/*
 * Drives the running game through scripted checks and reports each one with Log, Capture and Fail.
 * The checks cover feel effects, the settings menus, a paired host and client multiplayer run, a
 * refused connection and the results layout. Waits use real time (WaitForSecondsRealtime,
 * unscaledDeltaTime), so hit-stop and other timeScale changes don't stretch them. The checks share
 * the partial class's Me, SM and failed flag, and they set static overrides on other systems that
 * must be put back. QolHostCheck and QolClientCheck pair up: the host honks and forces
 * ShiftComplete, while the client watches for the HONKING toast, then sets Ready so the host's
 * "1/1" wait can finish.
 */
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PelmeTec
{
    public partial class AutoPilot : MonoBehaviour
    {
        /// <summary>
        /// Runs its stages in a fixed order, each ending the coroutine on failure, so a later stage
        /// only runs once every earlier threshold has passed.
        /// </summary>
        IEnumerator PolishCheck()
        {
            var anim = Me.GetComponent<PlayerAnimation>();
            var truck = WorkTruck.Instance;
            if (!anim || !truck) { Fail("polish: no animation or truck"); yield break; }

            // Hit-stop: time slows, then lets go.
            int before = HitStop.Freezes;
            // timeScale is read in the same frame as the kick and again 0.40 s of real time later;
            // a scaled wait would itself be slowed by the hit-stop. The check wants at most 0.2
            // during and at least 0.99 after.
            HitStop.Kick(0.15f, 0.8f);
            float during = Time.timeScale;
            yield return new WaitForSecondsRealtime(0.40f);
            float after = Time.timeScale;
            Log($"hit-stop: timeScale {during:0.00} during, {after:0.00} after, freezes {HitStop.Freezes - before}");
            if (during > 0.2f || after < 0.99f) { Fail("polish: hit-stop didn't hold the clock or didn't let it go"); yield break; }

            Face(new Vector3(-104f, 0.2f, -24f), new Vector3(-104f, 0.2f, -40f), 14f, 7f);
            yield return new WaitForSecondsRealtime(0.6f);

            // Footsteps + dust: run forward while sprinting.
            int steps0 = anim.Steps;
            // These overrides are static, so they are cleared below before anything can fail;
            // otherwise the player would keep sprinting through every later stage. The run lasts
            // 0.9 + 0.6 = 1.5 s, which is the figure the log reports.
            PlayerInputReader.MoveOverride = new Vector2(0f, 1f);
            PlayerInputReader.SprintOverride = true;
            yield return new WaitForSecondsRealtime(0.9f);
            Capture("polish_sprint_dust");
            yield return new WaitForSecondsRealtime(0.6f);
            PlayerInputReader.MoveOverride = null;
            PlayerInputReader.SprintOverride = false;
            int ran = anim.Steps - steps0;
            yield return new WaitForSecondsRealtime(0.5f);

            // Landing squash: drop the host from 3 m and watch the squash value.
            int land0 = anim.Landings;
            // Lifts the host 3 m while keeping its yaw. Squash is short-lived, so its peak is
            // sampled every frame for 1.5 s. The check needs at least one new landing and a peak
            // of at least 0.2.
            Me.Motor.Teleport(Me.transform.position + Vector3.up * 3f, Me.transform.eulerAngles.y);
            float squashPeak = 0f;
            float t = 0f;
            // t grows by unscaledDeltaTime after each yield, so the window is 1.5 real seconds
            // whatever timeScale is.
            while (t < 1.5f) { squashPeak = Mathf.Max(squashPeak, anim.Squash); yield return null; t += Time.unscaledDeltaTime; }
            Log($"feet: {ran} footsteps in 1.5 s of sprinting, landings {anim.Landings - land0}, squash peak {squashPeak:0.00}, knocked out {Me.KnockedOut}");
            if (ran < 4) { Fail("polish: no footsteps while sprinting"); yield break; }
            if (anim.Landings - land0 < 1 || squashPeak < 0.2f) { Fail("polish: a 3 m drop didn't land with a squash"); yield break; }

            // Truck body lean: park it, let it settle, then drive, brake and turn.
            var pukePos = new Vector3(-60f, 0.4f, -5f);
            // A known position and a yaw of 90 degrees give the drive, brake and turn below a
            // fixed start; the turn's heading begins at this same 90.
            truck.ServerTeleport(pukePos, Quaternion.Euler(0f, 90f, 0f));
            Face(new Vector3(-104f, 0.2f, -24f), new Vector3(-104f, 0.2f, -40f), 14f, 7f);
            yield return new WaitForSecondsRealtime(0.6f);

            // Accelerate to cargo speed...
            t = 0f;
            while (t < 1.2f)
            {
                // Overwrites horizontal velocity every physics step but keeps the body's own
                // vertical velocity, so gravity and suspension still act while the speed is
                // pinned.
                truck.Body.linearVelocity = truck.transform.forward * CargoDriveMin + Vector3.up * truck.Body.linearVelocity.y;
                yield return new WaitForFixedUpdate();
                t += Time.fixedDeltaTime;
            }
            // ...then brake hard and watch it dip...
            float nose = 0f;
            t = 0f;
            while (t < 0.6f)
            {
                // The target speed falls by 30 m/s each second and is clamped at zero. With a
                // CargoDriveMin of 12, it reaches 0 at t = 0.4 s and stays there for the rest of
                // the 0.6 s window. The largest Lean.x seen is kept as the nose dip.
                truck.Body.linearVelocity = truck.transform.forward * Mathf.Max(0f, CargoDriveMin - t * 30f) + Vector3.up * truck.Body.linearVelocity.y;
                nose = Mathf.Max(nose, truck.Lean.x);
                yield return new WaitForFixedUpdate();
                t += Time.fixedDeltaTime;
            }
            // ...and turn hard and watch it roll.
            float roll = 0f;
            t = 0f;
            while (t < 1.6f)
            {
                // Over 1.6 s at 55 deg/s the heading sweeps from 90 to about 178 degrees.
                float y = 90f + t * 55f; // 55 deg/s yaw
                truck.Body.MoveRotation(Quaternion.Euler(0f, y, 0f));
                // Velocity follows the same heading at 11 m/s, so the truck moves along its turn
                // rather than sliding. Roll takes the absolute Lean.y, so leaning either way
                // counts.
                truck.Body.linearVelocity = (Quaternion.Euler(0f, y, 0f) * Vector3.forward) * 11f + Vector3.up * truck.Body.linearVelocity.y;
                roll = Mathf.Max(roll, Mathf.Abs(truck.Lean.y));
                // True on exactly one fixed step, the first where t passes 0.6, so the shot starts
                // once. It is started rather than yielded, so the turn keeps running while the
                // shot is taken.
                if (t > 0.6f && t - Time.fixedDeltaTime <= 0.6f)
                {
                    Vector3 p = truck.transform.position, f = truck.transform.forward;
                    StartCoroutine(ShotFrom(p + f * 9f + truck.transform.right * -8f + Vector3.up * 2.5f, p + f * 3f + Vector3.up * 1.4f, "polish_truck_roll"));
                }
                yield return new WaitForFixedUpdate();
                t += Time.fixedDeltaTime;
            }
            // Zeroes the pinned velocity so the truck doesn't keep coasting into the later stages.
            truck.Body.linearVelocity = Vector3.zero;
            Log($"truck body: nose dip {nose:0.0} deg braking, roll {roll:0.0} deg turning");
            if (nose < 1f || roll < 1.5f) { Fail("polish: the truck body doesn't lean"); yield break; }

            Face(new Vector3(-110f, 0.2f, -26f), new Vector3(-110f, 0.2f, -40f), 22f, 9f);
            yield return new WaitForSecondsRealtime(2.5f);

            // Zoned ambience: deep in the yard is town, down by the sea is harbour.
            var yard = Ambience.Levels;
            // The yard levels are read after the 2.5 s settle above, and the seafront levels after
            // another 2.5 s. Town must be at least 0.1 in the yard, and harbour must rise by at
            // least 0.1 at the sea.
            Face(new Vector3(88f, 0.3f, 10f), new Vector3(110f, 0.3f, 10f), 22f, 9f);
            yield return new WaitForSecondsRealtime(2.5f);
            var sea = Ambience.Levels;
            Log($"ambience: yard town {yard.x:0.00} harbour {yard.y:0.00}; seafront town {sea.x:0.00} harbour {sea.y:0.00}");
            if (yard.x < 0.1f || sea.y < yard.y + 0.1f) { Fail("polish: the ambience beds aren't playing (or the harbour doesn't come up by the water)"); yield break; }

            // Day/night: force it through the override.
            Face(new Vector3(-95f, 0.2f, -8f), new Vector3(-60f, 2f, -8f), 10f, 9f);
            // The sun can be null, so every read of it below has a fallback value.
            var sun = Chaos.Instance ? Chaos.Instance.Sun : null;
            // Each forced value gets 1.2 s before it is logged and shot. The lamp and sun readings
            // taken after the loop come from the last value, 1 (golden hour).
            foreach (var (v, label) in new[] { (0f, "morning"), (0.75f, "afternoon"), (1f, "golden_hour") })
            {
                DayCycle.Override = v;
                yield return new WaitForSecondsRealtime(1.2f);
                Log($"day {label}: value {DayCycle.Value:0.00}, sun {(sun ? sun.intensity : 0f):0.00} at {(sun ? sun.transform.eulerAngles.x : 0f):0} deg, colour {(sun ? sun.color : Color.clear)}, lamps {DayCycle.LampCount} at {DayCycle.LampLevel:0.00}");
                Capture("polish_day_" + label);
            }
            // Both results are stored first so that Override can be set to -1 before either
            // failure return.
            bool lampsOn = DayCycle.LampCount > 0 && DayCycle.LampLevel > 0.9f;
            float sunDown = sun ? sun.transform.eulerAngles.x : 0f;
            DayCycle.Override = -1f;
            yield return new WaitForSecondsRealtime(1f);
            if (!lampsOn) { Fail("polish: no streetlamps lit at golden hour"); yield break; }
            // A sun pitch above 25 degrees at golden hour counts as not having gone down.
            if (sunDown > 25f) { Fail("polish: the sun didn't go down"); yield break; }

            // Road wear: present, and shot up close.
            var wear = GameObject.Find("RoadWear");
            // Counts every child of RoadWear. If the object is missing, the count is 0 and the
            // check fails below. Named pieces that are absent are skipped, and each shot is
            // yielded, so the shots run one after another.
            int marks = wear ? wear.transform.childCount : 0;
            foreach (var name in new[] { "Manhole", "Patch", "Crack" })
            {
                var m = wear ? wear.transform.Find(name) : null;
                if (m)
                {
                    // Places the camera 6 m above the piece and offset back and to the side, aimed
                    // at the piece itself.
                    yield return ShotFrom(m.position + new Vector3(-1.5f, 6f, -2.5f), m.position, "polish_road_" + name.ToLower());
                }
            }
            // A wide one of the yard end of the street, so the wear pieces are in it.
            yield return ShotFrom(new Vector3(-104f, 9f, -12f), new Vector3(-114f, 0f, -27f), "polish_yard_wear");
            Log($"wear: {marks} road wear pieces");
            if (marks == 0) { Fail("polish: no road wear"); yield break; }

            Log("PASS polish");
        }

        /// <summary>
        /// Captures every settings tab, then toggles the voice mode and rebinds Jump. Preferences
        /// and bindings are put back before each failure check.
        /// </summary>
        IEnumerator QolMenuCheck()
        {
            var menu = MainMenuUI.Instance;
            if (!menu) { Fail("qol: no main menu"); yield break; }

            // Walk every settings tab.
            menu.OpenOptions("GAME");
            var s = menu.Settings;
            foreach (var tab in new[] { "GAME", "DISPLAY", "GRAPHICS", "AUDIO", "VOICE", "CONTROLS", "KEYS" })
            {
                // Gives each tab 0.45 s to draw before the capture, then 0.15 s before switching.
                s.Open(s.TabIndex(tab));
                yield return new WaitForSecondsRealtime(0.45f);
                Capture("settings_" + tab.ToLower());
                yield return new WaitForSecondsRealtime(0.15f);
            }

            // Voice mode: flip it, check the button, put it back.
            var savedMode = PlayerPrefs.HasKey("cs_voice_mode") ? PlayerPrefs.GetInt("cs_voice_mode") : (int?)null;
            s.Open(s.TabIndex("VOICE"));
            yield return null;
            // Always asks for the other mode: PushToTalk becomes Activate, and any other mode
            // becomes PushToTalk.
            var want = VoiceSettings.Mode == VoiceMode.PushToTalk ? VoiceMode.Activate : VoiceMode.PushToTalk;
            // First throws if no button is named "Btn_" plus the wanted mode's name, with
            // ModeNames indexed by the enum's int value.
            var btn = s.GetComponentsInChildren<UnityEngine.UI.Button>(true).First(b => b.name == "Btn_" + VoiceSettings.ModeNames[(int)want]);
            btn.onClick.Invoke();
            // The highlight and the mode are both read in the same frame as the click, so the
            // click's effect must be immediate.
            bool lit = btn.GetComponent<ButtonHighlight>().Primary;
            var got = VoiceSettings.Mode;
            if (savedMode != null) PlayerPrefs.SetInt("cs_voice_mode", savedMode.Value); else PlayerPrefs.DeleteKey("cs_voice_mode");
            Log($"qol voice mode: picked {got} (wanted {want}), button lit {lit}");
            if (got != want || !lit) { Fail("qol: voice mode button"); yield break; }

            // Rebinding: jump to K, read the hint, and restore.
            var input = PlayerInputReader.Instance;
            s.Open(s.TabIndex("KEYS"));
            yield return null;
            input.StartRebind(Act.Jump, 0, null);
            // Two frames pass before the key event, so the rebind is already listening when K
            // arrives.
            yield return null; yield return null;
            var kb = UnityEngine.InputSystem.Keyboard.current;
            if (kb == null) { Fail("qol: no keyboard device"); yield break; }
            // Queues a keyboard state with K down, holds it for two frames, then queues the
            // default state to release every key.
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(kb, new UnityEngine.InputSystem.LowLevel.KeyboardState(UnityEngine.InputSystem.Key.K));
            yield return null;
            yield return null;
            UnityEngine.InputSystem.InputSystem.QueueStateEvent(kb, default(UnityEngine.InputSystem.LowLevel.KeyboardState));
            // Waits at most 10 frames for the rebind to finish, then leaves the loop either way.
            for (int i = 0; i < 10 && PlayerInputReader.Rebinding; i++) yield return null;
            yield return new WaitForSecondsRealtime(0.3f);
            string label = input.KeyboardLabel(Act.Jump);
            Capture("settings_keys_rebound");
            yield return new WaitForSecondsRealtime(0.2f);
            input.ResetBindings();
            string after = input.KeyboardLabel(Act.Jump);
            Log($"qol rebind: jump -> '{label}', after reset '{after}'");
            s.Close();
            // The rebind must read "K", and ResetBindings must bring it back to "SPACE". The panel
            // is closed first, so a failure doesn't leave it open.
            if (label != "K" || after != "SPACE") { Fail("qol: key rebinding"); yield break; }
        }

        IEnumerator QolHostCheck()
        {
            var hud = GameHud.Instance;

            // First-time tip.
            yield return Until(() => hud.TipsUi.Showing != null, 12f, "a first-time tip");
            if (failed) yield break;
            Log("qol tip: " + hud.TipsUi.Showing);
            Capture("tip_card");

            // Screenshots: Take() writes a real file to disk and says so in a toast.
            yield return new WaitForSecondsRealtime(0.3f);
            // Take returns a path. It is checked 1.2 s later, and the file is removed if it
            // exists.
            var shot = Screenshots.Take();
            yield return new WaitForSecondsRealtime(1.2f);
            bool saved = File.Exists(shot);
            Log($"qol screenshot: {shot} saved={saved} toast='{hud.ToastText}'");
            if (saved) File.Delete(shot); // don't leave test output behind
            if (!saved) { Fail("qol: screenshot not saved"); yield break; }

            // Settings apply live: turning depth of field off and changing FOV touches the camera.
            bool dof0 = GameSettings.DepthOfField;
            GameSettings.DepthOfField = false;
            // Checked straight after the setter with no frame in between, so the setting must
            // apply at once. A volume without a DepthOfField override counts as off, and with no
            // volumes at all the result is true.
            bool dofOff = FindObjectsByType<UnityEngine.Rendering.Volume>(FindObjectsSortMode.None)
                .All(vol =>
                {
                    if (!vol.profile.TryGet<UnityEngine.Rendering.Universal.DepthOfField>(out var d)) return true;
                    return !d.active;
                });
            GameSettings.DepthOfField = dof0;
            float fov0 = GameSettings.Fov;
            GameSettings.Fov = 70f;
            // Two frames let the camera pick up the new FOV. The old FOV is restored before the
            // 0.5 degree tolerance check.
            yield return null; yield return null;
            float live = PlayerCameraRig.Current.Cam.fieldOfView;
            GameSettings.Fov = fov0;
            Log($"qol live settings: depth of field off={dofOff}, fov {live:0}");
            if (!dofOff || Mathf.Abs(live - 70f) > 0.5f) { Fail("qol: live settings"); yield break; }

            // In-game options open from the pause menu.
            hud.SetPaused(true);
            yield return new WaitForSecondsRealtime(0.5f);
            Capture("pause_menu");
            yield return new WaitForSecondsRealtime(0.2f);
            hud.SettingsUi.Open(hud.SettingsUi.TabIndex("VOICE"));
            yield return new WaitForSecondsRealtime(0.5f);
            Capture("settings_ingame_voice");
            yield return new WaitForSecondsRealtime(0.2f);
            hud.SettingsUi.Close();
            hud.SetPaused(false);

            // ---- Mid-shift join ----
            // Start, wait for an incident to exist, then wait for a second player to join.
            SM.StartShiftRpc();
            yield return Until(() => SM.State.Value == ShiftState.IncidentActive, 40f, "shift under way");
            if (failed) yield break;
            Log("qol: shift running");

            yield return Until(() => NetworkPlayer.ByClient.Count >= 2, 150f, "mid-shift joiner");
            if (failed) yield break;
            var joiner = NetworkPlayer.ByClient.Values.First(p => p && p != Me);
            yield return new WaitForSecondsRealtime(1f);
            var truck = WorkTruck.Instance;
            // The spawn distance is taken 1 s after the join and must be within NetLap of the
            // truck.
            float fromTruck = Vector3.Distance(joiner.transform.position, truck.transform.position);
            // Catch the join toast.
            string toast = null;
            // Polls the toast every 0.1 s for up to about 5 s and keeps the first one containing
            // "JOINED".
            for (float t0 = 0f; t0 < 5f && toast == null; t0 += 0.1f)
            {
                var msg = hud.ToastText;
                if (msg != null && msg.Contains("JOINED")) toast = msg;
                yield return new WaitForSecondsRealtime(0.1f);
            }
            Log($"qol mid-shift join: {joiner.DisplayName} spawned {fromTruck:0.0} m from the truck, toast '{toast}'");
            if (fromTruck > NetLap || toast == null) { Fail("qol: mid-shift join"); yield break; }

            // ---- Dropped-tool marker ----
            var tool = Grabbable.All
                .Where(g => g && g.Kind == GrabKind.Tool && !g.IsHeld && !g.Locked.Value)
                .OrderBy(g => Vector3.Distance(g.transform.position, Me.transform.position))
                .FirstOrDefault();
            if (!tool) { Fail("qol: no tool to lose"); yield break; }

            // Put a tool in front of the host, pick it up and drop it.
            Vector3 near = Me.transform.position + Me.transform.forward * 2f + Vector3.up * 1f;
            // Puts the tool 2 m ahead of the host and 1 m up so the grab below can reach it.
            tool.ServerRespawn(near, Quaternion.identity, true);
            yield return new WaitForSecondsRealtime(0.4f);
            Me.GrabRpc(tool.NetworkObject);
            yield return Until(() => tool.IsHeld, 3f, "grab the tool");
            if (failed) yield break;
            Me.DropRpc();
            yield return new WaitForSecondsRealtime(1f);

            // Walk well away so it's out of sight.
            Vector3 tp = tool.transform.position;
            // The offset puts the camera target 30 m from the tool (24 and 18 m on the two axes
            // give 30 m).
            Face(tp + new Vector3(24f, 0.2f, 18f), tp, CargoDriveMin, 7f);
            yield return new WaitForSecondsRealtime(0.8f);
            // Reads 0 when there is no ToolMarkers instance, which fails the check.
            int visible = ToolMarkers.Instance ? ToolMarkers.Instance.Visible : 0;
            Log($"qol tool marker: {Tool.Name(tool.GetComponent<Tool>().Type)} {Vector3.Distance(Me.transform.position, tp):0} m away, markers visible {visible}");
            Capture("tool_marker");
            yield return new WaitForSecondsRealtime(0.2f);
            if (visible < 1) { Fail("qol: lost tool not marked"); yield break; }

            // ---- Horn while parked ----
            // Get back in the truck and honk while it stands still.
            Me.Motor.Teleport(truck.SafeSpotBeside(), truck.transform.eulerAngles.y);
            yield return new WaitForSecondsRealtime(0.5f);
            Me.EnterTruckRpc();
            yield return Until(() => Me.Driving.Value, 5f, "host in the truck");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(0.5f);
            Me.HornRpc();
            Log("qol: honked while parked");
            // Holds for 4 s after the honk, giving the client's toast poll time to catch
            // "HONKING".
            yield return new WaitForSecondsRealtime(4f);
            Me.ExitTruckRpc();

            // ---- Results layout + Ready ----
            yield return new WaitForSecondsRealtime(1f);
            // SetState is non-public, so it is reached by reflection. If that method can't be
            // found, GetMethod returns null and Invoke throws.
            typeof(ShiftManager).GetMethod("SetState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(SM, new object[] { ShiftState.ShiftComplete });
            // Waits up to 30 s for the text to contain "1/1"; QolClientCheck sets its Ready value
            // once it sees ShiftComplete.
            yield return Until(() => hud.ResultsReadyText != null && hud.ResultsReadyText.Contains("1/1"), 30f, "joiner ready on the results");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(1.2f);
            Log("qol results: " + hud.ResultsReadyText.Replace("\n", " | "));
            Capture("results_ready");

            yield return new WaitForSecondsRealtime(0.4f);
            Log("PASS qol");
            yield return new WaitForSecondsRealtime(3f);
            Application.Quit();
        }

        IEnumerator QolClientCheck()
        {
            // Allows 90 s for the session, the player and the truck to exist.
            yield return Until(() => SM && Me && WorkTruck.Instance, 90f, "client joined + spawned");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(1f);
            Log($"qol client: joined during {SM.State.Value}, {Vector3.Distance(Me.transform.position, WorkTruck.Instance.transform.position):0.0} m from the truck");
            Capture("joined_mid_shift");

            // Wait for the host's horn call.
            var hud = GameHud.Instance;
            string heard = null;
            // Polls for up to 120 s, about 1200 steps of 0.1 s. A missing horn call doesn't stop
            // the check; the client still readies so the host can finish, and the verdict is
            // logged at the end.
            for (float t0 = 0f; t0 < 120f && heard == null; t0 += 0.1f)
            {
                var msg = hud.ToastText;
                if (msg != null && msg.Contains("HONKING")) heard = msg;
                yield return new WaitForSecondsRealtime(0.1f);
            }
            Log($"qol client horn call: '{heard}'");
            if (heard != null) Capture("horn_call");

            yield return Until(() => SM && SM.State.Value == ShiftState.ShiftComplete, 60f, "results screen");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(1f);
            Me.Ready.Value = true;
            yield return new WaitForSecondsRealtime(1.5f);
            Capture("client_results_ready");
            Log(heard != null ? "PASS qol client" : "FAIL qol client: no horn call");
            yield return new WaitForSecondsRealtime(8f);
            Application.Quit();
        }

        IEnumerator RefusalCheck()
        {
            // Wait for NetSession to record the refusal with the menu up.
            yield return Until(() => !string.IsNullOrEmpty(NetSession.LastMessage) && MainMenuUI.Instance, 60f, "a refusal message");
            if (failed) yield break;
            yield return new WaitForSecondsRealtime(1f);
            Log("qol refused: " + NetSession.LastMessage);
            Capture("refused");
            // Passes only if the recorded message contains "Version mismatch".
            Log(NetSession.LastMessage.Contains("Version mismatch") ? "PASS qol refusal" : "FAIL qol refusal: wrong message");
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        IEnumerator ResultsLayoutCheck()
        {
            typeof(ShiftManager).GetMethod("SetState", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                .Invoke(SM, new object[] { ShiftState.ShiftComplete });
            yield return new WaitForSecondsRealtime(3f);
            // A missing object gives a null component, which fails the check.
            var cb = GameObject.Find("Clipboard")?.GetComponent<RectTransform>();
            if (!cb) { Fail("results: no clipboard"); yield break; }
            // Screen-space corners (origin bottom-left).
            var c = new Vector3[4];
            // Corners come back in the order bottom-left, top-left, top-right, bottom-right. So
            // c[0].y is the bottom edge, c[1].y the top, c[0].x the left and c[2].x the right.
            cb.GetWorldCorners(c);
            Log($"results clipboard screen rect y {c[0].y:0}..{c[1].y:0} x {c[0].x:0}..{c[2].x:0} of {Screen.width}x{Screen.height}, scale {cb.localScale.x:0.00}");
            Capture("results_layout");
            yield return new WaitForSecondsRealtime(0.5f);

            // Any edge outside the screen fails; for example, a top edge at 1100 on a 1080-pixel
            // screen.
            if (c[0].y < 0 || c[1].y > Screen.height || c[0].x < 0 || c[2].x > Screen.width)
            { Fail("results: clipboard off screen"); yield break; }
            Log("PASS results layout");
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

    }
}
