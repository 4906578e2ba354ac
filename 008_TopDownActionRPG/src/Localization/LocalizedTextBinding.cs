/*
 * Translates one TextMeshPro label. The key comes either from an explicit key (serialized or set
 * by BindFormat, optionally with format arguments) or from a lookup that treats the label's
 * current text as source text. lastTranslation remembers the string last written, so the binding's
 * own output is not mistaken for new source text. SetRuntimeValue switches the label to
 * caller-supplied text and stops translation until BindFormat is called again. Refresh reruns on
 * enable and on every language change.
 */
using UnityEngine;
using TopDownActionRPG.Localization;
using TMPro;

namespace TopDownActionRPG.Localization
{
    [DisallowMultipleComponent]
    [RequireComponent(typeof(TMP_Text))]
    public sealed class LocalizedTextBinding : MonoBehaviour
    {
        [SerializeField] private string localizationKey;
        private TMP_Text label;
        private bool runtimeOwned;
        private object[] formatArguments;
        private string inferredKey;
        private string lastTranslation;

        public void BindFormat(string key, params object[] arguments)
        {
            localizationKey = key;
            formatArguments = arguments;
            runtimeOwned = false;
            Refresh();
        }

        public void SetRuntimeValue(string value)
        {
            runtimeOwned = true;
            if (label == null)
            {
                label = GetComponent<TMP_Text>();
            }

            if (label != null)
            {
                label.text = value ?? string.Empty;
            }
        }

        public void ConfigureFromSource(string source)
        {
            // A manually assigned key always wins.
            if (!runtimeOwned && string.IsNullOrEmpty(localizationKey)
                && source != lastTranslation)
            {
                if (label == null)
                {
                    label = GetComponent<TMP_Text>();
                }

                GameLocalization.TryGetKeyForSource(source, out inferredKey);
                if (label != null)
                {
                    // Keeps Refresh from inferring again from the label's current text.
                    lastTranslation = label.text;
                }
            }

            Refresh();
        }

        private void OnEnable()
        {
            if (label == null)
            {
                label = GetComponent<TMP_Text>();
            }

            GameLocalization.LanguageChanged -= Refresh;
            GameLocalization.LanguageChanged += Refresh;
            Refresh();
        }

        private void OnDisable()
        {
            GameLocalization.LanguageChanged -= Refresh;
        }

        public void Refresh()
        {
            if (label == null)
            {
                label = GetComponent<TMP_Text>();
            }

            if (runtimeOwned || label == null)
            {
                return;
            }

            // Catches text changed directly on the label since the last refresh.
            if (string.IsNullOrEmpty(localizationKey) && label.text != lastTranslation)
            {
                GameLocalization.TryGetKeyForSource(label.text, out inferredKey);
            }

            string key = string.IsNullOrEmpty(localizationKey) ? inferredKey : localizationKey;
            if (!string.IsNullOrEmpty(key))
            {
                // Format arguments are used only when non-empty; with no key at all, the label's
                // text is left as it is.
                label.text = lastTranslation = formatArguments != null && formatArguments.Length > 0
                    ? GameLocalization.Format(key, formatArguments)
                    : GameLocalization.Get(key);
            }
        }
    }
}
