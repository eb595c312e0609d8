using System;
using System.IO;
using System.Threading.Tasks;

namespace SshClient {
internal partial class TransferSession : IAuthSettings, ISftpSession {
  public int PendingRequests = 0;
  private int MaxRetries = 3;
  private int TransferMode = 0;
  private bool IsConnected4 = false;
  private bool IsAuthenticated4 = false;
  private bool IsBusy = false;
  private int ReadCount = 0;
  private int WriteCount = 0;
  private int ConnectionState2 = 0;
  // Set in the flow of a running action: the events it raises run in that flow, on whatever
  // thread its awaits resumed, and an Interrupt made from them must not wait for it to end.
  private static readonly System.Threading.AsyncLocal<TransferSession> actionFlow = new System.Threading.AsyncLocal<TransferSession>();
  private Channel CurrentCommand = null;
  private bool KeepAlive = true;
  private string LastReply = "";
  private string CurrentDirectory = "";
  private string LocalDirectory = "";
  private string LocalFile = "";
  private bool Blocking = true;
  private IDataStream ReadStream = null;
  private IDataStream WriteStream = null;
  private long Position = 0L;
  private long Length = 0L;
  private int BufferSize = 0;
  private byte[] HeaderBuffer = null;
  private int ReadOffset = 0;
  private int BytesBuffered = 0;
  private byte[] ReceiveBuffer = null;
  private int PacketLength = 0;
  private ByteQueue ReceiveQueue = new ByteQueue();
  private int RequestIdCounter = 0;
  private int ChunkCounter = 0;
  private byte[] EmptyPayload = Defaults.afk;
  private RemoteFileInfo CachedEntry = null;
  private string StatusMessage = "";
  private ByteQueue SendQueue = new ByteQueue();
  private bool Verbose = false;
  private bool IsClosed = false;
  private bool IsOpen = true;
  private bool IsDisposed = false;
  private int WindowSize = 8;
  private ISftpEvents Info = null;
  private byte[] RemotePathBytes = Defaults.afo;
  private byte[] LocalPathBytes = Defaults.afq;
  private bool IsResuming = false;
  private bool IsFirstRequest = true;
  private int StreamCount = 1;
  private ByteQueue SftpPacketQueue = new ByteQueue();
  private int TimeoutSeconds = 5;
  private int MaxParallel = 1;
  private int ReadTimeout = 2000;
  private string[] Extensions = new string[0];
  private string RemoteFileName = "";
  private string RemoteTarget = "";
  private string LocalTarget = "";
  private long DataOffset = 0L;
  private long DataLength = 0L;
  private SftpSession2 ProxyChannelState = null;
  private bool IsPassive = false;
  private bool IsResumable = false;
  private bool AllowOverwrite = true;
  private bool ShowProgress = true;
  private bool UsesProxy = false;
  private SshException LastError = null;
  private bool IsListening = false;
  private bool AutoAdvance = true;
  private bool IsCanceled = false;
  private bool LogEnabled = false;
  private RemoteFileInfo CurrentEntry = null;

  /// <summary>
  /// The connection is kept as Info only when it is an ISftpEvents. For any other type, Info
  /// stays null.
  /// </summary>
  public TransferSession(object connection, object owner) : base(connection, owner) {
    if (connection is ISftpEvents) {
      Info = (ISftpEvents)connection;
    }
    ResetState3();
  }

  /// <summary>
  /// Puts the session back to its starting settings, closes any open streams and rebuilds the
  /// queues and buffers. The constructor calls it, so every default must also hold for a fresh
  /// session.
  /// </summary>
  private void ResetState3() {
    PendingRequests = 0;
    MaxRetries = 3;
    TransferMode = 0;
    IsConnected4 = false;
    IsAuthenticated4 = false;
    IsBusy = false;
    ReadCount = 0;
    WriteCount = 0;
    ConnectionState2 = 0;
    CurrentCommand = null;
    KeepAlive = true;
    LastReply = "";
    CurrentDirectory = "";
    LocalDirectory = "";
    LocalFile = "";
    Blocking = true;
    Position = 0L;
    Length = 0L;
    BufferSize = 0;
    DataOffset = 0L;
    DataLength = 0L;
    HeaderBuffer = null;
    ReadOffset = 0;
    BytesBuffered = 0;
    ReceiveBuffer = null;
    PacketLength = 0;
    ReceiveQueue = new ByteQueue();
    RequestIdCounter = 0;
    ChunkCounter = 0;
    EmptyPayload = Defaults.afk;
    CachedEntry = null;
    StatusMessage = "";
    SendQueue = new ByteQueue();
    Verbose = false;
    IsClosed = false;
    IsOpen = true;
    IsDisposed = false;
    WindowSize = 8;
    RemotePathBytes = Defaults.afo;
    LocalPathBytes = Defaults.afq;
    IsResuming = false;
    IsFirstRequest = true;
    StreamCount = 1;
    SftpPacketQueue = new ByteQueue();
    TimeoutSeconds = 5;
    MaxParallel = 1;
    Extensions = new string[0];
    RemoteFileName = "";
    // A close failure must not stop the reset. The IOException is swallowed and the stream is
    // dropped either way.
    if(ReadStream != null) {
      try {
        ReadStream.Bz();
      } catch(System.IO.IOException) {
      }
      ReadStream = null;
    }
    if(WriteStream != null) {
      try {
        WriteStream.Bz();
      } catch(System.IO.IOException) {
      }
      WriteStream = null;
    }
    // Sized to hold the four leading bytes of a packet.
    HeaderBuffer = new byte[4];
    // Brings the transfer buffer back to the 32768 default, which also reallocates the receive
    // buffer.
    this.SetMaxFileData(32768);
    ((ProtocolBase)this).i("UTF-8");
  }

  /// <summary>
  /// Same rule as the constructor: a non-ISftpEvents owner leaves Info unchanged.
  /// </summary>
  public override void AttachEvents(object owner) {
    if (owner is ISftpEvents) {
      Info = (ISftpEvents)owner;
    }
    base.AttachEvents(owner);
  }

  public void SetLocalDirectory(string directory) {
    LocalDirectory = directory;
  }

  public ByteQueue GetDirList() {
    return SendQueue;
  }

  /// <summary>
  /// True only while ConnectionState2 is 0.
  /// </summary>
  public bool IsIdle() {
    return ConnectionState2 == 0;
  }

  public void SetIgnoreFileMaskCasing(bool value) {
    Blocking = value;
  }

  public bool IsIgnoreFileMaskCasing() {
    return Blocking;
  }

  /// <summary>
  /// Clamps the requested size to 4096..131072. The receive buffer gets 256 bytes of headroom but
  /// is never smaller than 32768. A request of 32768 gives a 33024-byte buffer, and a request of
  /// 1000 gives BufferSize 4096 with a 32768-byte buffer.
  /// </summary>
  public void SetMaxFileData(int size) {
    BufferSize = Math.Max(4096, Math.Min(size, 131072));
    int capacity = Math.Max(BufferSize + 256, 32768);
    // Each call replaces the receive buffer, so any bytes still held in the old one are dropped.
    ReceiveBuffer = new byte[capacity];
  }

  public int GetMaxFileData() {
    return BufferSize;
  }

  private string GetLocalPath() {
    return ArrayHelper.jC(LocalPathBytes);
  }

  private void SetLocalPath(string value) {
    LocalPathBytes = ArrayHelper.jw(value);
  }

  private string GetServerEOL() {
    return ArrayHelper.jC(RemotePathBytes);
  }

  private void SetServerEOL(string value) {
    RemotePathBytes = ArrayHelper.jw(value);
  }

  public void SetTransferMode(int mode) {
    // Only 0 and 1 are accepted. Any other value throws error 202 and leaves the current mode as
    // it was.
    if(mode != 0 && mode != 1) {
      throw new SshException(202, "TransferMode must be either tmBinary or tmASCII.");
    }
    TransferMode = mode;
  }

  public int GetTransferMode() {
    return TransferMode;
  }

  public void SetOverwrite(bool value) {
    Verbose = value;
    // Passes the setting on to the proxy state when there is one, so both stay in step.
    if(ProxyChannelState != null) ProxyChannelState.SetSecureMode(value);
  }

  public bool GetOverwrite() {
    return Verbose;
  }

  public void SetLocalFile(string value) {
    LocalFile = value;
  }

  public string GetLocalFile() {
    return LocalFile;
  }

  /// <summary>
  /// When a proxy is in use, the path is passed to the proxy state and CurrentDirectory is left
  /// alone. The cached entry is cleared in both cases, because it may belong to the old directory.
  /// </summary>
  public void SetRemoteFile(string path) {
    if(UsesProxy) ProxyChannelState.SetUserName(path); else CurrentDirectory = path;
    CachedEntry = null;
  }

  /// <summary>
  /// Reads from the same place SetRemoteFile writes to, depending on UsesProxy.
  /// </summary>
  public string GetRemoteFile() {
    if(UsesProxy) return ProxyChannelState.GetUserName(); else return CurrentDirectory;
  }

  public long GetStartByte() {
    return Position;
  }

  public void SetStartByte(long value) {
    Position = value;
  }

  public long GetTransferredDataLimit() {
    return Length;
  }

  public void SetLength(long value) {
    Length = value;
  }

  public string GetRemotePath() {
    // When a proxy is in use, the status text comes from the proxy state and not from LastReply.
    if(UsesProxy) return ProxyChannelState.GetDelimiter(); else {
      return LastReply;
    }
  }

  public void SetResolveRealPath(bool value) {
    KeepAlive = value;
  }

  public bool IsResolveRealPath() {
    return KeepAlive;
  }

  /// <summary>
  /// Builds one log line for an SFTP packet: direction, numeric type padded to a fixed width, the
  /// type name, the request id and the size. For some types it adds offset, length, handle or path,
  /// and it can append a dump of the bytes.
  /// </summary>
  public static string FormatPacket(SftpPacket packet, bool outgoing, bool dumpData, bool dumpPayload) {
    HexWriter text = new HexWriter();
    text.De("[SFTP] ");
    text.De(outgoing ? "Outgoing" : "Incoming");
    text.De(" packet type ");
    // Outgoing packets carry four bytes before the type byte and incoming ones do not. Every read
    // below is relative to this offset, so getting it wrong shifts every decoded field.
    int offset = outgoing ? 4 : 0;
    // Types not listed below keep this placeholder name.
    string typeName = "------";
    int packetType = packet.r(offset) & 255;
    text.De("(" + packetType.ToString() + ")");
    // Pads the number so the names line up. Type 5 gives "(5)  : ", 12 gives "(12) : " and 103
    // gives "(103): ".
    text.De(packetType >= 100 ? ": " : (packetType >= 10 ? " : " : "  : "));
    switch((byte)packetType) {
    case 1:
      typeName = "SSH_FXP_INIT";
      break;
    case 2:
      typeName = "SSH_FXP_VERSION";
      break;
    case 3:
      typeName = "SSH_FXP_OPEN";
      break;
    case 4:
      typeName = "SSH_FXP_CLOSE";
      break;
    case 5:
      typeName = "SSH_FXP_READ";
      break;
    case 6:
      typeName = "SSH_FXP_WRITE";
      break;
    case 7:
      typeName = "SSH_FXP_LSTAT";
      break;
    case 8:
      typeName = "SSH_FXP_FSTAT";
      break;
    case 9:
      typeName = "SSH_FXP_SETSTAT";
      break;
    case 10:
      typeName = "SSH_FXP_FSETSTAT";
      break;
    case 11:
      typeName = "SSH_FXP_OPENDIR";
      break;
    case 12:
      typeName = "SSH_FXP_READDIR";
      break;
    case 13:
      typeName = "SSH_FXP_REMOVE";
      break;
    case 14:
      typeName = "SSH_FXP_MKDIR";
      break;
    case 15:
      typeName = "SSH_FXP_RMDIR";
      break;
    case 16:
      typeName = "SSH_FXP_REALPATH";
      break;
    case 17:
      typeName = "SSH_FXP_STAT";
      break;
    case 18:
      typeName = "SSH_FXP_RENAME";
      break;
    case 19:
      typeName = "SSH_FXP_READLINK";
      break;
    case 20:
      typeName = "SSH_FXP_SYMLINK";
      break;
    case 101:
      typeName = "SSH_FXP_STATUS";
      break;
    case 102:
      typeName = "SSH_FXP_HANDLE";
      break;
    case 103:
      typeName = "SSH_FXP_DATA";
      break;
    case 104:
      typeName = "SSH_FXP_NAME";
      break;
    case 105:
      typeName = "SSH_FXP_ATTRS";
      break;
    case 200:
      typeName = "SSH_FXP_EXTENDED";
      break;
    case 201:
      typeName = "SSH_FXP_EXTENDED_REPLY";
      break;
    }
    text.De(typeName);
    SftpPacket reader = new SftpPacket(packet.F());
    reader.ri(offset);
    // Types 1 and 2 (INIT and VERSION) have no request id, so no id is printed for them.
    if(packet.r(offset) != 1 && packet.r(offset) != 2) {
      text.De(", RequestId: " + packet.F(offset + 1).ToString());
    }
    // The size does not count the outgoing prefix. A 30-byte outgoing packet reports Size: 26.
    text.De(", Size: " + (packet.S() - offset).ToString());
    long length = 0L;
    long fileOffset = 0L;
    byte[] handle = Defaults.afk;
    switch(packet.r(offset)) {
    case 5:
      reader.E();
      reader.pS();
      handle = reader.pH();
      fileOffset = reader.pp();
      // Masking keeps the 32-bit length unsigned. A raw -1 prints as 4294967295 rather than a
      // negative number.
      length = reader.pS() & 4294967295L;
      text.De(" (Offset=" + fileOffset.ToString() + " Len=" + length.ToString() + " Handle=" + ArrayHelper.jR(handle) + ")");
      break;
    case 6:
      reader.E();
      reader.pS();
      handle = reader.pH();
      fileOffset = reader.pp();
      length = reader.pS() & 4294967295L;
      text.De(" (Offset=" + fileOffset.ToString() + " Len=" + length.ToString() + " Handle=" + ArrayHelper.jR(handle) + ")");
      // WRITE and DATA bodies are file contents, so they are dumped only when dumpPayload is set,
      // even if dumpData was requested.
      if(!dumpPayload) {
        dumpData = false;
      }
      break;
    case 17:
      reader.E();
      reader.pS();
      text.De(" (Path=" + reader.rK("UTF-8") + ")");
      break;
    case 7:
      reader.E();
      reader.pS();
      text.De(" (Path=" + reader.rK("UTF-8") + ")");
      break;
    case 103:
      reader.E();
      reader.pS();
      text.De(" (Len=" + reader.pS().ToString() + ")");
      if(!dumpPayload) {
        dumpData = false;
      }
      break;
    case 102:
      reader.E();
      reader.pS();
      handle = reader.pH();
      text.De(" (Handle=" + ArrayHelper.jR(handle) + ")");
      break;
    case 3:
      reader.E();
      reader.pS();
      text.De(" (Path=" + reader.rK("UTF-8") + ")");
      break;
    }
    if(dumpData) {
      LogWriter dump = new LogWriter();
      dump.S("\r\n");
      // The dump starts at the type byte, so the outgoing prefix is left out.
      dump.pH(packet.H(offset, packet.S() - offset));
      text.De(dump.T());
    }
    return text.J();
  }

  /// <summary>
  /// Logs only at level 2 or higher, and adds the byte dump only above 2.
  /// </summary>
  public void LogPacket(SftpPacket packet, bool outgoing) {
    if(this.GetWindowSize() > 1) {
      OnSessionEnded(this.GetWindowSize(), FormatPacket(packet, outgoing, (this.GetWindowSize() > 2), base.IsAuthenticated()), "Info");
    }
  }

  private void SetStatusText(string value) {
    LastReply = value;
  }

  /// <summary>
  /// Only states 3, 4 and 8 count as ready.
  /// </summary>
  private bool IsStateReady() {
    return ConnectionState2 == 3 || ConnectionState2 == 4 || ConnectionState2 == 8;
  }

  /// <summary>
  /// Key exchange counts as complete only if the base agrees and isReady is not yet set.
  /// </summary>
  protected internal override bool IsKexComplete() {
    return base.IsKexComplete() && !((SshSession2)this).isReady;
  }

  /// <summary>
  /// The attributes QueryFileAttributes reads and UpdateFileAttributes writes.
  /// </summary>
  public RemoteFileInfo GetFileAttributes() {
    return CachedEntry;
  }

  public void SetFileAttributes(RemoteFileInfo value) {
    CachedEntry = value;
  }

  /// <summary>
  /// Reset: the SSH session and then this session's own settings.
  /// </summary>
  public override async Task RunReceiveLoopAsync() {
    await base.RunReceiveLoopAsync();
    ResetState3();
  }

  /// <summary>
  /// Connects and logs in to the SSH host unless already connected (the first step of action 1).
  /// </summary>
  private async Task EstablishConnectionAsync() {
    if (!IsConnected()) await ConnectToAsync(Ks(), Kn());
  }

  /// <summary>
  /// Action 26; no body of it survives, so it does nothing.
  /// </summary>
  private async Task RunExtendedActionAsync() {
  }

  /// <summary>
  /// A remote path as it goes into a REALPATH request: separators as the server sees them.
  /// </summary>
  private string NormalizePath(string path) {
    return SftpPacketFactory.FormatPath(IsClosed, path);
  }

  /// <summary>
  /// Gives a downloaded file the remote file's times (PreserveFileTime); a time of 0 is skipped and
  /// a failure is only reported.
  /// </summary>
  private void SetLocalFileTimes(string path, long modified, long accessed, long created) {
    FileInfoHelper file = new FileInfoHelper(path);
    try {
      if (modified > 0) file.x(modified);
      if (accessed > 0) file.q(accessed);
      if (created > 0) file.E(created);
    } catch (Exception) {
      NotifyStatus(1100, "Failed to set local file times. (file: " + path + ")");
    }
  }

  /// <summary>
  /// The request that gives an uploaded file the local file's times (PreserveFileTime): by handle
  /// from version 4 on, else by path. A failure is reported and gives null.
  /// </summary>
  private SftpPacket BuildAttributesRequest(TransferRequest transfer) {
    SftpPacket request = null;
    try {
      if (PendingRequests >= 4) {
        request = SftpPacketFactory.Create((byte)10);
        request.WriteBlob(transfer.GetData());
      } else {
        request = SftpPacketFactory.Create((byte)9);
        request.WriteString(SftpPacketFactory.CombinePath(IsClosed, LastReply, transfer.GetName()), GetCharset());
      }
      FileInfoHelper localFile = new FileInfoHelper(transfer.GetPath());
      RemoteFileInfo attributes = new RemoteFileInfo();
      attributes.n(56);
      attributes.gg(localFile.o());
      attributes.g(localFile.a());
      attributes.i(localFile.b());
      attributes.WriteTo(request, PendingRequests);
    } catch (Exception ex) {
      NotifyStatus(1100, "Failed to set remote file times. (" + SshException.E(ex) + ")");
      request = null;
    }
    return request;
  }

  /// <summary>
  /// A file time (Unix milliseconds) as the DirList event and the Attr*Time settings give it, in
  /// FileTimeFormat when that is set.
  /// </summary>
  private string FormatFileTime(long milliseconds) {
    return new FileTimeConverter(milliseconds).r(StatusMessage.Length > 0 ? StatusMessage : "MM/dd/yyyy HH:mm:ss");
  }

  /// <summary>
  /// One listed entry: kept in DirList and raised as the DirList event.
  /// </summary>
  private void AddDirEntry(FtpListItem entry) {
    SendQueue.Add(entry);
    if (Info != null) Info.FireDirList(entry.W(), entry.d(), entry.J(), entry.T(), entry.m(), entry.x());
  }

  private void FireStartTransfer(int direction, string localFile, string remoteFile) {
    if (Info != null) Info.FireStartTransfer(direction, localFile, remoteFile);
  }

  private void FireEndTransfer(int direction, string localFile, string remoteFile) {
    if (Info != null) Info.FireEndTransfer(direction, localFile, remoteFile);
  }

  private void FireTransfer(int direction, string localFile, string remoteFile, long bytesTransferred, int percentDone, byte[] text, bool[] cancel) {
    if (Info != null) Info.FireTransfer(direction, localFile, remoteFile, bytesTransferred, percentDone, text, cancel);
  }

  private void FireError(int errorCode, string description, string localFile, string remoteFile) {
    if (Info != null) Info.FireError(errorCode, description, localFile, remoteFile);
  }

  // The Connected, Disconnected, ConnectionStatus and Error events go to the owner.
  public override async Task SendErrorAsync(int statusCode, string description) {
    await base.SendErrorAsync(statusCode, description);
    await FireConnectedAsync(statusCode, description);
  }

  public override async Task ForwardAsync(int statusCode, string description) {
    await base.ForwardAsync(statusCode, description);
    await FireDisconnectedAsync(statusCode, description);
  }

  public override void NotifyReply(string connectionEvent, int statusCode, string description, string detail) {
    base.NotifyReply(connectionEvent, statusCode, description, detail);
    if (Info != null) Info.FireConnectionStatus(connectionEvent, statusCode, description);
  }

  public override void NotifyStatus(int errorCode, string description) {
    base.NotifyStatus(errorCode, description);
    FireError(errorCode, description, "", "");
  }

  // The owner of the SFTP channel of UseSFTPChannel (SftpSession2). Its operations run to their
  // end before the call returns, so no operation ids and no completion events.
  string ISftpSession.lp() { return ""; }
  bool ISftpSession.MG() { return true; }
  bool ISftpSession.ShouldCloseStream() { return true; }
  void ISftpSession.R(int errorCode, string description) { NotifyStatus(errorCode, description); }
  void ISftpSession.FireLog(int logLevel, string message) { LogInfo(message); }
  void ISftpSession.ReportError(string operationId, int errorCode, string description, string localFile, string remoteFile) { FireError(errorCode, description, localFile, remoteFile); }
  void ISftpSession.IX(string operationId, FtpListItem entry) { AddDirEntry(entry); }
  void ISftpSession.FireTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, string[] filePermissions) { FireStartTransfer(direction, localFile, remoteFile); }
  void ISftpSession.FireTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text, bool[] cancel) { FireTransfer(direction, localFile, remoteFile, bytesTransferred, percentDone, text, cancel); }
  void ISftpSession.FireEndTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath) { FireEndTransfer(direction, localFile, remoteFile); }
  void ISftpSession.FireTransferComplete(string operationId, int errorCode, string description, string localFile, string remoteFile, string remotePath) {}
  void ISftpSession.B(string operationId, int errorCode, string description, string localFile, string remoteFile, string remotePath) {}
  void ISftpSession.l(string operationId, int errorCode, string description, string localFile, string remoteFile, string remotePath) {}
  void ISftpSession.Mf(string operationId, int statusCode, string description, string remoteFile, string fileName) {}
  void ISftpSession.ReportDelete(string operationId, int errorCode, string description, string remoteFile, string remotePath) {}
  void ISftpSession.ReportRename(string operationId, int errorCode, string description, string remoteFile, string remotePath, string newName) {}
  void ISftpSession.MB(string operationId, int statusCode, string description, string remotePath) {}
  void ISftpSession.FireSetAttributesComplete(string operationId, int errorCode, string description, string remoteFile, string remotePath) {}
  void ISftpSession.FireMakeDirectoryComplete(string operationId, int errorCode, string description, string directory) {}
  void ISftpSession.FireRemoveDirectoryComplete(string operationId, int errorCode, string description, string directory, string remotePath) {}

  // Other names of members of this session.
  internal override Task ReceiveAsync(int action) { return PerformActionAsync(action); }
  private Task ReadResponseAsync(int action) { return PerformActionAsync(action); }
  private void ResetActionState() { RA(); }
  private void ResetTransferState() { RA(); }
  private void EndAction() { ((ProtocolBase)this).y(); }
  private void CheckInterrupt() { ((ProtocolBase)this).y(); }
  private Task Ud() { return InterruptCheckAsync(); }
  private Task FlushPendingAsync() { return InterruptCheckAsync(); }
  private Task WaitForDirectoryAsync() { return InterruptCheckAsync(); }
  private Task AwaitPendingRepliesAsync() { return InterruptCheckAsync(); }
  private Task LoadQueueAsync(ByteQueue queue) { return FillQueueAsync(queue); }
  private Task pl(ByteQueue queue) { return FillQueueAsync(queue); }
  private Task<bool> DirectoryExistsAsync(string path) { return FileExistsAsync(path); }
  private Task AuthenticateAsync() { return OpenSessionChannelAsync(); }
  private Task ReconnectCoreAsync() { return base.ProcessLoopAsync(); }
  private Task ResetChannelsAsync(bool connect, bool wait) { return S(connect, wait); }
  private Task<string> ReadLineAsync(string encodedPacket) { return ReadAndDecodeAsync(encodedPacket); }
  private SftpPacket pi(TransferRequest transfer) { return BuildAttributesRequest(transfer); }
  private void L(string path, long modified, long accessed, long created) { SetLocalFileTimes(path, modified, accessed, created); }
  private string rS(long milliseconds) { return FormatFileTime(milliseconds); }
  private void rp(FtpListItem entry) { AddDirEntry(entry); }
  private void J(int direction, string localFile, string remoteFile) { FireStartTransfer(direction, localFile, remoteFile); }
  private void c(int direction, string localFile, string remoteFile) { FireEndTransfer(direction, localFile, remoteFile); }
  private void b(int direction, string localFile, string remoteFile, long bytesTransferred, int percentDone, byte[] text, bool[] cancel) { FireTransfer(direction, localFile, remoteFile, bytesTransferred, percentDone, text, cancel); }
  private void J(int errorCode, string description, string localFile, string remoteFile) { FireError(errorCode, description, localFile, remoteFile); }
  private bool Ml() { return IsConnected(); }
  private string dpi { get { return LocalFile; } }
  private string LocalFilePath { get { return LocalFile; } }
  private object StateSignal { get { return age; } }
}

}
