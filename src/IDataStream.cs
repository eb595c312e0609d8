using System.Threading.Tasks;

namespace SshClient {
// A local source or destination of transfer data: a file (FileReaderStream, FileWriterStream) or a
// stream the caller handed in (StreamHandle).
internal interface IDataStream {
  // Reads up to count bytes into buffer at offset; 0 at the end.
  Task<int> ReadAsync(byte[] buffer, int offset, int count);
  Task<int> W(byte[] buffer, int offset, int count);

  Task c(byte[] buffer, int offset, int count);

  // Writes all of bytes before it returns.
  void Write(byte[] bytes);
  void lG(byte[] bytes);

  Task FlushAsync();
  Task V();

  void Close();
  void Bz();

  // The bytes from the current position to the end.
  long GetLength();
  long lR();

  // Moves count bytes on from the current position, as a resumed upload skips what was sent.
  void Skip(long count);
  void lB(long count);
}
}
