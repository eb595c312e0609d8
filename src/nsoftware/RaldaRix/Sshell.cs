using System;
using System.ComponentModel;
using System.Threading;

using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	///   The Sshell component provides simple, direct access to the functionality of an SSH server.
	/// </summary>
	/// <remarks>
	///   <p>The Sshell component provides an easy interface for sending commands to an SSH server and receiving output from that server.</p>
	///   <ul>
	///   <li> <p>To connect, set <see cref="RaldaRix.Sshell.SSHHost">SSHHost</see>, <see cref="RaldaRix.Sshell.SSHUser">SSHUser</see> and
	///   <see cref="RaldaRix.Sshell.SSHPassword">SSHPassword</see>.</p></li>
	///   <li> <p>To send a command, call <see cref="RaldaRix.Sshell.SendCommand">SendCommand</see>.
	///   If you need to interact with a shell or console, you can send data to standard input by setting
	///   the <see cref="RaldaRix.Sshell.Stdin">Stdin</see> property.</p></li>
	///   <li> <p>When data (complete lines) come in through stdout or stderr the appropriate event will fire which will expose the incoming data.</p></li>
	///   </ul>
	/// </remarks>
	[DefaultEvent("OnStdout")]
	[global::System.ComponentModel.LicenseProvider(typeof(nsoftware.RaldaRix.SshellExtraValues))]
	public class Sshell : global::System.ComponentModel.Component, ISshellComponent , IScpConfiguration {
	
		SshEngine2 obj;
		private object syncObj;
	
		private string rtk;
		private License lob;

		public Sshell() : this((IContainer)null, (string)null) {
		}
	
		public Sshell(string rtk) : this((IContainer)null, rtk) {
		}
		public Sshell(IContainer container) : this(container, (string)null) {
		}
		private bool rtk_pass = false;
		/// <summary>
		/// All public constructors end here. Adding to the container first lets the container
		/// dispose this component even if the later setup fails.
		/// </summary>
		public Sshell(IContainer container, string rtk) {
			if(container != null) container.Add(this);
			// These defaults match the DefaultValue attributes on the properties: local port 0,
			// auth mode 2, the compression and cipher lists, an empty host, password and user,
			// port 22 and timeout 0. If a default changes here, change the matching attribute too,
			// or designer serialization will drift.
			try {
				syncObj = new object();
				obj = new SshEngine2(this, syncObj);
				((IEngineBase)obj).r("RaldaRix");
				((IEngineBase)obj).d("8669");
				obj.uC(0);
				obj.g(2);
				((IAlgorithmSettings)obj).V("none,zlib");
				((IAlgorithmSettings)obj).y("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
				((IAlgorithmSettings)obj).r("");
				obj.y("");
				obj.d(22);
				((IAuthSettings)obj).x("");
				obj.uR(0);
			}
			catch(EngineException) {
			}
			// An explicit runtime key takes precedence over the license manager. It is validated
			// at once so a bad key fails in the constructor rather than on first use.
			if((object)rtk != null) {
				this.rtk = rtk;
				RTKCheck();
			}
			else if (GetHttpContext() != null && LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime) {
				// Swapping the process-wide LicenseManager context is not thread-safe by itself.
				// Locking on the LicenseManager type plus LockContext keeps other threads from
				// seeing or replacing the temporary RuntimeLicenseContext.
				lock (typeof (LicenseManager)) {
					var ctx = LicenseManager.CurrentContext;
					try {
						// Validation runs against a fresh runtime context. Failures are swallowed,
						// so construction in this branch never throws for licensing.
						LicenseManager.CurrentContext = new RuntimeLicenseContext();
						LicenseManager.LockContext(licenseManagerLock);
						LicenseManager.Validate(typeof(Sshell), this);
					}
					catch (global::System.Exception) {
					}
					finally {
						// The unlock and restore run in finally so the shared context is returned
						// even when Validate throws.
						LicenseManager.UnlockContext(licenseManagerLock);
						LicenseManager.CurrentContext = ctx;
					}
				}
			}
			else
				lob = LicenseManager.Validate(typeof(Sshell), this);
		}
		static readonly object licenseManagerLock = new object();
		private static object httpCtx = null;
		/// <summary>
		/// Any failure while probing the context is treated as "no context" so construction can
		/// continue.
		/// </summary>
		static object GetHttpContext() {
			try { return httpCtx ?? GetHttpContextBase(); }
			catch { return null; }
		}
		static object GetHttpContextBase() { return null; }
		[global::System.ComponentModel.Editor("nsoftware.RaldaRix.AboutSshellTypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[global::System.ComponentModel.DefaultValue("RaldaRix 2022 - www.vendor.example")]
		[global::System.ComponentModel.ParenthesizePropertyName(true)]
		[global::System.ComponentModel.Description("Information about the component. Click to visit the product web page.")]
		public string About { get { return "RaldaRix 2022 [Build 8669]"; } set { } }
		[global::System.ComponentModel.Description("Runtime license key (derived automatically from the development license).")]
		[global::System.ComponentModel.Category("SShell")]
		[global::System.ComponentModel.DefaultValue("")]
		[global::System.ComponentModel.Browsable(false)]
		[global::System.ComponentModel.DesignerSerializationVisibility(global::System.ComponentModel.DesignerSerializationVisibility.Content)]
		public string RuntimeLicense { get { if ((object)rtk != null && rtk.Length > 0) return rtk; try { int fc = 0; rtk = LicenseChecker.g(63, typeof(Sshell), ref fc); } catch (global::System.Exception) {} return rtk ?? ""; } set { if((object)value != null && value.Length > 0) { rtk = value; } if(value == "-") rtk = null; } }
		/// <summary>
		/// The check runs at most once per instance. After the first success, every public method
		/// skips it. If the check throws, rtk_pass stays false and the next call tries again.
		/// </summary>
		private void RTKCheck() {
			if (!rtk_pass) {
				LicenseChecker.a(63, typeof(Sshell), rtk);
				rtk_pass = true;
			}
		}
	
	
	
		/// <summary>
		/// The license object is released and nulled so a second Dispose does not dispose it twice.
		/// </summary>
		private void MyDispose() {
			if (lob != null) {
				lob.Dispose();
				lob = null;
			}
			if (obj != null) obj.Dispose();
		}

		/// <summary>
		/// base.Dispose runs in finally so container removal and the Disposed event still happen if
		/// engine disposal throws.
		/// </summary>
		protected override void Dispose(bool disposing) {
			try {
				MyDispose();
			}
			finally {
				base.Dispose(disposing);
			}
		}
	
		public delegate void OnConnectedHandler(object sender, SshellConnectedEventArgs e);
	
		/// <summary>
		///   This event is fired immediately after a connection completes (or fails).
		/// </summary>
		/// <remarks>
		///   If the connection is successful, the <b>StatusCode</b> parameter will contain a value of 0. If the connection fails this event will fire with a non-zero
		///   <b>StatusCode</b> and the <b>Description</b> will contain an explanation of why the connection failed.
		/// </remarks>
		[Description("This event is fired immediately after a connection completes (or fails).")]
		public event OnConnectedHandler OnConnected;
	
		/// <summary>
		///   This event fires to notify of any status change to the connection between the component and the remote host.
		/// </summary>
		/// <remarks>
		///   This event is generally for informational purposes only.
		///   The <b>ConnectionEvent</b> will hold a message indicating the connection status.
		/// </remarks>
		[Description("This event is fired to indicate changes in the connection state.")]
		public event OnConnectionStatusHandler OnConnectionStatus;
	
		public delegate void OnConnectionStatusHandler(object sender, SshellConnectionStatusEventArgs e);
	
		/// <summary>
		///   This event is fired when a connection is closed.
		/// </summary>
		/// <remarks>
		///   The <b>StatusCode</b> parameter is displayed numerically and explanatorily in the <b>Description</b> parameter; these values are
		///   generally for informational purposes only.
		/// </remarks>
		[Description("This event is fired when a connection is closed.")]
		public event OnDisconnectedHandler OnDisconnected;
	
		public delegate void OnDisconnectedHandler(object sender, SshellDisconnectedEventArgs e);
	
		/// <summary>
		///   Information about errors during data delivery.
		/// </summary>
		/// <remarks>
		///   The Error event is fired in case of exceptions in the
		///   component's background thread. The <b>ErrorCode</b> and <b>Description</b> parameters
		///   contain the code and description of the error, respectively.
		/// </remarks>
		[Description("Information about errors during data delivery.")]
		public event OnErrorHandler OnError;
	
		public delegate void OnErrorHandler(object sender, SshellErrorEventArgs e);
	
		/// <summary>
		///   Fires once for each log message.
		/// </summary>
		[Description("Fires once for each log message.")]
		public event OnLogHandler OnLog;
	
		public delegate void OnLogHandler(object sender, SshellLogEventArgs e);
	
		/// <summary>
		///   Fired when the component is doing custom authentication.
		/// </summary>
		/// <remarks>
		///   The <b>Packet</b> parameter holds the raw packet; the value it holds when the event returns is passed back to the component.
		/// </remarks>
		[Description("Fired when the component is doing custom authentication.")]
		public event OnSSHCustomAuthHandler OnSSHCustomAuth;
	
		public delegate void OnSSHCustomAuthHandler(object sender, SshellSSHCustomAuthEventArgs e);
	
		/// <summary>
		///   Fired when the component receives a request for user input from the server.
		/// </summary>
		/// <remarks>
		///   The Name parameter provides the application with a title for the prompt being displayed to the user, and the Instructions parameter gives
		///   further instructions on how the prompt is to be presented to the user. The Prompt parameter contains the message from
		///   the server that usually describes what is being requested. The Response parameter is used to relay the response to the
		///   prompt back to the server. The EchoResponse parameter tells the application whether the response should be echoed.
		/// </remarks>
		[Description("Fired when the component receives a request for user input from the server.")]
		public event OnSSHKeyboardInteractiveHandler OnSSHKeyboardInteractive;
	
		public delegate void OnSSHKeyboardInteractiveHandler(object sender, SshellSSHKeyboardInteractiveEventArgs e);
	
		/// <summary>
		///   Fired after the server presents its public key to the client.
		/// </summary>
		/// <remarks>
		///   The Accept parameter holds the decision when the event returns. The HostKey parameter contains the server's
		///   public key.
		/// </remarks>
		[Description("Fired after the server presents its public key to the client.")]
		public event OnSSHServerAuthenticationHandler OnSSHServerAuthentication;
	
		public delegate void OnSSHServerAuthenticationHandler(object sender, SshellSSHServerAuthenticationEventArgs e);
	
		/// <summary>
		///   Shows the progress of the secure connection.
		/// </summary>
		/// <remarks>
		///   The OnSSHStatus event is fired for informational and logging purposes during the establishment of a secure connection.
		/// </remarks>
		[Description("Shows the progress of the secure connection.")]
		public event OnSSHStatusHandler OnSSHStatus;
	
		public delegate void OnSSHStatusHandler(object sender, SshellSSHStatusEventArgs e);
	
		/// <summary>
		///   Fired when data (complete lines) come in through stderr.
		/// </summary>
		/// <remarks>
		///   Any time there is incoming data on the stderr pipe this event will fire and return the incoming data in the TextB parameter.
		/// </remarks>
		[Description("Fired when data (complete lines) come in through stderr.")]
		public event OnStderrHandler OnStderr;
	
		public delegate void OnStderrHandler(object sender, SshellStderrEventArgs e);
	
		/// <summary>
		///   Fired when data (complete lines) come in through stdout.
		/// </summary>
		/// <remarks>
		///   Any time there is incoming data on the stdout pipe this event will fire and return the incoming data in the TextB parameter.
		/// </remarks>
		[Description("Fired when data (complete lines) come in through stdout.")]
		public event OnStdoutHandler OnStdout;
	
		public delegate void OnStdoutHandler(object sender, SshellStdoutEventArgs e);

		/// <summary>
		/// Like the other Fire methods, this is the engine's callback into the component. It does
		/// nothing when no handler is attached, and it turns a handler exception into an Error
		/// event plus an engine-side report instead of letting it unwind into the engine.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnected(int statusCode, string description) {
			if(OnConnected != null) {
				SshellConnectedEventArgs e = new SshellConnectedEventArgs();
				e.Charset = ((IEngineBase)obj).H();
				e._StatusCode = statusCode;
				e._Description = description;
				try {
					// Marshalling happens only when an invoker is set and it is not the current
					// context. If the caller is already on that context, the handler runs
					// directly; posting and then waiting would block that same context. The
					// non-short-circuit & still evaluates both operands, which has no side effect
					// here.
					if (invoker != null & !object.ReferenceEquals(invoker, SynchronizationContext.Current)) {
						InvokeEvent(OnConnected, e);
					} else OnConnected(this, e);
				}
				catch (global::System.Exception ex) {
					EngineException ue = new EngineException(ex, -1, "An unhandled error occurred in the Connected event handler: " + ex.Message);
					ReportEventError(ue);
					((IEngineBase)obj).V(ue);
				}
			}
		}
	
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {
			if(OnConnectionStatus != null) {
				SshellConnectionStatusEventArgs e = new SshellConnectionStatusEventArgs();
				e.Charset = ((IEngineBase)obj).H();
				e._ConnectionEvent = connectionEvent;
				e._StatusCode = statusCode;
				e._Description = description;
				try {
					if (invoker != null & !object.ReferenceEquals(invoker, SynchronizationContext.Current)) {
						InvokeEvent(OnConnectionStatus, e);
					} else OnConnectionStatus(this, e);
				}
				catch (global::System.Exception ex) {
					EngineException ue = new EngineException(ex, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + ex.Message);
					ReportEventError(ue);
					((IEngineBase)obj).V(ue);
				}
			}
		}
	
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireDisconnected(int statusCode, string description) {
			if(OnDisconnected != null) {
				SshellDisconnectedEventArgs e = new SshellDisconnectedEventArgs();
				e.Charset = ((IEngineBase)obj).H();
				e._StatusCode = statusCode;
				e._Description = description;
				try {
					if (invoker != null & !object.ReferenceEquals(invoker, SynchronizationContext.Current)) {
						InvokeEvent(OnDisconnected, e);
					} else OnDisconnected(this, e);
				}
				catch (global::System.Exception ex) {
					EngineException ue = new EngineException(ex, -1, "An unhandled error occurred in the Disconnected event handler: " + ex.Message);
					ReportEventError(ue);
					((IEngineBase)obj).V(ue);
				}
			}
		}
	
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireError(int errorCode, string description) {
			if(OnError != null) {
				SshellErrorEventArgs e = new SshellErrorEventArgs();
				e.Charset = ((IEngineBase)obj).H();
				e._ErrorCode = errorCode;
				e._Description = description;
				try {
					if (invoker != null & !object.ReferenceEquals(invoker, SynchronizationContext.Current)) {
						InvokeEvent(OnError, e);
					} else OnError(this, e);
				}
				catch (global::System.Exception ex) {
					// There is no ReportEventError call here. A throwing Error handler would
					// otherwise re-enter OnError and could loop.
					EngineException ue = new EngineException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
					((IEngineBase)obj).V(ue);
				}
			}
		}
	
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireLog(int logLevel, string message, string logType) {
			if(OnLog != null) {
				SshellLogEventArgs e = new SshellLogEventArgs();
				e.Charset = ((IEngineBase)obj).H();
				e._LogLevel = logLevel;
				e._Message = message;
				e._LogType = logType;
				try {
					if (invoker != null & !object.ReferenceEquals(invoker, SynchronizationContext.Current)) {
						InvokeEvent(OnLog, e);
					} else OnLog(this, e);
				}
				catch (global::System.Exception ex) {
					EngineException ue = new EngineException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
					ReportEventError(ue);
					((IEngineBase)obj).V(ue);
				}
			}
		}
	
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHCustomAuth(string[] packet) {
			if(OnSSHCustomAuth != null) {
				SshellSSHCustomAuthEventArgs e = new SshellSSHCustomAuthEventArgs();
				e.Charset = ((IEngineBase)obj).H();
				// The packet is passed in a one-element array so the handler's edited value can
				// flow back to the engine. Index 0 must exist.
				e._Packet = packet[0];
				try {
					if (invoker != null & !object.ReferenceEquals(invoker, SynchronizationContext.Current)) {
						InvokeEvent(OnSSHCustomAuth, e);
					} else OnSSHCustomAuth(this, e);
				}
				catch (global::System.Exception ex) {
					EngineException ue = new EngineException(ex, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + ex.Message);
					ReportEventError(ue);
					((IEngineBase)obj).V(ue);
				}
				// This copy-back runs even if the handler threw, so the engine gets whatever
				// Packet held at that point.
				packet[0] = e._Packet;
			}
		}
	
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) {
			if(OnSSHKeyboardInteractive != null) {
				SshellSSHKeyboardInteractiveEventArgs e = new SshellSSHKeyboardInteractiveEventArgs();
				e.Charset = ((IEngineBase)obj).H();
				e._Name = name;
				e._Instructions = instructions;
				e._Prompt = prompt;
				e._Response = response[0];
				e._EchoResponse = echoResponse;
				try {
					if (invoker != null & !object.ReferenceEquals(invoker, SynchronizationContext.Current)) {
						InvokeEvent(OnSSHKeyboardInteractive, e);
					} else OnSSHKeyboardInteractive(this, e);
				}
				catch (global::System.Exception ex) {
					EngineException ue = new EngineException(ex, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + ex.Message);
					ReportEventError(ue);
					((IEngineBase)obj).V(ue);
				}
				// The response is written back through slot 0 after the handler, including after a
				// handler exception.
				response[0] = e._Response;
			}
		}
	
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) {
			if(OnSSHServerAuthentication != null) {
				SshellSSHServerAuthenticationEventArgs e = new SshellSSHServerAuthenticationEventArgs();
				e.Charset = ((IEngineBase)obj).H();
				e._HostKeyB = hostKey;
				e._Fingerprint = fingerprint;
				e._KeyAlgorithm = keyAlgorithm;
				e._CertSubject = certSubject;
				e._CertIssuer = certIssuer;
				e._Status = status;
				e._Accept = accept[0];
				try {
					if (invoker != null & !object.ReferenceEquals(invoker, SynchronizationContext.Current)) {
						InvokeEvent(OnSSHServerAuthentication, e);
					} else OnSSHServerAuthentication(this, e);
				}
				catch (global::System.Exception ex) {
					EngineException ue = new EngineException(ex, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + ex.Message);
					ReportEventError(ue);
					((IEngineBase)obj).V(ue);
				}
				// The engine reads the accept decision from accept[0]. It starts as the engine's
				// own verdict, so a handler that leaves Accept unchanged keeps that verdict.
				accept[0] = e._Accept;
			}
		}
	
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHStatus(string message) {
			if(OnSSHStatus != null) {
				SshellSSHStatusEventArgs e = new SshellSSHStatusEventArgs();
				e.Charset = ((IEngineBase)obj).H();
				e._Message = message;
				try {
					if (invoker != null & !object.ReferenceEquals(invoker, SynchronizationContext.Current)) {
						InvokeEvent(OnSSHStatus, e);
					} else OnSSHStatus(this, e);
				}
				catch (global::System.Exception ex) {
					EngineException ue = new EngineException(ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + ex.Message);
					ReportEventError(ue);
					((IEngineBase)obj).V(ue);
				}
			}
		}
	
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireStderr(byte[] text) {
			if(OnStderr != null) {
				SshellStderrEventArgs e = new SshellStderrEventArgs();
				e.Charset = ((IEngineBase)obj).H();
				e._TextB = text;
				try {
					if (invoker != null & !object.ReferenceEquals(invoker, SynchronizationContext.Current)) {
						InvokeEvent(OnStderr, e);
					} else OnStderr(this, e);
				}
				catch (global::System.Exception ex) {
					EngineException ue = new EngineException(ex, -1, "An unhandled error occurred in the Stderr event handler: " + ex.Message);
					ReportEventError(ue);
					((IEngineBase)obj).V(ue);
				}
			}
		}
	
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireStdout(byte[] text) {
			if(OnStdout != null) {
				SshellStdoutEventArgs e = new SshellStdoutEventArgs();
				e.Charset = ((IEngineBase)obj).H();
				e._TextB = text;
				try {
					if (invoker != null & !object.ReferenceEquals(invoker, SynchronizationContext.Current)) {
						InvokeEvent(OnStdout, e);
					} else OnStdout(this, e);
				}
				catch (global::System.Exception ex) {
					EngineException ue = new EngineException(ex, -1, "An unhandled error occurred in the Stdout event handler: " + ex.Message);
					ReportEventError(ue);
					((IEngineBase)obj).V(ue);
				}
			}
		}
	
		/// <summary>
		/// This calls OnError directly on the current thread rather than through InvokeEvent.
		/// Handlers must therefore cope with being called off the invoker context when they are
		/// reporting a failure in another handler.
		/// </summary>
		private void ReportEventError(EngineException ce) {
			if (OnError != null) {
				SshellErrorEventArgs errArgs = new SshellErrorEventArgs();
				errArgs._ErrorCode = ce.i();
				errArgs._Description = ce.c();
				OnError(this, errArgs);
			}
		}
	
		/// <summary>
		///   If set to a valid Control, all event calls are synchronized through it.
		/// </summary>
		[Description("If set to a valid Control, all event calls are synchronized through it.")]
		[Browsable(true)]
		[DefaultValue(null)]
		public SynchronizationContext InvokeThrough
		{
		    get                       { return invoker; }
		    set                       { invoker = value; }
		}
		private SynchronizationContext invoker = null;

		private void InvokeEvent(global::System.Delegate onEventDelegate, object onEventArgs)
		{
		    // Holding syncObj here keeps two engine callbacks from being marshalled at the same
		    // time, so handlers on the invoker context run one after another.
		    lock (syncObj)
		    {
		        bool finished = false;
		        global::System.Exception error = null;
		        // The engine thread blocks here until the posted handler has run on the target
		        // context. Out-values from the handler (Packet, Response, Accept) are then visible
		        // when the Fire method copies them back. The callback sets finished in a finally
		        // block, so a throwing handler still releases this loop.
		        invoker.Post((obj) => {
		            try
		            {
		                onEventDelegate.DynamicInvoke(new object[] {this, onEventArgs});
		            }
		            catch (global::System.Exception ex)
		            {
		                // Thrown again on the waiting thread, so the Fire method's catch reports it.
		                error = ex.InnerException ?? ex;
		            }
		            finally
		            {
		                finished = true;
		            }
		        }, null);
		        // This polls every 10 ms while holding syncObj. Other callers that lock syncObj
		        // wait until the handler completes.
		        while (!finished) { BufferPool.i(syncObj, 10); }
		        if (error != null) throw error;
		    }
		}

		/// <summary>
		///   Gets or sets an object that can be used to synchronize access to this component.
		/// </summary>
		/// <remarks>
		///   Gets or sets an object that can be used to synchronize access to this component.
		/// </remarks>
		[Description("Gets or sets an object that can be used to synchronize access to this component.")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SyncRoot
		{
			get { return ((IEngineBase)obj).i(); }
			set { obj.Xs(value); }
		}

		/// <summary>
		///   The command to be sent to the remote host.
		/// </summary>
		/// <remarks>
		///   Set this to send a command to the remote host. Any output from this command will be returned asynchronously in the OnStdout event.
		///   <i>Note: `Command` is deprecated. Please use <see cref="RaldaRix.Sshell.SendCommand">SendCommand</see> to send commands to the remote host.</i>
		/// </remarks>
		[Obsolete("Please use the SendCommand method instead.")]
		[Browsable(true)]
		[Category("SShell")]
		[DefaultValue("")]
		[Description("The command to be sent to the remote host.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string Command {
			get {
				try {
					return obj.d();
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					obj.L(value);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
	
		/// <summary>
		///   This shows whether the component is connected.
		/// </summary>
		/// <remarks>
		///   This property will return true if the component has successfully established a connection with the remote host; otherwise it will return <b>False</b>.
		///   To open a connection with a remote host, set the Connected property to True. To close a connection with a remote host or to abort a connection in
		///   progress, set the Connected property to False.
		/// </remarks>
		[Category("SShell")]
		[Description("This shows whether the component is connected.")]
		[Browsable(false)]
		[DefaultValue(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Connected {
			get {
				try {
					return obj.uY();
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					obj.uf(value);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
	
		/// <summary>
		///   This property includes the error message that is returned when any of the steps before command execution fail.
		/// </summary>
		/// <remarks>
		///   This property includes the error message that is returned when any of the steps before command execution fail.
		/// </remarks>
		[Category("SShell")]
		[Description("This property includes the error message that is returned when any of the steps before command execution fail.")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DefaultValue("")]
		[ReadOnly(true)]
		public string ErrorMessage {
			get {
				try {
					return obj.q();
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
	
		/// <summary>
		///   A set of properties related to firewall access.
		/// </summary>
		/// <remarks>
		///   This property includes all of the fields needed to configure the component to communicate through a firewall or<br />
		///   SOCKS proxy server.<br />
		/// </remarks>
		[Category("SShell")]
		[Description("A set of properties related to firewall access.")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Firewall Firewall {
			// Each get wraps the engine handle in a new Firewall object. Changes to a wrapper
			// obtained earlier apply only through the handle it holds.
			get {
				try {
					FirewallHandle val = obj.uX();
					return val != null ? new Firewall(val) : null;
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					obj.uw((value != null) ? value.Unwrap() : null);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
		/// <summary>
		/// The designer writes Firewall only when one is present, which keeps null out of generated
		/// code.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeFirewall() { return this.Firewall != null; }
	
		/// <summary>
		///   The name of the local host or user-assigned IP interface through which connections are initiated or accepted.
		/// </summary>
		/// <remarks>
		///   <p>The LocalHost property may be used to specify the local interface to be used in establishing a connection with a remote host.</p>
		///   <p></p>The default value is "" (the OS will select which interfaces to use).
		/// </remarks>
		[Category("SShell")]
		[Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[DefaultValue("")]
		public string LocalHost {
			get {
				try {
					return obj.uu();
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					obj.uN(value);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
	
		/// <summary>
		///   The TCP port in the local host where the component binds.
		/// </summary>
		/// <remarks>
		///   <p>LocalPort is the TCP port in the local host where the Sshell component binds.<br />
		///   <br />
		///   Setting LocalPort to 0 means that the underlying operating system will choose which port to bind.</p>
		/// </remarks>
		[Browsable(true)]
		[DefaultValue(0)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Category("SShell")]
		[Description("The TCP port in the local host where the component binds.")]
		public int LocalPort {
			get {
				try {
					return obj.uh();
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					obj.uC(value);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
	
		/// <summary>
		///   Instructs the component to accept the server host key that matches the supplied key.
		/// </summary>
		/// <remarks>
		///   Setting this property to a non-null value will cause the component to treat the supplied key as a "known" key.
		/// </remarks>
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[Category("SShell")]
		[Description("Instructs the component to accept the server host key that matches the supplied key.")]
		public Certificate SSHAcceptServerHostKey {
			get {
				try {
					CertificateData val = obj.H();
					return val != null ? new Certificate(val) : null;
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					((IAuthSettings)obj).d((value != null) ? value.Unwrap() : null);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
		/// <summary>
		/// The accepted host key is serialized only when set. A non-null key makes the engine treat
		/// that key as known.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSHAcceptServerHostKey() { return SSHAcceptServerHostKey != null; }
	
		/// <summary>
		///   The authentication method to be used the component when calling <see cref="RaldaRix.Sshell.SSHLogon">SSHLogon</see> .
		/// </summary>
		/// <remarks>
		///   Indicates whether a password, a client certificate or custom authentication is to be used when authenticating to the SSH server.
		///   <ul>
		///   <li><b>`amPassword` (default)</b>: uses <see cref="RaldaRix.Sshell.SSHUser">SSHUser</see> and <see cref="RaldaRix.Sshell.SSHPassword">SSHPassword</see>.</li>
		///   <li><b>`amPublicKey`</b>: uses <see cref="RaldaRix.Sshell.SSHCert">SSHCert</see>.</li>
		///   <li><b>`amCustomAuth`</b>: authentication is handled by the application through the OnSSHCustomAuth event.</li>
		///   </ul>
		/// </remarks>
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[DefaultValue(SshellSSHAuthModes.amPassword)]
		[Category("SShell")]
		[Description("The authentication method to be used the component when calling SSHLogon .")]
		public SshellSSHAuthModes SSHAuthMode {
			// The engine stores the mode as an int and it is cast straight back. The numeric enum
			// values must stay in step with the engine's codes, for example amPassword maps to the
			// 2 set in the constructor.
			get {
				try {
					return (SshellSSHAuthModes) ((IAuthSettings)obj).d();
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					obj.g((int) value);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
	
		/// <summary>
		///   A certificate to be used for authenticating the <see cref="RaldaRix.Sshell.SSHUser">SSHUser</see> .
		/// </summary>
		/// <remarks>
		///   This setting is used with the <see cref="RaldaRix.Sshell.SSHAuthMode">SSHAuthMode</see> of amPublicKey.
		/// </remarks>
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[Category("SShell")]
		[Description("A certificate to be used for authenticating the SSHUser .")]
		public Certificate SSHCert {
			get {
				try {
					CertificateData val = obj.cI();
					return val != null ? new Certificate(val) : null;
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					obj.pW((value != null) ? value.Unwrap() : null);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSHCert() { return SSHCert != null; }
	
		/// <summary>
		///   A comma-separated list containing all allowable compression algorithms.
		/// </summary>
		/// <remarks>
		///   The SSH2 protocol requires that compression algorithms are negotiated.
		/// </remarks>
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[DefaultValue("none,zlib")]
		[Category("SShell")]
		[Description("A comma-separated list containing all allowable compression algorithms.")]
		public string SSHCompressionAlgorithms {
			get {
				try {
					return ((IAlgorithmSettings)obj).o();
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					((IAlgorithmSettings)obj).V(value);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
	
		/// <summary>
		///   A comma-separated list containing all allowable encryption algorithms.
		/// </summary>
		/// <remarks>
		///   The SSH2 protocol requires that encryption algorithms are negotiated.
		/// </remarks>
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[DefaultValue("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
		[Category("SShell")]
		[Description("A comma-separated list containing all allowable encryption algorithms.")]
		public string SSHEncryptionAlgorithms {
			get {
				try {
					return ((IAlgorithmSettings)obj).d();
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					((IAlgorithmSettings)obj).y(value);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
	
		/// <summary>
		///   The address of the SSH host.
		/// </summary>
		/// <remarks>
		///   Must be set before making an SSHLogon call.
		/// </remarks>
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[DefaultValue("")]
		[Category("SShell")]
		[Description("The address of the SSH host.")]
		public string SSHHost {
			get {
				try {
					return ((IAlgorithmSettings)obj).H();
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					((IAlgorithmSettings)obj).r(value);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
	
		/// <summary>
		///   The password for SSH password-based authentication.
		/// </summary>
		/// <remarks>
		///   Must be set to a valid password before calling SSHLogon.
		/// </remarks>
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[DefaultValue("")]
		[Category("SShell")]
		[Description("The password for SSH password-based authentication.")]
		public string SSHPassword {
			get {
				try {
					return obj.b();
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					obj.y(value);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
	
		/// <summary>
		///   The port on the SSH server where the SSH service is running; by default, 22.
		/// </summary>
		/// <remarks>
		///   Set this to a non-standard value if the SSH service on the remote host is set to a non-standard port.
		/// </remarks>
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[DefaultValue(22)]
		[Category("SShell")]
		[Description("The port on the SSH server where the SSH service is running; by default, 22.")]
		public int SSHPort {
			get {
				try {
					return obj.P();
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					obj.d(value);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
	
		/// <summary>
		///   The username for SSH authentication.
		/// </summary>
		/// <remarks>
		///   Should be set to a valid user name before calling SSHLogon.
		/// </remarks>
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[DefaultValue("")]
		[Category("SShell")]
		[Description("The username for SSH authentication.")]
		public string SSHUser {
			get {
				try {
					return obj.a();
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					((IAuthSettings)obj).x(value);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
	
		/// <summary>
		///   This property includes a string of data to be sent to the remote host while connected.
		/// </summary>
		/// <remarks>
		///   This property holds data to be sent to the remote host while connected to an interactive shell.
		///   When data is sent, a return sequence must be appended to the end of the data to execute the command.
		///   See the <see cref="RaldaRix.Sshell.Stdin">Stdin</see> Property.
		/// </remarks>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Obsolete("Please use the SendStdinBytes method or the SendStdinText method instead.")]
		[Category("SShell")]
		[Description("This property includes a string of data to be sent to the remote host while connected.")]
		public byte[] StdinB {
			// This getter always returns a new empty array and never the last value written.
			get {
				try {
					return new byte[0];
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					// The value is cloned so the caller can reuse its buffer after the set.
					obj.q((value != null) ? (byte[]) value.Clone() : null);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
	
		/// <summary>
		///   This property includes a string of data to be sent to the remote host while connected.
		/// </summary>
		/// <remarks>
		///   This property includes a string of data to be sent to the remote host while connected. When data is sent, a return sequence must be appended to the end of the
		///   string to execute the command. Reading this property always returns an empty string.
		/// </remarks>
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Category("SShell")]
		[Description("This property includes a string of data to be sent to the remote host while connected.")]
		[DefaultValue("")]
		public string Stdin {
			// Stdin is write-only in practice. Reading it always gives an empty string.
			get {
				try {
					return "";
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					// The text is encoded with the component's current charset before sending, so
					// the bytes sent depend on that setting.
					obj.q(StringEncoder.o(value, ((IEngineBase)obj).H()));
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}

		/// <summary>
		/// This sends only the slice from offset for length bytes, not the whole array.
		/// </summary>
		public void SetStdin(byte[] value, int offset, int length) {
			try {
				obj.q(ArrayHelper.q(value, offset, length));
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}
	
		/// <summary>
		///   A timeout for the component.
		/// </summary>
		/// <remarks>
		///   <p>The Timeout property sets a timeout for the component. It determines how the component handles blocking operations.</p>
		/// </remarks>
		[DefaultValue(0)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		[Browsable(true)]
		[Category("SShell")]
		[Description("A timeout for the component.")]
		public int Timeout {
			get {
				try {
					return ((ITimeoutSettings)obj).L();
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
			set {
				try {
					obj.uR(value);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
	
		/// <summary>
		///   Sets a run-time configuration setting for the component.
		/// </summary>
		/// <remarks>
		///   <p>The Config method is used to set run-time configuration settings for the component. These settings
		///   are similar to properties, but they are not intended for common use.</p>
		/// </remarks>
		public string Config(string configurationString) {
			// These diagnostic keys return without RTKCheck, so they work even with no valid
			// runtime key.
			if(configurationString == "NodeID") return NodeIdentifier.V();
			else if(configurationString == "BuildInfo") return "22.0.8669";
			else if(configurationString == "MajorVersion") return "22";
			else if(configurationString == "LicenseInfo") return LicenseChecker.L(63, typeof(Sshell), rtk, "");
			else {
				// A setting of the form UseFIPSCompliantAPI=... gets an extra license call before
				// it reaches the engine. A plain read without '=' skips it, and the match ignores
				// case and leading whitespace.
				if (configurationString != null && configurationString.TrimStart(null).StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) {
					LicenseChecker.J(rtk);
				}
				RTKCheck();
				try {
					return obj.XO(configurationString);
				}
				catch (EngineException e) {
					throw new RaldaRixSshellException(e);
				}
			}
		}
	
		/// <summary>
		///   Establishes a connection with a remote host.
		/// </summary>
		/// <remarks>
		///   Connect establishes a connection to the host specified by the <see cref="RaldaRix.Sshell.SSHHost">SSHHost</see>
		///   property.<br />
		///   <br/>
		///   When connected, output from the command will be returned asynchronously in the OnStdout event.
		///   If you need to interact with the shell or console, you can send data to standard input by setting
		///   the <see cref="RaldaRix.Sshell.Stdin">Stdin</see> or StdinB properties.
		/// </remarks>
		/// <exception cref="RaldaRixSshellException">If the method fails a <b>RaldaRixSshellException</b> will be thrown.</exception>
		public void Connect() {
			// Every public operation below runs the one-time runtime license check before touching
			// the engine. Engine errors are rethrown as RaldaRixSshellException, so callers only
			// need to catch that type.
			RTKCheck();
			try {
				obj.Ax();
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}
	
		/// <summary>
		///   DecodePacket is used to manually decode an SSH binary packet that has been encoded using B64.
		/// </summary>
		/// <remarks>
		///   Decodes a b64 encoded SSH2 packet.
		/// </remarks>
		/// <exception cref="RaldaRixSshellException"></exception>
		public byte[] DecodePacket(string encodedPacket) {
			RTKCheck();
			try {
				return obj.pH(encodedPacket);
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}
	
		/// <summary>
		///   Terminates an active connection.
		/// </summary>
		/// <remarks>
		///   Use Disconnect to close a connection to a remote host when information transfer is complete.
		/// </remarks>
		public void Disconnect() {
			RTKCheck();
			try {
				obj.AT();
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}
	
		/// <summary>
		///   Processes events from the internet.
		/// </summary>
		/// <remarks>
		///   Processes events from the internet and asynchronous data from data source properties. DoEvents should be called inside any loop that needs to stay responsive to incoming
		///   internet data, such as in code that waits for response to a network operation.
		/// </remarks>
		public void DoEvents() {
			RTKCheck();
			try {
				obj.Xv();
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}
	
		/// <summary>
		///   EncodePacket is used to manually encode an SSH2 binary packet into a text (Base-64) format.
		/// </summary>
		/// <remarks>
		///   Encodes a packet, byte array, into a b64 encoded packet that can be decoded using DecodePacket.
		/// </remarks>
		/// <exception cref="RaldaRixSshellException"></exception>
		public string EncodePacket(byte[] packet) {
			RTKCheck();
			try {
				return obj.pg(packet);
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}
	
		/// <summary>
		///   Executes a command on the remote host.
		/// </summary>
		/// <remarks>
		///   Sends a command to the server. Any output from this command will be returned asynchronously in the OnStdout event.
		/// </remarks>
		/// <exception cref="RaldaRixSshellException">If the method fails a <b>RaldaRixSshellException</b> will be thrown.</exception>
		public void Execute(string command) {
			RTKCheck();
			try {
				obj.pj(command);
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}
	
		/// <summary>
		///   Returns the value of a specified field from an SSH packet.
		/// </summary>
		/// <remarks>
		///   This method takes in an SSH packet and the name of a field in the packet and returns the value of the field.
		/// </remarks>
		/// <exception cref="RaldaRixSshellException">If the method fails a <b>RaldaRixSshellException</b> will be thrown.</exception>
		public string GetSSHParam(byte[] payload, string field) {
			RTKCheck();
			try {
				return obj.c(payload, field);
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}
	
		/// <summary>
		///   Returns the value of a specified byte array field from an SSH packet.
		/// </summary>
		/// <remarks>
		///   This method takes in an SSH packet and the name of a field in the packet and returns the value of the field as an byte array.
		/// </remarks>
		/// <exception cref="RaldaRixSshellException">If the method fails a <b>RaldaRixSshellException</b> will be thrown.</exception>
		public byte[] GetSSHParamBytes(byte[] payload, string field) {
			RTKCheck();
			try {
				return obj.a(payload, field);
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}
	
		public void Interrupt() {
			RTKCheck();
			try {
				obj.XQ();
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}
	
		public void Reset() {
			RTKCheck();
			try {
				obj.Xz();
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}
	
		public void Send(byte[] text) {
			RTKCheck();
			try {
				obj.up(text);
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}
		/// <summary>
		///   SendCommand is used to send a command to the remote host.
		/// </summary>
		/// <remarks>
		///   Any output from this command will be returned asynchronously in the OnStdout event.
		/// </remarks>
		/// <exception cref="RaldaRixSshellException"></exception>
		public void SendCommand(string command) {
			RTKCheck();
			try {
				obj.g(command);
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}
	
		/// <summary>
		///   SendStdinBytes is used to send raw bytes to stdin on the remote host.
		/// </summary>
		/// <remarks>
		///   This method is used to send raw bytes to the remote host while connected to an interactive shell. A return sequence must be
		///   appended to the end of the bytes, i.e. SendStdinBytes(new byte[] {(byte)10}) to execute the commands on the remote host.
		/// </remarks>
		public void SendStdinBytes(byte[] data) {
			RTKCheck();
			try {
				obj.E(data);
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}

		/// <summary>
		///   SendStdinText is used to send text to stdin on the remote host.
		/// </summary>
		/// <remarks>
		///   This method is used to send text to the remote host while connected to an interactive shell. A return sequence must be appended
		///   to the end of the text, i.e. SendStdinText("ls\n") to execute the ls command on the remote host.
		/// </remarks>
		public void SendStdinText(string text) {
			RTKCheck();
			try {
				obj.U(text);
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}

		/// <summary>
		///   Modifies the value of a field in an SSH packet.
		/// </summary>
		/// <remarks>
		///   This method takes a packet, a field type, and a field value and returns the payload containing the new value.
		/// </remarks>
		/// <exception cref="RaldaRixSshellException">If the method fails a <b>RaldaRixSshellException</b> will be thrown.</exception>
		public byte[] SetSSHParam(byte[] payload, string fieldType, string fieldValue) {
			RTKCheck();
			try {
				return obj.q(payload, fieldType, fieldValue);
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}
	
		/// <summary>
		///   SSHLogoff is used to disconnect from an SSH host.
		/// </summary>
		/// <remarks>
		///   The SSHLogoff method is used to disconnect from an SSH host.
		/// </remarks>
		/// <exception cref="RaldaRixSshellException">If the method fails a <b>RaldaRixSshellException</b> will be thrown.</exception>
		public void SSHLogoff() {
			RTKCheck();
			try {
				obj.pD();
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}
	
		/// <summary>
		///   SSHLogon is used to authenticate with the SSH host and establish a connection.
		/// </summary>
		/// <remarks>
		///   This method takes in the SSH remote host name and port and uses the information to authenticate and connect to the remote host.
		/// </remarks>
		/// <exception cref="RaldaRixSshellException">If the method fails a <b>RaldaRixSshellException</b> will be thrown.</exception>
		public void SSHLogon(string SSHHost, int SSHPort) {
			RTKCheck();
			try {
				obj.n(SSHHost, SSHPort);
			}
			catch (EngineException e) {
				throw new RaldaRixSshellException(e);
			}
		}
	
	}
}
