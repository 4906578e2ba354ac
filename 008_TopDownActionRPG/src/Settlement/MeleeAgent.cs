using System.Collections.Generic;
using TopDownActionRPG.Combat;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public sealed class MeleeAgent
    {
        public SettlementMeleeParticipant State;
        public RigidMeleeUnit2D Fighter;
        public VillagerNavigationAgent2D Navigation;
        public MeleePositionAssignment Position { get; internal set; }
        public Vector2 Slot => Position.Point;
        /// <summary>
        /// HasSlot and Waiting are exclusive, both read from Position.Kind.
        /// </summary>
        public bool HasSlot => Position.Kind == MeleePositionKind.Contact;
        public bool Waiting => Position.Kind == MeleePositionKind.Waiting;
        public bool Blocked { get; internal set; }
        public float Stalled { get; internal set; }
        public int Ordinal;
        internal float NextTargetDecision;
        internal float TargetLockUntil;
        internal MeleeTargetScope TargetScope;
        internal bool FollowingPath;
        /// <summary>
        /// Starts at infinity, so any measured distance is smaller.
        /// </summary>
        internal float BestDestinationDistance = float.PositiveInfinity;
        internal Vector2 PreviousPosition;
        internal float ProgressSampleAt;
        internal int PassingSide = -1;
        internal float PassingUntil;
        internal float DestinationProgressAt;
        internal List<Vector2> Detour;
    }
}
