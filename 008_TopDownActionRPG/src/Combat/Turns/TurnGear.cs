using System.Collections.Generic;

namespace TopDownActionRPG.Combat.Turns
{
    /// <summary>
    /// A weapon or shield on the turn grid. Reach and handedness follow the kind: spears strike two
    /// cells ahead, and great swords, axes and spears leave no hand for a shield.
    /// </summary>
    public sealed class TurnGear
    {
        /// <summary>
        /// The last four figures are a shield's blocks: frontal, while guarding, from the side and
        /// from behind; weapons pass 0. The grid rules credit only the frontal block, plus their own
        /// fixed guard bonus, so only Block is kept and the presets give only that one.
        /// </summary>
        public TurnGear(string id, string name, GearKind kind, int damage, int speed,
                        int block, int guardBlock, int sideBlock, int rearBlock)
        {
            Id = id;
            Name = name;
            Kind = kind;
            Damage = damage;
            Speed = speed;
            Block = block;
        }

        public string Id { get; }
        public string Name { get; }
        public GearKind Kind { get; }
        public int Damage { get; }
        /// <summary>Initiative it gives its bearer; higher acts first.</summary>
        public int Speed { get; }
        public int Block { get; }
        public bool TwoHanded => Kind == GearKind.GreatSword || Kind == GearKind.Axe || Kind == GearKind.Spear;
        /// <summary>Only great swords sweep, matching the two-hand sweep pose.</summary>
        public bool CanSweep => Kind == GearKind.GreatSword;
    }

    /// <summary>
    /// The gear presets, by the art keys of CampaignEquipmentService.WeaponArtKey and the two shield
    /// shapes. Broad, hooked and narrow-great blades differ from their base preset in damage, which
    /// SettlementTurnBattle adds to a fighter's own damage.
    /// </summary>
    public static class TurnArmory
    {
        private static readonly Dictionary<string, TurnGear> Presets = new Dictionary<string, TurnGear>
        {
            ["sword_narrow"] = new TurnGear("sword_narrow", "Narrow sword", GearKind.Sword, 12, 3, 0, 0, 0, 0),
            ["sword_broad"] = new TurnGear("sword_broad", "Broad sword", GearKind.Sword, 14, 2, 0, 0, 0, 0),
            ["great_narrow"] = new TurnGear("great_narrow", "Narrow greatsword", GearKind.GreatSword, 16, 2, 0, 0, 0, 0),
            ["great_broad"] = new TurnGear("great_broad", "Broad greatsword", GearKind.GreatSword, 18, 1, 0, 0, 0, 0),
            ["axe_hook"] = new TurnGear("axe_hook", "Hook axe", GearKind.Axe, 13, 2, 0, 0, 0, 0),
            ["axe_broad"] = new TurnGear("axe_broad", "Battle axe", GearKind.Axe, 15, 1, 0, 0, 0, 0),
            ["spear"] = new TurnGear("spear", "Spear", GearKind.Spear, 12, 2, 0, 0, 0, 0),
            ["spear_fine"] = new TurnGear("spear_fine", "Fine spear", GearKind.Spear, 14, 2, 0, 0, 0, 0),
            ["shield_round"] = new TurnGear("shield_round", "Round shield", GearKind.Shield, 0, 0, 3, 0, 0, 0),
            ["shield_square"] = new TurnGear("shield_square", "Square shield", GearKind.Shield, 0, -1, 4, 0, 0, 0),
        };

        /// <summary>
        /// Throws KeyNotFoundException for an id that is not a preset.
        /// </summary>
        public static TurnGear Get(string id) => Presets[id];
    }
}
