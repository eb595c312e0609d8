using System;
using System.Threading.Tasks;

namespace SshClient {
// The shell and exec channels of the Sshplex engine: the command (J() gives it with its line
// terminator H() as it is sent), the stdin held until the channel opens, the exit status (c())
// and, for a shell, the ready flag (b()) set once its prompt is seen. Data is Stdout, extended data
// of type 1 Stderr.
internal abstract class Tw : ScpCommandBase {
  private string command = "";
  private string commandEOL = ProtocolConstants.p;
  private byte[] stdinData = null;
  private string stdinFile = "";
  private int exitStatus = 0;
  private bool exited = false;
  private bool ready = false;

  public Tw(string name) : base(name) {
  }

  public string GetCommand() {
    return command;
  }

  public void U(string value) {
    command = value ?? "";
  }

  // The command as it is sent: ended by the line terminator once.
  public string J() {
    if (command.Length == 0 || command.EndsWith(commandEOL, StringComparison.Ordinal)) return command;
    return command + commandEOL;
  }

  public string H() {
    return commandEOL;
  }

  public void SetCommandEOL(string value) {
    commandEOL = value ?? "";
  }

  public byte[] GetStdin() {
    return stdinData;
  }

  public void SetStdin(byte[] value) {
    stdinData = value;
  }

  public string GetStdinFile() {
    return stdinFile;
  }

  public void SetStdinFile(string value) {
    stdinFile = value ?? "";
  }

  public int c() {
    return exitStatus;
  }

  public bool HasExited() {
    return exited;
  }

  public bool b() {
    return ready;
  }

  public void S(bool value) {
    ready = value;
  }

  public override void Reset() {
    command = "";
    commandEOL = ProtocolConstants.p;
    stdinData = null;
    stdinFile = "";
    exitStatus = 0;
    exited = false;
    ready = false;
    base.Reset();
  }

  public override void CopyFrom(ScpCommandBase source) {
    Tw src = (Tw)source;
    command = src.command;
    commandEOL = src.commandEOL;
    stdinData = src.stdinData;
    stdinFile = src.stdinFile;
    base.CopyFrom(source);
  }

  public override Task ExecuteAsync(ExecutionContext operation) {
    return SendRequestAsync(operation);
  }

  // Opens the channel; the shell then asks for its terminal and starts the shell.
  public virtual async Task SendRequestAsync(ExecutionContext parent) {
    exited = false;
    await base.ExecuteAsync(parent);
  }

  public override Task FinishAsync() {
    return EnsureInputAsync();
  }

  public virtual Task EnsureInputAsync() {
    return Task.CompletedTask;
  }

  public override Task WriteChunkAsync(SftpPacket packet) {
    return SendPacketAsync(packet);
  }

  public virtual async Task SendPacketAsync(SftpPacket packet) {
    await ProcessDataAsync(packet.pH());
  }

  // Stdout.
  public virtual async Task ProcessDataAsync(byte[] data) {
    if (V != null) {
      V.W(I, this, data);
    }
  }

  // Stderr.
  public virtual void OnDataReceived(byte[] data) {
    if (V != null) {
      V.b(I, this, data);
    }
  }

  public override async Task HandleExtendedDataAsync(SftpPacket packet) {
    if (packet.pS() == 1) OnDataReceived(packet.pH());
  }

  public override void OnChannelRequest(string request, SftpPacket packet, bool[] reply) {
    if (request == "exit-status") {
      exitStatus = packet.pS();
      exited = true;
      reply[0] = true;
    }
  }

  public override void OnClosed() {
    exited = true;
    isInitialized = false;
  }
}
}
