using System;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
namespace SshClient {
	internal abstract partial class SshSession2 : HttpProxyConnection {
		/// <summary>
		/// Encrypt or decrypt the buffers using the cipher.
		/// </summary>
		protected internal int TransformCtr(ICryptoTransform cipher, byte[] iv, byte[] inBuffer, int inOffset, int inCount, byte[] outBuffer, int outOffset) {
			if (iv != null) {
		        int toCrypt = (inCount + iv.Length - 1) / iv.Length;
		        var xorBuff = new byte[toCrypt * iv.Length];
		        for (var i = 0; i < toCrypt; i++) {
		        	Array.Copy(iv, 0, xorBuff, iv.Length * i, iv.Length);
		        	IncrementCounter(iv);
		        }
		        cipher.TransformBlock(xorBuff, 0, xorBuff.Length, xorBuff, 0);
		        for(int i = 0; i < inCount; i++){
		        	outBuffer[outOffset + i] = (byte )(xorBuff[i]^inBuffer[inOffset + i]);
		        }
		        return inCount;
	    	} else {
	    		return cipher.TransformBlock(inBuffer, inOffset, inCount, outBuffer, outOffset);
	    	}
		}
		
		/// <summary>
		/// Increment the big-endian counter used for CTR mode.
		/// </summary>
		public static void IncrementCounter(byte[] data) {
		    for (int i = data.Length - 1; i >= 0; i--) {
		        if ((data[i] & 0xFF) == 255) {
		            data[i] = 0; // if position is at max, set to 0 and continue backwards
		        } else {
		            data[i] = (byte)(data[i] + 1); // else, increase value by 1
		            break; // return once a position is successfully updated
		        }
		    }
		}

		protected internal int GetKeyType() {
			if (currentHostKey == null || !currentHostKey.ms()) return 0;
			return currentHostKey.mU();
		}

		/// <summary>
		/// Build the public key blob for the given key.
		/// </summary>
		protected internal byte[] GetPublicKeyBlob(CertificateData comm)
		{
			SftpPacket pub_keydata = new SftpPacket();
			object dparams = ToNativeKey(comm, true);
			if(dparams is RSAParameters) { // RSA
				RSAParameters rsaParams = (RSAParameters)dparams;
				pub_keydata.rA("ssh-rsa");
				pub_keydata.rU(new PublicKeyBlob(1, rsaParams.Exponent).b());
				pub_keydata.rU(new PublicKeyBlob(1, rsaParams.Modulus).b());
			} else if(dparams is DhKeyPair) {
				if (((DhKeyPair)dparams).nS()) { 
					DhKeyPair d = (DhKeyPair)dparams;
					pub_keydata.rA(d.cax == 3?"ssh-ed25519":"ssh-ed448");
					pub_keydata.rU(d.caw);
				} else { // ECDSA
					DhKeyPair d = (DhKeyPair)dparams;
					String curveName = CurveNames.b(d.cax);
					pub_keydata.rA("ecdsa-sha2-" + curveName);
					pub_keydata.rA(curveName);
					pub_keydata.rU(d.m(false));
				}
			} else { // DSA
				DSAParameters dsaParams = (DSAParameters)dparams;
				pub_keydata.rA("ssh-dss");
				pub_keydata.rU(new PublicKeyBlob(1, dsaParams.P).b());
				pub_keydata.rU(new PublicKeyBlob(1, dsaParams.Q).b());
				pub_keydata.rU(new PublicKeyBlob(1, dsaParams.G).b());
				pub_keydata.rU(new PublicKeyBlob(1, dsaParams.Y).b());
			}
			return pub_keydata.F();
		}

		/// <summary>
		/// Select the host key matching the signature algorithm and return its public key data.
		/// </summary>
		protected internal byte[] SelectHostKey(string sigAlg)
		{
			var curParam = 0;
			CertificateData publicKeyData = null;
			while (curParam < (hostKeyList.Count + 1))
			{
				publicKeyData = curParam == 0 ? currentHostKey : (CertificateData)hostKeyList[curParam - 1];
				if (publicKeyData.mU() == 1) //RSA
				{
					if (sigAlg.Equals("ssh-rsa") || sigAlg.Equals("rsa-sha2-256") || sigAlg.Equals("rsa-sha2-512") 
						|| ((!publicKeyData.Wb() && sigAlg.Equals("x509v3-sign-rsa")))) break;
				} else if (publicKeyData.mU() == 3) //ECDSA
				{
					if (sigAlg.Equals("ecdsa-sha2-nistp256") || sigAlg.Equals("ecdsa-sha2-nistp384") || sigAlg.Equals("ecdsa-sha2-nistp521")) break;
				} else if (publicKeyData.mU() == 4) //EdDSA
				{
					if (sigAlg.Equals("ssh-ed25519") || sigAlg.Equals("ssh-ed448")) break;
				} else
				{
					if (sigAlg.Equals("ssh-dss") || ((!publicKeyData.Wb() && sigAlg.Equals("x509v3-sign-dss")))) break;
				}
				publicKeyData = null;
				curParam++;
			}
			if(publicKeyData != null) currentHostKey = publicKeyData;

			if ((ArrayHelper.WQ("ssh-rsa", sigAlg) || ArrayHelper.WQ("rsa-sha2-256", sigAlg) || ArrayHelper.WQ("rsa-sha2-512", sigAlg)
				|| ArrayHelper.WQ("rsa-sha2-256-cert-v01@openssh.com", sigAlg) || ArrayHelper.WQ("rsa-sha2-512-cert-v01@openssh.com", sigAlg)
				|| ArrayHelper.WQ("ssh-dss", sigAlg) || GetKeyType() == 3)
				|| (GetKeyType() == 4))
				return GetPublicKeyBlob(currentHostKey);
			else return GetCertificate().mT();
		}
		
		/// <summary>
		/// Create a "direct-tcpip" channel.
		/// </summary>
		public Channel OpenDirectChannel() {
			return OpenChannel("direct-tcpip");
		}

		/// <summary>
		/// Create a channel of the given type.
		/// </summary>
		public virtual Channel OpenChannel(string type) {
			int id = nextChannelId;
			while(BufferPool.w(channels, id.ToString() + "") !=  null) {
				id = (id + 1) %  GetReceiveWindow();
				if(id == nextChannelId) {
					throw new SshException(1020, "No channels available.");
				}
			}
			nextChannelId = id;
			LogInfo("Attempting to open \""+type+"\" channel ["+id+"].");
			Channel channel = CreateChannel(this, type, id.ToString() + "") ;
			channel.d(id, windowSize, maxPacketSize) ;
			BufferPool.j(channels, id.ToString() + "", channel);
			return channel;
		}

		/// <summary>
		/// Create an instance of the respective internal class.
		/// </summary>
		protected internal virtual Channel CreateChannel(SshSession2 owner, string type, string id) {
			return new Channel(owner, type, id + "");
		}
        
		/// <summary>
		/// Get the channel of the given id.
		/// </summary>
		protected internal Channel GetChannel(string id) {
			if(!channels.ContainsKey(id)) {
				throw new SshException(1021, "Invalid channel id.");
			}
			return (Channel)BufferPool.w(channels, id);
		}

		/// <summary>
		/// Negotiate the algorithm to use between two sides.
		/// </summary>
		/// <param name="first">Preferred algorithms for side 1 (in order).</param>
		/// <param name="second">Preferred algorithms for side 2 (in order).</param>
		/// <param name="type">Algorithm type (Used for creating exception).</param>
		string NegotiateAlgorithmOrThrow(string[] first, string[] second, string type) {
			string supported = NegotiateAlgorithm(first, second);
			if(supported == null) {
				string msg = "Could not negotiate " + type + " algorithm. Remote host supports the following algorithms: \"" +
				ArrayHelper.Ws(second, ",") + "\".";
				throw new SshException(1003, msg);
			}
			LogInfo("Selected " + type + " algorithm: \"" + supported + "\".");
			return supported;
		}

		protected internal static string FindCommonAlgorithm(string[] first, string[] second) {
			for(int i = 0; i < first.Length; i++) {
				for(int j = 0; j < second.Length; j++) {
					if(ArrayHelper.WQ(first[i], second[j])) {
						return first[i];
					}
				}
			}
			return null;
		}

		public static int ReadMessageType(SftpPacket message) {
			return message.r(0);
		}

		void AppendIncoming(byte[] content, int index, int count) {
			try { Array.Copy(content, index, receiveBuffer, receivedCount, count); }
			catch (Exception ex) {
				string msg = "Packet processing failed: " + SshException.E(ex);
				throw new SshException(ex, 1015, msg);
			}

			receivedCount += count;

			if (HasAeadDecryptor())
				processedCount += ((PacketCipher)decryptor).DecryptPacket(decryptIv, receiveBuffer, processedCount, receivedCount - processedCount, receiveBuffer, processedCount);
			else if (decryptor != null) {
				int count2 = ((receivedCount - processedCount) / blockSize) * blockSize;
				if (count2 > 0) {
					try { processedCount += TransformCtr(decryptor, decryptIv, receiveBuffer, processedCount, count2, receiveBuffer, processedCount); }
					catch (Exception ex) {
						string msg = "Packet decryption failed: " + SshException.E(ex);
						throw new SshException(1015, msg);
					}
				}
			}
		}

		bool HasAeadEncryptor() {
			return encryptor is PacketCipher;
		}

		bool HasAeadDecryptor() {
			return decryptor is PacketCipher;
		}

		bool IsAeadCipher(String alg) {
			return alg.Equals("aes128-gcm@openssh.com") || alg.Equals("aes256-gcm@openssh.com") || alg.Equals("chacha20-poly1305@openssh.com");
		}
		
		//Used to hide sensitive info in log
        byte[] MaskPassword(byte[] messageBytes, int offset)
        {
            byte[] result = new byte[messageBytes.Length];
            Array.Copy(messageBytes, 0, result, 0, result.Length);
            var message = new SftpPacket(result);
            message.ri(offset);

            message.E();

            message.pr();
            message.pr();
            var size = message.b();
            if (size == 0)
                return messageBytes;

            var typeName = message.pr();
            if (!typeName.Equals("password"))
                return messageBytes;

            message.T(); //skip the changereq boolean
            var passwordLength = message.pS();
            for (int i = 0; i < passwordLength; i++)
                result[message.r() + i] = 42;
            return result;
        }
		
		/// <summary>
		/// Logs the message if debug is on.
		/// </summary>
		void LogPacket(SftpPacket message, bool windowsAdjust) {
			if (verbosity > 1) {
				OnSessionEnded(verbosity, DescribePacket(message, windowsAdjust, verbosity == 3), "Info");
			}
		}
		
		/// <summary>
		/// Logs the information of all the algorithms. Used for debugging.
		/// </summary>
		void LogAlgorithms(bool local, string[] kex, string[] sha, string[] cipher, string[] mac, string[] comp) {
			if (verbosity >= 2) {
				string msg = local? "Local Algorithms: " : "Remote Algorithms: ";
				msg += "\r\n    Key exchange algorithms: \r\n        " + ArrayHelper.Ws(kex, ",\r\n        ");
				msg += "\r\n    Server host key algorithms: \r\n        " + ArrayHelper.Ws(sha, ",\r\n        ");
				msg += "\r\n    Encryption algorithms: \r\n        " + ArrayHelper.Ws(cipher, ",\r\n        ");
				msg += "\r\n    MAC algorithms: \r\n        " + ArrayHelper.Ws(mac, ",\r\n        ");
				msg += "\r\n    Compression algorithms: \r\n        " + ArrayHelper.Ws(comp, ",\r\n        ");

				if (local) {
					string[] sigAlgorithms = ArrayHelper.Wd(GetAllowedHostKeys(), ",");
					msg += "\r\n    Public key signature algorithms: \r\n        " + ArrayHelper.Ws(sigAlgorithms, ",\r\n        ");
				}

				LogMessage(2, msg);
			}
		}

		private static byte[] ZlibHeader = { 0b_0111_1000, 0b_1001_1100 };
        /// <summary>
        /// Returns a String representation of the given packet. Used for debugging.
        /// </summary>
        string DescribePacket(SftpPacket message, bool outgoing, bool logContent) {
			LogWriter desc = new LogWriter();
			var index = outgoing ? 5 : 0;
			var messageBytes = message.V();
			if (Rz() && messageBytes[index] == 50)
				messageBytes = MaskPassword(messageBytes, index);
			string name = "Unknown";
			switch (messageBytes[index]) {
				case 1: name = "SSH_MSG_DISCONNECT"; break;
				case 2: name = "SSH_MSG_IGNORE"; break;
				case 3: name = "SSH_MSG_UNIMPLEMENTED"; break;
				case 4: name = "SSH_MSG_DEBUG"; break;
				case 5: name = "SSH_MSG_SERVICE_REQUEST"; break;
				case 6: name = "SSH_MSG_SERVICE_ACCEPT"; break;
				case 7: name = "SSH_MSG_EXT_INFO"; break;
				case 20: name = "SSH_MSG_KEXINIT"; break;
				case 21: name = "SSH_MSG_NEWKEYS"; break;
				case 30: name = "SSH_MSG_KEXDH_INIT"; break;
				case 31: name = "SSH_MSG_KEXDH_REPLY"; break;
				case 32: name = "SSH_MSG_KEX_DH_GEX_INIT"; break;
				case 33: name = "SSH_MSG_KEX_DH_GEX_REPLY"; break;
				case 34: name = "SSH_MSG_KEX_DH_GEX_REQUEST"; break;
				case 50: name = "SSH_MSG_USERAUTH_REQUEST"; break;
				case 51: name = "SSH_MSG_USERAUTH_FAILURE"; break;
				case 52: name = "SSH_MSG_USERAUTH_SUCCESS"; break;
				case 53: name = "SSH_MSG_USERAUTH_BANNER"; break;
				case 60: name = "SSH_MSG_USERAUTH_PK_OK (or SSH_MSG_USERAUTH_INFO_REQUEST)"; break;
				case 61: name = "SSH_MSG_USERAUTH_INFO_RESPONSE"; break;
				case 63: name = "SSH_MSG_USERAUTH_GSSAPI_EXCHANGE_COMPLETE"; break;
				case 64: name = "SSH_MSG_USERAUTH_GSSAPI_ERROR"; break;
				case 65: name = "SSH_MSG_USERAUTH_GSSAPI_ERRTOK"; break;
				case 66: name = "SSH_MSG_USERAUTH_GSSAPI_MIC"; break;
				case 80: name = "SSH_MSG_GLOBAL_REQUEST"; break;
				case 81: name = "SSH_MSG_REQUEST_SUCCESS"; break;
				case 82: name = "SSH_MSG_REQUEST_FAILURE"; break;
				case 90: name = "SSH_MSG_CHANNEL_OPEN"; break;
				case 91: name = "SSH_MSG_CHANNEL_OPEN_CONFIRMATION"; break;
				case 92: name = "SSH_MSG_CHANNEL_OPEN_FAILURE"; break;
				case 93: name = "SSH_MSG_CHANNEL_WINDOW_ADJUST"; break;
				case 94: name = "SSH_MSG_CHANNEL_DATA"; break;
				case 95: name = "SSH_MSG_CHANNEL_EXTENDED_DATA"; break;
				case 96: name = "SSH_MSG_CHANNEL_EOF"; break;
				case 97: name = "SSH_MSG_CHANNEL_CLOSE"; break;
				case 98: name = "SSH_MSG_CHANNEL_REQUEST"; break;
				case 99: name = "SSH_MSG_CHANNEL_SUCCESS"; break;
				case 100: name = "SSH_MSG_CHANNEL_FAILURE"; break;
			}
			if (esb.Length > 0 && AlgorithmNames.H(esb)) {
				switch (messageBytes[index]) {
					case 30: name = "SSH_MSG_KEXGSS_INIT"; break;
					case 31: name = "SSH_MSG_KEXGSS_CONTINUE"; break;
					case 32: name = "SSH_MSG_KEXGSS_COMPLETE"; break;
					case 33: name = "SSH_MSG_KEXGSS_HOSTKEY"; break;
					case 34: name = "SSH_MSG_KEXGSS_ERROR"; break;
					case 40: name = "SSH_MSG_KEXGSS_GROUPREQ"; break;
					case 41: name = "SSH_MSG_KEXGSS_GROUP"; break;
				}
			}

			//Sometimes logging everything is heavy. By default, when the packet is type 94 (CHANNEL_DATA), its content won't be logged (only its type).
			//To log these, enable logChannelData.
			if (messageBytes[index] == 94)
				if (!logChannelData)
					logContent = false;

			string space = messageBytes[index] < 100 ? (messageBytes[index] < 10 ? "  " : " ") : "";
			desc.i("[SSH] %s packet type (%d)%s%s.", new object[] { outgoing ? "Outgoing" : "Incoming", messageBytes[index], space, name });
			if (logContent) {
				desc.S("\r\n");
				desc.y(messageBytes, index, messageBytes.Length-index);
			}
			return desc.T();
		}
		
		/// <summary>
		/// Logs a debug message.
		/// </summary>
		void LogDebug(String message) {
			if(debugEnabled) {
				if(!message.EndsWith("\r\n", StringComparison.Ordinal))
					message += "\r\n";
				EmitDebugMessage("[Debug] " + message);
			}
		}

		string ToHexDump(byte[] bytes) {
			return FormatHexDump(bytes, 0, bytes.Length);
		}

		/// <summary>
		/// Creates a string representation of the given bytes. Used for debugging.
		/// </summary>
		string FormatHexDump(byte[] bytes, int offset, int length) {
			HexWriter desc = new HexWriter();
			int end = Math.Min(bytes.Length, offset + length);
			for (int i = offset; i < end; ) {
				for(int j = 0; j < 16 && i < bytes.Length; j++, i++) {
					desc.De(ArrayHelper.m(bytes[i], 1, true));
					desc.De(" ");
				}
				desc.De("\r\n");
			}
			return desc.J();
		}

		/// <summary>
		/// Used to log debug message of Info level.
		/// </summary>
		public void LogInfo (string message)
		{
			LogMessage(1, message);
		}

		/// <summary>
		/// Used to log debug message. In addition to the error, an error type can be given to indicate the verbosity of the message.
		/// </summary>
		public void LogMessage (int level, string message)
		{
			LogIfVerbose(level, message, "Info");
			EmitDebugMessage(message);
		}

		/// <summary>
		/// Used to log debug message. In addition to the error, an error type can be given to indicate the verbosity of the message.
		/// The message type informs developers of any special priority this message has.
		/// </summary>
		public void LogIfVerbose (int level, string message, string messageType)
		{
			if(level > verbosity) return;
			OnSessionEnded(level, message, messageType);
		}

		/**When the host provides an X509 sertificate, it sends that instead of the public key.
		 * This applies to all public key operations. Thus, the compare algorithm must return a X509
		 * in place of the public key operation algs. **/
		protected internal static bool IsCertificateAlgorithm(String alg)
		{
			if (ArrayHelper.jQ(alg))
				return false;
			return ArrayHelper.WQ(alg,"x509v3-sign-rsa") || ArrayHelper.WQ(alg,"x509v3-sign-dss");
		}

		protected internal virtual void OnChannelOpened(Channel channel) {
		}

		private System.Threading.Tasks.Task ReadAllAsync() => base.RunReceiveLoopAsync();

		private System.Threading.Tasks.Task ReadDataAsync(int count) => base.ReadPacketAsync(count);

		private System.Threading.Tasks.Task<string> ReadStringAsync(AuthRequest request) => base.HandleRequestAsync(request);

		private System.Threading.Tasks.Task ReadQueueAsync() => base.ProcessLoopAsync();

		private System.Threading.Tasks.Task NotifyLogAsync(int level, string message) => base.ForwardAsync(level, message);

		private System.Threading.Tasks.Task NotifyLogMessageAsync(int level, string message) => base.SendErrorAsync(level, message);

	}
}
