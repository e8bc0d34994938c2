// Stand-in for the camera server's Configuration API (ConfigAPIClient, VideoOS.ConfigurationAPI):
// answers Camera[id], Hardware[id], HardwareDriverSettings[id] and DeviceDriverSettings[id] from site.xml.
using System;
using System.Linq;
using System.Xml.Linq;
using VideoOS.ConfigurationAPI;
using VideoOS.Platform;

namespace VideoOS.ConfigurationAPI
{
	public class Property
	{
		public string DisplayName { get; set; }
		public string Value { get; set; }
	}

	public class ConfigurationItem
	{
		public string ParentPath { get; set; }
		public ConfigurationItem[] Children { get; set; } = new ConfigurationItem[0];
		public Property[] Properties { get; set; } = new Property[0];
	}
}

namespace ConfigAPIClient
{
	public class ConfigApiClient
	{
		public string ServerAddress { get; set; }
		public int Serverport { get; set; }

		public void Initialize()
		{
			if (ServerAddress != Site.Server.ServerHostname || Serverport != Site.Server.Serverport)
				throw new CommunicationMIPException("No Configuration API server at " + ServerAddress + ":" + Serverport);
		}

		public ConfigurationItem GetItem(string path)
		{
			string type = path.Substring(0, path.IndexOf('['));
			Guid id = new Guid(path.Substring(type.Length + 1).TrimEnd(']'));
			XElement camera = Site.Camera(type.StartsWith("Hardware") ? "hardware" : "id", id);
			if (camera == null)
				throw new ArgumentException("No such item: " + path);
			switch (type)
			{
				case "Camera":
					return new ConfigurationItem { ParentPath = "Hardware[" + (string)camera.Attribute("hardware") + "]" };
				case "Hardware":
					return new ConfigurationItem();
				case "HardwareDriverSettings":
					return new ConfigurationItem { Children = new[] { new ConfigurationItem { Properties = new[] { new Property { DisplayName = "Model name", Value = (string)camera.Attribute("model") } } } } };
				case "DeviceDriverSettings":
					// The driver's general and image groups come before the stream's settings.
					ConfigurationItem stream = new ConfigurationItem { Properties = camera.Elements("setting").Select(s => new Property { DisplayName = (string)s.Attribute("name"), Value = (string)s.Attribute("value") }).ToArray() };
					return new ConfigurationItem { Children = new[] { new ConfigurationItem(), new ConfigurationItem(), stream } };
			}
			throw new ArgumentException("No such item: " + path);
		}
	}
}
