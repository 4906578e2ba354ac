/*
 * Draws the expedition's immediate-mode GUI in two modes. While no result has been handed over, a
 * small corner panel lists the spoils gathered so far from ExpeditionRunContext. Once ShowResult
 * supplies a result, a centered summary panel replaces it, showing the title, supplies, kill
 * breakdown, survivors, duration and experience. Nothing is drawn until Configure or the inspector
 * sets a camp. Styles and a one-pixel background texture are built lazily on the first OnGUI call,
 * and the texture is destroyed with the component; the return button and RequestReturn both raise
 * ReturnRequested, but only after a result exists.
 */
using System;
using System.Collections.Generic;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Localization;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TopDownActionRPG.Expedition
{
    [DisallowMultipleComponent]
    public sealed class ExpeditionResultPresenter2D : MonoBehaviour
    {
        [SerializeField] private OrcCampDefinition camp;
        [SerializeField] private Font uiFont;

        /// <summary>
        /// Null while the battle is still running; OnGUI uses this to choose between the live
        /// spoils panel and the result panel.
        /// </summary>
        private ExpeditionResult result;
        private GUIStyle panelStyle;
        private GUIStyle titleStyle;
        private GUIStyle headingStyle;
        private GUIStyle bodyStyle;
        private GUIStyle centeredStyle;
        private GUIStyle buttonStyle;
        /// <summary>
        /// Owned by this component and destroyed in OnDestroy, since HideAndDontSave keeps it from
        /// being cleaned up with the scene.
        /// </summary>
        private Texture2D panelTexture;

        public event Action ReturnRequested;

        /// <summary>
        /// The font is copied into the styles only when EnsureStyles first builds them, so a font
        /// passed after the first OnGUI call leaves the existing styles unchanged.
        /// </summary>
        public void Configure(OrcCampDefinition definition, Font font = null)
        {
            camp = definition;
            uiFont = font;
        }

        public void ShowResult(ExpeditionResult expeditionResult)
        {
            result = expeditionResult;
        }

        /// <summary>
        /// Does nothing while result is null, so the return event cannot fire during a battle that
        /// has not produced a result.
        /// </summary>
        public void RequestReturn()
        {
            if (result != null)
            {
                ReturnRequested?.Invoke();
            }
        }

        private void OnGUI()
        {
            if (camp == null)
            {
                return;
            }

            // Must run inside OnGUI, because the styles are copied from GUI.skin, which Unity only
            // exposes during GUI calls.
            EnsureStyles();

            if (result == null)
            {
                DrawLiveSpoils();
                return;
            }

            DrawResult();
        }

        private void DrawLiveSpoils()
        {
            IReadOnlyList<ExpeditionRewardStack> spoils = ExpeditionRunContext.GetLiveSpoils();
            // Each spoils row takes 31 pixels below a 68-pixel header, so three stacks give 161;
            // Mathf.Max keeps an empty list at 82 instead of 68.
            float height = 68f + spoils.Count * 31f;
            Rect safeArea = Screen.safeArea;
            // Screen.safeArea has a bottom-left origin while GUI uses top-left, so Screen.height -
            // safeArea.yMax is the top inset. On a full 1920x1080 safe area the panel lands at x
            // 1668 (236 wide plus a 16 margin from the right) and y 16.
            Rect panel = new Rect(safeArea.xMax - 252f, Screen.height - safeArea.yMax + 16f, 236f, Mathf.Max(82f, height));
            GUI.Box(panel, GUIContent.none, panelStyle);
            GUI.Label(new Rect(panel.x + 14f, panel.y + 10f, panel.width - 28f, 24f),
                GameLocalization.Get("expedition.result.live_spoils"),
                headingStyle);
            GUI.Label(new Rect(panel.x + 14f, panel.y + 34f, panel.width - 28f, 22f),
                GameLocalization.Format("expedition.result.live_summary", ExpeditionRunContext.DefeatedEnemies, ExpeditionRunContext.EarnedExperience),
                bodyStyle);
            for (int index = 0; index < spoils.Count; index++)
            {
                ExpeditionRewardStack stack = spoils[index];
                // Rows start 60 below the panel top and step by the same 31 used in the height
                // formula, so the last row stays inside the box.
                float y = panel.y + 60f + index * 31f;
                DrawSprite(new Rect(panel.x + 14f, y, 24f, 24f), stack.Item.Icon);
                GUI.Label(new Rect(panel.x + 46f, y + 1f, panel.width - 60f, 24f),
                    $"{stack.Item.DisplayName}  x{stack.Quantity}",
                    bodyStyle);
            }
        }

        private void DrawResult()
        {
            Rect safeArea = Screen.safeArea;
            // Capped at 570 but always leaves 16 pixels on each side of the safe area; a 400-wide
            // safe area gives a 368-wide panel.
            float width = Mathf.Min(570f, safeArea.width - 32f);
            float height = Mathf.Min(520f, safeArea.height - 32f);
            Rect panel = new Rect(safeArea.center.x - width * 0.5f, safeArea.center.y - height * 0.5f, width, height);
            GUI.Box(panel, GUIContent.none, panelStyle);

            string title = result.WasVictory
                ? GameLocalization.Get("expedition.result.victory")
                : GameLocalization.Get("expedition.result.defeat");
            GUI.Label(new Rect(panel.x + 24f, panel.y + 20f, panel.width - 48f, 42f), title, titleStyle);
            GUI.Label(new Rect(panel.x + 24f, panel.y + 61f, panel.width - 48f, 28f), result.Camp.DisplayName, centeredStyle);

            GUI.Label(new Rect(panel.x + 40f, panel.y + 102f, 220f, 25f), GameLocalization.Get("expedition.result.supplies"), headingStyle);
            IReadOnlyList<ExpeditionRewardStack> rewards = result.Rewards;
            // With no rewards the message is shown and the loop below draws nothing.
            if (rewards.Count == 0)
            {
                GUI.Label(new Rect(panel.x + 42f, panel.y + 138f, 300f, 25f), GameLocalization.Get("expedition.result.no_supplies"), bodyStyle);
            }

            for (int index = 0; index < rewards.Count; index++)
            {
                ExpeditionRewardStack stack = rewards[index];
                // Reward rows step by 42 from 136, so the first four start at 136, 178, 220 and
                // 262, while the stats block begins at 310.
                float y = panel.y + 136f + index * 42f;
                DrawSprite(new Rect(panel.x + 42f, y, 32f, 32f), stack.Item.Icon);
                GUI.Label(new Rect(panel.x + 88f, y + 4f, 310f, 28f),
                    $"{stack.Item.DisplayName}     +{stack.Quantity}",
                    bodyStyle);
            }

            float statsTop = panel.y + 310f;
            GUI.Label(new Rect(panel.x + 42f, statsTop, panel.width - 84f, 28f),
                GameLocalization.Format("expedition.result.defeated",
                    result.DefeatedEnemies, result.DefeatedRegularEnemies, result.DefeatedEliteEnemies, result.DefeatedWarlords),
                bodyStyle);
            GUI.Label(new Rect(panel.x + 42f, statsTop + 30f, panel.width - 84f, 28f),
                GameLocalization.Format("expedition.result.survivors", result.SurvivingAllies, result.TotalAllies),
                bodyStyle);
            GUI.Label(new Rect(panel.x + 42f, statsTop + 60f, panel.width - 84f, 28f),
                GameLocalization.Format("expedition.result.duration", result.Duration),
                bodyStyle);
            // Counts the units not classified as SevereInjury, using the same classification the
            // campaign applies. This is shown next to the number of experience awards.
            int grantCount = 0;
            foreach (ExpeditionUnitReport unitReport in result.UnitReports)
            {
                if (CampaignSession.ClassifyBattleReport(unitReport) != CampaignUnitCondition.SevereInjury)
                {
                    grantCount++;
                }
            }
            // Arguments are the total experience, the number of previewed awards and the count of
            // non-severely-injured units computed above.
            GUI.Label(new Rect(panel.x + 42f, statsTop + 90f, panel.width - 84f, 28f),
                GameLocalization.Format("expedition.result.experience", result.ExperienceReward, result.ExperienceAwards.Count, grantCount),
                bodyStyle);
            if (!result.WasVictory)
            {
                // Only on defeat, a note that the gathered loot is kept is drawn beneath the
                // experience line.
                GUI.Label(new Rect(panel.x + 42f, statsTop + 106f, panel.width - 84f, 24f),
                    GameLocalization.Get("expedition.result.defeat_loot_kept"),
                    centeredStyle);
            }

            // The 350-wide button is centered horizontally and sits 74 pixels above the panel's
            // bottom edge.
            Rect returnButton = new Rect(panel.center.x - 175f, panel.yMax - 74f, 350f, 48f);
            if (GUI.Button(returnButton, GameLocalization.Get("expedition.result.return"), buttonStyle))
            {
                RequestReturn();
            }
        }

        /// <summary>
        /// panelStyle is assigned together with every other style here, so its null check alone
        /// tells whether all of them still need building.
        /// </summary>
        private void EnsureStyles()
        {
            if (panelStyle != null)
            {
                return;
            }

            // A 1x1 texture stretched by the box style gives the panel its flat, nearly opaque
            // dark background.
            panelTexture = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
            panelTexture.SetPixel(0, 0, new Color(0.055f, 0.065f, 0.080f, 0.96f));
            panelTexture.Apply();
            panelStyle = new GUIStyle(GUI.skin.box);
            panelStyle.normal.background = panelTexture;

            titleStyle = new GUIStyle(GUI.skin.label)
            {
                font = uiFont,
                alignment = TextAnchor.MiddleCenter,
                fontSize = 25,
                fontStyle = FontStyle.Bold
            };
            titleStyle.normal.textColor = new Color(0.93f, 0.81f, 0.48f);

            headingStyle = new GUIStyle(GUI.skin.label) { font = uiFont, fontSize = 15, fontStyle = FontStyle.Bold };
            headingStyle.normal.textColor = new Color(0.73f, 0.86f, 0.72f);

            bodyStyle = new GUIStyle(GUI.skin.label) { font = uiFont, fontSize = 15 };
            bodyStyle.normal.textColor = Color.white;

            // Copies bodyStyle, so it inherits its font, size and white text, and only changes the
            // alignment and weight.
            centeredStyle = new GUIStyle(bodyStyle) { alignment = TextAnchor.MiddleCenter, fontStyle = FontStyle.Bold };
            buttonStyle = new GUIStyle(GUI.skin.button) { font = uiFont, fontSize = 16, fontStyle = FontStyle.Bold };
        }

        private void OnDestroy()
        {
            if (panelTexture != null)
            {
                Destroy(panelTexture);
            }
        }

        /// <summary>
        /// Converts the sprite's pixel rectangle into normalized texture coordinates so an atlas
        /// sprite draws only its own region; a 32x32 sprite at (64, 0) in a 256x256 texture maps to
        /// (0.25, 0, 0.125, 0.125). A missing sprite or texture draws nothing.
        /// </summary>
        private static void DrawSprite(Rect target, Sprite sprite)
        {
            if (sprite == null || sprite.texture == null)
            {
                return;
            }

            Rect source = sprite.textureRect;
            Texture2D texture = sprite.texture;
            Rect texCoords = new Rect(
                source.x / texture.width,
                source.y / texture.height,
                source.width / texture.width,
                source.height / texture.height);
            GUI.DrawTextureWithTexCoords(target, texture, texCoords, true);
        }
    }
}
