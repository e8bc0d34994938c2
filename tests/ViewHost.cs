// The Smart Client's part in the tests: loads the plug-in as the host does, shows its view item in a
// window on one UI thread, and reads what reached the renderer from its Trace lines.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using AxisVideoDewarper;
using AxisVideoDewarper.Client;
using VideoOS.Platform;
using VideoOS.Platform.Client;
using VideoOS.Platform.Messaging;
using Xunit;
using Message = VideoOS.Platform.Messaging.Message;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AxisVideoDewarper.Tests
{
	/// <summary>
	/// Collects each line written through Trace.WriteLine so tests can read the renderer calls.
	/// Write without a line end is dropped. The list is locked because lines arrive from the UI
	/// thread and other threads while tests read them.
	/// </summary>
	sealed class TraceLines : TraceListener
	{
		public readonly List<string> Lines = new List<string>();

		public override void Write(string message)
		{
		}

		public override void WriteLine(string message)
		{
			lock (Lines)
				Lines.Add(message);
		}
	}

	sealed class ViewHost : IDisposable
	{
		public static readonly Guid Entrance = new Guid("00000000-0000-0000-0000-00000000000a");
		public static readonly Guid Yard = new Guid("00000000-0000-0000-0000-00000000000b");
		public static readonly Guid Hall = new Guid("00000000-0000-0000-0000-00000000000c");
		/// <summary>
		/// One listener serves every host, and each host reads it only from its own mark onward,
		/// which is one reason test parallelization is turned off.
		/// </summary>
		static readonly TraceLines Trace = new TraceLines();
		static readonly Form Pump;

		public readonly string ViewFile = Path.GetTempFileName();
		public readonly List<Message> Received = new List<Message>();
		public AxisDewarperViewItemManager Manager;
		public ViewItemUserControl View;
		public Form Window;
		readonly List<object> _receivers = new List<object>();
		int _mark;
		bool _closed;

		/// <summary>
		/// Starts one STA thread with a message loop that all hosts share. Reading the pump form's
		/// Handle creates it on that thread, so Invoke and BeginInvoke on it run there, and the
		/// event holds the constructor until the handle exists. The thread is a background thread,
		/// so it does not keep the test process alive.
		/// </summary>
		static ViewHost()
		{
			System.Diagnostics.Trace.Listeners.Add(Trace);
			var ready = new ManualResetEvent(false);
			Form pump = null;
			var ui = new Thread(() => { pump = new Form(); GC.KeepAlive(pump.Handle); ready.Set(); Application.Run(); }) { IsBackground = true };
			ui.SetApartmentState(ApartmentState.STA);
			ui.Start();
			ready.WaitOne();
			Pump = pump;
		}

		/// <summary>
		/// Writes the view file, adding a SelectedCamera line only when a camera is given, and
		/// registers receivers for three Smart Client messages. It then builds the item on the UI
		/// thread as the host would: a manager from the definition, properties from the file, and a
		/// control with window information for the mode, all inside a 641-pixel-wide window.
		/// </summary>
		public ViewHost(Guid? camera, Mode mode = Mode.ClientLive, string properties = "", int height = 481)
		{
			File.WriteAllText(ViewFile, camera == null ? properties : "SelectedCamera=" + camera + "\n" + properties);
			foreach (string id in new[] { "SmartClient.PlaybackCommand", "SmartClient.PlaybackDeviceInformation", "SmartClient.SelectedCameraChangedIndication" })
				_receivers.Add(EnvironmentManager.Instance.RegisterReceiver((m, d, s) => { lock (Received) Received.Add(m); return null; }, new MessageIdFilter(id)));
			// Marked before the view exists, so lines from earlier hosts are skipped but the
			// plug-in's start-up calls are kept.
			Mark();
			Ui(() =>
			{
				Manager = (AxisDewarperViewItemManager)new VideoDewarpDefinition().ViewItemPlugins[0].GenerateViewItemManager();
				ServerId server = EnvironmentManager.Instance.MasterSite.ServerId;
				Manager.FQID = new FQID { ServerId = server, ObjectId = Guid.NewGuid(), ObjectIdString = "0" };
				Manager.LoadProperties(ViewFile);
				View = Manager.GenerateViewItemUserControl();
				View.Dock = DockStyle.Fill;
				View.WindowInformation = new WindowInformation
				{
					Mode = mode,
					Window = new Item(new FQID { ServerId = server, ObjectId = Guid.NewGuid() }, "Window"),
					ViewAndLayoutItem = new Item(new FQID { ServerId = server, ObjectId = Guid.NewGuid() }, "View", new Item(Manager.FQID, "Dewarper"))
				};
				View.ClickEvent += (s, e) => View.Selected = true;
				Window = new Form { ClientSize = new Size(641, height) };
				Window.Controls.Add(View);
			});
			// As in the Smart Client, Init runs before the item is shown; it may open the camera
			// picker, a modal dialog, so it is not waited for.
			Post(() =>
			{
				View.Init();
				Window.Show();
			});
		}

		public static void Ui(Action action)
		{
			Pump.Invoke(action);
		}

		public static T Ui<T>(Func<T> function)
		{
			return (T)Pump.Invoke(function);
		}

		/// <summary>
		/// Polls every 20 ms and fails the test, naming what it waited for, once the limit (8 s by
		/// default) passes.
		/// </summary>
		public static void Wait(Func<bool> condition, string what, int milliseconds = 8000)
		{
			Stopwatch watch = Stopwatch.StartNew();
			while (!condition())
			{
				Assert.True(watch.ElapsedMilliseconds < milliseconds, "timed out waiting for " + what);
				Thread.Sleep(20);
			}
		}

		/// <summary>
		/// Times are taken as UTC on one fixed day, so their Ticks match the timestamps in the
		/// renderer's lines.
		/// </summary>
		public static DateTime At(string time)
		{
			return DateTime.Parse("2026-12-01T" + time + "Z").ToUniversalTime();
		}

		// Only the lines written after the mark are looked at.
		public void Mark()
		{
			lock (Trace.Lines)
				_mark = Trace.Lines.Count;
		}

		public List<string> Calls(string prefix)
		{
			lock (Trace.Lines)
				return Trace.Lines.Skip(_mark).Where(l => l.StartsWith(prefix)).ToList();
		}

		/// <summary>
		/// Returns the earliest line after the mark that has the prefix and also contains part; an
		/// empty part matches any such line.
		/// </summary>
		public string WaitFor(string prefix, string part = "")
		{
			Wait(() => Calls(prefix).Any(l => l.Contains(part)), prefix + " with " + part);
			return Calls(prefix).First(l => l.Contains(part));
		}

		public T Find<T>(string name) where T : Control
		{
			return (T)View.Controls.Find(name, true)[0];
		}

		/// <summary>
		/// Polls the UI thread's open forms for a visible one of the type, so a modal dialog opened
		/// by a posted call can be found.
		/// </summary>
		public T Dialog<T>() where T : Form
		{
			T dialog = null;
			Wait(() => (dialog = Ui(() => Application.OpenForms.OfType<T>().FirstOrDefault(f => f.Visible))) != null, typeof(T).Name);
			return dialog;
		}

		// A message that opens a modal dialog is not waited for.
		public void Send(string messageId, object data, bool wait = true)
		{
			// Invoke blocks until the message is handled on the UI thread; BeginInvoke only queues
			// it, so a handler that opens a modal dialog does not block the test.
			Action send = () => EnvironmentManager.Instance.SendMessage(new Message(messageId, data));
			if (wait)
				Ui(send);
			else
				Post(send);
		}

		public void Post(Action action)
		{
			Pump.BeginInvoke(action);
		}

		public void SetMode(Mode mode)
		{
			Ui(() => View.WindowInformation.Mode = mode);
			Send(MessageId.System.ModeChangedIndication, mode);
		}

		public void Playback(string command, DateTime time = default(DateTime))
		{
			Send("SmartClient.PlaybackIndication", new PlaybackCommandData { Command = command });
			if (time != default(DateTime))
				SetTime(time);
		}

		public void SetTime(DateTime time)
		{
			Send("SmartClient.PlaybackCurrentTimeIndication", time);
		}

		// Another view item announces its camera.
		public static void AnnounceCamera(Guid camera)
		{
			Ui(() => EnvironmentManager.Instance.SendMessage(new Message("SmartClient.SelectedCameraChangedIndication", new FQID { ObjectId = camera })));
		}

		// The host closes the view item, then its window.
		public void Close()
		{
			Ui(View.Close);
			_closed = true;
		}

		/// <summary>
		/// Closes the view item only if Close was not already called, then closes the window,
		/// unregisters the receivers and deletes the view file.
		/// </summary>
		public void Dispose()
		{
			if (!_closed)
				Close();
			Ui(Window.Close);
			_receivers.ForEach(EnvironmentManager.Instance.UnRegisterReceiver);
			File.Delete(ViewFile);
		}
	}
}
