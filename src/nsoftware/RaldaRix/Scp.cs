using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Drawing.Design;
using SshClient;
namespace nsoftware.RaldaRix{
  /// <summary><p>The component can upload or download files using SCP (Secure Copy Protocol) to or from a remote server.</p>
  /// <p>The component can also perform some file management tasks, such as changing file modes and deleting files. It can also interpret the standard output of the remote server.</p>
  /// <p>Secure Copy Protocol (SCP) is a protocol that runs on top of a clear-text SSH connection. This protocol defines a method for secure transfer of files between hosts.</p></summary>
  [DefaultEvent("OnTransfer")]
  [LicenseProviderAttribute(typeof(ScpExtraValues))]
  public class Scp : System.ComponentModel.Component, SshClient.IScpComponent, SshClient.IScpConfiguration {
    /// <summary>
    /// Private token passed to LicenseManager.LockContext and UnlockContext. Only a holder of this
    /// same object can unlock the context again.
    /// </summary>
    private static readonly object licenseManagerLock = new object();
    private static object httpCtx = null;
    private static object GetHttpContext() {
      // A failure while probing for a web context is treated as "no web context", so the
      // constructor takes the ordinary licence path.
      try { return httpCtx ?? GetHttpContextBase(); } 
      catch { return null; }
    }
    private static object GetHttpContextBase() {
      return null;
    }
    private SshClient.SecureShellEngine obj;
    private object syncObj;

    private global::nsoftware.RaldaRix.Scp.OnConnectedHandler connectedHandler;
      // OnConnected is fired immediately after a connection completes (or fails).

    private global::nsoftware.RaldaRix.Scp.OnConnectionStatusHandler connectionStatusHandler;
      // OnConnectionStatus is fired to indicate changes in the connection state.

    private global::nsoftware.RaldaRix.Scp.OnDisconnectedHandler disconnectedHandler;
      // OnDisconnected is fired when a connection is closed.

    private global::nsoftware.RaldaRix.Scp.OnEndTransferHandler endTransferHandler;
      // OnEndTransfer is fired when a file completes downloading/uploading.

    private global::nsoftware.RaldaRix.Scp.OnErrorHandler errorHandler;
      // OnError is fired when an error occurs.

    private global::nsoftware.RaldaRix.Scp.OnLogHandler logHandler;
      // OnLog is fired once for each log message.

    private global::nsoftware.RaldaRix.Scp.OnSSHCustomAuthHandler sshCustomAuthHandler;
      // OnSSHCustomAuth is fired when the component is doing custom authentication.

    private global::nsoftware.RaldaRix.Scp.OnSSHKeyboardInteractiveHandler sshKeyboardInteractiveHandler;
      // OnSSHKeyboardInteractive is fired when the component receives a request for user input from the server.

    private global::nsoftware.RaldaRix.Scp.OnSSHServerAuthenticationHandler sshServerAuthenticationHandler;
      // OnSSHServerAuthentication is fired after the server presents its public key to the client.

    private global::nsoftware.RaldaRix.Scp.OnSSHStatusHandler sshStatusHandler;
      // OnSSHStatus shows the progress of the secure connection.

    private global::nsoftware.RaldaRix.Scp.OnStartTransferHandler startTransferHandler;
      // OnStartTransfer is fired when a file starts downloading/uploading.

    private global::nsoftware.RaldaRix.Scp.OnTransferHandler transferHandler;
      // OnTransfer is fired during file download/upload.

    private System.Threading.SynchronizationContext invoker;
    // If invoker is non-null all event calls through it will be synchronized on the invoker's thread.

    /// <summary>The Scp component.</summary>
    public Scp() : this(null, null) {
    }

    public Scp(string rtk) : this(null, rtk) {
    }

    public Scp(System.ComponentModel.IContainer container) : this(container, null) {
    }

    /// <summary>
    /// Set after the first successful RTKCheck, so the licence check runs at most once for each
    /// instance.
    /// </summary>
    private bool rtk_pass = false;
    /// <summary>The Scp component.</summary>
    public Scp(System.ComponentModel.IContainer container, string rtk) {
      if (container != null)
        container.Add(this);
      try {
        // syncObj is created before the engine so that the engine and InvokeEvent share one
        // monitor.
        syncObj = new object();
        obj = new SshClient.SecureShellEngine(this, syncObj);
        ((SshClient.IEngineBase) (obj)).SetProductName("RaldaRix");
        ((SshClient.IEngineBase) (obj)).SetBuildNumber("8669");
        // These calls make the engine's initial state match the DefaultValue attributes on the
        // properties. The designer skips serializing a property whose value equals its default, so
        // the two must be changed together.
        obj.SetFilePermissions("0600");
        obj.SetLocalFile("");
        obj.SetLocalPort(0);
        obj.SetOverwrite(false);
        obj.SetRemoteFile("");
        obj.SetRemotePath("");
        // 2 is the engine's code for the mode shown as ScpSSHAuthModes.amPassword in the
        // SSHAuthMode default.
        obj.SetSshAuthMode(2);
        ((SshClient.IAlgorithmSettings) (obj)).SetCompressionAlgorithms("none,zlib");
        ((SshClient.IAlgorithmSettings) (obj)).SetEncryptionAlgorithms("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
        ((SshClient.IAlgorithmSettings) (obj)).SetSshHost("");
        obj.SetSshPassword("");
        // 22 is the standard SSH port. Timeout 60 matches the Timeout default attribute.
        obj.SetSshPort(22);
        ((SshClient.IAuthSettings) (obj)).SetSshUser("");
        obj.SetTimeout(60);
      }catch (SshClient.EngineException) {
      }

      // An explicit runtime key takes priority over any licence context. It is checked at once,
      // and the check is not repeated on later method calls.
      if (rtk != null) {
        this.rtk = rtk;
        RTKCheck();
      }
      else if (GetHttpContext() != null && System.ComponentModel.LicenseManager.CurrentContext.UsageMode == System.ComponentModel.LicenseUsageMode.Runtime) {
        // The platform LicenseManager context is process-wide. Taking a lock on its type, together
        // with LockContext, keeps other threads from seeing or replacing the temporary context
        // during validation.
        lock (typeof(System.ComponentModel.LicenseManager)) {
          System.ComponentModel.LicenseContext oldContext = System.ComponentModel.LicenseManager.CurrentContext;
          try {
            System.ComponentModel.LicenseManager.CurrentContext = new RuntimeLicenseContext();
            System.ComponentModel.LicenseManager.LockContext(licenseManagerLock);
            System.ComponentModel.LicenseManager.Validate(typeof(global::nsoftware.RaldaRix.Scp), this);
          }catch (Exception) {
          }
          finally {
            System.ComponentModel.LicenseManager.UnlockContext(licenseManagerLock);
            System.ComponentModel.LicenseManager.CurrentContext = oldContext;
          }
        }
      }
      else {
        // Design-time and desktop path. A failed Validate throws out of the constructor. The
        // returned License is kept so Dispose can release it.
        lob = System.ComponentModel.LicenseManager.Validate(typeof(global::nsoftware.RaldaRix.Scp), this);
      }

    }

    /// <summary>Information about the component. Click to visit the product web page.</summary>
    [ParenthesizePropertyName(true)]
    [Description("Information about the component. Click to visit the product web page.")]
    [DefaultValue("RaldaRix 2022 - www.nsoftware.com")]
    [Editor("nsoftware.RaldaRix.AboutScpTypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", typeof(System.Drawing.Design.UITypeEditor))]
    public string About {
      // The setter discards its value. The property exists only for the designer's About entry,
      // and the getter always returns the fixed build string.
      get { return "RaldaRix 2022 [Build 8669]"; }
      set {  }
    }


    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    [DefaultValue("")]
    [Category("SCP")]
    [Description("Runtime license key (derived automatically from the development license).")]
    public string RuntimeLicense {
      // Returns the stored key when one is set. Otherwise it derives a key once, caches it in rtk,
      // and returns an empty string rather than null if derivation fails.
      get {
        if (rtk != null && rtk.Length > 0) return rtk; else {
          try {
            int tempLockBase = 0;
            // The lock base is a throwaway local. Only the returned key is kept.
            rtk = LicenseChecker.GetRuntimeKey(18, typeof(global::nsoftware.RaldaRix.Scp), ref tempLockBase);
          }
          catch(Exception) {
          }
          return (rtk == null ? "" : rtk);
        }
      }
      // Null and empty values are ignored and do not clear an existing key. The value "-" is first
      // stored and then cleared, so it is the way to reset the key. After a reset, the next get
      // derives a key again.
      set {
        if (value != null && value.Length > 0) {
          rtk = value;
        }
        if (value == "-") rtk = null;
      }
    }

    private string rtk;

    /// <summary>
    /// The check throws on an invalid key before rtk_pass is set, so a failed check is repeated on
    /// the next call. A null rtk is passed through as is.
    /// </summary>
    private void RTKCheck() {
      if (!rtk_pass) {
        LicenseChecker.Check(18, typeof(global::nsoftware.RaldaRix.Scp), rtk);
        rtk_pass = true;
      }
    }


    private System.ComponentModel.License lob;

    /// <summary>
    /// The licence is released and cleared before the engine is disposed, and the null check makes
    /// a second Dispose harmless for the licence. The engine is not set to null, so members used
    /// after Dispose still reach a disposed engine.
    /// </summary>
    private void MyDispose() {
      if (lob != null) {
        lob.Dispose();
        lob = null;
      }
      if (obj != null) obj.Dispose();
    }

    protected override void Dispose(bool disposing) {
      // base.Dispose runs in finally, so the component is removed from its container and the
      // Disposed event is raised even if releasing the engine throws.
      try { MyDispose(); }
      finally { base.Dispose(disposing); }
    }

    // The following methods are used to raise component events.
    /// <summary>Fires when a connection completes.</summary>
    [Description("This event is fired immediately after a connection completes (or fails).")]
    public event OnConnectedHandler OnConnected {
      // Lock-free subscribe. The loop takes a snapshot of the field and builds the combined
      // delegate. It swaps only if the field still holds the snapshot, and retries otherwise, so
      // two threads subscribing at once cannot lose a handler. The same pattern is used by every
      // add and remove accessor below.
      add {
        global::nsoftware.RaldaRix.Scp.OnConnectedHandler prev;
        do {
          prev = connectedHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnConnectedHandler)Delegate.Combine (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref connectedHandler, wanted, prev))
            break;
        } while (true);
      }
      // Lock-free unsubscribe, using the same compare-and-retry loop. Removing a handler that was
      // never added leaves the list unchanged.
      remove {
        global::nsoftware.RaldaRix.Scp.OnConnectedHandler prev;
        do {
          prev = connectedHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnConnectedHandler)Delegate.Remove (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref connectedHandler, wanted, prev))
            break;
        } while (true);
      }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireConnected(int statusCode, string description) {
      // The field is read again at call time, not copied once. If the last handler is removed on
      // another thread between the check and the call, the call can see null. Attaching handlers
      // before connecting avoids this.
      if (connectedHandler != null) {
        ScpConnectedEventArgs e = new ScpConnectedEventArgs();
        // Charset is taken from the engine on every raise, so that string arguments built from raw
        // bytes are decoded with the current setting.
        e.Charset = ((SshClient.IEngineBase) (obj)).GetCharset();
        e._StatusCode = statusCode;
        e._Description = description;
        try {
          // Marshals only when an invoker is set and the caller is not already running in that
          // context. A handler raised from the invoker's own thread is called directly, so
          // InvokeEvent is not entered on the thread that must run the posted callback.
          if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
            InvokeEvent(connectedHandler, e);
          }else connectedHandler(this, e);
        }catch (Exception ex) {
          // A handler exception never reaches the engine's caller as-is. It is wrapped with code
          // -1, passed to OnError, and then handed to the engine's error reporting.
          SshClient.EngineException ex1 = new SshClient.EngineException(ex, -1, "An unhandled error occurred in the Connected event handler: " + ex.Message);
          ReportEventError(ex1);
          ((SshClient.IEngineBase) (obj)).ReportError(ex1);
        }
      }
    }

    /// <summary>Fires to provide notifications of connection changes.</summary>
    [Description("This event is fired to indicate changes in the connection state.")]
    public event OnConnectionStatusHandler OnConnectionStatus {
      add {
        global::nsoftware.RaldaRix.Scp.OnConnectionStatusHandler prev;
        do {
          prev = connectionStatusHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnConnectionStatusHandler)Delegate.Combine (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref connectionStatusHandler, wanted, prev))
            break;
        } while (true);
      }
      remove {
        global::nsoftware.RaldaRix.Scp.OnConnectionStatusHandler prev;
        do {
          prev = connectionStatusHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnConnectionStatusHandler)Delegate.Remove (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref connectionStatusHandler, wanted, prev))
            break;
        } while (true);
      }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {
      if (connectionStatusHandler != null) {
        ScpConnectionStatusEventArgs e = new ScpConnectionStatusEventArgs();
        e.Charset = ((SshClient.IEngineBase) (obj)).GetCharset();
        e._ConnectionEvent = connectionEvent;
        e._StatusCode = statusCode;
        e._Description = description;
        try {
          if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
            InvokeEvent(connectionStatusHandler, e);
          }else connectionStatusHandler(this, e);
        }catch (Exception ex) {
          SshClient.EngineException ex1 = new SshClient.EngineException(ex, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + ex.Message);
          ReportEventError(ex1);
          ((SshClient.IEngineBase) (obj)).ReportError(ex1);
        }
      }
    }

    /// <summary>Fires when a connection is closed.</summary>
    [Description("This event is fired when a connection is closed.")]
    public event OnDisconnectedHandler OnDisconnected {
      add {
        global::nsoftware.RaldaRix.Scp.OnDisconnectedHandler prev;
        do {
          prev = disconnectedHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnDisconnectedHandler)Delegate.Combine (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref disconnectedHandler, wanted, prev))
            break;
        } while (true);
      }
      remove {
        global::nsoftware.RaldaRix.Scp.OnDisconnectedHandler prev;
        do {
          prev = disconnectedHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnDisconnectedHandler)Delegate.Remove (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref disconnectedHandler, wanted, prev))
            break;
        } while (true);
      }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireDisconnected(int statusCode, string description) {
      if (disconnectedHandler != null) {
        ScpDisconnectedEventArgs e = new ScpDisconnectedEventArgs();
        e.Charset = ((SshClient.IEngineBase) (obj)).GetCharset();
        e._StatusCode = statusCode;
        e._Description = description;
        try {
          if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
            InvokeEvent(disconnectedHandler, e);
          }else disconnectedHandler(this, e);
        }catch (Exception ex) {
          SshClient.EngineException ex1 = new SshClient.EngineException(ex, -1, "An unhandled error occurred in the Disconnected event handler: " + ex.Message);
          ReportEventError(ex1);
          ((SshClient.IEngineBase) (obj)).ReportError(ex1);
        }
      }
    }

    /// <summary>Fired when a download or upload completes.</summary>
    [Description("Fired when a file completes downloading/uploading.")]
    public event OnEndTransferHandler OnEndTransfer {
      add {
        global::nsoftware.RaldaRix.Scp.OnEndTransferHandler prev;
        do {
          prev = endTransferHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnEndTransferHandler)Delegate.Combine (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref endTransferHandler, wanted, prev))
            break;
        } while (true);
      }
      remove {
        global::nsoftware.RaldaRix.Scp.OnEndTransferHandler prev;
        do {
          prev = endTransferHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnEndTransferHandler)Delegate.Remove (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref endTransferHandler, wanted, prev))
            break;
        } while (true);
      }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireEndTransfer(int direction, string localFile, string remoteFile, string remotePath) {
      if (endTransferHandler != null) {
        ScpEndTransferEventArgs e = new ScpEndTransferEventArgs();
        e.Charset = ((SshClient.IEngineBase) (obj)).GetCharset();
        e._Direction = direction;
        e._LocalFile = localFile;
        e._RemoteFile = remoteFile;
        e._RemotePath = remotePath;
        try {
          if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
            InvokeEvent(endTransferHandler, e);
          }else endTransferHandler(this, e);
        }catch (Exception ex) {
          SshClient.EngineException ex1 = new SshClient.EngineException(ex, -1, "An unhandled error occurred in the EndTransfer event handler: " + ex.Message);
          ReportEventError(ex1);
          ((SshClient.IEngineBase) (obj)).ReportError(ex1);
        }
      }
    }

    /// <summary>Information about errors during data delivery.</summary>
    [Description("Information about errors during data delivery.")]
    public event OnErrorHandler OnError {
      add {
        global::nsoftware.RaldaRix.Scp.OnErrorHandler prev;
        do {
          prev = errorHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnErrorHandler)Delegate.Combine (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref errorHandler, wanted, prev))
            break;
        } while (true);
      }
      remove {
        global::nsoftware.RaldaRix.Scp.OnErrorHandler prev;
        do {
          prev = errorHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnErrorHandler)Delegate.Remove (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref errorHandler, wanted, prev))
            break;
        } while (true);
      }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireError(int errorCode, string description, string localFile, string remoteFile, string remotePath) {
      if (errorHandler != null) {
        ScpErrorEventArgs e = new ScpErrorEventArgs();
        e.Charset = ((SshClient.IEngineBase) (obj)).GetCharset();
        e._ErrorCode = errorCode;
        e._Description = description;
        e._LocalFile = localFile;
        e._RemoteFile = remoteFile;
        e._RemotePath = remotePath;
        try {
          if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
            InvokeEvent(errorHandler, e);
          }else errorHandler(this, e);
        }catch (Exception ex) {
          // This path reports only to the engine and does not call ReportEventError. That call
          // would re-enter the same error handler that just threw.
          SshClient.EngineException ex1 = new SshClient.EngineException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
          ((SshClient.IEngineBase) (obj)).ReportError(ex1);
        }
      }
    }

    /// <summary>Fires once for each log message.</summary>
    [Description("Fires once for each log message.")]
    public event OnLogHandler OnLog {
      add {
        global::nsoftware.RaldaRix.Scp.OnLogHandler prev;
        do {
          prev = logHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnLogHandler)Delegate.Combine (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref logHandler, wanted, prev))
            break;
        } while (true);
      }
      remove {
        global::nsoftware.RaldaRix.Scp.OnLogHandler prev;
        do {
          prev = logHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnLogHandler)Delegate.Remove (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref logHandler, wanted, prev))
            break;
        } while (true);
      }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireLog(int logLevel, string message, string logType) {
      if (logHandler != null) {
        ScpLogEventArgs e = new ScpLogEventArgs();
        e.Charset = ((SshClient.IEngineBase) (obj)).GetCharset();
        e._LogLevel = logLevel;
        e._Message = message;
        e._LogType = logType;
        try {
          if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
            InvokeEvent(logHandler, e);
          }else logHandler(this, e);
        }catch (Exception ex) {
          SshClient.EngineException ex1 = new SshClient.EngineException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
          ReportEventError(ex1);
          ((SshClient.IEngineBase) (obj)).ReportError(ex1);
        }
      }
    }

    /// <summary>Fired when the component is doing custom authentication.</summary>
    [Description("Fired when the component is doing custom authentication.")]
    public event OnSSHCustomAuthHandler OnSSHCustomAuth {
      add {
        global::nsoftware.RaldaRix.Scp.OnSSHCustomAuthHandler prev;
        do {
          prev = sshCustomAuthHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnSSHCustomAuthHandler)Delegate.Combine (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref sshCustomAuthHandler, wanted, prev))
            break;
        } while (true);
      }
      remove {
        global::nsoftware.RaldaRix.Scp.OnSSHCustomAuthHandler prev;
        do {
          prev = sshCustomAuthHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnSSHCustomAuthHandler)Delegate.Remove (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref sshCustomAuthHandler, wanted, prev))
            break;
        } while (true);
      }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireSSHCustomAuth(string[] packet) {
      if (sshCustomAuthHandler != null) {
        ScpSSHCustomAuthEventArgs e = new ScpSSHCustomAuthEventArgs();
        e.Charset = ((SshClient.IEngineBase) (obj)).GetCharset();
        // Reads the engine's packet from the first slot of a one-element array that is used as an
        // in-out parameter. A null or empty array throws here, before any handler runs.
        e._Packet = packet[0];
        try {
          if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
            InvokeEvent(sshCustomAuthHandler, e);
          }else sshCustomAuthHandler(this, e);
        }catch (Exception ex) {
          SshClient.EngineException ex1 = new SshClient.EngineException(ex, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + ex.Message);
          ReportEventError(ex1);
          ((SshClient.IEngineBase) (obj)).ReportError(ex1);
        }
        // Copies the handler's edited Packet back into the one-element array, the only way the
        // engine sees a reply packet. The copy runs even after a handler exception, so any value
        // set before the throw is kept. The array must hold at least one element.
        packet[0] = e._Packet;
      }
    }

    /// <summary>Fired when the component receives a request for user input from the server.</summary>
    [Description("Fired when the component receives a request for user input from the server.")]
    public event OnSSHKeyboardInteractiveHandler OnSSHKeyboardInteractive {
      add {
        global::nsoftware.RaldaRix.Scp.OnSSHKeyboardInteractiveHandler prev;
        do {
          prev = sshKeyboardInteractiveHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnSSHKeyboardInteractiveHandler)Delegate.Combine (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref sshKeyboardInteractiveHandler, wanted, prev))
            break;
        } while (true);
      }
      remove {
        global::nsoftware.RaldaRix.Scp.OnSSHKeyboardInteractiveHandler prev;
        do {
          prev = sshKeyboardInteractiveHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnSSHKeyboardInteractiveHandler)Delegate.Remove (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref sshKeyboardInteractiveHandler, wanted, prev))
            break;
        } while (true);
      }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) {
      if (sshKeyboardInteractiveHandler != null) {
        ScpSSHKeyboardInteractiveEventArgs e = new ScpSSHKeyboardInteractiveEventArgs();
        e.Charset = ((SshClient.IEngineBase) (obj)).GetCharset();
        e._Name = name;
        e._Instructions = instructions;
        e._Prompt = prompt;
        e._Response = response[0];
        e._EchoResponse = echoResponse;
        try {
          if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
            InvokeEvent(sshKeyboardInteractiveHandler, e);
          }else sshKeyboardInteractiveHandler(this, e);
        }catch (Exception ex) {
          SshClient.EngineException ex1 = new SshClient.EngineException(ex, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + ex.Message);
          ReportEventError(ex1);
          ((SshClient.IEngineBase) (obj)).ReportError(ex1);
        }
        // Writes the handler's answer back through response[0] for the engine to send. Without a
        // handler the slot is left as the engine supplied it. The copy runs after a handler
        // exception as well.
        response[0] = e._Response;
      }
    }

    /// <summary>Fired after the server presents its public key to the client.</summary>
    [Description("Fired after the server presents its public key to the client.")]
    public event OnSSHServerAuthenticationHandler OnSSHServerAuthentication {
      add {
        global::nsoftware.RaldaRix.Scp.OnSSHServerAuthenticationHandler prev;
        do {
          prev = sshServerAuthenticationHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnSSHServerAuthenticationHandler)Delegate.Combine (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref sshServerAuthenticationHandler, wanted, prev))
            break;
        } while (true);
      }
      remove {
        global::nsoftware.RaldaRix.Scp.OnSSHServerAuthenticationHandler prev;
        do {
          prev = sshServerAuthenticationHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnSSHServerAuthenticationHandler)Delegate.Remove (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref sshServerAuthenticationHandler, wanted, prev))
            break;
        } while (true);
      }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) {
      if (sshServerAuthenticationHandler != null) {
        ScpSSHServerAuthenticationEventArgs e = new ScpSSHServerAuthenticationEventArgs();
        e.Charset = ((SshClient.IEngineBase) (obj)).GetCharset();
        e._HostKeyB = hostKey;
        e._Fingerprint = fingerprint;
        e._KeyAlgorithm = keyAlgorithm;
        e._CertSubject = certSubject;
        e._CertIssuer = certIssuer;
        e._Status = status;
        e._Accept = accept[0];
        try {
          if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
            InvokeEvent(sshServerAuthenticationHandler, e);
          }else sshServerAuthenticationHandler(this, e);
        }catch (Exception ex) {
          SshClient.EngineException ex1 = new SshClient.EngineException(ex, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + ex.Message);
          ReportEventError(ex1);
          ((SshClient.IEngineBase) (obj)).ReportError(ex1);
        }
        // Returns the handler's accept or reject choice through accept[0]. The slot starts at the
        // engine's own verdict, so a handler that leaves Accept alone keeps that verdict. With no
        // handler attached, the array is never touched.
        accept[0] = e._Accept;
      }
    }

    /// <summary>Shows the progress of the secure connection.</summary>
    [Description("Shows the progress of the secure connection.")]
    public event OnSSHStatusHandler OnSSHStatus {
      add {
        global::nsoftware.RaldaRix.Scp.OnSSHStatusHandler prev;
        do {
          prev = sshStatusHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnSSHStatusHandler)Delegate.Combine (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref sshStatusHandler, wanted, prev))
            break;
        } while (true);
      }
      remove {
        global::nsoftware.RaldaRix.Scp.OnSSHStatusHandler prev;
        do {
          prev = sshStatusHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnSSHStatusHandler)Delegate.Remove (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref sshStatusHandler, wanted, prev))
            break;
        } while (true);
      }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireSSHStatus(string message) {
      if (sshStatusHandler != null) {
        ScpSSHStatusEventArgs e = new ScpSSHStatusEventArgs();
        e.Charset = ((SshClient.IEngineBase) (obj)).GetCharset();
        e._Message = message;
        try {
          if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
            InvokeEvent(sshStatusHandler, e);
          }else sshStatusHandler(this, e);
        }catch (Exception ex) {
          SshClient.EngineException ex1 = new SshClient.EngineException(ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + ex.Message);
          ReportEventError(ex1);
          ((SshClient.IEngineBase) (obj)).ReportError(ex1);
        }
      }
    }

    /// <summary>Fired when a file starts downloading/uploading.</summary>
    [Description("Fired when a file starts downloading/uploading.")]
    public event OnStartTransferHandler OnStartTransfer {
      add {
        global::nsoftware.RaldaRix.Scp.OnStartTransferHandler prev;
        do {
          prev = startTransferHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnStartTransferHandler)Delegate.Combine (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref startTransferHandler, wanted, prev))
            break;
        } while (true);
      }
      remove {
        global::nsoftware.RaldaRix.Scp.OnStartTransferHandler prev;
        do {
          prev = startTransferHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnStartTransferHandler)Delegate.Remove (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref startTransferHandler, wanted, prev))
            break;
        } while (true);
      }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireStartTransfer(int direction, string localFile, string remoteFile, string remotePath, string[] filePermissions) {
      if (startTransferHandler != null) {
        ScpStartTransferEventArgs e = new ScpStartTransferEventArgs();
        e.Charset = ((SshClient.IEngineBase) (obj)).GetCharset();
        e._Direction = direction;
        e._LocalFile = localFile;
        e._RemoteFile = remoteFile;
        e._RemotePath = remotePath;
        e._FilePermissions = filePermissions[0];
        try {
          if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
            InvokeEvent(startTransferHandler, e);
          }else startTransferHandler(this, e);
        }catch (Exception ex) {
          SshClient.EngineException ex1 = new SshClient.EngineException(ex, -1, "An unhandled error occurred in the StartTransfer event handler: " + ex.Message);
          ReportEventError(ex1);
          ((SshClient.IEngineBase) (obj)).ReportError(ex1);
        }
        // Hands any change to the permissions string back to the engine before the transfer
        // starts. A handler can use this to set the mode of a single file, apart from the
        // FilePermissions property.
        filePermissions[0] = e._FilePermissions;
      }
    }

    /// <summary>Fires to indicate transfer progress.</summary>
    [Description("Fired during file download/upload.")]
    public event OnTransferHandler OnTransfer {
      add {
        global::nsoftware.RaldaRix.Scp.OnTransferHandler prev;
        do {
          prev = transferHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnTransferHandler)Delegate.Combine (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref transferHandler, wanted, prev))
            break;
        } while (true);
      }
      remove {
        global::nsoftware.RaldaRix.Scp.OnTransferHandler prev;
        do {
          prev = transferHandler;
          var wanted = (global::nsoftware.RaldaRix.Scp.OnTransferHandler)Delegate.Remove (prev, value);
          if (prev == System.Threading.Interlocked.CompareExchange(ref transferHandler, wanted, prev))
            break;
        } while (true);
      }
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public void FireTransfer(int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text) {
      if (transferHandler != null) {
        ScpTransferEventArgs e = new ScpTransferEventArgs();
        e.Charset = ((SshClient.IEngineBase) (obj)).GetCharset();
        e._Direction = direction;
        e._LocalFile = localFile;
        e._RemoteFile = remoteFile;
        e._RemotePath = remotePath;
        e._BytesTransferred = bytesTransferred;
        e._PercentDone = percentDone;
        e._TextB = text;
        try {
          if (invoker != null && invoker != System.Threading.SynchronizationContext.Current) {
            InvokeEvent(transferHandler, e);
          }else transferHandler(this, e);
        }catch (Exception ex) {
          SshClient.EngineException ex1 = new SshClient.EngineException(ex, -1, "An unhandled error occurred in the Transfer event handler: " + ex.Message);
          ReportEventError(ex1);
          ((SshClient.IEngineBase) (obj)).ReportError(ex1);
        }
      }
    }

    /// <summary>
    /// Raises OnError directly on the current thread, not through the invoker, and without setting
    /// Charset or the file fields. The handler is called outside any try block, so an exception it
    /// throws leaves the Fire method's catch and skips the engine's ReportError call.
    /// </summary>
    private void ReportEventError(SshClient.EngineException ce) {
      if (errorHandler != null) {
        ScpErrorEventArgs e = new ScpErrorEventArgs();
        e._ErrorCode = ce.GetCode();
        e._Description = ce.GetDescription();
        errorHandler(this, e);
      }
    }

    /// <summary>If set to a valid Control, all event calls are synchronized through it.</summary>
    [Description("If set to a valid Control, all event calls are synchronized through it.")]
    [DefaultValue(null)]
    [Browsable(true)]
    public System.Threading.SynchronizationContext InvokeThrough {
      // Setting null returns every event to direct calls on the engine's raising thread. The
      // change is read at each raise without a lock, so it applies from the next event on.
      get { return invoker; }
      set { invoker = value; }
    }

    private void InvokeEvent(Delegate onEventDelegate, object onEventArgs)
    {
      lock (syncObj)
      {
        bool finished = false;
        Exception error = null;
        // The lambda's parameter is named obj and shadows the engine field inside the callback.
        // The callback uses only the captured delegate and arguments.
        invoker.Post((object obj) => {
          try {
            // DynamicInvoke wraps a handler exception in TargetInvocationException. The handler's
            // own exception is thrown again on this thread after the wait, so the Fire method's
            // catch reports it as it does for a direct call.
            onEventDelegate.DynamicInvoke(new object[]{this, onEventArgs});
          }catch (Exception ex) {
            error = ex.InnerException ?? ex;
          }finally {
            finished = true;
          }
        }, null);
        // finished is written on the invoker's thread and read here without a memory barrier. The
        // loop relies on the wait call in the body to pick up the change.
        while(!finished)
        {
          SshClient.BufferPool.Wait(syncObj, 10);
        }
        if (error != null) throw error;
      }
    }

    /// <summary>Gets/sets an object for synchronizing access to the component.</summary>
    [Description("Gets or sets an object that can be used to synchronize access to this component.")]
    [Browsable(false)]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public object SyncRoot { get { return ((SshClient.IEngineBase) (obj)).GetSyncRoot(); } set {  obj.SetSyncRoot(value);}}

    /// <summary>Whether the component is connected.</summary>
    [Browsable(false)]
    [DefaultValue(false)]
    [Category("SCP")]
    [Description("This shows whether the component is connected.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public bool Connected {
      // Reading may query the engine's socket state. Setting true or false asks the engine to open
      // or close the connection, and errors come back wrapped.
      get {
        try {
          return obj.GetConnected();
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          obj.SetConnected(value);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }

    /// <summary>The file permissions for the RemoteFile .</summary>
    [Browsable(true)]
    [DefaultValue("0600")]
    [Category("SCP")]
    [Description("The file permissions for the RemoteFile .")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string FilePermissions {
      get {
        try {
          return obj.GetFilePermissions();
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          obj.SetFilePermissions(value);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }

    /// <summary>A set of properties related to firewall access.</summary>
    [Browsable(true)]
    [Category("SCP")]
    [Description("A set of properties related to firewall access.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public Firewall Firewall {
      get {
        try {
          SshClient.FirewallHandle val = obj.GetFirewall();
          // Each get builds a new wrapper around the engine handle, so two reads return different
          // objects. Changes to a returned wrapper reach the engine only as far as the handle is
          // shared.
          return (val == null ? null : new Firewall(val));
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          // Null is passed through to the engine, which clears the setting.
          obj.SetFirewall(value == null ? null : value.Unwrap());
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }
    /// <summary>
    /// The designer serializes Firewall only when the engine reports a value. There is no
    /// DefaultValue attribute for a complex object, so this method takes its place.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    private bool ShouldSerializeFirewall() {	return Firewall != null; } 


    /// <summary>The path to a local file for upload/download.</summary>
    [Browsable(true)]
    [DefaultValue("")]
    [Category("SCP")]
    [Description("The path to a local file for upload/download.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string LocalFile {
      get {
        try {
          return obj.GetLocalFile();
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          obj.SetLocalFile(value);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }

    /// <summary>The name of the local host or user-assigned IP interface through which connections are initiated or accepted.</summary>
    [Browsable(true)]
    [DefaultValue("")]
    [Category("SCP")]
    [Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string LocalHost {
      get {
        try {
          return obj.GetLocalHost();
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          obj.SetLocalHost(value);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }

    /// <summary>The TCP port in the local host where the component binds.</summary>
    [Browsable(true)]
    [DefaultValue(0)]
    [Category("SCP")]
    [Description("The TCP port in the local host where the component binds.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int LocalPort {
      get {
        try {
          return obj.GetLocalPort();
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          obj.SetLocalPort(value);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }

    /// <summary>Whether or not the component should overwrite files during transfer.</summary>
    [Browsable(true)]
    [DefaultValue(false)]
    [Category("SCP")]
    [Description("Whether or not the component should overwrite files during transfer.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public bool Overwrite {
      get {
        try {
          return obj.GetOverwrite();
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          obj.SetOverwrite(value);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }

    /// <summary>The name of the remote file for uploading, downloading, etc.</summary>
    [Browsable(true)]
    [DefaultValue("")]
    [Category("SCP")]
    [Description("The name of the remote file for uploading, downloading, etc.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string RemoteFile {
      get {
        try {
          return obj.GetRemoteFile();
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          obj.SetRemoteFile(value);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }

    /// <summary>The remote path on the server.</summary>
    [Browsable(true)]
    [DefaultValue("")]
    [Category("SCP")]
    [Description("The remote path on the server.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string RemotePath {
      get {
        try {
          return obj.GetRemotePath();
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          obj.SetRemotePath(value);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }

    /// <summary>Instructs the component to accept the server host key that matches the supplied key.</summary>
    [Browsable(true)]
    [Category("SCP")]
    [Description("Instructs the component to accept the server host key that matches the supplied key.")]
    [Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", typeof(System.Drawing.Design.UITypeEditor))]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public Certificate SSHAcceptServerHostKey {
      get {
        try {
          // Read through IAuthSettings while the setter calls the engine directly. Both must reach
          // the same engine state.
          SshClient.CertificateData val = ((SshClient.IAuthSettings) (obj)).GetSshAcceptServerHostKey();
          return (val == null ? null : new Certificate(val));
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          obj.SetSshAcceptServerHostKey(value == null ? null : value.Unwrap());
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }
    /// <summary>
    /// Serialized only when a host key is set, so an empty designer form writes nothing for it.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    private bool ShouldSerializeSSHAcceptServerHostKey() {	return SSHAcceptServerHostKey != null; } 


    /// <summary>The authentication method to be used the component when calling SSHLogon .</summary>
    [Browsable(true)]
    [DefaultValue(ScpSSHAuthModes.amPassword)]
    [Category("SCP")]
    [Description("The authentication method to be used the component when calling SSHLogon .")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public ScpSSHAuthModes SSHAuthMode {
      get {
        try {
          // The engine's integer is cast to the enum without a range check, so an unknown code
          // appears as an undefined enum value, not an exception.
          return (ScpSSHAuthModes) (obj.GetSshAuthMode());
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          obj.SetSshAuthMode((int) value);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }

    /// <summary>A certificate to be used for authenticating the SSHUser .</summary>
    [Browsable(true)]
    [Category("SCP")]
    [Description("A certificate to be used for authenticating the SSHUser .")]
    [Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", typeof(System.Drawing.Design.UITypeEditor))]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
    public Certificate SSHCert {
      get {
        try {
          SshClient.CertificateData val = obj.GetSshCert();
          return (val == null ? null : new Certificate(val));
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          obj.SetSshCert(value == null ? null : value.Unwrap());
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }
    /// <summary>
    /// Same rule for the client certificate: nothing is written while the engine holds none.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    private bool ShouldSerializeSSHCert() {	return SSHCert != null; } 


    /// <summary>A comma-separated list containing all allowable compression algorithms.</summary>
    [Browsable(true)]
    [DefaultValue("none,zlib")]
    [Category("SCP")]
    [Description("A comma-separated list containing all allowable compression algorithms.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHCompressionAlgorithms {
      get {
        try {
          return ((SshClient.IAlgorithmSettings) (obj)).GetCompressionAlgorithms();
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          ((SshClient.IAlgorithmSettings) (obj)).SetCompressionAlgorithms(value);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }

    /// <summary>A comma-separated list containing all allowable encryption algorithms.</summary>
    [Browsable(true)]
    [DefaultValue("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
    [Category("SCP")]
    [Description("A comma-separated list containing all allowable encryption algorithms.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHEncryptionAlgorithms {
      get {
        try {
          return ((SshClient.IAlgorithmSettings) (obj)).GetEncryptionAlgorithms();
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          ((SshClient.IAlgorithmSettings) (obj)).SetEncryptionAlgorithms(value);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }

    /// <summary>The address of the SSH host.</summary>
    [Browsable(true)]
    [DefaultValue("")]
    [Category("SCP")]
    [Description("The address of the SSH host.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHHost {
      get {
        try {
          // The host is read and written through IAlgorithmSettings, the same interface the
          // constructor uses to set its empty default.
          return ((SshClient.IAlgorithmSettings) (obj)).GetSshHost();
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          ((SshClient.IAlgorithmSettings) (obj)).SetSshHost(value);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }

    /// <summary>The password for SSH password-based authentication.</summary>
    [Browsable(true)]
    [DefaultValue("")]
    [Category("SCP")]
    [Description("The password for SSH password-based authentication.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHPassword {
      get {
        try {
          return obj.GetSshPassword();
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          obj.SetSshPassword(value);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }

    /// <summary>The port on the SSH server where the SSH service is running; by default, 22.</summary>
    [Browsable(true)]
    [DefaultValue(22)]
    [Category("SCP")]
    [Description("The port on the SSH server where the SSH service is running; by default, 22.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int SSHPort {
      get {
        try {
          return obj.GetSshPort();
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          obj.SetSshPort(value);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }

    /// <summary>The username for SSH authentication.</summary>
    [Browsable(true)]
    [DefaultValue("")]
    [Category("SCP")]
    [Description("The username for SSH authentication.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public string SSHUser {
      get {
        try {
          return ((SshClient.IAuthSettings) (obj)).GetSshUser();
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          ((SshClient.IAuthSettings) (obj)).SetSshUser(value);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }

    /// <summary>A timeout for the component.</summary>
    [Browsable(true)]
    [DefaultValue(60)]
    [Category("SCP")]
    [Description("A timeout for the component.")]
    [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
    public int Timeout {
      get {
        try {
          // The getter goes through ITimeoutSettings and the setter calls the engine directly.
          // Both must address one stored value.
          return ((SshClient.ITimeoutSettings) (obj)).GetTimeout();
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
      set {
        try {
          obj.SetTimeout(value);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }




    /// <summary>Sets or retrieves a configuration setting.</summary>
    public string Config(string configurationString) {
      // These four keys are answered locally without a licence check, so they work on an
      // unlicensed instance. Every other key passes RTKCheck and then goes to the engine.
      if (configurationString == "NodeID") return SshClient.NodeIdentifier.GetNodeId(); else if (configurationString == "BuildInfo") return "22.0.8669"; else if (configurationString == "MajorVersion") return "22"; else if (configurationString == "LicenseInfo") return SshClient.LicenseChecker.GetLicenseInfo(18, typeof(global::nsoftware.RaldaRix.Scp), rtk, ""); else {
        // A string that starts with UseFIPSCompliantAPI, ignoring case, and contains an '=' after
        // its first character is treated as a set request. FIPS mode is enabled through the
        // licence checker before the engine applies the setting. TrimStart with an empty array
        // strips leading white space.
        if (configurationString != null && configurationString.TrimStart(new char[]{}).StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) {
          LicenseChecker.EnableFips(rtk);
        }
        // Placed after the FIPS step, so an invalid key still throws here and the engine is never
        // reached.
        RTKCheck();
        try {
          return obj.Config(configurationString);
        }catch (SshClient.EngineException ue) {
          throw new RaldaRixScpException(ue);
        }
      }
    }

    /// <summary>Decodes an encoded packet.</summary>
    public byte[] DecodePacket(string encodedPacket) {
      // Every engine-backed method calls RTKCheck first, so an unlicensed instance fails before
      // any network or stream work. Engine exceptions are rethrown as RaldaRixScpException, so
      // callers catch only the component's own type.
      RTKCheck();
      try {
        return obj.DecodePacket(encodedPacket);
      }catch (SshClient.EngineException ue) {
        throw new RaldaRixScpException(ue);
      }
    }

    /// <summary>This method processes events quickly with no additional side-effects.</summary>
    public void DoEvents() {
      RTKCheck();
      try {
        obj.DoEvents();
      }catch (SshClient.EngineException ue) {
        throw new RaldaRixScpException(ue);
      }
    }

    /// <summary>Downloads a file from a remote server.</summary>
    public void Download() {
      RTKCheck();
      try {
        obj.Download();
      }catch (SshClient.EngineException ue) {
        throw new RaldaRixScpException(ue);
      }
    }

    /// <summary>Encodes a packet.</summary>
    public string EncodePacket(byte[] packet) {
      RTKCheck();
      try {
        return obj.EncodePacket(packet);
      }catch (SshClient.EngineException ue) {
        throw new RaldaRixScpException(ue);
      }
    }

    /// <summary>Reads a field from an SSH packet's payload.</summary>
    public string GetSSHParam(byte[] payload, string field) {
      RTKCheck();
      try {
        return obj.GetSshParam(payload, field);
      }catch (SshClient.EngineException ue) {
        throw new RaldaRixScpException(ue);
      }
    }

    /// <summary>Reads a field from an SSH packet's payload as bytes.</summary>
    public byte[] GetSSHParamBytes(byte[] payload, string field) {
      RTKCheck();
      try {
        return obj.GetSshParamBytes(payload, field);
      }catch (SshClient.EngineException ue) {
        throw new RaldaRixScpException(ue);
      }
    }

    /// <summary>Interrupts the current action.</summary>
    public void Interrupt() {
      RTKCheck();
      try {
        obj.Interrupt();
      }catch (SshClient.EngineException ue) {
        throw new RaldaRixScpException(ue);
      }
    }

    /// <summary>Resets the component.</summary>
    public void Reset() {
      RTKCheck();
      try {
        obj.Reset();
      }catch (SshClient.EngineException ue) {
        throw new RaldaRixScpException(ue);
      }
    }

    /// <summary>Sets a stream for data download.</summary>
    public void SetDownloadStream(System.IO.Stream downloadStream) {
      RTKCheck();
      try {
        // The explicit cast to StreamHandle relies on a conversion operator from System.IO.Stream
        // defined in SshClient.
        obj.SetDownloadStream((SshClient.StreamHandle) downloadStream);
      }catch (SshClient.EngineException ue) {
        throw new RaldaRixScpException(ue);
      }
    }

    /// <summary>Writes a field to an SSH packet's payload.</summary>
    public byte[] SetSSHParam(byte[] payload, string fieldType, string fieldValue) {
      RTKCheck();
      try {
        return obj.SetSshParam(payload, fieldType, fieldValue);
      }catch (SshClient.EngineException ue) {
        throw new RaldaRixScpException(ue);
      }
    }

    /// <summary>Sets a stream for data upload.</summary>
    public void SetUploadStream(System.IO.Stream uploadStream) {
      RTKCheck();
      try {
        obj.SetUploadStream((SshClient.StreamHandle) uploadStream);
      }catch (SshClient.EngineException ue) {
        throw new RaldaRixScpException(ue);
      }
    }

    /// <summary>Used for connection termination.</summary>
    public void SSHLogoff() {
      RTKCheck();
      try {
        obj.SshLogoff();
      }catch (SshClient.EngineException ue) {
        throw new RaldaRixScpException(ue);
      }
    }

    /// <summary>Used to start an SSH connection with a remote SSH server.</summary>
    public void SSHLogon(string SSHHost, int SSHPort) {
      RTKCheck();
      try {
        // The host and port are passed straight to the engine. Whether they replace the SSHHost
        // and SSHPort properties depends on the engine.
        obj.SshLogon(SSHHost, SSHPort);
      }catch (SshClient.EngineException ue) {
        throw new RaldaRixScpException(ue);
      }
    }

    /// <summary>Uploads a local file to a remote SSH server.</summary>
    public void Upload() {
      RTKCheck();
      try {
        obj.Upload();
      }catch (SshClient.EngineException ue) {
        throw new RaldaRixScpException(ue);
      }
    }

    /// <summary>This event is fired immediately after a connection completes (or fails).</summary>
    /// <remarks>
    /// <para>This event is used to indicate whether connection was successful. <i>StatusCode</i> is zero if the connection is successful. 
    /// Otherwise, <i>StatusCode</i> is set to the error code, and <i>Description</i> is set to the corresponding error message.</para>
    /// </remarks>
    public delegate void OnConnectedHandler(object sender, ScpConnectedEventArgs e);

    /// <summary>This event is fired to indicate changes in the connection state.</summary>
    /// <remarks>
    /// <para>The component provides this event to provide feedback on the status of the connection.</para>
    /// </remarks>
    public delegate void OnConnectionStatusHandler(object sender, ScpConnectionStatusEventArgs e);

    /// <summary>This event is fired when a connection is closed.</summary>
    /// <remarks>
    /// <para>This event is fired when a connection is closed. <i>StatusCode</i> and <i>Description</i> indicate the reason of the disconnection.
    ///  A <i>StatusCode</i> of zero indicates the connection was closed normally.</para> 
    /// </remarks>
    public delegate void OnDisconnectedHandler(object sender, ScpDisconnectedEventArgs e);

    /// <summary>Fired when a file completes downloading/uploading.</summary>
    public delegate void OnEndTransferHandler(object sender, ScpEndTransferEventArgs e);

    /// <summary>Information about errors during data delivery.</summary>
    public delegate void OnErrorHandler(object sender, ScpErrorEventArgs e);

    /// <summary>Fires once for each log message.</summary>
    public delegate void OnLogHandler(object sender, ScpLogEventArgs e);

    /// <summary>This event is fired when the component does custom authentication. In SSH, custom authentication is defined in the protocol, but not the mechanism.
    /// The handler may define the desired mechanism. For more details see the <i>GetSSHParam</i> and <i>SetSSHParam</i> methods.</summary>
    /// <remarks>
    /// <para>This event is fired when an authentication packet is received from the server. In the event handler, <i>Packet</i> will hold a
    /// normalized representation of the packet, as discussed in the <i>GetSSHParam</i> method.</para>
    /// <para>Once the packet has been parsed, <i>SSHAuthMode</i> may be set to amCustom, and the client may then use the <i>SetSSHParam</i>
    /// method to build a response. Once "response packet" has been built, <i>Packet</i> may be set to the result of calling EncodePacket(). The
    /// authentication process will then continue using the new packet.</para>
    /// </remarks>
    public delegate void OnSSHCustomAuthHandler(object sender, ScpSSHCustomAuthEventArgs e);

    /// <summary>Fired when the component receives a request for user input from the server.</summary>
    /// <remarks>
    /// <para>If keyboard-interactive is in use, this event is fired for each question the server wants to ask for authentication. The
    /// <i>Prompt</i> parameter will contain the question from the server, and <i>EchoResponse</i> indicates whether or not the response should be
    /// masked (for passwords and other sensitive data). In the handler, return the answer to the question by setting the <i>Response</i>
    /// parameter.</para>
    /// </remarks>
    public delegate void OnSSHKeyboardInteractiveHandler(object sender, ScpSSHKeyboardInteractiveEventArgs e);

    /// <summary>Fired after the server presents its public key to the client.</summary>
    /// <remarks>
    /// <para>The handler decides whether the connection goes on by setting the <i>Accept</i> parameter.</para>
    /// </remarks>
    public delegate void OnSSHServerAuthenticationHandler(object sender, ScpSSHServerAuthenticationEventArgs e);

    /// <summary>Shows the progress of the secure connection.</summary>
    /// <remarks>
    /// <para>This event reports on the progress of a connection attempt. It also outputs failure information in the event of a connection failure.</para>
    /// </remarks>
    public delegate void OnSSHStatusHandler(object sender, ScpSSHStatusEventArgs e);

    /// <summary>Fired when a file starts downloading/uploading.</summary>
    public delegate void OnStartTransferHandler(object sender, ScpStartTransferEventArgs e);

    /// <summary>Fired during file download/upload.</summary>
    public delegate void OnTransferHandler(object sender, ScpTransferEventArgs e);

  }
}
