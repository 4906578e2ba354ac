/*
 * Creates one persistent service before the first scene loads. It swaps TMP labels that use the
 * profile's template font over to a dynamic runtime font asset built from the profile's source
 * font, and clones custom label materials onto that asset's atlas. Labels, inactive ones included,
 * are rebound after each scene load and every half second of unscaled time. OnGUI also sets the
 * IMGUI skin font to the source font. On destroy the service frees the materials, atlas textures
 * and font it created and clears the static instance.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;

namespace TopDownActionRPG.Presentation
{
    /// <summary>
    /// Runs before any scene activation. It also rebinds old uGUI scene labels
    /// when the established project scenes are opened in the editor for a test.
    /// </summary>
    [DefaultExecutionOrder(-30000)]
    public sealed class RuntimeFontService : MonoBehaviour
    {
        private static RuntimeFontService instance;
        /// <summary>
        /// Keyed by a label's original custom material; each runtime copy is shared by every label
        /// using that style.
        /// </summary>
        private readonly Dictionary<Material, Material> styles = new Dictionary<Material, Material>();
        private GameFontProfile profile;
        private TMP_FontAsset runtime;
        private bool disposing;
        private float nextLegacyScan;

        /// <summary>
        /// Resolves an independent runtime asset without creating the service as
        /// a side effect of inspector/editor queries of durable UI prefabs.
        /// </summary>
        public static TMP_FontAsset SharedFont
        {
            // Returns null instead of creating the service.
            get { return instance != null ? instance.runtime : null; }
        }

        public static Font LegacyFont
        {
            get { return instance != null && instance.profile != null ? instance.profile.sourceFont : null; }
        }

        private void OnGUI()
        {
            if (LegacyFont != null && GUI.skin.font != LegacyFont)
                GUI.skin.font = LegacyFont;
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void Initialize()
        {
            // Also called from Resolve, so this check keeps the service a single instance.
            if (instance != null) return;
            var host = new GameObject("Runtime Fonts");
            instance = host.AddComponent<RuntimeFontService>();
            DontDestroyOnLoad(host);
        }

        private void Awake()
        {
            // If no profile is loaded, Resolve returns every font unchanged.
            profile = ArtResources.Load<GameFontProfile>("UI/GameFontProfile");
        }

        private void OnEnable()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded += SceneLoaded;
        }

        private void OnDisable()
        {
            UnityEngine.SceneManagement.SceneManager.sceneLoaded -= SceneLoaded;
        }

        private void LateUpdate()
        {
            // Throttles the full-scene scan to once per half second of unscaled time.
            if (Time.unscaledTime < nextLegacyScan) return;
            nextLegacyScan = Time.unscaledTime + 0.5f;
            BindSceneText();
        }

        public static TMP_FontAsset Resolve(TMP_FontAsset source)
        {
            if (!Application.isPlaying || source == null) return source;
            Initialize();
            // Only the profile's template font is replaced, and nothing is replaced once the
            // service is tearing down.
            if (instance.disposing || instance.profile == null || source != instance.profile.template) return source;

            if (instance.runtime == null)
            {
                var template = instance.profile.template;
                // Created once, on first demand. It copies the template's point size, padding,
                // render mode and atlas size, fills glyphs dynamically and enables multi-atlas
                // support.
                instance.runtime = TMP_FontAsset.CreateFontAsset(
                    instance.profile.sourceFont,
                    Mathf.RoundToInt(template.faceInfo.pointSize),
                    template.atlasPadding,
                    template.atlasRenderMode,
                    template.atlasWidth,
                    template.atlasHeight,
                    AtlasPopulationMode.Dynamic,
                    true);
                if (instance.runtime == null) throw new System.InvalidOperationException("Could not create isolated runtime font.");
                instance.runtime.name = template.name + " (Runtime)";
                instance.runtime.hideFlags = HideFlags.HideAndDontSave;
                instance.runtime.material.hideFlags = HideFlags.HideAndDontSave;
                instance.runtime.getFontFeatures = true;
                foreach (var texture in instance.runtime.atlasTextures) texture.hideFlags = HideFlags.HideAndDontSave;
            }
            return instance.runtime;
        }

        public static void Bind(TMP_Text label)
        {
            // Skips labels that are not in a valid scene, such as prefab assets.
            if (label == null || !label.gameObject.scene.IsValid()) return;

            var source = label.font;
            var resolved = Resolve(source);
            // A label already on the runtime font, or one whose font is not replaced, is left
            // alone.
            if (source == resolved || resolved == null) return;

            var currentMaterial = label.fontSharedMaterial;
            var runtimeMaterial = resolved.material;
            // A label using the template's default material gets the runtime font's own material.
            // Any other material is looked up in the cache and cloned on the first miss.
            if (currentMaterial != null && currentMaterial != source.material && !instance.styles.TryGetValue(currentMaterial, out runtimeMaterial))
            {
                runtimeMaterial = new Material(currentMaterial)
                {
                    name = currentMaterial.name + " (Runtime)",
                    hideFlags = HideFlags.HideAndDontSave
                };
                // The clone must sample the new atlas, and copying width, height and gradient
                // scale keeps SDF edges consistent with that atlas.
                runtimeMaterial.mainTexture = resolved.atlasTexture;

                int[] technicalFloats =
                {
                    ShaderUtilities.ID_TextureWidth,
                    ShaderUtilities.ID_TextureHeight,
                    ShaderUtilities.ID_GradientScale
                };
                foreach (var property in technicalFloats)
                {
                    if (runtimeMaterial.HasProperty(property) && resolved.material.HasProperty(property))
                        runtimeMaterial.SetFloat(property, resolved.material.GetFloat(property));
                }
                instance.styles.Add(currentMaterial, runtimeMaterial);
            }

            label.font = resolved;
            label.fontSharedMaterial = runtimeMaterial;
        }

        private static void SceneLoaded(UnityEngine.SceneManagement.Scene scene, UnityEngine.SceneManagement.LoadSceneMode mode)
        {
            BindSceneText();
        }

        private static void BindSceneText()
        {
            // Includes inactive objects, so labels are already bound when they are later shown.
            var texts = Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include);
            foreach (var label in texts) Bind(label);
        }

        private void OnDestroy()
        {
            disposing = true;
            // Only the objects this service created are destroyed; the template and profile assets
            // are untouched.
            foreach (var style in styles.Values) if (style != null) Destroy(style);
            if (runtime != null)
            {
                foreach (var texture in runtime.atlasTextures) if (texture != null) Destroy(texture);
                if (runtime.material != null) Destroy(runtime.material);
                Destroy(runtime);
            }
            styles.Clear();
            // The static reference is cleared only if it points to this component, so another
            // instance's reference is not dropped.
            if (instance == this) instance = null;
        }
    }
}
