using UnityEngine;
using System.Linq;

/// <summary>
/// The parent object of the intersections and streets of one network, and the ground they follow.
/// </summary>
[ExecuteInEditMode]
public class JALTALORStreetNetwork : MonoBehaviour
{
    /// <summary>
    /// The ground the network follows. Can be null
    /// </summary>
    public Terrain Terrain;

    /// <summary>
    /// Finds the intersection under this network with the given GUID; null when there is none.
    /// </summary>
    public JALTALORIntersection IntersectionByRef(string guid)
    {
        if (guid == null)
        {
            return null;
        }
        return GetComponentsInChildren<JALTALORIntersection>().FirstOrDefault(x => x.GUID == guid);
    }

    /// <summary>
    /// Rebuilds the intersection, then every street joined to it.
    /// </summary>
    public void RegenerateIntersection(JALTALORIntersection intersection, bool lowDetail, bool updateInProgress)
    {
        intersection.Regenerate(lowDetail);
        foreach (JALTALORStreet street in intersection.Streets())
        {
            street.GenerateMesh(Terrain, updateInProgress);
        }
    }
}
