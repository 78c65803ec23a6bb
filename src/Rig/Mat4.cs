/*
 * Provides plain-array matrix helpers for the rig. Compose builds a local transform from position,
 * Euler degrees and scale as T·R·S, and Decompose reverses it. Mul chains transforms, Inverse
 * undoes one, and TransformPoint and TransformVector apply a matrix to a Vector3 in single
 * precision. Every result is a newly allocated array, and no method writes to its inputs.
 */
using System.Numerics;

namespace WarhoundsModEditor.Rig;

/// <summary>
/// 4×4 matrices as double[16] in column order (index col*4+row, translation at 12..14), for column
/// vectors: the parent stands on the left.
/// </summary>
public static class Mat4
{
    public static double[] Identity() => Diagonal(1, 1, 1);

    static double[] Diagonal(double x, double y, double z) => new double[] { x, 0, 0, 0, 0, y, 0, 0, 0, 0, z, 0, 0, 0, 0, 1 };

    /// <summary>
    /// Returns a·b, each entry summing a row of a against a column of b, so b acts first. Worked
    /// example: Mul(Translation(1, 0, 0), Scale(2)) sends (1, 0, 0) to (2, 0, 0) and then to (3, 0,
    /// 0).
    /// </summary>
    public static double[] Mul(double[] a, double[] b)
    {
        var r = new double[16];
        for (int col = 0; col < 4; col++)
            for (int row = 0; row < 4; row++)
                for (int k = 0; k < 4; k++) r[col * 4 + row] += a[k * 4 + row] * b[col * 4 + k];
        return r;
    }

    /// <summary>Gauss-Jordan elimination with row pivoting.</summary>
    public static double[] Inverse(double[] m)
    {
        var a = (double[])m.Clone();
        var r = Identity();
        for (int c = 0; c < 4; c++)
        {
            int p = c;
            // Picks the row at or below c with the largest entry in column c and swaps it up in
            // both a and r. A singular matrix still leaves a zero pivot, and the result fills with
            // infinities or NaN instead of throwing.
            for (int i = c + 1; i < 4; i++) if (Math.Abs(a[c * 4 + i]) > Math.Abs(a[c * 4 + p])) p = i;
            for (int k = 0; k < 4; k++)
            {
                (a[k * 4 + c], a[k * 4 + p]) = (a[k * 4 + p], a[k * 4 + c]);
                (r[k * 4 + c], r[k * 4 + p]) = (r[k * 4 + p], r[k * 4 + c]);
            }
            double d = a[c * 4 + c];
            for (int k = 0; k < 4; k++) { a[k * 4 + c] /= d; r[k * 4 + c] /= d; }
            for (int i = 0; i < 4; i++)
            {
                if (i == c) continue;
                double f = a[c * 4 + i];
                // Clears column c from every other row, so after four passes a holds the identity
                // and r the inverse.
                for (int k = 0; k < 4; k++) { a[k * 4 + i] -= f * a[k * 4 + c]; r[k * 4 + i] -= f * r[k * 4 + c]; }
            }
        }
        return r;
    }

    public static double[] Translation(double x, double y, double z)
    {
        var m = Identity();
        m[12] = x; m[13] = y; m[14] = z;
        return m;
    }

    /// <summary>Degrees, "XYZ order": R = Rz·Ry·Rx, as libassimp reads an FBX Lcl Rotation.</summary>
    public static double[] EulerXyz(double x, double y, double z)
    {
        double rad = Math.PI / 180, cx = Math.Cos(x * rad), sx = Math.Sin(x * rad), cy = Math.Cos(y * rad),
            sy = Math.Sin(y * rad), cz = Math.Cos(z * rad), sz = Math.Sin(z * rad);
        // Written column by column: with x = y = 0 and z = 90 the first column is (0, 1, 0) and
        // the second (-1, 0, 0), turning X onto Y.
        return new[]
        {
            cy * cz, cy * sz, -sy, 0,
            sx * sy * cz - cx * sz, sx * sy * sz + cx * cz, sx * cy, 0,
            cx * sy * cz + sx * sz, cx * sy * sz - sx * cz, cx * cy, 0,
            0, 0, 0, 1
        };
    }

    public static double[] Scale(double s) => Diagonal(s, s, s);

    /// <summary>T·R·S.</summary>
    public static double[] Compose(double[] position, double[] rotationDeg, double[] scale) =>
        Mul(Translation(position[0], position[1], position[2]),
            Mul(EulerXyz(rotationDeg[0], rotationDeg[1], rotationDeg[2]), Diagonal(scale[0], scale[1], scale[2])));

    /// <summary>
    /// The inverse of Compose for matrices without shear. A mirroring matrix gets a negative X scale;
    /// at Y = ±90° the Z angle is taken as 0.
    /// </summary>
    public static (double[] position, double[] rotation, double[] scale) Decompose(double[] m)
    {
        double Length(int col) => Math.Sqrt(m[col * 4] * m[col * 4] + m[col * 4 + 1] * m[col * 4 + 1] + m[col * 4 + 2] * m[col * 4 + 2]);
        double det = m[0] * (m[5] * m[10] - m[9] * m[6]) - m[4] * (m[1] * m[10] - m[9] * m[2]) + m[8] * (m[1] * m[6] - m[5] * m[2]);
        // A negative determinant means a mirror, which is placed on the X scale alone.
        double sx = Length(0) * Math.Sign(det), sy = Length(1), sz = Length(2);
        // R(row, col) = m[col*4+row] / scale of col
        double r00 = m[0] / sx, r10 = m[1] / sx, r20 = m[2] / sx, r11 = m[5] / sy, r21 = m[6] / sy, r12 = m[9] / sz, r22 = m[10] / sz;
        // The clamp keeps rounding just past ±1 from making Asin return NaN. For EulerXyz(0, 0,
        // 90), r20 is 0, so y = 0, x = atan2(0, 1) = 0 and z = atan2(1, 0) = 90 degrees.
        double deg = 180 / Math.PI, y = Math.Asin(Math.Max(-1, Math.Min(1, -r20))), x, z;
        if (Math.Abs(r20) < 0.999999) { x = Math.Atan2(r21, r22); z = Math.Atan2(r10, r00); }
        else { x = Math.Atan2(-r12, r11); z = 0; }
        return (new[] { m[12], m[13], m[14] }, new[] { x * deg, y * deg, z * deg }, new[] { sx, sy, sz });
    }

    public static Vector3 TransformPoint(double[] m, Vector3 p) => TransformVector(m, p) + new Vector3((float)m[12], (float)m[13], (float)m[14]);

    /// <summary>Without the translation.</summary>
    public static Vector3 TransformVector(double[] m, Vector3 v) => new(
        (float)(m[0] * v.X + m[4] * v.Y + m[8] * v.Z),
        (float)(m[1] * v.X + m[5] * v.Y + m[9] * v.Z),
        (float)(m[2] * v.X + m[6] * v.Y + m[10] * v.Z));
}
