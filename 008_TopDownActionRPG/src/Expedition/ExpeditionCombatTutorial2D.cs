/*
 * Runs a one-time combat command tutorial that pauses game time and steps through five stages:
 * introduction, camera movement, squad selection, issuing an order, and a final retreat
 * explanation. Update advances the middle stages from keyboard input and from the command
 * controller's state. OnGUI draws the localized panel and the buttons that leave the first and
 * last stages. Finishing the last stage records completion in the campaign story, so Start
 * disables the tutorial in later battles. OnDisable releases the time pause if it is still held.
 */
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat.Commands;
using TopDownActionRPG.Localization;
using TopDownActionRPG.World.Simulation;
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDownActionRPG.Expedition
{
    [DisallowMultipleComponent]
    public sealed class ExpeditionCombatTutorial2D : MonoBehaviour
    {
        /// <summary>
        /// Stages only ever move forward, one step at a time, in this order.
        /// </summary>
        private enum Stage { Introduction, Camera, Selection, Command, Retreat, Done }
        private CombatSquadCommandController2D commands;
        private Font uiFont;
        private Stage stage;
        private bool paused;

        /// <summary>
        /// Becomes false once the component is disabled or the tutorial reaches Done.
        /// </summary>
        public bool IsInProgress => isActiveAndEnabled && stage != Stage.Done;

        public void Configure(CombatSquadCommandController2D controller, Font font = null)
        {
            commands = controller;
            uiFont = font;
        }

        private void Start()
        {
            // When the story already records completion, both the tutorial and the pause are
            // skipped.
            if (CampaignSession.Story.combatCommandTutorialCompleted)
            {
                enabled = false;
                return;
            }
            // The pause is registered with this component as its owner, and the paused flag
            // records that it still has to be released.
            GameTime.Pause(this);
            paused = true;
        }

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            // During the Camera stage, any WASD or arrow key press moves on to Selection.
            if (stage == Stage.Camera && keyboard != null && (
                keyboard.wKey.wasPressedThisFrame || keyboard.aKey.wasPressedThisFrame ||
                keyboard.sKey.wasPressedThisFrame || keyboard.dKey.wasPressedThisFrame || keyboard.upArrowKey.wasPressedThisFrame ||
                keyboard.downArrowKey.wasPressedThisFrame || keyboard.leftArrowKey.wasPressedThisFrame || keyboard.rightArrowKey.wasPressedThisFrame))
            {
                stage = Stage.Selection;
            }
            else if (stage == Stage.Selection && commands?.HasSelection == true) stage = Stage.Command;
            else if (stage == Stage.Command && commands != null && commands.CurrentOrder != SquadCommandOrder.None) stage = Stage.Retreat;
        }

        private void OnDisable()
        {
            // Releases only while the pause is still held, so disabling after the final button
            // does not release a second time.
            if (paused)
            {
                GameTime.Release(this);
                paused = false;
            }
        }

        private void OnGUI()
        {
            if (stage == Stage.Done) return;

            // Swaps in the configured font for this frame's drawing; the previous skin font is
            // restored at the end.
            Font previousFont = GUI.skin.font;
            if (uiFont != null) GUI.skin.font = uiFont;

            // The panel is 630 by 150 pixels, centred horizontally and 185 pixels above the bottom
            // edge. On a 1920 by 1080 screen it starts at x 645, y 895.
            Rect panel = new Rect(Screen.width * 0.5f - 315f, Screen.height - 185f, 630f, 150f);
            GUI.Box(panel, GameLocalization.Get("tutorial.combat.title"));
            // The fallback branch covers Retreat, because Done has already returned above.
            string key = stage switch
            {
                Stage.Introduction => "tutorial.combat.intro",
                Stage.Camera => "tutorial.combat.camera",
                Stage.Selection => "tutorial.combat.select",
                Stage.Command => "tutorial.combat.command",
                _ => "tutorial.combat.retreat",
            };
            GUI.Label(new Rect(panel.x + 24f, panel.y + 40f, panel.width - 48f, 55f), GameLocalization.Get(key));

            // Both buttons sit in the same lower-right spot, and only one of them is drawn at a
            // time because each belongs to a different stage.
            if (stage == Stage.Introduction && GUI.Button(new Rect(panel.xMax - 164f, panel.yMax - 45f, 140f, 30f), GameLocalization.Get("tutorial.combat.continue")))
            {
                stage = Stage.Camera;
            }
            else if (stage == Stage.Retreat && GUI.Button(new Rect(panel.xMax - 164f, panel.yMax - 45f, 140f, 30f), GameLocalization.Get("tutorial.combat.understood")))
            {
                // Records completion, then releases the pause and clears the flag before
                // disabling, so OnDisable does not release again.
                CampaignSession.CompleteCombatCommandTutorial();
                stage = Stage.Done;
                GameTime.Release(this);
                paused = false;
                enabled = false;
            }

            GUI.skin.font = previousFont;
        }
    }
}
