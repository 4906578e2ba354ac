/*
 * Fills the settlement briefing screen from campaign session data. The presenter walks the roster
 * in order and hands each unit, its archetype definition and its expedition flag to the card at
 * the same index. It then writes a squad readiness summary and a roster composition summary. Each
 * card builds its own localized label and crops a square from the unit's portrait into a RawImage.
 * The presenter redraws when it is enabled, when the session or the language changes, and when
 * Configure replaces its cards and labels.
 */
using System;
using System.Collections.Generic;
using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement
{
    /// <summary>
    /// Serializable so a card's three references can be assigned in the inspector inside the
    /// presenter's array; each use checks its reference for null first.
    /// </summary>
    [Serializable]
    public sealed class CampaignBriefingUnitCard
    {
        [SerializeField] private GameObject root;
        [SerializeField] private RawImage portrait;
        [SerializeField] private TextMeshProUGUI label;

        public CampaignBriefingUnitCard(
            GameObject cardRoot,
            RawImage portraitImage,
            TextMeshProUGUI unitLabel)
        {
            root = cardRoot;
            portrait = portraitImage;
            label = unitLabel;
        }

        /// <summary>
        /// A null unit hides the card and returns before the label or portrait is touched; a null
        /// definition still shows the card, with a generic localized name and a cleared portrait.
        /// </summary>
        public void Show(
            CampaignUnitState unit,
            CampaignUnitArchetypeDefinition definition,
            bool selectedForExpedition)
        {
            root?.SetActive(unit != null);
            if (unit == null) return;

            string name = definition != null
                ? definition.DisplayName.ToUpperInvariant()
                : GameLocalization.Get("briefing.unit");
            if (label != null)
            {
                string assignment = GameLocalization.Get(selectedForExpedition
                    ? "combat.squad.expedition"
                    : "combat.squad.reserve");
                // A light injury wraps the assignment text, a severe injury replaces it, and any
                // other condition shows the plain assignment.
                string readiness = unit.condition switch
                {
                    CampaignUnitCondition.LightInjury =>
                        GameLocalization.Format("briefing.light", assignment),
                    CampaignUnitCondition.SevereInjury => GameLocalization.Get("company.severe_injury"),
                    _ => assignment
                };
                // Level is floored at 1 for display, so a stored level of 0 shows as 1.
                label.text = GameLocalization.Format("briefing.level", name, Mathf.Max(1, unit.level)) +
                    "\n" + readiness;
            }
            ApplyPortrait(definition?.Portrait);
        }

        public void Hide()
        {
            root?.SetActive(false);
        }

        private void ApplyPortrait(Sprite sprite)
        {
            if (portrait == null) return;
            portrait.texture = sprite != null ? sprite.texture : null;
            portrait.color = sprite != null ? Color.white : Color.clear;
            if (sprite == null || sprite.texture == null)
            {
                portrait.uvRect = new Rect(0f, 0f, 1f, 1f);
                return;
            }
            // Crops a square of at most 40 pixels, centred 4 pixels right of the sprite's centre
            // and clamped inside the sprite rect. Example: a 64x64 sprite at the origin of a
            // 128x128 texture gives size 40, centre (36,32), x = clamp(16,0,24) = 16 and y =
            // clamp(12,0,24) = 12, so uvRect is (0.125, 0.09375, 0.3125, 0.3125).
            Rect rect = sprite.rect;
            Texture texture = sprite.texture;
            float size = Mathf.Min(40f, Mathf.Min(rect.width, rect.height));
            Vector2 center = rect.center + new Vector2(4f, 0f);
            float x = Mathf.Clamp(center.x - size * 0.5f, rect.xMin, rect.xMax - size);
            float y = Mathf.Clamp(center.y - size * 0.5f, rect.yMin, rect.yMax - size);
            Rect crop = new Rect(x, y, size, size);
            portrait.uvRect = new Rect(crop.x / texture.width, crop.y / texture.height,
                crop.width / texture.width, crop.height / texture.height);
        }
    }

    [DisallowMultipleComponent]
    public sealed class CampaignBriefingPresenter : MonoBehaviour
    {
        [SerializeField] private CampaignBriefingUnitCard[] cards = Array.Empty<CampaignBriefingUnitCard>();
        [SerializeField] private TextMeshProUGUI readinessLabel;
        [SerializeField] private TextMeshProUGUI compositionLabel;

        public void Configure(
            CampaignBriefingUnitCard[] unitCards,
            TextMeshProUGUI readiness,
            TextMeshProUGUI composition)
        {
            // A null array becomes an empty one, so Refresh can loop over cards without a null
            // check.
            cards = unitCards ?? Array.Empty<CampaignBriefingUnitCard>();
            readinessLabel = readiness;
            compositionLabel = composition;
            Refresh();
        }

        private void OnEnable()
        {
            // Removing before adding keeps a repeated enable from registering the session handler
            // twice.
            CampaignSession.Changed -= Refresh;
            CampaignSession.Changed += Refresh;
            GameLocalization.LanguageChanged += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            GameLocalization.LanguageChanged -= Refresh;
            CampaignSession.Changed -= Refresh;
        }

        public void Refresh()
        {
            IReadOnlyList<CampaignUnitState> roster = CampaignSession.Roster;
            IReadOnlyList<CampaignUnitState> expedition = CampaignSession.GetExpeditionSquad();
            // Card i always shows roster[i]; spare cards are hidden, and units past the last card
            // are only counted in the overflow note.
            for (int i = 0; i < cards.Length; i++)
            {
                if (i >= roster.Count)
                {
                    cards[i]?.Hide();
                    continue;
                }
                CampaignUnitState unit = roster[i];
                cards[i]?.Show(unit, CampaignSession.GetUnitDefinition(unit.archetypeId),
                    CampaignSession.IsInExpeditionSquad(unit.unitId));
            }

            // Reserve is the roster minus the expedition squad, floored at zero: 6 units with 4 in
            // the squad give ready 4 and reserve 2.
            int ready = expedition.Count;
            int reserve = Mathf.Max(0, roster.Count - ready);
            if (readinessLabel != null)
                readinessLabel.text = ready > 0
                    ? GameLocalization.Format("briefing.ready", ready, 4)
                    : GameLocalization.Get("briefing.empty");

            if (compositionLabel != null)
            {
                // Example: 7 units and 5 cards append a note formatted with 5, the number of cards
                // shown.
                string overflow = roster.Count > cards.Length
                    ? " · " + GameLocalization.Format("briefing.shown", cards.Length)
                    : string.Empty;
                compositionLabel.text = GameLocalization.Format(
                    "briefing.roster",
                    roster.Count,
                    ready,
                    reserve) + overflow;
            }
        }
    }
}
