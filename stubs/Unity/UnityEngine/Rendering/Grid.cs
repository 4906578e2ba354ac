// Stand-in for Unity's Grid: the layout its child tilemaps place their cells on.
namespace UnityEngine
{
    public sealed class Grid : Behaviour
    {
        // Unity's default cell size; the game keeps it and scales the grid's transform instead.
        internal Vector3 cellSize = new Vector3(1f, 1f, 0f);
    }
}
