// Stand-in for Unity's UI (Canvas, UnityEngine.UI, UnityEngine.EventSystems) and TextMeshPro: nothing is
// rendered; components keep what they are set to, so the stand-in game can list what is on screen, and
// text is measured from its length. Only the members the project calls.
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay }
    public sealed class Canvas : Behaviour { public RenderMode renderMode; public int sortingOrder; }
    public sealed class CanvasRenderer : Component { }
}

namespace UnityEngine.UI
{
    public sealed class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight }
        public ScaleMode uiScaleMode;
        public Vector2 referenceResolution;
        public ScreenMatchMode screenMatchMode;
        public float matchWidthOrHeight;
    }

    public sealed class GraphicRaycaster : Behaviour { }

    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public sealed class Image : Graphic
    {
        public enum Type { Simple, Sliced }
        public Sprite sprite;
        public Type type;
    }
}

namespace UnityEngine.EventSystems
{
    public sealed class EventSystem : Behaviour
    {
        public static EventSystem current => Object.FindAnyObjectByType<EventSystem>();
        public GameObject currentSelectedGameObject { get; private set; }
        public void SetSelectedGameObject(GameObject selected) => currentSelectedGameObject = selected;
    }
}

namespace TMPro
{
    public enum TextAlignmentOptions { Center, Left }
    public enum TextWrappingModes { NoWrap, Normal }
    public enum TextOverflowModes { Overflow }
    public sealed class TMP_FontAsset : UnityEngine.Object { }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public bool richText;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment;
        public TextWrappingModes textWrappingMode;
        public TextOverflowModes overflowMode;

        /// <summary>Every character half the font size wide, every line 1.2 times its height; tags take no room.</summary>
        public UnityEngine.Vector2 GetPreferredValues(string value)
        {
            string[] lines = Regex.Replace(value, "<[^<>]*>", "").Split('\n');
            return new UnityEngine.Vector2(lines.Max(l => l.Length) * fontSize * 0.5f, lines.Length * fontSize * 1.2f);
        }
    }

    /// <summary>Text on a canvas.</summary>
    public sealed class TextMeshProUGUI : TMP_Text { }
    /// <summary>Text in the world, such as a name tag.</summary>
    public sealed class TextMeshPro : TMP_Text { }
}
