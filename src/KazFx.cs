using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.Rendering;

namespace Kazuya;

// Kazuya's visuals, built in code:
//   The EWGF combo charges the fist with crackling lightning. Each hit gets a small
// flash, a few sparks and a popping light.
//   The Devil Beam: one long line of pink and purple light built from two stretched
// ribbons, charging at the chest before it, a flare, streaks and sparks where the beam
// meets something, and a light that pulses there.
// A scorch glows where the beam stood until it fades.
//
// Materials are copied from one of REPO's own particle materials where one is found,
// and fall back to "Sprites/Default" otherwise.
internal class KazFx
{
    // Texture names, loaded through KazAssets.
    private const string Thunder = "fx/T_EF_COL_kazthunder02_purple_tss";
    private const string BeamCore = "fx/T_EF_COL_kazthunder00_tss";
    private const string BeamWisp = "fx/T_EF_COL_kazbeam03_tss";
    private const string Flare = "fx/T_EF_MSK_flare_kazbeam01_tss";
    private const string Glow = "fx/T_EF_MSK_light00_ss_mip";

    // Fist of the Gods.
    private static readonly Color Electric = new(0.85f, 0.7f, 1f);
    private static readonly Color ElectricPurple = new(0.62f, 0.22f, 1f);

    // Devil Beam.
    private static readonly Color DevilPurple = new(0.8f, 0.25f, 1f);
    private static readonly Color DevilPink = new(1f, 0.55f, 0.95f);

    private static Shader blended;
    private static Texture2D scorchTex;

    private readonly Transform root;
    private readonly float s;

    // EWGF
    private ParticleSystem arcs;        // crackle on the fist while the combo is on
    private ParticleSystem ewgfFlash;
    private ParticleSystem ewgfSparks;
    private Light fistLight;
    private Light ewgfHitLight;
    private float ewgfHitLightT;

    // Devil Beam.
    private ParticleSystem charge;      // at the chest while the beam charges up
    private ParticleSystem impactSparks;
    private ParticleSystem impactFlare;
    private LineRenderer core;
    private LineRenderer wisp;
    private Light chargeLight;
    private Light impactLight;
    private Transform scorch;
    private Material scorchMat;
    private Material scorchGlowMat;
    private AudioSource beamAudio;      // the beam's sound, at the shooter
    private float scorchAlpha;          // how visible the scorch currently is
    private float beamWidth;            // 0-1, the beam begins and ends rather than popping in

    public KazFx(Transform parent, float scale, AudioMixerGroup mixer)
    {
        s = scale;
        root = new GameObject("Kazuya FX").transform;
        root.SetParent(parent, false);
        // Must run before the builds. Mat falls back to the shader cached here, and the scorch
        // material always uses it.
        FindShaders(parent);
        BuildEwgf();
        BuildBeam(mixer);
    }

    // Shaders
    private static readonly string[] TexProps = ["_MainTex", "_BaseMap", "_BaseTexture", "_AlbedoTexture"];

    // A particle material taken from REPO's own items, so the effects draw through one
    // of REPO's shaders.
    private static Material template;
    private static bool templateTried;

    private static Material Template
    {
        get
        {
            // The search runs once per session even when it fails. After a failure this keeps
            // returning null, so every Mat call takes the fallback path without logging again.
            if (templateTried)
                return template;
            templateTried = true;

            var found = new List<Material>();
            foreach (var item in new[] { "Items/Item Gun Laser", "Items/Item Gun Handgun", "Items/Item Gun Shotgun", "Items/Item Melee Stun Baton" })
            {
                var prefab = Resources.Load<GameObject>(item);
                if (!prefab)
                    continue;
                // Prefabs with an ItemGun also add their muzzle flash and bullet prefabs to the
                // search. Other items add only themselves.
                var gun = prefab.GetComponent<ItemGun>();
                var prefabs = new List<GameObject> { prefab };
                if (gun && gun.muzzleFlashPrefab)
                    prefabs.Add(gun.muzzleFlashPrefab);
                if (gun && gun.bulletPrefab)
                    prefabs.Add(gun.bulletPrefab);
                foreach (var source in prefabs)
                    foreach (var r in source.GetComponentsInChildren<ParticleSystemRenderer>(true))
                    {
                        var m = r.sharedMaterial;
                        // Only materials that can draw here and have a texture slot Mat can fill
                        // are kept. Contains drops a material shared by several renderers.
                        if (m && m.shader && m.shader.isSupported && HasTex(m) && !found.Contains(m))
                            found.Add(m);
                    }
            }

            if (found.Count == 0)
            {
                Plugin.Log.LogWarning("[Kazuya] FX: no REPO particle material found, building one.");
                return null;
            }

            // The best ranked of them: unlit and additive ones first.
            found.Sort((a, b) => Rank(b).CompareTo(Rank(a)));
            // The comparison is reversed, so the list runs highest rank first. An unlit additive
            // material (6) beats an additive one (2), which beats a surface one (-4). Equal ranks
            // come out in no set order.
            template = found[0];
            Plugin.Log.LogInfo($"[Kazuya] FX draw with REPO's \"{template.name}\" (shader {template.shader.name}, " +
                               (template.HasProperty("_DstBlend") && Mathf.Approximately(template.GetFloat("_DstBlend"), 1f) ? "additive" : "blended") + ").");
            return template;
        }
    }

    private static bool HasTex(Material m)
    {
        foreach (var p in TexProps)
            if (m.HasProperty(p))
                return true;
        return false;
    }

    // Unlit and additive materials are counted up, surface ones down.
    internal static int Rank(Material m)
    {
        // An unlit shader drawn additively scores 6. A surface shader scores -4, or -2 if
        // additive.
        var n = 0;
        if (m.shader.name.Contains("Unlit"))
            n += 4;
        if (m.HasProperty("_DstBlend") && Mathf.Approximately(m.GetFloat("_DstBlend"), 1f))
            n += 2;
        if (m.shader.name.Contains("Surface"))
            n -= 4;
        return n;
    }

    private static void FindShaders(Transform parent)
    {
        // The fallback shader, for when no REPO particle material is found.
        if (!blended)
            blended = Shader.Find("Sprites/Default");
    }

    // Textures
    //   Strips the colour out of the template's own tints, so only the colour set
    //   afterwards shows.
    private static void WhitenColour(Material m)
    {
        var shader = m.shader;
        for (var i = 0; i < shader.GetPropertyCount(); i++)
        {
            if (shader.GetPropertyType(i) != ShaderPropertyType.Color)
                continue;
            var name = shader.GetPropertyName(i);
            if (name.Contains("Emission"))
                continue;
            var c = m.GetColor(name);
            // Keeps the brightest channel as a grey, so the tint keeps its strength but loses its
            // hue: (0.2, 0.6, 1, a) becomes (1, 1, 1, a).
            var v = Mathf.Max(c.r, Mathf.Max(c.g, c.b));
            m.SetColor(name, new Color(v, v, v, c.a));
        }
        // An emissive pass stacks on top of the main one.
        if (m.HasProperty("_EmissionColor"))
            m.SetColor("_EmissionColor", Color.black);
        // Emission colours are skipped by the whitening above and blacked out here instead, with
        // the keyword off, so nothing glows over the set colour.
        m.DisableKeyword("_EMISSION");
    }

    private static Material Mat(string tex, Color c, bool add = true)
    {
        var texture = KazAssets.Texture(tex);
        // Repeat is needed because Beam tiles the beam textures many times along their length
        // through mainTextureScale.
        if (texture)
            texture.wrapMode = TextureWrapMode.Repeat;

        Material m;
        if (Template)
        {
            // A fresh copy per call, so each effect's colour and texture offset can change without
            // touching the others or the game's own material.
            m = new Material(Template) { name = "Kazuya FX " + tex };
            foreach (var p in TexProps)
                if (m.HasProperty(p))
                {
                    m.SetTexture(p, texture);
                    // Clears any tiling the template carried, so the texture starts as one
                    // unshifted copy.
                    m.SetTextureScale(p, Vector2.one);
                    m.SetTextureOffset(p, Vector2.zero);
                }
            // So the beam, the arcs and the sparks take only the colour given here.
            WhitenColour(m);
            // Additive, without depth: one beam is many stacked strokes of light, and they
            // and the world behind them blend rather than overlap.
            if (m.HasProperty("_Mode"))
                m.SetFloat("_Mode", 4);
            if (m.HasProperty("_SrcBlend"))
                m.SetFloat("_SrcBlend", (float)BlendMode.SrcAlpha);
            // SrcAlpha and One add each stroke's colour, weighted by its alpha, onto what is
            // already drawn.
            if (m.HasProperty("_DstBlend"))
                m.SetFloat("_DstBlend", (float)BlendMode.One);
            if (m.HasProperty("_ZWrite"))
                m.SetFloat("_ZWrite", 0);
            m.DisableKeyword("_ALPHAPREMULTIPLY_ON");
            m.EnableKeyword("_ALPHABLEND_ON");
            // Plain multiplied colour, with no colour mode on top.
            if (m.HasProperty("_ColorMode"))
                m.SetFloat("_ColorMode", 0);
            m.DisableKeyword("_COLOROVERLAY_ON");
            m.DisableKeyword("_COLORCOLOR_ON");
            m.DisableKeyword("_COLORADDSUBDIFF_ON");
            if (m.HasProperty("_Color"))
                m.SetColor("_Color", c);
            if (m.HasProperty("_TintColor"))
                m.SetColor("_TintColor", c * 0.5f);   // legacy particle shaders
        }
        else
        {
            // The fallback puts texture and colour on the plain sprite shader. None of the blend
            // settings above apply to it.
            m = new Material(blended) { name = "Kazuya FX " + tex, mainTexture = texture, color = c };
        }
        m.renderQueue = 3100;   // over the world, under the GUI
        return m;
    }

    private ParticleSystem NewPs(string name, Transform parent, string tex, Color tint, bool world)
    {
        var o = new GameObject(name);
        o.transform.SetParent(parent, false);
        var ps = o.AddComponent<ParticleSystem>();
        // A new particle system plays on its own. This stops and clears it before it is set up,
        // and playOnAwake below keeps it from starting again.
        ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

        var main = ps.main;
        main.playOnAwake = false;
        main.loop = true;
        // World space leaves particles where they were emitted as the emitter moves. Local space,
        // used for the arcs, keeps them on the fist.
        main.simulationSpace = world ? ParticleSystemSimulationSpace.World : ParticleSystemSimulationSpace.Local;
        // Shape mode scales only the emitter shape with the hierarchy, not the particles, which is
        // why every size here is multiplied by s.
        main.scalingMode = ParticleSystemScalingMode.Shape;

        var r = o.GetComponent<ParticleSystemRenderer>();
        r.sharedMaterial = Mat(tex, tint);
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;

        var emission = ps.emission;
        // Every system starts with no emission and no shape. Each caller turns on what it needs.
        emission.rateOverTime = 0;

        var shape = ps.shape;
        shape.enabled = false;

        return ps;
    }

    private static Light NewLight(string name, Transform parent, Color c, float range)
    {
        var o = new GameObject(name);
        o.transform.SetParent(parent, false);
        var light = o.AddComponent<Light>();
        light.type = LightType.Point;
        light.color = c;
        light.range = range;
        light.intensity = 0;
        light.shadows = LightShadows.None;
        light.enabled = false;
        return light;
    }

    private static void SetSize(ParticleSystem ps, float min, float max)
    {
        var main = ps.main;
        main.startSize = new ParticleSystem.MinMaxCurve(min, max);
    }

    // Charge the EWGF
    private void BuildEwgf()
    {
        // Arcs on the fist for as long as the combo runs
        arcs = NewPs("EWGF Arcs", root, Thunder, Color.white, world: false);
        var main = arcs.main;
        // At 55 per second and at most 0.12 s each, about 7 arcs are alive at once, well under the
        // cap of 40.
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.05f, 0.12f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0, 0.4f * s);
        main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
        main.startColor = new ParticleSystem.MinMaxGradient(Electric, ElectricPurple);
        main.maxParticles = 40;
        SetSize(arcs, 0.22f * s, 0.5f * s);
        var shape = arcs.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.07f * s;
        var emission = arcs.emission;
        emission.rateOverTime = 55;

        // Parented to the arcs, so it follows the position EwgfArcs copies from the fist.
        fistLight = NewLight("EWGF Fist Light", arcs.transform, ElectricPurple, 2.5f * s);

        // On impact
        // One flash, one ring of sparks and one quick pulse of light per hit.
        var hitRoot = new GameObject("EWGF Hit").transform;
        hitRoot.SetParent(root, false);
        ewgfFlash = NewPs("EWGF Flash", hitRoot, Flare, Color.white, world: true);
        main = ewgfFlash.main;
        main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.1f, 0.16f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0);
        main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
        main.startColor = new ParticleSystem.MinMaxGradient(Color.white, ElectricPurple);
        SetSize(ewgfFlash, 1.2f * s, 1.8f * s);
        Fade(ewgfFlash);

        ewgfSparks = NewPs("EWGF Sparks", hitRoot, Thunder, Color.white, world: true);
        main = ewgfSparks.main;
        main.loop = false;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.3f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(2f * s, 6f * s);
        main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
        main.startColor = new ParticleSystem.MinMaxGradient(Electric, ElectricPurple);
        main.gravityModifier = 0.3f;
        SetSize(ewgfSparks, 0.25f * s, 0.6f * s);
        shape = ewgfSparks.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Sphere;
        shape.radius = 0.15f * s;
        Fade(ewgfSparks);

        ewgfHitLight = NewLight("EWGF Hit Light", hitRoot, ElectricPurple, 6f * s);
    }

    private static void Fade(ParticleSystem ps)
    {
        var over = ps.colorOverLifetime;
        over.enabled = true;
        var alpha = new Gradient();
        // Fully opaque at birth, 0.8 at 40% of the lifetime, gone at the end. The colour keys stay
        // white so the start colours show through.
        alpha.SetKeys(new[] { new GradientColorKey(Color.white, 0), new GradientColorKey(Color.white, 1) },
            new[] { new GradientAlphaKey(1, 0), new GradientAlphaKey(0.8f, 0.4f), new GradientAlphaKey(0, 1) });
        over.color = alpha;
    }

    // Arcs.
    public void EwgfArcs(Transform fist, bool on)
    {
        if (fist)
            arcs.transform.position = fist.position;
        if (on && !arcs.isPlaying)
            arcs.Play(true);
        else if (!on && arcs.isPlaying)
            arcs.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        // Toggled with the combo. Its flicker below runs between 1.5 and 3, one round trip every
        // 0.1 s.
        fistLight.enabled = on;

        // Flickers while on.
        if (on)
            fistLight.intensity = 1.5f + Mathf.PingPong(Time.time * 30f, 1.5f);

        if (ewgfHitLight.enabled)
        {
            // The hit light counts down only while EwgfArcs is being called, so it relies on a
            // call every frame.
            ewgfHitLightT -= Time.deltaTime;
            // A linear fade from 8 to 0 over the 0.25 s set in EwgfHit. At 0.125 s left it is 4.
            ewgfHitLight.intensity = Mathf.Max(0, ewgfHitLightT / 0.25f) * 8f;
            if (ewgfHitLightT <= 0)
                ewgfHitLight.enabled = false;
        }
    }

    public void EwgfHit(Vector3 at, AudioMixerGroup mixer, string sound)
    {
        // Moves the shared parent, so flash and sparks both start at the hit. They simulate in
        // world space, so sparks from an earlier hit stay where they were.
        ewgfFlash.transform.parent.position = at;
        // Only Emit makes particles here. Both systems have no emission rate, do not loop, and are
        // never played.
        ewgfFlash.Emit(2);
        ewgfSparks.Emit(28);
        ewgfHitLight.enabled = true;
        ewgfHitLightT = 0.25f;
        // The hit's sound plays where it lands.
        KazSounds.PlayAt(sound, at, mixer, 1f, 25f);
    }

    // Devil beam
    private void BuildBeam(AudioMixerGroup mixer)
    {
        // The gathering light, held at the chest while the beam powers up.
        charge = NewPs("Beam Charge", root, Flare, Color.white, world: true);
        var main = charge.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, 0.16f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0);
        main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
        main.startColor = new ParticleSystem.MinMaxGradient(DevilPurple, DevilPink);
        main.maxParticles = 30;
        SetSize(charge, 0.1f * s, 0.2f * s);
        var emission = charge.emission;
        emission.rateOverTime = 45;
        Fade(charge);

        chargeLight = NewLight("Beam Charge Light", charge.transform, DevilPurple, 3f * s);

        // The beam: an arc texture down the length, and a wider, softer one over it.
        core = NewLine("Beam Core", BeamCore, DevilPink);
        wisp = NewLine("Beam Wisps", BeamWisp, DevilPurple);

        // The impact, where the beam meets something.
        var impact = new GameObject("Beam Impact").transform;
        impact.SetParent(root, false);
        impactFlare = NewPs("Beam Impact Flare", impact, Flare, Color.white, world: true);
        main = impactFlare.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.06f, 0.12f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0);
        main.startRotation = new ParticleSystem.MinMaxCurve(0, Mathf.PI * 2);
        main.startColor = new ParticleSystem.MinMaxGradient(DevilPurple, DevilPink);
        SetSize(impactFlare, 0.6f * s, 1.1f * s);
        emission = impactFlare.emission;
        emission.rateOverTime = 40;
        Fade(impactFlare);

        // Streaks flung off the surface, back in the direction the beam came.
        impactSparks = NewPs("Beam Impact Sparks", impact, Glow, Color.white, world: true);
        main = impactSparks.main;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.2f, 0.45f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(2f * s, 5f * s);
        main.startColor = new ParticleSystem.MinMaxGradient(DevilPink, Color.white);
        main.gravityModifier = 1f;
        main.maxParticles = 200;
        SetSize(impactSparks, 0.04f * s, 0.09f * s);
        var shape = impactSparks.shape;
        shape.enabled = true;
        shape.shapeType = ParticleSystemShapeType.Hemisphere;
        shape.radius = 0.1f * s;
        emission = impactSparks.emission;
        emission.rateOverTime = 90;
        var sparkRenderer = impactSparks.GetComponent<ParticleSystemRenderer>();
        sparkRenderer.renderMode = ParticleSystemRenderMode.Stretch;
        sparkRenderer.velocityScale = 0.06f;
        sparkRenderer.lengthScale = 1f;
        Fade(impactSparks);

        impactLight = NewLight("Beam Impact Light", impact, DevilPurple, 5f * s);

        // Where the beam stood: a dark burnt patch, with a glow over it.
        if (!scorchTex)
            scorchTex = MakeScorch();
        scorch = new GameObject("Beam Scorch").transform;
        scorch.SetParent(root, false);
        // Queue 3050 is below the 3100 of the Mat materials, so the burnt patch draws before its
        // glow and the beam.
        scorchMat = new Material(blended) { mainTexture = scorchTex, renderQueue = 3050, name = "Kazuya FX scorch" };
        scorchGlowMat = Mat(Glow, DevilPurple);
        // The glow quad sits higher than the patch (0.02 against 0.01) so the two flat quads do
        // not fight over depth. It is also smaller, 1.1 against 1.4.
        Quad(scorch, scorchMat, 1.4f * s, lift: 0.01f);
        Quad(scorch, scorchGlowMat, 1.1f * s, lift: 0.02f);
        // Hidden until Beam raises scorchAlpha.
        scorch.gameObject.SetActive(false);

        // Its own source, at the shooter, for the beam's sound over the whole shot.
        var o = new GameObject("Beam Audio");
        o.transform.SetParent(root, false);
        beamAudio = o.AddComponent<AudioSource>();
        beamAudio.playOnAwake = false;
        // Fully 3D: full volume within 2 m, falling linearly to silence at 35 m, with no pitch
        // shift from movement.
        beamAudio.spatialBlend = 1f;
        beamAudio.rolloffMode = AudioRolloffMode.Linear;
        beamAudio.minDistance = 2f;
        beamAudio.maxDistance = 35f;
        beamAudio.dopplerLevel = 0;
        beamAudio.outputAudioMixerGroup = mixer;
    }

    private LineRenderer NewLine(string name, string tex, Color c)
    {
        var o = new GameObject(name);
        o.transform.SetParent(root, false);
        var line = o.AddComponent<LineRenderer>();
        line.positionCount = 2;
        line.useWorldSpace = true;
        line.enabled = false;
        line.textureMode = LineTextureMode.Stretch;   // tiled along its length in Beam
        line.alignment = LineAlignment.View;          // a band, so it reads from any angle
        line.material = Mat(tex, c);
        line.startColor = c;
        line.endColor = c;
        line.shadowCastingMode = ShadowCastingMode.Off;
        line.receiveShadows = false;
        return line;
    }

    private static void Quad(Transform parent, Material m, float size, float lift)
    {
        var o = new GameObject("Quad");
        o.transform.SetParent(parent, false);
        o.transform.localPosition = Vector3.up * lift;
        // The triangles face local -Z, and this turn points that face up. Each quad lies flat in
        // its parent's horizontal plane and shows from above.
        o.transform.localRotation = Quaternion.Euler(90, 0, 0);   // lying flat
        o.transform.localScale = Vector3.one * size;

        var mesh = new Mesh { name = "Kazuya FX quad" };
        mesh.vertices = new[]
        {
            new Vector3(-0.5f, -0.5f, 0), new Vector3(0.5f, -0.5f, 0),
            new Vector3(-0.5f, 0.5f, 0), new Vector3(0.5f, 0.5f, 0),
        };
        mesh.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(0, 1), new Vector2(1, 1) };
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        mesh.RecalculateNormals();
        o.AddComponent<MeshFilter>().sharedMesh = mesh;
        var r = o.AddComponent<MeshRenderer>();
        r.sharedMaterial = m;
        r.shadowCastingMode = ShadowCastingMode.Off;
        r.receiveShadows = false;
    }

    // A dark patch with a ragged, uneven edge, drawn rather than loaded.
    private static Texture2D MakeScorch()
    {
        const int size = 64;
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { name = "Kazuya FX scorch", wrapMode = TextureWrapMode.Clamp };
        var px = new Color[size * size];
        for (var y = 0; y < size; y++)
            for (var x = 0; x < size; x++)
            {
                // Pixel centres are mapped to -1..1. The first of 64 pixels sits at -0.984.
                var dx = (x + 0.5f) / size * 2 - 1;
                var dy = (y + 0.5f) / size * 2 - 1;
                var ang = Mathf.Atan2(dy, dx);
                var r = Mathf.Sqrt(dx * dx + dy * dy);
                // Low frequency wobble for the edge, so it is not a perfect circle.
                var edge = 0.80f + 0.12f * Mathf.Sin(ang * 5f) + 0.06f * Mathf.Sin(ang * 13f + 1f);
                // Opaque inside edge minus 0.35, clear at the edge. Where edge is 0.8, a pixel at
                // r 0.6 gets fade 0.57 and alpha 0.49, and the centre gets the full 0.85. The edge
                // never passes 0.98 and every border pixel lies at least 0.984 out, so the border
                // stays clear and Clamp shows no seam.
                var fade = Mathf.Clamp01((edge - r) / 0.35f);
                // Near black, with a hint of purple.
                px[y * size + x] = new Color(0.06f, 0.02f, 0.06f, fade * 0.85f);
            }
        tex.SetPixels(px);
        tex.Apply();
        // The texture is static and shared. This keeps an unused-asset sweep from unloading it
        // while the field still holds it.
        tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return tex;
    }

    public void Beam(bool active, float charging, bool firing, Vector3 from, Vector3 to, bool hitSomething, Vector3 scorchAt, bool scorchOk)
    {
        // True while active and either charging or firing.
        var showCharge = active && (charging > 0 || firing);

        // Charge, at the chest.
        charge.transform.position = from;
        if (showCharge)
        {
            var swell = firing ? 1.3f : Mathf.Lerp(0.3f, 1f, charging);
            // Overrides the sizes set in BuildBeam on every frame of the charge. At charging 0.5,
            // swell is 0.65 and particles start at 0.1625 to 0.3575 times the scale. While firing,
            // swell is 1.3.
            SetSize(charge, 0.25f * s * swell, 0.55f * s * swell);
            if (!charge.isPlaying)
                charge.Play(true);
            chargeLight.enabled = true;
            // Charging gives up to 3 plus a flicker of up to 1. Firing holds at 5 plus the
            // flicker.
            chargeLight.intensity = (firing ? 5f : 3f * charging) + Mathf.PingPong(Time.time * 25f, 1f);
        }
        else
        {
            if (charge.isPlaying)
                charge.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            chargeLight.enabled = false;
        }

        // The width eases in and out, so the beam does not pop.
        beamWidth = Mathf.MoveTowards(beamWidth, firing ? 1f : 0f, Time.deltaTime * (firing ? 12f : 6f));
        var beamOn = beamWidth > 0.01f;
        core.enabled = beamOn;
        wisp.enabled = beamOn;
        if (beamOn)
        {
            var length = Vector3.Distance(from, to);
            var thin = 0.12f * s * beamWidth;
            var thick = 0.42f * s * beamWidth * (1f + 0.08f * Mathf.Sin(Time.time * 40f));  // the wisps gutter
            // The core is 1.3 times wider at the shooter. The wisps run the other way, 0.8 at the
            // shooter and full width at the far end.
            core.startWidth = thin * 1.3f;
            core.endWidth = thin;
            wisp.startWidth = thick * 0.8f;
            wisp.endWidth = thick;
            core.SetPosition(0, from);
            core.SetPosition(1, to);
            wisp.SetPosition(0, from);
            wisp.SetPosition(1, to);
            // Tiled along its length, and drifting, so the arcs crawl rather than sit still.
            core.material.mainTextureScale = new Vector2(length / Mathf.Max(0.05f, thin * 6f), 1);
            core.material.mainTextureOffset = new Vector2(-Time.time * 6f, 0);
            // The wisps repeat once per three of their widths: 0.42 × 3 = 1.26 at full width and
            // scale 1, about 8 repeats over 10 m.
            wisp.material.mainTextureScale = new Vector2(length / Mathf.Max(0.05f, thick * 3f), 1);
            wisp.material.mainTextureOffset = new Vector2(-Time.time * 3.5f, 0);
        }

        // The impact, at the end of the beam and facing back along it.
        impactFlare.transform.parent.position = to;
        // The impact's forward points back at the shooter, and the hemisphere emits along forward.
        // The sparks fly off the surface toward where the beam came from.
        impactFlare.transform.parent.rotation = Quaternion.LookRotation(from - to);

        var hit = firing && hitSomething;
        // impactSparks' state stands for both systems, which here always start and stop together.
        if (hit && !impactSparks.isPlaying)
        {
            impactSparks.Play(true);
            impactFlare.Play(true);
        }
        else if (!hit && impactSparks.isPlaying)
        {
            // StopEmitting lets sparks already out finish their fade instead of vanishing.
            impactSparks.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            impactFlare.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        impactLight.enabled = hit;
        if (hit)
            impactLight.intensity = 4f + Mathf.PingPong(Time.time * 30f, 2f);

        // The scorch stands while charging and firing, and then dies away rather than
        // going out; it burns in faster than it fades.
        var want = active && scorchOk ? (firing ? 1f : Mathf.Clamp01(charging * 1.5f)) : 0f;
        // Rises at 3 per second (0 to 1 in a third of a second) and falls at 0.7 per second (about
        // 1.4 s). The target reaches full at two thirds of the charge: charging 0.5 gives 0.75.
        scorchAlpha = Mathf.MoveTowards(scorchAlpha, want, Time.deltaTime * (want > scorchAlpha ? 3f : 0.7f));
        // Below 0.01 the scorch is hidden entirely rather than drawn nearly transparent.
        scorch.gameObject.SetActive(scorchAlpha > 0.01f);
        if (scorchAlpha > 0.01f)
        {
            // The scorch follows the aim while charging, and stays where it was once the
            // shot goes out.
            if (active && !firing && scorchOk)
                scorch.position = scorchAt;
            // Only the alpha changes. The scorch texture gives the colour.
            scorchMat.color = new Color(1, 1, 1, scorchAlpha);
            foreach (var p in new[] { "_TintColor", "_Color" })   // legacy and URP particle shaders
                if (scorchGlowMat.HasProperty(p))
                    scorchGlowMat.SetColor(p, DevilPurple * (p == "_TintColor" ? 0.5f : 1f) * scorchAlpha *
                                              (0.7f + 0.3f * Mathf.PingPong(Time.time * 4f, 1f)));
        }

        // Follows from every frame, so a sound still fading after the shot still comes from the
        // shooter.
        beamAudio.transform.position = from;
        // A sound still fading from the last shot starts again from the top at full volume.
        if (firing && (!beamAudio.isPlaying || beamAudio.volume < 1))
        {
            // The beam's sound, from the start of the shot.
            var clip = KazSounds.Get("beam", 0);
            // With no clip found nothing plays, and the lookup is tried again on the next firing
            // frame.
            if (clip)
            {
                beamAudio.clip = clip;
                // Reset to 1 because the fade below leaves the volume lowered after the last shot.
                beamAudio.volume = 1;
                beamAudio.time = 0;
                beamAudio.Play();
            }
        }
        else if (!firing && beamAudio.isPlaying)
        {
            // From full volume this fades out over a quarter of a second rather than cutting off.
            // Stop comes only once it reaches zero.
            beamAudio.volume = Mathf.MoveTowards(beamAudio.volume, 0, Time.deltaTime * 4f);
            if (beamAudio.volume <= 0) beamAudio.Stop();
        }
    }

    // Stops every effect at once.
    public void StopAll()
    {
        // Unlike the Stop calls in the frame updates, these also clear particles already out, so
        // nothing lingers.
        arcs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        charge.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        impactSparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        impactFlare.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        // Turning off the hit light also ends its countdown in EwgfArcs.
        fistLight.enabled = chargeLight.enabled = impactLight.enabled = ewgfHitLight.enabled = false;
        core.enabled = wisp.enabled = false;
        // Zeroing these makes the next Beam call start the width and scorch from nothing instead
        // of resuming a fade.
        beamWidth = 0;
        scorchAlpha = 0;
        scorch.gameObject.SetActive(false);
        if (beamAudio.isPlaying)
            beamAudio.Stop();
    }
}
