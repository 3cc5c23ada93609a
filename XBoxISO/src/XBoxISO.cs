using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Security.Cryptography;

namespace XBoxISO
{
    /// <summary>
    /// The two-argument constructor holds one entry. The one-argument constructor starts with an
    /// empty list.
    /// </summary>
    public class SaveFileArgs
    {
        public List<FileSystemEntry> fse;
        public string FilePath;
        public string FileName;
        public bool OpenOnCompleted;
        public bool OpenInNotepad;

        public SaveFileArgs(FileSystemEntry fse, string FilePath)
        {
            this.fse = new List<FileSystemEntry>(1);
            this.fse.Add(fse);
            this.FilePath = FilePath;
        }

        public SaveFileArgs(string FilePath)
        {
            fse = new List<FileSystemEntry>(1);
            this.FilePath = FilePath;
        }
    }

    public class ReplaceFileArgs
    {
        public FileSystemEntry fse;
        public string filename;
    }

    /// <summary>
    /// Passed to ReportProgress as the same instance each time, and updated in place between
    /// reports.
    /// </summary>
    public class CopyStatus
    {
        public long TotalBytesWritten;
        public long TotalSizeToWrite;
        public long BytesThisFile;
        public long SizeThisFile;
        public string FileName;
    }

    public class ThreadError
    {
        public bool HasError; 
        public string ErrorString = "No Error";
        public SaveFileArgs sfa;
        public object MiscArguments;
    }

    /// <summary>
    /// Compares upper-cased ASCII bytes. Non-ASCII characters become '?'.
    /// </summary>
    public class FSFilenameComparer : IComparer<string>
    {
        #region IComparer<string> Members

        public int Compare(string x, string y)
        {
            int len;
            if (x.Length > y.Length) len = x.Length;
            else len = y.Length;

            // Both arrays are zero-padded to the longer length, so a prefix sorts first: "AB"
            // comes before "ABC". The comparison is by byte value, so '_' (0x5F) sorts after 'Z'
            // (0x5A).
            byte[] xb = new byte[len];
            byte[] yb = new byte[len];

            Encoding.ASCII.GetBytes(x.ToUpper()).CopyTo(xb, 0);
            Encoding.ASCII.GetBytes(y.ToUpper()).CopyTo(yb, 0);

            for (int i = 0; i < len; i++)
            {
                if (xb[i] < yb[i]) return -1;
                if (xb[i] > yb[i]) return 1;
            }

            return 0;
        }
        #endregion
    }
    public class FSOutSectorComparer : IComparer<FileSystemEntry>
    {
        #region IComparer<FileSystemEntry> Members

        public int Compare(FileSystemEntry x, FileSystemEntry y)
        {
            // Sorts ascending by StartSector.
            return x.StartSector - y.StartSector;
        }
        #endregion
    }

    public class FSSizeSectorComparer : IComparer<FileSystemEntry>
    {
        #region IComparer<FileSystemEntry> Members
        public int Compare(FileSystemEntry x, FileSystemEntry y)
        {
            // Sorts ascending by LogicalFileSize.
            return x.LogicalFileSize.CompareTo(y.LogicalFileSize);
        }
        #endregion
    }

    /// <summary>
    /// Names containing .SFD, .WMV or .BIK anywhere sort before other names. The first extension
    /// that only one of the two names contains decides the order. Otherwise the result is 0.
    /// </summary>
    public class FSFileOptimiseComparer : IComparer<FileSystemEntry>
    {
        #region IComparer<FileSystemEntry> Members

        public int Compare(FileSystemEntry x, FileSystemEntry y)
        {
            String filex = x.FileName.ToUpper();
            String filey = y.FileName.ToUpper();

            String[] suppress = {".SFD",".WMV",".BIK"}; 

            foreach(String s in suppress)
            {
                if(filex.Contains(s) && !filey.Contains(s))
                {
                    return -1;
                }
                else if(!filex.Contains(s) && filey.Contains(s))
                {
                    return 1;
                }
            }

            return 0;
        }

        #endregion
    }

    /// <summary>
    /// Represents a mechanism which will pull files from another source. Maybe unnecessarily
    /// complex, but means that working with ISO files, or native filesystems is identical.
    /// </summary>
    public abstract class InputFile
    {
        /// <summary>
        /// Gets a stream representing this files contents. Current position is undefined.
        /// Stream inplementation must cater for absolute offsets within a file (and hence
        /// some provision for file start offset)
        /// </summary>
        public abstract System.IO.Stream GetStream();

        /// <summary>
        /// Gets the attributes ascribed to this file.
        /// </summary>
        public abstract byte GetAttributes();
        
        /// <summary>
        /// Indicates whether this is a folder - in which case there will no file length.
        /// </summary>
        public abstract Boolean IsFolder();

        /// <summary>
        /// Returns the raw length of the file.
        /// </summary>
        public abstract long GetFileLength();

        /// <summary>
        /// Gets the name of the file.
        /// </summary>
        public abstract string GetFileName();

        /// <summary>
        /// Gets the source this file was read from.
        /// </summary>
        public abstract FileSystemSource GetFileSystemSource();
    }
}
