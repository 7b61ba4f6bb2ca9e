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
			this._cms_items = new System.Windows.Forms.ContextMenuStrip(this.components);
			this._tsmi_copy = new System.Windows.Forms.ToolStripMenuItem();
			this._tsmi_cut = new System.Windows.Forms.ToolStripMenuItem();
			this._tsmi_paste = new System.Windows.Forms.ToolStripMenuItem();
			this._tss_transfer = new System.Windows.Forms.ToolStripSeparator();
			this._tsmi_download_to = new System.Windows.Forms.ToolStripMenuItem();
			this._tsmi_upload = new System.Windows.Forms.ToolStripMenuItem();
			this._tss_edit = new System.Windows.Forms.ToolStripSeparator();
			this._tsmi_edit = new System.Windows.Forms.ToolStripMenuItem();
			this._tsmi_new_folder = new System.Windows.Forms.ToolStripMenuItem();
			this._tsmi_rename = new System.Windows.Forms.ToolStripMenuItem();
			this._tsmi_delete = new System.Windows.Forms.ToolStripMenuItem();
			this._tsmi_attributes = new System.Windows.Forms.ToolStripMenuItem();
			this._tss_device = new System.Windows.Forms.ToolStripSeparator();
			this._tsmi_format = new System.Windows.Forms.ToolStripMenuItem();
			this._tsmi_view = new System.Windows.Forms.ToolStripMenuItem();
			this._tsmi_view_details = new System.Windows.Forms.ToolStripMenuItem();
			this._tsmi_view_list = new System.Windows.Forms.ToolStripMenuItem();
			this._tsmi_view_small_icons = new System.Windows.Forms.ToolStripMenuItem();
			this._tsmi_view_large_icons = new System.Windows.Forms.ToolStripMenuItem();
			this._timer_watched = new System.Windows.Forms.Timer(this.components);
			this._ss_status = new System.Windows.Forms.StatusStrip();
			this._tssl_info = new System.Windows.Forms.ToolStripStatusLabel();
			this._ts_tools.SuspendLayout();
			this._sc_main.Panel1.SuspendLayout();
			this._sc_main.Panel2.SuspendLayout();
			this._sc_main.SuspendLayout();
			this._cms_items.SuspendLayout();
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
			this._tv_directories.AllowDrop = true;
			this._tv_directories.ContextMenuStrip = this._cms_items;
			this._tv_directories.Dock = System.Windows.Forms.DockStyle.Fill;
			this._tv_directories.HideSelection = false;
			this._tv_directories.Name = "_tv_directories";
			this._tv_directories.ShowNodeToolTips = true;
			this._tv_directories.TabIndex = 0;
			this._tv_directories.BeforeExpand += new System.Windows.Forms.TreeViewCancelEventHandler(this._tv_directories_BeforeExpand);
			this._tv_directories.AfterSelect += new System.Windows.Forms.TreeViewEventHandler(this._tv_directories_AfterSelect);
			this._tv_directories.DragDrop += new System.Windows.Forms.DragEventHandler(this._tv_directories_DragDrop);
			this._tv_directories.DragEnter += new System.Windows.Forms.DragEventHandler(this._DragOver);
			this._tv_directories.DragOver += new System.Windows.Forms.DragEventHandler(this._DragOver);
			// 
			// _lv_items
			// 
			this._lv_items.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
			this._ch_name,
			this._ch_type,
			this._ch_date,
			this._ch_size,
			this._ch_attributes});
			this._lv_items.AllowDrop = true;
			this._lv_items.ContextMenuStrip = this._cms_items;
			this._lv_items.Dock = System.Windows.Forms.DockStyle.Fill;
			this._lv_items.FullRowSelect = true;
			this._lv_items.LabelEdit = true;
			this._lv_items.HideSelection = false;
			this._lv_items.Name = "_lv_items";
			this._lv_items.TabIndex = 1;
			this._lv_items.ColumnClick += new System.Windows.Forms.ColumnClickEventHandler(this._lv_items_ColumnClick);
			this._lv_items.DoubleClick += new System.EventHandler(this._lv_items_DoubleClick);
			this._lv_items.BeforeLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this._lv_items_BeforeLabelEdit);
			this._lv_items.AfterLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this._lv_items_AfterLabelEdit);
			this._lv_items.ItemDrag += new System.Windows.Forms.ItemDragEventHandler(this._lv_items_ItemDrag);
			this._lv_items.QueryContinueDrag += new System.Windows.Forms.QueryContinueDragEventHandler(this._lv_items_QueryContinueDrag);
			this._lv_items.DragDrop += new System.Windows.Forms.DragEventHandler(this._lv_items_DragDrop);
			this._lv_items.DragEnter += new System.Windows.Forms.DragEventHandler(this._DragOver);
			this._lv_items.DragOver += new System.Windows.Forms.DragEventHandler(this._DragOver);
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
			// _cms_items
			// 
			this._cms_items.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this._tsmi_copy,
			this._tsmi_cut,
			this._tsmi_paste,
			this._tss_transfer,
			this._tsmi_download_to,
			this._tsmi_upload,
			this._tss_edit,
			this._tsmi_edit,
			this._tsmi_new_folder,
			this._tsmi_rename,
			this._tsmi_delete,
			this._tsmi_attributes,
			this._tss_device,
			this._tsmi_format,
			this._tsmi_view});
			this._cms_items.Name = "_cms_items";
			// 
			// _tsmi_copy
			// 
			this._tsmi_copy.Name = "_tsmi_copy";
			this._tsmi_copy.ShortcutKeyDisplayString = "Ctrl+C";
			this._tsmi_copy.Click += new System.EventHandler(this._tsmi_copy_Click);
			// 
			// _tsmi_cut
			// 
			this._tsmi_cut.Name = "_tsmi_cut";
			this._tsmi_cut.ShortcutKeyDisplayString = "Ctrl+X";
			this._tsmi_cut.Click += new System.EventHandler(this._tsmi_cut_Click);
			// 
			// _tsmi_paste
			// 
			this._tsmi_paste.Name = "_tsmi_paste";
			this._tsmi_paste.ShortcutKeyDisplayString = "Ctrl+V";
			this._tsmi_paste.Click += new System.EventHandler(this._tsmi_paste_Click);
			// 
			// _tss_transfer
			// 
			this._tss_transfer.Name = "_tss_transfer";
			// 
			// _tsmi_download_to
			// 
			this._tsmi_download_to.Name = "_tsmi_download_to";
			this._tsmi_download_to.Click += new System.EventHandler(this._tsmi_download_to_Click);
			// 
			// _tsmi_upload
			// 
			this._tsmi_upload.Name = "_tsmi_upload";
			this._tsmi_upload.Click += new System.EventHandler(this._tsmi_upload_Click);
			// 
			// _tsmi_edit
			// 
			this._tsmi_edit.Name = "_tsmi_edit";
			this._tsmi_edit.ShortcutKeyDisplayString = "Enter";
			this._tsmi_edit.Click += new System.EventHandler(this._tsmi_edit_Click);
			// 
			// _tsmi_new_folder
			// 
			this._tsmi_new_folder.Name = "_tsmi_new_folder";
			this._tsmi_new_folder.ShortcutKeyDisplayString = "Ctrl+Shift+N";
			this._tsmi_new_folder.Click += new System.EventHandler(this._tsmi_new_folder_Click);
			// 
			// _tsmi_rename
			// 
			this._tsmi_rename.Name = "_tsmi_rename";
			this._tsmi_rename.ShortcutKeyDisplayString = "F2";
			this._tsmi_rename.Click += new System.EventHandler(this._tsmi_rename_Click);
			// 
			// _tsmi_delete
			// 
			this._tsmi_delete.Name = "_tsmi_delete";
			this._tsmi_delete.ShortcutKeyDisplayString = "Del";
			this._tsmi_delete.Click += new System.EventHandler(this._tsmi_delete_Click);
			// 
			// _tsmi_attributes
			// 
			this._tsmi_attributes.Name = "_tsmi_attributes";
			this._tsmi_attributes.ShortcutKeyDisplayString = "Alt+Enter";
			this._tsmi_attributes.Click += new System.EventHandler(this._tsmi_attributes_Click);
			// 
			// _tsmi_format
			// 
			this._tsmi_format.Name = "_tsmi_format";
			this._tsmi_format.Click += new System.EventHandler(this._tsmi_format_Click);
			// 
			// _tsmi_view
			// 
			this._tsmi_view.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
			this._tsmi_view_details,
			this._tsmi_view_list,
			this._tsmi_view_small_icons,
			this._tsmi_view_large_icons});
			this._tsmi_view.Name = "_tsmi_view";
			this._tsmi_view.DropDownOpening += new System.EventHandler(this._tsmi_view_DropDownOpening);
			// 
			// _tsmi_view_details
			// 
			this._tsmi_view_details.Name = "_tsmi_view_details";
			this._tsmi_view_details.Tag = System.Windows.Forms.View.Details;
			this._tsmi_view_details.Click += new System.EventHandler(this._tsmi_view_Click);
			// 
			// _tsmi_view_list
			// 
			this._tsmi_view_list.Name = "_tsmi_view_list";
			this._tsmi_view_list.Tag = System.Windows.Forms.View.List;
			this._tsmi_view_list.Click += new System.EventHandler(this._tsmi_view_Click);
			// 
			// _tsmi_view_small_icons
			// 
			this._tsmi_view_small_icons.Name = "_tsmi_view_small_icons";
			this._tsmi_view_small_icons.Tag = System.Windows.Forms.View.SmallIcon;
			this._tsmi_view_small_icons.Click += new System.EventHandler(this._tsmi_view_Click);
			// 
			// _tsmi_view_large_icons
			// 
			this._tsmi_view_large_icons.Name = "_tsmi_view_large_icons";
			this._tsmi_view_large_icons.Tag = System.Windows.Forms.View.LargeIcon;
			this._tsmi_view_large_icons.Click += new System.EventHandler(this._tsmi_view_Click);
			// 
			// _timer_watched
			// 
			this._timer_watched.Enabled = true;
			this._timer_watched.Interval = 1000;
			this._timer_watched.Tick += new System.EventHandler(this._timer_watched_Tick);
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
			this._cms_items.ResumeLayout(false);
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
		private System.Windows.Forms.ContextMenuStrip _cms_items;
		private System.Windows.Forms.ToolStripMenuItem _tsmi_copy;
		private System.Windows.Forms.ToolStripMenuItem _tsmi_cut;
		private System.Windows.Forms.ToolStripMenuItem _tsmi_paste;
		private System.Windows.Forms.ToolStripSeparator _tss_transfer;
		private System.Windows.Forms.ToolStripMenuItem _tsmi_download_to;
		private System.Windows.Forms.ToolStripMenuItem _tsmi_upload;
		private System.Windows.Forms.ToolStripSeparator _tss_edit;
		private System.Windows.Forms.ToolStripMenuItem _tsmi_edit;
		private System.Windows.Forms.ToolStripMenuItem _tsmi_new_folder;
		private System.Windows.Forms.ToolStripMenuItem _tsmi_rename;
		private System.Windows.Forms.ToolStripMenuItem _tsmi_delete;
		private System.Windows.Forms.ToolStripMenuItem _tsmi_attributes;
		private System.Windows.Forms.ToolStripSeparator _tss_device;
		private System.Windows.Forms.ToolStripMenuItem _tsmi_format;
		private System.Windows.Forms.ToolStripMenuItem _tsmi_view;
		private System.Windows.Forms.ToolStripMenuItem _tsmi_view_details;
		private System.Windows.Forms.ToolStripMenuItem _tsmi_view_list;
		private System.Windows.Forms.ToolStripMenuItem _tsmi_view_small_icons;
		private System.Windows.Forms.ToolStripMenuItem _tsmi_view_large_icons;
		private System.Windows.Forms.Timer _timer_watched;
		private System.Windows.Forms.StatusStrip _ss_status;
		private System.Windows.Forms.ToolStripStatusLabel _tssl_info;
	}
}
