// Stand-in for Unity's UnityEngine.EventSystems (EventSystem, input module, submit handling), written here from the game's callers; not the maker's code.
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components.</summary>
    public class UIBehaviour : MonoBehaviour
    {
    }

    /// <summary>Marks a component that takes UI events.</summary>
    public interface IEventSystemHandler { }

    /// <summary>Takes the submit (Enter / gamepad A) aimed at the selected object.</summary>
    public interface ISubmitHandler : IEventSystemHandler
    {
        void OnSubmit(BaseEventData eventData);
    }

    /// <summary>Told when its object becomes the selected one.</summary>
    public interface ISelectHandler : IEventSystemHandler
    {
        void OnSelect(BaseEventData eventData);
    }

    /// <summary>Told when its object stops being the selected one.</summary>
    public interface IDeselectHandler : IEventSystemHandler
    {
        void OnDeselect(BaseEventData eventData);
    }

    /// <summary>What a UI event carries.</summary>
    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { }
    }

    /// <summary>The scene's UI event hub: keeps the selected object; its input module turns device input into UI events.</summary>
    // Unity projects run the EventSystem at -1000: a submit is processed before scripts change the selection that frame.
    [DefaultExecutionOrder(-1000)]
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> enabledSystems = new List<EventSystem>();
        [System.NonSerialized] GameObject selected;

        /// <summary>The enabled EventSystem (the first enabled one while several are).</summary>
        public static EventSystem current => enabledSystems.Count > 0 ? enabledSystems[0] : null;

        public GameObject currentSelectedGameObject => selected ? selected : null;

        /// <summary>Selects the object (null: none), telling the old one's IDeselectHandlers and the new one's ISelectHandlers.</summary>
        public void SetSelectedGameObject(GameObject selected)
        {
            if (selected == this.selected) return;
            var data = new BaseEventData(this);
            var old = this.selected;
            this.selected = selected;
            if (old)
                foreach (var c in old.components.ToArray())
                    if (c is IDeselectHandler h) h.OnDeselect(data);
            if (selected)
                foreach (var c in selected.components.ToArray())
                    if (c is ISelectHandler h) h.OnSelect(data);
        }

        void OnEnable() => enabledSystems.Add(this);

        void OnDisable() => enabledSystems.Remove(this);

        // As Unity's: the current EventSystem lets its input module process each frame.
        void Update()
        {
            if (current != this) return;
            var module = GetComponent<BaseInputModule>();
            if (module && module.isActiveAndEnabled) module.Process();
        }
    }

    /// <summary>Turns device input into UI events for its EventSystem.</summary>
    [RequireComponent(typeof(EventSystem))]
    public abstract class BaseInputModule : UIBehaviour
    {
        public abstract void Process();

        /// <summary>Sends a submit to the selected object's ISubmitHandler components.</summary>
        protected void Submit(GameObject target)
        {
            if (!target || !target.activeInHierarchy) return;
            var data = new BaseEventData(GetComponent<EventSystem>());
            foreach (var c in target.components.ToArray())
                if (c is ISubmitHandler h) h.OnSubmit(data);
        }
    }
}
