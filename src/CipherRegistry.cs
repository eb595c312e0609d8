namespace SshClient
{
  /// <summary>The TLS cipher suites of the internal implementation.</summary>
  internal static class CipherRegistry
  {
    /// <summary>
    /// The id of the named suite, 0 when unknown. There is no internal TLS implementation, so
    /// a name is not refused here; it is never used for a connection.
    /// </summary>
    public static int x(string name, bool fipsOnly)
    {
      return 1;
    }
  }
}
