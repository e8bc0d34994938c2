using System.Collections.Generic;
using AxisVideoDewarper.Client;
using VideoOS.Platform;
using VideoOS.Platform.Client;

namespace AxisVideoDewarper
{
	/// <summary>
	/// The plug-in definition that the Smart Client loads. It hands the host the dewarper's view-item plug-in.
	/// </summary>
	public class VideoDewarpDefinition : PluginDefinition
	{
		/// <summary>
		/// The id of a message that steers dewarper view items; its data is a MessageData.
		/// </summary>
		public const string SetViewItemBackgroundMessage = "AxisVideoDewarper.SetViewItemBackground";

		private readonly List<ViewItemPlugin> _viewItemPlugins = new List<ViewItemPlugin> { new AxisDewarperViewItemPlugin() };

		public enum MessageType
		{
			Config, ConfigureDewarper,
			MountTypeCeiling, MountTypeWall, MountTypeDesk
		}

		/// <summary>
		/// A null view-item or window id addresses every view item or window.
		/// </summary>
		public class MessageData
		{
			public FQID ViewItemInstanceFQID { get; set; }
			public FQID WindowFQID { get; set; }
			public MessageType MessageType { get; set; }
		}

		/// <summary>
		/// The joystick sensitivity of every dewarper view item; each picks up a change on the next joystick event.
		/// </summary>
		public static int GlobalJoystickSensitivity { get; set; } = 10;

		public override List<ViewItemPlugin> ViewItemPlugins
		{
			get { return _viewItemPlugins; }
		}
	}
}
