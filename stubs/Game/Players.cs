// Stand-in for the game's player, director and helper types as the mod calls them, with plain host
// behaviour: PlayerHealth.HurtOther lowers health (a player at 0 is dead), PlayerTumble records its
// requests and forces and tumbles for the time it is given, CameraShake records its shakes, and SemiFunc
// answers over all of these.
using System;
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

/// <summary>
/// Keeps all its state in plain fields and in the static instances that the Awake methods of
/// PlayerController and GameDirector set. Until those wake, PlayerGetList is empty and
/// ShakeDistance adds no shake, since it measures from distanceMax and its falloff there is 0. A
/// hurt that brings health to 0 sets deadSet on the linked avatar, and every later hurt is ignored.
/// A tumble request starts a half-second timer only when none is running, and Update clears
/// isTumbling once the timer runs out. SemiFunc reads the director's player list and skips
/// destroyed entries. Its level point queries measure from the nearest player who is not disabled:
/// two pick at random among the points that fit, and the third takes the point whose nearest player
/// is furthest away.
/// </summary>
public class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public class PlayerAvatar : MonoBehaviour
{
    public string playerName = "Player";
    public string steamID = "";
    public bool isLocal;
    public bool isDisabled;
    public bool deadSet;
    public bool isCrawling;
    public PhotonView photonView;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerVisionTarget PlayerVisionTarget;

    public bool isTumbling => tumble && tumble.isTumbling;
    public Vector3 LastNavmeshPosition => new Vector3(transform.position.x, NavMesh.FloorHeight, transform.position.z);
}

public class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public int maxHealth = 100;
    public PlayerAvatar playerAvatar;
    /// <summary>Every hurt taken: its damage and the enemy index it came from.</summary>
    public List<(int damage, int enemyIndex, float time)> hurts = new List<(int, int, float)>();

    public void HurtOther(int damage, Vector3 hurtPosition, bool savingGrace, int enemyIndex = -1, bool fromPlayer = false)
    {
        if (health <= 0 || damage <= 0) return;
        hurts.Add((damage, enemyIndex, Time.time));
        health = Mathf.Max(0, health - damage);
        if (health == 0 && playerAvatar) playerAvatar.deadSet = true;
    }
}

public class PlayerTumble : MonoBehaviour
{
    public Rigidbody rb;
    public PhysGrabObject physGrabObject;
    public bool isTumbling;
    public float tumbleOverrideTimer;
    public float enemyHurtOverrideTimer;
    public int requests;
    public List<Vector3> forces = new List<Vector3>();
    public List<Vector3> torques = new List<Vector3>();

    public void TumbleRequest(bool tumbling, bool playerInput)
    {
        requests++;
        isTumbling = tumbling;
        if (tumbling && tumbleOverrideTimer <= 0f) tumbleOverrideTimer = 0.5f;
    }

    public void TumbleOverrideTime(float time) => tumbleOverrideTimer = time;
    public void OverrideEnemyHurt(float time) => enemyHurtOverrideTimer = time;
    public void TumbleForce(Vector3 force) => forces.Add(force);
    public void TumbleTorque(Vector3 torque) => torques.Add(torque);

    void Update()
    {
        if (enemyHurtOverrideTimer > 0f) enemyHurtOverrideTimer -= Time.deltaTime;
        if (!isTumbling) return;
        tumbleOverrideTimer -= Time.deltaTime;
        if (tumbleOverrideTimer <= 0f) isTumbling = false;
    }
}

public class PlayerCollisionController : MonoBehaviour
{
    public bool Grounded = true;
}

public class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public PlayerAvatar playerAvatarScript;
    public PlayerCollisionController CollisionController;

    void Awake() => instance = this;
}

public class CameraShake : MonoBehaviour
{
    public List<(float strength, float time)> shakes = new List<(float, float)>();

    public void Shake(float strength, float time) => shakes.Add((strength, time));

    public void ShakeDistance(float strength, float distanceMin, float distanceMax, Vector3 position, float time)
    {
        var me = PlayerController.instance ? PlayerController.instance.playerAvatarScript : null;
        float d = me ? Vector3.Distance(me.transform.position, position) : distanceMax;
        float falloff = 1f - Mathf.Clamp01((d - distanceMin) / Mathf.Max(0.01f, distanceMax - distanceMin));
        if (falloff > 0f) shakes.Add((strength * falloff, time));
    }
}

public class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public CameraShake CameraShake;
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    void Awake() => instance = this;
}

public class LevelPoint : MonoBehaviour { }

[Serializable]
public class SpringQuaternion
{
    public float damping = 0.5f;
    public float speed = 10f;
    [NonSerialized] internal Quaternion current = Quaternion.identity;
    [NonSerialized] internal bool started;
}

public static class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static bool IsMasterClient() => IsMultiplayer() && PhotonNetwork.IsMasterClient;
    public static bool IsMasterClientOrSingleplayer() => !IsMultiplayer() || PhotonNetwork.IsMasterClient;

    /// <summary>True for a message that the master client sent.</summary>
    public static bool MasterOnlyRPC(PhotonMessageInfo info) => !IsMultiplayer() || info.Sender == PhotonNetwork.MasterClient;

    public static List<PlayerAvatar> PlayerGetList() =>
        GameDirector.instance ? GameDirector.instance.PlayerList.Where(p => p).ToList() : new List<PlayerAvatar>();

    public static PlayerAvatar PlayerAvatarGetFromPhotonID(int id) =>
        PlayerGetList().FirstOrDefault(p => p.photonView && p.photonView.ViewID == id);

    public static int EnemyGetIndex(Enemy enemy) =>
        EnemyDirector.instance && enemy ? EnemyDirector.instance.enemiesSpawned.IndexOf(enemy.EnemyParent) : -1;

    public static bool EnemySpawnIdlePause() => EnemyDirector.instance && EnemyDirector.instance.spawnIdlePauseTimer > 0f;
    public static bool EnemyForceLeave(Enemy enemy) => enemy && enemy.forceLeave;
    public static void EnemyLeaveStart(Enemy enemy) { if (enemy) { enemy.forceLeave = false; enemy.CurrentState = EnemyState.Leave; } }
    public static bool EnemySpawn(Enemy enemy) { if (enemy) enemy.CurrentState = EnemyState.Spawn; return enemy; }

    /// <summary>A crawling player with something solid just over them.</summary>
    public static bool EnemyLookUnderCondition(Enemy enemy, float stateTimer, float stateTimerMax, PlayerAvatar player) =>
        player && player.isCrawling && Physics.Raycast(player.transform.position + Vector3.up * 0.2f, Vector3.up, 1f, LayerMask.GetMask("Default"));

    static List<LevelPoint> Points() => UnityEngine.Object.FindObjectsOfType<LevelPoint>().ToList();

    public static LevelPoint LevelPointGet(Vector3 position, float minDistance, float maxDistance)
    {
        var fits = Points().Where(p => { float d = Vector3.Distance(p.transform.position, position); return d >= minDistance && d <= maxDistance; }).ToList();
        return fits.Count == 0 ? null : fits[UnityEngine.Random.Range(0, fits.Count)];
    }

    static float NearestPlayer(Vector3 at)
    {
        var players = PlayerGetList().Where(p => !p.isDisabled).ToList();
        return players.Count == 0 ? float.PositiveInfinity : players.Min(p => Vector3.Distance(p.transform.position, at));
    }

    public static LevelPoint LevelPointGetPlayerDistance(Vector3 position, float minDistance, float maxDistance, bool startRoomOnly = false)
    {
        var fits = Points().Where(p => { float d = NearestPlayer(p.transform.position); return d >= minDistance && d <= maxDistance; }).ToList();
        return fits.Count == 0 ? null : fits[UnityEngine.Random.Range(0, fits.Count)];
    }

    public static LevelPoint LevelPointGetFurthestFromPlayer(Vector3 position, float minDistance) =>
        Points().Where(p => Vector3.Distance(p.transform.position, position) >= minDistance)
                .OrderByDescending(p => NearestPlayer(p.transform.position)).FirstOrDefault();

    /// <summary>Turns toward the target like a damped spring; dt below 0 takes the frame's.</summary>
    public static Quaternion SpringQuaternionGet(SpringQuaternion spring, Quaternion target, float deltaTime = -1f)
    {
        if (deltaTime < 0f) deltaTime = Time.deltaTime;
        if (!spring.started) { spring.current = target; spring.started = true; }
        spring.current = Quaternion.Slerp(spring.current, target, 1f - Mathf.Exp(-spring.speed * deltaTime));
        return spring.current;
    }
}
