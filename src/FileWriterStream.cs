using System;
using System.IO;

namespace SshClient {
// A local file opened for writing, as transfer data: created (truncated), or appended to.
internal sealed class FileWriterStream : StreamHandle {
  public FileWriterStream(string path, bool append) {
    try {
      t = new FileStream(path, append ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.None);
    }
    catch (Exception ex) {
      // Every failure surfaces as IOException, as with LocalFileWriter.
      throw new IOException(ex.Message, ex);
    }
  }
}
}
