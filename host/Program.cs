using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Globalization;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PelmeTec.Host
{
    /// <summary>
    /// The start: plays the engine's part. Registers the scenes, boots the game (BeforeSceneLoad hooks,
    /// the menu scene, AfterSceneLoad hooks) and runs frames at 60 a second until Application.Quit,
    /// playing the devices from lines on standard input.
    /// </summary>
    public static class Program
    {
        public const float FrameTime = 1f / 60f;

        // Game time (unscaled) before which no further input line is played: set by `wait`.
        static float waitUntil;

        public static int Main(string[] args)
        {
            Boot();
            var lines = new ConcurrentQueue<string>();
            // ReadLine blocks, so reading runs on its own thread. As a background thread it never
            // keeps the process alive after Main returns.
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Enqueue(line);
            }) { IsBackground = true };
            reader.Start();

            var clock = Stopwatch.StartNew();
            long frames = 0;
            // Queued lines are played back to back within one frame. This stops when a wait line
            // pushes waitUntil past the current time.
            while (!EngineLoop.QuitRequested)
            {
                while (Time.unscaledTime >= waitUntil && lines.TryDequeue(out string line)) Play(line);
                // A quit line may have just been played, and no further frame runs after it.
                if (EngineLoop.QuitRequested) break;
                EngineLoop.Frame(FrameTime);
                frames++;
                // Hold real time to 60 frames a second.
                double ahead = frames * FrameTime - clock.Elapsed.TotalSeconds;
                // The target time is frames × FrameTime. After 120 frames that is 2.0 s, so at
                // 1.95 s elapsed it sleeps 0.05 s. When the loop is behind, nothing sleeps and
                // frames run back to back until it catches up.
                if (ahead > 0) Thread.Sleep(TimeSpan.FromSeconds(ahead));
            }
            return 0;
        }

        /// <summary>Registers the scenes and boots the game, as Unity does at launch.</summary>
        public static void Boot()
        {
            // Reset so that a later Boot does not inherit a pending wait.
            waitUntil = 0f;
            Scenes.Register();
            EngineLoop.Boot(typeof(CS).Assembly, CS.MenuScene);
        }

        /// <summary>Plays one device line (see README, "Start"). Unknown lines are reported and skipped.</summary>
        public static void Play(string line)
        {
            // The line splits into at most two pieces, the command and the rest, so click and type
            // keep labels with inner spaces.
            string[] w = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are skipped without a report.
            if (w.Length == 0 || w[0].StartsWith("#")) return;
            string rest = w.Length > 1 ? w[1] : "";
            string[] a = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            switch (w[0])
            {
                // Key names match case-insensitively. Any third word other than down or up means a
                // tap.
                case "key" when a.Length == 2 && Enum.TryParse(a[0], true, out Key key):
                    if (a[1] == "down") InputDriver.Press(key);
                    else if (a[1] == "up") InputDriver.Release(key);
                    else InputDriver.Tap(key);
                    break;
                case "mouse" when a.Length == 2 && Num(a[0], out float x) && Num(a[1], out float y):
                    InputDriver.MoveMouse(new Vector2(x, y));
                    break;
                case "button" when a.Length == 2:
                    // Any second word except "down" releases the button.
                    InputDriver.MouseButton(a[0], a[1] == "down");
                    break;
                case "click":
                    if (!UiDriver.Click(rest)) Console.WriteLine("[host] no visible button \"" + rest + "\"");
                    break;
                case "type":
                    if (!UiDriver.Type(rest)) Console.WriteLine("[host] no input field is selected");
                    break;
                // A wait whose argument does not parse falls through to the default and is
                // reported as unknown.
                case "wait" when Num(rest, out float seconds):
                    waitUntil = Time.unscaledTime + seconds;
                    break;
                case "screen":
                    Console.WriteLine("[screen]\n" + UiDriver.Describe() + "[/screen]");
                    break;
                case "quit":
                    Application.Quit();
                    break;
                default:
                    Console.WriteLine("[host] unknown line: " + line);
                    break;
            }
        }

        /// <summary>
        /// Invariant culture makes "0.5" parse the same on every locale. AllowThousands also reads
        /// "1,000" as 1000.
        /// </summary>
        static bool Num(string s, out float value) => float.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out value);
    }
}
