using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using SshClient;
using Xunit;

namespace RaldaRix.Tests {
// The Scp component's engine, created and driven as src/nsoftware/RaldaRix/Scp.cs drives it, with
// this sink in the component's place. Remote files are unique names in the server's /tmp (the
// test sshd runs on this machine, so the tests read and write them there directly too).
public class ScpTests {
  internal sealed class Sink : IScpComponent, IScpConfiguration {
    public readonly List<string> Events = new List<string>();
    public long Transferred;
    public long DataBytes;
    public Action OnTransfer;

    public void FireConnected(int statusCode, string description) { Events.Add("Connected " + statusCode); }
    public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {}
    public void FireDisconnected(int statusCode, string description) { Events.Add("Disconnected"); }
    public Action OnEndTransfer;
    public Action<string> OnLog;
    public void FireEndTransfer(int direction, string localFile, string remoteFile, string remotePath) {
      Events.Add("End " + direction + " " + remoteFile);
      if (OnEndTransfer != null) OnEndTransfer();
    }
    public void FireError(int errorCode, string description, string localFile, string remoteFile, string remotePath) { Events.Add("Error " + errorCode); }
    public void FireStartTransfer(int direction, string localFile, string remoteFile, string remotePath, string[] filePermissions) {
      Events.Add("Start " + direction + " " + remoteFile + " " + filePermissions[0]);
      Transferred = DataBytes = 0;
    }
    public void FireTransfer(int direction, string localFile, string remoteFile, string remotePath, long bytesTransferred, int percentDone, byte[] text) {
      Transferred = bytesTransferred;
      DataBytes += text.Length;
      if (OnTransfer != null) OnTransfer();
    }
    public void FireLog(int logLevel, string message, string logType) { if (OnLog != null) OnLog(message); }
    public void FireSSHCustomAuth(string[] packet) {}
    public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) {}
    public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) { accept[0] = true; }
    public void FireSSHStatus(string message) {}
  }

  // The engine with the defaults the component's constructor sets, then SSHUser, SSHPassword and
  // SSHLogon.
  internal static SecureShellEngine LoggedOn(Sink sink) {
    SecureShellEngine obj = new SecureShellEngine(sink, new object());
    ((IEngineBase)obj).SetProductName("RaldaRix");
    ((IEngineBase)obj).SetBuildNumber("8669");
    obj.SetFilePermissions("0600");
    obj.SetLocalFile("");
    obj.SetLocalPort(0);
    obj.SetOverwrite(false);
    obj.SetRemoteFile("");
    obj.SetRemotePath("");
    obj.SetSshAuthMode(2);
    ((IAlgorithmSettings)obj).SetCompressionAlgorithms("none,zlib");
    ((IAlgorithmSettings)obj).SetEncryptionAlgorithms("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
    ((IAlgorithmSettings)obj).SetSshHost("");
    obj.SetSshPassword("");
    obj.SetSshPort(22);
    ((IAuthSettings)obj).SetSshUser("");
    obj.SetTimeout(60);
    ((IAuthSettings)obj).SetSshUser(TestServer.User);
    obj.SetSshPassword(TestServer.Password);
    obj.SshLogon(TestServer.Host, TestServer.Port);
    return obj;
  }

  static byte[] Data(int length) {
    byte[] data = new byte[length];
    new Random(length).NextBytes(data);
    return data;
  }

  static string RemoteName() { return "scp-test-" + Guid.NewGuid().ToString("N"); }

  static int Code(Action action) { return Assert.ThrowsAny<EngineException>(action).GetCode(); }

  [Fact]
  public void LogsOnAndOffTwice() {
    Sink sink = new Sink();
    SecureShellEngine obj = LoggedOn(sink);
    Assert.True(obj.GetConnected());
    obj.SshLogoff();
    Assert.False(obj.GetConnected());
    obj.SshLogon(TestServer.Host, TestServer.Port);
    Assert.True(obj.GetConnected());
    obj.SshLogoff();
    Assert.False(obj.GetConnected());
    Assert.Equal(new[] { "Connected 0", "Disconnected", "Connected 0", "Disconnected" }, sink.Events);
  }

  [Fact]
  public void UploadsAFileAndAStreamWithPermissionsAndTransferEvents() {
    Sink sink = new Sink();
    SecureShellEngine obj = LoggedOn(sink);
    string local = Path.GetTempFileName(), first = RemoteName(), second = RemoteName(), third = RemoteName() + " x";
    byte[] data = Data(300000), streamData = Data(5000);
    try {
      File.WriteAllBytes(local, data);
      obj.SetLocalFile(local);
      obj.SetRemotePath("/tmp");
      obj.SetRemoteFile(first);
      obj.SetFilePermissions("0640");
      obj.Upload();
      Assert.Equal(new[] { "Connected 0", "Start 0 " + first + " 0640", "End 0 " + first }, sink.Events);
      Assert.Equal(data.Length, sink.Transferred);
      Assert.Equal(data.Length, sink.DataBytes);
      Assert.Equal(data, File.ReadAllBytes("/tmp/" + first));

      obj.SetLocalFile("");
      obj.SetUploadStream(new StreamHandle(new MemoryStream(streamData)));
      obj.SetRemoteFile(second);
      obj.Upload();
      Assert.Equal(streamData.Length, sink.Transferred);
      Assert.Equal(streamData, File.ReadAllBytes("/tmp/" + second));

      // The server reports the mode the upload gave the file.
      MemoryStream back = new MemoryStream();
      obj.SetDownloadStream(new StreamHandle(back));
      obj.SetRemoteFile(first);
      obj.Download();
      Assert.Contains("Start 1 " + first + " 0640", sink.Events);
      Assert.Equal(data, back.ToArray());
      Assert.DoesNotContain(sink.Events, e => e.StartsWith("Error"));

      // A folder's files keep their names on the server, spaces included.
      obj.SetUploadStream(null);
      File.Delete(local);
      Directory.CreateDirectory(local);
      File.WriteAllBytes(Path.Combine(local, third), streamData);
      obj.SetLocalFile(Path.Combine(local, "*"));
      obj.SetRemoteFile("");
      obj.Upload();
      Assert.Equal(streamData, File.ReadAllBytes("/tmp/" + third));
    } finally {
      if (Directory.Exists(local)) Directory.Delete(local, true);
      File.Delete("/tmp/" + third);
      File.Delete(local);
      File.Delete("/tmp/" + first);
      File.Delete("/tmp/" + second);
      obj.SshLogoff();
    }
  }

  // Overwrite governs the local file a download writes (an upload cannot see the remote side).
  [Fact]
  public void DownloadsToAFileAndAStreamRefusingAnExistingFileAndAMissingOne() {
    Sink sink = new Sink();
    SecureShellEngine obj = LoggedOn(sink);
    string local = Path.Combine(Path.GetTempPath(), RemoteName()), name = RemoteName();
    byte[] data = Data(200000);
    try {
      File.WriteAllBytes("/tmp/" + name, data);
      obj.SetLocalFile(local);
      obj.SetRemotePath("/tmp");
      obj.SetRemoteFile(name);
      obj.Download();
      Assert.Equal(data, File.ReadAllBytes(local));
      Assert.Equal(data.Length, sink.Transferred);
      Assert.Contains("End 1 " + name, sink.Events);

      Assert.Equal(1102, Code(() => obj.Download()));
      obj.SetOverwrite(true);
      obj.Download();
      Assert.Equal(data, File.ReadAllBytes(local));

      obj.SetRemoteFile("no-such-file");
      Assert.Equal(1104, Code(() => obj.Download()));

      // A local file that cannot take the data (a full disk) ends the download with 304.
      obj.SetLocalFile("/dev/full");
      obj.SetRemoteFile(name);
      Task<int> full = Task.Run(() => Code(() => obj.Download()));
      Assert.True(full.Wait(30000), "the download did not end");
      Assert.Equal(304, full.Result);

      MemoryStream stream = new MemoryStream();
      obj.SetDownloadStream(new StreamHandle(stream));
      obj.SetRemoteFile(name);
      obj.Download();
      Assert.Equal(data, stream.ToArray());
    } finally {
      File.Delete(local);
      File.Delete("/tmp/" + name);
      obj.SshLogoff();
    }
  }

  // The interrupted upload's channel may still answer or close while the next upload runs; that
  // must not count for the next one, round after round. (Each upload has a file of its own: the
  // interrupted one's server side may still write its file.)
  [Fact]
  public void InterruptStopsAnUploadAndTheNextOneRuns() {
    Sink sink = new Sink();
    SecureShellEngine obj = LoggedOn(sink);
    List<string> names = new List<string>();
    try {
      obj.SetRemotePath("/tmp");
      for (int round = 0; round < 20; round++) {
        names.Add(RemoteName());
        names.Add(RemoteName());
        obj.SetRemoteFile(names[2 * round]);
        obj.SetUploadStream(new StreamHandle(new MemoryStream(Data(4000000))));
        sink.OnTransfer = () => { if (sink.Transferred >= 1000000) obj.Interrupt(); };
        Assert.Equal(301, Code(() => obj.Upload()));
        Assert.True(sink.Transferred < 4000000);

        sink.OnTransfer = null;
        byte[] data = Data(1000 + round);
        obj.SetRemoteFile(names[2 * round + 1]);
        obj.SetUploadStream(new StreamHandle(new MemoryStream(data)));
        obj.Upload();
        Assert.Equal(data, File.ReadAllBytes("/tmp/" + names[2 * round + 1]));
      }
    } finally {
      foreach (string name in names) File.Delete("/tmp/" + name);
      obj.SshLogoff();
    }
  }

  // Download Transfer events come on the session's receive thread; an Interrupt from them ends
  // the download at once. The interrupted channel's data still coming in must not count for the
  // next download.
  [Fact]
  public void InterruptFromTheTransferEventStopsADownloadAndTheNextOneRuns() {
    Sink sink = new Sink();
    SecureShellEngine obj = LoggedOn(sink);
    string name = RemoteName();
    byte[] data = Data(4000000);
    try {
      File.WriteAllBytes("/tmp/" + name, data);
      obj.SetRemotePath("/tmp");
      obj.SetRemoteFile(name);
      obj.SetDownloadStream(new StreamHandle(new MemoryStream()));
      sink.OnTransfer = () => { if (sink.Transferred >= 65536) obj.Interrupt(); };
      Assert.Equal(301, Code(() => obj.Download()));
      Assert.True(sink.Transferred < data.Length);

      sink.OnTransfer = null;
      MemoryStream stream = new MemoryStream();
      obj.SetDownloadStream(new StreamHandle(stream));
      obj.Download();
      Assert.Equal(data, stream.ToArray());
    } finally {
      File.Delete("/tmp/" + name);
      obj.SshLogoff();
    }
  }

  // The server's error for the last file a wildcard matches comes with its EOF while the download
  // still reports the file before it (held here until the channel has closed): the error is still
  // read and reported (it was lost once the channel had closed).
  [Fact]
  public void AnErrorSentBeforeTheServersEofIsReportedOnceTheChannelHasClosed() {
    Sink sink = new Sink();
    SecureShellEngine obj = LoggedOn(sink);
    string remote = "/tmp/" + RemoteName(), local = Path.Combine(Path.GetTempPath(), RemoteName());
    ManualResetEventSlim closed = new ManualResetEventSlim();
    try {
      Directory.CreateDirectory(remote + "/b"); // "not a regular file" for scp
      File.WriteAllBytes(remote + "/a", new byte[0]);
      Directory.CreateDirectory(local);
      obj.SetLocalFile(local);
      obj.SetRemotePath(remote);
      obj.SetRemoteFile("*");
      sink.OnLog = message => { if (message.StartsWith("SSH channel [")) closed.Set(); };
      sink.OnEndTransfer = () => closed.Wait(5000);
      obj.Download();
      Assert.True(closed.IsSet);
      Assert.True(File.Exists(Path.Combine(local, "a")));
      Assert.Contains("Error 1104", sink.Events);
    } finally {
      Directory.Delete(remote, true);
      Directory.Delete(local, true);
      obj.SshLogoff();
    }
  }

  // A download closes its channel while the receive flow answers the server's CLOSE with EOF and
  // CLOSE. Here the EOF one flow sends waits for the connection (held by a keep-alive going out)
  // when the other flow closes the channel: the CLOSE still follows the EOF (the server drops the
  // connection for an EOF after it).
  [Fact]
  public void AChannelsCloseFromAnotherFlowFollowsItsEof() {
    Sink sink = new Sink();
    SecureShellEngine obj = LoggedOn(sink);
    Channel channel = obj.RequestServiceAsync("session").Result;
    List<string> sent = new List<string>();
    ManualResetEventSlim sending = new ManualResetEventSlim(), release = new ManualResetEventSlim();
    obj.RI(2); // LogLevel: sent packets are logged
    sink.OnLog = message => {
      Match packet = Regex.Match(message, @"Outgoing packet type \((80|96|97)\)");
      if (!packet.Success) return;
      lock (sent) sent.Add(packet.Groups[1].Value);
      if (packet.Groups[1].Value == "80") { sending.Set(); release.Wait(5000); }
    };
    try {
      Task closing = Task.Run(async () => { await obj.SetCompressionAsync(true); await obj.SendEofAsync(channel); });
      sending.Wait(5000);
      Task eof = Task.Run(() => obj.SendEofAsync(channel));
      Thread.Sleep(200);
      release.Set();
      Task.WaitAll(closing, eof);
      Assert.Equal(new[] { "80", "96", "97" }, sent);
    } finally {
      obj.SshLogoff();
    }
  }
}
}
