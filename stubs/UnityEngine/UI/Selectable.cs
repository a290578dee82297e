// Stand-in for UnityEngine.UI's selectables (Selectable, Button, Scrollbar): they hold their state,
// take selection on pointer down, and Button invokes onClick on a pointer click or a submit when interactable.
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public class Selectable : UIBehaviour, IPointerDownHandler, ISelectHandler, IDeselectHandler
    {
        bool m_Interactable = true;
        public bool interactable { get => m_Interactable; set => m_Interactable = value; }

        public virtual bool IsInteractable()
        {
            // Walks every parent CanvasGroup to the root; in Unity a group with ignoreParentGroups
            // set stops the walk, but here it does not.
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                    if (g.enabled && !g.interactable) return false;
            return m_Interactable;
        }

        public virtual void Select()
        {
            var system = EventSystem.current;
            if (system != null) system.SetSelectedGameObject(gameObject);
        }

        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }

        public virtual void OnPointerDown(PointerEventData eventData)
        {
            // Unity also requires a navigation mode other than None before selecting on pointer
            // down; this check leaves it out.
            if (eventData.button == PointerEventData.InputButton.Left && IsInteractable() && EventSystem.current != null)
                EventSystem.current.SetSelectedGameObject(gameObject, eventData);
        }
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        ButtonClickedEvent m_OnClick = new ButtonClickedEvent();
        public ButtonClickedEvent onClick { get => m_OnClick; set => m_OnClick = value; }

        void Press()
        {
            if (isActiveAndEnabled && IsInteractable()) m_OnClick.Invoke();
        }
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (eventData.button == PointerEventData.InputButton.Left) Press();
        }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public class Scrollbar : Selectable { }
}
