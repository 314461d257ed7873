/*
 * Checks that the plug-in's config works both ways. Loading writes a file with the defaults and
 * logs a loaded line. Editing the file and loading again makes both the plug-in and the spawned
 * Kazuya use the edited health and difficulty.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using StandIn;
using UnityEngine;
using Xunit;

namespace Kazuya.Tests;

public class LoadingTests
{
    [Fact]
    public void LoadingWritesTheDefaultsAndTheDirectorWakingBuildsKazuya()
    {
        var host = new Host();
        var cfg = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        Assert.True(File.Exists(cfg));
        Assert.Contains("Health = 200", File.ReadAllText(cfg));
        Assert.True(host.Logged("[Kazuya] Loaded v1.0.0"));

        host.Start();
        Assert.Contains(Level.Director.enemiesDifficulty3, s => s.name == KazBuilder.PrefabName);
        Assert.NotNull(host.AI);
    }

    [Fact]
    public void AValueEditedInTheFileIsTheOneUsed()
    {
        var host = new Host();
        var cfg = Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg");
        // The file itself is edited: Health 200 becomes 77 and Difficulty 3 becomes 1.
        File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("Health = 200", "Health = 77").Replace("Difficulty = 3", "Difficulty = 1"));

        // The game starts again: the loader reads the edited file.
        Chainloader.LoadPlugin(Host.PluginDll);
        Assert.Equal(77, Plugin.Health.Value);

        // Rebuilding the level lets the director pick up the new difficulty list, and the new
        // spawn carries 77 health.
        Level.Build();
        var kazuya = Level.Spawn(KazBuilder.PrefabName, Vector3.zero);
        Assert.Equal(77, kazuya.GetComponentInChildren<EnemyHealth>(true).health);
        Assert.Contains(Level.Director.enemiesDifficulty1, s => s.name == KazBuilder.PrefabName);
    }
}
