/*
 * Lays out the settlement trade and immigration panels as a drawer at the screen bottom. Trade and
 * Immigration reparent each widget into the panel's Frame at fixed centre-relative coordinates.
 * Drawer then restyles the frame and calls Place, which anchors the frame to the bottom edge and
 * shrinks it to fit the screen. Place adds a SettlementDrawerLayout2D, which reruns Place whenever
 * the screen size changes.
 */
using TMPro;
using TopDownActionRPG.Settlement;
using UnityEngine;
using UnityEngine.UI;
namespace TopDownActionRPG.UI { public static class SettlementBottomPanelLayout {
 public static readonly Color Background=new Color(.10f,.13f,.12f,1),Surface=new Color(.17f,.21f,.19f,.98f),Text=new Color(.88f,.91f,.85f);
 /// <summary>
 /// Centre anchors and pivot make x and y offsets from the parent's centre. Button labels are sized
 /// 12 narrower and 4 shorter than their button.
 /// </summary>
 public static void Position(Transform target,float x,float y,float width,float height){if(target==null)return;var r=(RectTransform)target;r.pivot=new Vector2(.5f,.5f);r.anchorMin=r.anchorMax=new Vector2(.5f,.5f);r.anchoredPosition=new Vector2(x,y);r.sizeDelta=new Vector2(width,height);if(target.GetComponent<Button>()!=null)foreach(var l in target.GetComponentsInChildren<TextMeshProUGUI>()){l.rectTransform.sizeDelta=new Vector2(width-12,height-4);l.rectTransform.anchoredPosition=Vector2.zero;}}
 /// <summary>
 /// Images named Pixel Border and icon images with sprites keep their art. Others become flat: the
 /// frame gets Background, buttons get Surface and the rest turn clear. A white normal tint leaves
 /// the Surface colour unchanged. Text inside buttons uses Text, other text uses
 /// SettlementPixelUi.Ink.
 /// </summary>
 public static void Drawer(RectTransform frame,float height){var canvas=frame.GetComponentInParent<Canvas>();canvas.sortingOrder=32600;canvas.GetComponent<CanvasScaler>().referenceResolution=new Vector2(1200,675);frame.sizeDelta=new Vector2(1176,height);frame.localScale=Vector3.one;foreach(var image in frame.GetComponentsInChildren<UnityEngine.UI.Image>(true)){if(image.name=="Pixel Border"||image.sprite!=null&&image.name.Contains("Icon"))continue;image.sprite=null;image.type=UnityEngine.UI.Image.Type.Simple;image.color=image.transform==frame?Background:image.GetComponent<Button>()!=null?Surface:Color.clear;if(image.GetComponent<Button>()!=null){var b=image.GetComponent<Button>();var c=b.colors;c.normalColor=Color.white;c.highlightedColor=new Color(.65f,.84f,.72f);c.pressedColor=new Color(.45f,.69f,.56f);c.selectedColor=c.highlightedColor;c.disabledColor=new Color(.55f,.55f,.55f,.6f);b.colors=c;}}foreach(var t in frame.GetComponentsInChildren<TextMeshProUGUI>(true))t.color=t.GetComponentInParent<Button>()!=null?Text:SettlementPixelUi.Ink;Place(frame);}
 public static void Move(Transform parent,Transform target,float x,float y,float width,float height){target.SetParent(parent,false);Position(target,x,y,width,height);}
 /// <summary>
 /// Rows stack 32 units apart from y 93, so row 3 sits at -3. Icons and labels are positioned
 /// inside their row rather than reparented, and rowIcons and rowLabels must be at least as long as
 /// rows.
 /// </summary>
 public static void Trade(TradePanel2D view){var frame=(RectTransform)view.transform.Find("Frame");Move(frame,view.title.transform,-455,168,250,28);Move(frame,view.wallet.transform,410,168,300,28);view.title.fontSize=view.title.fontSizeMax=18;Move(frame,view.livestock.transform,-194,168,160,28);Move(frame,view.factions.transform,-18,168,160,28);Move(frame,view.status.transform,0,134,1120,26);for(int i=0;i<view.rows.Length;i++){Move(frame,view.rows[i].transform,-366,93-i*32,390,29);Position(view.rowIcons[i].transform,-174,0,24,24);Position(view.rowLabels[i].transform,15,0,342,27);view.rowLabels[i].enableAutoSizing=true;view.rowLabels[i].fontSizeMin=10;view.rowLabels[i].fontSizeMax=12;}Move(frame,view.previousPage.transform,-520,-107,48,26);Move(frame,view.nextPage.transform,-213,-107,48,26);Move(frame,view.pageLabel.transform,-366,-107,160,26);Move(frame,view.detail.transform,12,87,326,55);Move(frame,view.quantityLabel.transform,-24,38,246,26);Move(frame,view.reserveLabel.transform,-24,3,246,26);Move(frame,view.quantityDown.transform,116,38,30,26);Move(frame,view.quantityUp.transform,154,38,30,26);Move(frame,view.reserveDown.transform,116,3,30,26);Move(frame,view.reserveUp.transform,154,3,30,26);Move(frame,view.buy.transform,-67,-36,150,30);Move(frame,view.sell.transform,99,-36,150,30);Move(frame,view.orderLabel.transform,384,31,340,168);Move(frame,view.acceptDeliver.transform,305,-76,190,30);Move(frame,view.abandon.transform,479,-76,140,30);Move(frame,view.feedback.transform,16,-109,320,30);Move(frame,view.hint.transform,-100,-156,900,38);Move(frame,view.close.transform,465,-155,160,30);Move(frame,view.factionOverview.transform,0,0,1112,232);view.factionOverview.fontSize=view.factionOverview.fontSizeMax=12;Drawer(frame,380);}
 public static void Immigration(ImmigrationPanel2D view){
 // Setting min, max and size to one value pins the font size even with auto-sizing on.
 var frame=(RectTransform)view.transform.Find("Frame");Move(frame,view.title.transform,-375,144,350,40);Move(frame,view.status.transform,270,144,550,40);view.title.fontSize=view.title.fontSizeMin=view.title.fontSizeMax=20;view.status.fontSize=view.status.fontSizeMin=view.status.fontSizeMax=13;Move(frame,view.offer.transform,-290,29,526,184);Move(frame,view.forecast.transform,288,29,526,184);view.offer.fontSize=view.offer.fontSizeMin=view.offer.fontSizeMax=13;view.forecast.fontSize=view.forecast.fontSizeMin=view.forecast.fontSizeMax=13;Move(frame,view.accept.transform,-408,-89,270,30);Move(frame,view.reject.transform,-151,-89,180,30);Move(frame,view.focus.transform,90,-89,250,30);Move(frame,view.close.transform,399,-89,270,30);Move(frame,view.feedback.transform,0,-126,1100,32);Move(frame,view.rules.transform,0,-157,1100,26);Drawer(frame,350);}
 /// <summary>
 /// The scale mirrors CanvasScaler's width/height blend. For a 1200×675 reference on 1920×1080 with
 /// match 0.5 it gives 1.6, so the logical height is 675. The frame sits at least 56 units up and
 /// is only ever shrunk: a 380-high frame at bottom 56 gets min(1, 579/380, 1176/1176) = 1. Other
 /// direct Image children of the canvas are cleared and stop taking raycasts.
 /// </summary>
 public static void Place(RectTransform frame){var canvas=frame.GetComponentInParent<Canvas>();if(canvas==null)return;if(frame.GetComponent<SettlementDrawerLayout2D>()==null)frame.gameObject.AddComponent<SettlementDrawerLayout2D>();canvas.pixelPerfect=true;SettlementPixelUi.Frame(frame);Canvas.ForceUpdateCanvases();foreach(var image in canvas.GetComponentsInChildren<Image>(true))if(image.transform!=frame&&image.transform.parent==canvas.transform){image.raycastTarget=false;image.color=Color.clear;}frame.anchorMin=frame.anchorMax=frame.pivot=new Vector2(.5f,0);var scaler=canvas.GetComponent<CanvasScaler>();var reference=scaler!=null?scaler.referenceResolution:new Vector2(1120,630);float match=scaler!=null?scaler.matchWidthOrHeight:.5f,scale=Mathf.Pow(Screen.width/reference.x,1-match)*Mathf.Pow(Screen.height/reference.y,match);float logicalHeight=Mathf.Min(reference.y,Screen.height/scale),logicalWidth=Mathf.Min(reference.x,Screen.width/scale);float bottom=Mathf.Max(56,SettlementCardMenu2D.BottomClearancePixels/scale);frame.anchoredPosition=new Vector2(0,bottom);frame.localScale=Vector3.one*Mathf.Min(1,(logicalHeight-bottom-40)/frame.rect.height,(logicalWidth-24)/frame.rect.width);}
}
/// <summary>
/// Caches the screen size so Place reruns only when the resolution changes, plus once on enable.
/// </summary>
[DisallowMultipleComponent] public sealed class SettlementDrawerLayout2D:MonoBehaviour{int width,height;void OnEnable(){Refresh();}void LateUpdate(){if(width!=Screen.width||height!=Screen.height)Refresh();}void Refresh(){width=Screen.width;height=Screen.height;SettlementBottomPanelLayout.Place((RectTransform)transform);}}
}
