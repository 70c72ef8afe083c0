/*
 * Blocks the staff yard with four invisible box colliders and draws a red and white striped boom
 * at the gate, both on this client alone. Awake builds both groups and turns them on. Update then
 * shows them only while ShiftManager reports the Lobby state, or while no ShiftManager exists.
 */
using UnityEngine;
using Unity.Netcode;
namespace PelmeTec
{
    //Invisible walls around the staff yard while the shift is in the lobby, with a striped boom marking the gate. Local only, not networked.
    public class LobbyFence : MonoBehaviour
    {
        /// <summary>
        /// Yard x runs from -168 to -89 and y from -51 to -14.5, and each y value is used as a
        /// world z.
        /// </summary>
        public static readonly Rect YardRect = Rect.MinMaxRect(-168f, -51f, -89f, -14.5f);
        const float GateL = -120f, GateR = -104f;
        GameObject walls, boom;
        public static LobbyFence Create()
        { return new GameObject("LobbyFence").AddComponent<LobbyFence>(); }
        void Awake()
        {
            Rect r = YardRect;
            walls = new GameObject("Walls");
            walls.transform.SetParent(transform, false);
            // Layer 2 is Unity's built-in Ignore Raycast layer.
            walls.layer = 2;
            Wall(new Vector2(r.xMin, r.yMax), new Vector2(r.xMax, r.yMax));                    //top
            Wall(new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin)); //bottom
            Wall(new Vector2(r.xMin, r.yMin), new Vector2(r.xMin, r.yMax)); //left
            Wall(new Vector2(r.xMax, r.yMin), new Vector2(r.xMax, r.yMax)); //right
            boom = new GameObject("GateBoom");
            boom.transform.SetParent(transform, false);
            //Visible safety at the gate: red/white zebra across the opening
            var mat = Resources.Load<Material>("CS_FxLit");
            var block = new MaterialPropertyBlock();
            // (16 - 0.5) / 10 = 1.55 per stripe, so the ten stripes cover x from -119.75 to
            // -104.25 along the top edge.
            float cell = (GateR - GateL - 0.5f) / 10;
            for (int k = 0; k < 10; k++)
            {
                var s = GameObject.CreatePrimitive(PrimitiveType.Cube);
                // The boom is only visual; the top wall collider already spans the whole top edge,
                // gate included.
                Object.Destroy(s.GetComponent<Collider>());
                s.name = "Stripe";
                s.transform.SetParent(boom.transform, false);
                s.transform.position = new Vector3(GateL + 0.25f + cell * (k + 0.5f), 1.1f, r.yMax);
                s.transform.localScale = new Vector3(cell, 0.22f, 0.22f);
                var mr = s.GetComponent<Renderer>();
                if (mat) mr.sharedMaterial = mat;
                // Even stripes are red and odd ones white, starting with red at the left end.
                block.SetColor("_BaseColor", k % 2 == 0 ? new Color(0.90f, 0.15f, 0.12f) : Color.white);
                mr.SetPropertyBlock(block);
            }
            Apply(true);
        }
        void Wall(Vector2 a, Vector2 b)
        {
            var box = walls.AddComponent<BoxCollider>();
            Vector2 mid = (a + b) * 0.5f;
            box.center = new Vector3(mid.x, 6.5f, mid.y);
            // Length is padded by 0.6 and thickness is 0.6, so the top wall gets center (-128.5,
            // 6.5, -14.5) and size (79.6, 14, 0.6).
            box.size = new Vector3(Mathf.Abs(b.x - a.x) + 0.6f, WallHeight, Mathf.Abs(b.y - a.y) + 0.6f);
        }
        void Apply(bool on)
        {
            // Calls SetActive only when the state actually changes, since Update calls this every
            // frame.
            if (walls.activeSelf != on) walls.SetActive(on);
            if (boom.activeSelf != on) boom.SetActive(on);
        }
        const float WallHeight = 14f;
        void Update()
        {
            ShiftManager sm = ShiftManager.Instance;
            Apply(!sm || sm.State.Value == ShiftState.Lobby);
        }
    }

}//ns
