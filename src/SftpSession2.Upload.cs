using System;
using System.IO;
using System.Threading.Tasks;

namespace SshClient {
internal sealed partial class SftpSession2 : ScpCommandBase {
	public async Task UploadFileAsync(SftpSessionState request)
	{
		try {
			if (request.LastException != null) throw request.LastException;
			bool proceed = true;
			while (proceed) {
				proceed = false;
				switch (request.Retries) {
				case 0: {
					long[] totalSize = new long[1];
					IDataStream source = null;
					try {
						if (request.ControlTransport == null) {
							source = TransferRequest.OpenUploadSource(request.LocalPath, totalSize, request.FileSize);
						}
					} catch (SshException ex) {
						if (source != null) {
							try {
								source.Bz();
							} catch (IOException) {
							}
						}
						throw ex;
					}
					request.BytesReceived = request.FileSize;
					if (request.SentCount == 4) request.Retries = 3; else if (request.SentCount == 5) request.Retries = 1;
					try {
						if (request.ControlTransport != null) {
							try {
								if (request.FileSize > 0L) request.ControlTransport.lB(request.FileSize);
							} catch (IOException) {
								string skipError = "Failed to skip '" + request.FileSize.ToString() + "' bytes for upload stream.";
								serverEndpoint.R(305, skipError);
								throw new SshException(305, skipError);
							}
							request.CloseOnDispose = serverEndpoint.MG();
							try {
								request.SequenceNumber = request.ControlTransport.lR() + (request.SentCount == 4 ? request.FileSize : 0L);
							} catch (Exception) {
							}
						} else {
							request.ControlTransport = source;
							request.CloseOnDispose = true;
							request.SequenceNumber = totalSize[0] - (request.SentCount == 4 ? 0L : request.FileSize);
						}
						if (request.SentCount == 4) request.ChannelWindow = request.FileSize;
					} catch (SshException ex) {
						try {
							await request.CloseStreamsAsync();
						} catch (SshException) {
						}
						throw ex;
					}
					string[] target = new string[] { "" };
					serverEndpoint.FireTransfer(request.GroupName, 0, request.LocalPath, request.UserName, request.HostName, target);
					break;
				}
				case 1: {
					string path = request.UserName;
					if (!path.StartsWith(SftpPacketFactory.r(request.CompressionEnabled, "\\"), StringComparison.Ordinal)) {
						path = SftpPacketFactory.J(request.CompressionEnabled, request.HostName, request.UserName);
					}
					SftpPacket packet = SftpPacketFactory.x(17);
					packet.E(path, ((ProtocolBase)LI()).r());
					if (!(protocolVersionNumber < 4)) {
						packet.rp(65535);
					}
					int requestId = await ReadBytesAsync(packet);
					request.EnqueueRequestId(requestId);
					request.Retries = 2;
					proceed = true;
					break;
				}
				case 2: {
					if (request.PacketCount() == 0) {
						await ((IConnectionFlush)LI()).J();
						break;
					}
					int requestId = request.PeekRequestId();
					SftpPacket response = request.PeekPacket();
					try {
						await WriteChunkAsync(response, 105, 0, requestId, "Get file properties");
						request.SessionInfo = new RemoteFileInfo(response, protocolVersionNumber);
					} catch (SshException) {
					}
					request.RemoveRequestId();
					request.RemovePacket();
					request.Retries = 3;
					proceed = true;
					break;
				}
				case 3: {
					SftpPacket packet = SftpPacketFactory.N(request.HostName, request.UserName, request.SentCount, request.FileSize, protocolVersionNumber, request.Length, request.Verbose, request.CompressionEnabled, "\\", ((ProtocolBase)LI()).r());
					int requestId = await ReadBytesAsync(packet);
					request.EnqueueRequestId(requestId);
					request.Retries = 4;
					proceed = true;
					break;
				}
				case 4: {
					if (request.PacketCount() == 0) {
						await ((IConnectionFlush)LI()).J();
						break;
					}
					int requestId = request.PeekRequestId();
					SftpPacket response = request.PeekPacket();
					await WriteChunkAsync(response, 102, 0, requestId, "Open remote file");
					request.SessionId = response.pH();
					if (request.SentCount == 5 && request.SessionInfo != null) {
						request.BytesReceived = request.SessionInfo.u;
					}
					fileSize = 0L;
					request.RemoveRequestId();
					request.RemovePacket();
					request.Retries = 5;
					proceed = true;
					break;
				}
				case 5: {
					bool exhausted = false;
					while (!exhausted && request.RequestIdCount() < request.BlockSize) {
						if (request.Disposed && request.Options == null) {
							request.Options = new FileTimeConverter().d(request.Offset);
						}
						request.InitialVector = new byte[request.ChannelId];
						int read = await request.ControlTransport.W(request.InitialVector, 0, request.InitialVector.Length);
						if (!(read > 0)) {
							if (request.Disposed && request.Options.W(FileTimeConverter.L()) > 0) {
								continue;
							}
							request.Retries = request.RequestIdCount() == 0 ? 7 : 6;
							exhausted = true;
						} else {
							SftpPacket packet = SftpPacketFactory.N(request.SessionId, request.BytesReceived, request.InitialVector, 0, read, request.Length, request.ReadBuffer, request.WriteBuffer);
							int requestId = await ReadBytesAsync(packet);
							request.EnqueueRequestId(requestId);
							request.BytesReceived += read;
							request.ChannelWindow += read;
						}
					}
					if (!exhausted) {
						request.Retries = 6;
					}
					proceed = true;
					break;
				}
				case 6: {
					if (!request.HasReplyForOldestRequest()) {
						await ((IConnectionFlush)LI()).J();
						break;
					}
					int requestId = request.PeekRequestId();
					SftpPacket response = request.PeekPacket();
					await WriteChunkAsync(response, 101, 0, requestId, "Write remote file");
					request.RemoveRequestId();
					request.RemovePacket();
					int percent = !(request.SequenceNumber == 0L || request.Disposed) ? (int)((double)request.ChannelWindow / request.SequenceNumber * 100d) : -1;
					bool[] cancel = new bool[1];
					serverEndpoint.FireTransfer(request.GroupName, 0, request.LocalPath, request.UserName, request.HostName, request.ChannelWindow, percent, request.InitialVector, cancel);
					if (request.Disposed) {
						request.Options = new FileTimeConverter().d(request.Offset);
					}
					if (request.RequestIdCount() == 0) {
						if (cancel[0] || request.ChannelWindow == request.SequenceNumber && !request.Disposed) {
							request.Retries = 7;
						} else {
							request.Retries = 5;
						}
						proceed = true;
					}
					break;
				}
				case 7: {
					SftpPacket packet = SftpPacketFactory.x(4);
					packet.rU(request.SessionId);
					int requestId = await ReadBytesAsync(packet);
					request.EnqueueRequestId(requestId);
					request.Retries = 8;
					proceed = true;
					break;
				}
				case 8: {
					if (request.PacketCount() == 0) {
						await ((IConnectionFlush)LI()).J();
						break;
					}
					int requestId = request.PeekRequestId();
					SftpPacket response = request.PeekPacket();
					await WriteChunkAsync(response, 101, 0, requestId, "Close file handle");
					request.RemoveRequestId();
					request.RemovePacket();
					if (PeekByte(response) == 101) {
						request.Retries = request.EncryptionEnabled ? 9 : 11;
						proceed = true;
					}
					break;
				}
				case 9: {
					SftpPacket packet = SetRemoteFileTimes(request);
					int requestId = await ReadBytesAsync(packet);
					request.EnqueueRequestId(requestId);
					request.Retries = 10;
					proceed = true;
					break;
				}
				case 10: {
					if (request.PacketCount() == 0) {
						await ((IConnectionFlush)LI()).J();
						break;
					}
					int requestId = request.PeekRequestId();
					SftpPacket response = request.PeekPacket();
					await WriteChunkAsync(response, 101, 0, requestId, "Set file properties");
					request.RemoveRequestId();
					request.RemovePacket();
					request.Retries = 11;
					proceed = true;
					break;
				}
				}
			}
		} catch (Exception ex) {
			request.LastException = ex is SshException ? (SshException)ex : new SshException(ex);
			serverEndpoint.ReportError(request.GroupName, request.LastException.d(), request.LastException.a(), request.LocalPath, request.UserName);
			request.Retries = 11;
		}
		if (request.Retries == 11) {
			await request.CloseStreamsAsync();
			serverEndpoint.FireEndTransfer(request.GroupName, 0, request.LocalPath, request.UserName, request.HostName);
			if (!ArrayHelper.jQ(request.GroupName)) {
				int errorCode = request.LastException == null ? 0 : request.LastException.d();
				string errorText = request.LastException == null ? "" : request.LastException.a();
				if (request.SentCount == 5) serverEndpoint.l(request.GroupName, errorCode, errorText, request.LocalPath, request.UserName, request.HostName);
				if (request.SentCount == 4) serverEndpoint.B(request.GroupName, errorCode, errorText, request.LocalPath, request.UserName, request.HostName);
			}
			request.Retries = 99;
			RemoveOperation(request);
		}
	}
}
}
