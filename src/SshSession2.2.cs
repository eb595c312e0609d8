using System;
using System.Globalization;
using System.Text;
using System.Resources;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SshClient;
namespace SshClient
{
    internal abstract partial class SshSession2:HttpProxyConnection
    {
        protected internal async System.Threading.Tasks.Task SendKexPacketAsync(Channel channel, byte[] payload)
        {
            int position = 0;
            byte[] buffer;
            if (ServerIv != null)
            {
                buffer = new byte[ServerIv.ToByteArray().Length + channel.MessageCode + 6];
            }
            else
            {
                buffer = new byte[channel.MessageCode + 6];
            }
            WriteUInt32(ref buffer, channel.HeaderOffset, payload.Length + 5);
            position = 4;
            buffer[position++] = (byte)channel.MessageCode;
            Clock.CopyBytes(payload, 0, buffer, position, payload.Length);
            position += payload.Length;
            // The overflow check runs after the copy, so an oversized payload fails with 104
            // before anything is sent.
            if (position > buffer.Length)
            {
                throw new SshException(104, "Sender buffer advanced outside allocated array region.");
            }
            else
            {
                await this.SendRawAsync(buffer);
            }
        }

        /// <summary>
        /// Packet layout: a 4-byte length, the message code byte, the recipient channel id, a
        /// 4-byte data length, then the data.
        /// </summary>
        protected internal async System.Threading.Tasks.Task ReceivePacketAsync(Channel channel, byte[] payload)
        {
            int position = 0;
            byte[] buffer;
            if (ServerIv != null)
            {
                buffer = new byte[ServerIv.ToByteArray().Length + channel.MessageCode + 10];
            }
            else
            {
                buffer = new byte[channel.MessageCode + 10];
            }
            WriteUInt32(ref buffer, channel.HeaderOffset, payload.Length + 9);
            position = 4;
            buffer[position++] = (byte)channel.MessageCode;
            WriteNumber(ref buffer, position, channel.RemoteId, SshClient.AlgorithmNames.UInt32Length);
            position += SshClient.AlgorithmNames.UInt32Length;
            WriteUInt32(ref buffer, position, payload.Length, 4);
            position += 4;
            Clock.CopyBytes(payload, 0, buffer, position, payload.Length);
            position += payload.Length;
            if (position > buffer.Length)
            {
                throw new SshException(104, "Sender buffer advanced outside allocated array region.");
            }
            else
            {
                await this.SendRawAsync(buffer);
            }
        }

        /// <summary>
        /// Same layout as ReceivePacketAsync. The buffer keeps room for the MAC, and nothing is
        /// sent if protection returns null or an empty array.
        /// </summary>
        protected internal async System.Threading.Tasks.Task ReadPayloadAsync(Channel channel, byte[] data, int offset, int count)
        {
            int position = 0;
            int macLength = GetMacLength();
            byte[] buffer;
            if (ServerIv != null)
            {
                buffer = new byte[ServerIv.ToByteArray().Length + channel.MessageCode + 10 + macLength];
            }
            else
            {
                buffer = new byte[channel.MessageCode + 10 + macLength];
            }
            WriteUInt32(ref buffer, channel.HeaderOffset, count + 9);
            position = 4;
            buffer[position++] = (byte)channel.MessageCode;
            WriteNumber(ref buffer, position, channel.RemoteId, SshClient.AlgorithmNames.UInt32Length);
            position += SshClient.AlgorithmNames.UInt32Length;
            WriteUInt32(ref buffer, position, count, SshClient.AlgorithmNames.LengthFieldSize);
            position += SshClient.AlgorithmNames.LengthFieldSize;
            Clock.CopyBytes(data, offset, buffer, position, count);
            buffer = await this.ProtectPacketAsync(channel, buffer);
            if (buffer == null || buffer.Length <= 0)
            {
                return;
            }
            await this.SendRawAsync(buffer);
        }

        protected internal async System.Threading.Tasks.Task<SftpPacket> ParsePacketAsync(byte[] data)
        {
            bool isConnected;
            isConnected = this.connected;
            if (!isConnected)
            {
                await this.EnsureConnectedAsync();
            }
            base.currentRequest = new TransportRequest(13, new SshClient.RequestParameter[] {new SshClient.RequestParameter(31, data)});
            base.currentRequest.SetTimeout(1000);
            base.ExecuteRequest(base.currentRequest);
            base.currentRequest.Complete();
            SftpPacket reply = (SftpPacket)(((IResponseHolder)base.currentRequest).Response.Packet);
            byte messageType = (byte)reply.ReadByte();
            if (messageType != 31)
            {
                throw new SshException(102, AlgorithmNames.UnexpectedReplyText);
            }

            return reply;
        }

        protected internal async System.Threading.Tasks.Task<SftpPacket> ReadMessageTypeAsync(byte messageType)
        {
            bool isConnected;
            isConnected = this.connected;
            if (!isConnected)
            {
                await this.EnsureConnectedAsync();
            }
            this.PrepareRequest('%', messageType);
            base.currentRequest.SetTimeout(1000);
            if (base.currentRequest.PendingCount > 0)
            {
                base.currentRequest.Reset();
            }
            base.ExecuteRequest(base.currentRequest);
            SftpPacket reply = (SftpPacket)(((IResponseHolder)base.currentRequest).Response.Packet);
            if ((byte)reply.ReadByte() != messageType)
            {
                if ((byte)reply.ReadByte() == 2)
                {
                    string reason = ArrayHelper.SubstringFrom(reply.GetText(), reply.GetPosition()).Trim();
                    reason = "The remote host has disconnected unexpectedly: " + reason;
                    throw new SshException(104, reason);
                }
                else
                {
                    throw new SshException(104, "Unexpected Reply");
                }
            }

            return reply;
        }

        /// <summary>
        /// Sends a request and checks the reply type. A reply of 91 drains the response until it
        /// throws (200 ms timeout), then fails with the service-rejected text.
        /// </summary>
        protected internal async System.Threading.Tasks.Task<SftpPacket> ProcessMessageAsync(SftpPacket packet, byte expectedType)
        {
            bool isConnected;
            SftpPacket request;
            request = packet;
            isConnected = this.connected;
            if (!isConnected)
            {
                this.EnsureConnectedAsync();
            }
            else if (Defaults.fIsDesktop)
            {
                ArrayHelper.sleep(0);
            }
            base.currentRequest = new TransportRequest(13, new SshClient.RequestParameter[] {new SshClient.RequestParameter(31, request.ToArray())});
            base.currentRequest.SetTimeout(30000);
            base.ExecuteRequest(base.currentRequest);
            bool unexpected = false;
            byte requestType = (byte)request.ReadByte();
            SftpPacket reply;
            reply = (SftpPacket)(((IResponseHolder)base.currentRequest).Response.Packet);
            byte replyType = (byte)reply.ReadByte();
            if (replyType != expectedType)
            {
                if ((byte)reply.ReadByte() == 91)
                {
                    string message;
                    message = AlgorithmNames.ServiceRejectedText;
                    base.currentRequest.SetTimeout(200);
                    try
                    {
                        this.keepReading = false;
                        while (true)
                        {
                            ((IResponseHolder)base.currentRequest).Response.Drain();
                        }
                    }
                    catch (SshException)
                    {
                    }

                    throw new SshException(AlgorithmNames.ProtocolErrorCode, message);
                }
                else
                {
                    unexpected = true;
                }
            }

            // Request types 96 and 80 trigger a rekey: either because the reply was expected, or
            // because more than rekeyInterval has passed since lastRekeyTime. After the rekey the
            // request is run again and the reply rechecked.
            if ((requestType == 96) || requestType == (byte)80)
            {
                bool wasUnexpected;
                wasUnexpected = unexpected;
                if (!wasUnexpected)
                {
                    await this.RekeyAsync(false);
                }
                double now, elapsed;
                now = ArrayHelper.Now();
                if (lastRekeyTime != 0)
                {
                    elapsed = now - lastRekeyTime;
                    if ((long)ArrayHelper.Truncate(elapsed) > this.rekeyInterval)
                    {
                        await this.RekeyAsync(false);
                    }
                }

                unexpected = false;
                base.currentRequest.SetTimeout(30000);
                base.ExecuteRequest(base.currentRequest);
                reply = (SftpPacket)(((IResponseHolder)base.currentRequest).Response.Packet);
                replyType = (byte)reply.ReadByte();
                if (replyType != expectedType)
                {
                    if ((byte)reply.ReadByte() != (byte)2)
                    {
                        unexpected = true;
                    }
                    else
                    {
                        // Type 2 is reported as a disconnect, with the rest of the reply text as
                        // the reason.
                        string reason = ArrayHelper.SubstringFrom(reply.GetText(), reply.GetPosition()).Trim();
                        reason = "The remote host has disconnected unexpectedly: " + reason;
                        throw new SshException(104, reason);
                    }
                }

                lastRekeyTime = now;
            }

            bool failed;
            failed = unexpected;
            if (failed)
            {
                string message = "The received packet is not an expected response packet (" + ((int)replyType).ToString() + ")";
                throw new SshException(104, message);
            }
            else
            {
                return reply;
            }
        }

        /// <summary>
        /// Like ProcessMessageAsync but expects reply type 21. It then compares the reply type with
        /// the type found in replyData.
        /// </summary>
        protected internal async System.Threading.Tasks.Task<SftpPacket> BuildMessageAsync(SftpPacket packet, byte[] replyData)
        {
            bool isConnected;
            SftpPacket request;
            request = packet;
            isConnected = this.connected;
            if (!isConnected)
            {
                this.EnsureConnectedAsync();
            }
            else if (Defaults.fIsDesktop)
            {
                ArrayHelper.sleep(0);
            }
            base.currentRequest = new TransportRequest(13, new SshClient.RequestParameter[] {new SshClient.RequestParameter(31, request.ToArray())});
            base.currentRequest.SetTimeout(1000);
            base.ExecuteRequest(base.currentRequest);
            bool unexpected = false;
            byte requestType = (byte)request.ReadByte();
            SftpPacket reply;
            reply = (SftpPacket)(((IResponseHolder)base.currentRequest).Response.Packet);
            byte replyType = (byte)reply.ReadByte();
            if (replyType != 21)
            {
                if ((byte)reply.ReadByte() != 91)
                {
                    unexpected = true;
                }
                else
                {
                    string message;
                    message = AlgorithmNames.ServiceRejectedText;
                    base.currentRequest.SetTimeout(200);
                    try
                    {
                        this.keepReading = false;
                        while (true)
                        {
                            ((IResponseHolder)base.currentRequest).Response.Drain();
                        }
                    }
                    catch (SshException)
                    {
                    }

                    throw new SshException(AlgorithmNames.ProtocolErrorCode, message);
                }
            }

            if (unexpected == true)
            {
                base.currentRequest.SetTimeout(1000);
                base.ExecuteRequest(base.currentRequest);
                reply = (SftpPacket)(((IResponseHolder)base.currentRequest).Response.Packet);
                replyType = (byte)reply.ReadByte();
                switch (replyType)
                {
                    case 96:
                        await this.RekeyAsync(false);
                        break;
                    default:
                        break;
                }

            }

            byte expectedType = 0;
            if (replyData != null)
            {
                int dataLength = replyData.Length;
                // The expected type is the byte after the length byte at offset 5 of replyData. It
                // stays 0 if that length is not below the data length or if replyData is null or
                // empty.
                if (replyType == 21 && dataLength > 0)
                {
                    PacketReader reader;
                    reader = new PacketReader(SshClient.AlgorithmNames.UInt32Length);
                    reader.Load(replyData);
                    reader.Position = 5;
                    int length;
                    length = reader.ReadByte();
                    if (length < dataLength)
                    {
                        expectedType = (byte)reader.ReadByte();
                    }
                    else
                    {
                        expectedType = 0;
                    }
                }
            }

            if (expectedType != replyType)
            {
                string message = "The received packet is not an expected response packet (" + ((int)replyType).ToString() + ")";
                throw new SshException(AlgorithmNames.ProtocolErrorCode, message);
            }
            else if (replyType > 91)
            {
                string message = "The remote host sent the following upon closing the connection: ";
                PacketReader reader;
                reader = new PacketReader(AlgorithmNames.UInt32Length);
                reader.Load(replyData);
                reader.Position = 5;
                if (replyType == 97)
                {
                    int reasonCode = reader.ReadByte();
                    message = message + AlgorithmNames.GetDisconnectReason((int)reasonCode);
                }

                byte[] descriptionBytes = reader.ReadBlob();
                string description = AlgorithmNames.DecodeText(descriptionBytes);
                if (description != null)
                {
                    message = message + " - " + description;
                }

                throw new SshException(104, message);
            }
            else
            {
                return reply;
            }
        }

        /// <summary>
        /// Reads and exchanges the version line only once, and only when Settings is empty. A
        /// one-character line is treated as empty, and a read failure leaves remoteVersion as it
        /// was.
        /// </summary>
        protected internal virtual async System.Threading.Tasks.Task NegotiateAsync()
        {
            if (!this.versionExchanged && this.Settings.Count() == 0)
            {
                try
                {
                    StringBuilder line;
                    line = new StringBuilder();
                    await this.ReadLineAsync(20, line);
                    if (line.Length == 1)
                    {
                        line = new StringBuilder();
                    }

                    this.remoteVersion = line.ToString();
                }
                catch
                {
                }

                try
                {
                    await this.ExchangeVersionsAsync(false);
                    this.versionExchanged = true;
                }
                catch (Exception ex)
                {
                    // Any failure during the version exchange is reported as code 104.
                    string message = "The connection was unexpectedly closed: " + SshClient.SshException.GetMessage(ex);
                    throw new SshException(104, message);
                }
            }
        }

        protected internal async System.Threading.Tasks.Task HandshakeAsync()
        {
            await this.WriteBufferAsync(null, 0);
        }

        protected internal async System.Threading.Tasks.Task DisconnectAsync2()
        {
            await ((ISessionInfo)this).TurnOffIdleTimeout();
        }

        public void SetSessionId(byte[] hostKey)
        {
            this.PendingCompression = hostKey;
        }

        public PublicKeyBlob GetDhPublicA()
        {
            return this.ServerMacKey;
        }

        public PublicKeyBlob GetDhPublicB()
        {
            return this.ClientIv;
        }

        public void SetDhPrivateExponentHex(string hex)
        {
            this.SetDhPrivateExponent(new PublicKeyBlob(hex, 16));
            return;
        }

        public string GetDhPrivateExponentHex()
        {
            if (this.ClientMacKey != null)
            {
                return this.ClientMacKey.ToRadixString(16);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Loads the prime p (ClientCipherKey) and generator 2 (ServerCipherKey) for the negotiated
        /// mechanism and picks the hash for H. It then makes a random private exponent of bits/8
        /// bytes, for example 256 bytes for a 2048-bit group, and sends the public value.
        /// </summary>
        public void InitDhGroup()
        {
            int bits = 0;
            try
            {
                if (GssMechanism.Equals(SshClient.AlgorithmNames.DhGroup1Sha1))
                {
                    this.ClientCipherKey = new PublicKeyBlob("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF", 16);
                    this.ServerCipherKey = new PublicKeyBlob("2", 10);
                    bits = 1024;
                    NegotiatedKex = CipherFactory.CreateHash("SHA1");
                }
                else if (GssMechanism.Equals(SshClient.AlgorithmNames.DhGroup14Sha1) || GssMechanism.Equals(SshClient.AlgorithmNames.DhGroup14Sha1Alt))
                {
                    this.ClientCipherKey = new PublicKeyBlob("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF", 16);
                    this.ServerCipherKey = new PublicKeyBlob("2", 10);
                    bits = 2048;
                    NegotiatedKex = CipherFactory.CreateHash("SHA1");
                }
                else if (GssMechanism.Equals(SshClient.AlgorithmNames.DhGroup14Sha256) || GssMechanism.Equals(SshClient.AlgorithmNames.DhGroup14Sha256Alt))
                {
                    this.ClientCipherKey = new PublicKeyBlob("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF", 16);
                    this.ServerCipherKey = new PublicKeyBlob("2", 10);
                    bits = 2048;
                    NegotiatedKex = CipherFactory.CreateHash("SHA256");
                }
                else if (GssMechanism.Equals(SshClient.AlgorithmNames.DhGroup16Sha512) || GssMechanism.Equals(SshClient.AlgorithmNames.DhGroup16Sha512Alt))
                {
                    this.ClientCipherKey = new PublicKeyBlob("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934063199FFFFFFFFFFFFFFFF", 16);
                    this.ServerCipherKey = new PublicKeyBlob("2", 10);
                    bits = 4096;
                    NegotiatedKex = CipherFactory.CreateHash("SHA512");
                }
                else if (GssMechanism.Equals(SshClient.AlgorithmNames.DhGroup18Sha512))
                {
                    this.ClientCipherKey = new PublicKeyBlob("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C93402849236C3FAB4D27C7026C1D4DCB2602646DEC9751E763DBA37BDF8FF9406AD9E530EE5DB382F413001AEB06A53ED9027D831179727B0865A8918DA3EDBEBCF9B14ED44CE6CBACED4BB1BDB7F1447E6CC254B332051512BD7AF426FB8F401378CD2BF5983CA01C64B92ECF032EA15D1721D03F482D7CE6E74FEF6D55E702F46980C82B5A84031900B1C9E59E7C97FBEC7E8F323A97A7E36CC88BE0F1D45B7FF585AC54BD407B22B4154AACC8F6D7EBF48E1D814CC5ED20F8037E0A79715EEF29BE32806A1D58BB7C5DA76F550AA3D8A1FBFF0EB19CCB1A313D55CDA56C9EC2EF29632387FE8D76E3C0468043E8F663F4860EE12BF2D5B0B7474D6E694F91E6DBE115974A3926F12FEE5E438777CB6A932DF8CD8BEC4D073B931BA3BC832B68D9DD300741FA7BF8AFC47ED2576F6936BA424663AAB639C5AE4F5683423B4742BF1C978238F16CBE39D652DE3FDB8BEFC848AD922222E04A4037C0713EB57A81A23F0C73473FC646CEA306B4BCBC8862F8385DDFA9D4B7FA2C087E879683303ED5BDD3A062B3CF5B3A278A66D2A13F83F44F82DDF310EE074AB6A364597E899A0255DC164F31CC50846851DF9AB48195DED7EA1B1D510BD7EE74D73FAF36BC31ECFA268359046F4EB879F924009438B481C6CD7889A002ED5EE382BC9190DA6FC026E479558E4475677E9AA9E3050E2765694DFC81F56E880B96E7160C980DD98EDD3DFFFFFFFFFFFFFFFFF", 16);
                    this.ServerCipherKey = new PublicKeyBlob("2", 10);
                    bits = 8192;
                    NegotiatedKex = CipherFactory.CreateHash("SHA512");
                }
                else if (GssMechanism.Equals(SshClient.AlgorithmNames.DhGexSha1) || GssMechanism.Equals(SshClient.AlgorithmNames.DhGexSha256) || GssMechanism.Equals(SshClient.AlgorithmNames.DhGexSha1Alt))
                {
                    // Group exchange picks the first entry in GroupSizes that is at least
                    // PreferredGroupSize. If none is large enough, a preference below 1024 gets
                    // the first entry and anything else gets the last.
                    int groupIndex, index;
                    groupIndex = -1;
                    for (index = 0; index < SshClient.AlgorithmNames.GroupSizes.Length; index++)
                    {
                        if (SshClient.AlgorithmNames.GroupSizes[index] >= PreferredGroupSize)
                        {
                            groupIndex = index;
                            break;
                        }
                    }

                    if (groupIndex < 0)
                    {
                        if (PreferredGroupSize < 1024)
                        {
                            groupIndex = 0;
                        }
                        else
                        {
                            groupIndex = SshClient.AlgorithmNames.GroupSizes.Length - 1;
                        }
                    }

                    // FIPS mode steps down to a group of at most 4096 bits. This assumes
                    // GroupSizes is in ascending order.
                    while (Defaults.fIsFIPSApproved == true && SshClient.AlgorithmNames.GroupSizes[groupIndex] > 4096)
                    {
                        groupIndex--;
                    }

                    this.ClientCipherKey = new PublicKeyBlob(SshClient.AlgorithmNames.GroupPrimes[groupIndex], 16);
                    this.ServerCipherKey = new PublicKeyBlob("2", 10);
                    // For group exchange the bit count comes from the chosen prime, so the
                    // exponent length follows the group.
                    bits = this.ClientCipherKey.BitLength();
                    try
                    {
                        if (GssMechanism.Equals(SshClient.AlgorithmNames.DhGexSha256))
                        {
                            NegotiatedKex = CipherFactory.CreateHash("SHA256");
                        }
                        else
                        {
                            NegotiatedKex = CipherFactory.CreateHash("SHA1");
                        }
                    }
                    catch (CryptographicException ex)
                    {
                        string message = "Cannot set diffie-hellman group: " + SshClient.SshException.GetMessage(ex);
                        throw new SshException(1034, message);
                    }
                }
            }
            catch (CryptographicException ex)
            {
                string message = "Cannot generate X: " + SshClient.SshException.GetMessage(ex);
                throw new SshException(1006, message);
            }
            this.SetDhPrivateExponent(new PublicKeyBlob(1, CipherFactory.GetRandomBytes(bits / 8)));
        }

        /// <summary>
        /// Stores x and sends e = g^x mod p. The exponent must be set after the group, because p
        /// and g are read here.
        /// </summary>
        public void SetDhPrivateExponent(PublicKeyBlob exponent)
        {
            this.ClientMacKey = exponent;
            this.SendPacket(ServerCipherKey.ModPow(ClientMacKey, ClientCipherKey));
        }

        protected internal virtual async System.Threading.Tasks.Task HandleKexMessageAsync(SftpPacket packet)
        {
            ((ISessionInfo)this).Counters.Set("11", (packet.ToArray().Length - 1).ToString());
            await this.ProcessKexInitAsync(packet.ToArray());
        }

        public void SetFirstKexFollows(bool follows)
        {
            this.firstKexFollows = follows;
        }

        public bool GetFirstKexFollows()
        {
            return this.firstKexFollows;
        }

        public void SetSequenceNumber(long sequence)
        {
            this.sequenceNumber = sequence;
        }

        public long GetSequenceNumber()
        {
            return this.sequenceNumber;
        }

        /// <summary>
        /// Drops any text before the first "SSH-" (matched case-insensitively). A banner that
        /// starts with it, or lacks it, is returned unchanged.
        /// </summary>
        private string TrimVersionBanner(string banner)
        {
            int start;
            start = banner.ToUpper(CultureInfo.InvariantCulture).IndexOf("SSH-", StringComparison.Ordinal);
            if (start > 0)
            {
                return ArrayHelper.SubstringFrom(banner, start);
            }
            else
            {
                return banner;
            }
        }

        /// <summary>
        /// Builds the exchange hash H along a FIPS path. For non-Curve25519 exchanges, ResetState2
        /// may fail, and then the shared secret is computed here from the DH values and never
        /// stored in ServerIv. computed records which of the two paths was taken.
        /// </summary>
        protected internal void ComputeKeyExchange()
        {
            bool isCurveKex;
            isCurveKex = AlgorithmNames.IsCurve25519Kex(this.GssMechanism);
            bool computed = true;
            if (isCurveKex)
            {
                this.ResetState2();
            }
            else
            {
                try
                {
                    this.ResetState2();
                }
                catch
                {
                    computed = false;
                }

                if (computed == false)
                {
                    SshClient.PublicKeyBlob secret;
                    if (base.IsServer())
                    {
                        secret = ClientIv.ModPow(ClientMacKey, ClientCipherKey);
                        this.SharedSecretLength = secret.ToByteArray().Length;
                        // A secret whose encoded length is 7 mod 8 is rejected. The server side
                        // throws; the client side below keeps picking a new group and exponent
                        // until the length is acceptable.
                        if (this.SharedSecretLength % 8 == 7)
                        {
                            throw new SshException(1200, "key length mod 8 equals 7");
                        }
                    }
                    else
                    {
                        secret = ServerMacKey.ModPow(ClientMacKey, ClientCipherKey);
                        this.SharedSecretLength = secret.ToByteArray().Length;
                        // InitDhGroup also sends a new public value, so each retry replaces the
                        // exponent the peer sees.
                        while (this.SharedSecretLength % 8 == 7)
                        {
                            this.InitDhGroup();
                            secret = ServerMacKey.ModPow(ClientMacKey, ClientCipherKey);
                            this.SharedSecretLength = secret.ToByteArray().Length;
                        }

                    }

                }

            }

            SftpPacket hashData = new SftpPacket();
            hashData.WriteString(this.TrimVersionBanner(this.ClientLanguageTag));
            hashData.WriteString(this.TrimVersionBanner(this.ServerLanguageTag));
            hashData.WriteBlob(this.ClientCompressionContext);
            hashData.WriteBlob(this.ServerCompressionContext);
            hashData.WriteBlob(this.PendingCompression);
            // The field order must match the peer's exactly: versions, both KEXINIT payloads, host
            // key, then the exchange-specific fields. One field out of place gives a different H,
            // and signature checks fail.
            if (AlgorithmNames.IsGroupExchange(this.GssMechanism))
            {
                // With the legacy group request, only the preferred size was sent, so min and max
                // are left out of the hash as well.
                if (!UseLegacyGroupRequest)
                {
                    hashData.WriteInt(this.MinGroupSize);
                }

                hashData.WriteInt(this.PreferredGroupSize);
                if (!UseLegacyGroupRequest)
                {
                    hashData.WriteInt(this.ReceiveBufferLimit);
                }

                hashData.WriteBlob(this.ClientCipherKey.ToByteArray());
                hashData.WriteBlob(this.ServerCipherKey.ToByteArray());
                hashData.WriteBlob(this.ServerMacKey.ToByteArray());
                hashData.WriteBlob(this.ClientIv.ToByteArray());
                if (computed)
                {
                    hashData.WriteBlob(this.ServerIv.ToByteArray());
                }
                else
                {
                    // Without a stored secret, only K's length and pad byte are written here. The
                    // native hash inserts the secret itself.
                    hashData.WriteInt(this.SharedSecretLength);
                    if ((this.SharedSecretLength % 8) == 1)
                    {
                        hashData.WriteByte(0);
                    }

                }

            }
            else if (isCurveKex)
            {
                hashData.WriteBlob(this.ClientEphemeralKey);
                hashData.WriteBlob(this.ServerEphemeralKey);
                hashData.WriteBlob(this.ServerIv.ToByteArray());
            }
            else
            {
                hashData.WriteBlob(this.ServerMacKey.ToByteArray());
                hashData.WriteBlob(this.ClientIv.ToByteArray());
                if (computed)
                {
                    hashData.WriteBlob(this.ServerIv.ToByteArray());
                }
                else
                {
                    hashData.WriteInt(this.SharedSecretLength);
                    if ((this.SharedSecretLength % 8) == 1)
                    {
                        hashData.WriteByte(0);
                    }

                }

            }

            try
            {
                if (isCurveKex | computed)
                {
                    NegotiatedHostKey = NegotiatedKex.ComputeHash(hashData.ToArray());
                }
                else
                {
                    if (base.IsServer())
                    {
                        NegotiatedHostKey = SshClient.NativeKexHash.Compute(this.ClientIv, this.ServerMacKey, this.ClientMacKey, this.ClientCipherKey, this.ServerCipherKey, SshClient.KexHashMode.Default, this.GetHashName(this.NegotiatedKex), hashData.ToArray(), null);
                    }
                    else
                    {
                        NegotiatedHostKey = SshClient.NativeKexHash.Compute(this.ServerMacKey, this.ClientIv, this.ClientMacKey, this.ClientCipherKey, this.ServerCipherKey, SshClient.KexHashMode.Default, this.GetHashName(this.NegotiatedKex), hashData.ToArray(), null);
                    }

                }

            }
            catch (CryptographicException ex)
            {
                string message = "Failed to generate exchange hash: " + SshClient.SshException.GetMessage(ex);
                throw new SshException(1011, message);
            }

            // The session id is the first exchange hash and is kept across later key exchanges.
            // Only the first computation fills it.
            if (this.NegotiatedCipher == null)
            {
                this.NegotiatedCipher = this.NegotiatedHostKey;
            }

            return;
        }

        /// <summary>
        /// Maps the hash object to the name the native exchange hash expects. Any type not listed
        /// here becomes "UNKNOWN".
        /// </summary>
        private string GetHashName(System.Security.Cryptography.HashAlgorithm hash)
        {
            if (hash is System.Security.Cryptography.SHA1 || hash is Sha1Wrapper)
            {
                return "SHA1";
            }
            else if (hash is System.Security.Cryptography.SHA256 || hash is Sha256Wrapper)
            {
                return "SHA256";
            }
            else if (hash is System.Security.Cryptography.SHA384 || hash is Sha384Wrapper)
            {
                return "SHA384";
            }
            else if (hash is System.Security.Cryptography.SHA512 || hash is Sha512Wrapper)
            {
                return "SHA512";
            }
            else
            {
                return "UNKNOWN";
            }

        }

        /// <summary>
        /// Computes the exchange hash H from the session state. In FIPS mode it delegates to
        /// ComputeKeyExchange so the shared secret can stay native.
        /// </summary>
        protected internal void ComputeExchangeHash()
        {
            if (Defaults.fIsFIPSApproved)
            {
                this.ComputeKeyExchange();
                return;
            }

            this.ResetState2();
            SshClient.SftpPacket hashData = new SshClient.SftpPacket();
            hashData.WriteString(this.TrimVersionBanner(this.ClientLanguageTag));
            hashData.WriteString(this.TrimVersionBanner(this.ServerLanguageTag));
            hashData.WriteBlob(this.ClientCompressionContext);
            hashData.WriteBlob(this.ServerCompressionContext);
            // For GSS key exchange without a host key, an empty blob stands in its place, so the
            // field count still matches the peer's.
            if (AlgorithmNames.IsGssKex(this.GssMechanism) && (this.PendingCompression == null))
            {
                hashData.WriteBlob(Defaults.Empty);
            }
            else
            {
                hashData.WriteBlob(this.PendingCompression);
            }

            if (AlgorithmNames.IsGroupExchange(this.GssMechanism))
            {
                if (!UseLegacyGroupRequest)
                {
                    hashData.WriteInt(this.MinGroupSize);
                }

                hashData.WriteInt(this.PreferredGroupSize);
                if (!UseLegacyGroupRequest)
                {
                    hashData.WriteInt(this.ReceiveBufferLimit);
                }

                hashData.WriteBlob(this.ClientCipherKey.ToByteArray());
                hashData.WriteBlob(this.ServerCipherKey.ToByteArray());
                hashData.WriteBlob(this.ServerMacKey.ToByteArray());
                hashData.WriteBlob(this.ClientIv.ToByteArray());
                hashData.WriteBlob(this.ServerIv.ToByteArray());
            }
            else if (AlgorithmNames.IsCurve25519Kex(this.GssMechanism) || AlgorithmNames.IsEcdhKex(this.GssMechanism))
            {
                hashData.WriteBlob(this.ClientEphemeralKey);
                hashData.WriteBlob(this.ServerEphemeralKey);
                hashData.WriteBlob(this.ServerIv.ToByteArray());
            }
            else
            {
                hashData.WriteBlob(this.ServerMacKey.ToByteArray());
                hashData.WriteBlob(this.ClientIv.ToByteArray());
                hashData.WriteBlob(this.ServerIv.ToByteArray());
            }

            try
            {
                this.NegotiatedHostKey = this.NegotiatedKex.ComputeHash(hashData.ToArray());
            }
            catch (CryptographicException ex)
            {
                string message;
                message = "Failed to generate exchange hash: " + SshClient.SshException.GetMessage(ex);
                throw new SshException(1011, message);
            }

            if (this.NegotiatedCipher == null)
            {
                this.NegotiatedCipher = this.NegotiatedHostKey;
            }

            return;
        }

        /// <summary>
        /// Computed lazily on first use. Later calls return the cached hash until NegotiatedHostKey
        /// is cleared.
        /// </summary>
        public byte[] GetExchangeHash()
        {
            if (this.NegotiatedHostKey == null)
            {
                this.ComputeExchangeHash();
            }

            return this.NegotiatedHostKey;
        }

        public byte[] GetSessionId()
        {
            if (this.NegotiatedCipher == null)
            {
                this.ComputeExchangeHash();
            }

            return this.NegotiatedCipher;
        }

        /// <summary>
        /// Each key is derived with its own letter: 'A' and 'B' are the client-to-server and
        /// server-to-client IVs, 'C' and 'D' the cipher keys, 'E' and 'F' the integrity keys. Both
        /// peers use the same letters, so swapping any two gives keys the server will not match.
        /// </summary>
        protected internal void DeriveKeys()
        {
            this.ClientToServerIv = this.DeriveKey('A', AlgorithmKeySizes.GetCipherBlockSize(this.ClientEncryption));
            this.ClientToServerKey = this.DeriveKey('C', AlgorithmKeySizes.GetCipherKeySize(this.ClientEncryption));
            // AEAD ciphers authenticate packets themselves, so no integrity key is derived for
            // them and the old integrity key field is left as it was.
            if (!IsAeadCipher(this.ClientEncryption))
            {
                this.ClientToServerIntegrityKey = this.DeriveKey('E', AlgorithmKeySizes.GetMacKeySize(this.ClientMac, this.isAuthenticated));
            }

            this.ServerToClientIv = this.DeriveKey('B', AlgorithmKeySizes.GetCipherBlockSize(this.ServerEncryption));
            this.ServerToClientKey = this.DeriveKey('D', AlgorithmKeySizes.GetCipherKeySize(this.ServerEncryption));
            if (!IsAeadCipher(this.ServerEncryption))
            {
                this.ServerToClientIntegrityKey = this.DeriveKey('F', AlgorithmKeySizes.GetMacKeySize(this.ServerMac, this.isAuthenticated));
            }

            return;
        }

        /// <summary>
        /// Same derivation as DeriveKey. When ServerIv is null, the shared secret exists only in
        /// the native hash. Only its length (plus a zero pad byte when length % 8 == 1) is passed
        /// as secretData, and the native call puts the secret in front of hashInput.
        /// </summary>
        private byte[] DeriveKeyWithHash(char letter, int length)
        {
            bool hasSecret;
            hasSecret = this.ServerIv != null;
            byte[] secret = null;
            SshClient.SftpPacket secretData;
            secretData = new SshClient.SftpPacket();
            try
            {
                byte[] key;
                key = new byte[length];
                byte[] exchangeHash = this.GetExchangeHash();
                SshClient.SftpPacket hashInput;
                hashInput = new SshClient.SftpPacket();
                // With a secret, K goes into hashInput here. Without one, K must not appear in
                // hashInput, because the native call adds it.
                if (hasSecret)
                {
                    secret = this.ServerIv.ToByteArray();
                    hashInput.WriteBlob(secret);
                }
                else
                {
                    secretData.WriteInt(this.SharedSecretLength);
                    if ((this.SharedSecretLength % 8) == 1)
                    {
                        secretData.WriteByte(0);
                    }

                }

                hashInput.WriteRaw(exchangeHash);
                hashInput.AppendByte((byte)letter);
                hashInput.WriteRaw(this.NegotiatedCipher);
                byte[] digest = null;
                if (hasSecret)
                {
                    digest = this.NegotiatedKex.ComputeHash(hashInput.ToArray());
                }
                else
                {
                    if (base.IsServer())
                    {
                        digest = SshClient.NativeKexHash.Compute(this.ClientIv, this.ServerMacKey, this.ClientMacKey, this.ClientCipherKey, this.ServerCipherKey, SshClient.KexHashMode.Default, this.GetHashName(this.NegotiatedKex), secretData.ToArray(), hashInput.ToArray());
                    }
                    else
                    {
                        digest = SshClient.NativeKexHash.Compute(this.ServerMacKey, this.ClientIv, this.ClientMacKey, this.ClientCipherKey, this.ServerCipherKey, SshClient.KexHashMode.Default, this.GetHashName(this.NegotiatedKex), secretData.ToArray(), hashInput.ToArray());
                    }
                }

                int filled;
                filled = Math.Min(digest.Length, length);
                Clock.CopyArray(digest, 0, key, 0, filled);
                while (filled < key.Length)
                {
                    hashInput = new SshClient.SftpPacket();
                    if (hasSecret)
                    {
                        hashInput.WriteBlob(secret);
                    }

                    hashInput.WriteRaw(exchangeHash);
                    hashInput.WriteRange(key, 0, filled);
                    if (hasSecret)
                    {
                        digest = this.NegotiatedKex.ComputeHash(hashInput.ToArray());
                    }
                    else
                    {
                        if (base.IsServer())
                        {
                            digest = SshClient.NativeKexHash.Compute(this.ClientIv, this.ServerMacKey, this.ClientMacKey, this.ClientCipherKey, this.ServerCipherKey, SshClient.KexHashMode.Default, this.GetHashName(this.NegotiatedKex), secretData.ToArray(), hashInput.ToArray());
                        }
                        else
                        {
                            digest = SshClient.NativeKexHash.Compute(this.ServerMacKey, this.ClientIv, this.ClientMacKey, this.ClientCipherKey, this.ServerCipherKey, SshClient.KexHashMode.Default, this.GetHashName(this.NegotiatedKex), secretData.ToArray(), hashInput.ToArray());
                        }
                    }

                    SshClient.Clock.CopyArray(digest, 0, key, filled, Math.Min(length - filled, digest.Length));
                    filled += digest.Length;
                }

                return key;
            }
            catch (CryptographicException ex)
            {
                string message = "Failed to calculate key '" + letter.ToString() + "': " + SshClient.SshException.GetMessage(ex);
                throw new SshException(1012, message);
            }

        }

        /// <summary>
        /// Derives one session key as HASH(K || H || letter || session id). While the key is still
        /// short, it appends HASH(K || H || key so far). With SHA-1 (20-byte digest) and length 32,
        /// the first digest fills bytes 0-19 and one more round fills bytes 20-31.
        /// </summary>
        public byte[] DeriveKey(char letter, int length)
        {
            // In FIPS mode, every exchange except Curve25519 goes through the variant that can
            // leave the shared secret inside the native hash.
            if (Defaults.fIsFIPSApproved && !AlgorithmNames.IsCurve25519Kex(this.GssMechanism))
            {
                return this.DeriveKeyWithHash(letter, length);
            }

            try
            {
                byte[] key;
                key = new byte[length];
                byte[] exchangeHash = this.GetExchangeHash();
                byte[] secret;
                secret = this.ServerIv.ToByteArray();
                SshClient.SftpPacket hashInput;
                hashInput = new SshClient.SftpPacket();
                // K is written as a length-prefixed blob, but H, the letter and the session id are
                // written raw. The peer hashes the same bytes, so this layout must not change.
                hashInput.WriteBlob(secret);
                hashInput.WriteRaw(exchangeHash);
                hashInput.AppendByte((byte)letter);
                hashInput.WriteRaw(this.NegotiatedCipher);
                byte[] digest = this.NegotiatedKex.ComputeHash(hashInput.ToArray());
                int filled;
                filled = Math.Min(digest.Length, length);
                System.Array.Copy(digest, 0, key, 0, filled);
                while (filled < key.Length)
                {
                    hashInput = new SshClient.SftpPacket();
                    hashInput.WriteBlob(secret);
                    hashInput.WriteRaw(exchangeHash);
                    hashInput.WriteRange(key, 0, filled);
                    digest = this.NegotiatedKex.ComputeHash(hashInput.ToArray());
                    System.Array.Copy(digest, 0, key, filled, Math.Min(length - filled, digest.Length));
                    // filled can pass length on the last round (20 + 20 = 40 for a 32-byte key).
                    // The copy above is clamped, and the loop stops once filled reaches
                    // key.Length.
                    filled += digest.Length;
                }

                return key;
            }
            catch (CryptographicException ex)
            {
                string message = "Failed to calculate key '" + letter.ToString() + "': " + SshClient.SshException.GetMessage(ex);
                throw new SshException(1012, message);
            }

        }

        protected internal void SetupEncryption(string cipherName, byte[] iv, byte[] key, string macName, byte[] macKey, string compression)
        {
            try
            {
                this.encryptIv = null;
                this.encryptor = this.CreateCipherTransform(cipherName, 1, key, iv);
                this.ClientBlockSize = CipherFactory.GetBlockSize(this.encryptor);
                // The first 1536 bytes of arcfour keystream are thrown away, and the peer does the
                // same. Skipping this desynchronizes the stream.
                if (cipherName.Equals("arcfour128") || cipherName.Equals("arcfour256"))
                {
                    try
                    {
                        this.encryptor.TransformBlock(new byte[1536], 0, 1536, new byte[1536], 0);
                    }
                    catch (System.Exception)
                    {
                    }
                }

                if (macName.Equals("none"))
                {
                    this.ServerHostKey = null;
                    this.RekeyCount = 0;
                }
                else
                {
                    string[] parts;
                    // MAC names are split on '-' and the first two parts are joined, so
                    // "hmac-sha1" becomes "hmacsha1". For "hmac-sha2-512" the join gives
                    // "hmacsha2", which is then remapped to "hmacsha512"; a missing size defaults
                    // to 256.
                    parts = SshClient.ArrayHelper.Split(macName, "-");
                    string hmacName;
                    hmacName = SshClient.ArrayHelper.Join("", parts, 0, 2);
                    if (hmacName.Equals("hmacsha2"))
                    {
                        if ((parts.Length < 3) || parts[2].Equals("256"))
                        {
                            hmacName = "hmacsha256";
                        }
                        else
                        {
                            hmacName = "hmacsha" + parts[2];
                        }

                    }

                    this.ServerKeysReceived = parts[parts.Length - 1].Equals("etm@openssh.com");
                    this.ServerHostKey = null;
                    this.encryptUmac = null;
                    if (hmacName.StartsWith("umac", StringComparison.Ordinal))
                    {
                        if (Defaults.fIsFIPSApproved)
                        {
                            throw new System.Security.Cryptography.CryptographicException("UMAC algorithm is not supported in FIPS compliant mode.");
                        }

                        // RekeyCount holds the MAC length in bits here and is turned into bytes
                        // below. For example, umac-64 gives 64 / 8 = 8 bytes.
                        this.RekeyCount = (hmacName.StartsWith("umac64", StringComparison.Ordinal)) ? 64 : 128;
                        this.encryptUmac = new NativeRsa();
                        this.encryptUmac.Initialize(macKey, this.RekeyCount);
                    }
                    else
                    {
                        if (SshClient.CryptoProviders.GetDefault() is FipsProvider)
                        {
                            try
                            {
                                this.ServerHostKey = CipherFactory.CreateFipsHmac(hmacName, true);
                            }
                            catch (System.Exception)
                            {
                            }
                        }

                        if (this.ServerHostKey == null)
                        {
                            this.ServerHostKey = CipherFactory.CreateHmac(hmacName);
                        }

                        CipherFactory.SetHmacKey(this.ServerHostKey, macKey);
                        this.RekeyCount = CipherFactory.GetHashSize(this.ServerHostKey);
                    }

                    int truncatedAt;
                    truncatedAt = macName.IndexOf("-96", StringComparison.Ordinal);
                    if (truncatedAt > -1)
                    {
                        // A "-96" name truncates the MAC to 96 bits, which is 12 bytes after the
                        // division below.
                        this.RekeyCount = 96;
                    }

                    this.RekeyCount /= 8;
                }

                if (compression.Equals("zlib"))
                {
                    this.KeyExchangeState = new DecompressorState();
                    // zlib needs a state object plus a 64 KiB work buffer. Both are cleared when
                    // compression is off.
                    this.DefaultWindowSize = new byte[65536];
                }
                else
                {
                    this.KeyExchangeState = null;
                    this.DefaultWindowSize = null;
                }

                this.isRekeying = false;
            }
            catch (CryptographicException ex)
            {
                string message;
                message = "Error calculating encryption keyset: " + SshClient.SshException.GetMessage(ex);
                throw new SshException(1006, message);
            }

        }

        /// <summary>
        /// direction 0 builds the inbound (decrypting) transform and 1 the outbound one. The
        /// per-direction counter or nonce is kept in encryptedBuffer (inbound) or encryptIv
        /// (outbound).
        /// </summary>
        protected internal ICryptoTransform CreateCipherTransform(string cipherName, int direction, byte[] key, byte[] iv)
        {
            System.Security.Cryptography.SymmetricAlgorithm algorithm;
            algorithm = null;
            bool isCounterMode;
            isCounterMode = false;
            byte[] transformIv;
            transformIv = iv;
            if (cipherName.EndsWith("-gcm@openssh.com", StringComparison.Ordinal) && cipherName.StartsWith("aes", StringComparison.Ordinal))
            {
                if (direction == 0)
                {
                    this.encryptedBuffer = (byte[])iv.Clone();
                }
                else
                {
                    this.encryptIv = (byte[])iv.Clone();
                }

                return new SshClient.PacketCipher(key, transformIv, 128, direction != 0, false);
            }
            else if (cipherName.ToLower(CultureInfo.InvariantCulture).Equals("chacha20-poly1305@openssh.com"))
            {
                if (Defaults.fIsFIPSApproved)
                {
                    throw new SshException(702, "Could not create symmetric algorithm: " + cipherName + ". Not supported in FIPS mode.");
                }

                if (direction == 0)
                {
                    // chacha20-poly1305 uses only the low 32 bits of the packet sequence number as
                    // its per-direction state.
                    this.encryptedBuffer = SshClient.ArrayHelper.EncodeUInt32(this.IncomingSequence & (0xffffffffL));
                }
                else
                {
                    this.encryptIv = SshClient.ArrayHelper.EncodeUInt32(this.PacketSequence & (0xffffffffL));
                }

                return new SshClient.PacketCipher(key, transformIv, 128, direction != 0, true);
            }
            else
            {
                if (cipherName.EndsWith("-ctr", StringComparison.Ordinal))
                {
                    // The "-ctr" suffix is 4 characters, so "aes128-ctr" becomes "aes128". Counter
                    // mode is built on ECB with no IV, and the counter starts from the cloned IV.
                    cipherName = SshClient.ArrayHelper.SubstringRange(cipherName, 0, cipherName.Length - 4);
                    if (SshClient.CryptoProviders.GetDefault() is FipsProvider)
                    {
                        try
                        {
                            algorithm = CipherFactory.CreateFipsCipher(cipherName, 2);
                        }
                        catch (System.Exception)
                        {
                        }
                    }

                    if (algorithm == null)
                    {
                        algorithm = CipherFactory.CreateCipher(cipherName);
                    }

                    CipherFactory.SetCipherMode(algorithm, System.Security.Cryptography.CipherMode.ECB);
                    transformIv = null;
                    isCounterMode = true;
                }
                else
                {
                    if (SshClient.CryptoProviders.GetDefault() is FipsProvider)
                    {
                        try
                        {
                            algorithm = CipherFactory.CreateFipsCipher(cipherName, 2);
                        }
                        catch (System.Exception)
                        {
                        }
                    }

                    if (algorithm == null)
                    {
                        algorithm = CipherFactory.CreateCipher(cipherName);
                    }

                    CipherFactory.SetCipherMode(algorithm, System.Security.Cryptography.CipherMode.CBC);
                }

                CipherFactory.SetPadding(algorithm, System.Security.Cryptography.PaddingMode.None);
                if (direction == 0)
                {
                    if (isCounterMode)
                    {
                        this.encryptedBuffer = (byte[])iv.Clone();
                        // CTR decryption also uses an encryptor, because the keystream is produced
                        // by encrypting the counter in both directions.
                        return algorithm.CreateEncryptor(key, transformIv);
                    }
                    else
                    {
                        this.encryptedBuffer = null;
                        return algorithm.CreateDecryptor(key, transformIv);
                    }

                }
                else
                {
                    if (isCounterMode)
                    {
                        this.encryptIv = (byte[])iv.Clone();
                    }
                    else
                    {
                        this.encryptIv = null;
                    }

                    return algorithm.CreateEncryptor(key, transformIv);
                }

            }

        }

        /// <summary>
        /// Mirror of SetupEncryption for the inbound direction. BytesSent holds the inbound MAC
        /// length in bytes, and LocalWindowSize is sized to hold one received MAC.
        /// </summary>
        protected internal void SetupDecryption(string cipherName, byte[] iv, byte[] key, string macName, byte[] macKey, string compression)
        {
            try
            {
                this.encryptedBuffer = null;
                this.decryptor = this.CreateCipherTransform(cipherName, 0, key, iv);
                this.blockSize = CipherFactory.GetBlockSize(this.decryptor);
                if (cipherName.Equals("arcfour128") || cipherName.Equals("arcfour256"))
                {
                    try
                    {
                        this.decryptor.TransformBlock(new byte[1536], 0, 1536, new byte[1536], 0);
                    }
                    catch (System.Exception)
                    {
                    }
                }

                if (macName.Equals("none"))
                {
                    this.SharedSecret = null;
                    this.BytesSent = 0;
                }
                else
                {
                    string[] parts;
                    parts = SshClient.ArrayHelper.Split(macName, "-");
                    string hmacName;
                    hmacName = SshClient.ArrayHelper.Join("", parts, 0, 2);
                    if (hmacName.Equals("hmacsha2"))
                    {
                        if ((parts.Length < 3) || parts[2].Equals("256"))
                        {
                            hmacName = "hmacsha256";
                        }
                        else
                        {
                            hmacName = "hmacsha" + parts[2];
                        }

                    }

                    this.ClientKeysSent = parts[parts.Length - 1].Equals("etm@openssh.com");
                    this.SharedSecret = null;
                    this.decryptUmac = null;
                    if (hmacName.StartsWith("umac", StringComparison.Ordinal))
                    {
                        if (Defaults.fIsFIPSApproved)
                        {
                            throw new System.Security.Cryptography.CryptographicException("UMAC algorithm is not supported in FIPS compliant mode.");
                        }

                        this.BytesSent = (hmacName.StartsWith("umac64", StringComparison.Ordinal)) ? 64 : 128;
                        this.decryptUmac = new NativeRsa();
                        this.decryptUmac.Initialize(macKey, this.BytesSent);
                    }
                    else
                    {
                        if (SshClient.CryptoProviders.GetDefault() is FipsProvider)
                        {
                            try
                            {
                                this.SharedSecret = CipherFactory.CreateFipsHmac(hmacName, true);
                            }
                            catch (System.Exception)
                            {
                            }
                        }

                        if (this.SharedSecret == null)
                        {
                            this.SharedSecret = CipherFactory.CreateHmac(hmacName);
                        }

                        CipherFactory.SetHmacKey(this.SharedSecret, macKey);
                        this.BytesSent = CipherFactory.GetHashSize(this.SharedSecret);
                    }

                    int truncatedAt;
                    truncatedAt = macName.IndexOf("-96", StringComparison.Ordinal);
                    if (truncatedAt > -1)
                    {
                        this.BytesSent = 96;
                    }

                    this.BytesSent /= 8;
                }

                // With MAC "none", BytesSent is 0 here, so the buffer is empty.
                this.LocalWindowSize = new byte[this.BytesSent];
                if (compression.Equals("zlib"))
                {
                    this.CipherState = new CompressorState();
                    this.InitialWindowSize = new byte[65536];
                }
                else
                {
                    this.CipherState = null;
                    this.InitialWindowSize = null;
                }

                this.ReadingRemote = false;
            }
            catch (CryptographicException ex)
            {
                string message;
                message = "Error calculating decryption keyset: " + SshClient.SshException.GetMessage(ex);
                throw new SshException(1006, message);
            }

        }
    }

}
