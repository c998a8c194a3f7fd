/*
 * Pins down the rules the jobs rest on. It checks Hermite curves and splines, grounding on the
 * terrain and without one, and mod on negative input. It also covers vertex sharing and submesh
 * growth in JALTALORMeshContext, tangent handedness, street top, skirt and sidewalk faces, street
 * orientation, and the null paths for unknown edge ids.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

/// <summary>
/// The rules the jobs rest on: curves, grounding, vertex sharing, street geometry and error paths.
/// </summary>
public class RuleTests
{
    /// <summary>
    /// Each test gets a fresh scene with the terrain at y 1.
    /// </summary>
    readonly Scene scene = new Scene();

    [Fact]
    public void HermiteCurvesKeepTheirEndsCountsTangentsAndSides()
    {
        var end = new Vector3(10, 0, 0);
        // The start tangent points +z and the end tangent points -z, so both inner samples bulge
        // to positive z.
        var curve = JALTALORUtils.Curve(Vector3.zero, end, new Vector3(0, 0, 10), new Vector3(0, 0, -10), 5);
        Assert.Equal(5, curve.Length);
        Assert.True(curve[0] == Vector3.zero && curve[4] == end);
        Assert.True(curve[1].z > 0 && curve[3].z > 0);

        var points = new[] {Vector3.zero, end, new Vector3(10, 0, 5)};
        // The spline passes through end at index 10 and finishes on points[2] at 15, and all 16
        // samples are distinct.
        var spline = JALTALORUtils.MultiCurve(points, end, new Vector3(0, 0, 5), 1);
        Assert.Equal(16, spline.Length);
        Assert.True(spline[10] == end && spline[15] == points[2]);
        Assert.Equal(spline.Length, spline.Distinct().Count());

        Vector3[] left, right;
        var straight = new Vector3(20, 0, 0);
        // On a straight line the half-width grows from 1 to 3 over 21 samples: z 1 at the start, 2
        // at the middle and 3 at the end, with the right side mirrored.
        JALTALORUtils.MultiDoubleCurve(new[] {Vector3.zero, straight}, straight, straight, 1, 1, 3, 2, out left, out right);
        Assert.Equal(21, left.Length);
        Assert.True(left[0] == new Vector3(0, 0, 1) && right[0] == new Vector3(0, 0, -1));
        Assert.True(left[10] == new Vector3(10, 0, 2) && left[20] == new Vector3(20, 0, 3));
    }

    [Fact]
    public void GroundingFollowsTheTerrainOrKeepsTheHeightWithoutOne()
    {
        var point = new Vector3(3, 9, 4);
        // The terrain height 1 plus the offset 0.5 gives y 1.5. A null terrain keeps y 9 and adds
        // 0.5.
        Assert.True(scene.Terrain.Ground(point, 0.5f) == new Vector3(3, 1.5f, 4));
        Assert.True(JALTALORUtils.Ground(null, point, 0.5f) == new Vector3(3, 9.5f, 4));
        // Offsets ramp from 0 to 1 across the three points, giving y 1, 1.5 and 2.
        var ramp = scene.Terrain.Ground(new[] {point, point, point}, 0, 1).Select(p => p.y);
        Assert.Equal(new[] {1f, 1.5f, 2f}, ramp);

        var vertex = new JALTALORMeshVertex(point, new Vector2(2, 3));
        var dropped = scene.Terrain.GroundInt(vertex);
        Assert.True(dropped.Position == new Vector3(3, 1, 4) && dropped.UV.y == 3);
        // GroundInt keeps the UV. With a null terrain it keeps the position too.
        Assert.True(((Terrain)null).GroundInt(vertex).Position == point);
    }

    [Fact]
    public void ModStaysInRangeForNegativeNumbers()
    {
        // The result stays in [0, m): -1 mod 4 is 3, and -0.5 mod 2 is 1.5.
        Assert.Equal(3, JALTALORMathUtils.mod(-1, 4));
        Assert.Equal(1.5f, JALTALORMathUtils.mod(-0.5f, 2f), 5);
    }

    [Fact]
    public void MeshContextSharesOnlyEqualVerticesAndGrowsSubmeshes()
    {
        var go = new GameObject();
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] {new Material(), new Material()};
        var ctx = go.AddComponent<JALTALORMeshContext>();
        ctx.Begin();
        int first = ctx.AddVertex(new JALTALORMeshVertex(Vector3.zero));
        Assert.Equal(first, ctx.AddVertex(new JALTALORMeshVertex(Vector3.zero)));
        // Only equal vertices share an index. An offset of 0.001 or a different UV makes a new
        // vertex.
        Assert.NotEqual(first, ctx.AddVertex(new JALTALORMeshVertex(new Vector3(0.001f, 0, 0))));
        Assert.NotEqual(first, ctx.AddVertex(new JALTALORMeshVertex(Vector3.zero, new Vector2(1, 0))));

        var quad = new[] {Vector3.zero, new Vector3(0, 0, 1), Vector3.right, new Vector3(1, 0, 1)}
            .Select(v => new JALTALORMeshVertex(v)).ToArray();
        // Submesh 2 goes past the two materials, and it still receives its 6 indices.
        for (int submesh = 0; submesh < 3; submesh++)
        {
            ctx.AddTriangleStrip(submesh, quad);
        }
        ctx.Finish();
        Assert.Equal(6, Scene.MeshOf(go.transform).GetIndices(2).Length);
    }

    [Fact]
    public void TangentsFollowTheUDirectionWithHandedness()
    {
        var vertices = new[] {Vector3.zero, Vector3.right, new Vector3(0, 0, 1)};
        var normals = new[] {Vector3.up, Vector3.up, Vector3.up};
        var triangles = new[] {0, 2, 1};
        var tangent = JALTALORUtils.CalculateTangents(triangles, vertices, new[] {Vector2.zero, new Vector2(1, 0), new Vector2(0, 1)}, normals)[0];
        // With the winding 0,2,1 and u along +x, the tangent points +x with w -1. Mirroring u
        // flips both signs.
        Assert.True(tangent.x > 0.99f && tangent.w == -1);
        var mirrored = JALTALORUtils.CalculateTangents(triangles, vertices, new[] {Vector2.zero, new Vector2(-1, 0), new Vector2(0, 1)}, normals)[0];
        Assert.True(mirrored.x < -0.99f && mirrored.w == 1);
    }

    [Fact]
    public void StreetTopFacesUpMeetsTheEdgesAndHasASkirtOnlyWithoutSidewalks()
    {
        var a = scene.Intersection(new Vector3(0, 1, 0));
        // B sits at (40,1,10), so the street runs at a slant.
        var b = scene.Intersection(new Vector3(40, 1, 10));
        var street = scene.Street(a, b);
        street.HasSkirt = false;
        street.GenerateMesh();

        // Without a skirt, every road face points up and the road reaches both ends' S and T.
        Assert.All(Scene.FaceNormals(street, 0), n => Assert.True(n.y > 0));
        foreach (var end in new[] {a.GetConnectionById(street.CPA), b.GetConnectionById(street.CPB)})
        {
            Assert.True(Scene.HasPoint(street, end.S) && Scene.HasPoint(street, end.T));
        }

        street.HasSkirt = true;
        street.GenerateMesh();
        // The skirt adds vertical faces. With a sidewalk the skirt faces go, and submesh 1 gets
        // upward faces.
        Assert.Contains(Scene.FaceNormals(street, 0), n => Mathf.Abs(n.y) < 0.01f);
        street.HasSidewalk = true;
        street.GenerateMesh();
        Assert.All(Scene.FaceNormals(street, 0), n => Assert.True(n.y > 0));
        Assert.Contains(Scene.FaceNormals(street, 1), n => n.y > 0.99f);
    }

    [Fact]
    public void StreetOrientationHasFourAnswers()
    {
        var a = scene.Intersection(new Vector3(0, 1, 0));
        var answers = new Dictionary<Vector3, JALTALORStreetOrientation>
        {
            {new Vector3(40, 1, 10), JALTALORStreetOrientation.WE},
            {new Vector3(-40, 1, 10), JALTALORStreetOrientation.EW},
            {new Vector3(10, 1, 40), JALTALORStreetOrientation.SN},
            {new Vector3(10, 1, -40), JALTALORStreetOrientation.NS},
        };
        foreach (var answer in answers)
        {
            // Each far end gives one of the four orientations: +x is WE, -x is EW, +z is SN and -z
            // is NS.
            Assert.Equal(answer.Value, scene.Street(a, scene.Intersection(answer.Key)).GetStreetOrientation());
        }
    }

    [Fact]
    public void UnknownEdgesGiveNoConnectionAndNoStreet()
    {
        var a = scene.Intersection(new Vector3(0, 1, 0));
        var b = scene.Intersection(new Vector3(40, 1, 0));
        // An unknown id and index -1 both give null.
        Assert.Null(a.GetConnectionById("no such edge"));
        Assert.Null(a.GetConnectionByIndex(-1));

        var street = scene.Street(a, b);
        street.CPA = "no such edge";
        // With an edge id that matches nothing, GenerateMesh builds no mesh and Curve returns
        // null.
        street.GenerateMesh();
        Assert.Null(Scene.MeshOf(street));
        Assert.Null(street.Curve());
    }
}
