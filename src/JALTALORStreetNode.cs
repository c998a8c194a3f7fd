/*
 * Keeps a street node grounded and its parent street's mesh current. OnEnable records the position
 * and caches the parent street, which OnDestroy uses to regenerate the mesh. Update, on any move,
 * looks up the parent street again, snaps the node onto its network's terrain and regenerates the
 * mesh.
 */
using UnityEngine;

[System.Serializable]
[ExecuteInEditMode]
public class JALTALORStreetNode : MonoBehaviour
{
	[SerializeField]
	public string Id;
	
// === MEMBERS =================================================================
	private JALTALORStreet Street;
	
	private Vector3 LastLocation;
	
	public float T;
	
	private void OnDestroy()
	{
		if(Street)
			Street.GenerateMesh();
			
	}
// === UNITY METHODS ===========================================================
	private void OnEnable ()
	{
		LastLocation = transform.position;
		Street = gameObject.GetComponentInParent(typeof(JALTALORStreet)) as JALTALORStreet;
	}
	
	private void Update ()
	{
		if(LastLocation != transform.position)
		{
			JALTALORStreet Street = gameObject.GetComponentInParent(typeof(JALTALORStreet)) as JALTALORStreet;
			if(Street != null)
			{
				transform.position = JALTALORUtils.Ground(Street.Network.Terrain, 
                                                     transform.position);
				// Recording the grounded position, not the moved one, keeps the snap itself from
				// counting as another move on the next frame.
				LastLocation = transform.position;
				
				// Regenerate the mesh
				Street.GenerateMesh();
			}
		}
	}
}
