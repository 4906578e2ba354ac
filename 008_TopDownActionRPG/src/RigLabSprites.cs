/*
 * Builds every sprite the rig lab needs at runtime, each in its own point-filtered RGBA32 texture.
 * Sources are validated 32x32 body, clothing and headwear canvases and a 16-pixel tools strip.
 * Props are drawn from character grids. The constructor splits the body at row headBottom, counted
 * from the top, into a bare head and one dressed body per outfit. It slices six tools and records
 * offsets between each tool's tip and two reference points. Portraits are composited on demand and
 * cached per outfit and hair pair. Every texture and sprite created here is tracked so Dispose can
 * destroy them, and Draw places any sprite under a new SpriteRenderer with the shared material.
 */
using System; using System.Collections.Generic; using UnityEngine; namespace TopDownActionRPG.Prototypes.RigMotionLab{
public sealed class RigLabSprites:IDisposable{static readonly Color Ink=new Color32(37,43,47,255);
/// <summary>
/// Tools and the offset arrays are fixed at six to match the six tool cells sliced in the
/// constructor.
/// </summary>
public readonly Sprite[]Bodies,Heads,Tools=new Sprite[6],Hair;public readonly Bounds HeadBounds;public readonly Bounds[]HairBounds;
public readonly Vector2[]ToolContacts=new Vector2[6],SupportGrips=new Vector2[6];public readonly float[]NeckHeights;public readonly int HairstyleCount;public readonly float GestureScale;
public Sprite Pixel,Hand,Shadow,Cargo,Cross,Hammer,Saw,Book,Spoon,Needle,Pot,Fabric,Shears,Knife;public Material Material{get;}
/// <summary>
/// The owned list holds only objects created by Piece. The caller's source textures and material
/// are not in it.
/// </summary>
Texture2D sourceBody;Texture2D[]sourceClothes,sourceHair;readonly List<UnityEngine.Object>owned=new();readonly Dictionary<(int,int),Sprite>portraits=new();const int ReferenceSole=24,PixelsPerUnit=24;const float CenterX=15.5f;
/// <summary>
/// Flips y so that callers address rows from the top of the 32-pixel canvas.
/// </summary>
static Color Source(Texture2D texture,int x,int y)=>texture.GetPixel(x,31-y);
public RigLabSprites(Texture2D body,Texture2D[]clothing,Texture2D[]hair,Texture2D tools,Material material,int hairstyleCount=int.MaxValue,int headBottom=16,float gestureScale=1){
// headBottom must lie in 1..23, so both the head and the body keep at least one row above the sole
// row.
if(headBottom<1||headBottom>=ReferenceSole||gestureScale<=0||!float.IsFinite(gestureScale))throw new ArgumentException("Invalid character attachment layout.");
GestureScale=gestureScale;
sourceBody=body;sourceClothes=clothing;sourceHair=hair;
Material=material;
if(body==null||body.width!=32||body.height!=32||clothing==null||clothing.Length==0||hair==null||hair.Length==0)throw new ArgumentException("Expected one 32x32 body and nonempty clothing/headwear layers.");
// The default int.MaxValue clamps to hair.Length, meaning all hairstyles.
HairstyleCount=Mathf.Clamp(hairstyleCount,0,hair.Length);
foreach(var texture in clothing)
    if(texture==null||texture.width!=32||texture.height!=32)throw new ArgumentException("Every clothing layer must retain its 32x32 canvas.");
foreach(var texture in hair)
    if(texture==null||texture.width!=32||texture.height!=32)throw new ArgumentException("Every headwear layer must retain its 32x32 canvas.");
Bodies=new Sprite[clothing.Length];Heads=new Sprite[clothing.Length];NeckHeights=new float[clothing.Length];Hair=new Sprite[hair.Length];HairBounds=new Bounds[hair.Length];
// The head keeps rows above headBottom. Its pivot sits on the head's lower edge; with headBottom
// 16, the pivot is (.484375, .5), which is x 15.5 of 32.
Sprite bareHead=Piece("Side head",32,32,(x,y)=>31-y<headBottom?body.GetPixel(x,y):Color.clear,new Vector2(.484375f,(32-headBottom)/32f),PixelsPerUnit);
HeadBounds=OpaqueBounds(bareHead);
// Neck height is the fraction of the sole-to-head span. Headbottom 16 gives (24-16)/24 ≈ .333, and
// every outfit gets the same value and shares one head sprite.
for(int outfitIndex=0;outfitIndex<clothing.Length;outfitIndex++)
    {NeckHeights[outfitIndex]=(ReferenceSole-headBottom)/(float)ReferenceSole;var outfit=clothing[outfitIndex];Bodies[outfitIndex]=Piece("Complete dressed body "+outfitIndex,32,32,(x,y)=>31-y>=headBottom?Over(Source(body,x,31-y),Source(outfit,x,31-y)):Color.clear,new Vector2(.484375f,(32-ReferenceSole)/32f),PixelsPerUnit);Heads[outfitIndex]=bareHead;}
for(int headwearIndex=0;headwearIndex<hair.Length;headwearIndex++)
    {var hairLayer=hair[headwearIndex];Hair[headwearIndex]=Piece("Hair "+headwearIndex,32,32,(x,y)=>hairLayer.GetPixel(x,y),new Vector2(.484375f,(32-headBottom)/32f),PixelsPerUnit);HairBounds[headwearIndex]=OpaqueBounds(Hair[headwearIndex]);}
// Parallel arrays indexed by tool slot: the strip cell, then pixel positions within that 16x16
// cell.
var cells=new[]{3,5,6,2,4,1};var tips=new Vector2[]{new(4.5f,4.5f),new(4.5f,4.5f),new(3.5f,10.5f),new(4.5f,4.5f),new(3.5f,3.5f),new(4.5f,3.5f)};
var pivots=new Vector2[]{new(7.5f,7.5f),new(7.5f,7.5f),new(8.5f,6.5f),new(7.5f,7.5f),new(3.5f,3.5f),new(7.5f,7.5f)};
var supports=new Vector2[]{new(13.5f,9.5f),new(13.5f,10.5f),new(12.5f,4.5f),new(13.5f,6.5f),new(13.5f,13.5f),new(13.5f,13.5f)};
for(int i=0;i<cells.Length;i++)
    {int cell=cells[i];Vector2 tip=tips[i];Tools[i]=Piece("Tool "+i,16,16,(x,y)=>tools.GetPixel(cell*16+x,y),tip/16,PixelsPerUnit);ToolContacts[i]=(supports[i]-tip)/PixelsPerUnit;SupportGrips[i]=(pivots[i]-tip)/PixelsPerUnit;}
Pixel=Piece("Pixel",1,1,(x,y)=>Color.white,Vector2.one*.5f,1);
// Draws only center-row and center-column pixels at Manhattan distance 2 or more, leaving the
// center and its four neighbours clear.
Cross=Piece("Target cross",7,7,(x,y)=>(x==3||y==3)&&Mathf.Abs(x-3)+Mathf.Abs(y-3)>=2?Color.white:Color.clear,Vector2.one*.5f,24);
// Falls back to a second sample point when the first is mostly transparent.
var skin=Source(body,14,19);if(skin.a<.5f)skin=Source(body,14,12);
Hand=Piece("Hand",3,3,(x,y)=>x==0||y==0||x==2||y==2?Ink:skin,Vector2.one*.5f,PixelsPerUnit);
// Fills pixels inside an ellipse centred at (11.5, 4.5) with radii 12 and 5.
Shadow=Piece("Shadow",24,10,(x,y)=>Mathf.Pow((x-11.5f)/12,2)+Mathf.Pow((y-4.5f)/5,2)<=1?Color.white:Color.clear,Vector2.one*.5f,PixelsPerUnit);
Cargo=Piece("Cargo",12,8,(x,y)=>(x==0||y==0||x==11||y==7)?Ink:(x==3||x==8||y==3)?new Color32(98,73,46,255):new Color32(180,137,79,255),Vector2.one*.5f,24);
Hammer=Prop("Work hammer",new[]{"..MMMMM..","..MSSSM..","..MMMMM..","....D....","....D....","....D....","....D....","....D...."},new Vector2(.5f,.13f));
Saw=Prop("Wood saw",new[]{"DD..............","DMMMMMMMMMMMMMM.","DD.M.M.M.M.M.M.."},new Vector2(.1f,.5f));
Book=Prop("Open work book",new[]{"BBBBB.BBBBB","BWWWWBWWWWB","BWDWWBWWDWB","BWWWWBWWWWB","BBBBBBBBBBB"},Vector2.one*.5f);
Spoon=Prop("Eating spoon",new[]{"......SS","DDDDDDSS"},new Vector2(.1f,.5f));
Needle=Prop("Sewing needle",new[]{"...W",	"..W.",".W..","W..."},Vector2.one*.2f);
Shears=Prop("Shearing tool",new[]{"M.....M",".M...M.","..M.M..","...M...","..D.D..",".DDD.DD"},new Vector2(.5f,.15f));
Knife=Prop("Small work knife",new[]{".....MM","...MMMM","DDDDD.."},new Vector2(.15f,.17f));
Pot=Prop("Cooking pot",new[]{"..GGGGGG..",".MMMMMMMM.","MMSSSSSSMM",".MSSSSSSM.","..MMMMMM.."},Vector2.one*.5f);
Fabric=Prop("Cloth being sewn",new[]{".CCCCCC.","CCWCCWCC",".CCCCCC.",".CWCCWC.",".CCCCCC."},Vector2.one*.5f);
}
static Bounds OpaqueBounds(Sprite sprite)
    {var pixels=sprite.texture.GetPixels32();int width=sprite.texture.width,height=sprite.texture.height,left=width,bottom=height,right=0,top=0;
    // right and top take x+1 and y+1 so the far edge of the last opaque pixel is included.
    for(int y=0;y<height;y++)for(int x=0;x<width;x++)if(pixels[y*width+x].a>0){left=Math.Min(left,x);bottom=Math.Min(bottom,y);right=Math.Max(right,x+1);top=Math.Max(top,y+1);}
    // A fully transparent sprite gives zero bounds. Otherwise the pixel extents are taken relative
    // to the pivot and converted to units.
    if(left==width)return default;var lower=(new Vector3(left,bottom)-(Vector3)sprite.pivot)/sprite.pixelsPerUnit;var upper=(new Vector3(right,top)-(Vector3)sprite.pivot)/sprite.pixelsPerUnit;var bounds=new Bounds();bounds.SetMinMax(lower,upper);return bounds;}
/// <summary>
/// Indices must be valid for the clothing and hair arrays. Repeated calls return the cached sprite
/// rather than allocating a new texture.
/// </summary>
public Sprite Portrait(int outfit,int hair)
    {var key=(outfit,hair);if(portraits.TryGetValue(key,out var existing))return existing;
    var portrait=Piece($"Resident portrait {outfit}/{hair}",32,32,(x,y)=>Over(Over(sourceBody.GetPixel(x,y),sourceClothes[outfit].GetPixel(x,y)),sourceHair[hair].GetPixel(x,y)),Vector2.one*.5f,24);
    portraits.Add(key,portrait);return portrait;}
/// <summary>
/// Straight-alpha source-over compositing. For example, a half-transparent over on an opaque under
/// gives alpha 1 and the average of both colours.
/// </summary>
static Color Over(Color under,Color over){var alpha=over.a+under.a*(1-over.a);if(alpha<=0)return Color.clear;var rgb=(over*over.a+under*(under.a*(1-over.a)))/alpha;rgb.a=alpha;return rgb;}
/// <summary>
/// rows[0] is the top row because y counts from the bottom. Width comes from the first row, and
/// unknown characters are clear.
/// </summary>
Sprite Prop(string name,string[]rows,Vector2 pivot)
    {return Piece(name,rows[0].Length,rows.Length,(x,y)=>rows[rows.Length-y-1][x] switch{'B'=>Ink,'D'=>new Color32(126,86,48,255),'M'=>new Color32(54,64,65,255),'S'=>new Color32(170,182,178,255),'W'=>new Color32(220,214,185,255),'G'=>new Color32(133,154,77,255),'C'=>new Color32(106,139,146,255),_=>Color.clear},pivot,24);}
Sprite Piece(string name,int w,int h,Func<int,int,Color>sample,Vector2 pivot,float ppu)
    {var t=new Texture2D(w,h,TextureFormat.RGBA32,false){name=name,filterMode=FilterMode.Point,wrapMode=TextureWrapMode.Clamp};var pixels=new Color[w*h];
    // The sampler sees (0,0) as the bottom-left pixel. Apply uploads the pixels before the sprite
    // uses them.
    for(int y=0;y<h;y++)for(int x=0;x<w;x++)pixels[y*w+x]=sample(x,y);t.SetPixels(pixels);t.Apply();
    var s=Sprite.Create(t,new Rect(0,0,w,h),pivot,ppu);s.name=name;owned.Add(s);owned.Add(t);return s;}
/// <summary>
/// Passing false to SetParent keeps position as a local offset. A null color draws the sprite
/// untinted.
/// </summary>
public SpriteRenderer Draw(string name,Transform parent,Sprite sprite,Vector2 position,int order,Color?color=null)
    {var go=new GameObject(name);go.transform.SetParent(parent,false);go.transform.localPosition=position;var renderer=go.AddComponent<SpriteRenderer>();renderer.sprite=sprite;renderer.sharedMaterial=Material;renderer.sortingOrder=order;renderer.color=color??Color.white;return renderer;}
/// <summary>
/// Destroy is used in play mode and DestroyImmediate in edit mode, where deferred destruction is
/// unavailable. Already-destroyed entries compare equal to null and are skipped.
/// </summary>
public void Dispose(){foreach(var item in owned)if(item!=null)if(Application.isPlaying)UnityEngine.Object.Destroy(item);else UnityEngine.Object.DestroyImmediate(item);owned.Clear();}
}}
