using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace PelmeTec.Tests
{
    /// <summary>The stand-in physics under the town's own bodies, colliders and trigger zones.</summary>
    public class PhysicsTests
    {
        // A LAN host (the -cs-autohost path) waiting in the town's yard.
        static ShiftManager HostTown()
        {
            Game.Boot();
            Assert.True(NetSession.Instance.Host(CS.HostPort));
            Game.Until(() => ShiftManager.Instance && SceneManager.GetActiveScene().name == CS.TownScene, 10f, "the town");
            return ShiftManager.Instance;
        }

        [Fact]
        public void ALiftedBagFallsAndRestsOnTheGround()
        {
            HostTown();
            // The first bag named CS_TrashBag is used.
            var bag = Grabbable.All.First(g => g.name == "CS_TrashBag");
            var box = bag.GetComponent<Collider>();
            float ground = GameObject.Find("Ground").GetComponent<Collider>().bounds.max.y;
            bag.ServerRespawn(bag.transform.position + Vector3.up * 3f, bag.transform.rotation);
            Game.Run(0.3f);
            // After 0.3 s the bag's bottom must be between 0.5 m and 3 m above the ground: in the
            // air, not yet landed.
            Assert.InRange(box.bounds.min.y, ground + 0.5f, ground + 3f);   // on its way down
            Game.Run(2f);
            // Precision 2 means within 0.005 of the slab's top.
            Assert.Equal(ground, box.bounds.min.y, 2);                        // resting on the ground slab's top
            Assert.Equal(0f, bag.Body.linearVelocity.magnitude, 2);
        }

        // Straight down through the truck's bed: the bed zone (a trigger, hit by default), the chassis (vehicle layer), the ground.
        [Theory]
        [InlineData(~0, QueryTriggerInteraction.UseGlobal, "BedZone")]
        [InlineData(~0, QueryTriggerInteraction.Ignore, "Chassis")]
        [InlineData(~(1 << CS.LayerVehicle), QueryTriggerInteraction.Ignore, "Ground")]
        public void ARayHitsTheNearestColliderInItsMask(int mask, QueryTriggerInteraction triggers, string hit)
        {
            HostTown();
            var bed = GameObject.Find("BedZone").transform.position;
            // The ray starts 10 m above the bed and runs 50 m, so it reaches 40 m below it.
            Assert.True(Physics.Raycast(bed + Vector3.up * 10f, Vector3.down, out var h, 50f, mask, triggers));
            Assert.Equal(hit, h.collider.name);
        }

        [Fact]
        public void ABagDroppedIntoTheSkipIsCollected()
        {
            var sm = HostTown();
            sm.CycleShiftModeRpc(1);                    // CLASSIC SHIFT: the Trash Spill comes first
            sm.StartShiftRpc();
            Game.Until(() => sm.IsIncidentActive, 20f, "the Trash Spill");
            var spill = (TrashIncident)sm.Active;
            Game.Run(0.2f);                             // a bag scattered into the skip goes in first
            // This count is taken after that first bag is counted, so only the dropped bag adds
            // one.
            int before = spill.Progress.Value;
            // The chosen bag is one that counts toward the spill and is not yet in.
            var bag = Grabbable.All.First(g => g.IsObjective && !g.Collected);
            var zone = spill.GetComponentInChildren<CollectionZone>().transform.position;
            // The bag is placed 4 m above the zone's centre, so it has to fall into it.
            bag.ServerRespawn(zone + Vector3.up * 4f, Quaternion.identity);
            Game.Run(0.1f);
            Assert.False(bag.Collected);                // still above the skip
            // The bag must land within 3 s of game time.
            Game.Until(() => bag.Collected, 3f, "the skip's zone to take the bag");
            Assert.Equal(before + 1, spill.Progress.Value);
        }
    }
}
