/*
 * Loads every .ogg in the mod's sounds folder into memory and files each clip under a lowercase
 * group name, so numbered variants of one sound share a group. LoadAll is a coroutine that must
 * finish before Get, Count or PlayAt find anything, and Loaded reports that it ran to the end. Get
 * chooses a clip by index or at random, and PlayAt plays a chosen clip once at a world position.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Networking;
using Random = UnityEngine.Random;

namespace Kazuya
{
    /// <summary>
    /// Kazuya's sound groups — "Kazuya_1.ogg", "Kazuya_2.ogg", ... in the /sounds folder.
    /// Files sharing a name before the _1/_2/_3 suffix form one group. The clips are loaded
    /// properly (decompressed into memory) here.
    /// </summary>
    internal static class KazSounds
    {
        /// <summary>
        /// Keys are file names with any trailing _number removed and then lowercased, and each list
        /// holds its clips in load order.
        /// </summary>
        private static readonly Dictionary<string, List<AudioClip>> groups = new Dictionary<string, List<AudioClip>>();
        /// <summary>
        /// The lazy prefix still reaches the last underscore-digits suffix, so "Foo_1_2" gives
        /// "Foo_1".
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex Numbered =
            new System.Text.RegularExpressions.Regex(@"^(.+?)_\d+$");

        public static bool Loaded { get; private set; }

        // ------------------------------------------------------------------ loading

        public static IEnumerator LoadAll()
        {
            string dir;
            try { dir = Path.Combine(KazAssets.Folder, "sounds"); }
            catch (Exception e) { Plugin.Log.LogWarning("[Kazuya] No sounds: " + e.Message); yield break; }
            // Returning early here leaves Loaded false.
            if (!Directory.Exists(dir)) { Plugin.Log.LogWarning("[Kazuya] No sounds folder at " + dir); yield break; }

            int n = 0;
            foreach (string path in Directory.GetFiles(dir, "*.ogg"))
            {
                string name = Path.GetFileNameWithoutExtension(path);
                System.Text.RegularExpressions.Match m = Numbered.Match(name);
                string group = (m.Success ? m.Groups[1].Value : name).ToLowerInvariant();

                // The local path has to become a file URI for the request. Turning streaming off
                // makes the whole clip decode up front, and the loop yields to load one file per
                // step.
                using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(new Uri(path).AbsoluteUri, AudioType.OGGVORBIS))
                {
                    ((DownloadHandlerAudioClip)req.downloadHandler).streamAudio = false;
                    yield return req.SendWebRequest();
                    // A file that fails is logged and skipped, and the rest still load.
                    if (req.result != UnityWebRequest.Result.Success)
                    { Plugin.Log.LogWarning("[Kazuya] Sound " + name + " didn't load: " + req.error); continue; }
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                    if (clip)
                    {
                        clip.name = "Kazuya " + name;
                        // This keeps UnloadUnusedAssets from freeing a clip while nothing in the
                        // scene references it.
                        clip.hideFlags |= HideFlags.DontUnloadUnusedAsset;
                        if (!groups.TryGetValue(group, out List<AudioClip> list)) groups[group] = list = new List<AudioClip>();
                        list.Add(clip);
                        n++;
                    }
                }
            }
            // This is set even when no clip loaded.
            Loaded = true;
            Plugin.Log.LogInfo(string.Format("[Kazuya] Loaded {0} sounds in {1} groups from {2}.", n, groups.Count, dir));
        }

        public static AudioClip Get(string group, int index = -1)
        {
            // The lookup is case-sensitive, so callers must pass the lowercase group name.
            if (!groups.TryGetValue(group, out List<AudioClip> list) || list.Count == 0) return null;
            // With 3 clips, index 4 gives clip 1, and a negative index picks one at random.
            return list[index >= 0 ? index % list.Count : Random.Range(0, list.Count)];
        }

        public static int Count(string group) => groups.TryGetValue(group, out List<AudioClip> list) ? list.Count : 0;

        /// <summary>
        /// A short-lived 3D one-shot — for stinger sounds that aren't worth a full AudioSource on a prefab.
        /// </summary>
        public static void PlayAt(string group, Vector3 at, UnityEngine.Audio.AudioMixerGroup mixer, float volume = 1f, float maxDistance = 25f)
        {
            AudioClip clip = Get(group);
            if (!clip) return;
            // The temporary object carries a fully 3D source with linear falloff from 2 units out
            // to maxDistance and no doppler.
            var go = new GameObject("Kazuya " + group) { transform = { position = at } };
            var src = go.AddComponent<AudioSource>();
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = maxDistance;
            src.dopplerLevel = 0f;
            src.outputAudioMixerGroup = mixer;
            src.volume = volume;
            src.PlayOneShot(clip);
            // The 0.2 s margin keeps the object alive until the clip has finished.
            UnityEngine.Object.Destroy(go, clip.length + 0.2f);
        }
    }
}
