using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace PelmeTec
{
    /// <summary>
    /// Gamepad menus: when the pad navigates and nothing on screen is selected, select the screen's
    /// preferred button (Prefer, set by whoever opened the screen), else the first live button.
    /// </summary>
    public class PadNavigator : MonoBehaviour
    {
        public static GameObject Prefer { get; set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            var go = new GameObject("PadNavigator");
            DontDestroyOnLoad(go);
            go.AddComponent<PadNavigator>();
        }

        void Update()
        {
            var pad = Gamepad.current;
            var es = EventSystem.current;
            if (pad == null || !es) return;
            bool navigating = pad.dpad.ReadValue().sqrMagnitude > 0.25f || pad.leftStick.ReadValue().sqrMagnitude > 0.25f
                || pad.buttonSouth.wasPressedThisFrame;
            var sel = es.currentSelectedGameObject;
            if (!navigating || (sel && sel.activeInHierarchy)) return;
            if (Prefer && Prefer.activeInHierarchy) { es.SetSelectedGameObject(Prefer); return; }
            foreach (var b in FindObjectsByType<Button>(FindObjectsSortMode.None))
                if (b.isActiveAndEnabled && b.interactable) { es.SetSelectedGameObject(b.gameObject); return; }
        }
    }
}
