// Stand-in for Unity's event system (UnityEngine.EventSystems): the selected object, the drag
// interfaces, and the two things it gives a player here: a click on a button and a drag.
using System.Linq;
using TMPro;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    public sealed class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }

        public Vector2 delta { get; set; }
    }

    public interface IBeginDragHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler { void OnEndDrag(PointerEventData eventData); }

    public sealed class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        public GameObject currentSelectedGameObject { get; private set; }

        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;

        /// <summary>
        /// Clicks the Nth active button under root, in tree order, whose GameObject's name, its
        /// parent's name or one of its own texts equals label. False when there is none.
        /// </summary>
        public static bool Click(GameObject root, string label, int n = 1)
        {
            Button hit = root.transform.GetComponentsInChildren<Button>()
                .Where(b => b.enabled && (b.gameObject.name == label || b.transform.parent?.gameObject.name == label ||
                                          b.GetComponentsInChildren<TextMeshProUGUI>().Any(t => Canvas.Shown(t) == label)))
                .Skip(n - 1).FirstOrDefault();
            hit?.onClick.Invoke();
            return hit != null;
        }

        /// <summary>Drags target by delta screen pixels: begin, one move, end.</summary>
        public static void Drag(GameObject target, Vector2 delta)
        {
            var data = new PointerEventData(current) { delta = delta };
            foreach (var h in target.transform.GetComponentsInChildren<IBeginDragHandler>()) h.OnBeginDrag(data);
            foreach (var h in target.transform.GetComponentsInChildren<IDragHandler>()) h.OnDrag(data);
            foreach (var h in target.transform.GetComponentsInChildren<IEndDragHandler>()) h.OnEndDrag(data);
        }
    }
}
