/*
 * Builds a hidden full-screen overlay: a dimmed backdrop, a titled panel, a vertical list of
 * friend rows and two bottom buttons. Build returns the component so the caller can Open and Close
 * it. Open shows the panel, fills the list and subscribes Rebuild to SteamPlatform.FriendsChanged,
 * so the rows refresh while it is open. Close and OnDestroy remove that subscription. Rebuild
 * clears the list and adds one row per online friend from SteamPlatform.OnlineFriends, up to
 * MaxRows.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PelmeTec
{
    /// <summary>
    /// INVITE FRIENDS, over the pause menu while in a Steam lobby: the online friends, crew first,
    /// each with an INVITE button, plus Steam's own invite dialog when the overlay is up.
    /// </summary>
    public class SteamFriendsPanel : MonoBehaviour
    {
        /// <summary>
        /// Friends after the eighth get no row. The no-friends line still depends on the full
        /// count.
        /// </summary>
        const int MaxRows = 8;

        RectTransform list;
        Button overlay;

        public bool IsOpen => gameObject.activeSelf;

        public static SteamFriendsPanel Build(RectTransform parent)
        {
            var root = UI.Rect(parent, "SteamFriends");
            UI.Stretch(root);
            var p = root.gameObject.AddComponent<SteamFriendsPanel>();
            var dim = UI.Img(root, UiSprites.White, new Color(0, 0, 0, 0.4f), "Dim");
            UI.Stretch(dim.rectTransform);
            // The dim layer catches clicks outside the panel, so they do not reach the menu
            // beneath.
            dim.raycastTarget = true;
            var panel = UI.Rect(root, "Panel");
            UI.Place(panel, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(760, 760));
            UI.Stretch(UI.Panel(panel, CS.Paper, true).rectTransform);
            UI.Place(UI.Text(panel, "INVITE FRIENDS", 48, UI.Heavy, CS.Charcoal, TextAlignmentOptions.Center).rectTransform,
                new Vector2(0.5f, 1f), new Vector2(0, -20), new Vector2(700, 60));
            p.list = UI.Rect(panel, "Friends");
            UI.Place(p.list, new Vector2(0.5f, 1f), new Vector2(0, -100), new Vector2(700, 520));
            UI.VList(p.list, 8, TextAnchor.UpperCenter);
            p.overlay = UI.SmallButton(panel, "STEAM INVITE DIALOG", SteamPlatform.OpenInviteOverlay, 330, 60);
            UI.Place((RectTransform)p.overlay.transform, new Vector2(0.5f, 0f), new Vector2(-175, 26), new Vector2(330, 60));
            var back = UI.SmallButton(panel, "BACK", p.Close, 330, 60);
            UI.Place((RectTransform)back.transform, new Vector2(0.5f, 0f), new Vector2(175, 26), new Vector2(330, 60));
            // Starts hidden, so IsOpen stays false until Open is called.
            root.gameObject.SetActive(false);
            return p;
        }

        public void Open()
        {
            gameObject.SetActive(true);
            Rebuild();
            // The subscription comes after the first fill. Close or OnDestroy must remove it, or
            // the static event keeps calling Rebuild.
            SteamPlatform.FriendsChanged += Rebuild;
        }

        public void Close()
        {
            SteamPlatform.FriendsChanged -= Rebuild;
            gameObject.SetActive(false);
        }

        /// <summary>
        /// Covers destruction while the panel is open, when Close was never called.
        /// </summary>
        void OnDestroy() => SteamPlatform.FriendsChanged -= Rebuild;

        // One row per online friend: avatar, name and status, and INVITE unless already in the crew.
        void Rebuild()
        {
            // Removes the previous rows, including any no-friends line, before the list is laid
            // out again.
            for (int i = list.childCount - 1; i >= 0; i--) Destroy(list.GetChild(i).gameObject);
            // The Steam dialog button only shows when SteamPlatform reports the overlay available.
            overlay.gameObject.SetActive(SteamPlatform.OverlayAvailable);
            var friends = SteamPlatform.OnlineFriends();
            for (int i = 0; i < friends.Count && i < MaxRows; i++)
            {
                var f = friends[i];
                var row = UI.Rect(list, "Friend");
                row.gameObject.AddComponent<LayoutElement>().preferredHeight = 56;
                var pic = new GameObject("Avatar", typeof(RectTransform), typeof(RawImage));
                pic.transform.SetParent(row, false);
                pic.GetComponent<RawImage>().texture = SteamPlatform.Avatar(f.Id);
                UI.Place((RectTransform)pic.transform, new Vector2(0f, 0.5f), Vector2.zero, new Vector2(48, 48));
                var name = UI.Text(row, f.Name.ToUpperInvariant() + "\n<size=70%><color=#5a6270>" + f.Status + "</color></size>", 24,
                    UI.Bold, CS.Charcoal, TextAlignmentOptions.MidlineLeft);
                UI.Stretch(name.rectTransform, 60, 0, 200, 0);
                // Crew members get a name row but no INVITE button.
                if (f.InCrew) continue;
                var id = f.Id;
                // Declared before it is assigned so the click handler can relabel its own button.
                Button invite = null;
                invite = UI.SmallButton(row, "INVITE", () =>
                {
                    // Relabels the button only when SteamPlatform.Invite returns true; on false it
                    // keeps saying INVITE and can be pressed again.
                    if (SteamPlatform.Invite(id)) invite.transform.Find("Label").GetComponent<TextMeshProUGUI>().text = "INVITED";
                }, 180, 48);
                UI.Place((RectTransform)invite.transform, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(180, 48));
            }
            // Shown only when OnlineFriends returns an empty list. It takes the same 56-unit
            // height as a friend row.
            if (friends.Count == 0)
                UI.Text(list, "No friends online right now.", 24, UI.Semi, CS.CharcoalSoft, TextAlignmentOptions.Center)
                  .gameObject.AddComponent<LayoutElement>().preferredHeight = 56;
        }
    }
}
