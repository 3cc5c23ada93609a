using System;
using System.IO;

namespace XBoxISO
{
    /// <summary>
    /// Where a file-system tree comes from: navigation, listings, the disc's control data and the
    /// title's default executable.
    /// </summary>
    public abstract class FileSystemSource
    {
        protected FileSystemEntry ISOFileSystem;
        private FileSystemEntry defaultExecutable;

        /// <summary>
        /// The title's default.xbe found by the last ParseDefaultExecutable, or null.
        /// </summary>
        public FileSystemEntry DefaultExecutable
        {
            get { return defaultExecutable; }
        }

        /// <summary>
        /// Looks the title's default.xbe up and keeps that entry, null when there is none.
        /// </summary>
        protected void ParseDefaultExecutable()
        {
            defaultExecutable = GetDefaultXBE();
        }

        public abstract void ChangeFolder(string NewFolder);
        public abstract void ChangeFolderUp();
        public abstract void Close();
        public abstract bool CanStream();
        public abstract string GetCurrentFolder();
        protected abstract FileSystemEntry GetDefaultXBE();
        public abstract byte[] GetDMI();
        public abstract string[] GetFileList();
        public abstract FileSystemEntry GetFileSystem();
        public abstract FileSystemEntry GetFileSystemFromCurrentFolder();
        public abstract long GetFileSystemOffset();
        public abstract string[] GetFolderList();
        public abstract Format GetISOType();
        public abstract void SetISOType(Format ISOType);
        public abstract byte[] GetPFI();
        public abstract void SetPFI(byte[] pfi);
        public abstract string GetRootFolder();
        public abstract byte[] GetSS();
        public abstract Stream GetStream();
        public abstract bool HasDMI();
        public abstract bool HasPFI();
        public abstract bool HasSS();
        public abstract bool HasVideoPartition();
        public abstract Stream GetVideo();
        public abstract bool IsWritable();
        public abstract long MaxStreamOffset();
        public abstract bool PaddedToDVD9();
        public abstract void SetDMI(byte[] dmi);
        public abstract void SetSS(byte[] ss);
    }
}
