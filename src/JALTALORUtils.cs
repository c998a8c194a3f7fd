using UnityEngine;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Ground following, Hermite curves and tangents for the street network meshes.
/// The ground methods accept a null terrain, which leaves the height as it is.
/// </summary>
public static class JALTALORUtils
{
    /// <summary>
    /// The world-space uv of a point: its x and z.
    /// </summary>
    public static Vector2 ToVec2(Vector3 v)
    {
        return new Vector2(v.x, v.z);
    }

    /// <summary>
    /// The point with its height set to the terrain's surface plus offset.
    /// </summary>
    public static Vector3 Ground(this Terrain terrain, Vector3 point, float offset = 0)
    {
        if (terrain != null)
        {
            point.y = terrain.SampleHeight(point) + terrain.transform.position.y;
        }
        point.y += offset;
        return point;
    }

    public static IEnumerable<Vector3> Ground(this Terrain terrain, Vector3[] points, float offset)
    {
        return points.Select(p => terrain.Ground(p, offset));
    }

    /// <summary>
    /// Grounds the points with an offset running evenly from startOffset to endOffset.
    /// </summary>
    public static IEnumerable<Vector3> Ground(this Terrain terrain, Vector3[] points, float startOffset, float endOffset)
    {
        return points.Select((p, i) => terrain.Ground(p, Mathf.Lerp(startOffset, endOffset, (float)i / Mathf.Max(1, points.Length - 1))));
    }

    public static JALTALORMeshVertex Ground(this Terrain terrain, JALTALORMeshVertex v, float offset)
    {
        v.Position = terrain.Ground(v.Position, offset);
        return v;
    }

    public static IEnumerable<Vector3> GroundInt(this Terrain terrain, Vector3[] points, float startOffset, float endOffset)
    {
        return terrain.Ground(points, startOffset, endOffset);
    }

    /// <summary>
    /// The vertex dropped onto the terrain's surface.
    /// </summary>
    public static JALTALORMeshVertex GroundInt(this Terrain terrain, JALTALORMeshVertex v)
    {
        return terrain.Ground(v, 0);
    }

    /// <summary>
    /// Exactly detail points, both ends included, of the Hermite curve from start to end.
    /// </summary>
    public static Vector3[] Curve(Vector3 start, Vector3 end, Vector3 startTangent, Vector3 endTangent, int detail)
    {
        var points = new List<Vector3>();
        SampleSpan(start, end, startTangent, endTangent, detail - 1, true, points, new List<Vector3>());
        return points.ToArray();
    }

    /// <summary>
    /// The Hermite spline through all the points; detail is the number of segments per unit of length.
    /// </summary>
    public static Vector3[] MultiCurve(Vector3[] points, Vector3 startTangent, Vector3 endTangent, float detail)
    {
        var curve = new List<Vector3>();
        SampleSpline(points, startTangent, endTangent, detail, curve, new List<Vector3>());
        return curve.ToArray();
    }

    /// <summary>
    /// The two edges of a road along the spline through the points: left first, then right.
    /// </summary>
    public static void MultiDoubleCurve(Vector3[] points, Vector3 startTangent, Vector3 endTangent, float detail,
        float startWidth, float endWidth, float width, out Vector3[] left, out Vector3[] right)
    {
        var curve = new List<Vector3>();
        var directions = new List<Vector3>();
        SampleSpline(points, startTangent, endTangent, detail, curve, directions);
        Sides(curve, directions, startWidth, endWidth, width, out left, out right);
    }

    /// <summary>
    /// The two edges of a road along one Hermite span cut into the given number of segments.
    /// </summary>
    public static void DoubleCurve(Vector3 start, Vector3 end, Vector3 startTangent, Vector3 endTangent, int segments,
        float startWidth, float endWidth, float width, out Vector3[] left, out Vector3[] right)
    {
        var curve = new List<Vector3>();
        var directions = new List<Vector3>();
        SampleSpan(start, end, startTangent, endTangent, segments, true, curve, directions);
        Sides(curve, directions, startWidth, endWidth, width, out left, out right);
    }

    public static float CurveLength(Vector3[] points)
    {
        float length = 0;
        for (int i = 0; i < points.Length - 1; i++)
        {
            length += (points[i + 1] - points[i]).magnitude;
        }
        return length;
    }

    /// <summary>
    /// One tangent per vertex from the uv direction across its triangles, square to its normal,
    /// with w giving the handedness.
    /// </summary>
    public static Vector4[] CalculateTangents(int[] triangles, Vector3[] vertices, Vector2[] uv, Vector3[] normals)
    {
        var tan1 = new Vector3[vertices.Length];
        var tan2 = new Vector3[vertices.Length];
        for (int a = 0; a + 2 < triangles.Length; a += 3)
        {
            int i1 = triangles[a], i2 = triangles[a + 1], i3 = triangles[a + 2];
            Vector3 e1 = vertices[i2] - vertices[i1];
            Vector3 e2 = vertices[i3] - vertices[i1];
            float s1 = uv[i2].x - uv[i1].x, s2 = uv[i3].x - uv[i1].x;
            float t1 = uv[i2].y - uv[i1].y, t2 = uv[i3].y - uv[i1].y;
            float div = s1 * t2 - s2 * t1;
            float r = div == 0 ? 0 : 1 / div;
            Vector3 sdir = (e1 * t2 - e2 * t1) * r;
            Vector3 tdir = (e2 * s1 - e1 * s2) * r;
            foreach (int i in new[] {i1, i2, i3})
            {
                tan1[i] += sdir;
                tan2[i] += tdir;
            }
        }

        var tangents = new Vector4[vertices.Length];
        for (int i = 0; i < vertices.Length; i++)
        {
            Vector3 n = normals[i];
            Vector3 t = (tan1[i] - n * Vector3.Dot(n, tan1[i])).normalized;
            float w = Vector3.Dot(Vector3.Cross(n, tan1[i]), tan2[i]) < 0 ? -1 : 1;
            tangents[i] = new Vector4(t.x, t.y, t.z, w);
        }
        return tangents;
    }

    /// <summary>
    /// Samples the spline span by span, with (next - previous) / 2 as the tangent at inner points.
    /// The point where two spans meet is not repeated.
    /// </summary>
    static void SampleSpline(Vector3[] points, Vector3 startTangent, Vector3 endTangent, float detail,
        List<Vector3> curve, List<Vector3> directions)
    {
        int last = points.Length - 1;
        for (int k = 0; k < last; k++)
        {
            Vector3 m0 = k == 0 ? startTangent : (points[k + 1] - points[k - 1]) * 0.5f;
            Vector3 m1 = k == last - 1 ? endTangent : (points[k + 2] - points[k]) * 0.5f;
            int segments = Mathf.Max(1, (int)((points[k + 1] - points[k]).magnitude * detail));
            SampleSpan(points[k], points[k + 1], m0, m1, segments, k == last - 1, curve, directions);
        }
    }

    /// <summary>
    /// Adds the points and directions of one cubic Hermite span cut into segments.
    /// </summary>
    static void SampleSpan(Vector3 p0, Vector3 p1, Vector3 m0, Vector3 m1, int segments, bool withEnd,
        List<Vector3> curve, List<Vector3> directions)
    {
        int count = withEnd ? segments + 1 : segments;
        for (int s = 0; s < count; s++)
        {
            float t = segments > 0 ? (float)s / segments : 0;
            float t2 = t * t, t3 = t2 * t;
            curve.Add(p0 * (2 * t3 - 3 * t2 + 1) + m0 * (t3 - 2 * t2 + t) + p1 * (3 * t2 - 2 * t3) + m1 * (t3 - t2));
            directions.Add(p0 * (6 * t2 - 6 * t) + m0 * (3 * t2 - 4 * t + 1) + p1 * (6 * t - 6 * t2) + m1 * (3 * t2 - 2 * t));
        }
    }

    /// <summary>
    /// Moves each point square to the curve, to its left and to its right, by a width running from
    /// startWidth through width at the middle to endWidth.
    /// </summary>
    static void Sides(List<Vector3> curve, List<Vector3> directions, float startWidth, float endWidth, float width,
        out Vector3[] left, out Vector3[] right)
    {
        left = new Vector3[curve.Count];
        right = new Vector3[curve.Count];
        for (int i = 0; i < curve.Count; i++)
        {
            float u = (float)i / Mathf.Max(1, curve.Count - 1);
            float w = u < 0.5f ? Mathf.Lerp(startWidth, width, u * 2) : Mathf.Lerp(width, endWidth, u * 2 - 1);
            Vector3 side = Vector3.Cross(directions[i], Vector3.up).normalized * w;
            left[i] = curve[i] + side;
            right[i] = curve[i] - side;
        }
    }
}
