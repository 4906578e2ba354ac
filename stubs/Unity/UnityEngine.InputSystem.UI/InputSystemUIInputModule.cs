// Stand-in for the Input System's UI input module (InputSystemUIInputModule) and the InputActionAsset it keeps.
// Beside an EventSystem it lets the player's pointer and keys reach the UI (see UnityEngine.EventSystems.UiEvents).
using UnityEngine.EventSystems;

namespace UnityEngine.InputSystem.UI
{
    public class InputSystemUIInputModule : UIBehaviour
    {
        public InputActionAsset actionsAsset { get; set; }

        public void AssignDefaultActions() => actionsAsset = ScriptableObject.CreateInstance<InputActionAsset>();
    }
}

namespace UnityEngine.InputSystem
{
    // The type of the module's actionsAsset; it holds nothing the game reads.
    public class InputActionAsset : ScriptableObject
    {
    }
}
