using TMPro;
using UnityEngine;

namespace WardMeBruh.UI
{
    /// <summary>
    /// Marks a TextMeshProUGUI element as scalable.
    /// Stores its original (Default) font size so all font sizes can be applied
    /// consistently across the entire GUI hierarchy.
    /// </summary>
    public class WardTextElement : MonoBehaviour
    {
        /// <summary>
        /// Font size in the Default mode; scaled sizes are derived from it, so it must stay in that
        /// unit.
        /// </summary>
        public int baseFontSize;
    }
}
