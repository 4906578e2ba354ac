using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.World.Navigation
{
    /// <summary>
    /// A row-major grid of cells that GridPathSearch can walk. IsAlive stands in for Unity's null
    /// check, which an interface reference does not get.
    /// </summary>
    public interface INavigationGrid
    {
        bool IsAlive { get; }
        int CellCount { get; }
        int NavigationVersion { get; }
        bool IsWalkable(int index);
        Vector2 GetCellCenter(int index);
        bool TryCoordinatesToIndex(int x, int y, out int index);
        void GetCoordinates(int index, out int x, out int y);
        bool IsPathDirty(List<int> pathCells, int fromIndex, int pathVersion);
    }
}
