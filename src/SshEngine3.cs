using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;

namespace SshClient {
// Sshreversetunnel's engine: the SSH client that asks the server to listen on a port for it
// ("tcpip-forward", RFC 4254 section 7.1) and joins each "forwarded-tcpip" channel the server then
// opens back to a TCP connection to the forwarding host and port given for that forward.
internal class SshEngine3 : IAuthSettings {
  private IReverseTunnelControl tunnelSink = null;
  // "address:port" the server listens on -> { forwardingHost, forwardingPort }.
  private Hashtable forwards = Hashtable.Synchronized(new Hashtable());
  // Channel id -> the forwarding target of a channel accepted but not yet confirmed.
  private Hashtable pending = Hashtable.Synchronized(new Hashtable());
  // Channel id -> the ForwardedConnection joined to the channel.
  private Hashtable connections = Hashtable.Synchronized(new Hashtable());

  public SshEngine3(object component, object syncObj) : base(component, syncObj) {
    tunnelSink = component as IReverseTunnelControl;
  }

  // RequestForwarding: the server listens on address:port (port 0: on a port it picks, which is
  // returned); each connection it takes there comes back as a channel joined to
  // forwardingHost:forwardingPort.
  public int U(string address, int port, string forwardingHost, int forwardingPort) {
    port = Run(SendForwardRequestAsync("tcpip-forward", address, port));
    BufferPool.j(forwards, address + ":" + port, new object[] { forwardingHost, forwardingPort });
    return port;
  }

  // CancelForwarding: the server stops listening there; open channels stay.
  public void b(string address, int port) {
    Run(SendForwardRequestAsync("cancel-tcpip-forward", address, port));
    forwards.Remove(address + ":" + port);
  }

  // A global request of the forwarding: the name, want-reply, the address and port to bind. The
  // port bound is returned: the one the reply carries when port 0 asked the server to pick one.
  private async Task<int> SendForwardRequestAsync(string request, string address, int port) {
    SftpPacket packet = DecodePacketType(80);
    packet.rA(request);
    packet.ro(true);
    packet.rA(address);
    packet.rp(port);
    SftpPacket reply = await BuildMessageAsync(packet, new byte[] { 81, 82 });
    if (ReadMessageType(reply) == 82)
      throw new SshException(1033, "Global request failed: the server refused \"" + request + "\" for " + address + ":" + port + ".");
    return port == 0 && reply.RemainingLength() >= 4 ? reply.pS() : port;
  }

  protected internal override Channel CreateChannel(SshSession2 owner, string type, string id) {
    return new SshRealtimeChannel(owner, type, id);
  }

  // A channel the server opens: a "forwarded-tcpip" one (connected address and port, originator
  // address and port) is accepted when it comes from a forward of ours, unless the
  // SSHChannelOpenRequest handler refuses it.
  protected internal override void InitializeKeys(string channelId, string service, byte[] parameters, bool[] accept) {
    string connectedAddress = "", originAddress = "";
    int connectedPort = 0, originPort = 0;
    object target = null;
    if (service == "forwarded-tcpip") {
      SftpPacket fields = new SftpPacket(parameters);
      connectedAddress = fields.pr();
      connectedPort = fields.pS();
      originAddress = fields.pr();
      originPort = fields.pS();
      target = BufferPool.w(forwards, connectedAddress + ":" + connectedPort);
    }
    accept[0] = target != null;
    if (tunnelSink != null)
      tunnelSink.FireSSHChannelOpenRequest(channelId, service, connectedAddress, connectedPort, originAddress, originPort, accept);
    if (accept[0] && target != null)
      BufferPool.j(pending, channelId, target);
  }

  // Once the confirmation of a forwarded channel has gone out, its connection starts.
  protected internal override async Task<bool> HandlePacketAsync(SftpPacket packet) {
    bool handled = await base.HandlePacketAsync(packet);
    if (ReadMessageType(packet) == 90)
      await JoinPendingAsync();
    return handled;
  }

  private async Task JoinPendingAsync() {
    IEnumerator channelIds = BufferPool.g(pending);
    while (channelIds.MoveNext()) {
      string channelId = (string)channelIds.Current;
      object[] target = (object[])BufferPool.w(pending, channelId);
      pending.Remove(channelId);
      Channel channel = (Channel)BufferPool.w(GetEnvironment(), channelId);
      if (channel == null)
        continue;
      ForwardedConnection connection = new ForwardedConnection(this, channel, age);
      BufferPool.j(connections, channelId, connection);
      try {
        await connection.Connect((string)target[0], (int)target[1]);
      }
      catch (Exception ex) {
        await EndForwardAsync(channel, SshException.H(ex), SshException.E(ex));
      }
    }
  }

  // The connection of a channel failed or ended: the channel is closed, and a failure goes to the
  // Error event; the session and the other channels go on.
  internal async Task EndForwardAsync(Channel channel, int code, string description) {
    if (channel.Lq() || !IsConnected())
      return;
    if (code != 0)
      NotifyStatus(code, "Channel " + channel.F() + ": " + description);
    await SendEofAsync(channel);
  }

  // Channel data also goes to the channel's connection.
  protected internal override async Task SendChannelDataAsync(Channel channel, SftpPacket packet) {
    int position = packet.r();
    byte[] data = packet.pH();
    packet.L(position);
    await base.SendChannelDataAsync(channel, packet);
    ForwardedConnection connection = (ForwardedConnection)BufferPool.w(connections, channel.F());
    if (connection != null)
      await connection.WriteAsync(data);
  }

  // The server's EOF ends the sending side of the channel's connection; the channel closes when
  // the forwarding host ends the connection.
  protected internal override async Task OnChannelClosedAsync(Channel channel) {
    await base.OnChannelClosedAsync(channel);
    ForwardedConnection connection = (ForwardedConnection)BufferPool.w(connections, channel.F());
    if (connection != null)
      await connection.EndSendingAsync();
  }

  protected internal override async Task SendChannelCloseAsync(Channel channel) {
    await base.SendChannelCloseAsync(channel);
    ForwardedConnection connection = (ForwardedConnection)BufferPool.w(connections, channel.F());
    connections.Remove(channel.F());
    if (connection != null)
      await connection.ShutdownAsync();
  }

  // Disconnected: the connections of the channels end with it.
  public override async Task ForwardAsync(int code, string description) {
    await base.ForwardAsync(code, description);
    IEnumerator channelIds = BufferPool.g(connections);
    while (channelIds.MoveNext()) {
      ForwardedConnection connection = (ForwardedConnection)BufferPool.w(connections, channelIds.Current);
      connections.Remove(channelIds.Current);
      await connection.ShutdownAsync();
    }
  }

  // Logged on again after a reconnect: the server is asked for each forward again.
  protected internal override void OnReconnected() {
    IEnumerator addresses = BufferPool.g(forwards);
    while (addresses.MoveNext()) {
      string address = (string)addresses.Current;
      int colon = address.LastIndexOf(':');
      Run(SendForwardRequestAsync("tcpip-forward", address.Substring(0, colon), int.Parse(address.Substring(colon + 1))));
    }
  }

  protected internal override void OnReconnecting(string host, int port, int retryCount, int retriesRemaining, int maxRetryCount, int retryInterval, int retryType, int remoteListeningPort, bool[] cancel) {
    if (tunnelSink != null)
      tunnelSink.FireReconnectAttempt(host, port, retryCount, retriesRemaining, maxRetryCount, retryInterval, retryType, remoteListeningPort, cancel);
  }
}

// The TCP connection to the forwarding host that one forwarded channel is joined to: what the
// channel brings is written to it (held until it is connected), what it reads goes out on the
// channel.
internal sealed class ForwardedConnection : ChunkedUploader {
  private SshEngine3 engine;
  private Channel channel;
  private SemaphoreSlim writeLock = new SemaphoreSlim(1, 1);
  private bool sendingEnded = false;

  public ForwardedConnection(SshEngine3 engine, Channel channel, object syncObj) : base(null, null, syncObj) {
    this.engine = engine;
    this.channel = channel;
  }

  // One writer at a time: data of the channel (null: only what is held).
  internal async Task WriteAsync(byte[] data) {
    await writeLock.WaitAsync();
    try {
      if (data != null)
        await EnqueueAsync(data);
      await FlushPendingAsync();
      if (sendingEnded && IsConnected() && IsPendingEmpty())
        recordLayer.n?.Shutdown(System.Net.Sockets.SocketShutdown.Send);
    }
    finally {
      writeLock.Release();
    }
  }

  // The channel's EOF: once what the channel brought is written, the sending side ends.
  internal async Task EndSendingAsync() {
    sendingEnded = true;
    await WriteAsync(null);
  }

  // The channel's window stops while the target does not take the data.
  protected internal override async Task SendPendingAsync(bool hasCapacity) {
    if (!channel.Lq() && channel.LE() != hasCapacity)
      await channel.rr(hasCapacity);
  }

  protected internal override async Task SendChunkAsync(byte[] data) {
    if (!channel.Lq())
      await channel.rq(data);
  }

  // DataIn: what the target sends goes out on the channel.
  public override async Task SendDataAsync(byte[] data, bool flag) {
    await base.SendDataAsync(data, flag);
    await SendBufferedAsync();
  }

  // Connected: what the channel brought meanwhile is written; a failed connect ends the channel.
  public override async Task SendErrorAsync(int code, string text) {
    await base.SendErrorAsync(code, text);
    if (code == 0)
      await WriteAsync(null);
    else
      await engine.EndForwardAsync(channel, code, text);
  }

  // Disconnected: the channel is closed.
  public override async Task ForwardAsync(int code, string text) {
    await base.ForwardAsync(code, text);
    await engine.EndForwardAsync(channel, code, text);
  }
}
}
