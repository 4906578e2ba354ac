/*
 * Runs the bandit camp clearing battle. Start sends the player back to the settlement scene unless
 * the campaign's camp clearing is in the fighting phase. Otherwise it builds a navigation grid and
 * the camp terrain, adds a melee controller and waits for it to be ready. It then deploys the
 * pending expedition squad against generated defenders, unless the controller already holds this
 * clearing's encounter. When the battle resolves, the result goes to the campaign clearing rules
 * and an autosave is requested. Each frame a report overlay and return button are refreshed, and
 * the main camera pans and zooms inside the 44 by 32 arena.
 */
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.UI;
using TopDownActionRPG.WorldMap;
using TopDownActionRPG.World.Simulation;
using System.Collections;
using System;
using System.Linq;
using UnityEngine.EventSystems;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using TMPro;

namespace TopDownActionRPG.Siege
{
    public sealed class BanditCampBattle2D : MonoBehaviour
    {
        [SerializeField] private Sprite grass;
        [SerializeField] private Sprite tent;
        [SerializeField] private Sprite tree;
        private SettlementMeleeController2D battle;
        private TextMeshProUGUI report;
        private Button homeButton;
        private Sprite floorSprite;

        /// <summary>
        /// Assigns all three sprites in one tuple assignment. This only affects the camp if it is
        /// called before Start reaches BuildTerrain, which reads these fields.
        /// </summary>
        public void Configure(Sprite floor, Sprite shelter, Sprite foliage)
        {
            (grass, tent, tree) = (floor, shelter, foliage);
        }

        /// <summary>
        /// Runs as a coroutine so it can wait across frames for the melee controller to become
        /// ready.
        /// </summary>
        private IEnumerator Start()
        {
            BanditCampState camp = CampaignSession.State.worldMap.banditCamp;
            // The null-conditional chain makes a missing camp or clearing count as not fighting,
            // which also leads back to the settlement.
            if (camp?.clearing?.phase != BanditClearingPhase.Fighting)
            {
                SceneManager.LoadScene("SettlementSandbox");
                yield break;
            }
            DynamicNavigationGrid2D grid = gameObject.AddComponent<DynamicNavigationGrid2D>();
            // The rectangle is centred on the origin with the same 44 by 32 size as the tiled
            // floor and the camera clamp in Update.
            grid.Configure(new Rect(-22, -16, 44, 32), 0.5f, 0.25f);
            foreach (ItemDefinition item in ProductionCatalog.Load().Items) { CampaignSession.RegisterItem(item); }
            BuildTerrain(grid);
            battle = gameObject.AddComponent<SettlementMeleeController2D>();
            // Polls once per frame until the controller reports ready. Resolved is subscribed only
            // after this point.
            while (!battle.IsReady) { yield return null; }
            battle.Resolved += OnResolved;
            // When the controller's encounter id already equals this clearing's id, the existing
            // encounter is kept and no new defense is started.
            if (battle.State.encounterId != camp.clearing.id)
            {
                BanditRaidSettings settings = BanditThreatSettingsAsset.Rules;
                // Builds one deployment per defender, each taking health, speed and damage from
                // the threat rules asset. A defender count of zero yields an empty array.
                SettlementEnemyDeployment[] enemies = Enumerable.Range(0, camp.clearing.defenders)
                    .Select(i => new SettlementEnemyDeployment
                    {
                        Style = i % 3 == 2 ? RigidWeaponStyle.Spear : RigidWeaponStyle.Spear,
                        MaximumHealth = settings.enemyHealth, Speed = settings.enemySpeed, Damage = settings.enemyDamage
                    })
                    .ToArray();
                // A rejected deployment throws, which ends Start before the report overlay is
                // built.
                if (!battle.BeginDefense(CampaignSession.State.pendingExpedition.squadUnitIds, enemies.Length, new Vector2(7, 0), out string error, false, enemies, false, camp.clearing.id, new Vector2(-15, 0)))
                {
                    throw new InvalidOperationException($"Camp deployment rejected: {error}");
                }
            }
            BuildReport();
            // Handles a battle whose state is already resolved at this point, so the clearing
            // rules still run for it.
            if (battle.State.resolved) { OnResolved(battle.State.victory); }
        }

        private void BuildTerrain(DynamicNavigationGrid2D grid)
        {
            // Local helper that places a sorted sprite and registers it with the grid as an
            // obstacle of the given footprint. It does nothing when the sprite is null.
            void Prop(string name, Sprite sprite, Vector2 point, Vector2 footprint)
            {
                if (sprite == null) { return; }
                GameObject item = new GameObject(name);
                item.transform.SetParent(transform, false);
                item.transform.position = point;
                SpriteRenderer renderer = item.AddComponent<SpriteRenderer>();
                renderer.sprite = sprite;
                item.AddComponent<TopDownSpriteSorter>().Configure(renderer);
                item.AddComponent<NavigationObstacle2D>().Configure(grid, footprint);
            }
            SpriteRenderer floor = new GameObject("Camp grass").AddComponent<SpriteRenderer>();
            floor.transform.SetParent(transform, false);
            // Tiled draw mode needs a Full Rect mesh, so a new sprite is made from the grass
            // texture. This component owns that sprite and destroys it in OnDestroy.
            floorSprite = Sprite.Create(grass.texture, grass.rect, new Vector2(0.5f, 0.5f), grass.pixelsPerUnit, 0, SpriteMeshType.FullRect);
            floor.sprite = floorSprite;
            floor.drawMode = SpriteDrawMode.Tiled;
            floor.size = new Vector2(44, 32);
            floor.color = new Color(0.80f, 0.85f, 0.74f);
            floor.sortingLayerName = "Ground";
            Prop("Bandit tent", tent, new Vector2(8, 5), new Vector2(3, 1.4f));
            Prop("Bandit tent", tent, new Vector2(11, -4), new Vector2(3, 1.4f));
            // Places 16 trees along x from -18 to 18 (i = 15 gives -18 + 36) in steps of 2.4. Even
            // indices go on the row at y = 11 and odd ones on the row at y = -11.
            for (int i = 0; i < 16; i++) { Prop("Camp woodland", tree, new Vector2(-18 + i * 2.4f, i % 2 == 0 ? 11 : -11), new Vector2(.6f, .5f)); }
            // The campfire sprite is loaded at runtime. If it is not found, Prop skips the
            // campfire.
            Prop("Campfire", ArtResources.Load<Sprite>("VillageCampfire"), new Vector2(5, 3), new Vector2(.65f, .5f));
        }

        private void BuildReport()
        {
            GameObject canvasObject = new GameObject("Camp expedition report", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            canvasObject.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            canvasObject.GetComponent<Canvas>().sortingOrder = 32002;
            CanvasScaler scaler = canvasObject.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1120, 630);
            TMP_FontAsset font = RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset);
            RectTransform panel = SettlementPanelWidgets.Box(canvasObject.transform, new Vector2(800, 84), new Vector2(0, 250), new Color(.10f, .14f, .12f, .96f), "Panel");
            // The label auto-sizes between 11 and 16 points. Its text is written every frame by
            // Update.
            report = SettlementPanelWidgets.Label(panel, font, new Vector2(530, 70), new Vector2(-100, 0), "", 16, TextAlignmentOptions.Center, "Text");
            report.enableAutoSizing = true; report.fontSizeMin = 11; report.fontSizeMax = 16;
            report.color = new Color(.94f,.96f,.90f);
            // Clicking the button calls ReturnHome. The button starts with empty text, and its
            // caption is set each frame in Update.
            homeButton = SettlementPanelWidgets.Button(panel, font, new Vector2(175, 36), new Vector2(285, 0), "", ReturnHome, new Vector2(3,2), new Color(.36f,.51f,.37f), "Panel", "Text");
            homeButton.name = "Return from bandit camp";
            homeButton.GetComponentInChildren<TextMeshProUGUI>().color = new Color(.94f,.96f,.90f);
        }

        private void OnResolved(bool victory)
        {
            CampaignState state = CampaignSession.State;
            // Converts the settlement clock to minutes since the start of day 1. For example, day
            // 3, hour 5, minute 30 gives 2 × 1440 + 300 + 30 = 3210.
            double elapsed = (state.settlement.day - 1) * 24d * 60 + state.settlement.hour * 60 + state.settlement.minute;
            BanditClearingRules.Resolve(state, elapsed);
            CampaignSaveController.RequestAutosave(0.75f);
            SettlementMeleeHud2D.CloseResolved();
        }

        public void ReturnHome()
        {
            // Does nothing before Start has added the controller and while the battle is still
            // running.
            if (battle == null || battle.IsRunning) { return; }
            // Resets the game speed to 1 before leaving the scene.
            GameTime.SetSpeed(1); SceneManager.LoadScene("SettlementSandbox");
        }

        private void Update()
        {
            // While the pause menu blocks input, both the report refresh and the camera control
            // are skipped.
            if (CampaignPauseMenu.BlocksInput) { return; }
            if (report != null) { BanditClearingState state = CampaignSession.State.worldMap.banditCamp.clearing;
                // Picks the message in order: the controls while the battle runs, then no
                // survivors, then victory, otherwise withdrawn. Because survivors are checked
                // before victory, a win with zero survivors shows the no-survivors text.
                report.text = Localize(battle.IsRunning ? "bandit.clear_controls" : state.survivors == 0 ? "bandit.clear_no_survivors" : state.victory ? "bandit.clear_victory" : "bandit.clear_withdrawn");
                // After the battle, appends a result line with the casualty count and the
                // recovered quantity.
                if(!battle.IsRunning)report.text+="\n"+GameLocalization.Format("bandit.clear_result", new object[] { state.casualties, state.recoveredQuantity });
                homeButton.interactable = !battle.IsRunning;homeButton.GetComponentInChildren<TextMeshProUGUI>().text=Localize("bandit.clear_return");
            }
            Keyboard keyboard = Keyboard.current; Mouse mouse = Mouse.current; Camera camera = Camera.main;
            if (camera == null) { return; }
            Vector3 input = Vector3.zero;
            // Maps A/D and W/S to x and y axes, each from -1 to 1.
            if (keyboard != null) { input.x = (keyboard.dKey.isPressed ? 1:0) - (keyboard.aKey.isPressed ? 1:0); input.y = (keyboard.wKey.isPressed ? 1:0) - (keyboard.sKey.isPressed ? 1:0); }
            // Uses unscaled delta time, so panning at 12 units per second does not depend on the
            // game speed.
            camera.transform.position += input * 12f * Time.unscaledDeltaTime;
            // The scroll wheel zooms only when the pointer is not over UI. The orthographic size
            // stays within 5 to 15.
            if (mouse != null && EventSystem.current?.IsPointerOverGameObject() != true) { camera.orthographicSize = Mathf.Clamp(camera.orthographicSize - mouse.scroll.ReadValue().y * .5f, 5, 15); }
            // Limits are the arena half extents (22 and 16) minus the visible half extents. For
            // example, size 10 at 16:9 aspect gives a half width of 17.78, so x is limited to
            // ±4.22 and y to ±6. The horizontal limit is floored at 0 so a view wider than the
            // arena stays centred.
            float horizontal = Mathf.Max(0, 22 - camera.orthographicSize * camera.aspect); float vertical = 16 - camera.orthographicSize;
            Vector3 position = camera.transform.position; position.x = Mathf.Clamp(position.x, -horizontal, horizontal); position.y = Mathf.Clamp(position.y, -vertical, vertical); camera.transform.position = position;
        }

        private static string Localize(string key) => GameLocalization.Get(key);
        /// <summary>
        /// Removes the Resolved handler and destroys the floor sprite created at runtime, which
        /// this component owns.
        /// </summary>
        private void OnDestroy() { if (battle != null) { battle.Resolved -= OnResolved; } if (floorSprite != null) { Destroy(floorSprite); } }
    }
}
