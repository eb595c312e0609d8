using System;
using System.IO;
using System.Threading.Tasks;

namespace SshClient
{
	internal partial class TransferSession : IAuthSettings, ISftpSession
	{
		private async Task DownloadSingleAsync()
		{
			// Holds the open remote files being read; each pass of the loop below issues one read
			// per entry and drops the entries that have gone idle.
			ByteQueue entries = new ByteQueue();
			// While true, a failure is thrown instead of reported; it starts true only for a
			// freshly opened file and is cleared once more than one entry is pending.
			bool hasMore = false;
			// True means this call opened the file itself, so no further entries are loaded from
			// the packet queue between passes.
			bool flag = false;
			// Queued packets mean earlier work is pending, so entries are rebuilt from them
			// instead of opening CurrentDirectory.
			if (SftpPacketQueue.Count > 0)
			{
				await LoadQueueAsync(entries);
			}
			else
			{
				flag = true;
				hasMore = true;
				TransferRequest currentItem = await OpenHandleAsync(CurrentDirectory, Position);
				// Reserved caps the bytes kept for this file; zero or less means no cap.
				currentItem.Reserved = Length;
				try
				{
					if (ReadStream != null)
					{
						currentItem.SetDownloadStream(ReadStream, isSecure);
					}
					else
					{
						currentItem.SetLocalFile(LocalFile, Verbose);
					}
				}
				catch (SshException failure)
				{
					// The handle is closed on a best-effort basis, and any error from that is
					// dropped so the original failure is the one rethrown.
					try
					{
						await currentItem.CloseAsync();
						await SendBytesAsync(currentItem.GetData());
					}
					catch (SshException)
					{
					}
					throw failure;
				}
				entries.Add(currentItem);
				FireStartTransfer(1, currentItem.GetPath(), currentItem.GetName());
				// The starting position applies only to this open, so it is cleared for later
				// transfers.
				Position = 0L;
			}
			if (!IsConnected())
			{
				string closeMessage = "Connection closed unexpectedly.";
				throw new SshException(32000, closeMessage);
			}
			try
			{
				while (true)
				{
					bool hasChanges = false;
					for (int chunkIndex = 0; chunkIndex < entries.Count; chunkIndex++)
					{
						if (!IsConnected())
						{
							string fileName = "Connection closed unexpectedly.";
							throw new SshException(32000, fileName);
						}
						// Pending output is flushed and an interrupt is checked before every read,
						// so a cancel is noticed between chunks.
						await FlushPendingAsync();
						CheckInterrupt();
						TransferRequest item = (TransferRequest)entries[chunkIndex];
						if (item.IsIdle())
						{
							hasChanges = true;
							continue;
						}
						SshException error = null;
						bool canWrite = false;
						try
						{
							SftpPacket request = SftpPacketFactory.CreatePacket(5);
							request.WriteBinary(item.GetData());
							request.WriteUInt64(item.GetOffset());
							// Each read asks for the smaller of the session's maximum data length
							// and BufferSize.
							if (CurrentCommand.GetMaxDataLength() < BufferSize)
							{
								request.WriteUInt32(CurrentCommand.GetMaxDataLength());
							}
							else
							{
								request.WriteUInt32(BufferSize);
							}
							SftpPacket response = await SendRequestAsync(request, 103, 1, "Read remote file");
							if (SshSession2.ReadMessageType(response) == 103)
							{
								bool isOpen = false;
								byte[] buffer = response.ReadBinary();
								// A chunk that would pass the cap is cut and the file is marked
								// finished: with Reserved 1000, 900 pending and 200 received, only
								// 100 bytes are kept.
								if (item.Reserved > 0L && buffer.Length + item.GetPending() > item.Reserved)
								{
									buffer = ArrayHelper.SubArray(buffer, 0, (int)(item.Reserved - item.GetPending()));
									isOpen = true;
								}
								item.SetOffset(item.GetOffset() + buffer.Length);
								item.AddPending(buffer.Length);
								IDataStream localFile = item.GetFileStream();
								if (localFile != null)
								{
									if (TransferMode == 1 && SftpPacketFactory.RequiresConversion(LocalPathBytes, RemotePathBytes))
									{
										await SftpPacketFactory.WriteConvertedAsync(localFile, buffer, RemotePathBytes, LocalPathBytes);
									}
									else
									{
										localFile.Write(buffer);
									}
								}
								// Percent done is offset over total, so 512 of 2048 gives 25; a
								// total of zero yields -1.
								int bytesDone = (item.GetProgress() != 0L) ? ((int)((double)item.GetOffset() / (double)item.GetProgress() * 100.0)) : (-1);
								// The one-element array lets the event handler change whether this
								// file is treated as finished.
								bool[] doneFlags = new bool[1] { isOpen };
								FireTransfer(1, item.GetPath(), item.GetName(), item.GetOffset(), bytesDone, buffer, doneFlags);
								canWrite = doneFlags[0];
							}
							else if (SshSession2.ReadMessageType(response) == 101)
							{
								// A status reply ends the file.
								canWrite = true;
							}
						}
						catch (SshException captured)
						{
							error = captured;
						}
						catch (IOException ioFailure)
						{
							string ioMessage = "Cannot write LocalFile: " + SshException.Describe(ioFailure);
							error = new SshException(304, ioMessage);
						}
						if (canWrite || error != null)
						{
							hasChanges = true;
							await item.CloseAsync();
							// Code 201 skips sending the close for the handle.
							if (error == null || error.GetCode() != 201)
							{
								try
								{
									await SendBytesAsync(item.GetData());
								}
								catch (SshException wrappedError)
								{
									// A close failure only replaces the error when there was none,
									// so the first cause is kept.
									if (error == null)
									{
										error = wrappedError;
									}
									else
									{
										FireError(wrappedError.GetCode(), "Failed to close remote file: " + wrappedError.GetMessage(), item.GetPath(), item.GetName());
									}
								}
							}
						}
						if (error != null)
						{
							// With a single active transfer the error aborts the call; otherwise
							// it is reported and the other entries go on.
							if (hasMore)
							{
								throw error;
							}
							FireError(error.GetCode(), error.GetMessage(), item.GetPath(), item.GetName());
						}
						else if (canWrite)
						{
							FireEndTransfer(1, item.GetPath(), item.GetName());
							if (IsDisposed)
							{
								SetLocalFileTimes(item.GetPath(), item.GetModifiedTime(), item.GetAccessTime(), item.GetCreationTime());
							}
						}
					}
					int attempt = 0;
					// The index only advances when nothing is removed, so the entry shifted into a
					// freed slot is still checked.
					while (hasChanges && attempt < entries.Count)
					{
						TransferRequest nextItem = (TransferRequest)entries[attempt];
						if (nextItem.IsIdle())
						{
							entries.RemoveAt(attempt);
						}
						else
						{
							attempt++;
						}
					}
					if (!flag)
					{
						await ReadPacketAsync(0);
						await LoadQueueAsync(entries);
					}
					if (entries.Count <= 0)
					{
						break;
					}
					hasMore = hasMore && entries.Count <= 1;
				}
			}
			finally
			{
				// Whatever entries remain, including after an exception, are written back to the
				// queue.
				await WriteQueueAsync(entries);
			}
		}
	}
}
