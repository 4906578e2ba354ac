/*
 * Draws one ground item pile as an icon sprite, plus a "×N" TextMeshPro label that is created
 * lazily once the quantity exceeds one and is kept above the icon's bounds on a chosen lane.
 * Configure must run first to supply the icon and find the settlement clock. Refresh records the
 * quantity and can trigger a 0.24-second label pulse. PlayMerge and PlayDrop launch a transfer
 * visual. PlayDrop hides the icon and label until LateUpdate sees the visual complete, then
 * restores the icon and runs the landing callback once. While game and settlement time advance,
 * LateUpdate eases the icon toward its separation offset.
 */
using System;
using System.Globalization;
using TMPro;
using TopDownActionRPG.Settlement;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.Presentation
{
    [DisallowMultipleComponent]
    public sealed class GroundPilePresentation2D : MonoBehaviour
    {
        private SpriteRenderer icon;
        private TextMeshPro count;
        private Material countMaterial;
        private SettlementClock2D clock;
        /// <summary>
        /// The last quantity given to Refresh, so the label text is rewritten only when this value
        /// changes.
        /// </summary>
        private int displayedQuantity;
        private int labelLane;
        /// <summary>
        /// Seconds left in the label pulse. It counts down from 0.24 to 0 and drives the sine scale
        /// in PositionCount.
        /// </summary>
        private float pulse;
        /// <summary>
        /// Target offset of the icon from the pile root. offset below is the smoothed current value
        /// that chases it.
        /// </summary>
        private Vector2 separation;
        private Vector2 offset;
        /// <summary>
        /// The drop visual in flight. IsDropping stays true and easing is suspended until
        /// LateUpdate clears it.
        /// </summary>
        private VillageItemTransferVisual2D drop;
        private Action landed;
        public bool IsDropping => drop != null;
        public void Configure(SpriteRenderer renderer)
        {
            icon = renderer;
            clock = FindAnyObjectByType<SettlementClock2D>();
        }
        public void SetSeparation(Vector2 value) => separation = value;
        public void Refresh(int quantity, bool animate = false)
        {
            // The change is computed before overwriting, so calling Refresh(3) twice rewrites the
            // text and pulses only once.
            bool changed = displayedQuantity != quantity;
            displayedQuantity = quantity;
            if (quantity > 1 && count == null) CreateCount();
            if (count != null)
            {
                if (changed) count.text = "×" + quantity.ToString(CultureInfo.InvariantCulture);
                // The label shows only for more than one item on a visible icon, so it stays
                // hidden while a drop has the icon disabled.
                count.enabled = quantity > 1 && icon != null && icon.enabled;
            }
            if (animate && changed) pulse = .24f;
            PositionCount();
        }
        public void PlayMerge(Vector2 origin)
        {
            if (icon == null || icon.sprite == null) return;
            float scale = Mathf.Abs(icon.transform.lossyScale.x);
            // A merge flies toward the icon over 0.26 s and is not stored in drop, so the icon
            // stays visible and no callback waits on it.
            VillageItemTransferVisual2D.Play(icon.sprite, origin, icon.transform.position, icon.transform, .26f, false, scale, scale, 0f, transform, false);
            pulse = .24f;
        }
        public void PlayDrop(Vector2 origin, Action onLanded)
        {
            if (icon == null || icon.sprite == null) return;
            float scale = Mathf.Abs(icon.transform.lossyScale.x);
            // The drop flies to the pile root over 0.62 s. It is kept in drop so LateUpdate can
            // wait for Complete before landing.
            drop = VillageItemTransferVisual2D.Play(icon.sprite, origin, transform.position, null, .62f, false, scale, scale, 0f, transform, true);
            landed = onLanded;
            icon.enabled = false;
            if (count != null) count.enabled = false;
        }
        public void SetLabelLane(int lane)
        {
            // Negative lanes are clamped to 0, so the label is never placed below the first lane.
            labelLane = Mathf.Max(0, lane);
            PositionCount();
        }
        private void CreateCount()
        {
            GameObject child = new GameObject("Pile quantity");
            child.transform.SetParent(transform, false);
            count = child.AddComponent<TextMeshPro>();
            count.font = RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset);
            count.fontSize = 22f;
            count.richText = false;
            count.alignment = TextAlignmentOptions.Midline;
            count.overflowMode = TextOverflowModes.Overflow;
            count.rectTransform.pivot = new Vector2(.5f, .5f);
            count.rectTransform.sizeDelta = new Vector2(12f, 2f);
            count.color = new Color(1f, .97f, .8f);
            if (count.font != null)
            {
                // The label uses its own copy of the font material, so the outline settings do not
                // change the shared font material. OnDestroy destroys this copy.
                countMaterial = new Material(count.font.material) { name = "Ground pile count" };
                countMaterial.SetFloat(ShaderUtilities.ID_OutlineWidth, .18f);
                countMaterial.SetColor(ShaderUtilities.ID_OutlineColor, new Color(.12f, .10f, .06f, 1f));
                countMaterial.EnableKeyword("OUTLINE_ON");
                count.fontSharedMaterial = countMaterial;
            }
        }
        private void LateUpdate()
        {
            // The landing also fires if the drop visual has already been destroyed elsewhere, so
            // the callback cannot be lost.
            if (landed != null && (drop == null || drop.Complete))
            {
                if (drop != null) Destroy(drop.gameObject);
                drop = null;
                if (icon != null) icon.enabled = true;
                // The callback is cleared before it is invoked, so a callback that calls PlayDrop
                // again keeps its newly registered callback.
                Action run = landed;
                landed = null;
                run();
            }
            if (icon == null) return;
            // Time counts as advancing only when timeScale is positive and the clock, if one
            // exists, passes time at a positive internal scale. A pause freezes both the pulse and
            // the easing.
            bool advancing = Time.timeScale > 0f && (clock == null || (clock.TimePasses && clock.InternalTimeScale > 0f));
            if (advancing)
            {
                pulse = Mathf.Max(0f, pulse - Time.deltaTime);
                if (icon.enabled && !IsDropping)
                {
                    // This is frame-rate independent smoothing. At 60 fps the factor is
                    // 1−e^(−7/60) ≈ 0.11 of the remaining gap per frame.
                    offset = Vector2.Lerp(offset, separation, 1 - Mathf.Exp(-7 * Time.deltaTime));
                    icon.transform.position = transform.position + (Vector3)offset;
                    icon.transform.localRotation = Quaternion.identity;
                }
            }
            if (count == null) return;
            count.enabled = displayedQuantity > 1 && icon.enabled;
            PositionCount();
        }
        private void PositionCount()
        {
            if (count == null || icon == null) return;
            // The label sits 0.16 above the icon's top edge, and each lane adds 0.32. Lane 2
            // therefore sits 0.80 above the top.
            count.transform.position = new Vector3(icon.bounds.center.x, icon.bounds.max.y + .16f + labelLane * .32f, transform.position.z);
            // The pulse scale is sin(pulse/0.24·π). A pulse of 0.12 gives 1.18, and a pulse of 0
            // or 0.24 gives 1.
            float scale = 1f + (.18f * Mathf.Sin((pulse / .24f) * Mathf.PI));
            Vector3 parent = transform.lossyScale;
            // Dividing by the pile's lossy scale keeps the label at 0.13×scale in world size
            // whatever the pile's scale is. The 0.001 floor avoids division by zero.
            count.transform.localScale = new Vector3(.13f * scale / Mathf.Max(.001f, Mathf.Abs(parent.x)), .13f * scale / Mathf.Max(.001f, Mathf.Abs(parent.y)), 1f);
            count.sortingLayerID = icon.sortingLayerID;
            // The label shares the icon's sorting layer, one order above it, so it draws on top.
            count.sortingOrder = icon.sortingOrder + 1;
        }
        private void OnDestroy()
        {
            if (drop != null) Destroy(drop.gameObject);
            if (countMaterial != null) Destroy(countMaterial);
        }
    }
}
