using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using SshClient;
using Xunit;

namespace RaldaRix.Tests {
// Sshtunnel's engine, driven as the component drives it, forwarding local clients through the
// test sshd to an echo server.
public class SshtunnelTests : IDisposable {
  private readonly Sink sink = new Sink();
  private readonly EchoServer echo = new EchoServer();
  private SshEngine engine;

  public void Dispose() {
    engine?.Dispose();
    echo.Dispose();
  }

  [Fact]
  public void ConnectsAndListensOnTheLocalHost() {
    Start(echo.Port);
    Assert.True(engine.uY());
    Assert.True(((IServerSettings)engine).J());
    Assert.NotEqual(0, engine.uh());
    Assert.Equal("127.0.0.1", engine.uu());
  }

  [Fact]
  public void ForwardsTwoClientsAtOnce() {
    Start(echo.Port);
    // Two megabytes fill the channel's windows both ways, while the receive thread adjusts them.
    string large = new string('x', 2 << 20);
    using (TcpClient first = Client(), second = Client()) {
      Assert.Equal("one", Echo(first, "one"));
      Assert.Equal("two", Echo(second, "two"));
      Assert.True(large == Echo(second, large));
      Assert.Equal("one more", Echo(first, "one more"));
      Assert.Equal(2, engine.ds().Count);
      Assert.Equal(new[] { "1:one", "1:one more", "2:two" }, sink.DataIn.Where(text => !text.Contains("x")).OrderBy(text => text));
    }
  }

  [Fact]
  public void RefusesListsDisconnectsAndShutsDown() {
    Start(echo.Port);
    sink.Refuse = true;
    using (TcpClient refused = Client()) Assert.Equal(0, Read(refused));
    sink.Refuse = false;
    using (TcpClient first = Client(), second = Client()) {
      Echo(first, "a");
      Echo(second, "b");
      Assert.Equal(new[] { "1", "2" }, engine.ds().Keys.Cast<string>().OrderBy(id => id));
      engine.S((object)"1");
      Assert.Equal(0, Read(first));
      Assert.True(sink.WaitFor(() => sink.Disconnected.Contains("1:0")));
      Assert.Single(engine.ds());
      ((IListenerControl)engine).g();
      Assert.Throws<SocketException>(() => Client());
      Assert.Equal("still", Echo(second, "still"));
      engine.a();
      Assert.Equal(0, Read(second));
      Assert.False(engine.uY());
      Assert.Empty(engine.ds());
    }
  }

  [Fact]
  public void ForwardToAClosedPortFailsThatConnectionOnly() {
    TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
    closed.Start();
    int port = ((IPEndPoint)closed.LocalEndpoint).Port;
    closed.Stop();
    Start(port);
    using (TcpClient client = Client()) Assert.Equal(0, Read(client));
    Assert.True(sink.WaitFor(() => sink.Disconnected.Contains("1:1020")));
    Assert.Contains("1:1020", sink.Errors);
    Assert.True(engine.uY());
    Assert.True(((IServerSettings)engine).J());
  }

  [Fact]
  public void ATargetThatSpeaksFirstReachesEveryClientWhole() {
    byte[] data = Enumerable.Range(0, 256 << 10).Select(index => (byte)(index % 251)).ToArray();
    using (Target target = new Target(data, false)) {
      Start(target.Port);
      TcpClient[] clients = Enumerable.Range(0, 12).Select(index => Client()).ToArray();
      try {
        foreach (TcpClient client in clients) Assert.True(data.SequenceEqual(ReadAll(client, data.Length)));
      } finally {
        foreach (TcpClient client in clients) client.Close();
      }
    }
  }

  [Fact]
  public void TheTargetsCloseEndsTheClientsStream() {
    byte[] data = Enumerable.Range(0, 3 << 20).Select(index => (byte)(index % 251)).ToArray();
    using (Target target = new Target(data, true)) {
      Start(target.Port);
      using (TcpClient client = Client()) {
        // The client reads late, so the EOF finds data still on its way.
        Thread.Sleep(500);
        Assert.True(data.SequenceEqual(ReadAll(client, data.Length)));
        Assert.Equal(0, client.GetStream().Read(new byte[1], 0, 1));
        Assert.True(sink.WaitFor(() => sink.Disconnected.Contains("1:0")));
      }
    }
  }

  [Fact]
  public void LineModesLeaveTheForwardedBytesAsSent() {
    using (Target target = new Target(new byte[0], false)) {
      Start(target.Port);
      engine.r(Encoding.ASCII.GetBytes("\r\n"));
      Forward(target, "line-one\r\nline-two\r\n");
      engine.r(new byte[0]);
      ((IListenerControl)engine).H(true);
      Forward(target, "line-three\r\nline-four\n");
      Assert.Equal(new[] { "1:line-one", "1:line-two", "2:line-three", "2:line-four" }, sink.DataIn);
    }
  }

  // Sends text through a new client and waits until the target has it all.
  private void Forward(Target target, string text) {
    lock (target.Received) target.Received.SetLength(0);
    using (TcpClient client = Client()) {
      client.GetStream().Write(Encoding.ASCII.GetBytes(text), 0, text.Length);
      Assert.True(sink.WaitFor(() => { lock (target.Received) return target.Received.Length >= text.Length; }));
      lock (target.Received) Assert.Equal(text, Encoding.ASCII.GetString(target.Received.ToArray()));
    }
  }

  [Fact]
  public void ClientsDuringAReconnectAreServedOnceTheLogonCompletes() {
    Start(echo.Port, "AutoReconnect=1", "RetryInterval=0");
    // The SSH connection drops; the reconnect then waits in ReconnectAttempt until released.
    sink.Reconnect.Reset();
    ((HttpProxyConnection)typeof(SshEngine).GetField("ssh", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(engine)).recordLayer.n.Shutdown(SocketShutdown.Both);
    Assert.True(sink.WaitFor(() => sink.Reconnects > 0));
    using (TcpClient first = Client(), second = Client()) {
      Assert.True(sink.WaitFor(() => sink.Connected == 2));
      sink.Reconnect.Set();
      Assert.Equal("first", Echo(first, "first"));
      Assert.Equal("second", Echo(second, "second"));
    }
    engine.a();
  }

  // The component's constructor, then its SSH and tunnel properties, Config, Connect and
  // StartListening.
  private void Start(int forwardPort, params string[] config) {
    engine = new SshEngine(sink, new object());
    ((IEngineBase)engine).r("RaldaRix");
    ((IEngineBase)engine).d("8669");
    engine.r(new byte[0]);
    ((IListenerControl)engine).H(false);
    engine.ul(0);
    engine.AB(false);
    engine.AK(true);
    engine.uC(0);
    engine.E(2);
    engine.d("none,zlib");
    engine.m("aes256-ctr,aes128-ctr,aes256-gcm@openssh.com,chacha20-poly1305@openssh.com");
    engine.b(TestServer.Host);
    engine.c(TestServer.Port);
    engine.a(TestServer.User);
    engine.r(TestServer.Password);
    engine.J("127.0.0.1");
    engine.H(forwardPort);
    engine.uN("127.0.0.1");
    foreach (string setting in config) engine.XO(setting);
    engine.Ax();
    ((IListenerControl)engine).b();
  }

  private TcpClient Client() {
    TcpClient client = new TcpClient("127.0.0.1", engine.uh());
    client.ReceiveTimeout = 10000;
    return client;
  }

  private static string Echo(TcpClient client, string text) {
    byte[] data = Encoding.ASCII.GetBytes(text);
    Thread writer = new Thread(() => client.GetStream().Write(data, 0, data.Length));
    writer.Start();
    byte[] reply = new byte[data.Length];
    for (int count = 0; count < reply.Length; ) {
      int read = client.GetStream().Read(reply, count, reply.Length - count);
      if (read == 0) break;
      count += read;
    }
    writer.Join();
    return Encoding.ASCII.GetString(reply);
  }

  // What one read gives: 0 once the tunnel has closed the connection.
  private static int Read(TcpClient client) {
    try {
      return client.GetStream().Read(new byte[16], 0, 16);
    } catch (System.IO.IOException) {
      return 0;
    }
  }

  // What a client reads until count bytes, the end of the stream or a 10 s silence.
  private static byte[] ReadAll(TcpClient client, int count) {
    System.IO.MemoryStream read = new System.IO.MemoryStream();
    byte[] buffer = new byte[65536];
    try {
      for (int length; read.Length < count && (length = client.GetStream().Read(buffer, 0, buffer.Length)) > 0; ) read.Write(buffer, 0, length);
    } catch (System.IO.IOException) {
    }
    return read.ToArray();
  }

  // A forward target on 127.0.0.1 that sends Data to each client as soon as it accepts it, then
  // closes (close) or keeps what the client sends in Received until the client ends.
  private sealed class Target : LoopbackServer {
    private readonly byte[] data;
    private readonly bool close;
    public readonly System.IO.MemoryStream Received = new System.IO.MemoryStream();

    public Target(byte[] data, bool close) {
      this.data = data;
      this.close = close;
    }

    protected override void Serve(Socket client) {
      byte[] buffer = new byte[8192];
      try {
        client.Send(data);
        for (int count; !close && (count = client.Receive(buffer)) > 0; ) lock (Received) Received.Write(buffer, 0, count);
      } catch (SocketException) {
      } finally {
        client.Close();
      }
    }
  }

  private sealed class Sink : IComponentEngine {
    public volatile bool Refuse;
    public volatile int Reconnects, Connected;
    public readonly ManualResetEventSlim Reconnect = new ManualResetEventSlim(true);
    public readonly List<string> DataIn = new List<string>();
    public readonly List<string> Disconnected = new List<string>();
    public readonly List<string> Errors = new List<string>();

    public bool WaitFor(Func<bool> condition) {
      for (DateTime end = DateTime.Now.AddSeconds(10); DateTime.Now < end; Thread.Sleep(10)) {
        lock (this) if (condition()) return true;
      }
      return false;
    }

    public void FireConnectionRequest(string address, int port, bool[] accept) { accept[0] = !Refuse; }
    public void FireDataIn(string connectionId, byte[] text, bool EOL) { lock (this) DataIn.Add(connectionId + ":" + Encoding.ASCII.GetString(text)); }
    public void FireDisconnected(string connectionId, int statusCode, string description) { lock (this) Disconnected.Add(connectionId + ":" + statusCode); }
    public void FireError(string connectionId, int errorCode, string description) { lock (this) Errors.Add(connectionId + ":" + errorCode); }
    public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) { accept[0] = true; }
    public void FireConnected(string connectionId, int statusCode, string description) { Connected++; }
    public void FireReconnectAttempt(string host, int port, int retryCount, int retriesRemaining, int maxRetryCount, int retryInterval, int retryType, int remoteListeningPort, bool[] cancel) {
      Reconnects++;
      Reconnect.Wait(10000);
    }
    public void FireLog(int logLevel, string message, string logType) { }
    public void FireSSHCustomAuth(string[] packet) { }
    public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) { }
    public void FireSSHStatus(string message) { }
  }
}
}
