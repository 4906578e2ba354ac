/*
 * Fills the records page of the command book with campaign totals read from CampaignSession.State
 * and text from GameLocalization. Refresh rewrites all five labels at once; OnShown subscribes it
 * to CampaignSession.Changed and OnHidden or OnDestroy unsubscribes.
 */
using TMPro;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.Settlement
{
    public sealed class CommandBookRecordsPagePresenter : CommandBookPagePresenter
    {
        [SerializeField] private TextMeshProUGUI activeTitleLabel;
        [SerializeField] private TextMeshProUGUI activeDescriptionLabel;
        [SerializeField] private TextMeshProUGUI progressLabel;
        [SerializeField] private TextMeshProUGUI nextOrderLabel;
        [SerializeField] private TextMeshProUGUI completedLabel;

        public override void OnShown()
        {
            // Refresh runs right after subscribing so the page is current without waiting for a
            // change.
            CampaignSession.Changed += Refresh;
            Refresh();
        }

        public override void OnHidden()
        {
            CampaignSession.Changed -= Refresh;
        }

        /// <summary>
        /// Also unsubscribes on destroy, so a destroyed presenter that was never hidden is not left
        /// subscribed to the static event.
        /// </summary>
        private void OnDestroy() => CampaignSession.Changed -= Refresh;

        public override void Refresh()
        {
            CampaignState state = CampaignSession.State;
            Set(activeTitleLabel, GameLocalization.Get("records.chronicle"));
            // Missing state parts fall back to defaults: the day to 1 and never below 1,
            // population to 0.
            Set(activeDescriptionLabel, GameLocalization.Format("records.totals",
                Mathf.Max(1, state.settlement?.day ?? 1), state.villagePopulation?.totalPopulation ?? 0,
                state.expeditionVictories, state.expeditionDefeats));
            // Only whether an expedition is pending is shown, not its details.
            Set(nextOrderLabel, GameLocalization.Get(state.pendingExpedition != null
                ? "records.expedition_active" : "records.expedition_none"));
            Set(progressLabel, GameLocalization.Format("records.development_totals",
                state.clearedCampIds?.Count ?? 0, state.research?.completed?.Count ?? 0));
            Set(completedLabel, GameLocalization.Get("records.free_development"));
        }

        /// <summary>
        /// Sets the label references from code; Refresh writes to whichever labels are set at that
        /// time.
        /// </summary>
        public void Configure(TextMeshProUGUI activeTitle, TextMeshProUGUI activeDescription,
            TextMeshProUGUI progress, TextMeshProUGUI nextOrder, TextMeshProUGUI completed)
        {
            activeTitleLabel = activeTitle;
            activeDescriptionLabel = activeDescription;
            progressLabel = progress;
            nextOrderLabel = nextOrder;
            completedLabel = completed;
        }

        private static void Set(TextMeshProUGUI label, string value)
        {
            // A null label is skipped, so any subset of labels can be left unassigned.
            if (label != null) label.text = value;
        }
    }
}
