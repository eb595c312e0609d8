using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using SshClient;
using Xunit;

namespace RaldaRix.Tests {
// The Sshclient component's engine, created and driven as src/nsoftware/RaldaRix/sshclient.cs
// drives it, with this sink in the component's place (the public component refuses: no licence).
public class SshclientTests {
  internal sealed class Sink : ISshControl, IScpConfiguration {
    public bool AcceptHostKey = true;
    public readonly StringBuilder Data = new StringBuilder();
    public readonly List<string> Events = new List<string>();
    public string HostKeyAlgorithm;

    public void FireConnected(int statusCode, string description) { Events.Add("Connected " + statusCode); }
    public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {}
    public void FireDisconnected(int statusCode, string description) { Events.Add("Disconnected " + statusCode); }
    public void FireError(int errorCode, string description) { Events.Add("Error " + errorCode); }
    public void FireLog(int logLevel, string message, string logType) {}
    public void FireSSHChannelClosed(string channelId) { Events.Add("Closed " + channelId); }
    public void FireSSHChannelData(string channelId, byte[] channelData) { Data.Append(Encoding.ASCII.GetString(channelData)); }
    public void FireSSHChannelEOF(string channelId) { Events.Add("EOF " + channelId); }
    public void FireSSHChannelOpened(string channelId) { Events.Add("Opened " + channelId); }
    public void FireSSHChannelOpenRequest(string channelId, string service, byte[] parameters, bool[] accept) {}
    public void FireSSHChannelReadyToSend(string channelId) {}
    public void FireSSHChannelRequest(string channelId, string requestType, byte[] packet, bool[] success) { Events.Add("Request " + requestType); }
    public void FireSSHChannelRequested(string channelId, string requestType, byte[] packet) {}
    public void FireSSHCustomAuth(string[] packet) {}
    public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) { response[0] = TestServer.Password; }
    public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) {
      HostKeyAlgorithm = keyAlgorithm;
      accept[0] = AcceptHostKey;
    }
    public void FireSSHStatus(string message) {}
  }

  // The engine with the defaults the component's constructor sets.
  internal static IAuthSettings Engine(Sink sink) {
    IAuthSettings obj = new IAuthSettings(sink, new object());
    ((IEngineBase)obj).r("RaldaRix");
    obj.d("8669");
    obj.uC(0);
    obj.g(2);
    ((IAlgorithmSettings)obj).V("none,zlib");
    ((IAlgorithmSettings)obj).y("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
    ((IAlgorithmSettings)obj).r("");
    ((IAlgorithmSettings)obj).x("curve25519-sha256,curve25519-sha256@libssh.org,diffie-hellman-group-exchange-sha256,diffie-hellman-group14-sha256,diffie-hellman-group16-sha512,diffie-hellman-group18-sha512,ecdh-sha2-nistp256,ecdh-sha2-nistp384,ecdh-sha2-nistp521,diffie-hellman-group-exchange-sha1,diffie-hellman-group14-sha1,diffie-hellman-group1-sha1,gss-group14-sha256-toWM5Slw5Ew8Mqkay+al2g==,gss-group16-sha512-toWM5Slw5Ew8Mqkay+al2g==,gss-nistp256-sha256-toWM5Slw5Ew8Mqkay+al2g==,gss-curve25519-sha256-toWM5Slw5Ew8Mqkay+al2g==,gss-group14-sha1-toWM5Slw5Ew8Mqkay+al2g==,gss-gex-sha1-toWM5Slw5Ew8Mqkay+al2g==");
    obj.g("hmac-sha2-256,hmac-sha2-512,hmac-sha1,hmac-md5,hmac-ripemd160,hmac-sha1-96,hmac-md5-96,hmac-sha2-256-96,hmac-sha2-512-96,hmac-ripemd160-96,hmac-sha2-256-etm@openssh.com,hmac-sha2-512-etm@openssh.com,umac-64@openssh.com,umac-64-etm@openssh.com,umac-128@openssh.com,umac-128-etm@openssh.com");
    obj.y("");
    obj.d(22);
    obj.H("ssh-ed25519,ecdsa-sha2-nistp256,ecdsa-sha2-nistp384,ecdsa-sha2-nistp521,rsa-sha2-256,rsa-sha2-512,ssh-rsa,ssh-ed448,ssh-dss,x509v3-sign-rsa,x509v3-sign-dss");
    obj.x("");
    obj.uR(60);
    return obj;
  }

  // SSHUser and SSHPassword, then SSHLogon.
  internal static IAuthSettings LoggedOn(Sink sink) {
    IAuthSettings obj = Engine(sink);
    obj.x(TestServer.User);
    obj.y(TestServer.Password);
    obj.n(TestServer.Host, TestServer.Port);
    return obj;
  }

  // DoEvents until done or 20 s pass.
  internal static void Pump(IAuthSettings obj, Func<bool> done) {
    DateTime end = DateTime.UtcNow.AddSeconds(20);
    while (!done() && obj.uY() && DateTime.UtcNow < end) obj.Xv();
    Assert.True(done(), "timed out");
  }

  [Fact]
  public void ConnectLogsOnAndLogsOff() {
    Sink sink = new Sink();
    IAuthSettings obj = Engine(sink);
    obj.x(TestServer.User);
    obj.y(TestServer.Password);
    ((IAlgorithmSettings)obj).r(TestServer.Host);
    obj.d(TestServer.Port);
    obj.Ax();
    Assert.True(obj.uY());
    Assert.Contains("Connected 0", sink.Events);
    obj.pD();
    Assert.False(obj.uY());
    obj.n(TestServer.Host, TestServer.Port);
    Assert.True(obj.uY());
    obj.AT();
    Assert.False(obj.uY());
    Assert.Contains(sink.Events, e => e.StartsWith("Disconnected"));
  }

  [Fact]
  public void PublicKeyAndKeyboardInteractiveLogOn() {
    Sink sink = new Sink();
    IAuthSettings obj = Engine(sink);
    obj.x(TestServer.User);
    obj.g(3);
    obj.pW(new CertificateData(6, TestServer.KeyPath, "", "*"));
    obj.n(TestServer.Host, TestServer.Port);
    Assert.True(obj.uY());
    obj.pD();

    // An Ed25519 key with an empty SSHPubKeyAuthSigAlgorithms: the key's own algorithm is sent.
    obj = Engine(sink);
    obj.x(TestServer.User);
    obj.g(3);
    obj.XO("SSHPubKeyAuthSigAlgorithms=");
    obj.pW(new CertificateData(6, TestServer.Ed25519KeyPath, "", "*"));
    obj.n(TestServer.Host, TestServer.Port);
    Assert.True(obj.uY());
    obj.pD();

    obj = Engine(sink);
    obj.x(TestServer.User);
    obj.g(4);
    obj.n(TestServer.Host, TestServer.Port);
    Assert.True(obj.uY());
    obj.pD();
  }

  [Fact]
  public void WrongPasswordFailsWithItsError() {
    IAuthSettings obj = Engine(new Sink());
    obj.x(TestServer.User);
    obj.y("not-the-password");
    EngineException error = Assert.ThrowsAny<EngineException>(() => obj.n(TestServer.Host, TestServer.Port));
    Assert.NotEqual(0, error.i());
    Assert.False(string.IsNullOrEmpty(error.c()));
    Assert.False(obj.uY());
  }

  [Fact]
  public void HostKeyRejectedByTheCallbackEndsTheLogon() {
    Sink sink = new Sink { AcceptHostKey = false };
    IAuthSettings obj = Engine(sink);
    obj.x(TestServer.User);
    obj.y(TestServer.Password);
    Assert.ThrowsAny<EngineException>(() => obj.n(TestServer.Host, TestServer.Port));
    Assert.False(obj.uY());
  }

  // Each key exchange, host key, cipher and MAC family and zlib compression, set as the
  // component's algorithm properties set them, completes a handshake and a login.
  [Theory]
  [InlineData("curve25519-sha256", null, null, null, null)]
  [InlineData("ecdh-sha2-nistp256", null, null, null, null)]
  [InlineData("diffie-hellman-group14-sha256", null, null, null, null)]
  [InlineData("diffie-hellman-group16-sha512", null, null, null, null)]
  [InlineData("diffie-hellman-group-exchange-sha256", null, null, null, null)]
  [InlineData(null, "rsa-sha2-256", null, null, null)]
  [InlineData(null, "rsa-sha2-512", null, null, null)]
  [InlineData(null, "ecdsa-sha2-nistp256", null, null, null)]
  [InlineData(null, "ssh-ed25519", null, null, null)]
  [InlineData(null, null, "aes128-ctr", "hmac-sha2-512-etm@openssh.com", null)]
  [InlineData(null, null, "aes256-cbc", "umac-64@openssh.com", null)]
  [InlineData(null, null, "aes256-gcm@openssh.com", null, null)]
  [InlineData(null, null, "chacha20-poly1305@openssh.com", null, null)]
  [InlineData(null, null, "aes192-ctr", "umac-128-etm@openssh.com", "zlib@openssh.com")]
  public void EachAlgorithmFamilyNegotiatesAndLogsOn(string kex, string hostKey, string cipher, string mac, string compression) {
    Sink sink = new Sink();
    IAuthSettings obj = Engine(sink);
    if (kex != null) ((IAlgorithmSettings)obj).x(kex);
    if (hostKey != null) obj.H(hostKey);
    if (cipher != null) ((IAlgorithmSettings)obj).y(cipher);
    if (mac != null) obj.g(mac);
    if (compression != null) ((IAlgorithmSettings)obj).V(compression);
    obj.x(TestServer.User);
    obj.y(TestServer.Password);
    obj.n(TestServer.Host, TestServer.Port);
    if (kex != null) Assert.Equal(kex, obj.esb);
    if (hostKey != null) Assert.Equal(hostKey, sink.HostKeyAlgorithm);
    if (cipher != null) Assert.Equal(cipher, obj.etp);
    if (mac != null) Assert.Equal(mac, obj.ets);
    string id = obj.T("session");
    obj.S(id, "exec", "echo negotiated");
    Pump(obj, () => sink.Events.Contains("Closed " + id));
    Assert.Equal("negotiated\n", sink.Data.ToString());
    obj.pD();
  }

  [Fact]
  public void ExecOnASessionChannel() {
    Sink sink = new Sink();
    IAuthSettings obj = LoggedOn(sink);
    string id = obj.T("session");
    Assert.True(obj.cG().ContainsKey(id));
    obj.S(id, "exec", "echo one; echo two; cat");
    Pump(obj, () => sink.Data.ToString() == "one\ntwo\n");
    obj.px(id);
    Pump(obj, () => sink.Events.Contains("Closed " + id));
    Assert.False(obj.cG().ContainsKey(id));
    obj.pD();
  }

  // ChangeRecordLength belongs to its channel: the next channel on the same id, after a close
  // and after the connection ends, gets its data unchanged.
  [Fact]
  public void RecordLengthEndsWithItsChannel() {
    Sink sink = new Sink();
    IAuthSettings obj = LoggedOn(sink);
    string id = obj.T("session");
    obj.g(id, 10);
    obj.S(id, "exec", "printf 0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ");
    Pump(obj, () => sink.Events.Contains("Closed " + id));
    Assert.Equal("0123456789ABCDEFGHIJKLMNOPQRST", sink.Data.ToString());
    void NextChannelGetsItsDataUnchanged() {
      sink.Data.Clear();
      sink.Events.Clear();
      Assert.Equal(id, obj.T("session"));
      obj.S(id, "exec", "printf second");
      Pump(obj, () => sink.Events.Contains("Closed " + id));
      Assert.Equal("second", sink.Data.ToString());
    }
    NextChannelGetsItsDataUnchanged();
    Assert.Equal(id, obj.T("session"));
    obj.g(id, 10);
    sink.Data.Clear();
    obj.S(id, "exec", "printf 0123456789ABCDEF; cat");
    Pump(obj, () => sink.Data.ToString() == "0123456789");
    obj.AT();
    obj.n(TestServer.Host, TestServer.Port);
    NextChannelGetsItsDataUnchanged();
    obj.pD();
  }

  [Fact]
  public void DirectTcpIpChannelCarriesDataBothWays() {
    using (EchoServer echo = new EchoServer()) {
      Sink sink = new Sink();
      IAuthSettings obj = LoggedOn(sink);
      string id = obj.S("127.0.0.1", echo.Port, "127.0.0.1", 40000);
      ((IAlgorithmSettings)obj).J(id, Encoding.ASCII.GetBytes("ping "));
      obj.m(id, Encoding.ASCII.GetBytes("pong"));
      Pump(obj, () => sink.Data.ToString() == "ping pong");
      obj.px(id);
      obj.pD();
    }
  }

  [Fact]
  public void TerminalShellTakesInputAndRekeysMidSession() {
    Sink sink = new Sink();
    IAuthSettings obj = LoggedOn(sink);
    string id = obj.T("session");
    obj.g(id, "vt100", 80, 24, false, "");
    obj.S(id, "shell", "");
    ((IAlgorithmSettings)obj).S(id, "echo before-$((6*7))\n");
    Pump(obj, () => sink.Data.ToString().Contains("before-42"));
    obj.uE();
    obj.m(id, Encoding.ASCII.GetBytes("echo after-$((6*8)); exit\n"));
    Pump(obj, () => sink.Events.Contains("Closed " + id));
    Assert.Contains("after-48", sink.Data.ToString());
    obj.pD();
  }

  [Fact]
  public void DataOnAChannelThatIsNotOpenIsRefused() {
    Sink sink = new Sink();
    IAuthSettings obj = LoggedOn(sink);
    Assert.ThrowsAny<EngineException>(() => ((IAlgorithmSettings)obj).J("4711", new byte[] { 1 }));
    Assert.True(obj.uY());
    obj.pD();
  }
}
}
