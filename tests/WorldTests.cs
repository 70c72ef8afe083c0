using System.Linq;
using UnityEngine;
using Xunit;

namespace PelmeTec.Tests
{
    /// <summary>The town's jobs in a hosted crew, played with the worker's own keys and stick:
    /// walking, loading the truck bed, driving into a pole, getting out, walking a stray home.</summary>
    public class WorldTests
    {
        // Hosts a LAN crew as -cs-autohost does (the title's HostLan: NetSession.Host on the game's port)
        // and waits for the town with our worker in the yard.
        static NetworkPlayer Town(bool clockIn)
        {
            // Clears a stick left over from an earlier test before the game boots.
            PlayerInputReader.MoveOverride = null;
            Game.Boot();
            Assert.True(NetSession.Instance.Host(CS.HostPort));
            Game.Until(() => NetworkPlayer.Local && WorkTruck.Instance && PlayerCameraRig.Current, 10f, "our worker in the town");
            if (clockIn) Game.Play("key Enter tap");      // the host starts the shift from the lobby board
            // Only the Enter tap clocks the crew in.
            Assert.Equal(clockIn, ShiftManager.Instance.OnShift);
            return NetworkPlayer.Local;
        }

        // Steers the stick (camera-relative, as the motor reads it) until the worker stands at `at`.
        static void WalkTo(Vector3 at) => WalkTo(() => at, 0.4f);

        static void WalkTo(System.Func<Vector3> at, float near)
        {
            var me = NetworkPlayer.Local.transform;
            try
            {
                Game.Until(() =>
                {
                    Vector3 d = at() - me.position;
                    d.y = 0f;
                    Transform cam = PlayerCameraRig.Current.transform;
                    Vector3 f = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized, r = Vector3.Cross(Vector3.up, f);
                    // Stick x is right and y is forward. Using the unit direction means the stick
                    // is always fully tilted.
                    PlayerInputReader.MoveOverride = new Vector2(Vector3.Dot(d.normalized, r), Vector3.Dot(d.normalized, f));
                    return d.magnitude < near;
                }, 20f, "the worker at " + at());
            }
            finally { PlayerInputReader.MoveOverride = null; }
        }

        static void EnterTruck(NetworkPlayer me)
        {
            // F enters the cab from the truck's exit point.
            WalkTo(WorkTruck.Instance.ExitPoint.position);
            Game.Play("key F tap");
            Assert.True(me.Driving.Value);
        }

        [Fact]
        public void WKeyWalksTheWorkerTheWayTheCameraLooks()
        {
            var me = Town(false);
            Vector3 from = me.transform.position, look = PlayerCameraRig.Current.transform.forward;
            Game.Play("key W down");
            Game.Run(1f);
            Game.Play("key W up");
            Vector3 moved = me.transform.position - from;
            // More than 3 m in one second along the camera's flat facing.
            Assert.True(Vector3.Dot(moved, new Vector3(look.x, 0f, look.z).normalized) > 3f, "moved " + moved);
        }

        [Fact]
        public void TrashBagThrownAtTheTruckLandsInTheBedAndCountsAsLoaded()
        {
            var me = Town(true);
            var bag = Grabbable.All.Where(g => g.Kind == GrabKind.Trash).OrderBy(g => (g.transform.position - me.transform.position).sqrMagnitude).First();
            // 1.2 m south of the bag, within reach of E.
            WalkTo(bag.transform.position - Vector3.forward * 1.2f);
            Game.Play("key E tap");
            Assert.Equal(bag, me.Held);
            // From 7 m behind the bed's side, looking at it (the camera faces north, the truck east).
            BoxCollider bed = WorkTruck.Instance.BedZone;
            WalkTo(bed.transform.TransformPoint(bed.center) - Vector3.forward * 7f);
            Game.Play("button left down");
            Game.Run(0.15f);                                    // held a moment: a lob, not a flick
            Game.Play("button left up");
            Game.Until(() => bag.InBed.Value, 3f, "the bag in the truck bed");
            // The throw counts once for the worker and once for the shift.
            Assert.Equal(1f, me.Stats.Value[PStat.Loaded]);
            Assert.Equal(1, ShiftManager.Instance.Stats.Value.ObjectsThrown);
        }

        [Fact]
        public void TruckDrivenIntoAStreetPoleFellsItAndBillsItWithTheLoadStillInTheBed()
        {
            var me = Town(true);
            var load = Grabbable.All.First(g => g.Kind == GrabKind.Trash);
            // The load is dropped straight into the bed, so the test is only whether the crash
            // throws it out.
            WorkTruck.Instance.BedZone.GetComponent<DeliverFunnel>().DropIn(load);
            EnterTruck(me);
            var pole = StreetPole.All.First(p => p.Id == 0);          // east of the yard, in the truck's way
            Game.Play("key W down");
            Game.Until(() => pole.Fallen, 10f, "the pole down");
            Game.Play("key W up");
            var line = ShiftManager.Instance.Bill[0];
            Assert.Equal((DamageKind)line.Kind, pole.Kind);
            Assert.Equal(1, line.Count);
            Assert.True(TownMayhem.Instance.IsFallen(pole.Id));
            // The load must still be in the bed after the pole is hit.
            Assert.True(load.InBed.Value, "the load fell out of the bed at " + load.transform.position);
        }

        [Fact]
        public void FKeyInTheCabPutsTheDriverOutBesideTheTruck()
        {
            var me = Town(false);
            EnterTruck(me);
            Game.Play("key F tap");
            Assert.False(me.Driving.Value);
            Assert.False(WorkTruck.Instance.HasDriver);
            // Put out within 1 m of the exit point.
            Assert.True(Vector3.Distance(me.transform.position, WorkTruck.Instance.ExitPoint.position) < 1f);
        }

        [Fact]
        public void ADriverStillAtTheWheelWhenTheShiftRestartsCanWalkInTheNewTown()
        {
            var me = Town(false);
            EnterTruck(me);
            var old = WorkTruck.Instance;
            // Reloads the town while the worker is still seated in the old truck.
            NetSession.Instance.RestartShift();                 // PLAY AGAIN reloads the town under the seated driver
            Game.Until(() => WorkTruck.Instance && WorkTruck.Instance != old, 10f, "the new town's truck");
            Assert.False(me.Driving.Value);
        }

        [Fact]
        public void StrayFollowsAWorkerIntoTheYardAndStaysHome()
        {
            var me = Town(true);
            // ShiftManager.StrayCount strays are out about town when the shift starts.
            Assert.Equal(ShiftManager.StrayCount, ShiftManager.Instance.Strays.Count);   // three cats, three dogs about town
            Vector3 yard = ShiftManager.YardCenter;
            var stray = ShiftManager.Instance.Strays.OrderBy(s => (s.transform.position - yard).sqrMagnitude).First();
            WalkTo(() => stray.transform.position, 2f);
            Game.Until(() => stray.Owner.Following == me, 2f, "the stray taking to the worker");
            // This point is inside the yard.
            WalkTo(new Vector3(-122f, 0f, -20f));              // into the yard past the gate's cones
            Assert.True(ShiftManager.InYard(me.transform.position));
            Game.Until(() => stray.IsHome, 5f, "the stray in the yard");
            Game.Run(1f);
            Assert.True(stray.IsHome);
            // A stray that is home no longer has an owner.
            Assert.False(stray.Owner);
            Assert.Equal(1, ShiftManager.Instance.StraysHome);
        }

        [Fact]
        public void EmoteFromTheWheelPlaysItsStateOnTheWorkersAnimatorAndEnds()
        {
            var me = Town(false);
            me.TriggerEmote(0);
            Game.Run(0.5f);
            Animator anim = me.GetComponent<PlayerAnimation>().Animator;
            Assert.True(anim.GetCurrentAnimatorStateInfo(0).IsName("Emote_Wave"));
            // After 3 s more the wave has ended.
            Game.Run(3f);
            Assert.False(anim.GetCurrentAnimatorStateInfo(0).IsName("Emote_Wave"));
            // Aimed at WAVE and back to the middle before letting go: the wheel cancels.
            Game.Play("mouse 500 500", "key G down", "mouse 500 900", "mouse 500 500", "key G up");
            Game.Run(0.5f);
            Assert.False(anim.GetCurrentAnimatorStateInfo(0).IsName("Emote_Wave"));
        }

        [Fact]
        public void TruckLyingAcrossACarTouchesItAndOneParkedClearOfItDoesNot()
        {
            Town(false);
            var truck = WorkTruck.Instance;
            var car = TrafficCar.All[0];
            // Kinematic, so physics leaves the truck where it is placed even when it overlaps the
            // car.
            truck.Body.isKinematic = true;
            // Across the car's middle, no corner of either inside the other (a side-swipe at a crossing).
            truck.transform.SetPositionAndRotation(car.transform.position + car.transform.right * 1.5f, car.transform.rotation * Quaternion.Euler(0f, 90f, 0f));
            Assert.True(car.TruckTouches(truck));
            // Alongside with half a metre between them.
            truck.transform.SetPositionAndRotation(car.transform.position + car.transform.right * (car.HalfWidth + truck.HalfFootprint.x + 0.5f), car.transform.rotation);
            Assert.False(car.TruckTouches(truck));
        }

        [Fact]
        public void ACarEdgingRoundABlockedLaneStillStopsForWhatLiesRightAheadOfIt()
        {
            Town(false);
            var car = TrafficCar.All[0];
            var bags = Grabbable.All.Where(g => g.Kind == GrabKind.Trash).Take(2).ToArray();
            Transform c = car.transform;
            bags[0].ServerRespawn(c.position + c.forward * 8f, Quaternion.identity);
            // More than 2 m sideways from the bag means the car has edged out round it.
            Game.Until(() => Mathf.Abs(c.InverseTransformPoint(bags[0].transform.position).x) > 2f, 10f, "the car edged out round the bag");
            // 4 m past the car's front, straight in its new path.
            bags[1].ServerRespawn(c.position + c.forward * (car.HalfLength + 4f), Quaternion.identity);
            Game.Run(3f);
            // Still ahead of the front after 3 s: the car stopped short of it.
            Assert.True(c.InverseTransformPoint(bags[1].transform.position).z > car.HalfLength);
        }

        [Fact]
        public void TruckBodyLeansIntoAHardTurn()
        {
            var me = Town(false);
            EnterTruck(me);
            Game.Play("key W down", "key D down");
            // A lean of more than 1.5 on y within 5 s of full throttle and steering.
            Game.Until(() => Mathf.Abs(WorkTruck.Instance.Lean.y) > 1.5f, 5f, "the truck body rolling in the turn");
            Game.Play("key W up", "key D up");
        }
    }
}
