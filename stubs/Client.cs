// Stand-in for the Smart Client itself (VideoOS.Platform.Client and .UI): its theme, the base classes
// through which it loads a plug-in's view items and keeps their properties, and its item picker.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace VideoOS.Platform.Client
{
	public class Theme
	{
		public static readonly Theme Dark = new Theme(Color.FromArgb(54, 54, 54), Color.Gainsboro, Color.SteelBlue, Color.White, Color.FromArgb(32, 32, 32));
		public static readonly Theme Light = new Theme(Color.Silver, Color.Black, Color.LightSkyBlue, Color.Black, Color.WhiteSmoke);

		private Theme(Color header, Color headerText, Color selectedHeader, Color selectedHeaderText, Color background)
		{
			ViewItemHeaderColor = header;
			ViewItemHeaderTextColor = headerText;
			ViewItemSelectedHeaderColor = selectedHeader;
			ViewItemSelectedHeaderTextColor = selectedHeaderText;
			BackgroundColor = background;
		}

		public Color ViewItemHeaderColor { get; private set; }
		public Color ViewItemHeaderTextColor { get; private set; }
		public Color ViewItemSelectedHeaderColor { get; private set; }
		public Color ViewItemSelectedHeaderTextColor { get; private set; }
		public Color BackgroundColor { get; private set; }
	}

	public class ClientControl
	{
		public static readonly ClientControl Instance = new ClientControl();

		private readonly List<Control> _themedControls = new List<Control>();
		private Theme _theme = Theme.Dark;

		// The host switches it; controls registered for auto theming take its background.
		public Theme Theme
		{
			get { return _theme; }
			set
			{
				_theme = value;
				_themedControls.ForEach(c => c.BackColor = value.BackgroundColor);
			}
		}

		public void RegisterUIControlForAutoTheming(Control control)
		{
			_themedControls.Add(control);
			control.BackColor = _theme.BackgroundColor;
		}
	}

	public class WindowInformation
	{
		public Mode Mode { get; set; }
		public Item Window { get; set; }
		public Item ViewAndLayoutItem { get; set; }
	}

	public abstract class PluginDefinition
	{
		public abstract List<ViewItemPlugin> ViewItemPlugins { get; }
	}

	public abstract class ViewItemPlugin
	{
		public abstract ViewItemManager GenerateViewItemManager();
	}

	// Keeps a view item's properties as the host keeps a saved view: in the view's file, one key=value a line.
	public abstract class ViewItemManager
	{
		private readonly Dictionary<string, string> _properties = new Dictionary<string, string>();
		private string _viewFile;

		public FQID FQID { get; set; }

		public abstract ViewItemUserControl GenerateViewItemUserControl();

		public virtual void PropertiesLoaded()
		{
		}

		public string GetProperty(string key)
		{
			string value;
			return _properties.TryGetValue(key, out value) ? value : null;
		}

		public void SetProperty(string key, string value)
		{
			_properties[key] = value;
		}

		public void SaveProperties()
		{
			File.WriteAllLines(_viewFile, _properties.Select(p => p.Key + "=" + p.Value));
		}

		// Called by the host when it loads the view.
		public void LoadProperties(string viewFile)
		{
			_viewFile = viewFile;
			if (File.Exists(viewFile))
				foreach (string line in File.ReadAllLines(viewFile))
					_properties[line.Substring(0, line.IndexOf('='))] = line.Substring(line.IndexOf('=') + 1);
			PropertiesLoaded();
		}
	}

	public class ViewItemUserControl : UserControl
	{
		private bool _selected;

		// Raised for the host, which selects the item on a click.
		public event EventHandler ClickEvent;
		public event EventHandler DoubleClickEvent;
		public event EventHandler SelectRequestEvent;

		public WindowInformation WindowInformation { get; set; }

		public virtual bool Maximizable { get { return false; } }

		public virtual bool Selectable { get { return false; } }

		public virtual bool Selected
		{
			get { return _selected; }
			set { _selected = value; }
		}

		public virtual void Init()
		{
		}

		public virtual void Close()
		{
		}

		public virtual void Print()
		{
		}

		public void Print(string name, string information)
		{
			Trace.WriteLine("Print: " + name + ": " + information);
		}

		protected void FireClickEvent()
		{
			ClickEvent?.Invoke(this, EventArgs.Empty);
		}

		protected void FireDoubleClickEvent()
		{
			DoubleClickEvent?.Invoke(this, EventArgs.Empty);
		}

		protected void FireSelectRequestEvent()
		{
			SelectRequestEvent?.Invoke(this, EventArgs.Empty);
		}
	}
}

namespace VideoOS.Platform.UI
{
	public class ItemPickerForm : Form
	{
		private readonly ListBox _list = new ListBox { Dock = DockStyle.Fill, DisplayMember = "Name" };

		public ItemPickerForm()
		{
			Text = "Select camera";
			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
			Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
			Controls.AddRange(new Control[] { _list, ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
			_list.DoubleClick += (s, e) => { if (AutoAccept && SelectedItem != null) DialogResult = DialogResult.OK; };
		}

		public Guid KindFilter { get; set; }

		// A double-click on an item accepts it.
		public bool AutoAccept { get; set; }

		public Item SelectedItem { get { return _list.SelectedItem as Item; } }

		public void Init(List<Item> items)
		{
			foreach (Item item in items)
			{
				if (item.FQID.Kind == KindFilter)
					_list.Items.Add(item);
				Init(item.GetChildren());
			}
			if (_list.Items.Count > 0)
				_list.SelectedIndex = 0;
		}
	}
}
