/*
 * Lets any UI element get a managed tooltip through the static Bind. The first Bind on a canvas
 * creates one full-stretch child host with its own Canvas and a GameTooltipController; later binds
 * on that canvas reuse it. Each target registers a content callback that returns default (no
 * tooltip) when the target is destroyed or the mouse is outside one of its RectMask2D ancestors.
 * LateUpdate feeds the mouse position to the controller every frame.
 */
using System;
using TMPro;
using TopDownActionRPG.Presentation;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace TopDownActionRPG.UI.Tooltips
{
    /// <summary>
    /// Installs managed tooltips on existing RectTransforms without changing their local UI scripts.
    /// </summary>
    public sealed class UnlockTooltipHost : MonoBehaviour
    {
        private GameTooltipController controller;
        public static void Bind(RectTransform target, Func<TooltipContent> content, bool highlight = true)
        {
            // Targets not under any Canvas are ignored.
            Canvas canvas = target.GetComponentInParent<Canvas>(); if (canvas == null) return;
            // The search includes inactive objects, so a hidden host is reused rather than
            // duplicated.
            UnlockTooltipHost host = canvas.GetComponentInChildren<UnlockTooltipHost>(true);
            if (host == null)
            {
                GameObject hostObject = new GameObject("Unlock tooltips", typeof(RectTransform));
                hostObject.transform.SetParent(canvas.transform, false);
                host = hostObject.AddComponent<UnlockTooltipHost>();
                host.controller = hostObject.AddComponent<GameTooltipController>();
                RectTransform rect = (RectTransform)hostObject.transform;
                rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one; rect.offsetMin = rect.offsetMax = Vector2.zero;
                Canvas tooltipCanvas = hostObject.AddComponent<Canvas>();
                tooltipCanvas.overrideSorting = true;
                // The override canvas sorts one above its parent, so tooltips draw over that
                // canvas's content.
                tooltipCanvas.sortingOrder = canvas.sortingOrder + 1;
                host.controller.Configure(tooltipCanvas, RuntimeFontService.Resolve(TMP_Settings.defaultFontAsset));
            }
            host.controller.Register(target, () => {
                if (target == null) return default;
                RectMask2D[] masks = target.GetComponentsInParent<RectMask2D>();
                // With no mouse device, the mask check is skipped and the content is shown.
                foreach (RectMask2D mask in masks)
                    if (Mouse.current != null && !RectTransformUtility.RectangleContainsScreenPoint(mask.transform as RectTransform, Mouse.current.position.ReadValue()))
                        return default;
                return content();
            }, highlight);
        }

        private void LateUpdate()
        {
            if (controller != null && Mouse.current != null)
            {
                // The third argument is false only while a commander exists and is choosing a farm
                // crop.
                Commander.CommanderController2D commander = FindAnyObjectByType<Commander.CommanderController2D>();
                controller.UpdatePointer(
                    Mouse.current.position.ReadValue(),
                    null,
                    commander?.ChoosingFarmCrop != true);
            }
        }
        private void OnDisable()
        {
            // Hides any open tooltip immediately when the host is disabled.
            controller?.HideImmediate();
        }
    }
}
