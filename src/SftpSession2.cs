/*
 * Runs SFTP operations over one SSH channel, on the client side or for a server session. Each
 * operation becomes a request built by CreateRequest, which snapshots the current settings and
 * joins the request list. Its step method sends packets and records their request ids.
 * ProcessReceivedDataAsync rebuilds length-prefixed packets from channel data, and EnqueuePacket
 * or RoutePackets hands each packet to the request that holds its id. Synchronous callers drive
 * one request to its end, while StartSessionAsync advances every pending request one step per
 * FinishAsync round. File handles can stay open in a two-table cache keyed by path and flag;
 * SweepCache, ProcessInputAsync and qe take them out, and WriteBytesAsync queues a CLOSE for each
 * one closed.
 */
namespace SshClient {
using System;
using System.Collections;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;



// The SFTP channel: the Sshplex SFTP channel (created by the engine, ExecutionContext, with its
// channel id), the channel TransferSession opens for UseSFTPChannel and the channel of an SFTP
// server (both with their session). Each operation is a request (SftpSessionState) in the request
// list: SentCount is its kind, Retries its step (99 done). A request runs synchronously
// (ProcessRequestAsync drives the channel until it is done) or asynchronously: then it returns its
// operation id at once, DoEvents takes it step by step (FinishAsync) and its completion event
// ends it. Replies are routed by their request id to the request that sent it.
internal sealed partial class SftpSession2:ScpCommandBase {
  // The settings, under the names the request bodies read them by.
  private string delimiter = "";              // RemotePath
  private string localPath = "";              // RemoteFile
  private string password = "";               // LocalFile
  private long fileSize = 0L;                 // StartByte: used by the next transfer, then 0 again
  private bool preserveTimes = false;         // Overwrite
  private bool overwrite = false;             // PreserveFileTime
  private bool keepAlive = false;             // RealTimeUpload
  private int maxPacketSize = 0;              // RealTimeUploadAgeLimit (seconds)
  private bool isCompressed = false;          // AllowBackslashInName
  private bool autoReconnect = false;         // GetSymLinkAttrs (LSTAT rather than STAT)
  private int fileAccessMode = 6;             // ProtocolVersion: the highest version offered
  private int chunkSize = 32768;              // MaxFileData
  private int maxRetries = 32;                // MaxOutstandingPackets
  private int priority = 0;                   // TransferMode (1: ASCII, line ends converted)
  private long fileOffset = 0L;               // TransferredDataLimit (0: none)
  private int bufferSize = 0;                 // the control byte of a REALPATH request (2 or 3; else none)
  /// <summary>
  /// Copied into each new request as CurrentPath.
  /// </summary>
  private string domainName = "";
  /// <summary>
  /// Copied into each new request as RemotePath; the request's HostName, not this, carries the
  /// RemotePath setting.
  /// </summary>
  private string groupName = "";
  /// <summary>
  /// Copied into each new request as IsReady.
  /// </summary>
  private bool allowRedirect = true;
  private IDataStream preHandler = null;      // DownloadStream
  private IDataStream destinationInfo = null; // UploadStream
  private byte[] commandBytes = Defaults.afq; // LocalEOL
  private byte[] receiveBuffer = Defaults.afo; // ServerEOL (the server's "newline" extension sets it)
  private string authToken = "";              // SftpServerExec: a command run in place of the sftp subsystem
  private bool useCompression = true;         // resolve RemotePath with REALPATH when the channel opens
  private string fileTimeFormat = "";
  private bool ignoreFileMaskCasing = true;
  private string fileMaskDelimiter = "";
  private int cacheSweepInterval = 2000;      // ms an unused cached handle stays open

  // The engine the channel runs for (ExecutionContext, or TransferSession with UseSFTPChannel),
  // and its sync root, pulsed after each request sent.
  private ISftpSession serverEndpoint = null;
  private object boundSource = null;
  // The server session of a server channel.
  private ISftpHost listenerInfo = null;
  /// <summary>
  /// False only when the session given to the constructor is an ISftpHost; the name-only
  /// constructor leaves it true.
  /// </summary>
  private bool isClientSide = true;
  /// <summary>
  /// Starts at 0. Code here reads it to choose the NAME entry layout (longname only up to 3) and
  /// FSETSTAT or SETSTAT (4 and up); GetNegotiatedProtocolVersion returns it.
  /// </summary>
  private int protocolVersionNumber = 0;
  private int sequenceNumber = 0;
  // Packet framing: the length field (headerBuffer, headerIndex), then the packet.
  private byte[] headerBuffer = new byte[4];
  /// <summary>
  /// Number of length bytes gathered so far for the current packet (0 to 4); a length can arrive
  /// split across channel data calls.
  /// </summary>
  private int headerIndex = 0;
  /// <summary>
  /// Decoded body length of the packet being gathered; receiveLength counts the body bytes copied
  /// so far.
  /// </summary>
  private int headerLength = 0;
  private int receiveLength = 0;
  /// <summary>
  /// Framing phase: 0 while reading the 4-byte length, 1 while reading the body.
  /// </summary>
  private int bufferIndex = 0;
  /// <summary>
  /// Body buffer, reused for every packet and only replaced when a longer packet arrives.
  /// </summary>
  private byte[] receiveBuffer2 = new byte[0];
  // Replies no request waits for (the VERSION reply), the requests, and the handles kept open
  // (key: path and flag) with the time each was last used.
  private ByteQueue queuedPackets = new ByteQueue();
  /// <summary>
  /// The request list: step methods add and remove requests here, and FindRequest searches it in
  /// order.
  /// </summary>
  private ByteQueue chunkBuffers = new ByteQueue();
  /// <summary>
  /// Both tables use the key path + flag.ToString(), e.g. "/d/f.txtTrue" for a read handle and
  /// "/d/f.txtFalse" for a write handle.
  /// </summary>
  private Hashtable responseCache = new Hashtable();
  private Hashtable cacheTimes = new Hashtable();
  // The attributes the last QueryAttributes returned.
  private RemoteFileInfo readerCache = null;
  // Free and total space from the last space query.
  private long receivedBytes = 0L;
  private long droppedBytes = 0L;
  private long lastActivityTicks = 0L;
  // The directory handle qi opens and pd closes.
  private byte[] directoryHandle = null;
  private string sessionLabel = "";

  /// <summary>
  /// Leaves serverEndpoint, listenerInfo and boundSource null and isClientSide true.
  /// </summary>
  public SftpSession2(string name) : base(name) {
  }

  public SftpSession2(SshSession2 session, string type, string name) : base(session, type, name) {
    // A session that is also an ISftpHost makes this a server channel; an ISftpSession session
    // becomes serverEndpoint, which receives the events and errors.
    listenerInfo = session as ISftpHost;
    isClientSide = listenerInfo == null;
    serverEndpoint = session as ISftpSession;
    boundSource = session.age;
  }

  public long GetStartByte() { return fileSize; }
  public void SetStartByte(long value) { fileSize = value; }
  public bool IsOverwrite() { return preserveTimes; }
  public void SetOverwrite(bool value) { preserveTimes = value; }
  public string GetLocalFile() { return password; }
  /// <summary>
  /// A null argument is stored as an empty string, here and in the other string setters.
  /// </summary>
  public void SetLocalFile(string value) { password = value ?? ""; }
  public string GetRemoteFile() { return localPath; }
  public void SetRemoteFile(string value) { localPath = value ?? ""; }
  public string GetRemotePath() { return delimiter; }
  public void SetRemotePath(string value) { delimiter = value ?? ""; }
  public bool IsPreserveFileTime() { return overwrite; }
  public void SetPreserveFileTime(bool value) { overwrite = value; }
  public string GetFileTimeFormat() { return fileTimeFormat; }
  public void SetFileTimeFormat(string value) { fileTimeFormat = value ?? ""; }
  public int GetTransferMode() { return priority; }
  public void SetTransferMode(int value) { priority = value; }
  public bool IsRealPathEnabled() { return useCompression; }
  public void SetRealPathEnabled(bool value) { useCompression = value; }
  public int GetMaxFileData() { return chunkSize; }
  public void SetMaxFileData(int value) { chunkSize = value; }
  public int GetProtocolVersion() { return fileAccessMode; }
  public void SetProtocolVersion(int value) { fileAccessMode = value; }
  public int GetNegotiatedProtocolVersion() { return protocolVersionNumber; }
  public bool IsIgnoreFileMaskCasing() { return ignoreFileMaskCasing; }
  public void SetIgnoreFileMaskCasing(bool value) { ignoreFileMaskCasing = value; }
  public long GetTransferredDataLimit() { return fileOffset; }
  public void SetTransferredDataLimit(long value) { fileOffset = value; }
  public string GetLocalEOL() { return ArrayHelper.jC(commandBytes); }
  public void SetLocalEOL(string value) { commandBytes = ArrayHelper.jw(value); }
  public string GetServerEOL() { return ArrayHelper.jC(receiveBuffer); }
  public void SetServerEOL(string value) { receiveBuffer = ArrayHelper.jw(value); }
  public bool IsRealTimeUpload() { return keepAlive; }
  public void SetRealTimeUpload(bool value) { keepAlive = value; }
  public int GetRealTimeUploadAgeLimit() { return maxPacketSize; }
  public void SetRealTimeUploadAgeLimit(int value) { maxPacketSize = value; }
  public bool IsAllowBackslash() { return isCompressed; }
  public void SetAllowBackslash(bool value) { isCompressed = value; }
  public int GetMaxOutstandingPackets() { return maxRetries; }
  public void SetMaxOutstandingPackets(int value) { maxRetries = value; }
  public string GetFileMaskDelimiter() { return fileMaskDelimiter; }
  public void SetFileMaskDelimiter(string value) { fileMaskDelimiter = value ?? ""; }
  public bool IsGetSymLinkAttrs() { return autoReconnect; }
  public void SetGetSymLinkAttrs(bool value) { autoReconnect = value; }
  public string GetAuthToken() { return authToken; }
  public void SetAuthToken(string value) { authToken = value ?? ""; }
  public void SetDownloadStream(IDataStream value) { preHandler = value; }
  public void SetUploadStream(IDataStream value) { destinationInfo = value; }
  public RemoteFileInfo GetCachedAttributes() { return readerCache; }
  public void ClearCachedAttributes() { readerCache = null; }

  // A time (ms since 1970) as FileTimeFormat gives it.
  public string FormatFileTime(long milliseconds) {
    // When ArrayHelper.jQ holds for FileTimeFormat, the fixed pattern "MM/dd/yyyy HH:mm:ss" is
    // used instead.
    return new FileTimeConverter(milliseconds).r(ArrayHelper.jQ(fileTimeFormat) ? "MM/dd/yyyy HH:mm:ss" : fileTimeFormat);
  }

  /// <summary>
  /// Restores every setting to its field initializer value and drops the cached attributes.
  /// domainName, groupName, allowRedirect, bufferSize, cacheSweepInterval, the request list, the
  /// handle cache and the framing state are not touched here; base.Reset runs last.
  /// </summary>
  public override void Reset() {
    delimiter = localPath = password = "";
    fileSize = 0L;
    preserveTimes = overwrite = keepAlive = isCompressed = autoReconnect = false;
    maxPacketSize = 0;
    fileAccessMode = 6;
    chunkSize = 32768;
    maxRetries = 32;
    priority = 0;
    fileOffset = 0L;
    preHandler = destinationInfo = null;
    commandBytes = Defaults.afq;
    receiveBuffer = Defaults.afo;
    authToken = "";
    useCompression = true;
    fileTimeFormat = fileMaskDelimiter = "";
    ignoreFileMaskCasing = true;
    readerCache = null;
    base.Reset();
  }

  /// <summary>
  /// These three names and GetCharset all go through the same LI() call.
  /// </summary>
  private SshSession2 GetConnection() { return LI(); }
  private SshSession2 GetTransport() { return LI(); }
  private SshSession2 GetDefaults() { return LI(); }
  private string GetCharset() { return ((ProtocolBase)LI()).r(); }

  // The type of a received packet.
  private byte PeekByte(SftpPacket packet) { return packet.GetByte(0); }

  // Sends data on the channel.
  private Task m(byte[] data, int offset, int count) { return g(data, offset, count); }

  /// <summary>
  /// Requests are appended, so StartSessionAsync steps them in creation order.
  /// </summary>
  private void InsertOperation(SftpSessionState request) { chunkBuffers.Add(request); }
  private void RemoveOperation(SftpSessionState request) { chunkBuffers.Remove(request); }

  // A received packet goes to the request that waits for its id; others stay here: VERSION, and
  // a reply that came in before its request had queued the id (RoutePackets hands it on then).
  private void EnqueuePacket(SftpPacket packet) {
    // Holding the queuedPackets lock for both the lookup and the queueing means RoutePackets
    // cannot scan the queue between them.
    lock (queuedPackets) {
      SftpSessionState request = FindRequest(packet);
      if (request != null) request.EnqueuePacket(packet);
      else SftpPacketFactory.Append(packet, queuedPackets);
    }
  }

  private SftpSessionState FindRequest(SftpPacket packet) {
    // Type 2 (SFTP VERSION) has no request id, so it always stays in queuedPackets. Any other
    // packet has its uint32 id right after the type byte: bytes 101,0,0,0,7 give id 7, and the
    // first request whose id queue contains 7 wins.
    if (PeekByte(packet) == 2) return null;
    int requestId = packet.GetInt32At(1);
    for (int i = 0; i < chunkBuffers.Count; i++) {
      SftpSessionState request = (SftpSessionState)chunkBuffers[i];
      if (request.ContainsRequestId(requestId)) return request;
    }
    return null;
  }

  private void RoutePackets() {
    lock (queuedPackets) {
      // The index advances only when a packet stays. After RemoveAt, the next packet slides into
      // slot i. Example: [VERSION, reply to id 5 with a waiting request] keeps VERSION at 0, moves
      // to i = 1, hands the reply on and removes it, leaving just VERSION.
      for (int i = 0; i < queuedPackets.Count; ) {
        SftpSessionState request = FindRequest((SftpPacket)queuedPackets[i]);
        if (request == null) {
          i++;
          continue;
        }
        request.EnqueuePacket((SftpPacket)queuedPackets[i]);
        queuedPackets.RemoveAt(i);
      }
    }
  }

  private int PacketCount() { return queuedPackets.Count; }
  private SftpPacket PeekPacket() { return (SftpPacket)queuedPackets[0]; }
  private void RemoveFirstPacket() { queuedPackets.RemoveAt(0); }

  // The handle kept open for a path, or null.
  private byte[] c(string path, bool flag) {
    // A miss gives null; H and S then start with a null SessionId.
    return (byte[])BufferPool.w(responseCache, path + flag.ToString());
  }

  private void b(string path, bool flag, byte[] handle) {
    // Writing both tables under one key means re-caching a path also refreshes its time, which
    // SweepCache compares against cacheSweepInterval.
    BufferPool.j(responseCache, path + flag.ToString(), handle);
    BufferPool.j(cacheTimes, path + flag.ToString(), Clock.E());
  }

  private void CacheHandle(string path, bool flag, byte[] handle) { b(path, flag, handle); }

  // Closes the handles kept open for a path.
  private Task b(string directory, string path) { return ProcessPathAsync(directory, path); }
  private Task ResetTransferAsync(string directory, string path) { return ProcessPathAsync(directory, path); }

  // Takes the handles unused for cacheSweepInterval out of the cache; null when there are none.
  private ByteQueue SweepCache() {
    // Returns null rather than an empty queue; FlushSweptCacheAsync checks for that. A key with no
    // recorded time counts as expired. With the interval at 2000 and a last use at 10000, a check
    // at 11500 keeps the handle (1500 < 2000) and a check at 12000 takes it out.
    ByteQueue expired = null;
    IEnumerator keys = BufferPool.g(responseCache);
    while (keys.MoveNext()) {
      object time = BufferPool.w(cacheTimes, keys.Current);
      if (time != null && Clock.E() - (long)time < cacheSweepInterval) continue;
      if (expired == null) expired = new ByteQueue();
      expired.Add(BufferPool.w(responseCache, keys.Current));
      responseCache.Remove(keys.Current);
      cacheTimes.Remove(keys.Current);
    }
    return expired;
  }

  // Opens the channel and starts SFTP on it.
  public override Task ExecuteAsync(ExecutionContext operation) {
    return InitializeAsync(operation);
  }

  public Task ExecuteExtendedAsync(SshClientSession connection) {
    return StartSftpSubsystemAsync(connection);
  }

  public override void OnClosed() {
    // Once this is false, FinishAsync stops stepping requests and ChangeRemotePathAsync stores
    // paths without resolving them.
    isInitialized = false;
  }

  // SFTP data of the channel.
  public override Task WriteChunkAsync(SftpPacket packet) {
    // Channel data comes in arbitrary fragments, which ProcessReceivedDataAsync reassembles into
    // whole packets.
    return ProcessReceivedDataAsync(packet);
  }

  // DoEvents: the asynchronous requests take their next step.
  public override async Task FinishAsync() {
    if (isInitialized && chunkBuffers.Count > 0) await StartSessionAsync();
  }

  // One round: each request takes its next step. A request waiting for its reply pumps the
  // connection once.
  private async Task StartSessionAsync() {
    // With no requests, the round only calls J on LI() and returns.
    if (chunkBuffers.Count == 0) {
      await ((IConnectionFlush)LI()).J();
      return;
    }
    // Hands on replies that arrived before their request had queued the id, so each step sees them
    // this round.
    RoutePackets();
    // Iterates over a copy because a finishing step calls RemoveOperation, which would shift the
    // live list under the loop index.
    ByteQueue requests = (ByteQueue)chunkBuffers.Clone();
    for (int i = 0; i < requests.Count; i++) {
      SftpSessionState request = (SftpSessionState)requests[i];
      // A request already marked done is skipped even if it is still in the copy.
      if (request.Retries == 99) continue;
      // SentCount picks the step method. Kinds without a case here, such as the kind 0 request qi
      // makes, are never stepped by this loop.
      switch (request.SentCount) {
        case 3: await RunDownloadAsync(request); break;
        case 4: case 5: await UploadFileAsync(request); break;
        // Each hand-built state machine starts with State -1. Builder.Start runs it synchronously
        // up to its first pending await, and awaiting Builder.Task finishes this request's step
        // before the next request is taken.
        case 6: { DeleteFileStateMachine m = new DeleteFileStateMachine { Owner = this, Job = request, State = -1, Builder = AsyncTaskMethodBuilder.Create() }; m.Builder.Start(ref m); await m.Builder.Task; break; }
        case 7: { RenameFileStateMachine m = new RenameFileStateMachine { Owner = this, Job = request, State = -1, Builder = AsyncTaskMethodBuilder.Create() }; m.Builder.Start(ref m); await m.Builder.Task; break; }
        case 8: await ListDirectoryStepAsync(request); break;
        case 9: { CreateDirectoryStateMachine m = new CreateDirectoryStateMachine { Owner = this, Session = request, State = -1, Builder = AsyncTaskMethodBuilder.Create() }; m.Builder.Start(ref m); await m.Builder.Task; break; }
        case 10: { RemoveDirectoryStateMachine m = new RemoveDirectoryStateMachine { Owner = this, Session = request, State = -1, Builder = AsyncTaskMethodBuilder.Create() }; m.Builder.Start(ref m); await m.Builder.Task; break; }
        case 12: { SetFileAttributesStateMachine m = new SetFileAttributesStateMachine { Owner = this, Job = request, State = -1, Builder = AsyncTaskMethodBuilder.Create() }; m.Builder.Start(ref m); await m.Builder.Task; break; }
        case 13: { LoadFileInfoStateMachine m = new LoadFileInfoStateMachine { Owner = this, Job = request, State = -1, Builder = AsyncTaskMethodBuilder.Create() }; m.Builder.Start(ref m); await m.Builder.Task; break; }
        case 14: await CreateFileStepAsync(request); break;
        case 16: await StatvfsAsync(request); break;
        case 19: await CloseHandleAsync(request); break;
        case 20: { GetFilePropertiesStateMachine m = new GetFilePropertiesStateMachine { Owner = this, Job = request, State = -1, Builder = AsyncTaskMethodBuilder.Create() }; m.Builder.Start(ref m); await m.Builder.Task; break; }
        case 22: await CanonicalizePathStepAsync(request); break;
        case 23: await ReadLinkStepAsync(request); break;
      }
    }
  }

  // The operations; with useCache the request runs asynchronously and its operation id is returned.
  public async Task<string> CreateFileAsync(bool useCache) {
    // The request is in the list before anything is sent. With useCache it stays there for later
    // FinishAsync rounds and its GroupName is returned as the operation id; otherwise
    // ProcessRequestAsync runs it and "" is returned.
    SftpSessionState request = CreateRequest(14);
    if (useCache) return request.GroupName;
    await ProcessRequestAsync(request);
    return "";
  }

  public Task<string> DeleteFileAsync(bool useCache) {
    // Same pattern as every operation below: the state machine starts at once and the caller
    // receives its builder's Task.
    GetJobOutputStateMachine m = new GetJobOutputStateMachine { Owner = this, UseCachedOutput = useCache, State = -1, Builder = AsyncTaskMethodBuilder<string>.Create() };
    m.Builder.Start(ref m);
    return m.Builder.Task;
  }

  public Task<string> RenameFileAsync(string newName, bool useCache) {
    GetJobOutputWithPathStateMachine m = new GetJobOutputWithPathStateMachine { Owner = this, Path = newName, UseCachedOutput = useCache, State = -1, Builder = AsyncTaskMethodBuilder<string>.Create() };
    m.Builder.Start(ref m);
    return m.Builder.Task;
  }

  public Task<bool> FileExistsAsync(bool useCache) {
    IsJobCompleteStateMachine m = new IsJobCompleteStateMachine { Owner = this, UseCachedResult = useCache, State = -1, Builder = AsyncTaskMethodBuilder<bool>.Create() };
    m.Builder.Start(ref m);
    return m.Builder.Task;
  }

  public async Task<RemoteFileInfo> QueryAttributesAsync(bool useCache) {
    // Cleared first, so a query that throws leaves null here instead of the previous file's
    // attributes.
    readerCache = null;
    GetJobInfoStateMachine m = new GetJobInfoStateMachine { Owner = this, UseCachedResult = useCache, State = -1, Builder = AsyncTaskMethodBuilder<RemoteFileInfo>.Create() };
    m.Builder.Start(ref m);
    readerCache = await m.Builder.Task;
    return readerCache;
  }

  public Task<string> UpdateAttributesAsync(RemoteFileInfo attributes, bool useCache) {
    SetJobInfoStateMachine m = new SetJobInfoStateMachine { Owner = this, FileInfo = attributes, UseCachedOutput = useCache, State = -1, Builder = AsyncTaskMethodBuilder<string>.Create() };
    m.Builder.Start(ref m);
    return m.Builder.Task;
  }

  public Task<string> MakeDirectoryAsync(string directory, bool useCache) {
    ResolvePathStateMachine3 m = new ResolvePathStateMachine3 { Owner = this, Path = directory, UseCached = useCache, State = -1, Builder = AsyncTaskMethodBuilder<string>.Create() };
    m.Builder.Start(ref m);
    return m.Builder.Task;
  }

  public Task<string> RemoveDirectoryAsync(string directory, bool useCache) {
    ResolveLocalPathStateMachine m = new ResolveLocalPathStateMachine { Owner = this, Path = directory, UseCached = useCache, State = -1, Builder = AsyncTaskMethodBuilder<string>.Create() };
    m.Builder.Start(ref m);
    return m.Builder.Task;
  }

  public Task<string> ListDirectoryAsync(bool useCache) {
    ResolveRemotePathStateMachine m = new ResolveRemotePathStateMachine { Owner = this, UseCached = useCache, State = -1, Builder = AsyncTaskMethodBuilder<string>.Create() };
    m.Builder.Start(ref m);
    return m.Builder.Task;
  }

  // ChangeRemotePath: on an open channel the new path (relative to RemotePath) is resolved by the
  // server.
  public async Task ChangeRemotePathAsync(string path) {
    // Resolves only on an open channel with REALPATH enabled. The path is combined with RemotePath
    // (AllowBackslash decides the separators) and given a trailing slash; for example, if
    // CombinePath gives "/home/u/docs", "/home/u/docs/" is sent and the server's answer becomes
    // RemotePath.
    if (isInitialized && useCompression) {
      delimiter = await ResolveSymlinkTargetAsync(EnsureTrailingSlash(SftpPacketFactory.CombinePath(isCompressed, delimiter, path)));
    }
    else {
      // A closed channel or REALPATH turned off stores the path exactly as given.
      delimiter = path ?? "";
    }
  }

  public async Task<string> ReadLinkAsync(string path) {
    // The link path travels in ServerVersion and the step writes the target back into it; if the
    // step fails before reading the reply, the input path is what comes back.
    SftpSessionState request = CreateRequest(23);
    request.ServerVersion = path;
    await ProcessRequestAsync(request);
    return request.ServerVersion;
  }

  // CancelOperation: the requests of the operation end with the error (1040 when canceled, 301
  // when interrupted) at their next step.
  public void CancelOperation(string operationId, int code, string description) {
    for (int i = 0; i < chunkBuffers.Count; i++) {
      SftpSessionState request = (SftpSessionState)chunkBuffers[i];
      // Only sets LastException; the request ends and reports it when its step method next runs
      // and throws it.
      if (request.GroupName == operationId) request.LastException = new SshException(code, description);
    }
  }

  // The connection is gone: the requests, replies and handles of the channel with it.
  public void OnDisconnected() {
    // Requests are dropped without their completion events, and cached handles are forgotten
    // without CLOSE packets being sent.
    chunkBuffers.Clear();
    queuedPackets.Clear();
    responseCache.Clear();
    cacheTimes.Clear();
  }

  // Creates RemoteFile (empty; an existing file is truncated only with Overwrite): open, then
  // close. Retries: 0 open, 2 its reply, 3 close, 4 its reply, 11 report.
  private async Task CreateFileStepAsync(SftpSessionState request) {
    try {
      // A canceled or failed request jumps straight to the catch, so it reports and ends without
      // sending anything more.
      if (request.LastException != null) throw request.LastException;
      if (request.Retries == 0) {
        // The open request is built from RemoteFile in RemotePath (HostName, UserName), the
        // negotiated version, TransferMode (Length), the Overwrite setting (Verbose) and
        // AllowBackslash (CompressionEnabled).
        SftpPacket packet = SftpPacketFactory.CreateOpenRequest(request.HostName, request.UserName, 14, 0L, protocolVersionNumber, request.Length, request.Verbose, request.CompressionEnabled, "\\", GetCharset());
        // The id returned for the send is queued on the request, so FindRequest can route the
        // HANDLE reply to it; step 1 is never used.
        request.EnqueueRequestId(await ReadBytesAsync(packet));
        request.Retries = 2;
      }
      if (request.Retries == 2) {
        // With no reply yet, the step stays at 2 and the method returns after calling J, so the
        // next round only waits again and never re-sends.
        if (request.PacketCount() == 0) {
          await ((IConnectionFlush)LI()).J();
          return;
        }
        SftpPacket reply = request.PeekPacket();
        // The reply is passed to WriteChunkAsync with 102 (SFTP HANDLE), its request id and the
        // operation text before the handle is read from it.
        await WriteChunkAsync(reply, 102, 0, request.PeekRequestId(), "Create remote file");
        request.SessionId = reply.ReadHandle();
        // The id and the reply packet are removed as a pair, so the next PeekPacket and
        // PeekRequestId see the CLOSE reply.
        request.RemoveRequestId();
        request.RemovePacket();
        request.Retries = 3;
      }
      if (request.Retries == 3) {
        // Type 4 is SFTP CLOSE; the file is only created, so its handle is closed right away.
        SftpPacket packet = SftpPacketFactory.Create(4);
        packet.WriteBlob(request.SessionId);
        request.EnqueueRequestId(await ReadBytesAsync(packet));
        request.Retries = 4;
      }
      if (request.Retries == 4) {
        if (request.PacketCount() == 0) {
          await ((IConnectionFlush)LI()).J();
          return;
        }
        await WriteChunkAsync(request.PeekPacket(), 101, 0, request.PeekRequestId(), "Close file handle");
        request.RemoveRequestId();
        request.RemovePacket();
        request.Retries = 11;
      }
    }
    catch (Exception ex) {
      // Non-SSH exceptions are wrapped. ReportError fires for each failure, and the step jumps to
      // 11 so the completion event still follows.
      request.LastException = ex as SshException ?? new SshException(ex);
      serverEndpoint.ReportError(request.GroupName, request.LastException.d(), request.LastException.a(), request.LocalPath, request.UserName);
      request.Retries = 11;
    }
    if (request.Retries == 11) {
      // The completion event goes out only when ArrayHelper.jQ does not hold for the operation id;
      // a success reports code 0 and empty text.
      if (!ArrayHelper.jQ(request.GroupName)) {
        serverEndpoint.Mf(request.GroupName, request.LastException == null ? 0 : request.LastException.d(), request.LastException == null ? "" : request.LastException.a(), request.UserName, request.HostName);
      }
      // Marked 99 and removed, so later rounds and FindRequest no longer see this request.
      request.Retries = 99;
      RemoveOperation(request);
    }
  }

  // Lists RemotePath; the names RemoteFile matches (a mask, or a list of masks split by
  // FileMaskDelimiter; all when empty) go to the DirList event. Retries: 0 open the directory,
  // 2 its handle, 3 read, 4 the names (status 1 at the end), 7 close, 8 its reply, 11 report.
  private async Task ListDirectoryStepAsync(SftpSessionState request) {
    try {
      if (request.LastException != null) throw request.LastException;
      if (request.Retries == 0) {
        // Type 11 is SFTP OPENDIR, sent for RemotePath (HostName).
        SftpPacket packet = SftpPacketFactory.Create(11);
        packet.WriteString(request.HostName, GetCharset());
        request.EnqueueRequestId(await ReadBytesAsync(packet));
        request.Retries = 2;
      }
      if (request.Retries == 2) {
        if (request.PacketCount() == 0) {
          await ((IConnectionFlush)LI()).J();
          return;
        }
        SftpPacket reply = request.PeekPacket();
        await WriteChunkAsync(reply, 102, 0, request.PeekRequestId(), "Open remote directory");
        request.SessionId = reply.ReadHandle();
        request.RemoveRequestId();
        request.RemovePacket();
        request.Retries = 3;
      }
      // Steps 3 and 4 repeat READDIR (type 12) batches. A return while waiting leaves the step at
      // 4, so the next round waits for the same reply instead of sending another READDIR.
      while (request.Retries == 3 || request.Retries == 4) {
        if (request.Retries == 3) {
          SftpPacket packet = SftpPacketFactory.Create(12);
          packet.WriteBlob(request.SessionId);
          request.EnqueueRequestId(await ReadBytesAsync(packet));
          request.Retries = 4;
        }
        if (request.PacketCount() == 0) {
          await ((IConnectionFlush)LI()).J();
          return;
        }
        SftpPacket reply = request.PeekPacket();
        // Here 104 (SFTP NAME) is expected and 1, the end-of-list status, is also allowed.
        await WriteChunkAsync(reply, 104, 1, request.PeekRequestId(), "Read remote directory");
        request.RemoveRequestId();
        request.RemovePacket();
        // A reply other than NAME that got through the check ends the listing, and the directory
        // handle is closed next.
        if (PeekByte(reply) != 104) {
          request.Retries = 7;
          break;
        }
        // No masks when RemoteFile is empty, so every name matches. When FileMaskDelimiter is
        // empty, all of RemoteFile is one mask; otherwise ArrayHelper.U splits RemoteFile by that
        // delimiter.
        string[] masks = ArrayHelper.jQ(request.UserName) ? new string[0] : ArrayHelper.jQ(fileMaskDelimiter) ? new string[] { request.UserName } : ArrayHelper.U(request.UserName, fileMaskDelimiter, true);
        int count = reply.ReadUInt32();
        for (int i = 0; i < count; i++) {
          string name = reply.ReadString(GetCharset());
          // NAME entries carry a longname only up to version 3; above that, the short name is also
          // used as the long name.
          string longName = protocolVersionNumber > 3 ? name : reply.ReadString(GetCharset());
          // The attribute layout depends on the version, so it is parsed with the negotiated
          // number; this also consumes the entry so the next one can be read.
          RemoteFileInfo attributes = new RemoteFileInfo(reply, protocolVersionNumber);
          bool matched = masks.Length == 0;
          // Stops at the first mask that matches; ignoreFileMaskCasing is passed to
          // WildcardMatcher.y.
          for (int j = 0; j < masks.Length && !matched; j++) matched = WildcardMatcher.y(name, masks[j], ignoreFileMaskCasing);
          // One IX event per matching entry, tagged with the operation id, with the modified time
          // formatted through FileTimeFormat.
          if (matched) serverEndpoint.IX(request.GroupName, new FtpListItem(longName, name, attributes.IsDir, attributes.IsSymlink, attributes.Size, FormatFileTime(attributes.ModifiedTime)));
        }
        // Back to step 3 to request the next batch.
        request.Retries = 3;
      }
      if (request.Retries == 7) {
        // Type 4 (SFTP CLOSE) for the directory handle, sent after the last batch.
        SftpPacket packet = SftpPacketFactory.Create(4);
        packet.WriteBlob(request.SessionId);
        request.EnqueueRequestId(await ReadBytesAsync(packet));
        request.Retries = 8;
      }
      if (request.Retries == 8) {
        if (request.PacketCount() == 0) {
          await ((IConnectionFlush)LI()).J();
          return;
        }
        await WriteChunkAsync(request.PeekPacket(), 101, 0, request.PeekRequestId(), "Close directory handle");
        request.RemoveRequestId();
        request.RemovePacket();
        request.Retries = 11;
      }
    }
    catch (Exception ex) {
      request.LastException = ex as SshException ?? new SshException(ex);
      serverEndpoint.ReportError(request.GroupName, request.LastException.d(), request.LastException.a(), request.LocalPath, request.UserName);
      request.Retries = 11;
    }
    if (request.Retries == 11) {
      if (!ArrayHelper.jQ(request.GroupName)) {
        // Listing completion event, also sent when the listing failed.
        serverEndpoint.MB(request.GroupName, request.LastException == null ? 0 : request.LastException.d(), request.LastException == null ? "" : request.LastException.a(), request.HostName);
      }
      request.Retries = 99;
      RemoveOperation(request);
    }
  }

  // READLINK of ServerVersion (relative to RemotePath); the target replaces it. Retries: 0 send,
  // 2 the reply.
  private async Task ReadLinkStepAsync(SftpSessionState request) {
    try {
      // Type 19 is SFTP READLINK; the link path is combined with RemotePath using the
      // AllowBackslash setting.
      if (request.Retries == 0) {
        SftpPacket packet = SftpPacketFactory.Create(19);
        packet.WriteString(SftpPacketFactory.CombinePath(request.CompressionEnabled, request.HostName, request.ServerVersion), GetCharset());
        request.EnqueueRequestId(await ReadBytesAsync(packet));
        request.Retries = 2;
      }
      // This step has no Retries guard, so every call after the send only waits for the reply.
      if (request.PacketCount() == 0) {
        await ((IConnectionFlush)LI()).J();
        return;
      }
      SftpPacket reply = request.PeekPacket();
      await WriteChunkAsync(reply, 104, 0, request.PeekRequestId(), "Read link");
      request.RemoveRequestId();
      request.RemovePacket();
      // Skips the entry count of the NAME reply; the first name is the link target.
      reply.ReadUInt32();
      request.ServerVersion = reply.ReadString(GetCharset());
    }
    catch (Exception ex) {
      request.LastException = ex as SshException ?? new SshException(ex);
    }
    // Ends here whether it succeeded or failed; a failure is only left in LastException, with no
    // ReportError and no completion event.
    request.Retries = 99;
    RemoveOperation(request);
  }

  private string EnsureTrailingSlash(string path) {
    // "a/b" becomes "a/b/", "a/b/" stays, and any path for which ArrayHelper.jQ holds is returned
    // unchanged.
    return (ArrayHelper.jQ(path) || path.EndsWith("/", System.StringComparison.Ordinal)) ? path : path + "/";
  }

  private SftpPacket SetRemoteFileTimes(SftpSessionState state) {
    SftpPacket packet = null;
    try {
      RemoteFileInfo attributes;
      FileInfoHelper localFile;
      // From version 4 the times go in type 10 (SFTP FSETSTAT) on the open handle; older versions
      // use type 9 (SETSTAT) on RemoteFile combined with RemotePath.
      if (4 <= this.protocolVersionNumber) {
        packet = SftpPacketFactory.x((byte)10);
        packet.rU(state.SessionId);
      }
      else {
        string remotePath = SftpPacketFactory.J(this.isCompressed, this.delimiter, state.UserName);
        packet = SftpPacketFactory.x((byte)9);
        packet.E(remotePath, this.GetCharset());
      }
      attributes = new RemoteFileInfo();
      // The times come from the local file at LocalPath and are written into the packet in the
      // negotiated attribute layout.
      localFile = new FileInfoHelper(state.LocalPath);
      attributes.n(56);
      attributes.gg(localFile.o());
      attributes.g(localFile.a());
      attributes.i(localFile.b());
      attributes.E(packet, this.protocolVersionNumber);
    }
    catch (System.Exception ex) {
      // Failures are reported with code 1100, and whatever packet was built, or null if creation
      // itself failed, is returned.
      string message = SshException.E(ex);
      this.serverEndpoint.R(1100, "Failed to set remote file times. (" + message + ")");
    }
    return packet;
  }

  private void SetLocalFileTimes(string path, Int64 modified, Int64 accessed, Int64 created) {
    FileInfoHelper file = new FileInfoHelper(path);
    // Each time is applied only when positive, so 0 leaves that time alone; each failure is
    // reported on its own with code 1100 and the other times are still tried.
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

  // The members TransferSession calls on its channel with UseSFTPChannel: its settings under its
  // names and its operations, each run to its end (with useCache the request runs asynchronously,
  // as for Sshplex).
  public void SetSecureMode(bool overwrite) { SetOverwrite(overwrite); }
  public void SetPriority(int transferMode) { SetTransferMode(transferMode); }
  public void SetCompressed(bool allowBackslash) { SetAllowBackslash(allowBackslash); }
  /// <summary>
  /// Stores the bytes directly, unlike SetLocalEOL, which goes through ArrayHelper.jw.
  /// </summary>
  public void SetCommandBytes(byte[] localEol) { commandBytes = localEol; }
  /// <summary>
  /// Milliseconds, compared against Clock.E() differences in SweepCache.
  /// </summary>
  public void SetCacheSweepInterval(int milliseconds) { cacheSweepInterval = milliseconds; }
  public string GetUserName() { return GetRemoteFile(); }
  public void SetUserName(string remoteFile) { SetRemoteFile(remoteFile); }
  public string GetDelimiter() { return GetRemotePath(); }
  public long GetReceivedBytes() { return receivedBytes; }
  public long GetDroppedBytes() { return droppedBytes; }
  public Task P(string directory, bool useCache) { return MakeDirectoryAsync(directory, useCache); }
  public Task E(string directory, bool useCache) { return RemoveDirectoryAsync(directory, useCache); }
  public Task J(string newName, bool useCache) { return RenameFileAsync(newName, useCache); }
  public Task qU(bool useCache) { return ListDirectoryAsync(useCache); }
  public Task<RemoteFileInfo> qL(bool useCache) { return QueryAttributesAsync(useCache); }
  public Task H(RemoteFileInfo attributes, bool useCache) { return UpdateAttributesAsync(attributes, useCache); }
  public Task ReadLineWaitAsync(bool useCache) { return GetDiskSpaceAsync(useCache); }
  public Task rD(string path) { return ReadLinkAsync(path); }
  public Task rt(string path) { return ChangeRemotePathAsync(path); }
  public Task SyncAttributesAsync(string directory, string path) { return ResetTransferAsync(directory, path); }
  /// <summary>
  /// Closes every cached handle unused for at least cacheSweepInterval.
  /// </summary>
  public Task ReleaseAsync() { return FlushSweptCacheAsync(); }

  // Cancels every request: each ends with error 1040 at its next step.
  public Task lw() {
    // Unlike CancelOperation, this hits every request whatever its operation id.
    for (int i = 0; i < chunkBuffers.Count; i++) ((SftpSessionState)chunkBuffers[i]).LastException = new SshException(1040, "Operation has been canceled.");
    return Task.CompletedTask;
  }

  // Opens a file (path in directory) for writing or reading and gives its handle, which stays in
  // the handle cache for the writes (S) or reads (H) by offset on that file.
  public async Task<byte[]> c(string directory, string path, bool write) {
    // Kind 4 writes and kind 3 reads. RunByOffsetAsync stops once the step reaches 3, so only the
    // open happens here, and the handle comes back from SessionId.
    SftpSessionState request = CreateRequest(write ? 4 : 3);
    request.HostName = directory;
    request.UserName = path;
    await RunByOffsetAsync(request, 3);
    return request.SessionId;
  }

  // Reads length bytes of a file from offset into data and gives the count read (less at its end).
  public async Task<int> H(string directory, string path, long offset, int length, byte[] data) {
    SftpSessionState request = CreateRequest(3);
    request.HostName = directory;
    request.UserName = path;
    // The read handle is looked up under directory + path with flag true.
    request.SessionId = c(directory + path, true);
    // Both positions start at offset; Timeout carries the byte count, InitialVector the
    // destination buffer, and MaxPacketSize comes back as the count read.
    request.BytesReceived = request.BytesSent = offset;
    request.Timeout = length;
    request.InitialVector = data;
    await RunByOffsetAsync(request, 99);
    return request.MaxPacketSize;
  }

  // Writes length bytes of data to a file at offset.
  public async Task S(string directory, string path, long offset, int length, byte[] data) {
    SftpSessionState request = CreateRequest(4);
    request.HostName = directory;
    request.UserName = path;
    // Writes use the false-flag key, so a read handle and a write handle on the same file are
    // cached separately.
    request.SessionId = c(directory + path, false);
    request.BytesReceived = offset;
    request.Timeout = length;
    request.InitialVector = data;
    await RunByOffsetAsync(request, 99);
  }

  public Task SendDataAsync(string directory, string path, long offset, int length, byte[] data) { return S(directory, path, offset, length, data); }

  // Closes a handle, which leaves the handle cache.
  public async Task qe(byte[] handle) {
    // The keys are copied first, so entries can be removed while looping. Every key whose handle
    // ArrayHelper.V matches goes, and then a kind 19 request closes the handle.
    IEnumerator keys = new ArrayList(responseCache.Keys).GetEnumerator();
    while (keys.MoveNext()) {
      if (!ArrayHelper.V((byte[])responseCache[keys.Current], handle)) continue;
      responseCache.Remove(keys.Current);
      cacheTimes.Remove(keys.Current);
    }
    SftpSessionState request = CreateRequest(19);
    request.Digest = handle;
    await ProcessRequestAsync(request);
  }

  // Opens a directory; pd closes it.
  public async Task qi(string path) {
    // Type 11 (SFTP OPENDIR). The request has kind 0, so StartSessionAsync never steps it, and
    // this loop waits for the reply itself.
    SftpPacket packet = SftpPacketFactory.Create(11);
    packet.WriteString(path, GetCharset());
    SftpSessionState request = CreateRequest(0);
    try {
      request.EnqueueRequestId(await ReadBytesAsync(packet));
      while (request.PacketCount() == 0) {
        if (Lq()) throw new SshException("Channel is closed.");
        await ((IConnectionFlush)LI()).J();
        // A reply that arrived before EnqueueRequestId stays in queuedPackets until RoutePackets
        // hands it on.
        RoutePackets();
      }
      await WriteChunkAsync(request.PeekPacket(), 102, 0, request.PeekRequestId(), "Open remote directory");
      // Overwrites any handle from an earlier qi call, so pd only closes the newest one.
      directoryHandle = request.PeekPacket().ReadHandle();
    }
    finally {
      // The request leaves the list even when the open fails.
      RemoveOperation(request);
    }
  }

  /// <summary>
  /// Passes null to qe when qi has not set a handle.
  /// </summary>
  public Task pd() { return qe(directoryHandle); }

  // Drives a read (3) or write (4, 5) by offset until its step reaches until (3: the file is open;
  // 99: done). The request leaves the list at the end, also on failure.
  private async Task RunByOffsetAsync(SftpSessionState request, int until) {
    try {
      while (request.Retries < until) {
        // Checked on each pass, so a closed channel or a lost connection ends the wait with an
        // exception.
        if (Lq()) throw new SshException("Channel is closed.");
        if (!LI().IsConnected()) throw new SshException("Connection disconnected.");
        RoutePackets();
        // Kind 3 uses DownloadStepAsync and the write kinds use TransferAsync; a false result
        // leads to one J call before the loop checks again.
        bool running = request.SentCount == 3 ? await DownloadStepAsync(request) : await TransferAsync(request);
        if (!running) await ((IConnectionFlush)LI()).J();
      }
    }
    finally {
      RemoveOperation(request);
    }
  }

  /// <summary>
  /// Settings are copied at creation, so later setter calls do not change a queued request. The
  /// request joins the list before any send, so a reply can always find it.
  /// </summary>
  public SftpSessionState CreateRequest(Int32 sentCount) {
    SftpSessionState v = new SftpSessionState();
    v.SentCount = sentCount;
    CopyStateTo(v);
    InsertOperation(v);
    return v;
  }

  /// <summary>
  /// Field-to-request map: LocalFile to LocalPath, StartByte to FileSize, RemotePath to HostName,
  /// RemoteFile to UserName, the REALPATH control byte to Priority, and the EOL arrays to
  /// ReadBuffer and WriteBuffer. Retries starts at 0, and GroupName takes a new value from
  /// serverEndpoint.lp().
  /// </summary>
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

  private System.Threading.Tasks.Task ForwardRequestAsync(ExecutionContext operation) => base.ExecuteRequestAsync(operation);

  internal async System.Threading.Tasks.Task ProcessInputAsync(string path)
  {
    // An empty cache ends the call before any lookup.
    if (this.responseCache.Count == 0) {
      return;
    }
    // The read-handle key (true) is tried before the write-handle key (false); only the one found
    // is taken out of responseCache before its CLOSE is queued.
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
    // A path that already starts with what SftpPacketFactory.r gives for "\\" is used as is; any
    // other path is combined with directory first.
    if (!fullPath.StartsWith(SftpPacketFactory.r(this.isCompressed, "\\"), System.StringComparison.Ordinal)) {
      fullPath = SftpPacketFactory.J(this.isCompressed, directory, path);
    }
    await this.ProcessInputAsync(fullPath);
  }

  internal async System.Threading.Tasks.Task FlushSweptCacheAsync()
  {
    // Each handle the sweep took out gets a CLOSE; a null result means nothing to close.
    ByteQueue expired = this.SweepCache();
    for (int index = 0; expired != null && index < expired.Count; index++) {
      await this.WriteBytesAsync((byte[])expired[index]);
    }
  }

  internal async System.Threading.Tasks.Task WriteBytesAsync(byte[] data)
  {
    // A bare CLOSE request made without CreateRequest, so it has no settings and no operation id.
    // It starts at step 2 and joins the list only after the send; an earlier reply waits in
    // queuedPackets until RoutePackets hands it on.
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
    // Loops until this fragment is used up, switching between length and body phases. Example: a
    // length of 9 plus 9 body bytes arriving as 3 then 10 bytes: the first call stores 3 length
    // bytes, and the second takes the last length byte, switches to the body and copies the 9
    // bytes.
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
          // The buffer only grows; a shorter packet reuses the start of the larger buffer.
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
        // A complete body is passed to E() and routed, and the phase and length index reset so the
        // next byte starts a new length.
        if (this.receiveLength == this.headerLength) {
          SftpPacket packet = new SftpPacket(this.receiveBuffer2, 0, this.headerLength);
          packet.E();
          this.EnqueuePacket(packet);
          this.headerIndex = 0;
          this.bufferIndex = 0;
        }
      }
    }
  }
}
} // /namespace SshClient
