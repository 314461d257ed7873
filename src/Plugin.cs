/*
 * Sets the mod up once BepInEx adds this plug-in. Awake keeps the logger and the dll's folder in
 * static fields, binds every setting into the static ConfigEntry fields, applies the Harmony
 * patches in this assembly, and starts loading the sounds as a coroutine on this component. After
 * that, each call to EnemyDirector.Awake ends by passing that director to
 * KazBuilder.BuildAndRegister. The fields are static so that static code, such as the patch below,
 * can reach them, and they stay null until Awake has run.
 */
using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;

namespace Kazuya;

/// <summary>
/// The class BepInEx loads: binds the settings, patches the enemy director so that Kazuya is built
/// and registered when it wakes, and starts loading the sounds.
/// </summary>
[BepInPlugin(Guid, "Kazuya", "1.0.0")]
public class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// This one string is the plug-in's BepInEx id, which also names its settings file
    /// (&lt;GUID&gt;.cfg), and the Harmony instance id used when patching.
    /// </summary>
    public const string Guid = "kazuya.enemy";

    /// <summary>
    /// Set at the start of Awake. The patch's error path depends on it, so it must be set before
    /// anything is patched.
    /// </summary>
    internal static ManualLogSource Log;
    internal static string PluginFolder;

    /// <summary>
    /// When an entry is bound, it takes its value from the .cfg file if the key is there. If the
    /// key is missing, the default is written into the file, so a first run produces the full file.
    /// </summary>
    internal static ConfigEntry<string> AssetFolder;
    internal static ConfigEntry<int> Health, Difficulty, EwgfDamage, ComboDamage, SweepDamage, ThrowDamage, BeamDamage;
    internal static ConfigEntry<float> Height, Rarity, StartupSlowdown, BeamSeconds, BeamRange, BeamCooldown, ComboChance, ComboTravel,
        ThrowChance, ThrowRange, ThrowCooldown, SpeedScale, ChaseGiveUpSeconds, ChaseIgnoreSeconds, FootsiesChance, FootsiesMin,
        FootsiesMax, FootsiesStepScale, TauntChance, TauntCooldown;

    private void Awake()
    {
        Log = Logger;
        PluginFolder = Path.GetDirectoryName(Info.Location);
        // Settings are bound before patching. This way they are already in place when the
        // director's Awake postfix, which builds Kazuya, can first run.
        BindSettings();
        // PatchAll on the assembly applies every [HarmonyPatch] class in it, which here includes
        // EnemyDirectorAwakePatch.
        new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
        // The sounds stream in over the first frames; the cues stay silent until they are in.
        StartCoroutine(KazSounds.LoadAll());
        // Info.Metadata is the BepInPlugin attribute above, so this prints version 1.0.0.
        Log.LogInfo($"[Kazuya] Loaded v{Info.Metadata.Version} (config {Config.ConfigFilePath}).");
    }

    private void BindSettings()
    {
        AssetFolder = Config.Bind("General", "AssetFolder", "", "Folder holding kazuya.rig and kazuya.anim; empty looks in <plugin>/assets, then beside the dll.");
        Health = Config.Bind("General", "Health", 200, "Kazuya's health.");
        Difficulty = Config.Bind("General", "Difficulty", 3, "Spawn tier, 1 to 3 (clamped).");
        Rarity = Config.Bind("General", "Rarity", 50f, "Spawn chance given to his rarity preset.");
        Height = Config.Bind("General", "Height", 2f, "His height in metres; the model is scaled to it.");
        SpeedScale = Config.Bind("General", "SpeedScale", 1f, "Multiplies his walk and run speeds.");
        StartupSlowdown = Config.Bind("Attacks", "StartupSlowdown", 0.5f, "Speed of an attack's wind-up against its clip, 0.2 to 1 (clamped): lower is slower and easier to read.");
        EwgfDamage = Config.Bind("Attacks", "EwgfDamage", 35, "Damage of the Electric Wind God Fist.");
        ComboDamage = Config.Bind("Attacks", "ComboDamage", 25, "Damage of the whole 10 Hit Combo, shared over its hits.");
        ComboChance = Config.Bind("Attacks", "ComboChance", 0.35f, "Chance, 0 to 1, that a close attack is the 10 Hit Combo rather than the EWGF.");
        ComboTravel = Config.Bind("Attacks", "ComboTravel", 1f, "Multiplies how far the 10 Hit Combo carries him forward.");
        // With the default of 20, the hits deal 5, then 5, then the remaining 10.
        SweepDamage = Config.Bind("Attacks", "SweepDamage", 20, "Damage of the Spinning Demon on a hiding player: a quarter, a quarter, then the rest.");
        ThrowDamage = Config.Bind("Attacks", "ThrowDamage", 30, "Damage of the throw's slam.");
        ThrowChance = Config.Bind("Attacks", "ThrowChance", 0.25f, "Chance, 0 to 1, that a close attack out of throw range is a throw.");
        ThrowRange = Config.Bind("Attacks", "ThrowRange", 1.2f, "Within this many metres a close attack is a throw.");
        ThrowCooldown = Config.Bind("Attacks", "ThrowCooldown", 10f, "Seconds between throws.");
        BeamDamage = Config.Bind("Devil Beam", "BeamDamage", 10, "Damage of each Devil Beam hit.");
        BeamSeconds = Config.Bind("Devil Beam", "BeamSeconds", 2f, "How long the Devil Beam fires.");
        BeamRange = Config.Bind("Devil Beam", "BeamRange", 20f, "Farthest target, in metres, for the Devil Beam (from 5 m).");
        BeamCooldown = Config.Bind("Devil Beam", "BeamCooldown", 15f, "Seconds from the end of one Devil Beam to the next.");
        ChaseGiveUpSeconds = Config.Bind("Behaviour", "ChaseGiveUpSeconds", 30f, "Seconds of chasing one player without landing a hit before he gives up on them.");
        ChaseIgnoreSeconds = Config.Bind("Behaviour", "ChaseIgnoreSeconds", 20f, "Seconds he ignores a player he gave up on.");
        FootsiesChance = Config.Bind("Behaviour", "FootsiesChance", 0.5f, "Chance, 0 to 1, rolled at most every 5 s within 4.5 m, that he plays footsies.");
        FootsiesMin = Config.Bind("Behaviour", "FootsiesMin", 2f, "Shortest footsies, in seconds.");
        // The defaults already keep the shortest footsies (2 s) below the longest (5 s).
        FootsiesMax = Config.Bind("Behaviour", "FootsiesMax", 5f, "Longest footsies, in seconds (raised to FootsiesMin when lower).");
        FootsiesStepScale = Config.Bind("Behaviour", "FootsiesStepScale", 1f, "Multiplies how far each dash and sidestep moves him.");
        TauntChance = Config.Bind("Behaviour", "TauntChance", 0.25f, "Chance, 0 to 1, of a taunt when the taunt roll comes up at 4 to 12 m.");
        TauntCooldown = Config.Bind("Behaviour", "TauntCooldown", 15f, "Seconds, plus up to 10 more, between taunt rolls.");
    }
}

/// <summary>
/// Kazuya is built from the Robe and Beamer setups that the director holds, so he is made and
/// registered as soon as it wakes.
/// </summary>
[HarmonyPatch(typeof(EnemyDirector), "Awake")]
internal static class EnemyDirectorAwakePatch
{
    /// <summary>
    /// Harmony finds this by its name, Postfix, and runs it after the original Awake, so whatever
    /// the director sets up there is already done. __instance is the director that is waking.
    /// </summary>
    private static void Postfix(EnemyDirector __instance)
    {
        // A failure while building is caught here and logged with the full exception. Without this
        // it would escape into the game's call to the director's Awake.
        try
        {
            KazBuilder.BuildAndRegister(__instance);
        }
        catch (Exception e)
        {
            Plugin.Log.LogError("[Kazuya] Couldn't build Kazuya: " + e);
        }
    }
}
