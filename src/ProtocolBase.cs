using System;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace SshClient
{
  /// <summary>
  /// Instance base of every engine (HttpProxyConnection, CertificateManager): the charset used
  /// for text, the sync object the component hands in, the owning thread R, the last error lastError,
  /// the timeout, the DoEvents tick and the Config, Error and Timeout virtuals that each layer
  /// overrides. The static defaults live in Defaults.
  /// </summary>
  internal abstract class ProtocolBase : IEngineBase, ITimeoutSettings
  {
    private string productName = "";
    private string buildNumber = "";
    private string charset = "UTF-8";
    // The component's sync object; waits and pulses (BufferPool.K/d) go through it.
    protected internal object age;
    // The owning thread; when set, events raised on other threads are queued to it.
    protected internal object R = null;
    // The error that ended the last connection or lookup, if any.
    protected internal SshException lastError = null;
    // Cancels pending waits on the semaphores of the socket layer.
    protected internal CancellationToken afj = CancellationToken.None;
    // Encodes text in the current charset.
    protected internal CharsetCodec afy;
    // TLS flags (bit 1, bit 8) kept by ConfigureSsl.
    protected internal int agf = 0;
    // Set once the engine is disposed; nothing reconnects after that.
    protected internal bool agd = false;
    // Timeout in seconds; 0 means the engine does not block.
    protected internal int ase = 0;

    protected ProtocolBase(object context)
    {
      age = context ?? new object();
      afy = new CharsetCodec(this);
    }

    /// <summary>The charset used to turn text into bytes and back.</summary>
    public string r()
    {
      return charset;
    }

    public void i(string value)
    {
      charset = value;
    }

    public string GetCharset()
    {
      return r();
    }

    public string GetEncoding()
    {
      return r();
    }

    public string GetMode()
    {
      return r();
    }

    /// <summary>
    /// Called between steps of long operations; there is nothing to check on this platform.
    /// </summary>
    public void y()
    {
    }

    /// <summary>
    /// Stores the error as the last one and throws it as an SshException.
    /// </summary>
    protected internal void r(Exception ex)
    {
      SshException error = ex as SshException;
      if (error == null)
      {
        error = new SshException(ex, 0, SshException.E(ex));
      }
      throw error;
    }

    /// <summary>Whether events are raised on the thread that set this (HF12FireFromMasterThread).</summary>
    public bool H()
    {
      return R != null;
    }

    public void H(bool value)
    {
      R = value ? BufferPool.h() : null;
    }

    /// <summary>Sets the timeout in seconds.</summary>
    public virtual void ApplyWindowSize(int value)
    {
      ase = value;
    }

    public virtual int GetTimeout()
    {
      return ase;
    }

    public virtual void SetTimeout(int value)
    {
      ApplyWindowSize(value);
    }

    /// <summary>The Error event.</summary>
    public virtual void NotifyStatus(int code, string text)
    {
    }

    /// <summary>
    /// One DoEvents tick: waits up to the given number of milliseconds for the sync object to be
    /// pulsed by the socket layer.
    /// </summary>
    internal virtual async Task ReadPacketAsync(int ms)
    {
      await BufferPool.K(age, ms);
    }

    protected internal Task RD(int ms)
    {
      return ReadPacketAsync(ms);
    }

    /// <summary>The Interrupt action; nothing runs at this level to interrupt.</summary>
    public virtual async Task ReenterAsync()
    {
    }

    void IEngineBase.r(string value) { productName = value; }
    void IEngineBase.d(string value) { buildNumber = value; }
    string IEngineBase.H() { return r(); }
    object IEngineBase.i() { return age; }
    void IEngineBase.V(EngineException error) { lastError = error as SshException ?? new SshException(error, error.i(), error.c()); }
    void IEngineBase.SetProductName(string value) { productName = value; }
    void IEngineBase.SetBuildNumber(string value) { buildNumber = value; }
    string IEngineBase.GetCharset() { return r(); }
    object IEngineBase.GetSyncRoot() { return age; }
    void IEngineBase.ReportError(EngineException error) { ((IEngineBase)this).V(error); }
    int ITimeoutSettings.L() { return GetTimeout(); }
    int ITimeoutSettings.GetTimeout() { return GetTimeout(); }

    /// <summary>Config: a setting no layer knows reads as empty and is not stored.</summary>
    protected internal virtual async Task<string> HandleRequestAsync(AuthRequest request)
    {
      return "";
    }
  }

  /// <summary>Turns text into bytes in the owner's current charset.</summary>
  internal sealed class CharsetCodec
  {
    private readonly ProtocolBase owner;

    internal CharsetCodec(ProtocolBase owner)
    {
      this.owner = owner;
    }

    public Encoding m()
    {
      return Encoding.GetEncoding(owner.r());
    }

    public byte[] r(string text)
    {
      return m().GetBytes(text);
    }
  }
}
