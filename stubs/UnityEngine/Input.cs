// Stand-in for Unity's Input System: the keyboard's numpad keys and named input actions. The host
// presses keys and actions; a press counts on the next frame only.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public class KeyControl
    {
        int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;
        public void Press() => pressedFrame = Time.frameCount + 1;
    }

    public class Keyboard
    {
        /// <summary>
        /// Never null here, whereas Unity gives null when no keyboard is connected.
        /// </summary>
        public static Keyboard current { get; } = new Keyboard();
        public KeyControl numpad0Key { get; } = new KeyControl();
        public KeyControl numpad1Key { get; } = new KeyControl();
        public KeyControl numpad2Key { get; } = new KeyControl();
        public KeyControl numpad3Key { get; } = new KeyControl();
        public KeyControl numpad4Key { get; } = new KeyControl();
        public KeyControl numpad5Key { get; } = new KeyControl();
        public KeyControl numpad6Key { get; } = new KeyControl();
        public KeyControl numpad7Key { get; } = new KeyControl();
        public KeyControl numpad8Key { get; } = new KeyControl();
        public KeyControl numpad9Key { get; } = new KeyControl();
    }

    public class InputAction
    {
        bool down;
        int downFrame = -1;
        public string name { get; }
        public InputAction(string name) { this.name = name; }
        public bool IsPressed() => down;
        public bool WasPressedThisFrame() => down && downFrame == Time.frameCount;
        public void Set(bool pressed)
        {
            if (pressed && !down) downFrame = Time.frameCount + 1;
            down = pressed;
        }
    }

    public class InputActionAsset
    {
        public List<InputAction> actions { get; } = new List<InputAction>();
        /// <summary>
        /// Matches the exact name only; Unity's lookup also accepts a map/action path or an action
        /// ID.
        /// </summary>
        public InputAction FindAction(string name) => actions.FirstOrDefault(a => a.name == name);
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions { get; set; } = new InputActionAsset();
    }
}

namespace UnityEngine.AI
{
    public struct NavMeshHit { }
}
