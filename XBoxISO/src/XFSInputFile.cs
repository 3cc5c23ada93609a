using System;
using System.IO;

namespace XBoxISO
{
    /// <summary>
    /// A file inside a disc image, read through the image's reader from its start sector onward.
    /// </summary>
    public class XFSInputFile : InputFile
    {
        public int StartSector;
        private string filename;
        private long length;
        private BinaryReader image;
        private long fileSystemOffset;

        public XFSInputFile(string FileName, int StartSector, long Length, BinaryReader Image, long FileSystemOffset)
        {
            this.filename = FileName;
            this.StartSector = StartSector;
            this.length = Length;
            this.image = Image;
            this.fileSystemOffset = FileSystemOffset;
        }

        public override Stream GetStream()
        {
            return new ISOFileStreamer(this, fileSystemOffset, image);
        }

        public override byte GetAttributes()
        {
            return 0;
        }

        public override bool IsFolder()
        {
            return false;
        }

        public override long GetFileLength()
        {
            return length;
        }

        public override string GetFileName()
        {
            return filename;
        }

        /// <summary>
        /// Made from an image reader, not from a source, so there is none.
        /// </summary>
        public override FileSystemSource GetFileSystemSource()
        {
            return null;
        }
    }
}
