/*
 * Enumerates the activities a rig can play in the motion lab prototype, covering farm, craft,
 * household, armour, bow and livestock work.
 */
namespace TopDownActionRPG.Prototypes.RigMotionLab
{
    public enum RigActivity
    {
        /// <summary>
        /// None is value 0, so an unset field of this type reads as None.
        /// </summary>
        None,
        Carry,
        Till,
        Sow,
        Water,
        Harvest,
        Chop,
        PlantTree,
        Mine,
        Smelt,
        Forge,
        Build,
        Haul,
        Research,
        Cook,
        Saw,
        TendLivestock,
        Sew,
        MakeFurniture,
        Gather,
        Compost,
        Fertilize,
        Eat,
        PickUp,
        PutDown,
        OfferMeal,
        CollectDish,
        Relax,
        BurnCharcoal,
        Release,
        EquipHelmet,
        EquipArmor,
        RemoveHelmet,
        RemoveArmor,
        DrawEquipment,
        DrawBow,
        AimBow,
        ReleaseBow,
        Shear,
        Milk,
        CollectEggs,
        FeedAnimal,
        ButcherAnimal
    }
}
