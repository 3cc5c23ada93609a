/*
 * Test fixture that fills a fresh temporary folder with five files of seeded random bytes, starts
 * python3 serving that folder on the loopback address, and polls the port until it accepts
 * connections. The subclasses choose the script and the variable that can fix the port. Tests call
 * Connect for a logged-in passive-mode FTPConnection, Write to add files, and Read to compare what
 * the server holds. Dispose kills the process and deletes the folder. TestData supplies the
 * reproducible file contents and a read loop shaped like the project's callers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using StreamingFTP;

namespace Tests
{
    /// <summary>
    /// Starts an FTP server on 127.0.0.1 over a folder it fills, and stops it. The port comes from
    /// the environment variable the subclass names, or is a free one.
    /// </summary>
    public abstract class FtpServer : IDisposable
    {
        public const string User = "xbox";
        public const string Password = "xbox";
        /// <summary>
        /// A new GUID per fixture keeps concurrently running server folders apart.
        /// </summary>
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "ftptest-" + Guid.NewGuid().ToString("N"));
        public readonly int Port;
        readonly Process process;

        protected FtpServer(string portSetting, string script)
        {
            Directory.CreateDirectory(Folder);
            // Every file has its own seed, so no two files match. game.bin is larger than one
            // 65536-byte read buffer, empty.txt has no bytes, and games/games repeats a folder
            // name one level down.
            Write("default.xbe", 3000, 1);
            Write("games/game.bin", 70000, 2);
            Write("games/games/inner.txt", 500, 3);
            Write("media/intro.bik", 5000, 4);
            Write("media/empty.txt", 0, 5);

            string setting = Environment.GetEnvironmentVariable(portSetting);
            // A setting that is not a number makes int.Parse throw, and the fixture fails before
            // any process starts.
            Port = string.IsNullOrEmpty(setting) ? FreePort() : int.Parse(setting);
            // Both scripts receive the same arguments: address, port, user, password, folder and
            // -w.
            process = Process.Start(new ProcessStartInfo("/usr/bin/python3",
                script + " -i 127.0.0.1 -p " + Port + " -u " + User + " -P " + Password + " -d " + Folder + " -w")
            {
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory
            });
            // Reading stdout and stderr asynchronously keeps the pipes from filling and stalling
            // the server.
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            // Up to 100 attempts 100 ms apart, about ten seconds, before giving up.
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    using (TcpClient probe = new TcpClient("127.0.0.1", Port))
                    {
                        // A connection that succeeds means the server is listening; the probe is
                        // closed on leaving the using block.
                        return;
                    }
                }
                catch (SocketException)
                {
                    Thread.Sleep(100);
                }
            }
            throw new Exception("FTP server did not start on port " + Port);
        }

        static int FreePort()
        {
            // Binding to port 0 makes the system choose a free port, which is read back and
            // released.
            TcpListener l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        public void Write(string name, int length, int seed)
        {
            string path = Path.Combine(Folder, name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, TestData.Bytes(length, seed));
        }

        public FTPConnection Connect()
        {
            FTPConnection ftp = new FTPConnection();
            ftp.SetServerIP("127.0.0.1", Port);
            ftp.SetUsername(User);
            ftp.SetPassword(Password);
            ftp.UsePassiveMode = true;
            ftp.Connect();
            return ftp;
        }

        public byte[] Read(string name)
        {
            return File.ReadAllBytes(Path.Combine(Folder, name));
        }

        public void Dispose()
        {
            // Process.Kill throws on a process that has already exited, so it is called only while
            // the server still runs; WaitForExit then comes before the folder is deleted.
            if (!process.HasExited)
            {
                process.Kill();
            }
            process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>Debian's pyftpdlib server as it is (setting FTP_TEST_PORT).</summary>
    public class PlainFtpServer : FtpServer
    {
        public PlainFtpServer() : base("FTP_TEST_PORT", "-m pyftpdlib") { }
    }

    /// <summary>The boost-mode stand-in from stubs/ (setting FTP_BOOST_TEST_PORT).</summary>
    public class BoostFtpServer : FtpServer
    {
        public BoostFtpServer() : base("FTP_BOOST_TEST_PORT", "boost_ftpd.py") { }
    }

    public static class TestData
    {
        public static byte[] Bytes(int length, int seed)
        {
            byte[] data = new byte[length];
            // The same seed and length always give the same bytes, so tests can regenerate the
            // data they uploaded.
            new Random(seed).NextBytes(data);
            return data;
        }

        /// <summary>
        /// Reads as the project's callers do: a whole buffer from offset 0 each time.
        /// </summary>
        public static byte[] ReadAll(Stream s, long length)
        {
            byte[] result = new byte[length];
            byte[] buffer = new byte[65536];
            int done = 0;
            while (done < length)
            {
                // Each read lands at offset 0 of the 64 KiB buffer, and at most the room left in
                // result is copied. For 70000 bytes the loop copies 65536 and then 4464. A stream
                // that ends early leaves zeros at the end of the array.
                int read = s.Read(buffer, 0, buffer.Length);
                if (read == 0) break;
                Array.Copy(buffer, 0, result, done, Math.Min(read, result.Length - done));
                done += read;
            }
            return result;
        }
    }
}
