// Plays the Unity editor's part over the project's scripts: lays out a scene as a user would in
// the editor, plays one editor frame and prints what the scripts built.
using System;
using System.Linq;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        var ground = new GameObject("Terrain");
        ground.transform.position = new Vector3(0, 1, 0);
        var networkObject = new GameObject("Street Network");
        networkObject.transform.parent = ground.transform;
        var network = networkObject.AddComponent<JALTALORStreetNetwork>();
        network.Terrain = ground.AddComponent<Terrain>();

        var a = AddIntersection(network, "Intersection A", new Vector3(0, 3, 0));
        var b = AddIntersection(network, "Intersection B", new Vector3(40, 3, 0));
        var c = AddIntersection(network, "Intersection C", new Vector3(40, 3, 40));

        var mainStreet = AddStreet(network, "Main Street", a, b);
        mainStreet.SetName("Main Street");
        var parkLane = AddStreet(network, "Park Lane", b, c);
        parkLane.HasSidewalk = true;
        parkLane.AddNode(new Vector3(46, 3, 20));
        // Sidewalks on the open edges of C, which join those of Park Lane.
        foreach (var edge in c.Edges)
        {
            edge.HasSidewalk = !edge.IsConnected;
        }

        // One editor frame: the intersections were moved, so they update themselves.
        foreach (var intersection in new[] {a, b, c})
        {
            intersection.gameObject.SendMessage("Update");
        }

        foreach (var intersection in new[] {a, b, c})
        {
            Print(intersection);
        }
        foreach (var street in new[] {mainStreet, parkLane})
        {
            Print(street);
        }
        var label = mainStreet.GetComponentInChildren<TextMesh>();
        Console.WriteLine("label \"{0}\" at {1}", label.text, label.transform.position);
    }

    static JALTALORIntersection AddIntersection(JALTALORStreetNetwork network, string name, Vector3 position)
    {
        var go = new GameObject(name);
        go.transform.parent = network.transform;
        AddRenderer(go);
        var intersection = go.AddComponent<JALTALORIntersection>();
        intersection.InitEdges();
        go.transform.position = position;
        return intersection;
    }

    // Joins the street to the edges of A and B that face each other, as the inspector would.
    static JALTALORStreet AddStreet(JALTALORStreetNetwork network, string name, JALTALORIntersection a, JALTALORIntersection b)
    {
        var go = new GameObject(name);
        go.transform.parent = network.transform;
        AddRenderer(go);
        go.AddComponent<JALTALORMeshContext>();
        var street = go.AddComponent<JALTALORStreet>();
        street.Network = network;
        street.A = a;
        street.B = b;
        street.CPA = a.FindEdgeNearestPoint(b.Location).UID;
        street.CPB = b.FindEdgeNearestPoint(a.Location).UID;
        street.GenerateMesh();
        return street;
    }

    static void AddRenderer(GameObject go)
    {
        go.AddComponent<MeshRenderer>().sharedMaterials = new[] {new Material {name = "Road"}, new Material {name = "Sidewalk"}};
    }

    static void Print(Component part)
    {
        var mesh = part.GetComponent<MeshFilter>().sharedMesh;
        var triangles = Enumerable.Range(0, mesh.subMeshCount).Select(i => mesh.GetIndices(i).Length / 3);
        Console.WriteLine("{0} at {1}: {2} vertices, triangles per submesh {3}",
            part.name, part.transform.position, mesh.vertices.Length, string.Join(" / ", triangles));
    }
}
