// Stand-in for the Assimp namespace of AssimpNet (this is not AssimpNet): a thin P/Invoke wrapper over
// Debian's libassimp5 (libassimp.so.5) with only the members the editor calls. Offsets are those of
// the installed 5.2 headers on a 64-bit system (aiString = 4-byte length + 1024 bytes).
using System.Runtime.InteropServices;
using System.Text;

namespace Assimp;

/// <summary>Imports a file through libassimp and copies the scene into managed objects.</summary>
public sealed class AssimpContext : IDisposable
{
    const string Lib = "libassimp.so.5";
    [DllImport(Lib)] static extern IntPtr aiImportFile(string file, uint flags);
    [DllImport(Lib)] static extern IntPtr aiGetErrorString();
    [DllImport(Lib)] static extern void aiReleaseImport(IntPtr scene);
    [DllImport(Lib)] static extern int aiGetMaterialString(IntPtr material, string key, uint type, uint index, IntPtr result);

    /// <summary>Throws with libassimp's error text when the import fails.</summary>
    public Scene ImportFile(string path, PostProcessSteps steps)
    {
        IntPtr scene = aiImportFile(path, (uint)steps);
        // A failed import throws InvalidDataException with libassimp's message in this stub,
        // unlike AssimpNet, whose ImportFile throws AssimpException.
        if (scene == IntPtr.Zero) throw new InvalidDataException(Marshal.PtrToStringAnsi(aiGetErrorString()));
        try { return ReadScene(scene); }
        finally { aiReleaseImport(scene); }
    }

    public void Dispose() { }

    static int Int(IntPtr p, int offset) => Marshal.ReadInt32(p, offset);
    static IntPtr Ptr(IntPtr p, int offset) => Marshal.ReadIntPtr(p, offset);
    static string Str(IntPtr p)
    {
        var bytes = new byte[Int(p, 0)];
        Marshal.Copy(p + 4, bytes, 0, bytes.Length);
        return Encoding.UTF8.GetString(bytes);
    }
    static float[] Floats(IntPtr p, int count)
    {
        var values = new float[count];
        if (count > 0) Marshal.Copy(p, values, 0, count);
        return values;
    }
    static List<Vector3D> Vectors(IntPtr p, int count)
    {
        if (p == IntPtr.Zero) return new();
        float[] f = Floats(p, count * 3);
        return Enumerable.Range(0, count).Select(i => new Vector3D(f[i * 3], f[i * 3 + 1], f[i * 3 + 2])).ToList();
    }

    // aiScene: mRootNode 8, mNumMeshes 16, mMeshes 24, mNumMaterials 32, mMaterials 40, mMetaData 112
    static Scene ReadScene(IntPtr s)
    {
        var scene = new Scene { RootNode = ReadNode(Ptr(s, 8)) };
        for (int i = 0; i < Int(s, 16); i++) scene.Meshes.Add(ReadMesh(Ptr(Ptr(s, 24), i * 8)));
        IntPtr name = Marshal.AllocHGlobal(1028);
        try
        {
            for (int i = 0; i < Int(s, 32); i++)
                scene.Materials.Add(new Material { Name = aiGetMaterialString(Ptr(Ptr(s, 40), i * 8), "?mat.name", 0, 0, name) == 0 ? Str(name) : "" });
        }
        finally { Marshal.FreeHGlobal(name); }
        // aiMetadata: mNumProperties 0, mKeys 8 (aiString[]), mValues 16 (aiMetadataEntry[16]: mType 0, mData 8)
        IntPtr meta = Ptr(s, 112);
        for (int i = 0; meta != IntPtr.Zero && i < Int(meta, 0); i++)
        {
            IntPtr entry = Ptr(meta, 16) + i * 16, data = Ptr(entry, 8);
            scene.Metadata[Str(Ptr(meta, 8) + i * 1028)] = new Entry
            {
                Data = Int(entry, 0) switch
                {
                    0 => Marshal.ReadByte(data) != 0,
                    1 => Int(data, 0),
                    2 => (ulong)Marshal.ReadInt64(data),
                    3 => Floats(data, 1)[0],
                    4 => BitConverter.Int64BitsToDouble(Marshal.ReadInt64(data)),
                    5 => Str(data),
                    _ => null
                }
            };
        }
        return scene;
    }

    // aiNode: mName 0, mTransformation 1028 (row-major floats), mNumChildren 1104, mChildren 1112, mNumMeshes 1120, mMeshes 1128
    static Node ReadNode(IntPtr n)
    {
        // The floats are widened into double fields of this stub's Matrix4x4, unlike AssimpNet's
        // Matrix4x4, whose A1 to D4 are float.
        float[] t = Floats(n + 1028, 16);
        var node = new Node
        {
            Name = Str(n),
            Transform = new Matrix4x4
            {
                A1 = t[0], A2 = t[1], A3 = t[2], A4 = t[3], B1 = t[4], B2 = t[5], B3 = t[6], B4 = t[7],
                C1 = t[8], C2 = t[9], C3 = t[10], C4 = t[11], D1 = t[12], D2 = t[13], D3 = t[14], D4 = t[15]
            }
        };
        for (int i = 0; i < Int(n, 1120); i++) node.MeshIndices.Add(Int(Ptr(n, 1128), i * 4));
        for (int i = 0; i < Int(n, 1104); i++) node.Children.Add(ReadNode(Ptr(Ptr(n, 1112), i * 8)));
        return node;
    }

    // aiMesh: mPrimitiveTypes 0, mNumVertices 4, mNumFaces 8, mVertices 16, mNormals 24, mTangents 32,
    // mTextureCoords 112 (8 slots), mFaces 208, mNumBones 216, mBones 224, mMaterialIndex 232, mName 236, mNumAnimMeshes 1264
    static Mesh ReadMesh(IntPtr m)
    {
        int count = Int(m, 4);
        var mesh = new Mesh
        {
            // 5.2 adds the n-gon encoding flag 0x10 to triangulated meshes.
            PrimitiveType = (PrimitiveType)(Int(m, 0) & 0xF),
            Vertices = Vectors(Ptr(m, 16), count), Normals = Vectors(Ptr(m, 24), count), Tangents = Vectors(Ptr(m, 32), count),
            MaterialIndex = Int(m, 232), Name = Str(m + 236), MeshAnimationAttachmentCount = Int(m, 1264)
        };
        for (int c = 0; c < 8; c++)
            if (Ptr(m, 112 + c * 8) != IntPtr.Zero) mesh.TextureCoordinateChannels[c] = Vectors(Ptr(m, 112 + c * 8), count);
        // aiFace (16 bytes): mNumIndices 0, mIndices 8
        for (int i = 0; i < Int(m, 8); i++)
        {
            IntPtr face = Ptr(m, 208) + i * 16;
            mesh.Faces.Add(new Face { Indices = Enumerable.Range(0, Int(face, 0)).Select(k => Int(Ptr(face, 8), k * 4)).ToList() });
        }
        // aiBone: mName 0, mNumWeights 1028, mWeights 1048 (aiVertexWeight, 8 bytes: mVertexId, mWeight)
        for (int i = 0; i < Int(m, 216); i++)
        {
            IntPtr bone = Ptr(Ptr(m, 224), i * 8), weights = Ptr(bone, 1048);
            mesh.Bones.Add(new Bone
            {
                Name = Str(bone),
                VertexWeights = Enumerable.Range(0, Int(bone, 1028))
                    .Select(k => new VertexWeight { VertexID = Int(weights, k * 8), Weight = Floats(weights + k * 8 + 4, 1)[0] }).ToList()
            });
        }
        return mesh;
    }
}

/// <summary>Values of libassimp's aiProcess flags.</summary>
[Flags] public enum PostProcessSteps { None = 0, CalculateTangentSpace = 1, JoinIdenticalVertices = 2, Triangulate = 8, GenerateSmoothNormals = 0x40, PreTransformVertices = 0x100, LimitBoneWeights = 0x200, SortByPrimitiveType = 0x8000 }
public enum PrimitiveType { Point = 1, Line = 2, Triangle = 4, Polygon = 8 }
public sealed class Entry { public object? Data; }
public sealed class Scene
{
    public int MeshCount => Meshes.Count; public List<Mesh> Meshes = new();
    public int MaterialCount => Materials.Count; public List<Material> Materials = new();
    public Node RootNode = new(); public Dictionary<string, Entry> Metadata = new();
}
public sealed class Node { public string Name = ""; public Matrix4x4 Transform; public int MeshCount => MeshIndices.Count; public List<int> MeshIndices = new(); public List<Node> Children = new(); }
/// <summary>Letters are rows, digits columns (A4, B4, C4 hold the translation).</summary>
public struct Matrix4x4 { public double A1, A2, A3, A4, B1, B2, B3, B4, C1, C2, C3, C4, D1, D2, D3, D4; }
public struct Vector3D { public float X, Y, Z; public Vector3D(float x, float y, float z) { X = x; Y = y; Z = z; } }
public sealed class Face { public int IndexCount => Indices.Count; public List<int> Indices = new(); }
public sealed class VertexWeight { public int VertexID; public float Weight; }
public sealed class Bone { public string Name = ""; public List<VertexWeight> VertexWeights = new(); }
/// <summary>
/// Material carries only Name in this stub, while AssimpNet's Material also exposes colors,
/// textures and its other properties.
/// </summary>
public sealed class Material { public string Name = ""; }
public sealed class Mesh
{
    public string Name = ""; public PrimitiveType PrimitiveType;
    public int FaceCount => Faces.Count; public int VertexCount => Vertices.Count;
    public List<Vector3D> Vertices = new(), Normals = new(), Tangents = new();
    public bool HasNormals => Normals.Count > 0; public bool HasTangentBasis => Tangents.Count > 0;
    /// <summary>Eight channels, null where the mesh has none.</summary>
    public List<Vector3D>?[] TextureCoordinateChannels = new List<Vector3D>?[8];
    public bool HasTextureCoords(int channel) => TextureCoordinateChannels[channel] != null;
    public List<Face> Faces = new(); public int MaterialIndex;
    public List<Bone> Bones = new(); public int BoneCount => Bones.Count; public int MeshAnimationAttachmentCount;
}
