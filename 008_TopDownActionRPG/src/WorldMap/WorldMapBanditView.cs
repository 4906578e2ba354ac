/*
 * Draws the bandit threat on the world map and runs its clear and cancel buttons each frame.
 * Update rebuilds a marker hierarchy under the map whenever the camp id changes. It then places
 * the raiding party, any clearing expedition and the raid's dotted approach trail using the
 * settlement clock's absolute minute. Clicking or hovering the camp and party sets the described
 * and selected flags, and while either is set Update rewrites the shared info text every frame.
 * Configure must run first, because Update returns while view is null.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.Siege;
using TopDownActionRPG.UI;

namespace TopDownActionRPG.WorldMap
{
    public sealed class WorldMapBanditView : MonoBehaviour
    {
        WorldMapView view;
        RectTransform campMarker, party, expedition, root;
        TextMeshProUGUI title;
        /// <summary>
        /// bound is the camp id the markers were built for; drawnRaid is the raid id whose trail is
        /// drawn, and it is null when no trail exists.
        /// </summary>
        string bound, drawnRaid;
        SettlementClock2D clock;
        /// <summary>
        /// described is set by hover or by clicking the party and dropped on hover exit; selected
        /// is set only by SelectCamp and reset only by ClearSelection.
        /// </summary>
        bool described, selected;
        /// <summary>
        /// These are parented to the view rather than root, so they survive camp rebuilds and are
        /// created only once.
        /// </summary>
        Button clearAction, cancelAction;
        public void Configure(WorldMapView owner)
        { view = owner; clock = FindAnyObjectByType<SettlementClock2D>(); }

        /// <summary>
        /// Anchors a clickable image to a normalized map point with zero offset, so it stays on
        /// that point whatever the map size. Root must already exist.
        /// </summary>
        RectTransform Marker(string name, Vector2 at, Vector2 size, Color color,
            UnityEngine.Events.UnityAction click)
        {
            var marker = new GameObject(name, typeof(RectTransform), typeof(Image), typeof(Button))
                .GetComponent<RectTransform>();
            marker.SetParent(root, false);
            marker.anchorMin = marker.anchorMax = at;
            marker.sizeDelta = size;
            marker.anchoredPosition = Vector2.zero;
            marker.GetComponent<Image>().color = color;
            var button = marker.GetComponent<Button>();
            button.navigation = new Navigation { mode = Navigation.Mode.None };
            button.onClick.AddListener(click);
            return marker;
        }
        /// <summary>
        /// Passes no minute; while described stays true, Update overwrites this next frame with a
        /// clock-based description.
        /// </summary>
        void Describe()
        {
            described = true;
            view.Info.text = BanditThreatText.Description(
                CampaignSession.State.worldMap.banditCamp, null);
        }
        /// <summary>
        /// Clears any region selection first so the bandit text is the only one owning the info
        /// panel.
        /// </summary>
        public void SelectCamp()
        { view.Region?.Clear(); selected = true; Describe(); }
        public void ClearSelection()
        { selected = described = false; }
        /// <summary>
        /// Finds trail dots by name; resetting drawnRaid makes the next active raid draw its trail
        /// again.
        /// </summary>
        void ClearTrail()
        {
            if (root != null)
                foreach (Transform child in root)
                    if (child.name == "Bandit approach trail") Destroy(child.gameObject);
            drawnRaid = null;
        }
        /// <summary>
        /// In the Arrived phase the button enters the camp. Otherwise it tries to start a clearing
        /// and shows the localized refusal if that fails. It does nothing when no raid controller
        /// exists.
        /// </summary>
        void Act()
        {
            var raids = FindAnyObjectByType<SettlementBanditRaidController2D>();
            if (raids == null) return;
            if (raids.Camp.clearing?.phase == BanditClearingPhase.Arrived) raids.EnterCamp();
            else if (!raids.TryClear(out var refusal))
                view.Info.text = GameLocalization.Get(refusal);
        }

        void Update()
        {
            var threat = CampaignSession.State.worldMap.banditCamp;
            if (view == null || threat == null) return;
            // A new camp id, including the first frame, destroys root together with every marker
            // and trail dot and then rebuilds them.
            if (bound != threat.id)
            {
                if (root != null) Destroy(root.gameObject);
                root = new GameObject("Bandit territory", typeof(RectTransform)).GetComponent<RectTransform>();
                root.SetParent(view.MapRect, false);
                root.anchorMin = Vector2.zero;
                root.anchorMax = Vector2.one;
                root.offsetMin = root.offsetMax = Vector2.zero;
                // The camp sits on the first point of the raid approach route.
                campMarker = Marker("Bandit camp", RegionalRoadNetwork.Point(threat.approach[0]),
                    new Vector2(28f, 22f), new Color(0.65f, 0.24f, 0.13f), SelectCamp);
                var campImage = campMarker.GetComponent<Image>();
                campImage.sprite = ArtResources.Load<Sprite>("WorldMap/BanditTent");
                // The tint is only a fallback for a missing sprite; with a sprite, white keeps the
                // art's own colours.
                if (campImage.sprite != null) { campImage.color = Color.white; campImage.preserveAspect = true; }
                title = new GameObject("Bandit camp label", typeof(RectTransform),
                    typeof(TextMeshProUGUI)).GetComponent<TextMeshProUGUI>();
                title.transform.SetParent(campMarker, false);
                title.rectTransform.sizeDelta = new Vector2(160f, 24f);
                title.rectTransform.anchoredPosition = new Vector2(0f, -22f);
                title.font = view.Info.font;
                title.fontSize = 14f;
                title.alignment = TextAlignmentOptions.Center;
                title.color = new Color(1f, 0.9f, 0.68f);
                title.raycastTarget = false;
                // Party and expedition start at the map corner; later in this same Update they are
                // moved or hidden.
                party = Marker("Bandit raiding party", Vector2.zero, new Vector2(12f, 12f),
                    new Color(0.91f, 0.35f, 0.16f), Describe);
                expedition = Marker("Camp expedition", Vector2.zero, new Vector2(13f, 13f),
                    new Color(0.30f, 0.75f, 0.95f), SelectCamp);
                // Hover exit drops only described, so a selected camp keeps its text.
                party.gameObject.AddComponent<CaravanMapHover>().Configure(Describe, () => described = false);
                campMarker.gameObject.AddComponent<CaravanMapHover>().Configure(Describe, () => described = false);
                bound = threat.id;
                if (clearAction == null)
                {
                    // The info text is resized and lifted to make room for the buttons below it.
                    view.Info.rectTransform.sizeDelta = new Vector2(1100f, 80f);
                    view.Info.rectTransform.anchoredPosition = new Vector2(0f, 106f);
                    clearAction = SettlementPanelWidgets.Button(view.transform, view.Info.font,
                        new Vector2(240f, 32f), new Vector2(0f, 170f), "", Act,
                        new Vector2(3f, 2f), new Color(0.42f, 0.27f, 0.16f), "Panel", "Text");
                    clearAction.name = "Clear bandit camp";
                    clearAction.GetComponentInChildren<TextMeshProUGUI>().color = new Color(0.96f, 0.94f, 0.86f);
                    var rect = (RectTransform)clearAction.transform;
                    // Bottom-centre anchoring makes the 170 offset measure up from the view's
                    // bottom edge.
                    rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0f);
                    cancelAction = SettlementPanelWidgets.Button(view.transform, view.Info.font,
                        new Vector2(140f, 32f), new Vector2(210f, 170f), "",
                        () => FindAnyObjectByType<SettlementBanditRaidController2D>()?.CancelClearing(),
                        new Vector2(3f, 2f), new Color(0.4f, 0.3f, 0.2f), "Panel", "Text");
                    var cancel = (RectTransform)cancelAction.transform;
                    cancel.anchorMin = cancel.anchorMax = new Vector2(0.5f, 0f);
                    cancelAction.GetComponentInChildren<TextMeshProUGUI>().color = new Color(0.96f, 0.94f, 0.86f);
                }
            }
            title.text = GameLocalization.Get(threat.cleared ? "bandit.cleared_label" : "bandit.camp");
            var clearing = threat.clearing;
            var controller = FindAnyObjectByType<SettlementBanditRaidController2D>();
            // Both buttons show only while the camp is selected, and cancel shows only while the
            // party is still departing.
            clearAction.gameObject.SetActive(selected);
            cancelAction.gameObject.SetActive(selected
                && clearing?.phase == BanditClearingPhase.Departing);
            cancelAction.GetComponentInChildren<TextMeshProUGUI>().text =
                GameLocalization.Get("bandit.clear_cancel");
            bool clearable = controller != null
                && controller.CanClear(out _);
            // Arrived keeps the button usable even when CanClear refuses, because Act enters the
            // camp in that phase.
            clearAction.interactable = clearable || clearing?.phase == BanditClearingPhase.Arrived;
            clearAction.GetComponentInChildren<TextMeshProUGUI>().text =
                GameLocalization.Get(clearing?.phase == BanditClearingPhase.Arrived ? "bandit.clear_enter"
                    : threat.cleared ? "bandit.cleared_label" : "bandit.clear_begin");
            // Counter-scales markers against map zoom: at map scale 2 the markers get scale 0.5,
            // so their on-screen size stays the same.
            float marker = 1f / view.MapRect.localScale.x;
            campMarker.localScale = party.localScale = expedition.localScale
                = Vector3.one * marker;
            // A departing party is still in the village and has no journey yet; the marker shows
            // it on the road.
            expedition.gameObject.SetActive(clearing?.phase is BanditClearingPhase.Outbound
                or BanditClearingPhase.Returning);
            if (expedition.gameObject.activeSelf)
            {
                var track = clearing.phase == BanditClearingPhase.Returning
                    ? clearing.returnJourney : clearing.journey;
                // The absolute minute is (day − 1) × 1440 + minute of day, so day 3 at minute 600
                // gives 2 × 1440 + 600 = 3480. Without a clock, the track's departure minute puts
                // the marker at its start.
                double expeditionMinute = clock != null
                    ? (clock.CurrentDay - 1) * 1440.0 + clock.MinuteOfDay
                    : track.departureMinute;
                expedition.anchorMin = expedition.anchorMax
                    = WorldArmyTravel.Position(track, expeditionMinute);
            }
            var raid = threat.raid;
            party.gameObject.SetActive(BanditThreatRules.Active(threat));
            if (BanditThreatRules.Active(threat))
            {
                // The trail is rebuilt only when the raid id changes, not every frame.
                if (drawnRaid != raid.id)
                {
                    ClearTrail();
                    // Drops one dot per eighth route point; a 20-point route gets dots at 0, 8 and
                    // 16.
                    for (int p = 0; p < raid.journey.route.Count; p += 8)
                    {
                        var pixel = new GameObject("Bandit approach trail", typeof(RectTransform),
                            typeof(Image)).GetComponent<RectTransform>();
                        pixel.SetParent(root, false);
                        // First sibling renders the dots behind the camp and party markers.
                        pixel.SetAsFirstSibling();
                        pixel.anchorMin = pixel.anchorMax = RegionalRoadNetwork.Point(raid.journey.route[p]);
                        pixel.sizeDelta = new Vector2(3f, 3f);
                        pixel.GetComponent<Image>().color = new Color(0.8f, 0.35f, 0.22f, 0.55f);
                        pixel.GetComponent<Image>().raycastTarget = false;
                    }
                    drawnRaid = raid.id;
                }
                double minute = clock != null
                    ? (clock.CurrentDay - 1) * 1440.0 + clock.MinuteOfDay : raid.journey.departureMinute;
                var returning = raid.phase == BanditRaidPhase.Returning;
                var journey = returning ? raid.returnJourney : raid.journey;
                // The party follows the return journey once the raid phase is Returning.
                party.anchorMin = party.anchorMax = WorldArmyTravel.Position(journey, minute);
            }
            else if (drawnRaid != null) ClearTrail();
            if (described || selected)
            {
                // This is refreshed every frame while the flags hold, so the time-dependent
                // description keeps up with the clock.
                view.Info.text = BanditThreatText.Description(threat,
                    clock != null ? (clock.CurrentDay - 1) * 1440.0 + clock.MinuteOfDay : (double?)null);
                // A refusal reason is appended only for a selected, uncleared camp with no
                // clearing under way.
                if (selected && !BanditClearingRules.Active(threat) && !threat.cleared
                    && controller != null && !controller.CanClear(out string refusal))
                    view.Info.text += "\n" + GameLocalization.Get(refusal);
            }
        }
    }
}
