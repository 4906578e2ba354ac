/*
 * Before each canvas render while enabled, sizes the image so every sprite pixel covers a whole
 * number of screen pixels.
 */
using UnityEngine;
using UnityEngine.UI;
namespace TopDownActionRPG.UI { public sealed class PixelUiImage:Image {
 protected override void OnEnable(){base.OnEnable();Canvas.preWillRenderCanvases+=RefreshPixels;}
 protected override void OnDisable(){Canvas.preWillRenderCanvases-=RefreshPixels;base.OnDisable();}
 /// <summary>
 /// With sourceScale 2 and an effective scale of 1.5, logical rounds to 3, so the rect becomes 2×
 /// the sprite size (3 screen pixels per texel); a sliced image instead gets multiplier 0.5.
 /// </summary>
 void RefreshPixels(){if(sprite==null||canvas==null)return;var root=canvas.rootCanvas;float scale=root.scaleFactor*Mathf.Abs(transform.lossyScale.x/root.transform.lossyScale.x);if(scale<=0)return;float logical=Mathf.Max(1,Mathf.Round(sourceScale*scale));if(type==Type.Sliced){if(!Mathf.Approximately(pixelsPerUnitMultiplier,scale/logical))pixelsPerUnitMultiplier=scale/logical;}else rectTransform.sizeDelta=sprite.rect.size*(logical/scale);}
 public float sourceScale=2f;
}}
