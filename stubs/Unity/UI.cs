// Stand-in for Unity's UI, TextMeshPro, events and video: plain holders of what the scripts set and read.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public class UnityEvent
    {
        readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke()
        {
            foreach (var l in listeners.ToArray()) l();
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
        public float fillAmount { get; set; } = 1f;
    }

    public class Selectable : Behaviour
    {
        public bool interactable { get; set; } = true;
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Toggle : Selectable
    {
        /// <summary>
        /// Setting isOn here only stores the flag; Unity's Toggle also raises onValueChanged and
        /// notifies its ToggleGroup, which this stub never does.
        /// </summary>
        public bool isOn { get; set; }
    }

    public class ToggleGroup : Behaviour { }

    public class Slider : Selectable
    {
        float v;
        /// <summary>
        /// The value is clamped to a fixed 0..1 and no event is raised; Unity clamps to
        /// minValue..maxValue, which default to 0 and 1, and fires onValueChanged.
        /// </summary>
        public float value { get => v; set => v = Math.Clamp(value, 0f, 1f); }
    }
}

namespace TMPro
{
    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : UnityEngine.UI.Selectable
    {
        public string text { get; set; } = "";
    }
}

namespace UnityEngine.Video
{
    public enum VideoSource { VideoClip, Url }

    /// <summary>No decoder: Play on an existing file plays, and loopPointReached fires on the next frame.</summary>
    public class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public event EventHandler loopPointReached;
        int playFrame;
        public VideoSource source { get; set; }
        public string url { get; set; } = "";
        public bool isPlaying { get; private set; }

        public void Play()
        {
            if (!File.Exists(url))
            {
                Debug.LogError("VideoPlayer cannot play url : " + url);
                return;
            }
            isPlaying = true;
            playFrame = Engine.Frame;
        }

        public void Stop() => isPlaying = false;

        void Update()
        {
            if (!isPlaying || Engine.Frame <= playFrame) return;
            isPlaying = false;
            loopPointReached?.Invoke(this);
        }
    }
}
