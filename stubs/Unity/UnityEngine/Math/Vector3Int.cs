// Stand-in for Unity's Vector3Int: 3D integer vector (cell coordinates).
using System;

namespace UnityEngine
{
    public struct Vector3Int : IEquatable<Vector3Int>
    {
        /// <summary>
        /// The fields are internal here, whereas Unity exposes x, y and z publicly.
        /// </summary>
        internal int x;
        internal int y;
        internal int z;

        public Vector3Int(int x, int y, int z) { this.x = x; this.y = y; this.z = z; }

        public bool Equals(Vector3Int other) => x == other.x && y == other.y && z == other.z;
        public override bool Equals(object other) => other is Vector3Int v && Equals(v);
        public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 4) ^ (y.GetHashCode() >> 28) ^ (z.GetHashCode() >> 4) ^ (z.GetHashCode() << 28);
        public override string ToString() => "(" + x + ", " + y + ", " + z + ")";
    }
}
