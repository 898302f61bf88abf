// Stand-in for the Unity engine (UnityEngine.InputSystem, UnityEngine.Audio, UnityEngine.Events,
// UnityEngine.UI, UnityEngine.EventSystems, UnityEngine.Rendering.Universal): keys that the host
// presses for one frame; audio and uGUI objects that keep their properties; events that really call
// their listeners.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum Key { None, Space, Enter, Escape, A, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Digit1, Digit2, Digit3, Digit4, Digit5, F1, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12, LeftShift, LeftCtrl, Tab }

    public class KeyControl
    {
        readonly Key key;
        internal KeyControl(Key k) { key = k; }
        public bool wasPressedThisFrame => Keyboard.pressed.Contains(key) && Keyboard.pressedFrame == Time.frameCount;
        /// <summary>
        /// A key reads as pressed only in the frame it was pressed in this stub; Unity's isPressed
        /// stays true for as long as the key is held.
        /// </summary>
        public bool isPressed => wasPressedThisFrame;
        /// <summary>
        /// Always false in this stub; Unity reports true in the frame a key is released.
        /// </summary>
        public bool wasReleasedThisFrame => false;
    }

    public class Keyboard
    {
        internal static readonly HashSet<Key> pressed = new HashSet<Key>();
        internal static int pressedFrame = -1;
        public static Keyboard current { get; } = new Keyboard();

        /// <summary>The host presses a key for the coming frame only.</summary>
        public static void Press(Key k, int frame) { if (pressedFrame != frame) pressed.Clear(); pressedFrame = frame; pressed.Add(k); }

        public KeyControl this[Key k] => new KeyControl(k);
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl eKey => this[Key.E];
        public KeyControl tKey => this[Key.T];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl f5Key => this[Key.F5];
        public KeyControl f6Key => this[Key.F6];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl f8Key => this[Key.F8];
        public KeyControl f9Key => this[Key.F9];
        public KeyControl f10Key => this[Key.F10];
        public KeyControl f11Key => this[Key.F11];
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
    public class AudioMixer : Object { }
}

namespace UnityEngine
{
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offset) { Array.Copy(d, 0, data, offset, Math.Min(d.Length, data.Length - offset)); return true; }
        public bool SetData(Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<float> d, int offset) => SetData((float[])d, offset);
        public bool GetData(float[] d, int offset) { Array.Copy(data, offset, d, 0, Math.Min(d.Length, data.Length - offset)); return true; }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop, playOnAwake = true, mute, bypassEffects, ignoreListenerPause;
        public float volume = 1, pitch = 1, spatialBlend, minDistance = 1, maxDistance = 500, spread, dopplerLevel = 1, time, reverbZoneMix = 1;
        public int priority = 128;
        public AudioRolloffMode rolloffMode;
        public Audio.AudioMixerGroup outputAudioMixerGroup;
        bool playing;
        public bool isPlaying => playing && isActiveAndEnabled && clip != null;
        public void Play() => playing = true;
        public void Stop() => playing = false;
        public void Pause() => playing = false;
        public void UnPause() => playing = true;
        /// <summary>
        /// Plays nothing in this stub, unlike Unity, which plays the given clip once alongside the
        /// source's own clip.
        /// </summary>
        public void PlayOneShot(AudioClip c) { }
        public void PlayOneShot(AudioClip c, float v) { }
    }

    public class AudioListener : Behaviour { public static float volume = 1; }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 a);

    public abstract class UnityEventBase : Il2CppSystem.Object
    {
        internal readonly List<(Object target, string method)> persistent = new List<(Object, string)>();
        public int GetPersistentEventCount() => persistent.Count;
        public Object GetPersistentTarget(int i) => persistent[i].target;
        public string GetPersistentMethodName(int i) => persistent[i].method;
        public void RemoveAllListeners() => ClearRuntime();
        protected abstract void ClearRuntime();
    }

    public class UnityEvent : UnityEventBase
    {
        readonly List<UnityAction> calls = new List<UnityAction>();
        public void AddListener(UnityAction a) => calls.Add(a);
        public void RemoveListener(UnityAction a) => calls.Remove(a);
        protected override void ClearRuntime() => calls.Clear();
        public void Invoke() { foreach (var c in calls.ToArray()) c(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        readonly List<UnityAction<T0>> calls = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> a) => calls.Add(a);
        public void RemoveListener(UnityAction<T0> a) => calls.Remove(a);
        protected override void ClearRuntime() => calls.Clear();
        public void Invoke(T0 v) { foreach (var c in calls.ToArray()) c(v); }
    }
}

namespace UnityEngine.EventSystems
{
    public class UIBehaviour : MonoBehaviour { }
    public class EventSystem : UIBehaviour
    {
        public static EventSystem current => FindObjectOfType<EventSystem>();
        public GameObject currentSelectedGameObject;
        public void SetSelectedGameObject(GameObject g) => currentSelectedGameObject = g;
    }
}

namespace UnityEngine.UI
{
    public class Graphic : EventSystems.UIBehaviour
    {
        // A UI element lays out by a RectTransform, which takes the plain Transform's place.
        internal override void Added() { if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>(); base.Added(); }
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => transform as RectTransform;
    }
    public class MaskableGraphic : Graphic { }
    public class Text : MaskableGraphic { public string text = ""; public int fontSize = 14; public TextAnchor alignment; }
    public class Image : MaskableGraphic { public Sprite sprite; public float fillAmount = 1; public bool preserveAspect; }
    public class RawImage : MaskableGraphic { public Texture texture; }

    public class Selectable : EventSystems.UIBehaviour { public bool interactable = true; }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : Events.UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();

        /// <summary>A click as the host's pointer makes it: only on an interactable, active button.</summary>
        public static bool ClickByText(string text)
        {
            foreach (var b in FindObjectsOfType<Button>())
            {
                if (!b.interactable) continue;
                var labels = b.GetComponentsInChildren<Text>().Select(t => t.text)
                    .Concat(b.GetComponentsInChildren<Il2CppTMPro.TMP_Text>().Select(t => t.text));
                if (labels.Any(l => l == text) || b.name == text) { b.onClick.Invoke(); return true; }
            }
            return false;
        }
    }

    public class Toggle : Selectable
    {
        bool on;
        public class ToggleEvent : Events.UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        public bool isOn { get => on; set { if (on == value) return; on = value; onValueChanged.Invoke(value); } }
    }

    public class InputField : Selectable
    {
        public string text = "";
    }

    public class Slider : Selectable { public float value, minValue, maxValue = 1; }
    public class ScrollRect : EventSystems.UIBehaviour { public RectTransform content; }
    public class LayoutElement : EventSystems.UIBehaviour { public float preferredWidth = -1, preferredHeight = -1, minWidth = -1, minHeight = -1, flexibleWidth = -1, flexibleHeight = -1; public bool ignoreLayout; }
    public class GraphicRaycaster : EventSystems.UIBehaviour { }
    /// <summary>
    /// Does nothing in this stub; Unity recomputes the layout of the given rect and its children at
    /// once.
    /// </summary>
    public static class LayoutRebuilder { public static void ForceRebuildLayoutImmediate(RectTransform r) { } }
}

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }
    public class Canvas : Behaviour
    {
        internal override void Added() { if (!(transform is RectTransform)) gameObject.AddComponent<RectTransform>(); }
        public int sortingOrder;
        public RenderMode renderMode;
        public bool overrideSorting;
        public Camera worldCamera;
    }
    public class CanvasGroup : Behaviour { public float alpha = 1; public bool interactable = true, blocksRaycasts = true; }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalLightData : MonoBehaviour { public bool usePipelineSettings = true; }
    public class DecalProjector : Behaviour { public Vector3 size = Vector3.one, pivot; public Material material; }
    public class UniversalAdditionalCameraData : MonoBehaviour { public bool renderPostProcessing; }
}
