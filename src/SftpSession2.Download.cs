/*
 * Downloads one remote file over SFTP as a resumable state machine whose step is held in
 * state.Retries: open the local output, stat the remote path, open it, pipeline read requests,
 * write each data reply, then close the handle. Each pass runs steps until a reply is needed but
 * not yet queued; it then flushes the connection and returns, so a later call resumes at the same
 * step. Errors from any step are stored in state.LastException and routed to step 11, which closes
 * streams, raises end and completion events and removes the operation.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace SshClient
{
	internal sealed partial class SftpSession2 : ScpCommandBase
	{
		private async Task RunDownloadAsync(SftpSessionState state)
		{
			try
			{
				// A failure stored by an earlier pass is rethrown here so it reaches the same
				// catch and cleanup path as a fresh error.
				if (state.LastException != null)
				{
					throw state.LastException;
				}
				bool running = true;
				while (running)
				{
					switch (state.Retries)
					{
						case 0:
						{
							try
							{
								// BytesReceived becomes the offset of the next read request, so a
								// nonzero FileSize starts the download partway into the remote
								// file.
								state.BytesReceived = state.FileSize;
								// With neither a Transport nor a LocalPath, no output stream
								// exists and received data only reaches the FireTransfer event.
								if (state.Transport != null)
								{
									state.CloseOnDispose = serverEndpoint.ShouldCloseStream();
								}
								else if (state.LocalPath.Length > 0)
								{
									FileInfoHelper localFile = new FileInfoHelper(state.LocalPath);
									if (!state.Verbose && localFile.Exists() && state.FileSize == 0L)
									{
										throw new SshException(1108, "Cannot download file: LocalFile exists and Overwrite is set to false.");
									}
									if (state.FileSize > 0L && !localFile.Exists())
									{
										throw new SshException(1107, "Cannot download file: LocalFile does not exist and StartByte > 0");
									}
									try
									{
										state.Transport = new FileWriterStream(state.LocalPath, !state.Verbose || state.FileSize > 0L);
									}
									catch (IOException ex)
									{
										throw new SshException(306, "Cannot create file: " + SshException.GetMessage(ex));
									}
								}
							}
							catch (SshException ex)
							{
								// Streams are closed before rethrowing; a failure while closing is
								// discarded so the original error is the one reported.
								try
								{
									await state.CloseStreamsAsync();
								}
								catch (SshException)
								{
								}
								throw ex;
							}
							serverEndpoint.FireTransfer(state.GroupName, 1, state.LocalPath, state.UserName, state.HostName, new string[] { "" });
							fileSize = 0L;
							state.Retries = 1;
							break;
						}
						case 1:
						{
							string remotePath = state.UserName;
							// Paths without the root prefix are resolved against HostName before
							// being sent.
							if (!remotePath.StartsWith(SftpPacketFactory.GetRootPrefix(state.CompressionEnabled, "\\"), StringComparison.Ordinal))
							{
								remotePath = SftpPacketFactory.ResolvePath(state.CompressionEnabled, state.HostName, remotePath);
							}
							SftpPacket statPacket = SftpPacketFactory.CreatePacket(state.KeepAlive ? (byte)7 : (byte)17);
							statPacket.WriteString(remotePath, ((ProtocolBase)GetConnection()).GetEncoding());
							// Servers at protocol version 4 or later receive an extra 32-bit field
							// after the path.
							if (protocolVersionNumber >= 4)
							{
								statPacket.WriteInt32(65535);
							}
							// The returned request id is queued so the matching reply can be
							// checked in the next step.
							int requestId = await ReadBytesAsync(statPacket);
							state.EnqueueRequestId(requestId);
							state.Retries = 2;
							break;
						}
						case 2:
						{
							// No reply queued yet: flush pending output and return with Retries
							// unchanged, so this step runs again on the next call.
							if (state.PacketCount() == 0)
							{
								await ((IConnectionFlush)GetConnection()).FlushAsync();
								return;
							}
							int requestId = state.PeekRequestId();
							SftpPacket reply = state.PeekPacket();
							await WriteChunkAsync(reply, 105, 0, requestId, "Get file properties");
							state.SessionInfo = new RemoteFileInfo(reply, protocolVersionNumber);
							if (state.SessionInfo != null)
							{
								// SequenceNumber holds the remote size and is the limit for the
								// read loop and the progress percentage.
								state.SequenceNumber = state.SessionInfo.Size;
							}
							state.RemoveRequestId();
							state.RemovePacket();
							state.Retries = 3;
							break;
						}
						case 3:
						{
							SftpPacket openPacket = SftpPacketFactory.CreateOpenPacket(state.HostName, state.UserName, 3, state.FileSize, protocolVersionNumber, state.Length, state.Verbose, state.CompressionEnabled, "\\", ((ProtocolBase)GetConnection()).GetEncoding());
							int requestId = await ReadBytesAsync(openPacket);
							state.EnqueueRequestId(requestId);
							state.Retries = 4;
							break;
						}
						case 4:
						{
							if (state.PacketCount() == 0)
							{
								await ((IConnectionFlush)GetConnection()).FlushAsync();
								return;
							}
							int requestId = state.PeekRequestId();
							SftpPacket reply = state.PeekPacket();
							await WriteChunkAsync(reply, 102, 0, requestId, "Open remote file");
							state.SessionId = reply.ReadHandle();
							state.RemoveRequestId();
							state.RemovePacket();
							state.Retries = 5;
							break;
						}
						case 5:
						{
							// Requests are pipelined: up to BlockSize stay outstanding, each
							// asking for min(ChannelId, remaining). For example, with size 100000,
							// ChannelId 32768 and BlockSize 2, two requests at offsets 0 and 32768
							// are sent and BytesReceived becomes 65536. When the size is 0 the
							// loop sends one request and stops.
							while ((state.RequestIdCount() < state.BlockSize && state.BytesReceived < state.SequenceNumber) || state.SequenceNumber == 0L)
							{
								int chunkSize = (int)(state.ChannelId < state.SequenceNumber - state.BytesReceived ? state.ChannelId : state.SequenceNumber - state.BytesReceived);
								SftpPacket readPacket = SftpPacketFactory.CreateReadPacket(state.SessionId, state.BytesReceived, chunkSize);
								int requestId = await ReadBytesAsync(readPacket);
								// BytesReceived counts bytes requested, not delivered;
								// MaxPacketSize tracks what actually arrived.
								state.BytesReceived += chunkSize;
								state.EnqueueRequestId(requestId);
								if (state.SequenceNumber == 0L)
								{
									break;
								}
							}
							state.Retries = 6;
							break;
						}
						case 6:
						{
							if (!state.HasReplyForOldestRequest())
							{
								await ((IConnectionFlush)GetConnection()).FlushAsync();
								return;
							}
							int requestId = state.PeekRequestId();
							SftpPacket reply = state.PeekPacket();
							await WriteChunkAsync(reply, 103, 1, requestId, "Read remote file");
							state.RemoveRequestId();
							state.RemovePacket();
							bool[] finished = null;
							if (reply.GetByte(0) == 103)
							{
								bool truncated = false;
								int length = reply.ReadInt32();
								byte[] data = reply.ReadBytes(length);
								// A positive FileOffset caps the total written. With FileOffset
								// 1000, MaxPacketSize 900 and 300 bytes received, only 100 bytes
								// are kept and the transfer is marked to finish.
								if (state.FileOffset > 0L && data.Length + state.MaxPacketSize > state.FileOffset)
								{
									data = ArrayHelper.Slice(data, 0, (int)(state.FileOffset - state.MaxPacketSize));
									truncated = true;
								}
								state.MaxPacketSize += data.Length;
								IDataStream output = state.Transport;
								if (output != null)
								{
									try
									{
										// When Length is 1 and NeedsLineConversion accepts the two
										// buffers, data goes through WriteConvertedAsync;
										// otherwise it is written as received.
										if (state.Length == 1 && SftpPacketFactory.NeedsLineConversion(state.ReadBuffer, state.WriteBuffer))
										{
											await SftpPacketFactory.WriteConvertedAsync(output, data, state.WriteBuffer, state.ReadBuffer);
										}
										else
										{
											output.Write(data);
										}
									}
									catch (IOException ex)
									{
										throw new SshException(304, "Cannot write LocalFile: " + SshException.GetMessage(ex));
									}
								}
								// Progress is the share of delivered bytes, e.g. 50000 of 200000
								// gives 25; it is -1 when the size is 0.
								int percentDone = state.SequenceNumber != 0L ? (int)((double)state.MaxPacketSize / (double)state.SequenceNumber * 100d) : -1;
								finished = new bool[] { truncated };
								// finished[0] is read after this event, so the value it holds once
								// handlers return decides whether reading stops.
								serverEndpoint.FireTransfer(state.GroupName, 1, state.LocalPath, state.UserName, state.HostName, (long)state.MaxPacketSize, percentDone, data, finished);
							}
							else if (PeekByte(reply) == 101 && reply.GetInt32At(5) == 1)
							{
								state.Retries = 7;
								break;
							}
							// Other replies are still outstanding, so return and handle them on
							// later calls.
							if (state.RequestIdCount() != 0)
							{
								return;
							}
							// Once every reply is consumed, either the transfer is complete or
							// step 5 issues the next batch.
							if (finished[0] || state.BytesReceived == state.SequenceNumber)
							{
								state.Retries = 7;
							}
							else
							{
								state.Retries = 5;
							}
							break;
						}
						case 7:
						{
							SftpPacket closePacket = SftpPacketFactory.CreatePacket((byte)4);
							closePacket.WriteBytes(state.SessionId);
							int requestId = await ReadBytesAsync(closePacket);
							state.EnqueueRequestId(requestId);
							state.Retries = 8;
							break;
						}
						case 8:
						{
							if (state.PacketCount() == 0)
							{
								await ((IConnectionFlush)GetConnection()).FlushAsync();
								return;
							}
							int requestId = state.PeekRequestId();
							SftpPacket reply = state.PeekPacket();
							// Closing the handle leads to step 11, which exits the loop through
							// the default branch into cleanup.
							await WriteChunkAsync(reply, 101, 0, requestId, "Close file handle");
							state.RemoveRequestId();
							state.RemovePacket();
							state.Retries = 11;
							break;
						}
						default:
							running = false;
							break;
					}
				}
			}
			catch (Exception ex)
			{
				// Non-SSH exceptions are wrapped so callers always see an SshException with a code
				// and description.
				if (ex is SshException)
				{
					state.LastException = (SshException)ex;
				}
				else
				{
					state.LastException = new SshException(ex);
				}
				serverEndpoint.ReportError(state.GroupName, state.LastException.GetCode(), state.LastException.GetDescription(), state.LocalPath, state.UserName);
				state.Retries = 11;
			}
			// Cleanup runs only at step 11; a loop that ended on any other step value leaves
			// without it.
			if (state.Retries != 11)
			{
				return;
			}
			await state.CloseStreamsAsync();
			// For error code 1103 the partially written local file is deleted.
			if (state.LastException != null && state.LastException.GetCode() == 1103)
			{
				FileInfoHelper partialFile = new FileInfoHelper(state.LocalPath);
				partialFile.Delete();
			}
			serverEndpoint.FireEndTransfer(state.GroupName, 1, state.LocalPath, state.UserName, state.HostName);
			// Remote timestamps are copied only when EncryptionEnabled is set and the stat reply
			// was parsed.
			if (state.EncryptionEnabled && state.SessionInfo != null)
			{
				SetLocalFileTimes(state.LocalPath, state.SessionInfo.AccessTime, state.SessionInfo.ModifiedTime, state.SessionInfo.CreationTime);
			}
			if (!ArrayHelper.IsEmpty(state.GroupName))
			{
				// Success is reported as code 0 with an empty description.
				int errorCode = state.LastException == null ? 0 : state.LastException.GetCode();
				string errorText = state.LastException == null ? "" : state.LastException.GetDescription();
				serverEndpoint.FireTransferComplete(state.GroupName, errorCode, errorText, state.LocalPath, state.UserName, state.HostName);
			}
			// Step 99 marks the download as finished before it is removed from the session's
			// operations.
			state.Retries = 99;
			RemoveOperation(state);
		}
	}
}
