using System;

namespace DVDStuff
{
    /// <summary>
    /// One SCSI command as SPTICmd sends it: the CDB and its length, the timeout in seconds, the
    /// data direction (an SPTIDirection value) and the number of bytes to transfer.
    /// </summary>
    public class dvdCmd
    {
        public byte[] Cdb = new byte[16];
        public byte CdbLength;
        public uint TimeoutValue;
        public byte DataDirection;
        public uint dataTransferLength;

        public dvdCmd(byte cdbLength)
        {
            CdbLength = cdbLength;
        }
    }
}
