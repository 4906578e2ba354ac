// Stand-in for Unity's Rect and RectInt: 2D rectangles by position and size.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    public struct Rect : IEquatable<Rect>
    {
        private float m_XMin, m_YMin, m_Width, m_Height;

        public Rect(float x, float y, float width, float height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }
        public Rect(Vector2 position, Vector2 size) : this(position.x, position.y, size.x, size.y) { }

        public static Rect MinMaxRect(float xmin, float ymin, float xmax, float ymax) => new Rect(xmin, ymin, xmax - xmin, ymax - ymin);

        public float x { get => m_XMin; set => m_XMin = value; }
        public float y { get => m_YMin; set => m_YMin = value; }
        public float width { get => m_Width; set => m_Width = value; }
        public float height { get => m_Height; set => m_Height = value; }
        public Vector2 position { get => new Vector2(m_XMin, m_YMin); set { m_XMin = value.x; m_YMin = value.y; } }
        public Vector2 size { get => new Vector2(m_Width, m_Height); set { m_Width = value.x; m_Height = value.y; } }

        public Vector2 center
        {
            get => new Vector2(x + m_Width / 2f, y + m_Height / 2f);
            set { m_XMin = value.x - m_Width / 2f; m_YMin = value.y - m_Height / 2f; }
        }

        /// <summary>
        /// Unity's Rect returns the stored x as xMin and x + width as xMax. These getters instead
        /// sort the two edges, so Rect(10, 0, -4, 2) gives xMin 6 and xMax 10 here but 10 and 6 in
        /// Unity. The yMin and yMax pair works the same way.
        /// </summary>
        public float xMin { get => Math.Min(m_XMin, m_XMin + m_Width); set { float old = xMax; m_XMin = value; m_Width = old - m_XMin; } }
        public float yMin { get => Math.Min(m_YMin, m_YMin + m_Height); set { float old = yMax; m_YMin = value; m_Height = old - m_YMin; } }
        public float xMax { get => Math.Max(m_XMin, m_XMin + m_Width); set => m_Width = value - m_XMin; }
        public float yMax { get => Math.Max(m_YMin, m_YMin + m_Height); set => m_Height = value - m_YMin; }
        public Vector2 min { get => new Vector2(xMin, yMin); set { xMin = value.x; yMin = value.y; } }
        public Vector2 max { get => new Vector2(xMax, yMax); set { xMax = value.x; yMax = value.y; } }

        /// <summary>
        /// Because the edges are sorted, a rect with negative width or height can still contain
        /// points here. Unity's Contains(point) tests the stored edges and returns false for such a
        /// rect unless allowInverse is passed.
        /// </summary>
        public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
        public bool Contains(Vector3 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;

        /// <summary>
        /// The sorted edges also apply here, so inverted rects can overlap, while Unity's
        /// one-argument Overlaps does not normalize them.
        /// </summary>
        public bool Overlaps(Rect other)
            => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;

        public static bool operator ==(Rect lhs, Rect rhs)
            => lhs.m_XMin == rhs.m_XMin && lhs.m_YMin == rhs.m_YMin && lhs.m_Width == rhs.m_Width && lhs.m_Height == rhs.m_Height;
        public static bool operator !=(Rect lhs, Rect rhs) => !(lhs == rhs);

        public bool Equals(Rect other) => this == other;
        public override bool Equals(object other) => other is Rect r && this == r;
        public override int GetHashCode() => m_XMin.GetHashCode() ^ (m_Width.GetHashCode() << 2) ^ (m_YMin.GetHashCode() >> 2) ^ (m_Height.GetHashCode() >> 1);
        public override string ToString()
            => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", m_XMin, m_YMin, m_Width, m_Height);
    }

    public struct RectInt : IEquatable<RectInt>
    {
        private int m_XMin, m_YMin, m_Width, m_Height;

        public RectInt(int xMin, int yMin, int width, int height) { m_XMin = xMin; m_YMin = yMin; m_Width = width; m_Height = height; }
        public RectInt(Vector2Int position, Vector2Int size) : this(position.x, position.y, size.x, size.y) { }

        public int x { get => m_XMin; set => m_XMin = value; }
        public int y { get => m_YMin; set => m_YMin = value; }
        public int width { get => m_Width; set => m_Width = value; }
        public int height { get => m_Height; set => m_Height = value; }
        public Vector2Int size { get => new Vector2Int(m_Width, m_Height); set { m_Width = value.x; m_Height = value.y; } }
        public Vector2 center => new Vector2(x + m_Width / 2f, y + m_Height / 2f);
        /// <summary>
        /// These four are internal and read-only here, whereas Unity's RectInt exposes xMin, yMin,
        /// xMax and yMax publicly with setters.
        /// </summary>
        internal int xMin => Math.Min(m_XMin, m_XMin + m_Width);
        internal int yMin => Math.Min(m_YMin, m_YMin + m_Height);
        internal int xMax => Math.Max(m_XMin, m_XMin + m_Width);
        internal int yMax => Math.Max(m_YMin, m_YMin + m_Height);

        public Vector2Int min
        {
            get => new Vector2Int(xMin, yMin);
            set { int oldX = xMax, oldY = yMax; m_XMin = value.x; m_YMin = value.y; m_Width = oldX - m_XMin; m_Height = oldY - m_YMin; }
        }

        public Vector2Int max
        {
            get => new Vector2Int(xMax, yMax);
            set { m_Width = value.x - m_XMin; m_Height = value.y - m_YMin; }
        }

        // Every cell inside, row by row from the minimum corner (x varies fastest), max exclusive.
        public IEnumerable<Vector2Int> allPositionsWithin
        {
            get
            {
                int x0 = xMin, x1 = xMax, y0 = yMin, y1 = yMax;
                for (int py = y0; py < y1; py++)
                    for (int px = x0; px < x1; px++)
                        yield return new Vector2Int(px, py);
            }
        }

        public bool Equals(RectInt other)
            => m_XMin == other.m_XMin && m_YMin == other.m_YMin && m_Width == other.m_Width && m_Height == other.m_Height;
        public override bool Equals(object other) => other is RectInt r && Equals(r);
        public override int GetHashCode() => m_XMin ^ (m_YMin << 8) ^ (m_Width << 16) ^ (m_Height << 24);
        public override string ToString() => "(x:" + x + ", y:" + y + ", width:" + width + ", height:" + height + ")";
    }
}
