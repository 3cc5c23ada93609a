/*
 * Represents a directory as an InputFile. It returns the name given to its constructor, a length
 * of zero, a folder flag and the attribute byte 0x10. Asking it for a stream or a file-system
 * source throws.
 */
using System;
using System.Linq;
using System.IO;

namespace XBoxISO
{
    public class FSFolder : InputFile
    {
        private string foldername;

        public FSFolder(string foldername)
        {
            this.foldername = foldername;
        }

        public override string GetFileName()
        {
            return foldername;
        }

        public override long GetFileLength()
        {
            return 0;
        }

        public override bool IsFolder()
        {
            return true;
        }

        public override Stream GetStream()
        {
            // Callers must check IsFolder before asking an entry for a stream.
            throw new System.Exception("Cant get a stream from a folder you fool");
        }

        public override byte GetAttributes()
        {
            return 0x10;
        }

        public override FileSystemSource GetFileSystemSource()
        {
            throw new System.Exception("The method or operation is not implemented.");
        }
    }
}
