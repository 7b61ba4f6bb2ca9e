/*
 * Shows a device's volumes, folders and files in a tree and a list, and turns menu, key, clipboard
 * and drag actions into device operations. Volumes load first into the volume box, and choosing
 * one fills the tree through _RefreshAll. The selected node decides which folder the list shows,
 * through _ItemShown. Each device operation here runs on a worker thread or in a progress task,
 * then calls QueueRefreshAllForms, which re-lists every window registered in the shared
 * _list_forms. Errors on these paths end up in the status bar through _RunAndShowError, while
 * nested classes supply the shared icon lists, list sorting, attribute conversion and a data
 * object that carries device paths and downloads dragged entries on demand.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Threading;
using BrineVex.FileExplorer;

namespace BrineVex
{
    #region - Form -

    public partial class FormClient_FileExplorer : FormClient
    {
        /// <summary>
        /// Set while RefreshAll, RefreshNode or RefreshAll_ListView runs; see Interlocked there.
        /// </summary>
        private Int32 _flag_refresh_all;
        private Int32 _flag_refresh_node;
        private Int32 _flag_refresh_listview;
        /// <summary>
        /// The volume whose folders the tree shows.
        /// </summary>
        private GALMERIX_FileExplorer.CVolume _item;

        public FormClient_FileExplorer()
        {
            EnableLocationSettings = true;
            EnableSizeSettings = true;
            InitializeComponent();
            Program.GARDATORMod(this);

            // The tree takes image 0 for an open and 1 for a closed folder, so these two are
            // asked for before any other icon.
            CIconImageListManager.GetFolderIndex(true, CIconReader.EAttributes.NORMAL);
            CIconImageListManager.GetFolderIndex(false, CIconReader.EAttributes.NORMAL);
            // The tree and both list views share the manager's image lists, so an index taken from
            // CIconImageListManager is valid in each of them.
            _tv_directories.ImageList = CIconImageListManager.ImageListSmall;
            _lv_items.SmallImageList = CIconImageListManager.ImageListSmall;
            _lv_items.LargeImageList = CIconImageListManager.ImageListLarge;
            // The view chosen last through the View menu is restored from the settings.
            _lv_items.View = GALMERIX_Settings.FileExplorerListViewView;
            // The list starts sorted by name, folders first, as CLVIComparer orders them.
            _lv_items.ListViewItemSorter = new CLVIComparer(CLVIComparer.ESorting.Filename);
            // The volume box holds CVolume objects and shows their Name property.
            _tscb_volumes.ComboBox.DisplayMember = "Name";

            // Captions are set once the controls exist.
            ApplyLocalization();
        }

        public override void ApplyLocalization()
        {
            // The base texts are set first, then this window's captions; each text is passed to
            // GetCurrentLocalization in English.
            base.ApplyLocalization();

            Text = GALMERIX_Localization.GetCurrentLocalization("File explorer");
            _tsl_volume.Text = GALMERIX_Localization.GetCurrentLocalization("Volume:");
            _ch_name.Text = GALMERIX_Localization.GetCurrentLocalization("Name");
            _ch_type.Text = GALMERIX_Localization.GetCurrentLocalization("Type");
            _ch_date.Text = GALMERIX_Localization.GetCurrentLocalization("Date");
            _ch_size.Text = GALMERIX_Localization.GetCurrentLocalization("Size");
            _ch_attributes.Text = GALMERIX_Localization.GetCurrentLocalization("Attributes");
            _tsmi_copy.Text = GALMERIX_Localization.GetCurrentLocalization("Copy");
            _tsmi_cut.Text = GALMERIX_Localization.GetCurrentLocalization("Cut");
            _tsmi_paste.Text = GALMERIX_Localization.GetCurrentLocalization("Paste");
            _tsmi_download_to.Text = GALMERIX_Localization.GetCurrentLocalization("Download to...");
            _tsmi_upload.Text = GALMERIX_Localization.GetCurrentLocalization("Upload...");
            _tsmi_edit.Text = GALMERIX_Localization.GetCurrentLocalization("Edit");
            _tsmi_new_folder.Text = GALMERIX_Localization.GetCurrentLocalization("New folder");
            _tsmi_rename.Text = GALMERIX_Localization.GetCurrentLocalization("Rename");
            _tsmi_delete.Text = GALMERIX_Localization.GetCurrentLocalization("Delete");
            _tsmi_attributes.Text = GALMERIX_Localization.GetCurrentLocalization("Attributes...");
            _tsmi_format.Text = GALMERIX_Localization.GetCurrentLocalization("Format DataFlash and reset");
            _tsmi_view.Text = GALMERIX_Localization.GetCurrentLocalization("View");
            _tsmi_view_details.Text = GALMERIX_Localization.GetCurrentLocalization("Details");
            _tsmi_view_list.Text = GALMERIX_Localization.GetCurrentLocalization("List");
            _tsmi_view_small_icons.Text = GALMERIX_Localization.GetCurrentLocalization("Small icons");
            _tsmi_view_large_icons.Text = GALMERIX_Localization.GetCurrentLocalization("Large icons");
        }

        /// <summary>
        /// Refreshes every open explorer window on its own UI thread. With is_discard_cache the
        /// listings are asked from the device again. A window whose refresh fails shows it in its
        /// status bar, so the task always completes.
        /// </summary>
        public static Task QueueRefreshAllForms(bool is_discard_cache)
        {
            // The list is copied under the lock, so windows that open or close while the refresh
            // runs do not change the set being walked; a window opened later is not refreshed by
            // this call.
            FormClient_FileExplorer[] forms;
            lock (_list_forms)
                forms = _list_forms.ToArray();
            // WhenAll completes once every copied window has signalled its own completion source.
            return TaskEx.WhenAll(forms.Select(form =>
            {
                // BeginInvoke only queues the work, so each window's end is signalled through its
                // own TaskCompletionSource rather than by the BeginInvoke call.
                TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
                form.BeginInvoke((Action)(async () =>
                {
                    await form._RunAndShowError(() => form._RefreshAll(is_discard_cache));
                    tcs.SetResult(true);
                }));
                return tcs.Task;
            }));
        }

        private async Task _RefreshAll(bool is_discard_cache)
        {
            // With no volume chosen there is no tree to refresh, so the volume list is loaded
            // again; selecting its first entry then starts the tree refresh through
            // _tscb_volumes_SelectedIndexChanged.
            if (_item == null)
            {
                await _LoadVolumes();
                return;
            }
            if (is_discard_cache)
            {
                // The volume's listing and that of every folder node are dropped, so the following
                // RefreshAll asks the device again at each level.
                _item.DiscardDictChildFileDirectories();
                // Declared as null first so the lambda can call itself for child nodes; the walk
                // goes depth first through every node, collapsed ones included.
                Action<TreeNodeCollection> discard = null;
                discard = tn_collection =>
                {
                    foreach (TreeNode tn_item in tn_collection)
                    {
                        (tn_item.Tag as GALMERIX_FileExplorer.CItem)?.DiscardDictChildFileDirectories();
                        discard(tn_item.Nodes);
                    }
                };
                discard(_tv_directories.Nodes);
            }
            // RefreshAll selects the first folder when none is selected; the root stays shown.
            bool is_root_shown = _tv_directories.SelectedNode == null;
            await RefreshAll();
            if (is_root_shown)
            {
                _tv_directories.SelectedNode = null;
                await RefreshAll_ListView();
            }
        }

        /// <summary>
        /// Lists the device's volumes in the volume box. Without a connection the confirmation
        /// offers to connect.
        /// </summary>
        private async Task _LoadVolumes()
        {
            // The confirmation is built on the UI thread, before the worker starts, from this
            // window.
            GALMERIX_FileExplorer.CConfirmation confirmation = FormClient_FileExplorer_Confirmations.GenerateConfirmation(this);
            _tssl_info.Text = GALMERIX_Localization.GetCurrentLocalization("Retrieving list of volumes...");
            // The volume dictionary is discarded and then fetched on a worker thread, so the
            // window stays responsive while the device answers.
            GALMERIX_FileExplorer.DiscardDictChildVolumes();
            Dictionary<Byte, GALMERIX_FileExplorer.CVolume> dict_volumes = await TaskEx.Run(() => GALMERIX_FileExplorer.GetDictChildVolumes(confirmation));
            _tscb_volumes.Items.Clear();
            // Volumes are shown by volume number, e.g. numbers 2, 0, 1 from the dictionary become
            // 0, 1, 2; setting index 0 then raises SelectedIndexChanged, which loads that volume's
            // tree.
            _tscb_volumes.Items.AddRange(dict_volumes.Values.OrderBy(volume => volume.VolumeInfo.Volume).ToArray());
            if (_tscb_volumes.Items.Count > 0)
                _tscb_volumes.SelectedIndex = 0;
            // If the listing throws, this line is skipped and _RunAndShowError puts the exception
            // message in the status bar instead.
            _tssl_info.Text = GALMERIX_Localization.GetCurrentLocalization("Ready.");
        }

        /// <summary>
        /// Every awaited path from the event handlers goes through here: any exception from func,
        /// thrown before or after its first await, becomes the status bar text and is not rethrown,
        /// so callers carry on with their next line.
        /// </summary>
        private async Task _RunAndShowError(Func<Task> func)
        {
            try
            {
                await func();
            }
            catch (Exception ex)
            {
                _tssl_info.Text = ex.Message;
            }
        }

        /// <summary>
        /// The window joins _list_forms before its first listing, so refreshes queued by other
        /// windows reach it too.
        /// </summary>
        private async void FormClient_FileExplorer_Load(object sender, EventArgs e)
        {
            lock (_list_forms)
                _list_forms.Add(this);
            await _RunAndShowError(_LoadVolumes);
        }

        /// <summary>
        /// The copies made for editing are cleared when the last explorer window closes.
        /// </summary>
        private void FormClient_FileExplorer_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The removal, the count check and ClearCachedFiles run under one lock, so a window
            // opening at the same moment cannot slip in between the check and the clear.
            lock (_list_forms)
            {
                _list_forms.Remove(this);
                if (_list_forms.Count == 0)
                    GALMERIX_FileExplorer.ClearCachedFiles();
            }
        }

        /// <summary>
        /// Shortcuts are tested in this order and the first match wins; Shift is not tested for
        /// copy and cut, so Ctrl+Shift+C still copies.
        /// </summary>
        private async void FormClient_FileExplorer_KeyDown(object sender, KeyEventArgs e)
        {
            // While a name is edited in the list, the keys are the edit box's.
            if (_is_label_editing)
                return;
            if (e.KeyCode == Keys.F5)
            {
                e.Handled = true;
                // F5 drops every cached listing, unlike the refreshes after device operations,
                // which pass false.
                await _RunAndShowError(() => _RefreshAll(true));
            }
            else if (e.Control && (e.KeyCode == Keys.C || e.KeyCode == Keys.X))
            {
                e.Handled = true;
                _CopyToClipboard(e.KeyCode == Keys.X);
            }
            else if (e.Control && e.KeyCode == Keys.V)
            {
                e.Handled = true;
                await _PasteFromClipboard();
            }
            else if (e.Control && e.Shift && e.KeyCode == Keys.N)
            {
                e.Handled = true;
                await _RunAndShowError(_NewFolder);
            }
            else if (e.KeyCode == Keys.F2)
            {
                e.Handled = true;
                _BeginRename();
            }
            else if (e.KeyCode == Keys.Delete && _lv_items.Focused)
            {
                e.Handled = true;
                await _RunAndShowError(_Delete);
            }
            else if (e.KeyCode == Keys.Enter && _lv_items.Focused)
            {
                e.Handled = true;
                // Alt+Enter opens the attributes dialog; plain Enter opens the selected entry.
                await _RunAndShowError(e.Alt ? (Func<Task>)_ChangeAttributes : _OpenSelected);
            }
        }

        /// <summary>
        /// Choosing a volume shows its folders in the tree and its root in the list.
        /// </summary>
        private async void _tscb_volumes_SelectedIndexChanged(object sender, EventArgs e)
        {
            // SelectedItem is null when nothing is selected, and then the tree and list are left
            // empty.
            _item = _tscb_volumes.SelectedItem as GALMERIX_FileExplorer.CVolume;
            // Mono's tree keeps a selected folder under another after Clear; the volume's root is shown.
            _tv_directories.SelectedNode = null;
            _tv_directories.Nodes.Clear();
            _lv_items.Items.Clear();
            if (_item != null)
                await _RunAndShowError(() => _RefreshAll(false));
        }

        private async void _tv_directories_BeforeExpand(object sender, TreeViewCancelEventArgs e)
        {
            // The handler returns at its first await, so the node expands without waiting for
            // RefreshSubNodeContent; errors go to the status bar.
            await _RunAndShowError(() => RefreshSubNodeContent(e.Node));
        }

        /// <summary>
        /// RefreshAll lists the node it selects itself.
        /// </summary>
        private async void _tv_directories_AfterSelect(object sender, TreeViewEventArgs e)
        {
            // A zero flag means no RefreshAll is running; during one, a selection it makes would
            // otherwise list the folder a second time.
            if (_flag_refresh_all == 0)
                await _RunAndShowError(RefreshAll_ListView);
        }

        private void _lv_items_ColumnClick(object sender, ColumnClickEventArgs e)
        {
            // The attributes column has no sorting of its own.
            if (e.Column <= (Int32)CLVIComparer.ESorting.Size)
                _lv_items.ListViewItemSorter = new CLVIComparer((CLVIComparer.ESorting)e.Column);
        }

        private async void _lv_items_DoubleClick(object sender, EventArgs e)
        {
            await _RunAndShowError(_OpenSelected);
        }

        /// <summary>
        /// A folder is opened by selecting its node, which lists it; a file is edited.
        /// </summary>
        private async Task _OpenSelected()
        {
            // Nothing is opened unless exactly one entry is selected.
            if (_lv_items.SelectedItems.Count != 1)
                return;
            GALMERIX_FileExplorer.CFileDirectory file_directory = (GALMERIX_FileExplorer.CFileDirectory)_lv_items.SelectedItems[0].Tag;
            if (!file_directory.IsDirectory)
            {
                await _Edit(file_directory);
                return;
            }
            // The folder's node is looked for among the selected node's children, or among the
            // root nodes when the list shows the volume root.
            TreeNode tn_parent = _tv_directories.SelectedNode;
            if (tn_parent != null)
            {
                // The parent's children are refreshed first, so a node for the folder exists
                // before it is searched for.
                await RefreshSubNodeContent(tn_parent);
                tn_parent.Expand();
            }
            // Node text is compared with the entry name ignoring case; when no node matches, the
            // selection stays as it is.
            TreeNode tn_item = (tn_parent != null ? tn_parent.Nodes : _tv_directories.Nodes).Cast<TreeNode>().FirstOrDefault(tn => tn.Text.Equals(file_directory.Name, StringComparison.OrdinalIgnoreCase));
            if (tn_item != null)
                _tv_directories.SelectedNode = tn_item;
        }

        #region - New folder, rename, delete, attributes, edit, format and view -

        /// <summary>
        /// Set between BeforeLabelEdit and AfterLabelEdit; the key handler ignores every key while
        /// it is set.
        /// </summary>
        private bool _is_label_editing;

        private async Task _NewFolder()
        {
            // Null when no volume is chosen, and then nothing is created.
            GALMERIX_FileExplorer.CItem item = _ItemShown;
            if (item == null)
                return;
            // Created on a worker thread; the result is null when no free name was found, see
            // CreateNewFolder.
            GALMERIX_FileExplorer.CFileDirectory directory = await TaskEx.Run(() => CreateNewFolder(item));
            // Every window is re-listed, so this one holds an item for the new folder before it is
            // looked for.
            await QueueRefreshAllForms(false);
            // The new folder's name opens for editing.
            ListViewItem lvi = _lv_items.Items.Cast<ListViewItem>().FirstOrDefault(lvi_item => lvi_item.Tag == directory);
            // The item is matched by reference to the returned entry; when none matches, no edit
            // begins.
            if (lvi != null)
            {
                lvi.Selected = true;
                lvi.BeginEdit();
            }
        }

        private void _BeginRename()
        {
            // Only the first selected item is renamed.
            if (_lv_items.SelectedItems.Count > 0)
                _lv_items.SelectedItems[0].BeginEdit();
        }

        private void _lv_items_BeforeLabelEdit(object sender, LabelEditEventArgs e)
        {
            _is_label_editing = true;
            // Mono's list begins the edit on a right-click on a selected item too; taking the focus back once the click is handled ends it.
            if (Control.MouseButtons == MouseButtons.Right)
                BeginInvoke((Action)(() => _lv_items.Focus()));
        }

        /// <summary>
        /// The device may shorten the name, so the list keeps its text until the refresh shows
        /// the name the device kept.
        /// </summary>
        private async void _lv_items_AfterLabelEdit(object sender, LabelEditEventArgs e)
        {
            _is_label_editing = false;
            e.CancelEdit = true;
            // An empty or cancelled edit, where Label is null, renames nothing.
            if (String.IsNullOrEmpty(e.Label))
                return;
            // The entry and the new name are read from the event before any await, while e.Item
            // still points at the edited item.
            GALMERIX_FileExplorer.CFileDirectory file_directory = (GALMERIX_FileExplorer.CFileDirectory)_lv_items.Items[e.Item].Tag;
            String new_name = e.Label;
            GALMERIX_FileExplorer.CConfirmation confirmation = FormClient_FileExplorer_Confirmations.GenerateConfirmation(this);
            await _RunAndShowError(async () =>
            {
                // The rename runs on a worker thread with no cancellation and no progress
                // reporting.
                await TaskEx.Run(() => file_directory.Rename(confirmation, CancellationToken.None, null, new_name));
                await QueueRefreshAllForms(false);
            });
        }

        private async Task _Delete()
        {
            // The selection is read once, so the delegate given to the progress task hands over
            // exactly these entries, whatever the list shows meanwhile.
            GALMERIX_FileExplorer.CFileDirectory[] selected_items = _SelectedItems;
            if (selected_items.Length == 0)
                return;
            await FormClient_FileExplorer_Progress.Task_Delete(GALMERIX_Localization.GetCurrentLocalization("Delete"), (confirmation, cancellation_token, progress) => selected_items);
            await QueueRefreshAllForms(false);
        }

        private async Task _ChangeAttributes()
        {
            GALMERIX_FileExplorer.CFileDirectory[] selected_items = _SelectedItems;
            if (selected_items.Length == 0)
                return;
            DateTime timestamp;
            GALMERIX_FileExplorer.EAttributes attributes;
            // The dialog opens with the first selected entry's timestamp and attributes; the
            // values chosen are applied to every selected entry.
            using (FormClient_FileExplorer_Attributes form = new FormClient_FileExplorer_Attributes(selected_items[0].FileInfo.TimeStamp, selected_items[0].Attributes))
            {
                if (form.ShowDialog(this) != DialogResult.OK)
                    return;
                // The values are copied out because the dialog is disposed before the device task
                // starts.
                timestamp = form.TimeStamp;
                attributes = form.Attributes;
            }
            await FormClient_FileExplorer_Progress.Task_ChangeTimedateAttrs(GALMERIX_Localization.GetCurrentLocalization("Attributes"), (confirmation, cancellation_token, progress) => selected_items, new GALMERIX_FileExplorer.STimeDate(timestamp), attributes);
            await QueueRefreshAllForms(false);
        }

        /// <summary>
        /// The file is downloaded to its watched copy and the edit tool is started on it; what is
        /// saved there goes back to the device (see _timer_watched_Tick).
        /// </summary>
        private async Task _Edit(GALMERIX_FileExplorer.CFileDirectory file_directory)
        {
            // The local copy that is downloaded, edited and watched lives at
            // fsw_entry.FullPathLocal.
            GALMERIX_FileExplorer.CFSWEntry fsw_entry = GALMERIX_FileExplorer.AddWatchedFile(file_directory.FullPath);
            // Writing the copy is no edit.
            fsw_entry.DateTimeActiveFrom = DateTime.MaxValue;
            // The download runs in a progress form with cancellation and writes straight to the
            // local copy's path.
            await FormClient_FileExplorer_Progress.Task_RunCustom(GALMERIX_Localization.GetCurrentLocalization("Edit"), (form, cancellation_token, progress) =>
                file_directory.Download(FormClient_FileExplorer_Confirmations.GenerateConfirmation(form, false), cancellation_token, null, fsw_entry.FullPathLocal));
            // From here on, changes to the copy count as edits; if the download throws, this line
            // and the tool start are skipped and the active time stays at MaxValue.
            fsw_entry.DateTimeActiveFrom = DateTime.Now;
            // The path is put in quotes so a path with spaces reaches the edit tool as one
            // argument.
            Process.Start(GALMERIX_Settings.FileExplorerEditTool, String.Format("\"{0}\"", fsw_entry.FullPathLocal));
        }

        private async void _timer_watched_Tick(object sender, EventArgs e)
        {
            // Each tick takes the watched copies reported as changed; with none there is no work
            // and no refresh.
            GALMERIX_FileExplorer.CFSWEntry[] fsw_entries = GALMERIX_FileExplorer.GetChangedFiles();
            if (fsw_entries.Length == 0)
                return;
            await _RunAndShowError(async () =>
            {
                // The Select is lazy, so each device path is resolved inside the progress task
                // with its confirmation and token, then paired with the local copy that is
                // uploaded over it.
                await FormClient_FileExplorer_Progress.Task_UploadCustomList(GALMERIX_Localization.GetCurrentLocalization("Upload"), (confirmation, cancellation_token, progress) =>
                    fsw_entries.Select(fsw_entry => Tuple.Create(GALMERIX_FileExplorer.GetFileDirectoryByPath(confirmation, cancellation_token, fsw_entry.FullPathTerminal), new FileInfo(fsw_entry.FullPathLocal))), false);
                await QueueRefreshAllForms(false);
            });
        }

        private async void _tsmi_edit_Click(object sender, EventArgs e)
        {
            await _RunAndShowError(_OpenSelected);
        }

        private async void _tsmi_new_folder_Click(object sender, EventArgs e)
        {
            await _RunAndShowError(_NewFolder);
        }

        private void _tsmi_rename_Click(object sender, EventArgs e)
        {
            _BeginRename();
        }

        private async void _tsmi_delete_Click(object sender, EventArgs e)
        {
            await _RunAndShowError(_Delete);
        }

        private async void _tsmi_attributes_Click(object sender, EventArgs e)
        {
            await _RunAndShowError(_ChangeAttributes);
        }

        private async void _tsmi_format_Click(object sender, EventArgs e)
        {
            // Nothing happens unless the user answers Yes.
            if (MessageBox.Show(this, GALMERIX_Localization.GetCurrentLocalization("All files on DataFlash will be lost.\nFormat DataFlash and reset the device?"), GALMERIX_Localization.GetCurrentLocalization("Format DataFlash and reset"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
                return;
            GALMERIX_FileExplorer.CConfirmation confirmation = FormClient_FileExplorer_Confirmations.GenerateConfirmation(this);
            await _RunAndShowError(async () =>
            {
                // Format and reset run on a worker thread; afterwards the volume list is dropped
                // and every window is re-listed with its cached listings discarded.
                await TaskEx.Run(() => GALMERIX_FileExplorer.FormatDFAndReset(confirmation));
                GALMERIX_FileExplorer.DiscardDictChildVolumes();
                await QueueRefreshAllForms(true);
            });
        }

        private void _tsmi_view_DropDownOpening(object sender, EventArgs e)
        {
            // Each view item's Tag holds its View value; only the item matching the list's current
            // view is checked.
            foreach (ToolStripMenuItem tsmi in _tsmi_view.DropDownItems)
                tsmi.Checked = (View)tsmi.Tag == _lv_items.View;
        }

        private void _tsmi_view_Click(object sender, EventArgs e)
        {
            // The chosen view is also stored in the settings, which the constructor reads for new
            // windows.
            GALMERIX_Settings.FileExplorerListViewView = _lv_items.View = (View)((ToolStripMenuItem)sender).Tag;
        }

        #endregion

        #region - Copy, paste, drag and drop, download and upload -

        /// <summary>
        /// The folder the list shows: the selected node's, or the volume's root.
        /// </summary>
        private GALMERIX_FileExplorer.CItem _ItemShown
        {
            // Null when no node is selected and no volume is chosen.
            get { return (_tv_directories.SelectedNode?.Tag as GALMERIX_FileExplorer.CItem) ?? _item; }
        }

        private GALMERIX_FileExplorer.CFileDirectory[] _SelectedItems
        {
            // Entries come from each selected item's Tag, in the list's selection order; an empty
            // selection gives an empty array.
            get { return _lv_items.SelectedItems.Cast<ListViewItem>().Select(lvi => (GALMERIX_FileExplorer.CFileDirectory)lvi.Tag).ToArray(); }
        }

        /// <summary>
        /// Data being dragged out of the list, until the drag ends.
        /// </summary>
        private CDataObject _data_object_dragged;

        private void _CopyToClipboard(bool do_move)
        {
            GALMERIX_FileExplorer.CFileDirectory[] selected_items = _SelectedItems;
            if (selected_items.Length > 0)
                Clipboard.SetDataObject(new CDataObject(selected_items, DragDropEffects.Copy) { DoMove = do_move });
        }

        private async Task _PasteFromClipboard()
        {
            IDataObject data_object = Clipboard.GetDataObject();
            // GetDataInt gives null when the effect format is missing or not four bytes, and null
            // never equals Move, so such data is copied; after Cut the format holds Move (2) and
            // the paste moves.
            if (data_object != null)
                await _RunAndShowError(() => _Paste(data_object, _ItemShown, CDataObject.GetDataInt(data_object, CDataObject.ShellClipboardFormats.CFSTR_PREFERREDDROPEFFECT) == (Int32)DragDropEffects.Move));
        }

        /// <summary>
        /// The program's own entries are copied or moved on the device; files from outside are
        /// uploaded. Pasting entries into the folder they came from is refused.
        /// </summary>
        private async Task _Paste(IDataObject data_object, GALMERIX_FileExplorer.CItem item_to, bool is_moving)
        {
            // Null unless the data holds this program's device paths; the list is read before the
            // target is checked.
            String[] uniqcmd_files_list = CDataObject.GetGalmerixCmdFilesList(data_object);
            if (item_to == null)
                return;
            if (uniqcmd_files_list != null)
            {
                if (!CDataObject.CanPasteInHere(item_to.FullPath, uniqcmd_files_list))
                {
                    _tssl_info.Text = GALMERIX_Localization.GetCurrentLocalization("Items cannot be pasted into the folder they came from.");
                    return;
                }
                // The paths are turned into entries inside the progress task, with its
                // confirmation and token.
                await FormClient_FileExplorer_Progress.Task_CopyMoveWithinTerminal(GALMERIX_Localization.GetCurrentLocalization(is_moving ? "Move" : "Copy"), item_to,
                    (confirmation, cancellation_token, progress) => uniqcmd_files_list.Select(full_path => GALMERIX_FileExplorer.GetFileDirectoryByPath(confirmation, cancellation_token, full_path)),
                    is_moving);
                await QueueRefreshAllForms(false);
            }
            else if (data_object.GetDataPresent(DataFormats.FileDrop))
            {
                // Files from another program are uploaded; is_moving is passed on as
                // do_delete_source, so a Move drop, or a paste whose Preferred DropEffect reads
                // Move, passes true.
                await _Upload((String[])data_object.GetData(DataFormats.FileDrop), item_to, is_moving);
            }
        }

        private async Task _Upload(String[] local_paths, GALMERIX_FileExplorer.CItem item_to, bool do_delete_source)
        {
            // Each local path that is an existing folder is uploaded as a DirectoryInfo, any other
            // path as a FileInfo.
            await FormClient_FileExplorer_Progress.Task_Upload(GALMERIX_Localization.GetCurrentLocalization("Upload"), item_to,
                (confirmation, cancellation_token, progress) => local_paths.Select(local_path => Directory.Exists(local_path) ? (FileSystemInfo)new DirectoryInfo(local_path) : new FileInfo(local_path)),
                do_delete_source);
            await QueueRefreshAllForms(false);
        }

        private void _tsmi_copy_Click(object sender, EventArgs e)
        {
            _CopyToClipboard(false);
        }

        private void _tsmi_cut_Click(object sender, EventArgs e)
        {
            _CopyToClipboard(true);
        }

        private async void _tsmi_paste_Click(object sender, EventArgs e)
        {
            await _PasteFromClipboard();
        }

        private async void _tsmi_download_to_Click(object sender, EventArgs e)
        {
            // The selection is read before the dialog opens, and nothing opens without one.
            GALMERIX_FileExplorer.CFileDirectory[] selected_items = _SelectedItems;
            if (selected_items.Length == 0)
                return;
            String folder_to;
            using (FolderBrowserDialog dialog = new FolderBrowserDialog())
            {
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                folder_to = dialog.SelectedPath;
            }
            await _RunAndShowError(async () =>
            {
                await FormClient_FileExplorer_Progress.Task_Download(GALMERIX_Localization.GetCurrentLocalization("Download"), folder_to,
                    (confirmation, cancellation_token, progress) => selected_items, false);
                await QueueRefreshAllForms(false);
            });
        }

        private async void _tsmi_upload_Click(object sender, EventArgs e)
        {
            // With no target folder the method returns before the dialog is shown.
            GALMERIX_FileExplorer.CItem item_to = _ItemShown;
            String[] local_paths;
            using (OpenFileDialog dialog = new OpenFileDialog { Multiselect = true })
            {
                if (item_to == null || dialog.ShowDialog(this) != DialogResult.OK)
                    return;
                local_paths = dialog.FileNames;
            }
            await _RunAndShowError(() => _Upload(local_paths, item_to, false));
        }

        /// <summary>
        /// Dragging entries out offers them as FileDrop too: a target outside the program gets
        /// them downloaded when it asks for the files after the drop.
        /// </summary>
        private void _lv_items_ItemDrag(object sender, ItemDragEventArgs e)
        {
            GALMERIX_FileExplorer.CFileDirectory[] selected_items = _SelectedItems;
            if (selected_items.Length == 0)
                return;
            // This constructor also offers FileDrop, so targets outside the program accept the
            // drag.
            _data_object_dragged = new CDataObject(GALMERIX_Localization.GetCurrentLocalization("Download"), selected_items);
            // DoDragDrop blocks until the drag ends, so the field holds the object only for that
            // time, which is when QueryContinueDrag needs it.
            DoDragDrop(_data_object_dragged, DragDropEffects.Copy | DragDropEffects.Move);
            _data_object_dragged = null;
        }

        private void _lv_items_QueryContinueDrag(object sender, QueryContinueDragEventArgs e)
        {
            // The button was released over a target.
            if (e.Action == DragAction.Drop && _data_object_dragged != null)
                _data_object_dragged.Drop();
        }

        /// <summary>
        /// Shift moves; otherwise the entries are copied.
        /// </summary>
        private void _DragOver(object sender, DragEventArgs e)
        {
            // Only this program's device paths or ordinary file lists are accepted; any other data
            // shows no drop.
            if (e.Data.GetDataPresent(CDataObject.ShellClipboardFormats.CFSTR_UNIQCMD_FILEDROP) || e.Data.GetDataPresent(DataFormats.FileDrop))
                // Mono passes no key state during a drag, so Shift is read from the keyboard.
                e.Effect = (Control.ModifierKeys & Keys.Shift) != 0 ? DragDropEffects.Move : DragDropEffects.Copy;
            else
                e.Effect = DragDropEffects.None;
        }

        private async void _lv_items_DragDrop(object sender, DragEventArgs e)
        {
            // The effect chosen in _DragOver decides between move and copy.
            await _RunAndShowError(() => _Paste(e.Data, _ItemShown, e.Effect == DragDropEffects.Move));
        }

        private async void _tv_directories_DragDrop(object sender, DragEventArgs e)
        {
            // Drop coordinates are screen coordinates, so they are turned into tree coordinates; a
            // drop outside any node goes to the volume root.
            TreeNode tn_item = _tv_directories.GetNodeAt(_tv_directories.PointToClient(new Point(e.X, e.Y)));
            await _RunAndShowError(() => _Paste(e.Data, (tn_item?.Tag as GALMERIX_FileExplorer.CItem) ?? _item, e.Effect == DragDropEffects.Move));
        }

        #endregion

        /// <summary>
        /// Contains file folders in indexing order for both the large and small imagelists.
        /// </summary>
        #region - Icon Image List manager in C# for ListView - CodeProject - Custom Image List for C# listview -

        public static class CIconImageListManager
        {
            /// <summary>
            /// Maps an icon key to its index; each new key adds one image to both lists at the same
            /// position, so an index is valid in the small and the large list alike.
            /// </summary>
            private static Dictionary<string, Int32> _dict_iconindeces;
            private static ImageList _il_small;
            private static ImageList _il_large;
            public static ImageList ImageListSmall
            {
                get { return _il_small; }
            }
            public static ImageList ImageListLarge
            {
                get { return _il_large; }
            }
            /// <summary>
            /// Next free index, equal to the number of images in each list.
            /// </summary>
            private static Int32 _image_idx;

            static CIconImageListManager()
            {
                _dict_iconindeces = new Dictionary<string, int>();
                _il_small = new ImageList();
                _il_large = new ImageList();
                // Both lists use 32-bit colour, 16 by 16 pixels for small and 32 by 32 for large
                // icons.
                _il_small.ColorDepth = _il_large.ColorDepth = ColorDepth.Depth32Bit;
                _il_small.ImageSize = new Size(16, 16);
                _il_large.ImageSize = new Size(32, 32);
            }

            public static Int32 GetFileIndex(String file_extension, CIconReader.EAttributes file_attrs)
            {
                // Folder icons go through GetFolderIndex, so the directory bit is cleared here.
                file_attrs = file_attrs & ~CIconReader.EAttributes.DIRECTORY;

                // Extensions are keyed ignoring case and outer spaces, e.g. " .TXT" and ".txt"
                // share one index; an empty extension gets a fixed key of its own.
                file_extension = file_extension.ToLower().Trim();
                if (file_extension.Length == 0) file_extension = "_1092840920930820938409829834_";

                Int32 ret;
                // The key holds only the extension, so the attributes passed on the first call for
                // an extension decide its icon for all later calls.
                if (_dict_iconindeces.ContainsKey(file_extension)) ret = _dict_iconindeces[file_extension];
                else
                {
                    ret = _image_idx++;
                    _dict_iconindeces.Add(file_extension, ret);
                    _il_small.Images.Add(CIconReader.GetFileIcon(file_extension, true, file_attrs));
                    _il_large.Images.Add(CIconReader.GetFileIcon(file_extension, false, file_attrs));
                }

                return ret;
            }

            public static Int32 GetFolderIndex(Boolean is_opened, CIconReader.EAttributes file_attrs)
            {
                file_attrs = file_attrs | CIconReader.EAttributes.DIRECTORY;

                // The key holds the open or closed state and the attribute names; the
                // constructor's calls add only DIRECTORY, so their keys end in openedDIRECTORY and
                // closedDIRECTORY.
                String key = String.Format("_1092840920930820938409829834_folder_{0}{1}", is_opened ? "opened" : "closed", file_attrs.ToString());

                Int32 ret;
                if (_dict_iconindeces.ContainsKey(key)) ret = _dict_iconindeces[key];
                else
                {
                    ret = _image_idx++;
                    _dict_iconindeces.Add(key, ret);
                    _il_small.Images.Add(CIconReader.GetFolderIcon(true, is_opened, file_attrs));
                    _il_large.Images.Add(CIconReader.GetFolderIcon(false, is_opened, file_attrs));
                }

                return ret;
            }

            public static Int32 GetVolumeIndex()
            {
                // One key serves every volume, so the icon is fetched once and reused.
                String key = "_1092840920930820938409829834_volume_";

                Int32 ret;
                if (_dict_iconindeces.ContainsKey(key)) ret = _dict_iconindeces[key];
                else
                {
                    ret = _image_idx++;
                    _dict_iconindeces.Add(key, ret);
                    _il_small.Images.Add(CIconReader.GetFileIcon(String.Empty, true, CIconReader.EAttributes.NORMAL));
                    _il_large.Images.Add(CIconReader.GetFileIcon(String.Empty, false, CIconReader.EAttributes.NORMAL));
                }

                return ret;
            }

            public static void ClearCache()
            {
                // After clearing, indexes 0 and 1 are folder icons again only if GetFolderIndex is
                // called for opened and then closed before any other icon.
                _dict_iconindeces.Clear();
                _il_small.Images.Clear();
                _il_large.Images.Clear();
                _image_idx = 0;
            }
        }

        /// <summary>
        /// Converts between the device's attribute flags and the shell's, and reads icons from the
        /// Windows shell through SHGetFileInfo.
        /// </summary>
        public static class CIconReader
        {
            [Flags]
            public enum EAttributes : uint
            {
                NORMAL = 0x00000000,
                /// <summary>
                /// From READONLY on, the values are those of the Windows file attribute constants
                /// passed to SHGetFileInfo.
                /// </summary>
                READONLY = 0x00000001,
                HIDDEN = 0x00000002,
                SYSTEM = 0x00000004,
                DIRECTORY = 0x00000010,
                ARCHIVE = 0x00000020,
                COMPRESSED = 0x00000800
            }

            [Flags]
            public enum ESHGFI : uint
            {
                ADDOVERLAYS = 0x000000020,      // apply the appropriate overlays
                ATTR_SPECIFIED = 0x000020000,   // Get the index of the item with the attributes speccifed in dwAttrs
                ATTRIBUTES = 0x000000800,       // get its attributes
                DISPLAYNAME = 0x000000200,      // get display name
                EXETYPE = 0x000002000,          // return the type of the executable
                ICON = 0x000000100,             // get icon
                ICONLOCATION = 0x000001000,     // get icon location
                LARGEICON = 0x000000000,        // get large icon
                LINKOVERLAY = 0x000008000,      // put a link overlay on icon
                OPENICON = 0x000000002,         // get open icon
                OVERLAYINDEX = 0x000000040,     // Get the index of the overlay
                PIDL = 0x000000008,             // pszPath is a pidl
                SELECTED = 0x000010000,         // get icon in selected state
                SHELLICONSIZE = 0x000000004,    // get shell size icon
                SMALLICON = 0x000000001,        // get small icon,
                SYSICONINDEX = 0x000004000,     // return icon index in system image list
                TYPENAME = 0x000000400,         // get TypeName
                USEFILEATTRIBUTES = 0x000000010 // use passed dwFileAttribute
            }

            private const Int32 MAX_PATH = 256;
            private const Int32 NAMESIZE = 80;

            private struct SHFILEINFO
            {
                public IntPtr hIcon;
                public Int32 iIcon;
                public UInt32 dwAttributes;

                /// <summary>
                /// ByValTStr with fixed sizes lays the strings out inline, so Marshal.SizeOf gives
                /// the size passed as cbFileInfo.
                /// </summary>
                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
                public String szDisplayName;

                [MarshalAs(UnmanagedType.ByValTStr, SizeConst = NAMESIZE)]
                public String szTypeName;
            }

            [DllImport("Shell32.dll")]
            private static extern IntPtr SHGetFileInfo(String pszPath, EAttributes dwFileAttributes,
                ref SHFILEINFO psfi, UInt32 cbFileInfo, ESHGFI uFlags);

            [DllImport("User32.dll")]
            private static extern Int32 DestroyIcon(IntPtr hIcon);

            public static EAttributes ConverAttribute(GALMERIX_FileExplorer.EAttributes attrs)
            {
                // Each listed device flag maps to one shell flag, AM_WRO to SYSTEM; other device
                // flags are dropped. Example: AM_ARC | AM_DIR gives ARCHIVE | DIRECTORY.
                EAttributes ret = EAttributes.NORMAL;
                if ((attrs & GALMERIX_FileExplorer.EAttributes.AM_ARC) == GALMERIX_FileExplorer.EAttributes.AM_ARC) ret |= EAttributes.ARCHIVE;
                if ((attrs & GALMERIX_FileExplorer.EAttributes.AM_DIR) == GALMERIX_FileExplorer.EAttributes.AM_DIR) ret |= EAttributes.DIRECTORY;
                if ((attrs & GALMERIX_FileExplorer.EAttributes.AM_HID) == GALMERIX_FileExplorer.EAttributes.AM_HID) ret |= EAttributes.HIDDEN;
                if ((attrs & GALMERIX_FileExplorer.EAttributes.AM_RDO) == GALMERIX_FileExplorer.EAttributes.AM_RDO) ret |= EAttributes.READONLY;
                if ((attrs & GALMERIX_FileExplorer.EAttributes.AM_WRO) == GALMERIX_FileExplorer.EAttributes.AM_WRO) ret |= EAttributes.SYSTEM;

                return ret;
            }

            public static GALMERIX_FileExplorer.EAttributes ConverAttribute(EAttributes attrs)
            {
                // The reverse mapping; COMPRESSED has no device flag, so ARCHIVE | COMPRESSED
                // gives only AM_ARC.
                GALMERIX_FileExplorer.EAttributes ret = GALMERIX_FileExplorer.EAttributes.None;
                if ((attrs & EAttributes.ARCHIVE) == EAttributes.ARCHIVE) ret |= GALMERIX_FileExplorer.EAttributes.AM_ARC;
                if ((attrs & EAttributes.DIRECTORY) == EAttributes.DIRECTORY) ret |= GALMERIX_FileExplorer.EAttributes.AM_DIR;
                if ((attrs & EAttributes.HIDDEN) == EAttributes.HIDDEN) ret |= GALMERIX_FileExplorer.EAttributes.AM_HID;
                if ((attrs & EAttributes.READONLY) == EAttributes.READONLY) ret |= GALMERIX_FileExplorer.EAttributes.AM_RDO;
                if ((attrs & EAttributes.SYSTEM) == EAttributes.SYSTEM) ret |= GALMERIX_FileExplorer.EAttributes.AM_WRO;

                return ret;
            }

            public static Icon GetFileIcon(String file_extension, Boolean is_small, EAttributes file_attrs)
            {
                SHFILEINFO shinfo = new SHFILEINFO();
                // USEFILEATTRIBUTES lets the shell answer from the name and attributes alone, so
                // no file has to exist; here the name is just the extension.
                ESHGFI flags = ESHGFI.ICON | ESHGFI.USEFILEATTRIBUTES;
                flags |= is_small ? ESHGFI.SMALLICON : ESHGFI.LARGEICON;
                file_attrs = file_attrs & ~EAttributes.DIRECTORY;

                SHGetFileInfo(file_extension, file_attrs, ref shinfo,
                    (UInt32)Marshal.SizeOf(shinfo), flags);

                // Icon.FromHandle does not take ownership of the handle, so a managed copy is made
                // before the shell's icon is destroyed.
                Icon ret = (Icon)Icon.FromHandle(shinfo.hIcon).Clone();
                DestroyIcon(shinfo.hIcon);

                return ret;
            }

            public static Icon GetFolderIcon(Boolean is_small, Boolean is_opened, EAttributes file_attrs)
            {
                SHFILEINFO shinfo = new SHFILEINFO();
                ESHGFI flags = ESHGFI.ICON | ESHGFI.USEFILEATTRIBUTES;
                flags |= is_small ? ESHGFI.SMALLICON : ESHGFI.LARGEICON;
                if (is_opened) flags |= ESHGFI.OPENICON;
                file_attrs = file_attrs | EAttributes.DIRECTORY;

                // A new GUID is a name no real file has; with USEFILEATTRIBUTES and the DIRECTORY
                // attribute the shell returns a folder icon, the open one when OPENICON is set.
                SHGetFileInfo(Guid.NewGuid().ToString(), file_attrs, ref shinfo,
                    (UInt32)Marshal.SizeOf(shinfo), flags);

                Icon ret = (Icon)Icon.FromHandle(shinfo.hIcon).Clone();
                DestroyIcon(shinfo.hIcon);

                return ret;
            }
        }

        #endregion

        /// <summary>
        /// Orders list items folders first, then by the chosen column.
        /// </summary>
        private class CLVIComparer : IComparer
        {
            public enum ESorting : Int32
            {
                /// <summary>
                /// The values follow the order of the list's first four columns, since
                /// _lv_items_ColumnClick casts column indexes to this type.
                /// </summary>
                Filename,
                Type,
                Timestamp,
                Size
            }

            internal ESorting _sorting;

            public CLVIComparer(ESorting sorting)
            {
                _sorting = sorting;
            }

            public Int32 Compare(Object x, Object y)
            {
                ListViewItem item_x = (ListViewItem)x;
                ListViewItem item_y = (ListViewItem)y;
                GALMERIX_FileExplorer.CFileDirectory p_x = (GALMERIX_FileExplorer.CFileDirectory)item_x.Tag;
                GALMERIX_FileExplorer.CFileDirectory p_y = (GALMERIX_FileExplorer.CFileDirectory)item_y.Tag;

                // A folder sorts before a file in every mode: file against folder gives 1, folder
                // against file gives -1; only two folders or two files reach the switch.
                if (!(p_x.IsDirectory) && p_y.IsDirectory) return 1;
                else if (p_x.IsDirectory && !(p_y.IsDirectory)) return -1;
                else
                {
                    switch (_sorting)
                    {
                        case ESorting.Type:
                            // Extensions are compared with String.CompareTo, which is
                            // culture-aware; a name without an extension gives an empty string and
                            // sorts first.
                            return Path.GetExtension(p_x.Name).CompareTo(Path.GetExtension(p_y.Name));
                        case ESorting.Timestamp:
                            // x and y are swapped, so newer timestamps sort first.
                            return p_y.FileInfo.TimeStamp.CompareTo(p_x.FileInfo.TimeStamp);
                        case ESorting.Size:
                            // Smaller files sort first.
                            return p_x.FileInfo.Size.CompareTo(p_y.FileInfo.Size);
                        default:
                            // Name order, culture-aware, serves Filename and any other value.
                            return p_x.Name.CompareTo(p_y.Name);
                    }
                }
            }
        }

        private GALMERIX_FileExplorer.CFileDirectory CreateNewFolder(GALMERIX_FileExplorer.CItem parent_item)
        {
            // Runs on a worker thread from _NewFolder; ask_to_overwrite starts false and is passed
            // by reference to CreateDirectoryTerminal.
            GALMERIX_FileExplorer.CConfirmation confirmation = FormClient_FileExplorer_Confirmations.GenerateConfirmation(this, false);
            Boolean ask_to_overwrite = false;
            GALMERIX_FileExplorer.CFileDirectory ret_fd = null;
            String dir_name = "NEWDIR";

            // Names are tried as NEWDIR, NEWDIR1, NEWDIR2 and so on, looked up in lowercase among
            // the parent's entries; the loop stops at NEWDIR99, once numbering reaches 100.
            Int32 numbering = 1;
            while (parent_item.GetDictChildFileDirectories(confirmation, CancellationToken.None).ContainsKey(dir_name.ToLower()) && numbering < 100) dir_name = String.Format("NEWDIR{0}", numbering++);
            // Checked again because the loop also ends when NEWDIR99 is taken; then nothing is
            // created and null is returned.
            if (!parent_item.GetDictChildFileDirectories(confirmation, CancellationToken.None).ContainsKey(dir_name.ToLower())) ret_fd = parent_item.CreateDirectoryTerminal(confirmation, CancellationToken.None, null, dir_name, GALMERIX_FileExplorer.STimeDate.Now, GALMERIX_FileExplorer.EAttributes.AM_ARC, ref ask_to_overwrite);

            return ret_fd;
        }

        /// <summary>
        /// Shared by every explorer window in the process; each access locks the list itself.
        /// </summary>
        private static List<FormClient_FileExplorer> _list_forms = new List<FormClient_FileExplorer>();

        /// <summary>
        /// Carries device paths between windows and, when built for a drag, a FileDrop list that is
        /// filled by downloading the entries once the drop has happened.
        /// </summary>
        private class CDataObject : DataObject
        {
            public class ShellClipboardFormats
            {
                public const String CFSTR_SHELLIDLIST = "Shell IDList Array";
                public const String CFSTR_SHELLIDLISTOFFSET = "Shell Object Offsets";
                public const String CFSTR_NETRESOURCES = "Net Resource";
                public const String CFSTR_FILEDESCRIPTORA = "FileGroupDescriptor";
                public const String CFSTR_FILEDESCRIPTORW = "FileGroupDescriptorW";
                public const String CFSTR_FILECONTENTS = "FileContents";
                public const String CFSTR_FILENAMEA = "FileName";
                public const String CFSTR_FILENAMEW = "FileNameW";
                public const String CFSTR_PRINTERGROUP = "PrinterFreindlyName";
                public const String CFSTR_FILENAMEMAPA = "FileNameMap";
                public const String CFSTR_FILENAMEMAPW = "FileNameMapW";
                public const String CFSTR_SHELLURL = "UniformResourceLocator";
                public const String CFSTR_INETURLA = "UniformResourceLocator";
                public const String CFSTR_INETURLW = "UniformResourceLocatorW";
                public const String CFSTR_PREFERREDDROPEFFECT = "Preferred DropEffect";
                public const String CFSTR_PERFORMEDDROPEFFECT = "Performed DropEffect";
                public const String CFSTR_PASTESUCCEEDED = "Paste Succeeded";
                public const String CFSTR_INDRAGLOOP = "InShellDragLoop";
                public const String CFSTR_DRAGCONTEXT = "DragContext";
                public const String CFSTR_MOUNTEDVOLUME = "MountedVolume";
                public const String CFSTR_PERSISTEDDATAOBJECT = "PersistedDataObject";
                public const String CFSTR_TARGETCLSID = "TargetCLSID";
                public const String CFSTR_LOGICALPERFORMEDDROPEFFECT = "Logical Performed DropEffect";
                public const String CFSTR_AUTOPLAY_SHELLIDLISTS = "Autoplay Enumerated IDList Array";
                /// <summary>
                /// This program's own format, holding an array of device paths.
                /// </summary>
                public const String CFSTR_UNIQCMD_FILEDROP = "GALMERIXCmd FileDrop";
            }

            /// <summary>
            /// Device full paths of the entries, stored under CFSTR_UNIQCMD_FILEDROP.
            /// </summary>
            private String[] _uniqcmd_files_list = new String[] { };
            private Boolean _is_droped;
            /// <summary>
            /// True only for a drag object, until its one download starts.
            /// </summary>
            private Boolean _need_to_download;
            /// <summary>
            /// A new subfolder per object under the drag-and-drop temp folder, so two drags never
            /// share downloaded files.
            /// </summary>
            private String _folder_to = Path.Combine(GALMERIX_FileExplorer.TempDragAndDropFolder, Guid.NewGuid().ToString("N"));
            /// <summary>
            /// Until a download has finished, FileDrop answers with this single placeholder entry;
            /// afterwards it holds the local paths.
            /// </summary>
            private String[] _files_list = new String[] { String.Empty };
            private Boolean _do_move;
            public Boolean DoMove
            {
                get { return _do_move; }
                set
                {
                    _do_move = value;
                    // The setter rewrites the stored effect each time, Move for true and Copy for
                    // false.
                    SetDataInt(this, ShellClipboardFormats.CFSTR_PREFERREDDROPEFFECT, _do_move ? (Int32)DragDropEffects.Move : (Int32)DragDropEffects.Copy);
                }
            }
            private String _caption;
            private GALMERIX_FileExplorer.CFileDirectory[] _selected_items;

            public CDataObject(GALMERIX_FileExplorer.CFileDirectory[] selected_items, DragDropEffects preferred_drop_effect)
            {
                _selected_items = selected_items;
                // Only full paths go into the data; the entries themselves stay in _selected_items
                // for the download.
                _uniqcmd_files_list = _selected_items.Select(file_directory => file_directory.FullPath).ToArray();

                SetData(ShellClipboardFormats.CFSTR_UNIQCMD_FILEDROP, _uniqcmd_files_list);
                SetDataInt(this, ShellClipboardFormats.CFSTR_PREFERREDDROPEFFECT, (Int32)preferred_drop_effect);
            }

            public CDataObject(String caption, GALMERIX_FileExplorer.CFileDirectory[] selected_items)
                : this(selected_items, DragDropEffects.Copy)
            {
                _caption = caption;
                _need_to_download = true;
                // FileDrop is offered from the start, so drop targets accept the drag before any
                // file exists locally.
                SetData(DataFormats.FileDrop, _files_list);
            }

            public override Object GetData(String format)
            {
                // Other formats come straight from the base; FileDrop always answers with
                // _files_list.
                Object ret = base.GetData(format);
                if (format == DataFormats.FileDrop)
                {
                    // The download runs once, on the first FileDrop request after the drop;
                    // requests before the drop and all later ones get _files_list as it stands.
                    if (_is_droped && _need_to_download && _selected_items.Length > 0)
                    {
                        // Cleared before the download starts, so a repeated request while it runs
                        // does not start another.
                        _need_to_download = false;

                        try
                        {
                            // PushFrame runs a nested message loop: GetData waits here for the
                            // download while the window and its progress form keep working, and
                            // the action ends the loop by setting Continue to false.
                            DispatcherFrame frame = new DispatcherFrame();

                            Action action = async () =>
                            {
                                try
                                {
                                    Directory.CreateDirectory(_folder_to);

                                    await FormClient_FileExplorer_Progress.Task_Download(_caption, _folder_to,
                                        delegate(GALMERIX_FileExplorer.CConfirmation confirmation, CancellationToken cancellation_token, IProgress<Tuple<String, Single, String, Single, String>> progress)
                                        {
                                            return _selected_items;
                                        }, _do_move);
                                    // Each local path is _folder_to joined with the entry's name,
                                    // e.g. a file A.TXT becomes A.TXT inside _folder_to.
                                    _files_list = _selected_items.Select(file_directory => Path.Combine(_folder_to, file_directory.Name)).ToArray();

                                    await FormClient_FileExplorer.QueueRefreshAllForms(false);
                                }
                                catch (Exception ex)
                                {
                                    MessageBox.Show(ex.Message);
                                }
                                // Reached after success or failure; without it PushFrame would
                                // never return.
                                frame.Continue = false;
                            };

                            // Queued on the current dispatcher so it runs inside the frame pushed
                            // next.
                            Dispatcher.CurrentDispatcher.BeginInvoke(action, DispatcherPriority.Render);
                            Dispatcher.PushFrame(frame);
                        }
                        catch (Exception e)
                        {
                            MessageBox.Show(e.Message);
                        }
                    }
                    ret = _files_list;
                }

                return ret;
            }

            public void Drop()
            {
                _is_droped = true;
                SetDataInt(this, ShellClipboardFormats.CFSTR_PREFERREDDROPEFFECT, (Int32)DragDropEffects.Move);
            }

            public static Boolean CanPasteInHere(String target_fullpath, String[] uniqcmd_filedrop)
            {
                // A null list (no GALMERIXCmd FileDrop data) allows the paste. Otherwise the paste
                // is refused when the target is a source or lies under one, or equals the folder
                // that already holds that source.
                return uniqcmd_filedrop == null || !uniqcmd_filedrop.Any(s =>
                    {
                        // Device paths keep backslashes on every platform, so they are split by hand.
                        String dir_name = s.Substring(0, Math.Max(0, s.LastIndexOf('\\'))).TrimEnd('\\');
                        // Example with source DIR\SUB\F: target DIR\SUB\F or DIR\SUB\F\X is
                        // refused, DIR\SUB is refused as F's own folder, and DIR is allowed. A
                        // source without a backslash gives an empty dir_name, so only the first
                        // two tests apply.
                        return target_fullpath.Equals(s, StringComparison.OrdinalIgnoreCase) || target_fullpath.StartsWith(s + "\\", StringComparison.OrdinalIgnoreCase) || (!String.IsNullOrWhiteSpace(dir_name) && target_fullpath.Equals(dir_name, StringComparison.OrdinalIgnoreCase));
                    });
            }

            public static String[] GetGalmerixCmdFilesList(IDataObject data_object)
            {
                Object o = data_object.GetData(ShellClipboardFormats.CFSTR_UNIQCMD_FILEDROP);
                // Null when the format is missing, and also when it holds something other than a
                // string array.
                if (o == null) return null;
                return o as String[];
            }

            public static Int32? GetDataInt(IDataObject data_object, String format)
            {
                // The value is read only from a MemoryStream of exactly four bytes; any other form
                // gives null.
                MemoryStream ms = data_object.GetData(format) as MemoryStream;
                if (ms != null && ms.Length == sizeof(Int32))
                {
                    Byte[] buf = new Byte[sizeof(Int32)];
                    ms.Position = 0L;
                    ms.Read(buf, 0, sizeof(Int32));

                    // BitConverter uses the machine's byte order, the same one SetDataInt wrote
                    // with, e.g. Move (2) is 02 00 00 00 on a little-endian machine.
                    return BitConverter.ToInt32(buf, 0);
                }
                return null;
            }

            public static void SetDataInt(IDataObject data_object, String format, Int32 value)
            {
                // The integer is stored as a four-byte stream, the form GetDataInt reads back.
                MemoryStream ms = new MemoryStream(BitConverter.GetBytes(value));
                data_object.SetData(format, ms);
            }
        }
    }

    #endregion
}
