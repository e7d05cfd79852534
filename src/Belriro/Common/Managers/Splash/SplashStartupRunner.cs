/*
 * Waits for the startup screen's main menu to become active, polling every 0.2 seconds for up to
 * 180 seconds, and gives up early on a dedicated server or when the runner is destroyed. Once the
 * menu shows, it waits 0.35 seconds, patches the splash target if one is set, then asks the splash
 * manager to queue startup splashes.
 */
namespace Belriro.Common.Managers.Splash;

using UnityEngine;
using Belriro.Common.Tools;

internal class SplashStartupRunner : MonoBehaviour
{
    private void Start()
    {
        StartCoroutine(WaitForStartupAndShow());
    }

    private System.Collections.IEnumerator WaitForStartupAndShow()
    {
        if (ModSplashManager.IsDedicated())
            yield break;

        ModSplashManager.Logger.LogDebug("SplashStartupRunner: Waiting for FejdStartup mainMenu to activate...");
        float menuWaitTime = 0f;
        while ((FejdStartup.m_instance == null || FejdStartup.m_instance.m_mainMenu == null || !FejdStartup.m_instance.m_mainMenu.activeInHierarchy) && menuWaitTime < 180f)
        {
            // Unity makes a destroyed component compare equal to null, so this stops the wait once
            // the runner or its object is gone.
            if (ModSplashManager.IsDedicated() || this == null || !this.gameObject)
                yield break;

            yield return new WaitForSeconds(0.2f);
            // Adds the nominal step, not measured time, so 900 passes reach the 180 limit.
            menuWaitTime += 0.2f;
        }

        // Make sure we didn't time out without a valid menu
        if (FejdStartup.m_instance == null || FejdStartup.m_instance.m_mainMenu == null || !FejdStartup.m_instance.m_mainMenu.activeInHierarchy || ModSplashManager.IsDedicated())
        {
            // Reached when 180 seconds passed without a usable menu or the server check became
            // true.
            ModSplashManager.Logger.LogWarning($"SplashStartupRunner: MainMenu wait timed out or is dedicated (wait: {menuWaitTime:F1}s).");
            yield break;
        }

        ModSplashManager.Logger.LogDebug($"SplashStartupRunner: MainMenu active (waited {menuWaitTime:F1}s)! Queuing startup splash in 0.35s...");

        // Give the menu 0.35s to settle once visible
        yield return new WaitForSeconds(0.35f);

        // Apply the splash patches once the main menu is visible
        if (ModSplashManager.SplashTarget != null)
        {
            DynamicPatches.Patch(ModSplashManager.SplashTarget);
        }

        ModSplashManager.CheckAndQueueStartupSplashes();
    }
}
