namespace SshClient
{
  /// <summary>
  /// The system proxy setting ("https=host:port;socks=host:port"). It is kept by Windows only;
  /// elsewhere there is none.
  /// </summary>
  internal static class ConfigReader
  {
    /// <summary>Whether a system proxy setting exists.</summary>
    public static bool E(bool raiseErrors)
    {
      return false;
    }

    /// <summary>The system proxy setting.</summary>
    public static string c(bool raiseErrors)
    {
      return "";
    }
  }
}
