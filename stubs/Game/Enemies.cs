// Stand-in for the game's enemy types as the mod calls them, with plain host behaviour: the navmesh agent
// walks the enemy toward its destination at the overridden speed, the enemy rigidbody follows its
// followTarget (notMovingTimer counts while it stands), vision fires for a player in clear sight within
// about 15 m, health lowers and fires its events, investigate fires its event for a noise, a stun and a
// forced leave can be set, and EnemyParent spawns and despawns the enemy.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Events;

public enum EnemyState { None, Spawn, Roaming, ChaseBegin, Chase, ChaseSlow, ChaseEnd, Investigate, Sneak, LookUnder, Stunned, Leave, Despawn }

[Serializable]
public class PrefabRef { }

[Serializable]
public class PrefabRef<T> : PrefabRef where T : UnityEngine.Object
{
    public T Prefab;
}

public class RarityPreset : ScriptableObject
{
    public float chance;
}

public class EnemySetup : ScriptableObject
{
    public List<PrefabRef> spawnObjects = new List<PrefabRef>();
    public RarityPreset rarityPreset;
}

public class EnemyDirector : MonoBehaviour
{
    public static EnemyDirector instance;
    public List<EnemySetup> enemiesDifficulty1 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty2 = new List<EnemySetup>();
    public List<EnemySetup> enemiesDifficulty3 = new List<EnemySetup>();
    public List<string> debugNoVision = new List<string>();
    public List<EnemyParent> enemiesSpawned = new List<EnemyParent>();
    /// <summary>Seconds in which newly spawned enemies stand still.</summary>
    public float spawnIdlePauseTimer;

    void Awake()
    {
        instance = this;
    }

    void Update()
    {
        if (spawnIdlePauseTimer > 0f) spawnIdlePauseTimer -= Time.deltaTime;
    }
}

public class EnemyParent : MonoBehaviour
{
    public enum Difficulty { Difficulty1, Difficulty2, Difficulty3 }

    public Difficulty difficulty;
    public string enemyName;
    public string enemyNameLocalized;
    public float SpawnedTimeMin, SpawnedTimeMax, DespawnedTimeMin, DespawnedTimeMax;
    public GameObject EnableObject;
    public Enemy Enemy;
    public bool Spawned;

    public void Spawn()
    {
        EnableObject.SetActive(true);
        Spawned = true;
        Enemy.CurrentState = EnemyState.Spawn;
        if (EnemyDirector.instance && !EnemyDirector.instance.enemiesSpawned.Contains(this)) EnemyDirector.instance.enemiesSpawned.Add(this);
        foreach (var s in GetComponentsInChildren<EnemyStateSpawn>()) s.OnSpawn.Invoke();
    }

    public void Despawn()
    {
        Spawned = false;
        Enemy.CurrentState = EnemyState.Despawn;
        EnableObject.SetActive(false);
        if (EnemyDirector.instance) EnemyDirector.instance.enemiesSpawned.Remove(this);
    }
}

public class Enemy : MonoBehaviour
{
    public EnemyState CurrentState;
    public EnemyVision Vision;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyRigidbody Rigidbody;
    public EnemyParent EnemyParent;
    /// <summary>The host's orders: a stun of some seconds, and a forced leave.</summary>
    public float stunTimer;
    public bool forceLeave;

    public bool IsStunned() => stunTimer > 0f;
    public void Stun(float seconds) => stunTimer = Mathf.Max(stunTimer, seconds);

    void Update()
    {
        if (stunTimer > 0f) stunTimer -= Time.deltaTime;
    }
}

public class EnemyStateSpawn : MonoBehaviour
{
    public UnityEvent OnSpawn = new UnityEvent();
}

public class EnemyStateInvestigate : MonoBehaviour
{
    public UnityEvent onInvestigateTriggered = new UnityEvent();
    public Vector3 onInvestigateTriggeredPosition;
    public bool OnlyEvent;

    /// <summary>A noise at a position.</summary>
    public void Set(Vector3 position)
    {
        onInvestigateTriggeredPosition = position;
        onInvestigateTriggered.Invoke();
    }
}

public class EnemyVision : MonoBehaviour
{
    public UnityEvent onVisionTriggered = new UnityEvent();
    public PlayerAvatar onVisionTriggeredPlayer;
    public float range = 15f;
    float tick;

    void Update()
    {
        if (!SemiFunc.IsMasterClientOrSingleplayer() || (tick -= Time.deltaTime) > 0f) return;
        tick = 0.1f;
        var eye = transform.position + Vector3.up * 1.6f;
        foreach (var p in SemiFunc.PlayerGetList())
        {
            if (!p || p.isDisabled || p.deadSet) continue;
            var at = p.transform.position + Vector3.up * (p.isCrawling ? 0.3f : 1.2f);
            var d = at - eye;
            if (d.magnitude > range) continue;
            if (Physics.Raycast(eye, d, d.magnitude, LayerMask.GetMask("Default"))) continue;
            onVisionTriggeredPlayer = p;
            onVisionTriggered.Invoke();
        }
    }
}

public class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public int healthCurrent;
    public bool impactHurt;
    public int impactLightDamage, impactMediumDamage, impactHeavyDamage;
    public Transform meshParent;
    public List<Material> instancedMaterials = new List<Material>();
    public UnityEvent onHurt = new UnityEvent();
    public UnityEvent onDeathStart = new UnityEvent();
    public UnityEvent onDeath = new UnityEvent();
    public UnityEvent onObjectHurt = new UnityEvent();
    public PlayerAvatar onObjectHurtPlayer;
    public bool dead;

    void OnEnable()
    {
        healthCurrent = health;
        dead = false;
    }

    public void Hurt(int damage, Vector3 hurtDirection)
    {
        if (dead || damage <= 0) return;
        healthCurrent -= damage;
        onHurt.Invoke();
        if (healthCurrent <= 0)
        {
            dead = true;
            onDeathStart.Invoke();
            onDeath.Invoke();
        }
    }

    /// <summary>Hurt by an object a player threw or swung.</summary>
    public void HurtByObject(PlayerAvatar player, int damage)
    {
        onObjectHurtPlayer = player;
        onObjectHurt.Invoke();
        Hurt(damage, Vector3.zero);
    }
}

public class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 3.5f;
    public Vector3 AgentVelocity;
    public Vector3 Destination;
    public bool HasPath;
    float overrideSpeed, overrideTimer, stopTimer;

    public void SetDestination(Vector3 to) { Destination = to; HasPath = true; }
    public void ResetPath() => HasPath = false;
    public void Stop(float time) { stopTimer = Mathf.Max(stopTimer, time); AgentVelocity = Vector3.zero; }
    public void OverrideAgent(float speed, float acceleration, float time) { overrideSpeed = speed; overrideTimer = time; }

    public void Warp(Vector3 position, bool keepPath = false)
    {
        transform.position = OnFloor(position);
        if (!keepPath) HasPath = false;
    }

    /// <summary>Moves by an offset along the floor.</summary>
    public bool Move(Vector3 offset)
    {
        transform.position = OnFloor(transform.position + offset);
        return true;
    }

    static Vector3 OnFloor(Vector3 p) => NavMesh.SamplePosition(p, out var hit, 100f, NavMesh.AllAreas) ? hit.position : p;

    void Update()
    {
        if (overrideTimer > 0f) overrideTimer -= Time.deltaTime;
        if (stopTimer > 0f) { stopTimer -= Time.deltaTime; AgentVelocity = Vector3.zero; return; }
        if (!HasPath) { AgentVelocity = Vector3.zero; return; }
        float speed = overrideTimer > 0f ? overrideSpeed : DefaultSpeed;
        var from = transform.position;
        var to = OnFloor(Destination);
        var next = Vector3.MoveTowards(from, to, speed * Time.deltaTime);
        transform.position = next;
        AgentVelocity = Time.deltaTime > 0f ? (next - from) / Time.deltaTime : Vector3.zero;
        if ((next - to).sqrMagnitude < 0.0001f) HasPath = false;
    }
}

public class EnemyRigidbody : MonoBehaviour
{
    public Enemy enemy;
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public Collider playerCollision;
    public Transform followTarget;
    public bool gravity = true, stunFromFall = true, grabStun;
    public float notMovingTimer;
    public float rotationSpeedIdle = 1f, rotationSpeedChase = 1f;
    public float followSpeed = 10f;
    public UnityEvent onGrabbed = new UnityEvent();
    public UnityEvent onTouchPlayer = new UnityEvent();
    [SerializeField] UnityEvent onImpact = new UnityEvent();
    float overrideTimer, overrideSpeed, gravityOffTimer;

    public void OverrideFollowPosition(float time, float speed, float speedRotation = -1f) { overrideTimer = time; overrideSpeed = speed; }
    public void OverrideFollowPositionGravityDisable(float time) => gravityOffTimer = time;

    void FixedUpdate()
    {
        float dt = Time.fixedDeltaTime;
        if (gravityOffTimer > 0f) gravityOffTimer -= dt;
        if (overrideTimer > 0f) overrideTimer -= dt;
        if (!followTarget) return;
        float speed = Mathf.Max(followSpeed, overrideTimer > 0f ? overrideSpeed : 0f);
        var from = transform.position;
        transform.position = Vector3.MoveTowards(from, followTarget.position, speed * dt);
        transform.rotation = followTarget.rotation;
        if ((transform.position - from).magnitude < 0.1f * dt) notMovingTimer += dt;
        else notMovingTimer = 0f;
    }
}

public class PhysGrabber : MonoBehaviour
{
    public PlayerAvatar playerAvatar;
}

public class PhysGrabObject : MonoBehaviour
{
    public List<PhysGrabber> playerGrabbing = new List<PhysGrabber>();

    public void OverrideZeroGravity(float time)
    {
        var body = GetComponent<Rigidbody>();
        if (body) body.zeroGravityTimer = Mathf.Max(body.zeroGravityTimer, time);
    }
}

public class PhysGrabObjectCollider : MonoBehaviour { }

/// <summary>The scripts of the Robe enemy; the mod removes them.</summary>
public class EnemyRobe : MonoBehaviour { }
public class EnemyRobeAnim : MonoBehaviour { }

public class EnemyBeamer : MonoBehaviour
{
    public SemiLaser laser;
}

[Serializable]
public class Sound
{
    public AudioClip[] Sounds = new AudioClip[0];
}

public class HurtCollider : MonoBehaviour
{
    public Enemy enemyHost;
    public bool playerKill = true;
    public int playerDamage = 10;
    public float playerDamageCooldown = 0.25f;
    [NonSerialized] readonly Dictionary<PlayerAvatar, float> lastHit = new Dictionary<PlayerAvatar, float>();

    internal void HurtPlayer(PlayerAvatar p)
    {
        if (lastHit.TryGetValue(p, out var at) && Time.time - at < playerDamageCooldown) return;
        lastHit[p] = Time.time;
        int damage = playerKill ? p.playerHealth.health : playerDamage;
        p.playerHealth.HurtOther(damage, transform.position, false, SemiFunc.EnemyGetIndex(enemyHost), false);
    }
}

/// <summary>The Beamer's laser: while LaserActive is called it runs from start to end, and its hurt
/// colliders strike the players the line passes through.</summary>
public class SemiLaser : MonoBehaviour
{
    public bool laserEnd = true;
    public Sound soundLaserStart = new Sound(), soundLaserLoop = new Sound(), soundLaserEnd = new Sound();
    public Vector3 startPosition, endPosition;
    float activeTimer;

    public bool IsActive => activeTimer > 0f;

    public void LaserActive(Vector3 start, Vector3 end, bool hitting, float width, float hurtRadius, float duration)
    {
        startPosition = start;
        endPosition = end;
        laserEnd = false;
        activeTimer = duration > 0f ? duration : 0.05f;
    }

    void LateUpdate()
    {
        if (activeTimer <= 0f) return;
        activeTimer -= Time.deltaTime;
        foreach (var hurt in GetComponentsInChildren<HurtCollider>())
            foreach (var p in SemiFunc.PlayerGetList())
                if (p && !p.isDisabled && !p.deadSet && Touches(p.transform.position)) hurt.HurtPlayer(p);
    }

    // The line passes within 0.4 m of the player's body, from the feet up to 1.8 m.
    bool Touches(Vector3 feet)
    {
        var d = endPosition - startPosition;
        for (float h = 0.1f; h <= 1.8f; h += 0.1f)
        {
            var point = feet + Vector3.up * h;
            float t = d.sqrMagnitude > 1e-6f ? Mathf.Clamp01(Vector3.Dot(point - startPosition, d) / d.sqrMagnitude) : 0f;
            if ((startPosition + d * t - point).magnitude < 0.4f) return true;
        }
        return false;
    }
}

public class ItemGun : MonoBehaviour
{
    public GameObject muzzleFlashPrefab;
    public GameObject bulletPrefab;
}

/// <summary>Where the level can spawn a prefab, by its name.</summary>
public static class LevelGenerator
{
    public static readonly Dictionary<string, GameObject> SpawnablePrefabs = new Dictionary<string, GameObject>();
}
