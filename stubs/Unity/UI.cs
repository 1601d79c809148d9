// Stand-in for Unity's UnityEngine.UI, UnityEngine.Events and TextMeshPro (not the real ones): button, click event and text.
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    [Serializable]
    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();

        // Stand-in only: how many listeners are kept.
        public int ListenerCount => listeners.Count;

        public void AddListener(UnityAction call) => listeners.Add(call);
        public void RemoveAllListeners() => listeners.Clear();

        public void Invoke()
        {
            foreach (var call in listeners.ToArray()) call();
        }
    }
}

namespace UnityEngine.UI
{
    public class Button : MonoBehaviour
    {
        [Serializable]
        public class ButtonClickedEvent : Events.UnityEvent { }

        public bool interactable = true;
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }
}

namespace TMPro
{
    public class TextMeshProUGUI : UnityEngine.MonoBehaviour
    {
        public string text { get; set; } = "";

        // Stand-in only: the text the mesh was last built from (by ForceMeshUpdate).
        public string MeshText { get; private set; } = "";

        public void SetText(string sourceText) => text = sourceText;
        public void ForceMeshUpdate() => MeshText = text;
    }
}
