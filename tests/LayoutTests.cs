/*
 * Builds small trees in memory from XFSInputFile entries that carry only a name and a length, then
 * runs FSManipulator's single- and dual-layer layouts on them. AssertPlacedWithoutOverlap checks a
 * result: every entry with sectors starts at or after a given sector, and sorted by start, none
 * runs into the next. Other tests pin exact sectors for unmoveable entries, padding, layer-break
 * splits and hole filling. They also check the failures when a tree cannot fit, directory-table
 * sizes, the two path forms and file-name ordering.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using XBoxISO;
using Xunit;

namespace Tests
{
    public class LayoutTests
    {
        /// <summary>
        /// The sector count the single-layer tests measure padding and overflow against.
        /// </summary>
        const int DVD5Sectors = 2294912;

        static FileSystemEntry File(string name, long length)
        {
            // Start sector 0 and a null reader: layouts only read lengths, never contents.
            return new FileSystemEntry(new XFSInputFile(name, 0, length, null, 0));
        }

        static FileSystemEntry Folder(string name, params FileSystemEntry[] children)
        {
            FileSystemEntry folder = new FileSystemEntry(new FSFolder(name));
            foreach (FileSystemEntry child in children)
            {
                folder.Files.Add(child);
            }
            return folder;
        }

        static FileSystemEntry Tree()
        {
            // Sizes round up to whole sectors (see the hole test below): 49 + 2442 + 147 + 2 =
            // 2640 sectors of file data, plus the folders.
            return Folder("RootDir",
                File("default.xbe", 100000),
                Folder("media", File("intro.bik", 5000000), File("music.wma", 300000)),
                Folder("empty"),
                File("data.bin", 4096));
        }

        static void AssertPlacedWithoutOverlap(FileSystemEntry root, int first)
        {
            // Zero-size entries such as the empty folder are left out; an entry ends at
            // StartSector + SizeInSectors.
            List<FileSystemEntry> list = root.GetFileList().Where(e => e.SizeInSectors > 0).OrderBy(e => e.StartSector).ToList();
            Assert.All(list, e => Assert.True(e.StartSector >= first, e.FileName + " at " + e.StartSector));
            for (int i = 1; i < list.Count; i++)
            {
                Assert.True(list[i].StartSector >= list[i - 1].StartSector + list[i - 1].SizeInSectors, list[i].FileName + " overlaps " + list[i - 1].FileName);
            }
        }

        [Fact]
        public void SingleLayerLayoutPlacesEveryEntryAfterTheReservedArea()
        {
            FileSystemEntry root = Tree();
            // With the second and fourth flags also set, the first usable sector moves from 264 to
            // 1824.
            Assert.True(new FSManipulator().OptimiseDVD5(root, false, false, true, false, false, 0, false, new ISOPartitionDetails()));
            AssertPlacedWithoutOverlap(root, 264);

            FileSystemEntry root360 = Tree();
            Assert.True(new FSManipulator().OptimiseDVD5(root360, false, true, true, true, false, 0, false, new ISOPartitionDetails()));
            AssertPlacedWithoutOverlap(root360, 1824);
        }

        [Fact]
        public void SingleLayerPaddedLayoutPutsFilesAtTheTop()
        {
            FileSystemEntry root = Tree();
            // Padding of 1000 makes the highest entry end exactly 1000 sectors below DVD5Sectors,
            // and the large intro.bik lands in the upper half.
            Assert.True(new FSManipulator().OptimiseDVD5(root, false, false, true, false, true, 1000, false, new ISOPartitionDetails()));
            AssertPlacedWithoutOverlap(root, 264);
            Assert.Equal(DVD5Sectors - 1000, root.GetFileList().Max(e => e.StartSector + e.SizeInSectors));
            Assert.True(root.Files.GetFileByName("media").Files.GetFileByName("intro.bik").StartSector > DVD5Sectors / 2);
        }

        [Fact]
        public void SingleLayerLayoutPacksAroundUnmoveableEntries()
        {
            // Each run: a's and b's ordering sectors, pad, last sector, and where b goes. Packing
            // from the start, the bucket fallback once b packed before a leaves a no room, and
            // stacking down from 20 sectors under the last sector.
            foreach (int[] run in new[] { new[] { 1, 2, 0, 300, 280 }, new[] { 2, 1, 0, 300, 280 }, new[] { 1, 2, 20, 322, 282 } })
            {
                // Root takes 264, a (5 sectors) takes 265 to 269 and meets fixedA at 270, which
                // ends at 280. In the first two runs b (20 sectors) fits in the 30 free sectors
                // before fixedB at 310. In the third run the last sector is 322: less 20 of pad is
                // 302, less b's 20 is 282.
                FileSystemEntry a = File("a", 5 * 2048), b = File("b", 20 * 2048);
                FileSystemEntry fixedA = File("fixedA", 10 * 2048), fixedB = File("fixedB", 5 * 2048);
                FileSystemEntry root = Folder("RootDir", a, b, fixedA, fixedB);
                a.StartSector = run[0];
                b.StartSector = run[1];
                fixedA.StartSector = 270;
                fixedB.StartSector = 310;
                fixedA.CopyMethod = fixedB.CopyMethod = OutputMethod.UnMoveable;
                // Subtracting the run's last sector from DVD5Sectors makes the video partition
                // start there.
                ISOPartitionDetails isop = new ISOPartitionDetails { VideoPartitionSize = DVD5Sectors - run[3] };
                Assert.True(new FSManipulator().OptimiseDVD5(root, true, false, false, false, run[2] > 0, run[2], false, isop));
                Assert.Equal(new[] { 264, 265, run[4], 270, 310 }, new[] { root, a, b, fixedA, fixedB }.Select(e => e.StartSector).ToArray());
            }
        }

        [Fact]
        public void SingleLayerTestOnlyChangesNoSector()
        {
            FileSystemEntry root = Tree();
            int sector = 500;
            foreach (FileSystemEntry e in root.GetFileList())
            {
                // Entries are laid end to end from sector 500; with the last flag set the call
                // still returns true but moves nothing.
                e.StartSector = sector;
                sector += e.SizeInSectors;
            }
            int[] before = root.GetFileList().Select(e => e.StartSector).ToArray();
            Assert.True(new FSManipulator().OptimiseDVD5(root, false, false, true, true, true, 0, true, new ISOPartitionDetails()));
            Assert.Equal(before, root.GetFileList().Select(e => e.StartSector).ToArray());
        }

        [Fact]
        public void SingleLayerLayoutOfATreeTooLargeFails()
        {
            // One file alone fills every DVD5Sectors sector, so the 10-byte file cannot fit. In
            // the second call only 1000 sectors remain, fewer than Tree's 2640.
            FileSystemEntry root = Folder("RootDir", File("huge.iso", (long)DVD5Sectors * 2048), File("small", 10));
            Assert.False(new FSManipulator().OptimiseDVD5(root, false, false, false, false, false, 0, false, new ISOPartitionDetails()));
            Assert.False(new FSManipulator().OptimiseDVD5(Tree(), true, false, true, false, false, 0, false,
                new ISOPartitionDetails { VideoPartitionSize = DVD5Sectors - 1000 }));
        }

        [Fact]
        public void DualLayerLayoutSplitsVideoFromGameDataAtTheLayerBreak()
        {
            FileSystemEntry root = Tree();
            FileSystemEntry outro = File("outro.sfd", 3000000);
            root.Files.GetFileByName("media").Files.Add(outro);
            // outro.sfd takes 1465 sectors, so intro.bik and outro.sfd together are the video that
            // must sit at or above the break.
            ISOPartitionDetails isop = new ISOPartitionDetails { LayerBreak = 1913760, GamePartitionSize = 3820880 };
            Assert.True(new FSManipulator().OptimiseDVD9(root, false, true, false, isop));
            AssertPlacedWithoutOverlap(root, 264);
            FileSystemEntry intro = root.Files.GetFileByName("media").Files.GetFileByName("intro.bik");
            // The lower of the two videos starts exactly at the break, and all other data is
            // packed to end exactly at it.
            Assert.Equal(1913760, Math.Min(intro.StartSector, outro.StartSector));
            FileSystemEntry xbe = root.Files.GetFileByName("default.xbe");
            Assert.True(xbe.StartSector + xbe.SizeInSectors <= 1913760);
            Assert.Equal(1913760, root.GetFileList().Where(e => e != intro && e != outro).Max(e => e.StartSector + e.SizeInSectors));
        }

        [Fact]
        public void DualLayerLayoutMovesEntriesAcrossTheLayerBreakWhenOneSideIsFull()
        {
            // Two 30-sector videos in the 50 sectors above the break: the lower one goes below it.
            FileSystemEntry v1 = File("v1.bik", 30 * 2048), v2 = File("v2.bik", 30 * 2048);
            // v1 and v2 take 30 sectors each, and only 50 lie between the break at 400 and 450, so
            // v2 starts at 400 and v1 ends at the break, at 370 to 399.
            FileSystemEntry root = Folder("RootDir", File("default.xbe", 10 * 2048), Folder("media", v1, v2));
            Assert.True(new FSManipulator().OptimiseDVD9(root, false, true, false, new ISOPartitionDetails { LayerBreak = 400, GamePartitionSize = 450 }));
            AssertPlacedWithoutOverlap(root, 264);
            Assert.Equal(new[] { 370, 400 }, new[] { v1.StartSector, v2.StartSector });

            // 150 sectors of game data in the 136 below the break: the top entries go above it.
            root = Folder("RootDir", File("default.xbe", 150 * 2048), Folder("media", File("v1.bik", 30 * 2048)));
            // 150 sectors of default.xbe against 400 - 264 = 136 below the break: data spills
            // above it yet still ends by 1000.
            Assert.True(new FSManipulator().OptimiseDVD9(root, false, true, false, new ISOPartitionDetails { LayerBreak = 400, GamePartitionSize = 1000 }));
            AssertPlacedWithoutOverlap(root, 264);
            Assert.True(root.GetFileList().Max(e => e.StartSector + e.SizeInSectors) <= 1000);

            // Tree's 2640 sectors cannot fit below 450.
            Assert.False(new FSManipulator().OptimiseDVD9(Tree(), false, true, false, new ISOPartitionDetails { LayerBreak = 400, GamePartitionSize = 450 }));
        }

        [Fact]
        public void DualLayerLayoutWithoutReorderingFitsFoldersIntoHoles()
        {
            FileSystemEntry root = Tree();
            int sector = 300;
            foreach (FileSystemEntry e in root.GetFileList().Where(e => !e.IsFolder))
            {
                // Files are fixed one sector apart from 300, so the layout has only the folders to
                // place, and they must go into gaps without overlapping.
                e.StartSector = sector;
                sector += e.SizeInSectors + 1;
            }
            ISOPartitionDetails isop = new ISOPartitionDetails { LayerBreak = 1913760, VideoPartitionSize = 1000 };
            Assert.True(new FSManipulator().OptimiseDVD9(root, false, false, true, isop));
            AssertPlacedWithoutOverlap(root, 264);
        }

        [Fact]
        public void InsertInHolesFitsUnplacedEntriesOrReportsNoHole()
        {
            FileSystemEntry big = File("big.bin", 2048L * 50);
            // -1 marks an entry with no position yet.
            big.StartSector = -1;
            FileSystemEntry placed = File("placed.bin", 2048L * 100);
            placed.StartSector = 264;
            ISOPartitionDetails isop = new ISOPartitionDetails { LayerBreak = 3000, VideoPartitionSize = 0 };
            Assert.True(new FSManipulator().InsertInFSHoles(new List<FileSystemEntry> { big, placed }, false, true, isop));
            // placed fills 264 to 363, so the first hole that fits 50 sectors starts at 364.
            Assert.Equal(364, big.StartSector);

            FileSystemEntry root = Folder("RootDir", File("a", 2048L * 4000));
            root.Files.GetFileByName("a").StartSector = 264;
            // a runs from 264 to 4263, past the break at 2000, leaving no hole for anything
            // unplaced.
            Exception e = Assert.Throws<SystemException>(() => new FSManipulator().OptimiseDVD9(root, false, false, true,
                new ISOPartitionDetails { LayerBreak = 2000 }));
            Assert.Equal("Not optimising filesystem, but no hole big enough to fit files in", e.Message);
        }

        [Fact]
        public void FindFileSystemHolesGivesTheGapsBetweenEntries()
        {
            FileSystemEntry a = File("a", 5 * 2048);
            a.StartSector = 100;
            FileSystemEntry b = File("b", 3 * 2048 - 10);
            b.StartSector = 110;
            // Input is unsorted. a covers 100 to 104, leaving the hole 105 to 109 (5 sectors). b
            // rounds up to 3 sectors, covering 110 to 112, and the hole 113 to 119 runs up to the
            // limit of 120 (7 sectors).
            List<FSManipulator.FSHole> holes = new FSManipulator().FindFileSystemHoles(new List<FileSystemEntry> { b, a }, 100, 120);
            Assert.Equal(new[] { 105, 113 }, holes.Select(h => h.StartSector).ToArray());
            Assert.Equal(new[] { 5, 7 }, holes.Select(h => h.SizeInSectors).ToArray());
        }

        [Fact]
        public void NormaliseMovesOverlappingEntries()
        {
            // a covers 300 to 302 and b starts at 301 inside it; linked shares a's data.
            FileSystemEntry root = Folder("RootDir", File("a", 3 * 2048), File("b", 2 * 2048), File("linked", 2 * 2048));
            root.StartSector = 264;
            root.Files.GetFileByName("a").StartSector = 300;
            root.Files.GetFileByName("b").StartSector = 301;
            root.Files.GetFileByName("linked").SetLinkedTo(root.Files.GetFileByName("a"));
            FSManipulator fsm = new FSManipulator();
            Assert.True(fsm.Normalise(root));
            // b moves to 303, just after a, and a keeps its place; a second Normalise finds
            // nothing to move and returns false.
            Assert.Equal(303, root.Files.GetFileByName("b").StartSector);
            Assert.Equal(300, root.Files.GetFileByName("a").StartSector);
            Assert.False(fsm.Normalise(root));
        }

        [Fact]
        public void DirectoryTableSizeFollowsTheDiscFormat()
        {
            // 14 + 9 = 23 bytes pads to 24; 14 + 3 = 17 pads to 20.
            Assert.Equal(44, Folder("f", File("ninechars", 1), File("abc", 1)).LogicalFileSize);
            // A folder with no entries has no table at all.
            Assert.Equal(0, Folder("empty").LogicalFileSize);
            // 100 entries of 24 bytes: 85 fill the first sector (2040 bytes), the rest start the second.
            FileSystemEntry many = Folder("many");
            // Each name file00000 to file00099 has 9 characters, so each entry takes 24 bytes.
            for (int i = 0; i < 100; i++)
            {
                many.Files.Add(File("file" + i.ToString("00000"), 1));
            }
            // The first sector is counted in full (2040 used + 8 spare) and the second only up to
            // its 15 entries.
            Assert.Equal(2048 + 15 * 24, many.LogicalFileSize);
            Assert.Equal(2, many.SizeInSectors);
        }

        [Fact]
        public void PathsAreGivenInTheListAndRemoteForms()
        {
            FileSystemEntry root = Tree();
            FileSystemEntry media = root.Files.GetFileByName("media");
            FileSystemEntry intro = media.Files.GetFileByName("intro.bik");
            // The list form starts at RootDir, uses backslashes and ends with a separator; the
            // remote form drops RootDir and uses slashes.
            Assert.Equal(@"RootDir\media\", intro.GetPathAsString());
            Assert.Equal("media/", intro.GetPathAsString(false));
            // A folder directly under the root, and the root itself, give an empty path.
            Assert.Equal("", media.GetPathAsString(false));
            Assert.Equal("", root.GetPathAsString());
            Assert.Equal("D", media.AttributeString);
            // The total counts files in subfolders as well as those directly in the root.
            Assert.Equal(5000000 + 300000 + 100000 + 4096, root.Files.LogicalSizeOfFilesInFolder);
        }

        [Fact]
        public void FileNamesSortByUpperCaseBytes()
        {
            List<string> names = new List<string> { "ABC", "a_b", "AB", "aZ" };
            // Upper-casing first puts AB before ABC as a prefix, and aZ before a_b because Z
            // (0x5A) comes before _ (0x5F).
            names.Sort(new FSFilenameComparer());
            Assert.Equal(new[] { "AB", "ABC", "aZ", "a_b" }, names.ToArray());
        }
    }
}
