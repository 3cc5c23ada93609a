/*
 * Builds an ExampleForm over an FTPFileSource for each test, shows it, and finds the ListView and
 * the path ComboBox inside its ListBox control. Tests call the control's handlers directly and
 * read back what the list shows. Any modal dialog a handler opens is answered by a WinForms timer:
 * it fills in a file dialog's name box, or closes a message box and keeps its text. The tests
 * cover browsing by item, by going up and by typed path, extracting files and folders, the open
 * and replace events, and turning off the context menu.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Example;
using XBoxISO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The file-list control as the example joins it, over the FTP server; runs under Xvfb.
    /// </summary>
    public class GuiTests : IClassFixture<PlainFtpServer>
    {
        readonly PlainFtpServer server;
        readonly ExampleForm form;
        readonly ListView list;
        readonly ComboBox pathBox;

        public GuiTests(PlainFtpServer server)
        {
            this.server = server;
            FTPFileSource source = new FTPFileSource("127.0.0.1", server.Port, FtpServer.User, FtpServer.Password, true);
            form = new ExampleForm(source, source.GetFileSystemFromCurrentFolder());
            form.Show();
            // Single() throws unless the control holds exactly one ListView, and likewise one
            // ComboBox below.
            list = form.ListBox.Controls.OfType<ListView>().Single();
            pathBox = form.ListBox.Controls.OfType<ComboBox>().Single();
        }

        string[] Shown()
        {
            // Sorted, so the tests do not depend on the list's display order.
            return list.Items.Cast<ListViewItem>().Select(i => i.Text).OrderBy(t => t).ToArray();
        }

        FileSystemEntry Select(string name)
        {
            ListViewItem item = list.Items.Cast<ListViewItem>().Single(i => i.Text == name);
            item.Selected = true;
            // The entry kept in Tag is returned so it can be compared with the entries that events
            // carry.
            return (FileSystemEntry)item.Tag;
        }

        /// <summary>
        /// Answers the next dialog as a person would: types the path into a file dialog and
        /// presses its button, or reads a message box and closes it. Returns the message.
        /// </summary>
        string AnswerDialog(string path, Action open)
        {
            string message = null;
            // A WinForms timer ticks on the UI thread, so it keeps running while open() blocks
            // inside the dialog's own modal loop.
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 200;
            timer.Tick += delegate
            {
                // OpenForms is copied first because closing a dialog changes that collection
                // during the loop.
                foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form).ToArray())
                {
                    // A file dialog is recognised by its editable drop-down name box; any other
                    // open form is treated as a message box.
                    ComboBox name = dialog.Controls.OfType<ComboBox>().FirstOrDefault(c => c.DropDownStyle == ComboBoxStyle.DropDown);
                    if (name != null)
                    {
                        name.Text = path;
                        dialog.Controls.OfType<Button>().First(b => b.Text == "Save" || b.Text == "Open").PerformClick();
                    }
                    else
                    {
                        // Uses the private msgbox_text field when the dialog type has one, and
                        // otherwise the window text.
                        FieldInfo text = dialog.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                        message = text == null ? dialog.Text : (string)text.GetValue(dialog);
                        dialog.Close();
                    }
                }
            };
            timer.Start();
            open();
            timer.Stop();
            // Stays null when no message box appeared.
            return message;
        }

        [Fact]
        public void BrowseFolders()
        {
            Assert.Equal(new[] { "default.xbe", "games", "media" }, Shown());
            Assert.Equal("RootDir", pathBox.Text);
            form.ListBox.ChangeFolder(Select("games"));
            Assert.Equal(new[] { "game.bin", "games" }, Shown());
            // Paths in the box start at RootDir and use backslashes.
            Assert.Equal(@"RootDir\games", pathBox.Text);
            // Items[0] holds the folder most recently left: RootDir after entering games, then
            // RootDir\games after going up.
            Assert.Equal("RootDir", pathBox.Items[0]);
            form.ListBox.folderUp();
            Assert.Equal(new[] { "default.xbe", "games", "media" }, Shown());
            Assert.Equal(@"RootDir\games", pathBox.Items[0]);

            pathBox.Text = @"RootDir\games\games";
            form.ListBox.ChangeDirToPathbox();
            Assert.Equal(new[] { "inner.txt" }, Shown());
            pathBox.Text = @"RootDir\nothere";
            // A path that does not exist leaves the listing as it was.
            form.ListBox.ChangeDirToPathbox();
            Assert.Equal(new[] { "inner.txt" }, Shown());
        }

        [Fact]
        public void ExtractAndOpenFiles()
        {
            FileSystemEntry games = Select("games");
            form.ListBox.ChangeFolder(games);
            Select("game.bin");
            string target = Path.Combine(server.Folder, "extracted.bin");
            // Extracts the selected game.bin to the path typed into the save dialog.
            AnswerDialog(target, () => form.ListBox.extractFiles(null, EventArgs.Empty));
            Assert.Equal(server.Read("games/game.bin"), File.ReadAllBytes(target));
            SaveFileArgs folder = new SaveFileArgs(Path.Combine(server.Folder, "out"));
            folder.fse.Add(games);
            Directory.CreateDirectory(folder.FilePath);
            // SaveFiles writes the folder recursively under the target, so inner.txt ends up at
            // out/games/games.
            ExampleForm.SaveFiles(folder);
            Assert.Equal(server.Read("games/games/inner.txt"), server.Read("out/games/games/inner.txt"));

            SaveFileArgs raised = null;
            // The default handler is removed so doOpenFile only records its arguments and writes
            // nothing.
            form.ListBox.extractfiles -= ExampleForm.SaveFiles;
            form.ListBox.extractfiles += delegate (SaveFileArgs sfa) { raised = sfa; };
            form.ListBox.doOpenFile(null, false);
            // Opening a file extracts it to the temp folder under its own name, with
            // OpenOnCompleted set.
            Assert.Equal(Path.GetTempPath(), raised.FilePath);
            Assert.Equal("game.bin", raised.FileName);
            Assert.True(raised.OpenOnCompleted);
            Assert.Equal("game.bin", raised.fse.Single().FileName);

            form.ListBox.Clear();
            raised = null;
            Assert.Empty(list.Items);
            Assert.False(form.ListBox.Initialised);
            // After Clear, the list is initialised again with a null first argument, and opening a
            // file then raises no extract event.
            form.ListBox.Init(null, games);
            Select("game.bin");
            form.ListBox.doOpenFile(null, false);
            Assert.Null(raised);
        }

        [Fact]
        public void NoContextMenuWhenTheHostTurnsItOff()
        {
            form.ListBox.ShowContextMenu = false;
            Select("games");
            bool shown = false;
            ManualResetEvent returned = new ManualResetEvent(false);
            // A menu holds the right-click until it closes: one still open after two seconds is
            // noted and closed.
            new Thread(() =>
            {
                // The right-click call returns only after any menu it shows has closed; if it has
                // not returned within two seconds, the menu is assumed to be open.
                if (!returned.WaitOne(2000))
                {
                    // BeginInvoke runs the flag and Application.Exit on the UI thread, and Exit
                    // ends the menu's message loop.
                    list.BeginInvoke((MethodInvoker)delegate { shown = true; Application.Exit(); });
                }
            }).Start();
            // OnMouseClick is protected, so it is invoked through reflection as a right-click at
            // (5, 5).
            typeof(ListView).GetMethod("OnMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(list, new object[] { new MouseEventArgs(MouseButtons.Right, 1, 5, 5, 0) });
            // Signals the watchdog as soon as the click returns, so it never fires.
            returned.Set();
            Assert.False(shown);
        }

        [Fact]
        public void ReplaceOnlyWithAFileOfTheSameLength()
        {
            ReplaceFileArgs raised = null;
            form.ListBox.replacefiles += delegate (ReplaceFileArgs rfa) { raised = rfa; };
            FileSystemEntry xbe = Select("default.xbe");
            // 10 bytes against the 3000-byte default.xbe.
            server.Write("wrong.bin", 10, 9);
            string message = AnswerDialog(Path.Combine(server.Folder, "wrong.bin"), () => form.ListBox.replaceFiles(null, EventArgs.Empty));
            // On a length mismatch no event is raised; the message box text is returned instead.
            Assert.Null(raised);
            Assert.Equal("File must be the same length to be replaced", message);

            server.Write("right.bin", 3000, 10);
            // Another program has the file open for reading only.
            using (new FileStream(Path.Combine(server.Folder, "right.bin"), FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                // The replace still goes through while another handle holds the file open
                // read-only.
                AnswerDialog(Path.Combine(server.Folder, "right.bin"), () => form.ListBox.replaceFiles(null, EventArgs.Empty));
            }
            // The event carries the same entry instance that was selected, together with the
            // chosen path.
            Assert.Same(xbe, raised.fse);
            Assert.Equal(Path.Combine(server.Folder, "right.bin"), raised.filename);
        }
    }
}
