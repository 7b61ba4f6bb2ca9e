using System.Threading;
using System.Windows.Forms;
using System.Linq;
using BrineVex.FileExplorer;
using static BrineVex.FileExplorer.GALMERIX_FileExplorer;
using System;
using System.Threading.Tasks;

namespace BrineVex
{
    public partial class FormClient_FileExplorer : FormClient
    {
        /// <summary>
        /// Refreshes the whole tree and then the file list. A call made while one is already
        /// running returns at once without waiting for it.
        /// </summary>
        private async Task RefreshAll()
        {
            // Exchange sets the flag and returns its previous value, so only the caller that sees
            // 0 goes on. The finally block clears it, so a failed refresh does not block later
            // ones.
            if (Interlocked.Exchange(ref _flag_refresh_all, 1) != 0)
            {
                return;
            }
            else
            {
                try
                {
                    var confirmation = FormClient_FileExplorer_Confirmations.GenerateConfirmation(this);
                    // The listing runs on a pool thread. The await resumes on the form's context,
                    // so the tree can be changed afterwards. ToDictionary builds a fresh
                    // dictionary because RefreshAll_Recursive removes entries from the one it is
                    // given.
                    var dict_items = await TaskEx.Run(
                        () => {
                            return _item.GetDictChildFileDirectories(confirmation, CancellationToken.None).ToDictionary(
                                pair_file_directory => pair_file_directory.Key,
                                pair_file_directory => pair_file_directory.Value
                            );
                        }
                    );
                    await RefreshAll_Recursive(confirmation, _tv_directories.Nodes, dict_items);
                    // Mono's tree keeps a selected node that left the tree with its parent; it counts as none.
                    if (_tv_directories.SelectedNode?.TreeView == null)
                        _tv_directories.SelectedNode = null;
                    // Selects the first root only when nothing is selected, so the file list has a
                    // folder to show.
                    if (_tv_directories.SelectedNode == null)
                    {
                        if (_tv_directories.Nodes.Count > 0)
                        {
                            _tv_directories.SelectedNode = _tv_directories.Nodes[0];
                        }
                    }
                    await RefreshAll_ListView(confirmation);
                    _tssl_info.Text = GALMERIX_Localization.GetCurrentLocalization("Ready.");
                }
                catch
                {
                    // Shows the error in the status bar, then rethrows so the caller still gets
                    // the exception.
                    _tssl_info.Text = GALMERIX_Localization.GetCurrentLocalization("Error.");
                    throw;
                }
                finally
                {
                    Interlocked.Exchange(ref _flag_refresh_all, 0);
                }
            }
        }

        /// <summary>
        /// Refreshes a single node. It uses its own flag, so it can run alongside RefreshAll but
        /// not alongside another RefreshNode.
        /// </summary>
        private async Task RefreshNode(TreeNode tn_item)
        {
            if (tn_item == null)
            {
                throw new System.ArgumentNullException("tn_item");
            }
            else if (Interlocked.Exchange(ref _flag_refresh_node, 1) != 0)
            {
                return;
            }
            else
            {
                try
                {
                    var confirmation = FormClient_FileExplorer_Confirmations.GenerateConfirmation(this);
                    var item = (CItem)tn_item.Tag;
                    // Drops the cached children so the next read lists the folder again.
                    item.DiscardDictChildFileDirectories();
                    if (tn_item.IsExpanded)
                    {
                        var dict_items = await TaskEx.Run(
                            () =>
                            {
                                return item.GetDictChildFileDirectories(confirmation, CancellationToken.None).ToDictionary(
                                    pair_file_directory => pair_file_directory.Key,
                                    pair_file_directory => pair_file_directory.Value
                                );
                            }
                        );
                        await RefreshAll_Recursive(confirmation, tn_item.Nodes, dict_items);
                    }
                    else
                    {
                        // A collapsed node loses its children and gets back at most the "!*!"
                        // placeholder, which is loaded on expansion by RefreshSubNodeContent.
                        tn_item.Nodes.Clear();
                        var has_children = await Task<bool>.Factory.StartNew(
                            () =>
                            {
                                return item.HasChildDirectories;
                            }
                        );
                        if (has_children)
                        {
                            tn_item.Nodes.Add("!*!");
                        }
                    }
                    _tssl_info.Text = GALMERIX_Localization.GetCurrentLocalization("Ready.");
                }
                catch
                {
                    _tssl_info.Text = GALMERIX_Localization.GetCurrentLocalization("Error.");
                    throw;
                }
                finally
                {
                    Interlocked.Exchange(ref _flag_refresh_node, 0);
                }
            }
        }

        private async Task RefreshAll_ListView()
        {
            // When another list refresh is running, this one does nothing.
            if (Interlocked.Exchange(ref _flag_refresh_listview, 1) == 0)
            {
                try
                {
                    var confirmation = FormClient_FileExplorer_Confirmations.GenerateConfirmation(this);
                    await this.RefreshAll_ListView(confirmation);
                    _tssl_info.Text = GALMERIX_Localization.GetCurrentLocalization("Ready.");
                }
                catch
                {
                    _tssl_info.Text = GALMERIX_Localization.GetCurrentLocalization("Error.");
                    throw;
                }
                finally
                {
                    Interlocked.Exchange(ref _flag_refresh_listview, 0);
                }
            }
        }

        /// <summary>
        /// Lists the selected folder, or the volume's root when no folder is selected.
        /// </summary>
        private async Task RefreshAll_ListView(BrineVex.FileExplorer.GALMERIX_FileExplorer.CConfirmation confirmation)
        {
            CItem item = _ItemShown;
            if (item == null)
            {
                _lv_items.Items.Clear();
                return;
            }
            var list_items = await TaskEx.Run(() => item.GetDictChildFileDirectories(confirmation, CancellationToken.None).Values.ToList());
            // The selection may have changed while the folder was listed; the list follows it.
            if (_ItemShown != item)
            {
                await RefreshAll_ListView(confirmation);
                return;
            }
            _lv_items.BeginUpdate();
            _lv_items.Items.Clear();
            foreach (var file_directory in list_items)
            {
                var attributes = FormClient_FileExplorer.CIconReader.ConverAttribute(file_directory.Attributes);
                _lv_items.Items.Add(new ListViewItem(new[]
                    {
                        file_directory.Name,
                        file_directory.IsDirectory ? GALMERIX_Localization.GetCurrentLocalization("Folder") : System.IO.Path.GetExtension(file_directory.Name).TrimStart('.').ToUpper(),
                        file_directory.FileInfo.TimeStamp.ToString("yyyy-MM-dd HH:mm:ss"),
                        file_directory.IsDirectory ? string.Empty : file_directory.FileInfo.Size.ToString("N0"),
                        ((EDisplayAttributes)file_directory.Attributes).ToString(),
                    })
                {
                    Tag = file_directory,
                    ImageIndex = file_directory.IsDirectory
                        ? FormClient_FileExplorer.CIconImageListManager.GetFolderIndex(false, attributes)
                        : FormClient_FileExplorer.CIconImageListManager.GetFileIndex(System.IO.Path.GetExtension(file_directory.Name), attributes),
                });
            }
            _lv_items.EndUpdate();
        }

        /// <summary>
        /// Loads only when the node's single child is the "!*!" placeholder, so a node whose
        /// children are already loaded is left alone. No flag guards this method.
        /// </summary>
        private async Task RefreshSubNodeContent(TreeNode tn_item)
        {
            if (tn_item.Nodes.Count == 1 && tn_item.Nodes[0].Text == "!*!")
            {
                var confirmation = FormClient_FileExplorer_Confirmations.GenerateConfirmation(this);
                var item = (CItem)tn_item.Tag;
                // Clearing is queued to the tree's thread while the listing runs in the
                // background. EndInvoke waits for the clear to finish before new nodes are added;
                // Mono's EndInvoke on the tree's own thread does not run the queue, so the yield
                // lets the clear run first when the listing was already cached.
                var async_result = _tv_directories.BeginInvoke((Action)tn_item.Nodes.Clear);
                var dict_items = await TaskEx.Run(
                    () =>
                    {
                        return item.GetDictChildFileDirectories(confirmation, CancellationToken.None).ToDictionary(
                            pair_file_directory => pair_file_directory.Key,
                            pair_file_directory => pair_file_directory.Value
                        );
                    }
                );
                await TaskEx.Yield();
                _tv_directories.EndInvoke(async_result);
                await RefreshAll_Recursive(confirmation, tn_item.Nodes, dict_items);
                _tssl_info.Text = GALMERIX_Localization.GetCurrentLocalization("Ready.");
            }
        }

        /// <summary>
        /// Matches existing nodes to dict_items by Id. Matched nodes are kept along with their
        /// expanded state and updated in place, unmatched nodes are removed, and entries left over
        /// become new nodes. dict_items is modified.
        /// </summary>
        private async Task RefreshAll_Recursive(BrineVex.FileExplorer.GALMERIX_FileExplorer.CConfirmation confirmation, TreeNodeCollection tn_collection, System.Collections.Generic.Dictionary<string, CFileDirectory> dict_items)
        {
            // Takes a copy first, because Remove changes tn_collection while the loop runs.
            var arr_to_check = tn_collection.Cast<TreeNode>().ToList();
            foreach (TreeNode tn_item in arr_to_check)
            {
                var item = (CItem)tn_item.Tag;
                if (dict_items.ContainsKey(item.Name.ToLower()))
                {
                    // A renamed folder keeps its node under its new name.
                    tn_item.Text = item.Name;
                    // Expanded nodes are refreshed recursively one level down. Each await finishes
                    // before the next node is handled.
                    if (tn_item.IsExpanded)
                    {
                        var dict_child_items = await TaskEx.Run(
                            () =>
                            {
                                return item.GetDictChildFileDirectories(confirmation, CancellationToken.None).ToDictionary(
                                    pair_file_directory => pair_file_directory.Key,
                                    pair_file_directory => pair_file_directory.Value
                                );
                            }
                        );
                        await this.RefreshAll_Recursive(confirmation, tn_item.Nodes, dict_child_items);
                    }
                    else
                    {
                        tn_item.Nodes.Clear();
                        var has_child_directories = await Task<bool>.Factory.StartNew(
                            () =>
                            {
                                return item.HasChildDirectories;
                            }
                        );
                        if (has_child_directories)
                        {
                            tn_item.Nodes.Add("!*!");
                        }
                    }
                    // Removing matched entries leaves only items that have no node yet for the
                    // loop below.
                    dict_items.Remove(item.Name.ToLower());
                }
                else
                {
                    tn_item.Remove();
                }
            }
            foreach (var item in dict_items.Values.Where(file_directory => file_directory.IsDirectory))
            {
                var has_children = await Task<bool>.Factory.StartNew(
                    () =>
                    {
                        return item.HasChildDirectories;
                    }
                );
                // Every directory gets a node; only one with subdirectories gets the placeholder.
                var tn_item = new TreeNode
                {
                    ImageIndex = 1,
                    SelectedImageIndex = 0,
                    Text = item.Name,
                    Tag = item,
                    ToolTipText = item.Name.ToLower(),
                };
                // New nodes start collapsed with the placeholder, so their children are listed
                // only when they are expanded.
                if (has_children)
                {
                    tn_item.Nodes.Add("!*!");
                }
                tn_collection.Add(tn_item);
            }
        }
    }
}
