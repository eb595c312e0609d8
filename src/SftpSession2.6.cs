using System;
using System.IO;
using System.Threading.Tasks;

namespace SshClient {
	internal sealed partial class SftpSession2 : ScpCommandBase {
		private async Task ReadDirectoryAsync(SftpPacket packet) {
			int handle = packet.ReadInt();
			string name = packet.ReadString("UTF-8");
			int[] resultBuffer = new int[1];
			if (listenerInfo != null) {
				listenerInfo.OnRemove(name, resultBuffer);
			}
			await (ProcessRangeAsync(handle, resultBuffer[0]));
		}

		private async Task PathRequestAsync(SftpPacket packet) {
			int handle = packet.ReadInt();
			string path = packet.ReadString("UTF-8");
			string name = packet.ReadString("UTF-8");
			int flags = 0;
			// The flags word is read only when pendingSize is above 3; for lower values it stays
			// 0.
			if (pendingSize > 3) {
				flags = packet.ReadInt();
			}
			int[] resultBuffer = new int[1];
			if (listenerInfo != null) {
				listenerInfo.OnRename(path, name, flags, resultBuffer);
			}
			await (ProcessRangeAsync(handle, resultBuffer[0]));
		}

		private async Task NameRequestAsync(SftpPacket packet) {
			int handle = packet.ReadInt();
			string name = packet.ReadString("UTF-8");
			int[] resultBuffer = new int[1];
			if (listenerInfo != null) {
				listenerInfo.OnRemoveDirectory(name, resultBuffer);
			}
			await (ProcessRangeAsync(handle, resultBuffer[0]));
		}

		private async Task SegmentRequestAsync(SftpPacket packet) {
			int handle = packet.ReadInt();
			string name = packet.ReadString("UTF-8");
			RemoteFileInfo segment = new RemoteFileInfo(packet, pendingSize);
			int[] resultBuffer = new int[1];
			if (listenerInfo != null) {
				listenerInfo.OnMakeDirectory(name, segment, resultBuffer);
			}
			await (ProcessRangeAsync(handle, resultBuffer[0]));
		}

		private async Task FlagRequestAsync(SftpPacket packet) {
			int handle = packet.ReadInt();
			string name = packet.ReadString("UTF-8");
			// The byte is peeked so the attribute parse below still sees it.
			bool isFlagged = PeekByte(packet) == 10;
			RemoteFileInfo segment = new RemoteFileInfo(packet, pendingSize);
			int[] resultBuffer = new int[1];
			if (listenerInfo != null) {
				listenerInfo.OnSetAttributes(name, isFlagged, segment, resultBuffer);
			}
			await (ProcessRangeAsync(handle, resultBuffer[0]));
		}

		private async Task CommandRequestAsync(SftpPacket packet) {
			int handle = packet.ReadInt();
			string name = packet.ReadString("UTF-8");
			int offset = 0;
			// The offset word is read only when pendingSize is above 4.
			if (pendingSize > 4) {
				offset = packet.ReadInt();
			}
			int length = packet.ReadInt();
			RemoteFileInfo segment = new RemoteFileInfo(packet, pendingSize);
			int[] resultBuffer = new int[1];
			string[] names = new string[1] { "" };
			if (listenerInfo != null) {
				listenerInfo.OnOpen(name, offset, length, segment, names, resultBuffer);
			}
			// When the listener reports a nonzero result, a status reply goes out in place of the
			// handle reply.
			if (resultBuffer[0] != 0) {
				await (ProcessRangeAsync(handle, resultBuffer[0]));
				return;
			}
			SftpPacket command = SftpPacketFactory.Create((byte)102);
			command.WriteIntAt(5, handle);
			command.WriteString(names[0]);
			await (ReadBytesAsync(command));
		}

		private async Task ReadChunkAsync(SftpPacket packet) {
			int handle = packet.ReadInt();
			string path = packet.ReadHandle();
			long offset = packet.ReadLong();
			int length = packet.ReadInt();
			// A negative length becomes 0, and a positive length is capped at chunkSize when
			// chunkSize is set, so the buffer stays bounded.
			if (length < 0) {
				length = 0;
			}
			else if (chunkSize > 0 && length > chunkSize) {
				length = chunkSize;
			}
			int[] resultBuffer = new int[1];
			byte[] bytes = new byte[length];
			// With no listener, count is 0 and an empty data reply is sent.
			int count = ((listenerInfo != null) ? listenerInfo.OnRead(path, offset, length, bytes, resultBuffer) : 0);
			if (resultBuffer[0] != 0) {
				await (ProcessRangeAsync(handle, resultBuffer[0]));
				return;
			}
			SftpPacket command = SftpPacketFactory.Create((byte)103);
			command.WriteIntAt(5, handle);
			command.WriteBytes(bytes, 0, count);
			await (ReadBytesAsync(command));
		}

		private async Task WriteRequestAsync(SftpPacket packet) {
			int handle = packet.ReadInt();
			string path = packet.ReadHandle();
			long offset = packet.ReadLong();
			byte[] bytes = packet.ReadBytes();
			int[] resultBuffer = new int[1];
			if (listenerInfo != null) {
				await (listenerInfo.OnWriteAsync(path, bytes, offset, resultBuffer));
			}
			await (ProcessRangeAsync(handle, resultBuffer[0]));
		}

		/// <summary>
		/// Upload state machine; Retries holds the step and the return value tells the caller
		/// whether to call again. Step 0 opens the file when there is no SessionId, otherwise it
		/// goes straight to writing. 99 marks a finished upload, which falls to default and does
		/// nothing more.
		/// </summary>
		private async Task<bool> TransferAsync(SftpSessionState context) {
			bool isRunning = true;
			switch (context.Retries) {
			case 0:
				if (context.SessionId == null) {
					context.Retries = 1;
					goto case 1;
				}
				context.Retries = 3;
				goto case 3;
			case 1:
			{
				SftpPacket command = SftpPacketFactory.CreateOpenRequest(context.HostName, context.UserName, context.SentCount, context.BytesReceived, protocolVersionNumber, priority, 2, isCompressed, "\\", ((ProtocolBase)GetDefaults()).GetCharset());
				int count = await (ReadBytesAsync(command));
				context.EnqueueRequestId(count);
				context.Retries = 2;
				break;
			}
			case 2:
			{
				if (context.PacketCount() == 0) {
					isRunning = false;
					break;
				}
				int offset = context.PeekRequestId();
				bool isOpened = true;
				SftpPacket packet = context.PeekPacket();
				try {
					await (WriteChunkAsync(packet, 102, 0, offset, "Open remote file"));
				}
				catch (SshException failure) {
					isOpened = false;
					context.ExchangeCount++;
					await (ResetTransferAsync(context.HostName, context.UserName));
					if (context.ExchangeCount > 5) {
						throw failure;
					}
				}
				if (isOpened) {
					context.ExchangeCount = 0;
					context.SessionId = packet.ReadBytes();
				}
				// The request id and packet are dequeued together whether or not the open worked,
				// so the two queues stay paired.
				context.RemoveRequestId();
				context.RemovePacket();
				context.Retries = ((!isOpened) ? 1 : 3);
				if (isOpened) {
					CacheHandle(context.HostName + context.UserName, false, context.SessionId);
				}
				break;
			}
			case 3:
			{
				// At most five writes are in flight, and none is queued past Timeout, which serves
				// as the end offset of the upload.
				while (context.RequestIdCount() < 5 && context.ChannelWindow < context.Timeout) {
					try {
						// Each write covers min(chunkSize, Timeout - ChannelWindow); with Timeout
						// 10000, ChannelWindow 9000 and chunkSize 4096 the last chunk is 1000
						// bytes.
						int chunk = ((context.Timeout - (int)context.ChannelWindow > chunkSize) ? chunkSize : (context.Timeout - (int)context.ChannelWindow));
						SftpPacket writeCommand = SftpPacketFactory.CreateWriteRequest(context.SessionId, context.BytesReceived, context.InitialVector, (int)context.ChannelWindow, chunk, priority, commandBytes, receiveBuffer);
						int written = await (ReadBytesAsync(writeCommand));
						context.BytesReceived += chunk;
						context.ChannelWindow += chunk;
						context.EnqueueRequestId(written);
					}
					catch (IOException) {
					}
				}
				context.Retries = 4;
				break;
			}
			case 4:
			{
				if (context.PacketCount() == 0) {
					isRunning = false;
					break;
				}
				int remaining = context.PeekRequestId();
				// Stop for now when the oldest queued reply is still incomplete; its expected
				// length sits at offset 1 of the packet, and the call resumes here later.
				if (remaining < context.PeekPacket().ReadIntAt(1)) {
					isRunning = false;
					break;
				}
				SftpPacket source = context.PeekPacket();
				await (WriteChunkAsync(source, 101, 0, remaining, "Write remote file"));
				context.RemoveRequestId();
				context.RemovePacket();
				int position = -1;
				bool[] buffer = new bool[1];
				try {
					lastActivityTicks = context.BytesSent;
					sessionLabel = context.HostName;
					serverEndpoint.OnTransferProgress(context.GroupName, 0, context.LocalPath, context.UserName, context.HostName, context.ChannelWindow, position, context.InitialVector, buffer);
				}
				finally {
					lastActivityTicks = 0L;
					sessionLabel = "";
				}
				// Once every queued write is acknowledged, the upload ends when ChannelWindow has
				// reached Timeout, otherwise more chunks are sent.
				if (context.RequestIdCount() == 0) {
					if (context.ChannelWindow == context.Timeout) {
						context.Retries = 99;
						RemoveOperation(context);
					}
					else {
						context.Retries = 3;
					}
				}
				break;
			}
			default:
				break;
			}
			return isRunning;
		}
	}
}
