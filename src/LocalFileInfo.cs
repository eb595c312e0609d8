using System;
using System.IO;

namespace SshClient {
// A local file or directory by its path, for the server-side SFTP session (SftpSession): the
// checks and changes its handlers make. Delete and rename report failure as false.
internal sealed class LocalFileInfo {
  private string path;

  public LocalFileInfo(string path) {
    this.path = path;
  }

  // The full path.
  public string T() {
    return Path.GetFullPath(path);
  }

  // The length of the file (0 if there is none).
  public long H() {
    FileInfo file = new FileInfo(path);
    return file.Exists ? file.Length : 0L;
  }

  public bool uS() {
    return Directory.Exists(path);
  }

  // Whether the file or directory exists.
  public bool q() {
    return File.Exists(path) || Directory.Exists(path);
  }

  // Creates the directory.
  public void uX() {
    Directory.CreateDirectory(path);
  }

  // Deletes the file or the (empty) directory.
  public bool W() {
    try {
      if (Directory.Exists(path)) Directory.Delete(path);
      else if (File.Exists(path)) File.Delete(path);
      else return false;
      return true;
    }
    catch (IOException) {
      return false;
    }
    catch (UnauthorizedAccessException) {
      return false;
    }
  }

  // Renames (moves) it to the target path.
  public bool i(LocalFileInfo target) {
    try {
      if (Directory.Exists(path)) Directory.Move(path, target.path);
      else File.Move(path, target.path);
      return true;
    }
    catch (IOException) {
      return false;
    }
    catch (UnauthorizedAccessException) {
      return false;
    }
  }
}
}
