using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Xunit;

namespace PelmeTec.Tests
{
    /// <summary>The shift as a crew of one plays it from the start with -cs-autohost: the lobby, dispatch,
    /// a job worked to the end, a job called off, the return to the yard and the results board; then the
    /// pay, damage-cap and write-up rules ShiftManager keeps.</summary>
    public class ShiftTests
    {
        /// <summary>
        /// Every test reads the one ShiftManager the booted game holds; Game.Boot at the start of
        /// each test replaces it.
        /// </summary>
        static ShiftManager SM => ShiftManager.Instance;
        static string Screen => UiDriver.Describe();

        // -cs-autohost's path (MainMenuUI.HostLan): the title screen's HOST GAME hosts online, which needs a
        // Unity Cloud project. `]` steps the lobby's work order: 1 classic (Trash Spill, Fallen Tree, Water
        // Leak), 2 quick calls, 3 every job.
        static void StartShift(int workOrder = 0)
        {
            Game.Boot();
            // The lobby only appears once hosting succeeds, so a failed Host ends the test here
            // rather than in the 10 s wait.
            Assert.True(NetSession.Instance.Host(CS.HostPort));
            Game.Until(() => Screen.Contains("[START SHIFT  [ENTER]]"), 10f, "the crew in the lobby");
            // With workOrder 0 the lobby's own order stands, which the tests treat as the classic
            // three calls.
            for (int i = 0; i < workOrder; i++) Game.Play("key RightBracket tap");
            Game.Play("key Enter tap");
        }

        static void Until(ShiftState state, float seconds = 15f) => Game.Until(() => SM.State.Value == state, seconds, state.ToString());

        static void CallOff()
        {
            // Escape opens the menu; the first click only asks and the second confirms. A
            // called-off job ends at once, hence the 1 s limit.
            Game.Play("key Escape tap", "click CALL OFF THIS JOB", "click SURE? NO PAY FOR IT");
            Until(ShiftState.IncidentComplete, 1f);
        }

        // Walks the worker there as a player does: sprinting, holding the keys that point at it from the camera.
        static void WalkTo(Vector3 to, float within = 0.5f)
        {
            var me = NetworkPlayer.Local.transform;
            var keys = new[] { Key.W, Key.S, Key.D, Key.A };
            InputDriver.Press(Key.LeftShift);
            Game.Until(() =>
            {
                Vector3 d = to - me.position;
                d.y = 0f;
                // Without a camera rig the worker's own facing stands in for the camera.
                Transform cam = PlayerCameraRig.Current ? PlayerCameraRig.Current.transform : me;
                Vector3 fwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up).normalized;
                // A key is held only while the target lies more than 30% of its distance along
                // that axis, i.e. within about 72° of it. At 10 m with 8 ahead and 6 to the right,
                // both W and D go down.
                float f = Vector3.Dot(d, fwd), r = Vector3.Dot(d, Vector3.Cross(Vector3.up, fwd)), near = d.magnitude * 0.3f;
                // Every key goes up once the worker is within `within`, so nothing stays pressed
                // when the wait ends.
                bool[] down = { d.magnitude > within && f > near, d.magnitude > within && f < -near, d.magnitude > within && r > near, d.magnitude > within && r < -near };
                for (int i = 0; i < 4; i++)
                    if (down[i]) InputDriver.Press(keys[i]);
                    else InputDriver.Release(keys[i]);
                return d.magnitude <= within;
            }, 90f, "walking to " + to);
            InputDriver.Release(Key.LeftShift);
            // A few frames with no keys down before the next input.
            Game.Run(0.3f);
        }

        [Fact]
        public void StartingTheShiftCountsDownThenDispatchesTheFirstCallWithItsRadioLine()
        {
            StartShift();
            Assert.Equal(ShiftState.Starting, SM.State.Value);
            // The countdown starts at 3, so 4 s in the next wait covers it.
            Assert.StartsWith("3\n", Screen);
            Until(ShiftState.Dispatching, 4f);
            // Half a second for the radio line to reach the screen after dispatching starts.
            Game.Run(0.5f);
            IncidentDefinition call = SM.Active.Def;
            Assert.Contains("CITY DISPATCH  •  CREW 12\n" + call.Title + "\n" + call.Street + "\n“" + call.RadioCopy + "”", Screen);
            Until(ShiftState.IncidentActive, 5f);
            Assert.True(SM.Active.Running.Value);
        }

        [Fact]
        public void TheTrashSpillWorkedToTheEndPaysItsWage()
        {
            StartShift(workOrder: 1);
            Until(ShiftState.Dispatching);
            var spill = (TrashIncident)SM.Active;
            Vector3 skip = spill.transform.Find("Skip/SkipZone").position;
            while (spill.Progress.Value < spill.Required.Value)
            {
                Vector3 me = NetworkPlayer.Local.transform.position;
                // The nearest bag still out each round, so the walk never doubles back; First
                // throws if the count is short of Required.
                var bag = Grabbable.All.Where(g => g.Kind == GrabKind.Trash && g.IsObjective && !g.Collected).OrderBy(g => Vector3.Distance(g.transform.position, me)).First();
                WalkTo(bag.transform.position, 1f);
                Game.Play("key E tap");
                Assert.True(NetworkPlayer.Local.Held);
                WalkTo(skip);
                Game.Play("key E tap");
                Game.Run(0.5f);
            }
            Until(ShiftState.IncidentComplete, 1f);
            Assert.Contains("JOB COMPLETE\n+$1,700 WAGES", Screen);
            // 170 points is $1,700 at $10 a point.
            Assert.Equal(170, SM.TotalScore.Value);
        }

        [Fact]
        public void CallingOffAJobTakesTwoClicksAndPaysNothing()
        {
            StartShift();
            Until(ShiftState.IncidentActive);
            IncidentBase job = SM.Active;
            Game.Play("key Escape tap", "click CALL OFF THIS JOB");
            Assert.True(job.Running.Value);   // the first click only asks
            Game.Play("click SURE? NO PAY FOR IT");
            Until(ShiftState.IncidentComplete, 1f);
            Assert.False(job.Running.Value);
            Assert.Contains("JOB CALLED OFF\nNEW GUY CALLED IT  •  NO WAGES", Screen);
            Assert.Equal(0, SM.TotalScore.Value);
            // A called-off job scores the same as one worth 0 points.
            Assert.Equal(ShiftManager.CalledOffScore, SM.Plan.Value.Score(0));
        }

        [Fact]
        public void WithCleanupStillOutTheShiftGoesBackToTheYardThenTheResultsBoardBillsTheDamage()
        {
            StartShift(workOrder: 1);
            // The chainsaw off the yard's rack, and a box in the yard sawn in half with it.
            var saw = Grabbable.All.Single(g => g.name == "CS_Chainsaw");
            // 1.3 m north of the saw, close enough to pick it up with E.
            WalkTo(saw.transform.position + new Vector3(0f, 0f, 1.3f), 0.3f);
            Game.Play("key E tap");
            Assert.Equal(saw, NetworkPlayer.Local.Held);
            WalkTo(Grabbable.All.Single(g => g.name == "CS_Box").transform.position, 1.5f);
            Game.Play("button left down");
            // Held 2 s so the saw finishes the cut; this is the $250 of chainsaw work billed at
            // the end.
            Game.Run(2f);
            Game.Play("button left up");
            Until(ShiftState.IncidentActive);
            CallOff();                                              // the Trash Spill
            Until(ShiftState.Dispatching);
            var tree = (TreeIncident)SM.Active;
            // Walking during Dispatching saves time; the cuts only count once the job is active.
            WalkTo(tree.CutPoints[0].transform.position, 1.8f);    // on the way while dispatch reads the call out
            Until(ShiftState.IncidentActive);
            foreach (var cut in tree.CutPoints)
            {
                WalkTo(cut.transform.position, 1.8f);
                Game.Play("button left down");
                Game.Until(() => cut.Done, 5f, "the cut");
                Game.Play("button left up");
            }
            CallOff();                                              // the Fallen Tree, its logs left on the road
            Until(ShiftState.IncidentActive);
            CallOff();                                              // the Water Leak
            Until(ShiftState.ReturnToYard, 7f);
            Assert.Contains("RETURN TO THE YARD — MUNICIPAL YARD", Screen);
            // All three jobs were called off, so none of the cleanup was hauled back.
            Assert.Contains("HAULED BACK: 0/3", Screen);
            // The board appears only after the truck is parked in the yard, which can take up to
            // 20 s.
            Game.Until(() => Screen.Contains("CITY RATING:"), 20f, "the results board");   // parked in the yard: clocked out
            Assert.Contains("SHIFT COMPLETE\nYOU OWE $250\n", Screen);
            Assert.Contains("Trash Spill Called off / Fallen Tree Called off / Water Leak Called off / Cleanup Hauled Back $0 / Damage Invoice -$250", Screen);
            Assert.Contains("DAMAGE INVOICE\nDept. of Public Works  •  Billed to: THE CREW\nChainsaw work $250 / BILLED TO / ■ NEW GUY $250\n", Screen);
            Assert.Contains("CITY RATING: / “Please Return the Truck”", Screen);
        }

        [Theory]
        [InlineData("PLAY AGAIN", CS.TownScene, "WORK ORDER #0002")]
        [InlineData("MAIN MENU", CS.MenuScene, "[HOST GAME]")]
        public void TheResultsBoardsButtonsLeadToANewShiftOrTheTitleScreen(string button, string scene, string shown)
        {
            // Quick calls: three jobs, each called off in turn, then the shift ends.
            StartShift(workOrder: 2);
            for (int i = 0; i < 3; i++)
            {
                Until(ShiftState.IncidentActive);
                CallOff();
            }
            Until(ShiftState.ShiftComplete, 7f);
            Game.Play("click " + button);
            Game.Until(() => Screen.Contains(shown), 10f, shown);
            Assert.Equal(scene, SceneManager.GetActiveScene().name);
        }

        // The Trash Spill is a quick call: 100 points done, 40 in time (2 minutes), 30 for care; $10 a point.
        [Theory]
        [InlineData(10f, 0, 0, 1700)]
        [InlineData(180f, 0, 0, 1500)]      // half the target over: half the time bonus
        [InlineData(400f, 0, 0, 1300)]      // twice the target or more: none
        [InlineData(10f, 1, 0, 1450)]       // an item lost costs 25 care points
        [InlineData(10f, 2, 0, 1400)]       // never below none
        [InlineData(10f, 0, 500, 1200)]     // damage comes off the take-home
        public void AJobPaysCompletionTimeAndCareAndTheTakeHomeLosesTheDamage(float took, int lost, int damage, int takeHome)
        {
            StartShift(workOrder: 1);
            Until(ShiftState.IncidentActive);
            var spill = (TrashIncident)SM.Active;
            // Backdates the start by `took` seconds; every bag is then collected in one frame, so
            // the job takes exactly that long.
            SM.IncidentStart.Value = SM.Now - took;
            for (int i = 0; i < lost; i++) SM.ServerObjectiveItemLost();
            SM.AddDamage(DamageKind.Bench, damage);
            foreach (var bag in Grabbable.All.Where(g => g.Kind == GrabKind.Trash && g.IsObjective).ToList()) spill.ServerCollect(bag);
            Until(ShiftState.IncidentComplete, 1f);
            Assert.Equal(takeHome, SM.TakeHome);
            // The board shows gross wages, before damage comes off.
            Assert.Contains("+" + ShiftManager.Money(SM.GrossPay) + " WAGES", Screen);
        }

        // The cap is $10,000 a call, $40,000 at least; dispatch warns at 70% of it.
        [Theory]
        [InlineData(0, 27999, false, false)]
        [InlineData(0, 28000, true, false)]
        [InlineData(0, 40000, false, true)]
        [InlineData(3, 40000, false, false)]     // every demo call: 7 calls, $70,000
        [InlineData(2, 100000, false, false)]    // quick calls: the day job writes nobody up
        public void DamageIsWarnedOfAt70PercentOfTheCapAndWrittenUpAtIt(int workOrder, int damage, bool warned, bool writtenUp)
        {
            StartShift(workOrder);
            Until(ShiftState.IncidentActive);
            SM.AddDamage(DamageKind.Bench, damage);
            // Half a second for the warning to reach the screen.
            Game.Run(0.5f);
            // Seven calls make a $70,000 cap, so $40,000 is below its $49,000 warning.
            Assert.Equal(warned, Screen.Contains("the supervisor is reading your damage report. At " + ShiftManager.Money(SM.DamageCap) + " it's a write-up."));
            Assert.Equal(writtenUp ? ShiftState.ShiftComplete : ShiftState.IncidentActive, SM.State.Value);
        }

        [Fact]
        public void AWriteUpEndsTheJobAndTheShiftWithALetterNamingTheDearestItem()
        {
            StartShift();
            Until(ShiftState.IncidentActive);
            IncidentBase job = SM.Active;
            SM.AddDamage(DamageKind.Streetlight);
            // $40,000 on top of the streetlight is $41,200, past the $40,000 cap; the letter names
            // the streetlight.
            SM.AddDamage(DamageKind.Dents, 40000);
            Game.Run(0.5f);
            Assert.Equal(WriteUpReason.Damage, SM.WrittenUp.Value);
            Assert.False(job.Running.Value);
            Assert.Equal(ShiftState.ShiftComplete, SM.State.Value);
            Assert.Contains("NOTICE OF DISCIPLINARY ACTION / Crew 12 is relieved of duty, effective immediately. / $41,200 in property damage, including one (1) streetlight.", Screen);
        }
    }
}
