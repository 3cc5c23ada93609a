/*
 * Tests SCSIDevice against a drive whose disc is a temporary file sized in 2048-byte sectors. The
 * constructor names drive R and the file through environment variables and sizes the file to a
 * single-layer disc. Each test opens the drive by letter, sends commands and checks the returned
 * status, the sense bytes and the data buffer. Dispose deletes the file. xUnit builds a new
 * instance for every test, so each test starts from a fresh single-layer image.
 */
using System;
using System.IO;
using DVDStuff;
using Xunit;

namespace Tests
{
    /// <summary>
    /// SCSIDevice against the drive stand-in in stubs/kernel32.c, whose disc is a sparse image.
    /// </summary>
    public class DvdTests : IDisposable
    {
        /// <summary>
        /// Sector count every test starts with; GetLength and ReadDiscStructure are checked against
        /// it.
        /// </summary>
        const long SingleLayerSectors = 2295104;
        readonly string image = Path.GetTempFileName();

        public DvdTests()
        {
            // Only drive R is named, which is why opening 'Q' at the end of ReadTheDriveAndDisc
            // throws.
            Environment.SetEnvironmentVariable("DVD_STANDIN_DRIVE", "R");
            Environment.SetEnvironmentVariable("DVD_STANDIN_IMAGE", image);
            SetImageSectors(SingleLayerSectors);
        }

        public void Dispose()
        {
            File.Delete(image);
        }

        void SetImageSectors(long sectors)
        {
            using (FileStream fs = new FileStream(image, FileMode.Open))
            {
                // The length is counted in long because sectors is long, so 4000000 sectors gives
                // 8192000000 bytes without overflow.
                fs.SetLength(sectors * 2048);
            }
        }

        [Fact]
        public void ControlTheDrive()
        {
            using (SCSIDevice drive = new SCSIDevice('R'))
            {
                Assert.Equal(SCSIStatus.Good, drive.OpenTray());
                Assert.Equal(SCSIStatus.Good, drive.CloseTray());
                Assert.Equal(SCSIStatus.Good, drive.StopDisc());
                Assert.Equal(SCSIStatus.Good, drive.SpinDisc());
                Assert.Equal(SCSIStatus.Good, drive.LockDVDRom(true));
                // While the drive is locked, an eject is refused with CheckCondition, and the
                // sense buffer explains the refusal.
                Assert.Equal(SCSIStatus.CheckCondition, drive.OpenTray());
                // Sense bytes 0 to 2 are compared as one array: 0x70, then a zero byte, then 0x05.
                Assert.Equal(new byte[] { 0x70, 0, 0x05 }, new[] { drive.GetSenseBuffer()[0], drive.GetSenseBuffer()[1], drive.GetSenseBuffer()[2] });
                Assert.Equal(0x53, drive.GetSenseBuffer()[12]);
                Assert.Equal(SCSIStatus.Good, drive.LockDVDRom(false));
                Assert.Equal(SCSIStatus.Good, drive.FastReadSpeed0());
                Assert.Equal(SCSIStatus.Good, drive.FastReadSpeed1());
                Assert.Equal(SCSIStatus.Good, drive.FastReadSpeed2());
                Assert.Equal(SCSIStatus.Good, drive.FastReadSpeed3());
                // GetPerformance leaves its reply in the data buffer: 24 bytes long, with 20 in
                // byte 3.
                Assert.Equal(SCSIStatus.Good, drive.GetPerformance());
                Assert.Equal(24, drive.GetDataBuffer().Length);
                Assert.Equal(20, drive.GetDataBuffer()[3]);

                Assert.Equal(SCSIStatus.Good, drive.OpenTray());
                // With the tray open, GetLength returns 0 rather than throwing, and the sense
                // buffer holds 0x3A in byte 12.
                Assert.Equal(0, drive.GetLength());
                Assert.Equal(0x3A, drive.GetSenseBuffer()[12]);
                Assert.Equal(SCSIStatus.Good, drive.CloseTray());
            }
        }

        [Fact]
        public void ReadTheDriveAndDisc()
        {
            // The lower-case letter opens the same drive as 'R'.
            using (SCSIDevice drive = new SCSIDevice('r', false))
            {
                int logged = 0;
                // Counts logEvent calls made during the inquiry, length and disc-structure reads
                // that follow.
                drive.logEvent += delegate { logged++; };
                SCSIDevice.InquiryData info = drive.GetDeviceInfo();
                // The inquiry strings keep their fixed-width padding: 8 characters for the vendor
                // and 16 for the product.
                Assert.Equal("STANDIN ", info.VendorID);
                Assert.Equal("DVD IMAGE DRIVE ", info.ProductID);
                Assert.Equal("1.00", info.ProductVersion);
                Assert.Equal("DVD IMAGE DRIVE ", drive.GetInquiryData().ProductID);
                Assert.Equal(SingleLayerSectors * 2048, drive.GetLength());

                SCSIDevice.DiscData single = drive.ReadDiscStructure();
                Assert.Equal(1, single.LayerCount);
                // Start and end sectors are both inclusive, hence the + 1.
                Assert.Equal(SingleLayerSectors, single.EndSectorNumber - single.StartSectorNumber + 1);
                Assert.Equal(3, logged);
            }
            // Resizing the image between two sessions changes what the next open reports: 4000000
            // sectors reads as a dual-layer disc.
            SetImageSectors(4000000);
            using (SCSIDevice drive = new SCSIDevice('R'))
            {
                // Two GetLength calls inside a cumulative bracket must each return the full
                // length.
                drive.StartCumulativeCmd(8);
                Assert.Equal(4000000L * 2048, drive.GetLength());
                Assert.Equal(4000000L * 2048, drive.GetLength());
                drive.EndCumulativeCmd();
                SCSIDevice.DiscData dual = drive.ReadDiscStructure();
                Assert.Equal(2, dual.LayerCount);
                // The first layer ends at half the sectors: 4000000 / 2 = 2000000.
                Assert.Equal(2000000u, dual.Layer0LastSectorLBA);

                // A raw 10-byte CDB with opcode 0xEE is rejected with CheckCondition, sense key
                // 0x05 in byte 2 and 0x20 in byte 12.
                dvdCmd refused = new dvdCmd(10);
                refused.Cdb[0] = 0xEE;
                Assert.Equal(SCSIStatus.CheckCondition, drive.SPTICmd(refused));
                Assert.Equal(0x05, drive.GetSenseBuffer()[2]);
                Assert.Equal(0x20, drive.GetSenseBuffer()[12]);
            }

            // Q is not the configured drive, so the constructor fails before any command is sent.
            IOException e = Assert.Throws<IOException>(() => new SCSIDevice('Q'));
            Assert.Equal("Could not get file handle", e.Message);
        }
    }
}
