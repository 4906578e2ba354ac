/*
 * Tracks berry-bush sprites, one huntable animal with at most one arrow in flight, and the
 * geometry and per-frame simulation for that arrow. Each arrow is stored inside its
 * HuntingAnimalState and stamped with the animal's generation, so Normalize drops an arrow that is
 * malformed or that belongs to another generation. Each tick, HuntingArrowFlight advances the
 * arrow by one step. It asks HuntingGeometry for the nearest wall, person and animal contact along
 * that step. On a contact it clears the arrow and passes the damage to the hunting ground that was
 * struck. Present then draws the sprite so its tip sits on the simulated position.
 */
using System;
using System.Collections.Generic;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Items;
using TopDownActionRPG.Presentation;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public static class ForageContent
    {
        public const string ItemId = "food_berries";
        public const string SourceId = "forage_berries";
        static Sprite[] sprites;
        public static ItemDefinition Item => ArtResources.Load<ItemDefinition>("Settlement/Forage/BerriesItem");
        public static Sprite Bush(bool depleted)
        {
            // The sprite array is loaded on first use and cached. An empty load result is retried
            // on the next call instead of being kept.
            if (sprites == null || sprites.Length == 0) sprites = ArtResources.LoadAll<Sprite>("Settlement/Forage/Berries");
            // A depleted bush uses the sprite named "Dormant" and any other bush uses "Mature".
            // The method returns null when the loaded set has no sprite with that name.
            foreach (var sprite in sprites) if (sprite.name == (depleted ? "Dormant" : "Mature")) return sprite;
            return null;
        }
    }

    [Serializable]
    public sealed class HuntingAnimalState
    {
        public float health = 100f;
        public bool initialized, dead, settled, spoiled, handlingStarted;
        public float shotCooldown;
        public int generation, shotSequence, deathDay, expiresOnDay;
        public string lastHit;
        public HuntingArrowState arrow;
        /// <summary>
        /// Repairs values after loading. Non-finite health becomes 100, and state that was never
        /// initialized also starts at 100. Health at or below zero forces dead, and dead forces
        /// health to exactly 0. For example, a saved health of -5 clamps to 0, which marks the
        /// animal dead.
        /// </summary>
        public void Normalize()
        {
            health = float.IsFinite(health) ? Mathf.Clamp(health, 0f, 100f) : 100f;
            if (!initialized) { initialized = true; health = 100f; }
            if (health <= 0f) dead = true;
            if (dead) health = 0f;
            shotCooldown = float.IsFinite(shotCooldown) ? Mathf.Clamp(shotCooldown, 0f, 3f) : 0f;
            generation = Math.Max(0, generation); shotSequence = Math.Max(0, shotSequence);
            deathDay = Math.Max(0, deathDay); expiresOnDay = Math.Max(0, expiresOnDay);
            // An arrow is kept only while it passes Valid and carries this animal's generation. An
            // arrow fired at an earlier generation is discarded.
            if (arrow != null && (!arrow.Valid || arrow.generation != generation)) arrow = null;
            // Saved damage is overwritten with the constant, so every hit deals 20. At full health
            // of 100, the fifth hit kills.
            if (arrow != null) arrow.damage = HuntingArrowState.HitDamage;
        }
    }

    [Serializable]
    public sealed class HuntingArrowState
    {
        public string id, shooterId;
        public int generation;
        public Vector2 position, direction, source;
        /// <summary>
        /// remaining is the distance in world units the arrow may still travel, and speed is in
        /// units per second. The defaults give 12 / 16 = 0.75 s of flight.
        /// </summary>
        public float remaining = 12f, speed = 16f, damage = HitDamage, spriteScale = 1f;
        public const float HitDamage = 20f;
        /// <summary>
        /// The direction must be unit length, with its squared length between 0.99 and 1.01. Every
        /// other field must be finite and inside its bounded range, otherwise Valid is false.
        /// </summary>
        public bool Valid => !string.IsNullOrEmpty(id)
            && float.IsFinite(position.x) && float.IsFinite(position.y)
            && float.IsFinite(direction.x) && float.IsFinite(direction.y)
            && direction.sqrMagnitude is > .99f and < 1.01f
            && float.IsFinite(remaining) && remaining > 0f && remaining <= 15f
            && float.IsFinite(speed) && speed > 0f && speed <= 40f
            && float.IsFinite(damage) && damage > 0f && damage <= 100f
            && float.IsFinite(spriteScale) && spriteScale > 0f && spriteScale <= 8f;
    }

    public static class HuntingGeometry
    {
        /// <summary>
        /// Linecast results go into this shared 64-entry buffer. WallContact treats a completely
        /// full buffer as a blocked path.
        /// </summary>
        static readonly RaycastHit2D[] hits = new RaycastHit2D[64];
        static readonly List<VillagerNavigationAgent2D> people = new List<VillagerNavigationAgent2D>();
        static Rect Body(Sprite sprite) => SpriteSilhouette2D.Bounds(sprite);
        /// <summary>
        /// Returns the world position of the centre of the sprite's silhouette bounds, mirroring
        /// its x when the sprite is flipped. Returns the zero vector when there is no sprite.
        /// </summary>
        public static Vector2 AimPoint(SpriteRenderer image)
        {
            if (image == null || image.sprite == null) return default;
            Vector2 local = Body(image.sprite).center;
            if (image.flipX) local.x = -local.x;
            return image.transform.TransformPoint(local);
        }
        /// <summary>
        /// Moves the segment into the sprite's local space and applies the flip. It then scales the
        /// segment so the silhouette rectangle maps onto a unit circle, which tests against the
        /// ellipse inscribed in that rectangle. contact is the fraction of the way from from to to.
        /// </summary>
        public static bool SweepBody(SpriteRenderer image, Vector2 from, Vector2 to, out float contact)
        {
            contact = 0f;
            if (image == null || image.sprite == null || !image.enabled) return false;
            Rect b = Body(image.sprite);
            Vector2 center = b.center, half = b.size * .5f;
            Vector2 s = image.transform.InverseTransformPoint(from), e = image.transform.InverseTransformPoint(to);
            if (image.flipX) { s.x = -s.x; e.x = -e.x; }
            s = (s - center) / half; e = (e - center) / half;
            return SweepUnitEllipse(s, e, out contact);
        }
        /// <summary>
        /// Solves |a + t·d|² = 1 and keeps the smaller root, which is the entry point. Example:
        /// a=(-2,0) and b=(0,0) give d=(2,0), A=4, B=-8, C=3 and poly=16, so t=(8-4)/8=0.5, the
        /// point (-1,0). A start point already inside the circle reports a hit at 0.
        /// </summary>
        static bool SweepUnitEllipse(Vector2 a, Vector2 b, out float contact)
        {
            contact = 0f;
            if (a.sqrMagnitude <= 1f) return true;
            Vector2 d = b - a;
            float A = d.sqrMagnitude, B = 2f * Vector2.Dot(a, d), C = a.sqrMagnitude - 1f;
            float poly = B * B - 4f * A * C;
            // A segment of near-zero length that starts outside the circle cannot enter it. A
            // negative discriminant means the line misses the circle.
            if (A < 1e-6f || poly < 0f) return false;
            float t = (-B - Mathf.Sqrt(poly)) / (2f * A);
            // An entry before the start or after the end of this segment is not a hit.
            if (t < 0f || t > 1f) return false;
            contact = t;
            return true;
        }
        /// <summary>
        /// Returns the segment fraction of the nearest blocking collider, or 2 when the path is
        /// clear. Trigger colliders are excluded. Animals, villagers, ground item piles and
        /// colliders on non-static rigidbodies are also skipped. Callers compare the result with 1
        /// to decide whether a wall lies on the segment.
        /// </summary>
        public static float WallContact(Vector2 from, Vector2 to)
        {
            var filter = new ContactFilter2D { useTriggers = false };
            int count = Physics2D.Linecast(from, to, filter, hits);
            float nearest = 2f;
            for (int i = 0; i < count; i++)
            {
                var other = hits[i].collider;
                if (other == null || other.GetComponentInParent<AnimalBody2D>() || other.GetComponentInParent<VillagerNavigationAgent2D>() || other.GetComponentInParent<GroundItemPile2D>()) continue;
                if (other.attachedRigidbody != null && other.attachedRigidbody.bodyType != RigidbodyType2D.Static) continue;
                nearest = Mathf.Min(nearest, hits[i].fraction);
            }
            // When the buffer fills, hits beyond 64 are unknown, so the path is reported as
            // blocked at 0.
            return count == hits.Length ? 0f : nearest;
        }
        /// <summary>
        /// Looks up villagers inside a circle that covers the segment plus one unit, ignoring the
        /// shooter's own resident id. Each villager is modelled as an ellipse 0.26 wide and 0.5
        /// tall, centred 0.45 above the feet. contact keeps the smallest entry fraction and stays
        /// at 2 when nobody is crossed.
        /// </summary>
        public static bool HumanBetween(Vector2 from, Vector2 to, string shooter, out float contact)
        {
            contact = 2f;
            VillagerSpatialIndex2D.Query((from + to) * .5f, Vector2.Distance(from, to) * .5f + 1f, people);
            foreach (var person in people)
            {
                if (!string.IsNullOrEmpty(shooter) && person.GetComponent<VillageResident2D>()?.ResidentId == shooter) continue;
                Vector2 center = (Vector2)person.transform.position + Vector2.up * .45f;
                Vector2 radius = new Vector2(.26f, .50f);
                if (SweepUnitEllipse((from - center) / radius, (to - center) / radius, out float t)) contact = Mathf.Min(contact, t);
            }
            return contact <= 1f;
        }
    }

    /// <summary>
    /// Belongs to one hunting ground and moves that ground's arrow. The arrow may strike the animal
    /// of any hunting ground nearby.
    /// </summary>
    sealed class HuntingArrowFlight
    {
        readonly HuntingGround2D owner;
        readonly AnimalSimulation2D world;
        readonly List<AnimalAgent> targets = new List<AnimalAgent>();
        SpriteRenderer image;
        public HuntingArrowFlight(HuntingGround2D owner, AnimalSimulation2D world) { this.owner = owner; this.world = world; }
        public void Tick(float dt)
        {
            var arrow = owner.State.quarry.arrow; if (arrow == null || dt <= 0f) return;
            if (!arrow.Valid || arrow.generation != owner.State.quarry.generation) { owner.State.quarry.arrow = null; return; }
            // The step is the smaller of the remaining range and speed × dt. For example, speed 16
            // and dt 0.05 give 0.8 units, but with only 0.3 remaining the step is 0.3.
            Vector2 from = arrow.position, to = from + arrow.direction * Mathf.Min(arrow.remaining, arrow.speed * dt);
            float best = HuntingGeometry.WallContact(from, to);
            HuntingGround2D hit = null;
            if (HuntingGeometry.HumanBetween(from, to, arrow.shooterId, out float human)) best = Mathf.Min(best, human);
            // The search radius is half the step plus 2.5 units, so animals whose bodies extend
            // past the segment's midpoint circle are still checked.
            world.Neighbors((from + to) * .5f, Vector2.Distance(from, to) * .5f + 2.5f, targets);
            foreach (var target in targets)
            {
                if (!(target.Owner is HuntingGround2D other) || !other.IsAlive) continue;
                // Only a strictly nearer animal contact replaces best. When an animal ties with a
                // wall or a person, the wall or person stops the arrow and no damage is dealt.
                if (HuntingGeometry.SweepBody(other.Visual.Image, from, to, out float contact) && contact < best)
                { best = contact; hit = other; }
            }
            // Any contact within the step consumes the arrow. Damage is passed only when the
            // nearest contact is an animal, using that animal's current generation.
            if (best <= 1f) { owner.State.quarry.arrow = null; hit?.ReceiveArrow(arrow.id, hit.State.quarry.generation, arrow.damage, arrow.source); return; }
            arrow.remaining -= Vector2.Distance(from, to); arrow.position = to;
            // The arrow expires once its remaining range is used up, without hitting anything.
            if (arrow.remaining <= .001f) owner.State.quarry.arrow = null;
        }
        /// <summary>
        /// Creates the sprite renderer the first time an arrow exists, as a child of the owner, and
        /// reuses it afterwards. The renderer is hidden whenever there is no arrow.
        /// </summary>
        public void Present()
        {
            var arrow = owner.State.quarry.arrow;
            if (image == null && arrow != null)
            {
                image = new GameObject("Hunting arrow tip sweep").AddComponent<SpriteRenderer>();
                image.transform.SetParent(owner.transform, false);
                image.sprite = ArtResources.Load<HuntingToolVisuals>("Characters/HuntingTools")?.arrow;
            }
            if (image == null) return;
            image.enabled = arrow != null; if (arrow == null) return;
            float scale = arrow.spriteScale;
            Vector2 tipOffset = image.sprite != null
                ? SpriteSilhouette2D.RightTip(image.sprite) * scale
                : Vector2.zero;
            Quaternion rotation = Quaternion.Euler(0, 0, Mathf.Atan2(arrow.direction.y, arrow.direction.x) * Mathf.Rad2Deg);
            // The simulation tracks the arrow tip. The sprite is therefore shifted back by its
            // scaled, rotated right-tip offset so that the drawn tip lands on arrow.position.
            image.transform.position = arrow.position - (Vector2)(rotation * tipOffset);
            image.transform.rotation = rotation; image.transform.localScale = Vector3.one * scale;
            // Lower positions draw in front. For example, y = 0.5 gives order 505 and y = 1.5
            // gives 495.
            image.sortingOrder = 505 - Mathf.RoundToInt((arrow.position.y - .5f) * 10f);
        }
        public void Dispose() { if (image != null) UnityEngine.Object.Destroy(image.gameObject); }
    }
}
