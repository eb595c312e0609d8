namespace SshClient {
  /// <summary>
  /// The owner of an SshSession that takes its events.
  /// </summary>
  internal interface IClientEvents {
    // SSHStatus
    void K(string message);

    // Log
    void V(int logLevel, string message, string logType);

    // SSHServerAuthentication
    void h(byte[] hostKey, string fingerprint, string keyAlgorithm, string certSubject, string certIssuer, string status, bool[] accept);

    // Connected
    void o(int statusCode, string description);

    // ConnectionStatus
    void Q(string connectionEvent, int statusCode, string description);

    // Disconnected
    void C(int statusCode, string description);

    // Error
    void T(int errorCode, string description);

    // An object the command returned: its type and value.
    void n(string type, string value);
  }
}
