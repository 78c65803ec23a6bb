/*
 * Imports a model file with Assimp and flattens all triangle meshes into shared vertex arrays,
 * with one combined index list and a material slot per triangle. Post-processing bakes node
 * transforms, triangulates, fills in normals and tangents and sorts meshes by primitive type, so
 * meshes that are not triangles can be skipped. Load throws InvalidDataException when the scene
 * has no meshes or yields no triangles. Bounds come from non-degenerate triangles only, with a
 * fallback to all vertices.
 */
using System.Numerics;
using Assimp;
using WarhoundsModEditor.Core;

namespace WarhoundsModEditor.Preview;

/// <summary>
/// Геометрия превью, собранная из выбранной LOD-модели через Assimp.
/// </summary>
public sealed class PreviewModel
{
    /// <summary>
    /// PreTransformVertices puts every mesh into one space so positions can be concatenated
    /// directly, and SortByPrimitiveType splits mixed meshes so the PrimitiveType check below can
    /// reject those that are not triangles.
    /// </summary>
    private const PostProcessSteps Steps =
        PostProcessSteps.CalculateTangentSpace |
        PostProcessSteps.JoinIdenticalVertices |
        PostProcessSteps.Triangulate |
        PostProcessSteps.GenerateSmoothNormals |
        PostProcessSteps.PreTransformVertices |
        PostProcessSteps.SortByPrimitiveType;

    public Vector3[] Positions = Array.Empty<Vector3>();
    public Vector3[] Normals = Array.Empty<Vector3>();
    public Vector3[] Tangents = Array.Empty<Vector3>();
    public Vector2[] Uvs = Array.Empty<Vector2>();
    public int[] Indices = Array.Empty<int>();
    /// <summary>Слот материала каждого треугольника.</summary>
    public int[] TriangleSlots = Array.Empty<int>();
    public int SlotCount;
    public bool HasTangents;
    public Vector3 Min;
    public Vector3 Max;

    public int TriangleCount => Indices.Length / 3;
    public Vector3 Center => (Min + Max) * 0.5f;
    /// <summary>
    /// The 0.001 floor keeps the radius positive even when all points coincide.
    /// </summary>
    public float Radius => Math.Max(0.001f, (Max - Min).Length() * 0.5f);

    public static PreviewModel Load(string path)
    {
        using var context = new AssimpContext();
        var scene = context.ImportFile(path, Steps);
        if (scene == null || scene.MeshCount == 0)
            throw new InvalidDataException(Loc.T("в файле нет мешей"));

        var positions = new List<Vector3>();
        var normals = new List<Vector3>();
        var tangents = new List<Vector3>();
        var uvs = new List<Vector2>();
        var indices = new List<int>();
        var slots = new List<int>();
        // Stays true only if every triangle mesh has a tangent basis and UVs; a single mesh
        // without them clears it for the whole model, though placeholder tangents are still
        // stored.
        var hasTangents = true;

        const float degenerateCrossLengthSquared = 1e-10f;

        foreach (var mesh in scene.Meshes)
        {
            if (mesh.FaceCount == 0 || mesh.PrimitiveType != PrimitiveType.Triangle) continue;

            // Offsets this mesh's local indices into the combined arrays; after 100 earlier
            // vertices, local index 0 becomes 100.
            var baseIndex = positions.Count;
            var hasUv = mesh.HasTextureCoords(0);
            var hasMeshTangents = mesh.HasTangentBasis && hasUv;
            hasTangents &= hasMeshTangents;
            var uvChannel = hasUv ? mesh.TextureCoordinateChannels[0] : null;

            for (var i = 0; i < mesh.VertexCount; i++)
            {
                var v = mesh.Vertices[i];
                positions.Add(new Vector3(v.X, v.Y, v.Z));

                // Missing normals default to straight up (0,1,0).
                var n = mesh.HasNormals ? mesh.Normals[i] : new Assimp.Vector3D(0, 1, 0);
                normals.Add(new Vector3(n.X, n.Y, n.Z));

                var t = hasMeshTangents ? mesh.Tangents[i] : new Assimp.Vector3D(1, 0, 0);
                tangents.Add(new Vector3(t.X, t.Y, t.Z));

                // Only UV channel 0 is read; a mesh without it gets (0,0) for every vertex.
                var uv = uvChannel != null ? uvChannel[i] : new Assimp.Vector3D(0, 0, 0);
                uvs.Add(new Vector2(uv.X, uv.Y));
            }

            foreach (var face in mesh.Faces)
            {
                if (face.IndexCount != 3) continue;
                indices.Add(baseIndex + face.Indices[0]);
                indices.Add(baseIndex + face.Indices[1]);
                indices.Add(baseIndex + face.Indices[2]);
                // One slot per triangle, so TriangleSlots[t] pairs with Indices[3t..3t+2].
                slots.Add(mesh.MaterialIndex);
            }
        }

        if (indices.Count == 0)
            throw new InvalidDataException(Loc.T("в файле нет треугольников"));

        var model = new PreviewModel
        {
            Positions = positions.ToArray(),
            Normals = normals.ToArray(),
            Tangents = tangents.ToArray(),
            Uvs = uvs.ToArray(),
            Indices = indices.ToArray(),
            TriangleSlots = slots.ToArray(),
            HasTangents = hasTangents,
            SlotCount = Math.Max(scene.MaterialCount, slots.Max() + 1)
        };

        // Границы считаем только по невырожденным треугольникам, чтобы
        // сплющенные грани не смещали центр модели.
        var bMin = new Vector3(float.MaxValue);
        var bMax = new Vector3(float.MinValue);
        for (var t = 0; t < model.TriangleCount; t++)
        {
            var p0 = model.Positions[model.Indices[t * 3]];
            var p1 = model.Positions[model.Indices[t * 3 + 1]];
            var p2 = model.Positions[model.Indices[t * 3 + 2]];
            // The squared cross length equals (2 * area)^2, so triangles with an area below 5e-6
            // are skipped.
            if (Vector3.Cross(p1 - p0, p2 - p0).LengthSquared() < degenerateCrossLengthSquared) continue;
            bMin = Vector3.Min(bMin, Vector3.Min(p0, Vector3.Min(p1, p2)));
            bMax = Vector3.Max(bMax, Vector3.Max(p0, Vector3.Max(p1, p2)));
        }

        // bMin.X > bMax.X only when no triangle updated the bounds, meaning every triangle was
        // degenerate; all positions are used instead.
        if (bMin.X > bMax.X)
        {
            bMin = model.Positions.Aggregate(new Vector3(float.MaxValue), Vector3.Min);
            bMax = model.Positions.Aggregate(new Vector3(float.MinValue), Vector3.Max);
        }

        model.Min = bMin;
        model.Max = bMax;
        return model;
    }
}
