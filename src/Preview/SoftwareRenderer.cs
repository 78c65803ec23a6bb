/*
 * Draws a model with its materials into a packed ARGB image on the CPU. Render projects every
 * vertex to supersampled screen space and builds one Tri record per triangle. Bin sorts the
 * triangles into 16-row bands, and each pass then runs one task per band, so tasks write disjoint
 * rows of the shared depth, triangleAt and color buffers. These buffers are kept on the instance
 * and reused across calls. The passes must run in order: visibility fills depth and triangleAt,
 * shading reads triangleAt, and transparency reads the opaque depth before blending into color.
 * Resolve then box-filters each supersample block down to the requested size.
 */
using System.Numerics;

namespace WarhoundsModEditor.Preview;

/// <summary>
/// CPU rasteriser for the model viewport. It runs three passes: an opaque depth and visibility pass (which also
/// rejects alpha-tested fragments), a lit resolve of the visible pixels, and then blended transparency.
/// Supersampled frames are averaged down at the end.
/// </summary>
public sealed class SoftwareRenderer
{
    /// <summary>
    /// Vertical field of view in radians. It is also used to derive the horizontal half-angle and
    /// the on-screen view height.
    /// </summary>
    const float FieldOfView = 30f * (float)(Math.PI / 180);
    /// <summary>Scanline-band height. The per-band bins and the per-pixel raster must use the same value.</summary>
    const int Band_Rows = 16;
    /// <summary>Background colour in linear space.</summary>
    static readonly Vector3 Background_Linear = new(Srgb.ToLinear(0.19f));
    /// <summary>
    /// Ground and sky ends of the gradient that Environment blends by direction height.
    /// </summary>
    static readonly Vector3 Sky_Color = new(0.55f, 0.62f, 0.72f);
    static readonly Vector3 Ground_Color = new(0.16f, 0.14f, 0.12f);
    /// <summary>
    /// Light directions in camera space. ToWorld maps them through the current camera basis each
    /// frame, so the lights turn with the view.
    /// </summary>
    static readonly Vector3 Key_Direction_Camera = Vector3.Normalize(new(0.47f, 0.57f, 0.67f));
    static readonly Vector3 Fill_Direction_Camera = Vector3.Normalize(new(-0.47f, -0.34f, 0.81f));

    /// <summary>
    /// Interpolated 1/w per pixel, where larger means nearer. Clearing to 0 lets any fragment in
    /// front of the camera (1/w &gt; 0) beat the background.
    /// </summary>
    float[] depth = Array.Empty<float>();
    /// <summary>The triangle that owns each pixel after the visibility pass, or -1 for background.</summary>
    int[] triangleAt = Array.Empty<int>();
    /// <summary>
    /// Linear RGB, three floats per supersampled pixel.
    /// </summary>
    float[] color = Array.Empty<float>();

    public int[] Render(PreviewModel model, RenderMaterial[] materials, RenderSettings settings)
    {
        // For example, 800x600 at supersample 2 gives 1600x1200 working pixels.
        int supersample = Math.Clamp(settings.Supersample, 1, 3);
        int width = Math.Max(2, settings.Width) * supersample, height = Math.Max(2, settings.Height) * supersample;
        int pixelCount = width * height;
        // Buffers are reallocated only when the pixel count changes. Every index is computed from
        // the current width, so a same-count resize can reuse them.
        if (depth.Length != pixelCount)
        {
            depth = new float[pixelCount];
            triangleAt = new int[pixelCount];
            color = new float[pixelCount * 3];
        }

        Array.Clear(depth);
        Array.Fill(triangleAt, -1);
        for (int i = 0; i < pixelCount; i++)
        {
            color[i * 3] = Background_Linear.X;
            color[i * 3 + 1] = Background_Linear.Y;
            color[i * 3 + 2] = Background_Linear.Z;
        }

        // Camera: yaw/pitch about the model centre, far enough back that the model fills the viewport.
        float aspect = width / (float)height;
        // Horizontal half-angle from the vertical one. At aspect 2: tan 15° = 0.268, doubled
        // 0.536, and atan gives about 28.2°.
        float horizontal = MathF.Atan(MathF.Tan(FieldOfView / 2) * aspect);
        // The smaller half-angle is used so a sphere of Radius fits the narrower side. Radius 1 at
        // aspect 1 gives 1/sin 15° ≈ 3.86, times Zoom.
        float distance = model.Radius / MathF.Sin(MathF.Min(FieldOfView / 2, horizontal)) * settings.Zoom;
        float yaw = settings.Yaw * MathF.PI / 180, pitch = settings.Pitch * MathF.PI / 180;
        // Unit vector from the look-at point toward the eye. Yaw 0 and pitch 0 give +Z.
        Vector3 back = new(MathF.Sin(yaw) * MathF.Cos(pitch), MathF.Sin(pitch), MathF.Cos(yaw) * MathF.Cos(pitch));
        Vector3 right = Vector3.Normalize(Vector3.Cross(Vector3.UnitY, back));
        Vector3 up = Vector3.Cross(back, right);
        Vector3 ToWorld(Vector3 direction) => Vector3.Normalize(right * direction.X + up * direction.Y + back * direction.Z);
        // Pan slides the look-at point in the camera plane by fractions of the on-screen height, so a pan reads
        // the same at any zoom.
        float viewHeight = 2f * distance * MathF.Tan(FieldOfView / 2);
        // PanX 0.1 moves the look-at point by a tenth of the view height along -right.
        Vector3 lookAt = model.Center - (right * settings.PanX + up * settings.PanY) * viewHeight;
        Vector3 eye = lookAt + back * distance;
        // Near plane at 5% of the distance, floored at 0.001. The far plane sits four radii past
        // the camera distance.
        float near = MathF.Max(distance * 0.05f, 0.001f);
        Matrix4x4 viewProjection = Matrix4x4.CreateLookAt(eye, lookAt, Vector3.UnitY)
            * Matrix4x4.CreatePerspectiveFieldOfView(FieldOfView, aspect, near,
                distance + model.Radius * 4);
        // Light scales both intensities, so the key-to-fill ratio stays 0.95 to 0.35.
        Frame frame = new() { Eye = eye, KeyDir = ToWorld(Key_Direction_Camera), FillDir = ToWorld(Fill_Direction_Camera),
            KeyIntensity = 0.95f * settings.Light, FillIntensity = 0.35f * settings.Light };

        int vertexCount = model.Positions.Length;
        // Screen x and y in pixels with y pointing down. invW of 0 marks a rejected vertex.
        var sx = new float[vertexCount]; var sy = new float[vertexCount]; var invW = new float[vertexCount];
        // Chunks of 1024 vertices. Each iteration writes only its own vertex slots.
        Parallel.For(0, (vertexCount + 1023) / 1024, chunk =>
        {
            int end = Math.Min(vertexCount, (chunk + 1) * 1024);
            for (int vertex = chunk * 1024; vertex < end; vertex++)
            {
                Vector4 clip = Vector4.Transform(new Vector4(model.Positions[vertex], 1), viewProjection);
                // No clipping is done: Setup drops any triangle that uses a vertex flagged here.
                if (clip.W < near) { invW[vertex] = 0; continue; }   // Behind/through the near plane.
                float inv = 1f / clip.W;
                invW[vertex] = inv;
                // Maps NDC to pixels: x = -1 lands at 0 and +1 at width. y is flipped so +1 is the
                // top row.
                sx[vertex] = (clip.X * inv * 0.5f + 0.5f) * width;
                sy[vertex] = (0.5f - clip.Y * inv * 0.5f) * height;
            }
        });

        int triangleCount = model.TriangleCount;
        var tris = new Tri[triangleCount];
        Parallel.For(0, (triangleCount + 1023) / 1024, chunk =>
        {
            int end = Math.Min(triangleCount, (chunk + 1) * 1024);
            for (int t = chunk * 1024; t < end; t++) tris[t] = Setup(model, materials, t, sx, sy, invW, width, height);
        });
        // Rounds up; for example, 1200 rows give 75 bands.
        int bands = (height + Band_Rows - 1) / Band_Rows;
        BandBins opaque = Bin(tris, materials, bands, transparent: false), transparent = Bin(tris, materials, bands, transparent: true);

        // Within a band, triangles are drawn in index order. Combined with the strict depth test,
        // this decides ties.
        Parallel.For(0, bands, band =>
        {
            int y0 = band * Band_Rows, y1 = Math.Min(height, y0 + Band_Rows);
            foreach (int t in opaque.Items(band)) RasterizeVisibility(model, materials, tris, t, y0, y1, width);
        });
        // Only the winning triangle is shaded per pixel, so opaque overdraw costs just edge and
        // depth tests.
        Parallel.For(0, bands, band =>
        {
            int y0 = band * Band_Rows, y1 = Math.Min(height, y0 + Band_Rows);
            for (int y = y0; y < y1; y++)
                for (int x = 0; x < width; x++)
                {
                    int index = y * width + x, wins = triangleAt[index];
                    if (wins < 0) continue;   // Already the background colour.
                    // Alpha is ignored here; opaque shading fully replaces the background.
                    Vector3 shaded = Shade(model, materials, tris[wins], x + 0.5f, y + 0.5f, frame, out _);
                    color[index * 3] = shaded.X; color[index * 3 + 1] = shaded.Y; color[index * 3 + 2] = shaded.Z;
                }
        });
        // Transparent fragments test against the finished opaque depth but never write it, so
        // overlapping transparent layers all blend.
        if (transparent.Total > 0)
            Parallel.For(0, bands, band =>
            {
                int y0 = band * Band_Rows, y1 = Math.Min(height, y0 + Band_Rows);
                foreach (int t in transparent.Items(band)) RasterizeTransparent(model, materials, tris, t, y0, y1, width, frame);
            });

        return Resolve(settings.Width, settings.Height, supersample);
    }

    /// <summary>
    /// Per-triangle raster setup — screen bounds, per-vertex 1/w, and a mip bias from the ratio of UV area to
    /// screen area. Each triangle writes only its own slot, so the setup can run in parallel.
    /// </summary>
    static Tri Setup(PreviewModel model, RenderMaterial[] materials, int t,
        float[] sx, float[] sy, float[] invW, int width, int height)
    {
        // Three indices per triangle.
        int v0 = model.Indices[t * 3], v1 = model.Indices[t * 3 + 1], v2 = model.Indices[t * 3 + 2];
        // A default Tri has Valid false, so Bin skips every rejected triangle.
        float w0 = invW[v0], w1 = invW[v1], w2 = invW[v2]; if (w0 <= 0 || w1 <= 0 || w2 <= 0) return default;  // Spans the camera
        float x0 = sx[v0], y0 = sy[v0], x1 = sx[v1], y1 = sy[v1], x2 = sx[v2], y2 = sy[v2];
        // area is twice the signed screen area. Near-zero values drop degenerate triangles.
        float area = (x1 - x0) * (y2 - y0) - (x2 - x0) * (y1 - y0); if (MathF.Abs(area) < 1e-6f) return default;
        // A slot past the end of materials falls back to the last material.
        int slot = Math.Min(model.TriangleSlots[t], materials.Length - 1); var material = materials[slot];
        // Negative screen area marks a front face; back faces are drawn only for double-sided materials.
        bool front = area < 0; if (!front && !material.DoubleSided) return default;
        // Bounds clipped to the viewport.
        int minX = Math.Max(0, (int)MathF.Floor(MathF.Min(x0, MathF.Min(x1, x2))));
        // Floor and Ceiling may widen the box by a pixel; the edge tests reject those extra
        // pixels.
        int maxX = Math.Min(width - 1, (int)MathF.Ceiling(MathF.Max(x0, MathF.Max(x1, x2))));
        int minY = Math.Max(0, (int)MathF.Floor(MathF.Min(y0, MathF.Min(y1, y2))));
        int maxY = Math.Min(height - 1, (int)MathF.Ceiling(MathF.Max(y0, MathF.Max(y1, y2))));
        // The triangle lies wholly off screen.
        if (minX > maxX || minY > maxY) return default;
        Vector2 u0 = model.Uvs[v0], u1 = model.Uvs[v1], u2 = model.Uvs[v2];
        float uvArea = MathF.Abs((u1.X - u0.X) * (u2.Y - u0.Y) - (u2.X - u0.X) * (u1.Y - u0.Y));
        // Half the log2 of UV area over screen area, in UV units. The factor of two in both areas
        // cancels; for example, 0.01 / 100 gives about -6.64.
        float lodBase = uvArea > 1e-12f ? 0.5f * MathF.Log2(uvArea / MathF.Abs(area)) : 0;
        return new Tri { X0 = x0, Y0 = y0, X1 = x1, Y1 = y1, X2 = x2, Y2 = y2, W0 = w0, W1 = w1, W2 = w2,
            InvArea = 1 / area, LodBase = lodBase, MinX = minX, MaxX = maxX, MinY = minY, MaxY = maxY,
            I0 = v0, I1 = v1, I2 = v2, Slot = slot, Front = front, Valid = true };
    }

    /// <summary>Two-pass binning of the valid triangles by scanline band, encounter order preserved. Transparent
    /// triangles are first sorted far to near, so each bin is drawn in painter's order.</summary>
    static BandBins Bin(Tri[] tris, RenderMaterial[] materials, int bands, bool transparent)
    {
        // CSR layout: offsets[b + 1] first counts band b's entries, then the prefix sum turns it
        // into start positions.
        var offsets = new int[bands + 1];
        var ids = new List<int>();
        for (int t = 0; t < tris.Length; t++)
            if (tris[t].Valid && materials[tris[t].Slot].Transparent == transparent) ids.Add(t);
        // Ascending sum of 1/w puts far triangles first. List.Sort is unstable, so equal keys may
        // swap.
        if (transparent) ids.Sort((a, b) => SumInvW(tris[a]).CompareTo(SumInvW(tris[b])));
        foreach (int t in ids)
            for (int band = tris[t].MinY / Band_Rows; band <= tris[t].MaxY / Band_Rows; band++) offsets[band + 1]++;
        // For example, counts [0,3,2,4] become starts [0,3,5,9].
        for (int i = 0; i < bands; i++) offsets[i + 1] += offsets[i];
        // cursor advances as entries are placed, while offsets keeps each bin's start.
        var list = new int[offsets[bands]]; var cursor = (int[])offsets.Clone();
        foreach (int t in ids)
            for (int band = tris[t].MinY / Band_Rows; band <= tris[t].MaxY / Band_Rows; band++) list[cursor[band]++] = t;
        // Total counts triangles, not band entries, because a triangle can appear in several bins.
        return new BandBins { Offsets = offsets, List = list, Total = ids.Count };
    }

    /// <summary>
    /// Per-band triangle lists stored flat: bin b is List[Offsets[b] .. Offsets[b + 1]).
    /// </summary>
    sealed class BandBins
    {
        public int[] Offsets = Array.Empty<int>(), List = Array.Empty<int>();
        public int Total;
        public ReadOnlySpan<int> Items(int band) => new(List, Offsets[band], Offsets[band + 1] - Offsets[band]);
    }

    /// <summary>
    /// Camera and light data for one frame, passed by value to Shade.
    /// </summary>
    struct Frame
    {
        public Vector3 Eye, KeyDir, FillDir;
        public float KeyIntensity, FillIntensity;
    }

    struct Tri
    {
        /// <summary>
        /// Screen-space vertex positions. W0 to W2 hold 1/w, not w.
        /// </summary>
        public float X0, Y0, X1, Y1, X2, Y2;
        public float W0, W1, W2;
        public float InvArea, LodBase;
        public int MinX, MaxX, MinY, MaxY;
        public int I0, I1, I2;
        public int Slot;
        public bool Front, Valid;
    }

    /// <summary>
    /// Depth key for sorting transparent triangles: a larger sum means a nearer triangle.
    /// </summary>
    static float SumInvW(in Tri t) => t.W0 + t.W1 + t.W2;

    void RasterizeVisibility(PreviewModel model, RenderMaterial[] materials, Tri[] tris, int t, int bandY0, int bandY1, int width)
    {
        ref readonly Tri setup = ref tris[t]; var material = materials[setup.Slot];
        bool alphaTest = material.NeedsAlphaTest;
        // Rows clipped to both the triangle box and the band; bandY1 is exclusive.
        int y0 = Math.Max(setup.MinY, bandY0), y1 = Math.Min(setup.MaxY, bandY1 - 1);
        // Inside pixels have edge values with the same sign as area, so multiplying by sign
        // handles both windings.
        float sign = setup.InvArea < 0 ? -1 : 1;
        // Change of each edge function per one-pixel step in x.
        float edx0 = -(setup.Y2 - setup.Y1), edx1 = -(setup.Y0 - setup.Y2), edx2 = -(setup.Y1 - setup.Y0);
        for (int y = y0; y <= y1; y++)
        {
            float pcx = setup.MinX + 0.5f, pcy = y + 0.5f;
            // Edge functions at the row's first pixel centre, then advanced incrementally.
            float e0 = (setup.X2 - setup.X1) * (pcy - setup.Y1) - (setup.Y2 - setup.Y1) * (pcx - setup.X1);
            float e1 = (setup.X0 - setup.X2) * (pcy - setup.Y2) - (setup.Y0 - setup.Y2) * (pcx - setup.X2);
            float e2 = (setup.X1 - setup.X0) * (pcy - setup.Y0) - (setup.Y1 - setup.Y0) * (pcx - setup.X0);
            int rowBase = y * width;
            for (int x = setup.MinX; x <= setup.MaxX; x++, e0 += edx0, e1 += edx1, e2 += edx2)
            {
                // Pixels exactly on an edge (e = 0) count as inside both neighbours; the depth
                // test picks one.
                if (e0 * sign < 0 || e1 * sign < 0 || e2 * sign < 0) continue;
                // Screen-space barycentrics. They sum to 1 because e0 + e1 + e2 equals the area.
                float l0 = e0 * setup.InvArea, l1 = e1 * setup.InvArea, l2 = e2 * setup.InvArea;
                // 1/w is linear in screen space, so screen barycentrics interpolate it exactly.
                float iw = l0 * setup.W0 + l1 * setup.W1 + l2 * setup.W2;
                int index = rowBase + x;
                // With equal depth, the triangle drawn first keeps the pixel.
                if (iw <= depth[index]) continue;   // A depth tie never wins.
                // The texture is sampled only for fragments that already pass depth.
                if (alphaTest && Alpha(model, material, setup, l0, l1, l2, iw) < material.AlphaThreshold) continue;
                depth[index] = iw;
                triangleAt[index] = t;
            }
        }
    }

    void RasterizeTransparent(PreviewModel model, RenderMaterial[] materials, Tri[] tris, int t, int bandY0, int bandY1, int width, Frame frame)
    {
        ref readonly Tri setup = ref tris[t]; var material = materials[setup.Slot];
        int y0 = Math.Max(setup.MinY, bandY0), y1 = Math.Min(setup.MaxY, bandY1 - 1);
        float sign = setup.InvArea < 0 ? -1 : 1;
        float edx0 = -(setup.Y2 - setup.Y1), edx1 = -(setup.Y0 - setup.Y2), edx2 = -(setup.Y1 - setup.Y0);
        for (int y = y0; y <= y1; y++)
        {
            float pcx = setup.MinX + 0.5f, pcy = y + 0.5f;
            float e0 = (setup.X2 - setup.X1) * (pcy - setup.Y1) - (setup.Y2 - setup.Y1) * (pcx - setup.X1);
            float e1 = (setup.X0 - setup.X2) * (pcy - setup.Y2) - (setup.Y0 - setup.Y2) * (pcx - setup.X2);
            float e2 = (setup.X1 - setup.X0) * (pcy - setup.Y0) - (setup.Y1 - setup.Y0) * (pcx - setup.X0);
            int rowBase = y * width;
            for (int x = setup.MinX; x <= setup.MaxX; x++, e0 += edx0, e1 += edx1, e2 += edx2)
            {
                if (e0 * sign < 0 || e1 * sign < 0 || e2 * sign < 0) continue;
                // Same 1/w as the visibility pass, folded into one expression.
                float iw = (e0 * setup.W0 + e1 * setup.W1 + e2 * setup.W2) * setup.InvArea;
                int index = rowBase + x;
                if (iw <= depth[index]) continue;
                Vector3 shaded = Shade(model, materials, setup, x + 0.5f, y + 0.5f, frame, out float a);
                a = Math.Clamp(a, 0, 1);
                // Linear blend toward the fragment colour. For example, a 0.25, dest 0.2 and src
                // 1.0 give 0.4.
                color[index * 3] += (shaded.X - color[index * 3]) * a;
                color[index * 3 + 1] += (shaded.Y - color[index * 3 + 1]) * a;
                color[index * 3 + 2] += (shaded.Z - color[index * 3 + 2]) * a;
            }
        }
    }

    static float Alpha(PreviewModel model, RenderMaterial material, in Tri tri, float l0, float l1, float l2, float iw)
    {
        // Perspective-correct weights. Because iw is the sum of l_i × W_i, they sum to 1.
        float p0 = l0 * tri.W0 / iw, p1 = l1 * tri.W1 / iw, p2 = l2 * tri.W2 / iw;
        Vector2 uv = model.Uvs[tri.I0] * p0 + model.Uvs[tri.I1] * p1 + model.Uvs[tri.I2] * p2;
        // BaseSt holds the UV scale in xy and the offset in zw.
        var st = material.BaseSt; material.Base!.Sample(uv.X * st.X + st.Z, uv.Y * st.Y + st.W, tri.LodBase + material.BaseLodOffset, out _, out _, out _, out float a);
        return a * material.BaseColor.W;
    }

    /// <summary>Shades one fragment at a pixel centre. Reads only per-frame data, so both shading passes can run
    /// in parallel. <c>alpha</c> is the base map alpha times the base colour alpha.</summary>
    static Vector3 Shade(PreviewModel model, RenderMaterial[] materials, in Tri tri,
        float px, float py, Frame frame, out float alpha)
    {
        var material = materials[tri.Slot];
        // The edge functions are recomputed at the pixel centre rather than carried over from the
        // raster loop.
        float e0 = (tri.X2 - tri.X1) * (py - tri.Y1) - (tri.Y2 - tri.Y1) * (px - tri.X1);
        float e1 = (tri.X0 - tri.X2) * (py - tri.Y2) - (tri.Y0 - tri.Y2) * (px - tri.X2);
        float e2 = (tri.X1 - tri.X0) * (py - tri.Y0) - (tri.Y1 - tri.Y0) * (px - tri.X0);
        // Clamping stops extrapolation at centres just outside the triangle. The p weights below
        // restore a sum of 1.
        float l0 = Math.Max(0, e0 * tri.InvArea), l1 = Math.Max(0, e1 * tri.InvArea), l2 = Math.Max(0, e2 * tri.InvArea);
        float iw = l0 * tri.W0 + l1 * tri.W1 + l2 * tri.W2;
        // Perspective-correct attribute weights, renormalised by the interpolated 1/w.
        float p0 = l0 * tri.W0 / iw, p1 = l1 * tri.W1 / iw, p2 = l2 * tri.W2 / iw;
        Vector3 position = model.Positions[tri.I0] * p0 + model.Positions[tri.I1] * p1 + model.Positions[tri.I2] * p2;
        Vector3 normal = model.Normals[tri.I0] * p0 + model.Normals[tri.I1] * p1 + model.Normals[tri.I2] * p2;
        Vector2 uv = model.Uvs[tri.I0] * p0 + model.Uvs[tri.I1] * p1 + model.Uvs[tri.I2] * p2;
        // A zero-length normal falls back to +Y.
        float nLength = normal.Length(); normal = nLength > 1e-6f ? normal / nLength : Vector3.UnitY;
        // Back faces reach here only for double-sided materials and are lit from the viewer's
        // side.
        if (!tri.Front) normal = -normal;
        // BaseSt positions the base, normal and mask maps. The smoothness and emissive maps use
        // their own scale and offset.
        float u = uv.X * material.BaseSt.X + material.BaseSt.Z, v = uv.Y * material.BaseSt.Y + material.BaseSt.W;
        var albedo = new Vector3(0.6f);   // Used when there is no base map.
        alpha = 1;
        if (material.Base != null)
        {
            material.Base.Sample(u, v, tri.LodBase + material.BaseLodOffset, out float r, out float g, out float b, out alpha);
            // Colour channels are decoded from sRGB; alpha stays linear.
            albedo = new Vector3(Srgb.ToLinear(r), Srgb.ToLinear(g), Srgb.ToLinear(b));
        }
        albedo *= new Vector3(material.BaseColor.X, material.BaseColor.Y, material.BaseColor.Z);
        alpha *= material.BaseColor.W;
        // Tangent-space normal map, with the tangent orthogonalised against the interpolated normal.
        if (material.Normal != null && model.HasTangents)
        {
            var tangent = model.Tangents[tri.I0] * p0 + model.Tangents[tri.I1] * p1 + model.Tangents[tri.I2] * p2;
            tangent -= normal * Vector3.Dot(normal, tangent); float tLength = tangent.Length();
            if (tLength > 1e-6f)
            {
                tangent /= tLength; Vector3 bitangent = Vector3.Cross(normal, tangent);
                material.Normal.Sample(u, v, tri.LodBase + material.NormalLodOffset, out float nr, out float ng, out float nb, out _);
                // Maps 0..1 to -1..1, so nr 0.75 gives 0.5. NormalScale affects only xy. Flooring
                // z at 0.05 keeps the result on the surface side.
                float sx = (nr * 2 - 1) * material.NormalScale, sy = (ng * 2 - 1) * material.NormalScale, sz = Math.Max(0.05f, nb * 2 - 1);
                var perturbed = tangent * sx + bitangent * sy + normal * sz;
                float pLength = perturbed.Length();
                if (pLength > 1e-6f) normal = perturbed / pLength;
            }
        }

        float metallic = material.DefaultMetallic, ao = 1, smoothness = material.DefaultSmoothness;
        if (material.Mask != null)
        {
            material.Mask.Sample(u, v, tri.LodBase + material.MaskLodOffset, out float r, out float g, out float b, out float a);
            switch (material.Kind)
            {
                // Lit mask: R is metallic, G is occlusion, and A is remapped into the smoothness
                // range. With min 0.2, max 0.8 and A 0.5, the result is 0.5.
                case PreviewShaderKind.Lit: metallic = r; ao = g; smoothness = material.SmoothnessMin + (material.SmoothnessMax - material.SmoothnessMin) * a; break;
                // Hair takes occlusion from R, and other non-Lit kinds take it from G; their
                // metallic keeps its default.
                case PreviewShaderKind.Hair: ao = r; break;
                default: ao = g; break;
            }
        }
        // Non-Lit kinds replace smoothness with the red channel of a separate map.
        if (material.Kind != PreviewShaderKind.Lit && material.Smoothness != null)
        {
            float smoothU = uv.X * material.SmoothnessSt.X + material.SmoothnessSt.Z, smoothV = uv.Y * material.SmoothnessSt.Y + material.SmoothnessSt.W;
            material.Smoothness.Sample(smoothU, smoothV, tri.LodBase + material.SmoothnessLodOffset, out float smoothSample, out _, out _, out _);
            smoothness = material.SmoothnessMin + (material.SmoothnessMax - material.SmoothnessMin) * smoothSample;
        }
        ao = Math.Clamp(ao, 0, 1); smoothness = Math.Clamp(smoothness, 0, 1); metallic = Math.Clamp(metallic, 0, 1);

        var viewDir = Vector3.Normalize(frame.Eye - position);
        // Floored so the Fresnel term stays defined at grazing angles.
        float nDotV = MathF.Max(Vector3.Dot(normal, viewDir), 1e-3f);
        // For example, smoothness 0.5 gives roughness 0.25, alpha2 0.0625 and an exponent of 30.
        float roughness = MathF.Max((1 - smoothness) * (1 - smoothness), 0.02f), alpha2 = roughness * roughness;
        float roughExp = 2 / alpha2 - 2;   // Blinn-Phong exponent from roughness.
        // Reflectance runs from 0.04 for dielectrics to albedo for metals, and diffuse fades as
        // metallic rises.
        Vector3 f0 = Vector3.Lerp(new Vector3(0.04f), albedo, metallic), diffuseColor = albedo * (1 - metallic);
        Vector3 direct = Vector3.Zero, specularDirect = Vector3.Zero;
        foreach (var (direction, intensity) in new[] { (frame.KeyDir, frame.KeyIntensity), (frame.FillDir, frame.FillIntensity) })
        {
            float nDotL = MathF.Max(Vector3.Dot(normal, direction), 0);
            if (nDotL <= 0) continue;
            direct += diffuseColor * (nDotL * intensity);   // Lambert.
            // Normalised Blinn-Phong lobe with Schlick fresnel.
            var halfVector = Vector3.Normalize(direction + viewDir);
            // Because H bisects the view and light directions, V·H equals L·H.
            float nDotH = MathF.Max(Vector3.Dot(normal, halfVector), 0), lDotH = MathF.Max(Vector3.Dot(viewDir, halfVector), 0);
            float blinnD = (roughExp + 2) / (2 * MathF.PI) * MathF.Pow(nDotH, roughExp);
            // Normalised lobe times Schlick Fresnel, nDotL and intensity, scaled by 0.25.
            specularDirect += (f0 + (Vector3.One - f0) * MathF.Pow(1 - lDotH, 5)) * (blinnD * nDotL * intensity * 0.25f);
        }
        // Non-lit shaders tint the specular lobes and weight them by the primary and secondary specular settings.
        if (material.Kind != PreviewShaderKind.Lit) specularDirect = specularDirect * material.SpecularColor * (material.Specular * 3 + material.SecondarySpecular * 1.5f);
        // Diffuse ambient comes from the sky/ground gradient along the normal.
        Vector3 ambient = diffuseColor * Environment(normal) * 0.55f * ao;
        // Environment reflection with a smoothness-limited Schlick fresnel.
        Vector3 fres = f0 + (Vector3.Max(new Vector3(smoothness), f0) - f0) * MathF.Pow(1 - nDotV, 5), reflection = Environment(Vector3.Reflect(-viewDir, normal));
        // Weighted from 0.15 up to 1 at smoothness 1, then scaled by occlusion.
        Vector3 specularAmbient = reflection * fres * (ao * (0.15f + 0.85f * smoothness * smoothness));
        if (material.Kind != PreviewShaderKind.Lit) specularAmbient *= 0.4f;
        // Occlusion dims direct diffuse but not direct specular.
        Vector3 shaded = direct * ao + ambient + specularDirect + specularAmbient;
        // Emission is added only for a non-zero colour; a map multiplies it in linear space.
        if (material.EmissiveColor != Vector3.Zero)
        {
            var emissive = material.EmissiveColor;
            if (material.Emissive != null)
            {
                float emissiveU = uv.X * material.EmissiveSt.X + material.EmissiveSt.Z, emissiveV = uv.Y * material.EmissiveSt.Y + material.EmissiveSt.W;
                material.Emissive.Sample(emissiveU, emissiveV, tri.LodBase + material.EmissiveLodOffset, out float er, out float eg, out float eb, out _);
                emissive *= new Vector3(Srgb.ToLinear(er), Srgb.ToLinear(eg), Srgb.ToLinear(eb));
            }
            shaded += emissive;
        }
        // Highlighted materials are tinted orange.
        if (material.Highlight) shaded = Vector3.Lerp(shaded, new Vector3(1f, 0.45f, 0.05f), 0.4f);
        return shaded;
    }

    /// <summary>Sky/ground gradient by the direction's height.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    static Vector3 Environment(Vector3 direction) => Vector3.Lerp(Ground_Color, Sky_Color, direction.Y * 0.5f + 0.5f);

    /// <summary>Averages each supersample block and packs it as opaque sRGB ARGB. No exposure or tonemap.</summary>
    int[] Resolve(int width, int height, int ss)
    {
        // Output uses the requested size, not the supersampled size.
        var output = new int[width * height];
        int fullWidth = width * ss; float inverse = 1f / (ss * ss);
        Parallel.For(0, height, y =>
        {
            for (int x = 0; x < width; x++)
            {
                float r = 0, g = 0, b = 0;
                for (int sy = 0; sy < ss; sy++)
                    for (int sx = 0; sx < ss; sx++)
                    {
                        // First float of sub-sample (sx, sy). At ss 2, pixel (3,1) reads rows 2
                        // and 3, columns 6 and 7.
                        int i = ((y * ss + sy) * fullWidth + x * ss + sx) * 3;
                        r += color[i]; g += color[i + 1]; b += color[i + 2];
                    }

                // Alpha fixed at 0xFF, then R in bits 16 to 23, G in 8 to 15 and B in 0 to 7.
                // Shoulder acts on the block mean; for example, 1.0 maps to about 0.926.
                output[y * width + x] = unchecked((int)0xFF000000)
                    | Srgb.ToByte(Shoulder(r * inverse)) << 16 | Srgb.ToByte(Shoulder(g * inverse)) << 8
                    | Srgb.ToByte(Shoulder(b * inverse));
            }
        });
        return output;
    }

    /// <summary>
    /// Identity below 0.8; above it, values roll off smoothly toward 1 instead of clipping.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    static float Shoulder(float x) => x < 0.8f ? x : 0.8f + 0.2f * (1 - MathF.Exp(-(x - 0.8f) / 0.2f));
}
