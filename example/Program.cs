// The host's part, on the stand-ins: BepInEx loads the plug-in, a level loads (its enemy director wakes
// and Kazuya is registered), the level spawns him, and the local player stands some metres in front of
// him while the frames run. Arguments: the player's distance in metres, and the seconds to run.
using System;
using System.Globalization;
using System.IO;
using BepInEx;
using BepInEx.Bootstrap;
using StandIn;
using UnityEngine;

float distance = args.Length > 0 ? float.Parse(args[0], CultureInfo.InvariantCulture) : 6f;
float seconds = args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 30f;

Paths.ConfigPath = Path.Combine(Directory.GetCurrentDirectory(), "BepInEx", "config");
Level.Reset();
Chainloader.LoadPlugin(Path.Combine(AppContext.BaseDirectory, "Kazuya.dll"));
Engine.Step();

Level.Build();
var kazuya = Level.Spawn("Enemy - Kazuya", Vector3.zero);
if (kazuya == null)
{
    Console.WriteLine("Kazuya was not registered.");
    return 1;
}
var player = Level.LocalPlayer;
player.transform.position = kazuya.transform.position + Vector3.forward * distance;
Console.WriteLine($"Spawned {kazuya.name} at {kazuya.transform.position}; {player.playerName} stands {distance:0.#} m in front of him.");

Engine.Run(seconds);

Console.WriteLine($"After {seconds:0.#} s: {player.playerName} has {player.playerHealth.health}/{player.playerHealth.maxHealth} health" +
                  $" ({player.playerHealth.hurts.Count} hits taken).");
return 0;
