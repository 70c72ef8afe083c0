using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
    /// <summary>What a cut piece is: how many cuts deep, and the prop it was first cut from.</summary>
    public struct CutData : INetworkSerializable, IEquatable<CutData>
    {
        public int Gen;
        public uint Source;

        public void NetworkSerialize<T>(BufferSerializer<T> s) where T : IReaderWriter
        {
            s.SerializeValue(ref Gen);
            s.SerializeValue(ref Source);
        }

        public bool Equals(CutData o) => Gen == o.Gen && Source == o.Source;
    }

    /// <summary>
    /// A piece the chainsaw cut off a prop: the prop's mesh clipped by the cut plane and capped
    /// (MeshSlicer), with a box collider round it. Both halves are ordinary props and fall apart
    /// under gravity; a prop takes at most two cuts.
    /// </summary>
    public class CutPiece : NetworkBehaviour
    {
        public const int MaxCuts = 2;
        public static readonly HashSet<CutPiece> Live = new HashSet<CutPiece>();

        public NetworkVariable<CutData> Data = new NetworkVariable<CutData>();
        /// <summary>Its mesh was built on this machine.</summary>
        public bool Built { get; private set; }
        /// <summary>Its mesh's bounds, about its pivot.</summary>
        public Bounds LocalBounds { get; private set; }

        MeshSlicer.Soup soup;   // its geometry, about its own pivot (unscaled)
        static GameObject template;

        void OnEnable() => Live.Add(this);
        void OnDisable() => Live.Remove(this);

        /// <summary>Builds the piece template once; each piece takes its mesh from its cut.</summary>
        public static void Prewarm()
        {
            if (template) return;
            template = new GameObject("CutPiece") { layer = CS.LayerInteractable };
            template.SetActive(false);
            DontDestroyOnLoad(template);
            template.AddComponent<MeshFilter>();
            template.AddComponent<MeshRenderer>();
            template.AddComponent<BoxCollider>();
            template.AddComponent<NetworkObject>();
            template.AddComponent<Grabbable>();
            template.AddComponent<CutPiece>();
        }

        /// <summary>Loose props with a mesh, not tools, heavy things or animals, cut fewer than twice.</summary>
        public static bool CanCut(Grabbable g) =>
            g && g.IsSpawned && !g.IsHeld && !g.Locked.Value && !g.Collected && !g.Heavy
            && !g.GetComponent<Tool>() && !g.GetComponent<CritterAnim>() && g.GetComponentInChildren<MeshFilter>()
            && (!g.TryGetComponent<CutPiece>(out var p) || p.Data.Value.Gen < MaxCuts);

        /// <summary>The id of the prop a piece was first cut from (the prop's own for an uncut one).</summary>
        public static uint SourceOf(Grabbable g) => g.TryGetComponent<CutPiece>(out var p) ? p.Data.Value.Source : (uint)g.NetworkObjectId;

        /// <summary>SERVER: cut target in two across dir, through its middle. The halves ignore the
        /// cutting tool's colliders; chips is where the blade went through.</summary>
        public static bool ServerCut(Grabbable target, Vector3 dir, out Vector3 chips, Collider[] ignore)
        {
            chips = target ? target.transform.position : Vector3.zero;
            if (!CanCut(target)) return false;
            Prewarm();
            Transform t = target.transform;
            var parent = target.GetComponent<CutPiece>();
            var whole = parent && parent.soup != null ? parent.soup : SoupOf(target);
            if (whole.Tris.Count == 0) return false;
            Bounds b = whole.Bounds();
            Vector3 n = (Quaternion.Inverse(t.rotation) * dir).normalized;
            chips = t.position + t.rotation * b.center;
            var data = new CutData { Gen = parent ? parent.Data.Value.Gen + 1 : 1, Source = SourceOf(target) };
            foreach (bool side in new[] { true, false })
            {
                var half = MeshSlicer.Clip(whole, n, -Vector3.Dot(n, b.center), side);
                if (half.Tris.Count == 0) continue;
                var go = Instantiate(template, t.position, t.rotation);
                go.name = target.name.Replace("(Clone)", "").Replace(" half", "") + " half";
                var piece = go.GetComponent<CutPiece>();
                piece.soup = half;
                var g = go.GetComponent<Grabbable>();
                g.Kind = target.Kind;
                g.Tag = target.Tag;
                g.DisplayName = target.DisplayName;
                g.Sound = target.Sound;
                go.SetActive(true);
                piece.Build();
                g.Body.mass = Mathf.Max(0.1f, target.Body.mass * 0.5f);
                g.Body.linearVelocity = target.Body.linearVelocity + dir * (side ? 1.2f : -1.2f) + Vector3.up;
                if (ignore != null)
                    foreach (var c in ignore)
                        if (c) foreach (var mine in go.GetComponentsInChildren<Collider>()) Physics.IgnoreCollision(mine, c, true);
                go.GetComponent<NetworkObject>().Spawn(true);
                piece.Data.Value = data;
            }
            target.NetworkObject.Despawn(true);
            return true;
        }

        /// <summary>Every mesh of g, about g's pivot (unscaled), as one triangle soup.</summary>
        static MeshSlicer.Soup SoupOf(Grabbable g)
        {
            var s = new MeshSlicer.Soup();
            Matrix4x4 toLocal = Matrix4x4.TRS(g.transform.position, g.transform.rotation, Vector3.one).inverse;
            foreach (var mf in g.GetComponentsInChildren<MeshFilter>())
            {
                if (!mf.sharedMesh || !mf.sharedMesh.isReadable) continue;
                var mr = mf.GetComponent<MeshRenderer>();
                Transform m = mf.transform;
                MeshSlicer.Add(s, mf.sharedMesh, toLocal * Matrix4x4.TRS(m.position, m.rotation, m.lossyScale), mr ? mr.sharedMaterials : null);
            }
            return s;
        }

        void Build()
        {
            var mesh = MeshSlicer.ToMesh(soup, name, out Material[] mats);
            GetComponent<MeshFilter>().sharedMesh = mesh;
            GetComponent<MeshRenderer>().sharedMaterials = mats;
            var box = GetComponent<BoxCollider>();
            LocalBounds = mesh.bounds;
            box.center = LocalBounds.center;
            box.size = LocalBounds.size;
            Built = true;
        }
    }
}
