/*
 * Lets a gamepad drive custom UI panels. It reads buttons, directions and triggers from three
 * input sources at once, picks controller-specific glyph sprites, and draws a focus frame around
 * the chosen element. Each IsButtonDown method ORs the game's ZInput binding, the legacy Unity
 * joystick key and the Input System Gamepad, so a press counts whichever backend reports it.
 * FindSelectables turns off Unity's automatic navigation on what it returns, which leaves focus
 * movement to the caller; GetDirectionInput, AttachFocusReticle and EnsureVisible are the pieces
 * for that. The stick-repeat and trigger edge state live in static fields, so every caller shares
 * them and they work as intended when polled once per frame.
 */
namespace WardMeBruh.UI;

using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using Valheim.SettingsGui;

public static class WardGamepadNavHelper
{
    /// <summary>
    /// Tints that ApplyGamepadColorBlock writes into each control's ColorBlock. The highlighted red
    /// component is above 1, and Color stores it unclamped.
    /// </summary>
    public static readonly Color SelectedGlowColor = new Color(1.0f, 0.78f, 0.25f, 1f);
    public static readonly Color HighlightedGlowColor = new Color(1.15f, 0.9f, 0.4f, 1f);

    /// <summary>
    /// Unscaled time after which the next stick pulse may fire. A value of 0 lets the next
    /// deflection fire at once.
    /// </summary>
    private static float _stickCooldown = 0f;
    /// <summary>
    /// Holding the stick repeats a move at most every 0.2 s, which is five moves per second.
    /// </summary>
    private const float StickRepeatInterval = 0.20f;

    /// <summary>
    /// Previous-poll trigger states, kept for rising-edge detection in GetTriggerInput and shared
    /// by every caller.
    /// </summary>
    private static bool _lastLtPressed = false;
    private static bool _lastRtPressed = false;

    /// <summary>
    /// Returns a TextMeshPro sprite tag, unless ZInput has a non-empty bound string for the key.
    /// For example, "ButtonA" is looked up as "JoyButtonA", and any string found is returned as is,
    /// with no sprite tag. When ZInput.instance is null this lookup is skipped.
    /// </summary>
    public static string GetGamepadGlyph(string key)
    {
        string profile;
        if (ZInput.instance != null)
        {
            string joyKey = key.StartsWith("Joy") ? key : "Joy" + key;
            string overrideStr = ZInput.instance.GetBoundKeyString(joyKey, true);
            if (!string.IsNullOrEmpty(overrideStr)) 
                return overrideStr;
        }

        profile = "xbox";
        // An explicit glyph setting wins. Auto falls back to the connected pad type, and anything
        // unmatched becomes "xbox".
        switch (ZInput.CurrentGlyph)
        {
            case GamepadGlyphs.PS5:
                profile = "ps5";
                break;
            case GamepadGlyphs.Switch2:
                profile = "switch2";
                break;
            case GamepadGlyphs.Auto:
                switch (ZInput.ConnectedGamepadType)
                {
                    case GamepadType.PS4:
                    case GamepadType.PS5:
                        profile = "ps5";
                        break;
                    case GamepadType.Switch:
                    case GamepadType.Switch2:
                    case GamepadType.Switch2Generic:
                        profile = "switch2";
                        break;
                    default:
                        profile = "xbox";
                        break;
                }
                break;
            default:
                profile = "xbox";
                break;
        }

        // Trace: key "LB" with profile "switch2" gives name "lshoulder" and the result
        // <sprite="switch2" name="lshoulder">. Face buttons on switch2 keep the xbox names, and
        // unknown keys pass through as the sprite name.
        string name = key switch
        {
            "ButtonA" or "A" => profile == "ps5" ? "button_cross" : "button_a",
            "ButtonB" or "B" => profile == "ps5" ? "button_circle" : "button_b",
            "ButtonX" or "X" => profile == "ps5" ? "button_square" : "button_x",
            "ButtonY" or "Y" => profile == "ps5" ? "button_triangle" : "button_y",
            "BumperL" or "LB" => profile == "ps5" ? "button_l1" : (profile == "switch2" ? "lshoulder" : "button_lb"),
            "BumperR" or "RB" => profile == "ps5" ? "button_r1" : (profile == "switch2" ? "rshoulder" : "button_rb"),
            "LT" or "TriggerL" => profile == "ps5" ? "button_l2" : (profile == "switch2" ? "ltrigger" : "button_lt"),
            "RT" or "TriggerR" => profile == "ps5" ? "button_r2" : (profile == "switch2" ? "rtrigger" : "button_rt"),
            "RS" or "R3" => profile == "ps5" ? "button_r3" : (profile == "switch2" ? "rstick_pressed" : "button_rs"),
            "LS" or "L3" => profile == "ps5" ? "button_l3" : (profile == "switch2" ? "lstick_pressed" : "button_ls"),
            "DPad" => profile == "switch2" ? "dpad_blank" : "dpad",
            "RStick" => "rstick",
            "LStick" => "lstick",
            _ => key
        };

        return $"<sprite=\"{profile}\" name=\"{name}\">";
    }

    /// <summary>
    /// Builds a zero-sized, centred frame whose four child bars stretch along its edges. It stays
    /// inactive until AttachFocusReticle sizes and shows it.
    /// </summary>
    public static GameObject CreateFocusReticle(Transform parent)
    {
        var reticleObj = new GameObject("FocusReticle", typeof(RectTransform));
        reticleObj.transform.SetParent(parent, false);
        var rt = reticleObj.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0.5f, 0.5f);
        rt.anchorMax = new Vector2(0.5f, 0.5f);
        rt.pivot = new Vector2(0.5f, 0.5f);
        rt.sizeDelta = Vector2.zero;

        var focusColor = new Color(1.0f, 0.82f, 0.2f, 1.0f);
        // Each bar is inset by this thickness from its edge. For example, Top is anchored to the
        // top edge with offsetMin.y = -3.5, so it is 3.5 units tall and sits inside the frame.
        float thick = 3.5f;

        CreateReticleBorder(reticleObj.transform, "Top", new Vector2(0f, 1f), new Vector2(1f, 1f), new Vector2(0f, -thick), Vector2.zero, focusColor);
        CreateReticleBorder(reticleObj.transform, "Bottom", new Vector2(0f, 0f), new Vector2(1f, 0f), Vector2.zero, new Vector2(0f, thick), focusColor);
        CreateReticleBorder(reticleObj.transform, "Left", new Vector2(0f, 0f), new Vector2(0f, 1f), Vector2.zero, new Vector2(thick, 0f), focusColor);
        CreateReticleBorder(reticleObj.transform, "Right", new Vector2(1f, 0f), new Vector2(1f, 1f), new Vector2(-thick, 0f), Vector2.zero, focusColor);

        reticleObj.SetActive(false);
        return reticleObj;
    }

    /// <summary>
    /// raycastTarget is turned off so the bars never catch pointer clicks meant for the control
    /// underneath.
    /// </summary>
    private static void CreateReticleBorder(Transform parent, string name, Vector2 anchorMin, Vector2 anchorMax, Vector2 offsetMin, Vector2 offsetMax, Color color)
    {
        var obj = new GameObject(name, typeof(RectTransform), typeof(Image));
        obj.transform.SetParent(parent, false);
        var rt = obj.GetComponent<RectTransform>();
        rt.anchorMin = anchorMin;
        rt.anchorMax = anchorMax;
        rt.offsetMin = offsetMin;
        rt.offsetMax = offsetMax;
        var img = obj.GetComponent<Image>();
        img.color = color;
        img.raycastTarget = false;
    }

    /// <summary>
    /// Fits the reticle around the selectable in the reticle parent's local space, with 4 units of
    /// padding per side. Every early exit hides the reticle instead of leaving it at a stale
    /// position.
    /// </summary>
    public static void AttachFocusReticle(GameObject reticle, Selectable selectable)
    {
        if (reticle == null) return;
        if (selectable == null || !selectable.gameObject.activeInHierarchy)
        {
            reticle.SetActive(false);
            return;
        }

        var targetRt = selectable.transform as RectTransform;
        var reticleRt = reticle.GetComponent<RectTransform>();
        if (targetRt == null || reticleRt == null)
        {
            reticle.SetActive(false);
            return;
        }

        var parentRt = reticle.transform.parent as RectTransform;
        if (parentRt == null)
        {
            reticle.SetActive(false);
            return;
        }

        var corners = new Vector3[4];
        targetRt.GetWorldCorners(corners);

        // GetWorldCorners order is 0 bottom-left, 1 top-left, 2 top-right, 3 bottom-right, so 0
        // and 2 give the bounds.
        float minX = corners[0].x;
        float maxX = corners[2].x;
        float minY = corners[0].y;
        float maxY = corners[2].y;

        var scrollRect = selectable.GetComponentInParent<ScrollRect>();
        if (scrollRect != null)
        {
            RectTransform viewport = scrollRect.viewport != null ? scrollRect.viewport : (RectTransform)scrollRect.transform;
            var vCorners = new Vector3[4];
            viewport.GetWorldCorners(vCorners);

            // Hides the reticle when the target lies outside the scroll viewport. The vertical
            // test has a 2-unit tolerance, so a row showing only a sliver counts as hidden.
            if (maxY <= vCorners[0].y + 2f || minY >= vCorners[2].y - 2f || maxX <= vCorners[0].x || minX >= vCorners[2].x)
            {
                reticle.SetActive(false);
                return;
            }

            // Only the vertical extent is clipped to the viewport, and the horizontal bounds stay
            // as measured.
            minY = Mathf.Max(minY, vCorners[0].y);
            maxY = Mathf.Min(maxY, vCorners[2].y);
        }

        var modMin = new Vector3(minX, minY, corners[0].z);
        var modMax = new Vector3(maxX, maxY, corners[2].z);

        // Both corners go into the reticle parent's space, the same space in which
        // anchoredPosition and sizeDelta are set below.
        var localMin = parentRt.InverseTransformPoint(modMin);
        var localMax = parentRt.InverseTransformPoint(modMax);

        // Hides the reticle when the box lies wholly above or below the parent's rect.
        if (localMax.y <= parentRt.rect.yMin || localMin.y >= parentRt.rect.yMax)
        {
            reticle.SetActive(false);
            return;
        }

        reticleRt.anchorMin = new Vector2(0.5f, 0.5f);
        reticleRt.anchorMax = new Vector2(0.5f, 0.5f);
        reticleRt.pivot = new Vector2(0.5f, 0.5f);
        reticleRt.anchoredPosition = (localMin + localMax) * 0.5f;
        // Example: a target spanning 100 by 40 local units gives a reticle of 108 by 48, which is
        // 4 units of margin on each side.
        reticleRt.sizeDelta = new Vector2(Mathf.Abs(localMax.x - localMin.x) + 8f, Mathf.Abs(localMax.y - localMin.y) + 8f);

        // Moving it to the last sibling makes it render after its siblings, so it draws over them.
        reticle.transform.SetAsLastSibling();
        reticle.SetActive(true);
    }

    /// <summary>
    /// ColorBlock is a struct, so the copy has to be assigned back to colors, or the change is
    /// lost.
    /// </summary>
    public static void ApplyGamepadColorBlock(Selectable selectable)
    {
        if (selectable == null) return;
        ColorBlock cb = selectable.colors;
        cb.selectedColor = SelectedGlowColor;
        cb.highlightedColor = HighlightedGlowColor;
        selectable.colors = cb;
    }

    /// <summary>
    /// Collects only direct children that are active in the hierarchy, in sibling order. A null
    /// container gives an empty list.
    /// </summary>
    public static List<Transform> FindCards(Transform listContainer)
    {
        var result = new List<Transform>();
        if (listContainer == null) return result;
        int count = listContainer.childCount;
        for (int i = 0; i < count; i++)
        {
            var child = listContainer.GetChild(i);
            if (child != null && child.gameObject.activeInHierarchy)
                result.Add(child);
        }
        return result;
    }

    /// <summary>
    /// Gathers active, interactable descendants except scrollbars, in GetComponentsInChildren
    /// order. As a side effect it sets each one's navigation to None and applies the glow tints.
    /// Unity's EventSystem then no longer moves selection by itself, so the caller must move it.
    /// </summary>
    public static List<Selectable> FindSelectables(GameObject root)
    {
        var result = new List<Selectable>();
        if (root == null) return result;
        var all = root.GetComponentsInChildren<Selectable>(false);
        foreach (var s in all)
        {
            if (s == null || !s.gameObject.activeInHierarchy || !s.interactable) continue;
            if (s is Scrollbar) continue;
            var nav = s.navigation;
            // Navigation is a struct as well, hence the same copy, edit and assign-back.
            nav.mode = Navigation.Mode.None;
            s.navigation = nav;
            result.Add(s);
            ApplyGamepadColorBlock(s);
        }
        return result;
    }

    public static bool IsGamepadActive()
    {
        return ZInput.IsGamepadActive();
    }

    /// <summary>
    /// True on the frame a press is seen by any source; JoyUse also counts. Because the sources are
    /// ORed, one press seen by several sources still gives a single true.
    /// </summary>
    public static bool IsButtonDownA()
    {
        bool legacy = ZInput.GetButtonDown("JoyButtonA") || ZInput.GetButtonDown("JoyUse");
        bool joystickKeyDown = Input.GetKeyDown(KeyCode.JoystickButton0); // A
        bool newInput = Gamepad.current != null && Gamepad.current.buttonSouth.wasPressedThisFrame;
        return legacy || joystickKeyDown || newInput;
    }

    public static bool IsButtonDownB()
    {
        // The B, Y and bumper checks below also accept menu bindings: JoyRadialClose for B,
        // JoyInventory for Y, and JoyTabLeft/JoyTabRight for LB/RB.
        bool legacy = ZInput.GetButtonDown("JoyButtonB") || ZInput.GetButtonDown("JoyRadialClose");
        bool joystickKeyDown = Input.GetKeyDown(KeyCode.JoystickButton1); // B
        bool newInput = Gamepad.current != null && Gamepad.current.buttonEast.wasPressedThisFrame;
        return legacy || joystickKeyDown || newInput;
    }

    public static bool IsButtonDownX()
    {
        bool legacy = ZInput.GetButtonDown("JoyButtonX");
        bool joystickKeyDown = Input.GetKeyDown(KeyCode.JoystickButton2); // X
        bool newInput = Gamepad.current != null && Gamepad.current.buttonWest.wasPressedThisFrame;
        return legacy || joystickKeyDown || newInput;
    }

    public static bool IsButtonDownY()
    {
        bool legacy = ZInput.GetButtonDown("JoyButtonY") || ZInput.GetButtonDown("JoyInventory");
        bool joystickKeyDown = Input.GetKeyDown(KeyCode.JoystickButton3); // Y
        bool newInput = Gamepad.current != null && Gamepad.current.buttonNorth.wasPressedThisFrame;
        return legacy || joystickKeyDown || newInput;
    }

    public static bool IsButtonDownLB()
    {
        bool legacy = ZInput.GetButtonDown("JoyLBumper") || ZInput.GetButtonDown("JoyTabLeft");
        bool joystickKeyDown = Input.GetKeyDown(KeyCode.JoystickButton4); // LB
        bool newInput = Gamepad.current != null && Gamepad.current.leftShoulder.wasPressedThisFrame;
        return legacy || joystickKeyDown || newInput;
    }

    public static bool IsButtonDownRB()
    {
        bool legacy = ZInput.GetButtonDown("JoyRBumper") || ZInput.GetButtonDown("JoyTabRight");
        bool joystickKeyDown = Input.GetKeyDown(KeyCode.JoystickButton5); // RB
        bool newInput = Gamepad.current != null && Gamepad.current.rightShoulder.wasPressedThisFrame;
        return legacy || joystickKeyDown || newInput;
    }

    public static bool IsButtonDownRS()
    {
        bool legacy = ZInput.GetButtonDown("JoyRStick");
        bool joystickKeyDown = Input.GetKeyDown(KeyCode.JoystickButton9); // JoystickButton9
        bool newInput = Gamepad.current != null && Gamepad.current.rightStickButton.wasPressedThisFrame;
        return legacy || joystickKeyDown || newInput;
    }

    public static bool IsButtonDownLS()
    {
        bool legacy = ZInput.GetButtonDown("JoyLStick");
        bool joystickKeyDown = Input.GetKeyDown(KeyCode.JoystickButton8); // JoystickButton8
        bool newInput = Gamepad.current != null && Gamepad.current.leftStickButton.wasPressedThisFrame;
        return legacy || joystickKeyDown || newInput;
    }

    /// <summary>
    /// D-pad presses fire once per press. Pushing the stick past 0.45 fires one pulse at once and
    /// then one every 0.2 s while held; for example, holding up from t=1.00 gives moves at 1.00,
    /// 1.20 and 1.40. Centring the stick resets the timer.
    /// </summary>
    public static bool GetDirectionInput(out bool up, out bool down, out bool left, out bool right)
    {
        up = false; down = false; left = false; right = false;

        bool legacyUp = ZInput.GetButtonDown("JoyDPadUp") || ZInput.GetButtonDown("JoyLStickUp");
        bool legacyDown = ZInput.GetButtonDown("JoyDPadDown") || ZInput.GetButtonDown("JoyLStickDown");
        bool legacyLeft = ZInput.GetButtonDown("JoyDPadLeft") || ZInput.GetButtonDown("JoyLStickLeft");
        bool legacyRight = ZInput.GetButtonDown("JoyDPadRight") || ZInput.GetButtonDown("JoyLStickRight");

        float stickX = ZInput.GetJoyLeftStickX();
        float stickY = ZInput.GetJoyLeftStickY();

        if (Gamepad.current != null)
        {
            legacyUp = legacyUp || Gamepad.current.dpad.up.wasPressedThisFrame;
            legacyDown = legacyDown || Gamepad.current.dpad.down.wasPressedThisFrame;
            legacyLeft = legacyLeft || Gamepad.current.dpad.left.wasPressedThisFrame;
            legacyRight = legacyRight || Gamepad.current.dpad.right.wasPressedThisFrame;

            var stick = Gamepad.current.leftStick.ReadValue();
            // Each axis takes whichever source reports the larger magnitude.
            if (Mathf.Abs(stick.x) > Mathf.Abs(stickX)) stickX = stick.x;
            // The Input System reports up as positive y, so it is negated to match stickY, where
            // the tests below treat negative as up.
            if (Mathf.Abs(stick.y) > Mathf.Abs(stickY)) stickY = -stick.y; // Valheim convention: Up is negative Y
        }

        const float deadZone = 0.45f;

        bool stickUp = stickY < -deadZone;
        bool stickDown = stickY > deadZone;
        bool stickLeft = stickX < -deadZone;
        bool stickRight = stickX > deadZone;

        float now = Time.unscaledTime;
        bool hasAnyStick = (stickUp || stickDown || stickLeft || stickRight);
        bool stickPulse = false;

        // One cooldown covers all four directions, so a diagonal sets two flags in the same pulse.
        if (hasAnyStick && now >= _stickCooldown)
        {
            _stickCooldown = now + StickRepeatInterval;
            stickPulse = true;
        }
        else if (!hasAnyStick)
        {
            // Resetting to 0 on release makes the next push register immediately instead of
            // waiting out the remaining interval.
            _stickCooldown = 0f;
        }

        up = legacyUp || (stickPulse && stickUp);
        down = legacyDown || (stickPulse && stickDown);
        left = legacyLeft || (stickPulse && stickLeft);
        right = legacyRight || (stickPulse && stickRight);

        return up || down || left || right;
    }

    /// <summary>
    /// Reduces the flags to steps of -1, 0 or 1; left wins over right and down over up, and navY is
    /// +1 for up. It runs the four-flag overload and so advances the same cooldown. If both
    /// overloads are called in one frame, only the first sees a stick pulse.
    /// </summary>
    public static bool GetDirectionInput(out int navX, out int navY)
    {
        navX = 0; navY = 0;
        GetDirectionInput(out bool up, out bool down, out bool left, out bool right);
        if (left) navX = -1;
        else if (right) navX = 1;
        if (down) navY = -1;
        else if (up) navY = 1;
        return up || down || left || right;
    }

    /// <summary>
    /// Analog triggers count on the rising edge past 0.4. For example, readings of 0.2, 0.5, 0.9,
    /// 0.3 and 0.6 fire on 0.5 and on 0.6. A second poll in the same frame sees no edge, because
    /// the stored state has already been updated.
    /// </summary>
    public static bool GetTriggerInput(out bool leftTrigger, out bool rightTrigger)
    {
        leftTrigger = false; rightTrigger = false;

        // JoyAltKeys also counts as the left trigger.
        bool legacyLT = ZInput.GetButtonDown("JoyLTrigger") || ZInput.GetButtonDown("JoyAltKeys");
        bool legacyRT = ZInput.GetButtonDown("JoyRTrigger");

        bool newLT = false;
        bool newRT = false;

        if (Gamepad.current != null)
        {
            bool curLt = Gamepad.current.leftTrigger.ReadValue() > 0.4f;
            if (curLt && !_lastLtPressed) newLT = true;
            _lastLtPressed = curLt;

            bool curRt = Gamepad.current.rightTrigger.ReadValue() > 0.4f;
            if (curRt && !_lastRtPressed) newRT = true;
            _lastRtPressed = curRt;
        }

        leftTrigger = legacyLT || newLT;
        rightTrigger = legacyRT || newRT;
        return leftTrigger || rightTrigger;
    }

    /// <summary>
    /// Returns the raw right-stick y once it passes a 0.15 dead zone, checking the Input System
    /// first. That value is not negated, so pushing up gives a positive number. When both sources
    /// sit inside the dead zone it returns 0.
    /// </summary>
    public static float GetRightStickScrollDelta()
    {
        if (Gamepad.current != null)
        {
            var rs = Gamepad.current.rightStick.ReadValue();
            if (Mathf.Abs(rs.y) > 0.15f) return rs.y;
        }
        if (ZInput.instance != null)
        {
            var rsLegacy = ZInput.GetJoyRightStick();
            if (Mathf.Abs(rsLegacy.y) > 0.15f) return rsLegacy.y;
        }
        return 0f;
    }

    /// <summary>
    /// Scrolls vertically just far enough to bring the target back into view, plus a 16-unit
    /// margin. The overshoot is turned into normalized units by dividing by the scrollable range.
    /// Example: with content 1000 tall and a viewport 400 tall, the range is 600; a target 30 units
    /// below the view lowers verticalNormalizedPosition by (30+16)/600 ≈ 0.077.
    /// </summary>
    public static void EnsureVisible(ScrollRect scrollRect, RectTransform target)
    {
        if (scrollRect == null || target == null || scrollRect.content == null) return;
        var viewport = scrollRect.viewport != null ? scrollRect.viewport : (RectTransform)scrollRect.transform;
        var corners = new Vector3[4];
        target.GetWorldCorners(corners);

        // Corners 0 and 1 are the target's bottom-left and top-left, expressed here in the
        // viewport's local space.
        var bottomLeftLocal = viewport.InverseTransformPoint(corners[0]);
        var topLeftLocal = viewport.InverseTransformPoint(corners[1]);

        float viewMinY = viewport.rect.yMin;
        float viewMaxY = viewport.rect.yMax;
        float contentHeight = scrollRect.content.rect.height;
        float viewHeight = viewport.rect.height;

        // When the content fits inside the viewport there is nothing to scroll. The next check
        // also avoids dividing by a near-zero range.
        if (contentHeight <= viewHeight) return;
        float scrollable = contentHeight - viewHeight;
        if (scrollable <= 0.01f) return;

        // The bottom edge is checked first. A target taller than the viewport that sticks out on
        // both sides is therefore scrolled only to reveal its bottom.
        if (bottomLeftLocal.y < viewMinY)
        {
            float delta = (viewMinY - bottomLeftLocal.y + 16f) / scrollable;
            scrollRect.verticalNormalizedPosition = Mathf.Clamp01(scrollRect.verticalNormalizedPosition - delta);
        }
        else if (topLeftLocal.y > viewMaxY)
        {
            float delta = (topLeftLocal.y - viewMaxY + 16f) / scrollable;
            scrollRect.verticalNormalizedPosition = Mathf.Clamp01(scrollRect.verticalNormalizedPosition + delta);
        }
    }
}
