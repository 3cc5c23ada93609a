/*
 * Implements an FTP client over raw sockets. A control connection carries commands and replies,
 * and each transfer gets its own data socket, wrapped in a Stream that the caller reads or writes.
 * FTPConnection logs in, tracks the working folder and transfer type, and caches a parsed LIST
 * result; when a command fails it reconnects and restores the folder. FtpStreamer serves one RETR
 * or STOR and, once the declared size has moved, reads the closing 226 from the shared control
 * socket. In boost mode, StartBoostMode queues a file list, and the first sized GetFile or
 * WriteFile call sends that list and opens one data socket, which BoostModeStreamer reuses for
 * every file in order.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Text;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System.Threading;

namespace StreamingFTP
{
	public class FTPConnection
	{

		public FTPConnection()
		{
		}

		/// <summary>
		/// Control connection, created by Connect and replaced on every reconnect. The FtpStreamer
		/// and BoostModeStreamer instances handed out read their final replies from this same
		/// socket.
		/// </summary>
		private Socket CommandSocket;
		private string Username;

		private string Password;

		public void SetPassword(string Password)
		{
			this.Password = Password;
		}

		public void SetUsername(string Username)
		{
			this.Username = Username;
		}

		private IPEndPoint ServerAddress;
		/// <summary>
		/// Mirrors the server's transfer type, so TYPE is sent only when it has to change. Connect
		/// leaves it in ASCII.
		/// </summary>
		private bool IsAsciiMode;

		/// <summary>
		/// True once PWD has filled CurrentFolder; GetCurrentFolder then answers from the cache.
		/// </summary>
		private bool HasFolderName;

		/// <summary>
		/// True while FileList holds the LIST of the current folder. Every folder change clears it,
		/// so GetFileList fetches again.
		/// </summary>
		private bool HasFolderCache;

		private bool usePassiveMode;
		public bool UsePassiveMode {
			get {
				return usePassiveMode;
			}
			set {
				usePassiveMode = value;
			}
		}

		/// <summary>
		/// One directory entry or boost-mode item. ParseRawFileString leaves Path unset; boostStart
		/// reads Path only for folder entries.
		/// </summary>
		public class FTPFile
		{
			public bool IsFolder;

			public long Size;

			public string FileName;
			public string Path;

			public string ToString()
			{
				return FileName;
			}
		}

		/// <summary>
		/// Keyed by FileName and rebuilt as a whole by UpdateFileList. A listing that names the
		/// same entry twice makes Dictionary.Add throw.
		/// </summary>
		private Dictionary<string, FTPFile> FileList = new Dictionary<string, FTPFile>();
			
		/// <summary>
		/// Client-side copy of the server's working folder, kept in step by doChangeFolder and
		/// ChangeFolderUp. SendCommand uses it to return to the same folder after a reconnect.
		/// </summary>
		private string CurrentFolder = "";



		private void SetBinaryMode()
		{
			if (IsAsciiMode) {
				int Ret = SendCommand("TYPE I");
				if (Ret != 200)
					throw new SystemException("Error setting binary mode");
				IsAsciiMode = false;
			}
		}

		/// <summary>
		/// Boost state. BoostModeFiles is the queued list and BoostModeCount the index of the next
		/// entry to match. BoostPrepared is true from StartBoostMode until boostStart runs.
		/// BoostModeStreaming is true while the shared data socket is carrying files.
		/// </summary>
		FTPFile[] BoostModeFiles;
		bool BoostPrepared;
		int BoostModeCount;
		bool BoostModeStreaming;
		Socket BoostModeDataSocket;

		/// <summary>
		/// Needs both a 226 reply to SITE BOOST SUPPORTED and a 215 SYST reply. It also returns
		/// false when the SYST text contains the one excluded system name. The upload check below
		/// tests only the first condition.
		/// </summary>
		public bool CheckBoostModeDownload()
		{
			int Ret = SendCommand("SITE BOOST SUPPORTED");
			if (Ret != 226) {
				return false;
			}
			string fTypeString;
			Ret = SendCommand("SYST", out fTypeString);
			if (Ret != 215) {
				throw new SystemException("Error getting System type");
			}
			if (fTypeString.Contains("UnleashX"))
				return false;
			return true;
		}


		public string GetSystem(){ 
			string fTypeString;
			int Ret = SendCommand("SYST", out fTypeString);
			if (Ret != 215) {
				throw new SystemException("Error getting System type");
			}
			return fTypeString;
		}

		public bool CheckBoostModeUpload()
		{
			int Ret = SendCommand("SITE BOOST SUPPORTED");
			if (Ret == 226) {
				return true;
			}
			return false;
		}

		/// <summary>
		/// Only records the list; nothing is sent until the next sized GetFile or WriteFile. Those
		/// calls must follow the list's order, because each one is checked against the next
		/// non-folder entry.
		/// </summary>
		public void StartBoostMode(FTPFile[] Files)
		{
			BoostModeFiles = Files;
			BoostPrepared = true;
			BoostModeStreaming = false;
			BoostModeCount = 0;
		}

		BoostModeStreamer BoostStreamer;

		/// <summary>
		/// Sends SITE BOOST START with the direction and the entry count. It then writes one line
		/// per entry: "D,path" for a folder and "F,name,size" for a file. After that comes a single
		/// reply, and its fourth space-separated token is the data port. For example, tokens 226,
		/// x, y, 40000 give port 40000.
		/// </summary>
		void boostStart(bool upload)
		{
			string fType;
			if (upload)
				fType = "UPLOAD";
			else
				fType = "DOWNLOAD";
			int Ret = SendCommand(String.Concat("SITE BOOST START ", fType, " ", BoostModeFiles.Length));
			if (Ret != 226) {
				throw new SystemException("Initialising boost mode failed");
			}
			// Entry lines go straight to the socket rather than through SendCommand. No reply is
			// read per line, and a failure here does not trigger a reconnect.
			foreach (FTPFile fFile in BoostModeFiles) {
				string MsgString = "";
				if (fFile.IsFolder) {
					MsgString = "D," + fFile.Path;
					Trace.WriteLine(MsgString);
					CommandSocket.Send(Encoding.Default.GetBytes(MsgString + "\r\n"));
				} else {
					MsgString = "F," + fFile.FileName + "," + fFile.Size;
					Trace.WriteLine(MsgString);
					CommandSocket.Send(Encoding.Default.GetBytes(MsgString + "\r\n"));
				}
			}
			{
				string fReply = ReadResponse(); 
				int ret = int.Parse(fReply.Substring(0, 3));
				if (ret != 226) {
					throw new SystemException("Boost mode activation failed");
				}
				int Port;
				string[] fParams = fReply.Split(new char[] {' '});
				Port = int.Parse(fParams[3]);
				// Tuned like GetDataSocket's sockets (4 MiB buffers, 5 s timeouts, Nagle off) and
				// connected to the server host at the announced port.
				BoostModeDataSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
				BoostModeDataSocket.ReceiveBufferSize = 4 * 1024 * 1024;
				BoostModeDataSocket.SendBufferSize = 4 * 1024 * 1024;
				BoostModeDataSocket.ReceiveTimeout = 5000;
				BoostModeDataSocket.SendTimeout = 5000;
				BoostModeDataSocket.NoDelay = true;
				// From here on, sized GetFile and WriteFile return BoostStreamer instead of
				// issuing RETR or STOR.
				BoostModeStreaming = true;
				BoostPrepared = false;
				IPEndPoint fIPEnd = new IPEndPoint(ServerAddress.Address, Port);
				BoostModeDataSocket.Connect(fIPEnd);
				BoostStreamer = new BoostModeStreamer(BoostModeDataSocket, CommandSocket);
			}
		}

		private void SetASCIIMode()
		{
			if (!IsAsciiMode) {
				int Ret = SendCommand("TYPE A");
				if (Ret != 200)
					throw new SystemException("Error setting binary mode");
				IsAsciiMode = true;
			}
		}

		/// <summary>
		/// Must run before the transfer command is sent. In passive mode it sends PASV and connects
		/// at once. In active mode it binds an ephemeral port, announces it with PORT and listens,
		/// and doSendCommandGetSocket accepts the server's connection after the command.
		/// </summary>
		private Socket GetDataSocket()
		{
			Socket ret = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			ret.ReceiveBufferSize = 4 * 1024 * 1024;
			ret.SendBufferSize = 4 * 1024 * 1024;
			ret.ReceiveTimeout = 5000;
			ret.SendTimeout = 5000;
			ret.NoDelay = true;

			if (usePassiveMode)
			{
				string Message;
				int Ret = SendCommand("PASV",out Message); 
				if (Ret != 227)
					throw new SystemException("Error getting pasv port");
				// The PASV reply holds six numbers in parentheses. Only the last two are used,
				// giving port = p1*256+p2; for example 19,136 gives 4864+136 = 5000. The host
				// numbers are ignored and the known server address is reused.
				int Start = Message.IndexOf('(');
				int Finish = Message.IndexOf(')');
				Message = Message.Substring(Start + 1, Finish - Start - 1);
				char[] splitchars = new char[] {','};
				string[] SplitMessage = Message.Split(splitchars);
				int Port = int.Parse(SplitMessage[4]);
				Port = (Port << 8) + int.Parse(SplitMessage[5]);
				IPEndPoint fromIP = new IPEndPoint(ServerAddress.Address, Port);
				ret.Connect(fromIP);            
				return ret;
			}

			IPEndPoint localIP = new IPEndPoint(IPAddress.Any, 0);
			ret.Bind(localIP);
			IPAddress ipadd = ((IPEndPoint) CommandSocket.LocalEndPoint).Address;
			string Message1 = ipadd.ToString().Replace('.',',');
			IPEndPoint clientIP = (IPEndPoint) ret.LocalEndPoint;
			// Splits the local port into its high and low bytes. For example, port 50000 (0xC350)
			// gives 195 and 80, so the command ends ",195,80".
			int Port1 = (clientIP.Port & 0xff00) >> 8;
			Message1 = Message1 + ',' + Port1.ToString() + ',';
			Port1 = clientIP.Port & 0x00ff;
			Message1 += Port1.ToString();
			ret.Listen(1);
			int Ret1 = SendCommand("PORT " + Message1);
			if (Ret1 != 200)
				throw new SystemException("Couldnt setup transfer port");
			return ret;

		}

		public void SetServerIP(IPAddress ip, int port)
		{
			ServerAddress = new IPEndPoint(ip, port);
		}

		public void SetServerIP(string ip, int port)
		{
			ServerAddress = new IPEndPoint(IPAddress.Parse(ip), port);
		}

		/// <summary>
		/// Returns true without a round trip when the name equals CurrentFolder. On reply 250, a
		/// name without '/' (other than "..") is appended to CurrentFolder: "/pub" plus "docs"
		/// gives "/pub/docs", and "/" plus "docs" gives "/docs". A name containing '/' replaces
		/// CurrentFolder. A bare ".." leaves CurrentFolder as it was. The listing cache is cleared
		/// even when the change fails.
		/// </summary>
		public bool doChangeFolder(string FolderName)
		{
			if (CurrentFolder == FolderName)
				return true;
			int ret = SendCommand("CWD " + FolderName);
			if (ret == 250 && FolderName.Replace('/', ' ') == FolderName && FolderName != "..") {
				if (CurrentFolder == "/")
					CurrentFolder += FolderName;
				else
					CurrentFolder = CurrentFolder + "/" + FolderName;
			}
			HasFolderCache = false;
			if (ret != 250)
				return false;
			if (FolderName.Replace('/', ' ') != FolderName)
				CurrentFolder = FolderName;
			return true;
		}

		/// <summary>
		/// Throwing wrapper over doChangeFolder, used where a failed CWD must stop the caller.
		/// </summary>
		public void ChangeFolder(string FolderName)
		{
			if (!doChangeFolder(FolderName))
				throw new SystemException("Error changing folder");
		}

		/// <summary>
		/// Trims the last segment from CurrentFolder before the reply code is checked. "/a/b"
		/// splits into "", "a", "b" and becomes "/a", while "/a" becomes "" and then "/". Replies
		/// other than 200 and 250 throw after this local update.
		/// </summary>
		public void ChangeFolderUp()
		{
			if (CurrentFolder == "/")
				return;
			int ret = SendCommand("CDUP");

			char splitter = '/';
			string[] splitcurrent = CurrentFolder.Split(splitter);
			CurrentFolder = "";
			for (int i = 1; i < splitcurrent.Length - 1; i++)
				CurrentFolder = CurrentFolder + "/" + splitcurrent[i];
			if (CurrentFolder == "")
				CurrentFolder = "/";
			HasFolderCache = false;
			switch (ret) {
			case 200:
			case 250:
			//Success!
				break;
			default:
				throw new SystemException("Error changing folder");
			}
		}

		/// <summary>
		/// Does nothing unless the socket is connected. ABOR goes through SendCommand, so its reply
		/// is awaited; QUIT is sent raw with no reply read. The socket is then shut down and
		/// disconnected with reuse allowed.
		/// </summary>
		public void Close()
		{
			if (CommandSocket.Connected) {
				SendCommand("ABOR");
				CommandSocket.Send(Encoding.Default.GetBytes("QUIT\r\n"));
				CommandSocket.Shutdown(SocketShutdown.Both);
				CommandSocket.Disconnect(true);
				Trace.WriteLine("Disconnected");
			}
		}

		/// <summary>
		/// Needs credentials and a server address. The connect attempt waits at most 5 s, then
		/// login expects greeting 220. PASS is sent only after 331, and 230 is required. Both
		/// caches are reset, then PWD and TYPE A run. SendCommand's recovery path calls this
		/// method, so its commands can reconnect again.
		/// </summary>
		public void Connect()
		{
			if (Username == "" || Password == "")
				throw new SystemException("You must set a username and password before connecting to a server"); 
			if (ServerAddress == null)
				throw new SystemException("You must set IP and Port before connecting to a server"); 
			CommandSocket = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
			CommandSocket.ReceiveTimeout = 5000;
			CommandSocket.SendTimeout = 5000;
			IAsyncResult result = CommandSocket.BeginConnect( ServerAddress, null, null );
			bool success = result.AsyncWaitHandle.WaitOne( 5000, true );
			if ( !success ) {
				// NOTE, MUST CLOSE THE SOCKET
				CommandSocket.Close();
				throw new ApplicationException("Failed to connect server.");
			}

			string Reply = ReadResponse();
			int Ret = int.Parse(Reply.Substring(0, 3));
			if (Ret != 220)
				throw new SystemException(Reply);
			Ret = SendCommand("USER " + Username);
			if (Ret == 331) {
				Ret = SendCommand("PASS " + Password);
			}
			if (Ret != 230)
				throw new SystemException("Login Failed!");
			HasFolderCache = false;
			HasFolderName = false;
			GetCurrentFolder();
			SetASCIIMode();		
		}

		private int SendCommand(string Command)
		{
			string dummy = "";
			return SendCommand(Command, out dummy);
		}


		/// <summary>
		/// Sends the command with CRLF, waits for the final reply line, and parses its first three
		/// characters as the status code.
		/// </summary>
		private int doSendCommand(string Command,out string Reply)
		{

				CommandSocket.Send(Encoding.Default.GetBytes(Command + "\r\n"), SocketFlags.None);
				Reply = ReadResponse();
				return int.Parse(Reply.Substring(0, 3));
		}

		/// <summary>
		/// Logs the command with PASS masked. On any exception it closes the control socket,
		/// reconnects, returns to the saved folder and retries exactly once; a second failure
		/// propagates. The folder is saved before Connect because Connect's PWD overwrites
		/// CurrentFolder with the login folder.
		/// </summary>
		private int SendCommand(string Command, out string Reply)
		{
			Trace.WriteLine("Writing command " + (Command.StartsWith("PASS ") ? "PASS ****" : Command));
			try {
				return doSendCommand(Command,out Reply);
			} catch {
				if (CommandSocket != null)
					CommandSocket.Close();
				string Folder = CurrentFolder;
				Connect();
				ChangeFolder(Folder);
				return doSendCommand(Command,out Reply);
			}
		}

		/// <summary>
		/// Same one-retry recovery as SendCommand for transfer commands. The retry builds a fresh
		/// data socket with a new PASV or PORT exchange.
		/// </summary>
		private Socket SendCommandGetSocket(string Command)
		{
			try {
				return doSendCommandGetSocket(Command);
			} catch {
				CommandSocket.Close();
				string Folder = CurrentFolder;
				Connect();
				ChangeFolder(Folder);
				return doSendCommandGetSocket(Command);
			}
		}

		/// <summary>
		/// The data socket is prepared before the command is written, so PASV or PORT has been
		/// accepted first. In active mode, Accept blocks until the server connects, and the
		/// accepted socket replaces the listening one as the return value.
		/// </summary>
		private Socket doSendCommandGetSocket(string Command)
		{
			Socket ret = GetDataSocket();
			Trace.WriteLine("(Socket) Writing command " + Command);
			CommandSocket.Send(Encoding.Default.GetBytes(Command + "\r\n"), SocketFlags.None);
			if (!usePassiveMode) {
				ret = ret.Accept();
			}
			return ret;
		}

		/// <summary>
		/// Polls up to 50 times at 100 ms (about 5 s) and throws if nothing arrives. It reads every
		/// available byte and splits on '\n'. Because the data ends in a newline, the
		/// second-to-last piece is the last complete line. The loop repeats while that line's
		/// fourth character is not a space, as in a "230-" continuation. Only the final line is
		/// returned, and it keeps its trailing '\r'.
		/// </summary>
		public string ReadResponse() 
		{
			string[] SplitMessage;
			do {
				int wait;
				for (wait = 0; wait < 50; wait++) {
					if (CommandSocket.Available != 0)
						break;
					Thread.Sleep(100);
				}
				if (CommandSocket.Available == 0)
					throw new SystemException("No data recieved in time"); 

				byte[] SocketByte = new byte[CommandSocket.Available];
				CommandSocket.Receive(SocketByte);
				string message = Encoding.Default.GetString(SocketByte);
				char[] splitChars = new char[] {'\n'};
				SplitMessage = message.Split(splitChars);
			} while (SplitMessage[SplitMessage.Length - 2].Substring(3, 1) != " ");
			Trace.WriteLine(SplitMessage[SplitMessage.Length - 2]);

			return SplitMessage[SplitMessage.Length - 2];
		}

		/// <summary>
		/// Lists the current folder over a data socket in ASCII mode. The opening reply may be 150
		/// or 125, or an immediate 226 that means no closing reply will follow.
		/// </summary>
		private void UpdateFileList()
		{
			SetASCIIMode();
			Socket FileSocket = SendCommandGetSocket("LIST");
			string Reply = ReadResponse();
			int Ret = int.Parse(Reply.Substring(0, 3));
			bool no_more_response_needed = false;
			if (Ret == 226) {
				no_more_response_needed = true;
			} else if (Ret != 150 && Ret != 125 /*Open Data Connecion*/) {
				throw new SystemException(Reply);
			}

			byte[] Read = new byte[512];
			string message = "";

			bool NoRecieved = false;

			int bytes_recv = 0;


			// Reads in 512-byte chunks whenever data is waiting. The loop ends only after two
			// passes in a row with a short read while completion is signalled, separated by a 100
			// ms sleep. Completion means the 226 was already seen or the control socket has
			// pending data. A full 512-byte read resets that pair.
			while (true) {
				bytes_recv = 0;
				if (FileSocket.Available != 0) { 
					bytes_recv = FileSocket.Receive(Read, Read.Length, SocketFlags.None);
					message += Encoding.Default.GetString(Read, 0, bytes_recv);
				}
				if (bytes_recv != 512 && (no_more_response_needed || CommandSocket.Available > 0)) {
					if (NoRecieved)
						break;
					NoRecieved = true;
					Thread.Sleep(100);
				} else {
					NoRecieved = false;
				}
			}


			// The closing 226 is read only when it did not arrive as the first reply.
			if (!no_more_response_needed) {
				Reply = ReadResponse();
				Ret = int.Parse(Reply.Substring(0, 3));
				if (Ret != 226)
					throw new SystemException(Reply);
			}

			FileSocket.Shutdown(SocketShutdown.Send);
			FileSocket.Close();

			// Only Unix-style lines starting with '-', 'l' or 'd' are parsed; others, such as a
			// "total" line, are skipped. The "." and ".." entries are dropped.
			char[] separators = new char[] {'\n'};
			string[] Messages = message.Split(separators);
			FileList = new Dictionary<string, FTPFile>(Messages.Length);
			foreach (string FileString in Messages) {
				if (FileString.Length == 0)
					continue;
				
				if (!IsFileString(FileString))
					continue;

				FTPFile File = ParseRawFileString(FileString);
				if (File.FileName == ".." || File.FileName == ".")
					continue;

				FileList.Add(File.FileName, File);
			}
			HasFolderCache = true;
		}

		private bool IsFileString(string RawString)
		{
			char first = RawString[0];
			if (first == '-' || first == 'l' || first == 'd')
				return true;
			return false;
		}

		/// <summary>
		/// Collapses runs of two or more whitespace characters into one space, trims '\r', and
		/// splits into at most nine fields. Field 4 is the size and field 8 the rest of the line.
		/// "-rw-r--r-- 1 u g 1024 m d t my file.txt" gives size 1024 and name "my file.txt". A name
		/// containing ':' is cut after its first colon, so "a:b" becomes "a:".
		/// </summary>
		private FTPFile ParseRawFileString(string RawString)
		{
			FTPFile ret = new FTPFile();
			if (RawString[0] == 'd')
				ret.IsFolder = true;
			else
				ret.IsFolder = false;
			RawString = Regex.Replace(RawString, @"\s{2,}", " ");
			char[] Splitter = new char[] {'\r'};
			RawString = RawString.TrimEnd(Splitter);
			Splitter[0] = ' ';

			string[] fFields;
			fFields = RawString.Split(Splitter, 9);
			ret.Size = long.Parse(fFields[4]);
			ret.FileName = fFields[8];
			Splitter[0] = ':';
			fFields = ret.FileName.Split(Splitter);
			if (fFields.Length > 1)
				ret.FileName = fFields[0] + ":";
			return ret;
		}

		/// <summary>
		/// Not allowed while boost mode is pending or streaming. It moves to the folder if needed
		/// and always refreshes the listing to learn the size; a name missing from the listing
		/// throws from the dictionary lookup. RETR then uses the bare name, relative to that
		/// folder.
		/// </summary>
		public Stream GetFile(string FileName, string Folder)
		{
			if (BoostModeStreaming || BoostPrepared)
				throw new SystemException("Use Getfile with SIZE parameter for boost mode");
			if (CurrentFolder != Folder)
				ChangeFolder(Folder);
			UpdateFileList();
			FTPFile InFile = FileList[FileName];
			SetBinaryMode();
			string Command = "RETR " + FileName;
			Socket socket = SendCommandGetSocket(Command);
			string Reply = ReadResponse();
			int Ret = int.Parse(Reply.Substring(0, 3));
			bool no_more_response_needed = false;
			if (Ret == 226) {
				no_more_response_needed = true;
			} else if (Ret != 150 && Ret != 125 /*Open Data Connecion*/) {
				socket.Close();
				throw new SystemException(Reply);
			}
			return new FtpStreamer(InFile, CommandSocket, socket, no_more_response_needed);
		}

		/// <summary>
		/// In boost mode the call is matched to the next queued entry instead of sending STOR.
		/// Otherwise the folder's trailing '/' is trimmed before joining, so "/up/" and "a.bin"
		/// give "STOR /up/a.bin".
		/// </summary>
		public Stream WriteFile(string FileName, string Folder, long FileSize)
		{
			FTPFile InFile = new FTPFile();
			InFile.FileName = FileName;
			InFile.Path = Folder;
			InFile.Size = FileSize;
			InFile.IsFolder = false;
            
			if (BoostPrepared && !BoostModeStreaming)
				boostStart(true);
			if (BoostModeStreaming) {
				// Uploads skip folders and zero-size entries. Downloads below skip only folders.
				while (BoostModeFiles[BoostModeCount].IsFolder || BoostModeFiles[BoostModeCount].Size == 0)
					BoostModeCount++;
				if (FileName != BoostModeFiles[BoostModeCount].FileName)
					throw new SystemException("Boost mode got out of sync somehow");
				// For the final entry, the streamer is told to read the server's closing reply
				// once that file's bytes have moved. Clearing BoostModeStreaming sends later calls
				// down the normal path.
				if (BoostModeCount == BoostModeFiles.Length - 1) {
					BoostStreamer.GetLastFile(InFile);
					BoostModeStreaming = false;
				} else {
					BoostStreamer.GetnewFile(InFile);
				}
				BoostModeCount++;
				return BoostStreamer;
			}
			SetBinaryMode();
			string Command = "STOR " + Folder.TrimEnd('/') + "/" + FileName;
			Socket socket = SendCommandGetSocket(Command);
			string Reply = ReadResponse();
			int Ret = int.Parse(Reply.Substring(0, 3));
			bool no_more_response_needed = false;
			if (Ret == 226) {
				no_more_response_needed = true;
			} else if (Ret != 150 && Ret != 125 /*Open Data Connecion*/) {
				socket.Close();
				throw new SystemException(Reply);
			}
			return new FtpStreamer(InFile, CommandSocket, socket, no_more_response_needed);
		}

		/// <summary>
		/// Unlike the two-argument overload, it trusts the caller's size and needs no listing. The
		/// path is built as Folder + "/" + FileName.
		/// </summary>
		public Stream GetFile(string FileName, string Folder, long FileSize)
		{
			FTPFile InFile = new FTPFile();
			InFile.FileName = FileName;
			InFile.Path = Folder;
			InFile.Size = FileSize;
			InFile.IsFolder = false;

			if (BoostPrepared && !BoostModeStreaming)
				boostStart(false);
			if (BoostModeStreaming) {
				while (BoostModeFiles[BoostModeCount].IsFolder)
					BoostModeCount++;
				if (FileName != BoostModeFiles[BoostModeCount].FileName)
					throw new SystemException("Boost mode got out of sync somehow");
				if (BoostModeCount == BoostModeFiles.Length - 1) {
					BoostStreamer.GetLastFile(InFile);
					BoostModeStreaming = false;
				} else {
					BoostStreamer.GetnewFile(InFile);
				}
				BoostModeCount++;
				return BoostStreamer;
			}
			SetBinaryMode();
			string Command = "RETR " + Folder + "/" + FileName;
			Socket socket = SendCommandGetSocket(Command);
			string Reply = ReadResponse();
			int Ret = int.Parse(Reply.Substring(0, 3));
			bool no_more_response_needed = false;
			if (Ret == 226) {
				no_more_response_needed = true;
			} else if (Ret != 150 && Ret != 125 /*Open Data Connecion*/) {
				socket.Close();
				throw new SystemException(Reply);
			}
			return new FtpStreamer(InFile, CommandSocket, socket, no_more_response_needed);
		}

		/// <summary>
		/// Refreshes only when the cache is invalid and returns a new array of the cached entries,
		/// in dictionary enumeration order.
		/// </summary>
		public FTPFile[] GetFileList()
		{
			if (!HasFolderCache)
				UpdateFileList();
			FTPFile[] Ret = new FTPFile[FileList.Count];

			int index = 0;
			foreach (FTPFile file in FileList.Values) {
				Ret[index] = file;
				index++;
			}
			return Ret;
		}

		/// <summary>
		/// Splits on '/' or '\', expecting a leading separator so element 0 is empty. It walks back
		/// to the deepest existing prefix, changing the server folder as a side effect, then sends
		/// MKD for each missing level. For "/a/b/c" where only "/a" exists, the walk stops at i=2,
		/// then "/a/b" and "/a/b/c" are made. If the full path already exists, no MKD is sent and
		/// FolderName is returned.
		/// </summary>
		public string MakeFolder(string FolderName)
		{
			string msg = "";
			string sadd = "";
			string[] splitFolder;
			int ret = 0;
			int i;

			splitFolder = FolderName.Split(new char[] { '/', '\\' });

			for (i = splitFolder.Length; i > 1; i--) {
				sadd = "";
				for (int j = 1; j < i; j++)
					sadd = sadd + "/" + splitFolder[j];
				if (doChangeFolder(sadd))
					break;
			}
			for (i++; i <= splitFolder.Length; i++) {
				sadd = "";
				for (int j = 1; j < i; j++)
					sadd = sadd + "/" + splitFolder[j];
				ret = SendCommand("MKD " + sadd, out msg);
				if (ret != 257 && ret != 250)
					throw new SystemException("Making folder " + sadd + " Failed: " + msg);
			}
			// After a 257, returns the server's quoted path rather than the input.
			if (ret == 257) {
				string[] Parts = msg.Split(new char[] { '"' });
				return Parts[1];
			}
			return FolderName;
		}

		/// <summary>
		/// Answers from cache after the first PWD. The path is the first quoted part of the reply,
		/// so '257 "/home" is current' gives "/home".
		/// </summary>
		public string GetCurrentFolder()
		{
			if (HasFolderName)
				return CurrentFolder;
			string msg;
			int ret = SendCommand("PWD", out msg);
			if (ret != 257)
				throw new SystemException("Couldnt get current path name");
			string[] Parts = msg.Split(new char[] { '"' });
			CurrentFolder = Parts[1];
			HasFolderName = true;
			return CurrentFolder;
		}

		public string ToString()
		{
			return "FTP Folder";
		}
	}

	/// <summary>
	/// Stream over one RETR or STOR data socket. Length is the declared size, and seeking is not
	/// supported. When the position reaches that size, it closes the data socket and, unless the
	/// 226 was already seen, reads it from the control socket.
	/// </summary>
	internal class FtpStreamer : Stream
	{

		private FTPConnection.FTPFile InFile;
		private long CurrentPosition; 

		private Socket DataSocket;
		private Socket ControlSocket;
		private bool NoFurtherResponse;
		private bool IsActive;

		public FtpStreamer(FTPConnection.FTPFile InFile, Socket ControlSocket, Socket DataSocket, bool NoFurtherResponse)
		{
			this.InFile = InFile;
			this.DataSocket = DataSocket;
			this.ControlSocket = ControlSocket;
			this.NoFurtherResponse = NoFurtherResponse;
			IsActive = true;
		}

		public override bool CanRead {
			get {
				return true;
			}
		}

		public override bool CanSeek {
			get {
				return false;
			}
		}

		public override bool CanWrite {
			get {
				return true;
			}
		}

		public override void Flush()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override long Length {
			get {
				return InFile.Size;
			}
		}

		public override long Position {
			get {
				return CurrentPosition;
			}
			set {
				throw new Exception("The method or operation is not implemented.");
			}
		}

		/// <summary>
		/// Clamps the request to the bytes left: size 1000, position 900 and count 512 give 100. It
		/// then polls every 100 ms until exactly that many have arrived. After completion it
		/// returns 0.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			if (!IsActive)
				return 0;
			int LenToRead = count; 
			if (CurrentPosition + count > InFile.Size)
				LenToRead = (int)(InFile.Size - CurrentPosition);
			byte[] tmpbuffer = new byte[count];
			int readcount = 0;
			while (readcount != LenToRead) {
				if (DataSocket.Available != 0) { 
					int read = DataSocket.Receive(tmpbuffer, LenToRead - readcount, SocketFlags.None);
					Array.Copy(tmpbuffer, 0, buffer, offset + readcount, read);
					readcount += read;
					CurrentPosition += read;
				} else
					System.Threading.Thread.Sleep(100);
			}

			// Closing the data socket before reading the reply matches the server's order of
			// ending the transfer and then reporting.
			if (CurrentPosition == InFile.Size) {
				DataSocket.Close();
				IsActive = false;
				if (!NoFurtherResponse) {
					string reply = ReadResponse(ControlSocket);
					int ret = int.Parse(reply.Substring(0, 3));
					if (ret != 226)
						throw new SystemException("Error downloading file");
				}
			}
			return LenToRead;
		}

		/// <summary>
		/// Same reply parsing as FTPConnection.ReadResponse, but it waits up to 500 polls of 100 ms
		/// (about 50 s) and decodes as UTF-8.
		/// </summary>
		public string ReadResponse(Socket CommandSocket)
		{

			string[] SplitMessage;
			do {
				int wait;
				for (wait = 0; wait < 500; wait++) {
					if (CommandSocket.Available != 0)
						break;
					System.Threading.Thread.Sleep(100);
				}
				if (CommandSocket.Available == 0)
					throw new SystemException("No data recieved in time");

				byte[] SocketByte = new byte[CommandSocket.Available];
				CommandSocket.Receive(SocketByte);
				string message = System.Text.Encoding.UTF8.GetString(SocketByte);
				char[] splitChars = new char[] {'\n'};
				SplitMessage = message.Split(splitChars);
			} while (SplitMessage[SplitMessage.Length - 2].Substring(3, 1) != " ");
			Trace.WriteLine(SplitMessage[SplitMessage.Length - 2]);

			return SplitMessage[SplitMessage.Length - 2];

		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override void SetLength(long value)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Before sending, a 226 already waiting on the control socket is consumed and flagged, so
		/// the end of the file does not wait for a second one. The position advances by what one
		/// Send reports. At the declared size, closing the data socket ends the upload, and the
		/// final reply is read.
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count)
		{
			if (!IsActive)
				throw new SystemException("Cant read an inactive ftp file");
		
			if (!NoFurtherResponse && ControlSocket.Available > 0) {
				string reply = ReadResponse(ControlSocket);
				int ret = int.Parse(reply.Substring(0, 3));
				if (ret != 226)
					throw new SystemException("Error uploading file");
				NoFurtherResponse = true;
			}

			CurrentPosition += DataSocket.Send(buffer, offset, count, SocketFlags.None);


		
			if (CurrentPosition == InFile.Size) {
				DataSocket.Close();
				IsActive = false;
				if (!NoFurtherResponse) {
					string reply = ReadResponse(ControlSocket);
					int ret = int.Parse(reply.Substring(0, 3));
					if (ret != 226)
						throw new SystemException("Error uploading file");
				}
			}
		}

		/// <summary>
		/// Sends ABOR only while the transfer is still active. In every case it then waits for one
		/// control reply and throws after base.Close unless that reply is 226.
		/// </summary>
		public void Close()
		{
			if (IsActive)
				ControlSocket.Send(System.Text.Encoding.UTF8.GetBytes("ABOR"));

			string reply = ReadResponse(ControlSocket);
			int ret = int.Parse(reply.Substring(0, 3));

			base.Close();
			if (ret != 226) 
				throw new SystemException("Error downloading file");
		}

	}

	/// <summary>
	/// Carries a whole boost batch over one data socket. GetnewFile and GetLastFile switch the
	/// current file and reset the position, and the same instance is returned for every file.
	/// Because reads never cross the current file's size, the next file's bytes stay queued in the
	/// socket.
	/// </summary>
	internal class BoostModeStreamer : Stream
	{

		private FTPConnection.FTPFile InFile;
		private long CurrentPosition;

		private Socket DataSocket;
		private Socket ControlSocket;
		private bool LastFile;

		public BoostModeStreamer(FTPConnection.FTPFile InFile, Socket DataSocket, Socket ControlSocket)
		{
			this.InFile = InFile;
			this.DataSocket = DataSocket;
			this.ControlSocket = ControlSocket;
	
		}

		public BoostModeStreamer(Socket DataSocket, Socket ControlSocket)
		{
			this.DataSocket = DataSocket;
			this.ControlSocket = ControlSocket;
		}

		public void GetnewFile(FTPConnection.FTPFile InFile)
		{
			this.InFile = InFile;
			CurrentPosition = 0;
		}

		public void GetLastFile(FTPConnection.FTPFile InFile)
		{
			LastFile = true;
			this.InFile = InFile;
			CurrentPosition = 0;
		}

		public override bool CanRead {
			get {
				return true;
			}
		}

		public override bool CanSeek {
			get {
				return false;
			}
		}

		public override bool CanWrite {
			get {
				return true;
			}
		}

		public override void Flush()
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override long Length {
			get {
				return InFile.Size;
			}
		}

		public override long Position {
			get {
				return CurrentPosition;
			}
			set {
				throw new Exception("The method or operation is not implemented.");
			}
		}

		/// <summary>
		/// Same clamping and polling as FtpStreamer.Read. For the last file, once its size is
		/// reached, it waits until control data appears, reads everything pending and requires the
		/// first three characters to be 226.
		/// </summary>
		public override int Read(byte[] buffer, int offset, int count)
		{
			int LenToRead = count; 
			if (CurrentPosition + count > InFile.Size)
				LenToRead = (int)(InFile.Size - CurrentPosition);
			byte[] tmpbuffer = new byte[count];
			int readcount = 0;
			while (readcount != LenToRead) {
				if (DataSocket.Available != 0) { 
					int read = DataSocket.Receive(tmpbuffer, LenToRead - readcount, SocketFlags.None);
					Array.Copy(tmpbuffer, 0, buffer, offset + readcount, read);
					readcount += read;
					CurrentPosition += read;
				} else
					System.Threading.Thread.Sleep(100);
			}

			if (LastFile && CurrentPosition == InFile.Size) {
				while (ControlSocket.Available == 0)
					;
				byte[] tmp = new byte[ControlSocket.Available];
				ControlSocket.Receive(tmp, SocketFlags.None);
				// The end of the session is read once; later reads at the end return 0.
				LastFile = false;
				DataSocket.Close();
				string message = Encoding.Default.GetString(tmp);
				Trace.WriteLine(message);
				int ret = int.Parse(message.Substring(0, 3));
				if (ret != 226)
					throw new SystemException("Error ending boost mode");
			}

			return LenToRead;

		}

		public override long Seek(long offset, SeekOrigin origin)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		public override void SetLength(long value)
		{
			throw new Exception("The method or operation is not implemented.");
		}

		/// <summary>
		/// Loops until every byte of the request has been sent. After the last file's final byte,
		/// it closes the data socket and checks the server's closing reply for 226.
		/// </summary>
		public override void Write(byte[] buffer, int offset, int count)
		{ 
			int pos = 0;
			while (pos < count) {
				pos += DataSocket.Send(buffer, offset + pos, count - pos, SocketFlags.None);
			}
			CurrentPosition += pos;
	
			if (LastFile && CurrentPosition == InFile.Size) {
				while (ControlSocket.Available == 0)
					;
				byte[] tmp = new byte[ControlSocket.Available];
				ControlSocket.Receive(tmp, SocketFlags.None);
				DataSocket.Close();
				string message = Encoding.Default.GetString(tmp);
				Trace.WriteLine(message);
				int ret = int.Parse(message.Substring(0, 3));
				if (ret != 226)
					throw new SystemException("Error ending boost mode");
			
			}

		}
	}
}
