/*
 * Runs each editing job end to end on a scene from Scene: a terrain at height 1, a network under
 * it, and intersections and streets under the network. Each test sets flags or moves objects, then
 * calls a rebuild entry point: DetailedRegen, GenerateMesh, RegenerateIntersection or an Update
 * message. It then reads the MeshFilter mesh back through Scene's helpers. Face normals per
 * submesh separate top, bottom and skirt, triangle counts show that a submesh was filled, and
 * HasPoint checks that an x,z position became a vertex. The last test drives JALTALORMeshContext
 * directly on a bare GameObject.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Xunit;

/// <summary>
/// One test for each job in JOBS.md, started where the editor starts it.
/// </summary>
public class JobTests
{
    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own terrain and network.
    /// </summary>
    readonly Scene scene = new Scene();

    [Fact]
    public void IntersectionMeshHasRoadSkirtBottomAndSidewalks()
    {
        // Submesh 0 holds the road and submesh 1 holds the sidewalks, as the assertions below read
        // them.
        var x = scene.Intersection(new Vector3(0, 1, 0));
        x.HasBottom = true;
        x.Edges[0].HasSidewalk = x.Edges[1].HasSidewalk = true;
        x.DetailedRegen();

        var road = Scene.FaceNormals(x, 0);
        // Normals pointing up, pointing down and lying flat show the top, the bottom (HasBottom)
        // and the vertical skirt between them.
        Assert.Contains(road, n => n.y > 0.99f);
        Assert.Contains(road, n => n.y < -0.99f);
        Assert.Contains(road, n => Mathf.Abs(n.y) < 0.01f);
        Assert.True(Scene.Triangles(x, 1) > 0);
        // The corner between the two sidewalk edges is curved: its middle lies off the straight line.
        var c0 = x.GetConnectionByIndex(0);
        var c1 = x.GetConnectionByIndex(1);
        // The midpoint of edge 0's T and edge 1's S is not a vertex, so the corner was not built
        // as a straight segment.
        Assert.False(Scene.HasPoint(x, Vector3.Lerp(c0.T, c1.S, 0.5f)));

        int detailed = Scene.MeshOf(x).vertices.Length;
        // The later assertion expects a coarser rebuild, with fewer vertices than DetailedRegen
        // produced.
        scene.Network.RegenerateIntersection(x, true, false);
        Assert.True(Scene.MeshOf(x).vertices.Length < detailed);
    }

    [Fact]
    public void StreetMeshJoinsItsEdgesAndTheIntersectionsDrawTheSidewalkJoins()
    {
        var a = scene.Intersection(new Vector3(0, 1, 0));
        var b = scene.Intersection(new Vector3(40, 1, 0));
        var street = scene.Street(a, b);
        // With HasSidewalk set, the street fills submesh 1 as well as the road in submesh 0.
        street.HasSidewalk = true;
        street.StreetWidth = 3;
        a.Edges[1].HasSidewalk = true;
        street.GenerateMesh();

        Assert.True(Scene.Triangles(street, 0) > 0);
        Assert.True(Scene.Triangles(street, 1) > 0);
        var aEdge = a.GetEdgeById(street.CPA);
        Assert.Same(street, aEdge.Street);
        // The street's width of 3 is expected on the intersection edge it joins, and the edge
        // points back at the street.
        Assert.Equal(3, aEdge.Width);

        a.DetailedRegen();
        // Once the edge has a sidewalk, the detailed intersection mesh reaches the connection's W
        // point.
        Assert.True(Scene.HasPoint(a, a.GetConnectionById(street.CPA).W));
    }

    [Fact]
    public void MovedIntersectionSnapsToTheTerrainAndRebuildsItsStreets()
    {
        var a = scene.Intersection(new Vector3(0, 1, 0));
        var b = scene.Intersection(new Vector3(40, 1, 0));
        var street = scene.Street(a, b);
        street.GenerateMesh();

        // The new position is off the terrain (y 4) and the rotation is tilted, so the Update
        // message must both ground and level the intersection.
        a.transform.position = new Vector3(-5, 4, 2);
        a.transform.rotation = Quaternion.Euler(10, 30, 20);
        a.gameObject.SendMessage("Update");

        // The location snaps back to the terrain height of 1, and only the 30° yaw survives, so
        // local up stays world up.
        Assert.Equal(1, a.Location.y, 4);
        Assert.True(a.transform.rotation * Vector3.up == Vector3.up);
        Assert.Equal(30, a.transform.rotation.eulerAngles.y, 2);
        Assert.True(Scene.Triangles(a, 0) > 0);
        // The street is rebuilt during Update, so it ends at the moved intersection's connection
        // center.
        Assert.True(Scene.HasPoint(street, a.GetConnectionById(street.CPA).ConnectionCenter));
        int duringUpdate = Scene.MeshOf(street).vertices.Length;
        a.DetailedRegen();
        // The rebuild during Update is coarser, and DetailedRegen adds vertices to the street as
        // well.
        Assert.True(duringUpdate < Scene.MeshOf(street).vertices.Length);
    }

    [Fact]
    public void BendNodesOrderGroundAndRebuildTheStreet()
    {
        var a = scene.Intersection(new Vector3(0, 1, 0));
        var b = scene.Intersection(new Vector3(40, 1, 0));
        var street = scene.Street(a, b);
        street.GenerateMesh();

        // The nodes are added out of order, x 28 first and then x 14, and AddNode still keeps them
        // in order along the street.
        var late = street.AddNode(new Vector3(28, 1, 3));
        var early = street.AddNode(new Vector3(14, 1, 3));
        Assert.Equal(new[] {early, late}, street.Nodes);
        // AddNodeUnordered appends at index 2, names the node from that index, and grounds its y
        // from 7 to the terrain's 1.
        street.AddNodeUnordered(new Vector3(20, 7, -3));
        Assert.Equal("000002", street.Nodes[2].name);
        Assert.Equal(1, street.Nodes[2].transform.position.y, 4);
        Assert.Same(early, street.NearestNode(new Vector3(13, 1, 2)));

        // Updating the moved node grounds it and rebuilds the street through x 14, z 8. Destroying
        // the node removes it from Nodes and removes that vertex from the mesh.
        early.transform.position = new Vector3(14, 5, 8);
        early.gameObject.SendMessage("Update");
        Assert.Equal(1, early.transform.position.y, 4);
        Assert.True(Scene.HasPoint(street, new Vector3(14, 0, 8)));

        Object.DestroyImmediate(early.gameObject);
        Assert.Equal(2, street.Nodes.Length);
        Assert.False(Scene.HasPoint(street, new Vector3(14, 0, 8)));
    }

    [Fact]
    public void SetNameMakesOneLabelThatGenerateMeshCentres()
    {
        var a = scene.Intersection(new Vector3(0, 1, 0));
        var b = scene.Intersection(new Vector3(40, 1, 0));
        var street = scene.Street(a, b);
        // Calling SetName twice still leaves one TextMesh child, holding the last name.
        street.SetName("Elm Street");
        street.SetName("Oak Street");

        var label = Assert.Single(street.GetComponentsInChildren<TextMesh>());
        Assert.Equal("EditorOnly", label.tag);
        Assert.Equal("Oak Street", label.text);
        Assert.Equal(36, label.fontSize);

        street.GenerateMesh();
        // GenerateMesh moves the label to the street's middle: x 20 between the ends at x 0 and
        // 40, with z 0.
        Assert.Equal(20, label.transform.position.x, 2);
        Assert.Equal(0, label.transform.position.z, 2);
    }

    [Fact]
    public void StreetCurveQueries()
    {
        var a = scene.Intersection(new Vector3(0, 1, 0));
        var b = scene.Intersection(new Vector3(40, 1, 0));
        var street = scene.Street(a, b);
        street.GenerateMesh();
        var infoA = a.GetConnectionById(street.CPA);
        var infoB = b.GetConnectionById(street.CPB);

        var curve = street.Curve();
        // Curve runs from A's connection center to B's, and Curves gives the two sides, starting
        // at A's T and A's S.
        Assert.True(curve.First() == infoA.ConnectionCenter && curve.Last() == infoB.ConnectionCenter);
        var sides = street.Curves();
        Assert.True(sides[0][0] == infoA.T && sides[1][0] == infoA.S);
        Assert.True(street.RelativeT(infoA.ConnectionCenter) < street.RelativeT(new Vector3(25, 1, 0)));
        Assert.Equal(36, JALTALORStreet.CurvinessCalculation(infoA, infoB), 3);
        Assert.True(JALTALORStreet.CurveForConnectionInfos(infoA, infoB, null, 36, 1).Last() == infoB.ConnectionCenter);
        Assert.Equal(40, street.Length(), 3);
        Assert.True(street.Direction() == Vector3.right && street.Direction2D() == Vector3.right);
        Assert.Equal(0, street.Angle(), 4);
        Assert.Equal(JALTALORStreetOrientation.WE, street.GetStreetOrientation());
        // Match accepts the two intersections in either order. HasConnectionTo checks the edge id
        // as well as the intersection.
        Assert.True(street.Match(b, a));
        Assert.True(street.HasConnectionTo(a, street.CPA));
        Assert.False(street.HasConnectionTo(a, street.CPB));
    }

    [Fact]
    public void DisconnectingClearsTheEndsAndAStreetMissingOneBuildsNothing()
    {
        var a = scene.Intersection(new Vector3(0, 1, 0));
        var b = scene.Intersection(new Vector3(40, 1, 0));
        var street = scene.Street(a, b);
        street.GenerateMesh();

        // Both directions are cut: the intersection drops the street, and the street drops B while
        // it keeps A.
        a.Disconnect(street);
        Assert.Empty(a.Streets());
        street.DisconnectFrom(b);
        Assert.Null(street.B);
        Assert.Same(a, street.A);

        var built = Scene.MeshOf(street).vertices;
        // With an end missing, GenerateMesh leaves the earlier mesh as it was and Curve returns
        // null.
        street.GenerateMesh();
        Assert.Same(built, Scene.MeshOf(street).vertices);
        Assert.Null(street.Curve());
    }

    [Fact]
    public void IntersectionQueries()
    {
        var x = scene.Intersection(new Vector3(10, 1, 0));
        var edge = x.Edges[1];
        Assert.Same(edge, x.GetEdgeById(edge.UID));
        var info = x.GetConnectionById(edge.UID);
        // At (10,1,0), edge 1 connects 4 north at (10,1,4). S and T lie 2 either side in x, V and
        // W lie 4 either side, and IS and IT sit halfway back at z 2.
        Assert.True(info.ConnectionCenter == new Vector3(10, 1, 4) && x.GetEdgeCenter(edge) == info.ConnectionCenter);
        Assert.True(info.S == new Vector3(12, 1, 4) && info.T == new Vector3(8, 1, 4));
        Assert.True(info.V == new Vector3(14, 1, 4) && info.W == new Vector3(6, 1, 4));
        Assert.True(info.IS == new Vector3(12, 1, 2) && info.IT == new Vector3(8, 1, 2));
        Assert.True(x.GetConnectionByIndex(1).S == info.S);
        Assert.Same(edge, x.FindEdgeNearestPoint(new Vector3(10, 1, 30)));
        Assert.Equal(8, x.Radius());
        // A point 0.3 from the location counts as close, and a point 1 away does not.
        Assert.True(x.CloseEnough(new Vector3(10.3f, 1, 0)));
        Assert.False(x.CloseEnough(new Vector3(11, 1, 0)));
        Assert.Equal(Mathf.PI * 0.5f, x.ConnectionAngle(1));
        Assert.Empty(x.Streets());

        // Reversing the list breaks the order that SortEdges restores.
        x.Edges.Reverse();
        Assert.False(x.AreEdgesInOrder());
        x.SortEdges();
        Assert.True(x.AreEdgesInOrder());

        var ring = new List<JALTALORMeshVertex> {new JALTALORMeshVertex(new Vector3(6, 1, -2)), new JALTALORMeshVertex(new Vector3(14, 1, 6))};
        var center = new JALTALORMeshVertex(x.Location);
        // The ring spans x 6..14 and z -2..6, a square of side 8. The center (10,0) maps to u
        // (10-6)/8 = 0.5 and v (0+2)/8 = 0.25, and the far corner maps to u 1.
        x.CalculateUV2InPlace(ring, ref center);
        Assert.True(center.UV2.x == 0.5f && center.UV2.y == 0.25f && ring[1].UV2.x == 1);

        // An edge that is enabled (as when the editor loads it) registers with its intersection.
        var added = ScriptableObject.CreateInstance<JALTALORIntersectionEdge>();
        added.ParentIntersection = x;
        added.Theta = Mathf.PI * 0.25f;
        // OnEnable is private, so reflection calls it. With Theta π/4, the edge lands at index 1,
        // before the old edge 1 at π/2.
        typeof(JALTALORIntersectionEdge).GetMethod("OnEnable", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(added, null);
        Assert.Same(added, x.Edges[1]);
    }

    [Fact]
    public void EdgeDirectionNames()
    {
        var edge = scene.Intersection(new Vector3(0, 1, 0)).Edges[1];
        // GeneralDirection reads degrees, with 0 as N and 90 as E. GeneralDirectionLong(-45) gives
        // the long name.
        Assert.Equal("N", edge.GeneralDirection(0));
        Assert.Equal("E", edge.GeneralDirection(90));
        Assert.Equal("North West", edge.GeneralDirectionLong(-45));
    }

    [Fact]
    public void MeshContextBuildsSubmeshesFromSharedVertices()
    {
        var go = new GameObject();
        // The object sits at x 1, so the world point (1,0,0) becomes local zero, which vertices[0]
        // confirms.
        go.transform.position = new Vector3(1, 0, 0);
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] {new Material(), new Material()};
        var collider = go.AddComponent<MeshCollider>();
        var ctx = go.AddComponent<JALTALORMeshContext>();
        var p = new[] {new Vector3(1, 0, 0), new Vector3(1, 0, 1), new Vector3(2, 0, 0), new Vector3(2, 0, 1)}
            .Select(v => new JALTALORMeshVertex(v, JALTALORUtils.ToVec2(v))).ToList();

        ctx.Begin();
        // A copy with equal data reuses the index of the first vertex.
        Assert.Equal(ctx.AddVertex(p[0]), ctx.AddVertex(p[0].Copy()));
        // Four triangles go to submesh 0 here and in the strip, but only 9 indices (3 triangles)
        // are expected. The second triangle here repeats p[0].
        ctx.AddTriangles(0, new List<JALTALORMeshVertex> {p[0], p[1], p[2], p[0], p[0], p[1]});
        ctx.AddTriangleStrip(0, p.ToArray());
        // The fan's ring repeats p[1], and submesh 1 is expected to keep 2 triangles (6 indices).
        ctx.AddTriangleFan(1, p[0], new List<JALTALORMeshVertex> {p[1], p[1], p[3], p[2]});
        Assert.Equal(6, ctx.MakeTriangleFan(p[0], p.Skip(1).ToList()).Count);
        var curve = ctx.MakeCurve(p[0], p[2], Vector3.right, Vector3.right, 0, 0, 1, 3, null);
        // MakeCurve returns indices in groups of three, and the loop checks that every triangle
        // faces +y by the cross product.
        Assert.Equal(18, curve.Count);
        ctx.Finish();

        var mesh = collider.sharedMesh;
        var v = mesh.vertices;
        for (int t = 0; t < curve.Count; t += 3)
            Assert.True(Vector3.Cross(v[curve[t + 1]] - v[curve[t]], v[curve[t + 2]] - v[curve[t]]).y > 0);
        Assert.Same(Scene.MeshOf(go.transform), mesh);
        Assert.Equal(2, mesh.subMeshCount);
        Assert.Equal(9, mesh.GetIndices(0).Length);
        Assert.Equal(6, mesh.GetIndices(1).Length);
        Assert.True(mesh.vertices[0] == Vector3.zero);
        Assert.Equal(mesh.vertices.Length, mesh.tangents.Length);
    }
}
