using System;
using System.Text;

namespace SshClient {
// Static defaults and platform flags shared by the engines. The instance part (charset, owning
// thread, Config, Error) is ProtocolBase.
internal static class Defaults {
  // An empty byte array.
  public static readonly byte[] afk = new byte[0];

  public static byte[] Empty { get { return afk; } }

  // CR LF, the default end of line.
  public static readonly byte[] afo = new byte[] { 13, 10 };

  // This machine's end of line.
  public static readonly byte[] afq = Encoding.ASCII.GetBytes(Environment.NewLine);

  // LF, the end of an SCP protocol line.
  public static readonly byte[] afn = new byte[] { 10 };

  // The root and separator of remote (SFTP) paths.
  public static readonly string afr = "/";

  public static string RootMarker { get { return afr; } }

  public static string PathRoot { get { return afr; } }

  public static string PathSeparator { get { return afr; } }

  // True when running on Windows (false on Linux and macOS, also under Mono).
  public static bool P() {
    return (int)Environment.OSVersion.Platform < 4;
  }

  // True when the native (Windows) security API can be used.
  public static bool afs = P();

  // FIPS-compliant mode; never on here.
  public static bool aft = false;

  public static bool fIsFIPSApproved { get { return aft; } set { aft = value; } }

  public static bool FipsMode { get { return aft; } set { aft = value; } }

  // True for an interactive Windows desktop session.
  public static bool fIsDesktop = P() && Environment.UserInteractive;

  // True where the system proxy settings can be looked up and a failed bind to an any-port
  // local address may be ignored: Windows only.
  public static bool m() {
    return P();
  }

  // True where only the "Root" store is searched for a chain root (a restricted Windows store
  // platform); never here.
  public static bool x() {
    return false;
  }
}
}
