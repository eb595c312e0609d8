using System;
using System.IO;
#if !MONO
#if !(NETCORE || NET5_0_OR_GREATER || NETSTANDARD)
#endif
#endif
using System.Runtime.ExceptionServices;
using System.Text.RegularExpressions;
using System.Security.Permissions;
using System.Threading.Tasks;
using SshClient;

namespace SshClient
{
	internal class ScpClient : IAuthSettings
	{
		private static byte[] AckBytes = new byte[] { 0 };
		private static char PathSeparator = FileInfoHelper.uI();
		private int actionCode = 0;
		private Channel scpChannel;
		private IDataStream downloadStream;
		private IDataStream outputStream;
		private IDataStream uploadStream;
		private IScpComponent events;
		private string remotePath = "";
		private string remoteFile = "";
		private string localFile = "";

		private bool interrupted;
		private long expectedSize = -1;
		private string currentLocalFile = "";
		private string currentFileName = "";
		private string currentRemotePath = "";
		private long receivedSize;
		private string filePermissions = "0600";

		private string directoryPermissions = "0700";
		private bool overwrite;
		private bool expectingData;
		private ByteWriter responseBuffer = new ByteWriter();
		private bool recursiveMode = false;
		private bool channelOpen = false;
		private bool ignoreWarning = true;
		private int serverResponseWindow = 20;
		private int lastModifiedTime = 0;
		private int lastAccessedTime = 0;
		private bool preserveFileTime = true;
		// Set in the flow of a running action (the events it raises run in that flow, on whatever
		// thread its awaits resumed) and where a download's data arrive on the receive thread: an
		// Interrupt made from those events must not wait for the action to end.
		private static readonly System.Threading.AsyncLocal<ScpClient> actionFlow = new System.Threading.AsyncLocal<ScpClient>();

		public ScpClient(Object sender, Object container) : base(sender, container)
		{
			if (sender is IScpComponent)
			{
				this.events = (IScpComponent)sender;
			}
			this.ResetTransferState();
		}
		private void ResetTransferState()
		{
			this.actionCode = 0;
			this.scpChannel = null;
			this.remotePath = "";
			this.remoteFile = "";
			this.localFile = "";
			this.interrupted = false;
			this.expectedSize = -1;
			this.currentLocalFile = "";
			this.currentFileName = "";
			this.currentRemotePath = "";
			this.receivedSize = 0;
			this.filePermissions = "0600";
			this.directoryPermissions = "0700";
			this.overwrite = false;
			this.expectingData = false;
			this.responseBuffer = new ByteWriter();
			this.recursiveMode = false;
			this.channelOpen = false;
			this.ignoreWarning = true;
			this.serverResponseWindow = 20;
			this.lastModifiedTime = 0;
			this.lastAccessedTime = 0;
			this.preserveFileTime = true;

			if (this.downloadStream != null)
			{
				try
				{
					this.downloadStream.Bz();
				}
				catch (System.IO.IOException)
				{
				}
				this.downloadStream = null;
			}
			if (this.outputStream != null)
			{
				try
				{
					this.outputStream.Bz();
				}
				catch (System.IO.IOException)
				{
				}
				this.outputStream = null;
			}
			if (this.uploadStream != null)
			{
				try
				{
					this.uploadStream.Bz();
				}
				catch (System.IO.IOException)
				{
				}
				this.uploadStream = null;
			}
			((ProtocolBase)this).i("UTF-8");
		}

		public override void AttachEvents(Object sender)
		{
			if (sender is IScpComponent)
			{
				this.events = (IScpComponent)sender;
			}
			base.AttachEvents(sender);
		}

		public async Task RunStepAsync(int action)
		{
			await this.ExecuteActionAsync(action);
		}

		public void SetLocalFile(string value)
		{
			this.localFile = value;
		}

		public string GetLocalFile()
		{
			return this.localFile;
		}

		public string GetRemoteDirectory()
		{
			return this.remotePath;
		}

		public void SetRemoteDirectory(string value)
		{
			this.remotePath = value;
		}

		public void SetRemoteFile(string value)
		{
			this.remoteFile = value;
		}

		public string GetRemoteFile()
		{
			return this.remoteFile;
		}

		public bool GetOverwrite()
		{
			return this.overwrite;
		}

		public void SetOverwrite(bool value)
		{
			this.overwrite = value;
		}

		public string GetFilePermissions()
		{
			return this.filePermissions;
		}

		public void SetFileMode(string value)
		{
			this.filePermissions = value != null ? value : "";
		}

		public override async Task RunReceiveLoopAsync()
		{
			await base.RunReceiveLoopAsync();
			this.ResetTransferState();
		}

		public async Task LogoffAsync()
		{
			await this.ExecuteActionAsync(2);
		}

		public async Task StartDownloadAsync()
		{
			await this.ExecuteActionAsync(3);
		}

		public async Task StartUploadAsync()
		{
			await this.ExecuteActionAsync(4);
		}

		public override async Task ReenterAsync()
		{
			await this.ExecuteActionAsync(0);
		}

		protected internal override async Task NegotiateAsync()
		{
			await this.ExecuteActionAsync(1);
		}

		public async Task SetDownloadStreamAsync(IDataStream stream)
		{
			this.downloadStream = stream;
		}

		public async Task SetUploadStreamAsync(IDataStream stream)
		{
			this.uploadStream = stream;
		}

		protected internal override async Task<string> HandleRequestAsync(AuthRequest request)
		{
			if (request.W("RecursiveMode"))
			{
				if (request.U())
				{
					return this.recursiveMode.ToString();
				}
				this.recursiveMode = request.m();
				return "";
			}
			if (request.W("DirectoryPermissions"))
			{
				if (request.U())
				{
					return this.directoryPermissions;
				}
				this.directoryPermissions = request.d();
				return "";
			}
			if (request.W("IgnoreWarning"))
			{
				if (request.U())
				{
					return this.ignoreWarning.ToString();
				}
				this.ignoreWarning = request.m();
				return "";
			}
			if (request.W("ServerResponseWindow"))
			{
				if (request.U())
				{
					return this.serverResponseWindow.ToString();
				}
				this.serverResponseWindow = request.V();
				return "";
			}
			if (request.W("LastModifiedTime") && request.U())
			{
				return this.FormatFileTime(this.lastModifiedTime);
			}
			if (request.W("LastAccessedTime") && request.U())
			{
				return this.FormatFileTime(this.lastAccessedTime);
			}
			if (request.W("PreserveFileTime"))
			{
				if (request.U())
				{
					return this.preserveFileTime.ToString();
				}
				this.preserveFileTime = request.m();
				return "";
			}
			return await base.HandleRequestAsync(request);
		}

		internal override async Task ProcessLoopAsync()
		{
			if (this.interrupted)
			{
				return;
			}
			this.interrupted = true;
			if ((object)((IConnectionFlush)this).E() == (object)BufferPool.h() || actionFlow.Value == this)
			{
				return;
			}
			BufferPool.d(this.age);
			while (this.IsTransferring())
			{
				await ((IConnectionFlush)this).J();
			}
		}

		private bool IsTransferring()
		{
			return this.actionCode == 3 || this.actionCode == 4;
		}

		private void CheckInterrupted()
		{
			if (this.interrupted)
			{
				throw new SshException(301, "Interrupted.");
			}
		}

		private async Task WaitResponseWindowAsync()
		{
			for (int i = 0; i < (this.serverResponseWindow / 20); i++)
			{
				await ((IConnectionFlush)this).J();
			}
		}

		private async Task ExecuteActionAsync(int action)
		{
			int previousAction = this.actionCode;
			if (action == 0)
			{
				await this.ProcessLoopAsync();
				return;
			}
			if (this.actionCode != 0)
			{
				throw new SshException(143, "Busy performing current action.");
			}
			if (action != 1 && action != 2 && !this.IsConnected())
			{
				await this.RunStepAsync(1);
			}
			this.actionCode = action;
			this.interrupted = false;
			actionFlow.Value = this;
			this.RA();
			try
			{
				switch (action)
				{
					case 1:
						await this.CloseScpChannelAsync();
						await base.NegotiateAsync();
						this.RA();
						break;
					case 2:
						await this.CloseScpChannelAsync();
						await this.CloseAsync();
						break;
					case 3:
						await this.DownloadAsync();
						break;
					case 4:
						await this.UploadAsync();
						break;
				}
			}
			catch (SshException x)
			{
				this.r((Exception)x);
			}
			finally
			{
				this.c();
				this.actionCode = previousAction;
				((ProtocolBase)this).y();
			}
		}

		private async Task StartScpCommandAsync(string arguments) {
			await this.CloseScpChannelAsync();
			this.responseBuffer = new ByteWriter();
			Channel session = await this.RequestServiceAsync("session");
			this.scpChannel = session;
			string command;
			command = "scp " + arguments;
			this.LogInfo("SCP command: " + command);
			await this.StartServiceAsync(this.scpChannel, "exec", command);
			this.channelOpen = true;
		}

		private async Task FinishCommandAsync()
		{
			await this.CloseScpChannelAsync();
		}

		private async Task UploadDirectoryAsync(string pattern, string localDir, string remoteDir) {
			if (localDir.Equals("")) localDir = ".";
			FileInfoHelper directory = null;
			try {
				directory = new FileInfoHelper(localDir).V();
			}
			catch (IOException ex) {
				string strErr = "Cannot open LocalFile: " + SshException.E(ex);
				this.RaiseError2(303, strErr, localDir, "", remoteDir);
			}
			string[] entries = directory != null ? directory.uG() : null;
			if (entries != null) {
				for (int i = 0; i < entries.Length; i++) {
					string name = entries[i];
					this.CheckInterrupted();
					await this.ReadPacketAsync(1);

					string localPath = ScpClient.AppendSeparator(localDir, ScpClient.PathSeparator) + name;
					string remoteItem = ScpClient.AppendSeparator(remoteDir, '/') + name;
					try {
						FileInfoHelper item = new FileInfoHelper(localPath);
						if (item.uS()) {
							if (this.recursiveMode) {
								string[] permissions = new string[]{ this.directoryPermissions };
								this.RaiseStartTransfer(0, localPath, "", remoteItem, permissions);
								string line = "D" + permissions[0] + " 0 " + name + "\n";
								await this.SendKexPacketAsync(this.scpChannel, ArrayHelper.jb(line));
								await this.UploadDirectoryAsync(pattern, localPath, remoteItem);
								line = "E\n";
								await this.SendKexPacketAsync(this.scpChannel, ArrayHelper.jb(line));

								this.NotifyEndTransfer(0, localPath, "", remoteItem);
							}
						} else if (WildcardMatcher.y(name, pattern, !(ScpClient.PathSeparator == '/'))) {
							await this.UploadFileAsync(localPath, remoteItem);
						}
					} catch (SshException x) {
						if (x.d() == 1001) {
							throw x;
						}
						this.RaiseError2(x.d(), x.a(), localPath, name, remoteDir);
					}
				}
			}
		}

		private async Task UploadFileAsync(string localPath, string remoteTarget) {
			FileInfoHelper file = new FileInfoHelper(localPath);
			if (!file.q()) {
				throw new SshException(305, "Could not open file \"" + localPath + "\".");
			}
			IDataStream fileStream = null;
			try {
				fileStream = new FileReaderStream(localPath);
			}
			catch (IOException ex) {
				string errMsg = "Cannot open LocalFile: " + SshException.E(ex);
				throw new SshException(303, errMsg);
			}
			try {
				this.UpdateFileTime(localPath, true);
				await this.SendFileAsync(fileStream, localPath, ScpClient.GetFileNamePart(remoteTarget), ScpClient.GetParentPath(remoteTarget), file.H());
			}
			finally {
				try {
					fileStream.Bz();
				}
				catch (IOException) {
				}
			}
		}

		private async Task SendFileAsync(IDataStream input, string localPath, string targetFile, string targetPath, long fileSize) {
			string[] permissions = new string[] { this.filePermissions };
			this.RaiseStartTransfer(0, localPath, targetFile, targetPath, permissions);
			if (this.preserveFileTime) {
				string timePacket = "T" + this.lastModifiedTime.ToString() + " 0 " + this.lastAccessedTime.ToString() + " 0\n";
				await this.SendKexPacketAsync(this.scpChannel, ArrayHelper.jb(timePacket));

				string timeResponse = await this.ReadResponseAsync();
				if (!ScpClient.IsEmpty(timeResponse)) {
					throw new SshException(1103, "SCP protocol error. " + timeResponse + ".");
				}
			}
			string cmd = "C" + permissions[0] + " " + fileSize.ToString() + " " + targetFile + "\n";
			await this.SendKexPacketAsync(this.scpChannel, ArrayHelper.jb(cmd));
			string response = await this.ReadResponseAsync();
			if (!ScpClient.IsEmpty(response)) {
				throw new SshException(1103, "SCP protocol error. " + response + ".");
			}
			SshException failure = null;
			try {
				long sent = 0;
				await this.WaitResponseWindowAsync();
				((IConnectionFlush)this).i(0);
				while (sent < fileSize) {
					if (!this.IsConnected()) {
						string disconnected = "Encountered error while waiting for packet: server disconnected.";
						throw new SshException(1001, disconnected);
					}
					this.ProcessPendingResponses();
					this.CheckInterrupted();
					((ProtocolBase)this).y();
					byte[] databuf = new byte[1024];
					int read = await input.W(databuf, 0, databuf.Length);
					if (read < 0) {
						break;
					}
					await this.SendChannelDataWindowAsync(this.scpChannel, databuf, 0, read);
					((IConnectionFlush)this).i(0);

					sent += read;
					if ((sent % 262144) == 0) {
						await ((IConnectionFlush)this).J();
					}
					byte[] data = ArrayHelper.L(databuf, 0, read);
					int progress = fileSize != 0 ? (int)((double)sent / (double)fileSize * 100.0) : -1;
					this.RaiseTransfer(0, localPath, targetFile, targetPath, sent, progress, data);
				}
				this.NotifyEndTransfer(0, localPath, targetFile, targetPath);
				await this.SendKexPacketAsync(this.scpChannel, ScpClient.AckBytes);

				await this.ReadResponseAsync();
			}
			catch (IOException ex) {
				string readError = "Cannot read file: " + SshException.E(ex);
				throw new SshException(305, readError);
			}
			catch (SshException x) {
				failure = x;
			}
			if (failure != null) {
				await this.ReadLineAsync(true);
				throw failure;
			}
		}

		private async Task UploadAsync() {
			if (ScpClient.IsEmpty(this.remoteFile) && ScpClient.IsEmpty(this.remotePath)) {
				string message = "You must set RemoteFile or RemotePath before attempting a download or upload.";
				throw new SshException(1101, message);
			}
			if (this.uploadStream == null && ScpClient.IsEmpty(this.localFile)) {
				string message = "You must set LocalFile or UploadStream before attempting to upload.";
				throw new SshException(1101, message);
			}
			string target = ScpClient.AppendSeparator(this.remotePath, '/') + this.remoteFile;

			bool isDir = false;
			string options = "-t" + (this.preserveFileTime ? "p" : "") + (this.recursiveMode ? "r " : " ");
			Exception error = null;

			try {
				if (this.uploadStream != null) {
					await this.StartScpCommandAsync(options + ScpClient.QuotePath(target));
					try {
						long fileSize = 0;
						try {
							fileSize = this.uploadStream.lR();
						}
						catch (IOException) {
						}
						this.UpdateFileTime("", true);
						await this.SendFileAsync(this.uploadStream, "", ScpClient.GetFileNamePart(target), ScpClient.GetParentPath(target), fileSize);
					}
					finally {
						if (((HttpProxyConnection)this).isSecure) {
							try {
								this.uploadStream.Bz();
							}
							catch (IOException) {
							}
						}
					}
				} else {
					string localDir = "";
					string pattern = "*";
					if (ScpClient.HasWildcard(this.localFile)) {
						isDir = true;
						localDir = ScpClient.GetParentPath(this.localFile);
						pattern = ScpClient.GetFileNamePart(this.localFile);
					} else {
						FileInfoHelper localInfo = new FileInfoHelper(this.localFile);
						if (localInfo.uS()) {
							isDir = true;
							localDir = this.localFile;
						}
					}
					if (isDir) {
						target = ScpClient.GetParentPath(target);
						await this.StartScpCommandAsync(options + ScpClient.QuotePath(ScpClient.AppendSeparator(target, '/')));
						await this.UploadDirectoryAsync(pattern, localDir, target);
					} else {
						await this.StartScpCommandAsync(options + ScpClient.QuotePath(target));
						await this.UploadFileAsync(this.localFile, target);
					}
				}
			}
			catch (Exception ex) {
				error = ex;
			}
			await this.FinishCommandAsync();
			if (error != null) {
				ExceptionDispatchInfo.Capture(error).Throw();
			}
		}

		private async Task DownloadAsync()
		{
			if (this.downloadStream == null && ScpClient.IsEmpty(this.localFile)) {
				string message = "You must set LocalFile or DownloadStream before attempting to download.";
				throw new SshException(1101, message);
			}
			if (ScpClient.IsEmpty(this.remoteFile) && ScpClient.IsEmpty(this.remotePath)) {
				string message = "You must set RemoteFile or RemotePath before attempting a download or upload.";
				throw new SshException(1101, message);
			}
			string source = ScpClient.AppendSeparator(this.remotePath, '/') + this.remoteFile;

			string options = "-f" + (this.preserveFileTime ? "p" : "") + (this.recursiveMode ? "r " : " ");
			bool isDir = this.recursiveMode || ScpClient.HasWildcard(source);
			this.lastError = null;
			await this.StartScpCommandAsync(options + ScpClient.QuotePath(source));

			this.HandleTransferError(this.lastError, "", "", "", false);
			await this.SendKexPacketAsync(this.scpChannel, ScpClient.AckBytes);

			Exception error = null;
			try {
				ByteQueue directories = new ByteQueue();
				// What the server sent before its EOF is still read once the channel has closed.
				while (this.IsConnected() && (this.channelOpen || this.responseBuffer.J() > 0)) {
					this.currentLocalFile = "";
					this.currentFileName = "";
					this.currentRemotePath = "";
					this.expectedSize = -1;
					this.expectingData = false;
					this.receivedSize = 0;
					this.lastError = null;
					string line = "";
					while (ScpClient.IsEmpty(line) && this.channelOpen) {
						try {
							line = await this.ReadResponseAsync();
						} catch (SshException x) {
							this.HandleTransferError(x, "", "", "", this.ignoreWarning && isDir && x.d() == 1104);
						}
					}

					if (!this.channelOpen) {
						try {
							await this.ReadLineAsync(true);
						} catch (SshException x) {
							this.HandleTransferError(x, "", "", "", this.ignoreWarning && isDir && x.d() == 1104);
						}
						break;
					}
					this.HandleTransferError(this.lastError, "", "", "", false);
					if (line.StartsWith("T", StringComparison.Ordinal)) {
						StringTokenizer fields = new StringTokenizer(ArrayHelper.WU(line, 1), " ");
						this.lastModifiedTime = 0;
						this.lastAccessedTime = 0;
						while (fields.c()) {
							string field = fields.J();
							if (field.Trim().Length == 0) {
								continue;
							}
							try {
								if (this.lastModifiedTime == 0) {
									this.lastModifiedTime = int.Parse(field);
								}
								else if (this.lastAccessedTime == 0) {
									this.lastAccessedTime = int.Parse(field);
								}
								else {
									break;
								}
							}
							catch (Exception) {
							}
						}
						await this.SendKexPacketAsync(this.scpChannel, ScpClient.AckBytes);
						continue;
					}
					if (line.StartsWith("E", StringComparison.Ordinal)) {
						this.currentRemotePath = ScpClient.BuildPath(ScpClient.GetParentPath(source), directories, '/');
						this.currentLocalFile = ScpClient.BuildPath(this.localFile, directories, ScpClient.PathSeparator);
						this.NotifyEndTransfer(1, this.currentLocalFile, "", this.currentRemotePath);
						directories.RemoveAt(directories.Count - 1);
						await this.SendKexPacketAsync(this.scpChannel, ScpClient.AckBytes);
						continue;
					}
					string header = line.Trim();
					int space = header.IndexOf(' ');
					string mode = ArrayHelper.a(header, 1, space);
					header = ArrayHelper.WU(header, space + 1);
					space = header.IndexOf(' ');
					long size = ArrayHelper.Wx(ArrayHelper.a(header, 0, space), 10);
					string name = ArrayHelper.WU(header, space + 1);
					if ((line.StartsWith("D", StringComparison.Ordinal) || line.StartsWith("C", StringComparison.Ordinal)) && !ScpClient.IsPlainName(name)) {
						throw new SshException(1103, "SCP protocol error. Invalid file name: " + name);
					}
					if (line.StartsWith("D", StringComparison.Ordinal)) {
						directories.Add(name);

						this.currentRemotePath = ScpClient.BuildPath(ScpClient.GetParentPath(source), directories, '/');
						this.currentLocalFile = ScpClient.BuildPath(this.localFile, directories, ScpClient.PathSeparator);
						this.directoryPermissions = mode;
						this.RaiseStartTransfer(1, this.currentLocalFile, "", this.currentRemotePath, new string[] { mode });

						FileInfoHelper localFolder = new FileInfoHelper(this.currentLocalFile);
						localFolder.uX();
						await this.SendKexPacketAsync(this.scpChannel, ScpClient.AckBytes);
						continue;
					}
					if (line.StartsWith("C", StringComparison.Ordinal)) {
						this.currentRemotePath = ScpClient.BuildPath(ScpClient.GetParentPath(source), directories, '/');
						this.currentFileName = name;
						bool targetIsDir = false;
						if (!isDir) {
							this.currentLocalFile = this.localFile;
							targetIsDir = new FileInfoHelper(this.currentLocalFile).uS();
						}
						if (isDir || targetIsDir) {
							this.currentLocalFile = ScpClient.BuildPath(this.localFile, directories, ScpClient.PathSeparator) + this.currentFileName;
						}
						this.RaiseStartTransfer(1, this.currentLocalFile, this.currentFileName, this.currentRemotePath, new string[] { mode });
						this.expectedSize = size;
						this.filePermissions = mode;
					} else {
						string protocolError = "SCP protocol error. " + ArrayHelper.WU(line, 1);
						this.HandleTransferError(new SshException(1103, protocolError), "", "", "", false);
						continue;
					}
					this.CheckInterrupted();
					bool ownsStream = false;
					this.outputStream = this.downloadStream;
					if (this.outputStream == null) {
						FileInfoHelper target = new FileInfoHelper(this.currentLocalFile);
						if (!this.overwrite && target.q()) {
							string existsError = "Cannot download file: LocalFile exists and Overwrite is set to false.";
							this.HandleTransferError(new SshException(1102, existsError), this.currentLocalFile, this.currentFileName, this.currentRemotePath, isDir);
							await this.SendScpWarningAsync(existsError);
							continue;
						}
						IOException createError = null;
						try {
							this.outputStream = new FileWriterStream(this.currentLocalFile, !this.overwrite);
						} catch (IOException ex) {
							createError = ex;
						}
						if (createError != null) {
							string createMessage = "Cannot create file: " + SshException.E(createError);
							this.HandleTransferError(new SshException(306, createMessage), "", "", "", isDir);
							await this.SendScpWarningAsync(createMessage);
							continue;
						}
						ownsStream = true;
					}

					Exception transferError = null;
					try {
						try {
							this.expectingData = true;
							await this.SendKexPacketAsync(this.scpChannel, ScpClient.AckBytes);
							while (this.expectingData && this.lastError == null) {
								await ((IConnectionFlush)this).J();
								if (!this.IsConnected()) {
									string disconnected = "Encountered error while waiting for packet: server disconnected.";
									throw new SshException(1001, disconnected);
								}
								this.CheckInterrupted();
								if (this.HandleTransferError(this.lastError, this.currentLocalFile, this.currentFileName, this.currentRemotePath, isDir)) {
									break;
								}
							}
							await this.SendKexPacketAsync(this.scpChannel, ScpClient.AckBytes);
							this.NotifyEndTransfer(1, this.currentLocalFile, this.currentFileName, this.currentRemotePath);
						} catch (SshException x) {
							transferError = x;
						}
					} catch (Exception ex) {
						transferError = ex;
					}

					this.expectingData = false;
					if (this.outputStream != null) {
						try {
							await this.outputStream.V();
						} catch (IOException) {
						}
						if (ownsStream) {
							try {
								this.outputStream.Bz();
							} catch (IOException) {
							}
						}
						this.outputStream = null;
					}
					if (transferError != null) {
						ExceptionDispatchInfo.Capture(transferError).Throw();
					}
					if (ownsStream) this.UpdateFileTime(this.currentLocalFile, false);
					if (this.lastError != null && this.lastError.d() == 301) {
						throw this.lastError;
					}
				}
				if (this.downloadStream != null && ((HttpProxyConnection)this).isSecure) {
					try {
						this.downloadStream.Bz();
					} catch (IOException) {
					}
				}
			}
			catch (Exception ex) {
				error = ex;
			}
			await this.FinishCommandAsync();
			if (error != null) {
				ExceptionDispatchInfo.Capture(error).Throw();
			}
		}

		private async Task CloseScpChannelAsync()
		{
			try {
				try {
					if (this.scpChannel != null) {
						await this.SendEofAsync(this.scpChannel);
					}
				}
				catch (Exception) {
				}
			}
			finally {
				this.scpChannel = null;
			}
		}

		private async Task SendScpWarningAsync(string message)
		{
			ByteWriter buffer = new ByteWriter();
			buffer.d(1);
			buffer.P(message);
			buffer.E(Defaults.afn);
			await this.SendKexPacketAsync(this.scpChannel, buffer.c());
		}

		private async Task<string> ReadResponseAsync()
		{
			return await this.ReadLineAsync(false);
		}

		private async Task<string> ReadLineAsync(bool once)
		{
			string line = "";
			while (this.channelOpen || once) {
				await ((IConnectionFlush)this).J();
				if (this.responseBuffer.J() > 0) {
					int end;
					if (this.responseBuffer.T(0) == 0) {
						this.responseBuffer.r(0, 1);
						return line;
					}
					if (this.responseBuffer.T(0) == 1 || this.responseBuffer.T(0) == 2) {
						end = this.responseBuffer.r(Defaults.afn);
						if (end > 0) {
							string message = ArrayHelper.jI(this.responseBuffer.U(1, end));
							int code = this.responseBuffer.T(0) == 1 ? 1104 : 1103;
							this.responseBuffer.r(0, end + 1);
							throw new SshException(code, message);
						}
					} else {
						end = this.responseBuffer.r(Defaults.afn);
						if (end > 0) {
							line = ArrayHelper.jI(this.responseBuffer.U(0, end));
							this.responseBuffer.r(0, end + 1);
							return line;
						}
					}
				}
				if (once) {
					return line;
				}
				if (!this.IsConnected()) {
					string disconnected = "Encountered error while waiting for packet: server disconnected.";
					throw new SshException(1001, disconnected);
				}
			}
			return line;
		}

		private void ProcessPendingResponses() {
			if (this.responseBuffer.J() > 0) {
				int end = -1;
				if (this.responseBuffer.T(0) == 0) {
					this.responseBuffer.r(0, 1);
				} else if (this.responseBuffer.T(0) == 1 || this.responseBuffer.T(0) == 2) { 
					end = this.responseBuffer.r(Defaults.afn);
					if (end > 0) {
						string message = ArrayHelper.jI(this.responseBuffer.U(1, end));
						int code = this.responseBuffer.T(0) == 1 ? 1104 : 1103;
						this.responseBuffer.r(0, end + 1);
						throw new SshException(code, message);
					}
				} else {
					end = this.responseBuffer.r(Defaults.afn);
					if (end > 0) {
						this.responseBuffer.r(0, end + 1);
					}
				}
			}
		}

		private bool HandleTransferError(SshException x, string localPath, string fileName, string remoteItem, bool report) {
			if (x != null) {
				if (report) {
					this.RaiseError2(x.d(), x.a(), localPath, fileName, remoteItem);
				} else {
					throw x;
				}
				return true;
			} else return false;
		}

		private string FormatFileTime(int seconds)
		{
			return new FileTimeConverter(seconds * 1000L).r("MM/dd/yyyy HH:mm:ss");
		}

		private void UpdateFileTime(string path, bool read)
		{
			if (read) {
				this.lastModifiedTime = this.lastAccessedTime = 0;
				if (this.preserveFileTime) {
					if (new FileInfoHelper(path).q()) {
						FileInfoHelper file = new FileInfoHelper(path);
						this.lastModifiedTime = (int)(file.o() / 1000L);
						this.lastAccessedTime = this.lastModifiedTime;
					} else {
						this.lastModifiedTime = (int)(new FileTimeConverter().k() / 1000L);
						this.lastAccessedTime = this.lastModifiedTime;
					}
				}
			} else {
				try {
					if (this.preserveFileTime) {
						long milliseconds = this.lastModifiedTime * 1000L;
						new FileInfoHelper(path).x(milliseconds);
					}
				} catch (Exception) {
					this.NotifyStatus(1105, "Failed to set the file time.(file:" + path + ")");
				}
			}
		}

		private static bool IsEmpty(string value)
		{
			return value == null || !(value.Length > 0);
		}

		private static bool IsPlainName(string name)
		{
			if (ScpClient.IsEmpty(name) || name == "." || name == "..") return false;
			return name.IndexOf('/') < 0 && name.IndexOf('\\') < 0 && name.IndexOf(ScpClient.PathSeparator) < 0;
		}

		private static string BuildPath(string path, ByteQueue parts, char separator)
		{
			path = ScpClient.AppendSeparator(path, separator);
			for (int i = 0; i < parts.Count; i++) {
				path = path + (string)parts[i] + separator.ToString();
			}
			return path;
		}

		private static string AppendSeparator(string path, char separator)
		{
			if (ScpClient.IsEmpty(path)) {
				return "";
			}
			char last = path[path.Length - 1];
			if (last == ScpClient.PathSeparator || last == '/') return path;
			return path + separator.ToString();
		}

		private static string QuotePath(string path)
		{
			if (ScpClient.IsEmpty(path)) return path;
			if (path[0] == '"' && path[path.Length - 1] == '"') return path;
			if (path.IndexOf(' ') < 0 && path.IndexOf('\\') < 0) return path;
			return "\"" + path + "\"";
		}

		public static bool HasWildcard(string path)
		{
			for (int i = 0; i < path.Length; i++) {
				char ch = path[i];
				if (ch == '?' || ch == '*' || ch == '<') return true;
			}
			return false;
		}

		private static int LastSeparatorIndex(string path)
		{
			int backslash = path.LastIndexOf('\\');
			int slash = path.LastIndexOf('/');
			if (backslash > slash) slash = backslash;
			return slash;
		}

		private static string GetParentPath(string path)
		{
			int index = ScpClient.LastSeparatorIndex(path);
			if (index == 0) return ArrayHelper.a(path, 0, 1);
			if (index == -1) return "";
			if (index > 1 && path[index - 1] == ':') return ArrayHelper.a(path, 0, index + 1);
			return ArrayHelper.a(path, 0, index);
		}

		private static string GetFileNamePart(string path)
		{
			int index = ScpClient.LastSeparatorIndex(path);
			if (index == -1) {
				return path;
			}
			return ArrayHelper.WU(path, index + 1);
		}

		protected internal override async Task OnChannelClosedAsync(Channel channel)
		{
			if (channel == this.scpChannel) this.channelOpen = false;
			return;
		}

		protected internal override async Task SendChannelCloseAsync(Channel channel)
		{
			if (channel == this.scpChannel) this.channelOpen = false;
			return;
		}

		public override async Task SendErrorAsync(int client, string host) {
			if (this.events != null)
			{
				this.events.FireConnected(client, host);
			}
			return;
		}
		public override void NotifyReply(String host, int port, String protocol, String description)
		{
			if (this.events != null)
			{
				this.events.FireConnectionStatus(host, port, protocol);
			}
		}

		public override async Task ForwardAsync(int client, string host)
		{
			if (this.events != null)
			{
				this.events.FireDisconnected(client, host);
			}
			return;
		}

		public void NotifyEndTransfer(int direction, string localPath, string fileName, string remoteItem)
		{
			if (this.events != null)
			{
				this.events.FireEndTransfer(direction, localPath, fileName, remoteItem);
			}
		}

		public override void NotifyStatus(int errorCode, string description)
		{
			this.RaiseError2(errorCode, description, "", "", "");
		}

		public void RaiseError2(int errorCode, string description, string localPath, string fileName, string remoteItem)
		{
			if (this.events != null)
			{
				this.events.FireError(errorCode, description, localPath, fileName, remoteItem);
			}
		}

		public void RaiseStartTransfer(int direction, string localPath, string fileName, string remoteItem, String[] permissions)
		{
			if (this.events != null)
			{
				this.events.FireStartTransfer(direction, localPath, fileName, remoteItem, permissions);
			}
		}
		
		public void RaiseTransfer(int direction, string localPath, string fileName, string remoteItem, long bytesTransferred, int percentDone, byte[] data)
		{
			if (this.events != null)
			{
				this.events.FireTransfer(direction, localPath, fileName, remoteItem, bytesTransferred, percentDone, data);
			}
		}

		protected internal override async Task SendChannelDataAsync(Channel channel, SftpPacket chunk)
		{
			byte[] buffer = chunk.pH();
			if (channel != this.scpChannel) return;
			if(this.actionCode == 3 && this.expectingData) {
				actionFlow.Value = this;
				try {
					int length = (int)System.Math.Min(this.expectedSize - this.receivedSize, buffer.Length);
					this.receivedSize += length;
					if (this.outputStream != null)
					{
						await this.outputStream.c(buffer, 0, length);
					}
					buffer = ArrayHelper.L(buffer, 0, length);
					int progress = this.expectedSize != 0 ? (int)((double)this.receivedSize / (double)this.expectedSize * 100.0) : -1;
					this.RaiseTransfer(1, this.currentLocalFile, this.currentFileName, this.currentRemotePath, this.receivedSize, progress, buffer);
					if (this.receivedSize >= this.expectedSize)
					{
						this.expectingData = false;
					}
				}
				catch (IOException ex) {
					string strErr = "Cannot write LocalFile: " + SshException.E(ex);
					this.lastError = new SshException(304, strErr);
					this.expectingData = false;
				}
			}
			else if (buffer.Length != 0)
			{
				this.responseBuffer.E(buffer);
			}
		}
	}
}
