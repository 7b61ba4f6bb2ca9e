/*
 * Hosts the remote-control window, with a status bar, a terminal screen and an on-screen keyboard,
 * as one shared instance reached through static members. GetSingletonHandler creates the window on
 * demand, and FormClosed clears the reference so the next request builds a fresh one. Load and the
 * screen's double-click apply colours taken from GALMERIX_Settings.
 */
using System;
using System.Windows.Forms;

using BrineVex.RemoteControl;

namespace BrineVex
{
	public partial class FormClient_RemoteControl : FormClient
	{
		public static FormClient_RemoteControl SingletonHandler { get; private set; }

		public UI_TerminalScreen TerminalScreen { get { return _ui_terminal_screen; } }
		public UI_TerminalKeyboard TerminalKeyboard { get { return _ui_terminal_keyboard; } }

		public FormClient_RemoteControl()
		{
			EnableLocationSettings = true;
			InitializeComponent();
			Program.GARDATORMod(this);
			ApplyLocalization();
		}

		public override void ApplyLocalization()
		{
			base.ApplyLocalization();

			Text = GALMERIX_Localization.GetCurrentLocalization("Remote control");
			_ui_remote_control_statuses.ApplyLocalization();
			_ui_terminal_screen.ApplyLocalization();
			_ui_terminal_keyboard.ApplyLocalization();
		}

		public static FormClient_RemoteControl GetSingletonHandler()
		{
			// A closed window has already cleared SingletonHandler, so only a window that is still
			// open is reused.
			if (SingletonHandler == null)
				SingletonHandler = Program.StartNewForm<FormClient_RemoteControl>();
			return SingletonHandler;
		}

		public static void CloseSingleForm()
		{
			// Invoke runs Close on the thread that owns the window, so this can be called from
			// another thread.
			if (SingletonHandler != null)
				SingletonHandler.Invoke((Action)(() => { SingletonHandler.Close(); }));
		}

		private void FormClient_RemoteControl_Load(object sender, EventArgs e)
		{
			_ui_terminal_screen.ImageFont = Properties.Resources.RemoteControl_DefaultFont;
			_ui_terminal_screen.BackColor = GALMERIX_Settings.RemoteControlBackColor;
			_ui_terminal_screen.ForeColor = GALMERIX_Settings.RemoteControlForeColor;
			_ui_terminal_keyboard.Focus();
		}

		private void FormClient_RemoteControl_FormClosed(object sender, FormClosedEventArgs e)
		{
			SingletonHandler = null;
		}

		private void _ui_terminal_screen_DoubleClick(object sender, EventArgs e)
		{
			FormClient_RemoteControl_ScreenColors form = new FormClient_RemoteControl_ScreenColors();
			if (form.ShowDialog(this) == DialogResult.OK)
			{
				_ui_terminal_screen.BackColor = GALMERIX_Settings.RemoteControlBackColor;
				_ui_terminal_screen.ForeColor = GALMERIX_Settings.RemoteControlForeColor;
			}
			// A form shown with ShowDialog is not disposed when it closes, hence the explicit
			// Dispose.
			form.Dispose();
		}
	}
}
