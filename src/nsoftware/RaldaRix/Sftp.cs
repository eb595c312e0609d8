namespace nsoftware.RaldaRix {
	using System;
	using System.IO;
	using System.ComponentModel;
	using System.Runtime.CompilerServices;
	using System.Threading;

	using SshClient;
	#region Sftp Class
	/// <summary>The Sftp component is used to perform SSH secure file transfers.</summary>
	[DefaultEvent("OnTransfer")]
	[LicenseProvider(typeof(nsoftware.RaldaRix.SftpExtraValues))]
	public class Sftp : Component, SshClient.ISftpEvents, SshClient.IScpConfiguration
	{
		#region Private Fields

		private SshClient.SftpEngine obj = null;
		private object syncObj;
		private string rtk;
		private System.ComponentModel.License license = null;

		private OnConnectedHandler connectedHandler = null;
		private OnConnectionStatusHandler connectionStatusHandler = null;
		private OnDirListHandler dirListHandler = null;
		private OnDisconnectedHandler disconnectedHandler = null;
		private OnEndTransferHandler endTransferHandler = null;
		private OnErrorHandler errorHandler = null;
		private OnLogHandler logHandler = null;
		private OnSSHCustomAuthHandler sshCustomAuthHandler = null;
		private OnSSHKeyboardInteractiveHandler sshKeyboardInteractiveHandler = null;
		private OnSSHServerAuthenticationHandler sshServerAuthenticationHandler = null;
		private OnSSHStatusHandler sshStatusHandler = null;
		private OnStartTransferHandler startTransferHandler = null;
		private OnTransferHandler transferHandler = null;
		private static readonly object licenseManagerLock = new object();
		private static object httpCtx = null;



		/// <summary>
		/// Any exception while locating a context is treated as "no context", so the constructor
		/// falls through to the default licensing path.
		/// </summary>
		private static object GetHttpContext()
		{
			try { return httpCtx != null ? httpCtx : GetHttpContextBase(); }
			catch { return null; }
		}

		private static object GetHttpContextBase()
		{
			return null;
		}

		/// <summary>
		/// The SynchronizationContext object that all events will be synchronized through.
		/// </summary>
		private SynchronizationContext invoker;

		#endregion

		#region Property Accessors
		#region Construction

		#region Constructors
		public Sftp() : this((IContainer)null, (string)null) {}
		public Sftp(string rtk) : this((IContainer)null, rtk) {}
		public Sftp(IContainer container) : this(container, (string)null) {}
		bool rtk_pass = false;
		public Sftp(IContainer container, string rtk)
		{
			// Registering with the container first means the container disposes this instance even
			// if a later step throws.
			if (container != null)
				container.Add(this);
			// Engine defaults are applied in one block. An EngineException from any setter is
			// swallowed, leaving later defaults unset while the component is still constructed.
			try
			{
				syncObj = new object();
				obj = new SftpEngine(this, syncObj);
				((IEngineBase)obj).SetProductName("RaldaRix");
				((IEngineBase)obj).SetBuildNumber("8669");
				obj.SetLocalFile("");
				obj.SetLocalPort(0);
				obj.SetOverwrite(false);
				obj.SetRemoteFile("");
				obj.SetRemotePath("");
				// The DefaultValue attributes on the public properties repeat these values: 22,
				// 60, "none,zlib", the algorithm list, and the empty strings. Keep both in step,
				// or the designer will serialize, or drop, values that differ from what the engine
				// actually starts with.
				obj.SetSSHAuthMode(2);
				((IAlgorithmSettings)obj).SetCompressionAlgorithms("none,zlib");
				((IAlgorithmSettings)obj).SetEncryptionAlgorithms("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
				((IAlgorithmSettings)obj).SetSSHHost("");
				obj.SetSSHPassword("");
				obj.SetSSHPort(22);
				obj.SetSSHUser("");
				obj.SetStartByte(0L);
				obj.SetTimeout(60);
			}
			catch (EngineException) {}
			// An explicit runtime key takes priority over LicenseManager validation. RTKCheck runs
			// here so a bad key fails at construction rather than at the first method call.
			if (rtk != null) { this.rtk = rtk; RTKCheck(); }
			else if (GetHttpContext() != null && LicenseManager.CurrentContext.UsageMode == LicenseUsageMode.Runtime) {
				// The global LicenseManager context is swapped, so this lock keeps two
				// constructors from interleaving the swap and restore.
				lock (typeof(LicenseManager)) {
					// The caller's context is saved so the finally block can restore it. Leaving
					// RuntimeLicenseContext installed would change licensing for every other
					// component in the process.
					LicenseContext ctx = LicenseManager.CurrentContext;
					try
					{
						LicenseManager.CurrentContext = new RuntimeLicenseContext();
						// LockContext stops other code from replacing CurrentContext during
						// Validate. It is paired with UnlockContext using the same key object in
						// finally.
						LicenseManager.LockContext(licenseManagerLock);
						LicenseManager.Validate(typeof(Sftp), this);
					}
					catch (System.Exception) {}
					finally
					{
						LicenseManager.UnlockContext(licenseManagerLock);
						LicenseManager.CurrentContext = ctx;
					}
				}
			}
			else license = LicenseManager.Validate(typeof(Sftp), this);
		}
		#endregion

		#region Design Time Properties
		[Editor("nsoftware.RaldaRix.AboutSftpTypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[DefaultValue("RaldaRix 2022 - www.vendor.example")]
		[ParenthesizePropertyName(true)]
		[Description("Information about the component. Click to visit the product web page.")]
		public string About { get { return "RaldaRix 2022 [Build 8669]"; } set { } }
		[Browsable(false)]
		[Category("SFTP")]
		[DefaultValue("")]
		[Description("Runtime license key (derived automatically from the development license).")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public string RuntimeLicense
		{
			// The key is derived lazily on first read and cached in rtk. A failure during
			// derivation is swallowed, and the getter then returns the empty string rather than
			// null.
			get { if (rtk != null && rtk.Length > 0) return rtk; try { int c = 0; rtk = LicenseChecker.GetRuntimeLicense(17, typeof(Sftp), ref c); } catch (System.Exception) {} return rtk != null ? rtk : ""; }
			// Null or empty values are ignored and leave the current key in place. Only the
			// literal "-" clears it, which lets the next get derive a key again.
			set { if (value != null && value.Length > 0) { rtk = value; } if (value == "-") rtk = null; }
		}

		/// <summary>
		/// The check runs at most once per instance. The flag is set only after Check returns, so a
		/// failed check throws and is retried on the next call.
		/// </summary>
		private void RTKCheck() {
			if (!rtk_pass) {
			
				LicenseChecker.Check(17, typeof(Sftp), rtk);
				rtk_pass = true;
			}		}

		#endregion

		#endregion

		#region Disposer

		/// <summary>
		/// license is nulled after disposal so a second Dispose call does not dispose it twice. The
		/// engine reference is kept.
		/// </summary>
		private void MyDispose()
		{
			if (this.license != null) { this.license.Dispose(); this.license = null; }
			if (this.obj != null) this.obj.Dispose();
		}

		protected override void Dispose( bool disposing )
		{
			// MyDispose runs inside try so that base.Dispose, which removes the component from its
			// container, still runs if the engine's Dispose throws.
			try { MyDispose(); }
			finally { base.Dispose( disposing ); }
		}
		#endregion

		#region Events

		#region OnConnected

		public delegate void OnConnectedHandler(object sender, SftpConnectedEventArgs e);

		[Description("This event is fired immediately after a connection completes (or fails).")] 
		public event OnConnectedHandler OnConnected
		{
			// Synchronized add and remove lock on this instance, so handler lists can change from
			// any thread. The Fire methods read the field without that lock, so a handler removed
			// concurrently may still be called once.
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {  connectedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {  connectedHandler -= value; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnected(int statusCode, string description)
		{
			if (this.connectedHandler != null)
			{
				SftpConnectedEventArgs e = new SftpConnectedEventArgs();
				// Charset is fetched from the engine on every firing, so a change to the engine's
				// charset between events is reflected in the next args object.
				e.Charset = ((IEngineBase)this.obj).GetCharset();
				e._StatusCode = statusCode;
				e._Description = description;
				try {
    					// Handlers are marshalled only when a context is set and the current
    					// thread is not already on it. Otherwise they run inline on the calling
    					// thread, which avoids posting to ourselves and waiting on our own queue.
    					if (invoker != null && (invoker != SynchronizationContext.Current)) InvokeEvent(connectedHandler, e); else connectedHandler(this, e);
				}
				catch (System.Exception ex)
				{
					EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Connected event handler: " + ex.Message);
					ReportEventError(ce);
					((IEngineBase)obj).ReportError(ce);
				}
			}
		}
		#endregion
		#region OnConnectionStatus

		public delegate void OnConnectionStatusHandler(object sender, SftpConnectionStatusEventArgs e);

		[Description("This event is fired to indicate changes in the connection state.")] 
		public event OnConnectionStatusHandler OnConnectionStatus
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {  connectionStatusHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {  connectionStatusHandler -= value; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireConnectionStatus(string connectionEvent, int statusCode, string description)
		{
			if (this.connectionStatusHandler != null)
			{
				SftpConnectionStatusEventArgs e = new SftpConnectionStatusEventArgs();
				e.Charset = ((IEngineBase)this.obj).GetCharset();
				e._ConnectionEvent = connectionEvent;
				e._StatusCode = statusCode;
				e._Description = description;
				try {
    					if (invoker != null && (invoker != SynchronizationContext.Current)) InvokeEvent(connectionStatusHandler, e); else connectionStatusHandler(this, e);
				}
				catch (System.Exception ex)
				{
					EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the ConnectionStatus event handler: " + ex.Message);
					ReportEventError(ce);
					((IEngineBase)obj).ReportError(ce);
				}
			}
		}
		#endregion
		#region OnDirList

		public delegate void OnDirListHandler(object sender, SftpDirListEventArgs e);

		[Description("Fired when a directory entry is received.")] 
		public event OnDirListHandler OnDirList
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {  dirListHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {  dirListHandler -= value; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireDirList(string dirEntry, string fileName, bool isDir, long fileSize, string fileTime, bool isSymlink)
		{
			if (this.dirListHandler != null)
			{
				SftpDirListEventArgs e = new SftpDirListEventArgs();
				e.Charset = ((IEngineBase)this.obj).GetCharset();
				e._DirEntry = dirEntry;
				e._FileName = fileName;
				e._IsDir = isDir;
				e._FileSize = fileSize;
				e._FileTime = fileTime;
				e._IsSymlink = isSymlink;
				try {
    					if (invoker != null && (invoker != SynchronizationContext.Current)) InvokeEvent(dirListHandler, e); else dirListHandler(this, e);
				}
				catch (System.Exception ex)
				{
					EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the DirList event handler: " + ex.Message);
					ReportEventError(ce);
					((IEngineBase)obj).ReportError(ce);
				}
			}
		}
		#endregion
		#region OnDisconnected

		public delegate void OnDisconnectedHandler(object sender, SftpDisconnectedEventArgs e);

		[Description("This event is fired when a connection is closed.")] 
		public event OnDisconnectedHandler OnDisconnected
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {  disconnectedHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {  disconnectedHandler -= value; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireDisconnected(int statusCode, string description)
		{
			if (this.disconnectedHandler != null)
			{
				SftpDisconnectedEventArgs e = new SftpDisconnectedEventArgs();
				e.Charset = ((IEngineBase)this.obj).GetCharset();
				e._StatusCode = statusCode;
				e._Description = description;
				try {
    					if (invoker != null && (invoker != SynchronizationContext.Current)) InvokeEvent(disconnectedHandler, e); else disconnectedHandler(this, e);
				}
				catch (System.Exception ex)
				{
					EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Disconnected event handler: " + ex.Message);
					ReportEventError(ce);
					((IEngineBase)obj).ReportError(ce);
				}
			}
		}
		#endregion
		#region OnEndTransfer

		public delegate void OnEndTransferHandler(object sender, SftpEndTransferEventArgs e);

		[Description("Fired when a file completes downloading/uploading.")] 
		public event OnEndTransferHandler OnEndTransfer
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {  endTransferHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {  endTransferHandler -= value; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireEndTransfer(int direction, string localFile, string remoteFile)
		{
			if (this.endTransferHandler != null)
			{
				SftpEndTransferEventArgs e = new SftpEndTransferEventArgs();
				e.Charset = ((IEngineBase)this.obj).GetCharset();
				e._Direction = direction;
				e._LocalFile = localFile;
				e._RemoteFile = remoteFile;
				try {
    					if (invoker != null && (invoker != SynchronizationContext.Current)) InvokeEvent(endTransferHandler, e); else endTransferHandler(this, e);
				}
				catch (System.Exception ex)
				{
					EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the EndTransfer event handler: " + ex.Message);
					ReportEventError(ce);
					((IEngineBase)obj).ReportError(ce);
				}
			}
		}
		#endregion
		#region OnError

		public delegate void OnErrorHandler(object sender, SftpErrorEventArgs e);

		[Description("Information about errors during data delivery.")] 
		public event OnErrorHandler OnError
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {  errorHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {  errorHandler -= value; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireError(int errorCode, string description, string localFile, string remoteFile)
		{
			if (this.errorHandler != null)
			{
				SftpErrorEventArgs e = new SftpErrorEventArgs();
				e.Charset = ((IEngineBase)this.obj).GetCharset();
				e._ErrorCode = errorCode;
				e._Description = description;
				e._LocalFile = localFile;
				e._RemoteFile = remoteFile;
				try {
    					if (invoker != null && (invoker != SynchronizationContext.Current)) InvokeEvent(errorHandler, e); else errorHandler(this, e);
				}
				catch (System.Exception ex)
				{
					// Unlike the other Fire methods, this does not call ReportEventError. A
					// throwing OnError handler would otherwise be re-entered with its own failure
					// and could recurse without end.
					EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Error event handler: " + ex.Message);
					((IEngineBase)obj).ReportError(ce);
				}
			}
		}
		#endregion
		#region OnLog

		public delegate void OnLogHandler(object sender, SftpLogEventArgs e);

		[Description("Fires once for each log message.")] 
		public event OnLogHandler OnLog
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {  logHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {  logHandler -= value; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireLog(int logLevel, string message, string logType)
		{
			if (this.logHandler != null)
			{
				SftpLogEventArgs e = new SftpLogEventArgs();
				e.Charset = ((IEngineBase)this.obj).GetCharset();
				e._LogLevel = logLevel;
				e._Message = message;
				e._LogType = logType;
				try {
    					if (invoker != null && (invoker != SynchronizationContext.Current)) InvokeEvent(logHandler, e); else logHandler(this, e);
				}
				catch (System.Exception ex)
				{
					EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Log event handler: " + ex.Message);
					ReportEventError(ce);
					((IEngineBase)obj).ReportError(ce);
				}
			}
		}
		#endregion
		#region OnSSHCustomAuth

		public delegate void OnSSHCustomAuthHandler(object sender, SftpSSHCustomAuthEventArgs e);

		[Description("Fired when the component is doing custom authentication.")] 
		public event OnSSHCustomAuthHandler OnSSHCustomAuth
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {  sshCustomAuthHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {  sshCustomAuthHandler -= value; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHCustomAuth(string[] packet)
		{
			if (this.sshCustomAuthHandler != null)
			{
				SftpSSHCustomAuthEventArgs e = new SftpSSHCustomAuthEventArgs();
				e.Charset = ((IEngineBase)this.obj).GetCharset();
				e._Packet = packet[0];
				try {
    					if (invoker != null && (invoker != SynchronizationContext.Current)) InvokeEvent(sshCustomAuthHandler, e); else sshCustomAuthHandler(this, e);
				}
				catch (System.Exception ex)
				{
					EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the SSHCustomAuth event handler: " + ex.Message);
					ReportEventError(ce);
					((IEngineBase)obj).ReportError(ce);
				}
				// The value is copied back even if the handler threw, so a partial edit made
				// before the exception still reaches the engine.
				packet[0] = e._Packet;
			}
		}
		#endregion
		#region OnSSHKeyboardInteractive

		public delegate void OnSSHKeyboardInteractiveHandler(object sender, SftpSSHKeyboardInteractiveEventArgs e);

		[Description("Fired when the component receives a request for user input from the server.")] 
		public event OnSSHKeyboardInteractiveHandler OnSSHKeyboardInteractive
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {  sshKeyboardInteractiveHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {  sshKeyboardInteractiveHandler -= value; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse)
		{
			if (this.sshKeyboardInteractiveHandler != null)
			{
				SftpSSHKeyboardInteractiveEventArgs e = new SftpSSHKeyboardInteractiveEventArgs();
				e.Charset = ((IEngineBase)this.obj).GetCharset();
				e._Name = name;
				e._Instructions = instructions;
				e._Prompt = prompt;
				e._Response = response[0];
				e._EchoResponse = echoResponse;
				try {
    					if (invoker != null && (invoker != SynchronizationContext.Current)) InvokeEvent(sshKeyboardInteractiveHandler, e); else sshKeyboardInteractiveHandler(this, e);
				}
				catch (System.Exception ex)
				{
					EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the SSHKeyboardInteractive event handler: " + ex.Message);
					ReportEventError(ce);
					((IEngineBase)obj).ReportError(ce);
				}
				// Written back after the catch, so the engine always receives whatever Response
				// held when the handler exited, normally or not.
				response[0] = e._Response;
			}
		}
		#endregion
		#region OnSSHServerAuthentication

		public delegate void OnSSHServerAuthenticationHandler(object sender, SftpSSHServerAuthenticationEventArgs e);

		[Description("Fired after the server presents its public key to the client.")] 
		public event OnSSHServerAuthenticationHandler OnSSHServerAuthentication
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {  sshServerAuthenticationHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {  sshServerAuthenticationHandler -= value; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept)
		{
			if (this.sshServerAuthenticationHandler != null)
			{
				SftpSSHServerAuthenticationEventArgs e = new SftpSSHServerAuthenticationEventArgs();
				e.Charset = ((IEngineBase)this.obj).GetCharset();
				e._HostKeyB = hostKey;
				e._Fingerprint = fingerprint;
				e._KeyAlgorithm = keyAlgorithm;
				e._CertSubject = certSubject;
				e._CertIssuer = certIssuer;
				e._Status = status;
				e._Accept = accept[0];
				try {
    					if (invoker != null && (invoker != SynchronizationContext.Current)) InvokeEvent(sshServerAuthenticationHandler, e); else sshServerAuthenticationHandler(this, e);
				}
				catch (System.Exception ex)
				{
					EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the SSHServerAuthentication event handler: " + ex.Message);
					ReportEventError(ce);
					((IEngineBase)obj).ReportError(ce);
				}
				// Copied back even after a handler exception, so an Accept set before the throw
				// still counts.
				accept[0] = e._Accept;
			}
		}
		#endregion
		#region OnSSHStatus

		public delegate void OnSSHStatusHandler(object sender, SftpSSHStatusEventArgs e);

		[Description("Shows the progress of the secure connection.")] 
		public event OnSSHStatusHandler OnSSHStatus
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {  sshStatusHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {  sshStatusHandler -= value; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireSSHStatus(string message)
		{
			if (this.sshStatusHandler != null)
			{
				SftpSSHStatusEventArgs e = new SftpSSHStatusEventArgs();
				e.Charset = ((IEngineBase)this.obj).GetCharset();
				e._Message = message;
				try {
    					if (invoker != null && (invoker != SynchronizationContext.Current)) InvokeEvent(sshStatusHandler, e); else sshStatusHandler(this, e);
				}
				catch (System.Exception ex)
				{
					EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the SSHStatus event handler: " + ex.Message);
					ReportEventError(ce);
					((IEngineBase)obj).ReportError(ce);
				}
			}
		}
		#endregion
		#region OnStartTransfer

		public delegate void OnStartTransferHandler(object sender, SftpStartTransferEventArgs e);

		[Description("Fired when a file starts downloading/uploading.")] 
		public event OnStartTransferHandler OnStartTransfer
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {  startTransferHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {  startTransferHandler -= value; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireStartTransfer(int direction, string localFile, string remoteFile)
		{
			if (this.startTransferHandler != null)
			{
				SftpStartTransferEventArgs e = new SftpStartTransferEventArgs();
				e.Charset = ((IEngineBase)this.obj).GetCharset();
				e._Direction = direction;
				e._LocalFile = localFile;
				e._RemoteFile = remoteFile;
				try {
    					if (invoker != null && (invoker != SynchronizationContext.Current)) InvokeEvent(startTransferHandler, e); else startTransferHandler(this, e);
				}
				catch (System.Exception ex)
				{
					EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the StartTransfer event handler: " + ex.Message);
					ReportEventError(ce);
					((IEngineBase)obj).ReportError(ce);
				}
			}
		}
		#endregion
		#region OnTransfer

		public delegate void OnTransferHandler(object sender, SftpTransferEventArgs e);

		[Description("Fired during file download/upload.")] 
		public event OnTransferHandler OnTransfer
		{
			[MethodImpl(MethodImplOptions.Synchronized)]
			add {  transferHandler += value; }
			[MethodImpl(MethodImplOptions.Synchronized)]
			remove {  transferHandler -= value; }
		}

		[EditorBrowsable(EditorBrowsableState.Never)]
		public void FireTransfer(int direction, string localFile, string remoteFile, long bytesTransferred, int percentDone, byte[] text, bool[] cancel)
		{
			if (this.transferHandler != null)
			{
				SftpTransferEventArgs e = new SftpTransferEventArgs();
				e.Charset = ((IEngineBase)this.obj).GetCharset();
				e._Direction = direction;
				e._LocalFile = localFile;
				e._RemoteFile = remoteFile;
				e._BytesTransferred = bytesTransferred;
				e._PercentDone = percentDone;
				e._TextB = text;
				e._Cancel = cancel[0];
				try {
    					if (invoker != null && (invoker != SynchronizationContext.Current)) InvokeEvent(transferHandler, e); else transferHandler(this, e);
				}
				catch (System.Exception ex)
				{
					EngineException ce = new EngineException(ex, -1, "An unhandled error occurred in the Transfer event handler: " + ex.Message);
					ReportEventError(ce);
					((IEngineBase)obj).ReportError(ce);
				}
				// A handler that sets Cancel and then throws still cancels, because the copy-back
				// follows the catch.
				cancel[0] = e._Cancel;
			}
		}
		#endregion

		/// <summary>
		/// Surfaces an exception thrown by a user handler through OnError, copying only the code
		/// and description. It calls errorHandler directly and inline, not through InvokeThrough,
		/// so it may run on the engine thread even when other events are marshalled.
		/// </summary>
		private void ReportEventError(EngineException ce) {
			if (this.errorHandler != null) {
				SftpErrorEventArgs e = new SftpErrorEventArgs();
				e._ErrorCode = ce.GetCode();
				e._Description = ce.GetDescription();
				errorHandler(this, e);
			}
		}

		/// <summary>
		/// Runs a handler on the InvokeThrough context and blocks the engine thread until it
		/// returns. Post is asynchronous, so the loop polls the flag in 10 ms waits on syncObj. The
		/// lock on syncObj is held for the whole wait, so only one marshalled event is in flight
		/// per component at a time.
		/// </summary>
		private void InvokeEvent(System.Delegate onEventDelegate, object onEventArgs)
		{
			lock (syncObj) {
				bool finished = false;
				Exception error = null;
				invoker.Post(delegate(object obj) {
					try {
						// DynamicInvoke is used because one helper serves every handler type. Each
						// delegate must take exactly (object sender, TEventArgs e), matching the
						// object array passed here.
						onEventDelegate.DynamicInvoke(new object[] { this, onEventArgs });
					}
					catch (Exception ex) {
						// The handler's own exception, out of the TargetInvocationException, is
						// thrown again on the waiting thread so the Fire method's catch reports it.
						error = ex.InnerException ?? ex;
					}
					finally {
						// Set in finally so the waiting loop ends even when the handler throws on
						// the other context. Without it the engine thread would spin forever.
						finished = true;
					}}, null);
				while (!finished) {
					BufferPool.Wait(syncObj, 10);
				}
				if (error != null) throw error;
			}
		}
		#endregion

		#region Public Properties

		/// <summary>
		/// The attribute text mentions a Control, but the property type is a
		/// SynchronizationContext. Null means every event fires on whichever thread the engine
		/// raises it from.
		/// </summary>
		[Browsable(true)]
		[DefaultValue(null)]
		[Description("If set to a valid Control, all event calls are synchronized through it.")]
		public System.Threading.SynchronizationContext InvokeThrough {
			get { return invoker; }
			set { invoker = value; }
		}

		[Browsable(false)]
		[Description("Gets or sets an object that can be used to synchronize access to this component.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public object SyncRoot { get { return ((IEngineBase)obj).GetSyncRoot(); } set { obj.SetSyncRoot(value); } }
		[Browsable(false)]
		[Category("SFTP")]
		[DefaultValue(false)]
		[Description("This shows whether the component is connected.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Connected
		{
			get
			{
				// Each property accessor converts an EngineException into RaldaRixSftpException,
				// so callers only ever see the public exception type. Other exception types pass
				// through unchanged.
				try { return obj.IsConnected(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetConnected(value); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Browsable(false)]
		[Category("SFTP")]
		[Description("Collection of entries resulting in the last directory listing.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public DirEntryList DirList
		{
			get
			{
				// A new wrapper is built on every read. Callers that iterate should cache the
				// result rather than read DirList repeatedly.
				try { return new DirEntryList(obj.GetDirList(), true); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Category("SFTP")]
		[Browsable(false)]
		[Description("The attributes of the RemoteFile .")]
		public SFTPFileAttributes FileAttributes
		{
			get
			{
				// A null engine handle maps to a null property value and not to an empty wrapper.
				// The setter maps null back the same way.
				try { SshClient.RemoteFileInfo ret = obj.GetFileAttributes(); return ret != null ? new SFTPFileAttributes(ret) : null; }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetFileAttributes(value != null ? value.Unwrap() : null); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}
		/// <summary>
		/// This is the designer's ShouldSerialize hook, found by name through reflection. Renaming
		/// it breaks designer serialization of FileAttributes.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeFileAttributes() {return FileAttributes != null;}
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		[Category("SFTP")]
		[DefaultValue(false)]
		[Browsable(false)]
		[ReadOnly(true)]
		[Description("Returns true if the file specified by RemoteFile exists on the remote server.")]
		[Obsolete("Please use the CheckFileExists method instead.")]
		public bool FileExists
		{
			get
			{
				try { return obj.FileExists(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Category("SFTP")]
		[Browsable(true)]
		[Description("A set of properties related to firewall access.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Firewall Firewall
		{
			get
			{
				try { FirewallHandle ret = obj.GetFirewall(); return ret != null ? new Firewall(ret) : null; }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetFirewall(value != null ? value.Unwrap() : null); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}
		/// <summary>
		/// This is the designer serialization hook for Firewall and is matched by name. It reads
		/// the property, so it can throw if the engine rejects the read.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeFirewall() {return this.Firewall != null;}
		[Browsable(true)]
		[Category("SFTP")]
		[DefaultValue(true)]
		[ReadOnly(true)]
		[Description("The current status of the component.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public bool Idle
		{
			get
			{
				try { return obj.IsIdle(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Browsable(true)]
		[Category("SFTP")]
		[DefaultValue("")]
		[Description("The path to a local file for upload/download.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string LocalFile
		{
			get
			{
				try { return obj.GetLocalFile(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetLocalFile(value); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Category("SFTP")]
		[DefaultValue("")]
		[Browsable(true)]
		[Description("The name of the local host or user-assigned IP interface through which connections are initiated or accepted.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
		public string LocalHost
		{
			get
			{
				try { return obj.GetLocalHost(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetLocalHost(value); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Category("SFTP")]
		[DefaultValue(0)]
		[Browsable(true)]
		[Description("The TCP port in the local host where the component binds.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int LocalPort
		{
			get
			{
				try { return obj.GetLocalPort(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetLocalPort(value); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Category("SFTP")]
		[DefaultValue(false)]
		[Browsable(true)]
		[Description("Whether or not the component should overwrite files during transfer.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public bool Overwrite
		{
			get
			{
				try { return obj.GetOverwrite(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetOverwrite(value); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Category("SFTP")]
		[DefaultValue("")]
		[Browsable(true)]
		[Description("The name of the remote file for uploading, downloading, etc.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string RemoteFile
		{
			get
			{
				try { return obj.GetRemoteFile(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetRemoteFile(value); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Category("SFTP")]
		[DefaultValue("")]
		[Browsable(true)]
		[Description("The current path in the SFTP server.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string RemotePath
		{
			get
			{
				try { return obj.GetRemotePath(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetRemotePath(value); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Browsable(true)]
		[Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[Category("SFTP")]
		[Description("Instructs the component to accept the server host key that matches the supplied key.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Certificate SSHAcceptServerHostKey
		{
			get
			{
				// The getter reads through the IAuthSettings interface while the setter calls the
				// engine directly. Both must reach the same stored key.
				try { CertificateData ret = ((SshClient.IAuthSettings)obj).GetAcceptServerHostKey(); return ret != null ? new Certificate(ret) : null; }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetAcceptServerHostKey(value != null ? value.Unwrap() : null); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}
		/// <summary>
		/// This is the designer hook and must keep the ShouldSerialize prefix plus the exact
		/// property name.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSHAcceptServerHostKey() {return SSHAcceptServerHostKey != null;}
		[Category("SFTP")]
		[Browsable(true)]
		[DefaultValue(nsoftware.RaldaRix.SftpSSHAuthModes.amPassword)]
		[Description("The authentication method to be used the component when calling SSHLogon .")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public SftpSSHAuthModes SSHAuthMode
		{
			get
			{
				// The engine stores the mode as an int, and the cast does not check that it is a
				// defined member of SftpSSHAuthModes.
				try { return (SftpSSHAuthModes)((SshClient.IAuthSettings)obj).GetSSHAuthMode(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetSSHAuthMode((int)value); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Browsable(true)]
		[Editor("nsoftware.RaldaRix.CertificateUITypeEditor, nsoftware.RaldaRix.Design, Version=22.0.0.0, Culture=neutral, PublicKeyToken=cdc168f89cffe9cf", "System.Drawing.Design.UITypeEditor, System.Drawing, Version=2.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		[Category("SFTP")]
		[Description("A certificate to be used for authenticating the SSHUser .")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Content)]
		public Certificate SSHCert
		{
			get
			{
				try { CertificateData ret = obj.GetSSHCert(); return ret != null ? new Certificate(ret) : null; }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetSSHCert(value != null ? value.Unwrap() : null); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}
		/// <summary>
		/// This is the designer hook for SSHCert and is matched by name.
		/// </summary>
		[EditorBrowsable(EditorBrowsableState.Never)]
		private bool ShouldSerializeSSHCert() {return SSHCert != null;}
		[Category("SFTP")]
		[DefaultValue("none,zlib")]
		[Browsable(true)]
		[Description("A comma-separated list containing all allowable compression algorithms.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHCompressionAlgorithms
		{
			get
			{
				try { return ((SshClient.IAlgorithmSettings)obj).GetCompressionAlgorithms(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { ((SshClient.IAlgorithmSettings)obj).SetCompressionAlgorithms(value); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Category("SFTP")]
		[DefaultValue("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com")]
		[Browsable(true)]
		[Description("A comma-separated list containing all allowable encryption algorithms.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHEncryptionAlgorithms
		{
			get
			{
				try { return ((SshClient.IAlgorithmSettings)obj).GetEncryptionAlgorithms(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { ((SshClient.IAlgorithmSettings)obj).SetEncryptionAlgorithms(value); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Browsable(true)]
		[Category("SFTP")]
		[DefaultValue("")]
		[Description("The address of the SSH host.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHHost
		{
			get
			{
				try { return ((SshClient.IAlgorithmSettings)obj).GetSSHHost(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { ((SshClient.IAlgorithmSettings)obj).SetSSHHost(value); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Browsable(true)]
		[Category("SFTP")]
		[DefaultValue("")]
		[Description("The password for SSH password-based authentication.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHPassword
		{
			get
			{
				try { return ((SshClient.IAuthSettings)obj).GetSSHPassword(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetSSHPassword(value); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Browsable(true)]
		[Category("SFTP")]
		[DefaultValue(22)]
		[Description("The port on the SSH server where the SSH service is running; by default, 22.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int SSHPort
		{
			get
			{
				try { return obj.GetSSHPort(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetSSHPort(value); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Browsable(true)]
		[Category("SFTP")]
		[DefaultValue("")]
		[Description("The username for SSH authentication.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public string SSHUser
		{
			get
			{
				try { return obj.GetSSHUser(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetSSHUser(value); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Category("SFTP")]
		[DefaultValue(0L)]
		[Browsable(true)]
		[Description("The offset in bytes at which to begin the Upload or Download.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public long StartByte
		{
			get
			{
				try { return obj.GetStartByte(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetStartByte(value); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		[Category("SFTP")]
		[DefaultValue(60)]
		[Browsable(true)]
		[Description("A timeout for the component.")]
		[DesignerSerializationVisibility(DesignerSerializationVisibility.Visible)]
		public int Timeout
		{
			get
			{
				try { return ((SshClient.ITimeoutSettings)obj).GetTimeout(); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
			set
			{
				try { obj.SetTimeout(value); }
				catch (EngineException e) { throw new RaldaRixSftpException(e); }
			}
		}

		

		#endregion
		#region Methods

		public void Append()
		{
			// Every public method runs the runtime key check first. Because RTKCheck caches
			// success, this costs nothing after the first pass.
			this.RTKCheck();
			try { obj.Append();  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void ChangeRemotePath(string remotePath)
		{
			this.RTKCheck();
			try { obj.ChangeRemotePath(remotePath);  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public bool CheckFileExists()
		{
			this.RTKCheck();
			try { return obj.CheckFileExists(); }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}


		/// <include file='SFTPDocs.xml' path='docs/member[@name="Sftp_Config"]/*'/>
		public string Config(string configurationString)
		{
			// These configuration names are answered locally and return before RTKCheck. They work
			// without a passing runtime key, and the engine never sees them.
			if (configurationString == "NodeID") return NodeIdentifier.GetNodeId();
			if (configurationString == "BuildInfo") return "22.0.8669";
			if (configurationString == "MajorVersion") return "22";
if (configurationString == "LicenseInfo"){return LicenseChecker.GetLicenseInfo(17, typeof(Sftp), rtk, "");}
// A FIPS setting is recognised only when an '=' follows the name, with case and leading blanks
// ignored. That makes it an assignment, not a query, and the licence check for it runs before the
// engine applies it.
if (configurationString != null && configurationString.TrimStart().StartsWith("UseFIPSCompliantAPI", StringComparison.CurrentCultureIgnoreCase) && configurationString.IndexOf('=') > 0) {LicenseChecker.CheckFips(rtk);}
			// Every other configuration string goes to the engine only after the runtime key
			// check.
			this.RTKCheck();
			try { return obj.Config(configurationString); }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}
		public void Connect()
		{
			this.RTKCheck();
			try { obj.Connect();  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void CreateFile(string fileName)
		{
			this.RTKCheck();
			try { obj.CreateFile(fileName);  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public byte[] DecodePacket(string encodedPacket)
		{
			this.RTKCheck();
			try { return obj.DecodePacket(encodedPacket); }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void DeleteFile(string fileName)
		{
			this.RTKCheck();
			try { obj.DeleteFile(fileName);  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void Disconnect()
		{
			this.RTKCheck();
			try { obj.Disconnect();  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void DoEvents()
		{
			this.RTKCheck();
			try { obj.DoEvents();  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void Download()
		{
			this.RTKCheck();
			try { obj.Download();  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public string EncodePacket(byte[] packet)
		{
			this.RTKCheck();
			try { return obj.EncodePacket(packet); }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public string GetSSHParam(byte[] payload, string field)
		{
			this.RTKCheck();
			try { return obj.GetSSHParam(payload, field); }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public byte[] GetSSHParamBytes(byte[] payload, string field)
		{
			this.RTKCheck();
			try { return obj.GetSSHParamBytes(payload, field); }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void Interrupt()
		{
			this.RTKCheck();
			try { obj.Interrupt();  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void ListDirectory()
		{
			this.RTKCheck();
			try { obj.ListDirectory();  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void MakeDirectory(string newDir)
		{
			this.RTKCheck();
			try { obj.MakeDirectory(newDir);  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void QueryFileAttributes()
		{
			this.RTKCheck();
			try { obj.QueryFileAttributes();  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void QueueFile(string localFile, string remoteFile)
		{
			this.RTKCheck();
			try { obj.QueueFile(localFile, remoteFile);  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void RemoveDirectory(string dirName)
		{
			this.RTKCheck();
			try { obj.RemoveDirectory(dirName);  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void RenameFile(string newName)
		{
			this.RTKCheck();
			try { obj.RenameFile(newName);  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void Reset()
		{
			this.RTKCheck();
			try { obj.Reset();  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void ResetQueue()
		{
			this.RTKCheck();
			try { obj.ResetQueue();  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void SetDownloadStream(System.IO.Stream downloadStream)
		{
			this.RTKCheck();
			// The cast relies on a conversion from Stream to StreamHandle that the engine type
			// defines. A null stream is passed on as the conversion produces it.
			try { obj.SetDownloadStream((SshClient.StreamHandle)downloadStream);  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public byte[] SetSSHParam(byte[] payload, string fieldType, string fieldValue)
		{
			this.RTKCheck();
			try { return obj.SetSSHParam(payload, fieldType, fieldValue); }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void SetUploadStream(System.IO.Stream uploadStream)
		{
			this.RTKCheck();
			// This uses the same Stream-to-handle conversion as SetDownloadStream.
			try { obj.SetUploadStream((SshClient.StreamHandle)uploadStream);  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void SSHLogoff()
		{
			this.RTKCheck();
			try { obj.SSHLogoff();  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		/// <summary>
		/// These parameters shadow the SSHHost and SSHPort properties. Inside this method the names
		/// refer to the arguments, not to the configured values.
		/// </summary>
		public void SSHLogon(string SSHHost, int SSHPort)
		{
			this.RTKCheck();
			try { ((SshClient.IAuthSettings)obj).SSHLogon(SSHHost, SSHPort);  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void UpdateFileAttributes()
		{
			this.RTKCheck();
			try { obj.UpdateFileAttributes();  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}

		public void Upload()
		{
			this.RTKCheck();
			try { obj.Upload();  return; }
			catch (EngineException e) { throw new RaldaRixSftpException(e); }
		}
		#endregion
		#endregion
	}
	#endregion

	#region Event Arg Classes
	
	/// <summary>
	/// Provides detailed information for the Sftp.OnConnected event.
	/// </summary>
	public class SftpConnectedEventArgs : EventArgs
	{
		/// <summary>
		/// The internal fields are filled by the Fire methods before handlers run. Public members
		/// are read-only except those whose values the Fire methods copy back to the engine.
		/// </summary>
		internal string _Charset;

		/// <summary>
		/// The character set used for all displayable data if value is not the empty string.
		/// </summary>
		public string Charset { get {return _Charset;} internal set {_Charset = value;} }

		internal int _StatusCode;

		/// <summary>
		/// The numeric result code of the connection attempt.
		/// </summary>
		public int StatusCode { get {return _StatusCode;} }


		internal string _Description;

		/// <summary>
		/// A string description of the result of the connection attempt.
		/// </summary>
		/// <remarks>
		/// A string description of the result of the connection attempt.
		/// </remarks>
		public string Description { get {return _Description;} }

	}

	

	/// <summary>
	/// Provides detailed information for the Sftp.OnConnectionStatus event.
	/// </summary>
	public class SftpConnectionStatusEventArgs : EventArgs
	{
		internal string _Charset;

		/// <summary>
		/// The character set used for all displayable data if value is not the empty string.
		/// </summary>
		public string Charset { get {return _Charset;} internal set {_Charset = value;} }

		internal string _ConnectionEvent;

		/// <summary>
		/// The name of the connection event that occurred.
		/// </summary>
		public string ConnectionEvent { get {return _ConnectionEvent;} }

		internal int _StatusCode;

		/// <summary>
		/// The numeric result code of the connection attempt.
		/// </summary>
		public int StatusCode { get {return _StatusCode;} }


		internal string _Description;

		/// <summary>
		/// A string description of the result code.
		/// </summary>
		/// <remarks>
		/// A string description of the result code.
		/// </remarks>
		public string Description { get {return _Description;} }

	}
	/// <summary>
	/// Provides detailed information for the Sftp.OnDirList event.
	/// </summary>
	public class SftpDirListEventArgs : EventArgs
	{
		internal string _Charset;

		/// <summary>
		/// The character set used for all displayable data if value is not the empty string.
		/// </summary>
		public string Charset { get {return _Charset;} internal set {_Charset = value;} }

		internal string _DirEntry;

		/// <summary>
		/// The raw directory entry.
		/// </summary>
		/// <remarks>
		/// The raw directory entry.
		/// </remarks>
		public string DirEntry { get {return _DirEntry;} }

		internal string _FileName;

		/// <summary>
		/// The name of the file.
		/// </summary>
		/// <remarks>
		/// The name of the file.
		/// </remarks>
		public string FileName { get {return _FileName;} }

		internal bool _IsDir;

		/// <summary>
		/// Whether the entry represents a directory or not.
		/// </summary>
		/// <remarks>
		/// Whether the entry represents a directory or not.
		/// </remarks>
		public bool IsDir { get {return _IsDir;} }

		internal long _FileSize;

		/// <summary>
		/// The size of the file in bytes.
		/// </summary>
		/// <remarks>
		/// The size of the file in bytes.
		/// </remarks>
		public long FileSize { get {return _FileSize;} }

		internal string _FileTime;

		/// <summary>
		/// The datetime of the file.
		/// </summary>
		/// <remarks>
		/// The datetime of the file.
		/// </remarks>
		public string FileTime { get {return _FileTime;} }

		internal bool _IsSymlink;

		/// <summary>
		/// Whether the entry represents a symlink.
		/// </summary>
		/// <remarks>
		/// Whether the entry represents a symlink.
		/// </remarks>
		public bool IsSymlink { get {return _IsSymlink;} }

	}

	

	/// <summary>
	/// Provides detailed information for the Sftp.OnDisconnected event.
	/// </summary>
	public class SftpDisconnectedEventArgs : EventArgs
	{
		internal string _Charset;

		/// <summary>
		/// The character set used for all displayable data if value is not the empty string.
		/// </summary>
		public string Charset { get {return _Charset;} internal set {_Charset = value;} }

		internal int _StatusCode;

		/// <summary>
		/// The numeric code for the disconnection.
		/// </summary>
		/// <remarks>
		/// The numeric code for the disconnection.
		/// </remarks>
		public int StatusCode { get {return _StatusCode;} }


		internal string _Description;

		/// <summary>
		/// A description of the reason for the disconnection.
		/// </summary>
		/// <remarks>
		/// A description of the reason for the disconnection.
		/// </remarks>
		public string Description { get {return _Description;} }

	}
	/// <summary>
	/// Provides detailed information for the Sftp.OnEndTransfer event.
	/// </summary>
	public class SftpEndTransferEventArgs : EventArgs
	{
		internal string _Charset;

		/// <summary>
		/// The character set used for all displayable data if value is not the empty string.
		/// </summary>
		public string Charset { get {return _Charset;} internal set {_Charset = value;} }

		internal int _Direction;

		/// <summary>
		/// The direction of the transfer.
		/// </summary>
		public int Direction { get {return _Direction;} }

		internal string _LocalFile;

		/// <summary>
		/// The path of the local file.
		/// </summary>
		public string LocalFile { get {return _LocalFile;} }

		internal string _RemoteFile;

		/// <summary>
		/// The path of the remote file.
		/// </summary>
		public string RemoteFile { get {return _RemoteFile;} }

	}
	/// <summary>
	/// Provides detailed information for the Sftp.OnError event.
	/// </summary>
	public class SftpErrorEventArgs : EventArgs
	{
		internal string _Charset;

		/// <summary>
		/// The character set used for all displayable data if value is not the empty string.
		/// </summary>
		public string Charset { get {return _Charset;} internal set {_Charset = value;} }

		internal int _ErrorCode;

		/// <summary>
		/// The error code.
		/// </summary>
		/// <remarks>
		/// The error code.
		/// </remarks>
		public int ErrorCode { get {return _ErrorCode;} }

		internal string _Description;

		/// <summary>
		/// The error message.
		/// </summary>
		public string Description { get {return _Description;} }

		internal string _LocalFile;

		/// <summary>
		/// The local file involved in the transfer.
		/// </summary>
		/// <remarks>
		/// The local file involved in the transfer.
		/// </remarks>
		public string LocalFile { get {return _LocalFile;} }

		internal string _RemoteFile;

		/// <summary>
		/// The remote file involved in the transfer.
		/// </summary>
		/// <remarks>
		/// The remote file involved in the transfer.
		/// </remarks>
		public string RemoteFile { get {return _RemoteFile;} }

	}

	/// <summary>
	/// Provides detailed information for the Sftp.OnLog event.
	/// </summary>
	public class SftpLogEventArgs : EventArgs
	{
		internal string _Charset;

		/// <summary>
		/// The character set used for all displayable data if value is not the empty string.
		/// </summary>
		public string Charset { get {return _Charset;} internal set {_Charset = value;} }

		internal int _LogLevel;

		/// <summary>
		/// Indicates the level of detail that is logged.
		/// </summary>
		public int LogLevel { get {return _LogLevel;} }

		internal string _Message;

		/// <summary>
		/// The log message.
		/// </summary>
		/// <remarks>
		/// The log message.
		/// </remarks>
		public string Message { get {return _Message;} }

		internal string _LogType;

		/// <summary>
		/// The type of log entry.
		/// </summary>
		public string LogType { get {return _LogType;} }

	}
	/// <summary>
	/// Provides detailed information for the Sftp.OnSSHCustomAuth event.
	/// </summary>
	public class SftpSSHCustomAuthEventArgs : EventArgs
	{
		internal string _Charset;

		/// <summary>
		/// The character set used for all displayable data if value is not the empty string.
		/// </summary>
		public string Charset { get {return _Charset;} internal set {_Charset = value;} }

		internal string _Packet;

		/// <summary>
		/// The custom authentication packet.
		/// </summary>
		/// <remarks>
		/// This parameter contains an encoded request for custom authentication.
		/// </remarks>
		public string Packet {
			// This is writable because FireSSHCustomAuth copies Packet back into the engine's
			// packet slot after the handler returns.
			get { return _Packet; }
			set { _Packet = value; }
		}

	}

	/// <summary>
	/// Provides detailed information for the Sftp.OnSSHKeyboardInteractive event.
	/// </summary>
	public class SftpSSHKeyboardInteractiveEventArgs : EventArgs
	{
		internal string _Charset;

		/// <summary>
		/// The character set used for all displayable data if value is not the empty string.
		/// </summary>
		public string Charset { get {return _Charset;} internal set {_Charset = value;} }

		internal string _Name;

		/// <summary>
		/// The name presented by the server for the authentication request.
		/// </summary>
		/// <remarks>
		/// The name presented by the server for the authentication request.
		/// </remarks>
		public string Name { get {return _Name;} }

		internal string _Instructions;

		/// <summary>
		/// Generally contains instructions to guide the user in entering the response.
		/// </summary>
		/// <remarks>
		/// Generally contains instructions to guide the user in entering the response.
		/// </remarks>
		public string Instructions { get {return _Instructions;} }

		internal string _Prompt;

		/// <summary>
		/// The prompt requesting the response.
		/// </summary>
		/// <remarks>
		/// The prompt requesting the response.
		/// </remarks>
		public string Prompt { get {return _Prompt;} }

		internal string _Response;

		/// <summary>
		/// The response to the request.
		/// </summary>
		/// <remarks>
		/// The response to the request.
		/// </remarks>
		public string Response {
			// This is writable because FireSSHKeyboardInteractive returns it to the engine as the
			// reply.
			get { return _Response; }
			set { _Response = value; }
		}

		internal bool _EchoResponse;

		/// <summary>
		/// Indicates whether the response is shown on screen as the user types.
		/// </summary>
		/// <remarks>
		/// Indicates whether the response is shown on screen as the user types.
		/// </remarks>
		public bool EchoResponse { get {return _EchoResponse;} }

	}
	/// <summary>
	/// Provides detailed information for the Sftp.OnSSHServerAuthentication event.
	/// </summary>
	public class SftpSSHServerAuthenticationEventArgs : EventArgs
	{
		internal string _Charset;

		/// <summary>
		/// The character set used for all displayable data if value is not the empty string.
		/// </summary>
		public string Charset { get {return _Charset;} internal set {_Charset = value;} }

		/// <summary>
		/// This holds the array reference passed in by the engine, not a copy, so changes a handler
		/// makes to its bytes are visible to the engine.
		/// </summary>
		internal byte[] _HostKeyB;

		/// <summary>
		/// The server's raw host key.
		/// </summary>
		/// <remarks>
		/// The server's raw host key.
		/// </remarks>
		public byte[] HostKey { get {return _HostKeyB;} }

		internal string _Fingerprint;

		/// <summary>
		/// The server's fingerprint for the public key sent.
		/// </summary>
		public string Fingerprint { get {return _Fingerprint;} }

		internal string _KeyAlgorithm;

		/// <summary>
		/// An indication of the Key algorithm the server has sent.
		/// </summary>
		/// <remarks>
		/// An indication of the Key algorithm the server has sent.
		/// </remarks>
		public string KeyAlgorithm { get {return _KeyAlgorithm;} }

		internal string _CertSubject;

		/// <summary>
		/// The Certificate subject from the server.
		/// </summary>
		/// <remarks>
		/// The Certificate subject from the server.
		/// </remarks>
		public string CertSubject { get {return _CertSubject;} }

		internal string _CertIssuer;

		/// <summary>
		/// The Certificate issuer from the server.
		/// </summary>
		/// <remarks>
		/// The Certificate issuer from the server.
		/// </remarks>
		public string CertIssuer { get {return _CertIssuer;} }

		internal string _Status;

		/// <summary>
		/// Information about the status of the Certificate.
		/// </summary>
		/// <remarks>
		/// Information about the status of the Certificate.
		/// </remarks>
		public string Status { get {return _Status;} }

		internal bool _Accept;

		/// <summary>
		/// Indicates if the key is accepted.
		/// </summary>
		/// <remarks>
		/// Indicates if the key is accepted.
		/// </remarks>
		public bool Accept {
			// This is writable. FireSSHServerAuthentication starts it at the engine's verdict and
			// passes the final value back.
			get { return _Accept; }
			set { _Accept = value; }
		}

	}
	/// <summary>
	/// Provides detailed information for the Sftp.OnSSHStatus event.
	/// </summary>
	public class SftpSSHStatusEventArgs : EventArgs
	{
		internal string _Charset;

		/// <summary>
		/// The character set used for all displayable data if value is not the empty string.
		/// </summary>
		public string Charset { get {return _Charset;} internal set {_Charset = value;} }

		internal string _Message;

		/// <summary>
		/// A message from the security layer of the component.
		/// </summary>
		/// <remarks>
		/// A message from the security layer of the component.
		/// </remarks>
		public string Message { get {return _Message;} }

	}
	/// <summary>
	/// Provides detailed information for the Sftp.OnStartTransfer event.
	/// </summary>
	public class SftpStartTransferEventArgs : EventArgs
	{
		internal string _Charset;

		/// <summary>
		/// The character set used for all displayable data if value is not the empty string.
		/// </summary>
		public string Charset { get {return _Charset;} internal set {_Charset = value;} }

		internal int _Direction;

		/// <summary>
		/// The direction of the transfer.
		/// </summary>
		public int Direction { get {return _Direction;} }

		internal string _LocalFile;

		/// <summary>
		/// The path of the local file.
		/// </summary>
		public string LocalFile { get {return _LocalFile;} }

		internal string _RemoteFile;

		/// <summary>
		/// The path of the remote file.
		/// </summary>
		public string RemoteFile { get {return _RemoteFile;} }

	}
	/// <summary>
	/// Provides detailed information for the Sftp.OnTransfer event.
	/// </summary>
	public class SftpTransferEventArgs : EventArgs
	{
		internal string _Charset;

		/// <summary>
		/// The character set used for all displayable data if value is not the empty string.
		/// </summary>
		public string Charset { get {return _Charset;} internal set {_Charset = value;} }

		internal int _Direction;

		/// <summary>
		/// The direction of the transfer.
		/// </summary>
		public int Direction { get {return _Direction;} }

		internal string _LocalFile;

		/// <summary>
		/// The path of the local file.
		/// </summary>
		public string LocalFile { get {return _LocalFile;} }

		internal string _RemoteFile;

		/// <summary>
		/// The path of the remote file.
		/// </summary>
		public string RemoteFile { get {return _RemoteFile;} }

		internal long _BytesTransferred;

		/// <summary>
		/// The total number of bytes transferred.
		/// </summary>
		/// <remarks>
		/// The total number of bytes transferred.
		/// </remarks>
		public long BytesTransferred { get {return _BytesTransferred;} }

		internal int _PercentDone;

		/// <summary>
		/// The percent of the transfer that has completed.
		/// </summary>
		/// <remarks>
		/// The percent of the transfer that has completed.
		/// </remarks>
		public int PercentDone { get {return _PercentDone;} }

		/// <summary>
		/// This is the same array reference the engine passed to FireTransfer, with no copy made.
		/// </summary>
		internal byte[] _TextB;

		/// <summary>
		/// The last bit of text sent/received.
		/// </summary>
		/// <remarks>
		/// The last bit of text sent/received.
		/// </remarks>
		public byte[] Text { get {return _TextB;} }

		internal bool _Cancel;

		/// <summary>
		/// Set this to true to cancel the transfer.
		/// </summary>
		/// <remarks>
		/// Set this to true to cancel the transfer.
		/// </remarks>
		public bool Cancel {
			// This is writable. FireTransfer copies it back into the engine's cancel slot after
			// each Transfer event.
			get { return _Cancel; }
			set { _Cancel = value; }
		}

	}
	#endregion
}
