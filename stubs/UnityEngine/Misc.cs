// Stand-ins for the engine's navigation agent (UnityEngine.AI), the UI image whose fill the HUD
// shows (UnityEngine.UI), the Input System's keyboard and actions (UnityEngine.InputSystem), whose
// state the host sets, and the camera and character controller that a player carries.
namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
    }
}

namespace UnityEngine.UI
{
    public class Image : Behaviour
    {
        public float fillAmount { get; set; } = 1f;
    }
}

namespace UnityEngine.InputSystem
{
    using System.Collections.Generic;

    public class KeyControl
    {
        public bool isPressed { get; set; }
        public bool wasPressedThisFrame { get; set; }
    }

    public class Keyboard
    {
        public static Keyboard current { get; set; }

        public KeyControl eKey { get; } = new KeyControl();
    }

    public class InputAction
    {
        public InputAction(string name) { this.name = name; }

        public string name { get; }
        public bool pressed { get; set; }
        public bool pressedThisFrame { get; set; }

        public bool IsPressed() => pressed;
        public bool WasPressedThisFrame() => pressedThisFrame;
    }

    public class InputActionAsset
    {
        private readonly Dictionary<string, InputAction> actions = new Dictionary<string, InputAction>();

        public void Add(InputAction action) => actions[action.name] = action;

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            if (actions.TryGetValue(actionNameOrId, out InputAction action)) return action;
            if (throwIfNotFound) throw new System.ArgumentException("no action " + actionNameOrId);
            return null;
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; } = new InputActionAsset();
    }
}

namespace UnityEngine
{
    public class Camera : Behaviour
    {
    }

    /// <summary>The player's controller: the game stand-in says whether it stands on the ground.</summary>
    public class CharacterController : Collider
    {
        public bool isGrounded { get; set; }
    }
}
