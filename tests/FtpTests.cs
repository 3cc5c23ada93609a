using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using StreamingFTP;
using XBoxISO;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Exercises FTPFileSource and FTPConnection against a pyftpdlib server. Tests browse folders
    /// and build a FileSystemEntry tree from the listings, download whole files and partial reads,
    /// upload in several writes, and check that a bad login or an unknown folder raises
    /// SystemException. BoostFtpTests runs the same kind of checks against the boost-mode server:
    /// the order of the queues built for boosted downloads and uploads, that every file arrives
    /// intact, and that plain transfers work again once a queue is spent. Each class shares one
    /// server across its tests through IClassFixture, so files a test uploads stay for the tests
    /// after it.
    /// </summary>
    public class FtpTests : IClassFixture<PlainFtpServer>
    {
        readonly PlainFtpServer server;

        public FtpTests(PlainFtpServer server)
        {
            this.server = server;
        }

        [Fact]
        public void BrowseTheServer()
        {
            // The final argument is true here and false for the session named active further down.
            FTPFileSource source = new FTPFileSource("127.0.0.1", server.Port, FtpServer.User, FtpServer.Password, true);
            Assert.Equal("default.xbe", source.DefaultExecutable.FileName);
            Assert.Equal("/", source.GetRootFolder());

            // Builds the whole tree from the current folder; file sizes come from the server
            // listing, and the nested games/games folder must resolve separately at each level.
            FileSystemEntry root = source.GetFileSystemFromCurrentFolder();
            Assert.Equal(3000, root.Files.GetFileByName("default.xbe").SourceFileLength);
            FileSystemEntry games = root.Files.GetFileByName("games");
            Assert.True(games.IsFolder);
            Assert.Equal(70000, games.Files.GetFileByName("game.bin").SourceFileLength);
            Assert.Equal(500, games.Files.GetFileByName("games").Files.GetFileByName("inner.txt").SourceFileLength);
            Assert.Equal(0, root.Files.GetFileByName("media").Files.GetFileByName("empty.txt").SourceFileLength);
            // Building the tree leaves the current folder at the root.
            Assert.Equal("/", source.GetCurrentFolder());

            Assert.Equal(new[] { "default.xbe" }, source.GetFileList());
            // The server's folder order is not assumed, so the names are sorted before comparing.
            Assert.Equal(new[] { "games", "media" }, source.GetFolderList().OrderBy(n => n).ToArray());
            source.ChangeFolder("games");
            Assert.Equal("/games", source.GetCurrentFolder());
            // A failed change of folder must leave the current folder where it was.
            Assert.Throws<SystemException>(() => source.ChangeFolder("nothere"));
            Assert.Equal("/games", source.GetCurrentFolder());
            Assert.Equal(new[] { "game.bin" }, source.GetFileList());
            // ChangeFolder takes a name relative to the current folder, so a second "games" leads
            // to /games/games.
            source.ChangeFolder("games");
            Assert.Equal("/games/games", source.GetCurrentFolder());
            Assert.Equal(new[] { "inner.txt" }, source.GetFileList());
            source.ChangeFolderUp();
            source.ChangeFolderUp();
            Assert.Equal(source.GetRootFolder(), source.GetCurrentFolder());
            Assert.Equal(new[] { "default.xbe" }, source.GetFileList());
            source.Close();

            // A wrong password fails inside the constructor with this exact message.
            Exception e = Assert.Throws<SystemException>(() => new FTPFileSource("127.0.0.1", server.Port, FtpServer.User, "wrong", true));
            Assert.Equal("Login Failed!", e.Message);
        }

        [Fact]
        public void DownloadFiles()
        {
            FTPFileSource source = new FTPFileSource("127.0.0.1", server.Port, FtpServer.User, FtpServer.Password, true);
            source.ChangeFolder("games");
            FileSystemEntry root = source.GetFileSystemFromCurrentFolder();
            FileSystemEntry game = root.Files.GetFileByName("game.bin");
            // With SourceFileLength 70000, ReadAll needs two reads: 65536 bytes and then 4464.
            Assert.Equal(server.Read("games/game.bin"), TestData.ReadAll(game.GetStream(), game.SourceFileLength));
            FileSystemEntry inner = root.Files.GetFileByName("games").Files.GetFileByName("inner.txt");
            // inner.txt is reached two levels down in the tree built while the current folder was
            // /games, and its stream must still fetch the right file.
            Assert.Equal(server.Read("games/games/inner.txt"), TestData.ReadAll(inner.GetStream(), 500));

            // A direct connection whose GetFile takes the file name and its folder separately.
            FTPConnection ftp = server.Connect();
            // As a copy loop reads: into part of a buffer, then on past the end.
            Stream s = ftp.GetFile("intro.bik", "/media");
            byte[] part = new byte[3000];
            // Reading 1000 bytes at offset 500 returns exactly 1000 and fills part[500..1499].
            Assert.Equal(1000, s.Read(part, 500, 1000));
            MemoryStream rest = new MemoryStream();
            // CopyTo then reads the remaining 4000 of the 5000 bytes until the stream reports its
            // end.
            s.CopyTo(rest);
            byte[] intro = server.Read("media/intro.bik");
            Assert.Equal(intro.Take(1000).ToArray(), part.Skip(500).Take(1000).ToArray());
            Assert.Equal(intro.Skip(1000).ToArray(), rest.ToArray());

            // Passing false gives the session that the comment below closes explicitly.
            FTPFileSource active = new FTPFileSource("127.0.0.1", server.Port, FtpServer.User, FtpServer.Password, false);
            FileSystemEntry xbe = active.GetFileSystemFromCurrentFolder().Files.GetFileByName("default.xbe");
            Assert.Equal(server.Read("default.xbe"), TestData.ReadAll(xbe.GetStream(), 3000));
            // Left to the finalizer, this session's end can fall on the next test's login, which
            // pyftpdlib then leaves unanswered.
            active.Close();
        }

        [Fact]
        public void UploadFiles()
        {
            FTPConnection ftp = server.Connect();
            // One call creates both levels of /up/sub before anything is written into them.
            ftp.MakeFolder("/up/sub");
            byte[] data = TestData.Bytes(100000, 6);
            // WriteFile is told the total of 100000 bytes up front. The file is compared straight
            // after the second write, with no Close, so the upload must be complete once that many
            // bytes have been written.
            Stream s = ftp.WriteFile("new.bin", "/up/sub/", data.Length);
            s.Write(data, 0, 60000);
            s.Write(data, 60000, 40000);
            Assert.Equal(data, server.Read("up/sub/new.bin"));
            // The folder is given here without a trailing slash, unlike the /up/sub/ form above.
            new MemoryStream(data).CopyTo(ftp.WriteFile("copied.bin", "/up", data.Length));
            Assert.Equal(data, server.Read("up/copied.bin"));
        }
    }

    public class BoostFtpTests : IClassFixture<BoostFtpServer>
    {
        readonly BoostFtpServer server;

        public BoostFtpTests(BoostFtpServer server)
        {
            this.server = server;
        }

        /// <summary>
        /// Each call opens a new passive-mode source on the boost server.
        /// </summary>
        FTPFileSource Source()
        {
            return new FTPFileSource("127.0.0.1", server.Port, FtpServer.User, FtpServer.Password, true);
        }

        [Fact]
        public void BoostDownloadStreamsTheQueueInOrder()
        {
            FTPFileSource source = Source();
            // The boost server must advertise boosted downloads before a queue is built.
            Assert.True(source.SupportsBoostModeDownloading());
            FileSystemEntry root = source.GetFileSystemFromCurrentFolder();
            FileSystemEntry games = root.Files.GetFileByName("games");
            FileSystemEntry media = root.Files.GetFileByName("media");
            FileSystemEntry[] files = {
                games.Files.GetFileByName("game.bin"),
                games.Files.GetFileByName("games").Files.GetFileByName("inner.txt"),
                media.Files.GetFileByName("empty.txt"),
                media.Files.GetFileByName("intro.bik") };

            // The queue puts a folder entry before each file whose folder differs from the
            // previous file's. The paths begin with "//". The zero-length empty.txt gets no entry,
            // and the games folder passed in as an entry adds nothing of its own.
            List<FTPConnection.FTPFile> queue = FTPFileSource.GetDownloadBoostQueue(files.Concat(new[] { games }).ToArray());
            Assert.Equal(new[] { "//games", null, "//games/games", null, "//media", null },
                queue.Select(f => f.IsFolder ? f.Path : null).ToArray());
            Assert.Equal(new[] { null, "game.bin", null, "inner.txt", null, "intro.bik" }, queue.Select(f => f.FileName).ToArray());

            // Queues the four files; their streams are then requested in the same order.
            source.BoostModeQueueFTP(files);
            Assert.Equal(server.Read("games/game.bin"), TestData.ReadAll(files[0].GetStream(), 70000));
            Assert.Equal(server.Read("games/games/inner.txt"), TestData.ReadAll(files[1].GetStream(), 500));
            Assert.Equal(server.Read("media/intro.bik"), TestData.ReadAll(files[3].GetStream(), 5000));

            // A second queue starts at its own first file, here read into part of a buffer, and its
            // last file is copied on past its end; after that, plain downloads again.
            source.BoostModeQueueFTP(new[] { files[1], files[3] });
            byte[] inner = new byte[600];
            // The first file of a fresh queue, read into a 600-byte buffer at offset 100, returns
            // all 500 bytes.
            Assert.Equal(500, files[1].GetStream().Read(inner, 100, 500));
            Assert.Equal(server.Read("games/games/inner.txt"), inner.Skip(100).ToArray());
            MemoryStream intro = new MemoryStream();
            files[3].GetStream().CopyTo(intro);
            Assert.Equal(server.Read("media/intro.bik"), intro.ToArray());
            // game.bin is in neither queue and comes through a plain download once the second
            // queue is used up.
            Assert.Equal(server.Read("games/game.bin"), TestData.ReadAll(files[0].GetStream(), 70000));
        }

        [Fact]
        public void BoostUploadWritesEveryFileIntoItsFolder()
        {
            // Entries with a null reader carry only names and sizes, which is all the upload queue
            // needs.
            FileSystemEntry root = new FileSystemEntry(new FSFolder("RootDir"));
            FileSystemEntry folder = new FileSystemEntry(new FSFolder("media"));
            FileSystemEntry a = new FileSystemEntry(new XFSInputFile("a.bin", 0, 1000, null, 0));
            FileSystemEntry empty = new FileSystemEntry(new XFSInputFile("empty.bin", 0, 0, null, 0));
            FileSystemEntry b = new FileSystemEntry(new XFSInputFile("b.bin", 0, 70000, null, 0));
            root.Files.Add(a);
            root.Files.Add(folder);
            folder.Files.Add(empty);
            folder.Files.Add(b);
            // The upload queue maps RootDir to /boostup and media to /boostup/media. Unlike the
            // download queue it keeps the zero-length file, giving sizes 0, 1000, 0, 0, 70000,
            // with folder entries counting 0.
            List<FTPConnection.FTPFile> queue = FTPFileSource.GetUploadBoostQueue(root.GetFileList().ToArray(), "/boostup");
            Assert.Equal(new[] { "/boostup", null, "/boostup/media", null, null },
                queue.Select(f => f.IsFolder ? f.Path : null).ToArray());
            Assert.Equal(new long[] { 0, 1000, 0, 0, 70000 }, queue.Select(f => f.Size).ToArray());

            FTPConnection ftp = server.Connect();
            Assert.True(ftp.CheckBoostModeUpload());
            // After StartBoostMode the files are written in queue order; empty.bin is never
            // written here, yet the server ends up holding it with no bytes.
            ftp.StartBoostMode(queue.ToArray());
            byte[] dataA = TestData.Bytes(1000, 7);
            byte[] dataB = TestData.Bytes(70000, 8);
            ftp.WriteFile("a.bin", "/boostup/", 1000).Write(dataA, 0, 1000);
            ftp.WriteFile("b.bin", "/boostup/media/", 70000).Write(dataB, 0, 70000);
            Assert.Equal(dataA, server.Read("boostup/a.bin"));
            Assert.Equal(dataB, server.Read("boostup/media/b.bin"));
            Assert.Empty(server.Read("boostup/media/empty.bin"));
            // With the queue spent, a file outside it uploads as a plain transfer.
            ftp.WriteFile("plain.bin", "/boostup/", 1000).Write(dataA, 0, 1000);
            Assert.Equal(dataA, server.Read("boostup/plain.bin"));
        }
    }
}
