using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using SshClient;
using Xunit;

namespace RaldaRix.Tests {
// The Sftp component's engine, created and driven as src/nsoftware/RaldaRix/Sftp.cs drives it,
// with this sink in the component's place (the public component refuses: no licence). Each test
// works in a folder of its own under the test user's home.
public class SftpTests : IDisposable {
  internal sealed class Sink : ISftpEvents, IScpConfiguration {
    public readonly List<string> Events = new List<string>();
    public readonly List<string> Listed = new List<string>();

    public void FireConnected(int statusCode, string description) { Events.Add("Connected " + statusCode); }
    public void FireConnectionStatus(string connectionEvent, int statusCode, string description) {}
    public void FireDirList(string dirEntry, string fileName, bool isDir, long fileSize, string fileTime, bool isSymlink) {
      Listed.Add(fileName + " " + (isDir ? "dir" : fileSize.ToString()) + " " + fileTime.Substring(6, 4) + (dirEntry.Contains(fileName) ? "" : " ?"));
    }
    public void FireDisconnected(int statusCode, string description) { Events.Add("Disconnected " + statusCode); }
    public void FireEndTransfer(int direction, string localFile, string remoteFile) { Events.Add("End " + direction + " " + remoteFile); }
    public void FireError(int errorCode, string description, string localFile, string remoteFile) { Events.Add("Error " + errorCode); }
    public void FireStartTransfer(int direction, string localFile, string remoteFile) { Events.Add("Start " + direction + " " + remoteFile); }
    public Action OnTransfer;
    public long Transferred;
    public void FireTransfer(int direction, string localFile, string remoteFile, long bytesTransferred, int percentDone, byte[] text, bool[] cancel) {
      Transferred = bytesTransferred;
      if (OnTransfer != null) OnTransfer();
    }
    public Action<string> OnLog;
    public void FireLog(int logLevel, string message, string logType) { if (OnLog != null) OnLog(message); }
    public void FireSSHCustomAuth(string[] packet) {}
    public void FireSSHKeyboardInteractive(string name, string instructions, string prompt, string[] response, bool echoResponse) {}
    public void FireSSHServerAuthentication(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept) { accept[0] = true; }
    public void FireSSHStatus(string message) {}
  }

  private readonly Sink sink = new Sink();
  private readonly string local = Path.Combine(Path.GetTempPath(), "sftptest-" + Guid.NewGuid().ToString("N"));
  private readonly string folder = "sftptest-" + Guid.NewGuid().ToString("N");
  private readonly string remote;
  private SftpEngine obj;

  // The engine with the defaults the component's constructor sets.
  internal static SftpEngine Engine(Sink sink) {
    SftpEngine obj = new SftpEngine(sink, new object());
    ((IEngineBase)obj).SetProductName("RaldaRix");
    ((IEngineBase)obj).SetBuildNumber("8669");
    obj.SetLocalFile("");
    obj.SetLocalPort(0);
    obj.SetOverwrite(false);
    obj.SetRemoteFile("");
    obj.SetRemotePath("");
    obj.SetSSHAuthMode(2);
    ((IAlgorithmSettings)obj).SetCompressionAlgorithms("none,zlib");
    ((IAlgorithmSettings)obj).SetEncryptionAlgorithms("aes256-ctr,aes192-ctr,aes128-ctr,aes256-cbc,aes192-cbc,aes128-cbc,3des-ctr,3des-cbc,blowfish-cbc,arcfour256,arcfour128,arcfour,cast128-cbc,aes256-gcm@openssh.com,aes128-gcm@openssh.com,chacha20-poly1305@openssh.com");
    ((IAlgorithmSettings)obj).SetSSHHost("");
    obj.SetSSHPassword("");
    obj.SetSSHPort(22);
    obj.SetSSHUser("");
    obj.SetStartByte(0L);
    obj.SetTimeout(60);
    return obj;
  }

  // Logged on (SSHUser, SSHPassword, SSHLogon) and in a new folder of this test's own.
  public SftpTests() {
    Directory.CreateDirectory(local);
    obj = Engine(sink);
    obj.SetSSHUser(TestServer.User);
    obj.SetSSHPassword(TestServer.Password);
    ((IAuthSettings)obj).SSHLogon(TestServer.Host, TestServer.Port);
    obj.MakeDirectory(folder);
    obj.ChangeRemotePath(folder);
    remote = obj.GetRemotePath();
  }

  // sshd runs on this machine, so the test's remote folder is removed the local way.
  public void Dispose() {
    obj.Disconnect();
    Directory.Delete(local, true);
    if (Directory.Exists(remote)) Directory.Delete(remote, true);
  }

  private string Local(string name, string text = null) {
    string path = Path.Combine(local, name);
    if (text != null) File.WriteAllText(path, text);
    return path;
  }

  private void Put(string remoteFile, string text) {
    obj.SetRemoteFile(remoteFile);
    obj.SetUploadStream(new StreamHandle(new MemoryStream(Encoding.ASCII.GetBytes(text))));
    obj.Upload();
    obj.SetUploadStream(null);
  }

  private string Get(string remoteFile) {
    MemoryStream output = new MemoryStream();
    obj.SetRemoteFile(remoteFile);
    obj.SetDownloadStream(new StreamHandle(output));
    obj.Download();
    obj.SetDownloadStream(null);
    return Encoding.ASCII.GetString(output.ToArray());
  }

  [Fact]
  public void ConnectLogsOnAndLogsOff() {
    Assert.True(obj.IsConnected());
    Assert.Contains("Connected 0", sink.Events);
    Assert.EndsWith("/" + folder + "/", obj.GetRemotePath());
    obj.SSHLogoff();
    Assert.False(obj.IsConnected());
    ((IAlgorithmSettings)obj).SetSSHHost(TestServer.Host);
    obj.SetSSHPort(TestServer.Port);
    obj.Connect();
    Assert.True(obj.IsConnected());
    obj.Disconnect();
    Assert.False(obj.IsConnected());
    Assert.Contains(sink.Events, e => e.StartsWith("Disconnected"));
  }

  // The server's reply to SSHLogoff's channel close is handed on late (held here until the next
  // connection starts): the close the SFTP session asks for when its channel closes must not reach
  // the connection Connect opens right after SSHLogoff (it failed Connect with "Connection closed.").
  [Fact]
  public void ConnectRightAfterSSHLogoffIsNotClosedByTheLogoffsReply() {
    ManualResetEventSlim reconnecting = new ManualResetEventSlim();
    obj.RI(2); // LogLevel: sent packets are logged
    sink.OnLog = message => {
      if (message.Contains("Outgoing packet type (1)")) Thread.Sleep(200); // the reply comes in
      else if (message.StartsWith("SSH channel [")) reconnecting.Wait(2000);
      else if (message.StartsWith("Sending local version")) reconnecting.Set();
    };
    obj.SSHLogoff();
    obj.Connect();
    obj.ListDirectory();
    Assert.True(obj.IsConnected());
  }

  [Fact]
  public void ListDirectoryRaisesDirListWithNamesSizesDatesAndFolders() {
    Put("one.txt", "1");
    Put("two.txt", "twelve bytes");
    obj.MakeDirectory("sub");
    obj.SetRemoteFile("");
    obj.ListDirectory();
    string year = DateTime.UtcNow.Year.ToString();
    Assert.Contains("one.txt 1 " + year, sink.Listed);
    Assert.Contains("two.txt 12 " + year, sink.Listed);
    Assert.Contains("sub dir " + year, sink.Listed);
    Assert.Equal(sink.Listed.Count, obj.GetDirList().Count);
    // RemoteFile is a mask for the listing.
    sink.Listed.Clear();
    obj.SetRemoteFile("*.txt");
    obj.ListDirectory();
    Assert.Equal(2, sink.Listed.Count);
    Assert.Equal(2, obj.GetDirList().Count);
  }

  [Fact]
  public void UploadFromFileAndStreamAppendResumeAndOverwriteOff() {
    obj.SetLocalFile(Local("local.txt", "from a file"));
    obj.SetRemoteFile("file.txt");
    obj.Upload();
    Put("stream.txt", "from a stream");
    Assert.Equal("from a file", Get("file.txt"));
    Assert.Equal("from a stream", Get("stream.txt"));
    Assert.Contains("Start 0 file.txt", sink.Events);
    Assert.Contains("End 0 file.txt", sink.Events);

    obj.SetUploadStream(new StreamHandle(new MemoryStream(Encoding.ASCII.GetBytes(", appended"))));
    obj.SetRemoteFile("file.txt");
    obj.Append();
    obj.SetUploadStream(null);
    Assert.Equal("from a file, appended", Get("file.txt"));

    // Resume: the first 5 bytes are there already; StartByte 5 sends the rest.
    Put("resumed.txt", "01234");
    obj.SetOverwrite(true);
    obj.SetLocalFile(Local("whole.txt", "0123456789"));
    obj.SetRemoteFile("resumed.txt");
    obj.SetStartByte(5);
    obj.Upload();
    Assert.Equal("0123456789", Get("resumed.txt"));

    obj.SetOverwrite(false);
    obj.SetRemoteFile("stream.txt");
    SshException error = Assert.Throws<SshException>(() => obj.Upload());
    Assert.Equal(1103, error.GetCode());
    Assert.Equal("from a stream", Get("stream.txt"));
  }

  [Fact]
  public void DownloadToFileAndStreamResumeAndMissingFile() {
    Put("data.txt", "0123456789");
    obj.SetLocalFile(Local("data.txt"));
    obj.SetRemoteFile("data.txt");
    obj.Download();
    Assert.Equal("0123456789", File.ReadAllText(Local("data.txt")));
    Assert.Equal("0123456789", Get("data.txt"));

    // Resume: 4 bytes are here already; StartByte 4 fetches the rest onto them.
    obj.SetLocalFile(Local("part.txt", "0123"));
    obj.SetStartByte(4);
    obj.Download();
    Assert.Equal("0123456789", File.ReadAllText(Local("part.txt")));

    obj.SetLocalFile(Local("missing.txt"));
    obj.SetRemoteFile("missing.txt");
    SshException error = Assert.Throws<SshException>(() => obj.Download());
    Assert.Equal(1103, error.GetCode());
    Assert.Contains("Error 1103", sink.Events);
    Assert.False(File.Exists(Local("missing.txt")));
  }

  [Fact]
  public void RenameDeleteAndCreateEmptyFile() {
    obj.CreateFile("empty.txt");
    obj.SetRemoteFile("empty.txt");
    Assert.True(obj.CheckFileExists());
    Assert.Equal("", Get("empty.txt"));
    obj.SetRemoteFile("empty.txt");
    obj.RenameFile("renamed.txt");
    Assert.False(obj.CheckFileExists());
    obj.SetRemoteFile("renamed.txt");
    Assert.True(obj.CheckFileExists());
    obj.DeleteFile("renamed.txt");
    Assert.False(obj.CheckFileExists());
  }

  [Fact]
  public void MakeRemoveAndChangeDirectory() {
    obj.MakeDirectory("a/b");
    string top = obj.GetRemotePath();
    obj.ChangeRemotePath("a/b");
    Assert.Equal(top + "a/b/", obj.GetRemotePath());
    obj.ChangeRemotePath("..");
    Assert.Equal(top + "a/", obj.GetRemotePath());
    obj.RemoveDirectory("b");
    obj.SetRemotePath(top);
    obj.ListDirectory();
    Assert.Equal(new[] { "a dir " + DateTime.UtcNow.Year }, sink.Listed.FindAll(e => !e.StartsWith(".")).ToArray());
    obj.RemoveDirectory("a");
    SshException error = Assert.Throws<SshException>(() => obj.RemoveDirectory("a"));
    Assert.Equal(1103, error.GetCode());
  }

  [Fact]
  public void QueryAndUpdateFileAttributes() {
    Put("attrs.txt", "seven b");
    obj.SetRemoteFile("attrs.txt");
    obj.QueryFileAttributes();
    RemoteFileInfo attributes = obj.GetFileAttributes();
    Assert.Equal(7, attributes.Size);
    Assert.False(attributes.IsDir);
    Assert.True(attributes.ModifiedTime > 0);

    RemoteFileInfo update = new RemoteFileInfo();
    update.Permissions = Convert.ToInt32("600", 8);
    update.ModifiedTime = 946684800000L;
    update.AccessTime = 946684800000L;
    obj.SetFileAttributes(update);
    obj.UpdateFileAttributes();
    obj.QueryFileAttributes();
    attributes = obj.GetFileAttributes();
    Assert.Equal(Convert.ToInt32("600", 8), attributes.Permissions & 4095);
    Assert.Equal(946684800000L, attributes.ModifiedTime);
    Assert.Equal(7, attributes.Size);
  }

  [Fact]
  public void CheckFileExists() {
    Put("here.txt", "x");
    obj.SetRemoteFile("here.txt");
    Assert.True(obj.CheckFileExists());
    Assert.True(obj.FileExists());
    obj.SetRemoteFile("not-here.txt");
    Assert.False(obj.CheckFileExists());
  }

  [Fact]
  public void QueuedFilesTransferInOneCall() {
    obj.QueueFile(Local("q1.txt", "first"), "q1.txt");
    obj.QueueFile(Local("q2.txt", "second"), "q2.txt");
    obj.Upload();
    Assert.Equal("first", Get("q1.txt"));
    Assert.Equal("second", Get("q2.txt"));

    obj.QueueFile(Local("back1.txt"), "q1.txt");
    obj.ResetQueue();
    obj.QueueFile(Local("back2.txt"), "q2.txt");
    obj.QueueFile(Local("back3.txt"), "q1.txt");
    obj.Download();
    Assert.False(File.Exists(Local("back1.txt")));
    Assert.Equal("second", File.ReadAllText(Local("back2.txt")));
    Assert.Equal("first", File.ReadAllText(Local("back3.txt")));
  }

  // The code the transfer ends with (0 if none), waiting at most 30 s for it to end.
  private static int CodeWithin(Action transfer) {
    Task<int> run = Task.Run(() => { try { transfer(); return 0; } catch (SshException e) { return e.GetCode(); } });
    Assert.True(run.Wait(30000), "the transfer did not end");
    return run.Result;
  }

  // Interrupt from the Transfer event, the usual way to stop a transfer, ends the upload and the
  // download with 301, and the next request runs.
  [Fact]
  public void InterruptFromTheTransferEventStopsUploadAndDownload() {
    byte[] data = new byte[4000000];
    sink.OnTransfer = () => { if (sink.Transferred >= 65536) obj.Interrupt(); };
    obj.SetRemoteFile("big.bin");
    obj.SetUploadStream(new StreamHandle(new MemoryStream(data)));
    Assert.Equal(301, CodeWithin(() => obj.Upload()));
    Assert.True(sink.Transferred < data.Length);
    obj.SetUploadStream(null);
    sink.OnTransfer = null;
    Put("whole.bin", Encoding.ASCII.GetString(data));
    sink.OnTransfer = () => { if (sink.Transferred >= 65536) obj.Interrupt(); };
    Assert.Equal(301, CodeWithin(() => Get("whole.bin")));
    Assert.True(sink.Transferred < data.Length);
    obj.SetDownloadStream(null);
    sink.OnTransfer = null;
    Assert.Equal(data.Length, Get("whole.bin").Length);
  }

  // UseSFTPChannel on: logon opens the SFTP channel (SftpSession2) beside the session's own, and
  // list, make/remove directory, rename, the file writes and reads by offset run on it.
  [Fact]
  public void UseSFTPChannelRunsTheJobsOnTheSftpChannel() {
    Sink channelSink = new Sink();
    SftpEngine sftp = LogOnWithSftpChannel(channelSink);
    try {
      Assert.Equal("True", sftp.Config("UseSFTPChannel"));
      Assert.Equal(Path.GetDirectoryName(remote.TrimEnd('/')), sftp.GetRemotePath().TrimEnd('/'));
      sftp.MakeDirectory(folder + "/sub");
      Assert.True(Directory.Exists(Path.Combine(remote, "sub")));
      sftp.SetRemoteFile(folder);
      sftp.ListDirectory();
      Assert.Equal(new[] { folder + " dir " + DateTime.UtcNow.Year }, channelSink.Listed.ToArray());

      sftp.SetRemoteFile(folder + "/up.txt");
      string handle = sftp.Config("OpenFile");
      sftp.Config("SendFileData=" + ArrayHelper.ToHex(Encoding.ASCII.GetBytes("hello")));
      sftp.SetStartByte(5);
      sftp.Config("SendFileData=" + ArrayHelper.ToHex(Encoding.ASCII.GetBytes(" world")));
      sftp.SetStartByte(0);
      sftp.Config("CloseFile=" + handle);
      Assert.Equal("hello world", File.ReadAllText(Path.Combine(remote, "up.txt")));
      byte[] read = new byte[64];
      Assert.Equal(11, TaskRunner.W(sftp.UploadChunkAsync(sftp.GetRemotePath(), folder + "/up.txt", 0, 64, read)));
      Assert.Equal("hello world", Encoding.ASCII.GetString(read, 0, 11));

      // Download() and Upload(), to and from a file and a stream, run on the session's own channel
      // with the RemoteFile the SFTP channel holds.
      sftp.SetLocalFile(Local("down.txt"));
      sftp.Download();
      sftp.DeleteFile(folder + "/up.txt");
      sftp.Upload();
      MemoryStream output = new MemoryStream();
      sftp.SetDownloadStream(new StreamHandle(output));
      sftp.Download();
      sftp.SetDownloadStream(null);
      Assert.Equal("hello world", Encoding.ASCII.GetString(output.ToArray()));
      sftp.DeleteFile(folder + "/up.txt");
      sftp.SetUploadStream(new StreamHandle(new MemoryStream(output.ToArray())));
      sftp.Upload();
      sftp.SetUploadStream(null);

      sftp.RenameFile(folder + "/renamed.txt");
      Assert.Equal("hello world", File.ReadAllText(Path.Combine(remote, "renamed.txt")));
      sftp.DeleteFile(folder + "/renamed.txt");
      sftp.SetRemoteFile(folder + "/renamed.txt");
      Assert.False(sftp.CheckFileExists());
      sftp.RemoveDirectory(folder + "/sub");
      Assert.Empty(Directory.GetFileSystemEntries(remote));
    } finally {
      sftp.Disconnect();
    }
  }

  // UseSFTPChannel on: the folder RemotePath is set to is the one the SFTP channel gives back and
  // lists, and the one a relative RemoteFile is downloaded from and uploaded to.
  [Fact]
  public void UseSFTPChannelListsAndTransfersInTheRemotePathSet() {
    Put("data.bin", "binary");
    Put("note.txt", "text");
    Sink channelSink = new Sink();
    SftpEngine sftp = LogOnWithSftpChannel(channelSink);
    try {
      sftp.SetRemotePath(folder);
      Assert.Equal(remote, sftp.GetRemotePath());
      sftp.SetRemoteFile("*.bin");
      sftp.ListDirectory();
      Assert.Equal(new[] { "data.bin 6 " + DateTime.UtcNow.Year }, channelSink.Listed.ToArray());
      sftp.SetRemoteFile("data.bin");
      sftp.SetLocalFile(Local("data.bin"));
      sftp.Download();
      Assert.Equal("binary", File.ReadAllText(Local("data.bin")));
      sftp.SetRemoteFile("copy.bin");
      sftp.Upload();
      Assert.Equal("binary", File.ReadAllText(Path.Combine(remote, "copy.bin")));
    } finally {
      sftp.Disconnect();
    }
  }

  // An engine with UseSFTPChannel on, logged on.
  private static SftpEngine LogOnWithSftpChannel(Sink channelSink) {
    SftpEngine sftp = Engine(channelSink);
    sftp.Config("UseSFTPChannel=true");
    sftp.SetSSHUser(TestServer.User);
    sftp.SetSSHPassword(TestServer.Password);
    ((IAuthSettings)sftp).SSHLogon(TestServer.Host, TestServer.Port);
    return sftp;
  }
}
}
