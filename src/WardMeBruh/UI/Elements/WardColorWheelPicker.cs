/*
 * Builds and drives a circular hue/saturation picker. A procedurally drawn wheel texture shows hue
 * around the circle and saturation rising from white at the centre to full colour at the rim, a
 * crosshair marks the selection, and brightness is kept as a separate value. Create assembles the
 * objects and wires in the radius and callback. Pointer down and drag turn the local pointer
 * position into hue and saturation and fire OnColorChanged, while SetColor and SetBrightness feed
 * values in from outside. Drawing, clicking and crosshair placement share one angle mapping, so a
 * colour set in code lands where a click would put it.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace WardMeBruh.UI.Elements
{
    public class WardColorWheelPicker : MonoBehaviour, IPointerDownHandler, IDragHandler
    {
        /// <summary>
        /// Shared by all pickers and built once on first request. It is drawn at full brightness,
        /// so brightness never shows in the wheel itself.
        /// </summary>
        private static Texture2D _wheelTexture;
        private RectTransform _rt;
        private RectTransform _crosshairRt;

        // Cache current HSV values
        private float _currentHue = 0.55f;
        private float _currentSat = 0.8f;
        private float _currentVal = 1.0f;

        /// <summary>
        /// Create replaces this with half the requested size, matching the displayed circle; it is
        /// the distance that maps to full saturation.
        /// </summary>
        private float _wheelRadius = 75f;
        public Action<Color> OnColorChanged;

        public float CurrentBrightness => _currentVal;

        // -----------------------------------------------------------------
        // TEXTURE GENERATION
        // -----------------------------------------------------------------

        public static Texture2D GetOrCreateWheelTexture()
        {
            if (_wheelTexture != null) return _wheelTexture;

            // The texture radius is half the size, 80 pixels; the RawImage scales the texture to
            // whatever size Create is given.
            int size = 160; // 160x160 texture resolution
            float center = size / 2f;
            _wheelTexture = new Texture2D(size, size, TextureFormat.RGBA32, false);
            _wheelTexture.wrapMode = TextureWrapMode.Clamp;
            _wheelTexture.filterMode = FilterMode.Bilinear;

            Color[] pixels = new Color[size * size];

            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    // The half-pixel offset measures from pixel centres, which keeps the circle
                    // symmetric around the texture's middle.
                    float dx = x - center + 0.5f;
                    float dy = y - center + 0.5f;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);

                    if (dist > center)
                    {
                        pixels[y * size + x] = Color.clear;
                    }
                    else
                    {
                        // Calculate normalized hue (0 to 1) and saturation (0 to 1)
                        float sat = dist / center;
                        // Atan2 gives -π..π, dividing by 2π gives -0.5..0.5, and adding 0.5 maps
                        // that to 0..1. Pointing right (angle 0) is therefore hue 0.5, and
                        // pointing left is hue 0 or 1.
                        float hue = Mathf.Repeat(Mathf.Atan2(dy, dx) / (Mathf.PI * 2f) + 0.5f, 1f);

                        Color col = Color.HSVToRGB(hue, sat, 1f);

                        // Smooth anti-aliased rim edge (1 pixel feathering)
                        float edgeAlpha = Mathf.Clamp01((center - dist) + 0.5f);
                        // Alpha is 1 up to half a pixel inside the rim and fades beyond that: at
                        // dist 79.8, alpha is 0.2 + 0.5 = 0.7.
                        pixels[y * size + x] = new Color(col.r, col.g, col.b, edgeAlpha);
                    }
                }
            }

            _wheelTexture.SetPixels(pixels);
            // Apply with makeNoLongerReadable set uploads the pixels and drops the CPU-side copy,
            // since the texture is not rewritten after this.
            _wheelTexture.Apply(false, true);
            return _wheelTexture;
        }

        // -----------------------------------------------------------------
        // UI FACTORY
        // -----------------------------------------------------------------

        public static GameObject Create(Transform parent, float size, Action<Color> onColorChanged, out WardColorWheelPicker pickerComponent)
        {
            // 1. Color wheel container
            var root = new GameObject("ColorWheel", typeof(RectTransform), typeof(RawImage), typeof(WardColorWheelPicker));
            root.transform.SetParent(parent, false);

            var rt = root.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(size, size);
            // A centre pivot makes local pointer coordinates start at the wheel's middle, which
            // the distance and angle maths in HandlePointer relies on.
            rt.pivot = new Vector2(0.5f, 0.5f);

            var raw = root.GetComponent<RawImage>();
            raw.texture = GetOrCreateWheelTexture();
            raw.raycastTarget = true;

            // 2. Crosshair / Selector indicator
            var crossGo = new GameObject("Crosshair", typeof(RectTransform), typeof(Image));
            crossGo.transform.SetParent(root.transform, false);
            var crossRt = crossGo.GetComponent<RectTransform>();
            crossRt.sizeDelta = new Vector2(14, 14);
            crossRt.pivot = new Vector2(0.5f, 0.5f);
            crossRt.anchoredPosition = Vector2.zero;

            var crossImg = crossGo.GetComponent<Image>();
            crossImg.color = Color.white;
            // Raycasts are off on the crosshair parts, so presses and drags over them still reach
            // the wheel.
            crossImg.raycastTarget = false;

            // Add small inner black border dot
            var innerGo = new GameObject("InnerDot", typeof(RectTransform), typeof(Image));
            innerGo.transform.SetParent(crossGo.transform, false);
            var innerRt = innerGo.GetComponent<RectTransform>();
            innerRt.anchorMin = Vector2.zero;
            innerRt.anchorMax = Vector2.one;
            // Insetting the black dot by 2 units on every side leaves a 2-unit white ring around a
            // 10x10 black centre inside the 14x14 crosshair.
            innerRt.offsetMin = new Vector2(2, 2);
            innerRt.offsetMax = new Vector2(-2, -2);

            var innerImg = innerGo.GetComponent<Image>();
            innerImg.color = Color.black;
            innerImg.raycastTarget = false;

            pickerComponent = root.GetComponent<WardColorWheelPicker>();
            pickerComponent._rt = rt;
            pickerComponent._crosshairRt = crossRt;
            pickerComponent._wheelRadius = size / 2f;
            pickerComponent.OnColorChanged = onColorChanged;

            return root;
        }

        // -----------------------------------------------------------------
        // POINTER EVENTS
        // -----------------------------------------------------------------

        public void OnPointerDown(PointerEventData eventData) => HandlePointer(eventData);
        public void OnDrag(PointerEventData eventData) => HandlePointer(eventData);

        private void HandlePointer(PointerEventData eventData)
        {
            if (_rt == null) return;

            // Converts the screen point into the wheel's local space; if the conversion fails, the
            // event is ignored and nothing changes.
            if (RectTransformUtility.ScreenPointToLocalPointInRectangle(_rt, eventData.position, eventData.pressEventCamera, out Vector2 localPoint))
            {
                float dist = localPoint.magnitude;
                // Presses in the rect's corners, outside the circle, clamp to full saturation
                // while hue still follows the angle. With radius 75, a point at distance 100 gives
                // saturation 1, and the crosshair is drawn on the rim at 75.
                float normalizedSat = Mathf.Clamp01(dist / _wheelRadius);
                float angle = Mathf.Atan2(localPoint.y, localPoint.x);
                float normalizedHue = Mathf.Repeat(angle / (Mathf.PI * 2f) + 0.5f, 1f);

                // Update cached HSV
                _currentHue = normalizedHue;
                _currentSat = normalizedSat;

                // Keep crosshair strictly within wheel boundaries
                float clampedDist = Mathf.Min(dist, _wheelRadius);
                Vector2 borderPos = new Vector2(Mathf.Cos(angle) * clampedDist, Mathf.Sin(angle) * clampedDist);

                if (_crosshairRt != null)
                {
                    _crosshairRt.anchoredPosition = borderPos;
                }

                TriggerColorChanged();
            }
        }

        // -----------------------------------------------------------------
        // EXTERNAL API
        // -----------------------------------------------------------------

        public void SetColor(Color c)
        {
            // Updates only the cached values and the crosshair; unlike SetBrightness and pointer
            // input, it does not invoke OnColorChanged. A grey input has saturation 0, so the
            // crosshair goes to the centre. Black has value 0 and is stored as 0.2, so GetColor
            // afterwards returns dark grey.
            Color.RGBToHSV(c, out float h, out float s, out float v);
            _currentHue = h;
            _currentSat = s;

            // If current brightness is dark (grayscale/black custom colors), clamp it to minimum bright 0.2
            _currentVal = Mathf.Max(0.2f, v);

            UpdateCrosshairPosition();
        }

        public void SetBrightness(float brightness)
        {
            // Uses the same 0.2 floor as SetColor with 1 as the ceiling, and the new colour is
            // reported at once.
            _currentVal = Mathf.Clamp(brightness, 0.2f, 1.0f);
            TriggerColorChanged();
        }

        public Color GetColor()
        {
            return Color.HSVToRGB(_currentHue, _currentSat, _currentVal);
        }

        private void UpdateCrosshairPosition()
        {
            if (_crosshairRt == null) return;
            // Inverts the hue mapping used for clicks: hue 0.55 gives 0.05 × 2π ≈ 0.31 rad, just
            // above the right-hand side, and saturation scales the distance from the centre.
            float angle = (_currentHue - 0.5f) * Mathf.PI * 2f;
            float dist = _currentSat * _wheelRadius;

            _crosshairRt.anchoredPosition = new Vector2(
                Mathf.Cos(angle) * dist,
                Mathf.Sin(angle) * dist
            );
        }

        private void TriggerColorChanged()
        {
            Color c = Color.HSVToRGB(_currentHue, _currentSat, _currentVal);
            OnColorChanged?.Invoke(c);
        }
    }
}
