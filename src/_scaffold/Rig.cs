// TEMPORARY scaffold (issue 5): signatures only; replaced by Rig/Mat4.cs and Rig/FbxWriter.cs.
using System.Numerics;
namespace WarhoundsModEditor.Rig;

public static class Mat4
{
    public static double[] Identity() => new double[16];
    public static double[] Mul(double[] a, double[] b) => a;
    public static double[] Inverse(double[] m) => m;
    public static double[] Translation(double x, double y, double z) => new double[16];
    public static double[] EulerXyz(double x, double y, double z) => new double[16];
    public static double[] Scale(double s) => new double[16];
    public static double[] Compose(double[] position, double[] rotationDeg, double[] scale) => new double[16];
    public static (double[] position, double[] rotation, double[] scale) Decompose(double[] m) => (m, m, m);
    public static Vector3 TransformPoint(double[] m, Vector3 p) => p;
    public static Vector3 TransformVector(double[] m, Vector3 v) => v;
}

public static class FbxWriter
{
    public static void Write(string path, RigDefinition rig, IEnumerable<ExportMesh> meshes) { }
}
