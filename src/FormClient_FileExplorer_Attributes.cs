using System;
using System.Windows.Forms;

using BrineVex.FileExplorer;

namespace BrineVex
{
    /// <summary>
    /// Asks for the time and the read-only, hidden, system and archive flags of device entries.
    /// </summary>
    public class FormClient_FileExplorer_Attributes : FormClient
    {
        public DateTime TimeStamp { get { return _dtp_timestamp.Value; } }

        public GALMERIX_FileExplorer.EAttributes Attributes
        {
            get
            {
                GALMERIX_FileExplorer.EAttributes attributes = GALMERIX_FileExplorer.EAttributes.None;
                foreach (CheckBox check_box in new[] { _cb_readonly, _cb_hidden, _cb_system, _cb_archive })
                    if (check_box.Checked)
                        attributes |= (GALMERIX_FileExplorer.EAttributes)check_box.Tag;
                return attributes;
            }
        }

        public FormClient_FileExplorer_Attributes(DateTime timestamp, GALMERIX_FileExplorer.EAttributes attributes)
        {
            InitializeComponent();
            Program.GARDATORMod(this);

            // A time the device could not give arrives as tick 0, which the picker can't show.
            _dtp_timestamp.Value = timestamp < DateTimePicker.MinimumDateTime ? DateTime.Now : timestamp;
            foreach (CheckBox check_box in new[] { _cb_readonly, _cb_hidden, _cb_system, _cb_archive })
                check_box.Checked = (attributes & (GALMERIX_FileExplorer.EAttributes)check_box.Tag) != 0;

            Text = GALMERIX_Localization.GetCurrentLocalization("Attributes");
            _cb_readonly.Text = GALMERIX_Localization.GetCurrentLocalization("Read only");
            _cb_hidden.Text = GALMERIX_Localization.GetCurrentLocalization("Hidden");
            _cb_system.Text = GALMERIX_Localization.GetCurrentLocalization("System");
            _cb_archive.Text = GALMERIX_Localization.GetCurrentLocalization("Archive");
            _btn_ok.Text = GALMERIX_Localization.GetCurrentLocalization("OK");
            _btn_cancel.Text = GALMERIX_Localization.GetCurrentLocalization("Cancel");
        }

        #region Windows Form Designer generated code

        private void InitializeComponent()
        {
            this._dtp_timestamp = new System.Windows.Forms.DateTimePicker();
            this._cb_readonly = new System.Windows.Forms.CheckBox();
            this._cb_hidden = new System.Windows.Forms.CheckBox();
            this._cb_system = new System.Windows.Forms.CheckBox();
            this._cb_archive = new System.Windows.Forms.CheckBox();
            this._btn_ok = new System.Windows.Forms.Button();
            this._btn_cancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // _dtp_timestamp
            // 
            this._dtp_timestamp.CustomFormat = "yyyy-MM-dd HH:mm:ss";
            this._dtp_timestamp.Format = System.Windows.Forms.DateTimePickerFormat.Custom;
            this._dtp_timestamp.Location = new System.Drawing.Point(12, 12);
            this._dtp_timestamp.Name = "_dtp_timestamp";
            this._dtp_timestamp.Size = new System.Drawing.Size(200, 20);
            this._dtp_timestamp.TabIndex = 0;
            // 
            // _cb_readonly
            // 
            this._cb_readonly.Location = new System.Drawing.Point(12, 42);
            this._cb_readonly.Name = "_cb_readonly";
            this._cb_readonly.Size = new System.Drawing.Size(200, 20);
            this._cb_readonly.TabIndex = 1;
            this._cb_readonly.Tag = GALMERIX_FileExplorer.EAttributes.AM_RDO;
            // 
            // _cb_hidden
            // 
            this._cb_hidden.Location = new System.Drawing.Point(12, 64);
            this._cb_hidden.Name = "_cb_hidden";
            this._cb_hidden.Size = new System.Drawing.Size(200, 20);
            this._cb_hidden.TabIndex = 2;
            this._cb_hidden.Tag = GALMERIX_FileExplorer.EAttributes.AM_HID;
            // 
            // _cb_system
            // 
            this._cb_system.Location = new System.Drawing.Point(12, 86);
            this._cb_system.Name = "_cb_system";
            this._cb_system.Size = new System.Drawing.Size(200, 20);
            this._cb_system.TabIndex = 3;
            this._cb_system.Tag = GALMERIX_FileExplorer.EAttributes.AM_WRO;
            // 
            // _cb_archive
            // 
            this._cb_archive.Location = new System.Drawing.Point(12, 108);
            this._cb_archive.Name = "_cb_archive";
            this._cb_archive.Size = new System.Drawing.Size(200, 20);
            this._cb_archive.TabIndex = 4;
            this._cb_archive.Tag = GALMERIX_FileExplorer.EAttributes.AM_ARC;
            // 
            // _btn_ok
            // 
            this._btn_ok.DialogResult = System.Windows.Forms.DialogResult.OK;
            this._btn_ok.Location = new System.Drawing.Point(56, 140);
            this._btn_ok.Name = "_btn_ok";
            this._btn_ok.Size = new System.Drawing.Size(75, 23);
            this._btn_ok.TabIndex = 5;
            // 
            // _btn_cancel
            // 
            this._btn_cancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this._btn_cancel.Location = new System.Drawing.Point(137, 140);
            this._btn_cancel.Name = "_btn_cancel";
            this._btn_cancel.Size = new System.Drawing.Size(75, 23);
            this._btn_cancel.TabIndex = 6;
            // 
            // FormClient_FileExplorer_Attributes
            // 
            this.AcceptButton = this._btn_ok;
            this.CancelButton = this._btn_cancel;
            this.ClientSize = new System.Drawing.Size(224, 175);
            this.Controls.Add(this._dtp_timestamp);
            this.Controls.Add(this._cb_readonly);
            this.Controls.Add(this._cb_hidden);
            this.Controls.Add(this._cb_system);
            this.Controls.Add(this._cb_archive);
            this.Controls.Add(this._btn_ok);
            this.Controls.Add(this._btn_cancel);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "FormClient_FileExplorer_Attributes";
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.ResumeLayout(false);
        }

        #endregion

        private System.Windows.Forms.DateTimePicker _dtp_timestamp;
        private System.Windows.Forms.CheckBox _cb_readonly;
        private System.Windows.Forms.CheckBox _cb_hidden;
        private System.Windows.Forms.CheckBox _cb_system;
        private System.Windows.Forms.CheckBox _cb_archive;
        private System.Windows.Forms.Button _btn_ok;
        private System.Windows.Forms.Button _btn_cancel;
    }
}
