/*
 * Draws a fixed-size immediate-mode status panel near the top-left of the screen's safe area on
 * every OnGUI pass. It reads the siege flow, combat director and squad command controller that
 * Configure supplies. All text comes from localization keys. The phase name appears in the wave
 * line and also serves as the result headline once the battle is over. Styles and their background
 * texture are built on the first draw.
 */
using TopDownActionRPG.Combat;
using TopDownActionRPG.Combat.Commands;
using TopDownActionRPG.Localization;
using UnityEngine;

namespace TopDownActionRPG.Siege
{
    [DisallowMultipleComponent]
    public sealed class SiegeBattleOverlay2D : MonoBehaviour
    {
        [SerializeField] private SiegeBattleFlow2D flow;
        [SerializeField] private TeamCombatDirector2D director;
        [SerializeField] private CombatSquadCommandController2D commandController;
        [SerializeField] private Font font;

        private GUIStyle panel;
        private GUIStyle title;
        private GUIStyle body;
        private GUIStyle result;
        private Texture2D background;

        public void Configure(SiegeBattleFlow2D battleFlow, TeamCombatDirector2D battleDirector,
            CombatSquadCommandController2D commands, Font uiFont)
        {
            flow = battleFlow;
            director = battleDirector;
            commandController = commands;
            font = uiFont;
        }

        private void OnGUI()
        {
            // Hides the panel while the pause menu blocks input.
            if (TopDownActionRPG.GameSave.CampaignPauseMenu.BlocksInput)
            {
                return;
            }

            // Only the flow is required. A null director or command controller falls back to zero
            // counts or the disabled-squad message.
            if (flow == null)
            {
                return;
            }

            EnsureStyles();
            Rect safeArea = Screen.safeArea;
            float width = 430f;
            float height = 224f;
            // Inset 14 pixels from the safe-area corner, so the panel stays clear of display
            // cutouts.
            Rect panelRectangle = new Rect(
                safeArea.xMin + 14f,
                safeArea.yMin + 14f,
                width,
                height);
            GUI.Box(panelRectangle, GUIContent.none, panel);
            // The content is inset 14 pixels on each side and 10 at the top and bottom, which
            // leaves 402 by 204 pixels.
            GUILayout.BeginArea(new Rect(
                panelRectangle.x + 14f,
                panelRectangle.y + 10f,
                panelRectangle.width - 28f,
                panelRectangle.height - 20f));

            // The key is built from the enum name, so each SiegeBattlePhase value needs a matching
            // entry such as siege.phase.Defending.
            string phaseText = TopDownActionRPG.Localization.GameLocalization.Get(
                "siege.phase." + flow.Phase.ToString());
            GUILayout.Label(TopDownActionRPG.Localization.GameLocalization.Get(
                "siege.pass_title"), title);
            GUILayout.Label(GameLocalization.Format("siege.wave", phaseText,
                flow.CurrentWave, flow.TotalWaves), body);
            GUILayout.Label(GameLocalization.Format("siege.strength",
                director?.AliveAllies ?? 0, director?.AliveEnemies ?? 0), body);
            GUILayout.Label(GameLocalization.Format("siege.line",
                flow.TownIntegrity, flow.MaximumTownIntegrity,
                flow.BreachedEnemies), body);
            GUILayout.Label(GameLocalization.Format("siege.structures",
                flow.StandingStructures, flow.AverageStructureHealth), body);

            // A finished battle shows the result and the leave prompt, matching the Enter/E
            // handling in SiegeBattleFlow2D. Otherwise the panel shows squad status and orders.
            if (flow.Phase == SiegeBattlePhase.Victory ||
                flow.Phase == SiegeBattlePhase.Defeat)
            {
                GUILayout.Space(4f);
                GUILayout.Label(phaseText, result);
                GUILayout.Label(GameLocalization.Get("siege.leave"), body);
            }
            else
            {
                GUILayout.Space(4f);
                GUILayout.Label(commandController?.StatusText ??
                    TopDownActionRPG.Localization.GameLocalization.Get("squad.disabled"), body);
                GUILayout.Label(TopDownActionRPG.Localization.GameLocalization.Get("battle.orders"), body);
            }

            GUILayout.EndArea();
        }

        private void EnsureStyles()
        {
            // panel doubles as the built flag, since all four styles are created together.
            // GUI.skin is only usable inside OnGUI, which is why this runs from there.
            if (panel != null)
            {
                return;
            }

            // A 1×1 texture stretched over the box gives the panel a nearly opaque dark fill.
            background = new Texture2D(1, 1);
            background.SetPixel(0, 0, new Color(0.055f, 0.070f, 0.045f, 0.90f));
            background.Apply();
            panel = new GUIStyle(GUI.skin.box) { normal = { background = background } };
            title = new GUIStyle(GUI.skin.label)
            {
                font = font,
                fontSize = 23,
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(0.94f, 0.88f, 0.65f) }
            };
            body = new GUIStyle(GUI.skin.label)
            {
                font = font,
                fontSize = 16,
                normal = { textColor = Color.white }
            };
            // Copies body, so it keeps the font and then enlarges and recolours the text.
            result = new GUIStyle(body)
            {
                fontSize = 21,
                fontStyle = FontStyle.Bold,
                normal = { textColor = new Color(1f, 0.75f, 0.32f) }
            };
        }
    }
}
