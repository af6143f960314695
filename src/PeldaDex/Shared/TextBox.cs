using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PeldaDex.Shared
{
    // A piece of screen-fixed text on its own canvas, in a 9-sliced box, using the game's name tag font
    // unless another font is set.
    // Callers redraw every OnGUI, same as a Label.
    internal sealed class TextBox
    {
        public const float FontSize = 18f;

        // The IMGUI skin's box texture, turned into a 9-sliced sprite once.
        private static Sprite _boxSprite;
        /// <summary>
        /// Kept apart from the sprite so a missing texture is looked for only once.
        /// </summary>
        private static bool _lookedForBox;
        private static readonly RectOffset Padding = new RectOffset(12, 12, 10, 10);

        private readonly string _name;
        private readonly TextAlignmentOptions _alignment;

        private GameObject _root;
        private RectTransform _box;
        private TextMeshProUGUI _text;

        private string _measured;
        private TMP_FontAsset _measuredFont;
        private Vector2 _measuredSize;
        /// <summary>
        /// Far in the past, so the box never counts as drawn before its first Draw.
        /// </summary>
        private int _drawnFrame = -100;

        public TextBox(string name, TextAlignmentOptions alignment)
        {
            _name = name;
            _alignment = alignment;
        }

        /// Null = the game's nametag font.
        public TMP_FontAsset Font { get; set; }

        public Vector2 Measure(string text)
        {
            Prepare();
            // Measured again only when the text or font changes; otherwise the cached size is
            // returned.
            if (text != _measured || _text.font != _measuredFont)
            {
                Vector2 size = _text.GetPreferredValues(text);
                // Example: text of 100.4 by 21.2 gives 101 + 24 by 22 + 20, a 125 by 42 box.
                _measuredSize = new Vector2(Mathf.Ceil(size.x) + Padding.horizontal, Mathf.Ceil(size.y) + Padding.vertical);
                _measured = text;
                _measuredFont = _text.font;
            }
            return _measuredSize;
        }

        // Rect is IMGUI's: top-left origin, y down. This canvas's own space is UGUI's, bottom-up, so flip.
        public void Draw(Rect rect, string text)
        {
            Prepare();
            // Assigned only on change, since Draw runs on every OnGUI.
            if (_text.text != text) _text.text = text;
            _box.anchoredPosition = new Vector2(rect.x, -rect.y);
            _box.sizeDelta = rect.size;
            _drawnFrame = Time.frameCount;
        }

        // Hidden once a frame passes without a Draw, or while the panels are hidden.
        public void LateUpdate()
        {
            if (_root == null) return;
            // Draw runs in OnGUI, which comes after LateUpdate, so a draw on the previous frame
            // still counts; two frames without one hide the box.
            bool shown = Time.frameCount - _drawnFrame <= 1 && !PanelStack.Hidden;
            if (_root.activeSelf != shown) _root.SetActive(shown);
        }

        public void Destroy()
        {
            if (_root != null) Object.Destroy(_root);
        }

        private void Prepare()
        {
            // Built lazily on first use.
            if (_root == null) Build();
            // NameTagFont can stay null until a player exists; the current font is kept until
            // then.
            TMP_FontAsset font = Font != null ? Font : PlayerNames.NameTagFont();
            if (font != null && _text.font != font) _text.font = font;
            // Show-on-draw, hide-when-silent (see LateUpdate): a late-built root must count as shown.
            if (!_root.activeSelf && !PanelStack.Hidden) _root.SetActive(true);
        }

        private void Build()
        {
            _root = new GameObject("PeldaDex " + _name);
            Object.DontDestroyOnLoad(_root);
            Canvas canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = short.MaxValue - 1;   // just under the ClickBlocker's canvas
            // 1920x1080 reference resolution, matched on height.
            CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 1f;

            GameObject boxObj = new GameObject("Box", typeof(RectTransform), typeof(CanvasRenderer), typeof(Image));
            boxObj.transform.SetParent(_root.transform, false);
            _box = (RectTransform)boxObj.transform;
            _box.anchorMin = _box.anchorMax = _box.pivot = new Vector2(0f, 1f);   // top-left, like IMGUI
            Image image = boxObj.GetComponent<Image>();
            // Neither the box nor its text takes clicks; catching them is left to ClickBlocker.
            image.raycastTarget = false;
            Sprite box = BoxSprite();
            if (box != null)
            {
                image.sprite = box;
                // Sliced keeps the border corners unstretched at any box size.
                image.type = Image.Type.Sliced;
            }
            else
            {
                // No box texture - a plain fill keeps the text readable either way.
                image.color = new Color(0f, 0f, 0f, 0.65f);
            }

            GameObject textObj = new GameObject("Text", typeof(RectTransform), typeof(CanvasRenderer));
            textObj.transform.SetParent(boxObj.transform, false);
            RectTransform textRect = (RectTransform)textObj.transform;
            textRect.anchorMin = Vector2.zero;
            textRect.anchorMax = Vector2.one;
            // Inset by the same padding Measure adds, so measured text fits exactly.
            textRect.offsetMin = new Vector2(Padding.left, Padding.bottom);
            textRect.offsetMax = new Vector2(-Padding.right, -Padding.top);
            _text = textObj.AddComponent<TextMeshProUGUI>();
            _text.raycastTarget = false;
            _text.richText = true;
            _text.fontSize = FontSize;
            _text.color = Color.white;
            _text.alignment = _alignment;
            // No wrapping, so the measured width is the full line and the box is sized from it.
            _text.textWrappingMode = TextWrappingModes.NoWrap;
            _text.overflowMode = TextOverflowModes.Overflow;
            // Shown by Prepare, hidden again by LateUpdate (show-on-draw / hide-when-silent).
            _root.SetActive(false);
        }

        // The IMGUI skin's box background as a 9-sliced sprite, using the style's border; looked up once.
        private static Sprite BoxSprite()
        {
            if (!_lookedForBox)
            {
                // Set before the lookup so a missing texture isn't searched for again.
                _lookedForBox = true;
                GUIStyle style = GUI.skin.box;
                Texture2D texture = style.normal.background;
                if (texture != null)
                {
                    RectOffset b = style.border;
                    _boxSprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                        new Vector2(0.5f, 0.5f), 100f, 0,
                        SpriteMeshType.FullRect, new Vector4(b.left, b.bottom, b.right, b.top));
                }
            }
            return _boxSprite;
        }
    }
}
