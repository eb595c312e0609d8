using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using nsoftware.RaldaRix;
using SshClient;
using Xunit;

namespace RaldaRix.Tests {
// The connection layer all components share (SshSession2, HttpProxyConnection, TcpClientSocket),
// driven through the Sshclient component's engine as SshclientTests drives it.
public class ConnectionTests {
  [Fact]
  public void RefusedHostKeyFailsTheLogonWith1030() {
    IAuthSettings obj = SshclientTests.Engine(new SshclientTests.Sink { AcceptHostKey = false });
    obj.x(TestServer.User);
    obj.y(TestServer.Password);
    EngineException error = Assert.ThrowsAny<EngineException>(() => obj.n(TestServer.Host, TestServer.Port));
    Assert.Equal(1030, error.i());
  }

  // An exit-signal request built with SetSSHParam; GetSSHParam reads the fields after its boolean.
  [Fact]
  public void GetSSHParamReadsTheFieldsAfterABoolean() {
    IAuthSettings obj = SshclientTests.Engine(new SshclientTests.Sink());
    byte[] packet = null;
    foreach (string[] field in new[] { new[] { "b", "98" }, new[] { "i", "0" }, new[] { "s", "exit-signal" }, new[] { "f", "false" },
        new[] { "s", "TERM" }, new[] { "f", "true" }, new[] { "s", "it ended" }, new[] { "s", "en" } })
      packet = obj.q(packet, field[0], field[1]);
    Assert.Equal("True", obj.c(packet, "coredumped"));
    Assert.Equal("it ended", obj.c(packet, "errormessage"));
    Assert.Equal("en", obj.c(packet, "language"));
  }

  // A server's Curve25519 value that is no public key ends the key exchange with 1038, as
  // ComputeExchangeHash meets it, instead of going on with no shared secret.
  [Fact]
  public void MalformedServerKeyExchangeValueFailsWith1038() {
    IAuthSettings obj = SshclientTests.Engine(new SshclientTests.Sink());
    obj.esb = "curve25519-sha256";
    obj.euc = new DhKeyPair(5, new byte[32], new byte[32]);
    obj.SetPrivateKeyBlobOverride(new byte[5]);
    Assert.Equal(1038, Assert.Throws<SshException>(() => obj.ResetState2()).d());
  }

  // Reset (obj.Xz(), as the component's Reset calls it) after other values are set: each
  // property reads the DefaultValue of the Sshclient component again.
  [Fact]
  public void ResetBringsBackTheComponentDefaults() {
    IAuthSettings obj = SshclientTests.Engine(new SshclientTests.Sink());
    string ciphers = ((IAlgorithmSettings)obj).d(), compression = ((IAlgorithmSettings)obj).o();
    obj.d(2222);
    obj.uR(5);
    ((IAlgorithmSettings)obj).y("aes128-ctr");
    ((IAlgorithmSettings)obj).V("zlib");
    obj.Xz();
    Assert.Equal(22, obj.P());
    Assert.Equal(60, ((ITimeoutSettings)obj).L());
    Assert.Equal(ciphers, ((IAlgorithmSettings)obj).d());
    Assert.Equal(compression, ((IAlgorithmSettings)obj).o());
  }

  // The Firewall property as the component's getter gives it (new Firewall(obj.uX())).
  static Firewall ProxyFirewall(IAuthSettings obj, int type, int port) {
    Firewall firewall = new Firewall(obj.uX());
    firewall.FirewallType = type;
    firewall.Host = "127.0.0.1";
    firewall.Port = port;
    return firewall;
  }

  // NTLM over an HTTP proxy (type 4) has no provider here: the logon fails at once with 702, not
  // with 302 when the Timeout (5 s) ends.
  [Fact]
  public void NtlmProxyFailsAtOnceWith702() {
    using (ConnectProxy proxy = new ConnectProxy(null)) {
      IAuthSettings obj = SshclientTests.Engine(new SshclientTests.Sink());
      ProxyFirewall(obj, 4, proxy.Port);
      obj.uR(5);
      obj.x(TestServer.User);
      obj.y(TestServer.Password);
      EngineException error = Assert.ThrowsAny<EngineException>(() => obj.n(TestServer.Host, TestServer.Port));
      Assert.Equal(702, error.i());
      Assert.Equal(0, proxy.Tunnels);
    }
  }

  // A proxy that wants "proxy-secret" by Basic or Digest (its 407 with a body of "denied" or none).
  // The Basic CONNECT goes first: the right password opens the tunnel (for Digest, through the
  // Digest exchange); a wrong one fails with 118 and the proxy's status line, and so does any
  // other refusal of the Basic CONNECT (a 503).
  [Theory]
  [InlineData("Digest", "denied", "proxy-secret", 0)]
  [InlineData("Digest", "", "proxy-secret", 0)]
  [InlineData("Basic", "denied", "proxy-secret", 0)]
  [InlineData("Basic", "denied", "wrong", 118)]
  [InlineData("Digest", "denied", "wrong", 118)]
  [InlineData("Basic", "denied", "wrong", 118, "503 Service Unavailable")]
  public void ProxyIsPassedOnlyWithItsPassword(string scheme, string body, string password, int code, string status = "407 Proxy Authentication Required") {
    using (ConnectProxy proxy = new ConnectProxy("proxy-secret", scheme, body, status)) {
      IAuthSettings obj = SshclientTests.Engine(new SshclientTests.Sink());
      Firewall firewall = ProxyFirewall(obj, 1, proxy.Port);
      firewall.User = "proxy-user";
      firewall.Password = password;
      obj.uR(10);
      if (code == 0) {
        LogOnThrough(obj, proxy);
        return;
      }
      obj.x(TestServer.User);
      obj.y(TestServer.Password);
      EngineException error = Assert.ThrowsAny<EngineException>(() => obj.n(TestServer.Host, TestServer.Port));
      Assert.Equal(code, error.i());
      Assert.Contains(" " + status, error.Message);
      Assert.Equal(0, proxy.Tunnels);
    }
  }

  [Fact]
  public void LogonThroughAnHttpProxySetThroughTheFirewallGetter() {
    using (ConnectProxy proxy = new ConnectProxy(null)) {
      IAuthSettings obj = SshclientTests.Engine(new SshclientTests.Sink());
      ProxyFirewall(obj, 1, proxy.Port);
      LogOnThrough(obj, proxy);
    }
  }

  // Logs on and off; the connection went through one tunnel of the proxy.
  private static void LogOnThrough(IAuthSettings obj, ConnectProxy proxy) {
    obj.x(TestServer.User);
    obj.y(TestServer.Password);
    obj.n(TestServer.Host, TestServer.Port);
    Assert.True(obj.uY());
    Assert.Equal(1, proxy.Tunnels);
    obj.pD();
  }
}

// Stands in for an HTTP proxy, on 127.0.0.1 at a free port: opens a CONNECT tunnel and relays bytes
// both ways. Given a password, it opens the tunnel only for a CONNECT whose Basic credentials or
// digest response (with the CONNECT target as its uri) match it, else answers 407 with a challenge
// of its scheme and the body given (or with the status given); after a Basic refusal it closes, as
// an HTTP/1.0 proxy does.
sealed class ConnectProxy : LoopbackServer {
  private readonly string password, scheme, body, status;
  public int Tunnels;

  public ConnectProxy(string password, string scheme = "Digest", string body = "denied", string status = "407 Proxy Authentication Required") {
    this.password = password;
    this.scheme = scheme;
    this.body = body;
    this.status = status;
  }

  protected override void Serve(Socket client) {
    try {
      string head;
      while ((head = ReadHead(client)) != null) {
        string target = head.Split(' ')[1];
        if (password != null && !Authorized(head, target)) {
          string challenge = scheme == "Basic" ? "Basic realm=\"raldarix\"" : "Digest realm=\"raldarix\", nonce=\"4a2f\", qop=\"auth\"";
          client.Send(Encoding.ASCII.GetBytes("HTTP/1.0 " + status + "\r\nProxy-Authenticate: " + challenge + "\r\nContent-Length: " + body.Length + "\r\n\r\n" + body));
          if (scheme == "Basic") return;
          continue;
        }
        string[] hostPort = target.Split(':');
        Socket server = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
        server.Connect(hostPort[0], int.Parse(hostPort[1]));
        Interlocked.Increment(ref Tunnels);
        // The reply goes out with the server's first bytes (its banner) in one packet.
        string established = "HTTP/1.0 200 Connection established\r\n\r\n";
        byte[] reply = new byte[8192];
        int length = Encoding.ASCII.GetBytes(established, 0, established.Length, reply, 0);
        length += server.Receive(reply, length, reply.Length - length, SocketFlags.None);
        client.Send(reply, 0, length, SocketFlags.None);
        new Thread(() => Relay(client, server)) { IsBackground = true }.Start();
        Relay(server, client);
        server.Close();
        return;
      }
    } catch (SocketException) {
    } finally {
      client.Close();
    }
  }

  // The request line and headers, read a byte at a time so nothing after them is taken.
  private static string ReadHead(Socket client) {
    StringBuilder head = new StringBuilder();
    byte[] one = new byte[1];
    while (!head.ToString().EndsWith("\r\n\r\n")) {
      if (client.Receive(one) == 0) return null;
      head.Append((char)one[0]);
    }
    return head.ToString();
  }

  private bool Authorized(string head, string target) {
    if (scheme == "Basic") return head.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("proxy-user:" + password)) + "\r\n");
    Match header = Regex.Match(head, "Proxy-Authorization: Digest (.*)\r\n");
    if (!header.Success) return false;
    Func<string, string> field = name => Regex.Match(header.Groups[1].Value, name + "=\"?([^\",]*)").Groups[1].Value;
    string ha1 = Md5(field("username") + ":raldarix:" + password);
    string ha2 = Md5("CONNECT:" + target);
    string expected = Md5(ha1 + ":4a2f:" + field("nc") + ":" + field("cnonce") + ":auth:" + ha2);
    return field("uri") == target && field("response") == expected;
  }

  private static string Md5(string text) {
    using (MD5 md5 = MD5.Create()) return BitConverter.ToString(md5.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "").ToLowerInvariant();
  }

  private static void Relay(Socket from, Socket to) {
    byte[] buffer = new byte[8192];
    try {
      int count;
      while ((count = from.Receive(buffer)) > 0) to.Send(buffer, 0, count, SocketFlags.None);
      to.Shutdown(SocketShutdown.Send);
    } catch (SocketException) {
    } catch (ObjectDisposedException) {
    }
  }

}
}
