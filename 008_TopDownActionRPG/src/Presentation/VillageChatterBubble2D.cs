/*
 * Shows a villager's chat as a mood face in a UI frame. Show stores a key and rebuilds the face;
 * the text is emptied and child Images are made transparent. Place sizes the frame to whole screen
 * pixels and positions it above a world point.
 */
using UnityEngine; using UnityEngine.UI; using TMPro;
namespace TopDownActionRPG.Presentation
{
    public sealed class VillageChatterBubble2D : MonoBehaviour
    {
        [SerializeField] private RectTransform frame;
        [SerializeField] private TextMeshProUGUI label;
        [SerializeField] private VillageMoodIconSet moodIcons; private VillageMoodIconGraphic icon;
        public RectTransform Frame => frame;
        public TextMeshProUGUI Label => label;
        public string Key { get; private set; }
        public void Configure(RectTransform rect, TextMeshProUGUI text, VillageMoodIconSet icons) { frame = rect; label = text; moodIcons = icons; }
        public void Show(string key) { RuntimeFontService.Bind(label); Key = key; gameObject.SetActive(true); RefreshText(); }
        /// <summary>
        /// Keys of the form "mood.x" select mood x, others show "happy"; the face is created once,
        /// stretched over the frame with a bottom-centre pivot.
        /// </summary>
        public void RefreshText() { if (label == null || string.IsNullOrEmpty(Key)) return; label.text = ""; foreach (Image image in GetComponentsInChildren<Image>(true)) { image.color = Color.clear; image.raycastTarget = false; } if (icon == null) { icon = new GameObject("Mood face", typeof(RectTransform)).AddComponent<VillageMoodIconGraphic>(); icon.transform.SetParent(frame,false); icon.rectTransform.anchorMin = Vector2.zero; icon.rectTransform.anchorMax = Vector2.one; icon.rectTransform.pivot = new Vector2(.5f,0f); icon.rectTransform.offsetMin = icon.rectTransform.offsetMax = Vector2.zero; } icon.SetMood(Key.StartsWith("mood.")?Key.Substring(5):"happy",moodIcons); icon.rectTransform.localScale=Vector3.one; icon.rectTransform.anchoredPosition=Vector2.zero; }
        /// <summary>
        /// Screen pixels per sprite pixel are camera pixels per world unit over the sprite's pixels
        /// per unit; dividing by the canvas scale factor gives canvas units.
        /// </summary>
        private Vector2 RefreshSize(Camera camera) { float size=icon.canvas?icon.canvas.scaleFactor:1f; float scale=camera.pixelHeight/(2f*camera.orthographicSize*icon.sprite.pixelsPerUnit); Vector2 pixels=icon.sprite.rect.size*scale; frame.sizeDelta=pixels/size; return pixels; }
        public void Hide() { Key = null; gameObject.SetActive(false); }
        /// <summary>
        /// Fails when the point is behind the camera or the frame would come within 8 units of the
        /// parent's edge. Rounding the corner keeps sprite pixels aligned: width 21, pivot 0.5, x
        /// 100.3 gives 89.8, rounded to 90, back to 100.5.
        /// </summary>
        public bool Place(Camera camera, Vector3 world, out Rect bounds)
        { bounds=default; if(icon==null||icon.sprite==null) return false; Vector3 screen=camera.WorldToScreenPoint(world); if(screen.z<=0f) return false; screen.y+=6f; Vector2 size=RefreshSize(camera); screen.x=Mathf.Round(screen.x-size.x*frame.pivot.x)+size.x*frame.pivot.x; screen.y=Mathf.Round(screen.y-size.y*frame.pivot.y)+size.y*frame.pivot.y; RectTransform parent=(RectTransform)frame.parent; RectTransformUtility.ScreenPointToLocalPointInRectangle(parent,screen,null,out Vector2 local); bounds=new Rect(local-Vector2.Scale(frame.sizeDelta,frame.pivot),frame.sizeDelta); if(!parent.rect.Contains(bounds.min+Vector2.one*-8f)||!parent.rect.Contains(bounds.max+Vector2.one*8f)) return false; frame.anchoredPosition=local; return true; }
    }
}
