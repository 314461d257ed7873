using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace Kazuya;

// Turns kazuya.rig (bones and skinned parts) and kazuya.anim (legacy clips) into a live model.
// Both files are little-endian as BinaryReader reads them; the layout is in the README.
public static class RigKazuya
{
    public class Result
    {
        public GameObject Root;
        public Dictionary<string, Transform> ByName;
        public List<Part> Parts;
        public Animation Animation;
        public Dictionary<string, Clip> Clips;
    }

    public class Part
    {
        public SkinnedMeshRenderer Renderer;
        public List<Submesh> Submeshes;
    }

    public class Submesh
    {
        public string Material;
        public string Albedo;
    }

    public class Clip
    {
        public float Length;
        public bool Loop;
        public bool Stripped;
        public Vector3 Travel;
    }

    public static Result Load(byte[] rig, byte[] anim, string name)
    {
        // Both files are read in full before any GameObject exists, so a bad file leaves nothing
        // behind in the scene.
        var bones = new List<(string Name, int Parent, Vector3 Position, Quaternion Rotation, Vector3 Scale)>();
        var parts = new List<(Mesh Mesh, List<Submesh> Submeshes)>();
        var clips = new List<(string Name, AnimationClip Clip, Clip Info)>();
        Read(rig, "kazuya.rig", "KRIG", r => ReadRig(r, bones, parts));
        Read(anim, "kazuya.anim", "KANM", r => ReadAnim(r, clips));

        var result = new Result
        {
            Root = new GameObject(name),
            ByName = new Dictionary<string, Transform>(),
            Parts = new List<Part>(),
            Clips = new Dictionary<string, Clip>(),
        };
        Transform root = result.Root.transform;

        var transforms = new Transform[bones.Count];
        for (int i = 0; i < bones.Count; i++)
        {
            var b = bones[i];
            Transform t = new GameObject(b.Name).transform;
            // Parents come earlier in the file, so they already exist here.
            t.SetParent(b.Parent < 0 ? root : transforms[b.Parent], false);
            t.localPosition = b.Position;
            t.localRotation = b.Rotation;
            t.localScale = b.Scale;
            transforms[i] = t;
            result.ByName[b.Name] = t;
        }

        foreach (var p in parts)
        {
            GameObject go = new GameObject(p.Mesh.name);
            go.transform.SetParent(root, false);
            SkinnedMeshRenderer skin = go.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = p.Mesh;
            // Every part is skinned to the whole skeleton, so the file's bone indices are the
            // renderer's; each part gets its own array so one renderer's edits stay its own.
            skin.bones = (Transform[])transforms.Clone();
            skin.rootBone = transforms.Length > 0 ? transforms[0] : null;
            result.Parts.Add(new Part { Renderer = skin, Submeshes = p.Submeshes });
        }

        result.Animation = result.Root.AddComponent<Animation>();
        foreach (var c in clips)
        {
            result.Animation.AddClip(c.Clip, c.Name);
            result.Clips[c.Name] = c.Info;
        }
        return result;
    }

    private static void Read(byte[] data, string file, string tag, Action<BinaryReader> body)
    {
        using var reader = new BinaryReader(new MemoryStream(data));
        try
        {
            if (System.Text.Encoding.ASCII.GetString(reader.ReadBytes(4)) != tag)
                throw new InvalidDataException($"{file} does not start with \"{tag}\".");
            body(reader);
        }
        catch (EndOfStreamException e)
        {
            throw new InvalidDataException($"{file} ends early: it is cut short or from another version.", e);
        }
        catch (FormatException e)
        {
            // A string's length prefix that is not a valid 7-bit number.
            throw new InvalidDataException($"{file} holds a malformed string.", e);
        }
    }

    private static void ReadRig(BinaryReader r, List<(string, int, Vector3, Quaternion, Vector3)> bones,
        List<(Mesh, List<Submesh>)> parts)
    {
        const string file = "kazuya.rig";
        int boneCount = Count(r, file);
        var bindposes = new Matrix4x4[boneCount];
        for (int i = 0; i < boneCount; i++)
        {
            string name = r.ReadString();
            int parent = r.ReadInt32();
            Vector3 position = ReadVector3(r);
            var rotation = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            bones.Add((name, parent, position, rotation, ReadVector3(r)));
            // Column by column, which is the order of Matrix4x4's single index.
            var m = new Matrix4x4();
            for (int k = 0; k < 16; k++)
                m[k] = r.ReadSingle();
            bindposes[i] = m;
        }

        int partCount = Count(r, file);
        for (int p = 0; p < partCount; p++)
        {
            var mesh = new Mesh { name = r.ReadString() };
            int count = Count(r, file);
            var vertices = new Vector3[count];
            var normals = new Vector3[count];
            var uv = new Vector2[count];
            var weights = new BoneWeight[count];
            for (int v = 0; v < count; v++)
            {
                vertices[v] = ReadVector3(r);
                normals[v] = ReadVector3(r);
                uv[v] = new Vector2(r.ReadSingle(), r.ReadSingle());
                // Initialisers run in the order written, which is the file's order.
                weights[v] = new BoneWeight
                {
                    boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(),
                    boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(),
                    weight0 = r.ReadSingle(), weight1 = r.ReadSingle(),
                    weight2 = r.ReadSingle(), weight3 = r.ReadSingle(),
                };
            }
            // 16-bit indices stop at 65535, and the format has to be chosen before the vertices go in.
            if (count > 65535)
                mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.uv = uv;
            mesh.boneWeights = weights;
            // Every part binds to the same skeleton, so the bindposes are the bones' own.
            mesh.bindposes = (Matrix4x4[])bindposes.Clone();

            var submeshes = new List<Submesh>();
            int submeshCount = Count(r, file);
            mesh.subMeshCount = submeshCount;
            for (int s = 0; s < submeshCount; s++)
            {
                submeshes.Add(new Submesh { Material = r.ReadString(), Albedo = r.ReadString() });
                int[] indices = new int[Count(r, file)];
                for (int k = 0; k < indices.Length; k++)
                    indices[k] = r.ReadInt32();
                mesh.SetTriangles(indices, s);
            }
            mesh.RecalculateBounds();
            parts.Add((mesh, submeshes));
        }
    }

    private static void ReadAnim(BinaryReader r, List<(string, AnimationClip, Clip)> clips)
    {
        const string file = "kazuya.anim";
        int clipCount = Count(r, file);
        for (int c = 0; c < clipCount; c++)
        {
            string name = r.ReadString();
            var info = new Clip
            {
                Length = r.ReadSingle(), Loop = r.ReadBoolean(), Stripped = r.ReadBoolean(), Travel = ReadVector3(r),
            };
            // Legacy, because the model is driven by an Animation component; a move that does not
            // loop holds its last frame, as KazuyaAI plays it.
            var clip = new AnimationClip
            {
                name = name, legacy = true, wrapMode = info.Loop ? WrapMode.Loop : WrapMode.ClampForever,
            };
            int curveCount = Count(r, file);
            for (int k = 0; k < curveCount; k++)
            {
                string path = r.ReadString();
                string property = r.ReadString();
                var keys = new Keyframe[Count(r, file)];
                for (int i = 0; i < keys.Length; i++)
                    keys[i] = new Keyframe(r.ReadSingle(), r.ReadSingle());
                clip.SetCurve(path, typeof(Transform), property, new AnimationCurve(keys));
            }
            clips.Add((name, clip, info));
        }
    }

    // Every counted entry takes at least one byte, so a count beyond what is left is a broken
    // file; catching it here keeps a bad count from asking for a huge array.
    private static int Count(BinaryReader r, string file)
    {
        int n = r.ReadInt32();
        if (n < 0 || n > r.BaseStream.Length - r.BaseStream.Position)
            throw new InvalidDataException($"{file} holds a count of {n}, more than the file has room for.");
        return n;
    }

    private static Vector3 ReadVector3(BinaryReader r) => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
}
