// Stand-in for the camera server's video (VideoOS.Platform.Data and .Live): RGB32 frames of the site's
// cameras, live at the camera's frame rate and recorded on its frame grid inside its sequences.
// The pixels are not painted; sizes and times are the camera's.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Xml.Linq;

namespace VideoOS.Platform.Data
{
	public enum BitmapFormat { Bitmap }

	// One RGB32 frame in unmanaged memory (plane 0).
	public class PlaneContent : IDisposable
	{
		private readonly Size _size;
		private IntPtr _plane;

		public PlaneContent(Size size)
		{
			_size = size;
			_plane = Marshal.AllocHGlobal(size.Width * size.Height * 4);
		}

		public int GetPlaneWidth(int plane) { return _size.Width; }
		public int GetPlaneHeight(int plane) { return _size.Height; }
		public int GetPlaneStride(int plane) { return _size.Width * 4; }
		public IntPtr GetPlanePointer(int plane) { return _plane; }

		public void Dispose()
		{
			Marshal.FreeHGlobal(_plane);
			_plane = IntPtr.Zero;
		}
	}

	// What both sources share: the camera, and the frame size that Width, Height and the aspect rule ask for.
	public abstract class CameraSource
	{
		protected readonly XElement Camera;
		protected Size FrameSize;
		private bool _keepAspectRatio;

		protected CameraSource(Item item)
		{
			Camera = Site.Camera("id", item.FQID.ObjectId);
		}

		public int Width { get; set; }
		public int Height { get; set; }

		protected int Fps { get { return (int)Camera.Attribute("fps"); } }

		/// <summary>
		/// This stub ignores fillBackground. The SDK uses it to fill the area left around a picture
		/// whose aspect ratio is kept.
		/// </summary>
		public void SetKeepAspectRatio(bool keepAspectRatio, bool fillBackground)
		{
			_keepAspectRatio = keepAspectRatio;
		}

		// Applies Width and Height: 0 gives the camera's size, else the frame fits them.
		public void SetWidthHeight()
		{
			Size camera = new Size((int)Camera.Attribute("width"), (int)Camera.Attribute("height"));
			double scale = Math.Min((double)Width / camera.Width, (double)Height / camera.Height);
			if (Width == 0 || Height == 0)
				FrameSize = camera;
			else
				FrameSize = _keepAspectRatio ? new Size((int)(camera.Width * scale), (int)(camera.Height * scale)) : new Size(Width, Height);
		}

		protected static void CheckConnection()
		{
			if (!EnvironmentManager.Instance.ServerConnected)
				throw new CommunicationMIPException("The connection to the server is cut.");
		}

		public abstract void Close();
	}

	public class BitmapData : PlaneContent
	{
		public BitmapData(Size size) : base(size)
		{
		}

		public DateTime DateTime { get; set; }
		public DateTime PreviousDateTime { get; set; }
		public DateTime NextDateTime { get; set; }
		public bool IsPreviousAvailable { get; set; }
	}

	public class BitmapVideoSource : CameraSource
	{
		private readonly List<DateTime> _frames = new List<DateTime>();
		private readonly long _period;
		private int _current = -1;

		public BitmapVideoSource(Item item) : base(item)
		{
			_period = TimeSpan.TicksPerSecond / Fps;
			foreach (XElement sequence in Camera.Elements("sequence"))
				for (DateTime t = (DateTime)sequence.Attribute("start"); t <= (DateTime)sequence.Attribute("end"); t = t.AddTicks(_period))
					_frames.Add(t);
		}

		public void Init(int width, int height, BitmapFormat format)
		{
			CheckConnection();
			Width = width;
			Height = height;
			SetWidthHeight();
		}

		public override void Close()
		{
		}

		private int AtOrBefore(DateTime time)
		{
			return _frames.FindLastIndex(t => t <= time);
		}

		private bool SameSequence(int index)
		{
			return index > 0 && index < _frames.Count && (_frames[index] - _frames[index - 1]).Ticks <= _period;
		}

		private int SequenceStart(int index)
		{
			while (SameSequence(index))
				index--;
			return index;
		}

		public void GoTo(DateTime time, string direction)
		{
			CheckConnection();
			_current = direction == "Reverse" ? AtOrBefore(time) : _frames.FindIndex(t => t >= time);
		}

		private BitmapData Frame(int index)
		{
			CheckConnection();
			if (index < 0 || index >= _frames.Count)
				return null;
			_current = index;
			return new BitmapData(FrameSize)
			{
				DateTime = _frames[index],
				IsPreviousAvailable = index > 0,
				PreviousDateTime = index > 0 ? _frames[index - 1] : DateTime.MinValue,
				NextDateTime = index + 1 < _frames.Count ? _frames[index + 1] : DateTime.MaxValue
			};
		}

		public BitmapData GetAtOrBefore(DateTime time) { return Frame(AtOrBefore(time)); }
		public BitmapData GetBegin() { return Frame(0); }
		public BitmapData GetEnd() { return Frame(_frames.Count - 1); }
		public BitmapData GetNext() { return Frame(_current + 1); }
		public BitmapData GetPrevious() { return _current > 0 ? Frame(_current - 1) : null; }

		public BitmapData GetNextSequence()
		{
			int next = _current + 1;
			while (SameSequence(next))
				next++;
			return Frame(next);
		}

		public BitmapData GetPreviousSequence()
		{
			int start = SequenceStart(_current);
			return start > 0 ? Frame(SequenceStart(start - 1)) : null;
		}
	}
}

namespace VideoOS.Platform.Live
{
	using VideoOS.Platform.Data;

	public class LiveSourceBitmapContent : PlaneContent
	{
		public LiveSourceBitmapContent(Size size) : base(size)
		{
		}

		public DateTime BeginTime { get; set; }
	}

	public class LiveContentEventArgs : EventArgs
	{
		public object LiveContent { get; set; }
		public Exception Exception { get; set; }
	}

	public class BitmapLiveSource : CameraSource
	{
		private Thread _thread;

		public BitmapLiveSource(Item item, BitmapFormat format) : base(item)
		{
		}

		public event EventHandler LiveContentEvent;

		// Frames are handed on one at a time on the source's thread, so none queue up either way.
		public bool SingleFrameQueue { get; set; }

		public bool LiveModeStart
		{
			get { return _thread != null; }
			set
			{
				if (value && _thread == null)
				{
					_thread = new Thread(Run) { IsBackground = true };
					_thread.Start();
				}
				else if (!value)
					_thread = null;
			}
		}

		public void Init()
		{
			SetWidthHeight();
		}

		public override void Close()
		{
			LiveModeStart = false;
		}

		private void Run()
		{
			Thread self = Thread.CurrentThread;
			while (_thread == self)
			{
				Thread.Sleep(1000 / Fps);
				EventHandler handler = LiveContentEvent;
				if (handler == null || _thread != self)
					continue;
				if (EnvironmentManager.Instance.ServerConnected)
					handler(this, new LiveContentEventArgs { LiveContent = new LiveSourceBitmapContent(FrameSize) { BeginTime = DateTime.UtcNow } });
				else
					handler(this, new LiveContentEventArgs { Exception = new CommunicationMIPException("The connection to the server is cut.") });
			}
		}
	}
}
