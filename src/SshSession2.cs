/*
 * Frames and sends SSH packets for an abstract session that sits on HttpProxyConnection, keeps the
 * session's settings, and signs and verifies data with host keys. The settings include algorithm
 * lists, window and packet sizes, keep-alive limits and the host certificate, and Reset puts them
 * back to their initial values. Every outgoing message goes through ProcessPacketAsync. It waits
 * on sendLock and isSending for its turn, then optionally deflates the payload, adds padding and a
 * MAC, encrypts, writes, and advances PacketSequence. Channel data is cut to what the channel and
 * maxPacketSize allow before it reaches that path. Host keys are turned into RSAParameters,
 * DSAParameters or other key objects for signing and verifying, and subclasses supply the abstract
 * receive, channel and key members.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SshClient
{
	internal abstract partial class SshSession2 : HttpProxyConnection
	{
		public abstract void SendPacket(PublicKeyBlob key);

		public abstract void SetPublicKeyOverride(PublicKeyBlob key);

		public abstract void SendBytes(byte[] data);

		public abstract void SetPrivateKeyBlobOverride(byte[] data);

		public abstract void SetHostName(string hostName);

		public abstract void SendText(string text);

		public abstract string GetHostName();

		public abstract void ProcessInput(byte[] data);

		public abstract void ProcessOutput(byte[] data);

		public abstract void ResetState2();

		protected internal abstract Task ConnectAsync3();

		protected internal abstract void Disconnect();

		protected internal abstract string NegotiateAlgorithm(string[] clientList, string[] serverList);

		protected internal abstract Task SendChannelCloseAsync(Channel channel);

		protected internal abstract Task SendChannelDataAsync(Channel channel, SftpPacket packet);

		protected internal abstract void InitializeKeys(string first, string second, byte[] data, bool[] result);

		protected internal abstract Task ReadChannelAsync(Channel channel);

		protected internal abstract void SendChannelRequest(Channel channel, string requestType, SftpPacket packet, bool[] result);

		protected internal abstract void HandleChannelRequest(Channel channel, string requestType, SftpPacket packet);

		protected internal abstract void EmitDebugMessage(string message);

		/// <summary>
		/// Returns true as soon as WildcardMatcher.E accepts value against one entry of the array
		/// built from patternList; if that array is empty the loop never runs and the result is
		/// false.
		/// </summary>
		public static bool MatchesAnyPattern(string value, string patternList)
		{
			string[] patterns = ArrayHelper.U(patternList, ",", true);
			for (int index = 0; index < patterns.Length; index++)
			{
				if (WildcardMatcher.E(value, patterns[index]))
				{
					return true;
				}
			}
			return false;
		}

		private ByteQueue packetQueue = new ByteQueue();

		protected internal bool ThrowOnProtocolError = true;

		protected internal string LocalVersion;

		protected internal string esb = "";

		/// <summary>The server-side files name the negotiated key exchange GssMechanism.</summary>
		protected internal string GssMechanism { get { return this.esb; } set { this.esb = value; } }

		protected internal string esc = "";

		// The receive flow adds and removes channels while DoEvents and the operations walk the
		// table: its changes are made under its SyncRoot, as BufferPool.g's copies are.
		protected internal Hashtable channels = Hashtable.Synchronized(new Hashtable());

		protected internal int nextChannelId;

		private int windowSize = 1048576;

		/// <summary>
		/// Caps the bytes handed to channel.U for each SSH_MSG_CHANNEL_DATA in WriteBlobAsync and
		/// SendChannelDataWindowAsync; Reset restores 32768.
		/// </summary>
		private int maxPacketSize = 32768;

		/// <summary>
		/// IsKexComplete compares this with 4, and only packets sent while it is 4 add to
		/// rekeyByteCounter.
		/// </summary>
		protected internal int esh;

		protected internal bool esi;

		protected internal bool esj;

		private long rekeyByteLimit = 1073741824L;
		// 2^30

		private long rekeyByteCounter;

		private bool debugEnabled;

		private bool isClosed = true;

		private bool requireAuth = true;

		private string[] kexAlgorithms = AlgorithmNames.N;

		private string[] hostKeyAlgorithms = AlgorithmNames.x;

		private string[] cipherAlgorithms = AlgorithmNames.Y;

		private string[] macAlgorithms = AlgorithmNames.p;

		private string[] EnabledAlgorithms = AlgorithmNames.ffr;

		private CertificateData currentHostKey;

		protected internal PublicKeyBlob est;

		protected internal PublicKeyBlob esu;

		protected internal PublicKeyBlob esv;

		protected internal PublicKeyBlob esw;

		protected internal PublicKeyBlob esx;

		protected internal PublicKeyBlob esy;

		protected internal PublicKeyBlob extraKeyValue;

		private int SharedSecretLength;

		protected internal int eta = 2048;

		protected internal int etb = 1024;

		protected internal int etc = 8192;

		protected internal bool etd;

		protected internal HashAlgorithm ete;

		protected internal byte[] etf;

		protected internal byte[] etg;

		protected internal string eth = "";

		protected internal string eti = "";

		protected internal byte[] etj;

		protected internal byte[] etk;

		protected internal byte[] etl;

		private bool compressionEnabled;

		private bool compressionPending;

		protected internal bool kexFlag;

		protected internal string etp;

		protected internal byte[] etq;

		protected internal byte[] etr;

		protected internal string ets;

		protected internal byte[] ett;

		protected internal byte[] decryptIv;

		private byte[] encryptIv;

		protected internal byte[] clientExtraData;

		public string etw;

		protected internal string etx;

		protected internal byte[] ety;

		protected internal byte[] etz;

		protected internal string eua;

		protected internal byte[] eub;

		protected internal DhKeyPair euc;

		protected internal byte[] eud = Defaults.afk;

		protected internal byte[] eue = Defaults.afk;

		public string euf;

		// CRYPTO
		private ICryptoTransform encryptor;

		/// <summary>
		/// The multiple that ProcessPacketAsync rounds padded packet lengths to in all three
		/// framing paths.
		/// </summary>
		private int ClientBlockSize;

		private ICryptoTransform decryptor;

		private int blockSize;

		private byte[] receiveBuffer = new byte[65536];

		private bool inputReady;

		private int processState;

		private int packetLength;

		private int receivedCount;

		private int processedCount;

		private KeyedHashAlgorithm outHmac;

		private Umac outUmac;

		private KeyedHashAlgorithm inHmac;

		private Umac inUmac;

		private bool outEncryptThenMac;

		private bool encryptThenMac;

		/// <summary>
		/// Number of MAC bytes appended after total; only this many bytes of the HMAC or UMAC
		/// output are copied, and every write is total + outMacLength bytes.
		/// </summary>
		private int outMacLength;

		private int macLength;

		private byte[] receivedMac = Defaults.afk;

		private int macIndex;

		/// <summary>
		/// Goes into the MAC of each outgoing packet and rises by one per packet, including when
		/// code 135 defers part of the write.
		/// </summary>
		private int PacketSequence;

		private int inSequence;

		/// <summary>
		/// When set, payloads are deflated into compressionBuffer before framing, and
		/// zlibHeaderWritten lets ZlibHeader go out only once, ahead of the first compressed
		/// payload.
		/// </summary>
		private CompressorState compressor;

		private byte[] compressionBuffer = Defaults.afk;

		private bool zlibHeaderWritten;

		private DecompressorState inflater;

		private byte[] inflateBuffer = Defaults.afk;

		private bool zlibHeaderRead;

		private bool rawSignature;

		private bool isAuthenticated;

		protected internal bool isReady;

		protected internal bool evh;

		private bool sendEofOnClose = true;

		private bool rekeyRequested;

		private int keepAliveInterval;

		private int keepAliveCountMax = 5;

		protected internal long keepAliveDeadline;

		protected internal int keepAliveMissed;

		private bool ignoreUnknownChannels;

		private int receiveWindow = 1024;

		private int sendWindow;

		private int pendingCount;

		private bool logChannelData = true;

		private bool authenticated;

		private int verbosity = 1;

		private bool strictKex;

		/// <summary>
		/// Receives the unwritten tail of a packet whose write ended with code 135.
		/// </summary>
		private ByteWriter outgoingData = new ByteWriter();

		private ByteWriter incomingData = new ByteWriter();

		/// <summary>
		/// SetServerVersion rejects any version string that matches neither entry of this list.
		/// </summary>
		private string RemoteVersionPattern = "*SSH-1.99-*,*SSH-2.0-*";

		protected internal string evu = "";

		protected internal string[] userKeyAlgorithms = AlgorithmNames.ffs;

		protected internal bool ExtInfoSupported;

		protected internal bool SS = true;

		protected internal bool extensionFlag = true;

		private ByteQueue hostKeyList = new ByteQueue();

		/// <summary>
		/// Set by a sender in ProcessPacketAsync once it owns the wire and cleared after the write
		/// or on failure; other senders loop on IConnectionFlush.J until it is false.
		/// </summary>
		private bool isSending;

		/// <summary>
		/// These single-slot semaphores let only one sender, one flush of queued output and one
		/// state change run at a time.
		/// </summary>
		private SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

		private SemaphoreSlim flushLock = new SemaphoreSlim(1, 1);

		private SemaphoreSlim stateLock = new SemaphoreSlim(1, 1);

		/// <summary>
		/// InitializeAsync (a Reset of every layer) runs to completion before OnInitialize.
		/// </summary>
		public SshSession2(object owner, Socket socket, object state)
			: base(owner, socket, state)
		{
			// OnInitialize runs after the Reset task has been given to TaskRunner.W, so an
			// override sees the default settings.
			TaskRunner.W(this.InitializeAsync());
			OnInitialize();
		}

		private async Task InitializeAsync()
		{
			await this.RunReceiveLoopAsync();
		}

		public int GetKeepAliveInterval()
		{
			return this.keepAliveInterval;
		}

		public int GetKeepAliveCountMax()
		{
			return this.keepAliveCountMax;
		}

		public string GetServerVersionString()
		{
			return this.Ks();
		}

		public int GetCipherCount()
		{
			return this.Kn();
		}

		/// <summary>
		/// Reads verbosity, which RI sets and Reset puts back to 1.
		/// </summary>
		public override int GetWindowSize()
		{
			return this.verbosity;
		}

		public bool IsAuthenticated()
		{
			return this.authenticated;
		}

		/// <summary>
		/// Joins GetKeyAlgorithms with commas; each GetAllowed accessor below joins the array from
		/// the getter it calls in the same way.
		/// </summary>
		public string GetAllowedKeyTypes()
		{
			return ArrayHelper.WA(",", this.GetKeyAlgorithms());
		}

		public string GetAllowedCiphers()
		{
			return ArrayHelper.WA(",", this.GetCipherNames());
		}

		public string GetAllowedMacs()
		{
			return ArrayHelper.WA(",", this.GetKexNames());
		}

		public string GetAllowedKex()
		{
			return ArrayHelper.WA(",", this.GetMacNames());
		}

		public string GetAllowedCompression()
		{
			return ArrayHelper.WA(",", this.GetHostKeyNames());
		}

		public string GetAllowedHostKeys()
		{
			return ArrayHelper.WA(",", this.GetUserKeyNames());
		}

		public string[] GetKeyAlgorithms()
		{
			return this.EnabledAlgorithms;
		}

		/// <summary>
		/// Like its setter, passes the stored list through AlgorithmNames.d; the kex, MAC, host-key
		/// and user-key getters pair with their setters in the same way, while GetKeyAlgorithms
		/// returns the stored array as it is.
		/// </summary>
		public string[] GetCipherNames()
		{
			return AlgorithmNames.d(this.cipherAlgorithms);
		}

		public string[] GetKexNames()
		{
			return AlgorithmNames.m(this.kexAlgorithms);
		}

		public string[] GetMacNames()
		{
			return AlgorithmNames.a(this.macAlgorithms);
		}

		public string[] GetHostKeyNames()
		{
			return AlgorithmNames.r(this.hostKeyAlgorithms);
		}

		public string[] GetUserKeyNames()
		{
			return AlgorithmNames.T(this.userKeyAlgorithms);
		}

		public CertificateData GetCertificate()
		{
			return this.currentHostKey;
		}

		public string GetServerVersion()
		{
			return this.LocalVersion;
		}

		public Hashtable GetEnvironment()
		{
			return this.channels;
		}

		public int GetMaxPacketSize()
		{
			return this.maxPacketSize;
		}

		public int GetMaxWindowSize()
		{
			return this.windowSize;
		}

		public bool GetRequireAuth()
		{
			return this.requireAuth;
		}

		public bool GetCompressionEnabled()
		{
			return this.compressionEnabled;
		}

		public int GetReceiveWindow()
		{
			return this.receiveWindow;
		}

		public int GetSendWindow()
		{
			return this.sendWindow;
		}

		public bool GetStrictKex()
		{
			return this.strictKex;
		}

		public void SetMaxPacketSize(int value)
		{
			this.maxPacketSize = value;
		}

		public void SetKeepAliveInterval(int value)
		{
			this.keepAliveInterval = value;
		}

		/// <summary>
		/// Stores keepAliveCountMax, the number of unanswered keep-alive requests SendKexInitAsync
		/// allows before it calls S.
		/// </summary>
		public void SetAutoReconnect(int value)
		{
			this.keepAliveCountMax = value;
		}

		public void SetBaseOption(string value)
		{
			((HttpProxyConnection)this).rK(value);
		}

		public void SetBatchSize(int value)
		{
			base.rC(value);
		}

		public override void RI(int value)
		{
			this.verbosity = value;
		}

		public void SetLogChannelData(bool value)
		{
			this.logChannelData = value;
		}

		public void SetStrictKex(bool value)
		{
			this.strictKex = value;
		}

		/// <summary>
		/// Each string setter here passes the array that ArrayHelper.U builds from value and "," to
		/// an array setter: this one to SetKeyAlgorithms, the next three to the cipher, kex and MAC
		/// setters.
		/// </summary>
		public void SetBannerMessage(string value)
		{
			this.SetKeyAlgorithms(ArrayHelper.U(value, ",", true));
		}

		public void ParseEnvironmentString(string value)
		{
			this.SetCipherAlgorithms(ArrayHelper.U(value, ",", true));
		}

		public void SetServerCaKey(string value)
		{
			this.SetKexAlgorithms(ArrayHelper.U(value, ",", true));
		}

		public void SetSshFingerprintHashAlgorithm(string value)
		{
			this.SetMacAlgorithms(ArrayHelper.U(value, ",", true));
		}

		public void SetHostKeyAlgorithms(string value)
		{
			// ArrayHelper.U yields string[], so this call resolves to the array overload below
			// rather than to itself.
			this.SetHostKeyAlgorithms(ArrayHelper.U(value, ",", true));
		}

		public void SetUserKeyAlgorithms(string value)
		{
			this.SetUserKeyAlgorithms(ArrayHelper.U(value, ",", true));
		}

		public void SetKeyAlgorithms(string[] values)
		{
			this.EnabledAlgorithms = AlgorithmNames.o(values);
		}

		public void SetCipherAlgorithms(string[] values)
		{
			this.cipherAlgorithms = AlgorithmNames.d(values);
		}

		public void SetKexAlgorithms(string[] values)
		{
			this.kexAlgorithms = AlgorithmNames.m(values);
		}

		public void SetMacAlgorithms(string[] values)
		{
			this.macAlgorithms = AlgorithmNames.a(values);
		}

		public void SetHostKeyAlgorithms(string[] values)
		{
			this.hostKeyAlgorithms = AlgorithmNames.r(values);
		}

		public void SetUserKeyAlgorithms(string[] values)
		{
			this.userKeyAlgorithms = AlgorithmNames.T(values);
		}

		public void SetExtensionFlag(bool value)
		{
			this.extensionFlag = value;
		}

		public void SetCertificate(CertificateData certificate)
		{
			// A null certificate is accepted and clears currentHostKey; a non-null one must pass
			// ms() or code 223 is thrown.
			if (certificate != null && !certificate.ms())
			{
				throw new SshException(223, "SSHCert must have a private key.");
			}
			this.currentHostKey = certificate;
		}

		public void SetHostKeyList(ByteQueue list)
		{
			this.hostKeyList = (ByteQueue)list.Clone();
		}

		public void ClearEnvironment()
		{
			this.hostKeyList.Clear();
		}

		public void SetServerVersion(string version)
		{
			// A value such as "SSH-2.0-x" matches "*SSH-2.0-*" and is stored in LocalVersion,
			// which GetServerVersion returns; anything else throws 1002 and leaves LocalVersion
			// unchanged.
			if (!SshSession2.MatchesAnyPattern(version, this.RemoteVersionPattern))
			{
				string message = "Unrecognized remote SSH version string format: " + version;
				throw new SshException(1002, message);
			}
			this.LocalVersion = version;
		}

		/// <summary>
		/// The names SshClientSession uses for the version and algorithm-list accessors above.
		/// </summary>
		public void rX(string version) { this.SetServerVersion(version); }

		public string[] OL() { return this.GetHostKeyNames(); }

		public void rp(string[] values) { this.SetHostKeyAlgorithms(values); }

		public void rr(string value) { this.SetUserKeyAlgorithms(value); }

		public bool IsConnected3()
		{
			return this.isReady;
		}

		/// <summary>
		/// Reset: the SSH settings go back to their defaults before the connection layer resets.
		/// </summary>
		public override async Task RunReceiveLoopAsync()
		{
			// These values repeat the field initializers, so after Reset these settings match
			// those of a new session.
			this.keepAliveInterval = 0;
			this.keepAliveCountMax = 5;
			this.kexAlgorithms = AlgorithmNames.N;
			this.hostKeyAlgorithms = AlgorithmNames.x;
			this.cipherAlgorithms = AlgorithmNames.Y;
			this.macAlgorithms = AlgorithmNames.p;
			this.EnabledAlgorithms = AlgorithmNames.ffr;
			this.userKeyAlgorithms = AlgorithmNames.ffs;
			this.currentHostKey = null;
			this.hostKeyList.Clear();
			this.windowSize = 1048576;
			this.maxPacketSize = 32768;
			this.eta = 2048;
			this.etb = 1024;
			this.etc = 8192;
			this.logChannelData = true;
			this.verbosity = 1;
			this.strictKex = false;
			this.SS = true;
			// Assigning port and timeout after this await leaves 22 and 60 in place, whatever
			// ReadAllAsync assigns.
			await this.ReadAllAsync();
			// SSHPort and Timeout go back to the components' defaults, which the connection layer
			// does not know (Sshell's Timeout default, 0, is set again by SshEngine2).
			this.port = 22;
			this.SetTimeout(60);
		}

		internal override async Task ReadPacketAsync(int index)
		{
			await this.ReadDataAsync(index);
		}

		/// <summary>
		/// Keep-alive check, run from the reconnect loop (and a server's DoEvents): once
		/// KeepAliveInterval seconds pass without a message from the peer, a keepalive@openssh.com
		/// request is sent; after KeepAliveCountMax unanswered ones the connection is closed.
		/// </summary>
		protected internal async Task SendKexInitAsync()
		{
			// Nothing is sent while keep-alive is off (interval 0 or less), while not connected or
			// before IsKexComplete, or while Clock.E() is still below keepAliveDeadline.
			if (this.keepAliveInterval <= 0 || !this.IsConnected() || !this.IsKexComplete() || Clock.E() < this.keepAliveDeadline)
			{
				return;
			}
			// keepAliveMissed rises once per request sent, so with keepAliveCountMax 5 the sixth
			// due check finds 5 unanswered requests and calls S instead of sending again.
			if (this.keepAliveMissed >= this.keepAliveCountMax)
			{
				this.LogInfo("No response to " + this.keepAliveMissed + " keep-alive requests. Closing the connection.");
				await this.S(false, false);
				return;
			}
			this.keepAliveMissed++;
			// With keepAliveInterval 30 the next check falls 30000 units of Clock.E() later.
			this.keepAliveDeadline = Clock.E() + this.keepAliveInterval * 1000;
			await this.SetCompressionAsync(true);
		}

		/// <summary>
		/// Sends a keepalive@openssh.com global request.
		/// </summary>
		public async Task SetCompressionAsync(bool wantReply)
		{
			// Message 80 is SSH_MSG_GLOBAL_REQUEST: the request name comes first, then the
			// want-reply flag.
			SftpPacket packet = DecodePacketType(80);
			packet.rA("keepalive@openssh.com");
			packet.ro(wantReply);
			await this.SendPacketAsync(packet);
		}

		protected internal override async Task<string> HandleRequestAsync(AuthRequest request)
		{
			return await this.ReadStringAsync(request);
		}

		public async Task SendDataAsync(string name, byte[] data)
		{
			await this.SendSignedAsync(name, data);
		}

		public async Task SendPairAsync(string channelName, string text)
		{
			await this.SendDataAsync(channelName, ArrayHelper.ToBytes(text, ((ProtocolBase)this).GetMode()));
		}

		public async Task SendSignedAsync(string channelName, byte[] data)
		{
			Channel channel = this.GetChannel(channelName);
			// A positive GetTimeout routes the data through SendKexPacketAsync; a timeout of 0 or
			// less uses ReceivePacketAsync.
			if (this.GetTimeout() > 0)
			{
				await this.SendKexPacketAsync(channel, data);
			}
			else
			{
				await this.ReceivePacketAsync(channel, data);
			}
		}

		public async Task SendStringAsync(string channelName)
		{
			await this.SendEofAsync(this.GetChannel(channelName));
		}

		public async Task<byte[]> EncryptAsync(byte[] data, string name)
		{
			// These async methods contain no await, so each runs synchronously and returns a
			// completed task; an exception from SshMessageCodec reaches the caller through that
			// task.
			return SshMessageCodec.ReadField(data, name);
		}

		public async Task<string> DecryptAsync(byte[] data, string name)
		{
			return SshMessageCodec.ReadFieldString(data, name);
		}

		public async Task<byte[]> DecryptBytesAsync(byte[] data, string name, string value)
		{
			return SshMessageCodec.WriteField(data, name, value);
		}

		public async Task<string> HashAsync(byte[] data)
		{
			return SshMessageCodec.DecodeString(data);
		}

		public async Task<byte[]> ReadFileAsync(string text)
		{
			return SshMessageCodec.EncodeString(text);
		}

		public async Task WriteChunkAsync(string channelName, int messageType, byte[] payload)
		{
			SftpPacket packet;
			Channel channel;
			packet = DecodePacketType((byte)messageType);
			// An empty channelName sends the payload right after the message type; otherwise the
			// value from channel.Ld() is written first.
			if (!channelName.Equals(""))
			{
				channel = this.GetChannel(channelName);
				packet.rp(channel.Ld());
			}
			packet.H(payload);
			await this.SendPacketAsync(packet);
		}

		public async Task WriteBlobAsync(string channelName, byte[] data)
		{
			Channel channel;
			int length;
			channel = this.GetChannel(channelName);
			// New data goes behind data already queued.
			if (channel.Lk() > 0L && !channel.Lq() && !channel.q())
			{
				// The first packet carries at most U(data.Length, maxPacketSize) bytes; any
				// remainder is handed to c and then to HandleChannelDataAsync.
				length = channel.U(data.Length, this.maxPacketSize);
				await this.SendChannelDataAsync(channel, data, 0, length);
				if (length < data.Length)
				{
					channel.c(data, length, data.Length - length);
					// One packet went out; the queue goes on as far as the window allows now, since
					// the peer may not adjust a window it has barely seen used.
					await this.HandleChannelDataAsync(channel);
				}
			}
			else
			{
				// In this branch all of data goes to c, and HandleChannelDataAsync runs only if
				// Lq() is false.
				channel.c(data, 0, data.Length);
				if (!channel.Lq())
				{
					await this.HandleChannelDataAsync(channel);
				}
			}
		}

		public static SftpPacket DecodePacketType(byte messageType)
		{
			return SshMessageCodec.CreateByteMessage(messageType);
		}

		/// <summary>
		/// Empty hook that the constructor calls last; subclasses override it.
		/// </summary>
		protected internal virtual void OnInitialize()
		{
		}

		protected internal async Task SendPacketAsync(SftpPacket packet)
		{
			await this.SendPacketFlagAsync(packet, false);
		}

		protected internal async Task SendPacketFlagAsync(SftpPacket packet, bool resume)
		{
			await this.ProcessPacketAsync(packet, resume, false);
		}

		protected internal virtual bool IsKexComplete()
		{
			// Key exchange counts as complete only when esh is exactly 4; every other value makes
			// non-resume sends wait in ProcessPacketAsync.
			return this.esh == 4;
		}

		protected internal async Task ProcessPacketAsync(SftpPacket packet, bool resume, bool isKeyExchange)
		{
			byte[] output = null;
			int length;
			int total;
			int padding;
			SshException pendingError = null;
			wait:
			await this.sendLock.WaitAsync();
			// Only one packet is framed and written at a time: the lock guards the check of
			// isSending, and it is released while waiting so the sender that owns the wire can
			// finish.
			while (this.isSending)
			{
				this.sendLock.Release();
				while (this.isSending)
				{
					await ((IConnectionFlush)this).J();
				}
				await this.sendLock.WaitAsync();
			}
			if (!resume)
			{
				// Unless resume is set, sending waits until IsKexComplete holds and isReady is
				// false; a key-exchange caller gets 1133 instead of blocking, and a lost
				// connection calls OnDisconnected and returns without sending.
				if (!this.IsKexComplete() || this.isReady)
				{
					this.sendLock.Release();
					while (!this.IsKexComplete() || this.isReady)
					{
						if (isKeyExchange)
						{
							throw new SshException(1133, "would block, reason: key reExchange");
						}
						await ((IConnectionFlush)this).J();
						if (!this.IsConnected2())
						{
							this.OnDisconnected();
							return;
						}
					}
					// Another sender may have started meanwhile: both checks are made again.
					goto wait;
				}
			}
			// Claiming isSending before releasing the lock keeps the framing and PacketSequence
			// use below to a single sender.
			this.isSending = true;
			this.sendLock.Release();
			try
			{
				// If this throws an SshException, isSending is cleared first so that waiting
				// senders are not held forever.
				await this.SendKeepAliveAsync(isKeyExchange);
			}
			catch (SshException e)
			{
				this.isSending = false;
				throw e;
			}
			this.LogPacket(packet, true);
			length = packet.GetLength();
			total = 0;
			padding = 0;
			try
			{
				if (this.compressor != null)
				{
					int written = 0;
					if (!this.zlibHeaderWritten)
					{
						Array.Copy(ZlibHeader, 0, this.compressionBuffer, 0, ZlibHeader.Length);
						written += ZlibHeader.Length;
						this.zlibHeaderWritten = true;
					}
					byte[] data = packet.GetBuffer();
					// The first five bytes of the packet buffer are the length and padding-length
					// slots, so deflating starts at offset 5; with length 100, one 95-byte chunk
					// is compressed.
					int offset = 5;
					int chunk = 0;
					while (offset < length)
					{
						this.compressor.ResetBlock();
						// Chunks hold at most 65530 bytes: a 150000-byte payload goes as 65530,
						// 65530 and 18940 bytes, each between its own ResetBlock and FinishBlock.
						chunk = length - offset < 65530 ? length - offset : 65530;
						this.compressor.SetInput(data, offset, chunk);
						do
						{
							// When written reaches the end of the buffer, it grows by 65536 bytes
							// with its contents kept, so DeflateAsync is never handed zero room.
							if (this.compressionBuffer.Length == written)
							{
								byte[] grown = new byte[written + 65536];
								Array.Copy(this.compressionBuffer, 0, grown, 0, written);
								this.compressionBuffer = grown;
							}
							this.compressor.BeginDeflate();
							written += await this.compressor.DeflateAsync(this.compressionBuffer, written, this.compressionBuffer.Length - written);
						}
						while (!this.compressor.IsBlockDone());
						written += this.compressor.FinishBlock(this.compressionBuffer, written, this.compressionBuffer.Length - written);
						offset += chunk;
					}
					// From here on, length counts the five header bytes plus the compressed bytes,
					// and the copies below take compressionBuffer instead of the packet.
					length = 5 + written;
				}
				if (this.HasAeadEncryptor())
				{
					// The AEAD path adds a 16-byte tag after the padded body. For length 37 and
					// block size 16, if RoundUp(41, 16) is 48, total is 68, padding is 15 and the
					// length field holds 48.
					total = 4 + ArrayHelper.RoundUp(Math.Max(length + 4, 16), this.ClientBlockSize) + 16;
					padding = total - length - 16;
					output = new byte[total];
					ArrayHelper.WriteUInt(total - 4 - 16, output, 0, 4);
					output[4] = (byte)padding;
					if (this.compressor != null)
					{
						Array.Copy(this.compressionBuffer, 0, output, 5, length - 5);
					}
					else
					{
						packet.CopyTo(5, length - 5, output, 5);
					}
					// The random padding starts right after the payload; in the example above it
					// fills 15 bytes from offset 37.
					CipherFactory.FillRandom(output, total - padding - 16, padding);
					((PacketCipher)this.encryptor).DecryptPacket(this.encryptIv, output, 0, output.Length, output, 0);
				}
				else
				{
					if (this.outEncryptThenMac)
					{
						// With encrypt-then-MAC, the unencrypted length field is left out of the
						// rounding. For length 37 and block size 16, if RoundUp gives 48, total is
						// 52 and padding is 15.
						int blocks = ArrayHelper.RoundUp(Math.Max(length - 4 + 4, 12), this.ClientBlockSize);
						total = blocks + 4;
					}
					else
					{
						// For length 37 and block size 16, if RoundUp(41, 16) is 48, total is 48
						// and padding is 11.
						total = ArrayHelper.RoundUp(Math.Max(length + 4, 16), this.ClientBlockSize);
					}
					// Random padding fills the space from the end of the payload to total, and
					// outMacLength extra bytes are reserved after it for the MAC.
					padding = total - length;
					output = new byte[total + this.outMacLength];
					// The length field holds total - 4: the padding byte, payload and padding,
					// without itself or the MAC.
					ArrayHelper.WriteUInt(total - 4, output, 0, 4);
					output[4] = (byte)padding;
					if (this.compressor != null)
					{
						Array.Copy(this.compressionBuffer, 0, output, 5, length - 5);
					}
					else
					{
						packet.CopyTo(5, length - 5, output, 5);
					}
					CipherFactory.FillRandom(output, total - padding, padding);
					if (this.encryptor != null && this.outEncryptThenMac)
					{
						this.TransformCtr(this.encryptor, this.encryptIv, output, 4, total - 4, output, 4);
					}
					// The MAC covers the 4-byte sequence number followed by the whole unencrypted
					// packet, and only its first outMacLength bytes are appended.
					if (this.outHmac != null)
					{
						this.outHmac.Initialize();
						byte[] sequence = ArrayHelper.IntToBytes(this.PacketSequence);
						this.outHmac.TransformBlock(sequence, 0, sequence.Length, sequence, 0);
						this.outHmac.TransformBlock(output, 0, total, output, 0);
						this.outHmac.TransformFinalBlock(new byte[0], 0, 0);
						Array.Copy(CipherFactory.GetHash(this.outHmac), 0, output, total, this.outMacLength);
					}
					else if (this.outUmac != null)
					{
						// UMAC takes the packet as the message and the 8-byte sequence number as
						// the nonce.
						this.outUmac.Update(output, 0, total);
						this.outUmac.SetNonce(ArrayHelper.ToUInt64Bytes(this.PacketSequence));
						Array.Copy(this.outUmac.GetTag(), 0, output, total, this.outMacLength);
					}
					// Without outEncryptThenMac the whole packet, length field included, is
					// encrypted after the MAC is computed; with it, only the bytes after the
					// length field were encrypted before the MAC.
					if (this.encryptor != null && !this.outEncryptThenMac)
					{
						this.TransformCtr(this.encryptor, this.encryptIv, output, 0, total, output, 0);
					}
				}
			}
			catch (Exception ex)
			{
				string message = "Error encrypting packet: " + SshException.GetMessage(ex);
				try
				{
					await this.S(false, false);
				}
				finally
				{
					this.isSending = false;
				}
				throw new SshException(ex, 1014, message);
			}
			try
			{
				// Key-exchange packets go through WriteBufferAsync and all others through
				// WriteSegmentAsync; both write total + outMacLength bytes.
				if (isKeyExchange)
				{
					await this.WriteBufferAsync(output, total + this.outMacLength);
				}
				else
				{
					await this.WriteSegmentAsync(output, 0, total + this.outMacLength, 1);
				}
			}
			catch (Exception ex)
			{
				// Code 135 from the write is held and thrown only after the sequence number
				// advances, so later packets keep a sequence that matches the peer. The unsent
				// rest of the packet waits in outgoingData, which goes out before any later packet.
				if (ex is SshException && ((SshException)ex).GetCode() == 135)
				{
					pendingError = (SshException)ex;
					this.outgoingData.H(output, this.GetAvailableBytes(), total + this.outMacLength - this.GetAvailableBytes());
				}
				else
				{
					// Write failures other than 135 are fatal: S runs, isSending is released even
					// if S throws, and 1000 is thrown with the cause.
					try
					{
						await this.S(false, false);
					}
					finally
					{
						this.isSending = false;
					}
					string message = "Error sending packet: " + SshException.GetMessage(ex);
					throw new SshException(ex, 1000, message);
				}
			}
			this.PacketSequence++;
			this.isSending = false;
			// total leaves out the MAC bytes, so rekeyByteCounter counts framed packet bytes only,
			// and only while esh is 4.
			if (this.esh == 4)
			{
				this.rekeyByteCounter += total;
			}
			if (pendingError != null)
			{
				throw pendingError;
			}
		}

		/// <summary>
		/// Interrupt: handled by the connection layer.
		/// </summary>
		internal override async Task ProcessLoopAsync()
		{
			await this.ReadQueueAsync();
		}

		protected internal async Task SendErrorAsync2(int reasonCode, string description)
		{
			await this.SendDisconnectAsync(reasonCode, description);
		}

		/// <summary>
		/// Sends SSH_MSG_DISCONNECT with the reason code and description.
		/// </summary>
		protected internal async Task SendDisconnectAsync(int reasonCode, string description)
		{
			SftpPacket packet = DecodePacketType(1);
			packet.rp(reasonCode);
			packet.rA(description);
			// The trailing empty string fills the language-tag field of SSH_MSG_DISCONNECT.
			packet.rA("");
			await this.SendPacketAsync(packet);
		}

		protected internal bool VerifySignature(CertificateData certificate, string algorithm, byte[] signatureBlob, byte[] data)
		{
			SftpPacket reader = new SftpPacket(signatureBlob);
			byte[] signature;
			// When rawSignature is set, the whole blob is the signature and no algorithm name is
			// read or checked.
			if (this.rawSignature)
			{
				signature = signatureBlob;
			}
			else
			{
				string text = reader.pr();
				// An empty algorithm skips the comparison; otherwise the first value that pr()
				// yields must equal algorithm, or 1010 is thrown.
				if (algorithm.Length > 0 && !algorithm.Equals(text))
				{
					string message = "Cannot verify signature: found public key algorithm \"" + text + "\" while parsing signature blob; expected \"" + algorithm + "\".";
					throw new SshException(1010, message);
				}
				signature = reader.pH();
			}
			object key = SshSession2.ToNativeKey(certificate, true);
			// SHA1 is the fallback: rsa-sha2-256 and rsa-sha2-512 choose SHA256 and SHA512, and a
			// DhKeyPair overrides the choice by its cax value.
			string hashName = "SHA1";
			if (algorithm.Equals("rsa-sha2-256"))
			{
				hashName = "SHA256";
			}
			else if (algorithm.Equals("rsa-sha2-512"))
			{
				hashName = "SHA512";
			}
			if (key is DhKeyPair)
			{
				DhKeyPair keyPair = (DhKeyPair)key;
				if (keyPair.cax == 0)
				{
					hashName = "SHA256";
				}
				else if (keyPair.cax == 1)
				{
					hashName = "SHA384";
				}
				else if (keyPair.cax == 2)
				{
					hashName = "SHA512";
				}
				// If nS() holds, hashName becomes null and the signature is used as read;
				// otherwise the two values inside it each go through DhKeyPair.U with keyPair.c()
				// and are joined end to end.
				if (keyPair.nS())
				{
					hashName = null;
				}
				else
				{
					SftpPacket parts = new SftpPacket(signature);
					ByteWriter writer = new ByteWriter();
					writer.E(DhKeyPair.U(parts.pH(), keyPair.c()));
					writer.E(DhKeyPair.U(parts.pH(), keyPair.c()));
					signature = writer.c();
				}
			}
			return CipherFactory.J(key, signature, data, hashName);
		}

		/// <summary>
		/// RSAParameters and DSAParameters take unsigned big-endian values, so exactly one leading
		/// zero byte is dropped: {0x00, 0x80, 0x01} becomes {0x80, 0x01}. A null blob gives null.
		/// </summary>
		private static byte[] KeyBytesToUnsigned(PublicKeyBlob value)
		{
			byte[] array;
			if (value == null)
			{
				array = null;
			}
			else
			{
				byte[] bytes = value.b();
				if (bytes[0] == 0)
				{
					bytes = ArrayHelper.L(bytes, 1, bytes.Length - 1);
				}
				array = bytes;
			}
			return array;
		}

		public static object ToNativeKey(CertificateData certificate, bool publicOnly)
		{
			// mU() 1 yields RSAParameters, 3 and 4 yield the CertificateValidator results, and any
			// other value is treated as DSA.
			if (certificate.mU() == 1)
			{
				bM privateKey = null;
				// When publicOnly is false a private key is required: if WP() throws, the
				// exception is swallowed, and null from WP() or from a swallowed throw makes the
				// whole result null.
				if (!publicOnly)
				{
					try
					{
						privateKey = (bM)certificate.WP();
					}
					catch (Exception)
					{
					}
					if (privateKey == null)
					{
						return null;
					}
				}
				bc publicKey = (bc)certificate.Wr();
				if (privateKey == null && publicKey == null)
				{
					return null;
				}
				RSAParameters result = default(RSAParameters);
				if (publicKey != null)
				{
					result.Modulus = SshSession2.KeyBytesToUnsigned(publicKey.t());
					result.Exponent = SshSession2.KeyBytesToUnsigned(publicKey.j());
				}
				if (privateKey != null)
				{
					// When the private key is present, its modulus replaces the public one;
					// Exponent and the CRT values come only from a br key, so another private type
					// keeps the public exponent.
					result.Modulus = SshSession2.KeyBytesToUnsigned(privateKey.t());
					result.D = SshSession2.KeyBytesToUnsigned(privateKey.z());
					if (privateKey is br)
					{
						br fullKey = (br)privateKey;
						result.Exponent = SshSession2.KeyBytesToUnsigned(fullKey.RG());
						result.P = SshSession2.KeyBytesToUnsigned(fullKey.RR());
						result.Q = SshSession2.KeyBytesToUnsigned(fullKey.RM());
						result.DP = SshSession2.KeyBytesToUnsigned(fullKey.RI());
						result.DQ = SshSession2.KeyBytesToUnsigned(fullKey.RB());
						result.InverseQ = SshSession2.KeyBytesToUnsigned(fullKey.Rl());
					}
				}
				return result;
			}
			if (certificate.mU() == 3)
			{
				bN privateKey = null;
				if (!publicOnly)
				{
					try
					{
						privateKey = (bN)certificate.WP();
					}
					catch (Exception)
					{
					}
					if (privateKey == null)
					{
						return null;
					}
				}
				bK publicKey = (bK)certificate.Wr();
				if (privateKey == null && publicKey == null)
				{
					return null;
				}
				return CertificateValidator.L(privateKey, publicKey);
			}
			if (certificate.mU() == 4)
			{
				Oj privateKey = null;
				if (!publicOnly)
				{
					try
					{
						privateKey = (Oj)certificate.WP();
					}
					catch (Exception)
					{
					}
					if (privateKey == null)
					{
						return null;
					}
				}
				Of publicKey = (Of)certificate.Wr();
				if (privateKey == null && publicKey == null)
				{
					return null;
				}
				return CertificateValidator.b(privateKey, publicKey);
			}
			bw dsaPrivateKey = null;
			if (!publicOnly)
			{
				try
				{
					dsaPrivateKey = (bw)certificate.WP();
				}
				catch (Exception)
				{
				}
				if (dsaPrivateKey == null)
				{
					return null;
				}
			}
			bG dsaPublicKey = (bG)certificate.Wr();
			if (dsaPrivateKey == null && dsaPublicKey == null)
			{
				return null;
			}
			DSAParameters result2 = default(DSAParameters);
			bi domain = null;
			if (dsaPublicKey != null)
			{
				result2.Y = SshSession2.KeyBytesToUnsigned(dsaPublicKey.Rp());
				domain = dsaPublicKey.Rh();
			}
			if (dsaPrivateKey != null)
			{
				result2.X = SshSession2.KeyBytesToUnsigned(dsaPrivateKey.RY());
				// The domain values P, G and Q come from the public key when there is one, and
				// from the private key only when there is not.
				if (dsaPublicKey == null)
				{
					domain = dsaPrivateKey.Rh();
				}
			}
			if (domain != null)
			{
				result2.P = SshSession2.KeyBytesToUnsigned(domain.RD());
				result2.G = SshSession2.KeyBytesToUnsigned(domain.Ru());
				result2.Q = SshSession2.KeyBytesToUnsigned(domain.RX());
			}
			return result2;
		}

		protected internal void SignData(SftpPacket output, byte[] data, string algorithm)
		{
			try
			{
				byte[] signature = null;
				object key = null;
				string hashName = "SHA1";
				// Trying for the private key first and then the public-only form means an RSA key
				// without private parts reaches the native-handle branch below with D unset.
				key = SshSession2.ToNativeKey(this.currentHostKey, false);
				if (key == null)
				{
					key = SshSession2.ToNativeKey(this.currentHostKey, true);
				}
				// Unlike VerifySignature, here nS() is consulted only when cax is none of 0, 1 or
				// 2.
				if (key is DhKeyPair)
				{
					DhKeyPair keyPair = (DhKeyPair)key;
					if (keyPair.cax == 0)
					{
						hashName = "SHA256";
					}
					else if (keyPair.cax == 1)
					{
						hashName = "SHA384";
					}
					else if (keyPair.cax == 2)
					{
						hashName = "SHA512";
					}
					else if (keyPair.nS())
					{
						hashName = null;
					}
				}
				// The plain RSA certificate name becomes ssh-rsa and keeps the hash chosen so far,
				// while both rsa-sha2 forms set SHA256 or SHA512 and drop the certificate suffix.
				if (algorithm.Equals("ssh-rsa-cert-v01@openssh.com"))
				{
					algorithm = "ssh-rsa";
				}
				else if (algorithm.Equals("rsa-sha2-256-cert-v01@openssh.com") || algorithm.Equals("rsa-sha2-256"))
				{
					hashName = "SHA256";
					algorithm = "rsa-sha2-256";
				}
				else if (algorithm.Equals("rsa-sha2-512-cert-v01@openssh.com") || algorithm.Equals("rsa-sha2-512"))
				{
					hashName = "SHA512";
					algorithm = "rsa-sha2-512";
				}
				if (key is RSAParameters && (((RSAParameters)key).D == null || ((RSAParameters)key).D.Length == 0))
				{
					// An RSA key with no D can still sign through NativeRsa when Defaults.P()
					// holds and the certificate's Wk() handle is non-zero; otherwise signing fails
					// with 1013.
					if (Defaults.P() && this.currentHostKey.Wk() != IntPtr.Zero)
					{
						nint handle = this.currentHostKey.Wk();
						NativeRsa hasher = new NativeRsa();
						hasher.n(hashName);
						hasher.U(data, true);
						NativeRsa signer = new NativeRsa();
						signer.g(handle);
						signature = signer.L(hasher.L(), hashName, false, hashName, -1);
					}
					else
					{
						throw new SshException(1013, "Unable to sign data (No private keys)");
					}
				}
				else if (key is DhKeyPair && !((DhKeyPair)key).F())
				{
					// The native path here also needs nS() to be false; a DhKeyPair for which F()
					// holds skips this branch and signs with CipherFactory.j.
					if (Defaults.P() && this.currentHostKey.Wk() != IntPtr.Zero && !((DhKeyPair)key).nS())
					{
						nint handle2 = this.currentHostKey.Wk();
						NativeRsa hasher2 = new NativeRsa();
						hasher2.n(hashName);
						hasher2.U(data, true);
						NativeRsa signer2 = new NativeRsa();
						signer2.a(handle2);
						signature = signer2.k(hasher2.L(), 0);
					}
					else
					{
						throw new SshException(1013, "Unable to sign data (No private keys)");
					}
				}
				else
				{
					signature = CipherFactory.j(key, data, hashName);
				}
				// For these keys the raw signature is split into two equal halves, so 64 bytes
				// become two 32-byte values, each passed through CipherFactory.lR and written with
				// rU.
				if (key is DhKeyPair && !((DhKeyPair)key).nS())
				{
					SftpPacket parts = new SftpPacket();
					int half = signature.Length / 2;
					parts.rU(CipherFactory.lR(ArrayHelper.L(signature, 0, half)));
					parts.rU(CipherFactory.lR(ArrayHelper.L(signature, half, half)));
					signature = parts.F();
				}
				// The RSA and DSA names fall back to ssh-rsa and ssh-dss when
				// ArrayHelper.jQ(algorithm) holds; a DhKeyPair is named by its cax value, and any
				// other cax leaves the name empty.
				string keyType = "";
				if (key is RSAParameters)
				{
					keyType = ((ArrayHelper.jQ(algorithm) ? "ssh-rsa" : algorithm));
				}
				else if (key is DhKeyPair)
				{
					DhKeyPair keyPair2 = (DhKeyPair)key;
					if (keyPair2.cax == 0)
					{
						keyType = "ecdsa-sha2-nistp256";
					}
					else if (keyPair2.cax == 1)
					{
						keyType = "ecdsa-sha2-nistp384";
					}
					else if (keyPair2.cax == 2)
					{
						keyType = "ecdsa-sha2-nistp521";
					}
					else if (keyPair2.cax == 3)
					{
						keyType = "ssh-ed25519";
					}
					else if (keyPair2.cax == 4)
					{
						keyType = "ssh-ed448";
					}
				}
				else
				{
					keyType = ((ArrayHelper.jQ(algorithm) ? "ssh-dss" : algorithm));
				}
				// The leading count is keyType.Length + signature.Length + 8: for ssh-rsa with a
				// 256-byte signature it is 271.
				output.rp(keyType.Length + signature.Length + 8);
				output.rA(keyType);
				output.rU(signature);
			}
			catch (CryptographicException cause)
			{
				// Only CryptographicException is rewrapped as 1013; the SshExceptions thrown above
				// and all other exception types pass through unchanged.
				string msg = "Cannot sign data: " + SshException.E(cause);
				throw new SshException(1013, msg);
			}
		}

		/// <summary>
		/// Sends one SSH_MSG_CHANNEL_DATA with length bytes of data; the caller has made sure the
		/// remote window and packet size allow it.
		/// </summary>
		protected internal virtual async Task SendChannelDataAsync(Channel channel, byte[] data, int offset, int length)
		{
			SftpPacket packet = DecodePacketType(94);
			packet.rp(channel.Ld());
			packet.H(data, offset, length);
			// The window debit is taken before the send and given back only for code 1130; after
			// any other failure it stays taken.
			channel.ro(-length);
			try
			{
				await this.SendPacketAsync(packet);
			}
			catch (SshException e)
			{
				// 1130: the socket was still full, the packet did not go and the window is as before
				// (135: it is on its way).
				if (e.d() == 1130)
				{
					channel.ro(length);
				}
				throw;
			}
		}

		/// <summary>
		/// Sends total bytes as channel data, pumping the connection while the remote window is
		/// empty, and returns once all of it is sent.
		/// </summary>
		protected internal virtual async Task SendChannelDataWindowAsync(Channel channel, byte[] data, int offset, int total)
		{
			// Each round sends what channel.U allows for the remaining bytes and maxPacketSize. A
			// result of 0 or less pumps IConnectionFlush.J and retries, after first checking
			// IsConnected, and a channel for which Lq() holds ends the loop with an exception.
			int sent = 0;
			while (sent < total)
			{
				if (channel.Lq())
				{
					throw new SshException("Channel is closed.");
				}
				int length = channel.U(total - sent, this.maxPacketSize);
				if (length <= 0)
				{
					if (!this.IsConnected())
					{
						throw new SshException(1001, "Action impossible while not connected.");
					}
					await ((IConnectionFlush)this).J();
					continue;
				}
				await this.SendChannelDataAsync(channel, data, offset + sent, length);
				sent += length;
			}
		}
	}
}
