using System;
using System.IO;

namespace XBoxISO
{
    /// <summary>
    /// A Stream over one file inside the image. startOffset is the absolute byte offset of the
    /// file's start, and position is relative to that start.
    /// </summary>
    public class ISOFileStreamer : Stream
    {
        private long startOffset;
        private long length;
        private BinaryReader instream;
        private long fsOffset;
        private long position;

        public ISOFileStreamer(XFSInputFile xfs, long FileSystemOffset, BinaryReader instream)
        {
            // Sectors are 2048 bytes, and the L suffix keeps the product a long. Sector 100 gives
            // 204800 plus the file system offset.
            startOffset = xfs.StartSector * 2048L;
            fsOffset = FileSystemOffset;
            startOffset += fsOffset;
            length = xfs.GetFileLength();
            this.instream = instream;
        }

        public ISOFileStreamer(long StartOffset, long length, BinaryReader instream)
        {
            this.startOffset = StartOffset;
            this.length = length;
            this.instream = instream;
        }

        /// <summary>
        /// Covers the whole underlying stream. startOffset stays 0.
        /// </summary>
        public ISOFileStreamer(long FileSystemOffset, BinaryReader instream)
        {
            fsOffset = FileSystemOffset;
            this.instream = instream;
            length = instream.BaseStream.Length;
        }

        /// <summary>
        /// Length and startOffset stay 0 until GetNewFile sets them.
        /// </summary>
        public ISOFileStreamer(BinaryReader instream)
        {
            fsOffset = 0;
            this.instream = instream;
        }

        /// <summary>
        /// Changing this only affects later GetNewFile(XFSInputFile) calls, not the current file.
        /// </summary>
        public long FilsSystemOffset
        {
            get { return fsOffset; }
            set { fsOffset = value; }
        }

        /// <summary>
        /// Re-targets this streamer at another file in the same image and restarts at its
        /// beginning.
        /// </summary>
        public void GetNewFile(XFSInputFile xfs)
        {
            startOffset = xfs.StartSector * 2048L;
            startOffset += fsOffset;
            length = xfs.GetFileLength();
            position = 0;
        }

        /// <summary>
        /// StartOffset is absolute here, so fsOffset is not added.
        /// </summary>
        public void GetNewFile(long StartOffset, long length)
        {
            startOffset = StartOffset;
            this.length = length;
            position = 0;
        }

        #region Stream implementation

        public override bool CanRead
        {
            get { return instream.BaseStream.CanRead; }
        }

        public override bool CanSeek
        {
            get { return instream.BaseStream.CanSeek; }
        }

        public override bool CanWrite
        {
            get { return instream.BaseStream.CanWrite; }
        }

        public override void Flush()
        {
            instream.BaseStream.Flush();
        }

        public override long Length
        {
            get { return length; }
        }

        public override long Position
        {
            get
            {
                return position;
            }
            set
            {
                instream.BaseStream.Seek(startOffset + value, SeekOrigin.Begin);
                position = value;
            }
        }

        /// <summary>
        /// Reads whole sectors from the sector containing position, then copies out the requested
        /// bytes. For example, position 3000 and count 1000 on a 5000-byte file: ToRead becomes
        /// 2048 and buffoffset 952. The seek goes to startOffset + 2048, and bytes 952 to 1951 of
        /// the sector are returned.
        /// </summary>
        public override int Read(byte[] buffer, int offset, int count)
        {
            //Should only ever read a whole sector from the stream.
            //Also should not read past the end of the file, so position
            //needs to be offset by the start offset.

            //Now relocate the start point to an even sector
            int buffoffset = (int)(position % 2048);

            //First round up to the next sector, counting the bytes before position
            int ToRead = count + buffoffset;
            if (ToRead % 2048 != 0)
            {
                ToRead += 2048 - (ToRead % 2048);
            }

            //We cannot be in the right position just yet - because a file
            //might have a length tha takes it into another sector.
            //So move to the read aligned position
            instream.BaseStream.Seek(position + startOffset - buffoffset, SeekOrigin.Begin);

            //The actual file length will be a sector aligned length.
            long RealLength = length;
            if (RealLength % 2048 != 0)
            {
                // A length of 5000 rounds up to 6144.
                RealLength += 2048 - (RealLength % 2048);
            }

            //If the resulting read takes us over the end of the file ajust the 
            //Read length to be aligned as well. 
            if (position - buffoffset + ToRead > RealLength)
            {
                // Keeps the read inside the sector-rounded end of the file.
                ToRead = (int)(RealLength - position + buffoffset);
            }

            byte[] tmpbuffer = new byte[ToRead];

            int bytesread = instream.Read(tmpbuffer, 0, ToRead);

            //But make sure that we don't return
            //more data than we have asked for.
            if (count + position > length)
            {
                // Cuts the copy at the logical length. At the end of the file count becomes 0, so
                // Read returns 0.
                count = (int)(length - position);
            }

            if (bytesread > count)
            {
                bytesread = count;
            }

            // Skips the part of the sector that lies before the current position.
            Array.Copy(tmpbuffer, buffoffset, buffer, offset, bytesread);
            position += bytesread;
            return bytesread;
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            switch (origin)
            {
                case SeekOrigin.Begin:
                    instream.BaseStream.Seek(startOffset + offset, SeekOrigin.Begin);
                    position = offset;
                    break;
                case SeekOrigin.End:
                    // The offset is added to the length, so a negative one moves back from the
                    // end. Offset -100 on a 5000-byte file gives position 4900.
                    instream.BaseStream.Seek(startOffset + length + offset, SeekOrigin.Begin);
                    position = length + offset;
                    break;
                default:
                    instream.BaseStream.Seek(startOffset + position + offset, SeekOrigin.Begin);
                    position += offset;
                    break;
            }
            return position;
        }

        public override void SetLength(long value)
        {
            throw new Exception("The method or operation is not implemented.");
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            // Writes go straight to the underlying stream at the file's absolute offset, with no
            // sector alignment and no bound from length.
            instream.BaseStream.Seek(position + startOffset, SeekOrigin.Begin);
            instream.BaseStream.Write(buffer, offset, count);
            position += count;
        }

        #endregion
    }
}
