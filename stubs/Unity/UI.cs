// Stand-in for Unity's UI package (UnityEngine.UI) and the engine's UI value types: components hold
// their state and raise their events the way uGUI does (clicks, toggles, slider clamping, input
// fields, dropdown lists); layout and drawing are inert. Not the real package.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine
{
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap, Overflow }
    public enum VerticalWrapMode { Truncate, Overflow }

    public partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    [Serializable]
    public partial class RectOffset
    {
        public int left, right, top, bottom;
        public RectOffset() { }
        public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
        public int horizontal => left + right;
        public int vertical => top + bottom;
    }

    public static partial class RectTransformUtility
    {
        /// <summary>The screen point in the rect's local space (an overlay canvas: screen and world coincide).</summary>
        public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
        {
            // The camera argument is ignored and the result is always true. Unity casts from the
            // camera (or along the forward axis when it is null) onto the rect's plane and returns
            // false when that plane is not hit.
            localPoint = rect.InverseTransformPoint(new Vector3(screenPoint.x, screenPoint.y, rect.position.z));
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public partial class Graphic : UIBehaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
        public RectTransform rectTransform => (RectTransform)transform;
    }
    public partial class MaskableGraphic : Graphic { }
    public partial class Image : MaskableGraphic
    {
        public Sprite sprite;
        public bool preserveAspect;
    }
    public partial class RawImage : MaskableGraphic { public Texture texture; }
    public partial class Text : MaskableGraphic
    {
        [SerializeField] private string _text = "";
        public string text { get => _text; set => _text = value ?? ""; }
        public Font font;
        public int fontSize = 14;
        public TextAnchor alignment;
        public HorizontalWrapMode horizontalOverflow;
        public VerticalWrapMode verticalOverflow;
    }

    [Serializable]
    public partial struct ColorBlock
    {
        public Color normalColor, highlightedColor, pressedColor, selectedColor, disabledColor;
        public float colorMultiplier, fadeDuration;
        public static ColorBlock defaultColorBlock => new ColorBlock
        {
            normalColor = Color.white, highlightedColor = new Color32(245, 245, 245, 255), pressedColor = new Color32(200, 200, 200, 255),
            selectedColor = new Color32(245, 245, 245, 255), disabledColor = new Color32(200, 200, 200, 128), colorMultiplier = 1f, fadeDuration = 0.1f,
        };
    }

    [Serializable]
    public partial struct Navigation
    {
        [Flags] public enum Mode { None = 0, Horizontal = 1, Vertical = 2, Automatic = 3, Explicit = 4 }
        public Mode mode;
        public static Navigation defaultNavigation => new Navigation { mode = Mode.Automatic };
    }

    public partial class Selectable : UIBehaviour, ISelectHandler, IDeselectHandler
    {
        public bool interactable = true;
        public Navigation navigation = Navigation.defaultNavigation;
        public ColorBlock colors = ColorBlock.defaultColorBlock;
        public Graphic targetGraphic;

        /// <summary>Interactable and not inside a non-interactable CanvasGroup.</summary>
        public bool IsInteractable()
        {
            if (!interactable) return false;
            // Every CanvasGroup up the parent chain counts here, disabled ones included, and the
            // walk never stops early. Unity's Selectable skips disabled groups and stops climbing
            // at a group with ignoreParentGroups set.
            for (var t = transform; t != null; t = t.parent)
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.interactable) return false;
                }
            return true;
        }
        public virtual void Select() => EventSystem.current?.SetSelectedGameObject(gameObject);
        public virtual void OnSelect(BaseEventData eventData) { }
        public virtual void OnDeselect(BaseEventData eventData) { }
    }

    public partial class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public partial class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
        private void Press() { if (IsActive() && IsInteractable()) onClick.Invoke(); }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) Press(); }
        public virtual void OnSubmit(BaseEventData eventData) => Press();
    }

    public partial class Toggle : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable] public partial class ToggleEvent : UnityEvent<bool> { }
        public ToggleEvent onValueChanged = new ToggleEvent();
        [SerializeField] private bool _isOn;
        public bool isOn { get => _isOn; set => Set(value, true); }
        public void SetIsOnWithoutNotify(bool value) => Set(value, false);
        private void Set(bool value, bool notify)
        {
            if (_isOn == value) return;
            _isOn = value;
            if (notify) onValueChanged.Invoke(value);
        }
        private void InternalToggle() { if (IsActive() && IsInteractable()) isOn = !isOn; }
        public virtual void OnPointerClick(PointerEventData eventData) { if (eventData.button == PointerEventData.InputButton.Left) InternalToggle(); }
        public virtual void OnSubmit(BaseEventData eventData) => InternalToggle();
    }

    /// <summary>The value is kept within minValue..maxValue (rounded when wholeNumbers); changing the range re-clamps it.</summary>
    public partial class Slider : Selectable
    {
        [Serializable] public partial class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        [SerializeField] private float _minValue, _maxValue = 1f, _value;
        [SerializeField] private bool _wholeNumbers;
        public float minValue { get => _minValue; set { if (_minValue == value) return; _minValue = value; Set(_value, true); } }
        public float maxValue { get => _maxValue; set { if (_maxValue == value) return; _maxValue = value; Set(_value, true); } }
        public bool wholeNumbers { get => _wholeNumbers; set { if (_wholeNumbers == value) return; _wholeNumbers = value; Set(_value, true); } }
        public float value { get => _wholeNumbers ? Mathf.Round(_value) : _value; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        private void Set(float input, bool notify)
        {
            var v = Mathf.Clamp(input, _minValue, _maxValue);
            if (_wholeNumbers) v = Mathf.Round(v);
            if (_value == v) return;
            _value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public partial class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public Direction direction;
        public RectTransform handleRect;
    }

    /// <summary>What the uGUI and TMP input fields share (a stand-in base, not Unity API): selecting it
    /// (EventSystem) or ActivateInputField focuses it; Return while focused, or losing the selection,
    /// ends the edit and raises onEndEdit.</summary>
    public abstract partial class StandInInputField : Selectable, IUpdateSelectedHandler, ISubmitHandler
    {
        [Serializable] public partial class SubmitEvent : UnityEvent<string> { }
        [Serializable] public partial class OnChangeEvent : UnityEvent<string> { }
        public SubmitEvent onEndEdit = new SubmitEvent();
        public OnChangeEvent onValueChanged = new OnChangeEvent();
        public Graphic placeholder;
        [SerializeField] private string _text = "";
        protected abstract void ShowText(string value);
        public string text
        {
            get => _text;
            set
            {
                value ??= "";
                if (_text == value) return;
                _text = value;
                ShowText(value);
                onValueChanged.Invoke(value);
            }
        }
        public bool isFocused { get; private set; }
        public void ActivateInputField() { if (IsActive() && IsInteractable()) isFocused = true; }
        public void DeactivateInputField() { if (!isFocused) return; isFocused = false; onEndEdit.Invoke(_text); }
        public override void OnSelect(BaseEventData eventData) => ActivateInputField();
        public override void OnDeselect(BaseEventData eventData) => DeactivateInputField();
        public virtual void OnSubmit(BaseEventData eventData) { if (!isFocused) ActivateInputField(); }
        public virtual void OnUpdateSelected(BaseEventData eventData)
        {
            if (!isFocused) return;
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) DeactivateInputField();
            eventData.Use();
        }
    }

    public partial class InputField : StandInInputField
    {
        public enum ContentType { Standard, Autocorrected, IntegerNumber, DecimalNumber, Alphanumeric, Name, EmailAddress, Password, Pin, Custom }
        /// <summary>
        /// The content type is only stored: text set on this field is never filtered by it. Unity's
        /// InputField validates each character against its content type.
        /// </summary>
        public ContentType contentType;
        public Text textComponent;
        protected override void ShowText(string value) { if (textComponent != null) textComponent.text = value; }
    }

    /// <summary>Show() builds the "Dropdown List" from the template under the root canvas, one Toggle item
    /// per option; choosing an item sets the value and closes the list.</summary>
    public partial class Dropdown : Selectable, IPointerClickHandler, ISubmitHandler
    {
        [Serializable]
        public partial class OptionData
        {
            public string text;
            public Sprite image;
            public OptionData() { }
            public OptionData(string text) { this.text = text; }
            public OptionData(string text, Sprite image) { this.text = text; this.image = image; }
        }
        [Serializable] public partial class DropdownEvent : UnityEvent<int> { }

        public RectTransform template;
        public Text captionText;
        public Text itemText;
        public DropdownEvent onValueChanged = new DropdownEvent();
        [SerializeField] private List<OptionData> _options = new List<OptionData>();
        [SerializeField] private int _value;
        private GameObject _list;

        public List<OptionData> options { get => _options; set { _options = value; RefreshShownValue(); } }
        public int value { get => _value; set => Set(value, true); }
        public void SetValueWithoutNotify(int input) => Set(input, false);
        private void Set(int input, bool notify)
        {
            if (input == _value || _options.Count == 0) return;
            _value = Mathf.Clamp(input, 0, _options.Count - 1);
            RefreshShownValue();
            if (notify) onValueChanged.Invoke(_value);
        }
        public void RefreshShownValue()
        {
            if (captionText != null) captionText.text = _value >= 0 && _value < _options.Count ? _options[_value].text ?? "" : "";
        }
        public void AddOptions(List<OptionData> options) { _options.AddRange(options); RefreshShownValue(); }
        public void AddOptions(List<string> options) { foreach (var s in options) _options.Add(new OptionData(s)); RefreshShownValue(); }
        public void ClearOptions() { _options.Clear(); _value = 0; RefreshShownValue(); }

        public void Show()
        {
            // No blocker is created behind the list, so a click outside it does not close it.
            // Unity's Show adds a full-screen Blocker that calls Hide.
            if (!IsActive() || !IsInteractable() || _list != null || template == null) return;
            var canvas = GetComponentInParent<Canvas>(true);
            var itemTemplate = template.GetComponentInChildren<Toggle>(true);
            _list = Instantiate(template.gameObject, canvas != null ? canvas.rootCanvas.transform : transform.parent, false);
            _list.name = "Dropdown List";
            _list.SetActive(true);
            if (itemTemplate == null) return;
            var item = _list.transform.Find(PathFrom(template, itemTemplate.transform)).GetComponent<Toggle>();
            var labelPath = itemText != null ? PathFrom(itemTemplate.transform, itemText.transform) : null;
            Toggle selected = null;
            for (int i = 0; i < _options.Count; i++)
            {
                var entry = Instantiate(item.gameObject, item.transform.parent, false).GetComponent<Toggle>();
                entry.name = $"Item {i}: {_options[i].text}";
                entry.gameObject.SetActive(true);
                var label = labelPath == null ? null : (labelPath == "" ? entry.transform : entry.transform.Find(labelPath))?.GetComponent<Text>();
                if (label != null) label.text = _options[i].text;
                entry.SetIsOnWithoutNotify(i == _value);
                if (i == _value) selected = entry;
                int index = i;
                entry.onValueChanged.AddListener(on => { entry.SetIsOnWithoutNotify(true); value = index; Hide(); });
            }
            item.gameObject.SetActive(false);
            if (selected != null) selected.Select();
        }
        public void Hide()
        {
            if (_list == null) return;
            // The list is destroyed at once. Unity fades it out and destroys it after a short
            // delay.
            _list.SetActive(false);
            Destroy(_list);
            _list = null;
            Select();
        }
        private static string PathFrom(Transform root, Transform t)
        {
            var parts = new List<string>();
            for (; t != null && t != root; t = t.parent) parts.Insert(0, t.name);
            return string.Join("/", parts);
        }
        public virtual void OnPointerClick(PointerEventData eventData) => Show();
        public virtual void OnSubmit(BaseEventData eventData) => Show();
    }

    /// <summary>No layout runs: the normalized position is the value last set (clamped to 0..1 when Clamped).</summary>
    [RequireComponent(typeof(RectTransform))]
    public partial class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public enum ScrollbarVisibility { Permanent, AutoHide, AutoHideAndExpandViewport }
        [Serializable] public partial class ScrollRectEvent : UnityEvent<Vector2> { }
        public RectTransform content, viewport;
        public bool horizontal = true, vertical = true, inertia = true;
        public MovementType movementType = MovementType.Elastic;
        public float decelerationRate = 0.135f, scrollSensitivity = 1f;
        public Scrollbar verticalScrollbar;
        public ScrollbarVisibility verticalScrollbarVisibility;
        public ScrollRectEvent onValueChanged = new ScrollRectEvent();
        [SerializeField] private Vector2 _normalizedPosition = new Vector2(0f, 1f);
        public float verticalNormalizedPosition
        {
            get => _normalizedPosition.y;
            set
            {
                if (movementType == MovementType.Clamped) value = Mathf.Clamp01(value);
                if (_normalizedPosition.y == value) return;
                _normalizedPosition.y = value;
                onValueChanged.Invoke(_normalizedPosition);
            }
        }
    }

    [RequireComponent(typeof(RectTransform))]
    public partial class LayoutElement : UIBehaviour
    {
        public float minWidth = -1, minHeight = -1, preferredWidth = -1, preferredHeight = -1, flexibleWidth = -1, flexibleHeight = -1;
    }
    [RequireComponent(typeof(RectTransform))]
    public partial class LayoutGroup : UIBehaviour
    {
        public RectOffset padding = new RectOffset();
        public TextAnchor childAlignment;
    }
    public partial class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing;
        public bool childForceExpandWidth = true, childForceExpandHeight = true, childControlWidth = true, childControlHeight = true;
    }
    public partial class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public partial class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    [RequireComponent(typeof(RectTransform))]
    public partial class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        public FitMode horizontalFit, verticalFit;
    }
    public partial class Mask : UIBehaviour { }
    public partial class RectMask2D : UIBehaviour { }
    public partial class CanvasScaler : UIBehaviour { }
    public partial class GraphicRaycaster : UIBehaviour { }

    /// <summary>Layout is inert: rebuilds do nothing.</summary>
    public static partial class LayoutRebuilder
    {
        public static void ForceRebuildLayoutImmediate(RectTransform layoutRoot) { }
        public static void MarkLayoutForRebuild(RectTransform rect) { }
    }

    /// <summary>Builds the standard uGUI control hierarchies (names and components as Unity's menu items make them).</summary>
    public static partial class DefaultControls
    {
        public partial struct Resources { public Sprite standard, background, inputField, knob, checkmark, dropdown, mask; }

        private static GameObject Element(string name, Transform parent, Vector2 size, params Type[] components)
        {
            var go = new GameObject(name, typeof(RectTransform));
            foreach (var c in components) go.AddComponent(c);
            ((RectTransform)go.transform).sizeDelta = size;
            go.transform.SetParent(parent, false);
            return go;
        }

        public static GameObject CreateSlider(Resources resources)
        {
            var root = Element("Slider", null, new Vector2(160, 20), typeof(Slider));
            Element("Background", root.transform, Vector2.zero, typeof(Image)).GetComponent<Image>().sprite = resources.background;
            var fillArea = Element("Fill Area", root.transform, Vector2.zero);
            Element("Fill", fillArea.transform, Vector2.zero, typeof(Image)).GetComponent<Image>().sprite = resources.standard;
            var handleArea = Element("Handle Slide Area", root.transform, Vector2.zero);
            var handle = Element("Handle", handleArea.transform, new Vector2(20, 0), typeof(Image));
            handle.GetComponent<Image>().sprite = resources.knob;
            // Only targetGraphic is wired. Unity's CreateSlider also sets the slider's fillRect
            // and handleRect and the anchors of the children.
            root.GetComponent<Slider>().targetGraphic = handle.GetComponent<Image>();
            return root;
        }

        public static GameObject CreateDropdown(Resources resources)
        {
            var root = Element("Dropdown", null, new Vector2(160, 30), typeof(Image), typeof(Dropdown));
            var label = Element("Label", root.transform, Vector2.zero, typeof(Text));
            Element("Arrow", root.transform, new Vector2(20, 20), typeof(Image)).GetComponent<Image>().sprite = resources.dropdown;
            var template = Element("Template", root.transform, new Vector2(0, 150), typeof(Image), typeof(ScrollRect));
            var viewport = Element("Viewport", template.transform, Vector2.zero, typeof(Image), typeof(Mask));
            var content = Element("Content", viewport.transform, new Vector2(0, 28));
            var item = Element("Item", content.transform, new Vector2(0, 20), typeof(Toggle));
            var itemBackground = Element("Item Background", item.transform, Vector2.zero, typeof(Image));
            var itemCheckmark = Element("Item Checkmark", item.transform, new Vector2(20, 20), typeof(Image));
            itemCheckmark.GetComponent<Image>().sprite = resources.checkmark;
            var itemLabel = Element("Item Label", item.transform, Vector2.zero, typeof(Text));
            var scrollbar = Element("Scrollbar", template.transform, new Vector2(20, 0), typeof(Image), typeof(Scrollbar));
            var handle = Element("Handle", Element("Sliding Area", scrollbar.transform, new Vector2(-20, -20)).transform, new Vector2(20, 20), typeof(Image));

            var toggle = item.GetComponent<Toggle>();
            toggle.targetGraphic = itemBackground.GetComponent<Image>();
            toggle.isOn = true;
            var sb = scrollbar.GetComponent<Scrollbar>();
            sb.handleRect = (RectTransform)handle.transform;
            sb.targetGraphic = handle.GetComponent<Image>();
            sb.direction = Scrollbar.Direction.BottomToTop;
            var sr = template.GetComponent<ScrollRect>();
            sr.content = (RectTransform)content.transform;
            sr.viewport = (RectTransform)viewport.transform;
            sr.horizontal = false;
            sr.movementType = ScrollRect.MovementType.Clamped;
            sr.verticalScrollbar = sb;
            sr.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHideAndExpandViewport;
            template.SetActive(false);

            var dropdown = root.GetComponent<Dropdown>();
            dropdown.targetGraphic = root.GetComponent<Image>();
            dropdown.template = (RectTransform)template.transform;
            dropdown.captionText = label.GetComponent<Text>();
            dropdown.itemText = itemLabel.GetComponent<Text>();
            dropdown.AddOptions(new List<string> { "Option A", "Option B", "Option C" });
            return root;
        }
    }
}
