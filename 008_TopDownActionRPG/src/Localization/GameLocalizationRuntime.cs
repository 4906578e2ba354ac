/*
 * Keeps one persistent object that localizes every TextMeshPro text in the loaded scenes. Unity
 * calls EnsureRuntime after the first scene loads. It either creates the object, marked to survive
 * scene changes, or reruns the pass on the existing one. While enabled, the object repeats the
 * pass on each scene load and each language change. Each pass binds a runtime font and a
 * LocalizedTextBinding to every text and feeds it the text's current string.
 */
using UnityEngine;
using UnityEngine.SceneManagement;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TMPro;

namespace TopDownActionRPG.Localization
{
    [DefaultExecutionOrder(1000)]
    public sealed class GameLocalizationRuntime : MonoBehaviour
    {
        private static GameLocalizationRuntime instance;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void EnsureRuntime()
        {
            if (instance != null)
            {
                instance.LocalizeLoadedText();
                return;
            }

            GameObject owner = new GameObject("Game Localization");
            // AddComponent on an active object runs OnEnable right away, which subscribes the
            // handlers and performs the first localization pass.
            instance = owner.AddComponent<GameLocalizationRuntime>();
            DontDestroyOnLoad(owner);
        }

        private void OnEnable()
        {
            // Removing before adding keeps repeated re-enable calls from
            // registering the handlers twice.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
            GameLocalization.LanguageChanged -= LocalizeLoadedText;
            GameLocalization.LanguageChanged += LocalizeLoadedText;
            LocalizeLoadedText();
        }

        private void OnDisable()
        {
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            GameLocalization.LanguageChanged -= LocalizeLoadedText;
        }

        private void HandleSceneLoaded(Scene _, LoadSceneMode __)
        {
            LocalizeLoadedText();
        }

        public void LocalizeLoadedText()
        {
            // Include inactive text so panels can be localized while closed.
            TMP_Text[] texts = FindObjectsByType<TMP_Text>(FindObjectsInactive.Include);
            foreach (TMP_Text text in texts)
            {
                if (text == null)
                {
                    continue;
                }

                RuntimeFontService.Bind(text);
                LocalizedTextBinding binding = text.GetComponent<LocalizedTextBinding>();
                if (binding == null)
                {
                    binding = text.gameObject.AddComponent<LocalizedTextBinding>();
                }

                // The binding decides whether this string is new source text or its own previous
                // translation.
                binding.ConfigureFromSource(text.text);
            }
        }
    }
}
