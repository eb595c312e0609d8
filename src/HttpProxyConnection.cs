  using System;
  using SshClient;
  using System.Security.Cryptography.X509Certificates;
  using System.Security.Cryptography;
  using System.Runtime.CompilerServices;
  using System.Threading.Tasks;
  using System.Globalization;
  namespace SshClient
  {
    internal partial class HttpProxyConnection : ProtocolBase, IConnectionFlush, IConnectionHandler
    {
      // 0 not connected, 1 connecting (the socket or the proxy tunnel), 2 connected.
      protected internal int connectionState = 0;
      // The socket transport.
      protected internal TcpClientSocket recordLayer;
      // The firewall (proxy) settings; type 0 with no host (as at the start) is no proxy.
      protected internal FirewallHandle proxySettings = new FirewallHandle();
      // RemoteHost and RemotePort.
      protected internal string host = "";
      protected internal int port = 0;
      // EOL, MaxLineLength and SingleLineMode as set; ApplyBufferState hands them to the
      // record layer again after a proxy tunnel has used it.
      private byte[] serverKey = new byte[0];
      private int recordSize = 0;
      private bool recordFlag = false;
      // AcceptData.
      private bool isTrusted = true;
      private bool readable = false;
      private bool useCachedSize = false;
      private int cachedSize = 0;
      private int depth = 0;
      private IDataStream pendingMessage = null;
      // Which proxy reply reader takes received data: 0 none, 1 HTTP Basic, 2 HTTP plain,
      // Digest or NTLM, 3 SOCKS4, 4 SOCKS5 method, 5 SOCKS5 login, 6 SOCKS5 CONNECT.
      private int proxyHandler = 0;
      // HTTP proxy: the status line, the reply buffers, the phase of the Digest exchange, the
      // line settings to give back (bat, bau), the body counters (bay, baz) and chunked flag
      // (bba), bytes sent after the CONNECT headers, and the encoding of error texts (bdi).
      private byte[] errorData = null;
      private LineBuffer bax = new LineBuffer();
      private LineBuffer baw = new LineBuffer();
      private int headerPhase = 0;
      private bool bat = false;
      private byte[] bau = new byte[0];
      private int bay = 0;
      private int baz = 0;
      private bool bba = false;
      private byte[] receiveBuffer = new byte[0];
      private DigestAuth cipherState = new DigestAuth();
      private string bdi = "UTF-8";
      private bool logEnabled = false;
      private string pendingPrefix = "";
      // NTLM / Negotiate: Domain, UseSystemSSPI, ExtendedProtection, NoLMResponseNTLMv1,
      // UseNTLMV2, KerberosSPN, KerberosKDC.
      private Handshaker handshaker = null;
      private string serverName = "";
      private bool allowRenegotiation = false;
      private bool allowSessionReuse = false;
      private bool sessionResumed = false;
      private bool useNtlmV2 = true;
      private string k = "";
      private string bdf = "";
      // Shell: the wait mode (a maximum length, -1 any), the text that ends it, the result.
      private int bdg = 0;
      private string bdc = null;
      private string bdb = null;
      private bool isAwaitingData = false;
      // Events raised off the owning thread wait here; replySink gets ConnectionStatus and
      // Error when no layer above overrides them; innerHandler gets status and certificate
      // checks.
      private EventQueue eventQueue;
      private IReplySink replySink = null;
      private IConnectionHandler innerHandler = null;
      // SynchronizeConnectionStatusEvent, RaiseProxyReadErrors, CloseStreamAfterTransfer.
      private bool isTunneled = false;
      private bool useProxyConfig = false;
      internal bool isSecure = false;
      private byte[] firewallData = new byte[0];
      private bool firewallListener = false;
      // TLS settings. They are kept and reported; this build opens no TLS connection.
      private int sslProvider = 0;
      private bool useInternalTls = true;
      private int tlsProtocolOverride = -1;
      private bool tls13Allowed = false;
      private int handshakeStage = 0;
      private object sessionObject = null;
      private object lastSessionObject = null;
      private bool skipVerify = false;
      private CertificateData trustedCertificate = null;
      private CertificateData remoteKeyMaterial = null;
      private CertificateData clientKeyMaterial = null;
      private CertificateData localCertificate = null;
      private int sslStartMode = 3;
      private string sslCipherSuites = "*";
      private int sslSecurityFlags = 0;
      private bool includeCertChain = false;
      private bool reuseSslSession = false;
      private int sslCipherStrength = 0;
      private int sslEnabledProtocols = 0;
      private bool sslClientMode = false;
      private bool useDefaultCredentials = false;
      private bool sslRenegotiation = false;
      private bool forceDisconnectOnExpiredContext = false;
      private string proxyExceptions = "";
      private bool maskSensitive = false;
      private int bbo = 0;
      private string bbw = "";
      private string bby = "";
      private byte[] bcf = null;
      private bool bcc = false;
      private string bcg = "";
      private string bca = "";
      private string bcb = "";
      private CertCheckOptions bch = new CertCheckOptions();
      private string bci = "";
      private string bck = "";
      private string bcj = "";
      private string bbx = "";
      private bool bcd = false;
      private bool bce = false;
      private string bdj = "";
      // ConnectionTimeout in seconds; 0 uses the timeout.
      private int bbl = 0;
      // AllowPlatformAES, ReduceMemoryAllocation, and whether empty sends are skipped.
      protected internal bool WW = false;
      protected internal bool WJ = false;
      protected internal bool Wx = true;
      // The timed operation: asf set while one runs, asl while its timer is armed, asi its
      // timeout in seconds counted from asj (ms, moved on by activity), ash ms per second.
      protected internal int asf = 0;
      protected internal bool asl = false;
      protected internal int asi = 0;
      protected internal long asj = 0;
      protected internal int ash = 1000;
      private object actionThread = null;
      private int logLevel = 1;
      // The local host a listener binds to, as set.
      protected internal string bai = "";
      private bool isServer = false;
      // The keep-alive tick in progress, if any.
      private TaskCompletionSource<int> azw = null;

      public HttpProxyConnection(object owner, object context) : this(owner, null, context)
      {
      }

      /// <summary>
      /// socket is a connection accepted elsewhere (or null); context is the component's sync
      /// object.
      /// </summary>
      public HttpProxyConnection(object owner, System.Net.Sockets.Socket socket, object context) : base(context)
      {
        this.recordLayer = new TcpClientSocket(this, socket, context);
        this.isServer = socket != null;
        this.eventQueue = new EventQueue(this);
        this.replySink = owner as IReplySink;
      }

      public virtual void AttachEvents(object sink)
      {
        this.replySink = sink as IReplySink;
      }

      public virtual void DetachEvents()
      {
        this.replySink = null;
      }

      /// <summary>Sets Connected to true (connect and wait) or false.</summary>
      public virtual async Task OpenConnection(bool connect)
      {
        if (connect)
        {
          await Connect(true);
        }
        else
        {
          await S(false, false);
        }
      }

      /// <summary>Closes the connection.</summary>
      public virtual void Disconnect(bool requested)
      {
        TaskRunner.W(S(false, false));
      }

      /// <summary>
      /// Connects (true) or closes (false). A connect resolves the host (or the proxy), hands
      /// the line settings to the record layer and starts the socket; with wait it waits until
      /// the connection (and the proxy tunnel) is open, or fails with the error that ended it.
      /// The wait ends after ConnectionTimeout, else the timeout, when either is set.
      /// </summary>
      internal async Task S(bool connect, bool wait)
      {
        if (!connect)
        {
          await ShutdownSocketAsync();
          this.connectionState = 0;
          this.proxyHandler = 0;
          return;
        }
        if (this.connectionState != 0)
        {
          return;
        }
        this.lastError = null;
        this.handshakeStage = 0;
        if (Ku())
        {
          ApplyProxySettings();
        }
        string target = HasProxy() ? this.proxySettings.d() : this.host;
        int targetPort = HasProxy() ? this.proxySettings.V() : this.port;
        this.connectionState = 1;
        try
        {
          await this.recordLayer.SetRemoteHostAsync(target);
          this.recordLayer.SetRemotePort(targetPort);
          if (this.lastError != null)
          {
            throw this.lastError;
          }
          ApplyBufferState();
          await this.recordLayer.f(true, wait);
        }
        catch (Exception)
        {
          this.connectionState = 0;
          throw;
        }
        if (!wait)
        {
          return;
        }
        long start = Clock.E();
        // handshakeStage 3 tells that Connected has been raised as well.
        while (this.connectionState == 1 || (this.connectionState == 2 && this.handshakeStage != 3))
        {
          int limit = this.bbl > 0 ? this.bbl : this.r();
          if (limit > 0 && Clock.E() - start >= (long)limit * this.ash)
          {
            SshException timeout = new SshException(302, "Timeout.");
            await S(false, false);
            throw timeout;
          }
          await J();
        }
        if (this.connectionState != 2)
        {
          throw this.lastError ?? new SshException(32000, "Connection closed.");
        }
      }

      /// <summary>
      /// Reset: closes the connection and sets the connection settings back to their defaults.
      /// </summary>
      public virtual async Task RunReceiveLoopAsync()
      {
        if (this.connectionState != 0)
        {
          await S(false, false);
        }
        this.host = "";
        this.port = 0;
        this.serverKey = new byte[0];
        this.recordSize = 0;
        this.recordFlag = false;
        this.isTrusted = true;
        this.proxySettings = new FirewallHandle();
        this.lastError = null;
      }

      /// <summary>Interrupt: a connect still in progress is abandoned.</summary>
      internal virtual async Task ProcessLoopAsync()
      {
        if (this.connectionState == 1)
        {
          this.lastError = new SshException(301, "Interrupted.");
          await S(false, false);
        }
      }

      /// <summary>A hook the layers above override; nothing to do here.</summary>
      internal virtual async Task ReceiveAsync(int count)
      {
      }

      /// <summary>LogLevel.</summary>
      public virtual int GetWindowSize()
      {
        return this.logLevel;
      }

      public virtual void RI(int value)
      {
        this.logLevel = value;
      }

      public bool IsConnected2()
      {
        return IsConnected();
      }

      /// <summary>Called when a layer above finds the connection gone; the close has already been reported.</summary>
      public virtual void OnDisconnected()
      {
      }

      /// <summary>SingleLineMode, under the names the transport uses.</summary>
      public bool IsSingleLineMode()
      {
        return DW();
      }

      public void SetConnectedState(bool value)
      {
        pb(value);
      }

      /// <summary>Raises the error as the Error event.</summary>
      public void RaiseError(SshException error)
      {
        w(error);
      }

      /// <summary>
      /// An error the connection cannot go on after: it is raised as the Error event and the
      /// connection is closed, Disconnected reporting the same error.
      /// </summary>
      public void OnError(SshException error)
      {
        w(error);
        this.recordLayer.w(error);
        try
        {
          TaskRunner.W(S(false, false));
        }
        catch (SshException)
        {
        }
      }

      /// <summary>Sends length bytes of buffer, kept out of the data-sent hook.</summary>
      internal async Task WriteBufferAsync(byte[] buffer, int length)
      {
        await ReadCountAsync(buffer, 0, length, 1, 65536);
      }

      /// <summary>Whether this connection was accepted by a listener (server side).</summary>
      public bool IsServer()
      {
        return this.isServer;
      }

      /// <summary>The banner a server sends; none here.</summary>
      public virtual string GetBannerText()
      {
        return "";
      }

      /// <summary>Whether logs mask sensitive data (MaskSensitive).</summary>
      public virtual bool IsAuthenticated2()
      {
        return Rz();
      }

      /// <summary>RemoteHost, under the name the client session uses.</summary>
      public void F(string value)
      {
        rK(value);
      }

      /// <summary>KerberosSPN.</summary>
      public string v()
      {
        return this.k;
      }

      internal Task c(string host, int port)
      {
        return Connect(host, port);
      }

      /// <summary>Waits for the next line (maxLength 0: any length); gives it without its line end.</summary>
      internal async Task<string> rH(int maxLength)
      {
        return await Shell(maxLength > 0 ? maxLength : -1, null);
      }

      /// <summary>Waits for maxLength characters (0: a line) or the terminator text.</summary>
      internal async Task<string> U(int maxLength, string terminator)
      {
        return await Shell(maxLength > 0 ? maxLength : -1, terminator);
      }

      private async Task<string> KI()
      {
        return await rH(0);
      }

      /// <summary>Sends a line: the text and CRLF.</summary>
      internal async Task rj(string line)
      {
        await SendInput(line);
      }

      /// <summary>Whether the record layer may hand on data now: AcceptData, or a proxy reply.</summary>
      internal bool AcceptsData()
      {
        return this.proxyHandler != 0 || this.isTrusted;
      }

      /// <summary>Bytes passing the socket (0 out, 1 in after a filter); nothing logs them here.</summary>
      internal virtual void Q(int direction, byte[] buffer, int offset, int count)
      {
      }

      /// <summary>The timeout in seconds (hides the charset r() of ProtocolBase).</summary>
      public new int r()
      {
        return GetTimeout();
      }

      /// <summary>Starts the timeout of an operation.</summary>
      public void RA()
      {
        this.asf = 1;
        this.asl = true;
        this.asi = GetTimeout();
        this.asj = Clock.E();
        this.actionThread = BufferPool.h();
      }

      /// <summary>Ends the operation and its timeout.</summary>
      public void c()
      {
        this.asf = 0;
        this.asl = false;
        this.asi = 0;
        this.asj = 0;
        this.actionThread = null;
      }

      /// <summary>Starts the timeout of the operation again.</summary>
      public void b()
      {
        RA();
      }

      /// <summary>Activity (bytes sent or received) moves the timeout on.</summary>
      public void i(int count)
      {
        if (this.asj > 0)
        {
          this.asj = Clock.E();
        }
      }

      /// <summary>The thread running the current operation.</summary>
      public object E()
      {
        return this.actionThread;
      }

      /// <summary>The certificate file of the TLS settings; none.</summary>
      public string a()
      {
        return "";
      }

      /// <summary>One DoEvents unit.</summary>
      public async Task J()
      {
        await ReadAsync();
      }

      public Task FlushAsync()
      {
        return J();
      }

      /// <summary>RemoteHost.</summary>
      public string Ks()
      {
        return this.host;
      }

      public void rK(string value)
      {
        this.host = value ?? "";
      }

      /// <summary>RemotePort.</summary>
      public int Kn()
      {
        return this.port;
      }

      public void rC(int value)
      {
        this.port = value;
      }

      /// <summary>SingleLineMode. Lines are then taken one at a time (Shell, rH), so setting it stops AcceptData until the next request.</summary>
      public bool DW()
      {
        return this.recordFlag;
      }

      public void pb(bool value)
      {
        this.recordFlag = value;
        if (value)
        {
          this.isTrusted = false;
        }
        this.recordLayer.Me(value);
      }

      public virtual string GetLocalHost()
      {
        return this.recordLayer.GetLocalHost();
      }

      public virtual void SetLocalHost(string value)
      {
        this.recordLayer.SetLocalHost(value);
      }

      public virtual int GetLocalPort()
      {
        return this.recordLayer.GetLocalPort();
      }

      public virtual void SetLocalPort(int value)
      {
        this.recordLayer.SetLocalPort(value);
      }

      /// <summary>LocalHost.</summary>
      public string MI()
      {
        return GetLocalHost();
      }

      public void MR(string value)
      {
        SetLocalHost(value);
      }

      /// <summary>LocalPort.</summary>
      public int MB()
      {
        return GetLocalPort();
      }

      public void MM(int value)
      {
        SetLocalPort(value);
      }

      /// <summary>RemoteHostIP.</summary>
      public string KH()
      {
        return this.recordLayer.GetRemoteHost();
      }

      /// <summary>UseIPv6.</summary>
      public bool DD()
      {
        return this.recordLayer.IsIPv6Enabled();
      }

      public void d(bool value)
      {
        this.recordLayer.SetIPv6Enabled(value);
      }

      /// <summary>IPVersion.</summary>
      public int DK()
      {
        return this.recordLayer.GetIPVersion();
      }

      public void pS(int value)
      {
        this.recordLayer.SetIPVersion(value);
      }

      /// <summary>Firewall.</summary>
      public FirewallHandle GetFirewall()
      {
        return this.proxySettings;
      }

      public void SetFirewall(FirewallHandle value)
      {
        this.proxySettings = value;
      }

      /// <summary>FirewallAutoDetect.</summary>
      private bool Ku()
      {
        return this.proxySettings != null && this.proxySettings.x();
      }

      /// <summary>The system's proxy for a URL; kept by Windows only, so none here.</summary>
      private void n(string url, ref string proxyHost, ref int proxyPort)
      {
      }

      /// <summary>FirewallData.</summary>
      public byte[] KB()
      {
        return this.firewallData;
      }

      public void rF(byte[] value)
      {
        this.firewallData = value;
      }

      /// <summary>FirewallListener.</summary>
      public bool Du()
      {
        return this.firewallListener;
      }

      public void pj(bool value)
      {
        this.firewallListener = value;
      }

      /// <summary>ProxyExceptionsList.</summary>
      public string DJ()
      {
        return this.proxyExceptions;
      }

      public void pF(string value)
      {
        this.proxyExceptions = value;
      }

      /// <summary>MaskSensitive.</summary>
      public bool Rz()
      {
        return this.maskSensitive;
      }

      public void pp(bool value)
      {
        this.maskSensitive = value;
      }

      /// <summary>UseNTLMV2.</summary>
      public bool DV()
      {
        return this.useNtlmV2;
      }

      public void n(bool value)
      {
        this.useNtlmV2 = value;
      }

      /// <summary>KerberosSPN.</summary>
      private string KK()
      {
        return this.k;
      }

      /// <summary>The NTLM / Negotiate log.</summary>
      private string q()
      {
        return this.handshaker == null ? "" : this.handshaker.b();
      }

      /// <summary>ForceDisconnectOnSSLExpiredContext.</summary>
      public bool n()
      {
        return this.forceDisconnectOnExpiredContext;
      }

      public void b(bool value)
      {
        this.forceDisconnectOnExpiredContext = value;
      }

      /// <summary>SSLEnabledCipherSuites (also SSLAlgorithmList).</summary>
      public string KY()
      {
        return this.sslCipherSuites;
      }

      public void pX(string value)
      {
        this.sslCipherSuites = value;
      }

      /// <summary>SSLSecurityFlags.</summary>
      public int KW()
      {
        return this.sslSecurityFlags;
      }

      public void rS(int value)
      {
        this.sslSecurityFlags = value;
      }

      /// <summary>SSLIncludeCertChain.</summary>
      public bool Dq()
      {
        return this.includeCertChain;
      }

      public void pK(bool value)
      {
        this.includeCertChain = value;
      }

      /// <summary>ReuseSSLSession.</summary>
      public bool DC()
      {
        return this.reuseSslSession;
      }

      public void pQ(bool value)
      {
        this.reuseSslSession = value;
      }

      /// <summary>SSLProvider.</summary>
      public string KV()
      {
        return this.sslProvider.ToString();
      }

      public void pi(string value)
      {
        this.sslProvider = int.Parse(value.Trim());
      }

      /// <summary>SSLCipherStrength.</summary>
      public int KM()
      {
        return this.sslCipherStrength;
      }

      public void pd(int value)
      {
        this.sslCipherStrength = value;
      }

      /// <summary>SSLEnabledProtocols.</summary>
      public int KP()
      {
        return this.sslEnabledProtocols;
      }

      public void pz(int value)
      {
        this.sslEnabledProtocols = value;
      }

      /// <summary>SSLClientMode.</summary>
      public bool DH()
      {
        return this.sslClientMode;
      }

      public void pY(bool value)
      {
        this.sslClientMode = value;
      }

      /// <summary>UseDefaultCredentials.</summary>
      public bool Dt()
      {
        return this.useDefaultCredentials;
      }

      public void pA(bool value)
      {
        this.useDefaultCredentials = value;
      }

      /// <summary>AcceptAnyServerCert.</summary>
      public bool KD()
      {
        return this.skipVerify;
      }

      public void pn(bool value)
      {
        this.skipVerify = value;
      }

      /// <summary>SSLEnableRenegotiation.</summary>
      public bool Dn()
      {
        return this.sslRenegotiation;
      }

      public void pO(bool value)
      {
        this.sslRenegotiation = value;
      }

      /// <summary>Checks the TLS settings before a listener starts.</summary>
      protected internal void Ds()
      {
        ConfigureSsl();
      }

      /// <summary>SSLStartMode (3: none).</summary>
      public int DI()
      {
        return this.sslStartMode;
      }

      /// <summary>SSLCert.</summary>
      public CertificateData DR()
      {
        return this.localCertificate;
      }

      /// <summary>The trusted server certificate (SSLAcceptServerCert).</summary>
      internal CertificateData Da()
      {
        return this.trustedCertificate;
      }

      /// <summary>UseInternalSecurityAPI.</summary>
      public bool t()
      {
        return this.useInternalTls;
      }

      private void F(bool value)
      {
        this.useInternalTls = value;
      }

      /// <summary>The TLS protocol version forced by ConfigureSsl.</summary>
      private void V(int value)
      {
        this.tlsProtocolOverride = value;
      }

      /// <summary>Looks up a Windows TLS cipher suite; reached only on Windows.</summary>
      private static bool g(string name, ref uint suiteId)
      {
        return false;
      }

      /// <summary>Raises the error as the Error event.</summary>
      private void w(SshException error)
      {
        NotifyStatus(error.d(), error.a());
      }

      /// <summary>Logs a TLS message.</summary>
      private void e(string message, SshException error)
      {
        OnSessionEnded(2, error == null ? message : message + " " + error.a(), "Info");
      }

      /// <summary>Waits about ms milliseconds for an event.</summary>
      private async Task pT(int ms)
      {
        await BufferPool.K(age, ms);
      }

      private async Task Do()
      {
        await J();
      }

      /// <summary>
      /// Picks a proxy for this connection. Order of precedence: when Defaults.m() and Ku() both
      /// hold, system proxy lookup is tried first, HTTPS then SOCKS; otherwise, or when neither
      /// lookup yields a host and port, the semicolon-separated useProxyConfig string is parsed.
      /// The first source that yields both a non-empty host and a port above -1 wins and the method
      /// returns, so later sources never override an earlier match.
      /// </summary>
      private void ApplyProxySettings()
      {
        if (Defaults.m())
        {
          if (Ku())
          {
            // Both outputs start as "no proxy" so that a lookup that finds nothing leaves them
            // failing the length and port checks below.
            string proxyHost = "";
            int proxyPort = -1;
            // The HTTPS lookup is keyed by host only; a match sets mode 1, the same mode the HTTPS
            // entry of the config string uses further down.
            this.n("https://" + this.host, ref proxyHost, ref proxyPort);
            if (proxyHost.Length > 0 && proxyPort > -1)
            {
              this.proxySettings.g(proxyHost);
              this.proxySettings.U(proxyPort);
              this.proxySettings.S(1);
              return;
            }
            // The SOCKS lookup includes the port in its key, unlike the HTTPS one; a match sets
            // mode 3. proxyHost and proxyPort are passed again as they stand, so they must still
            // be empty and -1 after a failed HTTPS lookup for this check to mean anything.
            this.n("socks://" + this.host + ":" + this.port.ToString(), ref proxyHost, ref proxyPort);
            if (proxyHost.Length > 0 && proxyPort > -1)
            {
              this.proxySettings.g(proxyHost);
              this.proxySettings.U(proxyPort);
              this.proxySettings.S(3);
              return;
            }
          }
        }

        // With no usable proxy config entry the settings are left untouched.
        if (!ConfigReader.E(useProxyConfig))
        {
          return;
        }
        StringTokenizer tokenizer = new StringTokenizer(ConfigReader.c(useProxyConfig), ";");
        string socksHost = "";
        string httpsHost = "";
        int socksPort = -1;
        // -1 marks "not found"; a port of 0 parsed from the config would still count as found.
        int httpsPort = -1;
        while (tokenizer.c())
        {
          string entry = tokenizer.J();
          // Ordinal search so the culture never changes how "=" and ":" are matched.
          int equalsIndex = entry.IndexOf("=", StringComparison.Ordinal);
          int colonIndex = entry.IndexOf(":", StringComparison.Ordinal);
          if (equalsIndex > -1 && colonIndex > -1 && entry.StartsWith("socks=", StringComparison.Ordinal))
          {
            socksHost = ArrayHelper.a(entry, equalsIndex + 1, colonIndex);
            // int.Parse throws on a non-numeric port; the exception is not caught here and leaves
            // the method.
            socksPort = int.Parse(ArrayHelper.WU(entry, colonIndex + 1).Trim());
          }
          else if (equalsIndex > -1 && colonIndex > -1 && entry.StartsWith("https=", StringComparison.Ordinal))
          {
            httpsHost = ArrayHelper.a(entry, equalsIndex + 1, colonIndex);
            httpsPort = int.Parse(ArrayHelper.WU(entry, colonIndex + 1).Trim());
          }
        }
        // HTTPS is preferred over SOCKS when the config string holds both, whatever order they
        // appear in.
        if (httpsHost.Length > 0 && httpsPort > -1)
        {
          this.proxySettings.g(httpsHost);
          this.proxySettings.U(httpsPort);
          this.proxySettings.S(1);
          return;
        }
        if (socksHost.Length > 0 && socksPort > -1)
        {
          this.proxySettings.g(socksHost);
          this.proxySettings.U(socksPort);
          this.proxySettings.S(3);
        }
      }

      public bool IsConnecting()
      {
        // connectionState 1 means connecting and 2 means connected; other values count as neither.
        return connectionState == 1;
      }

      public virtual bool IsConnected()
      {
        return connectionState == 2;
      }

      /// <summary>
      /// The socket is up (the record layer calls this): through a proxy the tunnel is asked for
      /// first; otherwise the connection is complete at once.
      /// </summary>
      public virtual async Task ConnectAsync()
      {
        if (HasProxy())
        {
          await ReadHeaderAsync();
          return;
        }
        await CheckAsync();
      }

      public virtual async Task ShutdownAsync()
      {
        await S(false, false);
      }

      public virtual async Task SetEnabledAsync(bool enabled)
      {
        // AcceptData: while false the record layer keeps what arrives; set again, it hands on
        // what it holds.
        this.isTrusted = enabled;
        if (enabled)
        {
          await GetRecordAsync();
        }
      }

      public bool IsCertValid()
      {
        return this.isTrusted;
      }

      /// <summary>
      /// The key is always stored, even when not connected. It is only pushed to the record layer
      /// while connected (state 2); otherwise ApplyBufferState passes it on later.
      /// </summary>
      public void SetServerKey(byte[] key)
      {
        serverKey = ArrayHelper.d(key);
        if (this.connectionState != 2)
        {
          return;
        }
        this.recordLayer.II(this.serverKey);
      }

      public async Task SendAsync(byte[] data, int length, bool flag)
      {
        await ReadCountAsync(data, 0, length, flag ? 1 : 0, 65536);
      }

      /// <summary>
      /// Takes a copy of the slice data[offset, offset+length) and stores it as the server key
      /// (the EOL).
      /// </summary>
      public void SetServerKeyRange(byte[] data, int offset, int length)
      {
        SetServerKey(ArrayHelper.L(data, offset, length));
      }

      public byte[] GetServerKey()
      {
        return this.serverKey;
      }

      public virtual async Task SendTextAsync(string text)
      {
        await WriteBytesAsync(ArrayHelper.We(text, ((ProtocolBase)this).r()));
      }

      public async Task HandleMessageAsync(IDataStream message)
      {
        await DispatchMessageAsync(message, false);
      }

      public virtual async Task DispatchMessageAsync(IDataStream message, bool flag)
      {
        // Sends the stream to its end; with flag set the bytes are kept out of the data-sent
        // hook.
        byte[] buffer = new byte[65536];
        int read;
        while ((read = await message.W(buffer, 0, buffer.Length)) > 0)
        {
          await ReadCountAsync(buffer, 0, read, flag ? 1 : 0, 65536);
        }
      }

      public virtual async Task ProcessMessageAsync(IDataStream message)
      {
        SetPendingMessage(message);
        await DispatchMessageAsync(message, false);
      }


      public virtual void SetPendingMessage(IDataStream message)
      {
        this.pendingMessage = message;
      }

      protected internal virtual async Task StartAsync()
      {
        // The connection is open: Connected.
        await SendErrorAsync(0, "OK");
      }

      public async Task WriteBytesAsync(byte[] data)
      {
        await WriteRangeAsync(data, 0, data.Length);
      }

      public virtual async Task WriteRangeAsync(byte[] data, int offset, int length)
      {
        await ReadSegmentAsync(data, offset, length);
      }

      internal async Task ReadSegmentAsync(byte[] buffer, int offset, int length)
      {
        await ReadCountAsync(buffer, offset, length, 0, 65536);
      }

      /// <summary>
      /// Sends length bytes from offset in pieces of at most limit bytes; count is the send flag
      /// (1 keeps the bytes out of the data-sent hook). With a timeout a piece waits until the
      /// socket takes it; without one a piece is sent once and the rest tried again, until a full
      /// socket gives error 135 (ReadyToSend follows) and GetAvailableBytes tells how many bytes
      /// of this call went out.
      /// </summary>
      internal async Task ReadCountAsync(byte[] buffer, int offset, int length, int count, int limit)
      {
        if (connectionState != 2)
        {
          throw new SshException(1117, "Action impossible while not connected.");
        }
        bool blocking = this.r() > 0;
        recordLayer.E = BufferPool.h();
        int sent = 0;
        try
        {
          while (length > 0)
          {
            await recordLayer.SendAsync(buffer, offset, Math.Min(length, limit), count, blocking);
            offset += recordLayer.If();
            length -= recordLayer.If();
            sent += recordLayer.If();
          }
        }
        finally
        {
          recordLayer.bio = sent;
        }
      }

      internal virtual async Task FlushAsync(byte[] buffer, int position)
      {
        await ReadCountAsync(buffer, 0, buffer.Length, position, 65536);
      }

      internal async Task WriteSegmentAsync(byte[] buffer, int offset, int length, int position)
      {
        await ReadCountAsync(buffer, offset, length, position, 65536);
      }

      /// <summary>
      /// Returns 0 unless connected. When useCachedSize is set, the cached value is returned
      /// without asking the record layer. A non-zero r() also gives 0.
      /// </summary>
      public virtual int GetAvailableBytes()
      {
        if (connectionState != 2)
        {
          return 0;
        }
        if (useCachedSize)
        {
            return cachedSize;
        }

        if (this.r() != 0)
        {
          return 0;
        }
        return recordLayer.If();
      }

      public virtual bool IsReadable()
      {
        return this.readable;
      }

      /// <summary>
      /// The size is kept here as well as pushed to the record layer so that ApplyBufferState can
      /// apply it again later.
      /// </summary>
      public void SetMaxLineLength(int size)
      {
        recordSize = size;
        recordLayer.MQ(size);
      }

      public int GetMaxLineLength()
      {
        return recordSize;
      }

      public async Task SkipAsync(int index)
      {
        await SetCountAsync(index);
        if (!Wx)
        {
          await ReadBytesAsync(Defaults.afk, 0, 0, false);
        }
      }

      public async Task SetCountAsync(int value)
      {
        this.depth = value;
        if (!Wx)
        {
          await ReadBytesAsync(Defaults.afk, 0, 0, false);
        }
      }

      public int GetDepth()
      {
        return depth;
      }

      public bool IsUseHttpPolicyFileMethod()
      {
        return recordLayer.Mt();
      }

      public void SetUseHttpPolicyFileMethod(bool enabled)
      {
        recordLayer.Ms(enabled);
      }

      public void SetLinger(bool paused)
      {
        recordLayer.SetLinger(paused);
      }

      public bool IsLinger()
      {
        return recordLayer.GetLinger();
      }

      public void SetLingerTime(int limit)
      {
        recordLayer.SetLingerTime(limit);
      }

      public int GetLingerTime()
      {
        return recordLayer.GetLingerTime();
      }

      public void SetTcpNoDelay(bool open)
      {
        recordLayer.Mt(open);
      }

      public bool IsTcpNoDelay()
      {
        return recordLayer.IR();
      }

      public virtual void SetTcpKeepAlive(bool locked)
      {
        recordLayer.SetKeepAlive(locked);
      }

      public virtual bool IsTcpKeepAlive()
      {
        return recordLayer.GetKeepAlive();
      }

      public void SetTcpKeepAliveTime(int count)
      {
        recordLayer.SetKeepAliveTime(count);
      }

      public int GetTcpKeepAliveTime()
      {
        return recordLayer.GetKeepAliveTime();
      }

      public virtual void SetTcpKeepAliveInterval(int offset)
      {
        recordLayer.SetKeepAliveInterval(offset);
      }

      public virtual int GetTcpKeepAliveInterval()
      {
        return recordLayer.GetKeepAliveInterval();
      }

      public virtual void SetInBufferSize(int capacity)
      {
        recordLayer.ApplyReceiveBufferSize(capacity);
      }

      public int GetInBufferSize()
      {
        return recordLayer.GetReceiveBufferSize();
      }

      public virtual void SetOutBufferSize(int length)
      {
        recordLayer.SetSendBufferSize(length);
      }

      public int GetOutBufferSize()
      {
        return recordLayer.GetSendBufferSize();
      }

      internal void SetMaxTransferRate(long position)
      {
        recordLayer.Mw(position);
      }

      internal long GetMaxTransferRate()
      {
        return recordLayer.MA();
      }


      public override void ApplyWindowSize(int size)
      {
        base.ApplyWindowSize(size);
      }

      /// <summary>
      /// True only when settings exist, a proxy mode is set (E() non-zero) and LN() also holds.
      /// </summary>
      public bool HasProxy()
      {
        return proxySettings != null && proxySettings.E() != 0 && proxySettings.LN();
      }

      /// <summary>
      /// Gives one header line ending in CRLF, or an empty string when no user agent is configured,
      /// so the result can always be joined into a request.
      /// </summary>
      private string BuildUserAgentHeader()
      {
        string userAgent = proxySettings.F();
        if (!ArrayHelper.jQ(userAgent))
        {
          return "User-Agent: " + userAgent + "\r\n";
        }
        return "";
      }

      private async Task ReadPacketAsync()
      {
        string requestText = "CONNECT " + this.host + ":" + this.port.ToString() + " HTTP/1.0\r\n";
        string proxyAuthHeader = this.proxySettings.L();
        // The Basic header is added only when L() yields credentials; an empty result sends
        // the request without it.
        if (proxyAuthHeader.Length > 0)
        {
          requestText = requestText + "Proxy-Authorization: Basic " + proxyAuthHeader + "\r\n";
        }
        requestText += BuildUserAgentHeader();
        await ProcessRecordAsync(ArrayHelper.jw(requestText));
        // afo is the blank line that ends the headers; buffered data follows it.
        await ProcessRecordAsync(Defaults.afo);
        if (this.receiveBuffer.Length != 0)
        {
          await ProcessRecordAsync(this.receiveBuffer);
        }
      }

      private async Task SendFlaggedAsync(byte[] data, bool isFinal)
      {
        int dataLength = data.Length;
        if (this.errorData == null)
        {
          if (isFinal)
          {
            this.bax.H(data, 0, data.Length);
            int lineLength = this.bax.J();
            // Drops a trailing carriage return (13) so the stored status line and the
            // forwarded data both end without it.
            if (this.bax.T(lineLength - 1) == 13)
            {
              lineLength--;
              dataLength--;
            }
            this.errorData = this.bax.U(0, lineLength);
            // A 407 to the Basic CONNECT is read on, from its headers, by the Digest exchange,
            // which goes on only if they carry a Digest challenge.
            if (ArrayHelper.Wp(this.errorData, this.bdi).IndexOf(" 407", StringComparison.Ordinal) == 8)
            {
              this.proxyHandler = 2;
              this.headerPhase = 2;
            }
          }
          else
          {
            this.bax.H(data);
          }
        }
        else if (isFinal && (data.Length == 0 || data[0] == 13))
        {
          try
          {
            // Index 9 is the first digit of the status code in a line such as "HTTP/1.0
            // 200 OK", since "HTTP/1.x " is nine characters; 50 is '2'. Any other status is
            // a firewall error.
            if (this.errorData[9] == 50)
            {
              await CheckAsync();
            }
            else
            {
              throw new SshException(118, "Firewall error. " + ArrayHelper.Wp(this.errorData, this.bdi) + ".");
            }
          }
          catch (Exception)
          {
            throw new SshException(118, "Firewall error. " + ArrayHelper.Wp(this.errorData, this.bdi) + ".");
          }
        }
        if (dataLength == data.Length)
        {
          OnDataReceived(data);
        }
        else
        {
          OnDataReceived(ArrayHelper.L(data, 0, dataLength));
        }
      }

      /// <summary>
      /// Mode 4 selects NTLM; every other mode asks for Negotiate.
      /// </summary>
      private string GetAuthScheme()
      {
        if (proxySettings.E() != 4) return "Negotiate";
        return "NTLM";
      }

      private object GetSecurityContext()
      {
        if (recordLayer.Ie() != null)
        {
          return recordLayer.Ie().Iz();
        }
        return null;
      }

      /// <summary>
      /// Builds the proxy login token. The Handshaker is created once, on first use, and then
      /// reused, so a multi-leg exchange keeps its state between challenge and response. The
      /// challenge string is decoded to bytes before use. Any failure is rewrapped as an
      /// SshException with its code (0 if it has none). An empty string is returned when no
      /// token is produced.
      /// </summary>
      internal string ComputeAuthToken(string user, string password, string domain, string workstation, string challenge)
      {
        if (handshaker == null)
        {
          handshaker = new Handshaker(false, allowRenegotiation, allowSessionReuse);
          handshaker.c(this.DV());
          handshaker.g(this.KK());
        }
        try
        {
          handshaker.y(sessionResumed);
          byte[] challengeBytes = ArrayHelper.F(ArrayHelper.jb(challenge));
          byte[] token = handshaker.b(user, password, serverName, domain, workstation, challengeBytes, GetSecurityContext());
          if (token != null)
          {
            string encoded = ArrayHelper.jI(ArrayHelper.V(token));
            // CR/LF pairs added by the encoder are removed so the token fits on one header line.
            return encoded.Replace("\r\n", "");
          }
        }
        catch (Exception ex)
        {
          throw new SshException(ex);
        }
        return "";
      }

      protected internal virtual async Task ProcessRecordAsync(byte[] request)
      {
        await this.recordLayer.Iw(request);
      }

      private async Task CloseAsync()
      {
        string authToken = ComputeAuthToken(GetAuthScheme(), this.proxySettings.U(), this.proxySettings.k(), Ks(), "");
        OnSessionEnded(2, q(), "Info");
        string requestText = "CONNECT " + this.host + ":" + this.port.ToString() + " HTTP/1.0\r\nProxy-Authorization: " + GetAuthScheme() + " " + authToken + "\r\nProxy-Connection: Keep-Alive\r\n" + BuildUserAgentHeader() + "\r\n";
        await ProcessRecordAsync(ArrayHelper.jw(requestText));
        if (this.receiveBuffer.Length != 0)
        {
          await ProcessRecordAsync(this.receiveBuffer);
        }
        this.headerPhase = 1;
      }

      private async Task ResetAsync()
      {
        string requestText = "CONNECT " + this.host + ":" + this.port.ToString() + " HTTP/1.0\r\nHost: " + this.host + ":" + this.port.ToString() + "\r\nContent-Length: 0\r\nProxy-Connection: Keep-Alive\r\nPragma: no-cache\r\n" + BuildUserAgentHeader() + "\r\n";
        await ProcessRecordAsync(ArrayHelper.jw(requestText));
        if (this.receiveBuffer.Length != 0)
        {
          await ProcessRecordAsync(this.receiveBuffer);
        }
        this.headerPhase = 1;
      }

      private async Task PrepareAsync(byte[] data, bool allowSkip)
      {
        this.baw.H(data);
        // Unless allowSkip is set, input is only buffered while the record layer reports MO(),
        // so lines are parsed later from the accumulated buffer.
        if (!allowSkip && this.recordLayer.MO())
        {
          return;
        }
        string statusLine = "";
        int firstSpace = 0;
        int secondSpace = 0;
        string statusCode = "";
        string reasonPhrase = "";
        // headerPhase drives a state machine: 1 first status line, 2 headers, 7 chunk size
        // line, 3 body bytes, 4 send digest CONNECT, 5 second status line, 6 tunnel open.
        switch (this.headerPhase)
        {
        case 1:
        {
          statusLine = this.baw.E();
          firstSpace = statusLine.IndexOf(" ", StringComparison.Ordinal);
          secondSpace = statusLine.IndexOf(" ", firstSpace + 1, StringComparison.Ordinal);
          statusCode = ArrayHelper.a(statusLine, firstSpace + 1, secondSpace);
          reasonPhrase = ArrayHelper.WU(statusLine, secondSpace + 1);
          int statusValue = int.Parse(statusCode.Trim());
          // 401 and 407 lead into the digest exchange and any 2xx means the tunnel is
          // already open; every other status is reported as a firewall error.
          if (statusValue != 401 && statusValue != 407 && statusCode[0] != '2')
          {
            await S(false, false);
            NotifyStatus(118, statusLine);
            string errorText = "Firewall error while attempting digest authentication. Expected 401 or 407 but got: " + statusValue.ToString() + " " + reasonPhrase;
            throw new SshException(118, errorText);
          }
          this.baw.b();
          if (statusCode[0] == '2')
          {
            this.headerPhase = 6;
            this.recordLayer.Me(this.bat);
            this.recordLayer.II(this.bau);
            await CheckAsync();
          }
          else
          {
            this.headerPhase = 2;
          }
          break;
        }
        case 2:
        {
          // Header lines come with their CR (line mode is off); the blank line is "\r".
          statusLine = this.baw.E().TrimEnd('\r');
          if (statusLine.Length == 0)
          {
            // The Basic CONNECT's 407 (errorData) with no Digest challenge is a firewall error.
            if (this.errorData != null)
            {
              throw new SshException(118, "Firewall error. " + ArrayHelper.Wp(this.errorData, this.bdi) + ".");
            }
            // With chunked encoding the empty line ending the headers is followed by a
            // hexadecimal chunk size rather than a counted body.
            if (this.bba)
            {
              this.headerPhase = 7;
              break;
            }
            this.headerPhase = 3;
            this.recordLayer.Me(false);
            this.recordLayer.II(Defaults.afk);
            // With no body to read (Content-Length: 0), the digest CONNECT goes out at once.
            if (this.bay == 0)
            {
              goto case 4;
            }
          }
          // After the blank line the phase has already moved on, so this parse runs once
          // more on the empty line and matches no header.
          string headerName = HttpHeaderParser.E(statusLine);
          string headerValue = HttpHeaderParser.H(statusLine);
          if (ArrayHelper.WQ(headerName, "Content-Length"))
          {
            this.bay = int.Parse(headerValue.Trim());
            this.baz = 0;
            this.bba = false;
          }
          else if (ArrayHelper.WQ(headerName, "Proxy-Authenticate"))
          {
            if (headerValue.ToLower(CultureInfo.InvariantCulture).Trim().StartsWith("digest", StringComparison.Ordinal))
            {
              this.errorData = null;
              this.cipherState.S(headerValue);
            }
          }
          else if (ArrayHelper.WQ(headerName, "Transfer-Encoding"))
          {
            if (headerValue.Length > 0 && ArrayHelper.WQ(headerValue, "Chunked"))
            {
              this.bba = true;
            }
          }
          break;
        }
        case 7:
          try
          {
            // Chunk sizes are hexadecimal, so "1A" gives 26 body bytes; a size of 0 is the
            // final chunk and moves straight to sending the digest request.
            this.bay = int.Parse(this.baw.E().Trim(), NumberStyles.HexNumber);
            this.baz = 0;
            if (this.bay == 0)
            {
              this.recordLayer.Me(false);
              this.recordLayer.II(Defaults.afk);
              this.headerPhase = 4;
            }
            else
            {
              this.headerPhase = 3;
            }
          }
          catch (Exception parseError)
          {
            throw new SshException(118, "Failed to parse trunked length: " + SshException.E(parseError));
          }
          break;
        case 3:
          // baz counts the body bytes received against bay from Content-Length or the chunk
          // size; the proxy's body is consumed so the next CONNECT is not mixed with it.
          this.baz = this.baz + data.Length;
          if (!this.bba && this.baz < this.bay)
          {
            break;
          }
          if (this.bba)
          {
            if (this.baz < this.bay)
            {
              // Two more bytes are counted for the CRLF that ends each chunk's data.
              this.baz = this.baz + 2;
            }
            else
            {
              this.headerPhase = 7;
            }
            break;
          }
          this.headerPhase = 4;
          // Once a non-chunked body is fully read, falls through so the authenticated
          // CONNECT is sent on the same call.
          goto case 4;
        case 4:
        {
          this.cipherState.S(this.proxySettings.U(), this.proxySettings.k());
          this.cipherState.b("CONNECT", Ks() + ":" + Kn().ToString(), Defaults.afk);
          string requestText = this.cipherState.b();
          // This request targets Ks() and Kn() rather than host and port.
          string connectText = "CONNECT " + Ks() + ":" + Kn().ToString() + " HTTP/1.0\r\nContent-Length: 0\r\nProxy-Connection: Keep-Alive\r\nPragma: no-cache\r\nProxy-Authorization: " + requestText + "\r\n" + BuildUserAgentHeader() + "\r\n";
          // The reply is read a line at a time again, so that what follows its status line
          // in the same packet is not taken with it.
          this.recordLayer.II(new byte[] { 10 });
          await ProcessRecordAsync(ArrayHelper.jw(connectText));
          this.headerPhase = 5;
          break;
        }
        case 5:
        {
          statusLine = this.baw.E();
          firstSpace = statusLine.IndexOf(" ", StringComparison.Ordinal);
          secondSpace = statusLine.IndexOf(" ", firstSpace + 1, StringComparison.Ordinal);
          statusCode = ArrayHelper.a(statusLine, firstSpace + 1, secondSpace);
          reasonPhrase = ArrayHelper.WU(statusLine, secondSpace + 1);
          // Only a 2xx reply to the digest CONNECT opens the tunnel; anything else closes
          // via S(false, false) before throwing.
          if (statusCode[0] != '2')
          {
            string errorMessage = "Firewall error after digest authentication. Expected a status code beginning with 2 but got: " + statusCode + " " + reasonPhrase;
            // The close reports this error to the waiting connect, not "Connection closed.".
            this.lastError = new SshException(118, errorMessage);
            await S(false, false);
            NotifyStatus(118, this.bax.E());
            throw new SshException(118, errorMessage);
          }
          this.baw.b();
          this.headerPhase = 6;
          this.recordLayer.Me(this.bat);
          this.recordLayer.II(this.bau);
          await CheckAsync();
          break;
        }
        case 6:
          break;
        default:
          break;
        }
        this.baw.b();
      }

      /// <summary>
      /// The SOCKS4 reply (8 bytes): code 90 grants the connection, 91-93 refuse it.
      /// </summary>
      private async Task ParseAsync(byte[] data, bool isRetry)
      {
        if (data[1] != 90)
        {
          await HandleRequestAsync(new SshException(2, data[1].ToString()));
        }
        await CheckAsync();
      }

      private async Task ShutdownSocketAsync()
      {
        await this.recordLayer.f(false, false);
      }

      /// <summary>
      /// The SOCKS5 method choice (2 bytes): 0 goes straight to the CONNECT, 2 sends the user and
      /// password first; 255 or anything else means no offered method was taken.
      /// </summary>
      private async Task EncodeAndSendAsync(byte[] reply, bool hasFailed)
      {
        if (reply[0] != 5 || (reply[1] != 0 && reply[1] != 2))
        {
          throw new SshException(118, "Firewall error. The SOCKS5 server accepts none of the offered authentication methods.");
        }
        if (reply[1] == 2)
        {
          this.proxyHandler = 5;
          await ReadRecordAsync();
          return;
        }
        await WriteHandshakeAsync();
      }

      /// <summary>
      /// The SOCKS4 CONNECT: version 4, command 1, port, IPv4 address, user id and a 0. A host
      /// name goes SOCKS4a style (address 0.0.0.1, the name and a 0 after the user id). The
      /// reply is read as one 8-byte record.
      /// </summary>
      private async Task ClearBuffersAsync()
      {
        byte[] address = ParseDottedAddress(this.host);
        System.IO.MemoryStream request = new System.IO.MemoryStream();
        request.WriteByte(4);
        request.WriteByte(1);
        request.WriteByte((byte)(this.port >> 8));
        request.WriteByte((byte)this.port);
        if (address[0] == 1)
        {
          request.Write(address, 1, 4);
        }
        else
        {
          request.Write(new byte[] { 0, 0, 0, 1 }, 0, 4);
        }
        byte[] user = ArrayHelper.jw(this.proxySettings.U());
        request.Write(user, 0, user.Length);
        request.WriteByte(0);
        if (address[0] != 1)
        {
          request.Write(address, 2, address.Length - 2);
          request.WriteByte(0);
        }
        this.recordLayer.MQ(8);
        await ProcessRecordAsync(request.ToArray());
      }

      /// <summary>
      /// The SOCKS5 greeting: no authentication, plus user/password when a user is set. The
      /// reply is read as one 2-byte record.
      /// </summary>
      private async Task LoadStateAsync()
      {
        byte[] greeting = this.proxySettings.U().Length > 0 ? new byte[] { 5, 2, 0, 2 } : new byte[] { 5, 1, 0 };
        this.recordLayer.MQ(2);
        await ProcessRecordAsync(greeting);
      }

      /// <summary>
      /// The SOCKS5 user/password request (RFC 1929); the reply is 2 bytes.
      /// </summary>
      private async Task ReadRecordAsync()
      {
        byte[] user = ArrayHelper.jw(this.proxySettings.U());
        byte[] password = ArrayHelper.jw(this.proxySettings.k());
        byte[] request = new byte[3 + user.Length + password.Length];
        request[0] = 1;
        request[1] = (byte)user.Length;
        Array.Copy(user, 0, request, 2, user.Length);
        request[2 + user.Length] = (byte)password.Length;
        Array.Copy(password, 0, request, 3 + user.Length, password.Length);
        await ProcessRecordAsync(request);
      }

      private byte[] ParseDottedAddress(string address)
      {
        StringTokenizer tokenizer = new StringTokenizer(address, ".");
        byte[] result = new byte[5];
        result[0] = 1;
        int index = 1;
        while (tokenizer.c())
        {
          try
          {
            // A fifth dotted part means the text is not IPv4; index 6 marks it as a name.
            if (index > 4)
            {
              index = 6;
              break;
            }
            result[index++] = (byte)int.Parse(tokenizer.J().Trim());
          }
          catch (FormatException)
          {
            // A non-numeric part marks the text as a name. The loop still runs over the rest of
            // the parts, but the 6 sentinel is kept because index > 4 breaks at once.
            index = 6;
          }
        }
        // index 1 means no parts at all. Fewer than four numeric parts, e.g. "10.1", fall through
        // as type 1 with zeros filled in.
        if (index == 1 || index == 6)
        {
          // The length is cast to byte, so a name longer than 255 wraps and is copied only in
          // part.
          byte length = (byte)address.Length;
          result = new byte[length + 2];
          result[0] = 3;
          result[1] = length;
          Array.Copy(ArrayHelper.jw(address), 0, result, 2, (int)length);
        }
        return result;
      }

      /// <summary>
      /// The proxy is connected: the tunnel to host:port is asked for. The line settings are
      /// kept in bat and bau and come back when the tunnel is open (CheckAsync). Type 2 is
      /// SOCKS4, 3 SOCKS5; the others are an HTTP CONNECT, read a line at a time: with
      /// credentials Basic is sent at once, type 4 uses NTLM, else a plain CONNECT that can go
      /// on to Digest.
      /// </summary>
      private async Task ReadHeaderAsync()
      {
        this.bat = this.recordFlag;
        this.bau = this.serverKey;
        this.receiveBuffer = Defaults.afk;
        this.recordLayer.Me(false);
        this.recordLayer.II(Defaults.afk);
        switch (this.proxySettings.E())
        {
          case 2:
            this.proxyHandler = 3;
            await ClearBuffersAsync();
            break;
          case 3:
            this.proxyHandler = 4;
            await LoadStateAsync();
            break;
          default:
            this.recordLayer.II(new byte[] { 10 });
            this.recordLayer.MQ(0);
            this.errorData = null;
            this.bax.b();
            this.baw.b();
            if (this.proxySettings.E() == 4)
            {
              this.proxyHandler = 2;
              await CloseAsync();
            }
            else if (this.proxySettings.L().Length > 0)
            {
              this.proxyHandler = 1;
              await ReadPacketAsync();
            }
            else
            {
              this.proxyHandler = 2;
              await ResetAsync();
            }
            break;
        }
      }

      /// <summary>
      /// The SOCKS5 CONNECT to host:port. The reply is read as a 5-byte record (version, code,
      /// 0, address type, first address byte), then the rest of the address (SetRecordType).
      /// </summary>
      private async Task WriteHandshakeAsync()
      {
        byte[] address = ParseDottedAddress(this.host);
        byte[] request = new byte[3 + address.Length + 2];
        request[0] = 5;
        request[1] = 1;
        request[2] = 0;
        Array.Copy(address, 0, request, 3, address.Length);
        request[request.Length - 2] = (byte)(this.port >> 8);
        request[request.Length - 1] = (byte)this.port;
        this.proxyHandler = 6;
        this.headerPhase = 0;
        this.recordLayer.MQ(5);
        await ProcessRecordAsync(request);
      }

      /// <summary>
      /// One DoEvents unit: events queued for the owning thread run when called on it, then one
      /// tick of up to 20 ms.
      /// </summary>
      private async Task ReadAsync()
      {
        if (this.R != null && object.ReferenceEquals(BufferPool.h(), this.R))
        {
          await eventQueue.o();
        }
        await ReadPacketAsync(20);
      }

      /// <summary>
      /// Reads the address type from a SOCKS reply and sets how many more bytes to read. Type 1 is
      /// IPv4 (5 bytes), type 3 is a name (length + 2, e.g. 12 for a 10-byte name) and type 4 is
      /// IPv6 (17 bytes). Any other type raises error 118.
      /// </summary>
      private void SetRecordType(byte addressType, byte length)
      {
        int size;
        string prefix;
        switch (addressType)
        {
          case 1:
            prefix = ((int)(length & byte.MaxValue)).ToString() + ".";
            size = 5;
            break;
          case 3:
            prefix = "";
            size = (byte)(length + 2);
            break;
          case 4:
            prefix = ArrayHelper.a((int)length) + ":";
            size = 17;
            break;
          default:
            throw new SshException(118, "Firewall error. " + ArrayHelper.jt(this.errorData) + ".");
        }
        if (logEnabled)
        {
          pendingPrefix = prefix;
        }
        // headerPhase 4 tells the reply reader that the address part comes next; the record layer
        // is then told to wait for exactly size bytes.
        headerPhase = 4;
        recordLayer.MQ(size);
      }

      /// <summary>
      /// The SOCKS5 CONNECT reply: first the 5-byte header (code 0 is success), then the rest
      /// of the bound address, after which the tunnel is open.
      /// </summary>
      private async Task ProcessAsync(byte[] reply)
      {
        if (this.headerPhase != 4)
        {
          this.errorData = reply;
          if (reply[1] != 0)
          {
            await HandleRequestAsync(new SshException(1, reply[1].ToString()));
          }
          SetRecordType(reply[3], reply[4]);
          return;
        }
        await CheckAsync();
      }

      /// <summary>
      /// The SOCKS5 user/password reply: status 0 is success.
      /// </summary>
      private async Task EncodeAsync(byte[] buffer, bool isRetry)
      {
        if (buffer[1] != 0)
        {
          throw new SshException(118, "Firewall error. SOCKS5 authentication failed.");
        }
        await WriteHandshakeAsync();
      }

      /// <summary>
      /// Sends the stored key, size and flag back into the record layer, e.g. after it has been
      /// recreated.
      /// </summary>
      private void ApplyBufferState()
      {
        this.recordLayer.II(serverKey);
        this.recordLayer.MQ(recordSize);
        this.recordLayer.Me(recordFlag);
      }

      protected internal virtual void OnStateChanged(object state)
      {
      }

      /// <summary>
      /// The connect failed (the record layer calls this): the error is kept for the waiting
      /// caller and Connected reports it.
      /// </summary>
      internal async Task NotifyErrorAsync(SshException error)
      {
        if (error == null)
        {
          error = new SshException(700, "Connection failed.");
        }
        this.lastError = error;
        this.proxyHandler = 0;
        this.connectionState = 0;
        BufferPool.d(age);
        await SendErrorAsync(error.d(), error.a());
      }

      /// <summary>
      /// Bytes from the record layer; flag tells that they ended at a line end. While a proxy
      /// tunnel is being opened they go to the proxy's reply reader; then to DataIn
      /// (SendDataAsync), and to the text that Shell waits for, if any. Once that text is
      /// complete, AcceptData turns off until the next request.
      /// </summary>
      internal async Task DecodeAsync(byte[] data, bool flag)
      {
        switch (this.proxyHandler)
        {
          case 1:
            await SendFlaggedAsync(data, flag);
            return;
          case 2:
            await PrepareAsync(data, flag);
            return;
          case 3:
            await ParseAsync(data, flag);
            return;
          case 4:
            await EncodeAndSendAsync(data, flag);
            return;
          case 5:
            await EncodeAsync(data, flag);
            return;
          case 6:
            await ProcessAsync(data);
            return;
        }
        await SendDataAsync(data, flag);
        if (this.bdg != 0 && this.bdb == null)
        {
          this.baw.H(data);
          if (flag || (this.bdg > 0 && this.baw.J() >= this.bdg) || (this.bdc != null && this.baw.E().Contains(this.bdc)))
          {
            this.isTrusted = false;
            this.bdb = this.baw.E();
            BufferPool.d(age);
          }
        }
      }

      protected internal virtual void OnDataReceived(byte[] data)
      {
      }

      /// <summary>
      /// The connection closed, by either side or on an error (the record layer calls this):
      /// a connect still waiting fails with the error, and Disconnected reports it.
      /// </summary>
      internal async Task FailAsync(SshException error)
      {
        if (error != null)
        {
          this.lastError = error;
        }
        else if (this.connectionState == 1 && this.lastError == null)
        {
          this.lastError = new SshException(32000, "Connection closed.");
        }
        this.proxyHandler = 0;
        this.connectionState = 0;
        BufferPool.d(age);
        if (error == null)
        {
          await ForwardAsync(0, "OK");
        }
        else
        {
          await ForwardAsync(error.d(), error.a());
        }
      }

      internal void SendError(SshException error)
      {
        if (this.connectionState != 2)
        {
          return;
        }
        this.w(error);
      }

      /// <summary>Hands on the data the record layer holds, as far as AcceptData allows.</summary>
      internal async Task GetRecordAsync()
      {
        await this.recordLayer.IC();
      }

      internal void ClearReadableFlag()
      {
        this.readable = false;
      }

      private async Task<bool> IsReadyAsync(int timeoutSeconds)
      {
        throw new SshException(702, "SSL/TLS is not available in this build.");
      }

      /// <summary>
      /// Checks and applies the TLS provider choice. Provider 1 needs Defaults.afs. When both bits
      /// of 12288 are set in KP() (TLS 1.3 requested), OS support is checked once and cached in
      /// lastReplyCode: -1 means not yet checked, 1 supported, 0 not. An unsupported OS throws
      /// unless tls13Allowed is set.
      /// </summary>
      public void ConfigureSsl()
      {
        if (!Defaults.afs && sslProvider == 1)
        {
          throw new SshException(202, "The value set for SSLProvider is not compatible with the value set for UseInternalSecurityAPI");
        }
        bool useTls13 = false;
        if (sslProvider == 1 && (this.KP() & 12288) == 12288)
        {
          if (lastReplyCode < 0)
          {
            lastReplyCode = IsTls13Supported() ? 1 : 0;
          }
          if (lastReplyCode == 1)
          {
            useTls13 = true;
          }
          else if (!tls13Allowed)
          {
            throw new SshException(202, "TLS1.3 is not supported on the current version of Windows.");
          }
        }

        if (sslProvider == 0)
        {
          if ((this.agf & 8) != 0)
          {
            // Provider 0 clears bit 8.
            this.agf &= -9;

          }
        }
        else if (sslProvider == 1)
        {
          this.F(false);
          // -10 clears bits 1 and 8 together.
          this.agf &= -10;

          if (useTls13)
          {
            V(0);
          }
        }
        else if (sslProvider == 2)
        {
          // Provider 2 sets bit 8; any other provider value leaves the flags as they are.
          this.agf |= 8;
        }
      }

      /// <summary>
      /// Needs Windows 10 or later. Servers need build 20348 or above; clients need build 22000 or
      /// above.
      /// </summary>
      public bool IsTls13Supported()
      {
        if (!Defaults.P()) return false;
        bool isServer = NativeCertApi.m();
        int[] version = NativeCertApi.y();
        return version[0] >= 10 && (!isServer || version[2] >= 20348) && (isServer || version[2] >= 22000);
      }

      /// <summary>
      /// Checks a semicolon-separated list of suite names. "*" accepts everything. With the
      /// internal implementation each name must be found in the registry. Otherwise the platform
      /// check must pass, and each name is matched in upper case. The first bad name throws error
      /// 202.
      /// </summary>
      public static void ValidateCipherSuites(bool useInternal, string suites)
      {
        if (ArrayHelper.WQ(suites.Trim(), "*")) return;
        string[] names = ArrayHelper.U(suites, ";", true);
        for (int index = 0; index < names.Length; index++)
        {
          bool valid = true;
          if (useInternal)
          {
            valid = CipherRegistry.x(names[index], Defaults.aft) > 0;
          }
          else
          {
            if (!Defaults.P())
            {
              throw new SshException(702, "Functionality not available on " + ProtocolConstants.H() + ".");
            }
            uint suiteId = 0U;
            valid = g(names[index].ToUpper(), ref suiteId);
          }
          if (!valid)
          {
            throw new SshException(202, "Invalid SSLEnabledCipherSuites Value: " + names[index] + ".");
          }
        }
      }

      /// <summary>
      /// The connection, or the tunnel through the proxy, is open: the line settings go back to
      /// the record layer, the state becomes connected, Connected is raised and the data the
      /// record layer already holds is handed on.
      /// </summary>
      private async Task CheckAsync()
      {
        this.proxyHandler = 0;
        this.headerPhase = 0;
        ApplyBufferState();
        this.connectionState = 2;
        await StartAsync();
        this.handshakeStage = 3;
        BufferPool.d(age);
        await GetRecordAsync();
      }

      private async Task SetupAsync()
      {
        throw new SshException(702, "SSL/TLS is not available in this build.");
      }

      /// <summary>
      /// Polls in steps of about 20 units until lastError is set or the event queue reports through r();
      /// it blocks the calling thread while it waits.
      /// </summary>
      protected internal virtual void WaitForReady()
      {
        while (this.lastError == null)
        {
          if (eventQueue.r())
          {
            break;
          }
          TaskRunner.W(BufferPool.K(age, 20));
        }
      }

      /// <summary>Sends count bytes (none: nothing); flush keeps them out of the data-sent hook.</summary>
      private async Task ReadBytesAsync(byte[] buffer, int offset, int count, bool flush)
      {
        if (count > 0)
        {
          await ReadCountAsync(buffer, offset, count, flush ? 1 : 0, 65536);
        }
      }

      /// <summary>Interrupt.</summary>
      public override async Task ReenterAsync()
      {
        await ProcessLoopAsync();
      }

      internal void ForwardMessage(string message)
      {
        DispatchMessage(message);
      }

      public virtual void OnReset()
      {
      }

      public virtual void DispatchMessage(string message)
      {
        // When called off the owning context R, the event is queued and this call waits, so that
        // handlers always run on R.
        if (this.R != null && !object.ReferenceEquals(BufferPool.h(), this.R))
        {
          eventQueue.H(message);
          WaitForReady();
          return;
        }

        if (this.innerHandler != null)
        {
          this.innerHandler.DispatchMessage(message);
        }
      }

      internal void HandleCertificateCheck(byte[] certificate, string subject, string issuer, string status, bool[] accept)
      {
        ValidateCertificate(certificate, subject, issuer, status, accept);
      }

      /// <summary>
      /// Decides whether the server certificate is trusted. skipVerify accepts it outright.
      /// Otherwise a stored trusted value is compared with the received one first, and the remote
      /// key material second. A stored value equal to Constants.i accepts any certificate. An empty
      /// stored value is ignored. An acceptance already set by the caller is kept. The inner
      /// handler is called last and can still change accept[0].
      /// </summary>
      public virtual void ValidateCertificate(byte[] certificate, string subject, string issuer, string status, bool[] accept)
      {
        if (this.R != null && !object.ReferenceEquals(BufferPool.h(), this.R))
        {
          eventQueue.y(certificate, subject, issuer, status, accept);
          this.WaitForReady();
          return;
        }

        CertificateData trusted = Da();
        CertificateData received = new CertificateData(certificate);
        if (this.skipVerify)
        {
          accept[0] = true;
        }
        else
        {
          if (trusted != null)
          {
            byte[] trustedBytes = trusted.q();
            if (!accept[0] && trustedBytes.Length != 0)
            {
              if (ArrayHelper.V(trustedBytes, Constants.i))
              {
                accept[0] = true;
              }
              else
              {
                accept[0] = ArrayHelper.i(trustedBytes, received.q());
              }
            }
          }
          if (!accept[0] && this.remoteKeyMaterial != null)
          {
            byte[] remoteBytes = this.remoteKeyMaterial.q();
            if (remoteBytes.Length != 0)
            {
              if (ArrayHelper.V(remoteBytes, Constants.i))
              {
                accept[0] = true;
              }
              else
              {
                accept[0] = ArrayHelper.i(remoteBytes, received.q());
              }
            }
          }
        }
        // The received certificate is stored whether or not it was accepted.
        this.clientKeyMaterial = received;
        if (innerHandler != null)
        {
          innerHandler.ValidateCertificate(certificate, subject, issuer, status, accept);
        }
      }

      public virtual void OnHandshakeComplete(SshException error)
      {
        if (this.R != null && !object.ReferenceEquals(BufferPool.h(), this.R))
        {
          eventQueue.U(error);
          WaitForReady();
          return;
        }

        if (error == null)
        {
          e("SSL handshake complete.", this.lastError);
          if (recordLayer.Ie() != null)
          {
            object session = recordLayer.Ie().Ij();
            if (session != null)
            {
              // When a new session object replaces the old one, the old object is disposed. A
              // repeat handshake on the same session keeps the object it already has.
              if (!session.Equals(lastSessionObject))
              {
                if (this.sessionObject is IDisposable)
                {
                  ((IDisposable)this.sessionObject).Dispose();
                }
                this.sessionObject = session;
              }
            }
            lastSessionObject = session;
          }
        }
        else
        {
          this.r((Exception)error);
          this.e("SSL connection broken.", this.lastError);
          try
          {
            // Closing after a failed handshake is best effort; an SshException here is swallowed
            // so that the original error goes on to be reported.
            TaskRunner.W(S(false, false));
                }
          catch (SshException)
          {
          }
        }
                // The request path is run when connected, or when there was an error.
                // handshakeStage 3 is always set at the end, whatever the outcome.
                if (connectionState == 2 || error != null)
                {
                    TaskRunner.W(this.ProcessRequestAsync(error));
                }
                handshakeStage = 3;
      }

      internal async Task FinishAsync(SshException error, object context, object data)
      {
        // When tunneled with a live R, the error goes to the event queue instead of the listener,
        // and the caller waits until the queue is ready.
        if (isTunneled && base.R != null && base.R != BufferPool.h()) {
          eventQueue.b(error, context);
          WaitForReady();
        }
        else {
          if (error == null) {
            NotifyReply(data as string, 0, "OK", "");
          }
          else {
            NotifyReply(data as string, error.d(), error.a(), "");
          }
        }
      }
    }
  }
