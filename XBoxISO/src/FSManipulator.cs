/*
 * Assigns disc sectors to file-system entries, in 2048-byte sectors throughout. OptimiseDVD5 and
 * OptimiseDVD9 are the entry points. They can first lay the tree out folder by folder, and then
 * try the packers ShrinkToEnd, ShrinkToStart and ShrinkInBuckets in turn until one fits. Entries
 * whose CopyMethod is Special or UnMoveable act as fixed blocks that these packers route around.
 * InsertInFSHoles instead fits only entries that have negative sectors into the gaps between the
 * rest. Every packer sorts the list it is given in place, so the caller's list order changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace XBoxISO
{
    public class FSManipulator
    {
        /// <summary>
        /// Sorts the list, then gives folders consecutive sectors counting up from minus the list
        /// length. For 5 entries with 2 folders, the folders get -5 and -4. Since folders never
        /// outnumber entries, every value stays negative, and InsertInFSHoles treats negative
        /// sectors as entries still to be placed.
        /// </summary>
        private void MoveFoldersToISOStart(List<FileSystemEntry> fselist)
        {
            fselist.Sort(new FSOutSectorComparer());
            int sec = (fselist.Count * -1); //should help support games with huge amounts of files...
            foreach (FileSystemEntry fs in fselist)
            {
                if (fs.IsFolder)
                {
                    fs.StartSector = sec;
                    sec++;
                }
            }
        }

        /// <summary>
        /// Assigns folders the same negative sectors as the one-argument overload.
        /// </summary>
        private void MoveFoldersToISOStart(List<FileSystemEntry> fselist,int StartSector)
        {
            fselist.Sort(new FSOutSectorComparer());
            int sec = (fselist.Count * -1); //should help support games with huge amounts of files...
            foreach (FileSystemEntry fs in fselist)
            {
                if (fs.IsFolder)
                {
                    fs.StartSector = sec;
                    sec++;
                }
            }
        }

        /// <summary>
        /// A free run of sectors. Placers use it up from the front by raising StartSector and
        /// lowering SizeInSectors by the same amount.
        /// </summary>
        public class FSHole
        {
            public int SizeInSectors;
            public int StartSector;

            public FSHole(int SizeInSectors, int StartSector)
            {
                this.StartSector = StartSector;
                this.SizeInSectors = SizeInSectors;
            }
        }

        /// <summary>
        /// Packs a folder depth-first. Its directory table goes at StartSector, and each child
        /// follows directly, with subfolders recursing so that a folder's contents sit after its
        /// table. The method returns the next free sector. For example, starting at 0 with a
        /// 3000-byte table (2 sectors) and a 5000-byte file child, the file goes to sector 2 and
        /// the method returns 5.
        /// </summary>
        private int ShrinkByFolder(FileSystemEntry fsentry, int StartSector)
        {
            fsentry.StartSector = StartSector;
            long size = roundup2048(fsentry.Files.LogicalDirTableSize);
            size /= 2048;
            StartSector += (int)size;
            foreach (FileSystemEntry fs in fsentry.Files)
            {

                // Crosslink, Special and UnMoveable children keep their sectors and take up no
                // space here.
                if (fs.CopyMethod != OutputMethod.Crosslink && fs.CopyMethod != OutputMethod.Special && fs.CopyMethod != OutputMethod.UnMoveable)
                {
                    fs.StartSector = StartSector;
                    size = 0;
                    if (fs.IsFolder)
                    {
                        // A subfolder with an empty directory table is set to sector 0 and takes
                        // up no space.
                        if (fs.Files.LogicalDirTableSize == 0)
                        {
                            fs.StartSector = 0;
                        }
                        else
                        {
                            // The recursion places the subfolder at this same sector and returns
                            // the sector after its whole subtree.
                            StartSector = ShrinkByFolder(fs, StartSector);
                        }
                    }
                    else
                    {
                        size = roundup2048(fs.LogicalFileSize);
                        size /= 2048;
                        StartSector += (int)size;
                    }      
                }
            }

            return (StartSector); 
        }

        /// <summary>
        /// Walks the entries in sort order and pushes any entry that overlaps its predecessor to
        /// just past that predecessor's end. It returns true if anything moved. Because the pushed
        /// entry becomes the next predecessor, pushes cascade: with a predecessor at 300 of 5000
        /// bytes (3 sectors), an entry at 301 moves to 303, and the entry after it is then tested
        /// against 303.
        /// </summary>
        public bool Normalise(FileSystemEntry fsentry)
        {
            List<FileSystemEntry> fselist = fsentry.GetFileList();
            
            fselist.Sort(new FSOutSectorComparer());

            // A placeholder folder entry at sector 263 serves as the predecessor of the first
            // entry.
            FileSystemEntry previous = new FileSystemEntry(new FSFolder("bob"));
            previous.StartSector = 263;
            bool modded = false;
            foreach (FileSystemEntry entry in fselist)
            {
                if (entry.CopyMethod != OutputMethod.Crosslink)
                {
                    long mysize;
                    if (previous.IsFolder)
                    {
                        mysize = previous.Files.LogicalDirTableSize;
                    }
                    else
                    {
                        mysize = previous.LogicalFileSize;
                    }

                    if (mysize % 2048 != 0)
                    {
                        mysize += (2048 - (mysize % 2048));
                    }
                    mysize /= 2048;
                    // A zero-size predecessor never pushes anything, and entries are only ever
                    // moved later, never earlier.
                    if (mysize + previous.StartSector > entry.StartSector && mysize != 0)
                    {
                        entry.StartSector = (int)(mysize + previous.StartSector);
                        modded = true;
                    }
                    // Crosslink entries are neither checked nor used as a predecessor.
                    previous = entry;
                }
            }
            return modded;
        }

        /// <summary>
        /// Rounds up to the next multiple of 2048: 5000 becomes 6144, while 4096 and 0 stay
        /// unchanged.
        /// </summary>
        public static long roundup2048(long size)
        {
            if (size % 2048 != 0)
            {
                size += (2048 - (size % 2048));
            }
            return size;
        }

        public static int roundup2048(int size)
        {
            if (size % 2048 != 0)
            {
                size += (2048 - (size % 2048));
            }
            return size;
        }

        /// <summary>
        /// Packs movable entries upward from FSStartSector in sort order. position points at the
        /// next fixed block and only moves forward, so each fixed block is stepped over once. For
        /// example, with FSStartSector 264 and a 4-sector block at 270, a 10-sector entry would
        /// cross the block, so it is placed at 274 and the next entry starts at 284. The method
        /// returns false as soon as an entry would end past LastSector. In TestMode it moves the
        /// cursor as usual but writes no sectors.
        /// </summary>
        private bool ShrinkToStart(List<FileSystemEntry> fselist, int LastSector, int FSStartSector, bool TestMode)
        {
            List<FileSystemEntry> fsspecial = new List<FileSystemEntry>();
            fselist.Sort(new FSOutSectorComparer());
            foreach (FileSystemEntry fsentry in fselist)
            {
                if (fsentry.CopyMethod == OutputMethod.Special || fsentry.CopyMethod == OutputMethod.UnMoveable)
                {
                    fsspecial.Add(fsentry);
                }
            }

            int position = 0;
            foreach (FileSystemEntry fsentry in fselist)
            {
                if (fsentry.CopyMethod != OutputMethod.Special && fsentry.CopyMethod != OutputMethod.UnMoveable)
                {
                    int size;

                    if(fsentry.IsFolder)
                    {
                        size = (int)roundup2048(fsentry.Files.LogicalDirTableSize) / 2048;
                    }
                    else
                    {
                        size = (int)(roundup2048(fsentry.LogicalFileSize) / 2048);
                    }

                    
                    
                    while (true)
                    {
                        int endsector;
                        int startsector;
                        if (position == fsspecial.Count)
                        {
                            endsector = LastSector;
                        }
                        else
                        {
                            long mysize = roundup2048(fsspecial[position].LogicalFileSize);
                            mysize /= 2048;
                            
                            startsector = fsspecial[position].StartSector;
                            endsector = startsector + (int)mysize;
                        }

                        // This bound is checked before the fit test, and again after every jump
                        // past a fixed block.
                        if (FSStartSector + size > LastSector)
                        {
                            return false;
                        }

                        // An entry is placed when it ends at or before the next fixed block's
                        // start, or anywhere once no fixed blocks are left; otherwise packing
                        // resumes after that block's end and the test repeats.
                        if (position == fsspecial.Count || FSStartSector + size <= fsspecial[position].StartSector)
                        {
                            if (!TestMode)
                            {
                                fsentry.StartSector = FSStartSector;
                            }
                            FSStartSector += size;
                            break;
                        }
                        else
                        {
                            // Max stops the cursor from moving back when a fixed block ends below
                            // it.
                            FSStartSector = Math.Max(FSStartSector, endsector);
                            position++;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Mirrors ShrinkToStart from the top down. Each movable entry is placed to end at
        /// LastSector, and LastSector then drops by its size. When an entry would cross the current
        /// fixed block, LastSector drops to that block's start and the next lower block becomes the
        /// limit. The method returns false when an entry would start below FSStartSector. In
        /// TestMode no sectors are written.
        /// </summary>
        private bool ShrinkToEnd(List<FileSystemEntry> fselist, int LastSector, int FSStartSector, bool TestMode)
        {
            List<FileSystemEntry> fsspecial = new List<FileSystemEntry>();
            fselist.Sort(new FSOutSectorComparer());
            foreach (FileSystemEntry fsentry in fselist)
            {
                if (fsentry.CopyMethod == OutputMethod.Special || fsentry.CopyMethod == OutputMethod.UnMoveable)
                {
                    fsspecial.Add(fsentry);
                }
            }

            // Both lists are reversed so that entries and fixed blocks are taken from the highest
            // sector down. fselist is left in this reversed order for the caller.
            fsspecial.Reverse();
            fselist.Reverse();

            int position = 0;
            foreach (FileSystemEntry fsentry in fselist)
            {
                // Special and UnMoveable entries are the fixed blocks and keep their sectors.
                if (fsentry.CopyMethod != OutputMethod.Special && fsentry.CopyMethod != OutputMethod.UnMoveable)
                {
                    int size;

                    if (fsentry.IsFolder)
                    {
                        size = (int)roundup2048(fsentry.Files.LogicalDirTableSize) / 2048;
                    }
                    else
                    {
                        size = (int)(roundup2048(fsentry.LogicalFileSize) / 2048);
                    }

                    while (true)
                    {
                        int endsector;
                        int startsector;
                        if (position == fsspecial.Count)
                        {
                            endsector = FSStartSector;
                        }
                        else
                        {
                            int roundedsize = (int)(roundup2048(fsspecial[position].LogicalFileSize) / 2048);
                            startsector = fsspecial[position].StartSector;
                            endsector = startsector + roundedsize;
                            
                        }

                        
                        // An entry that would start below FSStartSector fails the whole pass, even
                        // if earlier entries have already been written.
                        if (LastSector - size < FSStartSector)
                        {
                            return false;
                        }

                        // The entry must start at or above the current fixed block's end; with no
                        // blocks left the limit is FSStartSector. With LastSector 1000, size 10
                        // and a block ending at 900, the entry goes to 990.
                        if (LastSector - size >= endsector)
                        {
                            if (!TestMode)
                            {
                                fsentry.StartSector = LastSector - size;
                            }
                            LastSector -= size;
                            // This is logged for every placement, including in TestMode.
                            System.Diagnostics.Trace.WriteLine("Moving file " + fsentry.FileName + " of size: " + fsentry.SizeInSectors.ToString() + " to " + LastSector.ToString());
                            break;
                        }
                        else
                        {
                            // Min stops LastSector from rising when the block starts above the
                            // current ceiling.
                            LastSector = Math.Min(LastSector, fsspecial[position].StartSector);
                            position++;
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Sorts with FSFileOptimiseComparer and gives each movable entry its index in that order
        /// as StartSector. Fixed entries keep their sectors but still use up an index. The values
        /// are ranks, not real positions: the packers that OptimiseDVD5 runs afterwards re-sort the
        /// list and assign real sectors.
        /// </summary>
        private void FileOrderOptimise(List<FileSystemEntry> FileList)
        {
            int i = 0;
            FileList.Sort(new FSFileOptimiseComparer());
            foreach (FileSystemEntry e in FileList)
            {
                if (e.CopyMethod != OutputMethod.Special && e.CopyMethod != OutputMethod.UnMoveable)
                {
                    e.StartSector = i;
                }
                i++;
            } 
            
        }

        /// <summary>
        /// Collects the tree's entries and finds the holes among them.
        /// </summary>
        public List<FSHole>FindFileSystemHoles(FileSystemEntry Rootfolder, int StartSector, int EndSector)
        {
            List<FileSystemEntry> fselist = Rootfolder.GetFileList();
            return FindFileSystemHoles(fselist, StartSector, EndSector);
        }

        /// <summary>
        /// Returns the gaps between entries, in sorted order, from StartSector to EndSector. Each
        /// entry moves the cursor on to its own end, never back. Starting at 100 with entries at
        /// 100 (5 sectors) and 110 (3), ending at 120, the holes are 105 (5) and 113 (7).
        /// </summary>
        public List<FSHole> FindFileSystemHoles(List<FileSystemEntry> fselist, int StartSector, int EndSector)
        {
            List<FSHole> holes = new List<FSHole>();
            
            
            fselist.Sort(new FSOutSectorComparer());

            foreach (FileSystemEntry sortedfs in fselist)
            {
                if (sortedfs.StartSector > StartSector)
                {
                    FSHole h = new FSHole(sortedfs.StartSector - StartSector, StartSector);
                    holes.Add(h);
                }
                // Max keeps the cursor from moving back when one entry lies inside or overlaps
                // another.
                StartSector = Math.Max(StartSector, sortedfs.StartSector + sortedfs.SizeInSectors);

                
            }
            // A final hole runs from the cursor to EndSector unless the two are equal.
            if (StartSector != EndSector)
            {
                FSHole end = new FSHole(EndSector - StartSector, StartSector);
                holes.Add(end);
            }
            return holes;
        }

        /// <summary>
        /// Splits StartSector to LastSector into buckets around the Special and UnMoveable entries.
        /// Each movable entry, in size-comparer order, goes into the first bucket big enough, which
        /// shrinks from the front. Returns false when an entry fits nowhere; TestMode only checks.
        /// </summary>
        private bool ShrinkInBuckets(List<FileSystemEntry> fselist,int StartSector,int LastSector,bool TestMode)
        {
            List<FileSystemEntry> fsspecial = new List<FileSystemEntry>();
            foreach(FileSystemEntry fsentry in fselist)
            {
                if (fsentry.CopyMethod == OutputMethod.Special || fsentry.CopyMethod == OutputMethod.UnMoveable)
                {
                    fsspecial.Add(fsentry);
                }
            }

            fsspecial.Sort(new FSOutSectorComparer());
            List<FSHole> fshole = new List<FSHole>();

            int previousStart = StartSector;
            foreach (FileSystemEntry fsentry in fsspecial)
            {
                // Each fixed block closes a bucket that runs from the previous block's end up to
                // this block's start.
                FSHole h = new FSHole(fsentry.StartSector - previousStart, previousStart);
                fshole.Add(h);
                previousStart = fsentry.StartSector + fsentry.SizeInSectors;
            }
            
            // The last bucket runs from the end of the highest fixed block up to LastSector.
            FSHole last = new FSHole(LastSector - previousStart, previousStart);
            fshole.Add(last);

            fselist.Sort(new FSSizeSectorComparer());
            foreach (FileSystemEntry fsentry in fselist)
            {
                if (fsentry.CopyMethod == OutputMethod.Special || fsentry.CopyMethod == OutputMethod.UnMoveable)
                {
                    continue;
                }
                bool Done = false;
                for (int i = 0; i < fshole.Count; i++)
                {
                    if (fshole[i].SizeInSectors >= fsentry.SizeInSectors)
                    {
                        if (!TestMode)
                        {
                            fsentry.StartSector = fshole[i].StartSector;
                        }
                        // Each placement uses up the bucket from the front, so later entries in
                        // the same bucket are packed directly behind it.
                        fshole[i].SizeInSectors -= fsentry.SizeInSectors;
                        fshole[i].StartSector += fsentry.SizeInSectors;
                        Done = true;
                        break;
                    }
                }
                if (!Done)
                {
                    return false;
                }
            }

            return true;
        }
        /// <summary>
        /// Splits the entries by name: any name containing .BIK, .SFD or .WMV, ignoring case, goes
        /// to the local Special list and the rest go to Normal. Normal is packed downward to end at
        /// LayerBreak, no lower than StartSector, and Special is packed upward from LayerBreak to
        /// EndSector. If one side overflows, entries are shifted across the layer break one at a
        /// time until both fit. If neither side fits, bucket packing over the whole list is used.
        /// </summary>
        private bool OptimiseDVD9fileOrder(List<FileSystemEntry> fselist, int LayerBreak, int StartSector, int  EndSector)
        {
            List<FileSystemEntry> Normal = new List<FileSystemEntry>();
            List<FileSystemEntry> Special = new List<FileSystemEntry>();

            foreach (FileSystemEntry fs in fselist)
            {
                string Upper = fs.FileName.ToUpper();
                // Contains matches anywhere in the name, so a name such as A.BIK.TXT also counts.
                foreach (string s in new string[]{".BIK",".SFD",".WMV"})
                {
                    if(Upper.Contains(s))
                    {
                        Special.Add(fs);
                        break;
                    }
                }
                if (!Special.Contains(fs))
                    Normal.Add(fs);
            }

            Normal.Sort(new FSOutSectorComparer());
            Special.Sort(new FSOutSectorComparer());
            
            {
                if (ShrinkToEnd(Normal, LayerBreak, StartSector, false))
                {
                    if (ShrinkToStart(Special, EndSector, LayerBreak, false))
                    {
                        return true;
                    }
                    else
                    {
                        // Special overflows above the layer break. Each round repacks Normal
                        // first, and the method gives up once Normal can take no more.
                        do
                        {
                            if (!ShrinkToEnd(Normal, LayerBreak, StartSector, false))
                            {
                                return false;
                            }
                            // Special[0] is the lowest entry from the last sort, the one nearest
                            // the layer break. Parked at EndSector it sorts to the top of Normal,
                            // and it moves to Normal until Special fits.
                            Special[0].StartSector = EndSector;
                            Normal.Add(Special[0]);
                            Special.RemoveAt(0);
                        } while (!ShrinkToStart(Special, EndSector, LayerBreak, false));
                        // The final repack places the entries that were moved into Normal below
                        // the layer break.
                        return ShrinkToEnd(Normal, LayerBreak, StartSector, false);
                    }
                }
                else
                {
                    // Normal did not fit below the layer break, so entries move the other way, to
                    // above it.
                    if (ShrinkToStart(Special, EndSector, LayerBreak,false))
                    {
                        do
                        {
                            if (!ShrinkToStart(Special, EndSector, LayerBreak, false))
                            {
                                return false;
                            }
                            // After ShrinkToEnd, Normal is in descending order, so Normal[0] is
                            // the entry nearest the layer break. It is parked at EndSector and
                            // moved to Special until Normal fits.
                            Normal[0].StartSector = EndSector;
                            Special.Add(Normal[0]);
                            Normal.RemoveAt(0);
                        } while (!ShrinkToEnd(Normal, LayerBreak, StartSector, false));
                        return ShrinkToStart(Special, EndSector, LayerBreak, false);
                    }
                    else
                    {
                        // Neither side fits on its own, so every movable entry goes into the gaps
                        // between fixed blocks from StartSector to EndSector.
                        return ShrinkInBuckets(fselist, StartSector, EndSector,false);
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Places every entry with a negative StartSector into a free gap among the entries of
        /// FileList. Gaps are searched from StartAfter, which is 1824 for a 360 image and 264
        /// otherwise.
        /// </summary>
        public bool InsertInFSHoles(List<FileSystemEntry> FileList, bool Is360Iso, bool IsDVD9, ISOPartitionDetails isop)
        {

            List<FileSystemEntry> Normal = new List<FileSystemEntry>();
            List<FileSystemEntry> Special = new List<FileSystemEntry>();
            int StartAfter = 0;
            int EndBefore = 0;

            foreach (FileSystemEntry fs in FileList)
            {
                if (fs.StartSector < 0)
                {
                    Special.Add(fs);
                }
                else
                {
                    Normal.Add(fs);
                }
            }

            List<FSHole> FSHoleList = new List<FSHole>();

            if (Is360Iso)
            {
                StartAfter = 1824;
            }
            else
            {
                StartAfter = 264; //264 is right!!!
            }

            if (IsDVD9)
            {
                // EndBefore is the layer break minus the video partition size.
                EndBefore = (int)(isop.LayerBreak - isop.VideoPartitionSize);
            }

            if (IsDVD9)
            {
                // A Special marker entry at EndBefore is added to FileList, where it stays after
                // the call. Hole search then runs up to twice EndBefore.
                FileSystemEntry LayerBreakFix = new FileSystemEntry(new FSFolder("layer"));
                LayerBreakFix.StartSector = EndBefore;
                LayerBreakFix.CopyMethod = OutputMethod.Special;
                FileList.Add(LayerBreakFix);

                FSHoleList = FindFileSystemHoles(FileList, StartAfter, EndBefore * 2);
            }
            else
            {
                FSHoleList = FindFileSystemHoles(FileList, StartAfter, EndBefore);
            }

            // After sorting with the size comparer, each entry takes the first hole, in hole
            // order, that is large enough, and uses it up from the front. If an entry fits nowhere
            // the method returns false, and entries placed before it keep their new sectors.
            Special.Sort(new FSSizeSectorComparer());

            foreach (FileSystemEntry fs in Special)
            {
                bool FoundHole = false;
                foreach (FSHole h in FSHoleList)
                {
                    if (h.SizeInSectors >= fs.SizeInSectors)
                    {
                        fs.StartSector = h.StartSector;
                        h.SizeInSectors -= fs.SizeInSectors;
                        h.StartSector += fs.SizeInSectors;
                        FoundHole = true;
                        break;
                    }
                }
                if (!FoundHole)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// With OptimiseFileOrder off, only unplaced entries are fitted into existing gaps, and
        /// failure throws. Otherwise the tree is packed by folder from sector 0, then split around
        /// the layer break, returning false when that layout does not fit.
        /// </summary>
        public bool OptimiseDVD9(FileSystemEntry RootFolder, bool Is360Iso, bool OptimiseFileOrder, bool FoldersFirst, ISOPartitionDetails isop)
        {
            List<FileSystemEntry> fslist = RootFolder.GetFileList();

            // Folders get negative sectors, which marks them for InsertInFSHoles on the
            // non-optimising path.
            if (FoldersFirst)
            {
                MoveFoldersToISOStart(fslist);
            }


            if (!OptimiseFileOrder)
            {
                if (!InsertInFSHoles(fslist, Is360Iso, true, isop))
                {
                    throw new System.SystemException("Not optimising filesystem, but no hole big enough to fit files in");
                }
            }
            else
            {
                // The returned sector is discarded; only the by-folder layout that the packers
                // start from matters here.
                ShrinkByFolder(RootFolder, 0); 

                int IntermediateStartSector = 0;
                int StartAfter = 0;
                int EndBefore = 0;

                if (Is360Iso)
                {
                    StartAfter = 1824;
                }
                else
                {
                    StartAfter = 264;
                }

                // The layer break is the split point, and the game partition size is the upper
                // bound.
                IntermediateStartSector = (int)isop.LayerBreak;
                EndBefore = (int)(isop.GamePartitionSize);

                //允许直接修改sector
                return OptimiseDVD9fileOrder(fslist, IntermediateStartSector, StartAfter, EndBefore);
            }
            return true;
        }

        /// <summary>
        /// Unless TestOnly, first optionally packs the tree by folder and reorders it by
        /// FSFileOptimiseComparer, then optionally gives folders negative sectors. It then tries
        /// the packers in turn, up to a ceiling of 2294912, lowered by the video partition size
        /// when WriteVideo is set. A failed packer can leave some sectors already changed, and the
        /// next packer reassigns movable entries as it goes. TestOnly only checks that the entries
        /// fit, though the list is still re-sorted.
        /// </summary>
        public bool OptimiseDVD5(FileSystemEntry RootFolder, bool WriteVideo, bool Is360Iso, bool OptimiseFileOrder, bool FoldersFirst, bool Pad,int PadSectors, bool TestOnly, ISOPartitionDetails isop)
        {
            List<FileSystemEntry> fslist = RootFolder.GetFileList();

            int StartAfter;
            
            if (Is360Iso)
            {
                StartAfter = 1824;
            }
            else
            {
                StartAfter = 264; //264 is right!!!
            }

            if (!TestOnly)
            {
                if (OptimiseFileOrder)
                {
                    ShrinkByFolder(RootFolder, 0); 
                    FileOrderOptimise(fslist);
                }
                if (FoldersFirst)
                {
                    MoveFoldersToISOStart(fslist);
                }
            }

            int BiggestLSN = 2294912;
            if (WriteVideo)
            {
                BiggestLSN -= (int)isop.VideoPartitionSize;
            }
            // With Pad, the two ceiling-bound attempts stop PadSectors short of the ceiling. For
            // example, with no video and 100 pad sectors, ShrinkToEnd fills down from 2294812,
            // while ShrinkToStart may still use the full ceiling.
            if (Pad)
            {
                if (!ShrinkToEnd(fslist, BiggestLSN - PadSectors, StartAfter, TestOnly))
                {
                    if (!ShrinkToStart(fslist, BiggestLSN, StartAfter, TestOnly))
                    {
                        if (!ShrinkInBuckets(fslist, StartAfter, BiggestLSN - PadSectors, TestOnly))
                        {
                            return false;
                        }
                    }
                }
            }
            else
            {
                if (!ShrinkToStart(fslist, BiggestLSN, StartAfter, TestOnly))
                {
                    if (!ShrinkInBuckets(fslist, StartAfter, BiggestLSN, TestOnly))
                    {
                        return false;
                    }
                }
            }
            return true;
        }
        
        
    }
}
