// Stand-in for the joystick library (Client.Application.Hotkeys): Move is what the stick reports when
// it is moved; the example's joystick command and the tests call it.
using System;

namespace Client.Application.Hotkeys
{
	public class JoystickState
	{
		public bool IsMoveDetected { get; set; }
		public bool IsZoomDetected { get; set; }
		public int X { get; set; }
		public int Y { get; set; }
		public int Z { get; set; }
	}

	public class JoystickEventArgs : EventArgs
	{
		public JoystickState State { get; set; }
	}

	public static class AxisJoystick
	{
		private static bool _started;

		public static event EventHandler<JoystickEventArgs> JoystickMove;

		public static void JoystickStart(System.Windows.Window window)
		{
			_started = true;
		}

		public static void JoystickStop()
		{
			_started = false;
		}

		public static void Move(int x, int y, int z)
		{
			if (_started)
				JoystickMove?.Invoke(null, new JoystickEventArgs { State = new JoystickState { IsMoveDetected = x != 0 || y != 0, IsZoomDetected = z != 0, X = x, Y = y, Z = z } });
		}
	}
}
