using System;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.ComponentModel;
using SshClient;
namespace nsoftware.RaldaRix {
/// <summary>
///   The SSHTunnel component is a server component that transparently forwards IP traffic through an SSH server.
/// </summary>
[DefaultEvent("OnSSHStatus")]
[LicenseProvider(typeof(SshtunnelExtraValues))]
public class Sshtunnel : System.ComponentModel.Component, IComponentEngine {
  private static object GetHttpContext() { 
    try { 
       return httpCtx != null ? httpCtx : GetHttpContextBase();
    } catch { 
      return null;      
    } 
  } 
  private static object GetHttpContextBase() { 
    return null; 
  }
  #region Runtime Designer Code

  //---BEGIN DESIGN RUNTIME SECTION
  public Sshtunnel() : this(null, null) { }
  public Sshtunnel(string rtk) : this(null, rtk) {}
  public Sshtunnel(IContainer container) : this(container, null) {
  }

  bool rtk_pass = false;
  public Sshtunnel(IContainer container, string rtk) {
    if (container != null)
      container.Add(this);
    try {
      syncObj = new Object();
      this.obj = new SshEngine(this, syncObj); ((IEngineBase)this.obj).r("RaldaRix");  ((IEngineBase)this.obj).d("8669");  obj.r(new byte[0]);
  ((IListenerControl)this.obj).H(false);
  obj.ul(0);
  obj.AB(false);
  obj.AK(true);
  obj.uC(0);
  obj.E(2);
  obj.d("none,zlib");
  obj.m("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
  obj.J("");
  obj.H(0);
  obj.b("");
  obj.r("");
  obj.c(22);
  obj.a("");

    } catch (EngineException ) { }
    if (rtk != null) {
      this.rtk = rtk;
      RTKCheck();
    } 
    else if (GetHttpContext() != null && LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime) {
      lock(typeof(LicenseManager)) {
        LicenseContext licenseContext = LicenseManager.CurrentContext;
        try {
          LicenseManager.CurrentContext = new RuntimeLicenseContext();
          LicenseManager.LockContext(licenseManagerLock);
          LicenseManager.Validate(typeof(Sshtunnel), this);
        } catch (Exception) {
        } finally {
          LicenseManager.UnlockContext(licenseManagerLock);
          LicenseManager.CurrentContext = licenseContext;
        }
      }
    }
    else {
      lob = LicenseManager.Validate(typeof(Sshtunnel), this);
    }
  
  }

  [DefaultValue("RaldaRix 2022 - www.nsoftware.com")]
  [ParenthesizePropertyName(true)]
#if !DESIGN
    [Editor("nsoftware.RaldaRix.AboutSshtunnelTypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
#endif
  [Description("Information about the component. Click to visit the product web page.")]
  public string About {
    get { return "RaldaRix 2022 [Build 8669]"; }
    set { }
  }

  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
  [Description("Runtime license key (derived automatically from the development license).")]
  [DefaultValue("")]
  [Category("SSHTunnel")]
  public string RuntimeLicense {
    get {
      if (rtk != null && rtk.Length > 0)
        return rtk;
      try {
        int lic_count = 0;
        rtk = LicenseChecker.g(81, typeof(Sshtunnel), ref lic_count);
      } catch (Exception ) {}
      return (rtk == null) ? "" : rtk;
    } 
    set {
      if ((value != null) && (value.Length > 0))
        rtk = value;
      if (value == "-") // so we can clear one set in app.config
        rtk = null; 
    } 
  } 

  private void RTKCheck() {
    if (!rtk_pass) {
      LicenseChecker.a(81, typeof(Sshtunnel), rtk);
      rtk_pass = true;
    }
  }

  private void MyDispose() {
    if (lob != null) { 
      lob.Dispose(); 
      lob = null; 
    }
    if(obj != null) obj.Dispose();
  }

  protected override void Dispose(bool disposing) {
    try {
      MyDispose();
    } finally {
      base.Dispose(disposing);
    }
  }
  //---END DESIGN RUNTIME SECTION



  private static readonly object licenseManagerLock = new object(); 
  private SshEngine obj;
  private object syncObj;
  private string rtk;
  private System.ComponentModel.License lob;
  private static object httpCtx = null;
  #endregion

  #region Event Declarations

  /// <summary>
  ///   Represents the method that will handle the Connected event of a Sshtunnel component.
  /// </summary>
  public delegate void OnConnectedHandler(object sender, SshtunnelConnectedEventArgs e);

  /// <summary>
  ///   Represents the method that will handle the ConnectionRequest event of a Sshtunnel component.
  /// </summary>
  public delegate void OnConnectionRequestHandler(object sender, SshtunnelConnectionRequestEventArgs e);

  /// <summary>
  ///   Represents the method that will handle the DataIn event of a Sshtunnel component.
  /// </summary>
  public delegate void OnDataInHandler(object sender, SshtunnelDataInEventArgs e);

  /// <summary>
  ///   Represents the method that will handle the Disconnected event of a Sshtunnel component.
  /// </summary>
  public delegate void OnDisconnectedHandler(object sender, SshtunnelDisconnectedEventArgs e);

  /// <summary>
  ///   Represents the method that will handle the Error event of a Sshtunnel component.
  /// </summary>
  public delegate void OnErrorHandler(object sender, SshtunnelErrorEventArgs e);

  /// <summary>
  ///   Represents the method that will handle the Log event of a Sshtunnel component.
  /// </summary>
  public delegate void OnLogHandler(object sender, SshtunnelLogEventArgs e);

  /// <summary>
  ///   Represents the method that will handle the ReconnectAttempt event of a Sshtunnel component.
  /// </summary>
  public delegate void OnReconnectAttemptHandler(object sender, SshtunnelReconnectAttemptEventArgs e);

  /// <summary>
  ///   Represents the method that will handle the SSHCustomAuth event of a Sshtunnel component.
  /// </summary>
  public delegate void OnSSHCustomAuthHandler(object sender, SshtunnelSSHCustomAuthEventArgs e);

  /// <summary>
  ///   Represents the method that will handle the SSHKeyboardInteractive event of a Sshtunnel component.
  /// </summary>
  public delegate void OnSSHKeyboardInteractiveHandler(object sender, SshtunnelSSHKeyboardInteractiveEventArgs e);

  /// <summary>
  ///   Represents the method that will handle the SSHServerAuthentication event of a Sshtunnel component.
  /// </summary>
  public delegate void OnSSHServerAuthenticationHandler(object sender, SshtunnelSSHServerAuthenticationEventArgs e);

  /// <summary>
  ///   Represents the method that will handle the SSHStatus event of a Sshtunnel component.
  /// </summary>
  public delegate void OnSSHStatusHandler(object sender, SshtunnelSSHStatusEventArgs e);

  #endregion

  #region Event Handler Properties

  /// <summary>
  ///   This event is fired immediately after a connection completes (or fails).
  /// </summary>
  [Description("This event is fired immediately after a connection completes (or fails).")]
  public event OnConnectedHandler OnConnected {
    add { onConnected += value; }
    remove { onConnected -= value; }
  }
  OnConnectedHandler onConnected;

  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireConnected(string connectionId, int statusCode, string description) {
    if (onConnected == null) return;
    SshtunnelConnectedEventArgs e = new SshtunnelConnectedEventArgs();
    e.Charset = ((IEngineBase)this.obj).H();
    e._ConnectionId = connectionId;
    e._StatusCode = statusCode;
    e._Description = description;
    try {
        if ((invoker) != null & invoker !=  SynchronizationContext.Current) { 
            InvokeEvent(onConnected, e);
        } else onConnected(this, e);
    }catch(Exception ex){
        EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Connected event handler: " + ex.Message);
        ReportEventError(ce);
        ((IEngineBase)this.obj).V(ce);
    }
  }


  /// <summary>
  ///   This event is fired when a request for connection comes from a remote host.
  /// </summary>
  [Description("This event is fired when a request for connection comes from a remote host.")]
  public event OnConnectionRequestHandler OnConnectionRequest {
    add { onConnectionRequest += value; }
    remove { onConnectionRequest -= value; }
  }
  OnConnectionRequestHandler onConnectionRequest;

  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireConnectionRequest(string address, int port, bool[] accept) {
    if (onConnectionRequest == null) return;
    SshtunnelConnectionRequestEventArgs e = new SshtunnelConnectionRequestEventArgs();
    e.Charset = ((IEngineBase)this.obj).H();
    e._Address = address;
    e._Port = port;
    e._Accept = accept[0];
    try {
        if ((invoker) != null & invoker !=  SynchronizationContext.Current) { 
            InvokeEvent(onConnectionRequest, e);
        } else onConnectionRequest(this, e);
    }catch(Exception ex){
        EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the ConnectionRequest event handler: " + ex.Message);
        ReportEventError(ce);
        ((IEngineBase)this.obj).V(ce);
    }
    accept[0] = e._Accept;
  }


  /// <summary>
  ///   This event is fired when data come in.
  /// </summary>
  [Description("This event is fired when data come in.")]
  public event OnDataInHandler OnDataIn {
    add { onDataIn += value; }
    remove { onDataIn -= value; }
  }
  OnDataInHandler onDataIn;

  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireDataIn(string connectionId, byte[] text, bool EOL) {
    if (onDataIn == null) return;
    SshtunnelDataInEventArgs e = new SshtunnelDataInEventArgs();
    e.Charset = ((IEngineBase)this.obj).H();
    e._ConnectionId = connectionId;
    e._TextB = text;
    e._EOL = EOL;
    try {
        if ((invoker) != null & invoker !=  SynchronizationContext.Current) { 
            InvokeEvent(onDataIn, e);
        } else onDataIn(this, e);
    }catch(Exception ex){
        EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the DataIn event handler: " + ex.Message);
        ReportEventError(ce);
        ((IEngineBase)this.obj).V(ce);
    }
  }


  /// <summary>
  ///   Fired when a connection is closed.
  /// </summary>
  [Description("Fired when a connection is closed.")]
  public event OnDisconnectedHandler OnDisconnected {
    add { onDisconnected += value; }
    remove { onDisconnected -= value; }
  }
  OnDisconnectedHandler onDisconnected;

  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireDisconnected(string connectionId, int statusCode, string description) {
    if (onDisconnected == null) return;
    SshtunnelDisconnectedEventArgs e = new SshtunnelDisconnectedEventArgs();
    e.Charset = ((IEngineBase)this.obj).H();
    e._ConnectionId = connectionId;
    e._StatusCode = statusCode;
    e._Description = description;
    try {
        if ((invoker) != null & invoker !=  SynchronizationContext.Current) { 
            InvokeEvent(onDisconnected, e);
        } else onDisconnected(this, e);
    }catch(Exception ex){
        EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Disconnected event handler: " + ex.Message);
        ReportEventError(ce);
        ((IEngineBase)this.obj).V(ce);
    }
  }


  /// <summary>
  ///   Information about errors during data delivery.
  /// </summary>
  [Description("Information about errors during data delivery.")]
  public event OnErrorHandler OnError {
    add { onError += value; }
    remove { onError -= value; }
  }
  OnErrorHandler onError;

  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireError(string connectionId, int errorCode, string description) {
    if (onError == null) return;
    SshtunnelErrorEventArgs e = new SshtunnelErrorEventArgs();
    e.Charset = ((IEngineBase)this.obj).H();
    e._ConnectionId = connectionId;
    e._ErrorCode = errorCode;
    e._Description = description;
    try {
        if ((invoker) != null & invoker !=  SynchronizationContext.Current) { 
            InvokeEvent(onError, e);
        } else onError(this, e);
    }catch(Exception ex){
        EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
        ((IEngineBase)this.obj).V(ce);
    }
  }


  /// <summary>
  ///   Fires once for each log message.
  /// </summary>
  [Description("Fires once for each log message.")]
  public event OnLogHandler OnLog {
    add { onLog += value; }
    remove { onLog -= value; }
  }
  OnLogHandler onLog;

  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireLog(int logLevel, string message, string logType) {
    if (onLog == null) return;
    SshtunnelLogEventArgs e = new SshtunnelLogEventArgs();
    e.Charset = ((IEngineBase)this.obj).H();
    e._LogLevel = logLevel;
    e._Message = message;
    e._LogType = logType;
    try {
        if ((invoker) != null & invoker !=  SynchronizationContext.Current) { 
            InvokeEvent(onLog, e);
        } else onLog(this, e);
    }catch(Exception ex){
        EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
        ReportEventError(ce);
        ((IEngineBase)this.obj).V(ce);
    }
  }


  /// <summary>
  ///   Fires when attempting to reconnect.
  /// </summary>
  [Description("Fires when attempting to reconnect.")]
  public event OnReconnectAttemptHandler OnReconnectAttempt {
    add { onReconnectAttempt += value; }
    remove { onReconnectAttempt -= value; }
  }
  OnReconnectAttemptHandler onReconnectAttempt;

  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireReconnectAttempt(string host, int port, int retryCount, int retriesRemaining, int maxRetryCount, int retryInterval, int retryType, int remoteListeningPort, bool[] cancel) {
    if (onReconnectAttempt == null) return;
    SshtunnelReconnectAttemptEventArgs e = new SshtunnelReconnectAttemptEventArgs();
    e.Charset = ((IEngineBase)this.obj).H();
    e._Host = host;
    e._Port = port;
    e._RetryCount = retryCount;
    e._RetriesRemaining = retriesRemaining;
    e._MaxRetryCount = maxRetryCount;
    e._RetryInterval = retryInterval;
    e._RetryType = retryType;
    e._RemoteListeningPort = remoteListeningPort;
    e._Cancel = cancel[0];
    try {
        if ((invoker) != null & invoker !=  SynchronizationContext.Current) { 
            InvokeEvent(onReconnectAttempt, e);
        } else onReconnectAttempt(this, e);
    }catch(Exception ex){
        EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the ReconnectAttempt event handler: " + ex.Message);
        ReportEventError(ce);
        ((IEngineBase)this.obj).V(ce);
    }
    cancel[0] = e._Cancel;
  }


  /// <summary>
  ///   Fired when the component is doing custom authentication.
  /// </summary>
  [Description("Fired when the component is doing custom authentication.")]
  public event OnSSHCustomAuthHandler OnSSHCustomAuth {
    add { onSSHCustomAuth += value; }
    remove { onSSHCustomAuth -= value; }
  }
  OnSSHCustomAuthHandler onSSHCustomAuth;

  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireSSHCustomAuth(string[] packet) {
    if (onSSHCustomAuth == null) return;
    SshtunnelSSHCustomAuthEventArgs e = new SshtunnelSSHCustomAuthEventArgs();
    e.Charset = ((IEngineBase)this.obj).H();
    e._Packet = packet[0];
    try {
        if ((invoker) != null & invoker !=  SynchronizationContext.Current) { 
            InvokeEvent(onSSHCustomAuth, e);
        } else onSSHCustomAuth(this, e);
    }catch(Exception ex){
        EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + ex.Message);
        ReportEventError(ce);
        ((IEngineBase)this.obj).V(ce);
    }
    packet[0] = e._Packet;
  }


  /// <summary>
  ///   Fired when the component receives a request for user input from the server.
  /// </summary>
  [Description("Fired when the component receives a request for user input from the server.")]
  public event OnSSHKeyboardInteractiveHandler OnSSHKeyboardInteractive {
    add { onSSHKeyboardInteractive += value; }
    remove { onSSHKeyboardInteractive -= value; }
  }
  OnSSHKeyboardInteractiveHandler onSSHKeyboardInteractive;

  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) {
    if (onSSHKeyboardInteractive == null) return;
    SshtunnelSSHKeyboardInteractiveEventArgs e = new SshtunnelSSHKeyboardInteractiveEventArgs();
    e.Charset = ((IEngineBase)this.obj).H();
    e._Name = name;
    e._Instructions = instructions;
    e._Prompt = prompt;
    e._Response = response[0];
    e._EchoResponse = echoResponse;
    try {
        if ((invoker) != null & invoker !=  SynchronizationContext.Current) { 
            InvokeEvent(onSSHKeyboardInteractive, e);
        } else onSSHKeyboardInteractive(this, e);
    }catch(Exception ex){
        EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + ex.Message);
        ReportEventError(ce);
        ((IEngineBase)this.obj).V(ce);
    }
    response[0] = e._Response;
  }


  /// <summary>
  ///   Fired after the server presents its public key to the client.
  /// </summary>
  [Description("Fired after the server presents its public key to the client.")]
  public event OnSSHServerAuthenticationHandler OnSSHServerAuthentication {
    add { onSSHServerAuthentication += value; }
    remove { onSSHServerAuthentication -= value; }
  }
  OnSSHServerAuthenticationHandler onSSHServerAuthentication;

  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) {
    if (onSSHServerAuthentication == null) return;
    SshtunnelSSHServerAuthenticationEventArgs e = new SshtunnelSSHServerAuthenticationEventArgs();
    e.Charset = ((IEngineBase)this.obj).H();
    e._HostKeyB = hostKey;
    e._Fingerprint = fingerprint;
    e._KeyAlgorithm = keyAlgorithm;
    e._CertSubject = certSubject;
    e._CertIssuer = certIssuer;
    e._Status = status;
    e._Accept = accept[0];
    try {
        if ((invoker) != null & invoker !=  SynchronizationContext.Current) { 
            InvokeEvent(onSSHServerAuthentication, e);
        } else onSSHServerAuthentication(this, e);
    }catch(Exception ex){
        EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + ex.Message);
        ReportEventError(ce);
        ((IEngineBase)this.obj).V(ce);
    }
    accept[0] = e._Accept;
  }


  /// <summary>
  ///   Shows the progress of the secure connection.
  /// </summary>
  [Description("Shows the progress of the secure connection.")]
  public event OnSSHStatusHandler OnSSHStatus {
    add { onSSHStatus += value; }
    remove { onSSHStatus -= value; }
  }
  OnSSHStatusHandler onSSHStatus;

  [EditorBrowsable(EditorBrowsableState.Never)]
  public void FireSSHStatus(string message) {
    if (onSSHStatus == null) return;
    SshtunnelSSHStatusEventArgs e = new SshtunnelSSHStatusEventArgs();
    e.Charset = ((IEngineBase)this.obj).H();
    e._Message = message;
    try {
        if ((invoker) != null & invoker !=  SynchronizationContext.Current) { 
            InvokeEvent(onSSHStatus, e);
        } else onSSHStatus(this, e);
    }catch(Exception ex){
        EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + ex.Message);
        ReportEventError(ce);
        ((IEngineBase)this.obj).V(ce);
    }
  }

  #endregion



  private void ReportEventError(EngineException ce) {
    if (onError != null) {
      SshtunnelErrorEventArgs ee = new SshtunnelErrorEventArgs();
      ee._ErrorCode = ce.i();
      ee._Description = ce.c();
      onError(this, ee);
    }
  }

  //used to dynamically invoke through (synchronize) event handlers
  private SynchronizationContext invoker = null;

  /// <summary>
  ///   If set to a valid Control, all event calls are synchronized through it.
  /// </summary>
  [Description("If set to a valid Control, all event calls are synchronized through it.")]
  [DefaultValue(null)]
  [Browsable(true)]
  public SynchronizationContext InvokeThrough {
    get {
      return this.invoker;
    }
    set {
      this.invoker = value;
    }
  }

  private void InvokeEvent(Delegate onEventDelegate, object onEventArgs) {
      lock (syncObj) {
           bool finished = false;
           Exception error = null;
           invoker.Post((object obj) => { 
               try { 
                  onEventDelegate.DynamicInvoke(new object[] { this, onEventArgs }); 
               } catch (Exception ex) {
                  // Thrown again on the waiting thread, so the Fire method's catch reports it.
                  error = ex.InnerException ?? ex;
               } finally {
                  finished = true;
               }
           },null);
           //prevent subsequent callbacks from overlapping (out of order)
           while (!finished)
           {
             SshClient.BufferPool.i(syncObj, 10);

           }
           if (error != null) throw error;
      }
  }

  /// <summary>
  ///   Gets or sets an object that can be used to synchronize access to this component.
  /// </summary>
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [Description("Gets or sets an object that can be used to synchronize access to this component.")]
  [Browsable(false)]
  public Object SyncRoot {
    get {
      return ((IEngineBase)this.obj).i();
    }
    set {
      this.obj.Xs(value);
    }
  }


  /////////////////////////////////////////////////////////////////////////////
  //
  // Properties.
  //

  /// <summary>
  /// Connected shows whether the component is connected.
  /// </summary>
  [Category("SSHTunnel")]
  [Description("This shows whether the component is connected.")]
  [Browsable(false)]
  [DefaultValue(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  public bool Connected {
    get {
      try {
        return this.obj.uY();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.uf(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  /// ConnectionBacklog is the maximum number of pending connections maintained by the TCP/IP subsystem.
  /// </summary>
  [DefaultValue(5)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [Description("This property includes the maximum number of pending connections maintained by the Transmission Control Protocol (TCP)/IP subsystem.")]
  [Category("SSHTunnel")]
  [Browsable(false)]
  public int ConnectionBacklog {
    get {
      try {
        return ((IServerSettings)this.obj).b();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.y(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  /// Connections is the collection of currently connected clients. 
  /// </summary>
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [Browsable(true)]
  [Description("This property includes a collection of currently connected clients.")]
  [Category("SSHTunnel")]
  public ConnectionMap Connections {
    get {
      try {
        return new ConnectionMap(this.obj.ds());
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }


  /// <summary>
  /// DefaultEOLB is the default end-of-line (EOL) value used by incoming connections.
  /// </summary>
  [Browsable(false)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [Description("This property includes a default end-of-line (EOL) value to be used by incoming connections.")]
  [Category("SSHTunnel")]
  public byte[] DefaultEOLB {
    get {
      try {
        return this.obj.y();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.r(((value != null) ? (byte[])value.Clone() : null));
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }
  [Description("This property includes a default end-of-line (EOL) value to be used by incoming connections.")]
  [DefaultValue("")]
  [Browsable(true)]
  [Category("SSHTunnel")]
  public string DefaultEOL {
    get {
      try {
        return StringEncoder.r(this.obj.y(), ((IEngineBase)this.obj).H());
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.r(StringEncoder.o(value, ((IEngineBase)this.obj).H()));
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  ///   Sets the DefaultEOL property using a segment of a larger byte array.
  /// </summary>
  /// <param name="value">    The larger array whose segment will be used. </param>
  /// <param name="offset">   The starting index of the segment. </param>
  /// <param name="length">   The length of the segment. </param>
  public void SetDefaultEOL(byte[] value, int offset, int length) {
    try {
      this.obj.r(ArrayHelper.q(value, offset, length));
    }catch(EngineException e){
      throw new RaldaRixSshtunnelException(e);
    }
  }

  /// <summary>
  /// DefaultSingleLineMode tells the component whether or not to treat new connections as line oriented.
  /// </summary>
  [DefaultValue(false)]
  [Category("SSHTunnel")]
  [Browsable(true)]
  [Description("This property tells the component whether or not to treat new connections as line oriented.")]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public bool DefaultSingleLineMode {
    get {
      try {
        return ((IListenerControl)this.obj).c();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        ((IListenerControl)this.obj).H(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  /// DefaultTimeout is the initial timeout value used by incoming connections.
  /// </summary>
  [Category("SSHTunnel")]
  [Description("This property includes an initial timeout value to be used by incoming connections.")]
  [DefaultValue(0)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [Browsable(true)]
  public int DefaultTimeout {
    get {
      try {
        return ((IListenerControl)this.obj).H();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.ul(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  /// A set of properties related to firewall access.
  /// </summary>
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
  [Browsable(true)]
  [Category("SSHTunnel")]
  [Description("A set of properties related to firewall access.")]
  public Firewall Firewall {
    get {
      try {
        FirewallHandle val = this.obj.uX();
        return (val != null) ? new Firewall(val) : null;
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.uw((value != null) ? value.Unwrap() : null);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }
  [EditorBrowsable(EditorBrowsableState.Never)]
  private bool ShouldSerializeFirewall() {
    return (this.Firewall != null);
  }


  /// <summary>
  /// When true, KEEPALIVE packets are enabled.
  /// </summary>
  [DefaultValue(false)]
  [Description("When True, KEEPALIVE packets are enabled (for long connections).")]
  [Browsable(true)]
  [Category("SSHTunnel")]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public bool KeepAlive {
    get {
      try {
        return this.obj.dW();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.AB(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  /// Linger is true if connections are terminated gracefully; false otherwise.
  /// </summary>
  [DefaultValue(true)]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [Category("SSHTunnel")]
  [Description("When set to True, connections are terminated gracefully.")]
  public bool Linger {
    get {
      try {
        return this.obj.AV();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.AK(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  /// If set to true, the component accepts incoming connections on LocalPort.
  /// </summary>
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [Category("SSHTunnel")]
  [Description("If set to True, the component accepts incoming connections on LocalPort.")]
  [DefaultValue(false)]
  [Browsable(false)]
  public bool Listening {
    get {
      try {
        return ((IServerSettings)this.obj).J();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      RTKCheck();
      try {
        this.obj.uD(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  ///   The name of the local host or user-assigned IP interface through which connections are initiated or accepted.
  /// </summary>
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
  [DefaultValue("")]
  [Browsable(true)]
  [Category("SSHTunnel")]
  [Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
  public string LocalHost {
    get {
      try {
        return this.obj.uu();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.uN(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  /// LocalPort is the TCP port in the local host where the component binds.
  /// </summary>
  [DefaultValue(0)]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [Category("SSHTunnel")]
  [Description("The TCP port in the local host where the component binds.")]
  public int LocalPort {
    get {
      try {
        return this.obj.uh();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.uC(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  /// Instructs the component to accept the server host key that matches the supplied key.
  /// </summary>
#if !DESIGN
    [Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
#endif
  [Category("SSHTunnel")]
  [Description("Instructs the component to accept the server host key that matches the supplied key.")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
  public Certificate SSHAcceptServerHostKey {
    get {
      try {
        CertificateData val = this.obj.J();
        return (val != null) ? new Certificate(val) : null;
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.P((value != null) ? value.Unwrap() : null);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }
  [EditorBrowsable(EditorBrowsableState.Never)]
  private bool ShouldSerializeSSHAcceptServerHostKey() {
    return (SSHAcceptServerHostKey != null);
  }

  /// <summary>
  /// SSHAuthMode is the authentication method used to log on to the SSH server.
  ///</summary>
  [DefaultValue(SshtunnelSSHAuthModes.amPassword)]
  [Category("SSHTunnel")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [Description("The authentication method to be used the component when calling SSHLogon .")]
  public SshtunnelSSHAuthModes SSHAuthMode {
    get {
      try {
        return (SshtunnelSSHAuthModes)this.obj.b();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.E((int)value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  /// A certificate to be used for authenticating the SSHUser .
  /// </summary>
#if !DESIGN
    [Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
#endif
  [Browsable(true)]
  [Description("A certificate to be used for authenticating the SSHUser .")]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
  [Category("SSHTunnel")]
  public Certificate SSHCert {
    get {
      try {
        CertificateData val = this.obj.x();
        return (val != null) ? new Certificate(val) : null;
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.o((value != null) ? value.Unwrap() : null);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }
  [EditorBrowsable(EditorBrowsableState.Never)]
  private bool ShouldSerializeSSHCert() {
    return (SSHCert != null);
  }


  /// <summary>
  /// SSHCompressionAlgorithms is a comma-separated list of the allowed compression algorithms.
  /// </summary>
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [DefaultValue("none,zlib")]
  [Category("SSHTunnel")]
  [Description("A comma-separated list containing all allowable compression algorithms.")]
  public string SSHCompressionAlgorithms {
    get {
      try {
        return this.obj.k();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.d(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  /// SSHEncryptionAlgorithms is a comma-separated list of the allowed encryption algorithms.
  /// </summary>
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [Description("A comma-separated list containing all allowable encryption algorithms.")]
  [Browsable(true)]
  [Category("SSHTunnel")]
  [DefaultValue("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
  public string SSHEncryptionAlgorithms {
    get {
      try {
        return this.obj.n();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.m(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  /// The address of the remote host.  Domain names are resolved to IP addresses.
  /// </summary>
  [Description("The address of the remote host.  Domain names are resolved to IP addresses.")]
  [Category("SSHTunnel")]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [DefaultValue("")]
  [Browsable(true)]
  public string SSHForwardHost {
    get {
      try {
        return this.obj.g();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.J(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  /// The TCP port in the remote host.
  /// </summary>
  [DefaultValue(0)]
  [Description("The TCP port in the remote host.")]
  [Category("SSHTunnel")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  public int SSHForwardPort {
    get {
      try {
        return this.obj.m();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.H(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  ///   The address of the SSH host.
  /// </summary>
  [DefaultValue("")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [Category("SSHTunnel")]
  [Description("The address of the SSH host.")]
  public string SSHHost {
    get {
      try {
        return this.obj.U();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.b(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  /// The password for SSH password-based authentication.
  /// </summary>
  [DefaultValue("")]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [Category("SSHTunnel")]
  [Description("The password for SSH password-based authentication.")]
  public string SSHPassword {
    get {
      try {
        return this.obj.S();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.r(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  /// The port on the SSH server where the SSH service is running; by default, 22.
  /// </summary>
  [DefaultValue(22)]
  [Browsable(true)]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [Category("SSHTunnel")]
  [Description("The port on the SSH server where the SSH service is running; by default, 22.")]
  public int SSHPort {
    get {
      try {
        return this.obj.c();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.c(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  /// The username for SSH authentication.
  /// </summary>
  [DefaultValue("")]
  [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
  [Browsable(true)]
  [Category("SSHTunnel")]
  [Description("The username for SSH authentication.")]
  public string SSHUser {
    get {
      try {
        return this.obj.o();
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
    set {
      try {
        this.obj.a(value);
      }catch(EngineException e){
        throw new RaldaRixSshtunnelException(e);
      }
    }
  }

  /// <summary>
  ///   Sets or queries a configuration setting.
  /// </summary>
  /// <param name="configurationString">   The configuration string to be parsed. </param>
  public string Config(string configurationString) {
    if (configurationString == "NodeID") {
      return SshClient.NodeIdentifier.V();
    }
    if (configurationString == "BuildInfo") {
      return "22.0.8669";
    }
    if (configurationString == "MajorVersion") {
      return "22";
    }
    if (configurationString == "LicenseInfo") {
      return LicenseChecker.L(81, typeof(Sshtunnel), rtk, "");
    }
    if (configurationString != null && configurationString.TrimStart(new char[] { }).StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) {
      LicenseChecker.J(rtk);
    }
    RTKCheck();
    try {
      return this.obj.XO(configurationString);
    }catch(EngineException e){
      throw new RaldaRixSshtunnelException(e);
    }
  }

  /// <summary>
  ///   Connects the component.
  /// </summary>
  public void Connect() {
    RTKCheck();
    try {
      this.obj.Ax();
    }catch(EngineException e){
      throw new RaldaRixSshtunnelException(e);
    }
  }

  /// <summary>
  ///   Decodes a packet.
  /// </summary>
  /// <param name="encodedPacket">   The encoded packet. </param>
  public byte[] DecodePacket(string encodedPacket) {
    RTKCheck();
    try {
      byte[] retVal = this.obj.V(encodedPacket);
      return retVal;
    }catch(EngineException e){
      throw new RaldaRixSshtunnelException(e);
    }
  }

  /// <summary>
  ///   Shuts down a single given connection of the SSHTunnel.
  /// </summary>
  /// <param name="connectionId">   The identifier of a connection to the component. </param>
  public void Disconnect(string connectionId) {
    RTKCheck();
    try {
      this.obj.S((object)connectionId);
    }catch(EngineException e){
      throw new RaldaRixSshtunnelException(e);
    }
  }

  /// <summary>
  ///   Processes events from the internal message queue.
  /// </summary>
  public void DoEvents() {
    RTKCheck();
    try {
      this.obj.Xv();
    }catch(EngineException e){
      throw new RaldaRixSshtunnelException(e);
    }
  }

  /// <summary>
  ///   Encodes a packet.
  /// </summary>
  /// <param name="packet">   The packet. </param>
  public string EncodePacket(byte[] packet) {
    RTKCheck();
    try {
      string retVal = this.obj.T(packet);
      return retVal;
    }catch(EngineException e){
      throw new RaldaRixSshtunnelException(e);
    }
  }

  /// <summary>
  ///   Gets an SSH param.
  /// </summary>
  /// <param name="payload">   The payload. </param>
  /// <param name="field">   The field. </param>
  public string GetSSHParam(byte[] payload, string field) {
    RTKCheck();
    try {
      string retVal = this.obj.H(payload, field);
      return retVal;
    }catch(EngineException e){
      throw new RaldaRixSshtunnelException(e);
    }
  }

  /// <summary>
  ///   Gets an SSH param.
  /// </summary>
  /// <param name="payload">   The payload. </param>
  /// <param name="field">   The field. </param>
  public byte[] GetSSHParamBytes(byte[] payload, string field) {
    RTKCheck();
    try {
      byte[] retVal = this.obj.E(payload, field);
      return retVal;
    }catch(EngineException e){
      throw new RaldaRixSshtunnelException(e);
    }
  }

  /// <summary>
  ///   Resets the component.
  /// </summary>
  public void Reset() {
    RTKCheck();
    try {
      this.obj.Xz();
    }catch(EngineException e){
      throw new RaldaRixSshtunnelException(e);
    }
  }

  /// <summary>
  ///   Sets an SSH param.
  /// </summary>
  /// <param name="payload">   The payload. </param>
  /// <param name="fieldType">   The field Type. </param>
  /// <param name="fieldValue">   The fieldValue. </param>
  public byte[] SetSSHParam(byte[] payload, string fieldType, string fieldValue) {
    RTKCheck();
    try {
      byte[] retVal = this.obj.d(payload, fieldType, fieldValue);
      return retVal;
    }catch(EngineException e){
      throw new RaldaRixSshtunnelException(e);
    }
  }

  /// <summary>
  ///   Shuts down the SSHTunnel.
  /// </summary>
  public void Shutdown() {
    RTKCheck();
    try {
      this.obj.a();
    }catch(EngineException e){
      throw new RaldaRixSshtunnelException(e);
    }
  }

  /// <summary>
  ///   Starts listening for incoming connections.
  /// </summary>
  public void StartListening() {
    RTKCheck();
    try {
      ((IListenerControl)this.obj).b();
    }catch(EngineException e){
      throw new RaldaRixSshtunnelException(e);
    }
  }

  /// <summary>
  ///   Stops listening for incoming connections.
  /// </summary>
  public void StopListening() {
    RTKCheck();
    try {
      ((IListenerControl)this.obj).g();
    }catch(EngineException e){
      throw new RaldaRixSshtunnelException(e);
    }
  }
}
} // end of namespace
