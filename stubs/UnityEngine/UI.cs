// Stand-in for Unity's uGUI: events, the event system, raycasters, images and buttons.
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);

    public enum UnityEventCallState { Off, EditorAndRuntime, RuntimeOnly }

    /// <summary>Persistent listeners stand for the ones set in the editor; runtime ones are added by code.</summary>
    public class UnityEvent
    {
        private readonly List<(UnityAction Call, UnityEventCallState State)> _persistent =
            new List<(UnityAction, UnityEventCallState)>();
        private readonly List<UnityAction> _runtime = new List<UnityAction>();

        public void AddListener(UnityAction call) => _runtime.Add(call);
        public void RemoveAllListeners() => _runtime.Clear();
        public int GetPersistentEventCount() => _persistent.Count;

        public void SetPersistentListenerState(int index, UnityEventCallState state) =>
            _persistent[index] = (_persistent[index].Call, state);

        /// <summary>For the host, in place of the editor.</summary>
        public void AddPersistentListener(UnityAction call) =>
            _persistent.Add((call, UnityEventCallState.RuntimeOnly));

        public void Invoke()
        {
            foreach (var (call, state) in _persistent.ToList())
            {
                if (state != UnityEventCallState.Off)
                    call();
            }
            foreach (UnityAction call in _runtime.ToList())
                call();
        }

        internal void CopyPersistentTo(UnityEvent target) => target._persistent.AddRange(_persistent);
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }

    public class EventSystem : UIBehaviour
    {
        /// <summary>The enabled, active event system, if there is one.</summary>
        public static EventSystem current =>
            Object.FindObjectsOfType<EventSystem>().FirstOrDefault(e => e.isActiveAndEnabled);

        /// <summary>Nothing in this stand-in is hit by a raycast.</summary>
        public void RaycastAll(List<RaycastResult> results) { }
    }

    public abstract class BaseRaycaster : UIBehaviour { }

    public struct RaycastResult
    {
        public GameObject gameObject;
    }
}

namespace UnityEngine.UI
{
    public class GraphicRaycaster : BaseRaycaster { }

    public class Graphic : UIBehaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public bool preserveAspect { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A copy keeps the persistent listeners only, in an event of its own.</summary>
        internal override Component CloneFor(GameObject owner)
        {
            var copy = (Button)base.CloneFor(owner);
            copy.onClick = new ButtonClickedEvent();
            onClick.CopyPersistentTo(copy.onClick);
            return copy;
        }
    }
}
