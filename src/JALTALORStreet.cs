/*
 * Represents a street that links two intersections, which it stores as GUID references, and builds
 * the road mesh between them. A and B look up ARef and BRef through Network, and CPA and CPB
 * choose the connection on each intersection. GenerateMesh runs a curve through the two connection
 * centers and the positions of any child nodes, places it on the terrain, and adds road,
 * underside, skirt and sidewalk triangles to a JALTALORMeshContext between Begin and Finish. Curve
 * and Curves keep their results in unserialized caches, which MarkChanged clears. The node-editing
 * methods and DisconnectFrom call MarkChanged before the geometry changes. The label helpers keep
 * an EditorOnly TextMesh child that shows StreetName and sits at the middle of the street.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

[ExecuteInEditMode]
public class JALTALORStreet : MonoBehaviour
{
    /// <summary>
    /// A, B and the parameterless GenerateMesh all dereference this, so it must be assigned before
    /// any of them is used.
    /// </summary>
    public JALTALORStreetNetwork Network;
    /// <summary>
    /// The initializer produces a new random GUID, and Unity serialization replaces it with the
    /// stored value when the object loads.
    /// </summary>
    [SerializeField] public string GUID = System.Guid.NewGuid().ToString();
    /// <summary>
    /// Hold the GUIDs of the two end intersections. The A and B setters write them, and
    /// Network.IntersectionByRef resolves them.
    /// </summary>
    [SerializeField] public string ARef;
    [SerializeField] public string BRef;
    /// <summary>
    /// Ids of the connection used at each end, passed to GetEdgeById and GetConnectionById on A and
    /// B respectively.
    /// </summary>
    [SerializeField] public string CPA;
    [SerializeField] public string CPB;
    /// <summary>
    /// Used as the middle width in MultiDoubleCurve, as the divisor for road V tiling, and to
    /// choose the label font size.
    /// </summary>
    [SerializeField] public float StreetWidth = 4;
    /// <summary>
    /// Scales the tangent length given to the curve builders, so larger values make the street
    /// bulge further out of each connection.
    /// </summary>
    [SerializeField] public float CurveMultiplier = 1;
    [SerializeField] public bool HasSkirt = true;
    /// <summary>
    /// Multiply the second UV of the road vertices: V along the street and U across it.
    /// </summary>
    [SerializeField] public float TexScaleU = 1;
    [SerializeField] public float TexScaleV = 1;
    [Range(0, 10)]
    [SerializeField] public float SidewalkWidth = 2;
    [SerializeField]
    [Range(0, 10)]
    public float SidewalkHeight = 0.25f;
    /// <summary>
    /// Passed to MultiCurve as the sampling detail. GenerateMesh halves it during updates and then
    /// divides it by the flatness correction.
    /// </summary>
    [Range(0.1f, 8)]
    [SerializeField] public float DetailBias = 1;
    /// <summary>
    /// V coordinates where the kerb faces meet the sidewalk top, on the road side (inner) and on
    /// the outer edge.
    /// </summary>
    [SerializeField] public float SidewalkTextureInnerStart = 0.2f;
    [SerializeField]
    public float SidewalkTextureOuterStart = 0.8f;
    [SerializeField]
    public GroundFollowMode FollowMode = GroundFollowMode.Intersect;
    [SerializeField]
    public bool HasSidewalk = false;
    [SerializeField]
    public bool HasBottom;
    [SerializeField]
    public int SubMesh = 0;
    /// <summary>
    /// Passed to WithSwappedUV for every sidewalk strip. The end caps use the opposite value.
    /// </summary>
    [SerializeField]
    public bool SwapSidewalkUV;
    [SerializeField]
    public string StreetName;

    /// <summary>
    /// These fields are private and not serialized, so they start empty after each load.
    /// MarkChanged also clears them.
    /// </summary>
    private Vector3[] _curveCache;
    private List<Vector3[]> _curvesCache;
    /// <summary>
    /// Scales ToVec2 of each vertex position to give the first UV of the road and bottom vertices.
    /// </summary>
    private const float texScale = 0.25f;

    public enum GroundFollowMode
    {
        Intersect,
        Attached,
        Indifferent
    }

    // Use this for initialization
    void Start()
    {

    }

    // Update is called once per frame
    void Update()
    {

    }

    /// <summary>
    /// Compares against the resolved A and B, so a street with both ends on the same intersection
    /// loses both.
    /// </summary>
    public void DisconnectFrom(JALTALORIntersection intersection)
    {
        if (A == intersection)
        {
            A = null;
        }
        if (B == intersection)
        {
            B = null;
        }
        // Important to clear the flags, they are not serialized
        // So GUIDs need to work again
        MarkChanged();
    }

    /// <summary>
    /// Sets the name of the street -- also ensures that label is kept up to date
    /// </summary>
    /// <param name="streetName"></param>
    public void SetName(string streetName)
    {
        StreetName = streetName;
        CreateLabel();
        // CreateLabel returns early when a label already exists, so this line is what updates the
        // text of an existing label.
        var tm = GetComponentInChildren<TextMesh>();
        if (tm != null)
        {
            tm.text = streetName;
        }
    }

    /// <summary>
    /// Full-detail build on the network's terrain.
    /// </summary>
    public void GenerateMesh()
    {
        GenerateMesh(Network.Terrain, false);
    }

    /// <summary>
    /// When updateInProgress is true, the sampling detail is halved, which gives a cheaper mesh
    /// while an edit is running.
    /// </summary>
    public void GenerateMesh(Terrain terrain, bool updateInProgress)
    {
        // Unresolved ends leave the current mesh untouched because Begin is never reached.
        if (A == null || B == null)
        {
            return;
        }
        // Clears the cached curves so that later Curve or Curves calls rebuild from current
        // positions.
        MarkChanged();
        JALTALORIntersection a = A;
        JALTALORIntersection b = B;
        // Ensure we're attached
        JALTALORIntersectionEdge aEdge = a.GetEdgeById(CPA);
        // A connection id that no longer matches an edge on its intersection also skips the build.
        JALTALORIntersectionEdge bEdge = b.GetEdgeById(CPB);
        if (aEdge == null || bEdge == null)
        {
            // Do no work
            return;
        }
        // Make sure that we're good for each side
        if (aEdge.Street == null)
        {
            aEdge.Street = this;
        }
        if (bEdge.Street == null)
        {
            bEdge.Street = this;
        }
        JALTALORConnectionInfo infoAtoB = a.GetConnectionById(CPA);
        JALTALORConnectionInfo infoBtoA = b.GetConnectionById(CPB);
        if (infoAtoB == null || infoBtoA == null)
        {
            return;
        }

        // The mesh context must be on the same GameObject. Every triangle below is added between
        // Begin and Finish.
        var ctx = GetComponent<JALTALORMeshContext>();
        ctx.Begin();
        // Make a quad strip to represent this bad baby
        var quadStrip = new List<JALTALORMeshVertex>();
        var detailBias = !updateInProgress ? DetailBias : DetailBias * 0.5f;
        // With nodes, curviness stays 1 and CurveMultiplier is not applied. Without nodes it is
        // 1.5 times the chord length times CurveMultiplier, so centers 20 apart give 30.
        float curviness = 1;
        if (Nodes.Length == 0)
        {
            curviness = (infoAtoB.ConnectionCenter - infoBtoA.ConnectionCenter).magnitude * 1.5f *
                        CurveMultiplier;
        }

        // This is the absolute cosine between A's exit normal and the chord, with a floor of 0.2,
        // so dividing by it raises detail by at most 5 times. A cosine of 0.5 doubles the bias.
        var flatCorrection = Mathf.Max(Mathf.Abs(Vector3.Dot(infoAtoB.Normal,
            (infoBtoA.ConnectionCenter - infoAtoB.ConnectionCenter).normalized)), 0.2f);
        detailBias /= flatCorrection;
        // Control points run from A's center, through the nodes in sibling order (AddNode keeps
        // that order sorted by T), to B's center.
        List<Vector3> curvePoints = new List<Vector3> {infoAtoB.ConnectionCenter};
        curvePoints.AddRange(Nodes.Select(n => n.transform.position));
        curvePoints.Add(infoBtoA.ConnectionCenter);
        // The centerline, placed on the terrain with the height offsets of the two ends.
        var vertices = JALTALORUtils.GroundInt(terrain,
            JALTALORUtils.MultiCurve(curvePoints.ToArray(),
                infoAtoB.Normal * curviness,
                -curviness * infoBtoA.Normal, detailBias), infoAtoB.HeightOffset, infoBtoA.HeightOffset).ToArray();

        // The label is only repositioned when running in the editor.
        if (Application.isEditor)
        {
            RecenterLabel(vertices);
        }

        Vector3[] curveA, curveB;
        // Builds the two road edges from the same control points and tangents. The end edge widths
        // and StreetWidth are passed as the widths.
        JALTALORUtils.MultiDoubleCurve(curvePoints.ToArray(),
            infoAtoB.Normal * curviness,
            -curviness * infoBtoA.Normal, detailBias, aEdge.Width, bEdge.Width, StreetWidth, out curveA, out curveB);
        curveA = JALTALORUtils.GroundInt(terrain, curveA, infoAtoB.HeightOffset, infoBtoA.HeightOffset).ToArray();
        curveB = JALTALORUtils.GroundInt(terrain, curveB, infoAtoB.HeightOffset, infoBtoA.HeightOffset).ToArray();
        // Texture scaling
        float totalLength = 0;
        // Loops over curveA's segment count but measures the centerline, so vertices must have at
        // least as many points as curveA.
        for (int i = 0; i < curveA.Length - 1; i++)
        {
            totalLength += (vertices[i + 1] - vertices[i]).magnitude;
        }

        // Rounds to the nearest whole unit: 37.6 becomes 38.
        totalLength = (int)(totalLength + 0.5f);
        // Both counts are truncated to whole numbers. With a length of 38, SidewalkWidth 2 and
        // StreetWidth 4, sidewalkRepeat is 19 and uvRatio is 4.
        float sidewalkRepeat = (int)(totalLength / SidewalkWidth);
        float uvRatio = (int)(totalLength / (StreetWidth * 2));


        for (int i = 0; i < curveA.Length - 1; i++)
        {
            // V grows with the sample index, not with distance. With 11 points and uvRatio 4,
            // segment 3 runs from V 1.2 to 1.6.
            float uvVCenter = (float)i / (curveA.Length - 1) * uvRatio;
            float uvVCenterNext = (float)(i + 1) / (curveA.Length - 1) * uvRatio;

            // The fraction of the street covered at each end of this segment, from 0 to 1, used to
            // spread the sidewalk V.
            float accumUVLeft = i / (curveA.Length - 1f);
            float accumUVRight = (i + 1f) / (curveA.Length - 1f);
            //
            // a2       b2
            // *--------*
            // |        |
            // *--------*
            // a1       b1
            //
            var a1 = new JALTALORMeshVertex(vertices[i],
                JALTALORUtils.ToVec2(vertices[i]) * texScale,
                new Vector2(uvVCenter * TexScaleV, 0.5f*TexScaleU));
            // Suffix 1 marks centerline vertices with U 0.5, suffix 0 marks curveB vertices with U
            // 0, and suffix 2 marks curveA vertices with U 1. Prefix a is sample i and prefix b is
            // sample i+1.
            var b1 = new JALTALORMeshVertex(vertices[i + 1],
                JALTALORUtils.ToVec2(vertices[i + 1]) * texScale,
                new Vector2(uvVCenterNext * TexScaleV, 0.5f * TexScaleU));
            var a0 = new JALTALORMeshVertex(curveB[i],
                JALTALORUtils.ToVec2(curveB[i]) * texScale,
                new Vector2(uvVCenter * TexScaleV, 0.0f*TexScaleU));
            var b0 = new JALTALORMeshVertex(curveB[i + 1],
                JALTALORUtils.ToVec2(curveB[i + 1]) * texScale,
                new Vector2(uvVCenterNext * TexScaleV, 0.0f * TexScaleU));
            var a2 = new JALTALORMeshVertex(curveA[i],
                JALTALORUtils.ToVec2(curveA[i]) * texScale,
                new Vector2(uvVCenter * TexScaleV, 1.0f * TexScaleU));
            var b2 = new JALTALORMeshVertex(curveA[i + 1],
                JALTALORUtils.ToVec2(curveA[i + 1]) * texScale,
                new Vector2(uvVCenterNext * TexScaleV, 1.0f * TexScaleU));
            // Points across the road from the curveB edge to the curveA edge. It sets the outward
            // normals and the sidewalk offsets.
            var acrossStart = (a2.Position - a0.Position).normalized;
            var acrossEnd = (b2.Position - b0.Position).normalized;
            // Vertices 3 and 4 sit one unit below curveA and curveB, facing outward along +across
            // and -across. The skirts and the underside use them.
            var a3 = new JALTALORMeshVertex(curveA[i] - Vector3.up,
                JALTALORUtils.ToVec2(curveA[i] + acrossStart) * texScale,
                new Vector2(uvVCenter * TexScaleV, 1f * TexScaleU), acrossStart);
            var b3 = new JALTALORMeshVertex(curveA[i + 1] - Vector3.up,
                JALTALORUtils.ToVec2(curveA[i + 1] + acrossEnd) * texScale,
                new Vector2(uvVCenterNext * TexScaleV, 1f * TexScaleU), acrossEnd);
            var a4 = new JALTALORMeshVertex(curveB[i] - Vector3.up,
                JALTALORUtils.ToVec2(curveB[i] - acrossStart) * texScale,
                new Vector2(uvVCenter * TexScaleV, 0f * TexScaleU), acrossStart * -1);
            var b4 = new JALTALORMeshVertex(curveB[i + 1] - Vector3.up,
                JALTALORUtils.ToVec2(curveB[i + 1] - acrossEnd) * texScale,
                new Vector2(uvVCenterNext * TexScaleV, 0f * TexScaleU), acrossEnd * -1);
            // Four triangles per segment: two between curveB and the centerline, and two between
            // the centerline and curveA. The vertex order sets which side they face.
            quadStrip.Add(b1);
            quadStrip.Add(a0);
            quadStrip.Add(a1);
            quadStrip.Add(b1);
            quadStrip.Add(b0);
            quadStrip.Add(a0);
            quadStrip.Add(a2);
            quadStrip.Add(b2);
            quadStrip.Add(b1);
            quadStrip.Add(b1);
            quadStrip.Add(a1);
            quadStrip.Add(a2);
            if (HasBottom)
            {
                // The underside vertices multiply the whole (V, 0.5) pair by TexScaleU and ignore
                // TexScaleV.
                var aBase = new JALTALORMeshVertex(vertices[i] - Vector3.up,
                    JALTALORUtils.ToVec2(vertices[i]) * texScale,
                    new Vector2(uvVCenter, 0.5f) * TexScaleU,
                    Vector3.down);
                var bBase = new JALTALORMeshVertex(vertices[i + 1] - Vector3.up,
                    JALTALORUtils.ToVec2(vertices[i + 1]) * texScale,
                    new Vector2(uvVCenterNext, 0.5f) * TexScaleU,
                    Vector3.down);
                quadStrip.Add(a4);
                quadStrip.Add(bBase);
                quadStrip.Add(aBase);
                quadStrip.Add(b4);
                quadStrip.Add(bBase);
                quadStrip.Add(a4);
                quadStrip.Add(b3);
                quadStrip.Add(a3);
                quadStrip.Add(bBase);
                quadStrip.Add(aBase);
                quadStrip.Add(bBase);
                quadStrip.Add(a3);
            }

            // Skirts drop one unit from each road edge, and are drawn only when no sidewalk covers
            // those edges.
            if (HasSkirt && !HasSidewalk)
            {
                // must be clockwise
                quadStrip.Add(b2);
                quadStrip.Add(a2);
                quadStrip.Add(a3);
                quadStrip.Add(a3);
                quadStrip.Add(b3);
                quadStrip.Add(b2);
                quadStrip.Add(a0);
                quadStrip.Add(b0);
                quadStrip.Add(a4);
                quadStrip.Add(b4);
                quadStrip.Add(a4);
                quadStrip.Add(b0);
            }

            // Sidewalk strips go to submesh 1. The road triangles are added to submesh 0 after the
            // loop.
            if (HasSidewalk)
            {
                // With sidewalkRepeat 19 and a segment covering 0.3 to 0.4 of the street, V runs
                // from 5.7 to 7.6.
                float SidewalkV1 = accumUVLeft * sidewalkRepeat;
                float SidewalkV2 = accumUVRight * sidewalkRepeat;

                // Height offsets interpolated along the street, used when the outer sidewalk edges
                // are placed on the terrain.
                var heightStart = Mathf.Lerp(infoAtoB.HeightOffset, infoBtoA.HeightOffset,
                    i / (curveA.Length - 1f));
                var heightStop = Mathf.Lerp(infoAtoB.HeightOffset, infoBtoA.HeightOffset,
                    (i + 1f) / (curveA.Length - 1f));
                var SidewalkUp = Vector3.up * SidewalkHeight;
                var tangentOfNormal = Vector3.up;
                // On the curveB side, sc vertices are the kerb top raised by SidewalkHeight and cd
                // vertices stay at road level. V runs from 0 to the inner start across the kerb
                // face.
                var sc1 = new JALTALORMeshVertex(a0.Position + SidewalkUp,
                    new Vector2(SidewalkV1, SidewalkTextureInnerStart));
                var sc2 = new JALTALORMeshVertex(b0.Position + SidewalkUp,
                    new Vector2(SidewalkV2, SidewalkTextureInnerStart));
                var cd1 = new JALTALORMeshVertex(a0.Position, new Vector2(SidewalkV1, 0));
                var cd2 = new JALTALORMeshVertex(b0.Position, new Vector2(SidewalkV2, 0));
                // The curveA-side vertices use negated V, which mirrors the tiling on that side.
                var e1 = new JALTALORMeshVertex(a2.Position, new Vector2(-SidewalkV1, 1));
                var f1 = new JALTALORMeshVertex(b2.Position, new Vector2(-SidewalkV2, 1));
                var se1 = new JALTALORMeshVertex(a2.Position + SidewalkUp,
                    new Vector2(-SidewalkV1, SidewalkTextureInnerStart));
                var se2 = new JALTALORMeshVertex(b2.Position + SidewalkUp,
                    new Vector2(-SidewalkV2, SidewalkTextureInnerStart));
                var se3 = new JALTALORMeshVertex(a2.Position, new Vector2(-SidewalkV1, 0));
                var se5 = new JALTALORMeshVertex(b2.Position, new Vector2(-SidewalkV2, 0));
                // The outer edge on the curveA side is SidewalkWidth further along +across, placed
                // on the terrain. Its UV is then overwritten.
                var se6 = JALTALORUtils.Ground(terrain, e1 + acrossStart * SidewalkWidth, heightStart);
                var se7 = JALTALORUtils.Ground(terrain, f1 + acrossEnd * SidewalkWidth, heightStop);
                se6.UV = new Vector2(-SidewalkV1, 0);
                se7.UV = new Vector2(-SidewalkV2, 0);
                // One unit below each outer edge, forming the bottom of the outer wall.
                var sh1 = new JALTALORMeshVertex(se6.Position - tangentOfNormal, new Vector2(-SidewalkV1, 1.0f));
                var sh2 = new JALTALORMeshVertex(se7.Position - tangentOfNormal, new Vector2(-SidewalkV2, 1.0f));
                var sc3 = new JALTALORMeshVertex(se6.Position + SidewalkUp,
                    new Vector2(-SidewalkV1, SidewalkTextureOuterStart));
                var sc4 = new JALTALORMeshVertex(se7.Position + SidewalkUp,
                    new Vector2(-SidewalkV2, SidewalkTextureOuterStart));
                // The outer edge on the curveB side, offset along -across by the same width.
                var sd1 = JALTALORUtils.Ground(terrain, a0 - acrossStart * SidewalkWidth, heightStart);
                var sd2 = JALTALORUtils.Ground(terrain, b0 - acrossEnd * SidewalkWidth, heightStop);
                var sd3 = new JALTALORMeshVertex(sd1.Position - tangentOfNormal, new Vector2(SidewalkV1, 1.0f));
                var sd4 = new JALTALORMeshVertex(sd2.Position - tangentOfNormal, new Vector2(SidewalkV2, 1.0f));
                var sd5 = new JALTALORMeshVertex(sd1.Position + SidewalkUp,
                    new Vector2(SidewalkV1, SidewalkTextureOuterStart));
                var sd6 = new JALTALORMeshVertex(sd2.Position + SidewalkUp,
                    new Vector2(SidewalkV2, SidewalkTextureOuterStart));
                // Each side gets the same set of strips: the walking surface, the inner kerb face
                // and the outer wall, plus an underside strip only when HasBottom is set.
                ctx.AddTriangleStrip(1, new[] {se1, sc3, se2, sc4}.Select(sv => sv.WithSwappedUV(SwapSidewalkUV)).ToList());
                ctx.AddTriangleStrip(1, new[] {se3, se1, se5, se2}.Select(sv => sv.WithSwappedUV(SwapSidewalkUV)).ToList());
                ctx.AddTriangleStrip(1, new[] {sc3, JALTALORUtils.GroundInt(terrain, sh1), sc4, JALTALORUtils.GroundInt(terrain, sh2)}.Select(sv => sv.WithSwappedUV(SwapSidewalkUV)).ToList());
                if (HasBottom)
                {
                    ctx.AddTriangleStrip(1, new[] {sh1, se3 - Vector3.up, sh2, se5 - Vector3.up}.Select(sv => sv.WithSwappedUV(SwapSidewalkUV)).ToList());
                }

                ctx.AddTriangleStrip(1, new[] {sd5, sc1, sd6, sc2}.Select(sv => sv.WithSwappedUV(SwapSidewalkUV)).ToList());
                ctx.AddTriangleStrip(1, new[] {sc1, cd1, sc2, cd2}.Select(sv => sv.WithSwappedUV(SwapSidewalkUV)).ToList());
                ctx.AddTriangleStrip(1, new[] {JALTALORUtils.GroundInt(terrain, sd3), sd5, JALTALORUtils.GroundInt(terrain, sd4), sd6}.Select(sv => sv.WithSwappedUV(SwapSidewalkUV)).ToList());
                if (HasBottom)
                    ctx.AddTriangleStrip(1, new[] {cd1 - Vector3.up, sd3, cd2 - Vector3.up, sd4}.Select(sv => sv.WithSwappedUV(SwapSidewalkUV)).ToList());
                // The first segment closes the sidewalk ends at the start of the street and the
                // last segment closes them at the end. The caps use the opposite UV swap to the
                // strips.
                if (i == 0)
                {
                    ctx.AddTriangleStrip(1, new[]
                    {
                        se1.WithUV(SidewalkTextureInnerStart, 0),
                        JALTALORUtils.GroundInt(terrain, se3 + Vector3.down).WithUV(SidewalkTextureInnerStart,
                            -SidewalkTextureInnerStart),
                        sc3.WithUV(SidewalkTextureOuterStart, 0),
                        JALTALORUtils.GroundInt(terrain, sh1).WithUV(SidewalkTextureOuterStart, -SidewalkTextureInnerStart)
                    }.Select(sv => sv.WithSwappedUV(!SwapSidewalkUV)).ToList());
                    ctx.AddTriangleStrip(1, new[]
                    {
                        JALTALORUtils.GroundInt(terrain, cd1 + Vector3.down).WithUV(SidewalkTextureInnerStart,
                            -SidewalkTextureInnerStart),
                        sc1.WithUV(SidewalkTextureInnerStart, 0),
                        JALTALORUtils.GroundInt(terrain, sd3).WithUV(SidewalkTextureOuterStart, -SidewalkTextureInnerStart),
                        sd5.WithUV(SidewalkTextureOuterStart, 0)
                    }.Select(sv => sv.WithSwappedUV(!SwapSidewalkUV)).ToList());
                }
                else if (i == curveA.Length - 2)
                {
                    ctx.AddTriangleStrip(1, new[]
                    {
                        JALTALORUtils.GroundInt(terrain, se5 + Vector3.down)
                            .WithUV(SidewalkTextureInnerStart, -SidewalkTextureInnerStart),
                        se2.WithUV(SidewalkTextureInnerStart, 0),
                        JALTALORUtils.GroundInt(terrain, sh2).WithUV(SidewalkTextureOuterStart, -SidewalkTextureInnerStart),
                        sc4.WithUV(SidewalkTextureOuterStart, 0),
                    }.Select(sv => sv.WithSwappedUV(!SwapSidewalkUV)).ToList());
                    ctx.AddTriangleStrip(1, new[]
                    {
                        sc2.WithUV(SidewalkTextureInnerStart, 0),
                        JALTALORUtils.GroundInt(terrain, cd2 + Vector3.down).WithUV(SidewalkTextureInnerStart,
                            -SidewalkTextureInnerStart),
                        sd6.WithUV(SidewalkTextureOuterStart, 0),
                        JALTALORUtils.GroundInt(terrain, sd4).WithUV(SidewalkTextureOuterStart, -SidewalkTextureInnerStart),
                    }.Select(sv => sv.WithSwappedUV(!SwapSidewalkUV)).ToList());
                }
            }

        }

        // Add the triangles to the mesh
        ctx.AddTriangles(0, quadStrip);

        // Called once all road and sidewalk triangles have been added to the context.
        ctx.Finish();
    }

    /// <summary>
    /// Creates at most one label, because an existing JALTALORStreetLabel child makes this method
    /// return at once.
    /// </summary>
    public void CreateLabel()
    {
        // OK, we have to make sure that there isn't already a label here first
        if (GetComponentInChildren<JALTALORStreetLabel>() != null)
        {
            return;
        }
        // Try to get a font
        Font arial = Resources.GetBuiltinResource(typeof(Font), "Arial.ttf") as Font;
        // Nothing is created if the built-in Arial font cannot be loaded.
        if (arial != null)
        {
            // Sanity
            try
            {
                // A null A or B throws inside the try and the catch swallows it, so no label is
                // made.
                var infoAtoB = A.GetConnectionById(CPA);
                var infoBtoA = B.GetConnectionById(CPB);
                if (infoAtoB == null || infoBtoA == null)
                {
                    return;
                }
                GameObject go = new GameObject("Label For " + StreetName);
                go.transform.parent = this.transform;
                go.transform.rotation = Quaternion.Euler(90f, 0, 0f);
                // RecenterLabel finds the label by this tag. Unity also strips objects tagged
                // EditorOnly from builds.
                go.tag = "EditorOnly";
                // These enable this stuff to be easy to view / interact
                go.AddComponent<JALTALORStreetLabel>();
                TextMesh tm = go.AddComponent<TextMesh>();
                tm.text = StreetName;
                tm.fontStyle = FontStyle.Bold;
                // Ends less than 10 apart get size 9 in a normal style. Otherwise the bold text is
                // 36 when StreetWidth is at least 3.5 and 24 when it is not.
                if ((infoAtoB.ConnectionCenter - infoBtoA.ConnectionCenter).magnitude < 10)
                {
                    tm.fontSize = 9;
                    tm.fontStyle = FontStyle.Normal;
                }
                else if (this.StreetWidth >= 3.5f)
                    tm.fontSize = 36;
                else
                    tm.fontSize = 24;
                tm.font = arial;
                tm.alignment = TextAlignment.Center;
                tm.anchor = TextAnchor.MiddleCenter;
                MeshRenderer mr = go.GetComponent<MeshRenderer>();
                mr.material = arial.material;
            }
            catch (Exception)
            {
                // No worries... this is ok.
            }
        }
    }

    /// <summary>
    /// Moves the first EditorOnly TextMesh child to the middle of the sampled centerline and turns
    /// it to follow the street.
    /// </summary>
    void RecenterLabel(Vector3[] nodes)
    {
        var editorTms = GetComponentsInChildren<TextMesh>().Where(tm => tm.tag == "EditorOnly").ToArray();
        if (editorTms.Length > 0)
        {
            var tm = editorTms.First();
            Vector3 pos;
            float angle = 0;
            // Get the center node
            if (nodes.Length == 2)
            {
                // With two points, the direction is flipped to point toward +z before the angle is
                // taken, and the label goes at the midpoint.
                var first = nodes.First();
                var last = nodes.Last();
                var dir = (last - first).normalized;
                if (dir.z < 0)
                {
                    dir *= -1;
                }
                angle = -Mathf.Atan2(dir.z, dir.x);
                pos = (first + last) * 0.5f;
            }
            else
            {
                // Needs at least three points. With 7 points, mid is 3 and the direction runs from
                // point 2 to point 4.
                int mid = nodes.Length / 2;
                var lastNode = nodes[mid - 1];
                var nextNode = nodes[mid + 1];
                var dir = (nextNode - lastNode).normalized;
                angle = -Mathf.Atan2(dir.z, dir.x);
                pos = nodes[mid];
            }

            // Bearing calc
            if (Mathf.Cos(angle) <= 0)
            {
                // Turns the label 180 degrees whenever its reading direction would point toward
                // -x. An angle of 2.5 becomes about 5.64.
                angle += Mathf.PI;
            }

            tm.transform.position = pos;
            // The 90 degree X rotation lays the text flat, and the Y rotation aligns it with the
            // street.
            tm.transform.rotation = Quaternion.Euler(90f, angle * Mathf.Rad2Deg, 0f);
        }
    }

    /// <summary>
    /// Every get runs a lookup through Network. The setter stores the intersection's GUID, or null
    /// to disconnect.
    /// </summary>
    public JALTALORIntersection A
    {
        get { return Network.IntersectionByRef(ARef); }
        set { ARef = value != null ? value.GUID : null; }
    }
    public JALTALORIntersection B
    {
        get { return Network.IntersectionByRef(BRef); }
        set { BRef = value != null ? value.GUID : null; }
    }

    /// <summary>
    /// Builds a new array on each access, in sibling order, so repeated reads in one method search
    /// the children again each time.
    /// </summary>
    public JALTALORStreetNode[] Nodes
    {
        get { return GetComponentsInChildren<JALTALORStreetNode>().ToArray(); }
    }

    /// <summary>
    /// True only when the intersection and the connection id both match the same end.
    /// </summary>
    public bool HasConnectionTo(JALTALORIntersection intersection, string cp)
    {
        if (A == intersection && CPA == cp)
        {
            return true;
        }
        if (B == intersection && CPB == cp)
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Accepts either orientation, comparing locations with CloseEnough rather than identity.
    /// Throws if A or B is unresolved.
    /// </summary>
    public bool Match(JALTALORIntersection x, JALTALORIntersection y)
    {
        if (A.CloseEnough(x.Location) && B.CloseEnough(y.Location))
        {
            return true;
        }
        if (A.CloseEnough(y.Location) && B.CloseEnough(x.Location))
        {
            return true;
        }
        return false;
    }

    /// <summary>
    /// Compares squared distances. On a tie the node found first is kept.
    /// </summary>
    public JALTALORStreetNode NearestNode(Vector3 point)
    {
        if (Nodes == null || Nodes.Length == 0)
        {
            return null;
        }
        float closestDist = float.MaxValue;
        JALTALORStreetNode closestNode = null;
        foreach (JALTALORStreetNode node in Nodes)
        {
            float distSq = (node.transform.position - point).sqrMagnitude;
            if (distSq < closestDist)
            {
                closestDist = distSq;
                closestNode = node;
            }
        }

        return closestNode;
    }


    /// <summary>
    /// The straight-line distance between the two intersection Locations, not the length of the
    /// curve.
    /// </summary>
    public float Length()
    {
        return (B.Location - A.Location).magnitude;
    }

    public Vector3 Direction()
    {
        return (B.Location - A.Location).normalized;
    }

    /// <summary>
    /// The vertical difference is dropped, so an A and B stacked vertically give a zero vector.
    /// </summary>
    public Vector3 Direction2D()
    {
        Vector3 result = B.Location - A.Location;
        result.y = 0;
        return result.normalized;
    }

    /// <summary>
    /// Radians in the XZ plane: +x gives 0 and +z gives pi/2.
    /// </summary>
    public float Angle()
    {
        var dir = Direction2D();
        return Mathf.Atan2(dir.z, dir.x);
    }

    /// <summary>
    /// When |sin| is above 0.5 (within 60 degrees of the z axis), the z sign picks SN or NS.
    /// Otherwise the x sign picks WE or EW. At exactly 30 degrees, sin is 0.5, so the result is WE.
    /// </summary>
    public JALTALORStreetOrientation GetStreetOrientation()
    {
        float dirX = Mathf.Cos(this.Angle());
        float dirY = Mathf.Sin(this.Angle());

        if (Mathf.Abs(dirY) > 0.5f)
        {
            if (dirY > 0)
                return JALTALORStreetOrientation.SN;
            else
                return JALTALORStreetOrientation.NS;
        }
        else
        {
            if (dirX > 0)
                return JALTALORStreetOrientation.WE;
            else
                return JALTALORStreetOrientation.EW;
        }
    }

    /// <summary>
    /// Returns the index of the nearest sample divided by the sample count. With 11 samples and a
    /// nearest index of 5, that is about 0.4545, and the last sample gives 10/11 rather than 1.
    /// </summary>
    public float RelativeT(Vector3 loc)
    {
        // When a curve is already cached, that cache is returned and the 0.5 detail is not
        // applied.
        Vector3[] curvePoints = Curve(0.5f);
        if (curvePoints == null)
        {
            return 0;
        }
        // Find closest pt on curve points
        float ret = 1;
        float closestSqr = float.MaxValue;
        int i = 0;
        foreach (Vector3 curvePoint in curvePoints)
        {
            float curSqr = (curvePoint - loc).sqrMagnitude;
            if (curSqr < closestSqr)
            {
                closestSqr = curSqr;
                ret = (float)i / curvePoints.Length;
            }
            i++;
        }

        return ret;
    }

    /// <summary>
    /// Must be called whenever ends, nodes or widths change, or Curve and Curves keep returning
    /// stale arrays.
    /// </summary>
    public void MarkChanged()
    {
        _curveCache = null;
        _curvesCache = null;
    }

    /// <summary>
    /// The first RelativeT call below builds and caches the curve while the other nodes are still
    /// attached. Later calls in this method reuse that cache.
    /// </summary>
    public JALTALORStreetNode AddNode(Vector3 loc)
    {
        MarkChanged();
        var result = GetComponentsInChildren<JALTALORStreetNode>().ToList();
        foreach (JALTALORStreetNode r in result)
        {
            r.transform.parent = null;
            var nodeT = RelativeT(r.transform.position);
            r.T = nodeT;
            // The name is T with up to five decimals and no leading zero: 0.45454 becomes
            // ".45454".
            r.name = nodeT.ToString("#.#####");
        }
        float t = RelativeT(loc);
        var gobj = new GameObject();
        gobj.transform.parent = this.transform;
        gobj.transform.position = loc;
        JALTALORStreetNode node = gobj.AddComponent<JALTALORStreetNode>();
        node.T = t;
        node.name = t.ToString("#.#####");
        result.Add(node);
        // Reattaching the nodes in ascending T with SetAsLastSibling makes sibling order, and
        // therefore Nodes, sorted by T.
        foreach (JALTALORStreetNode original in result.OrderBy(n => n.T))
        {
            original.transform.parent = this.transform;
            original.transform.SetAsLastSibling();
        }
        return node;
    }

    public void AddNodeUnordered(Vector3 loc)
    {
        MarkChanged();
        var terrain = GetComponentInParent<Terrain>();
        // The name is the current node count padded to six digits, so with 3 nodes it is "000003".
        // The node is appended last and its T is never set.
        var gobj = new GameObject(Nodes.Length.ToString("D6"))
        {
            transform =
            {
                parent = this.transform,
                position = JALTALORUtils.Ground(terrain, loc)
            }
        };
        gobj.AddComponent<JALTALORStreetNode>();
    }

    /// <summary>
    /// Sorts the child nodes by their stored T without recomputing it, and renames them to match.
    /// </summary>
    void ReorderNodes()
    {
        var nodes = GetComponentsInChildren<JALTALORStreetNode>();
        MarkChanged();
        foreach (JALTALORStreetNode original in nodes.OrderBy(n => n.T))
        {
            original.transform.parent = this.transform;
            original.transform.SetAsLastSibling();
            original.name = original.T.ToString("#.#####");
        }
    }

    /// <summary>
    /// Throws if either end or connection is missing. Curve checks for this first.
    /// </summary>
    Vector3[] CurvePoints()
    {
        JALTALORConnectionInfo infoAtoB = A.GetConnectionById(CPA);
        JALTALORConnectionInfo infoBtoA = B.GetConnectionById(CPB);
        // Create normal curve
        List<Vector3> curvePoints = new List<Vector3>();
        curvePoints.Add(infoAtoB.ConnectionCenter);
        if (Nodes != null)
        {
            curvePoints.AddRange(Nodes.Select(n => n.transform.position));
        }
        curvePoints.Add(infoBtoA.ConnectionCenter);
        return curvePoints.ToArray();
    }

    /// <summary>
    /// The cache ignores curveDetailMultiplier, so the first caller's multiplier applies until
    /// MarkChanged runs. With nodes, curviness is just CurveMultiplier.
    /// </summary>
    public Vector3[] Curve(float curveDetailMultiplier = 1)
    {
        if (A == null || B == null)
        {
            return null;
        }
        if (_curveCache != null)
        {
            return _curveCache;
        }
        var infoAtoB = A.GetConnectionById(CPA);
        var infoBtoA = B.GetConnectionById(CPB);
        if (infoAtoB == null || infoBtoA == null)
        {
            return null;
        }
        float curviness = CurveMultiplier;
        if (Nodes.Length == 0)
        {
            curviness = (infoAtoB.ConnectionCenter - infoBtoA.ConnectionCenter).magnitude * 1.5f * CurveMultiplier;
        }
        _curveCache = CurveForConnectionInfos(infoAtoB, infoBtoA, CurvePoints(), curviness, curveDetailMultiplier);
        return _curveCache;
    }

    public static Vector3[] CurveForConnectionInfos(JALTALORConnectionInfo infoAtoB, JALTALORConnectionInfo infoBtoA,
        Vector3[] curvePoints, float curviness, float curveDetailMultiplier)
    {
        // Detail is the floor of half the chord length, times the multiplier, plus 1. A chord of
        // 21 with multiplier 0.5 gives 10 × 0.5 + 1 = 6.
        var detail = (int) ((infoAtoB.ConnectionCenter - infoBtoA.ConnectionCenter).magnitude / 2.0f) *
                        curveDetailMultiplier +
                        1.0f;
        if (curvePoints == null)
            curvePoints = new[] {infoAtoB.ConnectionCenter, infoBtoA.ConnectionCenter};
        return JALTALORUtils.MultiCurve(curvePoints,
            infoAtoB.Normal * curviness,
            -curviness * infoBtoA.Normal, detail);
    }

    /// <summary>
    /// 1.5 times the distance between the two connection centers. It has no CurveMultiplier factor.
    /// </summary>
    public static float CurvinessCalculation(JALTALORConnectionInfo infoAtoB, JALTALORConnectionInfo infoBtoA)
    {
        var distance = infoAtoB.ConnectionCenter - infoBtoA.ConnectionCenter;
        return distance.magnitude * 1.5f;
    }

    /// <summary>
    /// A point behind the plane is pushed along the normal by its distance, which puts it on the
    /// plane. A distance of -2 moves it by 2.
    /// </summary>
    private Vector3 ClipPoint(Plane clippingPlane, Vector3 point)
    {
        var distance = clippingPlane.GetDistanceToPoint(point);
        if (distance < 0)
        {
            point += clippingPlane.normal * Mathf.Abs(distance);
        }
        return point;
    }

    /// <summary>
    /// Both edges use StreetWidth for all three width arguments, unlike GenerateMesh, which uses
    /// the end edge widths. Callers share the cached list and its arrays.
    /// </summary>
    public List<Vector3[]> Curves()
    {
        if (A == null || B == null)
        {
            return null;
        }
        if (_curvesCache != null)
        {
            return _curvesCache;
        }
        JALTALORConnectionInfo infoAtoB = A.GetConnectionById(CPA);
        JALTALORConnectionInfo infoBtoA = B.GetConnectionById(CPB);
        float curviness = 1;
        if (Nodes.Length == 0)
        {
            curviness = CurvinessCalculation(infoAtoB, infoBtoA);
        }
        var distance = infoAtoB.ConnectionCenter - infoBtoA.ConnectionCenter;
        // A chord of 21 gives a detail of 11.
        var detail = (int)(distance.magnitude / 2.0f) + 1.0f;
        Vector3[] curveA, curveB;
        JALTALORUtils.MultiDoubleCurve(CurvePoints(),
            infoAtoB.Normal * curviness * CurveMultiplier,
            -curviness * infoBtoA.Normal * CurveMultiplier, detail, StreetWidth, StreetWidth, StreetWidth, out curveA, out curveB);
        _curvesCache = new List<Vector3[]> {curveA, curveB};
        return _curvesCache;
    }

}
