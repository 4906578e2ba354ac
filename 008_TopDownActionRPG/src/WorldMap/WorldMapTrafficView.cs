/*
 * Keeps one clickable marker per moving caravan journey, keyed by journey id. Configure must run
 * first: it stores the map view, finds the settlement clock and adds the army and bandit views,
 * and until both are set Update does nothing. Each frame Update moves every moving journey's
 * marker to its position for the current campaign minute and destroys the markers of journeys that
 * stopped or left the list.
 */
using System.Collections.Generic;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Settlement;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.WorldMap
{
    /// <summary>
    /// What travels on the world map: the army and bandit views beside it, and a marker for every
    /// caravan on the road. Hovering a caravan describes it; clicking focuses it.
    /// </summary>
    public sealed class WorldMapTrafficView : MonoBehaviour
    {
        WorldMapView view;
        SettlementClock2D clock;
        readonly Dictionary<string, RectTransform> markers = new Dictionary<string, RectTransform>();
        readonly List<string> gone = new List<string>();

        public void Configure(WorldMapView owner)
        {
            view = owner;
            clock = FindAnyObjectByType<SettlementClock2D>();
            gameObject.AddComponent<WorldMapArmyView>().Configure(owner);
            gameObject.AddComponent<WorldMapBanditView>().Configure(owner);
        }

        void Update()
        {
            var map = CampaignSession.IsInitialized ? CampaignSession.State.worldMap : null;
            if (view == null || clock == null || map?.caravans == null) return;
            // Campaign minutes, with day 1 at minute 0, as the journeys count them.
            double now = (clock.CurrentDay - 1) * 1440.0 + clock.MinuteOfDay;
            // Every known id starts out as gone, and each journey that is still moving strikes out
            // its own id, so the ids left after the loop are the markers to destroy.
            gone.Clear(); gone.AddRange(markers.Keys);
            foreach (WorldCaravanJourney journey in map.caravans)
            {
                if (!WorldCaravanTravel.IsMoving(journey)) continue;
                gone.Remove(journey.id);
                if (!markers.TryGetValue(journey.id, out RectTransform marker)) markers[journey.id] = marker = Marker(journey.id);
                marker.anchorMin = marker.anchorMax = WorldCaravanTravel.Position(journey, now);
                // Counter-scales by the map's zoom so the marker keeps its screen size: at a map
                // scale of 2 it gets 0.5.
                marker.localScale = Vector3.one / view.MapRect.localScale.x;
            }
            // Markers are removed here from the separate gone list, after the journey loop, not
            // while the markers dictionary is being walked.
            foreach (string id in gone) { Destroy(markers[id].gameObject); markers.Remove(id); }
        }

        RectTransform Marker(string id)
        {
            var marker = new GameObject("Caravan " + id, typeof(RectTransform), typeof(Image), typeof(Button)).GetComponent<RectTransform>();
            marker.SetParent(transform, false);
            marker.sizeDelta = new Vector2(12f, 9f);
            marker.anchoredPosition = Vector2.zero;
            marker.GetComponent<Image>().color = new Color(.98f, .76f, .42f);
            marker.GetComponent<Button>().onClick.AddListener(() => FindAnyObjectByType<WorldMapController2D>()?.FocusCaravan(id));
            marker.gameObject.AddComponent<CaravanMapHover>().Configure(() =>
            {
                // The journey is looked up by id when the hover fires, so the text shows its
                // current state, and a journey that is no longer listed leaves the text unchanged.
                var journey = CampaignSession.State.worldMap?.caravans?.Find(j => j.id == id);
                if (journey != null && clock != null)
                    view.Info.text = WorldCaravanTravel.Description(journey, (clock.CurrentDay - 1) * 1440.0 + clock.MinuteOfDay);
            }, null);
            return marker;
        }
    }
}
