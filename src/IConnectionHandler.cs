namespace SshClient
{
  /// <summary>Receives the status messages and certificate checks of a connection.</summary>
  internal interface IConnectionHandler
  {
    void DispatchMessage(string message);
    void ValidateCertificate(byte[] certificate, string subject, string issuer, string status, bool[] accept);
  }

  /// <summary>The component side of a plain connection: ConnectionStatus (j) and Error (S).</summary>
  internal interface IReplySink
  {
    void j(string text, int code, string description);
    void S(int code, string text);
  }
}
