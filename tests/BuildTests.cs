/*
 * Checks that building the level turns the Robe enemy into Kazuya. The spawned copy must carry the
 * configured name, difficulty list, rarity, height, health and beam damage. The Robe's own mesh,
 * light, animators and grab box must be switched off or removed. A second test covers what happens
 * when the Robe or the Beamer is missing from the level. Each test goes through Host, which loads
 * the plug-in with the given settings before Start builds the level and spawns him.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace Kazuya.Tests;

public class BuildTests
{
    [Fact]
    public void TheDirectorWakingBuildsKazuyaOnRobeAndTheLevelSpawnsHim()
    {
        // Settings are applied after the plug-in loads and before Start builds the level, so the
        // build reads Height 2.2, BeamDamage 13, Health 150, Difficulty 2 and Rarity 70. Each of
        // these values is checked below.
        var host = new Host(("Height", 2.2f), ("BeamDamage", 13), ("Health", 150), ("Difficulty", 2), ("Rarity", 70f)).Start();
        var kazuya = host.Kazuya;
        Assert.Equal(KazBuilder.PrefabName + "(Clone)", kazuya.name);
        // Difficulty 2 puts the setup in the director's second list; with the default of 3 it
        // lands in the third list.
        Assert.Contains(Level.Director.enemiesDifficulty2, s => s == KazBuilder.Setup);
        Assert.Equal(70f, KazBuilder.Setup.rarityPreset.chance);
        Assert.Equal("Kazuya", kazuya.enemyName);

        // Robe's own parts are off or gone.
        Assert.Empty(kazuya.GetComponentsInChildren<EnemyRobe>(true));
        Assert.False(kazuya.GetComponentsInChildren<MeshRenderer>(true).Single(r => r.name == "Robe Mesh").enabled);
        Assert.All(kazuya.GetComponentsInChildren<Light>(true).Where(l => l.name == "Robe Light"), l => Assert.False(l.enabled));
        Assert.All(kazuya.GetComponentsInChildren<Animator>(true), a => Assert.False(a.enabled));
        Assert.DoesNotContain(kazuya.GetComponentsInChildren<BoxCollider>(true), b => b.CompareTag("Phys Grab Object"));
        Assert.Single(kazuya.GetComponentsInChildren<CapsuleCollider>(true), c => c.name == "Kazuya Body Collider");
        Assert.Contains(kazuya.GetComponentsInChildren<CapsuleCollider>(true), c => c.name == "Grab R_Elbow");

        // His model stands Height tall with its soles on the floor.
        host.Run(0.5f);
        // Half a second of frames lets the model settle first. The lowest contact point is the
        // sole height, and the head-top bone minus the soles gives the standing height, 2.2 to two
        // decimals.
        var top = host.AI.model.GetComponentsInChildren<Transform>().Single(t => t.name == "ATH_Head_Top").position.y;
        var soles = host.AI.contacts.Min(t => t.position.y);
        Assert.Equal(0f, soles, 2);
        Assert.Equal(2.2f, top - soles, 2);
        Assert.Equal(150, host.Enemy.GetComponent<EnemyHealth>().health);

        // The Devil Beam is the Beamer's laser, its hurt colliders his and dealing BeamDamage.
        var hurt = kazuya.GetComponentsInChildren<HurtCollider>(true).Single();
        // There is exactly one hurt collider, and it must sit under the very laser object the AI
        // holds.
        Assert.Same(host.AI.laser, hurt.GetComponentInParent<SemiLaser>(true));
        Assert.Same(host.Enemy, hurt.enemyHost);
        // The player damage is 13, taken from BeamDamage, and playerKill is false.
        Assert.Equal((13, false), (hurt.playerDamage, hurt.playerKill));
    }

    [Fact]
    public void WithoutRobeNothingRegistersAndWithoutBeamerThereIsNoLaser()
    {
        // Without the Robe there is nothing to build from: no prefab spawns, no setup named after
        // the prefab is registered, and an error line is logged.
        var host = new Host().Start(withRobe: false);
        Assert.Null(host.Kazuya);
        Assert.DoesNotContain(Level.AllSetups(), s => s.name == KazBuilder.PrefabName);
        Assert.Contains(host.Lines, l => l.Level == BepInEx.Logging.LogLevel.Error && l.Data.ToString().Contains("Could not find REPO's Robe enemy"));

        // Without the Beamer the AI is still built, but its laser stays null and a line saying so
        // is logged.
        host = new Host().Start(withBeamer: false);
        Assert.NotNull(host.AI);
        Assert.Null(host.AI.laser);
        Assert.True(host.Logged("Couldn't find the Beamer's laser"));
    }
}
