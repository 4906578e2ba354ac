/*
 * Drives story sequences, prologue narration cards, a move-then-roll controls tutorial and
 * tutorial hints on one overlay canvas that EnsureVisuals builds lazily. Play finds a sequence and
 * resumes at the line index held by CampaignSession, and Advance writes each new index back. When
 * Advance passes the last line, it records completion and raises SequenceCompleted. Sequences and
 * prologue cards take a modal state that pauses game time, blocks movement and day advancing, and
 * disables placement, command UI and the interactor. ReleaseModalState restores those captured
 * states and the camera target.
 */
using System;
using System.Collections.Generic;
using TopDownActionRPG.Campaign;
using TopDownActionRPG.Combat;
using TopDownActionRPG.Characters;
using TopDownActionRPG.Expedition;
using TopDownActionRPG.GameSave;
using TopDownActionRPG.Interaction;
using TopDownActionRPG.Localization;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.Settlement;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.UI;
using UnityEngine.UI;
using TMPro;
using TopDownActionRPG.Farming;
using TopDownActionRPG.World.Simulation;

namespace TopDownActionRPG.Story
{
    /// <summary>Gameplay-modal visual-novel overlay driven by data and a persistent cursor.</summary>
    [DisallowMultipleComponent]
    public sealed class StoryDialogueController2D : MonoBehaviour
    {
        /// <summary>
        /// Any of these may be left unset: each use is null-checked, the controls tutorial searches
        /// the scene for playerInput, and a missing font falls back to the TextMeshPro default.
        /// </summary>
        [SerializeField] private DialogueSequenceCatalog catalog;
        [SerializeField] private TMP_FontAsset font;
        [SerializeField] private FarmDayCycle2D dayCycle;
        [SerializeField] private SettlementPlayerInput2D playerInput;
        [SerializeField] private BuildingPlacementController2D placement;
        [SerializeField] private SettlementCommandBookUI commandBook;
        [SerializeField] private SettlementCommandTableUI commandTable;

        private Canvas canvas;
        private Image dimmer;
        private GameObject dialoguePanel;
        private GameObject controlsPanel;
        private TMP_Text narrationLabel;
        private TMP_Text controlsLabel;
        private Image portrait;
        private TMP_Text speakerLabel;
        private TMP_Text bodyLabel;
        private TMP_Text continueLabel;
        private DialogueSequenceDefinition activeSequence;
        /// <summary>
        /// Index into activeSequence.Lines of the shown line; kept in range by the clamp in Play
        /// and the end check in Advance.
        /// </summary>
        private int lineIndex;
        /// <summary>
        /// These previous-state flags are captured on the first acquire and written back on
        /// release.
        /// </summary>
        private bool previousPlacementEnabled;
        private bool previousCommandBookEnabled;
        private bool previousCommandTableEnabled;
        private bool previousDayAdvanceBlocked;
        private bool previousInteractorEnabled;
        /// <summary>
        /// Set only when an interactor existed at acquire time, so release leaves alone an
        /// interactor first found later, for example by FocusCamera.
        /// </summary>
        private bool interactorStateCaptured;
        private PlayerInteractor2D playerInteractor;
        /// <summary>
        /// True from AcquireModalState until ReleaseModalState; it makes release idempotent and
        /// turns a repeat acquire into a pause only.
        /// </summary>
        private bool modalAcquired;
        private TopDownCameraFollow cameraFollow;
        /// <summary>
        /// Camera target from before the first speaker focus, restored on release.
        /// </summary>
        private Transform previousCameraTarget;
        private TMP_FontAsset runtimeFont;
        /// <summary>
        /// Empty while no hint is set; RefreshLine uses it to re-translate the hint after a
        /// language change.
        /// </summary>
        private string tutorialHintKey = string.Empty;
        private object[] tutorialHintArguments = Array.Empty<object>();
        /// <summary>
        /// Sequences added from code; Play consults them only when the catalog has no match.
        /// Ordinal comparison makes ids case-sensitive.
        /// </summary>
        private readonly Dictionary<string, DialogueSequenceDefinition> runtimeSequences =
            new Dictionary<string, DialogueSequenceDefinition>(StringComparer.Ordinal);

        /// <summary>
        /// Raised with the finished id after the overlay is hidden and the modal state released, so
        /// a handler may call Play again.
        /// </summary>
        public event Action<string> SequenceCompleted;
        public bool IsPlaying => activeSequence != null;
        public bool IsModalActive => modalAcquired;

        /// <summary>
        /// Only stores references; it neither builds visuals nor takes the modal state.
        /// </summary>
        public void Configure(
            DialogueSequenceCatalog sequenceCatalog,
            TMP_FontAsset dialogueFont,
            FarmDayCycle2D cycle,
            SettlementPlayerInput2D input,
            BuildingPlacementController2D placementController,
            SettlementCommandBookUI book,
            SettlementCommandTableUI table)
        {
            catalog = sequenceCatalog;
            font = dialogueFont;
            dayCycle = cycle;
            playerInput = input;
            placement = placementController;
            commandBook = book;
            commandTable = table;
        }

        private void OnEnable()
        {
            // Language changes re-render both the current dialogue line and any stored hint.
            GameLocalization.LanguageChanged += RefreshLine;
            // A sequence interrupted by OnDisable resumes with its modal state and overlay.
            if (IsPlaying && canvas != null)
            {
                AcquireModalState();
                canvas.gameObject.SetActive(true);
                RefreshLine();
            }
        }

        private void OnDisable()
        {
            GameLocalization.LanguageChanged -= RefreshLine;
            // Releases the pause and input blocks but keeps activeSequence and lineIndex, which
            // lets OnEnable resume the same line.
            if (modalAcquired) ReleaseModalState();
            canvas?.gameObject.SetActive(false);
        }

        private void Update()
        {
            // Prologue cards and the controls tutorial poll input themselves; this path only
            // advances dialogue.
            if (CampaignPauseMenu.BlocksInput || !IsPlaying) return;
            var keyboard = Keyboard.current;
            // Only keys advance here; pointer input reaches Advance through the continue button.
            if (keyboard != null &&
                (keyboard.spaceKey.wasPressedThisFrame ||
                 keyboard.enterKey.wasPressedThisFrame ||
                 keyboard.numpadEnterKey.wasPressedThisFrame))
                Advance();
        }

        public bool Play(string sequenceId)
        {
            // A second Play while one runs is refused, not queued.
            if (IsPlaying) return false;
            var sequence = catalog?.Find(sequenceId);
            // A catalog entry wins over a runtime sequence with the same id.
            if (sequence == null && !string.IsNullOrWhiteSpace(sequenceId))
                runtimeSequences.TryGetValue(sequenceId, out sequence);
            // Unknown ids and sequences with no lines change nothing and return false.
            if (sequence == null || sequence.Lines.Count == 0)
            {
                Debug.LogWarning("Unknown or empty dialogue: " + sequenceId);
                return false;
            }
            activeSequence = sequence;
            CampaignSession.BeginStorySequence(sequence.SequenceId);
            // Clamped into range; for a 5-line sequence a stored 7 becomes 4, the last line, and a
            // negative value becomes 0.
            lineIndex = Mathf.Clamp(CampaignSession.Story.activeLineIndex, 0, sequence.Lines.Count - 1);
            EnsureVisuals();
            AcquireModalState();
            // Hides any hint panel while dialogue shows; the hint key stays stored.
            controlsPanel.SetActive(false);
            // Restores the translucent dimmer that PlayPrologueCards turns solid black.
            dimmer.color = new Color(0.035f, 0.025f, 0.02f, 0.58f);
            narrationLabel.gameObject.SetActive(false);
            dialoguePanel.SetActive(true);
            canvas.gameObject.SetActive(true);
            RefreshLine();
            return true;
        }

        public void RegisterRuntimeSequence(DialogueSequenceDefinition sequence)
        {
            // Null or blank ids are ignored; registering the same id again replaces the earlier
            // sequence.
            if (sequence == null || string.IsNullOrWhiteSpace(sequence.SequenceId)) return;
            runtimeSequences[sequence.SequenceId] = sequence;
        }

        public void Advance()
        {
            if (!IsPlaying) return;
            // The end is detected after the increment; with 3 lines, advancing from index 2
            // reaches 3 and finishes.
            lineIndex++;
            if (lineIndex >= activeSequence.Lines.Count)
            {
                string completed = activeSequence.SequenceId;
                // Cleared first so IsPlaying already reads false for anything the following calls
                // trigger, including SequenceCompleted handlers.
                activeSequence = null;
                CampaignSession.CompleteStorySequence(completed);
                canvas.gameObject.SetActive(false);
                ReleaseModalState();
                SequenceCompleted?.Invoke(completed);
            }
            else
            {
                // Stored each line so a resumed sequence starts from this line.
                CampaignSession.SetStoryLineIndex(lineIndex);
                RefreshLine();
            }
        }

        /// <summary>Playmode tests use this deterministic path without simulating key focus.</summary>
        public void CompleteImmediatelyForTesting()
        {
            while (IsPlaying) Advance();
        }

        /// <summary>
        /// Shows each key as a centred card over a black dimmer and takes the modal state for the
        /// whole run; a null array shows no cards. It does not check IsPlaying.
        /// </summary>
        public System.Collections.IEnumerator PlayPrologueCards(
            string[] textKeys,
            float minimumSecondsPerCard = 0.4f)
        {
            EnsureVisuals();
            AcquireModalState();
            canvas.gameObject.SetActive(true);
            dialoguePanel.SetActive(false);
            dimmer.gameObject.SetActive(true);
            dimmer.color = Color.black;
            narrationLabel.gameObject.SetActive(true);
            foreach (var key in textKeys ?? Array.Empty<string>())
            {
                narrationLabel.text = GameLocalization.Get(key);
                // Unscaled time keeps counting whatever the time scale; the default 0.4 ignores
                // presses for 0.4 s, and 0.1 is raised to 0.15.
                float acceptInputAt = Time.unscaledTime + Mathf.Max(0.15f, minimumSecondsPerCard);
                while (Time.unscaledTime < acceptInputAt || !WasContinuePressed())
                    yield return null;
                // One more frame passes after each accepted press, so teardown and modal release
                // happen on a later frame than the final press.
                yield return null;
            }
            narrationLabel.gameObject.SetActive(false);
            canvas.gameObject.SetActive(false);
            ReleaseModalState();
        }

        /// <summary>
        /// Leaves time and movement running, which the move and roll steps depend on; returns at
        /// once if the session already records completion.
        /// </summary>
        public System.Collections.IEnumerator PlayBasicControlsTutorial()
        {
            if (CampaignSession.Story.basicControlsCompleted) yield break;
            EnsureVisuals();
            if (playerInput == null)
                playerInput = UnityEngine.Object.FindAnyObjectByType<SettlementPlayerInput2D>();
            // Prefers the roll controller on the player-input object, else any in the scene; with
            // none found the roll step is skipped.
            var roll = playerInput != null
                ? playerInput.GetComponent<PlayerRollController2D>()
                : UnityEngine.Object.FindAnyObjectByType<PlayerRollController2D>();

            canvas.gameObject.SetActive(true);
            dialoguePanel.SetActive(false);
            narrationLabel.gameObject.SetActive(false);
            dimmer.gameObject.SetActive(false);
            controlsPanel.SetActive(true);

            // With no playerInput the move step is skipped; input shorter than 0.1 (squared 0.01)
            // keeps it waiting.
            while (playerInput != null && playerInput.MoveInput.sqrMagnitude < 0.01f)
            {
                // Re-fetched every frame, so a language change shows at once.
                controlsLabel.text = GameLocalization.Get("tutorial.controls.move");
                yield return null;
            }

            while (roll != null && !roll.IsRolling)
            {
                controlsLabel.text = GameLocalization.Get("tutorial.controls.roll");
                yield return null;
            }

            controlsLabel.text = GameLocalization.Get("tutorial.controls.complete");
            // Keeps the completion text up for 0.65 s of unscaled time.
            float hideAt = Time.unscaledTime + 0.65f;
            while (Time.unscaledTime < hideAt) yield return null;
            controlsPanel.SetActive(false);
            // Turns the dimmer back on after this tutorial hid it, since other overlays expect it
            // active.
            dimmer.gameObject.SetActive(true);
            canvas.gameObject.SetActive(false);
            // Recorded only at the very end, so a coroutine stopped early leaves the tutorial to
            // run again.
            CampaignSession.CompleteBasicControlsTutorial();
        }

        public void ShowTutorialHint(string localizationKey, params object[] arguments)
        {
            // Stored even while dialogue plays, so RefreshLine keeps the text current; the panel
            // itself is not shown then, nor when that dialogue ends.
            tutorialHintKey = localizationKey?.Trim() ?? string.Empty;
            tutorialHintArguments = arguments ?? Array.Empty<object>();
            if (IsPlaying || string.IsNullOrEmpty(tutorialHintKey)) return;
            EnsureVisuals();
            controlsLabel.text = ResolveTutorialHintText();
            // Without the dimmer and modal state, the hint sits over live gameplay.
            dimmer.gameObject.SetActive(false);
            narrationLabel.gameObject.SetActive(false);
            dialoguePanel.SetActive(false);
            controlsPanel.SetActive(true);
            canvas.gameObject.SetActive(true);
        }

        public void HideTutorialHint()
        {
            tutorialHintKey = string.Empty;
            tutorialHintArguments = Array.Empty<object>();
            if (controlsPanel != null) controlsPanel.SetActive(false);
            // The canvas stays up while dialogue plays on it.
            if (!IsPlaying && canvas != null) canvas.gameObject.SetActive(false);
        }

        private string ResolveTutorialHintText()
        {
            // A plain lookup when no arguments were given; ShowTutorialHint(key, 3) takes the
            // formatting path.
            return tutorialHintArguments.Length == 0
                ? GameLocalization.Get(tutorialHintKey)
                : GameLocalization.Format(tutorialHintKey, tutorialHintArguments);
        }

        /// <summary>
        /// Updates the hint first because it can exist without dialogue, then the labels, portrait
        /// and camera for the current line; returns early before EnsureVisuals has built the
        /// labels.
        /// </summary>
        private void RefreshLine()
        {
            if (!string.IsNullOrEmpty(tutorialHintKey) && controlsLabel != null)
                controlsLabel.text = ResolveTutorialHintText();
            if (!IsPlaying || speakerLabel == null || bodyLabel == null) return;
            var line = activeSequence.Lines[lineIndex];
            speakerLabel.text = ResolveSpeaker(line.SpeakerId);
            bodyLabel.text = GameLocalization.Get(line.TextKey);
            continueLabel.text = GameLocalization.Get("story.continue");
            ApplyPortrait(StorySpeakerRegistry.ResolveCurrentSprite(line.SpeakerId));
            // Moves the camera every line; release puts back the target captured on acquire.
            FocusCamera(StorySpeakerRegistry.Resolve(line.SpeakerId));
        }

        private void ApplyPortrait(Sprite sprite)
        {
            if (portrait == null) return;
            portrait.sprite = sprite;
            portrait.preserveAspect = true;
            // With no sprite, the image shows as a solid brown placeholder rather than a blank
            // area.
            portrait.color = sprite != null
                ? Color.white
                : new Color(0.36f, 0.30f, 0.22f);
        }

        private void FocusCamera(Transform speaker)
        {
            if (speaker == null) return;
            if (cameraFollow == null)
                cameraFollow = UnityEngine.Object.FindAnyObjectByType<TopDownCameraFollow>();
            if (playerInteractor == null)
                playerInteractor = UnityEngine.Object.FindAnyObjectByType<PlayerInteractor2D>();
            if (cameraFollow == null) return;
            cameraFollow.Target = speaker;
            // Snaps rather than following, so each line cuts straight to its speaker.
            cameraFollow.SnapToTarget();
        }

        private static string ResolveSpeaker(string speakerId)
        {
            // This speaker takes the translated callsign of the first roster member with a
            // non-blank one; if none has one, the usual story.speaker key applies.
            if (string.Equals(speakerId, "founder_militia", StringComparison.Ordinal))
            {
                foreach (var member in CampaignSession.Roster)
                    if (member != null && !string.IsNullOrWhiteSpace(member.callsign))
                        return GameLocalization.TranslateCallsign(member.callsign);
            }
            return GameLocalization.Get("story.speaker." + speakerId);
        }

        private void AcquireModalState()
        {
            // Recapturing here would record already-disabled states as the ones to restore, so a
            // repeat acquire only re-issues the pause.
            if (modalAcquired)
            {
                GameTime.Pause(this);
                return;
            }
            modalAcquired = true;
            // Captured before blocking so release restores whatever state existed beforehand.
            previousDayAdvanceBlocked = dayCycle != null && dayCycle.IsAdvanceBlocked;
            if (cameraFollow == null)
                cameraFollow = UnityEngine.Object.FindAnyObjectByType<TopDownCameraFollow>();
            if (playerInteractor == null)
                playerInteractor = UnityEngine.Object.FindAnyObjectByType<PlayerInteractor2D>();
            // Read before any FocusCamera call replaces the target.
            previousCameraTarget = cameraFollow != null ? cameraFollow.Target : null;
            if (placement != null)
            {
                previousPlacementEnabled = placement.enabled;
                placement.enabled = false;
            }
            if (commandBook != null)
            {
                previousCommandBookEnabled = commandBook.enabled;
                commandBook.enabled = false;
            }
            if (commandTable != null)
            {
                previousCommandTableEnabled = commandTable.enabled;
                commandTable.enabled = false;
            }
            if (playerInteractor != null)
            {
                interactorStateCaptured = true;
                previousInteractorEnabled = playerInteractor.enabled;
                playerInteractor.enabled = false;
            }
            else
                interactorStateCaptured = false;
            // Pause and movement blocking are keyed by this component; release passes the same
            // key.
            GameTime.Pause(this);
            dayCycle?.SetAdvanceBlocked(true);
            playerInput?.SetMovementBlocked(this, true);
        }

        private void ReleaseModalState()
        {
            // A release without a matching acquire, such as OnDisable after a sequence has
            // finished, does nothing.
            if (!modalAcquired) return;
            modalAcquired = false;
            GameTime.Release(this);
            dayCycle?.SetAdvanceBlocked(previousDayAdvanceBlocked);
            playerInput?.SetMovementBlocked(this, false);
            if (placement != null) placement.enabled = previousPlacementEnabled;
            if (commandBook != null) commandBook.enabled = previousCommandBookEnabled;
            if (commandTable != null) commandTable.enabled = previousCommandTableEnabled;
            if (interactorStateCaptured && playerInteractor != null)
                playerInteractor.enabled = previousInteractorEnabled;
            interactorStateCaptured = false;
            // If there was no target at acquire time, the camera stays on the last speaker.
            if (cameraFollow != null && previousCameraTarget != null)
            {
                cameraFollow.Target = previousCameraTarget;
                cameraFollow.SnapToTarget();
            }
        }

        private void EnsureVisuals()
        {
            // Builds the overlay once; afterwards every panel and label field is non-null.
            if (canvas != null) return;
            PrepareRuntimeFont();
            var eventSystem = EventSystem.current;
            // Creates an event system with an Input System UI module when the scene has none, so
            // the continue button can be clicked.
            if (eventSystem == null)
            {
                var eventSystemObject = new GameObject(
                    "Story Event System",
                    typeof(EventSystem),
                    typeof(InputSystemUIInputModule));
                eventSystem = eventSystemObject.GetComponent<EventSystem>();
            }
            var inputModule = eventSystem.GetComponent<InputSystemUIInputModule>();
            if (inputModule == null)
                inputModule = eventSystem.gameObject.AddComponent<InputSystemUIInputModule>();
            // Gives the module its default UI actions when no actions asset is assigned.
            if (inputModule.actionsAsset == null)
                inputModule.AssignDefaultActions();

            var canvasObject = new GameObject("Story Dialogue Canvas");
            canvasObject.transform.SetParent(transform, false);
            canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above screen-space canvases with lower sorting orders.
            canvas.sortingOrder = 5000;
            var scaler = canvasObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // Weights width and height equally when scaling from the 1920x1080 reference.
            scaler.matchWidthOrHeight = 0.5f;
            canvasObject.AddComponent<GraphicRaycaster>();

            dimmer = CreateImage("Dimmer", canvasObject.transform, new Color(0.035f, 0.025f, 0.02f, .58f));
            Stretch(dimmer.rectTransform);

            var panel = CreateImage("Dialogue Panel", canvasObject.transform, new Color(0.12f, 0.085f, 0.05f, .98f));
            dialoguePanel = panel.gameObject;
            var panelRect = panel.rectTransform;
            // Spans 12–88% of the width and 6–34% of the height; zero offsets make it scale purely
            // with the canvas.
            panelRect.anchorMin = new Vector2(.12f, .06f);
            panelRect.anchorMax = new Vector2(.88f, .34f);
            panelRect.offsetMin = Vector2.zero;
            panelRect.offsetMax = Vector2.zero;

            var controlsFrame = CreateImage("Basic Controls Tutorial", canvasObject.transform, new Color(0.12f, 0.085f, 0.05f, .94f));
            controlsPanel = controlsFrame.gameObject;
            // Neither the hint panel nor its text takes clicks, so gameplay input under it is
            // unaffected.
            controlsFrame.raycastTarget = false;
            SetRect(controlsFrame.rectTransform, new Vector2(.29f, .68f), new Vector2(.71f, .81f));
            controlsLabel = CreateText("Basic Controls Text", controlsFrame.transform, 30f, FontStyles.Bold,
                new Color(.96f, .91f, .79f));
            controlsLabel.raycastTarget = false;
            controlsLabel.alignment = TextAlignmentOptions.Center;
            controlsLabel.textWrappingMode = TMPro.TextWrappingModes.Normal;
            SetRect(controlsLabel.rectTransform, new Vector2(.06f, .12f), new Vector2(.94f, .88f));
            controlsPanel.SetActive(false);

            var portraitFrame = CreateImage("Portrait Frame", panel.transform, new Color(.65f, .5f, .26f));
            SetRect(portraitFrame.rectTransform, new Vector2(.03f, .18f), new Vector2(.18f, .86f));
            // Clips the portrait 5 units inside the frame, leaving the frame colour as a border.
            var portraitMask = portraitFrame.gameObject.AddComponent<RectMask2D>();
            portraitMask.padding = new Vector4(5f, 5f, 5f, 5f);
            var portraitObject = new GameObject("Current Speaker Portrait", typeof(RectTransform));
            portraitObject.transform.SetParent(portraitFrame.transform, false);
            portrait = portraitObject.AddComponent<Image>();
            portrait.raycastTarget = false;
            portrait.preserveAspect = true;
            Stretch(portrait.rectTransform);
            speakerLabel = CreateText("Speaker", panel.transform, 34f, FontStyles.Bold, new Color(.94f, .77f, .38f));
            SetRect(speakerLabel.rectTransform, new Vector2(.205f, .69f), new Vector2(.70f, .94f));
            bodyLabel = CreateText("Body", panel.transform, 29f, FontStyles.Normal, new Color(.96f, .91f, .79f));
            bodyLabel.textWrappingMode = TextWrappingModes.Normal;
            bodyLabel.alignment = TextAlignmentOptions.TopLeft;
            SetRect(bodyLabel.rectTransform, new Vector2(.205f, .18f), new Vector2(.955f, .70f));

            var button = CreateButton(panel.transform);
            // The pointer path to Advance; key presses go through Update.
            button.onClick.AddListener(() =>
            {
                // The button is deselected so a later Enter press advances only through Update.
                if (EventSystem.current != null) EventSystem.current.SetSelectedGameObject(null);
                Advance();
            });
            continueLabel = CreateText("Continue Label", button.transform, 23f, FontStyles.Bold, new Color(.2f,.14f,.08f));
            continueLabel.alignment = TextAlignmentOptions.Center;
            Stretch(continueLabel.rectTransform);

            narrationLabel = CreateText("Prologue Narration", canvasObject.transform, 38f, FontStyles.Normal,
                new Color(.93f, .90f, .82f));
            narrationLabel.alignment = TextAlignmentOptions.Center;
            narrationLabel.textWrappingMode = TextWrappingModes.Normal;
            SetRect(narrationLabel.rectTransform, new Vector2(.2f, .25f), new Vector2(.8f, .75f));
            // Shown only by PlayPrologueCards.
            narrationLabel.gameObject.SetActive(false);
        }

        /// <summary>
        /// Broader than the check in Update: cards also accept a left click or the gamepad south
        /// button.
        /// </summary>
        private static bool WasContinuePressed()
        {
            var keyboard = Keyboard.current;
            return (keyboard != null &&
                    (keyboard.spaceKey.wasPressedThisFrame ||
                     keyboard.enterKey.wasPressedThisFrame ||
                     keyboard.numpadEnterKey.wasPressedThisFrame)) ||
                   (Mouse.current?.leftButton.wasPressedThisFrame ?? false) ||
                   (Gamepad.current?.buttonSouth.wasPressedThisFrame ?? false);
        }

        private TMP_Text CreateText(string objectName, Transform parent, float size, FontStyles style, Color color)
        {
            var textObject = new GameObject(objectName, typeof(RectTransform));
            textObject.transform.SetParent(parent, false);
            var text = textObject.AddComponent<TextMeshProUGUI>();
            // Preference order: resolved runtime font, then serialized font, then the TextMeshPro
            // default.
            text.font = runtimeFont != null ? runtimeFont : font != null ? font : TMP_Settings.defaultFontAsset;
            text.fontSize = size;
            text.fontStyle = style;
            text.color = color;
            // Text never blocks raycasts, leaving the continue image as the click target.
            text.raycastTarget = false;
            return text;
        }

        private void PrepareRuntimeFont()
        {
            // Resolved once and cached for every later label.
            if (runtimeFont != null) return;
            var source = font != null ? font : TMP_Settings.defaultFontAsset;
            runtimeFont = RuntimeFontService.Resolve(source);
        }

        private static Image CreateImage(string objectName, Transform parent, Color color)
        {
            var imageObject = new GameObject(objectName, typeof(RectTransform));
            imageObject.transform.SetParent(parent, false);
            var image = imageObject.AddComponent<Image>();
            image.color = color;
            return image;
        }

        /// <summary>
        /// The Image gives the button its visual and raycast target; anchored to the lower-right of
        /// the dialogue panel.
        /// </summary>
        private static Button CreateButton(Transform parent)
        {
            var image = CreateImage("Continue", parent, new Color(.78f, .62f, .32f));
            var rect = image.rectTransform;
            rect.anchorMin = new Vector2(.77f, .04f);
            rect.anchorMax = new Vector2(.955f, .19f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            return image.gameObject.AddComponent<Button>();
        }

        private static void Stretch(RectTransform rect) => SetRect(rect, Vector2.zero, Vector2.one);

        /// <summary>
        /// Zero offsets make the rect match its anchors exactly, so its size is a fixed fraction of
        /// the parent.
        /// </summary>
        private static void SetRect(RectTransform rect, Vector2 anchorMin, Vector2 anchorMax)
        {
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
        }
    }
}
