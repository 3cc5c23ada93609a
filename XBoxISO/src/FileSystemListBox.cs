/*
 * A Windows Forms control that browses a FileSystemEntry tree one folder at a time. Init stores
 * the source and root, sets initialised and calls ChangeFolder, which records the folder being
 * left in the path dropdown, sets CurrentDir and has populateListView refill the list and path
 * box. Double-click, Enter, Backspace, the up button and the path box (Enter or the go button) all
 * end in ChangeFolder. Open, extract and replace gather the selection into SaveFileArgs or
 * ReplaceFileArgs and raise the matching event. Clear returns the control to its state before
 * Init, so Init must run again before navigation or menus work.
 */
namespace XBoxISO
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO;
    using System.Runtime.CompilerServices;
    using System.Windows.Forms;

    /// <summary>
    /// List view over a FileSystemEntry tree. Extraction and replacement are handed to subscribers
    /// of extractfiles and replacefiles. The only file I/O here is the length check before a
    /// replacement.
    /// </summary>
    public class FileSystemListBox : UserControl
    {
        /// <summary>
        /// The folder whose contents are listed. ChangeFolder sets it, and populateListView and
        /// ChangeDirToPathbox read it. It is null before the first Init and after Clear.
        /// </summary>
        protected FileSystemEntry CurrentDir;
        /// <summary>
        /// The root passed to Init. ChangeDirToPathbox compares the first typed name with its
        /// SourceFileName to decide whether a path is absolute.
        /// </summary>
        protected FileSystemEntry RootDir;
        /// <summary>
        /// The only use of the source in this control is the IsWritable check that decides whether
        /// the right-click menu offers Replace.
        /// </summary>
        protected FileSystemSource FileSource;
        private IContainer components;
        /// <summary>
        /// Gates ChangeFolder, ChangeDirToPathbox and the right-click menu. Only Init sets it true
        /// and only Clear sets it false.
        /// </summary>
        protected bool initialised;
        /// <summary>
        /// This control only ever sets it to false. While something else holds it true, the
        /// right-click menu is not shown.
        /// </summary>
        public bool isBusy;
        protected ListView fileList;
        private ColumnHeader fileNameColumn;
        private ColumnHeader sizeColumn;
        private ColumnHeader attributesColumn;
        private Button nextbutton;
        private Button backbutton;
        private Button upbutton;
        private ComboBox pathBox;
        private ImageList imageList1;
        private Label label2;
        private Button goButton;
        /// <summary>
        /// Backing delegate for extractfiles. Each raise site checks it for null, so raising with
        /// no subscriber does nothing.
        /// </summary>
        private ExtractFiles extractFilesHandler;
        private ReplaceFile replaceFileHandler;

        /// <summary>
        /// Raised once per open or extract action with a single SaveFileArgs, which holds either
        /// one entry and a file name or a list of selected entries.
        /// </summary>
        public event ExtractFiles extractfiles
        {
            // Synchronized accessors lock on this instance, so subscribing and unsubscribing from
            // several threads does not lose a delegate.
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                // Combine appends value to the invocation list. When the field is null, the result
                // is value itself.
                this.extractFilesHandler = (ExtractFiles) Delegate.Combine(this.extractFilesHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                // Removing the last subscriber leaves the field null, which the raise sites test
                // for.
                this.extractFilesHandler = (ExtractFiles) Delegate.Remove(this.extractFilesHandler, value);
            }
        }

        /// <summary>
        /// Raised only by replaceFiles, and only after the chosen file's length matched the entry's
        /// logical size.
        /// </summary>
        public event ReplaceFile replacefiles
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            add
            {
                this.replaceFileHandler = (ReplaceFile) Delegate.Combine(this.replaceFileHandler, value);
            }
            [MethodImpl(MethodImplOptions.Synchronized)]
            remove
            {
                this.replaceFileHandler = (ReplaceFile) Delegate.Remove(this.replaceFileHandler, value);
            }
        }

        /// <summary>
        /// Builds the child controls only. The list stays empty until Init is given a non-null
        /// root.
        /// </summary>
        public FileSystemListBox()
        {
            this.InitializeComponent();
        }

        /// <summary>
        /// Menu handler. The menu offers "Open folder" only when exactly one folder is selected, so
        /// index 0 is the target.
        /// </summary>
        private void changeFolder(object sender, EventArgs e)
        {
            FileSystemEntry tag = (FileSystemEntry) this.fileList.SelectedItems[0].Tag;
            this.ChangeFolder(tag);
        }

        /// <summary>
        /// Does nothing until Init has run with a root. The folder being left is pushed to the top
        /// of the path dropdown. Any older copy is removed first, so each path appears once and the
        /// most recent comes first.
        /// </summary>
        public void ChangeFolder(FileSystemEntry fse)
        {
            if (this.initialised && (this.RootDir != null))
            {
                if (this.CurrentDir != null)
                {
                    // The history key is the folder's path string followed by its own name.
                    // Contains and Remove compare strings by value, so a revisit moves the
                    // existing entry instead of duplicating it.
                    string item = this.CurrentDir.GetPathAsString() + this.CurrentDir.SourceFileName;
                    if (this.pathBox.Items.Contains(item))
                    {
                        this.pathBox.Items.Remove(item);
                    }
                    this.pathBox.Items.Insert(0, item);
                }
                // Must be assigned before populateListView, because that method reads CurrentDir
                // rather than its argument.
                this.CurrentDir = fse;
                this.populateListView(fse);
            }
        }

        /// <summary>
        /// Parses the path box as backslash-separated names, with outer backslashes trimmed, so
        /// "\RootDir\media\" and "RootDir\media" behave the same. If any name is not found, the
        /// view stays in the current folder instead of stopping partway.
        /// </summary>
        public void ChangeDirToPathbox()
        {
            if (this.initialised)
            {
                // Example: "\RootDir\media\" trims to "RootDir\media" and splits into ["RootDir",
                // "media"]. An empty box gives a single empty name.
                string[] names = this.pathBox.Text.Trim(new char[] { '\\' }).Split(new char[] { '\\' });
                FileSystemEntry currentDir;
                // When the first name is not the root's name, the walk starts from the current
                // folder.
                if ((names.Length == 0) || !(names[0] == this.RootDir.SourceFileName))
                {
                    currentDir = this.CurrentDir;
                }
                else
                {
                    currentDir = this.RootDir;
                }
                // Index 0 is never looked up, since it is taken to be the starting folder.
                // Example: "RootDir\media\video" looks up media in the root and then video inside
                // media.
                for (int index = 1; index < names.Length; index++)
                {
                    if (currentDir.Files.FileExists(names[index]))
                    {
                        currentDir = currentDir.Files.GetFileByName(names[index]);
                    }
                    else
                    {
                        // One missing name discards the whole walk, so the view does not end up at
                        // a partial path.
                        currentDir = this.CurrentDir;
                        break;
                    }
                }
                // Runs even when the walk ends at the current folder. In that case the current
                // path is pushed to the top of the history again and the list is refilled.
                this.ChangeFolder(currentDir);
            }
        }

        /// <summary>
        /// Also drops every extractfiles and replacefiles subscriber, so the host must subscribe
        /// again after Clear.
        /// </summary>
        public void Clear()
        {
            this.fileList.Items.Clear();
            this.pathBox.Items.Clear();
            this.pathBox.Text = "";
            this.isBusy = false;
            // With this false, ChangeFolder, ChangeDirToPathbox and the right-click menu do
            // nothing until Init is called again. FileSource is left as it was.
            this.initialised = false;
            this.CurrentDir = null;
            this.RootDir = null;
            this.replaceFileHandler = null;
            this.extractFilesHandler = null;
        }

        /// <summary>
        /// 0x2faf080 is 50,000,000 bytes, the limit the message calls 50mb. Smaller files go to the
        /// temp folder with OpenOnCompleted set. Without an extractfiles subscriber nothing
        /// happens.
        /// </summary>
        public void doOpenFile(MenuItem mi, bool OpenInNotepad)
        {
            // Index 0 exists because this is reached only from the single-file menu, which needs a
            // selection.
            FileSystemEntry tag = (FileSystemEntry) this.fileList.SelectedItems[0].Tag;
            // The comparison is inclusive, so a file of exactly 50,000,000 bytes is still opened.
            if (tag.SourceFileLength <= 0x2faf080L)
            {
                // Files being opened are written to the user's temp folder under their source
                // name. OpenOnCompleted and OpenInNotepad tell the subscriber what to do once the
                // copy is written.
                string tempPath = Path.GetTempPath();
                SaveFileArgs e = new SaveFileArgs(tag, tempPath);
                e.FileName = tag.SourceFileName;
                e.OpenOnCompleted = true;
                e.OpenInNotepad = OpenInNotepad;
                if (this.extractFilesHandler != null)
                {
                    this.extractFilesHandler(e);
                }
            }
            else
            {
                MessageBox.Show("File is over 50mb, if you want to open it extract it and view it from there");
            }
        }

        public void extractFiles(object sender, EventArgs e)
        {
            // Read before the count is checked. With several items selected, this is only the
            // first and serves just the null test.
            FileSystemEntry tag = (FileSystemEntry) this.fileList.SelectedItems[0].Tag;
            if (tag != null)
            {
                // A single file gets a save dialog so it can be renamed. Folders and
                // multi-selections get a folder picker and keep their names.
                if ((this.fileList.SelectedItems.Count == 1) && !tag.IsFolder)
                {
                    // CheckFileExists is off so the user can type a new file name.
                    SaveFileDialog dialog = new SaveFileDialog();
                    dialog.FileName = tag.SourceFileName;
                    dialog.Filter = "All Files (*.*)|*.*";
                    dialog.CheckFileExists = false;
                    if (dialog.ShowDialog() != DialogResult.Cancel)
                    {
                        // SaveFileArgs takes the target folder and the file name separately.
                        string directoryName = Path.GetDirectoryName(dialog.FileName);
                        // Example: "C:\out\a.xbe" gives folder "C:\out" and name "a.xbe".
                        string fileName = Path.GetFileName(dialog.FileName);
                        SaveFileArgs args = new SaveFileArgs(tag, directoryName);
                        args.FileName = fileName;
                        if (this.extractFilesHandler != null)
                        {
                            this.extractFilesHandler(args);
                        }
                    }
                }
                else
                {
                    FolderBrowserDialog dialog = new FolderBrowserDialog();
                    dialog.ShowNewFolderButton = true;
                    if (dialog.ShowDialog() != DialogResult.Cancel)
                    {
                        // One args object carries every selected entry in selection order, all
                        // going into the chosen folder.
                        SaveFileArgs args = new SaveFileArgs(dialog.SelectedPath);
                        foreach (ListViewItem item in this.fileList.SelectedItems)
                        {
                            args.fse.Add((FileSystemEntry)item.Tag);
                        }
                        if (this.extractFilesHandler != null)
                        {
                            this.extractFilesHandler(args);
                        }
                    }
                }
            }
        }

        private void fileList_DoubleClick(object sender, EventArgs e)
        {
            // Double-clicking a file does nothing. Only a single selected folder is entered.
            if (this.fileList.SelectedItems.Count == 1)
            {
                FileSystemEntry tag = (FileSystemEntry) this.fileList.SelectedItems[0].Tag;
                if (tag.IsFolder)
                {
                    this.ChangeFolder(tag);
                }
            }
        }

        /// <summary>
        /// Bound to the list only, so these keys act only while the list has focus.
        /// </summary>
        private void fileList_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Backspace goes up one folder; Enter opens the selected folder.
            if (e.KeyChar == '\b')
            {
                this.folderUp();
            }
            else if (e.KeyChar == '\r')
            {
                this.folderEnter();
            }
        }

        private void fileList_MouseClick(object sender, MouseEventArgs e)
        {
            // Right-click menus are suppressed until Init has run, while isBusy is set and when
            // ShowContextMenu is off.
            if (this.initialised && !this.isBusy && this.cmenu)
            {
                if (e.Button == MouseButtons.Right)
                {
                    // Mouse position in the list's coordinates.
                    Point point = new Point(e.X, e.Y);
                    // A right-click with nothing selected shows no menu.
                    if (this.fileList.SelectedItems.Count == 0)
                    {
                        return;
                    }
                    // Converted from list coordinates to this control's coordinates, because the
                    // menu is shown relative to this control.
                    Point p = base.PointToClient(this.fileList.PointToScreen(point));
                    ContextMenu cMenu = new ContextMenu();
                    // A multi-selection, even one that mixes files and folders, is offered only
                    // extraction.
                    if (this.fileList.SelectedItems.Count > 1)
                    {
                        cMenu.MenuItems.Add(new MenuItem("Extract selection to...", new EventHandler(this.extractFiles)));
                    }
                    else
                    {
                        FileSystemEntry tag = (FileSystemEntry) this.fileList.SelectedItems[0].Tag;
                        if (tag.IsFolder)
                        {
                            cMenu.MenuItems.Add(new MenuItem("Open folder", new EventHandler(this.changeFolder)));
                            cMenu.MenuItems.Add(new MenuItem("Extract folder to...", new EventHandler(this.extractFiles)));
                        }
                        else
                        {
                            cMenu.MenuItems.Add(new MenuItem("Open file", new EventHandler(this.openFile)));
                            cMenu.MenuItems.Add(new MenuItem("Open file in notepad", new EventHandler(this.openFileNotepad)));
                            cMenu.MenuItems.Add(new MenuItem("Extract file to...", new EventHandler(this.extractFiles)));
                            // Replace is offered only when the source reports it is writable.
                            if (this.FileSource.IsWritable())
                            {
                                cMenu.MenuItems.Add(new MenuItem("Replace file", new EventHandler(this.replaceFiles)));
                            }
                        }
                    }
                    // Shown at the converted point relative to this control, so it opens under the
                    // cursor.
                    cMenu.Show(this, p);
                }
            }
        }

        private void fileList_SelectedIndexChanged(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Same rule as double-click: only a single selected folder is entered. Enter on a file is
        /// ignored.
        /// </summary>
        public void folderEnter()
        {
            if (this.fileList.SelectedItems.Count == 1)
            {
                FileSystemEntry tag = (FileSystemEntry) this.fileList.SelectedItems[0].Tag;
                if (tag.IsFolder)
                {
                    this.ChangeFolder(tag);
                }
            }
        }

        /// <summary>
        /// At the root, or before any folder is shown, this does nothing.
        /// </summary>
        public void folderUp()
        {
            // ParentNode is null only at the root, which keeps folderUp from leaving the tree.
            if ((this.CurrentDir != null) && (this.CurrentDir.ParentNode != null))
            {
                this.ChangeFolder(this.CurrentDir.ParentNode);
            }
        }

        private void goButton_Click(object sender, EventArgs e)
        {
            this.ChangeDirToPathbox();
        }

        /// <summary>
        /// Builds and lays out the child controls. The Folders group is added before Files, and the
        /// folder image is at index 0 with the file image at index 1. populateListView relies on
        /// both orders. ShowGroups is false, so the groups are assigned but not drawn.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            ComponentResourceManager manager = new ComponentResourceManager(typeof(FileSystemListBox));
            this.label2 = new Label();
            this.fileList = new ListView();
            ListViewGroup foldersGroup = new ListViewGroup("Folders", HorizontalAlignment.Left);
            foldersGroup.Header = "Folders";
            foldersGroup.Name = "folders";
            foldersGroup.Tag = "";
            ListViewGroup filesGroup = new ListViewGroup("Files", HorizontalAlignment.Left);
            filesGroup.Header = "Files";
            filesGroup.Name = "files";
            this.fileNameColumn = new ColumnHeader();
            this.sizeColumn = new ColumnHeader();
            this.attributesColumn = new ColumnHeader();
            this.imageList1 = new ImageList(this.components);
            this.pathBox = new ComboBox();
            this.goButton = new Button();
            this.nextbutton = new Button();
            this.backbutton = new Button();
            this.upbutton = new Button();
            base.SuspendLayout();
            this.label2.AutoSize = true;
            this.label2.Location = new Point(-2, 0x26);
            this.label2.Name = "label2";
            this.label2.Size = new Size(0x27, 13);
            this.label2.TabIndex = 0x58;
            this.label2.Text = "Folder:";
            this.fileList.AllowColumnReorder = true;
            this.fileList.AllowDrop = true;
            this.fileList.Columns.AddRange(new ColumnHeader[] { this.fileNameColumn, this.sizeColumn, this.attributesColumn });
            this.fileList.Dock = DockStyle.Bottom;
            this.fileList.FullRowSelect = true;
            this.fileList.Groups.AddRange(new ListViewGroup[] { foldersGroup, filesGroup });
            this.fileList.Location = new Point(0, 0x3e);
            this.fileList.Name = "fileList";
            this.fileList.ShowGroups = false;
            this.fileList.Size = new Size(0x17a, 0xa8);
            this.fileList.SmallImageList = this.imageList1;
            this.fileList.Sorting = SortOrder.Ascending;
            this.fileList.TabIndex = 0x59;
            this.fileList.UseCompatibleStateImageBehavior = false;
            this.fileList.View = View.Details;
            this.fileList.SelectedIndexChanged += new EventHandler(this.fileList_SelectedIndexChanged);
            this.fileList.DoubleClick += new EventHandler(this.fileList_DoubleClick);
            this.fileList.KeyPress += new KeyPressEventHandler(this.fileList_KeyPress);
            this.fileList.MouseClick += new MouseEventHandler(this.fileList_MouseClick);
            this.fileNameColumn.Text = "File Name";
            this.fileNameColumn.Width = 0xe9;
            this.sizeColumn.Text = "Size";
            this.sizeColumn.Width = 0x53;
            this.attributesColumn.Text = "Attributes";
            this.attributesColumn.Width = 0x39;
            this.imageList1.ImageStream = (ImageListStreamer) manager.GetObject("imageList1.ImageStream");
            this.imageList1.TransparentColor = Color.Transparent;
            this.imageList1.Images.SetKeyName(0, "openfolderHS.png");
            this.imageList1.Images.SetKeyName(1, "EditCodeHS.png");
            this.pathBox.FormattingEnabled = true;
            this.pathBox.Location = new Point(40, 0x20);
            this.pathBox.Name = "pathBox";
            this.pathBox.Size = new Size(0x130, 0x15);
            this.pathBox.TabIndex = 0x56;
            this.pathBox.KeyPress += new KeyPressEventHandler(this.pathBox_KeyPress);
            this.goButton.BackColor = Color.Transparent;
            this.goButton.BackgroundImageLayout = ImageLayout.None;
            this.goButton.FlatAppearance.BorderColor = Color.Black;
            this.goButton.Image = (Image) manager.GetObject("goButton.Image");
            this.goButton.Location = new Point(0x158, 0x20);
            this.goButton.Name = "goButton";
            this.goButton.Size = new Size(0x1c, 0x15);
            this.goButton.TabIndex = 0x57;
            this.goButton.UseVisualStyleBackColor = false;
            this.goButton.Click += new EventHandler(this.goButton_Click);
            this.nextbutton.Enabled = false;
            this.nextbutton.Image = (Image) manager.GetObject("nextbutton.Image");
            this.nextbutton.Location = new Point(80, 0);
            this.nextbutton.Name = "nextbutton";
            this.nextbutton.Size = new Size(0x20, 0x18);
            this.nextbutton.TabIndex = 0x55;
            this.nextbutton.UseVisualStyleBackColor = true;
            this.backbutton.Enabled = false;
            this.backbutton.Image = (Image) manager.GetObject("backbutton.Image");
            this.backbutton.Location = new Point(0, 0);
            this.backbutton.Name = "backbutton";
            this.backbutton.Size = new Size(0x20, 0x18);
            this.backbutton.TabIndex = 0x54;
            this.backbutton.UseVisualStyleBackColor = true;
            this.upbutton.Enabled = false;
            this.upbutton.FlatAppearance.BorderColor = Color.White;
            this.upbutton.FlatAppearance.BorderSize = 0;
            this.upbutton.Image = (Image) manager.GetObject("upbutton.Image");
            this.upbutton.Location = new Point(40, 0);
            this.upbutton.Name = "upbutton";
            this.upbutton.Size = new Size(0x20, 0x18);
            this.upbutton.TabIndex = 0x53;
            this.upbutton.UseVisualStyleBackColor = true;
            this.upbutton.Click += new EventHandler(this.upbutton_Click);
            base.AutoScaleDimensions = new SizeF(6f, 13f);
            this.AutoScaleMode = AutoScaleMode.Font;
            base.Controls.Add(this.fileList);
            base.Controls.Add(this.label2);
            base.Controls.Add(this.goButton);
            base.Controls.Add(this.pathBox);
            base.Controls.Add(this.nextbutton);
            base.Controls.Add(this.backbutton);
            base.Controls.Add(this.upbutton);
            base.Name = "FileSystemListBox";
            base.Size = new Size(0x17a, 230);
            base.Load += new EventHandler(this.FileSystemListBox_Load);
            base.ResumeLayout(false);
            base.PerformLayout();
        }

        /// <summary>
        /// A null root is ignored and leaves the control unchanged. FileSource, RootDir and
        /// initialised must be set before ChangeFolder, which returns early otherwise.
        /// </summary>
        public void Init(FileSystemSource FileSource, FileSystemEntry fse)
        {
            // Calling Init again without Clear keeps the old CurrentDir, so that folder's path is
            // pushed into the history before the new root is shown.
            if (fse != null)
            {
                this.FileSource = FileSource;
                this.RootDir = fse;
                this.initialised = true;
                this.isBusy = false;
                this.ChangeFolder(this.RootDir);
            }
        }

        /// <summary>
        /// Wired only from the context menu, so sender is always a MenuItem.
        /// </summary>
        public void openFile(object sender, EventArgs e)
        {
            this.doOpenFile((MenuItem) sender, false);
        }

        public void openFileNotepad(object sender, EventArgs e)
        {
            this.doOpenFile((MenuItem) sender, true);
        }

        /// <summary>
        /// Returns name, size and attributes in column order. Sizes under 3 KB are shown in bytes,
        /// otherwise as whole KB rounded down. Examples: 3071 bytes shows "3071 bytes", 3072 shows
        /// "3 KB", 5000 shows "4 KB". Folders show the logical size of their files.
        /// </summary>
        protected virtual string[] getDetails(FileSystemEntry fse)
        {
            // Slot 1, the size, is filled by one of the two branches below.
            string[] details = new string[3];
            details[0] = fse.SourceFileName;
            details[2] = fse.AttributeString;
            if (fse.IsFolder)
            {
                // Integer division by 1024 rounds down, and the KB count alone decides between the
                // two formats.
                int size = (int) (fse.Files.LogicalSizeOfFilesInFolder / 0x400);
                if (size < 3)
                {
                    size = (int) fse.Files.LogicalSizeOfFilesInFolder;
                    details[1] = size.ToString() + " bytes";
                }
                else
                {
                    details[1] = size.ToString() + " KB";
                }
            }
            else
            {
                // Files are sized by SourceFileLength, the same length doOpenFile tests against
                // its limit. replaceFiles compares against LogicalFileSize instead.
                int size = (int) (fse.SourceFileLength / 0x400);
                if (size < 3)
                {
                    size = (int) fse.SourceFileLength;
                    details[1] = size.ToString() + " bytes";
                }
                else
                {
                    details[1] = size.ToString() + " KB";
                }
            }
            return details;
        }

        public bool Initialised
        {
            get
            {
                return this.initialised;
            }
        }

        /// <summary>
        /// The live selection of the inner list. Each item's Tag is the FileSystemEntry it shows.
        /// </summary>
        public ListView.SelectedListViewItemCollection SelectedItems
        {
            get
            {
                return this.fileList.SelectedItems;
            }
        }

        /// <summary>
        /// Passed straight to the list. When off, at most one item can be selected, so the
        /// multi-selection extract menu never appears.
        /// </summary>
        [Category("Stuff")]
        public bool SelectMultiple
        {
            get
            {
                return this.fileList.MultiSelect;
            }
            set
            {
                this.fileList.MultiSelect = value;
            }
        }

        /// <summary>
        /// Backed by cmenu, which starts true. fileList_MouseClick reads it on every click.
        /// </summary>
        [Category("Stuff")]
        public bool ShowContextMenu
        {
            get
            {
                return this.cmenu;
            }
            set
            {
                this.cmenu = value;
            }
        }

        private void pathBox_KeyPress(object sender, KeyPressEventArgs e)
        {
            // Enter in the path box does the same as the go button.
            if (e.KeyChar == '\r')
            {
                this.ChangeDirToPathbox();
            }
        }

        /// <summary>
        /// Reads CurrentDir, not newDir, so callers must set CurrentDir first, as ChangeFolder
        /// does. The path shown is the root name followed by each folder joined with '\', which is
        /// the form ChangeDirToPathbox parses.
        /// </summary>
        protected void populateListView(FileSystemEntry newDir)
        {
            // Redraw is suspended until EndUpdate, so clearing and refilling shows as one change.
            this.fileList.BeginUpdate();
            // At the root the up button is disabled, matching folderUp, which does nothing there.
            if (this.CurrentDir.ParentNode == null)
            {
                this.upbutton.Enabled = false;
                this.pathBox.Text = this.CurrentDir.SourceFileName;
            }
            else
            {
                this.upbutton.Enabled = true;
                string sourceFileName = this.CurrentDir.SourceFileName;
                FileSystemEntry parentNode = this.CurrentDir.ParentNode;
                do
                {
                    // Prepends one ancestor per pass. Example: video inside media inside RootDir
                    // builds "media\video" and then "RootDir\media\video".
                    sourceFileName = parentNode.SourceFileName + @"\" + sourceFileName;
                    parentNode = parentNode.ParentNode;
                }
                while (parentNode != null);
                this.pathBox.Text = sourceFileName;
            }
            this.fileList.Items.Clear();
            // Sorting is off while items are added and turned back on afterwards, so the list is
            // sorted once.
            this.fileList.Sorting = SortOrder.None;
            // Entries are added in the folder's own order, and sorting is applied when it is
            // turned back on.
            foreach (FileSystemEntry entry in this.CurrentDir.Files)
            {
                int imageIndex;
                string[] items = this.getDetails(entry);
                if (entry.IsFolder)
                {
                    imageIndex = 0;
                }
                else
                {
                    imageIndex = 1;
                }
                // imageIndex doubles as the group index: 0 is Folders and 1 is Files, matching the
                // order they were added in InitializeComponent.
                ListViewItem item = new ListViewItem(items, imageIndex, this.fileList.Groups[imageIndex]);
                item.Tag = entry;
                this.fileList.Items.Add(item);
            }
            // Setting Ascending again triggers a single sort on each item's text, the name column.
            // Because groups are hidden, folders and files are mixed alphabetically.
            this.fileList.Sorting = SortOrder.Ascending;
            this.fileList.EndUpdate();
        }

        protected override void Dispose(bool disposing)
        {
            // components owns imageList1, so it is released here with the control.
            if (disposing && (this.components != null))
            {
                this.components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The chosen file is opened only to compare its length with the entry's logical size.
        /// Lengths must match exactly, and the stream is closed before the handler runs.
        /// </summary>
        public void replaceFiles(object sender, EventArgs e)
        {
            // Reached only from the single-file menu, which needs one selected file.
            FileSystemEntry tag = (FileSystemEntry) this.fileList.SelectedItems[0].Tag;
            if (tag != null)
            {
                if ((this.fileList.SelectedItems.Count == 1) && !tag.IsFolder)
                {
                    OpenFileDialog dialog = new OpenFileDialog();
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        // Opened read-only, and only Length is read from it.
                        FileStream stream = new FileStream(dialog.FileName, FileMode.Open, FileAccess.Read);
                        // Example: an entry with a logical size of 4096 rejects a 4095- or
                        // 4097-byte file with the message below.
                        if (stream.Length != tag.LogicalFileSize)
                        {
                            stream.Close();
                            MessageBox.Show("File must be the same length to be replaced");
                        }
                        else
                        {
                            // Closed before the handler runs, so the subscriber can open the file
                            // itself.
                            stream.Close();
                            ReplaceFileArgs rfa = new ReplaceFileArgs();
                            rfa.filename = dialog.FileName;
                            rfa.fse = tag;
                            if (this.replaceFileHandler != null)
                            {
                                this.replaceFileHandler(rfa);
                            }
                        }
                    }
                }
            }
        }

        private void upbutton_Click(object sender, EventArgs e)
        {
            this.folderUp();
        }

        private void FileSystemListBox_Load(object sender, EventArgs e)
        {
        }

        /// <summary>
        /// Default true, so the context menu is shown unless a host turns ShowContextMenu off.
        /// </summary>
        private bool cmenu = true;

        /// <summary>
        /// Subscribers receive either one entry with a target file name or a list of entries
        /// sharing one target folder.
        /// </summary>
        public delegate void ExtractFiles(SaveFileArgs sfa);

        /// <summary>
        /// Subscribers receive the local file path and the entry it should replace, whose length
        /// has already been matched.
        /// </summary>
        public delegate void ReplaceFile(ReplaceFileArgs rfa);
    }
}
