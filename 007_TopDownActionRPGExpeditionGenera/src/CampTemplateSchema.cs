/*
 * Declares five enumerations naming camp archetypes, zone kinds, approach sides, opening kinds and
 * marker kinds.
 */
namespace TopDownActionRPG.Expedition.Generation
{
    /// <summary>
    /// Members in each enum take implicit integer values from zero in declaration order, so
    /// reordering or inserting members changes their numeric values.
    /// </summary>
    public enum CampArchetype
    {
        OpenOutpost,
        Stockade,
        FortifiedHold
    }

    public enum CampZoneKind
    {
        Entry,
        CentralPlaza,
        LeaderWard,
        Storage,
        Tents,
        GuardPost
    }

    public enum ApproachSide
    {
        Left,
        Right,
        Top,
        Bottom
    }

    public enum OpeningKind
    {
        MainGate,
        UnfencedGap,
        InnerGate
    }

    public enum MarkerKind
    {
        PlayerEntry,
        Guard,
        Patrol,
        Idle,
        Leader,
        Campfire,
        Supplies,
        Tent,
        LeaderRetainer
    }
}
