/*
 * Holds the art and tuning for the realtime human rig and builds runtime sprite sets from it on
 * demand. Adult and child sprite sets are created lazily and reference-counted: each
 * AcquireSprites call increments the matching owner count and each ReleaseSprites call decrements
 * it. A set is disposed when its count reaches zero, and releasing the last adult owner also
 * destroys the cached weapon sprites. Weapon sprites are built from the textures on first use and
 * cached in a non-serialized array. The appearance helpers pick equipment overrides and derive a
 * stable hairstyle from an identity string with an FNV-1a hash.
 */
using System;
using TopDownActionRPG.Prototypes.RigMotionLab;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    /// <summary>AssetDatabase-editable art for the realtime human rig.</summary>
    [CreateAssetMenu(menuName = "Settlement/Realtime Rig Visuals")]
    public sealed class RealtimeRigVisuals : ScriptableObject
    {
        /// <summary>Stable address used by spawned gameplay humans.</summary>
        public const string ResourcePath = "Characters/RealtimeRigVisuals";
        public Texture2D body;
        public Texture2D tools;
        public Texture2D sword;
        public Texture2D spear;
        public Texture2D battleAxe;
        public Texture2D[] shields;
        public Sprite issuedShield;
        public Texture2D[] clothing;
        public Texture2D[] hair;
        /// <summary>Unity.2DHumanoids child body atlas; null uses the proportional child adapter.</summary>
        public Texture2D childBody;
        public Texture2D[] childClothing;
        public Texture2D[] childHair;
        /// <summary>
        /// Modulus for NaturalHairFor. Values below 1 are treated as 1, which gives hairstyle 0.
        /// </summary>
        public int hairstyleCount = 2;
        /// <summary>
        /// A value of -1 means no override. ResolveAppearance uses armorIndex and helmetIndex only
        /// when they are 0 or more.
        /// </summary>
        public int farmerHatIndex = -1;
        public int leatherArmorIndex = 8;
        public int armorIndex = -1, helmetIndex = -1;
        /// <summary>Single shared world scale for every reference world; references retain the display scale.</summary>
        public float worldScale = 1.5f;
        [Range(0.1f, 1f)] public float walkingSpeedMultiplier = 0.4f;
        [Range(0.5f, 1f)] public float carryingSpeedMultiplier = 0.75f;
        public Material material;
        /// <summary>
        /// Runtime caches with owner counts. Each acquire must be paired with a release that uses
        /// the same child flag.
        /// </summary>
        private RigLabSprites sprites;
        private int owners;
        private RigLabSprites childSprites;
        private int childOwners;
        /// <summary>
        /// NonSerialized keeps generated sprites out of the asset. The array is rebuilt when it is
        /// missing or does not hold five entries.
        /// </summary>
        [NonSerialized] private Sprite[] weapons;
        public bool HasChildArt => childBody != null && childClothing?.Length > 0 && childHair?.Length > 0;
        public Sprite Weapon(int index)
        {
            // Pixel pivots are divided by 32 to give Unity's normalized pivot, so (10.5, 15.5)
            // becomes about (0.33, 0.48). Sprites use 24 pixels per unit, and a missing texture
            // gives a null sprite.
            Sprite Make(Texture2D image, Vector2 pivot)
                => image == null ? null : Sprite.Create(image, new Rect(0, 0, image.width, image.height), pivot / 32f, 24f);
            if (weapons == null || weapons.Length != 5)
                weapons = new[] { Make(sword, new Vector2(10.5f, 15.5f)), Make(spear, new Vector2(11.5f, 15.5f)),
                    Make(shields?.Length > 0 ? shields[0] : null, new Vector2(15.5f, 15.5f)), Make(shields?.Length > 1 ? shields[1] : null, new Vector2(15.5f, 15.5f)), Make(battleAxe, new Vector2(11f, 16f)) };
            // Slot order is sword, spear, first shield, second shield, battle axe. Out-of-range
            // indices clamp, so -1 gives the sword and 9 gives the battle axe.
            return weapons[Mathf.Clamp(index, 0, weapons.Length - 1)];
        }
        public RigLabSprites CreateSprites()
            => new RigLabSprites(body, clothing, hair, tools, material, hairstyleCount, 16, 1f);
        public RigLabSprites AcquireSprites(bool child = false)
        {
            if (!child)
            {
                // The adult set is created only for the first owner; later owners share it.
                sprites ??= CreateSprites();
                owners++;
                return sprites;
            }
            childSprites ??= RigChildProfile.CreateSprites(childBody, childClothing, childHair, tools, material);
            childOwners++;
            return childSprites;
        }
        public void ReleaseSprites(bool child = false)
        {
            if (child)
            {
                // Releases made when there are no owners are ignored, so the count never goes
                // negative.
                if (childOwners > 0 && --childOwners == 0) { childSprites.Dispose(); childSprites = null; }
                return;
            }
            if (owners > 0 && --owners == 0)
            {
                sprites.Dispose(); sprites = null;
                // Weapon sprites follow the adult owner count. Unity's bool conversion skips null
                // or already destroyed sprites.
                foreach (Sprite s in weapons ?? Array.Empty<Sprite>()) if (s) Destroy(s);
                weapons = null;
            }
        }
        /// <summary>Combat equipment is an independent slot and replaces the civilian look while worn.</summary>
        public (int outfit, int headwear) ResolveAppearance(int civilianOutfit, int civilianHeadwear, bool hasArmor = false, bool hasHelmet = false)
            => (hasArmor && armorIndex >= 0 ? armorIndex : civilianOutfit, hasHelmet && helmetIndex >= 0 ? helmetIndex : civilianHeadwear);
        /// <summary>
        /// With hairstyleCount 2, an even hash maps to style 0 and an odd hash to style 1. Because
        /// the hash is deterministic, the same identity gets the same hair in every session.
        /// </summary>
        public int NaturalHairFor(string identity)
            => (int)(IdentityHash(identity) % (uint)Mathf.Max(1, hairstyleCount));
        /// <summary>FNV-1a is stable across Unity and .NET; string.GetHashCode is not a save contract.</summary>
        public static uint IdentityHash(string identity)
        {
            const uint offset = 2166136261, prime = 16777619;
            uint hash = offset;
            // A null identity hashes like an empty string and returns the offset basis unchanged.
            string value = identity ?? "";
            // unchecked lets the multiply wrap modulo 2^32, as FNV-1a requires, even if the
            // project enables overflow checking.
            for (int i = 0; i < value.Length; i++) unchecked { hash = (hash ^ value[i]) * prime; }
            return hash;
        }
    }
}
