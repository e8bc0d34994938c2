// How the camera's settings and frames reach the renderer: input size, output rate, new segments, zero size.
using System;
using System.Linq;
using System.Threading;
using VideoOS.Platform;
using Xunit;
using static AxisVideoDewarper.Tests.ViewHost;

namespace AxisVideoDewarper.Tests
{
	public class RenderingTests
	{
		/// <summary>
		/// Each row's camera is one of ViewHost's three GUIDs (Entrance, Yard, Hall). The row gives
		/// the expected start of the first InitDewarp line, whose first two numbers are the input
		/// size, and whether SetOutputFramerate(50) is called; Hall's row expects a 0 × 0 input.
		/// </summary>
		[Theory]
		[InlineData("00000000-0000-0000-0000-00000000000a", "Dewarp.InitDewarp(1280, 960, ", true)]
		[InlineData("00000000-0000-0000-0000-00000000000b", "Dewarp.InitDewarp(800, 600, ", false)]
		[InlineData("00000000-0000-0000-0000-00000000000c", "Dewarp.InitDewarp(0, 0, ", false)]
		public void The_resolution_setting_gives_the_input_size_and_a_rate_dividing_50_but_not_60_gives_50_fps_output(string camera, string init, bool output50)
		{
			using (var host = new ViewHost(new Guid(camera), Mode.ClientSetup))
			{
				Assert.StartsWith(init, host.WaitFor("Dewarp.InitDewarp"));
				Assert.Equal(output50, host.Calls("Dewarp.SetOutputFramerate(50)").Any());
			}
		}

		[Fact]
		public void A_jump_of_more_than_ten_frames_starts_a_new_segment_and_a_jump_back_does_so_only_in_reverse()
		{
			using (var host = new ViewHost(Entrance, Mode.ClientPlayback))
			{
				host.WaitFor("Dewarp.RenderVideoSample(");
				// Marks first, so the search only sees lines written after this command, and finds
				// the rendered frame by its ticks.
				Func<string, string, string> render = (command, time) =>
				{
					host.Mark();
					host.Playback(command, At(time));
					return host.WaitFor("Dewarp.RenderVideoSample(", ", " + At(time).Ticks + ",");
				};
				Assert.EndsWith("False)", render("PlayForward", "10:00:30"));
				Assert.EndsWith("False)", render("PlayForward", "10:00:30.04"));
				// Frames lie 0.04 s apart. 10:00:30.04 to 10:00:30.48 is 11 frames forward, more
				// than ten, so the flag is True; 10:00:30.04 to 10:00:29.64 in reverse is exactly
				// ten, so it is False.
				Assert.EndsWith("True)", render("PlayForward", "10:00:30.48"));
				Assert.EndsWith("True)", render("PlayReverse", "10:00:30.04"));
				Assert.EndsWith("False)", render("PlayReverse", "10:00:29.64"));
			}
		}

		[Fact]
		public void Live_frames_are_not_rendered_at_a_zero_output_size()
		{
			// A 20-pixel-high window leaves an output height of 0 in InitDewarp; the half-second
			// sleep gives live frames time to arrive before checking that none was rendered.
			using (var host = new ViewHost(Entrance, height: 20))
			{
				host.WaitFor("Dewarp.InitDewarp(1280, 960, 642, 0,");
				Thread.Sleep(500);
				Assert.Empty(host.Calls("Dewarp.RenderVideoSampleLive"));
			}
		}
	}
}
