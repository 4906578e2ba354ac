using System;
using System.IO;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.GameSave;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

namespace TopDownActionRPG.Tests
{
    // Starts, saves and loads a campaign through the game's own save controller, in the player's loop.
    public class CampaignSaveTests : IDisposable
    {
        private readonly Player.ScriptRunner runner = new Player.ScriptRunner(TextWriter.Null);

        public CampaignSaveTests()
        {
            Environment.SetEnvironmentVariable("TOPDOWN_DATA_PATH", Path.Combine(Path.GetTempPath(), "topdown-" + Guid.NewGuid()));
            PlayerLoopHost.Reset();
            PlayerLoopHost.Boot("StartMenu");
        }

        public void Dispose() => PlayerLoopHost.Reset();

        [Fact]
        public void ANewCampaignSavedToASlotLoadsBack()
        {
            Assert.True(CampaignSaveController.StartNewGame("SettlementSandbox"));
            runner.Execute("frames 3");
            Assert.True(CampaignSaveController.SaveManualSlot(1, "test", true), CampaignSaveController.LastLoadMessage);
            CampaignSaveSlotInfo slot = CampaignSaveController.InspectSlot(1);
            Assert.True(slot.IsValid, slot.Error);

            Assert.True(CampaignSaveController.TryLoadSlot(1, out string error), error);
            runner.Execute("frames 3");
            Assert.Equal("SettlementSandbox", SceneManager.GetActiveScene().name);
            Assert.Equal(slot.Metadata.campaignId, CampaignSession.State.campaignId);
        }

        [Fact]
        public void AnEmptySlotRefusesToLoad()
        {
            Assert.False(CampaignSaveController.TryLoadSlot(2, out string error));
            Assert.False(string.IsNullOrEmpty(error));
            Assert.Equal("StartMenu", SceneManager.GetActiveScene().name);
        }
    }
}
