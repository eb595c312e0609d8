/*
 * Drives one remote file upload as a resumable state machine, with `context.Retries` holding the
 * current step; each call runs one step and returns. Step 1 sends an open request, step 2 reads
 * its reply into `SessionId`, step 3 queues write requests and step 4 consumes one write reply per
 * call. The context's request-id queue and packet queue are both consumed head-first together, and
 * a finished upload ends in state 99.
 */
using System;
using System.IO;
using System.Threading.Tasks;

namespace SshClient {
	internal sealed partial class SftpSession2 : ScpCommandBase {
		/// <summary>
		/// Returns false when a step finds nothing to consume yet, leaving the state unchanged so a
		/// later call repeats it; the default branch does no work and returns true.
		/// </summary>
		private async Task<bool> TransferAsync(SftpSessionState context) {
			bool isRunning = true;
			switch (context.Retries) {
			case 0:
				// Without a handle the file is opened first; with one, control goes straight to
				// writing.
				if (context.SessionId == null) {
					context.Retries = 1;
					goto case 1;
				}
				context.Retries = 3;
				goto case 3;
			case 1:
			{
				SftpPacket command = SftpPacketFactory.CreateOpenRequest(context.HostName, context.UserName, context.SentCount, context.BytesReceived, protocolVersionNumber, priority, preserveTimes, isCompressed, "\\", ((ProtocolBase)GetDefaults()).GetCharset());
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
				// Keeps at most five writes outstanding. Example: `Timeout` 10000, `ChannelWindow`
				// 9000, `chunkSize` 4096 gives a final chunk of 1000.
				while (context.RequestIdCount() < 5 && context.ChannelWindow < context.Timeout) {
					int chunk = ((context.Timeout - (int)context.ChannelWindow > chunkSize) ? chunkSize : (context.Timeout - (int)context.ChannelWindow));
					SftpPacket writeCommand = SftpPacketFactory.CreateWriteRequest(context.SessionId, context.BytesReceived, context.InitialVector, (int)context.ChannelWindow, chunk, priority, commandBytes, receiveBuffer);
					int written = await (ReadBytesAsync(writeCommand));
					context.BytesReceived += chunk;
					context.ChannelWindow += chunk;
					context.EnqueueRequestId(written);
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
				// If the head request id is below the packet's value at index 1, nothing is
				// consumed this call.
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
					// These fields hold values only while `FireTransfer` runs.
					lastActivityTicks = context.BytesSent;
					sessionLabel = context.HostName;
					serverEndpoint.FireTransfer(context.GroupName, 0, context.LocalPath, context.UserName, context.HostName, context.ChannelWindow, position, context.InitialVector, buffer);
				}
				finally {
					lastActivityTicks = 0L;
					sessionLabel = "";
				}
				// Once every outstanding write is answered, the upload finishes when
				// `ChannelWindow` equals `Timeout`; otherwise step 3 queues more writes.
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
