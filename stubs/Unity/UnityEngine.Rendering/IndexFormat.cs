// Stand-in for Unity's IndexFormat: the index size of a mesh.
namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt32 = 1 }
}
