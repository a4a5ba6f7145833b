// Stand-in for the Unity engine (not Unity itself): UnityEvent, the event system's pointer
// interfaces and the UI components, kept as state with their events (nothing is drawn).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    /// <summary>
    /// UnityEvent runs prefab-added calls and then code listeners. Toggle keeps its ToggleGroup's
    /// list up to date through the group setter, so Set can switch the other toggles off.
    /// InputField polls EventSystem.current and Input in Update.
    /// </summary>
    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }

    public sealed class CanvasGroup : Behaviour
    {
        public bool interactable = true;
    }

    public static class RectTransformUtility
    {
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // cam is ignored and true is always returned; the screen point is inverted through the
            // transform as if it were a world point, where Unity projects it with the camera and
            // can return false.
            localPoint = rect.InverseTransformPoint(screenPoint);
            return true;
        }

        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint) => rect.rect.Contains(rect.InverseTransformPoint(screenPoint));
    }

    /// <summary>Only named as "no camera" (a screen-space overlay canvas).</summary>
    public sealed class Camera : Behaviour { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    /// <summary>Calls added from a prefab (persistent) run before listeners added in code.</summary>
    public abstract class UnityEventBase
    {
        readonly List<(object target, MethodInfo method)> m_Calls = new List<(object, MethodInfo)>();
        protected readonly List<Delegate> m_Listeners = new List<Delegate>();

        internal void AddCall(object target, MethodInfo method) => m_Calls.Add((target, method));

        protected void Call(object[] args)
        {
            foreach (var (target, method) in m_Calls.ToList()) method.Invoke(target, method.GetParameters().Length == 0 ? null : args);
            foreach (var listener in m_Listeners.ToList()) listener.DynamicInvoke(args);
        }

    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => m_Listeners.Add(call);
        public void Invoke() => Call(new object[0]);
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => m_Listeners.Add(call);
        public void Invoke(T0 arg0) => Call(new object[] { arg0 });
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem
    {
        /// <summary>
        /// A plain singleton that is never null, where Unity's EventSystem is a component and
        /// current is null when the scene has none.
        /// </summary>
        public static EventSystem current { get; } = new EventSystem();
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem) { }
        public Vector2 position;
    }

    public interface IEventSystemHandler { }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour { }
}

namespace UnityEngine.UI
{
    public abstract class Graphic : UIBehaviour
    {
        public virtual Color color { get; set; } = Color.white;
        public RectTransform rectTransform => (RectTransform)transform;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Text : Graphic
    {
        string m_Text = "";
        public string text { get => m_Text; set => m_Text = value ?? ""; }
        public FontStyle fontStyle;
        public int fontSize = 14;
    }

    public class Selectable : UIBehaviour
    {
        public bool interactable = true;

        /// <summary>False when this or a parent CanvasGroup is not interactable.</summary>
        public bool IsInteractable() => interactable && GetComponentsInParent().All(g => g.interactable);

        IEnumerable<CanvasGroup> GetComponentsInParent()
        {
            for (var t = transform; t != null; t = t.parent)
            {
                var group = t.gameObject.GetComponent<CanvasGroup>();
                if (group != null) yield return group;
            }
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    public class ToggleGroup : UIBehaviour
    {
        internal readonly List<Toggle> m_Toggles = new List<Toggle>();
    }

    public class Toggle : Selectable
    {
        public class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        bool m_IsOn;
        ToggleGroup m_Group;

        public bool isOn { get => m_IsOn; set => Set(value, true); }

        public ToggleGroup group
        {
            get => m_Group;
            set
            {
                m_Group?.m_Toggles.Remove(this);
                m_Group = value;
                m_Group?.m_Toggles.Add(this);
            }
        }

        public void SetIsOnWithoutNotify(bool value) => Set(value, false);

        /// <summary>Turning one toggle of a group on turns the others off.</summary>
        void Set(bool value, bool notify)
        {
            if (m_IsOn == value) return;
            m_IsOn = value;
            if (value && m_Group != null)
            {
                foreach (var other in m_Group.m_Toggles.ToList())
                {
                    if (other != this && other != null) other.Set(false, notify);
                }
            }
            if (notify) onValueChanged.Invoke(value);
        }

        void OnDestroy() => group = null;
    }

    /// <summary>Return while the field is selected ends the edit (onEndEdit), as in a single-line field.</summary>
    public class InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        public SubmitEvent onEndEdit = new SubmitEvent();
        public string text = "";

        void Update()
        {
            if (EventSystem.current.currentSelectedGameObject != gameObject || !Input.GetKeyDown(KeyCode.Return)) return;
            EventSystem.current.SetSelectedGameObject(null);
            onEndEdit.Invoke(text);
        }
    }
}
