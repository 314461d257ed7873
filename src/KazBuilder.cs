/*
 * Clones the game's Robe enemy prefab into a hidden, persistent holder, strips it down, grafts on
 * the rigged model that RigKazuya loads, and registers the result as a new enemy through REPOLib.
 * BuildAndRegister drives the whole build in one pass. It finds Robe and Beamer in the director's
 * difficulty lists, then removes Robe's own scripts and switches off its animators, renderers,
 * lights, autoplaying audio and events. Next it dresses and scales the model, replaces the grab
 * colliders, copies the Beamer laser and wires up a KazuyaAI. The static helpers below do the
 * mesh, material, collider and audio work; only Setup and tried keep state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using REPOLib.Modules;
using REPOLib.Objects.Sdk;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Events;

namespace Kazuya;

// Builds Kazuya from REPO's own assets. We take REPO's Robe enemy: its
// scripts, animators, renderers and lights are switched off or removed,
// and its events are cleared. What the mod gives him: his model in
// kazuya.rig, his animations in kazuya.anim, and the Beamer's laser as
// the Devil Beam.
internal static class KazBuilder
{
    /// <summary>
    /// Used both as the cloned prefab's name and as the name of the copied EnemySetup.
    /// </summary>
    public const string PrefabName = "Enemy - Kazuya";
    /// <summary>
    /// The copied EnemySetup; it is set only near the end of a build that gets that far, and stays
    /// null if the build throws earlier.
    /// </summary>
    public static EnemySetup Setup;
    private static bool tried;

    public static void BuildAndRegister(EnemyDirector director)
    {
        // The flag is set before any work, so a build that throws part way, for example when no
        // Robe is found, is never tried again.
        if (tried)
            return;
        tried = true;

        // Pools the three difficulty lists in order; Where(s => s) uses Unity's bool conversion,
        // so null or destroyed setups are dropped before their names are read.
        List<EnemySetup> setups = director.enemiesDifficulty1.Concat(director.enemiesDifficulty2).Concat(director.enemiesDifficulty3).Where(s => s).ToList();
        // The first name containing "Robe" wins, so tier 1 entries are checked before tier 2 and
        // tier 3.
        EnemySetup robeSetup = setups.FirstOrDefault(s => s.name.Contains("Robe"));
        if (robeSetup == null)
            throw new Exception("Could not find REPO's Robe enemy to build on. The game may have been updated.");
        GameObject robePrefab = PrefabOf(robeSetup);
        if (robePrefab == null)
            throw new Exception("The Robe enemy has no prefab.");
        // The Beamer is optional: a missing setup, prefab or EnemyBeamer leaves beamerLaser null,
        // which later gives a warning rather than an exception.
        EnemySetup beamerSetup = setups.FirstOrDefault(s => s.name.Contains("Beamer"));
        GameObject beamerPrefab = beamerSetup ? PrefabOf(beamerSetup) : null;
        SemiLaser beamerLaser = beamerPrefab ? beamerPrefab.GetComponentInChildren<EnemyBeamer>(true)?.laser : null;

        byte[] rigBytes = KazAssets.Read("kazuya.rig");
        byte[] animBytes = KazAssets.Read("kazuya.anim");

        // The holder is inactive, so the clone placed under it stays inactive in the hierarchy and
        // does not wake while it serves as a template; the hide flags and DontDestroyOnLoad keep
        // it out of view and alive across scene loads.
        GameObject holder = new GameObject("Kazuya Prefabs");
        holder.SetActive(false);
        holder.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(holder);

        // All edits below apply to this copy; the Robe prefab asset itself is left as it is.
        GameObject prefab = UnityEngine.Object.Instantiate(robePrefab, holder.transform);
        prefab.name = PrefabName;

        EnemyParent parent = prefab.GetComponent<EnemyParent>();
        Enemy enemy = prefab.GetComponentInChildren<Enemy>(true);
        EnemyRigidbody erb = prefab.GetComponentInChildren<EnemyRigidbody>(true);
        if (!enemy || !erb)
            throw new Exception("The Robe prefab is missing its Enemy or EnemyRigidbody.");

        // The mixer group comes from the first Robe audio source that has one, and the three new
        // sources reuse it; it is null if none has a group.
        AudioMixerGroup mixer = prefab.GetComponentsInChildren<AudioSource>(true).Select(a => a.outputAudioMixerGroup).FirstOrDefault(g => g);
        // The shared material of the first non-particle renderer is the template for Opaque; when
        // it is null, Opaque falls back to the Standard shader.
        Material baseMat = prefab.GetComponentsInChildren<Renderer>(true).Where(r => r is not ParticleSystemRenderer).Select(r => r.sharedMaterial).FirstOrDefault(m => m);

        // Robe's own scripts go.
        foreach (MonoBehaviour script in prefab.GetComponentsInChildren<MonoBehaviour>(true))
            if (script && script.GetType().Name.StartsWith("EnemyRobe"))
                UnityEngine.Object.DestroyImmediate(script);

        // Robe's animators are set down where only his model is to move.
        foreach (Animator animator in prefab.GetComponentsInChildren<Animator>(true))
            animator.enabled = false;

        // None of Robe's parts renders or glows.
        foreach (Renderer robeRenderer in prefab.GetComponentsInChildren<Renderer>(true))
            robeRenderer.enabled = false;
        foreach (Light robeLight in prefab.GetComponentsInChildren<Light>(true))
            robeLight.enabled = false;

        // Robe's sources are kept, but they no longer play on their own when the clone wakes.
        foreach (AudioSource robeSource in prefab.GetComponentsInChildren<AudioSource>(true))
            robeSource.playOnAwake = false;

        // Each event is swapped for a new empty UnityEvent, which drops whatever listeners the
        // Robe prefab had wired in.
        EnemyStateSpawn robeSpawn = enemy.GetComponent<EnemyStateSpawn>();
        if (robeSpawn)
            robeSpawn.OnSpawn = new UnityEvent();
        EnemyVision robeVision = enemy.GetComponent<EnemyVision>();
        if (robeVision)
            robeVision.onVisionTriggered = new UnityEvent();
        EnemyStateInvestigate robeInvestigate = enemy.GetComponent<EnemyStateInvestigate>();
        if (robeInvestigate)
        {
            robeInvestigate.onInvestigateTriggered = new UnityEvent();
            robeInvestigate.OnlyEvent = true;
        }
        EnemyHealth robeHealth = enemy.GetComponent<EnemyHealth>();
        if (robeHealth)
        {
            robeHealth.onHurt = new UnityEvent();
            robeHealth.onDeathStart = new UnityEvent();
            robeHealth.onDeath = new UnityEvent();
            robeHealth.onObjectHurt = new UnityEvent();
            // Health comes from config; impactHurt is forced on.
            robeHealth.health = Plugin.Health.Value;
            robeHealth.impactHurt = true;
            // Only zero or negative impact damages are replaced (5, 15, 40); any positive value
            // Robe already had is kept.
            if (robeHealth.impactLightDamage <= 0)
                robeHealth.impactLightDamage = 5;
            if (robeHealth.impactMediumDamage <= 0)
                robeHealth.impactMediumDamage = 15;
            if (robeHealth.impactHeavyDamage <= 0)
                robeHealth.impactHeavyDamage = 40;
        }

        // Robe's own rigidbody events are cleared.
        foreach (FieldInfo eventField in typeof(EnemyRigidbody).GetFields(BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public))
            if (eventField.FieldType == typeof(UnityEvent))
                eventField.SetValue(erb, new UnityEvent());

        // Result supplies the model Root, its Parts, a ByName bone table and the Animation used
        // below.
        RigKazuya.Result res = RigKazuya.Load(rigBytes, animBytes, "Kazuya Model");
        GameObject model = res.Root;

        // His model takes the layer of the enemy body.
        int bodyLayer = erb.gameObject.layer;
        foreach (Transform child in model.GetComponentsInChildren<Transform>(true))
            child.gameObject.layer = bodyLayer;

        // Captures res; a missing name leaves t at its default, so the caller gets null.
        Transform Bone(string n) // a named bone, or none
        {
            res.ByName.TryGetValue(n, out Transform t);
            return t;
        }

        // Dress runs first and empties the hidden submeshes, so DoubleSided then copies only the
        // triangles that are drawn.
        foreach (RigKazuya.Part part in res.Parts)
            Dress(part, baseMat);

        // Exp_devil's mesh is doubled, each sheet copied back-face flipped,
        // so it shows from both sides.
        foreach (RigKazuya.Part part in res.Parts)
            if (part.Renderer.name.Contains("exp_devil"))
                DoubleSided(part.Renderer.sharedMesh);

        // AlwaysAnimate keeps the bones moving even when the model is off screen.
        Animation anim = res.Animation;
        anim.cullingType = AnimationCullingType.AlwaysAnimate;
        // The idle pose is sampled at time 0, so the bone heights measured next come from that
        // pose.
        AnimationClip idle = anim.GetClip("Idle");
        if (idle)
            idle.SampleAnimation(model, 0f);

        Transform head = Bone("Head");
        Transform headTop = Bone("ATH_Head_Top");
        Transform[] contacts = Contacts.Select(Bone).Where(t => t).ToArray();
        // Head height in model units before scaling: the head-top marker if present, else Head
        // plus 0.12, else 1.75.
        float topY = headTop ? model.transform.InverseTransformPoint(headTop.position).y
            : head ? model.transform.InverseTransformPoint(head.position).y + 0.12f : 1.75f;
        // The lowest foot marker height, or 0 when no contact bone exists.
        float lowest = contacts.Length != 0 ? contacts.Min(t => model.transform.InverseTransformPoint(t.position).y) : 0f;

        // Example: Height 1.9 with topY 1.75 gives a scale of about 1.086; the 0.5 floor keeps a
        // tiny or negative topY from blowing up the scale (topY 0.2 gives 1.9 / 0.5 = 3.8).
        float scale = Plugin.Height.Value / Mathf.Max(0.5f, topY);
        // worldPositionStays false, so the local values below apply in erb space.
        model.transform.SetParent(erb.transform, false);
        model.transform.localScale = Vector3.one * scale;
        model.transform.localRotation = Quaternion.identity;
        // ColliderFloor still sees Robe's colliders here, because RebuildBody and AddLimbColliders
        // run later; a capsule of height 2 centred on erb gives -1, dropping the model 1 unit.
        model.transform.localPosition = Vector3.up * ColliderFloor(erb.transform);

        if (robeHealth)
            robeHealth.meshParent = model.transform;

        RebuildBody(erb, Plugin.Height.Value);

        // Bdu is his body.
        RigKazuya.Part bdu = res.Parts.FirstOrDefault(p => p.Renderer.name.Contains("bdu"));
        // Limb capsules follow the bones of the bdu renderer, or of the first part when there is
        // no bdu.
        AddLimbColliders(bdu != null ? bdu.Renderer : res.Parts[0].Renderer);

        SemiLaser devilBeam = null;
        if (beamerLaser)
        {
            // The Devil Beam is a copy of the Beamer's laser, its hurt
            // colliders owned by Kazuya.
            GameObject beamPrefab = UnityEngine.Object.Instantiate(beamerLaser.gameObject, prefab.transform);
            beamPrefab.name = "Kazuya Devil Beam";
            // The copy is instantiated under the prefab root and reset to that root's origin, with
            // no rotation and unit scale.
            beamPrefab.transform.localPosition = Vector3.zero;
            beamPrefab.transform.localRotation = Quaternion.identity;
            beamPrefab.transform.localScale = Vector3.one;
            devilBeam = beamPrefab.GetComponent<SemiLaser>();
            // Every hurt collider on the copy is credited to this clone's Enemy, cannot kill
            // outright and deals the configured damage.
            foreach (HurtCollider hurt in beamPrefab.GetComponentsInChildren<HurtCollider>(true))
            {
                hurt.enemyHost = enemy;
                hurt.playerKill = false;
                hurt.playerDamage = Plugin.BeamDamage.Value;
            }
        }
        else
            Plugin.Log.LogWarning("[Kazuya] Couldn't find the Beamer's laser: the Devil Beam will be a plain line with no damage.");

        KazuyaAI ai = enemy.gameObject.AddComponent<KazuyaAI>();
        ai.model = model.transform;
        ai.rig = res;
        // The static SharedRig points at this build's rig; tried allows only one build per run.
        KazuyaAI.SharedRig = res;
        ai.anim = anim;
        ai.head = head;
        ai.eyeL = Bone("L_Eye_Joint");
        ai.eyeR = Bone("R_Eye_Joint");
        ai.handR = Bone("R_Hand");
        ai.handL = Bone("L_Hand");
        ai.contacts = contacts;
        // Converts the foot marker height to erb space with the same scale: lowest 0.02 times
        // scale 1.086 gives about 0.022.
        ai.sole = lowest * scale;
        ai.scale = scale;
        // Read after the position is set from ColliderFloor, so it is the model's resting offset.
        ai.modelHome = model.transform.localPosition;
        ai.laser = devilBeam;

        // Each source is fully 3D, has a linear falloff from 2 out to its max distance (25, 20,
        // 15) and no doppler, and goes through Robe's mixer group.
        ai.voice = NewSource(model.transform, "Kazuya Voice", mixer, false, 25f);
        ai.sfx = NewSource(model.transform, "Kazuya Sfx", mixer, false, 20f);
        ai.steps = NewSource(model.transform, "Kazuya Steps", mixer, false, 15f);
        ai.mixer = mixer;

        parent.enemyName = "Kazuya";
        parent.enemyNameLocalized = null;
        // Config is clamped to 1..3, then shifted to an enum index: 5 gives 3 and index 2; 0 gives
        // 1 and index 0.
        parent.difficulty = (EnemyParent.Difficulty)(Mathf.Clamp(Plugin.Difficulty.Value, 1, 3) - 1);
        parent.SpawnedTimeMin = 180f;
        parent.SpawnedTimeMax = 300f;
        parent.DespawnedTimeMin = 60f;
        parent.DespawnedTimeMax = 120f;

        // A copy of Robe's setup, so Robe keeps its own rarity while this one gets a new preset at
        // the configured chance.
        Setup = UnityEngine.Object.Instantiate(robeSetup);
        Setup.name = PrefabName;
        RarityPreset rarity = ScriptableObject.CreateInstance<RarityPreset>();
        rarity.name = "Rarity - Kazuya";
        rarity.chance = Plugin.Rarity.Value;
        Setup.rarityPreset = rarity;
        UnityEngine.Object.DontDestroyOnLoad(Setup);
        UnityEngine.Object.DontDestroyOnLoad(rarity);
        EnemyContent content = ScriptableObject.CreateInstance<EnemyContent>();
        // The private fields of the new content object are set by name through reflection; its
        // only spawn object is the Kazuya prefab.
        AccessTools.Field(typeof(EnemyContent), "_setup").SetValue(content, Setup);
        AccessTools.Field(typeof(EnemyContent), "_spawnObjects").SetValue(content, new List<GameObject> { prefab });
        Enemies.RegisterEnemy(content);

        Plugin.Log.LogInfo($"[Kazuya] Registered (tier {Plugin.Difficulty.Value}, {anim.GetClipCount()} animations, scale {scale:0.00}, laser {(devilBeam ? "Beamer's" : "none")}, files from {KazAssets.Folder}).");
    }

    /// <summary>
    /// Returns the first spawn reference whose prefab is live and has an EnemyParent on its root,
    /// or null if there is none.
    /// </summary>
    private static GameObject PrefabOf(EnemySetup s) => s.spawnObjects.Select(r => ((PrefabRef<GameObject>)r)?.Prefab).FirstOrDefault(p => p && p.GetComponent<EnemyParent>());

    /// <summary>
    /// Builds one material per submesh, so slot i always matches submesh i; hidden submeshes keep a
    /// slot but lose their triangles.
    /// </summary>
    private static void Dress(RigKazuya.Part part, Material baseMat)
    {
        Mesh mesh = part.Renderer.sharedMesh;
        Material[] mats = new Material[part.Submeshes.Count];
        for (int i = 0; i < mats.Length; i++)
        {
            RigKazuya.Submesh sub = part.Submeshes[i];
            if (HiddenMaterials.Any(h => sub.Material.Contains(h)))
            {
                // Empties the submesh instead of removing it, so the later submesh indices do not
                // shift.
                mesh.SetTriangles(new int[0], i);
                mats[i] = Opaque(baseMat, null, sub.Material);
            }
            else
            {
                Texture2D tex = KazAssets.Texture(sub.Albedo);
                // Matching is by substring of the material name; "evileeye_emissive" is cut out
                // and, since it contains "emissive", also glows.
                bool cutout = CutoutMaterials.Any(c => sub.Material.Contains(c));
                mats[i] = cutout ? Cutout(tex, sub.Material, sub.Material.Contains("emissive"))
                    : Opaque(baseMat, tex, sub.Material);
            }
        }
        part.Renderer.sharedMaterials = mats;
    }

    /// <summary>
    /// Appends a second copy of every vertex with negated normals, copying UVs and bone weights
    /// only when those arrays match the vertex count. Each submesh keeps its triangles and adds
    /// mirrored ones offset by n, with the 2nd and 3rd index swapped to reverse winding: with n =
    /// 100, (0,1,2) gains (100,102,101).
    /// </summary>
    private static void DoubleSided(Mesh mesh)
    {
        int n = mesh.vertexCount;
        Vector3[] verts = mesh.vertices, normals = mesh.normals; Vector2[] uvs = mesh.uv; BoneWeight[] weights = mesh.boneWeights;
        Array.Resize(ref verts, n * 2);
        // Copies within one array, from 0..n-1 to n..2n-1; the ranges do not overlap.
        Array.Copy(verts, 0, verts, n, n);
        if (normals.Length == n)
        {
            Array.Resize(ref normals, n * 2);
            for (int i = 0; i < n; i++)
                normals[n + i] = -normals[i];
        }
        if (uvs.Length == n)
        {
            Array.Resize(ref uvs, n * 2);
            Array.Copy(uvs, 0, uvs, n, n);
        }
        if (weights.Length == n)
        {
            Array.Resize(ref weights, n * 2);
            Array.Copy(weights, 0, weights, n, n);
        }
        // Every submesh's new index list is built before the mesh is changed.
        int[][] copies = new int[mesh.subMeshCount][];
        for (int s = 0; s < copies.Length; s++)
        {
            int[] tris = mesh.GetTriangles(s);
            int[] more = new int[tris.Length * 2];
            Array.Copy(tris, more, tris.Length);
            for (int i = 0; i < tris.Length; i += 3)
            {
                more[tris.Length + i] = tris[i] + n;
                more[tris.Length + i + 1] = tris[i + 2] + n;
                more[tris.Length + i + 2] = tris[i + 1] + n;
            }
            copies[s] = more;
        }
        // 16-bit indices reach only 65535, so 40,000 vertices doubled to 80,000 needs 32-bit
        // indices; the format is switched before the vertices are assigned.
        if (n * 2 > 65535)
            mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
        // The vertices go in before the triangles, so the new indices n..2n-1 are in range when
        // SetTriangles runs.
        mesh.vertices = verts;
        if (normals.Length == n * 2)
            mesh.normals = normals;
        if (uvs.Length == n * 2)
            mesh.uv = uvs;
        if (weights.Length == n * 2)
            mesh.boneWeights = weights;
        for (int s = 0; s < copies.Length; s++)
            mesh.SetTriangles(copies[s], s);
        mesh.RecalculateBounds();
        Plugin.Log.LogInfo($"[Kazuya] {mesh.name}: two-sided ({n} -> {n * 2} vertices).");
    }

    /// <summary>
    /// Copies Robe's material, or else a Standard one, and then touches only the properties the
    /// shader has: the albedo goes in, the tint becomes white, normal maps and emission are
    /// cleared, metal is off, and smoothness, fresnel, tiling and offset get fixed values. Hidden
    /// submeshes pass a null albedo.
    /// </summary>
    private static Material Opaque(Material baseMat, Texture2D albedo, string name)
    {
        Material mat = baseMat ? new Material(baseMat) : new Material(Shader.Find("Standard"));
        mat.name = "Kazuya " + name;
        foreach (string baseProp in new[] { "_BaseTexture", "_MainTex", "_BaseMap", "_AlbedoTexture" })
            if (mat.HasProperty(baseProp))
                mat.SetTexture(baseProp, albedo);
        foreach (string colorProp in new[] { "_BaseColor", "_Color", "_AlbedoColor" })
            if (mat.HasProperty(colorProp))
                mat.SetColor(colorProp, Color.white);
        if (mat.HasProperty("_NormalTexture"))
            mat.SetTexture("_NormalTexture", null);
        if (mat.HasProperty("_BumpMap"))
            mat.SetTexture("_BumpMap", null);
        if (mat.HasProperty("_NormalStrength"))
            mat.SetFloat("_NormalStrength", 0f);
        if (mat.HasProperty("_EmissionColor"))
            mat.SetColor("_EmissionColor", Color.black);
        if (mat.HasProperty("_EmissionTexture"))
            mat.SetTexture("_EmissionTexture", Texture2D.blackTexture);
        if (mat.HasProperty("_EmissionMap"))
            mat.SetTexture("_EmissionMap", Texture2D.blackTexture);
        if (mat.HasProperty("_Metallic"))
            mat.SetFloat("_Metallic", 0f);
        if (mat.HasProperty("_MetallicTexture"))
            mat.SetTexture("_MetallicTexture", Texture2D.blackTexture);
        if (mat.HasProperty("_Smoothness"))
            mat.SetFloat("_Smoothness", 0.3f);
        if (mat.HasProperty("_SmoothnessTexture"))
            mat.SetTexture("_SmoothnessTexture", Texture2D.whiteTexture);
        if (mat.HasProperty("_FresnelAmount"))
            mat.SetFloat("_FresnelAmount", 0.1f);
        if (mat.HasProperty("_TilingX"))
        {
            mat.SetFloat("_TilingX", 1f);
            mat.SetFloat("_TilingY", 1f);
        }
        if (mat.HasProperty("_OffsetX"))
        {
            mat.SetFloat("_OffsetX", 0f);
            mat.SetFloat("_OffsetY", 0f);
        }
        return mat;
    }

    /// <summary>
    /// Puts a Standard material into alpha-test mode: texels with alpha under 0.4 are discarded,
    /// culling is off so both faces draw, and it renders in the AlphaTest queue. When glow is set,
    /// the albedo doubles as the emission map, tinted (1.5, 0.3, 0.3).
    /// </summary>
    private static Material Cutout(Texture2D albedo, string name, bool glow)
    {
        Material mat = new Material(Shader.Find("Standard"))
        {
            name = "Kazuya " + name,
            mainTexture = albedo,
        };
        mat.SetFloat("_Mode", 1); // Cutout
        mat.SetFloat("_Cutoff", 0.4f);
        mat.EnableKeyword("_ALPHATEST_ON");
        mat.DisableKeyword("_ALPHABLEND_ON");
        mat.DisableKeyword("_ALPHAPREMULTIPLY_ON");
        mat.SetOverrideTag("RenderType", "TransparentCutout");
        mat.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.One);
        mat.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.Zero);
        mat.SetInt("_ZWrite", 1);
        mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
        mat.SetFloat("_Glossiness", 0.25f);
        mat.SetFloat("_Metallic", 0f);
        if (glow)
        {
            mat.EnableKeyword("_EMISSION");
            mat.SetColor("_EmissionColor", new Color(1f, 0.2f, 0.2f) * 1.5f);
            mat.SetTexture("_EmissionMap", albedo);
        }
        mat.renderQueue = (int)UnityEngine.Rendering.RenderQueue.AlphaTest;
        return mat;
    }

    // Robe's solid grab colliders are replaced by one capsule on the erb.
    private static void RebuildBody(EnemyRigidbody erb, float height)
    {
        Transform t = erb.transform;
        int layer = -1;
        PhysicsMaterial feet = null;
        foreach (Collider c in t.GetComponentsInChildren<Collider>(true))
        {
            // Keeps triggers, the player collision collider, untagged colliders and anything under
            // a skinned renderer; only Robe's solid grab colliders are removed.
            if (c.isTrigger || c == erb.playerCollision || !c.CompareTag("Phys Grab Object") || c.GetComponentInParent<SkinnedMeshRenderer>())
                continue;
            // The first removed collider supplies the layer and physics material for the new
            // capsule.
            if (layer < 0)
            {
                layer = c.gameObject.layer;
                feet = c.sharedMaterial;
            }
            GameObject owner = c.gameObject;
            UnityEngine.Object.DestroyImmediate(c);
            // DestroyImmediate makes the removal visible at once, so the grab component goes only
            // when its object has no collider left.
            if (!owner.GetComponent<Collider>())
            {
                PhysGrabObjectCollider holder = owner.GetComponent<PhysGrabObjectCollider>();
                if (holder)
                    UnityEngine.Object.DestroyImmediate(holder);
            }
        }
        // The named layer is the fallback when Robe had no grab collider to copy.
        if (layer < 0)
            layer = LayerMask.NameToLayer("PhysGrabObject");
        GameObject body = new GameObject("Kazuya Body Collider") { layer = layer, tag = "Phys Grab Object" };
        body.transform.SetParent(t, false);
        CapsuleCollider cc = body.AddComponent<CapsuleCollider>();
        cc.direction = 1;
        cc.radius = 0.32f;
        // Example: Height 1.9 gives 1.615; 3.5 would give 2.975, clamped to 2.6; 1.0 gives 0.85,
        // raised to 1. The capsule is centred on erb's origin.
        cc.height = Mathf.Clamp(height * 0.85f, 1f, 2.6f);
        cc.center = Vector3.zero;
        cc.sharedMaterial = feet;
        body.AddComponent<PhysGrabObjectCollider>();
        erb.gravity = true;
        erb.stunFromFall = false;
        erb.grabStun = true;
        Rigidbody rb = t.GetComponent<Rigidbody>();
        // Centre of mass sits at erb's origin, where the capsule is centred.
        if (rb)
            rb.centerOfMass = Vector3.zero;
    }

    // A grab capsule per bone run of his limbs.
    private static void AddLimbColliders(SkinnedMeshRenderer skin)
    {
        // Without the named layer, or without a renderer, no limb capsules are added.
        int layer = LayerMask.NameToLayer("StaticGrabObject");
        if (layer < 0 || !skin)
            return;
        Dictionary<string, Transform> byName = new Dictionary<string, Transform>();
        // When a bone name repeats, the first occurrence wins.
        foreach (Transform bone in skin.bones)
            if (bone && !byName.ContainsKey(bone.name))
                byName[bone.name] = bone;
        string[,] limbs =
        {
            { "Hip", "Spine2" }, { "Spine2", "Neck" }, { "Neck", "ATH_Head_Top" },
            { "L_Arm", "L_Elbow" }, { "L_Elbow", "L_Hand" }, { "R_Arm", "R_Elbow" }, { "R_Elbow", "R_Hand" },
            { "L_UpLeg", "L_Leg" }, { "L_Leg", "L_Foot" }, { "R_UpLeg", "R_Leg" }, { "R_Leg", "R_Foot" },
        };
        for (int i = 0; i < limbs.GetLength(0); i++)
        {
            if (!byName.TryGetValue(limbs[i, 0], out Transform bone) || !byName.TryGetValue(limbs[i, 1], out Transform child))
                continue;
            // The run from a bone to its child, in the bone's local space.
            Vector3 dir = bone.InverseTransformPoint(child.position);
            // Local length times lossyScale.x approximates the world length; runs shorter than
            // 0.12 are skipped.
            float scale = Mathf.Max(0.0001f, bone.lossyScale.x);
            if (dir.magnitude * scale < 0.12f)
                continue;
            GameObject limb = new GameObject("Grab " + bone.name) { layer = layer, tag = "Phys Grab Object" };
            limb.transform.SetParent(bone, false);
            limb.AddComponent<PhysGrabObjectCollider>();
            // Turns the limb's local Y axis, the capsule axis (direction 1), along the run.
            limb.transform.localRotation = Quaternion.FromToRotation(Vector3.up, dir.normalized);
            // Radius is 20% of the world length, clamped to 0.06..0.15, then turned back into
            // local units: a length of 0.5 gives 0.1, which at scale 1.086 is about 0.092 locally.
            float radius = Mathf.Clamp(dir.magnitude * scale * 0.2f, 0.06f, 0.15f) / scale;
            CapsuleCollider cc = limb.AddComponent<CapsuleCollider>();
            cc.direction = 1;
            cc.radius = radius;
            // Adding 2r makes the rounded ends reach the two joints; the centre sits halfway along
            // the run.
            cc.height = dir.magnitude + radius * 2f;
            cc.center = new Vector3(0f, dir.magnitude * 0.5f, 0f);
        }
    }

    // How far below his centre the lowest rigidbody collider goes, so the
    // model rests his soles at the ground rather than his middle.
    private static float ColliderFloor(Transform body)
    {
        // float.MaxValue marks "nothing found"; if no solid capsule, box or sphere exists, the
        // result is 0.
        float floor = float.MaxValue;
        foreach (Collider c in body.GetComponentsInChildren<Collider>(true))
        {
            if (c.isTrigger)
                continue;
            Transform col = c.transform;
            IEnumerable<Vector3> points;
            if (c is CapsuleCollider cap)
            {
                // Samples both ends of the capsule axis plus the point one radius below the
                // centre, in the collider's space; each is then mapped through world space into
                // body space.
                Vector3 axis = cap.direction == 0 ? Vector3.right : cap.direction == 1 ? Vector3.up : Vector3.forward;
                float reach = Mathf.Max(cap.height * 0.5f, cap.radius);
                points = new[] { cap.center - axis * reach, cap.center + axis * reach, cap.center - Vector3.up * cap.radius };
            }
            else if (c is BoxCollider box)
            {
                Vector3 half = box.size * 0.5f;
                List<Vector3> corners = new List<Vector3>();
                for (int i = 0; i < 8; i++)
                    corners.Add(box.center + Vector3.Scale(half, new Vector3((i & 1) * 2 - 1, (i & 2) - 1, ((i & 4) >> 1) - 1)));
                points = corners;
            }
            else if (c is SphereCollider sphere)
            {
                points = new[] { sphere.center - Vector3.up * sphere.radius };
            }
            else
            {
                // Other collider types, such as mesh colliders, are ignored.
                continue;
            }
            foreach (Vector3 p in points)
                floor = Mathf.Min(floor, body.InverseTransformPoint(col.TransformPoint(p)).y);
        }
        return floor == float.MaxValue ? 0f : floor;
    }

    /// <summary>
    /// A 3D sound source under parent, silent until played; each call shown passes loop as false.
    /// </summary>
    private static AudioSource NewSource(Transform parent, string name, AudioMixerGroup mixer, bool loop, float maxDistance)
    {
        GameObject g = new GameObject(name);
        g.transform.SetParent(parent, false);
        AudioSource source = g.AddComponent<AudioSource>();
        source.playOnAwake = false;
        source.loop = loop;
        source.spatialBlend = 1f;
        source.rolloffMode = AudioRolloffMode.Linear;
        source.minDistance = 2f;
        source.maxDistance = maxDistance;
        source.dopplerLevel = 0f;
        source.outputAudioMixerGroup = mixer;
        return source;
    }

    // Where his feet reach the ground.
    private static readonly string[] Contacts =
    { "ATH_L_Foot_Btm", "ATH_R_Foot_Btm", "ATH_L_Toe_Btm", "ATH_R_Toe_Btm" };

    // Submeshes that are not drawn.
    private static readonly string[] HiddenMaterials =
    { "Eye_ADD", "MI_CH_tear", "evileeye_tear", "eye_shadow", "evileeye_shadow" };

    // Submeshes drawn alpha-tested.
    private static readonly string[] CutoutMaterials =
    { "har_1p", "eyelash", "eyebrow", "evileeye_line", "evileeye_emissive" };
}
