namespace SshClient {
// What the Sftp component implements to get its engine's connection and transfer events; the
// engine (TransferSession) keeps its owner when it is one.
internal interface ISftpEvents {
  void FireConnected(int statusCode, string description);
  void FireConnectionStatus(string connectionEvent, int statusCode, string description);
  void FireDirList(string dirEntry, string fileName, bool isDir, long fileSize, string fileTime, bool isSymlink);
  void FireDisconnected(int statusCode, string description);
  void FireEndTransfer(int direction, string localFile, string remoteFile);
  void FireError(int errorCode, string description, string localFile, string remoteFile);
  void FireStartTransfer(int direction, string localFile, string remoteFile);
  void FireTransfer(int direction, string localFile, string remoteFile, long bytesTransferred, int percentDone, byte[] text, bool[] cancel);
}
}
