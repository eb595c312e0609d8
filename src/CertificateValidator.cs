/*
 * Validates a certificate and its chain, checks revocation over HTTP through OCSP and CRL, and
 * orders chain nodes by issuer links. VerifyCertificateAsync joins the chain text and hands it to
 * ChainEngine with optional root certificates. Depending on option bits, it then calls
 * CheckOcspAsync and CheckCrlAsync, which find issuers among chain members, a root list or a
 * download, and fetch responder data through FetchUrlAsync. Revocation failures surface as
 * SshException, whose code and message become the returned result and status. OrderChain and
 * LinkChain reorder nodes with FindLinkedNode, separately from the verification path.
 */
namespace SshClient
{
    using System;
    using System.IO;
    using System.Net;
    using System.Threading.Tasks;

    internal sealed partial class CertificateValidator
    {
        // --- FetchUrlAsync: HTTP GET or POST with custom headers, returns response data ---

        public static async Task<byte[]> FetchUrlAsync(string url, ByteQueue headers, byte[] body)
        {
            // The request and response are declared outside the try so the finally block can close
            // whatever response was obtained, even when reading fails.
            HttpWebRequest request = null;
            HttpWebResponse response = null;

            // Collects the response body. Because it is created before the try and returned after
            // it, the method never returns null: any failure, non-200 status or empty body yields
            // an empty array.
            MemoryStream data = new MemoryStream();

            try
            {
                request = (HttpWebRequest)WebRequest.Create(url);
                // A non-null body switches the verb to POST; an empty but non-null array still
                // sends a POST with zero bytes.
                request.Method = body == null ? "GET" : "POST";
                request.AllowAutoRedirect = true;

                if (headers != null)
                {
                    // headers holds alternating entries, a name at an even index and its value at
                    // the next index. For example ["Content-Type", "application/ocsp-request"] is
                    // one header, handled in a single pass with index 0 and then 2.
                    int index = 0;
                    string name = null;
                    while (index < headers.b())
                    {
                        name = (string)headers.W(index);

                        // Content-Type goes through the ContentType property because
                        // HttpWebRequest treats it as a restricted header that Headers.Add
                        // rejects.
                        if (ArrayHelper.WQ(name, "Content-Type"))
                        {
                            request.ContentType = (string)headers.W(index + 1);
                        }
                        else
                        {
                            request.Headers.Add((string)headers.W(index), (string)headers.W(index + 1));
                        }

                        index += 2;
                    }
                }

                if (body != null)
                {
                    // The body is written synchronously, and the using block closes the request
                    // stream before the response is awaited.
                    using (Stream requestStream = request.GetRequestStream())
                    {
                        requestStream.Write(body, 0, body.Length);
                    }
                }

                // Redirects are followed. Error statuses such as 404 raise WebException from
                // GetResponseAsync, which lands in the catch below and leaves the result empty.
                WebResponse webResponse = await request.GetResponseAsync();
                response = (HttpWebResponse)webResponse;

                // Only a 200 body is kept; other success codes such as 204 leave data empty.
                if (response.StatusCode == HttpStatusCode.OK)
                {
                    int count;
                    using (Stream stream = response.GetResponseStream())
                    {
                        byte[] buffer = new byte[4096];
                        // Copies in 4096-byte chunks until ReadAsync returns 0 at the end of the
                        // stream.
                        while ((count = await stream.ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            data.Write(buffer, 0, count);
                        }
                    }
                }
            }
            catch { }
            finally
            {
                // Closing the response releases the connection whether or not reading succeeded.
                if (response != null)
                    response.Close();
            }

            return data.ToArray();
        }

        // --- CheckOcspAsync: Certificate with auto-OCSP ---

        public static async Task<bool> CheckOcspAsync(CertificateData certificate, CertificateData issuer, ByteQueue chain, string issuerNames, bool throwOnFailure)
        {
            // mD() returns pairs: an access method OID string at an even index and an AccessInfo
            // at the next, whose i field holds the location. An empty list fails at once, throwing
            // code 280 or returning false depending on throwOnFailure.
            ByteQueue accessList = certificate.mD();
            if (accessList.Count == 0)
            {
                if (throwOnFailure)
                {
                    throw new SshException(280, "OCSP check failed: OCSP is not supported by the certificate.");
                }
                else
                {
                    return false;
                }
            }

            int i = 0;
            string ocspUrl = "";
            string issuerUrl = "";

            while (i < accessList.Count)
            {
                string method = (string)accessList[i];
                AccessInfo location = (AccessInfo)accessList[i + 1];

                // 1.3.6.1.5.5.7.48.1 is the OCSP access method and 1.3.6.1.5.5.7.48.2 the CA
                // issuers access method of the authority information access extension. Only http
                // and https locations count, compared ordinally so case matters, and a later match
                // replaces an earlier one until both URLs are set.
                if (method.Equals("1.3.6.1.5.5.7.48.1") && (location.i.StartsWith("http://", StringComparison.Ordinal) || location.i.StartsWith("https://", StringComparison.Ordinal)))
                {
                    ocspUrl = location.i;
                }
                else if (method.Equals("1.3.6.1.5.5.7.48.2") && (location.i.StartsWith("http://", StringComparison.Ordinal) || location.i.StartsWith("https://", StringComparison.Ordinal)))
                {
                    issuerUrl = location.i;
                }

                // Scanning stops once both URLs are known. If only an OCSP URL exists, the whole
                // list is walked and issuerUrl stays empty.
                if (ocspUrl.Length > 0 && issuerUrl.Length > 0)
                {
                    break;
                }

                i += 2;
            }

            // Without an OCSP URL nothing can be queried, even if an issuer URL was found.
            if (ocspUrl.Length == 0)
            {
                if (throwOnFailure)
                {
                    throw new SshException(280, "OCSP check failed: OCSP is not supported by the certificate.");
                }
                else
                {
                    return false;
                }
            }

            // The issuer is found by comparing Lq of certificate.mb() with Lq of each candidate's
            // mo(). Sources are tried in order: the chain, the caller's root list, then a download
            // from the issuer URL; the first source with a match wins.
            string issuerName = Lq(certificate.mb());
            CertificateData issuerCert = null;

            // The chain source is used only when chain has more than one entry. Here issuer is the
            // combined certificate that VerifyCertificateAsync passes as target, and c() supplies
            // its members.
            if (chain.Count > 1)
            {
                CertificateData[] candidates = issuer.c();
                for (int i2 = 0; i2 < candidates.Length; i2++)
                {
                    CertificateData candidate = candidates[i2];
                    string candidateName = Lq(candidate.mo());
                    if (issuerName.Equals(candidateName))
                    {
                        issuerCert = candidate;
                        break;
                    }
                }
            }

            // issuerNames is split by dt and each piece is parsed with type 7; when nothing
            // matches, the lookup falls through to the download step.
            if (issuerCert == null && !ArrayHelper.jQ(issuerNames))
            {
                string[] roots = dt(issuerNames);
                for (int i2 = 0; i2 < roots.Length; i2++)
                {
                    CertificateData root = new CertificateData(7, roots[i2], "", "*");
                    string rootName = Lq(root.mo());
                    if (issuerName.Equals(rootName))
                    {
                        issuerCert = root;
                        break;
                    }
                }
            }

            if (issuerCert == null && issuerUrl.Length > 0)
            {
                // A plain GET with no headers; an empty result means the download failed or
                // returned a non-200 status.
                byte[] issuerData = await FetchUrlAsync(issuerUrl, null, null);
                if (issuerData == null || issuerData.Length == 0)
                {
                    if (throwOnFailure)
                        throw new SshException(280, "Failed to get the Issuer from the url: " + issuerUrl);
                    else
                        return false;
                }

                issuerCert = new CertificateData(7, issuerData, "", "*");
            }

            // Reached when no source produced an issuer, including when issuerUrl was empty.
            if (issuerCert == null)
            {
                if (throwOnFailure)
                    throw new SshException(280, "Failed to find the Issuer of the certificate: " + certificate.mo());
                else
                    return false;
            }

            // Both the issuer and the certificate feed the request through their mT() values
            // before builder.b() produces the bytes to send.
            OcspRequestBuilder builder = new OcspRequestBuilder();
            builder.L(issuerCert.mT());
            builder.x(certificate.mT());

            byte[] requestData = builder.b();

            ByteQueue requestHeaders = new ByteQueue();
            requestHeaders.Add("Content-Type");
            requestHeaders.Add("application/ocsp-request");

            // Sent as a POST whose Content-Type header marks the body as an OCSP request.
            byte[] responseData = await FetchUrlAsync(ocspUrl, requestHeaders, requestData);

            if (responseData == null || responseData.Length == 0)
            {
                if (throwOnFailure)
                    throw new SshException(280, "Failed to get a valid response from the OCSP server: " + ocspUrl);
                else
                    return false;
            }

            // After builder.d parses the response bytes, the parameterless d() yields the list of
            // single responses.
            builder.d(responseData);

            ByteQueue responses = builder.d();
            // This throws regardless of throwOnFailure: one request entry must give exactly one
            // response, so zero or two entries stop the check.
            if (responses.Count != 1)
                throw new SshException(280, "OCSP response doesn't match request");

            OcspResponseItem status = (OcspResponseItem)responses[0];

            // An S of 0 passes. 1 throws with the revocation date from cxu and the reason from p,
            // and 2 throws as unknown. Both throw regardless of throwOnFailure, so a non-throwing
            // caller is spared only network and lookup failures.
            if (status.S != 0)
            {
                if (status.S == 1)
                    throw new SshException(280, "The certificate was revoked. The revocation date is: " + status.cxu + ". Reason: " + status.p.ToString());
                else if (status.S == 2)
                    throw new SshException(280, "Unknown certificate");
            }

            return true;
        }

        // --- VerifyCertificateAsync: Certificate validity with CRL/OCSP ---

        public static async Task<uint> VerifyCertificateAsync(CertificateData certificate, ByteQueue chain, string primary, string secondary, int flags, string policy, string purpose, string[] roots, string[] aliases, int mode)
        {
            // Maps its parameters onto the full overload by position. primary becomes
            // expectedNames, usages is empty, secondary becomes purpose, policy becomes serverName
            // and purpose becomes allowedSignatures. roots and aliases become the error and status
            // output arrays, mode becomes options, and strict is fixed to true. With empty usages
            // no chain entry is ever dropped.
            return await VerifyCertificateAsync(certificate, chain, primary, "", secondary, flags, policy, purpose, roots, aliases, mode, true);
        }

        // --- VerifyCertificateAsync: Full certificate validation ---

        public static async Task<uint> VerifyCertificateAsync(CertificateData certificate, ByteQueue chain, string expectedNames, string usages, string purpose, int flags, string serverName, string allowedSignatures, string[] errors, string[] statuses, int options, bool strict)
        {
            // result starts at Constants.czg, and later stages run only while it still holds that
            // value, so the first failing stage decides the code and message. statuses and errors
            // need at least one element, since index 0 is written.
            uint result = 0;

            result = Constants.czg;
            statuses[0] = "OK";

            // Bit 0x1 of flags skips this stage. Otherwise a nonzero certificate.mN() sets
            // Constants.czh and the validity-period message, which also keeps the chain and
            // server-name stages from running.
            if ((flags & 1) == 0)
            {
                int validity = certificate.mN();
                if (validity != 0)
                {
                    statuses[0] = "A required certificate is not within its validity period.";
                    result = Constants.czh;
                }
            }

            string joined = "";
            bool skipLast = false;

            // When usages is a non-empty comma-separated list, the last chain entry is parsed with
            // type 9. If its WW() equals one of the items, that entry is left out of the joined
            // text. For example, with three chain entries, usages "a,b" and a last entry whose
            // WW() is "b", joined holds entries 0 and 1 separated by CRLF.
            if (chain.Count > 0 && !ArrayHelper.jQ(usages))
            {
                string[] usageList = ArrayHelper.Wd(usages, ",");
                CertificateData last = new CertificateData(9, (string)chain[chain.Count - 1], "", "*");
                for (int i = 0; i < usageList.Length; i++)
                {
                    if (last.WW().Equals(usageList[i]))
                    {
                        skipLast = true;
                        break;
                    }
                }
            }

            // Entries are joined in chain order with CRLF between them and none after the last.
            for (int index = 0; index < chain.Count; index++)
            {
                if (index == chain.Count - 1 && skipLast)
                {
                    break;
                }

                if (joined.Length > 0)
                {
                    joined += "\r\n";
                }

                joined += (string)chain[index];
            }

            try
            {
                ChainEngine engine = new ChainEngine();
                // strict is handed to the engine before any validation call.
                engine.d(strict);

                CertificateData target = certificate;
                // With more than one chain entry, the target is rebuilt from the joined text with
                // certificate.mo() as the fourth argument; a single-entry chain validates the
                // original certificate object.
                if (chain.Count > 1 && joined.Length > 0)
                {
                    target = new CertificateData(9, joined, "", certificate.mo());
                }

                if (result == Constants.czg)
                {
                    // Each root from expectedNames is parsed with type 7 and handed to engine.U
                    // before engine.t runs.
                    if (!ArrayHelper.jQ(expectedNames))
                    {
                        string[] rootList = dt(expectedNames);
                        ByteQueue rootCerts = new ByteQueue();
                        for (int i = 0; i < rootList.Length; i++)
                        {
                            CertificateData root = new CertificateData(7, rootList[i], "", "*");
                            rootCerts.Add(root);
                        }
                        engine.U(rootCerts);
                    }

                    // A nonzero engine.t result marks the chain as Constants.czi, but the
                    // revocation checks below still run and an SshException from them can
                    // overwrite that result.
                    if (engine.t(target, purpose, flags) != 0)
                    {
                        result = Constants.czi;
                        statuses[0] = "A certification chain processed correctly but terminated in a root certificate not trusted by the trust provider.";
                    }

                    try
                    {
                        // Bit 0x8 requests OCSP that throws on any failure and takes precedence
                        // over bit 0x4, which requests OCSP that returns false instead. The
                        // returned boolean is discarded, so only exceptions affect the outcome.
                        if (((options & 4) != 0) || ((options & 8) != 0))
                        {
                            if ((options & 8) != 0)
                            {
                                await CheckOcspAsync(certificate, target, chain, expectedNames, true);
                            }
                            else
                            {
                                await CheckOcspAsync(certificate, target, chain, expectedNames, false);
                            }
                        }

                        // Likewise, bit 0x2 checks the leaf CRL with throwing failures and bit 0x1
                        // without. Either bit also checks every further chain entry and the roots
                        // in non-throwing mode, though those calls still throw on a CRL signature
                        // mismatch or a revoked serial.
                        if (((options & 1) != 0) || ((options & 2) != 0))
                        {
                            if ((options & 2) != 0)
                            {
                                await CheckCrlAsync(certificate, 0, target, chain, expectedNames, true);
                            }
                            else
                            {
                                await CheckCrlAsync(certificate, 0, target, chain, expectedNames, false);
                            }

                            // The position is passed so that the CRL issuer search in
                            // CheckCrlAsync starts at this member's own place in the chain.
                            for (int position = 1; position < chain.Count; position++)
                            {
                                CertificateData member = new CertificateData(9, (string)chain[position], "", "*");
                                await CheckCrlAsync(member, position, target, chain, expectedNames, false);
                            }

                            if (!ArrayHelper.jQ(expectedNames))
                            {
                                string[] rootList = dt(expectedNames);

                                // The roots loop starts at index 1, so the first root in
                                // expectedNames is not CRL-checked here.
                                for (int position = 1; position < rootList.Length; position++)
                                {
                                    CertificateData root = new CertificateData(9, rootList[position], "", "*");
                                    await CheckCrlAsync(root, position, target, chain, expectedNames, false);
                                }
                            }
                        }
                    }
                    catch (SshException failure)
                    {
                        // The exception's d() becomes the result and a() the status, so a
                        // revocation failure replaces an earlier Constants.czi.
                        result = (uint)failure.d();
                        statuses[0] = failure.a();
                    }
                }

                engine = null;
                target = null;
            }
            catch (Exception error)
            {
                // Any other exception, including an SshException raised by the chain engine or by
                // certificate parsing, lands here. Only errors[0] is filled, and statuses[0] keeps
                // its last value.
                errors[0] = "Error verifying certificate chain: " + SshException.E(error);
                result = 0x00000113;
            }

            if (result == Constants.czg)
            {
                // The host name check runs only when every earlier stage passed and serverName is
                // non-empty. It fails with 275 only when neither Constants.q against
                // certificate.mo() nor Constants.F against certificate.mW() accepts serverName.
                if (!ArrayHelper.jQ(serverName) && (!Constants.q(certificate.mo(), serverName) && !Constants.F(certificate.mW(), serverName)))
                {
                    result = 275;
                    statuses[0] = "Server name does not match server certificate";
                }
            }

            // This stage runs whatever the earlier result was, and its 280 returns replace it.
            // Each recognized algorithm name maps to a hash and key pair that r checks against
            // allowedSignatures; for example, "RSA_SHA256RSA" is checked as sha256 with rsa.
            if (!ArrayHelper.jQ(allowedSignatures) && certificate != null && (object)certificate.mZ() != null)
            {
                string algorithm = certificate.mZ().Trim();
                bool allowed = true;

                if (ArrayHelper.WQ(algorithm, "sha1RSA"))
                    allowed = r(allowedSignatures, "sha1", "rsa");
                else if (ArrayHelper.WQ(algorithm, "DATA_STRUCTURE"))
                    allowed = r(allowedSignatures, "sha1", "dsa");
                else if (ArrayHelper.WQ(algorithm, "dsa-with-sha256"))
                    allowed = r(allowedSignatures, "sha256", "dsa");
                else if (ArrayHelper.WQ(algorithm, "RSA_MD5"))
                    allowed = r(allowedSignatures, "md5", "rsa");
                else if (ArrayHelper.WQ(algorithm, "RSA_MD5RSA"))
                    allowed = r(allowedSignatures, "md5", "rsa");
                else if (ArrayHelper.WQ(algorithm, "RSA_SHA1RSA"))
                    allowed = r(allowedSignatures, "sha1", "rsa");
                else if (ArrayHelper.WQ(algorithm, "RSA_SHA256RSA"))
                    allowed = r(allowedSignatures, "sha256", "rsa");
                else if (ArrayHelper.WQ(algorithm, "RSA_SHA384RSA"))
                    allowed = r(allowedSignatures, "sha384", "rsa");
                else if (ArrayHelper.WQ(algorithm, "RSA_SHA512RSA"))
                    allowed = r(allowedSignatures, "sha512", "rsa");
                else if (ArrayHelper.WQ(algorithm, "RSA_SHA224RSA"))
                    allowed = r(allowedSignatures, "sha224", "rsa");
                else if (ArrayHelper.WQ(algorithm, "ECDSA_SHA1"))
                    allowed = r(allowedSignatures, "sha1", "ecdsa");
                else if (ArrayHelper.WQ(algorithm, "ECDSA_SHA224"))
                    allowed = r(allowedSignatures, "sha224", "ecdsa");
                else if (ArrayHelper.WQ(algorithm, "ECDSA_SHA256"))
                    allowed = r(allowedSignatures, "sha256", "ecdsa");
                else if (ArrayHelper.WQ(algorithm, "ECDSA_SHA384"))
                    allowed = r(allowedSignatures, "sha384", "ecdsa");
                else if (ArrayHelper.WQ(algorithm, "ECDSA_SHA512"))
                    allowed = r(allowedSignatures, "sha512", "ecdsa");
                else
                {
                    // A name outside this list fails even when allowedSignatures would accept its
                    // hash and key.
                    statuses[0] = "Unrecognized server certificate signature algorithm (" + algorithm + ").";
                    return 280;
                }

                if (!allowed)
                {
                    statuses[0] = "Unsupported certificate signature algorithm (" + algorithm + "). Supported signature algorithms: " + allowedSignatures;
                    return 280;
                }
            }

            joined = null;

            return result;
        }

        // --- CheckCrlAsync: Certificate with auto-CRL ---

        public static async Task<bool> CheckCrlAsync(CertificateData certificate, int index, CertificateData issuer, ByteQueue chain, string issuerNames, bool throwOnFailure)
        {
            // mY() yields distribution point strings. An empty list fails as unsupported, throwing
            // or returning false per throwOnFailure.
            ByteQueue distributionPoints = certificate.mY();
            if (distributionPoints.Count == 0)
            {
                if (throwOnFailure)
                    throw new SshException(280, "CRL check failed: CRL is not supported by the certificate.");
                else
                    return false;
            }

            for (int n = 0; n < distributionPoints.Count; n++)
            {
                // Every http or https point must pass, and other schemes are skipped, so a list
                // with none of them returns true without any download.
                string url = ((string)distributionPoints[n]).Trim();

                if (!url.StartsWith("http://", StringComparison.Ordinal) && !url.StartsWith("https://", StringComparison.Ordinal))
                    continue;

                CrlData crl = new CrlData();
                // Each point is fetched with a GET, and the first empty download ends the whole
                // check.
                byte[] crlData = await FetchUrlAsync(url, null, null);

                if (crlData == null || crlData.Length == 0)
                {
                    if (throwOnFailure)
                        throw new SshException(280, "Failed to get a valid response from the CRL server: " + url);
                    else
                        return false;
                }

                // crl.S receives the download. Afterwards crl.l is matched against candidate
                // names, crl.h, crl.j and crl.d feed the signature check, and crl.V and crl.D are
                // read in parallel by entry index.
                crl.S(crlData);
                CertificateData crlIssuer = null;

                // Chain candidates come from issuer.c() starting at index, so a member at position
                // 2 only looks at entries 2 onward. A match is re-parsed from candidate.q() with
                // type 7.
                if (chain.Count > 1)
                {
                    CertificateData[] candidates = issuer.c();
                    for (int position = index; position < candidates.Length; position++)
                    {
                        CertificateData candidate = candidates[position];
                        string candidateName = Lq(candidate.mo());
                        if (crl.l.Equals(candidateName))
                        {
                            crlIssuer = new CertificateData(7, candidate.q(), "", "*");
                            break;
                        }
                    }
                }

                // Roots from issuerNames are tried next, each parsed with type 7 and matched by Lq
                // of its mo().
                if (crlIssuer == null && !ArrayHelper.jQ(issuerNames))
                {
                    string[] roots = dt(issuerNames);
                    for (int d = 0; d < roots.Length; d++)
                    {
                        CertificateData root = new CertificateData(7, roots[d], "", "*");
                        string rootName = Lq(root.mo());
                        if (crl.l.Equals(rootName))
                        {
                            crlIssuer = root;
                            break;
                        }
                    }
                }

                if (crlIssuer == null)
                {
                    if (throwOnFailure)
                        throw new SshException(280, "Failed to find the Issuer of the CRL: " + url);
                    else
                        return false;
                }

                // A failed signature check throws regardless of throwOnFailure.
                if (!A(crl.h, crl.j, crl.d, crlIssuer))
                {
                    throw new SshException(280, "Server CRL cert signature mismatched.");
                }

                // A list with no entries revokes nothing, so the next point is checked.
                if (crl.V.Count == 0)
                    continue;

                // The serial from mH() is converted by ArrayHelper.jK and compared with each entry
                // through mg. A match throws with the date at the same index of crl.D, regardless
                // of throwOnFailure.
                byte[] serial = ArrayHelper.jK(certificate.mH());
                for (int entry = 0; entry < crl.V.Count; entry++)
                {
                    if (mg((byte[])crl.V[entry], serial))
                    {
                        throw new SshException(280, "The certificate was revoked. The revocation date is: " + crl.D[entry]?.ToString());
                    }
                }
            }

            return true;
        }

        // --- OrderChain: Sort lists ---

        public static void OrderChain(ByteQueue items)
        {
            // The nodes are reordered first, and each original item then follows its node: the
            // node's new index from nodes.IndexOf is passed with the item to items.m. The copy in
            // original keeps the old order readable while items is being changed.
            ByteQueue original = new ByteQueue();
            ByteQueue nodes = new ByteQueue();

            for (int i = 0; i < items.Count; i++)
            {
                nodes.Add(((ChainItem)items[i]).q);
                original.Add(items[i]);
            }

            LinkChain(nodes);

            for (int i = 0; i < items.Count; i++)
            {
                int position = nodes.IndexOf(((ChainItem)original[i]).q);
                items.m(original[i], position);
            }
        }

        /// <summary>
        /// Builds a chain around the first node. The first walk follows issuer links, passing each
        /// found node to ordered.T with position 0. The second walk starts from ordered's last
        /// element and appends nodes that name the current one as issuer, and unmatched nodes go at
        /// the end. For example, with nodes [B, A, C], where B's issuer is A's subject and C's
        /// issuer is B's subject, the first walk picks A and then stops, and the second walk picks
        /// C.
        /// </summary>
        public static void LinkChain(ByteQueue nodes)
        {
            // Fewer than two nodes need no ordering, so the list is left as is.
            if (!(nodes.Count > 1)) return;

            ByteQueue ordered = new ByteQueue();
            ChainNode current = (ChainNode)nodes[0];
            // The seed is taken out of the candidates so it cannot be matched again.
            nodes.RemoveAt(0);

            ordered.Add(current);

            while (true)
            {
                ChainNode next = FindLinkedNode(current, nodes, true);
                if (next != null)
                {
                    current = next;
                    ordered.T(current, 0);
                    nodes.Remove(next);
                }
                else
                {
                    break;
                }
            }

            current = (ChainNode)ordered[ordered.Count - 1];
            while (true)
            {
                ChainNode next = FindLinkedNode(current, nodes, false);
                if (next != null)
                {
                    current = next;
                    ordered.Add(current);
                    nodes.Remove(next);
                }
                else
                {
                    break;
                }
            }

            // Nodes that neither walk reached keep their relative order after the linked run.
            for (int i = 0; i < nodes.Count; i++)
                ordered.Add(nodes[i]);

            // The caller's list is refilled in place, since OrderChain reads the new order from
            // this same object.
            nodes.Clear();
            for (int i = 0; i < ordered.Count; i++)
                nodes.Add(ordered[i]);
        }

        private static ChainNode FindLinkedNode(ChainNode node, ByteQueue candidates, bool matchIssuer)
        {
            // Names are compared after passing through k, and the first candidate in list order
            // wins, so with duplicate names the earlier one is chosen. The match is removed from
            // candidates before returning, which is why a node whose issuer equals its own subject
            // never matches itself.
            string subjectName = k(node.I.K.c.N);
            string issuerName = k(node.I.K.dhq.N);

            if (matchIssuer)
            {
                // With matchIssuer true, it looks for a candidate whose subject equals this node's
                // issuerName.
                for (int i = 0; i < candidates.Count; i++)
                {
                    ChainNode candidate = (ChainNode)candidates[i];
                    string candidateSubject = k(candidate.I.K.c.N);
                    if (issuerName.Equals(candidateSubject))
                    {
                        candidates.RemoveAt(i);
                        return candidate;
                    }
                }
            }
            else
            {
                // With matchIssuer false, it looks for a candidate whose issuer equals this node's
                // subjectName.
                for (int i = 0; i < candidates.Count; i++)
                {
                    ChainNode candidate = (ChainNode)candidates[i];
                    string candidateIssuer = k(candidate.I.K.dhq.N);
                    if (subjectName.Equals(candidateIssuer))
                    {
                        candidates.RemoveAt(i);
                        return candidate;
                    }
                }
            }

            // null tells LinkChain that the walk in that direction is finished.
            return null;
        }
    }
}
