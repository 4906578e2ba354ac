/*
 * Builds road cells on a 384x256 grid indexed y*W+x, plus a route from each gateway site 1-3 to
 * home site 0. The public constructor plans each route with Find, and the atlas constructor
 * rasterizes atlas roads and then runs a breadth-first search from home over road cells. Road
 * cells on rivers are recorded as bridges. Position interpolates along a route.
 */
using System; using System.Collections.Generic; using System.Linq; using TopDownActionRPG.Campaign; using UnityEngine;
namespace TopDownActionRPG.WorldMap {
/// <summary>Host-authored roads; most journeys use fixed house-to-home continuations.</summary>
public sealed class RegionalRoadNetwork {
 /// <summary>
 /// Index 0 of homeRoutes stays null, and entries 1-3 list cells from that gateway to home, ending
 /// at home.
 /// </summary>
 const int W=384,H=256; public readonly List<int>[] homeRoutes=new List<int>[4]; public readonly HashSet<int> roads=new(),bridges=new();
 public RegionalRoadNetwork(WorldMapData map){for(int i=1;i<4;i++){homeRoutes[i]=Find(map,Cell(map.sites[i]),Cell(map.sites[0]));foreach(int c in homeRoutes[i]){roads.Add(c);if(map.IsRiver(c))bridges.Add(c);}}}
 internal RegionalRoadNetwork(WorldMapData map,RegionalAtlas atlas){
  // Between consecutive tiles, each step moves one cell along x until the columns match, then
  // along y, so roads are unbroken four-connected lines.
  foreach(var r in atlas.roads){int c=Cell(atlas.Tile(r.tiles[0]));roads.Add(c);foreach(int t in r.tiles){int n=Cell(atlas.Tile(t));while(c!=n){c+=c%W!=n%W?Math.Sign(n%W-c%W):W*Math.Sign(n/W-c/W);roads.Add(c);if(map.IsRiver(c))bridges.Add(c);}}}
  int origin=Cell(map.sites[0]); var parent=new int[W*H]; Array.Fill(parent,-1); parent[origin]=origin;
  var queue=new Queue<int>(); queue.Enqueue(origin);
  // The Distance check rejects ±1 steps that would wrap from one row's edge to the next.
  var steps=new[]{1,-1,W,-W}; while(queue.Count>0){int a=queue.Dequeue();foreach(int s in steps){int b=a+s;if(b<0||b>=parent.Length||Distance(a,b)!=1||parent[b]>=0||!roads.Contains(b))continue;parent[b]=a;queue.Enqueue(b);}}
  for(int h=1;h<homeRoutes.Length;h++){int c=Cell(map.sites[h]);var route=homeRoutes[h]=new List<int>();if(parent[c]<0)throw new InvalidOperationException("Disconnected regional gateway: "+h);while(c!=origin){route.Add(c);c=parent[c];}route.Add(origin);}
 }
 /// <summary>
 /// Example: uv (0.5, 0.5) gives row 128 and column 192, so the cell is 128*384+192 = 49344. Values
 /// outside 0-1 are clamped to the border.
 /// </summary>
 public static int Cell(Vector2 uv)=>Mathf.Clamp((int)(uv.y*H),0,H-1)*W+Mathf.Clamp((int)(uv.x*W),0,W-1);
 public static Vector2 Point(int cell)=>new((cell%W+.5f)/W,(cell/W+.5f)/H);
 static bool Land(WorldMapData m,int i)=>m.elevation[i]>.38f&&!m.IsLake(i);
 static int Distance(int a,int b)=>Mathf.Abs(a%W-b%W)+Mathf.Abs(a/W-b/W);
 static List<int> Find(WorldMapData m,int start,int goal){float[] cost=new float[W*H];int[] prev=new int[W*H];Array.Fill(cost,float.PositiveInfinity);Array.Fill(prev,-1);var q=new SortedSet<(float s,int i)>();cost[start]=0;q.Add((Distance(start,goal),start));var dx=new[]{1,0,-1,0};var dy=new[]{0,1,0,-1};
  // Each direction takes only the first non-river land cell, leaping up to six river cells at an
  // extra cost of 12. The step cost adds length, 15 times elevation above .56, and 100 times the
  // elevation change. Stale queue entries are skipped.
  while(q.Count>0){var n=q.Min;q.Remove(n);int c=n.i;if(c==goal)break;if(n.s>cost[c]+Distance(c,goal)+.001f)continue;for(int d=0;d<4;d++)for(int k=1;k<=7;k++){int x=c%W+dx[d]*k,y=c/W+dy[d]*k;if(x<0||x>=W||y<0||y>=H)break;int g=y*W+x;if(!Land(m,g))break;if(m.IsRiver(g)&&g!=goal)continue;float next=cost[c]+k+Mathf.Max(0,m.elevation[g]-.56f)*15+Mathf.Abs(m.elevation[g]-m.elevation[c])*100+(k>1?12:0);if(next>=cost[g])break;cost[g]=next;prev[g]=c;q.Add((next+Distance(g,goal),g));break;}}
  // An unreachable goal gives an empty list. Leaps are expanded into single cells, so crossed
  // river cells end up in the path and become bridges.
  var path=new List<int>();if(start!=goal&&prev[goal]<0)return path;for(int c=goal;c!=start;){int p=prev[c],step=p%W==c%W?(p>c?W:-W):(p>c?1:-1);while(c!=p){path.Add(c);c+=step;}}path.Add(start);path.Reverse();return path;}
 /// <summary>
 /// Example: with 5 cells and progress .6, f = 2.4, which lerps 40% of the way from cell 2 to cell
 /// 3.
 /// </summary>
 public Vector2 Position(int site,float progress){var r=homeRoutes[site];if(r==null||r.Count==0)return Vector2.zero;float f=Mathf.Clamp01(progress)*(r.Count-1);int i=(int)f;return Vector2.Lerp(Point(r[i]),Point(r[Mathf.Min(i+1,r.Count-1)]),f-i);} }}
