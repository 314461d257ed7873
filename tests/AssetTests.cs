/*
 * Xunit tests for the mod's asset loading: where the asset folder is found and how a miss is
 * reported, PNG and JPEG textures with caching and one warning per missing name, sounds grouped by
 * file name, and positioned one-shot playback. Each test starts from a new Host, some after
 * filling a folder from Host.RigFolder and passing it in. After changing Plugin.PluginFolder or
 * the AssetFolder setting, the tests call Host.ForgetAssetFolder before they read
 * KazAssets.Folder.
 */
using System;
using System.IO;
using System.Linq;
using StandIn;
using UnityEngine;
using Xunit;

namespace Kazuya.Tests;

public class AssetTests
{
    [Fact]
    public void TheAssetFolderIsTheSettingThenAssetsThenThePluginFolder()
    {
        var host = new Host();
        Assert.Equal(Path.Combine(Plugin.PluginFolder, "assets"), KazAssets.Folder);

        var quoted = Host.RigFolder();
        // The folder is handed over wrapped in double quotes, and Folder comes back with the
        // quotes stripped.
        host = new Host("\"" + quoted + "\"");
        Assert.Equal(quoted, KazAssets.Folder);

        host = new Host();
        // The plugin folder itself is also accepted as the asset folder when it holds the rig.
        var beside = Host.RigFolder();
        Plugin.PluginFolder = beside;
        Host.ForgetAssetFolder();
        Assert.Equal(beside, KazAssets.Folder);
    }

    [Fact]
    public void NoAssetFolderNamesEveryPlaceAndALaterCallLooksAgain()
    {
        var host = new Host();
        var configured = host.NewFolder("configured");
        Host.Set("AssetFolder", configured);
        Plugin.PluginFolder = host.NewFolder("plugin");
        Host.ForgetAssetFolder();

        var e = Assert.Throws<FileNotFoundException>(() => KazAssets.Folder);
        Assert.Contains(configured, e.Message);
        Assert.Contains(Path.Combine(Plugin.PluginFolder, "assets"), e.Message);
        // A semicolon is appended to both sides so that the plugin folder must appear as a whole
        // entry, followed by a semicolon or ending the message, not only as the start of its
        // assets path.
        Assert.Contains(Plugin.PluginFolder + ";", e.Message + ";");

        // The failed lookup is not kept: once the rig is copied in, the next read finds the
        // configured folder.
        Host.CopyRig(configured);
        Assert.Equal(configured, KazAssets.Folder);
    }

    [Fact]
    public void TexturesArePngThenJpgCachedAndAMissingOneIsWarnedAboutOnce()
    {
        var folder = Host.RigFolder();
        var host = new Host(folder);
        File.Copy(Path.Combine(Host.ShippedAssets, "kaz_bdu_alb.png"), Path.Combine(folder, "skin.png"));
        // A JPEG whose frame header says 5 x 3.
        var jpg = new byte[32];
        // Read from index 2, marker C0 is a frame header, bytes 7 and 8 give height 3 and bytes 9
        // and 10 give width 5; at 32 bytes, the array passes the 24-byte minimum.
        new byte[] { 0xFF, 0xD8, 0xFF, 0xC0, 0x00, 0x11, 0x08, 0x00, 0x03, 0x00, 0x05 }.CopyTo(jpg, 0);
        File.WriteAllBytes(Path.Combine(folder, "cloth.jpg"), jpg);

        var skin = KazAssets.Texture("skin");
        Assert.Equal(4, skin.width);
        Assert.Same(skin, KazAssets.Texture("skin"));
        Assert.Equal((5, 3), (KazAssets.Texture("cloth").width, KazAssets.Texture("cloth").height));

        Assert.Null(KazAssets.Texture("gone"));
        Assert.Null(KazAssets.Texture("gone"));
        Assert.Equal(1, host.Count("Missing texture gone"));
    }

    [Fact]
    public void SoundsAreGroupedByNameAndABadFileIsSkipped()
    {
        var folder = Host.RigFolder();
        var sounds = Directory.CreateDirectory(Path.Combine(folder, "sounds")).FullName;
        var ogg = Path.Combine(Host.ShippedAssets, "sounds", "step_1.ogg");
        File.Copy(ogg, Path.Combine(sounds, "Punch_1.ogg"));
        File.Copy(ogg, Path.Combine(sounds, "Punch_2.ogg"));
        // a_b_12 lands in group a_b, so only the last underscore part is cut off, and the Punch
        // files are counted under punch.
        File.Copy(ogg, Path.Combine(sounds, "a_b_12.ogg"));
        File.WriteAllText(Path.Combine(sounds, "broken_1.ogg"), "not a sound");

        var host = new Host(folder);
        Assert.True(KazSounds.Loaded);
        Assert.Equal(2, KazSounds.Count("punch"));
        Assert.Equal(1, KazSounds.Count("a_b"));
        Assert.Equal(0, KazSounds.Count("broken"));
        Assert.True(host.Logged("Sound broken_1 didn't load"));
        Assert.True(host.Logged("Loaded 3 sounds in 2 groups"));
        // An index past the end wraps; -1 picks one of the group.
        Assert.Same(KazSounds.Get("punch", 1), KazSounds.Get("punch", 3));
        Assert.NotSame(KazSounds.Get("punch", 0), KazSounds.Get("punch", 1));
        Assert.Contains(KazSounds.Get("punch"), new[] { KazSounds.Get("punch", 0), KazSounds.Get("punch", 1) });
        Assert.Null(KazSounds.Get("nothing"));
    }

    [Fact]
    public void WithoutASoundsFolderTheSoundsStayUnloaded()
    {
        var host = new Host(Host.RigFolder());
        Assert.False(KazSounds.Loaded);
        Assert.True(host.Logged("[Kazuya] No sounds folder at " + Path.Combine(KazAssets.Folder, "sounds")));
    }

    [Fact]
    public void PlayAtPlaysAOneShotThatGoesAfterItsClip()
    {
        var host = new Host();
        KazSounds.PlayAt("die", new Vector3(1, 2, 3), null);
        var shot = World.All.Single(o => o.name == "Kazuya die");
        Assert.Equal(new Vector3(1, 2, 3), shot.transform.position);
        Assert.Equal(1f, shot.GetComponent<AudioSource>().spatialBlend);
        Assert.Contains(AudioLog.Played, p => p.source == "Kazuya die" && p.clip == "Kazuya die_1");
        host.Run(0.6f);
        // Assert.False relies on a destroyed Unity object converting to false, so the one-shot is
        // gone after 0.6 seconds of run time.
        Assert.False(shot);
    }
}
