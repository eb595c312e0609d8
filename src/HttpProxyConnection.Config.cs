/*
 * Handles configuration requests for an HTTP proxy connection by name. Each recognised name reads
 * a field, accessor or helper object and returns it as a string, or stores a value taken from the
 * request. Names that no branch matches go to the base class handler. The state it touches is
 * shared with the async helpers below it, mainly recordLayer, the lazily created proxySettings and
 * the bch object. Those helpers cover waiting for pending output to drain, resetting the
 * handshake, running, and pausing.
 */
using System;
using System.Collections;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using SshClient;

namespace SshClient{
	internal partial class HttpProxyConnection:IConnectionFlush,IConnectionHandler{ 
    /// <summary>
    /// Walks one else-if chain and matches the request with i.W(name). Inside a branch, a true
    /// i.U() returns the current value and a false one stores the incoming value. Stores then fall
    /// to the closing return "". Some keys share a branch through ||. Keys that put i.U() in the
    /// branch condition itself can only be read. These are CurrentNTLMUser,
    /// KerberosLog/NegotiateLog, RemoteHostIP and the SSLNegotiated* group. A write to one of them
    /// matches nothing here and is passed to the base handler.
    /// </summary>
    protected internal override async Task<string> HandleRequestAsync(AuthRequest i){
      if (i.W("Domain")) {
        if (i.U()) { return serverName; }
        else { serverName = i.W(); }
      }else if (i.W("ShareLocalPort")) {
        if (i.U()) { return recordLayer.IY().ToString(); }
        else { recordLayer.ID(i.m()); }
      }else if (i.W("LocalHost")) {
        if (i.U()) { return MI(); }
        else { MR(i.d()); }
      }else if (i.W("LocalPort")) {
        if (i.U()) { return MB().ToString(); }
        else { MM(i.V()); }
      }else if (i.W("FirewallData")) {
        if (i.U()) { return ArrayHelper.jC( KB()); }
        else { rF(ArrayHelper.jw(i.W())); }
      }else if (i.W("FirewallListener")) {
        if (i.U()) { return Du().ToString(); }
        else { pj(i.m()); }
      }else if (i.W("SingleLineMode")) {
        if (i.U()) { return DW().ToString(); }
        else { pb(i.m()); }
      }else if (i.W("TcpNoDelay")) {
        if (i.U()) { return IsTcpNoDelay().ToString(); }
        else { SetTcpNoDelay(i.m()); }
      }else if (i.W("InBufferSize")) {
        if (i.U()) { return GetInBufferSize().ToString(); }
        else { SetInBufferSize(i.V()); }
      }else if (i.W("OutBufferSize")) {
        if (i.U()) { return GetOutBufferSize().ToString(); }
        else { SetOutBufferSize(i.V()); }
      }else if (i.W("MaxLineLength")) {
        if (i.U()) { return GetMaxLineLength().ToString(); }
        else { SetMaxLineLength(i.V()); }
      }else if (i.W("UseHTTPPolicyFileMethod")) {
        if (i.U()) { return IsUseHttpPolicyFileMethod().ToString(); }
        else { SetUseHttpPolicyFileMethod(i.m()); }
      }else if (i.W("hf13FireConnectionStatusFromMainThread") || i.W("SynchronizeConnectionStatusEvent")) {
        // Two key names read and write the same isTunneled flag, so setting either one changes
        // what both report.
        if (i.U()) { return isTunneled.ToString(); }
        else { isTunneled = i.m(); }
      }else if (i.W("HF12FireFromMasterThread")) {
        if (i.U()) { return H().ToString(); }
        else { H(i.m()); }
      }else if (i.W("UseIPv6")) {
        if (i.U()) { return DD().ToString(); }
        else {
          // The raw value is trimmed before it is compared. For example, " 3 " becomes "3" and
          // goes to pS as an integer, and so does "2". Any other text is read through i.m() and
          // passed to d instead.
          if (i.d().Trim().Equals(2.ToString())||i.d().Trim().Equals(3.ToString())){
            pS(i.V());
          }
          else{
            d(i.m());
          }
        }
      }else if (i.W("MaxTransferRate")) {
        if (i.U()) { return GetMaxTransferRate().ToString(); }
        else { SetMaxTransferRate(i.y()); }
      }else if (i.W("RaiseProxyReadErrors")) {
        if (i.U()) { return useProxyConfig.ToString(); }
        else { useProxyConfig = i.m(); }
      }else if (i.W("RecvBufferSize")) {
        // The cast goes through object to reach TcpClientSocket, and it throws
        // InvalidCastException if recordLayer is some other runtime type.
        TcpClientSocket t=(TcpClientSocket)(object)recordLayer;
        if (i.U()) { return t.GetReceiveBufferLength().ToString(); }
        else { t.SetReceiveBufferSize(i.V()); }
        // Clearing t affects only this local variable, not recordLayer.
        t=null;
      }else if (i.W("IgnoreResetErrors")) {
        if (i.U()) { return recordLayer.Me().ToString(); }
        else { recordLayer.MN(i.m()); }
      }else if (i.W("MustUseThreadPool")) {
        if (i.U()) { return recordLayer.MQ().ToString(); }
        else { recordLayer.MC(i.m()); }
      }else if (i.W("Blocking")) {
        if (i.U()) { return recordLayer.GetBlocking().ToString(); }
        else { recordLayer.SetBlocking(i.m()); }
      }else if (i.W("ForceDisconnectOnSSLExpiredContext")) {
        if (i.U()) { return n().ToString(); }
        else { b(i.m()); }
      }else if (i.W("CertChainFlags")) {
        if (i.U()) { return bbo.ToString(); }
        else { bbo = i.V(); }
      }else if (i.W("GracefullyShutDownSSL")) {
        if (i.U()) { return recordLayer.Ip().ToString(); }
        else { recordLayer.IX(i.m()); }
      }else if (i.W("SSLAlgorithmList")) {
        // SSLAlgorithmList and SSLEnabledCipherSuites both use KY and pX, so they are two names
        // for one setting.
        if (i.U()) { return KY(); }
        else { pX(i.W()); }
      }else if (i.W("SSLSecurityFlags")) {
        if (i.U()) { return KW().ToString(); }
        else { rS(i.V()); }
      }else if (i.W("CurrentNTLMUser") && i.U()) { return handshaker == null ? "" : handshaker.H(); }
      else if (i.W("TLS12SignatureAlgorithms")) {
        if (i.U()) { return bbw; }
        else { bbw = InternalTlsHandler.YU(i.d()); }
      }else if (i.W("ALPNExtension")) {
        if (i.U()) { return bby; }
        else { bby = i.d(); }
      }
      else if (i.W("SSLExtensions")) {
				if (i.U()) {
					// The ?? "" means this read never returns null, even when bcf converts to
					// nothing.
					return ArrayHelper.jR(bcf) ?? "";
				} else {
					bcf = ArrayHelper.jK(i.d());
				}
			}else if (i.W("AllowWeakDHKeys")) {
        if (i.U()) { return bcc.ToString(); }
        else { bcc = i.m(); }
      }else if (i.W("SSLIncludeCertChain")) {
        if (i.U()) { return Dq().ToString(); }
        else { pK(i.m()); }
      }else if (i.W("SSLEnabledCipherSuites")) {
        if (i.U()) { return KY(); }
        else { pX(i.W()); }
      }else if (i.W("ReuseSSLSession")) {
        if (i.U()) { return DC().ToString(); }
        else { pQ(i.m()); }
      }else if (i.W("SSLProvider")) {
        if (i.U()) { return KV() ?? ""; }
        else { pi(i.d()); }
      }else if (i.W("SSLCipherStrength")) {
        if (i.U()) { return KM().ToString(); }
        else { pd(i.V()); }
      }else if (i.W("SSLEnabledProtocols")) {
        if (i.U()) { return KP().ToString(); }
        else { pz(i.V()); }
      }else if (i.W("SSLClientMode")) {
        if (i.U()) { return DH().ToString(); }
        else { pY(i.m()); }
      }else if (i.W("SSLKeyLogFile")) {
        if (i.U()) { return bcg; }
        else { bcg = i.d(); }
      }else if (i.W("UseDefaultCredentials")) {
        if (i.U()) { return Dt().ToString(); }
        else { pA(i.m()); }
      }else if (i.W("AcceptAnyServerCert")) {
        if (i.U()) { return KD().ToString(); }
        else { pn(i.m()); }
      }else if (i.W("SSLEnableRenegotiation")) {
        if (i.U()) { return Dn().ToString(); }
        else { pO(i.m()); }
      }else if (i.W("ExtendedProtection")) {
        // The ExtendedProtection key reads and writes the allowSessionReuse field.
        if (i.U()) { return allowSessionReuse.ToString(); }
        else { allowSessionReuse = i.m(); }
      }else if (i.W("FirewallAutoDetect")) {
        // Any firewall key, a read included, creates proxySettings on first use. Once that
        // happens, proxySettings is non-null, so WaitForDrainAsync can consult proxySettings.q().
        if (proxySettings == null) { proxySettings = new FirewallHandle(); }
        if (i.U()) { return proxySettings.x().ToString(); }
        else { proxySettings.J(i.m()); }
      }else if (i.W("FirewallType")) {
        if (proxySettings == null) { proxySettings = new FirewallHandle(); }
        if (i.U()) { return proxySettings.E().ToString(); }
        else { proxySettings.S(i.V()); }
      }else if (i.W("FirewallHost")) {
        if (proxySettings == null) { proxySettings = new FirewallHandle(); }
        if (i.U()) { return proxySettings.d(); }
        else { proxySettings.g(i.d()); }
      }else if (i.W("FirewallPort")) {
        if (proxySettings == null) { proxySettings = new FirewallHandle(); }
        if (i.U()) { return proxySettings.V().ToString(); }
        else { proxySettings.U(i.V()); }
      }else if (i.W("FirewallUser")) {
        if (proxySettings == null) { proxySettings = new FirewallHandle(); }
        if (i.U()) { return proxySettings.U(); }
        else { proxySettings.i(i.d()); }
      }else if (i.W("FirewallPassword")) {
        if (proxySettings == null) { proxySettings = new FirewallHandle(); }
        if (i.U()) { return proxySettings.k(); }
        else { proxySettings.c(i.d()); }
      }else if (i.W("FirewallAuthorization")) {
        if (proxySettings == null) { proxySettings = new FirewallHandle(); }
        if (i.U()) { return proxySettings.L(); }
        else { proxySettings.y(i.d()); }
      }else if (i.W("CloseStreamAfterTransfer")) {
        // The CloseStreamAfterTransfer key is stored in the isSecure field.
        if (i.U()) { return isSecure.ToString(); }
        else { isSecure = i.m(); }
      }
      else if (i.W("UseSystemSSPI")) {
        // The UseSystemSSPI key is stored in the allowRenegotiation field.
        if (i.U()) { return allowRenegotiation.ToString(); }
        else { allowRenegotiation = i.m(); }
      }else if (i.W("KerberosSPN")) {
        if (i.U()) { return k; }
        else { k = i.d(); }
      }else if (i.W("TCPKeepAlive")) {
        if (i.U()) { return IsTcpKeepAlive().ToString(); }
        else { SetTcpKeepAlive(i.m()); }
      }else if (i.W("KeepAliveTime")) {
        if (i.U()) { return GetTcpKeepAliveTime().ToString(); }
        else { SetTcpKeepAliveTime(i.V()); }
      }else if (i.W("KeepAliveInterval")) {
        if (i.U()) { return GetTcpKeepAliveInterval().ToString(); }
        else { SetTcpKeepAliveInterval(i.V()); }
      }else if (i.W("LingerTime")) {
        if (i.U()) { return GetLingerTime().ToString(); }
        else { SetLingerTime(i.V()); }
      }else if (i.W("Linger")) {
        if (i.U()) { return IsLinger().ToString(); }
        else { SetLinger(i.m()); }
      }else if (i.W("NoLMResponseNTLMv1")) {
        // The NoLMResponseNTLMv1 key is stored in the sessionResumed field.
        if (i.U()) { return sessionResumed.ToString(); }
        else { sessionResumed = i.m(); }
      }else if (i.W("UseNTLMV2")) {
        if (i.U()) { return DV().ToString(); }
        else { n(i.m()); }
      }else if (i.W("KerberosKDC")) {
        if (i.U()) { return bdf; }
        else { bdf = i.d(); }
      }else if ((i.W("KerberosLog") || i.W("NegotiateLog")) && i.U()) { return handshaker != null ? handshaker.b() : "";
      }else if (i.W("HTTPErrorEncoding")) {
        if (i.U()) { return bdi; }
        else { bdi = i.d(); }
      }else if (i.W("ConnectionTimeout")) {
        if (i.U()) { return bbl.ToString(); }
        else { bbl = i.V(); }
      }
      else if (i.W("CACertFilePaths")) {
        if (i.U()) { return bdj ?? ""; }
        else { bdj = i.W(); }
      }else if(i.W("TLS13SignatureAlgorithms")){
        if(i.U()){return bci;}
        else{bci=InternalTlsHandler.YF(i.d());}
      }else if(i.W("TLS13KeyShareGroups")){
        // The key-share and supported-group lists for TLS 1.3 both parse with jL(..., true). The
        // TLS 1.2 groups below use false, so the same text can parse differently depending on
        // which key receives it.
        if(i.U()){return bck;}
        else{bck=InternalTlsHandler.jL(i.d(),true);}
      }else if(i.W("TLS13SupportedGroups")){
        if(i.U()){return bcj;}
        else{bcj=InternalTlsHandler.jL(i.d(),true);}
      }else if(i.W("TLS12SupportedGroups")){
        if(i.U()){return bbx;}
        else{bbx=InternalTlsHandler.jL(i.d(),false);}
      }else if(i.W("LogSSLPackets")){
        if(i.U()){return bcd.ToString();}
        else{bcd=i.m();}
      }else if(i.W("SSLDebugEnabled")){
        if(i.U()){return bce.ToString();}
        else{bce=i.m();}
      }else if (i.W("ProxyExceptionsList")) {
        if (i.U()) { return DJ(); }
        else { pF(i.W()); }
      }else if (i.W("MaskSensitive")) {
        if (i.U()) { return Rz().ToString(); }
        else { pp(i.m()); }
      }else if (i.W("AllowPlatformAES")) {
        if (i.U()) { return WW.ToString(); }
        else { WW = i.m(); }
      }else if (i.W("ReduceMemoryAllocation")) {
        if (i.U()) { return WJ.ToString(); }
        else { WJ = i.m(); }
      }else if (i.W("CACerts") || i.W("SSLCACerts")) {
        if (i.U()) { return bca; }
        else { bca = i.W(); }
      }else if (i.W("SSLServerCACerts")) {
        if (i.U()) { return bcb; }
        else { bcb = i.W(); }
      }else if (i.W("SSLExcludedCACerts")) {
        // The excluded-CA, CRL, OCSP, extended-master-secret and required-reuse settings all live
        // on bch, which is used here without a null check.
        if (i.U()) { return bch.cnb; }
        else { bch.cnb = i.W(); }
      }else if (i.W("CheckCRL") || i.W("SSLCheckCRL")) {
        if (i.U()) { return bch.g.ToString(); }
        else { bch.g = i.V(); }
      }else if (i.W("CheckOCSP") || i.W("SSLCheckOCSP")) {
        if (i.U()) { return bch.t.ToString(); }
        else { bch.t = i.V(); }
      }
      else if (i.W("RemoteHostIP") && i.U()) { return KH(); }
      else if (i.U() && (i.W("SSLNegotiatedVersion") || i.W("SSLNegotiatedCipher") || i.W("SSLNegotiatedCipherEncAlg")
       || i.W("SSLNegotiatedCipherSuite") || i.W("SSLNegotiatedKeySize")||i.W("SSLNegotiatedKeyExchange") || i.W("SSLNegotiatedKeyExchangeSize"))) {
        Hashtable m=null;
        // The map is read only when recordLayer exists. A missing layer or a null map both produce
        // an empty string.
        if (recordLayer!=null) m=((IPropertyMap)(TcpClientSocket)(object)recordLayer).r();
        if (m==null){
          return "";
        }
        // SSLNegotiatedCipherEncAlg has no entry of its own here. When the map has
        // "SSLNegotiatedCipher", that entry is returned in its place.
        if (i.W("SSLNegotiatedCipherEncAlg") && m.ContainsKey("SSLNegotiatedCipher")){
          return (string)(BufferPool.w(m,"SSLNegotiatedCipher"));
        }
        // Every other name is looked up under the key from i.r(), and an absent entry gives ""
        // instead of an exception.
        if (!m.ContainsKey(i.r())){
          return "";
        }
        else{
          return (string)(BufferPool.w(m,i.r()));
        }
      }else if (i.W("IgnoreUnsupportedTLSVersions")) {
        // The IgnoreUnsupportedTLSVersions key reads and writes the tls13Allowed field.
        if (i.U()) { return tls13Allowed.ToString(); }
        else { tls13Allowed = i.m(); }
      }else if (i.W("SSLUseExtendedMasterSecret")) {
        if (i.U()) { return bch.o.ToString(); }
        else { bch.o = i.m(); }
      }else if (i.W("SSLRequireReuseSSLSession")) {
        if (i.U()) { return bch.r.ToString(); }
        else { bch.r = i.m(); }
      }
      else { return await base.HandleRequestAsync(i); }
      // Every store branch ends here, so a write always returns an empty string.
      return "";
    }
    /// <summary>
    /// Waits in a bounded loop. The budget starts at r() * ash and drops by 20 on each pass. For
    /// example, a product of 100 allows at most 5 passes, and a product of 0 or less allows none.
    /// The loop keeps going only while the connection reports connected or proxySettings.q() is
    /// true. On a pass where BufferPool.h() equals R, it calls recordLayer.IC() while holding the
    /// age lock and then awaits the event queue before it continues.
    /// </summary>
    internal virtual async Task WaitForDrainAsync(){
      int es = r() * ash;
      while (es > 0 && (IsConnected() || (proxySettings != null && proxySettings.q()))) {
        await BufferPool.K(age,20);
        es -= 20;
        if(BufferPool.h() == R){
          lock(age){recordLayer.IC();}
          await eventQueue.o();
        } 
      }
    }
    /// <summary>
    /// handshakeStage is reset only after recordLayer.IA() completes. If that await throws, the
    /// stage keeps its old value.
    /// </summary>
    internal async Task ResetHandshakeAsync(){
      await recordLayer.IA();
      handshakeStage=0;
    }
		/// <summary>
		/// Delegates the whole run to Do(), and any exception from it propagates to the caller.
		/// </summary>
		internal virtual async Task RunAsync(){
      await Do();
    }
		internal virtual async Task DelayAsync() {
			// Pauses for ase when asf is nonzero and for 20 otherwise.
			await pT(asf != 0 ? ase : 20);
		}
	}
}
