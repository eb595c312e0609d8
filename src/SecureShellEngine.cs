namespace SshClient {
// The Scp component's engine: ScpClient under the names Scp calls. Each operation runs to its
// end before the call returns.
internal sealed class SecureShellEngine : ScpClient {
  public SecureShellEngine(object component, object syncObj) : base(component, syncObj) {
  }

  // Settings
  public void SetSyncRoot(object value) { Xs(value); }
  public bool GetConnected() { return uY(); }
  public void SetConnected(bool value) { uf(value); }
  public void SetFilePermissions(string value) { SetFileMode(value); }
  public string GetRemotePath() { return GetRemoteDirectory(); }
  public void SetRemotePath(string value) { SetRemoteDirectory(value); }
  public void SetDownloadStream(StreamHandle stream) { Run(SetDownloadStreamAsync(stream)); }
  public void SetUploadStream(StreamHandle stream) { Run(SetUploadStreamAsync(stream)); }

  // Control
  public string Config(string configurationString) { return XO(configurationString); }
  public void DoEvents() { Xv(); }
  public void Reset() { Xz(); }
  public void Interrupt() { Run(ReenterAsync()); }
  public void SshLogon(string host, int port) { n(host, port); }
  public void SshLogoff() { Run(LogoffAsync()); }
  public void Download() { Run(StartDownloadAsync()); }
  public void Upload() { Run(StartUploadAsync()); }

  // Packet utilities
  public string EncodePacket(byte[] packet) { return pg(packet); }
  public byte[] DecodePacket(string encodedPacket) { return pH(encodedPacket); }
  public string GetSshParam(byte[] payload, string field) { return c(payload, field); }
  public byte[] GetSshParamBytes(byte[] payload, string field) { return a(payload, field); }
  public byte[] SetSshParam(byte[] payload, string fieldType, string fieldValue) { return q(payload, fieldType, fieldValue); }
}
}
