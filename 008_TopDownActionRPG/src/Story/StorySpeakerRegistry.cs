/*
 * Static lookup from story speaker ids to scene transforms, used to find speakers and their
 * portrait sprites. Registered entries win. Two ids, "brandt" and "founder_militia", otherwise
 * fall back to searching the scene for the matching village resident or soldier proxy.
 * ResolveCurrentSprite builds on Resolve and returns the portrait of the first animator it finds,
 * or a plain sprite.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace TopDownActionRPG.Story
{
    public static class StorySpeakerRegistry
    {
        /// <summary>
        /// Keys are compared ordinally, so ids are case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Transform> Registered = new Dictionary<string, Transform>(StringComparer.Ordinal);

        /// <summary>
        /// Clears the static dictionary at subsystem registration, so entries do not carry over
        /// between play sessions when domain reload is skipped.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            Registered.Clear();
        }

        public static void Register(string speakerId, Transform actor)
        {
            if (!string.IsNullOrWhiteSpace(speakerId) && actor != null)
            {
                // Registering an id again replaces the earlier transform. Blank ids and null
                // actors are ignored.
                Registered[speakerId] = actor;
            }
        }

        public static void Unregister(string speakerId, Transform actor)
        {
            // Removes the entry only if it still points to this actor, so an old actor
            // unregistering cannot remove a newer registration under the same id.
            if (!string.IsNullOrWhiteSpace(speakerId) && Registered.TryGetValue(speakerId, out Transform current) && current == actor)
            {
                Registered.Remove(speakerId);
            }
        }

        public static Transform Resolve(string speakerId)
        {
            if (string.IsNullOrWhiteSpace(speakerId))
            {
                return null;
            }

            // A destroyed transform compares equal to null in Unity, so a stale entry falls
            // through to the fallbacks below.
            if (Registered.TryGetValue(speakerId, out Transform transform) && transform != null)
            {
                return transform;
            }

            if (string.Equals(speakerId, "brandt", StringComparison.Ordinal))
            {
                // Finds the resident whose id matches the one recorded in the story state.
                string residentId = Campaign.CampaignSession.Story.brandtResidentId;
                Settlement.VillageResident2D resident = UnityEngine.Object.FindObjectsByType<Settlement.VillageResident2D>()
                    .FirstOrDefault(resident => resident != null && string.Equals(resident.ResidentId, residentId, StringComparison.Ordinal));
                return resident == null ? null : resident.transform;
            }

            if (string.Equals(speakerId, "founder_militia", StringComparison.Ordinal))
            {
                // The founder is taken to be the first non-null unit in the roster. If there is
                // none, no proxy matches and null is returned.
                Campaign.CampaignUnitState founder = Campaign.CampaignSession.Roster.FirstOrDefault(unit => unit != null);
                Settlement.VillageSoldierProxy2D proxy = UnityEngine.Object.FindObjectsByType<Settlement.VillageSoldierProxy2D>()
                    .FirstOrDefault(proxy => proxy != null && founder != null && string.Equals(proxy.UnitId, founder.unitId, StringComparison.Ordinal));
                return proxy == null ? null : proxy.transform;
            }

            return null;
        }

        public static Sprite ResolveCurrentSprite(string speakerId)
        {
            Transform transform = Resolve(speakerId);
            if (transform == null)
            {
                return null;
            }
            // Searches inactive children too. Order of preference: a villager animator's portrait,
            // then a combat animator's portrait, then any sprite renderer's current sprite.
            Settlement.VillagerSpriteAnimator2D villager = transform.GetComponentInChildren<Settlement.VillagerSpriteAnimator2D>(true);
            if (villager != null)
            {
                return villager.PortraitSprite;
            }
            Combat.CombatSpriteAnimator2D combat = transform.GetComponentInChildren<Combat.CombatSpriteAnimator2D>(true);
            if (combat != null)
            {
                return combat.PortraitSprite;
            }
            return transform.GetComponentInChildren<SpriteRenderer>(true)?.sprite;
        }
    }
}
