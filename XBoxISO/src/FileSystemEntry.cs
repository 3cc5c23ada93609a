using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace XBoxISO
{
    /// <summary>
    /// A node of a tree of files and folders around an InputFile, with the output sector the
    /// layout code gives it. A folder holds its children in Files.
    /// </summary>
    public class FileSystemEntry
    {
        private InputFile infile;
        private FileSystemEntryList files;
        private FileSystemEntry linkedTo;
        private int startSector;

        public OutputMethod CopyMethod = OutputMethod.StraightCopy;
        public FileSystemEntry ParentNode;

        public FileSystemEntry(InputFile infile)
        {
            this.infile = infile;
            this.files = new FileSystemEntryList(this);
        }

        public bool IsFolder
        {
            get { return infile.IsFolder(); }
        }

        public string FileName
        {
            get { return infile.GetFileName(); }
        }

        public string SourceFileName
        {
            get { return infile.GetFileName(); }
        }

        public long SourceFileLength
        {
            get { return infile.GetFileLength(); }
        }

        /// <summary>
        /// A file's length, or a folder's directory-table size.
        /// </summary>
        public long LogicalFileSize
        {
            get
            {
                if (IsFolder)
                {
                    return files.LogicalDirTableSize;
                }
                return infile.GetFileLength();
            }
        }

        /// <summary>
        /// A crosslinked entry reads the sector of the entry whose data it shares.
        /// </summary>
        public int StartSector
        {
            get
            {
                if (linkedTo != null)
                {
                    return linkedTo.StartSector;
                }
                return startSector;
            }
            set { startSector = value; }
        }

        public int SizeInSectors
        {
            get { return (int)(FSManipulator.roundup2048(LogicalFileSize) / 2048); }
        }

        public FileSystemEntryList Files
        {
            get { return files; }
        }

        /// <summary>
        /// The attribute bits as letters: R read-only, H hidden, S system, D folder, A archive.
        /// </summary>
        public string AttributeString
        {
            get
            {
                byte attributes = infile.GetAttributes();
                string letters = "RHS?DA";
                StringBuilder sb = new StringBuilder();
                for (int i = 0; i < letters.Length; i++)
                {
                    if (letters[i] != '?' && (attributes & (1 << i)) != 0)
                    {
                        sb.Append(letters[i]);
                    }
                }
                return sb.ToString();
            }
        }

        public InputFile GetInfile()
        {
            return infile;
        }

        public Stream GetStream()
        {
            return infile.GetStream();
        }

        /// <summary>
        /// This entry's data is the other's, so it is not written again.
        /// </summary>
        public void SetLinkedTo(FileSystemEntry other)
        {
            linkedTo = other;
            CopyMethod = OutputMethod.Crosslink;
        }

        /// <summary>
        /// This entry and every entry below it, folders included, parents before children.
        /// </summary>
        public List<FileSystemEntry> GetFileList()
        {
            List<FileSystemEntry> list = new List<FileSystemEntry>();
            AddToList(list);
            return list;
        }

        private void AddToList(List<FileSystemEntry> list)
        {
            list.Add(this);
            foreach (FileSystemEntry fse in files)
            {
                fse.AddToList(list);
            }
        }

        public string GetPathAsString()
        {
            return GetPathAsString(true);
        }

        /// <summary>
        /// The folders above this entry, from the top down, each followed by a separator. With
        /// FromRoot the root is included and '\' separates, as in "RootDir\media\"; without it the
        /// root is left out and '/' separates, as in "media/".
        /// </summary>
        public string GetPathAsString(bool FromRoot)
        {
            string path = "";
            for (FileSystemEntry parent = ParentNode; parent != null; parent = parent.ParentNode)
            {
                if (FromRoot)
                {
                    path = parent.FileName + @"\" + path;
                }
                else if (parent.ParentNode != null)
                {
                    path = parent.FileName + "/" + path;
                }
            }
            return path;
        }
    }

    /// <summary>
    /// The children of a folder entry.
    /// </summary>
    public class FileSystemEntryList : IEnumerable<FileSystemEntry>
    {
        private FileSystemEntry owner;
        private List<FileSystemEntry> entries = new List<FileSystemEntry>();

        public FileSystemEntryList(FileSystemEntry owner)
        {
            this.owner = owner;
        }

        public void Add(FileSystemEntry fse)
        {
            fse.ParentNode = owner;
            entries.Add(fse);
        }

        public bool FileExists(string name)
        {
            return GetFileByName(name) != null;
        }

        public FileSystemEntry GetFileByName(string name)
        {
            foreach (FileSystemEntry fse in entries)
            {
                if (fse.FileName == name)
                {
                    return fse;
                }
            }
            return null;
        }

        /// <summary>
        /// Bytes of the folder's directory table: each entry is 14 bytes plus its name, padded to
        /// a multiple of 4, and an entry that would cross a 2048-byte sector starts the next one.
        /// An empty folder gives 0.
        /// </summary>
        public long LogicalDirTableSize
        {
            get
            {
                long size = 0;
                foreach (FileSystemEntry fse in entries)
                {
                    int length = 14 + Encoding.ASCII.GetByteCount(fse.FileName);
                    length += (4 - length % 4) % 4;
                    if (size % 2048 + length > 2048)
                    {
                        size = FSManipulator.roundup2048(size);
                    }
                    size += length;
                }
                return size;
            }
        }

        /// <summary>
        /// Logical size of all files below the folder, in subfolders too.
        /// </summary>
        public long LogicalSizeOfFilesInFolder
        {
            get
            {
                long size = 0;
                foreach (FileSystemEntry fse in entries)
                {
                    if (fse.IsFolder)
                    {
                        size += fse.Files.LogicalSizeOfFilesInFolder;
                    }
                    else
                    {
                        size += fse.LogicalFileSize;
                    }
                }
                return size;
            }
        }

        public IEnumerator<FileSystemEntry> GetEnumerator()
        {
            return entries.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return entries.GetEnumerator();
        }
    }
}
