namespace SshClient {
using System;

using System.Threading.Tasks;



internal sealed partial class SftpSession2:ScpCommandBase {

  private void HandleExtendedReply(SftpPacket packet) {
  }

  private string EnsureTrailingSlash(string path) {
    return (ArrayHelper.jQ(path) || path.EndsWith("/", System.StringComparison.Ordinal)) ? path : path + "/";
  }

  private SftpPacket SetRemoteFileTimes(SftpSessionState state) {
    SftpPacket packet = null;
    try {
      RemoteFileInfo attributes;
      FileInfoHelper localFile;
      if (4 <= this.protocolVersionNumber) {
        packet = SftpPacketFactory.x((byte)10);
        packet.rU(state.SessionId);
      }
      else {
        string remotePath = SftpPacketFactory.J(this.isCompressed, this.delimiter, state.UserName);
        packet = SftpPacketFactory.x((byte)9);
        packet.E(remotePath, this.LI().r());
      }
      attributes = new RemoteFileInfo();
      localFile = new FileInfoHelper(state.LocalPath);
      attributes.n(56);
      attributes.gg(localFile.o());
      attributes.g(localFile.a());
      attributes.i(localFile.b());
      attributes.E(packet, this.protocolVersionNumber);
    }
    catch (System.Exception ex) {
      string message = SshException.E(ex);
      this.serverEndpoint.R(1100, "Failed to set remote file times. (" + message + ")");
    }
    return packet;
  }

  private void SetLocalFileTimes(string path, Int64 modified, Int64 accessed, Int64 created) {
    FileInfoHelper file = new FileInfoHelper(path);
    if ((0 < modified)) {
      try {
        file.x(modified);
      }
      catch (System.Exception) {
        this.serverEndpoint.R(1100, "Failed to set last modified time. (file: " + path + ")");
      }
    }
    if ((0 < accessed)) {
      try {
        file.q(accessed);
      }
      catch (System.Exception) {
        this.serverEndpoint.R(1100, "Failed to set last accessed time. (file: " + path + ")");
      }
    }
    if ((0 < created)) {
      try {
        file.E(created);
      }
      catch (System.Exception) {
        this.serverEndpoint.R(1100, "Failed to set creation time. (file: " + path + ")");
      }
    }
  }

  public SftpSessionState CreateRequest(Int32 sentCount) {
    SftpSessionState v = new SftpSessionState();
    v.SentCount = sentCount;
    CopyStateTo(v);
    InsertOperation(v);
    return v;
  }

  public void CopyStateTo(SftpSessionState l) {
    l.Disposed = this.keepAlive;
    l.IsReady = this.allowRedirect;
    l.Verbose = this.preserveTimes;
    l.EncryptionEnabled = this.overwrite;
    l.CompressionEnabled = this.isCompressed;
    l.KeepAlive = this.autoReconnect;
    l.MaxAttempts = this.fileAccessMode;
    l.ChannelId = this.chunkSize;
    l.BlockSize = this.maxRetries;
    l.Offset = this.maxPacketSize;
    l.Length = this.priority;
    l.FileOffset = this.fileOffset;
    l.CurrentPath = this.domainName;
    l.RemotePath = this.groupName;
    l.LocalPath = this.password;
    l.FileSize = this.fileSize;
    l.Priority = this.bufferSize;
    l.HostName = this.delimiter;
    l.UserName = this.localPath;
    l.Transport = this.preHandler;
    l.ControlTransport = this.destinationInfo;
    l.ReadBuffer = this.commandBytes;
    l.WriteBuffer = this.receiveBuffer;
    l.Retries = 0;
    l.GroupName = this.serverEndpoint.lp();
  }

  private System.Threading.Tasks.Task ForwardRequestAsync(RemoteOperation operation) => base.ExecuteRequestAsync(operation);

  internal async System.Threading.Tasks.Task ProcessInputAsync(string path)
  {
    if (this.responseCache.Count == 0) {
      return;
    }
    bool flag = true;
    byte[] handle = this.c(path, flag);
    if (handle == null) {
      flag = false;
      handle = this.c(path, flag);
    }
    if (handle == null) {
      return;
    }
    this.responseCache.Remove(path + flag.ToString());
    await this.WriteBytesAsync(handle);
  }

  internal async System.Threading.Tasks.Task ProcessPathAsync(string directory, string path)
  {
    string fullPath = path;
    if (!fullPath.StartsWith(SftpPacketFactory.r(this.isCompressed, "\\"), System.StringComparison.Ordinal)) {
      fullPath = SftpPacketFactory.J(this.isCompressed, directory, path);
    }
    await this.ProcessInputAsync(fullPath);
  }

  internal async System.Threading.Tasks.Task FlushSweptCacheAsync()
  {
    ByteQueue expired = this.SweepCache();
    for (int index = 0; expired != null && index < expired.Count; index++) {
      await this.WriteBytesAsync((byte[])expired[index]);
    }
  }

  internal async System.Threading.Tasks.Task WriteBytesAsync(byte[] data)
  {
    SftpSessionState request = new SftpSessionState();
    request.SentCount = 19;
    SftpPacket packet = SftpPacketFactory.x((byte)4);
    packet.rU(data);
    int requestId = await this.ReadBytesAsync(packet);
    request.EnqueueRequestId(requestId);
    request.Retries = 2;
    this.InsertOperation(request);
  }

  internal async System.Threading.Tasks.Task ProcessReceivedDataAsync(SftpPacket data)
  {
    int remaining = data.pS();
    int count = 0;
    while (remaining > 0) {
      if (this.bufferIndex == 0) {
        count = System.Math.Min(remaining, 4 - this.headerIndex);
        data.b(this.headerBuffer, this.headerIndex, count);
        this.headerIndex = this.headerIndex + count;
        remaining -= count;
        if (this.headerIndex >= 4) {
          this.headerLength = ArrayHelper.WG(this.headerBuffer, 0);
          if (this.headerLength > this.receiveBuffer2.Length) {
            this.receiveBuffer2 = new byte[this.headerLength];
          }
          this.receiveLength = 0;
          this.bufferIndex = 1;
        }
      }
      else {
        count = System.Math.Min(remaining, this.headerLength - this.receiveLength);
        data.b(this.receiveBuffer2, this.receiveLength, count);
        this.receiveLength = this.receiveLength + count;
        remaining -= count;
        if (this.receiveLength == this.headerLength) {
          SftpPacket packet = new SftpPacket(this.receiveBuffer2, 0, this.headerLength);
          packet.E();
          this.EnqueuePacket(packet);
          if (!this.isClientSide) {
            await this.ReadLoopAsync();
          }
          this.headerIndex = 0;
          this.bufferIndex = 0;
        }
      }
    }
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
            this.OnPacketReceived(packet);
            break;
          case 11:
            await this.DispatchPacketAsync(packet);
            break;
          case 12:
            this.OnPacketSent(packet);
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
}
} // /namespace SshClient
