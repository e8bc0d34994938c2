namespace AxisVideoDewarper.Client
{
	partial class AxisDewarperViewItemUserControl
	{
		/// <summary> 
		/// Required designer variable.
		/// </summary>
		private System.ComponentModel.IContainer components = null;

		/// <summary> 
		/// Clean up any resources being used.
		/// </summary>
		/// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Component Designer generated code

		/// <summary> 
		/// Required method for Designer support - do not modify 
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(AxisDewarperViewItemUserControl));
			this.label1 = new System.Windows.Forms.Label();
			this.labelName = new System.Windows.Forms.Label();
			this.panelTitleBar = new System.Windows.Forms.Panel();
			this.pictureBox = new System.Windows.Forms.PictureBox();
			this.panelMain = new System.Windows.Forms.Panel();
			this.panelTitleBar.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox)).BeginInit();
			this.panelMain.SuspendLayout();
			this.SuspendLayout();
			// 
			// label1
			// 
			resources.ApplyResources(this.label1, "label1");
			this.label1.Name = "label1";
			this.label1.Click += new System.EventHandler(this.OnClick);
			// 
			// labelName
			// 
			resources.ApplyResources(this.labelName, "labelName");
			this.labelName.Name = "labelName";
			this.labelName.Click += new System.EventHandler(this.OnClick);
			// 
			// panelTitleBar
			// 
			resources.ApplyResources(this.panelTitleBar, "panelTitleBar");
			this.panelTitleBar.BackColor = System.Drawing.Color.ForestGreen;
			this.panelTitleBar.Controls.Add(this.label1);
			this.panelTitleBar.Controls.Add(this.labelName);
			this.panelTitleBar.Name = "panelTitleBar";
			// 
			// pictureBox
			// 
			resources.ApplyResources(this.pictureBox, "pictureBox");
			this.pictureBox.Name = "pictureBox";
			this.pictureBox.TabStop = false;
			this.pictureBox.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.pictureBox_MouseDoubleClick);
			this.pictureBox.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ViewItemUserControlKeyDown);
			this.pictureBox.MouseMove += new System.Windows.Forms.MouseEventHandler(this.pictureBox_MouseMove);
			this.pictureBox.MouseWheel += new System.Windows.Forms.MouseEventHandler(this.pictureBox_MouseWheel);
			this.pictureBox.Click += new System.EventHandler(this.OnClick);
			this.pictureBox.MouseClick += new System.Windows.Forms.MouseEventHandler(this.ViewItemUserControlMouseClick);
			this.pictureBox.MouseDown += new System.Windows.Forms.MouseEventHandler(this.pictureBox_MouseDown);
			this.pictureBox.MouseUp += new System.Windows.Forms.MouseEventHandler(this.pictureBox_MouseUp);
			this.pictureBox.Resize += new System.EventHandler(this.OnResizePictureBox);
			// 
			// panelMain
			// 
			resources.ApplyResources(this.panelMain, "panelMain");
			this.panelMain.Controls.Add(this.pictureBox);
			this.panelMain.Name = "panelMain";
			this.panelMain.Click += new System.EventHandler(this.OnClick);
			// 
			// AxisDewarperViewItemUserControl
			// 
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.None;
			this.BackColor = System.Drawing.Color.White;
			this.Controls.Add(this.panelMain);
			this.Controls.Add(this.panelTitleBar);
			resources.ApplyResources(this, "$this");
			this.Name = "AxisDewarperViewItemUserControl";
			this.Enter += new System.EventHandler(this.AxisDewarperViewItemUserControl_Enter);
			this.Leave += new System.EventHandler(this.AxisDewarperViewItemUserControl_Leave);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.ViewItemUserControlKeyDown);
			this.MouseDown += new System.Windows.Forms.MouseEventHandler(this.AxisDewarperViewItemUserControl_MouseDown);
			this.MouseMove += new System.Windows.Forms.MouseEventHandler(this.AxisDewarperViewItemUserControl_MouseMove);
			this.MouseWheel += new System.Windows.Forms.MouseEventHandler(this.ViewItemUserControlMouseWheel);
			this.Resize += new System.EventHandler(this.OnResize);
			this.panelTitleBar.ResumeLayout(false);
			this.panelTitleBar.PerformLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox)).EndInit();
			this.panelMain.ResumeLayout(false);
			this.ResumeLayout(false);

		}

		#endregion
		private System.Windows.Forms.Label label1;
		private System.Windows.Forms.Label labelName;
		private System.Windows.Forms.Panel panelTitleBar;
		private System.Windows.Forms.PictureBox pictureBox;
		private System.Windows.Forms.Panel panelMain;

	}
}
