using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using WardMeBruh.Models;
using WardMeBruh.Networking;
using WardMeBruh.Services;
using WardMeBruh.UI;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace WardMeBruh.Tests
{
    /// <summary>Loads the plugin once through the host boot, as BepInEx and the game do, and keeps
    /// what it logs.</summary>
    public static class Boot
    {
        public static readonly List<string> Log = new List<string>();
        public static readonly List<string> Exceptions = new List<string>();
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "WardMeBruhTests-" + Environment.ProcessId);
        public static readonly global::WardMeBruh.WardMeBruh Plugin;

        static Boot()
        {
            BepInEx.Logging.Logger.Listeners.Add(new BepInEx.Logging.StandInLogListener(Log.Add));
            Debug.Logged += (type, text) => { if (type == LogType.Exception || type == LogType.Error) Exceptions.Add(text); };
            Plugin = HostBoot.LoadPlugin<global::WardMeBruh.WardMeBruh>(Root);
            HostBoot.MainMenu();
            StandInEngine.RunSeconds(1f); // the player looks at the main menu for a moment, as the example does
        }
    }

    /// <summary>A test in its own world, with a local player; leaving it runs Game.OnDestroy.</summary>
    public abstract class WorldTest : IDisposable
    {
        protected readonly Player Player;

        protected WorldTest(bool server = true)
        {
            _ = Boot.Plugin;
            var remoteServer = HostBoot.StartWorld(GetType().Name, "Tester", 1001, server);
            if (remoteServer != null)
            {
                // The server answers the client's registry request as a new world's server does: no wards.
                var noWards = new ZPackage();
                noWards.Write(0);
                noWards.Write(0);
                remoteServer.InvokeRoutedRPC(ZRoutedRpc.instance.m_id, "WMB_SyncRegistry", noWards);
            }
            Player = HostBoot.SpawnLocalPlayer(Vector3.zero);
        }

        public void Dispose() => HostBoot.LeaveWorld();

        /// <summary>The local player places a piece of a vanilla prefab, as building does; the new
        /// instance's component, or null when the placement was refused.</summary>
        protected T Place<T>(string prefab, Vector3 position) where T : Component
        {
            var before = UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);
            bool placed = Player.PlacePiece(ZNetScene.instance.GetPrefab(prefab).GetComponent<Piece>(), position, Quaternion.identity);
            StandInEngine.RunFrame();
            return placed ? UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).Except(before).FirstOrDefault() : null;
        }

        protected PrivateArea PlaceWard(Vector3 position) => Place<PrivateArea>("guard_stone", position);

        /// <summary>A ward placed inside another, chosen in the placement dialog as an extension (or
        /// else a sub-ward).</summary>
        protected PrivateArea PlaceChild(Vector3 position, bool extension)
        {
            var ward = PlaceWard(position);
            WardPlacementChoiceModal.Instance.GetComponentsInChildren<Button>()[extension ? 0 : 1].onClick.Invoke();
            return ward;
        }

        protected static T Spawn<T>(string prefab, Vector3 position) where T : Component =>
            UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(prefab), position, Quaternion.identity).GetComponentInChildren<T>();

        protected static ZDO Zdo(Component c) => c.GetComponent<ZNetView>().GetZDO();
        protected static string Loc(string token) => Localization.instance.Localize(token);
        protected static string LastMessage => MessageHud.instance.m_messageLog.LastOrDefault().Value;

        /// <summary>Presses a key for one frame, then releases it.</summary>
        protected static void Press(KeyCode key)
        {
            StandInEngine.PressKey(key);
            StandInEngine.RunFrame();
            StandInEngine.ReleaseKey(key);
            StandInEngine.RunFrame();
        }

        /// <summary>Presses Use (E), with a modifier held if given, looking at what is closest.</summary>
        protected static void Use(KeyCode modifier = KeyCode.None)
        {
            if (modifier != KeyCode.None) { StandInEngine.PressKey(modifier); StandInEngine.RunFrame(); }
            Press(KeyCode.E);
            if (modifier != KeyCode.None) { StandInEngine.ReleaseKey(modifier); StandInEngine.RunFrame(); }
        }

        protected static void WithGamepad(Action act)
        {
            StandInEngine.GamepadConnected = true;
            try { act(); } finally { StandInEngine.GamepadConnected = false; }
        }

        // ── settings ─────────────────────────────────────────────────────────

        /// <summary>A plugin setting; the value is its default should the plugin not have bound it.</summary>
        protected static ConfigEntry<T> Setting<T>(string section, string key, T value = default) => Boot.Plugin.Config.Bind(section, key, value);
        protected static ConfigEntry<bool> Progression => Setting("Progression System", "Enable Runic Attunement Progression", true);

        /// <summary>Progression switched off for the body (all features unlocked), restored after.</summary>
        protected static void Unlocked(Action act)
        {
            Progression.Value = false;
            try { act(); } finally { Progression.Value = true; }
        }

        // ── roles ────────────────────────────────────────────────────────────

        /// <summary>Gives a player a rank in the ward, as the hub's roster does.</summary>
        protected static void SetRole(ZDO zdo, long playerId, string name, int role)
        {
            var assignments = WardRoleManager.GetRoleAssignments(zdo);
            assignments.SetRole(playerId, name, role);
            WardRoleManager.SaveRoleAssignments(zdo, assignments);
        }

        protected static void SetRole(PrivateArea ward, long playerId, WardRole role) => SetRole(Zdo(ward), playerId, "Player" + playerId, (int)role);

        /// <summary>The local player hands the ward to player 2002 ("Other"), then holds the given
        /// role there; a frame passes after each step.</summary>
        protected void GiveAway(PrivateArea ward, WardRole keep)
        {
            WardNetworkRouter.SendTransferOwnership(Zdo(ward).m_uid, 2002, "Other");
            StandInEngine.RunFrame();
            SetRole(ward, Player.GetPlayerID(), keep);
            StandInEngine.RunFrame();
        }

        // ── the hub's controls ───────────────────────────────────────────────

        /// <summary>The text a control shows (its first TMP text, else its first uGUI text), or "".</summary>
        protected static string Label(Component c) =>
            c.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text).Concat(c.GetComponentsInChildren<Text>(true).Select(t => t.text)).FirstOrDefault() ?? "";

        protected static Transform Find(Transform root, string name) =>
            root.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name);

        /// <summary>The visible button below the root labelled so, or null.</summary>
        protected static Button Button(Component root, string label) =>
            root.GetComponentsInChildren<Button>().FirstOrDefault(b => Label(b) == label);

        /// <summary>A left click on a button, as the pointer gives it; then the frame ends.</summary>
        protected static void Click(Button button)
        {
            Assert.NotNull(button);
            button.OnPointerClick(new PointerEventData(EventSystem.current));
            StandInEngine.RunFrame();
        }

        protected static void Click(Component root, string label) => Click(Button(root, label));

        /// <summary>The hub outlives a world, so a test closes it when it is open.</summary>
        protected static void CloseHub() { if (WardMainWindow.HasInstanceAndOpen) WardMainWindow.Instance.Close(); }

        /// <summary>Uses (E) the hovered ward unless the hub is open, then clicks one of its tabs.</summary>
        protected static void OpenTab(string tab)
        {
            if (!WardMainWindow.HasInstanceAndOpen) Press(KeyCode.E);
            var window = WardMainWindow.Instance;
            Assert.True(window.IsOpen);
            Click(Find(window.transform, "TabBar"), tab);
        }

        // ── the network ──────────────────────────────────────────────────────

        /// <summary>The (id, name) pairs of a WMB_SyncAllPlayers packet.</summary>
        protected static List<(long, string)> SyncedPlayers(StandInNetwork.Packet packet)
        {
            var pkg = new ZPackage(packet.Parameters.GetArray()).ReadPackage();
            return Enumerable.Range(0, pkg.ReadInt()).Select(_ => (pkg.ReadLong(), pkg.ReadString())).ToList();
        }
    }
}
