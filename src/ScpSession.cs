/*
 * Runs SCP file copies over one session, either as the receiving side (download, kdl 1) or the
 * sending side (upload, kdl 2). Callers set the options first, then call BuildCommand, whose
 * command StartCommand sends as an "exec" request. RunDownload and RunUpload then advance a step
 * value held in p; when b holds, each call makes one loop pass and ContinueTransfer re-enters the
 * active one. Downloads parse T, D, C and E control lines that ReadResponse takes from
 * receiveBuffer, while OnDataReceived writes file bodies into outputFile under the kdm lock.
 * Uploads first build uploadQueue from files and directory markers, then send a header and
 * 1024-byte chunks for the head of the queue. Errors are kept in kdn, passed to i.r, and thrown at
 * the end only when b is false.
 */
using System;
using System.Security.Cryptography.X509Certificates;
namespace SshClient
{
	internal sealed class ScpSession : SessionBase2
	{
		private bool overwrite = false;
		private bool recursive = false;
		private bool continueOnError = true;
		private bool preserveTimes = false;
		private bool ownsOutputFile = false;
		/// <summary>
		/// Set when step 3 has readied a target and cleared by OnDataReceived once fileSize bytes
		/// have arrived; while it holds, incoming packets are file body rather than protocol text.
		/// </summary>
		private bool receivingData = false;
		private int keepAliveInterval = 20;
		private int accessTime = 0;
		private int modificationTime = 0;
		/// <summary>
		/// Size from the current C header or upload item; StartNextEntry puts it back to -1 between
		/// entries.
		/// </summary>
		private long fileSize = -1;
		private long bytesTransferred = 0;
		private string command = "";
		private string remoteDirectory = "";
		private string fileName = "";
		private string localPath = "";
		private string fileMode = "0600";
		private string directoryMode = "0700";
		private string currentLocalFile = "";
		private string currentRemoteFile = "";
		private string currentRemotePath = "";
		private string controlLine = "";
		private StreamHandle sourceFile = null;
		private StreamHandle inputStream = null;
		private StreamHandle outputFile = null;
		private PacketBuffer receiveBuffer = new PacketBuffer();
		/// <summary>
		/// Names from D lines not yet closed by an E line, outermost first; BuildPath appends them
		/// to the local and remote base paths.
		/// </summary>
		private ByteQueue directoryStack = new ByteQueue();
		/// <summary>
		/// Null while no upload runs; RunUpload builds it on its first call and sets it back to
		/// null when the upload completes.
		/// </summary>
		private ByteQueue uploadQueue = null;
		/// <summary>
		/// One byte left at zero, the SCP acknowledgement this class passes to vS.
		/// </summary>
		private static byte[] AckByte = new byte[1];
		/// <summary>
		/// Local separator from LocalFileInfo2.ML(); AppendSeparator and IsPlainEntryName treat it
		/// alongside '/'.
		/// </summary>
		private static char PathSeparator = LocalFileInfo2.ML();
		public ScpSession(string name) : base(name)
		{
		}
		public void SetOverwrite(bool value)
		{
			overwrite = value;
		}
		public void SetRecursive(bool value)
		{
			recursive = value;
		}
		public void SetContinueOnError(bool value)
		{
			continueOnError = value;
		}
		public void SetPreserveTimes(bool value)
		{
			preserveTimes = value;
		}
		public void SetKeepAliveInterval(int value)
		{
			keepAliveInterval = value;
		}
		public void SetRemoteDirectory(string value)
		{
			remoteDirectory = value;
		}
		public void SetFileName(string value)
		{
			fileName = value;
		}
		public void SetLocalPath(string value)
		{
			localPath = value;
		}
		public void SetFileMode(string value)
		{
			fileMode = value;
		}
		public void SetDirectoryMode(string value)
		{
			directoryMode = value;
		}
		public void SetSourceFile(StreamHandle value)
		{
			sourceFile = value;
		}
		public void SetInputStream(StreamHandle value)
		{
			inputStream = value;
		}
		public bool IsOverwrite()
		{
			return overwrite;
		}
		public bool IsRecursive()
		{
			return recursive;
		}
		public bool IsContinueOnError()
		{
			return continueOnError;
		}
		public bool IsPreserveTimes()
		{
			return preserveTimes;
		}
		public int GetKeepAliveInterval()
		{
			return keepAliveInterval;
		}
		public string GetCommand()
		{
			return command;
		}
		public string GetAccessTimeText()
		{
			return FormatUnixTime(accessTime);
		}
		public string GetModificationTimeText()
		{
			return FormatUnixTime(modificationTime);
		}
		public string GetRemoteDirectory()
		{
			return remoteDirectory;
		}
		public string GetFileName()
		{
			return fileName;
		}
		public string GetLocalPath()
		{
			return localPath;
		}
		public string GetFileMode()
		{
			return fileMode;
		}
		public string GetDirectoryMode()
		{
			return directoryMode;
		}
		public StreamHandle GetSourceFile()
		{
			return sourceFile;
		}
		public StreamHandle GetInputStream()
		{
			return inputStream;
		}
		/// <summary>
		/// Options are -f for download or -t for upload, plus p when times are preserved and r when
		/// recursive. For example, remoteDirectory "/data", fileName "a.txt", a download with
		/// preserveTimes and no recursion gives "scp -fp /data/a.txt". An upload of a wildcard
		/// path, or of a local path for which Mc() holds, without inputStream targets the remote
		/// directory instead, so "/data/a.txt" becomes "/data/".
		/// </summary>
		public void BuildCommand(bool download)
		{
			string remotePath = AppendSeparator(remoteDirectory, '/') + fileName;
			string options = (download ? "-f" : "-t") + (preserveTimes ? "p" : "") + (recursive ? "r " : " ");
			if (!download && inputStream == null && (HasWildcards(localPath) || new LocalFileInfo2(localPath).Mc()))
			{
				remotePath = AppendSeparator(GetDirectoryPart(remotePath), '/');
			}
			command = "scp " + options + QuotePath(remotePath);
		}
		/// <summary>
		/// Puts the settings and per-entry fields back to their initial values and swaps in new
		/// receiveBuffer and directoryStack objects, so bytes or directory names left from an
		/// earlier transfer do not carry into the next one.
		/// </summary>
		public override void Reset()
		{
			overwrite = false;
			recursive = false;
			continueOnError = true;
			preserveTimes = false;
			ownsOutputFile = false;
			receivingData = false;
			keepAliveInterval = 20;
			accessTime = 0;
			modificationTime = 0;
			fileSize = -1;
			bytesTransferred = 0;
			command = "";
			remoteDirectory = "";
			fileName = "";
			localPath = "";
			currentLocalFile = "";
			currentRemoteFile = "";
			currentRemotePath = "";
			controlLine = "";
			fileMode = "0600";
			directoryMode = "0700";
			sourceFile = null;
			inputStream = null;
			outputFile = null;
			receiveBuffer = new PacketBuffer();
			directoryStack = new ByteQueue();
		}
		/// <summary>
		/// Copies settings, command and stream references, not progress fields such as fileSize or
		/// the buffers, so both sessions then share the same stream objects. A session of another
		/// type fails the cast with InvalidCastException.
		/// </summary>
		public override void CopyFrom(SessionBase2 other)
		{
			overwrite = ((ScpSession)other).overwrite;
			recursive = ((ScpSession)other).recursive;
			continueOnError = ((ScpSession)other).continueOnError;
			preserveTimes = ((ScpSession)other).preserveTimes;
			keepAliveInterval = ((ScpSession)other).keepAliveInterval;
			command = ((ScpSession)other).command;
			remoteDirectory = ((ScpSession)other).remoteDirectory;
			fileName = ((ScpSession)other).fileName;
			localPath = ((ScpSession)other).localPath;
			directoryMode = ((ScpSession)other).directoryMode;
			fileMode = ((ScpSession)other).fileMode;
			sourceFile = ((ScpSession)other).sourceFile;
			inputStream = ((ScpSession)other).inputStream;
			outputFile = ((ScpSession)other).outputFile;
		}
		/// <summary>
		/// Acts only when b holds: kdl 1 resumes RunDownload, kdl 2 resumes RunUpload, and kdl 0
		/// does nothing. RunUpload calls it from inside its data step.
		/// </summary>
		public override void ContinueTransfer()
		{
			if (base.b)
			{
				if (kdl == 1)
				{
					RunDownload();
				}
				else if (kdl == 2)
				{
					RunUpload();
				}
			}
		}
		/// <summary>
		/// BuildCommand must have run first, because the "exec" request carries whatever GetCommand
		/// returns at this point.
		/// </summary>
		public override void StartCommand(ExecutionContext context)
		{
			base.StartCommand(context);
			base.i.ps("SCP command: " + GetCommand());
			context.E((ChannelCommand) this, "exec", GetCommand());
		}
		/// <summary>
		/// The first call (kdl 0) clears directoryStack, marks a download in kdl, stores i.pX() in
		/// y when b holds and passes the opening AckByte to vS. Each pass then advances p: 0 resets
		/// the entry, 1 reads a control line, 2 parses it, 3 opens the target, 4 waits for the
		/// body, 5 closes the target and sets file times. Steps 1 to 4 are separate if blocks, so
		/// several can run in one pass.
		/// </summary>
		public string RunDownload()
		{
			string remotePath = AppendSeparator(remoteDirectory, '/') + fileName;
			// With wildcards or recursion the server may send many entries, so local names are
			// built from localPath plus the entry name, and some failures are passed to i.r
			// instead of being thrown.
			bool multipleFiles = recursive || HasWildcards(remotePath);
			if (kdl == 0)
			{
				directoryStack.Clear();
				kdl = 1;
				kdn = null;
				if (base.b)
				{
					base.y = base.i.pX();
				}
				vS(AckByte);
			}
			do
			{
				// Leaves the loop when i is present and uY() is false (the case this class reports
				// as server disconnected), when cs() holds, or when U() holds; an output file
				// opened here is closed first, under kdm so OnDataReceived is not writing to it.
				if (!((base.i == null || base.i.uY()) && !cs()) || base.i.U())
				{
					lock (kdm)
					{
						if (outputFile != null && ownsOutputFile)
						{
							try
							{
								outputFile.uw();
							}
							catch (System.IO.IOException)
							{
							}
							outputFile = null;
						}
					}
					break;
				}
				// An error stored on an earlier pass ends the transfer: cE() is called, then
				// i.jj() repeatedly until cs() holds.
				if (kdn != null)
				{
					cE();
					while (!cs())
					{
						base.i.jj();
					}
					break;
				}
				try
				{
					if (base.p == 0)
					{
						StartNextEntry();
					}
					else
					{
						if (base.p == 1)
						{
							try
							{
								// A server line starting with byte 1 arrives as code 1104; on a
								// multi-entry copy with continueOnError it is passed to i.r and
								// the loop goes on, and any other failure is rethrown with the
								// same code and text.
								controlLine = ReadResponse(false);
							}
							catch (EngineException readError)
							{
								if (continueOnError && multipleFiles && readError.i() == 1104)
								{
									if (base.i != null)
									{
										base.i.r(base.y, readError.i(), readError.c());
									}
								}
								else
								{
									throw new EngineException(readError.i(), readError.c());
								}
							}
							// A controlLine for which OV is false moves to step 2 in this same
							// pass; if cs() already holds, ReadResponse(true) makes one pass over
							// what remains instead.
							if (!ArrayHelper.OV(controlLine))
							{
								if (cs())
								{
									try
									{
										ReadResponse(true);
									}
									catch (EngineException drainError)
									{
										if (continueOnError && multipleFiles && drainError.i() == 1104)
										{
											base.i.r(base.y, drainError.i(), drainError.c());
										}
										else
										{
											throw new EngineException(drainError.i(), drainError.c());
										}
									}
								}
								else
								{
									base.p = 2;
								}
							}
						}
						if (base.p == 2)
						{
							// Fills the two times from non-blank tokens in order, ignoring
							// unparsable ones; a token parsed as 0 leaves its slot open. For "T100
							// 0 200 0", accessTime becomes 100, the first "0" leaves
							// modificationTime at 0, 200 fills it, and the last token ends the
							// loop. The times stay set until step 5 of the C entry that follows.
							if (controlLine.StartsWith("T", StringComparison.Ordinal))
							{
								TokenReader tokens = new TokenReader(ArrayHelper.Pl(controlLine, 1), " ", false);
								accessTime = 0;
								modificationTime = 0;
								while (tokens.r())
								{
									string token = tokens.H();
									if (token.Trim().Length != 0)
									{
										try
										{
											if (accessTime == 0)
											{
												accessTime = int.Parse(token);
											}
											else if (modificationTime == 0)
											{
												modificationTime = int.Parse(token);
											}
											else
											{
												break;
											}
										}
										catch (Exception)
										{
										}
									}
								}
								vS(AckByte);
								StartNextEntry();
							}
							else if (controlLine.StartsWith("E", StringComparison.Ordinal))
							{
								// Paths are built while the closing directory's name is still on
								// directoryStack, so the MC call names that directory; the name is
								// popped afterwards.
								currentRemotePath = BuildPath(GetDirectoryPart(remotePath), directoryStack, '/');
								currentLocalFile = BuildPath(localPath, directoryStack, PathSeparator);
								base.i.MC(base.y, 1, currentLocalFile, "", currentRemotePath);
								directoryStack.RemoveAt(directoryStack.Count - 1);
								vS(AckByte);
								StartNextEntry();
							}
							else
							{
								// Splits "<type><mode> <size> <name>" at the first two spaces: for
								// "C0644 12 notes.txt" the mode is 0644, the size is 12 read in
								// base 10, and the name is notes.txt.
								string line = controlLine.Trim();
								int space = line.IndexOf(' ');
								string mode = ArrayHelper.Rx(line, 1, space);
								line = ArrayHelper.Pl(line, space + 1);
								space = line.IndexOf(' ');
								long size = ArrayHelper.PB(ArrayHelper.Rx(line, 0, space), 10);
								string entryName = ArrayHelper.Pl(line, space + 1);
								// Empty names, ".", "..", and names holding '/', '\' or the local
								// separator raise 1103, so each accepted D or C name adds exactly
								// one path level.
								if ((controlLine.StartsWith("D", StringComparison.Ordinal) || controlLine.StartsWith("C", StringComparison.Ordinal)) && !IsPlainEntryName(entryName))
								{
									throw new EngineException(1103, "SCP protocol error. Invalid file name: " + entryName);
								}
								if (controlLine.StartsWith("D", StringComparison.Ordinal))
								{
									// The name is pushed before paths are built, so for localPath
									// "out" and directoryStack ["sub"] the local folder is "out",
									// separator, "sub", separator; the mode goes to i.Q and MF is
									// called on that folder.
									directoryStack.Add(entryName);
									currentRemotePath = BuildPath(GetDirectoryPart(remotePath), directoryStack, '/');
									currentLocalFile = BuildPath(localPath, directoryStack, PathSeparator);
									directoryMode = mode;
									base.i.Q(base.y, 1, currentLocalFile, "", currentRemotePath, new string[] { mode });
									LocalFileInfo2 folder = new LocalFileInfo2(currentLocalFile);
									folder.MF();
									vS(AckByte);
									StartNextEntry();
								}
								else if (controlLine.StartsWith("C", StringComparison.Ordinal))
								{
									currentRemotePath = BuildPath(GetDirectoryPart(remotePath), directoryStack, '/');
									currentRemoteFile = entryName;
									bool isFolder = false;
									// For a single-file copy localPath is the target itself unless
									// Mc() holds for it (isFolder); then, as for multi-entry
									// copies, the remote name is appended, so localPath "out",
									// stack ["sub"], name "a.txt" and separator '/' give
									// "out/sub/a.txt".
									if (!multipleFiles)
									{
										currentLocalFile = localPath;
										isFolder = new LocalFileInfo2(currentLocalFile).Mc();
									}
									if (multipleFiles || isFolder)
									{
										currentLocalFile = BuildPath(localPath, directoryStack, PathSeparator) + currentRemoteFile;
									}
									base.i.Q(base.y, 1, currentLocalFile, currentRemoteFile, currentRemotePath, new string[] { mode });
									fileSize = size;
									fileMode = mode;
									// When U() holds, p stays at 2 and the test at the top of the
									// loop ends it on the next pass.
									if (!base.i.U())
									{
										base.p = 3;
									}
								}
								else
								{
									throw new EngineException(1103, "SCP protocol error. " + ArrayHelper.Pl(controlLine, 1));
								}
							}
						}
						if (base.p == 3)
						{
							bool fileReady = true;
							// A caller-set sourceFile receives the body in place of a local file
							// and is not marked as owned, so step 5 calls up() on it but not uw().
							outputFile = sourceFile;
							if (outputFile == null)
							{
								LocalFileInfo2 target = new LocalFileInfo2(currentLocalFile);
								// An existing target with overwrite off gives 1102: on a
								// multi-entry copy it goes to i.r, an error line goes to the
								// server through SendError and the entry is skipped; on a single
								// copy it is thrown.
								if (!overwrite && target.c())
								{
									string message = "Cannot download file: LocalFile exists and Overwrite is set to false.";
									if (multipleFiles)
									{
										base.i.r(base.y, 1102, message);
									}
									else
									{
										throw new EngineException(1102, message);
									}
									SendError(message);
									StartNextEntry();
									fileReady = false;
								}
								else
								{
									try
									{
										// ownsOutputFile marks this writer for closing in step 5
										// and at the loop's exit.
										outputFile = new LocalFileWriter(currentLocalFile, !overwrite);
										ownsOutputFile = true;
									}
									catch (System.IO.IOException createError)
									{
										string message = "Cannot create file: " + EngineException.y(createError);
										if (multipleFiles)
										{
											base.i.r(base.y, 306, message);
										}
										else
										{
											throw new EngineException(306, message);
										}
										SendError(message);
										StartNextEntry();
										fileReady = false;
									}
								}
							}
							if (fileReady)
							{
								// receivingData switches OnDataReceived to writing packets into
								// outputFile, and under the SCP protocol the AckByte asks the
								// server to start sending the body.
								receivingData = true;
								vS(AckByte);
								base.p = 4;
							}
						}
						if (base.p == 4)
						{
							// Calls i.jj() once per pass until OnDataReceived has cleared
							// receivingData after fileSize bytes, or has stored an error in kdn;
							// only then does it acknowledge and call i.MC.
							base.i.jj();
							if (!base.i.uY())
							{
								throw new EngineException(1001, "Encountered error while waiting for packet: server disconnected.");
							}
							if (!receivingData || kdn != null)
							{
								vS(AckByte);
								base.i.MC(base.y, 1, currentLocalFile, currentRemoteFile, currentRemotePath);
								base.p = 5;
							}
						}
					}
				}
				catch (Exception error)
				{
					// Any failure ends the current entry: other exception types are wrapped in
					// EngineException, kept in kdn and passed to i.r, and step 5 cleans up; the
					// next pass then sees kdn and stops.
					if (error is EngineException)
					{
						kdn = (EngineException)error;
					}
					else
					{
						kdn = new EngineException(error);
					}
					base.i.r(base.y, kdn.i(), kdn.c());
					base.p = 5;
				}
				if (base.p == 5)
				{
					// Closed under kdm, the lock OnDataReceived writes under; up() is called on
					// any output stream, but uw() only on one opened in step 3.
					lock (kdm)
					{
						if (outputFile != null)
						{
							try
							{
								outputFile.up();
							}
							catch (System.IO.IOException)
							{
							}
							if (ownsOutputFile)
							{
								try
								{
									outputFile.uw();
								}
								catch (System.IO.IOException)
								{
								}
							}
							outputFile = null;
						}
					}
					// Applies the times from a preceding T line to the file just written; with
					// preserveTimes off UpdateFileTime does nothing here.
					UpdateFileTime(currentLocalFile, false);
					base.p = 0;
				}
			}
			while (!base.b);
			bool asyncMode = base.b;
			EngineException lastError = kdn;
			// When cs() holds the transfer is over: a caller's sourceFile is closed if ul() holds,
			// kdl returns to 0, and when b holds i.s receives code 0 and empty text if no error
			// was stored.
			if (cs())
			{
				if ((sourceFile != null && base.i != null) && base.i.ul())
				{
					try
					{
						sourceFile.uw();
					}
					catch (System.IO.IOException)
					{
					}
				}
				kdl = 0;
				if (asyncMode)
				{
					int code = (lastError != null) ? lastError.i() : 0;
					string text = (lastError != null) ? lastError.c() : "";
					base.i.s(base.y, code, text, localPath, fileName, remoteDirectory);
				}
				base.E();
			}
			// A stored error is thrown only when b is false.
			if (!asyncMode && lastError != null)
			{
				throw lastError;
			}
			return base.y;
		}

		/// <summary>
		/// Clears the per-entry fields and sets p to 1, so the next pass reads a control line;
		/// accessTime and modificationTime are kept, so times from a T line reach the C entry that
		/// follows.
		/// </summary>
		private void StartNextEntry()
		{
			ownsOutputFile = false;
			receivingData = false;
			fileSize = -1;
			bytesTransferred = 0;
			currentLocalFile = "";
			currentRemoteFile = "";
			currentRemotePath = "";
			controlLine = "";
			base.p = 1;
		}

		/// <summary>
		/// The first call (uploadQueue null) builds the queue from inputStream or localPath; each
		/// pass then works on the head of the queue through steps 0 (take its size), 1 (send a
		/// header or directory marker), 4 (send data) and 5 (close and dequeue).
		/// </summary>
		public string RunUpload()
		{
			if (uploadQueue == null)
			{
				string remotePath = AppendSeparator(remoteDirectory, '/') + fileName;
				bool isDirectory = false;
				kdl = 2;
				kdn = null;
				if (base.b)
				{
					base.y = base.i.pX();
				}
				uploadQueue = new ByteQueue();
				// A caller's inputStream becomes a single item named by the last part of the
				// remote path; its size comes from uC() and stays unset if that throws, and
				// whether its stream is closed later comes from ul().
				if (inputStream != null)
				{
					PendingTransfer item = new PendingTransfer();
					item.kdw = inputStream;
					try
					{
						item.i = inputStream.uC();
					}
					catch (System.IO.IOException)
					{
					}
					UpdateFileTime("", true);
					item.W = ("");
					item.c = GetFileNamePart(remotePath);
					item.n = GetDirectoryPart(remotePath);
					item.p = base.i.ul();
					uploadQueue.Add(item);
				}
				else
				{
					string localDirectory = "";
					string pattern = "*";
					if (HasWildcards(localPath))
					{
						isDirectory = true;
						localDirectory = GetDirectoryPart(localPath);
						pattern = GetFileNamePart(localPath);
					}
					else
					{
						LocalFileInfo2 info = new LocalFileInfo2(localPath);
						if (info.Mc())
						{
							isDirectory = true;
							localDirectory = localPath;
						}
					}
					if (isDirectory)
					{
						// Folder uploads target the directory part of the remote path, the same
						// trailing-separator target BuildCommand uses.
						remotePath = GetDirectoryPart(remotePath);
						AddUploadDirectory(pattern, localDirectory, remotePath);
					}
					else
					{
						AddUploadFile(localPath, remotePath);
					}
				}
			}
			do
			{
				// An empty queue or U() ends the upload: remaining streams with p set are closed,
				// the queue is cleared, and unless cs() already holds, cE() is called and i.jj()
				// repeated until it does.
				if ((uploadQueue.Count == 0) || base.i.U())
				{
					for (int index = 0; index < uploadQueue.Count; ++index)
					{
						PendingTransfer pending = (PendingTransfer) uploadQueue[index];
						if (pending.p && pending.kdw != null)
						{
							try
							{
								pending.kdw.uw();
							}
							catch (System.IO.IOException)
							{
							}
						}
					}
					uploadQueue.Clear();
					if (!cs())
					{
						cE();
						while (!cs())
						{
							base.i.jj();
						}
					}
					break;
				}
				PendingTransfer current = (PendingTransfer) uploadQueue[0];
				try
				{
					// A stored error is rethrown for the head, so each remaining item is passed to
					// i.r and dequeued in turn.
					if (kdn != null)
					{
						throw kdn;
					}
					if (base.p == 0)
					{
						fileSize = current.i;
						bytesTransferred = 0;
						base.p = 1;
					}
					else
					{
						if (base.p == 1)
						{
							// Items with a non-empty u are directory markers: S true sends
							// "D<mode> 0 <name>", S false sends "E"; both move straight to step 5
							// without reading a reply.
							if (current.u.Length > 0)
							{
								string line = "";
								if (current.S)
								{
									// modes[0] is read after i.Q returns, so a mode written into
									// the array during that call is what the D line carries.
									string[] modes = new string[] { directoryMode };
									base.i.Q(base.y, 0, current.W, "", current.c, modes);
									line = "D" + modes[0] + " 0 " + current.u + ProtocolConstants.p;
									vS(ArrayHelper.OE(line));
								}
								else
								{
									line = "E" + ProtocolConstants.p;
									vS(ArrayHelper.OE(line));
									base.i.MC(base.y, 0, current.W, "", current.c);
								}
								base.p = 5;
							}
							else
							{
								UpdateFileTime(current.W, true);
								// As with D lines, the C header uses modes[0] after i.Q returns.
								string[] modes = new string[] { fileMode };
								base.i.Q(base.y, 0, current.W, current.c, current.n, modes);
								// The T line carries the times UpdateFileTime has just read, and
								// its reply must pass OV or 1103 is thrown.
								if (preserveTimes)
								{
									string timeLine = "T" + accessTime.ToString() + " 0 " + modificationTime.ToString() + " 0\n";
									vS(ArrayHelper.OE(timeLine));
									string timeReply = ReadResponse(false);
									if (!ArrayHelper.OV(timeReply))
									{
										throw new EngineException(1103, "SCP protocol error. " + timeReply + ".");
									}
								}
								// For a 12-byte file a.txt with mode 0644 the header is "C0644 12
								// a.txt" followed by ProtocolConstants.p.
								string header = "C" + modes[0] + " " + current.i.ToString() + " " + current.c + ProtocolConstants.p;
								vS(ArrayHelper.OE(header));
								string reply = ReadResponse(false);
								if (!ArrayHelper.OV(reply))
								{
									throw new EngineException(1103, "SCP protocol error. " + reply + ".");
								}
								// Integer division: keepAliveInterval 20 gives one i.jj() call, 45
								// gives two, and anything below 20 gives none.
								for (int round = 0; round < (keepAliveInterval / 20); round++)
								{
									base.i.jj();
								}
								((ITimeoutSettings) base.i).m(0);
								bytesTransferred = 0;
								base.p = 4;
							}
						}
						if (base.p == 4)
						{
							if (!base.i.uY())
							{
								string message = "Encountered error while waiting for packet: server disconnected.";
								throw new EngineException(1001, message);
							}
							try
							{
								// CheckResponse consumes at most one buffered reply without
								// waiting; a complete server error line becomes 1104 or 1103 and
								// ends this item.
								CheckResponse();
							}
							catch (EngineException responseError)
							{
								throw new EngineException(responseError.i(), responseError.c());
							}
							if (!base.i.U())
							{
								byte[] chunk = new byte[1024];
								int count = current.kdw.Ms(chunk, 0, chunk.Length);
								if (count >= 0)
								{
									V(chunk, 0, count);
									((ITimeoutSettings) base.i).m(0);
									bytesTransferred += count;
									// Yields to other work every 256 KiB (262144 bytes) sent, while more
									// than one chunk remains.
									if ((bytesTransferred % 262144) == 0 && (fileSize - bytesTransferred) > chunk.Length)
									{
										ContinueTransfer();
									}
									byte[] sent = ArrayHelper.q(chunk, 0, count);
									// percent is -1 when fileSize is 0; 512 of 2048 bytes gives
									// 25.
									int percent = (fileSize != 0) ? (int) ((double) bytesTransferred / (double) fileSize * 100) : -1;
									base.i.T(base.y, 0, current.W, current.c, current.n, bytesTransferred, percent, sent);
									// Once bytesTransferred reaches fileSize, i.MC is called,
									// AckByte follows the data as SCP expects, and one reply is
									// read before step 5.
									if (!(bytesTransferred < fileSize))
									{
										base.i.MC(base.y, 0, current.W, current.c, current.n);
										vS(AckByte);
										ReadResponse(false);
										base.p = 5;
									}
								}
							}
						}
					}
				}
				catch (Exception error)
				{
					if (error is EngineException)
					{
						kdn = (EngineException) error;
					}
					else
					{
						kdn = new EngineException(error);
					}
					base.i.r(base.y, kdn.i(), kdn.c());
					base.p = 5;
				}
				if (base.p == 5)
				{
					// The head's stream is closed only when its p flag is set; after the last item
					// is dequeued, cE() is called and i.jj() repeated until cs() holds.
					if (current.p && current.kdw != null)
					{
						try
						{
							current.kdw.uw();
						}
						catch (System.IO.IOException)
						{
						}
					}
					uploadQueue.RemoveAt(0);
					if (uploadQueue.Count == 0)
					{
						cE();
						while (!cs())
						{
							base.i.jj();
						}
					}
					base.p = 0;
				}
			}
			while (!base.b);
			bool asyncMode = base.b;
			EngineException lastError = kdn;
			// On completion kdl returns to 0 and uploadQueue to null, so the next RunUpload builds
			// a new queue; when b holds, i.v receives the result.
			if (cs())
			{
				kdl = 0;
				uploadQueue = null;
				if (asyncMode)
				{
					int code = (lastError != null) ? lastError.i() : 0;
					string text = (lastError != null) ? lastError.c() : "";
					base.i.v(base.y, code, text, localPath, fileName, remoteDirectory);
				}
				base.E();
			}
			if (!asyncMode && lastError != null)
			{
				throw lastError;
			}
			return base.y;
		}

		/// <summary>
		/// An empty folder name means "."; if Mo() throws IOException the message goes to i.r as
		/// 303 and nothing is queued for that folder.
		/// </summary>
		private void AddUploadDirectory(string pattern, string directory, string remotePath) {
			if (directory.Equals(""))
			{
				directory = ".";
			}
			LocalFileInfo2 folder = null;
			try
			{
				folder = new LocalFileInfo2(directory).Mo();
			}
			catch (System.IO.IOException openError)
			{
				string message = "Cannot open LocalFile: " + EngineException.y(openError);
				base.i.r(base.y, 303, message);
			}
			if (folder == null)
				return;
			string[] entries = folder.MH();
			if(entries==null)
				return;
			for (int index = 0; index < entries.Length; ++index)
			{
				string entry = entries[index];
				string localEntry = AppendSeparator(directory, PathSeparator) + entry;
				string remoteEntry = AppendSeparator(remotePath, '/') + entry;
				try
				{
					LocalFileInfo2 info = new LocalFileInfo2(localEntry);
					if (info.Mc())
					{
						// Recursive copies enclose a subfolder's queued contents between a D
						// marker (S true) and an E marker (S false), added in that order so the
						// server sees D, the contents, then E; without recursive, subfolders are
						// skipped.
						if (recursive)
						{
							PendingTransfer item = new PendingTransfer();
							item.W = localEntry;
							item.c = remoteEntry;
							item.u = entry;
							item.S = true;
							uploadQueue.Add(item);
							AddUploadDirectory(pattern, localEntry, remoteEntry);
							item = new PendingTransfer();
							item.W = localEntry;
							item.c = remoteEntry;
							item.u = entry;
							item.S = false;
							uploadQueue.Add(item);
						}
					}
					else if (WildcardMatcher2.r(entry, pattern, !('/' == PathSeparator)))
					{
						AddUploadFile(localEntry, remoteEntry);
					}
				}
				catch (EngineException entryError)
				{
					// Code 1001, the disconnect code in this class, stops the walk; other engine
					// errors go to i.r and the next entry is tried.
					if (entryError.i() == 1001)
					{
						throw entryError;
					}
					base.i.r(base.y, entryError.i(), entryError.c());
				}
			}
		}

		/// <summary>
		/// Queues one local file with its size from U() and its p flag set, since the reader is
		/// opened here; a path for which c() is false goes to i.r as 305 and is not queued, and an
		/// open failure goes to i.r as 303.
		/// </summary>
		private void AddUploadFile(string path, string remotePath) {
			LocalFileInfo2 info = new LocalFileInfo2(path);
			if (!(info.c()))
			{
				base.i.r(base.y, 305, "Could not open file \"" + path + "\".");
			}
			else
			{
				StreamHandle stream = null;
				try
				{
					stream = new LocalFileReader(path);
				}
				catch (System.IO.IOException openError)
				{
					string message = "Cannot open LocalFile: " + EngineException.y(openError);
					base.i.r(base.y, 303, message);
				}
				PendingTransfer item = new PendingTransfer();
				item.kdw = stream;
				item.W = path;
				item.c = GetFileNamePart(remotePath);
				item.n = GetDirectoryPart(remotePath);
				item.i = info.U();
				item.p = true;
				uploadQueue.Add(item);
			}
		}

		/// <summary>
		/// Builds a line that starts with byte 1 and ends with ProtocolConstants.q, the form
		/// ReadResponse turns into code 1104.
		/// </summary>
		private void SendError(string message) {
			PacketBuffer packet = new PacketBuffer();
			packet.x((byte) 1);
			packet.m(message);
			packet.J(ProtocolConstants.q);
			vS(packet.n());
		}

		/// <summary>
		/// Calls i.jj() under kdm on each pass. A leading 0 consumes one byte and returns an empty
		/// line; a leading 1 or 2 on a complete line throws 1104 or 1103 with the text after that
		/// byte; any other start returns the text up to ProtocolConstants.q and consumes the
		/// terminator. With drain true it makes a single pass even when cs() holds; otherwise it
		/// waits until a reply arrives or cs() holds, and throws 1001 if uY() turns false.
		/// </summary>
		private string ReadResponse(bool drain) {
			string line = "";
			while (!(cs()) || drain)
			{
				lock (kdm)
				{
					base.i.jj();
					if (receiveBuffer.J() > 0)
					{
						int end = -1;
						if (receiveBuffer.S(0) == 0)
						{
							receiveBuffer.c(0, 1);
							break;
						}
						else if (receiveBuffer.S(0) == 1 || receiveBuffer.S(0) == 2)
						{
							end = receiveBuffer.o(ProtocolConstants.q);
							if (end > 0)
							{
								string text = ArrayHelper.OF(receiveBuffer.g(1, end));
								int code = (receiveBuffer.S(0) == 1) ? 1104 : 1103;
								receiveBuffer.c(0, end + 1);
								throw new EngineException(code, text);
							}
						}
						else
						{
							end = receiveBuffer.o(ProtocolConstants.q);
							if (end > 0)
							{
								line = ArrayHelper.OF(receiveBuffer.g(0, end));
								receiveBuffer.c(0, end + 1);
								break;
							}
						}
					}
				}
				if (drain)
				{
					return line;
				}
				if (base.i != null && !base.i.uY())
				{
					throw new EngineException(1001, "Encountered error while waiting for packet: server disconnected.");
				}
			}
			return line;
		}

		/// <summary>
		/// Looks once at what is already buffered, without calling jj(): a leading 0 or a complete
		/// text line is dropped, a complete 1 or 2 line is thrown, and an incomplete line is left
		/// for a later pass.
		/// </summary>
		private void CheckResponse() {
			if (receiveBuffer.J() > 0)
			{
				int end = -1;
				if (receiveBuffer.S(0) == 0)
				{
					receiveBuffer.c(0, 1);
				}
				else if (receiveBuffer.S(0) == 1 || receiveBuffer.S(0) == 2)
				{
					end = receiveBuffer.o(ProtocolConstants.q);
					if (end > 0)
					{
						string text = ArrayHelper.OF(receiveBuffer.g(1, end));
						int code = (receiveBuffer.S(0) == 1) ? 1104 : 1103;
						receiveBuffer.c(0, end + 1);
						throw new EngineException(code, text);
					}
				}
				else
				{
					end = receiveBuffer.o(ProtocolConstants.q);
					if (end > 0)
					{
						receiveBuffer.c(0, end + 1);
					}
				}
			}
		}

		/// <summary>
		/// With read true, both times become F()/1000 for a path that passes c(), or the current
		/// LocalClock value /1000 otherwise, and stay 0 without preserveTimes. With read false and
		/// preserveTimes on, accessTime is applied to the path, and any failure goes to i.r as 1105
		/// instead of being thrown.
		/// </summary>
		private void UpdateFileTime(string path, bool read)
		{
			if (read)
			{
				accessTime = modificationTime = 0;
				if (preserveTimes)
				{
					if (new LocalFileInfo2(path).c())
					{
						LocalFileInfo2 info = new LocalFileInfo2(path);
						accessTime = (int) (info.F() / 1000);
						modificationTime = accessTime;
					}
					else
					{
						accessTime = (int) (new LocalClock().H() / 1000);
						modificationTime = accessTime;
					}
				}
			}
			else
			{
				try
				{
					if (preserveTimes)
					{
						// The 1000L literal makes the product a long, so second counts above
						// 2,147,483 do not overflow.
						long milliseconds = accessTime * 1000L;
						new LocalFileInfo2(path).c(milliseconds);
					}
				}
				catch (Exception)
				{
					base.i.r(base.y, 1105, "Failed to set the file time.(file:" + path + ")");
				}
			}
		}

		/// <summary>
		/// During a download body it writes at most the bytes still due to outputFile, under kdm,
		/// and calls i.T with progress: fileSize 100, 90 done and a 30-byte packet give count 10,
		/// bytesTransferred 100, and receivingData cleared. A write failure goes to i.r as 304, is
		/// stored in kdn and ends receiving. Otherwise any non-empty packet goes to receiveBuffer
		/// for ReadResponse and CheckResponse.
		/// </summary>
		public override void OnDataReceived(SftpPacket data)
		{
			byte[] bytes = data.EN();
			if (kdl == 1 && receivingData)
			{
				try
				{
					int count = (int) System.Math.Min(fileSize - bytesTransferred, bytes.Length);
					bytesTransferred += count;
					lock (kdm)
					{
						if (outputFile != null)
						{
							outputFile.MQ(bytes, 0, count);
						}
					}
					bytes = ArrayHelper.q(bytes, 0, count);
					int percent = (fileSize != 0) ? (int) ((double) bytesTransferred / (double) fileSize * 100) : -1;
					base.i.T(base.y, 1, currentLocalFile, currentRemoteFile, currentRemotePath, bytesTransferred, percent, bytes);
					if (!(bytesTransferred < fileSize))
					{
						receivingData = false;
					}
				}
				catch (System.IO.IOException writeError)
				{
					string message = "Cannot write LocalFile: " + EngineException.y(writeError);
					base.i.r(base.y, 304, message);
					kdn = new EngineException(304, message);
					receivingData = false;
				}
			}
			else
			{
				if (bytes.Length != 0)
				{
					receiveBuffer.J(bytes);
				}
			}
		}

		private string FormatUnixTime(int seconds)
		{
			// Casts to long before multiplying by 1000, since 3,000,000 seconds would already pass
			// int.MaxValue as milliseconds.
			return new LocalClock((long) seconds * 1000).S("MM/dd/yyyy HH:mm:ss");
		}

		/// <summary>
		/// Joins basePath and each stacked name with separator and ends with a separator: "out",
		/// ["a", "b"] and '/' give "out/a/b/".
		/// </summary>
		private static string BuildPath(string basePath, ByteQueue parts, char separator)
		{
			basePath = AppendSeparator(basePath, separator);
			for (int index = 0; index < parts.Count; ++index)
			{
				basePath = basePath + parts[index] + separator;
			}
			return basePath;
		}

		/// <summary>
		/// Adds separator unless the path already ends in the local separator or '/', so "/data"
		/// gives "/data/"; a path for which OV holds gives an empty string.
		/// </summary>
		private static string AppendSeparator(string path, char separator)
		{
			if (ArrayHelper.OV(path))
			{
				return "";
			}
			char last = path[path.Length - 1];
			if (last == PathSeparator || last == '/')
			{
				return path;
			}
			return path + separator;
		}

		/// <summary>
		/// Adds double quotes only when the path holds a space or backslash and is not already
		/// quoted at both ends, so /my files/a becomes "/my files/a".
		/// </summary>
		private static string QuotePath(string path)
		{
			if (ArrayHelper.OV(path))
			{
				return path;
			}
			else if (path[0] == '"' && path[path.Length - 1] == '"')
			{
				return path;
			}
			else if (path.IndexOf(' ') < 0 && path.IndexOf('\\') < 0)
			{
				return path;
			}
			return "\"" + path + "\"";
		}

		private static bool IsPlainEntryName(string name)
		{
			return !string.IsNullOrEmpty(name) && name != "." && name != ".."
				&& name.IndexOf('/') < 0 && name.IndexOf('\\') < 0 && name.IndexOf(PathSeparator) < 0;
		}

		private static bool HasWildcards(string path)
		{
			for (int index = 0; index < path.Length; ++index)
			{
				char current = path[index];
				// '?', '*' and '<' all count as wildcards here.
				if ((current == '?') || (current == '*') || (current == '<'))
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the later of the last '\' and the last '/', or -1 when neither occurs, so mixed
		/// separators work.
		/// </summary>
		private static int LastSeparatorIndex(string path)
		{
			int backslash = path.LastIndexOf('\\');
			int slash = path.LastIndexOf('/');
			if (backslash > slash)
			{
				slash = backslash;
			}
			return slash;
		}

		/// <summary>
		/// Cuts before the last separator, except that a separator at index 0 keeps only that
		/// separator ("/a" gives "/"), no separator gives an empty string, and a separator right
		/// after a colon past index 1 is kept, so C:\a gives C:\.
		/// </summary>
		private static string GetDirectoryPart(string path)
		{
			int index = LastSeparatorIndex(path);
			if (index == 0)
			{
				return ArrayHelper.Rx(path, 0, 1);
			}
			else if (index == -1)
			{
				return "";
			}
			else if (index > 1 && path[index - 1] == ':')
			{
				return ArrayHelper.Rx(path, 0, index + 1);
			}
			else
			{
				return ArrayHelper.Rx(path, 0, index);
			}
		}

		/// <summary>
		/// Returns everything after the last separator, or the whole path when it has none.
		/// </summary>
		private static string GetFileNamePart(string path)
		{
			int index = LastSeparatorIndex(path);
			if (index == -1)
			{
				return path;
			}
			else
			{
				return ArrayHelper.Pl(path, index + 1);
			}
		}
	}
}
