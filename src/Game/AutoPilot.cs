/*
 * Drives a scripted player through one job target: it fetches the required tool, picks a standing
 * spot and faces the target, then sends tool-use calls every 0.1 seconds until the target reports
 * done or a time limit runs out. While it waits it reacts to the target's block text by logging,
 * respawning a paint bucket or clearing objects from a dumpster into the work truck's bed. The
 * shared failed flag set by GrabTool is checked before anything else. Helpers find tagged
 * grabbables, lay out bed drop spots and park the truck near the job.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec
{
public partial class AutoPilot : MonoBehaviour
{
	IEnumerator UseTarget(JobIncident job, ToolTarget t, int id, bool capture)
	{
		yield return GrabTool(t.RequiredTool);
		if (failed) yield break;
		var stand = StandFor(t, job);
		// A streetlight target more than 3 units above the job's origin is worked from the top of
		// the climb instead of the usual stand point.
		if (job is StreetlightJob streetlight && t.transform.position.y - job.transform.position.y > 3f)
			stand = streetlight.ClimbTop.position + Vector3.up * 0.15f;
		Face(stand, t.transform.position, 20f, 7f);
		if (Me.Held && Me.Held.TryGetComponent(out Tool heldTool))
			BringWasherMotor(heldTool);
		yield return new WaitForSecondsRealtime(0.35f);

		// The target is passed to the RPC by its index among all ToolTarget children of its
		// NetworkObject, inactive ones included, so both sides must list children in the same
		// order.
		int idx = Array.IndexOf(t.GetComponentInParent<NetworkObject>().GetComponentsInChildren<ToolTarget>(true), t);
		var no = t.GetComponentInParent<NetworkObject>();
		float time = 0;
		string lastBlock = null;
		// Limit is three times the target's duration plus 6 seconds; a Duration of 2 allows 12
		// seconds, about 120 loop passes.
		while (!t.Done && time < t.Duration * 3 + 6)
		{
			Me.UseToolRpc(no, idx, 0.1f);
			time += 0.1f;
			yield return new WaitForSecondsRealtime(0.1f);
			if (!t.InReach(Me.transform))
				Me.Motor.Teleport(stand, Quaternion.LookRotation(Flat(t.transform.position - stand)).eulerAngles.y);
			// Time grows in float steps of 0.1, so the 0.05 tolerance makes the framing and
			// capture at 0.8 and 1.2 each fire on about one pass.
			if (capture && Mathf.Abs(time - 0.8f) < 0.05f) PlayerCameraRig.Current.FrameYaw(Me.transform.eulerAngles.y - 135f, 16f, 6.5f);
			if (capture && Mathf.Abs(time - 1.2f) < 0.05f) Capture($"j{id:00}_work_{t.name}");
			string block = t.BlockText.Value.ToString();
			if (block.Length > 0 && block != lastBlock) { Log($"target {t.name} blocked: {block}"); lastBlock = block; }
			if (block.Contains("STILL OUT") && Mathf.Abs(time % 2f) < 0.05f)
				foreach (var a in UnityEngine.Object.FindObjectsByType<Animal>(FindObjectsSortMode.None).Where(x => !x.InPen))
					Log($"  out: {a.name} at {a.transform.position:F1} v={a.GetComponent<Rigidbody>().linearVelocity:F1} {a.AiState}");
			if (block.Contains("PAINT BUCKET"))
			{
				var paint = Tagged("paint").FirstOrDefault();
				if (paint) paint.ServerRespawn(Me.transform.position + Me.transform.right * 1.2f + Vector3.up * 0.6f, Quaternion.identity, true);
			}
			if (block.Contains("STICKING") && job is DumpsterJob trash)
			{
				var box = trash.Inside; var tr = box.transform;
				// The check region sits just above the dumpster's inside box, padded 0.3 on each
				// horizontal side and 1.2 tall.
				var boxCenter = tr.TransformPoint(box.center + Vector3.up * (box.size.y * 0.5f + 0.3f));
				var halfExtents = new Vector3(box.size.x * 0.5f + 0.3f, 0.6f, box.size.z * 0.5f + 0.3f);
				int k = 0;
				foreach (var col in Physics.OverlapBox(boxCenter, halfExtents, tr.rotation, 1 << CS.LayerInteractable))
				{
					if (col.attachedRigidbody && col.attachedRigidbody.TryGetComponent(out Grabbable g) && !g.IsHeld)
					{
						Log($"  removing {g.name}");
						// k rises only for objects actually moved, so each one gets its own bed
						// spot.
						g.ServerRespawn(BedDrop(k++), WorkTruck.Instance.transform.rotation, true);
					}
				}
				yield return new WaitForSecondsRealtime(0.3f);
			}
		}
		if (!t.Done)
			Fail($"target {t.name} did not complete (progress {t.Progress.Value:0.00}, active {t.Active.Value}, block '{t.BlockText.Value}', held {(Me.Held ? Me.Held.name : "-")}, dist {Vector3.Distance(Me.transform.position, t.transform.position):0.0}/{t.UseRange}, me {Me.transform.position}, stand {stand})");
	}

	IEnumerable<Grabbable> Tagged(string tag) =>
		UnityEngine.Object.FindObjectsByType<Grabbable>(FindObjectsSortMode.None)
			.Where(g => g && g.IsSpawned && g.Tag == tag && !g.Collected);

	/// <summary>
	/// Spots fill a 3 by 3 grid with offsets of -0.8, 0 and 0.8, and every 9 items start a layer
	/// 0.7 higher; k = 10 gives (0, -0.8) at height 1.3.
	/// </summary>
	Vector3 BedDrop(int k) => WorkTruck.Instance.BedPoint((k % 3 - 1) * 0.8f, (k / 3 % 3 - 1) * 0.8f, 0.6f + k / 9 * 0.7f);

	void ParkTruckNear(JobIncident job)
	{
		var rp = UnityEngine.Object.FindFirstObjectByType<ResetPoints>();
		if (!rp) return;
		Transform best = null;
		float bd = float.MaxValue;
		foreach (Transform p in rp.transform)
		{
			float d = Vector3.Distance(Flat(p.position), Flat(job.transform.position));
			// Reset points closer to the job than CargoDriveMin are skipped and the nearest
			// remaining one is kept; if none qualify the truck is not moved.
			if (!(d < CargoDriveMin) && d < bd) { bd = d; best = p; }
		}
		if (best) WorkTruck.Instance.ServerTeleport(best.position + Vector3.up * 0.3f, best.rotation);
	}
}
}
