/*
 * Shows a small paper label in world space above a villager, holding its brain's current status
 * text. Awake finds the brain, the resident and the scene's chatter controller, then builds the
 * canvas in code. LateUpdate decides each frame whether the badge is visible and resizes it only
 * when the text changes. The badge hides while the chatter controller reports this resident
 * speaking.
 */
using TMPro;
using TopDownActionRPG.Settlement;
using UnityEngine;
using UnityEngine.UI;
namespace TopDownActionRPG.Presentation
{
    [DisallowMultipleComponent]
    public sealed class VillagerWorkBadge2D : MonoBehaviour
    {
        [SerializeField] private VillagerBrain2D brain;
        private Canvas canvas;
        private TextMeshProUGUI label;
        /// <summary>
        /// Holds the last text the canvas was sized for, so measuring runs only when the text
        /// changes.
        /// </summary>
        private string measuredText;
        private VillageChatterController2D chatter;
        private VillageResident2D resident;
        private void Awake()
        {
            if (brain == null) brain = GetComponent<VillagerBrain2D>(); resident = GetComponent<VillageResident2D>(); chatter = FindAnyObjectByType<VillageChatterController2D>(); BuildView();
        }
        private void LateUpdate()
        {
            if (brain == null || canvas == null) return;
            if (chatter != null && chatter.IsSpeaking(resident)) { canvas.enabled = false; return; }
            // Visible only outside the home and while on a meal break or in one of the travelling
            // or working states.
            bool visible = !brain.IsInsideHome && (brain.IsOnMealBreak || brain.State is VillagerActivityState.Travelling or VillagerActivityState.Working or VillagerActivityState.AmbientTravelling or VillagerActivityState.AmbientWorking);
            canvas.enabled = visible;
            if (!visible) return;
            string text = brain.StatusText;
            if (label.text != text) label.text = text;
            // Width is the preferred width plus 10, clamped to 116..220, so 150 becomes 160.
            // Height is measured at that width minus the label's 8 units of horizontal inset, plus
            // 4, with a floor of 28.
            if (measuredText != text) { measuredText = text; float width = Mathf.Clamp(label.GetPreferredValues(text).x + 10f, 116f, 220f); float height = label.GetPreferredValues(text, width - 8f, float.PositiveInfinity).y + 4f; ((RectTransform)canvas.transform).sizeDelta = new Vector2(width, Mathf.Max(28f, height)); }
        }
        private void BuildView()
        {
            // The root is parented without keeping its world position, so the offset and the 0.01
            // scale are relative to the villager.
            var root = new GameObject("Work Status Badge", typeof(RectTransform), typeof(Canvas), typeof(CanvasScaler)); root.transform.SetParent(transform, false); root.transform.localPosition = new Vector3(0f, 1.62f, 0f); root.transform.localScale = Vector3.one * 0.01f; canvas = root.GetComponent<Canvas>(); canvas.renderMode = RenderMode.WorldSpace; canvas.overrideSorting = true; canvas.sortingOrder = 32000; root.GetComponent<RectTransform>().sizeDelta = new Vector2(116f, 25f);
            var paper = new GameObject("Paper", typeof(RectTransform), typeof(Image)); RectTransform paperRect = paper.GetComponent<RectTransform>(); paperRect.SetParent(root.transform, false); paperRect.anchorMin = Vector2.zero; paperRect.anchorMax = Vector2.one; paperRect.offsetMin = paperRect.offsetMax = Vector2.zero; paper.GetComponent<Image>().color = new Color(.93f, .84f, .65f, .94f);
            var textObject = new GameObject("Status", typeof(RectTransform), typeof(TextMeshProUGUI)); label = textObject.GetComponent<TextMeshProUGUI>(); label.rectTransform.SetParent(root.transform, false); label.rectTransform.anchorMin = Vector2.zero; label.rectTransform.anchorMax = Vector2.one; label.rectTransform.offsetMin = new Vector2(4f,1f); label.rectTransform.offsetMax = new Vector2(-4f,-1f); label.font = RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset); label.fontSize = 15f; label.color = new Color(.14f,.18f,.16f); label.alignment = TextAlignmentOptions.Center; label.textWrappingMode = TextWrappingModes.Normal; label.overflowMode = TextOverflowModes.Ellipsis; label.raycastTarget = false;
            // Starts hidden until LateUpdate decides visibility.
            canvas.enabled = false;
        }
    }
}
