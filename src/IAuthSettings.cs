using System.Collections;
using System.Threading.Tasks;

namespace SshClient {
// The SSH client engine as the components drive it: Sshclient's engine, and the base of the
// other components' engines. Each member is the synchronous face of SshClientSession's work
// under the name the components call; an operation runs to its end before the call returns.
internal class IAuthSettings : SshClientSession, IAlgorithmSettings {
  private Hashtable recordLengths = new Hashtable();
  private Hashtable records = new Hashtable();

  public IAuthSettings(object component, object syncObj) : base(component, syncObj) {
  }

  // Runs one operation of the engine to its end.
  protected static void Run(Task operation) {
    TaskRunner.W(operation);
  }

  protected static T Run<T>(Task<T> operation) {
    return TaskRunner.W(operation);
  }

  // Connection settings
  public object i() { return age; }
  public void Xs(object value) { age = value; }
  public int uh() { return GetLocalPort(); }
  public void uC(int value) { SetLocalPort(value); }
  public string uu() { return GetLocalHost(); }
  public void uN(string value) { SetLocalHost(value); }
  public FirewallHandle uX() { return GetFirewall(); }
  public void uw(FirewallHandle value) { SetFirewall(value); }
  public void uR(int seconds) { SetTimeout(seconds); }
  public void d(string buildNumber) { ((IEngineBase)this).d(buildNumber); }
  public bool uY() { return IsConnected(); }

  public void uf(bool connected) {
    if (connected) Ax();
    else AT();
  }

  // SSH settings
  public int P() { return Kn(); }
  public void d(int port) { rC(port); }
  public string a() { return GetUser(); }
  public void x(string user) { SetUser(user); }
  public string b() { return GetPassword(); }
  public void y(string password) { SetPassword(password); }
  public int d() { return GetAuthenticationMode(); }
  public void g(int authMode) { SetAuthenticationMode(authMode); }
  public new CertificateData H() { return GetHostKey(); }
  public void d(CertificateData acceptServerHostKey) { SetHostKey(acceptServerHostKey); }
  public CertificateData cI() { return GetCertificate(); }
  public void pW(CertificateData certificate) { SetCertificate(certificate); }
  public new string r() { return ArrayHelper.WA(",", GetHostKeyNames()); }
  public void H(string publicKeyAlgorithms) { SetHostKeyAlgorithms(ArrayHelper.U(publicKeyAlgorithms, ",", true)); }
  public void g(string macAlgorithms) { SetMacAlgorithms(ArrayHelper.U(macAlgorithms, ",", true)); }
  public string GetSshUser() { return GetUser(); }
  public void SetSshUser(string user) { SetUser(user); }
  public string GetSshPassword() { return GetPassword(); }
  public void SetSshPassword(string password) { SetPassword(password); }
  public int GetSshPort() { return Kn(); }
  public void SetSshPort(int port) { rC(port); }
  public int GetSshAuthMode() { return GetAuthenticationMode(); }
  public void SetSshAuthMode(int authMode) { SetAuthenticationMode(authMode); }
  public CertificateData GetSshAcceptServerHostKey() { return GetHostKey(); }
  public void SetSshAcceptServerHostKey(CertificateData acceptServerHostKey) { SetHostKey(acceptServerHostKey); }
  public CertificateData GetSshCert() { return GetCertificate(); }
  public void SetSshCert(CertificateData certificate) { SetCertificate(certificate); }
  public int GetSSHAuthMode() { return GetAuthenticationMode(); }
  public string GetSSHPassword() { return GetPassword(); }
  public CertificateData GetAcceptServerHostKey() { return GetHostKey(); }
  public virtual void SSHLogon(string host, int port) { n(host, port); }

  string IAlgorithmSettings.H() { return Ks(); }
  void IAlgorithmSettings.r(string host) { rK(host); }
  string IAlgorithmSettings.o() { return ArrayHelper.WA(",", GetKeyAlgorithms()); }
  void IAlgorithmSettings.V(string value) { SetKeyAlgorithms(ArrayHelper.U(value, ",", true)); }
  string IAlgorithmSettings.d() { return ArrayHelper.WA(",", GetCipherNames()); }
  void IAlgorithmSettings.y(string value) { SetCipherAlgorithms(ArrayHelper.U(value, ",", true)); }
  string IAlgorithmSettings.m() { return ArrayHelper.WA(",", GetKexNames()); }
  void IAlgorithmSettings.x(string value) { SetKexAlgorithms(ArrayHelper.U(value, ",", true)); }
  string IAlgorithmSettings.a() { return ArrayHelper.WA(",", GetMacNames()); }
  void IAlgorithmSettings.J(string channelId, byte[] data) { Run(SendDataAsync(channelId, data)); }
  void IAlgorithmSettings.S(string channelId, string text) { Run(SendPairAsync(channelId, text)); }
  string IAlgorithmSettings.GetSSHHost() { return Ks(); }
  void IAlgorithmSettings.SetSSHHost(string host) { rK(host); }
  string IAlgorithmSettings.GetCompressionAlgorithms() { return ((IAlgorithmSettings)this).o(); }
  void IAlgorithmSettings.SetCompressionAlgorithms(string value) { ((IAlgorithmSettings)this).V(value); }
  string IAlgorithmSettings.GetEncryptionAlgorithms() { return ((IAlgorithmSettings)this).d(); }
  void IAlgorithmSettings.SetEncryptionAlgorithms(string value) { ((IAlgorithmSettings)this).y(value); }
  string IAlgorithmSettings.GetSshHost() { return Ks(); }
  void IAlgorithmSettings.SetSshHost(string host) { rK(host); }

  // Control
  public virtual string XO(string configurationString) { return Run(HandleRequestAsync(new AuthRequest(configurationString))); }
  public virtual void Xv() { Run(((IConnectionFlush)this).J()); }
  public virtual void Xz() { Run(RunReceiveLoopAsync()); }
  public void Ax() { Run(ConnectToAsync(Ks(), Kn())); }
  public void AT() { Disconnect(true); }
  public void n(string host, int port) { Run(ConnectToAsync(host, port)); }
  public void pD() { Run(CloseAsync()); }
  public void uE() { Run(ExchangeKeysAsync()); }

  // Packet utilities
  public string pg(byte[] packet) { return Run(HashAsync(packet)); }
  public byte[] pH(string encodedPacket) { return Run(ReadFileAsync(encodedPacket)); }
  public string c(byte[] payload, string field) { return Run(DecryptAsync(payload, field)); }
  public byte[] a(byte[] payload, string field) { return Run(EncryptAsync(payload, field)); }
  public byte[] q(byte[] payload, string fieldType, string fieldValue) { return Run(DecryptBytesAsync(payload, fieldType, fieldValue)); }

  // Channels
  public Hashtable cG() { return GetEnvironment(); }
  public string T(string channelType) { return Run(OpenChannelAsync(channelType)); }
  public string S(string destHost, int destPort, string srcHost, int srcPort) { return Run(OpenChannelRawAsync(destHost, destPort, srcHost, srcPort)); }
  public void g(string channelId, string terminalType, int width, int height, bool usePixels, string modes) { Run(OpenTerminalAsync(channelId, terminalType, width, height, usePixels, modes)); }
  public void S(string channelId, string service, string parameter) { Run(OpenServiceAsync(channelId, service, parameter)); }
  public void m(string channelId, byte[] data) { Run(SendDataAsync(channelId, data)); }
  public void n(string channelId, int packetType, byte[] payload) { Run(WriteChunkAsync(channelId, packetType, payload)); }
  public void px(string channelId) { Run(SendStringAsync(channelId)); }

  // Received data of the channel reaches the SSHChannelData event in records of this many bytes;
  // 0 hands it on as it arrives.
  public void g(string channelId, int recordLength) {
    GetChannel(channelId);
    BufferPool.j(recordLengths, channelId, recordLength);
  }

  protected internal override async Task SendChannelDataAsync(Channel channel, SftpPacket packet) {
    object recordLength = BufferPool.w(recordLengths, channel.F());
    if (recordLength == null || (int)recordLength <= 0) {
      await base.SendChannelDataAsync(channel, packet);
      return;
    }
    ByteWriter buffer = (ByteWriter)BufferPool.w(records, channel.F());
    if (buffer == null) BufferPool.j(records, channel.F(), buffer = new ByteWriter());
    buffer.E(packet.pH());
    while (buffer.J() >= (int)recordLength) {
      SftpPacket record = new SftpPacket();
      record.rU(buffer.U(0, (int)recordLength));
      buffer.r(0, (int)recordLength);
      await base.SendChannelDataAsync(channel, record);
    }
  }

  // The records belong to one channel: a closed channel's id is handed out again.
  protected internal override async Task SendChannelCloseAsync(Channel channel) {
    recordLengths.Remove(channel.F());
    records.Remove(channel.F());
    await base.SendChannelCloseAsync(channel);
  }

  public override async Task ForwardAsync(int code, string description) {
    recordLengths.Clear();
    records.Clear();
    await base.ForwardAsync(code, description);
  }
}
}
