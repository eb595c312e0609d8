using System;
using System.IO;

namespace SshClient {
// A local path as the transfers see it: whether it is there and is a folder, its length and
// times (Unix milliseconds), its entries, and making or deleting it.
internal class FileInfoHelper {
  private static readonly DateTime epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
  private readonly string path;

  public FileInfoHelper(string path) {
    this.path = path;
  }

  // The local path separator.
  public static char uI() { return Path.DirectorySeparatorChar; }

  // Whether a file or folder is there.
  public bool q() { return File.Exists(path) || Directory.Exists(path); }
  public bool Exists() { return q(); }

  // Whether it is a folder.
  public bool uS() { return Directory.Exists(path); }

  // The length of the file.
  public long H() { return new FileInfo(path).Length; }
  public long GetLength() { return H(); }

  // Last modified, last accessed and creation times; the setters change them on disk.
  public long o() { return ToMilliseconds(File.GetLastWriteTimeUtc(path)); }
  public void x(long milliseconds) { File.SetLastWriteTimeUtc(path, epoch.AddMilliseconds(milliseconds)); }
  public long a() { return ToMilliseconds(File.GetLastAccessTimeUtc(path)); }
  public void q(long milliseconds) { File.SetLastAccessTimeUtc(path, epoch.AddMilliseconds(milliseconds)); }
  public long b() { return ToMilliseconds(File.GetCreationTimeUtc(path)); }
  public void E(long milliseconds) { File.SetCreationTimeUtc(path, epoch.AddMilliseconds(milliseconds)); }

  // The same path made absolute; IOException when it cannot be.
  public FileInfoHelper V() {
    try {
      return new FileInfoHelper(Path.GetFullPath(path));
    }
    catch (Exception ex) {
      throw new IOException(ex.Message, ex);
    }
  }

  // The names of the folder's entries; null when it is not a folder.
  public string[] uG() {
    if (!uS()) return null;
    string[] entries = Directory.GetFileSystemEntries(path);
    for (int i = 0; i < entries.Length; i++) entries[i] = Path.GetFileName(entries[i]);
    return entries;
  }

  // Makes the folder and the folders above it.
  public bool uX() {
    Directory.CreateDirectory(path);
    return uS();
  }

  // Deletes the file.
  public bool W() {
    if (!File.Exists(path)) return false;
    File.Delete(path);
    return true;
  }

  public bool Delete() { return W(); }

  private static long ToMilliseconds(DateTime time) {
    return (long)(time - epoch).TotalMilliseconds;
  }
}
}
