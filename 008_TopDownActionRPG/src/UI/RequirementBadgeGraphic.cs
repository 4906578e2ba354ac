/*
 * Builds requirement checklists as TextMeshPro rich text and draws a ring beside each row, with a
 * tick when the row is met. Each row is wrapped in a link whose id marks it met or pending.
 * RequirementChecklist.Set writes the text and attaches a RequirementChecklistView when links are
 * present. The view reserves right margin, watches TMP text changes and, in LateUpdate, forces a
 * text mesh update before dirtying its child RequirementBadgeGraphic, which reads link positions
 * from the label's textInfo to build the ring and tick geometry. RequirementChecklistGUI draws the
 * same rows in immediate-mode GUI with generated textures.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using TopDownActionRPG.Items;
namespace TopDownActionRPG.UI { public static class RequirementChecklist {
 public const string Met="requirement-met",Pending="requirement-pending";
 /// <summary>
 /// Met rows are also greyed, while the link id alone decides which badge is drawn.
 /// </summary>
 public static string Row(string text, bool met)=>$"<link=\"{(met?Met:Pending)}\">{(met?"<color=#777A76>":"")}{text}{(met?"</color>":"")}</link>";
 /// <summary>
 /// Entries for the same item are merged: wood ×3 plus wood ×2 with 4 owned gives "Wood  4/5",
 /// pending. With paid, the shown count equals the need, so every row is met. Null costs yields an
 /// empty string.
 /// </summary>
 public static string Items(System.Collections.Generic.IEnumerable<ItemAmount> costs, Func<ItemDefinition,int> count, bool paid=false)=>string.Join("\n",(costs??Array.Empty<ItemAmount>()).Where(c=>c.item!=null&&c.quantity>0).GroupBy(c=>c.item).Select(g=>{int n=g.Sum(c=>c.quantity),d=paid?n:count(g.Key);return Row($"{g.Key.DisplayName}  {d}/{n}",paid||d>=n);}));
 /// <summary>
 /// The view is only added when the text contains links. An existing view on a plain-text label
 /// gets ReserveSpace(false), restoring its margin. Null text is stored as empty.
 /// </summary>
 public static void Set(TextMeshProUGUI label,string text){if(label==null)return;bool has=text!=null&&text.Contains("<link=\"requirement-");if(has)label.richText=true;var badge=label.GetComponent<RequirementChecklistView>();if(has&&badge==null)badge=label.gameObject.AddComponent<RequirementChecklistView>();if(badge!=null)badge.ReserveSpace(has);if(badge!=null&&label.text!=(text??string.Empty))badge.RefreshText();label.text=text??string.Empty;}
}
public static class RequirementChecklistGUI { static Texture2D ring,check;
 /// <summary>
 /// Uses the same per-row measure as Draw, with tags stripped and 24 units kept for the badge
 /// column, so the reserved height matches what Draw consumes.
 /// </summary>
 public static float Height(string text,GUIStyle style,float width){float y=0;foreach(string row in text.Split('\n'))y+=Mathf.Max(style.lineHeight,style.CalcHeight(new GUIContent(Plain(row)),width-24));return y;}
 /// <summary>
 /// A 15-unit ring sits 19 units in from the right, centred on the row's first line. The check is
 /// 1.5× that size, offset by 3.75 so both share a centre. Only link rows give up the 24-unit
 /// column.
 /// </summary>
 public static void Draw(Rect rect,string text,GUIStyle style){EnsureTextures();foreach(string row in text.Split('\n')){bool met=row.Contains("<link=\"requirement-met\""),due=met||row.Contains("<link=\"requirement-pending\"");string label=Plain(row);float height=Mathf.Max(style.lineHeight,style.CalcHeight(new GUIContent(label),rect.width-24));var s=new GUIStyle(style);if(met)s.normal.textColor=new Color(.47f,.48f,.46f);GUI.Label(new Rect(rect.x,rect.y,rect.width-(due?24:0),height),label,s);if(due){var r=new Rect(rect.xMax-19,rect.y+(style.lineHeight-15)*.5f,15,15);GUI.DrawTexture(r,ring);if(met)GUI.DrawTexture(new Rect(r.x-3.75f,r.y-3.75f,22.5f,22.5f),check);}rect.y+=height;}}
 /// <summary>
 /// Removes every angle-bracketed span, so sizes are measured on visible text only.
 /// </summary>
 static string Plain(string line)=>Regex.Replace(line,"<[^>]+>","");
 /// <summary>
 /// Both textures are built together on first use. They are kept across scene loads and hidden via
 /// HideAndDontSave, so the ring null test guards both.
 /// </summary>
 static void EnsureTextures(){if(ring!=null)return;ring=new Texture2D(32,32,TextureFormat.RGBA32,false){hideFlags=HideFlags.HideAndDontSave};check=new Texture2D(48,48,TextureFormat.RGBA32,false){hideFlags=HideFlags.HideAndDontSave};
 // Pixels 12 to 14 units from the centre form the ring's band.
 for(int y=0;y<32;y++)for(int x=0;x<32;x++){float d=Vector2.Distance(new Vector2(x,y),new Vector2(15.5f,15.5f));ring.SetPixel(x,y,d>=12&&d<=14?new Color(.46f,.48f,.44f):Color.clear);}
 // Same tick shape as the mesh badge, with the radius fixed at 13 texels around the 48-texel
 // centre.
 Vector2 c=new Vector2(23.5f,23.5f),a=c+new Vector2(-.85f,.05f)*13,b=c+new Vector2(-.2f,-.7f)*13,e=c+new Vector2(1.35f,1.15f)*13;
 // Pixels within 2.34 of either tick segment are painted green.
 for(int y=0;y<48;y++)for(int x=0;x<48;x++){Vector2 p=new Vector2(x,y);bool on=Mathf.Min(SegmentDistance(p,a,b),SegmentDistance(p,b,e))<=2.34f;check.SetPixel(x,y,on?new Color(.13f,.57f,.24f):Color.clear);}
 ring.Apply();check.Apply();}
 /// <summary>
 /// Projects p onto the segment with the parameter clamped to 0..1, so points beyond an end measure
 /// to that endpoint.
 /// </summary>
 internal static float SegmentDistance(Vector2 p,Vector2 a,Vector2 b)=>Vector2.Distance(p,a+(b-a)*Mathf.Clamp01(Vector2.Dot(p-a,b-a)/(b-a).sqrMagnitude));
}
[DisallowMultipleComponent] public sealed class RequirementChecklistView:MonoBehaviour {
 /// <summary>
 /// originalMargin is captured once so the reserved 22 units are never added twice. dirty requests
 /// a badge rebuild.
 /// </summary>
 private TextMeshProUGUI label;private RequirementBadgeGraphic badges;private Vector4 originalMargin;bool dirty=true;
 /// <summary>
 /// Also called from ReserveSpace; the label guard makes repeat calls do nothing. The overlay
 /// stretches over the label with its pivot and ignores raycasts so clicks reach the text.
 /// </summary>
 void Awake(){if(label!=null)return;label=GetComponent<TextMeshProUGUI>();originalMargin=label.margin;var go=new GameObject("Requirement Badges",typeof(RectTransform),typeof(CanvasRenderer));var badgeRect=go.GetComponent<RectTransform>();badgeRect.SetParent(transform,false);badgeRect.anchorMin=Vector2.zero;badgeRect.anchorMax=Vector2.one;badgeRect.pivot=label.rectTransform.pivot;badgeRect.offsetMin=badgeRect.offsetMax=Vector2.zero;badges=go.AddComponent<RequirementBadgeGraphic>();badges.Label=label;badges.RightInset=originalMargin.z;badges.raycastTarget=false;}
 void OnEnable(){TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Add(TextChanged);dirty=true;}
 /// <summary>
 /// Clearing the renderer stops stale badges showing while disabled.
 /// </summary>
 void OnDisable(){TMPro.TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(TextChanged);if(badges!=null)badges.canvasRenderer.Clear();}
 void OnDestroy(){if(badges!=null)Destroy(badges.gameObject);}
 void OnRectTransformDimensionsChange(){dirty=true;}
 /// <summary>
 /// The TMP event fires for every text object, so only this label's changes count.
 /// </summary>
 void TextChanged(UnityEngine.Object obj){if(obj==label)dirty=true;}
 public void RefreshText(){dirty=true;}
 /// <summary>
 /// margin.z is the right margin. It is only written, and the rebuild flagged, when it actually
 /// changes, so the per-frame calls stay cheap.
 /// </summary>
 public void ReserveSpace(bool hasRows){Awake();var margin=originalMargin;if(hasRows)margin.z+=22;if(label.margin!=margin){label.margin=margin;dirty=true;}}
 /// <summary>
 /// ForceMeshUpdate must run before the badge repopulates, so textInfo character positions reflect
 /// the current text and margin.
 /// </summary>
 void LateUpdate(){if(badges.rectTransform.pivot!=label.rectTransform.pivot){badges.rectTransform.pivot=label.rectTransform.pivot;badges.rectTransform.offsetMin=badges.rectTransform.offsetMax=Vector2.zero;dirty=true;}ReserveSpace(label.text.Contains("<link=\"requirement-"));if(!dirty)return;label.ForceMeshUpdate();badges.SetVerticesDirty();dirty=false;}
}
public sealed class RequirementBadgeGraphic:MaskableGraphic {
 public TextMeshProUGUI Label;public float RightInset;
 /// <summary>
 /// A badge is skipped for non-checklist or empty links, for characters beyond the visible count or
 /// lines, and where the circle would cross the label's top or bottom. Radius is pointSize×0.29
 /// clamped to 3..7, so 18pt gives 5.22. The centre sits 10 units inside the right inset. It is
 /// mapped from label space to this graphic's space, and the ring and tick take the label's alpha.
 /// </summary>
 protected override void OnPopulateMesh(VertexHelper vh){vh.Clear();if(Label==null||!Label.enabled)return;var info=Label.textInfo;for(int i=0;i<info.linkCount;i++){var link=info.linkInfo[i];string id=link.GetLinkID();if(id!=RequirementChecklist.Met&&id!=RequirementChecklist.Pending||link.linkTextLength==0)continue;int first=link.linkTextfirstCharacterIndex;if(first>=info.characterCount||first>=Label.maxVisibleCharacters)continue;var firstChar=info.characterInfo[first];if(firstChar.lineNumber>=Label.maxVisibleLines)continue;float r=Mathf.Clamp(firstChar.pointSize*.29f,3,7);Vector2 center=new Vector2(Label.rectTransform.rect.xMax-RightInset-10,firstChar.baseLine+firstChar.pointSize*.3f);if(center.y+r>Label.rectTransform.rect.yMax||center.y-r<Label.rectTransform.rect.yMin)continue;center=rectTransform.InverseTransformPoint(Label.rectTransform.TransformPoint(center));var ringColour=new Color(.46f,.48f,.44f,Label.color.a);const int n=24;for(int step=0;step<n;step++){float a=step*Mathf.PI*2/n,b=(step+1)*Mathf.PI*2/n;Stroke(vh,center+new Vector2(Mathf.Cos(a),Mathf.Sin(a))*r,center+new Vector2(Mathf.Cos(b),Mathf.Sin(b))*r,Mathf.Max(.8f,r*.14f),ringColour);}if(id==RequirementChecklist.Met){var tick=new Color(.13f,.57f,.24f,Label.color.a);Stroke(vh,center+new Vector2(-.85f,.05f)*r,center+new Vector2(-.2f,-.7f)*r,r*.36f,tick);Stroke(vh,center+new Vector2(-.2f,-.7f)*r,center+new Vector2(1.35f,1.15f)*r,r*.36f,tick);} }
 }
 /// <summary>
 /// Emits a quad of the given width around the segment using its perpendicular, split into two
 /// triangles.
 /// </summary>
 static void Stroke(VertexHelper vh,Vector2 a,Vector2 b,float width,Color color){Vector2 d=(b-a).normalized,side=new Vector2(-d.y,d.x)*width*.5f;int i=vh.currentVertCount;vh.AddVert((Vector3)(a-side),color,Vector2.zero);vh.AddVert((Vector3)(a+side),color,Vector2.zero);vh.AddVert((Vector3)(b+side),color,Vector2.zero);vh.AddVert((Vector3)(b-side),color,Vector2.zero);vh.AddTriangle(i,i+1,i+2);vh.AddTriangle(i,i+2,i+3);}
}
}
