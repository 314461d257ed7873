// Starts each test the way the game does: a fresh stand-in world, the plug-in loaded by the BepInEx
// loader with a config folder of its own, the level built (its enemy director waking) and Kazuya spawned
// by the level. The stand-in world and the mod's caches are static, so tests run one at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Kazuya;
using StandIn;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Kazuya.Tests;

internal sealed class Host
{
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "kazuya-tests", Guid.NewGuid().ToString("N"));
    public readonly List<LogEventArgs> Lines = new();
    public Plugin Plugin;
    public EnemyParent Kazuya;
    public KazuyaAI AI;
    public PlayerAvatar Player => Level.LocalPlayer;

    static Host current;

    static Host() => ManualLogSource.Listeners += (_, e) => current?.Lines.Add(e);

    public static string PluginDll => Path.Combine(AppContext.BaseDirectory, "Kazuya.dll");
    public static string ShippedAssets => Path.Combine(AppContext.BaseDirectory, "assets");

    /// <summary>A new empty folder under this test's own.</summary>
    public string NewFolder(string name)
    {
        var path = Path.Combine(Folder, name);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>Copies the shipped rig and anim into a folder, which makes it an asset folder.</summary>
    public static void CopyRig(string to)
    {
        foreach (var f in new[] { "kazuya.rig", "kazuya.anim" }) File.Copy(Path.Combine(ShippedAssets, f), Path.Combine(to, f), true);
    }

    /// <summary>A new asset folder holding the shipped rig and anim, made before any plug-in loads.</summary>
    public static string RigFolder()
    {
        var path = Path.Combine(Path.GetTempPath(), "kazuya-tests", Guid.NewGuid().ToString("N"), "assets");
        Directory.CreateDirectory(path);
        CopyRig(path);
        return path;
    }

    /// <summary>A fresh world with the plug-in loaded; settings given as Key, value.</summary>
    public Host(params (string key, object value)[] settings) : this(null, settings) { }

    /// <summary>As above, with the AssetFolder line already in the config file when the plug-in loads.</summary>
    public Host(string assetFolder, params (string key, object value)[] settings)
    {
        ForgetEverything();
        Paths.ConfigPath = Path.Combine(Folder, "config");
        if (assetFolder != null)
        {
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, Plugin.Guid + ".cfg"), $"[General]\nAssetFolder = {assetFolder}\n");
        }
        ManualLogSource.ToConsole = false;
        current = this;
        UnityEngine.Random.InitState(7);
        Plugin = (Plugin)Chainloader.LoadPlugin(PluginDll).Single();
        foreach (var (key, value) in settings) Set(key, value);
        // The sounds load over the first frames, one file a frame.
        Engine.Run(1f, () => KazSounds.Loaded);
    }

    /// <summary>The level loads, and the level spawns Kazuya with the player some metres in front of him.</summary>
    public Host Start(float playerAt = 30f, bool withRobe = true, bool withBeamer = true)
    {
        Level.Build(withRobe, withBeamer);
        Player.transform.position = new Vector3(0f, 0f, playerAt);
        Kazuya = Level.Spawn(KazBuilder.PrefabName, Vector3.zero);
        AI = Kazuya ? Kazuya.GetComponentInChildren<KazuyaAI>(true) : null;
        return this;
    }

    /// <summary>Only a found asset folder is kept; this drops it, as a new game start would.</summary>
    public static void ForgetAssetFolder() =>
        typeof(KazAssets).GetField("folder", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, null);

    public static void Set(string key, object value)
    {
        dynamic entry = typeof(Plugin).GetField(key, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
        entry.Value = (dynamic)value;
    }

    public KazuyaAI.State State => AI.state;
    public Enemy Enemy => AI.GetComponent<Enemy>();

    /// <summary>Runs frames until the condition holds; false when the time ran out first.</summary>
    public bool RunUntil(Func<bool> until, float seconds = 20f)
    {
        if (until()) return true;
        Engine.Run(seconds, until);
        return until();
    }

    public void Run(float seconds) => Engine.Run(seconds);

    public bool Logged(string text) => Lines.Any(l => l.Data.ToString().Contains(text));
    public int Count(string text) => Lines.Count(l => l.Data.ToString().Contains(text));

    public static T Get<T>(object target, string field) =>
        (T)target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).GetValue(target);

    public static void Put(object target, string field, object value) =>
        target.GetType().GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).SetValue(target, value);

    // The world is static, and so are the mod's caches, its patch and its settings: all start again.
    static void ForgetEverything()
    {
        Level.Reset();
        new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);
        Chainloader.Plugins.Clear();
        REPOLib.Modules.Enemies.RegisteredEnemies.Clear();
        foreach (var type in typeof(Plugin).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters))
            foreach (var f in type.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic))
            {
                if (f.IsLiteral) continue;
                if (!f.IsInitOnly) f.SetValue(null, f.FieldType.IsValueType ? Activator.CreateInstance(f.FieldType) : null);
                else if (f.GetValue(null) is IDictionary d) d.Clear();
            }
    }
}
