namespace SshClient {
using System;
using System.IO;
using System.Threading.Tasks;

// The server half of SftpSession2: the request loop and handlers of an SFTP server channel
// (SftpSession).
internal sealed partial class SftpSession2:ScpCommandBase {
  private bool isClosed = false;
  // The language tag of the status replies.
  private string hostName = "";
  // The negotiated version (protocolVersionNumber), under the name the handlers use.
  private int pendingSize { get { return protocolVersionNumber; } set { protocolVersionNumber = value; } }

  // The handler of each request type, under the names the request loop calls.
  private Task HandlePacketAsync(SftpPacket packet) { return HandleInitAsync(packet); }          // INIT
  private Task DispatchPacketAsync(SftpPacket packet) { return HandleOpenDirAsync(packet); }     // OPENDIR
  private Task ValidatePacketAsync(SftpPacket packet) { return HandleCloseAsync(packet); }       // CLOSE
  private Task ParsePacketAsync(SftpPacket packet) { return HandleStatAsync(packet); }          // LSTAT, FSTAT, STAT
  private Task ApplyPacketAsync(SftpPacket packet) { return ReadDirectoryAsync(packet); }       // REMOVE
  private Task ProcessHeaderAsync(SftpPacket packet) { return PathRequestAsync(packet); }       // RENAME
  private Task ProcessBodyAsync(SftpPacket packet) { return NameRequestAsync(packet); }         // RMDIR
  private Task FinishPacketAsync(SftpPacket packet) { return SegmentRequestAsync(packet); }     // MKDIR
  private Task RoutePacketAsync(SftpPacket packet) { return FlagRequestAsync(packet); }         // SETSTAT, FSETSTAT
  private Task AcknowledgePacketAsync(SftpPacket packet) { return CommandRequestAsync(packet); } // OPEN
  private Task WritePacketAsync(SftpPacket packet) { return ReadChunkAsync(packet); }           // READ
  private Task SendPacketAsync(SftpPacket packet) { return WriteRequestAsync(packet); }         // WRITE

  // The settings a server session (SftpSession) gives its channel, under the names
  // TransferSession uses for them.
  public void ResizeBuffers(int maxFileData) { SetMaxFileData(maxFileData); }
  public void SetRetryCount(int protocolVersion) { SetProtocolVersion(protocolVersion); }
  public void SetResponseBytes(byte[] serverEol) { receiveBuffer = serverEol; }

  // Called from ProcessReceivedDataAsync for each packet on the server side.
  private async Task OnServerPacketAsync() {
          if (!this.isClientSide) {
            await this.ReadLoopAsync();
          }
  }

  private void HandleExtendedReply(SftpPacket packet) {
  }

  internal async System.Threading.Tasks.Task ReadLoopAsync()
  {
    if (this.isClosed) {
      return;
    }
    this.isClosed = true;
    try {
      while (this.PacketCount() > 0) {
        SftpPacket packet = this.PeekPacket();
        this.RemoveFirstPacket();
        if (this.listenerInfo != null) this.listenerInfo.RB(packet, false);
        byte packetType = this.PeekByte(packet);
        switch (packetType) {
          case 1:
            await this.HandlePacketAsync(packet);
            break;
          case 16:
            await this.HandleRealPathAsync(packet);
            break;
          case 11:
            await this.DispatchPacketAsync(packet);
            break;
          case 12:
            await this.HandleReadDirAsync(packet);
            break;
          case 4:
            await this.ValidatePacketAsync(packet);
            break;
          case 7:
          case 8:
          case 17:
            await this.ParsePacketAsync(packet);
            break;
          case 13:
            await this.ApplyPacketAsync(packet);
            break;
          case 18:
            await this.ProcessHeaderAsync(packet);
            break;
          case 15:
            await this.ProcessBodyAsync(packet);
            break;
          case 14:
            await this.FinishPacketAsync(packet);
            break;
          case 9:
          case 10:
            await this.RoutePacketAsync(packet);
            break;
          case 3:
            await this.AcknowledgePacketAsync(packet);
            break;
          case 5:
            await this.WritePacketAsync(packet);
            break;
          case 6:
            await this.SendPacketAsync(packet);
            break;
          case 200:
            this.HandleExtendedReply(packet);
            break;
          default:
            SshSession2 session = this.LI();
            session.LogInfo("Received unsupported SFTP packet type: " + this.PeekByte(packet).ToString() + ".");
            await this.ProcessRangeAsync(packet.pS(), 8);
            break;
        }
      }
    }
    finally {
      this.isClosed = false;
    }
  }

	public async Task ProcessRangeAsync(int requestId, int statusCode)
	{
		string message = SftpPacketFactory.V(statusCode);
		SftpPacket packet = SftpPacketFactory.x(101);
		packet.c(5, requestId);
		packet.rp(statusCode);
		packet.E(message, "UTF-8");
		packet.rA(hostName);
		await ReadBytesAsync(packet);
	}

	public async Task HandleInitAsync(SftpPacket packet)
	{
		int version = packet.pS();
		if (!(version > 0)) {
			version = 1;
		}
		pendingSize = Math.Min(version, fileAccessMode);
		LI().LogInfo("Negotiated SFTP protocol draft version: " + pendingSize.ToString());
		packet = SftpPacketFactory.x(2);
		packet.rp(pendingSize);
		if (pendingSize > 3) {
			packet.rA("newline");
			packet.rA(ArrayHelper.jI(receiveBuffer));
		}
		await ReadBytesAsync(packet);
	}

	public async Task HandleOpenDirAsync(SftpPacket packet)
	{
		int requestId = packet.pS();
		string path = packet.rK("UTF-8");
		string[] handle = new string[] { "" };
		int[] status = new int[1];
		if (listenerInfo != null) listenerInfo.RG(path, handle, status);
		if (status[0] == 0) {
			SftpPacket reply = SftpPacketFactory.x(102);
			reply.c(5, requestId);
			reply.rA(handle[0]);
			await ReadBytesAsync(reply);
		} else {
			await ProcessRangeAsync(requestId, status[0]);
		}
	}

	public async Task HandleCloseAsync(SftpPacket packet)
	{
		int requestId = packet.pS();
		string handle = packet.pr();
		int[] status = new int[1];
		if (listenerInfo != null) listenerInfo.RD(handle, status);
		await ProcessRangeAsync(requestId, status[0]);
	}

	public async Task HandleStatAsync(SftpPacket packet)
	{
		int requestId = packet.pS();
		string path = packet.rK("UTF-8");
		int flags = 65535;
		if (pendingSize > 3) {
			flags = packet.pS();
		}
		bool isHandle = PeekByte(packet) == 8;
		int[] status = new int[1];
		RemoteFileInfo attributes = new RemoteFileInfo();
		if (listenerInfo != null) listenerInfo.RM(path, isHandle, flags, attributes, status);
		if (status[0] == 0) {
			SftpPacket reply = SftpPacketFactory.x(105);
			reply.c(5, requestId);
			attributes.E(reply, pendingSize);
			await ReadBytesAsync(reply);
		} else {
			await ProcessRangeAsync(requestId, status[0]);
		}
	}

	// REALPATH: the path as the server session resolves it, in a NAME reply of one entry (version
	// 3 entries carry a long name too; here the name itself).
	public async Task HandleRealPathAsync(SftpPacket packet)
	{
		int requestId = packet.pS();
		string path = packet.rK("UTF-8");
		string[] resolved = new string[] { "" };
		int[] status = new int[1];
		if (listenerInfo != null) listenerInfo.ResolveRealPath(path, 1, new string[0], resolved, status);
		if (status[0] != 0) {
			await ProcessRangeAsync(requestId, status[0]);
			return;
		}
		SftpPacket reply = SftpPacketFactory.x(104);
		reply.c(5, requestId);
		reply.rp(1);
		reply.rA(resolved[0]);
		if (pendingSize <= 3) reply.rA(resolved[0]);
		new RemoteFileInfo().E(reply, pendingSize);
		await ReadBytesAsync(reply);
	}

	// READDIR: the entries the server session still has for the handle, in one NAME reply; when
	// none is left, the status it gave (1, end of file).
	public async Task HandleReadDirAsync(SftpPacket packet)
	{
		int requestId = packet.pS();
		string handle = packet.pr();
		SftpPacket reply = SftpPacketFactory.x(104);
		reply.c(5, requestId);
		reply.rp(0);
		int count = 0;
		int[] status = new int[] { 1 };
		while (listenerInfo != null && count < 100) {
			string[] name = new string[] { "" };
			RemoteFileInfo attrs = new RemoteFileInfo();
			status[0] = 0;
			listenerInfo.SetHandleAttributes(handle, name, attrs, status);
			if (status[0] != 0) break;
			reply.rA(name[0]);
			if (pendingSize <= 3) reply.rA(name[0]);
			attrs.E(reply, pendingSize);
			count++;
		}
		if (count == 0) {
			await ProcessRangeAsync(requestId, status[0]);
			return;
		}
		reply.c(9, count);
		await ReadBytesAsync(reply);
	}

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
			string path = packet.pr();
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
			string path = packet.pr();
			long offset = packet.ReadLong();
			byte[] bytes = packet.ReadBytes();
			int[] resultBuffer = new int[1];
			if (listenerInfo != null) {
				await (listenerInfo.OnWriteAsync(path, bytes, offset, resultBuffer));
			}
			await (ProcessRangeAsync(handle, resultBuffer[0]));
		}
}
}
