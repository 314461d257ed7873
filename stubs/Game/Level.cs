// Stand-in for a level of the game: a floor, level points, an EnemyDirector holding the Robe and Beamer
// setups as the game has them, a GameDirector with its CameraShake, the PlayerController with the local
// player, a laser gun under Resources, adding players, and spawning an enemy setup as the game does
// (instantiate, activate, OnSpawn). StandIn.Level.Reset empties the world between runs.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace StandIn
{
    public static class Level
    {
        public static EnemyDirector Director { get; private set; }
        public static GameDirector Game { get; private set; }
        public static PlayerAvatar LocalPlayer { get; private set; }
        public static AudioMixerGroup Mixer { get; private set; }
        static GameObject prefabs;

        /// <summary>An empty world: no objects, time at 0, single player, the game's singletons gone.</summary>
        public static void Reset()
        {
            World.Clear();
            PhotonNetwork.StandInReset();
            EnemyDirector.instance = null;
            GameDirector.instance = null;
            PlayerController.instance = null;
            LevelGenerator.SpawnablePrefabs.Clear();
            AudioLog.Played.Clear();
            Engine.Errors.Clear();
            Resources.StandInPut("Items/Item Gun Laser", null);
            Director = null;
            Game = null;
            LocalPlayer = null;
        }

        /// <summary>Builds the level; the enemy director wakes last, as it does when a level loads.</summary>
        public static void Build(bool withRobe = true, bool withBeamer = true)
        {
            Mixer = new AudioMixerGroup { name = "Enemy Sounds" };
            prefabs = new GameObject("Level Prefabs");
            prefabs.SetActive(false);

            var floor = new GameObject("Floor") { layer = LayerMask.NameToLayer("Default") };
            var box = floor.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, -0.5f, 0f);
            box.size = new Vector3(200f, 1f, 200f);

            var points = new GameObject("Level Points");
            for (int i = 0; i < 12; i++)
            {
                float angle = i * 30f, radius = 4f + 4f * i;
                var p = new GameObject("Level Point " + i);
                p.transform.SetParent(points.transform, false);
                p.transform.position = Quaternion.Euler(0f, angle, 0f) * new Vector3(0f, 0f, radius);
                p.AddComponent<LevelPoint>();
            }

            var game = new GameObject("Game Director");
            Game = game.AddComponent<GameDirector>();
            Game.CameraShake = game.AddComponent<CameraShake>();

            var controller = new GameObject("Player Controller");
            var pc = controller.AddComponent<PlayerController>();
            pc.CollisionController = controller.AddComponent<PlayerCollisionController>();
            LocalPlayer = AddPlayer("Host", new Vector3(0f, 0f, -30f), PhotonNetwork.LocalPlayer);
            pc.playerAvatarScript = LocalPlayer;

            Resources.StandInPut("Items/Item Gun Laser", MakeGun());

            var directorObject = new GameObject("Enemy Director");
            directorObject.SetActive(false);
            Director = directorObject.AddComponent<EnemyDirector>();
            if (withRobe) Director.enemiesDifficulty2.Add(Setup("Enemy - Robe", MakeRobe()));
            if (withBeamer) Director.enemiesDifficulty3.Add(Setup("Enemy - Beamer", MakeBeamer()));
            Director.enemiesDifficulty1.Add(Setup("Enemy - Duck", MakePlain("Duck")));
            directorObject.SetActive(true);
        }

        /// <summary>A player standing at a position; the local one when owner is this machine's player.</summary>
        public static PlayerAvatar AddPlayer(string name, Vector3 position, Player owner = null)
        {
            owner ??= PhotonNetwork.AddRemotePlayer(name);
            var go = new GameObject("Player " + name) { layer = LayerMask.NameToLayer("Player") };
            go.transform.position = position;
            var view = go.AddComponent<PhotonView>();
            view.Owner = owner;
            var avatar = go.AddComponent<PlayerAvatar>();
            avatar.playerName = name;
            avatar.steamID = "7656" + owner.ActorNumber;
            avatar.isLocal = owner == PhotonNetwork.LocalPlayer;
            avatar.photonView = view;
            avatar.playerHealth = go.AddComponent<PlayerHealth>();
            avatar.playerHealth.playerAvatar = avatar;
            var body = go.AddComponent<Rigidbody>();
            avatar.tumble = go.AddComponent<PlayerTumble>();
            avatar.tumble.rb = body;
            avatar.tumble.physGrabObject = go.AddComponent<PhysGrabObject>();
            var vision = new GameObject("Vision");
            vision.transform.SetParent(go.transform, false);
            vision.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            avatar.PlayerVisionTarget = vision.AddComponent<PlayerVisionTarget>();
            avatar.PlayerVisionTarget.VisionTransform = vision.transform;
            Game.PlayerList.Add(avatar);
            return avatar;
        }

        /// <summary>A wall: a solid box on the Default layer, centred at a point.</summary>
        public static GameObject AddBox(string name, Vector3 center, Vector3 size)
        {
            var go = new GameObject(name) { layer = LayerMask.NameToLayer("Default") };
            go.transform.position = center;
            go.AddComponent<BoxCollider>().size = size;
            return go;
        }

        /// <summary>Spawns a registered enemy as the level does: a copy of its prefab, switched on, then spawned.</summary>
        public static EnemyParent Spawn(string prefabName, Vector3 position)
        {
            if (!LevelGenerator.SpawnablePrefabs.TryGetValue(prefabName, out var prefab))
                prefab = AllSetups().Where(s => s.name == prefabName).SelectMany(s => s.spawnObjects)
                                    .Select(r => (r as PrefabRef<GameObject>)?.Prefab).FirstOrDefault(p => p);
            if (!prefab) return null;
            var copy = Object.Instantiate(prefab, position, Quaternion.identity);
            var parent = copy.GetComponent<EnemyParent>();
            parent.Spawn();
            return parent;
        }

        public static IEnumerable<EnemySetup> AllSetups() =>
            Director.enemiesDifficulty1.Concat(Director.enemiesDifficulty2).Concat(Director.enemiesDifficulty3);

        static EnemySetup Setup(string name, GameObject prefab)
        {
            var setup = ScriptableObject.CreateInstance<EnemySetup>();
            setup.name = name;
            setup.rarityPreset = ScriptableObject.CreateInstance<RarityPreset>();
            setup.rarityPreset.chance = 50f;
            setup.spawnObjects.Add(new PrefabRef<GameObject> { Prefab = prefab });
            return setup;
        }

        // EnemyParent > Enable > Enemy (the controller) and Rigidbody (the body that follows it).
        static (GameObject root, Enemy enemy, EnemyRigidbody body) MakeEnemy(string name)
        {
            var root = new GameObject(name);
            root.transform.SetParent(prefabs.transform, false);
            var parent = root.AddComponent<EnemyParent>();
            parent.enemyName = name;
            var enable = Child(root, "Enable");
            enable.SetActive(false);
            parent.EnableObject = enable;

            var controller = Child(enable, "Enemy");
            var enemy = controller.AddComponent<Enemy>();
            parent.Enemy = enemy;
            enemy.EnemyParent = parent;
            controller.AddComponent<PhotonView>();
            controller.AddComponent<EnemyStateSpawn>();
            enemy.Vision = controller.AddComponent<EnemyVision>();
            controller.AddComponent<EnemyStateInvestigate>();
            var health = controller.AddComponent<EnemyHealth>();
            health.impactLightDamage = 3;
            enemy.NavMeshAgent = controller.AddComponent<EnemyNavMeshAgent>();
            var follow = Child(controller, "Follow Target");
            follow.transform.localPosition = new Vector3(0f, 0.9f, 0f);

            var bodyObject = Child(enable, "Rigidbody");
            bodyObject.layer = LayerMask.NameToLayer("PhysGrabObject");
            bodyObject.transform.localPosition = new Vector3(0f, 0.9f, 0f);
            var body = bodyObject.AddComponent<EnemyRigidbody>();
            enemy.Rigidbody = body;
            body.enemy = enemy;
            body.followTarget = follow.transform;
            body.rb = bodyObject.AddComponent<Rigidbody>();
            body.rb.isKinematic = true;
            body.physGrabObject = bodyObject.AddComponent<PhysGrabObject>();
            return (root, enemy, body);
        }

        static GameObject MakeRobe()
        {
            var (root, enemy, body) = MakeEnemy("Enemy - Robe");
            enemy.gameObject.AddComponent<EnemyRobe>();
            var collision = Child(body.gameObject, "Player Collision");
            var capsule = collision.AddComponent<CapsuleCollider>();
            capsule.isTrigger = true;
            body.playerCollision = capsule;
            var solid = Child(body.gameObject, "Collider");
            solid.layer = body.gameObject.layer;
            solid.tag = "Phys Grab Object";
            var boxCollider = solid.AddComponent<BoxCollider>();
            boxCollider.size = new Vector3(0.6f, 1.8f, 0.6f);
            boxCollider.sharedMaterial = new PhysicsMaterial { name = "Enemy Feet" };
            solid.AddComponent<PhysGrabObjectCollider>();
            var visuals = Child(body.gameObject, "Visuals");
            visuals.AddComponent<EnemyRobeAnim>();
            visuals.AddComponent<Animator>();
            var mesh = Child(visuals, "Robe Mesh");
            mesh.AddComponent<MeshFilter>();
            mesh.AddComponent<MeshRenderer>().sharedMaterial = new Material(EnemyShader()) { name = "Robe" };
            var glow = Child(visuals, "Robe Light");
            glow.AddComponent<Light>();
            var sound = Child(visuals, "Robe Sound");
            sound.AddComponent<AudioSource>().outputAudioMixerGroup = Mixer;
            return root;
        }

        static GameObject MakeBeamer()
        {
            var (root, enemy, _) = MakeEnemy("Enemy - Beamer");
            var beamer = enemy.gameObject.AddComponent<EnemyBeamer>();
            var laserObject = Child(enemy.gameObject, "Laser");
            beamer.laser = laserObject.AddComponent<SemiLaser>();
            beamer.laser.soundLaserLoop.Sounds = new[] { new AudioClip { name = "beamer loop" } };
            laserObject.AddComponent<LineRenderer>();
            laserObject.AddComponent<Light>();
            laserObject.AddComponent<AudioSource>().outputAudioMixerGroup = Mixer;
            var hurt = Child(laserObject, "Hurt Collider");
            hurt.AddComponent<HurtCollider>().enemyHost = enemy;
            return root;
        }

        static GameObject MakePlain(string name) => MakeEnemy("Enemy - " + name).root;

        static GameObject MakeGun()
        {
            var gun = new GameObject("Item Gun Laser");
            gun.transform.SetParent(prefabs.transform, false);
            var item = gun.AddComponent<ItemGun>();
            var flash = Child(gun, "Muzzle Flash");
            var particles = flash.AddComponent<ParticleSystem>();
            var shader = Shader.Declare("Particles/Standard Unlit", ("_MainTex", ShaderPropertyType.Texture), ("_Color", ShaderPropertyType.Color),
                                        ("_Mode", ShaderPropertyType.Float), ("_SrcBlend", ShaderPropertyType.Float),
                                        ("_DstBlend", ShaderPropertyType.Float), ("_ZWrite", ShaderPropertyType.Float), ("_ColorMode", ShaderPropertyType.Float));
            var mat = new Material(shader) { name = "Gun Flash" };
            mat.SetColor("_Color", new Color(0.2f, 0.6f, 1f));
            mat.SetFloat("_DstBlend", 1f);
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = mat;
            item.muzzleFlashPrefab = flash;
            return gun;
        }

        static Shader EnemyShader() =>
            Shader.Find("Hurtable/Enemy") ?? Shader.Declare("Hurtable/Enemy", ("_AlbedoTexture", ShaderPropertyType.Texture), ("_AlbedoColor", ShaderPropertyType.Color),
                ("_NormalTexture", ShaderPropertyType.Texture), ("_NormalStrength", ShaderPropertyType.Float), ("_EmissionColor", ShaderPropertyType.Color),
                ("_EmissionTexture", ShaderPropertyType.Texture), ("_ColorOverlay", ShaderPropertyType.Color), ("_ColorOverlayAmount", ShaderPropertyType.Float));

        static GameObject Child(GameObject parent, string name)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            return go;
        }
    }
}
