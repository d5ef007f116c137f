// A plain stand-in for the engine's API, written from OrbitalManager.cs's calls: not the engine.
// UI components hold their values; the host delivers clicks through onClick.Invoke.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> _listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) { _listeners.Add(call); }
        public void RemoveAllListeners() { _listeners.Clear(); }
        public void Invoke() { foreach (var call in _listeners.ToArray()) call(); }
    }
}

namespace UnityEngine.UI
{
    public class Slider : MonoBehaviour
    {
        public float value { get; set; }
    }

    public class Button : MonoBehaviour
    {
        public UnityEngine.Events.UnityEvent onClick { get; private set; } = new UnityEngine.Events.UnityEvent();

        // Listeners added while running are not copied to a clone.
        internal override Component Clone()
        {
            var copy = (Button)base.Clone();
            copy.onClick = new UnityEngine.Events.UnityEvent();
            return copy;
        }
    }
}

namespace UnityEngine.EventSystems
{
    public class EventSystem : MonoBehaviour
    {
        public static EventSystem current { get; set; }

        // No UI is hit-tested here, so the pointer is never over it.
        public bool IsPointerOverGameObject() => false;
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.MonoBehaviour
    {
        public string text { get; set; }
        public UnityEngine.Color color { get; set; }
    }

    public class TextMeshPro : TMP_Text { }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";
    }
}
