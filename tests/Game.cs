using System;
using System.IO;
using PelmeTec.Host;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PelmeTec.Tests
{
    /// <summary>Boots the game in-process as the start does, on a fresh engine and an empty data folder,
    /// and steps frames on simulated time.</summary>
    static class Game
    {
        /// <summary>
        /// The folder is kept between boots, so Boot(keepData: true) restarts on the same saves.
        /// </summary>
        public static string DataDir { get; private set; }

        public static void Boot(bool keepData = false)
        {
            _ = UnityEngine.Random.value;   // Random reseeds on Reset once it is in use: every test starts from the same seed
            EngineLoop.Reset();
            UnityEngine.InputSystem.InputDriver.Reset();
            // keepData with no earlier boot still makes a fresh folder.
            if (!keepData || DataDir == null)
            {
                DataDir = Path.Combine(Path.GetTempPath(), "pelmetec-tests-" + Guid.NewGuid().ToString("N"));
                Directory.CreateDirectory(DataDir);
                // The variable is process-wide, like the engine's state. Tests share both and run
                // one at a time.
                Environment.SetEnvironmentVariable("PELMETEC_DATA", DataDir);
            }
            Program.Boot();
            Run(0.2f);
        }

        public static void Run(float seconds)
        {
            // This runs about seconds / FrameTime frames, give or take one from float rounding.
            // Zero seconds runs none.
            for (float t = 0f; t < seconds; t += Program.FrameTime) EngineLoop.Frame(Program.FrameTime);
        }

        /// <summary>Steps frames until the condition holds; fails the test after `seconds` of game time.</summary>
        public static void Until(Func<bool> condition, float seconds, string what)
        {
            for (float t = 0f; t < seconds; t += Program.FrameTime)
            {
                // The condition is checked before each frame, so one already true returns without
                // stepping. It is not checked after the last frame.
                if (condition()) return;
                EngineLoop.Frame(Program.FrameTime);
            }
            Assert.Fail("timed out waiting for " + what);
        }

        /// <summary>Plays device lines as the start's standard input does, a frame apart.</summary>
        public static void Play(params string[] lines)
        {
            foreach (string line in lines)
            {
                Program.Play(line);
                Run(0.1f);
            }
        }
    }
}
