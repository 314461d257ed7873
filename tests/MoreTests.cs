/*
 * Covers the rest of his behaviour with whole frames run. This includes footsies movement and how
 * they end, taunts and giving up, flinch, stun and death, clip scrubbing, the devil look, foot
 * placement, sounds and effects, and multiplayer messages. Private methods such as NextFootsie and
 * CrouchDashFollowUp are invoked through Call, and private fields are set with Host.Put to force a
 * case. The multiplayer tests switch the network into a host and client setup and read the sent
 * and received messages, checking who sends what to whom.
 */
using System;
using System.Linq;
using System.Reflection;
using Photon.Pun;
using StandIn;
using UnityEngine;
using Xunit;
using State = Kazuya.KazuyaAI.State;

namespace Kazuya.Tests;

// Jobs 14 to 20: Kazuya spawned by the level, the local player placed, frames run.
public class MoreTests
{
    /// <summary>
    /// Horizontal distance, with both heights zeroed on the copies.
    /// </summary>
    static float Flat(Vector3 a, Vector3 b) { a.y = b.y = 0f; return Vector3.Distance(a, b); }
    /// <summary>
    /// Invokes a private instance method by name. The arguments must already have the parameter
    /// types, so callers pass 3f rather than 3.
    /// </summary>
    static object Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(target, args);

    /// <summary>
    /// Footsies always start (chance 1) and last exactly 3 s (min equals max), with no taunts; the
    /// player is 4 m away.
    /// </summary>
    static Host Footsies(params (string, object)[] more) =>
        new Host(new (string, object)[] { ("FootsiesChance", 1f), ("FootsiesMin", 3f), ("FootsiesMax", 3f), ("TauntChance", 0f) }.Concat(more).ToArray()).Start(playerAt: 4f);

    [Fact]
    public void FootsiesMoveHimByEachClipsTravelThenHeCommits()
    {
        var host = Footsies(("FootsiesStepScale", 1f));
        Assert.True(host.RunUntil(() => host.State == State.Footsies, 8f));
        float began = Time.time;
        var rig = host.AI.rig;
        // Clip per footsie kind, where kind is the low three bits of variant capped at 4. So 0 is
        // BackDash, 1 DashF, 2 SideStepL, 3 SideStepR, and 4 to 7 the crouch dash.
        string[] clips = { "BackDash", "DashF", "SideStepL", "SideStepR", "CrouchDash" };
        int moves = 0;
        while (host.State == State.Footsies)
        {
            int variant = Host.Get<int>(host.AI, "variant");
            var from = host.Enemy.transform.position;
            var toward = (host.Player.transform.position - from); toward.y = 0f; toward.Normalize();
            var side = Vector3.Cross(Vector3.up, toward);
            int kind = Math.Min(variant & 7, 4);
            // A crouch dash travels the sum of its two clips' travel.
            var travel = kind == 4 ? rig.Clips["CrouchDash_tsshoryu"].Travel + rig.Clips["CrouchDash"].Travel : rig.Clips[clips[kind]].Travel;
            // One move lasts until variant changes or footsies end.
            host.RunUntil(() => host.State != State.Footsies || Host.Get<int>(host.AI, "variant") != variant, 3f);
            var moved = host.Enemy.transform.position - from;
            // Travel z lies along the line to the player and travel x to the side, both scaled by
            // the model's scale and matched to one decimal.
            Assert.Equal(travel.z * host.AI.scale, Vector3.Dot(moved, toward), 1);
            Assert.Equal(travel.x * host.AI.scale, Vector3.Dot(moved, side), 1);
            moves++;
        }
        Assert.True(moves > 0);
        // Footsies set to 3 s must be over within 6 s and end in an attack or a chase.
        Assert.True(Time.time - began < 3f + 3f);
        Assert.Contains(host.State, new[] { State.Ewgf, State.Combo, State.Grab, State.Chase });
    }

    [Fact]
    public void FootsiesBreakOffWhenTheTargetRuns()
    {
        var host = Footsies(("FootsiesMin", 10f), ("FootsiesMax", 10f));
        Assert.True(host.RunUntil(() => host.State == State.Footsies, 8f));
        // A sudden 8 m gap breaks footsies off into Chase within a few frames.
        host.Player.transform.position += new Vector3(0f, 0f, 8f);
        host.Run(0.05f);
        Assert.Equal(State.Chase, host.State);
        Assert.True(host.Logged("Footsies broken off (target ran); chasing."));
    }

    [Fact]
    public void NoThirdDashInARowAndACrouchDashOutOfReachIsOnlyAFeint()
    {
        var host = Footsies(("FootsiesMin", 10f), ("FootsiesMax", 10f));
        Assert.True(host.RunUntil(() => host.State == State.Footsies, 8f));
        for (int i = 0; i < 30; i++)
        {
            // With dashStreak at 2, NextFootsie returns false when its second argument is true and
            // true when it is false. Across 30 tries its variant never has low bits 1 (DashF) or 4
            // (crouch dash).
            Host.Put(host.AI, "dashStreak", 2);
            Assert.False((bool)Call(host.AI, "NextFootsie", 3f, true));
            Assert.True((bool)Call(host.AI, "NextFootsie", 3f, false));
            Assert.DoesNotContain(Host.Get<int>(host.AI, "variant") & 7, new[] { 1, 4 });
        }
        for (int i = 0; i < 30; i++)
        {
            // At 4 m the crouch dash follow-up either turns to Chase or stays in Footsies with a
            // back dash, kind 0.
            Host.Put(host.AI, "state", State.Footsies);
            Call(host.AI, "CrouchDashFollowUp", 4f);
            Assert.True(host.State == State.Chase || host.State == State.Footsies && (Host.Get<int>(host.AI, "variant") & 7) == 0);
        }
        // In reach, the crouch dash's launcher is the one without its own crouch dash.
        for (int i = 0; i < 30 && host.State != State.Ewgf; i++)
        {
            // At 1 m, with the attack cooldown cleared each try, repeated follow-ups must reach
            // the EWGF with variant 1 within 30 tries.
            Host.Put(host.AI, "state", State.Footsies);
            Host.Put(host.AI, "attackCooldown", 0f);
            Call(host.AI, "CrouchDashFollowUp", 1f);
        }
        Assert.Equal(State.Ewgf, host.State);
        Assert.Equal(1, Host.Get<int>(host.AI, "variant"));
    }

    [Fact]
    public void AtFourToTwelveMetresHeTauntsByTauntChance()
    {
        // Taunt chance 1 and no cooldown. He stands still, and a 4 m beam range keeps the beam
        // from being chosen at 8 m.
        var host = new Host(("TauntChance", 1f), ("TauntCooldown", 0f), ("SpeedScale", 0f), ("BeamRange", 4f)).Start(playerAt: 8f);
        Assert.True(host.RunUntil(() => host.State == State.Chase, 4f));
        float chased = Time.time;
        Assert.True(host.RunUntil(() => host.State == State.Taunt, 12f));
        // The taunt comes between 9.9 and 10.2 s into the chase, after which he chases again.
        Assert.InRange(Time.time - chased, 9.9f, 10.2f);
        Assert.True(host.RunUntil(() => host.State == State.Chase, 5f));
    }

    [Fact]
    public void GivingUpHeTurnsHisBackIgnoresThePlayerAndWalksAway()
    {
        // He gives up after 3 s without a hit, then ignores the player for 12 s, standing still 8
        // m from them.
        var host = new Host(("ChaseGiveUpSeconds", 3f), ("ChaseIgnoreSeconds", 12f), ("SpeedScale", 0f), ("BeamRange", 4f), ("TauntChance", 0f)).Start(playerAt: 8f);
        Assert.True(host.RunUntil(() => host.State == State.Chase, 4f));
        Assert.True(host.RunUntil(() => host.State == State.Taunt, 4f));
        Assert.True(host.Logged("Giving up on Host after 3 s without a hit (8.0 m)."));
        // The give-up taunt has 3 in variant's low two bits.
        Assert.Equal(3, Host.Get<int>(host.AI, "variant") & 3);
        Assert.True(host.RunUntil(() => host.State == State.Roam, 4f));
        float ignoring = Time.time;
        host.Run(0.05f);
        Assert.True(host.Logged("Walking off, away from them."));
        // The walk-off destination is about 18 m from the player, 10 more than the 8 m between
        // them, to whole metres.
        Assert.Equal(10f, Flat(Host.Get<Vector3>(host.AI, "destination"), host.Player.transform.position) - 8f, 0);

        Assert.True(host.RunUntil(() => host.State == State.Chase, 16f));
        // He chases again 12 to 13 s after he started ignoring them.
        Assert.InRange(Time.time - ignoring, 12f, 13f);
    }

    [Fact]
    public void GivingUpFromAfarHeFiresAPartingBeamFirst()
    {
        // A 20 m beam range covers the player at 8 m, so a first beam fires before the 7 s
        // give-up.
        var host = new Host(("ChaseGiveUpSeconds", 7f), ("SpeedScale", 0f), ("TauntChance", 0f), ("BeamRange", 20f)).Start(playerAt: 8f);
        // The first beam comes as usual; the give-up clock runs out after it.
        Assert.True(host.RunUntil(() => host.State == State.Revert, 12f));
        host.Run(0.02f);
        // Clearing the cooldown lets the give-up fire its parting beam, shown by Transform, before
        // the give-up taunt.
        Host.Put(host.AI, "beamCooldown", 0f);
        Assert.True(host.RunUntil(() => host.Logged("one Devil Beam first"), 6f));
        Assert.Equal(State.Transform, host.State);
        Assert.True(host.RunUntil(() => host.State == State.Taunt, 8f));
        Assert.Equal(3, Host.Get<int>(host.AI, "variant") & 3);
    }

    [Fact]
    public void HurtHeFlinchesWithAPainLineAndAStunKnocksHimDownThenUp()
    {
        // At 40 m he stays idle, so the hurt reactions are seen without a chase.
        var host = new Host(("TauntChance", 0f)).Start(playerAt: 40f);
        Assert.True(host.RunUntil(() => host.State == State.Idle, 3f));
        // A small hit plays HitHigh or HitMid and the first hurt voice line on the voice source.
        host.Enemy.GetComponent<EnemyHealth>().Hurt(5, Vector3.zero);
        host.Run(0.05f);
        Assert.True(host.AI.anim.IsPlaying("HitHigh") || host.AI.anim.IsPlaying("HitMid"));
        Assert.Contains(AudioLog.Played, p => p.source == "Kazuya Voice" && p.clip == "Kazuya hurt_1");

        // A stun knocks him down with the big hurt and bodyfall sounds, then Getup within 1.2 s
        // and Idle within 1.1 s more.
        host.Enemy.Stun(1f);
        host.Run(0.05f);
        Assert.Equal(State.Stun, host.State);
        Assert.True(host.AI.anim.IsPlaying("Knockdown"));
        Assert.Contains(AudioLog.Played, p => p.clip == "Kazuya hurt_big_1");
        Assert.Contains(AudioLog.Played, p => p.clip == "Kazuya bodyfall_1");
        Assert.True(host.RunUntil(() => host.State == State.Getup, 1.2f));
        Assert.True(host.AI.anim.IsPlaying("Getup"));
        Assert.True(host.RunUntil(() => host.State == State.Idle, 1.1f));
    }

    [Fact]
    public void DeathPlaysItsTimelineAndCryFreesTheHeldPlayerAndDespawnsHim()
    {
        // Health 50, so one 50-damage hit kills him mid-throw.
        var host = new Host(("ComboChance", 0f), ("ThrowRange", 3f), ("FootsiesChance", 0f), ("Health", 50)).Start(playerAt: 4f);
        Assert.True(host.RunUntil(() => host.State == State.Throw, 8f));
        host.Run(0.3f);
        Assert.True(Host.Get<bool>(host.AI, "thrown"));

        // Death takes effect inside the Hurt call: the state is Dead and thrown is cleared before
        // any frame runs.
        host.Enemy.GetComponent<EnemyHealth>().Hurt(50, Vector3.zero);
        Assert.Equal(State.Dead, host.State);
        Assert.False(Host.Get<bool>(host.AI, "thrown"));
        Assert.True(host.Logged("Let go of the throw victim."));
        Assert.Contains(AudioLog.Played, p => p.source == "Kazuya die");
        host.Run(0.5f);
        Assert.True(host.AI.anim.IsPlaying("Knockdown"));
        Assert.True(host.RunUntil(() => host.AI.anim.IsPlaying("Death"), 1.5f));
        Assert.True(host.RunUntil(() => !host.Kazuya.Spawned, 3f));
        // The freed victim took no damage from the throw.
        Assert.Equal(100, host.Player.playerHealth.health);
    }

    [Fact]
    public void MovesScrubTheirClipsAndLocomotionFollowsHisSpeed()
    {
        var host = new Host(("ComboChance", 0f), ("ThrowChance", 0f), ("ThrowRange", 0f), ("FootsiesChance", 0f)).Start(playerAt: 12f);
        Assert.True(host.RunUntil(() => host.State == State.Idle, 3f));
        Assert.True(host.AI.anim.IsPlaying("Idle"));
        Assert.True(host.RunUntil(() => host.AI.anim.IsPlaying("Run"), 3f));
        Assert.True(host.RunUntil(() => host.State == State.Ewgf, 6f));
        host.Run(0.3f);
        // The launcher's wind-up runs at StartupSlowdown: 0.3 s in, the crouch dash clip is 0.15 s in.
        var dash = host.AI.anim["CrouchDash_tsshoryu"];
        Assert.True(dash.enabled);
        // Speed 0 means the clip does not advance on its own; its time is set from outside.
        Assert.Equal(0f, dash.speed);
        Assert.Equal(0.15f, dash.time, 1);
    }

    [Fact]
    public void TheDevilLookShowsFromTheTransformFlashToTheRevertFlash()
    {
        var host = new Host(("SpeedScale", 0f), ("TauntChance", 0f)).Start(playerAt: 12f);
        // kaz_fac_devil and kaz_fac swap at each flash. The wing bone turns over 90 degrees while
        // the beam fires and is back at identity half a second after revert.
        var devil = host.AI.model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.name == "kaz_fac_devil");
        var face = host.AI.model.GetComponentsInChildren<SkinnedMeshRenderer>(true).Single(r => r.name == "kaz_fac");
        var wing = host.AI.model.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Chest_SWG_pinionL_3rd__swing");
        Assert.False(devil.enabled);
        Assert.True(host.RunUntil(() => host.State == State.Transform, 10f));
        float start = Time.time;
        Assert.True(host.RunUntil(() => devil.enabled, 1f));
        // The flash is 0.283 s into the transform clip.
        Assert.InRange(Time.time - start, 0.28f, 0.31f);
        Assert.False(face.enabled);
        Assert.True(host.RunUntil(() => host.State == State.Beam, 2f));
        Assert.True(Quaternion.Angle(wing.localRotation, Quaternion.identity) > 90f);
        Assert.True(host.RunUntil(() => host.State == State.Revert, 5f));
        float revert = Time.time;
        Assert.True(host.RunUntil(() => !devil.enabled, 1f));
        // The revert flash comes 0.33 to 0.37 s after Revert starts, and the plain face is back
        // on.
        Assert.InRange(Time.time - revert, 0.33f, 0.37f);
        Assert.True(face.enabled);
        host.Run(0.5f);
        Assert.Equal(0f, Quaternion.Angle(wing.localRotation, Quaternion.identity), 0);
    }

    [Fact]
    public void HisSolesStayOnTheFloorHeStandsOn()
    {
        var host = new Host(("SpeedScale", 0f)).Start(playerAt: 40f);
        host.Run(1f);
        Assert.Equal(0f, host.AI.contacts.Min(t => t.position.y), 2);
        // A step 0.2 m high under him raises his lowest contact to 0.2.
        Level.AddBox("Step", new Vector3(0f, 0.1f, 0f), new Vector3(2f, 0.2f, 2f));
        host.Run(1f);
        Assert.Equal(0.2f, host.AI.contacts.Min(t => t.position.y), 2);
    }

    [Fact]
    public void VoicesEffectsAndFootstepsComeOnTheirFrames()
    {
        var host = new Host(("ComboChance", 0f), ("ThrowChance", 0f), ("ThrowRange", 0f), ("FootsiesChance", 0f)).Start(playerAt: 6f);
        Assert.True(host.RunUntil(() => host.State == State.Ewgf, 8f));
        // A footstep on the steps source played during the approach.
        Assert.Contains(AudioLog.Played, p => p.source == "Kazuya Steps" && p.clip == "Kazuya step_1");
        float start = Time.time;
        Assert.True(host.RunUntil(() => AudioLog.Played.Any(p => p.clip == "Kazuya atk_long_1"), 2f));
        var spark = AudioLog.Played.Single(p => p.clip == "Kazuya spk_l_1" && p.source == "Kazuya Sfx");
        var voice = AudioLog.Played.Single(p => p.clip == "Kazuya atk_long_1");
        // The spark leads the hit by 0.15 s of the slowed clip.
        Assert.Equal(0.3f, voice.time - spark.time, 1);
        Assert.Contains(AudioLog.Played, p => p.source == "Kazuya hit_p_heavy");

        // A grab that catches on this machine turns into the throw on its active frame, and still
        // gets the grab's shout and whoosh there, once.
        host = new Host(("ComboChance", 0f), ("ThrowRange", 2.5f), ("FootsiesChance", 0f)).Start(playerAt: 1.8f);
        Assert.True(host.RunUntil(() => host.State == State.Throw, 8f));
        float caught = Time.time;
        host.Run(0.5f);
        // The short shout and the whoosh each play once, at the moment the throw starts.
        Assert.Equal(caught, AudioLog.Played.Single(p => p.clip.StartsWith("Kazuya atk_short")).time);
        Assert.Equal(caught, AudioLog.Played.Single(p => p.clip.StartsWith("Kazuya whoosh")).time);
    }

    [Fact]
    public void TheFistArcsAndHitSparksComeWithTheEwgfAndAllStopOnDeath()
    {
        var host = new Host(("ComboChance", 0f), ("ThrowChance", 0f), ("ThrowRange", 0f), ("FootsiesChance", 0f)).Start(playerAt: 3f);
        // Local helpers that find an effect or a light by name among all children, inactive ones
        // included.
        ParticleSystem Fx(string n) => host.Kazuya.GetComponentsInChildren<ParticleSystem>(true).Single(p => p.name == n);
        Light Glow(string n) => host.Kazuya.GetComponentsInChildren<Light>(true).Single(p => p.name == n);
        Assert.True(host.RunUntil(() => host.State == State.Ewgf, 8f));
        host.Run(0.2f);
        Assert.True(Fx("EWGF Arcs").isPlaying);
        Assert.True(Glow("EWGF Fist Light").enabled);
        Assert.True(host.RunUntil(() => host.Player.playerHealth.health < 100, 2f));
        Assert.True(Fx("EWGF Sparks").particleCount > 0);
        Assert.True(Glow("EWGF Hit Light").enabled);
        // The arcs stop within a second of the hit.
        Assert.True(host.RunUntil(() => !Fx("EWGF Arcs").isPlaying, 1f));

        // Mid-beam, his death puts every effect out.
        host = new Host(("SpeedScale", 0f), ("TauntChance", 0f)).Start(playerAt: 12f);
        Assert.True(host.RunUntil(() => host.AI.laser.IsActive, 12f));
        // 1000 damage kills at once, and every beam effect is off with no frame run.
        host.Enemy.GetComponent<EnemyHealth>().Hurt(1000, Vector3.zero);
        Assert.False(Fx("Beam Charge").isPlaying);
        Assert.False(host.Kazuya.GetComponentsInChildren<LineRenderer>(true).Single(l => l.name == "Beam Core").enabled);
        Assert.False(host.Kazuya.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Beam Scorch").gameObject.activeSelf);
        Assert.False(Glow("Beam Impact Light").enabled);

        // A shot fired while the last one's sound fades starts the sound again at full volume.
        var fx = Host.Get<KazFx>(host.AI, "fx");
        var sound = host.Kazuya.GetComponentsInChildren<AudioSource>(true).Single(a => a.name == "Beam Audio");
        var at = host.AI.transform.position;
        // A direct call to Beam starts the sound; 0.1 s later it has faded to between 0.1 and 0.9.
        fx.Beam(true, 0f, true, at, at + Vector3.forward, false, at, false);
        host.Run(0.1f);
        Assert.InRange(sound.volume, 0.1f, 0.9f);
        int plays = AudioLog.Played.Count(p => p.source == "Beam Audio");
        // A second call during the fade puts the volume back to 1 and plays the sound once more.
        fx.Beam(true, 0f, true, at, at + Vector3.forward, false, at, false);
        Assert.Equal(1f, sound.volume);
        Assert.Equal(plays + 1, AudioLog.Played.Count(p => p.source == "Beam Audio"));
    }

    [Fact]
    public void InMultiplayerTheHostSendsItsStatesAndAClientPosesTheSameMove()
    {
        var host = new Host(("ComboChance", 0f), ("ThrowChance", 0f), ("ThrowRange", 0f), ("FootsiesChance", 0f));
        // Multiplayer is switched on before Start, so the spawn happens in a multiplayer setting.
        PhotonNetwork.StandInMultiplayer(true);
        host.Start(playerAt: 3f);
        var view = host.AI.GetComponent<PhotonView>();
        Assert.True(host.RunUntil(() => host.State == State.Ewgf, 8f));
        Assert.True(host.RunUntil(() => host.Player.playerHealth.health < 100, 2f));
        var states = PhotonNetwork.Sent.Where(m => m.Method == "Kazuya_StateRPC").ToList();
        // Every state message goes to the other machines, while the hit message goes to all and
        // was delivered.
        Assert.All(states, m => Assert.Equal(RpcTarget.Others, m.Target));
        Assert.Contains(states, m => (int)m.Args[0] == (int)State.Ewgf);
        Assert.Contains(PhotonNetwork.Sent, m => m.Method == "Kazuya_HitRPC" && m.Target == RpcTarget.All && m.Delivered);
        var ewgf = states.Last(m => (int)m.Args[0] == (int)State.Ewgf);
        float sentAt = ewgf.Time;
        var posed = host.AI.anim.Current;
        // elapsed is how long the host had been in the EWGF since that message was sent.
        float elapsed = Time.time - sentAt;

        // This machine now plays a client, given the host's message about the launcher.
        var client = Level.Spawn(KazBuilder.PrefabName, new Vector3(20f, 0f, 0f)).GetComponentInChildren<KazuyaAI>();
        PhotonNetwork.StandInMultiplayer(true, localIsMaster: false);
        PhotonNetwork.StandInReceive(client.GetComponent<PhotonView>(), "Kazuya_StateRPC", PhotonNetwork.MasterClient,
                                     ewgf.Args[0], ewgf.Args[1], ewgf.Args[2], elapsed);
        // One tiny step applies the received message.
        Engine.Step(0.0001f);
        Assert.Equal(State.Ewgf, client.state);
        Assert.Equal(posed.name, client.anim.Current.name);
        Assert.Equal(posed.time, client.anim.Current.time, 2);
    }

    [Fact]
    public void WhileTheBeamTracksTheHostSendsItsAim()
    {
        var host = new Host(("SpeedScale", 0f), ("TauntChance", 0f));
        PhotonNetwork.StandInMultiplayer(true);
        host.Start(playerAt: 12f);
        Assert.True(host.RunUntil(() => host.Logged("Devil Beam locked."), 12f));
        var aims = PhotonNetwork.Sent.Where(m => m.Method == "Kazuya_StateRPC" && (int)m.Args[0] == (int)State.Beam).ToList();
        // At least five Beam state messages were sent. The second to last carries the player's
        // vision point as its third argument.
        Assert.True(aims.Count >= 5);
        Assert.Equal(host.Player.PlayerVisionTarget.VisionTransform.position, (Vector3)aims[^2].Args[2]);
    }

    [Fact]
    public void ARemoteVictimJudgesItsOwnHitAndOnlyTheMasterIsObeyed()
    {
        var host = new Host(("ComboChance", 0f), ("ThrowChance", 0f), ("ThrowRange", 0f), ("FootsiesChance", 0f));
        PhotonNetwork.StandInMultiplayer(true);
        host.Start(playerAt: 40f);
        var bob = Level.AddPlayer("Bob", new Vector3(0f, 0f, 3f));
        var view = host.AI.GetComponent<PhotonView>();
        // With Bob at 3 m, a strike is sent to Bob's owner and not delivered here, so his own
        // machine judges the hit.
        Assert.True(host.RunUntil(() => PhotonNetwork.Sent.Any(m => m.Method == "Kazuya_StrikeRPC"), 10f));
        var strike = PhotonNetwork.Sent.First(m => m.Method == "Kazuya_StrikeRPC");
        Assert.Same(bob.photonView.Owner, strike.To);
        Assert.False(strike.Delivered);

        // Another player cannot report Bob's hit; Bob's own machine can.
        var stranger = PhotonNetwork.AddRemotePlayer("Stranger");
        // A caught report from a stranger is ignored; the same report from Bob's owner leaves him
        // at 65.
        PhotonNetwork.StandInReceive(view, "Kazuya_CaughtRPC", stranger, bob.photonView.ViewID, 2);
        Assert.Equal(100, bob.playerHealth.health);
        PhotonNetwork.StandInReceive(view, "Kazuya_CaughtRPC", bob.photonView.Owner, bob.photonView.ViewID, 2);
        Assert.Equal(65, bob.playerHealth.health);

        // A state message from a machine that is not the master is refused.
        var before = host.State;
        // A state message from Bob's machine, which is not the master, leaves the state as it was.
        PhotonNetwork.StandInReceive(view, "Kazuya_StateRPC", bob.photonView.Owner, (int)State.Beam, 0, Vector3.zero, 0f);
        Assert.Equal(before, host.State);
    }
}
