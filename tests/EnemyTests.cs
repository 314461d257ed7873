/*
 * Drives Kazuya's state machine through whole frames: roaming, investigating noises, leaving,
 * chasing, losing and switching targets, and each melee and beam attack with its damage, launch
 * and recovery. Settings set the other choices' chances to zero so only one attack is left to
 * pick. The player's starting distance decides which behaviour comes first. Private fields such as
 * destination, target, variant and locked are read through Host.Get, and timings are checked
 * against Time.time as frames run.
 */
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;
using State = Kazuya.KazuyaAI.State;

namespace Kazuya.Tests;

// Jobs 7 to 13: Kazuya spawned by the level, the local player placed, frames run.
public class EnemyTests
{
    // Melee tests leave one attack to choose.
    static readonly (string, object)[] NoFootsies = { ("FootsiesChance", 0f), ("TauntChance", 0f) };
    /// <summary>
    /// Appends the given settings to NoFootsies, so each test keeps footsies and taunts off while
    /// adding its own choices.
    /// </summary>
    static (string, object)[] Only(params (string, object)[] more) => NoFootsies.Concat(more).ToArray();
    /// <summary>
    /// Measures horizontal distance. Both heights are zeroed on the copies, so a player who is
    /// lifted or held still compares by floor position.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }

    [Fact]
    public void HeSpawnsIdlesRoamsToALevelPointAndGoesToANoise()
    {
        // The player starts 80 m away; the test expects idling and roaming with no chase.
        var host = new Host().Start(playerAt: 80f);
        Assert.Equal(State.Spawn, host.State);
        Assert.True(host.RunUntil(() => host.State == State.Idle, 2.2f));
        float idleAt = Time.time;
        Assert.True(host.RunUntil(() => host.State == State.Roam, 6.2f));
        // Idle lasts between 2 and about 6 seconds before he roams; the 6.2 s limit leaves room
        // for the upper end.
        Assert.InRange(Time.time - idleAt, 2f, 6.1f);
        host.Run(0.02f);
        var destination = Host.Get<Vector3>(host.AI, "destination");
        // The roam destination lies within about 3 m, measured flat, of some level point.
        Assert.Contains(Object.FindObjectsOfType<LevelPoint>(), p => Flat(p.transform.position, destination) <= 3.01f);
        // He must then reach it, ending within 1.5 m, and drop back to Idle.
        Assert.True(host.RunUntil(() => host.State == State.Idle, 13f));
        Assert.True(Flat(host.Enemy.transform.position, destination) < 1.5f);

        var noise = host.Enemy.transform.position + new Vector3(6f, 0f, 0f);
        // A noise 6 m to his side is reported straight to the investigate component. Within 0.1 s
        // he is in Investigate, and he later idles within 1.5 m of the noise.
        host.Enemy.GetComponent<EnemyStateInvestigate>().Set(noise);
        host.Run(0.1f);
        Assert.Equal(State.Investigate, host.State);
        Assert.True(host.RunUntil(() => host.State == State.Idle, 10f));
        Assert.True(Flat(host.Enemy.transform.position, noise) < 1.5f);
    }

    [Fact]
    public void AForcedLeaveTakesHimFarFromThePlayersAndADespawnEndsHim()
    {
        var host = new Host().Start(playerAt: 80f);
        Assert.True(host.RunUntil(() => host.State == State.Idle, 2.2f));
        // With forceLeave set he switches to Leave and picks a destination at least 27 m from the
        // player, measured flat.
        host.Enemy.forceLeave = true;
        host.Run(0.05f);
        Assert.Equal(State.Leave, host.State);
        Assert.True(Flat(Host.Get<Vector3>(host.AI, "destination"), host.Player.transform.position) >= 27f);

        // Setting the despawn state must end his spawn and disable the AI component within a few
        // frames.
        host.Enemy.CurrentState = EnemyState.Despawn;
        host.Run(0.05f);
        Assert.False(host.Kazuya.Spawned);
        Assert.False(host.AI.isActiveAndEnabled);
    }

    [Fact]
    public void SeeingAPlayerHeRunsAtThemAndADeadTargetEndsTheChase()
    {
        // At 12 m the player is seen within 4 s. The spotted line names the local player, whose
        // name here is Host.
        var host = new Host(NoFootsies).Start(playerAt: 12f);
        Assert.True(host.RunUntil(() => host.State == State.Chase, 4f));
        Assert.True(host.Logged("[Kazuya] Spotted Host."));
        host.Run(0.5f);
        Assert.True(host.AI.anim.IsPlaying("Run"));
        Assert.True(Flat(host.Enemy.transform.position, host.Player.transform.position) < 10f);

        // Marking the target dead drops him straight back to Idle and logs the lost target.
        host.Player.deadSet = true;
        host.Run(0.1f);
        Assert.Equal(State.Idle, host.State);
        Assert.True(host.Logged("Lost his target"));
    }

    [Fact]
    public void OutOfSightForSixSecondsHeGoesWhereHeLastSawThem()
    {
        // He stands where he is, so the player can shut themselves away from him.
        var host = new Host(Only(("SpeedScale", 0f))).Start(playerAt: 12f);
        Assert.True(host.RunUntil(() => host.State == State.Chase, 4f));
        // Sight is lost from this moment, when the closet goes up around the player.
        float lost = Time.time;
        var at = host.Player.transform.position;
        // A 1.2 by 2.5 by 1.2 box centred 1.25 m up encloses the player where they stand.
        Level.AddBox("Closet", at + Vector3.up * 1.25f, new Vector3(1.2f, 2.5f, 1.2f));
        Assert.True(host.RunUntil(() => host.State == State.Investigate, 8f));
        // After roughly six seconds without sight he investigates the exact spot where he last saw
        // them, within 0.01 m.
        Assert.InRange(Time.time - lost, 5.9f, 6.5f);
        Assert.True(Flat(Host.Get<Vector3>(host.AI, "destination"), at) < 0.01f);
    }

    [Fact]
    public void HurtByAnotherPlayerHeTurnsOnThemButNotBackAtOnce()
    {
        var host = new Host(NoFootsies).Start(playerAt: 12f);
        // Bob stands 13 m on the other side of the spawn from the player at +12 m.
        var bob = Level.AddPlayer("Bob", new Vector3(0f, 0f, -13f));
        Assert.True(host.RunUntil(() => host.State == State.Chase, 4f));
        var health = host.Enemy.GetComponent<EnemyHealth>();

        // A single point of damage from Bob switches the target to him, and the log line names
        // both players.
        health.HurtByObject(bob, 1);
        host.Run(0.05f);
        Assert.Same(bob, Host.Get<PlayerAvatar>(host.AI, "target"));
        Assert.True(host.Logged("Bob hurt him: now after them (was Host)."));

        // Within the switch cooldown the host's own hit does not take him back.
        health.HurtByObject(host.Player, 1);
        // A full second after the host's hit, Bob is still the target.
        host.Run(1f);
        Assert.Same(bob, Host.Get<PlayerAvatar>(host.AI, "target"));
    }

    /// <summary>
    /// Zero combo and throw chances and no throw range leave the EWGF as the only close attack. Its
    /// damage is 35.
    /// </summary>
    static (string, object)[] EwgfOnly => Only(("ComboChance", 0f), ("ThrowChance", 0f), ("ThrowRange", 0f), ("EwgfDamage", 35));

    [Fact]
    public void CloseInTheEwgfLaunchesThePlayerAndHeTauntsAfter()
    {
        var host = new Host(EwgfOnly).Start(playerAt: 3f);
        Assert.True(host.RunUntil(() => host.State == State.Ewgf, 6f));
        Assert.True(host.RunUntil(() => host.State == State.Recover, 4f));
        // 100 minus 35 leaves 65. The single tumble force has a length of 45, with more than 40 of
        // it upward.
        Assert.Equal(65, host.Player.playerHealth.health);
        var launch = host.Player.tumble.forces.Single();
        Assert.Equal(45f, launch.magnitude, 2);
        Assert.True(launch.y > 40f);
        // The taunt follows only a hit that lands; compare the whiff test below.
        Assert.True(host.RunUntil(() => host.State == State.Taunt, 1f));
    }

    [Fact]
    public void AWallBetweenThemStopsTheHit()
    {
        var host = new Host(EwgfOnly).Start(playerAt: 3f);
        Assert.True(host.RunUntil(() => host.State == State.Ewgf, 6f));
        // A thin wall 0.3 m on his side of the player, raised to 1.5 m, blocks the active frame so
        // it whiffs.
        Level.AddBox("Wall", host.Player.transform.position + new Vector3(0f, 1.5f, -0.3f), new Vector3(3f, 3f, 0.1f));
        Assert.True(host.RunUntil(() => host.State == State.Recover, 4f));
        Assert.Equal(100, host.Player.playerHealth.health);
        Assert.True(host.Logged("EWGF active frame: whiff."));
        Assert.True(host.RunUntil(() => host.State != State.Recover, 1f));
        // After a whiff he leaves Recover for some state other than Taunt.
        Assert.NotEqual(State.Taunt, host.State);
    }

    /// <summary>
    /// Puts a crawling player 5 m away under a 1.6 m square table top 0.75 m up. This setup is what
    /// leads to the Sweep state.
    /// </summary>
    static Host UnderATable(params (string, object)[] settings)
    {
        var host = new Host(Only(settings)).Start(playerAt: 5f);
        host.Player.isCrawling = true;
        Level.AddBox("Table", new Vector3(0f, 0.75f, 5f), new Vector3(1.6f, 0.1f, 1.6f));
        return host;
    }

    [Fact]
    public void APlayerHidingUnderATableIsSweptAQuarterAQuarterAndTheRest()
    {
        var host = UnderATable(("SweepDamage", 20));
        Assert.True(host.RunUntil(() => host.State == State.Sweep, 10f));
        Assert.True(host.RunUntil(() => host.State == State.Recover, 4f));
        // The 20 damage splits into a quarter, a quarter and the rest: 5, 5 and 10.
        Assert.Equal(new[] { 5, 5, 10 }, host.Player.playerHealth.hurts.Select(h => h.damage));
        // Only the final kick knocks them over.
        Assert.Single(host.Player.tumble.forces);

        // A rig without SpinningDemon sweeps once, with HellSweep, for the whole setting.
        host = UnderATable(("SweepDamage", 20));
        // With the clip removed from the rig he sweeps once, and that one hit deals the whole 20.
        host.AI.rig.Clips.Remove("SpinningDemon");
        Assert.True(host.RunUntil(() => host.State == State.Sweep, 10f));
        Assert.True(host.RunUntil(() => host.State == State.Recover, 4f));
        Assert.Equal(new[] { 20 }, host.Player.playerHealth.hurts.Select(h => h.damage));
    }

    [Fact]
    public void APlayerInTheAirJumpsTheEarlySweepsButNotTheFinalKick()
    {
        var host = UnderATable(("SweepDamage", 20));
        // With the player off the ground, the two early sweeps are logged as jumped over and only
        // the final 10 lands.
        PlayerController.instance.CollisionController.Grounded = false;
        Assert.True(host.RunUntil(() => host.State == State.Sweep, 10f));
        Assert.True(host.RunUntil(() => host.State == State.Recover, 4f));
        Assert.Equal(new[] { 10 }, host.Player.playerHealth.hurts.Select(h => h.damage));
        Assert.Equal(2, host.Count("Spinning Demon sweep jumped over."));
    }

    /// <summary>
    /// ComboChance 1 forces the combo, and its 25 damage is spread over the hits.
    /// </summary>
    static (string, object)[] ComboOnly => Only(("ComboChance", 1f), ("ThrowChance", 0f), ("ThrowRange", 0f), ("ComboDamage", 25));

    [Fact]
    public void TheComboOpenerHoldsThePlayerForHitsThatAddUpAndTheLastLaunches()
    {
        var host = new Host(ComboOnly).Start(playerAt: 3f);
        Assert.True(host.RunUntil(() => host.State == State.Combo, 6f));
        // variant is read as the combo row: row 0 gives ten hits and any other row gives nine.
        int row = Host.Get<int>(host.AI, "variant");
        // Once locked, the player is held 0.95 scaled metres in front of the model and lifted
        // above 0.5 m.
        Assert.True(host.RunUntil(() => Host.Get<bool>(host.AI, "locked"), 3f));
        host.Run(1f);
        var model = host.AI.model;
        var front = new Vector3(model.position.x, 0f, model.position.z) + model.forward * 0.95f * host.AI.scale;
        Assert.True(Flat(host.Player.transform.position, front) < 0.3f);
        Assert.True(host.Player.transform.position.y > 0.5f);

        Assert.True(host.RunUntil(() => host.State == State.Recover, 6f));
        // Over 10 hits, 25 is five 3s and five 2s; over 9 hits it is seven 3s and two 2s. Either
        // way, no two hits differ by more than one.
        var hurts = host.Player.playerHealth.hurts.Select(h => h.damage).ToArray();
        Assert.Equal(row == 0 ? 10 : 9, hurts.Length);
        Assert.Equal(25, hurts.Sum());
        Assert.True(hurts.Max() - hurts.Min() <= 1);
        Assert.True(host.Logged("10 Hit Combo finished: launched."));
    }

    [Fact]
    public void AWhiffedOpenerEndsTheComboEarly()
    {
        var host = new Host(ComboOnly).Start(playerAt: 3f);
        Assert.True(host.RunUntil(() => host.State == State.Combo, 6f));
        // Moving the player 8 m away just after the combo starts makes the opener miss. He
        // recovers within 1.5 s and the player is unharmed.
        host.Player.transform.position += new Vector3(0f, 0f, 8f);
        float start = Time.time;
        Assert.True(host.RunUntil(() => host.State == State.Recover, 6f));
        Assert.True(host.Logged("10 Hit Combo opener whiffed."));
        Assert.True(Time.time - start < 1.5f);
        Assert.Equal(100, host.Player.playerHealth.health);
    }

    /// <summary>
    /// Throws reach 3 m with a 10 s cooldown; the player starts 4 m away, out of reach.
    /// </summary>
    static (string, object)[] ThrowFirst => Only(("ComboChance", 0f), ("ThrowRange", 3f), ("ThrowDamage", 30), ("ThrowCooldown", 10f));

    [Fact]
    public void AThrowHoldsThePlayerUnderHisHandAndSlamsThemAtOneAndAHalfSeconds()
    {
        var host = new Host(ThrowFirst).Start(playerAt: 4f);
        Assert.True(host.RunUntil(() => host.State == State.Throw, 8f));
        Assert.True(host.Logged("[Kazuya] Throw grab active frame: someone in reach."));
        // The throw clock starts as the state turns to Throw.
        float thrown = Time.time;
        host.Run(1f);
        // The held player hangs 0.4 scaled metres below the right hand.
        var hold = host.AI.handR.position - Vector3.up * 0.4f * host.AI.scale;
        Assert.True(Vector3.Distance(host.Player.transform.position, hold) < 0.3f);
        Assert.Equal(100, host.Player.playerHealth.health);

        // The slam lands 1.5 s after the throw begins, give or take 0.05 s, taking 30 from 100.
        Assert.True(host.RunUntil(() => host.Player.playerHealth.health < 100, 1f));
        Assert.InRange(Time.time - thrown, 1.45f, 1.55f);
        Assert.Equal(70, host.Player.playerHealth.health);
        host.Run(0.05f);
        Assert.True(host.Logged("[Kazuya] Thrown down."));
        // Thrown down means the player is either falling faster than 5 m/s or already on the
        // floor.
        Assert.True(host.Player.tumble.rb.linearVelocity.y < -5f || host.Player.transform.position.y < 0.01f);

        // The next close attack inside the cooldown is not a throw.
        Assert.True(host.RunUntil(() => host.Logged("Throw on cooldown"), 8f));
    }

    [Fact]
    public void AWhiffedGrabRecovers()
    {
        var host = new Host(ThrowFirst).Start(playerAt: 4f);
        // Moving the player away once the grab starts leaves nobody in reach at its active frame.
        Assert.True(host.RunUntil(() => host.State == State.Grab, 8f));
        host.Player.transform.position += new Vector3(0f, 0f, 8f);
        Assert.True(host.RunUntil(() => host.State == State.Recover, 3f));
        Assert.True(host.Logged("[Kazuya] Throw whiffed."));
        Assert.Equal(100, host.Player.playerHealth.health);
    }

    [Fact]
    public void TheDevilBeamChargesFiresForBeamSecondsAndWaitsItsCooldown()
    {
        // He stands still, so the player stays in beam range.
        var host = new Host(Only(("SpeedScale", 0f), ("BeamSeconds", 2f), ("BeamDamage", 10), ("BeamCooldown", 15f))).Start(playerAt: 12f);
        // The beam goes through Transform, then Beam, then Revert. Standing still at 12 m keeps
        // the player in range throughout.
        Assert.True(host.RunUntil(() => host.State == State.Transform, 10f));
        Assert.True(host.RunUntil(() => host.State == State.Beam, 3f));
        var core = host.Kazuya.GetComponentsInChildren<LineRenderer>(true).Single(l => l.name == "Beam Core");
        var scorch = host.Kazuya.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Beam Scorch").gameObject;
        bool charged = false, lit = false, scorched = false;
        float firstFire = -1f, lastFire = -1f;
        // Each frame records whether the charge particles played, the core line was lit and the
        // scorch appeared. It also records the first and last times the laser was active.
        host.RunUntil(() =>
        {
            charged |= host.Kazuya.GetComponentsInChildren<ParticleSystem>(true).Single(p => p.name == "Beam Charge").isPlaying;
            scorched |= scorch.activeSelf;
            if (host.AI.laser.IsActive) { lit |= core.enabled; if (firstFire < 0f) firstFire = Time.time; lastFire = Time.time; }
            return host.State == State.Revert;
        }, 8f);
        Assert.True(charged && lit && scorched);
        // BeamSeconds 2 sets how long the laser fires, so the active span lies within 1.9 to 2.05
        // s.
        Assert.InRange(lastFire - firstFire, 1.9f, 2.05f);
        var hits = host.Player.playerHealth.hurts;
        Assert.NotEmpty(hits);
        Assert.All(hits, h => Assert.Equal(10, h.damage));
        Assert.True(host.Logged("[Kazuya] Devil Beam locked."));

        float reverted = Time.time;
        // The next Transform comes only after BeamCooldown: 15 s, counted from Revert, with up to
        // 1.5 s of slack.
        Assert.True(host.RunUntil(() => host.State == State.Transform, 20f));
        Assert.InRange(Time.time - reverted, 15f, 16.5f);
    }
}
