/*
 * Builds a Unity mesh from vertices and triangle lists. Begin resets the caches, then the Add and
 * Make methods feed vertices through AddVertex. AddVertex moves each vertex into this object's
 * local space and merges duplicates. The Add methods also append the indices to per-submesh lists,
 * while the Make methods only return them. Finish writes everything into the MeshFilter's shared
 * mesh and any MeshCollider, so calls must run Begin, then adds, then Finish.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using UnityEngine;

[RequireComponent (typeof(MeshFilter))]
[ExecuteInEditMode]
public class JALTALORMeshContext :MonoBehaviour{

	private MeshFilter mf;

	/// <summary>
	/// Maps the VStr key of a cached vertex to its index in _vertices. Normal is not part of the
	/// key, so vertices that differ only in normal merge and keep the first normal added.
	/// </summary>
	private Dictionary<string, int> _VertexIndexMap = new Dictionary<string, int> ();
	private List<JALTALORMeshVertex> _vertices = new List<JALTALORMeshVertex> ();
	/// <summary>
	/// Triangle index lists keyed by submesh number; keys may be sparse or negative.
	/// </summary>
	private Dictionary<int, List<int>> _submeshes = new Dictionary<int, List<int>> ();

	/// <summary>
	/// Add a vertex to the mesh cache.
	/// </summary>
	/// <param name="vo">The vertex to add. Vertices with identical position, uv and uv2 share one entry</param>
	/// <returns>The index of the vertex in the cache array</returns>
	public int AddVertex(JALTALORMeshVertex vo){
		// The key is built after the transform, so two inputs merge only if their local positions
		// produce identical text.
		JALTALORMeshVertex v = vo.InverseTransform (transform);
		String vstr = VStr (v);
		if (_VertexIndexMap.ContainsKey (vstr)) {
			multiVertices ++;
			return _VertexIndexMap [vstr];
		} else {
			singleVertices++;
			_vertices.Add (v);
			_VertexIndexMap [vstr] = _vertices.Count - 1;
			return _VertexIndexMap [vstr];
		}
	}

	/// <summary>
	/// Counts of newly cached and reused vertices, reset in Begin.
	/// </summary>
	int singleVertices;
	int multiVertices;

	/// <summary>
	/// Converts a vertex to string. Used for building the mapping table for vertex caching
	/// </summary>
	public String VStr(JALTALORMeshVertex v){
		// Each component is written in full with invariant digits, so only equal vertices merge.
		return String.Format (System.Globalization.CultureInfo.InvariantCulture, "{0:R},{1:R},{2:R}|{3:R},{4:R}|{5:R},{6:R}",
			v.Position.x,v.Position.y,v.Position.z,
			v.UV.x,v.UV.y,
			v.UV2.x,v.UV2.y);
	}

	// Use this for initialization
	void Start ()
	{
		mf = (MeshFilter)GetComponent ("MeshFilter");
	}
	
	// Update is called once per frame
	void Update ()
	{
	}

	/// <summary>
	/// Begins the mesh constructrion procedure. Clears all cached data (from previous occassions)
	/// Prepares the mesh object.
	/// </summary>
	public void Begin(){
		
		// Fetched again here because Begin can run in edit mode before Start has cached it.
		mf = (MeshFilter)GetComponent ("MeshFilter");

		if (mf == null) {
			gameObject.AddComponent("MeshFilter");
		}
		
		if(mf.sharedMesh == null){
			mf.sharedMesh = new Mesh(); //should always happen in an edit mode
		}
		
		if (mf.sharedMesh.subMeshCount < 6) {
			mf.sharedMesh.subMeshCount= 6;
		}

		// Clear empties the mesh data but reuses the same mesh object, which keeps any
		// MeshCollider reference valid.
		mf.sharedMesh.Clear ();
		mf.sharedMesh.MarkDynamic ();
		_VertexIndexMap.Clear ();
		_vertices.Clear ();
		_submeshes.Clear ();
		singleVertices = 0;
		multiVertices = 0;
	}

	public void Finish(){
		Mesh mesh = mf.sharedMesh;
		// Submesh count starts at the renderer's material count. It is raised below to the number
		// of submesh keys.
		mesh.subMeshCount = GetComponent<MeshRenderer> ().sharedMaterials.Count();
		mesh.vertices = _vertices.Select (x => x.Position).ToArray ();
		mesh.normals = _vertices.Select (x => x.Normal).ToArray ();

		mesh.uv = _vertices.Select (x => x.UV).ToArray ();
		mesh.uv2 = _vertices.Select (x => x.UV2).ToArray ();
		
		// This compares against a count of keys, not the largest key. With two materials and keys
		// {0, 3}, the count stays 2 and key 3 is skipped by the loop.
		if (mesh.subMeshCount < _submeshes.Count()) {
			mesh.subMeshCount = _submeshes.Count();
		}
		
		List<int> allTriangles = new List<int> ();
		// Keys are visited in ascending order, so allTriangles lists the submeshes in that order
		// for the tangent pass.
		foreach (KeyValuePair<int, List<int>> kvp in _submeshes.OrderBy(x => x.Key)) {
			if(kvp.Key >= mesh.subMeshCount || kvp.Key < 0) {
				continue;
			}
			mesh.SetIndices (kvp.Value.ToArray (), MeshTopology.Triangles, kvp.Key);
			allTriangles.AddRange(kvp.Value);
		}
		// Tangents are computed from the caller-supplied normals. RecalculateNormals then replaces
		// those normals with ones derived from the triangles.
		mesh.tangents = JALTALORUtils.CalculateTangents (allTriangles.ToArray (), mesh.vertices, mesh.uv, mesh.normals);
		mesh.RecalculateNormals ();
		mesh.RecalculateBounds ();
		
		MeshCollider mc = GetComponent<MeshCollider> ();
		if (mc != null) {	
			mc.sharedMesh = mesh;
		}
	}

	/// <summary>
	/// Makes a triangle fan. Approach where a function takes a List (e.g. triangle strip) is preferred
	/// </summary>
	public List<int> MakeTriangleFan(JALTALORMeshVertex center,List<JALTALORMeshVertex> points){
		// Returns indices without storing them in any submesh and without skipping degenerate
		// triangles. N points give N-1 triangles around the center.
		List<int> indices = new List<int> ();
		for (int i = 0; i < points.Count-1; i++) {
			indices.Add (AddVertex(center));
			indices.Add (AddVertex(points [i]));
			indices.Add (AddVertex(points [i + 1]));
		}
		
		return indices;
	}
	
	//adds triangle fan to the specified submesh
	public void AddTriangleFan(int submesh, JALTALORMeshVertex center, List<JALTALORMeshVertex> points){
		List<int> subm = GetSubmesh (submesh);
		for (int i = 0; i < points.Count-1; i++) {
			//we shoould avoid having 2 vertices having same position. Rendering it will eat memory
			//http://answers.unity3d.com/questions/250398/mesh-memory-allocation.html
			if(points[i].Position == points[i+1].Position)
				continue;
			float area = JALTALORMathUtils.TriangleArea (center, points [i], points [i + 1])	;
			if( area < 0.0001f)
				continue;
			subm.Add (AddVertex(center));
			subm.Add (AddVertex(points [i]));
			subm.Add (AddVertex(points [i + 1]));
		}
	}
	
	public void AddTriangles(int submesh, List<JALTALORMeshVertex> points){
		
		List<int> subm = GetSubmesh (submesh);
		// Reads points in groups of three, so the count must be a multiple of three or the i+1 or
		// i+2 access throws.
		for (int i = 0; i < points.Count; i+=3) {
			float area = JALTALORMathUtils.TriangleArea (points[i],points [i + 1], points [i + 2]);
			if( area < 0.0001f)
				continue;
			subm.Add (AddVertex (points [i]));
			subm.Add (AddVertex (points [i + 1]));
			subm.Add (AddVertex (points [i + 2]));
		}
	}
	
	public void AddTriangleStrip(int submesh, params JALTALORMeshVertex[] points){
		AddTriangleStrip (submesh, points.ToList ());
	}

	public void AddTriangleStrip(int submesh, List<JALTALORMeshVertex> points){
		
		List<int> subm = GetSubmesh (submesh);
		// Odd triangles are emitted as i+1, i, i+2 so every triangle keeps the same winding. With
		// p0..p3, i=0 gives p0,p1,p2 and i=1 gives p2,p1,p3. Fewer than three points add nothing.
		for (int i = 0; i < points.Count-2; i++) {
			if(i % 2 == 0){
				float area = JALTALORMathUtils.TriangleArea (points[i],points [i + 1], points [i + 2]);
				if( area < 0.0001f)
					continue;
				subm.Add (AddVertex (points [i]));
				subm.Add (AddVertex (points [i + 1]));
				subm.Add (AddVertex (points [i + 2]));
			}else{
				float area = JALTALORMathUtils.TriangleArea (points[i],points [i + 2], points [i + 1]);
				if( area < 0.0001f)
					continue;
				subm.Add (AddVertex (points [i + 1]));
				subm.Add (AddVertex (points [i]));
				subm.Add (AddVertex (points [i + 2]));
			}
		}
	}

	//gets array of submesh indices, by index, with inintializing the value, if it does not exist
	private List<int> GetSubmesh(int submesh){
		// Returns the stored list itself, so callers that append to it change the submesh
		// directly. A missing key is registered with the new empty list first.
		List<int> subm = new List<int> ();
		if (_submeshes.ContainsKey (submesh)) {
			subm = _submeshes [submesh]; 
		} else {
			_submeshes [submesh] = subm;
		}
		return subm;
	}
	
	//draws mesh, connecting cone point of a plane
	public List<int> MakeCurve(JALTALORMeshVertex start, JALTALORMeshVertex end, Vector3 startN, Vector3 endN, float startOffset, float endOffset,float width, int segments,Terrain ground){
		
		List<int> indices = new List<int>();

		Vector3[] verticesL, verticesR;
		
		JALTALORUtils.DoubleCurve (start.Position, end.Position, startN, endN, segments, width, width,width, out verticesL, out verticesR);

		//raycast down
		if(ground != null){
			// Projects both edge arrays onto the terrain, with the start and end offsets passed
			// through.
			verticesL = JALTALORUtils.GroundInt (ground, verticesL, startOffset, endOffset).ToArray();
			verticesR = JALTALORUtils.GroundInt (ground, verticesR, startOffset, endOffset).ToArray();
		}

		// The vertices still enter the shared cache, but the indices go only to the returned list.
		using(IndexBlock block = new IndexBlock(this, indices)){
			// Each segment between consecutive left and right points gives two triangles: L[i],
			// L[i+1], R[i] and L[i+1], R[i+1], R[i].
			for (int i=0;i<verticesL.Length-1;i++){
				block.AddVertex(new JALTALORMeshVertex(verticesL[i],JALTALORUtils.ToVec2(verticesL[i])));
				block.AddVertex(new JALTALORMeshVertex(verticesL[i+1],JALTALORUtils.ToVec2(verticesL[i+1])));
				block.AddVertex(new JALTALORMeshVertex(verticesR[i],JALTALORUtils.ToVec2(verticesR[i])));
				
				block.AddVertex(new JALTALORMeshVertex(verticesL[i+1],JALTALORUtils.ToVec2(verticesL[i+1])));
				block.AddVertex(new JALTALORMeshVertex(verticesR[i+1],JALTALORUtils.ToVec2(verticesR[i+1])));
				block.AddVertex(new JALTALORMeshVertex(verticesR[i],JALTALORUtils.ToVec2(verticesR[i])));
			}
		}
		return indices;
	}
	
	
	/// <summary>
	/// Forwards each vertex to the context and records the returned index in the caller's list.
	/// Dispose does nothing, so the using block only marks a scope.
	/// </summary>
	class IndexBlock : IDisposable{
		public IndexBlock(JALTALORMeshContext context,List<int> indices){
			this.context = context;
			this.indices = indices;
		}
		
		List<int> indices ;
		JALTALORMeshContext context;
		
		public int AddVertex(JALTALORMeshVertex v){
			int index = context.AddVertex(v);
			indices.Add(index);
			return index;
		}

		public void Dispose(){
			
		}
	}

}

/// <summary>
/// Vertex record holding a position, a normal and two UV sets. The constructors default Normal to
/// up and any UV not given to zero.
/// </summary>
public struct JALTALORMeshVertex{
	public Vector3 Position;
	public Vector3 Normal;
	public Vector2 UV,UV2;
	
	public JALTALORMeshVertex(Vector3 v){
		Position = v;
		UV = Vector2.zero;
		Normal = Vector3.up;
		UV2 = Vector3.zero;
	}
	public JALTALORMeshVertex(Vector3 v,Vector2 uv){
		Position = v;
		UV = uv;
		Normal = Vector3.up;
		UV2 = Vector3.zero;
	}
	
	public JALTALORMeshVertex(Vector3 v,Vector2 uv, Vector2 uv2){
		Position = v;
		UV = uv;
		UV2 = uv2;
		Normal = Vector3.up;
	}
	
	public JALTALORMeshVertex(Vector3 v,Vector2 uv,Vector3 normal){
		Position = v;
		UV = uv;
		UV2 = Vector2.zero;
		Normal = normal;
	}
	
	public JALTALORMeshVertex(Vector3 v,Vector2 uv, Vector2 uv2, Vector3 normal){
		Position = v;
		UV = uv;
		UV2 = uv2;
		Normal = normal;
	}
	
	/// <summary>
	/// Every With method changes only one field of a fresh copy and leaves the original unchanged.
	/// </summary>
	public JALTALORMeshVertex Copy(){
		return new JALTALORMeshVertex (Position,UV,UV2,Normal);
	}
	
	public JALTALORMeshVertex WithUV2(float u, float v){
		JALTALORMeshVertex copy = Copy ();
		copy.UV2 = new Vector2(u,v);
		
		return copy;
	}

	public JALTALORMeshVertex WithUV(float u, float v){
		JALTALORMeshVertex copy = Copy ();
		copy.UV = new Vector2(u,v);
		
		return copy;
	}

	public JALTALORMeshVertex WithV(float v){
		JALTALORMeshVertex copy = Copy ();
		copy.UV = new Vector2(copy.UV.x,v);
		return copy;
	}
	
	public JALTALORMeshVertex WithNormal(Vector3 normal){
		JALTALORMeshVertex copy = Copy ();
		copy.Normal = normal;
		return copy;
	}
	
	/// <summary>
	/// Passing false returns this value, which as a struct is already a copy.
	/// </summary>
	public JALTALORMeshVertex WithSwappedUV(bool swap = true){
		if(swap){
			return Copy().WithUV(UV.y,UV.x);
		}else{
			return this;
		}
	}
	
	/// <summary>
	/// Only Position is converted from world space into the local space of the transform; the
	/// normal is left unchanged.
	/// </summary>
	public JALTALORMeshVertex InverseTransform(Transform transform){
		JALTALORMeshVertex v = this;
		v.Position = transform.InverseTransformPoint(v.Position);
		return v;
	}
	
	/// <summary>
	/// The plus and minus operators shift only the position and keep the UVs and normal.
	/// </summary>
	public static JALTALORMeshVertex operator + (JALTALORMeshVertex c1,Vector3  c2) {
		return new JALTALORMeshVertex(c1.Position+c2,c1.UV,c1.UV2,c1.Normal);
	}
	public static JALTALORMeshVertex operator - (JALTALORMeshVertex c1,Vector3  c2) {
		return new JALTALORMeshVertex(c1.Position-c2,c1.UV,c1.UV2,c1.Normal);
	}
}
