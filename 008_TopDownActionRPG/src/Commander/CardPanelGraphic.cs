using TopDownActionRPG.UI;
using UnityEngine;
using UnityEngine.UI;

namespace TopDownActionRPG.Commander
{
    /// <summary>
    /// The card frame drawn behind a side panel: a child that fills the panel, first in draw
    /// order, and takes no clicks. Its face is the card menu's frame for a colour and grade.
    /// </summary>
    public sealed class CardPanelGraphic : Image
    {
        public static CardPanelGraphic Attach(RectTransform panel)
        {
            var frame = new GameObject("Card Panel Frame", typeof(RectTransform)).AddComponent<CardPanelGraphic>();
            RectTransform rect = frame.rectTransform;
            rect.SetParent(panel, false);
            rect.SetAsFirstSibling();
            rect.anchorMin = Vector2.zero; rect.anchorMax = Vector2.one;
            rect.offsetMin = rect.offsetMax = Vector2.zero;
            frame.raycastTarget = false;
            frame.type = Type.Sliced;
            return frame;
        }

        public void SetStyle(string color, int grade) => sprite = CardMenuArtwork.Frame(color, grade);
    }
}
