using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using SshClient;
using Xunit;

namespace RaldaRix.Tests {
// The Sshell component's engine, created and driven as src/nsoftware/RaldaRix/Sshell.cs drives it,
// with this sink in the component's place (the public component refuses: no licence).
public class SshellTests {
  internal sealed class Sink : ISshellComponent, IScpConfiguration {
    private readonly StringBuilder stdout = new StringBuilder(), stderr = new StringBuilder(), events = new StringBuilder();
    public string Stdout { get { lock (stdout) return stdout.ToString(); } }
    public string Stderr { get { lock (stderr) return stderr.ToString(); } }
    public string Events { get { lock (events) return events.ToString(); } }

    public void FireConnected(int statusCode, string description) { lock (events) events.Append("Connected " + statusCode + ";"); }
    public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {}
    // Disconnected is held for HoldDisconnectedMs once Disconnecting is set, then runs Within.
    public int HoldDisconnectedMs;
    public Action Within;
    public readonly ManualResetEventSlim Disconnecting = new ManualResetEventSlim();
    public void FireDisconnected(int statusCode, string description) { Disconnecting.Set(); Thread.Sleep(HoldDisconnectedMs); Within?.Invoke(); lock (events) events.Append("Disconnected;"); }
    public void FireError(int errorCode, string description) { lock (events) events.Append("Error " + errorCode + ";"); }
    public void FireStderr(byte[] text) { lock (stderr) stderr.Append(Encoding.UTF8.GetString(text)); }
    public void FireStdout(byte[] text) { lock (stdout) stdout.Append(Encoding.UTF8.GetString(text)); }
    public void FireLog(int logLevel, string message, string logType) {}
    public void FireSSHCustomAuth(string[] packet) {}
    public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) {}
    public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) { accept[0] = true; }
    public void FireSSHStatus(string message) {}
  }

  // The engine with the defaults the component's constructor sets, then SSHHost, SSHPort,
  // SSHUser and SSHPassword.
  internal static SshEngine2 Engine(Sink sink) {
    SshEngine2 obj = new SshEngine2(sink, new object());
    ((IEngineBase)obj).r("RaldaRix");
    ((IEngineBase)obj).d("8669");
    obj.uC(0);
    obj.g(2);
    ((IAlgorithmSettings)obj).V("none,zlib");
    ((IAlgorithmSettings)obj).y("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
    ((IAlgorithmSettings)obj).r("");
    obj.y("");
    obj.d(22);
    ((IAuthSettings)obj).x("");
    obj.uR(0);
    ((IAlgorithmSettings)obj).r(TestServer.Host);
    obj.d(TestServer.Port);
    ((IAuthSettings)obj).x(TestServer.User);
    obj.y(TestServer.Password);
    return obj;
  }

  // DoEvents until done or 20 s pass.
  static void Pump(SshEngine2 obj, Func<bool> done) {
    DateTime end = DateTime.UtcNow.AddSeconds(20);
    while (!done() && DateTime.UtcNow < end) obj.Xv();
    Assert.True(done(), "timed out");
  }

  [Fact]
  public void ConnectLogsOnAndLogsOff() {
    Sink sink = new Sink();
    SshEngine2 obj = Engine(sink);
    obj.Ax();
    Assert.True(obj.uY());
    Assert.Contains("Connected 0;", sink.Events);
    obj.pD();
    Assert.False(obj.uY());
    obj.n(TestServer.Host, TestServer.Port);
    Assert.True(obj.uY());
    obj.AT();
    Assert.False(obj.uY());
    Assert.Contains("Disconnected;", sink.Events);
  }

  // The connection ends on the receive side (here its socket is shut) and that close is still
  // being reported when the application disconnects: Disconnect returns only once it is done, so
  // the report cannot reach the next connection (it failed that connect with "Connection closed.").
  // A Disconnect from within that report returns at once.
  [Fact]
  public void DisconnectWaitsForACloseUnderWay() {
    Sink sink = new Sink { HoldDisconnectedMs = 500 };
    SshEngine2 obj = Engine(sink);
    obj.Ax();
    obj.recordLayer.n.Shutdown(SocketShutdown.Both);
    Assert.True(sink.Disconnecting.Wait(20000));
    obj.AT();
    Assert.Contains("Disconnected;", sink.Events);
    obj.n(TestServer.Host, TestServer.Port);
    Assert.True(obj.uY());
    sink.Within = () => obj.AT();
    obj.recordLayer.n.Shutdown(SocketShutdown.Both);
    DateTime end = DateTime.UtcNow.AddSeconds(20);
    while (sink.Events != "Connected 0;Disconnected;Connected 0;Disconnected;" && DateTime.UtcNow < end) Thread.Sleep(20);
    Assert.Equal("Connected 0;Disconnected;Connected 0;Disconnected;", sink.Events);
  }

  // Timeout 0 (the component's default): Execute returns once the command runs; its output, exit
  // and exit status come in while the application pumps DoEvents.
  [Fact]
  public void ExecuteDeliversStdoutStderrAndExitStatus() {
    Sink sink = new Sink();
    SshEngine2 obj = Engine(sink);
    obj.pj("echo out; ls /no-such-dir; exit 3");
    Pump(obj, () => obj.XO("CommandHasExited") == "True");
    Assert.Equal("out\n", sink.Stdout);
    Assert.Contains("No such file or directory", sink.Stderr);
    Assert.Equal("3", obj.XO("ExitStatus"));
    obj.XO("CloseStdIn");
    obj.pj("echo again");
    Pump(obj, () => obj.XO("CommandHasExited") == "True");
    Assert.Equal("out\nagain\n", sink.Stdout);
    Assert.Equal("0", obj.XO("ExitStatus"));
    obj.pD();
  }

  // Stdin set before Execute goes to that command only, not again to the next one.
  [Fact]
  public void StdinGoesOnlyToTheNextCommand() {
    Sink sink = new Sink();
    SshEngine2 obj = Engine(sink);
    obj.q(Encoding.ASCII.GetBytes("alpha\nbeta\ngamma\n"));
    obj.pj("sort -r");
    Pump(obj, () => obj.XO("CommandHasExited") == "True");
    obj.XO("CloseStdIn");
    obj.pj("cat");
    Pump(obj, () => obj.XO("CommandHasExited") == "True");
    Assert.Equal("gamma\nbeta\nalpha\n", sink.Stdout);
    obj.pD();
  }

  // With a timeout Execute logs on, waits for the command and logs off; a command whose server
  // goes away before it exits fails with 1033 and its ErrorMessage. The command ends its server
  // once its stdin ends: by then Execute has sent all it sends and only waits for the exit.
  [Fact]
  public void ExecuteWhoseServerGoesAwayReportsItsError() {
    SshEngine2 obj = Engine(new Sink());
    obj.uR(20);
    obj.pj("echo waited");
    Assert.False(obj.uY());
    Assert.Equal("", obj.q());
    EngineException error = Assert.ThrowsAny<EngineException>(() => obj.pj("cat >/dev/null; kill -9 $PPID"));
    Assert.Equal(1033, error.i());
    Assert.Contains("server disconnected before the process exited", obj.q());
  }

  // A shell with a terminal: each SendCommand waits for the prompt, then stdin text and bytes go
  // to the same shell.
  [Fact]
  public void ShellTakesCommandsAndStdin() {
    Sink sink = new Sink();
    SshEngine2 obj = Engine(sink);
    obj.XO("ShellPrompt=$");
    obj.Ax();
    obj.g("expr 40 + 2");
    Assert.Contains("42", sink.Stdout);
    obj.g("expr 50 + 5");
    Assert.Contains("55", sink.Stdout);
    obj.U("expr 60 + 6\n");
    obj.E(Encoding.ASCII.GetBytes("expr 70 + 7\n"));
    Pump(obj, () => sink.Stdout.Contains("77"));
    Assert.Contains("66", sink.Stdout);
    obj.pD();
  }

  // StripANSI: the escape sequences leave the shell's output and a command's Stderr.
  [Fact]
  public void StripANSIRemovesEscapeSequences() {
    Sink sink = new Sink();
    SshEngine2 obj = Engine(sink);
    obj.XO("ShellPrompt=$");
    obj.XO("StripANSI=true");
    obj.Ax();
    obj.g("printf '\\033[1mBOLD\\033[0m\\n'");
    Assert.Contains("BOLD\r\n", sink.Stdout);
    obj.pj("printf '\\033[31mRED\\033[0m\\n' >&2");
    Pump(obj, () => obj.XO("CommandHasExited") == "True");
    Assert.Equal("RED\n", sink.Stderr);
    Assert.DoesNotContain("\u001b", sink.Stdout);
    obj.pD();
  }

  // After an Execute, at Timeout 0 and with a timeout, SendCommand opens a new shell and Stdin is
  // kept for the next command.
  [Fact]
  public void SendCommandAfterExecuteOpensAShell() {
    Sink sink = new Sink();
    SshEngine2 obj = Engine(sink);
    obj.XO("ShellPrompt=$");
    obj.Ax();
    obj.g("expr 40 + 2");
    obj.pj("echo exec");
    Pump(obj, () => obj.XO("CommandHasExited") == "True");
    obj.q(Encoding.ASCII.GetBytes("kept\n"));
    obj.g("expr 50 + 5");
    Assert.Matches("(?s)42.*exec\n.*55", sink.Stdout);
    obj.uR(20);
    obj.pj("cat");
    obj.g("expr 60 + 6");
    Assert.Matches("(?s)55.*kept\n.*66", sink.Stdout);
    obj.pD();
  }

  // Interrupt from another thread while SendCommand waits: the shell gets Ctrl-C, stops the
  // command and shows its prompt, so SendCommand returns long before the command would end.
  [Fact]
  public void InterruptStopsTheRunningCommand() {
    Sink sink = new Sink();
    SshEngine2 obj = Engine(sink);
    obj.XO("ShellPrompt=$");
    obj.Ax();
    Thread interrupter = new Thread(() => {
      DateTime end = DateTime.UtcNow.AddSeconds(10);
      while (!sink.Stdout.Contains("sleep 30") && DateTime.UtcNow < end) Thread.Sleep(20);
      obj.XQ();
    });
    interrupter.Start();
    Stopwatch watch = Stopwatch.StartNew();
    obj.g("sleep 30");
    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(15));
    interrupter.Join();
    obj.g("expr 3 + 4");
    Assert.Contains("7", sink.Stdout);
    obj.pD();
  }
}
}
