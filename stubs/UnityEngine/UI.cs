// Stand-in for the Unity engine's UI pieces the launcher uses: CanvasGroup, UnityEngine.UI (Text,
// Image, Button), UnityEngine.Events (UnityEvent, UnityAction) and UnityEngine.EventSystems (no
// raycasters here, so a raycast finds nothing). Text.TextChanged is the stand-in's own event that
// lets the host show the screen's texts.
using System;
using System.Collections.Generic;
using UnityEngine.Events;

namespace UnityEngine
{
    public sealed class CanvasGroup : Behaviour
    {
        float m_Alpha = 1f;

        public float alpha
        {
            get { return m_Alpha; }
            set { m_Alpha = Mathf.Clamp01(value); }
        }
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> calls = new List<UnityAction>();

        public void AddListener(UnityAction call)
        {
            calls.Add(call);
        }

        public void Invoke()
        {
            foreach (UnityAction call in calls.ToArray())
                call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Text : MonoBehaviour
    {
        string m_Text = string.Empty;

        /// <summary>
        /// Raised on every change of a Text's text (not Unity API).
        /// </summary>
        public static event Action<Text> TextChanged;

        /// <summary>
        /// As Unity's setter: null is stored as empty, and setting the same text changes nothing.
        /// </summary>
        public string text
        {
            get { return m_Text; }
            set
            {
                string next = value ?? string.Empty;
                if (next == m_Text)
                    return;
                m_Text = next;
                Action<Text> handler = TextChanged;
                if (handler != null)
                    handler(this);
            }
        }
    }

    public class Image : MonoBehaviour
    {
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
    }

    public class Button : MonoBehaviour
    {
        public UnityEvent onClick { get; set; } = new UnityEvent();
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        void OnEnable()
        {
            if (current == null)
                current = this;
        }

        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
        }
    }

    public class PointerEventData
    {
        public PointerEventData(EventSystem eventSystem)
        {
        }

        public Vector2 position { get; set; }
    }

    public struct RaycastResult
    {
    }
}
