using System;
using System.Collections.Generic;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec {
/// <summary>An open-topped box collider that catches loot let go near it, such as a truck bed or a chute.
/// Items thrown at it from outside are placed inside, each in the least crowded free spot.  Items
/// dropped while they hang over the open top simply fall in.  Heavy items go in the middle with their
/// long axis along the box.  Runs on the server.  The static ServerPickedUp/ServerLetGo helpers let
/// callers use it without knowing about any particular funnel.</summary>
public class DeliverFunnel : MonoBehaviour
{
    public BoxCollider Box;
    public float RimY;
    /// <summary>A catch-all funnel: a specific funnel wins when both could take the same throw.</summary>
    public bool General;

    public static readonly List<DeliverFunnel> All = new();

    /// <summary>How far outside the walls a let-go item still counts as thrown at this funnel.</summary>
    public float BesidePad = 1.1f;

    public static DeliverFunnel Add(BoxCollider box, float rimY, Func<Grabbable, bool> accepts, Func<bool> active = null, bool general = false)
    {
        var f = box.gameObject.AddComponent<DeliverFunnel>();
        f.Box = box;
        f.RimY = rimY;
        f.Accepts = accepts;
        f.General = general;
        // A null gate keeps the default, which is always active.
        if (active != null) f.Active = active;
        return f;
    }

    /// <summary>
    /// All holds only enabled funnels.
    /// </summary>
    void OnEnable() { All.Add(this); }
    void OnDisable() { All.Remove(this); }

    Vector3 Half => Box.size * 0.5f;
    /// <summary>A world point in this box's own axes, with the origin at the box centre.</summary>
    Vector3 Local(Vector3 world) => Box.transform.InverseTransformPoint(world) - Box.center;
    public bool Over(Vector3 world, float pad, float fromY, float toY)
    {
        var p = Local(world); var h = Half;
        return Mathf.Abs(p.x) < h.x + pad && Mathf.Abs(p.z) < h.z + pad && p.y > fromY && p.y < toY;
    }
    /// <summary>Inside the box's footprint, from just below its floor up to 3 above the rim.</summary>
    public bool InColumn(Vector3 world) { return Over(world, 0f, -Half.y - 0.15f, RimY + 3f); }

    /// <summary>Spacing for the items settling inside.</summary>
    public float Spacing = 0.85f;

    /// <summary>Which items this funnel takes.</summary>
    public Func<Grabbable, bool> Accepts = _ => true;
    /// <summary>Gates the whole thing.</summary>
    public Func<bool> Active = () => true;

    /// <summary>Items that were picked up while over this funnel: letting them go again does not
    /// put them in.</summary>
    readonly HashSet<Grabbable> pickedInside = new();

    /// <summary>
    /// Every listed condition must hold, and both callbacks are run on each check.
    /// </summary>
    bool Ok(Grabbable g) => Box && isActiveAndEnabled && g && g.IsSpawned && !g.IsHeld && !g.Pinned
        && !g.Locked.Value && !g.Collected && Accepts(g) && Active();

    /// <summary>Called when an item is picked up: every funnel notes whether it was taken from over
    /// its open top.</summary>
    public static void ServerPickedUp(Grabbable g)
    {
        foreach (var funnel in All)
        {
            // Entries are cleared when not in the column, so the set reflects only the latest
            // pickup. A destroyed Box also clears it.
            if (!funnel.Box || !funnel.InColumn(g.transform.position)) funnel.pickedInside.Remove(g);
            else funnel.pickedInside.Add(g);
        }
    }

    /// <summary>Called when a player lets go of g: if g was let go near a funnel that can take it
    /// (and not over its open top), the best funnel in the player's facing direction takes it
    /// -> true.  Heavy items close to the walls are taken even when not faced.</summary>
    public static bool ServerLetGo(Grabbable g, NetworkPlayer by)
    {
        if (!by) return false;
        DeliverFunnel best = null;
        float bestScore = float.MinValue;
        foreach (var f in All)
        {
            // Logs only under the autotest flag, for funnels within 10 of the item (sqrMagnitude
            // 100).
            if (CS.HasArg("-cs-autotest") && (f.Box.transform.TransformPoint(f.Box.center) - g.transform.position).sqrMagnitude < 100f)
                Debug.Log($"[Funnel] {g.name} let go near {f.Box.name}: ok {f.Ok(g)}, picked inside {f.pickedInside.Contains(g)}, at {f.Local(g.transform.position):F2} (half {f.Half:F2})");
            if (!f.Ok(g) || f.pickedInside.Contains(g)) continue;
            Vector3 fp = g.transform.position;
            float m = g.Heavy ? HalfWidth(g) : 0f;
            // Already over the open top: it falls in by itself.
            if (f.InColumn(fp) && (!g.Heavy || f.Over(fp, -m * 0.5f, -f.Half.y - 0.15f, f.RimY + 3f))) continue;
            // Otherwise it counts only when let go close beside the box.
            bool thrown = f.Over(fp, f.BesidePad + m, -f.Half.y - 2.5f, f.RimY + 2.5f);
            if (!thrown) continue;
            var toFunnel = f.Box.transform.TransformPoint(f.Box.center) - by.transform.position;
            // Flattened so a height difference between player and box does not change the aim.
            toFunnel.y = 0f;
            var facing = by.transform.forward; facing.y = 0f;
            float aim = Vector3.Dot(facing.normalized, toFunnel.normalized);
            // 0.35 is about 70° off the player's facing. A heavy item within 0.6 plus its
            // half-width of the walls is taken even unfaced.
            if (aim < 0.35f && !(g.Heavy && f.Over(fp, 0.6f + m, -f.Half.y - 2.5f, f.RimY + 2.5f))) continue;
            // Aim lies in [-1, 1], so the +2 makes any specific funnel outscore every general one,
            // whatever the facing.
            float score = aim + (f.General ? 0 : 2); // a specific funnel beats a general one
            if (score > bestScore) { bestScore = score; best = f; }
        }
        if (!best) return false;
        best.DropIn(g);
        return true;
    }

    void FixedUpdate()
    {
        if (Grabbable.Flying.Count == 0 || !Box) return;
        // Snapshot first: DropIn may change Grabbable.Flying while it's being walked.
        flyingBuf.Clear();
        flyingBuf.AddRange(Grabbable.Flying);
        foreach (var g in flyingBuf)
        {
            // Items still rising at 1 or faster are left alone until they come down.
            if (!Ok(g) || pickedInside.Contains(g) || g.Body.linearVelocity.y >= 1f) continue;
            var p = g.transform.position;
            float mid = RimY; // over the lip or just past the wall, it goes in
            if (Over(p, .3f, mid - .2f, mid + 1.3f)) DropIn(g);
        }
    }

    /// <summary>Places g inside this box.  Heavy items go in the middle, turned so their long axis
    /// runs along the box.  Others take the grid spot with the fewest items already there (then the
    /// one closest to where g was), placed higher for every item already in that spot.</summary>
    public void DropIn(Grabbable g)
    {
        var h = Half;
        float halfH = HalfHeight(g);
        // Random yaw of ±25° about the box's own up axis.
        var local = Box.transform.rotation * Quaternion.Euler(0f, UnityEngine.Random.Range(-25f, 25f), 0f); // it's a mess in there
        Vector3 lp;
        if (g.Heavy)
        {
            lp = new Vector3(0f, RimY + .3f + halfH, 0f);
            // Turns the item so its long axis lines up with the box's forward (z) axis, replacing
            // the random yaw.
            if (g.LongAxis.sqrMagnitude > .01f) local = Box.transform.rotation * Quaternion.FromToRotation(g.LongAxis.normalized, Vector3.forward);
        }
        else
        {
            // Example: size.x 2.0 with Spacing 0.85 gives 2 cells 1.0 wide, centred at -0.5 and
            // 0.5. Never fewer than 1 cell per axis.
            int cx = Mathf.Max(1, Mathf.FloorToInt(Box.size.x / Spacing)), cz = Mathf.Max(1, Mathf.FloorToInt(Box.size.z / Spacing));
            float sx = Box.size.x / cx, sz = Box.size.z / cz;
            Vector2 best = Vector2.zero; int bestStack = int.MaxValue; float bestDist = float.MaxValue;
            var from = Local(g.transform.position);
            for (int x = 0; x < cx; x++) for (int z = 0; z < cz; z++)
            {
                var p = new Vector2(-h.x + sx * (x + .5f), -h.z + sz * (z + .5f));
                int stack = 0;
                foreach (var other in Grabbable.All)
                    if (other && other != g && !other.IsHeld && InColumn(other.transform.position)
                        && new Vector2(Local(other.transform.position).x - p.x, Local(other.transform.position).z - p.y).sqrMagnitude < Spacing * Spacing * .36f) stack++;
                float dist = new Vector2(from.x - p.x, from.z - p.y).sqrMagnitude;
                if (stack < bestStack || stack == bestStack && dist < bestDist) { bestStack = stack; bestDist = dist; best = p; }
            }
            // Each item already in the chosen cell lifts the drop by 0.5, so new items land on top
            // rather than inside them.
            lp = new Vector3(best.x, RimY + .3f + halfH + bestStack * .5f, best.y);
        }
        if (CS.HasArg("-cs-autotest")) Debug.Log($"[Funnel] {g.name} dropped into {Box.name} (spot {lp:F2})");
        g.ServerDropInto(Box.transform.TransformPoint(Box.center + lp), local);
    }

    /// <summary>Horizontal half-extent of a heavy item, for the spot test.</summary>
    static float HalfWidth(Grabbable g) { var b = new Bounds(g.transform.position, Vector3.zero); foreach (var c in g.GetComponentsInChildren<Collider>()) if (!c.isTrigger) b.Encapsulate(c.bounds); return Mathf.Max(b.extents.x, b.extents.z); }
    static float HalfHeight(Grabbable g)
    {
        float hi = float.MinValue, lo = float.MaxValue;
        foreach (var c in g.GetComponentsInChildren<Collider>()) if (!c.isTrigger) { hi = Mathf.Max(hi, c.bounds.max.y); lo = Mathf.Min(lo, c.bounds.min.y); }
        // With no solid colliders hi stays below lo, and 0.4 is used instead.
        return hi > lo ? (hi - lo) * .5f : .4f;
    }

    // Scratch list for FixedUpdate's snapshot of the items in flight.
    static readonly List<Grabbable> flyingBuf = new();

    /// <summary>Picks a landing point for a throw of g from `from` along `aim`: the open funnel or
    /// job drop point most in line with the aim, within 16 degrees and between 1.2 and 18 away.
    /// No target, or another player standing in the way -> false.</summary>
    public static bool AimTarget(Grabbable g, Vector3 from, Vector3 aim, out Vector3 point, NetworkPlayer thrower = null)
    {
        point = default;
        Vector3 flat = aim; flat.y = 0;
        if (flat.sqrMagnitude < .01f) return false;
        flat.Normalize();
        // Only targets within 16° (cos ≈ 0.961) are taken, and each closer match raises the bar.
        float bestCos = Mathf.Cos(16 * Mathf.Deg2Rad);
        Vector3 best = default;
        bool found = false;
        void Consider(Vector3 p)
        {
            var d = p - from; d.y = 0;
            float dist = d.magnitude;
            if (dist < 1.2f || dist > 18) return;
            float c = Vector3.Dot(d / dist, flat);
            if (c > bestCos) { bestCos = c; best = p; found = true; }
        }
        foreach (var f in DeliverFunnel.All)
            if (f.Ok(g) && !f.pickedInside.Contains(g)) Consider(f.Box.transform.TransformPoint(f.Box.center + new Vector3(0, f.RimY + .4f, 0)));
        if (ShiftManager.Instance && ShiftManager.Instance.Active is JobIncident inc)
            foreach (var p in inc.DropPoints(g)) Consider(p);
        if (!found) return false;
        // Nobody in the way: another player standing between the thrower and the target blocks it.
        float reach = Vector3.Distance(Flat(best), Flat(from)) + 1f;
        foreach (var player in NetworkPlayer.ByClient.Values)
        {
            if (!player || player == thrower || player.Driving.Value || player.KnockedOut || player.IsCarried) continue;
            var d = player.transform.position - from; d.y = 0;
            float dist = d.magnitude;
            if (dist < .8f || dist > reach) continue;
            // The player blocks when within about 0.7 sideways of the aim line at their distance.
            // At dist 3.5 that is atan(0.2) ≈ 11.3°, cos ≈ 0.98.
            if (Vector3.Dot(d / dist, flat) > Mathf.Cos(Mathf.Atan2(0.7f, dist))) return false;
        }
        point = best;
        return true;
    }
    static Vector3 Flat(Vector3 v) { v.y = 0; return v; }

    // Launch angles, tried in this order.
    static readonly float[] LobAngles = { 55, 45, 62, 70 };

    /// <summary>Launch velocity that carries a throw from `from` to `to` (ballistics solve), trying
    /// each angle in turn; false when none lands there within maxSpeed.</summary>
    public static bool Lob(Vector3 from, Vector3 to, float maxSpeed, out Vector3 vel)
    {
        vel = default;
        var d = to - from; float dy = d.y; d.y = 0;
        float dist = d.magnitude, g = -Physics.gravity.y;
        if (dist < .01f || g <= 0) return false;
        foreach (float deg in LobAngles)
        {
            float rad = deg * Mathf.Deg2Rad, cos = Mathf.Cos(rad);
            float den = 2 * cos * cos * (dist * Mathf.Tan(rad) - dy);
            // At or below zero the target sits on or above the straight line at this angle, so no
            // speed reaches it.
            if (den <= .01f) continue;
            // Solves y = x·tan(a) − g·x² / (2·v²·cos²(a)) for v. Example: dist 10, dy 0, 45° gives
            // den 10 and v = sqrt(9.81·100/10) ≈ 9.9.
            float v = Mathf.Sqrt(g * dist * dist / den);
            if (v > maxSpeed) continue;
            vel = d / dist * (v * cos) + Vector3.up * (v * Mathf.Sin(rad));
            return true;
        }
        return false;
    }
}
}
