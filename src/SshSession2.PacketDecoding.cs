/*
 * Turns the raw bytes from the connection layer into SSH packets with a resumable state machine.
 * State 0 resets counters, 4 reads a plaintext length for encrypt-then-MAC, 1 reads and decrypts
 * the first header bytes, 2 reads the rest of the body, and the default state collects and checks
 * the MAC. Because receivedCount, packetLength, macIndex, receiveBuffer and processState are
 * fields, a packet split over many calls resumes where the last call stopped. A finished packet is
 * inflated when an inflater is set, passed to HandlePacketAsync, and queued if unhandled. The
 * smaller methods are notification, shutdown and keep-alive hooks on the same session.
 */
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime;
using SshClient;
namespace SshClient
{
  internal abstract partial class SshSession2 : HttpProxyConnection
  {
    // Our internal packet processor: the connection layer hands every chunk of received bytes
    // to it.
    public override async System.Threading.Tasks.Task SendDataAsync(byte[] data, bool raiseEvents)
    {
      int remaining, offset, count, headerLength, position, inflated;
      byte[] temp, headerBuffer, grown, payload;
      SftpPacket packet;
      SshException error;
      try {
        if (debugEnabled) {
          LogDebug("Received " + data.Length + " bytes:\r\n" + ToHexDump(data));
          LogDebug("Parameters:\r\n  SingleLineMode:  " + IsSingleLineMode() +
                  "\r\n  ProcessState:    " + processState +
                  "\r\n  InRead:          " + receivedCount +
                  "\r\n  InDecrypted:     " + processedCount +
                  "\r\n  InPacketLength:  " + packetLength +
                  "\r\n  BlockSize:       " + blockSize +
                  "\r\n  InMacLength:     " + macLength +
                  "\r\n  InMacIndex:      " + macIndex + "\r\n");
        }
        // In single-line mode, and on the first call after inputReady was cleared, the method only
        // sets the flag and consumes none of data.
        if (IsSingleLineMode()) {
          inputReady = true;
          return;
        }
        if (!inputReady) {
          inputReady = true;
          return;
        }
        remaining = data.Length;
        offset = 0;
        headerBuffer = null;
        payload = null;
        packet = null;
        // Process all data in the buffer
        while (remaining > 0) {
          count = 0;
          switch (processState) {
            case 0 :
              // Reset state
              macIndex = processedCount = receivedCount = packetLength = 0;
              // With encrypt-then-MAC the MAC covers ciphertext, so the HMAC is reset and fed the
              // 4-byte sequence number before any packet byte.
              if (encryptThenMac) {
                // If encrypt-then-mac, we don't decrypt the packet length yet
                if (inHmac != null) {
                  // Feed the sequence number into the MAC
                  inHmac.Initialize();
                  temp = ArrayHelper.ToUInt32Bytes(inSequence);
                  inHmac.TransformBlock(temp, 0, temp.Length, temp, 0);
                  temp = null;
                }
                processState = 4;
                goto case 4;
              }
              processState = 1;
              goto case 1;
            case 4 :
              // Go get our plaintext 4-byte packet length
              count = Math.Min(4 - receivedCount, remaining);
              // The length bytes reach receiveBuffer only while being fed to a MAC. UMAC needs an
              // explicit copy, and the HMAC path writes them through TransformBlock's output
              // buffer.
              if (inUmac != null) {
                inUmac.Update(data, offset, count);
                Array.Copy(data, offset, receiveBuffer, receivedCount, count);
              } else if (inHmac != null) {
                inHmac.TransformBlock(data, offset, count, receiveBuffer, receivedCount);
              }
              receivedCount += count;        // Decrypted data read
              processedCount += count;       // Total data read
              remaining -= count;
              offset += count;
              // The length is read only once all 4 bytes are in. The field excludes its own 4
              // bytes, so a value of 28 makes packetLength 32 and a 32-byte buffer.
              if (receivedCount < 4) break;
              // Get total packet size from length field
              packetLength = ArrayHelper.ReadInt32(receiveBuffer, 0) + 4;
              if (debugEnabled) LogDebug("ETM Header Read(" + receivedCount + ") bytes, Packet Length: " + packetLength);
              // We're now entering the packet
              headerBuffer = new byte[packetLength];
              Array.Copy(receiveBuffer, 0, headerBuffer, 0, 4);
              // receiveBuffer becomes a buffer sized exactly to the packet, with the length bytes
              // already at its start.
              receiveBuffer = headerBuffer;
              processState = 2;
              goto case 2;
            case 1 :
              // Go get our encrypted packet header
              headerLength = HasAeadDecryptor() ? 4 : blockSize;
              // Non-AEAD ciphers need a full blockSize block decrypted before the length is
              // readable, while AEAD needs only the 4-byte length. receivedCount is not advanced
              // here, so AppendIncoming is what moves it toward headerLength.
              count = Math.Min(remaining, headerLength - receivedCount);
              AppendIncoming(data, offset, count);
              offset += count;
              remaining -= count;
              if (receivedCount < headerLength) {
                break;
              }
              // Get total packet size from length field
              if (HasAeadDecryptor()) packetLength = ((PacketCipher)decryptor).GetPacketLength(); else packetLength = ArrayHelper.ReadInt32(receiveBuffer, 0) + 4;
              // For AEAD the decryptor's pending buffer size is used, which already counts the 4
              // length bytes and the tag.
              if (debugEnabled) LogDebug("Header Read(" + receivedCount + ") bytes, Decrypted(" + processedCount + ") bytes:\r\n" + FormatHexDump(receiveBuffer, 0, receivedCount) + "\r\nPacket Length: " + packetLength);
              // The buffer only grows. The receivedCount bytes gathered so far are copied across.
              if (packetLength > receiveBuffer.Length)
              {
                // If necessary resize incoming buffer
                grown = new byte[packetLength];
                Array.Copy(receiveBuffer, 0, grown, 0, receivedCount);
                receiveBuffer = grown;
                grown = null;
              }
              // Packet in progress
              processState = 2;
              goto case 2;
            case 2 :
              // Go get our encrypted body
              count = Math.Min(remaining, packetLength - receivedCount);
              // With encrypt-then-MAC the body is MACed as the received ciphertext, before
              // AppendIncoming processes it.
              if (encryptThenMac) {
                if (inUmac != null) {
                  // Feed the encrypted data into the UMAC
                  inUmac.Update(data, offset, count);
                } else if (inHmac != null) {
                  // Feed the encrypted data into the HMAC
                  inHmac.TransformBlock(data, offset, count, data, offset);
                }
              }
              AppendIncoming(data, offset, count);
              offset += count;
              remaining -= count;
              if (debugEnabled) LogDebug("Body Read(" + receivedCount + ") bytes, Decrypted(" + processedCount +
                      ") bytes:\r\n" + FormatHexDump(receiveBuffer, 0, receivedCount));
              if (receivedCount < packetLength) {
                break;
              }
              processState = 3;
              goto default;
            default :
              // Attempt to verify the MAC
              if (macLength > 0) {
                count = Math.Min(remaining, macLength - macIndex);
                Array.Copy(data, offset, receivedMac, macIndex, count);
                macIndex += count;
                offset += count;
                remaining -= count;
              }
              if (macIndex < macLength) {
                break;
              }
              if (inUmac != null) {
                // Without encrypt-then-MAC the UMAC covers the decrypted packet. Its nonce is the
                // sequence number as 8 bytes.
                if (encryptThenMac == false) inUmac.Update(receiveBuffer, 0, packetLength);
                inUmac.SetNonce(ArrayHelper.ToUInt64Bytes(inSequence));
                temp = inUmac.GetTag();
                if (!ByteWriter.AreEqual(temp, receivedMac)) {
                  error = new SshException(1015, "SSH packet verification failed: UMAC mismatch (sequence number " + inSequence + ").");
                  throw error;
                }
                temp = null;
              } else if (inHmac != null) {
                // Without encrypt-then-MAC the HMAC is computed here over the sequence number,
                // then the decrypted packet.
                if (encryptThenMac == false) {
                  inHmac.Initialize();
                  temp = ArrayHelper.ToUInt32Bytes(inSequence);
                  inHmac.TransformBlock(temp, 0, temp.Length, temp, 0);
                  inHmac.TransformBlock(receiveBuffer, 0, packetLength, receiveBuffer, 0);
                  temp = null;
                }
                inHmac.TransformFinalBlock(Defaults.Empty, 0, 0);
                byte[] hash = CipherFactory.GetHash((HashAlgorithm)inHmac);
                // Only the first macLength bytes of the hash are compared, so a MAC shorter than
                // the hash passes when its prefix matches.
                for (int index = 0; index < macLength; index++) {
                  if (hash[index] != receivedMac[index]) {
                    error = new SshException(1015, "SSH packet verification failed: HMAC mismatch (sequence number " + inSequence + ").");
                    throw error;
                  }
                }
                hash = null;
              }
              // The sequence number advances for every packet that reaches this point, MAC-checked
              // or not, and only after any check passed.
              inSequence++;
              // The payload skips the 4-byte length and the 1-byte padding length, and drops the
              // padding plus, for AEAD, a 16-byte tag. Example: packetLength 32 with padding 6
              // gives 32 - 5 - 6 = 21 bytes. An AEAD length field of 32 gives packetLength 52 and
              // 52 - 5 - 6 - 16 = 25.
              payload = ArrayHelper.Slice(receiveBuffer, 5, packetLength - 5 - (int)(receiveBuffer[4] & 255) - (HasAeadDecryptor() ? 16 : 0));
              position = 0;
              if (inflater != null) {
                // Decompress the remaining payload
                if (!zlibHeaderRead) {
                  // Remove zlib header
                  string message = null;
                  // The two-byte zlib header is checked once per stream. CM must be 8 (deflate),
                  // CINFO at most 7, no preset dictionary, and CMF*256 + FLG divisible by 31; for
                  // example 0x78 0x9C gives 30876 = 31 * 996.
                  int cmf = payload[position++] & 255;
                  int flags = payload[position++] & 255;
                  if ((cmf & 0xf) != 8) message = "Unsupported compression algorithm, or stream is not in zlib format.";
                  else if (cmf > 127) message = "Unsupported LZ77 window size.";
                  else if ((flags & 0x20) == 32) message = "Dictionaries are not supported.";
                  else if (((cmf << 8) + flags) % 31 != 0) message = "FCHECK value is incorrect.";
                  if (null != message) throw new SshException(1016, message);
                  zlibHeaderRead = true;
                  message = null;
                }
                inflater.SetInput(payload, position, payload.Length - position);
                inflated = 0;
                do {
                  // inflateBuffer is kept across packets and grows by 64 KiB whenever it is full.
                  // Inflating repeats while the inflater reports pending output.
                  if (inflateBuffer.Length == inflated) {
                    grown = new byte[inflated + 65536];
                    Array.Copy(inflateBuffer, 0, grown, 0, inflated);
                    inflateBuffer = grown;
                    grown = null;
                  }
                  inflated += inflater.Inflate(inflateBuffer, inflated, inflateBuffer.Length - inflated);
                } while (inflater.GetPending() > 0);
                payload = ArrayHelper.Slice(inflateBuffer, 0, inflated);
              }
              // The state returns to 0 before the handlers run, so any further bytes in data start
              // a new packet.
              processState = 0;
              packet = new SftpPacket(payload);
              // Handlers read on from the byte after the message type.
              packet.L(1);
              LogPacket(packet, false);
              {
                bool handled = await HandlePacketAsync(packet);
                if (handled == false) {
                  packetQueue.Add(packet);
                }
              }
              BufferPool.d(this.packetQueue);
              // See if we received a zlib@openssh.com confirmation message
              if (packetQueue.Count > 0 && euf.Equals("zlib@openssh.com") && ReadMessageType(packet) == 52) {
                if (remaining > 0) incomingData.H(data, offset, remaining);

                // Input stops until StartAsync2 sets up the inflater and replays these bytes.
                await SetEnabledAsync(false);
                return;
              } else if (esh == 4) {
                // Store the current byte count
                rekeyByteCounter += packetLength;
                // Check for a key renegotiation
                if (rekeyByteCounter >= rekeyByteLimit && rekeyByteLimit > 0 && !isReady && !rekeyRequested) {
                  // isReady is set before the await, so later packets cannot meet this condition
                  // again. A limit of 0 disables the check.
                  isReady = true;
                  esh = 4;
                  LogInfo("Key renegotiation threshold exceeded. Beginning key renegotiation.");
                  await DisconnectAsync2();
                }
              }
              break;
          }
          // Locals are cleared on each pass. Bytes still left in data go round the loop as the
          // start of the next packet.
          headerBuffer = null;
          payload = null;
          packet = null;
        }
      } catch (Exception ex) {
        // Any exception ends processing of this chunk and is reported through OnError, wrapped if
        // it is not an SshException. Nothing is rethrown to the connection layer.
        OnError((ex is SshException ? (SshException)ex : new SshException(ex)));
      }
    }
    public override async System.Threading.Tasks.Task ForwardAsync(int code, string text)
    {
      await NotifyLogAsync(code, text);
      // Both counters are cleared only after the log notification completes.
      keepAliveMissed = 0; esh = 0;
    }
    public override async System.Threading.Tasks.Task SendErrorAsync(int code, string text)
    {
      await NotifyLogMessageAsync(code, text);
      // Unlike ForwardAsync, this leaves esh unchanged.
      keepAliveMissed = 0;
    }
    public override async System.Threading.Tasks.Task ShutdownAsync2()
    {
      await ReceivePacketsAsync(1);
    }
    /// <summary>
    /// Virtual with empty bodies, so channel close and channel requests do nothing unless a
    /// subclass overrides them.
    /// </summary>
    protected internal virtual async System.Threading.Tasks.Task OnChannelClosedAsync(Channel channel)
    {
    }
    protected internal virtual async System.Threading.Tasks.Task OnChannelRequestAsync(Channel channel, SftpPacket packet)
    {
    }
    private async System.Threading.Tasks.Task GetCredentialsAsync()
    {
      try {
        // Errors other than code 1130 go to OnError and are not rethrown.
        await SendKeepAliveAsync(true);
      } catch (SshException ex) {
        // The flush turns would-block (135) into 1130; the next ReadyToSend flushes again.
        if (ex.GetCode() != 1130) {
          OnError(ex);
        }
      }
    }
  }
}
