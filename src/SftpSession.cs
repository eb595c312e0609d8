/*
 * Serves the SFTP protocol over an SSH connection, answering each client request with a STATUS,
 * HANDLE, NAME, ATTRS, DATA or EXTENDED_REPLY packet. Bytes arriving on the channel whose F()
 * equals WorkingPath are rebuilt into length-prefixed packets and dispatched one at a time by type
 * byte. Each request handler decodes its fields and calls a synchronous operation method that
 * fills a one-element status array, where 0 means success. Most operations raise an event before
 * and after the work: the before-event can refuse by setting a nonzero status, and the after-event
 * sees the final status. The local file system is touched only while localRoot is non-empty, and
 * pendingName, resultData and entryNames are scratch fields that event handlers set during a call
 * and the caller reads right afterwards.
 */
using System.Threading.Tasks;
namespace SshClient {
using System;
using System.IO;
using System.Collections;

/// <summary>
/// Implements ISftpHost so the SFTP channel can call the same operation methods that the packet
/// handlers use, and report back through the same status arrays and events.
/// </summary>
internal sealed class SftpSession : SshConnection, ISftpHost {

  /// <summary>
  /// Upper bound for the negotiated protocol version; it is written by SetTimeout and is also
  /// handed to each new SFTP channel as its retry count.
  /// </summary>
  private int maxVersion;
  /// <summary>
  /// Stays 0 until an INIT packet arrives, so any packet handled before negotiation takes the
  /// version 3 and earlier branches, which read no flags or access fields.
  /// </summary>
  private int version;
  /// <summary>
  /// Stays null when the owner does not implement ISftpEventSink; every Notify helper then does
  /// nothing, and status is decided only by local file work.
  /// </summary>
  private ISftpEventSink eventSink = null;

  /// <summary>
  /// Holds the channel identifier compared with channel.F() when data is routed and channels are
  /// created; an empty value means no SFTP channel is active.
  /// </summary>
  protected internal String WorkingPath = "";

  /// <summary>
  /// Set while a packet is being sent so that concurrent senders wait and their writes to the
  /// channel never interleave.
  /// </summary>
  private bool sending = false;
  private byte[] lengthBuffer = new byte[4];
  private int lengthBytesRead = 0;
  private int packetLength = 0;
  private byte[] packetBuffer = new byte[4096];
  private int packetBytesRead = 0;
  /// <summary>
  /// Reassembly state shared across calls to ProcessIncomingBytesAsync: 0 while collecting the 4
  /// length bytes in lengthBuffer, 1 while collecting the body in packetBuffer.
  /// </summary>
  private int readState = 0;
  /// <summary>
  /// Set while a packet is being dispatched so that a second dispatch waits until the first
  /// finishes.
  /// </summary>
  private bool dispatching = false;
  private String languageTag = "";
  private String errorMessage = "";
  /// <summary>
  /// Long name for the next NAME entry; StatPath clears it before its event, so only an event
  /// handler's SetPendingName during that event supplies one.
  /// </summary>
  private String pendingName = "";
  /// <summary>
  /// Holds the data of the current read or write; event handlers may replace it through
  /// SetResultData during a read event, and ReadFileData detects the replacement by reference.
  /// </summary>
  private byte[] resultData = Defaults.Empty;
  private String localRoot = "";
  /// <summary>
  /// Open file and directory handles keyed by their string id; entries are added by AddHandle and
  /// removed by CloseHandle, or all at once by CloseAllHandles.
  /// </summary>
  private Hashtable handles = new Hashtable();
  /// <summary>
  /// Counter for generated handle ids; the first id is "1", the next "2", and so on, with no reuse
  /// within a session.
  /// </summary>
  private int handleCounter = 0;
  /// <summary>
  /// Directory entry list that an event handler may supply during OpenDirectory's after-event; it
  /// is reset to empty before and after each use.
  /// </summary>
  private String[] entryNames = EmptyStrings;
  private String rootDirectory = "";
  private String sessionId = "";
  private String lastMessage = "";

  /// <summary>
  /// Tells OpenDirectory whether SetAttributeNames was called during the after-event, so that an
  /// explicitly supplied empty list is still honoured.
  /// </summary>
  private bool entryNamesSet = false;
  /// <summary>
  /// When true, paths for which SftpPacketFactory.V(path, root) holds are replaced by the root
  /// directory itself in ResolvePath and ResolveLocalPath.
  /// </summary>
  private bool restrictToRoot = false;
  private bool caseSensitive = true;

  private bool listAllEntries = true;
  private bool retryDeleteAfterClose = false;
  /// <summary>
  /// Maximum number of entries ReadDirectoryAsync puts into one NAME reply; it also sizes the three
  /// per-call arrays.
  /// </summary>
  private int batchSize = 200;

  private static String[] EmptyStrings = new String[0];

  internal SftpSession(object owner, System.Net.Sockets.Socket socket, String name) : base(owner, socket, name) {
    // The owner becomes the event sink only if it implements ISftpEventSink; otherwise eventSink
    // stays null and no events are raised.
    if (owner != null && owner is ISftpEventSink) {
      eventSink = (ISftpEventSink)owner;
    }
  }

  /// <summary>
  /// Despite its name, this sets maxVersion, which caps the protocol version chosen in
  /// NegotiateVersionAsync.
  /// </summary>
  public void SetTimeout(int value) {
    maxVersion = value;
  }
  public int GetKeepAliveInterval() {
    return version;
  }

  public String GetConnectionName() {
    return WorkingPath;
  }
  public void SetLanguageTag(String value) {
    WorkingPath = value;
  }

  public String GetRemotePath() {
    return errorMessage;
  }
  public void SetBannerText(String value) {
    errorMessage = value;
  }

  public byte[] GetAllowedCompression() {
    return resultData;
  }
  /// <summary>
  /// A null array counts as zero length, so SetResultDataRange stores Defaults.Empty for it.
  /// </summary>
  public void SetResultData(byte[] value) {
    SetResultDataRange(value, 0, value != null ? value.Length : 0);
  }
  /// <summary>
  /// A null array or a zero count always yields Defaults.Empty, so resultData is never null after
  /// this call.
  /// </summary>
  public void SetResultDataRange(byte[] value, int index, int count) {
    if (value == null || count == 0) {
      resultData = Defaults.Empty;
    } else {
      resultData = ArrayHelper.L(value, index, count);
    }
  }

  public String[] GetAllowedKeyTypes() {
    return entryNames;
  }

  /// <summary>
  /// Sets entryNamesSet even for null, which is stored as an empty array; OpenDirectory relies on
  /// the flag rather than on the list length.
  /// </summary>
  public void SetAttributeNames(String[] value) {
    entryNamesSet = true;
    entryNames = value != null ? value : EmptyStrings;
  }

  public String GetAllowedKex() {
    return localRoot;
  }
  /// <summary>
  /// Sets localRoot, which turns local file handling on when non-empty; an empty value skips
  /// normalization and turns it off. IOExceptions from LocalFileInfo are rethrown wrapped in
  /// SshException.
  /// </summary>
  public void ParseEnvironmentString(String value) {
    if (value.Length > 0) {
      LocalFileInfo dir = new LocalFileInfo(value);
      try {
        value = dir.T();
        // Strips one trailing separator only when something remains: if T() yields "/srv/data/"
        // the stored root is "/srv/data", while "/" alone is kept as it is.
        if ((value.EndsWith("\\", StringComparison.Ordinal) || value.EndsWith("/", StringComparison.Ordinal)) && value.Length > 1) {
          value = ArrayHelper.a(value, 0, value.Length - 1);
        }
      }
      catch (IOException e) {
        throw new SshException(e);
      }
    }
    localRoot = value;
  }

  /// <summary>
  /// Gates every local file system step: with no local root, operations depend only on the event
  /// sink.
  /// </summary>
  public bool GetEnvironment2() {
    return localRoot.Length > 0;
  }

  public bool GetAllowedHostKeys() {
    return restrictToRoot;
  }
  public void SetRestrictedToRoot(bool value) {
    restrictToRoot = value;
  }

  public bool GetLanguageTag() {
    return caseSensitive;
  }
  public void SetCaseSensitive(bool value) {
    caseSensitive = value;
  }

  public String GetRootDirectory() {
    return rootDirectory;
  }
  /// <summary>
  /// The root is stored after SftpPacketFactory.W with "/" as the first argument, so both
  /// ResolvePath variants join relative client paths onto it; SendAuthStatus sets it after a
  /// successful authentication.
  /// </summary>
  public void SetServerCaKey(String value) {
    rootDirectory = SftpPacketFactory.W("/", value, true);
  }

  /// <summary>
  /// Pre-increments, so the first generated id is "1"; ids are decimal strings because the handle
  /// table and the wire format use strings.
  /// </summary>
  private String NextHandleId() {
    int value = ++handleCounter;
    return value.ToString();
  }

  public String GetSessionId2() {
    return sessionId;
  }
  public void SetSessionId(String value) {
    sessionId = value;
  }

  public String GetPendingName() {
    return pendingName;
  }

  public void SetPendingName(String value) {
    pendingName = value;
  }

  public int GetBatchSize() {
    return batchSize;
  }
  public void SetBatchSize(int value) {
    batchSize = value;
  }

  public String GetLastMessage() {
    return lastMessage;
  }
  public void SetLastMessage(String value) {
    lastMessage = value;
  }

  public override bool IsAuthenticated2() {
    return eventSink.Rz();
  }

  /// <summary>
  /// Waits until no other send is running and IsKexComplete() is true, awaiting J between checks.
  /// The flag is cleared in finally, so a failed send cannot block later packets.
  /// </summary>
  private async Task SendPacketAsync(SftpPacket packet) {
    while (sending) await ((HttpProxyConnection)this).J();
    while (!IsKexComplete()) await ((HttpProxyConnection)this).J();
    sending = true;
    try {
      // Passes position 0 and the packet size minus 4; position 0 is where CreatePacket put its
      // leading 0 before the type byte, and the 4 excluded bytes match the 4-byte length prefix
      // the reader expects.
      packet.c(0, packet.S() - 4);
      await SendChannelDataWindowAsync(GetChannel(), packet.V(), 0, packet.S());
    }
    finally {
      // Logging and clearing the flag run even when sending throws, so the packet is still logged
      // as outgoing and the next sender proceeds.
      LogPacketInfo(packet, true);
      sending = false;
      BufferPool.d(age);
    }
  }

  /// <summary>
  /// Returns null while WorkingPath is empty; otherwise the event sink's cH maps WorkingPath to the
  /// channel used for replies.
  /// </summary>
  protected internal Channel GetChannel() {
    if (WorkingPath == null || WorkingPath.Length == 0) {
      return null;
    }
    else return eventSink.cH(WorkingPath);
  }

  protected internal byte ReadPacketType(SftpPacket packet) {
    return packet.r(0);
  }

  /// <summary>
  /// Every outgoing packet starts with the 0 written by rp(0) and then the type byte;
  /// SendPacketAsync later works on position 0.
  /// </summary>
  private SftpPacket CreatePacket(byte type) {
    SftpPacket packet = new SftpPacket();
    packet.rp(0);
    packet.rq(type);
    return packet;
  }

  /// <summary>
  /// Makes two passes: the first walks from r() to S(), adding 4 plus the value F gives at each
  /// index, to count strings; the second reads that many UTF-8 strings. For "a" and "bc" the walk
  /// advances 5 and then 6, giving a count of 2.
  /// </summary>
  private String[] ReadStringList(SftpPacket packet) {
    int count = 0;
    int index = packet.r();
    while (index < packet.S()) {
      int length = packet.F(index);
      index += 4 + length;
      count++;
    }
    String[] result = new String[count];
    for (int i = 0; i < count; i++) {
      result[i] = packet.rK("UTF-8");
    }
    return result;
  }

  /// <summary>
  /// When no message was prepared, the default text for the code from SftpPacketFactory.V is used;
  /// the message is cleared after being written, so a custom text set by one handler applies to
  /// exactly one STATUS reply.
  /// </summary>
  private async Task SendStatusAsync(int requestId, int code) {
    if (lastMessage.Length == 0) {
      lastMessage = SftpPacketFactory.V(code);
    }

    SftpPacket packet = CreatePacket((byte)101); // SSH_FXP_STATUS
    packet.rp(requestId);
    packet.rp(code);
    packet.E(lastMessage, "UTF-8");
    lastMessage = "";
    packet.rA(languageTag);
    await SendPacketAsync(packet);
  }

  /// <summary>
  /// Writes the file name, and for version 3 and earlier a long name, then the attribute block.
  /// Versions 4 and later carry no long name, so pendingName is ignored there.
  /// </summary>
  private void WriteNameEntry(SftpPacket packet, RemoteFileInfo attrs, String longName, String name) {
    packet.E(name, "UTF-8");
    if (version <= 3) {
      // A long name supplied by an event handler through pendingName wins; otherwise an ls-style
      // line is built from the attributes, or the bare name is used when attrs is null.
      if (longName.Length > 0) {
        packet.E(longName, "UTF-8");
      } else {
        String mtimeFormat = "MMM d HH:mm";
        String text = name;
        if (attrs != null) {
          text = attrs.E() + " 1";
          text += " " + (attrs.jm().Length > 0 ? attrs.jm() : "0");
          text += " " + (attrs.F().Length > 0 ? attrs.F() : "0");
          text += " " + attrs.b().ToString();
          DateTime modTime = new DateTime(UnixTimeConverter.FromUnixMilliseconds(attrs.jy()));
          long currTime = DateTime.Now.Ticks;
          // The tick difference is divided by 10000 to get milliseconds, since a DateTime tick is
          // 100 ns.
          long timeDiff = (currTime - modTime.Ticks) / 10000L;
          // 15552000000 ms is 180 days. With T() true, a file modified 200 days ago gives about
          // 17280000000 ms, so the year format "MMM dd yyyy" replaces the time of day; a future
          // timestamp also switches to it.
          if (eventSink != null && eventSink.T() && (timeDiff < 0 /* file in the future */ || timeDiff > 15552000000L /* 6 months */)) {
            mtimeFormat = "MMM dd yyyy";
          }
          text += " " + new FileTimeConverter(attrs.jy()).r(mtimeFormat) + " " + name;
        }
        packet.E(text, "UTF-8");
      }
    }
    // A null attrs is replaced by an empty RemoteFileInfo so that an attribute block is always
    // written after the names.
    if (attrs == null) {
      attrs = new RemoteFileInfo();
    }
    attrs.E(packet, version);
  }

  /// <summary>
  /// For versions 3 and earlier, ORs the POSIX file-type bits onto jP(): S_IFDIR 0x4000, S_IFREG
  /// 0x8000, S_IFLNK 0xa000. A regular file with permission bits 0644 (0x1A4) becomes 0x81A4.
  /// </summary>
  private void AdjustAttributes(RemoteFileInfo attrs) {
    attrs.n(4799);
    if (version <= 3) {
      if (attrs.V() == 2 /* directory */) {
        attrs.gw(attrs.jP() | 0x4000);
      }
      if (attrs.V() == 1 /* regular file */) {
        attrs.gw(attrs.jP() | 0x8000);
      }
      if (attrs.V() == 3 /* symbolic link */) {
        attrs.gw(attrs.jP() | 0xa000);
      }
    }
  }

  // ISftpHost: the handlers, under the names its SFTP channel (SftpSession2) calls them by.
  public void RB(SftpPacket packet, bool outgoing) { LogPacketInfo(packet, outgoing); }
  void ISftpHost.RG(String path, String[] handleId, int[] status) { OpenDirectory(path, handleId, status); }
  void ISftpHost.RD(String handleId, int[] status) { CloseHandle(handleId, status); }
  void ISftpHost.RM(String name, bool isHandle, int flags, RemoteFileInfo attrs, int[] status) { StatPath(name, isHandle, flags, attrs, status); }
  void ISftpHost.OnRemove(String path, int[] status) { RemovePath(path, status); }
  void ISftpHost.OnRename(String oldPath, String newPath, int flags, int[] status) { RenamePath(oldPath, newPath, flags, status); }
  void ISftpHost.OnRemoveDirectory(String path, int[] status) { RemoveDirectory(path, status); }
  void ISftpHost.OnMakeDirectory(String path, RemoteFileInfo attrs, int[] status) { CreateDirectory(path, attrs, status); }
  void ISftpHost.OnSetAttributes(String name, bool isHandle, RemoteFileInfo attrs, int[] status) { SetStat(name, isHandle, attrs, status); }
  void ISftpHost.OnOpen(String path, int access, int flags, RemoteFileInfo attrs, String[] handleId, int[] status) { OpenFileHandle(path, access, flags, attrs, handleId, status); }
  int ISftpHost.OnRead(String handleId, long offset, int length, byte[] buffer, int[] status) { return ReadFileData(handleId, offset, length, buffer, status); }
  /// <summary>
  /// The write path stays asynchronous through the interface, so the channel awaits the same
  /// WriteFileAsync the packet handler uses.
  /// </summary>
  Task ISftpHost.OnWriteAsync(String handleId, byte[] data, long offset, int[] status) { return WriteFileAsync(handleId, data, offset, status); }

  /// <summary>
  /// Logs only when GetWindowSize() exceeds 1, and asks FormatPacket for extra detail when it
  /// exceeds 2.
  /// </summary>
  public void LogPacketInfo(SftpPacket packet, bool outgoing) {
    if (GetWindowSize() > 1) {
      OnSessionEnded(GetWindowSize(), TransferSession.FormatPacket(packet, outgoing, GetWindowSize() > 2, IsAuthenticated()), "Info");
    }
  }

  /// <summary>
  /// Dispatch is serialized by the dispatching flag, awaiting J while another packet is in
  /// progress; errorMessage is reset at the start of each packet so a failure text from an earlier
  /// request is not reported again.
  /// </summary>
  protected internal async Task DispatchPacketAsync(SftpPacket packet) {
    while (dispatching) await ((HttpProxyConnection)this).J();
    dispatching = true;
    errorMessage = "";
    try {
      LogPacketInfo(packet, false);
      byte type = ReadPacketType(packet);
      switch (type) {
        case 1:
          await NegotiateVersionAsync(packet);
          break;
        case 3:
          await OpenFileAsync(packet);
          break;
        case 4:
          await CloseAsync(packet);
          break;
        case 5:
          await ReadFileAsync(packet);
          break;
        case 6:
          await HandleWriteAsync(packet);
          break;
        case 7:
        case 8:
        case 17:
          await StatAsync(packet);
          break;
        case 9:
        case 10:
          await SetStatAsync(packet);
          break;
        case 11:
          await OpenDirectoryAsync(packet);
          break;
        case 12:
          await ReadDirectoryAsync(packet);
          break;
        case 13:
          await RemovePathAsync(packet);
          break;
        case 14:
          await MakeDirectoryAsync(packet);
          break;
        case 15:
          await RemoveDirectoryAsync(packet);
          break;
        case 16:
          await ResolveRealPathAsync(packet);
          break;
        case 18:
          await RenameAsync(packet);
          break;
        case 200:
          await CheckFileAsync(packet);
          break;
        // Any type not listed, including the reply types, is logged and answered with status 8
        // (OP_UNSUPPORTED), using the int read by pS() as the request id.
        default:
          LogInfo("Received unsupported SFTP packet type: " + ReadPacketType(packet).ToString() + ".");
          await SendStatusAsync(packet.pS(), 8);
          break;
      }
    }
    finally {
      dispatching = false;
    }
  }

  /// <summary>
  /// The INIT packet carries a version instead of a request id, so the first int read by pS() is
  /// the client's version.
  /// </summary>
  protected internal async Task NegotiateVersionAsync(SftpPacket packet) {
    int clientVersion = packet.pS();
    if (clientVersion <= 0) {
      clientVersion = 1;
    }
    // Takes the smaller of the client version and maxVersion: a client offering 6 against a
    // maxVersion of 4 gets 4. A non-positive client version is treated as 1.
    version = Math.Min(clientVersion, maxVersion);
    LogInfo("Negotiated SFTP protocol draft version: " + version.ToString());
    packet = CreatePacket((byte)2); // SSH_FXP_VERSION
    packet.rp(version);
    // Only versions above 3 get the "newline" extension pair, whose value comes from the event
    // sink's J().
    if (eventSink != null && version > 3) {
      packet.rA("newline");
      packet.rA(eventSink.J());
    }
    await SendPacketAsync(packet);
  }

  /// <summary>
  /// Handles REALPATH: the control byte defaults to 1, and optional compose paths are read only
  /// while b() is positive. Resolution may fail with a status, and a failed stat is fatal only for
  /// control 3.
  /// </summary>
  protected internal async Task ResolveRealPathAsync(SftpPacket packet) {
    int requestId = packet.pS();
    String path = packet.rK("UTF-8");
    int control = 1;
    String[] composePaths = EmptyStrings;
    if (packet.b() > 0) {
      control = packet.E();
    }
    if (packet.b() > 0) {
      composePaths = ReadStringList(packet);
    }
    int[] status = new int[1];
    String[] resolved = new String[] {""};
    RemoteFileInfo attrs = new RemoteFileInfo();
    ResolveRealPath(path, control, composePaths, resolved, status);
    if (status[0] != 0) {
      await SendStatusAsync(requestId, status[0]);
      return;
    }
    // The stat result is used only to fill the NAME entry's attributes; for control values other
    // than 3 a failed stat still produces a reply with whatever attributes were collected.
    StatPath(resolved[0], false, 0, attrs, status);
    // Control 3 requires the path to exist, so a failed stat is reported as 2 (NO_SUCH_FILE)
    // whatever code StatPath set.
    if (control == 3 && status[0] != 0) {
      await SendStatusAsync(requestId, 2);
      return;
    }
    SftpPacket reply = CreatePacket((byte)104); // SSH_FXP_NAME
    reply.rp(requestId);
    reply.rp(1); // there is one and only one path
    WriteNameEntry(reply, attrs, pendingName, resolved[0]);
    await SendPacketAsync(reply);
  }

  /// <summary>
  /// On success the client gets the new handle id in a HANDLE reply; any nonzero status from
  /// OpenDirectory is sent back unchanged.
  /// </summary>
  protected internal async Task OpenDirectoryAsync(SftpPacket packet) {
    int requestId = packet.pS();
    String path = packet.rK("UTF-8");
    String[] handle = new String[] {""};
    int[] status = new int[1];
    OpenDirectory(path, handle, status);
    if (status[0] != 0) {
      await SendStatusAsync(requestId, status[0]);
      return;
    }
    SftpPacket reply = CreatePacket((byte)102); // SSH_FXP_HANDLE
    reply.rp(requestId);
    reply.rA(handle[0]);
    await SendPacketAsync(reply);
  }

  protected internal async Task CloseAsync(SftpPacket packet) {
    int requestId = packet.pS();
    String handle = packet.pr();
    int[] status = new int[1];
    CloseHandle(handle, status);
    await SendStatusAsync(requestId, status[0]);
  }

  /// <summary>
  /// Fills up to batchSize entries by calling SetHandleAttributes repeatedly. pendingName is read
  /// after each call because StatPath clears it and only an event handler may set it, so each entry
  /// keeps its own long name.
  /// </summary>
  protected internal async Task ReadDirectoryAsync(SftpPacket packet) {
    int requestId = packet.pS();
    String handle = packet.pr();
    int[] status = new int[1];
    String[] name = new String[] {""};
    RemoteFileInfo[] attrs = new RemoteFileInfo[batchSize];
    String[] names = new String[batchSize];
    String[] longNames = new String[batchSize];
    int count = batchSize;
    for (int i = 0; i < batchSize; i++) {
      attrs[i] = new RemoteFileInfo();
      SetHandleAttributes(handle, name, attrs[i], status);
      names[i] = name[0];
      longNames[i] = pendingName;
      // Only EOF (1) and invalid handle (9) end the batch early; with a batchSize of 200 and three
      // entries left, the fourth call returns 1 and count becomes 3. Other codes left in status do
      // not stop the loop.
      if (status[0] == 1 || status[0] == 9) {
        count = i;
        break;
      }
    }
    // Any collected entries are sent in a NAME reply whatever status the last call left; an empty
    // batch instead reports that status, typically EOF.
    if (count > 0) {
      SftpPacket reply = CreatePacket((byte)104); // SSH_FXP_NAME
      reply.rp(requestId);
      reply.rp(count);
      for (int i = 0; i < count; i++) WriteNameEntry(reply, attrs[i], longNames[i], names[i]);
      await SendPacketAsync(reply);
    }
    else {
      await SendStatusAsync(requestId, status[0]);
    }
  }

  protected internal async Task StatAsync(SftpPacket packet) {
    int requestId = packet.pS();
    String path = packet.rK("UTF-8");
    // Versions 3 and earlier send no flags field, so all of the low 16 bits are requested.
    int flags = 65535;
    if (version > 3) {
      flags = packet.pS();
    }
    // Type 8 is FSTAT, whose string names a handle; LSTAT (7) and STAT (17) carry a path.
    bool isHandle = ReadPacketType(packet) == 8;
    int[] status = new int[1];
    RemoteFileInfo attrs = new RemoteFileInfo();
    StatPath(path, isHandle, flags, attrs, status);
    if (status[0] != 0) {
      await SendStatusAsync(requestId, status[0]);
      return;
    }
    SftpPacket reply = CreatePacket((byte)105); // SSH_FXP_ATTRS
    reply.rp(requestId);
    attrs.E(reply, version);
    await SendPacketAsync(reply);
  }

  protected internal async Task SetStatAsync(SftpPacket packet) {
    int requestId = packet.pS();
    String path = packet.rK("UTF-8");
    // Type 10 is FSETSTAT, which addresses a handle; SETSTAT (9) addresses a path.
    bool isHandle = ReadPacketType(packet) == 10;
    RemoteFileInfo attrs = new RemoteFileInfo(packet, version);
    int[] status = new int[1];
    SetStat(path, isHandle, attrs, status);
    await SendStatusAsync(requestId, status[0]);
  }

  protected internal async Task MakeDirectoryAsync(SftpPacket packet) {
    int requestId = packet.pS();
    String path = packet.rK("UTF-8");
    RemoteFileInfo attrs = new RemoteFileInfo(packet, version);
    int[] status = new int[1];
    CreateDirectory(path, attrs, status);
    await SendStatusAsync(requestId, status[0]);
  }

  protected internal async Task RenameAsync(SftpPacket packet) {
    int requestId = packet.pS();
    String oldPath = packet.rK("UTF-8");
    String newPath = packet.rK("UTF-8");
    int flags = 0;
    // The rename flags field exists only for versions above 3; older clients get flags 0.
    if (version > 3) {
      flags = packet.pS();
    }
    int[] status = new int[1];
    RenamePath(oldPath, newPath, flags, status);
    await SendStatusAsync(requestId, status[0]);
  }

  protected internal async Task RemovePathAsync(SftpPacket packet) {
    int requestId = packet.pS();
    String path = packet.rK("UTF-8");
    int[] status = new int[1];
    RemovePath(path, status);
    await SendStatusAsync(requestId, status[0]);
  }

  protected internal async Task RemoveDirectoryAsync(SftpPacket packet) {
    int requestId = packet.pS();
    String path = packet.rK("UTF-8");
    int[] status = new int[1];
    RemoveDirectory(path, status);
    await SendStatusAsync(requestId, status[0]);
  }

  protected internal async Task OpenFileAsync(SftpPacket packet) {
    int requestId = packet.pS();
    String path = packet.rK("UTF-8");
    int access = 0;
    // The desired-access field appears only from version 5 on, so earlier clients open with access
    // 0.
    if (version >= 5) {
      access = packet.pS();
    }
    int flags = packet.pS();
    RemoteFileInfo attrs = new RemoteFileInfo(packet, version);
    int[] status = new int[1];
    String[] handle = new String[] {""};
    OpenFileHandle(path, access, flags, attrs, handle, status);
    if (status[0] != 0) {
      await SendStatusAsync(requestId, status[0]);
      return;
    }
    SftpPacket reply = CreatePacket((byte)102); // SSH_FXP_HANDLE
    reply.rp(requestId);
    reply.rA(handle[0]);
    await SendPacketAsync(reply);
  }

  /// <summary>
  /// Sizes the reply buffer before reading so that the DATA reply never exceeds what the file can
  /// supply; a negative length is refused with 5 (BAD_MESSAGE) before any handle lookup.
  /// </summary>
  protected internal async Task ReadFileAsync(SftpPacket packet) {
    int requestId = packet.pS();
    String handle = packet.pr();
    long offset = packet.pp();
    int length = packet.pS();
    if (length < 0) {
      await SendStatusAsync(requestId, 5);
      return;
    }
    int[] status = new int[1];
    int capacity = length;
    SftpOpenHandle openHandle = FindHandle(handle);
    // An unknown handle, or one for which V() is true, gets an empty buffer; ReadFileData then
    // sets status 9 and the reply is a STATUS.
    if (openHandle == null || openHandle.V()) {
      capacity = 0;
    }
    else if (!openHandle.S() && !ArrayHelper.jQ(openHandle.F())) {
      long remaining = new LocalFileInfo(openHandle.F()).H() - offset;
      capacity = remaining <= 0 ? 0 : (int)Math.Min((long)length, remaining);
    }
    byte[] buffer = new byte[capacity];
    // Only the first count bytes of buffer are sent, so a short read or data replaced by an event
    // handler is sent at its real size.
    int count = ReadFileData(handle, offset, length, buffer, status);
    if (status[0] != 0) {
      await SendStatusAsync(requestId, status[0]);
      return;
    }
    SftpPacket reply = CreatePacket((byte)103); // SSH_FXP_DATA
    reply.rp(requestId);
    reply.H(buffer, 0, count);
    await SendPacketAsync(reply);
  }

  protected internal async Task HandleWriteAsync(SftpPacket packet) {
    int requestId = packet.pS();
    String handle = packet.pr();
    long offset = packet.pp();
    byte[] data = packet.pH();
    int[] status = new int[1];
    await WriteFileAsync(handle, data, offset, status);
    await SendStatusAsync(requestId, status[0]);
  }

  /// <summary>
  /// Handles the hashing extensions. check-file variants hash a range in blocks with an algorithm
  /// chosen from the client's list; md5-hash variants first compare a quick hash of the first 2048
  /// bytes before hashing the range.
  /// </summary>
  protected internal async Task CheckFileAsync(SftpPacket packet) {
    int requestId = packet.pS();
    String extension = packet.pr();
    SftpPacket reply = null;
    if (!extension.Equals("check-file-handle") && !extension.Equals("check-file-name") &&
        !extension.Equals("md5-hash-handle") && !extension.Equals("md5-hash")) {
      await SendStatusAsync(requestId, 8);
      return;
    }
    String algorithm = "";
    String target = packet.pr();
    String localPath = "";
    // The two flags split the four accepted extension names: the md5 forms fix the algorithm, and
    // the handle forms look the target up in the handle table instead of resolving a path.
    bool md5 = extension.Equals("md5-hash-handle") || extension.Equals("md5-hash");
    bool byHandle = extension.Equals("check-file-handle") || extension.Equals("md5-hash-handle");
    long fileSize = 0;
    SftpOpenHandle handle = null;
    if (byHandle) {
      handle = FindHandle(target);
      if (handle == null) {
        await SendStatusAsync(requestId, 9);
        return;
      }
      if (handle.V()) {
        await SendStatusAsync(requestId, 24);
        return;
      }
      localPath = handle.F();
      if (ArrayHelper.jQ(localPath)) {
        await SendStatusAsync(requestId, 8);
        return;
      }
      fileSize = new LocalFileInfo(localPath).H();
    }
    else {
      localPath = ResolveLocalPath(ResolvePath(target));
      LocalFileInfo file = new LocalFileInfo(localPath);
      if (file.uS()) {
        await SendStatusAsync(requestId, 24);
        return;
      }
      if (!file.q()) {
        await SendStatusAsync(requestId, 10);
        return;
      }
      fileSize = file.H();
    }
    if (md5) {
      algorithm = "md5";
    }
    else {
      // The first proposed name found within the supported list string is taken; if none matches,
      // status 4 is sent with a message listing the supported algorithms.
      String[] algorithms = ArrayHelper.Wd(packet.pr(), ",");
      for (int i = 0; i < algorithms.Length; i++) {
        if ("sha256,sha224,sha384,sha512,sha1,md5".IndexOf(algorithms[i], StringComparison.Ordinal) >= 0) {
          algorithm = algorithms[i];
          break;
        }
      }
    }
    if (algorithm.Length == 0) {
      lastMessage = "Unsupported hash algorithms proposed. Supported hash algorithms: sha256,sha224,sha384,sha512,sha1,md5";
      await SendStatusAsync(requestId, 4);
      return;
    }
    long offset = packet.pp();
    long length = packet.pp();
    // A length of 0 means up to the end of the file: offset 100 in a 1000-byte file hashes 900
    // bytes. Any range past the end is refused with status 4.
    if (length == 0) length = fileSize - offset;
    if (offset + length > fileSize) {
      lastMessage = "Hash data more than file size.";
      await SendStatusAsync(requestId, 4);
      return;
    }
    ByteWriter hash = new ByteWriter();
    if (md5) {
      String quickHash = packet.pr();
      if (fileSize == 0) {
        await SendStatusAsync(requestId, 8);
        return;
      }
      // The quick hash covers at most the first 2048 bytes; a 500-byte file is hashed in full.
      // Empty files were already refused with 8 just above.
      int quickLength = fileSize < 2048 ? (int)fileSize : 2048;
      try {
        hash.E(await SftpPacketFactory.b(localPath, 0, quickLength, algorithm));
      }
      catch (Exception) {
        await SendStatusAsync(requestId, 4);
        return;
      }
      // The requested range is hashed only when the client's quick hash equals the string from the
      // first-block hash; otherwise the writer's b() is called instead of hashing the range.
      if (quickHash.Equals(hash.E())) {
        try {
          hash.c(await SftpPacketFactory.b(localPath, offset, length, algorithm));
        }
        catch (Exception) {
          await SendStatusAsync(requestId, 4);
          return;
        }
      }
      else {
        hash.b();
      }
      reply = CreatePacket((byte)201); // SSH_FXP_EXTENDED_REPLY
      reply.rp(requestId);
      reply.rA("md5-hash");
      reply.rA(hash.E());
    }
    else {
      int blockSize = packet.pS();
      try {
        // Rounds up to whole blocks; the last block takes what remains. Length 10000 with block
        // size 4096 gives 3 blocks of 4096, 4096 and 1808 bytes, and a block size of 0 hashes the
        // whole range as one block.
        int blockCount = blockSize == 0 ? 1 : (int)((length + blockSize - 1) / blockSize);
        for (int i = 0; i < blockCount; i++) {
          if (i == blockCount - 1) {
            hash.E(await SftpPacketFactory.b(localPath, offset + (long)i * blockSize, length - (long)i * blockSize, algorithm));
          }
          else {
            hash.E(await SftpPacketFactory.b(localPath, offset + (long)i * blockSize, blockSize, algorithm));
          }
        }
      }
      catch (Exception) {
        await SendStatusAsync(requestId, 4);
        return;
      }
      reply = CreatePacket((byte)201); // SSH_FXP_EXTENDED_REPLY
      reply.rp(requestId);
      reply.rA(algorithm);
      reply.H(hash.c());
    }
    await SendPacketAsync(reply);
  }

  /// <summary>
  /// Only an active WorkingPath makes new channels SFTP channels, sized with a 4096-byte buffer and
  /// given maxVersion and the event sink's J() value; otherwise the base class creates the channel.
  /// </summary>
  protected internal override Channel CreateChannel(SshSession2 session, String type, String name) {
    if (ArrayHelper.jQ(WorkingPath)) {
      return base.CreateChannel(session, type, name);
    }
    SftpSession2 channel = new SftpSession2(session, type, name);
    channel.ResizeBuffers(4096);
    channel.SetRetryCount(maxVersion);
    channel.SetResponseBytes(ArrayHelper.jb(eventSink.J()));
    return channel;
  }

  /// <summary>
  /// Clearing WorkingPath when its own channel closes makes GetChannel return null and sends later
  /// channels through the base path.
  /// </summary>
  protected internal override async Task SendChannelCloseAsync(Channel channel) {
    if (ArrayHelper.WQ(WorkingPath, channel.F())) {
      WorkingPath = "";
    }
    await base.SendChannelCloseAsync(channel);
  }

  /// <summary>
  /// Data on the SFTP channel is fed into the local packet reader instead of the base handling, so
  /// outgoing channel data of this session is parsed as incoming SFTP requests.
  /// </summary>
  protected internal override async Task SendChannelDataAsync(Channel channel, SftpPacket packet) {
    if (WorkingPath.Equals(channel.F())) {
      await WriteBytesAsync2(packet.pH());
    }
    else {
      await base.SendChannelDataAsync(channel, packet);
    }
  }

  /// <summary>
  /// Clamps length to the bytes left in source after index and returns the count actually copied,
  /// which callers add to their offset.
  /// </summary>
  private int CopyBytes(byte[] source, int index, byte[] dest, int destIndex, int length) {
    length = Math.Min(source.Length - index, length);
    Array.Copy(source, index, dest, destIndex, length);
    return length;
  }

  protected internal async Task WriteBytesAsync2(byte[] data) {
    await ProcessIncomingBytesAsync(data);
  }

  /// <summary>
  /// Rebuilds packets from arbitrarily split input. A 9-byte packet can arrive as its 4 length
  /// bytes plus 3 body bytes in one call and the remaining 6 in the next; state carries over in the
  /// reader fields, and several packets in one call are each dispatched in turn.
  /// </summary>
  protected internal async Task ProcessIncomingBytesAsync(byte[] data) {
    int remaining = data.Length;
    int offset = 0;
    int count = 0;
    while (remaining > 0) {
      if (readState == 0) {
        count = Math.Min(remaining, 4 - lengthBytesRead);
        offset += CopyBytes(data, offset, lengthBuffer, lengthBytesRead, count);
        lengthBytesRead += count;
        remaining -= count;
        if (lengthBytesRead < 4) {
          continue;
        }
        // The length is taken from the four collected bytes and excludes the prefix itself; a
        // value outside 0 to 262144 throws before any buffer is allocated.
        packetLength = ArrayHelper.WG(lengthBuffer, 0);
        // A length below 0 or above 256 KiB (the usual limit of SFTP servers) is refused.
        if (packetLength < 0 || packetLength > 262144) {
          throw new SshException(1014, "Invalid packet.");
        }
        // The buffer only grows, so after a large packet it stays large for the rest of the
        // session.
        if (packetLength > packetBuffer.Length) {
          packetBuffer = new byte[packetLength];
        }
        packetBytesRead = 0;
        readState = 1;
        continue;
      }

      count = Math.Min(remaining, packetLength - packetBytesRead);
      offset += CopyBytes(data, offset, packetBuffer, packetBytesRead, count);
      packetBytesRead += count;
      remaining -= count;

      // The reader is reset to state 0 before dispatch, and dispatch is awaited before more bytes
      // are copied, so packetBuffer is not overwritten while a packet is handled. A zero-length
      // body is dispatched only once further bytes arrive.
      if (packetBytesRead == packetLength) {
        SftpPacket packet = new SftpPacket(packetBuffer, 0, packetLength);
        packet.E();
        lengthBytesRead = 0;
        readState = 0;
        await DispatchPacketAsync(packet);
      }
    }
  }

  /// <summary>
  /// Gives the handle the next generated id through r and stores it in the table under the key E()
  /// returns.
  /// </summary>
  private void AddHandle(SftpOpenHandle handle) {
    handle.r(NextHandleId());
    BufferPool.j(handles, handle.E(), handle);
  }

  private void AddHandle(SftpOpenHandle handle, String id) {
    handle.r(id);
    BufferPool.j(handles, handle.E(), handle);
  }

  /// <summary>
  /// Returns null for an unknown id, which callers report as status 9 (INVALID_HANDLE).
  /// </summary>
  protected internal SftpOpenHandle FindHandle(String id) {
    return (SftpOpenHandle)BufferPool.w(handles, id);
  }

  /// <summary>
  /// Calls H() on the first handle whose F() equals the local path and returns true; an exception
  /// ends the search with false, and the handle stays in the table either way.
  /// </summary>
  public bool CloseMatchingHandle(String path) {
    IEnumerator keys = BufferPool.g(handles);
    while (keys.MoveNext()) {
      SftpOpenHandle handle = (SftpOpenHandle)BufferPool.w(handles, keys.Current);
      if (handle.F().Equals(path)) {
        try {
          handle.H();
          return true;
        }
        catch (Exception) {
          break;
        }
      }
    }
    return false;
  }

  private void RemoveHandle(SftpOpenHandle handle) {
    handles.Remove(handle.E());
  }

  /// <summary>
  /// Any exception stops the loop, but the table is still cleared, so no handle id stays reachable
  /// after a disconnect.
  /// </summary>
  private void CloseAllHandles() {
    IEnumerator keys = BufferPool.g(handles);
    try {
      while (keys.MoveNext()) {
        String key = (String)keys.Current;
        SftpOpenHandle handle = (SftpOpenHandle)BufferPool.w(handles, key);
        handle.H();
      }
    }
    catch (Exception) {
    }
    handles.Clear();
  }

  /// <summary>
  /// Produces the virtual path used in events: relative paths are joined onto the root directory,
  /// confinement to the root applies when restrictToRoot is set, and SftpPacketFactory.c gives the
  /// final form.
  /// </summary>
  protected internal String ResolvePath(String path) {
    if (!SftpPacketFactory.L(path)) {
      path = SftpPacketFactory.W(GetRootDirectory(), path, true);
    }
    if (restrictToRoot && SftpPacketFactory.V(path, GetRootDirectory())) {
      path = GetRootDirectory();
    }
    return SftpPacketFactory.c(path);
  }

  /// <summary>
  /// Shares its first two steps with ResolvePath but finishes by combining localRoot with the path
  /// through SftpPacketFactory.b, giving the file system path used for local work.
  /// </summary>
  protected internal String ResolveLocalPath(String path) {
    if (!SftpPacketFactory.L(path)) {
      path = SftpPacketFactory.W(GetRootDirectory(), path, true);
    }
    if (restrictToRoot && SftpPacketFactory.V(path, GetRootDirectory())) {
      path = GetRootDirectory();
    }
    return SftpPacketFactory.b(GetAllowedKex(), path);
  }

  /// <summary>
  /// Status reports are delivered as an SshException carrying the code and text, so both reach the
  /// sink through ReportError.
  /// </summary>
  public override void NotifyStatus(int code, String text) { ReportError(new SshException(code, text)); }

  // The error event, under the name the handlers call (it hides the inherited member R).
  private void R(int code, String message) { NotifyStatus(code, message); }

  /// <summary>
  /// The event passes base.GetConnectionName(), not this class's GetConnectionName, which returns
  /// WorkingPath.
  /// </summary>
  public void ReportError(SshException error) {
    if (eventSink != null) {
      eventSink.O(base.GetConnectionName(), error.d(), error.a());
    }
  }

  /// <summary>
  /// Closes every handle before the base class proceeds with the code and message.
  /// </summary>
  public override async Task ForwardAsync(int code, String message) {
    CloseAllHandles();
    await base.ForwardAsync(code, message);
  }

  /// <summary>
  /// The event handler fills accept and may supply a root path; only an accepted login sets the
  /// root directory and the session id, which later events receive as the user.
  /// </summary>
  protected internal override void SendAuthStatus(String user, String service, String authMethod, String authParam, bool[] accept, bool[] partialSuccess, String[] availableMethods, String keyAlgorithm) {
    String[] rootPath = new String[] {""};
    if (eventSink != null) {
      eventSink.E(base.GetConnectionName(), user, service, authMethod, authParam, accept, partialSuccess, availableMethods, rootPath, keyAlgorithm);
    }
    if (accept[0]) {
      SetServerCaKey(rootPath[0]);
      SetSessionId(user);
    }
  }

  /// <summary>
  /// Compose paths are merged into the path before it is resolved; the event handler may rewrite
  /// resolved[0] and set status.
  /// </summary>
  public void ResolveRealPath(String path, int control, String[] composePaths, String[] resolved, int[] status) {
    path = ResolvePath(SftpPacketFactory.S(path, composePaths));
    resolved[0] = path;
    NotifyEntryNames(base.GetConnectionName(), GetSessionId2(), path, control, resolved, status);
  }

  /// <summary>
  /// With a handle, the stored path from L() is used and an unknown id gives 9 at once. Local
  /// attributes are read first, then the event may adjust attrs and status, and AdjustAttributes
  /// runs last so that file-type bits also cover values the event supplied.
  /// </summary>
  public void StatPath(String name, bool isHandle, int flags, RemoteFileInfo attrs, int[] status) {
    String path = null;
    if (isHandle) {
      SftpOpenHandle handle = FindHandle(name);
      if (handle == null) {
        status[0] = 9;
        return;
      }
      path = handle.L();
    }
    else {
      path = ResolvePath(name);
    }
    // A missing local file becomes 2 (NO_SUCH_FILE), but the event still runs and may override the
    // status.
    if (GetEnvironment2()) {
      try {
        String localPath = ResolveLocalPath(path);
        if (!SftpPacketFactory.a(localPath, attrs, version, caseSensitive)) {
          status[0] = 2;
        }
      }
      catch (SshException e) {
        status[0] = 2;
        ReportError(e);
      }
    }
    // Cleared here so that an event handler's SetPendingName during this event is the only source
    // of the next long name.
    pendingName = "";
    NotifyStatAttributes(base.GetConnectionName(), GetSessionId2(), path, flags, attrs, status);
    AdjustAttributes(attrs);
  }

  /// <summary>
  /// Refuses unknown handles with 9. For handles where g() is false, the attributes are passed to J
  /// and success is returned without events or file access; otherwise the before-event can refuse,
  /// then local attributes are set and the after-event runs.
  /// </summary>
  public void SetStat(String name, bool isHandle, RemoteFileInfo attrs, int[] status) {
    String path = null;
    if (isHandle) {
      SftpOpenHandle handle = FindHandle(name);
      if (handle == null) {
        status[0] = 9;
        return;
      }
      if (!handle.g()) {
        handle.J(attrs);
        return;
      }
      path = handle.L();
    }
    else {
      path = ResolvePath(name);
    }
    // A nonzero status from the before-event skips both the local work and the after-event.
    NotifyFileOperation(base.GetConnectionName(), GetSessionId2(), path, attrs, true, status);
    if (status[0] != 0) return;
    ApplyLocalAttributes(attrs, status, path);
    NotifyFileOperation(base.GetConnectionName(), GetSessionId2(), path, attrs, false, status);
  }

  /// <summary>
  /// An SshException maps to 2 and any other exception to 4, and both are reported to the sink;
  /// without a local root this does nothing and the status is kept.
  /// </summary>
  private void ApplyLocalAttributes(RemoteFileInfo attrs, int[] status, String path) {
    if (GetEnvironment2()) {
      try {
        String localPath = ResolveLocalPath(path);
        SftpPacketFactory.U(localPath, attrs);
      }
      catch (SshException e) {
        status[0] = 2;
        ReportError(e);
      }
      catch (Exception e) {
        status[0] = 4;
        String message = e.Message;
        ReportError(new SshException(2003, message));
      }
    }
  }

  /// <summary>
  /// The directory is created by uX() and then SetStat applies the requested attributes; SetStat
  /// resolves the already resolved path a second time.
  /// </summary>
  public void CreateDirectory(String path, RemoteFileInfo attrs, int[] status) {
    path = ResolvePath(path);
    NotifyCreateDirectory(base.GetConnectionName(), GetSessionId2(), path, attrs, true, status);
    if (status[0] != 0) return;
    if (GetEnvironment2()) {
      try {
        String localPath = ResolveLocalPath(path);
        LocalFileInfo dir = new LocalFileInfo(localPath);
        dir.uX();
        // Failures here and in SetStat's local step can leave status nonzero, but the after-event
        // below still runs with that status.
        SetStat(path, false, attrs, status);
      }
      catch (Exception e) {
        String message = "Could not create directory \"" + path + "\": " + SshException.E(e);
        status[0] = 2;
        R(2002, message);
      }
    }
    NotifyCreateDirectory(base.GetConnectionName(), GetSessionId2(), path, attrs, false, status);
  }

  /// <summary>
  /// A false result from W() becomes 22 (CANNOT_DELETE), while an SshException becomes 2; the
  /// after-event sees either code.
  /// </summary>
  public void RemoveDirectory(String path, int[] status) {
    path = ResolvePath(path);
    NotifyClosed(base.GetConnectionName(), GetSessionId2(), path, true, status);
    if (status[0] != 0) return;
    if (GetEnvironment2()) {
      try {
        String localPath = ResolveLocalPath(path);
        LocalFileInfo dir = new LocalFileInfo(localPath);
        if (!dir.W()) {
          status[0] = 22;
        }
      }
      catch (SshException e) {
        status[0] = 2;
        ReportError(e);
      }
    }
    NotifyClosed(base.GetConnectionName(), GetSessionId2(), path, false, status);
  }

  public void OpenDirectory(String path, String[] handleId, int[] status) {
    try {
      path = ResolvePath(path);
      // Clears any stale entry list before the before-event, and later after use, so a list never
      // leaks into another directory.
      SetAttributeNames(EmptyStrings);
      NotifyDirectoryOperation(base.GetConnectionName(), GetSessionId2(), path, true, status);
      if (status[0] != 0) return;
      SftpOpenHandle handle = new SftpOpenHandle(path, true);
      if (GetEnvironment2()) {
        String localPath = ResolveLocalPath(path);
        handle.b(localPath);
        // With listAllEntries true the second argument is 0, otherwise 1; E()'s return value
        // becomes the status.
        status[0] = handle.E(0, listAllEntries ? 0 : 1, null, version);
      }
      else {
        handle.U();
      }
      // Reset just before the after-event so that entryNamesSet shows whether that event supplied
      // a list through SetAttributeNames.
      entryNamesSet = false;
      NotifyDirectoryOperation(base.GetConnectionName(), GetSessionId2(), path, false, status);
      if (status[0] == 0) {
        // An event-supplied list, even an empty one, is handed to the handle through W.
        if (entryNamesSet) {
          handle.W(GetAllowedKeyTypes());
          handle.U();
        }
        AddHandle(handle);
        SetAttributeNames(EmptyStrings);
        handleId[0] = handle.E();
      }
    }
    catch (SshException e) {
      // Both exception paths report 4 (FAILURE), store the text with SetBannerText for the sink,
      // and raise the error event; no handle is added.
      status[0] = 4;
      SetBannerText(e.a());
      R(e.d(), e.a());
    }
    catch (Exception e) {
      String message = "Could not get directory listing: " + SshException.E(e);
      status[0] = 4;
      SetBannerText(message);
      R(-1, message);
    }
  }

  public void SetHandleAttributes(String handleId, String[] name, RemoteFileInfo attrs, int[] status) {
    SftpOpenHandle handle = FindHandle(handleId);
    if (handle == null || !handle.V()) {
      status[0] = 9;
    }
    else if (handle.d(name, attrs, caseSensitive)) {
      String path = SftpPacketFactory.W(handle.L(), name[0], true);
      StatPath(path, false, 0, attrs, status);
      AdjustAttributes(attrs);
    }
    else {
      status[0] = 1;
    }
  }

  /// <summary>
  /// Opens through the before-event, the local open and the after-event, then registers the handle.
  /// Handle ids come from the event handler, from NextHandleId or from AddHandle, and on any
  /// failure the finally block undoes local effects.
  /// </summary>
  public void OpenFileHandle(String path, int access, int flags, RemoteFileInfo attrs, String[] handleId, int[] status) {
    SftpOpenHandle handle = null;
    bool existed = true;
    try {
      path = ResolvePath(path);
      NotifyOpenFileOperation(base.GetConnectionName(), GetSessionId2(), path, access, flags, attrs, handleId, true, status);
      if (status[0] != 0) return;
      handle = new SftpOpenHandle(path, false);
      if (GetEnvironment2()) {
        String localPath = ResolveLocalPath(path);
        handle.b(localPath);
        // Records through q() whether the local file existed before the open; the finally block
        // uses it to tell a newly created file apart from one that already existed.
        existed = new LocalFileInfo(localPath).q();
        status[0] = handle.E(access, flags, attrs, version);
        if (status[0] == 0) {
          // An id the before-event placed in handleId is kept; otherwise a generated one is
          // assigned so that the after-event already sees the final id.
          if (ArrayHelper.jQ(handleId[0])) handleId[0] = NextHandleId();
          handle.r(handleId[0]);
        }
      }
      else {
        handle.U();
      }
      NotifyOpenFileOperation(base.GetConnectionName(), GetSessionId2(), path, access, flags, attrs, handleId, false, status);
      // Without a local root and without an event-supplied id, AddHandle generates the id here and
      // it is returned to the caller.
      if (status[0] == 0) {
        if (!ArrayHelper.jQ(handleId[0])) {
          AddHandle(handle, handleId[0]);
        }
        else {
          AddHandle(handle);
          handleId[0] = handle.E();
        }
      }
    }
    catch (SshException e) {
      status[0] = 4;
      SetBannerText(e.a());
      R(e.d(), e.a());
    }
    catch (Exception e) {
      String message = "Could not open file: " + SshException.E(e);
      SetBannerText(message);
      status[0] = 4;
      R(-1, message);
    }
    finally {
      // Runs only on a nonzero status: H() is called on the handle and, if q was false before the
      // open but is true now, W() is called on the file. Exceptions here are swallowed so the
      // original status is kept.
      if (status[0] != 0 && handle != null) {
        try {
          handle.H();
          LocalFileInfo file = new LocalFileInfo(handle.F());
          if (!existed && file.q()) {
            file.W();
          }
        }
        catch (Exception) {
        }
      }
    }
  }

  /// <summary>
  /// Unknown ids give 9. Otherwise the handle is removed from the table before the closing event
  /// fires, so the event cannot look it up again.
  /// </summary>
  public void CloseHandle(String handleId, int[] status) {
    SftpOpenHandle handle = FindHandle(handleId);
    if (handle == null) {
      status[0] = 9;
    }
    else {
      handle.H();
      // When c() returns attributes, they are applied to the local file after H(); a failure there
      // leaves status nonzero and the closing event receives it.
      RemoteFileInfo attrs = handle.c();
      if (attrs != null) {
        ApplyLocalAttributes(attrs, status, handle.L());
      }
      RemoveHandle(handle);
      NotifyRenamePath(base.GetConnectionName(), GetSessionId2(), handle.L(), handle.E(), status);
    }
  }

  /// <summary>
  /// Returns the number of bytes placed in buffer. When S() is false the data is read at offset, 0
  /// bytes read becomes 1 (EOF), and I/O errors become 4; the read event may then supply different
  /// data through SetResultData.
  /// </summary>
  public int ReadFileData(String handleId, long offset, int length, byte[] buffer, int[] status) {
    resultData = Defaults.Empty;
    SftpOpenHandle handle = FindHandle(handleId);
    if (handle == null || handle.V()) {
      status[0] = 9;
      return 0;
    }
    int count = 0;
    byte[] original;
    // When S() is true no local read happens, so count stays 0 unless the event handler supplies
    // data.
    if (!handle.S()) {
      if (!handle.x()) {
        status[0] = 9;
        return 0;
      }
      try {
        count = handle.L(buffer, offset);
        if (count == 0) {
          status[0] = 1;
        }
        else {
          // A full buffer is kept as resultData itself; a short read stores the range from
          // ArrayHelper.L instead.
          resultData = count == buffer.Length ? buffer : ArrayHelper.L(buffer, 0, count);
        }
      }
      catch (IOException e) {
        String message = "Can't read from file \"" + handle.L() + "\": " + SshException.E(e);
        R(305, message);
        status[0] = 4;
        SetBannerText(message);
      }
    }
    // A reference comparison detects whether the event replaced resultData; the replacement is
    // copied into buffer, so it must not be longer than buffer.
    original = resultData;
    NotifyReadPath(base.GetConnectionName(), GetSessionId2(), handleId, offset, length, status);
    if (original != resultData) {
      count = resultData.Length;
      Array.Copy(resultData, 0, buffer, 0, count);
    }
    return count;
  }

  /// <summary>
  /// Exposes the incoming data through resultData for the events, and refuses unknown handles or
  /// those failing V() or o() with 9. The before-event can refuse the write; the after-event always
  /// runs once the handle checks pass.
  /// </summary>
  public async Task WriteFileAsync(String handleId, byte[] data, long offset, int[] status) {
    resultData = data;
    SftpOpenHandle handle = FindHandle(handleId);
    if (handle == null || handle.V()) {
      status[0] = 9;
      return;
    }
    // When S() is true the write skips the before-event and the local write, and only the
    // after-event runs.
    if (!handle.S()) {
      if (!handle.o()) {
        status[0] = 9;
        return;
      }
      NotifyWriteRange(base.GetConnectionName(), GetSessionId2(), handleId, offset, true, status);
      if (status[0] != 0) return;
      try {
        handle.x(data, offset);
      }
      catch (IOException e) {
        String message = "Can't write to file \"" + handle.L() + "\": " + SshException.E(e);
        R(304, message);
        status[0] = 4;
        SetBannerText(message);
      }
    }
    NotifyWriteRange(base.GetConnectionName(), GetSessionId2(), handleId, offset, false, status);
  }

  /// <summary>
  /// Both paths are resolved before the events, so handlers see virtual paths. A false result from
  /// i() becomes 4 with an explanatory banner text, while an SshException becomes 2.
  /// </summary>
  public void RenamePath(String oldPath, String newPath, int flags, int[] status) {
    oldPath = ResolvePath(oldPath);
    newPath = ResolvePath(newPath);
    NotifyRename(base.GetConnectionName(), GetSessionId2(), oldPath, newPath, flags, true, status);
    if (status[0] != 0) return;
    if (GetEnvironment2()) {
      try {
        String localOldPath = ResolveLocalPath(oldPath);
        String localNewPath = ResolveLocalPath(newPath);
        LocalFileInfo file = new LocalFileInfo(localOldPath);
        if (!file.i(new LocalFileInfo(localNewPath))) {
          status[0] = 4;
          SetBannerText("Cannot rename file \"" + oldPath + "\" to \"" + newPath + "\".");
        }
      }
      catch (SshException e) {
        status[0] = 2;
        ReportError(e);
      }
    }
    NotifyRename(base.GetConnectionName(), GetSessionId2(), oldPath, newPath, flags, false, status);
  }

  /// <summary>
  /// When W() fails and retryDeleteAfterClose is set, an open handle on the same local path is
  /// closed and the removal retried once; success then sets the status back to 0, and any other
  /// outcome gives 4.
  /// </summary>
  public void RemovePath(String path, int[] status) {
    path = ResolvePath(path);
    NotifyRemovePath(base.GetConnectionName(), GetSessionId2(), path, true, status);
    if (status[0] != 0) return;
    if (GetEnvironment2()) {
      try {
        String deletePath = ResolveLocalPath(path);
        LocalFileInfo file = new LocalFileInfo(deletePath);
        if (!file.W()) {
          if (retryDeleteAfterClose && CloseMatchingHandle(deletePath) && file.W()) {
            status[0] = 0;
          }
          else {
            status[0] = 4;
          }
        }
      }
      catch (SshException e) {
        status[0] = 4;
        SetBannerText(e.a());
        ReportError(e);
      }
    }
    NotifyRemovePath(base.GetConnectionName(), GetSessionId2(), path, false, status);
  }

  /// <summary>
  /// Each Notify helper forwards its arguments to the matching sink method only when a sink exists;
  /// the status array is shared, so handlers report results by writing status[0].
  /// </summary>
  protected internal void NotifyEntryNames(String connectionId, String user, String path, int control, String[] resolved, int[] status) {
    if (eventSink != null) {
      eventSink.n(connectionId, user, path, control, resolved, status);
    }
  }

  protected internal void NotifyStatAttributes(String connectionId, String user, String path, int flags, RemoteFileInfo attrs, int[] status) {
    if (eventSink != null) {
      eventSink.g(connectionId, user, path, flags, attrs, status);
    }
  }

  protected internal void NotifyFileOperation(String connectionId, String user, String path, RemoteFileInfo attrs, bool beforeExec, int[] status) {
    if (eventSink != null) {
      eventSink.S(connectionId, user, path, attrs, beforeExec, status);
    }
  }

  protected internal void NotifyCreateDirectory(String connectionId, String user, String path, RemoteFileInfo attrs, bool beforeExec, int[] status) {
    if (eventSink != null) {
      eventSink.m(connectionId, user, path, attrs, beforeExec, status);
    }
  }

  protected internal void NotifyClosed(String connectionId, String user, String path, bool beforeExec, int[] status) {
    if (eventSink != null) {
      eventSink.H(connectionId, user, path, beforeExec, status);
    }
  }

  protected internal void NotifyDirectoryOperation(String connectionId, String user, String path, bool beforeExec, int[] status) {
    if (eventSink != null) {
      eventSink.S(connectionId, user, path, beforeExec, status);
    }
  }

  protected internal void NotifyOpenFileOperation(String connectionId, String user, String path, int access, int flags, RemoteFileInfo attrs, String[] handleId, bool beforeExec, int[] status) {
    if (eventSink != null) {
      eventSink.i(connectionId, user, path, access, flags, attrs, handleId, beforeExec, status);
    }
  }

  protected internal void NotifyRenamePath(String connectionId, String user, String path, String handleId, int[] status) {
    if (eventSink != null) {
      eventSink.r(connectionId, user, path, handleId, status);
    }
  }

  protected internal void NotifyReadPath(String connectionId, String user, String handleId, long offset, int length, int[] status) {
    if (eventSink != null) {
      eventSink.w(connectionId, user, handleId, offset, length, status);
    }
  }

  protected internal void NotifyWriteRange(String connectionId, String user, String handleId, long offset, bool beforeExec, int[] status) {
    if (eventSink != null) {
      eventSink.J(connectionId, user, handleId, offset, beforeExec, status);
    }
  }

  protected internal void NotifyRename(String connectionId, String user, String oldPath, String newPath, int flags, bool beforeExec, int[] status) {
    if (eventSink != null) {
      eventSink.W(connectionId, user, oldPath, newPath, flags, beforeExec, status);
    }
  }

  protected internal void NotifyRemovePath(String connectionId, String user, String path, bool beforeExec, int[] status) {
    if (eventSink != null) {
      eventSink.U(connectionId, user, path, beforeExec, status);
    }
  }
}
}
