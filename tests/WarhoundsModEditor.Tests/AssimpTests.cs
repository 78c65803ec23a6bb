using Assimp;
using WarhoundsModEditor.Rig;

namespace WarhoundsModEditor.Tests;

/// <summary>The libassimp stand-in gives what the preview and the rig tools read.</summary>
public class AssimpTests
{
    static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "assimp-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    static Scene Import(string path, PostProcessSteps steps)
    {
        using var context = new AssimpContext();
        return context.ImportFile(path, steps);
    }

    static IEnumerable<Node> Nodes(Node node) => new[] { node }.Concat(node.Children.SelectMany(Nodes));

    [Fact]
    public void ObjWithTwoMaterialsGivesATriangleMeshPerMaterial()
    {
        File.WriteAllText(Path.Combine(Dir, "two.mtl"), "newmtl Red\nnewmtl Blue\n");
        string obj = Path.Combine(Dir, "two.obj");
        File.WriteAllText(obj, "mtllib two.mtl\no Box\nv 0 0 0\nv 2 0 0\nv 2 1 0\nv 0 1 0\nvt 0 0\nvt 1 0\nvt 1 1\nvt 0 1\n" +
            "usemtl Red\nf 1/1 2/2 3/3 4/4\nusemtl Blue\nf 1/1 3/3 4/4\n");
        var scene = Import(obj, PostProcessSteps.Triangulate | PostProcessSteps.SortByPrimitiveType);

        Assert.Equal(new[] { "Red", "Blue" }, scene.Meshes.Select(m => scene.Materials[m.MaterialIndex].Name));
        Mesh quad = scene.Meshes[0];
        // The triangulated quad carries libassimp's n-gon flag, which is masked off.
        Assert.Equal(PrimitiveType.Triangle, quad.PrimitiveType);
        Assert.Equal((4, 2), (quad.VertexCount, quad.FaceCount));
        Assert.All(quad.Faces, face => Assert.Equal(3, face.IndexCount));
        Assert.True(quad.HasTextureCoords(0) && !quad.HasTextureCoords(1));
        int corner = quad.Vertices.FindIndex(v => v.X == 2 && v.Y == 1);
        Assert.Equal((1f, 1f), (quad.TextureCoordinateChannels[0]![corner].X, quad.TextureCoordinateChannels[0]![corner].Y));
        Node box = Nodes(scene.RootNode).Single(n => n.Name == "Box");
        Assert.Equal(new[] { 0, 1 }, box.MeshIndices);
    }

    [Fact]
    public void SkinnedFbxGivesNodeTransformsBoneWeightsAndUnits()
    {
        string fbx = Path.Combine(Dir, "skinned.fbx");
        FbxWriter.Write(fbx, RigDefinition.Load("male"), new[] { new ExportMesh
        {
            Name = "Tri", Positions = new float[] { 0, 160, 0, 10, 160, 0, 0, 170, 0 }, Normals = new float[] { 0, 0, 1, 0, 0, 1, 0, 0, 1 },
            Uvs = new float[] { 0, 0, 1, 0, 0, 1 }, Slots = { new[] { 0, 1, 2 } }, MaterialNames = { "Cloth" },
            Bones = { "Head", "Neck" }, BoneIds = new[] { 0, 1, 0, 0, 0, 0, 0, 0, 1, 0, 0, 0 },
            BoneWeights = new[] { 0.75f, 0.25f, 0, 0, 1, 0, 0, 0, 1, 0, 0, 0 }
        } });
        var scene = Import(fbx, PostProcessSteps.None);

        Assert.Equal(1f, scene.Metadata["UnitScaleFactor"].Data);
        Matrix4x4 head = Nodes(scene.RootNode).Single(n => n.Name == "Head").Transform;
        Assert.Equal((0.0, 11.0, 0.0), (head.A4, head.B4, head.C4));
        Mesh mesh = Assert.Single(scene.Meshes);
        Assert.Equal(("Cloth", 3, 1), (scene.Materials[mesh.MaterialIndex].Name, mesh.VertexCount, mesh.FaceCount));
        var weights = mesh.Bones.ToDictionary(b => b.Name, b => b.VertexWeights.ToDictionary(w => (mesh.Vertices[w.VertexID].X, mesh.Vertices[w.VertexID].Y), w => w.Weight));
        Assert.Equal(new Dictionary<(float, float), float> { [(0, 160)] = 0.75f, [(10, 160)] = 1 }, weights["Head"]);
        Assert.Equal(new Dictionary<(float, float), float> { [(0, 160)] = 0.25f, [(0, 170)] = 1 }, weights["Neck"]);
    }

    [Fact]
    public void MissingFileThrowsLibassimpsError()
    {
        var error = Assert.Throws<InvalidDataException>(() => Import(Path.Combine(Dir, "none.fbx"), PostProcessSteps.None));
        Assert.Contains("none.fbx", error.Message);
    }
}
