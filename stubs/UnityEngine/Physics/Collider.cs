// Stand-in for Unity's PhysicsModule (colliders), written here from the game's callers; not the maker's code.

namespace UnityEngine
{
    /// <summary>A collider: here, its world-space bounds (its shape with the transform applied).</summary>
    public abstract class Collider : Component
    {
        public bool enabled = true;
        public bool isTrigger;
        public PhysicsMaterial sharedMaterial;
        public LayerMask excludeLayers;

        /// <summary>The shape's box in the transform's local space; corners are taken to world space.</summary>
        internal abstract void LocalBox(out Vector3 center, out Vector3 extents);

        public Bounds bounds
        {
            get
            {
                LocalBox(out Vector3 c, out Vector3 e);
                return Renderer.WorldBounds(transform, c, e);
            }
        }

        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        /// <summary>The point of the bounds nearest to position (position itself when inside).</summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);

        public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
        {
            hitInfo = default;
            Bounds b = bounds;
            if (!PhysicsWorld.RayBox(ray.origin, ray.direction.normalized, b.min, b.max, out float t, out Vector3 n) || t < 0f || t > maxDistance)
                return false;
            hitInfo = new RaycastHit { m_Collider = this, point = ray.origin + ray.direction.normalized * t, normal = n, distance = t };
            return true;
        }

        // Live only while they are part of the scene; the world keeps its own list.
        internal override void OnEngineAdded()
        {
            PhysicsWorld.Add(this);
            if (fitted) return;
            // As in Unity, a collider added beside a mesh takes the mesh's size (once: clones keep theirs).
            fitted = true;
            var mf = GetComponent<MeshFilter>();
            if (mf && mf.sharedMesh) Fit(mf.sharedMesh);
        }

        private bool fitted;

        internal virtual void Fit(Mesh mesh) { }
        internal override void OnEngineDestroyed() => PhysicsWorld.Remove(this);

        internal bool Active => enabled && gameObject.activeInHierarchy;
    }

    /// <summary>A box collider.</summary>
    public class BoxCollider : Collider
    {
        public Vector3 center;
        public Vector3 size = Vector3.one;

        internal override void LocalBox(out Vector3 c, out Vector3 e) { c = center; e = size * 0.5f; }
        internal override void Fit(Mesh mesh) { center = mesh.bounds.center; size = mesh.bounds.size; }
    }

    /// <summary>A sphere collider (a primitive sphere carries one).</summary>
    public class SphereCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f;

        internal override void LocalBox(out Vector3 c, out Vector3 e) { c = center; e = Vector3.one * radius; }
    }

    /// <summary>A capsule collider (a primitive cylinder or capsule carries one).</summary>
    public class CapsuleCollider : Collider
    {
        public Vector3 center;
        public float radius = 0.5f, height = 2f;
        public int direction = 1;

        internal override void LocalBox(out Vector3 c, out Vector3 e)
        {
            c = center;
            float half = Mathf.Max(height * 0.5f, radius);
            e = new Vector3(direction == 0 ? half : radius, direction == 1 ? half : radius, direction == 2 ? half : radius);
        }
    }

    /// <summary>A mesh collider: its mesh's bounds.</summary>
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;
        public bool convex;

        internal override void Fit(Mesh mesh) => sharedMesh = mesh;

        internal override void LocalBox(out Vector3 c, out Vector3 e)
        {
            if (sharedMesh) { Bounds b = sharedMesh.bounds; c = b.center; e = b.extents; }
            else { c = Vector3.zero; e = Vector3.zero; }
        }
    }
}
