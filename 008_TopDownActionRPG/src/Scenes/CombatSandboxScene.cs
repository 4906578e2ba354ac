using TopDownActionRPG.Combat;
using UnityEngine;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The 1v1 melee sandbox (a developer scene started with --scene CombatSandbox): a camera, the player's
    /// knight and an orc that fights it, and the overlay showing both health bars and the attack outcomes.
    /// R reloads the scene (PlayerCombatInput2D), F3 shows the hit shapes.
    /// </summary>
    public static class CombatSandboxScene
    {
        public static void Build()
        {
            GameObject cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.position = new Vector3(0f, 0.5f, -10f);
            Camera camera = cameraObject.AddComponent<Camera>();
            camera.orthographic = true;
            camera.orthographicSize = 4f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = new Color(0.2f, 0.24f, 0.18f);

            GameObject knight = SandboxFighters.CreateKnight(camera);
            knight.transform.position = new Vector3(-1.5f, 0f, 0f);
            // The orc raider of the camps, set on the knight.
            GameObject orc = Object.Instantiate(Resources.Load<GameObject>("Combat/Units/OrcRaider"), new Vector3(1.5f, 0f, 0f), Quaternion.identity);
            orc.name = "Orc";
            orc.GetComponent<SimpleMeleeBrain2D>().SetTarget(knight.transform);

            new GameObject("Combat Sandbox Overlay").AddComponent<CombatSandboxOverlay>().Configure(
                knight.GetComponent<Health2D>(), orc.GetComponent<Health2D>(), knight.GetComponent<AttackRunner2D>(),
                knight.GetComponent<PlayerCombatInput2D>());
        }
    }
}
