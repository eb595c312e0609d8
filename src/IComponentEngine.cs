namespace SshClient {
// What Sshtunnel implements: the SSH callbacks of its session, and the events of the tunnel and
// of each forwarded connection, by connection id.
internal interface IComponentEngine : IComponentHost {
  void FireConnected(string connectionId, int statusCode, string description);
  void FireConnectionRequest(string address, int port, bool[] accept);
  void FireDataIn(string connectionId, byte[] text, bool EOL);
  void FireDisconnected(string connectionId, int statusCode, string description);
  void FireError(string connectionId, int errorCode, string description);
  void FireReconnectAttempt(string host, int port, int retryCount, int retriesRemaining, int maxRetryCount, int retryInterval, int retryType, int remoteListeningPort, bool[] cancel);
}
}
