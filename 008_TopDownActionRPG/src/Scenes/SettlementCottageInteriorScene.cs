/*
 * Builds the cottage interior at run time: a tiled floor, four invisible collider walls, an entry
 * point with the player standing on it, an exit door object that leads back to SettlementSandbox,
 * and an orthographic camera. The player is created before the camera because the camera's follow
 * component is given the player's transform.
 */
using TopDownActionRPG.Characters;
using TopDownActionRPG.Presentation;
using TopDownActionRPG.World;
using UnityEngine;

namespace TopDownActionRPG.Scenes
{
    /// <summary>
    /// The inside of the village cottage, which the cottage door loads: one room with its walls,
    /// the player and the camera that follows them, the arrival point the door names and the way
    /// back out, which returns to the point the village door remembered.
    /// </summary>
    public static class SettlementCottageInteriorScene
    {
        public static void Build()
        {
            var room = new GameObject("Cottage Room");
            var floor = new GameObject("Floor").AddComponent<SpriteRenderer>();
            floor.transform.SetParent(room.transform, false);
            floor.sprite = Resources.Load<Sprite>("Interior/CottageFloor");
            floor.drawMode = SpriteDrawMode.Tiled;
            // The 8 by 6 floor spans x from -4 to 4 and y from -3 to 3. The walls below are 0.5
            // thick and centred 0.25 outside those edges, so their inner faces meet the floor
            // edge, and their 9 and 7 lengths close the corners.
            floor.size = new Vector2(8f, 6f);
            floor.sortingOrder = -100;
            Wall(room.transform, "North Wall", new Vector2(0f, 3.25f), new Vector2(9f, 0.5f));
            Wall(room.transform, "South Wall", new Vector2(0f, -3.25f), new Vector2(9f, 0.5f));
            Wall(room.transform, "West Wall", new Vector2(-4.25f, 0f), new Vector2(0.5f, 7f));
            Wall(room.transform, "East Wall", new Vector2(4.25f, 0f), new Vector2(0.5f, 7f));

            new GameObject("InteriorEntrySpawn").transform.position = new Vector2(0f, -1.4f);

            var exit = new GameObject("Cottage Exit Door", typeof(BoxCollider2D));
            // The 1.2 by 0.6 box spans y from -3.0 to -2.4. It sits flush against the south wall's
            // inner face, below the entry point at -1.4.
            exit.transform.position = new Vector2(0f, -2.7f);
            exit.GetComponent<BoxCollider2D>().size = new Vector2(1.2f, 0.6f);
            exit.AddComponent<SceneDoorInteraction2D>().Configure(
                "SettlementSandbox", string.Empty, Vector2.zero, false, true, new Vector2(0f, -0.8f), "[E] 离开");

            var player = new GameObject("Player");
            player.tag = "Player";
            // Starts on the same point as InteriorEntrySpawn.
            player.transform.position = new Vector2(0f, -1.4f);
            var body = player.AddComponent<Rigidbody2D>();
            // Zero gravity and frozen rotation keep the top-down body from falling or spinning
            // when it hits walls.
            body.gravityScale = 0f;
            body.freezeRotation = true;
            var collider = player.AddComponent<CapsuleCollider2D>();
            collider.size = new Vector2(0.5f, 0.7f);
            player.AddComponent<SpriteRenderer>().sprite = Resources.Load<Sprite>("Interior/Player");
            player.AddComponent<PlayerMovement2D>().Configure(body, null);

            var cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.position = new Vector3(0f, 0f, -10f);
            var camera = cameraObject.AddComponent<Camera>();
            camera.orthographic = true;
            // A half-height of 4.5 shows 9 units vertically, more than the 7-unit room, so the
            // black background frames it.
            camera.orthographicSize = 4.5f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.black;
            cameraObject.AddComponent<AudioListener>();
            cameraObject.AddComponent<TopDownCameraFollow>().ConfigureForPrototype(player.transform);
        }

        /// <summary>
        /// Walls carry only a collider and no renderer, so they block movement without being drawn.
        /// </summary>
        static void Wall(Transform parent, string name, Vector2 position, Vector2 size)
        {
            var wall = new GameObject(name, typeof(BoxCollider2D));
            wall.transform.SetParent(parent, false);
            wall.transform.position = position;
            wall.GetComponent<BoxCollider2D>().size = size;
        }
    }
}
