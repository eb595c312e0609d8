/*
 * Runs the server side of one SSH client connection: it answers key exchange, authenticates the
 * user, and then handles service requests, channel opens and TCP/IP forwarding requests. Key
 * exchange covers fixed Diffie-Hellman groups, group exchange (when AlgorithmNames.b is true for
 * GssMechanism) and elliptic-curve or curve25519 exchange (when AlgorithmNames.c is true). The
 * field esh tracks progress: state 1 accepts an init or group request, state 2 follows a sent
 * group, state 3 follows the reply, and in state 4 HandlePacketAsync routes service and forwarding
 * requests. NegotiateAsync fixes the order: send algorithm lists, run base negotiation, then
 * authenticate. Almost every decision is made by the owning SessionBase through callbacks keyed by
 * connectionName, which report back through one-element bool arrays such as accept, success and
 * partial.
 */
using System;

namespace SshClient {
	/// <summary>
	/// Clone always throws SshException 702, so copies cannot be made through ICloneable.
	/// </summary>
	internal class SshConnection : SshSession2, System.ICloneable {

		/// <summary>The server object that "owns" this connection</summary>
		private SessionBase server = null;

		/// <summary>The name of this connection</summary>
		protected internal string connectionName = null;

		/// <summary>The number of tries a client has at logging in before connection is refused</summary>
		// NOTE: A value of zero or less means no limit
		private int maxAuthAttempts = 3;

		/// <summary>
		/// Passed to AlgorithmNames.y when GssapiAuthenticateAsync reads the GSSAPI mechanism.
		/// </summary>
		private int timeout = 0;

		/// <summary>
		/// Used as the GSSAPI target name in GssapiAuthenticateAsync when context.P() is true.
		/// </summary>
		private string bannerText = "";

		/// <summary>
		/// Seeds methods[0] in AuthenticateClientAsync. That string is split on commas to form the
		/// allowed method list and is sent in every USERAUTH_FAILURE. Callbacks may rewrite it.
		/// </summary>
		private string languageTag = "";

		/// <summary>The banner to be sent to the client during authentication</summary>
		private string bannerMessage = "";

		/// <summary>The keyboard-interactive prompts of this connection</summary>
		private ByteQueue prompts = new ByteQueue();

		/// <summary>Constructor</summary>
		internal SshConnection(object owner, System.Net.Sockets.Socket socket, string name) : base(owner, socket, name) {

			// Any other owner type leaves server null.
			if( owner is SessionBase ) {
				server = (SessionBase)owner;
			}

			connectionName = name;

			// The task returned by SetEnabledAsync(false), called on this object viewed as
			// HttpProxyConnection, is passed to TaskRunner.W during construction.
			TaskRunner.W(((HttpProxyConnection)this).SetEnabledAsync( false ));

		}

		/// <summary>Returns the connection name</summary>
		public string GetConnectionName() {
			return connectionName;
		}

		public string GetKeepAliveCountMax() {
			return this.MI();
		}

		public int GetTimeout() {
			return timeout;
		}
		public void SetTimeout(int value) {
			timeout = value;
		}

		public string GetLanguageTag() {
			return languageTag;
		}
		public void SetLanguageTag( string value ) {
			languageTag = value;
		}

		public override string GetBannerText() {
			return bannerText;
		}
		public void SetBannerText( string value ) {
			bannerText = value;
		}
		
		/// <summary>Returns/Sets the banner sent during authentication</summary>
		public string GetBannerMessage() {
			return bannerMessage;
		}
		public void SetBannerMessage( string value ) {

			bannerMessage = value;
		}

		/// <summary>Sets the amount of login attempts a client has before we refuse the connection</summary>
		public void SetMaxAuthAttempts( int value ) {
			maxAuthAttempts = value;
		}

		public override bool IsAuthenticated2() {
			return server.Rz();
		}

		/// <summary>
		/// Negative values are rejected with code 202 before the base class sees them. Zero and
		/// positive values pass through.
		/// </summary>
		public override void ApplyWindowSize( int value ) {
			if( value < 0 ) {
				throw new SshException( 202, "Timeout must be a positive value." );
			}
			base.ApplyWindowSize( value );
		}

		/// <summary>
		/// After the base read completes, this side's KEXINIT is sent.
		/// </summary>
		async internal override System.Threading.Tasks.Task ReadPacketAsync(int timeout) {
			await BaseReadPacketAsync(timeout);

			await SendKexInitAsync();

		}

		/// <summary>Respond to an SSH_MSG_KEXINIT packet</summary>
		async protected internal override System.Threading.Tasks.Task NegotiateAsync() {

			try {

				// Send the client our algorithm lists
				await S(true, true);
				await BaseNegotiateAsync();

				// Authenticate the client
				await AuthenticateClientAsync();

				((HttpProxyConnection)this).c();

			}
			catch( Exception e) {

				String crl = "SSH handshake failed: " + SshException.E(e);
				LogInfo(crl);

				// Disconnect
				try {
					await S( false, false );
				} catch(SshException) {
					// No action; if this fails, we're disconnecting anyway
				}
				crl = null;
				e = null;

			}

		}

		/// <summary>
		/// Only stores the blob in esy. Nothing is transmitted here.
		/// </summary>
		public override void SendPacket(PublicKeyBlob value) {
			esy = value;
		}

		public override void SetPublicKeyOverride(PublicKeyBlob value) {
			esx = value;
		}

		/// <summary>
		/// Only stores the bytes in eud. For elliptic-curve exchange this is the server's public
		/// point, which SendKeyReplyAsync writes into the reply.
		/// </summary>
		public override void SendBytes(byte[] value) {
			eud = value;
		}

		/// <summary>
		/// Stores the client's elliptic-curve public key in eue. The shared-secret code pairs it
		/// with euc.cax to build the peer DhKeyPair.
		/// </summary>
		public override void SetPrivateKeyBlobOverride(byte[] value) {
			eue = value;
		}

		/// <summary>
		/// Produces the shared secret in esw. For elliptic-curve mechanisms CipherFactory.uS
		/// combines the local pair euc with the client's key eue. Otherwise KeyExchangeHasher.b
		/// derives it from esx, esy, esv, est and esu. Either result is wrapped as PublicKeyBlob(1,
		/// …), and every failure becomes SshException 1038.
		/// </summary>
		private void ComputeSharedSecret() {
			if( AlgorithmNames.c( GssMechanism ) ) {
				byte[] secret = null;
				DhKeyPair peer = new DhKeyPair(euc.cax, eue);
				try {
					secret = CipherFactory.uS(euc, peer);
				}
				catch( Exception e ) {
					// The status notification fires before the throw, so the error is reported
					// even if a caller swallows the exception.
					NotifyStatus(1038, SshException.E(e));
					throw new SshException(1038, SshException.E(e));
				}
				esw = new PublicKeyBlob(1, secret);
			}
			else {
				try {
					esw = new PublicKeyBlob(1, KeyExchangeHasher.b(esx, esy, esv, est, esu));
				}
				catch( Exception e ) {
					throw new SshException(1038, "Diffie Hellman failed. " + e.Message);
				}
			}
		}

		/// <summary>
		/// When Defaults.aft is set, all work goes to ComputeSharedSecret. Otherwise elliptic-curve
		/// mechanisms repeat the same curve path, and the remaining cases use esx.b(esv, est)
		/// instead of KeyExchangeHasher.
		/// </summary>
		public override void ResetState2() {
			if( Defaults.aft ) {
				this.ComputeSharedSecret();
			}
			else if( AlgorithmNames.c( GssMechanism ) ) {
				byte[] secret = null;
				DhKeyPair peer = new DhKeyPair(euc.cax, eue);
				try {
					secret = CipherFactory.uS(euc, peer);
				}
				catch( Exception e ) {
					NotifyStatus(1038, SshException.E(e));
					throw new SshException(1038, SshException.E(e));
				}
				esw = new PublicKeyBlob(1, secret);
			}
			else {
				esw = esx.b(esv, est);
			}
		}

		public override void SetHostName(string value) {
			eti = value;
		}

		public override void SendText(string value) {
			eth = value;
		}

		/// <summary>
		/// Returns eth, the field SendText sets, not eti, which SetHostName sets.
		/// </summary>
		public override string GetHostName() {
			return eth;
		}

		public override void ProcessInput(byte[] value) {
			etk = value;
		}

		public override void ProcessOutput(byte[] value) {
			etj = value;
		}

		/// <summary>
		/// Its result is the instruction string of each keyboard-interactive info request.
		/// </summary>
		public string GetKeepAliveInterval() {
			return server.WQ();
		}

		/// <summary>
		/// Non-empty per-connection prompts take precedence over the server's list.
		/// </summary>
		public ByteQueue GetEnvironment2() {
			if( prompts != null && prompts.Count > 0 ) return prompts;
			else return server.WC();
		}

		/// <summary>
		/// Serializes prompts as "text,echo=true|false" entries joined by ';', with '\', ',' and
		/// ';' in the text escaped by a backslash. Example: prompts "Code;1" (not echoed) and
		/// "Name" (echoed) give "Code\;1,echo=false;Name,echo=true".
		/// </summary>
		public string BuildEnvironmentString() {
			if( prompts == null && prompts.Count == 0 ) return "";
			else {
				LogWriter result = new LogWriter();
				for( int i = 0; i < prompts.Count; i++ ) {
					if( i > 0 ) result.U(';');
					TaggedText prompt = (TaggedText)prompts[i];
					string text = prompt.GetValue();
					for( int j = 0; j < text.Length; j++ ) {
						char c = text[j];
						bool escape = c == '\\' || c == ',' || c == ';';
						if( escape ) result.U('\\');
						result.U(c);
					}
					result.S(",echo=" + (prompt.IsMarked() ? "true" : "false"));
				}
				return result.T();
			}
		}

		/// <summary>
		/// Rebuilds prompts from the format BuildEnvironmentString writes. The existing list is
		/// always cleared first, so bad input leaves only the entries parsed before the error.
		/// State 0 collects prompt text, state 1 reads the option name up to '=', and state 2 reads
		/// the value up to ';'.
		/// </summary>
		public void ParseEnvironmentString(string value) {
			prompts.Clear();
			if( ArrayHelper.jQ(value) ) return;
			value = value.Trim();
			// Input made only of whitespace yields an empty prompt list.
			if( value.Length == 0 ) return;

			LogWriter text = new LogWriter();
			LogWriter option = new LogWriter();
			int state = 0;
			for( int i = 0; i < value.Length; i++ ) {
				char c = value[i];
				switch( state ) {
					case 0:
						// A backslash takes the next character literally. A backslash at the very
						// end fails this test and is kept as text.
						if( c == '\\' && i < value.Length - 1 ) {
							i++;
							text.U(value[i]);
						}
						else if( c == ',' ) {
							state = 1;
						}
						else {
							text.U(c);
						}
						break;
					case 1:
						if( c != '=' ) {
							option.U(c);
						}
						else {
							option.k();
							option.J();
							// Any option name other than "echo" (after k and J run on it) stops
							// parsing, keeping the prompts added so far.
							if( !option.V("echo") ) return;
							option.P();
							state = 2;
						}
						break;
					case 2:
						if( c != ';' ) {
							option.U(c);
						}
						else {
							option.k();
							option.J();
							// A value other than true or false stops parsing. A valid value adds
							// the prompt and resets both buffers for the next entry.
							if( !option.V("true") && !option.V("false") ) return;
							prompts.Add(new TaggedText(text.T(), option.V("true")));
							text.P();
							option.P();
							state = 0;
						}
						break;
				}
			}
			// The last entry needs no trailing ';'. Example: "A,echo=true" ends in state 2 with
			// option "true", so prompt "A" is added here with echo on.
			if( (option.V("true") || option.V("false")) && state == 2 ) {
				prompts.Add(new TaggedText(text.T(), option.V("true")));
			}
		}

		protected internal override string NegotiateAlgorithm(string[] first, string[] second)
		{

			// The two lists are passed to FindCommonAlgorithm in reverse order.
			return SshSession2.FindCommonAlgorithm( second, first );

		}

		/// <summary>
		/// After base handling, elliptic-curve mechanisms get a fresh key pair here: the curve
		/// index and hash follow the mechanism name, and the public key is stored through SendBytes
		/// for the later reply. Group exchange does nothing here, because ExchangeKeysAsync sets up
		/// the group when the client's request arrives. All other mechanisms call InitDhGroup.
		/// </summary>
		async protected internal override System.Threading.Tasks.Task HandleKexMessageAsync(SftpPacket packet) {

			await BaseHandleKexMessageAsync(packet);

			if( AlgorithmNames.c( GssMechanism ) ) {
				Exception failure = null;
				try {
					System.Security.Cryptography.AsymmetricAlgorithm ecdh = CipherFactory.o("ecdh");
					if( GssMechanism.Equals("ecdh-sha2-nistp256") ) {
						CipherFactory.K(ecdh, 0);
						ete = CipherFactory.x("SHA256");
					}
					else if( GssMechanism.Equals("ecdh-sha2-nistp384") ) {
						CipherFactory.K(ecdh, 1);
						ete = CipherFactory.x("SHA384");
					}
					else if( GssMechanism.Equals("ecdh-sha2-nistp521") ) {
						CipherFactory.K(ecdh, 2);
						ete = CipherFactory.x("SHA512");
					}
					else if( GssMechanism.Equals("curve25519-sha256") || GssMechanism.Equals("curve25519-sha256@libssh.org") ) {
						CipherFactory.K(ecdh, 5);
						ete = CipherFactory.x("SHA256");
					}
					euc = (DhKeyPair)CipherFactory.b(ecdh, true);

					byte[] publicKey = Defaults.Empty;
					// Curve25519 sends the raw public bytes euc.caw. The NIST curves send the
					// encoding returned by euc.m(false).
					if( GssMechanism.Equals("curve25519-sha256") || GssMechanism.Equals("curve25519-sha256@libssh.org") ) {
						publicKey = euc.caw;
					}
					else {
						publicKey = euc.m(false);
					}
					SendBytes(publicKey);
				}
				catch( Exception e ) {
					failure = e;
				}

				// A failure disconnects first and then throws 1038 with the original error text.
				if( failure != null ) {
					await S(false, false);
					throw new SshException(1038, SshException.E(failure));
				}
			}
			else if( !AlgorithmNames.b( GssMechanism ) ) {
				InitDhGroup();
			}

		}

		/// <summary>Respond to a diffie-hellman group exchange request</summary>
		async protected internal System.Threading.Tasks.Task ExchangeKeysAsync(SftpPacket packet, bool oldRequest) {

			etd = oldRequest;
			etb = (oldRequest) ? 1024 : packet.pS();
			eta = packet.pS();
			etc = (oldRequest) ? 8192 : packet.pS();

			int idx = -1; // the index of the DH prime we picked

			LogInfo("Received Diffie-Hellman group exchange request (" + etb + "<" + eta + "<" + etc + ").");

			// We don't want to allow anything smaller than what was requested
			for( int i = 0; i < AlgorithmNames.S.Length; i++ ) {
				if( AlgorithmNames.S[ i ] >= eta ) {
					idx = i;
					break;
				}
			}

			// If that doesn't work, just pick something that is less
			if( idx < 0 ) {
				if( eta < 1024 ) {
					idx = 0;
				}
				else {
					idx = AlgorithmNames.S.Length - 1;
				}
			}

			// When Defaults.aft is set, primes above 4096 bits are stepped down, e.g. an 8192
			// pick becomes 4096. This assumes at least one entry is 4096 bits or less, otherwise
			// idx goes negative.
			while( Defaults.aft && AlgorithmNames.S[ idx ] > 4096 ) {
				idx--;
			}

			// The prime is read as hex from AlgorithmNames.A at the same index as its size in
			// AlgorithmNames.S. The generator is always 2.
			est = new PublicKeyBlob( AlgorithmNames.A[ idx ], 16 );
			esu = new PublicKeyBlob( "2", 10 );
			int bits = est.J();

			InitDiffieHellmanGroup(est.J());
			LogInfo( "Sending Diffie-Hellman group exchange init message. Server selected safe prime with order of " + bits + " bits." );

			// Type 31 here is SSH_MSG_KEX_DH_GEX_GROUP, carrying p and then g.
			SftpPacket group = SshSession2.DecodePacketType( 31 );
			group.rU( est.b() );
			group.rU( esu.b() );

			await SendPacketFlagAsync(group, true);

		}

		/// <summary>
		/// Uses SHA-256 when the mechanism equals AlgorithmNames.ffk and SHA-1 otherwise. The
		/// private exponent is bits/8 bytes from CipherFactory.S, so a 2048-bit group gives 256
		/// bytes. A CryptographicException becomes SshException 1006.
		/// </summary>
		protected internal void InitDiffieHellmanGroup(int bits) {
			try {
				if( GssMechanism.Equals(AlgorithmNames.ffk) ) {
					ete = CipherFactory.x("SHA256");
				}
				else {
					ete = CipherFactory.x("SHA1");
				}
				SetDhPrivateExponent(new PublicKeyBlob(1, CipherFactory.S(bits / 8)));
			}
			catch( System.Security.Cryptography.CryptographicException e ) {
				string message = "Cannot set diffie-hellman group: " + SshException.E(e);
				throw new SshException(1006, message);
			}
		}

		/// <summary>
		/// Builds the key exchange reply. It records the client's public value (the raw point for
		/// elliptic curves, an integer otherwise), computes the exchange hash, sends the host key
		/// with the server's public value and a signature over the hash, then derives keys. Errors
		/// from SetSessionId or ComputeExchangeHash propagate unchanged; later errors are wrapped
		/// as SshException 1000.
		/// </summary>
		async protected internal System.Threading.Tasks.Task SendKeyReplyAsync(SftpPacket packet) {

			byte[] hostKey = SelectHostKey(esc);
			byte packetType = 31; // SSH_MSG_KEXDH_REPLY

			SetSessionId(hostKey);
			if( AlgorithmNames.c( GssMechanism ) ) {
				SetPrivateKeyBlobOverride(packet.pH());
			}
			else {
				SetPublicKeyOverride(new PublicKeyBlob(1, packet.pH()));
			}
			ComputeExchangeHash();

			try {

				// Group exchange answers with SSH_MSG_KEX_DH_GEX_REPLY. All other mechanisms use
				// SSH_MSG_KEXDH_REPLY.
				if( AlgorithmNames.b( GssMechanism ) ) {
					packetType = 33; // SSH_MSG_KEX_DH_GEX_REPLY
				}

				// Construct the key exchange response
				SftpPacket reply = SshSession2.DecodePacketType(packetType);
				reply.rU(hostKey);
				if( AlgorithmNames.c( GssMechanism ) ) {
					reply.rU(eud);
				}
				else {
					reply.rU( GetDhPublicB().b() );
				}

				SignData(reply, GetExchangeHash(), esc);

				LogInfo("Sending Diffie-Hellman key exchange reply.");
				await SendPacketFlagAsync(reply, true);

				LogInfo("Diffie-Hellman key exchange complete.");
				DeriveKeys();

				// When esi is false, NEWKEYS and the outgoing keys are sent immediately after key
				// derivation.
				if( !esi ) {
					await ConnectAsync3();
				}

			}
			catch( Exception e ) {
				String crl = "Diffie-Hellman key exchange failed: " + SshException.E(e);
				throw new SshException( 1000, crl );
			}

		}

		/// <summary>
		/// Despite its name, installs the incoming cipher state from etp, etr, etq, ets, ett and
		/// etw once the client's NEWKEYS arrives.
		/// </summary>
		protected internal override void Disconnect() {
			LogInfo("Received new key packet from client. Setting client keys.");
			SetupDecryption(etp, etr, etq, ets, ett, etw);
		}

		/// <summary>
		/// SSH_MSG_NEWKEYS must be sent before SetupEncryption, because packets after it use the
		/// new keys. When extension info is enabled, an SSH_MSG_EXT_INFO with a single
		/// server-sig-algs entry follows.
		/// </summary>
		async protected internal override System.Threading.Tasks.Task ConnectAsync3() {

			LogInfo("Sending new key packet to client. Setting server keys.");
			await SendPacketFlagAsync(SshSession2.DecodePacketType(21),true);

			SetupEncryption( etx, etz, ety, eua, eub, euf );

			// If there are extension algorithms that might be useful for the client, send them
			if(ExtInfoSupported && extensionFlag) {
				if(GetWindowSize() >= 2) LogMessage(2, "Sending enabled public key signature algorithms.");
				SftpPacket extInfo = SshSession2.DecodePacketType(7);
				extInfo.rp(1);
				extInfo.rA("server-sig-algs");
				extInfo.rA(GetAllowedHostKeys());
				await SendPacketFlagAsync(extInfo,true);
			}

		}

		/// <summary>Open a new channel of the given type</summary>
		public override Channel OpenChannel( string channelType ) {

			Channel channel;

			// Handle channel numbers
			int id = nextChannelId;
			while( BufferPool.w(channels, id.ToString()) != null ) {
				id = (id+1) % GetReceiveWindow();
				if( id == nextChannelId ) {
					throw new SshException( 1020, "No channels available." );
				}
			}
			nextChannelId = id;

			string key = nextChannelId.ToString();
			string name = connectionName + "." + key;

			// Initialize the new channel
			LogInfo( "Attempting to open \"" + channelType + "\" channel [" + name + "]." );

			// Create the channel and add it to the list
			channel = CreateChannel( this, channelType, name );

			// The local window of a channel opened here is GetMaxWindowSize(). Channels opened by
			// the client get a fixed 1048576 instead.
			channel.d(nextChannelId, GetMaxWindowSize(), this.GetMaxPacketSize());
			BufferPool.j( (System.Collections.IDictionary)channels, key, channel );

			return channel;
		}

		/// <summary>Respond to a channel open request packet</summary>
		async protected internal override System.Threading.Tasks.Task ProcessPacketAsync(SftpPacket packet) {

			// Handle channel numbers
			int id = nextChannelId;
			bool tooMany = false; // We don't have any free
			while( BufferPool.w(channels, id.ToString()) != null ) {
				id = (id+1) % GetReceiveWindow();
				if( id == nextChannelId ) {
					tooMany = true;
					break;
				}
			}
			nextChannelId = id;

			string key = nextChannelId.ToString();
			string name = connectionName + "." + key;

			// These fields are read regardless of the channel being dropped or not
			string channelType = packet.pr();
			int senderChannel = packet.pS();
			long windowSize = packet.pS();
			int maxPacketSize = packet.pS();
			// Everything after the fixed fields, from the current read position to the end,
			// becomes type-specific data for the server callback.
			byte[] extraData = packet.H( packet.r(),packet.S()-packet.r() );
			bool[] accept = new bool[ 1 ];

			// See if a handler is attached to this channel request
			if( !tooMany ) {
				// The server callback sets accept[0]. Without it, and always when no id is free,
				// the request is refused.
				InitializeKeys( name, channelType, extraData, accept );
			}

			// If no handler was attached, or it dropped the request, send failure packet back
			if( !accept[ 0 ] ) {

				// SSH_MSG_CHANNEL_OPEN_FAILURE, with reason 4 (resource shortage) when no id is
				// free and 2 (connect failed) when the server declined, followed by an empty
				// language tag.
				packet = SshSession2.DecodePacketType(92);
				packet.rp(senderChannel);
				if( tooMany ) {
					packet.rp(4);
					packet.rA("No channels available.");
				}
				else {
					packet.rp(2);
					packet.rA("Connection denied by software.");
				}
				packet.rA("");

			}
			else { // We're cool to open a channel

				// Initialize the new channel
				Channel channel = CreateChannel( this, channelType, name );

				// The local window is fixed at 1048576. The client's channel number, window and
				// maximum packet size come from its request.
				channel.d( nextChannelId, 1048576, this.GetMaxPacketSize() );
				channel.U( senderChannel, windowSize, maxPacketSize );

				BufferPool.j( (System.Collections.IDictionary)channels, key, channel );

				// Send the response that we're opening the channel
				packet = SshSession2.DecodePacketType(91);
				packet.rp(channel.Ld());
				packet.rp(channel.r());
				packet.rp(channel.LN());
				packet.rp(channel.LL());

				// The server is told about the new channel before
				// SSH_MSG_CHANNEL_OPEN_CONFIRMATION is sent.
				await ReadChannelAsync(channel);

			}

			await SendPacketAsync(packet);

		}

		/// <summary>Respond to a service request</summary>
		async private System.Threading.Tasks.Task HandleServiceRequestAsync(SftpPacket packet) {

			string service = packet.pr();
			bool[] accept = new bool[ 1 ];
			// The server decides through accept[0]. Acceptance echoes the service name in
			// SSH_MSG_SERVICE_ACCEPT; refusal disconnects with reason 7.
			server.X( connectionName, service, accept );

			if( accept[ 0 ] ) {

				// Echo back to the client that the service is supported
				SftpPacket reply = SshSession2.DecodePacketType(6);
				reply.rA(service);
				await SendPacketAsync(reply);

			}
			else {
				await SendDisconnectAsync(7, "Service \"" + service + "\" is not available.");
			}

		}

		// Attempt to authenticate a client
		async private System.Threading.Tasks.Task AuthenticateClientAsync() {

			int attempts = 0;

			while( true ) {

				SftpPacket request = await ReadMessageTypeAsync( 50 );

				// Parse the user name, service & method
				string user = null;
				// server.J() chooses UTF-8 decoding for user names and passwords. Otherwise the
				// plain string reader is used.
				if( server.J() ) {
					user = request.rK("UTF-8");
				}
				else {
					user = request.pr(); // User
				}

				string service = request.pr(); // Service
				string method = request.pr().ToLower( System.Globalization.CultureInfo.InvariantCulture ); // Method

				string[] methods = new string[]{ GetLanguageTag() };
				bool[] success = new bool[1];
				bool[] partial = new bool[1];

				if( ArrayHelper.WQ(method, "none") ) {
					await RunAuthCallbackAsync(user, service, method, "", success, partial, methods, ""); // Try to use 'none'
					if( !success[0] ) {
						await SendAuthFailureAsync( methods, false );

						request = await ReadMessageTypeAsync( 50 );
						if( server.J() ) {
							user = request.rK("UTF-8");
						}
						else {
							user = request.pr();
						}
						service = request.pr();
						method = request.pr();
					}
				}

				if( !ArrayHelper.WQ(method, "none") ) {

					string[] allowed = ArrayHelper.Wd(methods[0], ",");
					bool hasSignature = false;

					// Methods missing from the comma list in methods[0] are refused without
					// calling the server.
					if( !ArrayHelper.WJ(allowed, method) ) {
						await SendAuthFailureAsync( methods, false );
					}
					else if( ArrayHelper.WQ(method, "password") ) // They'll have to authenticate via password
					{
						hasSignature = request.T(); // Don't really care
						string password = null;
						if( server.J() ) {
							password = request.rK("UTF-8");
						}
						else {
							password = request.pr(); // Password
						}

						await RunAuthCallbackAsync(user, service, method, password, success, partial, methods, "");

						password = null;
					}
					else if( ArrayHelper.WQ(method, "publickey") )
					{
						// A client signature algorithm outside a non-empty GetUserKeyNames() list
						// is logged, and the callback is skipped, so success stays false. The key
						// blob is still read to keep the packet aligned.
						bool enabled = true; // Assume we're dealing with an enabled signature algorithm

						hasSignature = request.T();

						string algorithm = request.pr(); // Signature algorithm
						string[] supported = GetUserKeyNames(); // Supported signature algorithms
						if( supported.Length != 0 ) {
							if( !ArrayHelper.WJ(supported, algorithm) ) {
								LogInfo( "Cannot perform public key authentication: Client used a public key signature algorithm that is not enabled (client: " + algorithm + " server: " + ArrayHelper.WA( ",", supported ) + ")" );
								enabled = false;
							}
						}

						byte[] keyBlob = request.pH(); // The public key
						string key = null;

						// The callback receives the key as text from ArrayHelper.o, labelled
						// "CERTIFICATE" for certificate algorithms and "SSH2 PUBLIC KEY"
						// otherwise.
						if( SshSession2.IsCertificateAlgorithm(algorithm) ) {
							key = (ArrayHelper.jC(ArrayHelper.o( keyBlob, "CERTIFICATE", 4)));
						}
						else {
							key = (ArrayHelper.jC(ArrayHelper.o( keyBlob, "SSH2 PUBLIC KEY", 4)));
						}

						if( enabled ) {
							await RunAuthCallbackAsync(user, service, method, key, success, partial, methods, algorithm);
						}

						if( success[0] || partial[0] ) {

							// A query without a signature is answered with SSH_MSG_USERAUTH_PK_OK,
							// and the client's follow-up request is read. The key in that second
							// request is discarded, so verification uses keyBlob from the first
							// request.
							if( !hasSignature ) {

								SftpPacket keyOk = SshSession2.DecodePacketType(60);
								keyOk.rA(algorithm);
								keyOk.rU(keyBlob);

								request = await ProcessMessageAsync( keyOk, 50 );

								if( server.J() ) {
									user = request.rK("UTF-8");
								}
								else {
									user = request.pr(); // User
								}

								service = request.pr(); // Service
								method = request.pr().ToLower( System.Globalization.CultureInfo.InvariantCulture ); // Method
								hasSignature = request.T();
								algorithm = request.pr(); // Signature algorithm (redundant)
								request.pH(); // Public key

								keyOk = null;
							}

							if( hasSignature ) {
								CertificateData certificate = null;

								if( SshSession2.IsCertificateAlgorithm( algorithm ) ) {
									certificate = new CertificateData(keyBlob);
								}
								else {
									certificate = new CertificateData( 10, keyBlob, "", "*" );
								}

								// Build the signed data
								SftpPacket signedData = new SftpPacket();

								// Signed data is the session id as a string followed by the
								// request bytes from offset 0 to the current read position, which
								// is everything before the signature field.
								signedData.rU(GetSessionId());
								signedData.H( request.H( 0, request.r() ) );

								byte[] data = signedData.F();
								byte[] signature = request.pH();

								// Whichever flag the callback set is replaced by the result of the
								// signature check.
								if( success[0] ) {
									success[0] = VerifySignature( certificate, algorithm, signature, data );
								}else if( partial[0] ) {
									partial[0] = VerifySignature( certificate, algorithm, signature, data );
								}

								certificate = null;
								signedData = null;
								data = null;
								signature = null;
							}
							else {
								// Without a signature, a positive callback result is revoked, so
								// the key alone never authenticates.
								if( success[0] ) success[0] = false;
								else if( partial[0] ) partial[0] = false;
							}

							// Report the result of the signature check
							if( enabled && GetStrictKex() ) {
								method = "sigstatus";
								key = ( (success[0] || partial[0]) ? "1" : "0" );

								await RunAuthCallbackAsync(user, service, method, key, success, partial, methods, algorithm);
							}

						}

						algorithm = null;
						supported = null;
						keyBlob = null;
						key = null;

					}
					else if( ArrayHelper.WQ(method, "keyboard-interactive") )
					{

						// Each round sends SSH_MSG_USERAUTH_INFO_REQUEST with the prompts from
						// promptIndex on, then reads SSH_MSG_USERAUTH_INFO_RESPONSE. Each answer
						// goes to the callback as "keyboard-interactive-N", with N counting across
						// rounds from 1. For example, two prompts answered in one round give
						// callbacks -1 and -2, then a final "keyboard-interactive" callback with
						// an empty value.
						int promptIndex = 0; // Prompt #
						int responseIndex = 0; // Cumulative response #

						while( true ) {

							SftpPacket infoRequest = SshSession2.DecodePacketType(60);
							infoRequest.E( "", "UTF-8");
							infoRequest.E( GetKeepAliveInterval(), "UTF-8" );
							infoRequest.rA("");

							ByteQueue promptList = GetEnvironment2();
							infoRequest.rp(promptList.Count - promptIndex);
							for( ; promptIndex < promptList.Count; promptIndex++ ) {
								TaggedText prompt = (TaggedText)(promptList[promptIndex]);

								infoRequest.E( prompt.GetValue(), "UTF-8");
								infoRequest.ro( prompt.IsMarked() );

							}

							request = await ProcessMessageAsync( infoRequest, 61 );

							int responseCount = request.pS();

							for( int i = 0; i < responseCount; i++ ) {

								string response = request.rK("UTF-8");

								await RunAuthCallbackAsync(user, service, "keyboard-interactive-" + (responseIndex + 1), response, success, partial, methods, "");

								// The first rejected answer ends the whole exchange.
								if( !success[0] ) break;

								responseIndex++;
							}

							if( !success[0] ) {
								break;
							}

							// The prompt list is read again after the callbacks, so prompts added
							// during a callback start another round at promptIndex.
							if( promptIndex >= GetEnvironment2().Count ) {
								await RunAuthCallbackAsync(user, service, "keyboard-interactive", "", success, partial, methods, "");
							}

							infoRequest = null;
							promptList = null;

							// Break out if there are no more prompts
							if( promptIndex >= GetEnvironment2().Count ) {
								break;
							}

						}

					}
					else if( Defaults.afs && ArrayHelper.WQ( method, "gssapi-with-mic" ) && Defaults.P() ) // GSSAPI Authentication
					{
						await GssapiAuthenticateAsync(user, service, request, success, partial, methods);
					}

					allowed = null;
				}

				// evh records the result of this attempt, whatever it is.
				evh = success[0];

				if( success[0] ) { // Authenticated!

					await SendPacketAsync(SshSession2.DecodePacketType(52));

					if( etw.Equals("zlib@openssh.com") ) {
						await StartAsync2();
					}

					return;
				}

				await SendAuthFailureAsync( methods, partial[0] );
				// A limit of 3 disconnects with reason 11 on the third failed attempt, after that
				// attempt's failure reply. A limit of zero or less never disconnects.
				if( maxAuthAttempts > 0 && ++attempts >= maxAuthAttempts ) {
					await SendDisconnectAsync( 11, "The maximum number of authentication attempts has been reached." );
					throw new SshException( 1300, "Could not authenticate client." );
				}

				request = null;
				user = null;
				service = null;
				method = null;
				methods = null;
				success = null;
				partial = null;
			}

		}

		/// <summary>Try to authenticate a user using GSSAPI</summary>
		async private System.Threading.Tasks.Task GssapiAuthenticateAsync(string user, string service, SftpPacket request, bool[] success, bool[] partial, string[] methods)
		{

			// Answers with the Kerberos V5 OID when context.P() is true and with the other OID
			// otherwise. Then tokens are exchanged, each ProcessMessageAsync sending the current
			// response and waiting for the client's next token. On the last step the server token
			// is sent directly, because no client reply follows. The verified identity from
			// context.E() replaces the user name.
			string mechanism = AlgorithmNames.y(request, GetTimeout());

			KerberosClient context = new KerberosClient();

			context.q( mechanism );
			
			LogInfo("Starting GSSAPI authentication for user " + user + " using " + mechanism + "." );

			// Setup response packet
			SftpPacket response = SshSession2.DecodePacketType(60);

			String oid = context.P() ? "1.2.840.113554.1.2.2" : "1.3.6.1.4.1.311.2.2.10";
			ExtensionEntry oidEntry = new ExtensionEntry();
			oidEntry.pS( oid );
			response.rU(oidEntry.rU());

			String target = context.P() ? GetBannerText() : "";
			bool continueNeeded = true;
		
			// Handshake Tokens
			while( continueNeeded ) {
				request = await ProcessMessageAsync( response, 61 );
				byte[] clientToken = request.pH();
				byte[] serverToken = null;

				LogInfo("Calling AcceptSecurityContext. Client token has " + clientToken.Length + " bytes.");

				continueNeeded = context.i( target, false, true, clientToken, out serverToken );
				
				if( serverToken != null && serverToken.Length > 0 ) {

					response = SshSession2.DecodePacketType(61);
					response.rU(serverToken);
					if( !continueNeeded ) await SendPacketAsync(response);

				}

				clientToken = null;
				serverToken = null;
				
			}

			// Wait for the MIC message
			request = await ReadMessageTypeAsync( 66 );

			// Build the data covered by the MIC
			SftpPacket micData = new SftpPacket();
			// The MIC covers the session id, byte 50, the user, the service and "gssapi-with-mic",
			// as defined for gssapi-with-mic authentication.
			micData.rU(GetSessionId());
			micData.rq(50);
			micData.E(user, "UTF-8");
			micData.E(service, "US-ASCII");
			micData.rA("gssapi-with-mic");

			LogInfo( "Processing GSSAPI MIC packet." );
			context.c( micData.F(), request.pH() );

			user = context.E();

			LogInfo( "GSSAPI authentication for user " + user + " was successful." );

			// The context handle is passed to the server as a hexadecimal string, and finally
			// releases it even if the callback throws. This path calls SendAuthStatus directly, so
			// any banner the callback sets is not sent.
			IntPtr handle = context.o();

			try {

				string token = handle.ToInt64().ToString( "X" );
				SendAuthStatus(user, service, "gssapi-with-mic", token, success, partial, methods, "");
				token = null;

			}finally  {
				context.F(handle);
			}

		}

		protected internal override bool IsKexComplete() {
			// Key exchange counts as complete only when the base agrees and isReady is false.
			return base.IsKexComplete() && !isReady;
		}

		async private System.Threading.Tasks.Task SendAuthFailureAsync(string[] methods, bool partialSuccess) {

			// Do the failure response
			SftpPacket failure = SshSession2.DecodePacketType(51);
			// SSH_MSG_USERAUTH_FAILURE carries the comma list of methods that may continue, then
			// the partial-success flag.
			failure.rA(methods[0]);
			failure.ro(partialSuccess);

			// Send the failure response
			await SendPacketAsync( failure );

		}

		/// <summary>Run the authentication callback and send any banner it set.</summary>
		async private System.Threading.Tasks.Task RunAuthCallbackAsync(string user, string service, string method, string value, bool[] success, bool[] partial, string[] methods, string algorithm)
		{

			// Clearing first means only a banner set by this callback is sent, never a leftover
			// one.
			bannerMessage = "";

			SendAuthStatus(user,service,method,value,success,partial,methods,algorithm);

			if( bannerMessage.Length > 0 ) {

				// A newline is appended when missing, so "Welcome" goes out as "Welcome\n".
				if( !bannerMessage.EndsWith("\n", System.StringComparison.Ordinal) ) bannerMessage = bannerMessage + "\n";

				SftpPacket banner = SshSession2.DecodePacketType( 53 );
				banner.rU(ArrayHelper.jV(bannerMessage));
				banner.rA("us-en");

				bannerMessage = "";

				await SendPacketAsync( banner );

			}

		}

		async protected internal override System.Threading.Tasks.Task<bool> HandlePacketAsync(SftpPacket packet) {

			// Once esh is 4, service requests (5) and global requests (80) are handled here, and
			// everything else goes to the base class. Before that, packets go through the key
			// exchange handler.
			if( esh == 4 ) {
				switch( SshSession2.ReadMessageType(packet) ) {
					case 5: {
						await HandleServiceRequestAsync(packet);
						break;
					}
					case 80: {
						await HandleTcpipForwardAsync(packet);
						break;
					}
					default: {
						return await BaseHandlePacketAsync( packet );
					}
				}

				return true;
			}

			return await HandleKexPacketAsync(packet);
		}

		/// <summary>Respond to a key exchange packet</summary>
		async private System.Threading.Tasks.Task<bool> HandleKexPacketAsync(SftpPacket packet) {

			// While esj is set in state 1, one packet of any type but 2 is discarded and esj is
			// cleared.
			if( esh == 1 && esj && SshSession2.ReadMessageType(packet) != 2 ) {
				esj = false;
				LogInfo("Drop the first key exchanging packet.");
				return true;
			}

			string message;

			// Group exchange allows a request (30 old form or 34) only in state 1, which moves to
			// state 2, and the init (32) only in state 2, which moves to state 3. Other exchanges
			// accept type 30 as the init in state 1 and go straight to state 3. A message in the
			// wrong state throws 13003.
			if( AlgorithmNames.b( GssMechanism ) ) {
				switch( SshSession2.ReadMessageType(packet) ) {
					case 30: {

						if( esh != 1 ) {
							message = "Received unexpected message SSH_MSG_KEX_DH_GEX_REQUEST_OLD from client.";
							throw new SshException(13003, message);
						}

						await ExchangeKeysAsync(packet, true);
						esh = 2;
						break;
					}
					case 34: {

						if( esh != 1 ) {
							message = "Received unexpected message SSH_MSG_KEX_DH_GEX_REQUEST from client.";
							throw new SshException(13003, message);
						}

						await ExchangeKeysAsync(packet, false);
						esh = 2;
						break;
					}
					case 32: {

						if( esh != 2 ) {
							message = "Received unexpected message SSH_MSG_KEX_DH_GEX_INIT from client.";
							throw new SshException(13003, message);
						}

						await SendKeyReplyAsync(packet);
						esh = 3;
						break;
					}
					default: {
						return await BaseHandlePacketAsync( packet );
					}
				}
			}
			else {
				if( SshSession2.ReadMessageType(packet) == 30 ) {

					if( esh != 1 ) {
						message = "Received unexpected message SSH_MSG_KEXDH_INIT from client.";
						throw new SshException(13003, message);
					}

					LogInfo("Received Diffie-Hellman key exchange initialization request from client.");
					await SendKeyReplyAsync(packet);
					esh = 3;

				}
				else {
					return await BaseHandlePacketAsync( packet );
				}
			}

			return true;

		}

		/// <summary>Respond to a global port forwarding request</summary>
		async protected internal System.Threading.Tasks.Task HandleTcpipForwardAsync(SftpPacket packet) {

			string requestName = packet.pr();
			bool wantReply = packet.T();

			if( requestName.Equals("tcpip-forward") ) {
				string address = packet.pr();
				int[] port = new int[]{ packet.pS() };
				bool[] accept = new bool[1];
				RegisterForward(address, 1, port, accept);

				if( accept[0] ) {
					if( wantReply ) {
						SftpPacket reply = SshSession2.DecodePacketType(81);
						reply.rp(port[0]);
						await SendPacketAsync(reply);
					}
					return;
				}
			}
			else if( requestName.Equals("cancel-tcpip-forward") ) {
				string address = packet.pr();
				int port = packet.pS();
				UnregisterForward(address, port);

				if( wantReply ) {
					await SendPacketAsync(SshSession2.DecodePacketType(81));
				}
				return;
			}

			if( wantReply ) {
				await SendPacketAsync(SshSession2.DecodePacketType(82));
			}

		}

		/// <summary>
		/// Sends data in chunks sized by channel.U, capped by GetMaxPacketSize(). When channel.Lk()
		/// is 0 or channel.q() is true, the unsent remainder is handed to channel.c and the loop
		/// ends. Example: 70000 bytes with full 32768-byte chunks go out as 32768, 32768 and 4464.
		/// </summary>
		async protected internal override System.Threading.Tasks.Task SendChannelDataWindowAsync(Channel channel, byte[] buffer, int pos, int count) {

			int sent = 0;
			int chunkSize = 0;
			while( sent < count ) {
				if( channel.Lk() == 0 || channel.q() ) {
					channel.c( buffer, (pos + sent), (count - sent) );
					break;
				}
				chunkSize = channel.U( (count - sent), this.GetMaxPacketSize() );

				await SendChannelDataAsync(channel, buffer, (pos + sent), chunkSize);

				sent += chunkSize;
			}

		}

		async public override System.Threading.Tasks.Task SendErrorAsync(int port, string address) {
			await server.d( connectionName, port, address );
		}

		async public override System.Threading.Tasks.Task ForwardAsync(int port, string address) {
			// evh is cleared even when no server is attached.
			evh = false;
			if( server != null ) {
				await server.b( connectionName, port, address );
			}
		}

		/// <summary>
		/// Subclasses can override this to change how credentials are judged. The default forwards
		/// to server.R, which fills success, partial and methods.
		/// </summary>
		protected internal virtual void SendAuthStatus(string user, string service, string method, string value, bool[] success, bool[] partial, string[] methods, string algorithm)
		{
			server.R( connectionName, user, service, method, value, success, partial, methods, algorithm );
		}

		async protected internal override System.Threading.Tasks.Task ReadChannelAsync(Channel channel)
		{

			server.d( connectionName, channel );
			
		}

		async protected internal override System.Threading.Tasks.Task SendChannelCloseAsync(Channel channel)
		{
			await server.Y( connectionName, channel );
		}

		async protected internal override System.Threading.Tasks.Task SendChannelDataAsync(Channel channel, SftpPacket packet)
		{

			server.D( connectionName, channel.F(), packet.pH() );
			
		}

		protected internal override void SendChannelRequest(Channel channel, string requestType, SftpPacket packet, bool[] accept)
		{
			server.D( connectionName, channel.F(), requestType, packet.F(), accept );
		}

		protected internal override void HandleChannelRequest(Channel channel, string requestType, SftpPacket packet)
		{
			server.D( connectionName, channel.F(), requestType, packet.F() );
		}

		protected internal override void EmitDebugMessage(string message)
		{
			server.h( connectionName, message );
		}

		public override void OnSessionEnded(int code, string description, string message)
		{
			server.X( connectionName, code, description, message );
		}

		async protected internal override System.Threading.Tasks.Task OnChannelClosedAsync(Channel channel) {
			await server.u( connectionName, channel.F() );
		}

		protected internal override void InitializeKeys(string name, string channelType, byte[] data, bool[] accept)
		{
			server.l( connectionName, name, channelType, data, accept );
		}

		protected internal override void OnChannelOpened(Channel channel) {
			// Rebuilds the name in the same "connectionName.id" form the open methods use, with
			// channel.r() as the id.
			server.o( connectionName, connectionName + "." + channel.r().ToString() );
		}

		public virtual void RegisterForward( string address, int count, int[] port, bool[] accept) {
			server.g( connectionName, count, address, port, accept );
		}
		
		/// <summary>Cancels a port forwarding listener</summary>
		public virtual void UnregisterForward( string address, int port ) {
			server.r( connectionName, address, port );
		}

		public object Clone() {
			throw new SshException( 702, "Clone is not supported by SSHConnection." );
		}

		/// <summary>
		/// These wrappers let the async overrides above call the base implementations.
		/// </summary>
		private System.Threading.Tasks.Task BaseReadPacketAsync(int timeout) => base.ReadPacketAsync(timeout);
		private System.Threading.Tasks.Task BaseNegotiateAsync() => base.NegotiateAsync();
		private System.Threading.Tasks.Task BaseHandleKexMessageAsync(SftpPacket packet) => base.HandleKexMessageAsync(packet);
		private System.Threading.Tasks.Task<bool> BaseHandlePacketAsync(SftpPacket packet) => base.HandlePacketAsync(packet);

	}
}
