/*
 * Turns a script-generated regional model into world-map data, shows it as a popup regional map,
 * and runs the regional economy on a background thread. RegionalAtlas is the JSON result of
 * RegionalCampaign.LoadAtlas, and Geography resamples its cell grid into a 384 by 256
 * WorldMapData. RegionalAtlasView builds its panels under a host WorldMapView. It asks
 * RegionalCampaign for a place's market whenever one is selected, and polls traveler positions
 * every 0.75 seconds of unscaled time. RegionalCampaign keeps one static instance tied to a
 * WorldMapState and its seed, and a worker thread that owns the script, advances it toward a
 * target minute and answers queries handed over under a shared lock. Build must run before Bind,
 * and Advance must have bound the campaign before Query is used, or Query throws.
 */
namespace TopDownActionRPG.WorldMap
{
	using System;
	using System.Collections.Generic;
	using TMPro;
	using TopDownActionRPG.Campaign;
	using UnityEngine;
	using UnityEngine.EventSystems;
	using UnityEngine.UI;
	/// <summary>A generated regional grid of cells, named places and roads.</summary>
	[Serializable]
	public sealed class RegionalAtlas
	{
		/// <summary>
		/// Grid size in cells; Tile and Geography read cells row-major with cols cells per row, and
		/// row 0 lies at the top of the map (v near 1).
		/// </summary>
		public int cols, rows;
		public Cell[] cells;
		public Place[] places;
		public Road[] roads;

		[Serializable]
		public sealed class Cell
		{
			public string terrain, climate;
			public float height, moist, temp;
		}

		[Serializable]
		public sealed class Place
		{
			public string id, name, kind, region;
			public float u, v;
			public bool seat;
			public Vector2 UV => new Vector2(u, v);
		}

		[Serializable]
		public sealed class Road
		{
			public string a, b;
			public int[] tiles;
		}

		/// <summary>
		/// Gives the UV of a tile's cell centre, flipping rows so that v falls as the row grows;
		/// with cols 4 and rows 2, tile 5 is column 1, row 1, giving (1.5/4, 1 - 1.5/2) = (0.375,
		/// 0.25).
		/// </summary>
		public Vector2 Tile(int tile) { return new Vector2((tile % cols + 0.5f) / cols, 1f - (tile / cols + 0.5f) / rows); }

		/// <summary>
		/// The order is meaningful: Geography fills data.sites by this index and OnPointerClick
		/// passes the index to SelectGateway, so sites may hold at most four entries and each id
		/// must exist among places.
		/// </summary>
		public static readonly string[] Gateways = { "home", "harbor", "northcastle", "town" };

		/// <summary>Resamples the generated atlas into the world map's geography.</summary>
		public WorldMapData Geography()
		{
			WorldMapData data = new WorldMapData { atlas = this };
			for (int i = 0; i < data.sites.Length; i++)
			{
				string id = Gateways[i];
				data.sites[i] = Array.Find(places, p => p.id == id).UV;
			}
			// Nearest-lower sampling: pixel (x, y) reads cell row (h-1-y)*rows/h and column
			// x*cols/w in integer maths, so pixel row 0 is the bottom of the map; with rows 64, y
			// 0 gives 255*64/256 = 63, the last row.
			const int w = 384, h = 256;
			for (int y = 0; y < h; y++)
				for (int x = 0; x < w; x++)
				{
					Cell cell = cells[(h - 1 - y) * rows / h * cols + x * cols / w];
					int pixel = y * w + x;
					// Sea is pinned at 0.2 while land starts at 0.41, so height 0 gives 0.41 and
					// height 1 gives 0.96.
					data.elevation[pixel] = cell.terrain == "sea" ? 0.2f : 0.41f + cell.height * 0.55f;
					data.moisture[pixel] = cell.moist;
					data.downstream[pixel] = -1;
					// Only river and crossing cells get a flow value here; other pixels keep
					// whatever WorldMapData starts with.
					if (cell.terrain == "river" || cell.terrain == "crossing") data.flow[pixel] = 200f;
				}
			// The road network is built last and receives both the filled map data and this atlas.
			data.roads = new RegionalRoadNetwork(data, this);
			return data;
		}
	}

	/// <summary>A popup regional map with a seat list, a market panel and travelling wagons.</summary>
	public sealed class RegionalAtlasView : MonoBehaviour, IPointerClickHandler
	{
		private RegionalAtlas atlas;
		private WorldMapView view;
		private WorldMapState state;
		private GameObject paper, districts;
		private TextMeshProUGUI placeTag, districtTitle, title, summary, prices, marketHeader;
		/// <summary>
		/// One label per entry in seats, in the same order; RefreshLanguage relies on that to pair
		/// row i with seats[i].
		/// </summary>
		private readonly List<TextMeshProUGUI> districtNames = new List<TextMeshProUGUI>();
		/// <summary>
		/// Pooled wagon markers, reused across polls; Update hides the ones it does not need.
		/// </summary>
		private readonly List<RectTransform> pins = new List<RectTransform>();
		/// <summary>
		/// Weapon family keys whose item rows are shown; cleared whenever a different place is
		/// selected.
		/// </summary>
		private readonly HashSet<string> expandedWeapons = new HashSet<string>();
		/// <summary>
		/// Unscaled time of the next traveler poll; 0 forces a poll on the next Update.
		/// </summary>
		private float nextRefresh;
		/// <summary>
		/// Id of the place whose market is open, or null when the panel is closed.
		/// </summary>
		private string selected;
		private static readonly string[] seats = { "harbor", "castle", "northcastle", "steppe-market", "sand-market" };
		private TopDownActionRPG.Settlement.TradeCatalog tradeCatalog;

		/// <summary>
		/// Every key is looked up under the "regional." prefix.
		/// </summary>
		private static string L(string key) { return TopDownActionRPG.Localization.GameLocalization.Get("regional." + key); }

		/// <summary>
		/// Creates the seat list at the viewport's top left (hidden until Bind), the place tag, and
		/// the market panel at its top right; Bind uses these objects directly, so this must run
		/// first.
		/// </summary>
		public void Build(WorldMapView host)
		{
			view = host;
			tradeCatalog = TopDownActionRPG.Settlement.TradeCatalog.Load();
			districts = new GameObject("Regional seats", typeof(RectTransform), typeof(Image));
			RectTransform board = (RectTransform)districts.transform;
			board.SetParent(host.Viewport, false);
			board.pivot = board.anchorMin = board.anchorMax = new Vector2(0f, 1f);
			board.anchoredPosition = new Vector2(5f, -5f);
			board.sizeDelta = new Vector2(148f, 184f);
			districts.GetComponent<Image>().color = new Color(.08f, .13f, .13f, .94f);
			districtTitle = host.PanelLabel(board, "Regions", new Vector2(132f, 23f), new Vector2(10f, -6f), 16f);
			for (int seat = 0; seat < seats.Length; seat++)
			{
				string id = seats[seat];
				GameObject row = new GameObject(id, typeof(RectTransform), typeof(Image), typeof(Button));
				RectTransform rowRect = (RectTransform)row.transform;
				rowRect.SetParent(board, false);
				rowRect.pivot = rowRect.anchorMin = rowRect.anchorMax = new Vector2(0f, 1f);
				rowRect.anchoredPosition = new Vector2(5f, -34 - seat * 29);
				rowRect.sizeDelta = new Vector2(138f, 26f);
				row.GetComponent<Image>().color = new Color(.16f, .24f, .22f);
				// id is declared inside the loop, so each button's delegate keeps its own seat;
				// clicks before an atlas is bound do nothing.
				row.GetComponent<Button>().onClick.AddListener(delegate
				{
					if (atlas == null) return;
					RegionalAtlas.Place target = Array.Find(atlas.places, p => p.id == id);
					view.FocusRegion(target.UV); Select(id);
				});
				districtNames.Add(host.PanelLabel(rowRect, "Seat", new Vector2(124f, 24f), new Vector2(8f, -2f), 14f));
			}
			// The tag is a child of this view, so anchoring it to a place's UV in Select puts it
			// over that place.
			placeTag = host.PanelLabel(transform, "Selected landmark", new Vector2(140f, 19f), Vector2.zero, 13f);
			placeTag.alignment = TextAlignmentOptions.Center;
			placeTag.fontStyle = FontStyles.Bold;
			placeTag.color = new Color(1f, .96f, .70f);
			placeTag.outlineWidth = .18f;
			districts.SetActive(false);
			paper = new GameObject("Regional market", typeof(RectTransform), typeof(Image));
			RectTransform rect = (RectTransform)paper.transform;
			rect.SetParent(host.Viewport, false);
			rect.pivot = rect.anchorMin = rect.anchorMax = new Vector2(1f, 1f);
			rect.anchoredPosition = new Vector2(-5f, -5f);
			rect.sizeDelta = new Vector2(310f, 336f);
			paper.GetComponent<Image>().color = new Color(.08f, .13f, .13f, .96f);
			title = host.PanelLabel(rect, "Market name", new Vector2(180f, 24f), new Vector2(12f, -9f), 18f);
			summary = host.PanelLabel(rect, "Local economy", new Vector2(204f, 52f), new Vector2(12f, -40f), 14f);
			marketHeader = host.PanelLabel(rect, "Market columns", new Vector2(290f, 20f), new Vector2(10f, -96f), 13f);
			TopDownActionRPG.UI.Tooltips.UnlockTooltipHost.Bind(marketHeader.rectTransform, () =>
				new TopDownActionRPG.UI.Tooltips.TooltipContent(L("quote_help_title"), L("quote_help"), "", TopDownActionRPG.UI.Tooltips.TooltipTone.Neutral), false);
			GameObject close = new GameObject("Close market", typeof(RectTransform), typeof(Image), typeof(Button));
			RectTransform closeRect = (RectTransform)close.transform;
			closeRect.SetParent(rect, false);
			closeRect.pivot = closeRect.anchorMin = closeRect.anchorMax = new Vector2(1f, 1f);
			closeRect.sizeDelta = new Vector2(26f, 24f);
			closeRect.anchoredPosition = new Vector2(-6f, -7f);
			close.GetComponent<Image>().color = new Color(.24f, .30f, .27f);
			TextMeshProUGUI glyph = host.PanelLabel(closeRect, "Close", new Vector2(26f, 24f), Vector2.zero, 16f);
			glyph.text = "×";
			glyph.alignment = TextAlignmentOptions.Center;
			close.GetComponent<Button>().onClick.AddListener(Clear);
			// A clipped, vertical-only scroll area that fills the panel except 116 pixels at the
			// top, where the title, summary and header sit.
			GameObject listing = new GameObject("Market listings", typeof(RectTransform), typeof(Image), typeof(RectMask2D), typeof(ScrollRect));
			RectTransform listingRect = (RectTransform)listing.transform;
			listingRect.SetParent(rect, false);
			listingRect.anchorMin = Vector2.zero;
			listingRect.anchorMax = Vector2.one;
			listingRect.offsetMin = new Vector2(10f, 10f); listingRect.offsetMax = new Vector2(-10f, -116f);
			listing.GetComponent<Image>().color = Color.clear;
			prices = host.PanelLabel(listingRect, "Local stock and quotes", new Vector2(290f, 550f), Vector2.zero, 13f);
			prices.raycastTarget = true;
			// Remove returns false when the family was collapsed, and then it is added, so each
			// click on a family link toggles it before the list is rebuilt.
			prices.gameObject.AddComponent<RegionalMarketLink>().Clicked = family =>
			{
				if (!expandedWeapons.Remove(family)) expandedWeapons.Add(family);
				RefreshMarket();
			};
			ScrollRect scroll = listing.GetComponent<ScrollRect>();
			scroll.viewport = listingRect; scroll.content = prices.rectTransform; scroll.horizontal = false;
			scroll.movementType = ScrollRect.MovementType.Clamped; scroll.scrollSensitivity = 18f;
			// Starts with no selection: the panel and tag are hidden.
			Clear();
		}

		public void Bind(RegionalAtlas value, WorldMapState campaign)
		{
			atlas = value;
			state = campaign;
			Clear();
			nextRefresh = 0f;
			// A null atlas hides both this view and the seat list.
			gameObject.SetActive(value != null);
			districts.SetActive(value != null);
			RefreshLanguage();
		}

		public void RefreshLanguage()
		{
			if (districtTitle == null) return;
			districtTitle.text = L("regions");
			for (int i = 0; i < districtNames.Count; i++) districtNames[i].text = L("district." + seats[i]);
			// Market text exists only while a place is selected.
			if (selected != null) RefreshMarket();
		}

		public void Clear()
		{
			selected = null;
			if (paper != null) paper.SetActive(false);
			if (placeTag != null) placeTag.gameObject.SetActive(false);
		}

		/// <summary>True when the screen point belongs to an inspector panel rather than to the map behind it.</summary>
		public bool OverPanel(Vector2 screen)
		{
			// && binds tighter than ||, so the point counts when it lies inside either panel, as
			// long as that panel is active.
			return paper != null && paper.activeSelf && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)paper.transform, screen)
				|| districts != null && districts.activeSelf && RectTransformUtility.RectangleContainsScreenPoint((RectTransform)districts.transform, screen);
		}

		/// <summary>Opens one place's market panel and tags it on the map.</summary>
		public void Select(string id)
		{
			RegionalAtlas.Place place = Array.Find(atlas.places, p => p.id == id);
			// Unknown ids and "home" close the panel instead of opening it.
			if (place == null || id == "home") { Clear(); return; }
			// A new place resets the scroll position and collapses all weapon families; selecting
			// the same place again keeps both.
			if (selected != id) { prices.rectTransform.anchoredPosition = Vector2.zero; expandedWeapons.Clear(); }
			selected = id;
			paper.SetActive(true);
			placeTag.gameObject.SetActive(true);
			RectTransform tag = placeTag.rectTransform;
			tag.pivot = new Vector2(.5f, 1f);
			tag.anchorMin = tag.anchorMax = place.UV;
			tag.anchoredPosition = new Vector2(0f, -3f);
			RefreshMarket();
		}

		/// <summary>Selects the nearest non-camp place under the pointer, or clears the selection.</summary>
		public void OnPointerClick(PointerEventData e)
		{
			// Only left clicks count, and only while an atlas is bound and the world event inbox
			// is closed.
			if (e.button != PointerEventData.InputButton.Left || atlas == null || TopDownActionRPG.WorldEvents.WorldEventInbox2D.IsOpen) return;
			Vector2 uv = view.PointerUV(e.position);
			RegionalAtlas.Place nearest = null; float least = 1f;
			foreach (RegionalAtlas.Place place in atlas.places)
			{
				if (place.kind == "camp") continue;
				// Distances are measured in cells, with the vertical offset shifted by 0.18 of a
				// cell; a place 0.5 cells directly below the pointer gives dy 0.32 and d 0.1024, a
				// hit, while 0.5 right and 0.5 above gives 0.25 + 0.4624 = 0.71, a miss.
				float dx = (uv.x - place.u) * atlas.cols;
				float dy = (uv.y - place.v) * atlas.rows - .18f;
				float d = dx * dx + dy * dy;
				// least starts at 1, but the 0.52 bound is the real limit, about 0.72 cells; camps
				// are never picked.
				if (d < least && d < .52f) { nearest = place; least = d; }
			}
			if (nearest == null) { Clear(); return; }
			int gateway = Array.IndexOf(RegionalAtlas.Gateways, nearest.id);
			// Gateway places go to the host's gateway selection by their index in Gateways, so
			// "home" never reaches Select from a click.
			if (gateway >= 0) view.SelectGateway(gateway); else Select(nearest.id);
		}

		private void RefreshMarket()
		{
			if (selected == null) return;
			RegionalAtlas.Place target = Array.Find(atlas.places, n => n.id == selected);
			// This blocks the main thread until the worker thread answers; an empty reply means
			// the place has no market and is shown as a crossing.
			string json = RegionalCampaign.Query(state, "RegionHost.market(regionalArgument)", selected);
			title.text = L("place." + target.id);
			placeTag.text = "◆ " + title.text;
			marketHeader.gameObject.SetActive(!string.IsNullOrEmpty(json));
			if (string.IsNullOrEmpty(json))
			{
				summary.text = L("crossing");
				prices.text = "";
				return;
			}
			Market market = JsonUtility.FromJson<Market>(json);
			summary.text = TopDownActionRPG.Localization.GameLocalization.Format("regional.account", market.population, market.cash, market.garrison, market.foodDays, market.heat, market.day);
			marketHeader.text = L("goods");
			System.Text.StringBuilder list = new System.Text.StringBuilder();
			// Writes one rich-text row with stock at x 156 and ask / bid at x 203; ask shows only
			// when forSale is true and bid only when demand is positive, otherwise a dash; a link
			// wraps the row in a link tag carrying the family key that RegionalMarketLink reports
			// back.
			void Row(string name, int stock, Goods quote, bool forSale, string link = null)
			{
				if (link != null) list.Append("<link=\"").Append(link).Append("\"><b>");
				list.Append(name).Append("<pos=156>").Append(stock).Append("<pos=203>")
					.Append(forSale ? quote.ask.ToString() : "–").Append(" / ")
					.Append(quote.demand > 0 ? quote.bid.ToString() : "–");
				if (link != null) list.Append("</b></link>");
				list.AppendLine();
			}
			foreach (Goods good in market.goods)
			{
				// Each non-weapon good gets one row; the "weapons" entry is replaced by one row
				// per family from market.weapons, all priced with the weapons good's quote.
				if (good.id != "weapons")
				{
					Row(L("good." + good.id), good.stock, good, good.available > 0);
					continue;
				}
				foreach (System.Linq.IGrouping<string, Goods> family in System.Linq.Enumerable.GroupBy(
					market.weapons, w => WeaponFamily.Of(w.id)))
				{
					bool expanded = expandedWeapons.Contains(family.Key);
					// A family row shows the summed stock of its items; items with stock 3 and 0
					// show 3, and it is for sale only if that sum and the weapons good's available
					// count are both above 0.
					int stock = System.Linq.Enumerable.Sum(family, w => w.stock);
					Row(WeaponFamily.Label(family.Key, expanded), stock, good,
						stock > 0 && good.available > 0, family.Key);
					if (expanded) foreach (Goods item in family)
						Row("    " + tradeCatalog.Find(item.id).item.DisplayName, item.stock, good, item.stock > 0 && good.available > 0);
				}
			}
			prices.text = list.ToString();
			// Sets the content height to the text's preferred height plus 8, so the scroll area
			// can reach the last row.
			prices.rectTransform.sizeDelta = new Vector2(290f, prices.GetPreferredValues(prices.text, 290f, Mathf.Infinity).y + 8f);
		}

		/// <summary>
		/// Field names must match the keys in the script's JSON, since JsonUtility maps them by
		/// name.
		/// </summary>
		[Serializable] private class Goods { public string id, name; public int stock, ask, bid, available, demand; }
		[Serializable] private class Market { public float population, cash, garrison, foodDays, heat; public int day; public Goods[] goods, weapons; }
		[Serializable] private class Traveler { public string id, role; public float u, v; }
		[Serializable] private class Fleet { public Traveler[] parties; }

		private void Update()
		{
			// Runs on unscaled time, so polling continues even when the time scale is 0.
			if (atlas == null || Time.unscaledTime < nextRefresh) return;
			nextRefresh = Time.unscaledTime + .75f;
			string json = RegionalCampaign.Query(state, "RegionHost.travelers()");
			Fleet fleet = JsonUtility.FromJson<Fleet>(json);
			int used = 0;
			foreach (Traveler party in fleet.parties)
			{
				// Only merchant, freefolk and supply parties get markers; other roles are skipped.
				if (party.role == "merchant" || party.role == "freefolk" || party.role == "supply")
				{
					// The popup is an interface surface: its landmarks obey interface pixels, not zoom.
					RectTransform pin;
					// The pool grows only when there are more parties than existing pins.
					if (used == pins.Count)
					{
						GameObject pinObject = new GameObject("Regional wagon", typeof(RectTransform), typeof(Image));
						pin = (RectTransform)pinObject.transform;
						pin.SetParent(transform, false);
						pin.sizeDelta = new Vector2(5f, 3f);
						Image icon = pinObject.GetComponent<Image>();
						icon.raycastTarget = false;
						icon.color = new Color(.98f, .76f, .42f);
						pins.Add(pin);
					}
					RectTransform rect = pins[used++];
					rect.gameObject.SetActive(true);
					Vector2 anchor = new Vector2(party.u, party.v);
					rect.anchorMin = rect.anchorMax = anchor;
					rect.anchoredPosition = Vector2.zero;
					// At map zoom 2 the scale becomes 0.5; at zoom below 1 the pin keeps scale 1.
					rect.localScale = Vector3.one / Mathf.Max(1f, view.MapRect.localScale.x);
				}
			}
			for (int i = used; i < pins.Count; i++) pins[i].gameObject.SetActive(false);
			// The open market is refreshed at the same 0.75-second pace, so its figures follow the
			// running economy.
			if (selected != null) RefreshMarket();
		}

		private void LateUpdate()
		{
			// The tag gets the same zoom counter-scaling as the pins, every frame while it is
			// shown.
			if (placeTag != null && selected != null) placeTag.transform.localScale = Vector3.one / Mathf.Max(1, view.MapRect.localScale.x);
		}
		private void OnDisable() { Clear(); }
	}

	/// <summary>Runs the regional economy script on a worker thread and answers queries against it.</summary>
	internal sealed class RegionalCampaign : IDisposable
	{
		/// <summary>
		/// The single live campaign used by the static methods; it is replaced whenever the state
		/// object or its seed changes.
		/// </summary>
		private static RegionalCampaign current;
		private static string bundle;
		/// <summary>
		/// Loaded once and cached; PaintAsync reads it before Task.Run, so the resource load stays
		/// on the caller's thread.
		/// </summary>
		private static string Bundle { get { return bundle ?? (bundle = Resources.Load<TextAsset>("WorldMap/RegionalModel").text); } }

		[RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
		private static void Reset() { Stop(); Application.quitting -= Stop; Application.quitting += Stop; }
		private static void Stop() { if (current != null) current.Dispose(); current = null; }

		/// <summary>Renders the season's pixels on a worker, off the main thread.</summary>
		public static System.Threading.Tasks.Task<byte[]> PaintAsync(int seed, int season) {
			string source = Bundle;
			// Each paint uses its own script instance, which is disposed after producing the
			// pixels.
			return System.Threading.Tasks.Task.Run(() => { using (RegionalScript js = new RegionalScript(source, seed)) return js.Pixels(season); });
		}

		/// <summary>Generates the regional atlas for the given seed from the regional model.</summary>
		public static RegionalAtlas LoadAtlas(int seed)
		{
			using (RegionalScript js = new RegionalScript(Bundle, seed))
				return UnityEngine.JsonUtility.FromJson<RegionalAtlas>(js.Run("RegionHost.geography()", true));
		}

		private readonly WorldMapState owner;
		private readonly int seed;
		private readonly System.Threading.Thread worker;
		private readonly object gate = new object();
		private bool stopping;
		/// <summary>
		/// minute is how far the worker has simulated; target is the furthest minute asked for by
		/// Advance; both are guarded by gate.
		/// </summary>
		private int minute, target;
		/// <summary>
		/// One-at-a-time handoff: Call sets request, the worker clears it, stores response and sets
		/// finished.
		/// </summary>
		private Func<RegionalScript, string> request;
		private string response;
		private Exception failure;
		private bool finished;

		private RegionalCampaign(WorldMapState state, int now)
		{
			owner = state; seed = state.seed;
			// Without a snapshot, the run starts at now capped at 480; with one, it resumes at the
			// saved minute.
			minute = target = string.IsNullOrEmpty(state.regionalSnapshot) ? Math.Min(480, now) : state.regionalMinute;
			string source = Bundle, snapshot = state.regionalSnapshot;
			// The source and snapshot are copied into locals before the thread starts; as a
			// background thread it does not keep the process alive.
			worker = new System.Threading.Thread(() => Work(source, snapshot)) { Name = "Regional markets", IsBackground = true };
			worker.Start();
		}

		private static RegionalCampaign For(WorldMapState state, int now)
		{
			if (current == null || current.owner != state || current.seed != state.seed)
			{
				// The old worker is stopped and joined before the new one starts.
				Stop(); current = new RegionalCampaign(state, now);
			}
			return current;
		}

		public static void Advance(WorldMapState state, int now)
		{
			// Campaigns with generatorVersion below 2 never start a regional economy.
			if (state.generatorVersion < 2) return;
			RegionalCampaign campaign = For(state, now);
			// The target only moves forward; from minute 480, Advance(1000) lets the worker tick
			// 34 steps of 15 minutes and then 10.
			lock (campaign.gate) { campaign.Check(); campaign.target = Math.Max(now, campaign.target); System.Threading.Monitor.PulseAll(campaign.gate); }
		}

		private static void CheckLive(WorldMapState state)
		{
			if (current == null || current.owner != state || current.seed != state.seed) throw new InvalidOperationException("Regional economy is not bound to this campaign.");
		}

		public static string Query(WorldMapState state, string expression, string argument = null)
		{
			// Throws unless Advance has bound a campaign to this exact state and seed.
			CheckLive(state);
			return current.Call(js =>
			{
				if (argument != null) js.Argument(argument);
				return js.Run(expression, true);
			});
		}

		/// <summary>Stores the worker's current snapshot and minute in the campaign state.</summary>
		public static void Capture(WorldMapState state)
		{
			if (current == null || current.owner != state || current.seed != state.seed) return;
			int checkpoint = 0;
			// The lambda runs on the worker between ticks, so the minute recorded is the one the
			// snapshot was saved at.
			string snapshot = current.Call(js => { checkpoint = current.minute; return js.Run("RegionHost.save()", true); });
			state.regionalSnapshot = snapshot; state.regionalMinute = checkpoint;
		}

		private string Call(Func<RegionalScript, string> work)
		{
			lock (gate)
			{
				Check(); finished = false; request = work; System.Threading.Monitor.PulseAll(gate);
				while (!finished && failure == null) System.Threading.Monitor.Wait(gate);
				// A worker failure while waiting surfaces here as an exception rather than a stale
				// response.
				Check();
				return response;
			}
		}

		private void Check() { if (failure != null) throw new InvalidOperationException("Regional campaign stopped", failure); }

		private void Work(string source, string snapshot)
		{
			try
			{
				using (RegionalScript js = new RegionalScript(source, seed))
				{
					js.Argument(snapshot);
					// Loads the saved snapshot, then empties the shared argument variable before
					// any query uses it.
					js.Run("RegionHost.open(regionalArgument);regionalArgument='';", false);
					while (true)
					{
						Func<RegionalScript, string> call; int step;
						lock (gate)
						{
							while (!stopping && request == null && minute >= target) System.Threading.Monitor.Wait(gate);
							if (stopping) return;
							// A pending request is served before any tick, and ticks are at most
							// 15 minutes each, so queries are answered between steps of a long
							// catch-up.
							call = request; request = null; step = Math.Min(15, target - minute);
						}
						if (call != null)
						{
							// The script runs outside the lock, so Advance and waiting callers can
							// still take gate meanwhile.
							string result = call(js);
							lock (gate) { response = result; finished = true; System.Threading.Monitor.PulseAll(gate); }
						}
						else
						{
							js.Tick(step);
							lock (gate) minute += step;
						}
					}
				}
			}
			catch (Exception error)
			{
				// Any error ends the worker; the stored failure makes this and every later Check
				// throw it as the inner exception.
				lock (gate) { failure = error; System.Threading.Monitor.PulseAll(gate); }
			}
		}

		public void Dispose()
		{
			// The worker notices stopping at its next wait check, so a running tick or call
			// finishes before Join returns.
			lock (gate) { stopping = true; System.Threading.Monitor.PulseAll(gate); }
			worker.Join();
		}
	}
}
