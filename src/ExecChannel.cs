using System.IO;
using System.Threading.Tasks;

namespace SshClient {
// The exec channel of the Sshplex engine: runs the command with "exec", sends the stdin held for
// it (the Stdin bytes, then the StdInFile contents) and ends when the server closes the channel,
// with the exit status. Run synchronously, it returns then (or throws the error); run
// asynchronously (h), it returns the operation id at once and DoEvents reports ExecuteComplete.
internal sealed class ExecChannel : Tw {
  public ExecChannel(string name) : base(name) {
  }

  public async Task<string> RunAsync() {
    fjn = null;
    if (h) I = V.lp();
    try {
      await V.u(this, "exec", GetCommand());
      fjm = 1;
      byte[] stdin = GetStdin();
      if (stdin != null && stdin.Length > 0) await g(stdin, 0, stdin.Length);
      if (!ArrayHelper.jQ(GetStdinFile())) {
        IDataStream file = new FileReaderStream(GetStdinFile());
        try {
          byte[] buffer = new byte[16384];
          int count;
          while ((count = await file.W(buffer, 0, buffer.Length)) > 0) await g(buffer, 0, count);
        }
        finally {
          file.Bz();
        }
      }
    }
    catch (System.Exception ex) {
      fjn = ex as SshException ?? new SshException(ex);
    }
    if (!h) {
      while (fjn == null && !Lq()) await ((IConnectionFlush)V).J();
    }
    await EnsureInputAsync();
    if (!h && fjn != null) throw fjn;
    return I;
  }

  // Ends the command once the channel is closed, or closes it on an error (a canceled operation).
  public override async Task EnsureInputAsync() {
    if (fjm == 0) return;
    if (fjn != null && !Lq()) {
      await LA();
      return;
    }
    if (Lq()) Finish();
  }

  // The server closed the channel: an asynchronous command ends here (the closed channel has left
  // the channel table DoEvents goes through).
  public override void OnClosed() {
    base.OnClosed();
    if (h && fjm != 0) Finish();
  }

  private void Finish() {
    fjm = 0;
    U();
    if (h) {
      V.b(I, fjn != null ? fjn.d() : 0, fjn != null ? fjn.a() : "", c());
    }
  }
}
}
