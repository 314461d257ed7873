/*
 * Checks that RigKazuya.Load turns the shipped rig and animation files into a bone hierarchy,
 * skinned mesh parts and named clips. It also checks that the wrong kind of file, or a cut-short
 * one, raises InvalidDataException whose message names the file at fault.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace Kazuya.Tests;

public class RigTests
{
    /// <summary>
    /// Both tests read whole files from the shipped assets folder this way and pass the raw bytes
    /// to the loader.
    /// </summary>
    static byte[] Shipped(string name) => File.ReadAllBytes(Path.Combine(Host.ShippedAssets, name));

    [Fact]
    public void TheShippedRigLoadsItsBonesPartsAndClips()
    {
        var rig = RigKazuya.Load(Shipped("kazuya.rig"), Shipped("kazuya.anim"), "Model");

        Assert.Equal("Model", rig.Root.name);
        Assert.Same(rig.ByName["R_Elbow"], rig.ByName["R_Hand"].parent);
        // The last argument rounds both values to two decimals before comparing.
        Assert.Equal(1.8f, rig.ByName["ATH_Head_Top"].position.y, 2);

        Assert.Equal(new[] { "kaz_bdu", "kaz_fac", "kaz_fac_devil", "kaz_exp_devil" }, rig.Parts.Select(p => p.Renderer.name));
        var body = rig.Parts[0];
        Assert.Same(rig.Root.transform, body.Renderer.transform.parent);
        Assert.Equal(new[] { "kaz_bdu_MI", "har_1p", "Eye_ADD" }, body.Submeshes.Select(s => s.Material));
        Assert.Equal(new[] { "kaz_bdu_alb", "kaz_hair_alb", "" }, body.Submeshes.Select(s => s.Albedo));
        Assert.Equal(3, body.Renderer.sharedMesh.subMeshCount);
        // Each part's renderer must be bound to every bone, not only the bones it uses, with one
        // bindpose per bone.
        Assert.Equal(rig.ByName.Count, body.Renderer.bones.Length);
        Assert.Equal(rig.ByName.Count, body.Renderer.sharedMesh.bindposes.Length);

        var combo = rig.Clips["TenHitA"];
        // One tuple checks all four clip fields in a single assertion.
        Assert.Equal((4.5f, false, true, 1.5f), (combo.Length, combo.Loop, combo.Stripped, combo.Travel.z));
        Assert.True(rig.Clips["WalkF"].Loop);
        Assert.Equal(-0.9f, rig.Clips["SideStepL"].Travel.x, 3);
        Assert.Equal(rig.Clips.Count, rig.Animation.GetClipCount());
        // Each clip must also be registered by name on the Animation component.
        Assert.All(rig.Clips.Keys, name => Assert.NotNull(rig.Animation[name]));
    }

    [Fact]
    public void AFileOfTheWrongKindOrCutShortIsRefused()
    {
        var rig = Shipped("kazuya.rig");
        var anim = Shipped("kazuya.anim");
        // Each file is swapped for the other's bytes.
        Assert.Contains("kazuya.rig", Assert.Throws<InvalidDataException>(() => RigKazuya.Load(anim, anim, "x")).Message);
        Assert.Contains("kazuya.anim", Assert.Throws<InvalidDataException>(() => RigKazuya.Load(rig, rig, "x")).Message);
        Assert.Contains("kazuya.rig", Assert.Throws<InvalidDataException>(() => RigKazuya.Load(rig.Take(rig.Length / 2).ToArray(), anim, "x")).Message);
        // Dropping only the last three bytes shows that even a small truncation at the end is
        // caught.
        Assert.Contains("kazuya.anim", Assert.Throws<InvalidDataException>(() => RigKazuya.Load(rig, anim.Take(anim.Length - 3).ToArray(), "x")).Message);
    }
}
