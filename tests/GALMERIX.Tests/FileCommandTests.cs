/*
 * Runs the explorer's file commands against a device holding 0:\\FILE.TXT and 0:\\DIR\\INSIDE.TXT:
 * new folders, renaming, deleting with and without questions, time and attribute changes, editing
 * a watched local copy, formatting, path lookup and the watcher's change tracking. Most tests call
 * entries directly, with FileTransferTests.Answering supplying canned answers to questions;
 * progress tasks run through FileTransferTests.RunOnUiThread, and real confirmation dialogs are
 * answered by AnswerDialogs from a background thread. Private members are reached by reflection.
 * Each test gets a fresh device, connection and volume list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using BrineVex.FileExplorer;
using Xunit;
using EConfirmResult = BrineVex.FileExplorer.GALMERIX_FileExplorer.CConfirmation.EConfirmResult;
using SConfirmationToken = BrineVex.FileExplorer.GALMERIX_FileExplorer.CConfirmation.SConfirmationToken;

namespace BrineVex.Tests
{
    public sealed class FileCommandTests : IDisposable
    {
        private readonly DeviceStandIn _device = new DeviceStandIn();

        public FileCommandTests()
        {
            _device.Connect();
            // The volumes are discarded after connecting, so entries are looked up anew on this
            // device's root.
            GALMERIX_FileExplorer.DiscardDictChildVolumes();
            Directory.CreateDirectory(_device.PathOf("0/DIR"));
            File.WriteAllText(_device.PathOf("0/DIR/INSIDE.TXT"), "inside");
            File.WriteAllText(_device.PathOf("0/FILE.TXT"), "file");
        }

        public void Dispose()
        {
            _device.Dispose();
        }

        /// <summary>
        /// The last explorer window of an earlier test cleared the cached copies, which removes
        /// the watched folder and stops the watcher for the rest of the process.
        /// </summary>
        private static void ResumeWatching()
        {
            // Recreating the folder and turning events back on makes the watcher report changes
            // again.
            Directory.CreateDirectory(GALMERIX_FileExplorer.TempWatchedFolder);
            Watcher().EnableRaisingEvents = true;
        }

        private static FileSystemWatcher Watcher()
        {
            // The watcher is a private static field, so null is passed as the instance.
            return (FileSystemWatcher)typeof(GALMERIX_FileExplorer).GetField("_file_system_watcher", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        }

        private static GALMERIX_FileExplorer.CFileDirectory Entry(string full_path)
        {
            // Looks an entry up by full path through FileTransferTests.Item and casts it to a file
            // or folder entry.
            return (GALMERIX_FileExplorer.CFileDirectory)FileTransferTests.Item(full_path);
        }

        /// <summary>
        /// Clicks the given answer in every confirmation dialog that opens, and keeps the messages.
        /// </summary>
        private static List<string> AnswerDialogs(EConfirmResult answer, CancellationToken stop)
        {
            List<string> messages = new List<string>();
            new Thread(() =>
            {
                // Polls every 100 ms until stop is cancelled; as a background thread it cannot
                // keep the process alive.
                while (!stop.IsCancellationRequested)
                {
                    Thread.Sleep(100);
                    Form dialog;
                    // Only a visible confirmation dialog is answered; one not yet shown or already
                    // hidden waits for a later round.
                    lock (messages)
                        dialog = Application.OpenForms.OfType<FormClient_FileExplorer_Confirmations>().FirstOrDefault(form => form.Visible);
                    if (dialog == null)
                        continue;
                    // The dialog's controls are read and clicked on the dialog's own thread.
                    dialog.Invoke((Action)(() =>
                    {
                        // Takes the dialog's direct controls together with their children, one
                        // level deep, so a label or button inside a panel is found too.
                        List<Control> controls = dialog.Controls.Cast<Control>().SelectMany(control => control.Controls.Cast<Control>().Concat(new[] { control })).ToList();
                        // The first label found is kept as the question's text.
                        messages.Add(controls.OfType<Label>().First().Text);
                        // The button whose Tag equals the wanted answer is clicked, which closes
                        // the question with that answer.
                        controls.OfType<Button>().First(button => (EConfirmResult)button.Tag == answer).PerformClick();
                    }));
                }
            }) { IsBackground = true }.Start();
            // The list fills in as dialogs are answered; the caller reads it after cancelling
            // stop.
            return messages;
        }

        [Fact]
        public void NewFolderIsNumberedAfterTheFirst()
        {
            FormClient_FileExplorer form = Program.StartNewForm<FormClient_FileExplorer>();
            // CreateNewFolder is private; it is invoked twice below on the volume root, on the
            // window's thread, and returns the entry it made.
            MethodInfo create_new_folder = typeof(FormClient_FileExplorer).GetMethod("CreateNewFolder", BindingFlags.NonPublic | BindingFlags.Instance);
            var volume = FileTransferTests.Item("0:");

            var first = (GALMERIX_FileExplorer.CFileDirectory)form.Invoke((Func<object>)(() => create_new_folder.Invoke(form, new object[] { volume })));
            var second = (GALMERIX_FileExplorer.CFileDirectory)form.Invoke((Func<object>)(() => create_new_folder.Invoke(form, new object[] { volume })));
            form.Invoke((Action)form.Close);

            // The first folder gets the plain name; the second gets 1 appended because NEWDIR then
            // exists.
            Assert.Equal("NEWDIR", first.Name);
            Assert.Equal("NEWDIR1", second.Name);
            Assert.True(first.IsDirectory);
            Assert.True(Directory.Exists(_device.PathOf("0/NEWDIR1")));
        }

        [Fact]
        public void EntryIsRenamedToTheNameTheDeviceKeeps()
        {
            var file = Entry("0:\\FILE.TXT");

            // The device keeps its own form of the name: "Long Name.text" comes back as
            // "LongName.tex", the space dropped and the extension cut to three characters, and the
            // entry takes that name.
            file.Rename(null, CancellationToken.None, null, "Long Name.text");

            Assert.Equal("LongName.tex", file.Name);
            // The parent's child dictionary is keyed by the lower-cased name and holds the same
            // entry object, not a new one.
            Assert.Same(file, FileTransferTests.Item("0:").GetDictChildFileDirectories(null, CancellationToken.None)["longname.tex"]);
            Assert.Equal("file", File.ReadAllText(_device.PathOf("0/LongName.tex")));
        }

        [Fact]
        public void FileAndNonEmptyFolderAreDeletedAfterTheQuestion()
        {
            using (CancellationTokenSource stop = new CancellationTokenSource())
            {
                // The answering thread starts before the delete, so it is there when the delete
                // waits on its question.
                List<string> messages = AnswerDialogs(EConfirmResult.Yes, stop.Token);

                // Both entries are deleted in one task, and only the non-empty folder raises a
                // question; the file goes without one.
                FileTransferTests.RunOnUiThread(() => FormClient_FileExplorer_Progress.Task_Delete("Delete", (c, ct, p) => new[] { Entry("0:\\FILE.TXT"), Entry("0:\\DIR") }));
                // Cancelling after the task returns ends the answering thread.
                stop.Cancel();

                Assert.Equal(new[] { "Directory \"0:\\DIR\" is not empty. Are you sure you want to delete it anyway?" }, messages);
            }
            // Volume 0's root must be empty, so INSIDE.TXT went with DIR.
            Assert.Empty(Directory.EnumerateFileSystemEntries(_device.PathOf("0")));
        }

        [Fact]
        public void TimeAndAttributesAreChanged()
        {
            var time = new DateTime(2021, 2, 3, 4, 5, 6);

            // Sets the time above together with the hidden and read-only attributes in one task on
            // the window's thread.
            FileTransferTests.RunOnUiThread(() => FormClient_FileExplorer_Progress.Task_ChangeTimedateAttrs("Attributes", (c, ct, p) => new[] { Entry("0:\\FILE.TXT") },
                new GALMERIX_FileExplorer.STimeDate(time), GALMERIX_FileExplorer.EAttributes.AM_HID | GALMERIX_FileExplorer.EAttributes.AM_RDO));

            // The time is checked on the device's file in local time, then in a listing from the
            // device.
            Assert.Equal(time, File.GetLastWriteTime(_device.PathOf("0/FILE.TXT")));
            // The listing is taken with UpdateDictChildFileDirectories, and its "file.txt" entry
            // must carry both attributes and the same time stamp.
            var listed = FileTransferTests.Item("0:").UpdateDictChildFileDirectories(null, CancellationToken.None)["file.txt"];
            Assert.Equal(GALMERIX_FileExplorer.EAttributes.AM_HID | GALMERIX_FileExplorer.EAttributes.AM_RDO, listed.Attributes);
            Assert.Equal(time, listed.FileInfo.TimeStamp);
        }

        [Fact]
        public void WatchedCopyIsEditedAndUploaded()
        {
            string tool = Path.Combine(_device.Root, "edit.sh");
            // A shell script that appends "edited" and a newline to the file it is given serves as
            // the edit tool.
            File.WriteAllText(tool, "#!/bin/sh\necho edited >> \"$1\"\n");
            // It is made executable so it can be started as the tool itself.
            System.Diagnostics.Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit();
            GALMERIX_Settings.FileExplorerEditTool = tool;
            // Watching must be running for the saved local copy to be noticed.
            ResumeWatching();
            FormClient_FileExplorer form = Program.StartNewForm<FormClient_FileExplorer>();
            MethodInfo edit = typeof(FormClient_FileExplorer).GetMethod("_Edit", BindingFlags.NonPublic | BindingFlags.Instance);

            TaskCompletionSource<bool> edited = new TaskCompletionSource<bool>();
            // _Edit is private and returns a Task; it is awaited on the window's thread, which
            // then signals the test thread.
            form.BeginInvoke((Action)(async () => { await (Task)edit.Invoke(form, new object[] { Entry("0:\\FILE.TXT") }); edited.SetResult(true); }));
            // Allows up to 20 seconds for the copy to be fetched and the tool to run.
            Assert.True(edited.Task.Wait(20000));
            // The window's timer uploads the saved copy in a progress dialog.
            for (int i = 0; i < 100 && (File.ReadAllText(_device.PathOf("0/FILE.TXT")) != "fileedited\n" || Application.OpenForms.OfType<FormClient_FileExplorer_Progress>().Any()); i++)
                Thread.Sleep(100);
            // The window is closed only after the upload is done and no progress dialog remains
            // open.
            form.Invoke((Action)form.Close);

            // The device's file holds the old contents followed by the appended line.
            Assert.Equal("fileedited\n", File.ReadAllText(_device.PathOf("0/FILE.TXT")));
        }

        [Fact]
        public void VolumeZeroIsFormatted()
        {
            // Volume 1 gets a folder so the test can show that the format leaves it alone.
            Directory.CreateDirectory(_device.PathOf("1/KEEP"));

            // Called with null; afterwards volume 0 must be empty and volume 1 kept.
            GALMERIX_FileExplorer.FormatDFAndReset(null);

            Assert.Empty(Directory.EnumerateFileSystemEntries(_device.PathOf("0")));
            Assert.True(Directory.Exists(_device.PathOf("1/KEEP")));
        }

        [Fact]
        public void ReadOnlyItemIsNotDeleted()
        {
            var file = Entry("0:\\FILE.TXT");
            // Makes FILE.TXT read-only on the device before the deletes below are tried.
            file.ChangeTimedateAttrs(null, CancellationToken.None, null, GALMERIX_FileExplorer.STimeDate.Now, GALMERIX_FileExplorer.EAttributes.AM_RDO);
            var asked = new List<SConfirmationToken>();

            // Answering Abort to the read-only question makes ConfirmDeletion throw, and the one
            // question asked offers Abort as its only acceptable answer.
            var refused = Assert.Throws<GALMERIX_FileExplorer.CConfirmation.CAggregateException>(() => file.ConfirmDeletion(FileTransferTests.Answering(asked, EConfirmResult.Abort), CancellationToken.None));
            Assert.Equal(GALMERIX_FileExplorer.CConfirmation.EError.ReadonlyItemDeletion, refused.ConfirmationToken.Error);
            Assert.Equal(EConfirmResult.Abort, asked.Single().AcceptableResults);
            // Deleting without that question is refused too, with a different error, and the file
            // stays on the device.
            refused = Assert.Throws<GALMERIX_FileExplorer.CConfirmation.CAggregateException>(() => file.Delete(null, CancellationToken.None, null));
            Assert.Equal(GALMERIX_FileExplorer.CConfirmation.EError.FileIsReadOnly, refused.ConfirmationToken.Error);
            Assert.True(File.Exists(_device.PathOf("0/FILE.TXT")));
        }

        [Fact]
        public void FolderWithHiddenOrAnyItemsIsAskedAboutFirst()
        {
            var hidden = Entry("0:\\DIR\\INSIDE.TXT");
            // Hiding the child makes the folder raise a second question before the not-empty one.
            hidden.ChangeTimedateAttrs(null, CancellationToken.None, null, GALMERIX_FileExplorer.STimeDate.Now, GALMERIX_FileExplorer.EAttributes.AM_HID);
            var asked = new List<SConfirmationToken>();

            // Two Yes answers let the check pass; the questions come hidden child first, then not
            // empty.
            Entry("0:\\DIR").ConfirmDeletion(FileTransferTests.Answering(asked, EConfirmResult.Yes, EConfirmResult.Yes), CancellationToken.None);
            Assert.Equal(new[] { GALMERIX_FileExplorer.CConfirmation.EError.HidenChildDirectoryDeletion, GALMERIX_FileExplorer.CConfirmation.EError.NotEmptyDirectoryDeletion }, asked.Select(token => token.Error).ToArray());

            // Yes to the first question and Abort to the second throws with the error of the
            // refused one, not empty.
            var declined = Assert.Throws<GALMERIX_FileExplorer.CConfirmation.CAggregateException>(() => Entry("0:\\DIR").ConfirmDeletion(FileTransferTests.Answering(new List<SConfirmationToken>(), EConfirmResult.Yes, EConfirmResult.Abort), CancellationToken.None));
            Assert.Equal(GALMERIX_FileExplorer.CConfirmation.EError.NotEmptyDirectoryDeletion, declined.ConfirmationToken.Error);
        }

        [Fact]
        public void FileWhereAFolderIsWantedIsReplacedOnlyAfterYes()
        {
            var volume = FileTransferTests.Item("0:");
            Func<EConfirmResult, GALMERIX_FileExplorer.CFileDirectory> create = answer =>
            {
                // ask is passed by reference, so the call may change it; it starts true for each
                // attempt.
                bool ask = true;
                return volume.CreateDirectoryTerminal(FileTransferTests.Answering(new List<SConfirmationToken>(), answer), CancellationToken.None, null, "FILE.TXT", GALMERIX_FileExplorer.STimeDate.Now, GALMERIX_FileExplorer.EAttributes.None, ref ask);
            };

            // Abort leaves the file where it is.
            Assert.Throws<GALMERIX_FileExplorer.CConfirmation.CAggregateException>(() => create(EConfirmResult.Abort));
            Assert.True(File.Exists(_device.PathOf("0/FILE.TXT")));

            // Yes replaces the file with a folder of the same name.
            Assert.True(create(EConfirmResult.Yes).IsDirectory);
            Assert.True(Directory.Exists(_device.PathOf("0/FILE.TXT")));
        }

        [Fact]
        public void PathWithUnknownVolumeOrNameIsNotFound()
        {
            // An unknown volume number and a path with no volume part both fail as volume not
            // found.
            Assert.Throws<GALMERIX_FileExplorer.CVolumeNotFoundException>(() => FileTransferTests.Item("7:\\FILE.TXT"));
            Assert.Throws<GALMERIX_FileExplorer.CVolumeNotFoundException>(() => FileTransferTests.Item("DataFlash\\FILE.TXT"));
            // A missing name fails carrying the deepest entry that was found, here the folder
            // 0:\\DIR.
            var missing = Assert.Throws<GALMERIX_FileExplorer.CFileDirectoryNotFoundException>(() => FileTransferTests.Item("0:\\DIR\\NONE.TXT"));
            Assert.Equal("0:\\DIR", missing.Item.FullPath);
        }

        [Fact]
        public void WatchedEditBeforeItsActiveTimeIsNotReported()
        {
            ResumeWatching();
            // A GUID in the name keeps each run's watched file apart from every other.
            var fsw_entry = GALMERIX_FileExplorer.AddWatchedFile("0:\\WATCHED" + Guid.NewGuid().ToString("N") + ".TXT");
            // Written before DateTimeActiveFrom is set, so the change must not be reported, even
            // after a second for the watcher to catch up.
            File.WriteAllText(fsw_entry.FullPathLocal, "early");
            Thread.Sleep(1000);
            Assert.DoesNotContain(fsw_entry, GALMERIX_FileExplorer.GetChangedFiles());

            // Changes count from now on; the append must show up within 50 rounds of 100 ms.
            fsw_entry.DateTimeActiveFrom = DateTime.Now;
            File.AppendAllText(fsw_entry.FullPathLocal, "late");
            GALMERIX_FileExplorer.CFSWEntry[] changed = null;
            for (int i = 0; i < 50 && (changed = GALMERIX_FileExplorer.GetChangedFiles()).Length == 0; i++)
                Thread.Sleep(100);
            Assert.Contains(fsw_entry, changed);

            // An editor that saves by renaming: the old name is removed and the new one is new.
            // Mono reports a rename as a deletion and a creation, so the rename is raised as
            // Windows raises it.
            var renamed_to = GALMERIX_FileExplorer.AddWatchedFile("0:\\WATCHED" + Guid.NewGuid().ToString("N") + ".TXT");
            // The new name is active at once, so its appearance counts as a change.
            renamed_to.DateTimeActiveFrom = DateTime.Now;
            // OnRenamed is protected in FileSystemWatcher, so it is invoked by reflection with a
            // rename from the first watched name to the second.
            typeof(FileSystemWatcher).GetMethod("OnRenamed", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Watcher(), new object[] {
                new RenamedEventArgs(WatcherChangeTypes.Renamed, Path.GetDirectoryName(renamed_to.FullPathLocal), Path.GetFileName(renamed_to.FullPathLocal), Path.GetFileName(fsw_entry.FullPathLocal)) });
            // The old name is marked Removed and the new one New, which is how a save by renaming
            // is tracked.
            Assert.Equal(GALMERIX_FileExplorer.CFSWEntry.EState.Removed, fsw_entry.State);
            Assert.Equal(GALMERIX_FileExplorer.CFSWEntry.EState.New, renamed_to.State);
        }
    }
}
