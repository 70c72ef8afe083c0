// Stand-in for Unity's Input System package (InputSystemUIInputModule), written here from the game's callers; not the maker's code.
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    /// <summary>The EventSystem's input module: Enter on the keyboard or A (south) on a gamepad submits the selected object.</summary>
    public class InputSystemUIInputModule : BaseInputModule
    {
        public override void Process()
        {
            var es = GetComponent<EventSystem>();
            if (!es || !es.currentSelectedGameObject) return;
            var pad = Gamepad.current;
            if (Keyboard.current.enterKey.wasPressedThisFrame || (pad != null && pad.buttonSouth.wasPressedThisFrame))
                Submit(es.currentSelectedGameObject);
        }
    }
}
