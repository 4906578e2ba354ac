/*
 * Lists the player's unlocked combat squads in a scrollable IMGUI panel at the left of the safe
 * area, and a click on a squad selects it. CombatSquadMember2D only stores a non-negative squad
 * number on a unit. Each OnGUI pass asks CombatSquadCommandController2D for the unlocked count.
 * For each squad it fills one shared members list, sizes the squad from that list and draws it;
 * the drawing methods read the same list, so it must hold the squad being drawn.
 * ContainsScreenPoint rebuilds the same panel rectangle so callers can test whether a screen point
 * falls on the overlay.
 */
using System.Collections.Generic;

using TopDownActionRPG;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat.UI;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;

using UnityEngine;

namespace TopDownActionRPG.Combat.Commands
{
    /// <summary>
    /// Marks a unit's squad; Configure and the Min attribute keep the number at zero or above, so
    /// -3 becomes 0.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(SimpleMeleeBrain2D))]
    public sealed class CombatSquadMember2D : MonoBehaviour
    {
        [SerializeField, Min(0)]
        private int squadId;

        public int SquadId => squadId;

        public void Configure(int id)
        {
            squadId = Mathf.Max(0, id);
        }
    }

    /// <summary>
    /// Squad roster overlay drawn with IMGUI: a header per squad and a stats
    /// holder per member carrying the unit portrait and health bar.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CombatSquadRosterOverlay2D : MonoBehaviour
    {
        private static readonly Color Ink = new Color(0.12f, 0.13f, 0.11f, 1f);
        private static readonly Color GreenInk = new Color(0.05f, 0.48f, 0.32f, 1f);
        private static readonly Color HealthBackground = new Color(0.18f, 0.12f, 0.1f, 1f);
        private static readonly Color HealthFill = new Color(0.35f, 0.72f, 0.42f, 1f);

        /// <summary>
        /// Layout in GUI pixels: a squad block is the 30-pixel header plus 42 per member, or 34
        /// when empty, with 7 between blocks.
        /// </summary>
        private const float PanelWidth = 248f;
        private const float SquadHeaderHeight = 30f;
        private const float MemberRowHeight = 42f;
        private const float EmptySquadHeight = 34f;
        private const float SquadSpacing = 7f;
        /// <summary>
        /// Paths handed to ArtResources.Load; each may resolve to a Sprite or to a bare Texture2D.
        /// </summary>
        private const string HolderResourcePath = "UI/CommandBook/Holders/HolderStandard";
        private const string EmphasisHolderResourcePath = "UI/CommandBook/Holders/HolderEmphasis";
        private const string DividerResourcePath = "UI/CommandBook/Holders/HeaderDivider";

        [SerializeField]
        private CombatSquadCommandController2D commandController;

        [SerializeField]
        private CombatUnitRegistry2D registry;

        /// <summary>
        /// Reusable buffer that GetSquadMembers fills for one squad at a time;
        /// CalculateContentHeight and OnGUI both overwrite it.
        /// </summary>
        private readonly List<SimpleMeleeBrain2D> members = new List<SimpleMeleeBrain2D>();

        /// <summary>
        /// Styles and textures are built lazily on the first OnGUI, and a null squadStyle means
        /// none exist yet.
        /// </summary>
        private GUIStyle squadStyle;
        private GUIStyle selectedSquadStyle;
        private GUIStyle headerStyle;
        private GUIStyle nameStyle;
        private GUIStyle smallStyle;
        private Texture2D holderTexture;
        private Texture2D emphasisHolderTexture;
        private Texture2D dividerTexture;
        /// <summary>
        /// Written by both OnGUI and ContainsScreenPoint, in GUI coordinates with y measured down
        /// from the top.
        /// </summary>
        private Rect panelRect;
        private Vector2 scrollPosition;

        public void Configure(CombatSquadCommandController2D controller, CombatUnitRegistry2D unitRegistry)
        {
            commandController = controller;
            registry = unitRegistry;
        }

        /// <summary>
        /// Unity screen points count y up from the bottom while IMGUI counts down, so y is flipped;
        /// at a height of 1080, screen y 1000 becomes GUI y 80.
        /// </summary>
        public bool ContainsScreenPoint(Vector2 screenPoint)
        {
            if (!isActiveAndEnabled || commandController == null)
            {
                return false;
            }

            // Recomputed here instead of reusing the last OnGUI rectangle, so a change in squad
            // size since the last draw is reflected.
            panelRect = CalculatePanelRect(CalculateContentHeight());
            Vector2 guiPoint = new Vector2(screenPoint.x, Screen.height - screenPoint.y);
            return panelRect.Contains(guiPoint);
        }

        private void OnGUI()
        {
            // While the pause menu blocks input, the panel is not drawn at all.
            if (CampaignPauseMenu.BlocksInput)
            {
                return;
            }

            if (commandController == null || registry == null)
            {
                return;
            }

            EnsureStyles();
            // A lower GUI.depth draws above OnGUI scripts that have higher depth values.
            GUI.depth = -900;

            float contentHeight = CalculateContentHeight();
            panelRect = CalculatePanelRect(contentHeight);
            // The half-pixel tolerance keeps a panel that fits exactly from showing a scrollbar.
            // When it does scroll, 18 pixels are set aside so rows do not sit under the bar.
            bool needsScroll = contentHeight > panelRect.height + 0.5f;
            float scrollBarAllowance = needsScroll ? 18f : 0f;
            float contentWidth = panelRect.width - scrollBarAllowance;
            Rect viewRect = new Rect(0f, 0f, Mathf.Max(1f, contentWidth), Mathf.Max(1f, contentHeight));
            // The vertical scrollbar appears only when needed, and the horizontal one is never
            // forced.
            scrollPosition = GUI.BeginScrollView(panelRect, scrollPosition, viewRect, false, needsScroll);

            float y = 0f;
            for (int squadId = 0; squadId < commandController.UnlockedSquadCount; squadId++)
            {
                // This must run before ResolveSquadHeight and DrawSquad, which both read members
                // for this squad.
                commandController.GetSquadMembers(squadId, members);
                float height = ResolveSquadHeight(members.Count);
                Rect squadRect = new Rect(0f, y, viewRect.width, height);
                bool selected = commandController.SelectedSquadId == squadId;

                Color previousColor = GUI.color;
                // The selected squad's button gets a pale green tint; the previous colour is
                // restored before the labels are drawn, so they are not tinted.
                GUI.color = selected ? new Color(0.88f, 1.0f, 0.92f, 1f) : Color.white;
                // The button is drawn with no content as the clickable background, and DrawSquad
                // draws the text on top of it afterwards.
                if (GUI.Button(squadRect, GUIContent.none, selected ? selectedSquadStyle : squadStyle))
                {
                    commandController.SelectSquad(squadId);
                }

                GUI.color = previousColor;
                DrawSquad(squadRect, squadId, selected);
                // Blocks stack downward, so with a 2-member squad followed by an empty one, the
                // second starts at 114 + 7 = 121.
                y = squadRect.yMax + SquadSpacing;
            }

            GUI.EndScrollView();
        }

        private void DrawSquad(Rect block, int squadId, bool selected)
        {
            Rect headerRect = new Rect(block.x + 8f, block.y + 3f, block.width - 16f, 26f);
            // Only the selected squad reports its current order; every other squad shows the
            // prompt to click it.
            string status = selected ? commandController.CurrentOrder switch
            {
                SquadCommandOrder.Move => GameLocalization.Get("combat.squad.moving"),
                SquadCommandOrder.Attack => GameLocalization.Get("combat.squad.attacking"),
                _ => GameLocalization.Get("combat.squad.selected")
            } : GameLocalization.Get("combat.squad.click_select");

            // Squads are numbered from one on screen, so id 0 reads [1].
            GUI.Label(
                headerRect,
                commandController.GetSquadDisplayName(squadId) + "   " +
                string.Format("[{0}]    {1}", squadId + 1, status),
                headerStyle);

            if (dividerTexture != null)
            {
                // The divider sits in the last few pixels of the 30-pixel header, inset 20 pixels
                // on each side.
                GUI.DrawTexture(
                    new Rect(
                        block.x + 20f,
                        block.y + SquadHeaderHeight - 5f,
                        block.width - 40f,
                        4f),
                    dividerTexture,
                    ScaleMode.StretchToFill,
                    true);
            }

            // An empty squad gets one notice line under the header, fitted into the 34 pixels that
            // ResolveSquadHeight gives it.
            if (members.Count == 0)
            {
                GUI.Label(
                    new Rect(block.x + 10f, block.y + SquadHeaderHeight, block.width - 20f, SquadHeaderHeight),
                    GameLocalization.Get("combat.squad.no_available"),
                    smallStyle);
                return;
            }

            for (int index = 0; index < members.Count; index++)
            {
                // Row i starts 30 + 42i pixels into the block, which matches the height counted
                // for it.
                Rect row = new Rect(block.x + 6f, block.y + SquadHeaderHeight + index * MemberRowHeight, block.width - 12f, MemberRowHeight);
                DrawMember(row, members[index], index);
            }
        }

        private void DrawMember(Rect row, SimpleMeleeBrain2D member, int index)
        {
            // A member without a defense component leaves its row blank, background included,
            // though the row's height is still reserved.
            if (member == null || member.Defense == null)
            {
                return;
            }

            Color previousColor = GUI.color;
            // Even and odd rows get alternating faint green backgrounds.
            GUI.color = index % 2 == 0
                ? new Color(0.05f, 0.48f, 0.32f, 0.055f)
                : new Color(0.05f, 0.48f, 0.32f, 0.025f);
            GUI.DrawTexture(row, Texture2D.whiteTexture);
            GUI.color = previousColor;

            // A 36-pixel holder frame, with the portrait inset 4 pixels to give 28 pixels.
            Rect holder = new Rect(row.x + 3f, row.y + 3f, 36f, 36f);
            if (emphasisHolderTexture != null)
            {
                GUI.DrawTexture(holder, emphasisHolderTexture, ScaleMode.StretchToFill, true);
            }

            Rect portraitArea = new Rect(holder.x + 4f, holder.y + 4f, 28f, 28f);
            DrawPortrait(portraitArea, member);

            // With the 248-pixel panel and no scrollbar, the row spans 6 to 242, so text starts at
            // 48 and is 189 wide; the bar takes 135, leaving 54 for the numbers.
            float textX = portraitArea.xMax + 7f;
            float textWidth = row.xMax - textX - 5f;
            GUI.Label(new Rect(textX, row.y + 2f, textWidth, 19f), ResolveDisplayName(member), nameStyle);

            Health2D health = member.Defense.Health;
            // A member with no Health component shows an empty bar and "--" instead of numbers.
            float normalized = health != null ? health.Normalized : 0f;
            Rect bar = new Rect(textX, row.y + 24f, Mathf.Max(1f, textWidth - 54f), 10f);
            // Uses the bar sprite from the unit's world health bar when there is one, drawn as a
            // dark tinted backing with a clipped full-colour fill; otherwise plain rectangles are
            // drawn.
            Sprite barSprite = member.GetComponent<WorldUnitHealthBar2D>()?.Style?.BarSprite;
            if (barSprite != null)
            {
                DrawSprite(bar, barSprite, new Color(0.22f, 0.14f, 0.11f, 0.72f));
                DrawSpriteClipped(bar, barSprite, Mathf.Clamp01(normalized), Color.white);
            }
            else
            {
                DrawSolidRect(bar, HealthBackground);
                Rect fill = bar;
                fill.width *= Mathf.Clamp01(normalized);
                DrawSolidRect(fill, HealthFill);
            }

            GUI.Label(
                new Rect(bar.xMax + 4f, row.y + 19f, 50f, 19f),
                health != null ? Mathf.CeilToInt(health.Current) + "/" + Mathf.CeilToInt(health.Maximum) : "--",
                smallStyle);
        }

        private static void DrawPortrait(Rect area, SimpleMeleeBrain2D member)
        {
            // GetComponentInChildren also checks the member's own object, so its first
            // SpriteRenderer supplies the portrait; no sprite, or no texture, gives a plain dark
            // square.
            SpriteRenderer spriteRenderer = member != null ? member.GetComponentInChildren<SpriteRenderer>() : null;
            Sprite sprite = spriteRenderer != null ? spriteRenderer.sprite : null;

            if (sprite == null || sprite.texture == null)
            {
                DrawSolidRect(area, new Color(0.16f, 0.19f, 0.16f, 1f));
                return;
            }

            Rect textureRect = sprite.textureRect;
            Texture2D texture = sprite.texture;
            // Converts the sprite's pixel rectangle inside its texture to 0-1 coordinates; a 32x32
            // sprite at (64, 0) in a 256x128 texture maps to x 0.25, y 0, width 0.125, height
            // 0.25.
            Rect uv = new Rect(
                textureRect.x / texture.width,
                textureRect.y / texture.height,
                textureRect.width / texture.width,
                textureRect.height / texture.height);
            GUI.DrawTextureWithTexCoords(area, texture, uv, true);
        }

        /// <summary>
        /// Adds each unlocked squad's block plus spacing, then drops the trailing spacing: squads
        /// of 2 and 0 members give 114 + 7 + 64 + 7 - 7 = 185. With no squads or no controller it
        /// returns 1, not 0.
        /// </summary>
        private float CalculateContentHeight()
        {
            float height = 0f;
            if (commandController != null)
            {
                for (int squadId = 0; squadId < commandController.UnlockedSquadCount; squadId++)
                {
                    commandController.GetSquadMembers(squadId, members);
                    height += ResolveSquadHeight(members.Count) + SquadSpacing;
                }
            }

            return Mathf.Max(1f, height - SquadSpacing);
        }

        private Rect CalculatePanelRect(float contentHeight)
        {
            // safeArea uses screen coordinates with y pointing up, so its top and bottom are
            // converted to GUI distances from the top.
            Rect safeArea = Screen.safeArea;
            float topBoundary = Screen.height - safeArea.yMax;
            float bottomBoundary = Screen.height - safeArea.yMin;
            // Height is the content height, capped at the safe area less 24 pixels, so taller
            // content scrolls.
            float height = Mathf.Min(
                contentHeight,
                Mathf.Max(1f, safeArea.height - 24f));
            // The panel is centred vertically, then kept 12 pixels inside the safe area. On a
            // 1080-pixel screen with a full safe area, a 185-pixel panel sits at y 447.5, and the
            // clamp range of 12 to 883 leaves it there. The Max keeps the range valid when the
            // panel nearly fills the height.
            float y = topBoundary + (safeArea.height - height) * 0.5f;
            y = Mathf.Clamp(y, topBoundary + 12f, Mathf.Max(topBoundary + 12f, bottomBoundary - height - 12f));
            return new Rect(
                safeArea.xMin + 12f,
                y,
                PanelWidth,
                height);
        }

        private static float ResolveSquadHeight(int memberCount)
        {
            // An empty squad still reserves 34 pixels for its notice line.
            return SquadHeaderHeight + (memberCount > 0 ? memberCount * MemberRowHeight : EmptySquadHeight);
        }

        private static string ResolveDisplayName(SimpleMeleeBrain2D member)
        {
            if (member == null)
            {
                return GameLocalization.Get("briefing.unit");
            }

            CampaignBattleUnit2D battleUnit = member.GetComponent<CampaignBattleUnit2D>();
            string displayName = member.name;
            if (battleUnit == null)
            {
                // Units without CampaignBattleUnit2D lose everything from the first " - ", so
                // "Spearman - 3" becomes "Spearman"; a name that starts with the separator is left
                // whole.
                int suffixIndex = displayName.IndexOf(" - ", System.StringComparison.Ordinal);
                if (suffixIndex > 0)
                {
                    displayName = displayName.Substring(0, suffixIndex);
                }
            }

            // Blank names fall back to the generic unit label; all other names go through callsign
            // translation.
            return string.IsNullOrWhiteSpace(displayName) ? GameLocalization.Get("briefing.unit") : GameLocalization.TranslateCallsign(displayName);
        }

        private void EnsureStyles()
        {
            // This runs inside OnGUI because GUI.skin can only be used there; after the first
            // build, styles and textures are reused.
            if (squadStyle != null)
            {
                return;
            }

            Font font = RuntimeFontService.LegacyFont;
            holderTexture = LoadResourceTexture(HolderResourcePath);
            emphasisHolderTexture = LoadResourceTexture(EmphasisHolderResourcePath);
            dividerTexture = LoadResourceTexture(DividerResourcePath);

            // The 12-pixel border keeps the holder's corners unstretched when the button is
            // resized, and hover and press swap in the emphasis holder.
            squadStyle = new GUIStyle(GUI.skin.button)
            {
                border = new RectOffset(12, 12, 12, 12),
                normal = { background = holderTexture },
                hover = { background = emphasisHolderTexture },
                active = { background = emphasisHolderTexture }
            };
            // Copies squadStyle but shows the emphasis holder even at rest, which marks the
            // selected squad.
            selectedSquadStyle = new GUIStyle(squadStyle)
            {
                normal = { background = emphasisHolderTexture }
            };

            headerStyle = CreateLabelStyle(font, 14, FontStyle.Bold, GreenInk);
            nameStyle = CreateLabelStyle(font, 13, FontStyle.Bold, Ink);
            // Long unit names are cut off at the label edge.
            nameStyle.clipping = TextClipping.Clip;
            smallStyle = CreateLabelStyle(font, 11, FontStyle.Normal, new Color(0.23f, 0.29f, 0.23f, 1f));
        }

        private static Texture2D LoadResourceTexture(string resourcePath)
        {
            // Tries the path as a Sprite first and falls back to a plain Texture2D, returning null
            // when neither loads.
            Sprite sprite = ArtResources.Load<Sprite>(resourcePath);
            return sprite != null ? sprite.texture : ArtResources.Load<Texture2D>(resourcePath);
        }

        private static GUIStyle CreateLabelStyle(Font font, int fontSize, FontStyle fontStyle, Color color)
        {
            return new GUIStyle(GUI.skin.label)
            {
                font = font,
                fontSize = fontSize,
                fontStyle = fontStyle,
                alignment = TextAnchor.MiddleLeft,
                normal = { textColor = color }
            };
        }

        private static void DrawSprite(Rect area, Sprite sprite, Color tint)
        {
            if (sprite == null || sprite.texture == null)
            {
                return;
            }

            // Same pixel-to-UV conversion as DrawPortrait, drawn under a temporary tint.
            Rect textureRect = sprite.textureRect;
            Texture2D texture = sprite.texture;
            Rect uv = new Rect(
                textureRect.x / texture.width,
                textureRect.y / texture.height,
                textureRect.width / texture.width,
                textureRect.height / texture.height);
            Color previousColor = GUI.color;
            GUI.color = tint;
            GUI.DrawTextureWithTexCoords(area, texture, uv, true);
            GUI.color = previousColor;
        }

        /// <summary>
        /// Shrinks the draw area and the UV width by the same fraction, so the left part of the
        /// sprite shows unstretched: 0.4 on a 135-pixel bar draws 54 pixels of the left 40 percent.
        /// A value of zero or less draws nothing.
        /// </summary>
        private static void DrawSpriteClipped(Rect area, Sprite sprite, float normalized, Color tint)
        {
            if (sprite == null || sprite.texture == null || normalized <= 0f)
            {
                return;
            }

            float clamped = Mathf.Clamp01(normalized);
            Rect textureRect = sprite.textureRect;
            Texture2D texture = sprite.texture;
            Rect clippedArea = area;
            clippedArea.width *= clamped;
            Rect uv = new Rect(
                textureRect.x / texture.width,
                textureRect.y / texture.height,
                (textureRect.width / texture.width) * clamped,
                textureRect.height / texture.height);
            Color previousColor = GUI.color;
            GUI.color = tint;
            GUI.DrawTextureWithTexCoords(clippedArea, texture, uv, true);
            GUI.color = previousColor;
        }

        /// <summary>
        /// Fills a rectangle by tinting the built-in white texture, then restores GUI.color.
        /// </summary>
        private static void DrawSolidRect(Rect area, Color color)
        {
            Color previousColor = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(area, Texture2D.whiteTexture);
            GUI.color = previousColor;
        }
    }
}
