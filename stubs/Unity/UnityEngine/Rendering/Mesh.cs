// Stand-in for Unity's Mesh, MeshFilter and MeshRenderer: the mesh keeps its vertex data and bounds; nothing is uploaded or drawn.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public sealed class Mesh : Object
    {
        private Vector3[] positions = new Vector3[0];
        private Color[] colors = new Color[0];
        private readonly Vector2[][] uvs = new Vector2[8][];
        private readonly List<int[]> subMeshes = new List<int[]>();
        internal Bounds localBounds;

        public Mesh() { }

        public IndexFormat indexFormat { get; set; }

        // Setting vertices recalculates the bounds, as Unity does.
        public Vector3[] vertices
        {
            get => (Vector3[])positions.Clone();
            set { positions = (Vector3[])value.Clone(); RecalculateBounds(); }
        }

        public Vector2[] uv
        {
            get => uvs[0] == null ? new Vector2[0] : (Vector2[])uvs[0].Clone();
            set => uvs[0] = (Vector2[])value.Clone();
        }

        // All sub-meshes' indices, in order.
        public int[] triangles
        {
            get { var all = new List<int>(); foreach (int[] part in subMeshes) all.AddRange(part); return all.ToArray(); }
            set { subMeshes.Clear(); subMeshes.Add((int[])value.Clone()); }
        }

        public void SetVertices(List<Vector3> inVertices) { positions = inVertices.ToArray(); RecalculateBounds(); }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => this.uvs[channel] = uvs.ToArray();

        public void SetTriangles(List<int> triangles, int submesh)
        {
            while (subMeshes.Count <= submesh) subMeshes.Add(new int[0]);
            subMeshes[submesh] = triangles.ToArray();
        }

        public void Clear()
        {
            positions = new Vector3[0];
            colors = new Color[0];
            Array.Clear(uvs);
            subMeshes.Clear();
            localBounds = new Bounds();
        }

        // A hint for the GPU buffers, which the stand-in has none of.
        public void MarkDynamic() { }

        public void RecalculateBounds()
        {
            if (positions.Length == 0) { localBounds = new Bounds(); return; }
            localBounds = new Bounds(positions[0], Vector3.zero);
            foreach (Vector3 p in positions) localBounds.Encapsulate(p);
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override bool HasContent => GetComponent<MeshFilter>()?.sharedMesh != null;

        internal override Bounds WorldBounds()
        {
            Mesh mesh = GetComponent<MeshFilter>()?.sharedMesh;
            return mesh == null ? base.WorldBounds() : ToWorld(mesh.localBounds);
        }
    }
}
