/*
 * Finds files of equal content in a file tree and links each duplicate to a matching entry,
 * reporting progress through a shared CopyStatus and BackgroundWorker. Non-folder entries are
 * first grouped by logical size, since only files sharing a size can match. Groups of more than
 * two are hashed with MD5 and matched by hash, while pairs are either linked straight away when
 * their input files share a name or compared byte by byte. TotalSizeToWrite is set to the bytes to
 * be read, and TotalBytesWritten advances as each group is handled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Security.Cryptography;

namespace XBoxISO
{
    public class CrossLinkChecker
    {
        public void CrossLinkCheck(FileSystemEntry RootDir, CopyStatus cs, BackgroundWorker bw)
        {
            List<FileSystemEntry> FileList = RootDir.GetFileList();

            Dictionary<long, List<FileSystemEntry>> FileDictionary = new Dictionary<long, List<FileSystemEntry>>();

            cs.FileName = "Checking for crosslinked files";
            bw.ReportProgress(0, cs);

            // Only files that share a size with another are counted, and a group's first file is
            // added when the second arrives; three 100-byte files give 0, then 100 + 100, then 100
            // more, for 300.
            cs.TotalSizeToWrite = 0;
            //Find same size files
            foreach (FileSystemEntry fse in FileList)
            {
                if (!fse.IsFolder)
                {
                    if (FileDictionary.ContainsKey(fse.LogicalFileSize))
                    {
                            FileDictionary[fse.LogicalFileSize].Add(fse);
                            cs.TotalSizeToWrite += fse.LogicalFileSize;
                            if (FileDictionary[fse.LogicalFileSize].Count == 2)
                            {
                                cs.TotalSizeToWrite += fse.LogicalFileSize;
                            }
                    }
                    else
                    {
                        // A size seen once keeps a one-entry list, which matches none of the later
                        // branches and so is never read.
                        FileDictionary.Add(fse.LogicalFileSize, new List<FileSystemEntry>(1));
                        FileDictionary[fse.LogicalFileSize].Add(fse);
                    }
                }
            }
            foreach (List<FileSystemEntry> fientry in FileDictionary.Values)
            {
                // With more than two candidates each file is hashed once, so no file is read more
                // than once, unlike comparing every pair.
                if (fientry.Count > 2)
                {
                    Dictionary<string, FileSystemEntry> CheckSumDictionary = new Dictionary<string, FileSystemEntry>();
                    // The size shown is whole kilobytes by integer division, so three 150000-byte
                    // files read "3 x 146Kbyte files."
                    cs.FileName = "Comparing " + fientry.Count + " x " + fientry[0].LogicalFileSize / 1024 + "Kbyte files.";
                    foreach(FileSystemEntry fse in fientry)
                    {
                        cs.BytesThisFile = 0;
                        // Every entry in the group has the same size, so the first one's size
                        // serves for each file.
                        cs.SizeThisFile = fientry[0].LogicalFileSize;
                            MD5 md5 = new MD5CryptoServiceProvider();
                            md5.Initialize();

                            Stream tmpStream = fse.GetStream();
                            int bytesread = 0;
                            byte[] Buffer = new byte[65536];
                            do
                            {
                                bytesread = tmpStream.Read(Buffer, 0, 65536);
                                md5.TransformBlock(Buffer, 0, 65536, Buffer, 0);
                                cs.TotalBytesWritten += bytesread;
                                cs.BytesThisFile += bytesread;
                                bw.ReportProgress(0, cs);
                            }
                            while (bytesread == 65536);
                            md5.TransformFinalBlock(Buffer, 0, 0);
                            byte[] HashResult = md5.Hash;
                            md5.Clear();
                            string StringHash = BitConverter.ToString(HashResult);
                            // The first file seen with a hash becomes the target, and every later
                            // file with the same hash is linked to that one entry.
                            if (CheckSumDictionary.ContainsKey(StringHash))
                            {
                                fse.SetLinkedTo(CheckSumDictionary[StringHash]);
                            }
                            else
                            {
                                CheckSumDictionary.Add(StringHash, fse);
                            }

                            // The stream is closed once its hash is taken, so only one file in the
                            // group is open at a time.
                            tmpStream.Close();
                    }
                }
                else if(fientry.Count == 2 && fientry[0].GetInfile().GetFileName() == fientry[1].GetInfile().GetFileName())
                {
                    // Two entries whose input files report the same name are treated as one file
                    // and linked without reading either.
                    fientry[0].SetLinkedTo(fientry[1]);
                    // Neither file is read, but both were counted in the total.
                    cs.TotalBytesWritten += 2 * fientry[0].LogicalFileSize;
                }
                else if(fientry.Count == 2)
                {
                    cs.FileName = "Comparing " + fientry[0].FileName + " to " + fientry[1].FileName;
                    cs.SizeThisFile = fientry[0].LogicalFileSize;
                    cs.BytesThisFile = 0;
                    bw.ReportProgress(0, cs);
                    // Both streams are read in step from their start, one 64 KB block at a time,
                    // so the comparison stops early at the first differing block.
                    Stream tmpstrm1 = fientry[0].GetStream();
                    Stream tmpstrm2 = fientry[1].GetStream();
                    int bytesread  = 0;
                    byte[] strmbuff1 = new byte[65536];
                    byte[] strmbuff2 = new byte[65536];
                    bool Identical = true;
                    do
                    {
                        bytesread = tmpstrm1.Read(strmbuff1, 0, 65536);
                        // The second stream is asked for exactly as many bytes as the first one
                        // returned; if it gives fewer, the files are not taken as identical.
                        if (tmpstrm2.Read(strmbuff2, 0, bytesread) != bytesread)
                        {
                            Identical = false;
                        }
                        for (int i = 0; i < bytesread; i++)
                        {
                            // Only the bytes actually read are compared, so stale data beyond them
                            // in either buffer is ignored.
                            if (strmbuff1[i] != strmbuff2[i])
                            {
                                Identical = false;
                                break;
                            }
                        }
                        if (!Identical)
                        {
                            break; //No point in carrying on.
                        }
                        // Both files were read, and both count towards the total.
                        cs.TotalBytesWritten += 2 * bytesread;
                        cs.BytesThisFile += bytesread;
                        bw.ReportProgress(0, cs);

                    }
                    while (bytesread == 65536);

                    // Here the first entry is linked to the second, while the hashing branch links
                    // later files to the first one seen.
                    if (Identical)
                    {
                        fientry[0].SetLinkedTo(fientry[1]);
                    }
                    else
                    {
                        // The remaining bytes of both files are still added, so the total advances
                        // by both file sizes. With 200000-byte files that stop after 131072 bytes,
                        // 2 x 68928 is added.
                        cs.TotalBytesWritten += 2 * (cs.SizeThisFile - cs.BytesThisFile);
                    }
                    tmpstrm1.Close();
                    tmpstrm2.Close();
                }
            }
        }
    }
}
