namespace SshClient
{
  /// <summary>
  /// The TLS filter of a socket. This build has no TLS implementation: no socket ever gets a
  /// filter, and the list settings are kept as given.
  /// </summary>
  internal sealed class InternalTlsHandler
  {
    /// <summary>Whether decoded data is waiting in the filter.</summary>
    public bool BM()
    {
      return false;
    }

    /// <summary>Decodes buffered data into buffer; gives the number of bytes.</summary>
    public int C(byte[] buffer, int offset, int count)
    {
      return 0;
    }

    /// <summary>The security context of the connection.</summary>
    public object Iz()
    {
      return null;
    }

    /// <summary>The TLS session, for reuse.</summary>
    public object Ij()
    {
      return null;
    }

    /// <summary>TLS12SignatureAlgorithms.</summary>
    public static string YU(string value)
    {
      return value;
    }

    /// <summary>TLS13SignatureAlgorithms.</summary>
    public static string YF(string value)
    {
      return value;
    }

    /// <summary>A supported-groups or key-share list; tls13 tells which list it is.</summary>
    public static string jL(string value, bool tls13)
    {
      return value;
    }
  }
}
