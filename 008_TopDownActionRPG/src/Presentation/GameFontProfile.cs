/*
 * A ScriptableObject asset that pairs a TextMesh Pro font template with a source font.
 */
using TMPro;
using UnityEngine;

namespace TopDownActionRPG.Presentation
{
    public sealed class GameFontProfile : ScriptableObject
    {
        public TMP_FontAsset template;
        public Font sourceFont;
    }
}
