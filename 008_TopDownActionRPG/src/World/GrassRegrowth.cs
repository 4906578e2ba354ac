/*
 * Tracks grazed ground cells that regrow toward grass over elapsed days. Normalize drops null,
 * negative or duplicate cells and clamps recovery to 0–1. Advance grows each eligible cell by its
 * grass neighbours, then removes the finished cells and reports each one through restored.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace TopDownActionRPG.World
{
    [Serializable]
    public sealed class GrazedGroundCell
    {
        public int x, y;
        public float recovery;
    }
    public static class GrassRegrowth
    {
        /// <summary>
        /// Rounds to the nearest cell, with halves rounding up: a position of 2.6 at spacing 1
        /// gives floor(3.1) = 3.
        /// </summary>
        public static int CellIndex(float localPosition, float spacing)=>(int)Math.Floor(localPosition/spacing+.5f);
        public static void Normalize(List<GrazedGroundCell> cells)
        {
            var seen=new HashSet<(int,int)>();
            cells.RemoveAll(c=>c==null||c.x<0||c.y<0||!seen.Add((c.x,c.y)));
            foreach(var cell in cells)cell.recovery=float.IsFinite(cell.recovery)?Math.Clamp(cell.recovery,0f,1f):0f;
        }
        public static void Advance(List<GrazedGroundCell> cells,float days,Func<int,int,bool> grass,Func<int,int,bool> eligible,Action<int,int> restored)
        {
            if(!float.IsFinite(days)||days<=0f)return;
            var done=new List<int>();
            for(int i=0;i<cells.Count;i++)
            {
                var cell=cells[i];if(!eligible(cell.x,cell.y))continue;
                int neighbors=(grass(cell.x-1,cell.y)?1:0)+(grass(cell.x+1,cell.y)?1:0)
                    +(grass(cell.x,cell.y-1)?1:0)+(grass(cell.x,cell.y+1)?1:0);
                // Each of up to four grass neighbours adds days/8, so a cell with four neighbours
                // recovers fully in two days, and a cell with none never grows.
                cell.recovery=Math.Min(1f,cell.recovery+neighbors*days/8f);
                if(cell.recovery>=.99999f)done.Add(i);
            }
            // Removes back to front so the indices still waiting in done stay valid.
            for(int i=done.Count-1;i>=0;i--)
            {
                var c=cells[done[i]];cells.RemoveAt(done[i]);restored(c.x,c.y);
            }
        }
    }
}
