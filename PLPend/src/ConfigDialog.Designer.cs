namespace PLPend
{
	using System.Drawing;
	using System.ComponentModel;
	using System.Windows.Forms;

	public class ConfigDialog : System.Windows.Forms.Form
	{
		private System.Windows.Forms.Label label1;
        private System.ComponentModel.Container components;

		public ConfigDialog()
		{
			//
			// Required for Windows Form Designer support
			//
			InitializeComponent();
		}

		/// <summary>
		/// Clean up any resources being used.
		/// </summary>
		protected override void Dispose( bool disposing )
		{
			if( disposing )
			{
				if (components != null) 
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}

		#region Windows Form Designer generated code
		/// <summary>
		/// Required method for Designer support - do not modify
		/// the contents of this method with the code editor.
		/// </summary>
		private void InitializeComponent()
		{
			this.label1 = new System.Windows.Forms.Label();
			this.SuspendLayout();
			// 
			// label1
			// 
			this.label1.AutoSize = true;
			this.label1.Location = new System.Drawing.Point(19, 36);
			this.label1.Name = "label1";
			this.label1.Size = new System.Drawing.Size(205, 26);
			this.label1.TabIndex = 0;
			this.label1.Text = "Configuration Screens Are Now Accessed\r\nThrough The \'PlugIn Control\' Menu";
			this.label1.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
			// 
			// ConfigDialog
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(242, 98);
			this.Controls.Add(this.label1);
			this.Name = "ConfigDialog";
			this.Text = "ConfigDialog";
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		#endregion
	}
}
