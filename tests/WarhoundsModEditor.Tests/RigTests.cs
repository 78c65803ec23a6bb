/*
 * Runs the rig commands through RigCli's entry points with the arguments Program passes. Each run
 * captures console output and requires exit code 0, and the written FBX files are read back with
 * Assimp. All files go to one temp folder shared by the class. A small OBJ with a box and a plank
 * is the input for the prepare commands. The last tests check Mat4's compose, decompose and
 * inverse.
 */
using System.Globalization;
using Assimp;
using WarhoundsModEditor.Rig;

namespace WarhoundsModEditor.Tests;

/// <summary>The rig jobs as Program calls them, and the matrix rules they rest on.</summary>
public class RigTests
{
    static readonly string Dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "rig-tests-" + Guid.NewGuid().ToString("N"))).FullName;

    /// <summary>A box with two materials and a plank beside the left arm.</summary>
    const string Obj = "o Box\nv -10 150 -10\nv 10 150 -10\nv 10 170 -10\nv -10 170 -10\nv -10 150 10\nv 10 150 10\nv 10 170 10\nv -10 170 10\n" +
        "usemtl Red\nf 1 2 3 4\nf 5 8 7 6\nusemtl Blue\nf 1 5 6 2\nf 4 3 7 8\n" +
        "o Plank\nv 20 140 0\nv 60 140 0\nv 60 150 0\nv 20 150 0\nusemtl Red\nf 9 10 11 12\n";

    static string Run(Func<string[], int> job, params string[] args)
    {
        var output = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(output);
        // The console is restored even when the job fails, so later output goes to the real
        // console.
        try { Assert.Equal(0, job(args)); }
        finally { Console.SetOut(console); }
        return output.ToString();
    }

    static string File(string name, string? text = null)
    {
        string path = Path.Combine(Dir, name);
        // Without text only the path is returned, for files a job will write.
        if (text != null) System.IO.File.WriteAllText(path, text);
        return path;
    }

    static Scene Import(string path)
    {
        using var context = new AssimpContext();
        // No post-processing is applied, so meshes, bones and names come back as stored in the
        // file.
        return context.ImportFile(path, PostProcessSteps.None);
    }

    /// <summary>
    /// Nodes are listed depth-first, each parent before its children.
    /// </summary>
    static IEnumerable<Node> Nodes(Node node) => new[] { node }.Concat(node.Children.SelectMany(Nodes));

    static void Near(double[] want, double[] got, double tolerance = 1e-9) =>
        Assert.All(want.Zip(got, (w, g) => Math.Abs(w - g)), d => Assert.True(d < tolerance, $"off by {d}"));

    [Fact]
    public void TemplateWritesABinaryFbx7SkeletonThatInfoReadsBack()
    {
        string fbx = File("template.fbx");
        Run(RigCli.Template, "--rig-template", "male", fbx);

        // A binary FBX starts with a 23-byte magic followed by the version number at byte 23; 7400
        // is FBX 7.4.
        byte[] head = System.IO.File.ReadAllBytes(fbx).Take(27).ToArray();
        Assert.Equal("Kaydara FBX Binary  \0\u001a\0", System.Text.Encoding.ASCII.GetString(head, 0, 23));
        Assert.Equal(7400, BitConverter.ToInt32(head, 23));
        var rig = RigDefinition.Load("male");
        // The check is that every node name in the file names a bone of the rig.
        Assert.Superset(rig.Bones.Select(b => b.Name).ToHashSet(), Nodes(Import(fbx).RootNode).Select(n => n.Name).ToHashSet());
        string info = Run(RigCli.Info, "--fbx-info", fbx);
        Assert.Contains("meshes 0, materials 0", info);
        // Head sits 161 units up, matching the matrix test below.
        Assert.Contains("Head         (0, 161, 0)", info);
    }

    [Fact]
    public void MatrixPrintsTheBoneWorldMatrixInColumnOrder() =>
        Assert.Equal("1, 0, 0, 0, 0, 1, 0, 0, 0, 0, 1, 0, 0, 161, 0, 1", Run(RigCli.Matrix, "--rig-matrix", "male", "Head").Trim());

    [Fact]
    public void PrepareMergesAnUnskinnedObjAndBindsItToTheHead()
    {
        string fbx = File("plain.fbx");
        string output = Run(RigCli.Prepare, "--prepare-fbx", File("plain.obj", Obj), fbx, "male");

        // The two OBJ objects become one mesh, and the plank's Red gets its own slot 2 instead of
        // sharing slot 0.
        Assert.Contains("2 meshes merged into one with 3 material slots: 0=Red, 1=Blue, 2=Red", output);
        var scene = Import(fbx);
        Assert.Equal(new[] { "Red", "Blue", "Red" }, scene.Materials.Select(m => m.Name));
        // Assimp returns one mesh per material. Each is bound wholly to Head, with weight 1 on
        // every vertex.
        Assert.All(scene.Meshes, mesh =>
        {
            Bone bone = Assert.Single(mesh.Bones);
            Assert.Equal("Head", bone.Name);
            Assert.Equal(Enumerable.Repeat(1f, mesh.VertexCount), bone.VertexWeights.Select(w => w.Weight));
        });
    }

    [Fact]
    public void PrepareSplitKeepsMeshesAndAutoweightUsesNearbyBones()
    {
        string fbx = File("split.fbx");
        Run(RigCli.Prepare, "--prepare-fbx", File("split.obj", Obj), fbx, "male", "--autoweight", "--split", "--bind", "Neck");

        var scene = Import(fbx);
        var meshNodes = Nodes(scene.RootNode).Where(n => n.MeshCount > 0).ToList();
        Assert.Equal(new[] { "Box", "Plank" }, meshNodes.Select(n => n.Name));
        Mesh plank = scene.Meshes[meshNodes[1].MeshIndices.Single()];
        // The plank lies on the positive x side, so autoweighting gives it LeftArm and never
        // RightArm.
        Assert.Contains("LeftArm", plank.Bones.Select(b => b.Name));
        Assert.DoesNotContain("RightArm", plank.Bones.Select(b => b.Name));
        // Each vertex's weights sum to 1, checked to four decimal places.
        Assert.All(Enumerable.Range(0, plank.VertexCount), v =>
            Assert.Equal(1, plank.Bones.SelectMany(b => b.VertexWeights).Where(w => w.VertexID == v).Sum(w => w.Weight), 4));
    }

    [Fact]
    public void PrepareMapsTheBonesOfASkinnedFile()
    {
        string skinned = File("skinned.fbx"), fbx = File("mapped.fbx");
        // The first run makes a file skinned to Head; the second maps that file's bones.
        Run(RigCli.Prepare, "--prepare-fbx", File("box.obj", Obj), skinned, "male");
        string output = Run(RigCli.Prepare, "--prepare-fbx", skinned, fbx, "male", "--map", "head=Neck");

        // The map's "head" matched the bone Head, as the output shows.
        Assert.Contains("bone Head -> Neck  (mapped)", output);
        Assert.All(Import(fbx).Meshes, mesh => Assert.Equal("Neck", Assert.Single(mesh.Bones).Name));
    }

    [Fact]
    public void ExtractRebuildsARotatedSkeletonFromItsFbx()
    {
        var rig = RigDefinition.Parse("""
            {"bones": [
              {"name": "Hips", "parent": null, "position": [0, 98, 0], "rotation": [0, 0, 90], "scale": [1, 1, 1]},
              {"name": "Tail", "parent": "Hips", "position": [0, -5, -10], "rotation": [0, 0, 0], "scale": [1, 1, 1]},
              {"name": "Spine", "parent": "Hips", "position": [12, 0, 0], "rotation": [-30, 20, 10], "scale": [1, 1, 1]},
              {"name": "Head", "parent": "Spine", "position": [40, 2, 0], "rotation": [5, -60, 0], "scale": [1, 1, 1]}
            ]}
            """);
        string fbx = File("rotated.fbx"), json = File("rig.json");
        FbxWriter.Write(fbx, rig, Array.Empty<ExportMesh>());
        // Jaw is listed but absent from the FBX, so it is reported. Tail is in the FBX but not
        // listed, so it is not in the extracted rig.
        string output = Run(RigCli.Extract, "--rig-extract", "male", fbx, File("bones.txt", "Hips\t0\nSpine\nHead\nJaw\n"), json);

        Assert.Contains("3 bones of 4 in the game rig", output);
        Assert.Contains("rig bones not in the sample FBX (1): Jaw", output);
        // The number after "rebuild error " is read up to the next space, with invariant culture.
        double error = double.Parse(output.Split(new[] { "rebuild error " }, StringSplitOptions.None)[1].Split(' ')[0], CultureInfo.InvariantCulture);
        Assert.True(error < 1e-3, $"rebuild error {error}");
        var extracted = RigDefinition.LoadFile(json);
        Assert.Equal(new[] { "Hips", "Spine", "Head" }, extracted.Bones.Select(b => b.Name));
        foreach (RigBone bone in extracted.Bones)
            Near(rig.Global(bone.Name), extracted.Global(bone.Name), 1e-3);
        Near(new double[] { 5, -60, 0 }, extracted.ByName["Head"].Rotation, 1e-3);
    }

    [Theory]
    [InlineData(10, 20, 30, 1, 1, 1)]
    [InlineData(-45, 90, 30, 2, 2, 2)]    // Y at 90°: the Z angle folds into X
    [InlineData(170, -10, -120, -1, 1, 1)] // a mirror
    public void DecomposeGivesWhatComposeRebuilds(double x, double y, double z, double sx, double sy, double sz)
    {
        // Only the recomposed matrix, position and scale are compared. The angles may come back
        // different, at Y 90° or for a mirror, while still giving the same matrix.
        double[] m = Mat4.Compose(new double[] { 1, 2, 3 }, new[] { x, y, z }, new[] { sx, sy, sz });
        var (position, rotation, scale) = Mat4.Decompose(m);
        Near(m, Mat4.Compose(position, rotation, scale));
        Near(new double[] { 1, 2, 3, sx, sy, sz }, position.Concat(scale).ToArray());
    }

    [Fact]
    public void InverseUndoesATransformAndPivotsOnAZeroDiagonal()
    {
        // m[0] is 2·cos 90° = 0, so Inverse must swap rows to find a nonzero pivot.
        double[] m = Mat4.Mul(Mat4.Translation(5, -3, 8), Mat4.Mul(Mat4.EulerXyz(0, 0, 90), Mat4.Scale(2)));
        Assert.Equal(0, m[0], 12);
        Near(Mat4.Identity(), Mat4.Mul(m, Mat4.Inverse(m)));
        var p = Mat4.TransformPoint(Mat4.Inverse(m), Mat4.TransformPoint(m, new System.Numerics.Vector3(1, 2, 3)));
        // The looser 1e-4 tolerance covers the float precision of Vector3.
        Near(new double[] { 1, 2, 3 }, new double[] { p.X, p.Y, p.Z }, 1e-4);
    }
}
