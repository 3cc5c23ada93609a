using System;
using System.IO;
using StreamingFTP;

namespace XBoxISO
{
    /// <summary>
    /// A file on an FTP server, downloaded through the source's connection when its stream is
    /// asked for.
    /// </summary>
    public class FTPInputFile : InputFile
    {
        private FTPFileSource source;
        private FTPConnection ftp;
        private FTPConnection.FTPFile file;
        private string path;

        public FTPInputFile(FTPFileSource source, FTPConnection ftp, FTPConnection.FTPFile file, string path)
        {
            this.source = source;
            this.ftp = ftp;
            this.file = file;
            this.path = path;
        }

        /// <summary>
        /// The server folder holding the file.
        /// </summary>
        public string GetPath()
        {
            return path;
        }

        public override Stream GetStream()
        {
            return ftp.GetFile(file.FileName, path, file.Size);
        }

        public override byte GetAttributes()
        {
            return 0;
        }

        public override bool IsFolder()
        {
            return file.IsFolder;
        }

        public override long GetFileLength()
        {
            return file.Size;
        }

        public override string GetFileName()
        {
            return file.FileName;
        }

        public override FileSystemSource GetFileSystemSource()
        {
            return source;
        }
    }
}
