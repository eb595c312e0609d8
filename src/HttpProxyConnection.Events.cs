#pragma warning disable 1591

namespace SshClient
{
  using System;
  using System.Threading;
  using System.Threading.Tasks;

  internal partial class HttpProxyConnection : IConnectionFlush, IConnectionHandler
  {

    internal override async Task ReadPacketAsync(int port)
    {
      await base.ReadPacketAsync(port);
      // Both counters must be positive; a zero or negative value skips the deadline check
      // entirely.
      if ((asi > 0) && (asj > 0) && IsConnected()) {
        // Example: asj = 1000, asi = 30, ash = 1000 and Clock.E() = 31500 give 1000 + 30000 -
        // 31500 = -500, so S(false, false) runs once the deadline has passed.
        long waitFor = (asj + asi * ash - Clock.E());
        if (waitFor <= 0) {
          lastError = new SshException(302, "Timeout.");
          await S(false, false);
        }
      }

      if (recordLayer != null) await recordLayer.MB(port);
    }

    private static String[] ErrorMessages =
      new String[]{"",
          "General SOCKS server failure." /* 1 */,
          "Connection not allowed by ruleset." /* 2 */,
          "Network unreachable." /* 3 */,
          "Host unreachable." /* 4 */,
          "Connection refused." /* 5 */,
          "TTL expired." /* 6 */, 
          "Command not supported." /* 7 */,
          "Address type not supported." /* 8 */};

    private static String[] IdentdErrorMessages =
      new String[]{"",
          "Request rejected or failed." /* 1 */,
          "Request rejected because SOCKS server cannot connect to identd on the client." /* 2 */,
          "Request rejected because the client program and identd report different user-ids." /* 3 */};

    private static int lastReplyCode = -1;

    private async void KeepAliveTimerTick(int timeoutSeconds) {
      TaskCompletionSource<int> keepAliveDone = new TaskCompletionSource<int>();
      Interlocked.Exchange(ref azw, keepAliveDone); //set azw to non-null
      Task timeoutTask = Task.Delay(timeoutSeconds * 1000);
      Task completedTask = await Task.WhenAny(timeoutTask, keepAliveDone.Task);
      if (timeoutTask == completedTask) { //keepAliveDone is finished if/when timeoutTask is
        if (IsConnected()) {
          // Clears azw only if no later tick has swapped in its own source, so a newer timer is
          // never cancelled by an older one.
          Interlocked.CompareExchange(ref azw, null, keepAliveDone); //null out azw *only if* it has the same value as keepAliveDone
          keepAliveDone.SetResult(1);
          await ((IConnectionFlush)this).J(); //sends out last keepalive
          // Re-arms the timer only while still connected and the interval stays positive, which
          // keeps a single chain of ticks running.
          if (IsConnected() && asi > 0) S(asi);
        }
      }
    }

    private async Task FlushWorkerAsync() {
      P();
    }

    internal async Task ExecuteWithFlagAsync(SshException error, object context, object data, bool isServer) {

      if (isTunneled && base.R != null && base.R != BufferPool.h()) {
        eventQueue.b(error, context);
        // Server-side and client-side calls both wait through WaitForReady.
        if (isServer) {
          WaitForReady();
        } else {
          WaitForReady();
        }
      }
      else {
        if (error == null) {
          NotifyReply(data as string, 0, "OK", "");
        }
        else {
          NotifyReply(data as string, error.d(), error.a(), "");
        }
      }
    }

    public void SendReply(string text, SshException error) {
      if (isTunneled && base.R != null && base.R != BufferPool.h()) {
        eventQueue.b(text, error);
        WaitForReady();
      }
      else if (error == null) {
        NotifyReply(text, 0, "OK", "");
      }
      else {
        NotifyReply(text, error.d(), error.a(), "");
      }
    }

    public async Task ProcessRequestAsync(SshException error) {
        await FinishAsync(error, null, null);
    }


    /// <summary>
    /// Throws the firewall error for a refused SOCKS request: d() is 1 for SOCKS5 and 2 for
    /// SOCKS4, a() the reply code.
    /// </summary>
    public async Task HandleRequestAsync(SshException error) {
      string message = "";
      int code = int.Parse(error.a());
      // Codes other than 1 and 2 leave the message empty but still throw below.
      switch (error.d()) {
        case 1: { 
          // Slot 0 of the table is an empty string, so SOCKS5 codes 1-8 index it directly. A
          // code outside the table throws IndexOutOfRangeException.
          message = ErrorMessages[code];
          break;
        }
        case 2: {
          // SOCKS4 codes 91-93 map to slots 1-3; the result must stay within 0..3.
          message = IdentdErrorMessages[code - 90];
          break;
        }
      }
      throw new SshException(118, "Firewall error. " + message);
    }

    virtual public async Task SendErrorAsync(int code, string text) {
      await VK(code, text, "");
    }

    virtual public void NotifyReply(string text, int code, string description, string extra) {
      // With no listener attached, the reply is dropped.
      if (replySink != null) {
        replySink.j(text, code, description);
      }
    }

    virtual public async Task SendDataAsync(byte[] data, bool flag) {
      await VV(data, flag, null);
    }

    virtual public async Task ReceiveDataAsync(int code, byte[] data) {
      await VT(code, data, null);
    }

    public override void NotifyStatus(int code, string text) {
      if (replySink != null) replySink.S(code, text);
    }

    virtual public async Task ShutdownAsync2() {
      await V();
    }


    virtual public async Task ForwardAsync(int code, string text) {
      await BR(code, text);
    }

    virtual public void OnSessionEnded(int code, string text, string extra) {
    }

    // The event fires behind the virtuals above. No component listens at this level: the
    // layers above override the virtuals and raise their own events.
    private async Task VK(int code, string text, string extra) {
    }

    private async Task VV(byte[] data, bool flag, object extra) {
    }

    private async Task VT(int code, byte[] data, object extra) {
    }

    private async Task V() {
    }

    private async Task BR(int code, string text) {
    }

    // Runs the events queued for the owning thread.
    private void P() {
      TaskRunner.W(eventQueue.o());
    }

    // Starts the keep-alive timer: one tick after the given seconds (KeepAliveTimerTick).
    internal void S(int seconds) {
      KeepAliveTimerTick(seconds);
    }
  }
}
