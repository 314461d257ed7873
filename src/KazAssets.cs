/*
 * Finds the asset folder once by checking up to three candidate directories for both kazuya.rig
 * and kazuya.anim, then serves raw bytes and textures from it. Read and Texture both go through
 * Folder, so their first call runs the search and throws if no candidate matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Kazuya;

/// <summary>
/// Where the asset folder is and how to read files out of it.
///
/// Resolution, in order:
///   1. the configured folder (Plugin.AssetFolder.Value)
///   2. &lt;plugin&gt;/assets
///   3. &lt;plugin&gt;         (files beside the dll)
/// </summary>
internal static class KazAssets
{
    /// <summary>
    /// Stays null until a search succeeds, so after a failure each access searches again.
    /// </summary>
    private static string folder;

    public static string Folder
    {
        get
        {
            if (folder != null) return folder;

            var tried = new List<string>();
            // Surrounding whitespace, then quotes, are stripped from the configured path.
            if (!string.IsNullOrWhiteSpace(Plugin.AssetFolder.Value)) tried.Add(Plugin.AssetFolder.Value.Trim().Trim('"'));
            tried.Add(Path.Combine(Plugin.PluginFolder, "assets"));
            tried.Add(Plugin.PluginFolder);

            foreach (var candidate in tried)
                if (File.Exists(Path.Combine(candidate, "kazuya.rig")) && File.Exists(Path.Combine(candidate, "kazuya.anim")))
                    return folder = candidate;

            throw new FileNotFoundException("kazuya.rig / kazuya.anim not found. Looked in: " + string.Join("; ", tried));
        }
    }

    public static byte[] Read(string name) => File.ReadAllBytes(Path.Combine(Folder, name));

    private static readonly Dictionary<string, Texture2D> textures = new();

    public static Texture2D Texture(string name)
    {
        if (string.IsNullOrEmpty(name)) return null;
        // A cached null marks a missing texture, so the disk check and warning happen once per
        // name.
        if (textures.TryGetValue(name, out var t)) return t;

        var path = Path.Combine(Folder, name + ".png");
        // A .png wins when both exist.
        if (!File.Exists(path)) path = Path.Combine(Folder, name + ".jpg");
        if (!File.Exists(path)) { Plugin.Log.LogWarning("[Kazuya] Missing texture " + name); return textures[name] = null; }

        // The 2x2 size is a placeholder that LoadImage replaces with the image's size.
        var tex = new Texture2D(2, 2, TextureFormat.RGBA32, true, false) { name = "Kazuya " + name, wrapMode = TextureWrapMode.Repeat };
        tex.LoadImage(File.ReadAllBytes(path));
        // Keeps Unity's unused-asset cleanup from freeing a texture this cache still returns.
        tex.hideFlags |= HideFlags.DontUnloadUnusedAsset;
        return textures[name] = tex;
    }
}
