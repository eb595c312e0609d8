using System.Threading.Tasks;

namespace SshClient
{
  /// <summary>
  /// The pump and the timed-operation bracket of a connection: J() (also FlushAsync) runs one
  /// DoEvents unit, b()/c() restart and end the timeout of the current operation, i(n) counts
  /// activity, E() is the thread running the operation, a() the certificate file path.
  /// </summary>
  internal interface IConnectionFlush
  {
    Task J();
    Task FlushAsync();
    void b();
    void c();
    void i(int count);
    object E();
    string a();
  }
}
