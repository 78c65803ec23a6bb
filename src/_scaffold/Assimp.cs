// TEMPORARY scaffold (issue 4): signatures only; replaced by stubs/Assimp.
namespace Assimp;

public sealed class AssimpContext : IDisposable { public Scene ImportFile(string path, PostProcessSteps steps) => new(); public void Dispose() { } }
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
public struct Matrix4x4 { public double A1, A2, A3, A4, B1, B2, B3, B4, C1, C2, C3, C4, D1, D2, D3, D4; }
public struct Vector3D { public float X, Y, Z; public Vector3D(float x, float y, float z) { X = x; Y = y; Z = z; } }
public sealed class Face { public int IndexCount => Indices.Count; public List<int> Indices = new(); }
public sealed class VertexWeight { public int VertexID; public float Weight; }
public sealed class Bone { public string Name = ""; public List<VertexWeight> VertexWeights = new(); }
public sealed class Material { public string Name = ""; }
public sealed class Mesh
{
    public string Name = ""; public PrimitiveType PrimitiveType;
    public int FaceCount => Faces.Count; public int VertexCount => Vertices.Count;
    public List<Vector3D> Vertices = new(), Normals = new(), Tangents = new();
    public bool HasNormals => Normals.Count > 0; public bool HasTangentBasis => Tangents.Count > 0;
    public List<Vector3D>?[] TextureCoordinateChannels = new List<Vector3D>?[8];
    public bool HasTextureCoords(int channel) => TextureCoordinateChannels[channel] != null;
    public List<Face> Faces = new(); public int MaterialIndex;
    public List<Bone> Bones = new(); public int BoneCount => Bones.Count; public int MeshAnimationAttachmentCount;
}
