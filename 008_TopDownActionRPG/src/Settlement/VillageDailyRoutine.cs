/*
 * Derives each resident's bedtime and wake minute from a stable hash of their identity, and finds
 * a home's door position.
 */
using UnityEngine;

namespace TopDownActionRPG.Settlement {
public static class VillageDailyRoutine {
    /// <summary>
    /// 32-bit FNV-1a over the identity; a null resident hashes fixed text instead.
    /// </summary>
    static uint Hash(VillageResident2D resident) { uint h=2166136261; string text=resident!=null?resident.EnsureIdentity():"resident"; for(int i=0;i<text.Length;i++)h=(h^text[i])*16777619u; return h; }
    /// <summary>
    /// Minutes 1200 to 1320.
    /// </summary>
    public static int Bedtime(VillageResident2D resident)=>1200+(int)(Hash(resident)%121);
    public static int Bedtime(VillageResident2D resident,int day)
    {
        string identity = resident!=null ? resident.EnsureIdentity() : "resident";
        // On days when this hash ends in 0, bedtime moves earlier, to 1155 to 1200.
        return HouseholdLunch.Hash(identity,day,7)%10==0
            ? 1155+(int)(HouseholdLunch.Hash(identity,day,3)%46)
            : Bedtime(resident);
    }
    /// <summary>
    /// Uses bits above the low eight, giving minutes 390 to 450.
    /// </summary>
    public static int WakeTime(VillageResident2D resident)=>390+(int)((Hash(resident)>>8)%61);
    /// <summary>
    /// The OR lets the night wrap past midnight; a null clock means awake.
    /// </summary>
    public static bool IsSleepingTime(SettlementClock2D clock,VillageResident2D resident)=>clock!=null&&(clock.MinuteOfDay>=Bedtime(resident,clock.CurrentDay)||clock.MinuteOfDay<WakeTime(resident));
    public static Vector2 Door(PlacedBuilding2D home)
    {
        var housing = home.GetComponent<Presentation.HousingAppearance2D>();
        // Otherwise the door is half the footprint depth plus 0.85 below the center, in the
        // building's rotated frame.
        return housing != null
            ? housing.Doorway
            : (Vector2)home.transform.position
              + (Vector2)(home.transform.rotation * (Vector3.down * (home.Definition.Footprint.y * 0.5f + 0.85f)));
    }
}
}
