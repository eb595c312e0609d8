using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using SshClient;
using Xunit;

namespace RaldaRix.Tests {
// The Sshplex component's engine, created and driven as src/nsoftware/RaldaRix/Sshplex.cs drives
// it, with this sink in the component's place. Its methods return an operation id and end with a
// *Complete event that DoEvents delivers. Remote files are unique names in the server's /tmp.
public class SshplexTests {
  internal sealed class Sink : IRaldaRixCore, IScpConfiguration {
    public readonly List<string> Events = new List<string>();
    public readonly Dictionary<string, string> Done = new Dictionary<string, string>();
    public readonly StringBuilder Stdout = new StringBuilder(), Stderr = new StringBuilder();
    public readonly List<string> Listed = new List<string>();

    void Complete(string kind, string operationId, object result) { lock (Done) Done[operationId] = kind + " " + result; }
    public void FireAppendComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath) { Complete("Append", operationId, errorCode); }
    public void FireConnected(int statusCode, string description) { Events.Add("Connected " + statusCode); }
    public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {}
    public void FireCreateFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath) { Complete("CreateFile", operationId, errorCode); }
    public void FireDeleteFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath) { Complete("DeleteFile", operationId, errorCode); }
    public void FireDirList(string operationId, string dirEntry, string fileName, bool isDir, long fileSize, string fileTime, bool isSymlink) { lock (Listed) Listed.Add(fileName + (isDir ? "/" : " " + fileSize)); }
    public void FireDisconnected(int statusCode, string description) { Events.Add("Disconnected"); }
    public void FireDownloadComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath) { Complete("Download", operationId, errorCode); }
    public void FireEndTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath) {}
    public void FireError(string operationId, int errorCode, string description, string localFile, string remoteFile) { lock (Events) Events.Add("Error " + errorCode); }
    public void FireExecuteComplete(string operationId, int errorCode, string errorDescription, int exitStatus) { Complete("Execute", operationId, errorCode + " " + exitStatus); }
    public void FireListDirectoryComplete(string operationId, int errorCode, string errorDescription, string remotePath) { Complete("ListDirectory", operationId, errorCode); }
    public void FireMakeDirectoryComplete(string operationId, int errorCode, string errorDescription, string remotePath) { Complete("MakeDirectory", operationId, errorCode + " " + remotePath); }
    public void FireRemoveDirectoryComplete(string operationId, int errorCode, string errorDescription, string directoryName, string remotePath) { Complete("RemoveDirectory", operationId, errorCode); }
    public void FireRenameFileComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath, string newFileName) { Complete("RenameFile", operationId, errorCode); }
    public void FireStartTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, string[] filePermissions) {}
    public void FireStderr(string operationId, byte[] text) { lock (Stderr) Stderr.Append(Encoding.ASCII.GetString(text)); }
    public void FireStdout(string operationId, byte[] text) { lock (Stdout) Stdout.Append(Encoding.ASCII.GetString(text)); }
    public void FireTransfer(string operationId, int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text, bool[] cancel) {}
    public void FireUpdateFileAttributesComplete(string operationId, int errorCode, string errorDescription, string remoteFile, string remotePath) { Complete("UpdateFileAttributes", operationId, errorCode); }
    public void FireUploadComplete(string operationId, int errorCode, string errorDescription, string localFile, string remoteFile, string remotePath) { Complete("Upload", operationId, errorCode); }
    // With LogLevel 2 each outgoing SFTP packet is logged once sent, before its id is queued. The
    // first, third, ... write or read on a handle is held there: its reply comes in before its id
    // is queued, and the reply to the one before it after.
    public int HoldMs;
    public Action<string> OnLog;
    readonly Dictionary<string, int> sent = new Dictionary<string, int>();
    public void FireLog(int logLevel, string message, string logType) {
      if (OnLog != null) OnLog(message);
      Match packet = Regex.Match(message, @"^\[SFTP\] Outgoing .*(SSH_FXP_WRITE|SSH_FXP_READ),.*Handle=(\w+)");
      if (!packet.Success) return;
      string key = packet.Groups[1].Value + packet.Groups[2].Value;
      sent[key] = sent.TryGetValue(key, out int count) ? count + 1 : 1;
      if (sent[key] % 2 == 1) System.Threading.Thread.Sleep(HoldMs);
    }
    public void FireSSHCustomAuth(string[] packet) {}
    public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) {}
    public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) { accept[0] = true; }
    public void FireSSHStatus(string message) {}
  }

  // The engine with the defaults the component's constructor sets, then ChannelType, SSHUser,
  // SSHPassword and SSHLogon.
  internal static ExecutionContext LoggedOn(Sink sink, int channelType) {
    ExecutionContext obj = new ExecutionContext(sink, new object());
    ((IEngineBase)obj).r("RaldaRix");
    ((IEngineBase)obj).d("8669");
    obj.W(0);
    obj.c("0600");
    obj.y("");
    obj.uC(0);
    obj.x(false);
    obj.V("");
    obj.S("");
    obj.g(2);
    ((IAlgorithmSettings)obj).V("none,zlib");
    ((IAlgorithmSettings)obj).r("");
    ((IAuthSettings)obj).y("");
    obj.d(22);
    obj.x("");
    obj.n(0L);
    obj.uR(60);
    obj.W(channelType);
    obj.x(TestServer.User);
    ((IAuthSettings)obj).y(TestServer.Password);
    obj.n(TestServer.Host, TestServer.Port);
    return obj;
  }

  // DoEvents until every operation id has its completion event, or 20 s pass; the results by id.
  static string[] Await(ExecutionContext obj, Sink sink, params string[] operationIds) {
    DateTime end = DateTime.UtcNow.AddSeconds(20);
    Func<bool> done = () => { lock (sink.Done) return Array.TrueForAll(operationIds, id => sink.Done.ContainsKey(id)); };
    while (!done() && DateTime.UtcNow < end) obj.Xv();
    Assert.True(done(), "timed out: " + string.Join(",", sink.Done.Values));
    return Array.ConvertAll(operationIds, id => sink.Done[id]);
  }

  static byte[] Data(int length) {
    byte[] data = new byte[length];
    new Random(length).NextBytes(data);
    return data;
  }

  static string RemoteName() { return "sshplex-test-" + Guid.NewGuid().ToString("N"); }

  static int Code(Action action) { return Assert.ThrowsAny<EngineException>(action).i(); }

  [Fact]
  public void ConnectsLogsOnLogsOffAndDisconnects() {
    Sink sink = new Sink();
    ExecutionContext obj = LoggedOn(sink, 3);
    Assert.True(obj.uY());
    obj.pD();
    Assert.False(obj.uY());
    ((IAlgorithmSettings)obj).r(TestServer.Host);
    obj.d(TestServer.Port);
    obj.uf(true);
    Assert.True(obj.uY());
    obj.AT();
    Assert.False(obj.uY());
    Assert.Equal(new[] { "Connected 0", "Disconnected", "Connected 0", "Disconnected" }, sink.Events);
  }

  // Several commands run at once on their own channels; each completion carries its exit status.
  [Fact]
  public void ExecutesCommandsWithTheirExitStatusAndOutput() {
    Sink sink = new Sink();
    ExecutionContext obj = LoggedOn(sink, 1);
    try {
      string first = obj.cy("sleep 1; echo one; echo two >&2; exit 3");
      string second = obj.cy("sleep 1; echo three");
      Assert.Equal(2, obj.ss().Count);
      Assert.Equal(new[] { "Execute 0 3", "Execute 0 0" }, Await(obj, sink, first, second));
      Assert.Contains("one", sink.Stdout.ToString());
      Assert.Contains("three", sink.Stdout.ToString());
      Assert.Equal("two\n", sink.Stderr.ToString());
      Assert.Empty(obj.ss());
      // Only the shell and exec channel types run commands.
      obj.W(3);
      Assert.Equal(1039, Code(() => obj.cy("true")));
    } finally {
      obj.pD();
    }
  }

  // CloseStdIn sends EOF to the commands in flight, each on its own channel.
  [Fact]
  public void CloseStdInEndsTheRunningCommands() {
    Sink sink = new Sink();
    ExecutionContext obj = LoggedOn(sink, 1);
    try {
      string first = obj.cy("cat >/dev/null; echo first-got-eof");
      string second = obj.cy("cat >/dev/null; echo second-got-eof");
      obj.XO("CloseStdIn");
      Assert.Equal(new[] { "Execute 0 0", "Execute 0 0" }, Await(obj, sink, first, second));
      Assert.Contains("second-got-eof", sink.Stdout.ToString());
    } finally {
      obj.pD();
    }
  }

  // Commands that end at once, even within Execute, leave Operations empty; SSHLogoff ends a
  // command still running; Disconnect then returns.
  [Fact]
  public void EndedCommandsLeaveOperationsAndLogoffEndsARunningOne() {
    Sink sink = new Sink();
    ExecutionContext obj = LoggedOn(sink, 1);
    // In rounds of 8, below sshd's 10 sessions per connection.
    for (int round = 0; round < 5; round++) {
      string[] ids = new string[8];
      for (int i = 0; i < ids.Length; i++) ids[i] = obj.cy("true");
      Assert.All(Await(obj, sink, ids), result => Assert.Equal("Execute 0 0", result));
    }
    Assert.Empty(obj.ss());
    string running = obj.cy("sleep 10");
    obj.pD();
    Assert.StartsWith("Execute 1040 ", Await(obj, sink, running)[0]);
    Assert.Empty(obj.ss());
    obj.AT();
    Assert.False(obj.uY());
  }

  // With the connection lost under a running command, Disconnect returns.
  [Fact]
  public void DisconnectReturnsOnceTheConnectionIsLost() {
    Sink sink = new Sink();
    ExecutionContext obj = LoggedOn(sink, 1);
    obj.cy("sleep 10");
    // The server's session process, the command's parent, ends the connection.
    obj.cy("kill -9 $PPID");
    DateTime end = DateTime.UtcNow.AddSeconds(20);
    while (obj.uY() && DateTime.UtcNow < end) obj.Xv();
    Assert.False(obj.uY());
    Assert.True(System.Threading.Tasks.Task.Run(() => obj.AT()).Wait(20000));
  }

  // SendCommand opens the shell on first use; SendStdinText types into the same shell. Config
  // reaches the engine's own settings (StripANSI drops the terminal's escape sequences), then the
  // base's.
  [Fact]
  public void RunsAnInteractiveShell() {
    Sink sink = new Sink();
    ExecutionContext obj = LoggedOn(sink, 0);
    try {
      obj.XO("TerminalWidth=100");
      Assert.Equal("100", obj.XO("TerminalWidth"));
      obj.XO("StripANSI=true");
      obj.XO("UseNone=true");
      Assert.Equal("True", obj.XO("UseNone"));
      obj.L("echo first-$((1+1))");
      obj.q("echo second-$((2+2))\n");
      // An empty command is ignored.
      obj.L("");
      DateTime end = DateTime.UtcNow.AddSeconds(20);
      Func<bool> seen = () => { lock (sink.Stdout) return sink.Stdout.ToString().Contains("first-2") && sink.Stdout.ToString().Contains("second-4"); };
      while (!seen() && DateTime.UtcNow < end) obj.Xv();
      Assert.True(seen(), sink.Stdout.ToString());
      Assert.DoesNotContain("\x1b", sink.Stdout.ToString());
    } finally {
      obj.pD();
    }
  }

  // Two uploads, then two downloads, each on its own SCP channel.
  [Fact]
  public void UploadsAndDownloadsOverScp() {
    Sink sink = new Sink();
    ExecutionContext obj = LoggedOn(sink, 2);
    string[] names = { RemoteName(), RemoteName() };
    string[] locals = { Path.GetTempFileName(), Path.GetTempFileName() };
    byte[][] data = { Data(100000), Data(3000) };
    try {
      obj.S("/tmp");
      string[] ids = new string[2];
      for (int i = 0; i < 2; i++) {
        File.WriteAllBytes(locals[i], data[i]);
        obj.y(locals[i]);
        obj.V(names[i]);
        ids[i] = obj.sI();
      }
      Assert.Equal(new[] { "Upload 0", "Upload 0" }, Await(obj, sink, ids));
      for (int i = 0; i < 2; i++) {
        Assert.Equal(data[i], File.ReadAllBytes("/tmp/" + names[i]));
        File.Delete(locals[i]);
        obj.y(locals[i]);
        obj.V(names[i]);
        ids[i] = obj.sB();
      }
      Assert.Equal(new[] { "Download 0", "Download 0" }, Await(obj, sink, ids));
      for (int i = 0; i < 2; i++) Assert.Equal(data[i], File.ReadAllBytes(locals[i]));
      // A missing remote file ends the download with the server's error line.
      obj.V(RemoteName());
      Assert.Equal(new[] { "Download 1104" }, Await(obj, sink, obj.sB()));
      Assert.Contains("Error 1104", sink.Events);
      // Without LocalFile a download only reports the error.
      obj.y("");
      Assert.Equal("", obj.sB());
      Assert.Contains("Error 1101", sink.Events);
    } finally {
      foreach (string name in names) File.Delete("/tmp/" + name);
      foreach (string local in locals) File.Delete(local);
      obj.pD();
    }
  }

  // A folder's file keeps its name on the server, spaces included, and one just over 256 KiB is
  // sent once. A wildcard that matches no file ends its upload too (SSHLogoff waited for it).
  [Fact]
  public void WildcardUploadsOverScpKeepTheNamesAndEnd() {
    Sink sink = new Sink();
    ExecutionContext obj = LoggedOn(sink, 2);
    string folder = Path.Combine(Path.GetTempPath(), RemoteName()), spaced = RemoteName() + " x";
    byte[] data = Data(262144 + 100);
    try {
      Directory.CreateDirectory(folder);
      File.WriteAllBytes(Path.Combine(folder, spaced), data);
      obj.S("/tmp");
      obj.y(Path.Combine(folder, "*"));
      string upload = obj.sI();
      obj.y(Path.Combine(folder, "*.none"));
      Assert.Equal(new[] { "Upload 0", "Upload 0" }, Await(obj, sink, upload, obj.sI()));
      Assert.Equal(data, File.ReadAllBytes("/tmp/" + spaced));
      Assert.True(System.Threading.Tasks.Task.Run(() => obj.pD()).Wait(20000));
    } finally {
      Directory.Delete(folder, true);
      File.Delete("/tmp/" + spaced);
    }
  }

  // Interrupt ends a running SCP download with its code, as CancelOperation would; the next
  // transfer (a synchronous upload on the template channel) then runs.
  [Fact]
  public void InterruptEndsAnScpTransferAndTheNextOneRuns() {
    Sink sink = new Sink();
    ExecutionContext obj = LoggedOn(sink, 2);
    string name = RemoteName(), uploaded = RemoteName(), local = Path.GetTempFileName();
    byte[] data = Data(3000);
    try {
      File.WriteAllBytes("/tmp/" + name, Data(2000000));
      obj.S("/tmp");
      obj.x(true);
      obj.y(local);
      obj.V(name);
      string download = obj.sB();
      obj.XQ();
      Assert.Equal(new[] { "Download 301" }, Await(obj, sink, download));
      Assert.Empty(obj.ss());
      File.WriteAllBytes(local, data);
      obj.V(uploaded);
      obj.XO("Upload");
      Assert.Equal(data, File.ReadAllBytes("/tmp/" + uploaded));
      obj.pD();
    } finally {
      File.Delete("/tmp/" + name);
      File.Delete("/tmp/" + uploaded);
      File.Delete(local);
    }
  }

  // A download whose command the server's shell refuses (an unmatched quote in RemoteFile) ends
  // as soon as it starts; here its channel has closed before Download returns (held through the
  // Log event). Its id is not left in Operations (SSHLogoff waited for it for ever).
  [Fact]
  public void AnScpDownloadEndedBeforeDownloadReturnsIsNotLeftInOperations() {
    Sink sink = new Sink();
    ExecutionContext obj = LoggedOn(sink, 2);
    System.Threading.ManualResetEventSlim closed = new System.Threading.ManualResetEventSlim();
    string local = Path.GetTempFileName();
    try {
      obj.S("/tmp");
      obj.y(local);
      obj.V("unmatched\"quote");
      sink.OnLog = message => {
        if (message.StartsWith("Successfully started service")) {
          closed.Wait(5000);
          System.Threading.Thread.Sleep(200); // the close is handled to its end
        }
        else if (message.StartsWith("SSH channel [")) closed.Set();
      };
      string download = obj.sB();
      Assert.True(closed.IsSet);
      Assert.StartsWith("Download ", Await(obj, sink, download)[0]);
      Assert.Empty(obj.ss());
      Assert.True(System.Threading.Tasks.Task.Run(() => obj.pD()).Wait(20000));
    } finally {
      File.Delete(local);
    }
  }

  // The server closes a finished download's channel; the close is handled (held here through the
  // Log event, with its CLOSE answered) until the next download has opened a channel under the
  // same id: the late close leaves that channel in place (it put the old one there instead, and the
  // next download lost its channel or the connection).
  [Fact]
  public void AClosedScpChannelsLateCloseLeavesTheNextChannelUnderItsId() {
    Sink sink = new Sink();
    ExecutionContext obj = LoggedOn(sink, 2);
    string name = RemoteName(), local = Path.GetTempFileName();
    byte[] data = Data(3000);
    System.Threading.ManualResetEventSlim opening = new System.Threading.ManualResetEventSlim();
    int held = 0;
    try {
      File.WriteAllBytes("/tmp/" + name, data);
      obj.S("/tmp");
      obj.x(true);
      obj.y(local);
      obj.V(name);
      obj.RI(2); // LogLevel: sent packets are logged
      sink.OnLog = message => {
        if (message.Contains("Outgoing packet type (97)") && System.Threading.Interlocked.Exchange(ref held, 1) == 0) {
          opening.Wait(5000);
          System.Threading.Thread.Sleep(200);
        }
        else if (message.StartsWith("Attempting to open") && held == 1) opening.Set();
      };
      Assert.Equal(new[] { "Download 0" }, Await(obj, sink, obj.sB()));
      Assert.Equal(new[] { "Download 0" }, Await(obj, sink, obj.sB()));
      Assert.True(opening.IsSet);
      Assert.Equal(data, File.ReadAllBytes(local));
      Assert.Empty(obj.ss());
    } finally {
      File.Delete("/tmp/" + name);
      File.Delete(local);
      System.Threading.Tasks.Task.Run(() => obj.pD()).Wait(20000);
    }
  }

  // Interrupt ends a running SFTP download with its code once data arrives, and a second one on
  // the same connection again; the next transfer then runs.
  [Fact]
  public void InterruptEndsSftpTransfersAndTheNextOneRuns() {
    Sink sink = new Sink();
    ExecutionContext obj = LoggedOn(sink, 3);
    string name = RemoteName(), uploaded = RemoteName(), local = Path.GetTempFileName();
    byte[] data = Data(3000);
    try {
      File.WriteAllBytes("/tmp/" + name, Data(10000000));
      obj.S("/tmp");
      obj.x(true);
      obj.y(local);
      for (int i = 0; i < 2; i++) {
        File.WriteAllBytes(local, new byte[0]);
        obj.V(name);
        string download = obj.sB();
        DateTime end = DateTime.UtcNow.AddSeconds(20);
        while (new FileInfo(local).Length == 0 && DateTime.UtcNow < end) obj.Xv();
        obj.XQ();
        Assert.Equal(new[] { "Download 301" }, Await(obj, sink, download));
        Assert.Empty(obj.ss());
      }
      File.WriteAllBytes(local, data);
      obj.V(uploaded);
      Assert.Equal(new[] { "Upload 0" }, Await(obj, sink, obj.sI()));
      Assert.Equal(data, File.ReadAllBytes("/tmp/" + uploaded));
      obj.pD();
    } finally {
      File.Delete("/tmp/" + name);
      File.Delete("/tmp/" + uploaded);
      File.Delete(local);
    }
  }

  // Two uploads in flight, an append to one, then its download in two parts: the second resumes
  // at StartByte, in reads of 1000 bytes. Every other write and read is held (see Sink.FireLog):
  // a reply that came in before its id was queued still goes to its request first.
  [Fact]
  public void UploadsAppendsAndDownloadsOverSftp() {
    Sink sink = new Sink { HoldMs = 200 };
    ExecutionContext obj = LoggedOn(sink, 3);
    obj.RI(2); // LogLevel
    string[] names = { RemoteName(), RemoteName() };
    string local = Path.GetTempFileName();
    byte[] first = Data(200000), second = Data(5000), tail = Data(777);
    try {
      obj.S("/tmp");
      Assert.Equal("/tmp/", obj.k());
      obj.x(true);
      File.WriteAllBytes(local, first);
      obj.y(local);
      obj.V(names[0]);
      string a = obj.sI();
      obj.cL(new StreamHandle(new MemoryStream(second)));
      obj.V(names[1]);
      string b = obj.sI();
      Assert.Equal(new[] { "Upload 0", "Upload 0" }, Await(obj, sink, a, b));
      Assert.Equal(second, File.ReadAllBytes("/tmp/" + names[1]));

      obj.cL(new StreamHandle(new MemoryStream(tail)));
      Assert.Equal(new[] { "Append 0" }, Await(obj, sink, obj.sc()));
      byte[] all = new byte[second.Length + tail.Length];
      second.CopyTo(all, 0);
      tail.CopyTo(all, second.Length);
      Assert.Equal(all, File.ReadAllBytes("/tmp/" + names[1]));

      obj.cL(null);
      obj.y(local);
      File.WriteAllBytes(local, new byte[0]);
      File.WriteAllBytes(local, ArraySlice(all, 0, 1000));
      obj.x(false);
      obj.n(1000L);
      obj.XO("MaxFileData=1000");
      Assert.Equal(new[] { "Download 0" }, Await(obj, sink, obj.sB()));
      Assert.Equal(all, File.ReadAllBytes(local));
      // A download needs RemoteFile.
      obj.V("");
      Assert.Equal(1107, Code(() => obj.sB()));
    } finally {
      foreach (string name in names) File.Delete("/tmp/" + name);
      File.Delete(local);
      obj.pD();
    }
  }

  static byte[] ArraySlice(byte[] data, int offset, int count) {
    byte[] part = new byte[count];
    Array.Copy(data, offset, part, 0, count);
    return part;
  }

  // A directory made, two files created in it, one renamed, the listing, attributes queried and
  // updated, existence checked, then the files and the directory removed.
  [Fact]
  public void ManagesRemoteFilesAndDirectoriesOverSftp() {
    Sink sink = new Sink();
    ExecutionContext obj = LoggedOn(sink, 3);
    string dir = RemoteName();
    try {
      obj.S("/tmp");
      // MakeDirectoryComplete names the new directory.
      Assert.Equal(new[] { "MakeDirectory 0 /tmp/" + dir }, Await(obj, sink, obj.cW(dir)));
      obj.g(dir);
      Assert.Equal("/tmp/" + dir + "/", obj.k());
      Assert.Equal(new[] { "CreateFile 0", "CreateFile 0" }, Await(obj, sink, obj.i("a.txt"), obj.i("b.txt")));
      obj.V("a.txt");
      Assert.Equal(new[] { "RenameFile 0" }, Await(obj, sink, obj.cd("c.txt")));
      obj.V("");
      Assert.Equal(new[] { "ListDirectory 0" }, Await(obj, sink, obj.sa()));
      sink.Listed.Sort(StringComparer.Ordinal);
      Assert.Equal(new[] { "../", "./", "b.txt 0", "c.txt 0" }, sink.Listed);

      obj.V("b.txt");
      Assert.True(obj.sN());
      RemoteFileInfo attributes = obj.sU();
      Assert.Equal(0L, attributes.Size);
      attributes = new RemoteFileInfo();
      attributes.Permissions = Convert.ToInt32("640", 8);
      obj.k(attributes);
      Assert.Equal(new[] { "UpdateFileAttributes 0" }, Await(obj, sink, obj.sd()));
      Assert.Equal(Convert.ToInt32("640", 8), obj.sU().Permissions & 511);

      Assert.Equal(new[] { "DeleteFile 0", "DeleteFile 0" }, Await(obj, sink, obj.r("b.txt"), obj.r("c.txt")));
      obj.V("b.txt");
      Assert.False(obj.sN());
      // Deleting a file that is not there again fails with the server's status.
      string again = obj.r("b.txt");
      Assert.NotEqual("DeleteFile 0", Await(obj, sink, again)[0]);
      obj.g("..");
      Assert.Equal(new[] { "RemoveDirectory 0" }, Await(obj, sink, obj.cn(dir)));
      Assert.False(Directory.Exists("/tmp/" + dir));
    } finally {
      if (Directory.Exists("/tmp/" + dir)) Directory.Delete("/tmp/" + dir, true);
      obj.pD();
    }
  }

  // Two SFTP uploads and a command in flight at once; Operations lists them, CancelOperation stops
  // one upload and the command, the other upload completes.
  [Fact]
  public void RunsSeveralOperationsAndCancelsSome() {
    Sink sink = new Sink();
    ExecutionContext obj = LoggedOn(sink, 3);
    string[] names = { RemoteName(), RemoteName() };
    byte[] data = Data(2000000);
    try {
      obj.S("/tmp");
      string[] ids = new string[3];
      for (int i = 0; i < 2; i++) {
        obj.cL(new StreamHandle(new MemoryStream(data)));
        obj.V(names[i]);
        ids[i] = obj.sI();
      }
      obj.W(1);
      ids[2] = obj.cy("sleep 10");
      nsoftware.RaldaRix.SSHPlexOperationMap operations = new nsoftware.RaldaRix.SSHPlexOperationMap(obj.ss());
      Assert.Equal(3, operations.Count);
      foreach (string id in ids) Assert.Equal(id, operations[id].OperationId);
      obj.cg(ids[0]);
      obj.cg(ids[2]);
      // An id that is not in progress is ignored.
      obj.cg("no-such-operation");
      string[] results = Await(obj, sink, ids);
      Assert.Equal("Upload 1040", results[0]);
      Assert.Equal("Upload 0", results[1]);
      Assert.StartsWith("Execute 1040 ", results[2]);
      Assert.Equal(0, operations.Count);
      Assert.Equal(data, File.ReadAllBytes("/tmp/" + names[1]));
    } finally {
      foreach (string name in names) File.Delete("/tmp/" + name);
      obj.pD();
    }
  }

  // The receive flow adds channels to the engine's table and takes them out (a channel closed by
  // the server) while DoEvents walks it: each walk sees whole entries (a walk made while the table
  // changed saw a null key: ArgumentNullException "Key cannot be null." from DoEvents).
  [Fact]
  public void TheChannelTableIsWalkedWhileTheReceiveFlowChangesIt() {
    System.Collections.Hashtable channels = new ExecutionContext(new Sink(), new object()).GetEnvironment();
    System.Threading.ManualResetEventSlim done = new System.Threading.ManualResetEventSlim();
    System.Threading.Thread receive = new System.Threading.Thread(() => {
      for (int i = 0; !done.IsSet; i++) {
        BufferPool.j(channels, (i % 50).ToString(), i);
        channels.Remove(((i + 25) % 50).ToString());
      }
    });
    receive.Start();
    try {
      for (DateTime end = DateTime.UtcNow.AddSeconds(1); DateTime.UtcNow < end; ) {
        System.Collections.IEnumerator keys = BufferPool.g(channels);
        while (keys.MoveNext()) BufferPool.w(channels, keys.Current);
      }
    } finally {
      done.Set();
      receive.Join();
    }
  }

  // The receive flow queues an SFTP request's replies while DoEvents takes them off: each is taken
  // once, in order (changes of the queue from both at once lost replies or gave "Insertion index
  // was out of range", and a reply was taken for a later request's: 1105 "expected response id").
  [Fact]
  public void RepliesQueuedWhileDoEventsTakesThemAreEachTakenOnceInOrder() {
    SftpSessionState request = new SftpSessionState();
    System.Threading.ManualResetEventSlim done = new System.Threading.ManualResetEventSlim();
    int queued = 0;
    Exception failure = null;
    System.Threading.Thread receive = new System.Threading.Thread(() => {
      try {
        while (!done.IsSet) {
          if (request.PacketCount() > 100) continue;
          SftpPacket reply = new SftpPacket();
          reply.WriteByte(103);
          reply.WriteInt(queued + 1);
          request.EnqueuePacket(reply);
          queued++;
        }
      } catch (Exception e) {
        failure = e;
      }
    });
    receive.Start();
    int next = 1;
    try {
      for (DateTime end = DateTime.UtcNow.AddSeconds(1); failure == null && DateTime.UtcNow < end; ) {
        if (request.PacketCount() == 0) continue;
        Assert.Equal(next++, request.PeekPacket().GetInt32At(1));
        request.RemovePacket();
      }
    } finally {
      done.Set();
      receive.Join();
    }
    Assert.Null(failure);
    for (; request.PacketCount() > 0; request.RemovePacket()) Assert.Equal(next++, request.PeekPacket().GetInt32At(1));
    Assert.Equal(queued + 1, next);
  }
}
}
