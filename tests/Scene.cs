using System.Linq;
using UnityEngine;

/// <summary>
/// Lays out a scene as example/ does: a terrain raised to y = 1, a network under it, and
/// intersections and streets under the network.
/// </summary>
class Scene
{
    public readonly Terrain Terrain;
    public readonly JALTALORStreetNetwork Network;

    public Scene()
    {
        var ground = new GameObject("Terrain");
        ground.transform.position = new Vector3(0, 1, 0);
        var go = new GameObject("Network");
        go.transform.parent = ground.transform;
        Network = go.AddComponent<JALTALORStreetNetwork>();
        Terrain = ground.AddComponent<Terrain>();
        Network.Terrain = Terrain;
    }

    public JALTALORIntersection Intersection(Vector3 position)
    {
        var go = new GameObject("Intersection");
        go.transform.parent = Network.transform;
        Renderer(go);
        var intersection = go.AddComponent<JALTALORIntersection>();
        intersection.InitEdges();
        go.transform.position = position;
        return intersection;
    }

    // Joined to the edges of a and b that face each other; nothing built yet.
    public JALTALORStreet Street(JALTALORIntersection a, JALTALORIntersection b)
    {
        var go = new GameObject("Street");
        go.transform.parent = Network.transform;
        Renderer(go);
        go.AddComponent<JALTALORMeshContext>();
        var street = go.AddComponent<JALTALORStreet>();
        street.Network = Network;
        street.A = a;
        street.B = b;
        street.CPA = a.FindEdgeNearestPoint(b.Location).UID;
        street.CPB = b.FindEdgeNearestPoint(a.Location).UID;
        return street;
    }

    static void Renderer(GameObject go)
    {
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] {new Material(), new Material()};
    }

    public static Mesh MeshOf(Component c)
    {
        return c.GetComponent<MeshFilter>().sharedMesh;
    }

    public static int Triangles(Component c, int submesh)
    {
        return MeshOf(c).GetIndices(submesh).Length / 3;
    }

    // The face normals (in Unity's clockwise winding) of one submesh.
    public static Vector3[] FaceNormals(Component c, int submesh)
    {
        var mesh = MeshOf(c);
        var ix = mesh.GetIndices(submesh);
        return Enumerable.Range(0, ix.Length / 3).Select(t =>
        {
            Vector3 p0 = mesh.vertices[ix[3 * t]], p1 = mesh.vertices[ix[3 * t + 1]], p2 = mesh.vertices[ix[3 * t + 2]];
            return Vector3.Cross(p1 - p0, p2 - p0).normalized;
        }).ToArray();
    }

    // Whether the mesh of c has a vertex over this world point (x and z).
    public static bool HasPoint(Component c, Vector3 world)
    {
        var local = c.transform.InverseTransformPoint(world);
        return MeshOf(c).vertices.Any(v => Mathf.Abs(v.x - local.x) < 0.001f && Mathf.Abs(v.z - local.z) < 0.001f);
    }
}
