using System;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
namespace TopDownActionRPG.WorldMap {
/// <summary>Opens market rows only when pointer lands on a rendered TMP link glyph.</summary>
public sealed class RegionalMarketLink : MonoBehaviour, IPointerClickHandler {
 internal Action<string> Clicked;
 public void OnPointerClick(PointerEventData e) {
  // Drags and non-left buttons never open a row.
  if(e.button!=PointerEventData.InputButton.Left||e.dragging)return;
  var text=GetComponent<TMP_Text>(); int link=TMP_TextUtilities.FindIntersectingLink(text,e.position,e.pressEventCamera);
  // A negative index means the pointer hit no link.
  if(link>=0)Clicked?.Invoke(text.textInfo.linkInfo[link].GetLinkID()); }
}}
