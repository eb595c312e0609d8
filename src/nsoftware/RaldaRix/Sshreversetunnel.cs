/*
 * Wraps an SSH engine object as a designer-friendly component that logs on to an SSH host, asks
 * the server to forward remote TCP ports back over that connection, and exposes the resulting
 * channels, settings and events. The constructor creates the engine, passing it the component
 * itself and a shared lock object, seeds the engine's defaults and then validates the license in
 * one of three ways. Properties and methods delegate to the engine and turn any EngineException
 * into the component's own exception type. Most methods first run a one-time runtime-key check.
 * The public Fire methods build event-args objects and call user handlers either directly or
 * marshalled through InvokeThrough, copying in-out values back through single-element arrays.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Security.Permissions;

using SshClient;

namespace nsoftware.RaldaRix{
    /// <summary>
    /// The SSHReverseTunnel component creates an SSH reverse tunnel.
    /// </summary>
    /// <remarks>
    /// <para>SSHReverseTunnel should be used to set up an SSH connection. It can then accept forwarded channels back to the local host and either cancel the forwarding or drop the connection altogether.</para>
    /// </remarks>
    [LicenseProviderAttribute(typeof(SshreversetunnelExtraValues))]
    [DefaultEvent("OnSSHStatus")]
    public class Sshreversetunnel : System.ComponentModel.Component, IReverseTunnelControl, IScpConfiguration {
        /// <summary>
        /// The engine behind every property, method and event-args Charset value; created once in
        /// the constructor and disposed in MyDispose.
        /// </summary>
        private SshEngine3 obj;
        /// <summary>
        /// Lock object created before the engine and handed to it at construction; InvokeEvent also
        /// holds it while a marshalled handler runs, so the engine and event marshalling share one
        /// monitor.
        /// </summary>
        private object syncObj;

        /// <summary>
        /// Runtime license key: null means none is known yet. It is set by the constructor argument
        /// or the RuntimeLicense setter, or filled lazily by the RuntimeLicense getter, and it is
        /// passed to every LicenseChecker call.
        /// </summary>
        private string rtk = null;

        /// <summary>
        /// Becomes true only after LicenseChecker.a returns without throwing, so a key that passed
        /// once is not checked again, while a failed check is retried on the next call.
        /// </summary>
        private bool rtk_pass = false;

        /// <summary>
        /// Static key for LicenseManager.LockContext and UnlockContext; both calls must get the
        /// same object, and sharing it across instances keeps that pairing valid whichever instance
        /// locks.
        /// </summary>
        private static readonly Object licenseManagerLock = new Object();
        /// <summary>
        /// Cached context object returned by GetHttpContext when it is non-null; when it is null
        /// the lookup falls through to GetHttpContextBase.
        /// </summary>
        private static Object httpCtx = null;
        /// <summary>
        /// Any exception during the lookup becomes null, so the constructor then takes its final
        /// LicenseManager.Validate branch instead of the runtime-context branch.
        /// </summary>
        private static Object GetHttpContext()
        {
        	try
        	{
            	return httpCtx ?? GetHttpContextBase();
        	}
        	catch
        	{
        		return null;
        	}
        }

        /// <summary>
        /// Returns null, so GetHttpContext yields null whenever httpCtx is unset.
        /// </summary>
        private static Object GetHttpContextBase()
        {
            return null;
        }
        /// <summary>
        /// License returned by LicenseManager.Validate in the constructor's last branch; kept so
        /// MyDispose can release it, and left null by the other two branches.
        /// </summary>
        System.ComponentModel.License lob;

        /// <summary>
        /// The three shorter constructors all chain to the two-argument one, passing null for what
        /// they omit: a null container skips registration, and a null key selects one of the
        /// LicenseManager paths instead of the explicit-key check.
        /// </summary>
        public Sshreversetunnel() : this(null, null) { }

        public Sshreversetunnel(string rtk) : this(null, rtk) { }

        public Sshreversetunnel(System.ComponentModel.IContainer container) : this(container, null) { }

        public Sshreversetunnel(System.ComponentModel.IContainer container, string rtk) {
            // Once added, the container's own Dispose also disposes this component, which reaches
            // MyDispose through Dispose(bool).
            if (container != null) container.Add(this);

            
            // An EngineException anywhere in this block stops the remaining default setup without
            // surfacing, and construction continues with the license check below.
            try {
                syncObj = new object();
                // The engine gets a reference to this component and to syncObj, so it shares the
                // lock that InvokeEvent takes.
                obj = new SshEngine3(this, syncObj);

                ((IEngineBase)obj).r("RaldaRix");
                obj.d("8669");

                
                // These calls use the same engine members the property setters use, seeding the
                // values the DefaultValue attributes advertise: LocalPort 0, then SSHAuthMode,
                // SSHCompressionAlgorithms, SSHEncryptionAlgorithms, an empty SSHHost, an empty
                // SSHPassword, SSHPort 22, an empty SSHUser and Timeout 60. The designer skips
                // writing properties that equal their DefaultValue, so a seed that drifts from its
                // attribute would make saved forms lose that setting.
                obj.uC(0);
                obj.g(2);
                ((IAlgorithmSettings)obj).V("none,zlib");
                ((IAlgorithmSettings)obj).y("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
                ((IAlgorithmSettings)obj).r("");
                obj.y("");
                obj.d(22);
                obj.x("");
                obj.uR(60);
            }
            catch (EngineException) { }
            // With an explicit key, validation happens immediately through RTKCheck, so rtk_pass
            // is already true before the first method call.
            if (rtk != null) {
                this.rtk = rtk;
                RTKCheck();
            }
            else if (GetHttpContext() != null && System.ComponentModel.LicenseManager.CurrentContext.UsageMode == System.ComponentModel.LicenseUsageMode.Runtime)
            {
                // Locking on the LicenseManager type serializes this whole swap among instances.
                // The current LicenseContext is saved, replaced by a RuntimeLicenseContext and
                // locked so nothing else can replace it during Validate. Every exception from
                // validation is discarded, and the License it returns is not kept, so lob stays
                // null on this path.
                lock(typeof(System.ComponentModel.LicenseManager))
                {
                   System.ComponentModel.LicenseContext lc0 = System.ComponentModel.LicenseManager.CurrentContext;
                   try
                   {
                       System.ComponentModel.LicenseManager.CurrentContext = new RuntimeLicenseContext();
                       System.ComponentModel.LicenseManager.LockContext(licenseManagerLock);
                       System.ComponentModel.LicenseManager.Validate(typeof(Sshreversetunnel),this);
                   }
                   catch(Exception)
                   {
                   }
                   finally
                   {
                       // Unlock comes before the restore because LicenseManager rejects
                       // assignments to CurrentContext while the context is locked. The finally
                       // block runs both even when Validate throws.
                       System.ComponentModel.LicenseManager.UnlockContext(licenseManagerLock);
                       System.ComponentModel.LicenseManager.CurrentContext = lc0;
                   }
                }
            }
            else
            {
                // LicenseManager.Validate throws LicenseException when no valid license is
                // granted, which makes construction fail on this path; the License it returns is
                // stored for disposal.
                lob = System.ComponentModel.LicenseManager.Validate(typeof(Sshreversetunnel), this);
            }

        }

        // design-time information.
        [DefaultValue("RaldaRix 2022 - www.nsoftware.example")][ParenthesizePropertyName(true)][Description("Information about the component. Click to visit the product web page.")]
        [Editor("nsoftware.RaldaRix.AboutSshreversetunnelTypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public string About
        {
            // The getter always returns the same fixed text, whatever was assigned.
            get { return "RaldaRix 2022 [Build 8669]"; }
            // The setter discards its value, so assignments made when a designer restores the
            // property have no effect.
            set { ; }
        }
        

        /// <summary>Runtime license key (derived automatically from the development license).</summary>
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Category("SSHReverseTunnel")][DefaultValue("")][Browsable(false)]
        [Description("Runtime license key (derived automatically from the development license).")]
        public string RuntimeLicense {
            // Returns the cached key when it is non-empty. Otherwise it asks LicenseChecker.g for
            // one, caches the result in rtk and returns it, or returns an empty string when
            // nothing came back or the call threw, so callers never receive null.
            get {
                if (rtk != null && rtk.Length > 0)
                    return rtk;
                else
                    try {
                        // Passed by reference as LicenseChecker.g requires; the value it comes
                        // back with is not used here.
                        int ck = 0;
                        rtk = LicenseChecker.g(19, typeof(Sshreversetunnel), ref ck);
                    }
                    catch (Exception) { }
                    return (rtk != null) ? rtk : "";
            }
            // Null and empty values leave the key unchanged. Any other value replaces it, and "-"
            // clears it: for "-" the first test stores "-" (length 1), then the second sets rtk to
            // null, so the next getter call derives a key again.
            set {
                if (value != null && value.Length > 0) {
                    rtk = value;
                }
                if (value == "-") rtk = null;
            }
        }

        

        /// <summary>
        /// Guard called at the top of most public methods. LicenseChecker.a runs with the current
        /// key only until one call completes, after which the flag skips it.
        /// </summary>
        private void RTKCheck() {
            if (!rtk_pass) {
                LicenseChecker.a(19, typeof(Sshreversetunnel), rtk);
                rtk_pass = true;
            }
        }
        /// <summary>
        /// Releases the license object once, clearing the field so a later call does not dispose it
        /// again, then disposes the engine.
        /// </summary>
        private void MyDispose() {
            if (lob != null) {
                lob.Dispose();
                lob = null;
            }
            if (obj != null) obj.Dispose();
        }

        /// <summary>
        /// base.Dispose sits in finally so the Component's own cleanup, including removal from its
        /// container, still happens if disposing the license or engine throws.
        /// </summary>
        protected override void Dispose(bool disposing) {
            try {
                MyDispose();
            }
            finally {
                base.Dispose(disposing);
            }
        }

        

        #region Events
        
        /// <summary>This event is fired immediately after a connection completes (or fails).</summary>
        [Description("This event is fired immediately after a connection completes (or fails).")]
        public event OnConnectedHandler OnConnected;
        
        public delegate void OnConnectedHandler(object sender, SshreversetunnelConnectedEventArgs e);
        /// <summary>
        /// Does nothing when no handler is attached, so no args are built. The handler runs
        /// directly when InvokeThrough is unset or is the calling thread's current context;
        /// otherwise InvokeEvent posts it there and waits. A handler exception is wrapped as an
        /// EngineException with code -1, reported to any OnError handler and then passed to the
        /// engine; it is not rethrown to the caller.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireConnected(int statusCode, string description) {
            if (OnConnected != null) {
                SshreversetunnelConnectedEventArgs e = new SshreversetunnelConnectedEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._StatusCode = statusCode; e._Description = description;
                
                try {
                    // Comparing against SynchronizationContext.Current means a thread already
                    // running on the target context calls the handler itself, instead of posting
                    // work to a context it is occupying and then waiting for it.
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnConnected, e);
                    }
                    else OnConnected(this, e);
                } catch (Exception ex) {
                    // Code -1 and the event name in the message identify which handler failed.
                    // ReportEventError runs before the engine receives the exception.
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the Connected event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
            }
        }
        
        /// <summary>This event is fired to indicate changes in the connection state.</summary>
        [Description("This event is fired to indicate changes in the connection state.")]
        public event OnConnectionStatusHandler OnConnectionStatus;
        
        public delegate void OnConnectionStatusHandler(object sender, SshreversetunnelConnectionStatusEventArgs e);
        /// <summary>
        /// Same dispatch and error handling as FireConnected, carrying the connection event name
        /// along with the status code and description.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {
            if (OnConnectionStatus != null) {
                SshreversetunnelConnectionStatusEventArgs e = new SshreversetunnelConnectionStatusEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._ConnectionEvent = connectionEvent; e._StatusCode = statusCode; e._Description = description;
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnConnectionStatus, e);
                    }
                    else OnConnectionStatus(this, e);
                } catch (Exception ex) {
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
            }
        }
        
        /// <summary>This event is fired when a connection is closed.</summary>
        [Description("This event is fired when a connection is closed.")]
        public event OnDisconnectedHandler OnDisconnected;
        
        public delegate void OnDisconnectedHandler(object sender, SshreversetunnelDisconnectedEventArgs e);
        /// <summary>
        /// Same pattern as FireConnected, with the status code and description of the closed
        /// connection.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireDisconnected(int statusCode, string description) {
            if (OnDisconnected != null) {
                SshreversetunnelDisconnectedEventArgs e = new SshreversetunnelDisconnectedEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._StatusCode = statusCode; e._Description = description;
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnDisconnected, e);
                    }
                    else OnDisconnected(this, e);
                } catch (Exception ex) {
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the Disconnected event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
            }
        }
        
        /// <summary>Information about errors during data delivery.</summary>
        [Description("Information about errors during data delivery.")]
        public event OnErrorHandler OnError;
        
        public delegate void OnErrorHandler(object sender, SshreversetunnelErrorEventArgs e);
        /// <summary>
        /// Same dispatch as the other Fire methods. On a handler exception, though,
        /// ReportEventError is not called, because it would invoke OnError again, the very handler
        /// that just threw; the wrapped exception only goes to the engine.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireError(int errorCode, string description) {
            if (OnError != null) {
                SshreversetunnelErrorEventArgs e = new SshreversetunnelErrorEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._ErrorCode = errorCode; e._Description = description;
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnError, e);
                    }
                    else OnError(this, e);
                } catch (Exception ex) {
                    // Code -1 with an Error-specific message; the exception goes straight to the
                    // engine without an OnError report.
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
                    ((IEngineBase)obj).V(cex);
                }
            }
        }
        
        /// <summary>Fires once for each log message.</summary>
        [Description("Fires once for each log message.")]
        public event OnLogHandler OnLog;
        
        public delegate void OnLogHandler(object sender, SshreversetunnelLogEventArgs e);
        /// <summary>
        /// Same pattern as FireConnected, carrying level, message and log type into the args.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireLog(int logLevel, string message, string logType) {
            if (OnLog != null) {
                SshreversetunnelLogEventArgs e = new SshreversetunnelLogEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._LogLevel = logLevel; e._Message = message; e._LogType = logType;
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnLog, e);
                    }
                    else OnLog(this, e);
                } catch (Exception ex) {
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
            }
        }
        
        /// <summary>Fires when attempting to reconnect.</summary>
        [Description("Fires when attempting to reconnect.")]
        public event OnReconnectAttemptHandler OnReconnectAttempt;
        
        public delegate void OnReconnectAttemptHandler(object sender, SshreversetunnelReconnectAttemptEventArgs e);
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireReconnectAttempt(string host, int port, int retryCount, int retriesRemaining, int maxRetryCount, int retryInterval, int retryType, int remoteListeningPort, bool[] cancel) {
            if (OnReconnectAttempt != null) {
                SshreversetunnelReconnectAttemptEventArgs e = new SshreversetunnelReconnectAttemptEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._Host = host; e._Port = port; e._RetryCount = retryCount; e._RetriesRemaining = retriesRemaining; e._MaxRetryCount = maxRetryCount; e._RetryInterval = retryInterval; e._RetryType = retryType; e._RemoteListeningPort = remoteListeningPort; e._Cancel = cancel[0];
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnReconnectAttempt, e);
                    }
                    else OnReconnectAttempt(this, e);
                } catch (Exception ex) {
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the ReconnectAttempt event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
                // get values from out/in-out params, and cleanup
                cancel[0] = e._Cancel;
            }
        }
        
        /// <summary>Fired when a channel is closed.</summary>
        [Description("Fired when a channel is closed.")]
        public event OnSSHChannelClosedHandler OnSSHChannelClosed;
        
        public delegate void OnSSHChannelClosedHandler(object sender, SshreversetunnelSSHChannelClosedEventArgs e);
        /// <summary>
        /// Same pattern as FireConnected, carrying only the channel id.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSSHChannelClosed(string channelId) {
            if (OnSSHChannelClosed != null) {
                SshreversetunnelSSHChannelClosedEventArgs e = new SshreversetunnelSSHChannelClosedEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._ChannelId = channelId;
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnSSHChannelClosed, e);
                    }
                    else OnSSHChannelClosed(this, e);
                } catch (Exception ex) {
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelClosed event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
            }
        }
        
        /// <summary>Fired when the SSHHost sends channel data to the client.</summary>
        [Description("Fired when the SSHHost sends channel data to the client.")]
        public event OnSSHChannelDataHandler OnSSHChannelData;
        
        public delegate void OnSSHChannelDataHandler(object sender, SshreversetunnelSSHChannelDataEventArgs e);
        /// <summary>
        /// The byte array goes into the args as the same reference, with no copy made here, so a
        /// handler that changes its contents changes the caller's array.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSSHChannelData(string channelId, byte[] channelData) {
            if (OnSSHChannelData != null) {
                SshreversetunnelSSHChannelDataEventArgs e = new SshreversetunnelSSHChannelDataEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._ChannelId = channelId; e._ChannelDataB = channelData;
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnSSHChannelData, e);
                    }
                    else OnSSHChannelData(this, e);
                } catch (Exception ex) {
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelData event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
            }
        }
        
        /// <summary>Fired when the remote peer signals the end of the data stream for the channel.</summary>
        [Description("Fired when the remote peer signals the end of the data stream for the channel.")]
        public event OnSSHChannelEOFHandler OnSSHChannelEOF;
        
        public delegate void OnSSHChannelEOFHandler(object sender, SshreversetunnelSSHChannelEOFEventArgs e);
        /// <summary>
        /// Same pattern as FireConnected for the peer's end-of-data notice, carrying the channel
        /// id.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSSHChannelEOF(string channelId) {
            if (OnSSHChannelEOF != null) {
                SshreversetunnelSSHChannelEOFEventArgs e = new SshreversetunnelSSHChannelEOFEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._ChannelId = channelId;
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnSSHChannelEOF, e);
                    }
                    else OnSSHChannelEOF(this, e);
                } catch (Exception ex) {
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelEOF event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
            }
        }
        
        /// <summary>Fired when a channel is successfully opened.</summary>
        [Description("Fired when a channel is successfully opened.")]
        public event OnSSHChannelOpenedHandler OnSSHChannelOpened;
        
        public delegate void OnSSHChannelOpenedHandler(object sender, SshreversetunnelSSHChannelOpenedEventArgs e);
        /// <summary>
        /// Same pattern as FireConnected, carrying the id of the newly opened channel.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSSHChannelOpened(string channelId) {
            if (OnSSHChannelOpened != null) {
                SshreversetunnelSSHChannelOpenedEventArgs e = new SshreversetunnelSSHChannelOpenedEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._ChannelId = channelId;
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnSSHChannelOpened, e);
                    }
                    else OnSSHChannelOpened(this, e);
                } catch (Exception ex) {
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelOpened event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
            }
        }
        
        /// <summary>Fired when the peer attempts to open a new channel.</summary>
        [Description("Fired when the peer attempts to open a new channel.")]
        public event OnSSHChannelOpenRequestHandler OnSSHChannelOpenRequest;
        
        public delegate void OnSSHChannelOpenRequestHandler(object sender, SshreversetunnelSSHChannelOpenRequestEventArgs e);
        /// <summary>
        /// Accept is in-out: accept[0] seeds e._Accept and is overwritten with the handler's choice
        /// afterwards, even if the handler threw. Without handlers the array is left as the caller
        /// passed it.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSSHChannelOpenRequest(string channelId, string service, string connectedAddress, int connectedPort, string originAddress, int originPort, bool[] accept) {
            if (OnSSHChannelOpenRequest != null) {
                SshreversetunnelSSHChannelOpenRequestEventArgs e = new SshreversetunnelSSHChannelOpenRequestEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._ChannelId = channelId; e._Service = service; e._ConnectedAddress = connectedAddress; e._ConnectedPort = connectedPort; e._OriginAddress = originAddress; e._OriginPort = originPort; e._Accept = accept[0];
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnSSHChannelOpenRequest, e);
                    }
                    else OnSSHChannelOpenRequest(this, e);
                } catch (Exception ex) {
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelOpenRequest event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
                // get values from out/in-out params, and cleanup
                accept[0] = e._Accept;
            }
        }

        // The engine raises the decoded form above; an open request with undecoded parameters
        // carries no addresses.
        void ConnectionEventSink.FireSSHChannelOpenRequest(string channelId, string service, byte[] parameters, bool[] accept) {
            // Forwards to the public overload with empty addresses and zero ports; the raw
            // parameter bytes are not read. The same accept array is passed on, so the handler's
            // decision still reaches the caller.
            FireSSHChannelOpenRequest(channelId, service, "", 0, "", 0, accept);
        }
        
        /// <summary>Fired when the component is ready to send data.</summary>
        [Description("Fired when the component is ready to send data.")]
        public event OnSSHChannelReadyToSendHandler OnSSHChannelReadyToSend;
        
        public delegate void OnSSHChannelReadyToSendHandler(object sender, SshreversetunnelSSHChannelReadyToSendEventArgs e);
        /// <summary>
        /// Same pattern as FireConnected, carrying the channel id that can now take more data.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSSHChannelReadyToSend(string channelId) {
            if (OnSSHChannelReadyToSend != null) {
                SshreversetunnelSSHChannelReadyToSendEventArgs e = new SshreversetunnelSSHChannelReadyToSendEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._ChannelId = channelId;
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnSSHChannelReadyToSend, e);
                    }
                    else OnSSHChannelReadyToSend(this, e);
                } catch (Exception ex) {
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelReadyToSend event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
            }
        }
        
        /// <summary>Fired when the SSHHost sends a channel request to the client.</summary>
        [Description("Fired when the SSHHost sends a channel request to the client.")]
        public event OnSSHChannelRequestHandler OnSSHChannelRequest;
        
        public delegate void OnSSHChannelRequestHandler(object sender, SshreversetunnelSSHChannelRequestEventArgs e);
        /// <summary>
        /// Success is in-out like the accept flags: success[0] seeds the args and receives
        /// e._Success after the handler, also after a handler exception. The packet array goes to
        /// the args as the same reference.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSSHChannelRequest(string channelId, string requestType, byte[] packet, bool[] success) {
            if (OnSSHChannelRequest != null) {
                SshreversetunnelSSHChannelRequestEventArgs e = new SshreversetunnelSSHChannelRequestEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._ChannelId = channelId; e._RequestType = requestType; e._PacketB = packet; e._Success = success[0];
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnSSHChannelRequest, e);
                    }
                    else OnSSHChannelRequest(this, e);
                } catch (Exception ex) {
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelRequest event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
                // get values from out/in-out params, and cleanup
                success[0] = e._Success;
            }
        }
        
        /// <summary>
        /// Fired if the SSHChannelRequest was successful, any further processing for the channel request should be done here.
        /// </summary>
        [Description("Fired if the SSHChannelRequest was successful, any further processing for the channel request should be done here.")]
        public event OnSSHChannelRequestedHandler OnSSHChannelRequested;
        
        public delegate void OnSSHChannelRequestedHandler(object sender, SshreversetunnelSSHChannelRequestedEventArgs e);
        /// <summary>
        /// Same pattern as FireConnected, carrying channel id, request type and packet bytes, and
        /// without any in-out value.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSSHChannelRequested(string channelId, string requestType, byte[] packet) {
            if (OnSSHChannelRequested != null) {
                SshreversetunnelSSHChannelRequestedEventArgs e = new SshreversetunnelSSHChannelRequestedEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._ChannelId = channelId; e._RequestType = requestType; e._PacketB = packet;
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnSSHChannelRequested, e);
                    }
                    else OnSSHChannelRequested(this, e);
                } catch (Exception ex) {
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelRequested event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
            }
        }
        
        /// <summary>Fired when the component is doing custom authentication.</summary>
        [Description("Fired when the component is doing custom authentication.")]
        public event OnSSHCustomAuthHandler OnSSHCustomAuth;
        
        public delegate void OnSSHCustomAuthHandler(object sender, SshreversetunnelSSHCustomAuthEventArgs e);
        /// <summary>
        /// The packet string is in-out through packet[0]: the handler reads it from the args and
        /// may replace it, and whatever e._Packet holds afterwards is written back for the caller.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSSHCustomAuth(string[] packet) {
            if (OnSSHCustomAuth != null) {
                SshreversetunnelSSHCustomAuthEventArgs e = new SshreversetunnelSSHCustomAuthEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._Packet = packet[0];
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnSSHCustomAuth, e);
                    }
                    else OnSSHCustomAuth(this, e);
                } catch (Exception ex) {
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
                // get values from out/in-out params, and cleanup
                packet[0] = e._Packet;
            }
        }
        
        /// <summary>Fired when the component receives a request for user input from the server.</summary>
        [Description("Fired when the component receives a request for user input from the server.")]
        public event OnSSHKeyboardInteractiveHandler OnSSHKeyboardInteractive;
        
        public delegate void OnSSHKeyboardInteractiveHandler(object sender, SshreversetunnelSSHKeyboardInteractiveEventArgs e);
        /// <summary>
        /// Only response is in-out, through response[0], and it is written back after the handler.
        /// Name, instructions, prompt and echoResponse flow in one direction only.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) {
            if (OnSSHKeyboardInteractive != null) {
                SshreversetunnelSSHKeyboardInteractiveEventArgs e = new SshreversetunnelSSHKeyboardInteractiveEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._Name = name; e._Instructions = instructions; e._Prompt = prompt; e._Response = response[0]; e._EchoResponse = echoResponse;
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnSSHKeyboardInteractive, e);
                    }
                    else OnSSHKeyboardInteractive(this, e);
                } catch (Exception ex) {
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
                // get values from out/in-out params, and cleanup
                response[0] = e._Response;
            }
        }
        
        /// <summary>Fired after the server presents its public key to the client.</summary>
        [Description("Fired after the server presents its public key to the client.")]
        public event OnSSHServerAuthenticationHandler OnSSHServerAuthentication;
        
        public delegate void OnSSHServerAuthenticationHandler(object sender, SshreversetunnelSSHServerAuthenticationEventArgs e);
        /// <summary>
        /// Accept is in-out through accept[0], as in FireSSHChannelOpenRequest. The host key bytes
        /// are passed by reference together with fingerprint, algorithm, certificate subject,
        /// issuer and status.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) {
            if (OnSSHServerAuthentication != null) {
                SshreversetunnelSSHServerAuthenticationEventArgs e = new SshreversetunnelSSHServerAuthenticationEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._HostKeyB = hostKey; e._Fingerprint = fingerprint; e._KeyAlgorithm = keyAlgorithm; e._CertSubject = certSubject; e._CertIssuer = certIssuer; e._Status = status; e._Accept = accept[0];
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnSSHServerAuthentication, e);
                    }
                    else OnSSHServerAuthentication(this, e);
                } catch (Exception ex) {
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
                // get values from out/in-out params, and cleanup
                accept[0] = e._Accept;
            }
        }
        
        /// <summary>Shows the progress of the secure connection.</summary>
        [Description("Shows the progress of the secure connection.")]
        public event OnSSHStatusHandler OnSSHStatus;
        
        public delegate void OnSSHStatusHandler(object sender, SshreversetunnelSSHStatusEventArgs e);
        /// <summary>
        /// Same pattern as FireConnected, carrying a single progress message.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        public void FireSSHStatus(string message) {
            if (OnSSHStatus != null) {
                SshreversetunnelSSHStatusEventArgs e = new SshreversetunnelSSHStatusEventArgs();
                e.Charset = ((IEngineBase)obj).H();
                e._Message = message;
                
                try {
                    if (invoker != null && invoker != SynchronizationContext.Current)
                    {
                        InvokeEvent(OnSSHStatus, e);
                    }
                    else OnSSHStatus(this, e);
                } catch (Exception ex) {
                    EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + ex.Message);
                    ReportEventError(cex);
                    ((IEngineBase)obj).V(cex);
                }
            }
        }
        

        /// <summary>
        /// Runs OnError synchronously on the calling thread even when InvokeThrough is set, and
        /// unlike the Fire methods it leaves Charset unset on the args it builds.
        /// </summary>
        private void ReportEventError(EngineException ce) {
            if (OnError != null) {
                SshreversetunnelErrorEventArgs errorArgs = new SshreversetunnelErrorEventArgs();
                errorArgs._ErrorCode = ce.i(); errorArgs._Description = ce.c();
                OnError(this, errorArgs);
            }
        }
        #endregion // Events

        
        /// <summary>If set to a valid Control, all event calls are synchronized through it.</summary>
        [Description("If set to a valid Control, all event calls are synchronized through it.")]
        [DefaultValue(null)]
        [Browsable(true)]
        public SynchronizationContext InvokeThrough 
        {
          // Null (the default) means every handler runs on whatever thread raises the event.
          get{ 
            return invoker; 
          }
          set{ 
            invoker = value; 
          }
        } private SynchronizationContext invoker;
        
        /// <summary>
        /// Marshals one handler call onto InvokeThrough and blocks until it finishes. Holding
        /// syncObj for the whole post-and-wait means marshalled events from this instance run one
        /// at a time.
        /// </summary>
        private void InvokeEvent(Delegate onEventDelegate, object onEventArgs)
        {
            lock (syncObj)
            {
                bool finished = false;
                Exception error = null;
                // Post returns without waiting, so completion and any error are reported back
                // through the captured locals finished and error.
                invoker.Post(delegate(object obj)
                {
                    try
                    {
                        // The arguments (this, args) match the (sender, e) shape of every handler
                        // delegate declared above.
                        onEventDelegate.DynamicInvoke(this, onEventArgs);
                    }
                    catch (Exception ex)
                    {
                        // Thrown again on the waiting thread, so the Fire method's catch sees it.
                        error = ex.InnerException ?? ex;
                    }
                    finally
                    {
                        // Set in finally so a throwing handler still releases the waiting thread.
                        finished = true;
                    }
                }, null);
        
                // Repeats until the posted delegate's finally block has set finished; each pass
                // calls BufferPool.i with syncObj and 10.
                while(!finished)
                {
                    BufferPool.i(syncObj, 10);
                }
                // Rethrows the handler's exception on this thread so the calling Fire method's
                // catch wraps and reports it as if the handler had run here.
                if (error != null) throw error;
            }
        }

        #region PropertyAccess
        
        /// <summary>Gets or sets an object that can be used to synchronize access to this component.</summary>
        [Browsable(false)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Description("Gets or sets an object that can be used to synchronize access to this component.")]
        public object SyncRoot {
            // The getter and setter reach the engine through different members, and the value is
            // not stored in this component.
            get { return ((IEngineBase)obj).i(); }
            set { obj.Xs(value); }
        }

        /// <summary>A collection of currently open channels.</summary>
        [Category("SSHReverseTunnel")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [Description("A collection of currently open channels.")]
        public SSHRTChannelMap Channels {
            get {
                // Each read wraps a new SSHRTChannelMap around whatever the engine returns at that
                // moment, so keeping the map object does not keep a fixed view.
                try { return new SSHRTChannelMap(obj.cG()); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
        }

        /// <summary>This shows whether the component is connected.</summary>
        [Category("SSHReverseTunnel")]
        [Browsable(false)]
        [DefaultValue(false)][DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [Description("This shows whether the component is connected.")]
        public bool Connected {
            // Both accessors go straight to the engine. Translating EngineException into the
            // component's exception type here is repeated by every property that follows.
            get {
                try { return obj.uY(); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
            set {
                try { obj.uf(value); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
        }

        /// <summary>
        /// A set of properties related to firewall access.
        /// </summary>
        [Category("SSHReverseTunnel")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Description("A set of properties related to firewall access.")]
        public Firewall Firewall {
            get {
                try {
                    // A null engine handle maps to a null Firewall, and otherwise the handle is
                    // wrapped in a new Firewall on each read.
                    FirewallHandle val = obj.uX();
                    return (val == null) ? null : new Firewall(val);
                }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
            set {
                // Null passes through as null; otherwise the wrapper's Unwrap result goes to the
                // engine.
                try { obj.uw((value == null) ? null : value.Unwrap()); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
        }

        /// <summary>
        /// The designer writes Firewall into generated code only when this returns true; it reads
        /// through the property getter, so it reaches the engine.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        bool ShouldSerializeFirewall() { return this.Firewall != null; }

        /// <summary>The name of the local host or user-assigned IP interface through which connections are initiated or accepted.</summary>
        [Category("SSHReverseTunnel")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
        [DefaultValue("")]
        [Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
        public string LocalHost {
            get {
                try { return obj.uu(); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
            set {
                try { obj.uN(value); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
        }

        /// <summary>The TCP port in the local host where the component binds.</summary>
        [Category("SSHReverseTunnel")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue(0)]
        [Description("The TCP port in the local host where the component binds.")]
        public int LocalPort {
            get {
                // The setter uses the same engine member the constructor calls with 0, the
                // advertised default.
                try { return obj.uh(); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
            set {
                try { obj.uC(value); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
        }

        /// <summary>Instructs the component to accept the server host key that matches the supplied key.</summary>
        [Category("SSHReverseTunnel")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [Description("Instructs the component to accept the server host key that matches the supplied key.")]
        public Certificate SSHAcceptServerHostKey {
            get {
                try {
                    // Null engine data yields null; otherwise a new Certificate wraps it on each
                    // read.
                    CertificateData val = obj.H();
                    return (val == null) ? null : new Certificate(val);
                }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
            set {
                // Null clears the value on the engine; otherwise the certificate's unwrapped data
                // is passed.
                try { obj.d((value == null) ? null : value.Unwrap()); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
        }

        /// <summary>
        /// The designer persists this property only while it reads back as non-null.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        bool ShouldSerializeSSHAcceptServerHostKey() { return SSHAcceptServerHostKey != null; }

        /// <summary>The authentication method to be used the component when calling SSHLogon.</summary>
        [Category("SSHReverseTunnel")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue(SshreversetunnelSSHAuthModes.amPassword)]
        [Description("The authentication method to be used the component when calling SSHLogon .")]
        public SshreversetunnelSSHAuthModes SSHAuthMode {
            get {
                // The engine's integer is cast to the enum without a range check, so a value with
                // no named member comes through as a bare number.
                try { return (SshreversetunnelSSHAuthModes) obj.d(); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
            set {
                // The enum goes to the engine as its integer value, through the same member the
                // constructor called with 2.
                try { obj.g((int) value); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
        }

        /// <summary>A certificate to be used for authenticating the SSHUser.</summary>
        [Category("SSHReverseTunnel")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
        [Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        [Description("A certificate to be used for authenticating the SSHUser .")]
        public Certificate SSHCert {
            get {
                try {
                    // Same null mapping as SSHAcceptServerHostKey, but through the engine's
                    // certificate members for client authentication.
                    CertificateData val = obj.cI();
                    return (val == null) ? null : new Certificate(val);
                }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
            set {
                // Null passes through as null; otherwise the unwrapped certificate data is handed
                // to the engine.
                try { obj.pW((value == null) ? null : value.Unwrap()); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
        }

        /// <summary>
        /// The designer persists SSHCert only while it reads back as non-null.
        /// </summary>
        [EditorBrowsable(EditorBrowsableState.Never)]
        bool ShouldSerializeSSHCert() { return SSHCert != null; }

        /// <summary>A comma-separated list containing all allowable compression algorithms.</summary>
        [Category("SSHReverseTunnel")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue("none,zlib")]
        [Description("A comma-separated list containing all allowable compression algorithms.")]
        public string SSHCompressionAlgorithms {
            get {
                // Read and written through the engine's IAlgorithmSettings view; the constructor
                // seeds it with "none,zlib" through the same setter.
                try { return ((IAlgorithmSettings)(obj)).o(); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
            set {
                try { ((IAlgorithmSettings)(obj)).V(value); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
        }

        /// <summary>A comma-separated list containing all allowable encryption algorithms.</summary>
        [Category("SSHReverseTunnel")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
        [Description("A comma-separated list containing all allowable encryption algorithms.")]
        public string SSHEncryptionAlgorithms {
            get {
                // The constructor seeds this list through the same IAlgorithmSettings setter, with
                // the string shown in the DefaultValue attribute.
                try { return ((IAlgorithmSettings)(obj)).d(); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
            set {
                try { ((IAlgorithmSettings)(obj)).y(value); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
        }

        /// <summary>The address of the SSH host.</summary>
        [Category("SSHReverseTunnel")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue("")]
        [Description("The address of the SSH host.")]
        public string SSHHost {
            get {
                // The constructor seeds an empty host through the same setter. SSHLogon takes its
                // host as an argument and does not read this property.
                try { return ((IAlgorithmSettings)(obj)).H(); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
            set {
                try { ((IAlgorithmSettings)(obj)).r(value); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
        }

        /// <summary>The password for SSH password-based authentication.</summary>
        [Category("SSHReverseTunnel")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue("")]
        [Description("The password for SSH password-based authentication.")]
        public string SSHPassword {
            get {
                // The constructor seeds an empty string through the same engine setter.
                try { return obj.b(); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
            set {
                try { obj.y(value); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
        }

        /// <summary>The port on the SSH server where the SSH service is running; by default, 22.</summary>
        [Category("SSHReverseTunnel")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue(22)]
        [Description("The port on the SSH server where the SSH service is running; by default, 22.")]
        public int SSHPort {
            get {
                // The setter uses the engine member that the constructor calls with 22.
                try { return obj.P(); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
            set {
                try { obj.d(value); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
        }

        /// <summary>The username for SSH authentication.</summary>
        [Category("SSHReverseTunnel")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue("")]
        [Description("The username for SSH authentication.")]
        public string SSHUser {
            get {
                // The constructor seeds an empty string through the same engine setter.
                try { return obj.a(); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
            set {
                try { obj.x(value); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
        }

        /// <summary>A timeout for the component.</summary>
        [Category("SSHReverseTunnel")]
        [Browsable(true)]
        [DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
        [DefaultValue(60)]
        [Description("A timeout for the component.")]
        public int Timeout {
            get {
                // The getter reads through the ITimeoutSettings view while the setter uses uR, the
                // member the constructor calls with 60.
                try { return ((ITimeoutSettings)(obj)).L(); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
            set {
                try { obj.uR(value); }
                catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
            }
        }

        #endregion
    
    
        #region Methods
        
        /// <summary>Cancel TCP/IP port forwarding that was enabled by RemoteListeningPorts.</summary>
        public void CancelForwarding(string address, int port){
            // Like every method in this region except the early Config answers, it runs the
            // license guard before touching the engine, so a failed key check stops the call
            // before any network work.
            RTKCheck();
            try { obj.b(address, port); }
            catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
        }

        /// <summary>Closes an open channel from either end. All channel resources are released.</summary>
        public void CloseChannel(string channelId){
            // Passes the channel id straight to the engine after the license guard.
            RTKCheck();
            try { obj.px(channelId); }
            catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
        }

        /// <summary>Sets or retrieves a configuration setting.</summary>
        public string Config(string configurationString){
            // These four keys are answered without the license guard or the engine; any other
            // string, including null, continues below.
            if(configurationString == "NodeID") return NodeIdentifier.V();

            else if(configurationString == "BuildInfo") return "22.0.8669";
            else if(configurationString == "MajorVersion") return "22";
            else if(configurationString == "LicenseInfo") return LicenseChecker.L(19, typeof(Sshreversetunnel), rtk, "");

            // Only a setting of UseFIPSCompliantAPI is matched: leading whitespace is trimmed, the
            // prefix is compared case-insensitively, and an '=' must appear after position 0. For
            // example " usefipscompliantapi=true" calls LicenseChecker.J with the key, while a
            // plain "UseFIPSCompliantAPI" query does not.
            if((configurationString != null) && configurationString.TrimStart(null).StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && (configurationString.IndexOf('=') > 0)) LicenseChecker.J(rtk);
            // The license guard runs before the engine parses or applies the configuration string.
            RTKCheck();
            try {
                // The engine both applies settings and answers queries through this one call and
                // returns its string result.
                return obj.XO(configurationString);
            }
            catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
        }

        /// <summary>Decodes the supplied packet from Base64.</summary>
        public byte[] DecodePacket(string encodedPacket){
            // Guard first, then the engine decodes the string; decode errors come back as the
            // component's exception type.
            RTKCheck();
            try { return obj.pH(encodedPacket); }
            catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
        }

        /// <summary>Enables the underlying stack to process internal TCP/IP events.</summary>
        public void DoEvents(){
            // Runs the license guard, then lets the engine handle its pending TCP/IP events.
            RTKCheck();
            try { obj.Xv(); }
            catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
        }

        /// <summary>Encodes the supplied packet into Base64 encoding.</summary>
        public string EncodePacket(byte[] packet){
            // The inverse of DecodePacket, and guarded the same way.
            RTKCheck();
            try { return obj.pg(packet); }
            catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
        }

        /// <summary>Initiate a key exchange procedure.</summary>
        public void ExchangeKeys(){
            // Runs the license guard, then asks the engine to start a key exchange.
            RTKCheck();
            try { obj.uE(); }
            catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
        }

        /// <summary>Retrieves the value of a field from an SSH packet.</summary>
        public string GetSSHParam(byte[] payload, string field){
            // Returns the named field as text; GetSSHParamBytes below reads the same kind of field
            // but returns raw bytes.
            RTKCheck();
            try { return obj.c(payload, field); }
            catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
        }

        /// <summary>Retrieves the value of a field from an SSH packet.</summary>
        public byte[] GetSSHParamBytes(byte[] payload, string field){
            // Byte-array counterpart of GetSSHParam, with the same guard and exception
            // translation.
            RTKCheck();
            try { return obj.a(payload, field); }
            catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
        }

        /// <summary>
        /// Request that incoming TCP/IP connections be forwarded over the open SSH connection.
        /// </summary>
        public void RequestForwarding(string address, int port, string forwardingHost, int forwardingPort){
            // All four arguments go to the engine unchanged after the guard; CancelForwarding
            // takes the same address and port pair.
            RTKCheck();
            try { obj.U(address, port, forwardingHost, forwardingPort); }
            catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
        }

        /// <summary>
        /// Resets the component.
        /// 
        /// <para>This method will clear the contents of all properties.
        /// In some cases, the method will also terminate any existing network
        /// connections, interrupt any pending blocking methods, and reset the
        /// internal state of the component.  Consult the class description for
        /// additional reset details.</para>
        /// </summary>
        public void Reset(){
            // Only the guard runs here; everything the summary lists is up to the engine.
            RTKCheck();
            try { obj.Xz(); }
            catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
        }

        /// <summary>
        /// Sends a stream of bytes through the specified channel.
        /// 
        /// <para>This method is used to send data through the indicated channel. The length of the data array contains the number of bytes to send.
        /// If the message becomes too large to be sent on a window or packet basis, it will be fragmented automatically.</para>
        /// </summary>
        public void SendChannelData(string channelId, byte[] data){
            // The engine is reached through its IAlgorithmSettings view for sending, with the
            // channel id and byte array passed unchanged.
            RTKCheck();
            try { ((IAlgorithmSettings)(obj)).J(channelId, data); }
            catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
        }

        /// <summary>Sets the value of a field in an SSH packet</summary>
        public byte[] SetSSHParam(byte[] payload, string fieldType, string fieldValue){
            // Returns the payload the engine builds with the field set; the caller should use the
            // returned array.
            RTKCheck();
            try { return obj.q(payload, fieldType, fieldValue); }
            catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
        }

        /// <summary>Disconnects from the SSH host.</summary>
        public void SSHLogoff(){
            // Runs the license guard, then asks the engine to disconnect from the SSH host.
            RTKCheck();
            try { obj.pD(); }
            catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
        }

        /// <summary>
        /// Connects to an SSH host.
        /// 
        /// <para>This method connects the component to an SSH host at the IP address and port specified.</para>
        /// </summary>
        public void SSHLogon(string SSHHost, int SSHPort){
            // Inside this method SSHHost and SSHPort are the parameters, which hide the properties
            // of the same name, so the arguments go to the engine rather than the stored property
            // values.
            RTKCheck();
            try { obj.n(SSHHost, SSHPort); }
            catch(EngineException e){ throw new RaldaRixSshreversetunnelException(e); }
        }

        #endregion
    
    }
}
