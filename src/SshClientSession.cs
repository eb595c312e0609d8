/*
 * Runs the client side of an SSH session on top of SshSession2: connecting and logging off,
 * automatic reconnection, the client half of each key exchange, checking the server's host key,
 * the user authentication loop, and channel requests for terminals and services. ConnectToAsync
 * calls OpenConnection(true), which runs NegotiateAsync. Key-exchange packets are routed through
 * HandlePacketAsync and HandleKexPacketAsync to VerifyDhReplyAsync, which checks the host key and
 * installs new keys. AuthenticateServiceAsync then tries methods until the server accepts one.
 * String-named settings are read and written through HandleRequestAsync, and events are passed to
 * a ConnectionEventSink and an IComponentHost. The reconnect loop shares its retry fields with
 * Disconnect and is serialized by stateLock and then ConnectLock, taken in that order.
 */
using System;
using System.Collections;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

using System.Net;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

using SshClient;

namespace SshClient
{
	/// <summary>
	/// The SSHClient component allows you to securely negotiate and transmit data over SSH.
	/// </summary>
    internal class SshClientSession: SshSession2
    {
        /// <summary>
        /// Native Windows imports, used only to find a running Pageant window and to exchange
        /// requests with it through a named shared-memory mapping, in AuthenticateServiceAsync and
        /// PageantAuthenticateAsync.
        /// </summary>
        [DllImport("Kernel32", EntryPoint = "CreateFileMapping")]
        private static extern nint CreateFileMapping(nint hFile, uint attributes, uint protect, uint maximumSizeHigh, uint maximumSizeLow, string name);

        [DllImport("Kernel32", EntryPoint = "MapViewOfFile")]
        private static extern nint MapViewOfFile(nint mapping, uint desiredAccess, uint offsetHigh, uint offsetLow, uint bytesToMap);

        [DllImport("Kernel32", EntryPoint = "UnmapViewOfFile")]
        private static extern int UnmapViewOfFile(nint baseAddress);

        [DllImport("Kernel32", EntryPoint = "CloseHandle")]
        private static extern int CloseHandle(nint handle);

        [DllImport("user32", EntryPoint = "FindWindow")]
        private static extern nint FindWindow(string className, string windowName);

        [DllImport("user32", EntryPoint = "SendMessage")]
        private static extern nint SendMessage(nint window, int message, nint wParam, ref CopyDataStruct lParam);

        /// <summary>
        /// Makes sure ScheduleReconnect starts at most one reconnect loop. It is cleared only when
        /// a pass of RunReconnectLoopAsync decides not to schedule another pass.
        /// </summary>
        private bool reconnectScheduled = false;
        /// <summary>
        /// Set by Disconnect(true) and by logoff through MarkDisconnectRequested, and cleared by
        /// ConnectToAsync. While it is set, a reconnect pass does nothing and ShouldReconnect
        /// returns false, so the loop ends.
        /// </summary>
        private bool disconnectRequested = false;
        /// <summary>
        /// In this class only the reconnect loop takes this lock. It holds it for a whole pass,
        /// after stateLock, so a retry and the packet send that follows it do not overlap.
        /// </summary>
        protected SemaphoreSlim ConnectLock = new SemaphoreSlim(1, 1);
		/// <summary>
		/// Taken first by each reconnect pass and also by Disconnect. Disconnect therefore waits
		/// for a running pass to finish. Any code that takes both locks must take this one before
		/// ConnectLock to keep the same order.
		/// </summary>
		private SemaphoreSlim stateLock = new SemaphoreSlim(1, 1);

	    /// <summary>
	    /// VerifyDhReplyAsync compares the HostKeyIdentity of this key with the received key's
	    /// identity. When both identities exist, that comparison replaces the accept-any result in
	    /// either direction.
	    /// </summary>
	    private CertificateData expectedHostKey = null; /// <summary>Gets and sets the expected server host key.</summary>

	    private bool acceptAnyServerCert = false; /// <summary>Whether any server host key is accepted without verification.</summary>

	    /// <summary>
	    /// Comma-separated list of fingerprints. VerifyDhReplyAsync matches it first with the
	    /// configured hash algorithm and then with the other two of SHA256, SHA1 and MD5.
	    /// </summary>
	    private string acceptedFingerprints = "";

	    /// <summary>
	    /// Set through SetServerCaKey, which also rebuilds the host key algorithm list.
	    /// VerifyDhReplyAsync compares it with the CA key found in a signed RSA host key.
	    /// </summary>
	    private string serverCaKey = "";

	    /// <summary>
	    /// Expected to hold three space-separated fields. ParseSignedCertificate takes the
	    /// algorithm from the first field and the key blob from the second, and public key
	    /// authentication uses them when no PEM signer is available.
	    /// </summary>
	    private string signedSshCert = "";

	    private string user = ""; /// <summary>Username for the connected user.</summary>

	    private string password = ""; /// <summary>Password for the connected user.</summary>

	    private CertificateData serverHostKey = null;

	    /// <summary>
	    /// In keyboard-interactive authentication, each prompt is lower-cased, trimmed and tested
	    /// against this pattern (also lower-cased) with WildcardMatcher.E. On a match the stored
	    /// password is offered as the prefilled answer.
	    /// </summary>
	    private string passwordPrompt = "";

	    /// <summary>
	    /// Value 6 selects the custom authentication loop and value 5 enables gssapi-with-mic.
	    /// SetAuthenticationMode rejects 5 where Defaults.P() is false.
	    /// </summary>
	    private int authMode = 2;

	    private bool useNone = true; /// <summary>Whether the client will attempt to authenticate with the 'none' auth method.</summary>

	    /// <summary>
	    /// When true, each method is marked done after one attempt, so later passes of the
	    /// authentication loop skip it unless a fallback rule clears the mark again.
	    /// </summary>
	    private bool doNotRepeatAuthMethods = true;

	    private string kerberosRealm = null; /// <summary>The realm to use for Kerberos authentication.</summary>

	    private bool kerberosDelegation = true; /// <summary>Whether to enable Kerberos delegation.</summary>

	    /// <summary>
	    /// When set, a signed public key request that gets a type 51 reply whose last byte is 0 is
	    /// treated as accepted, by replacing the reply with a new type 52 packet.
	    /// </summary>
	    private bool allowRejectedSignature = false;

	    private int gssapiMechanisms = 0; /// <summary>The GSSAPI mechanisms (kerberos or krb5) to use for authentication with GSS-API.</summary>

	    /// <summary>
	    /// Zero disables reconnection unless keep-alive is set. Mode 2 enables reconnection in
	    /// ConnectToAsync even when the first connection fails, and ShouldReconnect tests mode 2 on
	    /// its own.
	    /// </summary>
	    private int autoReconnect = 0; /// <summary>The auto reconnect mode.</summary>

	    /// <summary>
	    /// A value of zero or less means no limit. AttemptReconnectAsync then reports -1 remaining
	    /// attempts, and the limit checks in RetryConnectionAsync and ShouldReconnect always pass.
	    /// </summary>
	    private int maxRetryCount = 0;

	    /// <summary>
	    /// RetryConnectionAsync multiplies this by 1000 and adds it to Clock.E() to set
	    /// nextRetryTime. With the default 5, the next try is gated 5000 Clock.E() units after the
	    /// last one.
	    /// </summary>
	    private int retryInterval = 5;

	    private string fingerprintHashAlgorithm = "SHA256"; /// <summary>Fingerprint hash algorithm</summary>

	    private CertificateData currentHostKey = null; /// <summary>The server host key while it is being verified.</summary>

	    /// <summary>
	    /// Earliest Clock.E() value at which RetryConnectionAsync will try again. It is updated
	    /// after every attempt, whether it succeeded or failed.
	    /// </summary>
	    private long nextRetryTime = 0L;

	    /// <summary>
	    /// Counts failed attempts in a row. It is reset to zero after a successful reconnect or
	    /// after error 301, and it is compared with maxRetryCount by both RetryConnectionAsync and
	    /// ShouldReconnect.
	    /// </summary>
	    private int retryCount = 0;

	    /// <summary>
	    /// Set after a successful negotiation or by auto-reconnect mode 2. It is cleared by logoff,
	    /// by a cancel from OnReconnecting, by error 301, and when the retry limit is reached.
	    /// </summary>
	    private bool reconnectEnabled = false;

	    private bool reconnecting = false; /// <summary>Whether a reconnection attempt is in progress.</summary>

	    /// <summary>
	    /// Zero leaves Pageant unused. With 1, a failed Pageant attempt marks public key as done
	    /// and the loop moves on. With 2, Pageant is used even when a local key exists, and its
	    /// failure ends authentication.
	    /// </summary>
	    private int pageantAuth = 0; /// <summary>Whether or not built-in Pageant auth is enabled.</summary>

	    private bool fallbackKeyboardAuth = false; /// <summary>Whether to fall back to keyboard-interactive auth.</summary>

	    private bool waitForChannelClose = true; /// <summary>Whether to wait for the channels to close on logoff.</summary>

	    /// <summary>
	    /// When true, logoff waits in a loop until the server closes the connection instead of
	    /// closing it through the base class.
	    /// </summary>
	    private bool waitForServerDisconnect = false;

		/// <summary>Disconnecting flag</summary>
		protected internal bool Disconnecting = false;

		/// <summary>Whether authentication should be tried with all available auth methods.</summary>
	    private bool tryAllAuthMethods = false;

	    /// <summary>
	    /// Lets the password method run with an empty password, asking for one through
	    /// OnKeyboardInteractive. It also allows a switch to password after another method fails.
	    /// </summary>
	    private bool fallbackPasswordAuth = false;

	    /// <summary>
	    /// Filled by InitKerberosToken and ComputeGssMic through the out argument of kerberos.i.
	    /// HandleKexMessageAsync and the message 31 branch of HandleKexPacketAsync send it to the
	    /// server.
	    /// </summary>
	    private byte[] kerberosClientToken = null; /// <summary>The token data of Kerberos client-side authentication</summary>

	    /// <summary>
	    /// Null for the first InitKerberosToken call. It is then taken from the server's messages
	    /// 31 and 32 during GSS key exchange and passed back into the next security-context call.
	    /// </summary>
	    private byte[] kerberosServerToken = null; /// <summary>The token data of the Kerberos package offered by the server.</summary>

	    private KerberosClient kerberos = new KerberosClient(); /// <summary>The Kerberos wrapper for the current authentication.</summary>

	    private IComponentHost componentHost = null; /// <summary>The event handler for CallbackSSH* events</summary>

	    private ConnectionEventSink connectionSink = null; /// <summary>The event handler for ChannelSSH* and Connected, Disconnected events</summary>


		/// <summary>Creates a new SSHClient instance with the specified callback object.</summary>
		public SshClientSession(object owner, object context) : base(owner, null, context)
		{
			// The owner may implement either sink interface, both, or neither. Each one it
			// implements is stored before the defaults are set, so events raised during setup can
			// already reach it.
			if (owner is ConnectionEventSink)
				connectionSink = (ConnectionEventSink)owner;
			if (owner is IComponentHost)
				componentHost = (IComponentHost)owner;
			InitializeDefaults();
		}

		private void MarkDisconnectRequested()
		{
			disconnectRequested = true;
		}

		/// <summary>
		/// The loop also starts when only keep-alive is set, because each pass ends with
		/// SendKexInitAsync even when no reconnect is needed. If a loop is already scheduled, the
		/// call does nothing.
		/// </summary>
		private void ScheduleReconnect()
		{
			if (GetAutoReconnect() == 0 && !(GetKeepAliveInterval() > 0))
				return;
			if (reconnectScheduled)
				return;
			reconnectScheduled = true;
			// The loop runs on the thread pool, so ConnectToAsync can return while its first pass
			// is still waiting for the locks.
			Task.Run(new Func<Task>(StartReconnectAsync));
		}

		/// <summary>
		/// One pass of the background loop. Each pass schedules the next one through
		/// DelayedReconnectAsync for as long as ShouldReconnect agrees.
		/// </summary>
		private async Task RunReconnectLoopAsync()
		{
			try
			{
				try
				{
					// Lock order is stateLock and then ConnectLock. The finally block releases
					// them in the reverse order.
					await stateLock.WaitAsync();
					await ConnectLock.WaitAsync();
					// Checked after the locks are held, so a Disconnect(true) that got stateLock
					// first makes this pass skip both the retry and the send.
					if (!disconnectRequested && !agd)
					{
						if (!IsConnected() && !reconnecting && reconnectEnabled && GetAutoReconnect() > 0)
							await RetryConnectionAsync();
						// Runs on every pass that is not cancelled, even when the connection is
						// already up. This is why ScheduleReconnect also starts the loop when only
						// keep-alive is set.
						await SendKexInitAsync();
					}
				}
				catch (Exception ex)
				{
					r(ex);
				}
			}
			finally
			{
				ConnectLock.Release();
				stateLock.Release();
				// Either another pass is queued or reconnectScheduled is cleared. So the flag is
				// true exactly while a pass is pending or running.
				if (ShouldReconnect())
					Task.Run(new Func<Task>(DelayedReconnectAsync));
				else
					reconnectScheduled = false;
			}
		}

		/// <summary>
		/// Worked case: autoReconnect 1, maxRetryCount 3, retryCount 3, not connected. Mode 2 is
		/// not tested, 3 &lt; 3 fails, so the result is false and the loop stops. While connected
		/// it returns true, so the loop keeps running.
		/// </summary>
		private bool ShouldReconnect()
		{
			if (disconnectRequested)
				return false;
			if (agd)
				return false;
			if (IsConnected())
				return true;
			// For mode 2, and for every other nonzero mode, an unlimited count or a count still
			// under the limit keeps the loop alive. Mode 0 with no connection always stops it.
			if (GetAutoReconnect() == 2)
				return GetMaxRetryCount() <= 0 || retryCount < GetMaxRetryCount();
			if (GetMaxRetryCount() <= 0 || retryCount < GetMaxRetryCount())
				return GetAutoReconnect() != 0;
			return false;
		}

		/// <summary>
		/// The flag is set before waiting on stateLock. A pass that is already queued will then see
		/// it and skip its work.
		/// </summary>
		public override void Disconnect(bool requested)
		{
			if (requested)
				disconnectRequested = true;

			stateLock.Wait();
			try
			{
				base.Disconnect(requested);
			}
			finally
			{
				stateLock.Release();
			}
		}

		/// <summary>
		/// Runs from the constructor and each time the receive loop ends, so settings made through
		/// the setters and HandleRequestAsync do not carry over to the next session. It leaves the
		/// Pageant, fallback, wait, try-all and fingerprint algorithm settings unchanged.
		/// </summary>
		private void InitializeDefaults()
		{
			expectedHostKey = null;
			acceptAnyServerCert = false;
			acceptedFingerprints = "";
			serverCaKey = "";
			signedSshCert = "";
			user = "";
			password = "";
			serverHostKey = null;
			passwordPrompt = "";
			authMode = 2;
			useNone = true;
			doNotRepeatAuthMethods = true;
			kerberosRealm = null;
			kerberosDelegation = true;
			allowRejectedSignature = false;
			gssapiMechanisms = 0;
			autoReconnect = 0;
			maxRetryCount = 0;
			retryInterval = 5;
			nextRetryTime = 0L;
			retryCount = 0;
			reconnectEnabled = false;
			reconnecting = false;
			// The ClientSSHVersion setting of HandleRequestAsync writes through the same rX call,
			// so that setting must be applied after this reset to last.
			rX("SSH-2.0-RaldaRix Client 2022");
			// eta is the middle of the three sizes sent by SendDhGroupInitAsync and the value
			// behind the PreferredDHGroupBits setting.
			eta = 2048;
		}


		/// <summary>Specifies the object to be used as the SSHClient callback.</summary>
		public override void AttachEvents(object sink)
		{
			if (sink is ConnectionEventSink)
				connectionSink = (ConnectionEventSink)sink;
			if (sink is IComponentHost)
				componentHost = (IComponentHost)sink;
			base.AttachEvents(sink);
		}


		/// <summary>Removes this instance as an event sink for the active SSHClient callback
		/// object.
		/// </summary>
		public override void DetachEvents()
		{
			connectionSink = null;
			componentHost = null;
			base.DetachEvents();
		}


		/// <summary>
		/// Returns evh, which AuthenticateServiceAsync sets after the loop succeeds and
		/// ForwardAsync clears.
		/// </summary>
		public bool IsAuthenticated3()
		{
			return evh;
		}

		/// <summary>
        /// The auto reconnect mode.<para></para>
		/// </summary>
        public int GetAutoReconnect()
		{
				return autoReconnect;
		}

        /// <summary>
        /// The number of times a connection retry will be attempted.<para></para>
		/// </summary>
        public int GetMaxRetryCount()
		{
				return maxRetryCount;
		}

        /// <summary>
        /// The interval, in seconds, between connection retries.<para></para>
		/// </summary>
        public int GetRetryInterval()
		{
				return retryInterval;
		}

		/// <summary>
        /// The expected server host key. If specified, the server's host key is accepted when it matches this key.<para></para>
		/// </summary>
        public CertificateData GetHostKey()
		{
				return expectedHostKey;
		}

		/// <summary>
        /// Whether any server host key is accepted without verification.<para></para>
		/// </summary>
        public bool GetAcceptAnyServerCert()
		{
				return acceptAnyServerCert;
		}

        /// <summary>
        /// Username for the connected user.<para></para>
		/// </summary>
        public string GetUser()
		{
				return user;
		}

        /// <summary>
        /// Password for the connected user.<para></para>
		/// If the AuthMode property specifies an authentication mode that uses another value for authentication, this property is not required.
		/// </summary>
        public string GetPassword()
		{
				return password;
		}

        /// <summary>
        /// The authentication mode.<para></para>
		/// </summary>
        public int GetAuthenticationMode()
		{
				return authMode;
		}

        /// <summary>
        /// The GSSAPI mechanisms to use for authentication with GSS-API.<para></para>
		/// </summary>
        public int GetGssapiMechanisms()
		{
				return gssapiMechanisms;
		}

		/// <summary>
        /// The CA key used to accept a signed server host key.<para></para>
		/// </summary>
        public string GetServerCaKey()
		{
				return serverCaKey;
		}

		public void SetAutoReconnect(int propValue)
		{
				autoReconnect = propValue;
		}

		public void SetHostKey(CertificateData propValue)
		{
				expectedHostKey = propValue;
		}

		public void SetAcceptAnyServerCert(bool propValue)
		{
				acceptAnyServerCert = propValue;
		}

		public void SetUser(string propValue)
		{
				user = propValue;
		}

		public void SetPassword(string propValue)
		{
				password = propValue;
		}

		/// <summary>
		/// The check throws before the field is written, so a rejected mode 5 leaves the previous
		/// mode active.
		/// </summary>
		public void SetAuthenticationMode(int propValue)
		{
	if (!Defaults.P() && propValue == 5)
	{
    throw new SshException(702, "GSSAPIWithMic mode is not supported on this operating system.");
	}
				authMode = propValue;
		}

		public void SetGssapiMechanisms(int propValue)
		{
				gssapiMechanisms = propValue;
		}

		/// <summary>
		/// Stores the key and then rebuilds the host key algorithm list, so that a configured CA
		/// key can change which host key form the server is asked to send.
		/// </summary>
		public void SetServerCaKey(string propValue)
		{
				serverCaKey = propValue;

			// When ArrayHelper.jQ(propValue) is false, the RSA certificate name is added first.
			// Entries of OL() are then copied in their order, except those for which
			// ArrayHelper.WQ against that name holds.
			string[] availableAlgorithms = OL();
			ByteQueue availableAlgorithmList = new ByteQueue();
			if (!ArrayHelper.jQ(propValue))
				availableAlgorithmList.Add("ssh-rsa-cert-v01@openssh.com");
			for (int i = 0; i < availableAlgorithms.Length; i++)
			{
				string s=availableAlgorithms[i];

				if (!ArrayHelper.WQ(s, "ssh-rsa-cert-v01@openssh.com"))
					availableAlgorithmList.Add(availableAlgorithms[i]);
			}
			// The ByteQueue is copied into a plain string array before being passed to rp.
			availableAlgorithms = new String[availableAlgorithmList.Count];
			for (int i = 0; i < availableAlgorithmList.Count; i++)
				availableAlgorithms[i] = (String)availableAlgorithmList[i];
			base.rp(availableAlgorithms);
		}

		/// <summary>
        /// The fingerprint hash algorithm.<para></para>
		/// </summary>
		public void SetSshFingerprintHashAlgorithm(string propValue)
		{
				fingerprintHashAlgorithm = propValue;
		}

        public string GetSshFingerprintHashAlgorithm()
		{
				return fingerprintHashAlgorithm;
		}

		/// <summary>
		/// The reset only happens when the base loop returns normally. An exception from the base
		/// loop skips InitializeDefaults.
		/// </summary>
		public override async Task RunReceiveLoopAsync()
		{
			await base.RunReceiveLoopAsync();
			InitializeDefaults();
		}

		/// <summary>Called after a successful reconnection.</summary>
		protected internal virtual void OnReconnected() {}

		protected internal virtual void OnReconnectFailed(int code, string description, int attempt, int remaining) {}

		/// <summary>Attempts to reconnect to the server.</summary>
		protected internal virtual async Task AttemptReconnectAsync()
		{
			if (IsConnected())
				return;
			// A one-element array lets the OnReconnecting handler set cancel[0]. That disables
			// reconnection until a later successful negotiation sets reconnectEnabled again.
			bool[] cancel = new bool[1];
			// Example: maxRetryCount 5 and retryCount 1 give 5 - 1 - 1 = 3 attempts left after
			// this one. With no limit the value is -1.
			int remaining = GetMaxRetryCount() <= 0 ? -1 : GetMaxRetryCount() - retryCount - 1;
			OnReconnecting(((SshSession2)this).GetServerVersionString(), GetCipherCount(), retryCount + 1, remaining, GetMaxRetryCount(), GetRetryInterval(), 0, 0, cancel);
			if (cancel[0])
			{
				reconnectEnabled = false;
				return;
			}
			try
			{
				await OpenConnection(true);
				if (IsConnected())
				{
					retryCount = 0;
					OnReconnected();
				}
			}
			catch (Exception ex)
			{
				// Events are raised only if the failure left the session disconnected. The
				// exception is always rethrown, so RetryConnectionAsync counts the attempt.
				if (!IsConnected())
				{
					NotifyStatus(SshException.H(ex), SshException.E(ex));
					OnReconnectFailed(SshException.H(ex), SshException.E(ex), retryCount + 1, remaining);
				}
				throw new SshException(ex);
			}
		}

		/// <summary>
		/// Runs at most one attempt, and only when no attempt is running, the retry limit allows
		/// it, and Clock.E() has reached nextRetryTime.
		/// </summary>
		protected internal virtual async Task RetryConnectionAsync()
		{
			if (reconnecting)
				return;
			if (!(GetMaxRetryCount() <= 0 || retryCount < GetMaxRetryCount()))
				return;
			if (Clock.E() < nextRetryTime)
				return;
			try
			{
				reconnecting = true;
				await AttemptReconnectAsync();
				retryCount = 0;
			}
			catch (Exception e)
			{
				// Every failure counts, but an SshException with code 301 turns reconnection off
				// and resets the count.
				retryCount = retryCount + 1;
				if (e is SshException)
					if (((SshException)e).d() == 301)
					{
						reconnectEnabled = false;
						retryCount = 0;
					}
			}
			finally
			{
				// Example: maxRetryCount 3 and a third failure leave retryCount at 3. 3 < 3 fails,
				// so reconnection is disabled and status 1037 is raised if still disconnected.
				if (reconnectEnabled && GetMaxRetryCount() > 0 && !(retryCount < GetMaxRetryCount()))
				{
					reconnectEnabled = false;
					if (!IsConnected())
						NotifyStatus(1037, "Reconnection attempts stopped. MaxRetryCount reached.");
				}
				// Set in the finally block, so the gap applies after successes and failures alike.
				nextRetryTime = Clock.E() + retryInterval * 1000;
				reconnecting = false;
			}
		}

		/// <summary>
		/// Each branch tests the request against one or two setting names. When int1.U() holds, the
		/// current value is returned as a string. Otherwise the value from int1.m(), V(), d() or
		/// W() is stored, matching the field's type, and an empty string is returned. Names no
		/// branch accepts go to the base class.
		/// </summary>
		protected internal override async Task<string> HandleRequestAsync(AuthRequest int1)
		{
			if (int1.W("UseNone"))
			{
				if (int1.U())
				{
					return useNone.ToString() ?? "";
				}
				useNone = int1.m();
			}
			else if (int1.W("AcceptAnyServerCert") || int1.W("SSHAcceptAnyServerHostKey"))
			{
				if (int1.U())
				{
					return GetAcceptAnyServerCert().ToString() ?? "";
				}
				SetAcceptAnyServerCert(int1.m());
			}
			else if (int1.W("SSHAcceptServerHostKeyFingerPrint"))
			{
				if (int1.U())
				{
					return acceptedFingerprints;
				}
				// Stored as given. The comma list is split only when VerifyDhReplyAsync runs.
				acceptedFingerprints = int1.d();
			}
			else if (int1.W("SSHAcceptServerCAKey"))
			{
				if (int1.U())
				{
					return GetServerCaKey();
				}
				// Goes through SetServerCaKey, so setting it also rebuilds the host key algorithm
				// list.
				SetServerCaKey(int1.d());
			}
			else if (int1.W("DoNotRepeatAuthMethods"))
			{
				if (int1.U())
				{
					return doNotRepeatAuthMethods.ToString() ?? "";
				}
				doNotRepeatAuthMethods = int1.m();
			}
			else if (int1.W("ClientSSHVersion") || int1.W("ClientSSHVersionString"))
			{
				if (int1.U())
				{
					return GetServerVersion();
				}
				rX(int1.d());
			}
			else if ((int1.W("ServerSSHVersion") || int1.W("ServerSSHVersionString")) && int1.U())
			{
				return GetHostName();
			}
			else if (int1.W("KerberosRealm"))
			{
				if (int1.U())
				{
					return kerberosRealm;
				}
				kerberosRealm = int1.W();
			}
			else if (int1.W("KerberosDelegation"))
			{
				if (int1.U())
				{
					return kerberosDelegation.ToString() ?? "";
				}
				kerberosDelegation = int1.m();
			}
			else if (int1.W("GSSAPIMechanisms"))
			{
				if (int1.U())
				{
					return GetGssapiMechanisms().ToString() ?? "";
				}
				SetGssapiMechanisms(int1.V());
			}
			else if (int1.W("KerberosCacheCredentials"))
			{
				// The platform check comes before the get/set test, so where Defaults.P() is false
				// even reading this setting throws 702.
				if (!Defaults.P())
				{
    throw new SshException(702, "KerberosCacheCredentials is not supported on this operating system.");
				}
				if (int1.U())
				{
					return KerberosClient.c().ToString() ?? "";
				}
				KerberosClient.o(int1.m());
			}
			else if (int1.W("KerberosCacheExpiration"))
			{
				if (!Defaults.P())
				{
    throw new SshException(702, "KerberosCacheExpiration is not supported on this operating system.");
				}
				if (int1.U())
				{
					return KerberosClient.H().ToString() ?? "";
				}
				KerberosClient.r(int1.V());
			}
			else if (int1.W("KerberosReleaseCachedCredentials"))
			{
				if (!Defaults.P())
				{
    throw new SshException(702, "KerberosReleaseCachedCredentials is not supported on this operating system.");
				}
				// Acts whether or not int1.U() holds, and returns an empty string.
				KerberosClient.J();
			}
			else if (int1.W("PreferredDHGroupBits"))
			{
				if (int1.U())
				{
					return eta.ToString() ?? "";
				}
				// The value is passed through AlgorithmNames.V before storing, so reading it back
				// can give a different number than the one written.
				eta = AlgorithmNames.V(int1.V());
			}
			else if (int1.W("MaxDHGroupBits"))
			{
				if (int1.U())
				{
					return etc.ToString() ?? "";
				}
				// etc is the third size sent in the group-exchange request. Like the preferred
				// size, it is passed through an AlgorithmNames helper before being stored.
				etc = AlgorithmNames.F(int1.V());
			}
			else if (int1.W("AllowRejectedSignature"))
			{
				if (int1.U())
				{
					return allowRejectedSignature.ToString() ?? "";
				}
				allowRejectedSignature = int1.m();
			}
			else
			{
				if (int1.W("UpdateTerminalSize") && !int1.U())
				{
					// Only write requests reach here. The value is split with ArrayHelper.Wd on
					// commas.
					string[] string1 = ArrayHelper.Wd(int1.d(), ",");
					// Only an exactly four-part value resizes: the parts become channel id, width,
					// height and pixel flag, in that order. A value with any other part count is
					// ignored and an empty string is returned.
					if (string1.Length == 4)
					{
						await ResizeTerminalAsync(GetChannel(string1[0]), (int)ArrayHelper.jx(string1[1]), (int)ArrayHelper.jx(string1[2]), ArrayHelper.WQ(string1[3], "true"));
					}
					string1 = null;
				}
				else if (int1.W("SignedSSHCert"))
				{
					if (int1.U())
					{
						return signedSshCert ?? "";
					}
					signedSshCert = int1.d();
				}
				else if (int1.W("SSHPubKeyAuthSigAlgorithms"))
				{
					if (int1.U())
					{
						// Reads come from GetAllowedHostKeys and writes go through rr. The same
						// list is what SelectSignatureAlgorithm walks.
						return ((SshSession2)this).GetAllowedHostKeys();
					}
					rr(int1.d());
				}
				else if (int1.W("PasswordPrompt"))
				{
					if (int1.U())
					{
						return passwordPrompt;
					}
					passwordPrompt = int1.d();
				}
				else if (int1.W("AutoReconnect"))
				{
					if (int1.U())
					{
						return autoReconnect.ToString() ?? "";
					}
					autoReconnect = int1.V();
				}
				else if (int1.W("MaxRetryCount"))
				{
					if (int1.U())
					{
						return maxRetryCount.ToString() ?? "";
					}
					maxRetryCount = int1.V();
				}
				else if (int1.W("RetryInterval"))
				{
					if (int1.U())
					{
						return retryInterval.ToString() ?? "";
					}
					retryInterval = int1.V();
				}
				else if (int1.W("SSHFingerprintHashAlgorithm"))
				{
					if (int1.U())
					{
						return GetSshFingerprintHashAlgorithm();
					}
					SetSshFingerprintHashAlgorithm(int1.d());
				}
				else if (int1.W("EnablePageantAuth"))
				{
					if (int1.U())
					{
						return pageantAuth.ToString() ?? "";
					}
					// Zero can always be written. Only a nonzero value is rejected where
					// Defaults.P() is false.
					if (!Defaults.P() && int1.V() != 0)
					{
    throw new SshException(702, "EnablePageantAuth is not supported on this operating system.");
					}
					pageantAuth = int1.V();
				}
				else if (int1.W("FallbackKeyboardAuth"))
				{
					if (int1.U())
					{
						return fallbackKeyboardAuth.ToString() ?? "";
					}
					fallbackKeyboardAuth = int1.m();
				}
				else if (int1.W("FallbackPasswordAuth"))
				{
					if (int1.U())
					{
						return fallbackPasswordAuth.ToString() ?? "";
					}
					fallbackPasswordAuth = int1.m();
				}
				else if (int1.W("WaitForServerDisconnect"))
				{
					if (int1.U())
					{
						return waitForServerDisconnect.ToString() ?? "";
					}
					waitForServerDisconnect = int1.m();
				}
				else if (int1.W("WaitForChannelClose"))
				{
					if (int1.U())
					{
						return waitForChannelClose.ToString() ?? "";
					}
					waitForChannelClose = int1.m();
				}
				else if (int1.W("TryAllAvailableAuthMethods"))
				{
					if (int1.U())
					{
						return tryAllAuthMethods.ToString() ?? "";
					}
					tryAllAuthMethods = int1.m();
				}
				else if (int1.W("SSHFingerPrintMD5") && int1.U())
				{
					if (currentHostKey != null)
					{
						return currentHostKey.F("MD5");
					}
				}
				else if (int1.W("SSHFingerPrintSHA1") && int1.U())
				{
					if (currentHostKey != null)
					{
						return currentHostKey.F("SHA1");
					}
				}
				else if (int1.W("SSHFingerPrintSHA256") && int1.U())
				{
					if (currentHostKey != null)
					{
						return currentHostKey.F("SHA256");
					}
				}
				else if (int1.W("SendExtInfoC"))
				{
					if (int1.U())
					{
						return SS.ToString() ?? "";
					}
					SS = int1.m();
				}
				else
				{
					string string2 = await base.HandleRequestAsync(int1);
					return string2;
				}
			}
			// Reached after every store and after a fingerprint read outside the callback, both of
			// which give an empty string.
			return "";
		}

		public virtual async Task ConnectToAsync(string host, int port)
		{
			try
			{
				// A new connection clears the disconnect that the last close requested.
				disconnectRequested = false;
				F(host);
				((SshSession2)this).SetBatchSize(port);
				await OpenConnection(true);
			}
			finally
			{
				// Runs even when the connection failed. In mode 2 this lets the loop scheduled
				// next retry a first connection that never came up.
				if (GetAutoReconnect() == 2)
					reconnectEnabled = true;
				c();
				ScheduleReconnect();
			}
		}

		/// <summary>
		/// With true it opens and negotiates a connection. With false it logs off, closes channels
		/// and waits according to the two wait settings.
		/// </summary>
		public override async Task OpenConnection(bool connect)
		{
			if (connect)
			{
				// Error 104 is raised before any state is touched, so a second connect leaves the
				// open session as it is.
				if (IsConnected())
				{
					throw new SshException(104, "Already connected. If you want to reconnect, close the current connection first.");
				}
				try
				{
					await NegotiateAsync();
					reconnectEnabled = true;
				}
				catch (Exception ex)
				{
					// Whatever failed, the half-open connection is torn down first. Code 1200 then
					// reconnects by recursion, and does so again each time 1200 repeats. Other
					// SshExceptions are wrapped, and any other exception becomes 1036.
					await base.OpenConnection(false);
					if (ex is SshException)
					{
						if (connect && ((SshException)ex).d() == 1200)
						{
							await OpenConnection(true);
							return;
						}
						throw new SshException(ex);
					}
					throw new SshException(ex, 1036, "SSH connection failed: " + SshException.E(ex));
				}
			}
			else
			{
				if (!IsConnected())
					return;
				// Both flags are cleared here so the background loop will not bring the connection
				// back after a logoff the caller asked for.
				MarkDisconnectRequested();
				reconnectEnabled = false;
				Disconnecting = true;
				try
				{
					// Errors from closing a single channel are ignored so one failing channel does
					// not stop the others or the logoff message.
					Hashtable channels = GetEnvironment();
					IEnumerator channelIds = BufferPool.g(channels);
					while (channelIds.MoveNext())
					{
						string channelid = (string)channelIds.Current;
						try
						{
							await ((Channel)BufferPool.w(channels, channelid)).LA();
						}
						catch (Exception)
						{ }
					}

					await SendErrorAsync2(11, "logoff");

					// b() runs before the waits and c() after them, but only when asl is set and
					// at least one wait is enabled.
					bool socketNeedRelease = asl && (waitForChannelClose || waitForServerDisconnect);
					try
					{
						if (socketNeedRelease)
							((IConnectionFlush)this).b();
						if (waitForChannelClose)
						{
							// Reads packets through J() until no channels remain or the connection
							// drops.
							while (IsConnected() && BufferPool.c(channels) > 0)
							{
								await ((IConnectionFlush)this).J();
							}
						}
					}
					finally
					{
						// The channel table is cleared even if waiting failed. The connection is
						// then closed by the base class, unless waitForServerDisconnect asks to
						// wait for the server to close it.
						channels.Clear();
						if (waitForServerDisconnect)
						{
							while (IsConnected())
							{
								await ((IConnectionFlush)this).J();
							}
						}
						else
						{
							await base.OpenConnection(false);
						}
						if (socketNeedRelease)
							c();
					}
				}
				finally
				{
					// Disconnecting stays true for the whole logoff, including the waits, and is
					// cleared even if logoff throws.
					Disconnecting = false;
				}
			}
		}

		protected internal override async Task NegotiateAsync()
		{
			RA();
			// Clearing the stored host key makes VerifyDhReplyAsync run full verification for this
			// connection instead of the rekey comparison.
			serverHostKey = null;
			((HttpProxyConnection)this).SetServerKey(Defaults.afo);
			pb(true);
			// gss-* key exchange needs SSPI, so where Defaults.P() is false it is not offered.
			if (!Defaults.P())
				SetKexAlgorithms(Array.FindAll(GetKexNames(), kex => !AlgorithmNames.H(kex)));
			// The base negotiation, and therefore the whole key exchange, must finish before user
			// authentication for the ssh-connection service starts.
			await base.S(true, true);
			await base.NegotiateAsync();
			await AuthenticateServiceAsync("ssh-connection");
			c();
		}

		/// <summary>Logs off from an SSH Server and closes the connection.</summary>
		public virtual async Task CloseAsync()
		{
			await OpenConnection(false);
		}

		/// <summary>Exchanges keys again (rekey) on the open connection.</summary>
		public async Task ExchangeKeysAsync()
		{
			await ReadNextPacketAsync();
		}

		/// <summary>Creates a channel.</summary>
		public async Task<string> OpenChannelAsync(string channelType)
		{
			// The returned string is the channel's number from r(). OpenTerminalAsync and
			// OpenServiceAsync take that string back through GetChannel.
			Channel channel = await SendGlobalRequestAsync(channelType, null);
			return channel.r().ToString() ?? "";
		}

		public async Task<string> OpenChannelRawAsync(string host, int port, string originHost, int originPort)
		{
			Channel channel = await OpenChannelAsync(host, port, originHost, originPort);
			return channel.r().ToString() ?? "";
		}

		/// <summary>Opens a terminal on a channel.</summary>
		public async Task OpenTerminalAsync(string channelId, string terminalType, int width, int height, bool usePixels, string modes)
		{
			await RequestTerminalAsync(GetChannel(channelId), terminalType, width, height, usePixels, modes);
		}

		/// <summary>Starts a service on a channel.</summary>
		public async Task OpenServiceAsync(string channelId, string service, string parameter)
		{
			await StartServiceAsync(GetChannel(channelId), service, parameter);
		}

protected internal override void OnInitialize() {
  ((HttpProxyConnection)this).rC(22);
}

/// <summary>
/// Uses the shared helper so that client and server lists are matched in the same way during every
/// negotiation.
/// </summary>
protected internal override string NegotiateAlgorithm(string[] algorithms, string[] serverAlgorithms) {
  return SshSession2.FindCommonAlgorithm(algorithms, serverAlgorithms);
}

/// <summary>
/// These four setters only store values. In the shown code SendBytes keeps the client's ECDH public
/// key (eue), SetPrivateKeyBlobOverride keeps the server's ECDH value (eud), and
/// SetPublicKeyOverride keeps the server's DH value (esy). ResetState2 and ComputeFipsSharedSecret
/// read them later.
/// </summary>
public override void SendPacket(PublicKeyBlob value) {
  esx = value;
}
public override void SetPublicKeyOverride(PublicKeyBlob value) {
  esy = value;
}
public override void SendBytes(byte[] value) {
  eue = value;
}
public override void SetPrivateKeyBlobOverride(byte[] value) {
  eud = value;
}
/// <summary>
/// Used when Defaults.aft is set. The ECDH branch matches the one in ResetState2, and the other
/// groups go through KeyExchangeHasher.b with five stored values. The result is stored in esw.
/// </summary>
private void ComputeFipsSharedSecret() {
  if (AlgorithmNames.c(esb)) {
   byte[] secret=null;
   // The peer key takes the curve number (cax) from the client's own key pair. It must therefore
   // be the same curve that SendEcdhInitAsync chose.
   DhKeyPair peerKey=new DhKeyPair(euc.cax, eud);
    try {
      secret=CipherFactory.uS(euc, peerKey);
    }
    catch (Exception ex) {
      NotifyStatus(1038, SshException.E(ex));
      throw new SshException(1038, SshException.E(ex));
    }
    esw=new PublicKeyBlob(1, secret);
  }
  else {
    try {
      // Any failure becomes error 1038 with the "Diffie Hellman failed." prefix. Unlike the ECDH
      // branch, no status event is raised.
      esw=new PublicKeyBlob(1, KeyExchangeHasher.b(esy, esx, esv, est, esu));
    }
    catch (Exception ex)
    {
      throw new SshException(1038, "Diffie Hellman failed. " + ex.Message);
    }
  }
}

public override void ResetState2() {
  // The FIPS path computes ECDH secrets through the FIPS helper and other groups through
  // KeyExchangeHasher. If ECDH fails, a status is raised and the key exchange fails with 1038.
  if (Defaults.aft)
    this.ComputeFipsSharedSecret();
  else if (AlgorithmNames.c(esb) || AlgorithmNames.J(esb)) {
   byte[] secret=null;
   // The same peer key construction as in ComputeFipsSharedSecret. The curve comes from euc, the
   // server's value from eud.
   DhKeyPair peerKey=new DhKeyPair(euc.cax, eud);
    try {
      secret=CipherFactory.uS(euc, peerKey);
    }
    catch (Exception ex) {
      NotifyStatus(1038, SshException.E(ex));
      throw new SshException(1038, SshException.E(ex));
    }
    esw=new PublicKeyBlob(1, secret);
  }
  else {
    // Plain Diffie-Hellman without the FIPS flag: esw comes from esy.b with esv and est.
    esw=esy.b(esv, est);
  }
}
public override void SetHostName(string value) {
  eth=value;
}
public override void SendText(string value) {
  eti=value;
}
public override string GetHostName() {
  return eti;
}
public override void ProcessInput(byte[] value) {
  etj=value;
}
public override void ProcessOutput(byte[] value) {
  etk=value;
}

	/// <summary>
	/// After the base handling, sends the client's opening key-exchange message, with the form
	/// chosen by the AlgorithmNames checks on esb.
	/// </summary>
	protected internal override async Task HandleKexMessageAsync(SftpPacket int0)
	{
		await base.HandleKexMessageAsync(int0);
		if (AlgorithmNames.b(esb))
		{
			await SendDhGroupInitAsync();
		}
		else if (AlgorithmNames.c(esb))
		{
			await SendEcdhInitAsync();
		}
		else if (AlgorithmNames.H(esb))
		{
			// In the GSS branch, SendEcdhInitAsync does not send its own packet, because
			// AlgorithmNames.H holds there. It only saves the public key through SendBytes into
			// eue, and that key is read back here.
			byte[] int2 = Defaults.afk;
			if (AlgorithmNames.J(esb))
			{
				await SendEcdhInitAsync();
				int2 = eue;
			}
			else
			{
				InitDhGroup();
				int2 = GetDhPublicA().b();
			}
			// The Kerberos token is produced after the key value is ready. Message 30 then carries
			// the token first and the key value second.
			InitKerberosToken();
			int0 = DecodePacketType(30);
			int0.rU(kerberosClientToken);
			int0.rU(int2);
			await SendPacketFlagAsync(int0, true);
			int2 = null;
		}
		else
		{
			// Fallback for the fixed-group exchange: one message 30 that holds only the client's
			// public value.
			InitDhGroup();
			LogInfo("Sending Diffie-Hellman key exchange initialization request.");
			int0 = DecodePacketType(30);
			int0.rU(GetDhPublicA().b());
			await SendPacketFlagAsync(int0, true);
		}
	}

	protected internal async Task SendDhGroupInitAsync()
	{
		LogInfo("Sending Diffie-Hellman Group key exchange initialization request.");
		// Checked before anything is built, so with Defaults.aft set, a preferred size above 4096
		// fails with 1034 and nothing is sent.
		if (Defaults.aft && eta > 4096)
		{
    throw new SshException(1034, "The DH key size should less than or equal to 4096 bits.");
		}
		// Three sizes in order: 1024, then eta, then etc. With the default eta the middle value is
		// 2048.
		SftpPacket request = DecodePacketType(34);
		request.rp(1024);
		request.rp(eta);
		request.rp(etc);
		await SendPacketFlagAsync(request, true);
	}

	protected internal async Task SendEcdhInitAsync()
	{
		LogInfo("Sending ECDH key exchange initialization request.");
		try
		{
			SftpPacket request = DecodePacketType(30);
			AsymmetricAlgorithm ecdh = CipherFactory.o("ecdh");
			// The curve numbers set here are 0, 1 and 2 for the three NIST curves and 5 for
			// curve25519, each with its own hash. The numbers 0, 1 and 2 match the curve mapping
			// in public key authentication.
			if (esb.Equals("ecdh-sha2-nistp256") || esb.Equals(AlgorithmNames.ffn))
			{
				CipherFactory.K(ecdh, 0);
				ete = CipherFactory.x("SHA256");
			}
			else if (esb.Equals("ecdh-sha2-nistp384"))
			{
				CipherFactory.K(ecdh, 1);
				ete = CipherFactory.x("SHA384");
			}
			else if (esb.Equals("ecdh-sha2-nistp521"))
			{
				CipherFactory.K(ecdh, 2);
				ete = CipherFactory.x("SHA512");
			}
			else if (esb.Equals("curve25519-sha256") || esb.Equals("curve25519-sha256@libssh.org") || esb.Equals(AlgorithmNames.ffo))
			{
				CipherFactory.K(ecdh, 5);
				ete = CipherFactory.x("SHA256");
			}
			// For curve25519 the raw caw bytes are sent. The NIST curves send euc.m(false)
			// instead.
			euc = (DhKeyPair)CipherFactory.b(ecdh, true);
			byte[] publicKey = Defaults.afk;
			if (esb.Equals("curve25519-sha256") || esb.Equals("curve25519-sha256@libssh.org") || esb.Equals(AlgorithmNames.ffo))
				publicKey = euc.caw;
			else
				publicKey = euc.m(false);
			SendBytes(publicKey);
			// In GSS key exchange the key travels inside the combined message that
			// HandleKexMessageAsync builds, so no message 30 is sent here.
			if (!AlgorithmNames.H(esb))
			{
				request.rU(publicKey);
				await SendPacketFlagAsync(request, true);
			}
		}
		catch (CryptographicException ex)
		{
			throw new SshException(1038, SshException.E(ex));
		}
	}

	protected internal async Task SendDhGroupRequestAsync(SftpPacket packet)
	{
		// The server's group message gives two values, est and esu, read in that order. The group
		// size in bits is taken from est.
		est = new PublicKeyBlob(1, packet.pH());
		esu = new PublicKeyBlob(1, packet.pH());
		int bits = est.J();
		try
		{
			if (esb.Equals(AlgorithmNames.ffk))
				ete = CipherFactory.x("SHA256");
			else
				ete = CipherFactory.x("SHA1");
		}
		catch (CryptographicException ex)
		{
			throw new SshException(1034, "Cannot set diffie-hellman group: " + SshException.E(ex));
		}
		// The private exponent is bits/8 random bytes, so a 2048-bit group gives a 256-byte value.
		SetDhPrivateExponent(new PublicKeyBlob(1, CipherFactory.S(bits / 8)));
		LogInfo("Sending Diffie-Hellman group exchange init message. Server selected safe prime with order of " + bits.ToString() + " bits.");
		// Message 32 carries esx.b(). HandleKexPacketAsync moves the state to 2 after this
		// returns.
		packet = DecodePacketType(32);
		packet.rU(esx.b());
		await SendPacketFlagAsync(packet, true);
	}

	protected internal async Task VerifyDhReplyAsync(SftpPacket packet)
	{
		LogInfo("Verifying server's Diffie-Hellman key exchange response.");
		// The host key blob comes first in the reply and is read before the server's value and the
		// signature, which follow it in that order.
		byte[] hostKeyBlob = packet.pH();
		SetSessionId(hostKeyBlob);
		byte[] caKey = Defaults.afk;
		bool validCertificate = false;
		string certSubject = "";
		string certIssuer = "";
		CertificateData hostKey = null;

		// Signed RSA host keys are parsed with ParseSignedHostKey. The key used from then on is
		// the plain RSA key taken from the certificate, together with its CA key and check result.
		if (ArrayHelper.WQ(esc, "ssh-rsa-cert-v01@openssh.com"))
		{
			Hashtable signedKey = ParseSignedHostKey(hostKeyBlob);
			hostKey = new CertificateData(10, (byte[])BufferPool.w(signedKey, "HostKey"), "", "");
			caKey = (byte[])BufferPool.w(signedKey, "CAKey");
			validCertificate = ArrayHelper.WQ("true", (string)BufferPool.w(signedKey, "Result"));
			signedKey = null;
		}
		else if (IsCertificateAlgorithm(esc))
		{
			// Certificate host keys are built from the whole blob, and their subject and issuer
			// are passed to the callback.
			hostKey = new CertificateData(hostKeyBlob);
			certSubject = hostKey.mo();
			certIssuer = hostKey.mb();
		}
		else
		{
			hostKey = new CertificateData(10, hostKeyBlob, "", "");
		}

		// First exchange on this connection: full verification. Later exchanges only check that
		// the key did not change.
		if (serverHostKey == null)
		{
			serverHostKey = hostKey;
			// The result starts from the accept-any flag. Each check below can set it, and the
			// callback gets the final say.
			bool[] verified = new bool[] { acceptAnyServerCert };
			if (expectedHostKey != null)
			{
				HostKeyIdentity expected = expectedHostKey.Wr();
				HostKeyIdentity actual = serverHostKey.Wr();
				// When both identities exist, the comparison replaces the current result, so a
				// configured key that does not match rejects the server even if accept-any is set.
				if (expected != null && actual != null)
					verified[0] = expected.Equals(actual);
				expected = null;
				actual = null;
			}
			string fingerprint = serverHostKey.F(GetSshFingerprintHashAlgorithm());
			// Example: with the SHA256 setting and a list holding only an MD5 fingerprint, the
			// SHA256 pass fails. The second loop then skips SHA256, tries SHA1, and MD5 matches,
			// so the key is accepted.
			if (acceptedFingerprints != null && acceptedFingerprints.Length > 0)
			{
				string[] serverFingerPrints = ArrayHelper.F(acceptedFingerprints, ",", true, false);
				if (serverFingerPrints != null && serverFingerPrints.Length > 0)
				{
					for (int i = 0; !verified[0] && i < serverFingerPrints.Length; i++)
						verified[0] = verified[0] | ArrayHelper.WQ(fingerprint, serverFingerPrints[i]);
					if (!verified[0])
					{
						string[] algo = new string[] { "SHA256", "SHA1", "MD5" };
						for (int i = 0; i < algo.Length; i++)
						{
							if (ArrayHelper.WQ(algo[i], GetSshFingerprintHashAlgorithm()))
								continue;
							string otherFingerprint = serverHostKey.F(algo[i]);
							for (int j = 0; !verified[0] && j < serverFingerPrints.Length; j++)
								verified[0] = verified[0] | ArrayHelper.WQ(otherFingerprint, serverFingerPrints[j]);
							if (verified[0])
								break;
							otherFingerprint = null;
						}
						algo = null;
					}
				}
				serverFingerPrints = null;
			}
			// The CA path is tried only if nothing else verified the key, the signed certificate
			// checked out, it carried a CA key, and a CA key is configured. The CA keys are then
			// compared through ArrayHelper.V.
			if (!verified[0] & validCertificate && caKey.Length != 0 && !ArrayHelper.jQ(serverCaKey))
			{
				if (ArrayHelper.V(caKey, ParseSignedCertificate(serverCaKey, null)))
					verified[0] = true;
			}
			string status = "";
			if (IsCertificateAlgorithm(esc))
			{
				string[] reasons = new string[1];
				string[] statusText = new string[1];
				uint rc = 0;
				try { rc = CertificateValidator.f(serverHostKey, new ByteQueue(), "", "", 0, "", "", reasons, statusText); }
				catch (Exception) { rc = uint.MaxValue; }
				// For certificate algorithms the validator's result replaces every earlier one. A
				// nonzero code or an exception from the validator rejects the key.
				verified[0] = rc == 0;
				if (!ArrayHelper.jQ(statusText[0]))
					status = statusText[0];
				reasons = null;
				statusText = null;
			}
			// currentHostKey is set only during the callback, so the fingerprint settings of
			// HandleRequestAsync can be read from inside it.
			currentHostKey = serverHostKey;

			// The handler gets the verified array and can change verified[0] in either direction
			// before the check that follows.
			OnServerAuthentication(hostKeyBlob, fingerprint, esc, certSubject, certIssuer, status, verified);

			currentHostKey = null;
			if (!verified[0])
			    throw new SshException(1030, "Server's host key has been rejected by user.");

			verified = null;
			fingerprint = null;
			status = null;
		}
		else
		{
			// On rekey the received key must match the first key in identity. A missing identity
			// on either side also counts as a mismatch.
			LogInfo("Verifying that server's host key matches original.");
			HostKeyIdentity received = hostKey.Wr();
			HostKeyIdentity original = serverHostKey.Wr();
			bool matches = false;
			if (received != null && original != null)
				matches = received.Equals(original);
			if (!matches)
			    throw new SshException(1030, "Server's host key was different during key renegotiation.");
			LogInfo("Verified server's host key matched original.");
			received = null;
			original = null;
		}
		// Only after the host key is accepted is the server's exchange value stored, as raw bytes
		// for ECDH or as a PublicKeyBlob otherwise, for ResetState2 to use.
		if (AlgorithmNames.c(esb))
		{
			SetPrivateKeyBlobOverride(packet.pH());
		}
		else
		{
			SetPublicKeyOverride(new PublicKeyBlob(1, packet.pH()));
		}
		byte[] signature = packet.pH();
		ComputeExchangeHash();
		// A signed RSA host key signs the exchange as plain ssh-rsa. Every other algorithm name is
		// used as negotiated.
		string signatureAlgorithm = esc.Equals("ssh-rsa-cert-v01@openssh.com") ? "ssh-rsa" : esc;
		if (!VerifySignature(serverHostKey, signatureAlgorithm, signature, GetExchangeHash()))
		    throw new SshException(1031, "Cannot verify server host key.");

		LogInfo("Diffie-Hellman key exchange complete. Calculating key sets.");
		DeriveKeys();

		// When esi is false the client sends its new-keys message right away. Otherwise that step
		// is left to other code.
		if (!esi)
		{
			await ConnectAsync3();
		}
	}

	/// <summary>
	/// The message is sent before SetupEncryption installs the new client keys, so it still goes
	/// out under the previous settings.
	/// </summary>
	protected internal override async Task ConnectAsync3()
	{
		LogInfo("Sending new key packet to server. Setting client keys.");
		await SendPacketFlagAsync(DecodePacketType(21), true);
		SetupEncryption(etp, etr, etq, ets, ett, etw);
	}

	protected internal override void Disconnect()
	{
		LogInfo("Received new key packet from server. Setting server keys.");
		SetupDecryption(etx, etz, ety, eua, eub, euf);
	}

	/// <summary>
	/// Picks the algorithm name for public key authentication from the allowed list, according to
	/// the local key's type (1 RSA names, 2 DSS, 3 ECDSA, 4 EdDSA). It throws 1032 if no entry
	/// fits.
	/// </summary>
	private string SelectSignatureAlgorithm()
	{
		string separator = ",";
		string text2 = separator;
		// The allowed list gets a trailing comma, and evu is the server's list, which the
		// authentication failure message also reports.
		string value = base.GetAllowedHostKeys();
		if ((object)value != null)
		{
			text2 = value + text2;
		}
		string[] array = ArrayHelper.F(text2, ",", true, true);
		// The server's list is split only if it is non-empty. Otherwise the RSA preference check
		// below is skipped.
		string[] array2 = ((evu.Length > 0) ? ArrayHelper.F(evu, ",", true, true) : null);
		for (int i = 0; i < array.Length; i++)
		{
			string text3 = array[i].Trim();
			// For RSA keys, rsa-sha2-256 and then rsa-sha2-512 are preferred when both lists
			// contain them, whatever their position in the client list.
			if (GetKeyType() == 1)
			{
				if (array2 != null)
				{
					if (ArrayHelper.WJ(array, "rsa-sha2-256") && ArrayHelper.WJ(array2, "rsa-sha2-256"))
					{
						return "rsa-sha2-256";
					}
					if (ArrayHelper.WJ(array, "rsa-sha2-512") && ArrayHelper.WJ(array2, "rsa-sha2-512"))
					{
						return "rsa-sha2-512";
					}
				}
				// When ArrayHelper.jQ holds for the configured list, each key type's first check
				// passes on the first entry, so the type's default name is returned.
				if (ArrayHelper.jQ(value) || ArrayHelper.WQ(text3, "ssh-rsa"))
				{
					return "ssh-rsa";
				}
				if (ArrayHelper.WQ(text3, "rsa-sha2-256"))
				{
					return "rsa-sha2-256";
				}
				if (ArrayHelper.WQ(text3, "rsa-sha2-512"))
				{
					return "rsa-sha2-512";
				}
				if (ArrayHelper.WQ(text3, "rsa-sha2-256-cert-v01@openssh.com"))
				{
					return "rsa-sha2-256-cert-v01@openssh.com";
				}
				if (ArrayHelper.WQ(text3, "rsa-sha2-512-cert-v01@openssh.com"))
				{
					return "rsa-sha2-512-cert-v01@openssh.com";
				}
			}
			if (GetKeyType() == 2 && (ArrayHelper.jQ(value) || ArrayHelper.WQ(text3, "ssh-dss")))
			{
				return "ssh-dss";
			}
			// For ECDSA the name is read from the key's own public blob, so the curve follows the
			// key rather than the list entry.
			if (GetKeyType() == 3 && (ArrayHelper.jQ(value) || ArrayHelper.WQ(text3, "ecdsa-sha2-nistp256") || ArrayHelper.WQ(text3, "ecdsa-sha2-nistp384") || ArrayHelper.WQ(text3, "ecdsa-sha2-nistp521")))
			{
				return new SftpPacket(GetPublicKeyBlob(GetCertificate())).pr();
			}
			// With no configured list an EdDSA key's own name (from its blob) says which of the two it is.
			if (GetKeyType() == 4 && (ArrayHelper.jQ(value) ? new SftpPacket(GetPublicKeyBlob(GetCertificate())).pr() == "ssh-ed448" : ArrayHelper.WQ(text3, "ssh-ed448")))
			{
				return "ssh-ed448";
			}
			if (GetKeyType() == 4 && (ArrayHelper.jQ(value) || ArrayHelper.WQ(text3, "ssh-ed25519")))
			{
				return "ssh-ed25519";
			}
			if (GetKeyType() == 1 && !GetCertificate().Wb() && ArrayHelper.WQ(text3, "x509v3-sign-rsa"))
			{
				return "x509v3-sign-rsa";
			}
			if (GetKeyType() == 2 && !GetCertificate().Wb() && ArrayHelper.WQ(text3, "x509v3-sign-dss"))
			{
				return "x509v3-sign-dss";
			}
		}
		// The two errors differ only in whether the configured list is included in the message.
		if (ArrayHelper.jQ(value))
		{
			string text4 = "Cannot find a valid client signing algorithm.";
			throw new SshException(1032, text4);
		}
		string text5 = "The client signing algorithm is not available: " + value;
		throw new SshException(1032, text5);
	}

	/// <summary>
	/// Asks for the ssh-userauth service and then repeats authentication requests until a reply of
	/// type 52 arrives. On each pass the first eligible method wins, in this order: custom (mode
	/// 6), publickey, gssapi-keyex, gssapi-with-mic, password, keyboard-interactive. If none is
	/// eligible, error 1032 is thrown.
	/// </summary>
	protected internal async Task AuthenticateServiceAsync(string service)
	{
		await SendRequestAsync("ssh-userauth");
		LogInfo("Authenticating user for service \"" + service + "\".");
		SftpPacket os = DecodePacketType(50);
		os.E(user, "UTF-8");
		os.E(service, "US-ASCII");
		// The first request either names the none method or, when useNone is false, writes an
		// empty method name and a false flag. Either way the reply normally carries the method
		// list.
		if (useNone)
		{
			os.E("none", "US-ASCII");
		}
		else
		{
			os.rA("");
			os.ro(false);
		}
		LogInfo("Requesting user's authentication mechanism list from SSH host.");

		SftpPacket tS = await BuildMessageAsync(os, new byte[] { 52, 51 });
		string authList = "";
		// If the first reply is already type 52, the loop below is skipped and the user counts as
		// authenticated.
		if (ReadMessageType(tS) != 52) authList = tS.pr();
		// Marks which methods were tried: index 2 password, 3 publickey, 4 keyboard-interactive, 5
		// gssapi-with-mic, 7 gssapi-keyex. Index 0 is set at the start and no other index is used.
		bool[] authDone = new bool[8];
		authDone[0] = true;
		// The Pageant window is looked up only when Pageant use is enabled. A handle that is found
		// counts as a key source even without a local key.
		nint pagent = pageantAuth != 0 ? FindWindow("Pageant", "Pageant") : IntPtr.Zero;

		bool loopLock = false;
		while (ReadMessageType(tS) != 52)
		{
			string[] auths = ArrayHelper.Wd(authList, ",");
			string currentAttempt = "Anonymous";
			os = DecodePacketType(50);
			os.E(user, "UTF-8");
			os.E(service, "US-ASCII");
			// Custom mode ignores the method list. It hands a value derived from each reply to
			// OnCustomAuth, sends the file data named by the handler's answer, and repeats until a
			// reply of type 52 or 51.
			if (GetAuthenticationMode() == 6)
			{
				LogInfo("Attempting custom authentication.");
				while (true)
				{
					string custAuthInfo = await HashAsync(tS.F());
					string[] misc = new string[] { custAuthInfo };
					OnCustomAuth(misc);
					os = new SftpPacket();
					os.rp(0);
					os.rr(0);
					os.H(await ReadFileAsync(misc[0]));
					tS = await BuildMessageAsync(os, Defaults.afk);
					if (ReadMessageType(tS) == 52 || ReadMessageType(tS) == 51)
						break;
				}
			}
			else if (ArrayHelper.WJ(auths, "publickey") && (GetKeyType() != 0 || pageantAuth == 2 || pagent != IntPtr.Zero) && !authDone[3])
			{
				currentAttempt = "Public key";
				LogInfo("Attempting public key authentication.");
				// Pageant is used when it is required, or when there is no local key and a Pageant
				// window was found.
				if (pageantAuth == 2 || (GetKeyType() == 0 && pagent != IntPtr.Zero))
				{
					LogInfo("PageantAuth is enabled, attempting Pageant authentication.");
					try
					{
						tS = await PageantAuthenticateAsync(service, tS);
						LogInfo("Pageant authentication succeeded.");
					}
					catch (Exception ex)
					{
						LogInfo("Pageant authentication falied: " + ex.Message);
						// In required mode the error ends authentication. In mode 1, public key is
						// marked done and the loop picks another method.
						if (pageantAuth == 2) throw ex;
						if (pageantAuth == 1)
						{
							authDone[3] = true;
							continue;
						}
					}
				}
				else
				{
					byte[] publicKey = Defaults.afk;
					string signAlgo = "";
					int keyAlgo = 0;
					string digestName = "";
					KeyBlobSigner signTask = null;
					if (GetCertificate() != null && GetCertificate().Wl())
					{ //PEM key
						try
						{
							signTask = new KeyBlobSigner(null, age);
							signTask.i(GetCertificate());

							// The signing algorithm follows the key kind. For ECDSA the curve
							// numbers 0, 1 and 2 also choose the digest used later.
							keyAlgo = GetCertificate().mU();
							if (keyAlgo == 1)
								signAlgo = "ssh-rsa";
							else if (keyAlgo == 2)
								signAlgo = "ssh-dss";
							else if (keyAlgo == 3)
							{
								int curve = ((DhKeyPair)CertificateValidator.x(GetCertificate())).cax;
								if (curve == 0)
								{
									digestName = "SHA256";
									signAlgo = "ecdsa-sha2-nistp256";
								}
								else if (curve == 1)
								{
									digestName = "SHA384";
									signAlgo = "ecdsa-sha2-nistp384";
								}
								else if (curve == 2)
								{
									digestName = "SHA512";
									signAlgo = "ecdsa-sha2-nistp521";
								}
							}
							else if (keyAlgo == 4)
							{
								// For EdDSA keys, cax 3 gives ssh-ed25519 and cax 4 gives
								// ssh-ed448.
								int qCoordLen = ((DhKeyPair)CertificateValidator.g(GetCertificate())).cax;
								if (qCoordLen == 3)
								{
									signAlgo = "ssh-ed25519";
								}
								else if (qCoordLen == 4)
								{
									signAlgo = "ssh-ed448";
								}
							}

							publicKey = GetPublicKeyBlob(GetCertificate());
						}
						catch (Exception)
						{
							// If the PEM path fails, the signer is released and set to null, so
							// the signed-certificate or key-list path below is used instead.
							if (signTask.U())
								signTask.V();
							signTask.m();
							signTask = null;
						}
					}
					if (signTask == null)
					{ // try sig override
						// A configured signed certificate takes priority over
						// SelectSignatureAlgorithm. If it does not parse, the empty key blob is
						// still sent and only a log entry is written.
						if (!ArrayHelper.jQ(signedSshCert))
						{
							string[] algo = new string[1];
							publicKey = ParseSignedCertificate(signedSshCert, algo);
							signAlgo = algo[0];
							if (publicKey.Length == 0)
								LogInfo("Failed to parse 'SignedSSHCert': \"" + signedSshCert + "\".");
							algo = null;
						}
						else
						{
							signAlgo = SelectSignatureAlgorithm();
							publicKey = SelectHostKey(signAlgo);
							// The chosen algorithm is logged at level 2 only when GetWindowSize()
							// is 2 or more.
							if (!(GetWindowSize() < 2))
								LogMessage(2, "Selected public key signature algorithm: " + signAlgo);
						}
					}

					// The first public key request has a false flag and no signature. A type 60
					// reply means the server will accept this key, and only then is the signed
					// request built.
					os.E("publickey", "US-ASCII");
					os.ro(false);
					os.rA(signAlgo);
					os.rU(publicKey);

					tS = await BuildMessageAsync(os, new byte[] { 60, 51, 52 });
					if (ReadMessageType(tS) == 60)
					{
						os = DecodePacketType(50);
						os.E(user, "UTF-8");
						os.E(service, "US-ASCII");
						os.E("publickey", "US-ASCII");
						os.ro(true);
						os.rA(signAlgo);
						os.rU(publicKey);
						// The signed data is the session id followed by the request built so far.
						SftpPacket toBeSigned = new SftpPacket();
						toBeSigned.rU(GetSessionId());
						toBeSigned.H(os.U(5)); // cut off signature field
						if (signTask != null)
						{
							try
							{
								// RSA and ECDSA keys pass different modes to the signer. For ECDSA
								// the data is hashed first with the curve's digest, and the hash
								// is signed.
								if (keyAlgo == 1)
								{
									signTask.P(6);
									signTask.F(toBeSigned.F());
								}
								else if (keyAlgo == 3)
								{
									HashAlgorithm digest = CipherFactory.x(digestName);
									byte[] sha = digest.ComputeHash(toBeSigned.F());
									signTask.P(4161);
									signTask.F(sha);
								}
								signTask.g();
								byte[] asn1SigValue = signTask.c();
								if (keyAlgo == 3)
								{ // ECDSA signature needs to be converted from asn.1 for ssh
									SftpPacket sig = new SftpPacket();
									// Example: a 64-byte result from a P-256 key splits into two
									// 32-byte halves. Each half goes through CipherFactory.lU and
									// is written as its own field.
									int coordLen = asn1SigValue.Length / 2;
									sig.rU(CipherFactory.lU(ArrayHelper.L(asn1SigValue, 0, coordLen))); // r coordinate of ecdsa signature
									sig.rU(CipherFactory.lU(ArrayHelper.L(asn1SigValue, coordLen, coordLen))); // s coordinate of ecdsa signature
									asn1SigValue = sig.F();
								}
								// The outer length is the name length plus the signature length
								// plus 8. For example, "ecdsa-sha2-nistp256" (19 characters) with
								// a 64-byte blob gives 91.
								os.rp(signAlgo.Length + asn1SigValue.Length + 8);
								os.rA(signAlgo);
								os.rU(asn1SigValue);
							}
							finally
							{
								if (signTask.U())
									signTask.V();
								signTask.m();
								signTask = null;
							}
						}
						else
							SignData(os, toBeSigned.F(), signAlgo);
						// The signed request is answered by type 52 or type 51. Type 51 goes
						// through the failure handling after this branch.
						tS = await BuildMessageAsync(os, new byte[] { 52, 51 });
						if (ReadMessageType(tS) == 51 && allowRejectedSignature && tS.r(tS.S() - 1) == 0 /* was sig fallback needed? */)
							tS = DecodePacketType(52);
					}
					publicKey = null;
					signAlgo = null;
					digestName = null;
					signTask = null;
				}
				// Set whether the key came from Pageant, a PEM signer or the key list.
				if (doNotRepeatAuthMethods) authDone[3] = true;
			}
			else if (Defaults.afs && ArrayHelper.WJ(auths, "gssapi-keyex") && AlgorithmNames.H(esb) && !authDone[7] && Defaults.P())
			{
				// Used only when GSS was the key exchange. The MIC covers the session id, byte 50,
				// user, service and method name, and ComputeGssMic signs it with the Kerberos
				// context left from that exchange.
				currentAttempt = "GSS-API KeyExchange";
				LogInfo("Attempting GSS-API KeyExchange authentication.");

				os.E("gssapi-keyex", "US-ASCII");
				SftpPacket toBeSigned = new SftpPacket();
				toBeSigned.rU(GetSessionId());
				toBeSigned.rq(50);
				toBeSigned.E(user, "UTF-8");
				toBeSigned.E(service, "US-ASCII");
				toBeSigned.rA("gssapi-keyex");
				byte[] mic = ComputeGssMic(toBeSigned.F());
				os.rU(mic);

				tS = await BuildMessageAsync(os, new byte[] { 52, 51, 64 });
				if (doNotRepeatAuthMethods) authDone[7] = true;
			}
			else if (Defaults.afs && ArrayHelper.WJ(auths, "gssapi-with-mic") && GetAuthenticationMode() == 5 && !authDone[5] && Defaults.P())
			{
				// Offers the mechanism OIDs from the GSSAPI setting. A type 60 reply is followed
				// by the Kerberos token exchange and a signed MIC. The backend is released in the
				// finally block whatever happens.
				currentAttempt = "GSS-API with MIC";
				LogInfo("Attempting GSS-API with MIC authentication.");

				os.E("gssapi-with-mic", "US-ASCII");
				KerberosClient gssBackend = new KerberosClient();
				try
				{
					string[] OIDs = AlgorithmNames.P(GetGssapiMechanisms());
					os.rp(OIDs.Length);

					for (int i = 0; i < OIDs.Length; i++)
					{
						ExtensionEntry outOID = new ExtensionEntry();
						outOID.pS(OIDs[i]);
						os.rU(outOID.rU());
					}

					tS = await BuildMessageAsync(os, new byte[] { 60, 51 });
					if (ReadMessageType(tS) == 60)
					{
						bool foundMechanism = true;
						string kerbRealm = kerberosRealm;
						gssBackend.q(AlgorithmNames.E(tS.pH()));
						foundMechanism = gssBackend.P();
						bool hasPassword = (object)GetPassword() != null && GetPassword().Length > 0;
						// The default realm is looked up when none is configured and there is
						// either no service principal from v() or a password to log in with.
						bool lookupRealm = foundMechanism && (kerbRealm == null || kerbRealm.Length == 0)
							&& (((object)((HttpProxyConnection)this).v() == null || ((HttpProxyConnection)this).v().Length == 0) | hasPassword);
						if (lookupRealm)
						{
							LogInfo("Looking up default Kerberos Realm.");
							kerbRealm = gssBackend.L(null);
						}

						if (kerbRealm != null && kerbRealm.Length > 0)
							LogInfo("Using Kerberos Realm '" + kerbRealm + "'.");
						if (hasPassword)
						{
							gssBackend.S(GetUser() + (foundMechanism ? "@" + kerbRealm : ""), null, GetPassword());
						}
						String tgtString = ((HttpProxyConnection)this).v();
						// Without a configured principal, it becomes "host/" followed by
						// GetServerVersionString(), "@" and the realm.
						if (foundMechanism && (tgtString == null || tgtString.Length == 0))
							tgtString = "host/" + ((SshSession2)this).GetServerVersionString() + "@" + kerbRealm;
						if (foundMechanism)
							LogInfo("Acquiring client Kerberos credentials with service principal '" + tgtString + "'.");

						SftpPacket toBeSigned = new SftpPacket();
						toBeSigned.rU(GetSessionId());
						toBeSigned.rq(50);
						toBeSigned.E(user, "UTF-8");
						toBeSigned.E(service, "US-ASCII");
						toBeSigned.rA("gssapi-with-mic");

						gssBackend.b(tgtString, false);

						byte[] serverToken = null;
						byte[] authenticatorToken = null;
						// Each continuation token goes out as type 61 and must be answered with
						// type 61. Any other reply ends the token loop early, and the code goes on
						// to the MIC step.
						bool hasMore = true;
						do
						{
							LogInfo("Calling InitializeSecurityContext." + (serverToken != null ? " Server Token has " + serverToken.Length.ToString() + " bytes." : ""));
							hasMore = gssBackend.i(tgtString, kerberosDelegation, false, serverToken, out authenticatorToken);
							if (hasMore)
							{
								os = DecodePacketType(61);
								os.rU(authenticatorToken);
								tS = await BuildMessageAsync(os, new byte[] { 61, 51 });
								if (ReadMessageType(tS) != 61)
								{
									LogInfo("GSSAPI-WITH-MIC authentication failed - invalid server response");
									break;
								}
								serverToken = tS.pH();
							}
						} while (hasMore);

						// The last token from the security context is sent without waiting for a
						// reply. The MIC follows as type 66.
						if (authenticatorToken != null && authenticatorToken.Length != 0)
						{
							os = DecodePacketType(61);
							os.rU(authenticatorToken);
							await SendPacketAsync(os);
						}

						LogInfo("Authenticating with username '" + gssBackend.E() + "'.");
						LogInfo("Signing GSSAPI MIC packet.");

						byte[] mic = gssBackend.V(toBeSigned.F());
						os = DecodePacketType(66);
						os.rU(mic);

						tS = await BuildMessageAsync(os, new byte[] { 52, 51, 64 });

						kerbRealm = null;
						tgtString = null;
						toBeSigned = null;
						serverToken = null;
						authenticatorToken = null;
						mic = null;
					}
					OIDs = null;
				}
				finally
				{
					gssBackend.b();
				}
				if (doNotRepeatAuthMethods) authDone[5] = true;
				gssBackend = null;
			}
			else if (ArrayHelper.WJ(auths, "password") && (fallbackPasswordAuth || (password != null && password.Length > 0)) && !authDone[2])
			{
				currentAttempt = "Password";
				LogInfo("Attempting password authentication.");
				// The password is asked for through OnKeyboardInteractive on a retry after an
				// earlier failure (loopLock) and whenever password fallback is on. The answer
				// replaces the stored password.
				if (loopLock || fallbackPasswordAuth)
				{
					string[] returnedPassword = { "" };
					OnKeyboardInteractive("", "Please enter the password.", "Password: ", returnedPassword, true);
					password = returnedPassword[0] != null ? returnedPassword[0] : "";
					returnedPassword = null;
				}

				os.E("password", "US-ASCII");
				os.ro(false);
				os.E(password, "UTF-8");

				tS = await BuildMessageAsync(os, new byte[] { 52, 51, 60 });
				// Type 60 here means the server asks for a password change. The same request is
				// sent again with a true flag and both the old and the new password.
				if (ReadMessageType(tS) == 60)
				{
					LogInfo("SSHHost has requested that the user change their password.");
					string[] returnedPassword = { "" };
					OnKeyboardInteractive("", "Please enter a new password.", "New password: ", returnedPassword, true);
					if (returnedPassword[0] == null)
						returnedPassword[0] = "";

					LogInfo("Requesting new user password.");
					os = DecodePacketType(50);
					os.E(user, "UTF-8");
					os.E(service, "US-ASCII");
					os.E("password", "US-ASCII");
					os.ro(true);
					os.E(password, "UTF-8");
					os.E(returnedPassword[0], "UTF-8");

					tS = await BuildMessageAsync(os, new byte[] { 52, 51 });
					// The new password is kept only if the server did not answer with type 51.
					if (ReadMessageType(tS) != 51)
					{
						password = returnedPassword[0];
					}
					returnedPassword = null;
				}
				if (doNotRepeatAuthMethods)
					authDone[2] = true;
			}
			else if (ArrayHelper.WJ(auths, "keyboard-interactive") && !authDone[4])
			{
				currentAttempt = "Keyboard-Interactive";
				LogInfo("Attempting keyboard-interactive authentication.");

				os.E("keyboard-interactive", "US-ASCII");
				os.rA("");
				os.rA("");

				// Both the language and the submethods fields are sent empty. The server then
				// repeats type 60 info requests until it answers with 52 or 51.
				tS = await BuildMessageAsync(os, new byte[] { 52, 60, 51 });
				while (ReadMessageType(tS) == 60)
				{
					string name = tS.pr();
					string instruction = tS.pr();
					tS.pr();
					// The language string is read and dropped. The count sets how many answers
					// follow in the reply.
					int promptCount = tS.pS();
					string[] returnedPrompt = { "" };
					os = DecodePacketType(61);
					os.rp(promptCount);
					// With zero prompts the handler is still called once with an empty prompt, and
					// the reply holds a count of 0 and no answers.
					if (promptCount == 0)
					{
						OnKeyboardInteractive(name, instruction, "", returnedPrompt, false);
					}
					else
					{
						for (int i = 0; i < promptCount; i++)
						{
							string prompt = tS.pr();
							bool echoOn = tS.T();
							// The stored password is prefilled only when the prompt matches
							// passwordPrompt. The handler can still overwrite the answer.
							if (WildcardMatcher.E(prompt.ToLower(CultureInfo.InvariantCulture).Trim(), passwordPrompt.ToLower(CultureInfo.InvariantCulture)))
							{
								returnedPrompt[0] = password;
							}
							OnKeyboardInteractive(name, instruction, prompt, returnedPrompt, echoOn);
							if (returnedPrompt[0] == null)
							{
								returnedPrompt[0] = "";
							}
							os.rA(returnedPrompt[0]);
							returnedPrompt[0] = "";
						}
					}
					tS = await BuildMessageAsync(os, new byte[] { 52, 60, 51 });

					name = null;
					instruction = null;
					returnedPrompt = null;
				}
				if (doNotRepeatAuthMethods)
					authDone[4] = true;
			}
			else
			{
				throw new SshException(1032, "Cannot authenticate with provided credentials. The following authentication methods " +
					"are available for this user: " + authList + ".");
			}
			// A type 51 reply carries a new method list and a partial-success flag. With partial
			// success the loop simply continues with the new list.
			if (ReadMessageType(tS) == 51)
			{
				authList = tS.pr();
				bool partialSuccess = tS.T();
				if (!partialSuccess)
				{
					// Without partial success, the fallback rules are tried in order. First, a
					// password attempt that already failed may be retried once: loopLock makes
					// that retry prompt for a new password and blocks a second reset.
					if ((fallbackKeyboardAuth || tryAllAuthMethods) && ArrayHelper.WJ(auths, "password") && authDone[2] && !loopLock)
					{
						authDone[2] = false;
						loopLock = true;
						continue;
					}
					if (fallbackKeyboardAuth && ArrayHelper.WJ(auths, "keyboard-interactive") && !authDone[4])
					{
						LogInfo(currentAttempt + " authentication failed. Attemping keyboard-interactive authentication.");
						continue;
					}
					if (fallbackPasswordAuth && ArrayHelper.WJ(auths, "password") && !authDone[2])
					{
						LogInfo(currentAttempt + " authentication failed. Attemping Password authentication.");
						continue;
					}
					// With tryAllAuthMethods, the loop continues while any listed method that the
					// eligibility checks above would accept is still untried.
					if (tryAllAuthMethods && ((ArrayHelper.WJ(auths, "password") && !authDone[2] && password != null && password.Length > 0)
						|| (ArrayHelper.WJ(auths, "publickey") && !authDone[3] && (GetKeyType() != 0 || pageantAuth == 2 || pagent != IntPtr.Zero))
						|| (ArrayHelper.WJ(auths, "gssapi-with-mic") && !authDone[5] && Defaults.afs && GetAuthenticationMode() == 5)
						|| (ArrayHelper.WJ(auths, "keyboard-interactive") && !authDone[4])))
					{
						LogInfo(currentAttempt + " authentication failed.");
						continue;
					}
					string reasonString = "";
					// For a failed public key attempt, a note is added to the message when no
					// client signature algorithm appears in the server's list.
					if (currentAttempt.Equals("Public key") && evu.Length > 0)
					{
						bool sigOverlap = false;
						string[] clientProposedSigAlgos = ArrayHelper.F(((SshSession2)this).GetAllowedHostKeys(), ",", true, true);
						string[] serverSupportedSigAlgos = ArrayHelper.F(evu, ",", true, true);
						for (int i = 0; i < clientProposedSigAlgos.Length; i++)
						{
							string proposAlgo = clientProposedSigAlgos[i].Trim();
							if (!ArrayHelper.WJ(serverSupportedSigAlgos, proposAlgo))
								continue;
							sigOverlap = true;
							break;
						}
						if (!sigOverlap)
							reasonString = "no mutually supported public key signature algorithms (client: " + ArrayHelper.WA(",", clientProposedSigAlgos)
								+ " server: " + evu + ")";
					}
					string exceptionMsg = currentAttempt + " authentication failed. The following authentication methods are available for this user: " + authList + ".";
					if (reasonString.Length > 0) exceptionMsg = exceptionMsg + " Possible reason: " + reasonString;
					LogInfo(exceptionMsg);
					throw new SshException(1032, exceptionMsg);
				}
			}

			// Also reached on partial success and on replies other than 51, so one successful
			// login can log several method successes.
			LogInfo(currentAttempt + " authentication succeeded.");
		}

		if (euf.Equals("zlib@openssh.com"))
		{
			await StartAsync2();
		}

		LogInfo("Successfully authenticated user for service \"" + service + "\".");
		evh = true; // Sets authenticated flag in ancestor
	}

	protected internal async Task RequestTerminalAsync(Channel channel, string terminalType, int width, int height, bool usePixels, string modes)
	{
		int channelId = channel.r();
		LogInfo("Attempting to open " + terminalType + " terminal for channel [" + channelId.ToString() + "].");
		SftpPacket request = DecodePacketType(98);
		request.rp(channel.Ld());
		request.rA("pty-req");
		request.ro(true);
		request.rA(terminalType);
		// The size pairs depend on the pixel flag. A width of 80 and a height of 24 give 80, 24,
		// 0, 0 without it and 0, 0, 80, 24 with it.
		request.rp(usePixels ? 0 : width);
		request.rp(usePixels ? 0 : height);
		request.rp(usePixels ? width : 0);
		request.rp(usePixels ? height : 0);
		request.rU(ArrayHelper.jb(modes));
		// The request asks for a reply. Type 100 means refusal and raises 1033, while 99
		// continues.
		SftpPacket response = await BuildMessageAsync(request, new byte[] { 99, 100 });
		if (ReadMessageType(response) == 100)
		{
			throw new SshException(1033, "Could not open " + terminalType + " terminal for channel [" + channelId.ToString() + "].");
		}
		LogInfo("Successfully opened " + terminalType + " terminal for channel [" + channelId.ToString() + "].");
	}

	protected internal async Task ResizeTerminalAsync(Channel channel, int width, int height, bool usePixels)
	{
		int channelId = channel.r();
		LogInfo("Attempting to update terminal size for channel [" + channelId.ToString() + "].");
		SftpPacket request = DecodePacketType(98);
		request.rp(channel.Ld());
		request.rA("window-change");
		// No reply is requested and none is awaited, so a refused resize is not reported.
		request.ro(false);
		request.rp(usePixels ? 0 : width);
		request.rp(usePixels ? 0 : height);
		request.rp(usePixels ? width : 0);
		request.rp(usePixels ? height : 0);
		await SendPacketAsync(request);
		LogInfo("Successfully update terminal size for channel [" + channelId.ToString() + "].");
	}

	protected internal async Task StartServiceAsync(Channel channel, string service, string parameter)
	{
		string description = "";
		// The parameter is placed before the service name in the log text only when the subsystem
		// test holds. It is sent in the request whenever it is non-empty.
		if (ArrayHelper.WQ(service, "subsystem") && (object)parameter != null && parameter.Length > 0)
		{
			description = description + parameter + " ";
		}
		description += service;
		int channelId = channel.r();
		LogInfo("Attempting to start service \"" + description + "\" on channel [" + channelId.ToString() + "].");
		SftpPacket request = DecodePacketType(98);
		request.rp(channel.Ld());
		request.rA(service);
		request.ro(true);
		if ((object)parameter != null && parameter.Length > 0)
		{
			request.E(parameter, ((ProtocolBase)this).r());
		}
		SftpPacket response = await BuildMessageAsync(request, new byte[] { 99, 100 });
		if (ReadMessageType(response) == 100)
		{
			throw new SshException(1033, "Channel request failed: could not start \"" + description + "\".");
		}
		LogInfo("Successfully started service \"" + description + "\" on channel [" + channelId.ToString() + "].");
	}

	protected internal override async Task<bool> HandlePacketAsync(SftpPacket int0)
	{
    // Until esh reaches 4, every packet is treated as part of the key exchange.
    if (esh != 4)
    {
      bool int1 = await HandleKexPacketAsync(int0);
      return int1;
    }
    int int2 = ReadMessageType(int0);
    if (int2 == 53)
    {
      LogInfo("Userauth banner: " + int0.rK("UTF-8"));
    }
    else if (int2 == 64)
    {
      // A type 64 message is reported as error 1032, with two numbers and the UTF-8 text built
      // into the string.
      string string1 = "(" + int0.pS().ToString() + "." + int0.pS().ToString() + ") " + int0.rK("UTF-8");
      NotifyStatus(1032, string1);
    }
    else
    {
     bool int3 = await base.HandlePacketAsync(int0);
     return int3;
    }
    return true;
	}

	/// <summary>
	/// Returns an empty array unless ArrayHelper.F gives exactly three parts. The first part goes
	/// into string0[0] when the caller passes an array, and the second is decoded by ArrayHelper.b.
	/// </summary>
	protected internal byte[] ParseSignedCertificate(string int0, string[] string0)
	{
		try
		{
			if (ArrayHelper.jQ(int0))
			{
				return Defaults.afk;
			}
			string[] array = ArrayHelper.F(int0, " ", true, false);
			if (array.Length != 3)
			{
				return Defaults.afk;
			}
			if (string0 != null && string0.Length != 0)
			{
				string0[0] = array[0];
			}
			return ArrayHelper.b(array[1]);
		}
		catch (Exception)
		{
			// Any parse error also gives the empty array, which callers test through its Length.
			return Defaults.afk;
		}
	}

	/// <summary>
	/// Makes a new Kerberos client on each call and fills kerberosClientToken from
	/// kerberosServerToken. The first call passes a null server token, and later calls pass the one
	/// from message 31.
	/// </summary>
	private void InitKerberosToken()
	{
		kerberos = new KerberosClient();
		bool flag = true;
		string text = kerberosRealm;
		kerberos.q("Kerberos");
		flag = kerberos.P();
		bool hasPassword = (object)GetPassword() != null && GetPassword().Length > 0;
		// Same realm rule as in gssapi-with-mic: look it up only when none is configured and
		// either there is no principal from v() or a password is set.
		bool lookupRealm = flag && (text == null || text.Length == 0)
			&& (((object)((HttpProxyConnection)this).v() == null || ((HttpProxyConnection)this).v().Length == 0) | hasPassword);
		if (lookupRealm)
		{
			LogInfo("Looking up default Kerberos Realm.");
			text = kerberos.L(null);
		}
		if (text != null && text.Length > 0)
		{
			LogInfo("Using Kerberos Realm '" + text + "'.");
		}
		if (hasPassword)
		{
			kerberos.S(GetUser() + (flag ? "@" + text : ""), null, GetPassword());
		}
		string text2 = ((HttpProxyConnection)this).v();
		if (flag && (text2 == null || text2.Length == 0))
		{
			text2 = "host/" + GetServerVersionString() + "@" + text;
		}
		if (flag)
		{
			LogInfo("Acquiring client Kerberos credentials with service principal '" + text2 + "'.");
		}
		kerberos.b(text2, false);
		kerberosClientToken = null;
		LogInfo("Calling InitializeSecurityContext." + ((kerberosServerToken != null) ? (" Server Token has " + kerberosServerToken.Length.ToString() + " bytes.") : ""));
		kerberos.i(text2, kerberosDelegation, false, kerberosServerToken, out kerberosClientToken);
		LogInfo("Authenticating with username '" + kerberos.E() + "'.");
	}

	/// <summary>
	/// Keeps the Kerberos client that the key exchange made rather than creating a new one. It
	/// repeats the credential and context steps and then signs the data given to it.
	/// </summary>
	private byte[] ComputeGssMic(byte[] data)
	{
		byte[] array = null;
		bool flag = true;
		string text = kerberosRealm;
		flag = kerberos.P();
		bool hasPassword = (object)GetPassword() != null && GetPassword().Length > 0;
		bool lookupRealm = flag && (text == null || text.Length == 0)
			&& (((object)((HttpProxyConnection)this).v() == null || ((HttpProxyConnection)this).v().Length == 0) | hasPassword);
		if (lookupRealm)
		{
			LogInfo("Looking up default Kerberos Realm.");
			text = kerberos.L(null);
		}
		if (text != null && text.Length > 0)
		{
			LogInfo("Using Kerberos Realm '" + text + "'.");
		}
		if (hasPassword)
		{
			kerberos.S(GetUser() + (flag ? "@" + text : ""), null, GetPassword());
		}
		string text2 = ((HttpProxyConnection)this).v();
		if (flag && (text2 == null || text2.Length == 0))
		{
			text2 = "host/" + base.GetServerVersionString() + "@" + text;
		}
		if (flag)
		{
			LogInfo("Acquiring client Kerberos credentials with service principal '" + text2 + "'.");
		}
		kerberos.b(text2, false);
		LogInfo("Calling InitializeSecurityContext." + ((kerberosServerToken != null) ? (" Server Token has " + kerberosServerToken.Length.ToString() + " bytes.") : ""));
		kerberos.i(text2, kerberosDelegation, false, kerberosServerToken, out kerberosClientToken);
		LogInfo("Authenticating with username '" + kerberos.E() + "'.");
		LogInfo("Signing GSSAPI MIC packet.");
		array = kerberos.V(data);
		return array;
	}

	/// <summary>
	/// Two round trips with Pageant through shared memory. The first lists the keys and offers each
	/// one to the server without a signature until the server answers type 60. The second asks
	/// Pageant to sign for that key and sends the signed request.
	/// </summary>
	private async Task<SftpPacket> PageantAuthenticateAsync(string service, SftpPacket tS)
	{
		string text = "";
		byte[] array = null; // key blob
		byte[] token = null; // public key
		nint intPtr = IntPtr.Zero;
		nint intPtr2 = IntPtr.Zero;
		nint intPtr3 = FindWindow("Pageant", "Pageant");
		if (intPtr3 == IntPtr.Zero)
		{
			throw new SshException("Pageant is not running");
		}
		try
		{
			string mapName = Path.GetRandomFileName();
			// An 8192-byte named mapping under a random file name. Pageant finds it by the name
			// sent in the message.
			intPtr = CreateFileMapping(new IntPtr(-1), 0u, 4u, 0u, 8192u, mapName);
			if (intPtr == IntPtr.Zero)
			{
    throw new SshException("Failed to CreateFileMapping.");
			}
			nint intPtr4 = IntPtr.Zero;
			try
			{
				intPtr4 = MapViewOfFile(intPtr, 2u, 0u, 0u, 8192u);
				if (intPtr4 == IntPtr.Zero)
				{
    throw new SshException("Failed to MapViewOfFile for hWrite.");
				}
				// Integer fields are byte-swapped with the IPAddress order helpers, so on a
				// little-endian machine the buffer holds big-endian values.
				Marshal.WriteInt32(intPtr4, 0, IPAddress.NetworkToHostOrder(8188));
				Marshal.WriteByte(intPtr4, 4, (byte)11);
			}
			finally
			{
				if (intPtr4 != IntPtr.Zero)
				{
					UnmapViewOfFile(intPtr4);
					intPtr4 = IntPtr.Zero;
				}
			}
			CopyDataStruct tM = default(CopyDataStruct);
			if (IntPtr.Size == 4)
			{
				tM.dwData = new IntPtr(-2142351174); // COPYDATA_IDENTIFIER
			}
			else
			{
				tM.dwData = new IntPtr(2152616122L);
			}
			// The length counts the ANSI name plus its terminating zero byte.
			tM.cbData = mapName.Length + 1;
			try
			{
				tM.lpData = Marshal.StringToCoTaskMemAnsi(mapName);
				SendMessage(intPtr3, 74, IntPtr.Zero, ref tM);
			}
			finally
			{
				if (tM.lpData != IntPtr.Zero)
				{
					Marshal.FreeCoTaskMem(tM.lpData);
					tM.lpData = IntPtr.Zero;
				}
			}
			// Read all of the keys from Pageant.
			intPtr2 = MapViewOfFile(intPtr, 4u, 0u, 0u, 8192u);
			if (intPtr2 == IntPtr.Zero)
			{
    throw new SshException("Failed to MapViewOfFile for hRead.");
			}
			// Any reply type at offset 4 other than the expected one is reported as no response.
			if (Marshal.ReadByte(intPtr2, 4) != 12)
			{
    throw new SshException("No response from Pageant. Verify this application and Pageant are running under the same user account.");
			}
			int num = IPAddress.HostToNetworkOrder(Marshal.ReadInt32(intPtr2, 5));
			if (num == 0)
			{
    throw new SshException("No keys are available from Pageant.");
			}
			// Key entries start at offset 9. Each entry is a length-prefixed key blob followed by
			// a length-prefixed comment.
			int num2 = 9;
			for (int i = 0; i < num; i++)
			{
				int num3 = IPAddress.HostToNetworkOrder(Marshal.ReadInt32(intPtr2, num2));
				num2 += 4;
				array = new byte[num3];
				for (int j = 0; j < num3; j++)
				{
					array[j] = Marshal.ReadByte(intPtr2, num2 + j);
				}
				num2 += num3;
				int num4 = IPAddress.HostToNetworkOrder(Marshal.ReadInt32(intPtr2, num2));
				num2 += 4;
				num2 += num4; // skip the key comment
				SftpPacket oS = new SftpPacket(array);
				text = oS.pr();
				CertificateData yM2 = new CertificateData(99, array, "", "");
				token = GetPublicKeyBlob(yM2);
				SftpPacket query = DecodePacketType(50);
				query.E(user, "UTF-8");
				query.E(service, "US-ASCII");
				query.E("publickey", "US-ASCII");
				query.ro(false);
				query.rA(text);
				query.rU(token);
				// The loop stops at the first key the server accepts. After the loop, array and
				// token belong to that key.
				tS = await BuildMessageAsync(query, new byte[] { 60, 51, 52 });
				if (ReadMessageType(tS) == 60)
				{
					break;
				}
				oS = null;
				yM2 = null;
			}
		}
		finally
		{
			if (intPtr2 != IntPtr.Zero)
			{
				UnmapViewOfFile(intPtr2);
				intPtr2 = IntPtr.Zero;
			}
			if (intPtr != IntPtr.Zero)
			{
				CloseHandle(intPtr);
				intPtr = IntPtr.Zero;
			}
		}

		// If no key was accepted, the last reply is not type 60 and the error at the end is
		// thrown.
		if (tS != null && ReadMessageType(tS) == 60)
		{
			SftpPacket oS2 = DecodePacketType(50);
			oS2.E(user, "UTF-8");
			oS2.E(service, "US-ASCII");
			oS2.E("publickey", "US-ASCII");
			oS2.ro(true);
			oS2.rA(text);
			oS2.rU(token);
			SftpPacket oS3 = new SftpPacket();
			oS3.rU(GetSessionId());
			// The data to sign is the session id followed by the signed request without its
			// signature.
			oS3.H(oS2.U(5));
			byte[] bytes = oS3.F();
			try
			{
				string mapName = Path.GetRandomFileName();
				intPtr = CreateFileMapping(new IntPtr(-1), 0u, 4u, 0u, 8192u, mapName);
				if (intPtr == IntPtr.Zero)
				{
    throw new SshException("Failed to CreateFileMapping.");
				}
				nint writeView = IntPtr.Zero;
				try
				{
					writeView = MapViewOfFile(intPtr, 2u, 0u, 0u, 8192u);
					if (writeView == IntPtr.Zero)
					{
    throw new SshException("Failed to MapViewOfFile for hWrite.");
					}
					Marshal.WriteInt32(writeView, 0, IPAddress.NetworkToHostOrder(8188));
					Marshal.WriteByte(writeView, 4, (byte)13); //agent sign req
					// Layout: key length at 5, key at 9, data length at 9 + key length, data after
					// that. A 279-byte key puts the data length at 288 and the data at 292.
					Marshal.WriteInt32(writeView, 5, IPAddress.NetworkToHostOrder(array.Length));
					for (int k = 0; k < array.Length; k++)
					{
						Marshal.WriteByte(writeView, 9 + k, array[k]);
					}
					Marshal.WriteInt32(writeView, 9 + array.Length, IPAddress.NetworkToHostOrder(bytes.Length));
					for (int k = 0; k < bytes.Length; k++)
					{
						Marshal.WriteByte(writeView, 13 + array.Length + k, bytes[k]);
					}
				}
				finally
				{
					if (writeView != IntPtr.Zero)
					{
						UnmapViewOfFile(writeView);
						writeView = IntPtr.Zero;
					}
				}

				CopyDataStruct tM2 = default(CopyDataStruct);
				// Send sign request.
				if (IntPtr.Size == 4)
				{
					tM2.dwData = new IntPtr(-2142351174); // COPYDATA_IDENTIFIER
				}
				else
				{
					tM2.dwData = new IntPtr(2152616122L);
				}
				tM2.cbData = mapName.Length + 1;
				try
				{
					tM2.lpData = Marshal.StringToCoTaskMemAnsi(mapName);
					SendMessage(intPtr3, 74, IntPtr.Zero, ref tM2);
				}
				finally
				{
					if (tM2.lpData != IntPtr.Zero)
					{
						Marshal.FreeCoTaskMem(tM2.lpData);
						tM2.lpData = IntPtr.Zero;
					}
				}
				// Read sig from the memory.
				intPtr2 = MapViewOfFile(intPtr, 4u, 0u, 0u, 8192u);
				if (intPtr2 == IntPtr.Zero)
				{
    throw new SshException("Failed to MapViewOfFile for hRead.");
				}
				if (Marshal.ReadByte(intPtr2, 4) != 14)
				{
    throw new SshException("No response from Pageant. Verify this application and Pageant are running under the same user account.");
				}
				// The signature length is read at offset 5 and the bytes from offset 9, and they
				// are appended unchanged as the request's signature field.
				int num5 = IPAddress.HostToNetworkOrder(Marshal.ReadInt32(intPtr2, 5));
				byte[] array3 = new byte[num5];
				for (int l = 0; l < num5; l++)
				{
					array3[l] = Marshal.ReadByte(intPtr2, 9 + l);
				}
				oS2.rU(array3);
				tS = await BuildMessageAsync(oS2, new byte[] { 52, 51 });
				// Anything other than type 52 ends with an error. The mapping is still released in
				// the finally block.
				if (ReadMessageType(tS) == 52)
				{
					return tS;
				}
    throw new SshException("Sign get response SSH_MSG_USERAUTH_FAILURE.");
			}
			finally
			{
				if (intPtr2 != IntPtr.Zero)
				{
					UnmapViewOfFile(intPtr2);
					intPtr2 = IntPtr.Zero;
				}
				if (intPtr != IntPtr.Zero)
				{
					CloseHandle(intPtr);
					intPtr = IntPtr.Zero;
				}
			}
		}
		throw new SshException("Pageant does not contain the required key.");
	}

	/// <summary>
	/// Used only to show the certificate's time bounds in the expiry log line.
	/// </summary>
	private string FormatUnixTime(long int0)
	{
		FileTimeConverter yS = new FileTimeConverter("19700101000000+00:00").d((int)int0);
		return yS.U("yyyy-MM-dd HH:mm:ss");
	}

	/// <summary>
	/// Fills three entries: HostKey, CAKey and Result. By default the host key is the original
	/// blob, the CA key is empty and the result is "True". Any parse error sets the result to
	/// "False".
	/// </summary>
	protected internal Hashtable ParseSignedHostKey(byte[] int0)
	{
		Hashtable hashtable = new Hashtable();
		BufferPool.j(hashtable, "HostKey", int0);
		BufferPool.j(hashtable, "CAKey", Defaults.afk);
		BufferPool.j(hashtable, "Result", "True");
		try
		{
			// Reads the certificate fields in their fixed order, skipping those not used here.
			// array6 is the CA key blob, and its exponent and modulus become array7 and array8.
			SftpPacket OS = new SftpPacket(int0);
			OS.pr();
			OS.pH(); // nonce
			byte[] array2 = OS.pH(); // E
			byte[] array3 = OS.pH(); // N
			OS.ri(8);
			OS.pS();
			OS.pr();
			OS.pH();
			long num = OS.pp();
			long num2 = OS.pp();
			OS.pH();
			OS.pH();
			OS.pH();
			byte[] array6 = OS.pH();
			SftpPacket OS2 = new SftpPacket(array6);
			OS2.pr();
			byte[] array7 = OS2.pH();
			byte[] array8 = OS2.pH();
			// The current time must lie within the certificate's valid-after and valid-before
			// range. If it does, the CA's RSA signature (ssh-rsa, rsa-sha2-256 or rsa-sha2-512) over
			// the certificate body is checked.
			long int2 = ArrayHelper.d();
			// The bounds are uint64 (valid-before "forever" is all ones), so they compare unsigned.
			if ((ulong)int2 < (ulong)num || (ulong)int2 > (ulong)num2)
			{
				LogInfo("The server host key is expired.(valid after: " + FormatUnixTime(num) + "  valid before: " + FormatUnixTime(num2) + ").");
				BufferPool.j(hashtable, "Result", "False");
			}
			else
			{
				int int3 = OS.r();
				OS.U();
				byte[] array9 = OS.ri(int3);
				byte[] array10 = OS.pH();
				SftpPacket OS3 = new SftpPacket(array10);
				string caSigAlgorithm = OS3.pr();
				byte[] array11 = OS3.pH();
				RSAParameters rSAParameters = default(RSAParameters);
				rSAParameters.Exponent = array7;
				rSAParameters.Modulus = array8;
				// The hash follows the CA signature name: rsa-sha2-512 uses SHA512, rsa-sha2-256
				// uses SHA256, and any other name uses SHA1.
				if (!CipherFactory.J(rSAParameters, array11, array9, caSigAlgorithm == "rsa-sha2-512" ? "SHA512" : caSigAlgorithm == "rsa-sha2-256" ? "SHA256" : "SHA1"))
				{
					LogInfo("Failed to verify signed host key.");
					BufferPool.j(hashtable, "Result", "False");
				}
			}
			// Even after a failed check, HostKey is replaced by a plain ssh-rsa blob of the
			// certificate's exponent and modulus, and CAKey by the signing key.
			SftpPacket OS4 = new SftpPacket();
			OS4.rA("ssh-rsa");
			OS4.rU(array2);
			OS4.rU(array3);
			BufferPool.j(hashtable, "HostKey", OS4.F());
			BufferPool.j(hashtable, "CAKey", array6);
		}
		catch (Exception ex)
		{
			LogInfo("Failed to parse signed host key: " + SshException.E(ex));
			BufferPool.j(hashtable, "Result", "False");
		}
		return hashtable;
	}

	/// <summary>
	/// Handles key-exchange packets for three families, chosen by the AlgorithmNames checks on esb.
	/// esh moves from 1 to 2 to 3, and messages that arrive in the wrong state throw 13003.
	/// </summary>
	private async Task<bool> HandleKexPacketAsync(SftpPacket packet)
	{
		if (AlgorithmNames.b(esb))
		{
			switch (ReadMessageType(packet))
			{
			// Group exchange: message 31 is allowed only in state 1 and moves to state 2, and
			// message 33 only in state 2, which verifies the reply and moves to state 3.
			case 31:
				if (esh != 1)
				{
					throw new SshException(13003, "Received unexpected message SSH_MSG_KEX_DH_GEX_GROUP from server.");
				}
				await SendDhGroupRequestAsync(packet);
				esh = 2;
				break;
			case 33:
				if (esh != 2)
				{
					throw new SshException(13003, "Received unexpected message SSH_MSG_KEX_DH_GEX_REPLY from server.");
				}
				await VerifyDhReplyAsync(packet);
				esh = 3;
				break;
			default:
				return await base.HandlePacketAsync(packet);
			}
			return true;
		}
		if (AlgorithmNames.H(esb))
		{
			switch (ReadMessageType(packet))
			{
			case 31:
				// GSS continuation: the server's token feeds a new Kerberos context, whose token
				// is sent back as message 31.
				kerberosServerToken = packet.pH();
				InitKerberosToken();
				packet = DecodePacketType(31);
				packet.rU(kerberosClientToken);
				await SendPacketFlagAsync(packet, true);
				break;
			case 33:
				etl = packet.pH();
				break;
			case 32:
				// GSS completion: the server's value is stored first. Then, if the flag is set,
				// the final token is read, the state becomes 3, keys are derived and new keys are
				// sent.
				if (AlgorithmNames.J(esb))
				{
					SetPrivateKeyBlobOverride(packet.pH());
				}
				else
				{
					SetPublicKeyOverride(new PublicKeyBlob(1, packet.pH()));
				}
				packet.pr();
				if (packet.T())
				{
					kerberosServerToken = packet.pH();
					esh = 3;
					DeriveKeys();
					if (!esi)
					{
						await ConnectAsync3();
					}
				}
				break;
			case 34:
			{
				// GSS error: two numbers are skipped, and the first text becomes the message of
				// error 13003.
				packet.pS();
				packet.pS();
				string message = packet.pr();
				packet.pr();
				throw new SshException(13003, "GSS Key exchange error: " + message);
			}
			default:
				return await base.HandlePacketAsync(packet);
			}
			return true;
		}
		// Fixed-group exchange: only message 31 in state 1 is handled here. Anything else goes to
		// the base class.
		if (ReadMessageType(packet) == 31)
		{
			if (esh != 1)
			{
				throw new SshException(13003, "Received unexpected message SSH_MSG_KEXDH_REPLY from server.");
			}
			await VerifyDhReplyAsync(packet);
			esh = 3;
			return true;
		}
		return await base.HandlePacketAsync(packet);
	}

	/// <summary>
	/// Default does nothing. An override may set the last argument's first element to true to
	/// cancel the attempt.
	/// </summary>
	protected internal virtual void OnReconnecting(string int0, int int1, int int2, int int3, int int4, int int5, int int6, int int7, bool[] int8)
	{
	}

	/// <summary>
	/// The sink's FireConnected runs only after the base call finishes without throwing.
	/// </summary>
	public override async Task SendErrorAsync(int int0, string string0)
	{
		await base.SendErrorAsync(int0, string0);
		if (connectionSink != null)
		    connectionSink.FireConnected(int0, string0);
	}

	/// <summary>
	/// Only the first three arguments are passed on, and string2 is not used.
	/// </summary>
	public override void NotifyReply(string string0, int int0, string string1, string string2)
	{
		if (connectionSink != null)
			connectionSink.FireConnectionStatus(string0, int0, string1);
	}

	public override async Task ForwardAsync(int int0, string string0)
	{
		await base.ForwardAsync(int0, string0);
		if (connectionSink != null)
			connectionSink.FireDisconnected(int0, string0);
		// Clearing evh makes IsAuthenticated3 false after disconnection. The channel table is
		// emptied as well.
		evh = false;
		Hashtable channels = GetEnvironment();
		IEnumerator channelIds = BufferPool.g(channels);
		while (channelIds.MoveNext())
		{
			string channelId = (string)channelIds.Current;
			channels.Remove(channelId);
		}
	}

	//FireError
	public override void NotifyStatus(int int0, string string0) {
		if (connectionSink != null)
		    connectionSink.FireError(int0, string0);
	}

	/// <summary>
	/// The channel events pass either the number from r() as a string or the value of F(), as each
	/// handler expects.
	/// </summary>
	protected internal override async Task ReadChannelAsync(Channel int0)
	{
		if (connectionSink != null)
			connectionSink.FireSSHChannelOpened(int0.r().ToString() ?? "");
	}

	protected internal override async Task SendChannelCloseAsync(Channel int0)
	{
		if (connectionSink != null)
			connectionSink.FireSSHChannelClosed(int0.r().ToString() ?? "");
	}

	protected internal override async Task OnChannelClosedAsync(Channel int0)
	{
		if (connectionSink != null)
			connectionSink.FireSSHChannelEOF(int0.r().ToString() ?? "");
	}

	/// <summary>
	/// The payload passed on is the byte field read from the packet with pH().
	/// </summary>
	protected internal override async Task SendChannelDataAsync(Channel int0, SftpPacket int1)
	{
		if (connectionSink != null)
			connectionSink.FireSSHChannelData(int0.F(), int1.pH());
	}

	//FireSSHChannelRequest
	protected internal override void SendChannelRequest(Channel int0, string string0, SftpPacket OS0, bool[] bool0) {
		if (connectionSink != null)
			connectionSink.FireSSHChannelRequest(int0.F(), string0, OS0.F(), bool0);
	}

	//FireSSHChannelRequested
	protected internal override void HandleChannelRequest(Channel int0, string string0, SftpPacket OS0) {
		if (connectionSink != null)
			connectionSink.FireSSHChannelRequested(int0.F(), string0, OS0.F());
	}

	//FireSSHChannelReadyToSend
	protected internal override void OnChannelOpened(Channel int0) {
		if (connectionSink != null)
		    connectionSink.FireSSHChannelReadyToSend(int0.F());
	}

	//FireSSHCustomAuth
	protected internal virtual void OnCustomAuth(string[] string0) {
      // Custom authentication relies on the handler changing the array. With no component host,
      // the value sent is the one HashAsync produced.
      if (componentHost != null)
         componentHost.FireSSHCustomAuth(string0);
	}

	//FireSSHServerAuthentication
	protected internal virtual void OnServerAuthentication(byte[] int0, string string0, string string1, string string2, string string3, string string4, bool[] bool0) {
      if (componentHost != null)
         componentHost.FireSSHServerAuthentication(int0, string0, string1, string2, string3, string4, bool0);
	}

	//FireSSHStatus
	protected internal override void EmitDebugMessage(string int0)
	{
		if (componentHost != null)
			componentHost.FireSSHStatus(int0);
	}

	//FireLog
	public override void OnSessionEnded(int int0, string string0, String string1) {
      if (componentHost != null)
         componentHost.FireLog(int0, string0, string1);
	}

	//FireSSHKeyboardInteractive
	protected internal virtual void OnKeyboardInteractive(string string0, string string1, string string2, string[] string3, bool bool0) {
      // With no component host, prompts are answered with the prefilled value: the stored password
      // on a match, otherwise an empty string.
      if (componentHost != null)
         componentHost.FireSSHKeyboardInteractive(string0, string1, string2, string3, bool0);
	}

	//FireSSHChannelOpenRequest
	protected internal override void InitializeKeys(string string0, string string1, byte[] byte0, bool[] bool0) {
		if (connectionSink != null)
		    connectionSink.FireSSHChannelOpenRequest(string0, string1, byte0, bool0);
	}

	private async Task StartReconnectAsync()
	{
		// Task.Yield makes the loop continue asynchronously before it starts waiting on the locks.
		await Task.Yield();
		await RunReconnectLoopAsync();
	}

	private async Task DelayedReconnectAsync()
	{
		// Waits 10 ms only when disconnected with a zero retry interval, and 1000 ms otherwise.
		// With the default interval of 5, the 1-second passes return early in RetryConnectionAsync
		// until nextRetryTime is reached.
		if (!IsConnected() && retryInterval == 0)
			await Task.Delay(10);
		else
			await Task.Delay(1000);
		await RunReconnectLoopAsync();
	}
}
}
