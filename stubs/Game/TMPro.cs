// Stand-in for the game's TextMeshPro assembly (Il2CppTMPro): text components that keep their text.
using UnityEngine;

namespace Il2CppTMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, Center = 514, Left = 513, Right = 516, Midline = 4610, Capline = 8706 }
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2 }

    public class TMP_FontAsset : Object { }

    public class TMP_Text : UnityEngine.UI.MaskableGraphic
    {
        public string text = "";
        public float fontSize = 36, fontSizeMin, fontSizeMax;
        public bool enableAutoSizing, enableWordWrapping = true, richText = true;
        public TMP_FontAsset font;
        public TextAlignmentOptions alignment;
        public FontStyles fontStyle;
        public Material fontSharedMaterial;
        public void SetText(string t) => text = t;
        /// <summary>
        /// Does nothing in this stub, unlike TextMeshPro, where it rebuilds the text's mesh at
        /// once.
        /// </summary>
        public void ForceMeshUpdate() { }
    }

    public class TextMeshPro : TMP_Text { }
    public class TextMeshProUGUI : TMP_Text { }
    public class TMP_InputField : UnityEngine.UI.Selectable { public string text = ""; }
}
