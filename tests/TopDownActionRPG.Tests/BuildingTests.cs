using System;
using System.Globalization;
using System.Linq;
using TopDownActionRPG.Items;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Settlement;
using TopDownActionRPG.UI;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace TopDownActionRPG.Tests
{
    // Job 3, building, in the village scene as the player plays it: choose a building from the build cards,
    // place it, let builders raise it, then move and demolish it.
    public class BuildingTests : IDisposable
    {
        private readonly GameLanguage language = GameLocalization.CurrentLanguage;
        private readonly GameSession session;

        public BuildingTests()
        {
            GameLocalization.SetLanguage(GameLanguage.English);
            session = new GameSession("SettlementSandbox");
        }

        public void Dispose()
        {
            session.Dispose();
            GameLocalization.SetLanguage(language);
        }

        [Fact]
        public void ABuildingFromTheBuildCardsIsRefusedOnTakenGroundPlacedOnFreeGroundRaisedMovedAndDemolished()
        {
            session.Run("frames 5", "click Begin", "click Manage", "frames 15", "click Work", "frames 15");
            var cards = UnityEngine.Object.FindAnyObjectByType<SettlementCardMenu2D>();
            Click(cards.FindCard("role_Builder"));
            session.Run("frames 15", "click +", "frames 2", "click +", "frames 2", "click +", "frames 2");
            Click(GameObject.Find("Simulation Speed4").GetComponent<Button>());
            var inventory = GameObject.Find("Player").GetComponent<ItemInventory2D>();
            ItemDefinition wood = Resources.Load<ItemDefinition>("Items/resource_wood");
            int woodBefore = inventory.GetCount(wood);

            // B opens the build cards on their first page; E turns to the second, where the wooden fence is the
            // fourth card. Over a founder's cottage the game names why it refuses the ground.
            session.Run("key B", "frames 1", "key E", "frames 1", "key Digit4", "frames 1");
            Point(new Vector2(40f, 30f));
            string refused = session.Run("frames 2", "screen");
            Assert.Contains("Wooden Fence", refused);
            Assert.Contains("Another building is in the way", refused);
            Point(new Vector2(33f, 34f));
            Assert.Contains("Left-click to place the blueprint", session.Run("frames 2", "screen"));
            session.Run("mouseclick " + Screen(new Vector2(33f, 34f)), "frames 2", "key Escape", "frames 2");

            PlacedBuilding2D fence = UnityEngine.Object.FindObjectsByType<PlacedBuilding2D>(FindObjectsInactive.Exclude)
                .Single(building => building.Definition.BuildingId == "building_wooden_fence");
            Assert.Equal(new Vector2Int(33, 34), fence.Anchor);
            Assert.Equal(woodBefore - 2, inventory.GetCount(wood));
            Assert.False(fence.IsOperational);
            for (int frames = 0; frames < 600 && !fence.IsOperational; frames += 20) session.Run("frames 20");
            Assert.True(fence.IsOperational, "the builders did not raise the fence");

            // The Move card picks the fence up and a click on free ground sets it down; N marks it and a second
            // click demolishes it, giving its wood back.
            session.Run("click Orders", "frames 15", "click Move building", "frames 2");
            Point(new Vector2(33f, 34f));
            session.Run("mouseclick " + Screen(new Vector2(33f, 34f)), "frames 2");
            Point(new Vector2(31f, 35f));
            session.Run("mouseclick " + Screen(new Vector2(31f, 35f)), "frames 2");
            Assert.Equal(new Vector2Int(31, 35), fence.Anchor);
            session.Run("key N", "frames 1");
            Point(new Vector2(31f, 35f));
            session.Run("mouseclick " + Screen(new Vector2(31f, 35f)), "frames 1", "mouseclick " + Screen(new Vector2(31f, 35f)), "frames 2");
            Assert.True(fence == null);
            Assert.Equal(woodBefore, inventory.GetCount(wood));
            Assert.Equal(0, session.Exceptions);
        }

        private void Point(Vector2 world) => session.Run("mouse " + Screen(world));

        private void Click(Selectable control)
        {
            var rect = (RectTransform)control.transform;
            Vector2 point = RectTransformUtility.WorldToScreenPoint(null, rect.TransformPoint(rect.rect.center));
            session.Run(FormattableString.Invariant($"mouseclick {point.x} {point.y}"), "frames 2");
        }

        private static string Screen(Vector2 world)
        {
            Vector3 point = Camera.main.WorldToScreenPoint(world);
            return FormattableString.Invariant($"{point.x} {point.y}");
        }
    }
}
