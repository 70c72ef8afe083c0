/*
 * Records a take as two files: an mp4 encoded by an external ffmpeg process that reads raw RGBA
 * frames from its stdin, and a 32-bit float wav written beside it. Begin starts ffmpeg, a
 * background writer thread and the Grab coroutine. Grab copies each finished frame into one shared
 * render texture and queues GPU readbacks, whose bytes the writer thread pushes into the pipe.
 * Audio blocks from Tap wait in a concurrent queue until the main thread moves them into the wav.
 * End stops the take, joins the writer, closes the pipe and fills in the wav header.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Threading;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;

namespace PelmeTec
{
    /// <summary>Records trailer footage: each frame the screen is captured into a texture, read back
    /// asynchronously and streamed to ffmpeg; frames a readback misses are repeated so the clip holds
    /// its speed. Audio tapped from the listener goes to a float wav beside the video.</summary>
    public class TrailerRecorder : MonoBehaviour
    {
        /// <summary>
        /// Passed to ffmpeg as the input rate, and used by Grab to work out how many frames the
        /// elapsed real time owes.
        /// </summary>
        public const int Fps = 60;
        public static TrailerRecorder Instance { get; private set; }

        public string Dir;
        private Take take;
        private RenderTexture rt;
        private int width, height;

        /// <summary>
        /// Tap fills this from the audio callback and FlushAudio empties it on the main thread, so
        /// it has to be a concurrent queue.
        /// </summary>
        private readonly ConcurrentQueue<float[]> mix = new ConcurrentQueue<float[]>();
        /// <summary>
        /// Volatile because Tap reads it outside the main thread.
        /// </summary>
        private volatile bool audioOn;
        private int sampleRate;

        public bool Recording => take != null;

        /// <summary>ffmpeg on the machine; CS_FFMPEG overrides.</summary>
        private static string Ffmpeg
        {
            get
            {
                // Lookup order is the environment variable, then two fixed install paths, then the
                // bare name, which the OS resolves through its search path.
                string env = Environment.GetEnvironmentVariable("CS_FFMPEG");
                if (!string.IsNullOrEmpty(env)) return env;
                if (File.Exists("/opt/homebrew/bin/ffmpeg")) return "/opt/homebrew/bin/ffmpeg";
                if (File.Exists("/usr/local/bin/ffmpeg")) return "/usr/local/bin/ffmpeg";
                return "ffmpeg";
            }
        }

        public static TrailerRecorder Ensure(string dir)
        {
            // An existing instance is returned as it is, so a different dir passed later is
            // ignored.
            if (Instance) return Instance;
            var go = new GameObject("TrailerRecorder");
            DontDestroyOnLoad(go);
            Instance = go.AddComponent<TrailerRecorder>();
            Instance.Dir = dir;
            Directory.CreateDirectory(dir);
            return Instance;
        }

        private void Awake()
        {
            sampleRate = AudioSettings.outputSampleRate;
        }

        /// <summary>Starts a new take, ending any running one first.</summary>
        public void Begin(string name)
        {
            if (take != null) End();
            width = Screen.width;
            height = Screen.height;
            // The texture is kept between takes and rebuilt only when the screen size changes,
            // because its size must match the -s size given to ffmpeg.
            if (!rt || rt.width != width || rt.height != height)
            {
                if (rt) rt.Release();
                rt = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32);
            }
            string mp4 = Path.Combine(Dir, name + ".mp4");
            var psi = new ProcessStartInfo(Ffmpeg,
                $"-y -loglevel error -f rawvideo -pix_fmt rgba -s {width}x{height} -r {Fps} -i - " +
                "-vf format=yuv420p -c:v h264_videotoolbox -b:v 60M -maxrate 80M -bufsize 120M -tag:v avc1 \"" + mp4 + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardError = false,
                CreateNoWindow = true
            };
            // Start uses unscaled time, so pausing or time scale does not change how many frames
            // are owed.
            var t = new Take { Name = name, Ffmpeg = Process.Start(psi), Start = Time.unscaledTime };
            t.Video = t.Ffmpeg.StandardInput.BaseStream;
            t.Writer = new Thread(() =>
            {
                try
                {
                    // Each item is written n times, so one readback that covers several owed
                    // frames repeats its image and keeps the clip in step with real time.
                    foreach (var f in t.Frames.GetConsumingEnumerable())
                        for (int i = 0; i < f.n; i++)
                            t.Video.Write(f.bytes, 0, f.bytes.Length);
                }
                catch (Exception e) { Debug.LogError("[Trailer] video writer: " + e.Message); }
            }) { IsBackground = true };
            t.Writer.Start();
            t.Channels = AudioSettings.speakerMode == AudioSpeakerMode.Mono ? 1 : 2;
            t.Wav = new FileStream(Path.Combine(Dir, name + ".wav"), FileMode.Create);
            // Empty 44-byte header that PatchWav overwrites once the sample count is known.
            t.Wav.Write(new byte[44], 0, 44);
            while (mix.TryDequeue(out _)) { }
            take = t;
            audioOn = true;
            StartCoroutine(Grab(t));
            Debug.Log($"[Trailer] take '{name}' {width}x{height} -> {mp4}");
        }

        public void End()
        {
            var t = take;
            if (t == null) return;
            // Clearing take first makes Grab leave its loop at its next check.
            take = null;
            audioOn = false;
            // Let in-flight readbacks finish, then drain the writer and close the pipe.
            AsyncGPUReadback.WaitAllRequests();
            FlushAudio(t);
            t.Frames.CompleteAdding();
            // Join returns once CompleteAdding ends the consuming loop and every queued frame has
            // been written.
            t.Writer.Join();
            t.Video.Close();
            t.Ffmpeg.WaitForExit(20000);
            // Runs after the last FlushAudio so Samples is final. Disposing the BinaryWriter also
            // closes the wav stream.
            PatchWav(t);
            Debug.Log($"[Trailer] take '{t.Name}' done: {t.Emitted} frames ({t.Emitted / (float)Fps:0.0}s), {t.Requested} grabbed, {t.Dropped} dropped, {t.Samples / (float)sampleRate:0.0}s audio");
        }

        /// <summary>Once per rendered frame: capture the screen and read it back asynchronously. Each
        /// readback carries the frames owed since the last one, so the clip tracks real time; an errored
        /// or refused readback counts its frames dropped.</summary>
        private IEnumerator Grab(Take t)
        {
            var eof = new WaitForEndOfFrame();
            while (take == t)
            {
                yield return eof;
                if (take != t) yield break;
                // Target frame count minus frames already emitted or in flight. For example, 0.05
                // s gives 3 + 1 = 4; with 2 emitted and 1 requested, 1 is owed. Dropped is not
                // subtracted here, so frames lost in a callback are owed again at the next grab.
                int owed = (int)((long)((Time.unscaledTime - t.Start) * Fps) + 1 - t.Emitted - t.Requested);
                // When rendering runs faster than 60 fps, frames between ticks capture nothing.
                if (owed <= 0) continue;
                t.Requested += owed;
                ScreenCapture.CaptureScreenshotIntoRenderTexture(rt);
                int n = owed;
                AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBA32, req =>
                {
                    // The frames count as in flight until this point, whether or not the readback
                    // worked.
                    t.Requested -= n;
                    if (req.hasError) { t.Dropped += n; return; }
                    var data = req.GetData<byte>();
                    var bytes = new byte[data.Length];
                    data.CopyTo(bytes);
                    // TryAdd waits up to 200 ms for room in the bounded queue. If the writer is
                    // behind or the take is ending, the frames are counted as dropped.
                    if (!t.Frames.IsAddingCompleted && t.Frames.TryAdd((bytes, n), 200))
                        t.Emitted += n;
                    else t.Dropped += n;
                });
                FlushAudio(t);
            }
        }

        /// <summary>Tee point: called from the listener's OnAudioFilterRead with every mixed block.</summary>
        public void Tap(float[] data, int channels)
        {
            if (!audioOn) return;
            var copy = new float[data.Length];
            Array.Copy(data, copy, data.Length);
            mix.Enqueue(copy);
        }

        private void FlushAudio(Take t)
        {
            while (mix.TryDequeue(out var a))
            {
                // Four bytes per float. BlockCopy keeps the interleaved samples exactly as they
                // are.
                var b = new byte[a.Length * 4];
                Buffer.BlockCopy(a, 0, b, 0, b.Length);
                t.Wav.Write(b, 0, b.Length);
                // Counts sample frames, not floats: a stereo block of 2048 floats adds 1024.
                t.Samples += a.Length / t.Channels;
            }
        }

        private void PatchWav(Take t)
        {
            // For example, 48000 stereo samples give 384000 data bytes and a RIFF size of 384036.
            long data = t.Samples * t.Channels * 4L;
            using var w = new BinaryWriter(t.Wav);
            w.Seek(0, SeekOrigin.Begin);
            w.Write("RIFF".ToCharArray());
            w.Write((int)(36 + data));
            w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray());
            w.Write(16);
            // Format 3 marks IEEE float data, which matches the 32-bit samples and
            // 4-byte-per-channel block align below.
            w.Write((short)3);
            w.Write((short)t.Channels);
            w.Write(sampleRate);
            w.Write(sampleRate * t.Channels * 4);
            w.Write((short)(t.Channels * 4));
            w.Write((short)32);
            w.Write("data".ToCharArray());
            w.Write((int)data);
        }

        private void OnApplicationQuit() { End(); }

        private class Take
        {
            public string Name;
            public Process Ffmpeg;
            public Stream Video;
            public Thread Writer;
            /// <summary>
            /// The bound of 24 limits how many raw frames are held in memory at once.
            /// </summary>
            public readonly BlockingCollection<(byte[] bytes, int n)> Frames = new BlockingCollection<(byte[] bytes, int n)>(24);
            public float Start;
            public long Emitted, Requested, Dropped;
            public FileStream Wav;
            public long Samples;
            public int Channels;
        }
    }

    /// <summary>Lives on the AudioListener object so the trailer can tap exactly what it hears.</summary>
    public class TrailerAudioTap : MonoBehaviour
    {
        /// <summary>
        /// Unity calls this on the audio thread with each mixed buffer the listener plays.
        /// </summary>
        private void OnAudioFilterRead(float[] data, int channels)
        {
            var r = TrailerRecorder.Instance;
            if (r) r.Tap(data, channels);
        }
    }
}
