/*
 * Wraps an SSH client engine object in a designer-friendly Component: every property getter,
 * setter and public method forwards to the single engine field and turns the engine's
 * EngineException into the component's own exception type. The constructor builds the engine with
 * a reference to this component and a shared lock object, seeds default settings through the same
 * engine setters the properties use, and then settles the runtime license key. Most public methods
 * re-run that license check through RTKCheck until it first passes, before they reach the engine.
 * The public Fire methods fill an event-args object, run the handlers directly or marshal them
 * onto InvokeThrough and wait, and copy answers held in single-element arrays back to the caller.
 * Handler exceptions are caught, wrapped, reported through OnError and handed to the engine rather
 * than rethrown.
 */
using System;
using System.Text;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Runtime.Versioning;
using System.Threading;
using SshClient;

namespace nsoftware.RaldaRix {
	/// <summary>
	/// DefaultEvent makes OnSSHStatus the event a designer opens by default, and the license
	/// provider attribute tells LicenseManager.Validate, called from the constructor, which
	/// provider to use for this type.
	/// </summary>
	[DefaultEvent("OnSSHStatus")]
	[LicenseProviderAttribute(typeof(SshclientExtraValues))]
	public class Sshclient :  System.ComponentModel.Component, ISshControl, IScpConfiguration {

		#region  Runtime Licensing

		/// <summary>
		/// Key handed to LicenseManager.LockContext and UnlockContext; only code holding this same
		/// object can unlock the context it locks, and one static instance serves every component.
		/// </summary>
		private static readonly object licenseManagerLock = new object();

		/// <summary>
		/// Cached context object; when it is null, GetHttpContext falls back to GetHttpContextBase,
		/// which returns null, so the constructor's runtime-context branch is taken only when this
		/// field holds something.
		/// </summary>
		private static object httpCtx = null;
		/// <summary>
		/// Any exception during the lookup is swallowed and read as null, which sends the
		/// constructor to one of its other license branches.
		/// </summary>
		private static object GetHttpContext() {
			try { 
				return httpCtx ?? GetHttpContextBase();
			} catch { 
				return null;
			}
		}
		private static object GetHttpContextBase() {
			return null;
		}

		#endregion

		#region  Private Fields

		/// <summary>
		/// Engine object that does all the work; every forwarded call goes through it, cast to
		/// IEngineBase, IAlgorithmSettings or ITimeoutSettings when the member lives on one of
		/// those. It is created once in the constructor and disposed in MyDispose, and each Fire
		/// method with subscribers reads the charset from it.
		/// </summary>
		private IAuthSettings obj;
		/// <summary>
		/// Lock object shared with the engine at construction; InvokeEvent locks it so only one
		/// marshalled event is in flight at a time, and also passes it to the helper in its wait
		/// loop.
		/// </summary>
		private object syncObj;

		/// <summary>
		/// Runtime license key, taken from the constructor argument or the RuntimeLicense setter,
		/// or filled lazily by the RuntimeLicense getter; RTKCheck and Config pass it to
		/// LicenseChecker.
		/// </summary>
		private string rtk;
		/// <summary>
		/// License returned by the default Validate branch of the constructor, kept only so
		/// MyDispose can dispose it; it stays null on the other two branches.
		/// </summary>
		private System.ComponentModel.License lob;

		#endregion

		#region  Construction

		/// <summary>
		/// The parameterless, key-only and container-only constructors all chain to the
		/// two-argument constructor, passing null for whatever they omit.
		/// </summary>
		public Sshclient() : this((System.ComponentModel.IContainer)null, null) {}

		public Sshclient(string rtk) : this((System.ComponentModel.IContainer)null, rtk) {}

		public Sshclient(System.ComponentModel.IContainer container) : this(container, null) {}

		/// <summary>
		/// Becomes true after the first RTKCheck whose LicenseChecker call returns without
		/// throwing; later calls then skip the check entirely.
		/// </summary>
		private bool rtk_pass = false;
		/// <summary>
		/// The engine and its defaults are set up first and only then is the license settled, so
		/// when the last branch throws, the engine object already exists.
		/// </summary>
		public Sshclient(System.ComponentModel.IContainer container, string rtk) {
			// Registering with the container makes the container dispose this component, which
			// runs MyDispose.
			if (container != null) container.Add(this);
			// An EngineException from any default-setting call below is swallowed: the component
			// is still constructed, but the calls after the failing one are not applied.
			try {
			  // syncObj must exist before the engine is built because the engine receives it, and
			  // InvokeEvent later locks this same instance.
			  syncObj = new object();
			  obj = new IAuthSettings(this, syncObj);
			  ((IEngineBase)obj).r("RaldaRix");
			  obj.d("8669");
			  // From here each call is the same engine setter a property uses: LocalPort,
			  // SSHAuthMode, the compression, encryption, host and key exchange lists, the MAC
			  // list, password, SSHPort, public key list, user and Timeout. The string and numeric
			  // values match the properties' DefaultValue attributes, so a designer writes out
			  // only properties changed from them; keep both in step when changing a default.
			  obj.uC(0);
			  // SSHAuthMode's setter casts its enum to int, so the 2 stored here is read back by
			  // the getter as whichever enum value has that number.
			  obj.g(2);
				((IAlgorithmSettings)obj).V("none,zlib");
				((IAlgorithmSettings)obj).y("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
				((IAlgorithmSettings)obj).r("");
				((IAlgorithmSettings)obj).x("curve25519-sha256,curve25519-sha256@libssh.org,diffie-hellman-group-exchange-sha256,diffie-hellman-group14-sha256,diffie-hellman-group16-sha512,diffie-hellman-group18-sha512,ecdh-sha2-nistp256,ecdh-sha2-nistp384,ecdh-sha2-nistp521,diffie-hellman-group-exchange-sha1,diffie-hellman-group14-sha1,diffie-hellman-group1-sha1,gss-group14-sha256-toWM5Slw5Ew8Mqkay+al2g==,gss-group16-sha512-toWM5Slw5Ew8Mqkay+al2g==,gss-nistp256-sha256-toWM5Slw5Ew8Mqkay+al2g==,gss-curve25519-sha256-toWM5Slw5Ew8Mqkay+al2g==,gss-group14-sha1-toWM5Slw5Ew8Mqkay+al2g==,gss-gex-sha1-toWM5Slw5Ew8Mqkay+al2g==");
				// The MAC list goes through the engine's own method, the same one the
				// SSHMacAlgorithms setter calls, while the lists above go through
				// IAlgorithmSettings.
				obj.g("hmac-sha2-256,hmac-sha2-512,hmac-sha1,hmac-md5,hmac-ripemd160,hmac-sha1-96,hmac-md5-96,hmac-sha2-256-96,hmac-sha2-512-96,hmac-ripemd160-96,hmac-sha2-256-etm@openssh.com,hmac-sha2-512-etm@openssh.com,umac-64@openssh.com,umac-64-etm@openssh.com,umac-128@openssh.com,umac-128-etm@openssh.com");
				obj.y("");
				// 22 is stored through the SSHPort setter's engine call; SSHLogon takes its own
				// port argument and does not read this property.
				obj.d(22);
				obj.H("ssh-ed25519,ecdsa-sha2-nistp256,ecdsa-sha2-nistp384,ecdsa-sha2-nistp521,rsa-sha2-256,rsa-sha2-512,ssh-rsa,ssh-ed448,ssh-dss,x509v3-sign-rsa,x509v3-sign-dss");
				obj.x("");
				// Timeout starts at 60; its getter reads the value back through ITimeoutSettings
				// rather than the engine's own method.
				obj.uR(60);
			}
			catch (EngineException) {
			}

			// set/verify Runtime key
			if (rtk != null) {
				// An explicit key is stored and checked right away, so the license check runs
				// during construction and rtk_pass is already true when the first method is
				// called.
				this.rtk = rtk;
				RTKCheck();
			} else if (GetHttpContext() != null && LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime) {
				// Runtime branch: LicenseManager's static context is swapped for a
				// RuntimeLicenseContext under a lock on the LicenseManager type, so other code
				// taking that lock does not see the swap. Any validation exception is ignored and
				// the returned license is not kept, so lob stays null on this path.
				lock (typeof(LicenseManager)) {
					// Saved so the finally block can put the caller's context back whatever
					// Validate does.
					LicenseContext savedLicenseContext = LicenseManager.CurrentContext;
					try {
						LicenseManager.CurrentContext = new RuntimeLicenseContext();
						// Locking stops other code from replacing CurrentContext while Validate
						// runs; only the same key object can unlock it.
						LicenseManager.LockContext(licenseManagerLock);
						LicenseManager.Validate(typeof(Sshclient), this);
					} catch (Exception) { // ignored
					} finally {
						// Unlocking has to come before the restore, because assigning
						// CurrentContext while it is locked throws InvalidOperationException.
						LicenseManager.UnlockContext(licenseManagerLock);
						LicenseManager.CurrentContext = savedLicenseContext;
					}
				}
			} else {
				// Default branch: Validate throws LicenseException when no valid license is found,
				// so construction fails here; a returned license is kept in lob for disposal.
				lob = LicenseManager.Validate(typeof(Sshclient), this);
			}
		}

		#endregion

		#region  Properties

		/// <summary>
		/// About always returns the fixed build string, and its setter discards the value, so the
		/// designer can show the property without it ever changing.
		/// </summary>
		[DefaultValue("RaldaRix 2022 - www.product.example")]
		[Editor("nsoftware.RaldaRix.AboutSshclientTypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[Description("Information about the component. Click to visit the product web page.")]
		[ParenthesizePropertyName(true)]
		public string About {
			get {
				return "RaldaRix 2022 [Build 8669]";
			}
			set {}
		}

		[Category("SSHClient")]
		[Description("Runtime license key (derived automatically from the development license).")]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		[DefaultValue("")]
		public string RuntimeLicense {
			// A cached non-empty key is returned as is; otherwise LicenseChecker.g is asked for
			// one and the result cached in rtk. A failing lookup is swallowed and a null result
			// reads as an empty string, so this getter never returns null.
			get {
				if (rtk != null && rtk.Length > 0) return rtk;
				try {
					int size = 0;
					rtk = LicenseChecker.g(92, typeof(Sshclient), ref size);
				} catch(Exception) {}
				if(rtk == null) return "";
				return rtk;
			}
			// A null or empty value leaves the current key alone. The string "-" clears it: being
			// one character long it is first stored, then replaced by null, so the next getter
			// read asks LicenseChecker again. Changing the key after RTKCheck has passed does not
			// re-run the check, because rtk_pass stays true.
			set {
				if (value != null && value.Length > 0) {
					rtk = value;
				}
				if (value == "-") rtk = null;
			}
		}

		/// <summary>
		/// Runs the license check for the current rtk only until one call returns normally. If
		/// LicenseChecker.a throws, rtk_pass stays false, the exception reaches the public method
		/// that called, and the next call checks again.
		/// </summary>
		private void RTKCheck() {
			if (!rtk_pass) {
				LicenseChecker.a(92, typeof(Sshclient), rtk);
  			  rtk_pass = true;
			}
		}

		#endregion

		#region  Methods

		/// <summary>
		/// Disposes the license first and nulls it so a repeated call does not dispose it twice,
		/// then disposes the engine.
		/// </summary>
		private void MyDispose() {
			if (lob != null) { 
				lob.Dispose(); 
				lob = null;
			}
			if (obj != null) obj.Dispose();
		}
		
		/// <summary>
		/// The finally block makes Component's own disposal, which also removes it from its
		/// container, run even when disposing the engine throws.
		/// </summary>
		protected override void Dispose(bool disposing) {
			try {
				MyDispose();
			} finally {
				base.Dispose(disposing);
			}
		}

		#endregion

		#region Events

		#region  OnConnected

		/// <summary>
		/// Every event below follows the same shape: a handler delegate, a public event, and a Fire
		/// method that builds the args and raises it.
		/// </summary>
		public delegate void OnConnectedHandler(object sender, SshclientConnectedEventArgs e);
		
		[Description("This event is fired immediately after a connection completes (or fails).")]
		public event OnConnectedHandler OnConnected;
		
		/// <summary>
		/// Builds the args only when someone has subscribed, so with no handlers nothing is read
		/// from the engine. Handlers run on the calling thread unless InvokeThrough names another
		/// SynchronizationContext, in which case InvokeEvent posts them there and blocks until they
		/// finish. A handler exception is wrapped with code -1, raised to OnError through
		/// ReportEventError and handed to the engine; it is not rethrown to the caller.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnected(int statusCode, string description) {
			if (OnConnected != null) {
				// Charset is read from the engine on every raise, so handlers that decode text see
				// the engine's current setting.
				SshclientConnectedEventArgs e = new SshclientConnectedEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.StatusCode = statusCode;
					e.Description = description;
				};
				try {
					// When the caller is already on the InvokeThrough context, the handler is
					// called directly instead of being posted to it.
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnConnected, e);
					} else OnConnected(this, e);
				}
				catch(Exception ex) {
					// The wrapped message prefixes the handler's own message. ReportEventError
					// then raises OnError with that code and text on this thread, before the
					// engine receives the wrapped exception.
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the Connected event handler: " + ex.Message);
					ReportEventError(cex);
					((IEngineBase)obj).V(cex);
				}
			}
		}

		#endregion

		#region  OnConnectionStatus

		public delegate void OnConnectionStatusHandler(object sender, SshclientConnectionStatusEventArgs e);
		
		[Description("This event is fired to indicate changes in the connection state.")]
		public event OnConnectionStatusHandler OnConnectionStatus;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {
			if (OnConnectionStatus != null) {
				SshclientConnectionStatusEventArgs e = new SshclientConnectionStatusEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.ConnectionEvent = connectionEvent;
					e.StatusCode = statusCode;
					e.Description = description;
				};
				try {
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnConnectionStatus, e);
					} else OnConnectionStatus(this, e);
				}
				catch(Exception ex) {
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + ex.Message);
					ReportEventError(cex);
					((IEngineBase)obj).V(cex);
				}
			}
		}

		#endregion

		#region  OnDisconnected

		public delegate void OnDisconnectedHandler(object sender, SshclientDisconnectedEventArgs e);
		
		[Description("This event is fired when a connection is closed.")]
		public event OnDisconnectedHandler OnDisconnected;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireDisconnected(int statusCode, string description) {
			if (OnDisconnected != null) {
				SshclientDisconnectedEventArgs e = new SshclientDisconnectedEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.StatusCode = statusCode;
					e.Description = description;
				};
				try {
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnDisconnected, e);
					} else OnDisconnected(this, e);
				}
				catch(Exception ex) {
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the Disconnected event handler: " + ex.Message);
					ReportEventError(cex);
					((IEngineBase)obj).V(cex);
				}
			}
		}

		#endregion

		#region  OnError

		public delegate void OnErrorHandler(object sender, SshclientErrorEventArgs e);
		
		[Description("Information about errors during data delivery.")]
		public event OnErrorHandler OnError;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireError(int errorCode, string description) {
			// Raised directly by whoever reports an error, not only by ReportEventError.
			if (OnError != null) {
				SshclientErrorEventArgs e = new SshclientErrorEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.ErrorCode = errorCode;
					e.Description = description;
				};
				try {
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnError, e);
					} else OnError(this, e);
				}
				catch(Exception ex) {
					// Unlike the other Fire methods, a failing OnError handler is not sent to
					// ReportEventError, which would raise OnError again with that handler's own
					// error; the wrapped exception goes only to the engine.
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
					((IEngineBase)obj).V(cex);
				}
			}
		}

		#endregion

		#region  OnLog

		public delegate void OnLogHandler(object sender, SshclientLogEventArgs e);
		
		[Description("Fires once for each log message.")]
		public event OnLogHandler OnLog;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireLog(int logLevel, string message, string logType) {
			if (OnLog != null) {
				SshclientLogEventArgs e = new SshclientLogEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.LogLevel = logLevel;
					e.Message = message;
					e.LogType = logType;
				};
				try {
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnLog, e);
					} else OnLog(this, e);
				}
				catch(Exception ex) {
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
					ReportEventError(cex);
					((IEngineBase)obj).V(cex);
				}
			}
		}

		#endregion

		#region  OnSSHChannelClosed

		public delegate void OnSSHChannelClosedHandler(object sender, SshclientSSHChannelClosedEventArgs e);
		
		[Description("Fired when a channel is closed.")]
		public event OnSSHChannelClosedHandler OnSSHChannelClosed;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHChannelClosed(string channelId) {
			if (OnSSHChannelClosed != null) {
				SshclientSSHChannelClosedEventArgs e = new SshclientSSHChannelClosedEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.ChannelId = channelId;
				};
				try {
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnSSHChannelClosed, e);
					} else OnSSHChannelClosed(this, e);
				}
				catch(Exception ex) {
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelClosed event handler: " + ex.Message);
					ReportEventError(cex);
					((IEngineBase)obj).V(cex);
				}
			}
		}

		#endregion

		#region  OnSSHChannelData

		public delegate void OnSSHChannelDataHandler(object sender, SshclientSSHChannelDataEventArgs e);
		
		[Description("Fired when the SSHHost sends channel data to the client.")]
		public event OnSSHChannelDataHandler OnSSHChannelData;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHChannelData(string channelId, byte[] channelData) {
			if (OnSSHChannelData != null) {
				SshclientSSHChannelDataEventArgs e = new SshclientSSHChannelDataEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.ChannelId = channelId;
					e.ChannelData = channelData;
				};
				try {
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnSSHChannelData, e);
					} else OnSSHChannelData(this, e);
				}
				catch(Exception ex) {
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelData event handler: " + ex.Message);
					ReportEventError(cex);
					((IEngineBase)obj).V(cex);
				}
			}
		}

		#endregion

		#region  OnSSHChannelEOF

		public delegate void OnSSHChannelEOFHandler(object sender, SshclientSSHChannelEOFEventArgs e);
		
		[Description("Fired when the remote peer signals the end of the data stream for the channel.")]
		public event OnSSHChannelEOFHandler OnSSHChannelEOF;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHChannelEOF(string channelId) {
			if (OnSSHChannelEOF != null) {
				SshclientSSHChannelEOFEventArgs e = new SshclientSSHChannelEOFEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.ChannelId = channelId;
				};
				try {
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnSSHChannelEOF, e);
					} else OnSSHChannelEOF(this, e);
				}
				catch(Exception ex) {
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelEOF event handler: " + ex.Message);
					ReportEventError(cex);
					((IEngineBase)obj).V(cex);
				}
			}
		}

		#endregion

		#region  OnSSHChannelOpened

		public delegate void OnSSHChannelOpenedHandler(object sender, SshclientSSHChannelOpenedEventArgs e);
		
		[Description("Fired when a channel is successfully opened.")]
		public event OnSSHChannelOpenedHandler OnSSHChannelOpened;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHChannelOpened(string channelId) {
			if (OnSSHChannelOpened != null) {
				SshclientSSHChannelOpenedEventArgs e = new SshclientSSHChannelOpenedEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.ChannelId = channelId;
				};
				try {
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnSSHChannelOpened, e);
					} else OnSSHChannelOpened(this, e);
				}
				catch(Exception ex) {
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelOpened event handler: " + ex.Message);
					ReportEventError(cex);
					((IEngineBase)obj).V(cex);
				}
			}
		}

		#endregion

		#region  OnSSHChannelOpenRequest

		public delegate void OnSSHChannelOpenRequestHandler(object sender, SshclientSSHChannelOpenRequestEventArgs e);
		
		[Description("Fired when a host attempts to open a new channel.")]
		public event OnSSHChannelOpenRequestHandler OnSSHChannelOpenRequest;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHChannelOpenRequest(string channelId, string service, byte[] parameters, bool[] accept) {
			if (OnSSHChannelOpenRequest != null) {
				SshclientSSHChannelOpenRequestEventArgs e = new SshclientSSHChannelOpenRequestEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.ChannelId = channelId;
					e.Service = service;
					e.Parameters = parameters;
					e.Accept = accept[0];
				};
				try {
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnSSHChannelOpenRequest, e);
					} else OnSSHChannelOpenRequest(this, e);
				}
				catch(Exception ex) {
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelOpenRequest event handler: " + ex.Message);
					ReportEventError(cex);
					((IEngineBase)obj).V(cex);
				}
				// The answer is copied back even when a handler threw, so whatever Accept held at
				// that moment is what the caller sees; with no subscriber the array is left
				// untouched.
				accept[0] = e.Accept;
			}
		}

		#endregion

		#region  OnSSHChannelReadyToSend

		public delegate void OnSSHChannelReadyToSendHandler(object sender, SshclientSSHChannelReadyToSendEventArgs e);
		
		[Description("Fired when the component is ready to send data.")]
		public event OnSSHChannelReadyToSendHandler OnSSHChannelReadyToSend;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHChannelReadyToSend(string channelId) {
			if (OnSSHChannelReadyToSend != null) {
				SshclientSSHChannelReadyToSendEventArgs e = new SshclientSSHChannelReadyToSendEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.ChannelId = channelId;
				};
				try {
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnSSHChannelReadyToSend, e);
					} else OnSSHChannelReadyToSend(this, e);
				}
				catch(Exception ex) {
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelReadyToSend event handler: " + ex.Message);
					ReportEventError(cex);
					((IEngineBase)obj).V(cex);
				}
			}
		}

		#endregion

		#region  OnSSHChannelRequest

		public delegate void OnSSHChannelRequestHandler(object sender, SshclientSSHChannelRequestEventArgs e);
		
		[Description("Fired when the SSHHost sends a channel request to the client.")]
		public event OnSSHChannelRequestHandler OnSSHChannelRequest;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHChannelRequest(string channelId, string requestType, byte[] packet, bool[] success) {
			if (OnSSHChannelRequest != null) {
				SshclientSSHChannelRequestEventArgs e = new SshclientSSHChannelRequestEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.ChannelId = channelId;
					e.RequestType = requestType;
					e.Packet = packet;
					e.Success = success[0];
				};
				try {
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnSSHChannelRequest, e);
					} else OnSSHChannelRequest(this, e);
				}
				catch(Exception ex) {
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelRequest event handler: " + ex.Message);
					ReportEventError(cex);
					((IEngineBase)obj).V(cex);
				}
				// Copied back after any handler error too, so the caller always sees the last
				// value a handler set.
				success[0] = e.Success;
			}
		}

		#endregion

		#region  OnSSHChannelRequested

		public delegate void OnSSHChannelRequestedHandler(object sender, SshclientSSHChannelRequestedEventArgs e);
		
		[Description("Fired if the SSHChannelRequest was successful, any further processing for the channel request should be done here.")]
		public event OnSSHChannelRequestedHandler OnSSHChannelRequested;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHChannelRequested(string channelId, string requestType, byte[] packet) {
			if (OnSSHChannelRequested != null) {
				SshclientSSHChannelRequestedEventArgs e = new SshclientSSHChannelRequestedEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.ChannelId = channelId;
					e.RequestType = requestType;
					e.Packet = packet;
				};
				try {
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnSSHChannelRequested, e);
					} else OnSSHChannelRequested(this, e);
				}
				catch(Exception ex) {
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHChannelRequested event handler: " + ex.Message);
					ReportEventError(cex);
					((IEngineBase)obj).V(cex);
				}
			}
		}

		#endregion

		#region  OnSSHCustomAuth

		public delegate void OnSSHCustomAuthHandler(object sender, SshclientSSHCustomAuthEventArgs e);
		
		[Description("Fired when the component is doing custom authentication.")]
		public event OnSSHCustomAuthHandler OnSSHCustomAuth;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHCustomAuth(string[] packet) {
			if (OnSSHCustomAuth != null) {
				SshclientSSHCustomAuthEventArgs e = new SshclientSSHCustomAuthEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.Packet = packet[0];
				};
				try {
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnSSHCustomAuth, e);
					} else OnSSHCustomAuth(this, e);
				}
				catch(Exception ex) {
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + ex.Message);
					ReportEventError(cex);
					((IEngineBase)obj).V(cex);
				}
				// Written back even when the handler failed, so the caller always reads e.Packet's
				// last value.
				packet[0] = e.Packet;
			}
		}

		#endregion

		#region  OnSSHKeyboardInteractive

		public delegate void OnSSHKeyboardInteractiveHandler(object sender, SshclientSSHKeyboardInteractiveEventArgs e);
		
		[Description("Fired when the component receives a request for user input from the server.")]
		public event OnSSHKeyboardInteractiveHandler OnSSHKeyboardInteractive;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) {
			if (OnSSHKeyboardInteractive != null) {
				SshclientSSHKeyboardInteractiveEventArgs e = new SshclientSSHKeyboardInteractiveEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.Name = name;
					e.Instructions = instructions;
					e.Prompt = prompt;
					e.Response = response[0];
					e.EchoResponse = echoResponse;
				};
				try {
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnSSHKeyboardInteractive, e);
					} else OnSSHKeyboardInteractive(this, e);
				}
				catch(Exception ex) {
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + ex.Message);
					ReportEventError(cex);
					((IEngineBase)obj).V(cex);
				}
				// The handler's reply replaces element 0 even when the handler threw; with no
				// subscriber the array keeps its original value.
				response[0] = e.Response;
			}
		}

		#endregion

		#region  OnSSHServerAuthentication

		public delegate void OnSSHServerAuthenticationHandler(object sender, SshclientSSHServerAuthenticationEventArgs e);
		
		[Description("Fired after the server presents its public key to the client.")]
		public event OnSSHServerAuthenticationHandler OnSSHServerAuthentication;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) {
			if (OnSSHServerAuthentication != null) {
				SshclientSSHServerAuthenticationEventArgs e = new SshclientSSHServerAuthenticationEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.HostKey = hostKey;
					e.Fingerprint = fingerprint;
					e.KeyAlgorithm = keyAlgorithm;
					e.CertSubject = certSubject;
					e.CertIssuer = certIssuer;
					e.Status = status;
					e.Accept = accept[0];
				};
				try {
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnSSHServerAuthentication, e);
					} else OnSSHServerAuthentication(this, e);
				}
				catch(Exception ex) {
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + ex.Message);
					ReportEventError(cex);
					((IEngineBase)obj).V(cex);
				}
				// Copied back after any handler error, so the caller reads whatever Accept held
				// when the handlers stopped.
				accept[0] = e.Accept;
			}
		}

		#endregion

		#region  OnSSHStatus

		public delegate void OnSSHStatusHandler(object sender, SshclientSSHStatusEventArgs e);
		
		[Description("Shows the progress of the secure connection.")]
		public event OnSSHStatusHandler OnSSHStatus;
		
		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHStatus(string message) {
			if (OnSSHStatus != null) {
				SshclientSSHStatusEventArgs e = new SshclientSSHStatusEventArgs();{
					e.Charset = ((IEngineBase)obj).H();
					e.Message = message;
				};
				try {
					if (InvokeThrough != null && InvokeThrough != SynchronizationContext.Current) {
						InvokeEvent(OnSSHStatus, e);
					} else OnSSHStatus(this, e);
				}
				catch(Exception ex) {
					EngineException cex = new EngineException(ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + ex.Message);
					ReportEventError(cex);
					((IEngineBase)obj).V(cex);
				}
			}
		}

		#endregion

		/// <summary>
		/// Raises OnError directly on the current thread, without InvokeThrough, using the wrapped
		/// exception's code and text from its i and c accessors; Charset is left unset on these
		/// args.
		/// </summary>
		private void ReportEventError(EngineException ce) {
			if (OnError != null) {
				SshclientErrorEventArgs e = new SshclientErrorEventArgs();
				e.ErrorCode = ce.i();
				e.Description = ce.c();
				OnError(this, e);
			}
		}

		/// <summary>
		/// Backing field for InvokeThrough; null means every handler runs on whichever thread calls
		/// a Fire method.
		/// </summary>
		SynchronizationContext invoker;
		
		[Description("If set to a valid Control, all event calls are synchronized through it.")]
		[DefaultValue(null)]
		[Browsable(true)]
		public System.Threading.SynchronizationContext InvokeThrough {
			get { return invoker; }
			set { invoker = value; }
		}

		/// <summary>
		/// Posts the handler call to InvokeThrough and keeps this thread waiting until the posted
		/// callback has run, so Fire methods can read answers back from the same args object
		/// afterwards. The lock on syncObj lets only one marshalled event be in flight at a time.
		/// Fire methods call this only when InvokeThrough differs from the current context.
		/// </summary>
		private void InvokeEvent(Delegate onEventDelegate, object onEventArgs) {
			lock (syncObj) {
				bool finished = false;
				Exception error = null;
				// Inside the lambda, obj is Post's state argument, which is null and shadows the
				// engine field; the handler is reached through this and onEventArgs instead.
				invoker.Post(obj => {
					try {
					  // DynamicInvoke wraps a handler exception in TargetInvocationException. The
					  // handler's own exception is thrown again on the waiting thread, so the
					  // catch blocks in the Fire* methods see errors from a marshalled handler.
					  onEventDelegate.DynamicInvoke(new object[] {this, onEventArgs});
					} catch (Exception ex) {
						error = ex.InnerException ?? ex;
					} finally {
						// Set in finally, so the wait below ends whether the handler returned or
						// threw.
						finished = true;
					}
				}, null);

				// Repeats until the posted callback has set finished, calling BufferPool.i with
				// syncObj and 10 on each pass.
				while (!finished) {
					BufferPool.i(syncObj, 10);
				}
				// The handler's error is thrown on this thread only after the wait, so the calling
				// Fire method's catch block handles it as if the handler had run directly.
				if (error != null) throw error;
			}
		}
		#endregion
		#region  Object Model Properties

		[Browsable(false)]
		[Description("Gets or sets an object that can be used to synchronize access to this component.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SyncRoot {
			// SyncRoot reads and writes the engine's lock object directly, with no EngineException
			// conversion, unlike the properties below.
			get { return ((IEngineBase)obj).i(); }
			set { obj.Xs(value); }
		}

		[Category("SSHClient")]
		[Description("A collection of currently open channels.")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public SSHChannelMap Channels {
			// Property accessors convert EngineException to RaldaRixSshclientException. Other
			// exception types pass through unchanged.
			get {
				try {
					// Each read wraps the engine's current channel collection in a new
					// SSHChannelMap, so two reads give two separate wrapper objects.
					return new SSHChannelMap(obj.cG());
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}
		
		[Category("SSHClient")]
		[Description("This shows whether the component is connected.")]
		[DefaultValue(false)]
		[Browsable(false)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Connected {
			get {
				try {
					return obj.uY();
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					// The setter forwards the bool unchanged; this class adds no step of its own
					// around connecting or disconnecting through it.
					obj.uf(value);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}
		
		[Category("SSHClient")]
		[Description("A set of properties related to firewall access.")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Firewall Firewall {
			get {
				try {
					// A null engine handle reads as null; otherwise a new Firewall wrapper is
					// built on each read.
					FirewallHandle ret = obj.uX();
					return ret == null ? null : new Firewall(ret);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					// null passes through as null; any other value hands the engine the handle
					// returned by Unwrap.
					obj.uw(value == null ? null : value.Unwrap());
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}

		/// <summary>
		/// Found by the designer's ShouldSerialize naming pattern although private; Firewall is
		/// written out only when the getter returns non-null, and the test itself builds a wrapper
		/// and can throw the converted exception.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeFirewall() {
			return (this.Firewall != null);
		}
		
		[Category("SSHClient")]
		[Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string LocalHost {
			get {
				try {
					return obj.uu();
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					obj.uN(value);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}
		
		[Category("SSHClient")]
		[Description("The TCP port in the local host where the component binds.")]
		[DefaultValue(0)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int LocalPort {
			get {
				try {
					return obj.uh();
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					obj.uC(value);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}
		
		[Category("SSHClient")]
		[Description("Instructs the component to accept the server host key that matches the supplied key.")]
		[Browsable(true)]
		[Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Certificate SSHAcceptServerHostKey { 
			get {
				try {
					// Same null-in, null-out wrapping as Firewall, over the engine's accepted host
					// key slot.
					CertificateData ret = obj.H();
					return ret == null ? null : new Certificate(ret);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					obj.d(value == null ? null : value.Unwrap());
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}

		/// <summary>
		/// The host key is serialized only when one is set; reading it here goes through the getter
		/// and its wrapper.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSHAcceptServerHostKey() { 
			return SSHAcceptServerHostKey != null;
		}
		
		[Category("SSHClient")]
		[Description("The authentication method to be used the component when calling SSHLogon .")]
		[DefaultValue(SshclientSSHAuthModes.amPassword)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public SshclientSSHAuthModes SSHAuthMode {
			get {
				try {
					// The engine's int is cast straight to the enum with no range check, so a
					// number with no enum member comes back as an unnamed enum value; the setter
					// likewise sends any enum value as its int.
					return (SshclientSSHAuthModes) obj.d();
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					obj.g((int) value);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}
		
		[Category("SSHClient")]
		[Description("A certificate to be used for authenticating the SSHUser .")]
		[Browsable(true)]
		[Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Certificate SSHCert { 
			get {
				try {
					// Same wrapping as SSHAcceptServerHostKey, over a different engine slot for
					// the client's own certificate.
					CertificateData ret = obj.cI();
					return ret == null ? null : new Certificate(ret);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					obj.pW(value == null ? null : value.Unwrap());
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}

		/// <summary>
		/// Serialized only when a certificate is set, following the same pattern as the other
		/// ShouldSerialize methods.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSHCert() { 
			return SSHCert != null;
		}
		
		[Category("SSHClient")]
		[Description("A comma-separated list containing all allowable compression algorithms.")]
		[DefaultValue("none,zlib")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHCompressionAlgorithms {
			get {
				try {
					// Comma-separated list seeded in the constructor; the string is passed through
					// untouched, with no parsing or validation here.
					return ((IAlgorithmSettings)obj).o();
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					((IAlgorithmSettings)obj).V(value);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}
		
		[Category("SSHClient")]
		[Description("A comma-separated list containing all allowable encryption algorithms.")]
		[DefaultValue("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHEncryptionAlgorithms {
			get {
				try {
					// Getter and setter both go through IAlgorithmSettings; the default list is
					// seeded in the constructor.
					return ((IAlgorithmSettings)obj).d();
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					((IAlgorithmSettings)obj).y(value);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}
		
		[Category("SSHClient")]
		[Description("The address of the SSH host.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHHost {
			get {
				try {
					// Starts empty from the constructor; SSHLogon receives its host as an argument
					// and does not go through this setter.
					return ((IAlgorithmSettings)obj).H();
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					((IAlgorithmSettings)obj).r(value);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}
		
		[Category("SSHClient")]
		[Description("A comma-separated list containing all allowable key exchange algorithms.")]
		[DefaultValue("curve25519-sha256,curve25519-sha256@libssh.org,diffie-hellman-group-exchange-sha256,diffie-hellman-group14-sha256,diffie-hellman-group16-sha512,diffie-hellman-group18-sha512,ecdh-sha2-nistp256,ecdh-sha2-nistp384,ecdh-sha2-nistp521,diffie-hellman-group-exchange-sha1,diffie-hellman-group14-sha1,diffie-hellman-group1-sha1,gss-group14-sha256-toWM5Slw5Ew8Mqkay+al2g==,gss-group16-sha512-toWM5Slw5Ew8Mqkay+al2g==,gss-nistp256-sha256-toWM5Slw5Ew8Mqkay+al2g==,gss-curve25519-sha256-toWM5Slw5Ew8Mqkay+al2g==,gss-group14-sha1-toWM5Slw5Ew8Mqkay+al2g==,gss-gex-sha1-toWM5Slw5Ew8Mqkay+al2g==")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHKeyExchangeAlgorithms {
			get {
				try {
					// Read and written through IAlgorithmSettings like the other lists; the string
					// is kept exactly as given.
					return ((IAlgorithmSettings)obj).m();
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					((IAlgorithmSettings)obj).x(value);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}
		
		[Category("SSHClient")]
		[Description("A comma-separated list containing all allowable message authentication algorithms.")]
		[DefaultValue("hmac-sha2-256,hmac-sha2-512,hmac-sha1,hmac-md5,hmac-ripemd160,hmac-sha1-96,hmac-md5-96,hmac-sha2-256-96,hmac-sha2-512-96,hmac-ripemd160-96,hmac-sha2-256-etm@openssh.com,hmac-sha2-512-etm@openssh.com,umac-64@openssh.com,umac-64-etm@openssh.com,umac-128@openssh.com,umac-128-etm@openssh.com")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHMacAlgorithms {
			get {
				try {
					// The getter reads through IAlgorithmSettings while the setter calls the
					// engine's own method; both act on the same engine object.
					return ((IAlgorithmSettings)obj).a();
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					obj.g(value);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}
		
		[Category("SSHClient")]
		[Description("The password for SSH password-based authentication.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHPassword {
			get {
				try {
					return obj.b();
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					obj.y(value);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}
		
		[Category("SSHClient")]
		[Description("The port on the SSH server where the SSH service is running; by default, 22.")]
		[DefaultValue(22)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int SSHPort {
			get {
				try {
					// Starts at 22 from the constructor's default call.
					return obj.P();
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					obj.d(value);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}
		
		[Category("SSHClient")]
		[Description("A comma-separated list containing all allowable public key algorithms for the SSH server's public key.")]
		[DefaultValue("ssh-ed25519,ecdsa-sha2-nistp256,ecdsa-sha2-nistp384,ecdsa-sha2-nistp521,rsa-sha2-256,rsa-sha2-512,ssh-rsa,ssh-ed448,ssh-dss,x509v3-sign-rsa,x509v3-sign-dss")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHPublicKeyAlgorithms {
			get {
				try {
					return obj.r();
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					obj.H(value);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}
		
		[Category("SSHClient")]
		[Description("The username for SSH authentication.")]
		[DefaultValue("")]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHUser {
			get {
				try {
					return obj.a();
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					obj.x(value);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}
		
		[Category("SSHClient")]
		[Description("A timeout for the component.")]
		[DefaultValue(60)]
		[Browsable(true)]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int Timeout {
			get {
				try {
					// Starts at 60 from the constructor; the getter uses ITimeoutSettings and the
					// setter the engine's own method.
					return ((ITimeoutSettings)obj).L();
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
			set {
				try {
					obj.uR(value);
				}
				catch(EngineException e) {
					throw new RaldaRixSshclientException(e);
				}
			}
		}
		
		#endregion

		#region  Object Model Methods

		/// <summary>
		/// Like every method below, it runs RTKCheck first, then makes one engine call and converts
		/// an EngineException into the component's own exception. RTKCheck sits outside the try, so
		/// a license failure reaches the caller unconverted, and other exception types pass through
		/// too.
		/// </summary>
		public void ChangeRecordLength(string channelId, int recordLength) {
			RTKCheck();
			try {
				obj.g(channelId, recordLength);
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		public void CloseChannel(string channelId) {
			RTKCheck();
			try {
				obj.px(channelId);
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		/// <summary>
		/// Answers a few fixed keys itself and forwards everything else to the engine as a
		/// configuration string.
		/// </summary>
		public string Config(string configurationString) {
			// The four fixed keys are matched exactly and case-sensitively, are answered without a
			// license check and never reach the engine.
			if (configurationString == "NodeID") return NodeIdentifier.V();
			if (configurationString == "BuildInfo") return "22.0.8669";
			if (configurationString == "MajorVersion") return "22";
			// Passes the current rtk, which is still null when no key was given or fetched yet.
			if (configurationString == "LicenseInfo") return LicenseChecker.L(92, typeof(Sshclient), rtk, "");
			// Matches the setting name case-insensitively after leading whitespace, but looks for
			// '=' in the untrimmed string. For " usefipscompliantapi=true" the trimmed text starts
			// with the name and '=' sits at index 20, so LicenseChecker.J runs before the string
			// is forwarded; without any '=' it is forwarded without that call.
			if (configurationString != null && configurationString.TrimStart().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) {
				LicenseChecker.J(rtk);
			}
			// Everything else, including a null string, is license-checked and then forwarded, and
			// the engine's answer is returned as is.
			RTKCheck();
			try {
				return obj.XO(configurationString);
			} catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		public void Connect() {
			RTKCheck();
			try {
				obj.Ax();
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		/// <summary>
		/// DecodePacket and EncodePacket both leave the work to the engine; this class neither
		/// encodes nor decodes.
		/// </summary>
		public byte[] DecodePacket(string encodedPacket) {
			RTKCheck();
			try {
				return obj.pH(encodedPacket);
			} catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		public void Disconnect() {
			RTKCheck();
			try {
				obj.AT();
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		/// <summary>
		/// Hands control to the engine's event processing; any Fire method it triggers runs inside
		/// this call.
		/// </summary>
		public void DoEvents() {
			RTKCheck();
			try {
				obj.Xv();
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		public string EncodePacket(byte[] packet) {
			RTKCheck();
			try {
				return obj.pg(packet);
			} catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		public void ExchangeKeys() {
			RTKCheck();
			try {
				obj.uE();
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		/// <summary>
		/// GetSSHParam returns the field as a string; GetSSHParamBytes asks a different engine
		/// method for the same payload and field and returns bytes.
		/// </summary>
		public string GetSSHParam(byte[] payload, string field) {
			RTKCheck();
			try {
				return obj.c(payload, field);
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		public byte[] GetSSHParamBytes(byte[] payload, string field) {
			RTKCheck();
			try {
				return obj.a(payload, field);
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		/// <summary>
		/// Returns the engine's string result for the requested channel type unchanged.
		/// </summary>
		public string OpenChannel(string channelType) {
			RTKCheck();
			try {
				return obj.T(channelType);
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		public string OpenTcpIpChannel(string destHost, int destPort, string srcHost, int srcPort) {
			RTKCheck();
			try {
				return obj.S(destHost, destPort, srcHost, srcPort);
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		public void OpenTerminal(string channelId, string terminalType, int width, int height, bool usePixels, string modes) {
			RTKCheck();
			try {
				obj.g(channelId, terminalType, width, height, usePixels, modes);
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		public void Reset() {
			RTKCheck();
			try {
				obj.Xz();
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		public void SendBytes(string channelId, byte[] data) {
			RTKCheck();
			try {
				obj.m(channelId, data);
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		/// <summary>
		/// Passes the result of ArrayHelper.q on data, offset and lenData to the same engine call
		/// as the two-argument overload.
		/// </summary>
		public void SendBytes(string channelId, byte[] data, int offset, int lenData) {
			RTKCheck();
			try {
				obj.m(channelId, ArrayHelper.q(data, offset, lenData));
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		/// <summary>
		/// SendChannelData and SendText reach the engine through IAlgorithmSettings, while
		/// SendBytes uses the engine's own method; the text form leaves any encoding to the engine.
		/// </summary>
		public void SendChannelData(string channelId, byte[] data) {
			RTKCheck();
			try {
				((IAlgorithmSettings)obj).J(channelId, data);
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		public void SendSSHPacket(string channelId, int packetType, byte[] payload) {
			RTKCheck();
			try {
				obj.n(channelId, packetType, payload);
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		public void SendText(string channelId, string text) {
			RTKCheck();
			try {
				((IAlgorithmSettings)obj).S(channelId, text);
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		/// <summary>
		/// Returns the payload the engine builds from the field type and value; nothing in this
		/// class changes the payload argument.
		/// </summary>
		public byte[] SetSSHParam(byte[] payload, string fieldType, string fieldValue) {
			RTKCheck();
			try {
				return obj.q(payload, fieldType, fieldValue);
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		public void SSHLogoff() {
			RTKCheck();
			try {
				obj.pD();
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		/// <summary>
		/// The parameters shadow the SSHHost and SSHPort properties inside this method; both go
		/// straight to the engine and the property setters are not called.
		/// </summary>
		public void SSHLogon(string SSHHost, int SSHPort) {
			RTKCheck();
			try {
				obj.n(SSHHost, SSHPort);
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		public void StartService(string channelId, string service, string parameter) {
			RTKCheck();
			try {
				obj.S(channelId, service, parameter);
			}
			catch(EngineException e) {
				throw new RaldaRixSshclientException(e);
			}
		}
		#endregion

	}

	#region  Event Handler Arg Classes
	/// <summary>
	/// The args classes are plain holders filled by the matching Fire method; Charset is the
	/// engine's charset at raise time, and only the channel data args use it here.
	/// </summary>
	public class SshclientConnectedEventArgs : EventArgs {
		private int _StatusCode;
		private string _Description;

		public int StatusCode { get { return _StatusCode; } set { _StatusCode = value; } }

		public string Description { get { return _Description; } set { _Description = value; } }

		public string Charset { get; set; }

	}
	
	public class SshclientConnectionStatusEventArgs : EventArgs {
		private string _ConnectionEvent;
		private int _StatusCode;
		private string _Description;

		public string ConnectionEvent { get { return _ConnectionEvent; } set { _ConnectionEvent = value; } }

		public int StatusCode { get { return _StatusCode; } set { _StatusCode = value; } }

		public string Description { get { return _Description; } set { _Description = value; } }

		public string Charset { get; set; }

	}
	
	public class SshclientDisconnectedEventArgs : EventArgs {
		private int _StatusCode;
		private string _Description;

		public int StatusCode { get { return _StatusCode; } set { _StatusCode = value; } }

		public string Description { get { return _Description; } set { _Description = value; } }

		public string Charset { get; set; }

	}
	
	public class SshclientErrorEventArgs : EventArgs {
		private int _ErrorCode;
		private string _Description;

		public int ErrorCode { get { return _ErrorCode; } set { _ErrorCode = value; } }

		public string Description { get { return _Description; } set { _Description = value; } }

		public string Charset { get; set; }

	}
	
	public class SshclientLogEventArgs : EventArgs {
		private int _LogLevel;
		private string _Message;
		private string _LogType;

		public int LogLevel { get { return _LogLevel; } set { _LogLevel = value; } }

		public string Message { get { return _Message; } set { _Message = value; } }

		public string LogType { get { return _LogType; } set { _LogType = value; } }

		public string Charset { get; set; }

	}
	
	public class SshclientSSHChannelClosedEventArgs : EventArgs {
		private string _ChannelId;

		public string ChannelId { get { return _ChannelId; } set { _ChannelId = value; } }

		public string Charset { get; set; }

	}
	
	public class SshclientSSHChannelDataEventArgs : EventArgs {
		private string _ChannelId;
		private byte[] _ChannelData;

		public string ChannelId { get { return _ChannelId; } set { _ChannelId = value; } }

		public byte[] ChannelData { get { return _ChannelData; } set { _ChannelData = value; } }
		String _ChannelData_tmpstr;
		/// <summary>
		/// Decodes ChannelData with the encoding Charset names on first read and caches the string;
		/// a null ChannelData reads as null. Charset must name an encoding Encoding.GetEncoding
		/// accepts, which holds when the Fire method has filled it from the engine.
		/// </summary>
		public String ChannelDataStr {
			get { 
				if (_ChannelData == null)
					return null;
				if (_ChannelData_tmpstr == null)
					_ChannelData_tmpstr = Encoding.GetEncoding(Charset).GetString(_ChannelData);
				return _ChannelData_tmpstr;
			}
			// Encodes the string with the same charset into ChannelData; a null value makes
			// GetBytes throw ArgumentNullException.
			set { 
				_ChannelData = Encoding.GetEncoding(Charset).GetBytes(value);
			}
		}

		public string Charset { get; set; }

	}
	
	public class SshclientSSHChannelEOFEventArgs : EventArgs {
		private string _ChannelId;

		public string ChannelId { get { return _ChannelId; } set { _ChannelId = value; } }

		public string Charset { get; set; }

	}
	
	public class SshclientSSHChannelOpenedEventArgs : EventArgs {
		private string _ChannelId;

		public string ChannelId { get { return _ChannelId; } set { _ChannelId = value; } }

		public string Charset { get; set; }

	}
	
	/// <summary>
	/// Accept is the only field FireSSHChannelOpenRequest copies back to its caller after the
	/// handlers run.
	/// </summary>
	public class SshclientSSHChannelOpenRequestEventArgs : EventArgs {
		private string _ChannelId;
		private string _Service;
		private byte[] _Parameters;
		private bool _Accept;

		public string ChannelId { get { return _ChannelId; } set { _ChannelId = value; } }

		public string Service { get { return _Service; } set { _Service = value; } }

		public byte[] Parameters { get { return _Parameters; } set { _Parameters = value; } }

		public bool Accept { get { return _Accept; } set { _Accept = value; } }

		public string Charset { get; set; }

	}
	
	public class SshclientSSHChannelReadyToSendEventArgs : EventArgs {
		private string _ChannelId;

		public string ChannelId { get { return _ChannelId; } set { _ChannelId = value; } }

		public string Charset { get; set; }

	}
	
	/// <summary>
	/// Success is the only field FireSSHChannelRequest copies back; the packet bytes are the
	/// caller's array.
	/// </summary>
	public class SshclientSSHChannelRequestEventArgs : EventArgs {
		private string _ChannelId;
		private string _RequestType;
		private byte[] _Packet;
		private bool _Success;

		public string ChannelId { get { return _ChannelId; } set { _ChannelId = value; } }

		public string RequestType { get { return _RequestType; } set { _RequestType = value; } }

		public byte[] Packet { get { return _Packet; } set { _Packet = value; } }

		public bool Success { get { return _Success; } set { _Success = value; } }

		public string Charset { get; set; }

	}
	
	public class SshclientSSHChannelRequestedEventArgs : EventArgs {
		private string _ChannelId;
		private string _RequestType;
		private byte[] _Packet;

		public string ChannelId { get { return _ChannelId; } set { _ChannelId = value; } }

		public string RequestType { get { return _RequestType; } set { _RequestType = value; } }

		public byte[] Packet { get { return _Packet; } set { _Packet = value; } }

		public string Charset { get; set; }

	}
	
	/// <summary>
	/// Packet is both input and output: FireSSHCustomAuth copies its final value back to the
	/// caller.
	/// </summary>
	public class SshclientSSHCustomAuthEventArgs : EventArgs {
		private string _Packet;

		public string Packet { get { return _Packet; } set { _Packet = value; } }

		public string Charset { get; set; }

	}
	
	/// <summary>
	/// Response is copied back to the caller after the handlers run; Name, Instructions, Prompt and
	/// EchoResponse are input only.
	/// </summary>
	public class SshclientSSHKeyboardInteractiveEventArgs : EventArgs {
		private string _Name;
		private string _Instructions;
		private string _Prompt;
		private string _Response;
		private bool _EchoResponse;

		public string Name { get { return _Name; } set { _Name = value; } }

		public string Instructions { get { return _Instructions; } set { _Instructions = value; } }

		public string Prompt { get { return _Prompt; } set { _Prompt = value; } }

		public string Response { get { return _Response; } set { _Response = value; } }

		public bool EchoResponse { get { return _EchoResponse; } set { _EchoResponse = value; } }

		public string Charset { get; set; }

	}
	
	/// <summary>
	/// Accept is copied back to the caller after the handlers run; the host key and certificate
	/// fields are input only.
	/// </summary>
	public class SshclientSSHServerAuthenticationEventArgs : EventArgs {
		private byte[] _HostKey;
		private string _Fingerprint;
		private string _KeyAlgorithm;
		private string _CertSubject;
		private string _CertIssuer;
		private string _Status;
		private bool _Accept;

		public byte[] HostKey { get { return _HostKey; } set { _HostKey = value; } }

		public string Fingerprint { get { return _Fingerprint; } set { _Fingerprint = value; } }

		public string KeyAlgorithm { get { return _KeyAlgorithm; } set { _KeyAlgorithm = value; } }

		public string CertSubject { get { return _CertSubject; } set { _CertSubject = value; } }

		public string CertIssuer { get { return _CertIssuer; } set { _CertIssuer = value; } }

		public string Status { get { return _Status; } set { _Status = value; } }

		public bool Accept { get { return _Accept; } set { _Accept = value; } }

		public string Charset { get; set; }

	}
	
	public class SshclientSSHStatusEventArgs : EventArgs {
		private string _Message;

		public string Message { get { return _Message; } set { _Message = value; } }

		public string Charset { get; set; }

	}
	
	#endregion
}
