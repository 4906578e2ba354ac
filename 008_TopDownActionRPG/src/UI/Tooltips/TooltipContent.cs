/*
 * Immutable tooltip payload: title, body, footer and a tone that sets the controller's title
 * colour. The constructor turns null strings into empty ones, and IsEmpty holds only when all
 * three parts are whitespace or empty.
 */
using System;
using UnityEngine;

namespace TopDownActionRPG.UI.Tooltips
{
    [Serializable]
    public readonly struct TooltipContent
    {
        public TooltipContent(string title, string body, string footer = "", TooltipTone tone = TooltipTone.Neutral)
        {
            Title = title ?? string.Empty;
            Body = body ?? string.Empty;
            Footer = footer ?? string.Empty;
            Tone = tone;
        }

        public string Title { get; }
        public string Body { get; }
        public string Footer { get; }
        public TooltipTone Tone { get; }
        public bool IsEmpty => string.IsNullOrWhiteSpace(Title) &&
                               string.IsNullOrWhiteSpace(Body) &&
                               string.IsNullOrWhiteSpace(Footer);
    }
}
