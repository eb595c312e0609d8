using System;
using System.Threading.Tasks;

namespace SshClient
{
	/// <summary>
	/// One SSH channel of a session (RFC 4254 section 5): its local and remote ids, the window and
	/// maximum packet size of each side, the data queued while the remote window is full, and
	/// whether EOF and CLOSE have been sent. Sending goes through the owning session.
	/// </summary>
	internal class Channel : ICloneable
	{
		private SshSession2 session;

		private string type;

		private string name;

		private int localId;

		private int localWindow;

		private int localMaxPacket;

		private int remoteId;

		private long remoteWindow;

		private int remoteMaxPacket;

		/// <summary>
		/// While set, the local window is topped up automatically once it is used up.
		/// </summary>
		private bool autoAdjust = true;

		private bool eofSent;

		private bool closeSent;

		/// <summary>
		/// Set while an EOF is on its way; a CLOSE asked for meanwhile (by another flow, such as
		/// the receive flow answering the peer's CLOSE) is left to the EOF's sender, so it never
		/// goes out before the EOF.
		/// </summary>
		private bool eofPending;

		private bool closeAfterEof;

		/// <summary>
		/// Bit 0: blocked by the remote window, bit 1: by key exchange, bit 2: by the socket.
		/// </summary>
		private int flags;

		private bool readyPending;

		private byte[] pending = new byte[0];

		private int pendingLength;

		/// <summary>
		/// 1 while a walk sends the queue (the sender and the receive thread both start walks);
		/// walkAgain asks for one more round, which the running walk makes before it ends.
		/// </summary>
		internal int walking;

		internal bool walkAgain;

		private int timeout;

		private long deadline;

		public Channel(SshSession2 session, string type, string name)
		{
			this.session = session;
			this.type = type;
			this.name = name;
		}

		public virtual object Clone()
		{
			return this.MemberwiseClone();
		}

		/// <summary>The session the channel belongs to.</summary>
		public SshSession2 LI()
		{
			return this.session;
		}

		/// <summary>The local channel id.</summary>
		public int r()
		{
			return this.localId;
		}

		/// <summary>The id as text, the key of the session's channel table.</summary>
		public string F()
		{
			return this.name;
		}

		/// <summary>The channel type ("session", "direct-tcpip"...).</summary>
		public string m()
		{
			return this.type;
		}

		/// <summary>The remote (recipient) channel id.</summary>
		public int Ld()
		{
			return this.remoteId;
		}

		/// <summary>Sets up the local side: id, initial window and maximum packet size.</summary>
		public void d(int id, int window, int maxPacket)
		{
			this.localId = id;
			this.localWindow = window;
			this.localMaxPacket = maxPacket;
		}

		public void SetWindow(int id, int window, int maxPacket)
		{
			this.d(id, window, maxPacket);
		}

		/// <summary>Sets up the remote side from the peer's open or confirmation message.</summary>
		public void U(int id, long window, int maxPacket)
		{
			this.remoteId = id;
			this.remoteWindow = window;
			this.remoteMaxPacket = maxPacket;
		}

		/// <summary>What is left of the local (receive) window.</summary>
		public int LN()
		{
			return this.localWindow;
		}

		/// <summary>The local maximum packet size.</summary>
		public int LL()
		{
			return this.localMaxPacket;
		}

		/// <summary>The largest amount of data the peer may send in one packet.</summary>
		public int GetMaxDataLength()
		{
			return this.localMaxPacket;
		}

		/// <summary>What is left of the remote (send) window.</summary>
		public long Lk()
		{
			return this.remoteWindow;
		}

		/// <summary>
		/// How much of length bytes may go out in one packet now: bounded by the remote window, the
		/// remote maximum packet size and maxPacket.
		/// </summary>
		public int U(int length, int maxPacket)
		{
			long sendable = Math.Min(Math.Min((long)length, this.remoteWindow), (long)Math.Min(this.remoteMaxPacket, maxPacket));
			return sendable > 0 ? (int)sendable : 0;
		}

		/// <summary>Adds count bytes to the local window after a window adjust was sent.</summary>
		public void n(int count)
		{
			this.localWindow += count;
		}

		/// <summary>Takes count received bytes off the local window.</summary>
		public void i(int count)
		{
			this.localWindow -= count;
		}

		/// <summary>
		/// Adds count bytes to the remote window (negative when data is sent). The sender and the
		/// receive thread (window adjusts) both change it, so the change is atomic.
		/// </summary>
		public void ro(int count)
		{
			System.Threading.Interlocked.Add(ref this.remoteWindow, count);
		}

		public bool LE()
		{
			return this.autoAdjust;
		}

		/// <summary>
		/// Flow control: false stops the automatic window adjusts, so the peer runs out of window;
		/// true resumes them and adjusts at once if the window is used up.
		/// </summary>
		public async Task rr(bool value)
		{
			this.autoAdjust = value;
			if (value && this.localWindow <= 0 && !this.Lq())
			{
				await this.session.DisposeChannelAsync(this);
			}
		}

		/// <summary>Sends data now as far as the remote window allows and queues the rest.</summary>
		public async Task rq(byte[] data)
		{
			await this.session.WriteBlobAsync(this.name, data);
		}

		/// <summary>Sends data, waiting for the remote window as needed.</summary>
		public async Task WriteAsync(byte[] data, int offset, int count)
		{
			await this.session.SendChannelDataWindowAsync(this, data, offset, count);
		}

		/// <summary>Sends a packet that belongs to this channel.</summary>
		public async Task rY(SftpPacket packet)
		{
			await this.session.SendPacketAsync(packet);
		}

		/// <summary>True once CLOSE has been sent.</summary>
		public bool Lq()
		{
			return this.closeSent;
		}

		/// <summary>Sends SSH_MSG_CHANNEL_EOF, once and only before CLOSE.</summary>
		public async Task Lh()
		{
			lock (this)
			{
				if (this.eofSent || this.closeSent)
				{
					return;
				}
				this.eofSent = this.eofPending = true;
			}
			SftpPacket packet = SshSession2.DecodePacketType(96);
			packet.rp(this.remoteId);
			bool close;
			try
			{
				await this.session.SendPacketAsync(packet);
			}
			finally
			{
				lock (this)
				{
					this.eofPending = false;
					close = this.closeAfterEof;
					this.closeAfterEof = false;
				}
			}
			if (close)
			{
				await this.SendCloseAsync();
			}
		}

		/// <summary>Sends SSH_MSG_CHANNEL_CLOSE, once, after an EOF on its way.</summary>
		public async Task LA()
		{
			lock (this)
			{
				if (this.closeSent)
				{
					return;
				}
				this.closeSent = true;
				if (this.eofPending)
				{
					this.closeAfterEof = true;
					return;
				}
			}
			await this.SendCloseAsync();
		}

		private async Task SendCloseAsync()
		{
			SftpPacket packet = SshSession2.DecodePacketType(97);
			packet.rp(this.remoteId);
			await this.session.SendPacketAsync(packet);
		}

		public int Ls()
		{
			return this.flags;
		}

		public void rV(int value)
		{
			this.flags = value;
		}

		/// <summary>
		/// True once, when the channel was blocked and no longer is, so that ReadyToSend is raised.
		/// </summary>
		public bool LU()
		{
			if (this.flags != 0 || !this.readyPending)
			{
				return false;
			}
			this.readyPending = false;
			return true;
		}

		/// <summary>Queues count bytes of data until the remote window opens.</summary>
		public void c(byte[] data, int offset, int count)
		{
			// The sender queues while a walk on the receive thread may drop sent bytes (U).
			lock (this)
			{
				if (this.pendingLength + count > this.pending.Length)
				{
					Array.Resize(ref this.pending, Math.Max(this.pending.Length * 2, this.pendingLength + count));
				}
				Array.Copy(data, offset, this.pending, this.pendingLength, count);
				this.pendingLength += count;
				this.flags |= 1;
				this.readyPending = true;
			}
		}

		/// <summary>True while queued data waits, so new data goes behind it.</summary>
		public bool q()
		{
			return this.pendingLength > 0;
		}

		/// <summary>The number of queued bytes.</summary>
		public int x()
		{
			return this.pendingLength;
		}

		/// <summary>The queue buffer; its first x() bytes are the queued data.</summary>
		public byte[] g()
		{
			return this.pending;
		}

		/// <summary>Drops the first count queued bytes once they are sent.</summary>
		public void U(int count)
		{
			lock (this)
			{
				Array.Copy(this.pending, count, this.pending, 0, this.pendingLength - count);
				this.pendingLength -= count;
			}
		}

		/// <summary>The idle timeout in seconds (0: none).</summary>
		public int d()
		{
			return this.timeout;
		}

		public void r(int value)
		{
			this.timeout = value;
		}

		/// <summary>Sets the time (Clock ms) at which the idle timeout runs out.</summary>
		public void o(long value)
		{
			this.deadline = value;
		}

		/// <summary>
		/// Makes the channel ready to be opened again on session, with nothing sent or queued: a
		/// channel object that outlives its SSH channel (the Sshplex template channels) is reused
		/// this way.
		/// </summary>
		internal void Reopen(SshSession2 session)
		{
			this.session = session;
			this.eofSent = false;
			this.closeSent = false;
			this.autoAdjust = true;
			this.flags = 0;
			this.readyPending = false;
			this.pendingLength = 0;
		}
	}
}
