using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// The weather and the gremlins. The server lays each call's chaos mods on it (rain, wind,
    /// tiny decoys of the job's pieces, a tool left in the yard, the supervisor, a cursed tool)
    /// and clears them when the call ends; a curse can also be laid on a tool directly. On
    /// every client it also drives the day: DayCycle's light on the sun.
    /// </summary>
    public class Chaos : NetworkBehaviour
    {
        /// <summary>
        /// Set in Awake. OnDestroy clears it only if it still points here, so a newer instance
        /// isn't wiped.
        /// </summary>
        public static Chaos Instance { get; private set; }

        [Tooltip("The sun: DayCycle sets its strength, tint and height.")]
        public Light Sun;

        /// <summary>
        /// A flags set synced to every client; only the server writes it.
        /// </summary>
        readonly NetworkVariable<ChaosMod> mods = new NetworkVariable<ChaosMod>();
        public static bool Raining => Instance && (Instance.mods.Value & ChaosMod.Rain) != 0;
        /// Confetti bursts thrown by party-cursed tools, on this machine.
        public static int CurseFxCount { get; private set; }

        /// <summary>
        /// Labels are joined in this order, whatever order the flags were added in.
        /// </summary>
        static readonly (ChaosMod mod, string label)[] Names =
        {
            (ChaosMod.Rain, "RAIN"), (ChaosMod.Wind, "WIND"), (ChaosMod.TinyZone, "TINY ZONE"),
            (ChaosMod.MissingTool, "MISSING TOOL"), (ChaosMod.Supervisor, "SUPERVISOR"), (ChaosMod.Cursed, "CURSED TOOL"),
        };

        IncidentBase job;
        readonly HashSet<Grabbable> tiny = new HashSet<Grabbable>();
        Tool cursed;
        Curse curse;
        float nextCurseTick, nextGust, hauntYaw;
        /// <summary>
        /// -1 means the sun's scene values are not captured yet. Capturing them once keeps DayCycle
        /// scaling the originals rather than its own output.
        /// </summary>
        float sunBase = -1f, sunYaw;
        Color sunTint;

        void Awake() => Instance = this;

        public override void OnDestroy()
        {
            if (Instance == this) Instance = null;
            base.OnDestroy();
        }

        public static string Labels(ChaosMod m)
        {
            var parts = new List<string>();
            // With no flags set the result is an empty string.
            foreach (var (mod, label) in Names) if ((m & mod) != 0) parts.Add(label);
            return string.Join(" + ", parts);
        }

        /// Tiny decoys don't count for anything.
        public static bool IsTiny(Grabbable g) => Instance && g && Instance.tiny.Contains(g);

        /// Server: lays the mods on a call (at dispatch, and when the supervisor walks in).
        public void ServerApply(IncidentBase on, ChaosMod add)
        {
            if (!IsServer || !on) return;
            job = on;
            // Mods pile up across calls until ServerClear, so a supervisor added later keeps the
            // rain.
            mods.Value |= add;
            if ((add & ChaosMod.TinyZone) != 0) ServerTinyDecoys();
            if ((add & ChaosMod.MissingTool) != 0) ServerLeaveToolInYard();
            if ((add & ChaosMod.Supervisor) != 0 && ShiftManager.Instance) ShiftManager.Instance.AddStat(StatKind.SupervisorVisits, 1);
            if ((add & ChaosMod.Cursed) != 0)
            {
                Tool t = NeededTool();
                // The int Random.Range leaves out its top value, so this picks curse 1, 2 or 3.
                if (t) ServerCurse(t, (Curse)Random.Range(1, 4));
            }
        }

        /// Server: the call is over; so is its chaos.
        public void ServerClear()
        {
            if (!IsServer) return;
            mods.Value = ChaosMod.None;
            job = null;
            foreach (var g in tiny) if (g && g.IsSpawned) g.NetworkObject.Despawn(true);
            tiny.Clear();
            ServerLiftCurse();
        }

        /// Server: Haunted wanders off when nobody holds it, Slippery flies out of the hands,
        /// Party throws confetti while it's used.
        public void ServerCurse(Tool tool, Curse c)
        {
            if (!IsServer) return;
            cursed = tool;
            curse = c;
            // The first curse effect comes a second after the curse is laid.
            nextCurseTick = Time.time + 1f;
            hauntYaw = Random.Range(0f, 360f);
        }

        public void ServerLiftCurse()
        {
            cursed = null;
            curse = Curse.None;
        }

        Tool NeededTool()
        {
            // With no needed tool, any tool found is cursed; the unsorted find gives no set order.
            var need = job.NeededTool;
            foreach (var t in FindObjectsByType<Tool>(FindObjectsSortMode.None))
                if (!need.HasValue || t.Type == need.Value) return t;
            return null;
        }

        // Shrunk copies of the job's pieces lie among the real ones.
        void ServerTinyDecoys()
        {
            int n = 0;
            foreach (var g in FindObjectsByType<Grabbable>(FindObjectsSortMode.None))
            {
                // At most three decoys per call.
                if (n >= 3) break;
                // Only objective pieces within 25 m of the waypoint are copied.
                if (!g.IsObjective || tiny.Contains(g) || Vector3.Distance(g.transform.position, job.WaypointPosition) > 25f) continue;
                var copy = Instantiate(g.gameObject, g.transform.position + new Vector3(Random.Range(-2f, 2f), 0.5f, Random.Range(-2f, 2f)), g.transform.rotation);
                copy.transform.localScale = g.transform.localScale * 0.35f;
                copy.GetComponent<NetworkObject>().Spawn(true);
                var decoy = copy.GetComponent<Grabbable>();
                // Marked non-objective so it counts for nothing and later passes here skip it.
                decoy.IsObjective = false;
                tiny.Add(decoy);
                n++;
            }
        }

        // The tool the job needs was left at the yard.
        void ServerLeaveToolInYard()
        {
            var need = job.NeededTool;
            if (!need.HasValue) return;
            int k = 0;
            foreach (var t in FindObjectsByType<Tool>(FindObjectsSortMode.None))
            {
                var g = t.GetComponent<Grabbable>();
                // Held tools and tools already in the yard stay where they are. Each moved tool
                // lands 1.2 m further along x, so they don't stack.
                if (t.Type != need.Value || g.IsHeld || ShiftManager.InYard(t.transform.position)) continue;
                g.ServerRespawn(ShiftManager.YardCenter + new Vector3(k++ * 1.2f, 0.6f, 0f), Quaternion.identity, true);
            }
        }

        void Update()
        {
            // Runs on every client, so the day and the sun advance on each machine.
            DayCycle.Tick(ShiftManager.Instance, Time.deltaTime);
            if (Sun)
            {
                if (sunBase < 0f) { sunBase = Sun.intensity; sunTint = Sun.color; sunYaw = Sun.transform.eulerAngles.y; }
                var look = DayCycle.At(DayCycle.Value);
                Sun.intensity = sunBase * look.Sun;
                Sun.color = sunTint * look.SunTint;
                Sun.transform.rotation = Quaternion.Euler(look.Pitch, sunYaw, 0f);
            }
            // The mods' effects run only on the spawned server copy.
            if (IsServer && IsSpawned) ServerTick();
        }

        void ServerTick()
        {
            if ((mods.Value & ChaosMod.Wind) != 0 && job && Time.time >= nextGust)
            {
                // A gust over the site shoves the light loose things along.
                nextGust = Time.time + Random.Range(2f, 4f);
                // A flat push of 2.5 m/s on a random heading plus 0.5 m/s up, added to each body's
                // own velocity.
                Vector3 gust = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f) * Vector3.forward * 2.5f;
                foreach (var g in FindObjectsByType<Grabbable>(FindObjectsSortMode.None))
                    if (!g.IsHeld && !g.Heavy && !g.Body.isKinematic && Vector3.Distance(g.transform.position, job.WaypointPosition) < 25f)
                        g.Body.linearVelocity += gust + Vector3.up * 0.5f;
            }
            // The Unity null check also covers a cursed tool that has been destroyed.
            if (!cursed || Time.time < nextCurseTick) return;
            var tg = cursed.GetComponent<Grabbable>();
            switch (curse)
            {
                case Curse.Haunted:
                    nextCurseTick = Time.time + 0.8f;
                    hauntYaw += Random.Range(-45f, 45f);   // it wanders off: a heading that drifts, not a fresh one each hop
                    if (!tg.IsHeld) tg.Body.linearVelocity = Quaternion.Euler(0f, hauntYaw, 0f) * Vector3.forward * 2.5f + Vector3.up * 2f;
                    break;
                case Curse.Slippery:
                    nextCurseTick = Time.time + Random.Range(1.5f, 3f);
                    // Flings it out of the holder's hands: 6 m/s ahead of them and 3 m/s up.
                    if (tg.IsHeld) tg.ServerRelease(tg.Holder.transform.forward * 6f + Vector3.up * 3f);
                    break;
                case Curse.Party:
                    nextCurseTick = Time.time + 0.4f;
                    // Confetti every 0.4 s, only while the tool is in use. It goes to host and
                    // clients, so each machine counts its own bursts.
                    if (cursed.InUse.Value) ConfettiRpc(cursed.transform.position + Vector3.up * 0.5f);
                    break;
            }
        }

        [Rpc(SendTo.ClientsAndHost)]
        void ConfettiRpc(Vector3 pos)
        {
            CurseFxCount++;
            Fx.Confetti(pos);
        }
    }
}
