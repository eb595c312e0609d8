/*
 * Carries an SSH session's TCP traffic over a .NET Socket and keeps endpoint and socket-option
 * settings that are only pushed to the socket once it connects. Host and port setters refuse
 * changes while n is set, and resolve host names ahead of time so ConnectAsync only needs ready
 * IPAddress values. ConnectAsync picks the addresses (with an optional IPv6-first "happy eyeballs"
 * attempt when the IP version is 3), creates the socket and starts BindAndConnectAsync on a
 * background task. BindAndConnectAsync then hands off to CompleteConnectAsync, which applies the
 * stored options and starts ReceiveLoopAsync. SendAsync writes in a loop, waiting on Poll or on
 * PollWrite when the socket would block, and DisconnectAsync detaches n before shutting the socket
 * down.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
namespace SshClient {internal sealed class TcpClientSocket:RecordLayer
   ,IPropertyMap
   
{

/// <summary>
/// Filled in by SetRemoteHostAsync or ResolveRemoteHostAsync; while it is null, ConnectAsync
/// refuses to connect with error 102.
/// </summary>
private IPAddress remoteAddress=(IPAddress)null;
/// <summary>
/// When still null at connect time, ConnectAsync replaces it with IPv6Any or Any, depending on
/// ipv6Enabled.
/// </summary>
private IPAddress localAddress=(IPAddress)null;
/// <summary>
/// Only non-null while ipVersion is 3, because SetIPVersion creates or drops it; ConnectAsync and
/// BindAndConnectAsync use it only in that case.
/// </summary>
private HappyEyeballsState happyEyeballs=(HappyEyeballsState)null;

  private String remoteHost="";
  private Int32 remotePort=0;
  private Boolean ipv6Enabled=false;
  /// <summary>
  /// Accepted values are 0 to 3. Values 1 and 2 enable IPv6, 2 makes ipv6Enabled follow the
  /// resolved remote family, and 3 turns on the happy-eyeballs path.
  /// </summary>
  private Int32 ipVersion=0;
  private String localHost="";
  private Int32 localPort=0;
  /// <summary>
  /// When ProtocolConstants.U() is below 6, both buffers default to 64 KiB; otherwise receive
  /// defaults to 1 MiB and send to 256 KiB.
  /// </summary>
  private Int32 receiveBufferSize=ProtocolConstants.U()<6?(int)65536:(int)1048576;
  private Int32 sendBufferSize=ProtocolConstants.U()<6?(int)65536:(int)262144;
  private Boolean linger=true;
  private Int32 lingerTime=0;
  private Boolean debug=false;
  private Boolean keepAlive=false;
  private Int32 keepAliveTime=0;
  private Int32 keepAliveInterval=0;
  /// <summary>
  /// Set to true when BindAndConnectAsync starts and reset by CompleteConnectAsync; DisconnectAsync
  /// skips the shutdown calls for a socket that is still unconnected while this is true.
  /// </summary>
  private Boolean ownsConnection=false;
  /// <summary>
  /// Passed to Socket.Poll, which takes microseconds, so the default waits 1 ms per poll in
  /// SendAsync.
  /// </summary>
  public Int32 PollTimeout=1000;
  /// <summary>
  /// Positive values are passed to bil.RD between failed write polls; any other value makes
  /// SendAsync use J instead.
  /// </summary>
  public Int32 RetryLimit=-(int)1;
  /// <summary>
  /// Makes checking biw and calling m() atomic, so only one receive is posted at a time.
  /// </summary>
  protected SemaphoreSlim sendReceiveLock=new SemaphoreSlim((int)1,(int)1);

  internal TcpClientSocket(HttpProxyConnection owner, Socket socket, Object state):base(owner,socket,state){
  }

  /// <summary>
  /// Returns the live peer address while n has a remote endpoint; otherwise returns the configured
  /// string, which may still be a host name.
  /// </summary>
  public String GetRemoteHost(){
    if(this.n != (Socket)null && ((this.n.RemoteEndPoint != (EndPoint)null))){
      try{
        return ((IPEndPoint)n.RemoteEndPoint).Address.ToString();
      }catch(Exception ex){
        throw new SshException(ex);
      }
    }else {
      return this.remoteHost;

    }
  }

  public async System.Threading.Tasks.Task SetRemoteHostAsync(String host){
    if(this.n != (Socket)null){
      throw new SshException((int)101,"Cannot change the RemoteHost at this time. A connection is in progress.");
    }
    this.remoteHost = host!=(string)null?(String)host:"";
    this.remoteAddress = (IPAddress)null;
    if(this.remoteHost.Length>0){
      if(IPAddress.TryParse(this.remoteHost,out this.remoteAddress)){
        if(this.ipVersion == 2){
          this.ipv6Enabled = (this.remoteAddress.AddressFamily == AddressFamily.InterNetworkV6);
          if(this.localAddress != (IPAddress)null && this.localAddress.AddressFamily != this.remoteAddress.AddressFamily){
            this.localAddress = (IPAddress)null;
          }

        }
        return;
      }else {
        this.remoteAddress=(IPAddress)null;
      }
      this.bil.RA();
      await ResolveRemoteHostAsync();
    }

  }
  
  public int GetRemotePort(){
    if(this.n != (Socket)null && (this.n.RemoteEndPoint != (EndPoint)null)){
      try{
        return ((IPEndPoint)this.n.RemoteEndPoint).Port;
      }catch(Exception ex){
        throw new SshException(ex);
      }
    }else {
      return remotePort;
    }
  }

  /// <summary>
  /// Falls back to the machine's own host name when nothing is configured.
  /// </summary>
  public String GetLocalHost(){
    if(this.n != (Socket)null && ((this.n.LocalEndPoint != (EndPoint)null))){
      try{
        return ((IPEndPoint)this.n.LocalEndPoint).Address.ToString();
      }catch(Exception ex){
        throw new SshException(ex);
      }
    }else if(this.localHost.Length>0){
      return this.localHost;
    }else {
      return Dns.GetHostName();

    }
  }

  /// <summary>
  /// Follows the same rules as SetRemoteHostAsync, with error 1119: an empty or literal host needs
  /// no lookup, and a name is resolved by handing ResolveLocalHostAsync to TaskRunner.W.
  /// </summary>
  public override void SetLocalHost(String host)
  {
    if (this.n != null)
    {
      String message = "Cannot change the LocalHost at this time. A connection is in progress.";
      throw new SshException((int)1119, message);
    }
    if ((object)host == null)
    {
      host = "";
    }
    this.localHost = host;
    this.localAddress = (IPAddress)null;
    if (this.localHost.Length == 0)
    {
      return;
    }
    else
    {
      if (IPAddress.TryParse(this.localHost, out this.localAddress))
      {
        return;
      }
      bil.RA();
      TaskRunner.W(this.ResolveLocalHostAsync());
    }
  }
  
  public int GetLocalPort(){
    if(this.n != (Socket)null && (this.n.LocalEndPoint != (EndPoint)null)){
      try{
        return ((IPEndPoint)n.LocalEndPoint).Port;
      }catch(Exception ex){
        throw new SshException(ex);
      }
    }else {
      return localPort;
    }
  }


  /// <summary>
  /// Only allowed while n is null; error 100 otherwise.
  /// </summary>
  public void SetRemotePort(int port)
  {
    if (this.n == null)
    {
      remotePort = port;
       
    }
    else
    {
      String message = "Cannot change the RemotePort at this time. A connection is in progress.";
      throw new SshException((int)100, message);
    }
  }

  /// <summary>
  /// Only allowed while n is null; error 106 otherwise. A value of 0 lets BindAndConnectAsync
  /// choose the port.
  /// </summary>
  public  void SetLocalPort(int port){
    if(this.n != (Socket)null){
      String message = "Cannot change the LocalPort at this time. A connection is in progress.";
      throw new SshException((int)106,message);
    }
    localPort = port;
  }

  /// <summary>
  /// Maps to ipVersion 1 or 0. It does not touch happyEyeballs, so a state object created for
  /// version 3 stays in place.
  /// </summary>
  public void SetIPv6Enabled(bool enabled)
  {
    this.ipv6Enabled = enabled;
    this.ipVersion = (enabled ? 1 : 0);
     
  }

  public bool IsIPv6Enabled(){
    return ipv6Enabled;
  }

  /// <summary>
  /// Only 0 to 3 pass; every other value throws. For example, SetIPVersion(3) sets ipv6Enabled to
  /// false and creates a fresh HappyEyeballsState, while SetIPVersion(2) sets it to true and drops
  /// the state.
  /// </summary>
  public void SetIPVersion(int version){
    bool invalid;
    switch(version){
      case 0:
      case 1:
      case 2:
      case 3:
        invalid = false;
        break;
      default:
        invalid = version != 2 && version != 3;
        break;
    }
    if(invalid)throw new System.Exception("Invalid IPVersion value.");
    ipVersion = version;
    ipv6Enabled = (version == 1 || version == 2);
    happyEyeballs = (ipVersion == 3)?(new HappyEyeballsState()):(HappyEyeballsState)null;
     
  }

  public int GetIPVersion(){
    return ipVersion;
  }

  /// <summary>
  /// Reports the length of the biq array. This can differ from receiveBufferSize after
  /// ApplyReceiveBufferSize, which never reallocates.
  /// </summary>
  public int GetReceiveBufferLength()
  {
    return biq.Length;
  }

  /// <summary>
  /// Refused while connected. Reallocates both biq and J to the new size, so the read buffers and
  /// the socket option stay in step.
  /// </summary>
  public void SetReceiveBufferSize(int size)
  {
    if (this.n != null && this.n.Connected)
    {
      throw new SshException(0, "Cannot change the RecvBufferSize at this time. A connection is in progress.");
    }
    if (this.n != null) this.n.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveBuffer, size);
    this.receiveBufferSize = size;
    this.biq = new byte[size];
    this.J = new byte[size];
     
  }

  /// <summary>
  /// Unlike SetReceiveBufferSize, this works on a connected socket and keeps the existing arrays.
  /// Sizes of 2048 or below are only stored, and socket errors are ignored.
  /// </summary>
  public void ApplyReceiveBufferSize(int size){
    if(this.n != (Socket)null && n.Connected){
      try{
        if(size > 2048){
          n.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReceiveBuffer,size);
        }
      }catch{
      }
    }
    this.receiveBufferSize = size;
     
  }

  public int GetReceiveBufferSize(){
    return receiveBufferSize;
  }

  /// <summary>
  /// Uses the same 2048 threshold as the receive side; smaller values are remembered and then
  /// skipped again by ApplySocketOptions.
  /// </summary>
  public void SetSendBufferSize(int size){
    if(this.n != (Socket)null && this.n.Connected){
      try{
        if(size > 2048){
          n.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.SendBuffer,size);
        }
      }catch{
      }
    }
    this.sendBufferSize = size;
     
  }

  public int GetSendBufferSize(){
    return this.sendBufferSize;
  }

  /// <summary>
  /// Acts only when H() is true. Nothing is stored otherwise, so ApplySocketOptions does not replay
  /// this setting at connect time.
  /// </summary>
  public void SetOutOfBandInline(bool enabled){
    if(this.H()){
      try{
        this.n.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.OutOfBandInline,(enabled?1:0));
      }catch(Exception ex){
        String message="Could not set OutOfBand: "+ex.Message;
        throw new SshException((int)202,message);
      }
    }
  }

  public bool GetOutOfBandInline(){
    if(this.H()){
      return (int)this.n.GetSocketOption(SocketOptionLevel.Socket,SocketOptionName.OutOfBandInline) != 0;
    }else {
      return false;
    }
  }

  /// <summary>
  /// Mapping: enabled with a time of 0 gives a normal close, enabled with time t lingers for t
  /// seconds, and disabled gives a zero-timeout linger. The socket is touched only when connected;
  /// ApplySocketOptions repeats the same mapping after connecting.
  /// </summary>
  public void SetLinger(bool enabled){
    if(this.n != (Socket)null && n.Connected){
      try{
        LingerOption option=(LingerOption)null;
        if(enabled){
          if(lingerTime == 0){
            // We want normal close, with no linger delay
            option=new LingerOption(false,0);
          }else {
            option=new LingerOption(true,lingerTime);
          }
        }else {
          // no linger, so pending data is discarded on socket close.
          option=new LingerOption(true,0);
        }
        n.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.Linger, option);
      }catch{
      }
    }
    linger = enabled;
     
  }

  public bool GetLinger(){
    return linger;
  }

  /// <summary>
  /// Re-applies the current linger flag so that a new time takes effect on a live socket at once.
  /// </summary>
  public void SetLingerTime(int time){
    lingerTime=time;
    this.SetLinger(linger);
     
  }

  public int GetLingerTime(){
    return lingerTime;
  }

  /// <summary>
  /// With a positive time or interval, this writes the 12-byte KeepAliveValues block of three
  /// uints: on/off, then idle time and interval in milliseconds. A missing time defaults to 7200000
  /// and a missing interval to 1000. For example, time 60000 with interval 0 sends 1, 60000, 1000.
  /// Otherwise only the plain KeepAlive flag is set. Errors are ignored.
  /// </summary>
  public void SetKeepAlive(bool enabled){
    if(this.n != (Socket)null && n.Connected){
      try{
        if(enabled && (keepAliveTime>0 || keepAliveInterval>0)){
          byte[] values=new byte[12];
          BitConverter.GetBytes((uint)(enabled?1:0)).CopyTo(values,0);
          BitConverter.GetBytes((uint)(keepAliveTime>0?keepAliveTime:7200000)).CopyTo(values,4);
          BitConverter.GetBytes((uint)(keepAliveInterval>0?keepAliveInterval:1000)).CopyTo(values,8);
          n.IOControl(IOControlCode.KeepAliveValues,values, (byte[])null);
        }else{
          n.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.KeepAlive,(enabled?1:0));
        }
      }catch{
      }
    }
    keepAlive = enabled;
     
  }

  public bool GetKeepAlive(){
    return keepAlive;
  }

  /// <summary>
  /// Turns keep-alive on whenever the time or the interval is positive, and otherwise keeps the
  /// current flag. For example, time 0 and interval 0 with keepAlive false calls
  /// SetKeepAlive(false).
  /// </summary>
  public void SetKeepAliveTime(int time){
    keepAliveTime = time;
    this.SetKeepAlive(!(time <= 0 && keepAliveInterval <= 0) || keepAlive);
     
  }

  public int GetKeepAliveTime(){
    return keepAliveTime;
  }

  public void SetKeepAliveInterval(int interval){
    keepAliveInterval = interval;
    // Uses the same rule as SetKeepAliveTime, with the stored time and the new interval.
    this.SetKeepAlive(!(keepAliveTime <= 0 && interval <= 0) || keepAlive);
     
  }

  public int GetKeepAliveInterval(){
    return keepAliveInterval;
  }

  public void SetDebug(bool enabled){
    if(this.n != (Socket)null && n.Connected){
      try{
        n.SetSocketOption(SocketOptionLevel.Tcp,SocketOptionName.Debug,enabled);
      }catch{
      }
    }
    debug = enabled;
     
  }

  public bool GetDebug(){
    return debug;
  }

  /// <summary>
  /// bin keeps the preference, which ApplySocketOptions copies to the socket after connect.
  /// </summary>
  public void SetBlocking(bool blocking){
    if(this.H()){
      n.Blocking = blocking;
    }
    bin = blocking;
     
  }

  public bool GetBlocking(){
    if(this.n != (Socket)null){
      return n.Blocking;
    }else {
      return bin;
    }
  }

  /// <summary>
  /// Posts at most one socket read. Under the lock it proceeds only when biw is true and m()
  /// returns a positive count, and it clears biw before releasing the lock so a second caller
  /// returns early. When bjs exists and BM() is true, data already in biq is run through bjs.C and
  /// bil.Q with no socket read, then IC is awaited. When bjs exists but BM() is false, the read
  /// targets all of J instead of biq at biu.
  /// </summary>
  public async override System.Threading.Tasks.Task ReceiveLoopAsync(){
    Int32 count=-(int)1;
    Byte[] buffer=(byte[])null;
    Int32 offset=0;
    Int32 filtered=0;
    Exception error=(Exception)null;
    await this.sendReceiveLock.WaitAsync(bil.afj);
    if(!biw){
      sendReceiveLock.Release();
      return;
    }
    count = this.m();
    // A count of 0 or less releases the lock without posting a read, and biw stays true.
    if(count > 0){
      biw = false;
      sendReceiveLock.Release();
      buffer = biq;
      offset = biu;
      if(bjs != null){
        if(bjs.BM()){
          filtered = bjs.C(buffer,offset,count);
          this.bil.Q(1,buffer,offset,filtered);
          biu = this.a(biu,filtered);
          biw = true;
          await this.IC();
          return;
        }else {
          buffer = J;
          offset = 0;
          count = J.Length;
        }
      }

      try{
        if(n != (Socket)null){
          SocketAsyncEventArgs args=new SocketAsyncEventArgs();
          // Once the read completes, b() will take it from here.
          args.Completed += this.b;
          args.SetBuffer(buffer,offset,count);
          args.UserToken = (Object)n;
          // ReceiveAsync returns false when it finished synchronously, and then Completed is not
          // raised, so b is invoked on a task to keep a single completion path.
          Boolean? pending = n?.ReceiveAsync(args);
          if(pending.HasValue){
            if(!pending.Value){
              Task.Run(new Action(() => this.b(null,args)));
            }
          }
        }
      }catch(Exception ex){
        error = ex;
      }
      // A failed post is reported through w. Then either bja is set, when biz and MN() hold, or
      // f(false,false) is awaited; errors from that step are dropped.
      if(error != null){
        this.w(new SshException(error));
        try{
          if(biz && MN()){
            bja=true;
          }else {
            await f(false,false);
          }
        }catch{
        }
      }
    }else {
      sendReceiveLock.Release();
    }
  }

  /// <summary>
  /// Null or empty data, or H() being false, sends nothing.
  /// </summary>
  public void SendUrgentData(byte[] data){
    if(data != null && data.Length != 0 && this.H()){
      try{
        n.Send(data,0,data.Length,SocketFlags.OutOfBand);
      }catch(Exception ex){
        String message="Error sending TCP urgent data: "+ex.Message;
        throw new SshException((int)0,message);
      }
    }
  }

  /// <summary>
  /// Loops until length reaches 0. In blocking mode each pass first polls for writability, awaiting
  /// bil.RD or J between polls. A pending biy is thrown, and a replaced or cleared n ends the send
  /// with error 1117. For example, with 100 bytes at offset 0, a Send returning 40 leaves offset 40
  /// and length 60 for the next pass. Non-blocking calls stop after one Send.
  /// </summary>
  public async override System.Threading.Tasks.Task SendAsync(byte[] buffer,int offset,int length,int flags,bool blocking){
    System.Net.Sockets.Socket socket=(Socket)null;
    Int32 sent=0;
    Byte[] sentData=(byte[])null;

    bio = 0;
    try{
      bix = true;
      socket = n;
      while(length > 0){
        while(biy == null && (blocking) && n != (Socket)null && socket == n){
          if(n.Poll(PollTimeout,SelectMode.SelectWrite)){
            break;
          }
          if(RetryLimit > 0){
            await this.bil.RD(RetryLimit);
          }else {
            await ((IConnectionFlush)bil).J();
          }
        }

        if(biy != (SshException)null){
          throw biy;
        }
        await eI();
        if(socket != n || n == (Socket)null){
          throw new SshException((int)1117,"Action impossible while not connected.");
        }

        Exception error=(Exception)null;
        try{
          sent=socket.Send(buffer,offset,length,SocketFlags.None);
          ((IConnectionFlush)bil).i(sent);
          // When flags is not 1, the sent bytes are passed to e, using ArrayHelper.L over just the
          // sent range when sent is less than buffer.Length.
          if(flags != 1){
            if(sent < buffer.Length){
              sentData = ArrayHelper.L(buffer,offset,sent);
            }else {
              sentData = buffer;
            }

            await this.e(sent,sentData);
            sentData = (byte[])null;
          }
          bio = bio + sent;
          offset += sent;
          length -= sent;
          bjm=Clock.E();
          bji=bji + sent;
          if(!blocking){
            break;
          }
        }catch(Exception ex){
          error = ex;
        }
        if(error != null){
          // Any error other than a SocketException whose code from SshException.H is 10035
          // (WSAEWOULDBLOCK) is fatal: the socket is disconnected if it is still connected, If is
          // called, and the error is rethrown.
          if(!(error is SocketException) || SshException.H(error) != 10035){
            SshException failure = new SshException(error);
            bix = false;
            if(n != (Socket)null && n.Connected){
              await DisconnectAsync();
              await If(failure);
            }
            throw failure;
          }
          ConnectContext context = new ConnectContext(n,blocking);
          Task.Run(async () => {
            await System.Threading.Tasks.Task.Yield();
            this.PollWrite((Object)context);
          });
          if(!(blocking)){
            ew();
            throw new SshException((int)135,"Operation would block.");
          }
          while (!(I)) {
            try{
              await ((IConnectionFlush)bil).J();
            }catch(Exception ex){
              context.NotifyOnClose=false;
              throw ex;
            }
          }
          I = false;
        }
      }
      I = true;
    }finally{
      // Runs on every exit, so bix never stays set after a failure.
      bix = false;
      this.E = (Object)null;
    }
  }

  /// <summary>
  /// First waits out any earlier connect (bjn) or a live state (biv) by awaiting MB(1), then resets
  /// the counters. A socket already in bim is used as is; otherwise a new one is created in
  /// remoteAddress's family. n is assigned before the connect task starts, so BindAndConnectAsync
  /// can drop itself if n changes in the meantime.
  /// </summary>
  protected async override System.Threading.Tasks.Task ConnectAsync(){
    Socket socket=(Socket)null;
    while(bjn){
      await MB((Int32)1);
    }
    while(biv != 0){
      await MB((Int32)1);
    }
    bil.lastError = (SshException)null;
    bis = bit = biu = (Int32)0;
    biv = 0;
    // The message names the firewall host when bil has a proxy, but the code is 102 either way.
    if(this.remoteAddress == (IPAddress)null){
      if(this.bil.HasProxy()){
        throw new SshException((int)102,"The FirewallHost address is invalid.");
      }
      throw new SshException((int)102,"The RemoteHost address is invalid.");
    }
    if(localAddress == (IPAddress)null){
      if(this.ipv6Enabled){
        localAddress = IPAddress.IPv6Any;
      }else {
        localAddress = IPAddress.Any;

      }}
    if(bim != (Socket)null){
      socket = bim;
      bim = (Socket)null;
    }else {
      // SetHosts decides whether the host pair can skip the probe. If it can, cached addresses
      // from an earlier success are reused. If not, TryConnect makes a synchronous IPv6 attempt,
      // and when that fails both addresses are re-resolved for IPv4. A failed fallback lookup
      // leaves the earlier addresses in place.
      if(GetIPVersion() == 3){
        bil.OnSessionEnded(3, "HappyEyeballs: Local Address: " + localHost + ", Remote Address: " + remoteHost, "Info");
        this.happyEyeballs.SetHosts(this.localHost, this.remoteHost);
        if(happyEyeballs.IsUsable()){
          if(happyEyeballs.GetRemoteAddress() != (IPAddress)null){
            this.remoteAddress = happyEyeballs.GetRemoteAddress();
            this.localAddress = happyEyeballs.GetLocalAddress();
          }
          bil.OnSessionEnded(3, "HappyEyeballs: Connect to remote host with " + (happyEyeballs.IsIPv6()?"IPv6":"IPv4"), "Info");
        }else {
          socket = happyEyeballs.TryConnect(localPort, remotePort, IY());
          if(socket == (Socket)null){
            bil.OnSessionEnded(3, "HappyEyeballs: Failed to connected to remote host with IPv6", "Info");
            IPAddress fallbackLocal;
            IPAddress fallbackRemote;
            try{
              fallbackLocal = ArrayHelper.jQ(localHost) ? IPAddress.Any : BufferPool.j(localHost, false);
              fallbackRemote = BufferPool.j(remoteHost, false);
              // On IPv4 fallback, we override the existing values.
              this.remoteAddress = fallbackRemote;
              this.localAddress = fallbackLocal;
            }catch(Exception){
            }
          }else {
            bil.OnSessionEnded(3, "HappyEyeballs: Connected to remote host with IPv6 successfully", "Info");
          }
        }
      }
      // Only a socket already connected by TryConnect is kept; anything else is replaced.
      if(socket == (Socket)null || !(socket.Connected)){
        socket = new Socket(remoteAddress.AddressFamily,SocketType.Stream,ProtocolType.Tcp);
      }
      if(IY()){
        socket.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReuseAddress,1);
      }
    }
    this.n = socket;
    //Connect to external host.
    if(!(socket).Connected){
      // bjz records that bjy is held, so BindAndConnectAsync releases it exactly once after the
      // connect.
      bjz = true;
      // Only one at a time.
      await this.bjy.WaitAsync(bil.afj);
      Task.Run(() => this.BindAndConnectAsync(socket));
    }else {
      // An already-connected socket skips binding and goes straight to completion with a fresh
      // bjx.
      this.bjx = new TaskCompletionSource<Int32>();
      await this.CompleteConnectAsync(socket);
    }
  }

  /// <summary>
  /// Returns at once if n no longer holds this socket. With localPort 0 and MC() true, it tries
  /// ports upward from 512 plus Clock.E() mod 300, up to 999; for example, a remainder of 123 tries
  /// ports 635 to 999. Bind and connect failures go into biy rather than being thrown, so
  /// CompleteConnectAsync still runs and reports them.
  /// </summary>
  private async System.Threading.Tasks.Task BindAndConnectAsync(object socket) {
    if (socket != (Object)n){
      return;
    }
    ownsConnection = true;
    try{
      if(!n.Connected){
        if(localPort == 0 && this.MC()){
          Boolean bound=false;
          Int32 port=512+((Int32)(Clock.E()%300));
          while(!(bound) && port < 1000){
            try{
              n.Bind(new IPEndPoint(localAddress, port));
              bound=true;
            }catch(SocketException){
              ((IConnectionFlush)bil).i((int)0);
            }
            port = port + 1;
          }

          if(!(bound)){
            biy = new SshException((int)5001,"All addresses are in use at this moment.");
          }
        }else {
          try{
            n.Bind(new IPEndPoint(localAddress, localPort));
          }catch(Exception ex){
            // A failed bind to an automatic port is ignored when Defaults.m() is true, and the
            // connect is tried anyway.
            if(!Defaults.m() || localPort != 0){
              if(localPort == 0){
                biy = new SshException(ex,(int)5001,String.Format("Could not bind to LocalAddress ({0}). Error: {1}",localAddress,ex.Message));
              }else {
                biy = new SshException(ex,(int)5001,String.Format("Could not bind to LocalAddress or LocalPort ({0}:{1}). Error: {2}",localAddress,localPort,ex.Message));
              }
            }
          }
        }

        if(biy == (SshException)null){
          SocketAsyncEventArgs args=new SocketAsyncEventArgs();
          args.RemoteEndPoint = new IPEndPoint(remoteAddress, remotePort);
          jw operation=new jw(args);
          try{
            bjx = new TaskCompletionSource<Int32>();
            await jG.O(n,operation);
          }catch(Exception ex){
            biy = new SshException(ex,(Int32)700,String.Concat("Connection failed: ",ex.Message));
          }finally{
            args.Dispose();
          }
        }
      }

      // bir gets a buffer the size of biq only when bil.WJ is set.
      bir = bil.WJ ? (Byte[])new byte[biq.Length] : (Byte[])null;
      // The connect has finished, so the semaphore ConnectAsync took is given back before
      // CompleteConnectAsync takes it again.
      if(bjz){
        bjz = false;
        bjy.Release();
      }
      await CompleteConnectAsync(n);
    }catch{
    }
    // Records the outcome for the next ConnectAsync: a success marks the pair usable with its
    // family, and a failure resets the state so the next attempt starts from a new probe.
    if(this.GetIPVersion() == 3){
      if(biy == (SshException)null){
        happyEyeballs.IsUsable(true);
        happyEyeballs.IsIPv6(remoteAddress.AddressFamily == AddressFamily.InterNetworkV6);
        bil.OnSessionEnded(3, "HappyEyeballs: Connected to remote host with " + (happyEyeballs.IsIPv6()?"IPv6":"IPv4") + " successfully", "Info");
      }else {
        bil.OnSessionEnded(3, "Failed to connect to the remote host", "Info");
        happyEyeballs.Reset();
      }
    }
  }

  /// <summary>
  /// Copies the stored settings onto the newly connected socket. When applying a setting throws,
  /// the value is read back from the socket, so the getters report what actually took effect;
  /// linger failures are ignored. Buffer sizes of 2048 or below are left at the system default.
  /// </summary>
  private void ApplySocketOptions(){
    n.Blocking = bin;
    try{
      n.SetSocketOption(SocketOptionLevel.Tcp,SocketOptionName.Debug,(debug?1:0));
    }catch{
      try{
        debug = (int)n.GetSocketOption(SocketOptionLevel.Tcp,SocketOptionName.Debug) == 1;
      }catch{
      }
    }
    try{
      this.SetKeepAlive(keepAlive);
    }catch{
      try{
        keepAlive = (int)n.GetSocketOption(SocketOptionLevel.Socket,SocketOptionName.KeepAlive) == 1;
      }catch{
      }
    }
    try{
      if(receiveBufferSize > 2048){
        n.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReceiveBuffer,receiveBufferSize);
      }
    }catch{
      try{
        receiveBufferSize = (int)n.GetSocketOption(SocketOptionLevel.Socket,SocketOptionName.ReceiveBuffer);
      }catch{
      }
    }
    try{
      if(this.sendBufferSize > 2048){
        n.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.SendBuffer,this.sendBufferSize);
      }
    }catch{
      try{
        this.sendBufferSize = (int)n.GetSocketOption(SocketOptionLevel.Socket,SocketOptionName.SendBuffer);
      }catch{
      }
    }
    LingerOption option=(LingerOption)null;
    try{
      if(linger){
        if(lingerTime == 0){
          option=new LingerOption(false,0);
        }else {
          option=new LingerOption(true,lingerTime);
        }
      }else {
        option=new LingerOption(true,0);
      }
      n.SetSocketOption(SocketOptionLevel.Socket,SocketOptionName.Linger, option);
    }catch{
    }
  }

  /// <summary>
  /// Clears n first, so SendAsync, PollWrite and BindAndConnectAsync see the socket change and
  /// stop. It shuts down receive, waits while a send is in flight (bix) and biv is neither 0 nor 2,
  /// breaking early when E equals BufferPool.h(). Then it shuts down send and closes the socket.
  /// Errors go to w. Setting biv back to 0 releases a waiting ConnectAsync.
  /// </summary>
  protected async override Task DisconnectAsync(){
    Socket socket=n;
    biw = bip = false;
    n = (Socket)null;
    if(socket != (Socket) null){
      if(!this.ownsConnection || socket.Connected){
        try{
          socket.Shutdown(SocketShutdown.Receive);
        }catch(Exception ex){
          this.w(new SshException(ex));
        }
        while (bix && biv != 0 && biv != 2){
          if((object)this.E == (object)BufferPool.h()){
            break;
          }
          await ((IConnectionFlush)bil).J();
        }
        try{
          if(socket.Connected){
            socket.Shutdown(SocketShutdown.Send);
          }
        }catch(Exception ex){
          this.w(new SshException(ex));
        }
      }
      try{
        socket?.Close();
      }catch(Exception ex){
        this.w(new SshException(ex));
      }
    }
    bis = bit = biu = (Int32)0;
    biv = 0;
  }

  /// <summary>
  /// Takes the first address, then prefers the first one whose family matches ipv6Enabled. For
  /// example, [IPv6 a, IPv4 b] with IPv6 disabled picks b. Any failure, including an empty list, is
  /// stored in bil.lastError instead of being thrown.
  /// </summary>
  private async System.Threading.Tasks.Task ResolveLocalHostAsync(){
    System.Net.IPHostEntry entry=new System.Net.IPHostEntry();
    Int32 index=0;
    // Do the name resolution without tying up the main thread
    try{
      entry = await Dns.GetHostEntryAsync(localHost);
      localAddress = entry.AddressList[0];
      for(index=0;index<entry.AddressList.Length;index=index+1){
        if((int)entry.AddressList[index].AddressFamily == (ipv6Enabled ? (int)AddressFamily.InterNetworkV6 : (int)AddressFamily.InterNetwork)){
          localAddress = entry.AddressList[index];
          break;
        }
      }
    }catch(Exception ex){
      bil.lastError = new SshException(ex);
    }
  }

  /// <summary>
  /// Follows the same selection rule as ResolveLocalHostAsync, with the synchronous lookup moved
  /// onto the thread pool. ipVersion 2 then aligns ipv6Enabled and localAddress with the chosen
  /// family. bil.y() and V() run whether the lookup succeeded or not.
  /// </summary>
  private async System.Threading.Tasks.Task ResolveRemoteHostAsync(){
    System.Net.IPHostEntry entry=new System.Net.IPHostEntry();
    Int32 index=0;
    // Do the name resolution without tying up the main thread
    try{
      entry = await Task.Run(() => this.GetRemoteHostEntry());
      remoteAddress = entry.AddressList[0];
      for(index=0;index<entry.AddressList.Length;index=index+1){
        if((int)entry.AddressList[index].AddressFamily == (ipv6Enabled ? (int)AddressFamily.InterNetworkV6 : (int)AddressFamily.InterNetwork)){
          remoteAddress = entry.AddressList[index];
          break;
        }
      }
      if(ipVersion == 2){
        ipv6Enabled = (remoteAddress.AddressFamily == AddressFamily.InterNetworkV6);
        if(localAddress != (IPAddress)null && localAddress.AddressFamily != remoteAddress.AddressFamily){
          localAddress = (IPAddress)null;
        }
      }
    }catch(Exception ex){
      bil.lastError = new SshException(ex);
    }
    bil.y();
    V();
  }

  /// <summary>
  /// Polls every 1 ms until the socket is writable, giving up as soon as n no longer holds the
  /// captured socket. Is() runs only when NotifyOnClose is false, which is the case for
  /// non-blocking sends or after a blocking wait failed.
  /// </summary>
  private void PollWrite(object state){
    ConnectContext context=(ConnectContext)state;
    object socket=context.ConnectedSocket;
    while(!I){
      if(n == (Socket)null || socket != (object)n){
        return;
      }
      try{
        I = n.Poll(1000,SelectMode.SelectWrite);
        BufferPool.K(age,10);
      }catch(Exception){
      }
    }
    if(socket == (object)n){
      I = true;
      if(!context.NotifyOnClose){
        Is();
      }
      this.V();
    }
  }

  /// <summary>
  /// When connected, it applies the options, sets biv to 1, takes bjy, marks the socket readable
  /// and writable, starts receiving and awaits g(). On success bjx is resolved with 0; a failure
  /// from g() is handled through c() and r(). When not connected, c() and r(biy) report the connect
  /// error, and biy is cleared under bjy. Every exception ends here silently.
  /// </summary>
  private async System.Threading.Tasks.Task CompleteConnectAsync(object socket){
    try{
      ownsConnection = false;
      if(n != (Socket)null && n.Connected){
        ApplySocketOptions();
        biv = 1;
        await this.bjy.WaitAsync(bil.afj);
        biw = I = true;
        V();
        await ReceiveLoopAsync();
        try{
          SshException failure=(SshException)null;
          try{
            await g();
            bjx?.TrySetResult(0);
            bjx = (System.Threading.Tasks.TaskCompletionSource<int>)null;
          }catch(SshException ex){
            failure = ex;
          }
          if(failure != (SshException)null){
            // A failure while the connection is opened (a proxy tunnel refused, a 303 for a
            // missing file...) closes the socket and is reported at once with its own code.
            try{
              await c();
            }catch{
            }
            await r(failure);
            return;
          }
        }finally{
          bjy.Release();
        }

        if(socket == (Object)n){
          await IC();
          V();
        }
      }else {
        await c();
        await r(biy);
        await bjy.WaitAsync(bil.afj);
        biy = (SshException)null;
        bjy.Release();
        V();
      }
    }catch{
    }
  }

  /// <summary>
  /// Blocking lookup, called through Task.Run by ResolveRemoteHostAsync.
  /// </summary>
  private IPHostEntry GetRemoteHostEntry(){
    return Dns.GetHostEntry(this.remoteHost);
  }

  /// <summary>
  /// Lets PollWrite check that it still belongs to the current socket and decide whether to call
  /// Is().
  /// </summary>
  private sealed class ConnectContext {
    public object ConnectedSocket=null;
    public bool NotifyOnClose=false;

    public ConnectContext(object socket, bool notifyOnClose){
      ConnectedSocket = socket;
      this.NotifyOnClose = notifyOnClose;
    }
  }

  /// <summary>
  /// Remembers, for one local and remote host pair, whether a connect path worked, which family it
  /// used, and the addresses a successful TryConnect resolved.
  /// </summary>
  private sealed class HappyEyeballsState {
    private String localHostName="";
    private String remoteHostName="";
    private Boolean usable=false;
    private Boolean ipv6=false;
    public IPAddress LocalAddressResolved=(IPAddress)null;
    public IPAddress RemoteAddressResolved=(IPAddress)null;

    public Boolean IsUsable(){
      return usable;
    }


    public void IsUsable(Boolean value){
      usable = value;
       
    }

    public Boolean IsIPv6(){
      return this.ipv6;
    }


    public void IsIPv6(Boolean value){
      this.ipv6 = value;
       
    }

    public IPAddress GetLocalAddress(){
      return LocalAddressResolved;
    }


    public IPAddress GetRemoteAddress(){
      return RemoteAddressResolved;
    }

    /// <summary>
    /// Recomputes only when the host pair changes. Any IP literal makes the pair usable without
    /// probing, with ipv6 following the remote literal, and the resolved addresses stay null. Two
    /// names give usable false, which sends ConnectAsync into TryConnect. For example, "" with
    /// "::1" gives usable with IPv6, while "" with a host name gives not usable.
    /// </summary>
    public void SetHosts(string local, string remote){
      if (!localHostName.Equals(local) || !remoteHostName.Equals(remote)){
        localHostName = local;
        remoteHostName = remote;
        LocalAddressResolved = (IPAddress)null;
        RemoteAddressResolved = (IPAddress)null;
        Boolean localEmpty=local.Length == 0;
        Boolean localIPv4=IsIPv4Literal(local);
        Boolean localIPv6=IsIPv6Literal(local);
        Boolean remoteIPv4=IsIPv4Literal(remote);
        Boolean remoteIPv6=IsIPv6Literal(remote);
        if (localEmpty && (remoteIPv4 | remoteIPv6)){
          usable = true;
          this.ipv6 = remoteIPv6;
        }else if(!localEmpty && (localIPv4 | localIPv6 | remoteIPv4 | remoteIPv6)){
          usable = true;
          this.ipv6 = remoteIPv6;
        }else {
          usable = false;
          this.ipv6 = true;
        }
      }
    }


    /// <summary>
    /// Clearing the names makes the next SetHosts call recompute for any non-empty host pair.
    /// </summary>
    public void Reset() {
      usable = false;
      this.ipv6 = false;
      localHostName = "";
      remoteHostName = "";
    }

    /// <summary>
    /// Binds and connects synchronously, resolving both hosts with BufferPool.j(…, true). The local
    /// address stays IPv6Any when ArrayHelper.jQ(localHostName) is true. On success the addresses
    /// are stored and the pair is marked usable IPv6. Any exception returns null with ipv6 false.
    /// </summary>
    public Socket TryConnect(int localPort, int remotePort, bool reuseAddress){
      System.Net.IPAddress local=IPAddress.IPv6Any;
      System.Net.IPAddress remote=(IPAddress)null;
      try {
        if (!ArrayHelper.jQ(localHostName)) {
          local = BufferPool.j(localHostName, true);
        }
        remote = BufferPool.j(remoteHostName, true);
        Socket socket=new Socket(remote.AddressFamily,SocketType.Stream,ProtocolType.Tcp);
        if (reuseAddress) {
          socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, 1);
        }
        socket.Bind(new IPEndPoint(local, localPort));
        socket.Connect(new IPEndPoint(remote, remotePort));
        this.ipv6 = true;
        usable = true;
        LocalAddressResolved = local;
        RemoteAddressResolved = remote;
        return socket;
      } catch (Exception) {
        this.ipv6 = false;
        return (Socket)null;
      }
    }

    /// <summary>
    /// An empty string or an unparsable name counts as no literal, so host names always give false
    /// here and in IsIPv4Literal.
    /// </summary>
    private Boolean IsIPv6Literal(string host){
      if(host.Length == 0)return false;
      System.Net.IPAddress address=(IPAddress)null;
      if(!(IPAddress.TryParse(host,out address)))return false;
      return address.AddressFamily == AddressFamily.InterNetworkV6;
    }
     
    private Boolean IsIPv4Literal(string host) {
      if (host.Length == 0) return false;
      System.Net.IPAddress address=(IPAddress)null;
      if (!(IPAddress.TryParse(host, out address))) return false;
      return address.AddressFamily == AddressFamily.InterNetwork;
    }

  }

}
}
