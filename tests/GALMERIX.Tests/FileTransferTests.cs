/*
 * Drives the file explorer against a connected device whose volume files live on the local disk,
 * reached through _device.PathOf, and checks uploads, downloads, copies and moves, name
 * shortening, overwrite questions, attribute refusals, long listings and device error messages.
 * xUnit makes a new instance for each test, so each test gets its own temporary local folder and a
 * freshly connected device. Items are looked up by paths such as "0:\\DST", where "0:" and "1:"
 * are the two volumes. Transfers that the window runs as progress tasks go through RunOnUiThread,
 * while single-item calls are made directly. Answering builds confirmations that give scripted
 * answers and record each question asked.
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

namespace BrineVex.Tests
{
    public sealed class FileTransferTests : IDisposable
    {
        /// <summary>
        /// Tests set up and check device files through PathOf, which maps a path like
        /// "0/SRC/F1.TXT" to the local file behind the item "0:\\SRC\\F1.TXT".
        /// </summary>
        private readonly DeviceStandIn _device = new DeviceStandIn();
        /// <summary>
        /// The folder name includes a GUID, so the local files of separate test instances do not
        /// collide.
        /// </summary>
        private readonly string _local = Path.Combine(Path.GetTempPath(), "local-" + Guid.NewGuid().ToString("N"));

        public FileTransferTests()
        {
            Directory.CreateDirectory(_local);
            _device.Connect();
            // This runs after connecting, so lookups made in the test start with no volumes kept
            // from before.
            GALMERIX_FileExplorer.DiscardDictChildVolumes();
        }

        public void Dispose()
        {
            _device.Dispose();
        }

        /// <summary>
        /// Looks up an explorer item by full path with no confirmation and no cancellation; callers
        /// cast the result to CVolume or CFileDirectory as the path calls for.
        /// </summary>
        internal static GALMERIX_FileExplorer.CItem Item(string full_path)
        {
            return GALMERIX_FileExplorer.GetItemByPath(null, CancellationToken.None, full_path);
        }

        /// <summary>
        /// Runs a progress task on a window's UI thread, as the explorer window does.
        /// </summary>
        internal static void RunOnUiThread(Func<Task> action)
        {
            Form host = Program.StartNewForm<Form>();
            TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
            // The async lambda becomes an async void Action, so its exceptions are caught here and
            // handed to the completion source; otherwise they would be raised on the window's
            // thread and the test would only see a timeout.
            host.BeginInvoke((Action)(async () =>
            {
                try { await action(); done.SetResult(true); }
                catch (Exception ex) { done.SetException(ex); }
                // The form is closed whether or not the task failed, after the result has been
                // set.
                host.Close();
            }));
            // Waits at most 60 seconds; an exception from the task comes out of Wait wrapped in an
            // AggregateException, so the test fails with the task's own error.
            Assert.True(done.Task.Wait(60000), "the task did not end");
        }

        /// <summary>
        /// A confirmation that gives the answers in turn and records what it was asked.
        /// </summary>
        internal static GALMERIX_FileExplorer.CConfirmation Answering(List<GALMERIX_FileExplorer.CConfirmation.SConfirmationToken> asked, params EConfirmResult[] answers)
        {
            // The n-th question gets answers[n-1], counted through the asked list. Each new
            // confirmation therefore needs an empty list, and one question more than there are
            // answers throws IndexOutOfRangeException inside the callback.
            return new GALMERIX_FileExplorer.CConfirmation((token, last) => { asked.Add(token); return answers[asked.Count - 1]; });
        }

        /// <summary>
        /// Writes a local test file under _local, creating its folders, then sets a fixed last
        /// write time and the given attributes once the content is in place.
        /// </summary>
        private string WriteLocal(string relative, int size, FileAttributes attributes = FileAttributes.Normal)
        {
            string path = Path.Combine(_local, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The byte at i is i*7 plus the 256-byte block number. For i = 256, 1792 + 1 wraps to
            // 1, whereas 7*256 alone would wrap to 0 and repeat block 0. The blocks of these files
            // therefore differ, and a misplaced block fails the comparison.
            File.WriteAllBytes(path, Enumerable.Range(0, size).Select(i => (byte)(i * 7 + i / 256)).ToArray());
            File.SetLastWriteTime(path, new DateTime(2020, 5, 6, 7, 8, 9));
            File.SetAttributes(path, attributes);
            return path;
        }

        [Fact]
        public void FileAndFolderUploadedAndDownloadedBackByteForByte()
        {
            // 3000 bytes spans several 256-byte blocks, and ReadOnly checks that the attribute
            // survives the round trip.
            string big = WriteLocal("big.bin", 3000, FileAttributes.ReadOnly);
            string nested = WriteLocal(Path.Combine("folder", "n.txt"), 10);
            var volume = Item("0:");

            // One upload call carries a file and a whole folder; the folder's file is expected on
            // the device under the same relative path.
            RunOnUiThread(() => FormClient_FileExplorer_Progress.Task_Upload("Upload", volume,
                (c, ct, p) => new FileSystemInfo[] { new FileInfo(big), new DirectoryInfo(Path.Combine(_local, "folder")) }, false));

            Assert.Equal(File.ReadAllBytes(big), File.ReadAllBytes(_device.PathOf("0/big.bin")));
            Assert.Equal(File.ReadAllBytes(nested), File.ReadAllBytes(_device.PathOf("0/folder/n.txt")));

            string back = Path.Combine(_local, "back");
            Directory.CreateDirectory(back);
            // Downloads everything the volume now lists into a separate folder, so nothing is read
            // back from the originals.
            RunOnUiThread(() => FormClient_FileExplorer_Progress.Task_Download("Download", back,
                (c, ct, p) => volume.GetDictChildFileDirectories(c, ct).Values, false));

            Assert.Equal(File.ReadAllBytes(big), File.ReadAllBytes(Path.Combine(back, "big.bin")));
            // The last write time and the ReadOnly attribute are expected to survive both the
            // upload and the download.
            Assert.Equal(File.GetLastWriteTime(big), File.GetLastWriteTime(Path.Combine(back, "big.bin")));
            Assert.True(File.GetAttributes(Path.Combine(back, "big.bin")).HasFlag(FileAttributes.ReadOnly));
            Assert.Equal(File.ReadAllBytes(nested), File.ReadAllBytes(Path.Combine(back, "folder", "n.txt")));
        }

        [Fact]
        public void CopyAndMoveWithinAVolumeAndToTheOther()
        {
            Directory.CreateDirectory(_device.PathOf("0/SRC/INNER"));
            Directory.CreateDirectory(_device.PathOf("0/DST"));
            File.WriteAllText(_device.PathOf("0/SRC/F1.TXT"), "one");
            File.WriteAllText(_device.PathOf("0/SRC/F2.TXT"), "two");
            File.WriteAllText(_device.PathOf("0/SRC/INNER/F3.TXT"), "three");
            File.WriteAllBytes(_device.PathOf("0/SRC/BIG.BIN"), new byte[10000]);
            // Builds the entry callback that a progress task takes; the path is resolved to its
            // entry when the task runs, not when the lambda is made.
            Func<string, Func<GALMERIX_FileExplorer.CConfirmation, CancellationToken, IProgress<Tuple<string, float, string, float, string>>, IEnumerable<GALMERIX_FileExplorer.CFileDirectory>>> items =
                path => (c, ct, p) => new[] { GALMERIX_FileExplorer.GetFileDirectoryByPath(c, ct, path) };

            // The four steps depend on one another: copy F1 within volume 0, move F2 to volume 1,
            // move INNER into DST, then copy DST, now holding INNER, to volume 1.
            RunOnUiThread(() => FormClient_FileExplorer_Progress.Task_CopyMoveWithinTerminal("Copy", Item("0:\\DST"), items("0:\\SRC\\F1.TXT"), false));
            RunOnUiThread(() => FormClient_FileExplorer_Progress.Task_CopyMoveWithinTerminal("Move", Item("1:"), items("0:\\SRC\\F2.TXT"), true));
            RunOnUiThread(() => FormClient_FileExplorer_Progress.Task_CopyMoveWithinTerminal("Move", Item("0:\\DST"), items("0:\\SRC\\INNER"), true));
            RunOnUiThread(() => FormClient_FileExplorer_Progress.Task_CopyMoveWithinTerminal("Copy", Item("1:"), items("0:\\DST"), false));

            Assert.Equal("one", File.ReadAllText(_device.PathOf("0/SRC/F1.TXT")));
            Assert.Equal("one", File.ReadAllText(_device.PathOf("0/DST/F1.TXT")));
            Assert.False(File.Exists(_device.PathOf("0/SRC/F2.TXT")));
            Assert.Equal("two", File.ReadAllText(_device.PathOf("1/F2.TXT")));
            Assert.False(Directory.Exists(_device.PathOf("0/SRC/INNER")));
            Assert.Equal("three", File.ReadAllText(_device.PathOf("0/DST/INNER/F3.TXT")));
            Assert.Equal("three", File.ReadAllText(_device.PathOf("1/DST/INNER/F3.TXT")));

            // A copy over DST\F1.TXT cancelled halfway: the device deletes the file, and the
            // listing drops it too.
            using (CancellationTokenSource cancel = new CancellationTokenSource())
            {
                bool ask = true;
                // CancelOnReport cancels at the first progress report, so copying the 10000-byte
                // BIG.BIN over F1.TXT stops partway and throws OperationCanceledException.
                Assert.Throws<OperationCanceledException>(() => Item("0:\\DST").CopyMoveWithinDifferentVolume(null, cancel.Token, new CancelOnReport(cancel), false,
                    GALMERIX_FileExplorer.GetFileDirectoryByPath(null, CancellationToken.None, "0:\\SRC\\BIG.BIN"), "F1.TXT", ref ask));
            }
            Assert.False(File.Exists(_device.PathOf("0/DST/F1.TXT")));
            // Listing keys are lower case, as the listing test also shows.
            Assert.False(Item("0:\\DST").GetDictChildFileDirectories(null, CancellationToken.None).ContainsKey("f1.txt"));
        }

        /// <summary>
        /// A progress sink that cancels its source at the first report, so the cancellation lands
        /// in the middle of a transfer rather than before it starts.
        /// </summary>
        private sealed class CancelOnReport : IProgress<Tuple<string, ulong, ulong>>
        {
            private readonly CancellationTokenSource _cancel;
            public CancelOnReport(CancellationTokenSource cancel) { _cancel = cancel; }
            public void Report(Tuple<string, ulong, ulong> value) { _cancel.Cancel(); }
        }

        [Fact]
        public void PasteIsRefusedIntoTheFolderTheEntriesCameFrom()
        {
            // CanPasteInHere is a static method on a non-public nested type, so the test reaches
            // it through reflection and invokes it with a null target.
            MethodInfo can_paste_in_here = typeof(FormClient_FileExplorer).GetNestedType("CDataObject", BindingFlags.NonPublic).GetMethod("CanPasteInHere");
            Func<string, string[], bool> can_paste = (target, sources) => (bool)can_paste_in_here.Invoke(null, new object[] { target, sources });

            // Pasting is refused when the target is the entries' own folder, lies inside an entry,
            // or is the entry itself.
            Assert.False(can_paste("0:\\SRC", new[] { "0:\\SRC\\F1.TXT" }));
            Assert.False(can_paste("0:\\SRC\\INNER", new[] { "0:\\SRC" }));
            Assert.False(can_paste("0:\\SRC", new[] { "0:\\SRC" }));
            // CARDX only shares a text prefix with CARD, so the check must compare whole path
            // parts for this paste to be allowed.
            Assert.True(can_paste("1:\\CARDX", new[] { "1:\\CARD" }));
            Assert.True(can_paste("0:\\DST", new[] { "0:\\SRC\\F1.TXT" }));
            Assert.True(can_paste("1:", new[] { "0:\\SRC" }));
        }

        [Fact]
        public void NameTheDeviceCannotHoldIsShortened()
        {
            bool ask = true;
            // Upload returns the entry it made, and that entry's Name is the name the device
            // stores.
            var uploaded = ((GALMERIX_FileExplorer.CVolume)Item("0:")).Upload(null, CancellationToken.None, null, WriteLocal("my report.v2.docx", 5), "my report.v2.docx", ref ask);

            // The space, the ".v2" part and the fourth letter of the extension are dropped.
            Assert.Equal("myreport.doc", uploaded.Name);
            Assert.True(File.Exists(_device.PathOf("0/myreport.doc")));
        }

        [Fact]
        public void ExistingFileIsAskedAboutBeforeItIsOverwritten()
        {
            string first = WriteLocal("a.txt", 1);
            string second = WriteLocal(Path.Combine("new", "a.txt"), 2);
            var volume = Item("0:");
            // Returns null when the upload succeeds, or the answer carried by the
            // CAggregateException that stops it. Because ask starts true on every call, anything
            // remembered between calls is held by the confirmation object.
            Func<GALMERIX_FileExplorer.CConfirmation, string, EConfirmResult?> upload = (confirmation, path) =>
            {
                bool ask = true;
                try { volume.Upload(confirmation, CancellationToken.None, null, path, "a.txt", ref ask); return null; }
                catch (GALMERIX_FileExplorer.CConfirmation.CAggregateException e) { return e.ConfirmResult; }
            };
            var asked = new List<GALMERIX_FileExplorer.CConfirmation.SConfirmationToken>();
            // The first upload creates a 1-byte a.txt and needs no confirmation.
            upload(null, first);

            // Skip and Abort both stop the upload with that answer and leave the 1-byte file in
            // place; the Abort run asks exactly one question, the existing-file one.
            Assert.Equal(EConfirmResult.Skip, upload(Answering(asked, EConfirmResult.Skip), second));
            Assert.Equal(EConfirmResult.Abort, upload(Answering(asked = new List<GALMERIX_FileExplorer.CConfirmation.SConfirmationToken>(), EConfirmResult.Abort), second));
            Assert.Equal(1, new FileInfo(_device.PathOf("0/a.txt")).Length);
            Assert.Equal(GALMERIX_FileExplorer.CConfirmation.EError.FileAlreadyExists, asked.Single().Error);

            // Retry asks again, and Yes then overwrites: two questions are asked, and a.txt now
            // holds the 2-byte content.
            Assert.Null(upload(Answering(asked = new List<GALMERIX_FileExplorer.CConfirmation.SConfirmationToken>(), EConfirmResult.Retry, EConfirmResult.Yes), second));
            Assert.Equal(2, asked.Count);
            Assert.Equal(2, new FileInfo(_device.PathOf("0/a.txt")).Length);

            // One Yes|ToAll answer covers both of the later uploads over a.txt, so only one
            // question is asked across the two calls.
            var to_all = Answering(asked = new List<GALMERIX_FileExplorer.CConfirmation.SConfirmationToken>(), EConfirmResult.Yes | EConfirmResult.ToAll);
            Assert.Null(upload(to_all, first));
            Assert.Null(upload(to_all, second));
            Assert.Single(asked);
        }

        [Fact]
        public void ReadOnlyOrWriteOnlyFileIsRefused()
        {
            File.WriteAllText(_device.PathOf("0/W.TXT"), "w");
            File.WriteAllText(_device.PathOf("0/R.TXT"), "r");
            var write_only = (GALMERIX_FileExplorer.CFileDirectory)Item("0:\\W.TXT");
            var read_only = (GALMERIX_FileExplorer.CFileDirectory)Item("0:\\R.TXT");
            // The attributes are set through the explorer so the device holds them; AM_WRO and
            // AM_RDO go with the write-only and read-only errors expected below.
            write_only.ChangeTimedateAttrs(null, CancellationToken.None, null, GALMERIX_FileExplorer.STimeDate.Now, GALMERIX_FileExplorer.EAttributes.AM_WRO);
            read_only.ChangeTimedateAttrs(null, CancellationToken.None, null, GALMERIX_FileExplorer.STimeDate.Now, GALMERIX_FileExplorer.EAttributes.AM_RDO);

            // With no confirmation, the refusal comes out as the exception itself, whose token
            // names the error.
            var refused = Assert.Throws<GALMERIX_FileExplorer.CConfirmation.CAggregateException>(() => write_only.Download(null, CancellationToken.None, null, Path.Combine(_local, "W.TXT")));
            Assert.Equal(GALMERIX_FileExplorer.CConfirmation.EError.FileIsWriteOnly, refused.ConfirmationToken.Error);
            refused = Assert.Throws<GALMERIX_FileExplorer.CConfirmation.CAggregateException>(() => read_only.Rename(null, CancellationToken.None, null, "X.TXT"));
            Assert.Equal(GALMERIX_FileExplorer.CConfirmation.EError.FileIsReadOnly, refused.ConfirmationToken.Error);
            // Neither refusal changes anything: no local copy is made, and R.TXT keeps its name.
            Assert.False(File.Exists(Path.Combine(_local, "W.TXT")));
            Assert.True(File.Exists(_device.PathOf("0/R.TXT")));
        }

        [Fact]
        public void ListingOfMoreThanOnePageIsWhole()
        {
            Directory.CreateDirectory(_device.PathOf("0/MANY"));
            // All twenty entries must appear, so a listing that arrives in parts has to be joined
            // whole.
            for (int i = 0; i < 20; i++)
                File.WriteAllText(_device.PathOf("0/MANY/F" + i + ".TXT"), i.ToString());

            var children = Item("0:\\MANY").GetDictChildFileDirectories(null, CancellationToken.None);

            Assert.Equal(Enumerable.Range(0, 20).Select(i => "f" + i + ".txt").OrderBy(n => n), children.Keys.OrderBy(n => n));
            // F19.TXT holds the text "19", so its size is 2, which shows that sizes come through
            // along with the names.
            Assert.Equal(2UL, children["f19.txt"].FileInfo.Size);
        }

        [Fact]
        public void DeviceErrorBecomesItsDescribedMessage()
        {
            Directory.CreateDirectory(_device.PathOf("0/GONE"));
            // The item is fetched and listed while GONE exists, and the folder is then removed
            // under it, so the upload reaches the device for a path the device no longer has.
            var gone = Item("0:\\GONE");
            gone.GetDictChildFileDirectories(null, CancellationToken.None);
            Directory.Delete(_device.PathOf("0/GONE"));
            var asked = new List<GALMERIX_FileExplorer.CConfirmation.SConfirmationToken>();
            bool ask = true;

            // Abort is the answer to the one question asked, and it comes back as the exception's
            // ConfirmResult.
            var error = Assert.Throws<GALMERIX_FileExplorer.CConfirmation.CAggregateException>(() => gone.Upload(Answering(asked, EConfirmResult.Abort), CancellationToken.None, null, WriteLocal("b.txt", 1), "b.txt", ref ask));

            Assert.Equal(EConfirmResult.Abort, error.ConfirmResult);
            Assert.Equal(GALMERIX_FileExplorer.CConfirmation.EError.FR_GENERIC, asked.Single().Error);
            // The message is the full target path, a line break, and then the device's description
            // of the error.
            Assert.Equal("0:\\GONE\\b.txt\nCould not find the path", asked.Single().Message);
        }
    }
}
