/*
 * Plays an animated page turn for a UI book by rendering the outgoing and incoming page halves
 * into screen-sized render textures and mapping them onto a curling mesh sheet. Play resolves the
 * "Left Page" and "Right Page" children of both page roots and records their active states. It
 * then builds a hidden, camera-rendered copy of the canvas path down to the book and captures one
 * snapshot per side. While the sheet animates, the live halves are arranged so the right content
 * shows beneath it. CancelAndRestore is the single teardown path. It bumps runVersion so that any
 * older Play coroutine stops at its next check without tearing down twice.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace TopDownActionRPG.Settlement
{
    [DisallowMultipleComponent]
    public sealed class CommandBookPageTurnTransition : MonoBehaviour
    {
        /// <summary>
        /// Layer given to every snapshot object; the snapshot camera's culling mask contains only
        /// this layer.
        /// </summary>
        private const int SnapshotLayer = 31;

        /// <summary>
        /// Length of one full turn in unscaled seconds; Play also guards the division against
        /// values below 0.01.
        /// </summary>
        [Header("Timing")]
        [SerializeField]
        [Min(0.3f)]
        private float durationSeconds = 0.76f;

        /// <summary>
        /// Mesh resolution and curl shape settings, passed unchanged to the turning graphic in
        /// CreateTurningSheet.
        /// </summary>
        [Header("Turning Sheet")]
        [SerializeField]
        [Range(6, 24)]
        private int horizontalSegments = 20;

        [SerializeField]
        [Range(2, 8)]
        private int verticalSegments = 3;

        [SerializeField]
        [Range(20.0f, 85.0f)]
        private float maximumCurlDegrees = 64.0f;

        [SerializeField]
        [Range(0.0f, 0.12f)]
        private float cornerLift = 0.055f;

        [SerializeField]
        [Range(0.0f, 0.15f)]
        private float depthCompression = 0.055f;

        /// <summary>
        /// Tints applied to the front and back faces of the sheet; Configure resets both to white.
        /// </summary>
        [SerializeField]
        private Color frontTint = Color.white;

        [SerializeField]
        private Color backTint = Color.white;

        /// <summary>
        /// Remembers whether one page side was activeSelf when captured so RestoreSideStates can
        /// put it back. A null side records false, and its Restore does nothing.
        /// </summary>
        private readonly struct SideActiveState
        {
            private readonly RectTransform rect;
            private readonly bool activeSelf;

            public SideActiveState(RectTransform rect)
            {
                this.rect = rect;
                activeSelf = rect != null && rect.gameObject.activeSelf;
            }

            public void Restore()
            {
                if (rect != null)
                {
                    rect.gameObject.SetActive(activeSelf);
                }
            }
        }

        /// <summary>
        /// A class rather than a struct so the nested snapshot coroutine can write results that
        /// Play reads after the yield, since iterators cannot take ref or out parameters.
        /// </summary>
        private sealed class SnapshotBuildResult
        {
            public bool Succeeded;
            public Rect FrontUv;
            public Rect BackUv;
        }

        /// <summary>
        /// Spine position and page face rectangles, all in the book's own local units, as produced
        /// by ResolveGeometry.
        /// </summary>
        private readonly struct PageGeometry
        {
            public PageGeometry(
                float spineX,
                float centerY,
                float height,
                Rect leftBounds,
                Rect rightBounds)
            {
                SpineX = spineX;
                CenterY = centerY;
                Height = height;
                LeftBounds = leftBounds;
                RightBounds = rightBounds;
            }

            public float SpineX { get; }
            public float CenterY { get; }
            public float Height { get; }
            public Rect LeftBounds { get; }
            public Rect RightBounds { get; }
        }

        private RectTransform fromLeft;
        private RectTransform fromRight;
        private RectTransform toLeft;
        private RectTransform toRight;
        private GameObject turningSheetObject;
        private CommandBookPageTurnGraphic turningSheet;
        private GameObject snapshotCameraObject;
        private Camera snapshotCamera;
        private GameObject snapshotCanvasObject;
        private RenderTexture frontSnapshot;
        private RenderTexture backSnapshot;
        /// <summary>
        /// Starts empty so RestoreSideStates does nothing before the first run.
        /// </summary>
        private SideActiveState[] sideStates = Array.Empty<SideActiveState>();
        private bool isPlaying;
        private float currentProgress;
        /// <summary>
        /// Incremented by every CancelAndRestore. A Play coroutine compares its captured copy
        /// against this to learn that it has been superseded.
        /// </summary>
        private int runVersion;

        public bool IsPlaying => isPlaying;

        public float DurationSeconds => durationSeconds;

        public float CurrentProgress => currentProgress;

        public bool HasIndependentTurningSheet =>
            turningSheet != null && turningSheetObject != null;

        public int TurningSheetVertexCount =>
            turningSheet != null ? turningSheet.VertexCount : 0;

        public void Configure(
            Vector2 leftPageCenter,
            Vector2 rightPageCenter,
            Vector2 pageContentSize,
            Color paperColor,
            Color paperBackColor)
        {
            // The sheet faces come from page snapshots; presentation colors are ignored and the
            // face tints stay white.
            frontTint = Color.white;
            backTint = Color.white;
        }

        public bool CanPlay(GameObject fromPageRoot, GameObject toPageRoot)
        {
            // The resolved sides are discarded, so CanPlay leaves the stored page sides
            // untouched.
            var liveSourceReady = TryResolvePageSides(
                fromPageRoot,
                out _,
                out _);
            var liveTargetReady = TryResolvePageSides(
                toPageRoot,
                out _,
                out _);
            var rootCanvas = GetComponentInParent<Canvas>() != null;
            var ready = Application.isPlaying
                && !isPlaying
                && rootCanvas
                && liveSourceReady
                && liveTargetReady;
            if (!ready)
            {
                Debug.LogWarning(
                    "Command book mesh turn unavailable. " +
                    $"ApplicationPlaying={Application.isPlaying}, " +
                    $"AlreadyPlaying={isPlaying}, Canvas={rootCanvas}, " +
                    $"SourceSides={liveSourceReady}, TargetSides={liveTargetReady}.",
                    this);
            }

            return ready;
        }

        /// <summary>
        /// Coroutine driving one turn. forward means the right half lifts and lands on the left.
        /// onMidpoint runs once, when eased progress first reaches 0.5 or at the end if it never
        /// did. If either root lacks both sides, it ends without doing anything.
        /// </summary>
        public IEnumerator Play(
            GameObject fromPageRoot,
            GameObject toPageRoot,
            bool forward,
            Action onMidpoint)
        {
            // Clears any previous run first. The run number is captured after the increment, so
            // only a later cancel or Play can invalidate it.
            CancelAndRestore();
            var run = runVersion;
            if (!TryResolvePageSides(fromPageRoot, out fromLeft, out fromRight) ||
                !TryResolvePageSides(toPageRoot, out toLeft, out toRight))
            {
                yield break;
            }

            isPlaying = true;
            CaptureSideStates();
            // Uses the top-level canvas, because the snapshot hierarchy is copied from it
            // downward.
            var rootCanvas = GetComponentInParent<Canvas>()?.rootCanvas;
            var geometry = ResolveGeometry(fromLeft, fromRight, transform as RectTransform);

            // Content providers may populate and layout either page during their first activation.
            // Finish that live layout before snapshotting.
            ForceVisualTreeRebuild(fromPageRoot);
            ForceVisualTreeRebuild(toPageRoot);
            Canvas.ForceUpdateCanvases();
            var snapshots = new SnapshotBuildResult();
            if (rootCanvas != null)
            {
                // Play waits here for the nested snapshot routine, which spans at least one frame
                // when it gets as far as rendering.
                yield return CreateIndependentSnapshots(
                    rootCanvas,
                    fromPageRoot,
                    toPageRoot,
                    forward,
                    geometry,
                    snapshots);
            }

            // A cancel or new Play may have happened during the snapshot frames. That call has
            // already cleaned up, so this run just stops.
            if (run != runVersion)
            {
                yield break;
            }

            if (rootCanvas == null || !snapshots.Succeeded)
            {
                Debug.LogWarning(
                    "Command book page snapshots could not be rendered; the page change will " +
                    "complete without the mesh turn.",
                    this);
                // Tears down partially built snapshot objects and textures and restores the sides.
                CancelAndRestore();
                yield break;
            }

            // Ordinary book artwork and content may be inactive while the book is closed. Activate
            // and lay out the true pages before constructing the turning sheet.
            fromPageRoot.SetActive(true);
            toPageRoot.SetActive(true);
            ForceVisualTreeRebuild(fromPageRoot);
            ForceVisualTreeRebuild(toPageRoot);
            Canvas.ForceUpdateCanvases();
            CreateTurningSheet(geometry, forward, snapshots.FrontUv);
            // Must follow CaptureSideStates, because it overrides the side activity that
            // CancelAndRestore later reverts.
            ArrangeLivePages(forward);

            var midpointInvoked = false;
            var elapsed = 0.0f;
            try
            {
                while (elapsed < durationSeconds)
                {
                    // Unscaled time keeps the turn moving when timeScale is zero. The 0.05 cap
                    // means a hitch of 0.2 s advances only 50 ms, so a stall cannot skip most of
                    // the turn.
                    elapsed += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
                    var linear = Mathf.Clamp01(elapsed / Mathf.Max(0.01f, durationSeconds));
                    // Eased progress. At 0.76 s duration, linear 0.5 (0.38 s elapsed) maps to
                    // exactly 0.5, and linear 0.25 maps to 0.15625.
                    currentProgress = SmoothStep(linear);
                    if (!midpointInvoked && currentProgress >= 0.5f)
                    {
                        midpointInvoked = true;
                        // From the halfway point the sheet shows the incoming page's snapshot
                        // instead of the outgoing one.
                        turningSheet.SetFace(backSnapshot, snapshots.BackUv, true, backTint);
                        onMidpoint?.Invoke();
                    }

                    turningSheet.SetProgress(currentProgress);
                    yield return null;
                    // The frame yield is where cancellation can happen. The superseded run exits
                    // here, and its finally block skips teardown because the run numbers differ.
                    if (run != runVersion)
                    {
                        yield break;
                    }
                }
                currentProgress = 1.0f;
                turningSheet.SetProgress(1.0f);
                // Reached without the midpoint only if the loop body never ran, for example when
                // durationSeconds is zero or below.
                if (!midpointInvoked)
                {
                    turningSheet.SetFace(backSnapshot, snapshots.BackUv, true, backTint);
                    onMidpoint?.Invoke();
                }
            }
            finally
            {
                // The finally block restores sides and releases objects whenever the iterator
                // finishes or is disposed, unless a later run or cancel has already done so.
                if (run == runVersion)
                {
                    CancelAndRestore();
                }
            }
        }

        /// <summary>
        /// Reverts side activity, destroys the sheet, snapshot canvas and camera, releases both
        /// textures and clears the resolved sides. It can be called at any time, including when
        /// nothing is playing.
        /// </summary>
        public void CancelAndRestore()
        {
            RestoreSideStates();
            DestroyRuntimeObject(turningSheetObject);
            DestroyRuntimeObject(snapshotCanvasObject);
            DestroyRuntimeObject(snapshotCameraObject);
            turningSheetObject = null;
            turningSheet = null;
            snapshotCanvasObject = null;
            snapshotCameraObject = null;
            snapshotCamera = null;
            ReleaseSnapshot(ref frontSnapshot);
            ReleaseSnapshot(ref backSnapshot);
            fromLeft = null;
            fromRight = null;
            toLeft = null;
            toRight = null;
            currentProgress = 0.0f;
            isPlaying = false;
            runVersion++;
        }

        private void OnDisable()
        {
            CancelAndRestore();
        }

        /// <summary>
        /// Snapshots the activeSelf of all four sides before ArrangeLivePages changes them.
        /// </summary>
        private void CaptureSideStates()
        {
            sideStates = new[]
            {
                new SideActiveState(fromLeft),
                new SideActiveState(fromRight),
                new SideActiveState(toLeft),
                new SideActiveState(toRight)
            };
        }

        private void RestoreSideStates()
        {
            foreach (var state in sideStates)
            {
                state.Restore();
            }

            sideStates = Array.Empty<SideActiveState>();
        }

        /// <summary>
        /// Forces layout, TextMeshPro meshes and graphic vertices and materials to rebuild now
        /// rather than at the next canvas update. This includes inactive children, so content
        /// activated this frame is drawn correctly.
        /// </summary>
        private static void ForceVisualTreeRebuild(GameObject pageRoot)
        {
            if (pageRoot == null)
            {
                return;
            }

            if (pageRoot.transform is RectTransform rootRect)
            {
                LayoutRebuilder.ForceRebuildLayoutImmediate(rootRect);
            }

            foreach (var text in pageRoot.GetComponentsInChildren<TMPro.TMP_Text>(true))
            {
                text.ForceMeshUpdate(true, true);
            }

            foreach (var graphic in pageRoot.GetComponentsInChildren<Graphic>(true))
            {
                graphic.SetVerticesDirty();
                graphic.SetMaterialDirty();
            }
        }

        // Render each page with an ordinary UI camera into its own render texture.
        private IEnumerator CreateIndependentSnapshots(
            Canvas rootCanvas,
            GameObject fromPageRoot,
            GameObject toPageRoot,
            bool forward,
            PageGeometry geometry,
            SnapshotBuildResult result)
        {
            // When turning forward, the sheet's front is the right half and its back lands on the
            // left half. Backward turns swap the two.
            result.FrontUv = LocalBoundsToUv(forward ? geometry.RightBounds : geometry.LeftBounds);
            result.BackUv = LocalBoundsToUv(forward ? geometry.LeftBounds : geometry.RightBounds);
            // Snapshots match the screen size, with a minimum of 64 pixels per axis, so the
            // screen-derived UVs from LocalBoundsToUv address the same pixels.
            var pixelWidth = Mathf.Max(64, Screen.width);
            var pixelHeight = Mathf.Max(64, Screen.height);
            frontSnapshot = CreateSnapshotTexture(pixelWidth, pixelHeight, "Book Page Front");
            backSnapshot = CreateSnapshotTexture(pixelWidth, pixelHeight, "Book Page Back");

            var captureContent = CreateSnapshotCanvas(rootCanvas, pixelWidth, pixelHeight);
            if (captureContent == null)
            {
                // Each early exit leaves result.Succeeded false. Play then reports the failure and
                // destroys whatever was created.
                yield break;
            }

            // The front snapshot uses the outgoing page's turning side only.
            var pageClone = CreatePageVisualClone(
                fromPageRoot,
                captureContent,
                forward ? "Right Page" : "Left Page");
            if (pageClone == null)
            {
                yield break;
            }
            ForceVisualTreeRebuild(pageClone);
            Canvas.ForceUpdateCanvases();
            // Waits one frame after building the clone before rendering it.
            yield return null;
            if (!RenderIndependentSnapshot(frontSnapshot))
            {
                yield break;
            }

            // Deactivated before destruction because Destroy is deferred in play mode. Without
            // this, the first clone would still be drawn into the back snapshot.
            pageClone.SetActive(false);
            DestroyRuntimeObject(pageClone);
            pageClone = CreatePageVisualClone(
                toPageRoot,
                captureContent,
                forward ? "Left Page" : "Right Page");
            if (pageClone == null)
            {
                yield break;
            }
            ForceVisualTreeRebuild(pageClone);
            Canvas.ForceUpdateCanvases();
            yield return null;
            // Success is decided only by the second render; the first one returned early on
            // failure.
            result.Succeeded = RenderIndependentSnapshot(backSnapshot);
            pageClone.SetActive(false);
            DestroyRuntimeObject(pageClone);
            DestroyRuntimeObject(snapshotCanvasObject);
            snapshotCanvasObject = null;
        }

        /// <summary>
        /// Builds a hidden screen-space-camera canvas and recreates, as empty RectTransforms, every
        /// transform from the live root canvas down to this book. Clones parented under the
        /// returned copy land at the same screen positions as the live pages. Returns null if the
        /// book has no RectTransform parent or is not under the live root canvas.
        /// </summary>
        private RectTransform CreateSnapshotCanvas(
            Canvas liveRootCanvas,
            int pixelWidth,
            int pixelHeight)
        {
            EnsureSnapshotCamera(pixelWidth, pixelHeight);
            snapshotCamera.cullingMask = 1 << SnapshotLayer;

            snapshotCanvasObject = new GameObject(
                "Command Book Snapshot Canvas",
                typeof(RectTransform),
                typeof(Canvas),
                typeof(CanvasScaler))
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            SetLayerRecursively(snapshotCanvasObject, SnapshotLayer);
            var snapshotCanvas = snapshotCanvasObject.GetComponent<Canvas>();
            snapshotCanvas.renderMode = RenderMode.ScreenSpaceCamera;
            snapshotCanvas.worldCamera = snapshotCamera;
            snapshotCanvas.planeDistance = 100.0f;
            snapshotCanvas.pixelPerfect = liveRootCanvas.pixelPerfect;
            snapshotCanvas.sortingOrder = 0;
            // Matching the scaler keeps canvas units at the same pixel scale as the live UI.
            CopyCanvasScaler(
                liveRootCanvas.GetComponent<CanvasScaler>(),
                snapshotCanvasObject.GetComponent<CanvasScaler>());

            var parent = snapshotCanvasObject.GetComponent<RectTransform>();
            var liveBook = (RectTransform)transform;
            var liveArtworkBounds = liveBook.parent as RectTransform;
            if (liveArtworkBounds == null)
            {
                return null;
            }

            var hierarchy = BuildRectTransformChain(
                liveRootCanvas.transform,
                liveBook);
            if (hierarchy.Length == 0)
            {
                return null;
            }

            RectTransform captureContent = null;
            RectTransform captureArtworkBounds = null;
            // The chain is ordered from root side to leaf, so each copy becomes the parent of the
            // next. For Canvas > Frame > Book, the result is Snapshot Canvas > Frame copy > Book
            // copy.
            foreach (var live in hierarchy)
            {
                var copy = CreateRectTransformCopy(live, parent);
                parent = copy;
                if (live == liveArtworkBounds)
                {
                    captureArtworkBounds = copy;
                }
                if (live == liveBook)
                {
                    captureContent = copy;
                }
            }

            // The book's parent may hold a child named "Book Artwork". It is cloned behind the
            // pages and stripped of logic. If the parent is the root canvas itself, it is not in
            // the chain, and the artwork is skipped.
            var liveArtwork = liveArtworkBounds.Find("Book Artwork");
            if (captureArtworkBounds != null && liveArtwork != null)
            {
                var artworkClone = Instantiate(
                    liveArtwork.gameObject,
                    captureArtworkBounds,
                    false);
                artworkClone.name = "Book Artwork Snapshot";
                SetLayerRecursively(artworkClone, SnapshotLayer);
                RemoveNonVisualBehaviours(artworkClone);
                // First sibling, so it draws underneath the page clones added later.
                artworkClone.transform.SetAsFirstSibling();
                artworkClone.SetActive(true);
            }

            return captureContent;
        }

        /// <summary>
        /// Clones only the named side of a page root, under an empty copy of the root's
        /// RectTransform. Returns null if the root is missing, or the side is not a direct child,
        /// or the root has no RectTransform.
        /// </summary>
        private GameObject CreatePageVisualClone(
            GameObject livePageRoot,
            RectTransform captureContent,
            string visibleSideName)
        {
            if (livePageRoot == null || captureContent == null)
            {
                return null;
            }

            var liveRoot = livePageRoot.transform as RectTransform;
            var liveSide = livePageRoot.transform.Find(visibleSideName);
            if (liveRoot == null || liveSide == null)
            {
                return null;
            }

            var rootObject = new GameObject(
                livePageRoot.name + " Snapshot",
                typeof(RectTransform))
            {
                layer = SnapshotLayer,
                hideFlags = HideFlags.HideAndDontSave
            };
            // The root is inactive while the side is instantiated and stripped. The clone's
            // scripts are therefore removed before they could receive Awake or OnEnable.
            rootObject.SetActive(false);
            var rootRect = rootObject.GetComponent<RectTransform>();
            rootRect.SetParent(captureContent, false);
            CopyRectTransform(liveRoot, rootRect);
            var sideClone = Instantiate(liveSide.gameObject, rootRect, false);
            sideClone.name = visibleSideName + " Snapshot";
            SetLayerRecursively(sideClone, SnapshotLayer);
            RemoveNonVisualBehaviours(sideClone);
            sideClone.SetActive(true);
            rootObject.SetActive(true);
            return rootObject;
        }

        /// <summary>
        /// Renders once into target, then restores the camera's previous target even on exception.
        /// Returns false when objects are missing, rendering throws, or the texture is not created.
        /// </summary>
        private bool RenderIndependentSnapshot(RenderTexture target)
        {
            if (snapshotCamera == null || snapshotCanvasObject == null || target == null)
            {
                return false;
            }

            var previousTarget = snapshotCamera.targetTexture;
            try
            {
                snapshotCamera.targetTexture = target;
                Canvas.ForceUpdateCanvases();
                snapshotCamera.Render();
                return target.IsCreated();
            }
            catch (Exception exception)
            {
                Debug.LogException(exception, this);
                return false;
            }
            finally
            {
                snapshotCamera.targetTexture = previousTarget;
            }
        }

        /// <summary>
        /// Walks up from leaf to root, excluding root, and returns the path root-first. It returns
        /// an empty array if any step is not a RectTransform or root is not an ancestor.
        /// </summary>
        private static RectTransform[] BuildRectTransformChain(
            Transform root,
            RectTransform leaf)
        {
            var chain = new List<RectTransform>();
            Transform current = leaf;
            while (current != null && current != root)
            {
                if (!(current is RectTransform currentRect))
                {
                    return Array.Empty<RectTransform>();
                }

                chain.Add(currentRect);
                current = current.parent;
            }

            if (current != root)
            {
                return Array.Empty<RectTransform>();
            }

            chain.Reverse();
            return chain.ToArray();
        }

        private static RectTransform CreateRectTransformCopy(
            RectTransform source,
            RectTransform parent)
        {
            var copyObject = new GameObject(
                source.name + " Snapshot Layout",
                typeof(RectTransform))
            {
                layer = SnapshotLayer,
                hideFlags = HideFlags.HideAndDontSave
            };
            var copy = copyObject.GetComponent<RectTransform>();
            copy.SetParent(parent, false);
            CopyRectTransform(source, copy);
            return copy;
        }

        /// <summary>
        /// Anchors, pivot, anchored position and sizeDelta together determine the rect, so offsets
        /// need no separate copy.
        /// </summary>
        private static void CopyRectTransform(RectTransform source, RectTransform destination)
        {
            destination.anchorMin = source.anchorMin;
            destination.anchorMax = source.anchorMax;
            destination.pivot = source.pivot;
            destination.anchoredPosition3D = source.anchoredPosition3D;
            destination.sizeDelta = source.sizeDelta;
            destination.localRotation = source.localRotation;
            destination.localScale = source.localScale;
        }

        private static void CopyCanvasScaler(
            CanvasScaler source,
            CanvasScaler destination)
        {
            // With no live scaler, the copy falls back to one canvas unit per pixel.
            if (source == null)
            {
                destination.uiScaleMode = CanvasScaler.ScaleMode.ConstantPixelSize;
                destination.scaleFactor = 1.0f;
                destination.referencePixelsPerUnit = 100.0f;
                return;
            }

            destination.uiScaleMode = source.uiScaleMode;
            destination.referenceResolution = source.referenceResolution;
            destination.screenMatchMode = source.screenMatchMode;
            destination.matchWidthOrHeight = source.matchWidthOrHeight;
            destination.scaleFactor = source.scaleFactor;
            destination.referencePixelsPerUnit = source.referencePixelsPerUnit;
            destination.physicalUnit = source.physicalUnit;
            destination.fallbackScreenDPI = source.fallbackScreenDPI;
            destination.defaultSpriteDPI = source.defaultSpriteDPI;
            destination.dynamicPixelsPerUnit = source.dynamicPixelsPerUnit;
        }

        /// <summary>
        /// Keeps only UIBehaviour-derived components, such as graphics, masks and layout groups,
        /// and destroys every other script immediately. The clone therefore draws like the page
        /// without running page logic.
        /// </summary>
        private static void RemoveNonVisualBehaviours(GameObject root)
        {
            foreach (var behaviour in root.GetComponentsInChildren<MonoBehaviour>(true))
            {
                if (!(behaviour is UIBehaviour))
                {
                    DestroyImmediate(behaviour);
                }
            }
        }

        /// <summary>
        /// The snapshot camera renders only SnapshotLayer, so every descendant needs it, not just
        /// the root.
        /// </summary>
        private static void SetLayerRecursively(GameObject root, int layer)
        {
            root.layer = layer;
            foreach (Transform child in root.transform)
            {
                SetLayerRecursively(child.gameObject, layer);
            }
        }

        /// <summary>
        /// An existing camera is only resized. A new one stays disabled and is rendered manually.
        /// It is placed 100 units back, which puts the canvas plane, at planeDistance 100, inside
        /// its 0.01 to 250 clip range. It clears to transparent, so areas without page pixels have
        /// zero alpha.
        /// </summary>
        private void EnsureSnapshotCamera(int pixelWidth, int pixelHeight)
        {
            if (snapshotCamera != null)
            {
                snapshotCamera.aspect = pixelWidth / (float)pixelHeight;
                snapshotCamera.orthographicSize = pixelHeight * 0.5f;
                return;
            }

            snapshotCameraObject = new GameObject(
                "Command Book Snapshot Camera",
                typeof(Camera))
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            snapshotCameraObject.transform.SetPositionAndRotation(
                new Vector3(0.0f, 0.0f, -100.0f),
                Quaternion.identity);
            snapshotCamera = snapshotCameraObject.GetComponent<Camera>();
            snapshotCamera.enabled = false;
            snapshotCamera.clearFlags = CameraClearFlags.SolidColor;
            snapshotCamera.backgroundColor = Color.clear;
            snapshotCamera.orthographic = true;
            snapshotCamera.orthographicSize = pixelHeight * 0.5f;
            snapshotCamera.aspect = pixelWidth / (float)pixelHeight;
            snapshotCamera.nearClipPlane = 0.01f;
            snapshotCamera.farClipPlane = 250.0f;
            snapshotCamera.allowHDR = false;
            snapshotCamera.allowMSAA = false;
        }

        private void CreateTurningSheet(
            PageGeometry geometry,
            bool forward,
            Rect frontUv)
        {
            // Stretched over the whole book rect and placed last, so it draws above both live page
            // halves. It is not a raycast target, so it cannot block clicks.
            turningSheetObject = new GameObject(
                "Independent Turning Page",
                typeof(RectTransform),
                typeof(CanvasRenderer),
                typeof(CommandBookPageTurnGraphic));
            var rect = turningSheetObject.GetComponent<RectTransform>();
            rect.SetParent(transform, false);
            rect.anchorMin = Vector2.zero;
            rect.anchorMax = Vector2.one;
            rect.pivot = new Vector2(0.5f, 0.5f);
            rect.offsetMin = Vector2.zero;
            rect.offsetMax = Vector2.zero;
            rect.SetAsLastSibling();

            turningSheet = turningSheetObject.GetComponent<CommandBookPageTurnGraphic>();
            turningSheet.raycastTarget = false;
            turningSheet.ConfigureGeometry(
                geometry.SpineX,
                forward ? geometry.RightBounds.width : geometry.LeftBounds.width,
                geometry.CenterY,
                geometry.Height,
                forward,
                horizontalSegments,
                verticalSegments,
                maximumCurlDegrees,
                cornerLift,
                depthCompression);
            turningSheet.SetFace(frontSnapshot, frontUv, false, frontTint);
            turningSheet.SetProgress(0.0f);
        }

        /// <summary>
        /// Forward: the old left stays visible while the new right is revealed under the lifting
        /// sheet; the sheet's back snapshot then covers the left. Backward mirrors this.
        /// </summary>
        private void ArrangeLivePages(bool forward)
        {
            if (forward)
            {
                fromLeft.gameObject.SetActive(true);
                fromRight.gameObject.SetActive(false);
                toLeft.gameObject.SetActive(false);
                toRight.gameObject.SetActive(true);
                return;
            }

            fromLeft.gameObject.SetActive(false);
            fromRight.gameObject.SetActive(true);
            toLeft.gameObject.SetActive(true);
            toRight.gameObject.SetActive(false);
        }

        /// <summary>
        /// Places the spine midway between the left side's right edge and the right side's left
        /// edge. Each face is inset from the book rect by fixed fractions. Example with a book rect
        /// of x from -500 to 500 and y from -300 to 300: left face x from -486 to the spine, y from
        /// -275.4 to 216, so centerY is -29.7 and height is 491.4.
        /// </summary>
        private static PageGeometry ResolveGeometry(
            RectTransform left,
            RectTransform right,
            RectTransform artworkBounds)
        {
            var leftMax = left.anchoredPosition.x + left.rect.xMax;
            var rightMin = right.anchoredPosition.x + right.rect.xMin;
            var spineX = (leftMax + rightMin) * 0.5f;
            var bounds = artworkBounds.rect;
            var leftPhysicalFace = Rect.MinMaxRect(
                bounds.xMin + bounds.width * 0.014f,
                bounds.yMin + bounds.height * 0.041f,
                spineX,
                bounds.yMax - bounds.height * 0.14f);
            var rightPhysicalFace = Rect.MinMaxRect(
                spineX,
                bounds.yMin + bounds.height * 0.041f,
                bounds.xMax - bounds.width * 0.059f,
                bounds.yMax - bounds.height * 0.14f);
            // Falls back to the sides' own rects, spanning both sides vertically, when the inset
            // left face does not end at the spine or has no height.
            if (leftPhysicalFace.xMin >= spineX ||
                rightPhysicalFace.xMax <= spineX ||
                leftPhysicalFace.height <= 0.0f)
            {
                // Defensive fallback if the 2D mockup's expected seam proportions change.
                leftPhysicalFace = Rect.MinMaxRect(
                    left.anchoredPosition.x + left.rect.xMin,
                    Mathf.Min(
                        left.anchoredPosition.y + left.rect.yMin,
                        right.anchoredPosition.y + right.rect.yMin),
                    spineX,
                    Mathf.Max(
                        left.anchoredPosition.y + left.rect.yMax,
                        right.anchoredPosition.y + right.rect.yMax));
                rightPhysicalFace = Rect.MinMaxRect(
                    spineX,
                    leftPhysicalFace.yMin,
                    right.anchoredPosition.x + right.rect.xMax,
                    leftPhysicalFace.yMax);
            }
            var centerY = (leftPhysicalFace.yMin + leftPhysicalFace.yMax) * 0.5f;
            var height = leftPhysicalFace.yMax - leftPhysicalFace.yMin;
            return new PageGeometry(
                spineX,
                centerY,
                height,
                leftPhysicalFace,
                rightPhysicalFace);
        }

        /// <summary>
        /// Maps a book-local rect to normalized screen coordinates. With no camera,
        /// WorldToScreenPoint takes world x and y as pixels, as for a screen-space overlay canvas.
        /// Example on 1920x1080: corners at (960, 100) and (1440, 900) give U from 0.5 to 0.75 and
        /// V from about 0.093 to 0.833.
        /// </summary>
        private Rect LocalBoundsToUv(Rect localBounds)
        {
            var rect = (RectTransform)transform;
            var bottomLeft = rect.TransformPoint(
                new Vector3(localBounds.xMin, localBounds.yMin, 0.0f));
            var topRight = rect.TransformPoint(
                new Vector3(localBounds.xMax, localBounds.yMax, 0.0f));
            var screenBottomLeft = RectTransformUtility.WorldToScreenPoint(
                null,
                bottomLeft);
            var screenTopRight = RectTransformUtility.WorldToScreenPoint(
                null,
                topRight);
            // Min and max make the rect valid even if the transform flips an axis, and Clamp01
            // keeps UVs inside the texture.
            var inverseWidth = 1.0f / Mathf.Max(1.0f, Screen.width);
            var inverseHeight = 1.0f / Mathf.Max(1.0f, Screen.height);
            return Rect.MinMaxRect(
                Mathf.Clamp01(Mathf.Min(screenBottomLeft.x, screenTopRight.x) * inverseWidth),
                Mathf.Clamp01(Mathf.Min(screenBottomLeft.y, screenTopRight.y) * inverseHeight),
                Mathf.Clamp01(Mathf.Max(screenBottomLeft.x, screenTopRight.x) * inverseWidth),
                Mathf.Clamp01(Mathf.Max(screenBottomLeft.y, screenTopRight.y) * inverseHeight));
        }

        /// <summary>
        /// Find with a plain name searches only direct children. Both sides must exist and be
        /// RectTransforms for this to return true.
        /// </summary>
        private static bool TryResolvePageSides(
            GameObject pageRoot,
            out RectTransform left,
            out RectTransform right)
        {
            left = null;
            right = null;
            if (pageRoot == null)
            {
                return false;
            }

            left = pageRoot.transform.Find("Left Page") as RectTransform;
            right = pageRoot.transform.Find("Right Page") as RectTransform;
            return left != null && right != null;
        }

        private static RenderTexture CreateSnapshotTexture(
            int width,
            int height,
            string name)
        {
            // ARGB32 with a 24-bit depth buffer, no MSAA and no mips. Clamp wrapping keeps samples
            // at the UV edges from wrapping to the opposite side.
            var texture = new RenderTexture(
                width,
                height,
                24,
                RenderTextureFormat.ARGB32)
            {
                name = name,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                antiAliasing = 1,
                useMipMap = false,
                autoGenerateMips = false
            };
            texture.Create();
            return texture;
        }

        /// <summary>
        /// Frees the GPU memory, destroys the object and nulls the caller's field through ref.
        /// </summary>
        private static void ReleaseSnapshot(ref RenderTexture texture)
        {
            if (texture == null)
            {
                return;
            }

            if (texture.IsCreated())
            {
                texture.Release();
            }
            DestroyRuntimeObject(texture);
            texture = null;
        }

        /// <summary>
        /// Cubic ease 3v² − 2v³. It maps 0, 0.5 and 1 to themselves and has zero slope at both
        /// ends.
        /// </summary>
        private static float SmoothStep(float value)
        {
            value = Mathf.Clamp01(value);
            return value * value * (3.0f - 2.0f * value);
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame in play mode. DestroyImmediate is used
        /// outside play mode, where Destroy is not allowed.
        /// </summary>
        private static void DestroyRuntimeObject(UnityEngine.Object target)
        {
            if (target == null)
            {
                return;
            }

            if (Application.isPlaying)
            {
                Destroy(target);
            }
            else
            {
                DestroyImmediate(target);
            }
        }
    }
}
