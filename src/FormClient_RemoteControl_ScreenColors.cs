using System;
using System.Drawing;
using System.Windows.Forms;

namespace BrineVex
{
	/// <summary>
	/// Picks the remote control screen's colours. They are stored in the settings on OK only.
	/// </summary>
	public class FormClient_RemoteControl_ScreenColors : FormClient
	{
		public FormClient_RemoteControl_ScreenColors()
		{
			InitializeComponent();
			Program.GARDATORMod(this);
			_btn_back_color.BackColor = GALMERIX_Settings.RemoteControlBackColor;
			_btn_fore_color.BackColor = GALMERIX_Settings.RemoteControlForeColor;
			ApplyLocalization();
		}

		public override void ApplyLocalization()
		{
			base.ApplyLocalization();

			Text = GALMERIX_Localization.GetCurrentLocalization("Screen colors");
			_lab_back_color.Text = GALMERIX_Localization.GetCurrentLocalization("Background");
			_lab_fore_color.Text = GALMERIX_Localization.GetCurrentLocalization("Foreground");
			_btn_ok.Text = GALMERIX_Localization.GetCurrentLocalization("OK");
			_btn_cancel.Text = GALMERIX_Localization.GetCurrentLocalization("Cancel");
		}

		private void _btn_color_Click(object sender, EventArgs e)
		{
			Button button = (Button)sender;
			using (ColorDialog dialog = new ColorDialog())
			{
				dialog.Color = button.BackColor;
				if (dialog.ShowDialog(this) == DialogResult.OK)
					button.BackColor = dialog.Color;
			}
		}

		private void _btn_ok_Click(object sender, EventArgs e)
		{
			GALMERIX_Settings.RemoteControlBackColor = _btn_back_color.BackColor;
			GALMERIX_Settings.RemoteControlForeColor = _btn_fore_color.BackColor;
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this._lab_back_color = new System.Windows.Forms.Label();
			this._lab_fore_color = new System.Windows.Forms.Label();
			this._btn_back_color = new System.Windows.Forms.Button();
			this._btn_fore_color = new System.Windows.Forms.Button();
			this._btn_ok = new System.Windows.Forms.Button();
			this._btn_cancel = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// _lab_back_color
			// 
			this._lab_back_color.Location = new System.Drawing.Point(12, 15);
			this._lab_back_color.Name = "_lab_back_color";
			this._lab_back_color.Size = new System.Drawing.Size(110, 20);
			// 
			// _btn_back_color
			// 
			this._btn_back_color.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._btn_back_color.Location = new System.Drawing.Point(128, 12);
			this._btn_back_color.Name = "_btn_back_color";
			this._btn_back_color.Size = new System.Drawing.Size(75, 23);
			this._btn_back_color.TabIndex = 0;
			this._btn_back_color.Click += new System.EventHandler(this._btn_color_Click);
			// 
			// _lab_fore_color
			// 
			this._lab_fore_color.Location = new System.Drawing.Point(12, 44);
			this._lab_fore_color.Name = "_lab_fore_color";
			this._lab_fore_color.Size = new System.Drawing.Size(110, 20);
			// 
			// _btn_fore_color
			// 
			this._btn_fore_color.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
			this._btn_fore_color.Location = new System.Drawing.Point(128, 41);
			this._btn_fore_color.Name = "_btn_fore_color";
			this._btn_fore_color.Size = new System.Drawing.Size(75, 23);
			this._btn_fore_color.TabIndex = 1;
			this._btn_fore_color.Click += new System.EventHandler(this._btn_color_Click);
			// 
			// _btn_ok
			// 
			this._btn_ok.DialogResult = System.Windows.Forms.DialogResult.OK;
			this._btn_ok.Location = new System.Drawing.Point(47, 76);
			this._btn_ok.Name = "_btn_ok";
			this._btn_ok.Size = new System.Drawing.Size(75, 23);
			this._btn_ok.TabIndex = 2;
			this._btn_ok.Click += new System.EventHandler(this._btn_ok_Click);
			// 
			// _btn_cancel
			// 
			this._btn_cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this._btn_cancel.Location = new System.Drawing.Point(128, 76);
			this._btn_cancel.Name = "_btn_cancel";
			this._btn_cancel.Size = new System.Drawing.Size(75, 23);
			this._btn_cancel.TabIndex = 3;
			// 
			// FormClient_RemoteControl_ScreenColors
			// 
			this.AcceptButton = this._btn_ok;
			this.CancelButton = this._btn_cancel;
			this.ClientSize = new System.Drawing.Size(215, 111);
			this.Controls.Add(this._lab_back_color);
			this.Controls.Add(this._btn_back_color);
			this.Controls.Add(this._lab_fore_color);
			this.Controls.Add(this._btn_fore_color);
			this.Controls.Add(this._btn_ok);
			this.Controls.Add(this._btn_cancel);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "FormClient_RemoteControl_ScreenColors";
			this.ShowInTaskbar = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			this.ResumeLayout(false);
		}

		#endregion

		private System.Windows.Forms.Label _lab_back_color;
		private System.Windows.Forms.Label _lab_fore_color;
		private System.Windows.Forms.Button _btn_back_color;
		private System.Windows.Forms.Button _btn_fore_color;
		private System.Windows.Forms.Button _btn_ok;
		private System.Windows.Forms.Button _btn_cancel;
	}
}
