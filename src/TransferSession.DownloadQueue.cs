/*
 * Downloads remote files over SFTP by running each queued TransferRequest through numbered steps.
 * The steps are: get properties, open, read chunks, close, done. DownloadQueueAsync takes work
 * either from the current RemoteFile and Position or from SftpPacketQueue, which holds pairs of
 * remote and local paths. Requests are sent for every item in the batch before replies are
 * matched, oldest first, using the ChunkCounter value recorded per item. The batch is flushed
 * through Ud and WriteQueueAsync even after an error, and the error is rethrown afterwards.
 * ReadLinkAsync resolves a symbolic link target with one request and its reply.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Collections;

namespace SshClient {
	internal partial class TransferSession: IAuthSettings, ISftpSession {
		/// <summary>
		/// Loops until both SftpPacketQueue and the batch are empty, or IsBusy stops intake while
		/// the batch is empty; if the batch is empty on entry, a single item is built from
		/// RemoteFile, Position and Length.
		/// </summary>
		public async System.Threading.Tasks.Task DownloadQueueAsync() {
			ByteQueue batch = new ByteQueue();

			bool isSingle = false;

			// An empty path queue means single-file mode, so any later per-file error is thrown
			// instead of only being reported through J.
			if (SftpPacketQueue.Count <= 0) {
				isSingle = true;
				TransferRequest newFile = new TransferRequest(GetRemoteFile(), null);

				newFile.Reserved = Length;
				newFile.SetOffset(Position);
				newFile.SetTotal(Position);
				newFile.SetPath(dpi);

				newFile.SetName(GetRemoteFile());
				newFile.Queue.V(WindowSize);

				// A start value of 0 makes the item send the properties request first; 3 skips
				// straight to the open request.
				if(AutoAdvance) newFile.Queue.k(0); else newFile.Queue.k(3);

				SshException firstError = null;
				try {
					if(ReadStream != null) {
						newFile.SetDownloadStream(ReadStream, ((HttpProxyConnection) this).isSecure);
					} else {
						newFile.SetLocalFile(dpi, Verbose);
					}
				} catch (SshException caught) {
					firstError = caught;
				}
				// The half-built request is closed before the setup error is rethrown; errors from
				// the close itself are swallowed so the original one wins.
				if (firstError != null) {
					try {
						await newFile.CloseAsync();
					} catch (SshException) {
					}
					throw firstError;
				}
				batch.Add(newFile);
				J(1, newFile.GetPath(), newFile.GetName());
				// Position is cleared once it is copied into the request, so a later call does not
				// resume from the same offset.
				Position = 0;
			}

			if (!IsConnected()) {
				string connectionMsg = "Connection closed unexpectedly.";
				throw new SshException(32000, connectionMsg);
			}

			object lastException = null;
			try {
				while (SftpPacketQueue.Count > 0 || batch.Count > 0) {
					if (SftpPacketQueue.Count > 0) {
						if(IsBusy && batch.Count == 0) break;
						// Path pairs are taken two entries at a time, and the batch is capped at
						// TimeoutSeconds items; a pair that fails to set up is reported and
						// skipped.
						while (!IsBusy && SftpPacketQueue.Count >= 2 && batch.Count < TimeoutSeconds) {
							if (!IsConnected()) {
								string closedMessage = "Connection closed unexpectedly.";
								throw new SshException(32000, closedMessage);
							}
							string queuedPath = (string) SftpPacketQueue[0];
							string queuedLocal = (string) SftpPacketQueue[1];
							SftpPacketQueue.RemoveAt(0);
							SftpPacketQueue.RemoveAt(0);

							try {
								TransferRequest queuedFile = new TransferRequest(queuedPath, null);
								queuedFile.SetPath(queuedLocal);
								queuedFile.SetName(queuedPath);

								queuedFile.Queue.V(WindowSize);

								if(AutoAdvance) queuedFile.Queue.k(0); else queuedFile.Queue.k(3);
								queuedFile.SetLocalFile(queuedLocal, Verbose);

								J(1, queuedFile.GetPath(), queuedFile.GetName());

								if (queuedFile != null) {
									batch.Add(queuedFile);
								}
							} catch (SshException queueError) {
								J(queueError.d(), queueError.a(), queuedLocal, queuedPath);
							}
						}
					}
					for (int batchIndex = 0; batchIndex < batch.Count; batchIndex++) {
						if (!IsConnected()) {
							string stateMessage = "Connection closed unexpectedly.";
							throw new SshException(32000, stateMessage);
						}
						TransferRequest current = (TransferRequest) batch[batchIndex];
						// Idle items get value 1, which the cleanup loop at the end treats as
						// removable.
						if (current.IsIdle()) {
							current.Queue.k(1);
						} else {
							// When IsBusy is set, items at 4 or 5 jump to the close step (6) and
							// items at 3 or below go straight to 10, so no new files are started.
							if (IsBusy && !current.Queue.d()) {
								if (3 < current.Queue.V() && current.Queue.V() < 6)
									current.Queue.k(6);
								else if(!(current.Queue.V() > 3))
									current.Queue.k(10);
							}
							if (current.Queue.V() == 0 && !current.Queue.d()) {
								if (current.GetName().Length == 0) {
									string errorText = "You must set RemoteFile before attempting a download or upload.";
									throw new SshException(1107, errorText);
								}
								string remotePath = current.GetName();
								if (!remotePath.StartsWith(SftpPacketFactory.r(IsClosed, Defaults.afr), StringComparison.Ordinal)) {
									remotePath = SftpPacketFactory.J(IsClosed, LastReply, current.GetName());
								}

								SftpPacket openRequest = SftpPacketFactory.x((byte) 17);
								openRequest.E(remotePath, ((ProtocolBase) this).r());
								if (PendingRequests >= 4) openRequest.rp(65535);
								await ProcessPacketAsync2(openRequest);

								// Each sent request stamps ChunkCounter into the item, which lets
								// the reply matching below pick the oldest outstanding item.
								current.Queue.L(ChunkCounter);
								current.Queue.k(2);
							} else if (current.Queue.V() == 3 && !current.Queue.d()) {
								SftpPacket packet = SftpPacketFactory.N(LastReply, current.GetName(), ConnectionState2, Position, PendingRequests, TransferMode, Verbose, IsClosed, Defaults.afr, ((ProtocolBase) this).r());

								await ProcessPacketAsync2(packet);

								current.Queue.L(ChunkCounter);
								current.Queue.k(4);
							} else if (current.Queue.V() == 5 && !current.Queue.d()) {
								long offset = current.GetTotal() - current.GetOffset();
								long position = current.GetTotal();
								// A read is sent when the size is unknown (progress 0) or not yet
								// fully requested and Queue.k() is 0, or when the size is covered
								// but the outstanding bytes are still below CurrentCommand.LN().
								if (((current.GetProgress() == 0 || (position > current.GetProgress())) && current.Queue.k() == 0) || (position <= current.GetProgress() && offset < CurrentCommand.LN())) {
									SftpPacket writeRequest = SftpPacketFactory.x((byte) 5);
									writeRequest.rU(current.GetData());
									writeRequest.rb(position);
									// The request is trimmed so the bytes requested but not yet
									// received stay at or below LN(); with LN 65536, BufferSize
									// 32768 and 40000 outstanding, only 25536 bytes are asked for.
									if (CurrentCommand.LN() < offset + BufferSize && offset < CurrentCommand.LN()) {
										writeRequest.rY((int)(CurrentCommand.LN() - offset));
										current.SetTotal(position + CurrentCommand.LN() - offset);
									} else {
										writeRequest.rp(BufferSize);
										current.SetTotal(position + BufferSize);
									}
									await ProcessPacketAsync2(writeRequest);
									current.Queue.L(ChunkCounter);
								}
							} else if (current.Queue.V() == 6 && !current.Queue.d()) {
								SftpPacket closeRequest = SftpPacketFactory.x((byte) 4);
								closeRequest.rU(current.GetData());

								await ProcessPacketAsync2(closeRequest);

								current.Queue.L(ChunkCounter);
								current.Queue.k(7);
							}
							// Pending requests are flushed before replies are read, so every reply
							// awaited below has already been sent.
							await ((IConnectionFlush) this).J();
							SshException fileError = null;
							try{
							if (ReceiveQueue.Count > 0) {
								int earliestTime = ChunkCounter;
								// The reply is matched to the batch item with the lowest stamp
								// among those where Queue.k() is above 0, not to the item the loop
								// is on.
								for (int scanIndex = 0; scanIndex < batch.Count; scanIndex++) {
									TransferRequest candidate = (TransferRequest) batch[scanIndex];
									if (candidate.Queue.k() > 0 && candidate.Queue.L() < earliestTime) {
										current = candidate;
										earliestTime = candidate.Queue.L();
									}
								}
								// If the first queued reply's F(1) is later than the oldest
								// outstanding stamp, the continue moves on to the next batch item.
								if (((SftpPacket) ReceiveQueue[0]).F(1) > earliestTime) continue;
								if (current.Queue.V() == 2) {
									SftpPacket propsResponse = await RequestStatusAsync(105, 0, earliestTime, "Get file properties");
									// The stored properties later supply the size through
									// SetProgress, and the timestamps through the other setters.
									current.Queue.f = new RemoteFileInfo(propsResponse, PendingRequests);
									current.Queue.d(earliestTime);
									current.Queue.k(3);
								} else if (current.Queue.V() == 4) {
									SftpPacket openResponse = await RequestStatusAsync(102, 0, earliestTime, "Open remote file");
									current.SetData(openResponse.pH());

									if (current.Queue.f != null) {
										current.SetProgress(current.Queue.f.u);
										current.SetModifiedTime(current.Queue.f.eov);
										current.SetAccessTime(current.Queue.f.X);
										current.SetCreationTime(current.Queue.f.G);
									}

									current.Queue.d(earliestTime);
									current.Queue.k(5);
								} else if (current.Queue.V() == 5) {
									SftpPacket readResponse = null;
									try{
										readResponse = await RequestStatusAsync(103, 1, earliestTime, "Read remote file");
									}catch(SshException readError){
										// When ReadCount is 23 and more was requested than the
										// known size, the failure is turned into a status reply,
										// which the branch below treats as end of file.
										if(ReadCount == 23 && current.GetTotal() > current.GetProgress()) {
											readResponse = new SftpPacket();
											readResponse.rq(101);
										}else{
											throw readError;
										}
									}

									current.Queue.d(earliestTime);

									if (SshSession2.ReadMessageType(readResponse) == 103) {
										bool lastChunk = false;
										byte[] chunk = readResponse.pH();
										// Length limits the download: with Reserved 1000, 900
										// bytes pending and a 300-byte chunk, only 100 bytes are
										// kept and the file is marked finished.
										if (current.Reserved > 0 && ((chunk.Length + current.GetPending()) > current.Reserved)) {
											chunk = ArrayHelper.L(chunk, 0, (int)(current.Reserved - current.GetPending()));
											lastChunk = true;
										}
										current.SetOffset(current.GetOffset() + chunk.Length);
										if (current.GetOffset() == current.GetProgress())
											current.SetTotal(current.GetProgress());

										current.AddPending(chunk.Length);
										IDataStream localFile = current.GetFileStream();
										if (localFile != null) {
										// Chunks are written as received unless TransferMode is 1
										// and the LocalPathBytes/RemotePathBytes check passes; in
										// that case SftpPacketFactory.y writes them using both
										// byte sets.
										if(TransferMode != 1 || !SftpPacketFactory.x(LocalPathBytes, RemotePathBytes)) {
											localFile.lG(chunk);
										} else {
											await SftpPacketFactory.y(localFile, chunk, RemotePathBytes, LocalPathBytes);
										}
										}
										// The percentage is offset over size, so 500 of 2000 bytes
										// gives 25; an unknown size of 0 gives -1.
										int percent = (current.GetProgress() != 0) ? (int) (((double)(current.GetOffset()) / current.GetProgress()) * 100) : -1;
										var flags = new Boolean[] { lastChunk };
										b(1, current.GetPath(), current.GetName(), current.GetOffset(), percent, chunk, flags);
										// flags[0] is read back after b, so its value after that
										// call decides whether the item goes on to close.
										if (flags[0]) {
											current.Queue.k(6);
										}
									} else if (SshSession2.ReadMessageType(readResponse) == 101) {
										if (ReadCount == 1 ||
											(ReadCount == 23 && current.GetTotal() > current.GetProgress())) {
											current.Queue.k(6);
										}
									}
								} else if (current.Queue.V() == 7) {
									SftpPacket closeResponse = null;
									try{
										closeResponse = await RequestStatusAsync(103, 1, earliestTime, "Close file handle");
									} catch (SshException closeError) {
										NotifyStatus(closeError.d(), SshException.E(closeError));
										closeResponse = new SftpPacket();
										closeResponse.rq(101);
									}

									current.Queue.d(earliestTime);
									if (SshSession2.ReadMessageType(closeResponse) == 101 && current.Queue.k() == 0) {
										current.Queue.k(10);
									}
								}
							}
							}catch(SshException opError){
								fileError = opError;
							}catch(IOException writeError) {
								string errorPrefix = "Cannot write LocalFile: " + SshException.E(writeError);
								fileError = new SshException(304, errorPrefix);
							}
							bool completed = false;
							// A failed item is closed like a finished one; error 1103 also
							// triggers FileInfoHelper on the local path.
							if (current.Queue.V() == 10 || fileError != null) {
								await current.CloseAsync();

								if (fileError != null && fileError.d() == 1103) {
									FileInfoHelper notifier = new FileInfoHelper(current.GetPath());
									notifier.W();
								}

								completed = true;
							}
							if (fileError != null) {
								if(isSingle)
									throw fileError;

								J(fileError.d(), fileError.a(), current.GetPath(), current.GetName());
							} else if (completed) {
								c(1, current.GetPath(), current.GetName());

								// Local file timestamps are set from the remote properties only
								// when IsDisposed is set.
								if(IsDisposed) L(current.GetPath(), current.GetModifiedTime(), current.GetAccessTime(), current.GetCreationTime());
							}
						}
					}
					for (int index = 0; index < batch.Count; index++) {
						TransferRequest finished = (TransferRequest) batch[index];
						if (!finished.IsIdle() && finished.Queue.V() != 10 && (finished.Queue.V() != 1)) continue;
						// index is stepped back after RemoveAt so the item that slides into this
						// slot is not skipped.
						batch.RemoveAt(index);

						index--;
					}
				}
			} catch (Exception caught) {
				lastException = caught;
			}

			// Ud and WriteQueueAsync run before any captured exception is rethrown;
			// ExceptionDispatchInfo keeps the original stack trace.
			await Ud();
			await WriteQueueAsync(batch);
			if(lastException != null) {
				System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(lastException as Exception).Throw();
			}
		}

		/// <summary>
		/// Fills a queue from SftpPacketQueue path pairs up to TimeoutSeconds items, opening a
		/// handle for each and reporting failed pairs through J instead of throwing.
		/// </summary>
		private async System.Threading.Tasks.Task FillQueueAsync(ByteQueue queue) {
			while (SftpPacketQueue.Count >= 2 && queue.Count < TimeoutSeconds) {
				if (!IsConnected()) {
					string message = "Connection closed unexpectedly.";
					throw new SshException(32000, message);
				}
				string remotePath = (string) SftpPacketQueue[0];
				string localPath = (string) SftpPacketQueue[1];
				SftpPacketQueue.RemoveAt(0);
				SftpPacketQueue.RemoveAt(0);

				try {
					TransferRequest currentFile = null;
					// ConnectionState2 value 3 attaches a local file for writing and reports with
					// code 1; otherwise the local file is opened as an upload source, its size set
					// as progress, and code 0 reported.
					if (ConnectionState2 == 3) {
						currentFile = await OpenHandleAsync(remotePath, 0L);
						currentFile.SetLocalFile(localPath, Verbose);
						J(1, currentFile.GetPath(), currentFile.GetName());
					} else {
						long[] fileSize = new long[1];
						IDataStream localStream = null;
						try {
							localStream = TransferRequest.OpenUploadSource(localPath, fileSize, 0L);
							currentFile = await OpenHandleAsync(remotePath, 0L);
							currentFile.SetUploadStream(localPath, localStream, true);
							currentFile.SetProgress(fileSize[0]);
							J(0, currentFile.GetPath(), currentFile.GetName());
						} catch (SshException pendingError) {
							// The local stream is released if opening the remote handle fails, so
							// only successfully queued items own an open stream.
							if (localStream != null) {
								try {
									localStream.Bz();
								} catch (IOException) {
								}
							}
							throw pendingError;
						}
					}
					if (currentFile != null) {
						queue.Add(currentFile);
					}
				} catch (SshException fault) {
					J(fault.d(), fault.a(), localPath, remotePath);
				}
			}
		}

		public async System.Threading.Tasks.Task<String> ReadLinkAsync(String path) {
			// PendingRequests is compared as the protocol version here; anything below 3 is
			// refused with error 1103.
			if (PendingRequests < 3) throw new SshException(1103, "Not supported for SFTP version " + PendingRequests);

			SftpPacket request = SftpPacketFactory.x((byte) 19);
			request.E(path, ((ProtocolBase) this).r());

			SftpPacket response = await SendRequestAsync(request, 104, 5, "Read link.");

			// A ReadCount of 5 after the request is reported as a link whose target does not
			// exist.
			if (ReadCount == 5) {
				string errorMessage = "Cannot resolve symbol link \"" + path + "\": link target does not exist.";
				throw new SshException(1106, errorMessage);
			}

			// The reply header is advanced past with pS() before rK reads the target path, using
			// the same encoding as the request.
			response.pS();

			path = response.rK(((ProtocolBase) this).r());

			return path;
		}
	}
}
