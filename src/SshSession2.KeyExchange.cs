/*
 * Runs the key-exchange side of an SSH session. It picks a Diffie-Hellman group and hash from the
 * negotiated mechanism name in esb and sends the public value. It then builds the exchange hash
 * over banners, blobs and key values, derives keys from it with DeriveKey, and builds cipher and
 * MAC state for each direction in SetupEncryption and SetupDecryption. Replies are awaited through
 * BuildMessageAsync, which sends an optional packet and then scans packetQueue, pumping the
 * connection until a wanted type arrives. Order matters: a group and exponent must be set before
 * the hash is built, and the hash before any key is derived. When Defaults.fIsFIPSApproved is set,
 * non-Curve25519 hashing and derivation can go through NativeKexHash, which works from the raw
 * group values instead of a stored shared secret.
 */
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
        /// <summary>
        /// Sends payload as channel data and returns only once all of it is sent, waiting for the
        /// remote window as needed.
        /// </summary>
        protected internal async System.Threading.Tasks.Task SendKexPacketAsync(Channel channel, byte[] payload)
        {
            // The whole array goes over, from offset 0 for payload.Length bytes, so a null payload
            // fails here before anything is sent.
            await this.SendChannelDataWindowAsync(channel, payload, 0, payload.Length);
        }

        /// <summary>
        /// Sends what the remote window takes now and queues the rest on the channel.
        /// </summary>
        protected internal async System.Threading.Tasks.Task ReceivePacketAsync(Channel channel, byte[] payload)
        {
            // The result of channel.F() and the unchanged payload go to WriteBlobAsync; no offset
            // or length is given, so the whole array is handed over.
            await this.WriteBlobAsync(channel.F(), payload);
        }

        /// <summary>
        /// Waits for the next queued message of messageType without sending anything, since
        /// BuildMessageAsync skips the send for a null packet.
        /// </summary>
        protected internal async System.Threading.Tasks.Task<SftpPacket> ReadMessageTypeAsync(byte messageType)
        {
            return await this.BuildMessageAsync(null, new byte[] { messageType });
        }

        /// <summary>
        /// Sends packet, then waits for a reply of expectedType; messages of other types stay in
        /// packetQueue for later callers.
        /// </summary>
        protected internal async System.Threading.Tasks.Task<SftpPacket> ProcessMessageAsync(SftpPacket packet, byte expectedType)
        {
            return await this.BuildMessageAsync(packet, new byte[] { expectedType });
        }

        /// <summary>
        /// Sends packet (when not null), then pumps the connection until a message of one of the
        /// types in replyData arrives among those no handler took (an empty list takes any), and
        /// returns it with its position after the type byte.
        /// </summary>
        protected internal async System.Threading.Tasks.Task<SftpPacket> BuildMessageAsync(SftpPacket packet, byte[] replyData)
        {
            // A null packet means wait only, which lets ReadMessageTypeAsync share this loop.
            if (packet != null)
            {
                await this.SendPacketAsync(packet);
            }
            while (true)
            {
                // Scanning from the front means that among several matching messages the oldest
                // queued one is returned first, and the rest keep their order.
                for (int index = 0; index < this.packetQueue.Count; index++)
                {
                    SftpPacket reply = (SftpPacket)this.packetQueue[index];
                    // ReadMessageType reads the type of reply, and the byte cast keeps the IndexOf
                    // search between bytes. For example, with two types in replyData, a message of
                    // either type matches.
                    if (replyData.Length == 0 || System.Array.IndexOf(replyData, (byte)ReadMessageType(reply)) >= 0)
                    {
                        // Removing at index right before returning keeps the loop index valid, and
                        // the matched message is handed out once and never seen by a later call.
                        this.packetQueue.RemoveAt(index);
                        return reply;
                    }
                }
                // Checked only after the queue has been scanned, so messages that arrived before a
                // disconnect can still be returned.
                if (!this.IsConnected())
                {
                    throw new SshException(1001, "Action impossible while not connected.");
                }
                // After awaiting J on the IConnectionFlush view of this session, the loop rescans
                // packetQueue from the start. It ends only on a match or on the not-connected
                // error.
                await ((IConnectionFlush)this).J();
            }
        }

        public void SetSessionId(byte[] hostKey)
        {
            // Stores the given bytes in etl, which both hash builders write as the fifth field of
            // the exchange hash input.
            this.etl = hostKey;
        }

        public PublicKeyBlob GetDhPublicA()
        {
            // esx is written into the exchange hash right after the group values, and on the
            // client side of the FIPS fallback it is the value raised to esv.
            return this.esx;
        }

        public PublicKeyBlob GetDhPublicB()
        {
            // esy follows esx in the exchange hash, and on the server side of the FIPS fallback it
            // is the value raised to esv.
            return this.esy;
        }

        public void SetDhPrivateExponentHex(string hex)
        {
            // Parses hex in radix 16 and goes through SetDhPrivateExponent, so the public value is
            // sent at once. est and esu must already be set, as InitDhGroup does.
            this.SetDhPrivateExponent(new PublicKeyBlob(hex, 16));
            return;
        }

        public string GetDhPrivateExponentHex()
        {
            // Returns an empty string rather than null when no exponent is set. Otherwise esv is
            // written in base 16, the same radix SetDhPrivateExponentHex reads.
            if (this.esv != null)
            {
                return this.esv.ToRadixString(16);
            }
            else
            {
                return "";
            }
        }

        /// <summary>
        /// Loads the prime p (est) and generator 2 (esu) for the negotiated
        /// mechanism and picks the hash for H. It then makes a random private exponent of bits/8
        /// bytes, for example 256 bytes for a 2048-bit group, and sends the public value.
        /// </summary>
        public void InitDhGroup()
        {
            // bits records the size of the chosen group and sets the private exponent length after
            // the try block. For example, 1024 gives 128 random bytes.
            int bits = 0;
            // A CryptographicException from any branch is reported as error 1006. Inside group
            // exchange the nested catch reports hash creation failure as 1034 first.
            try
            {
                // Mechanisms are matched by exact Equals on esb. Each branch sets the prime, the
                // generator and the hash together, so the three always belong to the same
                // mechanism.
                if (esb.Equals(SshClient.AlgorithmNames.DhGroup1Sha1))
                {
                    this.est = new PublicKeyBlob("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE65381FFFFFFFFFFFFFFFF", 16);
                    this.esu = new PublicKeyBlob("2", 10);
                    bits = 1024;
                    // The 1024-bit group pairs with SHA1 here, so ete produces 20-byte digests for
                    // both the exchange hash and key derivation.
                    ete = CipherFactory.CreateHash("SHA1");
                }
                else if (esb.Equals(SshClient.AlgorithmNames.DhGroup14Sha1) || esb.Equals(SshClient.AlgorithmNames.DhGroup14Sha1Alt))
                {
                    // Two accepted names share this branch. The next branch loads the same
                    // 2048-bit prime, and only the hash differs.
                    this.est = new PublicKeyBlob("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF", 16);
                    this.esu = new PublicKeyBlob("2", 10);
                    bits = 2048;
                    ete = CipherFactory.CreateHash("SHA1");
                }
                else if (esb.Equals(SshClient.AlgorithmNames.DhGroup14Sha256) || esb.Equals(SshClient.AlgorithmNames.DhGroup14Sha256Alt))
                {
                    this.est = new PublicKeyBlob("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AACAA68FFFFFFFFFFFFFFFF", 16);
                    this.esu = new PublicKeyBlob("2", 10);
                    bits = 2048;
                    // SHA256 gives 32-byte digests, so key derivation needs fewer extension rounds
                    // than with the SHA1 branch above.
                    ete = CipherFactory.CreateHash("SHA256");
                }
                else if (esb.Equals(SshClient.AlgorithmNames.DhGroup16Sha512) || esb.Equals(SshClient.AlgorithmNames.DhGroup16Sha512Alt))
                {
                    this.est = new PublicKeyBlob("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C934063199FFFFFFFFFFFFFFFF", 16);
                    this.esu = new PublicKeyBlob("2", 10);
                    // 4096 bits gives a 512-byte private exponent when the random bytes are drawn
                    // after the try block.
                    bits = 4096;
                    ete = CipherFactory.CreateHash("SHA512");
                }
                else if (esb.Equals(SshClient.AlgorithmNames.DhGroup18Sha512))
                {
                    this.est = new PublicKeyBlob("FFFFFFFFFFFFFFFFC90FDAA22168C234C4C6628B80DC1CD129024E088A67CC74020BBEA63B139B22514A08798E3404DDEF9519B3CD3A431B302B0A6DF25F14374FE1356D6D51C245E485B576625E7EC6F44C42E9A637ED6B0BFF5CB6F406B7EDEE386BFB5A899FA5AE9F24117C4B1FE649286651ECE45B3DC2007CB8A163BF0598DA48361C55D39A69163FA8FD24CF5F83655D23DCA3AD961C62F356208552BB9ED529077096966D670C354E4ABC9804F1746C08CA18217C32905E462E36CE3BE39E772C180E86039B2783A2EC07A28FB5C55DF06F4C52C9DE2BCBF6955817183995497CEA956AE515D2261898FA051015728E5A8AAAC42DAD33170D04507A33A85521ABDF1CBA64ECFB850458DBEF0A8AEA71575D060C7DB3970F85A6E1E4C7ABF5AE8CDB0933D71E8C94E04A25619DCEE3D2261AD2EE6BF12FFA06D98A0864D87602733EC86A64521F2B18177B200CBBE117577A615D6C770988C0BAD946E208E24FA074E5AB3143DB5BFCE0FD108E4B82D120A92108011A723C12A787E6D788719A10BDBA5B2699C327186AF4E23C1A946834B6150BDA2583E9CA2AD44CE8DBBBC2DB04DE8EF92E8EFC141FBECAA6287C59474E6BC05D99B2964FA090C3A2233BA186515BE7ED1F612970CEE2D7AFB81BDD762170481CD0069127D5B05AA993B4EA988D8FDDC186FFB7DC90A6C08F4DF435C93402849236C3FAB4D27C7026C1D4DCB2602646DEC9751E763DBA37BDF8FF9406AD9E530EE5DB382F413001AEB06A53ED9027D831179727B0865A8918DA3EDBEBCF9B14ED44CE6CBACED4BB1BDB7F1447E6CC254B332051512BD7AF426FB8F401378CD2BF5983CA01C64B92ECF032EA15D1721D03F482D7CE6E74FEF6D55E702F46980C82B5A84031900B1C9E59E7C97FBEC7E8F323A97A7E36CC88BE0F1D45B7FF585AC54BD407B22B4154AACC8F6D7EBF48E1D814CC5ED20F8037E0A79715EEF29BE32806A1D58BB7C5DA76F550AA3D8A1FBFF0EB19CCB1A313D55CDA56C9EC2EF29632387FE8D76E3C0468043E8F663F4860EE12BF2D5B0B7474D6E694F91E6DBE115974A3926F12FEE5E438777CB6A932DF8CD8BEC4D073B931BA3BC832B68D9DD300741FA7BF8AFC47ED2576F6936BA424663AAB639C5AE4F5683423B4742BF1C978238F16CBE39D652DE3FDB8BEFC848AD922222E04A4037C0713EB57A81A23F0C73473FC646CEA306B4BCBC8862F8385DDFA9D4B7FA2C087E879683303ED5BDD3A062B3CF5B3A278A66D2A13F83F44F82DDF310EE074AB6A364597E899A0255DC164F31CC50846851DF9AB48195DED7EA1B1D510BD7EE74D73FAF36BC31ECFA268359046F4EB879F924009438B481C6CD7889A002ED5EE382BC9190DA6FC026E479558E4475677E9AA9E3050E2765694DFC81F56E880B96E7160C980DD98EDD3DFFFFFFFFFFFFFFFFF", 16);
                    this.esu = new PublicKeyBlob("2", 10);
                    // 8192 bits gives 1024 random bytes for the exponent, the largest draw among
                    // the fixed groups here.
                    bits = 8192;
                    ete = CipherFactory.CreateHash("SHA512");
                }
                else if (esb.Equals(SshClient.AlgorithmNames.DhGexSha1) || esb.Equals(SshClient.AlgorithmNames.DhGexSha256) || esb.Equals(SshClient.AlgorithmNames.DhGexSha1Alt))
                {
                    // Group exchange picks the first entry in GroupSizes that is at least
                    // eta. If none is large enough, a preference below 1024 gets
                    // the first entry and anything else gets the last.
                    int groupIndex, index;
                    groupIndex = -1;
                    // index is declared outside the loop, and groupIndex stays -1 when the loop
                    // finishes without a break.
                    for (index = 0; index < SshClient.AlgorithmNames.GroupSizes.Length; index++)
                    {
                        if (SshClient.AlgorithmNames.GroupSizes[index] >= eta)
                        {
                            groupIndex = index;
                            break;
                        }
                    }

                    if (groupIndex < 0)
                    {
                        if (eta < 1024)
                        {
                            groupIndex = 0;
                        }
                        else
                        {
                            groupIndex = SshClient.AlgorithmNames.GroupSizes.Length - 1;
                        }
                    }

                    // Under FIPS, steps back one entry at a time while the chosen size exceeds
                    // 4096. For example, from an 8192 entry it ends on the nearest earlier entry
                    // of 4096 or less.
                    while (Defaults.fIsFIPSApproved == true && SshClient.AlgorithmNames.GroupSizes[groupIndex] > 4096)
                    {
                        groupIndex--;
                    }

                    this.est = new PublicKeyBlob(SshClient.AlgorithmNames.GroupPrimes[groupIndex], 16);
                    this.esu = new PublicKeyBlob("2", 10);
                    // bits is taken from the loaded prime rather than from GroupSizes, so the
                    // exponent length follows the actual modulus.
                    bits = this.est.BitLength();
                    try
                    {
                        // Only DhGexSha256 uses SHA256; both SHA1 names fall through to the else
                        // branch.
                        if (esb.Equals(SshClient.AlgorithmNames.DhGexSha256))
                        {
                            ete = CipherFactory.CreateHash("SHA256");
                        }
                        else
                        {
                            ete = CipherFactory.CreateHash("SHA1");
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
            // Runs after the group is set and draws bits/8 random bytes for the exponent. Through
            // SetDhPrivateExponent it also sends the public value, so calling InitDhGroup again,
            // as ComputeKeyExchange does, replaces esv and sends a new value.
            this.SetDhPrivateExponent(new PublicKeyBlob(1, CipherFactory.GetRandomBytes(bits / 8)));
        }

        public void SetDhPrivateExponent(PublicKeyBlob exponent)
        {
            // esv is stored before the ModPow, so the sent value and the later hash and secret
            // computations use the same exponent.
            this.esv = exponent;
            // Sends esu raised to esv modulo est. With a null est or esu this fails, so a group
            // must be loaded first.
            this.SendPacket(esu.ModPow(esv, est));
        }

        private string TrimVersionBanner(string banner)
        {
            int start;
            // Upper-casing with the invariant culture makes the search case-insensitive, so ssh-
            // in lower case also matches. The ordinal IndexOf avoids culture rules.
            start = banner.ToUpper(CultureInfo.InvariantCulture).IndexOf("SSH-", StringComparison.Ordinal);
            // Only a match past the start trims: "xx SSH-2.0-abc" becomes "SSH-2.0-abc". A match
            // at 0, or none at all (-1), returns the banner unchanged.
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
        /// stored in esw. computed records which of the two paths was taken.
        /// </summary>
        protected internal void ComputeKeyExchange()
        {
            bool isCurveKex;
            // Curve25519 mechanisms always take the ResetState2 path, with no fallback.
            isCurveKex = AlgorithmNames.IsCurve25519Kex(this.esb);
            // computed stays true unless ResetState2 throws. If it is false, the hash input gets a
            // length field instead of the esw blob, and NativeKexHash replaces ete.
            bool computed = true;
            if (isCurveKex)
            {
                // Outside any try, so a failure here reaches the caller.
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
                    // Any exception is swallowed and only switches to the fallback; its reason is
                    // not kept.
                    computed = false;
                }

                if (computed == false)
                {
                    SshClient.PublicKeyBlob secret;
                    // Server and client differ in which stored value is raised to esv: esy on the
                    // server, esx on the client.
                    if (base.IsServer())
                    {
                        secret = esy.ModPow(esv, est);
                        this.SharedSecretLength = secret.ToByteArray().Length;
                        // The server has no retry here, so a secret whose byte length is 7 mod 8
                        // ends with error 1200. For example, 127 bytes fails and 128 passes.
                        if (this.SharedSecretLength % 8 == 7)
                        {
                            throw new SshException(1200, "key length mod 8 equals 7");
                        }
                    }
                    else
                    {
                        secret = esx.ModPow(esv, est);
                        this.SharedSecretLength = secret.ToByteArray().Length;
                        // The client draws a fresh exponent through InitDhGroup, which also sends
                        // a new public value, and recomputes until the length is not 7 mod 8. For
                        // example, 255 bytes triggers another round and 256 does not.
                        while (this.SharedSecretLength % 8 == 7)
                        {
                            this.InitDhGroup();
                            secret = esx.ModPow(esv, est);
                            this.SharedSecretLength = secret.ToByteArray().Length;
                        }

                    }

                }

            }

            // Fields are appended in a fixed order: two banners, three blobs, then
            // mechanism-specific values. Both sides must hash the same order, or the exchange
            // hashes will differ.
            SftpPacket hashData = new SftpPacket();
            // Banners are trimmed before hashing, so any text in front of SSH- is left out.
            hashData.WriteString(this.TrimVersionBanner(this.eth));
            hashData.WriteString(this.TrimVersionBanner(this.eti));
            hashData.WriteBlob(this.etj);
            hashData.WriteBlob(this.etk);
            hashData.WriteBlob(this.etl);
            if (AlgorithmNames.IsGroupExchange(this.esb))
            {
                // When etd is set, only eta is written. Otherwise etb, eta and etc appear in that
                // order, so the shape of the hash input depends on etd.
                if (!etd)
                {
                    hashData.WriteInt(this.etb);
                }

                hashData.WriteInt(this.eta);
                if (!etd)
                {
                    hashData.WriteInt(this.etc);
                }

                // The ToByteArray encodings of est, esu, esx and esy go in as blobs, in that
                // order.
                hashData.WriteBlob(this.est.ToByteArray());
                hashData.WriteBlob(this.esu.ToByteArray());
                hashData.WriteBlob(this.esx.ToByteArray());
                hashData.WriteBlob(this.esy.ToByteArray());
                if (computed)
                {
                    hashData.WriteBlob(this.esw.ToByteArray());
                }
                else
                {
                    // Written where the esw blob would go: the secret's byte length as an int,
                    // plus one zero byte when the length is 1 mod 8, for example 129 bytes.
                    hashData.WriteInt(this.SharedSecretLength);
                    if ((this.SharedSecretLength % 8) == 1)
                    {
                        hashData.WriteByte(0);
                    }

                }

            }
            else if (isCurveKex)
            {
                // Curve25519 hashes eue and eud, then esw; esx and esy are not used in this
                // branch.
                hashData.WriteBlob(this.eue);
                hashData.WriteBlob(this.eud);
                hashData.WriteBlob(this.esw.ToByteArray());
            }
            else
            {
                // Fixed groups hash esx, esy and the secret field only, without est or esu.
                hashData.WriteBlob(this.esx.ToByteArray());
                hashData.WriteBlob(this.esy.ToByteArray());
                if (computed)
                {
                    hashData.WriteBlob(this.esw.ToByteArray());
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
                // Both operands are plain bools, so | gives the same result as ||: ete hashes
                // whenever the secret is known.
                if (isCurveKex | computed)
                {
                    etf = ete.ComputeHash(hashData.ToArray());
                }
                else
                {
                    if (base.IsServer())
                    {
                        // The server passes esy before esx and the client passes esx before esy,
                        // matching which value was raised to esv above. hashData is the data, and
                        // no extra input is given.
                        etf = SshClient.NativeKexHash.Compute(this.esy, this.esx, this.esv, this.est, this.esu, SshClient.KexHashMode.Default, this.GetHashName(this.ete), hashData.ToArray(), null);
                    }
                    else
                    {
                        etf = SshClient.NativeKexHash.Compute(this.esx, this.esy, this.esv, this.est, this.esu, SshClient.KexHashMode.Default, this.GetHashName(this.ete), hashData.ToArray(), null);
                    }

                }

            }
            catch (CryptographicException ex)
            {
                string message = "Failed to generate exchange hash: " + SshClient.SshException.GetMessage(ex);
                throw new SshException(1011, message);
            }

            // etg is filled only once, from the first exchange hash; later runs update etf but
            // leave etg as it was.
            if (this.etg == null)
            {
                this.etg = this.etf;
            }

            return;
        }

        private string GetHashName(System.Security.Cryptography.HashAlgorithm hash)
        {
            // Matches both the framework hash types and the library's wrappers. Any other type
            // yields UNKNOWN, which is passed on to NativeKexHash as is.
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

        protected internal void ComputeExchangeHash()
        {
            // FIPS mode hands the whole job to ComputeKeyExchange, which handles a failing
            // ResetState2; the path below calls it with no catch.
            if (Defaults.fIsFIPSApproved)
            {
                this.ComputeKeyExchange();
                return;
            }

            // Runs first and outside any catch, and every branch below then reads esw.
            this.ResetState2();
            SshClient.SftpPacket hashData = new SshClient.SftpPacket();
            hashData.WriteString(this.TrimVersionBanner(this.eth));
            hashData.WriteString(this.TrimVersionBanner(this.eti));
            hashData.WriteBlob(this.etj);
            hashData.WriteBlob(this.etk);
            // For a GSS mechanism with no etl, an empty blob keeps the field in place. A null etl
            // under any other mechanism goes to WriteBlob as is.
            if (AlgorithmNames.IsGssKex(this.esb) && (this.etl == null))
            {
                hashData.WriteBlob(Defaults.Empty);
            }
            else
            {
                hashData.WriteBlob(this.etl);
            }

            // Same field order as ComputeKeyExchange, except that ECDH mechanisms join Curve25519
            // here and esw is always written.
            if (AlgorithmNames.IsGroupExchange(this.esb))
            {
                if (!etd)
                {
                    hashData.WriteInt(this.etb);
                }

                hashData.WriteInt(this.eta);
                if (!etd)
                {
                    hashData.WriteInt(this.etc);
                }

                hashData.WriteBlob(this.est.ToByteArray());
                hashData.WriteBlob(this.esu.ToByteArray());
                hashData.WriteBlob(this.esx.ToByteArray());
                hashData.WriteBlob(this.esy.ToByteArray());
                hashData.WriteBlob(this.esw.ToByteArray());
            }
            else if (AlgorithmNames.IsCurve25519Kex(this.esb) || AlgorithmNames.IsEcdhKex(this.esb))
            {
                hashData.WriteBlob(this.eue);
                hashData.WriteBlob(this.eud);
                hashData.WriteBlob(this.esw.ToByteArray());
            }
            else
            {
                hashData.WriteBlob(this.esx.ToByteArray());
                hashData.WriteBlob(this.esy.ToByteArray());
                hashData.WriteBlob(this.esw.ToByteArray());
            }

            try
            {
                // Any CryptographicException from hashing becomes error 1011, the same code the
                // FIPS path uses.
                this.etf = this.ete.ComputeHash(hashData.ToArray());
            }
            catch (CryptographicException ex)
            {
                string message;
                message = "Failed to generate exchange hash: " + SshClient.SshException.GetMessage(ex);
                throw new SshException(1011, message);
            }

            if (this.etg == null)
            {
                this.etg = this.etf;
            }

            return;
        }

        /// <summary>
        /// Computed lazily on first use. Later calls return the cached hash until etf
        /// is cleared.
        /// </summary>
        public byte[] GetExchangeHash()
        {
            // A null etf triggers a full computation, which also fills etg the first time.
            if (this.etf == null)
            {
                this.ComputeExchangeHash();
            }

            return this.etf;
        }

        public byte[] GetSessionId()
        {
            // etg is null only before the first exchange hash. Computing it sets both fields, so
            // at that point this returns the same bytes as GetExchangeHash.
            if (this.etg == null)
            {
                this.ComputeExchangeHash();
            }

            return this.etg;
        }

        protected internal void DeriveKeys()
        {
            // Each direction draws three values by letter: one sized by the cipher's block size,
            // one by its key size, and a MAC key. A, C and E use etp and ets; B, D and F use etx
            // and eua.
            this.etr = this.DeriveKey('A', AlgorithmKeySizes.GetCipherBlockSize(this.etp));
            this.etq = this.DeriveKey('C', AlgorithmKeySizes.GetCipherKeySize(this.etp));
            // For AEAD ciphers no MAC key is derived, and ett keeps whatever value it held before.
            if (!IsAeadCipher(this.etp))
            {
                // isAuthenticated is passed to GetMacKeySize, so the MAC key length can depend on
                // it as well as on ets.
                this.ett = this.DeriveKey('E', AlgorithmKeySizes.GetMacKeySize(this.ets, this.isAuthenticated));
            }

            this.etz = this.DeriveKey('B', AlgorithmKeySizes.GetCipherBlockSize(this.etx));
            this.ety = this.DeriveKey('D', AlgorithmKeySizes.GetCipherKeySize(this.etx));
            if (!IsAeadCipher(this.etx))
            {
                this.eub = this.DeriveKey('F', AlgorithmKeySizes.GetMacKeySize(this.eua, this.isAuthenticated));
            }

            return;
        }

        /// <summary>
        /// Same derivation as DeriveKey. When esw is null, the shared secret exists only in
        /// the native hash. Only its length (plus a zero pad byte when length % 8 == 1) is passed
        /// as secretData, and the native call puts the secret in front of hashInput.
        /// </summary>
        private byte[] DeriveKeyWithHash(char letter, int length)
        {
            bool hasSecret;
            // hasSecret chooses between the ete path, which matches DeriveKey, and the
            // NativeKexHash path used when esw is null.
            hasSecret = this.esw != null;
            byte[] secret = null;
            SshClient.SftpPacket secretData;
            // secretData is built once and reused unchanged for every NativeKexHash call in this
            // method.
            secretData = new SshClient.SftpPacket();
            try
            {
                byte[] key;
                key = new byte[length];
                byte[] exchangeHash = this.GetExchangeHash();
                SshClient.SftpPacket hashInput;
                hashInput = new SshClient.SftpPacket();
                if (hasSecret)
                {
                    secret = this.esw.ToByteArray();
                    hashInput.WriteBlob(secret);
                }
                else
                {
                    // For example, a 257-byte secret gives the int 257 followed by one zero byte,
                    // while 256 gives the int alone.
                    secretData.WriteInt(this.SharedSecretLength);
                    if ((this.SharedSecretLength % 8) == 1)
                    {
                        secretData.WriteByte(0);
                    }

                }

                // Raw exchange hash, the single letter byte and raw etg follow with no length
                // prefixes, in the same order as DeriveKey.
                hashInput.WriteRaw(exchangeHash);
                hashInput.AppendByte((byte)letter);
                hashInput.WriteRaw(this.etg);
                byte[] digest = null;
                if (hasSecret)
                {
                    digest = this.ete.ComputeHash(hashInput.ToArray());
                }
                else
                {
                    if (base.IsServer())
                    {
                        digest = SshClient.NativeKexHash.Compute(this.esy, this.esx, this.esv, this.est, this.esu, SshClient.KexHashMode.Default, this.GetHashName(this.ete), secretData.ToArray(), hashInput.ToArray());
                    }
                    else
                    {
                        digest = SshClient.NativeKexHash.Compute(this.esx, this.esy, this.esv, this.est, this.esu, SshClient.KexHashMode.Default, this.GetHashName(this.ete), secretData.ToArray(), hashInput.ToArray());
                    }
                }

                int filled;
                // The first digest may already cover the key: a 16-byte key from a 32-byte digest
                // copies 16 bytes and skips the loop.
                filled = Math.Min(digest.Length, length);
                Clock.CopyArray(digest, 0, key, 0, filled);
                while (filled < key.Length)
                {
                    hashInput = new SshClient.SftpPacket();
                    // Without a stored secret no blob is written, and each round relies on
                    // secretData in the native call, just like the first.
                    if (hasSecret)
                    {
                        hashInput.WriteBlob(secret);
                    }

                    hashInput.WriteRaw(exchangeHash);
                    hashInput.WriteRange(key, 0, filled);
                    if (hasSecret)
                    {
                        digest = this.ete.ComputeHash(hashInput.ToArray());
                    }
                    else
                    {
                        if (base.IsServer())
                        {
                            digest = SshClient.NativeKexHash.Compute(this.esy, this.esx, this.esv, this.est, this.esu, SshClient.KexHashMode.Default, this.GetHashName(this.ete), secretData.ToArray(), hashInput.ToArray());
                        }
                        else
                        {
                            digest = SshClient.NativeKexHash.Compute(this.esx, this.esy, this.esv, this.est, this.esu, SshClient.KexHashMode.Default, this.GetHashName(this.ete), secretData.ToArray(), hashInput.ToArray());
                        }
                    }

                    SshClient.Clock.CopyArray(digest, 0, key, filled, Math.Min(length - filled, digest.Length));
                    // filled grows by a whole digest even when fewer bytes were copied. That only
                    // happens on the last round, so the loop still ends.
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

        public byte[] DeriveKey(char letter, int length)
        {
            // Under FIPS, every non-Curve25519 mechanism goes through DeriveKeyWithHash whether or
            // not esw is set; Curve25519 always uses the path below.
            if (Defaults.fIsFIPSApproved && !AlgorithmNames.IsCurve25519Kex(this.esb))
            {
                return this.DeriveKeyWithHash(letter, length);
            }

            try
            {
                byte[] key;
                key = new byte[length];
                byte[] exchangeHash = this.GetExchangeHash();
                byte[] secret;
                // esw is read directly, so a shared secret must already exist. A null esw throws
                // here with an exception that the CryptographicException catch does not handle.
                secret = this.esw.ToByteArray();
                SshClient.SftpPacket hashInput;
                hashInput = new SshClient.SftpPacket();
                hashInput.WriteBlob(secret);
                hashInput.WriteRaw(exchangeHash);
                hashInput.AppendByte((byte)letter);
                hashInput.WriteRaw(this.etg);
                // First block is HASH(blob(secret), exchange hash, letter, etg). With SHA256 and a
                // 64-byte request, 32 bytes come from this digest and one loop round adds the
                // rest.
                byte[] digest = this.ete.ComputeHash(hashInput.ToArray());
                int filled;
                filled = Math.Min(digest.Length, length);
                System.Array.Copy(digest, 0, key, 0, filled);
                // Each round hashes the secret blob, the exchange hash and all key bytes so far,
                // with no letter or etg. For example, a 64-byte key with SHA1 fills 20, then 40
                // and 60, and a final round copies 4 bytes.
                while (filled < key.Length)
                {
                    hashInput = new SshClient.SftpPacket();
                    hashInput.WriteBlob(secret);
                    hashInput.WriteRaw(exchangeHash);
                    hashInput.WriteRange(key, 0, filled);
                    digest = this.ete.ComputeHash(hashInput.ToArray());
                    System.Array.Copy(digest, 0, key, filled, Math.Min(length - filled, digest.Length));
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
                // encryptIv was cleared just before, so after this call it is non-null only where
                // CreateCipherTransform set it, for counter, GCM and ChaCha20 modes.
                this.encryptor = this.CreateCipherTransform(cipherName, 1, key, iv);
                // ClientBlockSize is read from the transform as built, after the mode has been
                // chosen.
                this.ClientBlockSize = CipherFactory.GetBlockSize(this.encryptor);
                if (cipherName.Equals("arcfour128") || cipherName.Equals("arcfour256"))
                {
                    try
                    {
                        // For both arcfour names, 1536 zero bytes go through the new encryptor
                        // into a scratch buffer and are discarded, moving the keystream forward by
                        // 1536 bytes. Errors here are ignored.
                        this.encryptor.TransformBlock(new byte[1536], 0, 1536, new byte[1536], 0);
                    }
                    catch (System.Exception)
                    {
                    }
                }

                // Only the exact name none turns the outbound MAC off, with a length of 0.
                if (macName.Equals("none"))
                {
                    this.outHmac = null;
                    this.outMacLength = 0;
                }
                else
                {
                    string[] parts;
                    parts = SshClient.ArrayHelper.Split(macName, "-");
                    string hmacName;
                    // Joins the first two dash-separated parts, so hmac-sha1 becomes hmacsha1 and
                    // hmac-md5-96 becomes hmacmd5.
                    hmacName = SshClient.ArrayHelper.Join("", parts, 0, 2);
                    if (hmacName.Equals("hmacsha2"))
                    {
                        // hmac-sha2-512 becomes hmacsha512, while hmac-sha2-256 or a bare
                        // hmac-sha2 becomes hmacsha256.
                        if ((parts.Length < 3) || parts[2].Equals("256"))
                        {
                            hmacName = "hmacsha256";
                        }
                        else
                        {
                            hmacName = "hmacsha" + parts[2];
                        }

                    }

                    // Encrypt-then-MAC is on only when the last dash-separated part equals the etm
                    // literal, as in hmac-sha2-256 with that suffix.
                    this.outEncryptThenMac = parts[parts.Length - 1].Equals("etm@openssh.com");
                    this.outHmac = null;
                    this.outUmac = null;
                    // A umac-64 name joins to umac64 followed by the rest, so it starts with
                    // umac64 and gets 64 bits; other umac names get 128.
                    if (hmacName.StartsWith("umac", StringComparison.Ordinal))
                    {
                        if (Defaults.fIsFIPSApproved)
                        {
                            throw new System.Security.Cryptography.CryptographicException("UMAC algorithm is not supported in FIPS compliant mode.");
                        }

                        // outMacLength holds the MAC length in bits here and is turned into bytes
                        // below. For example, umac-64 gives 64 / 8 = 8 bytes.
                        this.outMacLength = (hmacName.StartsWith("umac64", StringComparison.Ordinal)) ? 64 : 128;
                        this.outUmac = new Umac();
                        this.outUmac.Initialize(macKey, this.outMacLength);
                    }
                    else
                    {
                        // With a FIPS provider as default, a FIPS HMAC is tried first. Any failure
                        // leaves outHmac null, and the regular CreateHmac below is used.
                        if (SshClient.CryptoProviders.GetDefault() is FipsProvider)
                        {
                            try
                            {
                                this.outHmac = CipherFactory.CreateFipsHmac(hmacName, true);
                            }
                            catch (System.Exception)
                            {
                            }
                        }

                        if (this.outHmac == null)
                        {
                            this.outHmac = CipherFactory.CreateHmac(hmacName);
                        }

                        CipherFactory.SetHmacKey(this.outHmac, macKey);
                        // The size is divided by 8 below, so it is handled here as a bit count;
                        // for example, 256 becomes 32 bytes.
                        this.outMacLength = CipherFactory.GetHashSize(this.outHmac);
                    }

                    int truncatedAt;
                    // A -96 anywhere in the name overrides the size, so hmac-sha1-96 ends at 96 /
                    // 8 = 12 bytes.
                    truncatedAt = macName.IndexOf("-96", StringComparison.Ordinal);
                    if (truncatedAt > -1)
                    {
                        this.outMacLength = 96;
                    }

                    this.outMacLength /= 8;
                }

                // Only the exact name zlib creates a compressor and its 65536-byte buffer; any
                // other name leaves both null.
                if (compression.Equals("zlib"))
                {
                    this.compressor = new CompressorState();
                    this.compressionBuffer = new byte[65536];
                }
                else
                {
                    this.compressor = null;
                    this.compressionBuffer = null;
                }

                // The header flag starts false for every new outbound keyset, whether or not
                // compression is on.
                this.zlibHeaderWritten = false;
            }
            catch (CryptographicException ex)
            {
                string message;
                message = "Error calculating encryption keyset: " + SshClient.SshException.GetMessage(ex);
                // Cipher or MAC creation failures, including the UMAC exception thrown in FIPS
                // mode, become error 1006.
                throw new SshException(1006, message);
            }

        }

        /// <summary>
        /// direction 0 builds the inbound (decrypting) transform and 1 the outbound one. The
        /// per-direction counter or nonce is kept in decryptIv (inbound) or encryptIv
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
            // GCM is recognised by the aes prefix plus the GCM suffix. The IV is cloned, so later
            // changes to the caller's array do not reach the stored value.
            if (cipherName.EndsWith("-gcm@openssh.com", StringComparison.Ordinal) && cipherName.StartsWith("aes", StringComparison.Ordinal))
            {
                if (direction == 0)
                {
                    this.decryptIv = (byte[])iv.Clone();
                }
                else
                {
                    this.encryptIv = (byte[])iv.Clone();
                }

                // 128 and the direction flag go to PacketCipher; the last argument is false here
                // and true in the ChaCha20 branch below.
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
                    // Stores the low 32 bits of the sequence number, encoded by EncodeUInt32:
                    // inSequence inbound, PacketSequence outbound. The iv argument is still handed
                    // to PacketCipher.
                    this.decryptIv = SshClient.ArrayHelper.EncodeUInt32(this.inSequence & (0xffffffffL));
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
                    // Drops the 4-character -ctr suffix, so aes128-ctr becomes aes128 for cipher
                    // creation.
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

                    // Counter mode is built on ECB. The transform encrypts counter blocks, so no
                    // IV goes to it and the starting counter is kept apart.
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

                // Padding is off, so each transform call returns exactly as many bytes as it is
                // given.
                CipherFactory.SetPadding(algorithm, System.Security.Cryptography.PaddingMode.None);
                if (direction == 0)
                {
                    if (isCounterMode)
                    {
                        this.decryptIv = (byte[])iv.Clone();
                        // Inbound counter mode still uses an encryptor, since decrypting in CTR
                        // means encrypting the counter and XORing it with the data.
                        return algorithm.CreateEncryptor(key, transformIv);
                    }
                    else
                    {
                        // Inbound CBC keeps no separate IV: decryptIv is null and the IV lives
                        // only in the decryptor.
                        this.decryptIv = null;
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
        /// Mirror of SetupEncryption for the inbound direction. macLength holds the inbound MAC
        /// length in bytes, and receivedMac is sized to hold one received MAC.
        /// </summary>
        protected internal void SetupDecryption(string cipherName, byte[] iv, byte[] key, string macName, byte[] macKey, string compression)
        {
            try
            {
                // Cleared first; CreateCipherTransform sets it again only for counter, GCM and
                // ChaCha20 modes.
                this.decryptIv = null;
                this.decryptor = this.CreateCipherTransform(cipherName, 0, key, iv);
                // blockSize is read from the inbound transform actually built, so it can differ
                // from ClientBlockSize when the two directions use different ciphers.
                this.blockSize = CipherFactory.GetBlockSize(this.decryptor);
                if (cipherName.Equals("arcfour128") || cipherName.Equals("arcfour256"))
                {
                    try
                    {
                        // Same 1536-byte keystream discard as outbound, with errors ignored.
                        this.decryptor.TransformBlock(new byte[1536], 0, 1536, new byte[1536], 0);
                    }
                    catch (System.Exception)
                    {
                    }
                }

                if (macName.Equals("none"))
                {
                    this.inHmac = null;
                    this.macLength = 0;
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

                    // Inbound encrypt-then-MAC uses the same rule as outbound: the last
                    // dash-separated part must equal the etm literal.
                    this.encryptThenMac = parts[parts.Length - 1].Equals("etm@openssh.com");
                    this.inHmac = null;
                    this.inUmac = null;
                    if (hmacName.StartsWith("umac", StringComparison.Ordinal))
                    {
                        if (Defaults.fIsFIPSApproved)
                        {
                            throw new System.Security.Cryptography.CryptographicException("UMAC algorithm is not supported in FIPS compliant mode.");
                        }

                        // Same umac rule as outbound: umac64 gives 64 bits and other umac names
                        // 128, before the division by 8.
                        this.macLength = (hmacName.StartsWith("umac64", StringComparison.Ordinal)) ? 64 : 128;
                        this.inUmac = new Umac();
                        this.inUmac.Initialize(macKey, this.macLength);
                    }
                    else
                    {
                        if (SshClient.CryptoProviders.GetDefault() is FipsProvider)
                        {
                            try
                            {
                                this.inHmac = CipherFactory.CreateFipsHmac(hmacName, true);
                            }
                            catch (System.Exception)
                            {
                            }
                        }

                        if (this.inHmac == null)
                        {
                            this.inHmac = CipherFactory.CreateHmac(hmacName);
                        }

                        CipherFactory.SetHmacKey(this.inHmac, macKey);
                        this.macLength = CipherFactory.GetHashSize(this.inHmac);
                    }

                    int truncatedAt;
                    truncatedAt = macName.IndexOf("-96", StringComparison.Ordinal);
                    if (truncatedAt > -1)
                    {
                        // -96 forces 96 bits, so receivedMac becomes 12 bytes for hmac-sha1-96.
                        this.macLength = 96;
                    }

                    this.macLength /= 8;
                }

                // With MAC "none", macLength is 0 here, so the buffer is empty.
                this.receivedMac = new byte[this.macLength];
                // As outbound, only the exact name zlib creates a decompressor with a 65536-byte
                // buffer.
                if (compression.Equals("zlib"))
                {
                    this.inflater = new DecompressorState();
                    this.inflateBuffer = new byte[65536];
                }
                else
                {
                    this.inflater = null;
                    this.inflateBuffer = null;
                }

                this.zlibHeaderRead = false;
            }
            catch (CryptographicException ex)
            {
                string message;
                message = "Error calculating decryption keyset: " + SshClient.SshException.GetMessage(ex);
                // Failures map to 1006, as in SetupEncryption, with a message naming decryption.
                throw new SshException(1006, message);
            }

        }
    }

}
