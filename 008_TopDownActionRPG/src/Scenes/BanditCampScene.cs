using TopDownActionRPG.Campaign;
using TopDownActionRPG.Siege;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The bandit camp that SettlementBanditRaidController2D loads when a clearing party arrives:
    /// the battle with its ground, tent and tree art, the camera it pans and zooms, the unit
    /// catalog the squad is read from and the event system for its report panel. The battle
    /// builds the camp and the fight when it starts.
    /// </summary>
    public static class BanditCampScene
    {
        public static void Build()
        {
            new GameObject("Bandit Camp Battle").AddComponent<BanditCampBattle2D>().Configure(
                Resources.Load<Sprite>("BanditCamp/Grass"),
                Resources.Load<Sprite>("BanditCamp/Tent"),
                Resources.Load<Sprite>("BanditCamp/Tree"));

            var cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.position = new Vector3(0f, 0f, -10f);
            var camera = cameraObject.AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = 10f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.16f, 0.2f, 0.13f, 1f);
            cameraObject.AddComponent<AudioListener>();

            new GameObject("Unit Catalog").AddComponent<CampaignUnitCatalogProvider>()
                .Configure(Resources.Load<CampaignUnitCatalog>("Campaign/CampaignUnitCatalog"));
            new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));
        }
    }
}
