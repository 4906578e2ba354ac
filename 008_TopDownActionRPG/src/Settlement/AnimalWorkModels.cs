/*
 * Defines animal activity states, a read-only view of an animal work interaction, and the internal
 * livestock coat and facing enums.
 */
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public enum AnimalActivity { Idle, Walk, Run, Graze, Alert, Rest, Hurt, Dead, Tended, Follow }

    public interface IAnimalWorkPresentation
    {
        string InteractionKind { get; }
        string TargetAnimalId { get; }
        Vector2? InteractionPosition { get; }
    }

    internal enum LivestockCoat { Adult, Young, FullWool }

    internal enum LivestockFacing { Right, Left, Front, Back }
}
