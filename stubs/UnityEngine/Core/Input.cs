// Stand-in for UnityEngine.Input (legacy input): a mouse driven by Engine.SetMouse, a key pressed by
// Engine.PressKey; no touches.
namespace UnityEngine
{
	public static class Input
	{
		static Vector3 _mousePosition;
		static bool _button;
		static bool _down;
		static bool _up;
		static KeyCode? _keyDown;

		internal static void Reset()
		{
			_mousePosition = Vector3.zero;
			_button = _down = _up = false;
			_keyDown = null;
			multiTouchEnabled = true;
		}

		internal static void SetMouse(Vector2 pos, bool buttonDown)
		{
			_mousePosition = new Vector3(pos.x, pos.y, 0f);
			if (buttonDown && !_button)
				_down = true;
			else if (!buttonDown && _button)
				_up = true;
			_button = buttonDown;
		}

		internal static void PressKey(KeyCode key)
		{
			_keyDown = key;
		}

		// Down/up edges and a pressed key last for exactly one frame.
		internal static void EndFrame()
		{
			_down = false;
			_up = false;
			_keyDown = null;
		}

		public static Vector3 mousePosition => _mousePosition;
		public static bool GetMouseButton(int button) => button == 0 && _button;
		public static bool GetMouseButtonDown(int button) => button == 0 && _down;
		public static bool GetKeyDown(KeyCode key) => _keyDown == key;
		public static bool multiTouchEnabled { get; set; } = true;
	}
}
