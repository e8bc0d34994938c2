/*
 * Shows one camera's video through a native dewarping renderer inside a view item, in both live
 * and playback mode. Init registers message receivers, creates the Dewarp object, starts a
 * background fetch thread and a 25 ms UI timer. The timer waits until the picture box has stopped
 * resizing for 500 ms, then reads the camera's resolution and frame rate through the configuration
 * API, (re)builds the renderer and opens a session for the window's current mode. Live frames
 * arrive as BitmapLiveSource events, while playback frames are pulled by BitmapFetchThread in
 * response to playback time and command messages. Both paths take myLock and call UpdateRendering
 * before handing raw plane pointers to the renderer; mouse, keyboard, joystick and context-menu
 * input steer the view, and Close saves its position back to the view item manager.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Resources;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using ConfigAPIClient;
using Client.Application.Hotkeys;
using DirectShowLib;
using VideoOS.ConfigurationAPI;
using ToolkitDewarper.Dewarper;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Data;
using VideoOS.Platform.Live;
using VideoOS.Platform.Messaging;
using VideoOS.Platform.UI;
using System.Diagnostics;
using Item = VideoOS.Platform.Item;
using Message = VideoOS.Platform.Messaging.Message;

namespace AxisVideoDewarper.Client
{
	public partial class AxisDewarperViewItemUserControl : ViewItemUserControl
	{
		/// <summary>
		/// Holds the persisted settings this control reads and writes: SelectedCamera, CameraMount,
		/// CameraView, CameraViewCheckBox and the saved dewarp Position.
		/// </summary>
		private readonly AxisDewarperViewItemManager _viewItemManager;
		/// <summary>
		/// Configuration item resolved from SelectedCamera when a session opens;
		/// ViewItemManagerPropertyChangedEvent compares against it so the same camera is not
		/// reopened.
		/// </summary>
		private Item _selectedItem;

		/// <summary>
		/// Lets ShowError re-post itself to the UI thread through BeginInvoke.
		/// </summary>
		private delegate void ShowErrorDelegate(string errorText);

		/// <summary>
		/// Playback source used only by the fetch thread; it is created in the
		/// _bitmapVideoSourceNext slot and swapped in there.
		/// </summary>
		private BitmapVideoSource _bitmapVideoSource;
		/// <summary>
		/// Hand-off slot: OpenPlaybackSession and ShowSourceError put a source here, and the fetch
		/// thread takes it under _bitmapVideoSourceNextLock and re-initialises it.
		/// </summary>
		private BitmapVideoSource _bitmapVideoSourceNext;
		private BitmapLiveSource _bitmapLiveSource;
		/// <summary>
		/// Forces the next ShowBitmap/ShowBitmap2 to render even when the frame time equals the
		/// shown one; set by OnResize in Stop mode and by the stop transition in the fetch loop,
		/// cleared by ShowBitmap2.
		/// </summary>
		private bool _redisplay;
		/// <summary>
		/// While true the fetch thread closes the playback source and drops pending commands and
		/// times on each pass.
		/// </summary>
		private bool _stopPlayback;
		/// <summary>
		/// While true the live event handler drops incoming frames instead of rendering them.
		/// </summary>
		private bool _stopLive;
		/// <summary>
		/// Registration tokens returned by RegisterReceiver; RemoveApplicationEventListeners needs
		/// them to unregister.
		/// </summary>
		private object _playbackTimeReceiver;
		private object _playbackCommandReceiver;
		private object _modeChangedReceiver;
		private object _themeChangedReceiver;
		private object _selectedCameraChangedReceiver;
		private bool guiInitialized;

		/// <summary>
		/// Wrapper around the native dewarper; created in Init, and every render, resize and input
		/// call goes through it.
		/// </summary>
		Dewarp _dewarp;
		/// <summary>
		/// True from InitAMV until the renderer is stopped; UpdateRendering uses it to decide on a
		/// full rebuild, and timer_Tick only runs its setup while it is false.
		/// </summary>
		private bool isAMVRunning;
		/// <summary>
		/// One-pixel bitmap painted black in the constructor; scaled copies of it blank the picture
		/// box.
		/// </summary>
		private readonly Bitmap _blackImage = new Bitmap(1, 1);
		/// <summary>
		/// Playback direction, one of "Stop", "Forward" or "Reverse", set from playback commands
		/// and compared with myPreviousPlaybackMode to detect transitions.
		/// </summary>
		private string _mode = "Stop";
		/// <summary>
		/// Guards the swap of _bitmapVideoSourceNext between the UI thread that builds it and the
		/// fetch thread that takes it.
		/// </summary>
		private readonly object _bitmapVideoSourceNextLock = new object();

		/// <summary>
		/// A single pending step command; PlaybackCommandHandler sets it and the fetch thread runs
		/// it once and resets it to None.
		/// </summary>
		private enum MyPlayCommand
		{
			None, Start, End,
			NextSequence, PrevSequence,
			NextFrame, PrevFrame
		}

		private MyPlayCommand _nextCommand;
		/// <summary>
		/// Only the item with hasFocus passes joystick motion to its renderer; previousFocus lets
		/// one zero move through after focus is lost.
		/// </summary>
		private bool hasFocus;
		private bool previousFocus;
		/// <summary>
		/// Duration of one frame in 100 ns ticks, derived from the camera's frame rate; at 30 fps
		/// it is 10,000,000 / 30 = 333,333.
		/// </summary>
		private long myAvgTimePerFrame;
		/// <summary>
		/// Last sensitivity passed to the renderer, so OnJoystickMove can detect a change of the
		/// global value.
		/// </summary>
		private int myCurrentJoystickSensitivity;
		private bool cameraViewCheckBox;
		/// <summary>
		/// WinForms timer, so timer_Tick runs on the UI thread.
		/// </summary>
		private System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
		/// <summary>
		/// Picture box window handle, captured on the UI thread in Init and passed to the native
		/// renderer in InitAMV.
		/// </summary>
		private IntPtr myWindow;
		/// <summary>
		/// Set after ShowBitmap2 pushes its extra frame, so the next playback render stops and
		/// restarts the renderer before normal timestamps resume.
		/// </summary>
		private bool isAMVRestartRequired = false;
		/// <summary>
		/// Configuration API client created lazily by the first of GetCameraModel, GetResolution or
		/// GetFps and reused afterwards.
		/// </summary>
		private ConfigApiClient client;
		SelectMountTypeForm selectMountTypeForm = new SelectMountTypeForm();
        

		/// <summary>
		/// Context menu built once by CreatePopUpMenue and shown by ShowConfigMenu; its view-type
		/// sub-items are added when it is shown.
		/// </summary>
		private ContextMenuStrip _myMenu = new ContextMenuStrip();
		private ToolStripMenuItem MenuMountPosition = new ToolStripMenuItem("Set Mount Position ...");
		private ToolStripMenuItem MenuViewType = new ToolStripMenuItem("Set View Type");
		private ToolStripMenuItem MenuViewType_Normal = new ToolStripMenuItem("Normal");
		private ToolStripMenuItem MenuViewType_NormalOverview = new ToolStripMenuItem("Normal with overview");
		private ToolStripMenuItem MenuViewType_Quad = new ToolStripMenuItem("Quad");
		private ToolStripMenuItem MenuViewType_Panorama = new ToolStripMenuItem("Panorama");

		/// <summary>
		/// The one-pixel bitmap is painted after InitializeComponent, and the title bar gets the
		/// unselected header colours that the Selected setter later switches.
		/// </summary>
		public AxisDewarperViewItemUserControl(AxisDewarperViewItemManager viewItemManager)
		{
			_viewItemManager = viewItemManager;
			guiInitialized = false;
			InitializeComponent();
			Graphics g = Graphics.FromImage(_blackImage);
			g.FillRectangle(Brushes.Black, 0, 0, 1, 1);
            g.Dispose();

			// Only panelMain is auto-themed; panelTitleBar colours are set by hand here and in the
			// Selected setter.
			ClientControl.Instance.RegisterUIControlForAutoTheming(panelMain);
			panelTitleBar.BackColor = ClientControl.Instance.Theme.ViewItemHeaderColor;
			panelTitleBar.ForeColor = ClientControl.Instance.Theme.ViewItemHeaderTextColor;
		}

		/// <summary>
		/// Passing WindowInformation ties the playback and mode filters to this view's window,
		/// while the theme and selected-camera filters take any sender.
		/// </summary>
		private void SetUpApplicationEventListeners()
		{
			_viewItemManager.PropertyChangedEvent += ViewItemManagerPropertyChangedEvent;
			_playbackTimeReceiver = EnvironmentManager.Instance.RegisterReceiver(
				PlaybackTimeChangedHandler,
				new PlaybackControllerFilter("SmartClient.PlaybackCurrentTimeIndication", WindowInformation));
			_playbackCommandReceiver = EnvironmentManager.Instance.RegisterReceiver(
				PlaybackCommandHandler,
				new PlaybackControllerFilter("SmartClient.PlaybackIndication", WindowInformation));

			_modeChangedReceiver = EnvironmentManager.Instance.RegisterReceiver(
				ApplicationModeChangedMessage,
				new WindowFilter(MessageId.System.ModeChangedIndication, WindowInformation));

			_themeChangedReceiver = EnvironmentManager.Instance.RegisterReceiver(
				ThemeChangedIndicationHandler,
				new MessageIdFilter(MessageId.SmartClient.ThemeChangedIndication));

			_selectedCameraChangedReceiver = EnvironmentManager.Instance.RegisterReceiver(
				SelectedCameraChangedIndication,
				new MessageIdFilter("SmartClient.SelectedCameraChangedIndication"));
		}

		/// <summary>
		/// Each token is unregistered and then nulled, mirroring SetUpApplicationEventListeners.
		/// </summary>
		private void RemoveApplicationEventListeners()
		{
			_viewItemManager.PropertyChangedEvent -= ViewItemManagerPropertyChangedEvent;
			EnvironmentManager.Instance.UnRegisterReceiver(_playbackTimeReceiver);
			_playbackTimeReceiver = null;
			EnvironmentManager.Instance.UnRegisterReceiver(_playbackCommandReceiver);
			_playbackCommandReceiver = null;
			EnvironmentManager.Instance.UnRegisterReceiver(_modeChangedReceiver);
			_modeChangedReceiver = null;
			EnvironmentManager.Instance.UnRegisterReceiver(_themeChangedReceiver);
			_themeChangedReceiver = null;
			EnvironmentManager.Instance.UnRegisterReceiver(_selectedCameraChangedReceiver);
			_selectedCameraChangedReceiver = null;

		}

		/// <summary>
		/// Ends the fetch loop; set only by Close, after which the thread closes its own source.
		/// </summary>
		private bool _stop;
		private Thread _fetchThread;
		private Thread _renderThread;
		/// <summary>
		/// Target time for the next playback fetch; DateTime.MinValue means nothing is pending.
		/// Written by the time handler, OnResize, OpenPlaybackSession and ShowBitmap.
		/// </summary>
		private DateTime _nextToFetchTime;
		/// <summary>
		/// Time of the last frame passed to ShowBitmap2; MinValue until the first playback frame.
		/// </summary>
		private DateTime _currentShownTime = DateTime.MinValue;
		/// <summary>
		/// Previous, current and next frame times around the shown frame; targets strictly inside
		/// this interval are not fetched again.
		/// </summary>
		private PlaybackTimeInformationData _currentTimeInformation;
		/// <summary>
		/// True while ShowBitmap is rendering, so the fetch loop does not start another command or
		/// fetch.
		/// </summary>
		private bool _requestInProgress;
		/// <summary>
		/// Even picture-box size computed by timer_Tick; zero means no frame is rendered yet.
		/// </summary>
		private int _newWidth { get; set; }
		private int _newHeight { get; set; }
		/// <summary>
		/// Set by a picture-box resize; the fetch thread applies _newWidth/_newHeight to the
		/// playback source and clears it.
		/// </summary>
		bool _setResolution;

		/// <summary>
		/// Order matters: listeners first, then zeroed previous sizes so the first UpdateRendering
		/// does a full build, then the renderer, then the fetch thread and window handle that
		/// rendering needs, before the timer starts driving setup.
		/// </summary>
		public override void Init()
		{
			SetUpApplicationEventListeners();
			hasFocus = true;
			previousFocus = true;
			// Zero previous sizes never match a real frame, so the first UpdateRendering always
			// takes its rebuild branch.
			myPreviousInputWidth = 0;
			myPreviousInputHeight = 0;
			myPreviousOutputWidth = 0;
			myPreviousOutputHeight = 0;

			_dewarp = new Dewarp();
			_dewarp.SetJoystickSensitivity(VideoDewarpDefinition.GlobalJoystickSensitivity);

			// GetCameraModel returns "" when no camera is selected yet or the server type is
			// "XPE".
			_dewarp.SetCameraModel(GetCameraModel());
			myCurrentJoystickSensitivity = VideoDewarpDefinition.GlobalJoystickSensitivity;

			// The fetch thread starts even without a camera; with no source it only sleeps 10 ms
			// per pass.
			_fetchThread = new Thread(BitmapFetchThread);
			_fetchThread.Start();

			myWindow = pictureBox.Handle;

			// With no camera the picker opens and isAMVCreated stays false, so timer_Tick creates
			// the renderer once a camera exists.
			if (_viewItemManager.SelectedCamera == null)
			{
				ShowSelectCameraDialog();
			}
			else
			{
				// For a 25 fps camera this gives 10,000,000 / 25 = 400,000 ticks per frame.
				myAvgTimePerFrame = (long)(TimeSpan.TicksPerSecond / GetFps());
				_dewarp.CreateAMV();
				isAMVCreated = true;
			}

			// The joystick handler is attached after start; Close detaches it after stopping.
			AxisJoystick.JoystickStart(System.Windows.Application.Current.MainWindow);
			AxisJoystick.JoystickMove += OnJoystickMove;

			cameraViewCheckBox = _viewItemManager.CameraViewCheckBox;

			// Kept in _messageRegistrationObjects so Close can unregister it with the others.
			_messageRegistrationObjects.Add(EnvironmentManager.Instance.RegisterReceiver(SetViewItemBackgroundMessageReceiver, new MessageIdFilter(VideoDewarpDefinition.SetViewItemBackgroundMessage)));

			// Every 25 ms tick calls DewarpControl, and the first ticks after a settled resize
			// also build the renderer.
			timer.Interval = 25;
			timer.Tick += timer_Tick;
			timer.Start();
			CreatePopUpMenue();
		}

		/// <summary>
		/// The view item manager's object id is parsed as an integer index into the window's layout
		/// children to find this item's FQID; a null target FQID in the message matches any item or
		/// window.
		/// </summary>
		private object SetViewItemBackgroundMessageReceiver(Message message, FQID sender, FQID related)
		{
			int ix = int.Parse(_viewItemManager.FQID.ObjectIdString);
			Item item = WindowInformation.ViewAndLayoutItem.GetChildren()[ix];

			VideoDewarpDefinition.MessageData data = message.Data as VideoDewarpDefinition.MessageData;
			if (data != null)
			{
				// For example, a message with WindowFQID null and ViewItemInstanceFQID equal to
				// this item's FQID is accepted in every window.
				if ((data.ViewItemInstanceFQID == null || data.ViewItemInstanceFQID.Equals(item.FQID)) && (data.WindowFQID == null || data.WindowFQID.Equals(WindowInformation.Window.FQID)))
				{
					if (data.MessageType == VideoDewarpDefinition.MessageType.Config)
					{
						ShowSelectCameraDialog();
					}
					else if (data.MessageType == VideoDewarpDefinition.MessageType.ConfigureDewarper)
					{
						ShowConfigMenu();
					}
					else if (data.MessageType == VideoDewarpDefinition.MessageType.MountTypeCeiling)
					{
						// Setting CameraMount only stores it; the renderer receives it the next
						// time UpdateRendering calls InitDewarp.
						_viewItemManager.CameraMount = "Ceiling";
					}
					else if (data.MessageType == VideoDewarpDefinition.MessageType.MountTypeWall)
					{
						_viewItemManager.CameraMount = "Wall";
					}
					else if (data.MessageType == VideoDewarpDefinition.MessageType.MountTypeDesk)
					{
						_viewItemManager.CameraMount = "Desk";
					}
				}
			}

			return null;
		}

		/// <summary>
		/// The picker is centred over this control, limited to cameras and accepts on selection; on
		/// OK the camera is stored and the mount dialog opens with Ceiling preselected.
		/// </summary>
		private void ShowSelectCameraDialog()
		{
			ItemPickerForm itemPickerForm = new ItemPickerForm();
			itemPickerForm.KindFilter = Kind.Camera;
			itemPickerForm.AutoAccept = true;
			Point p = panelMain.PointToScreen(Point.Empty);
			itemPickerForm.StartPosition = FormStartPosition.Manual;
			// Centring example: panel at screen (100, 100), control 800×600, form 300×400 gives
			// (100+400−150, 100+300−200) = (350, 200).
			itemPickerForm.Location = new Point(p.X + Width / 2 - itemPickerForm.Width / 2, p.Y + Height / 2 - itemPickerForm.Height / 2);
			itemPickerForm.Init(VideoOS.Platform.Configuration.Instance.GetItems());

			if (itemPickerForm.ShowDialog() == DialogResult.OK)
			{
				_viewItemManager.SelectedCamera = itemPickerForm.SelectedItem;
				ShowSelectMountDialog(true);
			}
		}

		/// <summary>
		/// newCamera preselects Ceiling; otherwise the current mount is shown. Only an OK result
		/// changes CameraMount.
		/// </summary>
		private void ShowSelectMountDialog(bool newCamera)
		{
			selectMountTypeForm.StartPosition = FormStartPosition.Manual;
			Point p = panelMain.PointToScreen(Point.Empty);
			selectMountTypeForm.Location = new Point(p.X + Width / 2 - selectMountTypeForm.Width / 2, p.Y + Height / 2 - selectMountTypeForm.Height / 2);
			if (newCamera)
				selectMountTypeForm.SetValue("Ceiling");
			else
				selectMountTypeForm.SetValue(_viewItemManager.CameraMount);
			selectMountTypeForm.ShowDialog();
			if (selectMountTypeForm.DialogResult == DialogResult.OK)
			{
				_viewItemManager.CameraMount = selectMountTypeForm.MountType;
			}
		}

		/// <summary>
		/// Colours every item with the selected-header theme and hooks all click handlers; only the
		/// two top-level items are added here.
		/// </summary>
		private void CreatePopUpMenue()
		{
			MenuMountPosition.BackColor = ClientControl.Instance.Theme.ViewItemSelectedHeaderColor;
			MenuMountPosition.ForeColor = ClientControl.Instance.Theme.ViewItemSelectedHeaderTextColor;

			MenuViewType.BackColor = ClientControl.Instance.Theme.ViewItemSelectedHeaderColor;
			MenuViewType.ForeColor = ClientControl.Instance.Theme.ViewItemSelectedHeaderTextColor;

			MenuViewType_Normal.BackColor = ClientControl.Instance.Theme.ViewItemSelectedHeaderColor;
			MenuViewType_Normal.ForeColor = ClientControl.Instance.Theme.ViewItemSelectedHeaderTextColor;
			((ToolStripDropDownMenu)MenuViewType_Normal.DropDown).ShowImageMargin = true;
			((ToolStripDropDownMenu)MenuViewType_Normal.DropDown).ShowCheckMargin = true;

			MenuViewType_NormalOverview.BackColor = ClientControl.Instance.Theme.ViewItemSelectedHeaderColor;
			MenuViewType_NormalOverview.ForeColor = ClientControl.Instance.Theme.ViewItemSelectedHeaderTextColor;

			MenuViewType_Quad.BackColor = ClientControl.Instance.Theme.ViewItemSelectedHeaderColor;
			MenuViewType_Quad.ForeColor = ClientControl.Instance.Theme.ViewItemSelectedHeaderTextColor;

			MenuViewType_Panorama.BackColor = ClientControl.Instance.Theme.ViewItemSelectedHeaderColor;
			MenuViewType_Panorama.ForeColor = ClientControl.Instance.Theme.ViewItemSelectedHeaderTextColor;


			MenuViewType_Normal.Click += MenuViewType_Normal_Click;
			MenuViewType_NormalOverview.Click += MenuViewType_NormalOverview_Click;
			MenuViewType_Quad.Click += MenuViewType_Quad_Click;
			MenuViewType_Panorama.Click += MenuViewType_Panorama_Click;

			MenuMountPosition.Click += MenuMountPosition_Click;


			_myMenu.Items.AddRange(new ToolStripItem[] { MenuMountPosition, MenuViewType });
		}

		/// <summary>
		/// Refreshes the check marks before showing; the menu is placed at the panel's lower right,
		/// 50 pixels above the bottom edge.
		/// </summary>
		private void ShowConfigMenu()
		{
			MenuViewType.DropDownItems.AddRange(new ToolStripItem[] { MenuViewType_Normal, MenuViewType_NormalOverview, MenuViewType_Quad, MenuViewType_Panorama });
			SetCheckMenueViewType();

			Point p = panelMain.PointToScreen(Point.Empty);
			// Example: panel at (100, 100), control 800×600, menu 200×60 gives (100+800−200,
			// 100+600−60−50) = (700, 590).
			_myMenu.Show(new Point(p.X + Width - _myMenu.Width, p.Y + Height - _myMenu.Height - 50));
		}

		/// <summary>
		/// "Normal" maps to one of two items depending on CameraViewCheckBox; any other value than
		/// Normal, Quad or Panorama leaves all four unchecked.
		/// </summary>
		private void SetCheckMenueViewType()
		{
			MenuViewType_Normal.Checked = false;
			MenuViewType_NormalOverview.Checked = false;
			MenuViewType_Quad.Checked = false;
			MenuViewType_Panorama.Checked = false;

			if (_viewItemManager.CameraView.Equals("Normal"))
			{
				if (_viewItemManager.CameraViewCheckBox)
				{
					MenuViewType_NormalOverview.Checked = true;
				}
				else
				{
					MenuViewType_Normal.Checked = true;
				}
			}
			else if (_viewItemManager.CameraView.Equals("Quad"))
			{
				MenuViewType_Quad.Checked = true;
			}
			else if (_viewItemManager.CameraView.Equals("Panorama"))
			{
				MenuViewType_Panorama.Checked = true;
			}
		}

		/// <summary>
		/// Each view handler stores the setting, applies it to the renderer at once, then refreshes
		/// the check marks; the two Normal variants also set the overview flag.
		/// </summary>
		private void MenuViewType_Normal_Click(object sender, EventArgs e)
		{
			_viewItemManager.CameraView = "Normal";
			_dewarp.SetViewMode(_viewItemManager.CameraView);
			
			_viewItemManager.CameraViewCheckBox = false;
			_dewarp.SetOverviewMode(_viewItemManager.CameraViewCheckBox);

			SetCheckMenueViewType();
		}
		private void MenuViewType_NormalOverview_Click(object sender, EventArgs e)
		{
			_viewItemManager.CameraView = "Normal";
			_dewarp.SetViewMode(_viewItemManager.CameraView);

			_viewItemManager.CameraViewCheckBox = true;
			_dewarp.SetOverviewMode(_viewItemManager.CameraViewCheckBox);

			SetCheckMenueViewType();
		}
		/// <summary>
		/// Quad and Panorama leave CameraViewCheckBox as it is; SetCheckMenueViewType ignores it
		/// for these views.
		/// </summary>
		private void MenuViewType_Quad_Click(object sender, EventArgs e)
		{
			_viewItemManager.CameraView = "Quad";
			_dewarp.SetViewMode(_viewItemManager.CameraView);

			SetCheckMenueViewType();
		}
		private void MenuViewType_Panorama_Click(object sender, EventArgs e)
		{
			_viewItemManager.CameraView = "Panorama";
			_dewarp.SetViewMode(_viewItemManager.CameraView);

			SetCheckMenueViewType();
		}
		private void MenuMountPosition_Click(object sender, EventArgs e)
		{
			ShowSelectMountDialog(false);
		}

		/// <summary>
		/// Adds Location.X of the control and each ancestor up to the first Form, then that form's
		/// DesktopLocation.X; e.g. 10 inside a panel at 20 in a form at 300 gives 330. It needs a
		/// Form ancestor to end the loop.
		/// </summary>
		private int GetTopBorderPosition(Control control)
		{
			int x = control.Location.X;
			Control parent = control.Parent;
			while (!(parent is System.Windows.Forms.Form))
			{
				x += parent.Location.X;
				parent = parent.Parent;
			}

			x += FindForm().DesktopLocation.X;
			return x;
		}

		/// <summary>
		/// The timer stops first so no tick rebuilds the renderer, and the position is read while
		/// the renderer still exists; then the loops are flagged to stop and sessions, receivers
		/// and the joystick are released.
		/// </summary>
		public override void Close()
		{
			timer.Stop();
			SaveDewarpPosition();
			// The fetch thread sees _stop on its next pass and closes its playback source itself.
			_stop = true;
			_stopLive = true;
			_stopPlayback = true;

			CloseLiveSession();
			ClosePlaybackSession();
			RemoveApplicationEventListeners();
			foreach (object o in _messageRegistrationObjects)
			{
				EnvironmentManager.Instance.UnRegisterReceiver(o);
			}
			_messageRegistrationObjects.Clear();

			AxisJoystick.JoystickStop();
			AxisJoystick.JoystickMove -= OnJoystickMove;

			// Guards against a zero-sized picture box, since Bitmap throws for a zero width or
			// height.
			if (pictureBox.Size.Width != 0 && pictureBox.Size.Height != 0)
				pictureBox.Image = new Bitmap(_blackImage, pictureBox.Size);
		}

		/// <summary>
		/// Ensures CreateAMV runs once, either in Init or on the first timer tick after a camera is
		/// chosen.
		/// </summary>
		private bool isAMVCreated = false;

		/// <summary>
		/// Setup runs only with a camera and once the resize stopwatch exceeds 500 ms; for a
		/// picture box of 801×600 the output becomes 802×600.
		/// </summary>
		void timer_Tick(object sender, EventArgs e)
		{
			if (_viewItemManager.SelectedCamera != null && myTimeSinceLastResize.ElapsedMilliseconds > 500)
			{
				if (!isAMVCreated)
				{
					_dewarp.CreateAMV();
					isAMVCreated = true;
				}

				_newWidth = make_even(pictureBox.Width);
				_newHeight = make_even(pictureBox.Height);

				if (!isAMVRunning)
				{
					int theInputWidth = 0;
					int theInputHeight = 0;

					// Failures reading the resolution or rebuilding are swallowed so the session
					// for the current mode still opens below.
					try
					{
						GetResolution(out theInputWidth, out theInputHeight);
						UpdateRendering(theInputWidth, theInputHeight, _newWidth, _newHeight);
					}
					catch (Exception)
					{
					}

					// ModeHandler closes any open session and opens one for the window's current
					// mode; the property-changed call then refreshes the title label.
					ModeHandler(WindowInformation.Mode);
					ViewItemManagerPropertyChangedEvent(null, null);
				}
				// Reset also stops the stopwatch, so ElapsedMilliseconds stays 0 until the next
				// picture-box resize restarts it; the setup block runs once per settled resize.
				myTimeSinceLastResize.Reset();
			}
			// Called on every tick, whether or not setup ran.
			_dewarp.DewarpControl();
		}


		/// <summary>
		/// Only stores the time; the fetch thread turns it into a fetch on its next 10 ms pass.
		/// </summary>
		private object PlaybackTimeChangedHandler(Message message, FQID dest, FQID sender)
		{
			DateTime time = (DateTime)message.Data;
			_nextToFetchTime = time;

			return null;
		}

		/// <summary>
		/// Step commands become _nextCommand for the fetch thread, play commands only change _mode,
		/// and unknown command strings are ignored.
		/// </summary>
		private object PlaybackCommandHandler(Message message, FQID dest, FQID sender)
		{
			PlaybackCommandData data = message.Data as PlaybackCommandData;
			if (data != null)
			{
				switch (data.Command)
				{
					case "Begin":
						_nextCommand = MyPlayCommand.Start;
						break;
					case "End":
						_nextCommand = MyPlayCommand.End;
						break;
					case "Previous":
						_nextCommand = MyPlayCommand.PrevFrame;
						break;
					case "Next":
						_nextCommand = MyPlayCommand.NextFrame;
						break;
					case "PreviousSequence":
						_nextCommand = MyPlayCommand.PrevSequence;
						break;
					case "NextSequence":
						_nextCommand = MyPlayCommand.NextSequence;
						break;
					case "PlayForward":
					case "Play":
						_mode = "Forward";
						break;
					case "PlayReverse":
						_mode = "Reverse";
						break;
					case "PlayStop":
						_mode = "Stop";

						break;
				}
			}

			return null;
		}

		/// <summary>
		/// Every mode change closes the current session and opens one for the new mode.
		/// </summary>
		private object ApplicationModeChangedMessage(Message message, FQID destination, FQID sender)
		{
			ModeHandler((Mode)message.Data);

			return null;
		}

		/// <summary>
		/// Another camera was selected elsewhere (OnClick broadcasts this message), so this item
		/// stops taking joystick input; all three values must be non-null.
		/// </summary>
		private object SelectedCameraChangedIndication(Message message, FQID destination, FQID sender)
		{
			if (message != null && message.RelatedFQID != null && _selectedItem != null &&
				_selectedItem.FQID.ObjectId != message.RelatedFQID.ObjectId)
			{
				hasFocus = false;
			}

			return null;
		}

		/// <summary>
		/// Reassigning Selected reruns its setter, which recolours the title bar from the new
		/// theme.
		/// </summary>
		private object ThemeChangedIndicationHandler(Message message, FQID destination, FQID source)
		{
			Selected = Selected;
			return null;
		}

		/// <summary>
		/// Closes whichever sessions exist, resets _mode to Stop, then opens a live or playback
		/// session; ClientSetup and any other mode leave both closed.
		/// </summary>
		private void ModeHandler(Mode newMode)
		{
			if (_bitmapVideoSource != null)
			{
				ClosePlaybackSession();
			}
			if (_bitmapLiveSource != null)
			{
				CloseLiveSession();
			}
			_mode = "Stop";
			switch (newMode)
			{
				case Mode.ClientSetup:
					break;
				case Mode.ClientLive:
					OpenLiveSession();
					break;
				case Mode.ClientPlayback:
					_mode = "Stop";
					OpenPlaybackSession();
					break;
			}
		}



		/// <summary>
		/// Builds the new source in the hand-off slot under the lock; the fetch thread swaps it in
		/// and re-Inits it. Playback resumes at the last shown frame, or at the current UTC time
		/// when none was shown.
		/// </summary>
		private void OpenPlaybackSession()
		{
			if (_viewItemManager.SelectedCamera != null)
			{
				_selectedItem = Configuration.Instance.GetItem(_viewItemManager.SelectedCamera.FQID);
				if (_selectedItem != null)
				{
					labelName.Text = _selectedItem.Name;
					lock (_bitmapVideoSourceNextLock)
					{
						_bitmapVideoSourceNext = new BitmapVideoSource(_selectedItem);
						_bitmapVideoSourceNext.Init(pictureBox.Width, pictureBox.Height, BitmapFormat.Bitmap);
						// The fetch thread re-Inits the source with these Width and Height values
						// when it takes it over.
						_bitmapVideoSourceNext.Width = 0;
						_bitmapVideoSourceNext.Height = 0;
						_bitmapVideoSourceNext.SetKeepAspectRatio(true, true);
					}
					if (_currentShownTime != DateTime.MinValue)
					{
						_nextToFetchTime = _currentShownTime;
					}
					else
					{
						_nextToFetchTime = DateTime.UtcNow;
					}
					// Cleared only after the slot is filled, so the fetch loop stops closing
					// sources and picks this one up.
					_stopPlayback = false;
				}
			}
		}

		/// <summary>
		/// Does not close the source itself; the flag makes the fetch thread close it. Stops the
		/// renderer only if it was running, then blanks the picture.
		/// </summary>
		private void ClosePlaybackSession()
		{
			_stopPlayback = true;

			if (isAMVRunning)
			{
				try
				{
					_dewarp.StopAMV();
				}
				catch (Exception)
				{
				}
				isAMVRunning = false;
			}

			if (pictureBox.Height != 0 && pictureBox.Width != 0)
				pictureBox.Image = new Bitmap(_blackImage, pictureBox.Size);
		}

		/// <summary>
		/// Base time for live sample timestamps; reset on open and on each renderer rebuild so the
		/// first frame afterwards starts the count again.
		/// </summary>
		private DateTime myFirstReceiveTimeUTCNow = DateTime.MinValue;
		/// <summary>
		/// Width and Height 0 are set before Init; LiveModeStart begins delivery, after which
		/// frames arrive through BitmapLiveSourceLiveContentEvent.
		/// </summary>
		private void OpenLiveSession()
		{
			myFirstReceiveTimeUTCNow = DateTime.MinValue;
			if (_viewItemManager.SelectedCamera != null)
			{
				_selectedItem = Configuration.Instance.GetItem(_viewItemManager.SelectedCamera.FQID);
				if (_selectedItem != null)
				{
					_bitmapLiveSource = new BitmapLiveSource(_selectedItem, BitmapFormat.Bitmap);
					_bitmapLiveSource.LiveContentEvent += BitmapLiveSourceLiveContentEvent;
					_bitmapLiveSource.Width = 0;
					_bitmapLiveSource.Height = 0;
					_bitmapLiveSource.SetKeepAspectRatio(true, true);
					_bitmapLiveSource.Init();
					_bitmapLiveSource.LiveModeStart = true;
					_bitmapLiveSource.SingleFrameQueue = true;
					_stopLive = false;
				}
			}
		}

		/// <summary>
		/// Stops the renderer unconditionally with errors ignored, and detaches the event handler
		/// before closing the source so no further frames reach it.
		/// </summary>
		private void CloseLiveSession()
		{
			_stopLive = true;

			try
			{
				_dewarp.StopAMV();
			}
			catch (Exception)
			{
			}
			isAMVRunning = false;

			if (_bitmapLiveSource != null)
			{
				_bitmapLiveSource.LiveContentEvent -= BitmapLiveSourceLiveContentEvent;
				_bitmapLiveSource.LiveModeStart = false;
				_bitmapLiveSource.Close();
				_bitmapLiveSource = null;
			}

			if (pictureBox.Height != 0 && pictureBox.Width != 0)
				pictureBox.Image = new Bitmap(_blackImage, pictureBox.Size);
		}

		/// <summary>
		/// Each 10 ms pass does housekeeping (close on stop, swap in a new source, apply a resize),
		/// backs off 3 s after an error, runs a pending step command, fetches a frame at a
		/// requested time, and re-renders the shown frame when playback switches to Stop.
		/// </summary>
		private void BitmapFetchThread()
		{
			bool inError = false;

			try
			{
				while (!_stop)
				{
					try
					{
						{
							// The loop keeps running after a stop; it just idles with no source,
							// no command and no target time.
							if (_stopPlayback)
							{
								if (_bitmapVideoSource != null)
									_bitmapVideoSource.Close();
								_bitmapVideoSource = null;
								_nextCommand = MyPlayCommand.None;
								_nextToFetchTime = DateTime.MinValue;
							}
							// Taken under the same lock OpenPlaybackSession fills the slot with,
							// then re-initialised outside it; a successful swap is the only place
							// the error state is cleared.
							if (_bitmapVideoSourceNext != null)
							{
								lock (_bitmapVideoSourceNextLock)
								{
									if (_bitmapVideoSource != null)
										_bitmapVideoSource.Close();
									_bitmapVideoSource = _bitmapVideoSourceNext;
									_bitmapVideoSourceNext = null;
								}
								_bitmapVideoSource.Init(_bitmapVideoSource.Width, _bitmapVideoSource.Height, BitmapFormat.Bitmap);
								ShowError("");
								inError = false;
							}
							// Applies the size computed by timer_Tick after a picture-box resize.
							if (_bitmapVideoSource != null && _setResolution)
							{
								_bitmapVideoSource.Width = _newWidth;
								_bitmapVideoSource.Height = _newHeight;
								_bitmapVideoSource.SetWidthHeight();
								_setResolution = false;
							}
						}
					}
					catch (Exception ex)
					{
						// ShowSourceError moves the failing source back into the hand-off slot, so
						// the next pass after the back-off re-initialises it.
						ShowSourceError(ex);
						inError = true;
						_nextCommand = MyPlayCommand.None;
						_nextToFetchTime = DateTime.MinValue;
					}

					// While inError every pass sleeps 3 s and skips fetching; it clears only when
					// a source is swapped in.
					if (inError)
					{
						Thread.Sleep(3000);
						continue;
					}

					// Commands run only for the selected item with a source and no render in
					// progress; otherwise the command stays pending until these hold or the
					// Selected setter clears it.
					if (Selected && _nextCommand != MyPlayCommand.None && _bitmapVideoSource != null && !_requestInProgress)
					{
						try
						{
							BitmapData bitmapData = null;
							switch (_nextCommand)
							{
								case MyPlayCommand.Start:
									bitmapData = _bitmapVideoSource.GetBegin();
									break;
								case MyPlayCommand.End:
									bitmapData = _bitmapVideoSource.GetEnd();
									break;
								case MyPlayCommand.PrevSequence:
									bitmapData = _bitmapVideoSource.GetPreviousSequence();
									break;
								case MyPlayCommand.NextSequence:
									bitmapData = _bitmapVideoSource.GetNextSequence();
									break;
								case MyPlayCommand.PrevFrame:
									bitmapData = _bitmapVideoSource.GetPrevious();
									break;
								case MyPlayCommand.NextFrame:
									bitmapData = _bitmapVideoSource.GetNext() as BitmapData;
									break;
							}
							if (bitmapData != null)
							{
								ShowBitmap(bitmapData);
								// Posts a Goto with the frame's time so the playback controller's
								// time follows the step.
								EnvironmentManager.Instance.PostMessage(new Message("SmartClient.PlaybackCommand", new PlaybackCommandData { Command = "Goto", DateTime = bitmapData.DateTime }));
								bitmapData.Dispose();
							}
						}
						catch (Exception ex)
						{
							ShowSourceError(ex);
							inError = true;
							// The command stays pending and runs again once the source has been
							// re-created.
							continue;
						}
						_nextCommand = MyPlayCommand.None;
					}
					// Nothing is fetched when the target equals the shown time, unless a redisplay
					// is forced.
					if (_nextToFetchTime != DateTime.MinValue)
					{
						if (_nextToFetchTime != _currentShownTime || _redisplay)
						{
							if (_bitmapVideoSource != null && !_requestInProgress)
							{
								DateTime dt = _nextToFetchTime;
								// Local times are converted to UTC; Utc and Unspecified values are
								// used as they are.
								DateTime fetch = dt.Kind == DateTimeKind.Local ? dt.ToUniversalTime() : dt;
								// A target strictly between the shown frame's previous and next
								// times would return the same frame; e.g. previous .000 s, next
								// .040 s, target .020 s skips the fetch.
								bool currentOk = _currentTimeInformation != null && _currentTimeInformation.NextTime > fetch && _currentTimeInformation.PreviousTime < fetch;
								// The target is consumed here; ShowBitmap sets it to the fetched
								// frame's time, which then equals _currentShownTime and stops
								// refetching.
								_nextToFetchTime = DateTime.MinValue;
								if (!currentOk || _redisplay)
								{
									try
									{
										if (_mode == "Stop")
											_bitmapVideoSource.GoTo(fetch, "Reverse");

										BitmapData bitmapData = _bitmapVideoSource.GetAtOrBefore(fetch) as BitmapData;
										// Without a previous frame the previous time is set to 10
										// ms before the target when that lies before the frame,
										// else to the frame time; frame at .500 s with target .505
										// s gives .495 s, target 1.000 s gives .500 s.
										if (bitmapData != null && !bitmapData.IsPreviousAvailable)
										{
											if (fetch - TimeSpan.FromMilliseconds(10) < bitmapData.DateTime)
											{
												bitmapData.PreviousDateTime = fetch - TimeSpan.FromMilliseconds(10);
											}
											else
											{
												bitmapData.PreviousDateTime = bitmapData.DateTime;
											}
										}
										if (bitmapData != null)
										{
											ShowBitmap(bitmapData);
											bitmapData.Dispose();
										}
									}
									catch (Exception ex)
									{
										ShowSourceError(ex);
										inError = true;
									}
								}
							}
						}
					}
					// On the switch to Stop the shown frame is rendered again with _redisplay set,
					// so ShowBitmap2 pushes its extra frame and the still image updates.
					if (_mode == "Stop" && myPreviousPlaybackMode != "Stop")
					{
						if (_bitmapVideoSource != null)
						{
							try
							{
								if (_currentShownTime != DateTime.MinValue)
								{
									BitmapData data = _bitmapVideoSource.GetAtOrBefore(_currentShownTime.ToUniversalTime()) as BitmapData;
									if (data != null && !data.IsPreviousAvailable)
									{
										data.PreviousDateTime = data.DateTime;
									}
									if (data != null)
									{
										_redisplay = true;
										ShowBitmap(data);

										data.Dispose();
									}
								}
							}
							catch (Exception ex)
							{
								ShowSourceError(ex);
								inError = true;
							}
						}
					}

					// Paces the loop at about 100 passes per second when idle.
					Thread.Sleep(10);
				}
			}
			catch (Exception ex)
			{
				// Ends the loop; the cleanup below still runs.
				EnvironmentManager.Instance.ExceptionHandler("BitmapFetchThread", ex);
			}

			// The fetch thread owns the playback source, so it closes it here on exit.
			if (_bitmapVideoSource != null)
			{
				_bitmapVideoSource.Close();
				_bitmapVideoSource = null;
			}
			_fetchThread = null;
			_renderThread = null;
		}

		// After an error, the error is written on the picture and the current source is moved back to
		// the "next" slot. After the 3 s back-off, the fetch loop re-initialises it on its next pass.
		private void ShowSourceError(Exception ex)
		{
			if (ex is CommunicationMIPException)
				ShowError("Connection lost to server ...");
			else
				ShowError(ex.Message);
			_bitmapVideoSourceNext = _bitmapVideoSource;
			_bitmapVideoSource = null;
		}

		/// <summary>
		/// Called from the fetch thread, so it re-posts itself asynchronously to the UI thread; the
		/// text is drawn at (20, 100) on black and an empty string just blanks the picture.
		/// </summary>
		private void ShowError(string errorText)
		{
			if (InvokeRequired)
			{
				BeginInvoke(new ShowErrorDelegate(ShowError), new object[] { errorText });
				return;
			}
			Bitmap bitmap = new Bitmap(pictureBox.Width, pictureBox.Height);
			Graphics g = Graphics.FromImage(bitmap);
			g.FillRectangle(Brushes.Black, 0, 0, bitmap.Width, bitmap.Height);
			g.DrawString(errorText, new Font(FontFamily.GenericMonospace, 12), Brushes.White, new PointF(20, 100));
			g.Dispose();
			pictureBox.Image = new Bitmap(bitmap, pictureBox.Size);
			bitmap.Dispose();
		}

		/// <summary>
		/// A frame whose time lies inside the current interval is not rendered again; only the
		/// existing time information is re-sent when selected. Otherwise the interval is replaced,
		/// announced and the frame rendered.
		/// </summary>
		private void ShowBitmap(BitmapData bitmapData)
		{
			if (!_redisplay && _currentTimeInformation != null && _currentTimeInformation.PreviousTime < bitmapData.DateTime && _currentTimeInformation.NextTime > bitmapData.DateTime)
			{
				if (Selected)
				{
					EnvironmentManager.Instance.SendMessage(new Message("SmartClient.PlaybackDeviceInformation", _currentTimeInformation), null, _viewItemManager.FQID);
				}
				return;
			}
			// Makes the next-to-fetch time equal the time ShowBitmap2 will record, so the fetch
			// loop does not request this frame again.
			_nextToFetchTime = bitmapData.DateTime;

			// Requires _selectedItem, which OpenPlaybackSession sets before any source exists.
			_currentTimeInformation = new PlaybackTimeInformationData { Item = _selectedItem.FQID, CurrentTime = bitmapData.DateTime, NextTime = bitmapData.NextDateTime, PreviousTime = bitmapData.PreviousDateTime };
			if (Selected)
			{
				EnvironmentManager.Instance.SendMessage(new Message("SmartClient.PlaybackDeviceInformation", _currentTimeInformation), null, _viewItemManager.FQID);
			}

			// _requestInProgress is set here and cleared once ShowBitmap2 returns or throws, so the
			// fetch loop does not start another request while this frame is being rendered.
			_requestInProgress = true;
			try
			{
				ShowBitmap2(bitmapData);
			}
			finally
			{
				_requestInProgress = false;
			}
		}

		/// <summary>
		/// Does a full rebuild when the renderer is not running or the input or output size
		/// changed: keep the view position, stop, recompute frame time, InitDewarp, InitAMV,
		/// StartAMV. Output size is recorded only in the second block, so any output change runs
		/// both.
		/// </summary>
		private void UpdateRendering(int theInputWidth, int theInputHeight, int theOutputWidth, int theOutputHeight)
		{
			if (!isAMVRunning ||
				myPreviousInputWidth != theInputWidth ||
				myPreviousInputHeight != theInputHeight ||
				myPreviousOutputHeight != theOutputHeight ||
				theOutputWidth != myPreviousOutputWidth)
			{
				string position = "";

				if (isAMVRunning)
				{
					try
					{
						// The position is read before stopping so the view survives the rebuild;
						// if that fails the saved Position is used.
						position = _dewarp.GetPosition();
					}
					catch (Exception)
					{
						position = _viewItemManager.Position;
					}

					try
					{
						_dewarp.StopAMV();
					}
					catch (Exception)
					{
					}
				}
				else
				{
					position = _viewItemManager.Position;
				}

				double fps = GetFps();

				if (fps > 0)
				{
					// Example: 25 fps gives 400,000 ticks per frame.
					myAvgTimePerFrame = (long)(TimeSpan.TicksPerSecond / fps);
					// Selects 50 only for rates dividing 50 but not 60: 25 fps gives 0 and 10, so
					// it applies; 10 fps divides both and 30 fps gives 20, so neither does.
					if (50 % fps == 0 && 60 % fps != 0)
						_dewarp.SetOutputFramerate(50);
				}
				_dewarp.InitDewarp(theInputWidth, theInputHeight, theOutputWidth, theOutputHeight, _viewItemManager.CameraMount, _viewItemManager.CameraView, _viewItemManager.CameraViewCheckBox, position);
				myPreviousInputWidth = theInputWidth;
				myPreviousInputHeight = theInputHeight;

				// Restarts the live timestamp base, since the rebuilt renderer starts a new
				// stream.
				myFirstReceiveTimeUTCNow = DateTime.MinValue;
				InitAMV(theInputWidth, theInputHeight);
				_dewarp.StartAMV();
				_dewarp.SetVideoPosition(theOutputWidth, theOutputHeight);
			}
			if (myPreviousOutputWidth != theOutputWidth || myPreviousOutputHeight != theOutputHeight)
			{
				_dewarp.SetVideoPosition(theOutputWidth, theOutputHeight);
				myPreviousOutputWidth = theOutputWidth;
				myPreviousOutputHeight = theOutputHeight;
				_dewarp.SetVideoPosition(theOutputWidth, theOutputHeight);
			}
		}

		/// <summary>
		/// Serialises every UpdateRendering and render call between the playback fetch path and the
		/// live event path.
		/// </summary>
		private IntPtr newPlane0 = IntPtr.Zero;
		private object myLock = new object();
		Stopwatch sw = new Stopwatch();
		bool isNewSegment = false;
		/// <summary>
		/// Debounce for resizes, started by OnResizePictureBox and read and reset by timer_Tick.
		/// </summary>
		Stopwatch myTimeSinceLastResize = new Stopwatch();
		/// <summary>
		/// Ticks of the last rendered playback frame, used to detect time jumps; 0 until the first
		/// render.
		/// </summary>
		long myPreviousRenderTime = 0;
		int myPreviousInputWidth = 0;
		int myPreviousInputHeight = 0;
		int myPreviousOutputWidth = 0;
		int myPreviousOutputHeight = 0;
		/// <summary>
		/// "" until the first playback render, which makes ShowBitmap2 push its extra frame on
		/// start-up.
		/// </summary>
		string myPreviousPlaybackMode = "";
		List<object> _messageRegistrationObjects = new List<object>();

		/// <summary>
		/// Renders only a new frame time or a forced redisplay, and only once the output size is
		/// known; the shown time is recorded either way.
		/// </summary>
		private void ShowBitmap2(BitmapData bitmapData)
		{
			if (bitmapData.DateTime != _currentShownTime || _redisplay)
			{
				_redisplay = false;
				if (_newWidth != 0 && _newHeight != 0)
				{
					lock (myLock)
					{

						// Plane 0 sizes describe the frame; the byte count passed on is stride ×
						// height, e.g. 7,680 × 1,080 = 8,294,400.
						int theInputWidth = bitmapData.GetPlaneWidth(0);
						int theInputHeight = bitmapData.GetPlaneHeight(0);
						int theInputStride0 = bitmapData.GetPlaneStride(0);

						int theOutputWidth = make_even(_newWidth);
						int theOutputHeight = make_even(_newHeight);

						UpdateRendering(theInputWidth, theInputHeight, theOutputWidth, theOutputHeight);

						//Check if new segment
						if ((_mode != "Stop" && myPreviousPlaybackMode == "Stop") || isAMVRestartRequired)
						{
							// Restarts when playing starts from Stop, or after an extra frame was
							// pushed a day ahead, so the renderer does not wait for that future
							// timestamp.
							_dewarp.StopAMV();
							_dewarp.StartAMV();
							isAMVRestartRequired = false;
						}
						// A forward jump of more than ten frames starts a new segment; at 25 fps
						// that is 10 × 400,000 = 4,000,000 ticks, or 0.4 s. In Reverse a backward
						// jump of the same size counts too.
						if (myPreviousRenderTime > 0 && bitmapData.DateTime.Ticks > myPreviousRenderTime + 10 * myAvgTimePerFrame)
						{
							isNewSegment = true;
						}
						else if (myPreviousRenderTime > 0 && _mode == "Reverse" && bitmapData.DateTime.Ticks < myPreviousRenderTime - 10 * myAvgTimePerFrame)
						{
							isNewSegment = true;
						}
						else
						{
							isNewSegment = false;
						}
						myPreviousRenderTime = bitmapData.DateTime.Ticks;

						// Start and end times are the frame's DateTime ticks and one frame
						// duration later.
						_dewarp.RenderVideoSample(bitmapData.GetPlanePointer(0), theInputStride0 * theInputHeight, bitmapData.DateTime.Ticks, bitmapData.DateTime.Ticks + myAvgTimePerFrame, isNewSegment);

						//When starting up or when in playback stop mode push next frame to make sure the shown frame is updated
						if (myPreviousPlaybackMode == "" || _mode == "Stop" || _nextCommand == MyPlayCommand.NextFrame || _nextCommand == MyPlayCommand.PrevFrame)
						{
							// Pushes the same pixels stamped one day later so the renderer shows
							// the previous frame at once, then marks the restart needed before
							// normal timestamps resume.
							_dewarp.RenderVideoSample(bitmapData.GetPlanePointer(0), theInputStride0 * theInputHeight, bitmapData.DateTime.AddDays(1).Ticks, bitmapData.DateTime.AddDays(1).Ticks + myAvgTimePerFrame, false);
							isAMVRestartRequired = true;
						}

						myPreviousPlaybackMode = _mode;
					}
				}
			}
			// Updated even when rendering was skipped for a zero output size.
			_currentShownTime = bitmapData.DateTime;
		}

		/// <summary>
		/// Rounds odd values up by one, e.g. 801 gives 802; even values are returned unchanged.
		/// </summary>
		private int make_even(int number)
		{
			if (number % 2 != 0)
				number++;

			return number;
		}


		/// <summary>
		/// Returns "" for server type "XPE" or with no camera; otherwise it finds the camera's
		/// hardware id in its parent path and reads the "Model name" property of the first
		/// driver-settings child.
		/// </summary>
		private string GetCameraModel()
		{
			string model = "";

			if (EnvironmentManager.Instance.MasterSite.ServerId.ServerType == "XPE")
				return model;

			if (client == null)
			{
				client = new ConfigApiClient();
				client.ServerAddress = _viewItemManager.FQID.ServerId.ServerHostname;
				client.Serverport = _viewItemManager.FQID.ServerId.Serverport;
				client.Initialize();
			}

			if (_viewItemManager.SelectedCamera != null)
			{
				char[] chars = new char[] { '[', ']' };
				// Splitting on brackets puts the text inside the first pair at index 1;
				// "Hardware[abc]" gives "Hardware", "abc", "".
				string[] hardwarePath = client.GetItem(string.Format("Camera[{0}]", _viewItemManager.SelectedCamera.FQID.ObjectId.ToString())).ParentPath.Split(chars);

				var HardwareItem = client.GetItem(string.Format("Hardware[{0}]", hardwarePath[1]));
				var HardwareDriverSettings = client.GetItem(string.Format("HardwareDriverSettings[{0}]", hardwarePath[1]));
				var resultData = HardwareDriverSettings.Children[0];
				Property[] properties = resultData.Properties;
				foreach (Property prop in properties)
				{
					if (prop.DisplayName == "Model name")
					{
						model = prop.Value;
						break;
					}
				}
			}

			return model;
		}

		/// <summary>
		/// Reads the "Resolution" property of the camera's third driver-settings child; "1920x1080"
		/// splits on x or X into 1920 and 1080. Values without an x are skipped, and with no match
		/// or server type "XPE" both outputs are 0.
		/// </summary>
		private void GetResolution(out int x, out int y)
		{
			double resolutionX = 0.0F;
			double resolutionY = 0.0F;

			if (EnvironmentManager.Instance.MasterSite.ServerId.ServerType == "XPE")
			{
				x = (int)resolutionX;
				y = (int)resolutionY;
				return;
			}

			if (client == null)
			{
				client = new ConfigApiClient();
				client.ServerAddress = _viewItemManager.FQID.ServerId.ServerHostname;
				client.Serverport = _viewItemManager.FQID.ServerId.Serverport;
				client.Initialize();
			}

			var resultData = client.GetItem(string.Format("DeviceDriverSettings[{0}]", _viewItemManager.SelectedCamera.FQID.ObjectId.ToString())).Children[2];
			Property[] properties = resultData.Properties;
			foreach (Property prop in properties)
			{
				if (prop.DisplayName == "Resolution")
				{
					Trace.WriteLine("Resolution=" + prop.Value);
					if (prop.Value.Length > 0 && prop.Value.ToLower().Contains("x"))
					{
						char[] chars = new char[] { 'x', 'X' };
						string[] resolution = prop.Value.Split(chars);

						// Invariant culture with decimal points allowed, so "1920.0" parses the
						// same on every system locale.
						resolutionX = Double.Parse(resolution[0], NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo);
						resolutionY = Double.Parse(resolution[1], NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo);
						break;
					}
				}
			}

			x = (int)resolutionX;
			y = (int)resolutionY;
		}

		/// <summary>
		/// Returns 30 for server type "XPE" or when no "Frames per second" property exists,
		/// otherwise the parsed value from the same settings child GetResolution reads.
		/// </summary>
		private double GetFps()
		{
			double fpsValue = 30;

			if (EnvironmentManager.Instance.MasterSite.ServerId.ServerType == "XPE")
				return fpsValue;

			if (client == null)
			{
				client = new ConfigApiClient();
				client.ServerAddress = _viewItemManager.FQID.ServerId.ServerHostname;
				client.Serverport = _viewItemManager.FQID.ServerId.Serverport;
				client.Initialize();
			}

			var resultData = client.GetItem(string.Format("DeviceDriverSettings[{0}]", _viewItemManager.SelectedCamera.FQID.ObjectId.ToString())).Children[2];
			Property[] properties = resultData.Properties;
			foreach (Property prop in properties)
			{
				if (prop.DisplayName == "Frames per second")
				{
					fpsValue = Double.Parse(prop.Value, NumberStyles.AllowDecimalPoint, NumberFormatInfo.InvariantInfo);
					break;
				}
			}

			return fpsValue;
		}

		/// <summary>
		/// Serialises a media-type description into one buffer: a GUID and two bytes, video major
		/// type, RGB32 subtype, three integers ending in the frame size, the VideoInfo2 format
		/// type, the header length and the header bytes. Fixed fields take 82 bytes before the
		/// header.
		/// </summary>
		private void InitAMV(int theInputWidth, int theInputHeight)
		{
			VideoInfoHeader2 vih = GetVideoInfoHeader2(theInputWidth, theInputHeight);

			int vih2Size = Marshal.SizeOf(vih);

			// The full RGB32 frame size in bytes, width × height × 4.
			// For 1920×1080 that is 8,294,400.
			var theSampleSize = theInputWidth * theInputHeight * 4;

			using (MemoryStream ms = new MemoryStream())
			{
				BinaryWriter bw = new BinaryWriter(ms);
				Guid guid = new Guid(3469643, 17740, 16398, 160, 117, 216, 186, 94, 20, 146, 200);
				bw.Write(guid.ToByteArray());
				bw.Write((byte)1);
				bw.Write((byte)1);

				Guid mediatype = MediaType.Video;
				bw.Write(mediatype.ToByteArray());
				Guid subtype = MediaSubType.RGB32;
				bw.Write(subtype.ToByteArray());
				bw.Write((Int32)1);
				bw.Write((Int32)0);
				bw.Write((UInt32)theSampleSize);
				Guid formattype = FormatType.VideoInfo2;
				bw.Write(formattype.ToByteArray());

				bw.Write((Int32)vih2Size);

				byte[] vih2Data = new byte[vih2Size];
				// The header is marshalled to unmanaged memory and copied back into a byte array
				// to obtain its native layout; that memory is freed right away.
				IntPtr vih2 = Marshal.AllocHGlobal(vih2Size);
				Marshal.StructureToPtr(vih, vih2, true);
				Marshal.Copy(vih2, vih2Data, 0, vih2Size);
				Marshal.FreeHGlobal(vih2);
				bw.Write(vih2Data, 0, vih2Data.Length);

				IntPtr mediaTypePtr = Marshal.AllocHGlobal((int)ms.Length);
				Marshal.Copy(ms.ToArray(), 0, mediaTypePtr, (int)ms.Length);

				// Set before the native call, so UpdateRendering treats the renderer as running
				// and starts it next.
				isAMVRunning = true;

				_dewarp.InitAMV(myWindow, mediaTypePtr, (int)ms.Length);
				// The buffer is freed as soon as InitAMV returns, so it is only valid during that
				// call.
				Marshal.FreeHGlobal(mediaTypePtr);
			}
		}

		/// <summary>
		/// Describes uncompressed 32-bit frames of the input size; image size is width × height × 4
		/// and the aspect ratio is the raw size, e.g. 1920:1080. It makes its own GetFps query for
		/// the frame duration.
		/// </summary>
		private VideoInfoHeader2 GetVideoInfoHeader2(int theInputWidth, int theInputHeight)
		{
			VideoInfoHeader2 vih = new VideoInfoHeader2();
			vih.BmiHeader = new BitmapInfoHeader();
			vih.BmiHeader.Size = Marshal.SizeOf(vih.BmiHeader);
			vih.BmiHeader.BitCount = 32;
			vih.BmiHeader.Compression = 0;
			vih.BmiHeader.Width = theInputWidth;
			vih.BmiHeader.Height = theInputHeight;
			vih.BmiHeader.Planes = 1;
			vih.BmiHeader.ImageSize = theInputWidth * theInputHeight * 4;
			vih.PictAspectRatioX = theInputWidth;
			vih.PictAspectRatioY = theInputHeight;
			double fpsValue = GetFps();
			vih.AvgTimePerFrame = (long)(TimeSpan.TicksPerSecond / fpsValue);
			return vih;
		}

		/// <summary>
		/// Live frames take the same lock and UpdateRendering path as playback; the frame's content
		/// is disposed whether it is rendered or dropped.
		/// </summary>
		private void BitmapLiveSourceLiveContentEvent(object sender, EventArgs e)
		{
			Stopwatch stopwatch = Stopwatch.StartNew();

			try
			{
				LiveContentEventArgs liveContentEventArgs = e as LiveContentEventArgs;
				if (liveContentEventArgs != null)
				{
					if (liveContentEventArgs.LiveContent != null)
					{
						LiveSourceBitmapContent liveSourceBitmapContent = liveContentEventArgs.LiveContent as LiveSourceBitmapContent;

						if (liveSourceBitmapContent != null)
						{
							// Frames are rendered only while live is running and the output size
							// is nonzero.
							if (!_stopLive && _newWidth != 0 && _newHeight != 0)
							{
								lock (myLock)
								{
									int theInputWidth = liveSourceBitmapContent.GetPlaneWidth(0);
									int theInputHeight = liveSourceBitmapContent.GetPlaneHeight(0);
									int theInputStride0 = liveSourceBitmapContent.GetPlaneStride(0);

									int theOutputWidth = make_even(_newWidth);
									int theOutputHeight = make_even(_newHeight);

									UpdateRendering(theInputWidth, theInputHeight, theOutputWidth, theOutputHeight);

									if (myFirstReceiveTimeUTCNow == DateTime.MinValue)
										myFirstReceiveTimeUTCNow = DateTime.UtcNow;

									// Timestamps count from the first frame after a (re)start; a
									// frame whose BeginTime is 0.3 s after that base gets
									// 3,000,000 ticks.
									_dewarp.RenderVideoSampleLive(liveSourceBitmapContent.GetPlanePointer(0), theInputStride0 * theInputHeight, (liveSourceBitmapContent.BeginTime - myFirstReceiveTimeUTCNow).Ticks, (liveSourceBitmapContent.BeginTime - myFirstReceiveTimeUTCNow).Ticks + myAvgTimePerFrame);
								}
							}

							liveSourceBitmapContent.Dispose();
						}
					}
					else if (liveContentEventArgs.Exception != null)
					{
						// An error is drawn as text on a 320×240 black image that is then scaled
						// to the picture box.
						Bitmap errorBitmap = new Bitmap(320, 240);
						Graphics errorGraphics = Graphics.FromImage(errorBitmap);
						errorGraphics.FillRectangle(Brushes.Black, 0, 0, errorBitmap.Width, errorBitmap.Height);
						if (liveContentEventArgs.Exception is CommunicationMIPException)
							errorGraphics.DrawString("Connection lost to server ...", new Font(FontFamily.GenericMonospace, 12), Brushes.White, new PointF(20, 100));
						else
							errorGraphics.DrawString(liveContentEventArgs.Exception.Message, new Font(FontFamily.GenericMonospace, 12), Brushes.White, new PointF(20, 100));
						errorGraphics.Dispose();
						pictureBox.Image = new Bitmap(errorBitmap, pictureBox.Size);
						errorBitmap.Dispose();
					}
				}
			}
			catch (Exception ex)
			{
				// Any failure in the handler is reported through the environment's exception
				// dialog.
				EnvironmentManager.Instance.ExceptionDialog("BitmapLiveSourceLiveContentEvent", ex);
			}
		}

		/// <summary>
		/// In Stop mode the shown frame is requested again with redisplay forced, so the fetch loop
		/// renders it at the new size.
		/// </summary>
		private void OnResize(object sender, EventArgs e)
		{
			if (_mode == "Stop")
			{
				_nextToFetchTime = _currentShownTime;
				_redisplay = true;
			}
		}

		/// <summary>
		/// Prints fixed placeholder text.
		/// </summary>
		public override void Print()
		{
			Print("Name of this item", "Some extra information");
		}

		private void ViewItemUserControlMouseClick(object sender, MouseEventArgs e)
		{
		}

		/// <summary>
		/// Updates the title label; if the open session already shows this camera nothing else
		/// happens, otherwise the session is reopened. timer_Tick also calls it with null
		/// arguments.
		/// </summary>
		private void ViewItemManagerPropertyChangedEvent(object sender, EventArgs e)
		{
			if (_viewItemManager.SelectedCamera != null)
			{
				labelName.Text = _viewItemManager.SelectedCamera.Name;

				if ((_selectedItem != null) && (_selectedItem.FQID.EqualGuids(_viewItemManager.SelectedCamera.FQID)))
				{
					return;
				}
			}
			ModeHandler(WindowInformation.Mode);
		}

		/// <summary>
		/// Gives this item keyboard and joystick focus, fires the platform click, and broadcasts
		/// the selected camera so other instances drop joystick focus.
		/// </summary>
		private void OnClick(object sender, EventArgs e)
		{
			hasFocus = true;
			pictureBox.Focus();

			FireClickEvent();
			if (_viewItemManager.SelectedCamera != null)
			{
				EnvironmentManager.Instance.SendMessage(new Message("SmartClient.SelectedCameraChangedIndication", _viewItemManager.SelectedCamera.FQID));
			}
		}

		/// <summary>
		/// Wheel delta and position go to the renderer; the button argument is always 0.
		/// </summary>
		private void ViewItemUserControlMouseWheel(object sender, MouseEventArgs e)
		{
			int delta = e.Delta;
			int x = e.X;
			int y = e.Y;
			int button = 0;

			_dewarp.SetMoveMouseWheel(delta, x, y, button);
		}

		/// <summary>
		/// Only A, D, W, S, Add and Subtract are forwarded, as their integer key code; W gives 87.
		/// </summary>
		private void ViewItemUserControlKeyDown(object sender, KeyEventArgs e)
		{
			if (e.KeyCode != Keys.None)
			{
				if (e.KeyCode == Keys.A || e.KeyCode == Keys.D || e.KeyCode == Keys.W || e.KeyCode == Keys.S || e.KeyCode == Keys.Add || e.KeyCode == Keys.Subtract)
				{
					int key = (int)e.KeyCode;
					_dewarp.SetKeyDown(key);
				}
			}
		}

		public override bool Maximizable
		{
			get
			{
				return true;
			}
		}

		public override bool Selectable
		{
			get
			{
				return true;
			}
		}

		/// <summary>
		/// The setter recolours the title bar, and selecting clears any step command received
		/// earlier so it is not run late.
		/// </summary>
		public override bool Selected
		{
			get
			{
				return base.Selected;
			}
			set
			{
				base.Selected = value;

				if (value)
				{
					panelTitleBar.BackColor = ClientControl.Instance.Theme.ViewItemSelectedHeaderColor;
					panelTitleBar.ForeColor = ClientControl.Instance.Theme.ViewItemSelectedHeaderTextColor;
					_nextCommand = MyPlayCommand.None;
				}
				else
				{
					panelTitleBar.BackColor = ClientControl.Instance.Theme.ViewItemHeaderColor;
					panelTitleBar.ForeColor = ClientControl.Instance.Theme.ViewItemHeaderTextColor;
				}
			}
		}

		private void AxisDewarperViewItemUserControl_Leave(object sender, EventArgs e)
		{
			hasFocus = false;
		}

		private void AxisDewarperViewItemUserControl_Enter(object sender, EventArgs e)
		{
			hasFocus = true;
		}

		/// <summary>
		/// Moves over the control itself and over the picture box both go to the renderer in
		/// control coordinates.
		/// </summary>
		private void AxisDewarperViewItemUserControl_MouseMove(object sender, MouseEventArgs e)
		{
			_dewarp.SetMouseMove(e.X, e.Y);
		}

		private void pictureBox_MouseMove(object sender, MouseEventArgs e)
		{
			_dewarp.SetMouseMove(e.X, e.Y);
		}

		private void pictureBox_MouseUp(object sender, MouseEventArgs e)
		{
			_dewarp.SetMouseUp(e.X, e.Y);
		}

		private void pictureBox_MouseWheel(object sender, MouseEventArgs e)
		{
			int delta = e.Delta;
			int x = e.X;
			int y = e.Y;
			int button = 0;

			_dewarp.SetMoveMouseWheel(delta, x, y, button);
		}

		/// <summary>
		/// The button argument is always 0, whichever mouse button was pressed.
		/// </summary>
		private void AxisDewarperViewItemUserControl_MouseDown(object sender, MouseEventArgs e)
		{
			int delta = e.Delta;
			int x = e.X;
			int y = e.Y;
			int button = 0;

			_dewarp.SetMouseDown(delta, x, y, button);
		}

		private void pictureBox_MouseDown(object sender, MouseEventArgs e)
		{
			int delta = e.Delta;
			int x = e.X;
			int y = e.Y;
			int button = 0;

			_dewarp.SetMouseDown(delta, x, y, button);
		}

		/// <summary>
		/// A null position from the renderer keeps the previously saved one.
		/// </summary>
		private void SaveDewarpPosition()
		{
			string position = _dewarp.GetPosition();

			if (position != null)
				_viewItemManager.Position = position;
		}

		/// <summary>
		/// The position is saved before the renderer handles the double-click, then the platform
		/// double-click is fired.
		/// </summary>
		private void pictureBox_MouseDoubleClick(object sender, MouseEventArgs e)
		{
			SaveDewarpPosition();

			_dewarp.SetMouseDoubleClick();
			FireDoubleClickEvent();
		}

		/// <summary>
		/// The fetch thread is flagged to resize the playback source, the live source is resized at
		/// once, and the 500 ms debounce restarts; a drag sending resizes every 20 ms delays setup
		/// until 500 ms after the last.
		/// </summary>
		private void OnResizePictureBox(object sender, EventArgs e)
		{
			_setResolution = true;

			if (_bitmapLiveSource != null)
			{
				_bitmapLiveSource.Width = pictureBox.Width;
				_bitmapLiveSource.Height = pictureBox.Height;
				_bitmapLiveSource.SetWidthHeight();
			}

			myTimeSinceLastResize.Reset();
			myTimeSinceLastResize.Start();
		}

		/// <summary>
		/// Applies the stored view mode, then selects this item through WinForms and the platform
		/// and focuses the picture box.
		/// </summary>
		private void OnCameraViewSelected(object sender, EventArgs e)
		{
			_dewarp.SetViewMode(_viewItemManager.CameraView);
			Select();
			FireSelectRequestEvent();
			pictureBox.Select();
		}

		/// <summary>
		/// A changed global sensitivity is applied on the next joystick event. Motion reaches only
		/// the focused item; on losing focus one zero move is sent, after which previousFocus is
		/// false and further motion is ignored.
		/// </summary>
		private void OnJoystickMove(object sender, JoystickEventArgs e)
		{
			if (myCurrentJoystickSensitivity != VideoDewarpDefinition.GlobalJoystickSensitivity)
			{
				_dewarp.SetJoystickSensitivity(VideoDewarpDefinition.GlobalJoystickSensitivity);
				myCurrentJoystickSensitivity = VideoDewarpDefinition.GlobalJoystickSensitivity;
			}

			if (e.State.IsMoveDetected || e.State.IsZoomDetected)
			{
				if (hasFocus)
				{
					_dewarp.SetJoystickMove(e.State.X, e.State.Y, e.State.Z);
				}
				else if (previousFocus)
				{
					_dewarp.SetJoystickMove(0, 0, 0);
				}

				previousFocus = hasFocus;
			}
		}
	}
}
