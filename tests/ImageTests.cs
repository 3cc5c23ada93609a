/*
 * Writes file contents at chosen sectors of a temporary image, behind a 4096-byte file-system
 * offset, and reads them back through XFSInputFile entries. It checks length, end of stream,
 * seeking and reads that cross sector boundaries. It also builds a tree of identical and merely
 * same-sized files across two folders. On that tree it checks that CrossLinkChecker links one of
 * each identical group to its twin, leaves differing files alone, totals the bytes to write and
 * reports progress through a BackgroundWorker.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using XBoxISO;
using Xunit;

namespace Tests
{
    public class ImageTests : IDisposable
    {
        readonly string imagePath = Path.GetTempFileName();
        readonly FileStream image;
        readonly BinaryReader reader;
        const long FileSystemOffset = 4096;

        public ImageTests()
        {
            // Create truncates the empty file that GetTempFileName already made.
            image = new FileStream(imagePath, FileMode.Create, FileAccess.ReadWrite);
            reader = new BinaryReader(image);
        }

        public void Dispose()
        {
            image.Close();
            File.Delete(imagePath);
        }

        /// <summary>
        /// Writes the bytes into the image at the sector and returns an entry reading them back.
        /// </summary>
        FileSystemEntry Put(string name, int sector, byte[] data)
        {
            // Byte offset = 4096 + sector * 2048, so sector 3 starts at 10240; the 2048L keeps the
            // product in long.
            image.Seek(FileSystemOffset + sector * 2048L, SeekOrigin.Begin);
            image.Write(data, 0, data.Length);
            // Every entry reads through the one shared reader, using the same offset that was used
            // to write.
            return new FileSystemEntry(new XFSInputFile(name, sector, data.Length, reader, FileSystemOffset));
        }

        [Fact]
        public void AFileIsReadOutOfTheImage()
        {
            // Neighbours sit on both sides of file.bin (3000 bytes ending in sector 2, then sector
            // 6), so any read past its sectors 3 to 5 would return their bytes.
            Put("before.bin", 1, TestData.Bytes(3000, 1));
            byte[] data = TestData.Bytes(5000, 2);
            FileSystemEntry entry = Put("file.bin", 3, data);
            Put("after.bin", 6, TestData.Bytes(2048, 3));

            Stream s = entry.GetStream();
            Assert.Equal(5000, s.Length);
            Assert.Equal(data, TestData.ReadAll(s, 5000));
            // Once all 5000 bytes are read, a further read returns 0.
            Assert.Equal(0, s.Read(new byte[10], 0, 10));

            s.Seek(0, SeekOrigin.Begin);
            Assert.Equal(data.Take(100).ToArray(), TestData.ReadAll(s, 100));
            // Seeking 100 bytes back from the end lands at 5000 - 100 = 4900.
            Assert.Equal(4900, s.Seek(-100, SeekOrigin.End));
            Assert.Equal(data.Skip(4900).ToArray(), TestData.ReadAll(s, 100));

            // Reads that start inside a sector and run into the next one.
            foreach (int[] read in new[] { new[] { 3000, 2000 }, new[] { 1000, 2048 } })
            {
                // 3000 + 2000 starts inside the second sector and ends in the third; 1000 + 2048
                // spans exactly one sector's length across the first boundary.
                byte[] buffer = new byte[read[1]];
                s.Position = read[0];
                Assert.Equal(read[1], s.Read(buffer, 0, read[1]));
                Assert.Equal(data.Skip(read[0]).Take(read[1]).ToArray(), buffer);
            }
        }

        static void AssertOneLinkedToTheOther(FileSystemEntry a, FileSystemEntry b)
        {
            // Exactly one of the pair is marked Crosslink, and both report the same start sector.
            Assert.Equal(1, new[] { a, b }.Count(e => e.CopyMethod == OutputMethod.Crosslink));
            Assert.Equal(a.StartSector, b.StartSector);
        }

        [Fact]
        public void IdenticalFilesAreCrossLinked()
        {
            byte[] pair = TestData.Bytes(5000, 4);
            byte[] trio = TestData.Bytes(3000, 5);
            FileSystemEntry root = new FileSystemEntry(new FSFolder("RootDir"));
            FileSystemEntry sub = new FileSystemEntry(new FSFolder("sub"));
            root.Files.Add(sub);
            FileSystemEntry pairA = Put("pairA", 0, pair);
            FileSystemEntry pairB = Put("pairB", 3, pair);
            FileSystemEntry trioA = Put("trioA", 6, trio);
            FileSystemEntry trioB = Put("trioB", 8, trio);
            // trioOther has trio's length but other bytes, and the two 7000-byte files differ too,
            // so equal size alone must not link files.
            FileSystemEntry trioOther = Put("trioOther", 10, TestData.Bytes(3000, 6));
            FileSystemEntry single = Put("single", 12, TestData.Bytes(100, 7));
            FileSystemEntry pairOther = Put("pairOtherA", 13, TestData.Bytes(7000, 8));
            FileSystemEntry pairOther2 = Put("pairOtherB", 17, TestData.Bytes(7000, 9));
            root.Files.Add(pairA);
            sub.Files.Add(pairB);
            root.Files.Add(trioA);
            root.Files.Add(trioOther);
            sub.Files.Add(trioB);
            root.Files.Add(single);
            root.Files.Add(pairOther);
            // pairB, trioB and pairOther2 sit in the subfolder, so matches are searched across
            // folders.
            sub.Files.Add(pairOther2);

            int reports = 0;
            ManualResetEvent reported = new ManualResetEvent(false);
            BackgroundWorker bw = new BackgroundWorker();
            bw.WorkerReportsProgress = true;
            // Progress may arrive on another thread, hence the interlocked count and the event the
            // test waits on for up to five seconds.
            bw.ProgressChanged += delegate { Interlocked.Increment(ref reports); reported.Set(); };
            CopyStatus cs = new CopyStatus();
            new CrossLinkChecker().CrossLinkCheck(root, cs, bw);

            AssertOneLinkedToTheOther(pairA, pairB);
            AssertOneLinkedToTheOther(trioA, trioB);
            Assert.Equal(OutputMethod.StraightCopy, trioOther.CopyMethod);
            Assert.Equal(OutputMethod.StraightCopy, pairOther.CopyMethod);
            Assert.Equal(OutputMethod.StraightCopy, pairOther2.CopyMethod);
            Assert.Equal(OutputMethod.StraightCopy, single.CopyMethod);
            // 10000 + 9000 + 14000 = 33000; the 100-byte single, the only file whose length no
            // other file shares, is not counted.
            Assert.Equal(2 * 5000 + 3 * 3000 + 2 * 7000, cs.TotalSizeToWrite);
            Assert.True(reported.WaitOne(5000));
        }
    }
}
