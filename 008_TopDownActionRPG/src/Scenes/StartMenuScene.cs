/*
 * Builds the start menu's hierarchy in code: an event system driven by the Input System UI module,
 * an overlay canvas with a full-screen backdrop, four panels (main, save slots, credits, settings)
 * with their buttons and texts, a controls hint and a blank flag texture. Rect, Panel, Text and
 * MenuButton build on each other, each adding components over a centred RectTransform. Build
 * collects everything it creates and hands it over in one Configure call to StartMenuController,
 * added last so that every part exists when it is passed.
 */
using TMPro;
using TopDownActionRPG.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The StartMenu scene: the event system, and the title canvas with its village backdrop and the
    /// panels StartMenuController is configured with. The controller lays the panels out, adds the
    /// Continue button, the language corner and the controls panel, and writes every text itself.
    /// </summary>
    public static class StartMenuScene
    {
        public static void Build()
        {
            // Without an event system the buttons receive no pointer or navigation input; the
            // InputSystemUIInputModule takes that input from the Input System package.
            new GameObject("EventSystem", typeof(EventSystem), typeof(InputSystemUIInputModule));

            GameObject canvasObject = new GameObject("Start Menu Canvas", typeof(RectTransform), typeof(Canvas),
                typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Overlay mode draws the canvas over the screen without needing a camera.
            canvasObject.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            Transform canvas = canvasObject.transform;

            // The backdrop art is not in the repository, so the RawImage has no texture.
            RectTransform backdrop = Rect("Title Village Backdrop", canvas, Vector2.zero, Vector2.zero);
            // Anchors from 0 to 1 with a zero size delta stretch the backdrop over the whole
            // canvas. raycastTarget is off so it never catches clicks meant for the panels.
            backdrop.anchorMin = Vector2.zero;
            backdrop.anchorMax = Vector2.one;
            backdrop.gameObject.AddComponent<RawImage>().raycastTarget = false;
            backdrop.gameObject.AddComponent<TitleVillageBackdrop>();

            TMP_FontAsset cjk = Font("CJK Pixel Font");
            TMP_FontAsset latin = Font("Latin Pixel Font");

            GameObject main = Panel("Main Panel", canvas, new Vector2(300f, 260f));
            string[] mainNames = { "New Game", "Load Game", "Language", "Credits", "Quit" };
            Button[] mainButtons = new Button[mainNames.Length];
            TMP_Text[] mainLabels = new TMP_Text[mainNames.Length];
            // Buttons sit 47 apart, from y 94 down to -94. At 38 tall the top one spans 75 to 113,
            // inside the 260-tall panel's half-height of 130.
            for (int i = 0; i < mainNames.Length; i++)
            {
                mainButtons[i] = MenuButton(latin, mainNames[i] + " Button", main.transform,
                    new Vector2(0f, 94f - i * 47f), new Vector2(260f, 38f), out mainLabels[i]);
            }

            GameObject slots = Panel("Slot Panel", canvas, new Vector2(520f, 380f));
            TMP_Text slotHeader = Text(latin, "Slot Header", slots.transform, new Vector2(0f, 160f), new Vector2(476f, 32f), 20f);
            TMP_Text slotStatus = Text(latin, "Slot Status", slots.transform, new Vector2(0f, 110f), new Vector2(476f, 40f), 14f);
            string[] slotNames = { "Autosave Slot", "Save Slot 1", "Save Slot 2", "Save Slot 3" };
            Button[] slotButtons = new Button[slotNames.Length];
            TMP_Text[] slotLabels = new TMP_Text[slotNames.Length];
            // Slot buttons step down by 52 from 70 to -86, so the last spans -109 to -63. The back
            // button at -147 spans -164 to -130, clear of them inside the 380-tall panel.
            for (int i = 0; i < slotNames.Length; i++)
            {
                slotButtons[i] = MenuButton(latin, slotNames[i], slots.transform,
                    new Vector2(0f, 70f - i * 52f), new Vector2(436f, 46f), out slotLabels[i]);
            }
            Button slotBack = MenuButton(latin, "Slot Back Button", slots.transform,
                new Vector2(0f, -147f), new Vector2(180f, 34f), out TMP_Text slotBackLabel);

            GameObject credits = Panel("Credits Panel", canvas, new Vector2(560f, 340f));
            TMP_Text creditsHeader = Text(latin, "Credits Header", credits.transform,
                new Vector2(0f, 138f), new Vector2(510f, 32f), 20f);
            TMP_Text creditsBody = Text(latin, "Credits Body", credits.transform,
                new Vector2(0f, -10f), new Vector2(510f, 210f), 14f);
            Button creditsBack = MenuButton(latin, "Credits Back Button", credits.transform,
                new Vector2(0f, -142f), new Vector2(180f, 34f), out TMP_Text creditsBackLabel);

            GameObject settings = Panel("Settings Panel", canvas, new Vector2(196f, 169f));
            TMP_Text settingsHeader = Text(latin, "Settings Header", settings.transform,
                new Vector2(0f, 70f), new Vector2(180f, 24f), 16f);
            TMP_Text settingsLanguage = Text(latin, "Settings Language", settings.transform,
                new Vector2(0f, 48f), new Vector2(180f, 20f), 12f);
            Button[] languageButtons = new Button[3];
            // Three language options at y 60, 20 and -20; their labels are not kept here.
            for (int i = 0; i < languageButtons.Length; i++)
            {
                languageButtons[i] = MenuButton(latin, "Language Option " + i, settings.transform,
                    new Vector2(0f, 60f - i * 40f), new Vector2(180f, 34f), out _);
            }
            Button settingsBack = MenuButton(latin, "Settings Back Button", settings.transform,
                new Vector2(0f, -60f), new Vector2(180f, 34f), out TMP_Text settingsBackLabel);

            // Parented directly to the canvas at its centre, not to any panel.
            TMP_Text controlsHint = Text(latin, "Keyboard Controls Hint", canvas, Vector2.zero, new Vector2(532f, 30f), 12f);

            // The flags art is not in the repository: a blank texture of three 30 x 20 flags side by
            // side, the three columns StartMenuController slices.
            Texture2D languageFlags = new Texture2D(90, 20) { name = "Language Flags" };

            // Arguments are passed by position, so their order must match Configure's parameters.
            // Swapping two of the same type, such as two panels, would still compile.
            canvasObject.AddComponent<StartMenuController>().Configure(cjk, latin, main, mainButtons, mainLabels,
                slots, slotHeader, slotButtons, slotLabels, slotStatus, slotBack, slotBackLabel,
                credits, creditsHeader, creditsBody, creditsBack, creditsBackLabel,
                settings, settingsHeader, settingsLanguage, languageButtons, settingsBack, settingsBackLabel,
                controlsHint, languageFlags);
        }

        // The pixel fonts are not in the repository: blank font assets stand for them.
        private static TMP_FontAsset Font(string name)
        {
            TMP_FontAsset font = ScriptableObject.CreateInstance<TMP_FontAsset>();
            font.name = name;
            return font;
        }

        /// <summary>
        /// Every element is built on this. SetParent with false keeps the given values local, and
        /// the default centre anchors make anchoredPosition an offset from the parent's centre.
        /// </summary>
        private static RectTransform Rect(string name, Transform parent, Vector2 position, Vector2 size)
        {
            RectTransform rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(parent, false);
            rect.anchoredPosition = position;
            rect.sizeDelta = size;
            return rect;
        }

        private static GameObject Panel(string name, Transform parent, Vector2 size)
        {
            RectTransform rect = Rect(name, parent, Vector2.zero, size);
            rect.gameObject.AddComponent<Image>().color = new Color(0.09f, 0.12f, 0.1f, 0.96f);
            return rect.gameObject;
        }

        private static TMP_Text Text(TMP_FontAsset font, string name, Transform parent, Vector2 position,
            Vector2 size, float fontSize)
        {
            TextMeshProUGUI text = Rect(name, parent, position, size).gameObject.AddComponent<TextMeshProUGUI>();
            text.font = font;
            text.fontSize = fontSize;
            text.alignment = TextAlignmentOptions.Center;
            // Texts never catch raycasts, so a label never blocks clicks on the button beneath it.
            text.raycastTarget = false;
            return text;
        }

        // A menu button as StartMenuController finds it: an Image as the target graphic and the
        // children "Label", "Gold Marker" and "Selection Cursor" (hidden until the button is selected).
        private static Button MenuButton(TMP_FontAsset font, string name, Transform parent, Vector2 position,
            Vector2 size, out TMP_Text label)
        {
            RectTransform rect = Rect(name, parent, position, size);
            Image image = rect.gameObject.AddComponent<Image>();
            Button button = rect.gameObject.AddComponent<Button>();
            // The Image is the button's target graphic, so the button's state transitions are
            // applied to it.
            button.targetGraphic = image;
            // The label is inset by 20 in width and 4 in height: a 260 by 38 main button gets a
            // 240 by 34 label.
            label = Text(font, "Label", rect, Vector2.zero, size - new Vector2(20f, 4f), 16f);
            // On a 260-wide button the 4-wide marker is centred at x -128, so it spans -130 to
            // -126 along the left edge. It is 8 shorter than the button.
            Image marker = Rect("Gold Marker", rect, new Vector2(-size.x * 0.5f + 2f, 0f), new Vector2(4f, size.y - 8f))
                .gameObject.AddComponent<Image>();
            marker.color = new Color(0.72f, 0.46f, 0.2f, 0.92f);
            marker.raycastTarget = false;
            // The cursor sits 18 in from the left edge, at x -112 on a 260-wide button, just right
            // of the marker.
            TMP_Text cursor = Text(font, "Selection Cursor", rect, new Vector2(-size.x * 0.5f + 18f, 0f),
                new Vector2(20f, size.y - 4f), 18f);
            cursor.text = ">";
            cursor.gameObject.SetActive(false);
            return button;
        }
    }
}
