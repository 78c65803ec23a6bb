/*
 * Command-line rig tools and the game skeleton model they share. The RigCli commands read
 * positional arguments, hand work to FbxPreparer, FbxWriter, Assimp or RigDefinition, and print
 * results to the console. RigDefinition holds bones with local position, rotation and scale, loads
 * them from embedded JSON resources or files, writes them back with ToJson, and builds global
 * matrices by multiplying parent globals in the 16-element column order used by Mat4. Extract
 * derives those local transforms from a sample FBX and checks them by rebuilding the exact
 * globals.
 */
using System.Globalization;
using System.Text;
using Assimp;
using Newtonsoft.Json.Linq;

namespace WarhoundsModEditor.Rig;

/// <summary>Подготовка одежды, шаблон, мировая матрица кости, сведения о модели, извлечение скелета.</summary>
public static class RigCli
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    /// <summary>
    /// Parses "x,y,z" with invariant culture, e.g. "0, 90, 0" gives [0, 90, 0]; any other count
    /// throws.
    /// </summary>
    private static double[] Vec3(string text)
    {
        var parts = text.Split(',').Select(p => double.Parse(p.Trim(), Inv)).ToArray();
        if (parts.Length != 3) throw new ArgumentException("Expected three comma-separated numbers: " + text);
        return parts;
    }

    /// <summary>
    /// args[1] source FBX, args[2] output FBX, args[3] gender; options follow from args[4].
    /// </summary>
    public static int Prepare(string[] args)
    {
        var options = new PrepareOptions { Gender = args[3] };
        for (int i = 4; i < args.Length; i += 2)
        {
            if (args[i] == "--split" || args[i] == "--autoweight")
            {
                if (args[i] == "--split") options.KeepMeshesSeparate = true;
                else options.AutoWeight = true;
                // Flags take no value: stepping back one makes the loop's +2 advance by a single
                // argument, e.g. "--split --scale 2" reads --split at 4 and --scale at 5.
                i--;
                continue;
            }
            if (i + 1 >= args.Length) throw new ArgumentException("Missing value for " + args[i]);
            switch (args[i])
            {
                case "--bind": options.BindBone = args[i + 1]; break;
                case "--scale": options.Scale = double.Parse(args[i + 1], Inv); break;
                case "--rotate": options.Rotate = Vec3(args[i + 1]); break;
                case "--offset": options.Offset = Vec3(args[i + 1]); break;
                case "--unit": options.Unit = args[i + 1]; break;
                // Takes comma-separated file=rig pairs, e.g. "Bip01_Spine=Spine"; a repeated file
                // bone keeps its last mapping.
                case "--map":
                    foreach (var pair in args[i + 1].Split(',', StringSplitOptions.RemoveEmptyEntries))
                    {
                        var kv = pair.Split('=');
                        options.BoneMap[kv[0].Trim()] = kv[1].Trim();
                    }
                    break;
                default: throw new ArgumentException("Unknown option " + args[i]);
            }
        }
        var result = FbxPreparer.Prepare(args[1], args[2], options);
        foreach (string message in result.Messages)
            Console.WriteLine("  " + message);
        Console.WriteLine($"{Path.GetFileName(args[2])}: meshes {result.Meshes}, vertices {result.Vertices}, triangles {result.Triangles}");
        Console.WriteLine($"  bounds (cm) min ({Format(result.Min)}) max ({Format(result.Max)})");
        foreach (var (fileBone, rigBone) in result.BoneTargets)
            Console.WriteLine($"  bone {fileBone} -> {rigBone}{(fileBone == rigBone ? "" : "  (mapped)")}");
        // Repeated warnings are printed once.
        foreach (string warning in result.Warnings.Distinct())
            Console.WriteLine("  WARNING: " + warning);
        return 0;
    }

    private static string Format(System.Numerics.Vector3 v) => string.Join(", ",
        new[] { v.X, v.Y, v.Z }.Select(x => x.ToString("0.##", Inv)));

    /// <summary>
    /// args[1] gender, args[2] output path; writes an FBX holding the skeleton and no meshes.
    /// </summary>
    public static int Template(string[] args)
    {
        var rig = RigDefinition.Load(args[1]);
        FbxWriter.Write(args[2], rig, Array.Empty<ExportMesh>());
        Console.WriteLine($"{args[2]}: {rig.Bones.Count} bones ({rig.Gender})");
        return 0;
    }

    public static int Matrix(string[] args)
    {
        var rig = RigDefinition.Load(args[1]);
        // Prints all 16 entries in Mat4 column order; an unknown bone name throws
        // KeyNotFoundException from ByName.
        double[] g = rig.Global(args[2]);
        Console.WriteLine(string.Join(", ", g.Select(v => v.ToString("0.#####", Inv))));
        return 0;
    }

    public static int Info(string[] args)
    {
        using var ctx = new AssimpContext();
        var scene = ctx.ImportFile(args[1], PostProcessSteps.Triangulate | PostProcessSteps.SortByPrimitiveType);
        Console.WriteLine($"{Path.GetFileName(args[1])}: meshes {scene.MeshCount}, materials {scene.MaterialCount}");
        if (scene.Metadata != null && scene.Metadata.TryGetValue("UnitScaleFactor", out var unit))
            Console.WriteLine($"  UnitScaleFactor {unit.Data}");

        // Each node's global matrix is its parent's global times its own transform, accumulated
        // depth-first from the root.
        var globals = new Dictionary<Node, double[]>();
        void Walk(Node node, double[] parent)
        {
            double[] g = Mat4.Mul(parent, RigDefinition.ToColumns(node.Transform));
            globals[node] = g;
            foreach (Node child in node.Children) Walk(child, g);
        }
        Walk(scene.RootNode, Mat4.Identity());

        // Bounds are taken after applying the node's global matrix, so they include node placement
        // and stay in file units.
        foreach (var pair in globals.Where(p => p.Key.MeshCount > 0))
            foreach (int index in pair.Key.MeshIndices)
            {
                Mesh mesh = scene.Meshes[index];
                var lo = new System.Numerics.Vector3(float.MaxValue);
                var hi = new System.Numerics.Vector3(float.MinValue);
                foreach (var v in mesh.Vertices)
                {
                    var p = Mat4.TransformPoint(pair.Value, new(v.X, v.Y, v.Z));
                    lo = System.Numerics.Vector3.Min(lo, p);
                    hi = System.Numerics.Vector3.Max(hi, p);
                }
                Console.WriteLine($"  mesh '{mesh.Name}' (node '{pair.Key.Name}') " +
                    $"vertices {mesh.VertexCount}, triangles {mesh.FaceCount}, bones {mesh.BoneCount}, " +
                    $"material '{scene.Materials[mesh.MaterialIndex].Name}', blend shapes {mesh.MeshAnimationAttachmentCount}");
                Console.WriteLine($"    bounds in file units: min ({Format(lo)}) max ({Format(hi)})");
                if (mesh.BoneCount > 0)
                    Console.WriteLine("    bones: " + string.Join(", ", mesh.Bones.Select(b => b.Name)));
            }

        // Gender defaults to male; landmarks come from the embedded rig, not from the FBX.
        string gender = args.Length > 2 ? args[2] : "male";
        var rig = RigDefinition.Load(gender);
        Console.WriteLine("  " + gender + " skeleton landmarks (cm): ");
        foreach (string name in new[] { "Hips", "Spine2", "Neck", "Head", "Jaw", "HeadTop_End", "LeftEye", "RightEye" })
        {
            double[] g = rig.Global(name);
            // Entries 12–14 are the translation column, the bone's position in the T-pose.
            Console.WriteLine(FormattableString.Invariant($"    {name,-12} ({g[12]:0.##}, {g[13]:0.##}, {g[14]:0.##})"));
        }
        return 0;
    }

    /// <summary>Собирает описание скелета из эталонного FBX по списку костей игры и пишет его в JSON.</summary>
    public static int Extract(string[] args)
    {
        string gender = args[1];
        // args[3] lists game bones one per line, name in the first tab-separated column; args[4]
        // is the output JSON; optional args[5] is the source label, defaulting to the sample FBX
        // path.
        var rigBoneNames = File.ReadAllLines(args[3]).Select(line => line.Split('\t')[0]).ToHashSet(StringComparer.Ordinal);
        var rig = RigDefinition.Extract(gender, args[2], rigBoneNames, args.Length > 5 ? args[5] : args[2],
            out double maxError);
        // Written as UTF-8 without a byte-order mark.
        File.WriteAllText(args[4], rig.ToJson(), new UTF8Encoding(false));
        Console.WriteLine($"{gender}: {rig.Bones.Count} bones of {rigBoneNames.Count} in the game rig, rebuild error {maxError:0.#####} cm");
        var missing = rigBoneNames.Where(name => !rig.Has(name)).OrderBy(name => name, StringComparer.Ordinal).ToList();
        // Only the first 15 missing names are listed.
        Console.WriteLine($"  rig bones not in the sample FBX ({missing.Count}): {string.Join(", ", missing.Take(15))}{(missing.Count > 15 ? ", ..." : "")}");
        return 0;
    }
}

public sealed class RigBone
{
    public string Name = "";
    public string? Parent;
    public double[] Position = new double[3];
    public double[] Rotation = new double[3];
    public double[] Scale = { 1, 1, 1 };

    /// <summary>
    /// Rebuilt on each access from position, rotation and scale.
    /// </summary>
    public double[] LocalMatrix => Mat4.Compose(Position, Rotation, Scale);
}

/// <summary>Игровой скелет: имена костей и локальные трансформы (сантиметры, Y вверх),
/// из которых собираются матрицы привязки (bindPoses) в FBX под IQA.</summary>
public sealed class RigDefinition
{
    public string Gender = "";
    public string Source = "";
    public string Root = "Hips";
    public List<RigBone> Bones = new();
    /// <summary>
    /// Built on first use of ByName and never refreshed, so Bones must be complete before lookups;
    /// duplicate names make ToDictionary throw.
    /// </summary>
    private Dictionary<string, RigBone>? byName;
    /// <summary>
    /// Global matrices by bone name, filled by Global.
    /// </summary>
    private readonly Dictionary<string, double[]> globals = new(StringComparer.Ordinal);

    public IReadOnlyDictionary<string, RigBone> ByName =>
        byName ??= Bones.ToDictionary(bone => bone.Name, StringComparer.Ordinal);

    /// <summary>Трансформ кости относительно корня (T-поза).</summary>
    public double[] Global(string name)
    {
        // Recurses up the parent chain and caches each global, so once a parent is known a bone
        // costs one multiply; a bone without a parent uses its local matrix. Like ByName, cached
        // values do not follow later changes to Bones.
        if (globals.TryGetValue(name, out double[]? cached)) return cached!;
        var bone = ByName[name];
        double[] local = bone.LocalMatrix;
        double[] matrix = bone.Parent != null ? Mat4.Mul(Global(bone.Parent), local) : local;
        globals[name] = matrix;
        return matrix;
    }

    public bool Has(string name) => ByName.ContainsKey(name);

    public static RigDefinition Load(string gender)
    {
        // The resource name comes from the lowercased gender, e.g. "Female" gives
        // "Rig.female.json".
        string resource = "Rig." + gender.ToLowerInvariant() + ".json";
        using Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(resource)
            ?? throw new FileNotFoundException("Rig definition not found: " + resource);
        using var reader = new StreamReader(stream);
        return Parse(reader.ReadToEnd());
    }

    public static RigDefinition LoadFile(string path) => Parse(File.ReadAllText(path));

    public static RigDefinition Parse(string json)
    {
        var root = JObject.Parse(json);
        var rig = new RigDefinition
        {
            Gender = (string?)root["gender"] ?? "",
            Source = (string?)root["source"] ?? "",
            Root = (string?)root["root"] ?? "Hips"
        };
        // The bones array and each bone's name, position, rotation and scale are required; parent
        // may be absent or null. Missing gender, source or root fall back to empty strings and
        // Hips.
        foreach (JToken token in (JArray)root["bones"]!)
        {
            rig.Bones.Add(new RigBone
            {
                Name = (string?)token["name"]!,
                Parent = (string?)token["parent"],
                Position = token["position"]!.ToObject<double[]>()!,
                Rotation = token["rotation"]!.ToObject<double[]>()!,
                Scale = token["scale"]!.ToObject<double[]>()!
            });
        }
        return rig;
    }

    public string ToJson()
    {
        // Each number is rounded to five decimals and written without trailing zeros, e.g.
        // 1.500004 becomes "1.5".
        string Vector(double[] v) => "[" + string.Join(", ", v.Select(x => Math.Round(x, 5).ToString("0.#####", CultureInfo.InvariantCulture))) + "]";
        var text = new StringBuilder();
        text.AppendLine("{");
        text.AppendLine($"  \"gender\": {Newtonsoft.Json.JsonConvert.ToString(Gender)},");
        text.AppendLine($"  \"source\": {Newtonsoft.Json.JsonConvert.ToString(Source)},");
        // Descriptive field; Parse does not read it.
        text.AppendLine("  \"units\": \"cm, Y up, local position/rotation(deg, XYZ order)/scale; bind pose = T-pose of the game models\",");
        text.AppendLine($"  \"root\": {Newtonsoft.Json.JsonConvert.ToString(Root)},");
        text.AppendLine("  \"bones\": [");
        for (int i = 0; i < Bones.Count; i++)
        {
            RigBone bone = Bones[i];
            text.Append($"    {{\"name\": {Newtonsoft.Json.JsonConvert.ToString(bone.Name)}, \"parent\": " +
                $"{(bone.Parent == null ? "null" : Newtonsoft.Json.JsonConvert.ToString(bone.Parent))}, ");
            text.Append($"\"position\": {Vector(bone.Position)}, \"rotation\": {Vector(bone.Rotation)}, \"scale\": {Vector(bone.Scale)}}}");
            // Commas separate bones, with none after the last, so the array stays valid JSON.
            text.AppendLine(i + 1 < Bones.Count ? "," : "");
        }
        text.AppendLine("  ]");
        text.AppendLine("}");
        return text.ToString();
    }

    /// <summary>Собирает скелет из эталонного FBX: берёт узлы, имена которых есть в списке костей игры.</summary>
    /// <param name="rigBoneNames">имена костей игрового скелета (в эталонном FBX есть не все).</param>
    public static RigDefinition Extract(string gender, string sampleFbx, ISet<string> rigBoneNames,
        string sourceLabel, out double maxError)
    {
        using var ctx = new AssimpContext();
        // No post-processing is applied, so node transforms stay as imported, including Assimp's
        // $AssimpFbx$ helper nodes.
        var scene = ctx.ImportFile(sampleFbx, PostProcessSteps.None);
        var rig = new RigDefinition { Gender = gender, Source = sourceLabel };

        // Точные глобальные матрицы найденных костей; вспомогательные узлы $AssimpFbx$ пропускаются
        var exactGlobals = new Dictionary<string, double[]>();
        // Walks the whole tree, accumulating globals through every node whether kept or not;
        // keptParent is the nearest kept ancestor, so a kept bone's local is inverse(parent
        // global) × its global, which folds skipped helper and non-bone nodes into it.
        void Detect(Node node, double[] parentGlobal, string? keptParent)
        {
            double[] global = Mat4.Mul(parentGlobal, ToColumns(node.Transform));
            string? nextParent = keptParent;
            // A node is kept only if it has no meshes, is not a helper node and is named in the
            // game bone list.
            if (!node.Name.Contains("$AssimpFbx$") && node.MeshCount == 0 && rigBoneNames.Contains(node.Name))
            {
                exactGlobals[node.Name] = global;
                double[] local = keptParent != null
                    ? Mat4.Mul(Mat4.Inverse(exactGlobals[keptParent]), global)
                    : global;
                // Decomposition values are rounded to five decimals, the same precision ToJson
                // writes.
                var (position, rotation, scale) = Mat4.Decompose(local);
                rig.Bones.Add(new RigBone
                {
                    Name = node.Name, Parent = keptParent,
                    Position = Round(position), Rotation = Round(rotation), Scale = Round(scale)
                });
                nextParent = node.Name;
            }
            foreach (Node child in node.Children) Detect(child, global, nextParent);
        }
        Detect(scene.RootNode, Mat4.Identity(), null);

        // Проверка: скелет воспроизводит глобалы кости модели с точностью до округления
        maxError = 0;
        foreach (RigBone bone in rig.Bones)
        {
            // Rebuilding from the rounded locals and comparing all 16 entries gives the largest
            // absolute deviation, reported as the rebuild error. Global is first called here,
            // after every bone was added, so its caches see the full list.
            double[] got = rig.Global(bone.Name), want = exactGlobals[bone.Name];
            for (int i = 0; i < 16; i++) maxError = Math.Max(maxError, Math.Abs(got[i] - want[i]));
        }
        return rig;
    }

    /// <summary>
    /// Five decimals, matching the precision of ToJson.
    /// </summary>
    private static double[] Round(double[] v) => v.Select(x => Math.Round(x, 5)).ToArray();

    /// <summary>
    /// Reads Assimp's matrix column by column, A1..D1 first, so entries 12–14 hold A4, B4 and C4,
    /// the translation.
    /// </summary>
    public static double[] ToColumns(Matrix4x4 m) => new[]
    {
        m.A1, m.B1, m.C1, m.D1,
        m.A2, m.B2, m.C2, m.D2,
        m.A3, m.B3, m.C3, m.D3,
        m.A4, m.B4, m.C4, m.D4
    };
}
