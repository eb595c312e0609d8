using System;
using System.Collections;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SshClient
{
  /// <summary>
  /// The socket transport under HttpProxyConnection: it owns the socket and the receive buffer,
  /// cuts received bytes into lines (single-line mode or an EOL) or records (MaxLineLength with
  /// neither), hands them to the owner while it accepts data, and tells the owner when the
  /// connection opens, fails or closes. TcpClientSocket supplies the socket work.
  /// </summary>
  internal abstract class RecordLayer
  {
    // The owner the data and the connection events go to.
    protected internal HttpProxyConnection bil;
    // The socket; null while not connected.
    protected internal Socket n = null;
    // A socket handed in already made (an accepted connection); ConnectAsync takes it.
    protected internal Socket bim = null;
    // Receive buffer: bytes [bis, biu) are received and not yet handed on; bit is where the
    // next EOL search starts.
    protected internal byte[] biq = new byte[65536];
    protected internal int bis = 0;
    protected internal int bit = 0;
    protected internal int biu = 0;
    // Second receive buffer, for a filter (TLS) that decodes into biq.
    protected internal byte[] J = new byte[65536];
    protected internal byte[] bir = null;
    protected internal InternalTlsHandler bjs = null;
    // True while no receive is outstanding, so ReceiveLoopAsync may post one.
    protected internal bool biw = false;
    protected internal bool bip = false;
    // 0 not connected, 1 connected.
    protected internal int biv = 0;
    // Bytes sent by the last SendAsync, whether a send is running, and the thread running it.
    protected internal int bio = 0;
    protected internal bool bix = false;
    protected internal object E = null;
    // Writable: cleared when a send would block, set again by the write poll.
    protected internal bool I = true;
    // The error that stopped the last connect.
    protected internal SshException biy = null;
    // Last send time and bytes sent, for MaxTransferRate.
    protected internal long bjm = 0;
    protected internal long bji = 0;
    protected internal bool bin = true;
    protected internal bool bjn = false;
    protected internal bool biz = false;
    protected internal bool bja = false;
    // Set while a connect holds bjy.
    protected internal bool bjz = false;
    protected internal SemaphoreSlim bjy = new SemaphoreSlim(1, 1);
    protected internal TaskCompletionSource<int> bjx = null;

    private byte[] eol = new byte[0];
    private bool lineMode = false;
    private int maxLineLength = 0;
    private bool partialLine = false;
    // The line end cut off the last bytes handed on (empty if none was).
    internal byte[] lineEnd = new byte[0];
    private bool tcpNoDelay = false;
    private bool useHttpPolicyFileMethod = false;
    private bool reuseAddress = false;
    private bool ignoreResetErrors = false;
    private bool mustUseThreadPool = false;
    private bool useReservedPorts = false;
    private bool gracefulSslShutdown = false;
    private long maxTransferRate = 0;
    private long rateWindowStart = 0;
    private long rateWindowBytes = 0;
    private SshException lastError = null;
    private readonly object bufferLock = new object();
    private int delivering = 0;
    private bool deliverAgain = false;
    private int closing = 0;  // 1 while a close runs, 2 once it is done
    private Thread closer = null;  // the thread the close runs on
    private readonly AsyncLocal<bool> handingOn = new AsyncLocal<bool>();  // true in the flow IC hands data on in

    protected RecordLayer(HttpProxyConnection owner, Socket socket, object state)
    {
      bil = owner;
      bim = socket;
    }

    protected internal object age
    {
      get { return bil.age; }
    }

    public abstract Task ReceiveLoopAsync();

    public abstract Task SendAsync(byte[] buffer, int offset, int length, int flags, bool blocking);

    protected abstract Task ConnectAsync();

    protected abstract Task DisconnectAsync();

    public abstract void SetLocalHost(string host);

    /// <summary>Connects (true) or closes the socket and reports the close to the owner (false).</summary>
    internal async Task f(bool connect, bool wait)
    {
      if (connect)
      {
        closing = 0;
        lastError = null;
        partialLine = false;
        await ConnectAsync();
        return;
      }
      // A close under way on another thread (the receive side's, when the server closed first)
      // is waited for, so that its report cannot reach a connection opened after this returns;
      // one asked for from within that close (by its Disconnected event) returns at once.
      if (Interlocked.CompareExchange(ref closing, 1, 0) != 0)
      {
        while (closing == 1 && closer != BufferPool.h())
        {
          await ((IConnectionFlush)bil).J();
        }
        await WaitForHandingOnAsync();
        return;
      }
      try
      {
        closer = BufferPool.h();
        bool wasOpen = n != null;
        SshException error = lastError;
        lastError = null;
        await DisconnectAsync();
        if (wasOpen)
        {
          closer = BufferPool.h();
          await If(error);
        }
        V();
      }
      finally
      {
        closing = 2;
      }
      await WaitForHandingOnAsync();
    }

    /// <summary>
    /// After a close: what the receive side got before it (the server's reply to a logoff) may
    /// still be handed on in another flow, and what that asks for (a close, when the SFTP channel
    /// closes) must not reach a connection opened after the close returns, so the close waits for
    /// it. A close asked for from within that flow, or from within the close, returns at once.
    /// </summary>
    private async Task WaitForHandingOnAsync()
    {
      while (delivering == 1 && closing == 2 && !handingOn.Value)
      {
        await ((IConnectionFlush)bil).J();
      }
    }

    /// <summary>The socket is connected: the owner goes on with the proxy or the connection.</summary>
    internal async Task g()
    {
      if (n != null && tcpNoDelay)
      {
        n.NoDelay = true;
      }
      await bil.ConnectAsync();
    }

    /// <summary>Closes the socket after a failed connect.</summary>
    internal async Task c()
    {
      await DisconnectAsync();
    }

    /// <summary>Reports a failed connect to the owner.</summary>
    internal async Task r(SshException error)
    {
      await bil.NotifyErrorAsync(error);
    }

    /// <summary>Reports a closed connection to the owner.</summary>
    internal async Task If(SshException error)
    {
      await bil.FailAsync(error);
    }

    /// <summary>Keeps a socket error; the next close reports it.</summary>
    internal void w(SshException error)
    {
      lastError = error;
    }

    /// <summary>Wakes whoever waits on the owner's sync object.</summary>
    internal void V()
    {
      BufferPool.d(bil.age);
    }

    /// <summary>The socket can be written again after a send that would have blocked.</summary>
    internal void Is()
    {
      try
      {
        TaskRunner.W(bil.ShutdownAsync2());
      }
      catch (Exception ex)
      {
        w(new SshException(ex));
      }
    }

    internal void ew()
    {
      I = false;
    }

    internal bool H()
    {
      return n != null && n.Connected;
    }

    /// <summary>Free space in the receive buffer, after moving the unread bytes to its start.</summary>
    internal int m()
    {
      lock (bufferLock)
      {
        if (bis > 0)
        {
          Array.Copy(biq, bis, biq, 0, biu - bis);
          biu -= bis;
          bit = Math.Max(0, bit - bis);
          bis = 0;
        }
        return biq.Length - biu;
      }
    }

    /// <summary>Counts count more received bytes after offset; gives the new end of the data.</summary>
    internal int a(int offset, int count)
    {
      return offset + count;
    }

    /// <summary>
    /// The receive completion: a close or an error ends the connection; data is counted and
    /// handed on, and the next receive is posted.
    /// </summary>
    internal async void b(object sender, SocketAsyncEventArgs args)
    {
      try
      {
        if (args.UserToken != (object)n || n == null)
        {
          args.Dispose();
          return;
        }
        int count = args.BytesTransferred;
        SocketError status = args.SocketError;
        args.Dispose();
        if (status != SocketError.Success || count <= 0)
        {
          if (status != SocketError.Success && status != SocketError.ConnectionReset)
          {
            w(new SshException((int)status, "Connection error: " + status.ToString() + "."));
          }
          else if (status == SocketError.ConnectionReset && !ignoreResetErrors)
          {
            w(new SshException((int)status, "Connection reset by peer."));
          }
          await f(false, false);
          return;
        }
        lock (bufferLock)
        {
          biu = a(biu, count);
        }
        ((IConnectionFlush)bil).i(count);
        biw = true;
        await IC();
        V();
      }
      catch (Exception ex)
      {
        w(ex as SshException ?? new SshException(ex));
        try
        {
          await f(false, false);
        }
        catch
        {
        }
      }
    }

    /// <summary>
    /// Hands the buffered bytes to the owner while it accepts data: one line at a time in
    /// single-line mode (LF, a CR before it dropped) or with an EOL, else records of
    /// MaxLineLength bytes, else all that is there. Then posts the next receive.
    /// </summary>
    internal async Task IC()
    {
      if (Interlocked.Exchange(ref delivering, 1) == 1)
      {
        deliverAgain = true;
        return;
      }
      handingOn.Value = true;
      try
      {
        do
        {
          deliverAgain = false;
          while (true)
          {
            byte[] chunk = null;
            bool atEol = false;
            lock (bufferLock)
            {
              int available = biu - bis;
              if (available <= 0 || !bil.AcceptsData())
              {
                break;
              }
              int length = -1;
              int consumed = 0;
              if (lineMode || eol.Length > 0)
              {
                byte[] terminator = lineMode ? new byte[] { 10 } : eol;
                int index = IndexOf(biq, Math.Max(bis, bit), biu, terminator);
                int limit = maxLineLength > 0 ? maxLineLength : biq.Length;
                if (index >= 0 && index - bis <= limit)
                {
                  length = index - bis;
                  consumed = length + terminator.Length;
                  atEol = true;
                  if (lineMode && length > 0 && biq[bis + length - 1] == 13)
                  {
                    length--;
                  }
                }
                else if (available >= limit || (bis == 0 && biu == biq.Length))
                {
                  length = Math.Min(available, limit);
                  consumed = length;
                }
                else
                {
                  bit = Math.Max(bis, biu - terminator.Length + 1);
                }
              }
              else if (maxLineLength > 0)
              {
                if (available >= maxLineLength)
                {
                  length = consumed = maxLineLength;
                }
              }
              else
              {
                length = consumed = available;
              }
              if (length < 0)
              {
                break;
              }
              chunk = new byte[length];
              Array.Copy(biq, bis, chunk, 0, length);
              lineEnd = ArrayHelper.L(biq, bis + length, consumed - length);
              bis += consumed;
              bit = bis;
              partialLine = (lineMode || eol.Length > 0) && !atEol;
            }
            await bil.DecodeAsync(chunk, atEol);
          }
        } while (deliverAgain);
      }
      finally
      {
        delivering = 0;
      }
      if (n != null)
      {
        await ReceiveLoopAsync();
      }
    }

    private static int IndexOf(byte[] buffer, int start, int end, byte[] pattern)
    {
      for (int index = start; index <= end - pattern.Length; index++)
      {
        int matched = 0;
        while (matched < pattern.Length && buffer[index + matched] == pattern[matched])
        {
          matched++;
        }
        if (matched == pattern.Length)
        {
          return index;
        }
      }
      return -1;
    }

    /// <summary>One tick: hands on data left in the buffer, else yields.</summary>
    internal async Task MB(int ms)
    {
      if (bis < biu && delivering == 0 && bil.AcceptsData())
      {
        await IC();
      }
      else
      {
        await Task.Delay(ms > 0 ? 1 : 0);
      }
    }

    /// <summary>Waits before a send while MaxTransferRate bytes have gone out this second.</summary>
    internal async Task eI()
    {
      if (maxTransferRate <= 0)
      {
        return;
      }
      long now = Clock.E();
      if (now - rateWindowStart >= 1000)
      {
        rateWindowStart = now;
        rateWindowBytes = bji;
        return;
      }
      if (bji - rateWindowBytes >= maxTransferRate)
      {
        await Task.Delay((int)(1000 - (now - rateWindowStart)));
        rateWindowStart = Clock.E();
        rateWindowBytes = bji;
      }
    }

    /// <summary>Bytes went out; flags other than 1 come here.</summary>
    internal async Task e(int count, byte[] data)
    {
      bil.Q(0, data, 0, count);
    }

    /// <summary>Sends the whole buffer, waiting while the socket is busy.</summary>
    internal async Task Iw(byte[] data)
    {
      E = BufferPool.h();
      await SendAsync(data, 0, data.Length, 0, true);
    }

    /// <summary>Drops the filter state (TLS) of the last connection.</summary>
    internal async Task IA()
    {
      bjs = null;
      partialLine = false;
    }

    /// <summary>The TLS filter, if any.</summary>
    internal InternalTlsHandler Ie()
    {
      return bjs;
    }

    /// <summary>The negotiated TLS properties; none without a filter.</summary>
    public Hashtable r()
    {
      return null;
    }

    /// <summary>Bytes sent by the last send.</summary>
    internal int If()
    {
      return bio;
    }

    /// <summary>EOL.</summary>
    internal void II(byte[] value)
    {
      eol = value ?? new byte[0];
      bit = bis;
    }

    /// <summary>MaxLineLength; with no EOL and no line mode, the record size.</summary>
    internal void MQ(int value)
    {
      maxLineLength = value;
    }

    /// <summary>Single-line mode.</summary>
    internal void Me(bool value)
    {
      lineMode = value;
      bit = bis;
    }

    /// <summary>The last bytes handed on ended without a line end.</summary>
    internal bool MO()
    {
      return partialLine;
    }

    internal bool Mt()
    {
      return useHttpPolicyFileMethod;
    }

    internal void Ms(bool value)
    {
      useHttpPolicyFileMethod = value;
    }

    /// <summary>TcpNoDelay.</summary>
    internal void Mt(bool value)
    {
      tcpNoDelay = value;
      if (n != null)
      {
        n.NoDelay = value;
      }
    }

    internal bool IR()
    {
      return tcpNoDelay;
    }

    /// <summary>MaxTransferRate, bytes per second.</summary>
    internal void Mw(long value)
    {
      maxTransferRate = value;
    }

    internal long MA()
    {
      return maxTransferRate;
    }

    /// <summary>ShareLocalPort (ReuseAddress).</summary>
    internal bool IY()
    {
      return reuseAddress;
    }

    internal void ID(bool value)
    {
      reuseAddress = value;
    }

    /// <summary>IgnoreResetErrors.</summary>
    internal bool Me()
    {
      return ignoreResetErrors;
    }

    internal void MN(bool value)
    {
      ignoreResetErrors = value;
    }

    internal bool MN()
    {
      return ignoreResetErrors;
    }

    /// <summary>MustUseThreadPool.</summary>
    internal bool MQ()
    {
      return mustUseThreadPool;
    }

    internal void MC(bool value)
    {
      mustUseThreadPool = value;
    }

    /// <summary>Whether an unset local port is taken from 512-999.</summary>
    internal bool MC()
    {
      return useReservedPorts;
    }

    /// <summary>GracefullyShutDownSSL.</summary>
    internal bool Ip()
    {
      return gracefulSslShutdown;
    }

    internal void IX(bool value)
    {
      gracefulSslShutdown = value;
    }

    /// <summary>LocalHost given as bytes.</summary>
    internal void MD(byte[] host)
    {
      SetLocalHost(host == null ? "" : System.Text.Encoding.UTF8.GetString(host));
    }
  }
}
