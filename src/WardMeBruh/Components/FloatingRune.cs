using UnityEngine;

namespace WardMeBruh.Components
{
    /// <summary>
    /// Procedural animation component for floating, oscillating, billboarding, and breathing Runestone Icons.
    /// </summary>
    public class FloatingRune : MonoBehaviour
    {
        private Vector3 _basePos;
        private Vector3 _baseScale;
        private float _phaseOffset;

        private void Awake()
        {
            _basePos = transform.localPosition;
            _baseScale = transform.localScale;
            // The phase comes from the world position, so runes at different spots bob out of
            // step. Moving one unit along x or z shifts the phase by 2.5 radians.
            _phaseOffset = transform.position.x * 2.5f + transform.position.z * 2.5f;
        }

        /// <summary>
        /// This runs in LateUpdate so it applies after the camera has moved in the same frame,
        /// which prevents billboard jitter.
        /// </summary>
        private void LateUpdate()
        {
            // Floating & Oscillating procedural transform
            float hoverOffset = Mathf.Sin(Time.time * 2.0f + _phaseOffset) * 0.04f;
            transform.localPosition = new Vector3(_basePos.x, _basePos.y + hoverOffset, _basePos.z);

            // Breathing scale effect
            float breath = 1.0f + Mathf.Sin(Time.time * 2.8f + _phaseOffset) * 0.04f;
            transform.localScale = _baseScale * breath;

            // Billboarding to always face the local player's camera smoothly
            Camera cam = GameCamera.instance != null && GameCamera.instance.m_camera != null ? GameCamera.instance.m_camera : Camera.main;
            if (cam != null)
            {
                // Copying the camera rotation keeps the icon parallel to the screen instead of
                // pointing it at the camera position.
                transform.rotation = cam.transform.rotation;
            }
        }
    }
}
