/*
 * Runs remote commands over an SSH shell channel and moves files over separate "psfile" channels,
 * with busyState selecting how incoming channel data is read. Each public operation checks the
 * session is idle, connects if needed, sets busyState, does its work, then resets to idle and
 * closes only a connection it opened itself. An exception is held until that cleanup is done and
 * then rethrown. The wait loops poll J until transferEnded is set by the data handler, the close
 * handler, an end tag or ReenterAsync. Server-reported failures go into pendingError and are
 * thrown once the operation finishes.
 */
using System;
using System.IO;
using System.Runtime.ExceptionServices;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SshClient {
  internal sealed partial class SshSession : SshClientSession, ISshClient {
    /// <summary>
    /// Puts every per-session field back to its default before a receive loop starts: the encoding
    /// becomes ISO-8859-1 and busyState becomes 1, the value CheckIdle expects. Each stream still
    /// attached gets Bz called with IOException swallowed and is then dropped, so the next transfer
    /// starts with no stream.
    /// </summary>
    private void ResetState() {
      sessionId = null;
      remotePath = null;
      transferEnded = false;
      channel = null;
      pendingItems = new ByteQueue();
      pendingCount = 0;
      clearBeforeAdd = false;
      oemSerialNumber = "";
      encodingName = "ISO-8859-1";
      localPath = "";
      remoteEncoding = "";
      encryptionKey = "";
      startOffset = 0;
      transferInProgress = false;
      busyState = 1;
      creationTicks = 0;
      accessTicks = 0;
      modifiedTicks = 0;
      transferComplete = false;
      currentItem = null;

      if (inputStream != null) {
        try {
          inputStream.Bz();
        } catch (IOException) { } // best effort
        inputStream = null;
      }
      if (outputStream != null) {
        try {
          outputStream.Bz();
        } catch (IOException) { } // best effort
        outputStream = null;
      }
    }

    public override void AttachEvents(Object target) {
      // The target is kept as eventSink only when it implements IClientEvents. Other targets still
      // go to the base, and every event forwarder below then does nothing.
      if (target is IClientEvents) {
        eventSink = (IClientEvents) target;
      }
      base.AttachEvents(target);
    }

    // Internal methods.
    public string GetRetryInterval() { return encodingName; }
    public void SetEncodingName(string name) { encodingName = name; }

    /// <summary>
    /// Returns transferComplete, which ResetState clears. When it is true, uploads send the local
    /// file's times and downloads write the received times back onto the file.
    /// </summary>
    public bool GetAuthenticationMode() { return transferComplete; }

    public override async Task RunReceiveLoopAsync() {
      // Clearing state first keeps a new receive loop from seeing fields left by an earlier
      // session.
      ResetState();

      await this.BaseRunReceiveLoopAsync();
    }

    public override async Task ConnectToAsync(string host, int port) {
      // A non-empty OEM serial number is passed to rX inside an identification string before the
      // connection is made.
      if (oemSerialNumber != null && oemSerialNumber.Length > 0)
        this.rX("SSH-2.0-BribeNex! SSH sno=" + oemSerialNumber);

      // The base mode is an integer and is separate from this class's bool GetAuthenticationMode.
      // Values 4 and 1 are rejected with error 702, and any other value connects.
      switch (base.GetAuthenticationMode()) {
        case 4:
          throw new SshException(702, "'Keyboard-Interactive' authentication not supported at this time.");
        case 1:
          throw new SshException(702, "'Multifactor' authentication not supported at this time.");
        default:
          await this.BaseConnectToAsync(host, port);
          // A failure while setting up a channel is held so the connection can be closed first,
          // then the same exception is rethrown. On success, sessionId holds the shell channel
          // that commands are sent on.
          SshException error = null;
          try {
            remotePath = null;
            sessionId = await this.OpenChannelAsync("session");

            await this.OpenTerminalAsync(sessionId, "psterm", 80, 24, false, "\0");
            await this.OpenServiceAsync(sessionId, "shell", "");
          }
          catch (SshException ssh) {
            error = ssh;
          }
          if (error != null) {
            await this.CloseAsync();
            throw error;
          }
          break;
      }
    } // ConnectToAsync

    public override async Task ReenterAsync() {
      // With a shell channel open, sends one byte of value 3 on it, ignores any failure and sets
      // transferEnded so the wait loops stop. With no channel, it defers to the base process loop.
      if (sessionId != null && sessionId.Length > 0) {
        byte[] s = { 3 };
        try {
          await this.SendSignedAsync(sessionId, s);
        }
        catch (Exception) { } // ignored
        transferEnded = true;
      } else {
        await this.BaseProcessLoopAsync();
      }
    } // ReenterAsync

    public override async Task CloseAsync() {
      await this.BaseCloseAsync();

      // Both channel ids are cleared after the base close, so later null checks treat those
      // channels as gone.
      remotePath = null;
      sessionId = null;
    } // CloseAsync

    public void ClearPendingData() {
      pendingItems.Clear();
      pendingCount = 0;
    }

    public async Task ExecuteCommandAsync(string command) {
      // Throws error 143 when another operation has left busyState away from 1.
      CheckIdle();

      await RunCommandAsync(command);
    }

    private async Task RunCommandAsync(string command) {
      // connected records whether this call opened the connection. Only in that case is it closed
      // afterwards, so a connection the caller opened stays open.
      bool connected = false;
      if (!this.IsConnected()) {
        await this.ConnectToAsync(this.GetServerVersionString(), this.GetCipherCount());
        connected = true;
      }

      // The exception is held so busyState returns to 1 and the connection is closed before it is
      // rethrown. ExceptionDispatchInfo keeps the original stack trace.
      Exception ex = null;
      try {
        SetBusyState(4);
        await ExecuteAsync(command);
      }
      catch (Exception e) {
        ex = e;
      }

      channel = null;

      SetBusyState(1);
      if (connected)
        await this.CloseAsync();

      if (ex != null) {
        ExceptionDispatchInfo.Capture(ex).Throw();
      }

      // A server exception parsed during the command is thrown only after cleanup, and only when
      // the command itself did not throw.
      if (pendingError != null) {
        throw pendingError;
      }
    }

    public void SetInputStream(IDataStream stream) {
      // Stores the stream that SendFileAsync reads file data from, in the outputStream field.
      outputStream = stream;
    }

    public async Task UploadFileAsync() {
      CheckIdle();

      bool connected = false;
      if (!this.IsConnected()) {
        await this.ConnectToAsync(this.GetServerVersionString(), this.GetCipherCount());
        connected = true;
      }

      Exception ex = null;
      try {
        // RA runs before busyState becomes 2. SetBusyState then clears any pendingError left by an
        // earlier operation.
        this.RA();
        SetBusyState(2);
        await SendFileAsync();

        if (pendingError != null) {
          throw pendingError;
        }
      }
      catch (Exception e) {
        ex = e;
      }

      ((IConnectionFlush)this).c();
      SetBusyState(1);
      if (connected)
        await this.CloseAsync();

      if (ex != null) {
        ExceptionDispatchInfo.Capture(ex).Throw();
      }
    } // UploadFileAsync

    /// <summary>
    /// Opens the local file at startOffset, optionally wraps it for encryption, asks the server to
    /// accept it, then sends it in chunks on the psfile channel. Cleanup runs after both success
    /// and failure: Bz is called on the stream and it is detached, and the channel id goes out
    /// through SendStringAsync before being cleared.
    /// </summary>
    private async Task SendFileAsync() {
      IDataStream stream = null;
      Exception ex = null;

      remotePath = null;

      try {
        try {
          transferEnded = false;

          FileReaderStream reader = new FileReaderStream(localPath);
          reader.lB(startOffset);
          stream = reader;

          // Key and IV come from KeyDeriver fed the password, filling 32 and 16 bytes. Any failure
          // during this setup is reported only as error 2801.
          if (encryptionKey != null && encryptionKey.Length > 0) {
            try {
              byte[] key = new byte[32];
              byte[] iv = new byte[16];

              KeyDeriver deriver = new KeyDeriver();
              deriver.x(encryptionKey);
              deriver.r(0, key, iv, false);

              var transform = CipherFactory.N("AES", key, iv, CipherMode.ECB, PaddingMode.PKCS7, 128, true);
              stream = new EncryptingStream(stream, transform);
              key = null;
              iv = null;
              deriver = null;
              transform = null;
            }
            catch (Exception) {
              throw new SshException(2801, "Error setting up encryption streams.");
            }
          }

          SetInputStream(stream);

          await StartUploadAsync();

          // Chunks are sent only if the server's status reply did not set pendingError. For
          // example, an unencrypted 10000-byte file read in full goes out as 4096, 4096 and 1808
          // bytes, and a read returning 0 ends the loop.
          if (pendingError == null) {
            byte[] buf = new byte[4096];
            int r = 0;

            while ((r = await outputStream.W(buf, 0, buf.Length)) > 0) {
              await this.SendSignedAsync(remotePath, ArrayHelper.L(buf, 0, r));
            }
            buf = null;
          }
        }
        catch (IOException e) {
          // IOExceptions are wrapped in SshException, and the outer catch holds every exception
          // until cleanup has finished.
          throw new SshException(e);
        }
      }
      catch (Exception e) {
        ex = e;
      }

      if (stream != null) {
        try {
          stream.Bz();
        } catch (IOException) { } // best effort
        SetInputStream(null);
      }

      // remotePath is non-null only once a start method has opened the file channel.
      if (remotePath != null) {
        try {
          await this.SendStringAsync(remotePath);
        } catch (Exception) { } // best effort
        remotePath = null;
      }

      if (ex != null) {
        ExceptionDispatchInfo.Capture(ex).Throw();
      }
    } // SendFileAsync

    /// <summary>
    /// Opens a psfile channel with the ps-put-file service and sends a header built by rr, E and
    /// rb. It carries 0, remoteEncoding with "UTF-8", startOffset and three time values. It then
    /// polls until SendChannelDataAsync reads the status reply and clears transferInProgress, or
    /// transferEnded is set; a dropped connection raises 1502.
    /// </summary>
    private async Task StartUploadAsync() {
      SftpPacket li = null;
      FileInfoHelper fi = null;

      try {
        remotePath = await this.OpenChannelAsync("psfile");
        await this.OpenServiceAsync(remotePath, "ps-put-file", "");

        li = new SftpPacket();
        li.rr(0);
        li.E(remoteEncoding, "UTF-8");
        li.rb(startOffset);
        // Times are zeroed first, so the header still carries three values when times are not sent
        // or q returns false.
        creationTicks = 0;
        accessTicks = 0;
        modifiedTicks = 0;

        fi = new FileInfoHelper(localPath);
        if (GetAuthenticationMode() && fi.q()) {
          try {
            // A failure reading the modified time leaves it at 0, while the creation and access
            // times are still read.
            modifiedTicks = fi.o();
          }
          catch (Exception) { } // do nothing
          creationTicks = new FileTimeConverter(File.GetCreationTimeUtc(localPath)).k();
          accessTicks = new FileTimeConverter(File.GetLastAccessTimeUtc(localPath)).k();
        }

        li.rb(creationTicks);
        li.rb(accessTicks);
        li.rb(modifiedTicks);

        transferInProgress = true;

        await this.SendSignedAsync(remotePath, li.F());
        while (transferInProgress && !transferEnded) {
          await ((IConnectionFlush)this).J();

          if (!this.IsConnected()) {
            throw new SshException(1502, "Server disconnected while waiting for file to upload.");
          }
        }
      }
      finally {
        li = null;
        fi = null;
      }
    } // StartUploadAsync

    public void SetOutputStream(IDataStream stream) {
      // Stores the stream that downloaded data is written to, in the inputStream field.
      inputStream = stream;
    }

    public async Task DownloadFileAsync() {
      CheckIdle();

      bool connected = false;
      if (!this.IsConnected()) {
        await this.ConnectToAsync(this.GetServerVersionString(), this.GetCipherCount());
        connected = true;
      }

      Exception ex = null;
      try {
        SetBusyState(3);
        await ReceiveFileAsync();

        if (pendingError != null) {
          throw pendingError;
        }
      }
      catch (Exception e) {
        ex = e;
      }

      SetBusyState(1);
      if (connected)
        await this.CloseAsync();

      if (ex != null) {
        ExceptionDispatchInfo.Capture(ex).Throw();
      }
    } // DownloadFileAsync

    /// <summary>
    /// Opens the local file for writing, passing true when startOffset is above zero, and
    /// optionally wraps it for decryption. It then requests the file and waits for transferEnded,
    /// set by the data or close handlers. After V is awaited on the stream, cleanup applies the
    /// received times, each in its own try so one failure does not stop the rest.
    /// </summary>
    private async Task ReceiveFileAsync() {
      IDataStream fi = null;
      Exception ex = null;

      remotePath = null;

      try {
        try {
          transferEnded = false;

          fi = new FileWriterStream(localPath, startOffset > 0);

          if (encryptionKey != null && encryptionKey.Length > 0) {
            try {
              byte[] key = new byte[32];
              byte[] iv = new byte[16];

              KeyDeriver deriver = new KeyDeriver();
              deriver.x(encryptionKey);
              deriver.r(0, key, iv, false);

              var ks = CipherFactory.N("AES", key, iv, CipherMode.ECB, PaddingMode.PKCS7, 128, false);
              fi = new DecryptingStream(fi, ks);
              key = null;
              iv = null;
              deriver = null;
              ks = null;
            }
            catch (Exception) {
              throw new SshException(2801, "Error setting up decryption streams.");
            }
          }

          SetOutputStream(fi);

          await StartDownloadAsync();

          while (!transferEnded) {
            await ((IConnectionFlush)this).J();

            if (!this.IsConnected()) {
              throw new SshException(1502, "Server disconnected while waiting for file to download.");
            }
          }

          await inputStream.V();
        }
        catch (IOException e) {
          throw new SshException(e);
        }
      }
      catch (Exception e) {
        ex = e;
      }

      if (fi != null) {
        try {
          fi.Bz();
        } catch (IOException) { } // best effort

        // The times were filled from the server's status header by SendChannelDataAsync, and they
        // stay 0 when that header carried none.
        if (GetAuthenticationMode()) {
          try {
            new FileInfoHelper(localPath).x(modifiedTicks);
          } catch (Exception) { } // best effort
          try {
            File.SetCreationTimeUtc(localPath, new FileTimeConverter(creationTicks).d());
          } catch { } // best effort
          try {
            File.SetLastAccessTimeUtc(localPath, new FileTimeConverter(accessTicks).d());
          } catch { } // best effort
        }

        SetOutputStream(null);
      }

      if (remotePath != null) {
        try {
          await this.SendStringAsync(remotePath);
        } catch (Exception) { } // best effort
        remotePath = null;
      }

      if (ex != null) {
        ExceptionDispatchInfo.Capture(ex).Throw();
      }
    } // ReceiveFileAsync

    /// <summary>
    /// Sends the ps-get-file header with 0, remoteEncoding and startOffset but no times, and
    /// returns at once. Setting transferInProgress tells SendChannelDataAsync that the next packet
    /// is the status header, not file data.
    /// </summary>
    private async Task StartDownloadAsync() {
      SftpPacket li = null;

      try {
        remotePath = await this.OpenChannelAsync("psfile");
        await this.OpenServiceAsync(remotePath, "ps-get-file", "");

        li = new SftpPacket();
        li.rr(0);
        li.E(remoteEncoding, "UTF-8");
        li.rb(startOffset);

        transferInProgress = true;

        await this.SendSignedAsync(remotePath, li.F());
      }
      finally {
        li = null;
      }
    } // StartDownloadAsync

    // Gets or sets the named setting; unknown names are passed on.
    protected internal override async Task<string> HandleRequestAsync(AuthRequest prop) {
      // Reading a known name returns its value and setting one returns an empty string.
      // StreamingMode maps to clearBeforeAdd, so when it is true each parsed object replaces the
      // items pending before it.
      if (prop.W("StreamingMode")) {

        if (prop.U()) return clearBeforeAdd.ToString();
        clearBeforeAdd = prop.m();
        return "";

      } else if (prop.W("Encoding")) {

        if (prop.U()) return GetRetryInterval();
        SetEncodingName(prop.W());
        return "";

      } else if (prop.W("OEMSerialNumber")) {

        if (prop.U()) return oemSerialNumber;
        oemSerialNumber = prop.W();
        return "";

      }

      String ret = await BaseHandleRequestAsync(prop); // Call next in inheritance chain.

      return ret;
    }

    private void SetBusyState(int val) {
      // Any non-idle value clears pendingError, so a new operation never rethrows a server error
      // from the previous one. Returning to 1 keeps the error for the caller's check that follows.
      busyState = val;

      if (val != 1) {
        pendingError = null;
      }
    }

    private void CheckIdle() {
      if (busyState != 1) {
        throw new SshException(143, "Component is busy.");
      }
    }

    // Invoke the command.
    private async Task ExecuteAsync(string command) {
      // The command is sent on the shell channel in encodingName with a trailing NUL. The wait
      // ends when output ends in NUL, a psobjlist closes, the channel closes or ReenterAsync runs.
      // A null or empty command sends nothing and returns at once.
      ClearPendingData();
      transferEnded = false;

      channel = new SessionChannel2(this, this);
      channel.xq(false);

      if (command != null && command.Length > 0) {
        byte[] com = ArrayHelper.We(command + "\0", encodingName);
        await this.SendSignedAsync(sessionId, com);

        while (!transferEnded) {
          await ((IConnectionFlush)this).J();

          if (!this.IsConnected()) {
            throw new SshException(1502, "Server disconnected while waiting for command to finish");
          }
        }
      }
    }

    private void ParseObject(ByteQueue attributes) {
      // Only the first baseType attribute is passed to U, and any attributes after it are skipped.
      // An element without one leaves a new, unset ComplexValue.
      currentItem = new ComplexValue();
      for (int i = 0; i < attributes.Count; ++i) {
        ParameterItem attr = (ParameterItem)attributes[i];
        if (attr.o().Equals("baseType")) {
          currentItem.U(attr.F());
          return;
        }
      }

      return;
    }

    private void ParseNetObject(ByteQueue attributes) {
      // Every type and value attribute is passed to U and g in the order they appear.
      currentItem = new ComplexValue();
      for (int i = 0; i < attributes.Count; ++i) {
        ParameterItem attr = (ParameterItem)attributes[i];
        if (attr.o().Equals("type")) {
          currentItem.U(attr.F());
        } else if (attr.o().Equals("value")) {
          currentItem.g(attr.F());
        }
      }
    }

    private void ParseProperty(ByteQueue attributes) {
      // Needs currentItem from an earlier psobj or netobj start tag, because the finished property
      // is added to it.
      PropertyBuilder element = new PropertyBuilder();
      for (int i = 0; i < attributes.Count; ++i) {
        ParameterItem attr = (ParameterItem)attributes[i];
        if (attr.o().Equals("name")) {
          element.b(attr.F());
        } else if (attr.o().Equals("type")) {
          element.L(attr.F());
        } else if (attr.o().Equals("isnull")) {
          bool isnull = ArrayHelper.WQ("true", attr.F());
          element.T(isnull);
        } else if (attr.o().Equals("value")) {
          element.a(attr.F());
        }
      }
      currentItem.c(element);
    }

    private void ParseException(ByteQueue attributes) {
      // Builds "type: message"; for example, type "IOError" and message "denied" give "IOError:
      // denied". It is reported at once as status 1503 and kept as pendingError, which
      // RunCommandAsync throws after the command ends.
      String errtype = "";
      String errmessage = "";
      for (int i = 0; i < attributes.Count; ++i) {
        ParameterItem attr = (ParameterItem)attributes[i];
        if (attr.o().Equals("type")) {
          errtype = attr.F();
        } else if (attr.o().Equals("message")) {
          errmessage = attr.F();
        }
      }

      String err = errtype + ": " + errmessage;
      NotifyStatus(1503, err);
      pendingError = new SshException(1503, err);
    }

    private void AddItem(ComplexValue current) {
      // With clearBeforeAdd set, the queue holds only the latest object. The event fires after the
      // add, with the object's b and V values.
      if (clearBeforeAdd) {
        this.ClearPendingData();
      }
      pendingItems.Add(current);
      this.NotifyEvent(current.b(), current.V());
    }

    protected internal override void OnKeyboardInteractive(String command, String sno, String serverAuthChallenge, String[] serverAuthResponse, bool serverAuthSignature) {
      // The first response slot is set to an empty string for every challenge.
      serverAuthResponse[0] = "";
    }

    protected internal override void EmitDebugMessage(String data) {
      if (eventSink != null) {
        eventSink.K(data);
      }
    }

    public override void OnSessionEnded(int progress, String bytesTransferred, String speed) {
      if (eventSink != null) {
        eventSink.V(progress, bytesTransferred, speed);
      }
    }

    protected internal override void OnServerAuthentication(Byte[] datachunk, String method, String destsno, String originalsnos, String timestamp, string signature, Boolean[] accept) {
      if (eventSink != null) {
        eventSink.h(datachunk, method, destsno, originalsnos, timestamp, signature, accept);
      }
    }

    public override async Task SendErrorAsync(int code, String message) {
      if (eventSink != null) {
        eventSink.o(code, message);
      }
    }

    public override void NotifyReply(String description, int channelType, string keyData, string comment) {
      if (eventSink != null) {
        eventSink.Q(description, channelType, keyData);
      }
    }

    public override async Task ForwardAsync(int state, String message) {
      if (eventSink != null) {
        eventSink.C(state, message);
      }
      await BaseForwardAsync(state, message);
    }

    public override void NotifyStatus(int errorCode, String description) {
      if (eventSink != null) {
        eventSink.T(errorCode, description);
      }
    }

    protected internal override async Task SendChannelDataAsync(Channel source, SftpPacket packet) {
      // busyState picks how a packet is read: 3 is a download, 2 is an upload and any other value
      // is command output. Packets that arrive after transferEnded are dropped.
      if (transferEnded) return;

      try {
        if (busyState == 3) {
          // The first download packet is a status header. Status 99 records the server's text as
          // the failure and ends the wait, and when b is above zero three time values follow.
          // Every later packet is file data written to inputStream.
          if (transferInProgress) {
            packet.pS();
            var status = packet.E();
            if (status == 99) {
              pendingError = new SshException(1504, "Could not download file: " + packet.pr());
              transferEnded = true;
            }

            if (packet.b() > 0) {
              creationTicks = packet.pp();
              accessTicks = packet.pp();
              modifiedTicks = packet.pp();
            }
            transferInProgress = false;
          }
          else {
            byte[] fp = packet.pH();
            await inputStream.c(fp, 0, fp.Length);
            fp = null;
          }
        }
        else if (busyState == 2) {
          if (transferInProgress) {
            packet.pS();
            var status = packet.E();
            if (status == 99) {
              pendingError = new SshException(1504, "Could not upload file: " + packet.pr());
              transferEnded = true;
            }

            transferInProgress = false;
          }
        }
        else {
          // Command output is decoded with encodingName and passed to channel.xR, which can raise
          // the HandleResponse callbacks. A chunk ending in NUL marks the end of the output.
          byte[] fs = packet.pH();
          if (fs != null && fs.Length > 0) {
            string os = ArrayHelper.Wp(fs, encodingName);
            if (os != null && channel != null) {
              await channel.xR(os);
              if (os.EndsWith("\0", StringComparison.Ordinal)) {
                transferEnded = true;
              }
            }
          }
          fs = null;
        }
      }
      catch (IOException e) {
        // IO failures are stored rather than thrown, so the waiting operation raises them once it
        // finishes.
        pendingError = new SshException(e);
      }
    }

    protected internal override async Task SendChannelCloseAsync(Channel source) {
      // A closing channel releases both the status wait and the end-of-transfer wait.
      transferInProgress = false;
      transferEnded = true;
    }

    // Event Methods
    public void NotifyEvent(String type, String message) {
      if (eventSink != null) {
        eventSink.n(type, message);
      }
    }

    // Fired when XML appears in the data.
    public void HandleResponse(String dataElement, String name, String value, bool hasSubtags) {
      // Attributes of the current element come from channel.Lk, and element names not listed here
      // are ignored.
      ByteQueue attrs = channel.Lk();
      if (name.Equals("psobj")) {
        ParseObject(attrs);
      } else if (name.Equals("netobj")) {
        ParseNetObject(attrs);
      } else if (name.Equals("prop")) {
        ParseProperty(attrs);
      } else if (name.Equals("exception")) {
        this.ParseException(attrs);
      }
    }

    // Used to notify applications of an XmlEnd event.
    public void HandleResponseEnd(String dataElement, String name, String value, bool success) {
      // Closing psobj or netobj commits currentItem, and closing psobjlist ends the command wait.
      if (name.Equals("psobj") || name.Equals("netobj")) {
        AddItem(currentItem);
      } else if (name.Equals("psobjlist")) {
        transferEnded = true;
      }
    }

    public void OnConnected(String message) {
      // do nothing
    }

    public void OnDisconnected(String message) {
      // do nothing
    }

    public void OnAuthenticated(String nothing) {
      // do nothing
    }

    public void OnRequestOptions(String header, String[] parsedHeaderValues) {
      // do nothing
    }

    public void OnClosed(String message) {
      // do nothing
    }

    public void OnSubsystemStarted(String message) {
      // do nothing
    }

    public void OnShellReady(String message) {
      // do nothing
    }

    public void OnWindowSizeChanged(String sessionContext, String publicKey) {
      // Do nothing
    }

    public void OnTrace(String signature, string message) {
      // Do nothing
    }

    /// <summary>
    /// These wrappers let the async overrides above call the base implementations.
    /// </summary>
    private Task BaseRunReceiveLoopAsync() => base.RunReceiveLoopAsync();
    private Task BaseConnectToAsync(string host, int port) => base.ConnectToAsync(host, port);
    private Task BaseProcessLoopAsync() => base.ProcessLoopAsync();
    private Task BaseCloseAsync() => base.CloseAsync();
    private Task<string> BaseHandleRequestAsync(AuthRequest prop) => base.HandleRequestAsync(prop);
    private Task BaseForwardAsync(int state, String message) => base.ForwardAsync(state, message);
  }
}
