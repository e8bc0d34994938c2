/*
 * A fixed dialog of three radio buttons, one per mount type, plus OK and Cancel. SetValue checks
 * the button whose text matches, and MountType reads the checked text back, or null when none is
 * checked.
 */
using System.Linq;
using System.Windows.Forms;

namespace AxisVideoDewarper.Client
{
	/// <summary>
	/// Asks how the fisheye camera is mounted: Ceiling, Wall or Desk.
	/// </summary>
	public class SelectMountTypeForm : Form
	{
		private readonly RadioButton[] _mountTypes;

		public SelectMountTypeForm()
		{
			Text = "Select mount position";
			ClientSize = new System.Drawing.Size(240, 150);
			FormBorderStyle = FormBorderStyle.FixedDialog;
			// With top docking, the button added last is docked first, so from the top they read
			// Ceiling, Wall, Desk.
			_mountTypes = new[] { "Desk", "Wall", "Ceiling" }.Select(m => new RadioButton { Text = m, Dock = DockStyle.Top }).ToArray();
			Button ok = new Button { Text = "OK", DialogResult = DialogResult.OK, Dock = DockStyle.Bottom };
			Button cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel, Dock = DockStyle.Bottom };
			Controls.AddRange(_mountTypes);
			Controls.AddRange(new Control[] { ok, cancel });
			AcceptButton = ok;
			CancelButton = cancel;
		}

		public string MountType
		{
			get { return _mountTypes.Where(m => m.Checked).Select(m => m.Text).FirstOrDefault(); }
		}

		public void SetValue(string mountType)
		{
			foreach (RadioButton m in _mountTypes)
				m.Checked = m.Text == mountType;
		}
	}
}
