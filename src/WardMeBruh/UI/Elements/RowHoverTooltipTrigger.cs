/*
 * Relay placed on a permission row that forwards pointer enter, move and exit to the owning
 * TabManagement tooltip, and ignores all of them while a gamepad is active.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using WardMeBruh.Models;
using WardMeBruh.UI.Tabs;

namespace WardMeBruh.UI.Elements
{
    public class RowHoverTooltipTrigger : MonoBehaviour, IPointerEnterHandler, IPointerMoveHandler, IPointerExitHandler
    {
        public FeaturePermission Permission { get; set; }
        public TabManagement Tab { get; set; }

        public void OnPointerEnter(PointerEventData eventData)
        {
            if (ZInput.IsGamepadActive()) return;
            if (Tab != null && Permission != null)
            {
                Tab.ShowHoverTooltip(Permission, GetComponent<RectTransform>());
            }
        }

        public void OnPointerMove(PointerEventData eventData)
        {
            if (ZInput.IsGamepadActive()) return;
            if (Tab != null && Permission != null)
            {
                Tab.UpdateHoverTooltipPosition(GetComponent<RectTransform>());
            }
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            if (ZInput.IsGamepadActive()) return;
            // Exit hides the tooltip even when no Permission is set, because hiding needs only the
            // tab.
            if (Tab != null)
            {
                Tab.HideHoverTooltip();
            }
        }

        /// <summary>
        /// Hides the tooltip when the row is disabled, so a tooltip shown for it does not stay up
        /// after the row goes away. This path skips the gamepad check.
        /// </summary>
        private void OnDisable()
        {
            if (Tab != null)
            {
                Tab.HideHoverTooltip();
            }
        }
    }
}
