  using System;
  using SshClient;
  using System.Security.Cryptography.X509Certificates;
  using System.Security.Cryptography;
  using System.Runtime.CompilerServices;
  using System.Threading.Tasks;
  namespace SshClient
  {
    internal partial class HttpProxyConnection : IConnectionFlush, IConnectionHandler
    {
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
      /// Each async entry point below builds its state machine by hand in the same way: create the
      /// builder, set the owner and arguments, set State to -1 so the first MoveNext starts at the
      /// top, then Start it and return the builder's task. A new method should follow the same
      /// order, because Start runs synchronously up to the first await and needs its fields set
      /// first.
      /// </summary>
      public virtual Task ConnectAsync()
      {
        var stateMachine = new ConnectState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ConnectState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      public virtual Task ShutdownAsync()
      {
        var stateMachine = new ShutdownState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ShutdownState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      public virtual Task SetEnabledAsync(bool enabled)
      {
        var stateMachine = new SetEnabledState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Enabled = enabled;
        stateMachine.State = -1;
        stateMachine.Builder.Start<SetEnabledState>(ref stateMachine);
        return stateMachine.Builder.Task;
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

      public Task SendAsync(byte[] data, int length, bool flag)
      {
        var stateMachine = new SendAsyncState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Data = data;
        stateMachine.Length = length;
        stateMachine.Flag = flag;
        stateMachine.State = -1;
        stateMachine.Builder.Start<SendAsyncState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      /// <summary>
      /// Takes a copy of the slice data[offset, offset+length) and stores it as the server key;
      /// despite the name, nothing is sent here.
      /// </summary>
      public void SendRange(byte[] data, int offset, int length)
      {
        SetServerKey(ArrayHelper.L(data, offset, length));
      }

      public byte[] GetServerKey()
      {
        return this.serverKey;
      }

      public virtual Task SendTextAsync(string text)
      {
        var stateMachine = new SendTextState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Text = text;
        stateMachine.State = -1;
        stateMachine.Builder.Start<SendTextState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      public Task HandleMessageAsync(IDataStream message)
      {
        var stateMachine = new HandleMessageState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Message = message;
        stateMachine.State = -1;
        stateMachine.Builder.Start<HandleMessageState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      public virtual Task DispatchMessageAsync(IDataStream message, bool flag)
      {
        var stateMachine = new DispatchState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Message = message;
        stateMachine.Flag = flag;
        stateMachine.State = -1;
        stateMachine.Builder.Start<DispatchState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      public virtual Task ProcessMessageAsync(IDataStream message)
      {
        var stateMachine = new ProcessMessageState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Message = message;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ProcessMessageState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }


      public virtual void SetPendingMessage(IDataStream message)
      {
        this.pendingMessage = message;
      }

      protected internal virtual Task StartAsync()
      {
        var stateMachine = new StartState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<StartState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      public Task WriteBytesAsync(byte[] data)
      {
        var stateMachine = new WriteBytesState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Data = data;
        stateMachine.State = -1;
        stateMachine.Builder.Start<WriteBytesState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      public virtual Task WriteRangeAsync(byte[] data, int offset, int length)
      {
        var stateMachine = new WriteRangeState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Data = data;
        stateMachine.Offset = offset;
        stateMachine.Length = length;
        stateMachine.State = -1;
        stateMachine.Builder.Start<WriteRangeState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      internal Task ReadSegmentAsync(byte[] buffer, int offset, int length)
      {
        var stateMachine = new ReadSegmentState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Buffer = buffer;
        stateMachine.Offset = offset;
        stateMachine.Length = length;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ReadSegmentState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      internal Task ReadCountAsync(byte[] buffer, int offset, int length, int count, int limit)
      {
        var stateMachine = new ReadCountState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Buffer = buffer;
        stateMachine.Offset = offset;
        stateMachine.Length = length;
        stateMachine.Count = count;
        stateMachine.Limit = limit;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ReadCountState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      internal virtual Task FlushAsync(byte[] buffer, int position)
      {
        var stateMachine = new FlushState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Buffer = buffer;
        stateMachine.Position = position;
        stateMachine.State = -1;
        stateMachine.Builder.Start<FlushState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      internal Task WriteSegmentAsync(byte[] buffer, int offset, int length, int position)
      {
        var stateMachine = new WriteRangeStateMachine2();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Buffer = buffer;
        stateMachine.Offset = offset;
        stateMachine.Length = length;
        stateMachine.Position = position;
        stateMachine.State = -1;
        stateMachine.Builder.Start<WriteRangeStateMachine2>(ref stateMachine);
        return stateMachine.Builder.Task;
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
      public void SetRecordSize(int size)
      {
        recordSize = size;
        recordLayer.MQ(size);
      }

      public int GetRecordSize()
      {
        return recordSize;
      }

      public Task SkipAsync(int index)
      {
        var stateMachine = new EnsureReadyStateMachine();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Index = index;
        stateMachine.State = -1;
        stateMachine.Builder.Start<EnsureReadyStateMachine>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      public Task SetCountAsync(int value)
      {
        var stateMachine = new SetCountState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Value = value;
        stateMachine.State = -1;
        stateMachine.Builder.Start<SetCountState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      public int GetDepth()
      {
        return depth;
      }

      public bool IsRecordReady()
      {
        return recordLayer.Mt();
      }

      public void SetRecordEnabled(bool enabled)
      {
        recordLayer.Ms(enabled);
      }

      public void SetRecordPaused(bool paused)
      {
        recordLayer.Mv(paused);
      }

      public bool IsRecordPending()
      {
        return recordLayer.Mj();
      }

      public void SetRecordLimit(int limit)
      {
        recordLayer.MO(limit);
      }

      public int GetRecordLimit()
      {
        return recordLayer.Mz();
      }

      public void SetRecordOpen(bool open)
      {
        recordLayer.Mt(open);
      }

      public bool IsRecordOpen()
      {
        return recordLayer.IR();
      }

      public virtual void SetRecordLocked(bool locked)
      {
        recordLayer.Mj(locked);
      }

      public virtual bool IsRecordLocked()
      {
        return recordLayer.IM();
      }

      public void SetRecordCount(int count)
      {
        recordLayer.Mz(count);
      }

      public int GetRecordCount()
      {
        return recordLayer.II();
      }

      public virtual void SetRecordOffset(int offset)
      {
        recordLayer.IG(offset);
      }

      public virtual int GetRecordOffset()
      {
        return recordLayer.IB();
      }

      public virtual void SetRecordCapacity(int capacity)
      {
        recordLayer.IR(capacity);
      }

      public int GetRecordCapacity()
      {
        return recordLayer.Il();
      }

      public virtual void SetRecordLength(int length)
      {
        recordLayer.IM(length);
      }

      public int GetRecordLength()
      {
        return recordLayer.ID();
      }

      internal void SetRecordPosition(long position)
      {
        recordLayer.Mw(position);
      }

      internal long GetRecordPosition()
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

      private Task ReadPacketAsync()
      {
        var stateMachine = new SendConnectRequestStateMachine();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<SendConnectRequestStateMachine>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      private Task SendFlaggedAsync(byte[] data, bool isFinal)
      {
        var stateMachine = new ReceiveDataStateMachine();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Data = data;
        stateMachine.IsFinal = isFinal;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ReceiveDataStateMachine>(ref stateMachine);
        return stateMachine.Builder.Task;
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
      /// SshException with code 0. An empty string is returned when no token is produced.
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
          throw new SshException(0, SshException.E(ex));
        }
        return "";
      }

      protected internal virtual Task ProcessRecordAsync(byte[] request)
      {
        var stateMachine = new SendRawStateMachine();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Request = request;
        stateMachine.State = -1;
        stateMachine.Builder.Start<SendRawStateMachine>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      private Task CloseAsync()
      {
        var stateMachine = new CloseState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<CloseState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      private Task ResetAsync()
      {
        var stateMachine = new ResetState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ResetState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      private Task PrepareAsync(byte[] data, bool allowSkip)
      {
        var stateMachine = new PrepareState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Data = data;
        stateMachine.allowSkip = allowSkip;
        stateMachine.State = -1;
        stateMachine.Builder.Start<PrepareState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      private Task ParseAsync(byte[] data, bool isRetry)
      {
        var stateMachine = new ConnectResponseReader();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Data = data;
        stateMachine.IsRetry = isRetry;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ConnectResponseReader>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      private Task ShutdownSocketAsync()
      {
        var stateMachine = new ShutdownSocketState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ShutdownSocketState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      private Task EncodeAndSendAsync(byte[] reply, bool hasFailed)
      {
        var stateMachine = new EncodeSendState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Reply = reply;
        stateMachine.HasFailed = hasFailed;
        stateMachine.State = -1;
        stateMachine.Builder.Start<EncodeSendState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      private Task ClearBuffersAsync()
      {
        var stateMachine = new ClearState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ClearState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      private Task LoadStateAsync()
      {
        var stateMachine = new LoadState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<LoadState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      private Task ReadRecordAsync()
      {
        var stateMachine = new ReadRecordState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ReadRecordState>(ref stateMachine);
        return stateMachine.Builder.Task;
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

      private Task ReadHeaderAsync()
      {
        var stateMachine = new ProxyOpenFlow();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ProxyOpenFlow>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      private Task WriteHandshakeAsync()
      {
        var stateMachine = new SocksConnectAddressRequest();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<SocksConnectAddressRequest>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      private Task ReadAsync()
      {
        var stateMachine = new ReadState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ReadState>(ref stateMachine);
        return stateMachine.Builder.Task;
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

      private Task ProcessAsync(byte[] reply)
      {
        var stateMachine = new ProcessState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Reply = reply;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ProcessState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      private Task EncodeAsync(byte[] buffer, bool isRetry)
      {
        var stateMachine = new EncodeState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Buffer = buffer;
        stateMachine.IsRetry = isRetry;
        stateMachine.State = -1;
        stateMachine.Builder.Start<EncodeState>(ref stateMachine);
        return stateMachine.Builder.Task;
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

      internal Task NotifyErrorAsync(SshException error)
      {
        var stateMachine = new NotifyState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Error = error;
        stateMachine.State = -1;
        stateMachine.Builder.Start<NotifyState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      internal Task DecodeAsync(byte[] data, bool flag)
      {
        var stateMachine = new DecodeState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Data = data;
        stateMachine.Flag = flag;
        stateMachine.State = -1;
        stateMachine.Builder.Start<DecodeState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      protected internal virtual void OnDataReceived(byte[] data)
      {
      }

      internal Task FailAsync(SshException error)
      {
        var stateMachine = new FailState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Error = error;
        stateMachine.State = -1;
        stateMachine.Builder.Start<FailState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      internal void SendError(SshException error)
      {
        if (this.connectionState != 2)
        {
          return;
        }
        this.w(error);
      }

      internal Task GetRecordAsync()
      {
        var stateMachine = new RecordState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<RecordState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      internal void ClearReadableFlag()
      {
        this.readable = false;
      }

      private Task<bool> IsReadyAsync(int timeoutSeconds)
      {
        var stateMachine = new IsReadyState();
        stateMachine.Builder = AsyncTaskMethodBuilder<bool>.Create();
        stateMachine.Owner = this;
        stateMachine.TimeoutSeconds = timeoutSeconds;
        stateMachine.State = -1;
        stateMachine.Builder.Start<IsReadyState>(ref stateMachine);
        return stateMachine.Builder.Task;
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

      private Task CheckAsync()
      {
        var stateMachine = new CheckState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<CheckState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      private Task SetupAsync()
      {
        var stateMachine = new RetryHandshakeStateMachine();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<RetryHandshakeStateMachine>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      /// <summary>
      /// Polls in steps of about 20 units until afz is set or the event queue reports through r();
      /// it blocks the calling thread while it waits.
      /// </summary>
      protected internal virtual void WaitForReady()
      {
        while (this.afz == null)
        {
          if (eventQueue.r())
          {
            break;
          }
          TaskRunner.W(BufferPool.K(age, 20));
        }
      }

      private Task ReadBytesAsync(byte[] buffer, int offset, int count, bool flush)
      {
        var stateMachine = new ReadBytesState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Buffer = buffer;
        stateMachine.Offset = offset;
        stateMachine.Count = count;
        stateMachine.Flush = flush;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ReadBytesState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }

      public override Task ReenterAsync()
      {
        var stateMachine = new ReenterState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ReenterState>(ref stateMachine);
        return stateMachine.Builder.Task;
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
          e("SSL handshake complete.", this.afz);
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
          this.e("SSL connection broken.", this.afz);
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

      internal Task FinishAsync(SshException error, object context, object data)
      {
        var stateMachine = new ErrorState();
        stateMachine.Builder = AsyncTaskMethodBuilder.Create();
        stateMachine.Owner = this;
        stateMachine.Error = error;
        stateMachine.Context = context;
        stateMachine.Data = data;
        stateMachine.State = -1;
        stateMachine.Builder.Start<ErrorState>(ref stateMachine);
        return stateMachine.Builder.Task;
      }
    }
  }
