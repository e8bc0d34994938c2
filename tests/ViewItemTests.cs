// What a user does with the view item, each run through the plug-in as the Smart Client joins it.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using AxisVideoDewarper.Client;
using Client.Application.Hotkeys;
using DirectShowLib;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.UI;
using Xunit;
using static AxisVideoDewarper.Tests.ViewHost;
using Message = VideoOS.Platform.Messaging.Message;

namespace AxisVideoDewarper.Tests
{
	public class ViewItemTests
	{
		// A renderer whose next frame call fails once.
		sealed class FailingRender : TraceListener
		{
			public bool Failed;

			public override void Write(string message)
			{
			}

			/// <summary>
			/// Throws from inside the Trace.WriteLine call that carries the next render line, so
			/// the failure surfaces in the code that wrote it. Failed is set first, so it throws
			/// only once.
			/// </summary>
			public override void WriteLine(string message)
			{
				if (!Failed && message.StartsWith("Dewarp.RenderVideoSample("))
				{
					Failed = true;
					throw new InvalidOperationException("The renderer failed");
				}
			}
		}

		/// <summary>
		/// Invokes a non-public instance handler such as OnMouseMove by reflection, picking the
		/// overload by the event argument's type, so input arrives as if from Windows Forms.
		/// </summary>
		static void Raise(Control control, string handler, EventArgs e)
		{
			control.GetType().GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic, null, new[] { e.GetType() }, null).Invoke(control, new object[] { e });
		}

		static ToolStripMenuItem MenuItem(ViewHost host, string text)
		{
			// Reads the control's private context menu and searches the top-level items and their
			// direct sub-items by text; First throws if no item has that text.
			var menu = (ContextMenuStrip)typeof(AxisDewarperViewItemUserControl).GetField("_myMenu", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host.View);
			return menu.Items.OfType<ToolStripMenuItem>().SelectMany(i => new[] { i }.Concat(i.DropDownItems.OfType<ToolStripMenuItem>())).First(i => i.Text == text);
		}

		/// <summary>
		/// Counts any pixel with a red component above 128 as drawn text; an image that is not a
		/// Bitmap counts as none.
		/// </summary>
		static bool HasText(Image image)
		{
			Bitmap bitmap = image as Bitmap;
			if (bitmap == null)
				return false;
			for (int y = 0; y < bitmap.Height; y++)
				for (int x = 0; x < bitmap.Width; x++)
					if (bitmap.GetPixel(x, y).R > 128)
						return true;
			return false;
		}

		[Fact]
		public void Init_titles_themes_and_makes_the_renderer_for_the_camera()
		{
			using (var host = new ViewHost(Entrance))
			{
				// The renderer gets the global joystick sensitivity and the camera model. The
				// title and header colour are read on the UI thread, which owns the controls.
				Assert.Equal("Dewarp.SetJoystickSensitivity(" + VideoDewarpDefinition.GlobalJoystickSensitivity + ")", host.WaitFor("Dewarp.SetJoystickSensitivity"));
				Assert.Equal("Dewarp.SetCameraModel(FE-5MP)", host.WaitFor("Dewarp.SetCameraModel"));
				host.WaitFor("Dewarp.InitDewarp");
				Ui(() =>
				{
					Assert.Equal("Entrance fisheye", host.Find<Label>("labelName").Text);
					Assert.Equal(ClientControl.Instance.Theme.ViewItemHeaderColor, host.Find<Panel>("panelTitleBar").BackColor);
				});
			}
		}

		[Fact]
		public void With_no_camera_the_picker_and_mount_dialog_choose_one_and_the_view_keeps_it()
		{
			using (var host = new ViewHost(null))
			{
				// With no camera in the view file, Init opens the picker, and index 1 is chosen;
				// the saved name shows it is Yard. The mount dialog that follows starts at Ceiling
				// and is set to Wall.
				ItemPickerForm picker = host.Dialog<ItemPickerForm>();
				Ui(() =>
				{
					picker.Controls.OfType<ListBox>().Single().SelectedIndex = 1;
					picker.AcceptButton.PerformClick();
				});
				SelectMountTypeForm mount = host.Dialog<SelectMountTypeForm>();
				Ui(() =>
				{
					Assert.Equal("Ceiling", mount.MountType);
					mount.Controls.OfType<RadioButton>().Single(b => b.Text == "Wall").Checked = true;
					mount.AcceptButton.PerformClick();
				});
				host.WaitFor("Dewarp.InitDewarp(800, 600");
				// A fresh manager with the same FQID reads the view file back, showing that the
				// camera and mount were saved there.
				var saved = new AxisDewarperViewItemManager { FQID = host.Manager.FQID };
				saved.LoadProperties(host.ViewFile);
				Assert.Equal("Yard fisheye", saved.SelectedCamera.Name);
				Assert.Equal("Wall", saved.CameraMount);
			}
		}

		[Fact]
		public void Live_frames_reach_the_renderer_with_the_RGB32_media_type_and_times_from_the_first_frame()
		{
			using (var host = new ViewHost(Entrance))
			{
				Wait(() => host.Calls("Dewarp.RenderVideoSampleLive").Count >= 3, "live frames");
				Assert.Contains("Dewarp.SetOutputFramerate(50)", host.Calls("Dewarp."));
				// The InitAMV line's second field is a hex string, and each pair of digits becomes
				// one byte of the media type block.
				string[] init = host.Calls("Dewarp.InitAMV").Last().Split(',');
				byte[] block = Enumerable.Range(0, init[1].Trim().Length / 2).Select(i => Convert.ToByte(init[1].Trim().Substring(i * 2, 2), 16)).ToArray();
				Assert.Equal(194, block.Length);
				// Fixed offsets hold the video type, the RGB32 subtype, a sample size of width ×
				// height × 4 bytes, a VideoInfo2 format with 112 bytes of format data, 400000 at
				// format offset 40, and 1280 × 960 at format offsets 76 and 80.
				Assert.Equal(MediaType.Video, new Guid(block.Skip(18).Take(16).ToArray()));
				Assert.Equal(MediaSubType.RGB32, new Guid(block.Skip(34).Take(16).ToArray()));
				Assert.Equal(1280 * 960 * 4, BitConverter.ToInt32(block, 58));
				Assert.Equal(FormatType.VideoInfo2, new Guid(block.Skip(62).Take(16).ToArray()));
				Assert.Equal(112, BitConverter.ToInt32(block, 78));
				Assert.Equal(400000, BitConverter.ToInt64(block, 82 + 40));
				Assert.Equal(new[] { 1280, 960 }, new[] { BitConverter.ToInt32(block, 82 + 76), BitConverter.ToInt32(block, 82 + 80) });
				// Each live sample line holds a size, a start and an end. The size must match the
				// block's, end minus start must equal the block's 400000, the first start must lie
				// within one million of zero, and starts must rise frame by frame.
				long[][] samples = host.Calls("Dewarp.RenderVideoSampleLive").Take(3).Select(l => l.TrimEnd(')').Split('(')[1].Split(',').Select(long.Parse).ToArray()).ToArray();
				Assert.All(samples, s => Assert.Equal(1280 * 960 * 4, s[0]));
				Assert.All(samples, s => Assert.Equal(400000, s[2] - s[1]));
				Assert.InRange(samples[0][1], -1000000, 1000000);
				Assert.True(samples[1][1] > samples[0][1] && samples[2][1] > samples[1][1]);
			}
		}

		[Fact]
		public void Playback_renders_the_frame_at_or_before_the_time_plays_and_steps_while_selected()
		{
			using (var host = new ViewHost(Entrance, Mode.ClientPlayback))
			{
				host.WaitFor("Dewarp.RenderVideoSample(");
				host.Mark();
				// A time between frames renders the frame at or before it: 10:00:30.05 gives
				// 10:00:30.04, and in reverse 10:00:30.5 gives 10:00:30.48.
				host.SetTime(At("10:00:30.05"));
				Assert.Contains(", " + At("10:00:30.04").Ticks + ",", host.WaitFor("Dewarp.RenderVideoSample("));
				host.Mark();
				host.Playback("PlayForward", At("10:00:31"));
				Assert.Contains(", " + At("10:00:31").Ticks + ",", host.WaitFor("Dewarp.RenderVideoSample("));
				host.Mark();
				host.Playback("PlayReverse", At("10:00:30.5"));
				Assert.Contains(", " + At("10:00:30.48").Ticks + ",", host.WaitFor("Dewarp.RenderVideoSample("));
				host.Playback("PlayStop");
				// Once stopped and selected, each step command must be answered by exactly one
				// Goto to the listed time and by device information whose current time matches it.
				Ui(() => host.View.Selected = true);
				foreach (var step in new[] { Tuple.Create("Begin", "10:00:00"), Tuple.Create("Next", "10:00:00.04"), Tuple.Create("NextSequence", "10:05:00"), Tuple.Create("Previous", "10:01:00"), Tuple.Create("End", "10:06:00"), Tuple.Create("PreviousSequence", "10:00:00") })
				{
					// Cleared before each step, so only that step's answers are checked.
					lock (host.Received)
						host.Received.Clear();
					host.Playback(step.Item1);
					Wait(() => host.Received.ToArray().Any(m => m.MessageId == "SmartClient.PlaybackCommand"), step.Item1);
					Message[] sent = host.Received.ToArray();
					PlaybackCommandData go = (PlaybackCommandData)sent.Single(m => m.MessageId == "SmartClient.PlaybackCommand").Data;
					Assert.Equal("Goto", go.Command);
					Assert.Equal(At(step.Item2), go.DateTime);
					Assert.Equal(At(step.Item2), ((PlaybackTimeInformationData)sent.Last(m => m.MessageId == "SmartClient.PlaybackDeviceInformation").Data).CurrentTime);
				}
			}
		}

		[Fact]
		public void Setup_mode_closes_the_live_and_the_playback_session()
		{
			using (var host = new ViewHost(Entrance))
			{
				host.WaitFor("Dewarp.RenderVideoSampleLive");
				host.SetMode(Mode.ClientPlayback);
				host.Mark();
				host.SetTime(At("10:00:10"));
				host.WaitFor("Dewarp.RenderVideoSample(");
				host.Mark();
				// After setup mode, a new playback time must render nothing. The 600 ms sleep lets
				// a late render show up before the checks, and StopAMV shows that the session was
				// closed.
				host.SetMode(Mode.ClientSetup);
				host.SetTime(At("10:00:20"));
				Thread.Sleep(600);
				Assert.Contains("Dewarp.StopAMV()", host.Calls("Dewarp."));
				Assert.Empty(host.Calls("Dewarp.RenderVideoSample"));
			}
		}

		[Fact]
		public void Dewarper_messages_reach_only_this_item_in_this_window_or_all()
		{
			using (var host = new ViewHost(Entrance))
			{
				host.WaitFor("Dewarp.InitDewarp");
				FQID item = host.Manager.FQID, window = host.View.WindowInformation.Window.FQID, other = new FQID { ObjectId = Guid.NewGuid(), ObjectIdString = "0" };
				// Config is sent without waiting because it opens the camera picker, a modal
				// dialog; other message types are handled before the asserts run.
				Action<FQID, FQID, VideoDewarpDefinition.MessageType> send = (i, w, t) => host.Send(VideoDewarpDefinition.SetViewItemBackgroundMessage, new VideoDewarpDefinition.MessageData { ViewItemInstanceFQID = i, WindowFQID = w, MessageType = t }, t != VideoDewarpDefinition.MessageType.Config);
				send(item, window, VideoDewarpDefinition.MessageType.MountTypeWall);
				Assert.Equal("Wall", host.Manager.CameraMount);
				// A message for this item in another window, or for another item in this window,
				// changes nothing. A null item and window reach every item, and this item with a
				// null window still reaches it.
				send(item, other, VideoDewarpDefinition.MessageType.MountTypeDesk);
				send(other, window, VideoDewarpDefinition.MessageType.MountTypeDesk);
				Assert.Equal("Wall", host.Manager.CameraMount);
				send(null, null, VideoDewarpDefinition.MessageType.MountTypeDesk);
				Assert.Equal("Desk", host.Manager.CameraMount);
				send(item, null, VideoDewarpDefinition.MessageType.MountTypeCeiling);
				Assert.Equal("Ceiling", host.Manager.CameraMount);
				// ConfigureDewarper shows the context menu, which is hidden again. Config opens
				// the picker, and cancelling it keeps the camera.
				send(item, window, VideoDewarpDefinition.MessageType.ConfigureDewarper);
				Assert.True(Ui(() => MenuItem(host, "Set View Type").Owner.Visible));
				Ui(() => MenuItem(host, "Set View Type").Owner.Hide());
				send(null, window, VideoDewarpDefinition.MessageType.Config);
				ItemPickerForm picker = host.Dialog<ItemPickerForm>();
				Ui(() => picker.CancelButton.PerformClick());
				Assert.Equal("Entrance fisheye", host.Manager.SelectedCamera.Name);
			}
		}

		[Fact]
		public void The_configuration_menu_sets_the_view_type_and_mount_and_checks_the_current_view()
		{
			using (var host = new ViewHost(Entrance))
			{
				host.WaitFor("Dewarp.InitDewarp");
				host.Send(VideoDewarpDefinition.SetViewItemBackgroundMessage, new VideoDewarpDefinition.MessageData { MessageType = VideoDewarpDefinition.MessageType.ConfigureDewarper });
				Ui(() =>
				{
					// Each choice is checked in the menu and sent to the renderer; "Normal with
					// overview" sends SetViewMode(Normal) and then SetOverviewMode(True), as the
					// expected order below shows.
					Assert.True(MenuItem(host, "Normal").Checked);
					MenuItem(host, "Quad").PerformClick();
					Assert.Equal("Quad", host.Manager.CameraView);
					Assert.True(MenuItem(host, "Quad").Checked && !MenuItem(host, "Normal").Checked);
					MenuItem(host, "Normal with overview").PerformClick();
					Assert.True(host.Manager.CameraViewCheckBox);
					Assert.True(MenuItem(host, "Normal with overview").Checked && !MenuItem(host, "Quad").Checked);
					MenuItem(host, "Panorama").PerformClick();
					Assert.True(MenuItem(host, "Panorama").Checked);
					MenuItem(host, "Set View Type").Owner.Hide();
				});
				Assert.Equal(new[] { "Dewarp.SetViewMode(Quad)", "Dewarp.SetViewMode(Normal)", "Dewarp.SetOverviewMode(True)", "Dewarp.SetViewMode(Panorama)" }, host.Calls("Dewarp.Set").Where(l => l.StartsWith("Dewarp.SetViewMode") || l.StartsWith("Dewarp.SetOverviewMode")));
				// The Wall message sets the mount the dialog opens with. The menu click is posted
				// because the dialog is modal, and the mount is polled because it changes only
				// after the dialog returns.
				host.Send(VideoDewarpDefinition.SetViewItemBackgroundMessage, new VideoDewarpDefinition.MessageData { MessageType = VideoDewarpDefinition.MessageType.MountTypeWall });
				host.Post(() => MenuItem(host, "Set Mount Position ...").PerformClick());
				SelectMountTypeForm mount = host.Dialog<SelectMountTypeForm>();
				Ui(() =>
				{
					Assert.Equal("Wall", mount.MountType);
					mount.Controls.OfType<RadioButton>().Single(b => b.Text == "Desk").Checked = true;
					mount.AcceptButton.PerformClick();
				});
				Wait(() => host.Manager.CameraMount == "Desk", "the mount from the dialog");
			}
		}

		[Fact]
		public void Mouse_and_keys_steer_the_renderer()
		{
			using (var host = new ViewHost(Entrance))
			{
				host.WaitFor("Dewarp.RenderVideoSampleLive");
				host.Mark();
				Ui(() =>
				{
					PictureBox picture = host.Find<PictureBox>("pictureBox");
					// The expected list shows each mouse event forwarded with its coordinates and
					// a wheel followed by GetPosition. Keys are sent as their Keys values (A 65, D
					// 68, W 87, S 83, Add 107, Subtract 109), while Q sends nothing.
					Raise(picture, "OnMouseMove", new MouseEventArgs(MouseButtons.None, 0, 10, 20, 0));
					Raise(picture, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 11, 21, 0));
					Raise(picture, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 12, 22, 0));
					Raise(picture, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 13, 23, 120));
					Raise(picture, "OnMouseDoubleClick", new MouseEventArgs(MouseButtons.Left, 2, 14, 24, 0));
					foreach (Keys key in new[] { Keys.A, Keys.D, Keys.W, Keys.S, Keys.Add, Keys.Subtract, Keys.Q })
						Raise(picture, "OnKeyDown", new KeyEventArgs(key));
				});
				Assert.Equal(new[] { "Dewarp.SetMouseMove(10, 20)", "Dewarp.SetMouseDown(0, 11, 21, 0)", "Dewarp.SetMouseUp(12, 22)", "Dewarp.SetMoveMouseWheel(120, 13, 23, 0)", "Dewarp.GetPosition()", "Dewarp.SetMouseDoubleClick()",
					"Dewarp.SetKeyDown(65)", "Dewarp.SetKeyDown(68)", "Dewarp.SetKeyDown(87)", "Dewarp.SetKeyDown(83)", "Dewarp.SetKeyDown(107)", "Dewarp.SetKeyDown(109)" },
					host.Calls("Dewarp.").Where(l => !l.StartsWith("Dewarp.RenderVideoSampleLive")));
			}
		}

		[Fact]
		public void The_joystick_steers_while_focused_and_is_released_once_another_camera_is_selected()
		{
			using (var host = new ViewHost(Entrance))
			{
				host.WaitFor("Dewarp.RenderVideoSampleLive");
				host.Mark();
				// A sensitivity change appears before the next move. After another item announces
				// Yard, the only further calls are SetJoystickSensitivity(10) and a zero move, and
				// neither Move(7, 0, 0) reaches the renderer.
				AxisJoystick.Move(5, -3, 0);
				VideoDewarpDefinition.GlobalJoystickSensitivity = 20;
				AxisJoystick.Move(0, 0, 4);
				VideoDewarpDefinition.GlobalJoystickSensitivity = 10;
				AnnounceCamera(Yard);
				AxisJoystick.Move(7, 0, 0);
				AxisJoystick.Move(7, 0, 0);
				Assert.Equal(new[] { "Dewarp.SetJoystickMove(5, -3, 0)", "Dewarp.SetJoystickSensitivity(20)", "Dewarp.SetJoystickMove(0, 0, 4)", "Dewarp.SetJoystickSensitivity(10)", "Dewarp.SetJoystickMove(0, 0, 0)" },
					host.Calls("Dewarp.SetJoystick"));
			}
		}

		[Fact]
		public void Resize_makes_the_output_even_resizes_the_live_source_and_settles_for_500_ms()
		{
			using (var host = new ViewHost(Entrance))
			{
				// The 641 × 481 window gives a 642 × 462 output. After the resize, InitDewarp gets
				// a 501 × 375 input (501 × 960 / 1280 rounded down) with the earlier output size,
				// and the 502 × 382 position comes no sooner than 500 ms later.
				Assert.Equal("Dewarp.SetVideoPosition(642, 462)", host.WaitFor("Dewarp.SetVideoPosition"));
				host.WaitFor("Dewarp.RenderVideoSampleLive");
				host.Mark();
				Stopwatch watch = Stopwatch.StartNew();
				Ui(() => host.Window.ClientSize = new Size(501, 401));
				Assert.StartsWith("Dewarp.InitDewarp(501, 375, 642, 462,", host.WaitFor("Dewarp.InitDewarp"));
				host.WaitFor("Dewarp.SetVideoPosition(502, 382)");
				Assert.True(watch.ElapsedMilliseconds >= 500);
			}
		}

		[Fact]
		public void Resize_while_playback_is_stopped_shows_the_frame_again()
		{
			using (var host = new ViewHost(Entrance, Mode.ClientPlayback))
			{
				host.WaitFor("Dewarp.RenderVideoSample(");
				host.SetTime(At("10:00:30"));
				host.WaitFor("Dewarp.RenderVideoSample(", ", " + At("10:00:30").Ticks + ",");
				host.Mark();
				// While playback is stopped no new frame arrives, so after a resize the same
				// frame, found by its ticks, must be rendered again.
				Ui(() => host.Window.ClientSize = new Size(501, 401));
				Assert.Contains(", " + At("10:00:30").Ticks + ",", host.WaitFor("Dewarp.RenderVideoSample("));
			}
		}

		[Fact]
		public void Selection_click_and_theme_colour_the_header_and_a_click_announces_the_camera()
		{
			using (var host = new ViewHost(Entrance))
			{
				host.WaitFor("Dewarp.InitDewarp");
				Ui(() =>
				{
					Panel header = host.Find<Panel>("panelTitleBar");
					// The click selects the item. The header keeps Light colours after the theme
					// is set back to Dark, so it is recoloured only on the theme message;
					// deselecting then uses the Dark header colour.
					Raise(host.Find<PictureBox>("pictureBox"), "OnClick", EventArgs.Empty);
					Assert.True(host.View.Selected);
					Assert.Equal(Theme.Dark.ViewItemSelectedHeaderColor, header.BackColor);
					ClientControl.Instance.Theme = Theme.Light;
					EnvironmentManager.Instance.SendMessage(new Message(MessageId.SmartClient.ThemeChangedIndication, (object)null));
					ClientControl.Instance.Theme = Theme.Dark;
					Assert.Equal(Theme.Light.ViewItemSelectedHeaderColor, header.BackColor);
					Assert.Equal(Theme.Light.ViewItemSelectedHeaderTextColor, header.ForeColor);
					host.View.Selected = false;
					Assert.Equal(Theme.Dark.ViewItemHeaderColor, header.BackColor);
				});
				// The click also announces Entrance to other items through
				// SelectedCameraChangedIndication.
				Assert.Equal(Entrance, host.Received.Single(m => m.MessageId == "SmartClient.SelectedCameraChangedIndication").RelatedFQID.ObjectId);
			}
		}

		[Fact]
		public void A_lost_connection_is_written_on_the_picture_in_live_and_in_playback_and_no_error_stops_playback()
		{
			using (var host = new ViewHost(Entrance))
			{
				host.WaitFor("Dewarp.RenderVideoSampleLive");
				Func<bool> errorShown = () => Ui(() => HasText(host.Find<PictureBox>("pictureBox").Image));
				// ServerConnected is global, so each cut is undone in finally even if a wait times
				// out.
				try
				{
					EnvironmentManager.Instance.ServerConnected = false;
					Wait(errorShown, "the live error");
					EnvironmentManager.Instance.ServerConnected = true;
					host.SetMode(Mode.ClientPlayback);
					host.WaitFor("Dewarp.RenderVideoSample(");
					// Clearing the picture makes the next check see a newly written error, not the
					// live one.
					Ui(() => host.Find<PictureBox>("pictureBox").Image = null);
					EnvironmentManager.Instance.ServerConnected = false;
					host.SetTime(At("10:00:10"));
					Wait(errorShown, "the playback error");
				}
				finally
				{
					EnvironmentManager.Instance.ServerConnected = true;
				}
				host.SetTime(At("10:00:20"));
				host.WaitFor("Dewarp.RenderVideoSample(", ", " + At("10:00:20").Ticks + ",");
				// A failed render does not stop playback.
				var failing = new FailingRender();
				System.Diagnostics.Trace.Listeners.Add(failing);
				try
				{
					host.SetTime(At("10:00:40"));
					Wait(() => failing.Failed, "the failed render");
				}
				finally
				{
					System.Diagnostics.Trace.Listeners.Remove(failing);
				}
				host.SetTime(At("10:00:50"));
				host.WaitFor("Dewarp.RenderVideoSample(", ", " + At("10:00:50").Ticks + ",");
				// Nor does a stop while the connection is cut.
				host.Playback("PlayForward", At("10:00:45"));
				host.WaitFor("Dewarp.RenderVideoSample(", ", " + At("10:00:45").Ticks + ",");
				Ui(() => host.Find<PictureBox>("pictureBox").Image = null);
				try
				{
					EnvironmentManager.Instance.ServerConnected = false;
					host.Playback("PlayStop");
					Wait(errorShown, "the error on stopping");
				}
				finally
				{
					EnvironmentManager.Instance.ServerConnected = true;
				}
				host.SetTime(At("10:00:55"));
				host.WaitFor("Dewarp.RenderVideoSample(", ", " + At("10:00:55").Ticks + ",");
			}
		}

		[Fact]
		public void Print_prints_the_item()
		{
			using (var host = new ViewHost(Entrance))
			{
				Ui(host.View.Print);
				Assert.Equal("Print: Name of this item: Some extra information", host.WaitFor("Print:"));
			}
		}

		[Fact]
		public void Close_saves_the_renderer_position_and_stops_everything()
		{
			using (var host = new ViewHost(Entrance, properties: "Position=pan 30 tilt 45"))
			{
				// The view file's Position is InitDewarp's last argument; after Close, the
				// manager's Position is back to that value, not the one set just before.
				Assert.EndsWith(", pan 30 tilt 45)", host.WaitFor("Dewarp.InitDewarp"));
				host.WaitFor("Dewarp.RenderVideoSampleLive");
				Ui(() => host.Manager.Position = "elsewhere");
				host.Close();
				Assert.Equal("pan 30 tilt 45", host.Manager.Position);
				Assert.Contains("Dewarp.StopAMV()", host.Calls("Dewarp."));
				// After Close, a camera announcement, a joystick move and a play command must
				// cause no renderer call within 300 ms, and the private hasFocus flag must still
				// be true.
				host.Mark();
				AnnounceCamera(Yard);
				AxisJoystick.Move(3, 3, 0);
				host.Send("SmartClient.PlaybackIndication", new PlaybackCommandData { Command = "PlayForward" });
				Thread.Sleep(300);
				Assert.Empty(host.Calls("Dewarp."));
				Assert.True((bool)typeof(AxisDewarperViewItemUserControl).GetField("hasFocus", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(host.View));
			}
		}
	}
}
