namespace SshClient {
// What the Scp component implements and ScpClient tests its owner for: the connection events
// and the file events of a transfer (direction 0 upload, 1 download).
internal interface IScpComponent {
  void FireConnected(int statusCode, string description);
  void FireConnectionStatus(string connectionEvent, int statusCode, string description);
  void FireDisconnected(int statusCode, string description);
  void FireEndTransfer(int direction, string localFile, string remoteFile, string remotePath);
  void FireError(int errorCode, string description, string localFile, string remoteFile, string remotePath);
  void FireStartTransfer(int direction, string localFile, string remoteFile, string remotePath, string[] filePermissions);
  void FireTransfer(int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text);
}
}
