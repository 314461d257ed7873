/*
 * Runs a melee-and-beam enemy as a state machine on the master client (or in single player), while
 * every client poses the model, places it on the floor, plays sounds and draws the beam and arc
 * effects from the same state, variant and state clock. Set changes the state, raises the one-shot
 * impulse flag that each state's entry code consumes through Impulse, and sends the state,
 * variant, focus and elapsed time to the other clients through Kazuya_StateRPC so their Elapsed
 * lines up. Each attack is a Move timeline (slowed wind-up, held active frame, then real time)
 * that drives clip sampling in Animate, root-motion travel, hit frames and sound cues alike. A hit
 * goes from the host's Strike to the victim's Kazuya_StrikeRPC, which checks reach and walls and
 * reports back to the host's Caught, which deals the damage and broadcasts Kazuya_HitRPC to
 * everyone. Throws and the 10 Hit Combo instead lock the victim on their own machine, where
 * FixedUpdate steers their tumble body until release.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Audio;
using UnityEngine.AI;
using Photon.Pun;

namespace Kazuya
{
    /// <summary>
    /// Needs an Enemy and a PhotonView on the same object; EnemyStateInvestigate, EnemyStateSpawn,
    /// EnemyVision and EnemyHealth are optional and are only hooked up in Awake when present.
    /// </summary>
    public class KazuyaAI : MonoBehaviour
    {
        /// <summary>
        /// PlaceModel sets its position every LateUpdate, starting from modelHome in the parent's
        /// space and lifting or lowering it so the lowest sole touches the floor.
        /// </summary>
        public Transform model;         // container actually animated
        public Transform head;
        /// <summary>
        /// The eyes give the beam origin as their midpoint, and handR is where a thrown player is
        /// held; without handR the throw is never chosen.
        /// </summary>
        public Transform eyeL, eyeR, handR;
        /// <summary>
        /// Used only to carry the arcs during the last hit of the combo; when missing, handR
        /// carries them instead.
        /// </summary>
        public Transform handL;
        /// <summary>
        /// PlaceModel takes the lowest world height among these to decide how far to shift the
        /// model.
        /// </summary>
        public Transform[] contacts;    // lowest point of each foot
        /// <summary>
        /// Subtracted from the lowest contact height so the sole surface, rather than the contact
        /// transform itself, ends up on the floor.
        /// </summary>
        public float sole;              // local depth of the soles
        /// <summary>
        /// Awake falls back to SharedRig when this is null. Its Clips table supplies clip lengths,
        /// root travel and loop flags, and several moves are only chosen when their clips are
        /// present in it.
        /// </summary>
        public RigKazuya.Result rig;
        public Animation anim;
        public AudioSource voice;
        public AudioSource sfx;         // hits, shoots, steps, death
        public AudioSource steps;       // footsteps
        public AudioMixerGroup mixer;
        /// <summary>
        /// Awake marks it ended and hides it; BeamVisuals drives it only during the firing part of
        /// the beam.
        /// </summary>
        public SemiLaser laser;         // the tri laser, used as is
        public LineRenderer telegraph;  // thin beam shown during startup
        /// <summary>
        /// Multiplies reaches, walk and run speeds, root-motion travel and hold offsets so a
        /// resized enemy keeps the same proportions.
        /// </summary>
        public float scale = 1f;
        /// <summary>
        /// The model's rest local position, used as the horizontal anchor by PlaceModel and
        /// restored whole when he is held or tipped over.
        /// </summary>
        public Vector3 modelHome;
        /// <summary>
        /// The game components below are looked up once in Awake and used by the host logic every
        /// frame.
        /// </summary>
        Enemy enemy;
        PhotonView photonView;
        EnemyStateInvestigate investigate;

        /// <summary>
        /// The numeric values travel as ints in Kazuya_StateRPC, so every client has to share this
        /// order; Footsies, Combo, Taunt and Ewgf also read variant.
        /// </summary>
        public enum State { Spawn, Idle, Roam, Investigate, Chase, Sweep, Ewgf, Transform, Beam,
            Revert, Recover, Stun, Getup, Leave, Despawn, Combo, Taunt, Footsies, Grab, Throw, Dead }
        /// <summary>
        /// Starts in Spawn, and OnSpawn forces it back there when the enemy respawns.
        /// </summary>
        public State state = State.Spawn;
        /// <summary>
        /// Its meaning depends on the state: Combo uses 0 or 1 for A or B, Ewgf uses 1 for the
        /// version without the crouch dash, Taunt keeps the clip in the low two bits and the voice
        /// line above them, and Footsies keeps the move in the low three bits and a serial above
        /// them.
        /// </summary>
        int variant;
        /// <summary>
        /// The point the beam and its scorch aim at; it is sent with every state message so other
        /// clients aim the same way.
        /// </summary>
        Vector3 focus;
        /// <summary>
        /// stateStart is the base for Elapsed, and timer is a per-state countdown that Set clears.
        /// sightTick limits sight rays to five per second, and aimSend limits state messages while
        /// the beam is tracking.
        /// </summary>
        float stateStart, timer, sightTick, aimSend;

        PlayerAvatar target;
        /// <summary>
        /// True at creation so the first host tick runs the Spawn entry code.
        /// </summary>
        bool impulse = true;
        /// <summary>
        /// A fresh enemy cannot beam for its first 6 seconds; OnSpawn restores the same values.
        /// </summary>
        float attackCooldown, beamCooldown = 6f;
        float tauntCooldown = 10f;
        /// <summary>
        /// Far in the past so the "seen in the last 0.5 s" tests fail until he first sees someone.
        /// </summary>
        float lastSeen = -99f;
        /// <summary>
        /// destination is the point the walking states head for; Roam, Investigate, Leave and the
        /// chase hand-off all fill it in.
        /// </summary>
        Vector3 lastSeenAt, destination;
        /// <summary>
        /// BeginAttack fixes both at the start of an attack, and TravelLogic and the grab lunge
        /// move along attackDir.
        /// </summary>
        Vector3 attackStart, attackDir;
        float travelDone;         // how far along the clip's root motion we have walked
        float footsiesEnd;
        float footsiesCooldown;
        /// <summary>
        /// Example: the right sidestep (kind 3) with serial 5 gives variant 3 | 5 &lt;&lt; 3 = 43.
        /// The serial wraps at 16 bits, and because it changes even when the same move repeats,
        /// Animate and the state message treat every move as new.
        /// </summary>
        int footSerial;           // low bits: which move; high bits: a counter so every new move is told apart
        /// <summary>
        /// Set to 0 when footsies start and to 1 for a single approach dash; FootsiesLogic only
        /// keeps choosing free footsies while it is 0 and allows dash-ins while it is below 2.
        /// </summary>
        int footDashes;           // dashes tacked at the end, counts against the walk limit
        /// <summary>
        /// Reset at the start of each footsies move and compared with the clip's travel so far to
        /// find this frame's step.
        /// </summary>
        Vector2 footDone;         // how far along the clip we have walked, forward / sideways
        int dashStreak;           // dashes in a row
        float dashReadyAt;        // next free moment for a dash
        float approachReadyAt;    // holds off back-to-back approach dashes
        /// <summary>
        /// Set once the active frame has fired so it fires only once; in the beam it marks the
        /// moment the aim locks.
        /// </summary>
        bool struck;
        const float CloseRange = 2.1f;
        /// <summary>
        /// The beam's active frame is at BeamSweepFrom clip seconds, and the hold stretches the
        /// clip from there to BeamSweepTo, so the head sweeps while the beam fires.
        /// </summary>
        const float BeamMin = 5f, BeamSweepFrom = 0.45f, BeamSweepTo = 0.6333333f;
        /// <summary>
        /// Used by any instance whose rig field is still null when Awake runs.
        /// </summary>
        internal static RigKazuya.Result SharedRig;

        /// <summary>
        /// Both lists are filled the first time SetDevil runs and are then only toggled.
        /// </summary>
        SkinnedMeshRenderer[] devilOn;
        SkinnedMeshRenderer[] devilOff;

        KazFx fx;       // EWGF arcs + Devil Beam visuals
        bool faceCalibrated;
        /// <summary>
        /// The model's forward direction in head space at the idle pose; BeamDir turns it back
        /// through the live head rotation to read how far the head tilts up or down.
        /// </summary>
        Vector3 faceLocal = Vector3.forward;

        /// <summary>
        /// The index is the footsies kind held in the low bits of variant. Kinds 2 and 3 are the
        /// sidesteps, which NextFootsie uses by number, and FootNames must stay in the same order.
        /// </summary>
        static readonly string[] FootClips = { "BackDash", "DashF", "SideStepL", "SideStepR", "CrouchDash" };
        static readonly string[] FootNames = { "backdash", "forward dash", "sidestep left", "sidestep right", "crouch dash" };
        const int KindBack = 0, KindDash = 1, KindCrouchDash = 4;
        /// <summary>
        /// Built in MoveFor; the crouch dash entry is replaced by a two-clip move when both crouch
        /// dash clips exist.
        /// </summary>
        Move[] footMoves;
        Move ewgfNoDash;          // EWGF after a crouch dash: connects at its ground level

        static readonly string[] TauntClips = { "TauntCharge", "TauntPower", "TauntStand" };
        /// <summary>
        /// Each start is capped at half its clip in MoveFor, so a short clip is never cut below
        /// half its length.
        /// </summary>
        static readonly float[] TauntStarts = { 0f, 0f, 1f };   // the stand drops its head during the first second
        /// <summary>
        /// Holds one entry more than TauntClips: index 3 is the back-turn used when he gives up on
        /// a player.
        /// </summary>
        Move[] tauntMoves;
        Move grabMove, throwMove;

        Move deathMove;
        /// <summary>
        /// Seconds the last frame of the death timeline is held before the host despawns him.
        /// </summary>
        const float DeathHold = 1.2f;
        /// <summary>
        /// Clip time of the throw's slam: ThrowLogic deals the damage there, and ThrowHold lets the
        /// victim go there.
        /// </summary>
        const float ThrowSlamTime = 1.5f;

        /// <summary>
        /// Null when the rig has no DevilRevert clip; the Revert state then waits 0.6 s in the idle
        /// pose instead.
        /// </summary>
        Move revertMove;
        /// <summary>
        /// Clip times at which the devil look switches on during the transform and off during the
        /// revert. RevertFlash is also used as extra dash spacing in NextFootsie and as the upward
        /// mix of the light knockback in Caught.
        /// </summary>
        const float TransformFlash = 0.28333333f, RevertFlash = 0.35f;
        /// <summary>
        /// Recorded by HurtBy and turned into a target switch by RetargetOnHurt; switchReadyAt
        /// limits how often that can happen.
        /// </summary>
        PlayerAvatar hurtBy;
        float hurtAt, switchReadyAt;
        const float SwitchCooldown = 5f;
        /// <summary>
        /// Written by StairAssist each host tick.
        /// </summary>
        bool climbing;

        /// <summary>
        /// throwReadyAt is the earliest time another throw may start. throwVictim and throwSlammed
        /// are host-side, and lunge is the distance the grab closes during its wind-up.
        /// </summary>
        float throwReadyAt;
        PlayerAvatar throwVictim;
        bool throwSlammed;
        float lunge, lungeDone;
        /// <summary>
        /// Victim-side flag set by Kazuya_ThrowLockRPC; while true, FixedUpdate runs ThrowHold on
        /// this machine.
        /// </summary>
        bool thrown;
        float thrownStart, thrownRefresh;

        int demonHit;                       // next Spinning Demon strike to check
        bool tauntAfter;
        /// <summary>
        /// chaseTarget is the player the give-up clock belongs to. ignored is a player he turned
        /// his back on, passed over by OnVision until ignoredUntil.
        /// </summary>
        PlayerAvatar chaseTarget, ignored;
        float chaseSince, ignoredUntil;
        /// <summary>
        /// True from the moment he gives up until the give-up taunt ends; Revert and Taunt then end
        /// in a roam instead of a chase.
        /// </summary>
        bool givingUp;

        const int GiveUpTaunt = 3;          // a taunt he chose, not a launch taunt
        const float BackTurnFrames = 95f;
        /// <summary>
        /// Where the abandoned player stood; the next Roam picks a point 10 m away from it.
        /// </summary>
        Vector3 walkAwayFrom; bool walkAway;

        PlayerAvatar comboVictim;
        /// <summary>
        /// comboHit is the index of the next combo hit to deal on the host, and comboAt is when the
        /// opener landed.
        /// </summary>
        int comboHit;
        float comboAt;

        // The 10 Hit Combo lock, victim side
        bool locked;
        /// <summary>
        /// lockCombo and lockHit follow the combo's hit frames on the victim's own machine, so the
        /// victim knows when to be popped and when to be launched.
        /// </summary>
        int lockCombo, lockHit;
        float lockStart, lockRefresh;
        float pop;                          // little reach-forward pop when the next hit lands

        /// <summary>
        /// OnHurt sets the flinch window and picks the high or mid flinch clip at random; Animate
        /// plays it once.
        /// </summary>
        float flinchUntil;
        bool flinchHigh;
        float hurtVoiceAt;
        /// <summary>
        /// Makes sure the host despawns him only once after the death timeline ends.
        /// </summary>
        bool deathDespawned;
        int animVariant;
        /// <summary>
        /// Lets Animate cross-fade only when the timeline moves into a new step.
        /// </summary>
        string timelineClip;    // clip currently held on the timeline
        bool flinchShown;
        bool devilShown;
        Vector3 lastPos;
        /// <summary>
        /// Smoothed model speed in metres per second, used both for the locomotion clips and for
        /// the footstep stride.
        /// </summary>
        float speed;
        float locoHoldUntil;
        bool locoMoving;

        /// <summary>
        /// RotationLogic steers the transform through this spring toward rotationTarget on the
        /// host.
        /// </summary>
        readonly SpringQuaternion rotationSpring = new SpringQuaternion { damping = 0.6f, speed = 10f };
        Quaternion rotationTarget = Quaternion.identity;

        /// <summary>
        /// -1 matches no real state, so the first Animate call counts as a change and starts a
        /// clip.
        /// </summary>
        State animState = (State)(-1);
        /// <summary>
        /// NaN until StairAssist first runs, and planted stays NaN until PlaceModel first finds a
        /// floor.
        /// </summary>
        float followBase = float.NaN;    // followTarget height while level
        float planted = float.NaN;       // ground height: only a new floor changes it

        /// <summary>
        /// Victim view ID to the time a strike was sent. Caught accepts a report only within 2 s of
        /// that time and removes the entry, so each strike can cause at most one hit.
        /// </summary>
        readonly Dictionary<int, float> strikes = new Dictionary<int, float>();
        /// <summary>
        /// Shared, non-allocating hit buffers; a ray that crosses more colliders than a buffer
        /// holds only sees the first batch.
        /// </summary>
        static readonly RaycastHit[] floorHits = new RaycastHit[8];
        static readonly RaycastHit[] hits = new RaycastHit[16];
        static readonly RaycastHit[] beamHits = new RaycastHit[16];

        /// <summary>
        /// Hit frames at 60 per second, turned into seconds by HitTime as (frame - 1) / 60; for
        /// example frame 22 gives 0.35 s. Row 0 is combo A and row 1 is combo B.
        /// </summary>
        static readonly int[][] ComboHitFrames = {
            new[] { 22, 36, 46, 63, 81, 118, 142, 171, 196, 246 },
            new[] { 22, 36, 53, 69, 93, 109, 139, 164, 212 },
        };
        /// <summary>
        /// One sound per hit, in the same order as ComboHitFrames; HitSound picks from it by the
        /// current clip time.
        /// </summary>
        static readonly string[][] ComboHitSounds = {
            new[] { "hit_p_med", "hit_p_light", "hit_p_light", "hit_p_light", "hit_k_light", "hit_k_med", "hit_k_light", "hit_k_light", "hit_p_heavy", "hit_p_heavy" },
            new[] { "hit_p_med", "hit_p_light", "hit_k_light", "hit_k_med", "hit_p_light", "hit_k_light", "hit_k_light", "hit_p_heavy", "hit_p_heavy" },
        };
        static readonly string[] ComboClips = { "TenHitA", "TenHitB" };

        /// <summary>
        /// DemonHitTime turns them into seconds the same way: frame 16 gives 0.25 s and frame 66
        /// gives 1.083 s.
        /// </summary>
        static readonly int[] DemonHitFrames = { 16, 40, 66 };     // the three demon hits
        static float DemonHitTime(int k) { return (DemonHitFrames[k] - 1) / 60f; }
        /// <summary>
        /// With SpinningDemon present the sweep is a three-hit move; without it, the sweep is a
        /// single HellSweep strike.
        /// </summary>
        bool HasDemon => rig != null && rig.Clips.ContainsKey("SpinningDemon");

        /// <summary>
        /// The first call with a model splits the skinned meshes by name into devil parts and the
        /// plain face, and logs both lists; every call after that only flips their enabled flags
        /// the opposite ways.
        /// </summary>
        void SetDevil(bool devil)
        {
            if (devilOn == null && model)
            {
                var on = new List<SkinnedMeshRenderer>();
                var off = new List<SkinnedMeshRenderer>();
                foreach (var r in model.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                {
                    // Devil parts keep updating off screen, so their bounds are not culled while
                    // hidden parts come back.
                    if (r.name.Contains("fac_devil") || r.name.Contains("exp_devil")) { on.Add(r); r.updateWhenOffscreen = true; }
                    else if (r.name.EndsWith("kaz_fac")) off.Add(r);
                }
                devilOn = on.ToArray(); devilOff = off.ToArray();
                Plugin.Log.LogInfo("[Kazuya] Devil parts: " + string.Join(", ", on.Select(r => r.name)) +
                                   " / normal face: " + string.Join(", ", off.Select(r => r.name)) + ".");
            }
            // Happens only when there is no model, since the lists are built whenever a model
            // exists.
            if (devilOn == null) return;
            foreach (var r in devilOn) if (r) r.enabled = devil;
            foreach (var r in devilOff) if (r) r.enabled = !devil;
            Plugin.Log.LogInfo($"[Kazuya] Devil {(devil ? "on" : "off")} ({devilOn.Length} devil parts {(devil ? "shown" : "hidden")}, state {state}).");
        }

        /// <summary>
        /// Each row holds name formats that become Chest_ bone names once {0} is replaced with L or
        /// R: the bone that turns, a child used as a lever to find the turning direction, and the
        /// largest spread in degrees.
        /// </summary>
        static readonly (string l, string r, float deg)[] WingSpread = {
            ("ATH_pinion{0}_top", "SWG_pinion{0}_2nd__swing", 35f),
            ("SWG_pinion{0}_3rd__swing", "SWG_pinion{0}__null", 100f),
            ("SWG_pinion{0}_top__swing", "SWG_pinion{0}_top01__null", 50f),
            ("SWG_pinion{0}_topD__swing", "SWG_pinion{0}_topD01__null", 25f),
        };
        /// <summary>
        /// sign is 0 until WingSigns works out which way the bone has to turn to open outward.
        /// </summary>
        class WingBone { public Transform t, lever; public Quaternion rest; public float degrees, sign; }
        WingBone[] wingBones;
        /// <summary>
        /// Spread progress from 0 (closed) to 1 (fully open).
        /// </summary>
        float wingSpread;

        // Spreads the wings while the devil form is shown. Each bone turns about the
        // model's forward axis from its rest pose; bones are found by name once.
        void WingPose()
        {
            // Looks the bones up by name once and keeps only the pairs where both names exist; the
            // warning fires when fewer than eight are found.
            if (!model) return;
            if (wingBones == null && rig != null)
            {
                var all = new Dictionary<string, Transform>();
                // A name that appears twice keeps the transform found last.
                foreach (var t in model.GetComponentsInChildren<Transform>(true)) all[t.name] = t;
                var list = new List<WingBone>();
                foreach (var side in new[] { "L", "R" })
                    foreach (var (l, r, deg) in WingSpread)
                        if (all.TryGetValue("Chest_" + string.Format(l, side), out var bone) &&
                            all.TryGetValue("Chest_" + string.Format(r, side), out var lever))
                            list.Add(new WingBone { t = bone, lever = lever, rest = bone.localRotation, degrees = deg });
                wingBones = list.ToArray();
                if (wingBones.Length != 2 * WingSpread.Length)
                    Plugin.Log.LogWarning($"[Kazuya] Found {wingBones.Length} of {2 * WingSpread.Length} wing bones.");
            }
            if (wingBones == null || wingBones.Length == 0) return;
            // Opens in 0.4 s at 2.5 per second and closes in 0.25 s at 4 per second, eased with
            // SmoothStep.
            float target = devilShown ? 1f : 0f;
            // Fully closed and staying closed: the bones are left exactly as the animation posed
            // them.
            if (wingSpread == 0f && target == 0f) return;
            wingSpread = Mathf.MoveTowards(wingSpread, target, Time.deltaTime * (devilShown ? 2.5f : 4f));
            // The signs are worked out once, the first time the wings start to move.
            if (wingBones[0].sign == 0f) WingSigns();
            float pose = Mathf.SmoothStep(0f, 1f, wingSpread);

            // Every bone goes back to its rest pose first so the turn is applied from rest and
            // does not pile up frame after frame.
            foreach (var w in wingBones) w.t.localRotation = w.rest;
            foreach (var w in wingBones)
                w.t.rotation = Quaternion.AngleAxis(w.sign * w.degrees * pose, model.forward) * w.t.rotation;
        }

        // Which way round each spread turns: twist each bone both ways from rest and
        // keep the way that carries its lever further out to its own side.
        void WingSigns()
        {
            // Starts every bone from rest so a bone's own test is not disturbed by a neighbour
            // that was already turned.
            foreach (var w in wingBones) w.t.localRotation = w.rest;
            foreach (var w in wingBones)
            {
                // Negative for a bone on the model's left side and positive for one on the right,
                // measured in model space.
                float side = Mathf.Sign(model.InverseTransformPoint(w.t.position).x);
                var before = w.t.rotation;
                float Out(float sg)
                {
                    w.t.rotation = Quaternion.AngleAxis(sg * w.degrees, model.forward) * before;
                    return side * model.InverseTransformPoint(w.lever.position).x;
                }
                // Tries both turns; the one that moves the lever further out on its own side wins,
                // and a tie counts as +1.
                float up = Out(1f), down = Out(-1f);
                w.sign = up >= down ? 1f : -1f;
                w.t.rotation = Quaternion.AngleAxis(w.sign * w.degrees, model.forward) * before;
            }
            // All bones go back to rest so WingPose can apply the spread from a clean pose.
            foreach (var w in wingBones) w.t.localRotation = w.rest;
        }

        void Awake()
        {
            // Falls back to the shared rig first, because CalibrateFace and everything after this
            // needs clip data.
            if (rig == null) rig = SharedRig;
            if (laser)
            {
                // The laser is only driven one shot at a time, so while it rests it
                // shows nothing and plays none of its sounds.
                laser.laserEnd = true;
                // HideLaser leaves the laser object active and only silences what it shows and
                // plays.
                HideLaser();
            }
            // Runs before any animation has posed the model, so the idle sample sets the head's
            // rest orientation.
            CalibrateFace();
            // The devil parts start hidden; Animate shows them only from the transform flash.
            SetDevil(false);
            // The effects helper is only created when there is a model, and later calls use fx?.
            // or test it for null.
            if (model) fx = new KazFx(transform, scale, mixer);
            enemy = GetComponent<Enemy>();
            photonView = GetComponent<PhotonView>();
            investigate = GetComponent<EnemyStateInvestigate>();
            var spawn = GetComponent<EnemyStateSpawn>();
            if (spawn) spawn.OnSpawn.AddListener(OnSpawn);
            // Every listener hangs off a component fetched just above, so a missing component only
            // switches off that behaviour.
            if (investigate) investigate.onInvestigateTriggered.AddListener(OnInvestigate);
            var vision = GetComponent<EnemyVision>();
            if (vision) vision.onVisionTriggered.AddListener(OnVision);
            var health = GetComponent<EnemyHealth>();
            if (health)
            {
                health.onDeath.AddListener(OnDeath);
                health.onHurt.AddListener(OnHurt);
                // Hurts that come through an object are credited to the player recorded on it, so
                // RetargetOnHurt can turn on that player.
                health.onObjectHurt.AddListener(() => HurtBy(health.onObjectHurtPlayer));
            }
        }

        void HideLaser()
        {
            // Renderers are forced off, lights cull every layer and cast no shadows, and child
            // audio sources are muted.
            foreach (var r in laser.GetComponentsInChildren<Renderer>(true)) r.forceRenderingOff = true;
            foreach (var l in laser.GetComponentsInChildren<Light>(true)) { l.cullingMask = 0; l.shadows = LightShadows.None; }
            foreach (var s in laser.GetComponentsInChildren<AudioSource>(true)) { s.mute = true; s.playOnAwake = false; }
            // Reflection empties the clip list of every Sound field on SemiLaser, so its own sound
            // calls have nothing to play.
            foreach (var f in typeof(SemiLaser).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                if (f.FieldType == typeof(Sound) && f.GetValue(laser) is Sound snd) snd.Sounds = new AudioClip[0];
        }

        void CalibrateFace()
        {
            // Runs only once, and only when head, model and animation exist and the rig has an
            // Idle clip.
            if (faceCalibrated || !head || !model || !anim) return;
            var idle = anim.GetClip("Idle");
            if (!idle) return;
            idle.SampleAnimation(model.gameObject, 0f);
            // Maps model forward into head space. Example: if the head faces forward at idle,
            // faceLocal is the head's own forward, and BeamDir later reads the live head pitch
            // from it.
            faceLocal = Quaternion.Inverse(head.rotation) * model.forward;
            faceCalibrated = true;
        }

        void OnEnable()
        {
            // Rebuild the RPC cache every time the object (re)enables.
            if (photonView) photonView.RefreshRpcMonoBehaviourCache();
            // Runs on every enable, and skips materials already in the list, so re-enabling adds
            // nothing twice.
            AddHurtFlash();
        }

        // Adds every mesh material with a colour overlay to the hurt flash, tinted red.
        void AddHurtFlash()
        {
            // Reading .materials gives each renderer its own material copies, so the red overlay
            // added here affects only this enemy. The overlay amount starts at 0, so nothing is
            // tinted until it is raised.
            var health = GetComponent<EnemyHealth>();
            if (!health || health.instancedMaterials == null) return;
            int col = Shader.PropertyToID("_ColorOverlay"), amt = Shader.PropertyToID("_ColorOverlayAmount");
            foreach (var smr in (model ? model : transform).GetComponentsInChildren<SkinnedMeshRenderer>(true))
            foreach (var m in smr.materials)
                if (m && m.HasProperty(col) && !health.instancedMaterials.Contains(m))
                {
                    m.SetColor(col, Color.red);
                    m.SetFloat(amt, 0f);
                    health.instancedMaterials.Add(m);
                }
        }

        void Update()
        {
            // The host decides first so that animation and sound see this frame's state on the
            // same frame.
            if (SemiFunc.IsMasterClientOrSingleplayer()) HostLogic();
            Animate();
            SoundLogic();
        }

        void Voice(string group, int index = -1)
        {
            // An index of -1 asks for any clip of the group. Stopping the voice first means a new
            // line always cuts off the one still playing.
            var c = KazSounds.Get(group, index);
            if (c && voice) { voice.Stop(); voice.clip = c; voice.Play(); }
        }

        void Sfx(string group, float volume = 1f)
        {
            // PlayOneShot lets effects overlap, unlike the voice channel.
            var c = KazSounds.Get(group, -1);
            if (c && sfx) sfx.PlayOneShot(c, volume);
        }

        // True the frame an attack clip crosses a local time
        float soundCt = -1f;
        /// <summary>
        /// Fires on the one frame that crosses t. Example: t 0.267, previous 0.25, now 0.28 gives
        /// true; the next frame starts from 0.28 and gives false.
        /// </summary>
        bool Passed(float t, float ct) { return soundCt < t && ct >= t; }
        State soundState = (State)(-1);
        int soundVariant;
        Vector3 stepFrom;
        float stepDist;

        // One-shots follow the same frames as the hitboxes
        void SoundLogic()
        {
            // Runs on every client from the synced state and clock, so the cues match what each
            // client animates.
            if (!KazSounds.Loaded) return;
            // Entry sounds play once per new state or variant, and the cue clock starts over.
            if (state != soundState || variant != soundVariant)
            {
                // A catch on this machine turns Grab into Throw on the grab's active frame, before
                // this runs, so the grab's cue plays here unless its frame was already crossed.
                if (state == State.Throw && soundState == State.Grab && soundCt < MoveFor(State.Grab).active)
                { Voice("atk_short"); Sfx("whoosh"); }
                soundState = state; soundVariant = variant; soundCt = -1f;
                switch (state)
                {
                    case State.Transform: Voice("atk_big", 0); break;
                    // The voice index is the variant's upper bits, the same random number the host
                    // logged as the line.
                    case State.Taunt: Voice("taunt", variant >> 2); break;
                    case State.Stun: Voice("hurt_big"); Sfx("bodyfall"); break;
                    // Each footsies move begins with one step sound, since the step-by-distance
                    // logic below skips timeline states.
                    case State.Footsies: Footstep(0.8f); break;
                }
            }
            var m = MoveFor(state);
            if (m != null)
            {
                // The same clip time that the hit frames use, so a whoosh or spark lands on the
                // hit.
                float ct = m.ClipTime(Elapsed);
                switch (state)
                {
                    case State.Sweep:
                    case State.Grab:
                        if (Passed(m.active, ct)) { Voice("atk_short"); Sfx("whoosh"); }
                        break;
                    case State.Ewgf:
                        // The spark leads the hit by 0.15 s of clip time, and the voice comes on
                        // the hit itself.
                        if (Passed(m.active - 0.15f, ct)) Sfx("spk_l");
                        if (Passed(m.active, ct)) Voice("atk_long");
                        break;
                    case State.Beam:
                        if (Passed(m.active, ct)) { Voice("atk_big", 1); Sfx("spk_m"); }
                        break;
                    case State.Transform:
                        if (Passed(TransformFlash, ct)) Sfx("spk_s");
                        break;
                    case State.Revert:
                        if (Passed(RevertFlash, ct)) Sfx("spk_s");
                        break;
                    case State.Taunt:
                        // Only the first taunt clip (kind 0) gets the spark, at the RevertFlash
                        // clip time.
                        if ((variant & 3) == 0 && Passed(RevertFlash, ct)) Sfx("spk_s");
                        break;
                    case State.Throw:
                        if (Passed(1.25f, ct)) Voice("atk_long");
                        if (Passed(0.76666665f, ct)) Sfx("wind_lt");
                        if (Passed(ThrowSlamTime, ct)) { Sfx("bone"); Sfx("bodyfall"); }
                        break;
                    case State.Combo:
                        // The combo row is clamped to 0 or 1 before indexing the frame and sound
                        // tables.
                        int combo = Mathf.Clamp(variant, 0, 1), n = ComboHitFrames[combo].Length;
                        for (int k = 0; k < n; k++)
                            if (Passed(HitTime(combo, k), ct)) { Voice(k >= n - 2 ? "atk_long" : "atk_short"); Sfx("whoosh", 0.7f); }
                        // Sparks 11 frames before the next-to-last hit and 40 before the last;
                        // with the +1 frame offset these are the clip times where EwgfVisuals
                        // starts the arcs (10 and 39 frames before).
                        if (Passed((ComboHitFrames[combo][n - 2] - 11) / 60f, ct) ||
                            Passed((ComboHitFrames[combo][n - 1] - 40) / 60f, ct)) Sfx("spk_s");
                        break;
                }
                // Only updated while a timeline runs; a state change resets it to -1 anyway.
                soundCt = ct;
            }

            // Floor steps by distance walked
            bool walking = m == null && state != State.Stun && state != State.Getup
                           && state != State.Spawn && state != State.Despawn;
            // Steps are counted only outside timeline moves and knockdown, spawn and despawn, and
            // only horizontal movement of the model counts.
            var pos = model ? model.position : transform.position; pos.y = 0f;
            if (!walking) { stepFrom = pos; stepDist = 0f; return; }
            stepDist += Vector3.Distance(pos, stepFrom);
            stepFrom = pos;
            // Example at scale 1: above 3.5 m/s a step sounds every 1.55 m at volume 0.9,
            // otherwise every 0.33 m at 0.6.
            float stride = (speed > 3.5f * scale ? 1.55f : 0.33f) * scale;
            if (stepDist >= stride) { stepDist = 0f; Footstep(speed > 3.5f * scale ? 0.9f : 0.6f); }
        }

        void Footstep(float volume)
        {
            var c = KazSounds.Get("step");
            // A random pitch between 0.92 and 1.08 keeps repeated steps from sounding identical.
            if (c && steps) { steps.pitch = UnityEngine.Random.Range(0.92f, 1.08f); steps.PlayOneShot(c, volume); }
        }

        // One clip played within a move
        class Step
        {
            /// <summary>
            /// StepFor builds one of these from the rig, and the taunt setup then trims start and
            /// length or flips it to play backwards.
            /// </summary>
            public string clip;
            public float length;
            public float travel;        // root motion travelled over the whole clip
            public float side;          // sideways component of the same
            /// <summary>
            /// Offset into the clip where the step begins; with reverse the step runs from start +
            /// length back to start.
            /// </summary>
            public float start;
            public bool reverse;
        }

        // What an attack does with the clips, as one timeline:
        // wind-up -> hold -> the rest of the clip.
        class Move
        {
            /// <summary>
            /// Steps play one after another, and Animate, TravelLogic, the hit checks and
            /// SoundLogic all read the same ClipTime.
            /// </summary>
            public Step[] steps;
            public float active;        // clip seconds where the hit frame lands
            public float hold;          // seconds held at the active frame
            public float stretch;       // the part of the clip stretched over the hold
            /// <summary>
            /// The wind-up plays at this fraction of real speed: with slow 0.5 and active 0.2 the
            /// wind-up takes 0.4 s of real time.
            /// </summary>
            public float slow = 1f;

            public float ClipLength { get { float s = 0; foreach (var t in steps) s += t.length; return s; } }
            /// <summary>
            /// Real seconds of the whole move. Example: active 0.45, slow 0.5, hold 2, stretch 0.18
            /// and clip length 1.5 give 0.9 + 2 + 0.87 = 3.77 s.
            /// </summary>
            public float Duration { get { return active / slow + hold + Mathf.Max(0f, ClipLength - active - stretch); } }

            // Clip time at a moment of the move: slowed wind-up, stretched hold, then real time
            public float ClipTime(float e)
            {
                // Example with active 0.2, slow 0.5, hold 0: at 0.3 s the clip time is 0.15, and
                // from 0.4 s it runs at real speed, capped at ClipLength.
                float wind = active / slow;
                if (e < wind) return e * slow;
                // During the hold the clip either advances across stretch or stays frozen on the
                // active frame when there is no stretch.
                if (e < wind + hold)
                    return (hold > 0f && stretch > 0f) ? active + stretch * (e - wind) / hold : active;
                return Mathf.Min(ClipLength, active + stretch + (e - wind - hold));
            }

            // Which clip, and where inside it, at a clip time
            public Step At(float ct, out float local)
            {
                // Subtracts each step's length until the time falls inside a step. Example for a
                // reversed step with start 0 and length 1.58: clip time 0.5 gives local time 1.08.
                foreach (var s in steps)
                {
                    if (ct <= s.length) { local = s.reverse ? s.start + s.length - ct : ct + s.start; return s; }
                    ct -= s.length;
                }
                // Past the end it answers the last step's final frame, which is its start when
                // reversed.
                var last = steps[steps.Length - 1]; local = last.reverse ? last.start : last.length + last.start; return last;
            }

            // Forward root motion covered so far
            public float Travelled(float ct)
            {
                // Each step's travel is shared out evenly over its length, so the distance grows
                // in a straight line through a clip whatever the clip's speed curve.
                float d = 0;
                foreach (var s in steps)
                {
                    // The floor of 0.0001 s keeps a zero-length step from dividing by zero.
                    float t = Mathf.Clamp01(ct / Mathf.Max(0.0001f, s.length));
                    d += s.travel * t;
                    ct -= s.length;
                    // Stops after the step that holds the clip time, so later steps add nothing.
                    if (ct <= 0) break;
                }
                return d;
            }

            // Same, sideways and forward apart
            public Vector2 Travelled2(float ct)
            {
                // x carries the sideways travel and y the forward travel, which FootsiesLogic
                // applies along his right and forward.
                Vector2 d = Vector2.zero;
                foreach (var s in steps)
                {
                    float t = Mathf.Clamp01(ct / Mathf.Max(0.0001f, s.length));
                    d += new Vector2(s.side, s.travel) * t;
                    ct -= s.length;
                    if (ct <= 0) break;
                }
                return d;
            }
        }

        Move sweepMove;
        Move ewgfMove;
        Move transformMove, beamMove;

        Step StepFor(string clip, float travelScale = 1f)
        {
            // A missing clip still gives a 0.5 s step with no travel, so the moves and timers keep
            // working without it.
            var s = new Step { clip = clip, length = 0.5f };
            if (rig != null && rig.Clips.TryGetValue(clip, out var c))
            {
                s.length = c.Length;
                // Travel is only taken from clips marked Stripped; for other clips it stays 0 and
                // the code adds no movement of its own.
                s.travel = c.Stripped ? c.Travel.z * travelScale : 0f;
                s.side = c.Stripped ? c.Travel.x * travelScale : 0f;
            }
            return s;
        }

        /// <summary>
        /// Each gate needs every clip its move plays, and the throw also needs handR to hold the
        /// victim.
        /// </summary>
        bool HasCrouchDash => rig != null && rig.Clips.ContainsKey("CrouchDash") && rig.Clips.ContainsKey("CrouchDash_tsshoryu");
        bool HasThrow => rig != null && handR != null && rig.Clips.ContainsKey("ThrowGrab") && rig.Clips.ContainsKey("ThrowR");
        bool HasFootsies => rig != null && rig.Clips.ContainsKey("BackDash") && rig.Clips.ContainsKey("SideStepL")
                            && rig.Clips.ContainsKey("SideStepR");
        /// <summary>
        /// Reads the low three bits, so values 5 to 7 fall back to the crouch dash slot 4.
        /// </summary>
        int FootKind => Mathf.Clamp(variant & 7, 0, FootClips.Length - 1);

        static float HitTime(int combo, int hit) { return (ComboHitFrames[combo][hit] - 1) / 60f; }
        /// <summary>
        /// Shares the plugin's combo damage evenly and gives the remainder to the first hits.
        /// Example: 25 over 10 hits gives 3 for hits 0 to 4 and 2 for hits 5 to 9.
        /// </summary>
        static int HitDamage(int combo, int hit)
        {
            int hits = ComboHitFrames[combo].Length, total = Plugin.ComboDamage.Value;
            return total / hits + (hit < total % hits ? 1 : 0);
        }
        readonly Move[] comboMoves = new Move[2];
        /// <summary>
        /// The first call builds every move from the rig and the plugin settings; later calls
        /// return the cached moves, so settings read here stay fixed for this enemy.
        /// </summary>
        Move MoveFor(State s)
        {
            if (sweepMove == null)
            {
                // The wind-up slowdown setting is kept between 0.2 and 1 so a wind-up never runs
                // faster than its clip or more than five times slower.
                float windup = Mathf.Clamp(Plugin.StartupSlowdown.Value, 0.2f, 1f);
                // With SpinningDemon its root travel is halved and the active frame is the first
                // demon hit; DemonLogic handles the other two.
                sweepMove = !HasDemon
                    ? new Move { steps = new[] { StepFor("HellSweep_m_k00") }, active = 0.26666668f, slow = windup }
                    : new Move { steps = new[] { StepFor("SpinningDemon", 0.5f) }, active = DemonHitTime(0), slow = windup };
                var shoryu = StepFor("CrouchDash_tsshoryu");
                // The launcher plays the crouch dash clip and then the strike, with the hit 0.1833
                // s into the second clip.
                ewgfMove = new Move { steps = new[] { shoryu, StepFor("EWGF_shoryu_S") },
                                      active = shoryu.length + 0.18333334f, slow = windup };
                var leap = StepFor("DevilTransform");
                // Active equals the whole clip, so the transform is all wind-up and HostLogic
                // moves on to Beam when its Duration ends.
                transformMove = new Move { steps = new[] { leap }, active = leap.length };
                revertMove = rig.Clips.ContainsKey("DevilRevert")
                    ? new Move { steps = new[] { StepFor("DevilRevert") }, active = 0f } : null;
                // The beam holds for the plugin's beam seconds while the clip crawls from
                // BeamSweepFrom to BeamSweepTo.
                beamMove = new Move { steps = new[] { StepFor("DevilBeam00") },
                    active = BeamSweepFrom, stretch = BeamSweepTo - BeamSweepFrom,
                    slow = windup,
                    hold = Plugin.BeamSeconds.Value };
                tauntMoves = new Move[TauntClips.Length + 1];
                for (int k = 0; k < TauntClips.Length; k++)
                {
                    var clip = StepFor(TauntClips[k], 0f);
                    // The start is cut into the clip's length so the step ends where the clip
                    // ends.
                    clip.start = Mathf.Min(TauntStarts[k], clip.length * 0.5f);
                    clip.length -= clip.start;
                    tauntMoves[k] = new Move { steps = new[] { clip } };
                }
                // The turn: TauntStand again, backwards, with the still end held
                var back = StepFor("TauntStand", 0f);
                // The first stretch of TauntStand, at most 1.58 s, played backwards.
                back.start = 0f; back.length = Mathf.Min(1.5833334f, back.length); back.reverse = true;
                // Active sits at the very end, so the hold of 1 s freezes on clip time 0 before
                // Duration ends.
                tauntMoves[GiveUpTaunt] = new Move { steps = new[] { back }, active = back.length, hold = 1f };
                // A short wind-up before the grab's active frame, slowed like the other attacks.
                grabMove = new Move { steps = new[] { StepFor("ThrowGrab") }, active = 0.2f, slow = windup };
                throwMove = new Move { steps = new[] { StepFor("ThrowR", 0f) } };
                // With a Death clip the knockdown and death play back to back and then hold;
                // without one, the knockdown holds from 0.82 s. HostLogic despawns him once the
                // Duration has passed.
                deathMove = rig.Clips.ContainsKey("Death")
                    ? new Move { steps = new[] { StepFor("Knockdown", 0f), StepFor("Death", 0f) },
                                 active = StepFor("Knockdown", 0f).length + StepFor("Death", 0f).length, hold = DeathHold }
                    : new Move { steps = new[] { StepFor("Knockdown", 0f) }, active = 0.82f, hold = DeathHold };
                footMoves = new Move[FootClips.Length];
                for (int k = 0; k < FootClips.Length; k++)
                    footMoves[k] = new Move { steps = new[] { StepFor(FootClips[k]) } };
                // The crouch dash kind plays its two clips in the same order as the launcher's
                // first step.
                if (HasCrouchDash)
                    footMoves[KindCrouchDash] = new Move { steps = new[] { StepFor("CrouchDash_tsshoryu"), StepFor("CrouchDash") } };
                // The launcher alone: the hit comes 0.1833 s into the strike clip, for use when he
                // is already crouch dashing.
                ewgfNoDash = new Move { steps = new[] { StepFor("EWGF_shoryu_S") },
                                        active = 0.18333334f, slow = windup };
                // Each combo's active frame is its first hit, and the plugin's combo travel
                // setting scales its root motion.
                for (int k = 0; k < ComboClips.Length; k++)
                    comboMoves[k] = new Move { steps = new[] { StepFor(ComboClips[k], Plugin.ComboTravel.Value) },
                                               active = HitTime(k, 0), slow = windup };
            }
            switch (s) {
                // Every timeline state looks its move up here; any other state returns null and
                // Animate falls back to the plain clips.
                case State.Combo: return comboMoves[Mathf.Clamp(variant, 0, 1)];
                case State.Taunt: return tauntMoves[Mathf.Clamp(variant & 3, 0, tauntMoves.Length - 1)];
                case State.Footsies: return footMoves[FootKind];
                case State.Grab: return grabMove;
                case State.Throw: return throwMove;
                case State.Dead: return deathMove;
                case State.Sweep: return sweepMove;
                case State.Ewgf: return variant == 1 ? ewgfNoDash : ewgfMove;
                case State.Transform: return transformMove;
                case State.Revert: return revertMove;
                case State.Beam: return beamMove;
                default: return null;
            }
        }

        /// <summary>
        /// On clients Kazuya_StateRPC moves stateStart back by the host's elapsed time, so this
        /// reads about the same on every machine.
        /// </summary>
        float Elapsed => Time.time - stateStart;

        static bool Alive(PlayerAvatar p)
        {
            return p != null && !p.isDisabled && !p.deadSet;
        }

        // Players on the director's no-vision list are never picked up
        static bool Noticeable(PlayerAvatar p)
        {
            // With no director or no list, everyone alive counts as noticeable, and so does a
            // player with an empty steam ID.
            if (!Alive(p)) return false;
            var director = EnemyDirector.instance;
            return director == null || director.debugNoVision == null
                || string.IsNullOrEmpty(p.steamID) || !director.debugNoVision.Contains(p.steamID);
        }

        public void OnVision()            // fires on the master only
        {
            // Runs only when EnemyVision fires; a despawning enemy ignores what it sees.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || enemy.CurrentState == EnemyState.Despawn) return;
            var p = enemy.Vision ? enemy.Vision.onVisionTriggeredPlayer : null;
            if (!Noticeable(p) || Ignoring(p)) return;
            // In the passive states seeing someone starts a chase at once.
            if (state == State.Idle || state == State.Roam || state == State.Investigate || state == State.Leave)
            {
                target = p; Saw(p);
                Plugin.Log.LogInfo($"[Kazuya] Spotted {p.playerName}.");
                Set(State.Chase);
            }
            else if (p == target || !Noticeable(target))
            {
                target = p; Saw(p);
            }
        }

        public void OnInvestigate()       // sound / photo, master only
        {
            // Only the passive states react to a noise, so a chase or attack is never cut short by
            // it.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || investigate == null) return;
            if (state != State.Idle && state != State.Roam && state != State.Investigate) return;
            // Points more than 3 m from the navmesh are ignored.
            if (NavMesh.SamplePosition(investigate.onInvestigateTriggeredPosition, out var hit, 3f, NavMesh.AllAreas))
            {
                destination = hit.position;
                // Forced, so a second noise during Investigate restarts the state with a new 10 s
                // timer.
                Set(State.Investigate, true);
            }
        }

        void Saw(PlayerAvatar p) { lastSeen = Time.time; lastSeenAt = p.transform.position; }

        public void HurtBy(PlayerAvatar p)
        {
            // Only records who hurt him and when; RetargetOnHurt acts on it in the next host tick.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || p == null || state == State.Dead) return;
            hurtBy = p; hurtAt = Time.time;
        }

        // Whoever hurts him becomes his target, kept for at most a few seconds,
        // and switching targets is throttled.
        void RetargetOnHurt()
        {
            // A hurt older than 3 s, or from someone no longer noticeable, is dropped.
            if (hurtBy == null) return;
            if (Time.time - hurtAt > 3f || !Noticeable(hurtBy)) { hurtBy = null; return; }
            if (hurtBy == target)
            {
                // Already after them: just refresh sight and the chase clock
                Saw(hurtBy); chaseSince = Time.time; hurtBy = null; return;
            }
            // Switching only happens from these states, never in the middle of an attack, a beam
            // or a give-up taunt.
            bool idle = state == State.Idle || state == State.Roam || state == State.Investigate
                        || state == State.Chase || state == State.Footsies || state == State.Recover
                        || (state == State.Taunt && !givingUp);
            // The pending hurt stays stored, so a switch blocked by the cooldown can still happen
            // once it ends, as long as it is within the 3 s window.
            if (!idle || Time.time < switchReadyAt) return;
            Plugin.Log.LogInfo($"[Kazuya] {hurtBy.playerName} hurt him: now after them" +
                               (target != null ? $" (was {target.playerName})" : "") + ".");
            target = hurtBy; chaseTarget = null; Saw(target);
            if (ignored == target) ignored = null;
            switchReadyAt = Time.time + SwitchCooldown; hurtBy = null;
            // When already chasing, the chase is not restarted; from any other state it is entered
            // afresh.
            Set(State.Chase, state != State.Chase);
        }

        void Look()                       // LOS refreshed five times a second
        {
            // One line-of-sight test every 0.2 s.
            if ((sightTick -= Time.deltaTime) > 0f) return;
            sightTick = 0.2f;
            if (!Noticeable(target)) return;
            // Casts from the head to the player's vision point, or 1.2 m above their feet; a clear
            // line counts as seeing them.
            if (!Blocked(Eye(), target.PlayerVisionTarget ? target.PlayerVisionTarget.VisionTransform.position
                                                          : target.transform.position + Vector3.up * 1.2f, target))
                Saw(target);
        }

        // He is climbing when his follow target rises above its level height:
        // gravity is then switched off on the rigidbody so it can go up the step.
        void StairAssist()
        {
            // Needs the floor height from PlaceModel, so it does nothing until a floor has been
            // found, and nothing while he is stunned.
            var r = enemy.Rigidbody;
            if (r == null || r.followTarget == null || float.IsNaN(planted) || enemy.IsStunned())
            { climbing = false; return; }
            float t = r.followTarget.position.y - planted;
            if (float.IsNaN(followBase)) followBase = t;
            float rise = t - followBase;
            // Example: the follow target sits 0.03 m above its usual height, so the base eases
            // toward it; a step that lifts it 0.15 m is more than 0.1 m and switches gravity off
            // for 0.2 s.
            if (Mathf.Abs(rise) < 0.05f)        // followTarget wobbles up to a few cm
                followBase = Mathf.Lerp(followBase, t, Time.deltaTime * 2f);
            bool now = rise > 0.1f;
            // Renewed every tick while climbing, so gravity returns within 0.2 s of reaching the
            // top.
            if (now) r.OverrideFollowPositionGravityDisable(0.2f);
            climbing = now;
        }

        void HostLogic()
        {
            // Dead overrides everything: he stops moving, and once the death timeline is over he
            // is despawned once.
            if (state == State.Dead)
            {
                enemy.NavMeshAgent.Stop(0.2f);
                if (!deathDespawned && Elapsed >= MoveFor(State.Dead).Duration)
                { deathDespawned = true; enemy.EnemyParent.Despawn(); }
                return;
            }
            // Stun and despawn take over from any other state before the state logic runs.
            if (enemy.IsStunned())
            {
                // Going into stun cancels the beam telegraph, a pending taunt and a give-up.
                if (state != State.Stun) { EndBeam(); tauntAfter = false; givingUp = false; }
                Set(State.Stun);
            }
            else if (enemy.CurrentState == EnemyState.Despawn && state != State.Despawn)
            { EndBeam(); Set(State.Despawn); }

            // The cooldowns keep running whatever state he is in.
            beamCooldown -= Time.deltaTime;
            attackCooldown -= Time.deltaTime;
            RetargetOnHurt();
            StairAssist();
            // Sight is only checked while he has a target and is neither spawning nor despawning.
            if (target != null && state != State.Despawn && state != State.Spawn) Look();
            var agent = enemy.NavMeshAgent;

            switch (state)
            {
                case State.Spawn:
                    // Waits 2 s after spawning before idling.
                    if (Impulse()) timer = 2f;
                    if ((timer -= Time.deltaTime) <= 0) Set(State.Idle);
                    break;

                case State.Idle:
                    // Stands for 2 to 6 s; while the game's spawn idle pause holds, the countdown
                    // and the forced leave check both wait.
                    if (Impulse()) { timer = UnityEngine.Random.Range(2f, 6f); StopMoving(); }
                    if (!SemiFunc.EnemySpawnIdlePause())
                    {
                        if ((timer -= Time.deltaTime) <= 0) Set(State.Roam);
                        if (SemiFunc.EnemyForceLeave(enemy)) Set(State.Leave);
                    }
                    break;

                case State.Roam:
                    // Moves the agent to the body's position first so the new path starts where he
                    // actually stands.
                    if (Impulse()) { timer = 12f; agent.ResetPath(); agent.Warp(enemy.Rigidbody.transform.position, false);
                        var away = Feet() - walkAwayFrom; away.y = 0f;
                        // After turning his back on someone he walks off the other way
                        if (walkAway && away.sqrMagnitude > 0.01f
                            && NavMesh.SamplePosition(Feet() + away.normalized * 10f, out var m, 4f, NavMesh.AllAreas))
                        { destination = m.position; Plugin.Log.LogInfo("[Kazuya] Walking off, away from them."); }
                        else if (!PickRoamPoint(out destination)) { walkAway = false; Set(State.Idle); break; }
                        // The walk-away lasts only one roam; after that he roams normally.
                        walkAway = false; }
                    Walk(destination, WalkSpeed);
                    // While stuck for more than 1 s the timer runs down twice as fast.
                    if (enemy.Rigidbody.notMovingTimer > 1f) timer -= Time.deltaTime;
                    // Ends on arrival within 1.5 m or when the timer runs out.
                    if ((timer -= Time.deltaTime) <= 0 || Vector3.Distance(transform.position, destination) < 1.5f)
                        Set(State.Idle);
                    if (SemiFunc.EnemyForceLeave(enemy)) Set(State.Leave);
                    break;

                case State.Investigate:
                    // Gives up on the noise after 10 s, sooner when stuck.
                    if (Impulse()) timer = 10f;
                    Walk(destination, WalkSpeed);
                    if (enemy.Rigidbody.notMovingTimer > 1f) timer -= Time.deltaTime;
                    if ((timer -= Time.deltaTime) <= 0 || Vector3.Distance(transform.position, destination) < 1.5f)
                        Set(State.Idle);
                    if (SemiFunc.EnemyForceLeave(enemy)) Set(State.Leave);
                    break;

                case State.Chase:
                    // The chase logic runs every tick; timer is not used here.
                    if (Impulse()) { timer = 0f; }
                    ChaseLogic();
                    break;

                case State.Sweep:
                    // demonHit starts again at the first of the three demon hits.
                    if (Impulse()) { BeginAttack(); demonHit = 0; }
                    DemonLogic();
                    break;

                case State.Ewgf:
                    if (Impulse()) BeginAttack();
                    AttackLogic();
                    break;

                case State.Transform:
                    if (Impulse()) { BeginAttack(); Plugin.Log.LogInfo("[Kazuya] Devil transform."); }
                    // Turns toward the target only; the beam aims once it starts
                    Aim(true);
                    // The leap's own root motion carries him along attackDir, which Aim keeps
                    // turning toward the target.
                    TravelLogic(MoveFor(State.Transform));
                    if (Elapsed >= MoveFor(State.Transform).Duration) Set(State.Beam);
                    break;

                case State.Beam:
                    // aimSend starts at 0 so the first tracking frame sends the aim at once.
                    if (Impulse()) { BeginAttack(); aimSend = 0f; }
                    BeamLogic();
                    break;

                case State.Revert:
                    if (Impulse())
                    {
                        StopMoving();
                        timer = revertMove != null ? revertMove.Duration : 0.6f;
                        // The next beam is counted from the end of this one.
                        beamCooldown = Plugin.BeamCooldown.Value;   // from the return, not the cast
                    }
                    agent.Stop(0.2f);
                    // Revert normally returns to a chase or to idle; after a give-up beam it goes
                    // into the back-turn taunt when TauntStand exists.
                    if ((timer -= Time.deltaTime) <= 0) { if (givingUp && rig != null && rig.Clips.ContainsKey("TauntStand")) StartGiveUpTaunt(); else { givingUp = false; Set(Noticeable(target) ? State.Chase : State.Idle); } }
                    break;

                case State.Recover:     // a short pause after an attack
                    // A 0.35 s pause after every attack, standing still.
                    if (Impulse()) { StopMoving(); timer = 0.35f; }
                    agent.Stop(0.2f);
                    if ((timer -= Time.deltaTime) <= 0)
                    {
                        // Having launched someone, he taunts before going on
                        if (tauntAfter && Noticeable(target) && rig != null && rig.Clips.ContainsKey(TauntClips[0]))
                        {
                            tauntAfter = false;
                            // Picks one of the three taunt clips at random and puts a random line
                            // from 0 to 63 in the bits above them.
                            variant = UnityEngine.Random.Range(0, TauntClips.Length)
                                      | (UnityEngine.Random.Range(0, 64) << 2);
                            Plugin.Log.LogInfo("[Kazuya] Launched someone: taunting.");
                            Set(State.Taunt);
                        }
                        else { tauntAfter = false; Set(Noticeable(target) ? State.Chase : State.Idle); }
                    }
                    break;

                case State.Stun:
                    if (Impulse()) StopMoving();
                    if (!enemy.IsStunned()) Set(State.Getup);
                    break;

                case State.Getup:
                    // Waits for the length of the Getup clip, or 1 s when the rig lacks it.
                    if (Impulse()) { StopMoving(); timer = ClipLength("Getup", 1f); }
                    agent.Stop(0.2f);
                    // A lost target sends him back to idle instead of a chase.
                    if ((timer -= Time.deltaTime) <= 0) Set(Noticeable(target) ? State.Chase : State.Idle);
                    break;

                case State.Leave:
                    if (Impulse())
                    {
                        timer = 6f;
                        // Prefers a level point 30 to 50 m from the players and otherwise takes
                        // the one furthest from them, then moves up to 3 m at random and snaps to
                        // the navmesh within 5 m.
                        var point = SemiFunc.LevelPointGetPlayerDistance(transform.position, 30f, 50f, false);
                        if (!point) point = SemiFunc.LevelPointGetFurthestFromPlayer(transform.position, 5f);
                        if (point && NavMesh.SamplePosition(point.transform.position + UnityEngine.Random.insideUnitSphere * 3f, out var hit, 5f, NavMesh.AllAreas))
                            destination = hit.position;
                        else { Set(State.Idle); break; }
                        // Clears the target so sight events during the walk start a new chase.
                        SemiFunc.EnemyLeaveStart(enemy);
                        target = null;
                    }
                    Walk(destination, RunSpeed * 0.7f);
                    // The timer only runs down while he has been stuck for more than 2 s, so a
                    // clear walk ends only on arrival.
                    if (enemy.Rigidbody.notMovingTimer > 2f) timer -= Time.deltaTime;
                    if (Vector3.Distance(transform.position, destination) < 1.5f || timer <= 0)
                        Set(State.Idle);
                    break;

                case State.Taunt:       // stands still facing the player
                    if (Impulse())
                    {
                        StopMoving();
                        var clipped = MoveFor(State.Taunt);
                        Plugin.Log.LogInfo($"[Kazuya] Taunting ({TauntName}, clip {clipped.steps[0].clip} {clipped.steps[0].length:0.00} s{(clipped.steps[0].reverse ? " backwards" : "")}, lasts {clipped.Duration:0.00} s, line {variant >> 2}).");
                    }
                    agent.Stop(0.1f);
                    // Turns to face the target for the whole taunt while standing still.
                    if (Noticeable(target))
                    {
                        var d = target.transform.position - Feet(); d.y = 0f;
                        if (d.sqrMagnitude > 0.01f) rotationTarget = Quaternion.LookRotation(d);
                    }
                    if (Elapsed >= MoveFor(State.Taunt).Duration)
                    {
                        Plugin.Log.LogInfo($"[Kazuya] Taunt {TauntName} done after {Elapsed:0.00} s.");
                        // After the back-turn he ignores this player for the plugin's ignore time
                        // and roams away from where they stood.
                        if (givingUp) { givingUp = false; ignored = target; ignoredUntil = Time.time + Plugin.ChaseIgnoreSeconds.Value;
                            Plugin.Log.LogInfo($"[Kazuya] Turned his back on {(target ? target.playerName : "them")}: roaming, ignoring them for {Plugin.ChaseIgnoreSeconds.Value:0} s.");
                            // He walks the other way instead of staying under them
                            if (target) { walkAwayFrom = target.transform.position; walkAway = true; }
                            target = null; chaseTarget = null; Set(State.Roam); }
                        else Set(Noticeable(target) ? State.Chase : State.Idle);
                    }
                    break;

                case State.Footsies:
                    FootsiesLogic();
                    break;

                case State.Grab:
                {
                    // The lunge closes the gap to 0.8 m, up to 1.6 m, times scale. Example at
                    // scale 1: a target 2.0 m away gives a 1.2 m lunge.
                    if (Impulse()) { BeginAttack(); throwVictim = null; lungeDone = 0f;
                        lunge = target != null ? Mathf.Clamp(Flat(Feet(), target.transform.position) - 0.8f * scale, 0f, 1.6f * scale) : 0f; }
                    GrabLogic();
                    break;
                }

                case State.Throw:
                {
                    // throwSlammed is reset so the slam damage happens once per throw.
                    if (Impulse()) { StopMoving(); throwSlammed = false; }
                    ThrowLogic();
                    break;
                }

                case State.Combo:
                    // comboAt -1 and no victim mean the opener has not landed yet.
                    if (Impulse()) { BeginAttack(); comboVictim = null; comboHit = 0; comboAt = -1f; }
                    ComboLogic();
                    break;

                case State.Despawn:
                    // Stops, drops the target and despawns through the parent on the first tick.
                    if (Impulse()) { StopMoving(); target = null; enemy.EnemyParent.Despawn(); }
                    break;
            }
            // Runs every tick after the states have set their facing.
            RotationLogic();
        }

        void ChaseLogic()
        {
            // A dead, disabled or unnoticeable target ends the chase right away.
            if (!Noticeable(target))
            {
                target = null; Plugin.Log.LogInfo("[Kazuya] Lost his target."); Set(State.Idle); return;
            }
            // The give-up clock restarts for each new target; landing a hit in Caught or a hurt
            // from the target refreshes it too.
            if (target != chaseTarget) { chaseTarget = target; chaseSince = Time.time; }

            // Seconds since he went after this player without landing a hit
            if (Time.time - chaseSince > Plugin.ChaseGiveUpSeconds.Value)
            {
                // Not having landed a hit for the plugin's give-up time makes him leave this
                // player.
                givingUp = true;
                float far = Flat(Feet(), target.transform.position);
                // The parting beam needs the beam cooldown to be over, a distance from BeamMin to
                // the smaller of 20 m and the beam range, and the target seen in the last 0.5 s.
                bool beam = beamCooldown <= 0f && far >= BeamMin && far <= Mathf.Min(20f, Plugin.BeamRange.Value)
                            && Time.time - lastSeen < 0.5f;
                Plugin.Log.LogInfo($"[Kazuya] Giving up on {target.playerName} after {Plugin.ChaseGiveUpSeconds.Value:0} s without a hit ({far:0.0} m){(beam ? ": one Devil Beam first" : "")}.");
                // A Devil Beam first if they are far off and he has one ready, otherwise
                // turn away with a laugh
                if (beam) Set(State.Transform);
                else StartGiveUpTaunt();
                // The give-up path ends here, whichever way it went.
                return;
            }
            // A crawling player close by stays in his mind even out of sight
            if (Hiding(target) && Flat(Feet(), target.transform.position) < 8f) Saw(target);
            // Six seconds without sight hands the chase to Investigate at the last seen spot,
            // snapped to the navmesh within 3 m.
            if (Time.time - lastSeen > 6f)
            {
                Plugin.Log.LogInfo("[Kazuya] Out of sight; checking where he last saw them.");
                destination = NavMesh.SamplePosition(lastSeenAt, out var hit, 3f, NavMesh.AllAreas) ? hit.position : lastSeenAt;
                target = null; Set(State.Investigate); return;
            }
            var me = Feet(); var pt = target.transform.position; float d = Flat(me, pt);
            // Seen in the last 0.5 s; most attacks need this so he does not attack a memory.
            bool close = Time.time - lastSeen < 0.5f;

            // Hiding: right on top of them he sweeps; otherwise he walks up and stays there
            if (Hiding(target))
            {
                // A hiding player within 2 m times scale gets the low sweep; otherwise he walks up
                // and stands within 0.6 m.
                if (attackCooldown <= 0f && d < 2f * scale) { Set(State.Sweep); return; }
                // Uses the player's last navmesh position, snapped within 2 m when possible.
                var nm = NavMesh.SamplePosition(target.LastNavmeshPosition, out var h, 2f, NavMesh.AllAreas)
                    ? h.position : target.LastNavmeshPosition;
                if (Flat(me, nm) > 0.6f) Walk(nm, WalkSpeed);
                else enemy.NavMeshAgent.Stop(0.2f);
                return;
            }

            // Footsies: close range spacing with walks, backdash, crouch dash and
            // sidesteps (see NextFootsie)
            footsiesCooldown -= Time.deltaTime;
            // Rolled at most every 5 s, whether the roll succeeds or not, and only within 4.5 m on
            // about the same level.
            if (footsiesCooldown <= 0 && attackCooldown <= 0 && close && d <= 4.5f && Mathf.Abs(pt.y - me.y) < 1.5f
                && HasFootsies)
            {
                footsiesCooldown = 5f;
                float roll = UnityEngine.Random.value;
                bool go = roll < Plugin.FootsiesChance.Value;
                Plugin.Log.LogInfo($"[Kazuya] Footsies roll: {roll:0.00} at {d:0.0} m -> {(go ? "yes" : "no")}.");
                if (go)
                {
                    // The footsies length is random between the plugin's minimum and maximum, with
                    // the maximum raised to the minimum if set lower.
                    float lo = Plugin.FootsiesMin.Value, hi = Mathf.Max(lo, Plugin.FootsiesMax.Value);
                    footsiesEnd = Time.time + UnityEngine.Random.Range(lo, hi);
                    footDashes = 0;
                    Plugin.Log.LogInfo($"[Kazuya] Footsies with {target.playerName} for {footsiesEnd - Time.time:0.0} s ({d:0.0} m).");
                    NextFootsie(d); return;
                }
            }
            // Within CloseRange, on the same level, and seen just now: he attacks.
            if (attackCooldown <= 0 && d < CloseRange && Mathf.Abs(pt.y - me.y) < 1.5f && close)
            { CloseAttack(); return; }

            // In the gap between walking range and beam range he sometimes
            // dashes in before attacking
            if (close && attackCooldown <= 0 && d >= CloseRange && d <= 5.5f
                && Mathf.Abs(pt.y - me.y) < 1f && HasFootsies && Time.time >= approachReadyAt)
            {
                // The approach is rolled every 0.6 to 1.4 s and goes ahead 60 percent of the time.
                approachReadyAt = Time.time + UnityEngine.Random.Range(0.6f, 1.4f);
                if (UnityEngine.Random.value < 0.6f)
                {
                    // The free footsies time ends now, so the dash is followed by an attack or one
                    // more dash-in and not by more footsies.
                    footsiesEnd = Time.time;       // dash, then CloseAttack decides
                    footDashes = 1;
                    // A dash-in that is refused because of the dash limit falls through to the
                    // other options this tick.
                    if (NextFootsie(d, dashIn: true))
                    { Plugin.Log.LogInfo($"[Kazuya] Approach: dashing in from {d:0.0} m."); return; }
                }
            }

            // A break in dashing ends a string of dashes
            if (Time.time > dashReadyAt + 1f) dashStreak = 0;

            // The beam needs the cooldown over, the target seen just now, a distance from BeamMin
            // to the beam range, and less than 3 m of height difference.
            if (beamCooldown <= 0 && close && d >= BeamMin && d <= Plugin.BeamRange.Value && Mathf.Abs(pt.y - me.y) < 3f)
            { Set(State.Transform); return; }

            // The cooldown only runs down on ticks that get this far. Once it is over a taunt is
            // rolled between 4 and 12 m, and the cooldown restarts whether or not he taunts.
            if ((tauntCooldown -= Time.deltaTime) <= 0 && close && d >= 4f && d <= 12f
                && rig != null && rig.Clips.ContainsKey(TauntClips[0]))
            {
                // The next roll comes after the plugin's taunt cooldown plus up to 10 s.
                tauntCooldown = UnityEngine.Random.Range(Plugin.TauntCooldown.Value, Plugin.TauntCooldown.Value + 10f);
                if (UnityEngine.Random.value < Plugin.TauntChance.Value)
                { variant = UnityEngine.Random.Range(0, TauntClips.Length) | (UnityEngine.Random.Range(0, 64) << 2); Set(State.Taunt); return; }
            }
            Walk(pt, d > 5f ? RunSpeed : WalkSpeed);
        }

        void CloseAttack(int mode = 0)
        {
            // Without a target the distance is 99, so no range test passes.
            float d = target != null ? Flat(Feet(), target.transform.position) : 99f;
            float roll = UnityEngine.Random.value;
            // Any attack ends the current string of dashes.
            dashStreak = 0;
            // Mode 1 (a crouch dash follow-up) always gives the launcher without its crouch dash,
            // since the dash has already played.
            if (mode == KindDash)   // crouch dash off footsies: EWGF at ground level
            {
                Plugin.Log.LogInfo($"[Kazuya] Crouch dash -> EWGF at {d:0.0} m.");
                variant = 1; Set(State.Ewgf); return;
            }
            bool combo = rig != null && rig.Clips.ContainsKey("TenHitA");
            if (mode == KindCrouchDash)     // on top of someone after a crouch dash
            {
                // After a crouch dash a throw ready to go is taken every time when there is no
                // combo, and 40 percent of the time when there is.
                if (HasThrow && target != null && Time.time >= throwReadyAt && (!combo || UnityEngine.Random.value < 0.4f))
                {
                    throwReadyAt = Time.time + Plugin.ThrowCooldown.Value;
                    Plugin.Log.LogInfo($"[Kazuya] Crouch dash -> throw at {d:0.0} m (next throw in {Plugin.ThrowCooldown.Value:0} s).");
                    Set(State.Grab); return;
                }
                // The B string is chosen half the time when its clip exists.
                if (combo)
                {
                    variant = rig.Clips.ContainsKey("TenHitB") && UnityEngine.Random.value < 0.5f ? 1 : 0;
                    Plugin.Log.LogInfo($"[Kazuya] Crouch dash -> 10 Hit Combo {(variant == 1 ? "B" : "A")} at {d:0.0} m.");
                }
                else { Plugin.Log.LogInfo($"[Kazuya] Crouch dash -> EWGF at {d:0.0} m (no throw / combo ready)."); variant = 1; }
                // Without a combo clip the fallback is the ground-level launcher, variant 1.
                Set(combo ? State.Combo : State.Ewgf); return;
            }
            // Throw first when in range, or by chance; only when off cooldown,
            // otherwise the combo/EWGF roll below decides
            if (HasThrow && target != null && (d < Plugin.ThrowRange.Value * scale || roll < Plugin.ThrowChance.Value))
            {
                // A throw on cooldown falls through to a fresh roll between the combo and the
                // launcher.
                if (Time.time >= throwReadyAt)
                {
                    throwReadyAt = Time.time + Plugin.ThrowCooldown.Value;
                    Plugin.Log.LogInfo($"[Kazuya] Close attack at {d:0.0} m: throw (next throw in {Plugin.ThrowCooldown.Value:0} s).");
                    Set(State.Grab); return;
                }
                Plugin.Log.LogInfo($"[Kazuya] Throw on cooldown ({throwReadyAt - Time.time:0.0} s left): launcher instead.");
            }
            // A new roll so the throw roll does not skew the combo chance.
            roll = UnityEngine.Random.value;
            Plugin.Log.LogInfo($"[Kazuya] Close attack at {d:0.0} m: {(combo && roll < Plugin.ComboChance.Value ? "10 Hit Combo" : "EWGF")}.");
            if (combo && roll < Plugin.ComboChance.Value)
            { variant = rig.Clips.ContainsKey("TenHitB") && UnityEngine.Random.value < 0.5f ? 1 : 0; Set(State.Combo); return; }
            // The normal launcher with its crouch dash.
            variant = 0; Set(State.Ewgf);
        }

        // Picks a footsies move by distance: close in he mostly backs off, far out
        // he mostly dashes in, sidesteps fill the rest.
        bool NextFootsie(float d, bool dashIn = false)
        {
            // Close in (under 2.6 m): 45 percent backdash, 10 dash, 22.5 each sidestep. Far out
            // (over 3.8 m): 40 dash, 20 backdash, 20 each sidestep. In between: 30 backdash, 15
            // dash, 27.5 each sidestep.
            int f;
            float roll = UnityEngine.Random.value;
            // A committed approach always asks for a dash, subject to the dash limit below.
            if (dashIn) f = KindDash;       // committing: always dash in
            else if (d < 2.6f) f = roll < 0.45f ? KindBack : roll < 0.55f ? KindDash : roll < 0.775f ? 2 : 3;
            else if (d > 3.8f) f = roll < 0.4f ? KindDash : roll < 0.6f ? KindBack : roll < 0.8f ? 2 : 3;
            else f = roll < 0.3f ? KindBack : roll < 0.45f ? KindDash : roll < 0.725f ? 2 : 3;
            // At most two dashes in a row
            if (f == KindDash)
            {
                // No dash after two in a row, or before dashReadyAt; a committed dash-in then
                // gives up and the caller carries on.
                if (dashStreak >= 2 || Time.time < dashReadyAt)
                {
                    if (dashIn) return false;
                    // A refused dash becomes a backdash 35 percent of the time and otherwise a
                    // sidestep to either side with equal chance.
                    f = UnityEngine.Random.value < 0.35f ? KindBack : UnityEngine.Random.value < 0.5f ? 2 : 3;
                }
                else if (HasCrouchDash && UnityEngine.Random.value < 0.4f) f = KindCrouchDash;
            }
            bool dash = f == KindDash || f == KindCrouchDash;
            // The serial goes up by one on every move and wraps at 16 bits.
            footSerial = (footSerial + 1) & 0xFFFF;
            variant = f | (footSerial << 3);

            // The next dash waits for this dash's Duration plus RevertFlash seconds.
            if (dash) { dashStreak++; dashReadyAt = Time.time + MoveFor(State.Footsies).Duration + RevertFlash; }
            else dashStreak = 0;
            Plugin.Log.LogInfo($"[Kazuya] Footsies: {FootNames[f]}{(dashIn ? " (committing)" : "")} at {d:0.0} m{(dash ? $" (dash {dashStreak} in a row)" : "")}.");
            // Forced, so a footsies move can follow another footsies move and still restart the
            // timeline.
            Set(State.Footsies, force: true);
            return true;
        }

        // After a crouch dash: EWGF or a close attack when in reach, otherwise a
        // feint (backdash or nothing).
        bool CrouchDashFollowUp(float d)
        {
            // Within 2.5 m with the attack ready: 50 percent ground launcher, 20 percent throw or
            // combo, 15 backdash, 15 nothing. Otherwise: 85 percent backdash, 15 nothing.
            float roll = UnityEngine.Random.value;
            bool here = d < 2.5f && attackCooldown <= 0;
            if (here && roll < 0.5f) { CloseAttack(KindDash); return true; }
            if (here && roll < 0.7f) { CloseAttack(KindCrouchDash); return true; }
            if (roll < 0.85f)       // a feint after the wind-up: back away
            {
                Plugin.Log.LogInfo($"[Kazuya] Crouch dash -> feint: backdash ({d:0.0} m).");
                footsiesEnd = Mathf.Max(footsiesEnd, Time.time + 0.1f);
                // Bumps the serial the same way NextFootsie does, so the backdash shows as a new
                // move even right after another backdash.
                variant = KindBack | ((footSerial = (footSerial + 1) & 0xFFFF) << 3);
                dashStreak = 0;
                Set(State.Footsies, force: true);
                return true;
            }
            Plugin.Log.LogInfo($"[Kazuya] Crouch dash -> feint: nothing ({d:0.0} m).");
            // The do-nothing feint holds attacks off for at least 0.5 s so he does not strike on
            // the next tick.
            attackCooldown = Mathf.Max(attackCooldown, 0.5f);
            Set(State.Chase);
            return true;
        }

        void FootsiesLogic()
        {
            // Each new move starts its travel count from zero, since a forced Set raises the
            // impulse again.
            if (Impulse()) { StopMoving(); footDone = Vector2.zero; }
            if (!Noticeable(target)) { Set(State.Chase); return; }
            enemy.NavMeshAgent.Stop(0.1f);
            var me = Feet(); var pt = target.transform.position;
            var toT = pt - me; toT.y = 0f;
            float d = toT.magnitude;
            var dir = d > 0.01f ? toT / d : transform.forward;
            rotationTarget = Quaternion.LookRotation(dir);
            focus = pt;

            var mv = MoveFor(State.Footsies);
            // Lets the body follow the agent's steps at up to 12 m/s times scale.
            enemy.Rigidbody.OverrideFollowPosition(0.2f, 12f * scale, -1f);
            // Scales the clip's sideways and forward root travel by scale and the plugin's
            // footsies step setting; the step is the part not yet applied.
            var moved = mv.Travelled2(mv.ClipTime(Elapsed)) * scale * Plugin.FootsiesStepScale.Value;
            var step = moved - footDone;
            // Cross(up, dir) is his right, so x moves him sideways and y toward the target.
            // footDone only advances when the agent accepts the move, so a blocked step is tried
            // again next frame.
            if (step.sqrMagnitude > 1e-8f &&
                enemy.NavMeshAgent.Move(Vector3.Cross(Vector3.up, dir) * step.x + dir * step.y))
                footDone = moved;

            // Breaks off when he has not seen the target for 1 s, the target is over 6 m away or
            // hiding, or there is more than 1.5 m of height between them.
            if (Time.time - lastSeen > 1f || d > 6f || Hiding(target)
                || Mathf.Abs(pt.y - me.y) > 1.5f) { Plugin.Log.LogInfo($"[Kazuya] Footsies broken off ({(d > 6f ? "target ran" : "lost sight / target hid")}); chasing."); Set(State.Chase); return; }

            // The next decision waits until the whole move has played.
            if (Elapsed < mv.Duration) return;      // this move still has distance to cover
            if (FootKind == KindCrouchDash && CrouchDashFollowUp(d)) return;
            // More free footsies while time is left and no dash-in has been used.
            if (Time.time < footsiesEnd && footDashes == 0) { NextFootsie(d); return; }
            // Footsies end in an attack when in range; otherwise he dashes in again, up to two
            // dash-ins within 5.5 m.
            if (d < CloseRange && attackCooldown <= 0)
            { Plugin.Log.LogInfo($"[Kazuya] Footsies over: commits at {d:0.0} m."); CloseAttack(); return; }
            // Still too far: dash the rest of the way in rather than walking at him
            if (footDashes < 2 && d < 5.5f && NextFootsie(d, dashIn: true)) { footDashes++; return; }
            // Reached after two dash-ins, from more than 5.5 m, or when a dash is refused.
            Set(State.Chase);
        }

        void BeginAttack()
        {
            // Clears the last attack's travel and hit flag and stops the path so only root motion
            // moves him.
            StopMoving(); struck = false; travelDone = 0f;
            attackStart = Feet();
            // The direction is fixed toward the target as the attack starts; with no target, or
            // one standing at his feet, he attacks straight ahead.
            var d = target != null ? target.transform.position - attackStart : transform.forward; d.y = 0f;
            attackDir = d.sqrMagnitude > 0.01f ? d.normalized : transform.forward;
            rotationTarget = Quaternion.LookRotation(attackDir);
            // The focus is put 3 m along the attack direction.
            focus = attackStart + attackDir * 3f;
            Plugin.Log.LogInfo($"[Kazuya] {state} at {(target != null ? target.playerName : "nobody")} ({(target != null ? Flat(attackStart, target.transform.position) : 0f):0.0} m).");
        }

        void AttackLogic()
        {
            var mv = MoveFor(state);
            enemy.NavMeshAgent.Stop(0.1f);
            TravelLogic(mv);
            float ct = mv.ClipTime(Elapsed);
            // The swing fires once, on the first frame the clip time reaches the active frame.
            if (!struck && ct >= mv.active) { struck = true; Swing(); }
            // The launcher leaves a 0.4 s attack cooldown and a short Recover pause.
            if (Elapsed >= mv.Duration) { attackCooldown = 0.4f; Set(State.Recover); }
        }

        // A crawling player counts as hiding when under something: the game's
        // look-under check, or anything solid right above them.
        bool Hiding(PlayerAvatar p)
        {
            // Only a noticeable player who is crawling and not tumbling can be hiding.
            if (!Noticeable(p) || !p.isCrawling || p.isTumbling) return false;
            if (SemiFunc.EnemyLookUnderCondition(enemy, 1f, 0.5f, p)) return true;
            // Also counts as hiding when anything solid lies within 1.3 m above a point 0.25 m
            // over the player's feet.
            var head = p.transform.position + Vector3.up * 0.25f;
            return Blocked(head, head + Vector3.up * 1.3f, p);
        }

        void GrabLogic()
        {
            var mv = MoveFor(State.Grab);
            enemy.NavMeshAgent.Stop(0.1f);
            TravelLogic(mv);
            // The lunge toward the target advances with the wind-up
            float moved = lunge * Mathf.Clamp01(mv.ClipTime(Elapsed) / Mathf.Max(0.01f, mv.active));
            // Example: a 1.2 m lunge with active 0.2 has covered 0.6 m at clip time 0.1. lungeDone
            // only advances when the agent accepts the move.
            if (moved - lungeDone > 0.0005f && enemy.NavMeshAgent.Move(attackDir * (moved - lungeDone))) lungeDone = moved;
            if (!struck && mv.ClipTime(Elapsed) >= mv.active) { struck = true; Swing(); }
            // Reached only if no catch turned the grab into a throw before the move ended.
            if (Elapsed >= mv.Duration) { Plugin.Log.LogInfo("[Kazuya] Throw whiffed."); attackCooldown = 0.6f; Set(State.Recover); }
        }

        void ThrowStart(PlayerAvatar p)
        {
            // Only the first catch during a grab counts; later reports are ignored.
            if (state != State.Grab || throwVictim != null) return;
            throwVictim = p;
            Plugin.Log.LogInfo($"[Kazuya] Grabbed {p.playerName}: throwing.");
            Set(State.Throw);
            // The victim's own machine holds them in his hand
            int victim = p.photonView.ViewID;
            // A single player or the host's own avatar is locked by a direct call, and anyone else
            // through an RPC to the owner of their avatar.
            if (!SemiFunc.IsMultiplayer() || p.isLocal) Kazuya_ThrowLockRPC(victim);
            else photonView.RPC("Kazuya_ThrowLockRPC", p.photonView.Owner, victim);
        }

        void ThrowLogic()
        {
            enemy.NavMeshAgent.Stop(0.1f);
            // The slam damage is dealt once, at ThrowSlamTime, if the victim is still alive.
            if (!throwSlammed && Elapsed >= ThrowSlamTime)
            {
                throwSlammed = true;
                if (Alive(throwVictim))
                {
                    int dmg = Plugin.ThrowDamage.Value;
                    throwVictim.playerHealth.HurtOther(dmg, Vector3.zero, false, SemiFunc.EnemyGetIndex(enemy), false);
                    Plugin.Log.LogInfo($"[Kazuya] Throw slammed {throwVictim.playerName} for {dmg}.");
                    // Kind 2 gives the heavy shake to the victim.
                    if (SemiFunc.IsMultiplayer()) photonView.RPC("Kazuya_HitRPC", RpcTarget.All, throwVictim.photonView.ViewID, 2);
                    else Kazuya_HitRPC(throwVictim.photonView.ViewID, 2);
                }
            }
            // A 0.8 s cooldown after the throw animation ends.
            if (Elapsed >= MoveFor(State.Throw).Duration) { throwVictim = null; attackCooldown = 0.8f; Set(State.Recover); }
        }

        /// <summary>
        /// A direct local call has no sender; a network call is only accepted from the master. It
        /// only locks when this machine's own avatar is the named victim and can tumble.
        /// </summary>
        [PunRPC]        // the victim takes control of their own throw
        public void Kazuya_ThrowLockRPC(int victim, PhotonMessageInfo info = default)
        {
            if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info)) return;
            var me = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
            if (me == null || me.photonView == null || me.photonView.ViewID != victim || !Alive(me) || me.tumble == null) return;
            // Starts the victim-side hold; FixedUpdate calls ThrowHold from the next physics step.
            thrown = true; thrownStart = Time.time;
            thrownRefresh = 0f;
            Plugin.Log.LogInfo("[Kazuya] Grabbed by Kazuya.");
        }

        void ThrowHold()
        {
            // Any return inside the try leaves stay false, and the finally then releases the
            // victim; only a full pass keeps holding.
            var me = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
            bool stay = false, slam = false;
            try
            {
                // The hold ends when the victim dies, loses the tumble body, or the enemy lacks a
                // right hand.
                if (me == null || !Alive(me) || me.tumble == null || me.tumble.rb == null || handR == null) return;
                // Still in Grab on this machine, the victim is kept for up to 0.5 s after the
                // lock; any other state lets go.
                if (state != State.Throw)
                { stay = state == State.Grab && Time.time - thrownStart < 0.5f; return; }
                // The hold never lasts more than 4 s.
                if (Time.time - thrownStart > 4f) return;       // safety net
                // From the slam time on, the release throws the victim down.
                if (Elapsed >= ThrowSlamTime) { slam = true; return; }
                stay = true;
                // Tumble is refreshed a few times a second, not every frame
                if ((thrownRefresh -= Time.fixedDeltaTime) <= 0f)
                { thrownRefresh = 0.3f;
                  // Every 0.3 s the tumble is asked for again and its override and enemy-hurt
                  // timers are set to 0.6 s, so they never run out while held.
                  if (!me.tumble.isTumbling) me.tumble.TumbleRequest(true, false);
                  me.tumble.TumbleOverrideTime(0.6f); me.tumble.OverrideEnemyHurt(0.6f); }
                // Held just under his right hand
                var rb = me.tumble.rb;
                // Zero gravity for 0.2 s, renewed every physics step, so the body does not sag.
                me.tumble.physGrabObject.OverrideZeroGravity(0.2f);
                // The hold point is 0.4 m times scale below the right hand.
                var holdAt = handR.position - Vector3.up * 0.4f * scale;
                // Speed toward it is 14 times the gap, at most 25 m/s: a 1 m gap gives 14 m/s.
                rb.linearVelocity = Vector3.ClampMagnitude((holdAt - rb.position) * 14f, 25f);
                rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, Vector3.zero, 0.2f);
            }
            finally { if (thrown && !stay) ReleaseThrow(me, slam); }
        }

        void ReleaseThrow(PlayerAvatar me, bool slam)
        {
            // Safe to reach more than once; only the first call after a lock does anything.
            if (!thrown) return;
            thrown = false;
            Plugin.Log.LogInfo(slam ? "[Kazuya] Thrown down." : "[Kazuya] Let go of the throw victim.");
            if (me == null || me.tumble == null || me.tumble.rb == null) return;
            if (slam && model)
            {
                // Slammed down, a little along his forward
                var f = model.forward; f.y = 0f;
                // Flattens his facing, or uses the transform's facing when the model points
                // straight up or down.
                f = f.sqrMagnitude > 0.001f ? f.normalized : transform.forward;
                me.tumble.TumbleOverrideTime(1.4f);
                // The slam sends the victim down at 12 m/s with 2 m/s forward and a random spin.
                me.tumble.rb.linearVelocity = Vector3.down * 12f + f * 2f;
                me.tumble.rb.angularVelocity = UnityEngine.Random.onUnitSphere * 5f;
            }
            else
            {
                me.tumble.TumbleOverrideTime(0.5f);     // plain set-down, just give tumble control back
            }
        }

        /// <summary>
        /// Only the abandoned player, and only until the ignore time runs out.
        /// </summary>
        bool Ignoring(PlayerAvatar p) { return p != null && p == ignored && Time.time < ignoredUntil; }

        /// <summary>
        /// The low two bits give the clip name; 3 is the back-turn.
        /// </summary>
        string TauntName => (variant & 3) == GiveUpTaunt ? "BackTurn" : TauntClips[Mathf.Clamp(variant & 3, 0, TauntClips.Length - 1)];

        /// <summary>
        /// The give-up kind 3 plus a random line from 0 to 63.
        /// </summary>
        void StartGiveUpTaunt() { variant = GiveUpTaunt | (UnityEngine.Random.Range(0, 64) << 2); Set(State.Taunt); }

        static int DemonHitDamage(bool last)
        {
            // The first two hits each deal a quarter of the setting, at least 1, and the last
            // deals the rest. Example: 20 gives 5, 5 and 10; 3 gives 1, 1 and 1.
            int total = Plugin.SweepDamage.Value, hit = Mathf.Max(1, total / 4);
            return last ? Mathf.Max(1, total - 2 * hit) : hit;
        }

        void DemonLogic()
        {
            // With the demon clip the strikes come from the hit frames; without it there is one
            // strike at the active frame.
            var mv = MoveFor(State.Sweep);
            enemy.NavMeshAgent.Stop(0.1f);
            TravelLogic(mv);
            float ct = mv.ClipTime(Elapsed);
            if (HasDemon)
            {
                // Three strikes; the last one is the final kick
                while (demonHit < DemonHitFrames.Length && ct >= DemonHitTime(demonHit))
                {
                    // The loop fires every hit frame crossed since the last tick, so a slow frame
                    // never skips a strike. The last one is kind 6, the earlier ones kind 1.
                    Swing(demonHit == DemonHitFrames.Length - 1 ? 6 : 1);
                    demonHit++;
                }
            }
            else if (!struck && ct >= mv.active) { struck = true; Swing(); }
            // A 0.4 s cooldown after the sweep.
            if (Elapsed >= mv.Duration) { attackCooldown = 0.4f; Set(State.Recover); }
        }

        void ComboLogic()
        {
            // Only the opener goes through Swing; once Caught reports it, the host deals the rest
            // by frame without further reach checks.
            var mv = MoveFor(State.Combo);
            enemy.NavMeshAgent.Stop(0.1f);
            TravelLogic(mv);
            float ct = mv.ClipTime(Elapsed);
            int n = ComboHitFrames[variant].Length;
            // comboHit jumps to 1 because ComboStart deals the opener's own damage.
            if (!struck && ct >= mv.active) { struck = true; comboHit = 1; Swing(); }
            // The victim's report has 0.35 s of clip time to arrive before the string is cut
            // short.
            if (struck && comboVictim == null)
            {
                // The opener missed: stop shortly after instead of playing the whole string
                if (ct > mv.active + 0.35f)
                {
                    Plugin.Log.LogInfo("[Kazuya] 10 Hit Combo opener whiffed.");
                    attackCooldown = 0.6f; Set(State.Recover);
                }
                return;
            }
            if (comboVictim != null)
            {
                // Deals every hit frame crossed since the last tick, skipping damage but still
                // counting hits once the victim is dead.
                while (comboHit < n && ct >= HitTime(variant, comboHit))
                {
                    if (Alive(comboVictim))
                    {
                        // HitDamage shares the total over the hits, so the whole string adds up to
                        // the combo damage setting.
                        int dmg = HitDamage(variant, comboHit);
                        comboVictim.playerHealth.HurtOther(dmg, Vector3.zero, false, SemiFunc.EnemyGetIndex(enemy), false);
                        Plugin.Log.LogInfo($"[Kazuya] 10 Hit Combo hit {comboHit + 1}/{n} on {comboVictim.playerName} for {dmg}.");
                        bool last = comboHit == n - 1;
                        // The last hit launches the victim, so he taunts after recovering.
                        if (last) tauntAfter = true;
                        // Kind 2 on the last hit gives the heavy shake, kind 1 the light one.
                        if (SemiFunc.IsMultiplayer()) photonView.RPC("Kazuya_HitRPC", RpcTarget.All, comboVictim.photonView.ViewID, last ? 2 : 1);
                        else Kazuya_HitRPC(comboVictim.photonView.ViewID, last ? 2 : 1);
                    }
                    comboHit++;
                }
            }
            // A 0.8 s cooldown after the whole string.
            if (Elapsed >= mv.Duration) { attackCooldown = 0.8f; Set(State.Recover); }
        }

        void ComboStart(PlayerAvatar p)
        {
            // Only the first catch during a combo starts the lock.
            if (state != State.Combo || comboVictim != null) return;
            comboVictim = p; comboAt = Time.time;
            int dmg = HitDamage(variant, 0);
            p.playerHealth.HurtOther(dmg, Vector3.zero, false, SemiFunc.EnemyGetIndex(enemy), false);
            Plugin.Log.LogInfo($"[Kazuya] 10 Hit Combo {(variant == 0 ? "A" : "B")} opener hit {p.playerName} for {dmg}: locking them in.");
            int victim = p.photonView.ViewID;
            // Locks the victim's own machine in the same way the throw does.
            if (!SemiFunc.IsMultiplayer() || p.isLocal) Kazuya_ComboLockRPC(victim, variant);
            else photonView.RPC("Kazuya_ComboLockRPC", p.photonView.Owner, victim, variant);
            // Kind 1 plays the opener's hit sound and the lighter shake everywhere.
            if (SemiFunc.IsMultiplayer()) photonView.RPC("Kazuya_HitRPC", RpcTarget.All, victim, 1);
            else Kazuya_HitRPC(victim, 1);
        }

        [PunRPC]        // the victim holds themselves in front of him for the rest of the combo
        public void Kazuya_ComboLockRPC(int victim, int combo, PhotonMessageInfo info = default)
        {
            // A direct local call has no sender; a network call is only accepted from the master,
            // and only the named victim locks.
            if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info)) return;
            var me = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
            if (me == null || me.photonView == null || me.photonView.ViewID != victim || !Alive(me) || me.tumble == null) return;
            locked = true;
            // The row is clamped so a bad combo value cannot index past the two tables.
            lockCombo = Mathf.Clamp(combo, 0, 1);
            lockHit = 1;
            lockStart = Time.time;
            lockRefresh = 0f;
            // The first hit starts with a half-metre lift that decays in FixedUpdate.
            pop = 0.5f;
            Plugin.Log.LogInfo("[Kazuya] Caught in the 10 Hit Combo.");
        }

        void FixedUpdate()
        {
            // The throw hold runs first, then the combo hold when locked.
            if (thrown) ThrowHold();
            if (!locked) return;
            var me = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
            bool stay = false;
            try
            {
                // As in ThrowHold, any early return releases the victim through the finally.
                if (me == null || !Alive(me) || me.tumble == null || me.tumble.rb == null || !model) return;
                // The victim is let go when the combo ends early or after 8 s at most.
                if (state != State.Combo || Time.time - lockStart > 8f) return;
                // Reads the synced combo timeline on the victim's own machine.
                float ct = MoveFor(State.Combo).ClipTime(Elapsed);
                int n = ComboHitFrames[lockCombo].Length;
                // Counts hit frames from the victim's clock; reaching the last hit launches them,
                // and every earlier hit gives a new pop.
                while (lockHit < n && ct >= HitTime(lockCombo, lockHit))
                {
                    lockHit++;
                    if (lockHit == n) { Release(me, true); return; }
                    pop = 0.45f;
                }
                stay = true;
                // Every 0.3 s the tumble is asked for again and its timers set to 0.6 s, the same
                // refresh as the throw.
                if ((lockRefresh -= Time.fixedDeltaTime) <= 0f)
                { lockRefresh = 0.3f;
                  if (!me.tumble.isTumbling) me.tumble.TumbleRequest(true, false);
                  me.tumble.TumbleOverrideTime(0.6f); me.tumble.OverrideEnemyHurt(0.6f); }
                // The pop decays at 1.2 m per second.
                pop = Mathf.MoveTowards(pop, 0f, Time.fixedDeltaTime * 1.2f);
                // Held in front of him at chest height
                var rb = me.tumble.rb;
                me.tumble.physGrabObject.OverrideZeroGravity(0.2f);
                var f = model.forward; f.y = 0f;
                f = f.sqrMagnitude > 0.001f ? f.normalized : transform.forward;
                // The hold point is 0.95 m in front of the model and 1 m above his floor height,
                // times scale, plus the pop.
                var hold = new Vector3(model.position.x, Feet().y, model.position.z) + f * 0.95f * scale + Vector3.up * (1f * scale + pop);
                // Speed toward it is 10 times the gap, at most 14 m/s.
                rb.linearVelocity = Vector3.ClampMagnitude((hold - rb.position) * 10f, 14f);
                rb.angularVelocity = Vector3.Lerp(rb.angularVelocity, Vector3.zero, 0.2f);
            }
            finally { if (locked && !stay) Release(me, false); }
        }

        void Release(PlayerAvatar me, bool launch)
        {
            // Safe to reach more than once; only the first call after a lock does anything.
            if (!locked) return;
            locked = false;
            Plugin.Log.LogInfo(launch ? "[Kazuya] 10 Hit Combo finished: launched." : "[Kazuya] Let go of the 10 Hit Combo victim.");
            if (me == null || me.tumble == null || me.tumble.rb == null) return;
            if (launch && model)
            {
                var f = model.forward; f.y = 0f;
                f = f.sqrMagnitude > 0.001f ? f.normalized : transform.forward;
                me.tumble.TumbleOverrideTime(1.6f);
                // The launch sends the victim 9 m/s forward and 5 m/s up with a random spin.
                me.tumble.rb.linearVelocity = f * 9f + Vector3.up * 5f;
                me.tumble.rb.angularVelocity = UnityEngine.Random.onUnitSphere * 6f;
            }
            else
            {
                me.tumble.TumbleOverrideTime(0.5f);
            }
        }

        // Walks the clip's own root motion along the attack direction
        void TravelLogic(Move mv)
        {
            // Reads how far the clip's root motion has gone at this point of the timeline and
            // applies only the part not yet walked.
            float moved = mv.Travelled(mv.ClipTime(Elapsed)) * scale;
            float step = moved - travelDone;
            // Changes under half a millimetre are left for a later frame.
            if (Mathf.Abs(step) < 0.0005f) return;
            enemy.Rigidbody.OverrideFollowPosition(0.2f, 12f * scale, -1f);
            // travelDone only advances when the agent accepts the move, so blocked travel is tried
            // again next frame.
            if (enemy.NavMeshAgent.Move(attackDir * step)) travelDone = moved;
        }

        // The active frame: every player in reach and in front of him is struck
        void Swing(int kindOverride = -1)
        {
            // Kinds: 1 is a sweep or early demon hit, 2 the launcher, 3 the combo opener, 4 the
            // grab, 6 the demon's final kick.
            var from = Feet();
            bool sweep = state == State.Sweep, grab = state == State.Grab;
            int kind = kindOverride >= 0 ? kindOverride : sweep ? 1 : state == State.Combo ? 3 : grab ? 4 : 2;
            // The grab reaches the throw range setting plus 0.3 m, the sweep 2 m and the other
            // attacks 1.8 m, all times scale.
            float reach = state == State.Grab ? (Plugin.ThrowRange.Value + 0.3f) * scale : (sweep ? 2f : 1.8f) * scale;
            bool any = false;
            foreach (var p in SemiFunc.PlayerGetList())
            {
                if (!Noticeable(p)) continue;
                var to = p.transform.position - from;
                // Players more than 1.6 m above or below his feet are out of reach.
                if (Mathf.Abs(to.y) > 1.6f) continue;
                to.y = 0f;
                if (to.magnitude > reach) continue;
                // Within 0.5 m any direction counts; further out the player must be within 70
                // degrees of the attack direction.
                if (to.magnitude > 0.5f && Vector3.Angle(attackDir, to) > 70f) continue;
                // The sweep's wall ray runs at 0.3 m, the other attacks' at 1 m.
                float height = sweep ? 0.3f : 1f;
                if (Blocked(from + Vector3.up * height, p.transform.position + Vector3.up * height, p)) continue;
                // This only sends the strike; the victim's machine decides whether it lands.
                Strike(p, kind, from, reach);
                any = true;
                // The grab takes the first player that qualifies; the other attacks strike
                // everyone in reach.
                if (grab) break;
            }
            Plugin.Log.LogInfo("[Kazuya] " + (sweep ? (kind == 6 ? "Spinning Demon final kick" : "Spinning Demon sweep")
                               : state == State.Combo ? "10 Hit Combo opener" : grab ? "Throw grab" : "EWGF")
                               + " active frame: " + (any ? "someone in reach" : "whiff") + ".");
        }

        void Aim(bool turnOnly)
        {
            if (!Noticeable(target)) return;
            // Aims at the player's vision point when there is one, or 1.2 m above their feet.
            var at = target.PlayerVisionTarget ? target.PlayerVisionTarget.VisionTransform.position
                                               : target.transform.position + Vector3.up * 1.2f;
            var to = at - Feet(); to.y = 0f;
            // A target standing at his feet leaves the direction and facing as they were.
            if (to.sqrMagnitude > 0.01f) { attackDir = to.normalized; rotationTarget = Quaternion.LookRotation(attackDir); }
            if (turnOnly) return;
            focus = at;
            // While tracking, the aim is sent every 0.12 s so the other clients point the beam the
            // same way.
            if ((aimSend -= Time.deltaTime) <= 0f) { aimSend = 0.12f; SendState(); }
        }

        void BeamLogic()
        {
            var mv = MoveFor(State.Beam);
            enemy.NavMeshAgent.Stop(0.1f);
            // The wind-up runs at the clip's slowed speed, and the lock comes at the end of it.
            float e = Elapsed, wind = mv.active / mv.slow;
            // Tracks the target during the wind-up, then locks
            if (e < wind) Aim(false);
            else if (!struck) { struck = true; SendState(); Plugin.Log.LogInfo("[Kazuya] Devil Beam locked."); }
            // Root travel keeps playing through the stretched hold and after it.
            TravelLogic(mv);
            // After the whole beam timeline he reverts.
            if (e >= mv.Duration) Set(State.Revert);
        }

        void EndBeam()
        {
            // Only the telegraph line is turned off here; fx is stopped separately in OnSpawn,
            // OnDeath and OnDisable.
            if (telegraph) telegraph.enabled = false;
        }

        // Between the eyes, a little in front of the face
        Vector3 BeamOrigin()
        {
            // Midway between the eyes, 0.06 m up and 0.08 m ahead, times scale.
            if (eyeL && eyeR) return (eyeL.position + eyeR.position) * 0.5f + Vector3.up * 0.06f * scale + model.forward * 0.08f * scale;
            // Without eyes it uses the head, or 1.6 m above the transform without a head.
            return head ? head.position + model.forward * 0.12f : transform.position + Vector3.up * 1.6f;
        }

        // Toward the focus on the ground plane, tilted as far as the head looks up or down
        Vector3 BeamDir(Vector3 from)
        {
            // Starts from the flat direction to the focus and falls back to his facing when the
            // focus is right above him.
            var to = focus - from; to.y = 0f;
            if (to.sqrMagnitude < 0.01f) { to = model ? model.forward : transform.forward; to.y = 0f; }
            to.Normalize();
            if (!head) return to;
            // The head's pitch is the height part of its live face direction. Example: a head
            // tilted 30 degrees up gives 0.866 of the flat direction plus 0.5 up.
            float elev = Mathf.Asin(Mathf.Clamp((head.rotation * faceLocal).normalized.y, -1f, 1f));
            return to * Mathf.Cos(elev) + Vector3.up * Mathf.Sin(elev);
        }

        // Floor spot just in front of him, for the scorch mark
        bool ScorchPoint(out Vector3 at)
        {
            // Picks a point 0.65 m ahead times scale and casts down 3 m from 1.2 m above it.
            var to = focus - Feet(); to.y = 0f;
            if (to.sqrMagnitude < 0.01f) to = model.forward;
            var from = Feet() + to.normalized * 0.65f * scale + Vector3.up * 1.2f;
            int n = Physics.RaycastNonAlloc(from, Vector3.down, beamHits, 3f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            float top = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                var c = beamHits[i].collider;
                // His own colliders and player bodies do not count as floor; the highest remaining
                // hit wins.
                if (c == null || (enemy.EnemyParent != null && c.transform.IsChildOf(enemy.EnemyParent.transform))) continue;
                if (c.GetComponentInParent<PlayerAvatar>() != null) continue;
                top = Mathf.Max(top, beamHits[i].point.y);
            }
            // Placed 0.02 m above the floor, and only reported as found when something was hit.
            at = new Vector3(from.x, top + 0.02f, from.z);
            return !float.IsNegativeInfinity(top);
        }

        Vector3 BeamEnd(Vector3 from, Vector3 dir, out bool hitSomething)
        {
            // The ray runs the beam range plus 5 m; with no hit the beam ends at that length.
            float beamLen = Plugin.BeamRange.Value + 5f, near = beamLen;
            hitSomething = false;
            int n = Physics.RaycastNonAlloc(from, dir, beamHits,
                                            beamLen, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = beamHits[i].collider;
                if (c == null || (enemy.EnemyParent != null && c.transform.IsChildOf(enemy.EnemyParent.transform))) continue;      // his own colliders
                // The nearest hit other than his own colliders ends the beam, players included.
                if (beamHits[i].distance < near) { near = beamHits[i].distance; hitSomething = true; }
            }
            return from + dir * near;
        }

        void BeamVisuals()
        {
            // The telegraph line is kept off every frame.
            if (telegraph && telegraph.enabled) telegraph.enabled = false;

            if (fx == null || !model) return;
            // Runs on every client from the synced state and focus, so everyone sees the same
            // beam.
            var m = state == State.Beam ? MoveFor(State.Beam) : null;
            if (m == null)
            {
                Vector3 o = BeamOrigin();
                // Outside the beam state the effect is told to stay off, with every point at the
                // origin.
                fx.Beam(false, 0f, false, o, o, false, o, false);
                return;
            }
            float e = Elapsed, wind = m.active / m.slow;
            // The charge shows during the wind-up, the beam fires during the hold, and nothing
            // shows in the clip's tail.
            bool firing = e >= wind && e < wind + m.hold;
            Vector3 origin = BeamOrigin(), end = BeamEnd(origin, BeamDir(origin), out bool beamHit);
            bool scorched = ScorchPoint(out Vector3 scorch);
            // The charge fraction goes from 0 to 1 over the wind-up and is 0 once firing.
            fx.Beam(e < wind + m.hold, e < wind ? Mathf.Clamp01(e / wind) : 0f, firing, origin, end, beamHit, scorch, scorched);
            // The laser object is only fed during the firing hold.
            if (laser && firing) laser.LaserActive(origin, end, beamHit, 8f, 12f, -1f);
        }

        public void OnSpawn()
        {
            // Every client clears its effects and puts the laser back into its ended state.
            if (laser) laser.laserEnd = true;
            fx?.StopAll();
            // Only the host resets the brain; clients learn the new state from the state message.
            if (!SemiFunc.IsMasterClientOrSingleplayer()) return;
            SemiFunc.EnemySpawn(enemy);
            // The same starting values as a freshly created enemy, so each spawn begins alike.
            target = null; lastSeen = -99f; beamCooldown = 6f; attackCooldown = 0f;
            tauntCooldown = 10f; footsiesCooldown = 0f; deathDespawned = false; hurtBy = null;
            state = State.Despawn;      // so Set goes through even when already in Spawn
            Set(State.Spawn);
        }

        // Flinch and pain grunt on every hit
        public void OnHurt()
        {
            // The flinch lasts as long as the HitHigh clip, or 0.48 s without it, whichever flinch
            // clip is picked.
            flinchUntil = Time.time + ClipLength("HitHigh", 0.48f);
            flinchHigh = UnityEngine.Random.value < 0.5f;
            flinchShown = false;
            // The pain voice is limited to once every 0.7 s and stays quiet during a stun, which
            // has its own cry.
            if (Time.time > hurtVoiceAt && state != State.Stun)
            { hurtVoiceAt = Time.time + 0.7f; Voice("hurt"); }
        }

        public void OnDeath()
        {
            // The death cry plays at head height as a separate sound so it is not cut off by what
            // happens to the enemy next.
            if (model) KazSounds.PlayAt("die", model.position + Vector3.up * 1.4f * scale, mixer, 1.0f, 30f);
            EndBeam(); fx?.StopAll();
            // Any player this machine is holding is set down without a launch or slam.
            if (locked) Release(PlayerController.instance ? PlayerController.instance.playerAvatarScript : null, false);
            if (thrown) ReleaseThrow(PlayerController.instance ? PlayerController.instance.playerAvatarScript : null, false);
            // Set directly rather than through Set, so clients go into the death pose too; the
            // host then sends the state to everyone.
            state = State.Dead; stateStart = Time.time; deathDespawned = false;
            if (SemiFunc.IsMasterClientOrSingleplayer()) { StopMoving(); target = null; SendState(); }
        }

        void OnDisable()
        {
            // Stops effects and frees a held local player whenever the enemy is switched off.
            EndBeam(); fx?.StopAll();
            if (locked) Release(PlayerController.instance ? PlayerController.instance.playerAvatarScript : null, false);
            if (thrown) ReleaseThrow(PlayerController.instance ? PlayerController.instance.playerAvatarScript : null, false);
        }

        // Electric arcs around the fist during the EWGF and the combo's last two hits
        void EwgfVisuals()
        {
            if (fx == null) return;
            bool aura = false;
            // Defaults to the right hand and switches to the left for the combo's last hit.
            Transform fist = handR;
            // During the launcher the arcs last until 0.15 s after the active frame.
            if (state == State.Ewgf && MoveFor(State.Ewgf) is Move e)
                aura = e.ClipTime(Elapsed) < e.active + 0.15f;
            else if (state == State.Combo)
            {
                var m = MoveFor(State.Combo);
                int combo = Mathf.Clamp(variant, 0, 1), n = ComboHitFrames[combo].Length;
                // Turns clip time into a frame number using the same +1 offset as the hit frames.
                float f = m != null ? m.ClipTime(Elapsed) * 60f + 1f : 0f;
                int a = ComboHitFrames[combo][n - 2], b = ComboHitFrames[combo][n - 1];
                // Right fist from 10 frames before the next-to-last hit to 9 after; left fist from
                // 39 before the last hit to 9 after.
                if (f >= a - 10 && f <= a + 9) aura = true;
                else if (f >= b - 39 && f <= b + 9) { aura = true; fist = handL ? handL : handR; }
            }
            // Called every frame, so the arcs switch off as soon as the window ends.
            fx.EwgfArcs(fist, aura);
        }

        bool ComboElectric()
        {
            if (state != State.Combo) return false;
            var m = MoveFor(State.Combo);
            int combo = Mathf.Clamp(variant, 0, 1), n = ComboHitFrames[combo].Length;
            // True from 3 frames before the next-to-last hit onward, which puts the electric
            // sparks on the closing hits.
            return m != null && m.ClipTime(Elapsed) * 60f + 1f >= ComboHitFrames[combo][n - 2] - 3;
        }

        // The victim's machine judges the hit; the host remembers it sent one.
        void Strike(PlayerAvatar p, int kind, Vector3 from, float reach)
        {
            if (p == null || p.photonView == null) return;
            int victim = p.photonView.ViewID;
            // The strike time is what Caught checks the report against.
            strikes[victim] = Time.time;
            // A local or single-player victim is checked directly; any other goes to the owner of
            // that avatar.
            if (!SemiFunc.IsMultiplayer() || p.isLocal) Kazuya_StrikeRPC(victim, kind, from, reach);
            else photonView.RPC("Kazuya_StrikeRPC", p.photonView.Owner, victim, kind, from, reach);
        }

        // Victim side: checks reach, walls and jumping over a sweep, then
        // reports the hit to the host.
        [PunRPC]
        public void Kazuya_StrikeRPC(int victim, int kind, Vector3 from, float reach, PhotonMessageInfo info = default)
        {
            // A direct local call has no sender; a network call must come from the master, and
            // only the named victim checks the hit.
            if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info)) return;
            var me = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
            if (me == null || me.photonView == null || me.photonView.ViewID != victim || !Alive(me)) return;
            var p = me.transform.position;
            float lift = p.y - from.y;
            // Allows 1 m beyond the reach and 1.8 m below to 2.3 m above the strike point;
            // anything further is a miss.
            if (Flat(from, p) > reach + 1f || lift < -1.8f || lift > 2.3f) return;      // gone past the hitbox: whiff
            // Casts from 1.1 m above the higher of the two feet toward the victim's chest.
            var fromHead = new Vector3(from.x, Mathf.Max(from.y, p.y) + 1.1f, from.z);
            var toTorso = p + Vector3.up * 1.1f;        // chest, not ground level
            if (Blocked(fromHead, toTorso, me))
            { Plugin.Log.LogInfo("[Kazuya] Hit blocked by a wall on the victim's side."); return; }
            // Only the plain sweep (kind 1) can be jumped over, and only by a player in the air
            // who is not tumbling; the final kick still lands.
            if (kind == 1 && !me.isTumbling && PlayerController.instance.CollisionController && !PlayerController.instance.CollisionController.Grounded)
            { Plugin.Log.LogInfo("[Kazuya] Spinning Demon sweep jumped over."); return; }
            // The host reports to itself; a client sends the report to the master.
            if (SemiFunc.IsMasterClientOrSingleplayer()) Caught(me, kind);
            else photonView.RPC("Kazuya_CaughtRPC", RpcTarget.MasterClient, victim, kind);
        }

        // Host side of the same exchange: only the victim's own machine may report it
        [PunRPC]
        public void Kazuya_CaughtRPC(int victim, int kind, PhotonMessageInfo info = default)
        {
            // Only the master handles reports, and only from the machine that owns the named
            // avatar.
            if (!SemiFunc.IsMasterClient()) return;
            var p = SemiFunc.PlayerAvatarGetFromPhotonID(victim);
            if (p == null || p.photonView == null || info.Sender == null
                || p.photonView.OwnerActorNr != info.Sender.ActorNumber) return;
            Caught(p, kind);
        }

        void Caught(PlayerAvatar p, int kind)
        {
            // The strike entry must be under 2 s old, and removing it turns later reports of the
            // same strike into no-ops.
            int victim = p.photonView.ViewID;
            if (!Alive(p) || !strikes.TryGetValue(victim, out float t) || Time.time - t > 2f) return;
            strikes.Remove(victim);
            // Any hit on the current target restarts the give-up clock.
            if (p == target) chaseSince = Time.time;
            if (kind == 3) { ComboStart(p); return; }       // the lock decides the launch and own damage
            if (kind == 4) { ThrowStart(p); return; }       // the throw does its own damage
            // The final kick and the early demon hits share the sweep damage setting, which a single
            // HellSweep strike deals whole; the launcher uses its own.
            int dmg = kind == 6 ? DemonHitDamage(true) : kind == 1 ? (HasDemon ? DemonHitDamage(false) : Plugin.SweepDamage.Value) : Plugin.EwgfDamage.Value;
            Plugin.Log.LogInfo($"[Kazuya] {(kind == 6 ? "Spinning Demon final kick" : kind == 1 ? "Spinning Demon sweep" : "EWGF")} hit {p.playerName} for {dmg}.");
            p.playerHealth.HurtOther(dmg, Vector3.zero, false, SemiFunc.EnemyGetIndex(enemy), false);
            // Launching hits make him taunt after recovering.
            if (kind == 2 || kind == 6) tauntAfter = true;  // launched into the air: taunts after recovering
            // Early demon hits only get the hit effects, with no tumble, so the victim stays in
            // place for the next strike.
            if (kind == 1 && HasDemon)
            {
                // The first demon hits do not knock down
                if (SemiFunc.IsMultiplayer()) photonView.RPC("Kazuya_HitRPC", RpcTarget.All, p.photonView.ViewID, kind);
                else Kazuya_HitRPC(p.photonView.ViewID, kind);
                return;
            }
            // The dead do not get thrown around
            if (p.playerHealth.health > dmg && p.tumble)
            {
                // Pushes away from his position, or along his facing when the victim stands right
                // on him.
                var away = p.transform.position - transform.position; away.y = 0f;
                away = away.sqrMagnitude > 0.001f ? away.normalized : transform.forward;
                p.tumble.TumbleRequest(true, false);
                if (kind == 2 || kind == 6)
                {
                    p.tumble.TumbleOverrideTime(1.8f);
                    // The launch is mostly upward (a quarter of the away direction plus up) at 45
                    // with backward spin; the lighter hit is pushed away and a little upward at
                    // 22.
                    p.tumble.TumbleForce((away * 0.25f + Vector3.up).normalized * 45f);
                    p.tumble.TumbleTorque(transform.right * 25f);
                }
                else
                {
                    p.tumble.TumbleOverrideTime(1.1f);
                    p.tumble.TumbleForce((away + Vector3.up * RevertFlash).normalized * 22f);
                    p.tumble.TumbleTorque(-transform.right * 30f);
                }
            }
            // Hit sound, effects and camera shake for everyone
            if (SemiFunc.IsMultiplayer()) photonView.RPC("Kazuya_HitRPC", RpcTarget.All, p.photonView.ViewID, kind);
            else Kazuya_HitRPC(p.photonView.ViewID, kind);
        }

        string HitSound(int kind)       // kind comes from Strike()
        {
            // The sound depends on his current state first and on the hit kind second.
            switch (state)
            {
                case State.Combo:       // the strike frame picks the clip
                {
                    // Chooses the sound of the latest hit whose time is no more than 0.05 s ahead
                    // of the clip, so a report that arrives just early still gets its own sound.
                    var m = MoveFor(State.Combo);
                    int combo = Mathf.Clamp(variant, 0, 1), n = ComboHitFrames[combo].Length, i = 0;
                    float f = m != null ? m.ClipTime(Elapsed) : 0f;
                    while (i + 1 < n && f >= HitTime(combo, i + 1) - 0.05f) i++;
                    return ComboHitSounds[combo][i];
                }
                case State.Ewgf: return "hit_p_heavy";
                case State.Sweep: return kind == 6 ? "hit_k_heavy" : "hit_k_med";
                case State.Grab: return "hit_p_light";
                case State.Throw: return "hit_p_heavy";
                default: return kind == 2 || kind == 6 ? "hit_p_heavy" : kind == 1 ? "hit_k_med" : "hit_p_light";
            }
        }

        // Everyone: hit sound and sparks; the victim's camera shakes hard,
        // everyone else's by distance
        [PunRPC]
        public void Kazuya_HitRPC(int victim, int kind, PhotonMessageInfo info = default)
        {
            // A direct local call has no sender; a network call is only accepted from the master.
            if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info)) return;
            var me = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;

            var hit = SemiFunc.PlayerAvatarGetFromPhotonID(victim);
            // Played at the victim's chest height on every client.
            if (hit != null) KazSounds.PlayAt(HitSound(kind), hit.transform.position + Vector3.up, mixer, 1f, 25f);
            // Electric sparks come on the launcher's hit, or on the combo's closing hits.
            if (hit != null && fx != null && ((kind == 2 && state == State.Ewgf) || ComboElectric()))
                fx.EwgfHit(hit.transform.position + Vector3.up * 1.1f, mixer, state == State.Ewgf ? "spk_l" : "spk_s");
            if (!GameDirector.instance || !GameDirector.instance.CameraShake) return;

            // The victim feels a shake of 7 for launching hits and 4 for others; everyone else
            // gets a distance-based shake around the model.
            if (me != null && me.photonView != null && me.photonView.ViewID == victim)
                GameDirector.instance.CameraShake.Shake(kind == 2 || kind == 6 ? 7f : 4f, 0.35f);
            else if (model) GameDirector.instance.CameraShake.ShakeDistance(3f, 2f, 8f, model.position, 0.25f);
        }

        // Speeds follow the clips' own root motion
        float WalkSpeed => ClipSpeed("WalkF", 2.08f) * scale * Plugin.SpeedScale.Value;
        /// <summary>
        /// Speeds come from the clips' root travel per second, so the feet match the ground.
        /// Example: a clip moving 2.08 m over 1 s gives 2.08 m/s before scale and the plugin's
        /// speed setting.
        /// </summary>
        float RunSpeed => ClipSpeed("Run", 6f) * scale * Plugin.SpeedScale.Value;
        float ClipSpeed(string clip, float fallback)
        {
            // A missing clip or a zero length gives the fallback value.
            return rig != null && rig.Clips.TryGetValue(clip, out var c) && c.Length > 0
                ? Mathf.Abs(c.Travel.z) / c.Length : fallback;
        }

        float ClipLength(string clip, float fallback)
        {
            return rig != null && rig.Clips.TryGetValue(clip, out var c) ? c.Length : fallback;
        }

        void Walk(Vector3 to, float speed)
        {
            // The agent's speed and turning are overridden for 0.2 s, so Walk has to be called
            // every tick to keep them.
            enemy.NavMeshAgent.OverrideAgent(speed, 30f, 0.2f);
            // The body may follow the agent at up to 1.6 times the walk speed.
            enemy.Rigidbody.OverrideFollowPosition(0.2f, speed * 1.6f, -1f);
            enemy.NavMeshAgent.SetDestination(to);
        }

        Vector3 Feet()
        {
            if (enemy == null || enemy.Rigidbody == null) return transform.position;
            // Horizontal position from the physics body and height from the transform.
            return new Vector3(enemy.Rigidbody.transform.position.x, transform.position.y, enemy.Rigidbody.transform.position.z);
        }

        Vector3 Eye()
        {
            return head != null ? head.position : transform.position + Vector3.up * 1.6f;
        }

        static float Flat(Vector3 a, Vector3 b) { a.y = 0; b.y = 0; return Vector3.Distance(a, b); }

        // Wall or object between two points; players, his own colliders and
        // objects someone is holding do not count.
        bool Blocked(Vector3 a, Vector3 b, PlayerAvatar target)
        {
            var d = b - a; float len = d.magnitude;
            // Points less than 5 cm apart never count as blocked.
            if (len < 0.05f) return false;
            int mask = LayerMask.GetMask("Default", "PhysGrabObject", "PhysGrabObjectHinge", "PhysGrabObjectCart");
            // Casts against the world and grabbable object layers, ignoring triggers.
            int n = Physics.RaycastNonAlloc(a, d / len, hits, len, mask, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++)
            {
                var c = hits[i].collider;
                // His own colliders, players and anything a player is carrying do not block; the
                // first other hit does.
                if (c == null || (enemy != null && enemy.EnemyParent != null && c.transform.IsChildOf(enemy.EnemyParent.transform))) continue;
                if (c.GetComponentInParent<PlayerAvatar>() != null || c.GetComponentInParent<PlayerTumble>() != null
                    || c.GetComponentInParent<PlayerController>() != null) continue;
                var obj = c.GetComponentInParent<PhysGrabObject>();
                if (obj != null && obj.playerGrabbing != null && obj.playerGrabbing.Count > 0) continue;
                return true;
            }
            return false;
        }

        bool PickRoamPoint(out Vector3 p)       // a reachable point with floor under it
        {
            p = transform.position;
            // Prefers a level point 5 to 15 m away and falls back to any point at all.
            var pt = SemiFunc.LevelPointGet(transform.position, 5f, 15f);
            if (!pt) pt = SemiFunc.LevelPointGet(transform.position, 0f, 999f);
            // Moves up to 3 m at random and snaps to the navmesh within 5 m.
            if (!pt || !NavMesh.SamplePosition(pt.transform.position + UnityEngine.Random.insideUnitSphere * 3f, out var hit, 5f, NavMesh.AllAreas)) return false;
            // Rejects a point with no floor within 5 m below it.
            if (!Physics.Raycast(hit.position, Vector3.down, 5f, LayerMask.GetMask("Default"))) return false;
            p = hit.position; return true;
        }

        void RotationLogic()
        {
            var input = Vector3.zero;
            switch (state)
            {
                case State.Chase:
                    // Within 4 m of the target he faces them; further out he faces where the agent
                    // is moving.
                    input = target != null && Flat(Feet(), target.transform.position) < 4f ? target.transform.position - transform.position : enemy.NavMeshAgent.AgentVelocity;
                    break;
                case State.Sweep: case State.Ewgf: case State.Transform: case State.Beam:
                case State.Stun: case State.Getup: case State.Combo: case State.Taunt:
                case State.Footsies: case State.Grab: case State.Throw: case State.Dead:
                    // These states set rotationTarget themselves or keep the last one.
                    break;      // these set their own facing
                default: input = enemy.NavMeshAgent.AgentVelocity; break;
            }

            input.y = 0f;
            // Below 0.1 m/s of input the old facing is kept, so he does not spin while standing.
            if (input.sqrMagnitude > 0.01f) rotationTarget = Quaternion.LookRotation(input);
            transform.rotation = SemiFunc.SpringQuaternionGet(rotationSpring, rotationTarget, -1f);
            // Set every tick so the body's own rotation keeps to these speeds.
            enemy.Rigidbody.rotationSpeedIdle = 2f; enemy.Rigidbody.rotationSpeedChase = 6f;
        }

        void Animate()
        {
            if (anim == null || model == null) return;

            // Speed is judged from the model position
            var mp = model.position;
            // Speed is measured from the model, which PlaceModel moves, so every client gets it
            // from what it sees.
            float s = (mp - lastPos).magnitude / Mathf.Max(Time.deltaTime, 0.0001f);
            lastPos = mp;
            // Capped at 20 m/s and smoothed so a teleport does not jump the walk clip.
            speed = Mathf.Lerp(speed, Mathf.Min(s, 20f), Time.deltaTime * 6f);

            // The devil look is shown from the transform flash until the revert flash
            bool devil = (state == State.Beam) ||
                (state == State.Transform && MoveFor(State.Transform).ClipTime(Elapsed) >= TransformFlash) ||
                (state == State.Revert && revertMove != null && Elapsed < RevertFlash);
            // The devil look shows from the transform flash until the revert flash, all through
            // the beam.
            if (devil != devilShown) { SetDevil(devil); devilShown = devil; }

            // A new footsies variant counts as a new move, so a repeated sidestep restarts its
            // clip.
            bool changed = state != animState || (state == State.Footsies && variant != animVariant);
            animState = state; animVariant = variant;

            // Moves are posed frame by frame from their own timeline
            var move = MoveFor(state);
            if (move != null)
            {
                // Timeline moves are scrubbed, not played: the clip is paused and set to the exact
                // local time every frame.
                var step = move.At(move.ClipTime(Elapsed), out float local);
                if (changed || step.clip != timelineClip)
                {
                    timelineClip = step.clip;
                    // A state change fades over 0.1 s and a step change inside a move over 0.05 s.
                    if (anim[step.clip] != null) anim.CrossFade(step.clip, changed ? 0.1f : 0.05f);
                }
                var st = anim[step.clip];
                if (st != null) { st.speed = 0; st.time = local; }
                return;
            }
            // Cleared so the next move always fades into its first clip.
            timelineClip = null;

            switch (state)
            {
                // Knockdown and getup play once on entry and then run by themselves.
                case State.Stun: if (changed) Play("Knockdown", 0.1f); return;
                case State.Getup: if (changed) Play("Getup", 0.15f); return;
                case State.Revert: case State.Recover:
                    if (changed) Play("Idle", 0.25f);
                    return;
            }

            // Getting hurt: flinch once
            if (Time.time < flinchUntil && state != State.Spawn && state != State.Despawn)
            {
                // The flinch clip plays once per hurt, and while the flinch lasts the locomotion
                // clips are left alone.
                if (!flinchShown) { Play(flinchHigh ? "HitHigh" : "HitMid", 0.05f); flinchShown = true; }
                return;
            }

            // Walking vs standing, with hysteresis and a short hold so it does not flicker
            bool moving = speed > (locoMoving ? 0.12f : 0.35f);
            // Starts walking above 0.35 m/s and stops below 0.12, and cannot change again for 0.35
            // s.
            if (moving != locoMoving && Time.time >= locoHoldUntil)
            {
                locoMoving = moving;
                locoHoldUntil = Time.time + 0.35f;
            }
            float walkAt = ClipSpeed("WalkF", 2.08f) * scale, runAt = ClipSpeed("Run", 6f) * scale;
            // Runs above 40 percent of walk plus run speed; with the fallback clip speeds at scale
            // 1 that is 3.23 m/s.
            string loco = !locoMoving ? "Idle" : (speed > (walkAt + runAt) * 0.4f ? "Run" : "WalkF");
            if (!anim.IsPlaying(loco) || changed) Play(loco, 0.25f);
            // Playback speed follows the real speed, between 0.5 and 1.6 times for running and 0.5
            // and 1.8 for walking.
            if (loco == "Run") anim[loco].speed = Mathf.Clamp(speed / Mathf.Max(0.1f, runAt), 0.5f, 1.6f);
            else if (loco == "WalkF") anim[loco].speed = Mathf.Clamp(speed / Mathf.Max(0.1f, walkAt), 0.5f, 1.8f);
        }

        void Play(string clip, float fade)
        {
            if (anim[clip] == null) return;
            // Every clip is set back to normal speed, because timeline moves leave their clips
            // paused.
            anim[clip].speed = 1; bool loop = rig != null && rig.Clips.TryGetValue(clip, out var ci) && ci.Loop;
            // Non-looping clips hold their last frame once they end.
            anim[clip].wrapMode = loop ? WrapMode.Loop : WrapMode.ClampForever;
            // A non-looping clip that is not already playing restarts from the beginning.
            if (!anim.IsPlaying(clip) && !loop) anim[clip].time = 0;
            anim.CrossFade(clip, fade);
        }

        void LateUpdate()
        {
            // Runs after animation has posed the model, then the wings, then the effects that read
            // the final bone positions.
            PlaceModel();       // after animation has posed the model
            WingPose();         // the Chest_ bones are final by now
            BeamVisuals();
            EwgfVisuals();
        }

        // Keeps the model's feet on the floor under him
        void PlaceModel()
        {
            // Runs on every client, so the model stays on the floor whatever the network latency
            // of the body.
            if (model == null) return;
            var parent = model.parent;
            // Held or tipped over: the model just sits at home
            if ((enemy != null && enemy.Rigidbody != null && enemy.Rigidbody.physGrabObject != null && enemy.Rigidbody.physGrabObject.playerGrabbing.Count > 0)
                || Vector3.Angle(parent.up, Vector3.up) > 20f) { model.localPosition = modelHome; model.localRotation = Quaternion.identity; return; }
            // Casts 4 m down from 0.5 m above the parent to find the floor.
            int n = Physics.RaycastNonAlloc(parent.position + Vector3.up * 0.5f, Vector3.down,
                floorHits, 4f, LayerMask.GetMask("Default"), QueryTriggerInteraction.Ignore);
            float top = float.NegativeInfinity;
            for (int i = 0; i < n; i++)
            {
                var c = floorHits[i].collider;
                // Skips his own colliders and loose objects, and keeps the highest remaining hit.
                if (c == null || (enemy.EnemyParent != null && c.transform.IsChildOf(enemy.EnemyParent.transform))) continue;     // own colliders
                if (c.GetComponentInParent<PhysGrabObject>() != null) continue;                 // loose objects are not floor
                top = Mathf.Max(top, floorHits[i].point.y);
            }
            var home = parent.TransformPoint(modelHome);
            // With no floor the model sits at home. Otherwise a floor more than 1.5 m from the
            // last one is taken at once, and smaller changes are eased in at 12 per second.
            if (float.IsNegativeInfinity(top)) { model.position = home; return; }
            // A new floor is taken at once; small changes are eased
            planted = float.IsNaN(planted) || Mathf.Abs(planted - top) > 1.5f ? top : Mathf.Lerp(planted, top, Time.deltaTime * 12f);
            float y = planted;
            // Puts the lowest sole on the floor
            if (contacts != null && contacts.Length > 0 && state != State.Stun && state != State.Getup)
            {
                // During knockdown and getup the model is put at the floor height directly.
                float lowest = float.MaxValue;
                foreach (var t in contacts) if (t) lowest = Mathf.Min(lowest, t.position.y);
                // Example: model at 0.2, lowest contact at 0.25, sole 0.05, floor 0: y becomes 0.2
                // - (0.25 - 0.05 - 0) = 0.0.
                if (lowest < float.MaxValue) y = model.position.y - (lowest - sole - planted);
                // Eased at 15 per second so switching feet does not snap the model.
                y = Mathf.Lerp(model.position.y, y, Time.deltaTime * 15f);
            }
            model.position = new Vector3(home.x, y, home.z);
        }

        [PunRPC]
        public void Kazuya_StateRPC(int s, int v, Vector3 f, float elapsed, PhotonMessageInfo info = default)
        {
            // A direct local call has no sender; a network call is only accepted from the master.
            if (info.Sender != null && !SemiFunc.MasterOnlyRPC(info)) return;
            // The clock is only reset for a new state or a new footsies move, so repeated messages
            // such as beam aim updates do not jolt the timeline.
            if (s != (int)state || (s == (int)State.Footsies && v != variant)) stateStart = Time.time - elapsed;
            state = (State)s; variant = v; focus = f;
        }

        bool Impulse()
        {
            // True only on the first call after Set, which is how each state runs its entry code
            // once.
            if (!impulse) return false;
            impulse = false; return true;
        }

        void StopMoving()
        {
            // Clears the path and moves the agent to the body, so the next path starts from where
            // he stands.
            enemy.NavMeshAgent.ResetPath(); enemy.NavMeshAgent.Warp(enemy.Rigidbody.transform.position, false);
        }

        void Set(State s, bool force = false)
        {
            // Only the host changes state. The same state is ignored unless forced, and forcing
            // restarts it with a new clock and entry.
            if (!SemiFunc.IsMasterClientOrSingleplayer() || (s == state && !force)) return;
            if (s != state) Plugin.Log.LogInfo($"[Kazuya] {state} -> {s}");
            // Resets the entry flag, timer and clock, then tells the other clients.
            state = s; impulse = true; timer = 0f; stateStart = Time.time; SendState();
        }

        /// <summary>
        /// Sends the elapsed time so clients line their clocks up with the host's; in single player
        /// nothing is sent.
        /// </summary>
        void SendState() { if (SemiFunc.IsMultiplayer()) photonView.RPC("Kazuya_StateRPC", RpcTarget.Others, (int)state, variant, focus, Time.time - stateStart); }
    }
}
