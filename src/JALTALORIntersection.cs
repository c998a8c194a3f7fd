#pragma warning disable 1587

/// <summary>
/// JALTALORIntersection.cs
/// Description: This file contains the definition of the JALTALORIntersection object.
/// While JALTALORStreet defines a stretch of road, an intersection describes a node of multiple connected roads.
/// </summary>

using UnityEngine;

using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Limit the network eidtor to force use of a network decoration (required for the item behaviors)
/// </summary>
[RequireComponent(typeof(JALTALORMeshContext))]
/// <summary>
/// Allow editing of mesh parameters within the editor
/// </summary>
[ExecuteInEditMode]
/// <summary>
/// This class is the primary class for all intersection elements in the network
/// </summary>
public class JALTALORIntersection : MonoBehaviour 
{

    /// <summary>
    /// Allows for quick comparisons and throttleling
    /// </summary>
    const float Epsilon = 0.2f;
    const float texScale = 0.25f;
    /// <summary>
    /// GUID for saving and loading intersection instances
    /// </summary>
    [SerializeField]
    public System.String GUID = System.Guid.NewGuid().ToString();

    /// <summary>
    /// This height offset applies to ALL vertices of the intersection mesh.
    /// </summary>
    [SerializeField]
    public float HeightOffset = 0.075f;

    /// <summary>
    /// Used for shading the sides of the road and controling the thickness of the surface 
    /// </summary>
    [SerializeField()]
    [Range(0, 10f)]
    public float SidewalkWidth = 2.0f;

    /// <summary>
    /// Used to offset the sidewalks height
    /// </summary>
    [Range (0, 10f)]
    [SerializeField()]
    public float SidewalkOffset = 0.2f;

    /// <summary>
    /// Controls how extremely circular intersections are
    /// </summary>
    [Range(1,24)]
    [SerializeField]
    public float Curviness = 8f;

    /// <summary>
    /// These are the edges of the intersection, each edge may or may not be connected to a street.
    /// </summary>
    [SerializeField]
    public List<JALTALORIntersectionEdge> Edges;

    /// <summary>
    /// Bottom is the area below this intersection
    /// </summary>
    [SerializeField]
    public bool HasBottom = false;

    /// <summary>
    /// Skirt is the side wrapping around intersection
    /// </summary>
    [SerializeField]
    public bool HasSkirt = true;

    /// <summary>
    /// Swaps the texture uv coords
    /// </summary>
    [SerializeField]
    public bool SwizzleUV = false;

    /// <summary>
    /// The level of curvature generated sidewalks will have
    /// </summary>
    [Range(2, 48)]
    [SerializeField]
    public int CurveDetail = 16;
    /// <summary>
    /// Controls the creation of sidewalk vertices per edge
    /// </summary>
    [SerializeField]
    public bool CurveSidewalk = true;

    /// <summary>
    /// Defines where to start the inner sidewalk texture
    /// </summary>
    [SerializeField]
    public float SidewalkTextureInnerStart = 0.2f;

    /// <summary>
    /// Defines where to start the inner sidewalk texture
    /// </summary>
    [SerializeField]
    public float SidewalkTextureOuterStart = 0.8f;


    /// <summary>
    /// All these values allow initialization of a default intersection.
    /// </summary>
    [SerializeField()]
    public float DefaultWidthDisconnected = 2.0f;
    [SerializeField()]
    public float DefaultWidthConnected = 4.0f;
    [SerializeField()]
    public float DefaultLengthDisconnected = 4.0f;
    [SerializeField()]
    public float DefaultLengthConnected = 8.0f;
    [SerializeField()]
    public List<float> DefaultConnectionAngles = new List<float> {0, Mathf.PI * 0.5f, Mathf.PI, Mathf.PI * 1.5f};


    /// <summary>
    /// Location of this intersection within the editor.
    /// This property sets the transform of its parent gameObject.
    /// </summary>
    public Vector3 Location
    {
        get
        {
            return transform.position;
        }
        set
        {
            transform.position = value;
        }
    }

    /// <summary>
    /// Rotation of this intersection, IN RADIANS.
    /// This property sets the transform of its parent gameObject.
    /// </summary>
    public float Angle 
    {
        get 
        {
            // The sign is flipped so a positive Angle turns counter-clockwise in the XZ plane,
            // matching the cos/sin layout used for edge normals; the setter applies the same flip.
            return -transform.rotation.eulerAngles.y * Mathf.Deg2Rad;
        }
        set
        {
            transform.rotation = Quaternion.Euler(0, -value * Mathf.Rad2Deg, 0);
        }
    }

    public JALTALORStreetNetwork Network
    {
        get
        {
            if(transform == null)
                return null;
            var p = transform.parent;
            if(p == null)
                return null;
            return p.gameObject.GetComponent<JALTALORStreetNetwork>();
        }
    }


    void Start()
    {
    }
    

    /// <summary>
    /// Cache data between updates to avoid excess regeneration
    /// </summary>
    Vector3 LastLocation;
    float LastRotation;

    /// <summary>
    /// Regenerate on update
    /// </summary>
    void Update()
    {
        if(Application.isPlaying)
            return;

        bool needsRegen = false;

        Transform p = transform.parent;
        if(p == null)
            return;
        var network = p.gameObject.GetComponent<JALTALORStreetNetwork>();

        /// <summary>
        /// When the location changes we must regenerate any connections because the connections depend on the location of this intersection.
        /// </summary>
        if (LastLocation != Location)
        {
            needsRegen = true;
            
            // A connection must produce geometry that fits the terrain under the intersection
            if (network != null && network.Terrain != null)
                Location = network.Terrain.Ground(Location);
            
            LastLocation = Location;
        }

        /// <summary>
        /// When the rotation changes we must regenerate any connections
        /// </summary>
        if (Mathf.Abs(LastRotation - Angle) > 0.001f)
        {
            needsRegen = true;

            LastRotation = Angle;
            // Writing the angle back snaps the transform to a pure Y-axis rotation, so any X or Z
            // tilt set in the editor is dropped whenever the rotation changes.
            Angle = LastRotation;

        }

        /// <summary>
        /// Regenerate our intersection and its connections if we need to, and we are in the editor.
        /// </summary>
        if (needsRegen && network != null)
        {
            network.RegenerateIntersection(this, false, true);
        }
    }

    public void DetailedRegen()
    {
        if(Network != null)
        {
            Network.RegenerateIntersection(this, false, false);
        }
    }
    
    /// <summary>
    /// Initialize edges with the default intersection attributes
    /// </summary>
    public void InitEdges()
    {
        Edges = new List<JALTALORIntersectionEdge>();
        foreach(float angle in DefaultConnectionAngles)
        {
            JALTALORIntersectionEdge edge = ScriptableObject.CreateInstance<JALTALORIntersectionEdge>();
            edge.UID = System.Guid.NewGuid().ToString();
            edge.ParentIntersection = this;
            
            edge.Normal = new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle));
            edge.Theta = angle;
            edge.WidthDisconnected = DefaultWidthDisconnected;
            edge.LengthOut = DefaultLengthDisconnected;
            edge.LengthOutWhenConnected = DefaultLengthConnected;
            Edges.Add(edge);
        }
    }
    

    public JALTALORIntersectionEdge GetEdgeById(string edgeid)
    {
        return Edges.FirstOrDefault((intersectionEdge)=>intersectionEdge.UID == edgeid);
    }

    /// <summary>
    /// Whenever Edge count is resized we must reinit edges
    /// </summary>
    public void ResizeEdgeCount(int newSize)
    {
        DefaultConnectionAngles.Clear();

        // The edges are spaced evenly around a full turn, starting at zero; for example, newSize 4
        // gives 0, PI/2, PI and 3PI/2. A newSize of zero leaves the angle list empty, so InitEdges
        // builds no edges.
        float theta = Mathf.PI * 2f/ newSize;
        float currentTheta = 0;
        for (int i = 0; i < newSize; i++)
        {
            DefaultConnectionAngles.Add(currentTheta);
            currentTheta += theta;
        }
        // All existing edges are replaced with new instances carrying new UIDs, so any street
        // connections on the old edges are lost.
        InitEdges();
    }

    /// <summary>
    /// Audit Edge parents incase of serialization
    /// </summary>
    void OnEnable()
    {
        if(Application.isEditor && !Application.isPlaying)
        {
            // LastLocation and LastRotation start at the current transform values, so enabling the
            // component in the editor does not trigger a regeneration by itself.
            LastLocation = transform.position;
            LastRotation = Angle;
        }

        if(Edges != null)
        {
            foreach(JALTALORIntersectionEdge edge in Edges)
            {
                if (edge != null)
                {
                    // The parent is restored on every enable, because the back-reference from edge
                    // to intersection is not guaranteed to survive serialization.
                    edge.ParentIntersection = this;   
                }
            }
        }
    }

    public IEnumerable<JALTALORStreet> Streets()
    {
        return from x in Edges where x != null && x.Street != null select x.Street;
    }

    void OnDisable()
    {
    }



    /// <summary>
    /// Returns the maximum distant that an edge extends out from the intersection center.
    /// </summary>
    /// <returns></returns>
    public float Radius()
    {
        // Max throws on an empty edge list, so at least one edge must exist. The radius takes the
        // larger of the two lengths whatever the edge's connection state.
        var disconnectedRadius = Edges.Max((x)=>x.LengthOut);
        var connectedRadius = Edges.Max((x)=>x.LengthOutWhenConnected);

        return Mathf.Max(disconnectedRadius, connectedRadius);
    }

    /// <summary>
    /// Finds the intersection edge whose transform is nearest to the given point.
    /// </summary>
    /// <param name="point"></param>
    /// <returns></returns>
    public JALTALORIntersectionEdge FindEdgeNearestPoint(Vector3 point)
    {
        if(Edges == null)
        {
            return null;
        }
        float minDistance = float.MaxValue;
        JALTALORIntersectionEdge closestEdge = null;
        foreach(JALTALORIntersectionEdge intersectionEdge in Edges)
        {
            Vector3 edgeCenter = GetEdgeCenter(intersectionEdge);
            
            // Squared distance is enough for comparison and skips the square root. Ties keep the
            // first edge in list order.
            float distance = (edgeCenter - point).sqrMagnitude;
            
            if(distance < minDistance)
            {
                minDistance = distance;
                closestEdge = intersectionEdge;
            }
        }
        return closestEdge;
    }
    
    /// <summary>
    /// Sets the second UV set of the vertices and the center from their extent in local space.
    /// </summary>
    /// <param name="vertices"></param>
    /// <param name="center"></param>
    public void CalculateUV2InPlace(List<JALTALORMeshVertex> vertices, ref JALTALORMeshVertex center)
    {
        List<JALTALORMeshVertex> tempVertices = new List<JALTALORMeshVertex>();
        // The ±10000 sentinels assume every vertex lies within 10000 units of the intersection
        // origin in local space.
        float minZ = 10000f;
        float maxZ = -10000f;
        float minX = 10000f;
        float maxX = -10000f;



        foreach(JALTALORMeshVertex oldVert in vertices)
        {
            var vert = oldVert.Copy();
            // Bounds are measured in local space, so UV2 stays the same when the intersection is
            // moved or turned.
            vert.Position = transform.InverseTransformPoint(vert.Position);
            if(minZ > vert.Position.z)
                minZ = vert.Position.z;
            
            if(minX > vert.Position.x)
                minX = vert.Position.x;

            if(maxZ < vert.Position.z)
                maxZ = vert.Position.z;
            
            if(maxX < vert.Position.x)
                maxX = vert.Position.x;

            
            tempVertices.Add(vert);
        }

        // A zero depth or width, as from a single vertex or a line of vertices, divides by zero
        // and gives non-finite UV2 values.
        var depth = maxZ - minZ;
        var width = maxX - minX;

        var pos = transform.InverseTransformPoint(center.Position);
        // The example extent minX -4, maxX 4 puts a center at local x 0 at u 0.5; the fan hub
        // therefore lands in the middle of the 0–1 UV2 square.
        center = center.WithUV2((pos.x - minX) / width, (pos.z - minZ) / depth);


        for(int i = 0; i < vertices.Count; i++) {
            Vector3 tpos = tempVertices[i].Position;
            var xscalar = (tpos.x - minX) / width ;
            var zscalar = (tpos.z - minZ) / depth;
            
            vertices[i] = vertices[i].WithUV2(xscalar, zscalar);
        }

    }

    /// <summary>
    /// Determines if the edges of this intersection are stored in clockwise order.
    /// This function is used for debugging scenarios where edges get out of order.
    /// </summary>
    /// <returns></returns>
    public bool AreEdgesInOrder()
    {
        for(int i = 0; i < Edges.Count - 1; i++)
        {
            // Equal Theta values count as in order, and there is no wrap-around check between the
            // last edge and the first.
            if(Edges[i +1].Theta < Edges[i].Theta)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Sorts the edges of this intersection so that they are stored in clockwise order.
    /// </summary>
    public void SortEdges()
    {
        Edges.Sort((a, b)=>
        {
            // This comparer never returns 0, so equal angles keep no defined relative order.
            return a.Theta < b.Theta ? -1 : 1;
        });
        
        DetailedRegen();
    }
    


    /// <summary>
    /// Here we generate the large circular base at an intersection.
    /// Optionally generate a skirt and bottom
    /// </summary>
    public void Regenerate(bool lowDetail)
    {
        // Network and its Terrain must be non-null here, because they are dereferenced before the
        // play-mode check and used throughout.
        Terrain terrain = Network.Terrain;

        /// <summary>
        /// Return if this is the editor and we are in play mode.
        /// </summary>
        if(Application.isPlaying)
        {
            return;
        }

        /// <summary>
        /// Reference for the context
        /// </summary>
        JALTALORMeshContext context = GetComponent<JALTALORMeshContext>();
        // Begin and Finish enclose all geometry added for this intersection; Finish must run after
        // every strip and fan has been added.
        context.Begin();

        /// <summary>
        /// Intersection circle
        /// </summary>
        List<JALTALORMeshVertex> circle = new List<JALTALORMeshVertex>();

        //Add the center point.
        Vector3 cPosition = terrain.Ground(Location, HeightOffset);
        JALTALORMeshVertex center = new JALTALORMeshVertex(cPosition, JALTALORUtils.ToVec2(cPosition) * texScale, new Vector2(0.5f, 0.5f));

        /// <summary>
        /// The purpose of low detail is to generate lots of meshes quickly and postpone the processing of texture and curve geometry until an editor calls requestrefresh
        /// </summary>
        int curveDetail = lowDetail ? Mathf.Max(2, CurveDetail / 4) : CurveDetail;

        /// <summary>
        /// Small data object for storing derived data about the edge
        /// </summary>
        var info = Edges.Select(x => BuildConnectionInfo(x)).ToArray();

        for(int i = 0; i < Edges.Count; i++)
        {
            /// <summary>
            /// Edge c is current, n is next, 'connectionInfo cC and cN'
            /// </summary>
            
            JALTALORIntersectionEdge c = Edges[i];
            if(c == null){
                continue;
            }
            // The neighbours wrap around the list, so the last edge pairs with the first. p and n
            // are not null-checked, even though null entries of c are skipped.
            JALTALORIntersectionEdge n = Edges[(i+1) % Edges.Count];
            var p = Edges[JALTALORMathUtils.mod(i - 1, Edges.Count)];
            JALTALORConnectionInfo cC = info[i];
            JALTALORConnectionInfo cN = info[(i+1) % Edges.Count];

            /// <summary>
            /// Geometry offset for texture x scale
            /// </summary>
            var offx = (int)(c.Width * 0.5f) + 1;

            /// <summary>
            /// Full sidewalk geometry, where this edge and next are disconnected
            /// </summary>
            if(c.HasSidewalk)
            {
                var isidewalk = new List<JALTALORMeshVertex>();
                var osidewalkWall = new List<JALTALORMeshVertex>();
                var isidewalkWall = new List<JALTALORMeshVertex>();
                var bsidewalk = new List<JALTALORMeshVertex>();

                // The sidewalk top sits SidewalkOffset above the road surface, and the road
                // surface itself is raised by HeightOffset.
                float intersectionSidewalkOffset = SidewalkOffset + HeightOffset;
                isidewalk.AddRange(new JALTALORMeshVertex[]{
                    new JALTALORMeshVertex(terrain.Ground(cC.S + cC.Normal * SidewalkWidth, intersectionSidewalkOffset), new Vector2(0, SidewalkTextureOuterStart)),
                    new JALTALORMeshVertex(terrain.Ground(cC.S, intersectionSidewalkOffset), new Vector2(0, SidewalkTextureInnerStart)),
                        
                    new JALTALORMeshVertex(terrain.Ground(cC.T + cC.Normal * SidewalkWidth, intersectionSidewalkOffset), new Vector2(offx, SidewalkTextureOuterStart)),
                    new JALTALORMeshVertex(terrain.Ground(cC.T, intersectionSidewalkOffset), new Vector2(offx,  SidewalkTextureInnerStart)),
                });

                if (n.HasSidewalk)
                {
                    var cApex = terrain.Ground(Vector3.Lerp(cC.T, cN.S, 0.5f), intersectionSidewalkOffset);

                    // The inner and outer curves use tangent scales of 3 and 6; the outer arc
                    // spans a larger radius, so it needs longer tangents to stay roughly parallel.
                    var arcCurve = JALTALORUtils.Curve(cC.T, cN.S, cC.TNormal * 3f, cN.TNormal * 3f, curveDetail);
                    var arcCurve2 = JALTALORUtils.Curve(cC.T + cC.Normal * SidewalkWidth, cN.S + cN.Normal * SidewalkWidth, cC.TNormal * 6f, cN.TNormal * 6f, curveDetail);
                    
                    arcCurve2 = terrain.Ground(arcCurve2, intersectionSidewalkOffset).ToArray();
                    arcCurve = terrain.Ground(arcCurve, intersectionSidewalkOffset).ToArray();

                    var len = JALTALORUtils.CurveLength(arcCurve);
                    // The arc's u range is half its length, truncated, plus one. For example, a
                    // length of 7.4 gives 4, so the texture repeats about once per two units.
                    var lenx = (int)(len * 0.5f) + 1;
                    // Add the mesh vertices
                    for (int j = 0; j < curveDetail; j++)
                    {
                        float progress = (float)j / (curveDetail - 1);
                        // Vertices are added as outer/inner pairs so the list can form a strip.
                        // The wall loops below depend on this even/odd layout.
                        isidewalk.Add(new JALTALORMeshVertex(arcCurve2[j], new Vector2(progress * lenx,  SidewalkTextureOuterStart)));
                        isidewalk.Add(new JALTALORMeshVertex(arcCurve[j], new Vector2(progress * lenx, SidewalkTextureInnerStart)));
                    }
                } 
                // If this edge is connected to a street we could also add a sidewalk
                else if (n.IsConnected && n.Street.HasSidewalk) {
                    // The height of the neighbouring street's sidewalk is used here, so the joint
                    // meets that street's kerb.
                    intersectionSidewalkOffset = n.Street.SidewalkHeight + HeightOffset;

                    var nextStreet = n.Street;
                    isidewalk.AddRange(new JALTALORMeshVertex[]{
                        new JALTALORMeshVertex(terrain.Ground(cN.V, intersectionSidewalkOffset), new Vector2(offx * 2, nextStreet.SidewalkTextureOuterStart)),
                        new JALTALORMeshVertex(terrain.Ground(cN.S, intersectionSidewalkOffset), new Vector2(offx * 2, nextStreet.SidewalkTextureInnerStart)),
                    });
                }
                
                // An end cap is drawn only where the previous side has no sidewalk from either an
                // intersection edge or a connected street, which closes off the open sidewalk end.
                if((!p.IsConnected || !p.Street.HasSidewalk) && !p.HasSidewalk)
                {
                    context.AddTriangleStrip(1,
                        new JALTALORMeshVertex[]{
                            new JALTALORMeshVertex(terrain.Ground(cC.S + cC.Normal * SidewalkWidth, HeightOffset - 1f), new Vector2(SidewalkTextureOuterStart, 0)),
                            new JALTALORMeshVertex(terrain.Ground(cC.S, HeightOffset - 1f), new Vector2(SidewalkTextureInnerStart, 0)),

                            new JALTALORMeshVertex(terrain.Ground(cC.S + cC.Normal * SidewalkWidth, intersectionSidewalkOffset), new Vector2(SidewalkTextureOuterStart, - SidewalkTextureInnerStart)),
                            new JALTALORMeshVertex(terrain.Ground(cC.S, intersectionSidewalkOffset), new Vector2(SidewalkTextureInnerStart, - SidewalkTextureInnerStart)),
                        }.Select((vert)=>vert.WithSwappedUV(!SwizzleUV)).ToArray()
                    );
                }
                
                /// <summary>
                /// If our next street is not connected our we do not have data for it, then we need to generate a similar sidewalk cap
                /// </summary>
                if((!n.IsConnected || !n.Street.HasSidewalk) && !n.HasSidewalk)
                {
                    context.AddTriangleStrip(1,
                        new JALTALORMeshVertex[]{
                            new JALTALORMeshVertex(terrain.Ground(cC.T, HeightOffset - 1f), new Vector2(SidewalkTextureInnerStart, 0)),
                            new JALTALORMeshVertex(terrain.Ground(cC.T + cC.Normal * SidewalkWidth, HeightOffset - 1f), new Vector2(SidewalkTextureOuterStart, 0)),

                            new JALTALORMeshVertex(terrain.Ground(cC.T, intersectionSidewalkOffset), new Vector2(SidewalkTextureInnerStart, - SidewalkTextureInnerStart)),
                            new JALTALORMeshVertex(terrain.Ground(cC.T + cC.Normal * SidewalkWidth, intersectionSidewalkOffset), new Vector2(SidewalkTextureOuterStart, - SidewalkTextureInnerStart)),
                        }.Select((vert)=>vert.WithSwappedUV(!SwizzleUV)).ToArray()
                   );
                }
            

                // Even indices are outer vertices and odd indices are inner ones. The walls reach
                // one unit below the sidewalk so that they meet the ground.
                for(int j = 0; j < isidewalk.Count;j+=2)
                {
                    osidewalkWall.Add(terrain.GroundInt(isidewalk[j] + Vector3.down * (SidewalkOffset + 1)).WithV(1));
                    osidewalkWall.Add(isidewalk[j].WithV(SidewalkTextureOuterStart));

                    isidewalkWall.Add(isidewalk[j+1].WithV(SidewalkTextureInnerStart));
                    isidewalkWall.Add(terrain.GroundInt(isidewalk[j+1] + Vector3.down * (SidewalkOffset + 1)).WithV(0));
                }

                if(HasBottom)
                {
                    for(int j = 0; j < isidewalk.Count;j+=2)
                    {
                        bsidewalk.Add(terrain.GroundInt(isidewalk[j + 1] + Vector3.down  * (SidewalkOffset + 1)).WithV(0));
                        bsidewalk.Add(terrain.GroundInt(isidewalk[j] + Vector3.down * (SidewalkOffset + 1)).WithV(1));
                    }

                    // Add the indices, tri-strip through the mesh.
                    context.AddTriangleStrip(1, bsidewalk.Select((vert)=>vert.WithSwappedUV(SwizzleUV)).ToList());
                }

                context.AddTriangleStrip(1, isidewalk.Select((vert)=>vert.WithSwappedUV(SwizzleUV)).ToList());
                context.AddTriangleStrip(1, osidewalkWall.Select((vert)=>vert.WithSwappedUV(SwizzleUV)).ToList());
                context.AddTriangleStrip(1, isidewalkWall.Select((vert)=>vert.WithSwappedUV(SwizzleUV)).ToList());
            }

            /// <summary>
            /// Simple sidewalk generation, assumes connection on one side disconnected on both sides
            /// Simply a shortcut for known connection geometry
            /// </summary>
            else if(c.IsConnected && c.Street.HasSidewalk && n.HasSidewalk)
            {
                var cTextureData = new List<JALTALORMeshVertex>();
                var cTextureWall = new List<JALTALORMeshVertex>();
                var cTextureInnerWall = new List<JALTALORMeshVertex>();
                var cTextureBottom = new List<JALTALORMeshVertex>();
    
                // The current side takes the connected street's kerb height, and the next side
                // takes either its own offset or its street's height, so the strip slopes between
                // the two.
                var cHeight = c.Street.SidewalkHeight + HeightOffset;
                var nHeight = SidewalkOffset + HeightOffset;

                if(n.IsConnected)
                {
                    nHeight = n.Street.SidewalkHeight + HeightOffset;
                }
                

                float cHeightO = c.Street.SidewalkHeight;
                    
                cTextureData.AddRange( new JALTALORMeshVertex[]{
                    new JALTALORMeshVertex(terrain.Ground(cC.W , cHeight), new Vector2(offx, SidewalkTextureOuterStart)),
                    new JALTALORMeshVertex(terrain.Ground(cC.T, cHeight), new Vector2(offx, SidewalkTextureInnerStart)),
                    
                    new JALTALORMeshVertex(terrain.Ground(cN.S + cN.Normal * SidewalkWidth, nHeight), new Vector2(offx * 2,  SidewalkTextureOuterStart)),
                    new JALTALORMeshVertex(terrain.Ground(cN.S, nHeight), new Vector2(offx * 2, SidewalkTextureInnerStart)),
                });
            
                float wallOffset = 1f;

                cTextureWall.Add(terrain.GroundInt(cTextureData[0] + Vector3.down * (c.Street.SidewalkHeight + wallOffset)).WithV(1));
                cTextureWall.Add(cTextureData[0].WithV(SidewalkTextureOuterStart));
                cTextureWall.Add(terrain.GroundInt(cTextureData[2] + Vector3.down * (SidewalkOffset + wallOffset)).WithV(1));
                cTextureWall.Add(cTextureData[2].WithV(SidewalkTextureOuterStart));

                context.AddTriangleStrip(1, cTextureWall.Select((vert)=>vert.WithSwappedUV(SwizzleUV)).ToList());

                cTextureInnerWall.Add(cTextureData[1].WithV(SidewalkTextureInnerStart));
                // The inner wall drops by the sidewalk height alone, without the extra unit, so
                // its base meets the road surface rather than going below it.
                cTextureInnerWall.Add(terrain.GroundInt(cTextureData[1] + Vector3.down * cHeightO).WithV(0));
                cTextureInnerWall.Add(cTextureData[3].WithV(SidewalkTextureInnerStart));
                cTextureInnerWall.Add(terrain.GroundInt(cTextureData[3] + Vector3.down * (nHeight - HeightOffset)).WithV(0));

                context.AddTriangleStrip(1, cTextureInnerWall.Select((vert)=>vert.WithSwappedUV(SwizzleUV)).ToList());

                if(HasBottom)
                {
                    cTextureBottom.AddRange(new JALTALORMeshVertex[]{
                        new JALTALORMeshVertex(terrain.Ground(cC.T, HeightOffset - 1f), new Vector2(offx, SidewalkTextureInnerStart)),
                        new JALTALORMeshVertex(terrain.Ground(cC.W, HeightOffset - 1f), new Vector2(offx, SidewalkTextureOuterStart)),
                        
                        new JALTALORMeshVertex(terrain.Ground(cN.S, HeightOffset - 1f), new Vector2(offx * 2, SidewalkTextureInnerStart)),
                        new JALTALORMeshVertex(terrain.Ground(cN.S + cN.Normal * SidewalkWidth, HeightOffset - 1f), new Vector2(offx * 2, SidewalkTextureOuterStart)),
                    });
                    context.AddTriangleStrip(1, cTextureBottom.Select((vert)=>vert.WithSwappedUV(SwizzleUV)).ToList());
                }

                context.AddTriangleStrip(1, cTextureData.Select((vert)=>vert.WithSwappedUV(SwizzleUV)).ToList());

            }

            /// <summary>
            /// Full sidewalk generation, assumes this edge and next edge are both connected
            /// Calculates a curve between edges if needed
            /// </summary>
            else if(c.IsConnected && c.Street.HasSidewalk && n.IsConnected && n.Street.HasSidewalk)
            {
                var cHeight = c.Street.SidewalkHeight + HeightOffset;
                var nHeight = n.Street.SidewalkHeight + HeightOffset;
                var oldCHeight = c.Street.SidewalkHeight;
                var oldNHeight = n.Street.SidewalkHeight;

                var cTextureData = new List<JALTALORMeshVertex>();
                var oCWall = new List<JALTALORMeshVertex>();
                var iCWall = new List<JALTALORMeshVertex>();
                var btCWall = new List<JALTALORMeshVertex>();
                
                // The outer curve (W to V) uses half the tangent of the inner curve (T to S);
                // Curviness sets how far the corner bulges.
                var arcCurve = JALTALORUtils.Curve(cC.W, cN.V, -cC.Normal * (Curviness * 0.5f), cN.Normal * (Curviness * 0.5f), curveDetail);
                var arcCurve2 = JALTALORUtils.Curve(cC.T, cN.S, -cC.Normal * Curviness, cN.Normal * Curviness, curveDetail);
                // Heights are interpolated from cHeight to nHeight along the curve so the kerb
                // slopes evenly between the two streets.
                arcCurve = terrain.Ground(arcCurve, cHeight, nHeight).ToArray();
                arcCurve2 = terrain.Ground(arcCurve2, cHeight, nHeight).ToArray();

                var len = JALTALORUtils.CurveLength(arcCurve);
                var lenx = (int)(len * 0.5f) + 1;
                // Add the mesh vertices
                for (int j = 0; j < curveDetail; j++)
                {
                    float progress = (float)j / (curveDetail - 1);
                    cTextureData.Add(new JALTALORMeshVertex(arcCurve[j], new Vector2(progress * lenx,  SidewalkTextureOuterStart)));
                    cTextureData.Add(new JALTALORMeshVertex(arcCurve2[j], new Vector2(progress * lenx, SidewalkTextureInnerStart)));
                }

                for(int j = 0; j < cTextureData.Count; j+=2)
                {
                    // Here z runs from 0 at the first pair to 1 at the last. For example, 16
                    // samples give 32 vertices, so j = 30 maps to 30/30.
                    float z = (float)j / (cTextureData.Count() - 2);
                    float cHeight2 = Mathf.Lerp(oldCHeight, oldNHeight, z);

                    oCWall.Add(terrain.GroundInt(cTextureData[j] + Vector3.down * (cHeight2 + 1)).WithV(1));
                    oCWall.Add(cTextureData[j].WithV(SidewalkTextureOuterStart));

                    iCWall.Add(cTextureData[j + 1].WithV(SidewalkTextureInnerStart));
                    iCWall.Add(terrain.GroundInt(cTextureData[j+1] + Vector3.down * cHeight2).WithV(0));
                    
                    if(HasBottom) {
                        btCWall.Add(terrain.GroundInt(cTextureData[j + 1] + Vector3.down * (cHeight2 + 1)).WithV(0));
                        btCWall.Add(terrain.GroundInt(cTextureData[j] + Vector3.down * (cHeight2 + 1)).WithV(1));
                    }
                }
                
                context.AddTriangleStrip(1, oCWall.Select((vert)=>vert.WithSwappedUV(SwizzleUV)).ToList());
                context.AddTriangleStrip(1, iCWall.Select((vert)=>vert.WithSwappedUV(SwizzleUV)).ToList());
                context.AddTriangleStrip(1, cTextureData.Select((vert)=>vert.WithSwappedUV(SwizzleUV)).ToList());
                
                if(HasBottom)
                {
                    // Unlike the other strips, the bottom strip is added without the UV swap.
                    context.AddTriangleStrip(1, btCWall);
                }
            }

            /// <summary>
            /// This is the standard road geometry, a simple curve between two edges
            /// </summary>
            Vector3[] edgeOne = new Vector3[]{
                cC.S,
                cC.ConnectionCenter,
                cC.T
            };

            Vector3[] edgeTwo;
            
            if(c.IsConnected && n.IsConnected)
            {
                edgeTwo = JALTALORUtils.Curve(cC.T, cN.S, -cC.Normal * Curviness, cN.Normal * Curviness, curveDetail);
            } else if(!c.IsConnected && !n.IsConnected)
            {
            
                edgeTwo = JALTALORUtils.Curve(cC.T, cN.S, cC.TNormal * 3, cN.TNormal * 3, curveDetail);
            } 
            // A connection has special geometry that does not just follow TNormal and SNormal
            else {
                // When only one side is connected, a straight segment is used, because the curve
                // tangents would not match the street geometry.
                edgeTwo = new Vector3[]{
                    cC.T,
                    cN.S,
                };
            }

            circle.AddRange(
                terrain.Ground(edgeOne, HeightOffset)
                .Select(v=>new JALTALORMeshVertex(v, JALTALORUtils.ToVec2(v) * texScale))
            );
            circle.AddRange(
                terrain.Ground(edgeTwo, HeightOffset)
                .Select(v=>new JALTALORMeshVertex(v, JALTALORUtils.ToVec2(v) * texScale))
            );

        }

        // Reversing the outline flips the fan's winding so the triangles face upward.
        circle.Reverse();
        CalculateUV2InPlace(circle, ref center);
        context.AddTriangleFan(0, center, circle.ToList());

        if(HasBottom)
        {
            // The underside is offset one unit down and reversed again so that it faces downward.
            List<JALTALORMeshVertex> innerCircle = circle.Select(v=>(v + Vector3.down).WithNormal(Vector3.down)).ToList();
            innerCircle.Reverse();
            context.AddTriangleFan(0, (center + Vector3.down).WithNormal(Vector3.down),innerCircle);
        }
        
        if(HasSkirt)
        {
            var skirtCircle = new List<JALTALORMeshVertex>();
            foreach(var v in circle)
            {
                var r = v.Position - cPosition;
                r.Normalize();
                skirtCircle.Add(new JALTALORMeshVertex(v.Position, JALTALORUtils.ToVec2(v.Position) * texScale));
                // The lower skirt ring sits one unit below. Its UV is pushed 2 units outward so
                // the texture stretches down the side.
                skirtCircle.Add(new JALTALORMeshVertex(v.Position - Vector3.up, JALTALORUtils.ToVec2(v.Position + r * 2) * texScale, Vector3.down));
            }
            context.AddTriangleStrip(0, skirtCircle);
        }

        context.Finish();
    }

    /// <summary>
    /// Determine within Epsilon distance if this and v.
    /// </summary>
    /// <param name="v"></param>
    /// <returns></returns>
    public bool CloseEnough(Vector3 v)
    {
        // Epsilon is compared against squared distance, so the actual radius is √0.2, about 0.45
        // units.
        return (Location - v).sqrMagnitude < Epsilon;
    }

    public JALTALORConnectionInfo GetConnectionById(string edgeId)
    {
        var edge = GetEdgeById(edgeId);
        return BuildConnectionInfo(edge);
    }

    public JALTALORConnectionInfo GetConnectionByIndex(int index)
    {
        if(index < 0)
        {
            return null;
        }
        // Indices above the range throw; only negative indices return null.
        var edge = Edges[index];
        return BuildConnectionInfo(edge);
    }

    /// <summary>
    /// Each edge has derived data that can be built once.
    /// We do that AFTER all the intersections are complete in the network so that we do not access intersection data before it has loaded.
    /// </summary>
    /// <param name="network"></param>
    public void RebuildConnectionData(JALTALORStreetNetwork network)
    {
    }
    
    /// <summary>
    /// Gets the angle of specified edge
    /// </summary>
    /// <param name="edge"></param>
    /// <returns></returns>
    public float ConnectionAngle(int edge)
    {
        return Edges[edge].Theta;
    }


    /// <summary>
    /// Gets the position of one edge on this intersection.
    /// </summary>
    /// <param name="edge"></param>
    /// <returns></returns>
    public Vector3 GetEdgeCenter(JALTALORIntersectionEdge edge)
    {
        float theta = Angle + edge.Theta;
        Vector3 edgeOffset = new Vector3(Mathf.Cos(theta), 0, Mathf.Sin(theta)) * edge.Length;
        return Location + edgeOffset;
    }

    /// <summary>
    /// Generates a ConnectionInfo data object and fills to fields.
    /// </summary>
    /// <param name="edge">The edge of the intersection to build connection info for.</param>
    /// <returns></returns>
    public JALTALORConnectionInfo BuildConnectionInfo(JALTALORIntersectionEdge edge)
    {
        if(edge == null)
        {
            return null;
        }
        // Despite the name, this is edge.Width in full. S and T sit that far on each side of the
        // center, so the road spans twice Width.
        float halfWidth = edge.Width;
        JALTALORConnectionInfo info = new JALTALORConnectionInfo();
        
        info.Intersection = this;
        info.HeightOffset = HeightOffset;
        info.EdgeId = edge.UID;

        float rotation = Angle + edge.Theta;
        float rotationPerp = rotation + Mathf.PI * 0.5f;
        
        Vector3 normal = new Vector3(Mathf.Cos(rotation), 0, Mathf.Sin(rotation));
        Vector3 tNormal = new Vector3(Mathf.Cos(rotationPerp), 0, Mathf.Sin(rotationPerp));

        Vector3 edgeOffset = normal * edge.Length;
        Vector3 lXoffset = tNormal * halfWidth;

        float innerWidth = SidewalkWidth;
        if(edge.IsConnected)
        {
            innerWidth = edge.Street.SidewalkWidth;
        }
        // V and W lie outside S and T by one sidewalk width: the intersection's own width when
        // disconnected, and the street's width when connected.
        Vector3 lWoffset = tNormal * (halfWidth + innerWidth);

        info.Normal = normal;
        info.TNormal = tNormal;
        info.ConnectionCenter = Location + edgeOffset;
        info.S = info.ConnectionCenter - lXoffset;
        info.T = info.ConnectionCenter + lXoffset;
        info.V = info.ConnectionCenter - lWoffset;
        info.W = info.ConnectionCenter + lWoffset;

        // IS and IT are set 2 units back toward the center from S and T.
        info.IS = info.S - (normal * 2f);
        info.IT = info.T - (normal * 2f);

        return info;
    }

    // Disconnects any edges on this intersection that touch the given connection.
    public void Disconnect(JALTALORStreet connection)
    {
        foreach(JALTALORIntersectionEdge edge in Edges)
        {
            // Every edge that matches is cleared, not just the first one.
            if(edge.Street == connection)
            {
                edge.Street = null;
            }
        }
    }
}
