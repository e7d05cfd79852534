using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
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
            HostBoot.StartWorld(GetType().Name, "Tester", 1001, server);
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

        /// <summary>Presses a key for one frame, then releases it.</summary>
        protected static void Press(KeyCode key)
        {
            StandInEngine.PressKey(key);
            StandInEngine.RunFrame();
            StandInEngine.ReleaseKey(key);
            StandInEngine.RunFrame();
        }
    }
}
