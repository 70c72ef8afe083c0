using System.Collections;
using System.Collections.Generic;
using System.IO;
using TMPro;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PelmeTec
{
    /// <summary>The title screen: host, join, worker look, options, quit.</summary>
    public class MainMenuUI : MonoBehaviour
    {
        public static MainMenuUI Instance { get; private set; }

        /// <summary>
        /// Body ids in the order their buttons appear on screen. The ids are kept as they are; only
        /// the display order changes.
        /// </summary>
        static readonly int[] BodyOrder = { 0, 2, 1 };

        RectTransform mainPanel, hostPanel, joinPanel, lookPanel;
        SettingsPanel settings;
        WorkerLook look;
        TMP_InputField joinField;
        RectTransform friendCrews;
        bool crewsDirty;
        float nextCrewsRebuild;
        TextMeshProUGUI status;
        readonly List<ButtonHighlight> bodyButtons = new List<ButtonHighlight>();
        readonly List<(ButtonHighlight button, int id)> costumeButtons = new List<(ButtonHighlight, int)>();
        readonly List<GameObject> skinRings = new List<GameObject>();
        readonly List<GameObject> hatRings = new List<GameObject>();
        readonly List<TMP_InputField> nameFields = new List<TMP_InputField>();
        float autoTimer;
        bool busy;
        bool lanBusy;                  // LAN dial or host start, cancellable with ESC

        RectTransform updateBanner;    // top-right corner, menu only
        RectTransform updateOverlay;   // full screen, during install
        TextMeshProUGUI updateTitle, updateInfo, overlayText;
        Button updateButton;
        string updateShots;            // -cs-update-shot <dir>: test desk captures
        bool shotBanner, shotOverlay;

        void Start()
        {
            Instance = this;
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
            // The menu needs a free cursor and unblocked UI input.
            PlayerInputReader.UiBlocking = false;

            RectTransform ui = (RectTransform)UI.Canvas("MenuCanvas", 10).transform;
            RectTransform logo = PelmeTec.Logo.Build(ui, 1f, true);
            UI.Place(logo, new Vector2(0f, 1f), new Vector2(46f, -40f), logo.sizeDelta, new Vector2(0f, 1f));

            mainPanel = Column(ui, 12f);
            UI.BigButton(mainPanel, "HOST GAME", "people3", () => Show(hostPanel), 430, 76).GetComponent<ButtonHighlight>().Primary = true;
            UI.BigButton(mainPanel, "JOIN GAME", "people2", () => Show(joinPanel), 430, 76);
            UI.BigButton(mainPanel, "CREW LOOK", "person", OpenLook, 430, 76);
            UI.BigButton(mainPanel, "OPTIONS", "gear", OpenOptions, 430, 76);
            UI.BigButton(mainPanel, "QUIT", "exit", Quit, 430, 76);

            hostPanel = Column(ui);
            Label(hostPanel, "YOUR NAME");
            NameInput(hostPanel);
            UI.BigButton(hostPanel, "HOST", "people3", HostGame, 430, 88).GetComponent<ButtonHighlight>().Primary = true;
            UI.BigButton(hostPanel, "BACK", "exit", () => Show(mainPanel), 430, 88);

            joinPanel = Column(ui);
            Label(joinPanel, "YOUR NAME");
            NameInput(joinPanel);
            if (SteamPlatform.On)
            {
                Label(joinPanel, "FRIENDS' CREWS");
                friendCrews = UI.Rect(joinPanel, "FriendCrews");
                UI.VList(friendCrews, 10f, TextAnchor.UpperLeft);
                friendCrews.gameObject.AddComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
                // Subscribed only when Steam is on. The -= in OnDestroy does nothing when there
                // was no subscription.
                SteamPlatform.FriendsChanged += MarkCrewsDirty;
            }
            Label(joinPanel, "CREW CODE");
            string last = PlayerPrefs.GetString("cs_last_join", "");
            // The last join is restored only when it was a crew code. A saved address leaves the
            // field empty.
            joinField = UI.Input(joinPanel, LooksLikeAddress(last) ? "" : last, 430, 64);
            joinField.characterLimit = 64;              // room for an "ip:port"
            UI.BigButton(joinPanel, "JOIN", "people2", Join, 430, 88).GetComponent<ButtonHighlight>().Primary = true;
            UI.BigButton(joinPanel, "BACK", "exit", () => Show(mainPanel), 430, 88);

            lookPanel = Column(ui, 10f);
            look = WorkerLook.Saved;
            // Body type: picks which worker model you are (workers.md).
            Label(lookPanel, "WORKER");
            RectTransform bodyRow = Row(lookPanel, 10f);
            // foreach gives each iteration its own b, so each button's closure keeps its own body
            // id.
            foreach (int b in BodyOrder)
                bodyButtons.Add(UI.SmallButton(bodyRow, WorkerLook.BodyNames[b],
                    () => SetLook(new WorkerLook { Body = b, Skin = look.Skin, Hat = look.Hat, Costume = look.Costume }),
                    136, 64, false).GetComponent<ButtonHighlight>());
            // Colour rows: the first swatch is AUTO (the tone/hat is decided by your slot in the
            // crew order). Because it shows as a chip at index 0, the picked colour needs its
            // highlight to key off look.Skin/Hat directly.
            Label(lookPanel, "SKIN TONE");
            RectTransform skinRow = Row(lookPanel, 6f);
            Swatch(skinRow, null, skinRings, () => SetLook(new WorkerLook { Body = look.Body, Skin = -1, Hat = look.Hat, Costume = look.Costume }));
            for (int i = 0; i < WorkerLook.SkinTones.Length; i++)
            {
                // A per-iteration copy. Capturing i itself would leave every swatch with the final
                // loop value.
                int idx = i;
                Swatch(skinRow, WorkerLook.SkinTones[i], skinRings,
                    () => SetLook(new WorkerLook { Body = look.Body, Skin = idx, Hat = look.Hat, Costume = look.Costume }));
            }
            Label(lookPanel, "HARD HAT");
            RectTransform hatRow = Row(lookPanel, 6f);
            Swatch(hatRow, null, hatRings, () => SetLook(new WorkerLook { Body = look.Body, Skin = look.Skin, Hat = -1, Costume = look.Costume }));
            for (int i = 0; i < WorkerLook.HatColors.Length; i++)
            {
                int idx = i;
                Swatch(hatRow, WorkerLook.HatColors[i], hatRings,
                    () => SetLook(new WorkerLook { Body = look.Body, Skin = look.Skin, Hat = idx, Costume = look.Costume }));
            }
            HolidayCostumes();
            var hint = UI.Text(lookPanel, "AUTO = PICKED BY YOUR CREW SLOT", 22, UI.Semi, Color.white, TextAlignmentOptions.MidlineLeft);
            hint.outlineWidth = 0.25f; hint.outlineColor = new Color32(0, 0, 0, 220);
            hint.gameObject.AddComponent<LayoutElement>().preferredHeight = 30;
            UI.BigButton(lookPanel, "DONE", "check", () => Show(mainPanel), 430, 76).GetComponent<ButtonHighlight>().Primary = true;
            // Runs after every look button and ring exists, so the saved look lights the right
            // ones.
            RefreshLook();

            status = UI.Text(ui, "", 30, UI.Semi, Color.white, TextAlignmentOptions.BottomRight, "Status");
            UI.Place(status.rectTransform, new Vector2(1f, 0f), new Vector2(-40f, 36f), new Vector2(900f, 60f), new Vector2(1f, 0f));
            status.outlineWidth = 0.2f;
            status.outlineColor = new Color32(0, 0, 0, 200);

            // Version, corner, tiny (house rule: readable from where you sit).
            var version = UI.Text(ui, "v" + Application.version + (Demo.Build ? " DEMO" : ""), 22,
                UI.Semi, new Color(1, 1, 1, 0.8f), TextAlignmentOptions.TopRight, "Version");
            UI.Place(version.rectTransform, new Vector2(1f, 1f), new Vector2(-30f, -20f), new Vector2(400f, 40f), new Vector2(1f, 1f));

            settings = SettingsPanel.Build(ui, () => Show(mainPanel));

            // RefreshUpdateUi reads these objects every frame from Update, so they are built here
            // in Start.
            BuildUpdateUi(ui);
            Updater.Ensure();

            Show(mainPanel);
            // Carries over the last network message, for example why the previous session ended.
            if (!string.IsNullOrEmpty(NetSession.LastMessage)) status.text = NetSession.LastMessage;
        }

        // ---------------- layout helpers ----------------

        RectTransform Column(RectTransform root, float spacing = 16f)
        {
            var col = UI.Rect(root, "Column");
            // Every page column uses the same anchor and size, which is why Show must hide all but
            // one.
            UI.Place(col, new Vector2(0f, 1f), new Vector2(50f, -392f), new Vector2(440f, 520f), new Vector2(0f, 1f));
            UI.VList(col, spacing, TextAnchor.UpperLeft);
            return col;
        }

        void Label(RectTransform parent, string text)
        {
            var t = UI.Text(parent, text, 28, UI.Bold, Color.white, TextAlignmentOptions.BottomLeft);
            t.outlineWidth = 0.25f;
            t.outlineColor = new Color32(0, 0, 0, 220);
            t.gameObject.AddComponent<LayoutElement>().preferredHeight = 34;
        }

        void Show(RectTransform panel)
        {
            RectTransform[] all = { mainPanel, hostPanel, joinPanel, lookPanel };
            // All four columns sit at the same spot, so exactly one may be active.
            foreach (var p in all) p.gameObject.SetActive(p == panel);
            // The crew checks live when you open the page; the startup poll only warms the cache.
            if (panel == joinPanel) RebuildFriendCrews();
            MenuBackdrop.Wardrobe = panel == lookPanel;              // the 3D rack while dressing
            if (LookPreview.Instance) LookPreview.Instance.SetVisible(panel == lookPanel);
            string name = SavedName("Worker");
            // The host and join pages each have a name field, and both are refreshed so they show
            // the same saved name.
            foreach (var f in nameFields) f.text = name;
        }

        public void OpenLook() => Show(lookPanel);
        public void OpenOptions() => OpenOptions(null);
        public void OpenOptions(string tab)
        {
            // Pages are mutually exclusive (house rule): leaving one page open under the panel leaves a
            // second row of hittable buttons behind it, which is how the controls panel came out doubled.
            foreach (var p in new[] { mainPanel, hostPanel, joinPanel, lookPanel }) p.gameObject.SetActive(false);
            // A null tab becomes -1.
            settings.Open(tab == null ? -1 : settings.TabIndex(tab));
        }
        public SettingsPanel Settings => settings;
        public void SetStatus(string msg)
        {
            // May be called before Start has built the status text.
            if (status) status.text = msg;
        }

        /// <summary>From the pause menu to change your look and come back without restarting.</summary>
        public void CloseLook() => Show(mainPanel);

        public void SetLook(WorkerLook l)
        {
            look = l;
            // Saved at once, so each pick is kept without a separate save step.
            WorkerLook.Saved = l;
            RefreshLook();
            // The turntable turns to whichever worker is on screen, so picking a body shows you wearing it.
            if (LookPreview.Instance) LookPreview.Instance.Show(l, true);
        }

        // Costumes only show during their holiday: plain clothes, then one button per costume of the day.
        void HolidayCostumes()
        {
            var h = Holidays.Local;
            if (h == Holiday.None || Demo.Build) return;
            Label(lookPanel, Holidays.Names[(int)h] + " COSTUME");
            var ids = new List<int> { 0 };                           // worker in plain clothes
            // Starts at 1 because id 0 is plain clothes, which was already added.
            for (int i = 1; i < Costumes.All.Length; i++) if (Costumes.All[i].Holiday == h) ids.Add(i);
            RectTransform row = null;
            for (int i = 0; i < ids.Count; i++)
            {
                // A new row starts at every third button. Five costume ids give a row of three and
                // then a row of two.
                if (i % 3 == 0) row = Row(lookPanel, 10f);
                int id = ids[i];
                var btn = UI.SmallButton(row, Costumes.All[id].Name,
                    () =>
                    {
                        var l = look;
                        l.Costume = id; SetLook(l);
                    }, 136, 56, false);
                costumeButtons.Add((btn.GetComponent<ButtonHighlight>(), id));
            }
        }

        void RefreshLook()
        {
            // The buttons were added in BodyOrder sequence, so button i stands for body
            // BodyOrder[i]. For example, the second button is body 2, not body 1.
            for (int i = 0; i < bodyButtons.Count; i++) bodyButtons[i].SetPrimary(BodyOrder[i] == look.Body);
            // Plain clothes light up while no costume of today's holiday is worn (workers.md).
            foreach (var (b, id) in costumeButtons)
                b.SetPrimary(id == look.Costume || (id == 0 && Costumes.All[look.Costume].Holiday != Holidays.Local));
            // Ring 0 belongs to the AUTO swatch, so the ring index is the tone index plus one.
            // Skin -1 (AUTO) lights ring 0, and Skin 2 lights ring 3.
            for (int i = 0; i < skinRings.Count; i++) skinRings[i].SetActive(i == look.Skin + 1);
            // Same offset as the skin rings: Hat -1 lights the AUTO ring at 0, and hat colour i
            // lights ring i + 1.
            for (int i = 0; i < hatRings.Count; i++) hatRings[i].SetActive(i == look.Hat + 1);
        }

        static RectTransform Row(RectTransform parent, float spacing)
        {
            var row = UI.Rect(parent, "Row");
            UI.HList(row, spacing, TextAnchor.MiddleLeft);
            return row;
        }

        static void Swatch(RectTransform parent, Color? color, List<GameObject> rings, UnityAction onClick)
        {
            var cell = UI.Rect(parent, "Swatch");
            var size = cell.gameObject.AddComponent<LayoutElement>();
            // A 42 px cell. The ring spreads 5 px outside it (52 px), and the chip sits 3 px
            // inside (36 px), leaving a 3 px charcoal edge.
            size.preferredWidth = size.preferredHeight = 42;
            // Selected = chunky yellow ring, black edge, then the colour chip (house rule: 3 px at 1080p).
            var halo = UI.Img(cell, UiSprites.Circle, CS.SafetyYellow, "Ring");
            UI.Stretch(halo.rectTransform, -5, -5, -5, -5);
            rings.Add(halo.gameObject);
            var edge = UI.Img(cell, UiSprites.Circle, CS.Charcoal, "Edge");
            UI.Stretch(edge.rectTransform, 0, 0, 0, 0);
            var chip = UI.Img(cell, UiSprites.Circle, color ?? CS.PanelGrey, "Chip");
            UI.Stretch(chip.rectTransform, 3, 3, 3, 3);
            chip.raycastTarget = true;              // the chip is the button
            if (color == null)
            {
                var a = UI.Text(cell, "AUTO", 15, UI.Bold, CS.Charcoal, TextAlignmentOptions.Center);
                UI.Stretch(a.rectTransform, 0, 0, 0, 0);
            }
            var btn = cell.gameObject.AddComponent<Button>();
            // The chip is the graphic the button tints on hover and press.
            btn.targetGraphic = chip;
            // The click sound is added before onClick, so it plays before the look changes.
            btn.onClick.AddListener(() => Sfx.Play(SfxId.Click));
            btn.onClick.AddListener(onClick);
        }

        void NameInput(RectTransform parent)
        {
            var f = UI.Input(parent, SavedName("Worker"), 430, 64);
            // Caps the name typed into the field at 14 characters.
            f.characterLimit = 14;
            f.onEndEdit.AddListener(SaveName);
            nameFields.Add(f);
        }

        // The worker name is kept on this machine; until one is typed it follows your Steam name.
        internal static string SavedName(string fallback) => PlayerPrefs.GetString("cs_name", SteamPlatform.PersonaName ?? fallback);
        internal static void SaveName(string v)
        {
            v = v.Trim();
            // Deleting the key lets SavedName follow the Steam name again. Storing "Worker" or the
            // current persona name would pin it even after the Steam name changes.
            if (v.Length == 0 || v == "Worker" || v == SteamPlatform.PersonaName) PlayerPrefs.DeleteKey("cs_name");
            else PlayerPrefs.SetString("cs_name", v);
        }
        void SaveVisibleName()
        {
            // Only the field on the visible page is saved. Show overwrites every field with the
            // saved name, so the hidden one holds nothing new.
            foreach (var f in nameFields) if (f.isActiveAndEnabled) SaveName(f.text);
        }

        // ---------------- networking ----------------

        /// <summary>Hosts an online crew when Steam is off.</summary>
        async void Host()
        {
            if (busy) return;
            if (!NetSession.Instance) return;
            SaveVisibleName();              // the host's worker is named before the crew loads
            busy = true;
            status.text = "Opening crew online...";
            bool ok = await NetSession.Instance.HostOnline();
            // The awaited call can outlast this menu. Unity's destroyed-object check stops the
            // writes to a dead status text.
            if (!this) return;
            busy = false;
            // On success the status line is left as it is.
            if (!ok) status.text = NetSession.LastMessage ?? "Host failed.";
        }

        void OnDestroy()
        {
            // FriendsChanged is static and would keep calling into a destroyed menu.
            SteamPlatform.FriendsChanged -= MarkCrewsDirty;
        }
        void MarkCrewsDirty() => crewsDirty = true;

        /// <summary>FRIENDS' CREWS page: one join button per online friend hosting a crew, at most three,
        /// or a note when nobody is hosting.</summary>
        void RebuildFriendCrews()
        {
            if (!friendCrews) return;
            crewsDirty = false;
            // Update checks this time, so at most one rebuild happens each second while the page
            // is open.
            nextCrewsRebuild = Time.unscaledTime + 1f;          // at most one rebuild a second
            const int Max = 3;
            // Destroy takes effect at the end of the frame. The old entries stay until then, while
            // the new ones are counted by shown.
            for (int i = friendCrews.childCount - 1; i >= 0; i--) Destroy(friendCrews.GetChild(i).gameObject);
            int shown = 0;
            foreach (var f in SteamPlatform.OnlineFriends())
            {
                // Once three are shown, the remaining friends are skipped.
                if (!f.CrewLobby.IsValid() || shown == Max) continue;
                ulong lobby = f.CrewLobby.m_SteamID;               // copied for the click
                string fn = f.Name.Length > 12 ? f.Name.Substring(0, 12) : f.Name;     // a long name must not widen the button
                UI.BigButton(friendCrews, fn.ToUpperInvariant() + "'S CREW", "people2",
                    () => JoinSteam(lobby), 430, 64).GetComponent<ButtonHighlight>().Primary = shown++ == 0;
            }
            if (shown == 0)
            {
                var t = UI.Text(friendCrews, "NOBODY'S HOSTING RIGHT NOW", 24, UI.Semi,
                    Color.white, TextAlignmentOptions.MidlineLeft);
                t.outlineWidth = 0.25f; t.outlineColor = new Color32(0, 0, 0, 220);
                t.gameObject.AddComponent<LayoutElement>().preferredHeight = 34;
            }
        }

        // ---------------- Steam ----------------

        void HostGame()
        {
            if (SteamPlatform.On) HostSteam(); else Host();
        }

        /// <summary>Open a Steam crew.</summary>
        async void HostSteam()
        {
            if (busy || !NetSession.Instance) return;
            SaveVisibleName();                  // the host's worker is named before the crew loads
            busy = true;
            status.text = "Starting shift...";
            bool ok = await NetSession.Instance.HostSteam();
            if (!this) return;
            // On success busy stays true, and Update releases it. On failure both flags drop at
            // once so the menu can be used again.
            busy = lanBusy = ok;                // ESC cancels while the world loads
            if (!ok) status.text = NetSession.LastMessage ?? "Host failed.";
        }

        async void JoinSteam(ulong lobby)
        {
            if (busy || !NetSession.Instance) return;
            SaveVisibleName();                  // the joiner's worker is named before the world opens
            busy = true;
            status.text = "Joining your friend's crew...";
            bool ok = await NetSession.Instance.JoinSteam(lobby);
            if (!this) return;                  // the connect went through the world load: the menu is already gone
            if (ok)
            {
                lanBusy = true;                // ESC cancels while the world loads
            }
            else
            {
                busy = false;
                status.text = NetSession.LastMessage ?? "Join failed.";
            }
        }

        // LAN host on the game's port; the test launch flags use it.
        void HostLan()
        {
            if (busy) return;
            SaveVisibleName();                  // the host's worker is named before the crew loads
            status.text = "Starting shift...";
            // A missing NetSession or a failed Host both leave busy false.
            busy = lanBusy = NetSession.Instance && NetSession.Instance.Host(CS.HostPort);
            if (!busy) status.text = NetSession.LastMessage ?? "Host failed.";
        }

        async void Join()
        {
            if (busy || !NetSession.Instance) return;
            SaveVisibleName();                  // the joiner's worker is named before the world opens
            // Surrounding spaces are dropped, so a pasted code with spaces still matches.
            string code = joinField.text.Trim();
            if (code.Length == 0)
            {
                status.text = "Enter the crew code from your host.";
                return;
            }
            // Direct address ("ip" or "ip:port") goes straight to LAN.
            if (LooksLikeAddress(code))
            {
                string ip = code;
                ushort port = CS.DefaultPort;
                int colon = code.LastIndexOf(':');
                // A colon at index 0 (":7000") is not split. A port that fails to parse or is 0
                // keeps the whole text as the host with the default port. Example:
                // "localhost:7000" gives ip "localhost" and port 7000.
                if (colon > 0 && ushort.TryParse(code.Substring(colon + 1), out ushort p) && p != 0)
                {
                    ip = code.Substring(0, colon);
                    port = p;
                }
                status.text = $"Calling {ip}:{port}...   ESC TO STOP";
                // Join only starts the dial. lanBusy keeps the menu locked until Update sees the
                // network stop or ESC is pressed.
                busy = lanBusy = NetSession.Instance.Join(ip, port);
                if (!busy) status.text = NetSession.LastMessage ?? "Join failed.";
                return;
            }
            // Otherwise: a crew code, looked up online.
            busy = true;
            status.text = "Joining crew " + code.ToUpperInvariant() + "...";
            bool ok = await NetSession.Instance.JoinOnline(code);
            if (!this) return;
            busy = lanBusy = ok;                // ESC cancels while the world loads
            if (ok) status.text = "Calling crew " + code.ToUpperInvariant() + "...   ESC TO STOP";
            else status.text = NetSession.LastMessage ?? "Join failed.";
        }

        /// <summary>ESC or the pad's back button stops a call in progress.</summary>
        static bool CancelPressed() => Keyboard.current?.escapeKey.wasPressedThisFrame == true
            || Gamepad.current?.buttonEast.wasPressedThisFrame == true;

        /// <summary>
        /// Anything with a dot or a colon counts as an address. A crew code must contain neither,
        /// or it is sent to LAN instead of the online lookup.
        /// </summary>
        static bool LooksLikeAddress(string s) => s.Contains('.') || s.Contains(':') || s.Equals("localhost", System.StringComparison.OrdinalIgnoreCase);

        void Quit() => Application.Quit();

        // ---------------- updates ----------------

        /// <summary>The update banner (menu, top right) and the install overlay (full screen).</summary>
        void BuildUpdateUi(RectTransform root)
        {
            updateBanner = UI.Rect(root, "UpdateBanner");
            UI.Place(updateBanner, new Vector2(1f, 1f), new Vector2(-30f, -66f), new Vector2(520f, 150f), new Vector2(1f, 1f));
            UI.Stretch(UI.Panel(updateBanner, new Color(0.13f, 0.15f, 0.19f, 0.94f), true).rectTransform, 0, 0, 0, 0);
            updateTitle = UI.Text(updateBanner, "", 30, UI.Bold, CS.SafetyYellow, TextAlignmentOptions.TopLeft);
            UI.Place(updateTitle.rectTransform, new Vector2(0, 1), new Vector2(20, -12), new Vector2(480, 38), new Vector2(0, 1));
            updateInfo = UI.Text(updateBanner, "", 21, UI.Semi, new Color(0.85f, 0.87f, 0.9f), TextAlignmentOptions.TopLeft);
            UI.Place(updateInfo.rectTransform, new Vector2(0, 1), new Vector2(20, -50), new Vector2(480, 40), new Vector2(0, 1));
            updateInfo.textWrappingMode = TextWrappingModes.Normal;
            updateInfo.enableAutoSizing = true;
            updateInfo.fontSizeMin = 14; updateInfo.fontSizeMax = 21;
            updateButton = UI.SmallButton(updateBanner, "UPDATE NOW", () => Updater.Instance?.Install(), 220, 50);
            var btnRect = (RectTransform)updateButton.transform;
            UI.Place(btnRect, new Vector2(1f, 0f), new Vector2(-16, 12), new Vector2(220, 50), new Vector2(1f, 0f));
            updateBanner.gameObject.SetActive(false);

            // Install overlay: dims the screen behind a box with the install status.
            updateOverlay = UI.Rect(root, "UpdateOverlay");
            UI.Stretch(updateOverlay, 0, 0, 0, 0);
            UI.Stretch(UI.Img(updateOverlay, UiSprites.White, new Color(0.04f, 0.05f, 0.07f, 0.8f), "Dim").rectTransform, 0, 0, 0, 0);
            var box = UI.Panel(updateOverlay, new Color(0.13f, 0.15f, 0.19f, 0.96f), true);
            UI.Place(box.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(760, 200), null);
            // The phase, with the percent while downloading.
            overlayText = UI.Text(updateOverlay, "", 44, UI.Heavy, Color.white, TextAlignmentOptions.Center);
            UI.Place(overlayText.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(1200, 200), null);
            updateOverlay.gameObject.SetActive(false);
        }

        void RefreshUpdateUi()
        {
            var u = Updater.Instance;
            var st = u ? u.State : Updater.Phase.Idle;
            // While an update downloads, verifies or installs, the overlay replaces the banner.
            bool installing = st == Updater.Phase.Downloading || st == Updater.Phase.Verifying || st == Updater.Phase.Installing;
            bool show = u && u.UpdateAvailable && !installing;
            // SetActive is called only when the state actually changes.
            if (updateBanner.gameObject.activeSelf != show) updateBanner.gameObject.SetActive(show);
            if (updateOverlay.gameObject.activeSelf != installing) updateOverlay.gameObject.SetActive(installing);
            if (show)
            {
                updateTitle.text = "UPDATE AVAILABLE: v" + u.LatestVersion;
                updateInfo.text = st == Updater.Phase.Available
                    ? (string.IsNullOrEmpty(u.Notes) ? "You have v" + Application.version + ". Crews need matching versions." : u.Notes)
                    : u.Problem;
                // The button shows only when there is something to start: a fresh update or a
                // retry after Failed.
                updateButton.gameObject.SetActive(st == Updater.Phase.Available || st == Updater.Phase.Failed);
                updateButton.GetComponentInChildren<TextMeshProUGUI>().text = st == Updater.Phase.Failed ? "TRY AGAIN" : "UPDATE NOW";
            }
            // Read once. An empty string means the flag is absent, and null means the flag has not
            // been read yet.
            if (updateShots == null) updateShots = CS.ArgValue("-cs-update-shot", "");
            if (updateShots.Length > 0)
            {
                // Each capture is taken only once per run. The banner shot then starts the
                // install, which in turn leads to the overlay shot.
                if (show && st == Updater.Phase.Available && !shotBanner)
                { shotBanner = true; StartCoroutine(UpdateShot("update_banner", thenInstall: true, delay: 1f)); }
                if (installing && st == Updater.Phase.Downloading && !shotOverlay)
                { shotOverlay = true; StartCoroutine(UpdateShot("update_overlay", thenInstall: false, delay: 0f)); }
            }
            if (installing)
            {
                overlayText.text = st switch
                {
                    Updater.Phase.Downloading => $"DOWNLOADING v{u.LatestVersion}\n<size=60%>{Mathf.RoundToInt(u.Progress * 100)}%</size>",
                    Updater.Phase.Verifying => "CHECKING THE DOWNLOAD...",
                    _ => "INSTALLING. THE GAME WILL RESTART.",
                };
            }
        }

        /// <summary>Steam shots for the test desk: the Join page and the Host page, then the host flow itself.</summary>
        IEnumerator SteamShotThenHost()
        {
            string dir = CS.ArgValue("-cs-steam-shot", null);
            if (dir != null)
            {
                // Captures the join page and then the host page. Each page gets 1 s to settle
                // first and 0.5 s afterwards.
                foreach (var (page, file) in new[] { (joinPanel, "join_panel.png"), (hostPanel, "host_panel.png") })
                {
                    Show(page);
                    yield return new WaitForSecondsRealtime(1f);
                    ScreenCapture.CaptureScreenshot(Path.Combine(dir, file));
                    yield return new WaitForSecondsRealtime(0.5f);
                }
            }
            HostGame();
        }

        IEnumerator UpdateShot(string name, bool thenInstall, float delay)
        {
            Debug.Log($"[Update] test shot {name} queued (install after: {thenInstall})");
            if (delay > 0f) yield return new WaitForSecondsRealtime(delay);   // let the banner's slide-in land
            ScreenCapture.CaptureScreenshot(Path.Combine(updateShots, name + ".png"));
            yield return new WaitForSecondsRealtime(0.5f);
            Debug.Log($"[Update] test shot {name} taken; updater {(Updater.Instance ? Updater.Instance.State.ToString() : "missing")}");
            if (thenInstall) Updater.Instance?.Install();
        }

        void Update()
        {
            RefreshUpdateUi();
            // A friends' change rebuilds the crew list, only while the page is open and at most once a second.
            if (crewsDirty && joinPanel.gameObject.activeSelf && Time.unscaledTime >= nextCrewsRebuild) RebuildFriendCrews();
            var nm = NetworkManager.Singleton;
            // The call or the host start is over: the menu is free again.
            if (lanBusy && (!nm || !nm.IsListening)) busy = lanBusy = false;
            // ESC while still calling stops the call.
            if (lanBusy && nm && nm.IsClient && !nm.IsServer && !nm.IsConnectedClient && CancelPressed())
            {
                NetSession.StoppedCalling = true;
                nm.Shutdown();
                lanBusy = busy = false;
                status.text = "Stopped calling.";
            }
            // A lobby handed over by Steam is joined once the menu has settled.
            if (SteamPlatform.PendingLobby != 0 && !busy && autoTimer > 0.5f)
            {
                var lobby = SteamPlatform.PendingLobby;
                // Cleared before the join so the same lobby is never dialled twice.
                SteamPlatform.PendingLobby = 0;
                JoinSteam(lobby);
            }
            // Launch flags for testing straight into each path.
            autoTimer += Time.deltaTime;
            // The flags fire once, in the 1.5 s to 2 s window. Setting the timer to 3 closes the
            // window for good.
            if (autoTimer > 1.5f && autoTimer < 2f)
            {
                autoTimer = 3f;
                if (CS.HasArg("-cs-autohost") && !CS.HasArg("-cs-autotest"))
                {
                    if (CS.HasArg("-cs-steam")) StartCoroutine(SteamShotThenHost());
                    else if (CS.HasArg("-cs-online")) Host();
                    else HostLan();
                }
                else if (CS.ArgValue("-cs-autojoin", null) is string code)
                {
                    // The test harness can hold the dial until a given file exists.
                    string gate = CS.ArgValue("-cs-joinwhen", null);
                    // Resetting to 1 reopens the window about half a second later, so the gate
                    // file is checked again until it exists.
                    if (gate != null && !File.Exists(gate)) { autoTimer = 1f; return; }
                    joinField.text = code;
                    Join();
                }
            }
        }
    }
}
