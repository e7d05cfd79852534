using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace Belriro.Common.Managers.Splash;

/// <summary>
/// Shows the registered mods' splashes (name, version and tagline) at the main menu when the game
/// starts, one at a time, on clients only. A splash is a panel in Jotunn's front GUI, closed by its
/// button or when a world starts.
/// </summary>
public static class ModSplashManager
{
    private static readonly List<ModSplashDossier> _dossiers = new List<ModSplashDossier>();
    private static readonly Queue<ModSplashDossier> _queue = new Queue<ModSplashDossier>();
    private static bool _runnerAdded;
    private static GameObject? _panel;

    public static readonly ManualLogSource Logger = BepInEx.Logging.Logger.CreateLogSource("ModSplashManager");

    /// <summary>
    /// The class holding the splash's patches, applied once the main menu is visible.
    /// </summary>
    public static readonly Type SplashTarget = typeof(SplashPatches);

    /// <summary>
    /// Adds the dossier; the first registration also adds the runner that waits for the main menu.
    /// </summary>
    public static void Register(ModSplashDossier dossier)
    {
        _dossiers.Add(dossier);
        if (_runnerAdded)
            return;

        _runnerAdded = true;
        dossier.Plugin.Instance.gameObject.AddComponent<SplashStartupRunner>();
    }

    public static bool IsDedicated() => GUIManager.IsHeadless();

    /// <summary>
    /// Queues the splash of each dossier whose ShowOnStartup is on and shows the first.
    /// </summary>
    public static void CheckAndQueueStartupSplashes()
    {
        foreach (ModSplashDossier dossier in _dossiers)
        {
            if (dossier.ShowOnStartup?.Value == true)
                _queue.Enqueue(dossier);
        }

        if (_panel == null)
            ShowNext();
    }

    private static void ShowNext()
    {
        if (_queue.Count == 0 || GUIManager.CustomGUIFront == null)
            return;

        ModSplashDossier dossier = _queue.Dequeue();
        Logger.LogInfo($"Showing the splash of {dossier.Plugin.DisplayName} {dossier.Plugin.Version}");
        Vector2 center = new Vector2(0.5f, 0.5f);
        _panel = GUIManager.Instance.CreateWoodpanel(GUIManager.CustomGUIFront.transform, center, center, Vector2.zero, 460f, 200f, false);
        _panel.name = "ModSplash";
        AddText(_panel, "Title", $"{dossier.Plugin.DisplayName} {dossier.Plugin.Version}", 26f, -35f);
        AddText(_panel, "Tagline", dossier.Tagline, 16f, -85f);
        GameObject button = GUIManager.Instance.CreateButton("OK", _panel.transform, new Vector2(0.5f, 0f), new Vector2(0.5f, 0f), new Vector2(0f, 35f), 120f, 32f);
        button.GetComponent<Button>().onClick.AddListener(CloseSplash);
    }

    private static void AddText(GameObject panel, string name, string text, float fontSize, float y)
    {
        var textObj = new GameObject(name, typeof(RectTransform), typeof(TextMeshProUGUI));
        textObj.transform.SetParent(panel.transform, false);
        RectTransform rt = textObj.GetComponent<RectTransform>();
        rt.anchorMin = new Vector2(0f, 1f);
        rt.anchorMax = new Vector2(1f, 1f);
        rt.anchoredPosition = new Vector2(0f, y);
        rt.sizeDelta = new Vector2(-40f, 40f);
        TextMeshProUGUI tmp = textObj.GetComponent<TextMeshProUGUI>();
        tmp.text = text;
        tmp.fontSize = fontSize;
        tmp.alignment = TextAlignmentOptions.Center;
    }

    /// <summary>
    /// Closes the splash showing, then shows the next one queued.
    /// </summary>
    private static void CloseSplash()
    {
        if (_panel != null)
            UnityEngine.Object.Destroy(_panel);
        _panel = null;
        ShowNext();
    }

    /// <summary>
    /// A world starting takes down the splashes left from the main menu. No class-level
    /// HarmonyPatch, so the plugin's PatchAll passes it by and DynamicPatches applies it.
    /// </summary>
    private static class SplashPatches
    {
        [HarmonyPatch(typeof(Game), "Start")]
        [HarmonyPostfix]
        private static void CloseOnWorldStart()
        {
            _queue.Clear();
            CloseSplash();
        }
    }
}
