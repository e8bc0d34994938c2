/*
 * Holds the dewarper item's settings as string properties. Every setter goes through SetValue,
 * which stores the value, writes all properties out and raises PropertyChangedEvent, but only when
 * the stored string changes. Getters supply defaults for missing keys. The camera is kept both as
 * an Item and as its id string, and PropertiesLoaded rebuilds the Item after a load.
 */
using System;
using VideoOS.Platform;
using VideoOS.Platform.Client;

namespace AxisVideoDewarper.Client
{
	/// <summary>
	/// Keeps the view item's settings in its properties, which the Smart Client saves with the view and
	/// hands back when it loads it.
	/// </summary>
	public class AxisDewarperViewItemManager : ViewItemManager
	{
		private Item _selectedCamera;

		public event EventHandler PropertyChangedEvent;

		public Item SelectedCamera
		{
			get { return _selectedCamera; }
			set
			{
				_selectedCamera = value;
				// A null camera is stored as an empty string, which PropertiesLoaded reads as no
				// camera.
				SetValue("SelectedCamera", value == null ? "" : value.FQID.ObjectId.ToString());
			}
		}

		public string CameraMount
		{
			get { return GetProperty("CameraMount") ?? "Ceiling"; }
			set { SetValue("CameraMount", value); }
		}

		public string CameraView
		{
			get { return GetProperty("CameraView") ?? "Normal"; }
			set { SetValue("CameraView", value); }
		}

		public bool CameraViewCheckBox
		{
			// Only the exact text bool.TrueString reads as true; a missing or different value is
			// false.
			get { return GetProperty("CameraViewCheckBox") == bool.TrueString; }
			set { SetValue("CameraViewCheckBox", value.ToString()); }
		}

		public string Position
		{
			get { return GetProperty("Position") ?? ""; }
			set { SetValue("Position", value); }
		}

		public override void PropertiesLoaded()
		{
			string cameraId = GetProperty("SelectedCamera");
			if (!string.IsNullOrEmpty(cameraId))
				_selectedCamera = Configuration.Instance.GetItem(new FQID { ServerId = FQID.ServerId, ObjectId = new Guid(cameraId), Kind = Kind.Camera });
		}

		public override ViewItemUserControl GenerateViewItemUserControl()
		{
			return new AxisDewarperViewItemUserControl(this);
		}

		private void SetValue(string key, string value)
		{
			// A missing key reads as null, so a default is not stored until it is set. For
			// example, the first CameraMount = "Ceiling" is still saved, while setting it again is
			// skipped.
			if (GetProperty(key) == value)
				return;
			SetProperty(key, value);
			SaveProperties();
			PropertyChangedEvent?.Invoke(this, EventArgs.Empty);
		}
	}
}
