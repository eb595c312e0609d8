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
		/// Returns true when value matches any entry of the comma-separated wildcard list. An empty
		/// list matches nothing.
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

		private ByteQueue PortForwards = new ByteQueue();

		protected internal bool ThrowOnProtocolError = true;

		protected internal string LocalVersion;

		protected internal string GssMechanism = "";

		protected internal string HostKeyAlgorithm = "";

		protected internal Hashtable channels = new Hashtable();

		protected internal int nextChannelId;

		private int windowSize = 1048576;

		private int maxPacketSize = 32768;

		protected internal int ConnectionState;

		protected internal bool sessionFlag;

		protected internal bool KexMismatch;

		/// <summary>
		/// Rekeying happens after this many bytes, which is 1 GiB.
		/// </summary>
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

		protected internal PublicKeyBlob ClientCipherKey;

		protected internal PublicKeyBlob ServerCipherKey;

		protected internal PublicKeyBlob ClientMacKey;

		protected internal PublicKeyBlob ServerIv;

		protected internal PublicKeyBlob ServerMacKey;

		protected internal PublicKeyBlob ClientIv;

		protected internal PublicKeyBlob extraKeyValue;

		protected internal int preferredGroupSize = 2048;

		protected internal int minGroupSize = 1024;

		protected internal int ReceiveBufferLimit = 8192;

		protected internal bool groupExchangeFlag;

		protected internal HashAlgorithm NegotiatedKex;

		protected internal byte[] NegotiatedHostKey;

		protected internal byte[] NegotiatedCipher;

		protected internal string ClientLanguageTag = "";

		protected internal string ServerLanguageTag = "";

		protected internal byte[] ClientCompressionContext;

		protected internal byte[] ServerCompressionContext;

		protected internal byte[] PendingCompression;

		private bool compressionEnabled;

		private bool compressionPending;

		protected internal bool kexFlag;

		protected internal string ClientEncryption;

		protected internal byte[] clientKeyData;

		protected internal byte[] clientIvData;

		protected internal string ClientMac;

		protected internal byte[] clientMacKeyData;

		protected internal byte[] encryptedBuffer;

		protected internal byte[] clientExtraData;

		public string ClientCompression;

		protected internal string ServerEncryption;

		protected internal byte[] serverKeyData;

		protected internal byte[] serverIvData;

		protected internal string ServerMac;

		protected internal byte[] serverMacKeyData;

		protected internal DhKeyPair dhKeyPair;

		protected internal byte[] localPayload = Defaults.afk;

		protected internal byte[] remotePayload = Defaults.afk;

		public string ServerCompression;

		// CRYPTO
		private ICryptoTransform encryptor;

		private int ClientBlockSize;

		private ICryptoTransform decryptor;

		private int blockSize;

		/// <summary>
		/// The receive buffer is 64 KiB.
		/// </summary>
		private byte[] receiveBuffer = new byte[65536];

		private int RekeyBytes;

		private int RekeyPackets;

		private int receivedCount;

		private int processedCount;

		private KeyedHashAlgorithm ServerHostKey;

		private NativeRsa clientNativeMac;

		private KeyedHashAlgorithm SharedSecret;

		private NativeRsa serverNativeMac;

		private bool ServerKeysReceived;

		private bool ClientKeysSent;

		private int RekeyCount;

		private int BytesSent;

		private byte[] LocalWindowSize = Defaults.afk;

		private int BytesReceived;

		private int PacketSequence;

		private int IncomingSequence;

		private DecompressorState KeyExchangeState;

		private byte[] DefaultWindowSize = Defaults.afk;

		private bool isRekeying;

		private CompressorState CipherState;

		private byte[] InitialWindowSize = Defaults.afk;

		private bool ReadingRemote;

		private bool rawSignature;

		private bool isAuthenticated;

		protected internal bool isReady;

		protected internal bool HandshakeDone;

		private bool initialExchange = true;

		private bool rekeyRequested;

		private int keepAliveInterval;

		private int keepAliveCountMax = 5;

		protected internal long totalBytes;

		protected internal int totalPackets;

		private bool closing;

		private int receiveWindow = 1024;

		private int sendWindow;

		private int pendingCount;

		private bool logChannelData = true;

		private bool authenticated;

		private int verbosity = 1;

		private bool strictKex;

		private ByteWriter outgoingData = new ByteWriter();

		private ByteWriter incomingData = new ByteWriter();

		private string RemoteVersionPattern = "*SSH-1.99-*,*SSH-2.0-*";

		protected internal string ServerBanner = "";

		protected internal string[] userKeyAlgorithms = AlgorithmNames.ffs;

		protected internal bool ExtInfoSupported;

		protected internal bool ServerSupportsExtInfo = true;

		protected internal bool extensionFlag = true;

		private ByteQueue hostKeyList = new ByteQueue();

		private bool shutdownFlag;

		/// <summary>
		/// These single-slot semaphores let only one sender, one receiver and one state change run
		/// at a time.
		/// </summary>
		private SemaphoreSlim sendLock = new SemaphoreSlim(1, 1);

		private SemaphoreSlim receiveLock = new SemaphoreSlim(1, 1);

		private SemaphoreSlim stateLock = new SemaphoreSlim(1, 1);

		/// <summary>
		/// Initialization is started without being awaited, so OnInitialize runs before
		/// InitializeAsync is guaranteed to have finished.
		/// </summary>
		public SshSession2(object owner, Socket socket, object state)
			: base(owner, socket, state)
		{
			TaskRunner.W(this.InitializeAsync());
			OnInitialize();
		}

		[AsyncStateMachine(typeof(SshSession2.InitializeStateMachine))]
		private Task InitializeAsync()
		{
			SshSession2.InitializeStateMachine stateMachine = new SshSession2.InitializeStateMachine();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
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

		public override int GetWindowSize()
		{
			return this.verbosity;
		}

		public bool IsAuthenticated()
		{
			return this.authenticated;
		}

		public string GetAllowedKeyTypes()
		{
			return ArrayHelper.WA(",", this.GetKeyAlgorithms());
		}

		public string GetAllowedCiphers()
		{
			return ArrayHelper.WA(",", this.GetCipherNames());
		}

		/// <summary>
		/// These joins take their lists from other getters, so each returned string comes from the
		/// getter called inside it rather than from the one its own name suggests.
		/// </summary>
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

		public void OpenChannelAsync(string value)
		{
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

		/// <summary>
		/// A certificate used here must be able to sign, so one that lacks a private key is
		/// rejected. Null is allowed and clears the current value.
		/// </summary>
		public void SetCertificate(CertificateData certificate)
		{
			if (certificate != null && !certificate.ms())
			{
				throw new SshException(223, "SSHCert must have a private key.");
			}
			this.currentHostKey = certificate;
		}

		public void SetHostKeyList(ByteQueue list)
		{
			// The list is cloned, so later changes to the caller's queue do not reach this
			// session.
			this.hostKeyList = (ByteQueue)list.Clone();
		}

		public void ClearEnvironment()
		{
			this.hostKeyList.Clear();
		}

		/// <summary>
		/// Accepts a remote version line only when it matches SSH-1.99 or SSH-2.0, as
		/// RemoteVersionPattern lists them. Otherwise it throws error 1002 and leaves LocalVersion
		/// unchanged.
		/// </summary>
		public void SetServerVersion(string version)
		{
			if (!SshSession2.MatchesAnyPattern(version, this.RemoteVersionPattern))
			{
				string message = "Unrecognized remote SSH version string format: " + version;
				throw new SshException(1002, message);
			}
			this.LocalVersion = version;
		}

		public bool IsConnected3()
		{
			return this.isReady;
		}

		[AsyncStateMachine(typeof(SshSession2.FlushStateMachine))]
		public override Task RunReceiveLoopAsync()
		{
			SshSession2.FlushStateMachine stateMachine = new SshSession2.FlushStateMachine();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.WaitForPacketStateMachine))]
		internal override Task ReadPacketAsync(int index)
		{
			SshSession2.WaitForPacketStateMachine stateMachine = new SshSession2.WaitForPacketStateMachine();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Index = index;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.ChannelCleanupStateMachine))]
		protected internal Task SendKexInitAsync()
		{
			SshSession2.ChannelCleanupStateMachine stateMachine = new SshSession2.ChannelCleanupStateMachine();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.KeepAliveSendStateMachine))]
		public Task SetCompressionAsync(bool wantReply)
		{
			SshSession2.KeepAliveSendStateMachine stateMachine = new SshSession2.KeepAliveSendStateMachine();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.WantReply = wantReply;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.KeepAliveStateMachine))]
		protected internal Task ReadBanner()
		{
			SshSession2.KeepAliveStateMachine stateMachine = new SshSession2.KeepAliveStateMachine();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.SettingsStateMachine))]
		protected internal override Task<string> HandleRequestAsync(AuthRequest request)
		{
			SshSession2.SettingsStateMachine stateMachine = new SshSession2.SettingsStateMachine();
			stateMachine.Builder = AsyncTaskMethodBuilder<string>.Create();
			stateMachine.Owner = this;
			stateMachine.Request = request;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.ChannelWaitStateMachine))]
		public Task OpenChannelAsync(string name, int index)
		{
			SshSession2.ChannelWaitStateMachine stateMachine = new SshSession2.ChannelWaitStateMachine();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Name = name;
			stateMachine.Index = index;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.ChannelWriteStateMachine))]
		public Task SendDataAsync(string name, byte[] data)
		{
			SshSession2.ChannelWriteStateMachine stateMachine = new SshSession2.ChannelWriteStateMachine();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Name = name;
			stateMachine.Data = data;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.ChannelSendStateMachine))]
		public Task SendRangeAsync(string name, byte[] data, int offset, int length)
		{
			SshSession2.ChannelSendStateMachine stateMachine = new SshSession2.ChannelSendStateMachine();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Name = name;
			stateMachine.Data = data;
			stateMachine.Offset = offset;
			stateMachine.Length = length;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.ChannelDataStateMachine))]
		public Task SendPairAsync(string channelName, string keyName)
		{
			SshSession2.ChannelDataStateMachine stateMachine = new SshSession2.ChannelDataStateMachine();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.ChannelName = channelName;
			stateMachine.KeyName = keyName;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.ReadChunkState))]
		public Task SendSignedAsync(string name, byte[] payload)
		{
			SshSession2.ReadChunkState stateMachine = new SshSession2.ReadChunkState();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Name = name;
			stateMachine.Payload = payload;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.FlushStreamState))]
		public Task SendStringAsync(string name)
		{
			SshSession2.FlushStreamState stateMachine = new SshSession2.FlushStreamState();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Name = name;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.EncryptBytesState))]
		public Task<byte[]> EncryptAsync(byte[] input, string key)
		{
			SshSession2.EncryptBytesState stateMachine = new SshSession2.EncryptBytesState();
			stateMachine.Builder = AsyncTaskMethodBuilder<byte[]>.Create();
			stateMachine.Owner = this;
			stateMachine.Input = input;
			stateMachine.Key = key;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.EncryptStringState))]
		public Task<string> DecryptAsync(byte[] input, string key)
		{
			SshSession2.EncryptStringState stateMachine = new SshSession2.EncryptStringState();
			stateMachine.Builder = AsyncTaskMethodBuilder<string>.Create();
			stateMachine.Owner = this;
			stateMachine.Input = input;
			stateMachine.Key = key;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.DecryptBytesState))]
		public Task<byte[]> DecryptBytesAsync(byte[] data, string password, string salt)
		{
			SshSession2.DecryptBytesState stateMachine = new SshSession2.DecryptBytesState();
			stateMachine.Builder = AsyncTaskMethodBuilder<byte[]>.Create();
			stateMachine.Owner = this;
			stateMachine.Data = data;
			stateMachine.Password = password;
			stateMachine.Salt = salt;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.DecryptStringState))]
		public Task<string> HashAsync(byte[] data)
		{
			SshSession2.DecryptStringState stateMachine = new SshSession2.DecryptStringState();
			stateMachine.Builder = AsyncTaskMethodBuilder<string>.Create();
			stateMachine.Owner = this;
			stateMachine.Data = data;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.DecodeBytesState))]
		public Task<byte[]> ReadFileAsync(string text)
		{
			SshSession2.DecodeBytesState stateMachine = new SshSession2.DecodeBytesState();
			stateMachine.Builder = AsyncTaskMethodBuilder<byte[]>.Create();
			stateMachine.Owner = this;
			stateMachine.Text = text;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.ConfigureCipherState))]
		public Task WriteChunkAsync(string keyName, int mode, byte[] payload)
		{
			SshSession2.ConfigureCipherState stateMachine = new SshSession2.ConfigureCipherState();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.KeyName = keyName;
			stateMachine.Mode = mode;
			stateMachine.Payload = payload;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.StreamCopyState))]
		public Task WriteBlobAsync(string keyName, byte[] buffer)
		{
			SshSession2.StreamCopyState stateMachine = new SshSession2.StreamCopyState();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.KeyName = keyName;
			stateMachine.Buffer = buffer;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		public static SftpPacket DecodePacketType(byte messageType)
		{
			return SshMessageCodec.CreateByteMessage(messageType);
		}

		protected internal virtual void OnInitialize()
		{
		}

		[AsyncStateMachine(typeof(SshSession2.AcquireLockState))]
		protected internal Task SendPacketAsync(SftpPacket packet)
		{
			SshSession2.AcquireLockState stateMachine = new SshSession2.AcquireLockState();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Options = packet;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.ReleaseLockState))]
		protected internal Task SendPacketFlagAsync(SftpPacket packet, bool flag)
		{
			SshSession2.ReleaseLockState stateMachine = new SshSession2.ReleaseLockState();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Options = packet;
			stateMachine.Flag = flag;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		/// <summary>
		/// State 4 means key exchange is complete.
		/// </summary>
		protected internal virtual bool IsKexComplete()
		{
			return this.ConnectionState == 4;
		}

		[AsyncStateMachine(typeof(SshSession2.SendPacketState))]
		protected internal Task ProcessPacketAsync(SftpPacket packet, bool resume, bool isKeyExchange)
		{
			SshSession2.SendPacketState stateMachine = new SshSession2.SendPacketState();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Session = this;
			stateMachine.Packet = packet;
			stateMachine.Resume = resume;
			stateMachine.IsKeyExchange = isKeyExchange;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.CloseSessionState))]
		internal override Task ProcessLoopAsync()
		{
			SshSession2.CloseSessionState stateMachine = new SshSession2.CloseSessionState();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.PacketReader))]
		protected internal Task<SftpPacket> ReceivePacketAsync()
		{
			SshSession2.PacketReader stateMachine = new SshSession2.PacketReader();
			stateMachine.Builder = AsyncTaskMethodBuilder<SftpPacket>.Create();
			stateMachine.Owner = this;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.ChannelDisconnector))]
		protected internal Task SendErrorAsync2(int channelId, string reason)
		{
			SshSession2.ChannelDisconnector stateMachine = new SshSession2.ChannelDisconnector();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.ChannelId = channelId;
			stateMachine.Reason = reason;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.ChannelOpener))]
		protected internal Task SendDisconnectAsync(int id, string label)
		{
			SshSession2.ChannelOpener stateMachine = new SshSession2.ChannelOpener();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Id = id;
			stateMachine.Label = label;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		/// <summary>
		/// Checks a server signature over data with the certificate's public key. Unless
		/// rawSignature is set, the blob is parsed as a key type string followed by a signature
		/// string. An empty algorithm skips the check that the key type in the blob matches the
		/// expected algorithm.
		/// </summary>
		protected internal bool VerifySignature(CertificateData certificate, string algorithm, byte[] signatureBlob, byte[] data)
		{
			SftpPacket reader = new SftpPacket(signatureBlob);
			byte[] signature;
			if (this.rawSignature)
			{
				signature = signatureBlob;
			}
			else
			{
				string text = reader.pr();
				if (algorithm.Length > 0 && !algorithm.Equals(text))
				{
					string message = "Cannot verify signature: found public key algorithm \"" + text + "\" while parsing signature blob; expected \"" + algorithm + "\".";
					throw new SshException(1010, message);
				}
				signature = reader.pH();
			}
			object key = SshSession2.ToNativeKey(certificate, true);
			// The hash defaults to SHA1. The rsa-sha2 names switch it to SHA256 or SHA512, and for
			// DhKeyPair keys the curve index cax decides it instead.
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
				// When nS() is true the hash name is null, so no separate hash is chosen and the
				// signature is passed on as it is. Otherwise the signature holds two integers, and
				// each one is re-encoded with the length from keyPair.c() before being joined into
				// one byte array.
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
		/// Returns the key integer's bytes with one leading zero byte removed, so the value reads
		/// as unsigned big-endian as RSAParameters and DSAParameters expect. Null input gives null.
		/// Only one zero byte is removed, and an empty array throws because bytes[0] is read before
		/// any length check.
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
				// A leading 0x00 only marks a positive two's-complement value whose top bit is
				// set. For example, 00 C3 5A becomes C3 5A, while 3F 10 is left as it is.
				if (bytes[0] == 0)
				{
					bytes = ArrayHelper.L(bytes, 1, bytes.Length - 1);
				}
				array = bytes;
			}
			return array;
		}

		/// <summary>
		/// Turns a stored key into platform crypto parameters. Type 1 gives RSAParameters, type 3
		/// and type 4 go through CertificateValidator, and any other type is treated as DSA and
		/// gives DSAParameters. With publicOnly false, the result is null whenever the private part
		/// cannot be loaded, so callers must retry with publicOnly true. The result is also null
		/// when neither half is present.
		/// </summary>
		public static object ToNativeKey(CertificateData certificate, bool publicOnly)
		{
			if (certificate.mU() == 1)
			{
				bM privateKey = null;
				if (!publicOnly)
				{
					// A failed private key load is swallowed here on purpose. The null check below
					// reports it to the caller as a null result instead of an exception.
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
				// The private key's modulus overwrites the public one, so when both halves are
				// present the private key's values win.
				if (privateKey != null)
				{
					result.Modulus = SshSession2.KeyBytesToUnsigned(privateKey.t());
					result.D = SshSession2.KeyBytesToUnsigned(privateKey.z());
					// Only this private key type carries the exponent and the CRT values. Without
					// it, the parameters hold just Modulus and D, plus the Exponent from the
					// public key if there was one.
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
				// The domain values are taken from the public key when it exists, and from the
				// private key only when there is no public key.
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

		/// <summary>
		/// Signs data with currentHostKey and writes the whole SSH signature string into output.
		/// The layout is a total length, then the key type string, then the signature string. The
		/// extra 8 in the length covers the two 4-byte length prefixes. For example, "ssh-rsa" (7
		/// bytes) with a 256-byte signature gives 7 + 256 + 8 = 271.
		/// </summary>
		protected internal void SignData(SftpPacket output, byte[] data, string algorithm)
		{
			try
			{
				byte[] signature = null;
				object key = null;
				string hashName = "SHA1";
				// The private key is tried first. When it cannot be loaded, the public-only key is
				// used so that the native handle path below can still sign.
				key = SshSession2.ToNativeKey(this.currentHostKey, false);
				if (key == null)
				{
					key = SshSession2.ToNativeKey(this.currentHostKey, true);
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
					else if (keyPair.nS())
					{
						hashName = null;
					}
				}
				// Certificate algorithm names are reduced to their plain signature names, and the
				// rsa-sha2 variants force the matching hash. Plain "ssh-rsa" keeps SHA1.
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
				// An RSA key without D cannot sign in managed code. It can sign only when
				// Defaults.P() holds and the certificate exposes a native key handle; otherwise
				// error 1013 is thrown.
				if (key is RSAParameters && (((RSAParameters)key).D == null || ((RSAParameters)key).D.Length == 0))
				{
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
				// The signature is split into two equal halves, which must be of even length, and
				// each half is written as its own length-prefixed integer. For example, a 64-byte
				// signature becomes two 32-byte integers. When nS() holds, this split is skipped.
				if (key is DhKeyPair && !((DhKeyPair)key).nS())
				{
					SftpPacket parts = new SftpPacket();
					int half = signature.Length / 2;
					parts.rU(CipherFactory.lR(ArrayHelper.L(signature, 0, half)));
					parts.rU(CipherFactory.lR(ArrayHelper.L(signature, half, half)));
					signature = parts.F();
				}
				string keyType = "";
				if (key is RSAParameters)
				{
					// When the algorithm is empty (as jQ tests), the key type falls back to
					// "ssh-rsa" here, or to "ssh-dss" for a DSA key below.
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
				output.rp(keyType.Length + signature.Length + 8);
				output.rA(keyType);
				output.rU(signature);
			}
			catch (CryptographicException cause)
			{
				string msg = "Cannot sign data: " + SshException.E(cause);
				throw new SshException(1013, msg);
			}
		}

		[AsyncStateMachine(typeof(SshSession2.DataSender))]
		protected internal virtual Task SendChannelDataAsync(Channel channel, byte[] data, int offset, int length)
		{
			SshSession2.DataSender stateMachine = new SshSession2.DataSender();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Channel = channel;
			stateMachine.Data = data;
			stateMachine.Offset = offset;
			stateMachine.Length = length;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}

		[AsyncStateMachine(typeof(SshSession2.WindowedWriter))]
		protected internal virtual Task SendChannelDataWindowAsync(Channel channel, byte[] data, int offset, int total)
		{
			SshSession2.WindowedWriter stateMachine = new SshSession2.WindowedWriter();
			stateMachine.Builder = AsyncTaskMethodBuilder.Create();
			stateMachine.Owner = this;
			stateMachine.Channel = channel;
			stateMachine.Data = data;
			stateMachine.Offset = offset;
			stateMachine.Total = total;
			stateMachine.State = -1;
			stateMachine.Builder.Start(ref stateMachine);
			return stateMachine.Builder.Task;
		}
	}
}
