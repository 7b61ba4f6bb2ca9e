namespace BrineVex
{
	partial class FormClient_RemoteControl
	{
		private System.ComponentModel.IContainer components = null;

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		#region Windows Form Designer generated code

		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(FormClient_RemoteControl));
			this._timer_updater = new System.Windows.Forms.Timer(this.components);
			this._ui_remote_control_statuses = new UI_RemoteControlStatuses();
			this._ui_terminal_keyboard = new UI_TerminalKeyboard();
			this._ui_terminal_screen = new UI_TerminalScreen();
			this.SuspendLayout();
			// 
			// _timer_updater
			// 
			this._timer_updater.Enabled = true;
			this._timer_updater.Interval = 1;
			// 
			// _ui_remote_control_statuses
			// 
			this._ui_remote_control_statuses.BackColor = System.Drawing.Color.Black;
			this._ui_remote_control_statuses.Location = new System.Drawing.Point(5, 5);
			this._ui_remote_control_statuses.Name = "_ui_remote_control_statuses";
			this._ui_remote_control_statuses.Size = new System.Drawing.Size(512, 30);
			this._ui_remote_control_statuses.TabIndex = 0;
			// 
			// _ui_terminal_keyboard
			// 
			this._ui_terminal_keyboard.Location = new System.Drawing.Point(520, 3);
			this._ui_terminal_keyboard.Name = "_ui_terminal_keyboard";
			this._ui_terminal_keyboard.Size = new System.Drawing.Size(256, 295);
			this._ui_terminal_keyboard.TabIndex = 2;
			// 
			// _ui_terminal_screen
			// 
			this._ui_terminal_screen.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(240)))), ((int)(((byte)(248)))), ((int)(((byte)(255)))));
			this._ui_terminal_screen.ForeColor = System.Drawing.Color.FromArgb(((int)(((byte)(70)))), ((int)(((byte)(130)))), ((int)(((byte)(180)))));
			this._ui_terminal_screen.ImageFont = ((System.Drawing.Image)(resources.GetObject("_ui_terminal_screen.ImageFont")));
			this._ui_terminal_screen.Location = new System.Drawing.Point(5, 39);
			this._ui_terminal_screen.Name = "_ui_terminal_screen";
			this._ui_terminal_screen.Size = new System.Drawing.Size(512, 256);
			this._ui_terminal_screen.TabIndex = 1;
			this._ui_terminal_screen.DoubleClick += new System.EventHandler(this._ui_terminal_screen_DoubleClick);
			// 
			// FormClient_RemoteControl
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(779, 300);
			this.Controls.Add(this._ui_remote_control_statuses);
			this.Controls.Add(this._ui_terminal_keyboard);
			this.Controls.Add(this._ui_terminal_screen);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
			this.MaximizeBox = false;
			this.Name = "FormClient_RemoteControl";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormClient_RemoteControl_FormClosed);
			this.Load += new System.EventHandler(this.FormClient_RemoteControl_Load);
			this.ResumeLayout(false);
		}

		#endregion

		private System.Windows.Forms.Timer _timer_updater;
		private UI_TerminalScreen _ui_terminal_screen;
		private UI_TerminalKeyboard _ui_terminal_keyboard;
		private UI_RemoteControlStatuses _ui_remote_control_statuses;
	}
}
