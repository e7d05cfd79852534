/*
 * Keeps a UI button exactly as wide as its TextMeshPro label's text plus padding, and never
 * narrower than a minimum width. Initialize and the two property setters call RefreshWidth.
 * RefreshWidth finds any missing RectTransform or label on demand. When the parent has a
 * LayoutGroup and no LayoutElement is present, it adds one. It then writes the target width to the
 * RectTransform and the LayoutElement, and marks the parent layout for rebuild only if a width
 * actually moved. LateUpdate watches the label's text and font size and refreshes only when either
 * differs from the values it last saw.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace WardMeBruh.UI
{
    public class WardButtonAutoResizer : MonoBehaviour
    {
        private RectTransform _rectTransform;
        private LayoutElement _layoutElement;
        private TextMeshProUGUI _tmp;
        private float _minWidth = 0f;
        private float _padding = 24f;

        /// <summary>
        /// These record the text and font size seen at the last check, so LateUpdate only measures
        /// when one of them differs.
        /// </summary>
        private string _lastText;
        private float _lastFontSize;

        public float MinWidth
        {
            get => _minWidth;
            set
            {
                _minWidth = value;
                RefreshWidth();
            }
        }

        public float Padding
        {
            get => _padding;
            set
            {
                _padding = value;
                RefreshWidth();
            }
        }

        public void Initialize(RectTransform rt, TextMeshProUGUI tmp, float minWidth, float padding = 24f)
        {
            _rectTransform = rt;
            _tmp = tmp;
            _minWidth = minWidth;
            _padding = padding;

            if (_tmp != null)
            {
                _lastText = _tmp.text;
                _lastFontSize = _tmp.fontSize;
            }

            RefreshWidth();
        }

        public void RefreshWidth()
        {
            if (_rectTransform == null)
            {
                _rectTransform = GetComponent<RectTransform>();
                if (_rectTransform == null) return;
            }

            if (_tmp == null)
            {
                _tmp = GetComponentInChildren<TextMeshProUGUI>(true);
                if (_tmp == null) return;
            }

            if (_layoutElement == null)
            {
                _layoutElement = GetComponent<LayoutElement>();
                // A LayoutElement is added only when a parent LayoutGroup sizes this button. Its
                // heights are pinned to the current height and its flexible sizes are set to zero,
                // so only the width computed below varies.
                if (_layoutElement == null && transform.parent != null && transform.parent.GetComponent<LayoutGroup>() != null)
                {
                    _layoutElement = gameObject.AddComponent<LayoutElement>();
                    _layoutElement.flexibleWidth = 0f;
                    _layoutElement.flexibleHeight = 0f;
                    _layoutElement.preferredHeight = _rectTransform.sizeDelta.y;
                    _layoutElement.minHeight = _rectTransform.sizeDelta.y;
                }
            }

            // Force evaluation of layout preferred dimensions for this exact text string
            Vector2 preferredSize = _tmp.GetPreferredValues(_tmp.text, Mathf.Infinity, Mathf.Infinity);
            // For example, a preferred text width of 101.3 with padding 24 gives Ceil(125.3) =
            // 126. With a MinWidth of 140, the target becomes 140.
            float calculatedWidth = Mathf.Ceil(preferredSize.x + _padding);
            float targetWidth = Mathf.Max(_minWidth, calculatedWidth);

            bool changed = false;
            // The 0.5 tolerance skips writes for sub-pixel differences. Repeat refreshes with
            // unchanged text then leave changed false and request no rebuild.
            if (Mathf.Abs(_rectTransform.sizeDelta.x - targetWidth) > 0.5f)
            {
                _rectTransform.sizeDelta = new Vector2(targetWidth, _rectTransform.sizeDelta.y);
                changed = true;
            }

            if (_layoutElement != null)
            {
                if (Mathf.Abs(_layoutElement.preferredWidth - targetWidth) > 0.5f || Mathf.Abs(_layoutElement.minWidth - targetWidth) > 0.5f)
                {
                    _layoutElement.preferredWidth = targetWidth;
                    _layoutElement.minWidth = targetWidth;
                    changed = true;
                }
            }

            // Request Unity to rebuild the parent layout
            if (changed && transform.parent != null)
            {
                RectTransform parentRt = transform.parent.GetComponent<RectTransform>();
                if (parentRt != null)
                {
                    LayoutRebuilder.MarkLayoutForRebuild(parentRt);
                }
            }
        }

        private void LateUpdate()
        {
            // This stays inactive until both references are set by Initialize or by a RefreshWidth
            // that found them.
            if (_tmp == null || _rectTransform == null) return;

            // Check if text or font size changed
            if (_tmp.text != _lastText || !Mathf.Approximately(_tmp.fontSize, _lastFontSize))
            {
                _lastText = _tmp.text;
                _lastFontSize = _tmp.fontSize;
                RefreshWidth();
            }
        }
    }
}
