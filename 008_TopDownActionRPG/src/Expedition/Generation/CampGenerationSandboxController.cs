/*
 * Keyboard sandbox: keys 1 to 3 pick an archetype and R raises the seed by one. Each of those
 * calls rebuilds the environment, after which the camera is fitted to the new camp bounds. Because
 * the checks form an else-if chain, at most one key is handled per frame. FrameCamera centers an
 * orthographic camera on the generated bounds and sizes it so the bounds plus padding fit both
 * vertically and horizontally.
 */
using UnityEngine;
using UnityEngine.InputSystem;

namespace TopDownActionRPG.Expedition.Generation
{
    /// <summary>
    /// Small scene-local iteration tool. It changes the reusable environment's fixed inputs and frames the result.
    /// </summary>
    [DisallowMultipleComponent]
    public sealed class CampGenerationSandboxController : MonoBehaviour
    {
        [SerializeField, Min(0f)] private float framingPadding = 1.25f;
        [SerializeField] private ProceduralCampEnvironment2D environment;
        [SerializeField] private Camera sceneCamera;

        public void Configure(ProceduralCampEnvironment2D campEnvironment, Camera camera)
        {
            environment = campEnvironment;
            sceneCamera = camera;
        }

        private void Start()
        {
            // If the environment has not built yet, TryGetWorldBounds fails and this first framing
            // does nothing.
            FrameCamera();
        }

        private void Update()
        {
            Keyboard keyboard = Keyboard.current;
            // Keyboard.current is null when no keyboard device is present.
            if (environment == null || keyboard == null)
            {
                return;
            }

            bool changed = false;
            if (keyboard.digit1Key.wasPressedThisFrame)
            {
                environment.SetArchetype(CampArchetype.OpenOutpost);
                changed = true;
            }
            else if (keyboard.digit2Key.wasPressedThisFrame)
            {
                environment.SetArchetype(CampArchetype.FortifiedHold);
                changed = true;
            }
            else if (keyboard.digit3Key.wasPressedThisFrame)
            {
                environment.SetArchetype(CampArchetype.Stockade);
                changed = true;
            }
            else if (keyboard.rKey.wasPressedThisFrame)
            {
                environment.SetSeed(environment.Seed + 1);
                changed = true;
            }

            if (changed)
            {
                FrameCamera();
            }
        }

        public void FrameCamera(float aspectOverride = 0f)
        {
            if (environment == null || !environment.TryGetWorldBounds(out Bounds bounds))
            {
                return;
            }

            if (sceneCamera == null)
            {
                // An unassigned camera falls back to the main camera, and that camera is stored
                // for later calls.
                sceneCamera = Camera.main;
            }

            if (sceneCamera == null)
            {
                return;
            }

            // The 0.1 floor keeps the width division finite for a degenerate camera aspect.
            float aspect = aspectOverride > 0f ? aspectOverride : Mathf.Max(0.1f, sceneCamera.aspect);
            float requiredHeight = bounds.extents.y + framingPadding;
            float requiredWidth = bounds.extents.x + framingPadding;
            // orthographicSize is half the visible height; with extents (20, 14), padding 1.25 and
            // aspect 16:9, height needs 15.25 and width needs 21.25 / 1.778 ≈ 11.95, so the size
            // becomes 15.25.
            sceneCamera.orthographicSize = Mathf.Max(requiredHeight, requiredWidth / aspect);
            // Keeps the camera's z so it stays at the same depth in front of the scene.
            sceneCamera.transform.position = new Vector3(
                bounds.center.x,
                bounds.center.y,
                sceneCamera.transform.position.z);
        }
    }
}
