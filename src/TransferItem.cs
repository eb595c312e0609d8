namespace SshClient {
// One entry of an SCP upload queue (ScpTransferSession): a file with its source stream, or a
// directory marker that sends the D (start) or E (end) line of a recursive upload.
internal sealed class TransferItem {
  // The data of a file entry.
  public IDataStream N = null;
  // Its length.
  public long t = 0;
  // The local file or directory.
  public string C = "";
  // The remote file name (for a directory marker: the remote directory).
  public string p = "";
  // The remote directory of a file.
  public string A = "";
  // Whether the transfer opened N itself, and so closes it.
  public bool d = false;
  // The directory name of a directory marker; empty for a file.
  public string U = "";
  // For a directory marker: true for its start (D line), false for its end (E line).
  public bool s = false;
}
}
