// Stand-in for Unity's UIVertex: one vertex of a UI mesh.
namespace UnityEngine
{
    public struct UIVertex
    {
        public Vector3 position;
        public Color32 color;
        public Vector4 uv0;

        public static readonly UIVertex simpleVert = new UIVertex { color = new Color32(255, 255, 255, 255) };
    }
}
