// Stand-in for the game's GUI (global namespace): main menu (FejdStartup), pause menu, HUD hover text,
// messages, chat, console, text input, inventory/container window, minimap pins and graphics settings.
// They hold their state and read keys; nothing is drawn. Not the game.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>The main menu scene's controller.</summary>
public partial class FejdStartup : MonoBehaviour
{
    public static FejdStartup m_instance;
    public GameObject m_mainMenu;

    private void Awake()
    {
        m_instance = this;
        if (m_mainMenu == null) m_mainMenu = Child(transform, "Menu", true);
    }
    private void OnDestroy() { if (m_instance == this) m_instance = null; }

    internal static GameObject Child(Transform parent, string name, bool active)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        go.SetActive(active);
        return go;
    }
}

/// <summary>The pause menu: Escape (or the gamepad's menu button) shows and hides it.</summary>
public partial class Menu : MonoBehaviour
{
    public static Menu instance;
    public Transform m_root;

    private void Awake()
    {
        instance = this;
        if (m_root == null) m_root = FejdStartup.Child(transform, "Menu", false).transform;
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_root.gameObject.activeSelf;
    public void Show() => m_root.gameObject.SetActive(true);
    public void Hide() => m_root.gameObject.SetActive(false);

    public void Update()
    {
        if (ZInput.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("JoyMenu"))
        {
            if (IsVisible()) Hide(); else Show();
        }
    }
}

/// <summary>The HUD's hover text: what the local player looks at says what it is.</summary>
public partial class Hud : MonoBehaviour
{
    public static Hud instance;
    public TMP_Text m_hoverName;

    private void Awake()
    {
        instance = this;
        if (m_hoverName == null) m_hoverName = FejdStartup.Child(transform, "HoverName", true).AddComponent<TextMeshProUGUI>();
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    private void Update()
    {
        var hover = Player.m_localPlayer != null ? Player.m_localPlayer.GetHoverObject() : null;
        var hoverable = hover != null ? hover.GetComponentInParent<Hoverable>() : null;
        m_hoverName.text = hoverable != null ? hoverable.GetHoverText() : "";
    }
}

/// <summary>Messages shown to the player; m_messageLog keeps each one shown, localized, in order.</summary>
public partial class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }
    public static MessageHud instance;
    public readonly List<KeyValuePair<MessageType, string>> m_messageLog = new List<KeyValuePair<MessageType, string>>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null, bool localize = true)
    {
        if (localize) text = Localization.instance.Localize(text);
        if (amount > 1) text += " x" + amount;
        m_messageLog.Add(new KeyValuePair<MessageType, string>(type, text));
    }
}

/// <summary>The chat window: the chat key focuses its input, Return or Escape leaves it.</summary>
public partial class Chat : MonoBehaviour
{
    public static Chat instance;
    public bool m_focused;

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public bool HasFocus() => m_focused;

    private void Update()
    {
        if (m_focused && (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.Escape))) m_focused = false;
        else if (!m_focused && ZInput.GetButtonDown("Chat")) m_focused = true;
    }
}

/// <summary>The developer console: F5 opens and closes its window.</summary>
public partial class Console : MonoBehaviour
{
    public static Console instance;
    public GameObject m_chatWindow;

    private void Awake()
    {
        instance = this;
        if (m_chatWindow == null) m_chatWindow = FejdStartup.Child(transform, "Console", false);
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_chatWindow.activeSelf;
    private void Update() { if (Input.GetKeyDown(KeyCode.F5)) m_chatWindow.SetActive(!m_chatWindow.activeSelf); }
}

/// <summary>The text prompt (a portal's tag, a sign, a name): Return hands its field's text to the asker.</summary>
public partial class TextInput : MonoBehaviour
{
    public static TextInput instance;
    public GameObject m_panel;
    public InputField m_inputField;
    public string m_topic = "";
    public TextReceiver m_queuedSign;

    private void Awake()
    {
        instance = this;
        if (m_panel == null) m_panel = FejdStartup.Child(transform, "Panel", false);
        if (m_inputField == null) m_inputField = FejdStartup.Child(m_panel.transform, "Input", true).AddComponent<InputField>();
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_panel.activeSelf;

    /// <summary>
    /// The charLimit argument is ignored in this stub, whereas the game's text prompt limits its
    /// input field to that many characters.
    /// </summary>
    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_topic = Localization.instance.Localize(topic);
        m_panel.SetActive(true);
        m_inputField.text = sign.GetText();
    }

    private void Update()
    {
        if (!IsVisible()) return;
        if (Input.GetKeyDown(KeyCode.Return)) OnEnter();
        else if (Input.GetKeyDown(KeyCode.Escape)) Hide();
    }

    public void OnEnter()
    {
        setText(m_inputField.text);
        Hide();
    }
    public void setText(string text)
    {
        m_queuedSign?.SetText(text);
        m_queuedSign = null;
    }
    public void Hide() => m_panel.SetActive(false);
}

/// <summary>The inventory window; with a container open, its panel and name header.</summary>
public partial class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_inventoryRoot;
    public RectTransform m_container;
    public TMP_Text m_containerName;
    public Container m_currentContainer;

    private void Awake()
    {
        instance = this;
        if (m_inventoryRoot == null) m_inventoryRoot = FejdStartup.Child(transform, "Inventory", false);
        if (m_container == null) m_container = (RectTransform)FejdStartup.Child(m_inventoryRoot.transform, "Container", false).transform;
        if (m_containerName == null) m_containerName = FejdStartup.Child(m_container, "Name", true).AddComponent<TextMeshProUGUI>();
    }
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsVisible() => instance != null && instance.m_inventoryRoot.activeSelf;

    public void Show(Container container)
    {
        m_currentContainer = container;
        m_inventoryRoot.SetActive(true);
    }
    public void Hide()
    {
        m_currentContainer = null;
        m_inventoryRoot.SetActive(false);
    }

    private void Update()
    {
        if (!IsVisible()) return;
        if (Input.GetKeyDown(KeyCode.Escape) || ZInput.GetButtonDown("Inventory")) { Hide(); return; }
        UpdateContainer(Player.m_localPlayer);
    }

    public void UpdateContainer(Player player)
    {
        if (m_currentContainer != null && m_currentContainer.IsOwner())
        {
            m_container.gameObject.SetActive(true);
            m_containerName.text = Localization.instance.Localize(m_currentContainer.GetInventory().GetName());
        }
        else m_container.gameObject.SetActive(false);
    }
}

/// <summary>The map and its pins. The open (large) map shows the world around the player at m_largeZoom
/// metres per pixel, centred on the screen; a left click toggles the pin under the cursor.</summary>
public partial class Minimap : MonoBehaviour
{
    public enum MapMode { None, Small, Large }
    public enum PinType { Icon0, Icon1, Icon2, Icon3, Death, Bed, Icon4, Shout, None, Boss, Player, RandomEvent, Ping, EventArea }
    public partial class PinData
    {
        public string m_name = "";
        public PinType m_type;
        public Vector3 m_pos;
        public bool m_save, m_checked;
        public long m_ownerID;
        public RectTransform m_uiElement;
    }
    public static Minimap instance;
    public MapMode m_mode = MapMode.Small;
    public float m_largeZoom = 1f;
    public float m_removeRadius = 5f;
    public readonly List<PinData> m_pins = new List<PinData>();

    private void Awake() => instance = this;
    private void OnDestroy() { if (instance == this) instance = null; }

    public static bool IsOpen() => instance != null && instance.m_mode == MapMode.Large;
    public void SetMapMode(MapMode mode) => m_mode = mode;

    private void Update()
    {
        if (Player.m_localPlayer == null) return;
        if (ZInput.GetButtonDown("Map")) SetMapMode(m_mode == MapMode.Large ? MapMode.Small : MapMode.Large);
        UpdatePins();
        if (IsOpen() && Input.GetMouseButtonDown(0)) OnMapLeftClick();
    }

    /// <summary>Each pin gets its marker on the map, shown while the map is.</summary>
    public void UpdatePins()
    {
        foreach (var pin in m_pins)
        {
            if (pin.m_uiElement == null) pin.m_uiElement = (RectTransform)FejdStartup.Child(transform, pin.m_name, true).transform;
            pin.m_uiElement.gameObject.SetActive(m_mode != MapMode.None);
        }
    }

    public PinData AddPin(Vector3 pos, PinType type, string name, bool save, bool isChecked, long ownerID = 0L)
    {
        var pin = new PinData { m_pos = pos, m_type = type, m_name = name, m_save = save, m_checked = isChecked, m_ownerID = ownerID };
        m_pins.Add(pin);
        return pin;
    }
    public void RemovePin(PinData pin)
    {
        if (pin.m_uiElement != null) Destroy(pin.m_uiElement.gameObject);
        m_pins.Remove(pin);
    }

    public Vector3 ScreenToWorldPoint(Vector3 mousePos)
    {
        var center = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        return new Vector3(center.x + (mousePos.x - Screen.width / 2f) * m_largeZoom, 0f, center.z + (mousePos.y - Screen.height / 2f) * m_largeZoom);
    }

    public PinData GetClosestPin(Vector3 pos, float radius) => m_pins
        .Select(p => (p, d: Utils.DistanceXZ(p.m_pos, pos))).Where(x => x.d < radius).OrderBy(x => x.d).Select(x => x.p).FirstOrDefault();

    public void OnMapLeftClick()
    {
        var pin = GetClosestPin(ScreenToWorldPoint(Input.mousePosition), m_removeRadius * m_largeZoom);
        if (pin != null) pin.m_checked = !pin.m_checked;
    }
}

public partial class GraphicsSettingsManager
{
    public partial class GraphicsSettings { public int m_lod = 1; }
    public static GraphicsSettingsManager Instance;
    public GraphicsSettings ActiveSettings = new GraphicsSettings();
}
