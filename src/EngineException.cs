using System;
using System.Net.Sockets;

namespace SshClient {
// An engine error with its code and text: the one type the components catch. SshException and the
// other engine errors derive from it.
internal class EngineException : Exception {
  private readonly int code;

  public EngineException(Exception cause, int code, string description) : base(description, cause) {
    this.code = code;
  }

  public EngineException(int code, string description) : base(description) {
    this.code = code;
  }

  // Wraps cause, keeping its code (engine or socket error) and its text.
  public EngineException(Exception cause) : this(cause, H(cause), GetMessage(cause)) {
  }

  public int GetCode() {
    return code;
  }

  public string GetDescription() {
    return Message;
  }

  // The text of any exception.
  public static string GetMessage(Exception ex) {
    return ex.Message;
  }

  // The code of an engine error, the WinSock code of a socket error (10035 would block), else 0.
  public static int H(Exception ex) {
    if (ex is EngineException) return ((EngineException) ex).GetCode();
    if (ex is SocketException) return (int) ((SocketException) ex).SocketErrorCode;
    return 0;
  }

  // Other names of the members above.
  public int i() { return GetCode(); }
  public string c() { return GetDescription(); }
  public static string y(Exception ex) { return GetMessage(ex); }
}
}
