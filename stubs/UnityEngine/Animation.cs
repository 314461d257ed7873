// Stand-in for Unity's legacy Animation: clips hold curves by bone path and property, AnimationCurve
// evaluates its keys linearly, SampleAnimation poses the Transforms, and an Animation component advances
// its playing state each frame by speed x dt (Loop wraps, ClampForever holds) and samples it.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }
    public enum AnimationCullingType { AlwaysAnimate, BasedOnRenderers }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    [Serializable]
    public class AnimationCurve
    {
        public Keyframe[] keys;

        public AnimationCurve(params Keyframe[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }

        /// <summary>
        /// Keys are joined by straight lines here because a Keyframe carries no tangents. Unity
        /// instead interpolates between keys with a cubic curve shaped by each key's in and out
        /// tangents.
        /// </summary>
        public float Evaluate(float t)
        {
            if (keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
                if (t <= keys[i].time)
                {
                    var a = keys[i - 1];
                    var b = keys[i];
                    float span = b.time - a.time;
                    return span <= 0f ? b.value : a.value + (b.value - a.value) * (t - a.time) / span;
                }
            return keys[keys.Length - 1].value;
        }
    }

    public class AnimationClip : Object
    {
        readonly List<(string path, string property, AnimationCurve curve)> curves = new List<(string, string, AnimationCurve)>();

        public bool legacy { get; set; }
        public WrapMode wrapMode { get; set; }
        public float length => curves.Count == 0 ? 0f : curves.Max(c => c.curve.keys.Length == 0 ? 0f : c.curve.keys[c.curve.keys.Length - 1].time);

        public void SetCurve(string relativePath, Type type, string propertyName, AnimationCurve curve)
        {
            curves.RemoveAll(c => c.path == relativePath && c.property == propertyName);
            if (curve != null) curves.Add((relativePath, propertyName, curve));
        }

        public void SampleAnimation(GameObject go, float time)
        {
            foreach (var bone in curves.GroupBy(c => c.path))
            {
                var t = bone.Key == "" ? go.transform : go.transform.Find(bone.Key);
                if (t == null) continue;
                var pos = t.localPosition;
                var rot = t.localRotation;
                var scale = t.localScale;
                bool rotated = false;
                foreach (var (_, property, curve) in bone)
                {
                    float v = curve.Evaluate(time);
                    switch (property)
                    {
                        case "localPosition.x": pos.x = v; break;
                        case "localPosition.y": pos.y = v; break;
                        case "localPosition.z": pos.z = v; break;
                        case "localRotation.x": rot.x = v; rotated = true; break;
                        case "localRotation.y": rot.y = v; rotated = true; break;
                        case "localRotation.z": rot.z = v; rotated = true; break;
                        case "localRotation.w": rot.w = v; rotated = true; break;
                        case "localScale.x": scale.x = v; break;
                        case "localScale.y": scale.y = v; break;
                        case "localScale.z": scale.z = v; break;
                    }
                }
                t.localPosition = pos;
                t.localRotation = rotated ? rot.normalized : rot;
                t.localScale = scale;
            }
        }
    }

    public class AnimationState
    {
        public string name { get; internal set; }
        public AnimationClip clip { get; internal set; }
        public float time { get; set; }
        public float speed { get; set; } = 1f;
        public WrapMode wrapMode { get; set; }
        public bool enabled { get; set; }
        public float weight { get; set; }
    }

    public class Animation : Behaviour
    {
        // The clips are what a copy of the object keeps; the states are made anew from them.
        List<AnimationClip> clips = new List<AnimationClip>();
        List<string> clipNames = new List<string>();
        [NonSerialized] Dictionary<string, AnimationState> states;

        public AnimationCullingType cullingType { get; set; }

        Dictionary<string, AnimationState> States
        {
            get
            {
                if (states == null)
                {
                    states = new Dictionary<string, AnimationState>();
                    for (int i = 0; i < clips.Count; i++)
                        states[clipNames[i]] = new AnimationState { name = clipNames[i], clip = clips[i], wrapMode = clips[i].wrapMode };
                }
                return states;
            }
        }

        public void AddClip(AnimationClip clip, string newName)
        {
            int at = clipNames.IndexOf(newName);
            if (at >= 0) { clips[at] = clip; clipNames[at] = newName; }
            else { clips.Add(clip); clipNames.Add(newName); }
            States[newName] = new AnimationState { name = newName, clip = clip, wrapMode = clip.wrapMode };
        }

        public AnimationClip GetClip(string n) => States.TryGetValue(n, out var s) ? s.clip : null;
        public int GetClipCount() => clips.Count;
        public AnimationState this[string n] => States.TryGetValue(n, out var s) ? s : null;

        public bool isPlaying => States.Values.Any(s => s.enabled);
        public bool IsPlaying(string n) => States.TryGetValue(n, out var s) && s.enabled;

        /// <summary>The state now shown; the stand-in switches at once rather than blending.</summary>
        public AnimationState Current => States.Values.FirstOrDefault(s => s.enabled);

        public bool Play(string n)
        {
            if (!States.TryGetValue(n, out var target)) return false;
            foreach (var s in States.Values) { s.enabled = s == target; s.weight = s == target ? 1f : 0f; }
            return true;
        }

        /// <summary>
        /// fadeLength is ignored and the switch happens at once. Unity blends the weights of the
        /// old and new states over fadeLength seconds.
        /// </summary>
        public void CrossFade(string n, float fadeLength = 0.3f) => Play(n);
        /// <summary>
        /// Stop only disables the states and keeps their time, so a later Play resumes where it
        /// left off. Unity's Stop also rewinds each stopped state to its start.
        /// </summary>
        public void Stop() { foreach (var s in States.Values) s.enabled = false; }

        internal void Advance(float dt)
        {
            var s = Current;
            if (s == null) return;
            s.time += s.speed * dt;
            float len = s.clip.length;
            float t = s.time;
            var wrap = s.wrapMode == WrapMode.Default ? s.clip.wrapMode : s.wrapMode;
            if (len > 0f)
            {
                // PingPong has no branch here and falls to the last case, so it plays once and
                // disables the state. Unity plays it forward and back repeatedly.
                if (wrap == WrapMode.Loop) t = Mathf.Repeat(t, len);
                else if (wrap == WrapMode.ClampForever) t = Mathf.Clamp(t, 0f, len);
                else if (t > len) { t = len; s.enabled = false; }
            }
            s.clip.SampleAnimation(gameObject, t);
        }
    }
}
