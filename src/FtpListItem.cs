namespace SshClient {
// One entry of a remote directory listing, as the DirList event and the DirList collection give
// it: the long form of the entry, its name, folder and link flags, size and modified time.
internal sealed class FtpListItem {
  private readonly string dirEntry;
  private readonly string fileName;
  private readonly bool isDir;
  private readonly bool isSymlink;
  private readonly long fileSize;
  private readonly string fileTime;

  public FtpListItem(string dirEntry, string fileName, bool isDir, bool isSymlink, long fileSize, string fileTime) {
    this.dirEntry = dirEntry;
    this.fileName = fileName;
    this.isDir = isDir;
    this.isSymlink = isSymlink;
    this.fileSize = fileSize;
    this.fileTime = fileTime;
  }

  public string W() { return dirEntry; }
  public string d() { return fileName; }
  public bool J() { return isDir; }
  public long T() { return fileSize; }
  public string m() { return fileTime; }
  public bool x() { return isSymlink; }
}
}
