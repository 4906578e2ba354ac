/*
 * Defines command book page IDs, faction attitudes and tooltip kinds.
 */
namespace TopDownActionRPG.Settlement
{
    public enum CommandBookPageId
    {
        Overview,
        Company,
        Village,
        /// <summary>
        /// Stores is 99 and Records resets the count to 3, so GameSave is 4, Settings 5, and
        /// Overview through Village 0 to 2.
        /// </summary>
        Stores = 99,
        Records = 3,
        GameSave,
        Settings
    }
    public enum FactionAttitude { Neutral, Friendly, Hostile }

    public enum CommandBookTooltipKind
    {
        Date,
        Population,
        IdleLabor,
        CompanySummary,
        WoundedSummary,
        Food,
        Siege,
        Item,
        ExpeditionSquad,
        ReserveSquad,
        ExpeditionMember,
        ReserveMember,
        Enlistment,
        Promotion,
        LaborRole,
        LaborSummary,
        VillagerRecruitment
    }
}
