using System;
using System.Collections.Generic;
using UnityEngine;

namespace TopDownActionRPG.WorldMap
{
    /// <summary>
    /// The first world map generator (generator version 1): a seeded island of fractal noise,
    /// its drainage, lakes and rivers, the home site near the middle and three neighbours around
    /// it, joined by roads. The same seed always gives the same map.
    /// </summary>
    public static class WorldMapGenerator
    {
        const int W = WorldMapData.Width, H = WorldMapData.Height;

        public static WorldMapData Generate(int seed)
        {
            var map = new WorldMapData();
            var random = new System.Random(seed);
            Vector2 height = new Vector2(random.Next(10000), random.Next(10000)), wet = new Vector2(random.Next(10000), random.Next(10000));
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    // The map is 1.5 times wider than tall, so x is scaled to keep the noise square.
                    float u = x / (float)H, v = y / (float)H;
                    // Land rises towards the middle and sinks into sea at the edges: r is 0 at the
                    // centre and 1 at the corners.
                    float dx = x / (W - 1f) * 2f - 1f, dy = y / (H - 1f) * 2f - 1f;
                    float r = Mathf.Sqrt((dx * dx + dy * dy) * .5f);
                    int i = y * W + x;
                    map.elevation[i] = Fractal(u * 4f + height.x, v * 4f + height.y) * .6f + .3f - r * r * .5f;
                    map.moisture[i] = Fractal(u * 3f + wet.x, v * 3f + wet.y);
                }
            Drain(map);
            PlaceSites(map, random);
            map.roads = new RegionalRoadNetwork(map);
            return map;
        }

        /// <summary>Four octaves of Perlin noise, about 0 to 1.</summary>
        static float Fractal(float x, float y)
        {
            float sum = 0f, amplitude = 1f, total = 0f;
            for (int octave = 0; octave < 4; octave++, x *= 2f, y *= 2f, amplitude *= .5f)
            {
                sum += Mathf.PerlinNoise(x, y) * amplitude;
                total += amplitude;
            }
            return sum / total;
        }

        /// <summary>
        /// Floods the land upward from the sea and the map border, lowest cell first. A cell's
        /// drainage is the lowest water level that can leave it, so a hollow fills to its rim and
        /// becomes a lake. Each land cell drains into the cell it was reached from; flow is the
        /// rain of every cell upstream, wetter land giving more.
        /// </summary>
        static void Drain(WorldMapData map)
        {
            var queue = new PriorityQueue<int, float>();
            var order = new List<int>(W * H);
            var reached = new bool[W * H];
            for (int i = 0; i < W * H; i++)
            {
                map.downstream[i] = -1;
                int x = i % W, y = i / W;
                if (map.elevation[i] > WorldMapData.SeaLevel && x > 0 && y > 0 && x < W - 1 && y < H - 1) continue;
                reached[i] = true; map.drainage[i] = map.elevation[i]; queue.Enqueue(i, map.elevation[i]);
            }
            int[] steps = { 1, -1, W, -W };
            while (queue.TryDequeue(out int cell, out float level))
            {
                order.Add(cell);
                foreach (int step in steps)
                {
                    int next = cell + step;
                    if (next < 0 || next >= W * H || reached[next] || Mathf.Abs(next % W - cell % W) > 1) continue;
                    reached[next] = true;
                    map.drainage[next] = Mathf.Max(map.elevation[next], level);
                    if (map.elevation[next] > WorldMapData.SeaLevel) map.downstream[next] = cell;
                    queue.Enqueue(next, map.drainage[next]);
                }
            }
            // Every cell comes after the one it drains into, so the reverse order carries flow down.
            for (int k = order.Count - 1; k >= 0; k--)
            {
                int cell = order[k];
                if (map.elevation[cell] <= WorldMapData.SeaLevel) continue;
                map.flow[cell] += .25f + map.moisture[cell] * .5f;
                if (map.downstream[cell] >= 0) map.flow[map.downstream[cell]] += map.flow[cell];
            }
        }

        /// <summary>
        /// Home is the dry land cell nearest the middle; each neighbour is the dry land cell
        /// nearest a point a quarter of the map away from home, a third of a turn apart.
        /// </summary>
        static void PlaceSites(WorldMapData map, System.Random random)
        {
            map.sites[0] = Nearest(map, new Vector2(.5f, .5f));
            float turn = (float)random.NextDouble() * Mathf.PI * 2f;
            for (int site = 1; site < map.sites.Length; site++)
            {
                float angle = turn + (site - 1) * Mathf.PI * 2f / 3f;
                // UV is stretched 1.5 times along x, so the offset is narrowed to stay round.
                Vector2 target = map.sites[0] + new Vector2(Mathf.Cos(angle) / 1.5f, Mathf.Sin(angle)) * .28f;
                map.sites[site] = Nearest(map, new Vector2(Mathf.Clamp(target.x, .05f, .95f), Mathf.Clamp(target.y, .05f, .95f)));
            }
        }

        static Vector2 Nearest(WorldMapData map, Vector2 target)
        {
            int best = RegionalRoadNetwork.Cell(target);
            float least = float.MaxValue;
            for (int i = 0; i < W * H; i++)
            {
                if (map.elevation[i] <= WorldMapData.SeaLevel || map.IsLake(i) || map.IsRiver(i)) continue;
                float d = (RegionalRoadNetwork.Point(i) - target).sqrMagnitude;
                if (d < least) { least = d; best = i; }
            }
            return RegionalRoadNetwork.Point(best);
        }

        /// <summary>One pixel per cell: sea by depth, lakes, rivers, land by height and moisture, roads.</summary>
        public static Texture2D Render(WorldMapData map)
        {
            var pixels = new Color[W * H];
            Color deep = new Color(.10f, .22f, .36f), shallow = new Color(.22f, .42f, .55f), water = new Color(.28f, .50f, .66f);
            Color dry = new Color(.62f, .58f, .40f), green = new Color(.30f, .50f, .26f), peak = new Color(.55f, .52f, .48f);
            for (int i = 0; i < W * H; i++)
            {
                float e = map.elevation[i];
                pixels[i] = e <= WorldMapData.SeaLevel ? Color.Lerp(deep, shallow, Mathf.InverseLerp(.1f, WorldMapData.SeaLevel, e))
                    : map.IsLake(i) || map.IsRiver(i) ? water
                    : Color.Lerp(Color.Lerp(dry, green, map.moisture[i]), peak, Mathf.InverseLerp(.6f, .85f, e));
                if (map.roads != null && map.roads.roads.Contains(i)) pixels[i] = map.roads.bridges.Contains(i) ? new Color(.45f, .33f, .20f) : new Color(.72f, .60f, .42f);
            }
            var texture = new Texture2D(W, H, TextureFormat.RGBA32, false) { name = "World relief", filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Clamp };
            texture.SetPixels(pixels);
            texture.Apply(false, false);
            return texture;
        }
    }
}
