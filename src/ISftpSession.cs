namespace SshClient {
// The owner of an SFTP channel (SftpSession2): the Sshplex engine (ExecutionContext) and the SFTP
// client session (TransferSession) with UseSFTPChannel. The channel reports to it: errors,
// transfers, listed entries and the completion of its operations, and asks it for the id of a new
// operation and whether a caller's stream is closed after its transfer.
internal interface ISftpSession {
  string lp();
  bool MG();
  bool ShouldCloseStream();
  void R(int errorCode, string description);
  void FireLog(int logLevel, string message);
  void ReportError(string operationId, int errorCode, string description, string localFile, string remoteFile);
  void IX(string operationId, FtpListItem entry);
  void FireTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, string[] filePermissions);
  void FireTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text, bool[] cancel);
  void FireEndTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath);
  void FireTransferComplete(string operationId, int errorCode, string description, string localFile, string remoteFile, string remotePath);
  void B(string operationId, int errorCode, string description, string localFile, string remoteFile, string remotePath);
  void l(string operationId, int errorCode, string description, string localFile, string remoteFile, string remotePath);
  void Mf(string operationId, int statusCode, string description, string remoteFile, string fileName);
  void ReportDelete(string operationId, int errorCode, string description, string remoteFile, string remotePath);
  void ReportRename(string operationId, int errorCode, string description, string remoteFile, string remotePath, string newName);
  void MB(string operationId, int statusCode, string description, string remotePath);
  void FireSetAttributesComplete(string operationId, int errorCode, string description, string remoteFile, string remotePath);
  void FireMakeDirectoryComplete(string operationId, int errorCode, string description, string directory);
  void FireRemoveDirectoryComplete(string operationId, int errorCode, string description, string directory, string remotePath);
}
}
