using UnityEngine;

public static class JALTALORMathUtils
{
    /// <summary>
    /// Modulo whose result lies in [0, b), also for negative a.
    /// </summary>
    public static float mod(float a, float b)
    {
        return a - b * Mathf.Floor(a / b);
    }

    public static int mod(int a, int b)
    {
        return ((a % b) + b) % b;
    }

    /// <summary>
    /// The area of the triangle of the vertex positions.
    /// </summary>
    public static float TriangleArea(JALTALORMeshVertex a, JALTALORMeshVertex b, JALTALORMeshVertex c)
    {
        return Vector3.Cross(b.Position - a.Position, c.Position - a.Position).magnitude * 0.5f;
    }
}
