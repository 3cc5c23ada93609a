using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;
using XBoxISO;

namespace Example
{
    /// <summary>
    /// Shows an FTP server's files in a FileSystemListBox and saves what the control extracts.
    /// Usage: Example.exe ADDRESS PORT USER PASSWORD PASSIVE(true|false)
    /// </summary>
    public class ExampleForm : Form
    {
        public readonly FileSystemListBox ListBox = new FileSystemListBox();

        public ExampleForm(FileSystemSource source, FileSystemEntry root)
        {
            Text = source.ToString();
            Width = 640;
            Height = 480;
            ListBox.Dock = DockStyle.Fill;
            Controls.Add(ListBox);
            ListBox.Init(source, root);
            ListBox.extractfiles += SaveFiles;
        }

        /// <summary>
        /// The host's part of extracting: writes each chosen entry, a folder with all it holds,
        /// into FilePath (under FileName for a single file), then opens it where asked.
        /// </summary>
        public static void SaveFiles(SaveFileArgs sfa)
        {
            foreach (FileSystemEntry fse in sfa.fse)
            {
                string target = Path.Combine(sfa.FilePath, sfa.FileName ?? fse.SourceFileName);
                Save(fse, target);
                if (sfa.OpenOnCompleted)
                {
                    Process.Start(target);
                }
            }
        }

        static void Save(FileSystemEntry fse, string target)
        {
            if (fse.IsFolder)
            {
                Directory.CreateDirectory(target);
                foreach (FileSystemEntry child in fse.Files)
                {
                    Save(child, Path.Combine(target, child.SourceFileName));
                }
                return;
            }
            using (FileStream output = File.Create(target))
            {
                // An empty file is not fetched: there is nothing to read.
                if (fse.SourceFileLength == 0)
                {
                    return;
                }
                Stream input = fse.GetStream();
                byte[] buffer = new byte[65536];
                for (long left = fse.SourceFileLength; left > 0; )
                {
                    int read = input.Read(buffer, 0, buffer.Length);
                    output.Write(buffer, 0, read);
                    left -= read;
                }
            }
        }

        [STAThread]
        static void Main(string[] args)
        {
            FTPFileSource source = new FTPFileSource(args[0], int.Parse(args[1]), args[2], args[3], bool.Parse(args[4]));
            Application.Run(new ExampleForm(source, source.GetFileSystemFromCurrentFolder()));
        }
    }
}
