// Small working replacement of Jotunn's GUIManager: the GUI canvas, the input block, Valheim's
// fonts and the UI factories the plugin calls, which build real stand-in UI objects. Not Jotunn itself.
using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Jotunn.Managers
{
    public partial class GUIManager
    {
        private static GUIManager _instance;
        private static GameObject _customGUIFront;
        private static int _inputBlocks;

        public static GUIManager Instance => _instance ??= new GUIManager();

        public static bool IsHeadless() => Application.isBatchMode;

        /// <summary>The scene's canvas custom GUI goes in front of the game's; made on first use (again
        /// after the scene that held it is unloaded), none when headless.</summary>
        public static GameObject CustomGUIFront
        {
            get
            {
                if (IsHeadless()) return null;
                if (!_customGUIFront)
                    _customGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
                return _customGUIFront;
            }
        }

        /// <summary>Whether game input is blocked: each BlockInput(true) holds a block until a
        /// BlockInput(false) releases it. The game's input reads this.</summary>
        public static bool InputBlocked => _inputBlocks > 0;
        public static void BlockInput(bool state) => _inputBlocks = state ? _inputBlocks + 1 : Math.Max(0, _inputBlocks - 1);

        public Font AveriaSerifBold { get; } = new Font { name = "AveriaSerifLibre-Bold" };
        public TMP_FontAsset TMP_AveriaSansLibre { get; } = NewFontAsset("Valheim-AveriaSansLibre");
        public DefaultControls.Resources ValheimControlResources { get; } = new DefaultControls.Resources();

        private static TMP_FontAsset NewFontAsset(string name)
        {
            var font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = name;
            return font;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f, bool draggable = true)
        {
            var panel = Element("Woodpanel", parent, anchorMin, anchorMax, position, width, height);
            panel.AddComponent<Image>();
            if (draggable) panel.AddComponent<GUI.DragWindowCntrl>();
            return panel;
        }

        /// <summary>A button with a stretched legacy Text child named "Text".</summary>
        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width = 0f, float height = 0f)
        {
            var button = Element("Button", parent, anchorMin, anchorMax, position, width, height);
            button.AddComponent<Image>();
            button.AddComponent<Button>();
            Label(button.transform, "Text", text, 16);
            return button;
        }

        /// <summary>A legacy InputField with "Placeholder" and "Text" children.</summary>
        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = "", int fontSize = 16, float width = 0f, float height = 0f)
        {
            var field = Element("InputField", parent, anchorMin, anchorMax, position, width, height);
            field.AddComponent<Image>();
            var placeholder = Label(field.transform, "Placeholder", placeholderText, fontSize);
            var text = Label(field.transform, "Text", "", fontSize);
            var input = field.AddComponent<InputField>();
            input.textComponent = text;
            input.placeholder = placeholder;
            input.contentType = contentType;
            return field;
        }

        private static GameObject Element(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position, float width, float height)
        {
            var go = new GameObject(name, typeof(RectTransform));
            go.transform.SetParent(parent, false);
            var rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }

        private Text Label(Transform parent, string name, string content, int fontSize)
        {
            var go = Element(name, parent, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f);
            var text = go.AddComponent<Text>();
            text.font = AveriaSerifBold;
            text.fontSize = fontSize;
            text.alignment = TextAnchor.MiddleCenter;
            text.text = content;
            return text;
        }
    }
}

namespace Jotunn.GUI
{
    /// <summary>Lets a window be dragged: moves it by the pointer's drag delta.</summary>
    public class DragWindowCntrl : MonoBehaviour, IDragHandler
    {
        public void OnDrag(PointerEventData eventData) => ((RectTransform)transform).anchoredPosition += eventData.delta;
    }
}
