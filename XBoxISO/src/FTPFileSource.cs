/*
 * Presents a remote FTP folder as a FileSystemSource so its files can go into an Xbox disc image.
 * The constructor connects, records the login folder as the root and parses the default
 * executable. GetFileSystemFromCurrentFolder builds the tree by stepping the server's current
 * folder into each subfolder and back up. Listings, the default.xbe lookup and ToString all read
 * that same shared current folder. Two static helpers turn entry arrays into ordered queues of
 * folder markers and files for the connection's boost-mode transfers. Disc-metadata and stream
 * members are not supported: the Has checks return false and the getters and setters throw.
 */
namespace XBoxISO
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using StreamingFTP;

    public class FTPFileSource : FileSystemSource
    {
        /// <summary>
        /// The single connection whose server-side current folder is shared state for every listing
        /// and navigation call here; anything that changes folder must step back to keep later
        /// relative calls correct.
        /// </summary>
        private FTPConnection ftp;
        /// <summary>
        /// Stays Xbox1 until SetISOType is called.
        /// </summary>
        private Format ISOType = Format.Xbox1;
        /// <summary>
        /// Captured once in the constructor, before any folder change, so GetRootFolder keeps
        /// returning the login folder however the connection later moves.
        /// </summary>
        private string RootFolder;

        /// <summary>
        /// The connection is configured before Connect, and the current folder is read only after
        /// connecting. The default executable is parsed while the connection still sits in the
        /// login folder.
        /// </summary>
        public FTPFileSource(string Address, int port, string username, string pass, bool Passive)
        {
            this.ftp = new FTPConnection();
            this.ftp.SetServerIP(Address, port);
            this.ftp.SetUsername(username);
            this.ftp.SetPassword(pass);
            this.ftp.UsePassiveMode = Passive;
            this.ftp.Connect();
            this.RootFolder = this.ftp.GetCurrentFolder();
            this.ParseDefaultExecutable();
        }

        /// <summary>
        /// Recursively fills RootFolder from a listing already fetched for the server's current
        /// folder. ThisFolder tracks the matching path text separately from the connection. For a
        /// subfolder "media" under "/games", the server changes into "media", lists it, and
        /// recurses with "/games/media".
        /// </summary>
        private void AddFilesInFolder(FileSystemEntry RootFolder, FTPConnection.FTPFile[] FileList, string ThisFolder)
        {
            foreach (FTPConnection.FTPFile file in FileList)
            {
                if (file.IsFolder)
                {
                    FileSystemEntry entry = new FileSystemEntry(new FSFolder(file.FileName));
                    RootFolder.Files.Add(entry);
                    // The child listing is fetched only after this change, because GetFileList
                    // lists the connection's current folder.
                    this.ftp.ChangeFolder(file.FileName);
                    this.AddFilesInFolder(entry, this.ftp.GetFileList(), ThisFolder + @"/" + file.FileName);
                    // Steps back so the next sibling folder's relative ChangeFolder resolves from
                    // the parent again.
                    this.ftp.ChangeFolderUp();
                }
                else
                {
                    // Each file keeps the connection and its folder path text;
                    // GetDownloadBoostQueue later reads that path back through GetPath.
                    FTPInputFile item = new FTPInputFile(this, this.ftp, file, ThisFolder);
                    RootFolder.Files.Add(new FileSystemEntry(item));
                }
            }
        }

        public override void ChangeFolder(string NewFolder)
        {
            this.ftp.ChangeFolder(NewFolder);
        }

        public override void ChangeFolderUp()
        {
            this.ftp.ChangeFolderUp();
        }

        public override void Close()
        {
            this.ftp.Close();
        }

        public override bool CanStream()
        {
            return false;
        }

        public override string GetCurrentFolder()
        {
            return this.ftp.GetCurrentFolder();
        }

        /// <summary>
        /// Looks in the current folder for a file named exactly "default.xbe", matched by ordinal,
        /// case-sensitive string equality. Returns null if none is found, otherwise an entry whose
        /// path is the connection's current folder.
        /// </summary>
        protected override FileSystemEntry GetDefaultXBE()
        {
            FTPConnection.FTPFile[] fileList = this.ftp.GetFileList();
            bool found = false;
            FTPConnection.FTPFile defaultXbe = null;
            foreach (FTPConnection.FTPFile file in fileList)
            {
                if (file.FileName == "default.xbe")
                {
                    found = true;
                    defaultXbe = file;
                    break;
                }
            }
            return (found ? new FileSystemEntry(new FTPInputFile(this, this.ftp, defaultXbe, this.GetCurrentFolder())) : null);
        }

        public override byte[] GetDMI()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        /// <summary>
        /// Names of the non-folder entries in the current folder only; GetFolderList returns the
        /// folder names from the same kind of listing.
        /// </summary>
        public override string[] GetFileList()
        {
            FTPConnection.FTPFile[] fileList = this.ftp.GetFileList();
            List<string> list = new List<string>();
            int index = 0;
            while (index < fileList.Length)
            {
                FTPConnection.FTPFile file = fileList[index];
                if (!file.IsFolder)
                {
                    list.Add(file.FileName);
                }
                index++;
            }
            return list.ToArray();
        }

        public override FileSystemEntry GetFileSystem()
        {
            throw new Exception("Use GetFileSystemFromCurrentFolder instead or DESTROY THE WORLD");
        }

        /// <summary>
        /// The walk starts from whatever folder the connection is in now, not necessarily
        /// RootFolder, and the top entry is always named "RootDir". The new tree is stored on the
        /// base before the default executable is parsed again.
        /// </summary>
        public override FileSystemEntry GetFileSystemFromCurrentFolder()
        {
            FileSystemEntry rootFolder = new FileSystemEntry(new FSFolder("RootDir"));
            this.AddFilesInFolder(rootFolder, this.ftp.GetFileList(), this.ftp.GetCurrentFolder());
            base.ISOFileSystem = rootFolder;
            this.ParseDefaultExecutable();
            return rootFolder;
        }

        public override long GetFileSystemOffset()
        {
            return 0L;
        }

        public override string[] GetFolderList()
        {
            FTPConnection.FTPFile[] fileList = this.ftp.GetFileList();
            List<string> list = new List<string>();
            int index = 0;
            while (index < fileList.Length)
            {
                FTPConnection.FTPFile file = fileList[index];
                if (file.IsFolder)
                {
                    list.Add(file.FileName);
                }
                index++;
            }
            return list.ToArray();
        }

        public override Format GetISOType()
        {
            return this.ISOType;
        }

        public override void SetISOType(Format ISOType)
        {
            this.ISOType = ISOType;
        }

        public override byte[] GetPFI()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void SetPFI(byte[] pfi)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override string GetRootFolder()
        {
            return this.RootFolder;
        }

        public override byte[] GetSS()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override Stream GetStream()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override bool HasDMI()
        {
            return false;
        }

        public override bool HasPFI()
        {
            return false;
        }

        public override bool HasSS()
        {
            return false;
        }

        public override bool HasVideoPartition()
        {
            return false;
        }

        public override Stream GetVideo()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override bool IsWritable()
        {
            return false;
        }

        public override long MaxStreamOffset()
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override bool PaddedToDVD9()
        {
            return false;
        }

        public override void SetDMI(byte[] dmi)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void SetSS(byte[] ss)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override string ToString()
        {
            // Reports the live current folder, which can differ from GetRootFolder after
            // navigation.
            return "FTP Folder: " + this.ftp.GetCurrentFolder();
        }

        public bool SupportsBoostModeDownloading()
        {
            return this.ftp.CheckBoostModeDownload();
        }

        public void BoostModeQueueFTP(FileSystemEntry[] Files)
        {
            this.ftp.StartBoostMode(GetDownloadBoostQueue(Files).ToArray());
        }

        /// <summary>
        /// Builds a download queue in input order, putting a folder marker (only Path set, IsFolder
        /// true) before a file whenever its path differs from the previous file's. Paths "/a",
        /// "/a", "/b", "/a" give marker /a, file, file, marker /b, file, marker /a, file. Folder
        /// entries are skipped, and any non-FTP file throws and abandons the whole queue.
        /// </summary>
        public static List<FTPConnection.FTPFile> GetDownloadBoostQueue(FileSystemEntry[] Files)
        {
            List<FTPConnection.FTPFile> list = new List<FTPConnection.FTPFile>();
            // Because this starts empty, the first file gets a marker unless its own path is
            // empty.
            string lastPath = "";
            foreach (FileSystemEntry entry in Files)
            {
                if (!entry.IsFolder)
                {
                    if (entry.GetInfile() is FTPInputFile)
                    {
                        FTPConnection.FTPFile item = new FTPConnection.FTPFile();
                        FTPInputFile infile = (FTPInputFile)entry.GetInfile();
                        item.FileName = infile.GetFileName();
                        item.IsFolder = false;
                        item.Size = infile.GetFileLength();
                        item.Path = infile.GetPath();
                        if (item.Path != lastPath)
                        {
                            FTPConnection.FTPFile folder = new FTPConnection.FTPFile();
                            folder.Path = item.Path;
                            folder.IsFolder = true;
                            list.Add(folder);
                            lastPath = item.Path;
                        }
                        // Zero-length files are left out, yet their path change above still adds a
                        // marker.
                        if (item.Size != 0L)
                        {
                            list.Add(item);
                        }
                    }
                    else
                    {
                        throw new SystemException("Can only queue ftp file downloads for boost mode");
                    }
                }
            }
            return list;
        }

        /// <summary>
        /// Builds an upload queue where folders become path markers and files carry only name and
        /// logical size. Files therefore land in the folder of the most recent marker before them,
        /// so input order must put each folder before its files.
        /// </summary>
        public static List<FTPConnection.FTPFile> GetUploadBoostQueue(FileSystemEntry[] Files, string Path)
        {
            List<FTPConnection.FTPFile> list = new List<FTPConnection.FTPFile>();
            foreach (FileSystemEntry entry in Files)
            {
                if (entry.IsFolder)
                {
                    FTPConnection.FTPFile item = new FTPConnection.FTPFile();
                    // If GetPathAsString(false) yields "x/" and Path is "/up", a child folder "y"
                    // becomes "/up/x/y".
                    string folderPath = Path + "/" + entry.GetPathAsString(false);
                    if (entry.ParentNode != null)
                    {
                        folderPath = folderPath + entry.FileName;
                    }
                    else
                    {
                        // A folder with no parent has no name appended; all trailing slashes are
                        // trimmed, so for "/up" plus an empty path string the marker is "/up".
                        folderPath = folderPath.TrimEnd(new char[] { '/' });
                    }
                    item.Path = folderPath;
                    item.IsFolder = true;
                    list.Add(item);
                }
                else
                {
                    FTPConnection.FTPFile file = new FTPConnection.FTPFile();
                    file.FileName = entry.FileName;
                    file.IsFolder = false;
                    file.Size = entry.LogicalFileSize;
                    list.Add(file);
                }
            }
            return list;
        }
    }
}
