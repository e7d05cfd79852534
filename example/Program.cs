// The example host: boots the stand-in host, loads the plugin as BepInEx would, starts a world
// with a local player and runs frames, printing what the plugin logs.
using System;
using System.IO;
using UnityEngine;
using Out = System.Console;

BepInEx.Logging.Logger.Listeners.Add(new BepInEx.Logging.StandInLogListener(Out.WriteLine));
Debug.Logged += (type, text) => Out.WriteLine($"[Unity {type}] {text}");

string root = Path.Combine(Path.GetTempPath(), "WardMeBruhExample");
HostBoot.LoadPlugin<WardMeBruh.WardMeBruh>(root);
HostBoot.MainMenu();
StandInEngine.RunSeconds(1f);
HostBoot.StartWorld("ExampleWorld", "Viking", 1001);
var player = HostBoot.SpawnLocalPlayer(Vector3.zero);
StandInEngine.RunSeconds(5f);
Out.WriteLine($"{player.GetPlayerName()} is in world '{ZNet.instance.GetWorldName()}'; config in {BepInEx.Paths.ConfigPath}");
