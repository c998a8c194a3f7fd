using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

[System.Serializable]
public class JALTALORIntersectionEdge : ScriptableObject
{
	/// <summary>
	/// The Unique ID of this edge, used to ensure the edge is found when the
	/// intersection is reconstructed at runtime
	/// </summary>
	[SerializeField]
	public string UID;
	/// <summary>
	/// How far out this edge should extend from the intersection center
	/// </summary>
	[SerializeField]
	public float LengthOut;
	/// <summary>
	/// How far out this edge should extend from the intersection center when a
	/// street is connected
	/// </summary>
	[SerializeField]
	public float LengthOutWhenConnected;
	/// <summary>
	/// Whether this edge has sidewalks on each side of the street
	/// </summary>
	[SerializeField]
	public bool HasSidewalk;
	/// <summary>
	/// How wide the sidewalks on this edge are
	/// </summary>
	[SerializeField]
	public float SidewalkWidth;
	/// <summary>
	/// The intersection that this edge belongs to
	/// </summary>
	[SerializeField]
	public JALTALORIntersection ParentIntersection;

	/// <summary>
	/// The street that this edge is connected to. Can be null
	/// </summary>
	[SerializeField]
	public JALTALORStreet Street;

	/// <summary>
	/// The directional vector pointing from the intersection center to this 
	/// edges focus point
	/// </summary>
	[SerializeField]
	public Vector3 Normal;

	/// <summary>
	/// The directional angle from the intersection center to this edges focus
	/// in radians
	/// </summary>
	[SerializeField]
	public float Theta;
	/// <summary>
	/// How wide this edge should appear when it doesn't have a connected street
	/// </summary>
	[SerializeField]
	public float WidthDisconnected = 2;
	/// <summary>
	/// How wide this edge should appear to be, either when connected or not
	/// </summary>
	public float Width
	{
		get
		{
			// Connected edges take the street's width, so changing the street's width also resizes
			// this edge.
			return IsConnected ? Street.StreetWidth : WidthDisconnected;
		}
	}

	/// <summary>
	/// How long this edge should be, either when connected or not
	/// </summary>
	public float Length
	{
		get
		{
			// Connected edges use a separate length, so the edge can be shortened or lengthened
			// for an attached street without changing the disconnected length.
			return IsConnected ? LengthOutWhenConnected : LengthOut;
		}
	}

	/// <summary>
	/// Is a street connected to this edge?
	/// </summary>
	public bool IsConnected
	{
		get
		{
			if (Street != null)
				return true;
			return false;
		}
	}

// === UNITY METHODS ===========================================================

	private void OnEnable ()
	{
		// Re-registers this edge with its intersection when enabled. The Contains check stops the
		// edge from being listed twice. The list is sorted before the intersection is regenerated.
		if(ParentIntersection != null)
		{
			if(!ParentIntersection.Edges.Contains(this))
			{
				ParentIntersection.Edges.Add(this);
				ParentIntersection.SortEdges();
				ParentIntersection.DetailedRegen();
			}
		}
	}
	
// === ACCESS METHODS ==========================================================
	
	/// <summary>
	/// Gets a general string for the direction of this edge as a cardinal side 
	/// ex N, NE, E, SE, S, SW, W, NW
	/// </summary>
	/// <returns>
	/// The general direction.
	/// </returns>
	public string GeneralDirection(float angleOffset)
	{
		string direction = "N";
		// Starts above any possible difference, which is at most π, so the first entry checked
		// always replaces the default.
		float lowest = 10000;
		
		// The offset arrives in degrees while Theta is stored in radians.
		angleOffset *= Mathf.Deg2Rad;
		
		Dictionary<string, float> dirs = new Dictionary<string, float>() 
        {  
            {"E", 0 * Mathf.Deg2Rad}, 
            {"NE", 45 * Mathf.Deg2Rad}, 
            {"N", 90 * Mathf.Deg2Rad}, 
            {"NW", 135 * Mathf.Deg2Rad}, 
            {"W", 180 * Mathf.Deg2Rad}, 
            {"SW", 225 * Mathf.Deg2Rad}, 
            {"S", 270 * Mathf.Deg2Rad}, 
            {"SE", 315 * Mathf.Deg2Rad}, 
        };
        
        // For example, a Theta of π/2 with an offset of 90 gives 0, which is nearest to E.
        float theta = JALTALORMathUtils.mod(Theta - angleOffset, 
        							   2 * Mathf.PI);
        
        foreach(KeyValuePair<string, float> kvp in dirs)
        {
        	float difference = Mathf.Abs(kvp.Value - theta);
        	// Takes the shorter way round the circle, so 350° is 10° from E rather than 350°.
        	difference = Mathf.Min(difference, 2 * Mathf.PI - difference);
        	
        	// The strict comparison keeps the earlier match on an exact tie, such as 22.5° between
        	// E and NE.
        	if(difference < lowest)
        	{
        		direction = kvp.Key;
        		lowest = difference;
        	}
        }
        
        return direction;
	}
	
	/// <summary>
	/// Gets a general string for the direction of this edge as a cardinal side 
	/// ex N, NE, E, SE, S, SW, W, NW
	/// </summary>
	/// <returns>
	/// The general direction long.
	/// </returns>
	public string GeneralDirectionLong(float offset)
	{
		string direction = "N";
		float lowest = 10000;
			
		Dictionary<string, float> dirs = new Dictionary<string, float>() 
        {  
            {"East", 0 * Mathf.Deg2Rad}, 
            {"North East", 45 * Mathf.Deg2Rad}, 
            {"North", 90 * Mathf.Deg2Rad}, 
            {"North West", 135 * Mathf.Deg2Rad}, 
            {"West", 180 * Mathf.Deg2Rad}, 
            {"South West", 225 * Mathf.Deg2Rad}, 
            {"South", 270 * Mathf.Deg2Rad}, 
            {"South East", 315* Mathf.Deg2Rad}, 
        };
        
        // Same nearest-direction lookup as GeneralDirection, but with full names. The offset is
        // also in degrees.
        float theta = JALTALORMathUtils.mod(Theta - offset * Mathf.Deg2Rad, 
        							   2 * Mathf.PI);
        
        foreach(KeyValuePair<string, float> kvp in dirs)
        {
        	float difference = Mathf.Abs(kvp.Value - theta);
        	difference = Mathf.Min(difference, 2 * Mathf.PI - difference);
        	
        	if(difference < lowest)
        	{
        		direction = kvp.Key;
        		lowest = difference;
        	}
        }
        
        return direction;
	}
}
