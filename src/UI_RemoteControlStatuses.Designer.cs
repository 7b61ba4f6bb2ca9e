using System;
using System.Windows.Forms;
using BrineVex.RemoteControl;
using System.Drawing;
using System.Drawing.Imaging;

namespace BrineVex
{
	partial class UI_RemoteControlStatuses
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
			this.components = new System.ComponentModel.Container();
			this._timer_updater = new System.Windows.Forms.Timer(this.components);
			this.SuspendLayout();
			// 
			// _timer_updater
			// 
			this._timer_updater.Enabled = true;
			this._timer_updater.Interval = 1000;
			this._timer_updater.Tick += new System.EventHandler(this._timer_updater_Tick);
			// 
			// UI_RemoteControlStatuses
			// 
			this.DoubleBuffered = true;
			this.Name = "UI_RemoteControlStatuses";
			this.Size = new System.Drawing.Size(324, 24);
			this.Paint += new System.Windows.Forms.PaintEventHandler(this.UI_RemoteControlStatuses_Paint);
			this.ResumeLayout(false);
		}

		#endregion

		private GALMERIX_RemoteControl.CStatus _status;
		private bool _is_penaly;
		private bool _is_ever_updated;
		private bool _is_flashing;
		private int _updater_counter;
		private System.Windows.Forms.Timer _timer_updater;
		private readonly Image _img_internet_icon = Properties.Resources.RemoteControl_InternetIcon;
		private readonly Image _img_modem_antena_icon = Properties.Resources.RemoteControl_ModemAntenaIcon;
		private readonly Image _img_modem_simcard_icon = Properties.Resources.RemoteControl_ModemSimCardIcon;
		private readonly Image _img_modem_network_icon = Properties.Resources.RemoteControl_ModemNetworkIcon;
		private readonly Image _img_wifi_icon = Properties.Resources.RemoteControl_WiFiIcon;
		private readonly Image _img_pc_icon = Properties.Resources.RemoteControl_PCIcon;
		private readonly Image _img_ethernet_icon = Properties.Resources.RemoteControl_EthernetIcon;
	}
}
