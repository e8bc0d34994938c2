// Stand-in for the dewarping renderer (ToolkitDewarper): it draws nothing; it keeps the position it is
// initialised with and writes each call with its arguments as one Trace line (DewarpControl aside).
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace ToolkitDewarper.Dewarper
{
	public class Dewarp
	{
		private string _position = "";

		private static void Log(string call, params object[] arguments)
		{
			Trace.WriteLine("Dewarp." + call + "(" + string.Join(", ", arguments) + ")");
		}

		public void CreateAMV() { Log("CreateAMV"); }
		public void StartAMV() { Log("StartAMV"); }
		public void StopAMV() { Log("StopAMV"); }

		// Called every 25 ms, so not written out.
		public void DewarpControl() { }

		public void SetJoystickSensitivity(int sensitivity) { Log("SetJoystickSensitivity", sensitivity); }
		public void SetCameraModel(string model) { Log("SetCameraModel", model); }
		public void SetOutputFramerate(int fps) { Log("SetOutputFramerate", fps); }
		public void SetViewMode(string view) { Log("SetViewMode", view); }
		public void SetOverviewMode(bool overview) { Log("SetOverviewMode", overview); }
		public void SetVideoPosition(int width, int height) { Log("SetVideoPosition", width, height); }

		public void InitDewarp(int inputWidth, int inputHeight, int outputWidth, int outputHeight, string mount, string view, bool overview, string position)
		{
			_position = position;
			Log("InitDewarp", inputWidth, inputHeight, outputWidth, outputHeight, mount, view, overview, position);
		}

		public string GetPosition()
		{
			Log("GetPosition");
			return _position;
		}

		// The media-type block is written out in hex.
		public void InitAMV(IntPtr window, IntPtr mediaType, int length)
		{
			byte[] block = new byte[length];
			Marshal.Copy(mediaType, block, 0, length);
			Log("InitAMV", window, BitConverter.ToString(block).Replace("-", ""), length);
		}

		public void RenderVideoSample(IntPtr sample, int length, long start, long stop, bool newSegment) { Log("RenderVideoSample", length, start, stop, newSegment); }
		public void RenderVideoSampleLive(IntPtr sample, int length, long start, long stop) { Log("RenderVideoSampleLive", length, start, stop); }

		public void SetMouseMove(int x, int y) { Log("SetMouseMove", x, y); }
		public void SetMouseDown(int delta, int x, int y, int button) { Log("SetMouseDown", delta, x, y, button); }
		public void SetMouseUp(int x, int y) { Log("SetMouseUp", x, y); }
		public void SetMoveMouseWheel(int delta, int x, int y, int button) { Log("SetMoveMouseWheel", delta, x, y, button); }
		public void SetMouseDoubleClick() { Log("SetMouseDoubleClick"); }
		public void SetKeyDown(int key) { Log("SetKeyDown", key); }
		public void SetJoystickMove(int x, int y, int z) { Log("SetJoystickMove", x, y, z); }
	}
}
