namespace SshClient
{
  /// <summary>Splits an HTTP header line "Name: value".</summary>
  internal static class HttpHeaderParser
  {
    /// <summary>The header name; the whole line when it has no colon.</summary>
    public static string E(string line)
    {
      int colon = line.IndexOf(':');
      return (colon < 0 ? line : line.Substring(0, colon)).Trim();
    }

    /// <summary>The header value; empty when the line has no colon.</summary>
    public static string H(string line)
    {
      int colon = line.IndexOf(':');
      return colon < 0 ? "" : line.Substring(colon + 1).Trim();
    }
  }
}
