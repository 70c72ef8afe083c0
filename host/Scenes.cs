using System.Collections.Generic;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.SceneManagement;

namespace PelmeTec.Host
{
    /// <summary>
    /// What the two Unity scenes (and their prefabs) hold, built in code with blank art: only what
    /// the game's code looks for, at the positions it names.
    /// </summary>
    public static partial class Scenes
    {
        public static void Register()
        {
            SceneManager.Register(CS.MenuScene, BuildMenu);
            SceneManager.Register(CS.TownScene, BuildTown);
        }

        // CS_MainMenu: the session's NetworkManager, the title screen, the camera that drifts over the
        // yard and eases to the crew-look turntable, the turntable's bodies and the crew standing about.
        static void BuildMenu()
        {
            // NetworkManager and its transport first: NetSession reads both in its Awake.
            var net = new GameObject("NetworkManager");
            var nm = net.AddComponent<NetworkManager>();
            nm.NetworkConfig.NetworkTransport = net.AddComponent<UnityTransport>();
            nm.NetworkConfig.Prefabs = NetPrefabs;   // the town's shelf prefabs join it as they are built
            net.AddComponent<NetSession>();

            var events = new GameObject("EventSystem");
            events.AddComponent<EventSystem>();
            events.AddComponent<InputSystemUIInputModule>();

            // The crew-look turntable, off to the right of the yard: one body per model variant
            // (0 man, 1 woman, then a body per costume that has one, in Costumes order).
            var table = new GameObject("LookPreview");
            table.SetActive(false);                                   // fields first, then Awake
            table.transform.position = new Vector3(8f, 0f, 6f);
            table.transform.rotation = Quaternion.Euler(0f, 180f, 0f);   // facing the close-up
            var bodies = new List<Transform> { MenuBody("Worker_Man", table.transform, true), MenuBody("Worker_Woman", table.transform, true) };
            foreach (var c in Costumes.All)
                if (c.Body != null) bodies.Add(MenuBody(c.Body, table.transform, false));
            table.AddComponent<LookPreview>().Bodies = bodies.ToArray();
            table.SetActive(true);

            // The camera: drifts over the yard, and frames the turntable at CloseUp while dressing.
            var cam = new GameObject("Main Camera") { tag = "MainCamera" };
            cam.SetActive(false);
            cam.transform.SetPositionAndRotation(new Vector3(0f, 1.6f, -6f), Quaternion.Euler(6f, 0f, 0f));
            cam.AddComponent<Camera>().fieldOfView = 50f;
            cam.AddComponent<AudioListener>();
            var closeUp = new GameObject("CloseUp").transform;
            closeUp.SetPositionAndRotation(new Vector3(8f, 1.3f, 3.4f), Quaternion.LookRotation(new Vector3(0f, -0.1f, 1f)));
            var backdrop = cam.AddComponent<MenuBackdrop>();
            backdrop.CloseUp = closeUp;
            // The yard truck's two amber beacons, which the backdrop blinks.
            var truck = GameObject.CreatePrimitive(PrimitiveType.Cube);
            truck.name = "YardTruck";
            truck.transform.position = new Vector3(-4f, 1.2f, 9f);
            truck.transform.localScale = new Vector3(2.4f, 2.2f, 6f);
            backdrop.Beacons = new Renderer[2];
            for (int i = 0; i < 2; i++)
            {
                var beacon = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                beacon.name = "Beacon" + i;
                beacon.transform.position = new Vector3(-4.6f + i * 1.2f, 2.45f, 7.2f);
                beacon.transform.localScale = Vector3.one * 0.25f;
                beacon.GetComponent<Renderer>().sharedMaterial = Resources.Load<Material>("CS_Beacon");
                backdrop.Beacons[i] = beacon.GetComponent<Renderer>();
            }
            cam.SetActive(true);

            // The crew standing about the yard: three walk between the spots, one stays put.
            var spots = new[]
            {
                new MenuCrew.Spot { Pos = new Vector3(-2f, 0f, 4f), LookAt = new Vector3(-4f, 0f, 9f), Poses = new[] { MenuCrew.Idle, MenuCrew.CheckWatch, MenuCrew.CrossedArms } },
                new MenuCrew.Spot { Pos = new Vector3(1.5f, 0f, 3f), FaceCamera = true, Poses = new[] { MenuCrew.Wave, MenuCrew.Salute, MenuCrew.Idle } },
                new MenuCrew.Spot { Pos = new Vector3(4f, 0f, 6f), LookAt = new Vector3(1f, 0f, 5f), Poses = new[] { MenuCrew.HandsOnHips, MenuCrew.WipeMouth } },
                new MenuCrew.Spot { Pos = new Vector3(-1f, 0f, 8f), LookAt = new Vector3(-4f, 0f, 9f), Poses = new[] { MenuCrew.Crouch, MenuCrew.Idle } },
                new MenuCrew.Spot { Pos = new Vector3(3f, 0f, 10f), FaceCamera = true, Poses = new[] { MenuCrew.Dance, MenuCrew.Sit, MenuCrew.Idle } },
            };
            for (int i = 0; i < 4; i++)
            {
                var member = MenuBody("MenuCrew" + i, null, false);
                member.gameObject.SetActive(false);
                member.position = i < 3 ? spots[i].Pos : new Vector3(-3f, 0f, 7f);
                member.rotation = Quaternion.Euler(0f, 180f + i * 25f, 0f);
                var crew = member.gameObject.AddComponent<MenuCrew>();
                crew.Spots = spots;
                crew.Walks = i < 3;
                crew.StartSpot = i < 3 ? i : -1;
                crew.HatColor = WorkerLook.HatColors[i];
                crew.SkinColor = WorkerLook.SkinTones[(i * 2) % WorkerLook.SkinTones.Length];
                crew.Shaven = i == 2;
                member.gameObject.SetActive(true);
            }

            new GameObject("MainMenuUI").AddComponent<MainMenuUI>();
        }

        // A blank worker body: an Animator and a skinned mesh with the worker material under a root.
        // Base bodies carry the costume rack: one hidden prop per costume id that has a prop.
        static Transform MenuBody(string name, Transform parent, bool rack)
        {
            var root = new GameObject(name).transform;
            root.SetParent(parent, false);
            root.gameObject.AddComponent<Animator>();
            var mesh = new GameObject("Body");
            mesh.transform.SetParent(root, false);
            mesh.AddComponent<SkinnedMeshRenderer>().sharedMaterial = Resources.Load<Material>("SC_Worker");
            if (rack)
            {
                var props = new GameObject[Costumes.All.Length];
                for (int i = 0; i < props.Length; i++)
                {
                    if (Costumes.All[i].Prop == null) continue;
                    props[i] = new GameObject(Costumes.All[i].Prop);
                    props[i].transform.SetParent(root, false);
                    props[i].SetActive(false);
                }
                root.gameObject.AddComponent<CostumeRack>().Props = props;
            }
            return root;
        }

        // CS_Town: the town's world (props, truck, players), the shift and its jobs, and the HUD.
        static void BuildTown()
        {
            BuildTownWorld();
            BuildTownShift();

            // The HUD builds its own canvases; its buttons need the scene's EventSystem.
            var events = new GameObject("EventSystem");
            events.AddComponent<EventSystem>();
            events.AddComponent<InputSystemUIInputModule>();
            new GameObject("GameHud").AddComponent<GameHud>();
        }

        static partial void BuildTownWorld();
        static partial void BuildTownShift();
    }
}
