// Stand-in for the Smart Client's SDK (VideoOS.Platform) and its camera server: identities, items,
// the site's configuration (read from site.xml) and the message bus between the host and its plug-ins.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using VideoOS.Platform.Messaging;

namespace VideoOS.Platform
{
	public enum Mode { ClientSetup, ClientLive, ClientPlayback }

	public static class Kind
	{
		public static readonly Guid Camera = new Guid("5135ba21-f1dc-4321-806a-6ce2017343c0");
	}

	public class ServerId
	{
		public string ServerHostname { get; set; }
		public int Serverport { get; set; }
		public string ServerType { get; set; }
	}

	public class FQID
	{
		public ServerId ServerId { get; set; }
		public Guid ObjectId { get; set; }
		public string ObjectIdString { get; set; }
		public Guid Kind { get; set; }

		public bool EqualGuids(FQID other)
		{
			return other != null && other.ObjectId == ObjectId;
		}

		public override bool Equals(object obj)
		{
			FQID other = obj as FQID;
			return EqualGuids(other) && other.ObjectIdString == ObjectIdString && other.Kind == Kind;
		}

		public override int GetHashCode()
		{
			return ObjectId.GetHashCode();
		}
	}

	public class Item
	{
		private readonly List<Item> _children;

		public Item(FQID fqid, string name, params Item[] children)
		{
			FQID = fqid;
			Name = name;
			_children = children.ToList();
		}

		public FQID FQID { get; private set; }
		public string Name { get; private set; }

		public List<Item> GetChildren()
		{
			return _children;
		}
	}

	public class CommunicationMIPException : Exception
	{
		public CommunicationMIPException(string message) : base(message)
		{
		}
	}

	// The site file beside the program: the server and its cameras.
	internal static class Site
	{
		internal static readonly XElement Root = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "site.xml"));

		internal static readonly ServerId Server = new ServerId { ServerHostname = (string)Root.Attribute("host"), Serverport = (int)Root.Attribute("port"), ServerType = (string)Root.Attribute("type") };

		internal static IEnumerable<XElement> Cameras { get { return Root.Elements("camera"); } }

		internal static XElement Camera(string attribute, Guid id)
		{
			return Cameras.FirstOrDefault(c => (Guid)c.Attribute(attribute) == id);
		}

		internal static Item CameraItem(XElement camera)
		{
			return new Item(new FQID { ServerId = Server, ObjectId = (Guid)camera.Attribute("id"), Kind = Kind.Camera }, (string)camera.Attribute("name"));
		}
	}

	public class Configuration
	{
		public static readonly Configuration Instance = new Configuration();

		public List<Item> GetItems()
		{
			return Site.Cameras.Select(Site.CameraItem).ToList();
		}

		public Item GetItem(FQID fqid)
		{
			XElement camera = Site.Camera("id", fqid.ObjectId);
			return camera == null ? null : Site.CameraItem(camera);
		}
	}

	public class EnvironmentManager
	{
		public static readonly EnvironmentManager Instance = new EnvironmentManager();

		private readonly List<Tuple<MessageIdFilter, MessageReceiver>> _receivers = new List<Tuple<MessageIdFilter, MessageReceiver>>();

		public FQID MasterSite { get { return new FQID { ServerId = Site.Server }; } }

		// Set by the host: false while it has cut the connection to the camera server.
		public bool ServerConnected { get; set; } = true;

		public object RegisterReceiver(MessageReceiver receiver, MessageIdFilter filter)
		{
			var registration = Tuple.Create(filter, receiver);
			lock (_receivers)
				_receivers.Add(registration);
			return registration;
		}

		public void UnRegisterReceiver(object registration)
		{
			lock (_receivers)
				_receivers.Remove(registration as Tuple<MessageIdFilter, MessageReceiver>);
		}

		public void SendMessage(Message message, FQID destination = null, FQID sender = null)
		{
			List<Tuple<MessageIdFilter, MessageReceiver>> receivers;
			lock (_receivers)
				receivers = _receivers.Where(r => r.Item1.MessageId == message.MessageId).ToList();
			foreach (var receiver in receivers)
				receiver.Item2(message, destination, sender);
		}

		public void PostMessage(Message message)
		{
			ThreadPool.QueueUserWorkItem(state => SendMessage(message));
		}

		public void ExceptionHandler(string source, Exception exception)
		{
			Trace.WriteLine(source + ": " + exception);
		}

		/// <summary>
		/// This stub only writes a Trace line, where the SDK shows an exception dialog.
		/// </summary>
		public void ExceptionDialog(string source, Exception exception)
		{
			Trace.WriteLine(source + ": " + exception);
		}
	}
}
