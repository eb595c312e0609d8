using System;
using System.IO;

namespace SshClient {
// A handle the server-side SFTP session (SftpSession) gave out: an open local file, a directory
// listing, or (U) a virtual one the owner serves from its events. Attributes set on a file open
// for writing are kept (J) and applied when it closes (c).
internal sealed class SftpOpenHandle {
  private string path;
  private bool isDirectory;
  private string id = "";
  private string localPath = "";
  private bool isVirtual = false;
  private FileStream stream = null;
  private bool canRead = false;
  private bool canWrite = false;
  private string[] entries = new string[0];
  private int entryIndex = 0;
  private RemoteFileInfo pendingAttrs = null;

  public SftpOpenHandle(string path, bool isDirectory) {
    this.path = path;
    this.isDirectory = isDirectory;
  }

  public void r(string value) { id = value; }
  public string E() { return id; }
  // The path as the client sees it.
  public string L() { return path; }
  public string F() { return localPath; }
  public void b(string value) { localPath = value; }
  public bool V() { return isDirectory; }
  public void U() { isVirtual = true; }
  public bool S() { return isVirtual; }
  public void W(string[] names) {
    entries = names;
    entryIndex = 0;
  }
  public bool x() { return canRead; }
  public bool o() { return canWrite; }
  // Whether attributes may be applied now (the file is not open for writing).
  public bool g() { return !canWrite; }
  public void J(RemoteFileInfo attrs) { pendingAttrs = attrs; }
  public RemoteFileInfo c() { return pendingAttrs; }

  // The next entry of a directory listing; false when none is left.
  public bool d(string[] name, RemoteFileInfo attrs, bool caseSensitive) {
    if (entryIndex >= entries.Length) return false;
    name[0] = entries[entryIndex++];
    return true;
  }

  // Opens the local file (flags: version 3/4 pflags; version 5+ access mask and disposition) or
  // lists the local directory (flags 1: without "." and ".."). Returns an SFTP status.
  public int E(int access, int flags, RemoteFileInfo attrs, int version) {
    try {
      if (isDirectory) {
        if (!Directory.Exists(localPath)) return 2;
        string[] names = Directory.GetFileSystemEntries(localPath);
        int first = (flags & 1) != 0 ? 0 : 2;
        entries = new string[names.Length + first];
        if (first == 2) {
          entries[0] = ".";
          entries[1] = "..";
        }
        for (int i = 0; i < names.Length; i++) entries[first + i] = Path.GetFileName(names[i]);
        entryIndex = 0;
        return 0;
      }
      FileMode mode;
      if (version <= 4) {
        canRead = (flags & 0x1) != 0;
        canWrite = (flags & 0x6) != 0;
        if ((flags & 0x8) == 0) mode = (flags & 0x10) != 0 ? FileMode.Truncate : FileMode.Open;
        else if ((flags & 0x20) != 0) mode = FileMode.CreateNew;
        else mode = (flags & 0x10) != 0 ? FileMode.Create : FileMode.OpenOrCreate;
      }
      else {
        canRead = (access & 0x1) != 0;
        canWrite = (access & 0x6) != 0;
        FileMode[] modes = { FileMode.CreateNew, FileMode.Create, FileMode.Open, FileMode.OpenOrCreate, FileMode.Truncate };
        mode = modes[Math.Min(flags & 0x7, 4)];
      }
      if (!canRead && !canWrite) canRead = true;
      FileAccess fileAccess = canWrite ? (canRead ? FileAccess.ReadWrite : FileAccess.Write) : FileAccess.Read;
      stream = new FileStream(localPath, mode, fileAccess, FileShare.ReadWrite);
      return 0;
    }
    catch (FileNotFoundException) {
      return 2;
    }
    catch (DirectoryNotFoundException) {
      return 2;
    }
    catch (UnauthorizedAccessException) {
      return 3;
    }
    catch (IOException) {
      return File.Exists(localPath) && version >= 6 ? 11 : 4;
    }
  }

  // Reads into buffer from offset; the count read (0 at the end of the file).
  public int L(byte[] buffer, long offset) {
    stream.Position = offset;
    int count = 0;
    while (count < buffer.Length) {
      int read = stream.Read(buffer, count, buffer.Length - count);
      if (read <= 0) break;
      count += read;
    }
    return count;
  }

  public void x(byte[] data, long offset) {
    stream.Position = offset;
    stream.Write(data, 0, data.Length);
  }

  // Closes the local file.
  public void H() {
    if (stream != null) stream.Close();
    stream = null;
    canRead = false;
    canWrite = false;
  }
}
}
