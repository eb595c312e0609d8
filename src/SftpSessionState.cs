using System;
using System.IO;
using System.Security;
using System.Threading.Tasks;

#pragma warning disable CS1591

namespace SshClient
{
    internal sealed class SftpSessionState
    {
        public int SentCount = 0;
        public int Retries = 0;
        public string HostName = "";
        public string UserName = "";
        public byte[] SessionId = (byte[])null;
        public int ExchangeCount = 0;
        public long BytesSent = 0L;
        public long BytesReceived = 0L;
        public long SequenceNumber = 0L;
        public long ChannelWindow = 0L;
        public int MaxPacketSize = 0;
        public int Timeout = 0;
        public byte[] InitialVector = (byte[])null;
        public bool CloseOnDispose = true;
        public bool Disposed = false;
        public bool Connected = false;
        public bool IsReady = true;
        public bool Verbose = false;
        public bool EncryptionEnabled = false;
        public bool CompressionEnabled = false;
        public bool KeepAlive = false;
        public bool Strict = false;
        public int MaxAttempts = 3;
        public int ChannelId = 0;
        public int BlockSize = 8;
        public int Priority = 0;
        public int Offset = 0;
        public int Length = 0;
        public long FileOffset = 0L;
        public long FileSize = 0L;
        public string CurrentPath = "";
        public string RemotePath = "";
        public string LocalPath = "";
        public string ServerVersion = "";
        public string OwnerName = "";
        public string GroupName = "";
        public IDataStream Transport = (IDataStream)null;
        public IDataStream ControlTransport = (IDataStream)null;
        public byte[] ReadBuffer = (byte[])null;
        public byte[] WriteBuffer = (byte[])null;
        public byte[] Digest = (byte[])null;
        public FileTimeConverter Options = (FileTimeConverter)null;
        public RemoteFileInfo SessionInfo = (RemoteFileInfo)null;

        private ByteQueue requestIds = new ByteQueue();
        private ByteQueue packets = new ByteQueue();
        public ByteQueue PendingRequests = new ByteQueue();
        public SshException LastException = (SshException)null;

        /// <summary>
        /// Request numbers are stored boxed, so Contains compares boxed ints by value.
        /// </summary>
        public bool ContainsRequestId(int requestId) => requestIds.Contains((object)requestId);

        /// <summary>
        /// Replies are kept in request-id order, so one held back until its id was queued goes
        /// ahead of the later ones. The receive flow adds them while DoEvents takes them: each
        /// change of the queue is made under its lock.
        /// </summary>
        public void EnqueuePacket(SftpPacket packet)
        {
            lock (packets)
            {
                int index = packets.Count;
                while (index > 0 && ((SftpPacket)packets[index - 1]).GetInt32At(1) > packet.GetInt32At(1)) index--;
                if (index == packets.Count) SftpPacketFactory.Append(packet, packets);
                else packets.Insert(index, packet);
            }
        }

        /// <summary>
        /// Throws if the queue is empty. Callers check PacketCount first.
        /// </summary>
        public SftpPacket PeekPacket() { lock (packets) return (SftpPacket)packets[0]; }

        public void RemovePacket() { lock (packets) packets.RemoveAt(0); }

        public int PacketCount() => packets.Count;

        /// <summary>
        /// The reply at the head answers the oldest request id. A later one there means a reply
        /// came in before its id was queued and waits for RoutePackets to put it ahead.
        /// </summary>
        public bool HasReplyForOldestRequest() => packets.Count > 0 && PeekPacket().GetInt32At(1) <= PeekRequestId();

        public void EnqueueRequestId(int requestId) => requestIds.Add((object)requestId);

        public int PeekRequestId() => (int)requestIds[0];

        public void RemoveRequestId() => requestIds.RemoveAt(0);

        public int RequestIdCount() => requestIds.Count;

        /// <summary>
        /// Flush and close errors of type IOException are ignored, and both fields are always set
        /// to null, so a second call does nothing.
        /// </summary>
        public async Task CloseStreamsAsync()
        {
            if (this.Transport != null)
            {
                try
                {
                    await this.Transport.FlushAsync();
                }
                catch (IOException)
                {
                }
                // With CloseOnDispose false, the streams are released but not closed, leaving
                // their owner to close them.
                if (this.CloseOnDispose)
                {
                    try
                    {
                        this.Transport.Close();
                    }
                    catch (IOException)
                    {
                    }
                }
                this.Transport = (IDataStream)null;
            }
            if (this.ControlTransport != null)
            {
                if (this.CloseOnDispose)
                {
                    try
                    {
                        this.ControlTransport.Close();
                    }
                    catch (IOException)
                    {
                    }
                }
                this.ControlTransport = (IDataStream)null;
            }
        }
    }
}
