using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>
    /// The power washer's hose to its motor. The server plugs the wand into the motor beside it
    /// (Tool.MotorId). It sprays only within the hose's reach; walking on past it yanks the wand
    /// out of the hands, and a carried motor drags a lying wand after it.
    /// </summary>
    public class WasherHose : MonoBehaviour
    {
        /// <summary>Motors are told apart by their prefab's name.</summary>
        public const string MotorName = "CS_WasherMotor";
        public const float Reach = 9.5f, YankAt = 13f, PlugRange = 4f;

        Tool tool;
        Grabbable wand;

        public Grabbable Motor { get; private set; }
        /// <summary>Wand to motor, in metres.</summary>
        public float Distance => Motor ? Vector3.Distance(transform.position, Motor.transform.position) : float.PositiveInfinity;
        public bool Powered => Motor && Distance <= Reach;

        public void Init(Tool t)
        {
            tool = t;
            wand = t.GetComponent<Grabbable>();
        }

        public bool IsLinked(Grabbable motor) => motor && Motor == motor;

        void Update()
        {
            if (!tool) return;
            // Every machine follows the server's plug.
            ulong id = tool.MotorId.Value;
            if (!Motor || Motor.NetworkObjectId != id)
                Motor = id != 0 && tool.NetworkManager && tool.NetworkManager.SpawnManager.SpawnedObjects.TryGetValue(id, out var obj)
                    ? obj.GetComponent<Grabbable>() : null;
            if (!tool.IsServer || !tool.IsSpawned) return;
            if (!Motor) { Plug(); return; }
            float d = Distance;
            if (wand.IsHeld && d > YankAt)
            {
                tool.HoseYankRpc(transform.position);
                wand.ServerRelease((Motor.transform.position - transform.position).normalized * 4f + Vector3.up * 2f);
                if (ShiftManager.Instance) ShiftManager.Instance.AddStat(StatKind.HoseKicks, 1);
            }
            else if (!wand.IsHeld && d > Reach)
            {
                // Taut hose: the lying wand slides after the motor.
                Vector3 pull = Vector3.ProjectOnPlane(Motor.transform.position - transform.position, Vector3.up).normalized
                               * Mathf.Min(8f, (d - Reach) * 3f);
                wand.Body.linearVelocity = pull + Vector3.up * wand.Body.linearVelocity.y;
            }
        }

        /// <summary>SERVER: plug into the nearest motor lying close by.</summary>
        void Plug()
        {
            Grabbable best = null;
            float bestD = PlugRange;
            foreach (var g in Grabbable.All)
            {
                if (!g || !g.IsSpawned || !g.name.StartsWith(MotorName)) continue;
                float d = Vector3.Distance(g.transform.position, transform.position);
                if (d < bestD) { bestD = d; best = g; }
            }
            if (best) tool.MotorId.Value = best.NetworkObjectId;
        }
    }
}
