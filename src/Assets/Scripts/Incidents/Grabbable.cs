using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    [RequireComponent(typeof(Collider))]
    public class CollectionZone : MonoBehaviour
    {
        void OnTriggerStay(Collider other) => Consider(other);
        void OnTriggerEnter(Collider other) => Consider(other);

        void Consider(Collider other)
        {
            var sm = ShiftManager.Instance;
            if (!sm || !sm.IsServer || !sm.IsIncidentActive) return;
            var inc = sm.Active as TrashIncident;
            if (inc == null) return;
            var g = other.attachedRigidbody ? other.attachedRigidbody.GetComponent<Grabbable>() : null;
            if (!g || g.Kind != GrabKind.Trash || g.Collected) return;
            if (g.IsHeld)
            {
                if (Debug.isDebugBuild || CS.HasArg("-cs-autotest"))
                    Debug.Log("[Zone] " + g.name + " rejected: held");
                return;
            }
            inc.ServerCollect(g);
        }
    }
}
