using System;
using System.Drawing;
using System.Windows.Forms;

using BrineVex.FileExplorer;
using EConfirmResult = BrineVex.FileExplorer.GALMERIX_FileExplorer.CConfirmation.EConfirmResult;

namespace BrineVex
{
    /// <summary>
    /// The question a file task asks the user: one button for each answer the token accepts.
    /// </summary>
    public class FormClient_FileExplorer_Confirmations : FormClient
    {
        private EConfirmResult _confirm_result = EConfirmResult.Abort;

        /// <summary>
        /// The dialog is shown on the owner's UI thread, whichever thread asks. Closing it without
        /// a button answers Abort.
        /// </summary>
        public static GALMERIX_FileExplorer.CConfirmation GenerateConfirmation(Control owner, bool is_to_all_possible = false)
        {
            return new GALMERIX_FileExplorer.CConfirmation((confirmation_token, confirm_result_asked) =>
            {
                EConfirmResult confirm_result = EConfirmResult.Abort;
                owner.Invoke((Action)(() =>
                {
                    using (FormClient_FileExplorer_Confirmations form = new FormClient_FileExplorer_Confirmations(confirmation_token, confirm_result_asked, is_to_all_possible))
                    {
                        form.ShowDialog(owner);
                        confirm_result = form._confirm_result;
                    }
                }));
                return confirm_result;
            });
        }

        public FormClient_FileExplorer_Confirmations(GALMERIX_FileExplorer.CConfirmation.SConfirmationToken confirmation_token, EConfirmResult confirm_result_asked, bool is_to_all_possible)
        {
            InitializeComponent();
            Program.GARDATORMod(this);

            Text = GALMERIX_Localization.GetCurrentLocalization("Confirmation");
            _lab_message.Text = confirmation_token.Message;
            switch (confirmation_token.Icon)
            {
                case GALMERIX_FileExplorer.CConfirmation.EIcon.Information: _pb_icon.Image = SystemIcons.Information.ToBitmap(); break;
                case GALMERIX_FileExplorer.CConfirmation.EIcon.Question: _pb_icon.Image = SystemIcons.Question.ToBitmap(); break;
                case GALMERIX_FileExplorer.CConfirmation.EIcon.Warning: _pb_icon.Image = SystemIcons.Warning.ToBitmap(); break;
                case GALMERIX_FileExplorer.CConfirmation.EIcon.Error: _pb_icon.Image = SystemIcons.Error.ToBitmap(); break;
            }
            _cb_to_all.Text = GALMERIX_Localization.GetCurrentLocalization("Do this for all");
            _cb_to_all.Visible = is_to_all_possible;

            // The flow panel runs right to left, so Abort ends up rightmost.
            foreach (EConfirmResult confirm_result in new[] { EConfirmResult.Abort, EConfirmResult.Retry, EConfirmResult.Skip, EConfirmResult.Yes })
            {
                if ((confirmation_token.AcceptableResults & confirm_result) != confirm_result)
                    continue;
                Button button = new Button { Text = GALMERIX_Localization.GetCurrentLocalization(confirm_result.ToString()), Tag = confirm_result };
                button.Click += _btn_Click;
                _flp_buttons.Controls.Add(button);
                // The answer given last time for this kind of question is the default button.
                if (confirm_result == confirm_result_asked)
                    AcceptButton = button;
            }
        }

        private void _btn_Click(object sender, EventArgs e)
        {
            _confirm_result = (EConfirmResult)((Button)sender).Tag;
            if (_cb_to_all.Checked)
                _confirm_result |= EConfirmResult.ToAll;
            DialogResult = DialogResult.OK;
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this._pb_icon = new System.Windows.Forms.PictureBox();
            this._lab_message = new System.Windows.Forms.Label();
            this._cb_to_all = new System.Windows.Forms.CheckBox();
            this._flp_buttons = new System.Windows.Forms.FlowLayoutPanel();
            this.SuspendLayout();
            // 
            // _pb_icon
            // 
            this._pb_icon.Location = new System.Drawing.Point(12, 12);
            this._pb_icon.Name = "_pb_icon";
            this._pb_icon.Size = new System.Drawing.Size(32, 32);
            // 
            // _lab_message
            // 
            this._lab_message.Location = new System.Drawing.Point(56, 12);
            this._lab_message.Name = "_lab_message";
            this._lab_message.Size = new System.Drawing.Size(316, 72);
            // 
            // _cb_to_all
            // 
            this._cb_to_all.Location = new System.Drawing.Point(56, 88);
            this._cb_to_all.Name = "_cb_to_all";
            this._cb_to_all.Size = new System.Drawing.Size(316, 20);
            // 
            // _flp_buttons
            // 
            this._flp_buttons.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this._flp_buttons.Location = new System.Drawing.Point(12, 114);
            this._flp_buttons.Name = "_flp_buttons";
            this._flp_buttons.Size = new System.Drawing.Size(360, 32);
            // 
            // FormClient_FileExplorer_Confirmations
            // 
            this.ClientSize = new System.Drawing.Size(384, 156);
            this.Controls.Add(this._pb_icon);
            this.Controls.Add(this._lab_message);
            this.Controls.Add(this._cb_to_all);
            this.Controls.Add(this._flp_buttons);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormClient_FileExplorer_Confirmations";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.PictureBox _pb_icon;
        private System.Windows.Forms.Label _lab_message;
        private System.Windows.Forms.CheckBox _cb_to_all;
        private System.Windows.Forms.FlowLayoutPanel _flp_buttons;
    }
}
