/*
 * Stores side-view sprite sets as an asset loaded from ResourcePath and gives each resident a
 * fixed appearance by hashing its ID. The same ID always maps to the same entry while the
 * appearance list stays unchanged.
 */
using System.Linq;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Prototypes.RigMotionLab;
using UnityEngine;
using VillagerLaborRole = TopDownActionRPG.Settlement.VillageLaborRole;

namespace TopDownActionRPG.Settlement
{
    [CreateAssetMenu(menuName = "Settlement/Side Rig Animation Library")]
    public sealed class SideRigAnimationLibrary : ScriptableObject
    {
        public const string ResourcePath = "Characters/SideRigAnimationLibrary";
        public SideRigAppearance[] appearances = System.Array.Empty<SideRigAppearance>();
        public float idleFps = 5f;
        public float walkFps = 12f;

        /// <summary>
        /// Picks a stable appearance from a hash of the resident ID.
        /// </summary>
        public SideRigAppearance ForResident(string id)
        {
            if (appearances == null || appearances.Length == 0) return null;
            // FNV-1a over the ID's UTF-16 characters; a null ID hashes like an empty one and keeps
            // the starting value.
            uint hash = 2166136261u;
            foreach (char character in id ?? string.Empty)
                hash = (hash ^ character) * 16777619u;
            // Appearances named with ", hair 3" are never assigned.
            var eligible = appearances.Where(appearance => appearance != null &&
                !(appearance.name ?? "").EndsWith(", hair 3", System.StringComparison.Ordinal)).ToArray();
            // The hash is reduced modulo the eligible count. For example, with 3 eligible entries
            // it picks index hash % 3.
            return eligible.Length == 0 ? null : eligible[hash % (uint)eligible.Length];
        }
    }

    /// <summary>Sprite sets for one side-rig appearance.</summary>
    [System.Serializable]
    public sealed class SideRigAppearance
    {
        /// <summary>
        /// Compared by ForResident against the excluded ", hair 3" suffix.
        /// </summary>
        public string name;
        public Sprite portrait;
        public Sprite[] idle;
        public Sprite[] walkSide, walkUp, walkDown;
        public Sprite[] carryIdle, carrySide, carryUp, carryDown;
        public VillagerWorkAnimation[] work;
    }
}
