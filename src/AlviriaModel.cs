/*
 * Reads a binary model file into a Unity Mesh, along with bone, bind-pose and animation-clip data.
 * Load consumes the sections strictly in stream order through one BinaryReader, and the V3, Q and
 * Str helpers each consume a fixed run of fields. The mesh is built only after every section has
 * been read, so the bind poses and triangle arrays gathered earlier are available to it.
 */
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace M2Browning;

// In-memory model loaded from a ALVIRIA1 file.
public class AlviriaModel
{
    public string Name;
    public Mesh Mesh;
    public List<Submesh> Submeshes = new();
    public List<Bone> Bones = new();
    public Dictionary<string, Clip> Clips = new();
    public Texture2D Albedo;
    public Matrix4x4[] BindPoses;
    /// <summary>
    /// True whenever any bone was read, even if the skin flag was not 1 and the mesh therefore got
    /// no bone weights.
    /// </summary>
    public bool Skinned => Bones.Count > 0;

    public class Bone
    {
        public string Name;
        public int Parent;
        public Vector3 LocalPosition;
        public Quaternion LocalRotation;
    }

    public class Clip
    {
        public string Name;
        public float Fps;
        public int Frames;
        public bool Loop;
        public Vector3[] Positions;
        public Quaternion[] Rotations;
        /// <summary>
        /// For example, 31 frames at 30 fps gives 30 / 30 = 1 second, while a clip of one or zero
        /// frames has length 0.
        /// </summary>
        public float Length => Frames > 1 ? (Frames - 1) / Fps : 0f;
    }

    public class Submesh
    {
        public bool Emissive;
        public Color Colour;
        public float EmissionStrength;
    }

    /// <summary>
    /// File layout: "ALVIRIA1", vertex count, then all positions, all normals and all UVs. Next comes a
    /// skin flag, where 1 is followed by four bone indices and then four weights per vertex. After
    /// that come the submeshes, the bones and the clips.
    /// </summary>
    public static AlviriaModel Load(string path, string name)
    {
        var model = new AlviriaModel { Name = name };
        // The using declaration disposes the reader and its stream when Load returns or throws.
        using var r = new BinaryReader(File.OpenRead(path));
        // If the file is shorter than the 8-byte tag, fewer bytes are read and this check fails.
        if (System.Text.Encoding.ASCII.GetString(r.ReadBytes(8)) != "ALVIRIA1")
        {
            throw new InvalidDataException(path + " is not a ALVIRIA1 file");
        }

        int vc = r.ReadInt32();
        var verts = new Vector3[vc];
        var normals = new Vector3[vc];
        var uvs = new Vector2[vc];
        BoneWeight[] weights = null;
        for (int i = 0; i < vc; i++)
        {
            verts[i] = V3(r);
        }

        for (int i = 0; i < vc; i++)
        {
            normals[i] = V3(r);
        }

        for (int i = 0; i < vc; i++)
        {
            uvs[i] = new Vector2(r.ReadSingle(), r.ReadSingle());
        }

        // Any flag value other than 1 means no skin block follows, and weights stays null.
        if (r.ReadInt32() == 1)
        {
            weights = new BoneWeight[vc];
            for (int i = 0; i < vc; i++)
            {
                weights[i] = new BoneWeight
                {
                    boneIndex0 = r.ReadInt32(), boneIndex1 = r.ReadInt32(), boneIndex2 = r.ReadInt32(), boneIndex3 = r.ReadInt32(),
                    weight0 = r.ReadSingle(), weight1 = r.ReadSingle(), weight2 = r.ReadSingle(), weight3 = r.ReadSingle()
                };
            }
        }

        int subCount = r.ReadInt32();
        var triArrays = new List<int[]>();
        for (int i = 0; i < subCount; i++)
        {
            var sm = new Submesh { Emissive = r.ReadInt32() == 1 };
            sm.Colour = new Color(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            sm.EmissionStrength = r.ReadSingle();
            // Each submesh carries its own index list, which is later set as that submesh's
            // triangles.
            int idxCount = r.ReadInt32();
            var idx = new int[idxCount];
            for (int j = 0; j < idxCount; j++)
            {
                idx[j] = r.ReadInt32();
            }

            model.Submeshes.Add(sm);
            triArrays.Add(idx);
        }

        int boneCount = r.ReadInt32();
        model.BindPoses = new Matrix4x4[boneCount];
        for (int i = 0; i < boneCount; i++)
        {
            // Object initialisers run in textual order, so the name, parent, position and rotation
            // are read in exactly that stream order.
            var b = new Bone { Name = Str(r), Parent = r.ReadInt32(), LocalPosition = V3(r), LocalRotation = Q(r) };
            var m = new Matrix4x4();
            for (int row = 0; row < 4; row++)
            {
                for (int c = 0; c < 4; c++)
                {
                    // The 16 bind-pose floats are stored row by row.
                    m[row, c] = r.ReadSingle();
                }
            }

            model.BindPoses[i] = m;
            model.Bones.Add(b);
        }

        int clipCount = r.ReadInt32();
        for (int c = 0; c < clipCount; c++)
        {
            var clip = new Clip { Name = Str(r), Fps = r.ReadSingle(), Frames = r.ReadInt32(), Loop = r.ReadInt32() == 1 };
            // Each clip holds one position and one rotation per frame per bone, so 20 frames with
            // 10 bones means 200 entries of 7 floats each.
            int n = clip.Frames * boneCount;
            clip.Positions = new Vector3[n];
            clip.Rotations = new Quaternion[n];
            for (int i = 0; i < n; i++)
            {
                clip.Positions[i] = V3(r);
                clip.Rotations[i] = Q(r);
            }

            // A later clip with the same name replaces the earlier one.
            model.Clips[clip.Name] = clip;
        }

        var mesh = new Mesh { name = name };
        // The default 16-bit index format cannot address more than 65535 vertices, so larger
        // meshes switch to 32-bit indices.
        if (vc > 65000)
        {
            mesh.indexFormat = IndexFormat.UInt32;
        }

        mesh.vertices = verts;
        mesh.normals = normals;
        mesh.uv = uvs;
        if (weights != null)
        {
            // Bind poses are attached only together with weights. Otherwise they remain on the
            // model alone.
            mesh.boneWeights = weights;
            mesh.bindposes = model.BindPoses;
        }

        // The submesh count has to be set before SetTriangles can target each index i.
        mesh.subMeshCount = subCount;
        for (int i = 0; i < subCount; i++)
        {
            mesh.SetTriangles(triArrays[i], i);
        }

        mesh.RecalculateBounds();
        // Tangents are computed from the normals and UVs, which is why those are assigned first.
        mesh.RecalculateTangents();
        model.Mesh = mesh;
        return model;
    }

    private static Vector3 V3(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
    private static Quaternion Q(BinaryReader r) => new(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());

    /// <summary>
    /// Strings are stored as a 32-bit byte length followed by that many UTF-8 bytes.
    /// </summary>
    private static string Str(BinaryReader r)
    {
        int len = r.ReadInt32();
        return System.Text.Encoding.UTF8.GetString(r.ReadBytes(len));
    }
}
