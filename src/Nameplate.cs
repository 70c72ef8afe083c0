/*
 * Each remote player gets a screen-space name tag and a coloured ground ring, both built once by
 * Attach under a shared overlay canvas. Every LateUpdate, the tag projects a point above the
 * player, or above the carried body, into screen space. It then positions and scales the tag like
 * a world object within clamped limits and picks the label from the player's state. It also
 * toggles the voice badge, clipboard tag and ring. Refresh runs on attach and then about every
 * half second to re-read the colour and rebuild the cached name strings. Once the player object is
 * gone, the tag destroys itself on its next LateUpdate.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace PelmeTec
{
    /// <summary>
    /// Name tag floating over another player's head, on its own overlay canvas and scaled as if
    /// it were a world object. Also owns the crew-coloured ring under the player's feet, the
    /// clipboard tag and the voice badge.
    /// </summary>
    public class Nameplate : MonoBehaviour
    {
        NetworkPlayer player;
        TextMeshProUGUI label;
        Image bg;
        CanvasGroup group;
        Transform ring;
        Renderer ringRenderer;
        Image voiceBadge;
        Image voiceIcon;
        RectTransform clipTag;

        // Upper-case variants of the name, rebuilt only when the display name changes
        string rawName;
        string upperName;
        string cargoName;
        string koName;
        /// <summary>
        /// The exact string instance last written to the label. LateUpdate compares it by
        /// reference, which works because the cached variants are only reallocated when the name
        /// changes, so label.text is set only on a real switch.
        /// </summary>
        string shown;

        const string Scream = "AAAAAA!";
        const float ScreamSpeed = 8.5f;             // Airborne faster than this and the tag screams

        /// <summary>
        /// Shared by every nameplate and created lazily by Layer; Unity's null check on it means a
        /// destroyed canvas is rebuilt on the next call.
        /// </summary>
        static RectTransform layer;
        float nextRefresh;

        static RectTransform Layer()
        {
            if (layer) return layer;
            var root = UI.Canvas("NameplateCanvas", 17);
            // Without a raycaster the overlay never intercepts pointer input meant for other UI.
            Destroy(root.GetComponent<GraphicRaycaster>());
            DontDestroyOnLoad(root.gameObject);
            return layer = (RectTransform)root.transform;
        }

        public static void Attach(NetworkPlayer p)
        {
            var go = new GameObject("Nameplate_" + p.OwnerClientId, typeof(RectTransform));
            go.transform.SetParent(Layer(), false);
            var rt = (RectTransform)go.transform;
            // Bottom-left anchors make anchoredPosition line up with WorldToScreenPoint pixels,
            // whose origin is also bottom-left, once multiplied by the canvas scale.
            rt.anchorMin = rt.anchorMax = Vector2.zero;
            rt.sizeDelta = new Vector2(260, 60);

            var n = go.AddComponent<Nameplate>();
            n.player = p;
            n.group = go.AddComponent<CanvasGroup>();
            n.group.blocksRaycasts = false;

            n.bg = UI.Img(rt, UiSprites.Rounded, p.Color, "Bg");
            UI.Place(n.bg.rectTransform, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(200, 54));
            n.label = UI.Text(rt, p.DisplayName.ToUpper(), 40, UI.Bold, Color.white, TextAlignmentOptions.Center, "Text");
            UI.Stretch(n.label.rectTransform, 30, 0, 30, 0);
            n.label.enableAutoSizing = true;
            n.label.fontSizeMin = 18;
            n.label.fontSizeMax = 40;

            // Tag above the name while this player holds the clipboard
            n.clipTag = UI.Rect(rt, "ClipboardTag");
            UI.Place(n.clipTag, new Vector2(0.5f, 1f), new Vector2(0, 36), new Vector2(170, 32), new Vector2(0.5f, 0f));
            UI.Stretch(UI.Img(n.clipTag, UiSprites.RoundedSmall, CS.SafetyYellow, "Bg").rectTransform, 0, 0, 0, 0);
            UI.Stretch(UI.Text(n.clipTag, "HAS THE CLIPBOARD", 22, UI.Bold, CS.Charcoal, TextAlignmentOptions.Center, "Text").rectTransform, 0, 0, 0, 0);
            n.clipTag.gameObject.SetActive(false);

            UI.Place(UI.Img(rt, UiSprites.Circle, p.Color, "Dot").rectTransform, new Vector2(0.5f, 0f), new Vector2(0, -10), new Vector2(18, 18));

            // Voice badge left of the name: shown while talking or muted
            n.voiceBadge = UI.Img(rt, UiSprites.Circle, new Color(0.1f, 0.12f, 0.15f, 0.9f), "VoiceBadge");
            UI.Place(n.voiceBadge.rectTransform, new Vector2(0.5f, 0.5f), new Vector2(-132, 0), new Vector2(56, 56));
            n.voiceIcon = UI.Img(n.voiceBadge.transform, Icons.Get("speaker"), Color.white, "Icon");
            UI.Stretch(n.voiceIcon.rectTransform, 8, 8, 8, 8);
            n.voiceBadge.gameObject.SetActive(false);

            // Crew-coloured ring on the ground under the player
            var ringGo = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The ring is decoration only, so its collider is removed to keep it out of physics.
            Destroy(ringGo.GetComponent<Collider>());
            ringGo.name = "CrewRing";
            ringGo.transform.SetParent(p.transform, false);
            ringGo.transform.localPosition = Vector3.up * 0.04f;
            ringGo.transform.localScale = new Vector3(1.5f, 0.01f, 1.5f);
            n.ring = ringGo.transform;
            n.ringRenderer = ringGo.GetComponent<Renderer>();
            // The material is shared; Refresh tints each ring through a property block so no
            // per-player material copy is made.
            n.ringRenderer.sharedMaterial = Resources.Load<Material>("CS_Ring");
            n.ringRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            // Fills the cached name strings before the first LateUpdate, which would otherwise
            // assign a null upperName to the label.
            n.Refresh();
        }

        void Refresh()
        {
            if (!player) return;

            bg.color = player.Color;

            var name = player.DisplayName;
            // On the first call rawName is null, so the caches are always built.
            if (name != rawName)
            {
                rawName = name;
                upperName = name.ToUpper();
                cargoName = upperName + " (CARGO)";
                koName = upperName + ": OUT COLD";
            }

            var block = new MaterialPropertyBlock();
            block.SetColor("_BaseColor", new Color(player.Color.r, player.Color.g, player.Color.b, 0.55f));
            ringRenderer.SetPropertyBlock(block);
        }

        void LateUpdate()
        {
            if (!player)
            {
                Destroy(gameObject);
                return;
            }

            if (Time.time > nextRefresh)
            {
                nextRefresh = Time.time + 0.5f;
                Refresh();
            }

            // Over the head, or over the carried body when someone's hauling this player
            var head = player.transform.position + (player.IsCarried
                ? player.transform.up * 1f + Vector3.up * 1.1f
                : Vector3.up * 3.05f);
            var cam = PlayerCameraRig.Current ? PlayerCameraRig.Current.Cam : Camera.main;
            // With no camera, Vector3.back gives depth -1, so the tag counts as off screen and is
            // hidden.
            var p = cam ? cam.WorldToScreenPoint(head) : Vector3.back;
            // Depth in world units in front of the camera; the 0.5 cutoff also keeps the division
            // below away from tiny distances.
            bool onScreen = p.z > 0.5f;

            if (onScreen)
            {
                var rt = (RectTransform)transform;
                float scale = UI.CanvasScale(layer);
                rt.anchoredPosition = new Vector2(p.x, p.y) * scale;

                // Sized as a world object, with the shrink flattened out so it stays readable far away
                float dist = p.z;
                // The distance factor is dist/14 clamped to 0.45–2.2. At 14 units it is 1; at 3
                // units it clamps to 0.45; at 40 units, 2.86 clamps to 2.2, so far tags shrink
                // less than true perspective.
                float worldSize = 0.0085f * Mathf.Clamp(dist / 14f, 0.45f, 2.2f);
                // Screen pixels per world unit at this depth: screen height over the frustum
                // height 2·d·tan(fov/2). With 1080 px, a 60° FOV and d=14 that is about 66.8,
                // giving a local scale of about 0.57 times the canvas scale.
                float pixelsPerUnit = Screen.height / (2f * dist * Mathf.Tan(cam.fieldOfView * 0.5f * Mathf.Deg2Rad));
                rt.localScale = Vector3.one * (worldSize * pixelsPerUnit * scale);
            }

            var motor = player.Motor;
            // Priority runs carried, then fast airborne, then knocked out, then the plain name; a
            // carried knocked-out player shows the cargo text.
            var text = player.IsCarried ? cargoName
                : motor && !motor.Grounded && motor.PlanarSpeed > ScreamSpeed ? Scream
                : player.KnockedOut ? koName
                : upperName;
            if (!ReferenceEquals(text, shown)) label.text = shown = text;

            // Hidden through alpha rather than deactivation so LateUpdate keeps running. The local
            // owner and drivers never see a tag.
            bool visible = onScreen && !player.IsOwner && !player.Driving.Value;
            group.alpha = visible ? 1f : 0f;

            UpdateVoiceBadge();

            var shift = ShiftManager.Instance;
            bool holdsClipboard = shift && shift.ClipboardHolder == player;
            if (clipTag.gameObject.activeSelf != holdsClipboard) clipTag.gameObject.SetActive(holdsClipboard);

            // The ring would float or clip while the player is in a vehicle or being carried.
            ring.gameObject.SetActive(!player.Driving.Value && !player.IsCarried);
        }

        void UpdateVoiceBadge()
        {
            var voice = VoiceChat.Instance;
            // A muted player is never treated as speaking, so the badge appears for exactly one of
            // the two states.
            bool muted = voice && VoiceSettings.IsMuted(player);
            bool speaking = voice && !muted && voice.IsSpeaking(player);
            bool show = muted || speaking;

            if (voiceBadge.gameObject.activeSelf != show) voiceBadge.gameObject.SetActive(show);
            if (!show) return;

            bool radio = speaking && player.OnRadio.Value;
            voiceIcon.sprite = Icons.Get(muted ? "speaker_off" : radio ? "radio" : "speaker");
            voiceIcon.color = muted ? new Color(1f, 1f, 1f, 0.5f) : radio ? CS.SafetyOrange : Color.white;
            // While speaking, the badge pulses between 0.9 and 1.1 scale at 18 rad/s, about 2.9
            // times a second.
            voiceBadge.transform.localScale = Vector3.one * (speaking ? 1f + 0.1f * Mathf.Sin(Time.time * 18f) : 1f);
        }
    }
}
