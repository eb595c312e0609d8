namespace SshClient {
// The Sftp component's engine: TransferSession under the names Sftp calls. Each operation runs to
// its end before the call returns. An action taking a path gets it in LocalDirectory.
internal sealed class SftpEngine : TransferSession {
  public SftpEngine(object component, object syncObj) : base(component, syncObj) {
  }

  // Settings
  public void SetSyncRoot(object value) { Xs(value); }
  public void SetConnected(bool value) {
    if (value) Connect();
    else Disconnect();
  }
  public void SetRemotePath(string value) { ChangeRemotePath(value); }
  public int GetSSHPort() { return Kn(); }
  public void SetSSHPort(int port) { rC(port); }
  public string GetSSHUser() { return GetUser(); }
  public void SetSSHUser(string user) { SetUser(user); }
  public void SetSSHPassword(string password) { SetPassword(password); }
  public void SetSSHAuthMode(int authMode) { SetAuthenticationMode(authMode); }
  public void SetAcceptServerHostKey(CertificateData hostKey) { SetHostKey(hostKey); }
  public CertificateData GetSSHCert() { return GetCertificate(); }
  public void SetSSHCert(CertificateData certificate) { SetCertificate(certificate); }
  public void SetDownloadStream(StreamHandle stream) { Run(SetDownloadStreamAsync(stream)); }
  public void SetUploadStream(StreamHandle stream) { Run(SetUploadStreamAsync(stream)); }

  // Control
  public string Config(string configurationString) { return XO(configurationString); }
  public void DoEvents() { Xv(); }
  public void Reset() { Xz(); }
  public void Interrupt() { Run(InterruptAsync()); }
  public new void Connect() { Run(LogonAsync()); }
  public new void Disconnect() { AT(); }
  public override void SSHLogon(string host, int port) {
    rK(host);
    rC(port);
    Connect();
  }
  public void SSHLogoff() { Run(PerformActionAsync(2)); }

  // Transfers
  public void Download() { Run(DownloadAsync()); }
  public void Upload() { Run(UploadAsync()); }
  public void Append() { Run(PerformActionAsync(5)); }
  // The queue holds remote and local names in pairs, the remote one first.
  public void QueueFile(string localFile, string remoteFile) { Run(QueueFileAsync(remoteFile, localFile)); }
  public void ResetQueue() { Run(ClearQueueAsync()); }

  // Remote files and folders
  public void ListDirectory() { Run(ListDirectoryAsync()); }
  public void MakeDirectory(string newDir) { Run(MakeDirectoryAsync(newDir)); }
  public void RemoveDirectory(string dirName) { Run(RemoveDirectoryAsync(dirName)); }
  public void RenameFile(string newName) { Run(RenameFileAsync(newName)); }
  public void QueryFileAttributes() { Run(QueryFileAttributesAsync()); }
  public void UpdateFileAttributes() { Run(UpdateFileAttributesAsync()); }
  public bool FileExists() { return Run(ExistsCheckAsync()); }
  public bool CheckFileExists() { return Run(ExistsCheckAsync()); }

  public void ChangeRemotePath(string remotePath) {
    SetLocalDirectory(remotePath);
    Run(PerformActionAsync(11));
  }

  public void CreateFile(string fileName) {
    SetLocalDirectory(fileName);
    Run(PerformActionAsync(14));
  }

  public void DeleteFile(string fileName) {
    SetLocalDirectory(fileName);
    Run(PerformActionAsync(6));
  }

  // Packet utilities
  public string EncodePacket(byte[] packet) { return pg(packet); }
  public byte[] DecodePacket(string encodedPacket) { return pH(encodedPacket); }
  public string GetSSHParam(byte[] payload, string field) { return c(payload, field); }
  public byte[] GetSSHParamBytes(byte[] payload, string field) { return a(payload, field); }
  public byte[] SetSSHParam(byte[] payload, string fieldType, string fieldValue) { return q(payload, fieldType, fieldValue); }
}
}
