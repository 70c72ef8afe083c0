/*
 * Owns the game's input: one persistent reader, created through Ensure, builds keyboard/mouse and
 * gamepad actions in Awake, restores saved rebinds from PlayerPrefs, and enables them. Each Update
 * turns raw look input into degrees, tracks whether a gamepad is in use, and handles the
 * screenshot key. The properties expose actions to gameplay code, folding in static override flags
 * for simulated input and UiBlocking, and Move runs through Twist so snack effects distort it.
 * StartRebind and Finish handle interactive rebinding, saving the result and clearing the cached
 * key labels that Key and KeyboardLabel serve to prompts.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Unity.Netcode;

namespace PelmeTec
{
    public class PlayerInputReader : MonoBehaviour
    {
        /// <summary>
        /// Awake sets this and OnDestroy clears it only for the same instance; a later reader
        /// overwrites it.
        /// </summary>
        public static PlayerInputReader Instance { get; private set; }

        public Vector2 Move
        {
            get
            {
                // MoveOverride replaces input entirely, skipping both UiBlocking and the snack
                // twist.
                if (MoveOverride.HasValue) return MoveOverride.Value;
                var m = UiBlocking ? Vector2.zero : move.ReadValue<Vector2>();
                // snack effects are applied here, at the source, so every reader of Move gets them
                return Twist(m, NetworkPlayer.Local, Time.time);
            }
        }

        /// <summary>The movement mapping snacks apply.</summary>
        public static Vector2 Twist(Vector2 m, NetworkPlayer p, float t)
        {
            // A missing player or a near-still stick comes back unchanged, so snacks never create
            // movement from no input.
            if (!p || m.sqrMagnitude < 0.0001f) return m;
            switch (p.ActiveSnack)
            {
                case SnackEffect.Backwards: return -m;
                case SnackEffect.Dizzy:
                {
                    // rotate the stick by a swaying angle
                    float a = Mathf.Sin(t * 1.4f) * 40f * Mathf.Deg2Rad, c = Mathf.Cos(a), s = Mathf.Sin(a);
                    return new Vector2(m.x * c - m.y * s, m.x * s + m.y * c);
                }
                default: return m;
            }
        }
        public Vector2 Look { get; private set; }
        /// <summary>
        /// Sprint is true if either the static override or the real button is on.
        /// </summary>
        public bool Sprint => SprintOverride || sprint.IsPressed();
        public bool JumpPressed => JumpOverride || jump.WasPressedThisFrame();
        public bool JumpHeld => jump.IsPressed();

        /// <summary>Jump, or any gamepad face button.</summary>
        public bool MashPressed => JumpPressed || (!UiBlocking && Gamepad.current is { } g
            && (g.buttonSouth.wasPressedThisFrame || g.buttonWest.wasPressedThisFrame
                || g.buttonNorth.wasPressedThisFrame || g.buttonEast.wasPressedThisFrame));

        /// <summary>Label shown for the mash prompt.</summary>
        public string MashKey => UsingGamepad ? "A" : Key(Act.Jump);

        /// <summary>Move, with the gamepad trigger pair added as throttle.</summary>
        public Vector2 DriveInput
        {
            get
            {
                // Move already includes UiBlocking and snack effects, so the throttle is added on
                // top of them.
                var s = Move;
                if (UiBlocking || Gamepad.current is not { } g) return s;
                var t = g.rightTrigger.ReadValue() - g.leftTrigger.ReadValue();
                // A trigger difference under 0.1 is ignored. Otherwise it adds to forward and is
                // clamped; stick y 0.5 plus right trigger 0.8 gives 1.0, and a full left trigger
                // with the stick at rest gives -1.
                return Mathf.Abs(t) > 0.1f ? new Vector2(s.x, Mathf.Clamp(s.y + t, -1f, 1f)) : s;
            }
        }

        /// <summary>Use pressed this frame, unless it came from the gamepad right trigger.</summary>
        public bool UsePressedNotTrigger =>
            use.WasPressedThisFrame() && !(use.activeControl is ButtonControl c && c == Gamepad.current?.rightTrigger);
        public bool InteractPressed => interact.WasPressedThisFrame();

        /// <summary>Simulated use; counts as a press on the frame after it turns on.</summary>
        public static bool UseOverride { get => useOverride; set { if (value && !useOverride) useOverrideFrame = Time.frameCount + 1; useOverride = value; } }
        static bool useOverride;
        /// <summary>
        /// This is the one frame on which UsePressed reports a simulated press. Turning UseOverride
        /// on during frame 100 makes UsePressed true only on frame 101, while UseHeld stays true
        /// until it is turned off.
        /// </summary>
        static int useOverrideFrame = -1;
        public bool UsePressed => (UseOverride && useOverrideFrame == Time.frameCount) || use.WasPressedThisFrame();
        public bool UseHeld => UseOverride || use.IsPressed();
        public bool SecondaryPressed => secondary.WasPressedThisFrame();
        public bool SecondaryHeld => secondary.IsPressed();
        public bool VehiclePressed => vehicle.WasPressedThisFrame();
        public bool EmoteHeld => emote.IsPressed();
        public bool PingPressed => ping.WasPressedThisFrame();
        /// <summary>Forces ResetHeld on.</summary>
        public static bool ResetOverride;
        /// <summary>
        /// Either the static flag or the real Reset button makes this true.
        /// </summary>
        public bool ResetHeld => ResetOverride || reset.IsPressed();
        public bool PausePressed => pause.WasPressedThisFrame();
        public bool HornPressed => horn.WasPressedThisFrame();
        public bool ScreenshotPressed => screenshot.WasPressedThisFrame();
        public bool TalkHeld => talk.IsPressed();
        public bool RadioHeld => radio.IsPressed();
        /// <summary>
        /// Update recomputes this each frame, and the value also decides whether prompts show
        /// gamepad or keyboard labels.
        /// </summary>
        public bool UsingGamepad { get; private set; }

        /// <summary>
        /// Created in Awake and disposed in OnDestroy; the rebinding code reaches them through
        /// Action.
        /// </summary>
        InputAction move, look, sprint, jump, interact, use, secondary, vehicle, emote, ping, reset, pause, horn, talk, radio, screenshot;

        // Cached keyboard labels, cleared whenever bindings change.
        readonly Dictionary<Act, string> keyLabels = new Dictionary<Act, string>();
        /// <summary>
        /// Gamepad labels come from the fixed table and ignore rebinding, while keyboard labels
        /// reflect current overrides.
        /// </summary>
        public string Key(Act a)
        {
            if (UsingGamepad) return PadLabels[a];
            return KeyboardLabel(a);
        }
        public string KeyboardLabel(Act a)
        {
            // Each label is built once and cached; Finish and ResetBindings clear the cache so
            // changed bindings show up.
            if (!keyLabels.TryGetValue(a, out var s)) keyLabels[a] = s = BuildKeyboardLabel(a);
            return s;
        }
        string BuildKeyboardLabel(Act a)
        {
            if (a == Act.Move)
            {
                string s = "";
                // Indices 1..4 are the Up, Down, Left, Right parts of the first 2DVector
                // composite, whose own entry is index 0. The default keys read "WSAD", which is
                // reordered to "WASD".
                for (int i = 1; i <= 4; i++) s += Short(move.GetBindingDisplayString(i));
                return s == "WSAD" ? "WASD" : s;
            }
            var act = Action(a);
            // Binding 0 is the keyboard or mouse binding that Btn adds first; an action with no
            // mapping shows "?".
            return act != null ? Short(act.GetBindingDisplayString(0)) : "?";
        }
        static string Short(string s) => s switch
        {
            "Left Button" or "LMB" => "LMB",
            "Right Button" or "RMB" => "RMB",
            "Middle Button" or "MMB" => "MMB",
            "Left Shift" => "SHIFT",
            "Right Shift" => "R SHIFT",
            "Left Control" or "Left Ctrl" => "CTRL",
            "Left Alt" => "ALT",
            "Escape" => "ESC",
            "Space" => "SPACE",
            "Up Arrow" => "UP",
            "Down Arrow" => "DOWN",
            "Left Arrow" => "LEFT",
            "Right Arrow" => "RIGHT",
            _ => s.ToUpperInvariant()
        };

        // ── rebinding ────────────────────────────────────────────────────

        InputAction Action(Act a) => a switch
        {
            Act.Move => move, Act.Jump => jump, Act.Sprint => sprint, Act.Interact => interact,
            Act.Use => use, Act.Secondary => secondary, Act.Vehicle => vehicle, Act.Horn => horn,
            Act.Reset => reset, Act.Emote => emote, Act.Ping => ping, Act.Talk => talk,
            Act.Radio => radio, Act.Pause => pause, Act.Screenshot => screenshot,
            _ => null,
        };

        /// <summary>
        /// Index follows the action's binding list, matching the index column of Rebindable.
        /// </summary>
        public string SlotLabel(Act a, int index) => Short(Action(a).GetBindingDisplayString(index));

        /// <summary>
        /// Holds the single rebind in progress; StartRebind cancels any earlier one, and Finish
        /// disposes it.
        /// </summary>
        InputActionRebindingExtensions.RebindingOperation op;
        /// <summary>True while a rebind listen runs; look input and the screenshot key are suppressed meanwhile.</summary>
        public static bool Rebinding;

        /// <summary>Listen for one keypress. Keyboard and mouse only: pad slots are fixed.</summary>
        public void StartRebind(Act a, int index, Action done)
        {
            op?.Cancel();
            var act = Action(a);
            // The Input System requires an action to be disabled during interactive rebinding;
            // Finish re-enables it.
            act.Disable();
            // While this is set, Update zeroes Look and skips the screenshot key.
            Rebinding = true;
            // mouse axes are excluded so moving the mouse doesn't bind
            op = act.PerformInteractiveRebinding(index)
                .WithControlsHavingToMatchPath("<Keyboard>")
                .WithControlsHavingToMatchPath("<Mouse>")
                .WithControlsExcluding("<Mouse>/position")
                .WithControlsExcluding("<Mouse>/delta")
                .WithControlsExcluding("<Mouse>/scroll")
                .WithCancelingThrough("<Keyboard>/escape")
                .OnComplete(o => Finish(act, done))
                .OnCancel(o => Finish(act, done))
                .Start();
        }

        void Finish(InputAction act, Action done)
        {
            // Finish runs on both complete and cancel, so the action is always re-enabled and
            // saved either way.
            op?.Dispose();
            op = null;
            act.Enable();
            SaveOverrides(act);
            keyLabels.Clear();
            // clear the flag a frame later so the key just captured doesn't also act this frame
            StartCoroutine(ClearRebindingNextFrame());
            // The callback fires right away, while Rebinding stays true until the next frame.
            done?.Invoke();
        }

        System.Collections.IEnumerator ClearRebindingNextFrame()
        {
            yield return null;
            Rebinding = false;
        }

        public void ResetBindings()
        {
            foreach (var a in All)
            {
                // Removing the overrides and saving the resulting JSON means the defaults from
                // Awake also apply on the next launch.
                a.RemoveAllBindingOverrides();
                SaveOverrides(a);
            }
            keyLabels.Clear();
        }

        /// <summary>
        /// Each action is stored under its own key, built from its name, and the names set in Awake
        /// are all distinct.
        /// </summary>
        static void SaveOverrides(InputAction a)
            => PlayerPrefs.SetString("cs_bind_" + a.name, a.SaveBindingOverridesAsJson());
        static void LoadOverrides(InputAction a)
        {
            var json = PlayerPrefs.GetString("cs_bind_" + a.name, "");
            // An empty string means nothing was saved; unreadable JSON is logged and the action
            // keeps its default bindings.
            if (json.Length > 0) try { a.LoadBindingOverridesFromJson(json); }
                catch (Exception e) { Debug.LogWarning("[Input] bad saved binding for " + a.name + ": " + e.Message); }
        }

        /// <summary>While true, movement and look read as zero.</summary>
        public static bool UiBlocking;

        public static PlayerInputReader Ensure()
        {
            // AddComponent runs Awake at once, so Instance is already set by the time the new
            // reader is returned.
            if (Instance) return Instance;
            var go = new GameObject("PlayerInput");
            DontDestroyOnLoad(go);
            return go.AddComponent<PlayerInputReader>();
        }

        void Awake()
        {
            Instance = this;
            move = new InputAction("Move", InputActionType.Value);
            // Binding order matters: the WASD composite must come first so its parts sit at
            // indices 1..4, which Rebindable and BuildKeyboardLabel address.
            move.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/w").With("Down", "<Keyboard>/s")
                .With("Left", "<Keyboard>/a").With("Right", "<Keyboard>/d");
            move.AddCompositeBinding("2DVector")
                .With("Up", "<Keyboard>/upArrow").With("Down", "<Keyboard>/downArrow")
                .With("Left", "<Keyboard>/leftArrow").With("Right", "<Keyboard>/rightArrow");
            move.AddBinding("<Gamepad>/leftStick");

            // Mouse delta arrives in pixels and the stick in the -1..1 range, so Update scales
            // each by its device.
            look = new InputAction("Look", binding: "<Mouse>/delta");
            look.AddBinding("<Gamepad>/rightStick");

            sprint = Btn("Sprint", "<Keyboard>/leftShift", "<Gamepad>/buttonEast");
            jump = Btn("Jump", "<Keyboard>/space", "<Gamepad>/rightShoulder");
            interact = Btn("Interact", "<Keyboard>/e", "<Gamepad>/buttonSouth");
            use = Btn("Use", "<Mouse>/leftButton", "<Gamepad>/buttonWest");
            // The extra right-trigger binding lets the trigger act as Use; UsePressedNotTrigger
            // filters it out and DriveInput reads it as throttle.
            use.AddBinding("<Gamepad>/rightTrigger");
            secondary = Btn("Secondary", "<Mouse>/rightButton", "<Gamepad>/leftTrigger");
            vehicle = Btn("Vehicle", "<Keyboard>/f", "<Gamepad>/buttonNorth");
            emote = Btn("Emote", "<Keyboard>/g", "<Gamepad>/dpad/up");
            ping = Btn("Ping", "<Mouse>/middleButton", "<Gamepad>/dpad/down");
            ping.AddBinding("<Keyboard>/t");
            reset = Btn("Reset", "<Keyboard>/r", "<Gamepad>/dpad/left");
            pause = Btn("Pause", "<Keyboard>/escape", "<Gamepad>/start");
            horn = Btn("Horn", "<Keyboard>/h", "<Gamepad>/leftStickPress");
            talk = Btn("Talk", "<Keyboard>/v", "<Gamepad>/leftShoulder");
            radio = Btn("Radio", "<Keyboard>/b", "<Gamepad>/dpad/right");
            // Screenshot has only a keyboard binding, so it has no gamepad slot.
            screenshot = new InputAction("Screenshot", InputActionType.Button, "<Keyboard>/f12");

            // Saved overrides are loaded before enabling, so the first frame already uses them.
            foreach (var a in All) { LoadOverrides(a); a.Enable(); }
        }

        /// <summary>
        /// A new array is built on each access, in a fixed order that covers every action field.
        /// </summary>
        IEnumerable<InputAction> All => new[] { move, look, sprint, jump, interact, use, secondary, vehicle, emote, ping, reset, pause, horn, talk, radio, screenshot };

        /// <summary>
        /// Index 0 is the keyboard or mouse binding and index 1 the gamepad binding; rebinding
        /// targets index 0 only.
        /// </summary>
        static InputAction Btn(string name, string key, string pad)
        {
            var a = new InputAction(name, InputActionType.Button, key);
            a.AddBinding(pad);
            return a;
        }

        void Update()
        {
            var raw = look.ReadValue<Vector2>();
            var g = Gamepad.current;
            // The flag latches on when either stick moves past 0.1 or a face, shoulder, start or
            // d-pad button is used. It stays on until the mouse moves, and keyboard presses alone
            // do not clear it.
            UsingGamepad = (g != null && (g.rightStick.ReadValue().sqrMagnitude > 0.01f || g.leftStick.ReadValue().sqrMagnitude > 0.01f || g.buttonSouth.wasPressedThisFrame || g.buttonWest.wasPressedThisFrame || g.buttonNorth.wasPressedThisFrame || g.buttonEast.wasPressedThisFrame || g.rightShoulder.wasPressedThisFrame || g.leftShoulder.wasPressedThisFrame || g.startButton.wasPressedThisFrame || g.dpad.ReadValue().sqrMagnitude > 0.25f))
                || (UsingGamepad && (Mouse.current?.delta.ReadValue().sqrMagnitude ?? 0f) < 0.01f);

            // scale look by the device that drove it this frame
            bool gamepadLook = look.activeControl?.device is Gamepad;
            // The gamepad gives 220 degrees per second at full deflection on unscaled time, about
            // 3.7 per frame at 60 fps. The mouse gives 0.12 degrees per pixel, so 10 pixels turns
            // 1.2 degrees at sensitivity 1.
            Look = gamepadLook ? raw * 220f * Time.unscaledDeltaTime * GameSettings.PadSensitivity : raw * 0.12f * GameSettings.MouseSensitivity;
            if (GameSettings.InvertY) Look = new Vector2(Look.x, -Look.y);
            // Zeroing comes last, so blocking overrides both sensitivity and inversion.
            if (UiBlocking || Rebinding) Look = Vector2.zero;

            if (!Rebinding && screenshot.WasPressedThisFrame()) Screenshots.Take();
        }

        void OnDestroy()
        {
            foreach (var a in All) a?.Dispose();
            // This only clears Instance if it still points here, so a newer reader keeps its
            // reference.
            if (Instance == this) Instance = null;
        }
        /// <summary>
        /// When set, this takes precedence over the stick in Move.
        /// </summary>
        public static UnityEngine.Vector2? MoveOverride;
        public static bool SprintOverride;
        public static bool JumpOverride;

        /// <summary>Fixed gamepad button labels per action.</summary>
        static readonly Dictionary<Act, string> PadLabels = new Dictionary<Act, string>
        {
            { Act.Move, "LS" }, { Act.Jump, "RB" }, { Act.Sprint, "B" }, { Act.Interact, "A" },
            { Act.Use, "X" }, { Act.Secondary, "LT" }, { Act.Vehicle, "Y" }, { Act.Horn, "X" },
            { Act.Reset, "D-LEFT" }, { Act.Emote, "D-UP" }, { Act.Ping, "D-DOWN" },
            { Act.Talk, "LB" }, { Act.Radio, "D-RIGHT" }, { Act.Pause, "START" },
            { Act.Screenshot, "F12" },
        };

        /// <summary>Rows the settings screen offers for rebinding: label, action and binding index.</summary>
        public static readonly (string label, Act act, int index)[] Rebindable =
        {
            ("MOVE FORWARD", Act.Move, 1), ("MOVE BACK", Act.Move, 2), ("MOVE LEFT", Act.Move, 3), ("MOVE RIGHT", Act.Move, 4),
            ("JUMP / BRAKE", Act.Jump, 0), ("SPRINT", Act.Sprint, 0),
            ("PICK UP / DROP", Act.Interact, 0), ("THROW / USE", Act.Use, 0), ("THROW TOOL", Act.Secondary, 0),
            ("DRIVE / EXIT TRUCK", Act.Vehicle, 0), ("HORN", Act.Horn, 0), ("RESET TRUCK / UNSTICK", Act.Reset, 0),
            ("EMOTE", Act.Emote, 0), ("PING", Act.Ping, 0), ("PUSH TO TALK", Act.Talk, 0), ("CREW RADIO", Act.Radio, 0),
            ("SCREENSHOT", Act.Screenshot, 0),
        };
    }
}
