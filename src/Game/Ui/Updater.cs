using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace PelmeTec
{
    /// <summary>
    /// The title screen's self-updater. Reads the update feed's manifest.json (version, notes, package, sha256);
    /// on a version newer than Application.version, Install() downloads the package, checks its SHA-256,
    /// unpacks it over the game's folder and restarts the game. Each failure lands in Failed with its Problem.
    /// The feed is a folder or an http(s) address, set with -cs-update-feed or the cs_update_feed pref;
    /// with none set the updater stays Idle.
    /// </summary>
    public class Updater : MonoBehaviour
    {
        public enum Phase { Idle, Available, Downloading, Verifying, Installing, Failed }

        public static Updater Instance { get; private set; }

        public Phase State { get; private set; }
        public bool UpdateAvailable { get; private set; }
        public string LatestVersion { get; private set; } = "";
        public string Notes { get; private set; } = "";
        public string Problem { get; private set; } = "";
        public float Progress { get; private set; }   // of the download, 0..1

        /// <summary>What the feed's manifest.json holds; the package is relative to the feed or a full address.</summary>
        class Manifest { public string version, notes, package, sha256; }

        static readonly HttpClient Http = new HttpClient();
        static readonly JsonSerializerOptions Json = new JsonSerializerOptions { IncludeFields = true };

        Uri feed;
        Manifest latest;
        bool restart;

        public static void Ensure()
        {
            if (Instance) return;
            var go = new GameObject("Updater");
            DontDestroyOnLoad(go);
            go.AddComponent<Updater>();
        }

        void Awake()
        {
            Instance = this;
            // The maker's update server can't be had: without a feed set, nothing is checked.
            string where = CS.ArgValue("-cs-update-feed") ?? PlayerPrefs.GetString("cs_update_feed", "");
            if (where.Length == 0) return;
            feed = Uri.TryCreate(where, UriKind.Absolute, out var u) ? u : new Uri(Path.GetFullPath(where));
            feed = new Uri(feed.AbsoluteUri.TrimEnd('/') + "/");   // a folder, so names resolve inside it
            StartCoroutine(Check());
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
        }

        IEnumerator Check()
        {
            var read = Task.Run(async () =>
            {
                var (data, _) = await Open(new Uri(feed, "manifest.json"));
                using (data) return await JsonSerializer.DeserializeAsync<Manifest>(data, Json);
            });
            yield return WaitFor(read, "Update check failed");
            if (State == Phase.Failed) yield break;
            latest = read.Result;
            if (latest == null || string.IsNullOrEmpty(latest.version))
            {
                Fail("Update check failed: the manifest names no version.");
                yield break;
            }
            LatestVersion = latest.version;
            Notes = latest.notes ?? "";
            if (CompareVersions(latest.version, Application.version) <= 0) yield break;
            UpdateAvailable = true;
            State = Phase.Available;
            Debug.Log($"[Update] v{LatestVersion} available (this is v{Application.version})");
        }

        /// <summary>Downloads, checks and installs the latest version, then restarts. From Failed it tries again.</summary>
        public void Install()
        {
            if (UpdateAvailable && (State == Phase.Available || State == Phase.Failed)) StartCoroutine(Installing());
        }

        IEnumerator Installing()
        {
            Problem = "";
            Progress = 0f;
            State = Phase.Downloading;
            string file = Path.Combine(Path.GetTempPath(), "PelmeTec-" + LatestVersion + ".zip");
            var uri = new Uri(feed, latest.package ?? "");
            yield return WaitFor(Task.Run(() => Download(uri, file)), "Download failed");
            if (State == Phase.Failed) yield break;

            State = Phase.Verifying;
            var hash = Task.Run(() => { using (var s = File.OpenRead(file)) return Convert.ToHexString(SHA256.HashData(s)); });
            yield return WaitFor(hash, "Check failed");
            if (State == Phase.Failed) yield break;
            if (!string.Equals(hash.Result, latest.sha256, StringComparison.OrdinalIgnoreCase))
            {
                Fail("The download is damaged: its SHA-256 does not match the feed's.");
                yield break;
            }

            State = Phase.Installing;
            yield return WaitFor(Task.Run(() => Unpack(file, AppContext.BaseDirectory)), "Install failed");
            if (State == Phase.Failed) yield break;
            Debug.Log($"[Update] v{LatestVersion} installed; restarting");
            restart = true;
            Application.Quit();
        }

        // At least one frame, so each phase reaches the screen; a throw lands in Failed after what was being done.
        IEnumerator WaitFor(Task work, string doing)
        {
            do yield return null;
            while (!work.IsCompleted);
            if (work.IsFaulted) Fail(doing + ": " + work.Exception.GetBaseException().Message);
        }

        void Fail(string problem)
        {
            Problem = problem;
            State = Phase.Failed;
            Debug.LogWarning("[Update] " + problem);
        }

        // A file path or file:// reads the local folder; http(s) goes through HttpClient. Size is -1 when unknown.
        static async Task<(Stream data, long size)> Open(Uri from)
        {
            if (from.IsFile)
            {
                var f = File.OpenRead(from.LocalPath);
                return (f, f.Length);
            }
            var reply = await Http.GetAsync(from, HttpCompletionOption.ResponseHeadersRead);
            reply.EnsureSuccessStatusCode();
            return (await reply.Content.ReadAsStreamAsync(), reply.Content.Headers.ContentLength ?? -1);
        }

        async Task Download(Uri from, string to)
        {
            var (data, size) = await Open(from);
            using (data)
            using (var file = File.Create(to))
            {
                var buffer = new byte[81920];
                long done = 0;
                int n;
                while ((n = await data.ReadAsync(buffer, 0, buffer.Length)) > 0)
                {
                    await file.WriteAsync(buffer, 0, n);
                    done += n;
                    if (size > 0) Progress = (float)done / size;
                }
            }
            Progress = 1f;
        }

        // Each file is unpacked beside its old self and renamed over it, so the running game keeps the files it has open.
        static void Unpack(string zip, string folder)
        {
            using (var archive = ZipFile.OpenRead(zip))
                foreach (var entry in archive.Entries)
                {
                    string path = Path.Combine(folder, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    if (entry.Name.Length == 0) continue;   // a folder entry
                    entry.ExtractToFile(path + ".new", true);
                    File.Move(path + ".new", path, true);
                }
        }

        // The same program with the same arguments, started as the game really quits (a refused quit starts none).
        // Under `dotnet Game.dll` the program is dotnet and the dll is the first argument.
        void OnApplicationQuit()
        {
            if (!restart) return;
            string[] args = Environment.GetCommandLineArgs();
            var start = new ProcessStartInfo(Environment.ProcessPath) { UseShellExecute = false };
            for (int i = Path.GetFileNameWithoutExtension(Environment.ProcessPath) == "dotnet" ? 0 : 1; i < args.Length; i++)
                start.ArgumentList.Add(args[i]);
            try { Process.Start(start); }
            catch (Exception e) { Debug.LogError("[Update] could not restart: " + e.Message); }
        }

        /// <summary>Compares versions part by part as numbers, so 1.10.0 is after 1.9.0; a missing part counts as 0.</summary>
        public static int CompareVersions(string a, string b)
        {
            string[] x = a.Split('.'), y = b.Split('.');
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int c = Part(x, i).CompareTo(Part(y, i));
                if (c != 0) return c;
            }
            return 0;
        }

        // The leading digits of a part ("3-beta" is 3).
        static long Part(string[] parts, int i)
        {
            long n = 0;
            if (i < parts.Length)
                foreach (char ch in parts[i])
                {
                    if (ch < '0' || ch > '9') break;
                    n = n * 10 + (ch - '0');
                }
            return n;
        }
    }
}
