/*
 * Releases input blocked by Jotunn's GUIManager, first through its public call and then through a
 * private reset method reached by reflection.
 */
using HarmonyLib;
using Jotunn.Managers;
using System;
using System.Reflection;

namespace WardMeBruh.UI
{
    /// <summary>Jotunn input helpers (unblock game input).</summary>
    public static class WardInputHelper
    {
        /// <summary>
        /// Null if GUIManager lacks this method; the invoke below then does nothing.
        /// </summary>
        private static readonly MethodInfo ResetInputBlockMethod =
            AccessTools.Method(typeof(GUIManager), "ResetInputBlock");

        public static void ForceUnblockInput()
        {
            GUIManager.BlockInput(false);
            try
            {
                ResetInputBlockMethod?.Invoke(null, null);
            }
            catch (Exception e)
            {
                Jotunn.Logger.LogWarning($"Failed to reset input block: {e.Message}");
            }
        }
    }
}
