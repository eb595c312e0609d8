using System;

namespace SshClient {
// An error of the SSH engines, with its error code. It is an EngineException, so the components'
// catch blocks get its code and message.
internal class SshException : EngineException {
  public SshException(int code, string message) : base(code, message) {
  }

  public SshException(string message) : base(0, message) {
  }

  public SshException(Exception cause) : base(cause) {
  }

  public SshException(Exception cause, int code, string message) : base(cause, code, message) {
  }

  // The index in a proxy error table (SOCKS or identd reply) counted from 0, that is the first,
  // generic entry "General SOCKS server failure." / "Request rejected or failed.": no error
  // carries the proxy's reply code.
  public int cx(int table) {
    return 0;
  }

  // Other names of the members of EngineException.
  public int d() { return GetCode(); }
  public string a() { return GetDescription(); }
  public string GetText() { return GetDescription(); }
  public string GetMessage() { return GetDescription(); }
  public static string E(Exception ex) { return GetMessage(ex); }
  public static string Describe(Exception ex) { return GetMessage(ex); }
  public static string FormatMessage(Exception ex) { return GetMessage(ex); }
}
}
