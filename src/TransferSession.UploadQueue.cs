/*
 * Uploads files over SFTP, either a single upload built from LocalFile or WriteStream and
 * GetRemoteFile, or a batch taken in remote/local name pairs from SftpPacketQueue. Each upload is
 * a TransferRequest whose Queue state moves through numbered steps: requests are sent while a
 * session is not waiting, and replies in ReceiveQueue are matched to the session with the lowest
 * outstanding request id. Each pass of the main loop starts new sessions, advances every active
 * session by one step, flushes, handles at most one reply, and then drops sessions in state 1 or
 * 10. Pending replies are awaited and leftover sessions passed to WriteQueueAsync even when an
 * exception escapes.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace SshClient
{
	internal partial class TransferSession : IAuthSettings, ISftpSession
	{
		public async Task UploadQueueAsync()
		{
			// Sessions currently in flight; their number is capped by TimeoutSeconds when new ones
			// are started from the queue.
			ByteQueue activeSessions = new ByteQueue();
			// When set, any error is rethrown instead of being reported through FireError and
			// skipping to the next file.
			bool creatingBatch = false;
			// When set, a failed open reply propagates instead of closing that session and moving
			// on.
			bool batchStarted = false;
			this.ResetTransferState();

			// An empty queue means a single upload built from the instance's own
			// LocalFile/WriteStream and remote file settings.
			if (this.SftpPacketQueue.Count == 0)
			{
				creatingBatch = true;
				batchStarted = true;

				// One-element array used as an out slot, so OpenUploadSource can return the local
				// file size.
				long[] sizeHolder = new long[1];
				IDataStream openedFile = null;
				try
				{
					if (this.WriteStream == null)
					{
						// A local file is opened only when no caller-supplied WriteStream is set.
						openedFile = TransferRequest.OpenUploadSource(this.LocalFile, sizeHolder, this.Position);
					}
				}
				catch (SshException caughtError)
				{
					if (openedFile != null)
					{
						try
						{
							openedFile.Close();
						}
						catch (IOException)
						{
						}
					}
					throw caughtError;
				}

				TransferRequest session = new TransferRequest(this.GetRemoteFile(), null);
				session.Reserved = this.Length;
				session.SetOffset(this.Position);
				session.SetPath(this.LocalFile);
				session.SetName(this.GetRemoteFile());
				session.Queue.SetWindow(this.WindowSize);
				// ConnectionState2 picks the first state: 4 starts at state 3 (open directly), 5
				// starts at state 0 (an extra request before the open). Other values leave the
				// initial state unchanged.
				if (this.ConnectionState2 == 4)
				{
					session.Queue.SetState(3);
				}
				else if (this.ConnectionState2 == 5)
				{
					session.Queue.SetState(0);
				}
				try
				{
					if (this.WriteStream != null)
					{
						try
						{
							// A caller stream is advanced past the first Position bytes, so data
							// is read from the resume point.
							if (this.Position > 0)
							{
								this.WriteStream.Skip(this.Position);
							}
						}
						catch (IOException)
						{
							string skipError = "Failed to skip '" + this.Position + "' bytes for upload stream.";
							this.NotifyStatus(305, skipError);
							throw new SshException(305, skipError);
						}
						session.SetUploadStream("", this.WriteStream, base.isSecure);
						try
						{
							// Progress is the expected total. With a stream of length 600 and
							// Position 400, mode 4 gives 1000; other modes give 600. Errors from
							// GetLength are ignored and progress stays unset.
							session.SetProgress(this.WriteStream.GetLength() + (this.ConnectionState2 == 4 ? this.Position : 0));
						}
						catch (Exception)
						{
						}
					}
					else
					{
						session.SetUploadStream(this.LocalFile, openedFile, true);
						// With a 1000-byte local file and Position 400, mode 4 gives a total of
						// 1000 and other modes give 600.
						session.SetProgress(sizeHolder[0] - (this.ConnectionState2 == 4 ? 0 : this.Position));
					}

					if (this.ConnectionState2 == 4)
					{
						// In mode 4 the bytes already present count as transferred, so the
						// percentage starts at 40 in the example above.
						session.AddBytesReceived(this.Position);
					}
				}
				catch (SshException failure)
				{
					// The session is closed and its data sent on a best-effort basis; failures
					// here are swallowed so the original error is the one rethrown.
					try
					{
						await session.CloseAsync();
						await this.SendBytesAsync(session.GetData());
					}
					catch (SshException)
					{
					}
					throw failure;
				}

				activeSessions.Add(session);
				this.FireStartTransfer(0, session.GetPath(), session.GetName());
			}

			// This check runs before any packets are sent, including for the batch-only path.
			if (!this.IsConnected())
			{
				string closedMessage = "Connection closed unexpectedly.";
				throw new SshException(32000, closedMessage);
			}

			// One read buffer is shared by every session, since each chunk is copied into a packet
			// before the next read.
			byte[] buffer = new byte[this.BufferSize];
			byte[] convertedBuffer = null;

			// Set by a failed local read, a failed write, or a failed reply step; it is handled
			// once per session step and then cleared.
			SshException pendingError = null;

			try
			{
				while (this.SftpPacketQueue.Count > 0 || activeSessions.Count > 0)
				{
					if (this.SftpPacketQueue.Count > 0)
					{
						// While IsBusy, queued files are not started; if nothing is active, the
						// loop ends with the rest of the queue untouched.
						if (this.IsBusy && activeSessions.Count == 0)
						{
							break;
						}

						// Entries are consumed two at a time: remote name first, then local name.
						// A single leftover entry is never started.
						while (!this.IsBusy && this.SftpPacketQueue.Count >= 2 && activeSessions.Count < this.TimeoutSeconds)
						{
							if (!this.IsConnected())
							{
								string closedMessageText = "Connection closed unexpectedly.";
								throw new SshException(32000, closedMessageText);
							}

							string remoteName = (string)this.SftpPacketQueue[0];
							string localName = (string)this.SftpPacketQueue[1];
							this.SftpPacketQueue.RemoveAt(0);
							this.SftpPacketQueue.RemoveAt(0);

							try
							{
								TransferRequest nextSession = new TransferRequest(remoteName, null);
								nextSession.SetPath(localName);
								nextSession.SetName(remoteName);
								nextSession.Queue.SetWindow(this.WindowSize);
								if (this.ConnectionState2 == 4)
								{
									nextSession.Queue.SetState(3);
								}
								else if (this.ConnectionState2 == 5)
								{
									nextSession.Queue.SetState(0);
								}

								long[] sizeBuffer = new long[1];
								IDataStream nextFileHandle = null;
								try
								{
									// Batch files always upload from offset 0; Position applies
									// only to the single upload.
									nextFileHandle = TransferRequest.OpenUploadSource(localName, sizeBuffer, 0);
									nextSession.SetUploadStream(localName, nextFileHandle, true);
									nextSession.SetProgress(sizeBuffer[0]);
									this.FireStartTransfer(0, nextSession.GetPath(), nextSession.GetName());
								}
								catch (SshException openError)
								{
									if (nextFileHandle != null)
									{
										try
										{
											nextFileHandle.Close();
										}
										catch (IOException)
										{
										}
									}
									throw openError;
								}
								activeSessions.Add(nextSession);
							}
							catch (SshException addError)
							{
								// A file that cannot be opened is reported and skipped; the batch
								// continues.
								this.FireError(addError.GetCode(), addError.GetDescription(), localName, remoteName);
							}
						}
					}

					for (int sessionIndex = 0; sessionIndex < activeSessions.Count; ++sessionIndex)
					{
						if (!this.IsConnected())
						{
							string disconnectedMessage = "Connection closed unexpectedly.";
							throw new SshException(32000, disconnectedMessage);
						}
						TransferRequest currentSession = (TransferRequest)activeSessions[sessionIndex];
						// Idle sessions are marked state 1 so the cleanup loop removes them.
						if (currentSession.IsIdle())
						{
							currentSession.Queue.SetState(1);
							continue;
						}

						// When IsBusy, sessions in states 4–5 go to state 6 to close their handle,
						// and sessions at state 3 or below go straight to 10 and are dropped.
						if (this.IsBusy && !currentSession.Queue.IsWaiting())
						{
							if (currentSession.Queue.GetState() > 3 && currentSession.Queue.GetState() < 6)
							{
								currentSession.Queue.SetState(6);
							}
							else
							{
								if (currentSession.Queue.GetState() <= 3)
								{
									currentSession.Queue.SetState(10);
								}
							}
						}

						if (currentSession.Queue.GetState() == 0 && !currentSession.Queue.IsWaiting())
						{
							if (this.ConnectionState2 == 5)
							{
								// An empty remote name is always an error, whether or not the
								// batch is active.
								if (currentSession.GetName().Length == 0)
								{
									string missingPathMessage = "You must set RemoteFile before attempting a download or upload.";
									throw new SshException(1107, missingPathMessage);
								}
								string remoteFullPath = currentSession.GetName();
								// Names that do not start with the root prefix are treated as
								// relative and joined to LastReply.
								if (!remoteFullPath.StartsWith(SftpPacketFactory.GetRootPrefix(this.IsClosed, Defaults.PathSeparator), StringComparison.Ordinal))
								{
									remoteFullPath = SftpPacketFactory.CombinePath(this.IsClosed, this.LastReply, currentSession.GetName());
								}
								SftpPacket openRequest = SftpPacketFactory.Create(17);
								openRequest.WriteString(remoteFullPath, this.GetCharset());
								// An extra 32-bit field is appended only when PendingRequests is
								// at least 4.
								if (this.PendingRequests >= 4)
								{
									openRequest.WriteInt32(65535);
								}
								await this.ProcessPacketAsync2(openRequest);
								// The request id, taken from ChunkCounter after sending, is what
								// incoming replies are matched against.
								currentSession.Queue.SetRequestId(this.ChunkCounter);
								currentSession.Queue.SetState(2);
							}
							else
							{
								// Without the pre-open step, the session goes straight to state 3
								// and is opened on a later pass.
								currentSession.Queue.SetState(3);
								continue;
							}
						}
						else if (currentSession.Queue.GetState() == 3 && !currentSession.Queue.IsWaiting())
						{
							if (currentSession.GetName().Length == 0)
							{
								string missingRemoteName = "You must set RemoteFile before attempting a download or upload.";
								throw new SshException(1107, missingRemoteName);
							}

							// CreateOpenRequest builds the open packet from the transfer settings;
							// Position is reset to 0 after the first open reply, so only the first
							// file uses it.
							SftpPacket uploadRequest = SftpPacketFactory.CreateOpenRequest(this.LastReply, currentSession.GetName(), this.ConnectionState2, this.Position, this.PendingRequests, this.TransferMode, this.Verbose, this.IsClosed, Defaults.PathSeparator, this.GetCharset());
							await this.ProcessPacketAsync2(uploadRequest);
							currentSession.Queue.SetRequestId(this.ChunkCounter);
							currentSession.Queue.SetState(4);
						}
						else if (currentSession.Queue.GetState() == 5 && !currentSession.Queue.IsWaiting())
						{
							// In resuming mode a listener timer is started before the first read,
							// and it is restarted after each acknowledged write.
							if (this.IsResuming && currentSession.GetListener() == null)
							{
								currentSession.SetListener((new FileTimeConverter()).Start(this.StreamCount));
							}
							try
							{
								int bytesRead = await currentSession.GetUploadStream().ReadAsync(buffer, 0, buffer.Length);

								// Each read sends one chunk at the current offset without waiting;
								// the offset advances by the bytes actually sent.
								if (bytesRead > 0)
								{
									SftpPacket writeRequest = SftpPacketFactory.Create(6);
									writeRequest.WriteBlob(currentSession.GetData());
									writeRequest.WriteInt64(currentSession.GetOffset());

									if (this.TransferMode == 1 && SftpPacketFactory.NeedsLineConversion(this.LocalPathBytes, this.RemotePathBytes))
									{
										int originalCount = bytesRead;
										// Line conversion can change the size; if 10 bytes become
										// 12, the progress total grows by 2 so the percentage can
										// still reach 100.
										convertedBuffer = SftpPacketFactory.ConvertLineEndings(buffer, this.LocalPathBytes, this.RemotePathBytes, bytesRead);
										bytesRead = convertedBuffer.Length;
										writeRequest.WriteData(convertedBuffer, 0, bytesRead);
										if (!this.IsResuming)
										{
											currentSession.SetProgress(currentSession.GetProgress() + (bytesRead - originalCount));
										}
									}
									else
									{
										writeRequest.WriteData(buffer, 0, bytesRead);
										// convertedBuffer always holds the last chunk sent, which
										// is passed to FireTransfer when that write is
										// acknowledged.
										convertedBuffer = new byte[bytesRead];
										Array.Copy(buffer, 0, convertedBuffer, 0, bytesRead);
									}
									await this.ProcessPacketAsync2(writeRequest);
									currentSession.Queue.SetRequestId(this.ChunkCounter);
									currentSession.SetOffset(currentSession.GetOffset() + bytesRead);
									currentSession.AddBytesReceived(bytesRead);
								}
								else
								{
									// At end of input while resuming, the session stays in state 5
									// until the listener has no time remaining, so later data can
									// still be read.
									if (this.IsResuming && currentSession.GetListener().Remaining(FileTimeConverter.Now()) > 0)
									{
										continue;
									}
									// The handle is closed only after every outstanding write has
									// been answered.
									if (currentSession.Queue.GetPendingCount() == 0)
									{
										currentSession.Queue.SetState(6);
									}
								}
							}
							catch (SshException writeError)
							{
								pendingError = writeError;
							}
							catch (IOException localIoError)
							{
								string localErrorMessage = "Cannot read LocalFile: " + SshException.FormatMessage(localIoError);
								pendingError = new SshException(305, localErrorMessage);
							}
						}
						else if (currentSession.Queue.GetState() == 6 && !currentSession.Queue.IsWaiting())
						{
							SftpPacket statusRequest = SftpPacketFactory.Create(4);
							statusRequest.WriteBlob(currentSession.GetData());

							await this.ProcessPacketAsync2(statusRequest);
							currentSession.Queue.SetRequestId(this.ChunkCounter);
							currentSession.Queue.SetState(7);
						}
						else if (currentSession.Queue.GetState() == 8 && !currentSession.Queue.IsWaiting())
						{
							SftpPacket propertiesRequest = this.BuildAttributesRequest(currentSession);

							await this.ProcessPacketAsync2(propertiesRequest);
							currentSession.Queue.SetRequestId(this.ChunkCounter);
							currentSession.Queue.SetState(9);
						}

						// Sent packets are flushed before any reply is read.
						await ((IConnectionFlush)this).J();

						try
						{
							if (this.ReceiveQueue.Count > 0)
							{
								// Replies are handled oldest-first: the session with the smallest
								// outstanding request id becomes currentSession, even if it is not
								// the one just stepped.
								int lowestPriority = this.ChunkCounter;
								for (int loopIndex = 0; loopIndex < activeSessions.Count; ++loopIndex)
								{
									TransferRequest candidate = (TransferRequest)activeSessions[loopIndex];
									if ((candidate.Queue.GetPendingCount() > 0) && (candidate.Queue.GetRequestId() < lowestPriority))
									{
										currentSession = candidate;
										lowestPriority = candidate.Queue.GetRequestId();
									}
								}

								// If the first received packet's id is newer than the oldest
								// outstanding request, nothing is consumed on this pass.
								if (((SftpPacket)this.ReceiveQueue[0]).ReadInt32(1) > lowestPriority)
								{
									continue;
								}

								if (currentSession.Queue.GetState() == 2)
								{
									try
									{
										// A failed properties reply is ignored; FileInfo then
										// stays unset and no offset is taken from it.
										SftpPacket propertiesResponse = await this.RequestStatusAsync(105, 0, lowestPriority, "Get file properties");
										currentSession.Queue.FileInfo = new RemoteFileInfo(propertiesResponse, this.PendingRequests);
									}
									catch (SshException)
									{
									}
									currentSession.Queue.Complete(lowestPriority);
									currentSession.Queue.SetState(3);
								}
								else if (currentSession.Queue.GetState() == 4)
								{
									SftpPacket fileResponse = null;
									if (batchStarted)
									{
										fileResponse = await this.RequestStatusAsync(102, 0, lowestPriority, "Open remote file");
									}
									else
									{
										try
										{
											SftpPacket openedResponse = await this.RequestStatusAsync(102, 0, lowestPriority, "Open remote file");
											fileResponse = openedResponse;
										}
										catch (SshException openFailure)
										{
											if (currentSession.GetUploadStream() != null)
											{
												try
												{
													currentSession.GetUploadStream().Close();
												}
												catch (IOException)
												{
												}
											}
											currentSession.Queue.Complete(lowestPriority);
											currentSession.Queue.SetState(10);
											this.FireError(openFailure.GetCode(), openFailure.GetDescription(), currentSession.GetPath(), currentSession.GetName());
											continue;
										}
									}
									if (pendingError == null)
									{
										currentSession.SetData(fileResponse.ReadBlob());
										// In mode 5 the remote file's reported size becomes the
										// write offset, so new data is appended after it.
										if (this.ConnectionState2 == 5 && currentSession.Queue.FileInfo != null)
										{
											currentSession.SetOffset(currentSession.Queue.FileInfo.Size);
										}
										currentSession.Queue.SetState(5);
									}
									this.Position = 0;
									currentSession.Queue.Complete(lowestPriority);
								}
								else if (currentSession.Queue.GetState() == 5)
								{
									try
									{
										await this.RequestStatusAsync(101, 0, lowestPriority, "Write remote file");
									}
									catch (SshException writeErrorHolder)
									{
										// For code 1103 with writes still outstanding, the window
										// shrinks to the pending count and the transfer continues;
										// otherwise the error propagates.
										if (writeErrorHolder.GetCode() == 1103)
										{
											currentSession.Queue.Complete(lowestPriority);
											if (currentSession.Queue.GetPendingCount() > 0)
											{
												currentSession.Queue.SetWindow(currentSession.Queue.GetPendingCount());
												continue;
											}
										}
										throw writeErrorHolder;
									}
									currentSession.Queue.Complete(lowestPriority);
									// With 500 bytes sent out of a 1000-byte total, this gives 50.
									// It gives -1 when the total is 0 or in resuming mode.
									int percentComplete = ((currentSession.GetProgress() != 0 && !this.IsResuming) ? ((int)((double)currentSession.GetBytesReceived() / (double)currentSession.GetProgress() * 100.0)) : (-1));
									bool[] cancelFlag = new bool[1];
									this.FireTransfer(0, currentSession.GetPath(), currentSession.GetName(), currentSession.GetBytesReceived(), percentComplete, convertedBuffer, cancelFlag);
									// A handler that sets the cancel flag sends the session to
									// state 6, closing the remote handle.
									if (cancelFlag[0])
									{
										currentSession.Queue.SetState(6);
									}
									if (this.IsResuming)
									{
										currentSession.SetListener((new FileTimeConverter()).Start(this.StreamCount));
									}
								}
								else if (currentSession.Queue.GetState() == 7)
								{
									SftpPacket closeResult = await this.RequestStatusAsync(103, 1, lowestPriority, "Close file handle");

									currentSession.Queue.Complete(lowestPriority);
									if (SshSession2.ReadMessageType(closeResult) == 101 && currentSession.Queue.GetPendingCount() == 0)
									{
										// The extra set-properties step (states 8–9) runs only
										// when IsDisposed is set and IsBusy is not.
										if (this.IsDisposed && !this.IsBusy)
											currentSession.Queue.SetState(8);
										else
											currentSession.Queue.SetState(10);
									}
								}
								else if (currentSession.Queue.GetState() == 9)
								{
									SftpPacket setPropertiesResult = await this.RequestStatusAsync(101, 0, lowestPriority, "Set file properties");
									currentSession.Queue.Complete(lowestPriority);
									if (SshSession2.ReadMessageType(setPropertiesResult) == 101 && currentSession.Queue.GetPendingCount() == 0)
									{
										currentSession.Queue.SetState(10);
									}
								}
							}
						}
						catch (SshException outerError)
						{
							pendingError = outerError;
						}

						bool completed = false;
						// Sessions that finished or failed are closed here. currentSession may be
						// the reply's session rather than the one stepped.
						if ((currentSession.Queue.GetState() == 10) || pendingError != null)
						{
							await currentSession.CloseAsync();
							completed = true;
						}

						if (pendingError != null)
						{
							// For the single upload any error aborts the whole method; in a batch
							// the file is reported, marked 10 and skipped.
							if (creatingBatch)
							{
								throw pendingError;
							}
							this.FireError(pendingError.GetCode(), pendingError.GetDescription(), currentSession.GetPath(), currentSession.GetName());
							currentSession.Queue.SetState(10);
							pendingError = null;
						}
						else if (completed)
						{
							this.FireEndTransfer(0, currentSession.GetPath(), currentSession.GetName());
						}
					}

					// The index advances only when nothing is removed, so no element is skipped
					// after a RemoveAt.
					for (int index = 0; index < activeSessions.Count;)
					{
						TransferRequest loopItem = (TransferRequest)activeSessions[index];
						if (loopItem.IsIdle() || loopItem.Queue.GetState() == 10 || loopItem.Queue.GetState() == 1)
						{
							activeSessions.RemoveAt(index);
						}
						else
						{
							++index;
						}
					}
				}
			}
			finally
			{
				// The finally block still runs if an exception escapes, so outstanding replies are
				// drained and leftover sessions are handed to WriteQueueAsync.
				await this.AwaitPendingRepliesAsync();
				await this.WriteQueueAsync(activeSessions);
			}
		}
	}
}
