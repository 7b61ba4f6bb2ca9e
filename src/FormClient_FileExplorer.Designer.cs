namespace BrineVex
{
	partial class FormClient_FileExplorer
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
			this._ts_tools = new System.Windows.Forms.ToolStrip();
			this._tsl_volume = new System.Windows.Forms.ToolStripLabel();
			this._tscb_volumes = new System.Windows.Forms.ToolStripComboBox();
			this._sc_main = new System.Windows.Forms.SplitContainer();
			this._tv_directories = new System.Windows.Forms.TreeView();
			this._lv_items = new System.Windows.Forms.ListView();
			this._ch_name = new System.Windows.Forms.ColumnHeader();
			this._ch_type = new System.Windows.Forms.ColumnHeader();
			this._ch_date = new System.Windows.Forms.ColumnHeader();
			this._ch_size = new System.Windows.Forms.ColumnHeader();
			this._ch_attributes = new System.Windows.Forms.ColumnHeader();
			this._ss_status = new System.Windows.Forms.StatusStrip();
			this._tssl_info = new System.Windows.Forms.ToolStripStatusLabel();
			this._ts_tools.SuspendLayout();
			this._sc_main.Panel1.SuspendLayout();
			this._sc_main.Panel2.SuspendLayout();
			this._sc_main.SuspendLayout();
			this._ss_status.SuspendLayout();
			this.SuspendLayout();
			// 
			// _ts_tools
			// 
			this._ts_tools.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this._tsl_volume,
			this._tscb_volumes});
			this._ts_tools.Location = new System.Drawing.Point(0, 0);
			this._ts_tools.Name = "_ts_tools";
			this._ts_tools.Size = new System.Drawing.Size(684, 25);
			this._ts_tools.TabIndex = 0;
			// 
			// _tsl_volume
			// 
			this._tsl_volume.Name = "_tsl_volume";
			// 
			// _tscb_volumes
			// 
			this._tscb_volumes.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
			this._tscb_volumes.Name = "_tscb_volumes";
			this._tscb_volumes.Size = new System.Drawing.Size(160, 25);
			this._tscb_volumes.SelectedIndexChanged += new System.EventHandler(this._tscb_volumes_SelectedIndexChanged);
			// 
			// _sc_main
			// 
			this._sc_main.Dock = System.Windows.Forms.DockStyle.Fill;
			this._sc_main.Location = new System.Drawing.Point(0, 25);
			this._sc_main.Name = "_sc_main";
			this._sc_main.Panel1.Controls.Add(this._tv_directories);
			this._sc_main.Panel2.Controls.Add(this._lv_items);
			this._sc_main.Size = new System.Drawing.Size(684, 414);
			this._sc_main.SplitterDistance = 220;
			this._sc_main.TabIndex = 1;
			// 
			// _tv_directories
			// 
			this._tv_directories.Dock = System.Windows.Forms.DockStyle.Fill;
			this._tv_directories.HideSelection = false;
			this._tv_directories.Name = "_tv_directories";
			this._tv_directories.ShowNodeToolTips = true;
			this._tv_directories.TabIndex = 0;
			this._tv_directories.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this._tv_directories_BeforeExpand);
			this._tv_directories.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this._tv_directories_AfterSelect);
			// 
			// _lv_items
			// 
			this._lv_items.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this._ch_name,
			this._ch_type,
			this._ch_date,
			this._ch_size,
			this._ch_attributes});
			this._lv_items.Dock = System.Windows.Forms.DockStyle.Fill;
			this._lv_items.FullRowSelect = true;
			this._lv_items.HideSelection = false;
			this._lv_items.Name = "_lv_items";
			this._lv_items.TabIndex = 1;
			this._lv_items.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this._lv_items_ColumnClick);
			this._lv_items.DoubleClick += new System.EventHandler(this._lv_items_DoubleClick);
			// 
			// _ch_name
			// 
			this._ch_name.Width = 180;
			// 
			// _ch_type
			// 
			this._ch_type.Width = 60;
			// 
			// _ch_date
			// 
			this._ch_date.Width = 130;
			// 
			// _ch_size
			// 
			this._ch_size.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
			this._ch_size.Width = 80;
			// 
			// _ch_attributes
			// 
			this._ch_attributes.Width = 70;
			// 
			// _ss_status
			// 
			this._ss_status.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this._tssl_info});
			this._ss_status.Location = new System.Drawing.Point(0, 439);
			this._ss_status.Name = "_ss_status";
			this._ss_status.Size = new System.Drawing.Size(684, 22);
			this._ss_status.TabIndex = 2;
			// 
			// _tssl_info
			// 
			this._tssl_info.Name = "_tssl_info";
			// 
			// FormClient_FileExplorer
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(684, 461);
			this.Controls.Add(this._sc_main);
			this.Controls.Add(this._ts_tools);
			this.Controls.Add(this._ss_status);
			this.KeyPreview = true;
			this.Name = "FormClient_FileExplorer";
			this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.FormClient_FileExplorer_FormClosed);
			this.Load += new System.EventHandler(this.FormClient_FileExplorer_Load);
			this.KeyDown += new System.Windows.Forms.KeyEventHandler(this.FormClient_FileExplorer_KeyDown);
			this._ts_tools.ResumeLayout(false);
			this._ts_tools.PerformLayout();
			this._sc_main.Panel1.ResumeLayout(false);
			this._sc_main.Panel2.ResumeLayout(false);
			this._sc_main.ResumeLayout(false);
			this._ss_status.ResumeLayout(false);
			this._ss_status.PerformLayout();
			this.ResumeLayout(false);
			this.PerformLayout();
		}

		#endregion

		private System.Windows.Forms.ToolStrip _ts_tools;
		private System.Windows.Forms.ToolStripLabel _tsl_volume;
		private System.Windows.Forms.ToolStripComboBox _tscb_volumes;
		private System.Windows.Forms.SplitContainer _sc_main;
		private System.Windows.Forms.TreeView _tv_directories;
		private System.Windows.Forms.ListView _lv_items;
		private System.Windows.Forms.ColumnHeader _ch_name;
		private System.Windows.Forms.ColumnHeader _ch_type;
		private System.Windows.Forms.ColumnHeader _ch_date;
		private System.Windows.Forms.ColumnHeader _ch_size;
		private System.Windows.Forms.ColumnHeader _ch_attributes;
		private System.Windows.Forms.StatusStrip _ss_status;
		private System.Windows.Forms.ToolStripStatusLabel _tssl_info;
	}
}
