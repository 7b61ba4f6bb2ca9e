using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

using BrineVex.FileExplorer;

namespace BrineVex
{
    /// <summary>
    ///<para>UI.FormClient_FileExplorer_Progress.</para>
    /// </summary>
    public class FormClient_FileExplorer_Progress:FormClient
    {
        private bool _is_close_possible=false;

        private System.ComponentModel.IContainer components=null;
        private Button _btn_abort;
        private UI_FileExplorerProgress _fep_total;
        private UI_FileExplorerProgress _fep_single;
        private Label _lab_info;

        /// <summary>
        ///<para>UI.FormClient_FileExplorer_Progress.</para>
        /// </summary>
        public FormClient_FileExplorer_Progress():
            base()
        {
            this.InitializeComponent();

            Program.GARDATORMod(this);

            this.ApplyLocalization();
        }

        /// <summary>
        ///<para>ApplyLocalization.</para>
        /// </summary>
        public override void ApplyLocalization()
        {
            base.ApplyLocalization();

            this._btn_abort.Text=GALMERIX_Localization.GetCurrentLocalization("Abort");

            this._fep_total.ApplyLocalization();
            this._fep_single.ApplyLocalization();
        }

        #region Abort

        /// <summary>
        ///<para>UI.FormClient_FileExplorer_Progress.FormClient_FileExplorer_Progress_FormClosing.</para>
        /// </summary>
        private void FormClient_FileExplorer_Progress_FormClosing(object sender,FormClosingEventArgs e)
        {
            // While work is running, the close request is turned into the abort prompt. The window
            // stays open until the task ends and the runner closes it.
            if(!this._is_close_possible)
            {
                e.Cancel=true;
                this._btn_abort.PerformClick();
            }
        }

        /// <summary>
        /// There is one source for each dialog. Its token is given to the task, and abort only
        /// signals it; the work stops wherever it next checks the token.
        /// </summary>
        CancellationTokenSource _cts=new CancellationTokenSource();

        /// <summary>
        ///<para>UI.FormClient_FileExplorer_Progress._btn_abort_Click.</para>
        /// </summary>
        private void _btn_abort_Click(object sender,EventArgs e)
        {
            // Abort asks the user first. Answering No leaves the operation running.
            if(MessageBox.Show(
                string.Format(GALMERIX_Localization.GetCurrentLocalization("` is not complete.\nDo you wish to cancel that operation?"),this.Text),
                GALMERIX_Localization.GetCurrentLocalization("Operation is not complete."),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question
                )==DialogResult.Yes)
            {
                // The button is disabled so the prompt cannot be raised again while the work winds
                // down.
                this._btn_abort.Enabled=false;

                this._cts.Cancel();
            }
        }

        #endregion

        #region Static Helpers

        /// <summary>
        /// This builds the info line "done of total bytes action". It returns an empty string when
        /// the action is null, which is how the delete and attribute tasks turn the text off.
        /// </summary>
        private static string _Task_ReportGetInfoString(string action,ulong total_size,ulong downloaded_size)
        {
            if(action==null)
            {
                return string.Empty;
            }

            // The custom format groups digits with spaces, so 1234567 becomes "1 234 567". Trim
            // removes the leading separators the format leaves when a number has fewer digits than
            // the pattern.
            return string.Format(
                GALMERIX_Localization.GetCurrentLocalization("` of ` bytes ` so far"),
                downloaded_size.ToString("### ### ### ### ### ##0").Trim(),
                total_size.ToString("### ### ### ### ### ##0").Trim(),
                action
                );
        }
        /// <summary>
        /// This is shown before each item starts. The item bar gets NaN and the overall fraction is
        /// done over total bytes. With a total of 0 this is 0/0, which gives NaN rather than an
        /// exception, because the math is in float.
        /// </summary>
        private static void _Task_ReportWaitingForIOOperation(IProgress<Tuple<string,float,string,float,string>> progress,string action,string total_string,ulong total_size,ulong downloaded_size)
        {
            progress.Report(
                new Tuple<string,float,string,float,string>(
                    total_string,
                    ((float)downloaded_size)/((float)total_size),
                    "!r"+GALMERIX_Localization.GetCurrentLocalization("Waiting for IO operation..."),
                    float.NaN,
                    _Task_ReportGetInfoString(
                        action,
                        total_size,
                        downloaded_size
                        )
                    )
                );
        }
        /// <summary>
        /// The overall fraction counts the finished bytes plus the current item's bytes so far. For
        /// example, 600 finished plus 200 of a 400-byte item, out of 2000, gives 0.4 overall and
        /// 0.5 for the item. An item of size 0 shows NaN instead of dividing by zero.
        /// </summary>
        private static void _Task_ReportItemProgress(
            IProgress<Tuple<string,float,string,float,string>> progress,
            string action,
            string total_string,
            ulong total_size,
            ulong downloaded_size,
            string item_string,
            ulong item_total_size,
            ulong item_downloaded_size
            )
        {
            progress.Report(
                new Tuple<string,float,string,float,string>(
                    total_string,
                    ((float)(downloaded_size+item_downloaded_size))/((float)total_size),
                    item_string,
                    item_total_size>0ul
                        ? ((float)(item_downloaded_size))/((float)item_total_size)
                        : float.NaN,
                    _Task_ReportGetInfoString(
                        action,
                        total_size,
                        downloaded_size+item_downloaded_size
                        )
                    )
                );
        }
        /// <summary>
        /// This flattens the selection depth-first, each folder followed by its contents, asking
        /// the device for child lists. The result is only used for counting and sizing, before work
        /// starts or when a subtree is skipped. Cancellation is checked before each item.
        /// </summary>
        private static List<GALMERIX_FileExplorer.CFileDirectory> _Task_GetAllNestingFileDirectories(GALMERIX_FileExplorer.CConfirmation confirmation,CancellationToken cancellation_token,IEnumerable<GALMERIX_FileExplorer.CFileDirectory> file_directories)
        {
            List<GALMERIX_FileExplorer.CFileDirectory> _file_directories_all=new List<GALMERIX_FileExplorer.CFileDirectory>();
            Action<IEnumerable<GALMERIX_FileExplorer.CFileDirectory>> _act_directory=null;
            _act_directory=delegate (IEnumerable<GALMERIX_FileExplorer.CFileDirectory> level_file_directories)
                {
                    foreach(GALMERIX_FileExplorer.CFileDirectory _file_directory in level_file_directories)
                    {
                        cancellation_token.ThrowIfCancellationRequested();

                        _file_directories_all.Add(_file_directory);

                        if(_file_directory.IsDirectory)
                        {
                            _act_directory(
                                _file_directory.GetDictChildFileDirectories(
                                    confirmation,
                                    cancellation_token
                                    ).Values
                                );
                        }
                    }
                };

            _act_directory(file_directories);

            return _file_directories_all;
        }
        /// <summary>
        /// This is the local counterpart: it flattens files and folders depth-first with a
        /// cancellation check before each one.
        /// </summary>
        private static List<FileSystemInfo> _Task_GetAllNestingFileSystemInfos(CancellationToken cancellation_token,IEnumerable<FileSystemInfo> file_system_infos)
        {
            List<FileSystemInfo> _file_directories_all=new List<FileSystemInfo>();
            Action<IEnumerable<FileSystemInfo>> _act_directory=null;
            _act_directory=delegate (IEnumerable<FileSystemInfo> level_file_system_infos)
                {
                    foreach(FileSystemInfo _file_directory in level_file_system_infos)
                    {
                        cancellation_token.ThrowIfCancellationRequested();

                        _file_directories_all.Add(_file_directory);

                        DirectoryInfo _directory_info=_file_directory as DirectoryInfo;

                        if(_directory_info!=null)
                        {
                            _act_directory(_directory_info.EnumerateFileSystemInfos());
                        }
                    }
                };

            _act_directory(file_system_infos);

            return _file_directories_all;
        }
        /// <summary>
        /// Joins a child name onto a local folder and refuses any name whose resolved path is not
        /// strictly inside that folder. For example, folder "C:\Data" with name "a.txt" resolves to
        /// "C:\Data\a.txt" and passes. Name "..\b.txt" resolves to "C:\b.txt" and throws. A rooted
        /// name such as "D:\x" also throws, and so does an empty name, because it resolves to the
        /// folder itself.
        /// </summary>
        private static string _Task_CombineLocalChildPath(string folder,string name)
        {
            string _fullname=Path.Combine(folder,name);

            // An empty folder is read as the current directory, because Path.GetFullPath throws on
            // an empty string.
            string _folder_full=Path.GetFullPath(folder.Length==0?".":folder);
            string _fullname_full=Path.GetFullPath(Path.Combine(_folder_full,name));

            // The prefix must end in a separator. Without it, "C:\Data" would also match the
            // sibling "C:\Data2\x".
            string _prefix=_folder_full;
            if(!_prefix.EndsWith(Path.DirectorySeparatorChar.ToString())
                && !_prefix.EndsWith(Path.AltDirectorySeparatorChar.ToString()))
            {
                _prefix+=Path.DirectorySeparatorChar;
            }

            // The length test rejects a name that resolves to the folder itself, such as "" or
            // ".". The comparison ignores case, as Windows paths do.
            if(_fullname_full.Length<=_prefix.Length
                || !_fullname_full.StartsWith(_prefix,StringComparison.OrdinalIgnoreCase))
            {
                throw new IOException(string.Format("Invalid item name: {0}",name));
            }

            // The caller gets the plain combined path, not the normalized one. The normalized form
            // is used only for the containment check.
            return _fullname;
        }

        #endregion

        #region Task

        /// <summary>
        ///<para>UI.FormClient_FileExplorer_Progress.Task_RunCustom.</para>
        ///<para> * Runs ASYNCHRONOUSLY.</para>
        /// </summary>
        public async static Task Task_RunCustom(
            string caption,
            Action<
                FormClient_FileExplorer_Progress,
                CancellationToken,
                IProgress<Tuple<string,float,string,float,string>>
                > act_task
            )
        {
            // The progress tuple is: overall caption, overall fraction, item caption, item
            // fraction, info text. NaN fractions and null captions are passed straight to SetInfo.
            {
                FormClient_FileExplorer_Progress _form_client_file_explorer_progress=new FormClient_FileExplorer_Progress();
                _form_client_file_explorer_progress.CenterToParent();
                _form_client_file_explorer_progress.Text=caption;

                try
                {
                    // The dialog is shown first, so that progress reports and confirmation prompts
                    // have a visible owner.
                    _form_client_file_explorer_progress.Show();

                    // The progress object is created here on the calling thread. Reports from the
                    // worker are posted back through the synchronization context captured here, so
                    // the controls are updated on the UI thread.
                    Microsoft.Progress<Tuple<string,float,string,float,string>> _progress=new Microsoft.Progress<Tuple<string,float,string,float,string>>(
                        delegate (Tuple<string,float,string,float,string> tuple)
                        {
                            _form_client_file_explorer_progress._fep_total.SetInfo(tuple.Item1,tuple.Item2);
                            _form_client_file_explorer_progress._fep_single.SetInfo(tuple.Item3,tuple.Item4);
                            _form_client_file_explorer_progress._lab_info.Text=tuple.Item5;
                        }
                        );

                    // The token is also passed to TaskEx.Run. If abort happens before the work
                    // starts, the task is cancelled and act_task never runs.
                    await TaskEx.Run(
                        ()=>act_task(_form_client_file_explorer_progress,_form_client_file_explorer_progress._cts.Token,_progress),
                        _form_client_file_explorer_progress._cts.Token
                        );
                }
                finally
                {
                    // The flag is set before Close. Otherwise the FormClosing handler would cancel
                    // this close and start the abort prompt again.
                    _form_client_file_explorer_progress._is_close_possible=true;
                    _form_client_file_explorer_progress.Close();
                }
            }
        }

        /// <summary>
        ///<para>UI.FormClient_FileExplorer_Progress.Task_Download.</para>
        ///<para> * Runs ASYNCHRONOUSLY.</para>
        /// </summary>
        public static Task Task_Download(
            string caption,
            string folder_to,
            Func<
                GALMERIX_FileExplorer.CConfirmation,
                CancellationToken,
                IProgress<Tuple<string,float,string,float,string>>,
                IEnumerable<GALMERIX_FileExplorer.CFileDirectory>
                > act_factory_selected_items,
            bool do_delete_source
            )
        {
            // Arguments are checked here, before any dialog is shown, so a null argument throws at
            // once to the caller instead of coming back through the returned task.
            if(caption==null)
            {
                throw new ArgumentNullException("caption");
            }

            if(folder_to==null)
            {
                throw new ArgumentNullException("folder_to");
            }

            if(act_factory_selected_items==null)
            {
                throw new ArgumentNullException("act_factory_selected_items");
            }

            return Task_RunCustom(
                caption,
                delegate (FormClient_FileExplorer_Progress form,CancellationToken cancellation_token,IProgress<Tuple<string,float,string,float,string>> progress)
                {
                    // Confirmations are raised with this dialog as their owner. Each answer comes
                    // back as a CAggregateException that carries the choice.
                    GALMERIX_FileExplorer.CConfirmation _confirmation=FormClient_FileExplorer_Confirmations.GenerateConfirmation(
                        form,
                        true
                        );

                    progress.Report(
                        new Tuple<string,float,string,float,string>(
                            "!r"+GALMERIX_Localization.GetCurrentLocalization("Retrieving list of items to download..."),
                            float.NaN,
                            null,
                            0f,
                            null
                            )
                        );
                    List<GALMERIX_FileExplorer.CFileDirectory> _selected_file_directories=act_factory_selected_items(
                        _confirmation,
                        cancellation_token,
                        progress
                        ).ToList();
                    List<GALMERIX_FileExplorer.CFileDirectory> _all_file_directories=_Task_GetAllNestingFileDirectories(
                        _confirmation,
                        cancellation_token,
                        _selected_file_directories
                        );
                    //  ----  ----  ----  ----  //

                    string _total_string=null;
                    // The total counts files only. Device sizes are summed as long and then cast
                    // to ulong.
                    ulong _total_size=(ulong)_all_file_directories.Where(
                        file_directory=>!file_directory.IsDirectory
                        ).Sum(
                            file_directory=>((long)file_directory.FileInfo.Size)
                            );
                    ulong _downloaded_size=0ul;

                    int _idx=0;
                    int _count=_all_file_directories.Count;

                    // Each per-item report is combined with the running totals that are current
                    // when the report is handled.
                    Microsoft.Progress<Tuple<string,ulong,ulong>> _progress_item=new Microsoft.Progress<Tuple<string,ulong,ulong>>(
                        delegate (Tuple<string,ulong,ulong> tuple)
                        {
                            _Task_ReportItemProgress(
                                progress,
                                GALMERIX_Localization.GetCurrentLocalization("downloaded"),
                                _total_string,
                                _total_size,
                                _downloaded_size,
                                tuple.Item1,
                                tuple.Item2,
                                tuple.Item3
                                );
                        }
                        );
                    Action<GALMERIX_FileExplorer.CFileDirectory,string,bool> _act_download_file_directory=null;
                    _act_download_file_directory=delegate (GALMERIX_FileExplorer.CFileDirectory file_directory,string target_folder,bool ask_to_overwrite_folder)
                        {
                            try
                            {
                                // A bare drive such as "E:" gets a trailing backslash. Otherwise
                                // Path.Combine would give "E:name", which is relative to that
                                // drive's current directory rather than its root.
                                if(target_folder.EndsWith(":"))
                                {
                                    target_folder+="\\";
                                }

                                // Names come from the device. This check throws IOException for a
                                // name that would land outside the target folder; that is not a
                                // confirmation exception, so it ends the whole download.
                                string _fullname=_Task_CombineLocalChildPath(target_folder,file_directory.Name);

                                _total_string=string.Format(
                                    "{0} {2} {1} {3}...",
                                    GALMERIX_Localization.GetCurrentLocalization(file_directory.IsDirectory
                                        ? "Downloading folder"
                                        : "Downloading file"
                                        ),
                                    GALMERIX_Localization.GetCurrentLocalization("of"),
                                    _idx+1,
                                    _count
                                    );

                                _Task_ReportWaitingForIOOperation(
                                    progress,
                                    GALMERIX_Localization.GetCurrentLocalization("downloaded"),
                                    _total_string,
                                    _total_size,
                                    _downloaded_size
                                    );

                                if(file_directory.IsDirectory)
                                {
                                    // Children are listed before the local directory is created,
                                    // so the catch below can still count them if creation is
                                    // refused.
                                    Dictionary<string,GALMERIX_FileExplorer.CFileDirectory> _dict_child_file_directories=file_directory.GetDictChildFileDirectories(
                                        _confirmation,
                                        cancellation_token
                                        );

                                    // This is a copy passed by ref, so an overwrite answer given
                                    // for this folder carries down to its children but not back to
                                    // its siblings.
                                    bool _ask_to_overwrite_folder=ask_to_overwrite_folder;

                                    try
                                    {
                                        GALMERIX_FileExplorer.CFileDirectory.CreateDirectoryLocal(
                                            _confirmation,
                                            cancellation_token,
                                            _progress_item,
                                            _fullname,
                                            GALMERIX_FileExplorer.ConverAttribute(
                                                file_directory.Attributes
                                                ),
                                            file_directory.FileInfo.TimeStamp,
                                            ref _ask_to_overwrite_folder
                                            );

                                        foreach(GALMERIX_FileExplorer.CFileDirectory _file_directory in _dict_child_file_directories.Values.ToArray())
                                        {
                                            _act_download_file_directory(
                                                _file_directory,
                                                _fullname,
                                                _ask_to_overwrite_folder
                                                );
                                        }
                                    }
                                    catch(GALMERIX_FileExplorer.CConfirmation.CAggregateException)
                                    {
                                        // When the folder is refused or skipped, every nested item
                                        // is counted as done. _idx and _downloaded_size then still
                                        // add up to the _count and _total_size built from the
                                        // flattened list. The folder itself is counted in finally.
                                        foreach(GALMERIX_FileExplorer.CFileDirectory _file_directory in _Task_GetAllNestingFileDirectories(
                                            _confirmation,
                                            cancellation_token,
                                            _dict_child_file_directories.Values
                                            ))
                                        {
                                            ++_idx;

                                            if(!_file_directory.IsDirectory)
                                            {
                                                _downloaded_size+=_file_directory.FileInfo.Size;
                                            }
                                        }

                                        // The rethrow reaches the outer catch, which swallows it
                                        // only when the answer was Skip.
                                        throw;
                                    }
                                    finally
                                    {
                                        // The folder itself counts as one item, whether it
                                        // succeeded or not.
                                        ++_idx;
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        file_directory.Download(
                                            _confirmation,
                                            cancellation_token,
                                            _progress_item,
                                            _fullname
                                            );
                                    }
                                    finally
                                    {
                                        // The size is added in finally, so the overall bar moves
                                        // past a file even if its download threw.
                                        _downloaded_size+=file_directory.FileInfo.Size;
                                        ++_idx;
                                    }
                                }

                                //  ----  ----  ----  ----  //

                                if(do_delete_source)
                                {
                                    // The source is deleted only after the item was handled
                                    // without a confirmation exception. A skipped item jumps to
                                    // the catch and keeps its source.
                                    file_directory.Delete(
                                        _confirmation,
                                        cancellation_token,
                                        null
                                        );
                                }
                            }
                            catch(GALMERIX_FileExplorer.CConfirmation.CAggregateException ex)
                            {
                                // Skip drops only this item and goes on with the next. Any other
                                // answer, such as abort, ends the whole task.
                                if(ex.ConfirmResult!=GALMERIX_FileExplorer.CConfirmation.EConfirmResult.Skip)
                                {
                                    throw;
                                }
                            }
                        };
                    // Each selected root starts with the ask flag set to true, so the first
                    // overwrite question is always asked.
                    foreach(GALMERIX_FileExplorer.CFileDirectory _selected_file_directory in _selected_file_directories)
                    {
                        _act_download_file_directory(
                            _selected_file_directory,
                            folder_to,
                            true
                            );
                    }
                }
                );
        }

        /// <summary>
        ///<para>UI.FormClient_FileExplorer_Progress.Task_Upload.</para>
        ///<para> * Runs ASYNCHRONOUSLY.</para>
        /// </summary>
        public static Task Task_Upload(
            string caption,
            GALMERIX_FileExplorer.CItem item_to,
            Func<
                GALMERIX_FileExplorer.CConfirmation,
                CancellationToken,
                IProgress<Tuple<string,float,string,float,string>>,
                IEnumerable<FileSystemInfo>
                > act_factory_selected_items,
            bool do_delete_source
            )
        {
            if(caption==null)
            {
                throw new ArgumentNullException("caption");
            }

            if(item_to==null)
            {
                throw new ArgumentNullException("item_to");
            }

            if(act_factory_selected_items==null)
            {
                throw new ArgumentNullException("act_factory_selected_items");
            }

            return Task_RunCustom(
                caption,
                delegate (FormClient_FileExplorer_Progress form,CancellationToken cancellation_token,IProgress<Tuple<string,float,string,float,string>> progress)
                {
                    GALMERIX_FileExplorer.CConfirmation _confirmation=FormClient_FileExplorer_Confirmations.GenerateConfirmation(
                        form,
                        true
                        );

                    progress.Report(
                        new Tuple<string,float,string,float,string>(
                            "!r"+GALMERIX_Localization.GetCurrentLocalization("Retrieving list of items to upload..."),
                            float.NaN,
                            null,
                            0f,
                            null
                            )
                        );
                    List<FileSystemInfo> _selected_file_system_infos=act_factory_selected_items(
                        _confirmation,
                        cancellation_token,
                        progress
                        ).ToList();
                    List<FileSystemInfo> _all_file_system_infos=_Task_GetAllNestingFileSystemInfos(
                        cancellation_token,
                        _selected_file_system_infos
                        );
                    //  ----  ----  ----  ----  //

                    string _total_string=null;
                    // The total counts local files only, summed as long and then cast to ulong.
                    ulong _total_size=(ulong)_all_file_system_infos.OfType<FileInfo>().Sum(
                        child_file=>child_file.Length
                        );
                    ulong _downloaded_size=0ul;

                    int _idx=0;
                    int _count=_all_file_system_infos.Count;

                    Microsoft.Progress<Tuple<string,ulong,ulong>> _progress_item=new Microsoft.Progress<Tuple<string,ulong,ulong>>(
                        delegate (Tuple<string,ulong,ulong> tuple)
                        {
                            _Task_ReportItemProgress(
                                progress,
                                GALMERIX_Localization.GetCurrentLocalization("uploaded"),
                                _total_string,
                                _total_size,
                                _downloaded_size,
                                tuple.Item1,
                                tuple.Item2,
                                tuple.Item3
                                );
                        }
                        );
                    Action<FileSystemInfo,GALMERIX_FileExplorer.CItem,bool> _act_upload_file=null;
                    // Upload walks the local tree depth-first. It creates each folder on the
                    // device before sending the folder's children into it.
                    _act_upload_file=delegate (FileSystemInfo file_system_info,GALMERIX_FileExplorer.CItem target_item,bool ask_to_overwrite_folder)
                        {
                            try
                            {
                                DirectoryInfo _directory_info=file_system_info as DirectoryInfo;
                                FileInfo _file_info=file_system_info as FileInfo;

                                _total_string=string.Format(
                                    "{0} {2} {1} {3}...",
                                    GALMERIX_Localization.GetCurrentLocalization(_directory_info!=null
                                        ? "Uploading folder"
                                        : "Uploading file"
                                        ),
                                    GALMERIX_Localization.GetCurrentLocalization("of"),
                                    _idx+1,
                                    _count
                                    );

                                _Task_ReportWaitingForIOOperation(
                                    progress,
                                    GALMERIX_Localization.GetCurrentLocalization("uploaded"),
                                    _total_string,
                                    _total_size,
                                    _downloaded_size
                                    );

                                if(_directory_info!=null)
                                {
                                    bool _ask_to_overwrite_folder=ask_to_overwrite_folder;

                                    // Children are read before the remote directory is created, so
                                    // they can still be counted if creation is refused.
                                    FileSystemInfo[] _child_file_system_infos=_directory_info.GetFileSystemInfos();

                                    try
                                    {
                                        GALMERIX_FileExplorer.CFileDirectory _item_to_new=target_item.CreateDirectoryTerminal(
                                            _confirmation,
                                            cancellation_token,
                                            _progress_item,
                                            _directory_info.Name,
                                            new GALMERIX_FileExplorer.STimeDate(_directory_info.LastWriteTime),
                                            GALMERIX_FileExplorer.ConverAttribute(
                                                _directory_info.Attributes
                                                ),
                                            ref _ask_to_overwrite_folder
                                            );

                                        foreach(FileSystemInfo _child_file_system_info in _child_file_system_infos)
                                        {
                                            _act_upload_file(
                                                _child_file_system_info,
                                                _item_to_new,
                                                _ask_to_overwrite_folder
                                                );
                                        }
                                    }
                                    catch(GALMERIX_FileExplorer.CConfirmation.CAggregateException)
                                    {
                                        // If the folder is refused or skipped, its whole subtree
                                        // is counted as done so the counters stay consistent with
                                        // _count and _total_size. The folder itself is counted in
                                        // finally.
                                        foreach(FileSystemInfo _file_directory in _Task_GetAllNestingFileSystemInfos(
                                            cancellation_token,
                                            _child_file_system_infos
                                            ))
                                        {
                                            ++_idx;

                                            _file_info=_file_directory as FileInfo;

                                            if(_file_info!=null)
                                            {
                                                _downloaded_size+=((ulong)_file_info.Length);
                                            }
                                        }

                                        throw;
                                    }
                                    finally
                                    {
                                        // The folder itself counts as one item, whatever the
                                        // outcome.
                                        ++_idx;
                                    }
                                }
                                else if(_file_info!=null)
                                {
                                    // Each file starts with a fresh ask flag. An answer given for
                                    // one file never carries over to the next.
                                    bool _ask_to_overwrite_file=true;

                                    try
                                    {
                                        target_item.Upload(
                                            _confirmation,
                                            cancellation_token,
                                            _progress_item,
                                            _file_info.FullName,
                                            _file_info.Name,
                                            ref _ask_to_overwrite_file
                                            );
                                    }
                                    finally
                                    {
                                        // This is added in finally, so a failed upload still
                                        // advances the overall total.
                                        _downloaded_size+=((ulong)_file_info.Length);
                                        ++_idx;
                                    }
                                }

                                //  ----  ----  ----  ----  //

                                if(do_delete_source)
                                {
                                    // The local source is deleted only when no confirmation
                                    // exception occurred. For a folder, its children are processed
                                    // before this, so their own deletes have already run; a folder
                                    // that still holds a skipped child stays.
                                    if(_directory_info==null||!_directory_info.EnumerateFileSystemInfos().Any())
                                    {
                                        file_system_info.Delete();
                                    }
                                }
                            }
                            catch(GALMERIX_FileExplorer.CConfirmation.CAggregateException ex)
                            {
                                if(ex.ConfirmResult!=GALMERIX_FileExplorer.CConfirmation.EConfirmResult.Skip)
                                {
                                    throw;
                                }
                            }
                        };
                    // Each selected root starts with the ask flag set to true.
                    foreach(FileSystemInfo _selected_file_system_info in _selected_file_system_infos)
                    {
                        _act_upload_file(
                            _selected_file_system_info,
                            item_to,
                            true
                            );
                    }
                }
                );
        }

        /// <summary>
        ///<para>UI.FormClient_FileExplorer_Progress.Task_UploadCustomList.</para>
        ///<para> * Runs ASYNCHRONOUSLY.</para>
        /// </summary>
        public static Task Task_UploadCustomList(
            string caption,
            Func<
                GALMERIX_FileExplorer.CConfirmation,
                CancellationToken,
                IProgress<Tuple<string,float,string,float,string>>,
                IEnumerable<Tuple<GALMERIX_FileExplorer.CFileDirectory,FileInfo>>
                > act_factory_selected_file_binds,
            bool do_delete_source
            )
        {
            // Arguments are checked before any dialog appears.
            if(caption==null)
            {
                throw new ArgumentNullException("caption");
            }

            if(act_factory_selected_file_binds==null)
            {
                throw new ArgumentNullException("act_factory_selected_file_binds");
            }

            return Task_RunCustom(
                caption,
                delegate (FormClient_FileExplorer_Progress form,CancellationToken cancellation_token,IProgress<Tuple<string,float,string,float,string>> progress)
                {
                    GALMERIX_FileExplorer.CConfirmation _confirmation=FormClient_FileExplorer_Confirmations.GenerateConfirmation(
                        form,
                        true
                        );

                    progress.Report(
                        new Tuple<string,float,string,float,string>(
                            "!r"+GALMERIX_Localization.GetCurrentLocalization("Retrieving list of items to upload..."),
                            float.NaN,
                            null,
                            0f,
                            null
                            )
                        );
                    //  ----  ----  ----  ----  //

                    List<Tuple<GALMERIX_FileExplorer.CFileDirectory,FileInfo>> _selected_file_binds=act_factory_selected_file_binds(
                        _confirmation,
                        cancellation_token,
                        progress
                        ).ToList();
                    //  ----  ----  ----  ----  //

                    string _total_string=null;
                    // The total is the sum of local file lengths. Each bind pairs a target on the
                    // device (Item1) with a local file (Item2).
                    ulong _total_size=(ulong)_selected_file_binds.Sum(
                        selected_file_bind=>selected_file_bind.Item2.Length
                        );
                    ulong _downloaded_size=0ul;

                    int _idx=0;
                    int _count=_selected_file_binds.Count;

                    Microsoft.Progress<Tuple<string,ulong,ulong>> _progress_item=new Microsoft.Progress<Tuple<string,ulong,ulong>>(
                        delegate (Tuple<string,ulong,ulong> tuple)
                        {
                            _Task_ReportItemProgress(
                                progress,
                                GALMERIX_Localization.GetCurrentLocalization("uploaded"),
                                _total_string,
                                _total_size,
                                _downloaded_size,
                                tuple.Item1,
                                tuple.Item2,
                                tuple.Item3
                                );
                        }
                        );

                    foreach(Tuple<GALMERIX_FileExplorer.CFileDirectory,FileInfo> _selected_file_bind in _selected_file_binds)
                    {
                        try
                        {
                            _total_string=string.Format(
                                "{0} {2} {1} {3}...",
                                GALMERIX_Localization.GetCurrentLocalization("Uploading file"),
                                GALMERIX_Localization.GetCurrentLocalization("of"),
                                _idx+1,
                                _count
                                );

                            _Task_ReportWaitingForIOOperation(
                                progress,
                                GALMERIX_Localization.GetCurrentLocalization("uploaded"),
                                _total_string,
                                _total_size,
                                _downloaded_size
                                );

                            // The flag starts as false for every file in this list, unlike the
                            // other upload path, which starts with true.
                            bool _ask_to_overwrite_file=false;

                            try
                            {
                                // The upload goes into the parent of the bound target, under the
                                // target's name. The local file is not the source of that name.
                                _selected_file_bind.Item1.ParentItem.Upload(
                                    _confirmation,
                                    cancellation_token,
                                    _progress_item,
                                    _selected_file_bind.Item2.FullName,
                                    _selected_file_bind.Item1.Name,
                                    ref _ask_to_overwrite_file
                                    );
                            }
                            finally
                            {
                                // This is added in finally, so the overall bar advances past a
                                // failed file as well.
                                _downloaded_size+=((ulong)_selected_file_bind.Item2.Length);
                                ++_idx;
                            }

                            //  ----  ----  ----  ----  //

                            if(do_delete_source)
                            {
                                // The local file is deleted only after an upload that threw no
                                // confirmation exception.
                                _selected_file_bind.Item2.Delete();
                            }
                        }
                        catch(GALMERIX_FileExplorer.CConfirmation.CAggregateException ex)
                        {
                            // Skip continues with the next bind. Any other answer stops the loop.
                            if(ex.ConfirmResult!=GALMERIX_FileExplorer.CConfirmation.EConfirmResult.Skip)
                            {
                                throw;
                            }
                        }
                    }
                }
                );
        }

        /// <summary>
        ///<para>UI.FormClient_FileExplorer_Progress.Task_CopyMoveWithinTerminal.</para>
        ///<para> * Runs ASYNCHRONOUSLY.</para>
        /// </summary>
        public static Task Task_CopyMoveWithinTerminal(
            string caption,
            GALMERIX_FileExplorer.CItem item_to,
            Func<
                GALMERIX_FileExplorer.CConfirmation,
                CancellationToken,
                IProgress<Tuple<string,float,string,float,string>>,
                IEnumerable<GALMERIX_FileExplorer.CFileDirectory>
                > act_factory_selected_items,
            bool is_moving
            )
        {
            if(caption==null)
            {
                throw new ArgumentNullException("caption");
            }

            if(item_to==null)
            {
                throw new ArgumentNullException("item_to");
            }

            if(act_factory_selected_items==null)
            {
                throw new ArgumentNullException("act_factory_selected_items");
            }

            return Task_RunCustom(
                caption,
                delegate (FormClient_FileExplorer_Progress form,CancellationToken cancellation_token,IProgress<Tuple<string,float,string,float,string>> progress)
                {
                    GALMERIX_FileExplorer.CConfirmation _confirmation=FormClient_FileExplorer_Confirmations.GenerateConfirmation(
                        form,
                        true
                        );

                    progress.Report(
                        new Tuple<string,float,string,float,string>(
                            "!r"+GALMERIX_Localization.GetCurrentLocalization(is_moving
                                ? "Retrieving list of items to move..."
                                : "Retrieving list of items to copy..."
                                ),
                            float.NaN,
                            null,
                            0f,
                            null
                            )
                        );
                    List<GALMERIX_FileExplorer.CFileDirectory> _selected_file_directories=act_factory_selected_items(
                        _confirmation,
                        cancellation_token,
                        progress
                        ).ToList();
                    List<GALMERIX_FileExplorer.CFileDirectory> _all_file_directories=_Task_GetAllNestingFileDirectories(
                        _confirmation,
                        cancellation_token,
                        _selected_file_directories
                        );
                    //  ----  ----  ----  ----  //

                    string _total_string=null;

                    // The action word is chosen once and reused for every item.
                    string _action=GALMERIX_Localization.GetCurrentLocalization(is_moving?"moved":"copied");

                    ulong _total_size=(ulong)_all_file_directories.Where(
                        file_directory=>!file_directory.IsDirectory
                        ).Sum(
                            file_directory=>((long)file_directory.FileInfo.Size)
                            );
                    ulong _downloaded_size=0ul;

                    int _idx=0;
                    int _count=_all_file_directories.Count;

                    Microsoft.Progress<Tuple<string,ulong,ulong>> _progress_item=new Microsoft.Progress<Tuple<string,ulong,ulong>>(
                        delegate (Tuple<string,ulong,ulong> tuple)
                        {
                            _Task_ReportItemProgress(
                                progress,
                                _action,
                                _total_string,
                                _total_size,
                                _downloaded_size,
                                tuple.Item1,
                                tuple.Item2,
                                tuple.Item3
                                );
                        }
                        );
                    // This counts every item nested under a folder as finished, adding each one's
                    // FileInfo.Size and bumping _idx. It is used after a folder has been handled
                    // as one unit or refused.
                    Action<Dictionary<string,GALMERIX_FileExplorer.CFileDirectory>> _act_skipdir=delegate (Dictionary<string,GALMERIX_FileExplorer.CFileDirectory> dict_nested_file_directories)
                        {
                            foreach(GALMERIX_FileExplorer.CFileDirectory _file_directory in _Task_GetAllNestingFileDirectories(
                                _confirmation,
                                cancellation_token,
                                dict_nested_file_directories.Values
                                ))
                            {
                                _downloaded_size+=_file_directory.FileInfo.Size;
                                ++_idx;
                            }
                        };
                    Action<GALMERIX_FileExplorer.CFileDirectory,GALMERIX_FileExplorer.CItem,bool> _act_download_file_directory=null;
                    _act_download_file_directory=delegate (GALMERIX_FileExplorer.CFileDirectory file_directory,GALMERIX_FileExplorer.CItem target_item,bool ask_to_overwrite_folder)
                        {
                            try
                            {
                                bool _ask_to_overwrite_folder=ask_to_overwrite_folder;
                                // This is false only when moving within one volume; then a single
                                // move call is tried first. In every other case, and also when
                                // that move reports it could not be done, the item goes through
                                // the create-and-copy path.
                                bool _need_per_file_move=!is_moving
                                    || !(file_directory.Volume.VolumeInfo.Volume==target_item.Volume.VolumeInfo.Volume);

                                _total_string=string.Format(
                                    "{0} {2} {1} {3}...",
                                    GALMERIX_Localization.GetCurrentLocalization(file_directory.IsDirectory
                                        ? is_moving
                                            ? "Moving folder"
                                            : "Copying folder"
                                        : is_moving
                                            ? "Moving file"
                                            : "Copying file"
                                        ),
                                    GALMERIX_Localization.GetCurrentLocalization("of"),
                                    _idx+1,
                                    _count
                                    );

                                _Task_ReportWaitingForIOOperation(
                                    progress,
                                    _action,
                                    _total_string,
                                    _total_size,
                                    _downloaded_size
                                    );

                                if(file_directory.IsDirectory)
                                {
                                    Dictionary<string,GALMERIX_FileExplorer.CFileDirectory> _dict_child_file_directories=file_directory.GetDictChildFileDirectories(
                                        _confirmation,
                                        cancellation_token
                                        );

                                    try
                                    {
                                        if(!_need_per_file_move)
                                        {
                                            // The out argument reports whether the item-by-item
                                            // path is still needed after this call.
                                            target_item.MoveWithinSameVolume(
                                                _confirmation,
                                                cancellation_token,
                                                _progress_item,
                                                file_directory,
                                                out _need_per_file_move,
                                                ref _ask_to_overwrite_folder
                                                );

                                            // When the single move call moved the folder, the
                                            // children are counted as done, because they are not
                                            // visited one by one on that route.
                                            if(!_need_per_file_move)
                                            {
                                                _act_skipdir(_dict_child_file_directories);
                                            }
                                        }

                                        // This runs when copying, when the volumes differ, or when
                                        // the single move call set the flag. The folder is
                                        // recreated at the target and its children are handled one
                                        // by one.
                                        if(_need_per_file_move)
                                        {
                                            GALMERIX_FileExplorer.CFileDirectory _item_to_new=target_item.CreateDirectoryTerminal(
                                                _confirmation,
                                                cancellation_token,
                                                _progress_item,
                                                file_directory.Name,
                                                file_directory.FileInfo.TimeDate,
                                                file_directory.FileInfo.Attributes,
                                                ref _ask_to_overwrite_folder
                                                );

                                            foreach(GALMERIX_FileExplorer.CFileDirectory _file_directory in _dict_child_file_directories.Values.ToArray())
                                            {
                                                _act_download_file_directory(
                                                    _file_directory,
                                                    _item_to_new,
                                                    _ask_to_overwrite_folder
                                                    );
                                            }
                                        }
                                    }
                                    catch(GALMERIX_FileExplorer.CConfirmation.CAggregateException)
                                    {
                                        // Counting the subtree keeps the progress totals
                                        // consistent when this folder is refused. The folder
                                        // itself is counted in finally.
                                        _act_skipdir(_dict_child_file_directories);

                                        throw;
                                    }
                                    finally
                                    {
                                        // The folder counts as one item, whatever the outcome.
                                        ++_idx;
                                    }

                                    // After a move by copying, the source folder is deleted here.
                                    // A folder that is handled on the same volume without copying
                                    // is not deleted here.
                                    if(is_moving)
                                    {
                                        if(_need_per_file_move)
                                        {
                                            file_directory.Delete(
                                                _confirmation,
                                                cancellation_token,
                                                null
                                                );
                                        }
                                    }
                                }
                                else
                                {
                                    try
                                    {
                                        bool _ask_to_overwrite_file=true;

                                        // A cross-volume copy or move gets is_moving, so the
                                        // target side decides whether to remove the source file. A
                                        // same-volume file goes through the single move call.
                                        if(_need_per_file_move)
                                        {
                                            target_item.CopyMoveWithinDifferentVolume(
                                                _confirmation,
                                                cancellation_token,
                                                _progress_item,
                                                is_moving,
                                                file_directory,
                                                file_directory.Name,
                                                ref _ask_to_overwrite_file
                                                );
                                        }
                                        else
                                        {
                                            target_item.MoveWithinSameVolume(
                                                _confirmation,
                                                cancellation_token,
                                                _progress_item,
                                                file_directory,
                                                out _need_per_file_move,
                                                ref _ask_to_overwrite_folder
                                                );
                                        }
                                    }
                                    finally
                                    {
                                        // This is added in finally, so the overall bar advances
                                        // even if the file operation threw.
                                        _downloaded_size+=file_directory.FileInfo.Size;
                                        ++_idx;
                                    }
                                }
                            }
                            catch(GALMERIX_FileExplorer.CConfirmation.CAggregateException ex)
                            {
                                if(ex.ConfirmResult!=GALMERIX_FileExplorer.CConfirmation.EConfirmResult.Skip)
                                {
                                    throw;
                                }
                            }
                        };
                    // Each selected root starts with its ask flag set to true.
                    foreach(GALMERIX_FileExplorer.CFileDirectory _selected_file_directory in _selected_file_directories)
                    {
                        _act_download_file_directory(
                            _selected_file_directory,
                            item_to,
                            true
                            );
                    }
                }
                );
        }

        /// <summary>
        ///<para>UI.FormClient_FileExplorer_Progress.Task_Delete.</para>
        ///<para> * Runs ASYNCHRONOUSLY.</para>
        /// </summary>
        public static Task Task_Delete(
            string caption,
            Func<
                GALMERIX_FileExplorer.CConfirmation,
                CancellationToken,
                IProgress<Tuple<string,float,string,float,string>>,
                IEnumerable<GALMERIX_FileExplorer.CFileDirectory>
                > act_factory_selected_items
            )
        {
            if(caption==null)
            {
                throw new ArgumentNullException("caption");
            }

            if(act_factory_selected_items==null)
            {
                throw new ArgumentNullException("act_factory_selected_items");
            }

            return Task_RunCustom(
                caption,
                delegate (FormClient_FileExplorer_Progress form,CancellationToken cancellation_token,IProgress<Tuple<string,float,string,float,string>> progress)
                {
                    GALMERIX_FileExplorer.CConfirmation _confirmation=FormClient_FileExplorer_Confirmations.GenerateConfirmation(
                        form,
                        true
                        );

                    progress.Report(
                        new Tuple<string,float,string,float,string>(
                            "!r"+GALMERIX_Localization.GetCurrentLocalization("Retrieving list of items to delete..."),
                            float.NaN,
                            null,
                            0f,
                            null
                            )
                        );
                    List<GALMERIX_FileExplorer.CFileDirectory> _selected_file_directories=act_factory_selected_items(
                        _confirmation,
                        cancellation_token,
                        progress
                        ).ToList();
                    List<GALMERIX_FileExplorer.CFileDirectory> _all_file_directories=_Task_GetAllNestingFileDirectories(
                        _confirmation,
                        cancellation_token,
                        _selected_file_directories
                        );
                    //  ----  ----  ----  ----  //

                    string _total_string=null;

                    int _idx=0;
                    int _count=_all_file_directories.Count;

                    Microsoft.Progress<Tuple<string,ulong,ulong>> _progress_item=new Microsoft.Progress<Tuple<string,ulong,ulong>>(
                        delegate (Tuple<string,ulong,ulong> tuple)
                        {
                            // Delete has no byte sizes, so item counts take their place. The
                            // overall fraction is _idx / _count. For example, 3 of 12 items shows
                            // 0.25, and the info text stays empty because the action is null.
                            _Task_ReportItemProgress(
                                progress,
                                null,
                                _total_string,
                                (ulong)_count,
                                (ulong)_idx,
                                tuple.Item1,
                                tuple.Item2,
                                tuple.Item3
                                );
                        }
                        );
                    Action<GALMERIX_FileExplorer.CFileDirectory,bool> _act_delete_file_directory=null;
                    // The flag is true only for the selected top-level items. Children always get
                    // false, so a non-empty folder is confirmed once and its contents are not
                    // asked about again.
                    _act_delete_file_directory=delegate (GALMERIX_FileExplorer.CFileDirectory file_directory,bool ask_for_confirmation_if_not_empty)
                        {
                            try
                            {
                                _total_string=string.Format(
                                    "{0} {2} {1} {3}...",
                                    GALMERIX_Localization.GetCurrentLocalization(file_directory.IsDirectory
                                        ? "Deleting folder"
                                        : "Deleting file"
                                        ),
                                    GALMERIX_Localization.GetCurrentLocalization("of"),
                                    _idx+1,
                                    _count
                                    );

                                // Passing 0 for both sizes makes the overall fraction 0/0, which
                                // is NaN, and the null action leaves the info text empty.
                                _Task_ReportWaitingForIOOperation(
                                    progress,
                                    null,
                                    _total_string,
                                    0ul,
                                    0ul
                                    );

                                try
                                {
                                    if(file_directory.IsDirectory)
                                    {
                                        // Children are listed before confirming, so a refusal can
                                        // still advance _idx past the whole subtree.
                                        Dictionary<string,GALMERIX_FileExplorer.CFileDirectory> _dict_child_file_directories=file_directory.GetDictChildFileDirectories(
                                            _confirmation,
                                            cancellation_token
                                            );

                                        if(ask_for_confirmation_if_not_empty)
                                        {
                                            try
                                            {
                                                file_directory.ConfirmDeletion(
                                                    _confirmation,
                                                    cancellation_token
                                                    );
                                            }
                                            catch(GALMERIX_FileExplorer.CConfirmation.CAggregateException)
                                            {
                                                // A refused folder advances _idx by the count of its
                                                // nested items. The folder itself is counted by the
                                                // finally below.
                                                _idx+=_Task_GetAllNestingFileDirectories(
                                                    _confirmation,
                                                    cancellation_token,
                                                    _dict_child_file_directories.Values
                                                    ).Count;

                                                throw;
                                            }
                                        }

                                        // Contents are deleted before their folder, since the
                                        // folder is deleted only after the loop. ToArray takes a
                                        // snapshot before the loop changes anything.
                                        foreach(GALMERIX_FileExplorer.CFileDirectory _file_directory in _dict_child_file_directories.Values.ToArray())
                                        {
                                            _act_delete_file_directory(
                                                _file_directory,
                                                false
                                                );
                                        }
                                        
                                        file_directory.Delete(
                                            _confirmation,
                                            cancellation_token,
                                            _progress_item
                                            );
                                    }
                                    else
                                    {
                                        // Files are always confirmed, whether or not they were
                                        // selected directly.
                                        file_directory.ConfirmDeletion(
                                            _confirmation,
                                            cancellation_token
                                            );
                                        file_directory.Delete(
                                            _confirmation,
                                            cancellation_token,
                                            _progress_item
                                            );
                                    }
                                }
                                finally
                                {
                                    // This runs in finally, so every visited item advances the
                                    // counter, including one that failed.
                                    ++_idx;
                                }
                            }
                            catch(GALMERIX_FileExplorer.CConfirmation.CAggregateException ex)
                            {
                                if(ex.ConfirmResult!=GALMERIX_FileExplorer.CConfirmation.EConfirmResult.Skip)
                                {
                                    throw;
                                }
                            }
                        };
                    // Only selected roots get true, so only they can prompt about non-empty
                    // folders.
                    foreach(GALMERIX_FileExplorer.CFileDirectory _selected_file_directory in _selected_file_directories)
                    {
                        _act_delete_file_directory(
                            _selected_file_directory,
                            true
                            );
                    }
                }
                );
        }

        /// <summary>
        ///<para>UI.FormClient_FileExplorer_Progress.Task_ChangeTimedateAttrs.</para>
        ///<para> * Runs ASYNCHRONOUSLY.</para>
        /// </summary>
        public static Task Task_ChangeTimedateAttrs(
            string caption,
            Func<
                GALMERIX_FileExplorer.CConfirmation,
                CancellationToken,
                IProgress<Tuple<string,float,string,float,string>>,
                IEnumerable<GALMERIX_FileExplorer.CFileDirectory>
                > act_factory_selected_items,
            GALMERIX_FileExplorer.STimeDate timedate_new,
            GALMERIX_FileExplorer.EAttributes attributes_new
            )
        {
            if(caption==null)
            {
                throw new ArgumentNullException("caption");
            }

            if(act_factory_selected_items==null)
            {
                throw new ArgumentNullException("act_factory_selected_items");
            }

            return Task_RunCustom(
                caption,
                delegate (FormClient_FileExplorer_Progress form,CancellationToken cancellation_token,IProgress<Tuple<string,float,string,float,string>> progress)
                {
                    GALMERIX_FileExplorer.CConfirmation _confirmation=FormClient_FileExplorer_Confirmations.GenerateConfirmation(
                        form,
                        true
                        );

                    progress.Report(
                        new Tuple<string,float,string,float,string>(
                            "!r"+GALMERIX_Localization.GetCurrentLocalization("Retrieving list of items to change timedate and/or attributes..."),
                            float.NaN,
                            null,
                            0f,
                            null
                            )
                        );
                    //  ----  ----  ----  ----  //

                    List<GALMERIX_FileExplorer.CFileDirectory> _selected_file_directories=act_factory_selected_items(
                        _confirmation,
                        cancellation_token,
                        progress
                        ).ToList();
                    //  ----  ----  ----  ----  //

                    string _total_string=null;

                    int _idx=0;
                    // Only the selected items are counted and changed. Folders are not descended
                    // into here.
                    int _count=_selected_file_directories.Count;

                    Microsoft.Progress<Tuple<string,ulong,ulong>> _progress_item=new Microsoft.Progress<Tuple<string,ulong,ulong>>(
                        delegate (Tuple<string,ulong,ulong> tuple)
                        {
                            // As in delete, counts take the place of sizes, so the overall
                            // fraction is finished items over selected items.
                            _Task_ReportItemProgress(
                                progress,
                                null,
                                _total_string,
                                (ulong)_count,
                                (ulong)_idx,
                                tuple.Item1,
                                tuple.Item2,
                                tuple.Item3
                                );
                        }
                        );
                    foreach(GALMERIX_FileExplorer.CFileDirectory _selected_file_directory in _selected_file_directories)
                    {
                        try
                        {
                            // The word "of" in this format is not localized, unlike the other
                            // progress captions.
                            _total_string=string.Format(
                                "{0} {1} of {2}...",
                                GALMERIX_Localization.GetCurrentLocalization(_selected_file_directory.IsDirectory
                                    ? "Changing timedate and/or attribute of folder"
                                    : "Changing timedate and/or attribute of file"
                                    ),
                                _idx+1,
                                _count
                                );

                            _Task_ReportWaitingForIOOperation(
                                progress,
                                null,
                                _total_string,
                                0ul,
                                0ul
                                );

                            try
                            {
                                _selected_file_directory.ChangeTimedateAttrs(
                                    _confirmation,
                                    cancellation_token,
                                    _progress_item,
                                    timedate_new,
                                    attributes_new
                                    );
                            }
                            finally
                            {
                                ++_idx;
                            }
                        }
                        catch(GALMERIX_FileExplorer.CConfirmation.CAggregateException ex)
                        {
                            // Skip moves on to the next item. Any other answer ends the task.
                            if(ex.ConfirmResult!=GALMERIX_FileExplorer.CConfirmation.EConfirmResult.Skip)
                            {
                                throw;
                            }
                        }
                    }
                }
                );
        }

        #endregion

        #region Designer

        /// <summary>
        ///<para>UI.FormClient_FileExplorer_Progress.Dispose.</para>
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The designer container is disposed only when disposing explicitly, and only if it
            // was ever created.
            if(disposing&&this.components!=null)
            {
                this.components.Dispose();
            }

            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this._btn_abort=new Button();
            this._fep_total=new UI_FileExplorerProgress();
            this._fep_single=new UI_FileExplorerProgress();
            this._lab_info=new Label();
            this.SuspendLayout();

            this._btn_abort.Anchor=AnchorStyles.Bottom|AnchorStyles.Right;
            this._btn_abort.Location=new Point(442,91);
            this._btn_abort.Name="_btn_abort";
            this._btn_abort.Size=new Size(115,23);
            this._btn_abort.TabIndex=3;
            this._btn_abort.UseVisualStyleBackColor=true;
            this._btn_abort.Click+=new EventHandler(this._btn_abort_Click);

            this._fep_total.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
            this._fep_total.Location=new Point(2,2);
            this._fep_total.MinimumSize=new Size(200,0);
            this._fep_total.Name="_fep_total";
            this._fep_total.Size=new Size(557,42);
            this._fep_total.TabIndex=0;

            this._fep_single.Anchor=AnchorStyles.Top|AnchorStyles.Left|AnchorStyles.Right;
            this._fep_single.Location=new Point(2,47);
            this._fep_single.MinimumSize=new Size(200,0);
            this._fep_single.Name="_fep_single";
            this._fep_single.Size=new Size(557,42);
            this._fep_single.TabIndex=1;

            this._lab_info.Anchor=AnchorStyles.Bottom|AnchorStyles.Left|AnchorStyles.Right;
            this._lab_info.Location=new Point(6,91);
            this._lab_info.Name="_lab_info";
            this._lab_info.Size=new Size(430,23);
            this._lab_info.TabIndex=2;
            this._lab_info.TextAlign=ContentAlignment.MiddleLeft;

            this.AutoScaleDimensions=new SizeF(6F,13F);
            this.AutoScaleMode=AutoScaleMode.Font;
            this.ClientSize=new Size(561,120);
            this.Controls.Add(this._lab_info);
            this.Controls.Add(this._fep_single);
            this.Controls.Add(this._fep_total);
            this.Controls.Add(this._btn_abort);
            this.FormBorderStyle=FormBorderStyle.FixedSingle;
            this.MaximizeBox=false;
            this.Name="FormClient_FileExplorer_Progress";
            this.FormClosing+=new FormClosingEventHandler(this.FormClient_FileExplorer_Progress_FormClosing);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
