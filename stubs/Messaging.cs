// Stand-in for the Smart Client's SDK messages (VideoOS.Platform.Messaging), carried by EnvironmentManager.
using System;
using VideoOS.Platform.Client;

namespace VideoOS.Platform.Messaging
{
	public delegate object MessageReceiver(Message message, FQID destination, FQID sender);

	public class Message
	{
		public Message(string messageId, object data)
		{
			MessageId = messageId;
			Data = data;
		}

		public Message(string messageId, FQID relatedFQID) : this(messageId, (object)null)
		{
			RelatedFQID = relatedFQID;
		}

		public string MessageId { get; private set; }
		public object Data { get; private set; }
		public FQID RelatedFQID { get; private set; }
	}

	public static class MessageId
	{
		public static class System
		{
			public const string ModeChangedIndication = "System.ModeChangedIndication";
		}

		public static class SmartClient
		{
			public const string ThemeChangedIndication = "SmartClient.ThemeChangedIndication";
		}
	}

	// Selects the messages of one id; the host has one window, so a window's filter selects the same.
	public class MessageIdFilter
	{
		public MessageIdFilter(string messageId)
		{
			MessageId = messageId;
		}

		public string MessageId { get; private set; }
	}

	public class WindowFilter : MessageIdFilter
	{
		public WindowFilter(string messageId, WindowInformation window) : base(messageId)
		{
		}
	}

	public class PlaybackControllerFilter : MessageIdFilter
	{
		/// <summary>
		/// This stub drops the window argument, so the filter matches by message id alone. The
		/// SDK's filter limits messages to that window's playback controller.
		/// </summary>
		public PlaybackControllerFilter(string messageId, WindowInformation window) : base(messageId)
		{
		}
	}

	public class PlaybackCommandData
	{
		public string Command { get; set; }
		public DateTime DateTime { get; set; }
	}

	public class PlaybackTimeInformationData
	{
		public FQID Item { get; set; }
		public DateTime CurrentTime { get; set; }
		public DateTime NextTime { get; set; }
		public DateTime PreviousTime { get; set; }
	}
}
