namespace SshClient {
// The SSH host and algorithm settings of a client engine, and its channel data sends, under the
// names the components call through this type. IAuthSettings implements it.
internal interface IAlgorithmSettings {
  string H();
  void r(string host);
  string o();
  void V(string compressionAlgorithms);
  string d();
  void y(string encryptionAlgorithms);
  string m();
  void x(string kexAlgorithms);
  string a();
  void J(string channelId, byte[] data);
  void S(string channelId, string text);
  string GetSSHHost();
  void SetSSHHost(string host);
  string GetCompressionAlgorithms();
  void SetCompressionAlgorithms(string compressionAlgorithms);
  string GetEncryptionAlgorithms();
  void SetEncryptionAlgorithms(string encryptionAlgorithms);
  string GetSshHost();
  void SetSshHost(string host);
}
}
