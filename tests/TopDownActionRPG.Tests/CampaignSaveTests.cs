using TopDownActionRPG.GameSave;
using UnityEngine.SceneManagement;
using Xunit;

namespace TopDownActionRPG.Tests
{
    // The game's own save controller, in the player's loop, refuses a slot that holds no save.
    public class CampaignSaveTests
    {
        [Fact]
        public void AnEmptySlotRefusesToLoad()
        {
            using (new GameSession())
            {
                Assert.False(CampaignSaveController.TryLoadSlot(2, out string error));
                Assert.False(string.IsNullOrEmpty(error));
                Assert.Equal("StartMenu", SceneManager.GetActiveScene().name);
            }
        }
    }
}
