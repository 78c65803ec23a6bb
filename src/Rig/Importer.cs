/*
 * Reads a model file with Assimp, places every vertex in rig space by baking its node's parent
 * chain, the file unit factor and the user's rotate, offset and scale into one matrix, and renames
 * each source bone to a bone of the chosen rig. Vertices with no weights get them from AutoSkin's
 * distance to rig bone segments, or go wholly to the bind bone. SetWeights packs at most four
 * influences per vertex into fixed arrays. Nodes become ExportMesh objects that can be merged into
 * one and then go to FbxWriter. Counts, bounds, bone targets and notes come back in a
 * PrepareResult.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;

namespace WarhoundsModEditor.Rig;

// fill a vertex that arrived unweighted from where it actually is: weight to nearby bones
public sealed class AutoSkin
{
    /// <summary>
    /// Fill keeps only the four nearest bones, matching the four weight slots per vertex in
    /// ExportMesh.
    /// </summary>
    const int MaxInfluences = 4;
    const double Softening = 0.5;   // keeps a vertex lying on a bone from taking an infinite weight
    /// <summary>
    /// Distinct names of bones owning at least one segment; Fill uses its length only to size its
    /// distance map.
    /// </summary>
    readonly string[] bones;
    readonly List<(string bone, Vector3 a, Vector3 b)> segments = new();

    /// <summary>
    /// Bone positions are the translation elements 12 to 14 of each bone's global matrix, so every
    /// segment is in rig space, the same space Prepare moves vertices into.
    /// </summary>
    public AutoSkin(RigDefinition rig)
    {
        var pos = rig.Bones.ToDictionary(b => b.Name, b => { var g = rig.Global(b.Name); return new Vector3((float)g[12], (float)g[13], (float)g[14]); });
        foreach (var bone in rig.Bones.Where(b => IsBody(b.Name)))
        {
            var children = rig.Bones.Where(c => c.Parent == bone.Name && IsBody(c.Name)).ToList();
            // A body bone with no body child gets a zero-length segment, so its distance is simply
            // the distance to its joint.
            if (children.Count == 0) segments.Add((bone.Name, pos[bone.Name], pos[bone.Name]));
            else foreach (var c in children) segments.Add((bone.Name, pos[bone.Name], pos[c.Name]));
        }
        bones = segments.Select(s => s.bone).Distinct().ToArray();
    }

    static readonly string[] SkippedParts =
        { "Eye", "Lid", "Brow", "Jaw", "Thumb", "Index", "Middle", "Ring", "Pinky", "Expr", "Weapon", "Bag", "Backpack", "Tit" };
    /// <summary>
    /// The match is an ordinal, case-sensitive substring test, so "LeftEye" and "RightHandIndex1"
    /// are excluded anywhere in the name, while "Spine" is kept.
    /// </summary>
    internal static bool IsBody(string name) => !SkippedParts.Any(part => name.Contains(part, StringComparison.Ordinal));

    // each bone's distance is the shortest to any of its segments; the nearest bones share the weight
    // by inverse distance to the fourth power
    public void Fill(Vector3 p, Dictionary<string, float> weights)
    {
        var dist = new Dictionary<string, float>(bones.Length);
        foreach (var (bone, a, b) in segments)
        {
            float d = DistanceToSegment(p, a, b);
            // A bone with several child segments keeps the smallest of their distances.
            if (!dist.TryGetValue(bone, out var best) || d < best) dist[bone] = d;
        }

        // Example: distances 0.5 and 1.5 give raw weights 1/1^4 = 1 and 1/2^4 = 0.0625, which
        // normalise to about 0.94 and 0.06. Fewer than four body bones just means fewer
        // influences.
        var closest = dist.OrderBy(pair => pair.Value).Take(MaxInfluences)
                          .Select(pair => (pair.Key, Weight: (float)(1.0 / Math.Pow(pair.Value + Softening, 4.0))))
                          .ToList();
        float total = 0;
        foreach (var c in closest) total += c.Weight;
        foreach (var c in closest) weights[c.Key] = c.Weight / total;
    }

    /// <summary>
    /// Projects p onto the line through a and b and clamps the projection to the segment's ends.
    /// </summary>
    static float DistanceToSegment(Vector3 p, Vector3 a, Vector3 b)
    {
        var d = b - a;
        float lengthSquared = d.LengthSquared();
        // Example: a=(0,0,0), b=(0,10,0), p=(3,15,0) gives t = 150/100, clamped to 1, so the
        // distance is measured to b and equals sqrt(9+25), about 5.83. A degenerate segment uses t
        // = 0, which is the point a.
        float t = lengthSquared > 1e-9f ? Math.Clamp(Vector3.Dot(p - a, d) / lengthSquared, 0f, 1f) : 0f;
        return Vector3.Distance(p, a + d * t);
    }
}

/// <summary>
/// Settings for Prepare; Rotate and Offset are read as three components each, X, Y and Z.
/// </summary>
public sealed class PrepareOptions
{
    public string Gender = "male";
    public string BindBone = "Head";
    public double[] Rotate = { 0, 0, 0 };          // extra turn
    public double[] Offset = { 0, 0, 0 };          // extra move
    public double Scale = 1.0;
    /// <summary>
    /// "cm" or "m" in any case forces the factor; every other value lets UnitFactor read the file
    /// or guess from its extension.
    /// </summary>
    public string Unit = "auto";
    public bool AutoWeight;                        // weight unweighted vertices to the bones nearby
    public bool KeepMeshesSeparate;                // one mesh per node instead of one merged mesh
    /// <summary>
    /// Keys are source bone names matched without regard to case; values must be bones of the
    /// chosen rig or TryMapDirect throws.
    /// </summary>
    public Dictionary<string, string> BoneMap = new(StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Summary of one Prepare run; Min and Max bound the transformed vertex positions of all exported
/// meshes.
/// </summary>
public sealed class PrepareResult
{
    public int Meshes;
    public int Vertices;
    public int Triangles;
    public Vector3 Min, Max;
    public readonly List<string> Messages = new();
    public readonly List<string> Warnings = new();
    /// <summary>
    /// Source bone name to rig bone name, filled in ordinal order after all meshes are read.
    /// </summary>
    public readonly Dictionary<string, string> BoneTargets = new(StringComparer.Ordinal);
}

public static class FbxPreparer
{
    const int MaxInfluences = 4;

    // each mesh node becomes one export mesh and each of its meshes one material slot,
    // with indices offset to the node's shared vertex list
    public static PrepareResult Prepare(string inputPath, string outputPath, PrepareOptions options)
    {
        // The bind bone must exist, because it is the last fallback for both unmapped bones and
        // unweighted vertices.
        var rig = RigDefinition.Load(options.Gender);
        if (!rig.Has(options.BindBone))
            throw new ArgumentException($"Bind bone '{options.BindBone}' is not in the {options.Gender} skeleton");

        var result = new PrepareResult();
        using var context = new Assimp.AssimpContext();
        // Triangulate and SortByPrimitiveType leave meshes holding one kind of primitive, which
        // lets the loop below skip any mesh that is not triangles.
        var scene = context.ImportFile(inputPath, Assimp.PostProcessSteps.Triangulate
            | Assimp.PostProcessSteps.JoinIdenticalVertices | Assimp.PostProcessSteps.GenerateSmoothNormals
            | Assimp.PostProcessSteps.LimitBoneWeights | Assimp.PostProcessSteps.SortByPrimitiveType);
        if (scene == null || scene.MeshCount == 0) throw new InvalidDataException("The file has no meshes");

        // Example: a unit of "m" gives 100, so a vertex 1.8 units high with Scale 1 and no rotate
        // or offset comes out at 180.
        double fileCmPerUnit = UnitFactor(scene, inputPath, options.Unit);
        var fileToWorld = Mat4.Mul(Mat4.Translation(options.Offset[0], options.Offset[1], options.Offset[2]),
                          Mat4.Mul(Mat4.EulerXyz(options.Rotate[0], options.Rotate[1], options.Rotate[2]),
                                   Mat4.Scale(options.Scale * fileCmPerUnit)));
        result.Messages.Add($"file unit factor {fileCmPerUnit} (cm per unit), extra scale {options.Scale}");

        // global transforms of every node: a mesh's vertices are placed by its node's whole chain of parents
        var globals = new Dictionary<Assimp.Node, double[]>();
        var parents = new Dictionary<string, string>(StringComparer.Ordinal);
        var meshNodes = new List<Assimp.Node>();
        // Walks the node tree depth first, composing each node's transform under its parent's
        // global one.
        void Collect(Assimp.Node node, double[] parentGlobal, string parentName)
        {
            var global = Mat4.Mul(parentGlobal, RigDefinition.ToColumns(node.Transform));
            globals[node] = global;
            // If two nodes share a name, only the first one visited records its parent, and
            // MapBone later follows that one.
            if (parentName != null && !parents.ContainsKey(node.Name)) parents[node.Name] = parentName;
            if (node.MeshCount > 0) meshNodes.Add(node);
            foreach (var child in node.Children) Collect(child, global, node.Name);
        }
        Collect(scene.RootNode, Mat4.Identity(), null);

        // each source bone is mapped once and the answer reused
        var targets = new Dictionary<string, string>(StringComparer.Ordinal);
        // Mapping results are cached so each source bone resolves once, even when it skins several
        // meshes.
        string Target(string source)
        {
            if (targets.TryGetValue(source, out var done)) return done;
            // A fresh visited set per source lets MapBone detect a loop in the parent map for this
            // bone alone.
            var target = MapBone(source, rig, options, parents, new HashSet<string>(StringComparer.Ordinal));
            targets[source] = target;
            return target;
        }

        var autoSkin = options.AutoWeight ? new AutoSkin(rig) : null;

        var exportMeshes = new List<ExportMesh>();
        var usedNames = new HashSet<string>(StringComparer.Ordinal);
        // Bounds start inverted so the first vertex sets both min and max.
        var min = new Vector3(float.MaxValue);
        var max = new Vector3(float.MinValue);
        foreach (var node in meshNodes)
        {
            var export = new ExportMesh { Name = UniqueName(node.Name, usedNames) };
            var positions = new List<float>();
            var normals = new List<float>();
            var uvs = new List<float>();
            var vertexInfluences = new List<Dictionary<string, float>>();

            // Maps node-local vertices straight to rig space: the node's global matrix first, then
            // the file-to-world matrix.
            var nodeToWorld = Mat4.Mul(fileToWorld, globals[node]);
            foreach (int meshIndex in node.MeshIndices)
            {
                var mesh = scene.Meshes[meshIndex];
                if (mesh.PrimitiveType != Assimp.PrimitiveType.Triangle || mesh.FaceCount == 0) continue;
                if (mesh.MeshAnimationAttachmentCount > 0)
                    result.Warnings.Add($"mesh '{mesh.Name}': blend shapes are dropped (the game takes them only from its own heads)");

                // Positions hold three floats per vertex, so this is the index of this mesh's
                // first vertex in the node's shared list. After 100 vertices, local index 5
                // becomes 105.
                int vertexOffset = positions.Count / 3;

                // weights per local vertex
                var influences = new List<Dictionary<string, float>>(mesh.VertexCount);
                for (int i = 0; i < mesh.VertexCount; i++) influences.Add(new(StringComparer.Ordinal));
                foreach (var bone in mesh.Bones)
                {
                    string name = Target(bone.Name);
                    foreach (var w in bone.VertexWeights)
                    {
                        var map = influences[w.VertexID];
                        // Weights are summed when several source bones resolve to one target, for
                        // example two unknown bones both falling back to the bind bone.
                        map[name] = map.GetValueOrDefault(name) + w.Weight;
                    }
                }

                // Only the first UV channel is read and its third component is dropped; a vertex
                // without UVs gets (0,0).
                var uvChannel = mesh.HasTextureCoords(0) ? mesh.TextureCoordinateChannels[0] : null;
                for (int i = 0; i < mesh.VertexCount; i++)
                {
                    var v = mesh.Vertices[i];
                    var p = Mat4.TransformPoint(nodeToWorld, new Vector3(v.X, v.Y, v.Z));
                    positions.Add(p.X); positions.Add(p.Y); positions.Add(p.Z);
                    min = Vector3.Min(min, p); max = Vector3.Max(max, p);

                    var n = mesh.HasNormals ? mesh.Normals[i] : new Assimp.Vector3D(0, 1, 0);
                    var nv = Mat4.TransformVector(nodeToWorld, new Vector3(n.X, n.Y, n.Z));
                    float len = nv.Length();
                    // The matrix's scale changes the normal's length (a factor of 100 for metres),
                    // so it is renormalised; a zero-length result falls back to straight up.
                    nv = len > 1e-9f ? nv / len : Vector3.UnitY;
                    normals.Add(nv.X); normals.Add(nv.Y); normals.Add(nv.Z);

                    var uv = uvChannel != null ? uvChannel[i] : new Assimp.Vector3D(0, 0, 0);
                    uvs.Add(uv.X); uvs.Add(uv.Y);

                    // an unweighted vertex is weighted to the nearby bones, or wholly to the bind bone
                    var weights = influences[i];
                    // The map is filled in place, so the list entry added next already holds the
                    // generated weights.
                    if (weights.Count == 0)
                    {
                        if (autoSkin != null) autoSkin.Fill(p, weights);
                        else weights[options.BindBone] = 1f;
                    }
                    vertexInfluences.Add(weights);
                }

                var slot = new List<int>();
                foreach (var face in mesh.Faces)
                {
                    // Faces that are not triangles are skipped even after triangulation.
                    if (face.IndexCount != 3) continue;
                    slot.Add(vertexOffset + face.Indices[0]);
                    slot.Add(vertexOffset + face.Indices[1]);
                    slot.Add(vertexOffset + face.Indices[2]);
                }
                export.Slots.Add(slot.ToArray());
                // An out-of-range material index gets the name "Material".
                export.MaterialNames.Add(mesh.MaterialIndex >= 0 && mesh.MaterialIndex < scene.MaterialCount
                    ? scene.Materials[mesh.MaterialIndex].Name : "Material");
            }
            // A node whose meshes were all skipped exports nothing, but its name stays reserved in
            // usedNames.
            if (positions.Count == 0) continue;

            export.Positions = positions.ToArray();
            export.Normals = normals.ToArray();
            export.Uvs = uvs.ToArray();
            SetWeights(export, vertexInfluences);
            exportMeshes.Add(export);
            result.Meshes++;
            result.Vertices += export.VertexCount;
            result.Triangles += export.Slots.Sum(s => s.Length / 3);
        }
        if (exportMeshes.Count == 0) throw new InvalidDataException("The file has no triangle meshes");

        // unless asked to keep them apart, all meshes become one with a material slot per source mesh
        if (exportMeshes.Count > 1 && !options.KeepMeshesSeparate)
        {
            result.Messages.Add($"{exportMeshes.Count} meshes merged into one with {exportMeshes.Sum(e => e.Slots.Count)} material slots: "
                              + string.Join(", ", exportMeshes.SelectMany(e => e.MaterialNames).Select((n, i) => $"{i}={n}")));
            // The merged mesh takes its name from the output file name without its extension.
            exportMeshes = new List<ExportMesh> { Merge(exportMeshes, Path.GetFileNameWithoutExtension(outputPath)) };
            result.Meshes = 1;
        }

        foreach (var kv in targets.OrderBy(kv => kv.Key, StringComparer.Ordinal)) result.BoneTargets[kv.Key] = kv.Value;
        result.Min = min; result.Max = max;

        FbxWriter.Write(outputPath, rig, exportMeshes);
        return result;
    }

    static readonly string[] IgnoredPrefixes = { "mixamorig:", "mixamorig_", "Bip01 ", "Bip001 ", "Armature|", "armature_" };

    /// <summary>
    /// Appends the parts' vertex data in order, shifts each part's slot indices by its starting
    /// vertex, and renumbers bone ids into one shared list that is ordered by first use.
    /// </summary>
    static ExportMesh Merge(List<ExportMesh> parts, string name)
    {
        var result = new ExportMesh { Name = name };
        var positions = new List<float>();
        var normals = new List<float>();
        var uvs = new List<float>();
        var boneNames = new List<string>();
        var boneIds = new List<int>();
        var boneWeights = new List<float>();

        foreach (var part in parts)
        {
            int vertexOffset = positions.Count / 3;
            positions.AddRange(part.Positions);
            normals.AddRange(part.Normals);
            uvs.AddRange(part.Uvs);
            // Weights copy straight across because every part stores exactly four slots per
            // vertex, in the same order as its ids.
            boneWeights.AddRange(part.BoneWeights);

            foreach (int id in part.BoneIds)
            {
                string bone = part.Bones[id];
                int mergedId = boneNames.IndexOf(bone);
                if (mergedId < 0) { mergedId = boneNames.Count; boneNames.Add(bone); }
                boneIds.Add(mergedId);
            }
            foreach (var slot in part.Slots)
                result.Slots.Add(slot.Select(i => i + vertexOffset).ToArray());
            result.MaterialNames.AddRange(part.MaterialNames);
        }

        result.Positions = positions.ToArray();
        result.Normals = normals.ToArray();
        result.Uvs = uvs.ToArray();
        result.Bones = boneNames;
        result.BoneIds = boneIds.ToArray();
        result.BoneWeights = boneWeights.ToArray();
        return result;
    }

    /// <summary>
    /// Returns centimetres per file unit. Without a forced unit, a numeric UnitScaleFactor in the
    /// scene metadata wins; otherwise glTF files count as metres (100) and every other file as
    /// centimetres (1).
    /// </summary>
    static double UnitFactor(Assimp.Scene scene, string path, string unit)
    {
        switch (unit.ToLowerInvariant())
        {
            case "cm": return 1;
            case "m": return 100;
        }
        if (scene.Metadata != null
            && scene.Metadata.TryGetValue("UnitScaleFactor", out var meta)
            && meta.Data is double or float)
            return Convert.ToDouble(meta.Data, CultureInfo.InvariantCulture);
        string extension = Path.GetExtension(path).ToLowerInvariant();
        return extension is ".gltf" or ".glb" ? 100 : 1;
    }

    static string UniqueName(string name, HashSet<string> used)
    {
        string candidate = name;
        // Repeated names get _2, _3 and so on; the second "Body" becomes "Body_2".
        int suffix = 2;
        while (!used.Add(candidate)) candidate = $"{name}_{suffix++}";
        return candidate;
    }

    // a map entry always wins; an unknown bone falls back to its nearest known ancestor,
    // and to the bind bone when there is none
    static string MapBone(string source, RigDefinition rig, PrepareOptions options,
                          Dictionary<string, string> parents, HashSet<string> visited)
    {
        string name = source;
        visited.Add(name);
        while (true)
        {
            if (TryMapDirect(name, rig, options, out var direct)) return direct;
            // The climb stops at a node with no recorded parent or at a name already seen, and
            // then uses the bind bone.
            if (!parents.TryGetValue(name, out var parent) || !visited.Add(parent)) return options.BindBone;
            name = parent;
        }
    }

    static bool TryMapDirect(string name, RigDefinition rig, PrepareOptions options, out string target)
    {
        if (options.BoneMap.TryGetValue(name, out var given))
        {
            // A map entry naming a bone outside the rig stops the whole import rather than falling
            // back.
            if (!rig.Has(given)) throw new ArgumentException($"Bone map: '{given}' is not in the {options.Gender} skeleton");
            target = given;
            return true;
        }
        if (rig.Has(name)) { target = name; return true; }

        // strip common exporter prefixes and match the rest without regard to case
        string normalized = name;
        foreach (var prefix in IgnoredPrefixes)
            if (normalized.StartsWith(prefix, StringComparison.OrdinalIgnoreCase)) normalized = normalized[prefix.Length..];
        var match = rig.Bones.FirstOrDefault(b => string.Equals(b.Name, normalized, StringComparison.OrdinalIgnoreCase));
        target = match?.Name ?? "";
        return match != null;
    }

    /// <summary>
    /// Keeps each vertex's four heaviest influences, renormalises them, and numbers bones by their
    /// first use across the mesh.
    /// </summary>
    static void SetWeights(ExportMesh export, List<Dictionary<string, float>> influences)
    {
        var used = new List<string>();
        var usedIndex = new Dictionary<string, int>(StringComparer.Ordinal);
        // Four slots per vertex, so vertex v's entries sit at v*4 to v*4+3; unused slots keep id 0
        // and weight 0.
        export.BoneIds = new int[influences.Count * MaxInfluences];
        export.BoneWeights = new float[influences.Count * MaxInfluences];

        for (int v = 0; v < influences.Count; v++)
        {
            var kept = influences[v].OrderByDescending(p => p.Value).Take(MaxInfluences).ToList();
            float sum = kept.Sum(p => p.Value);
            for (int j = 0; j < kept.Count; j++)
            {
                if (!usedIndex.TryGetValue(kept[j].Key, out int bone))
                {
                    bone = used.Count;
                    usedIndex[kept[j].Key] = bone;
                    used.Add(kept[j].Key);
                }
                export.BoneIds[v * MaxInfluences + j] = bone;
                // When the kept weights sum to zero they are split evenly: two kept bones get 0.5
                // each. Example: 0.6, 0.3, 0.2, 0.1 sum to 1.2 and become 0.5, 0.25, about 0.17
                // and about 0.08.
                export.BoneWeights[v * MaxInfluences + j] = sum > 0 ? kept[j].Value / sum : 1f / kept.Count;
            }
        }
        // Only bones that some vertex references are listed, in first-use order, and BoneIds index
        // into this list.
        export.Bones = used;
    }
}

/// <summary>
/// Flat per-vertex arrays: three floats per position and normal, two per UV, and four id and weight
/// slots per vertex.
/// </summary>
public sealed class ExportMesh
{
    public string Name = "";
    public float[] Positions = Array.Empty<float>();
    public float[] Normals = Array.Empty<float>();
    public float[] Uvs = Array.Empty<float>();
    public List<int[]> Slots = new();                // one index list per material slot
    public List<string> MaterialNames = new();
    public List<string> Bones = new();
    public int[] BoneIds = Array.Empty<int>();
    public float[] BoneWeights = Array.Empty<float>();

    /// <summary>
    /// Derived from the position array alone, so it assumes three floats per vertex.
    /// </summary>
    public int VertexCount => Positions.Length / 3;
}
