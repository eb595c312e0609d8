namespace SshClient {
// What the Sshplex component implements to get its engine's (ExecutionContext's) events: the
// connection events and those of its operations, each with the operation id first.
internal interface IRaldaRixCore {
  void FireAppendComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath);
  void FireConnected(int statusCode, string description);
  void FireConnectionStatus(string connectionEvent, int statusCode, string description);
  void FireCreateFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath);
  void FireDeleteFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath);
  void FireDirList(string operationId, string dirEntry, string fileName, bool isDir, long fileSize, string fileTime, bool isSymlink);
  void FireDisconnected(int statusCode, string description);
  void FireDownloadComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath);
  void FireEndTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath);
  void FireError(string operationId, int errorCode, string description, string localFile, string remoteFile);
  void FireExecuteComplete(string operationId, int errorCode, string errorDescription, int exitStatus);
  void FireListDirectoryComplete(string operationId, int errorCode, string errorDescription, string remotePath);
  void FireMakeDirectoryComplete(string operationId, int errorCode, string errorDescription, string remotePath);
  void FireRemoveDirectoryComplete(string operationId, int errorCode, string errorDescription, string directoryName, string remotePath);
  void FireRenameFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath, string newFileName);
  void FireStartTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, string[] filePermissions);
  void FireStderr(string operationId, byte[] text);
  void FireStdout(string operationId, byte[] text);
  void FireTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text, bool[] cancel);
  void FireUpdateFileAttributesComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath);
  void FireUploadComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath);
}
}
