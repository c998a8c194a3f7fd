// Stand-in for the Unity engine's mesh types, which the host provides and is not rebuilt here.
// There is no renderer: a mesh only holds its data, and the recalculations do nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum MeshTopology
    {
        Triangles
    }

    public class Mesh : Object
    {
        readonly List<int[]> submeshes = new List<int[]> { new int[0] };

        public Vector3[] vertices = new Vector3[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Vector2[] uv2 = new Vector2[0];
        public Vector4[] tangents = new Vector4[0];

        public int subMeshCount
        {
            get { return submeshes.Count; }
            set
            {
                while (submeshes.Count > value)
                    submeshes.RemoveAt(submeshes.Count - 1);
                while (submeshes.Count < value)
                    submeshes.Add(new int[0]);
            }
        }

        public void Clear()
        {
            vertices = normals = new Vector3[0];
            uv = uv2 = new Vector2[0];
            tangents = new Vector4[0];
            for (int i = 0; i < submeshes.Count; i++)
                submeshes[i] = new int[0];
        }

        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            submeshes[submesh] = indices;
        }

        public int[] GetIndices(int submesh)
        {
            return submeshes[submesh];
        }

        public void MarkDynamic()
        {
        }

        public void RecalculateNormals()
        {
        }

        public void RecalculateBounds()
        {
        }
    }

    public class Material : Object
    {
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshCollider : Component
    {
        public Mesh sharedMesh;
    }

    public class MeshRenderer : Component
    {
        public Material[] sharedMaterials = new Material[0];

        // Sets the first material, as Unity's renderer does.
        public Material material
        {
            set
            {
                if (sharedMaterials.Length == 0)
                    sharedMaterials = new Material[1];
                sharedMaterials[0] = value;
            }
        }
    }
}
