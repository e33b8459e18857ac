// Stand-in for the game engine (UI layout, selectable elements, event system; state only), written from this plug-in's callers.
namespace UnityEngine.UI
{
    public class GridLayoutGroup : MonoBehaviour
    {
        public enum Constraint { FixedColumnCount }
        public Constraint constraint { get; set; }
        public int constraintCount { get; set; } = 2;
    }

    /// <summary>A UI element that can take the focus.</summary>
    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
        /// <summary>Makes this element the current EventSystem's selected object (when there is one).</summary>
        public void Select() => EventSystems.EventSystem.current?.SetSelectedGameObject(gameObject);
    }
}

namespace UnityEngine.EventSystems
{
    /// <summary>Holds the selected UI object. The first live one made becomes current.</summary>
    public class EventSystem : MonoBehaviour
    {
        static EventSystem currentSystem;
        public static EventSystem current { get => currentSystem ? currentSystem : null; set => currentSystem = value; }
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
        void Awake() { if (current == null) current = this; }
        void OnDestroy() { if (ReferenceEquals(currentSystem, this)) currentSystem = null; }
    }
}
