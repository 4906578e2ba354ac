/*
 * Turns a trigger collider into a door that the player stands in and presses E or the gamepad
 * south button to use, which loads another scene and places the player there.
 * SceneDoorInteraction2D tracks which of the player's colliders overlap the trigger and, while any
 * remain, shows a shared prompt through DoorPromptOverlay. On a press it captures settlement
 * state, may record a return point, and hands off to SceneTransitionCoordinator. That coordinator
 * keeps static state across loads: a remembered return scene and position, and a pending spawn
 * name and fallback position that its sceneLoaded handler reads once. IsLoading blocks further
 * presses and load requests until that handler has placed the player or given up.
 */
using System.Collections.Generic;
using TopDownActionRPG.Characters;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Localization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace TopDownActionRPG.World
{
    /// <summary>
    /// One door per GameObject; the required Collider2D is switched to a trigger in both Awake and
    /// Reset, so walking into it raises trigger events instead of blocking movement.
    /// </summary>
    [DisallowMultipleComponent]
    [RequireComponent(typeof(Collider2D))]
    public sealed class SceneDoorInteraction2D : MonoBehaviour
    {
        [Header("Destination")]
        [SerializeField] private string destinationScene = "SettlementCottageInterior";
        [SerializeField] private string destinationSpawnName = "InteriorEntrySpawn";
        /// <summary>
        /// Used as the arrival position when the destination scene has no object named
        /// destinationSpawnName, or when that name is blank.
        /// </summary>
        [SerializeField] private Vector2 fallbackArrivalPosition;
        // A fixed point below the doorway, so the inner trigger does not immediately send
        // the player back outside after the interior scene finishes loading.
        [SerializeField] private Vector2 returnPointOffset = new Vector2(0f, -0.8f);

        [Header("Return")]
        [SerializeField] private bool rememberThisDoorAsReturnPoint;
        /// <summary>
        /// With a stored return point the door goes there instead of destinationScene; with nothing
        /// stored it still loads destinationScene.
        /// </summary>
        [SerializeField] private bool useRememberedReturnPoint;

        [Header("Prompt")]
        [SerializeField] private string promptText = "[E] 互动";

        private Collider2D triggerCollider;
        /// <summary>
        /// The player can have several colliders, each raising its own enter and exit, so the
        /// prompt is hidden only once the last of them has left.
        /// </summary>
        private readonly HashSet<Collider2D> playerOverlaps = new();
        private PlayerMovement2D currentPlayer;
        private InputAction interactAction;

        private void Awake()
        {
            triggerCollider = GetComponent<Collider2D>();
            triggerCollider.isTrigger = true;
            // The action is built in code, and Awake runs before the first OnEnable, so it exists
            // by the time OnEnable enables it.
            interactAction = new InputAction("Interact", type: InputActionType.Button, binding: "<Keyboard>/e");
            interactAction.AddBinding("<Gamepad>/buttonSouth");
        }

        private void OnEnable()
        {
            interactAction?.Enable();
        }

        private void OnDisable()
        {
            interactAction?.Disable();
            // Hide only clears the overlay if this door owns it, so disabling one door leaves
            // another door's prompt showing.
            DoorPromptOverlay.Hide(this);
            // A re-enabled door starts with no player in range until a new trigger enter arrives.
            playerOverlaps.Clear();
            currentPlayer = null;
        }

        private void OnDestroy()
        {
            interactAction?.Dispose();
        }

        private void Update()
        {
            if (CampaignPauseMenu.BlocksInput) return;
            // A press does nothing with no player in the trigger or while a load is running, so
            // one press cannot start two loads.
            if (currentPlayer == null || SceneTransitionCoordinator.IsLoading || interactAction == null || !interactAction.WasPressedThisFrame()) return;

            Interact();
        }

        private void OnTriggerEnter2D(Collider2D other)
        {
            // GetComponentInParent lets a child collider of the player count; a collider with no
            // PlayerMovement2D on it or above it is ignored.
            var player = other.GetComponentInParent<PlayerMovement2D>();
            if (player == null) return;

            playerOverlaps.Add(other);
            currentPlayer = player;
            DoorPromptOverlay.Show(this, promptText);
        }

        private void OnTriggerExit2D(Collider2D other)
        {
            // Colliders that were never added, such as non-player ones, are ignored here, so their
            // exits cannot clear the player.
            if (!playerOverlaps.Remove(other)) return;

            if (playerOverlaps.Count == 0)
            {
                DoorPromptOverlay.Hide(this);
                currentPlayer = null;
            }
        }

        private void Interact()
        {
            DoorPromptOverlay.Hide(this);
            // A settlement left through a door is written into the campaign first, as an
            // expedition's departure does, so coming back restores it as it was left.
            var settlement = FindAnyObjectByType<TopDownActionRPG.Settlement.SettlementStateCoordinator>();
            if (settlement != null && settlement.HasRestored) settlement.Capture();

            if (rememberThisDoorAsReturnPoint)
            {
                // Example: a collider centred at (4, 2, 0) with the default offset (0, -0.8) gives
                // an exit point of (4, 1.2, 0) in the scene that holds this door.
                var exitPoint = triggerCollider.bounds.center + (Vector3)returnPointOffset;
                SceneTransitionCoordinator.RememberReturnPoint(gameObject.scene.name, exitPoint);
            }

            // If a point is remembered, that load has already started and the configured
            // destination is not used.
            if (useRememberedReturnPoint && SceneTransitionCoordinator.TryLoadRememberedReturnPoint()) return;

            SceneTransitionCoordinator.LoadScene(destinationScene, destinationSpawnName, fallbackArrivalPosition);
        }

        /// <summary>Configures the door's destination, return point and prompt.</summary>
        public void Configure(
            string targetScene,
            string targetSpawnName,
            Vector2 fallbackPosition,
            bool rememberReturnPoint,
            bool loadRememberedReturnPoint,
            Vector2 returnOffset,
            string interactionPrompt)
        {
            // Replaces every serialized setting; a prompt already on screen keeps its old text
            // until the next trigger enter calls Show.
            destinationScene = targetScene;
            destinationSpawnName = targetSpawnName;
            fallbackArrivalPosition = fallbackPosition;
            rememberThisDoorAsReturnPoint = rememberReturnPoint;
            useRememberedReturnPoint = loadRememberedReturnPoint;
            returnPointOffset = returnOffset;
            promptText = interactionPrompt;
        }

        /// <summary>
        /// The editor calls Reset when the component is added or reset, so the trigger flag already
        /// shows in the inspector before play.
        /// </summary>
        private void Reset()
        {
            var doorCollider = GetComponent<Collider2D>();
            if (doorCollider != null) doorCollider.isTrigger = true;
        }
    }

    /// <summary>
    /// One prompt shared by all doors: a single canvas built on the first Show and kept across
    /// scene loads, with owner recording which door last showed it.
    /// </summary>
    internal static class DoorPromptOverlay
    {
        private const string RootName = "Door Interaction Prompt";
        private static SceneDoorInteraction2D owner;
        private static GameObject canvasRoot;
        private static GameObject panel;
        private static TMPro.TextMeshProUGUI label;

        public static void Show(SceneDoorInteraction2D source, string prompt)
        {
            // A blank prompt shows nothing and leaves the current owner and panel untouched.
            if (source == null || string.IsNullOrWhiteSpace(prompt)) return;
            EnsureCreated();
            owner = source;
            // The prompt goes through GameLocalization.TranslateSource on every Show rather than
            // once when the door is configured.
            label.text = GameLocalization.TranslateSource(prompt);
            panel.SetActive(true);
        }

        public static void Hide(SceneDoorInteraction2D source)
        {
            // A door may only hide the prompt it owns, while a null source or no owner hides it
            // outright. Example: door A shows, then door B's exit calls Hide(B) and returns early,
            // leaving A's prompt up.
            if (source != null && owner != null && owner != source) return;
            owner = null;
            if (panel != null) panel.SetActive(false);
        }

        private static void EnsureCreated()
        {
            // The checks use Unity's destroyed-object comparison, so a destroyed canvas, panel or
            // label causes a new build on the next Show.
            if (canvasRoot != null && panel != null && label != null) return;

            canvasRoot = new GameObject(RootName, typeof(Canvas), typeof(CanvasScaler));
            Object.DontDestroyOnLoad(canvasRoot);
            var canvas = canvasRoot.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.overrideSorting = true;
            // The highest sorting order keeps the prompt above overlay canvases with lower orders.
            canvas.sortingOrder = 32767;
            var scaler = canvasRoot.GetComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            // Sizes below are in units of a 960×540 layout that scales with the screen, with width
            // and height weighted equally.
            scaler.referenceResolution = new Vector2(960f, 540f);
            scaler.screenMatchMode = CanvasScaler.ScreenMatchMode.MatchWidthOrHeight;
            scaler.matchWidthOrHeight = 0.5f;

            panel = new GameObject("Background", typeof(Image));
            panel.transform.SetParent(canvasRoot.transform, false);
            var panelRect = panel.GetComponent<RectTransform>();
            // Bottom-centre anchors give a 220×42 box whose lower edge sits 48 units above the
            // bottom of the screen.
            panelRect.anchorMin = new Vector2(0.5f, 0f);
            panelRect.anchorMax = new Vector2(0.5f, 0f);
            panelRect.pivot = new Vector2(0.5f, 0f);
            panelRect.anchoredPosition = new Vector2(0f, 48f);
            panelRect.sizeDelta = new Vector2(220f, 42f);
            var image = panel.GetComponent<Image>();
            image.color = new Color(0.04f, 0.035f, 0.03f, 0.9f);
            // Raycasts are off on both graphics, so the prompt never catches pointer input.
            image.raycastTarget = false;

            var labelObject = new GameObject("Label", typeof(TMPro.TextMeshProUGUI));
            labelObject.transform.SetParent(panel.transform, false);
            var labelRect = labelObject.GetComponent<RectTransform>();
            labelRect.anchorMin = Vector2.zero;
            labelRect.anchorMax = Vector2.one;
            // The label fills the panel, inset by 8 units at the sides and 4 at the top and
            // bottom.
            labelRect.offsetMin = new Vector2(8f, 4f);
            labelRect.offsetMax = new Vector2(-8f, -4f);
            label = labelObject.GetComponent<TMPro.TextMeshProUGUI>();
            label.font = TMPro.TMP_Settings.defaultFontAsset;
            label.fontSize = 18f;
            label.alignment = TMPro.TextAlignmentOptions.Center;
            label.color = Color.white;
            label.raycastTarget = false;
            // Built hidden, so the first Show is what makes it visible.
            panel.SetActive(false);
        }
    }

    /// <summary>Owns a short-lived scene-loading request and places the player at its arrival point.</summary>
    internal static class SceneTransitionCoordinator
    {
        /// <summary>
        /// Set only through RememberReturnPoint; a later load does not clear it, so the same point
        /// can be returned to more than once.
        /// </summary>
        private static string rememberedReturnScene;
        private static Vector3 rememberedReturnPosition;
        private static bool hasRememberedReturnPoint;

        /// <summary>
        /// Written by LoadScene and read once by HandleSceneLoaded for the most recent request.
        /// </summary>
        private static string pendingSpawnName;
        private static Vector3 pendingFallbackPosition;

        /// <summary>
        /// True from a LoadScene call that passes its checks until HandleSceneLoaded finishes or
        /// LoadScene throws; while it is true, further LoadScene calls return at once.
        /// </summary>
        public static bool IsLoading { get; private set; }

        /// <summary>
        /// Runs at SubsystemRegistration, so every play session starts with no remembered point, no
        /// pending request and no leftover sceneLoaded subscription, even when statics survive
        /// between sessions.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState()
        {
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            rememberedReturnScene = null;
            rememberedReturnPosition = default;
            hasRememberedReturnPoint = false;
            pendingSpawnName = null;
            pendingFallbackPosition = default;
            IsLoading = false;
        }

        public static void RememberReturnPoint(string sceneName, Vector3 position)
        {
            rememberedReturnScene = sceneName;
            rememberedReturnPosition = position;
            // A blank scene name keeps the stored values but marks them unusable.
            hasRememberedReturnPoint = !string.IsNullOrWhiteSpace(sceneName);
        }

        public static bool TryLoadRememberedReturnPoint()
        {
            if (!hasRememberedReturnPoint) return false;

            // An empty spawn name makes FindTransform return null, so the player lands exactly on
            // the remembered position.
            LoadScene(rememberedReturnScene, string.Empty, rememberedReturnPosition);
            return true;
        }

        public static void LoadScene(string sceneName, string spawnName, Vector3 fallbackPosition)
        {
            // A request made during a load is dropped without a log entry.
            if (IsLoading) return;
            if (string.IsNullOrWhiteSpace(sceneName))
            {
                Debug.LogError("A scene door has no destination scene configured.");
                return;
            }

            pendingSpawnName = spawnName;
            pendingFallbackPosition = fallbackPosition;
            IsLoading = true;

            // Removing before adding keeps the handler subscribed exactly once, even if an earlier
            // subscription is still in place.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            SceneManager.sceneLoaded += HandleSceneLoaded;
            try
            {
                // Single mode replaces the loaded scenes; these static fields carry the request
                // across to the handler.
                SceneManager.LoadScene(sceneName, LoadSceneMode.Single);
            }
            catch (System.Exception exception)
            {
                // If LoadScene throws, the subscription and flag are undone so later doors are not
                // blocked.
                SceneManager.sceneLoaded -= HandleSceneLoaded;
                IsLoading = false;
                Debug.LogException(exception);
            }
        }

        private static void HandleSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Unsubscribing first means the handler acts on exactly one scene load per request,
            // including the early-return path.
            SceneManager.sceneLoaded -= HandleSceneLoaded;
            var player = FindPlayer(scene);
            if (player == null)
            {
                Debug.LogError($"No {nameof(PlayerMovement2D)} was found in loaded scene {scene.name}.");
                // Without a player the scene stays loaded but nobody is placed, and IsLoading is
                // cleared so doors work again.
                IsLoading = false;
                return;
            }

            var spawn = FindTransform(scene, pendingSpawnName);
            // Example: a spawn object named "InteriorEntrySpawn" found at (3, -1, 0) wins over any
            // fallback; if none is found, pendingFallbackPosition is used as is.
            var arrivalPosition = spawn != null ? spawn.position : pendingFallbackPosition;

            var body = player.GetComponent<Rigidbody2D>();
            if (body != null)
            {
                // The Rigidbody2D is moved as well as the transform and its velocity zeroed, so
                // the player arrives at rest at the new position.
                body.position = arrivalPosition;
                body.linearVelocity = Vector2.zero;
            }

            player.transform.position = arrivalPosition;
            IsLoading = false;
        }

        private static PlayerMovement2D FindPlayer(Scene scene)
        {
            foreach (var root in scene.GetRootGameObjects())
            {
                // Inactive objects are included; the first root in scene order that holds a
                // PlayerMovement2D wins.
                var player = root.GetComponentInChildren<PlayerMovement2D>(true);
                if (player != null) return player;
            }

            return null;
        }

        private static Transform FindTransform(Scene scene, string objectName)
        {
            if (string.IsNullOrWhiteSpace(objectName)) return null;

            foreach (var root in scene.GetRootGameObjects())
            {
                // Every object, active or not, is compared by exact name, so with duplicate names
                // the first in root order is returned.
                var transforms = root.GetComponentsInChildren<Transform>(true);
                for (var index = 0; index < transforms.Length; index++)
                    if (transforms[index].name == objectName) return transforms[index];
            }

            return null;
        }
    }
}
