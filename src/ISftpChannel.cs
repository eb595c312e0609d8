using System.Threading.Tasks;

namespace SshClient {
// The SFTP channel TransferSession hands its actions to when UseSFTPChannel is on (the Sshplex
// SFTP channel, SftpSession2), with the members TransferSession calls on it. The channel class is
// not in the build yet, so that setting fails at logon until it implements this.
internal interface ISftpChannel {
  void SetWindow(int channelId, int windowSize, int maxPacketSize);
  void SetSecureMode(bool overwrite);
  void SetPriority(int transferMode);
  void SetCompressed(bool allowBackslashInName);
  void ResizeBuffers(int maxFileData);
  void SetCommandBytes(byte[] localEol);
  void SetRetryCount(int protocolVersion);
  void SetCacheSweepInterval(int readTimeout);
  void SetAuthToken(string sftpServerExec);
  Task ExecuteExtendedAsync(SshClientSession connection);
  Task ReleaseAsync();
  string GetUserName();
  void SetUserName(string remoteFile);
  string GetDelimiter();
  Task P(string path, bool wait);
  Task E(string path, bool wait);
  Task J(string path, bool wait);
  Task rD(string path);
  Task qU(bool wait);
  Task<RemoteFileInfo> qL(bool wait);
  Task H(RemoteFileInfo attributes, bool wait);
  Task<int> H(string remotePath, string remoteFile, long offset, int length, byte[] data);
  Task S(string remotePath, string remoteFile, long offset, int length, byte[] data);
  Task SendDataAsync(string remotePath, string remoteFile, long offset, int length, byte[] data);
  Task SyncAttributesAsync(string remotePath, string remoteFile);
  Task lw();
  Task rt(string path);
  Task ReadLineWaitAsync(bool wait);
  long GetReceivedBytes();
  long GetDroppedBytes();
  Task<byte[]> c(string remotePath, string remoteFile, bool write);
  Task qe(byte[] handle);
  Task qi(string path);
  Task pd();
}
}
