using System;
using System.IO;

namespace SshClient {
// A local file opened for reading, as transfer data.
internal sealed class FileReaderStream : StreamHandle {
  public FileReaderStream(string path) {
    try {
      t = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
    }
    catch (Exception ex) {
      // Every failure surfaces as IOException, as with LocalFileWriter.
      throw new IOException(ex.Message, ex);
    }
  }
}
}
