namespace SshClient {
  // The fields and constructor of SshSession (the half its file lacks).
  internal sealed partial class SshSession {
    private IClientEvents eventSink = null;

    // The "session" channel running the "psterm" shell.
    private string sessionId = null;
    // The "psfile" channel of the transfer in progress.
    private string remotePath = null;
    // Set when the command output ends (a trailing NUL or </psobjlist>), the channel closes or
    // a transfer fails.
    private bool transferEnded = false;
    // Parses the XML output of the command running.
    private SessionChannel2 channel = null;
    // The objects the command returned (ComplexValue).
    private ByteQueue pendingItems = new ByteQueue();
    private int pendingCount = 0;
    // StreamingMode: each object replaces the ones before it.
    private bool clearBeforeAdd = false;
    private string oemSerialNumber = "";
    // Encoding of the command text and its output.
    private string encodingName = "ISO-8859-1";
    private string localPath = "";
    private string remoteEncoding = "";
    // Password the file data is encrypted with (none when empty).
    private string encryptionKey = "";
    private long startOffset = 0;
    // Set while the server's reply to the transfer request is awaited.
    private bool transferInProgress = false;
    // 1 idle, 2 upload, 3 download; anything else runs a command.
    private int busyState = 1;
    private long creationTicks = 0;
    private long accessTicks = 0;
    private long modifiedTicks = 0;
    // Whether file times are carried with the file.
    private bool transferComplete = false;
    private ComplexValue currentItem = null;
    // The local file a download writes to.
    private IDataStream inputStream = null;
    // The local file an upload reads from.
    private IDataStream outputStream = null;
    // The error the server reported for the command or transfer.
    private SshException pendingError = null;

    public SshSession(object owner, object context) : base(owner, context) {
      if (owner is IClientEvents) {
        eventSink = (IClientEvents) owner;
      }
    }
  }
}
