using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using nsoftware.RaldaRix;
using SshClient;
using Xunit;

namespace RaldaRix.Tests {
// The Sshreversetunnel component's engine, created and driven as
// src/nsoftware/RaldaRix/Sshreversetunnel.cs drives it, with this sink in the component's place.
// The test sshd listens on 127.0.0.1 for the forwards; the forwarding target is an EchoServer.
public class SshreversetunnelTests {
  internal sealed class Sink : IReverseTunnelControl, IScpConfiguration {
    private readonly List<string> events = new List<string>();
    public bool Refuse;

    private void Add(string e) { lock (events) events.Add(e); }
    public int Count(string prefix) { lock (events) return events.FindAll(e => e.StartsWith(prefix)).Count; }
    public string Last(string prefix) { lock (events) return events.FindLast(e => e.StartsWith(prefix)); }

    public void FireConnected(int statusCode, string description) { Add("Connected " + statusCode); }
    public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {}
    public void FireDisconnected(int statusCode, string description) { Add("Disconnected"); }
    public void FireError(int errorCode, string description) { Add("Error " + errorCode); }
    public void FireLog(int logLevel, string message, string logType) {}
    public void FireReconnectAttempt(string host, int port, int retryCount, int retriesRemaining, int maxRetryCount, int retryInterval, int retryType, int remoteListeningPort, bool[] cancel) {}
    public void FireSSHChannelClosed(string channelId) { Add("Closed " + channelId); }
    public void FireSSHChannelData(string channelId, byte[] channelData) { Add("Data " + channelId); }
    public void FireSSHChannelEOF(string channelId) {}
    public void FireSSHChannelOpened(string channelId) { Add("Opened " + channelId); }
    public void FireSSHChannelOpenRequest(string channelId, string service, byte[] parameters, bool[] accept) {}
    public void FireSSHChannelOpenRequest(string channelId, string service, string connectedAddress, int connectedPort, string originAddress, int originPort, bool[] accept) {
      Add("OpenRequest " + service + " " + connectedAddress + ":" + connectedPort + " " + accept[0]);
      if (Refuse) accept[0] = false;
    }
    public void FireSSHChannelReadyToSend(string channelId) {}
    public void FireSSHChannelRequest(string channelId, string requestType, byte[] packet, bool[] success) {}
    public void FireSSHChannelRequested(string channelId, string requestType, byte[] packet) {}
    public void FireSSHCustomAuth(string[] packet) {}
    public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) {}
    public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) { accept[0] = true; }
    public void FireSSHStatus(string message) {}
  }

  // The engine with the defaults the component's constructor sets, then SSHUser, SSHPassword, the
  // Config settings given and SSHLogon.
  static SshEngine3 LoggedOn(Sink sink, params string[] settings) {
    SshEngine3 obj = new SshEngine3(sink, new object());
    ((IEngineBase)obj).r("RaldaRix");
    obj.d("8669");
    obj.uC(0);
    obj.g(2);
    ((IAlgorithmSettings)obj).V("none,zlib");
    ((IAlgorithmSettings)obj).y("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
    ((IAlgorithmSettings)obj).r("");
    obj.y("");
    obj.d(22);
    obj.x("");
    obj.uR(60);
    obj.x(TestServer.User);
    obj.y(TestServer.Password);
    foreach (string setting in settings) obj.XO(setting);
    obj.n(TestServer.Host, TestServer.Port);
    return obj;
  }

  static int FreePort() {
    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
    listener.Start();
    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
    listener.Stop();
    return port;
  }

  static void WaitFor(Func<bool> condition) {
    DateTime deadline = DateTime.Now.AddSeconds(10);
    while (!condition()) {
      Assert.True(DateTime.Now < deadline, "Timed out.");
      Thread.Sleep(10);
    }
  }

  // A client of the port the server listens on for the engine.
  static TcpClient Client(int port) {
    TcpClient client = new TcpClient();
    client.Connect(IPAddress.Loopback, port);
    client.ReceiveTimeout = 10000;
    return client;
  }

  static string Read(TcpClient client, int length) {
    byte[] buffer = new byte[length];
    int count = 0, read;
    while (count < length && (read = client.GetStream().Read(buffer, count, length - count)) > 0) count += read;
    return Encoding.ASCII.GetString(buffer, 0, count);
  }

  static string Echo(TcpClient client, string text) {
    client.GetStream().Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
    return Read(client, text.Length);
  }

  [DllImport("libc")]
  static extern int readlink(string path, byte[] buffer, int size);

  // Kills the sshd process that listens on 127.0.0.1:port for the engine, the one serving its
  // connection, which drops as when that process dies (tests/run.sh runs as root).
  static void KillListener(int port) {
    string inode = null;
    foreach (string line in File.ReadAllLines("/proc/net/tcp")) {
      string[] fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
      if (fields[1] == "0100007F:" + port.ToString("X4") && fields[3] == "0A") inode = fields[9];
    }
    byte[] target = new byte[64];
    foreach (string process in Directory.GetDirectories("/proc")) {
      int pid;
      if (!int.TryParse(Path.GetFileName(process), out pid)) continue;
      try {
        foreach (string fd in Directory.GetFiles(process + "/fd"))
          if (Encoding.ASCII.GetString(target, 0, Math.Max(0, readlink(fd, target, target.Length))) == "socket:[" + inode + "]") {
            Process.GetProcessById(pid).Kill();
            return;
          }
      } catch (IOException) {
      } catch (UnauthorizedAccessException) {
      }
    }
    Assert.Fail("No process listens on port " + port + ".");
  }

  // Whether a connection to port is forwarded to the echo server.
  static bool Forwarded(int port) {
    try {
      using (TcpClient client = Client(port)) return Echo(client, "again") == "again";
    } catch (SocketException) {
      return false;
    }
  }

  [Fact]
  public void LogsOnAndOff() {
    Sink sink = new Sink();
    SshEngine3 obj = LoggedOn(sink);
    Assert.True(obj.uY());
    obj.pD();
    Assert.False(obj.uY());
    Assert.Equal(1, sink.Count("Connected 0"));
    Assert.Equal(1, sink.Count("Disconnected"));
  }

  [Fact]
  public void ForwardsTwoConnectionsAtOnceToTheEchoServer() {
    using (EchoServer echo = new EchoServer()) {
      Sink sink = new Sink();
      SshEngine3 obj = LoggedOn(sink);
      int port = FreePort();
      obj.U("127.0.0.1", port, "127.0.0.1", echo.Port);
      using (TcpClient first = Client(port))
      using (TcpClient second = Client(port)) {
        Assert.Equal("one", Echo(first, "one"));
        Assert.Equal("two", Echo(second, "two"));
        Assert.Equal("three", Echo(first, "three"));
        Assert.Equal(2, new SSHRTChannelMap(obj.cG()).Count);
        Assert.Equal(2, sink.Count("OpenRequest forwarded-tcpip 127.0.0.1:" + port + " True"));
        Assert.Equal(2, sink.Count("Opened"));
        Assert.True(sink.Count("Data") >= 3);
      }
      WaitFor(() => sink.Count("Closed") == 2);
      Assert.Equal(0, new SSHRTChannelMap(obj.cG()).Count);
      obj.pD();
    }
  }

  [Fact]
  public void SendsDataOnAChannelAndClosesIt() {
    using (EchoServer echo = new EchoServer()) {
      Sink sink = new Sink();
      SshEngine3 obj = LoggedOn(sink);
      int port = FreePort();
      obj.U("127.0.0.1", port, "127.0.0.1", echo.Port);
      using (TcpClient client = Client(port)) {
        WaitFor(() => sink.Count("Opened") == 1);
        string channelId = sink.Last("Opened").Substring(7);
        Assert.Equal("forwarded-tcpip", new SSHRTChannelMap(obj.cG())[channelId].Service);
        ((IAlgorithmSettings)obj).J(channelId, Encoding.ASCII.GetBytes("hello"));
        Assert.Equal("hello", Read(client, 5));
        obj.px(channelId);
        Assert.Equal("", Read(client, 1));
        WaitFor(() => sink.Count("Closed " + channelId) == 1);
        Assert.Equal(0, new SSHRTChannelMap(obj.cG()).Count);
      }
      obj.pD();
    }
  }

  // A remote client that sends its last words and shuts down its sending side still gets the
  // answer of a local server that replies only once its client has finished sending.
  [Fact]
  public void HalfClosingClientGetsTheLastAnswer() {
    TcpListener server = new TcpListener(IPAddress.Loopback, 0);
    server.Start();
    new Thread(() => {
      using (Socket local = server.AcceptSocket()) {
        byte[] buffer = new byte[100];
        int count = 0, read;
        while ((read = local.Receive(buffer, count, buffer.Length - count, SocketFlags.None)) > 0) count += read;
        local.Send(Encoding.ASCII.GetBytes(Encoding.ASCII.GetString(buffer, 0, count) + " BYE"));
      }
    }) { IsBackground = true }.Start();
    Sink sink = new Sink();
    SshEngine3 obj = LoggedOn(sink);
    int port = FreePort();
    obj.U("127.0.0.1", port, "127.0.0.1", ((IPEndPoint)server.LocalEndpoint).Port);
    using (TcpClient client = Client(port)) {
      client.GetStream().Write(Encoding.ASCII.GetBytes("last words"), 0, 10);
      client.Client.Shutdown(SocketShutdown.Send);
      Assert.Equal("last words BYE", Read(client, 100));
    }
    WaitFor(() => sink.Count("Closed") == 1);
    Assert.Equal(0, sink.Count("Error"));
    obj.pD();
    server.Stop();
  }

  [Fact]
  public void CancelForwardingStopsNewConnections() {
    using (EchoServer echo = new EchoServer()) {
      SshEngine3 obj = LoggedOn(new Sink());
      int port = FreePort();
      obj.U("127.0.0.1", port, "127.0.0.1", echo.Port);
      using (TcpClient client = Client(port)) {
        Assert.Equal("before", Echo(client, "before"));
        obj.b("127.0.0.1", port);
        Assert.Throws<SocketException>(() => Client(port));
        Assert.Equal("after", Echo(client, "after"));
      }
      obj.pD();
    }
  }

  // Port 0: the server picks the port; the forward is kept and cancelled under that port.
  [Fact]
  public void ForwardsAndCancelsOnAPortTheServerPicks() {
    using (EchoServer echo = new EchoServer()) {
      SshEngine3 obj = LoggedOn(new Sink());
      int port = obj.U("127.0.0.1", 0, "127.0.0.1", echo.Port);
      Assert.NotEqual(0, port);
      using (TcpClient client = Client(port))
        Assert.Equal("picked", Echo(client, "picked"));
      obj.b("127.0.0.1", port);
      Assert.Throws<SocketException>(() => Client(port));
      obj.pD();
    }
  }

  // A channel the SSHChannelOpenRequest handler refuses is closed without an Error; the next one
  // is forwarded.
  [Fact]
  public void RefusedChannelRaisesNoError() {
    using (EchoServer echo = new EchoServer()) {
      Sink sink = new Sink { Refuse = true };
      SshEngine3 obj = LoggedOn(sink);
      int port = FreePort();
      obj.U("127.0.0.1", port, "127.0.0.1", echo.Port);
      using (TcpClient refused = Client(port))
        Assert.Equal("", Read(refused, 1));
      sink.Refuse = false;
      using (TcpClient client = Client(port))
        Assert.Equal("taken", Echo(client, "taken"));
      Assert.Equal(0, sink.Count("Error"));
      Assert.Equal(1, sink.Count("Opened"));
      obj.pD();
    }
  }

  // AutoReconnect, on a connection made after a logoff: the sshd process serving the connection
  // dies, the engine logs on again and the forward works again.
  [Fact]
  public void ForwardWorksAgainAfterAReconnect() {
    using (EchoServer echo = new EchoServer()) {
      Sink sink = new Sink();
      SshEngine3 obj = LoggedOn(sink, "AutoReconnect=1", "RetryInterval=0");
      obj.pD();
      obj.n(TestServer.Host, TestServer.Port);
      int port = FreePort();
      obj.U("127.0.0.1", port, "127.0.0.1", echo.Port);
      Assert.True(Forwarded(port));
      KillListener(port);
      WaitFor(() => sink.Count("Connected 0") == 3);
      WaitFor(() => Forwarded(port));
      obj.pD();
    }
  }

  // A non-root user may not have the server listen on a privileged port.
  [Fact]
  public void RefusedForwardingRequestThrows() {
    SshEngine3 obj = LoggedOn(new Sink());
    Assert.Equal(1033, Assert.ThrowsAny<EngineException>(() => obj.U("127.0.0.1", 1, "127.0.0.1", 7)).GetCode());
    Assert.True(obj.uY());
    obj.pD();
  }

  [Fact]
  public void ExchangesKeysWithAChannelOpen() {
    using (EchoServer echo = new EchoServer()) {
      SshEngine3 obj = LoggedOn(new Sink());
      int port = FreePort();
      obj.U("127.0.0.1", port, "127.0.0.1", echo.Port);
      using (TcpClient client = Client(port)) {
        Assert.Equal("before", Echo(client, "before"));
        obj.uE();
        Assert.Equal("after", Echo(client, "after"));
      }
      obj.pD();
    }
  }

  [Fact]
  public void ForwardingToAClosedPortEndsOnlyThatChannel() {
    using (EchoServer echo = new EchoServer()) {
      Sink sink = new Sink();
      SshEngine3 obj = LoggedOn(sink);
      int live = FreePort(), dead = FreePort();
      obj.U("127.0.0.1", live, "127.0.0.1", echo.Port);
      obj.U("127.0.0.1", dead, "127.0.0.1", FreePort());
      using (TcpClient good = Client(live))
      using (TcpClient bad = Client(dead)) {
        Assert.Equal("one", Echo(good, "one"));
        Assert.Equal("", Read(bad, 1));
        WaitFor(() => sink.Count("Closed") == 1);
        Assert.Equal(1, sink.Count("Error"));
        Assert.True(obj.uY());
        Assert.Equal("two", Echo(good, "two"));
      }
      obj.pD();
    }
  }
}
}
