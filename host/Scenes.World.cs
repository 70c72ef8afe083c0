using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;

namespace PelmeTec.Host
{
    public static partial class Scenes
    {
        /// <summary>The worker ShiftManager gives every client, built once.</summary>
        internal static GameObject PlayerPrefab => TownWorld.Player;
        /// <summary>The strays ShiftManager scatters at shift start: three cats, three dogs.</summary>
        internal static GameObject[] CatPrefabs => TownWorld.Strays(false);
        internal static GameObject[] DogPrefabs => TownWorld.Strays(true);

        /// <summary>The NetworkManager's prefab list (NGO's prefab-list asset), shared by every menu's NetworkManager.</summary>
        internal static readonly NetworkPrefabs NetPrefabs = new NetworkPrefabs();

        /// <summary>Puts a shelf prefab on the NetworkManager's list, so the session may spawn it by name.</summary>
        internal static GameObject Net(GameObject prefab)
        {
            NetPrefabs.Add(new NetworkPrefab { Prefab = prefab });
            return prefab;
        }

        // CS_Town's world: ground and canal, the yard's spawn points, the truck, pickups, poles,
        // props, traffic, townsfolk and the truck's reset spots.
        static partial void BuildTownWorld() => TownWorld.Build();
    }

    /// <summary>What CS_Town's world and its prefabs hold, in code with blank art (primitive
    /// shapes), at the places the game's code names: the yard (LobbyFence.YardRect), the truck's
    /// home spot (-146, 0.3, -24) facing east, the demo line at z = 64.</summary>
    internal static class TownWorld
    {
        static GameObject shelf, player, bag;
        static GameObject[] cats, dogs;

        /// <summary>An inactive holder kept across loads: prefabs sit under it, so only their clones wake.</summary>
        internal static Transform Shelf
        {
            get
            {
                if (shelf) return shelf.transform;
                shelf = new GameObject("Prefabs");
                shelf.SetActive(false);
                Object.DontDestroyOnLoad(shelf);
                return shelf.transform;
            }
        }

        internal static void Build()
        {
            // The town's ground, split by a canal running north-south (3 m down to its bed, a bridge
            // over it), with its water surface.
            Slab("Ground", new Vector3(-70f, -0.5f, 25f), new Vector3(260f, 1f, 170f));
            Slab("CanalBed", new Vector3(64f, -3.5f, 25f), new Vector3(8f, 1f, 170f));
            Slab("EastBank", new Vector3(89f, -0.5f, 25f), new Vector3(42f, 1f, 170f));
            Slab("Bridge", new Vector3(64f, -0.5f, -30f), new Vector3(8f, 1f, 10f));   // off the canal's middle: open water there
            var canal = new GameObject("Canal").AddComponent<WaterVolume>();
            canal.Area = Rect.MinMaxRect(60f, -60f, 68f, 110f);
            var surface = Shape("CanalWater", PrimitiveType.Cube, null, new Vector3(64f, -1.4f, 25f), new Vector3(8f, 0.05f, 170f));
            surface.AddComponent<WaterDrift>();

            // Colour spawn points in the yard, facing the truck (SpawnPoints.Get(0) is also the break room).
            var spawns = Inactive("SpawnPoints", Vector3.zero, 0f);
            var sp = spawns.AddComponent<SpawnPoints>();
            sp.Points = new Transform[4];
            for (int i = 0; i < 4; i++) sp.Points[i] = Point(spawns.transform, "Spawn" + i, new Vector3(-134f + 3f * i, 0.05f, -40f), 0f);
            spawns.SetActive(true);

            Truck();

            // Loose things by the truck and the gate.
            for (int i = 0; i < 3; i++)
                Object.Instantiate(TrashBag, new Vector3(-152f + 1.5f * i, 0.05f, -28.5f - (i % 2)), Quaternion.identity).name = TrashBag.name;
            Pickup("CS_Cone", GrabKind.Cone, "cone", "Traffic Cone", new Vector3(-116f, 0.4f, -12f), new Vector3(0.4f, 0.7f, 0.4f), 2f, null);
            Pickup("CS_Cone", GrabKind.Cone, "cone", "Traffic Cone", new Vector3(-108f, 0.4f, -12f), new Vector3(0.4f, 0.7f, 0.4f), 2f, null);
            Pickup("CS_Box", GrabKind.Box, "box", "Box", new Vector3(-138f, 0.4f, -30f), new Vector3(0.6f, 0.5f, 0.6f), 3f, null);

            // Poles (the first stands on the truck's way east out of the yard) and townsfolk.
            var mayhem = Inactive("TownMayhem", Vector3.zero, 0f);
            mayhem.AddComponent<NetworkObject>();
            var town = mayhem.AddComponent<TownMayhem>();
            town.Poles = new[]
            {
                Pole(0, DamageKind.Streetlight, new Vector3(-86f, 0f, -24f), 8f),
                Pole(1, DamageKind.TrafficLight, new Vector3(-70f, 0f, -14f), 5f),
                Pole(2, DamageKind.StreetSign, new Vector3(-20f, 0f, 12f), 3f),
                Pole(3, DamageKind.ParkLight, new Vector3(30f, 0f, 30f), 5f),
            };
            town.Civilians = new[]
            {
                Civ("Townsperson Pat", "PAT", new Vector3(-66f, 0f, -28f), 270f, false),
                Civ("Townsperson Lou", "LOU", new Vector3(-22f, 0f, 4f), 180f, false),
                Civ("Walker Sam", "SAM", new Vector3(-82f, 0f, 0f), 0f, true),
            };
            mayhem.SetActive(true);

            // Street props (the strays are left by them, away from the yard).
            Prop("Bench", DamageKind.Bench, new Vector3(-55f, 0f, -35f), new Vector3(2f, 0.9f, 0.6f), 80f, 1f);
            Prop("TrashCan", DamageKind.TrashCan, new Vector3(-40f, 0f, 8f), new Vector3(0.6f, 1f, 0.6f), 20f, 0.4f);
            Prop("VendingMachine", DamageKind.VendingMachine, new Vector3(-5f, 0f, -5f), new Vector3(1f, 2f, 0.9f), 300f, 0.7f);
            Prop("FoodCart", DamageKind.FoodCart, new Vector3(40f, 0f, 20f), new Vector3(2f, 1.6f, 1.2f), 200f, 1.1f);
            Prop("Mailbox", DamageKind.Mailbox, new Vector3(-70f, 0f, 35f), new Vector3(0.5f, 1.2f, 0.5f), 40f, 0.35f);
            Prop("Planter", DamageKind.Planter, new Vector3(20f, 0f, -20f), new Vector3(1.2f, 0.8f, 1.2f), 150f, 0.7f);
            // Six strays need six props 30 m from the yard and 18 m from every job site: three more.
            Prop("ParkBench", DamageKind.Bench, new Vector3(-120f, 0f, 25f), new Vector3(2f, 0.9f, 0.6f), 80f, 1f);
            Prop("CornerCan", DamageKind.TrashCan, new Vector3(-5f, 0f, 20f), new Vector3(0.6f, 1f, 0.6f), 20f, 0.4f);
            Prop("BankPlanter", DamageKind.Planter, new Vector3(80f, 0f, -20f), new Vector3(1.2f, 0.8f, 1.2f), 150f, 0.7f);
            // Street food is scattered by food stands south of the demo's closed north side: six or more.
            Prop("TacoStand", DamageKind.Tacos, new Vector3(-65f, 0f, 5f), new Vector3(2f, 2.2f, 1.5f), 250f, 1.2f);
            Prop("NoodleBar", DamageKind.Noodles, new Vector3(0f, 0f, -30f), new Vector3(2f, 2.2f, 1.5f), 250f, 1.2f);
            Prop("Cafe", DamageKind.Cafe, new Vector3(0f, 0f, 35f), new Vector3(1.2f, 1f, 1.2f), 60f, 0.8f);
            Prop("PizzaCart", DamageKind.Pizza, new Vector3(35f, 0f, -15f), new Vector3(2f, 1.6f, 1.2f), 200f, 1.1f);
            Prop("DonutCart", DamageKind.Donuts, new Vector3(-55f, 0f, -25f), new Vector3(2f, 1.6f, 1.2f), 200f, 1.1f);

            // Road wear at the yard end of the street (blank art, flat on the road).
            var wear = new GameObject("RoadWear").transform;
            Shape("Manhole", PrimitiveType.Cylinder, wear, new Vector3(-112f, 0.01f, -26f), new Vector3(0.8f, 0.01f, 0.8f));
            Shape("Patch", PrimitiveType.Cube, wear, new Vector3(-116f, 0.01f, -28f), new Vector3(2f, 0.02f, 1.4f));
            Shape("Crack", PrimitiveType.Cube, wear, new Vector3(-109f, 0.01f, -29f), new Vector3(0.15f, 0.02f, 2.5f));

            Cinema(new Vector3(-50f, 0f, 20f));

            // The yard's seasonal decor: a set per holiday (blank), the current one shown.
            var decor = Inactive("HolidayDecor", new Vector3(-128f, 0f, -20f), 0f);
            var sets = new HolidayDecor.Entry[Holidays.Names.Length - 1];
            for (int i = 0; i < sets.Length; i++)
            {
                sets[i].Holiday = (Holiday)(i + 1);
                sets[i].Root = new GameObject("Decor_" + sets[i].Holiday);
                sets[i].Root.transform.SetParent(decor.transform, false);
            }
            decor.AddComponent<HolidayDecor>().Entries = sets;
            decor.SetActive(true);

            // Traffic: a downtown loop, and one round the Mega Mall on the north side (closed in the demo).
            Loop("Loop_Downtown", 11f, new[] { new Vector3(-76f, 0f, -50f), new Vector3(-76f, 0f, 50f), new Vector3(10f, 0f, 50f), new Vector3(10f, 0f, -50f) }, 0f, 120f);
            Loop("Loop_MegaMall", 9f, new[] { new Vector3(10f, 0f, 58f), new Vector3(10f, 0f, 100f), new Vector3(45f, 0f, 100f), new Vector3(45f, 0f, 58f) }, 20f);

            // Where a stuck truck is put back: the yard, the streets, the Mega Mall (north).
            var resets = new GameObject("ResetPoints");
            resets.AddComponent<ResetPoints>();
            Point(resets.transform, "Yard", new Vector3(-146f, 0.3f, -24f), 90f);
            Point(resets.transform, "Downtown", new Vector3(-80f, 0.3f, -5f), 0f);
            Point(resets.transform, "Square", new Vector3(-10f, 0.3f, 20f), 90f);
            Point(resets.transform, "MegaMall", new Vector3(25f, 0.3f, 80f), 0f);
        }

        /// <summary>The work truck, facing east in the yard: body and cab on the vehicle layer, the bed
        /// (a trigger the bed funnel sits on), driver's seat and door, wheel probes, a roof beacon.</summary>
        static void Truck()
        {
            var go = Inactive("WorkTruck", new Vector3(-146f, 0.3f, -24f), 90f);
            go.layer = CS.LayerVehicle;
            var body = go.AddComponent<Rigidbody>();
            body.mass = 1500f;
            go.AddComponent<NetworkObject>();
            var truck = go.AddComponent<WorkTruck>();
            truck.Body = body;
            Box(go.transform, "Chassis", new Vector3(0f, 0.65f, 0f), new Vector3(2.5f, 1.3f, 7f), CS.LayerVehicle);
            Box(go.transform, "Cab", new Vector3(0f, 2.1f, 2.2f), new Vector3(2.4f, 1.6f, 2.6f), CS.LayerVehicle);
            truck.BedZone = Box(go.transform, "BedZone", new Vector3(0f, 1.9f, -1.35f), new Vector3(2.3f, 1.2f, 4.3f), CS.LayerTrigger);
            truck.BedZone.isTrigger = true;
            truck.SeatPoint = Point(go.transform, "Seat", new Vector3(-0.5f, 1.6f, 2.2f), 0f);
            truck.ExitPoint = Point(go.transform, "DriverDoor", new Vector3(-2.6f, 0.05f, 2f), 0f);
            truck.WheelProbes = new Transform[4];
            for (int i = 0; i < 4; i++)
                truck.WheelProbes[i] = Point(go.transform, "Wheel" + i, new Vector3(i % 2 == 0 ? -1.1f : 1.1f, 0.1f, i < 2 ? 2.5f : -2.5f), 0f);
            var beacon = Shape("Beacon", PrimitiveType.Cube, go.transform, new Vector3(0f, 3f, 2.2f), new Vector3(0.8f, 0.2f, 0.3f));
            truck.BeaconRenderers = new[] { beacon.GetComponent<Renderer>() };
            go.SetActive(true);
        }

        /// <summary>The worker: a capsule controller with the motor, the networked brains, the
        /// interactor and animation, hands at HoldPoint, a blank body as the model.</summary>
        internal static GameObject Player
        {
            get
            {
                if (player) return player;
                player = new GameObject("CS_Player") { layer = CS.LayerPlayer };
                player.transform.SetParent(Shelf, false);
                var cc = player.AddComponent<CharacterController>();
                cc.height = 2f;
                cc.radius = 0.35f;
                cc.center = new Vector3(0f, 1f, 0f);
                player.AddComponent<NetworkObject>();
                var np = player.AddComponent<NetworkPlayer>();
                player.AddComponent<PlayerMotor>();
                player.AddComponent<PlayerInteractor>();
                player.AddComponent<PlayerAnimation>();
                player.AddComponent<ReachIK>();
                np.HoldPoint = Point(player.transform, "HoldPoint", new Vector3(0f, 1.1f, 0.45f), 0f);
                // One body per model variant (0 man, 1 woman, then a body per costume that has one, in Costumes order).
                var bodies = new List<Transform> { Body("Worker_Man", true), Body("Worker_Woman", true) };
                foreach (var c in Costumes.All)
                    if (c.Body != null) bodies.Add(Body(c.Body, false));
                np.ModelVariants = bodies.ToArray();
                np.ModelRoot = bodies[0];
                return Scenes.Net(player);
            }
        }

        // A humanoid rig, as Unity names its bones: bone, parent, offset from the parent (hips 1 m up).
        static readonly (HumanBodyBones bone, HumanBodyBones parent, Vector3 at)[] Rig =
        {
            (HumanBodyBones.Hips, HumanBodyBones.LastBone, new Vector3(0f, 1f, 0f)),
            (HumanBodyBones.Spine, HumanBodyBones.Hips, new Vector3(0f, 0.12f, 0f)),
            (HumanBodyBones.Chest, HumanBodyBones.Spine, new Vector3(0f, 0.15f, 0f)),
            (HumanBodyBones.UpperChest, HumanBodyBones.Chest, new Vector3(0f, 0.15f, 0f)),
            (HumanBodyBones.Neck, HumanBodyBones.UpperChest, new Vector3(0f, 0.13f, 0f)),
            (HumanBodyBones.Head, HumanBodyBones.Neck, new Vector3(0f, 0.1f, 0f)),
            (HumanBodyBones.LeftUpperArm, HumanBodyBones.UpperChest, new Vector3(-0.2f, 0.05f, 0f)),
            (HumanBodyBones.LeftLowerArm, HumanBodyBones.LeftUpperArm, new Vector3(0f, -0.28f, 0f)),
            (HumanBodyBones.LeftHand, HumanBodyBones.LeftLowerArm, new Vector3(0f, -0.26f, 0f)),
            (HumanBodyBones.RightUpperArm, HumanBodyBones.UpperChest, new Vector3(0.2f, 0.05f, 0f)),
            (HumanBodyBones.RightLowerArm, HumanBodyBones.RightUpperArm, new Vector3(0f, -0.28f, 0f)),
            (HumanBodyBones.RightHand, HumanBodyBones.RightLowerArm, new Vector3(0f, -0.26f, 0f)),
            (HumanBodyBones.LeftUpperLeg, HumanBodyBones.Hips, new Vector3(-0.1f, -0.05f, 0f)),
            (HumanBodyBones.LeftLowerLeg, HumanBodyBones.LeftUpperLeg, new Vector3(0f, -0.45f, 0f)),
            (HumanBodyBones.LeftFoot, HumanBodyBones.LeftLowerLeg, new Vector3(0f, -0.43f, 0f)),
            (HumanBodyBones.RightUpperLeg, HumanBodyBones.Hips, new Vector3(0.1f, -0.05f, 0f)),
            (HumanBodyBones.RightLowerLeg, HumanBodyBones.RightUpperLeg, new Vector3(0f, -0.45f, 0f)),
            (HumanBodyBones.RightFoot, HumanBodyBones.RightLowerLeg, new Vector3(0f, -0.43f, 0f)),
        };

        /// <summary>A blank worker body on the player: an Animator over the rig (the ragdoll, mouth and
        /// dizzy stars hang on its bones) and a skinned mesh with the worker material. Base bodies carry
        /// the costume rack: one hidden prop per costume id that has a prop.</summary>
        static Transform Body(string name, bool rack)
        {
            var root = new GameObject(name) { layer = CS.LayerPlayer }.transform;
            root.SetParent(player.transform, false);
            root.gameObject.AddComponent<Animator>().runtimeAnimatorController = WorkerController();
            var bones = new Dictionary<HumanBodyBones, Transform>();
            foreach (var (bone, parent, at) in Rig)
                bones[bone] = Point(parent == HumanBodyBones.LastBone ? root : bones[parent], bone.ToString(), at, 0f);
            var mesh = new GameObject("Body") { layer = CS.LayerPlayer };
            mesh.transform.SetParent(root, false);
            mesh.AddComponent<SkinnedMeshRenderer>().sharedMaterial = Resources.Load<Material>("SC_Worker");
            if (rack)
            {
                var props = new GameObject[Costumes.All.Length];
                for (int i = 0; i < props.Length; i++)
                {
                    var c = Costumes.All[i];
                    if (c.Prop == null) continue;
                    props[i] = new GameObject(c.Prop);
                    props[i].transform.SetParent(bones[c.Bone], false);
                    props[i].SetActive(false);
                    if (c.HideHead) props[i].AddComponent<HeadProp>();
                }
                root.gameObject.AddComponent<CostumeRack>().Props = props;
            }
            return root;
        }

        /// <summary>The worker's animator controller in its plainest form (the asset is absent): a default
        /// state, and the five emote states entered on EmoteTrigger with Emote = 0..4 (PlayerAnimation sets
        /// both), each back to the default state when its clip's time is up.</summary>
        static RuntimeAnimatorController WorkerController()
        {
            var controller = new RuntimeAnimatorController { name = "AC_Worker" };
            controller.states.Add(new RuntimeAnimatorController.State { name = "Locomotion" });
            for (int i = 0; i < Emotes.Clips.Length; i++)
                controller.states.Add(new RuntimeAnimatorController.State
                {
                    name = "Emote_" + Emotes.Clips[i], trigger = "EmoteTrigger", parameter = "Emote", value = i, length = EmoteClipLength
                });
            return controller;
        }

        // Each emote clip's length in seconds (the clips are absent): as long as a procedural pose holds.
        const float EmoteClipLength = 2.6f;

        /// <summary>The trash bag, its pivot at its base as a modelled prop's is (one let go at a
        /// worker's feet sits on the ground, not in it).</summary>
        internal static GameObject TrashBag
        {
            get
            {
                if (bag) return bag;
                bag = new GameObject("CS_TrashBag") { layer = CS.LayerInteractable };
                bag.transform.SetParent(Shelf, false);
                var box = bag.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, 0.35f, 0f);
                box.size = new Vector3(0.55f, 0.7f, 0.55f);
                bag.AddComponent<Rigidbody>().mass = 4f;
                bag.AddComponent<NetworkObject>();
                var g = bag.AddComponent<Grabbable>();
                g.Kind = GrabKind.Trash;
                g.Tag = "trash";
                g.DisplayName = "Trash Bag";
                g.Sound = ImpactSound.Soft;
                Shape("Model", PrimitiveType.Cube, bag.transform, box.center, box.size);
                return Scenes.Net(bag);
            }
        }

        /// <summary>Three cats or three dogs: pickups that walk (Stray), with a blank body under "Model".</summary>
        internal static GameObject[] Strays(bool dog)
        {
            var have = dog ? dogs : cats;
            if (have != null && have[0]) return have;
            string[] names = dog ? new[] { "Mutt", "Pug", "Hound" } : new[] { "Tabby", "Ginger", "Tux" };
            have = new GameObject[3];
            for (int i = 0; i < 3; i++)
            {
                Vector3 size = dog ? new Vector3(0.4f, 0.6f, 0.9f) : new Vector3(0.3f, 0.35f, 0.6f);
                var go = new GameObject((dog ? "CS_Dog_" : "CS_Cat_") + names[i]) { layer = CS.LayerInteractable };
                go.transform.SetParent(Shelf, false);
                go.AddComponent<Rigidbody>().mass = dog ? 12f : 4f;
                var box = go.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, size.y * 0.5f, 0f);
                box.size = size;
                go.AddComponent<NetworkObject>();
                var g = go.AddComponent<Grabbable>();
                g.Kind = GrabKind.Prop;
                g.Tag = "stray";
                g.DisplayName = dog ? "Dog" : "Cat";
                g.Sound = ImpactSound.Soft;
                go.AddComponent<Stray>().IsDog = dog;
                go.AddComponent<CritterAnim>();
                var model = Shape("Model", PrimitiveType.Cube, go.transform, box.center, size);
                model.AddComponent<Animator>().runtimeAnimatorController = Resources.Load<RuntimeAnimatorController>(dog ? "AC_Dog" : "AC_Cat");
                have[i] = Scenes.Net(go);
            }
            return dog ? dogs = have : cats = have;
        }

        /// <summary>A loose pickup (a primitive box, so the chainsaw has a mesh to cut), placed in the
        /// scene, or under parent when given.</summary>
        internal static GameObject Pickup(string name, GrabKind kind, string tag, string display, Vector3 at, Vector3 size, float mass, Transform parent)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.SetActive(false);
            go.name = name;
            go.layer = CS.LayerInteractable;
            if (parent) go.transform.SetParent(parent, false);
            go.transform.position = at;
            go.transform.localScale = size;
            go.AddComponent<Rigidbody>().mass = mass;
            go.AddComponent<NetworkObject>();
            var g = go.AddComponent<Grabbable>();
            g.Kind = kind;
            g.Tag = tag;
            g.DisplayName = display;
            g.Sound = kind == GrabKind.Trash ? ImpactSound.Soft : ImpactSound.Plastic;
            go.SetActive(true);
            return go;
        }

        static StreetPole Pole(int id, DamageKind kind, Vector3 at, float height)
        {
            var go = Inactive("Pole_" + kind + "_" + id, at, 0f);
            var c = go.AddComponent<CapsuleCollider>();
            c.radius = 0.15f;
            c.height = height;
            c.center = new Vector3(0f, height * 0.5f, 0f);
            Shape("Post", PrimitiveType.Cylinder, go.transform, c.center, new Vector3(0.3f, height * 0.5f, 0.3f));
            var pole = go.AddComponent<StreetPole>();
            pole.Id = id;
            pole.Kind = kind;
            pole.Height = height;
            go.SetActive(true);
            return pole;
        }

        static Civilian Civ(string name, string display, Vector3 at, float yaw, bool walker)
        {
            var go = Inactive(name, at, yaw);
            Shape("Body", PrimitiveType.Capsule, go.transform, Vector3.up, new Vector3(0.6f, 1f, 0.6f));
            var c = go.AddComponent<Civilian>();
            c.DisplayName = display;
            c.IsWalker = walker;
            go.SetActive(true);
            return c;
        }

        static void Prop(string name, DamageKind kind, Vector3 at, Vector3 size, float mass, float radius)
        {
            // Standing on its foot: StreetProp.Home is where strays are left beside it, at ground level.
            var go = Inactive(name, at, 0f);
            var box = go.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, size.y * 0.5f, 0f);
            box.size = size;
            Shape("Model", PrimitiveType.Cube, go.transform, box.center, size);
            go.AddComponent<Rigidbody>().mass = mass;
            go.AddComponent<NetworkObject>();
            var p = go.AddComponent<StreetProp>();
            p.Kind = kind;
            p.Radius = radius;
            go.SetActive(true);
        }

        /// <summary>The cinema's marquee, read from its south: the name board, the feature and the tag line,
        /// each two lines of letters, and a rim of bulbs.</summary>
        static void Cinema(Vector3 at)
        {
            var go = Inactive("Marquee", at, 0f);
            var marquee = go.AddComponent<Marquee>();
            marquee.Boards = new Marquee.Board[3];
            for (int i = 0; i < 3; i++)
            {
                var board = new Marquee.Board { Feed = i == 0 ? Marquee.Feed.Fixed : i == 1 ? Marquee.Feed.Titles : Marquee.Feed.Tags, Offset = i };
                board.Top = Letters(go.transform, "Board" + i + "Top", new Vector3(-3.2f + 3.2f * i, 6.6f, 0f));
                board.Bottom = Letters(go.transform, "Board" + i + "Bottom", new Vector3(-3.2f + 3.2f * i, 5.9f, 0f));
                marquee.Boards[i] = board;
            }
            marquee.Boards[0].Top.text = "PELMETEC";
            marquee.Boards[0].Bottom.text = "PICTURES";
            marquee.Bulbs = new Renderer[12];
            for (int i = 0; i < 12; i++)
            {
                marquee.Bulbs[i] = Shape("Bulb" + i, PrimitiveType.Sphere, go.transform, new Vector3(-4.8f + 0.87f * i, 7.2f, -0.1f), Vector3.one * 0.2f).GetComponent<Renderer>();
                marquee.Bulbs[i].sharedMaterial = Resources.Load<Material>("CS_Bulb");
            }
            go.SetActive(true);
        }

        static TMPro.TextMeshPro Letters(Transform parent, string name, Vector3 local)
        {
            var t = new GameObject(name).AddComponent<TMPro.TextMeshPro>();
            t.transform.SetParent(parent, false);
            t.transform.localPosition = local;
            return t;
        }

        /// <summary>A traffic loop through pts, with a car starting at each distance in cars.</summary>
        static void Loop(string name, float limit, Vector3[] pts, params float[] cars)
        {
            var loop = new GameObject(name).AddComponent<TrafficLoop>();
            loop.Points = pts;
            loop.SpeedLimit = limit;
            for (int i = 0; i < cars.Length; i++)
            {
                loop.Sample(cars[i], out Vector3 pos, out Vector3 fwd);
                var go = Inactive("CS_traffic_sedan_" + name.Substring(5) + "_" + i, pos, 0f);
                go.transform.rotation = Quaternion.LookRotation(fwd);
                go.layer = CS.LayerVehicle;
                go.AddComponent<Rigidbody>().isKinematic = true;
                var box = go.AddComponent<BoxCollider>();
                box.center = new Vector3(0f, 0.8f, 0f);
                box.size = new Vector3(1.9f, 1.6f, 4.4f);
                go.AddComponent<NetworkObject>();
                var car = go.AddComponent<TrafficCar>();
                car.Loop = loop;
                car.StartAt = cars[i];
                go.SetActive(true);
            }
        }

        // ---- Small builders ----

        static void Slab(string name, Vector3 center, Vector3 size)
        {
            var box = new GameObject(name).AddComponent<BoxCollider>();
            box.transform.position = center;
            box.size = size;
        }

        /// <summary>A GameObject filled in before it wakes (Awake/OnEnable read what is set).</summary>
        internal static GameObject Inactive(string name, Vector3 at, float yaw)
        {
            var go = new GameObject(name);
            go.SetActive(false);
            go.transform.SetPositionAndRotation(at, Quaternion.Euler(0f, yaw, 0f));
            return go;
        }

        /// <summary>An empty marker at a spot (and heading) in parent's frame.</summary>
        static Transform Point(Transform parent, string name, Vector3 local, float yaw)
        {
            var t = new GameObject(name).transform;
            t.SetParent(parent, false);
            t.localPosition = local;
            t.localRotation = Quaternion.Euler(0f, yaw, 0f);
            return t;
        }

        static BoxCollider Box(Transform parent, string name, Vector3 center, Vector3 size, int layer)
        {
            var go = new GameObject(name) { layer = layer };
            go.transform.SetParent(parent, false);
            var box = go.AddComponent<BoxCollider>();
            box.center = center;
            box.size = size;
            return box;
        }

        /// <summary>A blank primitive without its collider (art only).</summary>
        static GameObject Shape(string name, PrimitiveType type, Transform parent, Vector3 at, Vector3 size)
        {
            var go = GameObject.CreatePrimitive(type);
            Object.DestroyImmediate(go.GetComponent<Collider>());
            go.name = name;
            if (parent) { go.transform.SetParent(parent, false); go.layer = parent.gameObject.layer; }
            go.transform.localPosition = at;
            go.transform.localScale = size;
            return go;
        }
    }
}
