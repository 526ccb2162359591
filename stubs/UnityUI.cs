// Stand-in for Unity's UI (UnityEngine.UI, UnityEngine.Events) and TextMeshPro (TMPro): buttons with
// click events, images and text, as the plug-in and the game's panel use them.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction call in listeners.ToArray()) call();
        }

        /// <summary>A new event holding the same listeners, for a copied button.</summary>
        internal T CopyAs<T>() where T : UnityEvent, new()
        {
            var copy = new T();
            copy.listeners.AddRange(listeners);
            return copy;
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Selectable : MonoBehaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick { get; set; } = new ButtonClickedEvent();

        /// <summary>A pointer click: fires only on a shown, interactable button.</summary>
        public bool Click()
        {
            if (!interactable || !gameObject.activeInHierarchy) return false;
            onClick.Invoke();
            return true;
        }

        protected internal override Component CopyTo(GameObject owner)
        {
            var copy = (Button)base.CopyTo(owner);
            copy.onClick = onClick.CopyAs<ButtonClickedEvent>();
            return copy;
        }
    }

    public class Image : MonoBehaviour
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
    }
}

namespace TMPro
{
    using UnityEngine;

    public class TMP_Text : MonoBehaviour
    {
        public string text { get; set; } = "";
        public Color color { get; set; } = Color.white;
    }
}
