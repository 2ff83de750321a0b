// Stand-in for the engine's input system: actions, the mouse and the keyboard. Their values are
// fed by whoever plays the engine's part (the example, the tests); no device is read.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.InputSystem
{
    public enum Key
    {
        None,
        Space,
        Enter,
        Tab,
        Escape,
        F1,
        F2,
        F3,
        F4,
        F5,
        F6,
        F7,
        F8,
        F9,
        F10,
        F11,
        F12,
    }

    public class InputControl<TValue> where TValue : struct
    {
        private TValue value;

        public TValue ReadValue()
        {
            return value;
        }

        // Fed by the host.
        public void SetValue(TValue newValue)
        {
            value = newValue;
        }
    }

    public class KeyControl
    {
        private int pressedFrame = -1;

        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        // Fed by the host: the key goes down on the next frame.
        public void Press()
        {
            pressedFrame = Time.frameCount + 1;
        }
    }

    public class Mouse
    {
        public static Mouse current { get; } = new Mouse();

        public InputControl<Vector2> delta { get; } = new InputControl<Vector2>();
    }

    public class Keyboard
    {
        private readonly Dictionary<Key, KeyControl> keys = new Dictionary<Key, KeyControl>();

        public static Keyboard current { get; } = new Keyboard();

        public KeyControl this[Key key]
        {
            get
            {
                if (!keys.TryGetValue(key, out KeyControl control))
                {
                    keys[key] = control = new KeyControl();
                }
                return control;
            }
        }
    }

    public class InputAction
    {
        private object value;

        public InputAction(string name)
        {
            this.name = name;
        }

        public string name { get; }

        public TValue ReadValue<TValue>() where TValue : struct
        {
            return value is TValue typed ? typed : default;
        }

        // Fed by the host.
        public void SetValue<TValue>(TValue newValue) where TValue : struct
        {
            value = newValue;
        }
    }

    public class InputActionAsset
    {
        public List<InputAction> actions { get; } = new List<InputAction>();

        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            return actions.FirstOrDefault(a => a.name == actionNameOrId);
        }
    }

    public class PlayerInput : MonoBehaviour
    {
        public InputActionAsset actions = new InputActionAsset();
    }
}
