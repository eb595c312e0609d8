using System;
using System.Collections;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SshClient {
// Sshtunnel's engine: a listener on LocalHost/LocalPort whose every accepted connection (a
// ChannelHandler) goes through a direct-tcpip channel of one SSH client session to
// SSHForwardHost/SSHForwardPort. The SSH settings are the session's, under the names the
// component calls; each member returns once its work is done.
internal class SshEngine : ListenerBase, IListenerControl, IServerSettings, ChannelEventSink2 {
  private readonly IComponentEngine owner;
  private readonly Session ssh;
  // The forwarded connections by connection id.
  private readonly Hashtable connections = new Hashtable();
  private int lastConnectionId = 0;
  // The channels being opened, by their connections, and the lock that lets one open at a time.
  private readonly Hashtable opening = new Hashtable();
  private readonly SemaphoreSlim opens = new SemaphoreSlim(1, 1);
  private string forwardHost = "";
  private int forwardPort = 0;
  // What each accepted connection starts with.
  private byte[] defaultEol = new byte[0];
  private bool defaultSingleLineMode = false;
  private int defaultTimeout = 0;
  private bool keepAlive = false;
  private bool linger = true;

  public SshEngine(object component, object syncObj) : base(component, syncObj) {
    owner = component as IComponentEngine;
    ssh = new Session(this, component, syncObj);
  }

  // Connection settings: LocalHost and LocalPort are the listener's; Firewall and Connected the
  // SSH connection's.
  public void Xs(object syncRoot) { age = syncRoot; ssh.Xs(syncRoot); }
  public int uh() { return GetLocalPort(); }
  public void uC(int port) { SetLocalPort(port); }
  public string uu() { return GetLocalHost(); }
  public void uN(string host) { SetLocalHost(host); }
  public FirewallHandle uX() { return ssh.uX(); }
  public void uw(FirewallHandle firewall) { ssh.uw(firewall); }
  public bool uY() { return ssh.uY(); }
  public void uf(bool connected) { ssh.uf(connected); }

  // SSH settings
  public string U() { return ((IAlgorithmSettings)ssh).H(); }
  public void b(string host) { ((IAlgorithmSettings)ssh).r(host); }
  public new int c() { return ssh.P(); }
  public void c(int port) { ssh.d(port); }
  public string o() { return ssh.a(); }
  public void a(string user) { ssh.x(user); }
  public string S() { return ssh.b(); }
  public void r(string password) { ssh.y(password); }
  public new int b() { return ssh.d(); }
  public void E(int authMode) { ssh.g(authMode); }
  public new CertificateData J() { return ssh.H(); }
  public void P(CertificateData acceptServerHostKey) { ssh.d(acceptServerHostKey); }
  public CertificateData x() { return ssh.cI(); }
  public void o(CertificateData certificate) { ssh.pW(certificate); }
  public string k() { return ((IAlgorithmSettings)ssh).o(); }
  public void d(string compressionAlgorithms) { ((IAlgorithmSettings)ssh).V(compressionAlgorithms); }
  public new string n() { return ((IAlgorithmSettings)ssh).d(); }
  public void m(string encryptionAlgorithms) { ((IAlgorithmSettings)ssh).y(encryptionAlgorithms); }
  public string g() { return forwardHost; }
  public void J(string host) { forwardHost = host ?? ""; }
  public int m() { return forwardPort; }
  public void H(int port) { forwardPort = port; }

  // Listener and accepted connections
  bool IServerSettings.J() { return IsListening(); }
  int IServerSettings.b() { return GetBacklog(); }
  public void y(int backlog) { SetBacklog(backlog); }
  public void uD(bool listen) { TaskRunner.W(StartListeningAsync(listen)); }
  void IListenerControl.b() { uD(true); }
  void IListenerControl.g() { uD(false); }
  bool IListenerControl.c() { return defaultSingleLineMode; }
  void IListenerControl.H(bool singleLineMode) { defaultSingleLineMode = singleLineMode; }
  int IListenerControl.H() { return defaultTimeout; }
  public void ul(int seconds) { defaultTimeout = seconds; }
  public new byte[] y() { return defaultEol; }
  public void r(byte[] eol) { defaultEol = eol ?? new byte[0]; }
  public bool dW() { return keepAlive; }
  public void AB(bool value) { keepAlive = value; }
  public bool AV() { return linger; }
  public void AK(bool value) { linger = value; }
  public Hashtable ds() { return connections; }

  // Closes one connection; Disconnected follows.
  public void S(object connectionId) {
    ChannelHandler connection = (ChannelHandler)BufferPool.w(connections, connectionId);
    if (connection == null) {
      throw new SshException(1021, "Invalid connection id.");
    }
    TaskRunner.W(connection.S(false, false));
  }

  // Shutdown: stops listening, closes every connection and logs off the SSH server.
  public new void a() {
    uD(false);
    ArrayList open;
    lock (connections) {
      open = new ArrayList(connections.Values);
    }
    foreach (ChannelHandler connection in open) {
      TaskRunner.W(connection.S(false, false));
    }
    if (ssh.uY()) ssh.pD();
  }

  // Control: Config reaches the listener for its own settings and the SSH session for the rest.
  public string XO(string configurationString) {
    AuthRequest request = new AuthRequest(configurationString);
    if (request.W("BindExclusively") || request.W("ShareLocalPort") || request.W("ServerSocketHandle") || request.W("UseBackgroundThread")) {
      return TaskRunner.W(HandleRequestAsync(request));
    }
    return ssh.XO(configurationString);
  }

  public void Xv() { TaskRunner.W(((IConnectionFlush)this).J()); }

  public void Xz() {
    a();
    ssh.Xz();
    forwardHost = "";
    forwardPort = 0;
  }

  public void Ax() { ssh.Ax(); }

  public override void Dispose() {
    try {
      a();
    } catch (SshException) {
    }
    ssh.Dispose();
  }

  // Packet utilities
  public string T(byte[] packet) { return ssh.pg(packet); }
  public byte[] V(string encodedPacket) { return ssh.pH(encodedPacket); }
  public string H(byte[] payload, string field) { return ssh.c(payload, field); }
  public byte[] E(byte[] payload, string field) { return ssh.a(payload, field); }
  public byte[] d(byte[] payload, string fieldType, string fieldValue) { return ssh.q(payload, fieldType, fieldValue); }

  protected internal override bool HasFreeConnectionSlot() {
    return true;
  }

  // A client connected to the listener: ConnectionRequest may refuse it; else it becomes a
  // connection (Connected) whose data waits until its channel to the forward host is open. A
  // channel that cannot be opened is the error of this connection only, which it closes.
  protected internal override async Task<bool> AuthorizeConnection(Socket socket) {
    IPEndPoint client = (IPEndPoint)socket.RemoteEndPoint;
    bool[] accept = new bool[] { true };
    if (owner != null) owner.FireConnectionRequest(client.Address.ToString(), client.Port, accept);
    if (!accept[0]) return false;
    ChannelHandler connection = new ChannelHandler(owner, socket, age, null, this);
    connection.rK(client.Address.ToString());
    connection.rC(client.Port);
    connection.SetServerKey(defaultEol);
    connection.pb(defaultSingleLineMode);
    connection.SetTimeout(defaultTimeout);
    connection.SetTcpKeepAlive(keepAlive);
    connection.SetLinger(linger);
    string connectionId;
    lock (connections) {
      connectionId = (++lastConnectionId).ToString();
      BufferPool.j(connections, connectionId, connection);
    }
    await connection.SetEnabledAsync(false);
    await connection.S(true, true);
    if (owner != null) owner.FireConnected(connectionId, 0, "OK");
    // The channel opens apart from the accept loop, which goes on with the next client.
    Task.Run(() => OpenForwardAsync(connection, client));
    return true;
  }

  // Once a reconnect under way has logged on again, the channel opens; opens go one at a time, as
  // their replies share the session's queue. Until the open is answered the channel's data goes
  // to the connection through opening, as it may follow the confirmation at once; a connection
  // closed meanwhile has its channel closed here.
  private async Task OpenForwardAsync(ChannelHandler connection, IPEndPoint client) {
    Channel channel = null;
    bool listed = false;
    try {
      await ssh.WaitForReconnectAsync();
      await opens.WaitAsync();
      try {
        channel = ssh.OpenDirectChannel();
        lock (connections) opening[channel] = connection;
        await ssh.PostChannelDataAsync(channel, forwardHost, forwardPort, client.Address.ToString(), client.Port);
        lock (connections) {
          listed = IdOf(connection) != null;
          if (listed) connection.Attach(channel, this);
        }
      } finally {
        lock (connections) if (channel != null) opening.Remove(channel);
        opens.Release();
      }
      if (listed) await connection.SetEnabledAsync(true);
      else await ssh.SendEofAsync(channel);
    } catch (SshException ex) {
      connection.OnError(ex);
    }
  }

  private string IdOf(ChannelHandler connection) {
    lock (connections) {
      foreach (DictionaryEntry entry in connections) {
        if (entry.Value == connection) return (string)entry.Key;
      }
    }
    return null;
  }

  private ChannelHandler ConnectionOf(Channel channel) {
    lock (connections) {
      foreach (ChannelHandler connection in connections.Values) {
        if (connection.GetChannel() == channel) return connection;
      }
      return (ChannelHandler)opening[channel];
    }
  }

  // The listener's errors (and a connection's that has no id) are Error events with no connection.
  public override void NotifyStatus(int code, string text) {
    if (owner != null) owner.FireError("", code, text);
  }

  bool ChannelEventSink2.IsKexComplete() { return ssh.IsKexComplete(); }
  bool ChannelEventSink2.IsConnected3() { return ssh.IsConnected3(); }
  bool ChannelEventSink2.GetCompressionEnabled() { return ssh.GetCompressionEnabled(); }

  void ChannelEventSink2.FireDataIn(ChannelHandler connection, byte[] text, bool eol) {
    if (owner != null) owner.FireDataIn(IdOf(connection), text, eol);
  }

  void ChannelEventSink2.FireError(ChannelHandler connection, int errorCode, string description) {
    if (owner != null) owner.FireError(IdOf(connection), errorCode, description);
  }

  // A closed connection leaves the list, and its channel is closed.
  async Task ChannelEventSink2.FireDisconnectedAsync(ChannelHandler connection, int statusCode, string description) {
    string connectionId = IdOf(connection);
    if (connectionId == null) return;
    lock (connections) {
      connections.Remove(connectionId);
    }
    Channel channel = connection.GetChannel();
    if (channel != null && !channel.Lq()) {
      try {
        await ssh.SendEofAsync(channel);
      } catch (SshException) {
      }
    }
    if (owner != null) owner.FireDisconnected(connectionId, statusCode, description);
  }

  // The SSH client session: the data, the EOF and the close of a connection's channel go to the
  // connection.
  private sealed class Session : IAuthSettings {
    private readonly SshEngine engine;

    public Session(SshEngine engine, object component, object syncObj) : base(component, syncObj) {
      this.engine = engine;
    }

    // A reconnect holds ConnectLock until it has logged on again or failed.
    internal async Task WaitForReconnectAsync() {
      await ConnectLock.WaitAsync();
      ConnectLock.Release();
    }

    protected internal override async Task SendChannelDataAsync(Channel channel, SftpPacket packet) {
      ChannelHandler connection = engine.ConnectionOf(channel);
      if (connection == null) {
        await base.SendChannelDataAsync(channel, packet);
        return;
      }
      await connection.EnqueueAsync(packet.pH());
      await connection.FlushPendingAsync();
    }

    protected internal override async Task SendChannelCloseAsync(Channel channel) {
      await base.SendChannelCloseAsync(channel);
      ChannelHandler connection = engine.ConnectionOf(channel);
      if (connection != null) await connection.S(false, false);
    }

    // The server's EOF: what waits for the client is written, then the connection closes.
    protected internal override async Task OnChannelClosedAsync(Channel channel) {
      await base.OnChannelClosedAsync(channel);
      ChannelHandler connection = engine.ConnectionOf(channel);
      if (connection == null) return;
      await connection.FlushPendingAsync();
      await connection.S(false, false);
    }

    protected internal override void OnReconnecting(string host, int port, int retryCount, int retriesRemaining, int maxRetryCount, int retryInterval, int retryType, int remoteListeningPort, bool[] cancel) {
      if (engine.owner != null) engine.owner.FireReconnectAttempt(host, port, retryCount, retriesRemaining, maxRetryCount, retryInterval, retryType, remoteListeningPort, cancel);
    }
  }
}
}
