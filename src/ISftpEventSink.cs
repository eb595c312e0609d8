namespace SshClient {
// The owner of a server-side SFTP session (SftpSession): its settings and the events of each
// request. Each request event comes twice (beforeExec true, then false) where it carries that
// flag; the owner may set status[0] to refuse the request or report its own result.
internal interface ISftpEventSink {
  // MaskSensitive: whether logs hide sensitive data.
  bool Rz();
  // The channel of the connection with this id.
  Channel cH(string channelId);
  // Whether version 3 long names show the year of files older than six months.
  bool T();
  // The newline the server announces (version 4 and later).
  string J();
  void O(string connectionId, int code, string description);
  void E(string connectionId, string user, string service, string authMethod, string authParam, bool[] accept, bool[] partialSuccess, string[] availableMethods, string[] rootPath, string keyAlgorithm);
  void n(string connectionId, string user, string path, int control, string[] resolved, int[] status);
  void g(string connectionId, string user, string path, int flags, RemoteFileInfo attrs, int[] status);
  void S(string connectionId, string user, string path, RemoteFileInfo attrs, bool beforeExec, int[] status);
  void m(string connectionId, string user, string path, RemoteFileInfo attrs, bool beforeExec, int[] status);
  void H(string connectionId, string user, string path, bool beforeExec, int[] status);
  void S(string connectionId, string user, string path, bool beforeExec, int[] status);
  void i(string connectionId, string user, string path, int access, int flags, RemoteFileInfo attrs, string[] handleId, bool beforeExec, int[] status);
  void r(string connectionId, string user, string path, string handleId, int[] status);
  void w(string connectionId, string user, string handleId, long offset, int length, int[] status);
  void J(string connectionId, string user, string handleId, long offset, bool beforeExec, int[] status);
  void W(string connectionId, string user, string oldPath, string newPath, int flags, bool beforeExec, int[] status);
  void U(string connectionId, string user, string path, bool beforeExec, int[] status);
}
}
