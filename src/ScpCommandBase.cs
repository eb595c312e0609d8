using System.Collections;
using System.Threading.Tasks;

namespace SshClient {
// One channel of the Sshplex engine (ExecutionContext), the base of its shell, exec, SCP and SFTP
// channels. It holds the operation the channel runs: the engine (V), the operation id (I), whether
// it runs asynchronously (h; DoEvents then drives it through FinishAsync), the direction (O: 0 idle,
// 1 download, 2 upload), the step (fjm) and the error stored for it (fjn). The engine hands it the
// channel's data, extended data, requests and close.
internal abstract class ScpCommandBase : Channel {
  protected internal ExecutionContext V = null;
  protected internal string I = "";
  protected internal bool h = false;
  protected internal int O = 0;
  protected internal int fjm = 0;
  protected internal SshException fjn = null;
  // True while the SSH channel is open.
  protected bool isInitialized = false;

  public ScpCommandBase(string name) : base(null, "session", name) {
  }

  public ScpCommandBase(SshSession2 session, string type, string name) : base(session, type, name) {
  }

  public bool IsOpen() {
    return isInitialized;
  }

  public bool IsAsync() {
    return h;
  }

  public void SetAsync(bool value) {
    h = value;
  }

  // The settings go back to their defaults.
  public virtual void Reset() {
  }

  // Takes the settings of the template channel a cloned (asynchronous) channel runs for.
  public virtual void CopyFrom(ScpCommandBase source) {
  }

  // Binds the channel to the engine for a new SSH channel: nothing sent yet, registered under its
  // id in the engine's channel table.
  protected Task ExecuteRequestAsync(ExecutionContext operation) {
    V = operation;
    Reopen(operation);
    d(r(), operation.GetMaxWindowSize(), operation.GetMaxPacketSize());
    BufferPool.j(operation.GetEnvironment(), F(), this);
    return Task.CompletedTask;
  }

  // Opens the SSH channel; the channels then start their service on it.
  public virtual async Task ExecuteAsync(ExecutionContext operation) {
    await ExecuteRequestAsync(operation);
    await operation.ChannelRequestAsync(this, null);
    isInitialized = true;
  }

  // One step of an asynchronous operation, from DoEvents.
  public virtual Task FinishAsync() {
    return Task.CompletedTask;
  }

  // Channel data.
  public virtual Task WriteChunkAsync(SftpPacket packet) {
    return Task.CompletedTask;
  }

  // Channel extended data (type, then the data).
  public virtual Task HandleExtendedDataAsync(SftpPacket packet) {
    return Task.CompletedTask;
  }

  // A channel request from the server; reply[0] tells whether it was handled.
  public virtual void OnChannelRequest(string request, SftpPacket packet, bool[] reply) {
  }

  // The server closed the channel. A channel the engine keeps (shell, exec, SFTP) must be opened
  // again before its next operation; an SCP channel ends its operation itself (U()).
  public virtual void OnClosed() {
  }

  // Fails the running operation: it ends with this error at its next step.
  public void S(int code, string message) {
    fjn = new SshException(code, message);
  }

  // The operation is over and the channel closed.
  public void U() {
    isInitialized = false;
  }

  // Sends data on the channel, waiting for the window as needed.
  public Task g(byte[] data, int offset, int count) {
    return WriteAsync(data, offset, count);
  }
}
}
