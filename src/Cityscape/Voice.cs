using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Unity.Services.Authentication;
using Unity.Services.Vivox;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// Voice over Vivox, spatial by default.
    ///
    /// Everyone joins one Group-channel ("cs_" + the shared room code) and each
    /// remote is heard through a Vivox participant tap we move to their head every
    /// frame, so proximity follows our own rolloff curve over Range.
    ///
    /// Radio mode is shared over the network; listeners then hear that speaker flat,
    /// band-limited and slightly distorted, wherever they are.
    /// </summary>
    public class VoiceChat : MonoBehaviour
    {
        public static VoiceChat Instance { get; private set; }
        public static bool NoMicrophone { get; private set; }

        public bool IsLive => state == State.Live;
        public bool Failed => state == State.Failed;
        public bool Transmitting => IsLive && transmitting;
        public bool OnRadio => Transmitting && onRadio;
        public const float Range = 40f;

        /// <summary>Audio energy of the local mic as Vivox reports it; 0 when not transmitting.</summary>
        public float LocalLevel
        {
            get
            {
                if (!Transmitting) return 0f;
                if (VivoxService.Instance.ActiveChannels.TryGetValue(channel, out var ps))
                    foreach (var p in ps)
                        if (p.IsSelf) return (float)p.AudioEnergy;
                return 0f;
            }
        }

        enum State { Idle, Starting, Live, Failed }
        State state;
        const float RetryAfter = 30f;
        float retryAt;
        int failures;
        string channel, myId;
        bool logStats, ttsTest, radioTest, transmitting, onRadio, subscribed;
        float nextStat, nextTts, reopenAt, holdClosedUntil;
        MouthGain localGain;
        float nextMicCheck;

        const float AudibleRms = 0.004f, HeadHeight = 1.6f;
        class Voice
        {
            public VivoxParticipant P;
            public GameObject Tap;
            public AudioSource Src;
            public AudioHighPassFilter High;
            public AudioLowPassFilter Low;
            public AudioDistortionFilter Crackle;
            public NetworkPlayer Player;
            public bool Radio;
            public VoiceMeter Meter;
            public VoiceBoost Boost;
            public float Peak;   // stats only
            public float Level;  // RMS this frame, what the mouth uses
            public MouthGain Gain;
            public float LoudAt = -9f;   // Time.unscaledTime of the last frame this voice was audible
        }
        readonly System.Collections.Generic.Dictionary<string, Voice> voices = new();
        public struct MouthGain
        {
            float peak;
            /// <summary>
            /// 0..1 from the given floor up to a peak that decays slowly, so the mouth
            /// still follows the voice when its volume changes.
            /// </summary>
            public float Open(float level, float floor)
            {
                // The peak loses about 15% per second and never drops below four times the floor.
                // This keeps the divisor below positive for any floor above zero, and a hum just
                // over the floor opens the mouth only partly.
                peak = Mathf.Max(new[] { level, peak - peak * 0.15f * Time.deltaTime, floor * 4f });
                // Example with floor 0.004: the peak is at least 0.016, so level 0.010 gives
                // (0.010-0.004)/(0.016-0.004) = 0.5. A level under the floor is clamped to 0.
                return Mathf.Clamp01((level - floor) / (peak - floor));
            }
        }

        public static void Ensure()
        {
            if (Instance || !NetSession.Instance) return;
            if (CS.HasArg("-cs-autotest") && !CS.HasArg("-cs-voice")) return;   // automated runs skip voice unless asked for
            var go = new GameObject("VoiceChat");
            go.transform.SetParent(NetSession.Instance.transform, false);
            go.AddComponent<VoiceChat>();
        }

        void Awake()
        {
            Instance = this;
            logStats = CS.HasArg("-cs-voice-log");
            ttsTest = CS.HasArg("-cs-voice-tts");
            radioTest = CS.HasArg("-cs-voice-radio");
        }

        void Update()
        {
            var local = NetworkPlayer.Local;
            if (Time.unscaledTime > nextMicCheck)
            {
                nextMicCheck = Time.unscaledTime + 5f;   // Microphone.devices allocates, so every 5 s, not every frame
                NoMicrophone = Microphone.devices.Length == 0;
                // A failed start is tried again once RetryAfter has passed.
                if (state == State.Failed && Time.unscaledTime >= retryAt) state = State.Idle;
            }
            if (state == State.Idle && local && VoiceSettings.Mode != VoiceMode.Off)
            {
                state = State.Starting;
                _ = Begin();
            }
            if (state != State.Live) return;
            // Fills in our UGS id only if the networked value is still empty.
            if (local && local.IsSpawned && local.UgsId.Length == 0 && !string.IsNullOrEmpty(myId)) local.UgsPlayerId.Value = myId;
            UpdateTransmit(local);
            foreach (var v in voices.Values) Place(v);
            if (ttsTest && Time.unscaledTime > nextTts)
            {
                nextTts = Time.unscaledTime + 6f;
                VivoxService.Instance.TextToSpeechSendMessage("Dispatch to crew. Pothole on Main Street, bring cones and asphalt.", TextToSpeechMessageType.RemoteTransmission);
            }
            if (logStats && Time.unscaledTime > nextStat) LogStats(local);
            // Read once, lazily. An empty string afterwards disables the capture.
            if (shotPath == null) shotPath = CS.ArgValue("-cs-voice-shot", "");
            if (shotPath.Length > 0 && local) ShotWhenSpeaking(local);
        }

        #region Debug: frame a speaker and capture a still when their voice comes out

        float shotAt = -1f;
        string shotPath;

        /// <summary>Debug capture: stand beside the first remote voice heard, then take a screenshot while someone is speaking.</summary>
        void ShotWhenSpeaking(NetworkPlayer local)
        {
            if (shotAt < 0)
            {
                foreach (var v in voices.Values)
                    if (v.Player && IsSpeaking(v.Player))
                    {
                        var d = v.Player.transform.position - local.transform.position; d.y = 0;
                        var spot = v.Player.transform.position - d.normalized * 5f;
                        local.Motor.Teleport(spot + Vector3.up * 0.2f, Quaternion.LookRotation(d).eulerAngles.y);
                        shotAt = Time.unscaledTime + 0.6f;
                        break;
                    }
            }
            else if (Time.unscaledTime > shotAt && voices.Values.Any(v => v.Player && IsSpeaking(v.Player)))
            {
                ScreenCapture.CaptureScreenshot(shotPath);
                Debug.Log("[Voice] shot " + shotPath);
                // Clearing the path stops any further captures.
                shotPath = "";
            }
        }
        #endregion

        void UpdateTransmit(NetworkPlayer local)
        {
            var input = PlayerInputReader.Instance;
            var mode = VoiceSettings.Mode;
            bool radioHeld = input && input.RadioHeld, talkHeld = input && input.TalkHeld;
            bool tx = mode != VoiceMode.Off && !NoMicrophone &&
                      (mode == VoiceMode.OpenMic || talkHeld || radioHeld);
            // reopenAt of 0 means no reopen is pending. When one comes due while we are
            // transmitting, the mic is forced shut for 0.3 s. Then the mute/unmute below runs
            // again.
            if (reopenAt > 0 && Time.unscaledTime > reopenAt)
            {
                reopenAt = 0f;
                if (tx) { holdClosedUntil = Time.unscaledTime + 0.3f; if (logStats) Debug.Log("[Voice] reopening mic"); }
            }
            if (Time.unscaledTime < holdClosedUntil) tx = false;
            var vx = VivoxService.Instance;
            // This also catches Vivox's input mute drifting from our flag (muted while we
            // transmit, or the reverse). In either case the state is pushed again.
            if (tx != transmitting || vx.IsInputDeviceMuted == tx)
            {
                transmitting = tx;
                if (tx) vx.UnmuteInputDevice(); else vx.MuteInputDevice();
            }
            // -cs-voice-radio keeps radio on without holding the key.
            bool air = mode != VoiceMode.Off && (radioHeld || radioTest);
            if (air != onRadio)
            {
                onRadio = air;
                Sfx.Play(SfxId.RadioChirp, 0.5f, air ? 1.1f : 0.9f);
            }
            // The networked flag is written only when it changes.
            if (local && local.IsSpawned && local.OnRadio.Value != air) local.OnRadio.Value = air;
        }

        async Task Begin()
        {
            try
            {
                await NetSession.SignIn();
                var local = NetworkPlayer.Local;
                // The awaits can outlast this component or the local player. Unity's null check on
                // this covers a destroyed component.
                if (!this || !local) return;
                myId = AuthenticationService.Instance.PlayerId;
                local.UgsPlayerId.Value = myId;

                // The server assigns a voice room; wait up to 20 s for it.
                float waited = 0f;
                // Polls every 250 ms, at most 80 times.
                while (waited < 20f && this && local && local.VoiceRoom.Value.Length == 0)
                {
                    await Task.Delay(250);
                    waited += 0.25f;
                }
                if (!this || !local) return;
                if (local.VoiceRoom.Value.Length == 0) throw new System.TimeoutException("no voice room from the server");
                channel = "cs_" + local.VoiceRoom.Value.ToString();

                var vx = VivoxService.Instance;
                if (!vx.IsLoggedIn)
                {
                    await vx.InitializeAsync();
                    await vx.LoginAsync(new LoginOptions { DisplayName = local.DisplayName, EnableTTS = ttsTest, ParticipantUpdateFrequency = ParticipantPropertyUpdateFrequency.FivePerSecond });
                }
                if (!this) return;
                vx.ParticipantAddedToChannel += OnAdded;
                vx.ParticipantRemovedFromChannel += OnRemoved;
                subscribed = true;
                // Muted before joining, so nothing is sent until UpdateTransmit decides.
                vx.MuteInputDevice();
                await vx.JoinGroupChannelAsync(channel, ChatCapability.AudioOnly);
                // The component was destroyed during the join, so the channel is left again here.
                if (!this) { if (vx.ActiveChannels.ContainsKey(channel)) vx.LeaveChannelAsync(channel); return; }
                state = State.Live;
                reopenAt = Time.unscaledTime + 1.5f;   // re-open the mic once the channel has settled
                failures = 0;
                Debug.Log($"[Voice] live: channel={channel} me={Short(myId)} mode={VoiceSettings.Mode} mic={(NoMicrophone ? null : Microphone.devices.FirstOrDefault()) ?? "none"}");
                if (NoMicrophone && GameHud.Instance) GameHud.Instance.Toast("NO MICROPHONE FOUND  •  YOU CAN STILL HEAR YOUR CREW");
                // Anyone already in the channel
                if (vx.ActiveChannels.TryGetValue(channel, out var ps))
                    foreach (var p in ps) OnAdded(p);
            }
            catch (System.Exception e)
            {
                state = State.Failed;
                retryAt = Time.unscaledTime + RetryAfter;
                Debug.LogWarning($"[Voice] unavailable (attempt {++failures}, retry in {RetryAfter:0} s): {e.Message}");
                // Clears handlers, taps and the channel, so the retry after RetryAfter starts from
                // nothing.
                Teardown();
                // Only the first failure in a row shows a toast. A success resets the count.
                if (failures == 1 && GameHud.Instance) GameHud.Instance.Toast("VOICE CHAT UNAVAILABLE");
            }
        }

        void Teardown()
        {
            try
            {
                var vx = VivoxService.Instance;
                if (subscribed) { vx.ParticipantAddedToChannel -= OnAdded; vx.ParticipantRemovedFromChannel -= OnRemoved; subscribed = false; }
                foreach (var v in voices.Values) if (v.Tap) v.P.DestroyVivoxParticipantTap();
                voices.Clear();
                if (!string.IsNullOrEmpty(channel) && vx.ActiveChannels.ContainsKey(channel)) vx.LeaveChannelAsync(channel);
            }
            catch (System.Exception e) { Debug.LogWarning($"[Voice] cleanup: {e.Message}"); }
        }

        void OnAdded(VivoxParticipant p)
        {
            // Ignores other channels, ourselves and participants already tapped.
            if (p.ChannelName != channel || p.IsSelf || voices.ContainsKey(p.PlayerId)) return;
            var v = new Voice { P = p };
            v.Tap = p.CreateVivoxParticipantTap("Voice_" + Short(p.PlayerId), true);
            v.Tap.transform.SetParent(transform, false);
            v.Src = v.Tap.GetComponent<AudioSource>();
            // Our own rolloff curve over Range, no doppler.
            v.Src.rolloffMode = AudioRolloffMode.Custom;
            v.Src.maxDistance = Range;
            v.Src.SetCustomCurve(AudioSourceCurveType.CustomRolloff, Sfx.Rolloff);
            v.Src.dopplerLevel = 0f;
            v.High = v.Tap.AddComponent<AudioHighPassFilter>();
            v.High.cutoffFrequency = 450f;
            v.Low = v.Tap.AddComponent<AudioLowPassFilter>();
            v.Low.cutoffFrequency = 3200f;
            v.Crackle = v.Tap.AddComponent<AudioDistortionFilter>();
            v.Crackle.distortionLevel = 0.35f;
            v.Meter = v.Tap.AddComponent<VoiceMeter>();
            v.Boost = v.Tap.AddComponent<VoiceBoost>();
            // New voices start spatial and unfiltered.
            SetRadio(v, false);
            voices[p.PlayerId] = v;
            reopenAt = Time.unscaledTime + 1.5f;   // re-open the mic shortly after someone joins
            Debug.Log($"[Voice] joined: {Short(p.PlayerId)} '{p.DisplayName}'");
        }

        void OnRemoved(VivoxParticipant p)
        {
            // Participants we never tapped are ignored.
            if (!voices.Remove(p.PlayerId, out var v)) return;
            if (v.Tap) p.DestroyVivoxParticipantTap();
            Debug.Log($"[Voice] left: {Short(p.PlayerId)}");
        }

        /// <summary>Radio plays the voice flat (no 3D blend) through a band-pass and light distortion.</summary>
        static void SetRadio(Voice v, bool on)
        {
            v.Radio = on;
            // A spatial blend of 0 makes the voice flat, so distance no longer matters.
            v.Src.spatialBlend = on ? 0f : 1f;
            v.High.enabled = v.Low.enabled = v.Crackle.enabled = on;
        }

        /// <summary>Finds the player behind a Vivox participant by UGS id, then applies radio, mute and volume, meters the voice and moves the tap to the player's head.</summary>
        void Place(Voice v)
        {
            // Re-resolve the player when the reference is lost or its id no longer matches. This
            // is a linear scan over all players.
            if (!v.Player || v.Player.UgsId != v.P.PlayerId)
            {
                v.Player = null;
                foreach (var p in NetworkPlayer.ByClient.Values)
                    if (p && p.UgsId == v.P.PlayerId) { v.Player = p; break; }
            }
            if (!v.Src) return;
            bool air = v.Player && v.Player.OnRadio.Value;
            if (air != v.Radio)
            {
                SetRadio(v, air);
                // A chirp plays only when this speaker can be heard.
                if (VoiceSettings.Mode != VoiceMode.Off && !VoiceSettings.IsMuted(v.Player)) Sfx.Play(SfxId.RadioChirp, 0.35f, air ? 1.1f : 0.9f);
            }
            // A voice with no matching player stays muted.
            v.Src.mute = !v.Player || VoiceSettings.Mode == VoiceMode.Off || VoiceSettings.IsMuted(v.Player);
            // The source takes volume up to 1; anything above that is applied by VoiceBoost.
            float gain = VoiceSettings.Volume * VoiceSettings.PlayerVolume(v.Player);
            // The source volume is capped at 1 and VoiceBoost adds anything beyond that. For
            // example, Volume 1.5 times player volume 1 gives volume 1 and boost 1.5, while 0.5
            // gives volume 0.5 and a boost of 1, which does nothing.
            v.Src.volume = Mathf.Min(1f, gain);
            v.Boost.Gain = Mathf.Max(1f, gain);
            // LogStats reports Peak, the highest level since its last report.
            float r = v.Level = v.Meter.Read();   // RMS of what the tap played since the last read
            v.Peak = Mathf.Max(v.Peak, r);
            // LoudAt starts at -9, so a new voice never counts as recently loud.
            if (r > AudibleRms) v.LoudAt = Time.unscaledTime;
            if (v.Player) v.Tap.transform.position = v.Player.transform.position + Vector3.up * HeadHeight;
        }

        /// <summary>Whose mouth to move when they talk - yours from Vivox's speech detection while transmitting, theirs also from what actually plays. Holds ~0.35s after a voice goes quiet.</summary>
        public bool IsSpeaking(NetworkPlayer p)
        {
            if (!IsLive || !p) return false;
            if (p == NetworkPlayer.Local)
                return transmitting && VivoxService.Instance.ActiveChannels.TryGetValue(channel, out var mine)
                       && mine.Any(x => x.IsSelf && x.SpeechDetected);
            // Voices are keyed by UGS id. A voice stays speaking 0.35 s after its last audible
            // frame.
            return voices.TryGetValue(p.UgsId, out var v) && !v.Src.mute
                   && (v.P.SpeechDetected || Time.unscaledTime - v.LoudAt < 0.35f);
        }

        /// <summary>0..1 for someone's mouth: from your mic energy for you, from the metered level of what plays for others.</summary>
        public float MouthOpen(NetworkPlayer p)
        {
            if (!IsSpeaking(p)) return 0f;
            // The local mouth uses Vivox's audio energy with a 0.02 floor. Remote mouths use the
            // metered RMS with AudibleRms.
            if (p == NetworkPlayer.Local) return localGain.Open(LocalLevel, 0.02f);
            return voices.TryGetValue(p.UgsId, out var v) ? v.Gain.Open(v.Level, AudibleRms) : 0f;
        }

        void LogStats(NetworkPlayer local)
        {
            nextStat = Time.unscaledTime + 1f;
            var sb = new StringBuilder();
            foreach (var v in voices.Values)
            {
                float dist = v.Player && local ? Vector3.Distance(v.Player.transform.position, local.transform.position) : -1f;
                sb.Append($" {Short(v.P.PlayerId)}={(v.Player ? v.Player.DisplayName : "?")} speaking={IsSpeaking(v.Player)} radio={v.Radio} blend={v.Src.spatialBlend:0} muted={v.Src.mute} vol={v.Src.volume:0.00} tapRms={v.Peak:F4} dist={dist:F1}");
                v.Peak = 0f;
            }
            Debug.Log($"[Voice] t={Time.unscaledTime:F0} mode={VoiceSettings.Mode} tx={transmitting} radio={onRadio}{sb}");
        }

        void OnDestroy()
        {
            if (Instance == this) Instance = null;
            if (!subscribed) return;
            var vx = VivoxService.Instance;
            vx.ParticipantAddedToChannel -= OnAdded;
            vx.ParticipantRemovedFromChannel -= OnRemoved;
            foreach (var v in voices.Values) if (v.Tap) v.P.DestroyVivoxParticipantTap();
            // Leaves only if the join completed.
            if (state == State.Live && vx.ActiveChannels.ContainsKey(channel)) vx.LeaveChannelAsync(channel);
        }

        /// <summary>
        /// Ids are cut to 6 characters for logs.
        /// </summary>
        static string Short(string id) => string.IsNullOrEmpty(id) ? "-" : id[..Mathf.Min(6, id.Length)];
    }

    /// <summary>
    /// Measures the RMS of the audio passing through a voice tap's filter chain,
    /// after the source's volume and filters. Read once per frame.
    /// </summary>
    public class VoiceMeter : MonoBehaviour
    {
        readonly object gate = new();
        double sum;
        long count;

        /// <summary>RMS of everything heard since the last call; 0 if nothing was.</summary>
        public float Read()
        {
            double s; long n;
            // OnAudioFilterRead runs on the audio thread, so the totals are swapped out under the
            // same lock. Each call starts a new window, which makes Place the only reader per
            // frame.
            lock (gate) { s = sum; n = count; sum = 0; count = 0; }
            return n > 0 ? Mathf.Sqrt((float)(s / n)) : 0f;
        }

        void OnAudioFilterRead(float[] data, int channels)
        {
            double s = 0;
            // data holds interleaved samples for every channel, so the RMS covers all channels
            // together.
            for (int i = 0; i < data.Length; i++) s += data[i] * data[i];
            lock (gate) { sum += s; count += data.Length; }
        }
    }

    /// <summary>
    /// Gain past unity, with a soft knee above 0.6 so loud samples saturate
    /// instead of clipping hard.
    /// </summary>
    public class VoiceBoost : MonoBehaviour
    {
        public volatile float Gain = 1f;

        void OnAudioFilterRead(float[] data, int channels)
        {
            // Gain is written on the main thread and read once per buffer, so every sample in a
            // buffer uses the same value.
            float g = Gain;
            // At unity or below the buffer passes through untouched. Attenuation is left to the
            // source volume.
            if (g <= 1.001f) return;
            for (int i = 0; i < data.Length; i++)
            {
                float x = data[i] * g;
                float a = Mathf.Abs(x);
                // Soft knee: above 0.6 the curve bends toward 1.0 but never reaches it, and its
                // slope at 0.6 is 1, so there is no kink. For example, a=1.0 gives 0.6+0.4*0.4/0.8
                // = 0.8 and a=2.0 gives about 0.91.
                data[i] = a > 0.6f ? Mathf.Sign(x) * (0.6f + 0.4f * (a - 0.6f) / (a - 0.2f)) : x;
            }
        }
    }

    /// <summary>
    /// Caches every vertex of a skinned mesh in the bind space of its first bone,
    /// so the vertices can be visited in world space as the skeleton moves.
    /// </summary>
    public static class BodyShape
    {
        class Data { public Vector3[] Local; public int[] Bone; }
        static readonly Dictionary<Mesh, Data> cache = new();

        static Data Get(SkinnedMeshRenderer smr)
        {
            var mesh = smr ? smr.sharedMesh : null;
            if (!mesh || !mesh.isReadable) return null;
            // Keyed by shared mesh and never evicted, so every renderer using a mesh shares one
            // entry.
            if (cache.TryGetValue(mesh, out var d)) return d;
            var verts = mesh.vertices; var weights = mesh.boneWeights; var bp = mesh.bindposes;
            d = new Data { Local = new Vector3[verts.Length], Bone = new int[verts.Length] };
            for (int i = 0; i < verts.Length; i++)
            {
                // Only the strongest bone weight counts. If the weight count does not match the
                // vertex count, every vertex goes to bone 0.
                int b = weights.Length == verts.Length ? weights[i].boneIndex0 : 0;
                d.Bone[i] = b;
                // The bind pose moves the vertex into that bone's space, which lets TransformPoint
                // give the world position later. Bones without a bind pose keep the raw mesh
                // position.
                d.Local[i] = b < bp.Length ? bp[b].MultiplyPoint3x4(verts[i]) : verts[i];
            }
            return cache[mesh] = d;
        }

        /// <summary>Visits every vertex with its bone and its current world position; false if the mesh cannot be read.</summary>
        public static bool ForEachVertex(SkinnedMeshRenderer smr, System.Action<Transform, Vector3> visit)
        {
            var d = Get(smr);
            if (d == null) return false;
            var bones = smr.bones;
            for (int i = 0; i < d.Local.Length; i++)
            {
                // Vertices whose bone index has no transform on this renderer are skipped.
                var t = d.Bone[i] < bones.Length ? bones[d.Bone[i]] : null;
                if (t) visit(t, t.TransformPoint(d.Local[i]));
            }
            return true;
        }

    }

    /// <summary>Shows the costume prop with the given id and hides the others.</summary>
    public class CostumeRack : MonoBehaviour
    {
        /// <summary>One object per costume id.</summary>
        public GameObject[] Props;
        public void Wear(int id)
        {
            for (int i = 0; i < Props.Length; i++)
                if (Props[i]) Props[i].SetActive(i == id);
        }
    }

    /// <summary>Tints the hard hat's material by crew kind.</summary>
    public static class HardHatTint
    {
        public static void Tint(Material m, int kind)
        {
            var b = m.GetTexture("_BaseMap") as Texture2D;
            // Any kind other than 2 to 5 gets the default colour.
            var c = kind switch { 2 => new Color32(200, 56, 35, 255), 3 => new Color32(44, 108, 75, 255), 4 => new Color32(34, 103, 178, 255), 5 => new Color32(119, 104, 174, 255), _ => new Color32(218, 171, 52, 255) };
            if (b && b.isReadable)
            {
                var px = b.GetPixels32();
                for (int i = 0; i < px.Length; i++)
                {
                    var p = px[i];
                    // Pixels with red above 200 and green above 40 take the crew colour at full
                    // alpha. All others are kept.
                    px[i] = p.r > 200 && p.g > 40 ? new Color32(c.r, c.g, c.b, 255) : p;
                }
                // A new texture replaces the material's; the source texture is left as it was.
                m.mainTexture = b = new Texture2D(b.width, b.height, TextureFormat.RGBA32, true) { name = "HardHat_" + kind };
                b.SetPixels32(px);
                b.Apply();
                m.SetColor("_BaseColor", Color.white);
                return;
            }
            // An unreadable texture falls back to tinting the material colour.
            m.color = c;
        }
        static readonly RectInt HatRegion = new RectInt(196, 0, 140, 292);
    }

    /// <summary>
    /// Three yellow stars circling above a head, shown while a worker is dazed.
    /// Created once per head bone and switched on and off with Show.
    /// </summary>
    public class DizzyStars : MonoBehaviour
    {
        Transform head;
        Transform[] stars;

        public static DizzyStars For(Transform headBone)
        {
            if (!headBone) return null;
            // Includes inactive children, so a hidden instance is found and reused.
            var d = headBone.GetComponentInChildren<DizzyStars>(true);
            if (d) return d;
            var go = new GameObject("DizzyStars");
            go.transform.SetParent(headBone, false);
            d = go.AddComponent<DizzyStars>();
            d.head = headBone;
            var mat = Resources.Load<Material>("CS_Ring");
            var mpb = new MaterialPropertyBlock();
            mpb.SetColor("_BaseColor", new Color(1f, 0.86f, 0.2f));
            d.stars = new Transform[3];
            for (int i = 0; i < 3; i++)
            {
                var s = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // Destroy is deferred to the end of the frame.
                Object.Destroy(s.GetComponent<Collider>());
                s.name = "Star" + i;
                s.transform.SetParent(go.transform, false);
                s.transform.localScale = Vector3.one * 0.13f;
                var r = s.GetComponent<Renderer>();
                r.sharedMaterial = mat;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.SetPropertyBlock(mpb);
                d.stars[i] = s.transform;
            }
            // Stars start hidden until Show(true).
            go.SetActive(false);
            return d;
        }

        public void Show(bool on)
        {
            if (gameObject.activeSelf != on) gameObject.SetActive(on);
        }

        void LateUpdate()
        {
            // Identity rotation keeps the ring level whatever the head does.
            transform.SetPositionAndRotation(head.position + Vector3.up * 0.55f, Quaternion.identity);
            // Undoes the head bone's scale. While the head is shrunk to Hidden, that is 1/0.01 =
            // 100, so the stars keep their size.
            transform.localScale = Vector3.one / HeadProp.ScaleOf(head);
            float t = Time.time * 3.2f;
            for (int i = 0; i < stars.Length; i++)
            {
                // Three stars are spaced 120° apart.
                float a = t + i * Mathf.PI * 2f / stars.Length;
                // Radius 0.5, bobbing 0.08 up and down twice per lap.
                stars[i].localPosition = new Vector3(Mathf.Cos(a) * 0.5f, Mathf.Sin(a * 2f) * 0.08f, Mathf.Sin(a) * 0.5f);
                stars[i].localRotation = Quaternion.Euler(45f, t * 120f + i * 40f, 45f);
            }
        }
    }

    /// <summary>
    /// While enabled, shrinks the avatar's head bone to almost nothing; restores
    /// its scale when disabled.
    /// </summary>
    public class HeadProp : MonoBehaviour
    {
        public const float Hidden = 0.01f;
        static readonly HashSet<Transform> hidden = new HashSet<Transform>();
        Transform head;
        Vector3 restore;

        /// <summary>The scale factor currently applied to a head bone: Hidden while shrunk, else 1.</summary>
        public static float ScaleOf(Transform head) => head && hidden.Contains(head) ? Hidden : 1f;

        void OnEnable() => Hide();
        void OnDisable() => Show();

        public void Hide()
        {
            if (!head)
            {
                var anim = GetComponentInParent<Animator>(true);
                head = anim ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
            }
            // The shared set stops a second shrink, which would save the already shrunk scale as
            // the one to restore.
            if (!head || !hidden.Add(head)) return;
            restore = head.localScale;
            head.localScale = restore * Hidden;
        }

        void Show()
        {
            if (head && hidden.Remove(head)) head.localScale = restore;
        }
    }
}
