/*
 * Wraps a Windows drive handle so SCSI command blocks can be sent straight to an optical drive.
 * Each public command method fills a dvdCmd with a CDB, direction, transfer length and timeout,
 * then hands it to SPTICmd. SPTICmd copies these into one persistent pass-through structure, sends
 * it with DeviceIoControl and reads the structure back. It leaves the returned bytes in a shared
 * dataBuffer, which GetDataBuffer, GetSenseBuffer and GetSCSIStatus read until the next command
 * replaces them. A cumulative mode keeps one unmanaged data buffer across several commands until
 * EndCumulativeCmd frees it.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Text;

using HANDLE = System.IntPtr;

namespace DVDStuff
{
    /// <summary>
    /// Status byte values as read back into the pass-through structure; SPTICmd and GetSCSIStatus
    /// cast the raw byte to this type.
    /// </summary>
    public enum SCSIStatus
    {
        Good = 0x00,
        CheckCondition = 0x02,
        ConditionMet = 0x04,
        Busy = 0x08,
        Intermediate = 0x10,
        IntermediateConditionMet = 0x14,
        ReservationConflict = 0x18,
        CommandTerminated = 0x22,
        TaskSetFull = 0x28,
        ACA_Active = 0x30
    }

    /// <summary>
    /// Members after NoSense number upward from 0, so VendorSpecific is 9.
    /// </summary>
    public enum SenseKeyType
    {
        NoSense = 0,
        RecoveredError,
        NotReady,
        MediumError,
        HardwareError,
        IllegalRequest,
        UnitAttention,
        DataProtect,
        BlankCheck,
        VendorSpecific
    }

    /// <summary>
    /// Cast to byte and stored in the pass-through structure's DataDirection field.
    /// </summary>
    public enum SPTIDirection
    {
        DATA_OUT = 0,		// Transfer data to SCSI target
        DATA_IN = 1,		// Transfer data from SCSI target
        UNSPECIFIED = 2		// No data transfer
    }

	public class SCSIDevice : IDisposable
	{
		public const uint GENERICREAD=0x40000000;
        public const uint GENERICREADW = 0xC0000000;
        public const uint OPENEXISTING=0x03;
		public const uint FILE_SHARE_READ=0x00000001;
		public const uint FILE_SHARE_WRITE=0x00000002;
		public const uint FILE_SHARE_RW = FILE_SHARE_READ | FILE_SHARE_WRITE;

        public const uint FILE_ATTRIBUTE_NORMAL = 0x80;	

        /// <summary>
        /// Raised through logSPTI after a command succeeds, with the CDB array, its used length and
        /// a log level.
        /// </summary>
        public delegate void LogCommand (byte[] cdb, byte CdbLength, SCSIDevice sd, byte loglevel);
        public delegate void LogString (string text, SCSIDevice dev, byte loglevel);

        /// <summary>
        /// Values are written into byte 4 of the 6-byte CDB built by SetTrayStatus.
        /// </summary>
        enum DeviceControl : byte
        {
            Load = 3,
            UnLoad = 2,
            Slow = 0x20,
            Stop = 0x30,
            Start = 0x1
        }

        /// <summary>
        /// Sequential layout lets Marshal.StructureToPtr and PtrToStructure copy this class to and
        /// from the unmanaged block SPTICmd passes to the driver; the fixed-size arrays marshal
        /// inline.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)] 
        private class SCSI_PASS_THROUGH_DIRECT 
        {
            public ushort Length = 44; 
            public Byte ScsiStatus; 
            public byte PathId;
            public byte TargetId;
            public byte Lun ;
            public byte CdbLength; 
            public byte SenseInfoLength = 32;
            public byte DataDirection;
            public uint DataTransferLength;
            public uint TimeOutValue;
            public IntPtr DataBufferPtr;
            public uint SenseInfoOffset = 48;
            [ MarshalAs ( UnmanagedType.ByValArray, SizeConst = 16 ) ]
            public byte[] Cdb = new byte[16];
            public uint Filler = 0;
            [ MarshalAs ( UnmanagedType.ByValArray, SizeConst = 32 ) ]
            public byte[] ucSenseBuf = new byte[32];
        };

		private LogCommand logCommandEvent = null;

        /// <summary>
        /// Add and remove are synchronized so handlers can be attached from several threads.
        /// </summary>
        public event LogCommand logEvent
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
        add { logCommandEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
        remove { logCommandEvent -= value; }
        }

		protected void logSPTI (byte[] cdb, byte CdbLength, byte loglevel)
		{
			if (logCommandEvent != null)
			{
				logCommandEvent (cdb, CdbLength, this, loglevel);
			}
		}

		private LogString logStringEvent = null;

        public event LogString logString
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
        add { logStringEvent += value; }
            [MethodImpl(MethodImplOptions.Synchronized)]
        remove { logStringEvent -= value; }
        }

        protected void logTextString(string text, byte loglevel)
        {
            if (logStringEvent != null)
            {
                logStringEvent(text, this, loglevel);
            }
        }

		/// <summary>
		/// Reused by every command, so after a call it still holds that call's status, sense bytes
		/// and transfer length.
		/// </summary>
		private SCSI_PASS_THROUGH_DIRECT sptd = new SCSI_PASS_THROUGH_DIRECT ();

        /// <summary>
        /// Holds outgoing bytes for DATA_OUT commands before SPTICmd runs, and afterwards a copy of
        /// whatever the unmanaged buffer held.
        /// </summary>
        private byte[] dataBuffer;
        /// <summary>
        /// Unmanaged transfer buffer; freed inside SPTICmd in normal mode, and only by
        /// EndCumulativeCmd in cumulative mode.
        /// </summary>
        private IntPtr dbuf;
        private IntPtr fileHandle;

		public SCSIDevice (char DriveLetter)
		{
			SCSIDeviceInit (DriveLetter,true);
		}
        public SCSIDevice(char DriveLetter,bool OpenForReadWrite)
        {
            SCSIDeviceInit(DriveLetter,OpenForReadWrite);
        }
		private void SCSIDeviceInit(char DriveLetter,bool OpenForReadWrite)
		{
            // true gives read/write access; false gives access mask 0, a handle with no read or
            // write rights.
            uint generic;
            if (OpenForReadWrite)
            {
                generic = GENERICREADW;
            }
            else
            {
                generic = 0;
            }
			try 
			{
                // Opens the volume path such as \\.\D: with share mode 0, so no other handle can
                // share it while this one is open.
                fileHandle = NativeMethods.CreateFile("\\\\.\\" + DriveLetter + ":", generic, 0, IntPtr.Zero, OPENEXISTING, FILE_ATTRIBUTE_NORMAL, IntPtr.Zero);
                if (fileHandle.ToInt32() == -1)
                {
                    // Retries once with no flags or attributes if the first open returned an
                    // invalid handle.
                    fileHandle = NativeMethods.CreateFile("\\\\.\\" + DriveLetter + ":", generic, 0, IntPtr.Zero, OPENEXISTING, 0, IntPtr.Zero);
                }
                int err = Marshal.GetLastWin32Error();
                if (fileHandle.ToInt32() == -1)
                {
                    throw new System.IO.IOException();
                }
                
			} 
			catch 
			{
				throw new System.IO.IOException ("Could not get file handle");
			}
		}

		/// <summary>
		/// Sends an unlock command first and ignores any failure from it, so the handle is closed
		/// even when the drive does not respond.
		/// </summary>
		public void Close()
		{
			try
			{
				LockDVDRom (false);
			}
			catch {};

            NativeMethods.CloseHandle(fileHandle);
		}

        private bool CumulativeCommand = false;
        private bool FirstCumulativeCommand = false;
        private int CumulativeBufferSize = 0;

        /// <summary>
        /// bufferSize must not exceed the first command's dataTransferLength, because later calls
        /// copy that many bytes out of the buffer allocated for the first command.
        /// </summary>
        public void StartCumulativeCmd(int bufferSize)
        {
            CumulativeCommand = true;
            FirstCumulativeCommand = true;
            CumulativeBufferSize = bufferSize;
        }
        /// <summary>
        /// Frees the shared unmanaged buffer; call it once after the cumulative commands finish.
        /// </summary>
        public void EndCumulativeCmd()
        {
            CumulativeCommand = false;
            FirstCumulativeCommand = false;

            
            Marshal.FreeHGlobal (dbuf);
        }

        public SCSIStatus OpenTray()
        {
            return SetTrayStatus(DeviceControl.UnLoad,false);
        }

        public SCSIStatus CloseTray()
        {
            return SetTrayStatus(DeviceControl.Load,false);
        }

        public SCSIStatus StopDisc()
        {
            return SetTrayStatus(DeviceControl.Stop,false);
        }

        public SCSIStatus SpinDisc()
        {
            return SetTrayStatus(DeviceControl.Start,false);
        }
        
        /// <summary>
        /// BitConverter.GetBytes of a bool gives 1 for true and 0 for false, placed in CDB byte 1;
        /// every caller here passes false.
        /// </summary>
        private SCSIStatus SetTrayStatus(DeviceControl action,bool Immediate)
        {
            dvdCmd cmd = new dvdCmd(6);
            cmd.TimeoutValue = 50;
            cmd.Cdb[0] = 0x1B;
            cmd.Cdb[1] = BitConverter.GetBytes(Immediate)[0];
            cmd.Cdb[4] = (byte)action;
            cmd.DataDirection = (byte)SPTIDirection.DATA_IN;
            cmd.dataTransferLength = 0;
            return SPTICmd(cmd);
        }
        /// <summary>
        /// CDB byte 4 is 1 to lock and 0 to unlock; Close relies on the unlock form.
        /// </summary>
        public SCSIStatus LockDVDRom(bool Lock)
		{
			dvdCmd cmd = new dvdCmd(6);
			
			cmd.Cdb[0] = 0x1E;
			if (Lock)
			{
				cmd.Cdb[4] = 1;
			}
			else
			{
				cmd.Cdb[4] = 0;
			}
			cmd.DataDirection = (byte)SPTIDirection.DATA_IN;
			cmd.dataTransferLength = 0;
			return SPTICmd(cmd);
		}
		/// <summary>
		/// Sets the read speed of the drive to the maximum using SET CD SPEED
		/// </summary>
		/// <returns>The status of the command.  Command has failed if not ok</returns>
		public SCSIStatus FastReadSpeed0()
		{
			dvdCmd cmd = new dvdCmd(12);
			
			// Bytes 2 to 5 are all set to 0xFF, and no data is transferred.
			cmd.Cdb[0]=0xBB;
			cmd.Cdb[2]=0xFF;
			cmd.Cdb[3]=0xFF;
			cmd.Cdb[4]=0xFF;
			cmd.Cdb[5]=0xFF;
			cmd.DataDirection = (byte)SPTIDirection.UNSPECIFIED;
			cmd.dataTransferLength=0;
			
			return SPTICmd(cmd);
		}
		/// <summary>
		/// Sets the speed using the SET_STREAMING method with MRW=0
		/// </summary>
		/// <returns>The status of the command.  Command has failed if not ok</returns>
		public SCSIStatus FastReadSpeed1()
		{
			dvdCmd cmd = new dvdCmd(12);
			
			cmd.Cdb[0]=0xB6;
			// CDB byte 10 matches the 28-byte parameter list placed in dataBuffer, which SPTICmd
			// copies out for DATA_OUT.
			cmd.Cdb[10] = 28;
			cmd.DataDirection = (byte)SPTIDirection.DATA_OUT;
			cmd.dataTransferLength = 28;
			dataBuffer = new byte[28];
			// Bytes 12 to 15 get all ones and bytes 18 to 19 a fixed value; the rest of the 28
			// bytes stay zero.
			dataBuffer[12]=0xff; dataBuffer[13]=0xff;
			dataBuffer[14]=0xff; dataBuffer[15]=0xff;
			dataBuffer[18]=0xE3; dataBuffer[19]=0xE8;
			SCSIStatus status = SPTICmd(cmd);
			if (status == SCSIStatus.Good)
			{
				// On success, the result of a following GetPerformance call is returned instead,
				// and that call issues another length query.
				return GetPerformance();
			}
			else
			{
				return status;
			}
		}
		/// <summary>
		/// Sets the speed using the SET_STREAMING method with MRW=0
		/// </summary>
		/// <returns>The status of the command.  Command has failed if not ok</returns>
		public SCSIStatus FastReadSpeed2()
		{
			dvdCmd cmd = new dvdCmd(12);
			
			cmd.Cdb[0]=0xB6;
			cmd.Cdb[10] = 28;
			cmd.DataDirection = (byte)SPTIDirection.DATA_OUT;
			cmd.dataTransferLength = 28;
			dataBuffer = new byte[28];
			// Differs from FastReadSpeed1 only in also setting bytes 8 to 11 to all ones.
			dataBuffer[ 8]=0xff; dataBuffer[ 9]=0xff;
			dataBuffer[10]=0xff; dataBuffer[11]=0xff;
			dataBuffer[12]=0xff; dataBuffer[13]=0xff;
			dataBuffer[14]=0xff; dataBuffer[15]=0xff;
			dataBuffer[18]=0xE3; dataBuffer[19]=0xE8;
			SCSIStatus status = SPTICmd(cmd);
			if (status == SCSIStatus.Good)
			{
				return GetPerformance();
			}
			else
			{
				return status;
			}
		}
        /// <summary>
        /// Sets the speed using the SET_STREAMING method with MRW=0
        /// </summary>
        /// <returns>The status of the command.  Command has failed if not ok</returns>
        public SCSIStatus FastReadSpeed3()
        {
            // Last block address, computed from the byte length. Example: GetLength 20480 gives
            // 20480 / 2048 = 10, minus 1 is 9. If GetLength returns 0, the uint subtraction wraps
            // to 0xFFFFFFFF in an unchecked context.
            uint LayerSize = (uint)(GetLength() / 2048) - 1;
            byte[] size = BitConverter.GetBytes (LayerSize);
            dvdCmd cmd = new dvdCmd(12);

            cmd.Cdb[0] = 0xB6;
            cmd.Cdb[10] = 28;
            cmd.DataDirection = (byte)SPTIDirection.DATA_OUT;
            cmd.dataTransferLength = 28;
            dataBuffer = new byte[28];
            // On a little-endian machine size[3] is the most significant byte, so bytes 8 to 11
            // hold the address big-endian; 9 becomes 00 00 00 09.
            dataBuffer[8] = size[3]; dataBuffer[9] = size[2];
            dataBuffer[10] = size[1]; dataBuffer[11] = size[0];
            dataBuffer[12] = 0xff; dataBuffer[13] = 0xff;
            dataBuffer[14] = 0xff; dataBuffer[15] = 0xff;
            dataBuffer[18] = 0xE3; dataBuffer[19] = 0xE8;
            SCSIStatus status = SPTICmd(cmd);
            if (status == SCSIStatus.Good)
            {
                return GetPerformance();
            }
            else
            {
                return status;
            }
        }

        public SCSIStatus GetPerformance()
        {
            uint LayerSize = (uint)(GetLength() / 2048) - 1;
            byte[] size = BitConverter.GetBytes(LayerSize);
            dvdCmd cmd = new dvdCmd(12);
            
            // Reads a 24-byte response into the shared buffer; callers fetch it with
            // GetDataBuffer.
            cmd.Cdb[0] = 0xAC;
            cmd.Cdb[1] = 0x10;
            cmd.Cdb[9] = 0x01;
            cmd.DataDirection = (byte)SPTIDirection.DATA_IN;
            cmd.dataTransferLength = 24;
            dataBuffer = new byte[24];
            return SPTICmd(cmd);
        }

        public InquiryData GetDeviceInfo()
        {
            dvdCmd cmd = new dvdCmd(6);
            cmd.Cdb[0] = 0x12;
            // CDB byte 4 asks for 0x38 bytes, while the receive buffer is 2048 bytes.
            cmd.Cdb[4] = 0x38;
            cmd.DataDirection = (byte)SPTIDirection.DATA_IN;
            cmd.dataTransferLength = 2048;
            if (SPTICmd(cmd) == SCSIStatus.Good)
            {
                // InquiryData reads bytes 8 to 35, so the response must be at least 36 bytes.
                return new InquiryData(GetDataBuffer());
            }
            else
            {
                throw new System.SystemException ("Getting device info failed");
            }
            
        }

       
        public void TestCDB()
        {
            long sz = GetLength();
            dvdCmd cmd = new dvdCmd(10);
            cmd.Cdb[0] = 0x55;
            cmd.Cdb[8] = 0x3A;
            cmd.DataDirection = (byte)SPTIDirection.DATA_IN;
            cmd.dataTransferLength = 2048;
            // Any failure is written to Trace and swallowed, including the exception thrown for a
            // non-Good status, so callers never see an error from this method.
            try
            {
                if (SPTICmd(cmd) == SCSIStatus.Good)
                {
                    GetDataBuffer();
                }
                else
                {
                    throw new System.SystemException("Getting device info failed");
                }
            }
            catch (Exception ee)
            {
                Trace.WriteLine(ee.Message);
            }

        }
        
        
        public InquiryData GetInquiryData()
        {
            int junk = 0;
            IntPtr ptrBuffer;
            byte[] outdata;

            // Fixed 4 KB output buffer; it is freed on both the failure and success paths.
            ptrBuffer = Marshal.AllocHGlobal(0x1000);
            outdata = new byte[0x1000];


            bool Success = NativeMethods.DeviceIoControl(fileHandle, 0x0004100C, IntPtr.Zero, 0, ptrBuffer, 0x1000, ref junk, IntPtr.Zero);
            if (!Success)
            {
                Marshal.FreeHGlobal(ptrBuffer);
                throw new System.SystemException ("Error reading inquiry data");
            }

            for (int i = 0; i < 0x1000; i++)
            {
                outdata[i] = Marshal.ReadByte(ptrBuffer, i);
            }

            Marshal.FreeHGlobal(ptrBuffer);

            // The output is a SCSI_ADAPTER_BUS_INFO: the first bus's InquiryDataOffset is at byte
            // 8, and the INQUIRY bytes follow the 12-byte SCSI_INQUIRY_DATA header found there.
            byte[] inquiry = new byte[36];
            // Takes exactly the 36 bytes that InquiryData parses.
            Array.Copy(outdata, BitConverter.ToInt32(outdata, 8) + 12, inquiry, 0, 36);
            return new InquiryData(inquiry);

        }

		public SCSIStatus SPTICmd(dvdCmd cmd)
		{
			// A fresh zeroed 16-byte array each call, so bytes beyond CdbLength never carry over
			// from an earlier longer CDB.
			sptd.Cdb = new byte[16];
			
			Array.Copy (cmd.Cdb,sptd.Cdb,cmd.CdbLength);
			// Sense bytes are cleared so GetSenseBuffer never shows a previous command's sense
			// data.
			Array.Clear (sptd.ucSenseBuf,0,sptd.ucSenseBuf.Length);
			sptd.TimeOutValue = cmd.TimeoutValue;
			sptd.CdbLength = cmd.CdbLength;
			sptd.DataDirection = cmd.DataDirection;
            
            // In cumulative mode only the first command sets the length and allocates the buffer;
            // later commands reuse the length, pointer and buffer left in sptd.
            if (!CumulativeCommand || FirstCumulativeCommand)
            {
                sptd.DataTransferLength = cmd.dataTransferLength;
                if (sptd.DataTransferLength != 0)
                {
                    dbuf = Marshal.AllocHGlobal((int)sptd.DataTransferLength);
                    if (cmd.DataDirection == (byte)SPTIDirection.DATA_OUT && dataBuffer != null)
                    {
                        // Copies at most the transfer length, so an oversized dataBuffer is cut
                        // off and a shorter one leaves the rest of the allocated memory unwritten.
                        Marshal.Copy(dataBuffer, 0, dbuf, Math.Min(dataBuffer.Length, (int)sptd.DataTransferLength));
                    }
                }
                else
                {
                    dbuf = IntPtr.Zero;
                }
                if (FirstCumulativeCommand)
                {
                    FirstCumulativeCommand = false;
                }
                sptd.DataBufferPtr = dbuf;
            }

			IntPtr pOffset = Marshal.AllocHGlobal(Marshal.SizeOf(sptd));
			// The same unmanaged block serves as input and output of the DeviceIoControl call.
			Marshal.StructureToPtr(sptd,pOffset,true);
			int bytesRet = 0;
			bool success = false;
			try
			{
                success = NativeMethods.DeviceIoControl(fileHandle, 0x0004D014, pOffset, 80, pOffset, 80, ref bytesRet, IntPtr.Zero);
			}
			catch (Exception ee)
			{
				throw ee;
			}
		
			if (!success)
			{
				int err = Marshal.GetLastWin32Error();
				Marshal.FreeHGlobal(pOffset);
				// In cumulative mode the buffer is kept on failure for EndCumulativeCmd to free.
				if (!CumulativeCommand)
				{
					Marshal.FreeHGlobal(dbuf);
				}
                throw new System.IO.IOException("Call to deviceIOControl failed: error " + err.ToString());
			}
			// Reads the driver's results back: status byte, sense bytes and transfer length.
			Marshal.PtrToStructure(pOffset,sptd);
			Marshal.FreeHGlobal (pOffset);


            if (!CumulativeCommand)
            {
                // The copy length is the transfer length read back from the structure, so
                // dataBuffer is replaced after every command, DATA_OUT ones included.
                dataBuffer = new byte[sptd.DataTransferLength];
                if (sptd.DataTransferLength > 0)
                {
                    Marshal.Copy(dbuf, dataBuffer, 0, (int)sptd.DataTransferLength);
                }

                Marshal.FreeHGlobal(dbuf);

            }
            else
            {
                // Copies CumulativeBufferSize bytes every time, whatever the current command's own
                // length.
                dataBuffer = new byte[CumulativeBufferSize];
                if (sptd.DataTransferLength > 0)
                {
                    Marshal.Copy(dbuf, dataBuffer, 0, CumulativeBufferSize);
                }
            }
			
			// Logging happens only after a DeviceIoControl call that did not fail, at level 1.
			logSPTI (sptd.Cdb,sptd.CdbLength,1);
			return (SCSIStatus)sptd.ScsiStatus;
		}

		/// <summary>
		/// Returns the live array inside sptd, which the next command clears.
		/// </summary>
		public byte[] GetSenseBuffer()
		{
			return sptd.ucSenseBuf;
		}
		
		public byte[] GetDataBuffer()
		{
			return dataBuffer;
		}
		
		public SCSIStatus GetSCSIStatus()
		{
			return (SCSIStatus) sptd.ScsiStatus;
		}

		public void Dispose()
		{
			Close ();
		}

		/// <summary>
		/// Fields are fixed-width ASCII slices of a standard INQUIRY response: bytes 8 to 15, 16 to
		/// 31 and 32 to 35, without trimming.
		/// </summary>
		public class InquiryData
		{
			public string VendorID;
			public string ProductID;
			public string ProductVersion;

			public InquiryData (byte[] data)
			{
				VendorID = System.Text.Encoding.ASCII.GetString(data,8,8);
				ProductID = System.Text.Encoding.ASCII.GetString(data,16,16);
				ProductVersion = System.Text.Encoding.ASCII.GetString(data,32,4);
			}
		}

		/// <summary>
		/// Reads a disc structure response; ReadDiscStructure passes offset 4 to skip the response
		/// header.
		/// </summary>
		public class DiscData
		{
			public short LayerCount;
			public uint StartSectorNumber;
			public uint EndSectorNumber;
			public uint Layer0LastSectorLBA;
			public uint Layer0LastSector;
			

			public DiscData (byte[] buffer, int offset)
			{
				// Bits 5 and 6 of byte 2, plus one. Example: 0x20 gives 1 + 1 = 2 layers.
				LayerCount = (short)(((buffer[2+offset] & 0x60) >> 5) + 1);
				byte[] b = new byte[4];
				// Three big-endian bytes go into b[1..3] with b[0] zero; reversing then gives a
				// little-endian uint. Example: 03 00 00 becomes 0x030000 = 196608.
				Array.Copy (buffer,5+offset,b,1,3);
				Array.Reverse (b);
				StartSectorNumber = BitConverter.ToUInt32(b,0);

				b = new byte[4];
				Array.Copy (buffer,9+offset,b,1,3);
				Array.Reverse (b);
				EndSectorNumber = BitConverter.ToUInt32(b,0);

				b = new byte[4];
				Array.Copy (buffer,13+offset,b,1,3);
				Array.Reverse (b);
				Layer0LastSector = BitConverter.ToUInt32(b,0);

				// Worked example: start 196608 and Layer0LastSector 196708 give 196708 − 196607 =
				// 101. With start 0, the uint wraps both ways and the result is Layer0LastSector +
				// 1.
				Layer0LastSectorLBA = BitConverter.ToUInt32(b,0) - (StartSectorNumber -1);

			}

			/// <summary>
			/// Default for a single-layer disc with all sector numbers zero.
			/// </summary>
			public DiscData ()
			{
				LayerCount = 1;
				StartSectorNumber = 0;
				EndSectorNumber = 0;
				Layer0LastSectorLBA = 0;
				Layer0LastSector = 0;
			}

		}
		
		public DiscData ReadDiscStructure()
		{
            dvdCmd cmd = new dvdCmd(12);
            cmd.TimeoutValue = 50;
            cmd.Cdb[0] = 0xAD;
            cmd.DataDirection = (byte)SPTIDirection.DATA_IN;
            cmd.dataTransferLength = 32;
            // CDB byte 9 requests 0x20 bytes, matching the 32-byte receive length.
            cmd.Cdb[9] = 0x20;

            if (SPTICmd(cmd) != SCSIStatus.Good)
            {
                throw new System.SystemException("Error getting device status");
            }
            return new DiscData(GetDataBuffer(), 4);
		}
        /// <summary>
        /// Returns 0 for any status other than Good, which callers such as FastReadSpeed3 do not
        /// check.
        /// </summary>
        public long GetLength()
        {
            dvdCmd cmd = new dvdCmd(10);
            cmd.TimeoutValue = 5;
            cmd.Cdb[0] = 0x25;
            cmd.dataTransferLength = 8;

            if (SPTICmd(cmd) == SCSIStatus.Good)
            {
                byte[] b = GetDataBuffer();
                // Reversing the 8-byte response puts the big-endian first four bytes at index 4 in
                // little-endian order. Example: 00 00 00 09 gives 9, plus 1 is 10, times 2048 is
                // 20480 bytes.
                Array.Reverse (b);
                long i = BitConverter.ToInt32(b,4)+1;
                i *= 2048;
                return i;
            }
            return 0;
        }
	}
}
