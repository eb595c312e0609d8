/*
 * Handles channel events for the SFTP session. Connect and disconnect notices are passed to Info
 * when it is set. Incoming channel data is split into length-prefixed frames. A channel close ends
 * the session unless a disconnect is already under way. Frame parsing keeps its position in
 * fields, so one frame may arrive across any number of calls.
 */
using System;


using System.Threading.Tasks;

namespace SshClient {
internal partial class TransferSession : IAuthSettings, ISftpSession {
  #region Async APIs

  public async Task FireConnectedAsync(int connectionId, string host) {
    if (Info != null) {
      Info.FireConnected(connectionId, host);
    }
  }
  
  protected internal override async Task SendChannelDataAsync(Channel target, SftpPacket input) {
    if (target == ProxyChannelState) {
      await ProxyChannelState.WriteChunkAsync(input);
      return;
    }
    SftpPacket frame;
    
    ByteQueue lockObject;
    bool lockTaken = false;
    
    // RequestIdCounter acts as the parse state: 0 while the 4-byte length header is read into
    // HeaderBuffer, 1 while the body is copied into ReceiveBuffer. For example, a 10-byte input
    // whose header gives 6 fills the header with 4 bytes, then copies 6 body bytes and completes
    // the frame.
    int remaining = input.pS();
    int copied = 0;
    while (remaining > 0) {
      
      if (RequestIdCounter == 0) {
        copied = Math.Min(remaining, 4-ReadOffset);
        input.b(HeaderBuffer, ReadOffset, copied);
        ReadOffset += copied;
        remaining -= copied;

        if (ReadOffset < 4) continue;

        BytesBuffered = ArrayHelper.WG(HeaderBuffer, 0);
        if (BytesBuffered < 0) {
          ReadOffset = 0;
          throw new System.IO.InvalidDataException("Invalid packet length: " + BytesBuffered);
        }
        // ReceiveBuffer only grows, so it is reused for smaller frames.
        if (BytesBuffered > ReceiveBuffer.Length) ReceiveBuffer = new byte[BytesBuffered];

        PacketLength = 0;
        RequestIdCounter = 1;
        continue;
      }

      copied = Math.Min(remaining, BytesBuffered - PacketLength);
      input.b(ReceiveBuffer, PacketLength, copied);
      PacketLength += copied;
      remaining -= copied;
      
      if (PacketLength == BytesBuffered) {
        frame = new SftpPacket(ReceiveBuffer, 0, BytesBuffered);
        frame.E();

        lockObject = ReceiveQueue;
        lockTaken = false;
        try {
          // Holding the ReceiveQueue monitor serialises this update with any other code that locks
          // the same queue.
          System.Threading.Monitor.Enter(lockObject, ref lockTaken);
          SftpPacketFactory.y(frame, ReceiveQueue);
        } finally {
          if (lockTaken) System.Threading.Monitor.Exit(lockObject);
        }
        lockObject = null;
        
        ReadOffset = 0;
        RequestIdCounter = 0;
        BufferPool.d(age);
        frame = null;
      }
    }
  }

  public async Task FireDisconnectedAsync(
    int connectionId, string host) {
    if (Info != null) {
      Info.FireDisconnected(connectionId, host);
    }
  }

  protected internal override async Task SendChannelCloseAsync(Channel endpoint) {
    await base.SendChannelCloseAsync(endpoint);
    // S(false, false) runs only when Disconnecting is false, so a close that arrives during a
    // disconnect starts no second teardown.
    if (!Disconnecting) await S(false, false);
  }

  #endregion
}
}
