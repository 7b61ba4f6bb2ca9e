/*
 * Drives a file explorer window on its own UI thread against a device laid out on volume 0 with
 * ATTR (30 files), MUSIC, PHOTOS/2024 and FILE.TXT. The test thread touches controls only through
 * Invoke or BeginInvoke, reads private fields and calls private handlers by reflection, and polls
 * with WaitFor until the window reaches the state under test. Several tests move the real pointer
 * and keyboard with xdotool, so they need a display the window is shown on. xUnit builds a new
 * instance for each test, so each gets a fresh device, connection and window, all ended in
 * Dispose.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using BrineVex.FileExplorer;
using Xunit;

namespace BrineVex.Tests
{
    /// <summary>
    /// The explorer window as a user works it, opened on volume 0 with its root shown.
    /// </summary>
    public sealed class ExplorerWindowTests : IDisposable
    {
        /// <summary>
        /// The field initializer runs before the constructor body, so the device's root exists when
        /// the folders are created below.
        /// </summary>
        private readonly DeviceStandIn _device = new DeviceStandIn();
        private readonly FormClient_FileExplorer _form;
        private readonly TreeView _tree;
        private readonly ListView _list;

        public ExplorerWindowTests()
        {
            // ATTR lists in more than one page, so its listing is still running when the user clicks.
            Directory.CreateDirectory(_device.PathOf("0/ATTR"));
            for (int i = 0; i < 30; i++)
                File.WriteAllText(_device.PathOf("0/ATTR/F" + i + ".TXT"), "attr");
            Directory.CreateDirectory(_device.PathOf("0/MUSIC"));
            File.WriteAllText(_device.PathOf("0/MUSIC/SONG.MP3"), "song");
            Directory.CreateDirectory(_device.PathOf("0/PHOTOS/2024"));
            File.WriteAllText(_device.PathOf("0/PHOTOS/2024/P.JPG"), "p");
            File.WriteAllText(_device.PathOf("0/FILE.TXT"), "file");
            // Files are written before connecting, and the volume list is discarded afterwards, so
            // the new window lists this test's tree and not entries kept from an earlier test.
            _device.Connect();
            GALMERIX_FileExplorer.DiscardDictChildVolumes();
            // StartNewForm returns once the handle exists, so the Invoke calls below can reach the
            // window's thread at once.
            _form = Program.StartNewForm<FormClient_FileExplorer>();
            _tree = (TreeView)Member("_tv_directories");
            _list = (ListView)Member("_lv_items");
            // The starting state: nothing selected in the tree and the volume root listed, with
            // names sorted so the list's own order does not matter.
            WaitFor(() => _tree.SelectedNode == null && ListShown() == "ATTR FILE.TXT MUSIC PHOTOS");
        }

        public void Dispose()
        {
            // BeginInvoke, not Invoke, so Dispose does not wait on the window's thread; stopping
            // the device then also disconnects the stream.
            _form.BeginInvoke((Action)_form.Close);
            _device.Dispose();
        }

        private object Member(string name)
        {
            // Reads a private field by name; if no such field exists, GetField returns null and
            // the call throws.
            return typeof(FormClient_FileExplorer).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
        }

        private string ListShown()
        {
            // Ordinal sorting gives a fixed string such as "ATTR FILE.TXT MUSIC PHOTOS" whatever
            // order the ListView holds.
            return String.Join(" ", _list.Items.Cast<ListViewItem>().Select(lvi => lvi.Text).OrderBy(name => name, StringComparer.Ordinal));
        }

        private TreeNode Node(string name)
        {
            // Looks only at top-level nodes; Single throws when none or more than one has this
            // text, which fails the test instead of picking one.
            return _tree.Nodes.Cast<TreeNode>().Single(tn => tn.Text == name);
        }

        /// <summary>
        /// Asks the window's thread until the condition holds; a window that does not answer has
        /// frozen.
        /// </summary>
        private void WaitFor(Func<bool> condition)
        {
            // At most 200 rounds with 50 ms pauses, about 10 seconds plus the time of each call,
            // before the test fails.
            for (int i = 0; i < 200; i++)
            {
                // The condition runs on the window's thread so it can read controls; no answer
                // within 5000 ms means that thread has stopped pumping messages.
                IAsyncResult result = _form.BeginInvoke(condition);
                Assert.True(result.AsyncWaitHandle.WaitOne(5000), "the window froze");
                if ((bool)_form.EndInvoke(result))
                    return;
                Thread.Sleep(50);
            }
            Assert.Fail("the window did not get there");
        }

        /// <summary>
        /// Expands PHOTOS and selects 2024 under it, as a click there does.
        /// </summary>
        private void SelectNestedFolder()
        {
            TreeNode photos = null;
            // Expanding loads the children; the wait below checks that PHOTOS then holds only
            // 2024.
            _form.Invoke((Action)(() => { photos = Node("PHOTOS"); photos.Expand(); }));
            WaitFor(() => photos.Nodes.Count == 1 && photos.Nodes[0].Text == "2024");
            // Selecting the node lists its contents, which the next wait checks.
            _form.Invoke((Action)(() => _tree.SelectedNode = photos.Nodes[0]));
            WaitFor(() => ListShown() == "P.JPG");
        }

        /// <summary>
        /// Clicks a little inside the given point of the screen, with a pause that makes no double click.
        /// </summary>
        private void Click(Func<Point> point, int button)
        {
            // The point is computed on the window's thread because it reads control positions.
            Point at = (Point)_form.Invoke(point);
            // The 8 and 4 pixel offset lands inside the item or node, not on its corner; --sync
            // waits for the pointer to arrive before clicking, and button 1 is left, 3 is right.
            XDoTool(String.Format("mousemove --sync {0} {1} click {2}", at.X + 8, at.Y + 4, button));
            Thread.Sleep(700);
        }

        private static void XDoTool(string arguments)
        {
            // Waits for xdotool to exit, so each pointer or key step is done before the next one
            // starts.
            Process.Start(new ProcessStartInfo("xdotool", arguments) { UseShellExecute = false }).WaitForExit();
        }

        [Fact]
        public void ListedFolderExpandsWithoutFreezing()
        {
            TreeNode photos = null;
            // The node is found once and reused in every round.
            _form.Invoke((Action)(() => photos = Node("PHOTOS")));
            // The window froze about every other time, so the folder is listed and expanded again.
            for (int i = 0; i < 10; i++)
            {
                // Selecting the collapsed PHOTOS makes it the folder the refresh lists.
                _form.Invoke((Action)(() => { photos.Collapse(); _tree.SelectedNode = photos; }));
                // F5 gives the collapsed folder its placeholder back and lists the selected one.
                Assert.True(FormClient_FileExplorer.QueueRefreshAllForms(true).Wait(10000));
                // BeginInvoke lets the test thread go on polling, so a window that freezes shows
                // up as a WaitFor failure and not as a hung Invoke.
                _form.BeginInvoke((Action)photos.Expand);
                WaitFor(() => photos.Nodes.Count == 1 && photos.Nodes[0].Text == "2024");
            }
        }

        [Fact]
        public void FirstClickAfterTheVolumeListsTheClickedFolder()
        {
            _form.Invoke((Action)(() =>
            {
                // Mono's tree selects its first folder when it gets the focus; the user's click
                // comes while that folder is listed.
                ((GALMERIX_FileExplorer.CItem)Node("ATTR").Tag).DiscardDictChildFileDirectories();
                // ATTR's children are discarded first, so selecting it starts a new listing; MUSIC
                // is selected in the same call, before that listing can end.
                _tree.SelectedNode = Node("ATTR");
                _tree.SelectedNode = Node("MUSIC");
            }));

            // Only MUSIC's file may show: the later selection wins over the listing still running
            // for ATTR.
            WaitFor(() => ListShown() == "SONG.MP3");
        }

        [Fact]
        public void ChoosingAVolumeAfterANestedFolderShowsItsRoot()
        {
            // Volume 1 gets content only here, so its listing differs from anything on volume 0.
            Directory.CreateDirectory(_device.PathOf("1/DOCS"));
            File.WriteAllText(_device.PathOf("1/U.TXT"), "u");
            SelectNestedFolder();

            // Choosing another volume in the combo box must drop the nested selection.
            _form.Invoke((Action)(() => ((ToolStripComboBox)Member("_tscb_volumes")).SelectedIndex = 1));

            // One top-level node, DOCS, and no selection means the tree now shows volume 1's root.
            WaitFor(() => _tree.SelectedNode == null && _tree.Nodes.Count == 1 && ListShown() == "DOCS U.TXT");
        }

        [Fact]
        public void RefreshAfterTheSelectedFoldersParentWasDeletedListsTheFirstFolder()
        {
            SelectNestedFolder();
            // The folder is deleted straight on the device's disk, so the window learns of it only
            // through the refresh.
            Directory.Delete(_device.PathOf("0/PHOTOS"), true);

            // A folder that is gone asks Retry or Abort, so the refresh would not end.
            Assert.True(FormClient_FileExplorer.QueueRefreshAllForms(true).Wait(10000));

            // With PHOTOS gone, the window falls back to the first folder, ATTR, and lists its 30
            // files.
            WaitFor(() => _tree.SelectedNode?.Text == "ATTR" && _list.Items.Count == 30);
        }

        [Fact]
        public void RightClickOnASelectedFileLeavesTheNextTreeClickToTheTree()
        {
            ToolStripItem copy = (ToolStripItem)Member("_tsmi_copy");
            // The form's handle is handed to xdotool as the window to focus, so the clicks and
            // keys that follow go to it.
            XDoTool("windowfocus --sync " + _form.Invoke((Func<IntPtr>)(() => _form.Handle)));
            // A left click selects FILE.TXT, a right click on it opens the context menu, and a
            // left click on Copy closes that menu.
            Click(() => _list.PointToScreen(_list.Items.Cast<ListViewItem>().Single(lvi => lvi.Text == "FILE.TXT").Position), 1);
            WaitFor(() => _list.SelectedItems.Count == 1);
            Click(() => _list.PointToScreen(_list.SelectedItems[0].Position), 3);
            WaitFor(() => copy.Visible);
            Click(() => copy.Owner.PointToScreen(copy.Bounds.Location), 1);
            // This click on the tree must select MUSIC and list it, not be taken by the list or
            // the menu.
            Click(() => _tree.PointToScreen(Node("MUSIC").Bounds.Location), 1);

            WaitFor(() => _tree.SelectedNode?.Text == "MUSIC" && ListShown() == "SONG.MP3");
        }

        [Fact]
        public void F2RenamesTheSelectedFile()
        {
            XDoTool("windowfocus --sync " + _form.Invoke((Func<IntPtr>)(() => _form.Handle)));
            Click(() => _list.PointToScreen(_list.Items.Cast<ListViewItem>().Single(lvi => lvi.Text == "FILE.TXT").Position), 1);
            // F2 must start label editing on the selected file; the private flag is polled until
            // it is set.
            XDoTool("key F2");
            WaitFor(() => (bool)Member("_is_label_editing"));
            // Select-all replaces the old name, and Return ends the edit so the rename is sent to
            // the device.
            XDoTool("key ctrl+a type NEW.TXT");
            XDoTool("key Return");

            WaitFor(() => ListShown() == "ATTR MUSIC NEW.TXT PHOTOS");
            // The unchanged contents under the new name show the file was renamed, not made anew.
            Assert.Equal("file", File.ReadAllText(_device.PathOf("0/NEW.TXT")));
        }

        [Fact]
        public void ShiftDragOntoATreeFolderMovesTheFile()
        {
            XDoTool("windowfocus --sync " + _form.Invoke((Func<IntPtr>)(() => _form.Handle)));
            // Shift is held down for real so the handlers can read it from Control.ModifierKeys,
            // the drag arguments carrying a key state of 0; the test expects a move.
            XDoTool("keydown shift");
            try
            {
                // Waits until the window's thread sees Shift before the drop is run.
                WaitFor(() => Control.ModifierKeys == Keys.Shift);
                _form.Invoke((Action)(() =>
                {
                    // Drop point 2 pixels inside the MUSIC node's top-left corner, in screen
                    // coordinates as drag arguments use.
                    Point point = _tree.PointToScreen(Node("MUSIC").Bounds.Location);
                    // Mono passes no key state during a drag.
                    DragEventArgs drag = new DragEventArgs(new DataObject("GALMERIXCmd FileDrop", new[] { "0:\\FILE.TXT" }), 0,
                        point.X + 2, point.Y + 2, DragDropEffects.Copy | DragDropEffects.Move, DragDropEffects.Copy);
                    // DragOver runs first, as in a real drag, then DragDrop with the same
                    // arguments; both are private handlers called by reflection on the window's
                    // thread.
                    typeof(FormClient_FileExplorer).GetMethod("_DragOver", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, new object[] { _tree, drag });
                    typeof(FormClient_FileExplorer).GetMethod("_tv_directories_DragDrop", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, new object[] { _tree, drag });
                }));
            }
            finally
            {
                // Shift is released in finally so a failed step does not leave the key held for
                // later tests.
                XDoTool("keyup shift");
            }
            // The move runs in the background; up to 100 rounds of 100 ms wait for the file to
            // leave the root and appear in MUSIC.
            for (int i = 0; i < 100 && (File.Exists(_device.PathOf("0/FILE.TXT")) || !File.Exists(_device.PathOf("0/MUSIC/FILE.TXT"))); i++)
                Thread.Sleep(100);

            Assert.False(File.Exists(_device.PathOf("0/FILE.TXT")));
            Assert.Equal("file", File.ReadAllText(_device.PathOf("0/MUSIC/FILE.TXT")));
        }
    }
}
