/*
 * Draws an on-screen debug panel for a team battle and handles the sandbox hotkeys. Each frame
 * Update reads the keyboard: R reloads this object's scene, F3 toggles the combat debug settings,
 * and G toggles the navigation gate and then asks the flow field to rebuild. OnGUI builds its
 * styles on first use, then draws one of two things: a compact header if ConfigureExpedition was
 * called, or the full sandbox panel of director counters, paired ally/enemy metrics and flow-field
 * timings. Input and drawing both stop while the campaign pause menu blocks input, and nothing is
 * drawn without a director. A missing metrics or flow field shows zeros instead.
 */
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace TopDownActionRPG.Combat
{
    [DisallowMultipleComponent]
    public sealed class TeamCombatSandboxOverlay : MonoBehaviour
    {
        [SerializeField] private TeamCombatDirector2D director;
        [SerializeField] private TeamCombatMetrics2D metrics;
        [SerializeField] private NavigationObstacle2D dynamicGate;
        [SerializeField] private FlowField2D flowField;
        [SerializeField] private NavigationCostArea2D dangerArea;
        [SerializeField] private Commands.CombatSquadCommandController2D commandController;
        [SerializeField] private Font uiFont;
        /// <summary>
        /// When this is null or empty, the expedition header shows the localized generic camp label
        /// instead.
        /// </summary>
        private string expeditionCamp;
        /// <summary>
        /// ConfigureExpedition sets this and nothing here clears it, so the full sandbox panel
        /// stays hidden for the rest of this component's life.
        /// </summary>
        private bool expeditionMode;

        private GUIStyle panelStyle;
        private GUIStyle titleStyle;
        private GUIStyle bodyStyle;
        private GUIStyle outcomeStyle;
        private Texture2D panelBackground;

        /// <summary>
        /// Replaces every reference at once, so an optional argument left out clears whatever was
        /// serialized. The font is only read when the styles are first built; a font passed after
        /// the first OnGUI has no effect.
        /// </summary>
        public void Configure(
            TeamCombatDirector2D battleDirector,
            TeamCombatMetrics2D battleMetrics,
            NavigationObstacle2D gate = null,
            FlowField2D sharedFlowField = null,
            NavigationCostArea2D hazard = null,
            Font font = null,
            Commands.CombatSquadCommandController2D commands = null)
        {
            director = battleDirector;
            metrics = battleMetrics;
            dynamicGate = gate;
            flowField = sharedFlowField;
            dangerArea = hazard;
            uiFont = font;
            commandController = commands;
        }

        public void ConfigureExpedition(string campName)
        {
            expeditionMode = true;
            expeditionCamp = campName;
        }

        private void Update()
        {
            if (CampaignPauseMenu.BlocksInput)
            {
                return;
            }

            // Keyboard.current is null when no keyboard device exists; in that case every hotkey
            // is skipped for the frame.
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null)
            {
                return;
            }

            if (keyboard.rKey.wasPressedThisFrame)
            {
                // buildIndex is -1 for a scene not in the build settings, so that case reloads the
                // active scene by name instead.
                Scene scene = gameObject.scene;
                if (scene.buildIndex >= 0) SceneManager.LoadScene(scene.buildIndex);
                else SceneManager.LoadScene(SceneManager.GetActiveScene().name);
            }

            if (keyboard.f3Key.wasPressedThisFrame)
            {
                CombatDebugSettings.Toggle();
            }

            // ForceRebuild runs right after the gate's active state flips. Without a flow field,
            // only the gate is toggled.
            if (keyboard.gKey.wasPressedThisFrame && dynamicGate != null)
            {
                GameObject gate = dynamicGate.gameObject;
                gate.SetActive(!gate.activeSelf);
                flowField?.ForceRebuild();
            }
        }

        private void OnGUI()
        {
            // Local helper that writes one "label: allies / enemies" line. It translates the label
            // key first, then passes it to the battle.metrics_pair format.
            void Pair(string key, object allies, object enemies)
            {
                GUILayout.Label(
                    GameLocalization.Format(
                        "battle.metrics_pair",
                        GameLocalization.Get(key),
                        allies,
                        enemies),
                    bodyStyle);
            }

            // Returning before EnsureStyles means the styles and their texture are not created
            // while the pause menu is open.
            if (CampaignPauseMenu.BlocksInput)
            {
                return;
            }

            if (director == null)
            {
                return;
            }

            EnsureStyles();

            if (expeditionMode)
            {
                DrawExpeditionHeader();
                return;
            }

            // Screen.safeArea is measured from the bottom-left, while GUI coordinates start at the
            // top-left. Screen.height - safe.yMax is therefore the top inset: with a height of
            // 1080 and yMax 1040, the panel starts at 40 + 12 = 52.
            Rect safe = Screen.safeArea;
            float bottomInset = Screen.height - safe.yMax;
            float top = bottomInset + 12f;
            // The height is clamped to 265..430. A safe height of 1040 gives min(430, 1016) = 430,
            // and a safe height of 200 gives max(265, 176) = 265.
            float height = Mathf.Min(430f, Mathf.Max(265f, safe.height - 24f));
            Rect panel = new(safe.xMin + 12f, top, 440f, height);
            GUI.Box(panel, GUIContent.none, panelStyle);
            // The content area is inset 12 px horizontally and 9 px vertically inside the box.
            GUILayout.BeginArea(new Rect(panel.x + 12f, panel.y + 9f,
                panel.width - 24f, panel.height - 18f));
            GUILayout.Label(GameLocalization.Get("battle.sandbox"), titleStyle);
            GUILayout.Space(3f);
            GUILayout.Label(
                GameLocalization.Format(
                    "battle.troops",
                    director.AliveAllies,
                    director.TotalAllies,
                    director.AliveEnemies,
                    director.TotalEnemies),
                bodyStyle);
            GUILayout.Label(
                GameLocalization.Format(
                    "battle.contact_time",
                    director.ElapsedTime,
                    ResolveContactDuration()),
                bodyStyle);
            Pair("battle.attackers", ResolveAllyAttackers(), ResolveEnemyAttackers());
            // DPS shows one decimal, targets per event two, and the multi-hit rate is a P0
            // percentage, so 0.42 displays as 42%.
            Pair("battle.dps",
                ResolveAllyDps().ToString("0.0"),
                ResolveEnemyDps().ToString("0.0"));
            Pair("battle.targets",
                ResolveAllyTargetsPerEvent().ToString("0.00"),
                ResolveEnemyTargetsPerEvent().ToString("0.00"));
            Pair("battle.multi_hit",
                ResolveAllyMultiHitRate().ToString("P0"),
                ResolveEnemyMultiHitRate().ToString("P0"));
            Pair("battle.blocks", FormatAllyBlocks(), FormatEnemyBlocks());
            GUILayout.Label(
                GameLocalization.Format(
                    "battle.navigation",
                    director.NavigatingUnits,
                    director.AligningUnits,
                    director.EngagedUnits,
                    director.ActiveEngagements),
                bodyStyle);
            GUILayout.Label(
                GameLocalization.Format(
                    "battle.pairs",
                    director.IncompatibleMutualPairs),
                bodyStyle);
            GUILayout.Label(
                GameLocalization.Format(
                    "battle.slots",
                    director.SpatiallyOccupiedSlots,
                    director.SpatialOccupancyConflicts),
                bodyStyle);
            GUILayout.Label(
                GameLocalization.Format(
                    "battle.paths",
                    director.PendingPathRequests,
                    director.PathsCompletedLastFrame,
                    director.PathsFailedLastFrame),
                bodyStyle);
            // The null-conditional fallbacks keep the lines readable with zeros when no flow field
            // is assigned.
            GUILayout.Label(
                GameLocalization.Format(
                    "battle.routes_rebuilt",
                    flowField?.RebuildCount ?? 0,
                    flowField?.LastBuildMilliseconds ?? 0f,
                    flowField?.AverageBuildMilliseconds ?? 0f),
                bodyStyle);
            GUILayout.Label(
                GameLocalization.Format(
                    "battle.cells",
                    flowField?.VisitedCellsLastBuild ?? 0),
                bodyStyle);
            GUILayout.Label(
                GameLocalization.Format(
                    "battle.resolve",
                    director.ActiveResolveUnits,
                    director.HighStaggerPressureUnits,
                    director.TotalResolveActivations),
                bodyStyle);
            GUILayout.Label(
                GameLocalization.Format(
                    "battle.interrupts",
                    director.TotalAttackInterruptions,
                    director.TotalArmorBreaks),
                bodyStyle);
            // The outcome line appears only after the director leaves InProgress.
            if (director.Outcome != TeamBattleOutcome.InProgress)
            {
                GUILayout.Label(FormatOutcome(director.Outcome), outcomeStyle);
            }
            // FlexibleSpace pushes the command status and the control hints to the bottom of the
            // panel.
            GUILayout.FlexibleSpace();
            // With no command controller, the localized squad-disabled text is shown in place of a
            // status.
            GUILayout.Label(
                commandController?.StatusText
                    ?? GameLocalization.Get("squad.disabled"),
                bodyStyle);
            GUILayout.Label(GameLocalization.Get("battle.orders"), bodyStyle);
            GUILayout.Label(GameLocalization.Get("battle.controls"), bodyStyle);
            GUILayout.EndArea();
        }

        /// <summary>
        /// Uses the same top-left anchor as the full panel, but at a fixed 330x132 size. The camp
        /// name is passed through TranslateSource. The elapsed time line is replaced by the report
        /// label once the battle has an outcome.
        /// </summary>
        private void DrawExpeditionHeader()
        {
            Rect safe = Screen.safeArea;
            float top = Screen.height - safe.yMax + 12f;
            Rect panel = new(safe.xMin + 12f, top, 330f, 132f);
            GUI.Box(panel, GUIContent.none, panelStyle);
            GUILayout.BeginArea(new Rect(panel.x + 12f, panel.y + 9f,
                panel.width - 24f, panel.height - 18f));
            GUILayout.Label(
                GameLocalization.Format(
                    "battle.expedition",
                    string.IsNullOrEmpty(expeditionCamp)
                        ? GameLocalization.Get("battle.camp")
                        : GameLocalization.TranslateSource(expeditionCamp)),
                titleStyle);
            GUILayout.Label(
                GameLocalization.Format(
                    "battle.troops",
                    director.AliveAllies,
                    director.TotalAllies,
                    director.AliveEnemies,
                    director.TotalEnemies),
                bodyStyle);
            GUILayout.Label(
                director.Outcome == TeamBattleOutcome.InProgress
                    ? GameLocalization.Format(
                        "battle.elapsed",
                        director.ElapsedTime)
                    : GameLocalization.Get("battle.report"),
                bodyStyle);
            GUILayout.Label(
                commandController?.StatusText
                    ?? GameLocalization.Get("squad.disabled"),
                bodyStyle);
            GUILayout.Label(GameLocalization.Get("battle.orders"), bodyStyle);
            GUILayout.EndArea();
        }

        /// <summary>
        /// The background texture is created at runtime with HideAndDontSave, so it has to be
        /// destroyed explicitly here.
        /// </summary>
        private void OnDestroy()
        {
            if (panelBackground != null)
            {
                Destroy(panelBackground);
            }
        }

        /// <summary>
        /// Called from OnGUI because GUI.skin is only usable there. panelStyle serves as the
        /// built-once flag for all four styles.
        /// </summary>
        private void EnsureStyles()
        {
            if (panelStyle != null)
            {
                return;
            }

            panelStyle = new GUIStyle(GUI.skin.box);
            panelBackground = new Texture2D(1, 1)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            // A single dark pixel at 0.86 alpha, which the box style stretches over the whole
            // panel.
            panelBackground.SetPixel(0, 0, new Color(0.025f, 0.03f, 0.04f, 0.86f));
            panelBackground.Apply();
            panelStyle.normal.background = panelBackground;

            titleStyle = new GUIStyle(GUI.skin.label)
            {
                font = uiFont,
                fontSize = 18,
                fontStyle = FontStyle.Bold
            };
            titleStyle.normal.textColor = Color.white;

            bodyStyle = new GUIStyle(GUI.skin.label)
            {
                font = uiFont,
                fontSize = 13
            };
            bodyStyle.normal.textColor = Color.white;

            // Copies bodyStyle, so the outcome text inherits its font and white color before the
            // size, weight and amber tint are overridden.
            outcomeStyle = new GUIStyle(bodyStyle)
            {
                fontSize = 15,
                fontStyle = FontStyle.Bold
            };
            outcomeStyle.normal.textColor = new Color(1f, 0.78f, 0.2f, 1f);
        }

        /// <summary>
        /// Any value other than the two win results maps to the draw text. OnGUI never passes
        /// InProgress.
        /// </summary>
        private static string FormatOutcome(TeamBattleOutcome outcome)
        {
            return outcome switch
            {
                TeamBattleOutcome.AlliesWon => GameLocalization.Get("battle.allies_win"),
                TeamBattleOutcome.EnemiesWon => GameLocalization.Get("battle.enemies_win"),
                _ => GameLocalization.Get("battle.draw")
            };
        }

        /// <summary>
        /// Each Resolve helper reads one metrics value and returns zero when no metrics component
        /// is assigned.
        /// </summary>
        private float ResolveContactDuration()
        {
            return metrics != null ? metrics.ContactDuration : 0f;
        }

        private int ResolveAllyAttackers()
        {
            return metrics != null ? metrics.AllyActiveAttackers : 0;
        }

        private int ResolveEnemyAttackers()
        {
            return metrics != null ? metrics.EnemyActiveAttackers : 0;
        }

        private float ResolveAllyDps()
        {
            return metrics != null ? metrics.AllyDamagePerSecond : 0f;
        }

        private float ResolveEnemyDps()
        {
            return metrics != null ? metrics.EnemyDamagePerSecond : 0f;
        }

        private float ResolveAllyTargetsPerEvent()
        {
            return metrics != null ? metrics.AllyAverageTargetsPerHitEvent : 0f;
        }

        private float ResolveEnemyTargetsPerEvent()
        {
            return metrics != null ? metrics.EnemyAverageTargetsPerHitEvent : 0f;
        }

        private float ResolveAllyMultiHitRate()
        {
            return metrics != null ? metrics.AllyMultiTargetHitRate : 0f;
        }

        private float ResolveEnemyMultiHitRate()
        {
            return metrics != null ? metrics.EnemyMultiTargetHitRate : 0f;
        }

        /// <summary>
        /// Formats blocked over incoming hits with the block rate, for example 3/10 (30%). Without
        /// metrics it returns a literal zero string.
        /// </summary>
        private string FormatAllyBlocks()
        {
            return metrics != null
                ? $"{metrics.AllyBlockedHits}/" +
                  $"{metrics.AllyIncomingHits} " +
                  $"({metrics.AllyBlockRate:P0})"
                : "0/0 (0%)";
        }

        private string FormatEnemyBlocks()
        {
            return metrics != null
                ? $"{metrics.EnemyBlockedHits}/" +
                  $"{metrics.EnemyIncomingHits} " +
                  $"({metrics.EnemyBlockRate:P0})"
                : "0/0 (0%)";
        }
    }
}
