/*
 * Builds the town's shift at run time out of plain primitives. Each call becomes a site object
 * with a NetworkObject, an incident or job component and a fresh IncidentDefinition, and is stored
 * in a 22-slot array at its given index. Jobs are set up as data: spawn specs for the props they
 * need, and ordered stages of tasks that point at tool targets, placement slots and trigger zones
 * built under the site. Build fills that array before the ShiftManager receives it, then adds
 * Chaos with its sun, and switches on every collected site only at the very end. Pickup prefabs
 * are cached by name across builds, while the site list and the array start fresh each Build.
 */
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec.Host
{
    public static partial class Scenes
    {
        // CS_Town's shift: the ShiftManager with its prefabs and the town's 22 calls, Chaos with the sun.
        static partial void BuildTownShift() => TownShift.Build();
    }

    /// <summary>What CS_Town holds for the shift, in code with blank art: the ShiftManager (break-room
    /// snacks, street food, Gary, the strays and the worker) and its Incidents, each call at its site
    /// with its IncidentDefinition, indexed as the code names them (0 Trash Spill, 1 Fallen Tree,
    /// 2 Water Leak, 7 couch, 8 dumpster, 13 hydrant, 20 sinkhole, 21 livestock; the demo's 5, 12 and
    /// 18 are the road sign, the graffiti and the storm drain). The yard's tool rack, and Chaos
    /// holding the sun.</summary>
    internal static class TownShift
    {
        /// <summary>
        /// Pickup prefabs by name; this is never cleared, so a second Build reuses each one that
        /// still exists. An entry whose object was destroyed tests false under Unity's object check
        /// and is built again.
        /// </summary>
        static readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();
        /// <summary>
        /// Every site object made during one Build, kept so all of them can be activated together
        /// once fully wired. Cleared at the start of each Build.
        /// </summary>
        static readonly List<GameObject> sites = new List<GameObject>();
        /// <summary>
        /// Indexed by the call number passed to each builder, and a new array each Build. Writing
        /// an index twice keeps only the later incident in the array, and an index of 22 or more
        /// throws.
        /// </summary>
        static IncidentBase[] incidents;

        /// <summary>
        /// Order matters here: the rack and all 22 calls are built before the ShiftManager, because
        /// it is handed the incidents array as filled at that point. Activation comes last, after
        /// every field on every site has been set.
        /// </summary>
        internal static void Build()
        {
            // Sites from an earlier Build are only dropped from the list here, not destroyed.
            sites.Clear();
            // One slot per call index 0 to 21 below. Every index is filled by exactly one builder.
            incidents = new IncidentBase[22];
            // The rack's hand tools are created at fixed yard positions and are not added to
            // sites, so the activation loop at the end of Build does not touch them.
            ToolRack();

            // Each builder takes its array index and the world position of its site. Every
            // position has y 0, so heights come only from the local offsets inside the builders.
            TrashSpill(0, new Vector3(21f, 0f, 26f));
            FallenTree(1, new Vector3(-82f, 0f, 33f));
            WaterLeak(2, new Vector3(-32f, 0f, 0f));
            Pothole(3, new Vector3(-60f, 0f, -10f));
            Bench(4, new Vector3(-20f, 0f, 40f));
            // The road sign stands just outside the gate, which is why it is the site nearest the
            // rack's x of about -140.
            RoadSign(5, new Vector3(-112f, 0f, -6f));   // just out of the yard gate
            Streetlight(6, new Vector3(-60f, 0f, 45f));
            Couch(7, new Vector3(-45f, 0f, -45f));
            Dumpster(8, new Vector3(50f, 0f, -30f));
            FallenPole(9, new Vector3(60f, 0f, 10f));
            // Painted and Haul are shared builders: one layout serves two calls each, with names,
            // text, icon and task label passed in.
            Painted(10, "Job_Crosswalk", new Vector3(-30f, 0f, -45f), "Faded Crosswalk", "School Street", "crosswalk", "STRIPES",
                "The crosswalk on School Street has faded to a suggestion. Roller's in the yard.", "Repaint the stripes");
            Flag(11, new Vector3(45f, 0f, 45f));
            Painted(12, "Job_Graffiti", new Vector3(-10f, 0f, -30f), "Graffiti", "Canal Walk", "spray", "TAGS",
                "Somebody tagged the underpass wall on Canal Walk. It's misspelled. Roll it out.", "Paint over the tags");
            Hydrant(13, new Vector3(-40f, 0f, -30f));
            Swing(14, new Vector3(-100f, 0f, 75f));
            Barriers(15, new Vector3(0f, 0f, 80f));
            // Haul names the prefab from the display text with its spaces removed, giving CS_Junk
            // here. The tag (junkbig) is what the delivery task counts.
            Haul(16, "Job_JunkPile", new Vector3(60f, 0f, 90f), "Illegal Dumping", "Quarry Lane", "junk", "junkbig", "Junk",
                "Someone dumped a garage's worth of junk on Quarry Lane. Truck it out.");
            // Here the display "Litter Bag" gives the prefab name CS_LitterBag, tagged litter.
            Haul(17, "Job_ParkLitter", new Vector3(-40f, 0f, 90f), "Park Litter", "Mall Green", "bag", "litter", "Litter Bag",
                "Concert in the park last night. The park did not enjoy it. Bag it and bring it back.");
            StormDrain(18, new Vector3(30f, 0f, 0f));
            Shelter(19, new Vector3(90f, 0f, 20f));
            Sinkhole(20, new Vector3(-20f, 0f, 95f));
            Livestock(21, new Vector3(30f, 0f, 85f));

            // The manager sits at the origin with no yaw and holds only references, no geometry.
            var go = TownWorld.Inactive("ShiftManager", Vector3.zero, 0f);
            go.AddComponent<NetworkObject>();
            var sm = go.AddComponent<ShiftManager>();
            // The player and stray prefabs come from Scenes, while Gary and the food prefabs are
            // built here through the cache.
            sm.PlayerPrefab = Scenes.PlayerPrefab;
            sm.CatPrefabs = Scenes.CatPrefabs;
            sm.DogPrefabs = Scenes.DogPrefabs;
            // Gary() returns the cached cone when it still exists, so the eyes are added only the
            // first time it is built.
            sm.GaryPrefab = Gary();
            // Each snack prefab carries the effects passed as likely for it. All five food items
            // share the tag "snack".
            sm.SnackPrefabs = new[]
            {
                Snack("CS_Snack_Donut", "Donut", SnackEffect.Zoomies, SnackEffect.Hiccups),
                Snack("CS_Snack_EnergyDrink", "Energy Drink", SnackEffect.Burps, SnackEffect.Zoomies),
                Snack("CS_Snack_Burrito", "Burrito", SnackEffect.FoodComa, SnackEffect.Burps),
            };
            // Street food goes through the same Snack builder as the break-room food, so it gets
            // the same tag, size and mass.
            sm.StreetFoodPrefabs = new[]
            {
                Snack("CS_Food_Taco", "Taco", SnackEffect.Dizzy, SnackEffect.Burps),
                Snack("CS_Food_Pretzel", "Pretzel", SnackEffect.MoonLegs, SnackEffect.Bobblehead),
            };
            // The array is handed over after all 22 builders have run, so every slot holds an
            // incident from this Build.
            sm.Incidents = incidents;
            // Added to the site list so the final loop activates it together with the call sites.
            sites.Add(go);

            // Chaos, with the sun it lights the day by.
            var chaos = TownWorld.Inactive("Chaos", Vector3.zero, 0f);
            chaos.AddComponent<NetworkObject>();
            // The sun is a bare GameObject with a Light, not a primitive, so there is no mesh or
            // collider to strip. It is parented without keeping its world position, so its local
            // transform is what gets set next.
            var sun = new GameObject("Sun").AddComponent<Light>();
            sun.transform.SetParent(chaos.transform, false);
            // Tilted 50 degrees down about x and turned -30 degrees about y.
            sun.transform.rotation = Quaternion.Euler(50f, -30f, 0f);
            // Slightly above Unity's default light intensity of 1.
            sun.intensity = 1.2f;
            chaos.AddComponent<Chaos>().Sun = sun;
            sites.Add(chaos);

            // One pass activates every object collected in this Build: the 22 calls, the
            // ShiftManager and Chaos, 24 objects in all.
            foreach (var s in sites) s.SetActive(true);
        }

        // ---- The calls ----

        static void TrashSpill(int index, Vector3 at)
        {
            // The bags come from TownWorld's shared TrashBag prefab rather than from this file's
            // cache.
            var inc = Incident<TrashIncident>(index, "Incident_TrashSpill", at, 0f, JobCategory.Quick, "Trash Spill", "Mill Street", "trash",
                "Garbage truck hit a pothole on Mill Street and lost half its load. There's a skip on site. Fill it.",
                "Get every bag in the skip");
            inc.BagPrefabs = new[] { TownWorld.TrashBag };
            // The skip sits at local (5, 0, 6) from the spill centre.
            var skip = Child(inc, "Skip", new Vector3(5f, 0f, 6f), 0f);
            // The visible box is 3 by 1 by 2. It is raised 0.5 so that its base rests on the
            // ground.
            Shape(skip, PrimitiveType.Cube, new Vector3(0f, 0.5f, 0f), new Vector3(3f, 1f, 2f));
            // The trigger is a little larger than the box (3.2 by 2.5 by 2.2) and centred at 1.25.
            // It therefore spans from the ground up to 2.5, covering bags that rest on or above
            // the rim.
            var zone = Zone(skip, "SkipZone", new Vector3(0f, 1.25f, 0f), new Vector3(3.2f, 2.5f, 2.2f));
            // The CollectionZone goes on the same object as the trigger collider.
            zone.gameObject.AddComponent<CollectionZone>();
        }

        static void FallenTree(int index, Vector3 at)
        {
            // Faced east, the trunk lies across the north-south road.
            var inc = Incident<TreeIncident>(index, "Incident_FallenTree", at, 90f, JobCategory.Standard, "Fallen Tree", "Oak Avenue", "tree",
                "A tree came down across Oak Avenue. Nobody's hurt, except the tree. Bring the chainsaw.",
                "Saw the tree up", "Get the logs off the road");
            // Built with CreatePrimitive directly rather than Shape, so the trunk keeps its
            // collider. It starts inactive, and the incident holds it as Trunk.
            var trunk = GameObject.CreatePrimitive(PrimitiveType.Cube);
            trunk.name = "Trunk";
            trunk.transform.SetParent(inc.transform, false);
            trunk.transform.localPosition = new Vector3(0f, 0.4f, 0f);
            // The trunk is ten units long on its local z axis.
            trunk.transform.localScale = new Vector3(0.8f, 0.8f, 10f);
            trunk.SetActive(false);
            inc.Trunk = trunk;
            // The cut points are children of the trunk, so the trunk's scale applies to their
            // offsets. A z of ±0.17 lands 1.7 units either side of centre along the trunk, and a y
            // of 0.6 sits 0.48 above its centre, just over the top face at 0.4. Each cut takes 2.5
            // s from within 2.5 units.
            inc.CutPoints = new[]
            {
                Target(trunk.transform, "CutPoint0", new Vector3(0f, 0.6f, -0.17f), ToolType.Chainsaw, "Saw through", "the trunk", 2.5f, 2.5f),
                Target(trunk.transform, "CutPoint1", new Vector3(0f, 0.6f, 0.17f), ToolType.Chainsaw, "Saw through", "the trunk", 2.5f, 2.5f),
            };
            // The trunk's scale stretches its children: the rings are kept round.
            foreach (var c in inc.CutPoints) c.Visual.localScale = new Vector3(0.6f, 0.6f, 0.05f);
            // This is a heavy log, so Item sets HalfLength to max(0.6, 3.2) / 2 = 1.6 and LongAxis
            // to forward, because z is the larger side.
            inc.LogPrefab = Item("CS_Log", GrabKind.Log, "log", "Log", new Vector3(0.6f, 0.6f, 3.2f), 60f, true);
            // The road trigger is 14 by 3 by 16 and lifted 1.5, so its floor is at ground level.
            inc.Road = Zone(inc, "Road", new Vector3(0f, 1.5f, 0f), new Vector3(14f, 3f, 16f));
        }

        static void WaterLeak(int index, Vector3 at)
        {
            var inc = Incident<WaterIncident>(index, "Incident_WaterLeak", at, 0f, JobCategory.Standard, "Water Leak", "Fountain Street", "drop",
                "Burst main on Fountain Street. It's a geyser. The tourists love it. We don't. Wrench, clamp, broom.",
                "Shut off the water", "Clamp the pipe", "Sweep the puddles");
            // An art-only stub of pipe at the centre, with no collider.
            Shape(inc, PrimitiveType.Cylinder, new Vector3(0f, 0.15f, 0f), new Vector3(0.3f, 0.6f, 0.3f));
            // The valve sits off the pipe at (-1.5, 0.5, 1). It takes 2 s with the wrench from
            // within 2.5 units.
            inc.Valve = Target(inc.transform, "Valve", new Vector3(-1.5f, 0.5f, 1f), ToolType.Wrench, "Shut off", "the valve", 2f, 2.5f);
            // HideOnDone points at the valve's own marker, the same object that its Visual belongs
            // to.
            inc.Valve.HideOnDone = inc.Valve.Visual.gameObject;
            // The clamp also needs the wrench, but it takes 2.5 s instead of 2.
            inc.Repair = Target(inc.transform, "Repair", new Vector3(0f, 0.3f, 0f), ToolType.Wrench, "Clamp", "the pipe", 2.5f, 2.5f);
            // Three puddles around the burst, each built by Puddle below.
            inc.Puddles = new[]
            {
                Puddle(inc.transform, "Puddle0", new Vector3(2f, 0.05f, -1f)),
                Puddle(inc.transform, "Puddle1", new Vector3(-1f, 0.05f, -2.5f)),
                Puddle(inc.transform, "Puddle2", new Vector3(1f, 0.05f, 3f)),
            };
            // Both particle systems are added with no settings changed here. They sit on children
            // at 0.3 and 1.5 above the centre.
            inc.Geyser = Child(inc, "Geyser", new Vector3(0f, 0.3f, 0f), 0f).gameObject.AddComponent<ParticleSystem>();
            inc.Mist = Child(inc, "Mist", new Vector3(0f, 1.5f, 0f), 0f).gameObject.AddComponent<ParticleSystem>();
            // Built through the cache and handed to the incident as ClampPrefab.
            inc.ClampPrefab = Item("CS_PipeClamp", GrabKind.Prop, "clamp", "Pipe Clamp", new Vector3(0.35f, 0.2f, 0.35f), 2f);
        }

        /// <summary>
        /// A broom target that takes 1.5 s from within 2 units and hides its marker once swept.
        /// </summary>
        static ToolTarget Puddle(Transform parent, string name, Vector3 local)
        {
            var t = Target(parent, name, local, ToolType.Broom, "Sweep", "the puddle", 1.5f, 2f);
            // The 0.4 cube marker is rescaled to 1.6 by 0.02 by 1.6, a flat pad on the ground.
            t.Visual.localScale = new Vector3(1.6f, 0.02f, 1.6f);
            t.HideVisualWhenDone = true;
            return t;
        }

        static void RoadSign(int index, Vector3 at)
        {
            var job = Job<JobIncident>(index, "Job_RoadSign", at, 0f, JobCategory.Quick, "Knocked-Over Sign", "Ferry Road", "stop",
                "The stop sign on Ferry Road is lying down on the job. Stand it back up and bolt it.",
                "Stand the sign up", "Bolt it down");
            // The post slot sits at the site origin and snaps the sign into place when filled.
            var slot = Slot(job, "SignPost", Vector3.zero, 0f, "sign", true);
            // Only this slot in the file sets Symmetric to false.
            slot.Symmetric = false;
            // The bolt target is 0.6 up and 0.4 along z from the post.
            var bolts = Target(job.transform, "Bolts", new Vector3(0f, 0.6f, 0.4f), ToolType.Wrench, "Tighten", "the bolts", 2f, 2.5f);
            // One stop sign spawns tipped at SignDown. It counts as an objective, since that is
            // Spawn's default.
            job.Spawns = new[] { Spawn(Item("CS_StopSign", GrabKind.Prop, "sign", "Stop Sign", new Vector3(0.7f, 2.2f, 0.15f), 12f), 1, Child(job, "SignDown", new Vector3(2f, 0.4f, 1.5f), 0f), tipped: true) };
            // Two stages, in the same order as the checklist rows: place the sign, then bolt it.
            job.Stages = new[]
            {
                Stage("Stand the stop sign back up on its post.", Place("SIGN", slot)),
                Stage("Bolt it down with the wrench.", Work("BOLTS", bolts)),
            };
        }

        /// <summary>
        /// The radio text and a single checklist row are passed straight through to Job.
        /// </summary>
        static void Painted(int index, string name, Vector3 at, string title, string street, string icon, string label, string radio, string row)
        {
            var job = Job<JobIncident>(index, name, at, 0f, JobCategory.Quick, title, street, icon, radio, row);
            // The wall keeps its collider. It is 7 wide, 3 high and 0.4 thick, and its base is on
            // the ground because it is centred at 1.5.
            var wall = GameObject.CreatePrimitive(PrimitiveType.Cube);
            wall.name = "Wall";
            wall.transform.SetParent(job.transform, false);
            wall.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            wall.transform.localScale = new Vector3(7f, 3f, 0.4f);
            // The marks only show while the call runs.
            var marks = Child(job, "Marks", Vector3.zero, 0f).gameObject;
            var spots = new ToolTarget[3];
            for (int i = 0; i < 3; i++)
            {
                // The marks step 2 units along x, so i = 0, 1, 2 gives x = -2, 0, 2. A z of -0.3
                // puts them just in front of the wall face at -0.2.
                spots[i] = Target(marks.transform, "Mark" + i, new Vector3(-2f + 2f * i, 1.4f, -0.3f), ToolType.Roller, "Paint over", "the mark", 2f, 2.5f);
                // Each marker becomes a 1.4 by 1 by 0.05 panel against the wall, and it hides once
                // painted.
                spots[i].Visual.localScale = new Vector3(1.4f, 1f, 0.05f);
                spots[i].HideVisualWhenDone = true;
            }
            // The job shows the Marks parent while it runs, not each mark on its own.
            job.ShowWhileRunning = new[] { marks };
            // A single stage whose one task needs all three marks, counted under the label passed
            // in.
            job.Stages = new[] { Stage("Roll paint over every mark.", Work(label, spots)) };
        }

        static void Hydrant(int index, Vector3 at)
        {
            var job = Job<HydrantJob>(index, "Job_Hydrant", at, 0f, JobCategory.Standard, "Hydrant Flush", "Harbor Street", "hydrant",
                "Hydrant on Harbor Street is due its flush. Open it, hose the drain, close it. Close it slowly.",
                "Open the hydrant", "Flush the drain", "Close the hydrant");
            // The body keeps its collider. It is a cylinder 0.9 tall (the primitive's height of 2
            // times 0.45) standing on the ground.
            var body = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            body.name = "Hydrant";
            body.transform.SetParent(job.transform, false);
            body.transform.localPosition = new Vector3(0f, 0.45f, 0f);
            body.transform.localScale = new Vector3(0.4f, 0.45f, 0.4f);
            // Opening and closing are two separate wrench targets on opposite sides, at x 0.4 and
            // -0.4. Each takes 1.5 s.
            job.OpenValve = Target(job.transform, "OpenValve", new Vector3(0.4f, 0.8f, 0f), ToolType.Wrench, "Open", "the hydrant", 1.5f, 2.5f);
            job.CloseValve = Target(job.transform, "CloseValve", new Vector3(-0.4f, 0.8f, 0f), ToolType.Wrench, "Close", "the hydrant", 1.5f, 2.5f);
            job.Outlet = Child(job, "Outlet", new Vector3(0f, 0.5f, 0.4f), 0f);
            // The drain is 5 units out along z from the hydrant.
            job.DrainPoint = Child(job, "DrainPoint", new Vector3(0f, 0f, 5f), 0f);
            // The duration is copied from the job's FlushSeconds at build time, with the Hands
            // tool and a range of 0.
            job.FlushMeter = Target(job.transform, "FlushMeter", new Vector3(0f, 0.05f, 5f), ToolType.Hands, "Flush", "the drain", job.FlushSeconds, 0f);
            // The jet spans z 0.4 to 4.8 (centre 2.6, length 4.4), from the outlet to just short
            // of the drain. It starts hidden.
            var jet = Shape(job, PrimitiveType.Cube, new Vector3(0f, 0.5f, 2.6f), new Vector3(0.2f, 0.2f, 4.4f));
            jet.name = "Jet";
            jet.SetActive(false);
            // The hose counts as an objective. The grate spawns on the drain point and does not
            // count (objective: false).
            job.Spawns = new[]
            {
                Spawn(Item("CS_FireHose", GrabKind.Prop, "hose", "Fire Hose", new Vector3(0.25f, 0.25f, 0.8f), 5f), 1, Child(job, "HoseSpot", new Vector3(1.2f, 0.4f, 1f), 0f)),
                Spawn(Item("CS_Grate", GrabKind.Prop, "grate", "Drain Grate", new Vector3(0.6f, 0.08f, 0.6f), 15f), 1, job.DrainPoint, objective: false),
            };
            job.Stages = new[]
            {
                Stage("Open the hydrant with the wrench.", Work("HYDRANT", job.OpenValve)),
                Stage("Hold the hose on the drain until the flush is done.", Work("FLUSH", job.FlushMeter)),
                Stage("Close the hydrant. Gently: in stages.", Work("HYDRANT", job.CloseValve)),
            };
            // Index 1 is the flush stage, so the jet is tied to that stage alone.
            job.Stages[1].ShowDuring = new[] { jet };
        }

        static void StormDrain(int index, Vector3 at)
        {
            var job = Job<DrainJob>(index, "Job_StormDrain", at, 0f, JobCategory.Standard, "Blocked Storm Drain", "Lower Street", "drain",
                "Storm drain on Lower Street is blocked and the street's a pond. Fish it out with the hook.",
                "Fish out the junk", "Load it on the truck");
            // The hook target is 0.1 above the drain centre and takes 1.5 s.
            job.Hook = Target(job.transform, "Hook", new Vector3(0f, 0.1f, 0f), ToolType.Hook, "Fish in", "the drain", 1.5f, 2.5f);
            // The drain trigger is 1.6 by 1 by 1.6 and centred at 0.3, so it spans y from -0.2 to
            // 0.8.
            job.DrainZone = Zone(job, "DrainZone", new Vector3(0f, 0.3f, 0f), new Vector3(1.6f, 1f, 1.6f));
            // JunkOut sits 3 units along x and is turned 90 degrees.
            job.JunkOut = Child(job, "JunkOut", new Vector3(3f, 0f, 0f), 90f);
            job.JunkPrefab = Item("CS_DrainJunk", GrabKind.Prop, "junk", "Junk", new Vector3(0.5f, 0.3f, 0.4f), 3f);
            // The flooded street is an art-only slab, 8 by 0.04 by 8. It starts inactive and is
            // held by the job as Puddle.
            job.Puddle = Shape(job, PrimitiveType.Cube, new Vector3(0f, 0.02f, 0f), new Vector3(8f, 0.04f, 8f));
            job.Puddle.name = "Puddle";
            job.Puddle.SetActive(false);
            // The clear stage's count is read from job.Junk here. The second stage then wants the
            // same junk tag in the truck bed.
            job.Stages = new[]
            {
                Stage("Fish the junk out of the drain with the grabber hook.", new JobTask { Kind = TaskKind.Clear, Label = "JUNK", Tag = "junk", Required = job.Junk, Zones = new[] { job.DrainZone } }),
                Stage("Load the junk on the truck.", new JobTask { Kind = TaskKind.Deliver, Label = "IN THE TRUCK", Tag = "junk", TruckBed = true }),
            };
        }

        // Outside the demo: a plain working form of each.

        static void Pothole(int index, Vector3 at)
        {
            var job = Job<PotholeJob>(index, "Job_Pothole", at, 0f, JobCategory.Quick, "Pothole", "Market Street", "pothole",
                "Pothole on Market Street ate a scooter. Cone it off and tamp it flat.", "Cone it off", "Tamp it flat");
            // Two cone slots 3 units apart, at x ±1.5, matching the two cones spawned next.
            var cones = new[] { Slot(job, "Cone0", new Vector3(-1.5f, 0f, 0f), 0f, "cone"), Slot(job, "Cone1", new Vector3(1.5f, 0f, 0f), 0f, "cone") };
            // This is built as a SpawnSpec directly because it needs InTruckBed and DespawnOnEnd,
            // which the Spawn helper does not set. No At position is given.
            job.Spawns = new[] { new SpawnSpec { Prefab = Item("CS_JobCone", GrabKind.Cone, "cone", "Traffic Cone", new Vector3(0.4f, 0.7f, 0.4f), 2f), Count = 2, InTruckBed = true, Objective = true, DespawnOnEnd = true } };
            // The tamp target for the second stage is created inline at the site origin.
            job.Stages = new[]
            {
                Stage("Cone off the pothole.", Place("CONES", cones)),
                Stage("Tamp the patch flat.", Work("PATCH", Target(job.transform, "Patch", Vector3.zero, ToolType.Tamper, "Tamp", "the patch", 3f, 2f))),
            };
        }

        static void Bench(int index, Vector3 at)
        {
            var job = Job<JobIncident>(index, "Job_ParkBench", at, 0f, JobCategory.Quick, "Broken Bench", "Elm Park", "bench",
                "Bench in Elm Park gave out under a pigeon. A big pigeon. New bench is on site.", "Set the new bench");
            // A heavy bench: HalfLength is max(0.6, 2) / 2 = 1, along forward. It drops 3 units
            // along x from its mark.
            job.Spawns = new[] { Spawn(Item("CS_Bench", GrabKind.Heavy, "bench", "Bench", new Vector3(0.6f, 0.9f, 2f), 40f, true), 1, Child(job, "BenchDrop", new Vector3(3f, 0.5f, 0f), 0f)) };
            // The slot sits at the site origin and does not snap, since snap defaults to false.
            job.Stages = new[] { Stage("Set the new bench on its mark.", Place("BENCH", Slot(job, "BenchSpot", Vector3.zero, 0f, "bench"))) };
        }

        static void Streetlight(int index, Vector3 at)
        {
            // This is a major call, so TargetTime is 60 + 60 × 3 = 240, with rewards of 300, 120
            // and 90.
            var job = Job<StreetlightJob>(index, "Job_Streetlight", at, 0f, JobCategory.Major, "Dead Streetlight", "Station Road", "bulb",
                "Streetlight's out on Station Road. Ladder, new lamp, and mind the breaker.",
                "Put the ladder up", "Take out the old lamp", "Fit the new lamp", "Power it back on");
            // The pole keeps its collider. It is a cylinder 6 tall (2 times 3) centred at 3, so it
            // stands on the ground.
            var pole = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            pole.name = "Pole";
            pole.transform.SetParent(job.transform, false);
            pole.transform.localPosition = new Vector3(0f, 3f, 0f);
            pole.transform.localScale = new Vector3(0.25f, 3f, 0.25f);
            // ClimbTop shares the ladder slot's x of 0.9 and its yaw of 270, and sits 3.2 up.
            job.ClimbTop = Child(job, "ClimbTop", new Vector3(0.9f, 3.2f, 0f), 270f);
            // A solid, non-trigger box under ClimbTop. A centre of -0.1 and a height of 0.2 put
            // its top face exactly at ClimbTop's height.
            var step = new GameObject("WorkStep").AddComponent<BoxCollider>();
            step.transform.SetParent(job.ClimbTop, false);
            step.center = new Vector3(0f, -0.1f, 0f);
            step.size = new Vector3(0.9f, 0.2f, 0.9f);
            // The lamp head is 5.6 up, and the old lamp target is placed on it.
            job.LampHead = Child(job, "LampHead", new Vector3(0.5f, 5.6f, 0f), 0f);
            job.OldLamp = Target(job.LampHead, "OldLamp", Vector3.zero, ToolType.Hands, "Unscrew", "the old lamp", 2f, 2.5f);
            // The climb takes 0.2 s from within 1.8 units. It is the only target in the file with
            // WhileHolding set.
            job.Climb = Target(job.transform, "Climb", new Vector3(0.9f, 1f, 0f), ToolType.Hands, "Climb", "the ladder", 0.2f, 1.8f);
            job.Climb.WhileHolding = true;
            // The breaker is on the far side of the pole, and only the last stage refers to it.
            job.Breaker = Target(job.transform, "Breaker", new Vector3(-1.5f, 1f, 0f), ToolType.Hands, "Switch off", "the breaker", 0.5f, 2f);
            // Matches ClimbTop's x and yaw, snaps when filled, and requires the exact rotation.
            var ladder = Slot(job, "LadderSpot", new Vector3(0.9f, 0f, 0f), 270f, "ladder", true);
            ladder.ExactRotation = true;
            // A heavy ladder, so HalfLength is 1.75 along forward, from its 3.5 length.
            job.Spawns = new[]
            {
                Spawn(Item("CS_Ladder", GrabKind.Heavy, "ladder", "Ladder", new Vector3(0.5f, 0.15f, 3.5f), 20f, true), 1, Child(job, "LadderDrop", new Vector3(3f, 0.4f, 0f), 0f)),
                Spawn(Item("CS_Bulb", GrabKind.Prop, "bulb", "New Lamp", new Vector3(0.3f, 0.3f, 0.3f), 1f), 1, Child(job, "BulbDrop", new Vector3(2f, 0.4f, 1.5f), 0f)),
            };
            // LampZone is centred at 4.7 and 2 tall, so it spans 3.7 to 5.7 and reaches the lamp
            // head at 5.6. The bulb is consumed when delivered, and only the power task sets
            // LiveEarly.
            job.Stages = new[]
            {
                Stage("Stand the ladder against the pole.", Place("LADDER", ladder)),
                Stage("Climb up and take the old lamp out. Is the power off?", Work("OLD LAMP", job.OldLamp)),
                Stage("Carry the new lamp up and fit it.", new JobTask { Kind = TaskKind.Deliver, Label = "NEW LAMP", Tag = "bulb", Consume = true, Zones = new[] { Zone(job, "LampZone", new Vector3(0.9f, 4.7f, 0f), new Vector3(1.6f, 2f, 1.6f)) } }),
                Stage("Switch the power back on.", new JobTask { Kind = TaskKind.Targets, Label = "POWER", Targets = new[] { job.Breaker }, LiveEarly = true }),
            };
        }

        static void Couch(int index, Vector3 at)
        {
            var job = Job<CouchJob>(index, "Job_Couch", at, 0f, JobCategory.Standard, "Dumped Couch", "Birch Lane", "couch",
                "Somebody left a couch on Birch Lane with a sign saying FREE. Nobody wanted it. Bring it in.",
                "Load the couch", "Strap it down");
            // The strap target stands 2 units along x, takes 2 s and has a range of 2.5.
            job.Strap = Target(job.transform, "Strap", new Vector3(2f, 1f, 0f), ToolType.Hands, "Strap down", "the couch", 2f, 2.5f);
            // The tag is read from job.CouchTag, so the prefab and the delivery task share the
            // same value. Because Item caches by name, a later Build keeps whatever tag the first
            // one gave.
            job.Spawns = new[] { new SpawnSpec { Prefab = Item("CS_Couch", GrabKind.Heavy, job.CouchTag, "Couch", new Vector3(0.9f, 0.8f, 2.1f), 45f, true), Count = 1, Objective = true, Haul = true } };
            // Loading the couch must come before strapping it.
            job.Stages = new[]
            {
                Stage("Get the couch into the truck bed.", new JobTask { Kind = TaskKind.Deliver, Label = "COUCH", Tag = job.CouchTag, TruckBed = true, Sticky = true }),
                Stage("Strap it down before you drive off.", Work("STRAP", job.Strap)),
            };
        }

        static void Dumpster(int index, Vector3 at)
        {
            var job = Job<DumpsterJob>(index, "Job_Dumpster", at, 0f, JobCategory.Standard, "Overflowing Dumpster", "Baker Street", "dumpster",
                "The dumpster behind the bakery on Baker Street is overflowing. Fill it properly and shut the lid.",
                "Bag it all in the bin", "Shut the lid");
            // The floor slab is art only. The Inside trigger has the same 3 by 1.6 footprint and,
            // centred at 0.7 and 1.2 high, spans 0.1 to 1.3.
            Shape(job, PrimitiveType.Cube, new Vector3(0f, 0.05f, 0f), new Vector3(3f, 0.1f, 1.6f));
            job.Inside = Zone(job, "Inside", new Vector3(0f, 0.7f, 0f), new Vector3(3f, 1.2f, 1.6f));
            // The lid closes in 0.1 s, from within 2.5 units.
            job.Lid = Target(job.transform, "Lid", new Vector3(0f, 1.5f, -1f), ToolType.Hands, "Close", "the lid", 0.1f, 2.5f);
            // Four bags scattered within 2 of a heap 3 units back along z from the dumpster.
            job.Spawns = new[] { Spawn(Item("CS_Rubbish", GrabKind.Trash, "rubbish", "Rubbish Bag", new Vector3(0.5f, 0.6f, 0.5f), 4f), 4, Child(job, "Heap", new Vector3(0f, 0.4f, -3f), 0f), scatter: 2f) };
            job.Stages = new[]
            {
                Stage("Get the rubbish into the dumpster.", new JobTask { Kind = TaskKind.Deliver, Label = "RUBBISH", Tag = "rubbish", Zones = new[] { job.Inside } }),
                Stage("Shut the lid. Check nobody's in there.", Work("LID", job.Lid)),
            };
        }

        static void FallenPole(int index, Vector3 at)
        {
            var job = Job<JobIncident>(index, "Job_FallenPole", at, 0f, JobCategory.Major, "Downed Pole", "Pier Road", "pole",
                "A utility pole came down on Pier Road. The pieces go in the painted safe zone.", "Clear the road");
            // The painted safe zone is art only and spans z 3.6 to 5.6. That lies wholly past the
            // road trigger's far edge at z 3, since the trigger is 8 by 2 by 6 centred on the
            // site, so chunks left on the paint are off the road.
            Shape(job, PrimitiveType.Cube, new Vector3(1.5f, 0.01f, 4.6f), new Vector3(3f, 0.02f, 2f)).name = "SafeZonePaint";
            var road = Zone(job, "Road", new Vector3(0f, 1f, 0f), new Vector3(8f, 2f, 6f));
            // Three chunks scatter from the site centre itself.
            job.Spawns = new[] { Spawn(Item("CS_PoleDebris", GrabKind.Prop, "poledebris", "Pole Chunk", new Vector3(0.4f, 0.4f, 1.2f), 8f), 3, job.transform, scatter: 2f) };
            // One Clear stage, tied to the road trigger alone.
            job.Stages = new[] { Stage("Get the pole debris off the road.", new JobTask { Kind = TaskKind.Clear, Label = "DEBRIS", Tag = "poledebris", Zones = new[] { road } }) };
        }

        static void Flag(int index, Vector3 at)
        {
            var job = Job<JobIncident>(index, "Job_Flagpole", at, 0f, JobCategory.Quick, "Flag Down", "Town Hall Plaza", "flag",
                "The flag at Town Hall is on the ground. The mayor noticed. Run it back up.", "Raise the flag");
            // The halyard target is made inline: 3 s with the hands, from within 2 units.
            job.Stages = new[] { Stage("Haul the flag back up the pole.", Work("FLAG", Target(job.transform, "Halyard", new Vector3(0f, 1f, 0f), ToolType.Hands, "Raise", "the flag", 3f, 2f))) };
        }

        static void Swing(int index, Vector3 at)
        {
            var job = Job<JobIncident>(index, "Job_Swing", at, 0f, JobCategory.Standard, "Broken Swing", "North Park", "swing",
                "A swing seat in North Park snapped. New seat is on site. Hang it.", "Hang the new seat");
            // The seat slot is 0.6 up, snaps when filled and requires the exact rotation.
            var seat = Slot(job, "SeatSpot", new Vector3(0f, 0.6f, 0f), 0f, "swing", true);
            seat.ExactRotation = true;
            job.Spawns = new[] { Spawn(Item("CS_SwingSeat", GrabKind.Prop, "swing", "Swing Seat", new Vector3(0.6f, 0.08f, 0.3f), 2f), 1, Child(job, "SeatDrop", new Vector3(2f, 0.4f, 0f), 0f)) };
            job.Stages = new[] { Stage("Hang the new seat.", Place("SEAT", seat)) };
        }

        static void Barriers(int index, Vector3 at)
        {
            var job = Job<JobIncident>(index, "Job_Barriers", at, 0f, JobCategory.Quick, "Barriers Down", "Mall Road", "barrier",
                "Wind knocked the barriers over on Mall Road. Stand them up.", "Stand the barriers up");
            // Three barriers spawn tipped, scattered within 3 of the site centre. The Upright task
            // counts the barrier tag and has no zone.
            job.Spawns = new[] { Spawn(Item("CS_Barrier", GrabKind.Prop, "barrier", "Barrier", new Vector3(1.5f, 1f, 0.3f), 10f), 3, job.transform, scatter: 3f, tipped: true) };
            job.Stages = new[] { Stage("Stand every barrier back up.", new JobTask { Kind = TaskKind.Upright, Label = "BARRIERS", Tag = "barrier" }) };
        }

        static void Haul(int index, string name, Vector3 at, string title, string street, string icon, string tag, string display, string radio)
        {
            // The checklist row is fixed, while the radio text is passed in.
            var job = Job<JobIncident>(index, name, at, 0f, JobCategory.Standard, title, street, icon, radio, "Load it on the truck");
            // Four items of 0.7 by 0.6 by 0.7 with mass 8, scattered 3 around the site and marked
            // Haul.
            job.Spawns = new[] { new SpawnSpec { Prefab = Item("CS_" + display.Replace(" ", ""), GrabKind.Prop, tag, display, new Vector3(0.7f, 0.6f, 0.7f), 8f), Count = 4, At = job.transform, Scatter = 3f, Objective = true, Haul = true } };
            job.Stages = new[] { Stage("Load it all on the truck.", new JobTask { Kind = TaskKind.Deliver, Label = "LOADED", Tag = tag, TruckBed = true, Sticky = true }) };
        }

        static void Shelter(int index, Vector3 at)
        {
            var job = Job<JobIncident>(index, "Job_BusShelter", at, 0f, JobCategory.Quick, "Smashed Bus Shelter", "Seafront", "park",
                "Bus shelter on the Seafront is all over the pavement. Sweep up the glass.", "Sweep up the glass");
            var glass = new ToolTarget[2];
            for (int i = 0; i < 2; i++)
            {
                // Two sweeps, at x -1 and 1, each 1.5 s from within 2 units, hidden once done.
                glass[i] = Target(job.transform, "Glass" + i, new Vector3(-1f + 2f * i, 0.05f, 0f), ToolType.Broom, "Sweep", "the glass", 1.5f, 2f);
                glass[i].HideVisualWhenDone = true;
            }
            job.Stages = new[] { Stage("Sweep the glass off the pavement.", Work("GLASS", glass)) };
        }

        static void Sinkhole(int index, Vector3 at)
        {
            var job = Job<SinkholeJob>(index, "Job_Sinkhole", at, 0f, JobCategory.Major, "Sinkhole", "Chapel Street", "sinkhole",
                "There's a sinkhole on Chapel Street. It took a mailbox. Clear it, pump it, fill it, tamp it.",
                "Clear the pit", "Pump it dry", "Fill it with gravel", "Tamp it down");
            // The ground is one flat slab here: the pit is marked on it, its floor at street level.
            job.Hole = Zone(job, "Hole", new Vector3(0f, 0.5f, 0f), new Vector3(3f, 2f, 3f));
            // -0.5 is the bottom of the Hole trigger (centre 0.5, height 2, so it spans -0.5 to
            // 1.5).
            job.FloorY = -0.5f;
            // Fill is a flat 3 by 3 art sheet at ground level, with the same footprint as the
            // hole.
            job.Fill = Shape(job, PrimitiveType.Cube, Vector3.zero, new Vector3(3f, 0.02f, 3f)).transform;
            job.Fill.name = "Fill";
            job.Pump = Target(job.transform, "Pump", new Vector3(2.2f, 0.8f, 0f), ToolType.Hands, "Pump out", "the pit", 3f, 2f);
            // The gravel count is job.FillBags, the same value the fill task below requires, so
            // the number spawned matches the number asked for.
            job.Spawns = new[]
            {
                Spawn(Item("CS_SinkDebris", GrabKind.Prop, "sinkdebris", "Broken Mailbox", new Vector3(0.5f, 0.9f, 0.5f), 8f), 2, job.transform, scatter: 0.8f),
                Spawn(Item("CS_Gravel", GrabKind.Prop, "gravel", "Gravel Bag", new Vector3(0.5f, 0.3f, 0.7f), 12f), job.FillBags, Child(job, "GravelDrop", new Vector3(-4f, 0.4f, 0f), 0f), scatter: 1.5f),
            };
            // Four stages, in checklist order: clear, pump, fill, tamp.
            job.Stages = new[]
            {
                Stage("Get the junk out of the pit.", new JobTask { Kind = TaskKind.Clear, Label = "JUNK", Tag = "sinkdebris", Zones = new[] { job.Hole } }),
                Stage("Pump the water out.", Work("PUMP", job.Pump)),
                Stage("Fill the pit with gravel.", new JobTask { Kind = TaskKind.Deliver, Label = "GRAVEL", Tag = "gravel", Required = job.FillBags, Consume = true, Zones = new[] { job.Hole } }),
                Stage("Tamp it down.", Work("TAMP", Target(job.transform, "Tamp", new Vector3(0f, 0.1f, 0f), ToolType.Tamper, "Tamp", "the fill", 3f, 2.5f))),
            };
        }

        static void Livestock(int index, Vector3 at)
        {
            var job = Job<LivestockJob>(index, "Job_Livestock", at, 0f, JobCategory.Major, "Escaped Livestock", "Farm Road", "sheep",
                "The petting farm's gate blew open. The sheep are touring the north side. Round them up.", "Pen the animals");
            // The pen is 8 by 2 by 8, centred 6 along x. The sheep drop at -6 with a scatter of 5,
            // so they start about 12 units from the pen centre.
            job.Pen = Zone(job, "Pen", new Vector3(6f, 1f, 0f), new Vector3(8f, 2f, 8f));
            job.Spawns = new[] { Spawn(Item("CS_Sheep", GrabKind.Prop, "animal", "Sheep", new Vector3(0.5f, 0.7f, 0.9f), 25f), 3, Child(job, "Loose", new Vector3(-6f, 0.5f, 0f), 0f), scatter: 5f) };
            job.Stages = new[] { Stage("Get every animal into the pen.", new JobTask { Kind = TaskKind.Deliver, Label = "IN THE PEN", Tag = "animal", Zones = new[] { job.Pen }, Sticky = true }) };
        }

        // ---- The yard ----

        // The tools the calls need, on a rack by the break room.
        static void ToolRack()
        {
            (ToolType type, string tag, string display, Vector3 size)[] tools =
            {
                (ToolType.Chainsaw, "chainsaw", "Chainsaw", new Vector3(0.25f, 0.3f, 0.9f)),
                (ToolType.Wrench, "wrench", "Wrench", new Vector3(0.1f, 0.05f, 0.5f)),
                (ToolType.Broom, "broom", "Broom", new Vector3(0.1f, 0.1f, 1.4f)),
                (ToolType.Hook, "hook", "Grabber Hook", new Vector3(0.08f, 0.08f, 1.6f)),
                (ToolType.Roller, "roller", "Paint Roller", new Vector3(0.3f, 0.1f, 1.2f)),
                (ToolType.Tamper, "tamper", "Tamper", new Vector3(0.3f, 0.3f, 1.3f)),
            };
            // Six tools side by side, 1.2 apart from x -143, so the last one, the tamper, lands at
            // -137.
            for (int i = 0; i < tools.Length; i++)
            {
                // These are scene pickups made fresh each Build, not cached prefabs.
                var go = TownWorld.Pickup("CS_" + tools[i].display.Replace(" ", ""), GrabKind.Tool, tools[i].tag, tools[i].display,
                    new Vector3(-143f + 1.2f * i, 0.4f, -44f), tools[i].size, 5f, null);
                go.AddComponent<Tool>().Type = tools[i].type;
            }
            // The power washer and its motor: prefabs only (no call here needs them; the autotest spawns them).
            bool built = prefabs.TryGetValue("CS_PowerWasher", out var have) && have;
            var washer = Item("CS_PowerWasher", GrabKind.Tool, "washer", "Power Washer", new Vector3(0.15f, 0.25f, 0.9f), 4f);
            if (!built) washer.AddComponent<Tool>().Type = ToolType.Washer;
            // The prefab is named from WasherHose.MotorName, so its name and that constant match.
            Item(WasherHose.MotorName, GrabKind.Prop, "washermotor", "Washer Motor", new Vector3(0.6f, 0.5f, 0.5f), 25f);
        }

        // ---- Small builders ----

        static T Incident<T>(int index, string name, Vector3 at, float yaw, JobCategory category, string title, string street, string icon, string radio, params string[] checklist)
            where T : IncidentBase
        {
            // The site is created at the given position and yaw. A NetworkObject and the incident
            // component follow.
            var go = TownWorld.Inactive(name, at, yaw);
            go.AddComponent<NetworkObject>();
            var inc = go.AddComponent<T>();
            var def = ScriptableObject.CreateInstance<IncidentDefinition>();
            int size = (int)category + 1;   // quick 1, standard 2, major 3
            def.name = title;
            def.Title = title;
            def.Street = street;
            def.Category = category;
            // Worked example: a standard call (size 2) gets a TargetTime of 180 and rewards of
            // 200, 80 and 60.
            def.TargetTime = 60f + 60f * size;
            def.RewardCompletion = 100 * size;
            def.RewardTime = 40 * size;
            def.RewardCare = 30 * size;
            def.IconName = icon;
            def.RadioCopy = radio;
            def.Checklist = checklist;
            inc.Def = def;
            // Registers the incident in its slot and the site in the activation list.
            incidents[index] = inc;
            sites.Add(go);
            return inc;
        }

        static T Job<T>(int index, string name, Vector3 at, float yaw, JobCategory category, string title, string street, string icon, string radio, params string[] checklist)
            where T : JobIncident
        {
            var job = Incident<T>(index, name, at, yaw, category, title, street, icon, radio, checklist);
            // Jobs start with an empty spawn list, so a job that never sets Spawns (Flag, Shelter)
            // has an empty array rather than null.
            job.Spawns = new SpawnSpec[0];
            return job;
        }

        static JobStage Stage(string objective, params JobTask[] tasks) => new JobStage { Objective = objective, Tasks = tasks };
        /// <summary>
        /// Any number of targets go into one Targets task under a single label.
        /// </summary>
        static JobTask Work(string label, params ToolTarget[] targets) => new JobTask { Kind = TaskKind.Targets, Label = label, Targets = targets };
        static JobTask Place(string label, params PlacementSlot[] slots) => new JobTask { Kind = TaskKind.Place, Label = label, Slots = slots };

        /// <summary>
        /// Defaults: no scatter, upright, counted as an objective.
        /// </summary>
        static SpawnSpec Spawn(GameObject prefab, int count, Transform at, float scatter = 0f, bool tipped = false, bool objective = true) =>
            new SpawnSpec { Prefab = prefab, Count = count, At = at, Scatter = scatter, Tipped = tipped, Objective = objective };

        /// <summary>A pickup prefab, built once.</summary>
        static GameObject Item(string name, GrabKind kind, string tag, string display, Vector3 size, float mass, bool heavy = false)
        {
            // A live cached prefab is returned as is, so the size, mass and heavy settings of a
            // repeat call are not applied.
            if (prefabs.TryGetValue(name, out var have) && have) return have;
            // Made at the origin under TownWorld.Shelf.
            var go = TownWorld.Pickup(name, kind, tag, display, Vector3.zero, size, mass, TownWorld.Shelf);
            if (heavy)
            {
                var g = go.GetComponent<Grabbable>();
                g.Heavy = true;
                // HalfLength is half the longer horizontal side, with y ignored. On a tie,
                // LongAxis is forward.
                g.HalfLength = Mathf.Max(size.x, size.z) * 0.5f;
                g.LongAxis = size.z >= size.x ? Vector3.forward : Vector3.right;
            }
            // The cache stores whatever Scenes.Net returns, and that is what callers receive.
            return prefabs[name] = Scenes.Net(go);
        }

        /// <summary>Gary, the yard's cone with googly eyes on his front: a pupil rolls in each eye.</summary>
        static GameObject Gary()
        {
            // Checked before Item, which would fill the cache, so the eyes are added only on the
            // first build.
            bool built = prefabs.TryGetValue("CS_Gary", out var have) && have;
            var go = Item("CS_Gary", GrabKind.Cone, "gary", "Gary", new Vector3(0.45f, 0.75f, 0.45f), 2f);
            if (built) return go;
            var pupils = new Transform[2];
            for (int i = 0; i < 2; i++)
            {
                // The two eyes sit at x -0.22 and 0.22, flattened to 0.05 deep.
                var eye = Shape(go.transform, PrimitiveType.Sphere, new Vector3(i == 0 ? -0.22f : 0.22f, 0.25f, 0.52f), new Vector3(0.4f, 0.24f, 0.05f));
                // A local z of 0.5 is the eye sphere's front surface, since the primitive's radius
                // is 0.5.
                pupils[i] = Shape(eye.transform, PrimitiveType.Sphere, new Vector3(0f, 0f, 0.5f), new Vector3(0.45f, 0.45f, 0.5f)).transform;
            }
            go.AddComponent<GooglyEyes>().Pupils = pupils;
            return go;
        }

        static GameObject Snack(string name, string display, params SnackEffect[] likely)
        {
            bool built = prefabs.TryGetValue(name, out var have) && have;
            var go = Item(name, GrabKind.Prop, "snack", display, new Vector3(0.25f, 0.2f, 0.25f), 0.5f);
            // Likely is set only on a newly made prefab.
            if (!built) go.AddComponent<Snack>().Likely = likely;
            return go;
        }

        /// <summary>A worked spot: a ToolTarget with a small marker as its Visual.</summary>
        static ToolTarget Target(Transform parent, string name, Vector3 local, ToolType tool, string verb, string noun, float duration, float range)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = local;
            var t = go.AddComponent<ToolTarget>();
            t.RequiredTool = tool;
            t.Verb = verb;
            t.Noun = noun;
            t.Duration = duration;
            t.UseRange = range;
            // The marker is a 0.4 cube with no collider, and callers often rescale it.
            t.Visual = Shape(go.transform, PrimitiveType.Cube, Vector3.zero, new Vector3(0.4f, 0.4f, 0.4f)).transform;
            return t;
        }

        static BoxCollider Zone(Component site, string name, Vector3 local, Vector3 size)
        {
            // Zones go on the trigger layer.
            var go = new GameObject(name) { layer = CS.LayerTrigger };
            go.transform.SetParent(site.transform, false);
            go.transform.localPosition = local;
            var box = go.AddComponent<BoxCollider>();
            box.size = size;
            box.isTrigger = true;
            return box;
        }

        static PlacementSlot Slot(Component site, string name, Vector3 local, float yaw, string accept, bool snap = false)
        {
            // SnapOnFill is false unless the caller asks for it.
            var slot = Child(site, name, local, yaw).gameObject.AddComponent<PlacementSlot>();
            slot.AcceptTag = accept;
            slot.SnapOnFill = snap;
            return slot;
        }

        static Transform Child(Component parent, string name, Vector3 local, float yaw)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent.transform, false);
            t.localPosition = local;
            // The yaw turns only about the vertical axis.
            t.localRotation = Quaternion.Euler(0f, yaw, 0f);
            return t;
        }

        /// <summary>A blank primitive without its collider (art only).</summary>
        static GameObject Shape(Component parent, PrimitiveType type, Vector3 local, Vector3 size)
        {
            var go = GameObject.CreatePrimitive(type);
            // The collider is removed at once, so the returned object no longer carries it.
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = local;
            go.transform.localScale = size;
            return go;
        }
    }
}
