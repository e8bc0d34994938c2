// The Smart Client's part, and no more: loads the plug-in, shows its view item in a window and takes
// typed commands (one a line on standard input) for what a Smart Client user does.
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AxisVideoDewarper;
using Client.Application.Hotkeys;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using Message = VideoOS.Platform.Messaging.Message;

/// <summary>
/// Owns one window, one view item and its manager for the whole run. Commands typed on a background
/// thread are handed to the window's UI thread, so the view item is only touched from that thread.
/// </summary>
static class Program
{
	/// <summary>
	/// Printed as help after an unknown command, and after any command that throws.
	/// </summary>
	const string Commands = "commands: mode live|playback|setup; time <UTC time>; play forward|reverse|stop; step begin|end|next|previous|nextsequence|previoussequence; dewarper config|configuredewarper|ceiling|wall|desk; joystick X Y Z; theme; select; print; size W H; server down|up; quit";
	/// <summary>
	/// These are the spellings that are sent for the step command. The argument is matched against
	/// them ignoring case, so "nextsequence" is sent as "NextSequence".
	/// </summary>
	static readonly string[] Steps = { "Begin", "End", "Next", "Previous", "NextSequence", "PreviousSequence" };
	static readonly Form Window = new Form { Text = "AxisVideoDewarper", ClientSize = new Size(640, 480) };
	static ViewItemManager _manager;
	static ViewItemUserControl _view;
	/// <summary>
	/// Last time sent on the timeline; the play timer moves on from it.
	/// </summary>
	static DateTime _time = DateTime.UtcNow;
	/// <summary>
	/// 1 while playing forward, -1 in reverse, 0 when stopped. Each 200 ms tick moves _time by
	/// _speed × 200 ms, so reverse play sends a time 200 ms earlier on each tick.
	/// </summary>
	static int _speed;

	[STAThread]
	static void Main(string[] args)
	{
		// Makes Trace lines appear on the console beside the printed messages.
		Trace.Listeners.Add(new ConsoleTraceListener());
		ServerId server = EnvironmentManager.Instance.MasterSite.ServerId;
		// Takes the first view-item plug-in of the definition and makes a manager from it, as the
		// host does for a dewarper item in a view.
		_manager = new VideoDewarpDefinition().ViewItemPlugins[0].GenerateViewItemManager();
		// This is the id that the dewarper command puts in its MessageData and that the view's
		// child item carries.
		_manager.FQID = new FQID { ServerId = server, ObjectId = Guid.NewGuid(), ObjectIdString = "0" };
		// The first command-line argument names the view file; without one, view.txt in the
		// working directory is used. LoadProperties ends with PropertiesLoaded, so the saved
		// camera is resolved before the control is generated.
		_manager.LoadProperties(args.Length > 0 ? args[0] : "view.txt");
		_view = _manager.GenerateViewItemUserControl();
		_view.Dock = DockStyle.Fill;
		// Starts in live mode; the mode command changes Mode on this object and also announces the
		// change.
		_view.WindowInformation = new WindowInformation
		{
			Mode = Mode.ClientLive,
			Window = new Item(new FQID { ServerId = server, ObjectId = Guid.NewGuid() }, "Window"),
			ViewAndLayoutItem = new Item(new FQID { ServerId = server, ObjectId = Guid.NewGuid() }, "View", new Item(_manager.FQID, "Dewarper"))
		};
		// A click selects the item, as the host does on ClickEvent.
		_view.ClickEvent += (s, e) => _view.Selected = true;
		Window.Controls.Add(_view);
		// Whatever is sent under these ids reaches FromViewItem and is printed.
		foreach (string id in new[] { "SmartClient.PlaybackCommand", "SmartClient.PlaybackDeviceInformation", "SmartClient.SelectedCameraChangedIndication" })
			EnvironmentManager.Instance.RegisterReceiver(FromViewItem, new MessageIdFilter(id));
		var playTimer = new System.Windows.Forms.Timer { Interval = 200, Enabled = true };
		// The timer ticks on the UI thread and only sends while _speed is not 0.
		playTimer.Tick += (s, e) => { if (_speed != 0) SendTime(_time.AddMilliseconds(_speed * playTimer.Interval)); };
		// As in the Smart Client, Init runs before the item is shown.
		Window.Load += (s, e) => _view.Init();
		// Commands are read only once the window is shown, so that Invoke has a window handle to
		// marshal to.
		Window.Shown += (s, e) => new Thread(ReadCommands) { IsBackground = true }.Start();
		// Gives the view item its Close call before the window goes away.
		Window.FormClosing += (s, e) => _view.Close();
		Application.Run(Window);
	}

	/// <summary>
	/// Runs on a background thread until the input ends or quit is typed. Invoke waits for each
	/// command, so commands run one at a time and in the order typed.
	/// </summary>
	static void ReadCommands()
	{
		string line;
		while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
			try
			{
				// An exception in the command (an unknown step, a bad number, a missing argument)
				// is rethrown here by Invoke and prints the help. Split on single spaces means
				// doubled spaces give empty words, which fail the same way.
				Window.Invoke(new Action(() => Run(line.Trim().Split(' '))));
			}
			catch (Exception)
			{
				Console.WriteLine(Commands);
			}
		// Closing the window ends Application.Run, and with it the program.
		Window.Invoke(new Action(Window.Close));
	}

	static void Run(string[] c)
	{
		// The second word, or empty when it is missing. An empty argument makes mode fall to setup
		// and play fall to stop.
		string arg = c.Length > 1 ? c[1] : "";
		VideoDewarpDefinition.MessageType type;
		switch (c[0])
		{
			case "mode":
				// Anything other than live or playback, including nothing, selects setup.
				Mode mode = arg == "live" ? Mode.ClientLive : arg == "playback" ? Mode.ClientPlayback : Mode.ClientSetup;
				_view.WindowInformation.Mode = mode;
				EnvironmentManager.Instance.SendMessage(new Message(MessageId.System.ModeChangedIndication, mode));
				return;
			case "time":
				// A time given without a zone is taken as UTC, and a time with an offset is
				// converted to UTC.
				SendTime(DateTime.Parse(arg, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal));
				return;
			case "play":
				// Sets the timer's direction to match the command sent below; any other argument
				// stops both.
				_speed = arg == "forward" ? 1 : arg == "reverse" ? -1 : 0;
				SendPlayback(arg == "forward" ? "PlayForward" : arg == "reverse" ? "PlayReverse" : "PlayStop");
				return;
			case "step":
				// First throws when the argument names no step, and that prints the help.
				SendPlayback(Steps.First(s => s.Equals(arg, StringComparison.OrdinalIgnoreCase)));
				return;
			case "dewarper":
				// Tries the name as given (config, configuredewarper) and then with the MountType
				// prefix (ceiling becomes MountTypeCeiling), ignoring case both times. If both
				// fail, a failed TryParse leaves type at its default, Config.
				if (!Enum.TryParse(arg, true, out type))
					Enum.TryParse("MountType" + arg, true, out type);
				// Addresses this one view item and its window by their ids.
				EnvironmentManager.Instance.SendMessage(new Message(VideoDewarpDefinition.SetViewItemBackgroundMessage, new VideoDewarpDefinition.MessageData { ViewItemInstanceFQID = _manager.FQID, WindowFQID = _view.WindowInformation.Window.FQID, MessageType = type }));
				return;
			case "joystick":
				// Needs three integer arguments. Move raises JoystickMove only after JoystickStart
				// has been called.
				AxisJoystick.Move(int.Parse(c[1]), int.Parse(c[2]), int.Parse(c[3]));
				return;
			case "theme":
				ClientControl.Instance.Theme = ClientControl.Instance.Theme == Theme.Dark ? Theme.Light : Theme.Dark;
				// The indication carries no data, so receivers read the new theme from
				// ClientControl.
				EnvironmentManager.Instance.SendMessage(new Message(MessageId.SmartClient.ThemeChangedIndication, (object)null));
				return;
			case "select":
				_view.Selected = true;
				return;
			case "print":
				_view.Print();
				return;
			case "size":
				// Resizes the client area, which the docked view item fills.
				Window.ClientSize = new Size(int.Parse(c[1]), int.Parse(c[2]));
				return;
			case "server":
				// Any argument but up marks the server as cut; the video sources then throw or
				// report an exception.
				EnvironmentManager.Instance.ServerConnected = arg == "up";
				return;
		}
		Console.WriteLine(Commands);
	}

	static void SendTime(DateTime time)
	{
		// Stored first, so that the play timer continues from this time.
		_time = time;
		EnvironmentManager.Instance.SendMessage(new Message("SmartClient.PlaybackCurrentTimeIndication", time));
	}

	static void SendPlayback(string command)
	{
		EnvironmentManager.Instance.SendMessage(new Message("SmartClient.PlaybackIndication", new PlaybackCommandData { Command = command }));
	}

	// Prints what the view item sends the host; a Goto moves the timeline.
	static object FromViewItem(Message message, FQID destination, FQID sender)
	{
		// A command is printed with its time, and device information with its current time. Any
		// other message is printed by the object id of its related item.
		PlaybackCommandData command = message.Data as PlaybackCommandData;
		PlaybackTimeInformationData information = message.Data as PlaybackTimeInformationData;
		Console.WriteLine(message.MessageId + " " + (command != null ? command.Command + " " + command.DateTime.ToString("o") : information != null ? information.CurrentTime.ToString("o") : message.RelatedFQID.ObjectId.ToString()));
		if (command != null && command.Command == "Goto")
			Window.BeginInvoke(new Action(() => SendTime(command.DateTime)));
		return null;
	}
}
