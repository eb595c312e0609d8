/*
 * Sets up an SSH session on a connection. NegotiateAsync resets all per-session packet, crypto,
 * compression and channel state, then HandshakeAsync swaps version strings and ReadNextPacketAsync
 * runs the key exchange. DisconnectAsync2 sends the local KEXINIT and sets esh to 0.
 * HandleKexMessageAsync parses the peer's KEXINIT and picks one algorithm per slot. The loop in
 * ReadNextPacketAsync pumps packets until esh reaches 4. The channel methods send SSH channel-open
 * messages, or answer incoming ones, and keep each open channel in the channels map under its
 * local id as a string.
 */
using System;
using System.Threading.Tasks;

namespace SshClient {
  internal abstract partial class SshSession2 : SshClient.HttpProxyConnection {
    /// <summary>
    /// Every field is reset before the handshake, so a session reused after a disconnect keeps no
    /// keys, sequence numbers, buffers or channels. The block sizes return to 8, the SSH minimum
    /// that applies while no cipher is in place.
    /// </summary>
    protected internal virtual async System.Threading.Tasks.Task NegotiateAsync() {
      evh = false;
      if ((SshClient.Defaults.aft == true)) {
        if ((etc > 4096))
          etc = 4096;
      };
      PacketSequence = 0;
      inSequence = 0;
      encryptor = null;
      decryptor = null;
      outHmac = null;
      inHmac = null;
      encryptThenMac = false;
      outEncryptThenMac = false;
      outMacLength = 0;
      macLength = 0;
      macIndex = 0;
      compressionBuffer = SshClient.Defaults.Empty;
      inflateBuffer = SshClient.Defaults.Empty;
      receivedMac = SshClient.Defaults.Empty;
      compressor = null;
      inflater = null;
      zlibHeaderWritten = false;
      zlibHeaderRead = false;
      processState = 0;
      packetLength = 0;
      receivedCount = 0;
      processedCount = 0;
      ClientBlockSize = 8;
      blockSize = 8;
      est = null;
      esu = null;
      esv = null;
      esx = null;
      esy = null;
      esw = null;
      ete = null;
      etf = null;
      etg = null;
      eth = "";
      eti = "";
      etj = null;
      etk = null;
      etl = null;
      nextChannelId = 0;
      channels.Clear();
      packetQueue.Clear();
      evu = "";
      ExtInfoSupported = false;
      etq = etr = ett = ety = etz = eub = null;
      await HandshakeAsync();
      await ReadNextPacketAsync();
    }

    private async System.Threading.Tasks.Task HandshakeAsync() {
      SetHostName(LocalVersion);
      LogInfo("Sending local version: \"" + LocalVersion + "\".");
      await ((SshClient.HttpProxyConnection)this).rj(LocalVersion);
      string line = null;
      string received = "";
      while (true) {
        // Reads one line of at most 1024 characters. Lines before the peer's "SSH-" line (a
        // banner) are kept with "\r\n" restored. Once 65536 characters have built up, the next
        // line is handled as the version line whatever it holds.
        line = await rH(1024);
        received += line;
        if ((line.StartsWith("SSH-", StringComparison.Ordinal) == false) && (received.Length < 65536)) {
          received += "\r\n";
        }
        else {
          // With ThrowOnProtocolError off, a version line that does not match is only reported
          // through RaiseError and the session carries on.
          if ((MatchesAnyPattern(line, RemoteVersionPattern) == false)) {
            string message = "Unrecognized remote SSH version string format: " + line;
            SshClient.SshException error = new SshClient.SshException(1002, message);
            if ((ThrowOnProtocolError == true))
              throw error;
            RaiseError(error);
          };
          break;
        };
      };
      LogInfo("Read remote version string: \"" + line + "\".");
      // The text passed on includes any banner plus the version line. For a banner "Hi" and
      // version "SSH-2.0-x", received is "Hi\r\nSSH-2.0-x".
      SendText(received);
      SetConnectedState(false);
      ((SshClient.HttpProxyConnection)this).SetServerKey(SshClient.Defaults.Empty);
    }

    private async System.Threading.Tasks.Task DisconnectAsync2() {
      LogInfo("Preparing algorithm negotiation.");
      // "ext-info-c" is appended only to the key exchange list, as a signal rather than a
      // selectable algorithm, unless SendExtInfoC (SS) is turned off.
      string kexList = GetAllowedMacs() + ((SS == true) ? ",ext-info-c" : "");
      string hostKeyList = GetAllowedCompression();
      string cipherList = GetAllowedCiphers();
      string macList = GetAllowedKex();
      // Message 20 is KEXINIT. It is written in the protocol's order: a 16-byte field, ten
      // name-lists, the first-kex-follows flag and a final field. Each cipher and MAC list is
      // written twice because the client-to-server and server-to-client lists are the same. Both
      // language lists are empty.
      SshClient.SftpPacket packet = DecodePacketType(20);
      packet.rX(16);
      packet.rA(kexList);
      packet.rA(hostKeyList);
      packet.rA(cipherList);
      packet.rA(cipherList);
      packet.rA(macList);
      packet.rA(macList);
      packet.rA(SshClient.ArrayHelper.Ws(EnabledAlgorithms, ","));
      packet.rA(SshClient.ArrayHelper.Ws(EnabledAlgorithms, ","));
      packet.rA("");
      packet.rA("");
      packet.ro(false);
      packet.rU(SshClient.Defaults.Empty);
      // The finished payload, from offset 5, is handed to ProcessInput before sending. esh goes to
      // 0 to restart the state that ReadNextPacketAsync waits on.
      ProcessInput(packet.U(5));
      esh = 0;
      LogInfo("Sending local enabled algorithm list.");
      LogAlgorithms(true, SshClient.ArrayHelper.U(kexList, ",", true), SshClient.ArrayHelper.U(hostKeyList, ",", true), SshClient.ArrayHelper.U(cipherList, ",", true), SshClient.ArrayHelper.U(macList, ",", true), EnabledAlgorithms);
      await SendPacketFlagAsync(packet, true);
    }

    protected internal virtual async System.Threading.Tasks.Task HandleKexMessageAsync(SshClient.SftpPacket packet) {
      LogInfo("Reading remote enabled algorithm list.");
      // Before parsing, the payload goes to ProcessOutput, the counterpart of the ProcessInput
      // call for the local KEXINIT. ri(16) then steps past the 16-byte field, and the name-lists
      // are read in the order DisconnectAsync2 writes them.
      ProcessOutput(packet.F());
      packet.ri(16);
      string[] kexList = SshClient.ArrayHelper.Wd(packet.pr(), ",");
      string[] hostKeyList = SshClient.ArrayHelper.Wd(packet.pr(), ",");
      string[] clientCipherList = SshClient.ArrayHelper.Wd(packet.pr(), ",");
      string[] serverCipherList = SshClient.ArrayHelper.Wd(packet.pr(), ",");
      string[] clientMacList = SshClient.ArrayHelper.Wd(packet.pr(), ",");
      string[] serverMacList = SshClient.ArrayHelper.Wd(packet.pr(), ",");
      string[] clientCompressionList = SshClient.ArrayHelper.Wd(packet.pr(), ",");
      string[] serverCompressionList = SshClient.ArrayHelper.Wd(packet.pr(), ",");
      LogAlgorithms(false, kexList, hostKeyList, clientCipherList, clientMacList, clientCompressionList);
      ExtInfoSupported = SshClient.ArrayHelper.WJ(kexList, "ext-info-c");
      // Each slot is settled by NegotiateAlgorithmOrThrow from the local names and the peer's
      // list; a slot with no common name throws. Each direction is picked separately, so the
      // client and server ciphers may differ.
      esb = NegotiateAlgorithmOrThrow(GetKexNames(), kexList, "key exchange");
      esc = NegotiateAlgorithmOrThrow(GetHostKeyNames(), hostKeyList, "server host key");
      etp = NegotiateAlgorithmOrThrow(GetCipherNames(), clientCipherList, "client encryption");
      etx = NegotiateAlgorithmOrThrow(GetCipherNames(), serverCipherList, "server encryption");
      // An AEAD cipher authenticates by itself, so that direction's MAC is fixed to "none" and the
      // peer's MAC list is not consulted.
      if ((IsAeadCipher(etp) == true)) {
        ets = "none";
      }
      else {
        ets = NegotiateAlgorithmOrThrow(GetMacNames(), clientMacList, "client MAC");
      };
      if ((IsAeadCipher(etx) == true)) {
        eua = "none";
      }
      else {
        eua = NegotiateAlgorithmOrThrow(GetMacNames(), serverMacList, "server MAC");
      };
      etw = NegotiateAlgorithmOrThrow(EnabledAlgorithms, clientCompressionList, "client compression");
      euf = NegotiateAlgorithmOrThrow(EnabledAlgorithms, serverCompressionList, "server compression");
      // The two language lists are read only to reach the flag that follows them.
      packet.pr();
      packet.pr();
      esj = false;
      bool firstKexFollows = packet.T();
      if ((firstKexFollows == true)) {
        // When the server says a guessed first key exchange packet follows, the guess is only
        // valid if its first listed kex and host key algorithms are the ones negotiated; otherwise
        // esj marks that packet to be ignored.
        if (((SshClient.ArrayHelper.WQ(esb, kexList[0]) == false) || (SshClient.ArrayHelper.WQ(esc, hostKeyList[0]) == false))) {
          esj = true;
        };
      };
      LogInfo("Algorithm negotiation complete.");
    }

    protected internal async System.Threading.Tasks.Task ReadNextPacketAsync() {
      if ((IsConnected() == false))
        throw new SshClient.SshException(1001, "Action impossible while not connected.");
      LogInfo("Beginning key exchange.");
      // A rekey of an open session holds back every message that comes before the server's
      // KEXINIT (see HandlePacketAsync), as the rekey-threshold path does; handling one that
      // needs a reply would wait for the very key exchange it holds up.
      if (esh == 4) isReady = true;
      await DisconnectAsync2();
      await SetEnabledAsync(true);
      // Packets are pumped until the key exchange reaches state 4; a dropped connection is
      // reported (with the error that closed it, if any) instead of waiting forever.
      while ((esh != 4)) {
        if ((IsConnected() == false)) {
          string message = "Other end disconnected during key negotiation.";
          throw ((lastError == null) ? new SshClient.SshException(1001, message) : lastError);
        };
        // Each pass flushes once through IConnectionFlush.J; incoming packets move esh toward 4.
        await ((SshClient.IConnectionFlush)this).J();
      };
    }

    public async System.Threading.Tasks.Task<SshClient.Channel> OpenChannelAsync(string host, int port, string originHost, int originPort) {
      SshClient.Channel channel = OpenDirectChannel();
      await PostChannelDataAsync(channel, host, port, originHost, originPort);
      return channel;
    }

    /// <summary>
    /// The four arguments must stay in this order, as string, int, string, int, because
    /// ChannelRequestAsync casts them by position.
    /// </summary>
    public async System.Threading.Tasks.Task PostChannelDataAsync(SshClient.Channel channel, string host, int port, string originHost, int originPort) {
      object[] args = new object[] { host, port, originHost, originPort };
      await ChannelRequestAsync(channel, args);
    }

    /// <summary>
    /// Passes null arguments, which only works for channel types other than "direct-tcpip" and
    /// "forwarded-tcpip"; those two index into args.
    /// </summary>
    protected internal async System.Threading.Tasks.Task<SshClient.Channel> RequestServiceAsync(string channelType) {
      SshClient.Channel channel = await SendGlobalRequestAsync(channelType, null);
      return channel;
    }

    protected internal async System.Threading.Tasks.Task<SshClient.Channel> SendGlobalRequestAsync(string channelType, object[] args) {
      SshClient.Channel channel = OpenChannel(channelType);
      await ChannelRequestAsync(channel, args);
      return channel;
    }

    public async System.Threading.Tasks.Task ChannelRequestAsync(SshClient.Channel channel, object[] args) {
      if ((IsConnected() == false))
        throw new SshClient.SshException(1001, "Action impossible while not connected.");
      // Message 90 is CHANNEL_OPEN: the channel type, then the values r, LN and LL from the
      // channel.
      string channelType = channel.m();
      SshClient.SftpPacket request = DecodePacketType(90);
      request.rA(channelType);
      request.rp(channel.r());
      request.rp(channel.LN());
      request.rp(channel.LL());
      if (((SshClient.ArrayHelper.WQ(channelType, "direct-tcpip") == true) || (SshClient.ArrayHelper.WQ(channelType, "forwarded-tcpip") == true))) {
        request.rA((string)args[0]);
        request.rp((int)args[1]);
        request.rA((string)args[2]);
        request.rp((int)args[3]);
      };
      // Waits for the reply to this request, which is either 91 (confirmation) or 92 (failure).
      SshClient.SftpPacket reply = await BuildMessageAsync(request, new byte[] { 91, 92 });
      int replyCode = ReadMessageType(reply);
      switch (replyCode) {
        case 91:
          // If ReadPacketAsync finds no channel, the reply is dropped without error.
          channel = await ReadPacketAsync(reply, false);
          if (channel == null)
            break;
          // Takes the same three values as in ProcessPacketAsync: the peer's channel number, its
          // initial window and its maximum packet size.
          channel.U(reply.pS(), reply.rj(4), reply.pS());
          LogInfo("Successfully opened \"" + channel.m() + "\" channel [" + channel.F() + "].");
          await ReadChannelAsync(channel);
          OnChannelOpened(channel);
          break;
        case 92:
          channel = await ReadPacketAsync(reply, false);
          if (channel != null) {
            // On failure the channel is removed from the map before throwing, so its id can be
            // handed out again.
            channels.Remove(channel.F());
            throw new SshClient.SshException(1020, "Could not open channel.");
          };
          break;
      };
    }

    /// <summary>
    /// Answers a channel-open request from the peer. The first free local id is chosen starting at
    /// nextChannelId and wrapping modulo GetReceiveWindow(). With nextChannelId 3, ids 3 and 4
    /// taken and a modulus of 5, the loop tries 3, 4 and then takes 0. Returning to the start id
    /// means every id is taken, and it throws.
    /// </summary>
    protected internal virtual async System.Threading.Tasks.Task ProcessPacketAsync(SshClient.SftpPacket packet) {
      int channelId = nextChannelId;
      while ((SshClient.BufferPool.w(channels, channelId.ToString()) != null)) {
        channelId = (channelId + 1) % GetReceiveWindow();
        if ((channelId == nextChannelId))
          throw new SshClient.SshException(1020, "No channels available.");
      };
      nextChannelId = channelId;
      string channelType = packet.pr();
      int senderChannel = packet.pS();
      long initialWindow = packet.pS();
      int maxPacket = packet.pS();
      // Everything after the fixed fields is passed as channel-type-specific data. InitializeKeys
      // decides through allowed[0] whether to accept, and allowed starts false.
      byte[] channelData = packet.H(packet.r(), packet.S() - packet.r());
      bool[] allowed = new bool[1];
      InitializeKeys(channelId.ToString(), channelType, channelData, allowed);
      if ((allowed[0] == false)) {
        // Refused opens get message 92 with reason code 2 (connect failed), a text and an empty
        // language tag.
        packet = DecodePacketType(92);
        packet.rp(senderChannel);
        packet.rp(2);
        packet.rA("Connection denied by software.");
        packet.rA("");
      }
      else {
        SshClient.Channel channel = CreateChannel(this, channelType, channelId.ToString());
        // nextChannelId equals channelId at this point, so the channel gets its own id along with
        // 1048576 and 16384.
        channel.d(nextChannelId, 1048576, 16384);
        channel.U(senderChannel, initialWindow, maxPacket);
        SshClient.BufferPool.j(channels, channelId.ToString(), channel);
        packet = DecodePacketType(91);
        packet.rp(channel.Ld());
        packet.rp(channel.r());
        packet.rp(channel.LN());
        packet.rp(channel.LL());
        // ReadChannelAsync runs before the confirmation (message 91) is sent.
        await ReadChannelAsync(channel);
      };
      await SendPacketAsync(packet);
    }
  }
}
