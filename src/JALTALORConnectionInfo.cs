using UnityEngine;

/// <summary>
/// Derived data about one intersection edge, filled by JALTALORIntersection.BuildConnectionInfo.
/// S and T lie on each side of the connection center, V and W one sidewalk width further out, and
/// IS and IT back toward the intersection center.
/// </summary>
public class JALTALORConnectionInfo
{
    public JALTALORIntersection Intersection;
    public string EdgeId;
    public float HeightOffset;
    public Vector3 Normal;
    public Vector3 TNormal;
    public Vector3 ConnectionCenter;
    public Vector3 S;
    public Vector3 T;
    public Vector3 V;
    public Vector3 W;
    public Vector3 IS;
    public Vector3 IT;
}
