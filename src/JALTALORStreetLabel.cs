using UnityEngine;

/// <summary>
/// Marks the object that holds a street's name label.
/// </summary>
public class JALTALORStreetLabel : MonoBehaviour
{
}
